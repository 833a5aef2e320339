/*
 * Keeps archive list entries in step with whether their registered root volumes can be found. It
 * prompts the user to locate archives that have gone missing, and it runs the per-archive settings
 * dialog and its save paths. ReconcileArchiveAvailabilityAsync probes every catalog off the UI
 * thread and stores changed root state, either through archive management or directly in the
 * catalog store. It then refreshes write access and status text. Settings changes replace
 * _settings with a whole normalized copy, which is saved to the settings store when one exists,
 * assigned, and then announced through NotifySettingsChanged.
 */
using System.Globalization;
using System.IO;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Returns without asking if the item has no catalog, is online, or the license denies
    /// controlled writes. _locatePromptedArchiveIds makes each missing archive prompt only once
    /// unless force is true. _locatePromptsInProgress blocks a second dialog for the same archive
    /// while one is open, even when force is true.
    /// </summary>
    private async Task OfferToLocateUnavailableArchiveAsync(ArchiveListItemViewModel item, bool force = false)
    {
        if (item.Catalog is null || item.IsOnline || !_licenseGate.GetDecision(LicenseCapability.ControlledWrites).IsAllowed)
            return;
        var archiveId = item.Catalog.Id;
        if (_locatePromptsInProgress.Contains(archiveId) || !force && _locatePromptedArchiveIds.Contains(archiveId))
            return;
        // Both ids are recorded before the first await, so a call that arrives while the dialog is
        // still open finds the archive already in progress and returns.
        _locatePromptedArchiveIds.Add(archiveId);
        _locatePromptsInProgress.Add(archiveId);
        try
        {
            // Looks the entry up again by id so the prompt uses the latest list state. It is
            // skipped if the archive has left the list or came back online in the meantime.
            var current = Archives.FirstOrDefault(candidate => candidate.Id == archiveId);
            if (current?.Catalog is null || current.IsOnline)
                return;
            // The suggested path is shown only for a relocation suggestion with a non-blank path.
            // A RelocationSuggested state with an empty suggestion falls through to the generic
            // not-found text with the registered root.
            var details = current.RootState switch
            {
                ArchiveRootState.RelocationSuggested when !string.IsNullOrWhiteSpace(current.SuggestedRootPath) =>
                    string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.VolumeIdentity_OfferToLocateUnavailableArchiveAsync_ArchiveWitnessFoundA_Text, current.Name, current.SuggestedRootPath),
                ArchiveRootState.IdentityMismatch =>
                    string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.VolumeIdentity_OfferToLocateUnavailableArchiveAsync_ArchiveWitnessFoundA_Text_Variant2, current.Name, current.RootPath),
                _ => string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.VolumeIdentity_OfferToLocateUnavailableArchiveAsync_ArchiveWitnessCouldNot_Text, current.Name, current.RootPath)
            };
            if (await _interaction.ConfirmAsync(Text.Main_Archives.VolumeIdentity_OfferToLocateUnavailableArchiveAsync_ArchiveNotFound_Text, details, Text.Main_Archives.VolumeIdentity_OfferToLocateUnavailableArchiveAsync_LocateArchive_Text, Text.Main_Archives.VolumeIdentity_OfferToLocateUnavailableArchiveAsync_NotNow_Text))
                await ReconnectArchiveAsync(current);
        }
        finally
        {
            // Only the in-progress mark is cleared, even when the dialog or reconnect throws. The
            // prompted mark stays, so later non-forced calls stay silent.
            _locatePromptsInProgress.Remove(archiveId);
        }
    }

    public async Task ReconcileArchiveAvailabilityAsync()
    {
        // Exchange returns the previous flag. If another pass already set it to 1, this call
        // returns at once instead of waiting, so overlapping triggers never probe twice at the
        // same time.
        if (Interlocked.Exchange(ref _archiveAvailabilityCheckRunning, 1) != 0)
            return;
        try
        {
            // Takes a snapshot of the entries that have catalogs, so changes to Archives during
            // the background probe do not affect this pass.
            var items = Archives.Where(item => item.Catalog is not null).ToArray();
            if (items.Length == 0)
                return;
            // The root probes run on the thread pool, and the loop below reads each result by
            // catalog id.
            var availability = await Task.Run(() => items.ToDictionary(
                item => item.Catalog!.Id,
                item => ArchiveRootIdentityProbe.Probe(item.Catalog!)));
            var changed = false;
            foreach (var item in items)
            {
                var current = item.Catalog!;
                var probe = availability[current.Id];
                var isAvailable = probe.IsAvailable;
                var suggestedRoot = probe.SuggestedRootPath;
                var desiredState = probe.RootState;
                // A record is rewritten only when the root state, the online flag or the suggested
                // path differs from the probe. Paths are compared ignoring case, so a suggestion
                // that differs only in letter case counts as unchanged and triggers no save or
                // status text.
                if (current.RootState != desiredState ||
                    current.IsOnline != isAvailable ||
                    !string.Equals(current.SuggestedRootPath, suggestedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    // Write access is disabled for an archive that became unavailable before its
                    // new record is stored. This is skipped when no write-access service exists.
                    if (!isAvailable)
                        _writeAccess?.Disable(current.Id);
                    // Without archive management, a copied record is built here and upserted
                    // below. In that copy LastSeenAtUtc moves to now only when the root is
                    // available and otherwise keeps its old value. With archive management,
                    // SetRootStateAsync gets the state, the suggestion, the time and a reason text
                    // chosen by state: the probe's own message for Available and fixed texts for
                    // the rest.
                    var updated = _archiveManagement is null
                        ? current with
                        {
                            RootState = desiredState,
                            SuggestedRootPath = suggestedRoot,
                            IsOnline = isAvailable,
                            LastSeenAtUtc = isAvailable ? _clock.UtcNow : current.LastSeenAtUtc
                        }
                        : await _archiveManagement.SetRootStateAsync(current, desiredState, suggestedRoot, _clock.UtcNow, desiredState switch
                        {
                            ArchiveRootState.Available => probe.Message,
                            ArchiveRootState.RelocationSuggested => Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_RegisteredVolumeWasDetected_Text,
                            ArchiveRootState.IdentityUnconfirmed => Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_StableVolumeIdentityCould_Text,
                            ArchiveRootState.IdentityMismatch => Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_ADifferentVolumeIs_Text,
                            _ => Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_RegisteredArchiveRootBecame_Text
                        });
                    if (_archiveManagement is null)
                        await _catalogStore.UpsertArchiveAsync(updated, CancellationToken.None);
                    // The entry takes the new record before ApplyWriteAccessState runs, so write
                    // access is worked out from the updated state.
                    item.UpdateCatalog(updated);
                    ApplyWriteAccessState(item);
                    changed = true;
                    // Only the selected archive sets the status line. If several archives change
                    // in one pass, the selected one's text is the one that shows.
                    if (SelectedArchive?.Id == item.Id)
                        StatusMessage = desiredState switch
                        {
                            ArchiveRootState.Available => string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_IsAvailableAgainFile_Text, item.Name),
                            ArchiveRootState.RelocationSuggested => string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_AppearsToBeMounted_Text, item.Name, suggestedRoot),
                            ArchiveRootState.IdentityUnconfirmed => string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_IsDetachedBecauseIts_Text, item.Name),
                            ArchiveRootState.IdentityMismatch => string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_IsDetachedBecauseA_Text, item.Name),
                            _ => string.Format(CultureInfo.CurrentCulture, Text.Main_Archives.ControlledWrites_ReconcileArchiveAvailabilityAsync_IsTemporarilyUnavailableAnd_Text, item.Name)
                        };
                }
            }
            // The controlled-write context is refreshed once per pass, after all entries, and only
            // if at least one changed.
            if (changed)
                RefreshControlledWriteContext();
        }
        finally
        {
            // The flag is cleared in finally, so a failed probe or save does not block every later
            // pass.
            Volatile.Write(ref _archiveAvailabilityCheckRunning, 0);
        }
    }

    public async Task ShowArchiveSettingsAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Catalog is null)
            return;
        var archiveId = item.Catalog.Id;
        // The dialog opens again after Rename, ReconnectRoot, or a RemoveArchive that returned
        // false, so it shows fresh values. Import, Export, Clone, a successful removal, or a
        // dismissed dialog end the loop.
        while (true)
        {
            // Reloaded by id on each round. The loop ends if the archive is no longer listed.
            var currentItem = Archives.FirstOrDefault(candidate => candidate.Id == archiveId);
            if (currentItem?.Catalog is null)
                return;
            var effectiveSettings = await _archiveSettingsResolver.ResolveAsync(currentItem.Catalog);
            // A missing override means the archive follows the global startup refresh. The state
            // passes both that flag (!HasValue) and a value to show, which falls back to whether
            // the global setting is RefreshOnlineArchives. Open write access below follows the
            // same pattern.
            var startupRefreshOverride = _settings.ArchiveStartupRefreshOverrides.TryGetValue(archiveId, out var overrideRefresh)
                ? overrideRefresh
                : (bool?)null;
            var openWriteAccess = _archiveSettingsResolver.ResolveOpenWriteAccess(archiveId);
            var action = await _interaction.ChooseArchiveSettingsActionAsync(new ArchiveSettingsContext(
                currentItem.Name,
                currentItem.RootPath,
                currentItem.SuggestedRootPath,
                currentItem.CanDelete,
                new ArchivePolicySettingsState(
                    effectiveSettings.DigestPolicy,
                    effectiveSettings.FileScopePolicy,
                    effectiveSettings.ReadGently,
                    _settings.ShouldRefreshArchiveAtStartup(archiveId),
                    _settings.UsesGlobalDigestPolicy(archiveId),
                    _settings.UsesGlobalFileScopePolicy(archiveId),
                    _settings.UsesGlobalReadPolicy(archiveId),
                    !startupRefreshOverride.HasValue,
                    effectiveSettings.ExplicitDigestPolicy,
                    effectiveSettings.ExplicitFileScopePolicy,
                    effectiveSettings.ExplicitReadGently,
                    startupRefreshOverride ?? _settings.StartupRefresh == StartupRefreshBehavior.RefreshOnlineArchives,
                    _settings.DefaultDigestPolicy,
                    _settings.DefaultFileScopePolicy,
                    _settings.DefaultReadGently,
                    _settings.StartupRefresh == StartupRefreshBehavior.RefreshOnlineArchives,
                    openWriteAccess.Enabled,
                    !openWriteAccess.Override.HasValue,
                    openWriteAccess.Override ?? openWriteAccess.GlobalEnabled,
                    openWriteAccess.GlobalEnabled),
                change => SaveArchivePolicySettingsChangeAsync(currentItem, change),
                change => ApplyDeferredArchivePolicySettingsAsync(currentItem, change)));
            if (action is null)
                return;
            // Exporting manifests is the only action that skips the controlled-writes license
            // check. A denied check closes the settings loop instead of reopening the dialog.
            if (action != ArchiveSettingsAction.ExportManifests && !await EnsureLicenseCapabilityAsync(LicenseCapability.ControlledWrites))
                return;
            switch (action)
            {
                case ArchiveSettingsAction.Rename:
                    await RenameArchiveAsync(currentItem);
                    break;
                case ArchiveSettingsAction.ReconnectRoot:
                    await ReconnectArchiveAsync(currentItem);
                    break;
                case ArchiveSettingsAction.ImportManifest:
                    await ImportChecksumManifestAsync(currentItem);
                    return;
                case ArchiveSettingsAction.ExportManifests:
                    await ExportChecksumManifestsAsync(currentItem);
                    return;
                case ArchiveSettingsAction.CloneArchive:
                    await CloneArchiveAsync(currentItem);
                    return;
                case ArchiveSettingsAction.RemoveArchive:
                    if (await RemoveArchiveWithLogAsync(currentItem))
                        return;
                    break;
            }
        }
    }

    /// <summary>
    /// Turns I/O, access, invalid-operation and SQLite failures into a message and a false result
    /// for the dialog. Any other exception propagates to the caller.
    /// </summary>
    private async Task<bool> SaveArchivePolicySettingsChangeAsync(ArchiveListItemViewModel item, ArchivePolicySettingsChange change)
    {
        try
        {
            return await SaveArchivePolicySettingsChangeCoreAsync(item, change);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            await _interaction.ShowMessageAsync(Text.App_Settings.Settings_SaveArchivePolicySettingsChangeAsync_ArchiveSettingCouldNot_Text, string.Format(CultureInfo.CurrentCulture, Text.App_Settings.Settings_SaveArchivePolicySettingsChangeAsync_ArchiveWitnessRestoredThe_Text, exception.Message));
            return false;
        }
    }

    /// <summary>
    /// Startup refresh and open write access are app preferences saved without a license check.
    /// Content reads need the controlled-writes license. Any other category returns false here.
    /// </summary>
    private async Task<bool> SaveArchivePolicySettingsChangeCoreAsync(ArchiveListItemViewModel item, ArchivePolicySettingsChange change)
    {
        if (item.Catalog is null)
            return false;
        if (change.Category == ArchivePolicySettingsCategory.StartupRefresh)
            return await SetArchiveStartupRefreshOverrideAsync(item, change.State.UseGlobalStartupRefresh ? null : change.State.StartupRefreshEnabled);
        if (change.Category == ArchivePolicySettingsCategory.OpenWriteAccess)
        {
            // Works on a copy so the live settings stay untouched. _settings is assigned only
            // after SaveAsync returns, so a save that throws leaves the in-memory settings as they
            // were.
            var overrides = new Dictionary<Guid, bool>(_settings.ArchiveOpenWriteOverrides);
            if (change.State.UseGlobalOpenWrite)
                overrides.Remove(item.Catalog.Id);
            else
                overrides[item.Catalog.Id] = change.State.OpenWriteEnabled;
            var updated = (_settings with { ArchiveOpenWriteOverrides = overrides }).Normalize();
            if (_settingsStore is not null)
                await _settingsStore.SaveAsync(updated);
            _settings = updated;
            NotifySettingsChanged();
            StatusMessage = Text.App_Settings.Settings_SaveArchivePolicySettingsChangeCoreAsync_ArchiveOpeningPreferenceSaved_StatusMessage;
            return true;
        }
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.ControlledWrites))
            return false;
        if (change.Category == ArchivePolicySettingsCategory.ContentReads)
        {
            if (change.State.UseGlobalReadPolicy)
            {
                // Switching to the global read policy only records inheritance and leaves the
                // archive's stored ReadGently value alone. The entry then shows the global
                // default.
                var inheritedSaved = await SaveArchiveInheritanceAsync(item.Catalog.Id, ArchiveInheritanceCategory.Read, true);
                if (inheritedSaved)
                    item.SetEffectiveReadGently(_settings.DefaultReadGently);
                return inheritedSaved;
            }
            // Single throws InvalidOperationException if the store has no record with this id, and
            // the wrapper above reports it as a message.
            var archives = await _catalogStore.GetArchivesAsync();
            var current = archives.Single(archive => archive.Id == item.Catalog.Id);
            await _catalogStore.UpsertArchiveAsync(current with { ReadGently = change.State.ReadGently }, CancellationToken.None);
            // The catalog is written first, then the non-inherited flag. If the flag cannot be
            // saved, the earlier record is written back so the catalog and the settings do not
            // disagree.
            if (!await SaveArchiveInheritanceAsync(item.Catalog.Id, ArchiveInheritanceCategory.Read, false))
            {
                await _catalogStore.UpsertArchiveAsync(current, CancellationToken.None);
                return false;
            }
            item.SetEffectiveReadGently(change.State.ReadGently);
            return true;
        }
        return false;
    }

    private async Task<bool> ApplyDeferredArchivePolicySettingsAsync(ArchiveListItemViewModel item, DeferredArchivePolicySettingsChange change)
    {
        if (item.Catalog is null || !await EnsureLicenseCapabilityAsync(LicenseCapability.ControlledWrites))
            return false;
        var current = await _archiveSettingsResolver.ResolveAsync(item.Catalog);
        // A change counts only when the dialog flags it and either the policy or its inheritance
        // choice really differs. For example, a flagged digest change with an identical policy and
        // the same inheritance flag saves nothing.
        var digestChanged = change.DigestChanged
            && (!DigestPoliciesEqual(current.DigestPolicy, change.State.DigestPolicy)
                || _settings.UsesGlobalDigestPolicy(item.Catalog.Id) != change.State.UseGlobalDigestPolicy);
        var fileScopeChanged = change.FileScopeChanged
            && (!FileScopePoliciesEqual(current.FileScopePolicy, change.State.FileScopePolicy)
                || _settings.UsesGlobalFileScopePolicy(item.Catalog.Id) != change.State.UseGlobalFileScopePolicy);
        var fillChoice = new ContentReadConfirmationResult(false, false);
        // Offers to fill values only when the new policy adds algorithms the current one lacks.
        // Removing algorithms alone never asks, and the default (false, false) choice means no
        // fill runs.
        if (digestChanged && change.State.DigestPolicy.AllAlgorithms.Except(current.DigestPolicy.AllAlgorithms).Any())
        {
            fillChoice = await _interaction.ConfirmContentReadAsync(
                Text.App_Settings.Settings_ApplyDeferredArchivePolicySettingsAsync_FillMissingChecksumValues_Text,
                new UserDialogContent(
                    Text.App_Settings.Settings_ApplyDeferredArchivePolicySettingsAsync_TheChecksumSettingsWill_Text,
                    Text.App_Settings.Settings_ApplyDeferredArchivePolicySettingsAsync_ASuccessfulFillMust_Text),
                Text.App_Settings.Settings_ApplyDeferredArchivePolicySettingsAsync_SaveAndFillNow_Text,
                Text.App_Settings.Settings_ApplyDeferredArchivePolicySettingsAsync_SaveForLater_Text);
        }
        // The digest policy is saved before file scope is queued, so a digest failure stops before
        // file scope. A file-scope failure returns after the digest save has already happened, and
        // the file list is not refreshed.
        if (digestChanged && !await SaveDeferredDigestPolicyAsync(item, current, change.State))
            return false;
        if (fileScopeChanged && !QueueDeferredFileScopePolicyChange(item, current, change.State))
            return false;
        // Reloads the file list after a digest change and keeps the focused and selected file ids.
        if (digestChanged)
            await RefreshFilesAsync(SelectedFile?.Id, [.. _selectedFiles.Select(file => file.Id)]);
        if (fillChoice.PrimarySelected)
        {
            // The fill scan is limited to configured files that lack digest references, and it
            // uses the recovery mode picked in the dialog.
            var fillOptions = new ArchiveScanOptions(HashingOptions.Default, true, false, true, ArchiveContentReadScope.ConfiguredFilesMissingDigestReferences, fillChoice.UseRecoveryMode);
            await RunArchiveOperationAsync(
                item.Catalog,
                fillOptions,
                Text.App_Settings.Settings_ApplyDeferredArchivePolicySettingsAsync_FillMissingChecksumValues_Text_Variant2);
        }
        return true;
    }

    private async Task<bool> SaveDeferredDigestPolicyAsync(ArchiveListItemViewModel item, EffectiveArchiveSettings current, ArchivePolicySettingsState desired)
    {
        // Requires a catalog store that also implements IFileDigestStore. Without one, nothing is
        // saved and the result is false.
        if (item.Catalog is null || _catalogStore is not IFileDigestStore digestStore)
            return false;
        var digestPolicy = desired.DigestPolicy;
        // An explicit policy is written before the inheritance flag. When switching to the global
        // policy, the archive's stored explicit policy is left in place.
        if (!desired.UseGlobalDigestPolicy)
            await Task.Run(() => digestStore.SetArchiveHashPolicyAsync(item.Catalog.Id, digestPolicy, _clock.UtcNow));
        var saved = await SaveArchiveInheritanceAsync(item.Catalog.Id, ArchiveInheritanceCategory.Digest, desired.UseGlobalDigestPolicy);
        // If the inheritance flag cannot be saved, the previous explicit policy is written back,
        // so the digest store does not keep a policy the settings never recorded.
        if (!saved && !desired.UseGlobalDigestPolicy)
            await Task.Run(() => digestStore.SetArchiveHashPolicyAsync(item.Catalog.Id, current.ExplicitDigestPolicy, _clock.UtcNow));
        return saved;
    }

    /// <summary>
    /// Sets all three inheritance lists and both override maps for one archive in a single settings
    /// save. A null startup-refresh or open-write override removes that archive's entry. The
    /// cancellation token is passed only to SaveAsync.
    /// </summary>
    private async Task SaveNewArchivePolicyInheritanceAsync(
        Guid archiveId,
        bool useGlobalDigestPolicy,
        bool useGlobalFileScopePolicy,
        bool useGlobalReadPolicy,
        bool? startupRefreshOverride,
        CancellationToken cancellationToken,
        bool? openWriteOverride = null)
    {
        var overrides = new Dictionary<Guid, bool>(_settings.ArchiveStartupRefreshOverrides);
        if (startupRefreshOverride.HasValue)
            overrides[archiveId] = startupRefreshOverride.Value;
        else
            overrides.Remove(archiveId);
        var openWriteOverrides = new Dictionary<Guid, bool>(_settings.ArchiveOpenWriteOverrides);
        if (openWriteOverride.HasValue)
            openWriteOverrides[archiveId] = openWriteOverride.Value;
        else
            openWriteOverrides.Remove(archiveId);
        var updated = (_settings with
        {
            ArchivesUsingGlobalDigestPolicy = UpdateArchiveIds(_settings.ArchivesUsingGlobalDigestPolicy, archiveId, useGlobalDigestPolicy),
            ArchivesUsingGlobalFileScopePolicy = UpdateArchiveIds(_settings.ArchivesUsingGlobalFileScopePolicy, archiveId, useGlobalFileScopePolicy),
            ArchivesUsingGlobalReadPolicy = UpdateArchiveIds(_settings.ArchivesUsingGlobalReadPolicy, archiveId, useGlobalReadPolicy),
            ArchiveStartupRefreshOverrides = overrides,
            ArchiveOpenWriteOverrides = openWriteOverrides
        }).Normalize();
        // With no settings store, the new settings exist only in memory for this session, but
        // listeners are still notified.
        if (_settingsStore is not null)
            await _settingsStore.SaveAsync(updated, cancellationToken);
        _settings = updated;
        NotifySettingsChanged();
    }
}
