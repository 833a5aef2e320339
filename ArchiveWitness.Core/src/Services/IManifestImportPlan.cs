using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// A prepared, durable import. The plan does not retain every comparison row; callers stream
/// pages from the owning store through <see cref="ReadPageAsync"/> when they need them.
/// </summary>
public interface IManifestImportPlan : IPreparedJobPlan
{
    /// <summary>
    /// Counts measured when the plan was prepared; Counts is keyed by comparison action.
    /// </summary>
    long Files { get; }
    long Unchanged { get; }
    IReadOnlyDictionary<ComparisonAction, long> Counts { get; }
    ManifestImportChecksumImpact ChecksumImpact { get; }

    Task<PreparedJobDependencies> ReadDependenciesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Reads import items by offset and limit instead of keeping every row in memory.
    /// </summary>
    Task<IReadOnlyList<ManifestImportItem>> ReadPageAsync(long offset, int limit, CancellationToken cancellationToken);

    /// <summary>
    /// Review groups and their files; files within a group are paged.
    /// </summary>
    Task<IReadOnlyList<ManifestReviewGroup>> ReadReviewGroupsAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<ManifestReviewFile>> ReadReviewFilesAsync(
        ManifestReviewGroup group,
        long offset,
        int limit,
        CancellationToken cancellationToken);
}
