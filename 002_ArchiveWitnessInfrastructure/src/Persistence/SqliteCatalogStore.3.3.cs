using Microsoft.Data.Sqlite;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore :
    ICatalogStore,
    IMediaEvidenceStore,
    IBulkCatalogDecisionStore
{

    /// <summary>
    /// The file row and its audit event are written atomically. The payload captures both paths and
    /// the review state as of this save, so the audit entry still shows the move after later
    /// updates overwrite the row.
    /// </summary>
    private async Task SaveRelocationReviewAsync(
        FileIntegrityRecord file,
        string eventType,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await InsertAuditEventAsync(connection, transaction, eventType, file.ArchiveId, file.Id,
                new
                {
                    previous = file.PreviousRelativePath,
                    current = file.RelativePath,
                    state = file.RelocationReviewState.ToString()
                }, occurredAtUtc, cancellationToken)
            .ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        // The runtime applies the connection pragmas; the reverse() function is registered on every
        // connection because the folder and file-name expressions use it.
        return await _database.OpenConnectionAsync(cancellationToken, connection =>
            connection.CreateFunction<string, string>(
                "reverse",
                value => string.IsNullOrEmpty(value) ? string.Empty : new string(value.Reverse().ToArray()),
                false)).ConfigureAwait(false);
    }

    /// <summary>
    /// The column order here is the order the row reader expects. Adding or moving a column must be
    /// matched in Rehydrate.
    /// </summary>
    private static SqliteCommand CreateFileSelectCommand(SqliteConnection connection)
    {
        var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT id, archive_id, relative_path, size, last_write_time_utc,
                                     approved_sha256, current_sha256, approved_at_utc, last_verified_at_utc,
                                     checksum_state, media_state, duplicate_state, peer_state, last_error,
                                     presence_state, verification_requirement, previous_relative_path,
                                     relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                                     location_role, related_expected_file_id,
                                     approved_digest_algorithm, approved_digest,
                                     current_digest_algorithm, current_digest,
                                     scope_treatment, file_role
                              FROM files
                              """;
        return command;
    }

    /// <summary>
    /// The full result is buffered into a list before returning, so the reader is closed when this
    /// method ends.
    /// </summary>
    private static async Task<IReadOnlyList<FileIntegrityRecord>> ReadFilesAsync(
        SqliteCommand command,
        CancellationToken cancellationToken)
    {
        var files = new List<FileIntegrityRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) files.Add(Rehydrate(reader));
        return files;
    }

    /// <summary>
    /// This is an insert or full overwrite keyed on id. Every column is replaced by the record's
    /// value, so a caller must pass a complete record; a field left null clears the stored value.
    /// The caller supplies the transaction and commits.
    /// </summary>
    private static async Task UpsertFileCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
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
        command.Parameters.AddWithValue("$id", file.Id.ToString("D"));
        command.Parameters.AddWithValue("$archiveId", file.ArchiveId.ToString("D"));
        command.Parameters.AddWithValue("$relativePath", file.RelativePath);
        command.Parameters.AddWithValue("$size", file.Size);
        command.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
        command.Parameters.AddWithValue("$approvedSha256", Db(file.ApprovedSha256));
        command.Parameters.AddWithValue("$currentSha256", Db(file.CurrentSha256));
        // Optional timestamps are stored as NULL when absent, and otherwise in the same Format
        // text used for every other time column.
        command.Parameters.AddWithValue("$approvedAtUtc", file.ApprovedAtUtc.HasValue ? Format(file.ApprovedAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$lastVerifiedAtUtc", file.LastVerifiedAtUtc.HasValue ? Format(file.LastVerifiedAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$checksumState", (int)file.ChecksumState);
        command.Parameters.AddWithValue("$mediaState", (int)file.MediaState);
        command.Parameters.AddWithValue("$duplicateState", (int)file.DuplicateState);
        command.Parameters.AddWithValue("$peerState", (int)file.PeerState);
        command.Parameters.AddWithValue("$lastError", file.LastError ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$presenceState", (int)file.PresenceState);
        command.Parameters.AddWithValue("$verificationRequirement", (int)file.VerificationRequirement);
        command.Parameters.AddWithValue("$previousRelativePath", file.PreviousRelativePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$relocationReviewState", (int)file.RelocationReviewState);
        command.Parameters.AddWithValue("$acceptedMissingAtUtc",
            file.AcceptedMissingAtUtc.HasValue ? Format(file.AcceptedMissingAtUtc.Value) : DBNull.Value);
        command.Parameters.AddWithValue("$acceptedMissingNote",
            file.AcceptedMissingNote ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$locationRole", (int)file.LocationRole);
        command.Parameters.AddWithValue("$relatedExpectedFileId",
            file.RelatedExpectedFileId.HasValue
                ? file.RelatedExpectedFileId.Value.ToString("D")
                : DBNull.Value);
        // Algorithm and digest are written as a pair: both null when the record has no digest,
        // otherwise both set.
        command.Parameters.AddWithValue("$approvedDigestAlgorithm",
            file.ApprovedDigest is null ? DBNull.Value : (int)file.ApprovedDigest.Algorithm);
        command.Parameters.AddWithValue("$approvedDigest",
            file.ApprovedDigest?.Value ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$currentDigestAlgorithm",
            file.CurrentDigest is null ? DBNull.Value : (int)file.CurrentDigest.Algorithm);
        command.Parameters.AddWithValue("$currentDigest",
            file.CurrentDigest?.Value ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$scopeTreatment", (int)file.ScopeTreatment);
        command.Parameters.AddWithValue("$fileRole", (int)file.FileRole);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static Task<int> GetExistingSchemaVersionAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        return ReadingSchemaVersionAsync(connection, cancellationToken);

        static async Task<int> ReadingSchemaVersionAsync(
            SqliteConnection connection,
            CancellationToken cancellationToken)
        {
            // A missing schema_migrations table is treated as version 0, which the upgrade path
            // takes as the oldest possible schema.
            try
            {
                await using var command = connection.CreateCommand();
                // COALESCE turns an empty table into 0 rather than NULL, which Convert.ToInt32
                // would also map to 0.
                command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
                var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (DbException)
            {
                // A pre-migration archive may not contain this table.
                return 0;
            }
        }
    }

    private async Task<string?> CreateMigrationBackupAsync(
        SqliteConnection source,
        int existingVersion,
        CancellationToken cancellationToken)
    {
        // Seven fractional-second digits plus a random Guid keep two backups made within the same
        // moment from sharing a file name.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture);
        // The name records the version being upgraded from, so a backup can be matched to the
        // schema it holds.
        var backupPath = $"{_database.DatabasePath}.pre-migration-v{existingVersion}-to-v19-{stamp}-{Guid.NewGuid():N}.bak";
        // Pooling is off so that no pooled handle keeps the backup file open after disposal. That
        // would block the File.Delete cleanup below and leave the file locked.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = backupPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };
        try
        {
            await using var backup = new SqliteConnection(builder.ToString());
            await backup.OpenAsync(cancellationToken).ConfigureAwait(false);
            // This copies the live database, including pages still in the WAL, into the new file.
            // Copying the file on disk could miss uncommitted-to-main-file WAL content.
            source.BackupDatabase(backup);

            await using var integrity = backup.CreateCommand();
            integrity.CommandText = "PRAGMA integrity_check;";
            var checkResult = Convert.ToString(await integrity.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            // integrity_check returns the single row "ok" only when no problems are found. Any
            // other text is the first reported problem and is passed on in the message.
            if (!string.Equals(checkResult, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"The backup made before updating the app data could not be verified: {(checkResult ?? "no result")}.");
            }

            return backupPath;
        }
        catch
        {
            try { File.Delete(backupPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// This reads the version inside the caller's transaction, so it sees migrations applied
    /// earlier in that same transaction. Unlike the pre-migration read, it lets a missing table
    /// throw.
    /// </summary>
    private static async Task<int> GetSchemaVersionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    private static async Task InsertMigrationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int version,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // OR IGNORE makes recording a version idempotent. Re-running a step that is already
        // recorded keeps its first applied_at_utc.
        command.CommandText = "INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES ($version, $appliedAtUtc);";
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$appliedAtUtc", Format(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

}
