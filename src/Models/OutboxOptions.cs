/*
 * Settings that the writer, the store and the delivery service share as one instance.
 */
namespace Elladex.Messaging.Outbox.Models;

public sealed class OutboxOptions
{
    public string ConnectionString { get; set; } = "";
    public string Schema { get; set; } = "outbox";
    public int BatchSize { get; set; } = 100;
    public TimeSpan LeaseDuration { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan PollingInterval { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used both as the sweep period and as the age past which a free pending row counts as stuck.
    /// </summary>
    public TimeSpan StuckThreshold { get; set; } = TimeSpan.FromMinutes(5);
    public int MaxRetryCount { get; set; } = 5;
    public TimeSpan ProcessedRetention { get; set; } = TimeSpan.FromDays(7);
}
