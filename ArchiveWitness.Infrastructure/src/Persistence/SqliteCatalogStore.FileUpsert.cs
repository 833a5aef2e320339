/*
 * Saves one file integrity record into the SQLite catalog as an insert-or-update keyed on the file
 * id, and writes the file's digest evidence in the same transaction. The public method runs the
 * steps in a fixed order: acquire the database writer, open a connection, begin a transaction,
 * write the row, write the evidence, then commit. The static helper does the row write. It uses
 * the caller's connection and transaction and neither opens nor commits anything itself.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Durable fact store for the Archive Witness catalog, backed by SQLite.
/// Writes are serialized by acquiring the database writer first.
/// </summary>
public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{
    /// <summary>
    /// Persists one file row.
    /// </summary>
    /// <param name="file">File.</param>
    /// <param name="cancellationToken">A token observed while this workflow runs.</param>
    public async Task UpsertFileAsync(FileIntegrityRecord file, CancellationToken cancellationToken)
    {
        // A null record is rejected before the writer is taken, so bad input never holds up other
        // writers.
        ArgumentNullException.ThrowIfNull(file);
        // Disposal with await using runs in reverse order of declaration: the transaction goes
        // first, then the connection, then the writer. The writer therefore stays held until the
        // connection is released.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // If anything throws or the token is cancelled before the commit, the transaction is
        // disposed without being committed and rolls back. Neither the row nor its evidence is
        // then kept.
        await using var transaction = connection.BeginTransaction();
        // The row is written before the evidence, and both calls get the same connection and
        // transaction.
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        // The file row's digest projection is written in the same
        // transaction as the file row itself, so neither is persisted
        // without the other.
        await PersistProjectedDigestEvidenceAsync(
                connection,
                transaction,
                file,
                LegacyOperationText.Template(OperationReason.Catalog_DigestObservedFlushed),
                cancellationToken)
            .ConfigureAwait(false);
        // Nothing in the two writes above becomes durable until this commit succeeds.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ON CONFLICT(id) overwrites every column except id with the record's values, nulls included.
    /// For example, a record whose LastError is null clears an error already stored for that id. A
    /// partial record therefore cannot be used to update only some fields.
    /// </summary>
    private static async Task UpsertFileCoreAsync(SqliteConnection connection, SqliteTransaction transaction, FileIntegrityRecord file, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the connection's pending transaction,
        // and it throws InvalidOperationException when this is left unset.
        command.Transaction = transaction;
        // Each column in the INSERT list has a matching $parameter bound below. Adding a column
        // means changing the column list, the VALUES list, the SET clause and the bindings
        // together.
        command.CommandText =
            """
            INSERT INTO files(id, archive_id, relative_path, size, last_write_time_utc,
                approved_at_utc, last_verified_at_utc, checksum_state, media_state,
                duplicate_state, peer_state, last_error,
                presence_state, verification_requirement, previous_relative_path,
                relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                location_role, related_expected_file_id,
                approved_digest_algorithm, approved_digest,
                current_digest_algorithm, current_digest,
                scope_treatment, file_role)
            VALUES ($id, $archiveId, $relativePath, $size, $lastWriteTimeUtc,
                $approvedAtUtc, $lastVerifiedAtUtc, $checksumState, $mediaState,
                $duplicateState, $peerState, $lastError,
                $presenceState, $verificationRequirement, $previousRelativePath,
                $relocationReviewState, $acceptedMissingAtUtc, $acceptedMissingNote,
                $locationRole, $relatedExpectedFileId,
                $approvedDigestAlgorithm, $approvedDigest,
                $currentDigestAlgorithm, $currentDigest,
                $scopeTreatment, $fileRole)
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
                location_role = excluded.location_role,
                related_expected_file_id = excluded.related_expected_file_id,
                approved_digest_algorithm = excluded.approved_digest_algorithm,
                approved_digest = excluded.approved_digest,
                current_digest_algorithm = excluded.current_digest_algorithm,
                current_digest = excluded.current_digest,
                scope_treatment = excluded.scope_treatment,
                file_role = excluded.file_role;
            """;
        // Ids are stored as text in the "D" format: 32 hex digits in hyphenated groups of
        // 8-4-4-4-12, with no braces. Lookups must compare against text in the same format.
        command.Parameters.AddWithValue("$id", file.Id.ToString("D"));
        command.Parameters.AddWithValue("$archiveId", file.ArchiveId.ToString("D"));
        command.Parameters.AddWithValue("$relativePath", file.RelativePath);
        command.Parameters.AddWithValue("$size", file.Size);
        command.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
        // When an optional timestamp has no value, DBNull is bound so the column is stored as SQL
        // NULL. Values that are present go through the same Format helper as the required
        // timestamp.
        command.Parameters.AddWithValue("$approvedAtUtc", file.ApprovedAtUtc.HasValue ? Format(file.ApprovedAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$lastVerifiedAtUtc", file.LastVerifiedAtUtc.HasValue ? Format(file.LastVerifiedAtUtc.Value) : DBNull.Value);
        // Enum states are stored as their integer values. Renumbering or reordering enum members
        // would change how rows already stored are read.
        command.Parameters.AddWithValue("$checksumState", (int)file.ChecksumState);
        command.Parameters.AddWithValue("$mediaState", (int)file.MediaState);
        command.Parameters.AddWithValue("$duplicateState", (int)file.DuplicateState);
        command.Parameters.AddWithValue("$peerState", (int)file.PeerState);
        // The cast to object gives the string and DBNull.Value a common type for the ?? operator.
        // A null error message is stored as SQL NULL.
        command.Parameters.AddWithValue("$lastError", file.LastError ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$presenceState", (int)file.PresenceState);
        command.Parameters.AddWithValue("$verificationRequirement", (int)file.VerificationRequirement);
        command.Parameters.AddWithValue("$previousRelativePath", file.PreviousRelativePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$relocationReviewState", (int)file.RelocationReviewState);
        command.Parameters.AddWithValue("$acceptedMissingAtUtc", file.AcceptedMissingAtUtc.HasValue ? Format(file.AcceptedMissingAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$acceptedMissingNote", file.AcceptedMissingNote ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$locationRole", (int)file.LocationRole);
        // The optional related id uses the same "D" text format as the other ids, or NULL when
        // absent.
        command.Parameters.AddWithValue("$relatedExpectedFileId", file.RelatedExpectedFileId.HasValue ? file.RelatedExpectedFileId.Value.ToString("D") : DBNull.Value);
        // The algorithm and digest columns both depend on whether ApprovedDigest is null, so they
        // are either both NULL or both set.
        command.Parameters.AddWithValue("$approvedDigestAlgorithm", file.ApprovedDigest is null ? DBNull.Value : (int)file.ApprovedDigest.Algorithm);
        command.Parameters.AddWithValue("$approvedDigest", file.ApprovedDigest is not null ? file.ApprovedDigest.Value : DBNull.Value);
        // The current digest follows the same pairing rule as the approved digest.
        command.Parameters.AddWithValue("$currentDigestAlgorithm", file.CurrentDigest is null ? DBNull.Value : (int)file.CurrentDigest.Algorithm);
        command.Parameters.AddWithValue("$currentDigest", file.CurrentDigest is not null ? file.CurrentDigest.Value : DBNull.Value);
        command.Parameters.AddWithValue("$scopeTreatment", (int)file.ScopeTreatment);
        command.Parameters.AddWithValue("$fileRole", (int)file.FileRole);
        // The count of affected rows is not checked: a new id inserts a row and an existing id
        // updates it in place.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
