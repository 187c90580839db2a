/*
 * Registers the outbox as singletons, so one unbounded channel instance links NatsOutbox, which
 * writes to it, with the delivery service, which reads it.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Elladex.Messaging.Outbox.Migrations;
using Elladex.Messaging.Outbox.Models;
using Elladex.Messaging.Outbox.Persistence;

namespace Elladex.Messaging.Outbox;

public static class OutboxServiceCollectionExtensions
{
    /// <summary>
    /// The caller registers its INatsConnection, and may register its own IOutboxDataSourceProvider.
    /// </summary>
    public static IServiceCollection AddNatsOutbox(this IServiceCollection services, OutboxOptions options)
    {
        // TryAdd keeps a data source provider that the caller registered before this call.
        services.TryAddSingleton<IOutboxDataSourceProvider, SingleOutboxDataSourceProvider>();
        // The options object itself is shared, not copied, so later changes to it are seen.
        return services.AddSingleton(options)
            .AddSingleton<IOutboxMigrator, OutboxMigrator>()
            .AddSingleton(Channel.CreateUnbounded<OutboxChannelItem>())
            .AddSingleton<IOutboxWriter, OutboxWriter>()
            .AddSingleton<INatsOutbox, NatsOutbox>()
            .AddHostedService<OutboxDeliveryService>();
    }
}
