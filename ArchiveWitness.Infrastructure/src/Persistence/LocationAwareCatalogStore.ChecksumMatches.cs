/*
 * Finds the files in one archive whose recorded digests match any of the requested checksums, and
 * ranks each hit by how strong its evidence is. The requested values are normalized and
 * de-duplicated. Then one query runs per checksum on a shared connection. Rows are merged into a
 * dictionary keyed by file, algorithm and digest, which keeps the strongest and then the newest
 * evidence for each key. The merged results are sorted for the caller.
 */
using System.Runtime.CompilerServices;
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
    public async Task<IReadOnlyList<FileFinderChecksumMatch>> FindChecksumMatchesAsync(
        Guid archiveId,
        IReadOnlyList<FileDigestValue> checksums,
        CancellationToken cancellationToken)
    {
        if (archiveId == Guid.Empty)
        {
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_FindChecksumMatchesAsync_ATargetArchiveIs_Text, false),
                nameof(archiveId));
        }
        ArgumentNullException.ThrowIfNull(checksums);
        // Normalizing before Distinct makes variants of one checksum collapse into a single query.
        // An empty input returns an empty list without opening a connection.
        var requested = checksums.Select(value => value.Normalize()).Distinct().ToArray();
        if (requested.Length == 0)
        {
            return [];
        }

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // One entry per file and checksum, so a file matched by several evidence rows for the same
        // digest appears once.
        var matches = new Dictionary<
            (Guid FileId, FileDigestAlgorithm Algorithm, string Value), FileFinderChecksumMatch>();
        foreach (var requestedChecksum in requested)
        {
            await using var command = connection.CreateCommand();
            // Strength 0 is current observations, 1 is active references, and 2 covers both
            // non-current observations and superseded references. The digest comparison ignores
            // case. Only present, non-excluded files in the target archive qualify.
            command.CommandText = """
WITH matching_evidence AS (
    SELECT file_id, algorithm, digest, 0 AS strength, observed_at_utc AS evidence_at_utc
    FROM file_digest_observations
    WHERE is_current = 1
    UNION ALL
    SELECT file_id, algorithm, digest, 1 AS strength, approved_at_utc AS evidence_at_utc
    FROM file_digest_references
    WHERE superseded_at_utc IS NULL
    UNION ALL
    SELECT file_id, algorithm, digest, 2 AS strength, observed_at_utc AS evidence_at_utc
    FROM file_digest_observations
    WHERE is_current = 0
    UNION ALL
    SELECT file_id, algorithm, digest, 2 AS strength, approved_at_utc AS evidence_at_utc
    FROM file_digest_references
    WHERE superseded_at_utc IS NOT NULL
)
SELECT file.id, file.archive_id, file.relative_path, file.size,
       file.location_role, file.scope_treatment, file.presence_state,
       evidence.algorithm, evidence.digest, evidence.strength, evidence.evidence_at_utc
FROM matching_evidence AS evidence
INNER JOIN files AS file ON file.id = evidence.file_id
WHERE file.archive_id = $archiveId
  AND file.presence_state = $present
  AND file.scope_treatment <> $excluded
  AND evidence.algorithm = $algorithm
  AND evidence.digest = $digest COLLATE NOCASE
ORDER BY evidence.strength, evidence.evidence_at_utc DESC,
         file.relative_path COLLATE NOCASE, file.id;
""";
            // The archive id is bound as hyphenated text, so it must match the stored form of
            // files.archive_id.
            command.Parameters.AddWithValue("$archiveId", archiveId.ToString("D"));
            command.Parameters.AddWithValue(
                "$present", (int)PresenceState.Present);
            command.Parameters.AddWithValue(
                "$excluded", (int)FileScopeTreatment.Excluded);
            command.Parameters.AddWithValue("$algorithm", (int)requestedChecksum.Algorithm);
            command.Parameters.AddWithValue("$digest", requestedChecksum.Value);
            await using var reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var file = ReadFileFinderFile(reader);
                // Normalizing the read digest gives every row for one logical checksum the same
                // dictionary key.
                var checksum = new FileDigestValue(
                    (FileDigestAlgorithm)reader.GetInt32(7), reader.GetString(8)).Normalize();
                // A lower numeric strength means stronger evidence; the replacement test below
                // relies on that order.
                var strength = (FileFinderEvidenceStrength)reader.GetInt32(9);
                DateTimeOffset? evidenceAt = reader.IsDBNull(10)
                    ? null
                    : Parse(reader.GetString(10));
                var match = new FileFinderChecksumMatch(file, checksum, strength, evidenceAt);
                var key = (file.FileId, match.Checksum.Algorithm, match.Checksum.Value);
                // For example, an existing strength 2 entry is replaced by a strength 0 row. With
                // equal strength, a later timestamp wins. A lifted comparison involving a null
                // time is false, so a null-time row never displaces an equal-strength entry, and
                // an equal-strength entry with a null time is never displaced.
                if (!matches.TryGetValue(key, out var existing) || match.Strength < existing.Strength ||
                    (match.Strength == existing.Strength && match.EvidenceAtUtc > existing.EvidenceAtUtc))
                {
                    matches[key] = match;
                }
            }
        }

        // The final order drops evidence time and sorts by strength, then path ignoring case, then
        // algorithm, so a file matched by two algorithms appears twice in a row.
        return matches.Values
            .OrderBy(match => match.Strength)
            .ThenBy(match => match.File.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(match => match.Checksum.Algorithm)
            .ToArray();
    }
}
