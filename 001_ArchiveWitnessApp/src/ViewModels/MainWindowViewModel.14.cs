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
    private ActionAvailability GetInspectorRestoreAvailability()
    {
        // The checks run from cheap local state to licence and resource checks, and the first
        // failing one supplies the tooltip text.
        if (!ShowRestoreActions || SelectedFile is not { } target)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_SelectOneMissingOr_Text);
        if (!target.Record.IsContentProtected)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_MakeThisFileProtected_Text);
        if (target.Record.ApprovedDigest is null)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_ASavedChecksumIs_Text);
        if (_pendingInspectorRestores.Contains(target.Id))
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_ThisFileAlreadyHas_Text);
        if (IsFindingRestoreCandidates)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_SearchingForRestoreCandidates_Text);
        if (SelectedRestoreCandidate is not { } source)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_SearchForAMatching_Text);
        if (!source.Candidate.CanRestore)
            return new(false, default, default, default, default, default, default,
                Text.OperationNoticeText.Render(source.Candidate.Notice));
        // The source archive's live catalog must still be online, available and at the same root
        // path as when the candidate was found. A remount at another path blocks the restore.
        var sourceArchive = Archives.FirstOrDefault(archive => archive.Id == source.Candidate.Archive.Id)?.Catalog;
        if (sourceArchive?.IsOnline != true || sourceArchive.RootState != ArchiveRootState.Available ||
            sourceArchive.RootPath != source.Candidate.Archive.RootPath)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_TheSourceArchiveIs_Text);
        if (!IsWriteEnabledFor(target.Record.ArchiveId))
            return new(false, default, default, default, default, default, default,
                string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_EnableFileChangesFor_Text, target.ArchiveName));
        if (_controlledWrites is null)
            return new(false, default, default, default, default, default, default,
                Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_ControlledArchiveWritesAre_Text);
        var licenseDecision = _licenseGate!.GetDecision(LicenseCapability.ControlledWrite);
        if (!licenseDecision.IsAllowed)
            return new(false, default, default, default, default, default, default,
                Text.OperationNoticeText.Render(licenseDecision.Notice.GetValueOrDefault()));
        return GetActionAvailability(
            new[] { target, source.Row },
            ResourceEffect.ArchiveSchemaRead | ResourceEffect.ArchiveIndexRead | ResourceEffect.ArchiveFileRead |
            ResourceEffect.ArchiveFileCreate | ResourceEffect.ArchiveFileDelete | ResourceEffect.ArchiveFileWrite |
            ResourceEffect.ArchiveDigestRead | ResourceEffect.ArchiveMetadataRead | ResourceEffect.ArchiveIndexWrite |
            ResourceEffect.ArchiveSettingsRead,
            Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_RestoringThisFile_Text,
            Text.Main_LocationActions.Restoration_GetInspectorRestoreAvailability_TheReviewedSourceDestination_Text,
            true, true, true, true);
    }

    [RelayCommand(CanExecute = nameof(CanRestoreSelectedCandidate), AllowConcurrentExecutions = true)]
    private async Task RestoreSelectedCandidateAsync()
    {
        if (!CanRestoreSelectedCandidate || SelectedFile is not { } target ||
            SelectedRestoreCandidate is not { } source)
            return;
        var targetArchive = Archives.FirstOrDefault(archive => archive.Id == target.Record.ArchiveId)?.Catalog;
        if (targetArchive is null)
            return;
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
        NotifyRestoreInspectorActions();
        try
        {
            if (!await _interaction.ConfirmAsync(Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_RestoreThisFile_Text,
                    string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_RestoreFromTheCopy_Text, target.FullPath, source.FullPath), Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_Restore_Text, Cancel))
                return;
            await QueuePeerRestoreAsync(new PeerRestoreRequest(target.Record.ArchiveId,
                target.Id, source.Candidate.Archive.Id, source.Candidate.File.Id, false,
                _clock.UtcNow, review));
        }
        catch (Exception exception)
        {
            await _interaction.ShowMessageAsync(Text.Main_LocationActions.Restoration_RestoreSelectedCandidateAsync_RestoreCouldNotComplete_Text, exception.Message, OkAction);
        }
        finally
        {
            // Always cleared, even after cancel or failure. The candidate search reruns only if
            // the same file and record are still selected, since the restore may have changed what
            // candidates exist.
            _pendingInspectorRestores.Remove(target.Id);
            if (SelectedFile?.Id == target.Id && ReferenceEquals(_restoreInspectorTarget, target.Record))
                await BeginRestoreCandidateLookup(_restoreInspectorTarget!, _restoreSearchAllArchives);
            NotifyRestoreInspectorActions();
        }
    }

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

    public async Task<ArchiveRestoreResult?> QueuePeerRestoreAsync(PeerRestoreRequest request)
    {
        // The licence and writer checks are made before anything is queued. They run again inside
        // the job because the licence can change while the job waits.
        _licenseGate!.Demand(LicenseCapability.ControlledWrite);
        if (_controlledWrites is null)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_ControlledArchiveWritesAre_Text);
        // A default timestamp means the user never confirmed, and such a request is rejected
        // before any catalog reads.
        if (request.ConfirmedAtUtc == default)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheRestoreWasNot_Text);
        // The request holds only ids, so archives and files are reloaded from the store instead of
        // taken from view-model rows that may be stale.
        var archives = await _catalogStore.GetArchivesAsync(CancellationToken.None);
        var targetArchive = archives.FirstOrDefault(archive => archive.Id == request.TargetArchiveId)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheTargetArchiveIs_Text);
        var sourceArchive = archives.FirstOrDefault(archive => archive.Id == request.SourceArchiveId)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSourceArchiveIs_Text);
        var targetFile = await _catalogStore.GetFileAsync(request.TargetFileId, CancellationToken.None)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheTargetFileIs_Text);
        var sourceFile = await _catalogStore.GetFileAsync(request.SourceFileId, CancellationToken.None)
            ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSourceFileIs_Text);
        await ValidateRestoreReviewAsync(request, targetArchive, targetFile, sourceArchive, sourceFile, CancellationToken.None);
        if (!IsWriteEnabledFor(targetArchive.Id))
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_EnableFileChangesFor_Text, targetArchive.Name));
        // The restore policy uses the hashing settings of both archives, since the source copy is
        // read under its own settings and written under the target's.
        var targetSettings = await _archiveSettingsResolver.ResolveAsync(targetArchive, false, CancellationToken.None);
        var sourceSettings = await _archiveSettingsResolver.ResolveAsync(sourceArchive, false, CancellationToken.None);
        var restorePolicy = new ArchiveRestorePolicy(sourceSettings.Hashing, targetSettings.Hashing);
        // The target claim adds create, write and index-write; the source claim stays read-only,
        // so a queued source is locked for reads only. Unlike the availability check, the target
        // claim has no file delete.
        const ResourceEffect mutable = ResourceEffect.ArchiveSchemaRead | ResourceEffect.ArchiveIndexRead | ResourceEffect.ArchiveFileRead |
                                       ResourceEffect.ArchiveFileCreate | ResourceEffect.ArchiveFileWrite | ResourceEffect.ArchiveDigestRead |
                                       ResourceEffect.ArchiveMetadataRead | ResourceEffect.ArchiveIndexWrite;
        const ResourceEffect source = ResourceEffect.ArchiveSchemaRead | ResourceEffect.ArchiveIndexRead | ResourceEffect.ArchiveFileRead |
                                      ResourceEffect.ArchiveDigestRead | ResourceEffect.ArchiveMetadataRead;
        var claims = NormalizeClaimDefinitions(CreateFileClaimDefinitions(new[] { sourceFile }, source, semanticEvidenceRead: true, mutableFileEvidenceRead: false)
            .Concat(CreateFileClaimDefinitions(new[] { targetFile }, mutable, semanticEvidenceRead: true, mutableFileEvidenceRead: true)));
        var configuredResources = new[]
        {
            GetStorageResourceKey(sourceArchive.RootPath, sourceArchive.VolumeIdentity),
            GetStorageResourceKey(targetArchive.RootPath, targetArchive.VolumeIdentity)
        };
        // RunContinuationsAsynchronously stops code after the await from running inline inside the
        // job worker when the result is set.
        var completion = new TaskCompletionSource<ArchiveRestoreResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
        QueueOperation(string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_Restore_Text, targetArchive.Name, targetFile.RelativePath),
            new[] { targetArchive.Id, sourceArchive.Id },
            OperationFacts.ChangesFiles | OperationFacts.ConfirmedWrite | OperationFacts.RepairsOnly | OperationFacts.Transactional |
            (request.ValidateMedia ? OperationFacts.MediaValidated : OperationFacts.None),
            OperationFacts.ChangesFiles | OperationFacts.UpdatesIndex | OperationFacts.RepairsOnly | OperationFacts.Transactional |
            OperationFacts.CompletesRootSession,
            Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_FreshlyCheckingTheSelected_Text,
            async (job, token) =>
            {
                _licenseGate.Demand(LicenseCapability.ControlledWrite);
                // These start as null so the catch block can tell how far the job got before it
                // failed.
                ArchiveWitness.Core.Domain.FileIntegrityRecord targetSnapshot = null!;
                ArchiveWitness.Core.Domain.FileIntegrityRecord sourceSnapshot = null!;
                ArchiveWitness.Core.Services.ArchiveRootIntegrityResult sourceRootIntegrity = null!;
                ArchiveWitness.Core.Services.ArchiveRootIntegrityResult targetRootIntegrity = null!;
                ArchiveWitness.Core.Services.ArchiveRestoreResult restored;
                try
                {
                    targetSnapshot = await _catalogStore.GetFileAsync(targetFile.Id, token)
                        ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSelectedFilesAre_Text);
                    sourceSnapshot = await _catalogStore.GetFileAsync(sourceFile.Id, token)
                        ?? throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSelectedFilesAre_Text);
                    // The queued job runs later than the request was built, so the catalog rows
                    // are read again here and the same review checks repeat against these fresh
                    // snapshots; a file that changed while waiting in the queue fails instead of
                    // being restored from stale facts.
                    await ValidateRestoreReviewAsync(request, targetArchive, targetSnapshot, sourceArchive, sourceSnapshot, token);
                    // A record that keeps its id but now sits at another relative path is refused,
                    // even when every review check passes. Case is ignored, so only a real path
                    // change counts.
                    if (!string.Equals(targetSnapshot.RelativePath, targetFile.RelativePath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSelectedFileHasSince_Text);
                    var seals = await _catalogStore.GetArchiveSealsAsync(new[] { sourceArchive.Id, targetArchive.Id }, token);
                    // The newest unrevoked seal for the target archive is the recovery anchor:
                    // latest SealedAt wins, and Sequence breaks ties between seals made at the
                    // same moment. Seals from the source archive are fetched too but never picked
                    // here.
                    var recoveryAnchor = seals.Where(seal => seal.ArchiveId == targetArchive.Id && seal.Revoked is null)
                        .OrderByDescending(seal => seal.SealedAt)
                        .ThenByDescending(seal => seal.Sequence)
                        .FirstOrDefault();
                    // With no unrevoked seal there is nothing to compare and the restore goes
                    // ahead. With one, its coverage digest must still equal the archive's current
                    // one.
                    if (recoveryAnchor is not null && recoveryAnchor.RelativeCoverageDigest != targetArchive.RelativeCoverageDigest)
                        throw new InvalidOperationException(Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheTargetArchiveCannot_Text);
                    sourceRootIntegrity = await _controlledWrites.RefreshRootConsistencyAsync(sourceArchive.Id, job, collectSealObservations: false, token);
                    // When source and target are the same archive, the one refresh result is
                    // reused instead of running the consistency refresh a second time.
                    targetRootIntegrity = sourceArchive.Id == targetArchive.Id ? sourceRootIntegrity
                        : await _controlledWrites.RefreshRootConsistencyAsync(targetArchive.Id, job, collectSealObservations: false, token);
                    // A new seal is recorded only when the source and target root sessions agree
                    // on a single coverage digest. Null digests are dropped first, so one missing
                    // session still leaves a single value, and two different digests give a length
                    // of two and no seal.
                    var sealCandidates = new[] { sourceRootIntegrity.CandidateFor(sourceArchive.RootPath, token), targetRootIntegrity.CandidateFor(targetArchive.RootPath, token) }
                        .Select(session => session?.RelativeCoverageDigest)
                        .Where(digest => digest is not null)
                        .Cast<uint>()
                        .Distinct()
                        .ToArray();
                    RootConsistencySeal? recordedSeal = null;
                    if (sealCandidates.Length == 1)
                    {
                        // Both results must be Verified with both counts present and must match
                        // the agreed digest. When source and target are the same archive the array
                        // holds the same result twice, so clean can still reach 2 and feed the
                        // same mount signature in twice.
                        var clean = new[] { sourceRootIntegrity, targetRootIntegrity }
                            .Where(result => result?.Outcome == RootVerificationOutcome.Verified &&
                                             result.IndexedRecordCount != null && result.FilesystemEntryCount != null)
                            .Cast<ArchiveRootIntegrityResult>()
                            .Select(result => result.CandidateFor("", token))
                            .Where(session => session?.RelativeCoverageDigest == sealCandidates[0])
                            .ToArray();
                        if (clean.Length == 2)
                            recordedSeal = await _controlledWrites.RecordRootConsistencySealAsync(targetArchive.Id, new[]
                            {
                                new RootConsistencySealSource(clean[0].MountPointSignature!), new RootConsistencySealSource(clean[1].MountPointSignature!)
                            }, sealCandidates[0], token);
                    }
                    // The pre-restore snapshot is taken before the write so a rollback diff can be
                    // saved afterwards. When it cannot be taken the restore still runs, and only a
                    // best-effort warning is written.
                    var previousSnapshot = await ChecksumSnapshotHistory.TryCaptureAsync(_catalogStore, targetArchive.Id, "ArchiveWitness-PreRestore", _clock, token);
                    restored = await _controlledWrites.RestoreQuarantinedFileAsync(new ArchiveRestoreRequest(targetFile.Id, sourceFile.Id,
                        request.ConfirmedAtUtc, request.FollowAlternatePath), job, token);
                    if (previousSnapshot is not null)
                        await ChecksumSnapshotHistory.PersistRollbackDiffAsync(_catalogStore, previousSnapshot, targetSnapshot.RelativePath, targetSnapshot.Id, _clock, token);
                    else
                        await ChecksumSnapshotHistory.WarnBestEffortAsync("before-rollback diff", "archive-store-open", _clock, token);
                    // Each root session is saved with the state digests from the restore result:
                    // the target gets its before and after digests, and the source gets the same
                    // source digest for both because its content is only read. Null sessions are
                    // left out.
                    await _catalogStore.RecordArchiveRootSessionsAsync(
                        new[] { sourceRootIntegrity.CandidateFor(sourceArchive.RootPath, token), targetRootIntegrity.CandidateFor(targetArchive.RootPath, token) }
                            .Select(session => session is null ? null : session with
                            {
                                BeforeArchiveStateDigest = session.ArchiveId == targetArchive.Id ? restored.BeforeTargetStateDigest : restored.SourceStateDigest,
                                AfterArchiveStateDigest = session.ArchiveId == targetArchive.Id ? restored.AfterTargetStateDigest : restored.SourceStateDigest,
                                SealRecordId = recordedSeal?.Id
                            })
                            .Where(session => session is not null).Cast<ArchiveRootConsistencySession>().ToArray(), token);
                }
                catch (Exception exception)
                {
                    // A failure counts as exact only when both root checks were Verified, the
                    // exception is a recognised exact case, and the failure report was saved. Then
                    // the completion is left unset and the job's cancel/fail callback ends the
                    // caller's wait with null; in every other case the awaiting caller gets the
                    // exception. The job itself always rethrows.
                    var exact = sourceRootIntegrity is not null && targetRootIntegrity is not null &&
                        sourceRootIntegrity.CandidateFor(sourceArchive.RootPath, CancellationToken.None) is { Outcome: RootVerificationOutcome.Verified } sourceExact &&
                        targetRootIntegrity.CandidateFor(targetArchive.RootPath, CancellationToken.None) is { Outcome: RootVerificationOutcome.Verified } targetExact &&
                        ControlledWriteLifecycleEvidence.IsExactExceptional(exception) &&
                        await TryPersistOperationReportAsync(job.Range, OperationKind.ControlledWrite,
                            ReportOperationResult.Completed(job.Range), job.Range.Snapshot.CreatedAtUtc,
                            OperationStatus.Failed, new ControlledWriteLifecycleReportEvidence(new[] { sourceExact, targetExact }),
                            _clock.UtcNow, token);
                    if (!exact)
                        completion.TrySetException(exception);
                    throw;
                }
                // Pieces are appended in a fixed order: the preserved previous file, the
                // source-location note, the source update error, and then the summary error.
                var message = Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_RestoredFromCopyAReplaced_Text;
                if (restored.PreviousFilePreservedAt is not null)
                    message += restored.PreviousFileQuarantined
                        ? string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_ThePreviousFileWas_Text, restored.PreviousFilePreservedAt)
                        : string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_SaveACopyOf_Text, restored.PreviousFilePreservedAt);
                if (restored.SourceArchiveUpdatedAt is not null || request.FollowAlternatePath)
                    message += Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheSourceArchiveLocation_Text;
                // The source update error is shown only while the source file record still exists
                // in the catalog.
                if (!string.IsNullOrWhiteSpace(restored.SourceArchiveUpdateError) &&
                    await _catalogStore.GetFileAsync(restored.SourceFile.Id, token) is not null)
                    message += string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_WeCouldNotUpdateThatLocation_Text, restored.SourceArchiveUpdateError);
                if (restored.TargetSummaryError is not null)
                    message += string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheCopyWasRestored_Text, restored.TargetSummaryError);
                ArchiveWitness.Core.Services.OperationReportSaveResult report;
                try
                {
                    report = await SaveOperationReportIfAvailableAsync(
                        difference => new OperationReport(
                            $"archive.{App.OperationTypes.PeerRestore}",
                            restored.ArchiveSummary.Kind,
                            restored.OutcomeState,
                            OperationReportFacts.FromCounts(restored.SourceResult.VerifiedCount, restored.SourceResult.ChangedVerifiedCount, restored.SourceResult.ProblemCount),
                            restored.StartedAt,
                            restored.FinishedAt,
                            difference),
                        restored.StartedAt,
                        restored.FinishedAt,
                        new PeerRestoreReportErrors(restored.TargetSummary.ReportError,
                            restored.RestorePointReportError, restored.SourceResult.ReportError),
                        token);
                }
                catch (Exception exception)
                {
                    // A failure to save the report fails the caller's task too, so the caller
                    // never waits for a result that will not come.
                    completion.TrySetException(exception);
                    throw;
                }
                if (report.FailedMessage is not null)
                    message += Environment.NewLine + string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.Restoration_QueuePeerRestoreAsync_TheOperationCouldNot_Text, report.FailedMessage);
                // Report details are refreshed before the result is set, so a caller resuming on
                // the result sees up-to-date details.
                await QueueReportDetailsRefreshAsync(restored.ArchiveSummary.ArchiveId, restored.Sequence, new ArchiveDetailLoadBudget(500), job, token);
                completion.TrySetResult(restored);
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

    private async Task ValidateRestoreReviewAsync(PeerRestoreRequest request, ArchiveCatalog targetArchive,
        FileIntegrityRecord target, ArchiveCatalog sourceArchive, FileIntegrityRecord source, CancellationToken cancellationToken)
    {
        // The target must be at its expected location, protected and not damaged, and it counts as
        // restorable only when its file or its checksum is missing. The source must be protected
        // and current, and may not be the target itself.
        if (target.Id == source.Id || target.ArchiveId != targetArchive.Id || source.ArchiveId != sourceArchive.Id ||
            !target.IsExpectedLocation || !target.IsContentProtected || target.PresenceState == PresenceState.Damaged ||
            (target.PresenceState != PresenceState.Missing && target.ChecksumState != ChecksumState.Missing) ||
            !source.IsContentProtected || source.PresenceState != PresenceState.Current)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_TheSelectedFilesAre_Text);
        var review = request.Review;
        // A request with no review skips the reviewed-state comparison and checks only the rules
        // above.
        if (review is null)
            return;
        if (ReviewedArchiveFile.FromRecord(target) != review.Target || ReviewedArchiveFile.FromRecord(source) != review.Source ||
            !string.Equals(targetArchive.RootPath, review.TargetRoot, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(sourceArchive.RootPath, review.SourceRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_AReviewedLocationOr_Text);
        if (_catalogStore is not IFileDigestStore digestStore)
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_SavedChecksumEvidenceIs_Text);
        var references = await digestStore.GetActiveFileDigestReferencesAsync(new[] { target.Id, source.Id }, cancellationToken);
        // The active checksum references must be exactly the set reviewed for both files, compared
        // by id order. A review with no target references is always refused.
        if (review.TargetReferences.Count == 0 ||
            !references.OrderBy(reference => reference.Id).SequenceEqual(review.TargetReferences.Concat(review.SourceReferences).OrderBy(reference => reference.Id)))
            throw new InvalidOperationException(Text.Main_LocationActions.Restoration_ValidateRestoreReviewAsync_SavedChecksumsChangedAfter_Text);
    }

    public bool ShowReturnToPreviousLocation => SelectedFile?.CanReviewMove == true;
    public bool CanResolveSelectedLocationFinding =>
        SelectedFile?.CanReviewMove == true && GetActionAvailability(
            new[] { SelectedFile },
            ResourceEffect.ArchiveSchemaRead | ResourceEffect.ArchiveIndexRead | ResourceEffect.ArchiveFileCreate | ResourceEffect.ArchiveFileDelete |
            ResourceEffect.ArchiveFileWrite | ResourceEffect.ArchiveDigestRead | ResourceEffect.ArchiveMetadataRead | ResourceEffect.ArchiveIndexWrite |
            ResourceEffect.ArchiveSettingsRead,
            Text.Main_LocationActions.ControlledWrites_CanResolveSelectedLocationFinding_ResolvingThisLocationFinding_Text, Text.Main_LocationActions.ControlledWrites_CanResolveSelectedLocationFinding_ChecksumFileListOr_Text,
            true, true, true, false).IsAllowed;
    public string LocationDecisionTooltip => CanResolveSelectedLocationFinding
        ? Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_ReviewWhetherTheNew_Text
        : GetActionAvailability(
            SelectedFile is not null ? new[] { SelectedFile } : Array.Empty<FileRowViewModel>(),
            ResourceEffect.ArchiveSchemaRead | ResourceEffect.ArchiveIndexRead | ResourceEffect.ArchiveFileCreate | ResourceEffect.ArchiveFileDelete |
            ResourceEffect.ArchiveFileWrite | ResourceEffect.ArchiveDigestRead | ResourceEffect.ArchiveMetadataRead | ResourceEffect.ArchiveIndexWrite |
            ResourceEffect.ArchiveSettingsRead,
            Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_ResolvingThisLocationFinding_Text, Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_ChecksumFileListOr_Text,
            true, true, true, false).Explanation
          ?? Text.Main_LocationActions.ControlledWrites_LocationDecisionTooltip_NoMoveOrRename_Text;
    public bool CanReturnToPreviousLocation =>
        ShowReturnToPreviousLocation && IsWriteEnabledFor(SelectedFile!.Record.ArchiveId) && GetActionAvailability(
            new[] { SelectedFile },
            ResourceEffect.ArchiveSchemaRead | ResourceEffect.ArchiveIndexRead | ResourceEffect.ArchiveFileCreate | ResourceEffect.ArchiveFileDelete |
            ResourceEffect.ArchiveFileWrite | ResourceEffect.ArchiveDigestRead | ResourceEffect.ArchiveMetadataRead | ResourceEffect.ArchiveIndexWrite |
            ResourceEffect.ArchiveSettingsRead,
            Text.Main_LocationActions.ControlledWrites_CanReturnToPreviousLocation_ReturningThisFile_Text, Text.Main_LocationActions.ControlledWrites_CanReturnToPreviousLocation_ChecksumFileListLocation_Text,
            true, true, true, false).IsAllowed;
    public string ReturnToPreviousLocationTooltip => CanReturnToPreviousLocation
        ? Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationTooltip_MoveTheFileOn_Text
        : GetActionAvailability(
            SelectedFile is not null ? new[] { SelectedFile } : Array.Empty<FileRowViewModel>(),
            ResourceEffect.ArchiveSchemaRead | ResourceEffect.ArchiveIndexRead | ResourceEffect.ArchiveFileCreate | ResourceEffect.ArchiveFileDelete |
            ResourceEffect.ArchiveFileWrite | ResourceEffect.ArchiveDigestRead | ResourceEffect.ArchiveMetadataRead | ResourceEffect.ArchiveIndexWrite |
            ResourceEffect.ArchiveSettingsRead,
            Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationTooltip_ReturningThisFile_Text, Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationTooltip_ChecksumFileListLocation_Text,
            true, true, true, false).Explanation
          ?? ControlledWriteTooltip;

    [RelayCommand]
    private async Task ReturnToPreviousLocationAsync()
    {
        // The row and its id are read before the dialog, and the job reloads both records by id,
        // so a change made while the job was queued is caught by
        // CompleteReviewedLocationMoveAsync.
        if (_controlledWrites is null || SelectedFile?.CanReviewMove != true || !CanReturnToPreviousLocation)
            return;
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
        var candidateId = candidate.Id;
        var expectedId = expected.Id;
        QueueOperation(string.Format(CultureInfo.CurrentCulture, Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_ReturnFile_Text_Variant2, System.IO.Path.GetFileName(candidate.RelativePath)),
            new[] { archive.Id },
            OperationFacts.ChangesFiles | OperationFacts.ConfirmedWrite | OperationFacts.SessionScoped,
            OperationFacts.ChangesFiles | OperationFacts.ConfirmedWrite | OperationFacts.UpdatesIndex | OperationFacts.RepairsOnly | OperationFacts.SessionScoped,
            Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_RecheckingTheReviewedSource_Text,
            async (job, token) =>
            {
                _licenseGate!.Demand(LicenseCapability.ControlledWrite);
                var currentCandidate = await _catalogStore.GetFileAsync(candidateId, token)
                    ?? throw new InvalidOperationException(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheSelectedPossibleMatch_Text);
                var currentExpected = await _catalogStore.GetFileAsync(expectedId, token)
                    ?? throw new InvalidOperationException(Text.Main_LocationActions.ControlledWrites_ReturnToPreviousLocationAsync_TheExpectedFileIs_Text);
                await CompleteReviewedLocationMoveAsync(LocationMoveRequest.ReturnMovedFile(currentCandidate, currentExpected, _clock.UtcNow), job, token);
            },
            _ => { },
            null,
            true,
            "legacy.in-session",
            1,
            "{}",
            null,
            CreateFileClaimDefinitions(new[] { candidate, expected },
                ResourceEffect.ArchiveFileCreate | ResourceEffect.ArchiveFileDelete | ResourceEffect.ArchiveFileWrite |
                ResourceEffect.ArchiveMetadataRead | ResourceEffect.ArchiveIndexWrite,
                semanticEvidenceRead: true, mutableFileEvidenceRead: true),
            null,
            null,
            null,
            null);
    }
}
