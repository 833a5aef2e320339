/*
 * Stores media validation results in the SQLite catalog and reads them back as evidence. Saving
 * first checks that the result is tied to the file's current size and write time and, when it
 * carries a digest, to a current stored digest observation. It then upserts the file and inserts
 * one validation row plus one row per stream, all in one transaction taken after acquiring the
 * writer from _database. Reading returns either one file's full history or the latest validation
 * per file, loads the stream rows by validation id in chunks, and joins them in memory into
 * MediaValidationEvidence records.
 */
using System.Globalization;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore
{
    /// <summary>
    /// Every check runs before anything is written, so any throw leaves the catalog unchanged. The
    /// uncommitted transaction is disposed on the way out, which rolls back any rows already
    /// inserted.
    /// </summary>
    public async Task SaveMediaValidationAsync(
        FileIntegrityRecord file,
        MediaValidationResult result,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(result);
        // Validator and policy id are stored in NOT-nullable positions, so blank values are
        // rejected up front rather than left to the insert.
        ArgumentException.ThrowIfNullOrWhiteSpace(result.Validator);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.PolicyId);
        // Policy versions start at 1, so zero or a negative version is refused.
        if (result.PolicyVersion < 1) throw new ArgumentOutOfRangeException(nameof(result), LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_SaveMediaValidationAsync_AMediaValidationPolicy_Text, false));

        // The writer is acquired before the connection opens, and the using declarations release
        // them in reverse order: transaction, then connection, then writer last. This keeps the
        // write serialised until the transaction is fully disposed.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        var source = result.SourceDigest?.Normalize();
        // If the result has no explicit file observation, one is derived from the digest binding's
        // size and write time. For example, a digest taken at 4096 bytes yields a 4096-byte
        // observation. If there is neither, sourceFile stays null.
        var sourceFile = result.SourceFile?.Normalize() ?? (source is null ? null : new MediaSourceFileObservation(source.FileSize, source.LastWriteTimeUtc));
        // Valid, Incomplete and Invalid results must be tied to a file observation. Other states
        // may be saved without one.
        if (result.State is MediaState.Valid or MediaState.Incomplete or MediaState.Invalid
            && sourceFile is null)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_SaveMediaValidationAsync_CurrentValidWarningOr_Text, false));
        // The observation must equal the record being saved. A result observed at 100 bytes
        // against a record of 120 bytes, or with any differing write time, throws.
        if (sourceFile is not null && (sourceFile.FileSize != file.Size || sourceFile.LastWriteTimeUtc != file.LastWriteTimeUtc))
            throw new MediaEvidenceBindingException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_SaveMediaValidationAsync_TheFileSSize_Text, false));
        // A digest is only accepted if it matches a stored observation that is current. Both that
        // observation and the existing files row must also carry the same size and write time.
        // This query reads the files row before the upsert below, so the row must already hold
        // those values.
        if (source is not null)
        {
            await using var sourceCheck = connection.CreateCommand();
            sourceCheck.Transaction = transaction;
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
            // sourceFile cannot be null here, because a non-null source always produces a
            // sourceFile at the earlier fallback.
            sourceCheck.Parameters.AddWithValue("$fileSize", sourceFile!.FileSize);
            // Format is used on both sides, so the stored text and this parameter compare as equal
            // strings.
            sourceCheck.Parameters.AddWithValue("$lastWriteTimeUtc", Format(sourceFile.LastWriteTimeUtc));
            var currentSource = Convert.ToInt64(await sourceCheck.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
            // Anything other than exactly one match means the digest is missing, stale, not
            // current, or tied to another file or size.
            if (currentSource != 1) throw new MediaEvidenceBindingException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_SaveMediaValidationAsync_TheStoredDigestObservation_Text, false));
        }
        // The upsert runs inside the same transaction, so a later failure also undoes the file
        // update.
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        // A version 7 GUID is time-ordered, and the stream rows below reuse it as their foreign
        // key.
        var validationId = Guid.CreateVersion7();
        await using (var validation = connection.CreateCommand())
        {
            validation.Transaction = transaction;
            validation.CommandText = """
                INSERT INTO media_validations(
                    id, file_id, validator, level, state, started_at_utc, duration_ms, format, diagnostic,
                    validator_version, policy_id, policy_version, read_arrangement,
                    source_digest_observation_id, source_digest_algorithm, source_digest,
                    source_size, source_last_write_time_utc, requested_stream_count, completed_stream_count, job_id)
                VALUES (
                    $id, $fileId, $validator, $level, $state, $startedAtUtc, $durationMs, $format, $diagnostic,
                    $validatorVersion, $policyId, $policyVersion, $readArrangement,
                    $sourceDigestObservationId, $sourceDigestAlgorithm, $sourceDigest,
                    $sourceSize, $sourceLastWriteTimeUtc, $requestedStreamCount, $completedStreamCount, NULL);
                """;
            validation.Parameters.AddWithValue("$id", validationId.ToString("D"));
            validation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            validation.Parameters.AddWithValue("$validator", result.Validator);
            validation.Parameters.AddWithValue("$level", (int)result.Level);
            validation.Parameters.AddWithValue("$state", (int)result.State);
            validation.Parameters.AddWithValue("$startedAtUtc", Format(result.StartedAtUtc));
            // The cast truncates, so a 1.9 ms duration is stored as 1.
            validation.Parameters.AddWithValue("$durationMs", (long)result.Duration.TotalMilliseconds);
            validation.Parameters.AddWithValue("$format", result.Format ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$diagnostic", result.Diagnostic ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$validatorVersion", result.ValidatorVersion ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$policyId", result.PolicyId);
            validation.Parameters.AddWithValue("$policyVersion", result.PolicyVersion);
            validation.Parameters.AddWithValue("$readArrangement", (int)result.ReadArrangement);
            // The digest columns are null when there is no digest. Size and write time can still
            // be filled from an explicit file observation.
            validation.Parameters.AddWithValue("$sourceDigestObservationId", source?.ObservationId.ToString("D") ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$sourceDigestAlgorithm", source is null ? DBNull.Value : (int)source.Algorithm);
            validation.Parameters.AddWithValue("$sourceDigest", (object?)source?.Digest ?? DBNull.Value);
            validation.Parameters.AddWithValue("$sourceSize", sourceFile is null ? DBNull.Value : sourceFile.FileSize);
            validation.Parameters.AddWithValue("$sourceLastWriteTimeUtc", sourceFile is null ? DBNull.Value : Format(sourceFile.LastWriteTimeUtc));
            validation.Parameters.AddWithValue("$requestedStreamCount", result.RequestedStreamCount);
            validation.Parameters.AddWithValue("$completedStreamCount", result.CompletedStreamCount);
            // job_id is always written as NULL by this method, so the jobs join on read finds
            // nothing for these rows.
            await validation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // A null stream list is treated as empty, which leaves a validation row with no stream
        // rows.
        foreach (var stream in result.Streams ?? [])
        {
            // A negative index throws partway through the loop. Because commit is never reached,
            // the validation row and earlier streams roll back.
            if (stream.StreamIndex < 0) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_SaveMediaValidationAsync_AMediaStreamIndex_Text, false));
            await using var insertStream = connection.CreateCommand();
            insertStream.Transaction = transaction;
            insertStream.CommandText = """
                INSERT INTO media_validation_streams(
                    validation_id, stream_index, stream_kind, codec, requested, reached_end_of_stream,
                    sample_rate, channels, channel_layout, sample_format, width, height)
                VALUES (
                    $validationId, $streamIndex, $streamKind, $codec, $requested, $reachedEndOfStream,
                    $sampleRate, $channels, $channelLayout, $sampleFormat, $width, $height);
                """;
            insertStream.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
            insertStream.Parameters.AddWithValue("$streamIndex", stream.StreamIndex);
            insertStream.Parameters.AddWithValue("$streamKind", (int)stream.Kind);
            insertStream.Parameters.AddWithValue("$codec", stream.Codec ?? (object)DBNull.Value);
            insertStream.Parameters.AddWithValue("$requested", stream.Requested);
            insertStream.Parameters.AddWithValue("$reachedEndOfStream", stream.ReachedEndOfStream);
            insertStream.Parameters.AddWithValue("$sampleRate", stream.SampleRate ?? (object)DBNull.Value);
            insertStream.Parameters.AddWithValue("$channels", stream.Channels ?? (object)DBNull.Value);
            insertStream.Parameters.AddWithValue("$channelLayout", stream.ChannelLayout ?? (object)DBNull.Value);
            insertStream.Parameters.AddWithValue("$sampleFormat", stream.SampleFormat ?? (object)DBNull.Value);
            insertStream.Parameters.AddWithValue("$width", stream.Width ?? (object)DBNull.Value);
            insertStream.Parameters.AddWithValue("$height", stream.Height ?? (object)DBNull.Value);
            await insertStream.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // Nothing is visible to other connections until this commit.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every validation for one file, newest start time first, and rejects the empty GUID.
    /// </summary>
    public async Task<IReadOnlyList<MediaValidationEvidence>> GetMediaValidationHistoryAsync(Guid fileId, CancellationToken cancellationToken)
    {
        if (fileId == Guid.Empty) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_SqliteCatalogStore_GetMediaValidationHistoryAsync_AFileIdentifierIs_Text, false), nameof(fileId));
        return await ReadMediaEvidenceAsync([fileId], latestOnly: false, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns at most one validation per requested file: the one with the highest rowid, which
    /// means the last inserted rather than the latest start time. Files with no validations are
    /// left out.
    /// </summary>
    internal Task<IReadOnlyList<MediaValidationEvidence>> GetLatestMediaValidationsAsync(IReadOnlyList<Guid> fileIds, CancellationToken cancellationToken)
    {
        return ReadMediaEvidenceAsync(fileIds, latestOnly: true, cancellationToken);
    }

    private async Task<IReadOnlyList<MediaValidationEvidence>> ReadMediaEvidenceAsync(
        IReadOnlyList<Guid> fileIds,
        bool latestOnly,
        CancellationToken cancellationToken)
    {
        // An empty id list returns an empty result without opening a connection.
        if (fileIds.Count == 0) return [];
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<(Guid FileId, long RowId, Guid? InheritedFromId, MediaValidationRow Row)>();
        await using (var command = connection.CreateCommand())
        {
            // One named parameter is bound per id ($file0, $file1, and so on), and their names are
            // spliced into the IN list. Only the names are interpolated into the SQL; the values
            // are bound.
            var parameters = fileIds.Select((id, index) => "$file" + index).ToArray();
            for (var i = 0; i < parameters.Length; i++) command.Parameters.AddWithValue(parameters[i], fileIds[i].ToString("D"));
            // For rows with read_arrangement 2, the last column takes the newest matching
            // checkpoint audit event for the same file and job. It yields the first non-null of
            // three JSON paths; other arrangements get NULL. In latest mode, the inner join keeps
            // only files that have a validation.
            command.CommandText = $"""
                SELECT v.id, v.validator, v.level, v.state, v.started_at_utc, v.duration_ms, v.format, v.diagnostic,
                       v.validator_version, v.policy_id, v.policy_version, v.read_arrangement,
                       v.source_digest_observation_id, v.source_digest_algorithm, v.source_digest,
                       v.source_size, v.source_last_write_time_utc,
                       j.log_file_path, v.file_id, v.rowid,
                       CASE WHEN v.read_arrangement=2 THEN (
                           SELECT COALESCE(json_extract(e.payload_json,'$.InheritedMediaOriginId'),json_extract(e.payload_json,'$.SyncChange.SourceState.Media.InheritedFromValidationId'),
                               json_extract(e.payload_json,'$.SyncChange.SourceState.Media.Id'))
                           FROM audit_events e WHERE e.file_id=v.file_id AND e.event_type IN ('archive.clone.file_checkpoint','archive.sync.evidence_checkpoint','archive.sync.rename_checkpoint')
                               AND json_extract(e.payload_json,'$.JobId')=v.job_id ORDER BY e.id DESC LIMIT 1) END
                FROM {(latestOnly
                    ? "files f JOIN media_validations v ON v.id=(SELECT latest.id FROM media_validations latest WHERE latest.file_id=f.id ORDER BY latest.rowid DESC LIMIT 1)"
                    : "media_validations v")}
                LEFT JOIN jobs AS j ON j.id = v.job_id
                WHERE {(latestOnly ? "f.id" : "v.file_id")} IN ({string.Join(",", parameters)})
                ORDER BY v.started_at_utc DESC, v.id DESC;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Columns 18 to 20 carry the file id, rowid and inherited origin id outside the
                // row record. A digest binding is built only when column 12 is non-null. The file
                // observation is built whenever size and write time are present, even without a
                // digest.
                rows.Add((Guid.Parse(reader.GetString(18)), reader.GetInt64(19), reader.IsDBNull(20) ? null : Guid.Parse(reader.GetString(20)), new MediaValidationRow(
                Guid.Parse(reader.GetString(0)), reader.GetString(1), (MediaValidationLevel)reader.GetInt32(2), (MediaState)reader.GetInt32(3),
                Parse(reader.GetString(4)), TimeSpan.FromMilliseconds(reader.GetInt64(5)), reader.IsDBNull(6) ? null : reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.GetString(9), reader.GetInt32(10), (MediaReadArrangement)reader.GetInt32(11),
                reader.IsDBNull(12) ? null : new MediaSourceDigestBinding(Guid.Parse(reader.GetString(12)), (FileDigestAlgorithm)reader.GetInt32(13), reader.GetString(14), reader.GetInt64(15), Parse(reader.GetString(16))).Normalize(),
                reader.IsDBNull(15) || reader.IsDBNull(16) ? null : new MediaSourceFileObservation(reader.GetInt64(15), Parse(reader.GetString(16))).Normalize(),
                reader.IsDBNull(17) ? null : reader.GetString(17)))); }
        }
        // Streams are fetched only after the first reader and command are disposed, using the same
        // connection.
        var streams = await ReadMediaStreamsAsync(connection, rows.Select(item => item.Row.Id).ToArray(), cancellationToken).ConfigureAwait(false);
        var evidence = new List<MediaValidationEvidence>();
        foreach (var (validationFileId, rowId, inheritedFromId, row) in rows)
        {
            // An ILookup yields an empty sequence for a missing key, so a validation without
            // stream rows gets an empty array rather than an exception.
            var rowStreams = streams[row.Id].ToArray();
            var result = new MediaValidationResult(row.State, row.Level, row.Validator,
                row.StartedAtUtc, row.Duration, row.Format, row.Diagnostic, row.ValidatorVersion,
                row.PolicyId, row.PolicyVersion, row.ReadArrangement, row.SourceDigest, rowStreams, row.SourceFile, row.JobLogFilePath);
            // The rowid and inherited origin id are passed through unchanged, so callers can order
            // by insertion and follow inheritance.
            evidence.Add(new MediaValidationEvidence(row.Id, validationFileId, result, rowId, inheritedFromId));
        }
        return evidence;
    }

    private static async Task<ILookup<Guid, MediaStreamValidation>> ReadMediaStreamsAsync(
        SqliteConnection connection,
        IReadOnlyList<Guid> validationIds,
        CancellationToken cancellationToken)
    {
        var streams = new List<(Guid ValidationId, MediaStreamValidation Stream)>();
        // The ids are split into chunks of at most 500, which bounds the number of bound
        // parameters in each statement.
        foreach (var chunk in validationIds.Chunk(500))
        await using (var command = connection.CreateCommand())
        {
            // Parameter names restart at $validation0 for each chunk, because every chunk gets a
            // fresh command.
            var parameters = chunk.Select((id, index) => "$validation" + index).ToArray();
            for (var i = 0; i < parameters.Length; i++) command.Parameters.AddWithValue(parameters[i], chunk[i].ToString("D"));
            // Rows are ordered by stream_index within a chunk. ToLookup keeps insertion order per
            // key, and all of a validation's streams fall in the same chunk, so each validation's
            // streams come out in index order.
            command.CommandText = $"""
                SELECT stream_index, stream_kind, codec, requested, reached_end_of_stream,
                       sample_rate, channels, channel_layout, sample_format, width, height, validation_id
                FROM media_validation_streams
                WHERE validation_id IN ({string.Join(",", parameters)})
                ORDER BY stream_index;
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                streams.Add((Guid.Parse(reader.GetString(11)), new MediaStreamValidation(
                    reader.GetInt32(0), (MediaStreamKind)reader.GetInt32(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetBoolean(3),
                    reader.GetBoolean(4), reader.IsDBNull(5) ? null : reader.GetInt32(5),
                    reader.IsDBNull(6) ? null : reader.GetInt32(6), reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetInt32(9),
                    reader.IsDBNull(10) ? null : reader.GetInt32(10))));
        }
        // Streams are grouped by validation id so the caller can look up each row's streams
        // directly.
        return streams.ToLookup(item => item.ValidationId, item => item.Stream);
    }
}
