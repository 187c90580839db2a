// Stand-in for the maker's Elladex.Nats.Models package, which no registry serves.
namespace Elladex.Nats.Models;

public sealed record SagaModel(Guid SagaId, string StepName);
