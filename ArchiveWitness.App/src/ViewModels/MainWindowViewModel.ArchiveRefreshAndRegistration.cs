/*
 * Covers resuming a saved clone, refreshing archive file lists (one archive, all online archives,
 * or automatically at startup), registering a new archive folder, and removing an archive. Each
 * entry point checks its preconditions and asks the user through _interaction, then hands the work
 * to QueueOperation, QueueCloneOperation or RunArchiveOperationAsync, which run it as a job row.
 * Startup refresh skips archives held by jobs that still retain resource claims, polls until its
 * own queued jobs leave the queued and running states, and only then reloads the archive list.
 * Registration normalizes the chosen folder, rejects a root that is already registered, gathers
 * settings and the content-read choice, and queues a job keyed to the storage resource.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Re-queues a saved clone only after four checks pass: the stored definition parses, source
    /// and target archives still exist, writes are enabled for the target, and the job row accepts
    /// a resume. A failed check returns without queueing, usually after showing a message.
    /// </summary>
    private async Task ResumeCloneAsync(JobRowViewModel job, DurableOperationMetadata metadata)
    {
        ArchiveCloneDefinition definition;
        try
        {
            // A JSON literal null yields a null definition rather than an exception, so the null
            // check below covers both that case and malformed JSON.
            definition = JsonSerializer.Deserialize<ArchiveCloneDefinition>(metadata.DefinitionJson);
        }
        catch (JsonException)
        {
            definition = null;
        }

        if (definition is null)
        {
            await _interaction.ShowMessageAsync(Text.Main_Archives.Clone_ResumeCloneAsync_CloneResumeUnavailable_Text, Text.Main_Archives.Clone_ResumeCloneAsync_TheSavedCloneDefinition_Text);
            return;
        }

        var archives = await _catalogStore.GetArchivesAsync();
        // Both Id and RootPath must match, so an archive whose Id is still present but whose root
        // path has changed counts as unavailable.
        if (!archives.Any(archive => archive.Id == definition.Source.Id && archive.RootPath == definition.Source.RootPath) ||
            !archives.Any(archive => archive.Id == definition.Target.Id && archive.RootPath == definition.Target.RootPath))
        {
            await _interaction.ShowMessageAsync(Text.Main_Archives.Clone_ResumeCloneAsync_CloneResumeUnavailable_Text, Text.Main_Archives.Clone_ResumeCloneAsync_ACloneArchiveWas_Text);
            return;
        }

        // Comparing with "!= true" means a null _writeAccess is treated the same as writes being
        // disabled.
        if (_writeAccess?.IsWriteEnabled(definition.Target.Id, definition.Target.RootPath) != true)
        {
            // The target is looked up by Id in the displayed Archives list only; if it is absent
            // there, resume stops without any message.
            var target = Archives.FirstOrDefault(archive => archive.Id == definition.Target.Id);
            if (target is null)
            {
                return;
            }

            await _interaction.ShowMessageAsync(
                Text.Main_Archives.Clone_ResumeCloneAsync_FileChangesAreDisabled_Text,
                string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.Clone_ResumeCloneAsync_EnableFileChangesFor_Text, target.Name));
            return;
        }

        if (!job.TryPrepareForResume())
        {
            return;
        }

        // The existing job row is passed along, so the resumed clone runs on that row instead of
        // creating a new one.
        QueueCloneOperation(definition, job);
    }

    /// <summary>
    /// The "all archives" item refreshes every online archive that has a catalog after one
    /// confirmation; any other item refreshes only its own catalog, and an item without a catalog
    /// does nothing.
    /// </summary>
    public async Task RefreshArchiveItemAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (item.IsAllArchives)
        {
            // The online set is snapshotted before the dialog, so the count shown to the user is
            // exactly the set refreshed below.
            ArchiveCatalog[] online = [.. Archives.Where(candidate => candidate.Catalog is not null && candidate.IsOnline).Select(candidate => candidate.Catalog)];
            if (online.Length == 0)
            {
                await _interaction.ShowMessageAsync(Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_NoOnlineArchives_Text, Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_NoneOfTheRegistered_Text);
                return;
            }

            // The plural suffix is empty for a count of 1 and the S text otherwise, e.g. 3
            // archives gets the suffix.
            if (!await _interaction.ConfirmAsync(
                Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_RefreshAllOnlineFile_Text,
                new UserDialogContent(
                    string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_RefreshWillCheckFile_Text, online.Length, online.Length == 1 ? string.Empty : Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_S_Text),
                    Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_ArchivesAreRefreshedOne_Text),
                Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_RefreshAll_Text,
                Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_Cancel_Text))
            {
                return;
            }

            // Each refresh is awaited before the next one begins, so the archives are handled one
            // at a time in list order.
            foreach (var archive in online)
            {
                await RunArchiveOperationAsync(archive, ArchiveScanOptions.Refresh, Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_RefreshFileList_Text);
            }
            // The archive list is reloaded once after the whole loop rather than once per archive.
            await ReloadArchivesAsync(null, true, null, false, true);
            return;
        }

        if (item.Catalog is not null)
        {
            await RunArchiveOperationAsync(item.Catalog, ArchiveScanOptions.Refresh, Text.Main_Archives.ArchiveLifecycle_RefreshArchiveItemAsync_RefreshFileList_Text);
        }
    }

    /// <summary>
    /// Without the ControlledWrites capability, startup refresh only sets a status message and
    /// queues nothing.
    /// </summary>
    public async Task RefreshOnlineArchivesAtStartupAsync()
    {
        if (!_licenseGate.GetDecision(LicenseCapability.ControlledWrites).IsAllowed)
        {
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_ReadyExistingEvidenceRemains_StatusMessage, LicenseSummary);
            return;
        }

        // Collects archive ids from job metadata whose owning row still retains resource claims
        // according to its persistent state; those archives are excluded below so startup refresh
        // does not queue work on them.
        var claimedArchiveIds = _jobMetadata
            .Where(pair => _claimOwners.TryGetValue(pair.Key, out JobRowViewModel owner) && RetainsResourceClaims(owner.GetPersistentState()))
            .SelectMany(pair => pair.Value.ArchiveIds)
            .ToHashSet();
        // An archive qualifies only if it has a catalog, is online, has startup refresh enabled in
        // settings, and is not claimed.
        var online = Archives
            .Where(item => item.Catalog is not null && item.IsOnline)
            .Select(item => item.Catalog)
            .Where(archive => _settings.ShouldRefreshArchiveAtStartup(archive.Id))
            .Where(archive => !claimedArchiveIds.Contains(archive.Id))
            .ToArray();

        if (online.Length == 0)
        {
            StatusMessage = Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_ReadyNoOnlineArchives_StatusMessage;
            return;
        }

        var startupJobs = new List<JobRowViewModel>();
        foreach (var archive in online)
        {
            // Settings are resolved per archive so that each job keeps the StartupRefresh preset
            // but uses that archive's own file-scope policy.
            EffectiveArchiveSettings effective = await _archiveSettingsResolver.ResolveAsync(archive);
            var startupOptions = ArchiveScanOptions.StartupRefresh with { FileScopePolicy = effective.FileScopePolicy };
            startupJobs.Add(QueueOperation(
                string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_StartupRefresh_Text, archive.Name),
                [archive.Id],
                OperationFacts.None | OperationFacts.None,
                OperationFacts.PhysicalPaths | OperationFacts.None,
                Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_StartingAutomaticMetadataOnly_Text,
                async (job, token) =>
                {
                    // The root identity is probed first; if the root is unavailable, write access
                    // is disabled for that archive and the job completes as SKIPPED with the probe
                    // message, without scanning.
                    var identity = await ArchiveRootIdentityProbe.ProbeAsync(archive, token);
                    if (!identity.IsAvailable)
                    {
                        _writeAccess?.Disable(archive.Id);
                        job.Complete("SKIPPED", string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_AutomaticRefreshDidNot_Text, identity.Message));
                        return;
                    }

                    ArchiveScanSummary summary;
                    try
                    {
                        // PresentationJobId is set to this job's Id on a copy of the options, and
                        // scan progress is reported straight into the job row.
                        summary = await _archiveScanService.ScanAsync(
                            archive,
                            startupOptions with { PresentationJobId = job.Id },
                            new Progress<ArchiveScanProgress>(job.Report),
                            token);
                    }
                    catch (ArchiveInventoryCircuitBreakerException ex)
                    {
                        job.Complete("FAILED", string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_ReviewRequired_Text, ex.Message));
                        StatusMessage = string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_AutomaticRefreshStoppedFor_StatusMessage, archive.Name);
                        await _interaction.ShowMessageAsync(Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_AutomaticRefreshStopped_Text, new UserDialogContent(string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_ArchiveWitnessDidNot_Text, archive.Name), ex.Message));
                        return;
                    }

                    // With no inventory warnings the text is empty; warnings with uncertain paths
                    // give a counted message, e.g. 1 uncertain path gets an empty plural suffix;
                    // warnings without uncertain paths give the generic text.
                    var inventoryWarning = summary.InventoryWarnings == 0
                        ? string.Empty
                        : summary.UncertainPaths > 0
                            ? string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_ArchiveWitnessCouldNot_Text, summary.UncertainPaths, summary.UncertainPaths == 1 ? string.Empty : Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_S_Text)
                            : Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_SomeFileOrFolder_Text;
                    var excludedMessage = summary.ExcludedFiles == 0
                        ? string.Empty
                        : string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_DiscoveredFilesAreExcluded_Text, summary.ExcludedFiles);
                    // The missing figure adds newly missing and still-missing files, e.g. 2 + 5
                    // reports 7.
                    var result = await BuildJobResultSummaryAsync(
                        job,
                        string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_StartupRefreshFoundNew_Text, summary.NewFiles, summary.MetadataChangedFiles, summary.MissingFiles + summary.StillMissingFiles),
                        string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_NoFileContentsWere_Text, excludedMessage, inventoryWarning),
                        token);

                    // Failures take precedence over warnings, e.g. FailedFiles 1 with
                    // InventoryWarnings 3 yields COMPLETED WITH ERRORS.
                    var state = summary.FailedFiles > 0
                        ? "COMPLETED WITH ERRORS"
                        : summary.InventoryWarnings > 0
                            ? "COMPLETED WITH WARNINGS"
                            : "COMPLETED";
                    job.Complete(state, result);
                },
                job =>
                {
                    // Records a note describing the automatic startup operation, then the archive
                    // root path, on the job.
                    job.RecordNote(Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_AutomaticStartupOperationMetadata_Text);
                    job.RecordNote(string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_ArchiveRoot_Text, archive.RootPath));
                },
                null,
                false));
        }

        StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_QueuedStartupFileList_StatusMessage,
            online.Length,
            online.Length == 1 ? string.Empty : Text.Main_Archives.ControlledWrites_RefreshOnlineArchivesAtStartupAsync_S_Text);

        // Polls until none of the startup jobs is queued or running, using
        // MainJobsPaneHistoryLimit as the Task.Delay argument, so the reload below sees every scan
        // result.
        while (startupJobs.Any(job => job.IsQueued || job.IsRunning))
        {
            await Task.Delay(MainJobsPaneHistoryLimit);
        }

        // Reloads once, passing the currently selected file's Id, or null if none is selected.
        await ReloadArchivesAsync(null, true, SelectedFile?.Id, true, true);
    }

    /// <summary>
    /// AllowConcurrentExecutions lets the command be invoked again while an earlier registration is
    /// still awaiting a dialog.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task AddArchiveAndRefreshAsync() => RegisterArchiveAsync();

    /// <summary>
    /// Registers a new archive: license check, folder pick, duplicate check, settings prompt,
    /// volume identity check, read choice, then a queued first-scan job. Cancelling any dialog
    /// stops before anything is queued.
    /// </summary>
    public async Task RegisterArchiveAsync()
    {
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.JobCreation))
        {
            return;
        }

        var selectedPath = await _interaction.PickArchiveFolderAsync();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return;
        }

        // Normalization runs on a pool thread so the UI thread is not blocked while it runs.
        var fullPath = await Task.Run(() => WindowsVolumeIdentity.NormalizeArchiveRoot(selectedPath));
        // Existing roots are expanded with Path.GetFullPath and compared case-insensitively, so a
        // folder differing only in letter case counts as already registered and is selected
        // instead.
        var existing = Archives.FirstOrDefault(
            item => item.Catalog is not null
                    && string.Equals(Path.GetFullPath(item.RootPath), fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            SelectedArchive = existing;
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ArchiveIsAlreadyRegistered_StatusMessage, existing.Name, fullPath);
            await _interaction.ShowMessageAsync(Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ArchiveAlreadyRegistered_Text, string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ArchiveWitnessSelectedThe_Text, existing.Name, fullPath));
            return;
        }

        var suggestedName = new DirectoryInfo(fullPath).Name;
        // Falls back to the full path when the folder name is blank.
        if (string.IsNullOrWhiteSpace(suggestedName))
        {
            suggestedName = fullPath;
        }

        var archiveInput = await _interaction.PromptArchiveRegistrationAsync(
            fullPath,
            suggestedName,
            _settings.DefaultDigestPolicy,
            _settings.RegistrationPolicy,
            _settings.DefaultFileScopePolicy,
            _settings.DefaultReadGently,
            _settings.StartupRefresh == StartupRefreshBehavior.RefreshOnlineArchives,
            _archiveSettingsResolver.ResolveOpenWriteAccess(Guid.Empty).GlobalEnabled);
        // A null result or a blank name counts as cancellation and only updates the status
        // message.
        if (archiveInput is null || string.IsNullOrWhiteSpace(archiveInput.Name))
        {
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ArchiveRegistrationCancelledFor_StatusMessage, fullPath);
            return;
        }

        var isNetworkPath = WindowsVolumeIdentity.IsNetworkPath(fullPath);
        // Network paths skip the volume identity lookup; on Windows a local path without an
        // identity aborts registration, while on other systems a missing identity is kept as null.
        var volumeIdentity = isNetworkPath ? null : await Task.Run(() => WindowsVolumeIdentity.TryGet(fullPath));
        if (OperatingSystem.IsWindows() && !isNetworkPath && string.IsNullOrWhiteSpace(volumeIdentity))
        {
            await _interaction.ShowMessageAsync(
                Text.Main_Archives.UserFeedback_RegisterArchiveAsync_StorageVolumeCouldNot_Text,
                new UserDialogContent(
                    Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ArchiveWitnessCanSee_Text,
                    string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.UserFeedback_RegisterArchiveAsync_SelectedFolder_Text, fullPath)));
            return;
        }

        // The trimmed name is used, and the creation time comes from the injected clock.
        var archive = ArchiveCatalog.Create(archiveInput.Name.Trim(), fullPath, _clock.UtcNow) with
        {
            VolumeIdentity = volumeIdentity,
            ReadGently = archiveInput.ReadGently
        };

        ContentReadConfirmationResult readChoice;
        // A per-archive registration policy overrides the global one. AskEveryTime asks the user;
        // otherwise content is read only for InventoryAndCreateReferences, and recovery mode is
        // off.
        if ((archiveInput.RegistrationPolicy ?? _settings.RegistrationPolicy) == ArchiveRegistrationPolicy.AskEveryTime)
        {
            readChoice = await _interaction.ConfirmContentReadAsync(
                Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ReadFilesAndSave_Text,
                new UserDialogContent(
                    string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ArchiveWitnessWillFirst_Text, archive.Name, archive.RootPath),
                    Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ChoosingListFilesOnly_Text),
                Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ReadFilesAndSave_Text_Variant2,
                Text.Main_Archives.UserFeedback_RegisterArchiveAsync_ListFilesOnly_Text);
        }
        else
        {
            readChoice = new ContentReadConfirmationResult((archiveInput.RegistrationPolicy ?? _settings.RegistrationPolicy) == ArchiveRegistrationPolicy.InventoryAndCreateReferences, false);
        }
        var readContentRequested = readChoice.PrimarySelected;
        // Gentle or recovery reading applies only when content reading was requested; otherwise
        // that flag is false regardless of ReadGently.
        var registration = CreateArchiveRegistration(
            archive,
            readContentRequested,
            readContentRequested && (archive.ReadGently || readChoice.UseRecoveryMode),
            archiveInput.DigestPolicy,
            archiveInput.FileScopePolicy ?? _settings.DefaultFileScopePolicy,
            archiveInput.UseGlobalDigestPolicy,
            archiveInput.UseGlobalFileScopePolicy,
            archiveInput.UseGlobalReadPolicy,
            archiveInput.StartupRefreshOverride,
            archiveInput.OpenWriteOverride);
        // ContentHashes is added to the operation facts only when file contents will be read.
        var facts = OperationFacts.Inventory | OperationFacts.None;
        if (readContentRequested)
        {
            facts |= OperationFacts.ContentHashes | OperationFacts.None;
        }

        // The job row created by CreateArchiveRegistration is reused, and the resource key is
        // built from the root path and volume identity.
        QueueOperation(
            registration.Job.Name,
            [archive.Id],
            facts,
            OperationFacts.PhysicalPaths,
            Text.Main_Archives.UserFeedback_RegisterArchiveAsync_StartingTheFirstFile_Text,
            async (_, _) => await CompleteArchiveRegistrationAsync(registration),
            resourceKeys: [GetStorageResourceKey(archive.RootPath, archive.VolumeIdentity)],
            existingJob: registration.Job);

        // Runs as soon as the job is queued, without waiting for registration to finish.
        RequestInitialUsageTipsSummary();
    }

    /// <summary>
    /// Returns true once removal is queued, not when it completes; returns false for an item
    /// without a catalog or when the user declines.
    /// </summary>
    public async Task<bool> RemoveArchiveWithLogAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Catalog is null)
        {
            return false;
        }

        // Uses the typed confirmation dialog rather than a plain confirm.
        if (!await _interaction.ConfirmTypedAsync(
            string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_RemoveFromArchiveWitness_Text, item.Name),
            new UserDialogContent(
                string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_PermanentlyRemoveThisArchive_Text, item.Name, item.RootPath),
                Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_FileRecordsChecksumAnd_Text),
            Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_Remove_Text,
            Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_RemoveArchive_Text,
            Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_Cancel_Text))
        {
            return false;
        }

        // The catalog is captured in a local before queueing, so the job works on this catalog
        // value even if the item's Catalog changes later.
        var archive = item.Catalog;
        QueueOperation(
            string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_RemoveArchive_Text_Variant2, item.Name),
            [archive.Id],
            OperationFacts.Inventory | OperationFacts.PhysicalPaths | OperationFacts.None,
            OperationFacts.None,
            Text.Main_LocationActions.LocationDecisions_RemoveArchiveWithLogAsync_RemovingArchiveWitnessRecords_Text,
            (job, token) => RemoveArchiveWithLogAsync(job, item, archive, token));
        return true;
    }
}
