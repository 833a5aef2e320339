/*
 * Declares catalog operations for duplicate content: recording an authorization for one archive's
 * digest group, listing records whose content matches across archives, and counting unauthorized
 * duplicates.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveDuplicateCatalogStore
{
    Task AuthorizeDuplicateGroupAsync(
        Guid archiveId,
        FileDigestValue digest,
        DateTimeOffset authorizedAtUtc,
        string note,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<FileIntegrityRecord>> GetCrossArchiveContentMatchesAsync(CancellationToken cancellationToken = default);
    Task<int> CountUnauthorizedDuplicateFilesAsync(Guid archiveId, CancellationToken cancellationToken);
}
