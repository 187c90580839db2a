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
    /// Registers the outbox. A caller with several databases registers its own
    /// IOutboxDataSourceProvider first; otherwise one placement on options.ConnectionString is used.
    /// </summary>
    public static IServiceCollection AddNatsOutbox(this IServiceCollection services, OutboxOptions options)
    {
        services.AddSingleton(options);
        services.TryAddSingleton<IOutboxDataSourceProvider, SingleOutboxDataSourceProvider>();
        services.AddSingleton<IOutboxMigrator, OutboxMigrator>();
        services.AddSingleton(Channel.CreateUnbounded<OutboxChannelItem>());
        services.AddSingleton<IOutboxWriter, OutboxWriter>();
        services.AddSingleton<INatsOutbox, NatsOutbox>();
        return services;
    }
}
