/*
 * Carries out confirmed, audited changes to files under an archive root and keeps the catalog in
 * step: returning an observed file to its expected location, moving a file, deleting or recycling
 * it, and writing a managed file. Each public operation checks its inputs, the confirmation
 * timestamp, session write access and path containment, then records an intent audit entry under a
 * fresh operation id before touching the disk. The disk change follows, then any catalog updates,
 * then a completion entry with the same id. Once the intent is recorded, a thrown exception
 * becomes an unsuccessful ArchiveWriteResult that reports how far the disk and catalog got, plus a
 * best-effort failure entry.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

public sealed class ControlledArchiveWriteService : IControlledArchiveWriteService
{
    /// <summary>
    /// Requires all five collaborators; a null one throws ArgumentNullException here, so the
    /// operations below use them without further checks.
    /// </summary>
    public ControlledArchiveWriteService(
        ICatalogStore catalogStore,
        IArchiveWriteAccess writeAccess,
        IArchiveFileOperations fileOperations,
        IArchiveWriteAuditStore auditStore,
        IClock clock)
    {
        _catalogStore = catalogStore ?? throw new ArgumentNullException(nameof(catalogStore));
        _writeAccess = writeAccess ?? throw new ArgumentNullException(nameof(writeAccess));
        _fileOperations = fileOperations ?? throw new ArgumentNullException(nameof(fileOperations));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// DeleteAsync reads this before any audit entry, so a recycle request on a platform without a
    /// recycle bin fails with nothing recorded or changed.
    /// </summary>
    public bool SupportsRecycleBin => _fileOperations.SupportsRecycleBin;

    /// <summary>
    /// Validation failures and a failed intent entry throw to the caller. Anything that fails after
    /// the intent is caught and returned as a failed result, with the file moved back when it was
    /// moved but the expected record was not yet saved.
    /// </summary>
    public async Task<ArchiveWriteResult> ReturnToExpectedLocationAsync(
        ArchiveCatalog archive,
        FileIntegrityRecord expectedFile,
        FileIntegrityRecord observedCandidate,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(expectedFile);
        ArgumentNullException.ThrowIfNull(observedCandidate);
        EnsureConfirmation(confirmedAtUtc);
        EnsureWriteEnabled(archive);
        // Re-checks the plan against the current records. Both records must belong to this
        // archive, the expected one must still be missing, and the candidate must still be a
        // present, observed-only file linked to it with a proposed or confirmed match. Any
        // mismatch throws before the disk is touched.
        if (expectedFile.ArchiveId != archive.Id
            || observedCandidate.ArchiveId != archive.Id
            || !expectedFile.IsExpectedLocation
            || expectedFile.PresenceState != PresenceState.Missing
            || !observedCandidate.IsObservedOnly
            || observedCandidate.PresenceState != PresenceState.Present
            || observedCandidate.RelatedExpectedFileId != expectedFile.Id
            || observedCandidate.RelocationReviewState is not
                (RelocationReviewState.ProposedMatch or RelocationReviewState.ConfirmedMatch))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.ReturnPlanNoLongerValid));
        }

        // Both paths must resolve inside the archive root. A relative path that escapes it throws
        // UnauthorizedAccessException before anything is recorded.
        var sourcePath = ResolveContainedFilePath(archive.RootPath, observedCandidate.RelativePath);
        var destinationPath = ResolveContainedFilePath(archive.RootPath, expectedFile.RelativePath);
        // Only the source is compared with its scanned size and last-write time; the destination
        // is not inspected before the move.
        EnsureReviewedMetadataMatches(observedCandidate, sourcePath);
        // Version 7 GUIDs are time-ordered; this one ties the intent, completion and failure
        // entries of this single operation together.
        var operationId = Guid.CreateVersion7();
        // Written with the caller's token and outside the try. If it fails or is cancelled, the
        // exception propagates and the disk has not been changed.
        await RecordIntentAsync(
            operationId,
            "return_to_expected_location",
            archive,
            observedCandidate,
            confirmedAtUtc,
            new
            {
                SourcePath = observedCandidate.RelativePath,
                DestinationPath = expectedFile.RelativePath,
                ExpectedFileId = expectedFile.Id,
                Reviewed = ReviewedArchiveFile.FromRecord(observedCandidate),
            },
            cancellationToken).ConfigureAwait(false);

        // These flags record which steps finished, so the catch block can decide whether to roll
        // back and what to report.
        var moved = false;
        var expectedUpdated = false;
        var candidateRemoved = false;
        try
        {
            await _fileOperations.MoveAsync(sourcePath, destinationPath, cancellationToken).ConfigureAwait(false);
            moved = true;
            // Metadata is read from the destination after the move, so the expected record takes
            // the size and write time now on disk.
            var metadata = _fileOperations.GetMetadata(destinationPath);
            expectedFile.RecordMetadataObservation(metadata.Size, metadata.LastWriteTimeUtc, LegacyOperationText.Template(OperationReason.ExpectedFileRecorded));
            await _catalogStore.UpsertFileAsync(expectedFile, cancellationToken).ConfigureAwait(false);
            expectedUpdated = true;
            // The observed record's removal is stamped with the clock's current time, not the
            // confirmation time.
            await _catalogStore.DeleteObservedFileAsync(observedCandidate, _clock.UtcNow, cancellationToken).ConfigureAwait(false);
            candidateRemoved = true;
            // Runs after both catalog changes, so it sees the final records. If it or the
            // completion entry fails, the file stays moved and both catalog changes stand.
            await _catalogStore.RefreshDuplicateStatesAsync(archive.Id, cancellationToken).ConfigureAwait(false);
            await RecordCompletedAsync(
                operationId,
                archive,
                expectedFile.Id,
                new
                {
                    Operation = "return_to_expected_location",
                    SourcePath = observedCandidate.RelativePath,
                    DestinationPath = expectedFile.RelativePath,
                    ExpectedFileId = expectedFile.Id,
                    ObservedFileId = observedCandidate.Id,
                }).ConfigureAwait(false);
            // The three flags are success, disk changed and catalog updated, matching how the
            // catch block reports partial progress.
            return new ArchiveWriteResult(operationId, true, true, true, OperationReason.FileReturnedToExpectedLocation, sourcePath, destinationPath);
        }
        catch (Exception exception)
        {
            Exception failure = exception;
            // A rollback is attempted only in the gap between a successful move and the expected
            // record being saved. After that save the catalog already describes the file at its
            // destination, so the file stays there.
            if (moved && !expectedUpdated)
            {
                try
                {
                    // The file is moved back only if the destination holds it and the source path
                    // is empty, so the undo never overwrites a file that appeared at the source.
                    // CancellationToken.None keeps a cancellation that caused the failure from
                    // also stopping the undo.
                    if (File.Exists(destinationPath) && !File.Exists(sourcePath))
                    {
                        await _fileOperations.MoveAsync(destinationPath, sourcePath, CancellationToken.None).ConfigureAwait(false);
                        // Clearing this makes the result and the failure entry report that the
                        // disk ends unchanged.
                        moved = false;
                    }
                }
                catch (Exception rollbackException)
                {
                    // Both exceptions are kept. Moved stays true, so the result reports the file
                    // as still at the destination.
                    failure = new AggregateException(
                        LegacyOperationText.Template(OperationReason.ReturnFailedAndRollbackFailed),
                        exception,
                        rollbackException);
                }
            }

            // Example: if the duplicate refresh throws, this entry records disk changed and
            // catalog updated as true and ObservedCandidateDeleted as true.
            await RecordFailureBestEffortAsync(
                operationId,
                archive,
                observedCandidate.Id,
                "return_to_expected_location",
                failure,
                moved,
                expectedUpdated,
                sourcePath,
                destinationPath,
                new { ObservedCandidateDeleted = candidateRemoved }).ConfigureAwait(false);
            // The specific notice applies only when the file moved and the expected record was
            // saved. Every other failure reports just the exception message.
            OperationNotice result = moved && expectedUpdated
                ? new OperationNotice(OperationReason.MovedButReturnFailed, failure.Message)
                : failure.Message;
            return new ArchiveWriteResult(operationId, false, moved, expectedUpdated, result, sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Moves one present catalogued file to another relative path inside the same root and saves
    /// the record's new path. It follows the same intent, change, catalog and completion order,
    /// with a rollback window between the move and the upsert.
    /// </summary>
    public async Task<ArchiveWriteResult> MoveWithinArchiveAsync(
        ArchiveCatalog archive,
        FileIntegrityRecord file,
        string destinationRelativePath,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(file);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRelativePath);
        EnsureConfirmation(confirmedAtUtc);
        EnsureWriteEnabled(archive);
        EnsurePresentArchiveFile(archive, file);

        var previousRelativePath = file.RelativePath;
        var sourcePath = ResolveContainedFilePath(archive.RootPath, previousRelativePath);
        var destinationPath = ResolveContainedFilePath(archive.RootPath, destinationRelativePath);
        // The resolved full paths are compared, so "a/../x.txt" and "x.txt" count as the same
        // file. On Windows the check ignores case, so "X.txt" to "x.txt" is rejected.
        if (string.Equals(sourcePath, destinationPath, PathComparison))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.SelectDifferentMoveDestination));
        }

        EnsureReviewedMetadataMatches(file, sourcePath);
        var operationId = Guid.CreateVersion7();
        await RecordIntentAsync(
                operationId,
                "move_within_archive",
                archive,
                file,
                confirmedAtUtc,
                new
                {
                    PreviousRelativePath = previousRelativePath,
                    RequestedDestinationRelativePath = destinationRelativePath,
                    Reviewed = ReviewedArchiveFile.FromRecord(file),
                },
                cancellationToken).ConfigureAwait(false);
        var moved = false;
        var catalogUpdated = false;
        try
        {
            await _fileOperations.MoveAsync(sourcePath, destinationPath, cancellationToken).ConfigureAwait(false);
            moved = true;
            // The in-memory record is changed before the upsert; if the upsert fails, the rollback
            // below restores the old path on the record too.
            file.MoveTo(destinationRelativePath);
            await _catalogStore.UpsertFileAsync(file, cancellationToken).ConfigureAwait(false);
            catalogUpdated = true;
            await _catalogStore.RefreshDuplicateStatesAsync(archive.Id, cancellationToken).ConfigureAwait(false);
            await RecordCompletedAsync(
                operationId,
                archive,
                file.Id,
                new
                {
                    Operation = "move_within_archive",
                    PreviousRelativePath = previousRelativePath,
                    CurrentRelativePath = file.RelativePath,
                    FileId = file.Id,
                }).ConfigureAwait(false);
            return new ArchiveWriteResult(operationId, true, true, true, OperationReason.FileMoved, sourcePath, destinationPath);
        }
        catch (Exception exception)
        {
            Exception failure = exception;
            // Rollback is only attempted while the file has moved but its new path is not yet
            // saved; after the upsert, disk and catalog agree at the destination.
            if (moved && !catalogUpdated)
            {
                try
                {
                    if (File.Exists(destinationPath) && !File.Exists(sourcePath))
                    {
                        await _fileOperations.MoveAsync(destinationPath, sourcePath, CancellationToken.None).ConfigureAwait(false);
                        moved = false;
                        // The record's path is restored only when the file really went back,
                        // keeping the in-memory record in line with the disk.
                        file.MoveTo(previousRelativePath);
                    }
                }
                catch (Exception rollbackException)
                {
                    failure = new AggregateException(LegacyOperationText.Template(OperationReason.MoveFailedAndRollbackFailed), exception, rollbackException);
                }
            }

            await RecordFailureBestEffortAsync(
                    operationId,
                    archive,
                    file.Id,
                    "move_within_archive",
                    failure,
                    moved,
                    catalogUpdated,
                    sourcePath,
                    destinationPath).ConfigureAwait(false);
            // The notice flags the case where the file moved and the catalog was updated but a
            // later step (the duplicate refresh or the completion entry) failed.
            OperationNotice result = moved && catalogUpdated
                ? new OperationNotice(OperationReason.MovedButCatalogUpdateFailed, failure.Message)
                : failure.Message;
            return new ArchiveWriteResult(operationId, false, moved, catalogUpdated, result, sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Deletes or recycles a present archive file, then removes an observed-only record or keeps an
    /// expected record as accepted-missing. No rollback is attempted, since a deletion cannot be
    /// undone here.
    /// </summary>
    public async Task<ArchiveWriteResult> DeleteAsync(
        ArchiveCatalog archive,
        FileIntegrityRecord file,
        ArchiveDeleteMode mode,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(file);
        EnsureConfirmation(confirmedAtUtc);
        EnsureWriteEnabled(archive);
        EnsurePresentArchiveFile(archive, file);
        // Checked before any audit entry, so an unsupported recycle request leaves no intent
        // record.
        if (mode == ArchiveDeleteMode.Recycle && !SupportsRecycleBin)
        {
            throw new PlatformNotSupportedException(LegacyOperationText.Template(OperationReason.RecycleBinRequiresWindows));
        }

        // Only a source path is involved, so the result and the failure entry carry no
        // destination.
        var sourcePath = ResolveContainedFilePath(archive.RootPath, file.RelativePath);
        EnsureReviewedMetadataMatches(file, sourcePath);
        var operationId = Guid.CreateVersion7();
        await RecordIntentAsync(
                operationId,
                mode == ArchiveDeleteMode.Recycle ? "recycle_file" : "delete_file_permanently",
                archive,
                file,
                confirmedAtUtc,
                new { RelativePath = file.RelativePath, Mode = mode.ToString(), Reviewed = ReviewedArchiveFile.FromRecord(file) },
                cancellationToken).ConfigureAwait(false);
        var deleted = false;
        var catalogUpdated = false;
        try
        {
            await _fileOperations.DeleteAsync(sourcePath, mode, cancellationToken).ConfigureAwait(false);
            deleted = true;
            var now = _clock.UtcNow;
            // Observed-only records have no expected location, so they are removed outright.
            // Expected records stay in the catalog, marked missing and accepted with a note that
            // depends on the delete mode.
            if (file.IsObservedOnly)
            {
                await _catalogStore.DeleteObservedFileAsync(file, now, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The same timestamp is used for marking missing, accepting and the store call, so
                // all three agree.
                file.MarkMissing(now);
                file.AcceptMissing(now, mode == ArchiveDeleteMode.Recycle ? LegacyOperationText.Template(OperationReason.RecentlyRecycled) : LegacyOperationText.Template(OperationReason.RecordedAfterPermanentDeletion));
                await _catalogStore.AcceptMissingAsync(file, now, file.AcceptedMissingNote, cancellationToken).ConfigureAwait(false);
            }
            catalogUpdated = true;
            await _catalogStore.RefreshDuplicateStatesAsync(archive.Id, cancellationToken).ConfigureAwait(false);
            await RecordCompletedAsync(
                    operationId,
                    archive,
                    file.Id,
                    new
                    {
                        Operation = mode == ArchiveDeleteMode.Recycle ? "recycle_file" : "delete_file_permanently",
                        RelativePath = file.RelativePath,
                        Mode = mode.ToString(),
                        FileId = file.Id,
                    }).ConfigureAwait(false);
            // Example: recycling an observed-only file yields FileSentToRecycleBin, then ". ",
            // then SourceObservationRemoved.
            var action = mode == ArchiveDeleteMode.Recycle ? OperationReason.FileSentToRecycleBin : OperationReason.FilePermanentlyDeleted;
            var state = file.IsObservedOnly ? OperationReason.SourceObservationRemoved : OperationReason.RecordedAsApprovedMissing;
            return new ArchiveWriteResult(operationId, true, true, true, OperationNotice.Sequence(
                action,
                ". ",
                state), sourcePath);
        }
        catch (Exception exception)
        {
            // The disk-changed flag here is the deleted flag, and the destination is passed as
            // null because a delete has none.
            await RecordFailureBestEffortAsync(
                operationId,
                archive,
                file.Id,
                mode == ArchiveDeleteMode.Recycle ? "recycle_file" : "delete_file_permanently",
                exception,
                deleted,
                catalogUpdated,
                sourcePath,
                null).ConfigureAwait(false);
            // The specific notice is used only when the file is gone but the catalog was not
            // updated. A failure before deletion, or one after both steps, reports just the
            // message.
            OperationNotice result = deleted && !catalogUpdated
                ? new OperationNotice(OperationReason.DeletedButCatalogUpdateFailed, exception.Message)
                : exception.Message;
            return new ArchiveWriteResult(operationId, false, deleted, catalogUpdated, result, sourcePath);
        }
    }

    /// <summary>
    /// Writes content to a path inside the root. Replacing an existing file requires the caller to
    /// pass the metadata it reviewed. No catalog record is involved, so the catalog flag in the
    /// result is always false.
    /// </summary>
    public async Task<ArchiveWriteResult> WriteManagedFileAsync(
        ArchiveCatalog archive,
        string destinationRelativePath,
        ReadOnlyMemory<byte> content,
        FileMetadataSnapshot? reviewedExistingMetadata,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationRelativePath);
        EnsureConfirmation(confirmedAtUtc);
        EnsureWriteEnabled(archive);
        var destinationPath = ResolveContainedFilePath(archive.RootPath, destinationRelativePath);
        // The four cases: no review and no file creates it; no review and an existing file throws;
        // a review and no file throws; a review and a file requires the metadata to be unchanged.
        var exists = File.Exists(destinationPath);
        if (reviewedExistingMetadata is null && exists)
        {
            throw new IOException(LegacyOperationText.Template(OperationReason.DestinationExistsWithoutReviewedMetadata));
        }

        if (reviewedExistingMetadata is not null)
        {
            if (!exists)
            {
                throw new IOException(LegacyOperationText.Template(OperationReason.ExistingFileSwitchedToMissing));
            }

            // Metadata is read now and compared with != against the snapshot the caller reviewed;
            // any difference throws before the intent entry.
            var current = _fileOperations.GetMetadata(destinationPath);
            if (current != reviewedExistingMetadata)
            {
                throw new IOException(LegacyOperationText.Template(OperationReason.ReviewedFileChanged));
            }
        }

        var operationId = Guid.CreateVersion7();
        // Recorded directly rather than through RecordIntentAsync, because that helper requires a
        // file record. The file id is null and the byte count is logged instead.
        await _auditStore.RecordAsync(new ArchiveWriteAuditEntry(
            operationId,
            "archive.write_intent",
            archive.Id,
            null,
            confirmedAtUtc,
            new
            {
                Operation = "write_managed_manifest",
                archive.Name,
                archive.RootPath,
                DestinationRelativePath = destinationRelativePath,
                Bytes = content.Length,
                ReviewedReplacement = reviewedExistingMetadata,
            }), cancellationToken).ConfigureAwait(false);

        var written = false;
        try
        {
            // The atomic write is delegated to the file-operations service, and its exceptions are
            // caught below.
            await _fileOperations.WriteAllBytesAtomicallyAsync(destinationPath, content, cancellationToken).ConfigureAwait(false);
            written = true;
            await RecordCompletedAsync(
                operationId,
                archive,
                null,
                new
                {
                    Operation = "write_managed_manifest",
                    DestinationRelativePath = destinationRelativePath,
                    Bytes = content.Length,
                    ReviewedReplacement = reviewedExistingMetadata is not null,
                }).ConfigureAwait(false);
            // The catalog flag is false because this operation never touches the catalog.
            return new ArchiveWriteResult(operationId, true, true, false, OperationReason.IntegrityManifestWritten, DestinationPath: destinationPath);
        }
        catch (Exception exception)
        {
            await RecordFailureBestEffortAsync(
                operationId,
                archive,
                null,
                "write_managed_manifest",
                exception,
                written,
                false,
                null,
                destinationPath).ConfigureAwait(false);
            // Written can only be true here when the completion entry failed after the write
            // succeeded; in that case the specific notice is returned instead of the bare message.
            return new ArchiveWriteResult(
                operationId,
                false,
                written,
                false,
                written
                    ? new OperationNotice(OperationReason.ManifestWriteFailedAfterSiblingChange, exception.Message)
                    : exception.Message,
                null,
                destinationPath);
        }
    }

    /// <summary>
    /// Write access is checked for the archive's id and root path, so a session without write
    /// enabled for this archive fails before any path is resolved.
    /// </summary>
    private void EnsureWriteEnabled(ArchiveCatalog archive)
    {
        if (!_writeAccess.IsWriteEnabled(archive.Id, archive.RootPath))
        {
            throw new UnauthorizedAccessException(LegacyOperationText.Template(OperationReason.EnableArchiveWriteThisSession));
        }
    }

    /// <summary>
    /// A default timestamp means no explicit confirmation was given, so the operation is refused.
    /// </summary>
    private static void EnsureConfirmation(DateTimeOffset confirmedAtUtc)
    {
        if (confirmedAtUtc == default)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.ExplicitConfirmationRequired));
        }
    }

    /// <summary>
    /// The file must belong to this archive and be present now. A missing or foreign record throws
    /// before its paths are resolved.
    /// </summary>
    private static void EnsurePresentArchiveFile(ArchiveCatalog archive, FileIntegrityRecord file)
    {
        if (file.ArchiveId != archive.Id || file.PresenceState != PresenceState.Present)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.ChooseExistingArchiveFile));
        }
    }

    /// <summary>
    /// A last-write time of DateTimeOffset.MinValue means the record has no scanned metadata, so a
    /// rescan is demanded before any disk read. Otherwise only size and last-write time are
    /// compared, not content.
    /// </summary>
    private void EnsureReviewedMetadataMatches(FileIntegrityRecord file, string fullPath)
    {
        if (file.LastWriteTimeUtc == DateTimeOffset.MinValue)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.RescanBeforeFileOperation));
        }

        var current = _fileOperations.GetMetadata(fullPath);
        if (current.Size != file.Size || current.LastWriteTimeUtc != file.LastWriteTimeUtc)
        {
            throw new IOException(LegacyOperationText.Template(OperationReason.FileChangedSinceScan));
        }
    }

    /// <summary>
    /// Example: root "/data/arch" with "a/../b.txt" resolves to "/data/arch/b.txt", while
    /// "../other/x.txt" resolves to "/data/other/x.txt", whose relative form starts with "../" and
    /// is rejected.
    /// </summary>
    private static string ResolveContainedFilePath(string rootPath, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        // Rooted input is refused outright, because combining with a rooted second path discards
        // the root.
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.OnlyArchiveRelativePaths));
        }

        var root = Path.GetFullPath(rootPath);
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        var relative = Path.GetRelativePath(root, candidate);
        // GetRelativePath returns a rooted path when the candidate sits on another volume. A
        // result of "..", or one beginning with ".." and either separator, means the candidate is
        // above the root.
        if (Path.IsPathRooted(relative)
            || string.Equals(relative, "..", PathComparison)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", PathComparison)
            || relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", PathComparison))
        {
            throw new UnauthorizedAccessException(LegacyOperationText.Template(OperationReason.ArchiveFileOutsideRoot));
        }

        return candidate;
    }

    /// <summary>
    /// Used by the three operations that act on a catalogued file; file must be non-null because
    /// its id is logged with the entry.
    /// </summary>
    private async Task RecordIntentAsync(
        Guid operationId,
        string operation,
        ArchiveCatalog archive,
        FileIntegrityRecord file,
        DateTimeOffset confirmedAtUtc,
        object payload,
        CancellationToken cancellationToken)
    {
        await _auditStore.RecordAsync(new ArchiveWriteAuditEntry(
            operationId,
            "archive.write_intent",
            archive.Id,
            file.Id,
            confirmedAtUtc,
            new
            {
                Operation = operation,
                archive.Name,
                archive.RootPath,
                Payload = payload,
            }), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Completion entries use the clock's current time and CancellationToken.None, so a late
    /// cancellation cannot skip them. A failure here still reaches the caller's catch block.
    /// </summary>
    private async Task RecordCompletedAsync(
        Guid operationId,
        ArchiveCatalog archive,
        Guid? fileId,
        object payload)
    {
        await _auditStore.RecordAsync(new ArchiveWriteAuditEntry(
            operationId,
            "archive.write_completed",
            archive.Id,
            fileId,
            _clock.UtcNow,
            payload), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs inside every public operation's catch block; CancellationToken.None keeps this entry
    /// from being cancelled by the token that caused the failure.
    /// </summary>
    private async Task RecordFailureBestEffortAsync(
        Guid operationId,
        ArchiveCatalog archive,
        Guid? fileId,
        string operation,
        Exception exception,
        bool fileSystemChanged,
        bool catalogUpdated,
        string? sourcePath,
        string? destinationPath,
        object? additionalState = null)
    {
        try
        {
            // exception.ToString keeps the stack trace, and for an AggregateException from a
            // failed rollback it includes both the original and rollback exceptions.
            await _auditStore.RecordAsync(new ArchiveWriteAuditEntry(
                operationId,
                "archive.write_failed",
                archive.Id,
                fileId,
                _clock.UtcNow,
                new
                {
                    Operation = operation,
                    Exception = exception.ToString(),
                    FileSystemChanged = fileSystemChanged,
                    CatalogUpdated = catalogUpdated,
                    SourcePath = sourcePath,
                    DestinationPath = destinationPath,
                    AdditionalState = additionalState,
                }), CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // The filesystem and catalog have already reported the primary outcome.
            // A secondary audit-store failure must not hide that outcome.
        }
    }

    /// <summary>
    /// Used for both same-path detection and the ".." prefix checks; Windows paths compare
    /// case-insensitively, others exactly.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
