using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// A reviewed choice that one side's version is the wanted one: the target file's active checksum
/// references are superseded by copies of the source file's, in one transaction, after everything
/// the reviewer saw (link revision, mapping, both files and both reference sets) is checked again.
/// The target's bytes are not touched, so a target holding other content is then a mismatch.
/// </summary>
public sealed partial class SqlitePeerComparisonStore
{
    private const string DesiredVersionEvent = "peer.desired_version_adopted";

    public async Task<PeerDesiredVersionResult> AdoptPeerDesiredVersionAsync(PeerDesiredVersionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureIdentifier(request.DecisionId, nameof(request.DecisionId));
        if (request.ConfirmedAtUtc == default)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheDesiredVersionDecision_Text, false));
        }

        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        // A decision already stored is reported, not applied twice.
        await using (var applied = connection.CreateCommand())
        {
            applied.Transaction = transaction;
            applied.CommandText = "SELECT json_extract(payload_json, '$.SupersededReferences'), json_extract(payload_json, '$.AdoptedReferences') FROM audit_events WHERE event_type = $type AND json_extract(payload_json, '$.DecisionId') = $decision LIMIT 1;";
            applied.Parameters.AddWithValue("$type", DesiredVersionEvent);
            applied.Parameters.AddWithValue("$decision", request.DecisionId.ToString("D"));
            await using var reader = await applied.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return new PeerDesiredVersionResult(true, true, reader.IsDBNull(0) ? 0 : reader.GetInt32(0), reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheDesiredVersionDecision_Text_Variant2, false));
            }
        }

        var link = await GetLinkAsync(connection, transaction, request.LinkId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_ThePeerLinkNo_Text, false));
        if (link.UpdatedAtUtc != request.ReviewedLinkUpdatedAtUtc)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_ThePeerLinkOr_Text, false));
        }
        var (expectedSource, expectedTarget) = request.SourceSide == PeerComparisonSideKind.Left
            ? (link.LeftArchiveId, link.RightArchiveId)
            : (link.RightArchiveId, link.LeftArchiveId);
        if (request.SourceArchiveId != expectedSource || request.TargetArchiveId != expectedTarget)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheReviewedSourceTarget_Text, false));
        }

        await using (var mapping = connection.CreateCommand())
        {
            mapping.Transaction = transaction;
            mapping.CommandText = "SELECT COUNT(*) FROM peer_subtree_mappings WHERE id = $mapping AND link_id = $link;";
            mapping.Parameters.AddWithValue("$mapping", request.MappingId.ToString("D"));
            mapping.Parameters.AddWithValue("$link", request.LinkId.ToString("D"));
            if (Convert.ToInt64(await mapping.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
            {
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheReviewedPeerMapping_Text, false));
            }
        }

        if (!await FileIsAsync(connection, transaction, request.SourceFileId, request.SourceArchiveId, request.SourceRelativePath, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheReviewedSourceFile_Text, false));
        }
        if (!await FileIsAsync(connection, transaction, request.TargetFileId, request.TargetArchiveId, request.TargetRelativePath, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheReviewedTargetFile_Text, false));
        }

        var sourceReferences = await ReadActiveReferencesAsync(connection, transaction, request.SourceFileId, cancellationToken).ConfigureAwait(false);
        var targetReferences = await ReadActiveReferencesAsync(connection, transaction, request.TargetFileId, cancellationToken).ConfigureAwait(false);
        if (sourceReferences.Count == 0)
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_AReviewedPeerFile_Text, false));
        }
        if (!SameDigests(sourceReferences, request.ReviewedSourceReferences) || !SameDigests(targetReferences, request.ReviewedTargetReferences))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheReviewedFilesAre_Text, false));
        }

        var atUtc = request.ConfirmedAtUtc;
        await using (var supersede = connection.CreateCommand())
        {
            supersede.Transaction = transaction;
            supersede.CommandText = "UPDATE file_digest_references SET superseded_at_utc = $at WHERE file_id = $file AND superseded_at_utc IS NULL;";
            supersede.Parameters.AddWithValue("$at", Format(atUtc));
            supersede.Parameters.AddWithValue("$file", request.TargetFileId.ToString("D"));
            await supersede.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        var referenceSource = string.Concat(
            LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_AcceptedFromPeerLink_Text, false),
            " ", link.Name, " (", request.SourceRelativePath, ")");
        foreach (var reference in sourceReferences)
        {
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
                INSERT INTO file_digest_references(id, file_id, algorithm, digest, provenance, source, approved_at_utc, superseded_at_utc)
                VALUES ($id, $file, $algorithm, $digest, $provenance, $source, $approved, NULL);
                """;
            insert.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            insert.Parameters.AddWithValue("$file", request.TargetFileId.ToString("D"));
            insert.Parameters.AddWithValue("$algorithm", (int)reference.Algorithm);
            insert.Parameters.AddWithValue("$digest", reference.Value);
            insert.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.PeerAcceptedVersion);
            insert.Parameters.AddWithValue("$source", referenceSource);
            insert.Parameters.AddWithValue("$approved", Format(atUtc));
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The approved digest follows the target's current algorithm where the source has it, so
        // the target's own reads compare against the adopted version.
        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            update.CommandText = """
                UPDATE files SET
                    approved_digest_algorithm = COALESCE(
                        (SELECT algorithm FROM file_digest_references WHERE file_id = $file AND superseded_at_utc IS NULL AND algorithm = files.current_digest_algorithm),
                        (SELECT algorithm FROM file_digest_references WHERE file_id = $file AND superseded_at_utc IS NULL ORDER BY algorithm LIMIT 1)),
                    approved_digest = COALESCE(
                        (SELECT digest FROM file_digest_references WHERE file_id = $file AND superseded_at_utc IS NULL AND algorithm = files.current_digest_algorithm),
                        (SELECT digest FROM file_digest_references WHERE file_id = $file AND superseded_at_utc IS NULL ORDER BY algorithm LIMIT 1)),
                    approved_at_utc = $at
                WHERE id = $file;
                UPDATE files SET checksum_state = CASE
                        WHEN current_digest IS NULL THEN checksum_state
                        WHEN current_digest_algorithm = approved_digest_algorithm AND lower(current_digest) = lower(approved_digest) THEN $match
                        ELSE $mismatch END,
                    last_error = CASE WHEN current_digest IS NOT NULL AND NOT (current_digest_algorithm = approved_digest_algorithm AND lower(current_digest) = lower(approved_digest)) THEN $note ELSE last_error END
                WHERE id = $file;
                """;
            update.Parameters.AddWithValue("$file", request.TargetFileId.ToString("D"));
            update.Parameters.AddWithValue("$at", Format(atUtc));
            update.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
            update.Parameters.AddWithValue("$mismatch", (int)ChecksumState.Mismatch);
            update.Parameters.AddWithValue("$note", LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheTargetSEarlier_Text, false));
            await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await InsertAuditEventAsync(connection, transaction, Guid.CreateVersion7(), DesiredVersionEvent, request.TargetArchiveId, request.TargetFileId, new
        {
            DecisionId = request.DecisionId.ToString("D"),
            request.LinkId,
            request.MappingId,
            request.SourceSide,
            request.SourceArchiveId,
            request.SourceFileId,
            request.SourceRelativePath,
            request.TargetRelativePath,
            PreviousReferences = targetReferences,
            AdoptedReferenceValues = sourceReferences,
            SupersededReferences = targetReferences.Count,
            AdoptedReferences = sourceReferences.Count,
            request.JobId,
            Reason = LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_TheUserExplicitlyChose_Text, false),
        }, atUtc, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new PeerDesiredVersionResult(true, false, targetReferences.Count, sourceReferences.Count,
            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Comparison_SqlitePeerComparisonStore_AdoptPeerDesiredVersionAsync_MadeTheDesiredVersion_Text, false),
                request.TargetRelativePath, request.SourceRelativePath, link.Name));
    }

    private static async Task<bool> FileIsAsync(SqliteConnection connection, SqliteTransaction transaction, Guid fileId, Guid archiveId, string relativePath, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM files WHERE id = $id AND archive_id = $archive AND relative_path = $path COLLATE NOCASE;";
        command.Parameters.AddWithValue("$id", fileId.ToString("D"));
        command.Parameters.AddWithValue("$archive", archiveId.ToString("D"));
        command.Parameters.AddWithValue("$path", relativePath);
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1;
    }

    private static async Task<IReadOnlyList<FileDigestValue>> ReadActiveReferencesAsync(SqliteConnection connection, SqliteTransaction transaction, Guid fileId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT algorithm, digest FROM file_digest_references WHERE file_id = $file AND superseded_at_utc IS NULL ORDER BY algorithm;";
        command.Parameters.AddWithValue("$file", fileId.ToString("D"));
        var values = new List<FileDigestValue>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            values.Add(new FileDigestValue((FileDigestAlgorithm)reader.GetInt32(0), reader.GetString(1)));
        }
        return values;
    }

    /// <summary>Equal sets of (algorithm, digest), digests compared without regard to case.</summary>
    private static bool SameDigests(IReadOnlyList<FileDigestValue> stored, IReadOnlyList<FileDigestValue>? reviewed)
    {
        var left = stored.Select(static value => (value.Algorithm, Value: value.Value.ToLowerInvariant())).ToHashSet();
        var right = (reviewed ?? []).Select(static value => (value.Algorithm, Value: value.Value.ToLowerInvariant())).ToHashSet();
        return left.SetEquals(right);
    }
}
