/*
 * Lets the user accept missing files as removals, start archive scans (save checksums, check
 * unexpected files, verify flagged or all referenced files), list content that appears in more
 * than one archive, and see whether duplicate actions are available. Each command follows the same
 * path: it returns early when its count or service is absent, asks the user through _interaction,
 * and only on the primary choice starts work. Scans go through RunArchiveOperationAsync with a
 * preset ArchiveScanOptions copied with the recovery mode picked in the dialog. Accepting removals
 * instead goes through QueueOperation with a work delegate that changes the catalog and then
 * reloads the archives. The duplicate properties are recomputed on every read from the current
 * selection and GetActionAvailability.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// The RelayCommand attribute makes the toolkit generate a command property for this method.
    /// The method shows one dialog for the whole selection and hands the catalog change to
    /// QueueOperation as a single job.
    /// </summary>
    [RelayCommand]
    private async Task AcceptMissingSelectedAsync()
    {
        // When the selection stands for all matching files, the filter-based path with the
        // Removals filter handles everything, and none of the code below runs.
        if (HasAllMatchingSelection)
        {
            await AcceptMatchingFilesAsync(FileAcceptanceFilter.Removals);
            return;
        }

        // Only files whose CanAcceptMissing is true are kept; for example, five selected files of
        // which two are missing give two candidates.
        var candidates = GetActionSelection().Where(static file => file.CanAcceptMissing).ToArray();
        // No dialog is shown when nothing qualifies or when CanAcceptSelectedDeletionsNow is
        // false.
        if (candidates.Length == 0 || !CanAcceptSelectedDeletionsNow)
        {
            return;
        }

        // For one candidate the summary is its path; for several, the count is formatted into a
        // resource string, so three candidates produce that text with 3.
        var pathSummary = candidates.Length == 1
            ? candidates[0].PrimaryPath
            : string.Format(
                CultureInfo.CurrentCulture,
                Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_SelectedMissingExpectedFiles_Text,
                candidates.Length);
        // The title, body, confirm label and cancel label each switch between singular and plural
        // wording on the candidate count. Declining ends the command with no change.
        if (!await _interaction.ConfirmAsync(
                candidates.Length == 1
                    ? Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptThisRemoval_Text
                    : Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptTheseRemovals_Text,
                new UserDialogContent(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_ArchiveWitnessWillStop_Text,
                        candidates.Length == 1
                            ? Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_File_Text
                            : Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_Selection_Text,
                        pathSummary),
                    Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_ThePreviousPathSaved_Text),
                candidates.Length == 1
                    ? Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptRemoval_Text
                    : string.Format(
                        CultureInfo.CurrentCulture,
                        Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptRemovals_Text,
                        candidates.Length),
                Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_Cancel_Text))
        {
            return;
        }

        // These values are read now and captured by the work delegate, so the reload after the job
        // uses the archive filter that was in effect when the user confirmed, not whatever is
        // selected when the job runs.
        var archiveFilterId = SelectedArchive?.Id;
        var preserveAll = SelectedArchive?.IsAllArchives == true;
        // Only ids go into the job; the per-record path below reads each record again by id.
        var candidateIds = candidates.Select(static candidate => candidate.Id).ToArray();
        // Distinct archive ids of the candidates; for example, candidates from archives A, A and B
        // give [A, B], which are passed as the archives the operation touches.
        var touchedArchiveIds = candidates.Select(static candidate => candidate.Record.ArchiveId).Distinct().ToArray();
        // The label names the single file or gives the count. The file claims are built from the
        // candidate records with the UpdateMetadata effect.
        QueueOperation(
            candidates.Length == 1
                ? string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptRemoval_Text_Variant2, candidates[0].FileName)
                : string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptRemovals_Text, candidates.Length),
            touchedArchiveIds,
            OperationFacts.Inventory,
            OperationFacts.Inventory,
            Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_RecheckingTheSelectedMissing_Text,
            async (job, cancellationToken) =>
            {
                // The same note is stored with every removal accepted in this job.
                var note = Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_ExpectedLocationKeptIn_note;
                // A store that implements IBulkCatalogDecisionStore takes all ids in one call
                // together with the job id; any other store gets one AcceptMissingAsync call per
                // record that is still missing.
                if (_catalogStore is IBulkCatalogDecisionStore bulkStore)
                {
                    await bulkStore.ApplyAcceptedRemovalsAsync(candidateIds, _clock.UtcNow, note, null, cancellationToken, job.Id);
                }
                else
                {
                    foreach (var id in candidateIds)
                    {
                        // Each record is read again, and one that is no longer missing is left as
                        // it is. A record that is gone turns into an operation error.
                        var record = await _catalogStore.GetFileAsync(id, cancellationToken)
                            ?? throw new InvalidOperationException(Main_LocationActions.ArchiveLifecycle_AcceptMissingSelectedAsync_AcceptingAMissingFile_Text);
                        if (record.PresenceState == PresenceState.Missing)
                            await _catalogStore.AcceptMissingAsync(record, _clock.UtcNow, note, cancellationToken);
                    }
                }
                // Both branches end with a reload using the captured filter and the all-archives
                // flag, so the list shows the accepted removals.
                await ReloadArchivesAsync(archiveFilterId, preserveAll, null, false, true);
            },
            null,
            null,
            true,
            "legacy.in-session",
            1,
            "{}",
            null,
            CreateFileClaimDefinitions(
                candidates.Select(static candidate => candidate.Record),
                ResourceEffect.UpdateMetadata,
                false,
                false));
    }

    /// <summary>
    /// Asks to save checksums for the item's expected files that have no saved reference, then runs
    /// the InitializeArchive scan preset on that one catalog. Nothing is shown when the item has no
    /// catalog or the count is zero.
    /// </summary>
    public async Task CreateReferencesArchiveItemAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Catalog is null || item.ExpectedFilesWithoutReferenceCount == 0)
        {
            return;
        }

        var count = item.ExpectedFilesWithoutReferenceCount;
        // The same text serves as the dialog title, the confirm button label and the operation
        // label, in singular form for exactly one file.
        var actionText = count == 1
            ? Main_FileChecks.ReferenceCreation_CreateReferencesArchiveItemAsync_SaveChecksum_Text
            : Main_FileChecks.ReferenceCreation_CreateReferencesArchiveItemAsync_SaveChecksums_Text;
        // One file uses a fixed sentence; more than one formats the count into the plural
        // sentence.
        var detail = count == 1
            ? Main_FileChecks.ReferenceCreation_CreateReferencesArchiveItemAsync_ReadFileCalculateAnd_Text
            : string.Format(CultureInfo.CurrentCulture, Main_FileChecks.ReferenceCreation_CreateReferencesArchiveItemAsync_ReadFilesCalculateAnd_Text, count);
        var confirmation = await _interaction.ConfirmContentReadAsync(
            actionText,
            new UserDialogContent(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Main_FileChecks.ReferenceCreation_CreateReferencesArchiveItemAsync_FilesWithoutASaved_Text,
                    detail,
                    item.Name,
                    item.RootPath),
                Main_FileChecks.ReferenceCreation_CreateReferencesArchiveItemAsync_IfAFileAlready_Text),
            actionText,
            Main_FileChecks.ReferenceCreation_CreateReferencesArchiveItemAsync_Cancel_Text);
        // The with expression copies the preset and sets only RecoveryMode from the dialog, so the
        // shared InitializeArchive value is left as it is.
        if (confirmation.PrimarySelected)
        {
            await RunArchiveOperationAsync(
                item.Catalog,
                ArchiveScanOptions.InitializeArchive with { RecoveryMode = confirmation.UseRecoveryMode },
                actionText);
        }
    }

    /// <summary>
    /// Asks to read and hash the item's protected unexpected files, then runs the
    /// HashUnexpectedFiles preset on its catalog. It returns early with no catalog or a zero count.
    /// </summary>
    public async Task HashUnexpectedArchiveItemAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Catalog is null || item.ProtectedUnexpectedFileCount == 0)
        {
            return;
        }

        var count = item.ProtectedUnexpectedFileCount;
        // The suffix resource is added only when the count is not 1. For example, 1 gives an empty
        // suffix and 4 gives the count 4 with the plural suffix, in both the body and the button
        // label.
        var confirmation = await _interaction.ConfirmContentReadAsync(
            Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_CheckUnexpectedFiles_Text,
            new UserDialogContent(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_ReadTheseUnexpectedFiles_Text,
                    count,
                    count == 1 ? string.Empty : Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_S_Text,
                    item.Name,
                    item.RootPath),
                Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_CheckingIsObservationOnly_Text),
            string.Format(
                CultureInfo.CurrentCulture,
                Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_CheckFile_Text,
                count,
                count == 1 ? string.Empty : Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_S_Text),
            Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_Cancel_Text);
        if (confirmation.PrimarySelected)
        {
            await RunArchiveOperationAsync(
                item.Catalog,
                ArchiveScanOptions.HashUnexpectedFiles with { RecoveryMode = confirmation.UseRecoveryMode },
                Main_FileChecks.ReferenceCreation_HashUnexpectedArchiveItemAsync_CheckUnexpectedFiles_Text_Variant2);
        }
    }

    /// <summary>
    /// Runs the VerifyFlagged preset, either on one archive or, for the all-archives item, on each
    /// online archive that has flagged references.
    /// </summary>
    public async Task VerifyFlaggedArchiveItemAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The flagged count is checked before the all-archives branch, so an all-archives item
        // with zero flagged references does nothing.
        if (item.FlaggedReferenceCount == 0)
        {
            return;
        }

        if (item.IsAllArchives)
        {
            // Only archives that have a catalog, are online and have at least one flagged
            // reference are picked. Offline archives are skipped without being named in the
            // dialog.
            var onlineArchives = Archives
                .Where(candidate => candidate.Catalog is not null && candidate.IsOnline && candidate.FlaggedReferenceCount > 0)
                .Select(candidate => candidate.Catalog!)
                .ToArray();
            // When no archive qualifies, a message explains why and no scan starts.
            if (onlineArchives.Length == 0)
            {
                await _interaction.ShowMessageAsync(
                    Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_NoFlaggedOnlineFiles_Text,
                    Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_NoOnlineArchiveHas_Text);
                return;
            }

            // One confirmation covers every archive picked, and its recovery-mode choice is
            // applied to each scan.
            var allArchivesConfirmation = await _interaction.ConfirmContentReadAsync(
                Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_CheckIntegrityForFlagged_Text,
                new UserDialogContent(
                    Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_ThisWillFullyRead_Text,
                    Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_AFileIsFlagged_Text),
                Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_CheckIntegrityForFlagged_Text_Variant2,
                Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_Cancel_Text);
            if (!allArchivesConfirmation.PrimarySelected)
            {
                return;
            }

            // Scans run one after another, each awaited before the next starts, in the order the
            // archives appear in Archives.
            foreach (var archive in onlineArchives)
            {
                var options = ArchiveScanOptions.VerifyFlagged with { RecoveryMode = allArchivesConfirmation.UseRecoveryMode };
                await RunArchiveOperationAsync(archive, options, Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_CheckIntegrityForFlagged_Text_Variant2);
            }
            // The list is reloaded once, after the last scan, rather than after each archive.
            await ReloadArchivesAsync(null, true);
            return;
        }

        // The single-archive path needs the item's own catalog; the all-archives branch above used
        // the catalogs of other items instead.
        if (item.Catalog is null)
        {
            return;
        }

        var count = item.FlaggedReferenceCount;
        // The body gives the flagged count, the plural suffix when the count is not 1, and the
        // archive's name and root path.
        var confirmation = await _interaction.ConfirmContentReadAsync(
            Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_CheckIntegrityForFlagged_Text_Variant3,
            new UserDialogContent(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_ThisWillFullyRead_Text_Variant2,
                    count,
                    count == 1 ? string.Empty : Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_S_Text,
                    item.Name,
                    item.RootPath),
                Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_AFileIsFlagged_Text),
            string.Format(CultureInfo.CurrentCulture, Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_CheckIntegrity_Text, count),
            Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_Cancel_Text);
        if (confirmation.PrimarySelected)
        {
            await RunArchiveOperationAsync(
                item.Catalog,
                ArchiveScanOptions.VerifyFlagged with { RecoveryMode = confirmation.UseRecoveryMode },
                Main_FileChecks.ArchiveLifecycle_VerifyFlaggedArchiveItemAsync_CheckIntegrityForFlagged_Text_Variant2);
        }
    }

    /// <summary>
    /// Fully reads every referenced file of one archive with the VerifyAll preset. It returns early
    /// with no catalog or when no file has a reference.
    /// </summary>
    public async Task VerifyAllArchiveItemAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Catalog is null || item.ReferencedFileCount == 0)
        {
            return;
        }

        var count = item.ReferencedFileCount;
        // The secondary text in the dialog states that unchanged files are included, which sets
        // this apart from the flagged-only check.
        var confirmation = await _interaction.ConfirmContentReadAsync(
            Main_FileChecks.ArchiveLifecycle_VerifyAllArchiveItemAsync_CheckIntegrityForAll_Text,
            new UserDialogContent(
                string.Format(
                    CultureInfo.CurrentCulture,
                    Main_FileChecks.ArchiveLifecycle_VerifyAllArchiveItemAsync_ThisWillFullyRead_Text,
                    count,
                    count == 1 ? string.Empty : Main_FileChecks.ArchiveLifecycle_VerifyAllArchiveItemAsync_S_Text,
                    item.Name,
                    item.RootPath),
                Main_FileChecks.ArchiveLifecycle_VerifyAllArchiveItemAsync_ThisIncludesUnchangedFiles_Text),
            string.Format(CultureInfo.CurrentCulture, Main_FileChecks.ArchiveLifecycle_VerifyAllArchiveItemAsync_CheckIntegrity_Text, count),
            Main_FileChecks.ArchiveLifecycle_VerifyAllArchiveItemAsync_Cancel_Text);
        if (confirmation.PrimarySelected)
        {
            await RunArchiveOperationAsync(
                item.Catalog,
                ArchiveScanOptions.VerifyAll with { RecoveryMode = confirmation.UseRecoveryMode },
                Main_FileChecks.ArchiveLifecycle_VerifyAllArchiveItemAsync_CheckIntegrityForAll_Text_Variant2);
        }
    }

    /// <summary>
    /// Builds a plain-text report of checksums shared by files in different archives and shows it
    /// as a document. It changes nothing in the catalog.
    /// </summary>
    public async Task ShowCrossArchiveMatchesAsync()
    {
        // Only a store that implements IArchiveDuplicateCatalogStore can list cross-archive
        // matches; with any other store a message is shown instead.
        if (_catalogStore is not IArchiveDuplicateCatalogStore store)
        {
            await _interaction.ShowMessageAsync(Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_ArchiveComparisonUnavailable_Text, Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_MatchingContentAcrossArchives_Text);
            return;
        }

        var matches = await store.GetCrossArchiveContentMatchesAsync();
        // An empty result gives a message rather than an empty document.
        if (matches.Count == 0)
        {
            await _interaction.ShowMessageAsync(Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_NoMatchesAcrossArchives_Text, Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_NoCurrentCalculatedChecksum_Text);
            return;
        }

        // Archive names are looked up by id for the report lines; ToDictionary throws if two
        // archives share an id.
        var archiveNamesById = (await _catalogStore.GetArchivesAsync())
            .ToDictionary(archive => archive.Id, archive => archive.Name);
        var builder = new StringBuilder();
        // Files with no current digest are dropped, the rest are grouped by digest, and only
        // groups that span more than one distinct archive are kept. For example, three files with
        // one digest all in archive A are dropped, while two in A and one in B stay as a group of
        // three lines.
        var groups = matches
            .Where(static file => file.CurrentDigest is not null)
            .GroupBy(static file => file.CurrentDigest!)
            .Select(static group => group.ToArray())
            .Where(static group => group.Select(static file => file.ArchiveId).Distinct().Count() > 1)
            .ToArray();
        // The header uses the number of groups kept after filtering, which can be lower than the
        // number of matches returned, and adds the plural suffix unless that number is 1.
        builder.AppendLine(string.Format(
            CultureInfo.CurrentCulture,
            Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_ChecksumGroupAppearAcross_Text,
            groups.Length,
            groups.Length == 1 ? string.Empty : Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_S_Text));
        builder.AppendLine(Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_TheseAreNotTreated_Text);
        builder.AppendLine();
        foreach (var group in groups)
        {
            // Every file in a group has the same digest, so the first file supplies the algorithm
            // and value for the group heading.
            builder.AppendLine($"{FormatAlgorithm(group[0].CurrentDigest!.Algorithm)}  {group[0].CurrentDigest!.Value}");
            foreach (var file in group)
            {
                // An archive id with no matching name falls back to the id's "D" string form, so
                // such a line is still printed.
                var archiveName = archiveNamesById.GetValueOrDefault(file.ArchiveId, file.ArchiveId.ToString("D"));
                builder.AppendLine($"  {archiveName}  |  {file.RelativePath}");
            }

            builder.AppendLine();
        }

        await _interaction.ShowTextDocumentAsync(
            Main_LocationActions.ArchiveLifecycle_ShowCrossArchiveMatchesAsync_MatchingContentAcrossArchives_Text_Variant2,
            builder.ToString());
    }

    /// <summary>
    /// Recomputed from the selection on every read; the action buttons appear only when at least
    /// one physical duplicate is selected.
    /// </summary>
    public int SelectedPhysicalDuplicateCount => GetPhysicalDuplicateSelection().Count;
    public bool ShowDuplicateReviewActions => SelectedPhysicalDuplicateCount > 0;
    /// <summary>
    /// A group can be reviewed only when the selected file has a current digest and its duplicate
    /// state is Unauthorized or Authorized.
    /// </summary>
    public bool CanReviewDuplicateGroup => SelectedFile?.Record.CurrentDigest is { } && SelectedFile.Record.DuplicateState is DuplicateState.Unauthorized or DuplicateState.Authorized;
    public bool ShowAcceptSelectedDuplicateCopies => GetUnresolvedDuplicateSelection().Count > 0;
    /// <summary>
    /// Needs the duplicate decision service, at least one unresolved duplicate in the selection,
    /// and an allowed result from GetActionAvailability. OR-ing with None adds nothing, so the
    /// effect checked is ReadContent plus UpdateMetadata.
    /// </summary>
    public bool CanAcceptSelectedDuplicateCopies =>
        _duplicateDecisions is not null
        && ShowAcceptSelectedDuplicateCopies
        && GetActionAvailability(
            GetUnresolvedDuplicateSelection(),
            (ResourceEffect.ReadContent | ResourceEffect.None | ResourceEffect.None |
             ResourceEffect.UpdateMetadata | ResourceEffect.None),
            Main_LocationActions.ControlledWrites_CanAcceptSelectedDuplicateCopies_AcceptingDuplicates_Text,
            Main_LocationActions.ControlledWrites_CanAcceptSelectedDuplicateCopies_ChecksumAndDuplicateInformation_Text,
            true,
            true,
            false,
            false).IsAllowed;

    /// <summary>
    /// When allowed, a fixed description is shown. Otherwise the availability check runs again and
    /// its explanation is used, or a "no unresolved selected duplicate" text when that explanation
    /// is null.
    /// </summary>
    public string AcceptSelectedDuplicateCopiesTooltip => CanAcceptSelectedDuplicateCopies
        ? Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesTooltip_AcceptTheSelectedMatching_Text
        : GetActionAvailability(
              GetUnresolvedDuplicateSelection(),
              (ResourceEffect.ReadContent | ResourceEffect.None | ResourceEffect.None |
               ResourceEffect.UpdateMetadata | ResourceEffect.None),
              Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesTooltip_AcceptingDuplicates_Text,
              Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesTooltip_ChecksumAndDuplicateInformation_Text,
              true,
              true,
              false,
              false).Explanation
          ?? Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesTooltip_NoUnresolvedSelectedDuplicate_Text;

    /// <summary>
    /// Needs the controlled-write service, exactly one writable archive holding the selected
    /// duplicates, and an allowed result for ReadContent, PhysicalWrite and UpdateMetadata on the
    /// physical duplicate selection.
    /// </summary>
    public bool CanRemoveSelectedDuplicateCopies =>
        _controlledWrites is not null
        && TryGetSingleWritableDuplicateArchive(out var archive)
        && archive is not null
        && GetActionAvailability(
            GetPhysicalDuplicateSelection(),
            (ResourceEffect.ReadContent | ResourceEffect.None |
             ResourceEffect.PhysicalWrite | ResourceEffect.UpdateMetadata |
             ResourceEffect.None | ResourceEffect.None),
            Main_LocationActions.ControlledWrites_CanRemoveSelectedDuplicateCopies_RemovingDuplicateCopies_Text,
            Main_LocationActions.ControlledWrites_CanRemoveSelectedDuplicateCopies_ChecksumDuplicateFileList_Text,
            true,
            true,
            true,
            false).IsAllowed;

    /// <summary>
    /// Without a single writable duplicate archive the general ControlledWriteTooltip is shown.
    /// With one, the availability explanation is used, falling back to the plain action description
    /// when that explanation is null.
    /// </summary>
    public string RemoveSelectedDuplicateCopiesTooltip =>
        TryGetSingleWritableDuplicateArchive(out var archive) && archive is not null
            ? GetActionAvailability(
                GetPhysicalDuplicateSelection(),
                (ResourceEffect.ReadContent | ResourceEffect.None |
                 ResourceEffect.PhysicalWrite | ResourceEffect.UpdateMetadata |
                 ResourceEffect.None | ResourceEffect.None),
                Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesTooltip_RemovingDuplicateCopies_Text,
                Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesTooltip_ChecksumDuplicateFileList_Text,
                true,
                true,
                true,
                false).Explanation
            ?? Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesTooltip_RemoveTheSelectedDuplicate_Text
            : ControlledWriteTooltip;
}
