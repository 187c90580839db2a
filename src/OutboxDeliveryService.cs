/*
 * Delivers staged rows to JetStream from three loops that run side by side: one drains the
 * commit-time channel, one polls every placement, and one sweeps rows left pending too long. Both
 * delivery loops go through ClaimAndDeliverAsync. It leases rows under a fresh token, publishes
 * each one, marks the sent rows processed and releases the rest. The sweep fails rows that reached
 * MaxRetryCount, counts a retry on the others and deletes old processed rows.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;
using NATS.Client.JetStream;
using Elladex.Messaging.Outbox.Migrations;
using Elladex.Messaging.Outbox.Models;
using Elladex.Messaging.Outbox.Persistence;

namespace Elladex.Messaging.Outbox;

internal sealed class OutboxDeliveryService(OutboxOptions options, IOutboxMigrator migrator,
    IOutboxDataSourceProvider provider, Channel<OutboxChannelItem> channel, INatsConnection connection,
    ILogger<OutboxDeliveryService> logger) : BackgroundService
{
    private readonly NatsJSContext _jetStream = new(connection);

    // Migrates before the host has started, for the first publish.
    public override async Task StartAsync(CancellationToken ct)
    {
        await migrator.MigrateAsync(ct).ConfigureAwait(false);
        await base.StartAsync(ct).ConfigureAwait(false);
    }

    // A failed channel read restarts at the next tick.
    protected override Task ExecuteAsync(CancellationToken ct) => Task.WhenAll(
        EveryAsync(options.PollingInterval, ReadChannelAsync, ct),
        EveryAsync(options.PollingInterval, PollAsync, ct),
        EveryAsync(options.StuckThreshold, HandleStuckAsync, ct));

    private async Task ReadChannelAsync(CancellationToken ct)
    {
        await foreach (var (placementId, message) in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            // A fast-path message is claimed by id only while its row is still free, so a row a
            // poll already leased gives an empty list here. An item for an unknown placement is
            // dropped and its row is left as it is.
            if (provider.TryGet(placementId, out var placement))
                await ClaimAndDeliverAsync(placement, async (store, token) =>
                    await store.TryClaimAsync(message.Id, options.LeaseDuration, token, ct).ConfigureAwait(false) ? [message] : [], ct).ConfigureAwait(false);
            else
                logger.LogWarning("Outbox: unknown placement {PlacementId}", placementId);
        }
    }

    private async Task PollAsync(CancellationToken ct)
    {
        foreach (var placement in provider.GetAll())
            await ClaimAndDeliverAsync(placement, (store, token) =>
                store.ClaimBatchAsync(options.BatchSize, options.LeaseDuration, token, ct), ct).ConfigureAwait(false);
    }

    private async Task ClaimAndDeliverAsync(OutboxPlacementDataSource placement,
        Func<OutboxStore, Guid, Task<List<OutboxMessage>>> claim, CancellationToken ct)
    {
        var store = new OutboxStore(placement.DataSource, options);
        // The token ties the later updates to this claim: if the lease ran out and another round
        // reclaimed a row, the marks made here match nothing.
        var token = Guid.NewGuid();
        var messages = await claim(store, token).ConfigureAwait(false);
        List<Guid> sent = [], failed = [];
        try
        {
            foreach (var message in messages)
                (await TryPublishAsync(message, ct).ConfigureAwait(false) ? sent : failed).Add(message.Id);
        }
        finally
        {
            // On stop, what was not tried goes back uncounted.
            await store.MarkProcessedAsync(sent, token, default).ConfigureAwait(false);
            // The bookkeeping gets no cancellation token so it finishes even while stopping. A
            // failed publish is released with one retry counted.
            await store.ReleaseAsync(failed, token, true, default).ConfigureAwait(false);
            // Example: rows A, B and C are claimed, A is sent, then stopping interrupts B. Sent
            // holds A and failed is empty, so B and C go back with their retry counts unchanged.
            var unsent = messages.Select(m => m.Id).Except(sent).Except(failed);
            await store.ReleaseAsync(unsent, token, false, default).ConfigureAwait(false);
        }
    }

    private async Task HandleStuckAsync(CancellationToken ct)
    {
        var (threshold, max) = (options.StuckThreshold, options.MaxRetryCount);
        foreach (var placement in provider.GetAll())
        {
            var store = new OutboxStore(placement.DataSource, options);
            var ids = (await store.FetchStuckBatchAsync(threshold, options.BatchSize, ct).ConfigureAwait(false)).ConvertAll(m => m.Id);
            // Arguments run left to right, so MarkFailed comes first. With MaxRetryCount 5, a row
            // at 5 fails, while a row at 4 becomes 5 and can fail only on the next sweep. Both
            // updates recheck that the row is still free and old enough.
            logger.LogInformation("Outbox: {Count} stuck, {Failed} failed, {Counted} counted", ids.Count,
                await store.MarkFailedAsync(ids, threshold, max, ct).ConfigureAwait(false),
                await store.IncrementRetryCountAsync(ids, threshold, max, ct).ConfigureAwait(false));
            await store.DeleteOldProcessedAsync(options.ProcessedRetention, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the round at once, then on each tick. A round longer than the interval is followed at
    /// once by the next, and missed ticks do not pile up. Errors are logged until ct is cancelled;
    /// after that they end the loop.
    /// </summary>
    private async Task EveryAsync(TimeSpan interval, Func<CancellationToken, Task> round, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        do
        {
            try
            {
                await round(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                logger.LogError(e, "Outbox: delivery failed");
            }
        } while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Returns false on any failure other than cancellation, including a non-success ack, which
    /// EnsureSuccess throws on. Using the row id as MsgId lets JetStream drop a repeat within its
    /// duplicate window.
    /// </summary>
    private async Task<bool> TryPublishAsync(OutboxMessage message, CancellationToken ct)
    {
        try
        {
            var headers = new NatsHeaders();
            foreach (var (name, value) in message.Headers)
                headers[name] = value;
            (await _jetStream.PublishAsync(message.Subject, message.Payload, headers: headers,
                opts: new NatsJSPubOpts { MsgId = message.Id.ToString() }, cancellationToken: ct).ConfigureAwait(false)).EnsureSuccess();
            return true;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning(e, "Outbox: publishing {Id} failed", message.Id);
            return false;
        }
    }
}
