using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Transactionally persists the resource-bearing job row, its claims and its finite membership.
/// </summary>
public interface IFileSelectionJobStore
{
    /// <summary>
    /// Saves the job, any additional claims and the file selection snapshot together.
    /// </summary>
    Task SaveJobWithFileSelectionAsync(
        PersistentJobRecord job,
        IReadOnlyList<ResourceClaimDefinition> additionalClaims,
        DurableFileSelectionSnapshot selection,
        CancellationToken cancellationToken);
}
