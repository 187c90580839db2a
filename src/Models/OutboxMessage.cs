namespace Elladex.Messaging.Outbox.Models;

internal sealed class OutboxMessage
{
    public Guid Id { get; init; }
    public string Subject { get; init; } = "";
    public byte[] Payload { get; init; } = [];
    public Dictionary<string, string> Headers { get; init; } = [];
    public OutboxStatus Status { get; init; }
    public int RetryCount { get; init; }
    public DateTime CreatedAt { get; init; }
}
