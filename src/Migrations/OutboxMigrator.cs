/*
 * Brings the outbox database schema up to date from SQL scripts embedded in this assembly.
 * MigrateAsync opens one connection and creates the schema and the versions table if they are
 * missing. It then reads the versions already recorded and collects the embedded scripts whose
 * versions are absent. Each pending script runs in order, with the configured schema name
 * substituted into its text.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox.Migrations;

/// <summary>
/// Прогоняет embedded SQL-миграции Outbox-таблицы. Каждый файл выполняется в отдельной транзакции
/// и логируется в таблице <c>&lt;schema&gt;.outbox_schema_migrations</c>. Идемпотентно — повторный
/// запуск пропускает уже применённые файлы.
/// </summary>
internal sealed class OutboxMigrator : IOutboxMigrator
{
    /// <summary>
    /// A script's version is its resource name after this prefix, with ".sql" removed. For example,
    /// "...Migrations.001_init.sql" gives the version "001_init".
    /// </summary>
    private const string ResourcePrefix = "Elladex.Messaging.Outbox.Persistence.Migrations.";

    private readonly OutboxOptions _options;
    private readonly ILogger<OutboxMigrator> _logger;
    private readonly string _migrationsTable;
    private readonly string _createVersionsTableSql;

    public OutboxMigrator(OutboxOptions options, ILogger<OutboxMigrator> logger)
    {
        _options = options;
        _logger = logger;
        // The schema name goes inside double quotes, so any embedded quote is doubled. For
        // example, my"s becomes "my""s".
        var schema = EscapeIdentifier(options.Schema);
        _migrationsTable = $"\"{schema}\".outbox_schema_migrations";
        _createVersionsTableSql = $"CREATE SCHEMA IF NOT EXISTS \"{schema}\";\r\n" +
                                  $"CREATE TABLE IF NOT EXISTS {_migrationsTable} (\r\n" +
                                  "    version    VARCHAR(255) PRIMARY KEY,\r\n" +
                                  "    applied_at TIMESTAMPTZ NOT NULL DEFAULT NOW()\r\n" +
                                  ");";
    }

    public async Task MigrateAsync(CancellationToken ct = default)
    {
        await using var connection = new NpgsqlConnection(_options.ConnectionString);
        await connection.OpenAsync(ct).ConfigureAwait(false);

        await EnsureVersionsTableAsync(connection, ct).ConfigureAwait(false);

        var applied = await GetAppliedVersionsAsync(connection, ct).ConfigureAwait(false);
        // Materialised once so that the count check and the loop below both use the same list.
        var pending = GetPendingMigrations(applied).ToList();

        if (pending.Count == 0)
        {
            _logger.LogDebug("Outbox: нет новых миграций");
            return;
        }

        // Scripts run in resource-name order. If one throws, the loop stops, and the scripts
        // before it stay committed.
        foreach (var (version, resourceName) in pending)
        {
            await ApplyMigrationAsync(connection, version, resourceName, ct).ConfigureAwait(false);
            _logger.LogInformation("Outbox миграция применена: {Version}", version);
        }
    }

    private async Task EnsureVersionsTableAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(_createVersionsTableSql, connection)
            { CommandType = System.Data.CommandType.Text };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private async Task<HashSet<string>> GetAppliedVersionsAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        var sql = $"SELECT version FROM {_migrationsTable}";

        await using var cmd = new NpgsqlCommand(sql, connection);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        // Ordinal comparison makes version matching case-sensitive and exact.
        var versions = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            versions.Add(reader.GetString(0));

        return versions;
    }

    private static IEnumerable<(string Version, string ResourceName)> GetPendingMigrations(HashSet<string> applied)
    {
        // Ordering uses the default string comparer, so digits compare character by character:
        // "10_x" sorts before "2_x".
        return Assembly.GetExecutingAssembly()
            .GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                        && n.EndsWith(".sql", StringComparison.Ordinal))
            .OrderBy(n => n)
            .Select(n =>
            {
                var fileName = n[ResourcePrefix.Length..];
                var version = fileName[..^".sql".Length]; // отрезаем ".sql"
                return (Version: version, ResourceName: n);
            })
            .Where(m => !applied.Contains(m.Version));
    }

    private async Task ApplyMigrationAsync(NpgsqlConnection connection, string version, string resourceName, CancellationToken ct)
    {
        // Every literal "{schema}" token in the script is replaced by the escaped schema name. No
        // other placeholders are expanded.
        var sql = ReadEmbeddedResource(resourceName)
            .Replace("{schema}", EscapeIdentifier(_options.Schema));

        // The script and its version row share one transaction. A failed script leaves no version
        // row, so the next run retries it.
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            await using var migrationCmd = new NpgsqlCommand(sql, connection, transaction)
                { CommandType = System.Data.CommandType.Text };
            await migrationCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            var insertSql = $@"INSERT INTO {_migrationsTable} (version)
VALUES (:version)
ON CONFLICT DO NOTHING";

            await using var insertCmd = new NpgsqlCommand(insertSql, connection, transaction);
            insertCmd.Parameters.AddWithValue("version", version);
            await insertCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            await transaction.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // The migration is rolled back and the original exception is rethrown, so MigrateAsync
            // stops at this script.
            await transaction.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    internal static string EscapeIdentifier(string identifier)
    {
        // A null identifier comes back as null.
        return identifier?.Replace("\"", "\"\"");
    }

    private static string ReadEmbeddedResource(string resourceName)
    {
        // A resource name with no matching stream throws InvalidOperationException.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException($"Embedded resource не найден: {resourceName}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
