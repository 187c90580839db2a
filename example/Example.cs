/*
 * Runs the outbox end to end against PostgreSQL and NATS: it hosts the outbox, makes sure a
 * JetStream stream covers the example subjects and listens on them, publishes two messages in a
 * committed transaction and one in a transaction left uncommitted, then prints what arrived after
 * a pause. The connection string and server URL come from the first and second arguments, then
 * environment variables, then local defaults.
 */
#:package Microsoft.Extensions.Hosting@10.0.0
#:project ../src/Elladex.Messaging.Outbox.csproj
using System.IO.Compression;
using Elladex.AmbientTransactions;
using Elladex.Messaging.Outbox;
using Elladex.Messaging.Outbox.Models;
using Elladex.Nats.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using Npgsql;

var postgres = args.ElementAtOrDefault(0) ?? Environment.GetEnvironmentVariable("OUTBOX_PG")
    ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
await using var nats = new NatsConnection(new()
    { Url = args.ElementAtOrDefault(1) ?? Environment.GetEnvironmentVariable("OUTBOX_NATS") ?? "nats://127.0.0.1:4222" });
using var host = new HostBuilder().ConfigureServices(services => services.AddSingleton<INatsConnection>(nats)
    .AddNatsOutbox(new OutboxOptions { ConnectionString = postgres })).Build();
await host.StartAsync();
await new NatsJSContext(nats).CreateOrUpdateStreamAsync(new StreamConfig("example", ["example.>"]));
await using var arrivals = await nats.SubscribeCoreAsync<byte[]>("example.>");

var outbox = host.Services.GetRequiredService<INatsOutbox>();
await using var dataSource = NpgsqlDataSource.Create(postgres);
await using (var tx = await AmbientTransaction.BeginAsync(dataSource))
{
    await outbox.PublishJetStreamAsync("example.saga", new { Order = 1 }, new SagaModel(Guid.NewGuid(), "created"), tx);
    await outbox.PublishJetStreamAsync("example.gzip", new { Order = 2 }, tx, gzip: true);
    await tx.CommitAsync();
}

// Disposed without a commit, so its row is never stored and its commit callback never runs, and
// nothing prints for it.
await using (var tx = await AmbientTransaction.BeginAsync(dataSource))
    await outbox.PublishJetStreamAsync("example.rolled-back", new { Order = 3 }, tx);

await Task.Delay(3000);
while (arrivals.Msgs.TryRead(out var msg))
{
    Stream body = new MemoryStream(msg.Data!);
    // Only the gzip publish carries this header, so only its body is decompressed before printing.
    if (msg.Headers!.ContainsKey("Content-Encoding"))
        body = new GZipStream(body, CompressionMode.Decompress);
    Console.WriteLine($"{msg.Subject} {string.Join(" ", msg.Headers)} {new StreamReader(body).ReadToEnd()}");
}

await host.StopAsync();
