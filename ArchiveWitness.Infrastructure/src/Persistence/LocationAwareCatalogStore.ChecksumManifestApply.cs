/*
 * Applies the verified-identity candidates of a checksum manifest to the catalog under a
 * maintenance lease. The method resolves the evidence source, keeps only accepted candidates and
 * anchors them to the current data root, and loads the existing catalog files keyed by relative
 * path. It then builds the digest, observation, location, lifecycle, job and duplicate stores
 * around one shared write context, and hands the actual apply to a controller.
 */
using System.Data.Common;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IArchiveDuplicateCatalogStore, IAtomicDuplicateAcceptanceStore, IArchiveContentCheckpointStore, IFileDigestStore, IChecksumManifestStore, IChecksumManifestProgressStore, IFileScopeStore, IMediaEvidenceStore, IMediaValidationCheckpointStore, IMetadataRefreshCatalogStore, IFileFinderStore, IBulkCatalogDecisionStore, IArchiveCloneCheckpointStore, IArchiveRemovalCheckpointStore, IArchiveRestoreCandidateStore, IArchiveSyncEvidenceCheckpointStore
{
    public async Task<ChecksumManifestApplyResult> ApplyChecksumManifestAsync(
        ChecksumManifestApplyRequest request,
        IProgress<BulkCatalogDecisionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _migration.ConfigureAwait(false);
        // The lease is released by `await using` only when the method returns, so it covers
        // validation, catalog loading and the whole controller run.
        await using var lease = await _database.AcquireProcessLifetimeMaintenanceLeaseAsync(cancellationToken).ConfigureAwait(false);

        ValidateChecksumRequest(request);
        var source = CatalogDecisionEvidenceRules.ResolveApplyEvidenceSource(request.Candidates, request.EvidenceSource);
        // With no candidates the root id stays null and no lookup is made; the `rootId!.Value` in
        // the projection below is then never reached, because the sequence is empty.
        var rootId = request.Candidates.Count == 0 ? (Guid?) null : await CatalogWriteContext.GetCurrentDataRootIdAsync(_database, cancellationToken).ConfigureAwait(false);
        // Only candidates marked AcceptVerifiedManifestIdentity that carry a selected file go
        // forward, each copied with its file re-anchored to the current root.
        var candidates = request.Candidates
            .Where(candidate => candidate.Action == BulkCatalogDecisionAction.AcceptVerifiedManifestIdentity && candidate.SelectedFile is not null)
            .Select(candidate => candidate with { SelectedFile = AnchorToCurrentDataRoot(candidate.SelectedFile!, rootId!.Value) })
            .ToArray();
        // Keys ignore case, so two catalog paths differing only by case make ToDictionary throw.
        var existing = (await _legacy.GetFilesAsync(cancellationToken).ConfigureAwait(false))
            .ToDictionary(f => f.RelativePath, StringComparer.OrdinalIgnoreCase);
        // Every store below writes through this one context.
        var writeContext = new CatalogWriteContext(_database);
        var digests = new DigestStore(_database, _migration, writeContext: writeContext);
        var observations = new ObservationRecorder(_database, _migration, writeContext);
        var reconciler = new CurrentLocationReconciler(_database, _migration, writeContext);
        var lifecycleStore = new OperationItemLifecycleStore(_database, _migration, cancellationToken, writeContext);
        var jobStore = new PersistentJobStore(_database, _migration, cancellationToken, writeContext);
        var duplicateStore = new ArchiveDuplicateCatalogStore(
            _database, new CatalogDuplicateEvidenceStore(_database, _migration, writeContext), _migration, cancellationToken, writeContext);
        var stores = new CatalogDecisionStores(
            _migration, _settings, _legacy, digests, observations, reconciler,
            lifecycleStore, jobStore, duplicateStore, _database);
        var controller = new ChecksumManifestApplyController(
            _database, _migration, stores, _sourceBackedCheckpoint, cancellationToken,
            writeContext: writeContext);
        return await controller.ApplyAsync(
            request, candidates, existing, progress, evidenceSource: source, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
