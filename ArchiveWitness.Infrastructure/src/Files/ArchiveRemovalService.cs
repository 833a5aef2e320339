/*
 * Removes reviewed archive entries as a resumable job, one entry at a time. RunAsync reads the
 * job's saved items in pages of 500, each page starting after the last item key seen. Items
 * already completed or failed are only counted. Every other item goes to RemoveItemAsync, which
 * does the work in two steps: it marks the item running, removes the path through the controlled
 * write service and saves that the removal happened, then commits the final outcome through the
 * checkpoint store. A rerun after a pause or cancellation therefore skips finished items, and for
 * items whose removal is already recorded it only repeats the commit.
 */
using System.Text.Json;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

public sealed class ArchiveRemovalService(
    IPersistentJobStore jobs,
    IArchiveRemovalCheckpointStore checkpoints,
    IControlledArchiveWriteService writes,
    IClock clock) {
    public async Task<ArchiveRemovalSummary> RunAsync(
        Guid jobId,
        ArchiveRemovalDefinition definition,
        IResumableJobControl control,
        IProgress<ArchiveScanProgress>? progress,
        CancellationToken cancellationToken) {
        // completed counts every item visited, including items finished in an earlier run, so
        // removed + failed + directories always equals completed.
        var removed = 0L;
        var failed = 0L;
        var directories = 0L;
        var completed = 0L;
        // A null key requests the first page; the loop ends on the first empty page.
        string? after = null;
        while (true) {
            var page = await jobs.GetJobItemsPageAsync(jobId, after, 500, cancellationToken).ConfigureAwait(false);
            if (page.Count == 0) break;
            foreach (var saved in page) {
                cancellationToken.ThrowIfCancellationRequested();
                // The pause check runs between items, so a pause never interrupts an item midway;
                // this item and everything after it stay pending for the next run.
                if (control.IsPauseRequested) throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RunAsync_RemovalPausedCompletedEntries_Text));
                after = saved.ItemKey;
                var plan = JsonSerializer.Deserialize<ArchiveRemovalItem>(saved.ResultJson)
                    ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RunAsync_TheReviewedRemovalEntry_Text));
                // Finished items are tallied by their saved state and never retried, so an item
                // that failed once stays failed.
                if (saved.State is PersistentJobItemState.Completed or PersistentJobItemState.Failed) {
                    if (saved.State == PersistentJobItemState.Failed) failed++;
                    else if (plan.IsDirectory) directories++;
                    else removed++;
                    completed++;
                    continue;
                }
                var item = await RemoveItemAsync(saved, definition, cancellationToken).ConfigureAwait(false);
                if (item.State == PersistentJobItemState.Failed) failed++;
                else if (plan.IsDirectory) directories++;
                else removed++;
                // ErrorMessage is set only on the failure path, so a successful item reports a
                // success text chosen by whether it was a directory or a file.
                var code = item.ErrorMessage ?? (plan.IsDirectory
                    ? LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RunAsync_RemovedTheReviewedEmpty_Text)
                    : LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RunAsync_RemovedTheReviewedFile_Text));
                completed++;
                // The totals are definition.Files + definition.Directories, so 3 files and 1
                // directory give a total of 4.
                progress?.Report(new ArchiveScanProgress(
                    ArchiveScanPhase.Finalizing,
                    definition.Files + definition.Directories,
                    completed,
                    failed,
                    definition.Files + definition.Directories,
                    completed,
                    saved.RelativePath,
                    (OperationNotice)code,
                    0,
                    "files",
                    true));
            }
        }
        return new ArchiveRemovalSummary(removed, failed, directories);
    }

    internal async Task<PersistentJobItemRecord> RemoveItemAsync(
        PersistentJobItemRecord saved,
        ArchiveRemovalDefinition definition,
        CancellationToken cancellationToken) {
        var plan = JsonSerializer.Deserialize<ArchiveRemovalItem>(saved.ResultJson)!;
        var item = saved;
        // Removed is true when an earlier attempt deleted the path and saved that fact; the
        // physical step is then skipped and only the commit is repeated.
        var physicalRemoved = plan.Removed;
        try {
            if (!physicalRemoved) {
                // A Running item means an earlier attempt started without recording its result, so
                // the path's state is unknown; the IOException is caught below and the item is
                // committed as failed.
                if (saved.State is PersistentJobItemState.Running or PersistentJobItemState.Running)
                    throw new IOException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RemoveItemAsync_AnEarlierRemovalAttempt_Text));
                // The Running marker is saved before the path is touched, so a crash during
                // removal leaves that marker for the next run.
                item = saved with { State = PersistentJobItemState.Running, Attempts = saved.Attempts + 1, StartedAtUtc = clock.UtcNow, UpdatedAtUtc = clock.UtcNow };
                await jobs.SaveJobItemAsync(item, cancellationToken).ConfigureAwait(false);
                // A file passes its expected size and last-write time, which must be non-null for
                // file items; a directory passes no snapshot.
                await writes.RemoveReviewedPathAsync(
                    definition.Archive,
                    saved.RelativePath,
                    plan.IsDirectory,
                    plan.IsDirectory ? null : new FileMetadataSnapshot(
                        saved.ExpectedSize,
                        saved.ExpectedLastWriteTimeUtc!.Value),
                    definition.Mode,
                    Guid.CreateVersion7(),
                    definition.ConfirmedAtUtc,
                    cancellationToken).ConfigureAwait(false);
                physicalRemoved = true;
                // Removed = true is written into ResultJson and saved with CancellationToken.None,
                // so cancellation cannot skip recording a removal that already happened.
                item = item with { ResultJson = JsonSerializer.Serialize(plan with { Removed = true }), UpdatedAtUtc = clock.UtcNow };
                // PHYSICAL REGION COMMITTED: the entry cannot be revoked.
                await jobs.SaveJobItemAsync(item, CancellationToken.None).ConfigureAwait(false);
            }
            var message = plan.IsDirectory ? LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RemoveItemAsync_RemovedTheReviewedEmpty_Text) :
                definition.Mode == ArchiveDeleteMode.RecycleBin ? LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RemoveItemAsync_RecycledTheReviewedFile_Text) : LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RemoveItemAsync_PermanentlyDeletedTheReviewed_Text);
            // The commit also uses CancellationToken.None and sets CompletedBytes to the expected
            // size.
            await checkpoints.CommitRemovalAsync(item with { State = PersistentJobItemState.Completed, CompletedAtUtc = clock.UtcNow, UpdatedAtUtc = clock.UtcNow, CompletedBytes = saved.ExpectedSize }, removed: true, message, clock.UtcNow, CancellationToken.None).ConfigureAwait(false);
            return item with { State = PersistentJobItemState.Completed, CompletedBytes = saved.ExpectedSize };
        } catch (Exception exception) {
            // Once the path is gone, any later error pauses the job instead of failing the item,
            // so a rerun finds Removed = true and retries only the commit.
            if (physicalRemoved) throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveRemovalService_RemoveItemAsync_APathWasRemoved_Text) + exception.Message);
            // If cancellation arrives after the Running save, the item stays Running, and a rerun
            // records it as failed at the Running check.
            if (exception is OperationCanceledException) throw;
            // Exceptions outside these four types pause the job and leave the item uncommitted.
            if (exception is not (IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)) {
                throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_OperationPausedSafely) + exception.Message);
            }
            var message = exception.Message;
            // Expected I/O-style errors are recorded as a failed item with the exception message,
            // and the job moves on.
            await checkpoints.CommitRemovalAsync(
                item with { State = PersistentJobItemState.Failed, ErrorMessage = message, UpdatedAtUtc = clock.UtcNow, CompletedAtUtc = clock.UtcNow },
                removed: false,
                message,
                clock.UtcNow,
                CancellationToken.None).ConfigureAwait(false);
            return item with { State = PersistentJobItemState.Failed, ErrorMessage = message };
        }
    }
}
