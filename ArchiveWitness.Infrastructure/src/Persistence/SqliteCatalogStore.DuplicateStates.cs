/*
 * Keeps each catalogued file's duplicate state in SQLite in step with its current SHA-256 digest
 * and with any stored duplicate authorizations. RefreshDuplicateStatesAsync recomputes the state
 * of every row. AuthorizeDuplicateGroupAsync records an authorization for each eligible file
 * sharing one digest, marks those files Authorized and writes an audit event. Both methods use one
 * eligibility rule: SHA-256 digest present, file present, checksum state BaselineCreated, Match or
 * Mismatch. Each method holds the writer from _database and runs all its writes in one
 * transaction.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{

    public async Task RefreshDuplicateStatesAsync(CancellationToken cancellationToken)
    {
        // The writer is declared first, so it is disposed last and stays held until the
        // transaction and connection are released.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The three statements run in order. The reset comes first so that files no longer in any
        // group fall back to Unique. The Authorized step repeats the group test, so an
        // authorization only counts while at least two eligible files share the digest. It also
        // only counts while the stored digest equals the file's current digest. Example: three
        // eligible files share digest D and one has an authorization row for D, giving two
        // Unauthorized and one Authorized. If only one eligible file with D remains, it ends
        // Unique even with its authorization row.
        command.CommandText = @"UPDATE files SET duplicate_state = $unique;
UPDATE files SET duplicate_state = $unauthorized
WHERE current_digest_algorithm = $sha256Algorithm
  AND current_digest IS NOT NULL
  AND presence_state = $present
  AND checksum_state IN ($baselineCreated, $match, $mismatch)
  AND current_digest IN (
      SELECT current_digest FROM files
      WHERE current_digest_algorithm = $sha256Algorithm
        AND current_digest IS NOT NULL
        AND presence_state = $present
        AND checksum_state IN ($baselineCreated, $match, $mismatch)
      GROUP BY current_digest HAVING COUNT(*) > 1
  );
UPDATE files SET duplicate_state = $authorized
WHERE current_digest_algorithm = $sha256Algorithm
  AND current_digest IS NOT NULL
  AND presence_state = $present
  AND checksum_state IN ($baselineCreated, $match, $mismatch)
  AND current_digest IN (
      SELECT current_digest FROM files
      WHERE current_digest_algorithm = $sha256Algorithm
        AND current_digest IS NOT NULL
        AND presence_state = $present
        AND checksum_state IN ($baselineCreated, $match, $mismatch)
      GROUP BY current_digest HAVING COUNT(*) > 1
  )
  AND EXISTS (
      SELECT 1 FROM duplicate_authorizations authorization
      WHERE authorization.file_id = files.id
        AND authorization.digest_algorithm = $sha256Algorithm
        AND authorization.digest = files.current_digest
  );";
        // Enum values are bound as integers, matching how the state columns are compared in the
        // SQL.
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.Unauthorized);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        command.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // If anything fails or is cancelled before this commit, disposing the uncommitted
        // transaction rolls back all three updates.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task AuthorizeDuplicateGroupAsync(ContentHash sha256, DateTimeOffset authorizedAtUtc, string? note, CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var fileIds = new List<Guid>();
        {
            await using var select = connection.CreateCommand();
            select.Transaction = transaction;
            // This uses the same eligibility filter as the refresh query, read inside the
            // transaction so the inserts below act on the same rows. ORDER BY id gives a fixed
            // insert order.
            select.CommandText = "SELECT id FROM files\r\nWHERE current_digest_algorithm = $sha256Algorithm\r\n  AND current_digest = $sha256\r\n  AND presence_state = $present\r\n  AND checksum_state IN ($baselineCreated, $match, $mismatch)\r\nORDER BY id;";
            select.Parameters.AddWithValue("$sha256", sha256.Value);
            select.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
            select.Parameters.AddWithValue("$present", (int)PresenceState.Present);
            select.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            select.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            select.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) fileIds.Add(Guid.Parse(reader.GetString(0)));
        }
        // Fewer than two eligible files means there is no longer a group. Example: one of two
        // copies went missing. Nothing has been written yet, and the open transaction is rolled
        // back on dispose.
        if (fileIds.Count < 2) throw new InvalidOperationException("The selected checksum no longer identifies a duplicate group.");
        foreach (var fileId in fileIds)
        {
            await using var select = connection.CreateCommand();
            select.Transaction = transaction;
            // This is an upsert on (digest_algorithm, digest, file_id). Authorizing a group again
            // keeps each existing row and its id, and only refreshes the time and note. The fresh
            // $id is used only when a row is inserted.
            select.CommandText = @"INSERT INTO duplicate_authorizations(id, digest, file_id, authorized_at_utc, note, digest_algorithm)
VALUES ($id, $sha256, $fileId, $authorizedAtUtc, $note, $sha256Algorithm)
ON CONFLICT(digest_algorithm, digest, file_id) DO UPDATE SET authorized_at_utc = excluded.authorized_at_utc, note = excluded.note;";
            select.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            select.Parameters.AddWithValue("$sha256", sha256.Value);
            select.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
            select.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            select.Parameters.AddWithValue("$authorizedAtUtc", Format(authorizedAtUtc));
            // A null note is bound as DBNull, so the column holds SQL NULL.
            select.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
            await select.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // This marks the present files with the digest in the checksum states gathered above.
        update.CommandText = "UPDATE files SET duplicate_state = $authorized WHERE current_digest_algorithm = $sha256Algorithm AND current_digest = $sha256 AND presence_state = $present AND checksum_state IN ($baselineCreated, $match, $mismatch);";
        update.Parameters.AddWithValue("$authorized", (int)DuplicateState.Authorized);
        update.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        update.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        update.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        update.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        update.Parameters.AddWithValue("$sha256", sha256.Value);
        update.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
        // Setting Authorized directly gives the same result a refresh would. Every listed file now
        // has an authorization for this digest, and the group has at least two members.
        await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The audit event is written in the same transaction, so it is committed or rolled back
        // together with the authorizations it reports.
        await InsertAuditEventAsync(connection, transaction, "duplicate.authorized", null, null, new { sha256 = sha256.Value, count = fileIds.Count, note }, authorizedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
