using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Bounded aggregate queries for individual file-change review.
/// These never materialize an archive's file list.
/// </summary>
public interface ITargetedFileCatalogStore
{
    /// <summary>
    /// Loads only the records for the given ids.
    /// </summary>
    Task<IReadOnlyList<FileIntegrityRecord>> GetFilesAsync(IReadOnlyCollection<Guid> fileIds, CancellationToken cancellationToken);
    /// <summary>
    /// Finds records in the archive sharing any of the given digests.
    /// </summary>
    Task<IReadOnlyList<FileIntegrityRecord>> GetRelationshipCandidatesAsync(
        Guid archiveId,
        IReadOnlyCollection<FileDigestValue> digests,
        CancellationToken cancellationToken);
    /// <summary>
    /// Recomputes duplicate state only for the given digests.
    /// </summary>
    Task RefreshDuplicateStatesAsync(Guid archiveId, IReadOnlyCollection<FileDigestValue> digests, CancellationToken cancellationToken);
    Task<int> CountRelocationCandidatesAsync(Guid archiveId, CancellationToken cancellationToken);
}
