/*
 * Runs two file-repair jobs for the main window: restoring a target file from its copy in a peer
 * archive, and moving a file back to its expected location. Both jobs first read the file records
 * again from the catalog store, so the write works on stored state rather than on the records the
 * caller passed in. Each then calls the controlled-writes service and saves one job file result
 * when a job store is set. Finally each reloads the archive view and completes the job row. The
 * peer restore also settles the caller's TaskCompletionSource with the result, or with the
 * exception that ended the job.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// On any failure, completion receives the exception and it is then rethrown, so the job runner
    /// sees the failure as well as the awaiting caller.
    /// </summary>
    private async Task RunPeerRestoreJobAsync(
        JobRowViewModel job,
        ArchiveCatalog sourceArchive,
        FileIntegrityRecord sourceFile,
        ArchiveCatalog targetArchive,
        FileIntegrityRecord targetFile,
        PeerRestoreRequest request,
        ArchiveRestorePolicy restorePolicy,
        TaskCompletionSource<ArchiveRestoreResult> completion,
        CancellationToken token)
    {
        // Each progress update becomes a note on the job row, rendered from its notice.
        await using ArchiveScanProgressReporter progress = CreateArchiveScanProgress(update =>
            job.RecordNote(OperationNoticeText.Render(update.Notice)));
        RestoreStageProgress restoreProgress = new RestoreStageProgress(progress);
        try
        {
            FileIntegrityRecord target = await _catalogStore.GetFileAsync(targetFile.Id, token)
                                         ?? throw new InvalidOperationException(Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheRestoreTargetWas_Text);
            FileIntegrityRecord source = await _catalogStore.GetFileAsync(sourceFile.Id, token)
                                         ?? throw new InvalidOperationException(Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheRestoreSourceWas_Text);
            IReadOnlyList<ArchiveCatalog> archives =
                await _catalogStore.GetArchivesAsync(token);
            // First throws if either archive is no longer in the stored list; that exception
            // reaches the catch below like any other failure.
            await ValidateRestoreReviewAsync(
                request,
                archives.First(archive => archive.Id == targetArchive.Id),
                target,
                archives.First(archive => archive.Id == sourceArchive.Id),
                source,
                token);
            // The with expression copies the policy with this job's id set, leaving the caller's
            // policy unchanged.
            ArchiveRestoreResult result = await _controlledWrites.RestoreFromPeerAsync(
                targetArchive,
                target,
                sourceArchive,
                source,
                restorePolicy with { JobId = job.Id },
                request.ValidateMedia,
                request.ConfirmedAtUtc,
                restoreProgress,
                token);
            // This explicit dispose comes before the results are saved and reported; the await
            // using declaration disposes the reporter again when the method exits.
            await progress.DisposeAsync();
            string message = OperationNoticeText.Render(result.Notice);
            if (_jobStore is not null)
            {
                // The result is keyed by the target file id in "D" form, for example 8-4-4-4-12
                // hex digits with hyphens.
                await _jobStore.SaveJobResultsAsync(
                    job.Id,
                    [new JobFileResult(
                        result.Succeeded ? JobResultCategory.Completed : JobResultCategory.Errors,
                        targetFile.Id.ToString("D"),
                        targetArchive.Id,
                        targetFile.Id,
                        targetFile.RelativePath,
                        message,
                        targetArchive.RootPath)],
                    token);
            }

            // This reports one item done out of one, with one failure if the restore failed; bytes
            // done equal the source size on success. For example, a 4096-byte source that succeeds
            // gives 4096 of 4096 and 0 failures.
            job.Report(new ArchiveScanProgress(
                ArchiveScanPhase.Finalizing,
                1, 1, result.Succeeded ? 0 : 1,
                sourceFile.Size, result.Succeeded ? sourceFile.Size : 0,
                targetFile.RelativePath, result.Notice));
            // The result is already written and saved at this point, so a reload error becomes a
            // job note and does not fail the job.
            try
            {
                await ReloadArchivePresentationAsync(targetArchive.Id);
            }
            catch (Exception ex)
            {
                job.RecordNote(string.Format(
                    CultureInfo.CurrentCulture,
                    Main_LocationActions.Restoration_QueuePeerRestoreAsync_RestoreResultWasCommitted_Text,
                    ex.Message));
            }

            // A success that kept a backup is marked as needing review; a success without one is
            // plain completed.
            job.Complete(result.Succeeded
                    ? (result.BackupRetained ? "COMPLETED — REVIEW REQUIRED" : "COMPLETED")
                    : "FAILED",
                message);
            completion.TrySetResult(result);
        }
        catch (Exception ex)
        {
            // TrySetException does not throw if completion was already settled.
            completion.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// This method has no catch, so a missing record or a write exception ends it before the job is
    /// completed, and the exception goes to the caller.
    /// </summary>
    private async Task ReturnToPreviousLocationAsync(JobRowViewModel job, Guid candidateId, Guid expectedId, ArchiveCatalog archive, CancellationToken token)
    {
        job.RecordNote(string.Format(
                CultureInfo.CurrentCulture,
                Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_ArchiveRoot_Text,
                archive.RootPath));
            FileIntegrityRecord selectedCurrent = await _catalogStore.GetFileAsync(candidateId, token)
                                          ?? throw new InvalidOperationException(Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheSelectedPossibleMatch_Text);
            FileIntegrityRecord expected = await _catalogStore.GetFileAsync(expectedId, token)
                                           ?? throw new InvalidOperationException(Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheExpectedFileIs_Text);
            // The archive is fetched again by id, so the write uses its stored state.
            ArchiveCatalog restoredArchive = await GetArchiveAsync(archive.Id);
            // The return is timestamped with the injected clock's current UTC time.
            ArchiveWriteResult result = await _controlledWrites.ReturnToExpectedLocationAsync(
                restoredArchive,
                expected,
                selectedCurrent,
                _clock.UtcNow,
                token);
            string message = OperationNoticeText.Render(result.Notice);
            if (_jobStore is not null)
            {
                await _jobStore.SaveJobResultsAsync(
                    job.Id,
                    [new JobFileResult(
                        result.Succeeded ? JobResultCategory.Completed : JobResultCategory.Errors,
                        expectedId.ToString("D"),
                        archive.Id,
                        expectedId,
                        expected.RelativePath,
                        message,
                        archive.RootPath)],
                    token);
            }

            // The reload comes before the job is completed and before Files is searched below, so
            // the lookup sees the refreshed rows.
            await ReloadArchivesAsync(archive.Id, false, expectedId, false);
            job.Complete(result.Succeeded ? "COMPLETED" : "FAILED", message);
            StatusMessage = message;
            RefreshControlledWriteContext();
            // A failure only shows a message. A success asks whether to check integrity now, and
            // only a yes selects the file.
            if (!result.Succeeded)
            {
                await _interaction.ShowMessageAsync(
                    Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_ArchiveWriteDidNot_Text,
                    message);
            }
            else if (await _interaction.ConfirmAsync(
                         Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_FileReturnedToIts_Text,
                         Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheFileWasMoved_Text,
                         Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_CheckIntegrityNow_Text,
                         Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_Later_Text))
            {
                // If the returned file is not among the loaded rows, nothing is selected.
                FileRowViewModel? returned = Files.FirstOrDefault(file => file.Id == expectedId);
                if (returned is not null)
                {
                    // The selection is queued behind pending operations and not awaited, so this
                    // method returns without waiting for it.
                    _ = RunAfterQueuedOperationsAsync(async () => await SelectFilesAsync(returned));
                }
            }
    }
}
