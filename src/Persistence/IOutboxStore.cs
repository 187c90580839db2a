using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox.Persistence;

/// <summary>
/// A claim takes a lease duration and a token. MarkProcessedAsync and ReleaseAsync receive the same
/// token that was passed to the claim.
/// </summary>
internal interface IOutboxStore
{
    // ── Claim & Release ──────────────────────────────────────────────────────

    /// <summary>
    /// Клеймит набор сообщений для обработки.
    /// </summary>
    Task<List<OutboxMessage>> ClaimBatchAsync(int batchSize, TimeSpan lease, Guid token, CancellationToken ct);

    /// <summary>
    /// Клеймит конкретное сообщение по Id.
    /// </summary>
    Task<bool> TryClaimAsync(Guid id, TimeSpan lease, Guid token, CancellationToken ct);

    /// <summary>
    /// Отмечает указанные сообщения как Processed.
    /// </summary>
    Task<int> MarkProcessedAsync(IEnumerable<Guid> ids, Guid token, CancellationToken ct);

    /// <summary>
    /// Снимает lease с указанных сообщений.
    /// </summary>
    Task<int> ReleaseAsync(IEnumerable<Guid> ids, Guid token, bool countAttempt, CancellationToken ct);

    // ── Stuck / Failed ───────────────────────────────────────────────────────

    /// <summary>
    /// Возвращает застрявшие сообщения.
    /// </summary>
    Task<List<OutboxMessage>> FetchStuckBatchAsync(TimeSpan stuckThreshold, int batchSize, CancellationToken ct);

    /// <summary>
    /// Переводит застрявшие сообщения в Failed.
    /// </summary>
    Task<int> MarkFailedAsync(IEnumerable<Guid> ids, TimeSpan stuckThreshold, int maxRetryCount, CancellationToken ct);

    /// <summary>
    /// Инкрементирует счётчик попыток для застрявших сообщений.
    /// </summary>
    Task<int> IncrementRetryCountAsync(IEnumerable<Guid> ids, TimeSpan stuckThreshold, int maxRetryCount, CancellationToken ct);

    // ── Cleanup ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Удаляет Processed-сообщения старше указанного возраста.
    /// </summary>
    Task DeleteOldProcessedAsync(TimeSpan olderThan, CancellationToken ct);
}
