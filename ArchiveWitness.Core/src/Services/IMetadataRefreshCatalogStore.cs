/*
 * Applies one metadata refresh made of upserted file records and observed removals, with optional
 * progress, an optional presentation job id and optional per-file results.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IMetadataRefreshCatalogStore
{
    Task ApplyMetadataRefreshAsync(
        IReadOnlyList<FileIntegrityRecord> upserts,
        IReadOnlyList<MetadataRefreshObservedRemoval> observedRemovals,
        IProgress<MetadataRefreshCommitProgress>? progress,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null,
        IReadOnlyDictionary<Guid, JobFileResult>? presentationResults = null);
}
