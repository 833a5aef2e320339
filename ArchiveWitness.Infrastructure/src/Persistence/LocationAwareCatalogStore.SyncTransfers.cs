/*
 * Carries archive sync evidence from a source file to its counterpart within a caller's SQLite
 * transaction, and rechecks a reviewed sync rename against the current catalog.
 * ReplaceSyncReferencesAsync retires the target's active digest references and inserts copies of
 * the source's, unless the two sets already match. TransferSyncMediaAsync copies the source's
 * current media validation onto the target and binds it to a current digest observation the two
 * files share. If the source has no validation but the target has history, it records a
 * not-checked result instead. ValidateSyncRenameAsync holds the database writer while
 * ReadReviewedRenameAsync reloads both files, their references and peer snapshots, and throws if
 * any of them differs from what was reviewed.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class LocationAwareCatalogStore
    : ICatalogStore,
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
    /// Replaces the target's active digest references with imported copies of the source
    /// references, using the caller's transaction so the supersede step and the inserts land
    /// together.
    /// </summary>
    private static async Task ReplaceSyncReferencesAsync(SqliteConnection connection, SqliteTransaction transaction, Guid target, IReadOnlyList<FileDigestReference> source, IReadOnlyList<FileDigestReference> previous, Guid jobId, DateTimeOffset atUtc, CancellationToken token)
    {
        // Skips all writes when the counts are equal and every source reference has a previous one
        // with the same algorithm and a case-insensitively equal digest. For example, source
        // SHA-256 "AB" against previous SHA-256 "ab" returns here.
        if (source.Count == previous.Count && source.All(reference => previous.Any(other => other.Algorithm == reference.Algorithm && string.Equals(other.Digest, reference.Digest, StringComparison.OrdinalIgnoreCase)))) return;
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Marks every still-active reference of the target as superseded at atUtc before any
        // insert, so afterwards only the rows inserted below are active.
        command.CommandText = "UPDATE file_digest_references SET superseded_at_utc=$at WHERE file_id=$file AND superseded_at_utc IS NULL;";
        command.Parameters.AddWithValue("$at", Format(atUtc));
        command.Parameters.AddWithValue("$file", target.ToString("D"));
        await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        // Reuses the same command, so $at and $file keep their values. $at is overwritten per row
        // below, which makes each new row's approval time come from its source reference rather
        // than from atUtc.
        command.CommandText = """
            INSERT INTO file_digest_references(id,file_id,algorithm,digest,provenance,source,approved_at_utc,superseded_at_utc)
            VALUES($id,$file,$algorithm,$digest,$provenance,$source,$at,NULL);
            """;
        // These parameters are added once without values and filled on each loop pass, so one
        // command serves every insert.
        command.Parameters.Add("$id", SqliteType.Text);
        command.Parameters.Add("$algorithm", SqliteType.Integer);
        command.Parameters.Add("$digest", SqliteType.Text);
        command.Parameters.AddWithValue("$provenance", (int)DigestEvidenceProvenance.Imported);
        command.Parameters.Add("$source", SqliteType.Text);
        foreach (var reference in source)
        {
            // Each inserted row gets a new version 7 GUID, which is time-ordered. The source
            // reference's own id is kept only inside the source text.
            command.Parameters["$id"].Value = Guid.CreateVersion7().ToString("D");
            command.Parameters["$algorithm"].Value = (int)reference.Algorithm;
            command.Parameters["$digest"].Value = reference.Digest;
            command.Parameters["$at"].Value = Format(reference.ApprovedAtUtc);
            // Records lineage in the source column: the original reference id, the file it
            // belonged to, this job and the original source text.
            command.Parameters["$source"].Value = string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_ReplaceSyncReferencesAsync_ArchiveSyncEvidenceInherited_Value), reference.Id, reference.FileId, jobId, reference.Source);
            await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes a media validation row for the target derived from the source's current media state.
    /// It throws MediaEvidenceBindingException when inherited evidence cannot be tied to a current
    /// target digest.
    /// </summary>
    private static async Task TransferSyncMediaAsync(SqliteConnection connection, SqliteTransaction transaction, FileIntegrityRecord target, Guid sourceId, ArchiveSyncCurrentFileState source, IReadOnlyList<FileDigestValue> targetDigests, Guid jobId, DateTimeOffset atUtc, CancellationToken token)
    {
        var inherited = source.Media?.Result;
        // With nothing to inherit, a row is written only if the target already has validation
        // history, so the not-checked placeholder below replaces it. A target with no history is
        // left untouched.
        if (inherited is null)
        {
            await using var history = connection.CreateCommand();
            history.Transaction = transaction;
            history.CommandText = "SELECT EXISTS(SELECT 1 FROM media_validations WHERE file_id=$file);";
            history.Parameters.AddWithValue("$file", target.Id.ToString("D"));
            // EXISTS yields 0 or 1, so 0 means the target has never been validated.
            if (Convert.ToInt32(await history.ExecuteScalarAsync(token).ConfigureAwait(false), CultureInfo.InvariantCulture) == 0) return;
        }
        MediaSourceDigestBinding? binding = null;
        if (inherited is not null)
        {
            // Picks the first target digest, in targetDigests order, whose algorithm and
            // case-insensitive value match any source digest. That order decides the binding when
            // several digests match.
            var matching = targetDigests.FirstOrDefault(digest => source.Digests.Any(other => other.Algorithm == digest.Algorithm && string.Equals(other.Value, digest.Value, StringComparison.OrdinalIgnoreCase)));
            if (matching is null) throw new MediaEvidenceBindingException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_TransferSyncMediaAsync_InheritedMediaNeedsMatching_Text));
            await using var history = connection.CreateCommand();
            history.Transaction = transaction;
            history.CommandText = "SELECT id FROM file_digest_observations WHERE file_id=$file AND algorithm=$algorithm AND digest=$digest AND is_current=1;";
            history.Parameters.AddWithValue("$file", target.Id.ToString("D"));
            history.Parameters.AddWithValue("$algorithm", (int)matching.Algorithm);
            history.Parameters.AddWithValue("$digest", matching.Value);
            // Requires a current observation row for that exact digest on the target. A missing
            // row yields null and throws.
            var observation = await history.ExecuteScalarAsync(token).ConfigureAwait(false) as string ?? throw new MediaEvidenceBindingException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_TransferSyncMediaAsync_InheritedMediaMustBind_Text));
            // The binding pins the result to that observation and to the target's size and last
            // write time, as read from the record at this point.
            binding = new MediaSourceDigestBinding(Guid.Parse(observation), matching.Algorithm, matching.Value, target.Size, target.LastWriteTimeUtc);
        }
        var lineageDiagnostic = string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_TransferSyncMediaAsync_ArchiveSyncCurrentMedia_provenance), sourceId, source.Media?.Id, jobId);
        // Starts from the inherited result or a Quick, NotChecked placeholder stamped at atUtc,
        // then overrides the read arrangement, binding, file observation and log path. The
        // diagnostic is prefixed with lineage naming the source file, its media record and this
        // job.
        var validation = (inherited ?? new MediaValidationResult(MediaState.NotChecked, MediaValidationLevel.Quick, LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncEvidence_TransferSyncMediaAsync_NoCurrentSourceMedia_Text), atUtc, TimeSpan.Zero, null, LegacyOperationText.Template(OperationReason.Catalog_ArchiveSyncMediaToolUnknown), null, "archive-sync-current-state", 1)) with
        {
            ReadArrangement = MediaReadArrangement.SeparateFilePass,
            SourceDigest = binding,
            SourceFile = new MediaSourceFileObservation(target.Size, target.LastWriteTimeUtc),
            JobLogFilePath = null,
            Diagnostic = lineageDiagnostic + " " + (inherited?.Diagnostic ?? LegacyOperationText.Template(OperationReason.Catalog_ArchiveSyncMediaToolUnknown))
        };
        // Updates the in-memory target record before the row is inserted, so both carry the same
        // state and diagnostic.
        target.InheritCurrentMediaValidation(validation.State, validation.Diagnostic);
        await InsertMediaValidationAsync(connection, transaction, target, validation, jobId, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the reviewed-rename checks while holding the database writer, so no other writer can
    /// change the checked rows meanwhile. The returned pair is discarded, so the method either
    /// completes or throws.
    /// </summary>
    public async Task ValidateSyncRenameAsync(PersistentJobItemRecord item, CancellationToken token)
    {
        await using var writer = await _database.AcquireWriterAsync(token).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(token).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // ResultJson must hold a serialized ArchiveCloneItemPlan.
        var plan = JsonSerializer.Deserialize<ArchiveCloneItemPlan>(item.ResultJson)!;
        await ReadReviewedRenameAsync(item, plan, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the source and target records only if the plan still describes a valid rename and
    /// nothing it was reviewed against has changed. Otherwise it throws InvalidOperationException.
    /// </summary>
    private async Task<(FileIntegrityRecord Source, FileIntegrityRecord Target)> ReadReviewedRenameAsync(PersistentJobItemRecord item, ArchiveCloneItemPlan plan, CancellationToken token)
    {
        var change = plan.SyncChange ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncRename_ReadReviewedRenameAsync_TheReviewedRenameIs_Text));
        // Shape checks: a rename with a RenameLeft or RenameRight action, both sides present, the
        // item's archive equal to the target's archive, and file ids matching the plan. The new
        // path must also be non-blank and differ from the target's current path.
        if (change.Rename is null || change.Action is not (ComparisonAction.RenameLeft or ComparisonAction.RenameRight) ||
            change.Source is null || change.Target is null || item.ArchiveId != change.Target.ArchiveId ||
            plan.SourceFileId != change.Source.FileId || plan.TargetFileId != change.Target.FileId ||
            string.IsNullOrWhiteSpace(plan.TargetRelativePath) || plan.TargetRelativePath == change.Target.RelativePath) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncRename_CommitSyncRenameAsync_ReviewedArchiveSyncRename_Text));
        var source = await GetFileAsync(plan.SourceFileId, token).ConfigureAwait(false) ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncRename_ReadReviewedRenameAsync_TheRenamedSourceWas_Text));
        var target = await GetFileAsync(plan.TargetFileId, token).ConfigureAwait(false) ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncRename_ReadReviewedRenameAsync_TheCounterpartWasRemoved_Text));
        // Peer snapshots are read through a separate store opened on the same database file.
        var peers = new SqlitePeerComparisonStore(_database.DatabasePath);
        var left = await peers.GetFileSnapshotAsync(source.Id, token).ConfigureAwait(false);
        var right = await peers.GetFileSnapshotAsync(target.Id, token).ConfigureAwait(false);
        var references = await GetActiveFileDigestReferencesAsync([source.Id, target.Id], token).ConfigureAwait(false);
        // Each file must still equal its reviewed snapshot, and its active references, compared in
        // Id order, must equal the reviewed lists. Both current states must be the same as
        // reviewed, and the planner must still allow the rename.
        if (!ReviewedArchiveFile.FromRecord(source).Equals(change.Source) || !ReviewedArchiveFile.FromRecord(target).Equals(change.Target) ||
            !references.Where(reference => reference.FileId == source.Id).OrderBy(reference => reference.Id).SequenceEqual(plan.References.OrderBy(reference => reference.Id)) ||
            !references.Where(reference => reference.FileId == target.Id).OrderBy(reference => reference.Id).SequenceEqual(change.TargetReferences.OrderBy(reference => reference.Id)) ||
            !ArchiveSyncEvidencePolicy.SameCurrentState(left.CurrentState, change.SourceState) || !ArchiveSyncEvidencePolicy.SameCurrentState(right.CurrentState, change.TargetState) ||
            !ArchiveSyncPlanner.CanRename(left, right)) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_SyncRename_ReadReviewedRenameAsync_RenameEvidenceChangedRefresh_Text));
        return (source, target);
    }

    /// <summary>
    /// Holds an archive's name, root path and volume identity, its creation and last-seen times
    /// kept as text, and its file count and total bytes.
    /// </summary>
    private sealed record ArchiveDeletionSnapshot(
        string Name,
        string RootPath,
        string VolumeIdentity,
        string CreatedAtUtc,
        string LastSeenAtUtc,
        long FileCount,
        long TotalBytes);
}
