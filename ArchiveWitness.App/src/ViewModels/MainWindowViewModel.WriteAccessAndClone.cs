/*
 * Handles three groups of per-archive actions: whether an archive follows the global digest,
 * file-scope or read policy, and whether it refreshes at startup; switching controlled file
 * changes (write access) on and off; and cloning an archive into a new empty folder, including
 * retrying a clone's failed copies. Settings changes build a new settings record with `with`,
 * normalize it, save it through the store when one exists, and only then replace `_settings`.
 * Write access lives in `_writeAccess`. After each change, ApplyWriteAccessState copies it onto
 * the list item, and RefreshControlledWriteContext recomputes job requirements and dependent
 * bindings. A clone registers the target archive, enables writes on it and queues a job whose body
 * checks both roots again before ArchiveCloneService runs; a retry queues the same definition
 * marked with RetryOfJobId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Infrastructure.Scanning;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Adds the archive id to one of three global-policy id lists, or removes it. Digest and
    /// FileScope are matched explicitly, and every other category falls through to the read policy
    /// list. Returns true only after the save succeeds and the in-memory settings are replaced; a
    /// failed save returns false and leaves `_settings` as it was.
    /// </summary>
    private async Task<bool> SaveArchiveInheritanceAsync(
        Guid archiveId, ArchiveInheritanceCategory category, bool enabled)
    {
        var updated = category switch
        {
            ArchiveInheritanceCategory.Digest => _settings with
            {
                ArchivesUsingGlobalDigestPolicy = UpdateArchiveIds(
                    _settings.ArchivesUsingGlobalDigestPolicy, archiveId, enabled)
            },
            ArchiveInheritanceCategory.FileScope => _settings with
            {
                ArchivesUsingGlobalFileScopePolicy = UpdateArchiveIds(
                    _settings.ArchivesUsingGlobalFileScopePolicy, archiveId, enabled)
            },
            _ => _settings with
            {
                ArchivesUsingGlobalReadPolicy = UpdateArchiveIds(
                    _settings.ArchivesUsingGlobalReadPolicy, archiveId, enabled)
            }
        };

        try
        {
            // Normalizing happens inside the try, so a storage-type exception it throws is
            // reported like a failed save. With no settings store, the change is kept in memory
            // only.
            updated = updated.Normalize();
            if (_settingsStore is not null)
                await _settingsStore.SaveAsync(updated, CancellationToken.None);
            // `_settings` is assigned after SaveAsync, so an exception from the save never leaves
            // memory and storage out of step.
            _settings = updated;
            StatusMessage = enabled
                ? ArchiveWitness.App.Text.App_Settings.Settings_SaveArchiveInheritanceAsync_ArchiveNowUsesThe_Text
                : ArchiveWitness.App.Text.App_Settings.Settings_SaveArchiveInheritanceAsync_ArchiveNowKeepsIts_Text;
            return true;
        }
        catch (Exception exception) when (IsSettingsStorageException(exception))
        {
            // Only exceptions accepted by IsSettingsStorageException are turned into a message;
            // any other exception propagates to the caller.
            await _interaction.ShowMessageAsync(
                ArchiveWitness.App.Text.App_Settings.Settings_SaveArchiveInheritanceAsync_ArchiveSettingCouldNot_Text,
                string.Format(CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.App_Settings.Settings_SaveArchiveInheritanceAsync_TheInheritanceChoiceWas_Text,
                    exception.Message));
            return false;
        }
    }

    /// <summary>
    /// Returns a sorted copy with duplicates removed. For example, current [B, A] with include C
    /// gives [A, B, C]. Including an id already present gives the same sorted set, and excluding an
    /// id that is absent changes nothing but the order.
    /// </summary>
    private static Guid[] UpdateArchiveIds(
        IReadOnlyList<Guid> current, Guid id, bool include)
    {
        var ids = include ? current.Append(id) : current.Where(candidate => candidate != id);
        return ids.Distinct().Order().ToArray();
    }

    /// <summary>
    /// A null `enabled` removes the archive's override, so the global startup-refresh rule applies
    /// again; true or false stores an explicit override. Returns false when the item has no catalog
    /// or the save fails, and the settings stay unchanged in either case.
    /// </summary>
    private async Task<bool> SetArchiveStartupRefreshOverrideAsync(
        ArchiveListItemViewModel item, bool? enabled)
    {
        if (item.Catalog is null) return false;
        // Works on a copy so the dictionary held by the current settings is not altered before the
        // save has succeeded.
        var overrides = new Dictionary<Guid, bool>(_settings.ArchiveStartupRefreshOverrides);
        if (enabled is null)
        {
            overrides.Remove(item.Catalog.Id);
        }
        else
        {
            overrides[item.Catalog.Id] = enabled.Value;
        }

        var updated = (_settings with { ArchiveStartupRefreshOverrides = overrides }).Normalize();
        if (_settingsStore is not null)
        {
            try
            {
                await _settingsStore.SaveAsync(updated, CancellationToken.None);
            }
            catch (Exception exception) when (IsSettingsStorageException(exception))
            {
                // The message names the archive and shows the storage error; the in-memory
                // override is left as it was.
                await _interaction.ShowMessageAsync(
                    ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_StartupRefreshSettingCould_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_ArchiveWitnessLeftThe_Text,
                        item.Name,
                        exception.Message));
                return false;
            }
        }

        // Settings are replaced and change listeners notified only after a successful save, or
        // straight away when there is no store.
        _settings = updated;
        NotifySettingsChanged();
        // The effective value is read back from the new settings, so clearing an override reports
        // the global rule's outcome rather than the value just removed.
        var effective = _settings.ShouldRefreshArchiveAtStartup(item.Catalog.Id);
        StatusMessage = enabled is null
            ? string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_NowUsesTheGlobal_Text,
                item.Name,
                effective
                    ? ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_Refresh_Text
                    : ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_DoNotRefresh_Text)
            : string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_AutomaticStartupRefreshIs_Text,
                effective
                    ? ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_Enabled_Text
                    : ArchiveWitness.App.Text.App_Settings.Settings_SetArchiveStartupRefreshOverrideAsync_Disabled_Text,
                item.Name);
        return true;
    }

    /// <summary>
    /// Enables write access once for each archive id that the resolved settings mark for write
    /// access on open. The id is recorded before the resolver check, so an archive whose setting is
    /// off, whose root is unavailable or whose enable fails is not tried again in a later call.
    /// </summary>
    private async Task ApplyOpeningWriteAccessAsync(IReadOnlyList<ArchiveCatalog> archives)
    {
        if (_writeAccess is null) return;
        foreach (var archive in archives)
        {
            if (!_openingWriteAccessApplied.Add(archive.Id) ||
                !_archiveSettingsResolver.ResolveOpenWriteAccess(archive.Id).Enabled)
            {
                continue;
            }

            // The root is probed before enabling; an unavailable root is skipped without a
            // message.
            var currentRoot = await ArchiveRootIdentityProbe.ProbeAsync(archive, CancellationToken.None);
            if (!currentRoot.IsAvailable) continue;
            try
            {
                // Enable runs on the thread pool. An IO or access error leaves that archive
                // read-only, sets the status line and moves on to the next archive.
                await Task.Run(() => _writeAccess.Enable(archive));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                StatusMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_Archives.ControlledWrites_ApplyOpeningWriteAccessAsync_RemainsReadOnly_StatusMessage,
                    archive.Name, exception.Message);
            }
        }
    }

    /// <summary>
    /// Picks one of four texts: a prompt to select an archive when the selection is missing or not
    /// an archive, an offline notice, or the enabled or off text for an online archive.
    /// </summary>
    public string ControlledWriteTooltip => SelectedArchive?.IsArchive == true
        ? SelectedArchive.IsOnline
            ? SelectedArchive.IsWriteEnabled
                ? ArchiveWitness.App.Text.Main_LocationActions.ControlledWrites_ControlledWriteTooltip_FileChangesAreEnabled_Text
                : ArchiveWitness.App.Text.Main_LocationActions.ControlledWrites_ControlledWriteTooltip_FileChangesAreOff_Text
            : ArchiveWitness.App.Text.Main_LocationActions.ControlledWrites_ControlledWriteTooltip_ThisArchiveIsOffline_Text
        : ArchiveWitness.App.Text.Main_LocationActions.ControlledWrites_ControlledWriteTooltip_SelectOneArchiveTo_Text;

    /// <summary>
    /// Turning writes off takes effect at once, with no probe or confirmation. Turning them on
    /// needs a reachable root and the user's confirmation. The optional `interaction` replaces the
    /// default service for every dialog this method shows.
    /// </summary>
    public async Task SetArchiveWriteModeAsync(
        ArchiveListItemViewModel item, bool enable,
        IUserInteractionService? interaction = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (_writeAccess is null || item.Catalog is null) return;
        if (!enable)
        {
            _writeAccess.Disable(item.Catalog.Id);
            ApplyWriteAccessState(item);
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_IsReadOnlyFor_StatusMessage,
                item.Name);
            RefreshControlledWriteContext();
            return;
        }
        var currentRoot = await ArchiveRootIdentityProbe.ProbeAsync(item.Catalog, CancellationToken.None);
        // The root counts as unreachable if the item is already offline or the probe fails. Any
        // existing grant is then removed and the item is marked offline, so no write access stays
        // on an unreachable root.
        if (!item.IsOnline || !currentRoot.IsAvailable)
        {
            _writeAccess.Disable(item.Catalog.Id);
            item.SetOnline(false);
            ApplyWriteAccessState(item);
            RefreshControlledWriteContext();
            await (interaction ?? _interaction).ShowMessageAsync(
                ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_ArchiveIsNotSafely_Text,
                string.Format(
                    CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_FileChangesCannotBe_Text,
                    currentRoot.Message));
            return;
        }
        // Declining the confirmation returns with nothing changed and no status message.
        if (!await (interaction ?? _interaction).ConfirmAsync(
            string.Format(CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_EnableFileChangesFor_Text,
                item.Name),
            new UserDialogContent(
                string.Format(CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_AllowFileCopiesMoves_Text,
                    item.RootPath),
                ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_ArchiveWitnessCallsThis_Text),
            ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_EnableFileChanges_Text,
            ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_KeepReadOnly_Text)) return;
        // Unlike the opening path, Enable here runs on the calling thread and its exceptions are
        // not caught.
        _writeAccess.Enable(item.Catalog);
        ApplyWriteAccessState(item);
        StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Main_Archives.ControlledWrites_SetArchiveWriteModeAsync_FileChangesAreEnabled_StatusMessage,
            item.Name);
        RefreshControlledWriteContext();
    }

    /// <summary>
    /// Only archives in the loaded Archives list count; an unknown id or a missing write-access
    /// service gives false. The check uses the catalog's current root path.
    /// </summary>
    private bool IsWriteEnabledFor(Guid archiveId)
    {
        var archive = Archives.FirstOrDefault(item => item.Id == archiveId)?.Catalog;
        return archive is not null && _writeAccess?.IsWriteEnabled(archive.Id, archive.RootPath) == true;
    }

    /// <summary>
    /// Added items get their write state at once, and the refresh then recomputes job requirements
    /// for every change, including removals.
    /// </summary>
    private void OnArchivesChangedForWriteAccess(
        object? sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        if (eventArgs.NewItems is not null)
            foreach (var item in eventArgs.NewItems.OfType<ArchiveListItemViewModel>())
                ApplyWriteAccessState(item);
        RefreshControlledWriteContext();
    }

    /// <summary>
    /// Reacts only to the selection and busy properties that the write-dependent commands and
    /// tooltips depend on.
    /// </summary>
    private void OnViewModelPropertyChangedForWriteActions(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (eventArgs.PropertyName is nameof(SelectedFile) or nameof(SelectedArchive) or
            nameof(SelectedFileCount) or nameof(IsBusy))
        {
            RefreshControlledWriteContext();
        }
    }

    /// <summary>
    /// An item without a catalog, or a missing write-access service, is shown as not write-enabled.
    /// </summary>
    private void ApplyWriteAccessState(ArchiveListItemViewModel item)
    {
        var enabled = item.Catalog is { } archive &&
            _writeAccess?.IsWriteEnabled(archive.Id, archive.RootPath) == true;
        item.SetWriteEnabled(enabled);
    }

    /// <summary>
    /// For each job with metadata, lists the write targets that are not write-enabled. For example,
    /// targets A (enabled) and B (not enabled) give a requirement naming only B, and no missing
    /// targets clears the requirement with null. A target not in the archive list is shown by a
    /// generic destination text. The property notifications that follow let bindings that depend on
    /// write access re-evaluate.
    /// </summary>
    private void RefreshControlledWriteContext()
    {
        NotifyRestoreInspectorActions();
        foreach (var job in Jobs)
        {
            if (!_jobMetadata.TryGetValue(job.Id, out var metadata)) continue;
            var missingArchives = metadata.WriteTargets
                .Where(id => !IsWriteEnabledFor(id))
                .Select(id => Archives.FirstOrDefault(archive => archive.Id == id)?.Name ??
                    ArchiveWitness.App.Text.Main_LocationActions.ControlledWrites_RefreshControlledWriteContext_TheDestinationArchive_Text)
                .ToArray();
            job.SetWriteAccessRequirement(missingArchives.Length == 0
                ? null
                : string.Format(
                    CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_LocationActions.ControlledWrites_RefreshControlledWriteContext_EnableFileChangesFor_Text,
                    string.Join(", ", missingArchives)));
        }
        OnPropertyChanged(nameof(ShowReturnToPreviousLocation));
        OnPropertyChanged(nameof(CanReturnToPreviousLocation));
        OnPropertyChanged(nameof(CanResolveSelectedLocationFinding));
        OnPropertyChanged(nameof(LocationDecisionTooltip));
        OnPropertyChanged(nameof(ReturnToPreviousLocationTooltip));
        OnPropertyChanged(nameof(SelectedPhysicalDuplicateCount));
        OnPropertyChanged(nameof(ShowDuplicateReviewActions));
        OnPropertyChanged(nameof(CanReviewDuplicateGroup));
        OnPropertyChanged(nameof(ShowAcceptSelectedDuplicateCopies));
        OnPropertyChanged(nameof(CanAcceptSelectedDuplicateCopies));
        OnPropertyChanged(nameof(AcceptSelectedDuplicateCopiesTooltip));
        OnPropertyChanged(nameof(CanRemoveSelectedDuplicateCopies));
        OnPropertyChanged(nameof(RemoveSelectedDuplicateCopiesTooltip));
        OnPropertyChanged(nameof(ControlledWriteTooltip));
    }

    /// <summary>
    /// Registers an existing empty folder as a new archive and queues a copy of this archive's
    /// files into it. The new archive opens with file changes enabled, since the clone writes it.
    /// </summary>
    private async Task CloneArchiveAsync(ArchiveListItemViewModel item)
    {
        // An item without a catalog is ignored without a message.
        if (item.Catalog is not { } source)
            return;
        if (_controlledWrites is null || _writeAccess is null || _jobStore is null)
        {
            await _interaction.ShowMessageAsync(
                Text.Main_Archives.Clone_CloneArchiveAsync_CloneUnavailable_Text,
                Text.Main_Archives.Clone_CloneArchiveAsync_ReviewTheArchivesList_Text);
            return;
        }
        // A missing license capability ends the clone here.
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.CrossArchiveClone))
            return;
        // The source's effective settings give the file-scope policy shown in the dialog and the
        // hashing settings stored in the clone definition.
        var effective = await _archiveSettingsResolver.ResolveAsync(source, false, CancellationToken.None);
        var input = await _interaction.ConfigureCloneAsync(item.Name, item.RootPath, effective.FileScopePolicy);
        // A null result means the user closed the clone dialog.
        if (input is null)
            return;
        // A refused destination or a declined clone sets the status line back.
        var previousStatus = StatusMessage;
        StatusMessage = Text.Main_Archives.Clone_CloneArchiveAsync_CheckingCloneDestination_Text;
        // The normalized root is used both for the folder checks and for comparing against saved
        // archive roots.
        var destination = WindowsVolumeIdentity.NormalizeArchiveRoot(input.Destination);
        // The destination must be an existing, empty folder that no saved archive uses yet.
        if (!Directory.Exists(destination) || Directory.EnumerateFileSystemEntries(destination).Any())
        {
            await _interaction.ShowMessageAsync(
                Text.Main_Archives.Clone_CloneArchiveAsync_ChooseAnEmptyDestination_Text,
                Text.Main_Archives.Clone_CloneArchiveAsync_ChooseAnExistingEmpty_Text);
            StatusMessage = previousStatus;
            return;
        }
        // Saved roots are normalized the same way and compared case-insensitively on Windows and
        // case-sensitively elsewhere.
        var archives = await _catalogStore.GetArchivesAsync(CancellationToken.None);
        if (archives.Any(archive => string.Equals(
                WindowsVolumeIdentity.NormalizeArchiveRoot(archive.RootPath), destination,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
        {
            await _interaction.ShowMessageAsync(
                Text.Main_Archives.Clone_CloneArchiveAsync_ChooseAnEmptyDestination_Text,
                Text.Main_Archives.Clone_CloneArchiveAsync_ThisDestinationAlreadyBelongs_Text);
            StatusMessage = previousStatus;
            return;
        }
        if (!await _interaction.ConfirmAsync(
                Text.Main_Archives.Clone_CloneArchiveAsync_CloneArchive_Text,
                new UserDialogContent(
                    string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.Clone_CloneArchiveAsync_FilesFromWillBe_Text, item.Name, destination),
                    Text.Main_Archives.Clone_CloneArchiveAsync_EachCopyIsRead_Text),
                Text.Main_Archives.Clone_CloneArchiveAsync_CreateClone_Text,
                Text.Main_Archives.Clone_CloneArchiveAsync_Cancel_Text))
        {
            StatusMessage = previousStatus;
            return;
        }
        try
        {
            StatusMessage = Text.Main_Archives.Clone_CloneArchiveAsync_CreatingCloneArchive_Text;
            // Network paths get no volume identity; for local paths the lookup runs on the thread
            // pool and its result may be null.
            var volumeIdentity = WindowsVolumeIdentity.IsNetworkPath(destination)
                ? null
                : await Task.Run(() => WindowsVolumeIdentity.TryGet(destination));
            // The new archive takes the trimmed name from the dialog and copies the source's
            // ReadGently setting.
            var target = ArchiveCatalog.Create(input.Name.Trim(), destination, _clock.UtcNow) with
            {
                VolumeIdentity = volumeIdentity,
                ReadGently = source.ReadGently
            };
            // The order matters. The archive is saved, write access is granted, and the list is
            // reloaded before the job is queued, so the job's own write-access check finds the
            // target enabled.
            await _catalogStore.UpsertArchiveAsync(target, CancellationToken.None);
            _writeAccess.Enable(target);
            await ReloadArchivesAsync(source.Id, false, null, false, true);
            QueueCloneOperation(new ArchiveCloneDefinition(
                source, target, effective.Hashing, input.CopyScope, input.CreatePeerLink, _clock.UtcNow));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Covers IO, access and invalid-operation errors from any of these steps; the status
            // line keeps the failure text instead of the earlier status.
            StatusMessage = Text.Main_Archives.Clone_CloneArchiveAsync_CloneCouldNotStart_Text;
            await _interaction.ShowMessageAsync(Text.Main_Archives.Clone_CloneArchiveAsync_CloneCouldNotStart_Text, exception.Message);
        }
    }

    /// <summary>
    /// Queues a clone job over both archive ids and returns its row. The serialized definition is
    /// stored with the job so it can be read back later, for example by RetryCloneFailuresAsync.
    /// The storage keys for both roots are passed along with it. `existingJob` is passed straight
    /// through to QueueOperation.
    /// </summary>
    private JobRowViewModel QueueCloneOperation(
        ArchiveCloneDefinition definition, JobRowViewModel? existingJob = null)
    {
        return QueueOperation(
            string.Format(CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.Main_Archives.Clone_QueueCloneOperation_Clone_Text,
                definition.Source.Name, definition.Target.Name),
            [definition.Source.Id, definition.Target.Id], OperationFacts.PhysicalPaths,
            OperationFacts.Inventory,
            ArchiveWitness.App.Text.Main_Archives.Clone_QueueCloneOperation_PreparingCloneInventoryAnd_Text,
            async (job, token) =>
            {
                // The job may run some time after it was queued, so both roots are probed again.
                // If either is unavailable, the job asks to pause with both probe messages.
                var sourceProbe = await ArchiveRootIdentityProbe.ProbeAsync(
                    definition.Source, token);
                var targetProbe = await ArchiveRootIdentityProbe.ProbeAsync(
                    definition.Target, token);
                if (!sourceProbe.IsAvailable || !targetProbe.IsAvailable)
                {
                    throw new JobPauseRequestedException(string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_Archives.Clone_QueueCloneOperation_ReconnectTheCloneArchives_Text,
                        sourceProbe.Message, targetProbe.Message));
                }
                // Write access to the target is checked again at run time; losing it pauses the
                // job instead of failing it.
                if (_writeAccess?.IsWriteEnabled(definition.Target.Id, definition.Target.RootPath) != true)
                {
                    throw new JobPauseRequestedException(
                        ArchiveWitness.App.Text.Main_Archives.Clone_QueueCloneOperation_EnableFileChangesFor_Text);
                }
                var progress = new Progress<ArchiveScanProgress>(job.Report);
                var clone = new ArchiveCloneService(
                    _catalogStore, _jobStore, _controlledWrites, _clock);
                // The clone runs on the thread pool, reports progress to the job row and observes
                // the job's cancellation token.
                var completed = await Task.Run(
                    () => clone.CloneAsync(job.Id, definition, job, progress, token), token);
                // The clone dialog's "create peer archive link" choice links the source and the new
                // archive, whole archive to whole archive, once the first run has copied them.
                if (definition.CreatePeerLink && definition.RetryOfJobId is null && _peerComparisonStore is not null)
                {
                    // One link id is shared by the link and its single mapping, so the mapping
                    // belongs to that link.
                    var linkId = Guid.CreateVersion7();
                    await _peerComparisonStore.SaveLinkAsync(
                        new PeerArchiveLink(linkId, definition.Source.Id, definition.Target.Id, definition.Target.Name, _clock.UtcNow, _clock.UtcNow),
                        [new PeerSubtreeMapping(Guid.CreateVersion7(), linkId, 0, "**", "**")], token);
                }
                // The summary counts failed files, source mismatches, discovery warnings, skipped
                // files and verified files.
                var summary = await BuildJobResultSummaryAsync(job,
                    string.Format(CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_Archives.Clone_QueueCloneOperation_ErrorsNeedsReviewWarnings_Text,
                        completed.FailedFiles, completed.SourceMismatches,
                        completed.DiscoveryWarnings, completed.SkippedFiles, completed.VerifiedFiles),
                    null, token);
                job.RecordNote(summary);
                // Any failed file gives the errors state. Otherwise any mismatch or warning
                // requires review. For example, 0 failed, 2 mismatches and 1 warning gives the
                // review state. Skipped files never change the state.
                job.Complete(
                    completed.FailedFiles > 0
                        ? "COMPLETED WITH ERRORS"
                        : completed.SourceMismatches + completed.DiscoveryWarnings > 0
                            ? "COMPLETED — REVIEW REQUIRED" : "COMPLETED"
                    ,
                    summary);
            }, null, existingJob,
            true, CloneOperationKind, 1, JsonSerializer.Serialize(definition),
            [GetStorageResourceKey(definition.Source.RootPath, definition.Source.VolumeIdentity),
                GetStorageResourceKey(definition.Target.RootPath, definition.Target.VolumeIdentity)]);
    }

    /// <summary>
    /// `_cloneRetryRequests` keeps one retry request per job: a second call while one is in
    /// progress returns at once. The entry is released in the finally block unless a retry was
    /// queued, in which case the handler on the retry job releases it.
    /// </summary>
    public async Task RetryCloneFailuresAsync(JobRowViewModel job)
    {
        if (_jobStore is null || !_cloneRetryRequests.Add(job.Id)) return;
        var queued = false;
        try
        {
            if (!await EnsureLicenseCapabilityAsync(LicenseCapability.CrossArchiveClone))
                return;
            // Looks among the stored jobs for a clone that still holds resource claims and whose
            // definition names this job as RetryOfJobId; if one exists, a second retry is refused.
            if ((await _jobStore.GetStartupJobsAsync(
                1,
                CancellationToken.None)).Any(
                    record => record.Kind == CloneOperationKind && RetainsResourceClaims(record.State) &&
                        JsonSerializer.Deserialize<ArchiveCloneDefinition>(
                            record.DefinitionJson)?.RetryOfJobId == job.Id))
            {
                await _interaction.ShowMessageAsync(
                    ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_RetryAlreadyExists_Text,
                    ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_ARetryForThis_Text);
                return;
            }
            var storedJob = await _jobStore.GetJobAsync(job.Id, CancellationToken.None);
            // Only a stored clone job that finished with errors or with findings can be retried.
            if (storedJob?.Kind != CloneOperationKind ||
                storedJob.State is not (PersistentJobState.CompletedWithErrors or PersistentJobState.CompletedWithFindings))
            {
                return;
            }
            var definition = JsonSerializer.Deserialize<ArchiveCloneDefinition>(
                storedJob.DefinitionJson);
            if (definition is null) return;
            // A catalog store without clone checkpoints, or a retry count of zero, means there is
            // nothing to copy again, so the job's retry option is turned off.
            if (_catalogStore is not IArchiveCloneCheckpointStore checkpoints ||
                await Task.Run(() => checkpoints.GetCloneRetryCountAsync(
                    job.Id, definition.Target.Id, CancellationToken.None)) == 0)
            {
                job.SetCloneRetryAvailable(false);
                await _interaction.ShowMessageAsync(
                    ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_NoCopiesLeftTo_Text,
                    ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_ThisJobSFailed_Text);
                return;
            }
            var archives = await _catalogStore.GetArchivesAsync(CancellationToken.None);
            // Both archives must still be saved with the same id and root path as in the
            // definition; a moved or removed archive blocks the retry.
            if (!archives.Any(archive => archive.Id == definition.Source.Id &&
                    archive.RootPath == definition.Source.RootPath) ||
                !archives.Any(archive => archive.Id == definition.Target.Id &&
                    archive.RootPath == definition.Target.RootPath))
            {
                await _interaction.ShowMessageAsync(
                    ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_RetryUnavailable_Text,
                    ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_ACloneArchiveWas_Text);
                return;
            }
            var target = Archives.FirstOrDefault(archive => archive.Id == definition.Target.Id);
            if (target is null) return;
            // This check uses the loaded catalog's root; the next one uses the definition's root,
            // which matches it after the check above.
            if (!IsWriteEnabledFor(definition.Target.Id))
            {
                await _interaction.ShowMessageAsync(
                    ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_FileChangesAreDisabled_Text,
                    string.Format(CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_EnableFileChangesFor_Text,
                        target.Name));
                return;
            }
            if (_writeAccess?.IsWriteEnabled(
                definition.Target.Id, definition.Target.RootPath) == true)
            {
                // Setting RetryOfJobId marks the job as a retry for the duplicate check above, and
                // it also stops the job body from creating the peer link a second time.
                var retry = QueueCloneOperation(definition with { RetryOfJobId = job.Id });
                queued = true;
                PropertyChangedEventHandler? release = null;
                // Once the retry's state stops holding resource claims, the guard entry is
                // released. If the retry completed, was skipped or was cancelled, the original
                // job's retry option is turned off. The handler then unsubscribes itself.
                release = (_, args) =>
                {
                    if (args.PropertyName == nameof(JobRowViewModel.State) &&
                        !RetainsResourceClaims(retry.GetPersistentState()))
                    {
                        _cloneRetryRequests.Remove(job.Id);
                        if (retry.GetPersistentState() is PersistentJobState.Completed
                            or PersistentJobState.Skipped or PersistentJobState.Cancelled)
                            job.SetCloneRetryAvailable(false);
                        retry.PropertyChanged -= release;
                    }
                };
                retry.PropertyChanged += release;
                // The retry may have left the claim-holding states before the handler was
                // attached, and then it would never fire, so the guard is released here.
                if (!RetainsResourceClaims(retry.GetPersistentState()))
                {
                    _cloneRetryRequests.Remove(job.Id);
                    retry.PropertyChanged -= release;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException
            or UnauthorizedAccessException or InvalidOperationException or SqliteException)
        {
            await _interaction.ShowMessageAsync(
                ArchiveWitness.App.Text.Main_Archives.Clone_RetryCloneFailuresAsync_RetryUnavailable_Text,
                exception.Message);
        }
        finally
        {
            // Without a queued retry, nothing else would release the entry, so it is removed here
            // on every early return or error.
            if (!queued) _cloneRetryRequests.Remove(job.Id);
        }
    }
}
