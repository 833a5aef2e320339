/*
 * Records the two outcomes of a suspected file relocation in the files table. Rejecting rewrites
 * the original row from the caller's record and inserts the destination as a row of its own.
 * Confirming deletes the destination placeholder row and upserts the moved record. Both public
 * methods take the store-wide writer lock, open a connection and run every statement plus an audit
 * event in one transaction committed last, so an exception before the commit leaves the table
 * unchanged. AddFileParameters binds the named parameters that all three file statements read, so
 * the column lists and parameter names must stay aligned.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Coordinates single-writer mutations with the shared SQLite connection
/// policy. Read operations retain their independent connection contract, so
/// one significant write transaction cannot hide unrelated reads.
/// </summary>
public sealed partial class ArchiveWitnessCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMoveMergeCatalogStore, IArchiveDuplicateCatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>Preserves the original at its prior path and catalogs the duplicate separately as new.</summary>
    public async Task RejectProbableMoveAsync(
        FileIntegrityRecord originalFile,
        FileIntegrityRecord destinationFile,
        DateTimeOffset rejectedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(originalFile);
        ArgumentNullException.ThrowIfNull(destinationFile);
        // Equal identities must be refused because the INSERT below would collide with the row the
        // UPDATE just rewrote, since id is unique (the upsert's ON CONFLICT(id) relies on that).
        if (originalFile.Id == destinationFile.Id)
            throw new InvalidOperationException("A rejected move requires separate source and destination identities.");
        // The audit event is filed under the original's archive, so both records must share it for
        // the event to describe both rows.
        if (originalFile.ArchiveId != destinationFile.ArchiveId)
            throw new InvalidOperationException("A rejected move cannot cross archive catalogs.");

        // The disposals run in reverse order: the transaction, then the connection, then the
        // writer lock. The lock therefore outlives every statement and the commit.
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // If any step below throws before CommitAsync, disposing the uncommitted transaction rolls
        // back both the UPDATE and the INSERT.
        await using SqliteTransaction transaction = connection.BeginTransaction();

        await using (SqliteCommand updateSource = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
            // transaction unless the command is bound to that transaction.
            updateSource.Transaction = transaction;
            updateSource.CommandText = """
                UPDATE files SET
                    archive_id = $archiveId,
                    relative_path = $relativePath,
                    size = $size,
                    last_write_time_utc = $lastWriteTimeUtc,
                    approved_at_utc = $approvedAtUtc,
                    last_verified_at_utc = $lastVerifiedAtUtc,
                    checksum_state = $checksumState,
                    media_state = $mediaState,
                    duplicate_state = $duplicateState,
                    peer_state = $peerState,
                    last_error = $lastError,
                    presence_state = $presenceState,
                    verification_requirement = $verificationRequirement,
                    previous_relative_path = $previousRelativePath,
                    relocation_review_state = $relocationReviewState,
                    accepted_missing_at_utc = $acceptedMissingAtUtc,
                    accepted_missing_note = $acceptedMissingNote,
                    approved_digest_algorithm = $approvedDigestAlgorithm,
                    approved_digest = $approvedDigest,
                    current_digest_algorithm = $currentDigestAlgorithm,
                    current_digest = $currentDigest
                WHERE id = $id;
                """;
            // Every column is overwritten with the caller's values. $id serves only as the WHERE
            // key, so the row keeps its identity while its path and states revert to what
            // originalFile holds.
            AddFileParameters(updateSource, originalFile);
            // A count of 0 means no row has that id any more. Throwing here aborts before the
            // destination is inserted, so no half-rejected state is committed.
            if (await updateSource.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The source record changed before the possible move could be rejected.");
        }

        await using (SqliteCommand insertDestination = connection.CreateCommand())
        {
            insertDestination.Transaction = transaction;
            insertDestination.CommandText = """
                INSERT INTO files(
                    id, archive_id, relative_path, size, last_write_time_utc,
                    approved_at_utc, last_verified_at_utc, checksum_state, media_state,
                    duplicate_state, peer_state, last_error,
                    presence_state, verification_requirement, previous_relative_path,
                    relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                    approved_digest_algorithm, approved_digest,
                    current_digest_algorithm, current_digest)
                VALUES (
                    $id, $archiveId, $relativePath, $size, $lastWriteTimeUtc,
                    $approvedAtUtc, $lastVerifiedAtUtc, $checksumState, $mediaState,
                    $duplicateState, $peerState, $lastError,
                    $presenceState, $verificationRequirement, $previousRelativePath,
                    $relocationReviewState, $acceptedMissingAtUtc, $acceptedMissingNote,
                    $approvedDigestAlgorithm, $approvedDigest,
                    $currentDigestAlgorithm, $currentDigest);
                """;
            // The destination keeps its own id. A row already holding that id makes this plain
            // INSERT fail with a constraint error instead of merging.
            AddFileParameters(insertDestination, destinationFile);
            if (await insertDestination.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The separate destination record could not be created.");
        }

        // The event is keyed to the original file's id, while the payload carries the
        // destination's id, path and digest. sha256 is null when the destination has no current
        // SHA-256 value.
        await InsertAuditEventAsync(connection, transaction, "file.move_rejected", originalFile.ArchiveId, originalFile.Id, new
        {
            sourcePath = originalFile.RelativePath,
            destinationPath = destinationFile.RelativePath,
            id = destinationFile.Id,
            sha256 = destinationFile.CurrentSha256?.Value
        }, rejectedAtUtc, cancellationToken).ConfigureAwait(false);
        // Only this commit makes the rewrite, the insert and the audit event visible, and together
        // as one change.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Atomically replaces the refreshed destination placeholder with the
    /// resumable Probable move identity and records the audit event. The
    /// rollback source remains untouched so Reject can always preserve it.
    /// </summary>
    public async Task ReplaceNewFileWithProbableMoveAsync(
        FileIntegrityRecord movedFile,
        Guid destinationPlaceholderId,
        string previousRelativePath,
        DateTimeOffset detectedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(movedFile);
        // Guid.Empty is refused up front, before the delete runs.
        if (destinationPlaceholderId == Guid.Empty)
            throw new ArgumentException("A destination placeholder identifier is required.", nameof(destinationPlaceholderId));
        ArgumentException.ThrowIfNullOrWhiteSpace(previousRelativePath);

        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteTransaction transaction = connection.BeginTransaction();

        // Deleting first frees the placeholder's row before the moved record is written. If
        // movedFile.Id equals the placeholder id, the upsert simply recreates the row.
        await using (SqliteCommand deletePlaceholder = connection.CreateCommand())
        {
            deletePlaceholder.Transaction = transaction;
            // Filtering on archive_id as well means a placeholder id from another archive deletes
            // nothing and leads to the exception below.
            deletePlaceholder.CommandText = "DELETE FROM files WHERE id = $id AND archive_id = $archiveId;";
            deletePlaceholder.Parameters.AddWithValue("$id", destinationPlaceholderId.ToString("D"));
            deletePlaceholder.Parameters.AddWithValue("$archiveId", movedFile.ArchiveId.ToString("D"));
            // A count other than 1 aborts the whole replacement, so the moved record is never
            // written without its placeholder having been removed in the same transaction.
            if (await deletePlaceholder.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                throw new InvalidOperationException("The refreshed destination placeholder no longer exists.");
        }

        // Inserts the moved record, or rewrites an existing row with the same id. The row for
        // previousRelativePath is not touched here, which is what the audit flag below reports.
        await UpsertMovedFileAsync(connection, transaction, movedFile, cancellationToken).ConfigureAwait(false);
        // rollbackSourcePreserved is a constant true in the payload. destinationPlaceholderId is
        // serialized under its own name.
        await InsertAuditEventAsync(connection, transaction, "file.probable_move", movedFile.ArchiveId, movedFile.Id, new
        {
            previousPath = previousRelativePath,
            currentPath = movedFile.RelativePath,
            sha256 = movedFile.CurrentSha256?.Value,
            destinationPlaceholderId,
            rollbackSourcePreserved = true
        }, detectedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any id conflict turns the insert into a full overwrite of every non-id column from excluded,
    /// the values proposed for the insert. Either branch affects exactly the one row for file.Id.
    /// </summary>
    private static async Task UpsertMovedFileAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO files(
                id, archive_id, relative_path, size, last_write_time_utc,
                approved_at_utc, last_verified_at_utc, checksum_state, media_state,
                duplicate_state, peer_state, last_error,
                presence_state, verification_requirement, previous_relative_path,
                relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                approved_digest_algorithm, approved_digest,
                current_digest_algorithm, current_digest)
            VALUES (
                $id, $archiveId, $relativePath, $size, $lastWriteTimeUtc,
                $approvedAtUtc, $lastVerifiedAtUtc, $checksumState, $mediaState,
                $duplicateState, $peerState, $lastError,
                $presenceState, $verificationRequirement, $previousRelativePath,
                $relocationReviewState, $acceptedMissingAtUtc, $acceptedMissingNote,
                $approvedDigestAlgorithm, $approvedDigest,
                $currentDigestAlgorithm, $currentDigest)
            ON CONFLICT(id) DO UPDATE SET
                archive_id = excluded.archive_id, relative_path = excluded.relative_path,
                size = excluded.size, last_write_time_utc = excluded.last_write_time_utc,
                approved_at_utc = excluded.approved_at_utc, last_verified_at_utc = excluded.last_verified_at_utc,
                checksum_state = excluded.checksum_state, media_state = excluded.media_state,
                duplicate_state = excluded.duplicate_state, peer_state = excluded.peer_state,
                last_error = excluded.last_error, presence_state = excluded.presence_state,
                verification_requirement = excluded.verification_requirement,
                previous_relative_path = excluded.previous_relative_path,
                relocation_review_state = excluded.relocation_review_state,
                accepted_missing_at_utc = excluded.accepted_missing_at_utc,
                accepted_missing_note = excluded.accepted_missing_note,
                approved_digest_algorithm = excluded.approved_digest_algorithm,
                approved_digest = excluded.approved_digest,
                current_digest_algorithm = excluded.current_digest_algorithm,
                current_digest = excluded.current_digest;
            """;
        AddFileParameters(command, file);
        // The affected count is not checked, because the insert and the update branches each
        // change one row and no case is treated as failure.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Identifiers are bound as 36-character hyphenated GUID text, timestamps through Format, and
    /// enums as their integer values. Absent optional values become DBNull.Value so SQLite stores
    /// NULL.
    /// </summary>
    private static void AddFileParameters(SqliteCommand command, FileIntegrityRecord file)
    {
        command.Parameters.AddWithValue("$id", file.Id.ToString("D"));
        command.Parameters.AddWithValue("$archiveId", file.ArchiveId.ToString("D"));
        command.Parameters.AddWithValue("$relativePath", file.RelativePath);
        command.Parameters.AddWithValue("$size", file.Size);
        command.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
        // A null ApprovedAtUtc binds NULL instead of a formatted string. The same applies to the
        // verified and accepted-missing timestamps.
        command.Parameters.AddWithValue("$approvedAtUtc", file.ApprovedAtUtc is { } approvedAt ? Format(approvedAt) : DBNull.Value);
        command.Parameters.AddWithValue("$lastVerifiedAtUtc", file.LastVerifiedAtUtc is { } verifiedAt ? Format(verifiedAt) : DBNull.Value);
        command.Parameters.AddWithValue("$checksumState", (int)file.ChecksumState);
        command.Parameters.AddWithValue("$mediaState", (int)file.MediaState);
        command.Parameters.AddWithValue("$duplicateState", (int)file.DuplicateState);
        command.Parameters.AddWithValue("$peerState", (int)file.PeerState);
        // The cast to object? lets ?? choose between the string and DBNull.Value, which have no
        // common type otherwise.
        command.Parameters.AddWithValue("$lastError", (object?)file.LastError ?? DBNull.Value);
        command.Parameters.AddWithValue("$presenceState", (int)file.PresenceState);
        command.Parameters.AddWithValue("$verificationRequirement", (int)file.VerificationRequirement);
        command.Parameters.AddWithValue("$previousRelativePath", (object?)file.PreviousRelativePath ?? DBNull.Value);
        command.Parameters.AddWithValue("$relocationReviewState", (int)file.RelocationReviewState);
        command.Parameters.AddWithValue("$acceptedMissingAtUtc", file.AcceptedMissingAtUtc is { } acceptedMissingAt
            ? Format(acceptedMissingAt)
            : DBNull.Value);
        command.Parameters.AddWithValue("$acceptedMissingNote", (object?)file.AcceptedMissingNote ?? DBNull.Value);
        // The algorithm and the value come from the same ApprovedDigest object, so they are both
        // NULL or both set. They never bind as a mixed pair.
        command.Parameters.AddWithValue("$approvedDigestAlgorithm", file.ApprovedDigest is null ? DBNull.Value : (int)file.ApprovedDigest.Algorithm);
        command.Parameters.AddWithValue("$approvedDigest", (object?)file.ApprovedDigest?.Value ?? DBNull.Value);
        // The current digest follows the same pairing: a null CurrentDigest stores NULL in both
        // current_digest_algorithm and current_digest.
        command.Parameters.AddWithValue("$currentDigestAlgorithm", file.CurrentDigest is null ? DBNull.Value : (int)file.CurrentDigest.Algorithm);
        command.Parameters.AddWithValue("$currentDigest", (object?)file.CurrentDigest?.Value ?? DBNull.Value);
    }
}
