using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Read-only data required by the cross-archive File Finder. It is intentionally not limited by
/// Browse/search pagination and never performs byte comparisons.
/// </summary>
public interface IFileFinderStore
{
    /// <summary>
    /// Loads the full catalog for an archive with no paging limit, so results can be large.
    /// </summary>
    Task<IReadOnlyList<FileFinderCatalogFile>> GetFileFinderCatalogAsync(Guid archiveId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns null when no file has that relative path.
    /// </summary>
    Task<FileFinderCatalogFile?> GetFileFinderCatalogFileAsync(Guid archiveId, string relativePath, CancellationToken cancellationToken);
    /// <summary>
    /// Matches by stored checksum only, never by reading bytes.
    /// </summary>
    Task<IReadOnlyList<FileFinderChecksumMatch>> FindChecksumMatchesAsync(
        Guid archiveId,
        IReadOnlyList<FileDigestValue> checksums,
        CancellationToken cancellationToken);
}
