/*
 * Stores per-archive digest algorithm policies and reads per-file digest evidence from the SQLite
 * catalog. Setting a policy works through each archive in one transaction, taken while holding the
 * database writer: it replaces the archive's algorithm rows, updates the archive's digest mode
 * columns, re-derives every file's approved and current digest and checksum state from the primary
 * algorithm's evidence, and writes an audit event. After the commit it refreshes duplicate states
 * for each archive. The read methods return observations and references, and display rows that
 * merge current observations with active references, meaning references whose superseded_at_utc is
 * NULL. Reads over many file ids are split into batches of 400.
 */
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
    public async Task SetArchiveHashPoliciesAsync(
        IReadOnlyCollection<Guid> archiveIds,
        DigestAlgorithmPolicy policy,
        DateTimeOffset changedAtUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(archiveIds);
        ArgumentNullException.ThrowIfNull(policy);
        // Duplicate ids are removed so each archive is rewritten and audited once. An empty
        // collection returns before the writer is acquired or a connection is opened.
        var distinctArchiveIds = archiveIds.Distinct().ToArray();
        if (distinctArchiveIds.Length == 0) return;
        // Every value written below comes from this normalized policy: Primary, Secondary,
        // AllAlgorithms and PreferenceMode.
        var normalized = policy.Normalize();
        // The writer is acquired before the connection and transaction are opened. It is released
        // explicitly after the commit, so the duplicate refresh calls at the end run without it.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        foreach (var archiveId in distinctArchiveIds)
        {
            // The archive's existing algorithm rows are deleted first, so the insert loop replaces
            // the stored set rather than adding to it.
            await using (var delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM archive_hash_algorithms WHERE archive_id = $archiveId;";
                delete.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
                await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            foreach (var algorithm in normalized.AllAlgorithms)
            {
                await using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO archive_hash_algorithms(archive_id, algorithm, changed_at_utc, is_primary)
                    VALUES ($archiveId, $algorithm, $changedAtUtc, $isPrimary);
                    """;
                insert.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
                insert.Parameters.AddWithValue("$algorithm", (int)algorithm);
                insert.Parameters.AddWithValue("$changedAtUtc", Format(changedAtUtc));
                // is_primary is true only for the row whose algorithm equals normalized.Primary.
                insert.Parameters.AddWithValue("$isPrimary", algorithm == normalized.Primary);
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = """
                    UPDATE archives SET secondary_digest_mode = $mode,
                                        digest_preference_mode = $preferenceMode WHERE id = $archiveId;
                    """;
                update.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
                // secondary_digest_mode is a flag. An empty Secondary list stores 0, and any
                // secondary algorithm stores 1.
                update.Parameters.AddWithValue("$mode", normalized.Secondary.Count > 0 ? 1 : 0);
                update.Parameters.AddWithValue("$preferenceMode", (int)normalized.PreferenceMode);
                // Exactly one archive row must change. Zero rows means the id matches no archive.
                // The throw leaves the transaction uncommitted, so disposing it rolls back the
                // work already done for every archive in this call.
                if (await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SetArchiveHashPoliciesAsync_TheArchiveNoLonger_Text));
                }
            }
            // Re-derive approval state under the new primary from the retained authoritative
            // rows only, inside the same transaction as the policy change.
            await using (var refresh = connection.CreateCommand())
            {
                // Every file in the archive is recomputed using only the primary algorithm. A file
                // with no active reference for that algorithm gets NULL approved columns, and one
                // with no current observation gets NULL current columns and NeedsVerification.
                // checksum_state is decided in order: no current observation gives NotChecked; an
                // observation but no active reference gives BaselineCreated; otherwise the newest
                // current observation's digest is compared with the reference digest, ignoring
                // case. For example, an observation "AB12" against a reference "ab12" gives Match.
                refresh.Transaction = transaction;
                refresh.CommandText = """
                    UPDATE files
                    SET approved_digest_algorithm = CASE WHEN EXISTS (
                            SELECT 1 FROM file_digest_references AS r
                            WHERE r.file_id = files.id AND r.algorithm = $primary
                              AND r.superseded_at_utc IS NULL)
                        THEN $primary ELSE NULL END,
                        approved_digest = (
                            SELECT r.digest FROM file_digest_references AS r
                            WHERE r.file_id = files.id AND r.algorithm = $primary
                              AND r.superseded_at_utc IS NULL),
                        current_digest_algorithm = CASE WHEN EXISTS (
                            SELECT 1 FROM file_digest_observations AS o
                            WHERE o.file_id = files.id AND o.algorithm = $primary
                              AND o.is_current = 1)
                        THEN $primary ELSE NULL END,
                        current_digest = (
                            SELECT o.digest FROM file_digest_observations AS o
                            WHERE o.file_id = files.id AND o.algorithm = $primary
                              AND o.is_current = 1
                            ORDER BY o.observed_at_utc DESC LIMIT 1),
                        verification_requirement = CASE WHEN EXISTS (
                            SELECT 1 FROM file_digest_observations AS o
                            WHERE o.file_id = files.id AND o.algorithm = $primary
                              AND o.is_current = 1)
                        THEN $current ELSE $needsVerification END,
                        checksum_state = CASE
                            WHEN NOT EXISTS (
                                SELECT 1 FROM file_digest_observations AS o
                                WHERE o.file_id = files.id AND o.algorithm = $primary
                                  AND o.is_current = 1)
                            THEN $notChecked
                            WHEN NOT EXISTS (
                                SELECT 1 FROM file_digest_references AS r
                                WHERE r.file_id = files.id AND r.algorithm = $primary
                                  AND r.superseded_at_utc IS NULL)
                            THEN $baselineCreated
                            WHEN lower((SELECT o.digest FROM file_digest_observations AS o
                                        WHERE o.file_id = files.id AND o.algorithm = $primary
                                          AND o.is_current = 1
                                        ORDER BY o.observed_at_utc DESC LIMIT 1)) =
                                 lower((SELECT r.digest FROM file_digest_references AS r
                                        WHERE r.file_id = files.id AND r.algorithm = $primary
                                          AND r.superseded_at_utc IS NULL))
                            THEN $match ELSE $mismatch END
                    WHERE archive_id = $archiveId;
                    """;
                refresh.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
                // Enum values are bound as integers, matching how the algorithm and state columns
                // are compared and stored in the statement above.
                refresh.Parameters.AddWithValue("$primary", (int)normalized.Primary);
                refresh.Parameters.AddWithValue("$current", (int)VerificationRequirement.Current);
                refresh.Parameters.AddWithValue("$needsVerification", (int)VerificationRequirement.NeedsVerification);
                refresh.Parameters.AddWithValue("$notChecked", (int)ChecksumState.NotChecked);
                refresh.Parameters.AddWithValue("$baselineCreated", (int)ChecksumState.BaselineCreated);
                refresh.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
                refresh.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
                await refresh.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // The audit event is written on the same connection and transaction, so it commits or
            // rolls back together with the policy change for this archive.
            await InsertAuditEventAsync(
                    connection,
                    transaction,
                    "archive.hash_policy.changed",
                    archiveId,
                    null,
                    new
                    {
                        primaryAlgorithm = normalized.Primary.ToString(),
                        secondaryAlgorithms = normalized.Secondary.Select(algorithm => algorithm.ToString()).ToArray(),
                        diversity = "AutomaticStorageAware",
                        preferenceMode = LegacyOperationText.Template(OperationReason.Catalog_AlwaysUseLatestDigest)
                    },
                    changedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // The commit covers all archives at once. A failure on any archive leaves none of them
        // changed.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await writer.DisposeAsync().ConfigureAwait(false);
        // Duplicate states are refreshed one archive at a time after the commit, outside the
        // transaction. If a refresh fails, the committed policy changes remain.
        foreach (var archiveId in distinctArchiveIds)
        {
            await RefreshDuplicateStatesAsync(archiveId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns every observation for the file, both current and no longer current. Newest
    /// observations come first, and ties are ordered by algorithm. An unknown file id yields an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<FileDigestObservation>> GetFileDigestObservationsAsync(
        Guid fileId,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The column order in this SELECT fixes the reader ordinals 0 to 9 used in the mapping
        // below.
        command.CommandText = """
            SELECT id, file_id, algorithm, digest, provenance, source, observed_at_utc,
                   file_size, last_write_time_utc, is_current
            FROM file_digest_observations
            WHERE file_id = $fileId
            ORDER BY observed_at_utc DESC, algorithm;
            """;
        command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
        var values = new List<FileDigestObservation>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Timestamps are stored as text and converted back through Parse. is_current is read
            // as a boolean.
            values.Add(new FileDigestObservation(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                (FileDigestAlgorithm)reader.GetInt32(2),
                reader.GetString(3),
                (DigestEvidenceProvenance)reader.GetInt32(4),
                reader.GetString(5),
                Parse(reader.GetString(6)),
                reader.GetInt64(7),
                Parse(reader.GetString(8)),
                reader.GetBoolean(9)));
        }

        return values;
    }

    /// <summary>
    /// Returns all references for the file, superseded ones included, with the most recently
    /// approved first.
    /// </summary>
    public async Task<IReadOnlyList<FileDigestReference>> GetFileDigestReferencesAsync(
        Guid fileId,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc
            FROM file_digest_references
            WHERE file_id = $fileId
            ORDER BY approved_at_utc DESC, algorithm;
            """;
        command.Parameters.AddWithValue("$fileId", fileId.ToString("D"));
        var values = new List<FileDigestReference>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A NULL superseded_at_utc marks an active reference and maps to a null
            // SupersededAtUtc.
            values.Add(new FileDigestReference(
                Guid.Parse(reader.GetString(0)),
                Guid.Parse(reader.GetString(1)),
                (FileDigestAlgorithm)reader.GetInt32(2),
                reader.GetString(3),
                (DigestEvidenceProvenance)reader.GetInt32(4),
                reader.GetString(5),
                Parse(reader.GetString(6)),
                reader.IsDBNull(7) ? null : Parse(reader.GetString(7))));
        }

        return values;
    }

    public async Task<IReadOnlyList<FileDigestDisplayValue>> GetFileDigestDisplayValuesAsync(
        IReadOnlyCollection<Guid> fileIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        // Duplicate ids and Guid.Empty are dropped. An empty result returns an empty list without
        // opening a connection.
        var ids = fileIds.Distinct().Where(id => id != Guid.Empty).ToArray();
        if (ids.Length == 0)
        {
            return [];
        }

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var values = new List<FileDigestDisplayValue>();
        // This set spans all batches. It keeps the first row seen for each file and algorithm
        // pair.
        var seen = new HashSet<(Guid FileId, FileDigestAlgorithm Algorithm)>();
        // Batches of 400 ids bound how many parameters each statement carries. Each batch builds
        // its own command, so the parameter names restart at $fileId0.
        foreach (var requestedIds in ids.Chunk(400))
        {
            await using var command = connection.CreateCommand();
            var parameters = requestedIds
                .Select((_, index) => $"$fileId{index}")
                .ToArray();
            // The same parameter names appear in both IN lists and are bound only once. The union
            // gives current observations the flag 1 and active references the flag 0. The ORDER BY
            // places, for each file and algorithm, the current observation before the reference
            // and the newest evidence first. Every row also carries whether an active reference
            // exists and that reference's digest.
            command.CommandText = $"""
                SELECT evidence.file_id, evidence.algorithm, evidence.digest,
                       evidence.is_current_observation,
                       EXISTS (
                           SELECT 1 FROM file_digest_references AS active_reference
                           WHERE active_reference.file_id = evidence.file_id
                             AND active_reference.algorithm = evidence.algorithm
                             AND active_reference.superseded_at_utc IS NULL
                       ) AS has_accepted_reference,
                       (
                           SELECT active_reference.digest FROM file_digest_references AS active_reference
                           WHERE active_reference.file_id = evidence.file_id
                             AND active_reference.algorithm = evidence.algorithm
                             AND active_reference.superseded_at_utc IS NULL
                           LIMIT 1
                       ) AS accepted_reference_digest
                FROM (
                    SELECT file_id, algorithm, digest, 1 AS is_current_observation,
                           observed_at_utc AS evidence_at_utc
                    FROM file_digest_observations
                    WHERE is_current = 1 AND file_id IN ({string.Join(", ", parameters)})
                    UNION ALL
                    SELECT file_id, algorithm, digest, 0 AS is_current_observation,
                           approved_at_utc AS evidence_at_utc
                    FROM file_digest_references
                    WHERE superseded_at_utc IS NULL AND file_id IN ({string.Join(", ", parameters)})
                ) AS evidence
                ORDER BY file_id, algorithm, is_current_observation DESC, evidence_at_utc DESC;
                """;
            for (var index = 0; index < requestedIds.Length; index++)
            {
                command.Parameters.AddWithValue(parameters[index], requestedIds[index].ToString("D"));
            }

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var fileId = Guid.Parse(reader.GetString(0));
                var algorithm = (FileDigestAlgorithm)reader.GetInt32(1);
                // Only the first row for each pair is kept, so a current observation takes
                // priority over a reference. For example, an observation "aa" and a reference "bb"
                // produce one value: digest "aa", current true, has reference true, accepted
                // digest "bb". A file with only a reference shows that reference's digest with
                // current false.
                if (!seen.Add((fileId, algorithm)))
                {
                    continue;
                }

                values.Add(new FileDigestDisplayValue(
                    fileId,
                    algorithm,
                    reader.GetString(2),
                    reader.GetBoolean(3),
                    reader.GetBoolean(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5)));
            }
        }

        return values;
    }

    /// <summary>
    /// Returns only active references for the given files. The rows are ordered by file and
    /// algorithm within each batch of 400 and appended batch by batch.
    /// </summary>
    public async Task<IReadOnlyList<FileDigestReference>> GetActiveFileDigestReferencesAsync(
        IReadOnlyCollection<Guid> fileIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        // The filtering matches GetFileDigestDisplayValuesAsync: duplicates and Guid.Empty are
        // removed, and empty input returns an empty list without a query.
        var ids = fileIds.Distinct().Where(id => id != Guid.Empty).ToArray();
        if (ids.Length == 0)
        {
            return [];
        }

        var values = new List<FileDigestReference>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var requestedIds in ids.Chunk(400))
        {
            await using var command = connection.CreateCommand();
            var parameters = requestedIds
                .Select((_, index) => $"$fileId{index}")
                .ToArray();
            // The column order here must match the ordinals read by ReadDigestReference.
            command.CommandText = $"""
                SELECT id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc
                FROM file_digest_references
                WHERE superseded_at_utc IS NULL AND file_id IN ({string.Join(", ", parameters)})
                ORDER BY file_id, algorithm;
                """;
            for (var index = 0; index < requestedIds.Length; index++)
            {
                command.Parameters.AddWithValue(parameters[index], requestedIds[index].ToString("D"));
            }

            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                values.Add(ReadDigestReference(reader));
            }
        }

        return values;
    }

    /// <summary>
    /// Collects every active reference for the files of one archive. The join through
    /// files.archive_id finds them, so references belong to an archive only through their file row.
    /// </summary>
    public async Task<IReadOnlyList<FileDigestReference>> GetActiveArchiveDigestReferencesAsync(Guid archiveId, CancellationToken cancellationToken)
    {
        // An empty archive id is rejected with an ArgumentException before any connection is
        // opened.
        if (archiveId == Guid.Empty) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_GetActiveArchiveDigestReferencesAsync_AnArchiveIdentifierIs_Text), nameof(archiveId));
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The reference columns are listed in the order ReadDigestReference expects. The joined
        // file row is used only for filtering.
        command.CommandText = """
            SELECT reference.id, reference.file_id, reference.algorithm, reference.digest,
                   reference.provenance, reference.source, reference.approved_at_utc,
                   reference.superseded_at_utc
            FROM file_digest_references AS reference
            JOIN files AS file ON file.id = reference.file_id
            WHERE file.archive_id = $archiveId AND reference.superseded_at_utc IS NULL
            ORDER BY reference.file_id, reference.algorithm;
            """;
        command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
        var values = new List<FileDigestReference>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            values.Add(ReadDigestReference(reader));
        }
        return values;
    }

    /// <summary>
    /// This mapping is shared by the active-reference queries and depends on the column order id,
    /// file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc. A NULL
    /// superseded_at_utc becomes null.
    /// </summary>
    private static FileDigestReference ReadDigestReference(SqliteDataReader reader) => new(
        Guid.Parse(reader.GetString(0)),
        Guid.Parse(reader.GetString(1)),
        (FileDigestAlgorithm)reader.GetInt32(2),
        reader.GetString(3),
        (DigestEvidenceProvenance)reader.GetInt32(4),
        reader.GetString(5),
        Parse(reader.GetString(6)),
        reader.IsDBNull(7) ? null : Parse(reader.GetString(7)));
}
