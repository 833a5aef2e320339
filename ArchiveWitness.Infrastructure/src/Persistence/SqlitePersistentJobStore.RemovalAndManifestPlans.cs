/*
 * Two nested plan types turn a reviewed plan table held on a private connection (removal_plan or
 * manifest_plan) into a persisted job. Each plan runs its work one call at a time behind a
 * single-slot semaphore, refuses work after disposal, and records a save only once it has
 * committed. Saving first checks the submitted job record against the values captured when the
 * plan was built. Then, under the database writer lock and a single transaction, it re-checks the
 * archive and catalog rows, upserts the job, adds its claims and copies the plan rows into
 * job_items. Disposal waits on the same semaphore, so the connection is never closed while a read
 * or save is in progress.
 */
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IFileSelectionJobStore,
    IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    /// <summary>
    /// Wraps a removal_plan table in which directory=0 rows are files and directory=1 rows are
    /// directories. The file, byte and directory counts are fixed at construction, and the saved
    /// definition must repeat them exactly.
    /// </summary>
    private sealed class RemovalPlan : IArchiveRemovalPlan
    {
        private readonly SqliteDatabaseRuntime database;
        private readonly SqliteConnection connection;
        private readonly ArchiveCatalog archive;
        private readonly string folder;
        private readonly bool entireFolder;
        /// <summary>
        /// Only one read, save or dispose uses the connection at a time, and disposal waits for any
        /// call already holding the slot.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        /// <summary>
        /// Set only after the commit succeeds. A failed save can therefore be retried, but any call
        /// after a successful save is rejected.
        /// </summary>
        private bool saved;
        private bool disposed;

        public RemovalPlan(SqliteDatabaseRuntime database, SqliteConnection connection,
            ArchiveCatalog archive, string folder, bool entireFolder, long files, long bytes, long directories)
        {
            this.database = database; this.connection = connection; this.archive = archive; this.folder = folder;
            this.entireFolder = entireFolder; Files = files; Bytes = bytes; Directories = directories;
        }
        public long Files { get; }
        public long Bytes { get; }
        public long Directories { get; }

        /// <summary>
        /// Runs on the thread pool under the gate and builds the file ids and resource claims that
        /// the job will need before it can start.
        /// </summary>
        public Task<PreparedJobDependencies> ReadDependenciesAsync(CancellationToken cancellationToken) =>
            Task.Run(async () =>
            {
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    ObjectDisposedException.ThrowIf(disposed, this);
                    List<Guid> files = []; List<ResourceClaimDefinition> claims = [];
                    ResourceEffect write = ResourceEffect.ReadContent | ResourceEffect.PhysicalWrite | ResourceEffect.PhysicalWrite;
                    // When the whole folder is removed, one subtree claim covers every path
                    // beneath it. Otherwise the loop below adds one path claim for each planned
                    // file.
                    if (entireFolder) claims.Add(new(ResourceKind.RelativePath, ResourceClaimKeys.Subtree(archive.Id, folder), write, folder));
                    await using (SqliteCommand paths = connection.CreateCommand())
                    {
                        paths.CommandText = "SELECT file_id,path FROM removal_plan WHERE directory=0;";
                        await using SqliteDataReader reader = await paths.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            // A planned file with a null file_id still gets a path claim but adds
                            // no file id.
                            if (!reader.IsDBNull(0)) files.Add(Guid.Parse(reader.GetString(0)));
                            if (!entireFolder) claims.Add(new(ResourceKind.RelativePath, ResourceClaimKeys.RelativePath(archive.Id, reader.GetString(1)), write, reader.GetString(1)));
                        }
                    }
                    // Each distinct digest of a planned, non-unique file yields one
                    // duplicate-group claim, because removing the file changes that group's
                    // relationships. For example, three planned files that share one digest
                    // produce a single claim because of DISTINCT.
                    await using SqliteCommand groups = connection.CreateCommand();
                    groups.CommandText = """
SELECT DISTINCT file.current_digest_algorithm,file.current_digest FROM removal_plan plan
JOIN files file ON file.id=plan.file_id WHERE file.duplicate_state <> $unique AND file.current_digest IS NOT NULL;
""";
                    groups.Parameters.AddWithValue("$unique", (int)DuplicateState.Unique);
                    await using SqliteDataReader groupReader = await groups.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await groupReader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The descriptor is the algorithm's enum name, a colon and the stored
                        // digest text. It matches the same group whichever planned file it came
                        // from.
                        string descriptor = $"{(FileDigestAlgorithm)groupReader.GetInt32(0)}:{groupReader.GetString(1)}";
                        claims.Add(new(ResourceKind.DuplicateGroup, ResourceClaimKeys.DuplicateGroup(archive.Id, descriptor), ResourceEffect.UpdateDuplicateRelationships,
                            LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_ReadDependenciesAsync_SelectedDuplicateRelationship_Text)));
                    }
                    return new PreparedJobDependencies(files, claims);
                }
                finally { gate.Release(); }
            }, cancellationToken);

        /// <summary>
        /// Files sort before directories and then by path, which gives the pages a fixed order from
        /// one call to the next. The offset must be zero or more and the limit at least 1.
        /// </summary>
        public Task<IReadOnlyList<ArchiveRemovalEntry>> ReadPageAsync(long offset, int limit, CancellationToken cancellationToken) =>
            Task.Run(async () =>
            {
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    ObjectDisposedException.ThrowIf(disposed, this);
                    ArgumentOutOfRangeException.ThrowIfNegative(offset); ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
                    await using SqliteCommand command = connection.CreateCommand();
                    command.CommandText = "SELECT path, directory, size FROM removal_plan ORDER BY directory, path LIMIT $limit OFFSET $offset;";
                    command.Parameters.AddWithValue("$limit", limit); command.Parameters.AddWithValue("$offset", offset);
                    List<ArchiveRemovalEntry> rows = [];
                    await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        rows.Add(new ArchiveRemovalEntry(reader.GetString(0), reader.GetBoolean(1), reader.GetInt64(2)));
                    return (IReadOnlyList<ArchiveRemovalEntry>)rows;
                }
                finally { gate.Release(); }
            }, cancellationToken);

        /// <summary>
        /// Takes the gate for the whole save. It validates in memory first, then re-checks the
        /// catalog inside the transaction, and only then writes anything.
        /// </summary>
        public async Task SaveJobAsync(PersistentJobRecord job, IReadOnlyList<ResourceClaimDefinition> claims, CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                ValidateJob(job);
                ArchiveRemovalDefinition definition = JsonSerializer.Deserialize<ArchiveRemovalDefinition>(job.DefinitionJson)
                    ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_SaveJobAsync_TheRemovalDefinitionIs_Text));
                // The job must describe exactly this plan: the reviewed-removal kind, version 1, a
                // single archive id, a defined mode, the same folder and scope, the same three
                // counts and a non-default confirmation time.
                if (saved || job.Kind != "archive.reviewed-removal" || job.DefinitionVersion != 1 ||
                    !job.ArchiveIds.SequenceEqual([archive.Id]) || !Enum.IsDefined(definition.Mode) ||
                    definition.Archive != archive || definition.Folder != folder || definition.EntireFolder != entireFolder ||
                    definition.Files != Files || definition.Bytes != Bytes || definition.Directories != Directories ||
                    definition.ConfirmedAtUtc == default)
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_SaveJobAsync_TheRemovalPlanChanged_Text));
                // Both the writer lock and the transaction are released when the method exits, the
                // transaction first. If an exception occurs before the commit, the transaction is
                // disposed uncommitted and its changes are discarded.
                await using IAsyncDisposable writer = await database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
                await using SqliteTransaction transaction = connection.BeginTransaction();
                await using (SqliteCommand validate = connection.CreateCommand())
                {
                    validate.Transaction = transaction;
                    // Rebuilds removal_catalog from the archive's files that are not accepted as
                    // missing, keyed by removal_key. It then returns 1 only if the archive root is
                    // unchanged and every planned file still resolves to the same id. IS NOT
                    // treats two nulls as equal, so a planned row with a null file_id passes only
                    // when no catalog row has its key.
                    validate.CommandText = """
DELETE FROM removal_catalog;
INSERT INTO removal_catalog SELECT removal_key(relative_path),id FROM files
WHERE archive_id=$archive AND presence_state<>$accepted;
SELECT EXISTS(SELECT 1 FROM archives WHERE id=$archive AND root_path=$root)
    AND NOT EXISTS(SELECT 1 FROM removal_plan WHERE directory=0
        AND file_id IS NOT (SELECT id FROM removal_catalog WHERE path=removal_key(removal_plan.path)));
""";
                    validate.Parameters.AddWithValue("$archive", archive.Id.ToString("D")); validate.Parameters.AddWithValue("$root", archive.RootPath);
                    validate.Parameters.AddWithValue("$accepted", (int)PresenceState.AcceptedMissing);
                    // Any result other than 1 means the catalog changed after planning. The method
                    // throws, and the uncommitted catalog rebuild is discarded along with the
                    // transaction.
                    if (Convert.ToInt32(await validate.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
                        throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Removal_SaveJobAsync_CatalogLocationsChangedDuring_Text));
                }
                await UpsertJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
                await InsertAdditionalClaimsAsync(connection, transaction, job, claims, cancellationToken).ConfigureAwait(false);
                await using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    // Item keys are 12-digit zero-padded row numbers, so their string order equals
                    // their numeric order. Files come first, then directories with the longest
                    // paths first, so children are removed before parents. For example,
                    // directories "a/b" and "a" get keys 000000000004 and 000000000005 after three
                    // files. Each result starts with IsDirectory set from the row and Removed set
                    // to false.
                    command.CommandText = """
INSERT INTO job_items(job_id,item_key,archive_id,file_id,relative_path,state,attempts,expected_size,
    expected_last_write_time_utc,completed_bytes,result_json,created_at_utc,updated_at_utc)
SELECT $job, printf('%012d', row_number() OVER (ORDER BY directory, CASE WHEN directory = 1 THEN -length(path) ELSE 0 END, path)),
    $archive,file_id,path,$pending,0,size,modified,0,json_object('IsDirectory',json(CASE WHEN directory = 1 THEN 'true' ELSE 'false' END),'Removed',json('false')),$at,$at
FROM removal_plan;
""";
                    command.Parameters.AddWithValue("$job", job.Id.ToString("D")); command.Parameters.AddWithValue("$archive", archive.Id.ToString("D"));
                    command.Parameters.AddWithValue("$pending", (int)PersistentJobItemState.Pending); command.Parameters.AddWithValue("$at", Format(job.CreatedAtUtc));
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // The commit happens inside the command block, and saved is set only once it
                    // has returned.
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
                saved = true;
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Waits without a token, so disposal cannot be cancelled. Repeated calls find disposed
        /// already set and do nothing.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try { if (!disposed) { disposed = true; await connection.DisposeAsync().ConfigureAwait(false); } }
            finally { gate.Release(); }
        }
    }

    private sealed partial class ManifestPlan : IManifestImportPlan
    {
        /// <summary>
        /// Saves the manifest reconcile job in four stages: a kind and version check, a comparison
        /// of the definition with the plan's captured counts and profile, a check that the
        /// submitted claims cover the plan's own dependencies, and the transactional re-check and
        /// insert. Unlike the removal save, it does not take the gate itself.
        /// </summary>
        private async Task SaveJobCoreAsync(PersistentJobRecord job, IReadOnlyList<ResourceClaimDefinition> claims, CancellationToken cancellationToken)
        {
            if (_saved || job.Kind != "checksum.manifest-reconcile" || job.DefinitionVersion != 1)
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Manifest_SaveJobCoreAsync_TheImportJobIs_Text));
            ManifestImportDefinition definition = JsonSerializer.Deserialize<ManifestImportDefinition>(job.DefinitionJson)!;
            // The file count excludes CheckFile rows, because those are never turned into job
            // items. The definition needs writes exactly when some row is an AcceptManifestRemoval.
            if (definition.Archive != archive || definition.Files != files - counts.GetValueOrDefault(ComparisonAction.CheckFile) ||
                definition.RequiresWrites != counts.ContainsKey(ComparisonAction.AcceptManifestRemoval) ||
                !job.ArchiveIds.SequenceEqual([archive.Id]) ||
                JsonSerializer.Serialize(definition.Profile) != JsonSerializer.Serialize(profile))
                throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Manifest_SaveJobCoreAsync_TheReviewedImportSettings_Text));
            // Claims are merged by kind and key with their effects OR-ed together, so several
            // submitted claims can jointly satisfy one requirement. For example, ReadContent on
            // one claim and PhysicalWrite on another claim for the same key cover a dependency
            // that needs both.
            Dictionary<(ResourceKind Kind, string Key), ResourceEffect> provided = claims
                .GroupBy(claim => (claim.ResourceKind, claim.ResourceKey))
                .ToDictionary(group => group.Key, group => group.Aggregate(ResourceEffect.None, (effects, claim) => effects | claim.Effects));
            // Every claim the plan computes for itself must be fully covered. A key with no
            // submitted claim counts as None, so the check fails unless that dependency requires
            // no effects.
            foreach (ResourceClaimDefinition saved in (await ReadDependenciesCoreAsync(cancellationToken).ConfigureAwait(false)).Claims)
                if ((provided.GetValueOrDefault((saved.ResourceKind, saved.ResourceKey)) & saved.Effects) != saved.Effects)
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Manifest_SaveJobCoreAsync_TheManifestPlanWas_Text));
            await using IAsyncDisposable writer = await database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
            await using SqliteTransaction transaction = connection.BeginTransaction();
            await using (SqliteCommand validate = connection.CreateCommand())
            {
                validate.Transaction = transaction;
                // Returns 1 only if the archive root is unchanged and no actionable row (one with
                // a payload that is not CheckFile) has drifted. A row without a file id fails if
                // its path now exists, compared case-insensitively. A row with a file id fails if
                // the file is gone, belongs to another archive or was renamed. Rows with a removal
                // time must still be accepted as missing at that exact time. Other rows must match
                // the payload's right-side role, scope and presence, plus size and timestamp for
                // removal actions, and their active digest references must match by count and by
                // algorithm and digest.
                validate.CommandText = """
SELECT EXISTS(SELECT 1 FROM archives WHERE id=$archive AND root_path=$root) AND NOT EXISTS(
    SELECT 1 FROM manifest_plan p LEFT JOIN files f ON f.id=p.file_id
    WHERE p.payload IS NOT NULL AND p.action<>$check AND (
        (p.file_id IS NULL AND EXISTS(SELECT 1 FROM files n WHERE n.archive_id=$archive AND n.relative_path=p.path COLLATE NOCASE)) OR
        (p.file_id IS NOT NULL AND (f.id IS NULL OR f.archive_id<>$archive OR f.relative_path<>p.path COLLATE NOCASE
            OR (p.removal_at IS NOT NULL AND (f.presence_state<>$removed OR f.accepted_missing_at_utc IS NOT p.removal_at))
            OR (p.removal_at IS NULL AND (f.location_role<>json_extract(p.payload,'$.Comparison.Right.File.LocationRole')
            OR f.scope_treatment<>json_extract(p.payload,'$.Comparison.Right.File.ScopeTreatment')
            OR f.presence_state<>json_extract(p.payload,'$.Comparison.Right.File.PresenceState')
            OR (p.action IN ($remove,$removeRecord) AND (f.size<>p.size OR f.last_write_time_utc<>p.modified))
            OR (SELECT COUNT(*) FROM file_digest_references r WHERE r.file_id=f.id AND r.superseded_at_utc IS NULL)<>
               (SELECT COUNT(*) FROM json_each(p.payload,'$.Comparison.Right.File.ActiveReferences'))
            OR EXISTS(SELECT 1 FROM file_digest_references r WHERE r.file_id=f.id AND r.superseded_at_utc IS NULL AND
                NOT EXISTS(SELECT 1 FROM json_each(p.payload,'$.Comparison.Right.File.ActiveReferences') j WHERE lower(j.value)=lower(r.digest) AND
                    CASE j.key WHEN 'Sha256' THEN 0 WHEN 'Sha512' THEN 1 WHEN 'Sha1' THEN 2 WHEN 'Md5' THEN 3 WHEN 'Blake3' THEN 4 END=r.algorithm))))))));
""";
                validate.Parameters.AddWithValue("$archive", archive.Id.ToString("D")); validate.Parameters.AddWithValue("$root", archive.RootPath);
                validate.Parameters.AddWithValue("$check", (int)ComparisonAction.CheckFile); validate.Parameters.AddWithValue("$remove", (int)ComparisonAction.AcceptManifestRemoval);
                validate.Parameters.AddWithValue("$removeRecord", (int)ComparisonAction.RemoveUnexpectedRecord);
                validate.Parameters.AddWithValue("$removed", (int)PresenceState.AcceptedMissing);
                // A mismatch throws before the job is written, and the transaction is discarded
                // uncommitted.
                if (Convert.ToInt32(await validate.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) != 1)
                    throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Manifest_SaveJobCoreAsync_TheReviewedArchivePaths_Text));
            }
            await UpsertJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
            await InsertAdditionalClaimsAsync(connection, transaction, job, claims, cancellationToken).ConfigureAwait(false);
            await using SqliteCommand insert = connection.CreateCommand();
            insert.Transaction = transaction;
            // Keys are the action prefix plus the zero-padded plan id, and rows are inserted in id
            // order. AcceptManifestRemoval items store a fixed result body in place of the payload.
            insert.CommandText = """
INSERT INTO job_items(job_id,item_key,archive_id,file_id,relative_path,state,attempts,expected_size,expected_last_write_time_utc,
    completed_bytes,result_json,error_kind,error_message,created_at_utc,updated_at_utc,started_at_utc,completed_at_utc)
SELECT $job,CASE WHEN action=$remove THEN 'remove:' ELSE 'manifest:' END||printf('%012d',id),$archive,file_id,path,0,0,
    COALESCE(size,0),modified,0,
    CASE WHEN action=$remove THEN '{"IsDirectory":false}' ELSE payload END,NULL,NULL,$now,$now,NULL,NULL
FROM manifest_plan WHERE payload IS NOT NULL AND action<>$check ORDER BY id;
""";
            insert.Parameters.AddWithValue("$job", job.Id.ToString("D"));
            insert.Parameters.AddWithValue("$archive", archive.Id.ToString("D"));
            insert.Parameters.AddWithValue("$remove", (int)ComparisonAction.AcceptManifestRemoval);
            insert.Parameters.AddWithValue("$check", (int)ComparisonAction.CheckFile);
            // Every item takes the definition's confirmation time as both its created and updated
            // time. All items start in state 0 with no attempts.
            insert.Parameters.AddWithValue("$now", Format(definition.ConfirmedAtUtc));
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Set only after the commit, so a save that failed part way can be attempted again.
            _saved = true;
        }

        /// <summary>
        /// Closes the connection at most once and, by waiting on the gate, never while a call that
        /// holds the gate is running.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try { if (!_disposed) { _disposed = true; await connection.DisposeAsync().ConfigureAwait(false); } }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Runs the action on the thread pool while holding _gate and checks first that the plan is
        /// not disposed. While it runs, cancelling the token interrupts the SQLite statement in
        /// progress on this connection. The registration is removed before the gate is released, so
        /// a later cancellation cannot interrupt another call's work.
        /// </summary>
        private Task<T> RunAsync<T>(Func<Task<T>> action, CancellationToken token)
        {
            return Task.Run(async () =>
            {
                await _gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    using CancellationTokenRegistration interrupt = token.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
                    return await action().ConfigureAwait(false);
                }
                finally { _gate.Release(); }
            }, token);
        }
    }
}
