/*
 * Runs a manifest import as a job and supports the screens around it. The import checks that
 * writes are enabled, confirms the stored archive root and volume identity against a live probe,
 * then runs the import service on a worker thread with a progress reporter. On success it reloads
 * the archive view and completes the job with item counts. Helper methods save import profiles and
 * workspace preferences into the settings record, resolve scan and digest policies, and test
 * whether a search result still matches the current selection.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using System.Runtime.ExceptionServices;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// The selection is narrowed to this one row before the check runs, so the check covers only
    /// that row.
    /// </summary>
    private async Task SelectFilesAsync(FileRowViewModel returned)
    {
        SelectedFile = returned;
        SetSelectedFiles([returned]);
        await CheckSelectedFilesAsync();
    }

    private async Task QueueManifestImportLoggedAsync(JobRowViewModel job, ManifestImportDefinition definition, Func<Task>? afterCompletion, CancellationToken token)
    {
        // With writes disabled, the job is paused rather than failed, and the message names the
        // archive.
        if (definition.RequiresWrites && !IsWriteEnabledFor(definition.Archive.Id)) throw new JobPauseRequestedException(string.Format(CultureInfo.CurrentCulture, Text.Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_EnableFileChangesFor_Text, definition.Archive.Name));
        // Archive ownership is part of the domain boundary: an identical file elsewhere must not be modified.
        if (definition.RequiresWrites)
        {
            var stored = (await _catalogStore!.GetArchivesAsync(token)).FirstOrDefault(archive => archive.Id == definition.Archive.Id);
            var probe = await ArchiveRootIdentityProbe.ProbeAsync(definition.Archive, token);
            // The job pauses if no stored archive has this id, if the root path or volume identity
            // has changed, or if the probe reports the archive unavailable. The probe's message is
            // appended to the pause text.
            if (stored?.RootPath != definition.Archive.RootPath || stored?.VolumeIdentity != definition.Archive.VolumeIdentity || !probe.IsAvailable)
                throw new JobPauseRequestedException(Text.Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_ReconnectTheReviewedArchive_Text + probe.Message);
        }
        // A read-only import needs only the checksum manifest store. A writing import also needs
        // the removal-checkpoint store and controlled writes. Missing services throw an error
        // instead of pausing the job.
        if ((_catalogStore as IChecksumManifestStore) is not { } manifestStore || (definition.RequiresWrites && (_catalogStore is not IArchiveRemovalCheckpointStore || _controlledWrites is null)))
            throw new InvalidOperationException(Text.Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_ManifestExecutionServicesAre_Text);
        job.RecordNote(string.Format(CultureInfo.CurrentCulture, Text.Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_ChecksumFile_Text, definition.Profile.ManifestPath));
        job.RecordNote(definition.Profile.Mode == ManifestImportMode.ImportExternalResults ? string.Format(CultureInfo.CurrentCulture, Text.Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_ExternalCheckTime_Text, definition.Profile.CheckTimeUtc) : Text.Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_ApplyingReviewedSavedChecksum_Text);
        var service = new ManifestImportService(_jobStore, manifestStore, _catalogStore as IArchiveRemovalCheckpointStore, _controlledWrites, _clock);
        ArchiveScanProgressReporter? progress = CreateArchiveScanProgress(job.Report);
        ManifestImportSummary? summary = null;
        Exception? failure = null;
        // The exception is held rather than thrown, so the progress reporter is disposed first. It
        // is then rethrown with its original stack trace.
        try { summary = await Task.Run(() => service.RunAsync(job.Id, definition, job, progress, token), token); }
        catch (Exception caught) { failure = caught; }
        finally { if (progress is not null) await progress.DisposeAsync(); }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // This is reached only on success, so the archive view is refreshed before the job is
        // marked complete.
        await ReloadArchivePresentationAsync(definition.Archive.Id);
        var message = string.Format(CultureInfo.CurrentCulture, Text.Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_CompletedSkippedErrors_message, summary!.Completed, summary.Skipped, summary.Failed);
        // Any failed item changes the status. For example, 10 completed, 2 skipped and 1 failed
        // gives COMPLETED WITH ERRORS.
        job.Complete(summary.Failed > 0 ? "COMPLETED WITH ERRORS" : "COMPLETED", message);
        if (afterCompletion is not null) await afterCompletion();
    }

    private int GetManifestImportPageSize() => _settings.FileTablePageSize;

    private async Task SaveManifestImportProfileAsync(ArchiveListItemViewModel item, IReadOnlyList<ManifestImportProfile> profiles)
    {
        // Every existing profile for this archive is replaced by the given list, and an empty list
        // clears them. A null profile list counts as empty. Without a settings store the change
        // stays in memory only.
        _settings = _settings with { ManifestImportProfiles = (_settings.ManifestImportProfiles ?? []).Where(p => p.ArchiveId != item.Id).Concat(profiles).ToArray() };
        if (_settingsStore is not null) await _settingsStore.SaveAsync(_settings);
    }

    private async Task<(FileScopePolicy ScanFilter, DigestAlgorithmPolicy DigestPolicy)> ResolveManifestImportPoliciesAsync(ArchiveListItemViewModel item, CancellationToken token)
    {
        // Only the file-scope and digest policies are taken from the resolved settings.
        var resolved = await _archiveSettingsResolver.ResolveAsync(item.Catalog, false, token);
        return (resolved.FileScopePolicy, resolved.DigestPolicy);
    }

    private async Task SaveManifestImportWorkspacePreferencesAsync(ArchiveSyncWorkspacePreferences preferences)
    {
        _settings = _settings with { ManifestImportWorkspace = preferences };
        if (_settingsStore is not null) await _settingsStore.SaveAsync(_settings);
    }

    private bool IsSearchRequestCurrent(int generation, CancellationTokenSource cancellation, ArchiveListItemViewModel? requestedArchive, bool acceptedDeletions)
    {
        // A result is current only if no newer search has started, this one was not cancelled, the
        // same archive id is still selected, and the accepted-deletions flag matches. A null
        // selection counts as not accepted-deletions.
        return generation == _searchGeneration
            && !cancellation.IsCancellationRequested
            && SelectedArchive?.Id == requestedArchive?.Id
            && (SelectedArchive?.IsAcceptedDeletions ?? false) == acceptedDeletions;
    }
}
