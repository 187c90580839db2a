namespace Elladex.Messaging.Outbox.Models;

public sealed class OutboxOptions
{
    public string ConnectionString { get; set; } = "";
    public string Schema { get; set; } = "outbox";
}
