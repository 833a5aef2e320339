/*
 * Runs the main window's duplicate-copy commands: reviewing a duplicate group, accepting selected
 * unresolved copies, accepting a whole group, and removing selected physical copies. Each command
 * reads the current selection, asks the user to confirm through _interaction, and then either
 * writes to the catalog store directly or hands a job delegate to QueueOperation. Each delegate
 * ends by reloading archives and setting StatusMessage. Accepting copies re-reads every record
 * inside the job and groups the ones still eligible by archive and digest before authorizing them
 * through _duplicateDecisions. Removal only works on a selection from one write-enabled archive
 * and deletes each file through the controlled write service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Shows every saved member of the selected file's duplicate group by switching to the file's
    /// archive and using its digest value as the search text. If no archive item matches the
    /// record's archive id, the current SelectedArchive is kept. Nothing changes when no file is
    /// selected or the record has no current digest.
    /// </summary>
    [RelayCommand]
    private async Task ReviewDuplicateGroupAsync()
    {
        FileRowViewModel? selected = SelectedFile;
        FileDigestValue? digest = selected?.Record.CurrentDigest;
        if (selected is null || digest is null)
        {
            return;
        }

        SelectedArchive = Archives.FirstOrDefault(item => item.Id == selected.Record.ArchiveId) ?? SelectedArchive;
        SearchText = digest.Value;
        // The selected row's id is passed so the refresh can find that row among the filtered
        // results; the status message is set only after the refresh has finished.
        await RefreshFilesAsync(selected.Id, null, true, false, false);
        StatusMessage = Main_LocationActions.ControlledWrites_ReviewDuplicateGroupAsync_ShowingAllSavedMembers_StatusMessage;
    }

    /// <summary>
    /// Accepts the selected unresolved duplicate copies after confirmation. The selection and
    /// filter state are captured up front, and the actual work runs in a queued job that re-checks
    /// each file first.
    /// </summary>
    [RelayCommand]
    private async Task AcceptSelectedDuplicateCopiesAsync()
    {
        if (_duplicateDecisions is null || !CanAcceptSelectedDuplicateCopies)
        {
            return;
        }

        // The selection is copied into an array so the counts, dialog text and queued job all use
        // the same rows, even if the live list changes while the dialog is open.
        FileRowViewModel[] selected = GetUnresolvedDuplicateSelection().ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        // For example, two rows in archive A that share one digest plus one row in archive B give
        // archiveCount 2 and groupCount 2. A row without a current digest adds to archiveCount but
        // not to groupCount.
        int archiveCount = selected
            .Select(file => file.Record.ArchiveId)
            .Distinct()
            .Count();
        int groupCount = selected
            .Where(file => file.Record.CurrentDigest is not null)
            .Select(file => (file.Record.ArchiveId, file.Record.CurrentDigest!.Algorithm, file.Record.CurrentDigest.Value))
            .Distinct()
            .Count();

        // The count arguments are paired with plural suffixes. The copy count uses separate
        // singular and plural words, while the group and archive counts use an empty suffix when
        // the count is 1.
        string confirmationMessage = string.Format(
            CultureInfo.CurrentCulture,
            Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_MarkSelectedCopAs_confirmationMessage,
            selected.Length,
            selected.Length == 1
                ? Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_Y_Text
                : Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_Ies_Text,
            groupCount,
            groupCount == 1 ? string.Empty : Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_S_Text,
            archiveCount,
            archiveCount == 1 ? string.Empty : Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_S_Text);

        bool confirmed = await _interaction.ConfirmAsync(
            selected.Length == 1
                ? Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_AcceptThisDuplicateCopy_Text
                : Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_AcceptTheseDuplicateCopies_Text,
            new UserDialogContent(
                confirmationMessage,
                Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_OnlySelectedUnresolvedCopies_Text),
            selected.Length == 1
                ? Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_AcceptSelectedCopy_Text
                : string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_AcceptCopies_Text, selected.Length),
            Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_Cancel_Text);
        if (!confirmed)
        {
            return;
        }

        // These locals are captured by the job delegate, so the job works from the state at
        // confirmation time rather than reading SelectedArchive or the selection again when it
        // runs.
        Guid[] selectedIds = selected.Select(row => row.Id).ToArray();
        Guid[] archiveIds = selected.Select(row => row.Record.ArchiveId).Distinct().ToArray();
        Guid? archiveFilterId = SelectedArchive?.Id;
        bool preserveAll = SelectedArchive?.IsAllArchives ?? false;

        QueueOperation(
            selected.Length == 1
                ? Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_AcceptDuplicateCopy_Text
                : string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_AcceptDuplicateCopies_Text, selected.Length),
            archiveIds,
            OperationFacts.Inventory | OperationFacts.DuplicateFindings | OperationFacts.References,
            OperationFacts.DuplicateFindings | OperationFacts.DuplicateFindings,
            Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_RecheckingTheSelectedDuplicate_Text,
            async (job, token) =>
            {
                // await using disposes the writer when the delegate exits, including when an
                // exception leaves it early.
                await using JobResultWriter results = new(_jobStore, job.Id);

                List<FileIntegrityRecord> current = new();
                // Each id is loaded again from the store because the record may have changed since
                // it was selected. Only records that are Present, have a digest and are still
                // Unauthorized are accepted. Every other record, including an id that no longer
                // exists (stored is null), is recorded as Skipped under its id.
                foreach (Guid id in selectedIds)
                {
                    FileIntegrityRecord? stored = await _catalogStore.GetFileAsync(id, token);
                    if (stored?.CurrentDigest is not null
                        && stored.PresenceState == PresenceState.Present
                        && stored.DuplicateState == DuplicateState.Unauthorized)
                    {
                        current.Add(stored);
                    }
                    else
                    {
                        await results.AddAsync(
                            stored,
                            id,
                            JobResultCategory.Skipped,
                            Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_TheCopyNoLonger_Text);
                    }
                }

                int accepted = 0;
                // The key includes the archive, the algorithm and the digest value, so equal hash
                // text under different algorithms or in different archives forms separate groups.
                // Each group is authorized in its own call.
                foreach (IGrouping<(Guid ArchiveId, FileDigestAlgorithm Algorithm, string Value), FileIntegrityRecord> group in current.GroupBy(
                    file => (ArchiveId: file.ArchiveId, Algorithm: file.CurrentDigest!.Algorithm, Value: file.CurrentDigest.Value)))
                {
                    FileDigestValue digest = new(group.Key.Algorithm, group.Key.Value);
                    List<Guid> ids = new();
                    foreach (FileIntegrityRecord fileRecord in group)
                    {
                        // An observed-only record that requires current verification first has its
                        // location adopted and its current content approved and saved. Other
                        // records are authorized as they are, without an approval.
                        if (fileRecord.IsObservedOnly && fileRecord.VerificationRequirement == VerificationRequirement.Current)
                        {
                            fileRecord.AdoptLocationAsExpected(Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_SelectedDuplicateCopyAccepted_Text);
                            ApprovedVersionChange change = fileRecord.ApproveCurrentContent(
                                _clock.UtcNow,
                                DigestEvidenceSource.ForJob(
                                    Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_SelectedDuplicateCopyAccepted_Text_Variant2,
                                    job.Id));
                            await _catalogStore.ApproveFileAsync(fileRecord, change, token);
                        }

                        ids.Add(fileRecord.Id);
                    }

                    // Authorization is called once per group with all of its ids. accepted is
                    // incremented by the group size, and every member is recorded as Completed, so
                    // the final count equals the number of records that passed the re-check.
                    if (ids.Count > 0)
                    {
                        await _duplicateDecisions.AuthorizeMembersAsync(
                            group.Key.ArchiveId,
                            digest,
                            ids,
                            _clock.UtcNow,
                            Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_SelectedDuplicateMembersAccepted_Text,
                            token);
                        accepted += ids.Count;
                        foreach (FileIntegrityRecord member in group)
                        {
                            await results.AddAsync(
                                member,
                                member.Id,
                                JobResultCategory.Completed,
                                Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_SelectedDuplicateCopyAccepted_Text_Variant3);
                        }
                    }
                }

                // Duplicate states are refreshed for every archive in the original selection,
                // including an archive whose rows were all skipped, before the archives are
                // reloaded.
                foreach (Guid archiveId in archiveIds)
                {
                    await _catalogStore.RefreshDuplicateStatesAsync(archiveId, token);
                }

                // With 3 accepted copies the message receives 3 and the plural word; with 1 it
                // receives the singular word. Skipped rows are not counted.
                string result = string.Format(
                    CultureInfo.CurrentCulture,
                    Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_AcceptedSelectedDuplicateCop_result,
                    accepted,
                    accepted == 1
                        ? Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_Y_Text
                        : Main_LocationActions.ControlledWrites_AcceptSelectedDuplicateCopiesAsync_Ies_Text);
                // The reload uses the filter captured before queuing. The job is then completed,
                // and the same text becomes the status message.
                await ReloadArchivesAsync(archiveFilterId, preserveAll, null, false, true);
                job.Complete("COMPLETED", result);
                StatusMessage = result;
            },
            null,
            null,
            true,
            "legacy.in-session",
            1,
            "{}",
            null,
            CreateFileClaimDefinitions(
                selected.Select(row => row.Record),
                ResourceEffect.None | ResourceEffect.UpdateMetadata | ResourceEffect.None | ResourceEffect.UpdateDuplicateAuthorization | ResourceEffect.UpdateReferenceChecksum,
                true,
                false),
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Removes the selected physical duplicate copies. The command does nothing unless the
    /// controlled write service exists, the selection resolves to exactly one write-enabled
    /// archive, and CanRemoveSelectedDuplicateCopies is true.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSelectedDuplicateCopiesAsync()
    {
        if (_controlledWrites is null
            || !TryGetSingleWritableDuplicateArchive(out ArchiveCatalog? archive)
            || archive is null
            || !CanRemoveSelectedDuplicateCopies)
        {
            return;
        }

        FileRowViewModel[] selected = GetPhysicalDuplicateSelection().ToArray();
        // The delete mode depends on whether the service supports a recycle bin. The chosen mode
        // decides both the dialog text and how strong the confirmation must be.
        ArchiveDeleteMode mode = _controlledWrites.SupportsRecycleBin ? ArchiveDeleteMode.RecycleBin : ArchiveDeleteMode.Permanent;
        string copyWord = selected.Length == 1
            ? Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_Y_Text
            : Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_Ies_Text;

        UserDialogContent content = mode == ArchiveDeleteMode.RecycleBin
            ? new UserDialogContent(
                string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_MoveSelectedDuplicateCop_Text, selected.Length, copyWord),
                Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_ARemovedExpectedCopy_Text)
            : new UserDialogContent(
                string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_WindowsRecycleBinIs_Text, selected.Length, copyWord),
                Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_ARemovedExpectedCopy_Text);

        bool confirmed;
        if (mode == ArchiveDeleteMode.RecycleBin)
        {
            // Recycling only needs an ordinary confirmation, because the files can be restored
            // from the recycle bin.
            confirmed = await _interaction.ConfirmAsync(
                selected.Length == 1
                    ? Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_MoveThisDuplicateCopy_Text
                    : Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_MoveTheseDuplicateCopies_Text,
                content,
                selected.Length == 1
                    ? Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_RecycleCopy_Text
                    : string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_RecycleCopies_Text, selected.Length),
                Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_Cancel_Text);
        }
        else
        {
            // Permanent deletion requires the user to type DELETE before the confirmation counts.
            confirmed = await _interaction.ConfirmTypedAsync(
                selected.Length == 1
                    ? Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_PermanentlyDeleteThisDuplicate_Text
                    : Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_PermanentlyDeleteTheseDuplicate_Text,
                content,
                "DELETE",
                selected.Length == 1
                    ? Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_DeletePermanently_Text
                    : string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_DeletePermanently_Text_Variant2, selected.Length),
                Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_Cancel_Text);
        }

        if (!confirmed)
        {
            return;
        }

        // The job name includes the archive name. Rows, mode and write service are passed in, so
        // the job does not read them from view-model state again.
        QueueDuplicateRemoval(
            string.Format(CultureInfo.CurrentCulture, Main_LocationActions.ControlledWrites_RemoveSelectedDuplicateCopiesAsync_RemoveDuplicateCopies_Text, archive.Name),
            archive,
            selected,
            mode,
            _controlledWrites);
    }

    /// <summary>
    /// Returns the stored list as it is; callers copy it with ToArray before using it.
    /// </summary>
    private IReadOnlyList<FileRowViewModel> GetPhysicalDuplicateSelection() => _selectedPhysicalDuplicateFiles;

    private IReadOnlyList<FileRowViewModel> GetUnresolvedDuplicateSelection() => _selectedUnresolvedDuplicateFiles;

    /// <summary>
    /// Succeeds only when the physical selection is non-empty, every row belongs to one archive,
    /// that archive is listed in Archives, and writing is enabled for it. A selection spanning two
    /// archives returns false with archive set to null.
    /// </summary>
    private bool TryGetSingleWritableDuplicateArchive(out ArchiveCatalog? archive)
    {
        archive = null;
        FileRowViewModel[] selected = GetPhysicalDuplicateSelection().ToArray();
        Guid[] archiveIds = selected.Select(file => file.Record.ArchiveId).Distinct().ToArray();
        if (selected.Length == 0 || archiveIds.Length != 1)
        {
            return false;
        }

        archive = Archives.FirstOrDefault(item => item.Id == archiveIds[0])?.Catalog;
        return archive is not null && IsWriteEnabledFor(archive.Id);
    }

    /// <summary>
    /// Accepts every matching copy of the selected file's digest in its archive as one group.
    /// Unlike the other commands, it writes directly rather than through a queued job, and it
    /// passes CancellationToken.None.
    /// </summary>
    [RelayCommand]
    private async Task AuthorizeDuplicateAsync()
    {
        FileRowViewModel? selected = SelectedFile;
        FileDigestValue? digest = selected?.Record.CurrentDigest;
        if (selected is null || !selected.CanAuthorizeDuplicate || digest is null)
        {
            return;
        }

        // Group authorization needs a catalog store that implements IArchiveDuplicateCatalogStore;
        // otherwise the user gets a message and nothing is written.
        if (_catalogStore is not IArchiveDuplicateCatalogStore duplicateStore)
        {
            await _interaction.ShowMessageAsync(
                Main_Window.AuthorizeDuplicateAsync_DuplicateReviewUnavailable_Text,
                Main_Window.AuthorizeDuplicateAsync_DuplicateDecisionsAreNot_Text,
                "");
            return;
        }

        // A caution is added to the dialog when the record's verification requirement is not
        // Current; otherwise an empty string goes into that format slot.
        string caution = selected.Record.VerificationRequirement == VerificationRequirement.Current
            ? string.Empty
            : Main_Window.AuthorizeDuplicateAsync_CautionThisMatchUses_Text;

        bool confirmed = await _interaction.ConfirmAsync(
            Main_Window.AuthorizeDuplicateAsync_AcceptThisDuplicateGroup_Text,
            new UserDialogContent(
                string.Format(CultureInfo.CurrentCulture, Main_Window.AuthorizeDuplicateAsync_MarkEveryMatchingCopy_Text, selected.ArchiveName, caution),
                string.Format(CultureInfo.CurrentCulture, Main_Window.AuthorizeDuplicateAsync_TheGroupIsIdentified_Text, FormatAlgorithm(digest.Algorithm), digest.Value)),
            Main_Window.AuthorizeDuplicateAsync_AcceptGroup_Text,
            "");
        if (!confirmed)
        {
            return;
        }

        await duplicateStore.AuthorizeDuplicateGroupAsync(
            selected.Record.ArchiveId,
            digest,
            _clock.UtcNow,
            Main_Window.AuthorizeDuplicateAsync_AuthorizedFromTheArchive_Text,
            CancellationToken.None);
        // The reload passes the selected file's id along with its archive id after the group is
        // authorized.
        await ReloadArchivesAsync(selected.Record.ArchiveId, false, selected.Id, false, true);
    }

    /// <summary>
    /// Queues a job that deletes each row's file through the write service one at a time and saves
    /// a result for each file. It also records the archive root as a note on the job.
    /// </summary>
    private void QueueDuplicateRemoval(
        string jobName,
        ArchiveCatalog archive,
        IReadOnlyList<FileRowViewModel> rows,
        ArchiveDeleteMode mode,
        IControlledArchiveWriteService writes)
    {
        // Only ids are captured; each record is loaded fresh inside the job so the deletion acts
        // on the stored state.
        Guid[] rowIds = rows.Select(row => row.Id).ToArray();

        QueueOperation(
            jobName,
            [archive.Id],
            OperationFacts.Inventory | OperationFacts.DuplicateFindings | OperationFacts.ArchiveRoot | OperationFacts.PhysicalPaths,
            OperationFacts.ContentHashes | OperationFacts.Inventory | OperationFacts.DuplicateFindings | OperationFacts.DuplicateFindings | OperationFacts.PhysicalPaths,
            Main_LocationActions.ControlledWrites_RunControlledWriteBatchAsync_RecheckingTheSelectedDuplicate_Text,
            async (job, token) =>
            {
                int completed = 0;
                int failed = 0;
                foreach (Guid rowId in rowIds)
                {
                    // Cancellation is checked before each file, and the token is also passed to
                    // the load and delete calls.
                    token.ThrowIfCancellationRequested();
                    // A missing record throws, which ends the loop; files already deleted stay
                    // deleted, and the remaining rows are not processed.
                    FileIntegrityRecord fileRecord = await _catalogStore.GetFileAsync(rowId, token)
                        ?? throw new InvalidOperationException(Main_LocationActions.ControlledWrites_RunControlledWriteBatchAsync_ASelectedFileIs_Text);
                    // A failed delete does not stop the loop. The outcome is counted in failed and
                    // saved as Errors instead of Completed.
                    ArchiveWriteResult result = await writes.DeleteAsync(archive, fileRecord, mode, _clock.UtcNow, token);
                    // Per-file results are saved only when a job store exists; counting and
                    // progress reports happen either way.
                    if (_jobStore is not null)
                    {
                        await _jobStore.SaveJobResultsAsync(
                            job.Id,
                            [
                                new JobFileResult(
                                    result.Succeeded ? JobResultCategory.Completed : JobResultCategory.Errors,
                                    fileRecord.Id.ToString("D"),
                                    archive.Id,
                                    fileRecord.Id,
                                    fileRecord.RelativePath,
                                    OperationNoticeText.Render(result.Notice),
                                    archive.RootPath)
                            ],
                            token);
                    }

                    // completed counts every processed row, including failures. For example, 3
                    // rows with 1 failure give completed 3 and failed 1, and the job finishes as
                    // COMPLETED WITH ERRORS.
                    completed++;
                    if (!result.Succeeded)
                    {
                        failed++;
                    }

                    // The row count is passed as the total in both total positions, and the
                    // running count in both progress positions, so progress is reported per file.
                    job.Report(new ArchiveScanProgress(
                        ArchiveScanPhase.Cataloging,
                        rowIds.Length,
                        completed,
                        failed,
                        rowIds.Length,
                        completed,
                        fileRecord.RelativePath,
                        result.Notice,
                        0L,
                        "files",
                        true,
                        null));
                }

                string message = string.Format(
                    CultureInfo.CurrentCulture,
                    Main_LocationActions.ControlledWrites_RunControlledWriteBatchAsync_ProcessedSelectedCopFailed_message,
                    completed,
                    completed == 1
                        ? Main_LocationActions.ControlledWrites_RunControlledWriteBatchAsync_Y_Text
                        : Main_LocationActions.ControlledWrites_RunControlledWriteBatchAsync_Ies_Text,
                    failed);
                // Archives are reloaded before the controlled write context is refreshed. The job
                // then completes, and the message becomes the status text.
                await ReloadArchivesAsync(archive.Id, false, null, false, true);
                RefreshControlledWriteContext();
                job.Complete(failed == 0 ? "COMPLETED" : "COMPLETED WITH ERRORS", message);
                StatusMessage = message;
            },
            job => job.RecordNote(string.Format(
                CultureInfo.CurrentCulture,
                Main_LocationActions.ControlledWrites_RunControlledWriteBatchAsync_ArchiveRoot_Text,
                archive.RootPath)),
            null,
            true,
            "legacy.in-session",
            1,
            "{}",
            null,
            CreateFileClaimDefinitions(
                rows.Select(row => row.Record),
                ResourceEffect.UpdateMetadata | ResourceEffect.None | ResourceEffect.ReadContent | ResourceEffect.UpdateDuplicateAuthorization | ResourceEffect.PhysicalWrite | ResourceEffect.DeletePhysicalFile,
                true,
                true),
            null,
            null,
            null,
            null);
    }
}
