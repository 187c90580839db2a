using Elladex.Messaging.Outbox.Models;
using Npgsql;

namespace Elladex.Messaging.Outbox.Tests;

internal static class TestEnv
{
    public static string Postgres => Environment.GetEnvironmentVariable("OUTBOX_PG")
                                     ?? "Host=127.0.0.1;Username=postgres;Password=postgres";

    public static OutboxOptions Options(string? schema = null) =>
        new() { ConnectionString = Postgres, Schema = schema ?? "t_" + Guid.NewGuid().ToString("N") };

    public static async Task<object?> ScalarAsync(string sql, params object[] values)
    {
        await using var dataSource = NpgsqlDataSource.Create(Postgres);
        await using var cmd = dataSource.CreateCommand(sql);
        foreach (var value in values)
            cmd.Parameters.Add(new NpgsqlParameter { Value = value });
        return await cmd.ExecuteScalarAsync();
    }
}
