/*
 * Holds a prepared sync-copy plan, whose rows sit in a sync_copy_plan table on its own SQLite
 * connection, and turns it into a persisted job. Callers read per-archive space needs and review
 * pages from those rows. They then call SaveJobAsync, which checks the job definition and claims
 * against the plan and takes the database writer. Inside one transaction it re-checks every row
 * against the live catalog and copies the rows into job_items. Every public operation goes through
 * RunAsync, so one gate serializes use of the shared connection and DisposeAsync, which closes the
 * connection, ends further use.
 */
#pragma warning disable IDE0005
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore
{
    private sealed partial class SyncCopyPlan(SqliteDatabaseRuntime database, SqliteConnection connection, PeerArchiveLink link, ArchiveCatalog left, ArchiveCatalog right, long files, long bytes, long unchanged, long replacements, long removals, long authorityChanges, long evidenceUpdates, long renames, long mismatchingSources) : IArchiveSyncCopyPlan, IPreparedJobPlan, IAsyncDisposable
    {
        /// <summary>
        /// The counts are fixed when the plan is constructed; these properties only expose them.
        /// </summary>
        public long Files => files;
        public long Bytes => bytes;
        public long Unchanged => unchanged;
        public long Replacements => replacements;
        public long Removals => removals;
        public long AuthorityChanges => authorityChanges;
        public long EvidenceUpdates => evidenceUpdates;
        public long Renames => renames;
        public long MismatchingSources => mismatchingSources;
        /// <summary>
        /// Unlike the counts, these two are read from the link on each access, and SaveJobAsync
        /// compares them to both the definition and the link.
        /// </summary>
        public ArchiveDeleteMode RemovalMode => link.RemovalMode;
        public bool SyncArchiveStatus => link.SyncArchiveStatus;
        public Task<IReadOnlyList<ArchiveSyncSpaceRequirement>> ReadSpaceRequirementsAsync(CancellationToken cancellationToken) => RunAsync<IReadOnlyList<ArchiveSyncSpaceRequirement>>(async () =>
        {
            await using var command = connection.CreateCommand();
            // Actions 6 to 11 are left out, so they add nothing to space needs. Actions 4 and 5
            // count only their growth over the current target size, floored at zero. Their largest
            // size is reported as extra headroom. Example for one target: an action 4 row of size
            // 100 over a 60-byte target adds 40, and an action 2 row of size 30 adds 30, giving
            // sum 70, max 100 and count 1.
            command.CommandText = """
			SELECT target_archive,
			    SUM(CASE WHEN action IN (4,5) THEN MAX(0,size-json_extract(payload,'$.SyncChange.Target.Size')) ELSE size END),
			    MAX(CASE WHEN action IN (4,5) THEN size ELSE 0 END),
			    SUM(CASE WHEN action IN (4,5) THEN 1 ELSE 0 END)
			FROM sync_copy_plan WHERE action NOT IN (6,7,8,9,10,11) GROUP BY target_archive;
			""";
            var result = new List<ArchiveSyncSpaceRequirement>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                result.Add(new(Guid.Parse(reader.GetString(0)), checked(reader.GetInt64(1) + reader.GetInt64(2)), reader.GetInt64(1), reader.GetInt64(3)));
            return result;
        }, cancellationToken);
        public Task<IReadOnlyList<ComparisonReviewEntry>> ReadPageAsync(long offset, int limit, CancellationToken cancellationToken) => RunAsync<IReadOnlyList<ComparisonReviewEntry>>(async () =>
        {
            ArgumentOutOfRangeException.ThrowIfNegative(offset);
            ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
            await using var command = connection.CreateCommand();
            // Ordering by id keeps LIMIT/OFFSET pages stable and non-overlapping across calls.
            command.CommandText = "SELECT source_archive,source_path,target_archive,target_path,size,action,json_extract(payload,'$.SyncChange.EvidenceChanges'),json_extract(payload,'$.SyncChange.Target.RelativePath') FROM sync_copy_plan ORDER BY id LIMIT $limit OFFSET $offset;";
            command.Parameters.AddWithValue("$limit", limit); command.Parameters.AddWithValue("$offset", offset);
            var result = new List<ComparisonReviewEntry>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Archive ids are stored as "D"-format text, so any id other than the left one shows
            // the right catalog's name. Rename rows show the target archive and the target's
            // current path from the payload first, then target_path. Evidence-update rows leave
            // both target fields empty. A NULL evidence list becomes "", otherwise its entries are
            // joined with ", ".
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) { var action = (ComparisonAction)reader.GetInt32(5); var rightSide = action is ComparisonAction.RenameLeft or ComparisonAction.RenameRight; var target = action is ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight; result.Add(new((rightSide ? reader.GetString(2) : reader.GetString(0)) == left.Id.ToString("D") ? left.Name : right.Name, rightSide ? reader.GetString(7) : reader.GetString(1), target ? "" : reader.GetString(2) == left.Id.ToString("D") ? left.Name : right.Name, target ? "" : reader.GetString(3), reader.GetInt64(4), action, reader.IsDBNull(6) ? "" : string.Join(", ", JsonSerializer.Deserialize<string[]>(reader.GetString(6))!))); }
            return result;
        }, cancellationToken);
        /// <summary>
        /// SaveJobAsync calls the same core read directly, because it already holds the gate.
        /// </summary>
        public Task<PreparedJobDependencies> ReadDependenciesAsync(CancellationToken cancellationToken) => RunAsync(() => ReadDependenciesCoreAsync(cancellationToken), cancellationToken);
        public Task SaveJobAsync(PersistentJobRecord job, IReadOnlyList<ResourceClaimDefinition> claims, CancellationToken cancellationToken) => RunAsync(async () =>
        {
            var definition = JsonSerializer.Deserialize<ArchiveSyncCopyDefinition>(job.DefinitionJson)!;
            // The save is rejected if it was already done, if the plan has no files, or if the
            // kind or version differ. It is also rejected if any definition value differs from the
            // plan, or if the mode or status changed on the link since planning. Adopting source
            // versions is required when status syncing has authority changes and forbidden when
            // status syncing is off.
            if (_saved || files <= 0 || job.Kind != "archive.sync-add" || job.DefinitionVersion != 1 ||
                definition.Link != link ||
                definition.Left != left || definition.Right != right || definition.Files != files || definition.Bytes != bytes ||
                definition.RemovalMode != RemovalMode || !Enum.IsDefined(RemovalMode) || definition.SyncArchiveStatus != SyncArchiveStatus || SyncArchiveStatus != link.SyncArchiveStatus || RemovalMode != link.RemovalMode ||
                (SyncArchiveStatus && authorityChanges > 0 && !definition.AdoptSourceVersions) || (!SyncArchiveStatus && definition.AdoptSourceVersions) ||
                ((definition.OverwriteWithoutRecoveryArchives?.Any(id => !definition.TargetArchiveIds.Contains(id) || id != left.Id && id != right.Id)) is true) ||
                definition.ConfirmedAtUtc == default ||
                !job.ArchiveIds.ToHashSet().SetEquals([left.Id, right.Id])) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SyncCopy_SaveJobAsync_TheSyncJobIs_Text));
            // Claims for the same resource are merged by OR-ing their effects. A Read claim and a
            // Write claim on one key together cover a Read|Write requirement.
            var provided = claims.GroupBy(claim => (claim.ResourceKind, claim.ResourceKey)).ToDictionary(group => group.Key, group => group.Aggregate(ResourceEffect.None, (effects, claim) => effects | claim.Effects));
            // Every claim the plan depends on needs all of its effect flags covered. A missing
            // resource yields None and fails unless the required effects are None.
            foreach (var claim in (await ReadDependenciesCoreAsync(cancellationToken).ConfigureAwait(false)).Claims) if ((provided.GetValueOrDefault((claim.ResourceKind, claim.ResourceKey)) & claim.Effects) != claim.Effects) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SyncCopy_SaveJobAsync_TheReviewedCopyPlan_Text));
            await using (var destinations = connection.CreateCommand())
            {
                // Actions 8 and 9 are excluded, so their target archives need not be listed in the
                // definition.
                destinations.CommandText = "SELECT DISTINCT target_archive FROM sync_copy_plan WHERE action NOT IN (8,9);";
                await using var reader = await destinations.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) if (!definition.TargetArchiveIds.Contains(Guid.Parse(reader.GetString(0)))) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SyncCopy_SaveJobAsync_AReviewedDestinationIs_Text));
            }
            // The checks above run without the writer. The writer is taken before the transaction
            // begins, so the re-validation and the inserts below see no concurrent catalog writes.
            await using var writer = await database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            await using (var validate = connection.CreateCommand())
            {
                validate.Transaction = transaction;
                // Returns 1 only if the link revision and both archive roots are unchanged and no
                // plan row is stale. Each row's source file must still match its recorded archive,
                // path, size, time and active digest references. Per-action rules on checksum,
                // scope, presence and location role must hold. The target path must be free when
                // the row has no target. A recorded target must still match the payload snapshot,
                // including its active references.
                validate.CommandText = """
			SELECT EXISTS(SELECT 1 FROM peer_archive_links WHERE id=$link AND updated_at_utc=$revision)
			    AND EXISTS(SELECT 1 FROM archives WHERE id=$left AND root_path=$leftRoot)
			    AND EXISTS(SELECT 1 FROM archives WHERE id=$right AND root_path=$rightRoot)
			    AND NOT EXISTS(SELECT 1 FROM sync_copy_plan p LEFT JOIN files f ON f.id=p.source_id
			        WHERE f.id IS NULL OR f.archive_id<>p.source_archive OR f.relative_path<>p.source_path
			        OR f.size<>p.size OR f.last_write_time_utc<>p.modified
			        OR (p.action IN (8,9,10,11) AND NOT(p.action IN (8,9) AND f.presence_state=$acceptedMissing) AND f.checksum_state<>$match)
			        OR (p.action NOT IN (6,7) AND f.scope_treatment<>$protected)
			        OR (p.action IN (8,9,10,11) AND f.location_role<>$expected)
			        OR (p.action IN (2,3,4,5) AND (f.presence_state<>$present OR f.location_role<>json_extract(p.payload,'$.SyncChange.Source.LocationRole')))
			        OR (p.action IN (10,11) AND EXISTS(SELECT 1 FROM files t WHERE t.archive_id=p.target_archive AND t.relative_path=p.target_path COLLATE NOCASE))
			        OR (p.target_id IS NULL AND EXISTS(SELECT 1 FROM files t WHERE t.archive_id=p.target_archive AND t.relative_path=p.target_path COLLATE NOCASE AND t.presence_state<>$acceptedMissing))
			        OR (p.target_id IS NOT NULL AND NOT EXISTS(SELECT 1 FROM files t WHERE t.id=p.target_id AND t.archive_id=p.target_archive
			            AND t.relative_path=json_extract(p.payload,'$.SyncChange.Target.RelativePath') COLLATE NOCASE AND t.size=json_extract(p.payload,'$.SyncChange.Target.Size')
			            AND t.last_write_time_utc=p.target_modified
			            AND t.presence_state=json_extract(p.payload,'$.SyncChange.Target.PresenceState')
			            AND t.location_role=json_extract(p.payload,'$.SyncChange.Target.LocationRole')
			            AND (SELECT COUNT(*) FROM file_digest_references r WHERE r.file_id=t.id AND r.superseded_at_utc IS NULL)=json_array_length(p.payload,'$.SyncChange.TargetReferences')
			            AND NOT EXISTS(SELECT 1 FROM json_each(p.payload,'$.SyncChange.TargetReferences') j WHERE NOT EXISTS(
			                SELECT 1 FROM file_digest_references r WHERE r.id=json_extract(j.value,'$.Id') AND r.file_id=t.id
			                AND r.algorithm=json_extract(j.value,'$.Algorithm') AND r.digest=json_extract(j.value,'$.Digest') AND r.superseded_at_utc IS NULL))))
			        OR (SELECT COUNT(*) FROM file_digest_references r WHERE r.file_id=f.id AND r.superseded_at_utc IS NULL)<>json_array_length(p.reference_json)
			        OR EXISTS(SELECT 1 FROM json_each(p.reference_json) j WHERE NOT EXISTS(
			            SELECT 1 FROM file_digest_references r WHERE r.id=json_extract(j.value,'$.Id') AND r.file_id=f.id
			            AND r.algorithm=json_extract(j.value,'$.Algorithm') AND r.digest=json_extract(j.value,'$.Digest') AND r.superseded_at_utc IS NULL)));
			""";
                // Format is applied to the revision so it compares equal to the text stored in
                // updated_at_utc.
                validate.Parameters.AddWithValue("$link", link.Id.ToString("D")); validate.Parameters.AddWithValue("$revision", Format(link.UpdatedAtUtc));
                validate.Parameters.AddWithValue("$left", left.Id.ToString("D")); validate.Parameters.AddWithValue("$right", right.Id.ToString("D"));
                validate.Parameters.AddWithValue("$leftRoot", left.RootPath); validate.Parameters.AddWithValue("$rightRoot", right.RootPath);
                validate.Parameters.AddWithValue("$present", (int)PresenceState.Present); validate.Parameters.AddWithValue("$match", (int)ChecksumState.Match);
                validate.Parameters.AddWithValue("$protected", (int)FileScopeTreatment.Protected); validate.Parameters.AddWithValue("$expected", (int)LocationRole.Expected);
                validate.Parameters.AddWithValue("$acceptedMissing", (int)PresenceState.AcceptedMissing);
                // Throwing here disposes the transaction without a commit, so nothing is written.
                if (Convert.ToInt32(await validate.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SyncCopy_SaveJobAsync_CatalogPathsLinkConfiguration_Text));
            }
            // The job, its extra claims and its items are written in the same transaction, so they
            // commit together or not at all.
            await SqlitePersistentJobStore.UpsertJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
            await SqlitePersistentJobStore.InsertAdditionalClaimsAsync(connection, transaction, job, claims, cancellationToken).ConfigureAwait(false);
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Each plan row becomes one pending item keyed by its zero-padded id; id 42 gives
                // "file:000000000042". Actions 8 to 11 expect zero bytes to copy. The payload
                // gains the adopt and status flags.
                command.CommandText = """
			INSERT INTO job_items(job_id,item_key,archive_id,file_id,relative_path,state,attempts,expected_size,expected_last_write_time_utc,completed_bytes,result_json,created_at_utc,updated_at_utc)
			SELECT $job,printf('file:%012d',id),target_archive,source_id,source_path,$pending,0,CASE WHEN action IN (8,9,10,11) THEN 0 ELSE size END,modified,0,
			    json_set(payload,'$.SyncChange.AdoptSourceVersion',json($adopt),'$.SyncChange.SyncArchiveStatus',json($status)),$at,$at FROM sync_copy_plan;
			""";
                command.Parameters.AddWithValue("$job", job.Id.ToString("D")); command.Parameters.AddWithValue("$pending", (int)PersistentJobItemState.Pending);
                // The strings "true" and "false" pass through json() in the insert, so the payload
                // stores JSON booleans, not strings.
                command.Parameters.AddWithValue("$at", Format(job.CreatedAtUtc)); command.Parameters.AddWithValue("$adopt", definition.AdoptSourceVersions ? "true" : "false"); command.Parameters.AddWithValue("$status", definition.SyncArchiveStatus ? "true" : "false");
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // _saved is set only after the commit succeeds, so a failed save can be retried while
            // a second successful save is refused.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false); _saved = true;
            return true;
        }, cancellationToken);
        /// <summary>
        /// The work runs on the thread pool after the gate is taken, so calls never overlap on the
        /// shared connection. Disposal is checked under the gate, and the gate is released even
        /// when the action throws.
        /// </summary>
        private Task<T> RunAsync<T>(Func<Task<T>> action, CancellationToken token) => Task.Run(async () => { await _gate.WaitAsync(token).ConfigureAwait(false); try { ObjectDisposedException.ThrowIf(_disposed, this); return await action().ConfigureAwait(false); } finally { _gate.Release(); } }, token);
        /// <summary>
        /// The wait takes no token, so disposal waits for any running operation. The _disposed flag
        /// makes repeated calls close the connection only once.
        /// </summary>
        public async ValueTask DisposeAsync() { await _gate.WaitAsync().ConfigureAwait(false); try { if (!_disposed) { _disposed = true; await connection.DisposeAsync().ConfigureAwait(false); } } finally { _gate.Release(); } }
    }
}
