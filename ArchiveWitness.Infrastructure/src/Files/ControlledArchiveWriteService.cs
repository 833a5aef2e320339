/*
 * Carries out user-confirmed file changes inside a registered archive root and keeps the catalog
 * and an audit log in step with them. The four changes are returning a relocated file to its
 * expected path, moving a file, deleting a file to the Recycle Bin or permanently, and writing a
 * managed output file. Each public operation first checks its arguments, the confirmation time,
 * write access and the reviewed state, and resolves paths that must stay under the root; it then
 * records an intent audit entry before touching the disk. After the disk step it updates the
 * catalog, refreshes duplicate states and records a completed entry. An exception thrown after the
 * intent entry is caught: a move is undone if the catalog had not yet been updated, a failure
 * entry is recorded best-effort, and a failed result is returned instead of rethrowing.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

public sealed partial class ControlledArchiveWriteService : IControlledArchiveWriteService
{
    private readonly ICatalogStore _catalogStore;
    private readonly IArchiveWriteAccess _writeAccess;
    private readonly IArchiveFileOperations _fileOperations;
    private readonly IArchiveWriteAuditStore _auditStore;
    /// <summary>
    /// Supplies the timestamps for completion entries, failure entries and catalog deletions;
    /// intent entries use the caller's confirmation time instead.
    /// </summary>
    private readonly IClock _clock;

    public ControlledArchiveWriteService(
        ICatalogStore catalogStore,
        IArchiveWriteAccess writeAccess,
        IArchiveFileOperations fileOperations,
        IArchiveWriteAuditStore auditStore,
        IClock clock,
        IFileCopyHasher? hasher = null,
        IMediaValidator? mediaValidator = null)
    {
        _catalogStore = catalogStore ?? throw new ArgumentNullException(nameof(catalogStore));
        _writeAccess = writeAccess ?? throw new ArgumentNullException(nameof(writeAccess));
        _fileOperations = fileOperations ?? throw new ArgumentNullException(nameof(fileOperations));
        _auditStore = auditStore ?? throw new ArgumentNullException(nameof(auditStore));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // When no hasher is injected, a SHA-256 implementation is used.
        _hasher = hasher ?? new Sha256FileHasher();
        _mediaValidator = mediaValidator;
    }

    /// <summary>
    /// DeleteAsync reads this value to reject Recycle Bin mode before any audit entry is written.
    /// </summary>
    public bool SupportsRecycleBin => _fileOperations.SupportsRecycleBin;

    /// <summary>
    /// Moves an observed-only file back to the path of the missing expected record it is linked to.
    /// On success the expected record takes the new size and write time but keeps a note asking for
    /// content verification, and the candidate is removed from the catalog.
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
        // The two records must still form one linked pair in this archive: the expected record is
        // missing, the candidate is present, observed-only, points back through
        // RelatedExpectedFileId, and is still pending relocation review.
        if (expectedFile.ArchiveId != archive.Id
            || observedCandidate.ArchiveId != archive.Id
            || !expectedFile.IsExpectedLocation
            || expectedFile.PresenceState != PresenceState.Missing
            || !observedCandidate.IsObservedOnly
            || observedCandidate.PresenceState != PresenceState.Present
            || observedCandidate.RelatedExpectedFileId != expectedFile.Id
            || observedCandidate.RelocationReviewState is not (RelocationReviewState.Pending
                or RelocationReviewState.Pending))
        {
            throw new InvalidOperationException("The reviewed records no longer represent one returnable move or rename candidate.");
        }

        // Both paths are resolved and confined to the root before anything is written, so a bad
        // path throws without leaving an intent entry.
        var sourcePath = ResolveContainedFilePath(archive.RootPath, observedCandidate.RelativePath);
        var destinationPath = ResolveContainedFilePath(archive.RootPath, expectedFile.RelativePath);
        // Compares the candidate's on-disk size and write time with the reviewed record, so a file
        // that changed after review is refused.
        EnsureReviewedMetadataMatches(observedCandidate, sourcePath);

        // A version 7 GUID is time-ordered; the same id links the intent, completed and failed
        // entries of this one operation.
        var operationId = Guid.CreateVersion7();
        // The intent entry sits outside the try block and honours cancellation. If it fails or is
        // cancelled, the exception reaches the caller and the disk is never touched.
        await RecordIntentAsync(
                operationId,
                "return_to_expected_location",
                archive,
                observedCandidate,
                confirmedAtUtc,
                new
                {
                    ObservedCandidate = observedCandidate.RelativePath,
                    ExpectedLocation = expectedFile.RelativePath,
                    ExpectedFileId = expectedFile.Id,
                    ReviewedObservedFile = ReviewedArchiveFile.FromRecord(observedCandidate)
                },
                cancellationToken)
            .ConfigureAwait(false);

        // These flags record how far the sequence got; the catch block uses them to decide whether
        // to roll back and what to report.
        var moved = false;
        var expectedUpdated = false;
        var candidateRemoved = false;
        try
        {
            await _fileOperations
                .MoveAsync(sourcePath, destinationPath, cancellationToken)
                .ConfigureAwait(false);
            moved = true;
            // Metadata is read from the destination after the move, so an error here leaves moved
            // true and expectedUpdated false, which triggers the rollback below.
            var destinationMetadata = _fileOperations.GetMetadata(destinationPath);
            expectedFile.RecordMetadataObservation(
                destinationMetadata.Size,
                destinationMetadata.LastWriteTimeUtc,
                "File was moved back to its last accepted location. Read and compare its contents before relying on it as current.");
            // Once the upsert succeeds the catalog points at the destination, so later failures no
            // longer move the file back.
            await _catalogStore.UpsertFileAsync(expectedFile, cancellationToken).ConfigureAwait(false);
            expectedUpdated = true;
            // Removing the candidate only after the expected record is saved means a failure here
            // leaves a catalog that still names the file's real location.
            await _catalogStore.DeleteObservedFileAsync(observedCandidate, _clock.UtcNow, cancellationToken).ConfigureAwait(false);
            candidateRemoved = true;
            // Duplicate states are recomputed only after both catalog changes so they see the
            // final pair.
            await _catalogStore.RefreshDuplicateStatesAsync(archive.Id, cancellationToken).ConfigureAwait(false);

            // A failure of this audit write lands in the catch with both flags true and yields the
            // follow-up-cleanup message rather than a rollback.
            await RecordCompletedAsync(
                    operationId,
                    archive,
                    expectedFile.Id,
                    new
                    {
                        Operation = "return_to_expected_location",
                        ObservedCandidate = observedCandidate.RelativePath,
                        ExpectedLocation = expectedFile.RelativePath,
                        ExpectedFileId = expectedFile.Id,
                        ObservedCandidateId = observedCandidate.Id
                    })
                .ConfigureAwait(false);
            return new ArchiveWriteResult(
                operationId,
                true,
                true,
                true,
                "Returned the file to its last accepted location. It remains flagged for verification.",
                sourcePath,
                destinationPath);
        }
        catch (Exception exception)
        {
            Exception failure = exception;
            // Rollback applies only in the window between a successful move and the catalog
            // upsert, for example when GetMetadata or UpsertFileAsync throws.
            if (moved && !expectedUpdated)
            {
                try
                {
                    // The file is moved back only if it is still at the destination and nothing
                    // has appeared at the source, so no file is overwritten;
                    // CancellationToken.None lets a cancelled request still undo its move.
                    if (File.Exists(destinationPath) && !File.Exists(sourcePath))
                    {
                        await _fileOperations
                            .MoveAsync(destinationPath, sourcePath, CancellationToken.None)
                            .ConfigureAwait(false);
                        // Resetting the flag makes the failure entry and result report that the
                        // disk no longer differs.
                        moved = false;
                    }
                }
                catch (Exception rollbackException)
                {
                    // If the undo itself fails, both exceptions are kept together and moved stays
                    // true, so the result shows the file is still at the destination.
                    failure = new AggregateException(
                        "The move failed, and Archive Witness could not move the file back to its starting location.",
                        exception,
                        rollbackException);
                }
            }

            // Whether the candidate record was already removed is recorded only in the audit
            // entry's extra state, not in the returned result.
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
                    new { ObservedCandidateRemoved = candidateRemoved })
                .ConfigureAwait(false);
            // Example: if DeleteObservedFileAsync throws, moved and expectedUpdated are both true,
            // so the message tells the user the move stuck and asks for a refresh.
            var message = moved && expectedUpdated
                ? $"The file was returned and its expected location was updated, but follow-up cleanup failed: {failure.Message}. Refresh the archive before another file change."
                : failure.Message;
            return new ArchiveWriteResult(operationId, false, moved, expectedUpdated, message, sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Renames or moves a present file to another path under the same root while keeping the same
    /// record, so its id and checksum history follow the file.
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
        // Compares full paths with the platform rule; on Windows "Docs\A.txt" and "docs\a.txt"
        // count as the same location and are rejected.
        if (string.Equals(sourcePath, destinationPath, PathComparison))
        {
            throw new InvalidOperationException("The selected destination is the file's current location.");
        }
        // Source metadata must still match the reviewed record before the intent entry is written.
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
                    ReviewedFile = previousRelativePath,
                    DestinationFile = destinationRelativePath,
                    ReviewedFileIdentity = ReviewedArchiveFile.FromRecord(file)
                },
                cancellationToken)
            .ConfigureAwait(false);

        var moved = false;
        var catalogUpdated = false;
        try
        {
            await _fileOperations.MoveAsync(sourcePath, destinationPath, cancellationToken).ConfigureAwait(false);
            moved = true;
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
                        PreviousFile = previousRelativePath,
                        CurrentFile = file.RelativePath,
                        FileId = file.Id
                    })
                .ConfigureAwait(false);
            return new ArchiveWriteResult(
                operationId,
                true,
                true,
                true,
                "Moved the selected file and preserved its archive identity and checksum history.",
                sourcePath,
                destinationPath);
        }
        catch (Exception exception)
        {
            Exception failure = exception;
            // Same rollback window as the return operation: the file moved but the catalog still
            // holds the old path.
            if (moved && !catalogUpdated)
            {
                try
                {
                    if (File.Exists(destinationPath) && !File.Exists(sourcePath))
                    {
                        await _fileOperations
                            .MoveAsync(destinationPath, sourcePath, CancellationToken.None)
                            .ConfigureAwait(false);
                        moved = false;
                        // Restores the caller's record to the old path so it matches the disk
                        // again after the file is moved back.
                        file.MoveTo(previousRelativePath);
                    }
                }
                catch (Exception rollbackException)
                {
                    failure = new AggregateException(
                        "The controlled move failed and Archive Witness could not move the file back.",
                        exception,
                        rollbackException);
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
                    destinationPath)
                .ConfigureAwait(false);
            // When both flags are true, only the duplicate refresh or the completion audit failed,
            // so the file and catalog agree and the user is told to refresh.
            var message = moved && catalogUpdated
                ? $"The file was moved and its saved location was updated, but Archive Witness could not finish its follow-up checks: {failure.Message}. Refresh the archive before changing another file."
                : failure.Message;
            return new ArchiveWriteResult(operationId, false, moved, catalogUpdated, message, sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Deletes a present archive file either to the Recycle Bin or permanently. An observed-only
    /// record is dropped from the catalog, and an expected record is kept as an accepted deletion.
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
        // Checked before path resolution and auditing, so an unsupported mode throws with no trace
        // in the audit log.
        if (mode == ArchiveDeleteMode.RecycleBin && !SupportsRecycleBin)
        {
            throw new PlatformNotSupportedException("Recycle Bin deletion is not available on this platform.");
        }

        var sourcePath = ResolveContainedFilePath(archive.RootPath, file.RelativePath);
        EnsureReviewedMetadataMatches(file, sourcePath);
        var operationId = Guid.CreateVersion7();
        // The operation name in the audit log follows the mode: "recycle_file" or
        // "delete_file_permanently".
        await RecordIntentAsync(
                operationId,
                mode == ArchiveDeleteMode.RecycleBin ? "recycle_file" : "delete_file_permanently",
                archive,
                file,
                confirmedAtUtc,
                new
                {
                    File = file.RelativePath,
                    Mode = mode.ToString(),
                    ReviewedFile = ReviewedArchiveFile.FromRecord(file)
                },
                cancellationToken)
            .ConfigureAwait(false);

        var deleted = false;
        var catalogUpdated = false;
        try
        {
            await _fileOperations.DeleteAsync(sourcePath, mode, cancellationToken).ConfigureAwait(false);
            deleted = true;
            // One timestamp is used for marking, accepting and storing the deletion, so all three
            // agree.
            var deletedAtUtc = _clock.UtcNow;
            // Unexpected files have no accepted location to preserve, so their catalog rows are
            // deleted outright.
            if (file.IsObservedOnly)
            {
                await _catalogStore.DeleteObservedFileAsync(file, deletedAtUtc, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The record is marked missing before it is accepted as missing; after
                // AcceptMissing runs, the record's AcceptedMissingNote is passed on to the store.
                file.MarkMissing(deletedAtUtc);
                file.AcceptMissing(
                    deletedAtUtc,
                    mode == ArchiveDeleteMode.RecycleBin
                        ? "Expected duplicate copy was deliberately moved to the Recycle Bin through Archive Witness."
                        : "Expected duplicate copy was deliberately and permanently removed through Archive Witness.");
                await _catalogStore.AcceptMissingAsync(file, deletedAtUtc, file.AcceptedMissingNote, cancellationToken).ConfigureAwait(false);
            }
            catalogUpdated = true;
            await _catalogStore.RefreshDuplicateStatesAsync(archive.Id, cancellationToken).ConfigureAwait(false);
            await RecordCompletedAsync(
                    operationId,
                    archive,
                    file.Id,
                    new
                    {
                        Operation = mode == ArchiveDeleteMode.RecycleBin ? "recycle_file" : "delete_file_permanently",
                        File = file.RelativePath,
                        Mode = mode.ToString(),
                        FileId = file.Id
                    })
                .ConfigureAwait(false);
            // Example: for Recycle Bin mode on an expected file, the message reads "Moved the file
            // to the Recycle Bin. The expected location was accepted as intentionally removed…".
            var prefix = mode == ArchiveDeleteMode.RecycleBin ? "Moved the file to the Recycle Bin" : "Permanently deleted the file";
            var suffix = file.IsObservedOnly
                ? "The unexpected path was removed from the active file list."
                : "The expected location was accepted as intentionally removed and retained in Accepted deletions history.";
            // A deletion has no destination, so the destination path is null.
            return new ArchiveWriteResult(
                operationId,
                true,
                true,
                true,
                $"{prefix}. {suffix}",
                sourcePath,
                null);
        }
        catch (Exception exception)
        {
            // Deletion has no rollback step; a removed file is reported through the flags and
            // message, not restored.
            await RecordFailureBestEffortAsync(
                    operationId,
                    archive,
                    file.Id,
                    mode == ArchiveDeleteMode.RecycleBin ? "recycle_file" : "delete_file_permanently",
                    exception,
                    deleted,
                    catalogUpdated,
                    sourcePath,
                    null)
                .ConfigureAwait(false);
            // The refresh-immediately message appears only when the file is gone but the catalog
            // was not changed; a failure after the catalog update returns the raw exception
            // message.
            return new ArchiveWriteResult(
                operationId,
                false,
                deleted,
                catalogUpdated,
                deleted && !catalogUpdated
                    ? $"The file was removed, but Archive Witness could not update its records: {exception.Message}. Refresh the archive immediately."
                    : exception.Message,
                sourcePath,
                null);
        }
    }

    /// <summary>
    /// Writes a byte buffer to a path under the root through the file operations' atomic-write
    /// call. It proceeds only if the destination still looks as it did at review.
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
        var exists = File.Exists(destinationPath);
        // A null reviewed snapshot means review saw no file there; if one exists now, the write is
        // refused.
        if (reviewedExistingMetadata is null && exists)
        {
            throw new IOException("The managed output appeared after export review. Review the current destination before trying again.");
        }
        // A non-null snapshot means review saw a file, so it must still exist and its current
        // metadata must not differ from the snapshot.
        if (reviewedExistingMetadata is not null)
        {
            if (!exists)
            {
                throw new IOException("The managed output disappeared after export review. Review the destination before trying again.");
            }
            if (_fileOperations.GetMetadata(destinationPath) != reviewedExistingMetadata)
            {
                throw new IOException("The managed output changed after export review. Review the current destination before trying again.");
            }
        }

        var operationId = Guid.CreateVersion7();
        // The intent entry is built inline here because there is no file record, so the file id is
        // null.
        await _auditStore.RecordAsync(
                new ArchiveWriteAuditEntry(
                    operationId,
                    "archive.write_intent",
                    archive.Id,
                    null,
                    confirmedAtUtc,
                    new
                    {
                        Operation = "write_managed_manifest",
                        ArchiveName = archive.Name,
                        ArchiveRoot = archive.RootPath,
                        File = destinationRelativePath,
                        Bytes = content.Length,
                        ReviewedExistingFile = reviewedExistingMetadata
                    }),
                cancellationToken)
            .ConfigureAwait(false);
        // Only one flag is needed because no catalog record is changed.
        var written = false;
        try
        {
            await _fileOperations.WriteAllBytesAtomicallyAsync(destinationPath, content, cancellationToken).ConfigureAwait(false);
            written = true;
            await RecordCompletedAsync(
                    operationId,
                    archive,
                    null,
                    new { Operation = "write_managed_manifest", File = destinationRelativePath, Bytes = content.Length, PreviousFileReviewed = reviewedExistingMetadata is not null })
                .ConfigureAwait(false);
            // The result reports a disk change but no catalog update, with a null source path.
            return new ArchiveWriteResult(operationId, true, true, false, "Wrote the managed checksum file using the normal file-change safeguards.", null, destinationPath);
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
                    destinationPath)
                .ConfigureAwait(false);
            // If written is true, the failure came from the completion audit, so the file is
            // already in place.
            return new ArchiveWriteResult(
                operationId,
                false,
                written,
                false,
                written
                    ? $"The managed checksum file was written, but Archive Witness could not finish its audit record: {exception.Message}. Refresh before exporting again."
                    : exception.Message,
                null,
                destinationPath);
        }
    }

    /// <summary>
    /// Access is checked per archive id and root path, so enabling writes for one archive does not
    /// carry over to another.
    /// </summary>
    private void EnsureWriteEnabled(ArchiveCatalog archive)
    {
        if (!_writeAccess.IsWriteEnabled(archive.Id, archive.RootPath))
        {
            throw new UnauthorizedAccessException("File changes are off for this archive. Enable file changes before trying again.");
        }
    }

    /// <summary>
    /// default(DateTimeOffset) counts as "not confirmed"; any other value is accepted as a
    /// confirmation time.
    /// </summary>
    private static void EnsureConfirmation(DateTimeOffset confirmedAtUtc)
    {
        if (confirmedAtUtc == default)
        {
            throw new InvalidOperationException("The file change was not explicitly confirmed.");
        }
    }

    /// <summary>
    /// Guards move and delete against a record that now belongs to another archive or is no longer
    /// present.
    /// </summary>
    private static void EnsurePresentArchiveFile(ArchiveCatalog archive, FileIntegrityRecord file)
    {
        if (file.ArchiveId != archive.Id || file.PresenceState != PresenceState.Present)
        {
            throw new InvalidOperationException("The selected file is no longer a present member of this archive.");
        }
    }

    /// <summary>
    /// DateTimeOffset.MinValue means no write time was ever recorded, so the check refuses to
    /// proceed. Otherwise size and last write time must match the disk exactly.
    /// </summary>
    private void EnsureReviewedMetadataMatches(FileIntegrityRecord file, string fullPath)
    {
        if (file.LastWriteTimeUtc == DateTimeOffset.MinValue)
        {
            throw new InvalidOperationException("Archive Witness could not recheck the file size and modified date shown for review. Refresh or read the file before changing it.");
        }
        var current = _fileOperations.GetMetadata(fullPath);
        if (current.Size != file.Size || current.LastWriteTimeUtc != file.LastWriteTimeUtc)
        {
            throw new IOException("The file changed after the operation was reviewed. Refresh the archive and review the updated state before trying again.");
        }
    }

    /// <summary>
    /// Rejects rooted inputs, then lets GetFullPath collapse "." and ".." segments before measuring
    /// the result against the root. Example: with root C:\Arc, "sub\..\a.txt" becomes C:\Arc\a.txt
    /// and relative "a.txt", which is allowed. "..\x.txt" becomes C:\x.txt and relative "..\x.txt",
    /// which is rejected.
    /// </summary>
    private static string ResolveContainedFilePath(string rootPath, string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        if (Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException("Archive write paths must be relative to the registered archive root.");
        }

        var root = Path.GetFullPath(rootPath);
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        var relative = Path.GetRelativePath(root, candidate);
        // A path on another drive comes back rooted from GetRelativePath. A name such as "..notes"
        // passes because only an exact ".." or ".." followed by a separator is rejected.
        if (Path.IsPathRooted(relative)
            || string.Equals(relative, "..", PathComparison)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", PathComparison)
            || relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", PathComparison))
        {
            throw new UnauthorizedAccessException("The requested path escapes the registered archive root.");
        }
        return candidate;
    }

    /// <summary>
    /// The intent entry is stamped with the user's confirmation time, not the clock, and wraps the
    /// payload with the archive name and root.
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
        await _auditStore.RecordAsync(
                new ArchiveWriteAuditEntry(
                    operationId,
                    "archive.write_intent",
                    archive.Id,
                    file.Id,
                    confirmedAtUtc,
                    new { Operation = operation, ArchiveName = archive.Name, ArchiveRoot = archive.RootPath, Payload = payload }),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Uses CancellationToken.None because the disk has already changed. This write is not
    /// best-effort, so a failure reaches the calling operation's catch block.
    /// </summary>
    private async Task RecordCompletedAsync(Guid operationId, ArchiveCatalog archive, Guid? fileId, object payload)
    {
        await _auditStore.RecordAsync(
                new ArchiveWriteAuditEntry(operationId, "archive.write_completed", archive.Id, fileId, _clock.UtcNow, payload),
                CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Records the full exception text, including the stack trace, along with the two progress
    /// flags and both paths.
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
            await _auditStore.RecordAsync(
                    new ArchiveWriteAuditEntry(
                        operationId,
                        "archive.write_failed",
                        archive.Id,
                        fileId,
                        _clock.UtcNow,
                        new
                        {
                            Operation = operation,
                            Error = exception.ToString(),
                            FileSystemChanged = fileSystemChanged,
                            CatalogUpdated = catalogUpdated,
                            SourcePath = sourcePath,
                            DestinationPath = destinationPath,
                            AdditionalState = additionalState
                        }),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            // The original exception is more useful than masking it with the audit failure.
        }
    }

    /// <summary>
    /// Windows paths compare case-insensitively and other platforms compare exactly; both the root
    /// check and the same-location check use this rule.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;
}
