/*
 * Holds the catalog's file search, file approval, media-validation evidence and duplicate-state
 * recalculation. Each method opens its own connection. Approval and the duplicate refresh take the
 * database writer handle before opening it. Each write runs in one transaction that is committed
 * only after its last statement, so a throw part-way leaves nothing behind. Saved media
 * validations are tied to the file's size, modified time and, when given, a current digest
 * observation, and are read back newest first with their stream rows. Duplicate states are
 * computed from scratch on each refresh, not updated incrementally.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Async SQLite persistence. Do not expose the connection outside this class.
/// Every operation opens, consumes, and disposes its connection.
/// </summary>
public sealed partial class SqliteCatalogStore : ICatalogStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Builds a filtered, paged query over the file rows. Each filter adds an SQL fragment and its
    /// named parameter, and the fragments are joined with AND, so every added condition narrows the
    /// result.
    /// </summary>
    public async Task<IReadOnlyList<FileIntegrityRecord>> SearchFilesAsync(FileSearchQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = CreateFileSelectCommand(connection);

        var predicates = new List<string>();
        // Blank or whitespace-only text adds no text filter. Other text is trimmed and wrapped in
        // % so it matches anywhere in paths, digests, hashes or the last error.
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            // Backslash is declared as the LIKE escape character for the pattern built by
            // EscapeLike.
            predicates.Add("(relative_path LIKE $text ESCAPE '\\' OR previous_relative_path LIKE $text ESCAPE '\\' OR current_digest LIKE $text ESCAPE '\\' OR approved_digest LIKE $text ESCAPE '\\' OR current_sha256 LIKE $text ESCAPE '\\' OR approved_sha256 LIKE $text ESCAPE '\\' OR last_error LIKE $text ESCAPE '\\')");
            command.Parameters.AddWithValue("$text", "%" + EscapeLike(query.Text.Trim()) + "%");
        }
        // Enum filters are sent as their integer values, and each one passes null when the
        // matching query field is unset.
        AddPredicate(predicates, command, "archive_id", "$archiveId", query.ArchiveId?.ToString("D"));
        AddPredicate(predicates, command, "checksum_state", "$checksumState", query.ChecksumState.HasValue ? (int)query.ChecksumState.Value : null);
        AddPredicate(predicates, command, "media_state", "$mediaState", query.MediaState.HasValue ? (int)query.MediaState.Value : null);
        AddPredicate(predicates, command, "duplicate_state", "$duplicateState", query.DuplicateState.HasValue ? (int)query.DuplicateState.Value : null);
        AddPredicate(predicates, command, "presence_state", "$presenceState", query.PresenceState.HasValue ? (int)query.PresenceState.Value : null);
        AddPredicate(predicates, command, "relocation_review_state", "$relocationReviewState", query.RelocationReviewState.HasValue ? (int)query.RelocationReviewState.Value : null);
        AddPredicate(predicates, command, "location_role", "$locationRole", query.LocationRole.HasValue ? (int)query.LocationRole.Value : null);
        AddPredicate(predicates, command, "scope_treatment", "$scopeTreatment", query.ScopeTreatment.HasValue ? (int)query.ScopeTreatment.Value : null);
        // Excluded locations are hidden by default. They show only when IncludeExcluded is set or
        // when a specific scope treatment was asked for, because that request makes its own
        // filter.
        if (!query.IncludeExcluded && !query.ScopeTreatment.HasValue)
        {
            predicates.Add("scope_treatment != $excludedScope");
            command.Parameters.AddWithValue("$excludedScope", (int)CatalogLocationScopeTreatment.Excluded);
        }
        // Files accepted as missing are hidden unless the caller asks for them or filters on an
        // explicit presence state.
        if (!query.PresenceState.HasValue && !query.IncludeAcceptedMissing)
        {
            predicates.Add("presence_state != $acceptedMissing");
            command.Parameters.AddWithValue("$acceptedMissing", (int)FileSystemPresenceState.AcceptedMissing);
        }

        // An empty predicate list leaves the select without a WHERE clause. The result is appended
        // to the text that CreateFileSelectCommand started.
        var whereClause = predicates.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", predicates);
        // Ordering by path without regard to case gives offset paging a fixed alphabetical walk.
        command.CommandText += " " + whereClause
            + " ORDER BY relative_path COLLATE NOCASE LIMIT $limit OFFSET $offset;";
        // The limit is forced into 1..10,000, so 0 becomes 1 and 50,000 becomes 10,000. A negative
        // offset becomes 0.
        command.Parameters.AddWithValue("$limit", Math.Clamp(query.Limit, 1, 10_000));
        command.Parameters.AddWithValue("$offset", Math.Max(query.Offset, 0));

        return await ReadFilesAsync(command, cancellationToken).ConfigureAwait(false);
    }



    /// <summary>
    /// Records an approval atomically. The file row, an optional approved-version row and the audit
    /// event are written together or not at all.
    /// </summary>
    public async Task ApproveFileAsync(FileIntegrityRecord file, ApprovedVersionChange change, CancellationToken cancellationToken)
    {
        // The writer handle is taken before the connection and held until the method returns.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // The file row is written first, inside the same transaction as the version row that
        // refers to its id.
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);

        // A version row is added only when the change carries an approved SHA-256. Without one,
        // the approval only updates the file and logs the audit event.
        if (change.ApprovedSha256 is { } approvedSha)
        {
            await using var version = connection.CreateCommand();
            version.Transaction = transaction;
            version.CommandText = """
                INSERT INTO file_versions(id, file_id, sha256, approved_at_utc, reason)
                VALUES ($id, $fileId, $sha256, $approvedAtUtc, $reason);
                """;
            // The version id is a new version-7 GUID, which orders by creation time.
            version.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            version.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            version.Parameters.AddWithValue("$sha256", approvedSha.Value);
            version.Parameters.AddWithValue("$approvedAtUtc", Format(change.ApprovedAtUtc));
            version.Parameters.AddWithValue("$reason", change.Reason);
            await version.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The audit payload keeps both previous and approved values, so the event shows what the
        // approval replaced. SHA-256 values are stored as their raw Value, or null.
        await InsertAuditEventAsync(connection, transaction, "file.approved", file.ArchiveId, file.Id,
            new
            {
                change.PreviousDigest,
                change.ApprovedDigest,
                PreviousSha256 = change.PreviousSha256?.Value,
                ApprovedSha256 = change.ApprovedSha256?.Value,
                change.Reason,
            }, change.ApprovedAtUtc, cancellationToken).ConfigureAwait(false);
        // Nothing is visible to other connections until this commit. An exception before it
        // disposes the transaction uncommitted, which rolls it back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves one media-test result as evidence only if the file it tested is still the file on
    /// record. The result is bound to a file observation and, when given, a current digest
    /// observation.
    /// </summary>
    public async Task SaveMediaValidationAsync(FileIntegrityRecord file, MediaValidationResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.Validator);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.PolicyId);
        // Policy version 0 or below is rejected before any connection is opened.
        if (result.PolicyVersion < 1) throw new ArgumentOutOfRangeException(nameof(result), "A media validation policy version must be positive.");

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // When the result has no explicit file observation, one is derived from the source
        // digest's size and modified time.
        var source = result.SourceDigest?.Normalize();
        var sourceFile = result.SourceFile?.Normalize() ??
            (source is null ? null : new MediaSourceFileObservation(source.FileSize, source.LastWriteTimeUtc));
        // A Valid, Warnings or Invalid result must name the observation it tested. Other states
        // may be saved with no source at all.
        if (result.State is MediaState.Valid or MediaState.Warnings or MediaState.Invalid && sourceFile is null)
            throw new InvalidOperationException("Current valid, warning, or invalid media evidence must identify the file observation that was tested.");
        // Compares against the record passed in. For example, a test run on a 1,000-byte file is
        // refused if the record now says 1,024 bytes.
        if (sourceFile is not null && (sourceFile.FileSize != file.Size || sourceFile.LastWriteTimeUtc != file.LastWriteTimeUtc))
            throw new MediaEvidenceBindingException("The file's size or modified date changed before the media-test result could be saved. The result was kept out of the current evidence.");
        // The digest check runs before the file row is upserted. It therefore compares against the
        // stored row rather than the incoming record.
        if (source is not null)
        {
            await using var sourceCheck = connection.CreateCommand();
            sourceCheck.Transaction = transaction;
            // Counts one row only if the observation id, file, algorithm and digest all match, the
            // observation is still current, and both the observation and the stored file have the
            // tested size and modified time.
            sourceCheck.CommandText = """
                SELECT COUNT(*)
                FROM file_digest_observations AS observation
                JOIN files AS file ON file.id = observation.file_id
                WHERE observation.id = $observationId
                  AND observation.file_id = $fileId
                  AND observation.algorithm = $algorithm
                  AND observation.digest = $digest
                  AND observation.file_size = $fileSize
                  AND observation.last_write_time_utc = $lastWriteTimeUtc
                  AND observation.is_current = 1
                  AND file.size = $fileSize
                  AND file.last_write_time_utc = $lastWriteTimeUtc;
                """;
            sourceCheck.Parameters.AddWithValue("$observationId", source.ObservationId.ToString("D"));
            sourceCheck.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            sourceCheck.Parameters.AddWithValue("$algorithm", (int)source.Algorithm);
            sourceCheck.Parameters.AddWithValue("$digest", source.Digest);
            // This cannot be null here, because a non-null source always yields a file observation
            // on the line above.
            sourceCheck.Parameters.AddWithValue("$fileSize", sourceFile!.FileSize);
            sourceCheck.Parameters.AddWithValue("$lastWriteTimeUtc", Format(sourceFile.LastWriteTimeUtc));
            var matchingObservationCount = Convert.ToInt64(
                await sourceCheck.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture);
            // A count of 0 means the observation or the stored file changed since the test, and
            // the method throws before anything is written.
            if (matchingObservationCount != 1)
                throw new MediaEvidenceBindingException("The stored-digest observation changed before media evidence could be committed. The validation was not promoted as current evidence.");
        }

        // The file row is upserted only after every check has passed, within the same transaction
        // as the evidence.
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        // The id is created once so that each stream row below can point to this validation.
        var validationId = Guid.CreateVersion7();
        await using var validation = connection.CreateCommand();
        validation.Transaction = transaction;
        validation.CommandText = """
            INSERT INTO media_validations(
                id, file_id, validator, level, state, started_at_utc, duration_ms, format, diagnostic,
                validator_version, policy_id, policy_version, read_arrangement,
                source_digest_observation_id, source_digest_algorithm, source_digest,
                source_size, source_last_write_time_utc, requested_stream_count, completed_stream_count)
            VALUES (
                $id, $fileId, $validator, $level, $state, $startedAtUtc, $durationMs, $format, $diagnostic,
                $validatorVersion, $policyId, $policyVersion, $readArrangement,
                $sourceDigestObservationId, $sourceDigestAlgorithm, $sourceDigest,
                $sourceSize, $sourceLastWriteTimeUtc, $requestedStreamCount, $completedStreamCount);
            """;
        validation.Parameters.AddWithValue("$id", validationId.ToString("D"));
        validation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
        validation.Parameters.AddWithValue("$validator", result.Validator);
        validation.Parameters.AddWithValue("$level", (int)result.Level);
        validation.Parameters.AddWithValue("$state", (int)result.State);
        validation.Parameters.AddWithValue("$startedAtUtc", Format(result.StartedAtUtc));
        // Duration is truncated to whole milliseconds, so 1.9 ms is stored as 1.
        validation.Parameters.AddWithValue("$durationMs", (long)result.Duration.TotalMilliseconds);
        validation.Parameters.AddWithValue("$format", (object?)result.Format ?? DBNull.Value);
        validation.Parameters.AddWithValue("$diagnostic", (object?)result.Diagnostic ?? DBNull.Value);
        validation.Parameters.AddWithValue("$validatorVersion", (object?)result.ValidatorVersion ?? DBNull.Value);
        validation.Parameters.AddWithValue("$policyId", result.PolicyId);
        validation.Parameters.AddWithValue("$policyVersion", result.PolicyVersion);
        validation.Parameters.AddWithValue("$readArrangement", (int)result.ReadArrangement);
        // All source columns are NULL when the result had no source. Size and modified time come
        // from the file observation, which the check above made equal to the digest observation's.
        validation.Parameters.AddWithValue("$sourceDigestObservationId", (object?)source?.ObservationId.ToString("D") ?? DBNull.Value);
        validation.Parameters.AddWithValue("$sourceDigestAlgorithm", source is null ? DBNull.Value : (object)(int)source.Algorithm);
        validation.Parameters.AddWithValue("$sourceDigest", (object?)source?.Digest ?? DBNull.Value);
        validation.Parameters.AddWithValue("$sourceSize", (object?)sourceFile?.FileSize ?? DBNull.Value);
        validation.Parameters.AddWithValue("$sourceLastWriteTimeUtc", (object?)(sourceFile is null ? null : Format(sourceFile.LastWriteTimeUtc)) ?? DBNull.Value);
        validation.Parameters.AddWithValue("$requestedStreamCount", result.RequestedStreamCount);
        validation.Parameters.AddWithValue("$completedStreamCount", result.CompletedStreamCount);
        await validation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // A null stream list is treated as empty.
        foreach (var stream in result.Streams ?? [])
        {
            // A negative index throws mid-loop. Because the commit is never reached, the
            // validation row and any stream rows already inserted are discarded.
            if (stream.StreamIndex < 0) throw new InvalidOperationException("A media stream index cannot be negative.");
            await using var item = connection.CreateCommand();
            item.Transaction = transaction;
            item.CommandText = """
                INSERT INTO media_validation_streams(
                    validation_id, stream_index, stream_kind, codec, requested, reached_end_of_stream,
                    sample_rate, channels, channel_layout, sample_format, width, height)
                VALUES (
                    $validationId, $streamIndex, $streamKind, $codec, $requested, $reachedEndOfStream,
                    $sampleRate, $channels, $channelLayout, $sampleFormat, $width, $height);
                """;
            item.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
            item.Parameters.AddWithValue("$streamIndex", stream.StreamIndex);
            item.Parameters.AddWithValue("$streamKind", (int)stream.Kind);
            item.Parameters.AddWithValue("$codec", (object?)stream.Codec ?? DBNull.Value);
            item.Parameters.AddWithValue("$requested", stream.Requested);
            item.Parameters.AddWithValue("$reachedEndOfStream", stream.ReachedEndOfStream);
            item.Parameters.AddWithValue("$sampleRate", (object?)stream.SampleRate ?? DBNull.Value);
            item.Parameters.AddWithValue("$channels", (object?)stream.Channels ?? DBNull.Value);
            item.Parameters.AddWithValue("$channelLayout", (object?)stream.ChannelLayout ?? DBNull.Value);
            item.Parameters.AddWithValue("$sampleFormat", (object?)stream.SampleFormat ?? DBNull.Value);
            item.Parameters.AddWithValue("$width", (object?)stream.Width ?? DBNull.Value);
            item.Parameters.AddWithValue("$height", (object?)stream.Height ?? DBNull.Value);
            await item.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every saved validation for a file, newest first. Ties on start time are broken by
    /// id, in descending order.
    /// </summary>
    public async Task<IReadOnlyList<MediaValidationEvidence>> GetMediaValidationHistoryAsync(Guid fileId, CancellationToken cancellationToken)
    {
        // An empty GUID is rejected before any query runs.
        if (fileId == Guid.Empty) throw new ArgumentException("A file identifier is required.", nameof(fileId));
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<MediaValidationRow>();
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, validator, level, state, started_at_utc, duration_ms, format, diagnostic,
                   validator_version, policy_id, policy_version, read_arrangement,
                   source_digest_observation_id, source_digest_algorithm, source_digest,
                   source_size, source_last_write_time_utc
            FROM media_validations
            WHERE file_id = $fileId
            ORDER BY started_at_utc DESC, id DESC;
            """;
        command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Rows are collected in memory first, so that the stream queries below can run on the same
        // connection.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(new MediaValidationRow(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                (MediaValidationLevel)reader.GetInt32(2),
                (MediaState)reader.GetInt32(3),
                Parse(reader.GetString(4)),
                TimeSpan.FromMilliseconds(reader.GetInt64(5)),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetString(9),
                reader.GetInt32(10),
                (MediaReadArrangement)reader.GetInt32(11),
                reader.IsDBNull(12) ? null : new MediaSourceDigestBinding(Guid.Parse(reader.GetString(12)), (FileDigestAlgorithm)reader.GetInt32(13), reader.GetString(14), reader.GetInt64(15), Parse(reader.GetString(16))).Normalize(),
                reader.IsDBNull(15) || reader.IsDBNull(16) ? null : new MediaSourceFileObservation(reader.GetInt64(15), Parse(reader.GetString(16))).Normalize()));
        // Closes the first reader before the per-validation stream queries run.
        await reader.DisposeAsync().ConfigureAwait(false);

        var evidence = new List<MediaValidationEvidence>();
        // Runs one stream query per validation. Ten validations cost eleven queries in total.
        foreach (var row in rows)
        {
            var streams = await ReadMediaStreamsAsync(connection, row.Id, cancellationToken).ConfigureAwait(false);
            // Rebuilds the result in the shape that SaveMediaValidationAsync accepts, with streams
            // in index order.
            var result = new MediaValidationResult(row.State, row.Level, row.Validator, row.StartedAtUtc,
                row.Duration, row.Format, row.Diagnostic, row.ValidatorVersion, row.PolicyId, row.PolicyVersion,
                row.ReadArrangement, row.SourceDigest, streams, row.SourceFile);
            evidence.Add(new MediaValidationEvidence(row.Id, fileId, result));
        }
        return evidence;
    }

    /// <summary>
    /// Reads one validation's stream rows in ascending index order. Nullable columns map to null,
    /// and the command runs without a transaction.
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
        command.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
        var streams = new List<MediaStreamValidation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            streams.Add(new MediaStreamValidation(
                reader.GetInt32(0),
                (MediaStreamKind)reader.GetInt32(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetBoolean(3),
                reader.GetBoolean(4),
                reader.IsDBNull(5) ? null : reader.GetInt32(5),
                reader.IsDBNull(6) ? null : reader.GetInt32(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetInt32(9),
                reader.IsDBNull(10) ? null : reader.GetInt32(10)));
        return streams;
    }

    /// <summary>
    /// Recomputes every file's duplicate state from scratch, in three ordered passes inside one
    /// transaction under the writer handle.
    /// </summary>
    public async Task RefreshDuplicateStatesAsync(CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Pass one resets every row to Unique. Without it, a file that stopped being duplicated
        // would keep its old state.
        command.CommandText = """
            UPDATE files SET duplicate_state = $unique;
            UPDATE files SET duplicate_state = $unauthorized
            WHERE current_sha256 IS NOT NULL
              AND presence_state = $present
              AND checksum_state IN ($baselineCreated, $match, $mismatch)
              AND current_sha256 IN (
                  SELECT current_sha256 FROM files
                  WHERE current_sha256 IS NOT NULL
                    AND presence_state = $present
                    AND checksum_state IN ($baselineCreated, $match, $mismatch)
                  GROUP BY current_sha256 HAVING COUNT(*) > 1
              );
            UPDATE files SET duplicate_state = $authorized
            WHERE current_sha256 IS NOT NULL
              AND presence_state = $present
              AND checksum_state IN ($baselineCreated, $match, $mismatch)
              AND current_sha256 IN (
                  SELECT current_sha256 FROM files
                  WHERE current_sha256 IS NOT NULL
                    AND presence_state = $present
                    AND checksum_state IN ($baselineCreated, $match, $mismatch)
                  GROUP BY current_sha256 HAVING COUNT(*) > 1
              )
              AND EXISTS (
                  SELECT 1 FROM duplicate_authorizations authorization
                  WHERE authorization.file_id = files.id
                    AND authorization.digest_algorithm = 0
                    AND authorization.sha256 = files.current_sha256
              );
            """;
        // These parameters are shared by all three statements in the command text.
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.Duplicate);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.AuthorizedDuplicate);
        command.Parameters.AddWithValue("$present", (int)FileSystemPresenceState.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)FileChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)FileChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)FileChecksumState.Mismatch);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Readers see the new states only after this commit, with no half-refreshed view in
        // between.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

}
