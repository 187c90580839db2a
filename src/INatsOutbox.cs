/*
 * Contract for queuing JetStream publications through the outbox: each overload takes a subject, a
 * request object and an ambient transaction, with optional gzip and cancellation, and one overload
 * also carries a saga.
 */
using Elladex.AmbientTransactions;
using Elladex.Nats.Models;

namespace Elladex.Messaging.Outbox;

/// <summary>
/// Outbox с поддержкой JetStream-публикации.
/// </summary>
public interface INatsOutbox
{
    Task PublishJetStreamAsync<TRequest>(
        string subject,
        TRequest request,
        SagaModel saga,
        IAmbientTransaction transaction,
        bool gzip = false,
        CancellationToken ct = default)
        where TRequest : class;

    Task PublishJetStreamAsync<TRequest>(
        string subject,
        TRequest request,
        IAmbientTransaction transaction,
        bool gzip = false,
        CancellationToken ct = default)
        where TRequest : class;
}
