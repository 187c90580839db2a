/*
 * Pairs an outbox message with the placement identifier it belongs to.
 */
using Elladex.Messaging.Outbox.Models;

namespace Elladex.Messaging.Outbox;

internal sealed record OutboxChannelItem(string PlacementId, OutboxMessage Message);
