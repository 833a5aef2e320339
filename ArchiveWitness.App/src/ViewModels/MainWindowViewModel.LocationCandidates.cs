/*
 * Two commands let the user settle a pending relocation finding. One accepts a candidate as the
 * new path of its expected file; the other rejects it so both stay separate records. Each command
 * checks the selection, loads fresh records from the catalog store and asks for confirmation. It
 * then queues an operation whose delegate re-reads the records by id, checks they are still
 * pending, applies the decision, refreshes duplicate states for the archive, reloads archives and
 * completes the job. Two properties expose the checksum-save button state and label from
 * SelectionSnapshot.CreateCount.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
    : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// If the row cannot review a move, has no related expected file or the finding cannot be
    /// resolved, the command returns silently without any dialog.
    /// </summary>
    [RelayCommand]
    private async Task AcceptLocationCandidateAsync()
    {
        var selected = SelectedFile;
        if (selected?.CanReviewMove != true || selected.Record.RelatedExpectedFileId is null || !CanResolveSelectedLocationFinding)
        {
            return;
        }
        // The row's data is not trusted. The candidate is re-read from the store, and
        // RelatedExpectedFileId is checked again on that fresh record, so a missing record or a
        // cleared link throws instead of acting on stale state.
        var candidate = await _catalogStore.GetFileAsync(selected.Id)
            ?? throw new InvalidOperationException(Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_TheSelectedLocationCandidate_Text);
        if (candidate.RelatedExpectedFileId is not { } expectedId)
        {
            throw new InvalidOperationException(Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_TheCandidateNoLonger_Text);
        }
        var expected = await _catalogStore.GetFileAsync(expectedId)
            ?? throw new InvalidOperationException(Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_TheExpectedFileIs_Text);
        // The dialog title has three cases: rename only, move only, or anything else, which gets
        // the move-and-rename text.
        var action = selected.IsRenameOnly
            ? Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_AcceptExpectedFilenameChange_Text
            : selected.IsMoveOnly
                ? Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_AcceptExpectedLocationChange_Text
                : Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_AcceptExpectedMoveAnd_Text;
        // The warning is added only when the candidate's VerificationRequirement is not Current.
        // Otherwise an empty string fills that slot in the formatted body.
        var trustWarning = candidate.VerificationRequirement == VerificationRequirement.Current
            ? string.Empty
            : Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_WarningThisMatchUses_Text;
        // Declining the dialog returns before anything is queued, so the catalog is left
        // unchanged.
        if (!await _interaction.ConfirmAsync(
                action,
                new UserDialogContent(
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_ChangeTheSavedLocation_Text,
                        expected.RelativePath,
                        candidate.RelativePath,
                        trustWarning),
                    Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_ArchiveWitnessKeepsThe_Text),
                selected.LocationReviewAction,
                Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_Cancel_Text))
        {
            return;
        }
        // The queued delegate works from these ids and re-reads both records when it runs, rather
        // than using the objects loaded before the dialog.
        var candidateId = candidate.Id;
        var expectedId_ = expected.Id;
        var archiveId = expected.ArchiveId;
        // The operation label repeats the three-way rename/move/both choice. The claims passed at
        // the end cover both the candidate and the expected file with UpdateMetadata.
        QueueOperation(
            selected.IsRenameOnly
                ? Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_AcceptExpectedFilenameChange_Text_Variant2
                : selected.IsMoveOnly
                    ? Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_AcceptExpectedLocationChange_Text_Variant2
                    : Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_AcceptExpectedMoveAnd_Text_Variant2,
            [archiveId],
            OperationFacts.Inventory | OperationFacts.None | OperationFacts.Inventory,
            OperationFacts.Inventory | OperationFacts.None | OperationFacts.Inventory,
            Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_RecheckingTheReviewedMove_Text,
            async (job, token) =>
            {
                // The records could change between confirmation and execution. So the job throws
                // unless the candidate still points at this source and is still in the Pending
                // review state.
                var currentCandidate = await _catalogStore.GetFileAsync(candidateId, token)
                    ?? throw new InvalidOperationException(Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_TheSelectedLocationCandidate_Text);
                var source = await _catalogStore.GetFileAsync(expectedId_, token)
                    ?? throw new InvalidOperationException(Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_TheExpectedSourceNo_Text);
                if (currentCandidate.RelatedExpectedFileId != source.Id
                    || currentCandidate.RelocationReviewState is not (RelocationReviewState.Pending or RelocationReviewState.Pending))
                {
                    throw new InvalidOperationException(Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_TheMoveOrRename_Text);
                }
                // Duplicate states are refreshed for the whole archive after the accept, so they
                // are computed against the newly accepted path.
                await _catalogStore.AcceptRelocationCandidateAsync(source, currentCandidate, _clock.UtcNow, token);
                await _catalogStore.RefreshDuplicateStatesAsync(archiveId, token);
                // The result text has only two cases: rename-only, or the location text for both
                // move cases. It reads `selected` as captured when the command ran, not the
                // re-read record.
                var result = selected.IsRenameOnly
                    ? Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_ExpectedFilenameChangedThe_Text
                    : Main_LocationActions.LocationDecisions_AcceptLocationCandidateAsync_ExpectedLocationChangedThe_Text;
                // The job store is optional. When it is null, no per-file result is saved, but the
                // job still completes. One Completed row is stored, keyed by the expected id in
                // "D" format, with the candidate's path.
                if (_jobStore is not null)
                {
                    await _jobStore.SaveJobResultsAsync(
                        job.Id,
                        [
                            new JobFileResult(
                                JobResultCategory.Completed,
                                expectedId_.ToString("D"),
                                archiveId,
                                expectedId_,
                                currentCandidate.RelativePath,
                                result)
                        ],
                        token);
                }
                // The archive is reloaded before the job is completed and the status message is
                // set.
                await ReloadArchivesAsync(archiveId, false, expectedId_);
                job.Complete("COMPLETED", result);
                StatusMessage = result;
            },
            claimDefinitions: CreateFileClaimDefinitions([candidate, expected], ResourceEffect.UpdateMetadata));
    }

    /// <summary>
    /// This guard omits the expected-id check that the accept command has, so a candidate with no
    /// related expected file can still be rejected.
    /// </summary>
    [RelayCommand]
    private async Task RejectMoveSafelyAsync()
    {
        if (SelectedFile?.CanReviewMove != true || !CanResolveSelectedLocationFinding)
        {
            return;
        }
        var candidate = await _catalogStore.GetFileAsync(SelectedFile.Id)
            ?? throw new InvalidOperationException(Main_Archives.UserFeedback_RejectMoveSafelyAsync_TheSelectedFileIs_Text);
        // The expected record is loaded only when a link exists. It may be null, and it is used
        // only to widen the claims.
        var relatedExpected = candidate.RelatedExpectedFileId is { } expectedId
            ? await _catalogStore.GetFileAsync(expectedId)
            : null;
        // When PreviousRelativePath is null, the dialog shows a localized placeholder in place of
        // the old path.
        var oldPath = candidate.PreviousRelativePath ?? Main_Archives.UserFeedback_RejectMoveSafelyAsync_TheOriginalExpectedPath_Text;
        var newPath = candidate.RelativePath;
        if (!await _interaction.ConfirmAsync(
                Main_Archives.UserFeedback_RejectMoveSafelyAsync_TreatThisAsA_Text,
                new UserDialogContent(
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Main_Archives.UserFeedback_RejectMoveSafelyAsync_KeepTheseAsTwo_Text,
                        oldPath,
                        newPath),
                    Main_Archives.UserFeedback_RejectMoveSafelyAsync_ArchiveWitnessKeepsThe_Text),
                Main_Archives.UserFeedback_RejectMoveSafelyAsync_TreatAsSeparate_Text,
                Main_Archives.UserFeedback_RejectMoveSafelyAsync_Cancel_Text))
        {
            return;
        }

        var candidateId = candidate.Id;
        var archiveId = candidate.ArchiveId;
        // The label uses only the file name. For example, a candidate at "docs/a/report.pdf" is
        // shown as "report.pdf".
        QueueOperation(
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Main_Archives.UserFeedback_RejectMoveSafelyAsync_TreatLocationAsSeparate_Text,
                Path.GetFileName(candidate.RelativePath)),
            [archiveId],
            OperationFacts.Inventory | OperationFacts.None | OperationFacts.Inventory,
            OperationFacts.None | OperationFacts.Inventory,
            Main_Archives.UserFeedback_RejectMoveSafelyAsync_RecheckingTheReviewedLocation_Text,
            async (job, token) =>
            {
                // Unlike the accept job, this only requires the candidate to still be Pending. It
                // does not check that any expected link still matches.
                var current = await _catalogStore.GetFileAsync(candidateId, token)
                    ?? throw new InvalidOperationException(Main_Archives.UserFeedback_RejectMoveSafelyAsync_TheSelectedFileIs_Text);
                if (current.RelocationReviewState is not (RelocationReviewState.Pending or RelocationReviewState.Pending))
                {
                    throw new InvalidOperationException(Main_Archives.UserFeedback_RejectMoveSafelyAsync_TheMoveOrRename_Text);
                }
                // The reject is applied first, then duplicate states are refreshed for the
                // archive, as in the accept path.
                await _catalogStore.RejectRelocationCandidateAsync(current, _clock.UtcNow, token);
                await _catalogStore.RefreshDuplicateStatesAsync(archiveId, token);
                var message = Main_Archives.UserFeedback_RejectMoveSafelyAsync_TheOriginalIsNow_message;
                // Reloading passes the candidate's id, where the accept path passes the expected
                // file's id.
                await ReloadArchivesAsync(archiveId, false, candidateId);
                job.Complete("COMPLETED", message);
                StatusMessage = message;
            },
            claimDefinitions: CreateFileClaimDefinitions(
                relatedExpected is null ? new[] { candidate } : new[] { candidate, relatedExpected },
                ResourceEffect.UpdateMetadata));
    }

    /// <summary>
    /// This is true only when content actions are allowed and the selection snapshot counts at
    /// least one item to create.
    /// </summary>
    public bool CanSaveSelectedChecksums => CanRunSelectedContentAction && SelectionSnapshot.CreateCount > 0;

    /// <summary>
    /// The label comes from TablePresentation.ActionLabel, which receives the base text together
    /// with the same CreateCount used by CanSaveSelectedChecksums.
    /// </summary>
    public string SaveSelectedChecksumsButtonText => TablePresentation.ActionLabel(Main_FileChecks.SelectedChecksumSaving_SaveSelectedChecksumsButtonText_SaveChecksums_Text, SelectionSnapshot.CreateCount);
}
