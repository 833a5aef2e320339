/*
 * Applies bulk catalog decisions to a list of file ids with optional progress reporting, and both
 * operations return the same BulkCatalogDecisionResult type.
 */
namespace ArchiveWitness.Core.Services;

public interface IBulkCatalogDecisionStore
{
    /// <summary>
    /// The optional presentation job id comes after the cancellation token, so callers that set it
    /// must pass every argument before it or name it.
    /// </summary>
    Task<BulkCatalogDecisionResult> ApplyAcceptedRemovalsAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string note,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null);

    Task<BulkCatalogDecisionResult> ApplyObservedLocationAcceptanceAsync(
        IReadOnlyList<Guid> fileIds,
        DateTimeOffset acceptedAtUtc,
        string reason,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null);
}
