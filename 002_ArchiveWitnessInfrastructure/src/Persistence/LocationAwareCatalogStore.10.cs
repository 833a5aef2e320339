using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IArchiveDuplicateCatalogStore,
    IAtomicDuplicateAcceptanceStore,
    IArchiveContentCheckpointStore,
    IFileDigestStore,
    IChecksumManifestStore,
    IChecksumManifestProgressStore,
    IFileScopeStore,
    IMediaEvidenceStore,
    IMediaValidationCheckpointStore,
    IMetadataRefreshCatalogStore,
    IFileFinderStore,
    IBulkCatalogDecisionStore,
    IArchiveCloneCheckpointStore,
    IArchiveRemovalCheckpointStore,
    IArchiveRestoreCandidateStore,
    IArchiveSyncEvidenceCheckpointStore
{
}
