/*
 * Restores a protected file in one archive from a matching copy in another archive, and moves a
 * relocated file back to its earlier path. The inspector availability method decides whether the
 * restore button is enabled and what its tooltip says. The relay command confirms with the user,
 * takes a review snapshot of both files, their roots and their checksum references, and passes a
 * request to QueuePeerRestoreAsync. That method reloads everything by id, validates it against the
 * snapshot, builds resource claims and queues a job whose result comes back through a
 * TaskCompletionSource. A set of pending target ids is shared between the availability check and
 * the command, so one file cannot enter a second restore while the first is in flight.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Returns the enabled state and tooltip for the inspector's restore button. Each refusal
    /// builds an ActionAvailability with false, six default values and an explanation text. Only
    /// the last, allowed path defers to GetActionAvailability, which checks both the target and the
    /// source row.
    /// </summary>
    private ActionAvailability GetInspectorRestoreAvailability()
    {
        // The checks run from cheap local state to licence and resource checks, and the first
        // failing one supplies the tooltip text.
        if (!ShowRestoreActions || SelectedFile is not { } target)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_SelectOneMissingOr_Text);
        // Only a content-protected file with a saved approved digest can be restored. These are
        // two separate checks, so each gets its own tooltip.
        if (!target.Record.IsContentProtected)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_MakeThisFileProtected_Text);
        if (target.Record.ApprovedDigest is null)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_ASavedChecksumIs_Text);
        // RestoreSelectedCandidateAsync fills this set while its dialog and queueing are in
        // progress, so a file that is already being restored is refused here.
        if (_pendingInspectorRestores.Contains(target.Id))
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_ThisFileAlreadyHas_Text);
        // Restore is refused while a candidate search is still running. Once the search finishes,
        // a candidate must be selected.
        if (IsFindingRestoreCandidates)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_SearchingForRestoreCandidates_Text);
        if (SelectedRestoreCandidate is not { } source)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_SearchForAMatching_Text);
        // The candidate's own notice explains why it cannot be used, and its rendered text becomes
        // the tooltip.
        if (!source.Candidate.CanRestore)
            return new(false, default, default, default, default, default, default,
                Text.OperationNoticeText.Render(source.Candidate.Notice));
        // The source archive's live catalog must still be online, available and at the same root
        // path as when the candidate was found. A remount at another path blocks the restore.
        var sourceArchive = Archives.FirstOrDefault(archive => archive.Id == source.Candidate.Archive.Id)?.Catalog;
        // If the source archive row is gone, the lookup yields a null catalog, and the != true
        // test treats that the same as offline.
        if (sourceArchive?.IsOnline != true || sourceArchive.RootState != ArchiveRootState.Available ||
            sourceArchive.RootPath != source.Candidate.Archive.RootPath)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_TheSourceArchiveIs_Text);
        // Write permission is checked only for the target archive, because the source is only
        // read.
        if (!IsWriteEnabledFor(target.Record.ArchiveId))
            return new(false, default, default, default, default, default, default,
                string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_EnableFileChangesFor_Text, target.ArchiveName));
        if (_controlledWrites is null)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_ControlledArchiveWritesAre_Text);
        // The licence is checked after the writer check. A decision that carries no notice renders
        // the notice type's default value.
        var licenseDecision = _licenseGate!.GetDecision(LicenseCapability.ControlledWrite);
        if (!licenseDecision.IsAllowed)
            return new(false, default, default, default, default, default, default,
                Text.OperationNoticeText.Render(licenseDecision.Notice.GetValueOrDefault()));
        // Both rows are passed so that the resource check covers the target and the source
        // together. The effect set includes reading content, writing, deleting a file and updating
        // metadata.
        return GetActionAvailability(
            new[] { target, source.Row },
            ResourceEffect.None | ResourceEffect.None | ResourceEffect.ReadContent |
            ResourceEffect.PhysicalWrite | ResourceEffect.DeletePhysicalFile | ResourceEffect.PhysicalWrite |
            ResourceEffect.None | ResourceEffect.None | ResourceEffect.UpdateMetadata |
            ResourceEffect.None,
            Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_RestoringThisFile_Text,
            Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_TheReviewedSourceDestination_Text,
            true, true, true, true);
    }

    /// <summary>
    /// AllowConcurrentExecutions lets a restore for another selected file start while an earlier
    /// one is still awaiting. The per-file pending set, not the command, keeps the same file from
    /// being restored twice.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestoreSelectedCandidate), AllowConcurrentExecutions = true)]
    private async Task RestoreSelectedCandidateAsync()
    {
        // CanRestoreSelectedCandidate is read again because the selection can change between the
        // button state being computed and the command running.
        if (!CanRestoreSelectedCandidate || SelectedFile is not { } target ||
            SelectedRestoreCandidate is not { } source)
            return;
        var targetArchive = Archives.FirstOrDefault(archive => archive.Id == target.Record.ArchiveId)?.Catalog;
        // If the target archive is no longer listed, the command ends silently before any pending
        // state is set.
        if (targetArchive is null)
            return;
        // The review records what the user saw at confirmation. ValidateRestoreReviewAsync later
        // compares freshly loaded state with this snapshot and refuses the restore if anything
        // differs.
        var review = new ArchiveRestoreReview(
            ReviewedArchiveFile.FromRecord(target.Record),
            ReviewedArchiveFile.FromRecord(source.Candidate.File),
            targetArchive.RootPath,
            source.Candidate.Archive.RootPath,
            _restoreCandidatePage!.TargetReferences.ToArray(),
            source.Candidate.References.ToArray());
        // The target is marked pending before the dialog opens, so while it is open the
        // availability check shows the file as already busy.
        _pendingInspectorRestores.Add(target.Id);
        // Raises change notices at once, so the button disables and the tooltip reports the
        // pending restore.
        NotifyRestoreInspectorActions();
        try
        {
            // Declining returns early, but the finally block still clears the pending mark and
            // refreshes the inspector.
            if (!await _interaction.ConfirmAsync(Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_RestoreThisFile_Text,
                    string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_RestoreFromTheCopy_Text, target.FullPath, source.FullPath), Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_Restore_Text, Text.Shared_Common.Dialog_Cancel_Label))
                return;
            // The confirmation time is taken from the clock only after the user agrees.
            // QueuePeerRestoreAsync requires this non-default timestamp. ValidateMedia is passed
            // as false.
            await QueuePeerRestoreAsync(new PeerRestoreRequest(target.Record.ArchiveId,
                target.Id, source.Candidate.Archive.Id, source.Candidate.File.Id, false,
                _clock.UtcNow, review));
        }
        catch (Exception exception)
        {
            // Failures from validation or queueing are shown as a message with the exception text
            // instead of escaping the command.
            await _interaction.ShowMessageAsync(Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_RestoreCouldNotComplete_Text, exception.Message, Text.Shared_Common.Dialog_Ok_Label);
        }
        finally
        {
            // Always cleared, even after cancel or failure. The candidate search reruns only if
            // the same file and record are still selected, since the restore may have changed what
            // candidates exist.
            _pendingInspectorRestores.Remove(target.Id);
            // ReferenceEquals compares record instances, so if the record was reloaded and
            // _restoreInspectorTarget was replaced, the search is not rerun.
            if (SelectedFile?.Id == target.Id && ReferenceEquals(_restoreInspectorTarget, target.Record))
                await BeginRestoreCandidateLookup(_restoreInspectorTarget!, _restoreSearchAllArchives, _restoreCandidateOffset);
            NotifyRestoreInspectorActions();
        }
    }

    /// <summary>
    /// Raises change notices for every restore-inspector property and refreshes the can-execute
    /// state of the four restore commands. Call it whenever the pending set, the candidates or the
    /// selection change.
    /// </summary>
    private void NotifyRestoreInspectorActions()
    {
        foreach (var propertyName in new[]
        {
            nameof(ShowRestoreActions), nameof(HasRestoreCandidates), nameof(RestoreCandidateMessage), nameof(RestoreCandidateDetails),
            nameof(ShowRestoreCandidatePaging), nameof(RestoreCandidatePageText), nameof(CanSearchRestoreCandidates),
            nameof(CanPreviousRestoreCandidates), nameof(RestoreButtonText), nameof(CanNextRestoreCandidates),
            nameof(CanRestoreSelectedCandidate), nameof(InspectorRestoreTooltip)
        })
            OnPropertyChanged(propertyName);
        SearchRestoreCandidatesCommand.NotifyCanExecuteChanged();
        PreviousRestoreCandidatesCommand.NotifyCanExecuteChanged();
        NextRestoreCandidatesCommand.NotifyCanExecuteChanged();
        RestoreSelectedCandidateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Validates a peer restore request against freshly loaded catalog state, queues it as a job
    /// and awaits the job's result. It returns null if the callback passed after the job body sets
    /// the completion first, because TrySetResult keeps only the first result. Any failed
    /// precondition throws InvalidOperationException.
    /// </summary>
    public async Task<ArchiveRestoreResult?> QueuePeerRestoreAsync(PeerRestoreRequest request)
    {
        // The licence and writer checks are made before anything is queued. They run again inside
        // the job because the licence can change while the job waits.
        _licenseGate!.Demand(LicenseCapability.ControlledWrite);
        // Throws before any store access when no controlled writer is configured.
        if (_controlledWrites is null)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_ControlledArchiveWritesAre_Text);
        // A default timestamp means the user never confirmed, and such a request is rejected
        // before any catalog reads.
        if (request.ConfirmedAtUtc == default)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheRestoreWasNot_Text);
        // The request holds only ids, so archives and files are reloaded from the store instead of
        // taken from view-model rows that may be stale.
        var archives = await _catalogStore.GetArchivesAsync(CancellationToken.None);
        // The archives come from the stored list, so an archive removed since the review fails
        // here with a message naming the target or the source.
        var targetArchive = archives.FirstOrDefault(archive => archive.Id == request.TargetArchiveId)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheTargetArchiveIs_Text);
        var sourceArchive = archives.FirstOrDefault(archive => archive.Id == request.SourceArchiveId)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSourceArchiveIs_Text);
        // Each file record is reloaded by id, and a record that has been deleted throws with its
        // own message.
        var targetFile = await _catalogStore.GetFileAsync(request.TargetFileId, CancellationToken.None)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheTargetFileIs_Text);
        var sourceFile = await _catalogStore.GetFileAsync(request.SourceFileId, CancellationToken.None)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSourceFileIs_Text);
        // Validation runs before the write-enabled check, so a stale review is reported even when
        // file changes are disabled.
        await ValidateRestoreReviewAsync(request, targetArchive, targetFile, sourceArchive, sourceFile, CancellationToken.None);
        if (!IsWriteEnabledFor(targetArchive.Id))
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_EnableFileChangesFor_Text, targetArchive.Name));
        // The restore policy uses the hashing settings of both archives, since the source copy is
        // read under its own settings and written under the target's.
        var targetSettings = await _archiveSettingsResolver.ResolveAsync(targetArchive, false, CancellationToken.None);
        var sourceSettings = await _archiveSettingsResolver.ResolveAsync(sourceArchive, false, CancellationToken.None);
        // The source hashing settings are passed first to the policy constructor and the target
        // settings second.
        var restorePolicy = new ArchiveRestorePolicy(sourceSettings.Hashing, targetSettings.Hashing);
        // The target claim adds create, write and index-write; the source claim stays read-only,
        // so a queued source is locked for reads only. Unlike the availability check, the target
        // claim has no file delete.
        const ResourceEffect mutable = ResourceEffect.None | ResourceEffect.None | ResourceEffect.ReadContent |
                                       ResourceEffect.PhysicalWrite | ResourceEffect.PhysicalWrite | ResourceEffect.None |
                                       ResourceEffect.None | ResourceEffect.UpdateMetadata;
        const ResourceEffect source = ResourceEffect.None | ResourceEffect.None | ResourceEffect.ReadContent |
                                      ResourceEffect.None | ResourceEffect.None;
        // Source and target claims are built separately, each with its own effect set, and then
        // merged by NormalizeClaimDefinitions. The last flag is false for the source and true for
        // the target.
        var claims = NormalizeClaimDefinitions(CreateFileClaimDefinitions(new[] { sourceFile }, source, true, false)
            .Concat(CreateFileClaimDefinitions(new[] { targetFile }, mutable, true, true)));
        // Both storage resources are listed, keyed by root path and volume identity, so the job is
        // tied to the volumes of both archives.
        var configuredResources = new[]
        {
            GetStorageResourceKey(sourceArchive.RootPath, sourceArchive.VolumeIdentity),
            GetStorageResourceKey(targetArchive.RootPath, targetArchive.VolumeIdentity)
        };
        // RunContinuationsAsynchronously stops code after the await from running inline inside the
        // job worker when the result is set.
        var completion = new TaskCompletionSource<ArchiveRestoreResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The job title names the target archive and the file's relative path. Both archive ids
        // are passed. Media results are requested only when ValidateMedia is set. The request is
        // stored as JSON under the job kind "archive.transactional-restore".
        QueueOperation(string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_Restore_Text, targetArchive.Name, targetFile.RelativePath),
            new[] { targetArchive.Id, sourceArchive.Id },
            OperationFacts.PhysicalPaths | OperationFacts.PhysicalPaths | OperationFacts.None | OperationFacts.None |
            (request.ValidateMedia ? OperationFacts.MediaResults : OperationFacts.None),
            OperationFacts.PhysicalPaths | OperationFacts.Inventory | OperationFacts.None | OperationFacts.None |
            OperationFacts.ArchiveRoot,
            Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_FreshlyCheckingTheSelected_Text,
            async (job, token) =>
            {
                _licenseGate.Demand(LicenseCapability.ControlledWrite);
                // The preloaded records, the policy and the completion source go to
                // RunPeerRestoreJobAsync, which receives the completion source in order to report
                // the result.
                await RunPeerRestoreJobAsync(job, sourceArchive, sourceFile, targetArchive, targetFile, request, restorePolicy, completion, token);
            },
            _ => completion.TrySetResult(null),
            null,
            false,
            "archive.transactional-restore",
            1,
            System.Text.Json.JsonSerializer.Serialize(request),
            configuredResources,
            claims,
            null,
            null,
            null,
            null);
        // ConfigureAwait(true) brings the continuation back to the UI context, which the caller's
        // property updates need.
        return await completion.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// Throws InvalidOperationException unless the reloaded target and source form a valid restore
    /// pair. When a review is present, they must also match it exactly.
    /// </summary>
    private async Task ValidateRestoreReviewAsync(PeerRestoreRequest request, ArchiveCatalog targetArchive,
        FileIntegrityRecord target, ArchiveCatalog sourceArchive, FileIntegrityRecord source, CancellationToken cancellationToken)
    {
        // The target must be at its expected location, protected and not damaged, and it counts as
        // restorable only when its file or its checksum is missing. The source must be protected
        // and current, and may not be the target itself.
        if (target.Id == source.Id || target.ArchiveId != targetArchive.Id || source.ArchiveId != sourceArchive.Id ||
            !target.IsExpectedLocation || !target.IsContentProtected || target.PresenceState == PresenceState.AcceptedMissing ||
            (target.PresenceState != PresenceState.Missing && target.ChecksumState != ChecksumState.Mismatch) ||
            !source.IsContentProtected || source.PresenceState != PresenceState.Present)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_TheSelectedFilesAre_Text);
        var review = request.Review;
        // A request with no review skips the reviewed-state comparison and checks only the rules
        // above.
        if (review is null)
            return;
        // Records are compared through fresh ReviewedArchiveFile snapshots. Root paths are
        // compared ignoring case, so a root that differs only in letter case still matches.
        if (ReviewedArchiveFile.FromRecord(target) != review.Target || ReviewedArchiveFile.FromRecord(source) != review.Source ||
            !string.Equals(targetArchive.RootPath, review.TargetRoot, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(sourceArchive.RootPath, review.SourceRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_AReviewedLocationOr_Text);
        // Checking the references needs a store that also serves digest references. Without one
        // the review cannot be confirmed and is refused.
        if (_catalogStore is not IFileDigestStore digestStore)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_SavedChecksumEvidenceIs_Text);
        // The active references for both files come back in one list, so they are compared against
        // the union of the reviewed target and source references. For example, reviewed target
        // references with ids 3 and 1 and a source reference with id 7 pass only if the store
        // returns exactly ids 1, 3 and 7, each equal to its reviewed copy.
        var references = await digestStore.GetActiveFileDigestReferencesAsync(new[] { target.Id, source.Id }, cancellationToken);
        // The active checksum references must be exactly the set reviewed for both files, compared
        // by id order. A review with no target references is always refused.
        if (review.TargetReferences.Count == 0 ||
            !references.OrderBy(reference => reference.Id).SequenceEqual(review.TargetReferences.Concat(review.SourceReferences).OrderBy(reference => reference.Id)))
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_SavedChecksumsChangedAfter_Text);
    }

    /// <summary>
    /// The return action is shown only when the selected row is a reviewable move candidate.
    /// </summary>
    public bool ShowReturnToPreviousLocation => SelectedFile?.CanReviewMove == true;
    /// <summary>
    /// Requires a reviewable move and a successful resource check on the selected row. Unlike
    /// CanReturnToPreviousLocation, it does not test write enablement.
    /// </summary>
    public bool CanResolveSelectedLocationFinding =>
        SelectedFile?.CanReviewMove == true && GetActionAvailability(
            new[] { SelectedFile },
            ResourceEffect.None | ResourceEffect.None | ResourceEffect.PhysicalWrite | ResourceEffect.DeletePhysicalFile |
            ResourceEffect.PhysicalWrite | ResourceEffect.None | ResourceEffect.None | ResourceEffect.UpdateMetadata |
            ResourceEffect.None,
            Text.Main_LocationActions.ControlledWrites_CanResolveSelectedLocationFinding_ResolvingThisLocationFinding_Text, Text.Main_LocationActions.ControlledWrites_CanResolveSelectedLocationFinding_ChecksumFileListOr_Text,
            true, true, true, false).IsAllowed;
    /// <summary>
    /// Uses the success text when the action is allowed. Otherwise it uses the availability
    /// explanation, falling back to a fixed text when there is none. With no selection, the check
    /// runs on an empty row set.
    /// </summary>
    public string LocationDecisionTooltip => CanResolveSelectedLocationFinding
        ? Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_ReviewWhetherTheNew_Text
        : GetActionAvailability(
            SelectedFile is not null ? new[] { SelectedFile } : Array.Empty<FileRowViewModel>(),
            ResourceEffect.None | ResourceEffect.None | ResourceEffect.PhysicalWrite | ResourceEffect.DeletePhysicalFile |
            ResourceEffect.PhysicalWrite | ResourceEffect.None | ResourceEffect.None | ResourceEffect.UpdateMetadata |
            ResourceEffect.None,
            Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_ResolvingThisLocationFinding_Text, Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_ChecksumFileListOr_Text,
            true, true, true, false).Explanation
          ?? Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_NoMoveOrRename_Text;
    /// <summary>
    /// SelectedFile! cannot be null here, because ShowReturnToPreviousLocation is true only for a
    /// selected file and &amp;&amp; stops evaluation before the dereference.
    /// </summary>
    public bool CanReturnToPreviousLocation =>
        ShowReturnToPreviousLocation && IsWriteEnabledFor(SelectedFile!.Record.ArchiveId) && GetActionAvailability(
            new[] { SelectedFile },
            ResourceEffect.None | ResourceEffect.None | ResourceEffect.PhysicalWrite | ResourceEffect.DeletePhysicalFile |
            ResourceEffect.PhysicalWrite | ResourceEffect.None | ResourceEffect.None | ResourceEffect.UpdateMetadata |
            ResourceEffect.None,
            Text.Main_LocationActions.ControlledWrites_CanReturnToPreviousLocation_ReturningThisFile_Text, Text.Main_LocationActions.ControlledWrites_CanReturnToPreviousLocation_ChecksumFileListLocation_Text,
            true, true, true, false).IsAllowed;
    /// <summary>
    /// Falls back to the general controlled-write tooltip when the availability check gives no
    /// explanation.
    /// </summary>
    public string ReturnToPreviousLocationTooltip => CanReturnToPreviousLocation
        ? Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationTooltip_MoveTheFileOn_Text
        : GetActionAvailability(
            SelectedFile is not null ? new[] { SelectedFile } : Array.Empty<FileRowViewModel>(),
            ResourceEffect.None | ResourceEffect.None | ResourceEffect.PhysicalWrite | ResourceEffect.DeletePhysicalFile |
            ResourceEffect.PhysicalWrite | ResourceEffect.None | ResourceEffect.None | ResourceEffect.UpdateMetadata |
            ResourceEffect.None,
            Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationTooltip_ReturningThisFile_Text, Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationTooltip_ChecksumFileListLocation_Text,
            true, true, true, false).Explanation
          ?? ControlledWriteTooltip;

    [RelayCommand]
    private async Task ReturnToPreviousLocationAsync()
    {
        // The row and its id are read before the dialog, and the job reloads both records by id,
        // so a change made while the job was queued is caught there.
        if (_controlledWrites is null || SelectedFile?.CanReviewMove != true || !CanReturnToPreviousLocation)
            return;
        // The candidate is reloaded from the store, and its RelatedExpectedFileId names the file
        // it should return to. A missing link or a missing expected file throws out of the
        // command.
        var candidate = await _catalogStore.GetFileAsync(SelectedFile.Id, CancellationToken.None)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheSelectedPossibleMatch_Text);
        var expected = await _catalogStore.GetFileAsync(candidate.RelatedExpectedFileId
            ?? throw new InvalidOperationException(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheExpectedSourceRelationship_Text), CancellationToken.None)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheExpectedFileIs_Text);
        var archive = await GetArchiveAsync(candidate.ArchiveId);
        if (!await _interaction.ConfirmAsync(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_ReturnThisFileTo_Text,
                new UserDialogContent(string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_MoveThisFileBack_Text, candidate.RelativePath, expected.RelativePath),
                    Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_BeforeMovingTheFile_Text), Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_ReturnFile_Text, Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_Cancel_Text))
            return;
        // The job captures only these ids. The claim definitions further down are still built from
        // the records loaded before confirmation.
        var candidateId = candidate.Id;
        var expectedId = expected.Id;
        // The job is queued against the candidate's archive only. Its claim covers both the
        // candidate and the expected file, and its completion callback does nothing.
        QueueOperation(string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_ReturnFile_Text_Variant2, System.IO.Path.GetFileName(candidate.RelativePath)),
            new[] { archive.Id },
            OperationFacts.PhysicalPaths | OperationFacts.PhysicalPaths | OperationFacts.None,
            OperationFacts.PhysicalPaths | OperationFacts.PhysicalPaths | OperationFacts.Inventory | OperationFacts.None | OperationFacts.None,
            Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_RecheckingTheReviewedSource_Text,
            async (job, token) =>
            {
                // The licence is demanded again when the job actually runs.
                _licenseGate!.Demand(LicenseCapability.ControlledWrite);
                var currentCandidate = await _catalogStore.GetFileAsync(candidateId, token)
                    ?? throw new InvalidOperationException(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheSelectedPossibleMatch_Text);
                var currentExpected = await _catalogStore.GetFileAsync(expectedId, token)
                    ?? throw new InvalidOperationException(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheExpectedFileIs_Text);
                // Passes the reloaded ids and the archive loaded before confirmation to the
                // ReturnToPreviousLocationAsync overload that takes the job. The reloads above
                // serve to fail early if either file has disappeared.
                await ReturnToPreviousLocationAsync(job, currentCandidate.Id, currentExpected.Id, archive, token);
            },
            _ => { },
            null,
            true,
            "legacy.in-session",
            1,
            "{}",
            null,
            CreateFileClaimDefinitions(new[] { candidate, expected },
                ResourceEffect.PhysicalWrite | ResourceEffect.DeletePhysicalFile | ResourceEffect.PhysicalWrite |
                ResourceEffect.None | ResourceEffect.UpdateMetadata,
                true, true),
            null,
            null,
            null,
            null);
    }
}
