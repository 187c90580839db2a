/*
 * Integration tests against live PostgreSQL and NATS servers, found through environment variables
 * or local defaults. Each test migrates a fresh schema through MigratedAsync, publishes through
 * the real outbox with PublishAsync, and checks the rows with raw SQL or OutboxStore. The three
 * tests cover staging and migration, hosted delivery, and the store's lease, token and failure
 * rules.
 */
using System.IO.Compression;
using System.Text.Json;
using Elladex.AmbientTransactions;
using Elladex.Messaging.Outbox.Migrations;
using Elladex.Messaging.Outbox.Models;
using Elladex.Messaging.Outbox.Persistence;
using Elladex.Nats.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NATS.Client.Core;
using NATS.Client.JetStream;
using NATS.Client.JetStream.Models;
using Npgsql;

namespace Elladex.Messaging.Outbox.Tests;

public class OutboxTests
{
    /// <summary>
    /// One saga serves every publish, so its serialized form can be compared with stored and
    /// delivered headers.
    /// </summary>
    private static readonly SagaModel Saga = new(Guid.NewGuid(), "created");

    [Fact]
    public async Task Publish_OnSchemaWithQuoteMigratedTwice_StoresCommittedMessagesWithHeaders_AndNothingOfRolledBack()
    {
        var id = Guid.NewGuid();
        // The quote in the schema name tests identifier escaping. The second migration must add no
        // version row, which the first assertion checks.
        var (services, options) = await MigratedAsync($"t\"{id}");
        await services.GetRequiredService<IOutboxMigrator>().MigrateAsync();
        await PublishAsync(services, true, "zipped", "plain");
        await PublishAsync(services, false, "rolled-back");

        Assert.Equal("001_init", await ScalarAsync(services, $"SELECT string_agg(version, ',') FROM \"t\"\"{id}\".outbox_schema_migrations"));
        // A zero threshold returns every free pending row in creation order, and the rolled-back
        // row is absent.
        var stored = await new OutboxStore(DataSource(services), options).FetchStuckBatchAsync(TimeSpan.Zero, 9, default);
        Assert.Equal(["zipped", "plain"], stored.Select(m => m.Subject));
        Assert.Equal(new Dictionary<string, string> { ["Content-Encoding"] = "gzip", ["Saga"] = JsonSerializer.Serialize(Saga) },
            stored[0].Headers);
        Assert.Equal("zipped", JsonSerializer.Deserialize<string>(new GZipStream(new MemoryStream(stored[0].Payload), CompressionMode.Decompress)));
        Assert.Equal("plain", JsonSerializer.Deserialize<string>(stored[1].Payload));
    }

    [Fact]
    public async Task Host_DeliversStoredAndCommittedMessages_AndReleasesFailedPublish()
    {
        var (services, options) = await MigratedAsync();
        options.PollingInterval = TimeSpan.FromHours(1); // after the first poll, the fast path alone
        var stream = options.Schema;
        // Published through the earlier provider, whose channel no delivery service reads, so only
        // the host's first poll at start can deliver this row.
        await PublishAsync(services, true, stream + ".stored");
        await using var nats = new NatsConnection(new() { Url = Environment.GetEnvironmentVariable("OUTBOX_NATS") ?? "nats://127.0.0.1:4222" });
        // The stream covers only subjects that start with the schema name. The nostream subject
        // therefore fails to publish and is released with one retry.
        await new NatsJSContext(nats).CreateStreamAsync(new StreamConfig(stream, [stream + ".>"]));
        await using var arrivals = await nats.SubscribeCoreAsync<byte[]>(stream + ".>");

        using var host = new HostBuilder().ConfigureServices(s => s.AddSingleton<INatsConnection>(nats).AddNatsOutbox(options)).Build();
        await host.StartAsync();
        using var timeout = new CancellationTokenSource(30000);
        Assert.Equal(stream + ".stored", (await arrivals.Msgs.ReadAsync(timeout.Token)).Subject);

        // Published through the host, so the commit callback feeds the host's channel and the fast
        // path delivers.
        await PublishAsync(host.Services, true, stream + ".committed", "nostream." + stream);
        var committed = await arrivals.Msgs.ReadAsync(timeout.Token);
        Assert.Equal(stream + ".committed", committed.Subject);
        Assert.Equal(JsonSerializer.Serialize(Saga), committed.Headers!["Saga"]);

        // Per row: subject less the stream, status, retry count.
        const string expected = "nostream.01,.committed10,.stored10";
        // Example: the processed row schema.committed gives .committed with status 1 and 0
        // retries, so .committed10. The released nostream row stays pending with 1 retry, so
        // nostream.01, and it sorts first.
        var sql = $"SELECT string_agg(replace(subject, '{stream}', '') || status || retry_count, ',' ORDER BY subject) FROM {stream}.outbox_messages";
        // Rows are marked only after the ack arrives, so the query repeats until it matches or
        // time runs out.
        while (!timeout.IsCancellationRequested && (string?)await ScalarAsync(services, sql) != expected)
            await Task.Delay(100);
        Assert.Equal(expected, await ScalarAsync(services, sql));
        await host.StopAsync();
    }

    [Fact]
    public async Task Store_HonoursLeasesAndTokens_FailsStuckMessages_AndDeletesOldProcessed()
    {
        var (services, options) = await MigratedAsync();
        await PublishAsync(services, true, "old", "new");
        var store = new OutboxStore(DataSource(services), options);
        var hour = TimeSpan.FromHours(1);
        Guid token = Guid.NewGuid(), other = Guid.NewGuid();

        // Both rows are leased for an hour under token in creation order, so ids[0] is old.
        var ids = (await store.ClaimBatchAsync(9, hour, token, default)).ConvertAll(m => m.Id);
        // Leased rows are not free for another claimer, and a foreign token matches no row.
        Assert.Empty(await store.ClaimBatchAsync(9, hour, other, default));
        Assert.Equal(0, await store.MarkProcessedAsync(ids, other, default));
        Assert.Equal(0, await store.ReleaseAsync(ids, other, true, default));
        // old goes back with one retry, and new is marked processed.
        await store.ReleaseAsync([ids[0]], token, true, default);
        await store.MarkProcessedAsync([ids[1]], token, default);

        Assert.Empty(await store.FetchStuckBatchAsync(hour, 9, default));
        Assert.Equal(1, Assert.Single(await store.FetchStuckBatchAsync(TimeSpan.Zero, 9, default)).RetryCount);
        // With a limit of 2, old at 1 retry is not failed; it is counted up to 2 and then fails.
        Assert.Equal(0, await store.MarkFailedAsync(ids, TimeSpan.Zero, 2, default));
        Assert.Equal(1, await store.IncrementRetryCountAsync(ids, TimeSpan.Zero, 2, default));
        Assert.Equal(1, await store.MarkFailedAsync(ids, TimeSpan.Zero, 2, default));

        var count = $"SELECT count(*) FROM {options.Schema}.outbox_messages";
        // new was processed just now, so an hour's retention keeps both rows. A zero retention
        // deletes new while the failed old row stays; count(*) is a bigint, hence 2L.
        await store.DeleteOldProcessedAsync(hour, default);
        Assert.Equal(2L, await ScalarAsync(services, count));
        await store.DeleteOldProcessedAsync(TimeSpan.Zero, default);
        Assert.Equal(1L, await ScalarAsync(services, count));
    }

    /// <summary>
    /// Each call gets its own schema. The N format gives lowercase hex, so test SQL can name these
    /// schemas without quotes.
    /// </summary>
    private static async Task<(ServiceProvider, OutboxOptions)> MigratedAsync(string? schema = null)
    {
        var options = new OutboxOptions
        {
            ConnectionString = Environment.GetEnvironmentVariable("OUTBOX_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres",
            Schema = schema ?? $"t_{Guid.NewGuid():N}"
        };
        var services = new ServiceCollection().AddLogging().AddNatsOutbox(options).BuildServiceProvider();
        await services.GetRequiredService<IOutboxMigrator>().MigrateAsync();
        return (services, options);
    }

    private static NpgsqlDataSource DataSource(IServiceProvider services) =>
        services.GetRequiredService<IOutboxDataSourceProvider>().ResolveCurrent().DataSource;

    private static Task<object?> ScalarAsync(IServiceProvider services, string sql) =>
        DataSource(services).CreateCommand(sql).ExecuteScalarAsync();

    // The first with the saga and gzip, the rest plain.
    private static async Task PublishAsync(IServiceProvider services, bool commit, params string[] subjects)
    {
        var outbox = services.GetRequiredService<INatsOutbox>();
        // Without a commit, the disposed transaction takes its rows with it.
        await using var tx = await AmbientTransaction.BeginAsync(DataSource(services));
        await outbox.PublishJetStreamAsync(subjects[0], subjects[0], Saga, tx, gzip: true);
        foreach (var subject in subjects[1..])
            await outbox.PublishJetStreamAsync(subject, subject, tx);
        if (commit)
            await tx.CommitAsync();
    }
}
