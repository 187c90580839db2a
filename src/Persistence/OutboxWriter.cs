using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Elladex.Messaging.Outbox.Migrations;
using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox.Persistence;

internal sealed class OutboxWriter : IOutboxWriter
{
    private readonly string _insertSql;

    public OutboxWriter(OutboxOptions options)
    {
        _insertSql = $"INSERT INTO \"{OutboxMigrator.EscapeIdentifier(options.Schema)}\".outbox_messages " +
                     "(id, subject, payload, headers, status, retry_count, created_at) " +
                     "VALUES (@id, @subject, @payload, @headers, @status, @retry_count, @created_at)";
    }

    public async Task InsertAsync(OutboxMessage message, NpgsqlConnection connection, NpgsqlTransaction transaction, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(_insertSql, connection, transaction);
        cmd.Parameters.AddWithValue("id", message.Id);
        cmd.Parameters.AddWithValue("subject", message.Subject);
        cmd.Parameters.AddWithValue("payload", message.Payload);
        cmd.Parameters.AddWithValue("headers", NpgsqlDbType.Jsonb, JsonSerializer.Serialize(message.Headers));
        cmd.Parameters.AddWithValue("status", (int)message.Status);
        cmd.Parameters.AddWithValue("retry_count", message.RetryCount);
        cmd.Parameters.AddWithValue("created_at", message.CreatedAt);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
}
