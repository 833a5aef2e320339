/*
 * Base for prepared plans that save a job with its claims and are disposed asynchronously.
 */
namespace ArchiveWitness.Core.Services;

public interface IPreparedJobPlan : IAsyncDisposable
{
    Task SaveJobAsync(
        PersistentJobRecord job,
        IReadOnlyList<ResourceClaimDefinition> claims,
        CancellationToken cancellationToken);
}
