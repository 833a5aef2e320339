using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Stores one media test result and its streams in a single transaction. The result is tied to
    /// the exact file size, write time and, when given, the current digest observation it was
    /// tested against.
    /// </summary>
    public async Task SaveMediaValidationAsync(FileIntegrityRecord file, MediaValidationResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.Validator);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.PolicyId);
        if (result.PolicyVersion < 1) throw new ArgumentOutOfRangeException(nameof(result), "A media validation policy version must be positive.");
        // The writer lease is taken before the connection and transaction. The binding check, the
        // file upsert and the inserts then all see one consistent state, with no other writer in
        // between. Disposal runs in reverse order, so the transaction ends before the lease is
        // released.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var source = result.SourceDigest?.Normalize();
        // An explicit file observation wins. Otherwise the size and write time are taken from the
        // digest binding, so a digest-backed result always carries an observation even if the
        // caller gave none.
        var sourceFile = result.SourceFile?.Normalize() ?? (source is null ? null : new MediaSourceFileObservation(source.FileSize, source.LastWriteTimeUtc));
        // The pattern binds tighter than &&, so this reads as "state is Valid, Warning or Invalid,
        // and no file observation is known". Other states may be saved without one. A current
        // verdict without an observation could not be tied to the file version it judged.
        if (result.State is MediaState.Valid or MediaState.Warning or MediaState.Invalid && sourceFile is null)
            throw new InvalidOperationException("Current valid, warning, or invalid media evidence must identify the file observation that was tested.");
        // Both values are compared with the record about to be upserted. If the file changed
        // between the test and this save, the result is refused rather than stored against a newer
        // version. Exactly one of size or write time differing is enough to reject.
        if (sourceFile is not null && (sourceFile.FileSize != file.Size || sourceFile.LastWriteTimeUtc != file.LastWriteTimeUtc))
            throw new MediaEvidenceBindingException("The file's size or modified date changed before the media-test result could be saved. The result was kept out of the current evidence.");
        if (source is not null)
        {
            await using var sourceCheck = connection.CreateCommand();
            sourceCheck.Transaction = transaction;
            sourceCheck.CommandText = @"SELECT COUNT(*)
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
  AND file.last_write_time_utc = $lastWriteTimeUtc;";
            sourceCheck.Parameters.AddWithValue("$observationId", source.ObservationId.ToString("D"));
            sourceCheck.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            sourceCheck.Parameters.AddWithValue("$algorithm", (int)source.Algorithm);
            sourceCheck.Parameters.AddWithValue("$digest", source.Digest);
            sourceCheck.Parameters.AddWithValue("$fileSize", source.FileSize);
            sourceCheck.Parameters.AddWithValue("$lastWriteTimeUtc", Format(source.LastWriteTimeUtc));
            // The query matches on the observation id, so it can only count 0 or 1. Anything other
            // than 1 means the observation was replaced or stopped being current. It also catches
            // a files row whose size or time no longer match. The check runs inside the write
            // transaction, so nothing can change it before commit.
            if (Convert.ToInt64(await sourceCheck.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), System.Globalization.CultureInfo.InvariantCulture) != 1L)
                throw new MediaEvidenceBindingException("The stored-digest observation changed before media evidence could be committed. The validation was not promoted as current evidence.");
        }
        // The upsert comes after every binding check, so a rejected result leaves the files row
        // untouched. It must also come before the validation insert, because that insert needs the
        // file row to exist.
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        var validationId = Guid.CreateVersion7();
        await using (var validation = connection.CreateCommand())
        {
            validation.Transaction = transaction;
            validation.CommandText = @"INSERT INTO media_validations(
    id, file_id, validator, level, state, started_at_utc, duration_ms, format, diagnostic,
    validator_version, policy_id, policy_version, read_arrangement,
    source_digest_observation_id, source_digest_algorithm, source_digest,
    source_size, source_last_write_time_utc, requested_stream_count, completed_stream_count)
VALUES (
    $id, $fileId, $validator, $level, $state, $startedAtUtc, $durationMs, $format, $diagnostic,
    $validatorVersion, $policyId, $policyVersion, $readArrangement,
    $sourceDigestObservationId, $sourceDigestAlgorithm, $sourceDigest,
    $sourceSize, $sourceLastWriteTimeUtc, $requestedStreamCount, $completedStreamCount);";
            validation.Parameters.AddWithValue("$id", validationId.ToString("D"));
            validation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            validation.Parameters.AddWithValue("$validator", result.Validator);
            validation.Parameters.AddWithValue("$level", (int)result.Level);
            validation.Parameters.AddWithValue("$state", (int)result.State);
            validation.Parameters.AddWithValue("$startedAtUtc", Format(result.StartedAtUtc));
            // The cast truncates toward zero, so 1.9 ms is stored as 1. Reading back gives whole
            // milliseconds only.
            validation.Parameters.AddWithValue("$durationMs", (long)result.Duration.TotalMilliseconds);
            validation.Parameters.AddWithValue("$format", result.Format ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$diagnostic", result.Diagnostic ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$validatorVersion", result.ValidatorVersion ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$policyId", result.PolicyId);
            validation.Parameters.AddWithValue("$policyVersion", result.PolicyVersion);
            validation.Parameters.AddWithValue("$readArrangement", (int)result.ReadArrangement);
            validation.Parameters.AddWithValue("$sourceDigestObservationId", source?.ObservationId.ToString("D") ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$sourceDigestAlgorithm", source is null ? DBNull.Value : (int)source.Algorithm);
            validation.Parameters.AddWithValue("$sourceDigest", source?.Digest ?? (object)DBNull.Value);
            // These columns are filled even when no digest is bound. A result backed only by an
            // observation still records which file version it tested.
            validation.Parameters.AddWithValue("$sourceSize", sourceFile is null ? DBNull.Value : sourceFile.FileSize);
            validation.Parameters.AddWithValue("$sourceLastWriteTimeUtc", sourceFile is null ? DBNull.Value : Format(sourceFile.LastWriteTimeUtc));
            validation.Parameters.AddWithValue("$requestedStreamCount", result.RequestedStreamCount);
            validation.Parameters.AddWithValue("$completedStreamCount", result.CompletedStreamCount);
            await validation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // A null stream list is treated as empty, so the validation row is saved with no stream
        // rows.
        foreach (var stream in result.Streams ?? [])
        {
            // The throw happens inside the open transaction. Disposing it without a commit
            // discards the validation row and any streams already inserted.
            if (stream.StreamIndex < 0) throw new InvalidOperationException("A media stream index cannot be negative.");
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = @"INSERT INTO media_validation_streams(
    validation_id, stream_index, stream_kind, codec, requested, reached_end_of_stream,
    sample_rate, channels, channel_layout, sample_format, width, height)
VALUES (
    $validationId, $streamIndex, $streamKind, $codec, $requested, $reachedEndOfStream,
    $sampleRate, $channels, $channelLayout, $sampleFormat, $width, $height);";
            insert.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
            insert.Parameters.AddWithValue("$streamIndex", stream.StreamIndex);
            insert.Parameters.AddWithValue("$streamKind", (int)stream.Kind);
            insert.Parameters.AddWithValue("$codec", stream.Codec ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$requested", stream.Requested);
            insert.Parameters.AddWithValue("$reachedEndOfStream", stream.ReachedEndOfStream);
            insert.Parameters.AddWithValue("$sampleRate", stream.SampleRate ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$channels", stream.Channels ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$channelLayout", stream.ChannelLayout ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$sampleFormat", stream.SampleFormat ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$width", stream.Width ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$height", stream.Height ?? (object)DBNull.Value);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an empty list for a file with no stored validations. The file itself is not checked
    /// for existence.
    /// </summary>
    public async Task<IReadOnlyList<MediaValidationEvidence>> GetMediaValidationHistoryAsync(Guid fileId, CancellationToken cancellationToken)
    {
        if (fileId == Guid.Empty) throw new ArgumentException("A file identifier is required.", nameof(fileId));
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<MediaValidationRow>();
        {
            await using var command = connection.CreateCommand();
            command.CommandText = @"SELECT id, validator, level, state, started_at_utc, duration_ms, format, diagnostic,
       validator_version, policy_id, policy_version, read_arrangement,
       source_digest_observation_id, source_digest_algorithm, source_digest,
       source_size, source_last_write_time_utc
FROM media_validations
WHERE file_id = $fileId
ORDER BY started_at_utc DESC, id DESC;";
            command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add(new MediaValidationRow(Guid.Parse(reader.GetString(0)), reader.GetString(1), (MediaValidationLevel)reader.GetInt32(2), (MediaState)reader.GetInt32(3), Parse(reader.GetString(4)), TimeSpan.FromMilliseconds(reader.GetInt64(5)), reader.IsDBNull(6) ? null : reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.GetString(9), reader.GetInt32(10), (MediaReadArrangement)reader.GetInt32(11), reader.IsDBNull(12) ? null : new MediaSourceDigestBinding(Guid.Parse(reader.GetString(12)), (FileDigestAlgorithm)reader.GetInt32(13), reader.GetString(14), reader.GetInt64(15), Parse(reader.GetString(16))).Normalize(), reader.IsDBNull(15) || reader.IsDBNull(16) ? null : new MediaSourceFileObservation(reader.GetInt64(15), Parse(reader.GetString(16))).Normalize()));
        }
        var evidence = new List<MediaValidationEvidence>();
        foreach (var row in rows)
        {
            // This runs one query per validation. The cost grows with the length of the history.
            var streams = await ReadMediaStreamsAsync(connection, row.Id, cancellationToken).ConfigureAwait(false);
            var result = new MediaValidationResult(row.State, row.Level, row.Validator, row.StartedAtUtc, row.Duration, row.Format, row.Diagnostic, row.ValidatorVersion, row.PolicyId, row.PolicyVersion, row.ReadArrangement, row.SourceDigest, streams, row.SourceFile);
            evidence.Add(new MediaValidationEvidence(row.Id, fileId, result));
        }
        return evidence;
    }

    private static async Task<IReadOnlyList<MediaStreamValidation>> ReadMediaStreamsAsync(
        SqliteConnection connection, Guid validationId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = @"SELECT stream_index, stream_kind, codec, requested, reached_end_of_stream,
       sample_rate, channels, channel_layout, sample_format, width, height
FROM media_validation_streams
WHERE validation_id = $validationId
ORDER BY stream_index;";
        command.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
        var streams = new List<MediaStreamValidation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            streams.Add(new MediaStreamValidation(reader.GetInt32(0), (MediaStreamKind)reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetBoolean(3), reader.GetBoolean(4), reader.IsDBNull(5) ? null : reader.GetInt32(5), reader.IsDBNull(6) ? null : reader.GetInt32(6), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetInt32(9), reader.IsDBNull(10) ? null : reader.GetInt32(10)));
        return streams;
    }

    /// <summary>
    /// Each file's state is recalculated from the current rows, so the result is the same no matter
    /// how many times this runs. Only present files with the SHA-256 algorithm and a baseline,
    /// match or mismatch checksum can count as duplicates.
    /// </summary>
    public async Task RefreshDuplicateStatesAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // These statements run in order as one batch. First everything is reset to Unique. Then
        // Unauthorized is set on every qualifying digest shared by two or more files. Finally
        // Authorized is set on those members that hold an authorization for their current digest.
        // Reordering them would let an earlier state overwrite a later one.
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
        command.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
        command.Parameters.AddWithValue("$unauthorized", (int)DuplicateState.UnauthorizedDuplicate);
        command.Parameters.AddWithValue("$authorized", (int)DuplicateState.AuthorizedDuplicate);
        command.Parameters.AddWithValue("$present", (int)FilePresence.Present);
        command.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        command.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        command.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        command.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The writer lease is held for the whole read-then-write sequence. This keeps group membership
    /// from changing between the select and the inserts.
    /// </summary>
    public async Task AuthorizeDuplicateGroupAsync(ContentHash sha256, DateTimeOffset authorizedAtUtc, string? note, CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var fileIds = new List<Guid>();
        {
            await using var select = connection.CreateCommand();
            select.Transaction = transaction;
            // Ordering by id gives a stable insertion order for the authorization rows.
            select.CommandText = "SELECT id FROM files\r\nWHERE current_digest_algorithm = $sha256Algorithm\r\n  AND current_digest = $sha256\r\n  AND presence_state = $present\r\n  AND checksum_state IN ($baselineCreated, $match, $mismatch)\r\nORDER BY id;";
            select.Parameters.AddWithValue("$sha256", sha256.Value);
            select.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
            select.Parameters.AddWithValue("$present", (int)FilePresence.Present);
            select.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
            select.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            select.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
            await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) fileIds.Add(Guid.Parse(reader.GetString(0)));
        }
        // The group is re-read inside the transaction. If fewer than two qualifying files now
        // share the digest, nothing is written and the transaction rolls back.
        if (fileIds.Count < 2) throw new InvalidOperationException("The selected checksum no longer identifies a duplicate group.");
        foreach (var fileId in fileIds)
        {
            await using var select = connection.CreateCommand();
            select.Transaction = transaction;
            // Authorizing the same group again keeps one row per algorithm, digest and file. The
            // time and note are refreshed, and the row's first id is kept. The new id is discarded
            // on conflict.
            select.CommandText = @"INSERT INTO duplicate_authorizations(id, digest, file_id, authorized_at_utc, note, digest_algorithm)
VALUES ($id, $sha256, $fileId, $authorizedAtUtc, $note, $sha256Algorithm)
ON CONFLICT(digest_algorithm, digest, file_id) DO UPDATE SET authorized_at_utc = excluded.authorized_at_utc, note = excluded.note;";
            select.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            select.Parameters.AddWithValue("$sha256", sha256.Value);
            select.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
            select.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            select.Parameters.AddWithValue("$authorizedAtUtc", Format(authorizedAtUtc));
            select.Parameters.AddWithValue("$note", note ?? (object)DBNull.Value);
            await select.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // This marks every present file with the digest, whatever its checksum state. It is not
        // limited to the ids gathered above.
        update.CommandText = "UPDATE files SET duplicate_state = $authorized WHERE current_digest_algorithm = $sha256Algorithm AND current_digest = $sha256 AND presence_state = $present;";
        update.Parameters.AddWithValue("$authorized", (int)DuplicateState.AuthorizedDuplicate);
        update.Parameters.AddWithValue("$present", (int)FilePresence.Present);
        update.Parameters.AddWithValue("$sha256", sha256.Value);
        update.Parameters.AddWithValue("$sha256Algorithm", (int)FileDigestAlgorithm.Sha256);
        await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The audit event is written in the same transaction, so the authorizations, the state
        // change and the audit record either all commit or none do. The count is the number of
        // files authorized.
        await InsertAuditEventAsync(connection, transaction, "duplicate.authorized", null, null, new { sha256 = sha256.Value, count = fileIds.Count, note }, authorizedAtUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
