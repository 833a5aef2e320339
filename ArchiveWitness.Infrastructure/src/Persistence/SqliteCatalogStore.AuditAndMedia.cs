/*
 * Reads the per-stream results of a media validation, recomputes how files are classified as
 * duplicates, and records a rejected endpoint move as an audit event. The two writing methods
 * follow the same pattern: take the database writer lock, open a connection, begin a transaction,
 * do the work, then commit. The reader runs on a connection supplied by its caller. Enum values
 * are stored as integers, so they are bound as ints and cast back to enums when read.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore
{
    /// <summary>
    /// Returns the streams of one validation in stream_index order, or an empty list when no rows
    /// match. It neither opens nor disposes the connection, so the caller controls the connection's
    /// lifetime and any transaction it runs in.
    /// </summary>
    private static async Task<IReadOnlyList<MediaStreamValidation>> ReadMediaStreamsAsync(SqliteConnection connection, Guid validationId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT stream_index, stream_kind, codec, requested, reached_end_of_stream,
       sample_rate, channels, channel_layout, sample_format, width, height
FROM media_validation_streams
WHERE validation_id = $validationId
ORDER BY stream_index;
""";
        // The id is bound as text in "D" format (hyphenated, no braces). It must match the stored
        // validation_id text exactly, or no rows are found.
        command.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
        var streams = new List<MediaStreamValidation>();
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) streams.Add(new MediaStreamValidation(reader.GetInt32(0), (MediaStreamKind)reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetBoolean(3), reader.GetBoolean(4), reader.IsDBNull(5) ? null : reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetInt32(6), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetInt32(9), reader.IsDBNull(10) ? null : reader.GetInt32(10)));
        return streams;
    }

    /// <summary>
    /// Only SHA-256 digests of present files whose checksum state is BaselineCreated, Match or
    /// Mismatch count toward duplicates. For example, if three such files share a digest and one
    /// has an authorization for that exact digest, that file becomes authorized and the other two
    /// unauthorized. A file whose only same-digest peer is missing stays unique.
    /// </summary>
    public async Task ClearDuplicateAuditsAsync(CancellationToken cancellationToken = default)
    {
        // This rewrite runs under the writer lock and in an explicit transaction, like the
        // move-rejection audit below.
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Three passes in one batch, order matters: reset every row to unique, mark rows sharing a
        // SHA-256 digest with another eligible row as unauthorized, then upgrade those with an
        // authorization matching the current digest. Reordering would let the reset erase earlier
        // marks.
        command.CommandText = """
UPDATE files SET duplicate_state = $unique;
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
  );
""";
        // All three passes share this one parameter set, so each state value is bound once for the
        // whole batch.
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.CandidateUnauthorized);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.CandidateAuthorized);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        command.Parameters.AddWithValue("$sha256Algorithm", (int)DigestAlgorithm.Sha256);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Until this commit runs, disposing the transaction discards all three updates, so an
        // exception or cancellation leaves the previous duplicate states in place.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RecordEndpointMoveRejectedAuditAsync(
        FileRecord originalFile,
        FileRecord destinationFile,
        DateTimeOffset rejectedAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(originalFile);
        ArgumentNullException.ThrowIfNull(destinationFile);
        // The writer lock is taken before opening the connection so the two upserts and the audit
        // event are serialized against other writers.
        await using IAsyncDisposable writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Both file records and the audit event commit together; if any step throws, disposing the
        // uncommitted transaction rolls back all three.
        await using var transaction = connection.BeginTransaction();
        // Each upsert joins the same transaction, so neither record can change unless the audit
        // event is also written.
        await UpsertFileCoreAsync(connection, transaction, originalFile, cancellationToken).ConfigureAwait(false);
        await UpsertFileCoreAsync(connection, transaction, destinationFile, cancellationToken).ConfigureAwait(false);
        // DestinationDigest is null when the destination has no SHA-256 value.
        await InsertAuditEventAsync(connection, transaction, "file.move_rejected", originalFile.ArchiveId, originalFile.Id, new
        {
            originalFile.RelativePath,
            DestinationRelativePath = destinationFile.RelativePath,
            DestinationId = destinationFile.Id,
            DestinationDigest = destinationFile.CurrentSha256?.Value
        }, rejectedAtUtc, cancellationToken).ConfigureAwait(false);
        // The commit is the last step, so a cancellation raised earlier leaves none of the upserts
        // or the audit event stored.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
