/*
 * Records that a set of identical files is an approved duplicate group, and makes a verified
 * backup copy of the catalog database before a migration. The authorization runs in one
 * transaction. It selects the present files that share the given current SHA-256 and have a usable
 * checksum state, and requires at least two of them. It then upserts one authorization row per
 * file, marks the same files authorized, writes an audit event and commits. The backup copies a
 * live connection's database into a uniquely named file beside the database, checks the copy's
 * integrity, and deletes the copy if any step fails.
 */
using ArchiveWitness.Core;
using ArchiveWitness.Core.Diagnostics;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore
    : ICatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Any exception before the commit leaves the transaction uncommitted, so disposing it discards
    /// every row written so far.
    /// </summary>
    public async Task AuthorizeDuplicateGroupAsync(
        Sha256ChecksumValue sha256,
        DateTimeOffset authorizedAtUtc,
        string? note = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // Ids are read in id order so that the authorization rows are written in a stable order.
        var fileIds = new List<Guid>();
        await using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.Transaction = transaction;
            selectCommand.CommandText = @"SELECT id FROM files
WHERE current_sha256 = $sha256
  AND presence_state = $present
  AND checksum_state IN ($baselineCreated, $match, $mismatch)
ORDER BY id;";
            selectCommand.Parameters.AddWithValue("$sha256", sha256.Value);
            selectCommand.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            selectCommand.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            selectCommand.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            selectCommand.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
            await using var reader = await selectCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                fileIds.Add(Guid.Parse(reader.GetString(0)));
        }

        // The group may have shrunk since it was shown to the user. For example, if one of two
        // copies is no longer present, only one id remains and nothing is authorized.
        if (fileIds.Count < 2)
            throw new InvalidOperationException(
                "The selected checksum no longer identifies a duplicate group.");

        foreach (var fileId in fileIds)
        {
            await using var insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            // The conflict key is digest algorithm, checksum and file. Authorizing the same group
            // again refreshes the time and note, keeps the existing row id, and adds no second
            // row.
            insertCommand.CommandText = @"INSERT INTO duplicate_authorizations(id, sha256, file_id, authorized_at_utc, note, digest_algorithm)
VALUES ($id, $sha256, $fileId, $authorizedAtUtc, $note, 0)
ON CONFLICT(digest_algorithm, sha256, file_id) DO UPDATE SET authorized_at_utc = excluded.authorized_at_utc, note = excluded.note;";
            // This fresh id is stored only when the row is new; on conflict it is discarded.
            insertCommand.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            insertCommand.Parameters.AddWithValue("$sha256", sha256.Value);
            insertCommand.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            insertCommand.Parameters.AddWithValue("$authorizedAtUtc", Format(authorizedAtUtc));
            // A null note is passed as DBNull so the column receives SQL NULL.
            insertCommand.Parameters.AddWithValue("$note", (object?)note ?? DBNull.Value);
            await insertCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var updateCommand = connection.CreateCommand())
        {
            updateCommand.Transaction = transaction;
            // This uses the same filter as the select and runs inside the same transaction, so it
            // marks the same files that were counted above.
            updateCommand.CommandText = @"UPDATE files SET duplicate_state = $authorized WHERE current_sha256 = $sha256 AND presence_state = $present AND checksum_state IN ($baselineCreated, $match, $mismatch);";
            updateCommand.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
            updateCommand.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            updateCommand.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            updateCommand.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
            updateCommand.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            updateCommand.Parameters.AddWithValue("$sha256", sha256.Value);
            await updateCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            // The audit event is written in the same transaction, so it commits or rolls back
            // together with the authorization.
            await InsertAuditEventAsync(connection, transaction, "duplicate.authorized", null, null, new { sha256 = sha256.Value, files = fileIds.Count, note }, authorizedAtUtc, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<string> CreateValidatedBackupAsync(
        SqliteConnection source,
        int existingVersion,
        CancellationToken cancellationToken)
    {
        // The stamp has seven fractional-second digits, and a random GUID is added below, so two
        // backups never share a name. For example, migrating from version 17 gives "<database
        // path>.pre-migration-v17-to-v19-<stamp>-<guid>.bak".
        var stamp = DateTimeOffset.UtcNow.ToString(
            "yyyyMMdd'T'HHmmssfffffff'Z'", CultureInfo.InvariantCulture);
        var destinationPath =
            $"{_databasePath}.pre-migration-v{existingVersion}-to-v{19}-{stamp}-{Guid.NewGuid():N}.bak";
        // With pooling off, disposing the destination connection closes the file, so the cleanup
        // in the catch block can delete it.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        };
        try
        {
            await using var destination = new SqliteConnection(builder.ToString());
            await destination.OpenAsync(cancellationToken).ConfigureAwait(false);
            source.BackupDatabase(destination);
            await using var command = destination.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";
            // The integrity check returns the single row "ok" when it passes; otherwise the first
            // reported problem is used. A null scalar becomes "no result" in the message.
            var result = Convert.ToString(
                await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture);
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The backup made before updating the app data could not be verified: "
                    + (result ?? "no result") + ".");
            return destinationPath;
        }
        catch
        {
            // Removes a partial or unverified copy. A failed delete is ignored so that the rethrow
            // reports the original error.
            try { File.Delete(destinationPath); }
            catch { /* a failed migration must not hide its cause */ }
            throw;
        }
    }
}
