/*
 * Stages a message inside the caller's transaction. The request is serialized to JSON, gzipped on
 * request, given its saga as a header, and inserted as a pending row through IOutboxWriter, so the
 * row exists only if that transaction commits. When the current placement enables the fast path, a
 * commit callback also posts the message to the channel that the delivery service reads, so
 * delivery need not wait for a poll.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using Elladex.AmbientTransactions;
using Elladex.Messaging.Outbox.Models;
using Elladex.Messaging.Outbox.Persistence;
using Elladex.Nats.Models;

namespace Elladex.Messaging.Outbox;

internal sealed class NatsOutbox(IOutboxWriter writer, IOutboxDataSourceProvider provider,
    Channel<OutboxChannelItem> channel) : INatsOutbox
{
    public async Task PublishJetStreamAsync<TRequest>(string subject, TRequest request, SagaModel? saga,
        IAmbientTransaction transaction, bool gzip = false, CancellationToken ct = default) where TRequest : class
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(request);
        var headers = new Dictionary<string, string>();
        if (gzip)
        {
            var buffer = new MemoryStream();
            // The gzip stream is disposed before ToArray so that its trailer is written into the
            // buffer.
            using (var zip = new GZipStream(buffer, CompressionLevel.Fastest))
                zip.Write(payload);
            payload = buffer.ToArray();
            headers["Content-Encoding"] = "gzip";
        }

        if (saga is not null)
            headers["Saga"] = JsonSerializer.Serialize(saga);

        var message = new OutboxMessage(Guid.NewGuid(), subject, payload, headers, OutboxStatus.Pending, 0, DateTime.UtcNow);
        var placement = provider.ResolveCurrent();
        await writer.InsertAsync(message, transaction.Connection, transaction.Transaction, ct).ConfigureAwait(false);

        // Handed on to the delivery after the commit only.
        if (placement.EnableFastPath)
            transaction.OnCommitted(() => channel.Writer.TryWrite(new OutboxChannelItem(placement.PlacementId, message)));
    }

    /// <summary>
    /// Same as the overload above, without a saga header.
    /// </summary>
    public Task PublishJetStreamAsync<TRequest>(string subject, TRequest request,
        IAmbientTransaction transaction, bool gzip = false, CancellationToken ct = default) where TRequest : class
        => PublishJetStreamAsync(subject, request, null, transaction, gzip, ct);
}
