/*
 * Two private helpers of the catalog store. The first loads the per-stream rows of media
 * validations for a set of validation ids, querying in chunks, and returns them grouped by
 * validation id. The second rebuilds the duplicate state of every file inside one write
 * transaction while holding the database writer. It first resets all files to unique, then marks
 * files that share a SHA-256 digest with another eligible file, then upgrades those that have a
 * matching authorization.
 */
using ArchiveWitness.Core.MediaEvidence;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// An empty id collection runs no query and yields an empty lookup. An id with no stream rows
    /// gets an empty sequence from the lookup.
    /// </summary>
    private static async Task<ILookup<Guid, MediaStreamValidation>> LoadMediaValidationStreamsAsync(SqliteConnection connection, IReadOnlyCollection<Guid> validationIds, CancellationToken cancellationToken)
    {
        var streams = new List<(Guid ValidationId, MediaStreamValidation Stream)>();
        // Each chunk binds at most 500 parameters. For example, 1,200 ids run three queries with
        // 500, 500 and 200 parameters.
        foreach (var chunk in validationIds.Chunk(500))
        {
            await using var command = connection.CreateCommand();
            // Names restart at $validation0 for every chunk, which works because each chunk builds
            // its own command.
            var parameterNames = chunk.Select((id, index) => "$validation" + index.ToString()).ToArray();
            for (var i = 0; i < parameterNames.Length; i++)
            {
                // Ids are bound as hyphenated "D" text, the same form that Guid.Parse reads back
                // from validation_id below.
                command.Parameters.AddWithValue(parameterNames[i], chunk[i].ToString("D"));
            }

            // Only the generated parameter names are interpolated into the SQL, while the values
            // stay bound. Rows are sorted by stream_index within each chunk, and the lookup keeps
            // that order for each validation.
            command.CommandText = $"""
                SELECT stream_index, stream_kind, codec, requested, reached_end_of_stream,
                       sample_rate, channels, channel_layout, sample_format, width, height, validation_id
                FROM media_validation_streams
                WHERE validation_id IN ({string.Join(",", parameterNames)})
                ORDER BY stream_index;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The reader columns follow the SELECT list, with validation_id at index 11. The
                // final constructor argument is always false here.
                streams.Add((
                    Guid.Parse(reader.GetString(11)),
                    new MediaStreamValidation(
                        reader.GetInt32(0),
                        (MediaStreamKind)reader.GetInt32(1),
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        reader.GetBoolean(3),
                        reader.GetBoolean(4),
                        reader.IsDBNull(5) ? (int?)null : reader.GetInt32(5),
                        reader.IsDBNull(6) ? (int?)null : reader.GetInt32(6),
                        reader.IsDBNull(7) ? null : reader.GetString(7),
                        reader.IsDBNull(8) ? null : reader.GetString(8),
                        reader.IsDBNull(9) ? (int?)null : reader.GetInt32(9),
                        reader.IsDBNull(10) ? (int?)null : reader.GetInt32(10),
                        false)));
            }
        }

        return streams.ToLookup(item => item.ValidationId, item => item.Stream);
    }

    private async Task RecomputeDuplicateStatesAsync(CancellationToken cancellationToken)
    {
        // The writer is acquired before the connection is opened. Disposal runs in reverse order,
        // so the writer is released only after the command, the transaction and the connection.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.UnauthorizedDuplicate);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.AuthorizedDuplicate);
        command.Parameters.AddWithValue("$present", (int)PresenceState.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        command.Parameters.AddWithValue("$sha256Algorithm", (int)FileHashAlgorithm.Sha256);
        // The three statements must run in this order, because each later one narrows the previous
        // result. A file counts only if it is present, has a SHA-256 digest, and is in one of the
        // three checksum states. For example, if three such files share a digest and one has an
        // authorization row for that same digest, two files end up unauthorized and one
        // authorized. An authorization recorded for an older digest no longer matches.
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
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Nothing is visible to other connections until this commit.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
