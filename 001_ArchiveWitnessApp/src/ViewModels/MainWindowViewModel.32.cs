using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ArchiveWitness.App.Models;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.Core;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Scanning;
using MsExceptionDispatchInfo = global::System.Runtime.ExceptionServices.ExceptionDispatchInfo;
using CatalogModel = ArchiveWitness.Core.Domain.ArchiveCatalog;
using FileIntegrityRecord = ArchiveWitness.Core.Domain.FileIntegrityRecord;
using FileIntegrityRecordData = ArchiveWitness.Core.Domain.FileIntegrityRecordData;
using MascotCurrentItem = ArchiveWitness.App.Models.MascotCurrentItem;
using MascotRecentCompletion = ArchiveWitness.App.Models.MascotRecentCompletion;
using MascotProgressSnapshot = ArchiveWitness.App.Models.MascotProgressSnapshot;
using TransitMissing = ArchiveWitness.Core.Services.TransitMissing;
using TransitMoved = ArchiveWitness.Core.Services.TransitMoved;
using TransitRelocationTarget = ArchiveWitness.Core.Services.TransitRelocationTarget;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    private async Task QueueSyncCopiesAsync(JobRowViewModel job, ArchiveSyncCopyDefinition definition, CancellationToken token)
    {
        job.RecordNote(definition.SyncArchiveStatus
            ? Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_ArchiveSyncIncludesCurrent_Text
            : Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_ArchiveSyncFilesOnly_Text);
        // The failure is held rather than thrown at once, so the refresh below still runs after a
        // failed or paused run before the failure is raised again.
        Exception exception = null;
        ArchiveCloneSummary result = null;
        try
        {
            foreach (CatalogModel selectedArchive in definition.TargetArchiveIds.Count == 0
                ? Array.Empty<CatalogModel>()
                : [definition.Left, definition.Right])
            {
                var rootIdentity = await ArchiveRootIdentityProbe.ProbeAsync(selectedArchive, token);
                if (!rootIdentity.IsAvailable)
                {
                    // An unavailable archive root pauses the job rather than failing it, so the
                    // job can resume once the copy is reachable again.
                    throw new JobPauseRequestedException(rootIdentity.Message);
                }
            }

            // If any target archive is blocked by the closing gate, the job pauses before the
            // service gets a chance to write anything.
            if (definition.TargetArchiveIds.Any(_applicationClosingGate.IsApplicationClosing))
            {
                throw new JobPauseRequestedException(
                    Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_EnableFileChangesFor_Text);
            }

            var executor = new ArchiveSyncCopyService(
                _catalogStore,
                _jobStore,
                _controlledWrites,
                _clock);
            // The copy service runs off the UI thread. The token is passed both to Task.Run and to
            // the service, so a cancelled job does not even start.
            result = await Task.Run(
                () => executor.RunAsync(
                    job.Id,
                    definition,
                    job,
                    new Progress<ArchiveScanProgress>(job.Report),
                    token),
                token);
        }
        catch (Exception caught)
        {
            exception = caught;
        }

        // This runs on both success and failure, because a partly finished sync may already have
        // changed files and saved checksums.
        RefreshControlledWriteContext();
        // During application exit the catalogue is not reloaded.
        if (!_applicationExitRequested)
        {
            try
            {
                await ReloadArchivesAsync();
                await WaitForCatalogPresentationIdleAsync();
            }
            catch (Exception refreshException)
            {
                // A refresh failure is only noted on the job. It never replaces the sync result or
                // the held failure.
                job.RecordNote(Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_SavedCopyResultsCould_Text + refreshException.Message);
            }
        }

        if (exception is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace, and the job
            // runner sees the same exception the service raised.
            MsExceptionDispatchInfo.Capture(exception).Throw();
        }

        var summary = result;
        // Verified files include replacements, so the copied count is the difference. For example,
        // 10 verified with 3 replaced reports 7 copied and 3 replaced.
        var finalMessage = await BuildJobResultSummaryAsync(
            job,
            string.Format(
                CultureInfo.CurrentCulture,
                Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_CopiedReplacedRenamedRemoved_Text,
                summary.VerifiedFiles - summary.ReplacedFiles,
                summary.ReplacedFiles,
                summary.RenamedFiles,
                summary.RemovedFiles,
                summary.EvidenceUpdates,
                summary.FailedFiles) + (summary.VerifiedFiles > 0
                ? Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_CopiesWereVerifiedBy_Text
                : ""),
            cancellationToken: token);
        // A single failed file is enough to mark the job as completed with errors, even when every
        // other file succeeded.
        job.Complete(summary.FailedFiles > 0 ? "COMPLETED WITH ERRORS" : "COMPLETED", finalMessage);
    }

    private async Task QueuePeerDesiredVersionAsync(
        PeerDesiredVersionRequest request,
        TaskCompletionSource<PeerDesiredVersionResult>? completion = null)
    {
        var targetArchive = _archives.FirstOrDefault(archive => archive.Id == request.TargetArchiveId);
        var sourceArchive = _archives.FirstOrDefault(archive => archive.Id == request.SourceArchiveId);
        var sourceFile = await _catalogStore.FindIntegrityRecordAsync(request.SourceArchiveId, request.Path).ConfigureAwait(false);
        var targetFile = await _catalogStore.FindIntegrityRecordAsync(request.TargetArchiveId, request.Path).ConfigureAwait(false);
        // Both archives and both catalogue records must still exist before a job is created.
        // Otherwise nothing is queued and the caller gets the exception.
        if (targetArchive is null || sourceArchive is null || sourceFile is null || targetFile is null)
        {
            throw new InvalidOperationException("The selected file or archive is no longer catalogued.");
        }

        // The total bytes use the larger of the two versions. For example, a 4 MB source and a 9
        // MB target give a total of 9 MB.
        var job = _jobStore.CreateQueued(
            Main_MainWindow.QueuePeerDesiredVersionAsync_MakeThisCopyMatchAn_Text,
            JobKind.PeerDesiredVersion,
            request.TargetArchiveId,
            filesScanned: 1,
            totalFiles: 1,
            totalBytes: Math.Max(sourceFile.Size, targetFile.Size));
        job.RecordNote(string.Format(
            CultureInfo.CurrentCulture,
            Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionOperation_VersionToKeep_Text,
            sourceArchive.Name,
            sourceFile.RelativePath));
        job.RecordNote(string.Format(
            CultureInfo.CurrentCulture,
            Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionOperation_VersionToReplace_Text,
            targetArchive.Name,
            targetFile.RelativePath));
        job.RecordNote(Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionOperation_ThisChangesSavedChecksums_Text);
        job.RecordNote(Comparison_ArchiveSync.PeerDesiredVersion_QueuePeerDesiredVersionOperation_EarlierTargetChecksumsAnd_Text);
        if (completion is not null)
        {
            // A job can reach FAILED without the job delegate throwing, so this handler also
            // settles the caller's completion in that case. TrySetException lets whichever path
            // finishes first win, and the other path then does nothing.
            job.SnapshotChanged += (_, _) =>
            {
                if (!completion.Task.IsCompleted
                    && !job.IsRunning
                    && !job.IsQueued
                    && job.State == "FAILED")
                {
                    completion.TrySetException(new InvalidOperationException(job.CurrentFile));
                }
            };
        }

        // This is fire and forget: the method returns as soon as the job is queued. The caller
        // learns the outcome only through the completion source.
        _ = StartJobAsync(
            job,
            async (runningJob, token) =>
            {
                try
                {
                    var result = await ExecutePeerDesiredVersionJobAsync(
                        runningJob,
                        request,
                        targetArchive.Id,
                        token);
                    completion?.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    completion?.TrySetException(exception);
                    // The exception is rethrown after the completion source is settled, so the job
                    // runner still records the failure on the job.
                    throw;
                }
            });
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private async Task QueuePeerRestoreAsync(
        PeerRestoreRequest request,
        ArchiveRestorePolicy restorePolicy,
        TaskCompletionSource<ArchiveRestoreResult>? completion = null)
    {
        var targetArchive = _archives.FirstOrDefault(archive => archive.Id == request.TargetArchiveId);
        var sourceArchive = _archives.FirstOrDefault(archive => archive.Id == request.SourceArchiveId);
        var sourceFile = await _catalogStore.FindIntegrityRecordAsync(request.SourceArchiveId, request.Path).ConfigureAwait(false);
        var targetFile = await _catalogStore.FindIntegrityRecordAsync(request.TargetArchiveId, request.Path).ConfigureAwait(false);
        if (targetArchive is null || sourceArchive is null || sourceFile is null || targetFile is null)
        {
            throw new InvalidOperationException("The selected file or archive is no longer catalogued.");
        }

        // A source record whose checksum is still a placeholder gets a real checksum before
        // anything is queued. If that cannot be produced, the restore is refused, since there
        // would be no checksum to prove the restored copy against.
        if (IsChecksumPlaceholder(sourceFile.ContentHash)
            && !await EnsureIntegrityRecordChecksumAsync(sourceFile).ConfigureAwait(false))
        {
            throw new InvalidOperationException(Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSourceVersionCannot_Text);
        }

        var job = _jobStore.CreateQueued(
            Main_MainWindow.QueuePeerRestoreAsync_RestoreOneExactFile_Text,
            JobKind.Restore,
            request.TargetArchiveId,
            filesScanned: 1,
            totalFiles: 1,
            totalBytes: Math.Max(sourceFile.Size, 1L));
        // The waiting notice is reported right away, so the queued job shows its file and state
        // before it starts running.
        job.Report(new ArchiveScanProgress(
            ArchiveScanPhase.PreparingRestoreStaging,
            FilesScanned: 1,
            DirectoriesScanned: 0,
            RestoredFiles: 0,
            RestoredBytes: sourceFile.Size,
            FailedFiles: 0,
            CurrentPath: targetFile.RelativePath,
            Notice: Main_LocationActions.Restoration_QueuePeerRestoreAsync_WaitingToRestoreThis_Text));
        job.RecordNote(string.Format(
            CultureInfo.CurrentCulture,
            Main_LocationActions.Restoration_QueuePeerRestoreAsync_Target_Text,
            targetArchive.Name,
            targetFile.RelativePath));
        job.RecordNote(string.Format(
            CultureInfo.CurrentCulture,
            Main_LocationActions.Restoration_QueuePeerRestoreAsync_Source_Text,
            sourceArchive.Name,
            sourceFile.RelativePath));
        job.RecordNote(Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheTargetSSaved_Text);
        // Full media validation is only noted on the job when the request asks for it.
        if (request.ValidateMedia)
        {
            job.RecordNote(Main_LocationActions.Restoration_QueuePeerRestoreAsync_FullStagedMediaValidation_Text);
        }
        if (completion is not null)
        {
            job.SnapshotChanged += (_, _) =>
            {
                if (!completion.Task.IsCompleted
                    && !job.IsRunning
                    && !job.IsQueued
                    && job.State == "FAILED")
                {
                    completion.TrySetException(new InvalidOperationException(job.CurrentFile));
                }
            };
        }

        _ = StartJobAsync(
            job,
            async (runningJob, token) =>
            {
                ArchiveScanProgressReporter? uiProgress = null;
                try
                {
                    var result = await RestoreArchiveFileAsync(
                            runningJob,
                            request,
                            restorePolicy,
                            targetArchive,
                            sourceArchive,
                            onProgress: progress =>
                            {
                                uiProgress?.Enqueue(progress);
                            },
                            token: token);
                    completion?.TrySetResult(result);
                }
                catch (Exception exception)
                {
                    // The exception is both passed to the awaiting caller and rethrown, so the job
                    // itself also ends in a failed state.
                    completion?.TrySetException(exception);
                    throw;
                }
            });
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
