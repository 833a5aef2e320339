/*
 * Runs one sync-copy job for an archive pair. It first probes the archive roots and checks that
 * file changes are enabled for each target, pausing the job if either check fails. It then runs
 * the copy service on a worker thread, with progress sent back to the job card. Whatever the
 * outcome, it refreshes the write context and, unless the app is exiting, reloads the archives
 * before rethrowing any captured failure. On success it turns the counts into a summary and
 * completes the job.
 */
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

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    private async Task QueueSyncCopiesAsync(JobRowViewModel job, ArchiveSyncCopyDefinition definition, CancellationToken token)
    {
        job.RecordNote(definition.SyncArchiveStatus
            ? Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_ArchiveSyncIncludesCurrent_Text
            : Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_ArchiveSyncFilesOnly_Text);
        Exception exception = null;
        ArchiveCloneSummary result = null;
        try
        {
            // With no target IDs listed, no root is probed; otherwise both Left and Right are
            // probed, whichever IDs are listed.
            foreach (CatalogModel selectedArchive in definition.TargetArchiveIds.Count == 0
                ? Array.Empty<CatalogModel>()
                : [definition.Left, definition.Right])
            {
                var rootIdentity = await ArchiveRootIdentityProbe.ProbeAsync(selectedArchive, token);
                if (!rootIdentity.IsAvailable)
                {
                    // This pause is caught below like any other exception, so the refresh still
                    // runs before it is rethrown.
                    throw new JobPauseRequestedException(rootIdentity.Message);
                }
            }

            // If file changes are disabled for any target archive, the job pauses before the
            // service gets a chance to write anything.
            if (definition.TargetArchiveIds.Any(id => !IsWriteEnabledFor(id)))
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
            // the service, so a cancelled job does not even start. The progress is made here, on
            // the UI thread, so its reports reach the job card in the order they were made.
            var progress = new Progress<ArchiveScanProgress>(job.Report);
            result = await Task.Run(
                () => executor.RunAsync(
                    job.Id,
                    definition,
                    job,
                    progress,
                    token),
                token);
        }
        catch (Exception caught)
        {
            // The failure is held rather than rethrown here, so that the write context and archive
            // list are refreshed after failed runs as well as successful ones.
            exception = caught;
        }

        RefreshControlledWriteContext();
        if (!_applicationExitRequested)
        {
            try
            {
                // A failed reload is only noted on the job, so it never hides the copy's own
                // result or exception.
                await ReloadArchivesAsync();
                await WaitForCatalogPresentationIdleAsync();
            }
            catch (Exception refreshException)
            {
                job.RecordNote(Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_SavedCopyResultsCould_Text + refreshException.Message);
            }
        }

        if (exception is not null)
        {
            // Capture().Throw() rethrows the held exception with its original stack trace.
            MsExceptionDispatchInfo.Capture(exception).Throw();
        }

        // The copied count is verified files minus replaced files, since replaced files are
        // verified too. For example, 10 verified with 3 replaced reports 7 copied and 3 replaced.
        // The verification sentence is added only when at least one file was verified.
        var finalMessage = await BuildJobResultSummaryAsync(
            job,
            string.Format(
                CultureInfo.CurrentCulture,
                Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_CopiedReplacedRenamedRemoved_Text,
                result.VerifiedFiles - result.ReplacedFiles,
                result.ReplacedFiles,
                result.RenamedFiles,
                result.RemovedFiles,
                result.EvidenceUpdates,
                result.FailedFiles) + (result.VerifiedFiles > 0
                ? Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_CopiesWereVerifiedBy_Text
                : ""),
            string.Empty,
            token);
        // A single failed file is enough to mark the job as completed with errors.
        job.Complete(result.FailedFiles > 0 ? "COMPLETED WITH ERRORS" : "COMPLETED", finalMessage);
    }
}
