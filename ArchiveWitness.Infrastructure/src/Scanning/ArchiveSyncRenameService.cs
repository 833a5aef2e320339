/*
 * Runs one persisted job item that renames a reviewed file during an archive sync, saving its
 * progress into the item's ResultJson before and after the move. The item is validated against the
 * catalog, saved as Running with a started flag, renamed through the write service with digests
 * for recovery, saved again with a moved flag, and then committed to the catalog with the target
 * scope's verdict. On failure it either pauses the job for recovery, when the disk may already
 * have changed, or marks the item failed and records an error result.
 */
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Scanning;

internal sealed class ArchiveSyncRenameService(
    ICatalogStore catalog,
    IPersistentJobStore jobs,
    IControlledArchiveWriteService writer,
    IClock clock)
{
    public async Task<PersistentJobItemRecord> RenameAsync(
        PersistentJobItemRecord saved,
        ArchiveCloneItemPlan plan,
        ArchiveSyncCopyDefinition definition,
        CancellationToken token)
    {
        // The cast needs the catalog to also implement the checkpoint store. It runs outside the
        // try, so an InvalidCastException here is not turned into a failed item.
        var evidenceCatalog = (IArchiveSyncEvidenceCheckpointStore)catalog;
        var change = plan.SyncChange;
        var source = plan.SourceArchiveId == definition.Left.Id ? definition.Left : definition.Right;
        var target = saved.ArchiveId == definition.Left.Id ? definition.Left : definition.Right;
        // This is read before plan is replaced, so it tells whether an earlier attempt had already
        // begun the rename.
        var renameStarted = plan.RenameProgress?.Started == true;
        var current = saved;
        try
        {
            await evidenceCatalog.ValidateSyncRenameAsync(saved, token).ConfigureAwait(false);
            // Started is saved before the write call, so a crash during the move leaves a marker
            // that the next attempt reads as renameStarted.
            plan = plan with
            {
                RenameProgress = new ArchiveSyncRenameProgress(true, false, plan.RenameProgress?.RecoveryRead)
            };
            current = saved with
            {
                State = PersistentJobItemState.Running,
                Attempts = saved.Attempts + 1,
                StartedAtUtc = saved.StartedAtUtc ?? clock.UtcNow,
                ResultJson = JsonSerializer.Serialize(plan),
                UpdatedAtUtc = clock.UtcNow
            };
            await jobs.SaveJobItemAsync(current, token).ConfigureAwait(false);

            // DistinctBy keeps the first digest for each algorithm, so target digests win. For
            // example, target SHA256 plus reference SHA256 and MD5 gives the target SHA256 and the
            // reference MD5.
            var recoveryDigests = change.TargetDigests
                .Concat(plan.References.Select(reference => new FileDigestValue(reference.Algorithm, reference.Digest)))
                .DistinctBy(digest => digest.Algorithm)
                .ToArray();
            var renameHasher = target.Id == definition.Left.Id ? definition.LeftHashing : definition.RightHashing;
            var recovery = await writer.RenameReviewedFileAsync(
                source,
                change.Source,
                target,
                change.Target,
                plan.TargetRelativePath,
                recoveryDigests,
                renameHasher,
                plan.OperationId,
                definition.ConfirmedAtUtc,
                renameStarted,
                token).ConfigureAwait(false);
            plan = plan with
            {
                RenameProgress = new ArchiveSyncRenameProgress(true, true, recovery)
            };
            current = current with
            {
                ResultJson = JsonSerializer.Serialize(plan),
                UpdatedAtUtc = clock.UtcNow
            };
            // Once the file has moved, cancellation is ignored, so the move cannot be left
            // unrecorded.
            await jobs.SaveJobItemAsync(current, CancellationToken.None).ConfigureAwait(false);
            var targetScope = target.Id == definition.Left.Id ? definition.LeftScope : definition.RightScope;
            return await evidenceCatalog.CommitSyncRenameAsync(
                current,
                targetScope.Evaluate(plan.TargetRelativePath),
                clock.UtcNow,
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the item as last saved, neither failed nor paused.
            throw;
        }
        catch (Exception exception)
        {
            // Pause when the move was recorded, an earlier attempt had started, or the expected
            // target file is missing. In each of these cases disk and catalog may disagree.
            if (plan.RenameProgress?.Moved == true
                || renameStarted
                || (change.Target is not null
                    && !File.Exists(Path.Combine(target.RootPath, change.Target.RelativePath))))
            {
                throw new JobPauseRequestedException(
                    LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncRenameService_RenameAsync_RenameCheckpointNeedsRecovery_Text, false) + exception.Message);
            }

            var message = LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncRenameService_RenameAsync_RenameWasNotApplied_Text, false) + exception.Message;
            // Building from current keeps the incremented attempt count when the Running save
            // succeeded.
            var failed = current with
            {
                State = PersistentJobItemState.Failed,
                ErrorMessage = message,
                ErrorKind = "sync_rename",
                ResultJson = JsonSerializer.Serialize(plan with
                {
                    Result = new ArchiveCloneItemResult(plan.TargetFileId, false, false, message)
                }),
                UpdatedAtUtc = clock.UtcNow,
                CompletedAtUtc = clock.UtcNow
            };
            await jobs.SaveJobItemAsync(failed, token).ConfigureAwait(false);
            await jobs.SaveJobResultsAsync(saved.JobId, [new JobFileResult(JobResultCategory.Errors,
                saved.ItemKey, saved.ArchiveId, plan.TargetFileId, change.Target?.RelativePath, message)], token)
                .ConfigureAwait(false);
            return failed;
        }
    }
}
