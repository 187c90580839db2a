/*
 * Contract for running the outbox schema migrations once, cancellably.
 */
namespace Elladex.Messaging.Outbox.Migrations;

public interface IOutboxMigrator
{
    Task MigrateAsync(CancellationToken ct = default);
}
