/*
 * Applies checksum manifest decisions from a request and reads back an archive's manifest entries
 * for one digest algorithm.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IChecksumManifestStore
{
    Task<ChecksumManifestApplyResult> ApplyChecksumManifestDecisionsAsync(
        ChecksumManifestApplyRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Cancellation is optional here but required when applying decisions.
    /// </summary>
    Task<IReadOnlyList<ChecksumManifestEntry>> GetChecksumManifestEntriesAsync(
        Guid archiveId,
        FileDigestAlgorithm algorithm,
        CancellationToken cancellationToken = default);
}
