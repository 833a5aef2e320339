/*
 * Writes catalog rows to SQLite using a connection and transaction that the caller supplies: media
 * validation results with one row per stream, job items as upserts, file records as an update that
 * can fall back to an insert, and audit events. Each writing method assigns the caller's
 * transaction to its command and never commits or rolls back itself, so everything one caller
 * writes is kept or discarded together. Values are stored in fixed forms: timestamps go through
 * Format as round-trip UTC text, GUIDs as hyphenated "D" strings, enums as their integer values,
 * and absent optional values as DBNull. AddFileParameters supplies the shared bindings for both
 * the file update and the file insert, so the two statements always write the same column values.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore :
    ICatalogStore,
    ITargetedFileCatalogStore,
    IPagedFileSearchStore,
    IFileFilterFacetStore,
    IArchiveStatisticsSnapshotStore,
    IArchiveDuplicateCatalogStore,
    IAtomicDuplicateAcceptanceStore,
    IArchiveContentCheckpointStore,
    IFileDigestStore,
    IChecksumManifestStore,
    IChecksumManifestProgressStore,
    IFileScopeStore,
    IMediaEvidenceStore,
    IMediaValidationCheckpointStore,
    IMetadataRefreshCatalogStore,
    IFileFinderStore,
    IBulkCatalogDecisionStore,
    IArchiveCloneCheckpointStore,
    IArchiveRemovalCheckpointStore,
    IArchiveRestoreCandidateStore,
    IArchiveSyncEvidenceCheckpointStore
{
    /// <summary>
    /// Hands back a connection that the underlying database object has already opened. The caller
    /// owns it and must dispose it; ConfigureAwait(false) keeps the continuation off any captured
    /// synchronization context.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        => await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Writes one media_validations header row, then one media_validation_streams row per stream,
    /// each linked to the header by the same generated id. A negative stream index throws partway
    /// through, after the header and any earlier stream rows have run. Whether those rows survive
    /// then depends on the caller's transaction.
    /// </summary>
    private static async Task InsertMediaValidationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        MediaValidationResult result,
        Guid originatingJobId,
        CancellationToken cancellationToken)
    {
        // When the result has no explicit source file observation, the size and last-write time
        // are taken from the source digest instead. For example, if SourceFile is null and the
        // digest reports FileSize 1024, source_size is stored as 1024. If both are null, the
        // source columns stay NULL.
        var sourceDigest = result.SourceDigest?.Normalize();
        var sourceFile = result.SourceFile?.Normalize()
            ?? (sourceDigest is null
                ? null
                : new MediaSourceFileObservation(sourceDigest.FileSize, sourceDigest.LastWriteTimeUtc));
        // A version-7 GUID is time-ordered. This one value is bound as the header's id here and
        // again as validation_id on every stream row below, which is what links them.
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
                    $sourceSize, $sourceLastWriteTimeUtc, $requestedStreamCount, $completedStreamCount, $jobId);
                """;
            // The "D" format gives the lowercase hyphenated form that the other GUID columns in
            // this store also use, so id comparisons stay textual and consistent.
            validation.Parameters.AddWithValue("$id", validationId.ToString("D"));
            validation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            validation.Parameters.AddWithValue("$validator", result.Validator);
            validation.Parameters.AddWithValue("$level", (int)result.Level);
            validation.Parameters.AddWithValue("$state", (int)result.State);
            validation.Parameters.AddWithValue("$startedAtUtc", Format(result.StartedAtUtc));
            // The cast truncates rather than rounds, so a 1.9 ms duration is stored as 1.
            validation.Parameters.AddWithValue("$durationMs", (long)result.Duration.TotalMilliseconds);
            validation.Parameters.AddWithValue("$format", result.Format ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$diagnostic", result.Diagnostic ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$validatorVersion", result.ValidatorVersion ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$policyId", result.PolicyId);
            validation.Parameters.AddWithValue("$policyVersion", result.PolicyVersion);
            validation.Parameters.AddWithValue("$readArrangement", (int)result.ReadArrangement);
            validation.Parameters.AddWithValue(
                "$sourceDigestObservationId",
                sourceDigest?.ObservationId.ToString("D") ?? (object)DBNull.Value);
            // The ternary returns object, which boxes the algorithm's integer value. The
            // algorithm, digest and observation id columns are NULL together whenever no source
            // digest exists.
            validation.Parameters.AddWithValue("$sourceDigestAlgorithm", sourceDigest is null ? DBNull.Value : (int)sourceDigest.Algorithm);
            validation.Parameters.AddWithValue("$sourceDigest", sourceDigest?.Digest ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$sourceSize", sourceFile?.FileSize ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue(
                "$sourceLastWriteTimeUtc",
                sourceFile is null ? DBNull.Value : Format(sourceFile.LastWriteTimeUtc));
            validation.Parameters.AddWithValue("$requestedStreamCount", result.RequestedStreamCount);
            validation.Parameters.AddWithValue("$completedStreamCount", result.CompletedStreamCount);
            validation.Parameters.AddWithValue("$jobId", originatingJobId.ToString("D"));
            await validation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // A null stream list is treated as empty, so a result without streams produces only the
        // header row.
        foreach (var stream in result.Streams ?? [])
        {
            // The index is checked before its row is inserted, so no row with a negative
            // stream_index is ever written.
            if (stream.StreamIndex < 0)
            {
                throw new InvalidOperationException(LegacyOperationText.Template(
                    OperationReason.Catalog_LocationAwareCatalogStore_InsertMediaValidationAsync_AMediaStreamIndex_Text));
            }

            // Each iteration creates and disposes its own command, so parameters never carry over
            // from one stream to the next.
            await using var validation = connection.CreateCommand();
            validation.Transaction = transaction;
            validation.CommandText = """
                INSERT INTO media_validation_streams(
                    validation_id, stream_index, stream_kind, codec, requested, reached_end_of_stream,
                    sample_rate, channels, channel_layout, sample_format, width, height)
                VALUES (
                    $validationId, $streamIndex, $streamKind, $codec, $requested, $reachedEndOfStream,
                    $sampleRate, $channels, $channelLayout, $sampleFormat, $width, $height);
                """;
            validation.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
            validation.Parameters.AddWithValue("$streamIndex", stream.StreamIndex);
            validation.Parameters.AddWithValue("$streamKind", (int)stream.Kind);
            validation.Parameters.AddWithValue("$codec", stream.Codec ?? (object)DBNull.Value);
            // Microsoft.Data.Sqlite binds bool values as the integers 0 and 1.
            validation.Parameters.AddWithValue("$requested", stream.Requested);
            validation.Parameters.AddWithValue("$reachedEndOfStream", stream.ReachedEndOfStream);
            // Value-type nullables are cast to object? so that ?? can fall back to DBNull. Without
            // the cast, a null would have no way to become a database NULL.
            validation.Parameters.AddWithValue("$sampleRate", (object?)stream.SampleRate ?? DBNull.Value);
            validation.Parameters.AddWithValue("$channels", (object?)stream.Channels ?? DBNull.Value);
            validation.Parameters.AddWithValue("$channelLayout", stream.ChannelLayout ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$sampleFormat", stream.SampleFormat ?? (object)DBNull.Value);
            validation.Parameters.AddWithValue("$width", (object?)stream.Width ?? DBNull.Value);
            validation.Parameters.AddWithValue("$height", (object?)stream.Height ?? DBNull.Value);
            await validation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Upserts a job item keyed by (job_id, item_key). On conflict it overwrites every column
    /// except created_at_utc, so a re-saved item keeps its first creation time while everything
    /// else reflects the latest record. Saving the same key twice therefore never adds a row.
    /// </summary>
    internal static async Task SaveJobItemAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PersistentJobItemRecord item,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO job_items(
                job_id, item_key, archive_id, file_id, relative_path, state, attempts,
                expected_size, expected_last_write_time_utc, completed_bytes, result_json,
                error_kind, error_message, created_at_utc, updated_at_utc, started_at_utc,
                completed_at_utc)
            VALUES (
                $jobId, $itemKey, $archiveId, $fileId, $relativePath, $state, $attempts,
                $expectedSize, $expectedLastWriteTimeUtc, $completedBytes, $resultJson,
                $errorKind, $errorMessage, $createdAtUtc, $updatedAtUtc, $startedAtUtc,
                $completedAtUtc)
            ON CONFLICT(job_id, item_key) DO UPDATE SET
                archive_id = excluded.archive_id,
                file_id = excluded.file_id,
                relative_path = excluded.relative_path,
                state = excluded.state,
                attempts = excluded.attempts,
                expected_size = excluded.expected_size,
                expected_last_write_time_utc = excluded.expected_last_write_time_utc,
                completed_bytes = excluded.completed_bytes,
                result_json = excluded.result_json,
                error_kind = excluded.error_kind,
                error_message = excluded.error_message,
                updated_at_utc = excluded.updated_at_utc,
                started_at_utc = excluded.started_at_utc,
                completed_at_utc = excluded.completed_at_utc;
            """;
        command.Parameters.AddWithValue("$jobId", item.JobId.ToString("D"));
        command.Parameters.AddWithValue("$itemKey", item.ItemKey);
        // A missing archive or file id is stored as NULL, not as an empty GUID string.
        command.Parameters.AddWithValue("$archiveId", item.ArchiveId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$fileId", item.FileId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$relativePath", item.RelativePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$state", (int)item.State);
        command.Parameters.AddWithValue("$attempts", item.Attempts);
        command.Parameters.AddWithValue("$expectedSize", item.ExpectedSize);
        command.Parameters.AddWithValue(
            "$expectedLastWriteTimeUtc",
            item.ExpectedLastWriteTimeUtc is { } expectedWrite ? Format(expectedWrite) : DBNull.Value);
        command.Parameters.AddWithValue("$completedBytes", item.CompletedBytes);
        command.Parameters.AddWithValue("$resultJson", item.ResultJson ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$errorKind", item.ErrorKind ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$errorMessage", item.ErrorMessage ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$createdAtUtc", Format(item.CreatedAtUtc));
        command.Parameters.AddWithValue("$updatedAtUtc", Format(item.UpdatedAtUtc));
        command.Parameters.AddWithValue("$startedAtUtc", item.StartedAtUtc is { } startedAt ? Format(startedAt) : DBNull.Value);
        command.Parameters.AddWithValue("$completedAtUtc", item.CompletedAtUtc is { } completedAt ? Format(completedAt) : DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Runs after the upsert and inside the same transaction, so it sees the item row exactly
        // as just written.
        await SqlitePersistentJobStore.RetainItemResultAsync(connection, transaction, item, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrites every mutable column of the file row matching file.Id; archive_id is not in the SET
    /// list, so a file's archive cannot change through this path. If no single row matches, the
    /// method throws by default. With insertIfMissing set, it inserts the record instead, e.g. an
    /// unknown id updates 0 rows and then becomes a new row.
    /// </summary>
    private static async Task UpdateFileAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        CancellationToken cancellationToken,
        bool insertIfMissing = false)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE files SET
                relative_path = $relativePath,
                size = $size,
                last_write_time_utc = $lastWriteTimeUtc,
                approved_at_utc = $approvedAtUtc,
                last_verified_at_utc = $lastVerifiedAtUtc,
                checksum_state = $checksumState,
                media_state = $mediaState,
                duplicate_state = $duplicateState,
                peer_state = $peerState,
                last_error = $lastError,
                presence_state = $presenceState,
                verification_requirement = $verificationRequirement,
                previous_relative_path = $previousRelativePath,
                relocation_review_state = $relocationReviewState,
                accepted_missing_at_utc = $acceptedMissingAtUtc,
                accepted_missing_note = $acceptedMissingNote,
                location_role = $locationRole,
                related_expected_file_id = $relatedExpectedFileId,
                approved_digest_algorithm = $approvedDigestAlgorithm,
                approved_digest = $approvedDigest,
                current_digest_algorithm = $currentDigestAlgorithm,
                current_digest = $currentDigest,
                scope_treatment = $scopeTreatment,
                file_role = $fileRole
            WHERE id = $id;
            """;
        // AddFileParameters binds everything except $archiveId, which this UPDATE does not
        // reference.
        AddFileParameters(command, file);
        var rowsAffected = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Anything other than exactly one affected row is treated as a missing file, since the
        // WHERE clause matches only on id.
        if (rowsAffected != 1)
        {
            if (!insertIfMissing)
            {
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_CatalogFileNotFound));
            }

            // The insert runs in the same transaction, so the failed update and the insert commit
            // together as one change.
            await InsertFileAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Inserts a complete file row, including its archive_id. It throws if the statement reports
    /// anything other than exactly one inserted row.
    /// </summary>
    private static async Task InsertFileAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO files(
                id, archive_id, relative_path, size, last_write_time_utc,
                approved_at_utc, last_verified_at_utc, checksum_state, media_state,
                duplicate_state, peer_state, last_error,
                presence_state, verification_requirement, previous_relative_path,
                relocation_review_state, accepted_missing_at_utc, accepted_missing_note,
                location_role, related_expected_file_id,
                approved_digest_algorithm, approved_digest,
                current_digest_algorithm, current_digest,
                scope_treatment, file_role)
            VALUES (
                $id, $archiveId, $relativePath, $size, $lastWriteTimeUtc,
                $approvedAtUtc, $lastVerifiedAtUtc, $checksumState, $mediaState,
                $duplicateState, $peerState, $lastError,
                $presenceState, $verificationRequirement, $previousRelativePath,
                $relocationReviewState, $acceptedMissingAtUtc, $acceptedMissingNote,
                $locationRole, $relatedExpectedFileId,
                $approvedDigestAlgorithm, $approvedDigest,
                $currentDigestAlgorithm, $currentDigest,
                $scopeTreatment, $fileRole);
            """;
        AddFileParameters(command, file);
        // $archiveId is added here, after the shared bindings, because only the INSERT uses it.
        command.Parameters.AddWithValue("$archiveId", file.ArchiveId.ToString("D"));
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_InsertFileAsync_TheApprovedFileCould_Text));
        }
    }

    /// <summary>
    /// Binds the file columns common to the UPDATE and INSERT statements, using the same names as
    /// their SQL placeholders. Keeping the bindings here means the update and insert write
    /// identical values for the same record.
    /// </summary>
    private static void AddFileParameters(SqliteCommand command, FileIntegrityRecord file)
    {
        command.Parameters.AddWithValue("$id", file.Id.ToString("D"));
        command.Parameters.AddWithValue("$relativePath", file.RelativePath);
        command.Parameters.AddWithValue("$size", file.Size);
        command.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
        command.Parameters.AddWithValue(
            "$approvedAtUtc",
            file.ApprovedAtUtc is { } approvedAt ? Format(approvedAt) : DBNull.Value);
        command.Parameters.AddWithValue(
            "$lastVerifiedAtUtc",
            file.LastVerifiedAtUtc is { } verified ? Format(verified) : DBNull.Value);
        command.Parameters.AddWithValue("$checksumState", (int)file.ChecksumState);
        command.Parameters.AddWithValue("$mediaState", (int)file.MediaState);
        command.Parameters.AddWithValue("$duplicateState", (int)file.DuplicateState);
        command.Parameters.AddWithValue("$peerState", (int)file.PeerState);
        command.Parameters.AddWithValue("$lastError", file.LastError ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$presenceState", (int)file.PresenceState);
        command.Parameters.AddWithValue("$verificationRequirement", (int)file.VerificationRequirement);
        command.Parameters.AddWithValue("$previousRelativePath", file.PreviousRelativePath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$relocationReviewState", (int)file.RelocationReviewState);
        command.Parameters.AddWithValue(
            "$acceptedMissingAtUtc",
            file.AcceptedMissingAtUtc is { } acceptedAt ? Format(acceptedAt) : DBNull.Value);
        command.Parameters.AddWithValue("$acceptedMissingNote", file.AcceptedMissingNote ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$locationRole", (int)file.LocationRole);
        command.Parameters.AddWithValue(
            "$relatedExpectedFileId",
            file.RelatedExpectedFileId?.ToString("D") ?? (object)DBNull.Value);
        // The algorithm and value columns come from the same digest object, so each pair is either
        // fully set or fully NULL. This holds for both the approved digest and the current digest.
        command.Parameters.AddWithValue(
            "$approvedDigestAlgorithm",
            file.ApprovedDigest is null ? DBNull.Value : (int)file.ApprovedDigest.Algorithm);
        command.Parameters.AddWithValue("$approvedDigest", file.ApprovedDigest?.Value ?? (object)DBNull.Value);
        command.Parameters.AddWithValue(
            "$currentDigestAlgorithm",
            file.CurrentDigest is null ? DBNull.Value : (int)file.CurrentDigest.Algorithm);
        command.Parameters.AddWithValue("$currentDigest", file.CurrentDigest?.Value ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$scopeTreatment", (int)file.ScopeTreatment);
        command.Parameters.AddWithValue("$fileRole", (int)file.FileRole);
    }

    /// <summary>
    /// Appends one audit row with a new time-ordered id. The payload is passed as object, so
    /// JsonSerializer serializes it by its runtime type with default options and stores the result
    /// as JSON text.
    /// </summary>
    private static async Task InsertAuditEventAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string eventType,
        Guid? archiveId,
        Guid? fileId,
        object payload,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json) VALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);";
        // A fresh id is generated per call, so logging the same event twice produces two distinct
        // rows.
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$archiveId", archiveId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$fileId", fileId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads timestamps written by Format. RoundtripKind keeps the offset stored in the text, so
    /// the value comes back as the same instant with a zero offset.
    /// </summary>
    private static DateTimeOffset Parse(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Converting to UTC first gives every stored timestamp the same +00:00 offset. Because the "O"
    /// pattern is fixed-width, such strings sort in chronological order when compared as text.
    /// </summary>
    private static string Format(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
