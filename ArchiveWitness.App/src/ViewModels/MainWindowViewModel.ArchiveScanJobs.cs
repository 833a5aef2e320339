/*
 * Queues archive scans as background jobs and runs them. A scan either reads and hashes file
 * contents or only refreshes metadata. RunArchiveOperationAsync first re-resolves the archive's
 * settings and merges them into the options. It then prepares file claims and a serialized job
 * definition, and hands QueueOperation a closure that later calls ExecuteArchiveScanJobAsync. That
 * method checks that the archive root is reachable, then runs the scan on the thread pool, sending
 * progress to the UI thread. Afterwards it writes a localized completion text, picks a status,
 * reloads the archive view and shows any dialogs. The run's summary is kept in a captured local so
 * the after-release callback can receive it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.CompilerServices;


namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Cuts the " — archive name" suffix from a job description. For example, "Verify — Photos"
    /// gives "Verify". The last separator is used, so earlier separators stay in the name. A name
    /// with no separator (index -1), or one that starts with it (index 0), is returned unchanged.
    /// </summary>
    private static string GetOperationName(string jobName)
    {
        int separatorIndex = jobName.LastIndexOf(" — ", StringComparison.Ordinal);
        return separatorIndex <= 0 ? jobName : jobName[..separatorIndex];
    }

    /// <summary>
    /// When no Avalonia Application is running, the reporter gets no dispatcher callback. Otherwise
    /// each report is posted to the UI thread at Background priority.
    /// </summary>
    private static ArchiveScanProgressReporter CreateArchiveScanProgress(Action<ArchiveScanProgress> report)
    {
        return new ArchiveScanProgressReporter(
            report,
            Application.Current is null ? null : action => Dispatcher.UIThread.Post(action, DispatcherPriority.Background));
    }

    /// <summary>
    /// Prepares a scan and queues it, but does not wait for the scan to run. The UI shows a
    /// preparation state while settings and claims are resolved off the UI thread.
    /// </summary>
    private async Task RunArchiveOperationAsync(
        ArchiveCatalog archive,
        ArchiveScanOptions options,
        string operationName,
        Func<ArchiveScanSummary, Task>? afterCompletion = null,
        DurableFileSelectionSnapshot? fileSelectionSnapshot = null)
    {
        ArgumentNullException.ThrowIfNull(archive);
        BeginOperationPreparation(string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Jobs.RunArchiveOperationAsync_Preparing_Text,
            operationName));
        // Yields once so the preparation state set just above can render before the settings work
        // starts.
        await YieldToUiRenderAsync();
        try
        {
            // Current settings are re-read at queue time without a cancellation token, so they
            // take precedence over what the caller passed in options.
            var refreshedSettings = await Task.Run(() => _archiveSettingsResolver.ResolveAsync(archive, false, CancellationToken.None));
            var freshHashing = refreshedSettings.Hashing;
            // With explicit algorithms, only the algorithm list and primary algorithm come from
            // the caller. All other hashing fields still come from the refreshed settings.
            if (options.UseExplicitHashAlgorithms)
                freshHashing = freshHashing with
                {
                    Algorithms = options.Hashing.Algorithms,
                    PrimaryAlgorithm = options.Hashing.PrimaryAlgorithm,
                };
            // RecoveryMode and FileScopePolicy are always replaced by the refreshed settings. From
            // here on, options holds the merged values.
            options = options with
            {
                Hashing = freshHashing,
                RecoveryMode = refreshedSettings.ReadGently,
                FileScopePolicy = refreshedSettings.FileScopePolicy,
            };

            // File claims are prepared here only when there is no selection snapshot. With a
            // snapshot, the snapshot itself goes to QueueOperation and no claim set is built.
            PreparedResourceClaimSet? fileClaims = fileSelectionSnapshot is null
                ? PrepareResourceClaimSet(await Task.Run(() => CreateArchiveScanClaimDefinitionsAsync(
                    archive,
                    options,
                    CancellationToken.None)))
                : null;
            // Shared between executeAsync (which writes it) and afterResourceReleaseAsync (which
            // reads it). It stays null until the scan returns a summary.
            ArchiveScanSummary? completedSummary = null;
            // Uses the same " — " separator that GetOperationName splits on.
            string operationDescription = $"{operationName} — {archive.Name}";
            Guid[] archiveIds = [archive.Id];
            var changes = GetArchiveScanChanges(options);
            var dependsOn = OperationFacts.PhysicalPaths | OperationFacts.Inventory;
            string? message = options.HashFiles
                ? Text.Main_Jobs.RunArchiveOperationAsync_PreparingToReadFile_Text
                : Text.Main_Jobs.RunArchiveOperationAsync_PreparingToListFile_Text;
            // Runs later, when the queue starts the job. Its completion callback only records the
            // summary; the caller's afterCompletion is deferred until resources are released.
            Func<JobRowViewModel, CancellationToken, Task> executeAsync = (archiveJob, cancellationToken) =>
                ExecuteArchiveScanJobAsync(archiveJob, archive, options, operationName, cancellationToken, summary =>
                {
                    completedSummary = summary;
                    return Task.CompletedTask;
                });
            Action<JobRowViewModel>? configureJob = null;
            bool showFailureDialog = true;
            string jobKind = options.HashFiles ? "archive.content-scan" : "archive.metadata-refresh";
            // A content scan's saved definition is version 5 and a metadata refresh's is version 1.
            int definitionVersion = options.HashFiles ? 5 : 1;
            // The definition is serialized only for content scans that have a read scope. It is
            // built after the merge, so it stores the refreshed hashing, recovery mode and scope
            // policy. Every other case stores "{}".
            string durableInput = options.HashFiles && options.ContentReadScope.HasValue
                ? System.Text.Json.JsonSerializer.Serialize(new ArchiveContentJobDefinition(
                    archive.Id,
                    options.ContentReadScope.Value,
                    options.Hashing,
                    options.SkipFilesWhoseMetadataIsUnchanged,
                    options.ApproveSuccessfulReads,
                    options.RecoveryMode,
                    options.IncludedFileIds,
                    options.FileScopePolicy,
                    options.UseExplicitHashAlgorithms,
                    options.ManifestCandidates,
                    options.DecisionEvidenceChoice,
                    options.ReuseAcceptanceChecksums))
                : "{}";
            // If the after-release callback runs before any summary was recorded, it throws
            // InvalidOperationException instead of passing null to afterCompletion.
            QueueOperation(
                operationDescription,
                archiveIds,
                changes,
                dependsOn,
                message,
                executeAsync,
                configureJob,
                existingJob: null,
                showFailureDialog,
                jobKind,
                definitionVersion,
                durableInput,
                resourceKeys: null,
                claimDefinitions: fileClaims?.Definitions,
                fileSelectionSnapshot: fileSelectionSnapshot,
                afterResourceReleaseAsync: afterCompletion is null
                    ? null
                    : () => afterCompletion(completedSummary ?? throw new InvalidOperationException(Text.Main_Jobs.ArchiveOperationFinishedWithoutASummary_RunArchiveOperationAsync_Variant2)),
                preparedClaimSet: fileClaims);
        }
        finally
        {
            // Runs even when settings resolution, claim preparation or queueing throws, so the
            // preparation state is always ended.
            EndOperationPreparation();
        }
    }

    /// <summary>
    /// Runs one queued scan from start to finish. It fails fast with an IOException if the archive
    /// root is unavailable. It rethrows pause and cancellation after refreshing the view. When the
    /// scan succeeds, it records the status and message on the job and then calls afterCompletion
    /// with the summary.
    /// </summary>
    private async Task ExecuteArchiveScanJobAsync(
        JobRowViewModel job,
        ArchiveCatalog archive,
        ArchiveScanOptions options,
        string operationName,
        CancellationToken cancellationToken,
        Func<ArchiveScanSummary, Task>? afterCompletion = null)
    {
        var rootProbe = await ArchiveRootIdentityProbe.ProbeAsync(archive, cancellationToken);
        // When the root is unavailable, write access for this archive is disabled and the
        // archive's availability and display are refreshed. Only then is the IOException thrown,
        // so the job fails without scanning anything.
        if (!rootProbe.IsAvailable)
        {
            _writeAccess?.Disable(archive.Id);
            await ReconcileArchiveAvailabilityAsync();
            await ReloadArchivePresentationAsync(archive.Id);
            RefreshControlledWriteContext();
            throw new IOException(string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_ArchiveWitnessDidNot_Text,
                rootProbe.Message));
        }

        // An acceptance queued from a saved file selection (no explicit file list) reads only the
        // files saved as the job's items, the same ones a resumed run takes.
        if (options.IncludedFileIds is null
            && options.ContentReadScope is ArchiveContentReadScope.AcceptCurrentVersions
                or ArchiveContentReadScope.AcceptObservedFilesWithChecksums)
        {
            // The saved item IDs are looked up by job ID, so a fresh run and a resumed run read
            // the same set of files.
            options = options with { IncludedFileIds = await GetDurableJobItemFileIdsAsync(job.Id, cancellationToken) };
        }

        ArchiveScanSummary summary;
        try
        {
            // The reporter is disposed asynchronously when the try block exits, after the scan has
            // returned or thrown.
            await using var progress = CreateArchiveScanProgress(job.Report);
            // Only content scans on a service that implements IResumableArchiveScanService take
            // the resumable path, which receives the job ID and the job directly. Every other scan
            // gets the job ID through PresentationJobId. Both paths run on the thread pool with
            // the job's token.
            summary = options.HashFiles && _archiveScanService is IResumableArchiveScanService resumableScanner
                ? await Task.Run(() => resumableScanner.ScanAsync(
                    job.Id,
                    archive,
                    options,
                    job,
                    progress,
                    cancellationToken), cancellationToken)
                : await Task.Run(() => _archiveScanService.ScanAsync(
                    archive,
                    options with { PresentationJobId = job.Id },
                    progress,
                    cancellationToken), cancellationToken);
        }
        catch (JobPauseRequestedException)
        {
            // Reloads the view so partial scan results show up, then rethrows so the queue can
            // mark the job as paused.
            await ReloadArchivePresentationAsync(archive.Id);
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets the same reload and rethrow. Other exceptions propagate without a
            // reload.
            await ReloadArchivePresentationAsync(archive.Id);
            throw;
        }

        // Empty when there are no inventory warnings. Otherwise it reports the uncertain-path
        // count with a plural suffix, for example 1 path gives an empty suffix. It falls back to a
        // general message when warnings exist but no paths are uncertain.
        string warningDescription = summary.InventoryWarnings == 0
            ? string.Empty
            : summary.UncertainPaths > 0
            ? string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_ArchiveWitnessCouldNot_Text, summary.UncertainPaths, summary.UncertainPaths == 1 ? string.Empty : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_S_Text)
            : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_SomeFileOrFolder_Text;

        string completion;
        if (!options.HashFiles)
        {
            // For a metadata refresh, the missing count is MissingFiles plus StillMissingFiles,
            // and the text is built through BuildJobResultSummaryAsync.
            string exclusionNote = summary.ExcludedFiles == 0
                ? string.Empty
                : string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_DiscoveredFilesAreExcluded_Text, summary.ExcludedFiles);
            completion = await BuildJobResultSummaryAsync(
                job,
                string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_RefreshedFilesNewChanged_Text,
                    summary.DiscoveredFiles,
                    summary.NewFiles,
                    summary.MetadataChangedFiles,
                    summary.MissingFiles + summary.StillMissingFiles),
                string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_NoFileContentsWere_Text,
                    exclusionNote,
                    warningDescription),
                cancellationToken);
        }
        else
        {
            string autoDescription = summary.AutoApprovedFiles > 0
                ? string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_SavedChecksumsForFile_Text, summary.AutoApprovedFiles, summary.AutoApprovedFiles == 1 ? string.Empty : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_S_Text)
                : string.Empty;
            completion = string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_ReadFilesSkippedFiles_completion,
                operationName,
                summary.HashedFiles,
                autoDescription,
                summary.SkippedUnchangedFiles,
                summary.ProbableMoves,
                summary.FailedFiles,
                DisplayFormatting.Duration(summary.Duration),
                warningDescription);
            // Manifest mismatches and integrity mismatches each add their own sentence to the
            // content-scan text.
            if (summary.ManifestCandidateMismatches > 0)
            {
                completion += string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_ChecksumFileMismatchRequire_completion,
                    summary.ManifestCandidateMismatches,
                    summary.ManifestCandidateMismatches == 1 ? string.Empty : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_Es_Text);
            }
            if (summary.IntegrityMismatches > 0)
            {
                completion += string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_FileDisagreedWithAccepted_completion,
                    summary.IntegrityMismatches,
                    summary.IntegrityMismatches == 1 ? string.Empty : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_S_Text);
            }
        }

        // Counts files read under AcceptCurrentVersions that were not auto-approved, clamped at
        // zero. For example, 10 hashed and 7 auto-approved gives 3. For any other scope it is 0.
        long changedAcceptanceReads = options.ContentReadScope == ArchiveContentReadScope.AcceptCurrentVersions
            ? Math.Max(0, summary.HashedFiles - summary.AutoApprovedFiles)
            : 0;
        if (changedAcceptanceReads > 0)
        {
            completion += string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_FreshlyReadFileNo_completion,
                changedAcceptanceReads,
                changedAcceptanceReads == 1 ? string.Empty : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_S_Text,
                changedAcceptanceReads == 1 ? Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_Remains_Text : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_SRemain_Text,
                changedAcceptanceReads == 1 ? Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_Was_Text : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_SWere_Text);
        }

        // The view is reloaded before the job is marked complete.
        await ReloadArchivePresentationAsync(archive.Id);

        // Status is chosen in priority order: failures, then items needing review, then inventory
        // warnings. For example, 2 failed files plus 1 integrity mismatch still gives "COMPLETED
        // WITH ERRORS".
        string completionStatus = summary.FailedFiles > 0
            ? "COMPLETED WITH ERRORS"
            : summary.ManifestCandidateMismatches > 0 || summary.IntegrityMismatches > 0 || changedAcceptanceReads > 0
                ? "COMPLETED — REVIEW REQUIRED"
                : summary.InventoryWarnings > 0
                    ? "COMPLETED WITH WARNINGS"
                    : "COMPLETED";
        job.Complete(completionStatus, completion);
        StatusMessage = completion;
        // The two dialogs are awaited one after the other, and both can appear for the same run.
        if (summary.FailedFiles > 0)
        {
            await _interaction.ShowMessageAsync(
                string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_CompletedWithErrors_Text_Variant2, operationName),
                string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_OpenTheJobSummary_Text, completion));
        }

        if (changedAcceptanceReads > 0)
        {
            await _interaction.ShowMessageAsync(
                Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_LocationAndChecksumAcceptance_Text,
                string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_SelectedFileSinceThe_Text,
                    changedAcceptanceReads,
                    changedAcceptanceReads == 1 ? Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_Changed_Text : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_SChanged_Text,
                    changedAcceptanceReads == 1 ? string.Empty : Text.Main_Jobs.ResumableJobs_ExecuteArchiveScanJobAsync_S_Text));
        }

        // Called last, after the job is already complete. In RunArchiveOperationAsync this
        // callback is what records completedSummary.
        if (afterCompletion is not null)
            await afterCompletion(summary);
    }
}
