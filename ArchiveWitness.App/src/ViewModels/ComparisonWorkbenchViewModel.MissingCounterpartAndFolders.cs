/*
 * Lets the user resolve a row that is missing on one side by picking a catalog file, then saves
 * that pair as an exact peer mapping and reloads the link. It also drives the folder panes. Each
 * side's roots, selection rules and anchor live in `_folderViews`, indexed by `FolderSideIndex`,
 * and the tab and tooltip properties read from the active entry. Folder reads share
 * `_folderCancellation`, and `_resettingFolders` (exposed as `IsChangingFolderTree`) is raised
 * while the tree is being rewritten. `ResetFoldersAsync` cancels old reads, clears every pane,
 * then loads the active side.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>Find the missing side's file and save it as an exact peer mapping.</summary>
    public async Task FindMissingCounterpartAsync()
    {
        // Manifest imports use their own file search and never create peer mappings.
        if (IsManifestImport)
        {
            await FindManifestFileAsync();
            return;
        }

        // The action does nothing unless the selected row is missing a file on exactly one side, a
        // link is chosen, nothing is busy and no configuration edits are unsaved.
        if (SelectedResult is not { } selected || GetMissingCounterpartSide(selected) is not { } missingSide ||
            SelectedLink is not { } link || IsBusy || HasPendingConfigurationChanges)
            return;

        // Despite its name, this holds the archive of the missing side, because that is the
        // archive searched for a counterpart.
        var leftArchive = Archives.Single(item => item.Id == (missingSide == PeerComparisonSideKind.Left
            ? link.Link.LeftArchiveId : link.Link.RightArchiveId));
        var missing = missingSide == PeerComparisonSideKind.Left ? selected.Row.Left : selected.Row.Right;
        var present = missingSide == PeerComparisonSideKind.Left ? selected.Row.Right : selected.Row.Left;
        // Current digests and active references of the present file are merged, normalized and
        // deduplicated so the finder can match by content; a present side with no file yields an
        // empty digest list.
        var digests = (present.File?.CurrentDigests ?? new Dictionary<FileDigestAlgorithm, string>())
            .Concat(present.File?.ActiveReferences ?? new Dictionary<FileDigestAlgorithm, string>())
            .Select(pair => new FileDigestValue(pair.Key, pair.Value).Normalize())
            .Distinct()
            .ToArray();
        var interaction = GetPeerInteraction();
        // The search is scoped to the missing side's archive, starts from the row's expected
        // relative path and returns at most 100 candidates.
        var request = new FileFinderInteractionRequest(
            leftArchive.Name, leftArchive.Catalog.RootPath,
            new FileFinderRequest(leftArchive.Id, missing.ExpectedRelativePath, digests, Limit: 100));
        var candidate = await interaction.FindCatalogFileAsync(request).ConfigureAwait(true);
        // A null candidate means the user closed the finder without choosing, so nothing changes.
        if (candidate is null) return;

        IsBusy = true;
        PeerCatalogFileSnapshot snapshot;
        try
        {
            // The store is asked again for the candidate rather than trusting the finder result;
            // the snapshot must exist, belong to the searched archive and still be present.
            snapshot = await _store.GetFileSnapshotAsync(candidate.File.FileId, CancellationToken.None).ConfigureAwait(true)
                ?? throw new InvalidOperationException(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_TheSelectedFileIs_Text);
            if (snapshot.ArchiveId != leftArchive.Id || !snapshot.IsPresent)
                throw new InvalidOperationException(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_TheSelectedFileIs_Text_Variant2);
            // Only protected files at their expected location may be mapped.
            if (snapshot.LocationRole != LocationRole.Expected ||
                snapshot.ScopeTreatment != FileScopeTreatment.Protected)
                throw new InvalidOperationException(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_PeerMappingsCompareProtected_Text);
        }
        catch (Exception ex)
        {
            // Any validation failure is shown both in the status line and in a dialog, and the
            // method stops; the finally block still clears `IsBusy` before returning.
            StatusMessage = ex.Message;
            await interaction.ShowMessageAsync(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_CouldNotUseCounterpart_Text,
                ex.Message).ConfigureAwait(true);
            return;
        }
        finally
        {
            IsBusy = false;
        }
        // The present side must carry a file, since its path forms the other half of the mapping.
        var presentFile = present.File ?? throw new InvalidOperationException(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_ThePresentSideFile_Text);
        // The chosen file always fills the missing side. For example, with Left missing, leftPath
        // is the snapshot path and rightPath is the present file's path.
        var leftPath = missingSide == PeerComparisonSideKind.Left ? snapshot.RelativePath : presentFile.RelativePath;
        var rightPath = missingSide == PeerComparisonSideKind.Right ? snapshot.RelativePath : presentFile.RelativePath;

        var suppressFuturePrompt = false;
        // The prompt is skipped only after an earlier save in this view model was confirmed with
        // the "don't ask again" choice.
        if (!_suppressExactMappingConfirmation)
        {
            var confirmation = await interaction.ConfirmWithPreferenceAsync(
                Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_SaveExactPeerMapping_Text,
                new UserDialogContent(string.Format(CultureInfo.CurrentCulture,
                    Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_SaveTheseTwoExact_Text, link.Name, Environment.NewLine, Environment.NewLine) +
                    string.Format(CultureInfo.CurrentCulture,
                        Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_Left_Text, DisplayPath(leftPath), Environment.NewLine) +
                    string.Format(CultureInfo.CurrentCulture,
                        Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_Right_Text, DisplayPath(rightPath), Environment.NewLine, Environment.NewLine) +
                    Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_ThisRecordsOnlyThat_Text, Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_PlainPathsApplyOnly_Text),
                Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_SaveExactMapping_Text,
                Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_DonTAskAgain_Text).ConfigureAwait(true);
            if (!confirmation.Confirmed) return;
            // The choice is only remembered here; it takes effect after a successful save, so a
            // failed save leaves future prompts on.
            if (confirmation.SuppressFuturePrompts) suppressFuturePrompt = true;
        }

        var saved = false;
        IsBusy = true;
        try
        {
            // The link is stamped with the clock's current time, and the new mapping, with a fresh
            // version-7 Guid, is placed ahead of the link's current mappings.
            var updatedAt = _clock.UtcNow;
            var updated = link.Link with { UpdatedAtUtc = updatedAt };
            var mappings = PeerComparisonService.PrependExactFileMapping(link.Id, Guid.CreateVersion7(),
                leftPath, rightPath, CapturePeerMappings(link.Id));
            // The updated link and its full mapping list are written in one call.
            await _store.SaveLinkAsync(updated, mappings, CancellationToken.None).ConfigureAwait(true);
            saved = true;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            await interaction.ShowMessageAsync(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_CouldNotSaveExact_Text, ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
        if (!saved) return;

        // Suppression applies in memory at once; a failure to persist the preference is reported,
        // but the mapping stays saved and the in-memory flag stays set.
        if (suppressFuturePrompt)
        {
            _suppressExactMappingConfirmation = true;
            if (_saveExactMappingConfirmationPreference is not null)
                try { await _saveExactMappingConfirmationPreference(true).ConfigureAwait(true); }
                catch (Exception ex)
                {
                    await interaction.ShowMessageAsync(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_MappingSavedPreferenceNot_Text,
                        string.Format(CultureInfo.CurrentCulture, Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_TheExactPeerMapping_Text, ex.Message)).ConfigureAwait(true);
                }
        }

        // The link is read back and reloaded so the comparison reflects the new mapping; clearing
        // pending changes afterwards marks the view as matching the store.
        var persisted = await _store.GetLinkAsync(link.Id, CancellationToken.None).ConfigureAwait(true)
            ?? throw new InvalidOperationException(Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_ThePeerLinkNo_Text);
        await LoadLinkAsync(LinkChoice(persisted)).ConfigureAwait(true);
        HasPendingConfigurationChanges = false;
        StatusMessage = string.Format(CultureInfo.CurrentCulture,
            Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_SavedExactPeerMapping_Text, DisplayPath(leftPath), DisplayPath(rightPath)) +
            Comparison_ArchiveSync.M8_1_FindMissingCounterpartAsync_NoLocationOrChecksum_Text;
    }

    /// <summary>
    /// Only the two missing statuses map to a side; any other status, or no selection, gives null,
    /// which disables the action.
    /// </summary>
    private static PeerComparisonSideKind? GetMissingCounterpartSide(ComparisonRowViewModel? selected)
    {
        return selected?.Row.Status switch
        {
            PeerComparisonStatus.MissingOnLeft => PeerComparisonSideKind.Left,
            PeerComparisonStatus.MissingOnRight => PeerComparisonSideKind.Right,
            _ => null
        };
    }

    public ObservableCollection<SyncFolderNode> Folders => _folderViews[FolderSideIndex].Roots;
    private FolderPaneState ActiveFolderView => _folderViews[FolderSideIndex];
    public IEnumerable<SyncFolderNode> VisibleFolders => BrowseFolders(Folders);
    public IEnumerable<SyncFolderNode> HighlightedFolders => VisibleFolders.Where(IsFolderHighlighted);
    public event EventHandler? FolderSelectionApplied;
    public bool IsChangingFolderTree => _resettingFolders;
    public IReadOnlyList<string> FolderTabs => IsManifestImport
        ? [Comparison_ManifestImport.Folders_FolderTabs_ChecksumFile_Text, Comparison_ManifestImport.Folders_FolderTabs_Archive_Text]
        : [Comparison_ArchiveSync.Folders_FolderTabs_Left_Text, Comparison_ArchiveSync.Folders_FolderTabs_Right_Text];
    public string FolderSideTooltip => FolderSideIndex == 0
        ? (IsManifestImport ? Comparison_Workbench.Folders_FolderSideTooltip_PathsListedInThe_Text : LeftArchive?.ToString() ?? Comparison_Workbench.Folders_FolderSideTooltip_LeftArchive_Text)
        : RightArchive?.ToString() ?? Comparison_Workbench.Folders_FolderSideTooltip_Archive_Text;
    public SyncFolderNode? FolderForPaging => SelectedFolder ?? Folders.FirstOrDefault();
    /// <summary>
    /// The count uses the current culture's N0 format, so 1234 shows as "1,234" in English,
    /// followed by the singular or plural label and the scope text chosen by whether any selection
    /// rule exists.
    /// </summary>
    public string FolderSelectionText => $"{_matchingCount:N0} {(_matchingCount == 1 ? Comparison_Workbench.Folders_FolderSelectionText_File_Text : Comparison_Workbench.Folders_FolderSelectionText_Files_Text)}"
        + (ActiveFolderView.Selection.Count == 0 ? Comparison_Workbench.Folders_FolderSelectionText_AcrossAllFolders_Text : Comparison_Workbench.Folders_FolderSelectionText_InSelectedFolders_Text);
    /// <summary>
    /// Removal needs a live session, no page error, no busy state, no unsaved configuration, a
    /// configured removal callback, a single-folder scope, sync mode 0 and write access to the
    /// active side's archive.
    /// </summary>
    public bool CanRemoveFolder => _session is not null && !HasPageError && !IsBusy && !HasPendingConfigurationChanges
        && _removeFolderFiles is not null && IsSingleFolderRemovalScope && SyncModeIndex == 0
        && (FolderSideIndex == 0 ? LeftArchive : RightArchive) is { } selectedArchive
        && IsArchiveWriteEnabled(selectedArchive.Id);
    /// <summary>
    /// The scope holds when a real folder is selected (non-empty path, not a root-files or
    /// other-side-only node) and the only selection rule targets that same node with its second
    /// element false.
    /// </summary>
    private bool IsSingleFolderRemovalScope => SelectedFolder is { Path.Length: > 0, RootFilesOnly: false, OtherSideOnly: false } folder
        && ActiveFolderView.Selection.Count == 1
        && ActiveFolderView.Selection[0] is var (selected, only)
        && ReferenceEquals(selected, folder) && !only;
    /// <summary>
    /// Without a single-folder scope the tooltip asks for one folder; with one, it names the
    /// archive when writes are disabled, and otherwise offers the review text.
    /// </summary>
    public string FolderRemovalTooltip => IsSingleFolderRemovalScope
        ? (FolderSideIndex == 0 ? LeftArchive : RightArchive) is { } archive && !IsArchiveWriteEnabled(archive.Id)
            ? string.Format(CultureInfo.CurrentCulture, Comparison_ArchiveSync.Folders_FolderRemovalTooltip_EnableFileChangesFor_Text, archive.Name)
            : Comparison_ArchiveSync.Folders_FolderRemovalTooltip_ReviewRemovingThisFolder_Text
        : Comparison_ArchiveSync.Folders_FolderRemovalTooltip_SelectOneFolderTo_Text;
    public void ConfigureFolderRemoval(
        Func<FolderRemovalRequest, IUserInteractionService, CancellationToken, Task> remove)
        => _removeFolderFiles = remove;

    public string ActionLabel(ComparisonAction action) => ComparisonRowViewModel.ActionLabel(action, IsManifestImport);

    /// <summary>
    /// Copies counts onto the node and builds its label. A null common action means the folder's
    /// files disagree, and the needs-review and recommended markers are prefixed in that order.
    /// Archive names may be null and then format as empty.
    /// </summary>
    private void ApplyFolderSummary(SyncFolderNode node, ComparisonFolder folder)
    {
        node.FileCount = folder.FileCount;
        node.MappedCount = folder.MappedCount;
        var actionLabel = folder.CommonAction switch
        {
            ComparisonAction.Skip => Comparison_Workbench.Folders_ApplyFolderSummary_Skip_Text,
            ComparisonAction.ReplaceRight or ComparisonAction.CopyLeftToRight => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_CopyTo_Text, RightArchive?.Name),
            ComparisonAction.ReplaceLeft or ComparisonAction.CopyRightToLeft => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_CopyTo_Text_Variant2, LeftArchive?.Name),
            ComparisonAction.RemoveLeft => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_RemoveFrom_Text, LeftArchive?.Name),
            ComparisonAction.RemoveRight => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_RemoveFrom_Text_Variant2, RightArchive?.Name),
            ComparisonAction.UpdateEvidenceLeft => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_UpdateEvidenceOn_Text, LeftArchive?.Name),
            ComparisonAction.UpdateEvidenceRight => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_UpdateEvidenceOn_Text_Variant2, RightArchive?.Name),
            ComparisonAction.RenameLeft => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_RenameIn_Text, LeftArchive?.Name),
            ComparisonAction.RenameRight => string.Format(CultureInfo.CurrentCulture, Comparison_Workbench.Folders_ApplyFolderSummary_RenameIn_Text_Variant2, RightArchive?.Name),
            null => Comparison_Workbench.Folders_ApplyFolderSummary_MultipleActions_Text,
            _ => ActionLabel(folder.CommonAction.Value)
        };

        node.ActionSummary = (folder.NeedsReview ? Comparison_Workbench.Folders_ApplyFolderSummary_NeedsReview_Text : "")
            + (folder.IsRecommended ? Comparison_Workbench.Folders_ApplyFolderSummary_RecommendedActions_Text : "")
            + actionLabel;
    }

    /// <summary>
    /// Yields every loaded folder depth-first, each parent before its children. A folder's children
    /// are taken, from a copy, only after the caller has handled the folder, so the caller may
    /// rewrite them; placeholders, root-files nodes (they hold no folders) and the children of
    /// unloaded folders are skipped.
    /// </summary>
    private static IEnumerable<SyncFolderNode> EnumerateFolderTree(IEnumerable<SyncFolderNode> roots)
    {
        // Roots are reversed before stacking so the first root pops first; children are pushed
        // reversed for the same reason, keeping display order.
        var pending = new Stack<SyncFolderNode>(roots.ToArray().Reverse());
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node.IsPlaceholder || !node.Loaded || node.RootFilesOnly)
                continue;
            yield return node;
            // Children are read only when the consumer asks for the next node, after it handled
            // this one, and from a copy, so edits it makes to this node's Children do not break
            // the walk.
            foreach (var child in node.Children.ToArray().Reverse())
                pending.Push(child);
        }
    }

    /// <summary>
    /// Without refreshStructure, only summaries of already shown children are updated in place;
    /// with it, each loaded folder's children are re-read, added, removed and reordered. The walk
    /// stops as soon as the session changes or the token is cancelled.
    /// </summary>
    private async Task RefreshFolderSummariesAsync(bool refreshStructure = false)
    {
        var session = _session;
        if (session is null || _folderCancellation is null) return;
        var token = _folderCancellation.Token;
        for (var side = 0; side < _folderViews.Length; side++)
        using (var pending = EnumerateFolderTree(_folderViews[side].Roots).GetEnumerator())
        while (pending.MoveNext())
        {
            var parent = pending.Current;
            // `checked` makes an oversized loaded count throw instead of wrapping.
            var loaded = checked((int)parent.LoadedCount);
            int limit;
            // Structure refresh reads at least 500 folders or all already loaded ones; summary
            // refresh skips folders with nothing loaded. One extra row is requested to detect
            // further pages.
            if (refreshStructure)
                limit = Math.Max(500, loaded);
            else if (loaded == 0)
                continue;
            else
                limit = loaded;
            var rows = await session.ReadFoldersAsync((PeerComparisonSideKind)side, parent.Path, 0, limit + 1, token, parent.OtherSideOnly);
            if (!ReferenceEquals(session, _session) || token.IsCancellationRequested) return;

            // Keys pair a side prefix with the path and ignore case, so an other-side-only folder
            // and a same-named folder from this side stay distinct.
            var children = parent.Children.ToDictionary(n => (n.OtherSideOnly && !parent.OtherSideOnly ? Comparison_Workbench.Folders_RefreshFolderSummariesAsync_Other_Text : Comparison_Workbench.Folders_RefreshFolderSummariesAsync_Path_Text) + n.Path, StringComparer.OrdinalIgnoreCase);
            if (!refreshStructure)
            {
                foreach (var folder in rows)
                    if (children.TryGetValue((folder.OtherSideOnly ? Comparison_Workbench.Folders_RefreshFolderSummariesAsync_Other_Text : Comparison_Workbench.Folders_RefreshFolderSummariesAsync_Path_Text) + folder.RelativePath, out var existing))
                        ApplyFolderSummary(existing, folder);
                continue;
            }

            // While this flag is set, `IsChangingFolderTree` reports that the tree is being
            // rewritten rather than changed by the user.
            _resettingFolders = true;
            try
            {
                // A row that matches an existing child reuses that node and removes it from the
                // dictionary; unmatched rows become new nodes, and whatever is left in the
                // dictionary is no longer returned.
                var displayed = rows.Take(limit).Select(folder =>
                {
                    if (!children.Remove((folder.OtherSideOnly ? Comparison_Workbench.Folders_RefreshFolderSummariesAsync_Other_Text : Comparison_Workbench.Folders_RefreshFolderSummariesAsync_Path_Text) + folder.RelativePath, out var node))
                        return CreateFolderNode(parent, folder, side);
                    ApplyFolderSummary(node, folder);
                    // An unloaded node that now has no children loses its placeholder, while a
                    // node that may have children but shows none gets a loading placeholder and is
                    // marked unloaded for lazy loading.
                    if (!node.Loaded && !folder.HasChildren && !folder.OtherSideOnly) node.Children.Clear();
                    else if (node.Children.Count == 0 && (folder.HasChildren || folder.OtherSideOnly)) { node.Loaded = false; node.Children.Add(new SyncFolderNode("", Comparison_Workbench.Folders_RefreshFolderSummariesAsync_Loading_Text, 0, true)); }
                    return node;
                }).ToArray();
                // For dropped children, selection rules inside them are removed, and an anchor
                // inside them moves up to the parent.
                foreach (var removed in children.Values)
                {
                    parent.Children.Remove(removed);
                    _folderViews[side].Selection.RemoveAll(rule => IsWithin(rule.Node, removed));
                    if (_folderViews[side].Anchor is { } anchor && IsWithin(anchor, removed)) _folderViews[side].Anchor = parent;
                }
                // Children are aligned by insert or move rather than rebuilt. For example,
                // displayed [B, A] against children [A, B] moves B from index 1 to 0, after which
                // A already sits at index 1.
                for (var index = 0; index < displayed.Length; index++)
                {
                    if (index >= parent.Children.Count || !ReferenceEquals(parent.Children[index], displayed[index]))
                    {
                        var existing = parent.Children.IndexOf(displayed[index]);
                        if (existing < 0) parent.Children.Insert(index, displayed[index]);
                        else parent.Children.Move(existing, index);
                    }
                }
                parent.LoadedCount = displayed.Length;
                // The extra requested row only signals that more folders exist; it is never
                // displayed.
                parent.HasMore = rows.Count > limit;
            }
            finally { _resettingFolders = false; }
        }
        // After structural edits, the active side's anchor is published again so the selection
        // reflects the rebuilt tree.
        if (refreshStructure) PublishFolderSelection(ActiveFolderView.Anchor, false);
    }

    /// <summary>Show shell availability without changing folder or detail state.</summary>
    public Task ShowNavigationErrorAsync(string message)
        => GetPeerInteraction().ShowMessageAsync(Comparison_Workbench.Folders_ShowNavigationErrorAsync_LocationUnavailable_Text, message);

    public Task CopyTextAsync(string text) => GetPeerInteraction().CopyTextAsync(text);

    /// <summary>
    /// The old token is cancelled before it is replaced, so reads still in flight see cancellation
    /// and stop before touching the new tree.
    /// </summary>
    private async Task ResetFoldersAsync()
    {
        _folderCancellation?.Cancel();
        _folderCancellation?.Dispose();
        _folderCancellation = new();
        ClearFolderNavigation();
        await LoadFolderSideAsync();
    }

    private void ClearFolderNavigation()
    {
        // All panes are cleared under the resetting flag, then bindings are notified and
        // FolderSelectionApplied is raised once.
        _resettingFolders = true;
        foreach (var view in _folderViews)
        {
            view.Roots.Clear(); view.Selection.Clear(); view.Anchor = null;
        }
        SelectedFolder = null;
        _resettingFolders = false;
        OnPropertyChanged(nameof(Folders));
        OnPropertyChanged(nameof(FolderSelectionText));
        OnPropertyChanged(nameof(FolderForPaging));
        FolderSelectionApplied?.Invoke(this, EventArgs.Empty);
    }

    private async Task LoadFolderSideAsync()
    {
        // A side that already has roots, such as one revisited through its tab, keeps its tree and
        // only republishes its anchor.
        if (Folders.Count > 0)
        {
            PublishFolderSelection(ActiveFolderView.Anchor, false);
            return;
        }
        // An empty side gets one expanded root with an empty path, standing for all compared
        // folders, and its first level of children is loaded below it.
        var root = new SyncFolderNode("", Comparison_Workbench.Folders_LoadFolderSideAsync_AllComparedFolders_Text, 0, false) { IsExpanded = true };
        Folders.Add(root);
        PublishFolderSelection(null, false);
        await LoadFolderChildrenAsync(root, false);
    }
}
