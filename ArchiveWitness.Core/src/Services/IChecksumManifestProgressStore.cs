/*
 * Applies checksum manifest decisions from a request and reports bulk decision progress to an
 * optional sink.
 */
namespace ArchiveWitness.Core.Services;

public interface IChecksumManifestProgressStore
{
    Task<ChecksumManifestApplyResult> ApplyChecksumManifestDecisionsAsync(
        ChecksumManifestApplyRequest request,
        IProgress<BulkCatalogDecisionProgress>? progress,
        CancellationToken cancellationToken);
}
