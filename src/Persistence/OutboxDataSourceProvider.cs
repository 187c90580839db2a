/*
 * Defines how outbox code looks up PostgreSQL data sources by placement identifier, and provides a
 * single-database provider. That provider builds one data source from the configured connection
 * string and files it under the id "default". GetAll and ResolveCurrent both return that same
 * instance. The provider owns the data source and disposes it when it is disposed.
 */
using Npgsql;
using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox.Persistence;

public sealed record OutboxPlacementDataSource(string PlacementId, NpgsqlDataSource DataSource,
    bool EnableFastPath = true);

public interface IOutboxDataSourceProvider
{
    string DefaultPlacementId { get; }
    IReadOnlyCollection<OutboxPlacementDataSource> GetAll();
    OutboxPlacementDataSource ResolveCurrent();
    bool TryGet(string placementId, out OutboxPlacementDataSource placement);
}

public interface IOutboxPlacementAccessor
{
    string CurrentPlacementId { get; }
}

internal sealed class SingleOutboxDataSourceProvider : IOutboxDataSourceProvider, IDisposable
{
    private readonly OutboxPlacementDataSource _single;
    private readonly OutboxPlacementDataSource[] _all;

    public SingleOutboxDataSourceProvider(OutboxOptions options)
    {
        var src = NpgsqlDataSource.Create(options.ConnectionString);
        // DefaultPlacementId returns a constant, so reading it before the fields are assigned is
        // fine.
        _single = new OutboxPlacementDataSource(DefaultPlacementId, src);
        _all = [_single];
    }

    public string DefaultPlacementId => "default";
    public IReadOnlyCollection<OutboxPlacementDataSource> GetAll() => _all;
    public OutboxPlacementDataSource ResolveCurrent() => _single;

    public bool TryGet(string placementId, out OutboxPlacementDataSource placement)
    {
        // The ordinal comparison is case-sensitive, so "Default" is not matched.
        if (string.Equals(placementId, DefaultPlacementId, StringComparison.Ordinal))
        {
            placement = _single;
            return true;
        }

        // On a miss the out value is null, so callers must check the return value first.
        placement = null!;
        return false;
    }

    public void Dispose() => _single.DataSource.Dispose();
}
