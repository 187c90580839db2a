using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using Elladex.AmbientTransactions;
using Elladex.Messaging.Outbox.Models;
using Elladex.Messaging.Outbox.Persistence;
using Elladex.Nats.Models;

namespace Elladex.Messaging.Outbox;

internal sealed class NatsOutbox : INatsOutbox
{
    private readonly IOutboxWriter _writer;
    private readonly IOutboxDataSourceProvider _provider;
    private readonly Channel<OutboxChannelItem> _channel;

    public NatsOutbox(IOutboxWriter writer, IOutboxDataSourceProvider provider, Channel<OutboxChannelItem> channel)
    {
        _writer = writer;
        _provider = provider;
        _channel = channel;
    }

    public Task PublishJetStreamAsync<TRequest>(string subject, TRequest request, SagaModel saga,
        IAmbientTransaction transaction, bool gzip = false, CancellationToken ct = default) where TRequest : class
        => StoreAsync(subject, request, saga, transaction, gzip, ct);

    public Task PublishJetStreamAsync<TRequest>(string subject, TRequest request,
        IAmbientTransaction transaction, bool gzip = false, CancellationToken ct = default) where TRequest : class
        => StoreAsync(subject, request, null, transaction, gzip, ct);

    private async Task StoreAsync<TRequest>(string subject, TRequest request, SagaModel? saga,
        IAmbientTransaction transaction, bool gzip, CancellationToken ct)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(request);
        var headers = new Dictionary<string, string>();
        if (gzip)
        {
            using var buffer = new MemoryStream();
            using (var zip = new GZipStream(buffer, CompressionLevel.Fastest))
                zip.Write(payload);
            payload = buffer.ToArray();
            headers["Content-Encoding"] = "gzip";
        }

        if (saga is not null)
            headers["Saga"] = JsonSerializer.Serialize(saga);

        var message = new OutboxMessage
        {
            Id = Guid.NewGuid(), Subject = subject, Payload = payload, Headers = headers,
            Status = OutboxStatus.Pending, CreatedAt = DateTime.UtcNow
        };
        var placement = _provider.ResolveCurrent();
        await _writer.InsertAsync(message, transaction.Connection, transaction.Transaction, ct).ConfigureAwait(false);

        // The delivery service reads the channel; a rolled-back transaction never runs this.
        if (placement.EnableFastPath)
            transaction.OnCommitted(() => _channel.Writer.TryWrite(new OutboxChannelItem(placement.PlacementId, message)));
    }
}
