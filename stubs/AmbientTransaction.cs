// Stand-in for the maker's Elladex.AmbientTransactions package, which no registry serves: the
// caller's open PostgreSQL transaction, with actions that run once it commits.
using Npgsql;

namespace Elladex.AmbientTransactions;

public interface IAmbientTransaction
{
    NpgsqlConnection Connection { get; }
    NpgsqlTransaction Transaction { get; }

    /// <summary>
    /// Runs the action after the transaction commits; a rollback drops it.
    /// </summary>
    void OnCommitted(Action action);
}

public sealed class AmbientTransaction : IAmbientTransaction, IAsyncDisposable
{
    private readonly List<Action> _onCommitted = [];

    private AmbientTransaction(NpgsqlConnection connection, NpgsqlTransaction transaction)
    {
        Connection = connection;
        Transaction = transaction;
    }

    public NpgsqlConnection Connection { get; }
    public NpgsqlTransaction Transaction { get; }

    public static async Task<AmbientTransaction> BeginAsync(NpgsqlDataSource dataSource, CancellationToken ct = default)
    {
        var connection = await dataSource.OpenConnectionAsync(ct).ConfigureAwait(false);
        return new AmbientTransaction(connection, await connection.BeginTransactionAsync(ct).ConfigureAwait(false));
    }

    public void OnCommitted(Action action) => _onCommitted.Add(action);

    public async Task CommitAsync(CancellationToken ct = default)
    {
        await Transaction.CommitAsync(ct).ConfigureAwait(false);
        foreach (var action in _onCommitted)
            action();
    }

    /// <summary>
    /// An uncommitted transaction is rolled back here, and its actions never run.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Transaction.DisposeAsync().ConfigureAwait(false);
        await Connection.DisposeAsync().ConfigureAwait(false);
    }
}
