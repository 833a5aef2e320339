/*
 * Three main-window commands turn the current selection into catalog lifecycle jobs: accepting
 * missing files, removing archive files, and cloning between two archives. Each command does its
 * prompting and confirmation on the UI side first. It then passes a job body to
 * ExecuteArchiveCatalogLifecycleAsync, which receives the job and a cancellation token. The job
 * body re-reads the catalog before acting, and it throws JobPauseRequestedException when an
 * archive has changed or is unavailable. Afterwards it reloads the archive list and completes the
 * job with a localized summary, which the accept command also puts in StatusMessage.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Styling;
using ArchiveWitness.Core.Comparison;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Desktop;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Scanning;
using CatalogStore = ArchiveWitness.Infrastructure.Catalog.SqliteCatalogStore;
using ArchiveWitness.Infrastructure.Jobs;
using System.Buffers.Binary;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Localization;
using ArchiveWitness.App.Presentation;
using ArchiveWitness.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using ArchiveWitness.Infrastructure.Security;
using Filters = ArchiveWitness.Core.Filters;
using Sorting = ArchiveWitness.Core.Sorting;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    #region AF 3
    [RelayCommand(CanExecute = nameof(CanAcceptMissingSelected))]
    private async Task AcceptMissingSelectedAsync()
    {
        string command = ArchiveWitness.App.Text.Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptMissingSavedChecksums;
        string inProgress = ArchiveWitness.App.Text.Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_ExpectedLocationKeptIn_note;
        // The first selected archive's id and whether every archive is selected with an id are
        // captured now, so the reload after the job restores this view. All returns true on an
        // empty Archives list.
        Guid? archiveFilterId = Archives.FirstOrDefault(a => a.IsSelected)?.Id;
        bool scopeTouchesSidecarArchives = true;
        bool preserveAll = Archives.All(a => a.IsSelected && a.Id.HasValue);
        // Only missing rows at their expected location qualify, and only if they are neither
        // already accepted nor under an active recovery. Other selected rows are ignored.
        FileRowViewModel[] selected = SelectedRows
            .Where(r => r.StateKey == "MISSING" && r.IsExpectedLocation
                && !r.Row.AcceptedMissing && !r.Row.HasActiveRecovery).ToArray();
        // With no qualifying rows the command returns without asking. Declining the confirmation
        // also ends it with no job queued.
        if (selected.Length == 0 || !_ui.Confirm(AcceptMissingDecisionButton.Content?.ToString(),
                Text(UiTextKey.ConfirmAcceptMissingOne, UiTextKey.ConfirmAcceptMissingSeveral, selected.Length)))
        {
            return;
        }
        // Distinct keeps a record from being handled twice when it appears in more than one
        // selected row.
        Guid[] candidateIds = selected.Select(row => row.Row.Id).Distinct().ToArray();
        await ExecuteArchiveCatalogLifecycleAsync(command, async (job, token) =>
        {
            long acceptedCount;
            // A store that supports bulk decisions applies all ids in one call and reports
            // progress through the job. Other stores fall back to the per-record loop below.
            if (_catalogStore is IBulkCatalogDecisionStore bulkStore)
            {
                var progress = new Progress<BulkCatalogDecisionProgress>(value =>
                    job.Report(CreateCatalogDecisionProgress(value)));
                BulkCatalogDecisionResult result = await bulkStore.ApplyAcceptedRemovalsAsync(
                    candidateIds,
                    _clock.UtcNow,
                    inProgress,
                    progress,
                    token,
                    job.Id);
                acceptedCount = result.AppliedItems;
            }
            else
            {
                acceptedCount = 0;
                foreach (Guid id in candidateIds)
                {
                    // Each record is re-read inside the job because its state may have changed
                    // since selection. Records no longer missing at their expected location are
                    // skipped and not counted.
                    FileIntegrityRecord? snapshot = await _catalogStore.GetFileAsync(id, token);
                    if (snapshot is not { PresenceState: PresenceState.Missing, IsExpectedLocation: true })
                        continue;
                    var now = _clock.UtcNow;
                    snapshot.AcceptMissing(now, inProgress);
                    await _catalogStore.AcceptMissingAsync(snapshot, now, snapshot.AcceptedMissingNote, token);
                    acceptedCount++;
                }
            }

            // The second argument is empty when exactly one file was accepted and otherwise the
            // S_Text string, so the count and wording agree.
            string message = string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptedRemovalSavedChecksums_message,
                acceptedCount,
                acceptedCount == 1 ? string.Empty : ArchiveWitness.App.Text.Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_S_Text);
            await ReloadArchivesAsync(archiveFilterId, preserveAll, null, false, true);
            job.Complete("COMPLETED", message);
            StatusMessage = message;
        }, null, scopeTouchesSidecarArchives);
    }
    #endregion AF 3
    #region AF 5
    [RelayCommand(CanExecute = nameof(HasSelected))]
    private async Task QueueArchiveRemovalOperationAsync(ArchiveRemovalRequest? request = null)
    {
        string command = ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_RemoveAllFiles;
        // Targets are de-duplicated ids of the removal display rows. Their count is compared with
        // the archive's indexed file count below.
        Guid[] candidateTargets = SelectedRemovalDisplayTargets().Select(row => row.Row.Id).Distinct().ToArray();
        // Whole-archive removal is chosen only when every condition holds. These are: no mixed
        // group selection, no exact filter, and a request that does not opt out (a null request
        // counts as yes). The first selected row's archive must have a concrete root, and all
        // presentation rows must be loaded. The target count must equal the indexed count, and the
        // filter identity must match. Example: 500 indexed files and 500 distinct targets qualify;
        // 499 falls back to folder removal.
        bool complete =
            !IsMixedArchiveRemovalGroupSelection &&
            GetFilterProjection().ExactFilter is null &&
            (request?.CompletePhysicalArchive ?? true) &&
            Archives.FirstOrDefault(item => item.Id == SelectedRows[0].Row.ArchiveId && item.HasConcreteRoot) is { } selectedArchive &&
            FileRows.PresentationCount >= FileRows.LoadedFrozenPresentationCount &&
            candidateTargets.Length == selectedArchive.IndexedFileCount &&
            MatchesArchiveRemovalFilterIdentity(selectedArchive);
        // A folder is needed only for partial removal. A null prompt result means the user
        // cancelled, and the command stops.
        string? folder = complete ? null
            : request?.Folder ?? PromptRemovalFolder(ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_RemoveFiles_Title);
        if (!complete && folder is null)
            return;
        // The raw input prefers the request, then the removal folder text box, then the resolved
        // folder.
        string? folderInput = complete ? null
            : request?.FolderInput ?? RemovalFolderInput.Text ?? folder;
        if (!complete)
        {
            // The typed folder must be relative to the archive root. An empty value, any "..", or
            // a leading "/" is rejected. For example "photos/raw" passes, but "../x" and "/x"
            // fail.
            if (folder is not { Length: > 0 } || folder.Contains("..", StringComparison.Ordinal) || folder.StartsWith("/", StringComparison.Ordinal))
            {
                ShowProblem(command, new InvalidOperationException(ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_TypeTheFolderInsideTheArchiveRoot_exception));
                return;
            }
        }
        // Values supplied in a request replace the interactive prompts. Without a request, the
        // user is asked both questions.
        bool entireFolder = request?.EntireFolder ?? _ui.Confirm(command, ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_RemoveEveryDirectFileInsideThisTypedFolder_Text);
        string mode = request?.Mode
            ?? _ui.Choice(command, ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_UseTheFoldersRecordedTodayChoiceTrash_Text);
        Guid[] affectedArchiveIds = SelectedArchiveIds().Distinct().ToArray();
        // An intent note is built only when the mode matches the delete-forever choice text,
        // compared case-insensitively. Its text depends on whole-archive, entire-folder or
        // filtered scope. Any other mode leaves it null.
        string? originalIntent = mode.Equals(ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_DeleteForeverChoice_Text, StringComparison.OrdinalIgnoreCase)
            ? complete ? ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_PhysicalRemovalWholeArchiveConfirmed_note
            : entireFolder ? ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_PhysicalRemovalEveryDirectFileInside_note + folder
            : RemovalFilterDeleteForeverOriginalIntentNote() : null;
        // When the mode is not delete-forever, the recorded folder input becomes the resolved
        // folder rather than the raw typed text.
        if (!complete && originalIntent is null)
            folderInput = folder;
        // Whole-archive scope survives only in delete-forever mode. Any other mode is treated as a
        // partial removal from here on.
        complete = complete && originalIntent is not null;
        string confirmationTitle = command + (complete ? ": " + ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_WholeArchive : string.Empty);
        if (!_ui.Confirm(confirmationTitle, complete
            ? ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_ModeThisRemovesDatabaseOwnedOldLocations_Text
            : ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveRemovalOperationAsync_ModeTheseSelectedFiles_ArchiveRootFileRemovalFolder_Text))
            return;
        Guid[] affected = affectedArchiveIds;
        // The sidecar-archive flag is set whenever the selection spans zero or several archives,
        // not exactly one.
        bool scopeTouchesSidecarArchives = affected.Length != 1;
        ArchiveRemovalDefinition definition = new(
            SelectedRemovalSourceCatalog(),
            folder,
            entireFolder,
            mode,
            null,
            null,
            complete,
            originalIntent,
            candidateTargets,
            complete ? SelectedRows[0].Row.ArchiveId : null,
            folderInput);
        await ExecuteArchiveCatalogLifecycleAsync(command, async (job, token) =>
        {
            // The archive's id, root path and volume identity are checked again when the job body
            // runs. Any difference pauses the job instead of removing files from a different
            // location.
            IReadOnlyList<ArchiveCatalog> archives = await _catalogStore.GetArchivesAsync(token);
            if (!archives.Any(a => a.Id == definition.Archive.Id
                    && a.RootPath == definition.Archive.RootPath
                    && a.VolumeIdentity == definition.Archive.VolumeIdentity))
                throw new JobPauseRequestedException(ArchiveWitness.App.Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_TheArchiveIdentityOr_Text);
            var probe = await ArchiveRootIdentityProbe.ProbeAsync(definition.Archive, token);
            if (!probe.IsAvailable || !IsWriteEnabledFor(definition.Archive.Id))
                throw new JobPauseRequestedException(ArchiveWitness.App.Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_ReconnectTheReviewedArchive_Text + probe.Message);
            // The catalog store must also implement IArchiveRemovalCheckpointStore, or this cast
            // throws before any removal.
            var executor = new ArchiveRemovalService(_jobStore, (IArchiveRemovalCheckpointStore)_catalogStore, _controlledWrites, _clock);
            var progress = new Progress<ArchiveScanProgress>(job.Report);
            ArchiveRemovalSummary summary;
            try
            {
                // The executor runs on the thread pool. Duplicate states are refreshed only when
                // it finishes without throwing.
                summary = await Task.Run(() => executor.RunAsync(job.Id, definition, job, progress, token), token);
                await _catalogStore.RefreshDuplicateStatesAsync(definition.Archive.Id, token);
            }
            finally
            {
                // The finally block reloads the view even after a failed or cancelled run, unless
                // the application is exiting. A reload error is saved as a job note and does not
                // replace the removal's outcome.
                if (!_applicationExitRequested)
                {
                    try
                    {
                        await ReloadArchivesAsync(definition.Archive.Id, preserveDisconnected: false,
                            null, preserveVisibleSelection: true);
                        await WaitForCatalogPresentationIdleAsync();
                    }
                    catch (Exception exception)
                    {
                        job.RecordNote(ArchiveWitness.App.Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_SavedRemovalResultsCould_Text + exception.Message);
                    }
                }
            }
            string r = await BuildJobResultSummaryAsync(job, string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_RemovedFilesAndEmpty_Text,
                summary.Removed, summary.Directories, summary.Failed), null, token);
            // Any failed item marks the job as completed with errors, while the removed and
            // directory counts still appear in the summary.
            job.Complete(summary.Failed == 0 ? "COMPLETED" : "COMPLETED WITH ERRORS", r);
        }, job => job.RecordNote(string.Format(
            CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Comparison_ArchiveSync.Removal_QueueRemovalOperation_ArchiveRootFolderWhole_Text,
            definition.Archive.RootPath,
            definition.Folder,
            definition.EntireFolder,
            definition.Mode)), scopeTouchesSidecarArchives);
    }
    #endregion AF 5
    #region AF 6
    [RelayCommand(CanExecute = nameof(CanQueueClone))]
    private async Task QueueArchiveCloneOperationAsync(ArchiveCloneRequest? request = null)
    {
        // A null definition means no usable pair of archives is selected, so nothing is prompted.
        ArchiveSyncCopyDefinition? definition = CreateArchiveSyncCopyDefinition();
        if (definition is null)
            return;
        request = await EnrichArchiveCloneRequestAsync(request);
        string? filter = request?.Filter;
        string command = ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveCloneOperation_ArchiveClone;
        Func<Guid, bool> isFilterSpecific = id => !IsWriteEnabledFor(id);
        // The direction and filter prompt can cancel the command. It is given a test that reports,
        // for an archive id, whether writes are disabled.
        if (!await PromptArchiveSyncDirectionAndFilterAsync(command, isFilterSpecific, request))
            return;
        filter = request?.Filter ?? Restrict(SelectedFilterInput().Text);
        // The definition is rebuilt because the prompt may have changed direction or selection.
        // The earlier one is kept if the rebuild returns null.
        definition = CreateArchiveSyncCopyDefinition() ?? definition;
        if (!_ui.Confirm(command, Text(
                UiTextKey.ConfirmCloneArchive,
                definition.ShortExternalLabel)))
            return;
        await ExecuteArchiveCatalogLifecycleAsync(command, async (job, token) =>
        {
            // Both archives must be available for commands when the job runs. Otherwise the job
            // pauses.
            foreach (Guid id in new[] { definition.Left.Id, definition.Right.Id })
            {
                if (!IsCatalogAvailableForCommands(id))
                    throw new JobPauseRequestedException(ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveCloneOperation_ResumeTheSavedSourceAnd_Text);
            }
            ArchiveCloneSummary total = new();
            ArchiveCatalog[] currentArchives = (await _catalogStore.GetArchivesAsync(token))
                .Where(archive => archive.Id == definition.Left.Id || archive.Id == definition.Right.Id).ToArray();
            // Fewer than two matching catalog entries means one of the saved archives is gone from
            // the store, so the job pauses.
            if (currentArchives.Length != 2)
                throw new JobPauseRequestedException(ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveCloneOperation_TheSavedSourceHasBeen_Text);
            // The destination is the preferred archive if present, otherwise the first one that is
            // not marked unavailable. When none is found, Guid.Empty is passed to the write check.
            var probe = await ArchiveRootIdentityProbe.ProbeAsync(definition.Left, token);
            ArchiveCatalog? destination = currentArchives.FirstOrDefault(
                archive => archive.Id == definition.PreferredDestinationId)
                ?? currentArchives.FirstOrDefault(
                    archive => archive.Id != definition.UnavailableArchive?.Id);
            if (!probe.IsAvailable || !IsWriteEnabledFor(destination?.Id ?? Guid.Empty))
                throw new JobPauseRequestedException(ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveCloneOperation_ReconnectTheReviewedDestination_Text + probe.Message);
            switch (definition.Availability)
            {
                case ArchiveSyncCopyArchiveAvailability.LeftOnly:
                    // currentArchives keeps the store's order, not Left/Right order, so the archive
                    // is selected by its id.
                    await CloneIntoArchiveInnerAsync(total, currentArchives.First(archive => archive.Id == definition.Left.Id), job, token, filter);
                    break;
                case ArchiveSyncCopyArchiveAvailability.RightOnly:
                    await CloneIntoArchiveInnerAsync(total, currentArchives.First(archive => archive.Id == definition.Right.Id), job, token, filter);
                    break;
                case ArchiveSyncCopyArchiveAvailability.BothPreViewed:
                    // For two-way cloning both archives are passed in the store's order. Both
                    // calls add their counts into the same total.
                    await CloneIntoArchiveInnerAsync(total, currentArchives[0], job, token, filter);
                    await CloneIntoArchiveInnerAsync(total, currentArchives[1], job, token, filter);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            string r = await BuildJobResultSummaryAsync(job, string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.Main_JobOperations.QueueArchiveCloneOperation_ClonedFilesAndEmptyFolders_Text,
                total.Clone.Processed,
                total.Clone.Directories,
                total.Clone.Failed));
            // Two-way runs take their final status from the failure count. One-sided runs take it
            // from total.Changed, so any nonzero change count is reported as completed with
            // errors.
            var state = definition.Availability switch
            {
                ArchiveSyncCopyArchiveAvailability.BothPreViewed =>
                    total.Clone.Failed == 0 ? ArchiveJobStatus.Completed : ArchiveJobStatus.CompletedWithErrors,
                ArchiveSyncCopyArchiveAvailability.LeftOnly or ArchiveSyncCopyArchiveAvailability.RightOnly =>
                    total.Changed == 0 ? ArchiveJobStatus.Completed : ArchiveJobStatus.CompletedWithErrors,
                _ => throw new ArgumentOutOfRangeException()
            };
            job.Complete(state, r);
        }, definition.Preclaim);
    }
    #endregion AF 6
}
