/*
 * Writes one expected-file record into the SQLite files table, either inserting a new row or
 * overwriting every listed column of the row that already has the same id. UpsertFileAsync opens
 * its own connection and hands off to UpsertFileCoreAsync with no transaction. The core method
 * takes a caller's connection and optional transaction, so code that already holds them can reuse
 * it. Values are bound as parameters: ids as hyphenated Guid text, timestamps through Format,
 * enums as integers, and absent optional values as database NULL.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Security;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Each call opens and disposes its own connection, so several calls made in a row are not
    /// atomic together.
    /// </summary>
    public async Task UpsertFileAsync(ExpectedFile file, CancellationToken cancellationToken = default)
    {
        // Rejects a null record before any connection is opened.
        ArgumentNullException.ThrowIfNull(file);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // With a null transaction the single statement runs on its own and SQLite commits it
        // automatically.
        await UpsertFileCoreAsync(connection, null, file, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller owns the connection and any transaction and disposes them; this method only
    /// creates and disposes the command.
    /// </summary>
    private static async Task UpsertFileCoreAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        ExpectedFile file,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Setting the transaction lets the statement join the caller's unit of work, so it commits
        // or rolls back with the caller's other statements.
        command.Transaction = transaction;
        // ON CONFLICT(id) needs a primary key or unique index on id. On a clash, each column takes
        // the value from excluded, the row that was proposed for insert. Optional values that are
        // null therefore overwrite stored values with NULL rather than keeping them, and the id
        // itself never changes.
        command.CommandText = """
INSERT INTO files(id, archive_id, relative_path, size, last_write_time_utc,
    approved_sha256, current_sha256, approved_at_utc, last_verified_at_utc,
    checksum_state, media_state, duplicate_state, peer_state, last_error,
    presence_state, verification_requirement, previous_relative_path,
    relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
    location_role, related_expected_file_id,
    approved_digest_algorithm, approved_digest,
    current_digest_algorithm, current_digest,
    scope_treatment, file_role)
VALUES ($id, $archiveId, $relativePath, $size, $lastWriteTimeUtc,
    $approvedSha256, $currentSha256, $approvedAtUtc, $lastVerifiedAtUtc,
    $checksumState, $mediaState, $duplicateState, $peerState, $lastError,
    $presenceState, $verificationRequirement, $previousRelativePath,
    $relocationReviewState, $acceptedMissingAtUtc, $acceptedMissingNote,
    $locationRole, $relatedExpectedFileId,
    $approvedDigestAlgorithm, $approvedDigest,
    $currentDigestAlgorithm, $currentDigest,
    $scopeTreatment, $fileRole)
ON CONFLICT(id) DO UPDATE SET
    archive_id = excluded.archive_id, relative_path = excluded.relative_path,
    size = excluded.size, last_write_time_utc = excluded.last_write_time_utc,
    approved_sha256 = excluded.approved_sha256, current_sha256 = excluded.current_sha256,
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
        // Format "D" gives the 8-4-4-4-12 hyphenated text form, so queries that match on id or
        // archive_id must bind Guids in the same form.
        command.Parameters.AddWithValue("$id", file.Id.ToString("D"));
        command.Parameters.AddWithValue("$archiveId", file.ArchiveId.ToString("D"));
        command.Parameters.AddWithValue("$relativePath", file.RelativePath);
        command.Parameters.AddWithValue("$size", file.Size);
        command.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
        command.Parameters.AddWithValue("$approvedSha256", Db(file.ApprovedSha256));
        command.Parameters.AddWithValue("$currentSha256", Db(file.CurrentSha256));
        // A missing timestamp is stored as NULL rather than as a formatted default date.
        command.Parameters.AddWithValue("$approvedAtUtc", file.ApprovedAtUtc is null ? DBNull.Value : Format(file.ApprovedAtUtc.Value));
        command.Parameters.AddWithValue("$lastVerifiedAtUtc", file.LastVerifiedAtUtc is null ? DBNull.Value : Format(file.LastVerifiedAtUtc.Value));
        // Enums are stored as their integer values, so renumbering an enum member would change the
        // meaning of rows already stored.
        command.Parameters.AddWithValue("$checksumState", (int)file.ChecksumState);
        command.Parameters.AddWithValue("$mediaState", (int)file.MediaState);
        command.Parameters.AddWithValue("$duplicateState", (int)file.DuplicateState);
        command.Parameters.AddWithValue("$peerState", (int)file.PeerState);
        // The cast to object is what lets ?? combine a string with DBNull.Value.
        command.Parameters.AddWithValue("$lastError", file.LastError ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$presenceState", (int)file.PresenceState);
        command.Parameters.AddWithValue("$verificationRequirement", (int)file.VerificationRequirement);
        command.Parameters.AddWithValue("$previousRelativePath", file.PreviousRelativePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$relocationReviewState", (int)file.RelocationReviewState);
        command.Parameters.AddWithValue("$acceptedMissingAtUtc", file.AcceptedMissingAtUtc is null ? DBNull.Value : Format(file.AcceptedMissingAtUtc.Value));
        command.Parameters.AddWithValue("$acceptedMissingNote", file.AcceptedMissingNote ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$locationRole", (int)file.LocationRole);
        // The related id uses the same "D" text form as the primary id, so the two columns can be
        // compared directly.
        command.Parameters.AddWithValue("$relatedExpectedFileId", file.RelatedExpectedFileId is null ? DBNull.Value : (object)file.RelatedExpectedFileId.Value.ToString("D"));
        // The algorithm and the digest value both come from the same null check, so each pair of
        // columns is either fully set or fully NULL.
        command.Parameters.AddWithValue("$approvedDigestAlgorithm", file.ApprovedDigest is null ? DBNull.Value : (int)file.ApprovedDigest.Algorithm);
        command.Parameters.AddWithValue("$approvedDigest", file.ApprovedDigest is null ? DBNull.Value : (object)file.ApprovedDigest.Value);
        command.Parameters.AddWithValue("$currentDigestAlgorithm", file.CurrentDigest is null ? DBNull.Value : (int)file.CurrentDigest.Algorithm);
        command.Parameters.AddWithValue("$currentDigest", file.CurrentDigest is null ? DBNull.Value : (object)file.CurrentDigest.Value);
        command.Parameters.AddWithValue("$scopeTreatment", (int)file.ScopeTreatment);
        command.Parameters.AddWithValue("$fileRole", (int)file.FileRole);
        // The affected-row count is discarded because the upsert either inserts or updates that
        // one id.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
