/*
 * Commits one reviewed sync-evidence job item for a source/target catalog file pair inside a
 * single SQLite transaction. The plan stored in the item's ResultJson is first validated, then
 * checked against the saved job item row, both catalog records, their active digest references and
 * their peer snapshots, and any difference aborts the commit. If everything still matches, the
 * target either records acceptance of the source's absence or takes over the source's references
 * and media evidence. The target, the completed job item, an audit event and a retained job result
 * are then written together before commit. An item already marked completed returns its stored
 * result and writes nothing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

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
    /// <summary>
    /// The item must still exist in job_items with exactly the same result_json the caller holds,
    /// or the call throws instead of applying a stale plan.
    /// </summary>
    public async Task<PersistentJobItemRecord> CommitSyncEvidenceAsync(
        PersistentJobItemRecord item,
        DateTimeOffset atUtc,
        CancellationToken token)
    {
        // ResultJson carries the reviewed ArchiveCloneItemPlan, and a plan without a SyncChange
        // cannot be committed.
        var plan = JsonSerializer.Deserialize<ArchiveCloneItemPlan>(item.ResultJson)!;
        var change = plan.SyncChange
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_TheSavedEvidenceUpdate_Text, false));
        // Only evidence updates in either direction with archive-status syncing qualify, and all
        // four reviewed records must be present; the plan's file ids and the item's archive must
        // match the change, so the write can only land on the reviewed target in its own archive.
        if (!change.SyncArchiveStatus || change.Action is not (ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight)
            || change.Source is null || change.Target is null || change.SourceState is null || change.TargetState is null
            || plan.TargetFileId != change.Target.FileId || plan.SourceFileId != change.Source.FileId
            || item.ArchiveId != change.Target.ArchiveId)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_TheReviewedEvidenceUpdate_Text, false));
        // The writer lease is taken before the connection opens and is held until the method
        // returns, so the whole check-then-write sequence runs under it.
        await using var writer = await _database.AcquireWriterAsync(token).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT state,result_json FROM job_items WHERE job_id=$job AND item_key=$key;";
            command.Parameters.AddWithValue("$job", item.JobId.ToString("D"));
            command.Parameters.AddWithValue("$key", item.ItemKey);
            await using var reader = await command.ExecuteReaderAsync(token).ConfigureAwait(false);
            if (!await reader.ReadAsync(token).ConfigureAwait(false))
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_TheSavedEvidenceItem_Text, false));
            // A completed row makes the call idempotent: a retry after a successful commit returns
            // the saved result, and the uncommitted transaction is rolled back when it is
            // disposed.
            if (reader.GetInt32(0) == (int)PersistentJobItemState.Completed)
                return item with { State = PersistentJobItemState.Completed, ResultJson = reader.GetString(1) };
            // A differing result_json means the stored plan no longer matches the one the caller
            // reviewed.
            if (reader.GetString(1) != item.ResultJson)
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_TheSavedEvidenceItem_Text_Variant2, false));
        }
        // Peer snapshots are read from the same database file, so the current state is compared
        // against the reviewed state.
        var peer = new SqlitePeerComparisonStore(_database.DatabasePath);
        var current = await GetFileAsync(plan.SourceFileId, token).ConfigureAwait(false)
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_TheSourceCatalogFile_Text, false));
        var target = await GetFileAsync(plan.TargetFileId, token).ConfigureAwait(false)
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_TheDestinationCatalogFile_Text, false));
        var sourceSnapshot = await peer.GetFileSnapshotAsync(current.Id, token).ConfigureAwait(false);
        var targetSnapshot = await peer.GetFileSnapshotAsync(target.Id, token).ConfigureAwait(false);
        var references = await GetActiveFileDigestReferencesAsync([current.Id, target.Id], token).ConfigureAwait(false);
        // References are compared as sequences ordered by Id, so row order from the query does not
        // matter, but any added, removed or altered reference fails the check. A throw here leaves
        // nothing committed.
        if (ReviewedArchiveFile.FromRecord(current) != change.Source || ReviewedArchiveFile.FromRecord(target) != change.Target
            || !references.Where(r=>r.FileId==current.Id).OrderBy(r=>r.Id).SequenceEqual(plan.References.OrderBy(r=>r.Id))
            || !references.Where(r=>r.FileId==target.Id).OrderBy(r=>r.Id).SequenceEqual(change.TargetReferences.OrderBy(r=>r.Id))
            || !ArchiveSyncEvidencePolicy.SameCurrentState(sourceSnapshot.CurrentState, change.SourceState)
            || !ArchiveSyncEvidencePolicy.SameCurrentState(targetSnapshot.CurrentState, change.TargetState)
            || !ArchiveSyncEvidencePolicy.CanUpdate(sourceSnapshot, targetSnapshot))
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_CurrentArchiveEvidenceChanged_Text, false));
        // The target is serialized before it is mutated so that the audit event carries its prior
        // state.
        var before = JsonSerializer.SerializeToElement(target);
        string action;
        // A source whose absence was accepted has no evidence to copy, so the target only records
        // acceptance of the absence.
        if (current.PresenceState == PresenceState.AcceptedMissing)
        {
            target.AcceptMissing(atUtc, string.Format(CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_AcceptedDeletionInheritedNo_message, false), current.Id, item.JobId));
            action = LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_ArchiveSyncAcceptedDeletion_Text, false);
        }
        else
        {
            // The target receives the plan's (source) references and the source's file role, but
            // keeps the digests from its own reviewed state.
            target.ApplySynchronizedEvidence(plan.References, change.SourceState.FileRole, change.TargetState.Digests,
                LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_ReviewedArchiveSyncEvidence_Text, false));
            // Both helpers write through the same connection and transaction, so reference and
            // media changes commit or roll back with the file update.
            await ReplaceSyncReferencesAsync(connection, transaction, target.Id, plan.References, change.TargetReferences, item.JobId, atUtc, token).ConfigureAwait(false);
            await TransferSyncMediaAsync(connection, transaction, target, current.Id, change.SourceState, change.TargetState.Digests, item.JobId, atUtc, token).ConfigureAwait(false);
            action = string.Format(CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_CommitSyncEvidenceAsync_UpdatedArchiveEvidence_Text, false),
                string.Join(", ", change.EvidenceChanges ?? Array.Empty<string>()));
        }
        // The mutated target record is persisted last among the evidence writes, inside the same
        // transaction.
        await UpdateFileAsync(connection, transaction, target, token, false).ConfigureAwait(false);
        // The plan's Result records the target id and the action text that is also used for the
        // retained job result.
        plan = plan with { Result = new ArchiveCloneItemResult(target.Id, false, false, action) };
        // The completed item sets CompletedBytes to zero, clears any error fields and stamps both
        // timestamps with atUtc.
        var completed = item with
        {
            State = PersistentJobItemState.Completed, ResultJson = JsonSerializer.Serialize(plan), CompletedBytes = 0,
            ErrorMessage = null, ErrorKind = null, UpdatedAtUtc = atUtc, CompletedAtUtc = atUtc
        };
        // Saving the completed state in this transaction makes completion atomic with the evidence
        // change, so a later call takes the early-return branch.
        await SaveJobItemAsync(connection, transaction, completed, token).ConfigureAwait(false);
        // The audit payload keeps the reviewed change, the target's before-state and both
        // reference sets.
        await InsertAuditEventAsync(connection, transaction, "archive.sync.evidence_checkpoint", target.ArchiveId, target.Id,
            new { item.JobId, Event=change, Before=before, TargetReferences=change.TargetReferences, References=plan.References }, atUtc, token).ConfigureAwait(false);
        // A Completed JobFileResult is kept for the job, with the target's archive, id, relative
        // path and the action text.
        await SqlitePersistentJobStore.RetainResultAsync(connection, transaction, item.JobId,
            new JobFileResult(JobResultCategory.Completed, item.ItemKey, target.ArchiveId, target.Id,
                target.RelativePath, action, null), token).ConfigureAwait(false);
        // Nothing written above becomes visible until this commit succeeds.
        await transaction.CommitAsync(token).ConfigureAwait(false);
        return completed;
    }
}
