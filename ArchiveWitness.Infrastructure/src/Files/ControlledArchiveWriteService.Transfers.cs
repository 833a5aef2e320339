/*
 * Carries out verified file transfers between archive roots. Every path is resolved inside its
 * root, a write intent is audited before anything changes, and the content goes through a single
 * hashing copy into a stage that is read again before it is moved or swapped in. The installed
 * file is then hashed once more and rolled back on a mismatch. CopyVerifiedFileAsync can hand its
 * prepared result to a caller hook before installing; RecoverVerifiedCopyAsync finishes from that
 * saved result, and DiscardCopyStageAsync and DiscardCopyRollbackAsync clean up afterwards.
 * Renames, removals and peer restores follow the same order: check against the review, audit, act,
 * verify, record.
 */
using System.Globalization;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

/// <summary>
/// The verified transfers of the write service: copy with verification (clone and sync), recovery
/// of an interrupted installation, reviewed renames and removals, and restoration from a peer.
/// Every transfer writes into a stage file beside its destination first, verifies the stage, and
/// only then installs it; a replaced file is kept as a rollback backup until the caller has
/// committed its catalogue change and discards it.
/// </summary>
public sealed partial class ControlledArchiveWriteService
{
    /// <summary>
    /// Performs both the hashing copy into a stage and every standalone re-read used for
    /// verification.
    /// </summary>
    private readonly IFileCopyHasher _hasher;
    /// <summary>
    /// Optional: a restore that asks for media validation fails early when this is absent, and
    /// otherwise only stages it supports are tested.
    /// </summary>
    private readonly IMediaValidator? _mediaValidator;

    /// <summary>
    /// Returns an unverified result rather than throwing when the content does not check out (an
    /// unreadable source, a digest mismatch, a differing stage or target). Precondition failures
    /// and I/O errors throw instead, after the stage is removed unless installation already
    /// happened.
    /// </summary>
    public async Task<ArchiveCopyResult> CopyVerifiedFileAsync(
        ArchiveCatalog sourceArchive,
        ArchiveCatalog targetArchive,
        string relativePath,
        Guid operationId,
        HashingOptions hashing,
        DateTimeOffset confirmedAtUtc,
        IProgress<HashProgress>? progress,
        CancellationToken cancellationToken,
        Func<ArchiveCopyResult, CancellationToken, Task>? beforeInstall = null,
        string? targetRelativePath = null,
        IReadOnlyList<FileDigestValue>? requiredSourceDigests = null,
        ReviewedArchiveFile? replacement = null,
        bool overwriteWithoutRecovery = false,
        IReadOnlyList<FileDigestValue>? observedSourceDigests = null)
    {
        ArgumentNullException.ThrowIfNull(sourceArchive);
        ArgumentNullException.ThrowIfNull(targetArchive);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        ArgumentNullException.ThrowIfNull(hashing);
        EnsureConfirmation(confirmedAtUtc);
        EnsureWriteEnabled(targetArchive);
        // Overwriting without recovery applies only to a replacement; asking for it on a new copy
        // is refused before anything is recorded.
        if (overwriteWithoutRecovery && replacement is null)
        {
            throw new InvalidOperationException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_OverwriteWithoutRecoveryRequires_Text));
        }

        // Without a target path the copy keeps the source's relative path in the target archive.
        var targetRelative = targetRelativePath ?? relativePath;
        var sourcePath = ResolveContainedFilePath(sourceArchive.RootPath, relativePath);
        var targetPath = ResolveContainedFilePath(targetArchive.RootPath, targetRelative);
        // Derived from the target path and operation id, so a retry of the same operation reuses
        // the same stage name and RecoverVerifiedCopyAsync can compute it again.
        var stagePath = StagePath(targetPath, operationId);
        // Checked before the audit, so a destination that already differs is refused without an
        // intent entry.
        EnsureDestinationAsReviewed(targetPath, replacement);

        // The intent is recorded before the stage exists; if recording throws, nothing has been
        // written to the target archive.
        await _auditStore.RecordAsync(
                new ArchiveWriteAuditEntry(
                    operationId,
                    "archive.write_intent",
                    targetArchive.Id,
                    replacement?.FileId,
                    confirmedAtUtc,
                    new
                    {
                        Operation = replacement is null ? "copy_verified_file" : "replace_verified_file",
                        SourceArchive = sourceArchive.Id,
                        SourceFile = relativePath,
                        TargetFile = targetRelative,
                        Replacement = replacement,
                        OverwriteWithoutRecovery = overwriteWithoutRecovery
                    }),
                cancellationToken)
            .ConfigureAwait(false);

        // Tells the catch whether the stage still exists: after installation it has become the
        // target and must not be deleted.
        var installed = false;
        string? backupPath = null;
        try
        {
            // One read of the source both hashes it and fills the stage, with every algorithm the
            // caller's evidence names.
            var copyHashing = WithAlgorithms(hashing, (requiredSourceDigests ?? []).Concat(observedSourceDigests ?? []).Select(static digest => digest.Algorithm));
            // A read failure returns a failed result carrying the hasher's error text rather than
            // throwing.
            var sourceRead = await CopyToStageAsync(sourcePath, stagePath, copyHashing, Phase(progress, FileCopyPhase.Copying), cancellationToken).ConfigureAwait(false);
            if (!sourceRead.IsSuccess)
            {
                DeleteQuietly(stagePath);
                return await CopyFailedAsync(operationId, targetArchive, sourceRead, null, Notice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_SourceCouldNotBe_Text, sourceRead.Error)).ConfigureAwait(false);
            }

            // A mismatch with the observed digests fails at once, without the confirming re-read
            // used below for required digests.
            if (observedSourceDigests is { Count: > 0 } && !Matches(sourceRead, observedSourceDigests))
            {
                DeleteQuietly(stagePath);
                return await CopyFailedAsync(operationId, targetArchive, sourceRead, null, Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_SourceNoLongerMatches_Text)).ConfigureAwait(false);
            }

            // Assigned only on the failing branch below, where it is returned with the failure so
            // the caller sees both reads.
            HashResult? confirming = null;
            if (requiredSourceDigests is { Count: > 0 } && !Matches(sourceRead, requiredSourceDigests))
            {
                // A source that differs from its saved evidence is read once more: the same bytes
                // twice mean the source itself differs, different bytes mean it is changing.
                confirming = await _hasher.ComputeSha256Async(sourcePath, copyHashing, Phase(progress, FileCopyPhase.ConfirmingSource), cancellationToken).ConfigureAwait(false);
                // The stage is discarded whatever the second read shows, since this copy does not
                // continue.
                DeleteQuietly(stagePath);
                // Example: the first read gives digest A, the evidence says B; a confirming read
                // of A means the source really differs, while a read of C, or a failed read, means
                // it is changing.
                var reason = confirming.IsSuccess && SameContent(sourceRead, confirming)
                    ? OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_TheSourceDifferedFrom_Text
                    : OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_TheSourceChangedBetween_Text;
                return await CopyFailedAsync(operationId, targetArchive, sourceRead, null, Text(reason), confirming).ConfigureAwait(false);
            }

            // Without this step the installed copy would carry the time of the copy instead of the
            // source's modification time.
            File.SetLastWriteTimeUtc(stagePath, sourceRead.LastWriteTimeUtc.UtcDateTime);
            // The verifying reads compute every algorithm the source read produced, so SameContent
            // always has shared algorithms to compare.
            var verifyHashing = WithAlgorithms(hashing, DigestAlgorithms(sourceRead));
            var stageRead = await _hasher.ComputeSha256Async(stagePath, verifyHashing, Phase(progress, FileCopyPhase.VerifyingStagedCopy), cancellationToken).ConfigureAwait(false);
            if (!SameContent(sourceRead, stageRead))
            {
                DeleteQuietly(stagePath);
                return await CopyFailedAsync(operationId, targetArchive, sourceRead, stageRead, Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_CopyVerificationFailed_Text)).ConfigureAwait(false);
            }

            // A backup is kept only for a recoverable replacement: a new file has nothing to keep,
            // and an unrecoverable overwrite gives up the old bytes.
            var keepsBackup = replacement is not null && !overwriteWithoutRecovery;
            backupPath = keepsBackup ? BackupPath(targetPath, operationId) : null;
            // This is the not-yet-verified result the hook persists; its backup path is relative
            // to the archive root so recovery can resolve it inside the same root.
            var prepared = new ArchiveCopyResult(
                operationId,
                false,
                sourceRead,
                stageRead,
                Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_CopyVerifiedInstallationPending_Text),
                backupPath is null ? null : Path.GetRelativePath(Path.GetFullPath(targetArchive.RootPath), backupPath),
                keepsBackup,
                overwriteWithoutRecovery,
                confirming);
            if (beforeInstall is not null)
            {
                // The caller saves the prepared copy first, so an interruption during installation
                // can be finished by RecoverVerifiedCopyAsync.
                await beforeInstall(prepared, cancellationToken).ConfigureAwait(false);
            }

            // Checked again because the reads and the hook took time; a change in the meantime
            // throws here and the catch deletes the stage.
            EnsureDestinationAsReviewed(targetPath, replacement);
            // Three ways to install: a new file is moved into place, an unrecoverable overwrite
            // replaces the target outright, and a recoverable replacement swaps the stage in while
            // keeping the old file at the backup path.
            if (replacement is null)
            {
                await _fileOperations.MoveAsync(stagePath, targetPath, cancellationToken).ConfigureAwait(false);
            }
            else if (overwriteWithoutRecovery)
            {
                File.Move(stagePath, targetPath, overwrite: true);
            }
            else
            {
                await _fileOperations.ReplaceStagedFileAsync(stagePath, targetPath, backupPath!, cancellationToken).ConfigureAwait(false);
            }
            // From here on the catch leaves the stage alone, because it is now the target.
            installed = true;

            // Runs with CancellationToken.None, so a cancellation cannot leave an installed file
            // unverified.
            var targetRead = await _hasher.ComputeSha256Async(targetPath, verifyHashing, Phase(progress, FileCopyPhase.VerifyingCopy), CancellationToken.None).ConfigureAwait(false);
            if (!SameContent(sourceRead, targetRead))
            {
                // Restores the backup when one exists. With overwriteWithoutRecovery the backup
                // path is null, so the mismatching target is deleted the way a new file would be.
                RollBackInstallation(targetPath, backupPath);
                return await CopyFailedAsync(operationId, targetArchive, sourceRead, targetRead, Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_CopyVerificationFailedDestination_Text), confirming).ConfigureAwait(false);
            }

            // RollbackCleanupRequired stays as prepared, so a kept backup remains until the caller
            // commits and calls DiscardCopyRollbackAsync.
            var verified = prepared with
            {
                CopyVerified = true,
                TargetRead = targetRead,
                Message = Text(replacement is null
                    ? OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_CopyVerified_Text
                    : overwriteWithoutRecovery
                        ? OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyWithoutRecoveryAsync_ReplacementVerifiedNoRecovery_Text
                        : OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_ReplacementVerified_Text),
            };
            await RecordCompletedAsync(operationId, targetArchive, replacement?.FileId, new { Operation = "copy_verified_file", TargetFile = targetRelative, verified.BackupRelativePath }).ConfigureAwait(false);
            return verified;
        }
        catch (Exception exception)
        {
            // The failure is recorded best-effort and the original exception is rethrown, so
            // cancellation propagates as well.
            if (!installed)
            {
                DeleteQuietly(stagePath);
            }
            await RecordFailureBestEffortAsync(operationId, targetArchive, replacement?.FileId, "copy_verified_file", exception, installed, false, sourcePath, targetPath, new { BackupPath = backupPath }).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Finishes a copy from its saved prepared result. If the stage still exists it is installed
    /// according to the target's state, then the target is hashed and compared with the saved
    /// source read. A match gives a verified result; a mismatch gives an unverified one, after the
    /// replaced file has been put back when its backup remains.
    /// </summary>
    public async Task<ArchiveCopyResult> RecoverVerifiedCopyAsync(
        ArchiveCatalog targetArchive,
        string relativePath,
        ArchiveCopyResult prepared,
        HashingOptions hashing,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(targetArchive);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(hashing);
        EnsureWriteEnabled(targetArchive);
        // Without a successful saved source read there is nothing to verify the target against, so
        // recovery refuses.
        if (prepared.SourceRead is not { IsSuccess: true } sourceRead)
        {
            throw new InvalidOperationException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_RecoverVerifiedCopyAsync_TheSavedCopyPreparation_Text));
        }

        // The stage is found only when relativePath and the operation id are the ones the copy
        // used for its target.
        var targetPath = ResolveContainedFilePath(targetArchive.RootPath, relativePath);
        var stagePath = StagePath(targetPath, prepared.OperationId);
        // Null when the prepared copy kept no backup.
        var backupPath = prepared.BackupRelativePath is null ? null : ResolveContainedFilePath(targetArchive.RootPath, prepared.BackupRelativePath);
        if (File.Exists(stagePath))
        {
            // The stage is still there, so the installation did not finish; it is finished now in
            // the way the prepared copy describes.
            if (!File.Exists(targetPath))
            {
                await _fileOperations.MoveAsync(stagePath, targetPath, cancellationToken).ConfigureAwait(false);
            }
            else if (prepared.OverwriteWithoutRecovery)
            {
                File.Move(stagePath, targetPath, overwrite: true);
            }
            else if (backupPath is not null && !File.Exists(backupPath))
            {
                await _fileOperations.ReplaceStagedFileAsync(stagePath, targetPath, backupPath, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_RecoverVerifiedCopyAsync_InterruptedOverwriteCouldNot_Message));
            }
        }

        // With no stage left this simply checks whatever is at the target against the saved source
        // read.
        var targetRead = await _hasher.ComputeSha256Async(targetPath, WithAlgorithms(hashing, DigestAlgorithms(sourceRead)), null, cancellationToken).ConfigureAwait(false);
        // Measured before any restore below, and it decides both the rollback and the message.
        var backupKept = backupPath is not null && File.Exists(backupPath);
        // On success the backup path is reported only while the file still exists, and cleanup is
        // required exactly then.
        if (SameContent(sourceRead, targetRead))
        {
            await RecordCompletedAsync(prepared.OperationId, targetArchive, null, new { Operation = "recover_verified_copy", TargetFile = relativePath }).ConfigureAwait(false);
            return prepared with
            {
                CopyVerified = true,
                TargetRead = targetRead,
                Message = Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_RecoverVerifiedCopyAsync_RecoveredAndVerifiedInstalled_Message),
                BackupRelativePath = backupKept ? prepared.BackupRelativePath : null,
                RollbackCleanupRequired = backupKept,
            };
        }

        // The installed bytes are not the verified copy: the replaced file comes back when its
        // backup is still there.
        if (backupKept)
        {
            // The backup is moved back over the unverified target.
            File.Move(backupPath!, targetPath, overwrite: true);
        }
        // Backup fields are cleared because the backup has either been consumed by the restore or
        // was never there.
        return prepared with
        {
            CopyVerified = false,
            TargetRead = targetRead,
            Message = Text(backupKept
                ? OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_RecoverVerifiedCopyAsync_TheInstalledCopyCould_Text
                : OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_RecoverVerifiedCopyAsync_TheRetainedReplacementBackup_Text),
            BackupRelativePath = null,
            RollbackCleanupRequired = false,
        };
    }

    /// <summary>
    /// Deletes the leftover stage of an operation; a missing stage is not an error. The work is
    /// synchronous and a completed task is returned.
    /// </summary>
    public Task DiscardCopyStageAsync(
        ArchiveCatalog targetArchive,
        string relativePath,
        Guid operationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(targetArchive);
        // Cancellation is checked only once, before any work starts.
        cancellationToken.ThrowIfCancellationRequested();
        // Throws a cleanup-specific message when file changes are off for the archive.
        if (!_writeAccess.IsWriteEnabled(targetArchive.Id, targetArchive.RootPath))
        {
            throw new UnauthorizedAccessException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_DiscardCopyStageAsync_CopyStageCleanupRequires_Text));
        }
        var stagePath = StagePath(ResolveContainedFilePath(targetArchive.RootPath, relativePath), operationId);
        if (File.Exists(stagePath))
        {
            File.Delete(stagePath);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes a copy's rollback backup once the caller has committed. A result without a backup
    /// path, or a backup already gone, returns without doing anything, so repeated calls do no
    /// harm.
    /// </summary>
    public Task DiscardCopyRollbackAsync(
        ArchiveCatalog targetArchive,
        string relativePath,
        ArchiveCopyResult prepared,
        ReviewedArchiveFile original,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(targetArchive);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(original);
        cancellationToken.ThrowIfCancellationRequested();
        if (prepared.BackupRelativePath is null)
        {
            return Task.CompletedTask;
        }
        if (!_writeAccess.IsWriteEnabled(targetArchive.Id, targetArchive.RootPath))
        {
            throw new UnauthorizedAccessException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_DiscardCopyRollbackAsync_TemporaryRollbackCleanupRequires_Text));
        }

        string backupPath;
        // A backup path that does not resolve inside the root is reported with a rollback-specific
        // message.
        try
        {
            backupPath = ResolveContainedFilePath(targetArchive.RootPath, prepared.BackupRelativePath);
        }
        catch (UnauthorizedAccessException)
        {
            throw new UnauthorizedAccessException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_DiscardCopyRollbackAsync_TheTemporaryRollbackPath_Text));
        }
        if (!File.Exists(backupPath))
        {
            return Task.CompletedTask;
        }

        // Only the file that was replaced is removed: the backup must still be the reviewed
        // original.
        var metadata = _fileOperations.GetMetadata(backupPath);
        // Example: the original was reviewed at 1048576 bytes with time T; a backup of another
        // size or time is refused and left in place.
        if (metadata.Size != original.Size || metadata.LastWriteTimeUtc != original.LastWriteTimeUtc)
        {
            throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_DiscardCopyRollbackAsync_TheTemporaryRollbackFile_Text));
        }
        File.Delete(backupPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves the target archive's file from target.RelativePath to the destination after checking
    /// that the source and target still match their reviewed metadata, and that the destination is
    /// free. It then reads the moved file and requires every expected digest to match. The read is
    /// returned.
    /// </summary>
    public async Task<HashResult> RenameReviewedFileAsync(
        ArchiveCatalog sourceArchive,
        ReviewedArchiveFile source,
        ArchiveCatalog targetArchive,
        ReviewedArchiveFile target,
        string destinationRelativePath,
        IReadOnlyList<FileDigestValue> expectedDigests,
        HashingOptions hashing,
        Guid operationId,
        DateTimeOffset confirmedAtUtc,
        bool recover,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sourceArchive);
        ArgumentNullException.ThrowIfNull(targetArchive);
        ArgumentNullException.ThrowIfNull(hashing);
        // A rename needs both reviewed files and at least one expected digest; otherwise the moved
        // file could not be verified.
        if (source is null || target is null || expectedDigests is null || expectedDigests.Count == 0)
        {
            throw new InvalidOperationException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_RenameRequiresAReviewed_Text));
        }
        EnsureConfirmation(confirmedAtUtc);
        if (!_writeAccess.IsWriteEnabled(targetArchive.Id, targetArchive.RootPath))
        {
            throw new UnauthorizedAccessException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_EnableFileChangesFor_Text));
        }

        var oldPath = ResolveContainedFilePath(targetArchive.RootPath, target.RelativePath);
        var newPath = ResolveContainedFilePath(targetArchive.RootPath, destinationRelativePath);
        // Compared with PathComparison, so two spellings that resolve to the same file are
        // refused.
        if (string.Equals(oldPath, newPath, PathComparison))
        {
            throw new InvalidOperationException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_RenamePathsMustDiffer_Text));
        }
        // Adds each expected digest's algorithm, so Matches can find a value for every one of
        // them.
        var verifyHashing = WithAlgorithms(hashing, expectedDigests.Select(static digest => digest.Algorithm));

        // A resumed rename whose move already happened only needs the moved file checked.
        if (recover && !File.Exists(oldPath) && File.Exists(newPath))
        {
            // No intent is audited on this path, since nothing is moved.
            var recovered = await _hasher.ComputeSha256Async(newPath, verifyHashing, null, cancellationToken).ConfigureAwait(false);
            if (!recovered.IsSuccess || !Matches(recovered, expectedDigests))
            {
                throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_TheInterruptedRenameS_Text));
            }
            return recovered;
        }

        // The renamed source must still be as reviewed, when its archive is reachable.
        var sourcePath = ResolveContainedFilePath(sourceArchive.RootPath, source.RelativePath);
        // When the source root is absent, the source check is skipped; the target check below
        // always runs.
        if (Directory.Exists(sourceArchive.RootPath) && !MetadataMatches(sourcePath, source.Size, source.LastWriteTimeUtc))
        {
            throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_TheRenamedSourceChanged_Text));
        }
        if (!MetadataMatches(oldPath, target.Size, target.LastWriteTimeUtc))
        {
            throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_TheCounterpartChangedAfter_Text));
        }
        // The destination must be free of both files and folders.
        if (File.Exists(newPath) || Directory.Exists(newPath))
        {
            throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_TheNewRenamePath_Text));
        }

        await _auditStore.RecordAsync(
                new ArchiveWriteAuditEntry(
                    operationId,
                    "archive.write_intent",
                    targetArchive.Id,
                    target.FileId,
                    confirmedAtUtc,
                    new { Operation = "sync_rename", From = target.RelativePath, To = destinationRelativePath, Source = source }),
                cancellationToken)
            .ConfigureAwait(false);
        await _fileOperations.MoveAsync(oldPath, newPath, cancellationToken).ConfigureAwait(false);

        // After the move the file is read again; the caller pauses rather than fails when this
        // throws, so the move is never lost.
        var read = await _hasher.ComputeSha256Async(newPath, verifyHashing, null, CancellationToken.None).ConfigureAwait(false);
        // The failure is recorded with the change marked as done, since the move already happened,
        // and then thrown.
        if (!read.IsSuccess || !Matches(read, expectedDigests))
        {
            await RecordFailureBestEffortAsync(operationId, targetArchive, target.FileId, "sync_rename", new IOException(read.Error ?? "digest mismatch"), true, false, oldPath, newPath).ConfigureAwait(false);
            throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_SyncRename_RenameReviewedFileAsync_TheMovedFileChanged_Text));
        }
        await RecordCompletedAsync(operationId, targetArchive, target.FileId, new { Operation = "sync_rename", From = target.RelativePath, To = destinationRelativePath }).ConfigureAwait(false);
        return read;
    }

    /// <summary>
    /// Removes one reviewed file or one empty folder, after the audit intent, and records
    /// completion only when the delete succeeds.
    /// </summary>
    public async Task RemoveReviewedPathAsync(
        ArchiveCatalog archive,
        string relativePath,
        bool isDirectory,
        FileMetadataSnapshot reviewed,
        ArchiveDeleteMode mode,
        Guid operationId,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        EnsureConfirmation(confirmedAtUtc);
        if (!_writeAccess.IsWriteEnabled(archive.Id, archive.RootPath))
        {
            throw new UnauthorizedAccessException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Removal_RemoveReviewedPathAsync_EnableFileChangesFor_Text));
        }
        // SupportsRecycleBin is checked before any path work, so an unavailable recycle mode fails
        // without touching the archive.
        if (mode == ArchiveDeleteMode.RecycleBin && !SupportsRecycleBin)
        {
            throw new NotSupportedException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Removal_RemoveReviewedPathAsync_RecyclingIsUnavailablePermanent_Text));
        }

        var fullPath = ResolveContainedFilePath(archive.RootPath, relativePath);
        if (isDirectory)
        {
            // Only a folder that is still empty is removed; anything that arrived since review
            // keeps it.
            if (!Directory.Exists(fullPath) || Directory.EnumerateFileSystemEntries(fullPath).Any())
            {
                throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Removal_RemoveReviewedPathAsync_TheReviewedFolderIs_Text));
            }
        }
        else
        {
            // A reviewed snapshot is required only for files; folders are judged by emptiness
            // alone.
            if (reviewed is null)
            {
                throw new InvalidOperationException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Removal_RemoveReviewedPathAsync_RemovalRequiresADurable_Text));
            }
            if (!MetadataMatches(fullPath, reviewed.Size, reviewed.LastWriteTimeUtc))
            {
                // The message is filled with the relative path and the reviewed size.
                throw new IOException(string.Format(
                    CultureInfo.CurrentCulture,
                    Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Removal_RemoveReviewedPathAsync_TheFileChangedAfter_Text),
                    relativePath,
                    reviewed.Size));
            }
        }

        await _auditStore.RecordAsync(
                new ArchiveWriteAuditEntry(
                    operationId,
                    "archive.write_intent",
                    archive.Id,
                    null,
                    confirmedAtUtc,
                    new { Operation = isDirectory ? "remove_reviewed_folder" : "remove_reviewed_file", Path = relativePath, Mode = mode.ToString(), Reviewed = reviewed }),
                cancellationToken)
            .ConfigureAwait(false);
        try
        {
            if (isDirectory)
            {
                // The removal mode is not passed on for folders.
                await _fileOperations.DeleteEmptyDirectoryAsync(fullPath, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _fileOperations.DeleteAsync(fullPath, mode, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Recorded as not installed, then rethrown, so no completion entry follows a failed
            // delete.
            await RecordFailureBestEffortAsync(operationId, archive, null, "remove_reviewed_path", exception, false, false, fullPath, null).ConfigureAwait(false);
            throw;
        }
        await RecordCompletedAsync(operationId, archive, null, new { Operation = "remove_reviewed_path", Path = relativePath, Mode = mode.ToString() }).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces a target with a peer's copy after proving the copy holds the target's approved
    /// digest. Each stage is reported through progress, and most failures come back as a result
    /// rather than an exception. Cancellation propagates: before the target changes it does so
    /// after the stage is cleaned up and the failure recorded, and after the change it propagates
    /// directly.
    /// </summary>
    public async Task<ArchiveRestoreResult> RestoreFromPeerAsync(
        ArchiveCatalog targetArchive,
        FileIntegrityRecord targetFile,
        ArchiveCatalog sourceArchive,
        FileIntegrityRecord sourceFile,
        ArchiveRestorePolicy policy,
        bool validateMedia,
        DateTimeOffset confirmedAtUtc,
        IProgress<ArchiveRestoreProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(targetArchive);
        ArgumentNullException.ThrowIfNull(targetFile);
        ArgumentNullException.ThrowIfNull(sourceArchive);
        ArgumentNullException.ThrowIfNull(sourceFile);
        ArgumentNullException.ThrowIfNull(policy);
        EnsureConfirmation(confirmedAtUtc);
        // A fresh id each call, so its stage and backup names never collide with an earlier
        // attempt.
        var operationId = Guid.CreateVersion7();
        var sourcePath = ResolveContainedFilePath(sourceArchive.RootPath, sourceFile.RelativePath);
        var targetPath = ResolveContainedFilePath(targetArchive.RootPath, targetFile.RelativePath);
        var stagePath = StagePath(targetPath, operationId);
        string? backupPath = null;
        var targetChanged = false;

        // Reads targetChanged and backupPath when called, and reports a backup as retained only
        // while its file exists.
        ArchiveRestoreResult Result(bool succeeded, ArchiveRestoreStage stage, OperationNotice notice, bool catalogUpdated = false, bool rolledBack = false)
            => new(operationId, succeeded, stage, targetChanged, catalogUpdated, rolledBack, backupPath is not null && File.Exists(backupPath), notice, sourcePath, targetPath);
        void Report(ArchiveRestoreStage stage, OperationReason reason) => progress?.Report(new ArchiveRestoreProgress(stage, new OperationNotice(reason)));

        Report(ArchiveRestoreStage.Preparing, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_ReadingAndCheckingThe_Text);
        // These early refusals return a failed result without any audit entry.
        if (!_writeAccess.IsWriteEnabled(targetArchive.Id, targetArchive.RootPath))
        {
            return Result(false, ArchiveRestoreStage.Failed, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_FileChangesAreOff_Text);
        }
        if (targetFile.ArchiveId != targetArchive.Id || sourceFile.ArchiveId != sourceArchive.Id)
        {
            return Result(false, ArchiveRestoreStage.Failed, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheTargetIsNo_Text);
        }
        if (targetFile.ApprovedDigest is not { } approved)
        {
            return Result(false, ArchiveRestoreStage.Failed, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheTargetHasNo_Text);
        }
        if (validateMedia && _mediaValidator is null)
        {
            return Result(false, ArchiveRestoreStage.Failed, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_MediaValidationWasRequested_Text);
        }
        if (CheckTargetAsReviewed(targetFile, targetPath) is { } targetProblem)
        {
            return Result(false, ArchiveRestoreStage.Failed, targetProblem);
        }

        await _auditStore.RecordAsync(
                new ArchiveWriteAuditEntry(
                    operationId,
                    "archive.write_intent",
                    targetArchive.Id,
                    targetFile.Id,
                    confirmedAtUtc,
                    new { Operation = "restore_from_peer", SourceArchive = sourceArchive.Id, SourceFile = sourceFile.RelativePath, TargetFile = targetFile.RelativePath, ReviewedTarget = ReviewedArchiveFile.FromRecord(targetFile), policy.JobId }),
                cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // One read of the source fills the stage and proves the source holds the target's
            // approved content.
            Report(ArchiveRestoreStage.VerifyingSource, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_RestoreSourceVerification_Text);
            // The approved digest's algorithm is added to the source hashing, so the comparison
            // below always has a value to check.
            var sourceRead = await CopyToStageAsync(sourcePath, stagePath, WithAlgorithms(policy.SourceHashing, [approved.Algorithm]), null, cancellationToken).ConfigureAwait(false);
            if (!sourceRead.IsSuccess || !Matches(sourceRead, [approved]))
            {
                DeleteQuietly(stagePath);
                var notice = sourceRead.IsSuccess
                    ? new OperationNotice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheFreshlyReadSource_Text)
                    : Notice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheSelectedSourceIs_Text, sourceRead.Error);
                await RecordRestoreFailureAsync(operationId, targetArchive, targetFile, notice).ConfigureAwait(false);
                return Result(false, ArchiveRestoreStage.Failed, notice);
            }
            File.SetLastWriteTimeUtc(stagePath, sourceRead.LastWriteTimeUtc.UtcDateTime);
            Report(ArchiveRestoreStage.SourceVerified, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_CopyingTheVerifiedSource_Text);

            Report(ArchiveRestoreStage.VerifyingStage, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_StagedCopy_Text);
            // The stage and the final target are read with the target hashing plus every algorithm
            // the source read produced.
            var verifyHashing = WithAlgorithms(policy.TargetHashing, DigestAlgorithms(sourceRead));
            var stageRead = await _hasher.ComputeSha256Async(stagePath, verifyHashing, null, cancellationToken).ConfigureAwait(false);
            if (!SameContent(sourceRead, stageRead))
            {
                DeleteQuietly(stagePath);
                return Result(false, ArchiveRestoreStage.Failed, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheStagedCopyDoes_Text);
            }

            // Only stages the validator supports are tested, at the Normal level and with a
            // six-hour limit; other files skip this step.
            if (validateMedia && _mediaValidator!.Supports(stagePath))
            {
                Report(ArchiveRestoreStage.ValidatingStageMedia, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TestingTheTemporaryMedia_Text);
                var media = await _mediaValidator.ValidateAsync(new MediaValidationRequest(stagePath, MediaValidationLevel.Normal, TimeSpan.FromHours(6)), cancellationToken).ConfigureAwait(false);
                if (!media.IsValid)
                {
                    DeleteQuietly(stagePath);
                    return Result(false, ArchiveRestoreStage.Failed, OperationNotice.Sequence(new OperationNotice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_AMediaTestWas_Text), " ", media.Diagnostic ?? string.Empty));
                }
            }

            // The target is checked once more right before it is replaced.
            if (CheckTargetAsReviewed(targetFile, targetPath) is { } changed)
            {
                DeleteQuietly(stagePath);
                return Result(false, ArchiveRestoreStage.Failed, changed);
            }
            Report(ArchiveRestoreStage.ReplacingTarget, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_ReplacingTheTargetWith_Text);
            // A missing target gets no backup, so a failed verification below deletes the restored
            // file instead of restoring one.
            backupPath = File.Exists(targetPath) ? BackupPath(targetPath, operationId) : null;
            await _fileOperations.ReplaceStagedFileAsync(stagePath, targetPath, backupPath!, cancellationToken).ConfigureAwait(false);
            // Once true, cancellation is no longer caught and the failure message says the target
            // was changed.
            targetChanged = true;

            Report(ArchiveRestoreStage.VerifyingTarget, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_VerifyingTheCompletedTarget_Text);
            // Uncancellable, so a replaced target is always verified.
            var targetRead = await _hasher.ComputeSha256Async(targetPath, verifyHashing, null, CancellationToken.None).ConfigureAwait(false);
            if (!SameContent(sourceRead, targetRead))
            {
                RollBackInstallation(targetPath, backupPath);
                // Reset after rollback, so the result reports an unchanged target.
                targetChanged = false;
                return Result(false, ArchiveRestoreStage.RolledBack, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheCompletedTargetDoes_Text, rolledBack: true);
            }

            Report(ArchiveRestoreStage.UpdatingCatalog, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_VerificationAfterRestore_Text);
            var observedAt = _clock.UtcNow;
            // Prefers the digest of the approved algorithm, so the observation is comparable with
            // the approval; otherwise it falls back to the read's primary digest.
            var primary = targetRead.Digests?.FirstOrDefault(digest => digest.Algorithm == approved.Algorithm) ?? targetRead.PrimaryDigest!;
            targetFile.RecordObservation(FileObservation.Successful(targetRead.Size, targetRead.LastWriteTimeUtc, primary, targetRead.Sha256, observedAt));
            try
            {
                // Uncancellable. If it throws, the result is a failure although the target was
                // replaced, and the backup is left in place and reported as retained.
                await _catalogStore.UpsertFileAsync(targetFile, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                await RecordFailureBestEffortAsync(operationId, targetArchive, targetFile.Id, "restore_from_peer", exception, true, false, sourcePath, targetPath, new { BackupPath = backupPath }).ConfigureAwait(false);
                return Result(false, ArchiveRestoreStage.Failed, Notice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheTargetSSaved_Text, exception.Message));
            }

            // The replaced bytes were damaged or missing; once the restored copy is saved the
            // backup is no longer needed, and a backup that cannot be removed is reported.
            if (backupPath is not null)
            {
                DeleteQuietly(backupPath);
            }
            await RecordCompletedAsync(operationId, targetArchive, targetFile.Id, new { Operation = "restore_from_peer", TargetFile = targetFile.RelativePath, SourceArchive = sourceArchive.Id }).ConfigureAwait(false);
            Report(ArchiveRestoreStage.Completed, OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_CompletedTarget_Text);
            // Picks the completion message by whether the backup could actually be deleted.
            var backupRetained = backupPath is not null && File.Exists(backupPath);
            return Result(
                true,
                ArchiveRestoreStage.Completed,
                backupRetained
                    ? OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_RestoreCompletedAndThe_Text_Variant2
                    : OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_RestoreCompletedAndThe_Text,
                catalogUpdated: true);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !targetChanged)
        {
            // The stage is deleted only if it is still there.
            DeleteQuietly(stagePath);
            await RecordFailureBestEffortAsync(operationId, targetArchive, targetFile.Id, "restore_from_peer", exception, targetChanged, false, sourcePath, targetPath, new { BackupPath = backupPath }).ConfigureAwait(false);
            // A cancellation before the target changed is rethrown after cleanup and recording;
            // every other failure becomes a result.
            if (exception is OperationCanceledException)
            {
                throw;
            }
            return Result(
                false,
                ArchiveRestoreStage.Failed,
                Notice(targetChanged
                    ? OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_RestoreFailedAfterTarget_Text
                    : OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_RestoreFailed_message,
                    exception.Message));
        }
    }

    /// <summary>
    /// Null when the target on disk is still as the record describes it: a missing target still
    /// absent, a present one with its recorded size and modification time.
    /// </summary>
    private OperationNotice? CheckTargetAsReviewed(FileIntegrityRecord targetFile, string targetPath)
    {
        var exists = File.Exists(targetPath);
        // For a record marked missing, any file now at the path is a change.
        if (targetFile.PresenceState == PresenceState.Missing)
        {
            return exists ? new OperationNotice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_AFileAppearedAt_Text) : (OperationNotice?)null;
        }
        if (!exists)
        {
            return new OperationNotice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_RestoreFromPeerAsync_TheReviewedTargetDisappeared_Text);
        }
        // The null is typed: a bare null would become a literal notice through the string
        // conversion.
        return MetadataMatches(targetPath, targetFile.Size, targetFile.LastWriteTimeUtc)
            ? (OperationNotice?)null
            : new OperationNotice(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_EnsureReviewedMetadataMatches_TheTargetChangedAfter_Text);
    }

    /// <summary>
    /// Renders the notice to text, so the audit entry carries the same message the user sees.
    /// </summary>
    private async Task RecordRestoreFailureAsync(Guid operationId, ArchiveCatalog archive, FileIntegrityRecord file, OperationNotice notice)
        => await RecordFailureBestEffortAsync(operationId, archive, file.Id, "restore_from_peer", new IOException(notice.Render(reason => Text(reason))), false, false, null, null).ConfigureAwait(false);

    /// <summary>
    /// Records the failure best-effort and returns an unverified result with both reads, and the
    /// confirming read when one was taken, leaving the backup fields at their defaults.
    /// </summary>
    private async Task<ArchiveCopyResult> CopyFailedAsync(Guid operationId, ArchiveCatalog archive, HashResult sourceRead, HashResult? targetRead, OperationNotice message, HashResult? confirming = null)
    {
        var text = message.Render(reason => Text(reason));
        await RecordFailureBestEffortAsync(operationId, archive, null, "copy_verified_file", new IOException(text), false, false, null, null).ConfigureAwait(false);
        return new ArchiveCopyResult(operationId, false, sourceRead, targetRead, text, ConfirmingSourceRead: confirming);
    }

    /// <summary>
    /// Refuses when the destination no longer is what was reviewed: absent for a new copy, the
    /// reviewed size and modification time for a replacement.
    /// </summary>
    private void EnsureDestinationAsReviewed(string targetPath, ReviewedArchiveFile? replacement)
    {
        // For a new copy, a folder at the path blocks just as a file does.
        if (replacement is null)
        {
            if (File.Exists(targetPath) || Directory.Exists(targetPath))
            {
                throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_TheDestinationAlreadyExists_Text));
            }
            return;
        }
        // A replacement target that is missing also fails, since MetadataMatches treats absence as
        // a mismatch.
        if (!MetadataMatches(targetPath, replacement.Size, replacement.LastWriteTimeUtc))
        {
            throw new IOException(Text(OperationReason.ArchiveWrite_TransactionalControlledArchiveWriteService_Copy_CopyVerifiedFileAsync_TheReplacementDestinationChanged_Text));
        }
    }

    /// <summary>
    /// Creates the stage's folder if needed and writes the stage with a 1 MiB buffer and no
    /// sharing. CreateNew throws if an old stage survives the quiet delete. The hasher's read of
    /// the source is returned.
    /// </summary>
    private async Task<HashResult> CopyToStageAsync(string sourcePath, string stagePath, HashingOptions hashing, IProgress<HashProgress>? progress, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(stagePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // A stage left by an interrupted attempt of the same operation is replaced.
        DeleteQuietly(stagePath);
        HashResult read;
        await using (var stage = new FileStream(stagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
        {
            read = await _hasher.ComputeAndCopyAsync(sourcePath, stage, hashing, progress, cancellationToken).ConfigureAwait(false);
            // The async flush empties the stream's buffer; the flush to disk then forces the
            // written data onto the device.
            await stage.FlushAsync(cancellationToken).ConfigureAwait(false);
            // The stage reaches the disk before it is verified and installed.
            stage.Flush(flushToDisk: true);
        }
        return read;
    }

    /// <summary>
    /// Puts a backup back when one exists, and deletes the target when no backup path was given; if
    /// a backup path was given but its file is gone, nothing is done.
    /// </summary>
    private void RollBackInstallation(string targetPath, string? backupPath)
    {
        if (backupPath is not null && File.Exists(backupPath))
        {
            File.Move(backupPath, targetPath, overwrite: true);
        }
        else if (backupPath is null && File.Exists(targetPath))
        {
            // A new file that does not verify is removed; nothing stood there before.
            File.Delete(targetPath);
        }
    }

    /// <summary>
    /// A missing file never matches; otherwise size and modification time must equal the reviewed
    /// values exactly.
    /// </summary>
    private bool MetadataMatches(string fullPath, long size, DateTimeOffset lastWriteTimeUtc)
    {
        if (!File.Exists(fullPath))
        {
            return false;
        }
        var current = _fileOperations.GetMetadata(fullPath);
        return current.Size == size && current.LastWriteTimeUtc == lastWriteTimeUtc;
    }

    /// <summary>
    /// The stage sits beside the destination (same volume, so installing it is a rename) under a
    /// hidden name that keeps the extension, e.g. ".aw-stage-0123…-clip.mkv".
    /// </summary>
    private static string StagePath(string targetPath, Guid operationId)
        => Path.Combine(Path.GetDirectoryName(targetPath) ?? string.Empty, $".aw-stage-{operationId:N}-{Path.GetFileName(targetPath)}");

    /// <summary>
    /// Same naming as the stage with another prefix, in the same folder, so restoring a backup is
    /// also a rename.
    /// </summary>
    private static string BackupPath(string targetPath, Guid operationId)
        => Path.Combine(Path.GetDirectoryName(targetPath) ?? string.Empty, $".aw-backup-{operationId:N}-{Path.GetFileName(targetPath)}");

    /// <summary>
    /// Example: no configured list, primary P, extra [Sha256] gives [P, Sha256]. The primary
    /// algorithm and Sha256 are always included, and Distinct keeps each algorithm once, in
    /// first-seen order.
    /// </summary>
    private static HashingOptions WithAlgorithms(HashingOptions options, IEnumerable<FileDigestAlgorithm> algorithms)
        => options with
        {
            Algorithms = (options.Algorithms ?? [options.PrimaryAlgorithm])
                .Concat(algorithms)
                .Append(options.PrimaryAlgorithm)
                .Append(FileDigestAlgorithm.Sha256)
                .Distinct()
                .ToArray(),
        };

    /// <summary>
    /// Empty when the read has no digest list.
    /// </summary>
    private static IEnumerable<FileDigestAlgorithm> DigestAlgorithms(HashResult read)
        => (read.Digests ?? []).Select(static digest => digest.Algorithm);

    /// <summary>
    /// True when every expected digest is among the read's digests with the same value.
    /// </summary>
    private static bool Matches(HashResult read, IEnumerable<FileDigestValue> expected)
        => read.IsSuccess && expected.All(digest => (read.Digests ?? []).Any(actual =>
            actual.Algorithm == digest.Algorithm && string.Equals(actual.Value, digest.Value, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Two successful reads of the same bytes: equal sizes and equal values for every algorithm
    /// both computed (at least one).
    /// </summary>
    private static bool SameContent(HashResult first, HashResult second)
    {
        if (!first.IsSuccess || !second.IsSuccess || first.Size != second.Size)
        {
            return false;
        }
        // Pairs digests by algorithm; reads with no algorithm in common are never the same
        // content.
        var shared = (first.Digests ?? []).Join(second.Digests ?? [], static digest => digest.Algorithm, static digest => digest.Algorithm, static (a, b) => (a, b)).ToArray();
        return shared.Length > 0 && shared.All(static pair => string.Equals(pair.a.Value, pair.b.Value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null progress stays null; otherwise every report is stamped with the given phase.
    /// </summary>
    private static IProgress<HashProgress>? Phase(IProgress<HashProgress>? progress, FileCopyPhase phase)
        => progress is null ? null : new PhaseProgress(progress, phase);

    /// <summary>
    /// Only I/O and access errors are swallowed; any other exception still propagates.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Turns a reason into its message template text.
    /// </summary>
    private static string Text(OperationReason reason) => LegacyOperationText.Template(reason);

    /// <summary>
    /// A blank detail gives the bare reason; otherwise the detail follows it after a space.
    /// </summary>
    private static OperationNotice Notice(OperationReason reason, string? detail)
        => string.IsNullOrWhiteSpace(detail)
            ? new OperationNotice(reason)
            : OperationNotice.Sequence(new OperationNotice(reason), " ", detail);

    /// <summary>
    /// Forwards each report with CopyPhase replaced, so a single caller progress sink can tell the
    /// copy from the verification reads.
    /// </summary>
    private sealed class PhaseProgress(IProgress<HashProgress> inner, FileCopyPhase phase) : IProgress<HashProgress>
    {
        public void Report(HashProgress value) => inner.Report(value with { CopyPhase = phase });
    }
}
