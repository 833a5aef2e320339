/*
 * Helpers for applying checksum-manifest decisions on an open connection and transaction, so their
 * reads and writes take part in the caller's transaction. The archive's file list comes from the
 * inner store. VerifyManifestTargetAsync re-reads one file's row and throws when it no longer
 * qualifies. ManifestSameReadDigestsAsync gathers the file's current observed digests for
 * algorithms the manifest names. ReplaceImportedReferenceAsync stores a manifest digest as the
 * active reference, tagged with a source text built from the manifest name, line and optional job.
 */
using System.Globalization;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// The reads and writes that applying reviewed checksum-manifest decisions rests on.
/// </summary>
public sealed partial class LocationAwareCatalogStore
{
    /// <summary>Every catalogued file of the archive the decisions apply to.</summary>
    private Task<IReadOnlyList<FileIntegrityRecord>> GetManifestDecisionFilesAsync(ChecksumManifestApplyRequest request, CancellationToken cancellationToken)
        => _inner.GetFilesForArchiveAsync(request.ArchiveId, cancellationToken);

    /// <summary>
    /// Refuses a decision whose file no longer belongs to the archive, is no longer an expected
    /// file when one is required, or whose relocation was rejected unless adoption is allowed.
    /// </summary>
    private static async Task VerifyManifestTargetAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid archiveId,
        Guid fileId,
        bool requireExpectedLocation,
        CancellationToken cancellationToken,
        bool allowRejectedAdoption = false)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Filtering on archive too means a file that now sits in another archive returns no row
        // and is refused like a deleted one.
        command.CommandText = "SELECT location_role, relocation_review_state FROM files WHERE id = $file AND archive_id = $archive;";
        command.Parameters.AddWithValue("$file", fileId.ToString("D"));
        command.Parameters.AddWithValue("$archive", archiveId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Refusal has three causes: no row, a non-expected role when one is required, or a
        // rejected relocation when adoption is not allowed. With requireExpectedLocation false and
        // allowRejectedAdoption true, only a missing row refuses.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || (requireExpectedLocation && (LocationRole)reader.GetInt32(0) != LocationRole.Expected)
            || (!allowRejectedAdoption && (RelocationReviewState)reader.GetInt32(1) == RelocationReviewState.Rejected))
        {
            // All three causes give the same message, so a caller cannot tell which check failed.
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_VerifyManifestTargetAsync_AReviewedFileChanged_Text, false));
        }
    }

    /// <summary>
    /// The file's current observed digests of the configured algorithms (all algorithms when none
    /// are configured) that the manifest entries also name.
    /// </summary>
    private static async Task<IReadOnlyList<FileDigestValue>> ManifestSameReadDigestsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid fileId,
        IReadOnlyList<ChecksumManifestEntry> entries,
        IReadOnlyList<FileDigestAlgorithm> configuredAlgorithms,
        CancellationToken cancellationToken)
    {
        // A set, so entries naming the same algorithm twice count once.
        var named = entries.Select(static entry => entry.Algorithm).ToHashSet();
        var digests = new List<FileDigestValue>();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Rows come back ordered by the algorithm's stored numeric value, so the returned list
        // keeps that order.
        command.CommandText = "SELECT algorithm, digest FROM file_digest_observations WHERE file_id = $file AND is_current = 1 ORDER BY algorithm;";
        command.Parameters.AddWithValue("$file", fileId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var algorithm = (FileDigestAlgorithm)reader.GetInt32(0);
            // Example: entries name A and B, configured is [B], and current digests exist for A
            // and B, so only B is returned. With configured empty, both are returned.
            if (named.Contains(algorithm) && (configuredAlgorithms.Count == 0 || configuredAlgorithms.Contains(algorithm)))
                digests.Add(new FileDigestValue(algorithm, reader.GetString(1)).Normalize());
        }

        // Empty when the file has no current observation for any named and allowed algorithm.
        return digests;
    }

    /// <summary>
    /// Makes the manifest entry the file's active reference for its algorithm, superseding a
    /// different active one.
    /// </summary>
    private static async Task ReplaceImportedReferenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid fileId,
        ChecksumManifestEntry entry,
        string sourceName,
        DateTimeOffset appliedAtUtc,
        CancellationToken cancellationToken,
        Guid? presentationJobId = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The first statement supersedes an active reference only when its digest differs. The
        // insert then runs only if no active reference is left. Example: active "AB12" and entry
        // "ab12" compare equal under NOCASE, so nothing is superseded or inserted and the existing
        // reference keeps its approval time.
        command.CommandText = """
            UPDATE file_digest_references SET superseded_at_utc = $appliedAt
            WHERE file_id = $file AND algorithm = $algorithm AND superseded_at_utc IS NULL AND digest <> $digest COLLATE NOCASE;
            INSERT INTO file_digest_references(id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)
            SELECT $id, $file, $algorithm, $digest, $provenance, $source, $appliedAt, NULL
            WHERE NOT EXISTS (SELECT 1 FROM file_digest_references WHERE file_id = $file AND algorithm = $algorithm AND superseded_at_utc IS NULL);
            """;
        // A fresh id is bound even when the insert adds no row.
        command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
        command.Parameters.AddWithValue("$file", fileId.ToString("D"));
        command.Parameters.AddWithValue("$algorithm", (int)entry.Algorithm);
        // Stored lowercase; the comparison above ignores case, so digests that differ only in
        // letter case count as equal.
        command.Parameters.AddWithValue("$digest", entry.Digest.ToLowerInvariant());
        command.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Imported);
        command.Parameters.AddWithValue("$source", FormatManifestEvidenceSource(
            LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_ApplyChecksumManifestDecisionsAsync_ImportedExternalChecksumEvidence_Text, false), sourceName, entry, presentationJobId));
        // The same instant marks the old reference superseded and the new one approved.
        command.Parameters.AddWithValue("$appliedAt", Format(appliedAtUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Names where a manifest digest came from: the manifest, its line and the job that applied it.</summary>
    private static string FormatManifestEvidenceSource(string label, string sourceName, ChecksumManifestEntry entry, Guid? presentationJobId)
        => DigestEvidenceSource.ForJob(string.Create(CultureInfo.InvariantCulture, $"{label}: {sourceName}#{entry.SourceLine}"), presentationJobId);
}
