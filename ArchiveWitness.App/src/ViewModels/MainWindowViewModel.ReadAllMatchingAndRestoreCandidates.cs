/*
 * Queues checksum reads over every file that matches the current all-matching search, and drives
 * the inspector's search for restore sources for one selected expected file. The read path
 * summarizes each online archive covered by the query, confirms the total with the user, then
 * starts one archive operation per archive that has matches. Every restore lookup goes through
 * BeginRestoreCandidateLookup, which cancels the previous lookup and sets the shared offset and
 * all-archives flag. LoadRestoreCandidatesAsync then queries the store on a worker thread and
 * fills RestoreCandidates only if the inspector target is still the same record instance. The
 * paging and search commands and RefreshRestoreInspectorContext all use that same entry point and
 * the same state.
 */
using System.Globalization;
using System.IO.Pipes;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Returns without doing anything when there is no all-matching query or summary, or when the
    /// store cannot page. Otherwise it builds one group per archive, runs each archive's operation
    /// in turn, and reports the total at the end.
    /// </summary>
    private async Task ReadAllMatchingAsync(bool saveMissingChecksums)
    {
        var selectedQuery = _allMatchingSelectionQuery;
        if (selectedQuery is null || _catalogStore is not IPagedFileSearchStore pagedStore ||
            _allMatchingSelectionSummary is null)
        {
            return;
        }

        var groups = new List<(ArchiveCatalog Catalog, FileSearchQuery Query, FileSelectionSummary Summary)>();
        // Offline archives and archives without a catalog are skipped, so their matches are
        // neither counted nor read. A query with no ArchiveId covers every remaining archive.
        foreach (var item in Archives.Where(item =>
                     item.Catalog is not null &&
                     item.IsOnline &&
                     (!selectedQuery.ArchiveId.HasValue ||
                      selectedQuery.ArchiveId == item.Catalog.Id)))
        {
            // Each per-archive query starts at offset 0 and keeps only content-action candidates.
            // When saving missing checksums, it is further limited to initial-reference
            // candidates.
            var query = selectedQuery with
            {
                ArchiveId = item.Catalog.Id,
                Offset = 0,
                ContentActionCandidatesOnly = true,
                InitialReferenceCandidatesOnly = saveMissingChecksums
            };
            // The summary runs on the thread pool and cannot be cancelled. Archives are summarized
            // one after another.
            var summary = await Task.Run(() => pagedStore.SummarizeFileSelectionAsync(query, CancellationToken.None));
            // Archives with no matches are dropped, so no empty operation is queued for them.
            if (summary.TotalCount > 0)
            {
                groups.Add((item.Catalog, query, summary));
            }
        }

        // This total is summed across all archives. For example, archives with 3 and 5 matches
        // give 8, which both the dialog and the final status show.
        var count = groups.Sum(group => group.Summary.TotalCount);
        if (count == 0)
        {
            return;
        }

        var title = saveMissingChecksums
            ? Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_SaveChecksums_Text
            : Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_CheckFiles_Text;
        var confirmation = await _interaction.ConfirmContentReadAsync(
            title,
            new UserDialogContent(
            string.Format(
                CultureInfo.CurrentCulture,
                Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_ForMatchingFiles_Text,
                title,
                count,
                DisplayFormatting.Bytes(groups.Sum(group => group.Summary.TotalBytes)),
                saveMissingChecksums
                    ? Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_ReadTheseExpectedFiles_Text
                    : Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_ReadTheseFilesAnd_Text),
            Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_TheMatchingFileIdentities_Text),
            title,
            Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_Cancel_Text);
        // Cancelling or dismissing the dialog ends the method before any operation is started.
        if (!confirmation.PrimarySelected)
        {
            return;
        }
        // The recovery-mode choice from the single confirmation applies to every archive's
        // operation.
        foreach (var (catalog, scope, selection) in groups)
        {
            // Saving checksums reads expected files that lack a reference checksum; checking reads
            // files that have one. Unchanged-metadata skipping is turned off so that every matched
            // file is read, and successful reads are not approved automatically.
            var options = new ArchiveScanOptions(
                HashingOptions.Default,
                HashFiles: true,
                SkipFilesWhoseMetadataIsUnchanged: false,
                ApproveSuccessfulReads: false,
                ContentReadScope: saveMissingChecksums
                    ? ArchiveContentReadScope.ExpectedFilesWithoutReferenceChecksum
                    : ArchiveContentReadScope.AllFilesWithReferenceChecksum,
                RecoveryMode: confirmation.UseRecoveryMode);
            // The snapshot pairs the per-archive query with the resource effects of the scan
            // options, plus a presence update.
            var selectionSnapshot = new DurableFileSelectionSnapshot(
                scope,
                ToResourceEffects(GetArchiveScanChanges(options)) |
                    ResourceEffect.UpdatePresence,
                true,
                false,
                Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_File_Text);
            await RunArchiveOperationAsync(
                catalog,
                options,
                string.Format(
                    CultureInfo.CurrentCulture,
                    Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_ForMatchingFiles_Text_Variant2,
                    title,
                    selection.TotalCount),
                fileSelectionSnapshot: selectionSnapshot);
        }

        // The title is lowercased to fit into the status sentence.
        StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            Main_FileChecks.SelectedHashing_ReadAllMatchingAsync_QueuedForMatchingFiles_StatusMessage,
            title.ToLowerInvariant(), count);
    }
    /// <summary>
    /// Counts the selected rows whose scope treatment is inventory-only or excluded, and returns an
    /// empty string when there are none.
    /// </summary>
    private static string DescribeSkippedContentScope(IReadOnlyList<FileRowViewModel> selection)
    {
        var inventoryOnly = selection.Count(file => file.Record.ScopeTreatment == FileScopeTreatment.InventoryOnly);
        var excluded = selection.Count(file => file.Record.ScopeTreatment == FileScopeTreatment.Excluded);
        if (inventoryOnly + excluded == 0)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        if (inventoryOnly > 0)
        {
            parts.Add(string.Format(
                CultureInfo.CurrentCulture,
                Main_FileChecks.SelectedHashing_DescribeSkippedContentScope_InventoryOnly_Text,
                inventoryOnly));
        }

        if (excluded > 0)
        {
            parts.Add(string.Format(
                CultureInfo.CurrentCulture,
                Main_FileChecks.SelectedHashing_DescribeSkippedContentScope_Excluded_Text,
                excluded));
        }

        // For example, 2 inventory-only rows and 1 excluded row give a total of 3, which takes the
        // plural wording. The two parts are joined with ", ".
        return string.Format(
            CultureInfo.CurrentCulture,
            Main_FileChecks.SelectedHashing_DescribeSkippedContentScope_SelectedFileOutsideProtected_Text,
            inventoryOnly + excluded,
            inventoryOnly + excluded == 1
                ? Main_FileChecks.SelectedHashing_DescribeSkippedContentScope_Is_Text
                : Main_FileChecks.SelectedHashing_DescribeSkippedContentScope_SAre_Text,
            string.Join(", ", parts));
    }

    /// <summary>
    /// True for a protected file that is present at its expected location but has no accepted
    /// digest reference yet.
    /// </summary>
    private static bool NeedsExpectedReference(FileRowViewModel file) =>
        file.Record.IsContentProtected &&
        file.Record.IsExpectedLocation &&
        file.Record.PresenceState == PresenceState.Present &&
        !file.HasAnyAcceptedDigestReference;

    /// <summary>
    /// Observed-only files must also pass the shared protected-and-present test.
    /// </summary>
    private static bool NeedsUnexpectedHash(FileRowViewModel file) =>
        file.Record.IsObservedOnly && IsSelectedContentCandidate(file);

    /// <summary>
    /// Expected files count as verifiable only when they already have an accepted digest reference.
    /// </summary>
    private static bool IsVerifiableExpected(FileRowViewModel file) =>
        file.Record.IsExpectedLocation && file.HasAnyAcceptedDigestReference && IsSelectedContentCandidate(file);

    private static bool IsSelectedContentCandidate(FileRowViewModel file) =>
        file.Record.IsContentProtected && file.Record.PresenceState == PresenceState.Present;

    /// <summary>
    /// Restore actions appear only for a single selection that is not an all-matching selection,
    /// and never while the application is exiting.
    /// </summary>
    public bool ShowRestoreActions
    {
        get
        {
            // An expected file the user has accepted as missing never offers restore.
            if (_applicationExitRequested || !HasSingleFileSelection || HasAllMatchingSelection ||
                SelectedFile?.Record is not { IsExpectedLocation: true } record ||
                record.PresenceState == PresenceState.AcceptedMissing)
            {
                return false;
            }

            // Restore is offered only for a missing file or a file whose checksum does not match.
            return record.PresenceState == PresenceState.Missing ||
                record.ChecksumState == ChecksumState.Mismatch;
        }
    }

    public bool HasRestoreCandidates => RestoreCandidates.Count > 0;
    public string? RestoreCandidateMessage => _restoreCandidateMessage;

    public string? RestoreCandidateDetails =>
        OperationNoticeText.Render(SelectedRestoreCandidate?.Candidate.Notice ?? default!);

    /// <summary>
    /// Paging is shown when the view is past the first page or the store reports more results.
    /// </summary>
    public bool ShowRestoreCandidatePaging => _restoreCandidateOffset > 0 || _restoreCandidatePage.HasMore;

    /// <summary>
    /// The range is 1-based. For example, an offset of 20 with 5 rows shows 21 to 25.
    /// </summary>
    public string RestoreCandidatePageText => HasRestoreCandidates
        ? string.Format(
            CultureInfo.CurrentCulture,
            Main_LocationActions.Restoration_RestoreCandidatePageText_ShowingCandidates_Text,
            _restoreCandidateOffset + 1, _restoreCandidateOffset + RestoreCandidates.Count)
        : "";

    /// <summary>
    /// ShowRestoreActions being true means SelectedFile and its record are non-null. Searching also
    /// needs an approved digest and a store that supports restore candidates, and it is blocked
    /// while a lookup is running.
    /// </summary>
    public bool CanSearchRestoreCandidates =>
        ShowRestoreActions &&
        SelectedFile.Record.IsContentProtected &&
        SelectedFile.Record.ApprovedDigest is not null &&
        !IsFindingRestoreCandidates &&
        _catalogStore is IArchiveRestoreCandidateStore;
    public bool CanPreviousRestoreCandidates => CanSearchRestoreCandidates && _restoreCandidateOffset > 0;
    public bool CanNextRestoreCandidates => CanSearchRestoreCandidates && _restoreCandidatePage.HasMore;
    public bool CanRestoreSelectedCandidate => GetInspectorRestoreAvailability().IsAllowed;
    /// <summary>
    /// The count of 1 or 0 follows ShowRestoreActions, and an ellipsis is appended to the label.
    /// </summary>
    public string RestoreButtonText =>
        TablePresentation.ActionLabel(Main_LocationActions.Restoration_RestoreButtonText_Restore_Text,
            ShowRestoreActions ? 1 : 0) + "…";
    public string? InspectorRestoreTooltip =>
        GetInspectorRestoreAvailability().Explanation ??
        Main_LocationActions.Restoration_InspectorRestoreTooltip_RestoreThisFileTo_Text;

    /// <summary>
    /// The target is set only when restore actions are shown and the selected file is still among
    /// the selected rows. A new lookup starts only when the record instance changes.
    /// </summary>
    private void RefreshRestoreInspectorContext()
    {
        var target = ShowRestoreActions &&
            _selectedFiles.Any(row => row.Id == SelectedFile.Id)
                ? SelectedFile.Record
                : null;
        if (!ReferenceEquals(target, _restoreInspectorTarget))
        {
            // This is true when a new instance carries the same Id. In that case the all-archives
            // scope, the offset and the chosen source are kept; otherwise the search restarts in
            // this archive at offset 0.
            var targetChanged = target is not null &&
                target.Id == _restoreInspectorTarget?.Id;
            _restoreInspectorTarget = target;
            BeginRestoreCandidateLookup(
                target,
                targetChanged && _restoreSearchAllArchives,
                targetChanged ? _restoreCandidateOffset : 0,
                targetChanged ? SelectedRestoreCandidate?.Candidate.File.Id : null);
        }

        NotifyRestoreInspectorActions();
    }

    /// <summary>
    /// Call this whenever the target or the page changes. It returns the lookup task so that
    /// commands can await it.
    /// </summary>
    private Task BeginRestoreCandidateLookup(
        FileIntegrityRecord? file,
        bool allArchives,
        int offset,
        Guid? preserveSourceId = null)
    {
        // Cancelling the previous token makes any lookup still in flight discard its results
        // instead of overwriting newer ones.
        _restoreCandidateCancellation?.Cancel();
        _restoreCandidateCancellation?.Dispose();
        _restoreCandidateCancellation = new CancellationTokenSource();
        _restoreSearchAllArchives = allArchives;
        _restoreCandidateOffset = offset;
        // The current list is kept only when a source is being preserved for a searchable file, so
        // a refresh does not empty the list before the new results arrive.
        if (preserveSourceId is null || file?.IsContentProtected != true || file.ApprovedDigest is null)
        {
            RestoreCandidates.Clear();
            SelectedRestoreCandidate = null;
            _restoreCandidatePage = new([], [], false);
        }

        Task lookup;
        // The lock keeps the latest task and the set of pending tasks consistent. Only a task that
        // is still running is tracked, and the continuation removes it once it finishes.
        lock (_presentationTaskSync)
        {
            lookup = LoadRestoreCandidatesAsync(
                file,
                allArchives,
                offset,
                preserveSourceId,
                _restoreCandidateCancellation.Token);
            _latestRestoreCandidateTask = lookup;
            if (!lookup.IsCompleted)
            {
                _restoreCandidateTasks.Add(lookup);
            }
        }

        _ = lookup.ContinueWith(completed =>
        {
            lock (_presentationTaskSync)
            {
                _restoreCandidateTasks.Remove(completed);
            }
        },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return lookup;
    }

    /// <summary>
    /// Runs synchronously up to its first await while the caller holds the lock. It first sets the
    /// busy flag and a message so the inspector updates at once.
    /// </summary>
    private async Task LoadRestoreCandidatesAsync(
        FileIntegrityRecord? file,
        bool allArchives,
        int offset,
        Guid? preserveSourceId,
        CancellationToken token)
    {
        IsFindingRestoreCandidates =
            file is { IsContentProtected: true, ApprovedDigest: not null } &&
            _catalogStore is IArchiveRestoreCandidateStore;
        // Messages are chosen in this order: no target, not protected, no approved digest, store
        // unsupported, then searching.
        _restoreCandidateMessage = file is null ? "" :
            !file.IsContentProtected ? Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_MakeThisFileProtected_Text :
            file.ApprovedDigest is null ? Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_NoSavedChecksumIdentifies_Text :
            !IsFindingRestoreCandidates ? Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_RestoreCandidateSearchIs_Text :
            Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_SearchingSavedChecksumEvidence_Text;
        NotifyRestoreInspectorActions();
        if (!IsFindingRestoreCandidates || file is null || _catalogStore is not IArchiveRestoreCandidateStore store)
        {
            return;
        }

        try
        {
            var page = await Task.Run(() => store.FindRestoreCandidatesAsync(
                file.Id, allArchives, offset, RestoreCandidatePageSize, token), token);
            token.ThrowIfCancellationRequested();
            // Results are dropped if the inspector moved to another record instance during the
            // query.
            if (!ReferenceEquals(file, _restoreInspectorTarget)) return;
            // An offset past the end restarts at offset 0 with the same scope and preserved
            // source. This can happen after a Next step or after the number of candidates shrinks.
            if (page.Candidates.Count == 0 && offset > 0)
            {
                BeginRestoreCandidateLookup(file, allArchives, 0, preserveSourceId);
                return;
            }

            RestoreCandidates.Clear();
            SelectedRestoreCandidate = null;
            _restoreCandidatePage = page;
            foreach (var candidate in page.Candidates)
            {
                RestoreCandidates.Add(new ArchiveRestoreCandidateChoice(candidate));
            }
            // Selection prefers the preserved source, then the first candidate that can be
            // restored, then the first candidate.
            var selected = RestoreCandidates.FirstOrDefault(choice =>
                   preserveSourceId is not null && choice.Candidate.File.Id == preserveSourceId) ??
                RestoreCandidates.FirstOrDefault(choice => choice.Candidate.CanRestore) ??
                RestoreCandidates.FirstOrDefault();
            SelectedRestoreCandidate = selected;
            // Having no target references takes precedence over having no candidates. The wording
            // otherwise depends on whether all archives were searched.
            _restoreCandidateMessage = page.TargetReferences.Count == 0
                ? Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_NoSavedChecksumIdentifies_Text
                : page.Candidates.Count == 0
                ? allArchives ? Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_NoMatchingCopiesWere_Text : Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_NoMatchingCopyWas_Text
                : allArchives ? Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_MatchingCopiesAcrossAll_Text : Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_MatchingCopiesInThis_Text;
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // A cancelled lookup leaves all state alone, because the newer lookup owns it.
            return;
        }
        catch (Exception exception)
        {
            // On failure the list and paging are cleared, and the exception message is appended to
            // the failure text.
            RestoreCandidates.Clear();
            SelectedRestoreCandidate = null;
            _restoreCandidatePage = new([], [], false);
            _restoreCandidateMessage = Main_LocationActions.Restoration_LoadRestoreCandidatesAsync_RestoreCandidateSearchFailed_Text + exception.Message;
        }
        finally
        {
            // The busy flag is cleared only by a lookup that was not cancelled, so a stale lookup
            // cannot clear the flag of a newer one.
            if (!token.IsCancellationRequested)
            {
                IsFindingRestoreCandidates = false;
                NotifyRestoreInspectorActions();
            }
        }
    }

    /// <summary>
    /// Searches every archive from the first page without preserving a previously chosen source.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSearchRestoreCandidates))]
    private Task SearchRestoreCandidatesAsync() => BeginRestoreCandidateLookup(_restoreInspectorTarget, true, 0);

    /// <summary>
    /// The offset is clamped at 0, so any offset smaller than one page goes back to the start.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPreviousRestoreCandidates))]
    private Task PreviousRestoreCandidatesAsync() =>
        BeginRestoreCandidateLookup(
            _restoreInspectorTarget,
            _restoreSearchAllArchives,
            Math.Max(0, _restoreCandidateOffset - RestoreCandidatePageSize));

    /// <summary>
    /// Advances by one page. If that runs past the end, LoadRestoreCandidatesAsync restarts at
    /// offset 0.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNextRestoreCandidates))]
    private Task NextRestoreCandidatesAsync() =>
        BeginRestoreCandidateLookup(
            _restoreInspectorTarget,
            _restoreSearchAllArchives,
            _restoreCandidateOffset + RestoreCandidatePageSize);
}
