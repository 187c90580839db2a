/*
 * Outbox message states with the fixed integer values 0, 1 and 2.
 */
namespace Elladex.Messaging.Outbox.Models;

public enum OutboxStatus
{
    Pending = 0,
    Processed = 1,
    Failed = 2
}
