/*
 * Inserts one pending row on the caller's own connection and transaction, so the row commits or
 * rolls back with the caller's work. Headers go in as JSON text cast to jsonb, and the status goes
 * in as its integer.
 */
using System.Text.Json;
using Npgsql;
using Elladex.Messaging.Outbox.Migrations;
using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox.Persistence;

internal sealed class OutboxWriter(OutboxOptions options) : IOutboxWriter
{
    private readonly string _insertSql = $"INSERT INTO \"{OutboxMigrator.EscapeIdentifier(options.Schema)}\".outbox_messages " +
        "(id, subject, payload, headers, status, retry_count, created_at) VALUES ($1, $2, $3, $4::jsonb, $5, $6, $7)";

    public async Task InsertAsync(OutboxMessage message, NpgsqlConnection connection, NpgsqlTransaction transaction, CancellationToken ct)
    {
        // The values follow the column list, binding to $1 through $7.
        await using var cmd = OutboxStore.WithValues(new NpgsqlCommand(_insertSql, connection, transaction), [message.Id,
            message.Subject, message.Payload, JsonSerializer.Serialize(message.Headers), (int)message.Status, message.RetryCount, message.CreatedAt]);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
