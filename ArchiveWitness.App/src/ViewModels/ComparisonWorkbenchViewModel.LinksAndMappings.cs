/*
 * Builds the detail text for a selected comparison row, edits the ordered path-mapping rules of a
 * directed link, and persists configuration edits through delayed saves. Edits call
 * MarkPeerConfigurationDirty, which cancels any pending delay and starts a new delayed save that
 * is added to _configurationSaves. FlushPendingConfiguration, DeleteLinkAsync and DisposeAsync
 * cancel that delay and then save now or wait on the tracked saves. While _loadingSelection is
 * set, dirty marking is suppressed, so resets do not trigger saves. In manifest-import mode,
 * starting and deleting a link go to the manifest profile methods, and file and mapping
 * descriptions read the manifest entries.
 */
using System.ComponentModel;
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

/// <summary>Configures a directed sync, shows its recorded coverage in place, and requests the comparison.</summary>
public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// For a manifest row's left side, entries are grouped by source path, ignoring case. No group
    /// reports not listed, one group reports its path and checksums, and several groups report
    /// their count and paths as a conflict. Every other case describes the catalog file.
    /// </summary>
    private ComparisonFileDetails DescribeFile(
        ComparisonRowViewModel selected,
        PeerComparisonSide side,
        string heading)
    {
        var manifest = selected.Row.Manifest;
        if (manifest is not null && side.Side == PeerComparisonSideKind.Left)
        {
            // Example: "a/B.txt" with SHA-256 and "A/b.txt" with MD5 form one group, keyed by the
            // spelling met first. The row is then shown as one listed file carrying both
            // checksums.
            var entries = manifest.Entries.GroupBy(
                entry => entry.SourceRelativePath, StringComparer.OrdinalIgnoreCase).ToArray();
            if (entries.Length == 0)
            {
                return new(heading, "—", string.Empty,
                    Text.Comparison_ManifestImport.DescribeFile_StatusNotListed_Text);
            }

            // The first key is used only when exactly one group exists. Otherwise the paths of all
            // groups are joined with newlines.
            var first = entries[0].Key;
            return entries.Length == 1
                ? new(heading, Path.GetFileName(DisplayFormatting.NativePath(first)), first,
                    string.Format(CultureInfo.CurrentCulture,
                        Text.Comparison_ManifestImport.DescribeFile_StatusListedListedChecksums_Text,
                        DescribeChecksums(manifest.Entries.Select(entry =>
                            KeyValuePair.Create(entry.Algorithm, entry.Digest)).Distinct()))) :
                new(heading, string.Format(CultureInfo.CurrentCulture,
                        Text.Comparison_ManifestImport.DescribeFile_ListedPaths_Text,
                        entries.Length),
                    string.Join('\n', entries.Select(group => group.Key)),
                    Text.Comparison_ManifestImport.DescribeFile_StatusConflictingPaths_Text);
        }

        // An empty display path means the side has no file path. GetFileFullPath is skipped and
        // the name shows a dash.
        var path = side.DisplayRelativePath.Length == 0 ? string.Empty : GetFileFullPath(side);
        var name = path.Length == 0 ? "—" : Path.GetFileName(path);
        var file = side.File;
        if (file is null)
        {
            return new(heading, name, path, Text.Comparison_Workbench.DescribeFile_StatusNotInCatalog_Text);
        }

        // An accepted removal replaces the presence and location-role pair with its own label.
        var presence = file.PresenceState != PresenceState.AcceptedMissing ?
            $"{file.PresenceState} · {ComparisonRowViewModel.StateLabel(file.LocationRole.ToString())}" :
            Text.Comparison_Workbench.DescribeFile_AcceptedRemoval_Text;
        // Digests that exist but no longer count as current content evidence are labelled as
        // needing a recheck.
        var checkLabel = file.CurrentDigests.Count > 0 && !file.HasCurrentContentEvidence ?
            Text.Comparison_Workbench.DescribeFile_LatestCheckNeedsRecheck_Text :
            Text.Comparison_Workbench.DescribeFile_LatestCheck_Text;
        // Arms are tested in order, so read errors win over every other arm. Example: a Failed
        // checksum on a file that is not present still reads as check failed, not as a dash. After
        // the errors come missing presence, no saved references, stale evidence, and Match.
        var integrity = file.ChecksumState switch
        {
            ChecksumState.Unreadable => Text.Comparison_Workbench.DescribeFile_Unreadable_Text,
            ChecksumState.ChangedDuringRead => Text.Comparison_Workbench.DescribeFile_ChangedDuringCheck_Text,
            ChecksumState.Failed => Text.Comparison_Workbench.DescribeFile_CheckFailed_Text,
            _ when file.PresenceState != PresenceState.Present => "—",
            _ when file.ActiveReferences.Count == 0 => Text.Comparison_Workbench.DescribeFile_NotEstablished_Text,
            _ when !file.HasCurrentContentEvidence => Text.Comparison_Workbench.DescribeFile_CheckNeeded_Text,
            ChecksumState.Match => Text.Comparison_Workbench.DescribeFile_Match_Text,
            _ => ComparisonRowViewModel.StateLabel(file.ChecksumState.ToString())
        };
        // Counts must be equal and each current digest must equal the saved reference for the same
        // algorithm, ignoring case. Example: current {SHA-256: "AB"} against saved {SHA-256: "ab"}
        // is the same. Adding a saved MD5 makes the counts differ, so the current digests are
        // listed instead.
        var sameValues = file.CurrentDigests.Count > 0 &&
            file.CurrentDigests.Count == file.ActiveReferences.Count &&
            file.CurrentDigests.All(digest => file.ActiveReferences.TryGetValue(
                digest.Key, out var reference) && string.Equals(digest.Value, reference, StringComparison.OrdinalIgnoreCase));

        return new(heading, name, path,
            string.Format(CultureInfo.CurrentCulture,
                Text.Comparison_Workbench.DescribeFile_StatusIntegrity_Text,
                presence, integrity) +
            string.Format(CultureInfo.CurrentCulture,
                Text.Comparison_Workbench.DescribeFile_SavedChecksums_Text,
                DescribeChecksums(file.ActiveReferences)) +
            checkLabel + ":" + (sameValues
                ? Text.Comparison_Workbench.DescribeFile_SameValuesAsSaved_Text
                : DescribeChecksums(file.CurrentDigests)));
    }

    /// <summary>
    /// Sorts by algorithm enum value and writes one "algorithm digest" per line. The text starts
    /// with a newline so the list begins below its label. An empty input gives " —", which stays on
    /// the label's line.
    /// </summary>
    private static string DescribeChecksums(
        IEnumerable<KeyValuePair<FileDigestAlgorithm, string>> values)
    {
        var lines = values
            .OrderBy(value => value.Key)
            .Select(value =>
                $"{ChecksumManifest.FormatAlgorithm(value.Key)} {value.Value}")
            .ToArray();
        return lines.Length == 0 ? " —" : "\n" + string.Join('\n', lines);
    }

    [RelayCommand]
    private void BeginNewLink()
    {
        // Manifest-import mode starts a manifest profile instead of a peer link.
        if (IsManifestImport)
        {
            BeginManifestProfile();
            return;
        }

        // Launches a save of any pending edits to the previous link before the fields below are
        // overwritten.
        FlushPendingConfiguration();
        _linkGeneration++;
        _saveDelay?.Cancel();
        CancelComparison();
        // Makes MarkPeerConfigurationDirty and FlushPendingConfiguration return early while the
        // fields are reset. It is cleared again once the reset is done.
        _loadingSelection = true;
        SelectedLink = null;
        _draftLinkId = Guid.CreateVersion7();
        // Prefers the preferred archive, else the first one. The right archive is the first with a
        // different id and stays null when only one archive exists.
        LeftArchive = Archives.FirstOrDefault(a => a.Id == _preferredArchiveId) ?? Archives.FirstOrDefault();
        RightArchive = Archives.FirstOrDefault(a => a.Id != LeftArchive?.Id);
        LinkName = "";
        SyncModeIndex = 0;
        SyncArchiveStatus = true;
        DeletePermanently = false;
        ClearMappings();
        // A new link starts with a single catch-all "**" to "**" rule.
        AddMappingRow(new(Guid.CreateVersion7(), "**", "**"));
        Results.Clear();
        SelectedResult = null;
        ClearQuery();
        ClearFolderNavigation();
        IsBusy = false;
        _loadingSelection = false;
        // Set after loading ends, so the unsaved draft counts as pending until it is saved.
        HasPendingConfigurationChanges = true;
        ConfigurationError = "";
        ConfigurationStatus = Text.Comparison_ArchiveSync.BeginNewLink_EnterALinkName_ConfigurationStatus;
        IsSyncConfigurationExpanded = true;
    }

    [RelayCommand]
    private void AddMapping()
    {
        var row = new OrderedPathMappingRowViewModel(Guid.CreateVersion7(), "", "");
        // The policy chooses the insertion index, so a new rule is not necessarily appended.
        AddMappingRow(row, OrderedPathMappingEditorPolicy.GetNewRuleInsertionIndex(Mappings));
        SelectedMapping = row;
        MarkPeerConfigurationDirty();
    }

    [RelayCommand]
    private void RemoveMapping()
    {
        if (!CanRemoveMapping || SelectedMapping is not { } mapping) return;
        // Unsubscribes first so that later edits to the detached row cannot mark the configuration
        // dirty.
        mapping.PropertyChanged -= OnMappingPropertyChanged;
        Mappings.Remove(mapping);
        SelectedMapping = Mappings.FirstOrDefault();
        MarkPeerConfigurationDirty();
    }

    [RelayCommand]
    private void MoveMappingUp()
    {
        if (!CanMoveMappingUp || SelectedMapping is not { } mapping) return;
        OrderedPathMappingEditorPolicy.MoveUp(Mappings, mapping);
        MarkPeerConfigurationDirty();
    }

    [RelayCommand]
    private void MoveMappingDown()
    {
        if (!CanMoveMappingDown || SelectedMapping is not { } mapping) return;
        OrderedPathMappingEditorPolicy.MoveDown(Mappings, mapping);
        MarkPeerConfigurationDirty();
    }

    /// <summary>
    /// Delays the save: each call cancels and disposes the previous delay's source, so only the
    /// last of several quick edits reaches SaveLinkAsync. Example: edits 100 ms apart with the
    /// default 300 ms delay give one save, 300 ms after the last edit.
    /// </summary>
    public void MarkPeerConfigurationDirty(int delayMilliseconds = 300)
    {
        // Ignored before initialization, while a selection loads, and during or after disposal.
        if (!_initialized || _loadingSelection || _disposed || _disposing) return;
        _linkGeneration++;
        HasPendingConfigurationChanges = true;
        ConfigurationError = "";
        ConfigurationStatus = Text.Comparison_ArchiveSync.MarkPeerConfigurationDirty_SavingChanges_ConfigurationStatus;
        _saveDelay?.Cancel();
        _saveDelay?.Dispose();
        _saveDelay = new();
        // Tracked so that deletion and disposal can wait for the save to finish.
        TrackConfigurationSave(SaveConfigurationAfterDelayAsync(_saveDelay.Token, delayMilliseconds));
    }

    /// <summary>
    /// Cancels any waiting delay and starts an immediate save if changes are pending. The save is
    /// tracked, not awaited.
    /// </summary>
    internal void FlushPendingConfiguration()
    {
        _saveDelay?.Cancel();
        if (_initialized && !_loadingSelection && !_disposing && HasPendingConfigurationChanges)
            TrackConfigurationSave(SaveLinkAsync());
    }

    private void TrackConfigurationSave(Task task)
    {
        // Completed tasks are pruned so the list holds only saves that may still be running.
        _configurationSaves.RemoveAll(t => t.IsCompleted);
        _configurationSaves.Add(task);
    }

    /// <summary>
    /// Only cancellation through this call's own token is swallowed. Any other exception from the
    /// delay or the save propagates to the tracked task.
    /// </summary>
    private async Task SaveConfigurationAfterDelayAsync(
        CancellationToken token, int delayMilliseconds)
    {
        try
        {
            await Task.Delay(delayMilliseconds, token);
            await SaveLinkAsync(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private async Task RefreshSavedConfigurationAsync(bool preserveView = false)
    {
        // The counter stays above zero while any refresh runs, and the finally block restores it
        // even when the refresh throws. CanEditConfiguration is notified on entry and exit.
        _configurationRefreshes++;
        OnPropertyChanged(nameof(CanEditConfiguration));
        try
        {
            if (IsManifestImport)
                await RefreshManifestComparisonAsync(preserveView, showSelectionWarning: true);
            else
                await RefreshComparisonForDisplayAsync(preserveView);
        }
        finally
        {
            _configurationRefreshes--;
            OnPropertyChanged(nameof(CanEditConfiguration));
        }
    }

    [RelayCommand]
    private async Task DeleteLinkAsync()
    {
        if (IsManifestImport)
        {
            await DeleteManifestProfileAsync();
            return;
        }

        // Nothing happens without a selected link, or while busy.
        if (SelectedLink is not { } link || IsBusy) return;
        if (!await GetPeerInteraction().ConfirmAsync(Text.Comparison_ArchiveSync.DeleteLinkAsync_DeletePeerLink_Text,
            string.Format(CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.DeleteLinkAsync_DeleteAndItsPath_Text, link.Name),
            Text.Comparison_ArchiveSync.DeleteLinkAsync_DeleteLink_Text)) return;
        // Stops the pending delay and waits for running saves so that none writes after the link
        // is deleted.
        _saveDelay?.Cancel();
        await Task.WhenAll(_configurationSaves.ToArray());
        // Runs the store call off the calling thread with no cancellation, so the delete cannot be
        // cut off partway.
        await Task.Run(() => _store.DeleteLinkAsync(link.Id, _clock.UtcNow, CancellationToken.None));
        // Cleared before BeginNewLink, whose flush would otherwise start a save of the deleted
        // link.
        HasPendingConfigurationChanges = false;
        var existing = Links.FirstOrDefault(l => l.Id == link.Id);
        if (existing is not null) Links.Remove(existing);
        BeginNewLink();
    }

    [RelayCommand]
    private Task CompareAsync() => CanCompare ? RefreshComparisonForDisplayAsync() : Task.CompletedTask;

    /// <summary>
    /// Captures the rules in the order the reviewer arranged them as the link's mappings.
    /// </summary>
    private PeerSubtreeMapping[] CapturePeerMappings(Guid linkId) =>
        Mappings.Select((mapping, index) => new PeerSubtreeMapping(
            mapping.Id, linkId, index, mapping.SourcePrefix, mapping.TargetPrefix)).ToArray();

    /// <summary>
    /// Subscribes to the row's edits before inserting it, at the end unless an index is given.
    /// </summary>
    private void AddMappingRow(OrderedPathMappingRowViewModel mapping, int? index = null)
    {
        mapping.PropertyChanged += OnMappingPropertyChanged;
        Mappings.Insert(index ?? Mappings.Count, mapping);
    }

    private void ClearMappings()
    {
        foreach (var mapping in Mappings)
            mapping.PropertyChanged -= OnMappingPropertyChanged;
        Mappings.Clear();
    }

    /// <summary>
    /// Only prefix edits count, and they use a 5000 ms delay, so a save waits until typing pauses.
    /// </summary>
    private void OnMappingPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(OrderedPathMappingRowViewModel.SourcePrefix) ||
            args.PropertyName == nameof(OrderedPathMappingRowViewModel.TargetPrefix))
            MarkPeerConfigurationDirty(5000);
    }

    public bool HasConfigurationError => ConfigurationError.Length > 0;

    /// <summary>
    /// The message is shown both as the error and as the status, and the configuration panel is
    /// opened so it is visible.
    /// </summary>
    private void ReportConfigurationError(string message)
    {
        ConfigurationError = message;
        ConfigurationStatus = message;
        IsSyncConfigurationExpanded = true;
    }

    private void NotifyAvailability()
    {
        // Raises change notifications for every command-availability property, then for the
        // desired-version availability.
        foreach (var property in new[]
        {
            nameof(CanModifyManifestTime), nameof(CanDeleteLink),
            nameof(CanCompare), nameof(CanRemoveMapping),
            nameof(CanMoveMappingUp), nameof(CanMoveMappingDown),
            nameof(CanFindMissingCounterpart)
        }) OnPropertyChanged(property);
        NotifyDesiredVersionAvailability();
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated or overlapping calls return at once.
        if (_disposed || _disposing) return;
        // Setting _disposing stops MarkPeerConfigurationDirty and FlushPendingConfiguration from
        // starting new saves while the existing ones drain.
        _disposing = true;
        if (_manifestArchiveItem is not null)
            _manifestArchiveItem.PropertyChanged -= OnManifestArchiveAvailabilityChanged;
        _saveDelay?.Cancel();
        CancelComparison();
        // Waits for the pending completion refreshes before draining the saves.
        await _completionRefreshes;
        // Drain every launched save so no save can still be writing when the session closes below.
        await Task.WhenAll(_configurationSaves.ToArray());
        // A save could have failed since its launch; never close the profile dirty.
        if (HasPendingConfigurationChanges)
            await SaveLinkAsync();
        // Marked disposed only after the final save, and the session is closed last.
        _disposed = true;
        _folderCancellation?.Cancel();
        _folderCancellation?.Dispose();
        if (_session is not null) await _session.DisposeAsync();
    }

    // Named status display: the selected row's own verdict and meaning, without a second summary block.
    private static string DescribeMatch(ComparisonRowViewModel selected)
    {
        // Manifest rows show their status text alone.
        if (selected.Row.Manifest is not null) return selected.StatusText;
        var meaning = selected.Row.Status switch
        {
            PeerComparisonStatus.Matching => Text.Comparison_Workbench.DescribeMatch_TheLatestChecksumsAgree_Text,
            PeerComparisonStatus.Differing => Text.Comparison_Workbench.DescribeMatch_TheLatestChecksumsDisagree_Text,
            PeerComparisonStatus.NeedsVerification => Text.Comparison_Workbench.DescribeMatch_TheComparisonNeedsCurrent_Text,
            _ => ""
        };
        // Statuses without an extra meaning show only the status text.
        return meaning.Length == 0 ? selected.StatusText : $"{selected.StatusText}\n{meaning}";
    }

    /// <summary>The rule this row was matched by, or empty when no rule applies.</summary>
    private string DescribeMapping(ComparisonRow row)
    {
        var manifest = row.Manifest;
        if (manifest is null)
        {
            // Catalog rows name the saved rule whose id matches the row's mapping id.
            var savedRule = _savedMappings.FirstOrDefault(rule => rule.Id == row.MappingId);
            if (savedRule is not null)
                return string.Format(CultureInfo.CurrentCulture, Text.Comparison_Workbench.DescribeMapping_Mapping_Text,
                    savedRule.LeftPrefix, savedRule.RightPrefix);
            // With no matching rule, an empty relative key and paths on both sides, the pair is
            // described as an exact mapping.
            if (row.RelativeKey.Length == 0 &&
                row.Left.DisplayRelativePath.Length > 0 && row.Right.DisplayRelativePath.Length > 0)
                return string.Format(CultureInfo.CurrentCulture, Text.Comparison_Workbench.DescribeMapping_ExactMapping_Text,
                    DisplayPath(row.Left.DisplayRelativePath), DisplayPath(row.Right.DisplayRelativePath));
            return "";
        }

        // No rule is shown for a conflicting or empty manifest entry, a row without a right-side
        // file, or no profile snapshot.
        if (manifest.MappingConflict || manifest.Entries.Count == 0 ||
            row.Right.File is not { } file || _manifestSnapshotProfile is null) return "";
        var sourcePath = manifest.Entries[0].SourceRelativePath;
        var filedKey = OrderedPathMappingPolicy.NormalizeRelativePath(file.RelativePath);
        var configuredMappings = _manifestSnapshotProfile.Mappings;
        // With shared patterns, resolution is limited to the one filed key as the only candidate.
        // Without them, a plain projection is used.
        var explanation = OrderedPathMappingPolicy.HasSharedPatterns(configuredMappings)
            ? OrderedPathMappingPolicy.Resolve(
                sourcePath, configuredMappings, false,
                null, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { filedKey })
            : null;
        var match = explanation is not null ? explanation.Match : OrderedPathMappingPolicy
            .ProjectToRelativeKey(sourcePath, configuredMappings, false);
        // The rule is shown only if its mapped path equals the filed key, ignoring case.
        if (match is null ||
            !string.Equals(match.MappedPath, filedKey, StringComparison.OrdinalIgnoreCase))
            return "";
        var matchedRule = configuredMappings.FirstOrDefault(
            mapping => mapping.Id == match.MappingId);
        return matchedRule is not null
            ? string.Format(CultureInfo.CurrentCulture, Text.Comparison_Workbench.DescribeMapping_Mapping_Text_Variant2, matchedRule.SourcePrefix, matchedRule.TargetPrefix)
            : "";
    }

    /// <summary>
    /// An empty path shows the root label, and forward slashes become backslashes.
    /// </summary>
    private static string DisplayPath(string path) =>
        string.IsNullOrEmpty(path) ? Text.Comparison_Workbench.DisplayPath_Root_Text : path.Replace('/', '\\');

    /// <summary>
    /// The peer window's interaction service is used when set, otherwise the general one.
    /// </summary>
    private IUserInteractionService GetPeerInteraction() =>
        _peerWindowInteraction ?? _interaction;
}
