/*
 * Connection, read and migration helpers for the SQLite catalog store. Connections come from the
 * shared database runtime with a reverse() SQL function added, and the shared files SELECT is read
 * row by row through Rehydrate. Relocation review changes are saved together with an audit event
 * in one transaction. Before a migration, a backup copy of the database is written and checked
 * with an integrity check. The schema version is read once outside a transaction, where a missing
 * table counts as 0, and again inside the migration transaction, where it is recorded.
 */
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
    /// The file upsert and its audit event share one transaction, so either both are stored or
    /// neither is; an exception before CommitAsync leaves the transaction uncommitted when it is
    /// disposed. The audit payload keeps the old path, the new path and the review state name.
    /// </summary>
    private async Task SaveRelocationReviewAsync(
        FileIntegrityRecord file,
        string eventType,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        // Checked before any connection is opened, so a null record costs no database work.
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

    /// <summary>
    /// The final false marks reverse() as non-deterministic; null or empty input yields an empty
    /// string, and "abc" yields "cba".
    /// </summary>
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
    /// Rehydrate reads columns by position, so this order is a contract. The two CASE columns give
    /// the digest only when its algorithm is 0 and NULL otherwise, while the raw algorithm and
    /// digest pairs follow later.
    /// </summary>
    private static SqliteCommand CreateFileSelectCommand(SqliteConnection connection)
    {
        var command = connection.CreateCommand();
        command.CommandText = """
                              SELECT id, archive_id, relative_path, size, last_write_time_utc,
                                     CASE WHEN approved_digest_algorithm = 0 THEN approved_digest END,
                                     CASE WHEN current_digest_algorithm = 0 THEN current_digest END,
                                     approved_at_utc, last_verified_at_utc,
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
    /// Every row is materialized before the reader is disposed; a query with no rows returns an
    /// empty list.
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

    private static Task<int> GetExistingSchemaVersionAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        return ReadingSchemaVersionAsync(connection, cancellationToken);

        // Used before migrations start, when the schema_migrations table may not exist yet.
        static async Task<int> ReadingSchemaVersionAsync(
            SqliteConnection connection,
            CancellationToken cancellationToken)
        {
            try
            {
                await using var command = connection.CreateCommand();
                // COALESCE turns an empty table into 0 instead of NULL.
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

    /// <summary>
    /// Returns the path of a verified backup. For example, with version 12 the name is the database
    /// path followed by ".pre-migration-v12-to-v19-", a UTC stamp down to ten-millionths of a
    /// second, a GUID and ".bak".
    /// </summary>
    private async Task<string?> CreateMigrationBackupAsync(
        SqliteConnection source,
        int existingVersion,
        CancellationToken cancellationToken)
    {
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture);
        // The GUID keeps two backups made in the same tick from sharing a file name.
        var backupPath = $"{_database.DatabasePath}.pre-migration-v{existingVersion}-to-v19-{stamp}-{Guid.NewGuid():N}.bak";
        // With pooling off, disposing the connection closes the file, so the catch block below can
        // delete it.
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
            // Copies the whole open source database into the new file.
            source.BackupDatabase(backup);

            await using var integrity = backup.CreateCommand();
            integrity.CommandText = "PRAGMA integrity_check;";
            // ExecuteScalar returns only the first row, which is "ok" when the check finds nothing
            // wrong and otherwise the first problem it reports.
            var checkResult = Convert.ToString(await integrity.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            if (!string.Equals(checkResult, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"The backup made before updating the app data could not be verified: {(checkResult ?? "no result")}.");
            }

            return backupPath;
        }
        catch
        {
            // The backup connection is already disposed here; a failed delete is ignored so the
            // original exception is the one rethrown.
            try { File.Delete(backupPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Unlike the probe above, this runs inside the migration transaction and lets a missing table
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
        // OR IGNORE skips a row that breaks a constraint instead of failing the migration
        // transaction.
        command.CommandText = "INSERT OR IGNORE INTO schema_migrations(version, applied_at_utc) VALUES ($version, $appliedAtUtc);";
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$appliedAtUtc", Format(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

}
