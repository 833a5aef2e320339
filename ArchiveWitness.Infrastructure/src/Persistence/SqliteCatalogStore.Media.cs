/*
 * Stores one media validation result for a catalog file, with one row per decoded stream, inside a
 * single SQLite transaction taken under the store's writer lock. Before writing, it checks that
 * the evidence behind the result still matches the file. That evidence is the file size and last
 * write time, and optionally a digest observation that must still be current in the database.
 * Stale evidence is rejected with an exception. The file row is upserted before the validation and
 * stream rows that refer to it, and nothing is committed unless every insert succeeds.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Domain.Media;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore
{
    public async ValueTask AppendMediaValidationAsync(
        CatalogFile file, MediaValidationResult result, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.Validator);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.PolicyId);
        // A policy version of zero or below is rejected here, before any lock or connection is
        // taken.
        if (result.PolicyVersion < 1)
            throw new ArgumentOutOfRangeException(nameof(result), LegacyOperationText.Template(OperationReason.InvalidMediaPolicyVersion));
        // The `await using` declarations are disposed in reverse order: transaction, then
        // connection, then writer. So the writer lock is held until the uncommitted transaction
        // has been rolled back and the connection closed.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // The same id keys the validation row and each of its stream rows.
        var validationId = Guid.CreateVersion7();
        var digestBinding = result.SourceDigest?.Normalize();
        // An explicit source observation takes precedence. Otherwise it is built from the digest
        // binding's size and time, so a binding recorded for a 1024-byte file yields a 1024-byte
        // observation.
        var sourceObservation = result.SourceFile?.Normalize() ??
            (digestBinding is null
                ? null
                : new MediaSourceFileObservation(digestBinding.FileSize, digestBinding.LastWriteTimeUtc));
        // Verified, Unsupported and Corrupt results must carry source evidence. Other states may
        // be stored with all source columns null.
        if (result.State is MediaState.Verified or MediaState.Unsupported or MediaState.Corrupt &&
            sourceObservation is null)
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.MediaValidationRequiresDigest));
        // Compared against the file passed in. An observation of 1024 bytes against a file of 2048
        // bytes throws, even if the timestamps agree.
        if (sourceObservation is not null &&
            (sourceObservation.FileSize != file.Size ||
             sourceObservation.LastWriteTimeUtc != file.LastWriteTimeUtc))
            throw new MediaEvidenceBindingException(LegacyOperationText.Template(OperationReason.StaleMediaSource));
        if (digestBinding is not null)
        {
            await using var bindingCommand = connection.CreateCommand();
            bindingCommand.Transaction = transaction;
            // Counts the digest observations that match every bound field and are still marked
            // current. It also requires the stored files row to have the same size and time as the
            // observation, so it checks the database copy of the file before this call's upsert.
            bindingCommand.CommandText = """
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
            bindingCommand.Parameters.AddWithValue("$observationId", digestBinding.ObservationId.ToString("D"));
            bindingCommand.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            bindingCommand.Parameters.AddWithValue("$algorithm", (int)digestBinding.Algorithm);
            bindingCommand.Parameters.AddWithValue("$digest", digestBinding.Digest);
            // Not null here, because a non-null digest binding either has an explicit source
            // observation or had one built from its own size and time.
            bindingCommand.Parameters.AddWithValue("$fileSize", sourceObservation!.FileSize);
            bindingCommand.Parameters.AddWithValue("$lastWriteTimeUtc", Format(sourceObservation.LastWriteTimeUtc));
            var currentObservations = Convert.ToInt64(
                await bindingCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                System.Globalization.CultureInfo.InvariantCulture);
            // A count of zero means the observation was superseded, belongs to another file, or no
            // longer matches the stored file.
            if (currentObservations != 1)
                throw new MediaEvidenceBindingException(LegacyOperationText.Template(OperationReason.StaleMediaDigestBinding));
        }
        // Runs in the same transaction after the binding check, so a failed check leaves the file
        // row unchanged.
        await UpsertFileCoreAsync(connection, transaction, file, cancellationToken).ConfigureAwait(false);
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // job_id is always written as NULL by this method.
            command.CommandText = """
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
            command.Parameters.AddWithValue("$id", validationId.ToString("D"));
            command.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            command.Parameters.AddWithValue("$validator", result.Validator);
            command.Parameters.AddWithValue("$level", (int)result.Level);
            command.Parameters.AddWithValue("$state", (int)result.State);
            command.Parameters.AddWithValue("$startedAtUtc", Format(result.StartedAtUtc));
            // The cast truncates toward zero, so a duration of 1.9 ms is stored as 1.
            command.Parameters.AddWithValue("$durationMs", (long)result.Duration.TotalMilliseconds);
            // Optional text fields map null to DBNull so the column stores SQL NULL, not an empty
            // string.
            command.Parameters.AddWithValue("$format", (object?)result.Format ?? DBNull.Value);
            command.Parameters.AddWithValue("$diagnostic", (object?)result.Diagnostic ?? DBNull.Value);
            command.Parameters.AddWithValue("$validatorVersion", (object?)result.ValidatorVersion ?? DBNull.Value);
            command.Parameters.AddWithValue("$policyId", result.PolicyId);
            command.Parameters.AddWithValue("$policyVersion", result.PolicyVersion);
            command.Parameters.AddWithValue("$readArrangement", (int)result.ReadArrangement);
            // Digest columns are null when there is no binding. The size and time columns below
            // can still be filled from a source observation alone.
            command.Parameters.AddWithValue("$sourceDigestObservationId",
                digestBinding is null ? DBNull.Value : digestBinding.ObservationId.ToString("D"));
            command.Parameters.AddWithValue("$sourceDigestAlgorithm",
                digestBinding is null ? DBNull.Value : (int)digestBinding.Algorithm);
            command.Parameters.AddWithValue("$sourceDigest", (object?)digestBinding?.Digest ?? DBNull.Value);
            command.Parameters.AddWithValue("$sourceSize",
                sourceObservation is null ? DBNull.Value : sourceObservation.FileSize);
            command.Parameters.AddWithValue("$sourceLastWriteTimeUtc",
                sourceObservation is null ? DBNull.Value : Format(sourceObservation.LastWriteTimeUtc));
            command.Parameters.AddWithValue("$requestedStreamCount", result.RequestedStreamCount);
            command.Parameters.AddWithValue("$completedStreamCount", result.CompletedStreamCount);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // A null stream list is treated as empty, so a validation with no streams still commits
        // its header row.
        foreach (var stream in result.Streams ?? [])
        {
            // A negative index throws mid-loop. No commit has happened, so the validation row and
            // any stream rows already inserted are discarded with the transaction.
            if (stream.StreamIndex < 0)
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.InvalidMediaStreamIndex));
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO media_validation_streams(
                    validation_id, stream_index, stream_kind, codec, requested, reached_end_of_stream,
                    sample_rate, channels, channel_layout, sample_format, width, height)
                VALUES (
                    $validationId, $streamIndex, $streamKind, $codec, $requested, $reachedEndOfStream,
                    $sampleRate, $channels, $channelLayout, $sampleFormat, $width, $height);
                """;
            command.Parameters.AddWithValue("$validationId", validationId.ToString("D"));
            command.Parameters.AddWithValue("$streamIndex", stream.StreamIndex);
            command.Parameters.AddWithValue("$streamKind", (int)stream.Kind);
            command.Parameters.AddWithValue("$codec", (object?)stream.Codec ?? DBNull.Value);
            command.Parameters.AddWithValue("$requested", stream.Requested);
            command.Parameters.AddWithValue("$reachedEndOfStream", stream.ReachedEndOfStream);
            command.Parameters.AddWithValue("$sampleRate", (object?)stream.SampleRate ?? DBNull.Value);
            command.Parameters.AddWithValue("$channels", (object?)stream.Channels ?? DBNull.Value);
            command.Parameters.AddWithValue("$channelLayout", (object?)stream.ChannelLayout ?? DBNull.Value);
            command.Parameters.AddWithValue("$sampleFormat", (object?)stream.SampleFormat ?? DBNull.Value);
            command.Parameters.AddWithValue("$width", (object?)stream.Width ?? DBNull.Value);
            command.Parameters.AddWithValue("$height", (object?)stream.Height ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // This is the only commit. Cancellation or an exception before this point leaves the
        // catalog as it was.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
