using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using Elladex.AmbientTransactions;
using Elladex.Messaging.Outbox.Migrations;
using Elladex.Messaging.Outbox.Persistence;
using Elladex.Nats.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.Messaging.Outbox.Tests;

public class NatsOutboxTests
{
    private sealed record Order(int Number);

    [Fact]
    public async Task Publish_StoresCommittedMessagesWithHeaders_AndNothingOfRolledBack()
    {
        var options = TestEnv.Options();
        await using var services = new ServiceCollection().AddLogging().AddNatsOutbox(options).BuildServiceProvider();
        await services.GetRequiredService<IOutboxMigrator>().MigrateAsync();
        var outbox = services.GetRequiredService<INatsOutbox>();
        var dataSource = services.GetRequiredService<IOutboxDataSourceProvider>().ResolveCurrent().DataSource;
        var saga = new SagaModel(Guid.NewGuid(), "created");

        await using (var tx = await AmbientTransaction.BeginAsync(dataSource))
        {
            await outbox.PublishJetStreamAsync("orders.a", new Order(1), saga, tx, gzip: true);
            await outbox.PublishJetStreamAsync("orders.b", new Order(2), tx);
            await tx.CommitAsync();
        }
        await using (var tx = await AmbientTransaction.BeginAsync(dataSource))
            await outbox.PublishJetStreamAsync("orders.c", new Order(3), tx);

        await using var cmd = dataSource.CreateCommand(
            $"SELECT subject, payload, headers::text, status FROM \"{options.Schema}\".outbox_messages ORDER BY subject");
        await using var reader = await cmd.ExecuteReaderAsync();
        Assert.True(await reader.ReadAsync());
        Assert.Equal("orders.a", reader.GetString(0));
        using var zip = new GZipStream(new MemoryStream(reader.GetFieldValue<byte[]>(1)), CompressionMode.Decompress);
        Assert.Equal(new Order(1), JsonSerializer.Deserialize<Order>(zip));
        var headers = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(2))!;
        Assert.Equal("gzip", headers["Content-Encoding"]);
        Assert.Equal(saga, JsonSerializer.Deserialize<SagaModel>(headers["Saga"]));
        Assert.Equal(0, reader.GetInt32(3));

        Assert.True(await reader.ReadAsync());
        Assert.Equal("orders.b", reader.GetString(0));
        Assert.Equal(new Order(2), JsonSerializer.Deserialize<Order>(reader.GetFieldValue<byte[]>(1)));
        Assert.Equal("{}", reader.GetString(2));
        Assert.Equal(0, reader.GetInt32(3));
        Assert.False(await reader.ReadAsync());

        // Only the committed two were handed on to the delivery.
        Assert.Equal(2, services.GetRequiredService<Channel<OutboxChannelItem>>().Reader.Count);
    }
}
