/*
 * Works out the selection-dependent state of the main window's file inspector: counts, enable
 * flags, tooltips and button labels for the actions on the selected files. RefreshSelectionContext
 * first calls RebuildSelectionSnapshot and then raises change notifications, so bound views
 * re-read the properties against fresh data. The rebuild runs in one of two modes. In all-matching
 * mode it copies counts from a precomputed summary and empties every per-row list. Otherwise it
 * walks each selected row once, classifying it into counters and action lists. The "Can…Now"
 * properties and tooltips combine these counts with GetActionAvailability on the matching row
 * list; the file also resolves a media digest binding and describes media read arrangements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Returns null unless three things hold: the catalog store implements IFileDigestStore, the
    /// record has a current digest, and its verification requirement is Current. Otherwise it loads
    /// the record's digest observations and keeps those that agree with the record. From these it
    /// picks the one with the latest ObservedAtUtc. Example: matching observations at 09:00 and
    /// 10:00 yield the 10:00 one. If nothing matches, the result is also null.
    /// </summary>
    private async Task<MediaSourceDigestBinding?> GetCurrentMediaSourceDigestAsync(
        FileIntegrityRecord record,
        CancellationToken cancellationToken)
    {
        // The type pattern both tests the store's capability and binds digestStore for the query
        // below, so a store without digest support just yields no binding.
        if (_catalogStore is not IFileDigestStore digestStore ||
            record.CurrentDigest is null ||
            record.VerificationRequirement != VerificationRequirement.Current)
        {
            return null;
        }

        // An observation must be current and agree on algorithm, digest, size and last write time,
        // so one with a matching digest but a different size or timestamp is rejected. Digest text
        // is compared ignoring letter case.
        FileDigestObservation? observation = (await digestStore.GetFileDigestObservationsAsync(record.Id, cancellationToken))
            .Where(candidate =>
                candidate.IsCurrent &&
                candidate.Algorithm == record.CurrentDigest.Algorithm &&
                string.Equals(candidate.Digest, record.CurrentDigest.Value, StringComparison.OrdinalIgnoreCase) &&
                candidate.FileSize == record.Size &&
                candidate.LastWriteTimeUtc == record.LastWriteTimeUtc)
            .OrderByDescending(candidate => candidate.ObservedAtUtc)
            .FirstOrDefault();
        return observation is null
            ? null
            : new MediaSourceDigestBinding(
                observation.Id,
                observation.Algorithm,
                observation.Digest,
                observation.FileSize,
                observation.LastWriteTimeUtc);
    }

    /// <summary>
    /// Any value other than the two named cases, including an undefined value cast to the enum,
    /// falls to the separate-file-pass description.
    /// </summary>
    private static string DescribeMediaReadArrangement(MediaReadArrangement arrangement) => arrangement switch
    {
        MediaReadArrangement.SharedWithStoredByteHash =>
            Text.Main_FileChecks.ArchiveLifecycle_DescribeMediaReadArrangement_SharedWithStoredByte_Text,
        MediaReadArrangement.InheritedByArchiveSync =>
            Text.Main_FileChecks.ArchiveLifecycle_DescribeMediaReadArrangement_InheritedByArchiveSync_Text,
        _ => Text.Main_FileChecks.ArchiveLifecycle_DescribeMediaReadArrangement_SeparateFilePass_Text
    };

    /// <summary>
    /// Incremented at the start of every RebuildSelectionSnapshot call in either mode, so it counts
    /// rebuilds, not selection changes. It is readable within the assembly but set only here.
    /// </summary>
    internal int SelectionSnapshotBuildCount
    {
        get;
        private set;
    }

    /// <summary>
    /// Holds the snapshot from the last rebuild; every count below reads it and stays at that value
    /// until RebuildSelectionSnapshot runs again.
    /// </summary>
    private FileSelectionSnapshot SelectionSnapshot => _selectionSnapshot;
    public bool HasFileSelection => SelectedFileCount > 0;
    public bool HasNoFileSelection => SelectedFileCount == 0;
    /// <summary>
    /// In all-matching mode this is false even when the count is 1, and HasMultipleFileSelection is
    /// true even for a count of 0 or 1.
    /// </summary>
    public bool HasSingleFileSelection => !HasAllMatchingSelection && SelectedFileCount == 1;
    public bool HasMultipleFileSelection => HasAllMatchingSelection || SelectedFileCount > 1;
    /// <summary>
    /// The N0 format adds group separators and no decimals for the current culture, so 12345 shows
    /// as "12,345" under English (US) settings.
    /// </summary>
    public string SelectionRailCountText => $"{SelectedFileCount:N0}";

    /// <summary>
    /// Only a count of exactly 1 takes the singular noun; zero uses the plural.
    /// </summary>
    public string SelectionRailFileNoun => SelectedFileCount == 1
        ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionRailFileNoun_File_Text
        : ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionRailFileNoun_Files_Text;

    /// <summary>
    /// The all-matching format takes only the count. The other format also takes a singular or
    /// plural noun, chosen by whether the count is exactly 1.
    /// </summary>
    public string SelectionRailTooltip => HasAllMatchingSelection
        ? string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionRailTooltip_MatchingFilesSelected_Text,
            SelectedFileCount)
        : string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionRailTooltip_Selected_Text,
            SelectedFileCount,
            SelectedFileCount == 1
                ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionRailTooltip_ShownFile_Text
                : ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionRailTooltip_ShownFiles_Text);

    /// <summary>
    /// These counts come from the summary in all-matching mode and from the row walk otherwise, so
    /// they always reflect the last rebuild.
    /// </summary>
    public int SelectedPresentFileCount => SelectionSnapshot.PresentCount;
    public int SelectedMissingFileCount => SelectionSnapshot.MissingCount;
    public int SelectedReferencedFileCount => SelectionSnapshot.ReferencedCount;
    public int SelectedExpectedWithoutReferenceCount => SelectionSnapshot.ExpectedWithoutReferenceCount;
    public int SelectedUnexpectedFileCount => SelectionSnapshot.UnexpectedCount;
    public int SelectedUnhashedUnexpectedCount => SelectionSnapshot.UnhashedUnexpectedCount;
    public int SelectedAcceptableObservedCount => SelectionSnapshot.AcceptableObservedCount;
    public int SelectedObservedChecksumAcceptanceCount => SelectionSnapshot.ObservedChecksumAcceptanceCount;
    public int SelectedDuplicateGroupCount => SelectionSnapshot.DuplicateGroupCount;
    /// <summary>
    /// Both media and content actions also require the licensed state, so with licensing off they
    /// are disabled whatever the selection holds.
    /// </summary>
    public bool CanRunSelectedContentAction => IsLicensedForNormalOperations && SelectionSnapshot.CanRunContentAction;
    public bool CanValidateSelectedMediaAction =>
        IsLicensedForNormalOperations && SelectionSnapshot.MediaEligibleCount > 0;
    /// <summary>
    /// Deletions and observed-location acceptance only need a positive count here. Their "Now"
    /// variants add the availability check.
    /// </summary>
    public bool CanAcceptSelectedDeletions => SelectedMissingFileCount > 0;
    /// <summary>
    /// Excluded in all-matching mode because the rebuild empties the group list there, even when
    /// the summary reports a positive DuplicateGroupCount.
    /// </summary>
    public bool CanAcceptSelectedDuplicateGroups => !HasAllMatchingSelection && SelectedDuplicateGroupCount > 0;
    public bool CanAcceptObservedLocations => SelectedAcceptableObservedCount > 0;
    public bool CanAcceptObservedLocationsAndChecksums => SelectedObservedChecksumAcceptanceCount > 0;

    /// <summary>
    /// The same text is shown whether the action is blocked by licensing or by having no eligible
    /// file, because only CanRunSelectedContentAction is tested.
    /// </summary>
    public string SelectedContentActionTooltip => !CanRunSelectedContentAction
        ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectedContentActionTooltip_NoSelectedFileIs_Text
        : ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectedContentActionTooltip_ReadTheSelectedFiles_Text;

    /// <summary>
    /// The count test comes first and short-circuits, so GetActionAvailability runs only when some
    /// acceptable row exists. It receives the row list from the last rebuild, the resource effects
    /// the action touches, two text entries and two flags, and only IsAllowed is used.
    /// </summary>
    public bool CanAcceptObservedLocationsNow =>
        CanAcceptObservedLocations &&
        GetActionAvailability(
            _selectedAcceptableObservedFiles,
            ResourceEffect.UpdateMetadata | ResourceEffect.None | ResourceEffect.None | ResourceEffect.None,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptObservedLocationsNow_AcceptingObservedLocations_Text,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptObservedLocationsNow_ChecksumDuplicateOrLocation_Text,
            true,
            true)
            .IsAllowed;

    /// <summary>
    /// When acceptance is not allowed, availability is queried again for its Explanation. If that
    /// is null, for example with nothing to act on, the fallback text saying no observed location
    /// is selected is shown.
    /// </summary>
    public string AcceptObservedLocationsTooltip =>
        CanAcceptObservedLocationsNow
            ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsTooltip_AddTheSelectedPaths_Text
            : GetActionAvailability(
                _selectedAcceptableObservedFiles,
                ResourceEffect.UpdateMetadata | ResourceEffect.None | ResourceEffect.None | ResourceEffect.None,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsTooltip_AcceptingObservedLocations_Text,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsTooltip_ChecksumDuplicateOrLocation_Text,
                true,
                true)
                .Explanation ??
              ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsTooltip_NoSelectedObservedLocation_Text;

    /// <summary>
    /// Same gate as CanAcceptObservedLocationsNow, but over the rows whose location and checksum
    /// can both be accepted.
    /// </summary>
    public bool CanAcceptObservedLocationsAndChecksumsNow =>
        CanAcceptObservedLocationsAndChecksums &&
        GetActionAvailability(
            _selectedObservedChecksumFiles,
            ResourceEffect.UpdateMetadata | ResourceEffect.None | ResourceEffect.None | ResourceEffect.None,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptObservedLocationsAndChecksumsNow_AcceptingLocationsAndSaving_Text,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptObservedLocationsAndChecksumsNow_ChecksumDuplicateOrLocation_Text,
            true,
            true)
            .IsAllowed;

    /// <summary>
    /// Falls back to the no-checked-unique-unexpected text when availability gives no explanation.
    /// </summary>
    public string AcceptObservedLocationsAndChecksumsTooltip =>
        CanAcceptObservedLocationsAndChecksumsNow
            ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAndChecksumsTooltip_AcceptTheSelectedPaths_Text
            : GetActionAvailability(
                _selectedObservedChecksumFiles,
                ResourceEffect.UpdateMetadata | ResourceEffect.None | ResourceEffect.None | ResourceEffect.None,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAndChecksumsTooltip_AcceptingLocationsAndSaving_Text,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAndChecksumsTooltip_ChecksumDuplicateOrLocation_Text,
                true,
                true)
                .Explanation ??
              ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedLocationsAndChecksumsTooltip_NoCheckedUniqueUnexpected_Text;

    /// <summary>
    /// Unlike the other acceptances, this one declares a location update as well as a metadata
    /// update, and passes false as its first flag.
    /// </summary>
    public bool CanAcceptSelectedDeletionsNow =>
        CanAcceptSelectedDeletions &&
        GetActionAvailability(
            _selectedMissingFiles,
            ResourceEffect.UpdateMetadata | ResourceEffect.UpdateLocation | ResourceEffect.None |
            ResourceEffect.None | ResourceEffect.None,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptSelectedDeletionsNow_AcceptingRemovals_Text,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptSelectedDeletionsNow_MissingFileInventory_Text,
            false,
            true)
            .IsAllowed;

    /// <summary>
    /// Same effects and flags as CanAcceptSelectedDeletionsNow. It falls back to the
    /// no-missing-expected text when there is no explanation.
    /// </summary>
    public string AcceptSelectedDeletionsTooltip =>
        CanAcceptSelectedDeletionsNow
            ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDeletionsTooltip_AcceptTheSelectedFiles_Text
            : GetActionAvailability(
                _selectedMissingFiles,
                ResourceEffect.UpdateMetadata | ResourceEffect.UpdateLocation | ResourceEffect.None |
                ResourceEffect.None | ResourceEffect.None,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDeletionsTooltip_AcceptingRemovals_Text,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDeletionsTooltip_MissingFileInventory_Text,
                false,
                true)
                .Explanation ??
              ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDeletionsTooltip_NoSelectedMissingExpected_Text;

    /// <summary>
    /// Checks availability against the rows that can authorize a duplicate, declaring an update to
    /// duplicate relationships.
    /// </summary>
    public bool CanAcceptSelectedDuplicateGroupsNow =>
        CanAcceptSelectedDuplicateGroups &&
        GetActionAvailability(
            _selectedAuthorizableDuplicateFiles,
            ResourceEffect.UpdateMetadata | ResourceEffect.UpdateDuplicateRelationships | ResourceEffect.None |
            ResourceEffect.None | ResourceEffect.None,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptSelectedDuplicateGroupsNow_AcceptingDuplicateGroups_Text,
            ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_CanAcceptSelectedDuplicateGroupsNow_ChecksumAndDuplicateInformation_Text,
            true,
            true)
            .IsAllowed;

    /// <summary>
    /// Falls back to the no-duplicate-group text when there is no explanation, which includes
    /// all-matching mode where the row list is empty.
    /// </summary>
    public string AcceptSelectedDuplicateGroupsTooltip =>
        CanAcceptSelectedDuplicateGroupsNow
            ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsTooltip_AcceptTheSelectedArchive_Text
            : GetActionAvailability(
                _selectedAuthorizableDuplicateFiles,
                ResourceEffect.UpdateMetadata | ResourceEffect.UpdateDuplicateRelationships | ResourceEffect.None |
                ResourceEffect.None | ResourceEffect.None,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsTooltip_AcceptingDuplicateGroups_Text,
                ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsTooltip_ChecksumAndDuplicateInformation_Text,
                true,
                true)
                .Explanation ??
              ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptSelectedDuplicateGroupsTooltip_NoSelectedDuplicateGroup_Text;

    /// <summary>
    /// Empty selection gives the prompt text. Otherwise each non-zero category adds a part, in
    /// fixed order: expected without saved checksum, unexpected, with saved checksum, missing,
    /// duplicate groups.
    /// </summary>
    public string SelectionSummaryText
    {
        get
        {
            if (HasNoFileSelection)
            {
                return ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionSummaryText_SelectOneFileTo_Text;
            }

            // Example: 3 unexpected and 2 missing files give " • <3 unexpected> • <2 missing>".
            // The result always begins with the separator when any part exists.
            var parts = new List<string>();
            if (SelectedExpectedWithoutReferenceCount > 0)
            {
                parts.Add(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionSummaryText_ExpectedWithoutSavedChecksums_Text,
                    SelectedExpectedWithoutReferenceCount));
            }
            if (SelectedUnexpectedFileCount > 0)
            {
                parts.Add(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionSummaryText_Unexpected_Text,
                    SelectedUnexpectedFileCount));
            }
            if (SelectedReferencedFileCount > 0)
            {
                parts.Add(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionSummaryText_WithSavedChecksums_Text,
                    SelectedReferencedFileCount));
            }
            if (SelectedMissingFileCount > 0)
            {
                parts.Add(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionSummaryText_Missing_Text,
                    SelectedMissingFileCount));
            }
            if (SelectedDuplicateGroupCount > 0)
            {
                parts.Add(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_SelectionSummaryText_DuplicateGroups_Text,
                    SelectedDuplicateGroupCount));
            }

            // If every category is zero, for instance when all selected rows are present but
            // neither expected nor observed-only, the generic selection status is used instead.
            return parts.Count > 0
                ? " • " + string.Join(" • ", parts)
                : TablePresentation.SelectionStatus(
                    SelectedFileCount,
                    _allMatchingSelectionCount,
                    HasAllMatchingSelection);
        }
    }

    /// <summary>
    /// The singular label is used only when exactly one group is selected; the count is passed to
    /// ActionLabel either way.
    /// </summary>
    public string AcceptDuplicateGroupsButtonText => TablePresentation.ActionLabel(
        SelectedDuplicateGroupCount == 1
            ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptDuplicateGroupsButtonText_AcceptDuplicateGroup_Text
            : ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptDuplicateGroupsButtonText_AcceptDuplicateGroups_Text,
        SelectedDuplicateGroupCount);

    public string AcceptObservedButtonText => TablePresentation.ActionLabel(
        SelectedAcceptableObservedCount == 1
            ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedButtonText_AcceptLocation_Text
            : ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedButtonText_AcceptLocations_Text,
        SelectedAcceptableObservedCount);
    public string AcceptObservedAndSaveChecksumButtonText => TablePresentation.ActionLabel(
        SelectedObservedChecksumAcceptanceCount == 1
            ? ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedAndSaveChecksumButtonText_AcceptLocationAndSave_Text
            : ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptObservedAndSaveChecksumButtonText_AcceptLocationsAndSave_Text,
        SelectedObservedChecksumAcceptanceCount);

    public string AcceptDeletionsButtonText => TablePresentation.ActionLabel(
        ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptDeletionsButtonText_AcceptSelectedFilesAs_Text,
        SelectedMissingFileCount);

    /// <summary>
    /// Counts the focused row, not the selection: 1 when SelectedFile exists and has a current
    /// digest, otherwise 0, including when SelectedFile is null.
    /// </summary>
    public string ReviewDuplicatesButtonText => TablePresentation.ActionLabel(
        ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_ReviewDuplicatesButtonText_ReviewDuplicateGroup_Text,
        SelectedFile?.Record.CurrentDigest is null ? 0 : 1);
    /// <summary>
    /// Both duplicate-copy labels count lists built in row mode, so they show 0 in all-matching
    /// mode.
    /// </summary>
    public string AcceptDuplicateCopiesButtonText => TablePresentation.ActionLabel(
        ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_AcceptDuplicateCopiesButtonText_AcceptSelectedDuplicateCopies_Text,
        _selectedUnresolvedDuplicateFiles.Count);
    public string RemoveDuplicateCopiesButtonText => TablePresentation.ActionLabel(
        ArchiveWitness.App.Text.Main_FileInspector.SelectionContext_RemoveDuplicateCopiesButtonText_RemoveSelectedDuplicateCopies_Text,
        _selectedPhysicalDuplicateFiles.Count);

    /// <summary>
    /// The rebuild must run first because every notified property reads the snapshot or the row
    /// lists. A new selection-dependent property must be added to this list, or bound views keep
    /// showing its old value. The restore inspector context is refreshed last, after all selection
    /// state is current.
    /// </summary>
    public void RefreshSelectionContext()
    {
        RebuildSelectionSnapshot();
        OnPropertyChanged(nameof(SelectedFileCount));
        OnPropertyChanged(nameof(SelectedApprovableCount));
        OnPropertyChanged(nameof(CanApproveSelection));
        OnPropertyChanged(nameof(ApprovalButtonText));
        OnPropertyChanged(nameof(MediaButtonText));
        OnPropertyChanged(nameof(HasFileSelection));
        OnPropertyChanged(nameof(HasNoFileSelection));
        OnPropertyChanged(nameof(HasSingleFileSelection));
        OnPropertyChanged(nameof(HasMultipleFileSelection));
        OnPropertyChanged(nameof(SelectionRailCountText));
        OnPropertyChanged(nameof(SelectionRailFileNoun));
        OnPropertyChanged(nameof(SelectionRailTooltip));
        OnPropertyChanged(nameof(SelectedPresentFileCount));
        OnPropertyChanged(nameof(SelectedMissingFileCount));
        OnPropertyChanged(nameof(SelectedReferencedFileCount));
        OnPropertyChanged(nameof(SelectedExpectedWithoutReferenceCount));
        OnPropertyChanged(nameof(SelectedUnexpectedFileCount));
        OnPropertyChanged(nameof(SelectedUnhashedUnexpectedCount));
        OnPropertyChanged(nameof(SelectedAcceptableObservedCount));
        OnPropertyChanged(nameof(SelectedObservedChecksumAcceptanceCount));
        OnPropertyChanged(nameof(SelectedDuplicateGroupCount));
        OnPropertyChanged(nameof(CanRunSelectedContentAction));
        OnPropertyChanged(nameof(CanValidateSelectedMediaAction));
        OnPropertyChanged(nameof(CanAcceptSelectedDeletions));
        OnPropertyChanged(nameof(CanAcceptSelectedDuplicateGroups));
        OnPropertyChanged(nameof(CanAcceptObservedLocations));
        OnPropertyChanged(nameof(CanAcceptObservedLocationsAndChecksums));
        OnPropertyChanged(nameof(CanSaveSelectedChecksums));
        OnPropertyChanged(nameof(SaveSelectedChecksumsButtonText));
        OnPropertyChanged(nameof(CheckSelectedFilesButtonText));
        OnPropertyChanged(nameof(SelectedContentActionTooltip));
        OnPropertyChanged(nameof(CanAcceptObservedLocationsNow));
        OnPropertyChanged(nameof(AcceptObservedLocationsTooltip));
        OnPropertyChanged(nameof(CanAcceptObservedLocationsAndChecksumsNow));
        OnPropertyChanged(nameof(AcceptObservedLocationsAndChecksumsTooltip));
        OnPropertyChanged(nameof(CanAcceptSelectedDeletionsNow));
        OnPropertyChanged(nameof(AcceptSelectedDeletionsTooltip));
        OnPropertyChanged(nameof(CanAcceptSelectedDuplicateGroupsNow));
        OnPropertyChanged(nameof(AcceptSelectedDuplicateGroupsTooltip));
        OnPropertyChanged(nameof(SelectionSummaryText));
        OnPropertyChanged(nameof(AcceptDuplicateGroupsButtonText));
        OnPropertyChanged(nameof(AcceptObservedButtonText));
        OnPropertyChanged(nameof(AcceptObservedAndSaveChecksumButtonText));
        OnPropertyChanged(nameof(AcceptDeletionsButtonText));
        OnPropertyChanged(nameof(ReviewDuplicatesButtonText));
        OnPropertyChanged(nameof(AcceptDuplicateCopiesButtonText));
        OnPropertyChanged(nameof(RemoveDuplicateCopiesButtonText));
        OnPropertyChanged(nameof(CanApproveSelectionNow));
        OnPropertyChanged(nameof(ApproveSelectionTooltip));
        RefreshRestoreInspectorContext();
    }

    /// <summary>
    /// Replaces every selection list and the snapshot together, so the counts and lists read by the
    /// properties always come from the same pass.
    /// </summary>
    private void RebuildSelectionSnapshot()
    {
        SelectionSnapshotBuildCount++;
        // In all-matching mode the rows are not enumerated. Every per-row list becomes empty, so
        // actions that iterate them have nothing to act on, while the counts are copied from the
        // summary.
        if (_allMatchingSelectionSummary is { } allMatchingSummary)
        {
            _selectedDuplicateGroups = Array.Empty<SelectedDuplicateGroup>();
            _selectedApprovableFiles = Array.Empty<FileRowViewModel>();
            _selectedAcceptableObservedFiles = Array.Empty<FileRowViewModel>();
            _selectedObservedChecksumFiles = Array.Empty<FileRowViewModel>();
            _selectedMissingFiles = Array.Empty<FileRowViewModel>();
            _selectedAuthorizableDuplicateFiles = Array.Empty<FileRowViewModel>();
            _selectedPhysicalDuplicateFiles = Array.Empty<FileRowViewModel>();
            _selectedUnresolvedDuplicateFiles = Array.Empty<FileRowViewModel>();
            // The final flag is true when hash, create and verify counts sum above zero; for
            // example, 0 + 0 + 2 gives true.
            _selectionSnapshot = new FileSelectionSnapshot(
                allMatchingSummary.PresentCount,
                allMatchingSummary.MissingCount,
                allMatchingSummary.ReferencedCount,
                allMatchingSummary.ExpectedWithoutReferenceCount,
                allMatchingSummary.UnexpectedCount,
                allMatchingSummary.UnhashedUnexpectedCount,
                allMatchingSummary.AcceptableObservedCount,
                allMatchingSummary.ObservedChecksumAcceptanceCount,
                allMatchingSummary.DuplicateGroupCount,
                allMatchingSummary.ApprovableCount,
                allMatchingSummary.MediaEligibleCount,
                allMatchingSummary.HashCount,
                allMatchingSummary.CreateCount,
                allMatchingSummary.VerifyCount,
                allMatchingSummary.HashCount + allMatchingSummary.CreateCount + allMatchingSummary.VerifyCount > 0);
            return;
        }

        // In row mode, online archive ids are collected once into a set so each row's archive
        // check is a constant-time lookup. Archives with no id are skipped.
        IReadOnlyList<FileRowViewModel> selectedFiles = GetActionSelection();
        var onlineArchiveIds = Archives
            .Where(archive => archive.Id is not null && archive.IsOnline)
            .Select(archive => archive.Id!.Value)
            .ToHashSet();
        var selectedDuplicateGroups = new List<SelectedDuplicateGroup>();
        var selectedApprovableFiles = new List<FileRowViewModel>();
        var selectedAcceptableObservedFiles = new List<FileRowViewModel>();
        var selectedObservedChecksumFiles = new List<FileRowViewModel>();
        var selectedMissingFiles = new List<FileRowViewModel>();
        var selectedAuthorizableDuplicateFiles = new List<FileRowViewModel>();
        var selectedPhysicalDuplicateFiles = new List<FileRowViewModel>();
        var selectedUnresolvedDuplicateFiles = new List<FileRowViewModel>();
        // One key per archive, algorithm and digest. The tuple's string member compares ordinally
        // and case-sensitively.
        var selectedDuplicateKeys = new HashSet<(Guid ArchiveId, FileDigestAlgorithm Algorithm, string Digest)>();
        int presentCount = 0;
        int missingCount = 0;
        int referencedCount = 0;
        int expectedWithoutReferenceCount = 0;
        int unexpectedCount = 0;
        int unhashedUnexpectedCount = 0;
        int acceptableObservedCount = 0;
        int observedChecksumAcceptanceCount = 0;
        int approvableCount = 0;
        int contentActionCount = 0;
        int mediaHashCount = 0;
        int mediaCreateCount = 0;
        int mediaVerifyCount = 0;
        bool hasMediaOperations = false;

        // A row can fall into several categories, so the counts do not add up to the selection
        // size. Example: a present, content-protected, observed-only row with no current digest
        // counts as present, unexpected and unhashed unexpected.
        foreach (FileRowViewModel file in selectedFiles)
        {
            bool isPresent = file.Record.PresenceState == PresenceState.Present;
            bool isInOnlineArchive = onlineArchiveIds.Contains(file.Record.ArchiveId);
            if (isPresent)
            {
                presentCount++;
            }
            // Tested separately from isPresent, so a row whose state is neither Present nor
            // Missing is counted in neither.
            if (file.Record.PresenceState == PresenceState.Missing)
            {
                missingCount++;
                selectedMissingFiles.Add(file);
            }
            if (file.HasAnyAcceptedDigestReference)
            {
                referencedCount++;
            }
            // An expected-location row counts here only if it is content-protected, present, and
            // has no approved digest.
            if (file.Record.IsContentProtected && file.Record.IsExpectedLocation && isPresent && file.Record.ApprovedDigest is null)
            {
                expectedWithoutReferenceCount++;
            }
            if (file.Record.IsObservedOnly)
            {
                unexpectedCount++;
            }
            // An observed-only row counts as unhashed when it lacks a current digest or its
            // verification requirement is not Current, provided it is also protected and present.
            if (file.Record.IsContentProtected && file.Record.IsObservedOnly && isPresent && (file.Record.CurrentDigest is null || file.Record.VerificationRequirement != VerificationRequirement.Current))
            {
                unhashedUnexpectedCount++;
            }
            if (file.CanAcceptAsExpected)
            {
                acceptableObservedCount++;
                selectedAcceptableObservedFiles.Add(file);
            }
            if (file.CanAcceptLocationAndSaveChecksum)
            {
                observedChecksumAcceptanceCount++;
                selectedObservedChecksumFiles.Add(file);
            }
            if (file.CanApprove)
            {
                approvableCount++;
                selectedApprovableFiles.Add(file);
            }
            // Content actions need the row's archive to be online and the row to be protected and
            // present.
            if (isInOnlineArchive && file.Record.IsContentProtected && isPresent)
            {
                contentActionCount++;
            }
            // All three predicates are evaluated for every row, but count only for rows in online
            // archives.
            bool needsHash = NeedsUnexpectedHash(file);
            bool needsReference = NeedsExpectedReference(file);
            bool verifiable = IsVerifiableExpected(file);
            if (isInOnlineArchive)
            {
                if (needsHash)
                {
                    mediaHashCount++;
                }
                if (needsReference)
                {
                    mediaCreateCount++;
                }
                if (verifiable)
                {
                    mediaVerifyCount++;
                }
                // Also requires presence. Example: a missing row in an online archive that needs a
                // reference raises mediaCreateCount but leaves hasMediaOperations unchanged.
                hasMediaOperations |= isPresent && (needsHash || needsReference || verifiable);
            }
            // HashSet.Add returns false for a key already seen, so only the first row of each
            // archive-and-digest pair creates a group. Two such rows give one group, but both land
            // in the authorizable list below.
            if (file.CanAuthorizeDuplicate && file.Record.CurrentDigest is { } duplicateDigest &&
                selectedDuplicateKeys.Add((file.Record.ArchiveId, duplicateDigest.Algorithm, duplicateDigest.Value)))
            {
                selectedDuplicateGroups.Add(new SelectedDuplicateGroup(file.Record.ArchiveId, duplicateDigest, file.ArchiveName));
            }
            if (file.CanAuthorizeDuplicate)
            {
                selectedAuthorizableDuplicateFiles.Add(file);
            }
            // Physical duplicates are present rows with a digest whose state is Authorized or
            // Unauthorized. The unresolved list keeps only the Unauthorized ones.
            if (isPresent && file.Record.CurrentDigest is not null &&
                file.Record.DuplicateState is DuplicateState.Authorized or DuplicateState.Unauthorized)
            {
                selectedPhysicalDuplicateFiles.Add(file);
                if (file.Record.DuplicateState == DuplicateState.Unauthorized)
                {
                    selectedUnresolvedDuplicateFiles.Add(file);
                }
            }
        }

        // The lists are new objects on every rebuild, so code still holding a previous list sees
        // it unchanged.
        _selectedDuplicateGroups = selectedDuplicateGroups;
        _selectedApprovableFiles = selectedApprovableFiles;
        _selectedAcceptableObservedFiles = selectedAcceptableObservedFiles;
        _selectedObservedChecksumFiles = selectedObservedChecksumFiles;
        _selectedMissingFiles = selectedMissingFiles;
        _selectedAuthorizableDuplicateFiles = selectedAuthorizableDuplicateFiles;
        _selectedPhysicalDuplicateFiles = selectedPhysicalDuplicateFiles;
        _selectedUnresolvedDuplicateFiles = selectedUnresolvedDuplicateFiles;
        // The duplicate group count is the number of distinct groups, not of duplicate rows.
        _selectionSnapshot = new FileSelectionSnapshot(
            presentCount,
            missingCount,
            referencedCount,
            expectedWithoutReferenceCount,
            unexpectedCount,
            unhashedUnexpectedCount,
            acceptableObservedCount,
            observedChecksumAcceptanceCount,
            selectedDuplicateGroups.Count,
            approvableCount,
            contentActionCount,
            mediaHashCount,
            mediaCreateCount,
            mediaVerifyCount,
            hasMediaOperations);
    }

    /// <summary>
    /// Returns false both when no archive has this id and when it is offline; comparing to true
    /// turns the null from a missing archive into false.
    /// </summary>
    private bool IsArchiveContentAvailable(Guid archiveId)
    {
        ArchiveListItemViewModel? archive = Archives.FirstOrDefault(item => item.Id == archiveId);
        return archive?.IsOnline == true;
    }

    /// <summary>
    /// Returns the groups from the last rebuild, which is empty in all-matching mode.
    /// </summary>
    private IReadOnlyList<SelectedDuplicateGroup> GetSelectedDuplicateGroups() => _selectedDuplicateGroups;

    /// <summary>
    /// Uses the all-matching count while that mode is active, otherwise the number of individually
    /// selected rows.
    /// </summary>
    public long SelectedFileCount => HasAllMatchingSelection ? _allMatchingSelectionCount : _selectedFiles.Count;
}
