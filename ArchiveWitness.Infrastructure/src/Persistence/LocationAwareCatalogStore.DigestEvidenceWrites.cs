/*
 * Keeps each file's stored digest evidence in SQLite consistent with its summary columns, and
 * checks media-validation results against that evidence, all on the caller's connection and
 * transaction except the manifest read, which opens its own connection. Digest writers normalize
 * each value, then retire or supersede disagreeing rows before a guarded or plain insert, so a
 * file keeps one active reference and one current observation per algorithm.
 * ProjectManifestEvidenceAsync then folds those rows into the files row, so callers run it after
 * the digest writes in the same transaction. The manifest query reads only active references.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Globalization;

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
    /// Recomputes one files row from its digest rows. The approved and current digest columns track
    /// only the primary algorithm, and are set to NULL when that algorithm has no active reference
    /// or current observation. The current digest comes from the newest current observation.
    /// approved_at_utc takes the latest active reference time across all algorithms and keeps its
    /// old value when there is none.
    /// </summary>
    private static async Task ProjectManifestEvidenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid fileId,
        FileDigestAlgorithm primaryAlgorithm,
        DateTimeOffset appliedAtUtc,
        bool recordsExternalCurrentRead,
        CancellationToken cancellationToken)
    {
        // Without an external read, last_verified_at_utc and verification_requirement stay
        // untouched. With one, the latest current observation time is copied over, and the
        // requirement becomes Current only when presence_state is 0 and at least one current
        // observation exists.
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // checksum_state is decided in order: any current observation that differs, ignoring case,
        // from the active reference of the same algorithm gives Mismatch, even if another
        // algorithm matches. Otherwise any agreeing pair gives Match. No current observations
        // gives NotChecked, observations without any active reference give BaselineCreated, and
        // observations whose algorithms have no reference give NotChecked. last_error is written
        // only on mismatch and is otherwise left as it was.
        update.CommandText = """
            UPDATE files SET
                approved_digest_algorithm = CASE WHEN EXISTS (SELECT 1 FROM file_digest_references
                    WHERE file_id = files.id AND algorithm = $primary AND superseded_at_utc IS NULL)
                    THEN $primary ELSE NULL END,
                approved_digest = (SELECT digest FROM file_digest_references
                    WHERE file_id = files.id AND algorithm = $primary AND superseded_at_utc IS NULL LIMIT 1),
                current_digest_algorithm = CASE WHEN EXISTS (SELECT 1 FROM file_digest_observations
                    WHERE file_id = files.id AND algorithm = $primary AND is_current = 1)
                    THEN $primary ELSE NULL END,
                current_digest = (SELECT digest FROM file_digest_observations
                    WHERE file_id = files.id AND algorithm = $primary AND is_current = 1 ORDER BY observed_at_utc DESC LIMIT 1),
                approved_at_utc = COALESCE((SELECT MAX(approved_at_utc) FROM file_digest_references
                    WHERE file_id = files.id AND superseded_at_utc IS NULL), approved_at_utc),
                last_verified_at_utc = CASE WHEN $externalRead = 1 THEN COALESCE((SELECT MAX(observed_at_utc) FROM file_digest_observations WHERE file_id=files.id AND is_current=1),last_verified_at_utc) ELSE last_verified_at_utc END,
                verification_requirement = CASE WHEN $externalRead=1 AND presence_state=0 AND EXISTS (SELECT 1 FROM file_digest_observations
                    WHERE file_id = files.id AND is_current = 1) THEN $current ELSE verification_requirement END,
                checksum_state = CASE
                    WHEN EXISTS (
                        SELECT 1 FROM file_digest_observations o JOIN file_digest_references r
                          ON r.file_id = o.file_id AND r.algorithm = o.algorithm AND r.superseded_at_utc IS NULL
                        WHERE o.file_id = files.id AND o.is_current = 1 AND lower(o.digest) != lower(r.digest))
                    THEN $mismatch
                    WHEN EXISTS (
                        SELECT 1 FROM file_digest_observations o JOIN file_digest_references r
                          ON r.file_id = o.file_id AND r.algorithm = o.algorithm AND r.superseded_at_utc IS NULL
                        WHERE o.file_id = files.id AND o.is_current = 1 AND lower(o.digest) = lower(r.digest))
                    THEN $match
                    WHEN NOT EXISTS (SELECT 1 FROM file_digest_observations WHERE file_id = files.id AND is_current = 1)
                    THEN $notChecked
                    WHEN NOT EXISTS (SELECT 1 FROM file_digest_references WHERE file_id = files.id AND superseded_at_utc IS NULL)
                    THEN $baselineCreated
                    ELSE $notChecked END,
                last_error = CASE
                    WHEN EXISTS (
                        SELECT 1 FROM file_digest_observations o JOIN file_digest_references r
                          ON r.file_id = o.file_id AND r.algorithm = o.algorithm AND r.superseded_at_utc IS NULL
                        WHERE o.file_id = files.id AND o.is_current = 1 AND lower(o.digest) != lower(r.digest))
                    THEN 'One or more current checksum observations conflict with accepted reference evidence.'
                    ELSE last_error END
            WHERE id = $fileId;
            """;
        update.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
        update.Parameters.AddWithValue("$primary", (int)primaryAlgorithm);
        // SQLite has no boolean type, so the flag is bound as 1 or 0 to match the $externalRead =
        // 1 tests.
        update.Parameters.AddWithValue("$externalRead", recordsExternalCurrentRead ? 1 : 0);
        update.Parameters.AddWithValue("$at", Format(appliedAtUtc));
        update.Parameters.AddWithValue("$current", (int)VerificationRequirement.Current);
        update.Parameters.AddWithValue("$needsVerification", (int)VerificationRequirement.NeedsVerification);
        update.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
        update.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
        update.Parameters.AddWithValue("$notChecked", (int)ChecksumState.NotChecked);
        update.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
        await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds manifest lines from active references of one algorithm, opening its own connection,
    /// so it sees only committed data and none of a caller's pending transaction. The result is
    /// empty when nothing qualifies.
    /// </summary>
    public async Task<IReadOnlyList<ChecksumManifestEntry>> GetChecksumManifestEntriesAsync(
        Guid archiveId,
        FileDigestAlgorithm algorithm,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Only expected-location, protected-scope files that are not the managed manifest itself
        // are listed. Sorting uses SQLite NOCASE, which folds ASCII letters only, so the order is
        // stable for paths that differ just in ASCII case.
        command.CommandText = """
            SELECT r.digest, f.relative_path
            FROM file_digest_references AS r
            JOIN files AS f ON f.id = r.file_id
            WHERE f.archive_id = $archiveId
              AND f.location_role = $expected
              AND f.scope_treatment = $protectedScope
              AND f.file_role != $managedManifestRole
              AND r.algorithm = $algorithm
              AND r.superseded_at_utc IS NULL
            ORDER BY f.relative_path COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$expected", (int)LocationRole.Expected);
        command.Parameters.AddWithValue("$protectedScope", (int)FileScopeTreatment.Protected);
        command.Parameters.AddWithValue("$managedManifestRole", (int)ArchiveFileRole.ManagedManifest);
        command.Parameters.AddWithValue("$algorithm", (int)algorithm);
        var entries = new List<ChecksumManifestEntry>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // The last argument is a 1-based position in the sorted output: the first row gets 1,
            // and the third gets 3 because two entries already exist.
            entries.Add(new ChecksumManifestEntry(algorithm, reader.GetString(0), reader.GetString(1), entries.Count + 1));
        }
        return entries;
    }

    /// <summary>
    /// Makes the given digest the single active reference for its file and algorithm. If the same
    /// value is already active, that row is kept with its original source and approval time, and
    /// nothing new is added. References of other algorithms are untouched.
    /// </summary>
    private static async Task ApproveDigestReferenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid fileId,
        FileDigestValue digest,
        string source,
        DateTimeOffset approvedAtUtc,
        CancellationToken cancellationToken)
    {
        // Normalizing first keeps the stored value and the comparison parameter in one canonical
        // form. The SQL still compares with lower() so stored rows in other casing count as equal.
        digest = digest.Normalize();
        await using (var supersede = connection.CreateCommand())
        {
            supersede.Transaction = transaction;
            // Superseding runs before the insert, so only an active row with an equal digest can
            // survive to block the insert below.
            supersede.CommandText = """
            UPDATE file_digest_references
            SET superseded_at_utc = $approvedAtUtc
            WHERE file_id = $fileId AND algorithm = $algorithm
              AND superseded_at_utc IS NULL AND lower(digest) != lower($digest);
            """;
            supersede.Parameters.AddWithValue("$approvedAtUtc", Format(approvedAtUtc));
            supersede.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
            supersede.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            supersede.Parameters.AddWithValue("$digest", digest.Value);
            await supersede.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var reference = connection.CreateCommand();
        reference.Transaction = transaction;
        // The NOT EXISTS guard inserts only when no active reference remains for this algorithm.
        // This makes repeated approval of the same digest idempotent.
        reference.CommandText = """
            INSERT INTO file_digest_references(
                id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)
            SELECT $id, $fileId, $algorithm, $digest, $provenance, $source, $approvedAtUtc, NULL
            WHERE NOT EXISTS (
                SELECT 1 FROM file_digest_references
                WHERE file_id = $fileId AND algorithm = $algorithm AND superseded_at_utc IS NULL);
            """;
        // A version-7 GUID is time-ordered, so ids created later sort after earlier ones.
        reference.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        reference.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
        reference.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
        reference.Parameters.AddWithValue("$digest", digest.Value);
        reference.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Calculated);
        reference.Parameters.AddWithValue("$source", source);
        reference.Parameters.AddWithValue("$approvedAtUtc", Format(approvedAtUtc));
        await reference.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes the given digest the current observation for its algorithm on this file. Differing
    /// current rows of that algorithm lose their current flag, and an equal current row is kept
    /// rather than duplicated. Observations of other algorithms keep their state.
    /// </summary>
    private static async Task EnsureCurrentDigestObservationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        FileDigestValue digest,
        DateTimeOffset approvedAtUtc,
        string source,
        CancellationToken cancellationToken)
    {
        digest = digest.Normalize();
        await using (var retire = connection.CreateCommand())
        {
            retire.Transaction = transaction;
            // Retiring only sets is_current to 0, so earlier observations remain as history.
            retire.CommandText = """
                UPDATE file_digest_observations
                SET is_current = 0
                WHERE file_id = $fileId AND algorithm = $algorithm AND is_current = 1
                  AND lower(digest) != lower($digest);
                """;
            retire.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            retire.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
            retire.Parameters.AddWithValue("$digest", digest.Value);
            await retire.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var observation = connection.CreateCommand();
        observation.Transaction = transaction;
        // Skipped when a current observation with the same digest, ignoring case, already exists.
        // This keeps repeated calls from adding rows.
        observation.CommandText = """
            INSERT INTO file_digest_observations(
                id, file_id, algorithm, digest, provenance, source, observed_at_utc,
                file_size, last_write_time_utc, is_current)
            SELECT $id, $fileId, $algorithm, $digest, $provenance, $source,
                   $observedAtUtc, $fileSize, $lastWriteTimeUtc, 1
            WHERE NOT EXISTS (
                SELECT 1 FROM file_digest_observations
                WHERE file_id = $fileId AND algorithm = $algorithm AND is_current = 1
                  AND lower(digest) = lower($digest));
            """;
        observation.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        observation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
        observation.Parameters.AddWithValue("$algorithm", (int)digest.Algorithm);
        observation.Parameters.AddWithValue("$digest", digest.Value);
        observation.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Calculated);
        observation.Parameters.AddWithValue("$source", source);
        // The observation time prefers the file's last verification time and falls back to the
        // approval time when the file was never verified.
        observation.Parameters.AddWithValue(
            "$observedAtUtc",
            Format(file.LastVerifiedAtUtc ?? approvedAtUtc));
        observation.Parameters.AddWithValue("$fileSize", file.Size);
        observation.Parameters.AddWithValue("$lastWriteTimeUtc", Format(file.LastWriteTimeUtc));
        await observation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Convenience form that uses one timestamp for both calculation and approval and always
    /// records observations.
    /// </summary>
    private static async Task SaveCalculatedDigestsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        IReadOnlyList<FileDigestValue> digests,
        bool approveAsReferences,
        string referenceSource,
        DateTimeOffset occurredAtUtc,
        CancellationToken cancellationToken,
        HashResult? observationRead = null)
    {
        await SaveCalculatedDigestsAsync(
            connection,
            transaction,
            file,
            digests,
            approveAsReferences,
            referenceSource,
            occurredAtUtc,
            occurredAtUtc,
            cancellationToken,
            observationRead,
            true).ConfigureAwait(false);
    }

    /// <summary>
    /// Records freshly calculated digests as current observations and, when asked, also makes them
    /// the active references. With recordObservations false, only references are written.
    /// </summary>
    private static async Task SaveCalculatedDigestsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        IReadOnlyList<FileDigestValue> digests,
        bool approveAsReferences,
        string referenceSource,
        DateTimeOffset calculatedAtUtc,
        DateTimeOffset approvedAtUtc,
        CancellationToken cancellationToken,
        HashResult? observationRead = null,
        bool recordObservations = true)
    {
        // A completed hash read supplies the observation time, so the recorded time reflects when
        // the bytes were read rather than when the call happened.
        calculatedAtUtc = observationRead?.CompletedAtUtc ?? calculatedAtUtc;
        if (recordObservations)
        {
            // All current observations of the file are retired, not just those for the supplied
            // algorithms. An algorithm missing from digests is left without a current observation,
            // and an empty list leaves none, which later projects to NotChecked.
            await using var retireCurrent = connection.CreateCommand();
            retireCurrent.Transaction = transaction;
            retireCurrent.CommandText = "UPDATE file_digest_observations SET is_current = 0 WHERE file_id = $fileId AND is_current = 1;";
            retireCurrent.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
            await retireCurrent.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // DistinctBy keeps the first normalized value per algorithm. Two entries with the same
        // algorithm but different values keep only the earlier one.
        foreach (var raw in digests.Select(static value => value.Normalize()).DistinctBy(static value => value.Algorithm))
        {
            if (recordObservations)
            {
                await using var observation = connection.CreateCommand();
                observation.Transaction = transaction;
                observation.CommandText = """
                    INSERT INTO file_digest_observations(
                        id, file_id, algorithm, digest, provenance, source, observed_at_utc,
                        file_size, last_write_time_utc, is_current)
                    VALUES ($id, $fileId, $algorithm, $digest, $provenance, $source,
                            $observedAtUtc, $fileSize, $lastWriteTimeUtc, 1);
                    """;
                // This insert has no existence guard because every current row was retired above.
                observation.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
                observation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                observation.Parameters.AddWithValue("$algorithm", (int)raw.Algorithm);
                observation.Parameters.AddWithValue("$digest", raw.Value);
                observation.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Calculated);
                observation.Parameters.AddWithValue("$source", referenceSource);
                observation.Parameters.AddWithValue("$observedAtUtc", Format(calculatedAtUtc));
                // Size and write time come from the hash read when there is one, so the
                // observation describes the file as it was actually read.
                observation.Parameters.AddWithValue("$fileSize", observationRead?.Size ?? file.Size);
                observation.Parameters.AddWithValue("$lastWriteTimeUtc", Format(observationRead?.LastWriteTimeUtc ?? file.LastWriteTimeUtc));
                await observation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // Without approval, the loop only records observations and existing references stay
            // active.
            if (!approveAsReferences)
            {
                continue;
            }

            // Supersedes active references of this algorithm that disagree with the new value. It
            // must run before the guarded insert below.
            await using (var observation = connection.CreateCommand())
            {
                observation.Transaction = transaction;
                observation.CommandText = """
                UPDATE file_digest_references
                SET superseded_at_utc = $approvedAtUtc
                WHERE file_id = $fileId AND algorithm = $algorithm
                  AND superseded_at_utc IS NULL AND lower(digest) != lower($digest);
                """;
                observation.Parameters.AddWithValue("$approvedAtUtc", Format(approvedAtUtc));
                observation.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                observation.Parameters.AddWithValue("$algorithm", (int)raw.Algorithm);
                observation.Parameters.AddWithValue("$digest", raw.Value);
                await observation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // Inserts the new reference only if no active one survives. An equal active reference
            // therefore keeps its original approval time and source.
            await using (var retireCurrent = connection.CreateCommand())
            {
                retireCurrent.Transaction = transaction;
                retireCurrent.CommandText = """
                INSERT INTO file_digest_references(
                    id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)
                SELECT $id, $fileId, $algorithm, $digest, $provenance, $source, $approvedAtUtc, NULL
                WHERE NOT EXISTS (
                    SELECT 1 FROM file_digest_references
                    WHERE file_id = $fileId AND algorithm = $algorithm AND superseded_at_utc IS NULL);
                """;
                retireCurrent.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
                retireCurrent.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
                retireCurrent.Parameters.AddWithValue("$algorithm", (int)raw.Algorithm);
                retireCurrent.Parameters.AddWithValue("$digest", raw.Value);
                retireCurrent.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Calculated);
                retireCurrent.Parameters.AddWithValue("$source", referenceSource);
                retireCurrent.Parameters.AddWithValue("$approvedAtUtc", Format(approvedAtUtc));
                await retireCurrent.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// True only when both digests are present and differ after normalization. A null change, or a
    /// change missing either digest, is not a replacement.
    /// </summary>
    private static bool IsReferenceReplacement(ApprovedVersionChange? change) =>
        change?.PreviousDigest is not null
        && change.ApprovedDigest is not null
        && change.PreviousDigest.Normalize() != change.ApprovedDigest.Normalize();

    /// <summary>
    /// Supersedes every active reference of the file across all algorithms, leaving it with no
    /// approved baseline until new references are inserted.
    /// </summary>
    private static async Task SupersedeAllActiveDigestReferencesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid fileId,
        DateTimeOffset supersededAtUtc,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE file_digest_references
            SET superseded_at_utc = $supersededAtUtc
            WHERE file_id = $fileId AND superseded_at_utc IS NULL;
            """;
        command.Parameters.AddWithValue("$supersededAtUtc", Format(supersededAtUtc));
        command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the approval as a file.approved audit event stamped with the change's own approval
    /// time. The payload carries both the SHA-256 fields and the general digests along with the
    /// reason.
    /// </summary>
    private static async Task InsertApprovedVersionAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        ApprovedVersionChange change,
        CancellationToken cancellationToken)
    {
        await InsertAuditEventAsync(
            connection,
            transaction,
            "file.approved",
            file.ArchiveId,
            file.Id,
            new
            {
                PreviousSha256 = change.PreviousSha256?.Value,
                ApprovedSha256 = change.ApprovedSha256?.Value,
                change.PreviousDigest,
                change.ApprovedDigest,
                change.Reason
            },
            change.ApprovedAtUtc,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects a media-validation result whose recorded source does not match the file record and,
    /// when a source digest is given, the stored current observation. It only reads and throws; it
    /// writes nothing.
    /// </summary>
    private static async Task ValidateMediaSourceBindingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        FileIntegrityRecord file,
        MediaValidationResult result,
        CancellationToken cancellationToken)
    {
        // The validator and policy id must not be null, empty or whitespace, and the policy
        // version must be 1 or higher. A version of 0 throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(result.Validator);
        ArgumentException.ThrowIfNullOrWhiteSpace(result.PolicyId);
        if (result.PolicyVersion < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(result), ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Catalog_LocationAwareCatalogStore_ValidateMediaSourceBindingAsync_AMediaValidationPolicy_Text));
        }

        var source = result.SourceDigest?.Normalize();
        // When no source file is given, its size and write time are taken from the source digest,
        // so a digest alone is enough to bind the result.
        var observedSource = result.SourceFile?.Normalize()
            ?? (source is null ? null : new MediaSourceFileObservation(source.FileSize, source.LastWriteTimeUtc));
        // The pattern binds before &&: Valid, Warning and Invalid results must carry source
        // evidence, while other states may carry none.
        if (result.State is ArchiveWitness.Core.Domain.MediaState.Valid
            or ArchiveWitness.Core.Domain.MediaState.Warning
            or ArchiveWitness.Core.Domain.MediaState.Invalid
            && observedSource is null)
        {
            throw new InvalidOperationException(ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Catalog_LocationAwareCatalogStore_ValidateMediaSourceBindingAsync_CurrentValidWarningOr_Text));
        }
        // Size and last write time must equal the in-memory record exactly. A file changed after
        // validation therefore causes a binding failure.
        if (observedSource is not null
            && (observedSource.FileSize != file.Size
                || observedSource.LastWriteTimeUtc != file.LastWriteTimeUtc))
        {
            throw new ArchiveWitness.Core.Services.MediaEvidenceBindingException(
                ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Catalog_LocationAwareCatalogStore_ValidateMediaSourceBindingAsync_TheFileSSize_Text));
        }
        // With no source digest, only the file-level check above applies.
        if (source is null)
        {
            return;
        }
        await using var sourceCheck = connection.CreateCommand();
        sourceCheck.Transaction = transaction;
        // The observation must be the named, still-current row for this file and algorithm, with
        // the digest compared exactly rather than through lower(). The stored files row must also
        // show the same size and write time as the validated file.
        sourceCheck.CommandText = """
            SELECT COUNT(*)
            FROM file_digest_observations AS observation
            JOIN files AS persisted_file ON persisted_file.id = observation.file_id
            WHERE observation.id = $observationId
              AND observation.file_id = $fileId
              AND observation.algorithm = $algorithm
              AND observation.digest = $digest
              AND observation.file_size = $fileSize
              AND observation.last_write_time_utc = $lastWriteTimeUtc
              AND observation.is_current = 1
              AND persisted_file.size = $fileSize
              AND persisted_file.last_write_time_utc = $lastWriteTimeUtc;
            """;
        sourceCheck.Parameters.AddWithValue("$observationId", source.ObservationId.ToString("D"));
        sourceCheck.Parameters.AddWithValue("$fileId", file.Id.ToString("D"));
        sourceCheck.Parameters.AddWithValue("$algorithm", (int)source.Algorithm);
        sourceCheck.Parameters.AddWithValue("$digest", source.Digest);
        // observedSource cannot be null here, because a non-null source always yields one through
        // the fallback above.
        sourceCheck.Parameters.AddWithValue("$fileSize", observedSource!.FileSize);
        sourceCheck.Parameters.AddWithValue("$lastWriteTimeUtc", Format(observedSource.LastWriteTimeUtc));
        var matches = Convert.ToInt64(
            await sourceCheck.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
        // The count must be exactly 1. Zero means the observation was retired, belongs to another
        // file, or the file changed since it was recorded.
        if (matches != 1)
        {
            throw new ArchiveWitness.Core.Services.MediaEvidenceBindingException(
                ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Catalog_LocationAwareCatalogStore_ValidateMediaSourceBindingAsync_TheFileSCurrent_Text));
        }
    }
}
