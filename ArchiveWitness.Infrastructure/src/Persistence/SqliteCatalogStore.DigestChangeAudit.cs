/*
 * Records digest history for catalog files and appends audit events, always inside a transaction
 * the caller already holds. Digest auditing runs in a fixed order: it retires current
 * observations, inserts a deduplicated observation, re-marks the matching observation as current,
 * then supersedes and inserts the approved reference. Every command here uses the caller's
 * connection and transaction, so all of these steps commit or roll back together. Connections
 * opened through this class also get a "reverse" SQL function registered on them.
 */
using System.Linq;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqliteCatalogStore : ICatalogStore, ITargetedFileCatalogStore, IPagedFileSearchStore, IFileFilterFacetStore, IArchiveStatisticsSnapshotStore, IMediaEvidenceStore, IBulkCatalogDecisionStore
{
    /// <summary>
    /// Opens a connection through _database and registers a scalar "reverse" function on it, marked
    /// non-deterministic by the false argument. The function turns null or empty input into an
    /// empty string and otherwise reverses the UTF-16 characters, so "abc" becomes "cba".
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        return await _database.OpenConnectionAsync(cancellationToken, connection =>
        {
            connection.CreateFunction<string, string>(
                "reverse",
                value => string.IsNullOrEmpty(value) ? string.Empty : new string(Enumerable.Reverse(value).ToArray()),
                false);
        }, true).ConfigureAwait(false);
    }

    private async Task AuditDigestChangeAsync(SqliteConnection connection, SqliteTransaction transaction, ArchiveFile file, DigestSource source, CancellationToken cancellationToken)
    {
        // A file that is not Required loses every current observation, for all algorithms. The
        // observation inserted below then has is_current false, so afterwards the file has no
        // current observation.
        if (file.VerificationRequirement != VerificationRequirement.Required)
        {
            await using (var supersedeAll = connection.CreateCommand())
            {
                supersedeAll.Transaction = transaction;
                supersedeAll.CommandText = "UPDATE file_digest_observations SET is_current = 0 WHERE file_id = $fileId AND is_current = 1;";
                supersedeAll.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                await supersedeAll.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        var digest = file.CurrentDigest;
        if (digest is not null)
        {
            var normalized = digest.Normalize();
            // Only Required files get a current observation, and the same flag drives the
            // supersede step, the insert and the re-mark step below.
            var isCurrent = file.VerificationRequirement == VerificationRequirement.Required;
            if (isCurrent)
            {
                // For Required files, only the current observation of the same algorithm is
                // retired, so current observations for other algorithms stay in place.
                await using var supersede = connection.CreateCommand();
                supersede.Transaction = transaction;
                supersede.CommandText = "UPDATE file_digest_observations SET is_current = 0 WHERE file_id = $fileId AND algorithm = $algorithm AND is_current = 1;";
                supersede.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                supersede.Parameters.AddWithValue("$algorithm", (int)normalized.Algorithm);
                await supersede.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // A file that was never verified uses its last write time as the observation time.
            var observedAt = file.LastVerifiedAtUtc ?? file.LastWriteTimeUtc;
            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // The insert is skipped when a row already exists with the same file, algorithm,
                // digest (ignoring case), observation time, size and write time. Because the times
                // are compared as formatted strings, Format must produce the same text for the
                // same instant, or duplicate rows will appear.
                insert.CommandText = @"INSERT INTO file_digest_observations(
    id, file_id, algorithm, digest, provenance, source, observed_at_utc,
    file_size, last_write_time_utc, is_current)
SELECT $id, $fileId, $algorithm, $digest, $provenance, $source,
       $observedAtUtc, $fileSize, $lastWriteTimeUtc, $isCurrent
WHERE NOT EXISTS (
    SELECT 1 FROM file_digest_observations
    WHERE file_id = $fileId AND algorithm = $algorithm
      AND lower(digest) = lower($digest)
      AND observed_at_utc = $observedAtUtc
      AND file_size = $fileSize
      AND last_write_time_utc = $lastWriteTimeUtc);";
                // Version 7 GUIDs are time-ordered, so ids sort roughly by creation order.
                insert.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
                insert.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                insert.Parameters.AddWithValue("$algorithm", (int)normalized.Algorithm);
                insert.Parameters.AddWithValue("$digest", normalized.Value);
                insert.Parameters.AddWithValue("$provenance", (int)DigestProvenance.Computed);
                insert.Parameters.AddWithValue("$source", source);
                insert.Parameters.AddWithValue("$observedAtUtc", Format(observedAt));
                insert.Parameters.AddWithValue("$fileSize", file.Size);
                insert.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
                insert.Parameters.AddWithValue("$isCurrent", isCurrent);
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // This step is needed when the insert above was skipped. For example, if a Required
            // file is audited twice without any change, the second run first sets the existing row
            // to 0, the insert finds that row and does nothing, and this update sets it back to 1.
            if (isCurrent)
            {
                await using var markObservation = connection.CreateCommand();
                markObservation.Transaction = transaction;
                markObservation.CommandText = @"UPDATE file_digest_observations
SET is_current = 1
WHERE file_id = $fileId AND algorithm = $algorithm
  AND lower(digest) = lower($digest)
  AND observed_at_utc = $observedAtUtc
  AND file_size = $fileSize
  AND last_write_time_utc = $lastWriteTimeUtc;";
                markObservation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                markObservation.Parameters.AddWithValue("$algorithm", (int)normalized.Algorithm);
                markObservation.Parameters.AddWithValue("$digest", normalized.Value);
                markObservation.Parameters.AddWithValue("$observedAtUtc", Format(observedAt));
                markObservation.Parameters.AddWithValue("$fileSize", file.Size);
                markObservation.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
                await markObservation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // Without an approved digest, the file_digest_references table is left untouched.
        var expectedDigest = file.ApprovedDigest;
        if (expectedDigest is null)
        {
            return;
        }

        var approved = expectedDigest.Normalize();
        // The approval time falls back first to the last verification time and then to the last
        // write time.
        var approvedAt = file.ApprovedAtUtc ?? file.LastVerifiedAtUtc ?? file.LastWriteTimeUtc;
        await using (var supersedeReference = connection.CreateCommand())
        {
            supersedeReference.Transaction = transaction;
            // Closes open references of the same algorithm whose digest differs from the approved
            // one, using the approval time as the end time. An open reference with a matching
            // digest, in any letter case, stays open.
            supersedeReference.CommandText = @"UPDATE file_digest_references
SET superseded_at_utc = $approvedAtUtc
WHERE file_id = $fileId AND algorithm = $algorithm
  AND superseded_at_utc IS NULL AND lower(digest) != lower($digest);";
            supersedeReference.Parameters.AddWithValue("$approvedAtUtc", Format(approvedAt));
            supersedeReference.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            supersedeReference.Parameters.AddWithValue("$algorithm", (int)approved.Algorithm);
            supersedeReference.Parameters.AddWithValue("$digest", approved.Value);
            await supersedeReference.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var insertReference = connection.CreateCommand();
        insertReference.Transaction = transaction;
        // The insert happens only when no open reference remains for this algorithm, which means
        // either none existed or a differing one was just closed. An already-open matching
        // reference therefore keeps its original approval time and source.
        insertReference.CommandText = @"INSERT INTO file_digest_references(
    id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)
SELECT $id, $fileId, $algorithm, $digest, $provenance, $source, $approvedAtUtc, NULL
WHERE NOT EXISTS (
    SELECT 1 FROM file_digest_references
    WHERE file_id = $fileId AND algorithm = $algorithm AND superseded_at_utc IS NULL);";
        insertReference.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        insertReference.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
        insertReference.Parameters.AddWithValue("$algorithm", (int)approved.Algorithm);
        insertReference.Parameters.AddWithValue("$digest", approved.Value);
        insertReference.Parameters.AddWithValue("$provenance", (int)DigestProvenance.Computed);
        insertReference.Parameters.AddWithValue("$source", source);
        insertReference.Parameters.AddWithValue("$approvedAtUtc", Format(approvedAt));
        await insertReference.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends one row to audit_events within the caller's transaction, with no deduplication, so
    /// each call adds a new event.
    /// </summary>
    private async Task AuditEventAsync(SqliteConnection connection, SqliteTransaction transaction, string eventType, DateTimeOffset occurredAtUtc, Guid? archiveId, Guid? fileId, object payload, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json) VALUES ($id, $occurredAtUtc, $eventType, $archiveId, $fileId, $payloadJson);";
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$occurredAtUtc", Format(occurredAtUtc));
        command.Parameters.AddWithValue("$eventType", eventType);
        // A null archive or file id is stored as SQL NULL through DBNull.Value, because
        // AddWithValue does not accept a plain null for that purpose.
        command.Parameters.AddWithValue("$archiveId", archiveId?.ToString("D") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$fileId", fileId?.ToString("D") ?? (object)DBNull.Value);
        // The payload is serialized by its runtime type with default System.Text.Json options,
        // since the declared type is object.
        command.Parameters.AddWithValue("$payloadJson", JsonSerializer.Serialize(payload));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
