// Stand-in for the maker's Elladex.AmbientTransactions package, which no registry serves.
using Npgsql;

namespace Elladex.AmbientTransactions;

public interface IAmbientTransaction
{
    NpgsqlConnection Connection { get; }
    NpgsqlTransaction Transaction { get; }
    void OnCommitted(Action action);
}

public sealed class AmbientTransaction(NpgsqlConnection connection, NpgsqlTransaction transaction)
    : IAmbientTransaction, IAsyncDisposable
{
    private readonly List<Action> _onCommitted = [];

    public NpgsqlConnection Connection { get; } = connection;
    public NpgsqlTransaction Transaction { get; } = transaction;

    public static async Task<AmbientTransaction> BeginAsync(NpgsqlDataSource dataSource, CancellationToken ct = default)
    {
        var connection = await dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        return new AmbientTransaction(connection, await connection.BeginTransactionAsync(ct).ConfigureAwait(false));
    }

    public void OnCommitted(Action action) => _onCommitted.Add(action);

    public async Task CommitAsync(CancellationToken ct = default)
    {
        await Transaction.CommitAsync(ct).ConfigureAwait(false);
        _onCommitted.ForEach(action => action());
    }

    // Closing the connection rolls back an uncommitted transaction.
    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
