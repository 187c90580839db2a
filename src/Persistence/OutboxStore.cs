/*
 * Runs the delivery-side SQL on the outbox table through its data source. Rows hold status 0 while
 * pending, 1 once processed and 2 once failed. A claim sets a lease in locked_until and a lock
 * token, and marking and releasing match on that token, so only the current claimer can finish a
 * row. A row is free while pending and either unleased or with its lease expired, so the rows of a
 * claimer that stopped come back after the lease.
 */
using System.Text.Json;
using Npgsql;
using Elladex.Messaging.Outbox.Migrations;
using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox.Persistence;

internal sealed class OutboxStore(NpgsqlDataSource dataSource, OutboxOptions options) : IOutboxStore
{
    private const string Free = "status = 0 AND (locked_until IS NULL OR locked_until < NOW())";
    /// <summary>
    /// Rechecks at update time that the fetched rows are still free and older than the threshold in
    /// $2.
    /// </summary>
    private const string Stuck = "id = ANY($1) AND " + Free + " AND created_at < NOW() - $2";

    /// <summary>
    /// The schema is escaped and quoted, so a name that holds a double quote still works.
    /// </summary>
    private readonly string _table = $"\"{OutboxMigrator.EscapeIdentifier(options.Schema)}\".outbox_messages";

    /// <summary>
    /// SKIP LOCKED lets concurrent claimers take disjoint rows without waiting. The outer ORDER BY
    /// is needed because RETURNING gives no order. Values bind in order: lease, token, batch size.
    /// </summary>
    public Task<List<OutboxMessage>> ClaimBatchAsync(int batchSize, TimeSpan lease, Guid token, CancellationToken ct) =>
        QueryAsync($"WITH c AS (UPDATE {_table} SET locked_until = NOW() + $1, lock_token = $2 WHERE id IN (SELECT id FROM " +
                   $"{_table} WHERE {Free} ORDER BY created_at LIMIT $3 FOR UPDATE SKIP LOCKED) RETURNING *) " +
                   "SELECT * FROM c ORDER BY created_at", ct, lease, token, batchSize);

    /// <summary>
    /// True only when the row was still free and got the lease.
    /// </summary>
    public async Task<bool> TryClaimAsync(Guid id, TimeSpan lease, Guid token, CancellationToken ct) =>
        await ExecuteAsync($"UPDATE {_table} SET locked_until = NOW() + $1, lock_token = $2 WHERE id = $3 AND {Free}",
            ct, lease, token, id).ConfigureAwait(false) == 1;

    public Task<int> MarkProcessedAsync(IEnumerable<Guid> ids, Guid token, CancellationToken ct) =>
        ExecuteAsync($"UPDATE {_table} SET status = 1, processed_at = NOW() WHERE id = ANY($1) AND lock_token = $2",
            ct, ids.ToArray(), token);

    /// <summary>
    /// countAttempt adds 1 or 0 to retry_count, and clearing the lease and token frees the row at
    /// once.
    /// </summary>
    public Task<int> ReleaseAsync(IEnumerable<Guid> ids, Guid token, bool countAttempt, CancellationToken ct) =>
        ExecuteAsync($"UPDATE {_table} SET locked_until = NULL, lock_token = NULL, retry_count = retry_count + $3 " +
                     "WHERE id = ANY($1) AND lock_token = $2", ct, ids.ToArray(), token, countAttempt ? 1 : 0);

    /// <summary>
    /// With a zero threshold this returns every free pending row.
    /// </summary>
    public Task<List<OutboxMessage>> FetchStuckBatchAsync(TimeSpan stuckThreshold, int batchSize, CancellationToken ct) =>
        QueryAsync($"SELECT * FROM {_table} WHERE {Free} AND created_at < NOW() - $1 ORDER BY created_at LIMIT $2",
            ct, stuckThreshold, batchSize);

    public Task<int> MarkFailedAsync(IEnumerable<Guid> ids, TimeSpan stuckThreshold, int maxRetryCount, CancellationToken ct) =>
        ExecuteAsync($"UPDATE {_table} SET status = 2 WHERE {Stuck} AND retry_count >= $3",
            ct, ids.ToArray(), stuckThreshold, maxRetryCount);

    public Task<int> IncrementRetryCountAsync(IEnumerable<Guid> ids, TimeSpan stuckThreshold, int maxRetryCount, CancellationToken ct) =>
        ExecuteAsync($"UPDATE {_table} SET retry_count = retry_count + 1 WHERE {Stuck} AND retry_count < $3",
            ct, ids.ToArray(), stuckThreshold, maxRetryCount);

    /// <summary>
    /// Only processed rows are removed, judged by processed_at, so failed rows stay.
    /// </summary>
    public Task DeleteOldProcessedAsync(TimeSpan olderThan, CancellationToken ct) =>
        ExecuteAsync($"DELETE FROM {_table} WHERE status = 1 AND processed_at < NOW() - $1", ct, olderThan);

    /// <summary>
    /// The parameters have no names, so Npgsql binds them to $1, $2 and so on in the order given.
    /// </summary>
    internal static NpgsqlCommand WithValues(NpgsqlCommand cmd, object[] values)
    {
        foreach (var value in values)
            cmd.Parameters.Add(new NpgsqlParameter { Value = value });
        return cmd;
    }

    private async Task<int> ExecuteAsync(string sql, CancellationToken ct, params object[] values)
    {
        await using var cmd = WithValues(dataSource.CreateCommand(sql), values);
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // Reads the columns in the table's order.
    private async Task<List<OutboxMessage>> QueryAsync(string sql, CancellationToken ct, params object[] values)
    {
        await using var cmd = WithValues(dataSource.CreateCommand(sql), values);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var messages = new List<OutboxMessage>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            messages.Add(new OutboxMessage(reader.GetGuid(0), reader.GetString(1), reader.GetFieldValue<byte[]>(2),
                JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(3))!,
                (OutboxStatus)reader.GetInt32(4), reader.GetInt32(5), reader.GetDateTime(6)));
        return messages;
    }
}
