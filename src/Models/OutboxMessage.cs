/*
 * A stored outbox row: subject, payload, headers, status, retries and creation time.
 */
namespace Elladex.Messaging.Outbox.Models;

internal sealed record OutboxMessage(Guid Id, string Subject, byte[] Payload, Dictionary<string, string> Headers,
    OutboxStatus Status, int RetryCount, DateTime CreatedAt);
