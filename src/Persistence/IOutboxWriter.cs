/*
 * Contract for inserting an outbox message through a connection and transaction that the caller
 * supplies.
 */
using Npgsql;
using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox.Persistence;

internal interface IOutboxWriter
{
    Task InsertAsync(OutboxMessage message, NpgsqlConnection connection, NpgsqlTransaction transaction, CancellationToken ct);
}
