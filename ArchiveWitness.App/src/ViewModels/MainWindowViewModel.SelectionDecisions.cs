/*
 * Accepts, in bulk, every file that matches the stored all-matching selection query, and reports
 * whether the selected files can be approved. AcceptMatchingFilesAsync counts matches per archive
 * and asks the user to confirm. Actions that trust file content start an archive scan for each
 * archive. Location and removal acceptances go through QueueSelectionDecision, which queues
 * ExecuteSelectionDecisionAsync as the job body. That body walks the job's items in pages, applies
 * the pending ones through the bulk decision store, marks them completed, reports progress and
 * finally reloads the archives. The two properties at the end build the approve-selection state
 * and its tooltip from the same action-availability check.
 */
#pragma warning disable MA0048
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Runs the whole flow: check preconditions and license, count matches per archive, confirm,
    /// then start one scan or one queued decision for each archive that has matches.
    /// </summary>
    private async Task AcceptMatchingFilesAsync(Core.Services.FileAcceptanceFilter action)
    {
        // If there is no all-matching query, or the stores lack the paged-search or job-selection
        // capabilities, the method returns without any message.
        if (_allMatchingSelectionQuery is not { } selected
            || _catalogStore is not Core.Services.IPagedFileSearchStore pagedStore
            || _jobStore is not Core.Services.IFileSelectionJobStore)
        {
            return;
        }

        // The license check comes before any counting, so an unlicensed user never waits for
        // summaries.
        if (!await EnsureLicenseCapabilityAsync(LicenseCapability.DestructiveMutation))
        {
            return;
        }
        // These two actions read file content. Only online archives qualify for them, and they run
        // as archive scans instead of metadata decisions.
        var trustContent = action is Core.Services.FileAcceptanceFilter.LocationsAndChecksums
            or Core.Services.FileAcceptanceFilter.CurrentVersions;
        var groups = new List<(Core.Domain.ArchiveCatalog Catalog, Core.Services.FileSearchQuery Query, long Total)>();
        // An archive qualifies only if it has a catalog, is online when content is read, and
        // matches the query's archive when one is set. A null ArchiveId means every archive is
        // considered.
        foreach (var item in Archives.Where(item => item.Catalog is not null
            && (!trustContent || item.IsOnline)
            && (selected.ArchiveId is null || item.Id == selected.ArchiveId)))
        {
            // Each archive gets its own copy of the query. The offset is reset to 0 so the summary
            // counts the whole selection, not only the visible page.
            var query = selected with { ArchiveId = item.Id, Offset = 0, AcceptanceFilter = action };
            // The summary runs off the UI thread with CancellationToken.None, so it cannot be
            // cancelled once started.
            var summary = await Task.Run(() => pagedStore.SummarizeFileSelectionAsync(
                query,
                CancellationToken.None));
            // Archives with no matches get no group, so no empty job or scan is started for them.
            if (summary.TotalCount > 0)
            {
                groups.Add((item.Catalog!, query, summary.TotalCount));
            }
        }

        // For example, groups of 3 and 5 matches give a total of 8, which the dialog shows. A
        // total of 0 ends the method without asking the user.
        var total = groups.Sum(group => group.Total);
        if (total == 0)
        {
            return;
        }

        // The default branch covers Removals and any other action value.
        var title = action switch
        {
            Core.Services.FileAcceptanceFilter.CurrentVersions => Main_FileChecks.MatchingAcceptance_AcceptMatchingFilesAsync_AcceptCurrentVersions_Text,
            Core.Services.FileAcceptanceFilter.Locations => Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_AcceptLocations_Text,
            Core.Services.FileAcceptanceFilter.LocationsAndChecksums => Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_AcceptLocationsAndSave_Text,
            _ => Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_AcceptRemovals_Text
        };
        var consequence = action switch
        {
            Core.Services.FileAcceptanceFilter.CurrentVersions => Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_ReplaceTheirSavedChecksums_Text,
            Core.Services.FileAcceptanceFilter.Locations => Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_MakeTheseLocationsExpected_Text_Variant2,
            Core.Services.FileAcceptanceFilter.LocationsAndChecksums => Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_MakeTheseLocationsExpected_Text,
            _ => Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_StopExpectingTheseMissing_Text
        };
        // The headline combines the title, the total match count and the consequence text.
        var content = new UserDialogContent(
            string.Format(CultureInfo.CurrentCulture, Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_ForMatchingFiles_Text, title, total, consequence),
            Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_OnlyEligibleFilesIn_Text);
        // This default only matters on the content-reading path, because other actions never read
        // it.
        var choice = ChecksumEvidenceChoice.UseAvailableChecks;
        // Content-reading actions offer a three-way choice: use available checks, read every file
        // again, or cancel. Other actions use a plain confirm dialog whose confirm button carries
        // the title text.
        if (trustContent)
        {
            choice = await _interaction.ChooseChecksumEvidenceAsync(
                title,
                content,
                Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_UseAvailableChecksRead_Text,
                Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_ReadEveryFileAgain_Text,
                Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_Cancel_Text);
            if (choice == ChecksumEvidenceChoice.Cancel)
            {
                return;
            }
        }
        else if (!await _interaction.ConfirmAsync(title, content, title, Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_Cancel_Text))
        {
            return;
        }

        // Every group is handled in turn; the per-group total is no longer needed here.
        foreach (var (catalog, query, _) in groups)
        {
            if (trustContent)
            {
                // The read scope follows the action. The label records the user's evidence choice,
                // and the final argument is false only when the user chose to read every file
                // again.
                var options = new ArchiveScanOptions(
                    HashingOptions.Default,
                    true,
                    false,
                    true,
                    action is Core.Services.FileAcceptanceFilter.CurrentVersions
                        ? ArchiveContentReadScope.AcceptCurrentVersions
                        : ArchiveContentReadScope.AcceptObservedFilesWithChecksums,
                    false,
                    null,
                    null,
                    false,
                    null,
                    null,
                    choice == ChecksumEvidenceChoice.ReadEveryFileAgain
                        ? ArchiveWitness.App.Text.Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_ReadEveryFileAgain_Text
                        : ArchiveWitness.App.Text.Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_UseAvailableChecksRead_Text,
                    null,
                    choice != ChecksumEvidenceChoice.ReadEveryFileAgain);
                // The snapshot's resource effects are derived from the changes these scan options
                // imply, so the recorded selection declares what the scan will touch.
                var declaration = new DurableFileSelectionSnapshot(
                    query,
                    ToResourceEffects(GetArchiveScanChanges(options))
                        | ResourceEffect.None,
                    true,
                    false,
                    ArchiveWitness.App.Text.Main_LocationActions.MatchingAcceptance_AcceptMatchingFilesAsync_File_Text);
                // The continue keeps a content-reading group from also being queued as a selection
                // decision.
                await RunArchiveOperationAsync(catalog, options, title, fileSelectionSnapshot: declaration);
                continue;
            }

            // Non-reading actions become a queued decision job that declares a metadata update
            // over the archive's query.
            QueueSelectionDecision(
                catalog.Id,
                new SelectionDecisionDefinition(action),
                title,
                snapshot: new DurableFileSelectionSnapshot(
                    query,
                    ResourceEffect.None
                        | ResourceEffect.UpdateMetadata
                        | ResourceEffect.None,
                    true,
                    false));
        }
    }

    /// <summary>
    /// Wraps QueueOperation for a selection decision. When an existing job is resumed, its recorded
    /// claim definitions are reused, and retained metadata supplies the definition JSON instead of
    /// serializing the definition again.
    /// </summary>
    private void QueueSelectionDecision(
        Guid archiveId,
        SelectionDecisionDefinition definition,
        string title,
        DurableFileSelectionSnapshot? snapshot = null,
        JobRowViewModel? existingJob = null,
        DurableOperationMetadata? retained = null)
    {
        // A job with no recorded claims falls back to an empty array rather than null.
        var resourceClaims = existingJob is not null
            ? _jobClaimDefinitions.GetValueOrDefault(existingJob.Id, Array.Empty<Core.Services.ResourceClaimDefinition>())
            : Array.Empty<Core.Services.ResourceClaimDefinition>();
        // The lambda captures the definition, so whenever the job runs,
        // ExecuteSelectionDecisionAsync applies the same action.
        QueueOperation(
            title,
            [archiveId],
            Core.Services.OperationFacts.ArchiveIdentity
                | Core.Services.OperationFacts.None
                | Core.Services.OperationFacts.None,
            Core.Services.OperationFacts.ArchiveIdentity
                | Core.Services.OperationFacts.None
                | Core.Services.OperationFacts.None,
            ArchiveWitness.App.Text.Main_LocationActions.MatchingAcceptance_QueueSelectionDecision_ApplyingTheReviewedCatalog_Text,
            (job, token) => ExecuteSelectionDecisionAsync(job, definition, token),
            null,
            existingJob,
            true,
            SelectionDecisionOperationKind,
            definitionVersion: 1,
            definitionJson: retained?.DefinitionJson ?? JsonSerializer.Serialize(definition),
            claimDefinitions: resourceClaims,
            fileSelectionSnapshot: snapshot);
    }

    /// <summary>
    /// Only Locations and Removals can be applied here. Any other action, or a missing job store or
    /// bulk-decision store, throws before any item is read.
    /// </summary>
    private async Task ExecuteSelectionDecisionAsync(
        JobRowViewModel job,
        SelectionDecisionDefinition definition,
        CancellationToken token)
    {
        if (_jobStore is null || _catalogStore is not Core.Services.IBulkCatalogDecisionStore bulk
            || definition.Action is not Core.Services.FileAcceptanceFilter.Locations
                and not Core.Services.FileAcceptanceFilter.Removals)
        {
            throw new InvalidOperationException(Main_LocationActions.MatchingAcceptance_ExecuteSelectionDecisionAsync_TheCatalogCannotApply_Text);
        }

        IResumableJobControl control = job;
        string? cursor = null;
        long completed = 0;
        long applied = 0;
        // The progress denominator is the number of file claim ids recorded for the job, or 0 when
        // none are recorded.
        var total = _jobItemFileClaimIds.GetValueOrDefault(job.Id)?.Count ?? 0;
        while (true)
        {
            // Cancellation and pause are checked only between pages, so a page that has started is
            // finished and saved first.
            token.ThrowIfCancellationRequested();
            if (control.IsPauseRequested)
            {
                throw new JobPauseRequestedException();
            }

            // Items are read in pages of 200, and each page continues after the cursor key of the
            // previous one.
            var items = await Task.Run(
                () => _jobStore.GetJobItemsPageAsync(
                    job.Id,
                    cursor,
                    200,
                    token),
                token);
            // An empty page means every item has been read, so the loop ends.
            if (items.Count == 0)
            {
                break;
            }

            cursor = items[^1].ItemKey;
            // Completed counts every item read. Applied starts with items already completed by an
            // earlier run. For example, a page of 200 with 50 completed adds 200 and 50, before
            // this page's store result is added.
            completed += items.Count;
            applied += items.Count(item => item.State == PersistentJobItemState.Completed);
            // Only pending items of a catalogued file are applied; the others are counted as
            // completed but left alone.
            var pendingItems = items
                .Where(item => item.State == PersistentJobItemState.Pending && item.FileId is not null)
                .ToArray();
            var pending = pendingItems.Select(item => item.FileId!.Value).ToArray();
            if (pending.Length != 0)
            {
                // One timestamp is shared by the store call and the saved item states, so both
                // record the same moment.
                var now = _clock.UtcNow;
                // Removals and location acceptances call different bulk operations on the same
                // pending file ids.
                var result = await Task.Run(
                    () => definition.Action == Core.Services.FileAcceptanceFilter.Removals
                        ? bulk.ApplyAcceptedRemovalsAsync(pending, now, Main_LocationActions.MatchingAcceptance_ExecuteSelectionDecisionAsync_UserAcceptedTheseMissing_Text, null, token, job.Id)
                        : bulk.ApplyObservedLocationAcceptanceAsync(pending, now, Main_LocationActions.MatchingAcceptance_ExecuteSelectionDecisionAsync_UserAcceptedTheseLocations_Text, null, token, job.Id),
                    token);
                applied += result.AppliedItems;
                // The applied items are saved as completed, so a resumed job does not send them
                // to the store again.
                await _jobStore.SaveJobItemsAsync(
                    pendingItems.Select(item => item with { State = PersistentJobItemState.Completed, UpdatedAtUtc = now, CompletedAtUtc = now }).ToArray(),
                    token);
            }

            // Progress is reported after every page, including pages with nothing pending.
            job.Report(CreateCatalogDecisionProgress(
                new Core.Services.BulkCatalogDecisionProgress(
                    completed,
                    total,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        ArchiveWitness.App.Text.Main_LocationActions.MatchingAcceptance_ExecuteSelectionDecisionAsync_SavedDecisions_Text,
                        applied))));
        }

        // The summary reports applied items and the rest, counted as completed minus applied.
        var summary = string.Format(
            CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Main_LocationActions.MatchingAcceptance_ExecuteSelectionDecisionAsync_AcceptedFilesNoLonger_summary,
            applied,
            completed - applied);
        // Archives are reloaded only after all pages are done, keeping the current file selected.
        await ReloadArchivesAsync(null, false, SelectedFile?.Id, true, true);
        job.Complete("COMPLETED", summary);
    }

    /// <summary>
    /// Approval needs both CanApproveSelection and an allowed availability for the selected
    /// approvable files, covering content reads, metadata updates and reference checksum updates.
    /// </summary>
    public bool CanApproveSelectionNow =>
        CanApproveSelection
        && GetActionAvailability(
            _selectedApprovableFiles,
            Core.Services.ResourceEffect.ReadContent
                | Core.Services.ResourceEffect.UpdateMetadata
                | Core.Services.ResourceEffect.None
                | Core.Services.ResourceEffect.UpdateReferenceChecksum
                | Core.Services.ResourceEffect.None
                | Core.Services.ResourceEffect.UpdateReferenceChecksum
                | Core.Services.ResourceEffect.None,
            ArchiveWitness.App.Text.Main_FileChecks.BaselineApproval_CanApproveSelectionNow_AcceptingTheCurrentVersion_Text,
            ArchiveWitness.App.Text.Main_FileChecks.BaselineApproval_CanApproveSelectionNow_ChecksumFileListOr_Text).IsAllowed;
    /// <summary>
    /// When approval is not possible, the tooltip uses the explanation from the same availability
    /// check. If that explanation is null, it falls back to fixed text.
    /// </summary>
    public string ApproveSelectionTooltip => CanApproveSelectionNow
        ? ArchiveWitness.App.Text.Main_FileChecks.BaselineApproval_ApproveSelectionTooltip_AcceptTheObservedContent_Text
        : GetActionAvailability(
            _selectedApprovableFiles,
            Core.Services.ResourceEffect.ReadContent
                | Core.Services.ResourceEffect.UpdateMetadata
                | Core.Services.ResourceEffect.None
                | Core.Services.ResourceEffect.UpdateReferenceChecksum
                | Core.Services.ResourceEffect.None
                | Core.Services.ResourceEffect.UpdateReferenceChecksum
                | Core.Services.ResourceEffect.None,
            ArchiveWitness.App.Text.Main_FileChecks.BaselineApproval_ApproveSelectionTooltip_AcceptingTheCurrentVersion_Text,
            ArchiveWitness.App.Text.Main_FileChecks.BaselineApproval_ApproveSelectionTooltip_ChecksumFileListOr_Text).Explanation
            ?? ArchiveWitness.App.Text.Main_FileChecks.BaselineApproval_ApproveSelectionTooltip_NoSelectedFileHas_Text;
}
