/*
 * Saves a job and the catalog files it will process in one SQLite transaction, held under the
 * database's writer lock. The job row is upserted and its old claims and items are cleared. The
 * files matching the selection query are then copied into a temporary table local to the
 * connection. That table drives everything after it: an optional conflict check against other
 * active jobs, the derived claim rows, and one pending item per file.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore :
    IPersistentJobStore,
    IFileSelectionJobStore,
    IArchiveRemovalPlanStore,
    IArchiveSyncCopyPlanStore,
    IManifestImportPlanStore
{
    public async Task SaveJobWithFileSelectionAsync(
        PersistentJobRecord job,
        IReadOnlyList<ArchiveWitness.Core.Services.ResourceClaimDefinition> additionalClaims,
        ArchiveWitness.Core.Services.DurableFileSelectionSnapshot selection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(additionalClaims);
        ArgumentNullException.ThrowIfNull(selection);
        ValidateJob(job);
        // Claims with the same kind and key, as judged by ResourceClaimIdentityComparer, merge
        // into one claim. Its effects are the bitwise OR of the group's effects, and its display
        // name is the first non-blank one, or null if all are blank. For example, ReadContent and
        // PhysicalWrite on the same File key become one claim with both flags.
        ResourceClaimDefinition[] stableClaims = additionalClaims
            .Select(ValidateClaim)
            .GroupBy(
                static claim => (claim.ResourceKind, claim.ResourceKey),
                ResourceClaimIdentityComparer.Instance)
            .Select(static group => new ResourceClaimDefinition(
                group.Key.Item1,
                group.Key.Item2,
                group.Aggregate(default(ResourceEffect), static (effects, claim) => effects | claim.Effects),
                group.Select(static claim => claim.DisplayName).FirstOrDefault(
                    static value => !string.IsNullOrWhiteSpace(value))))
            .ToArray();
        // The lock is taken before the connection opens. Because await using disposes in reverse
        // order, the transaction and connection are released before the lock is.
        await using IAsyncDisposable writer =
            await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteConnection connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // If any later step throws, the transaction is disposed without a commit, so every write
        // below is rolled back, including the job upsert.
        await using SqliteTransaction transaction = connection.BeginTransaction();

        await UpsertJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
        // Clearing the job's earlier claims and items makes a re-save replace them rather than add
        // to them.
        await using (SqliteCommand cleanup = connection.CreateCommand())
        {
            cleanup.Transaction = transaction;
            cleanup.CommandText =
                "DELETE FROM job_resource_claims WHERE job_id = $jobId; DELETE FROM job_items WHERE job_id = $jobId;";
            cleanup.Parameters.AddWithValue("$jobId", job.Id.ToString("D"));
            await cleanup.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (SqliteCommand materialize = connection.CreateCommand())
        {
            materialize.Transaction = transaction;
            // A temporary table is visible only on this connection. Dropping any leftover copy
            // first keeps CREATE from failing, and the primary key on id holds each file at most
            // once.
            materialize.CommandText = """
                DROP TABLE IF EXISTS selected_job_files;
                CREATE TEMP TABLE selected_job_files (
                    id TEXT PRIMARY KEY,
                    archive_id TEXT NOT NULL,
                    relative_path TEXT NOT NULL,
                    size INTEGER NOT NULL,
                    last_write_time_utc TEXT NOT NULL,
                    current_digest_algorithm INTEGER NULL,
                    current_digest TEXT NULL
                );
                """;
            await materialize.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The helper binds the query's parameters onto this same command and returns clause
            // text that is spliced in after FROM files.
            string filters = SqliteCatalogStore.ConfigureFileSearchPredicates(command, selection.Query);
            command.CommandText =
                $"""
                INSERT INTO selected_job_files(
                    id, archive_id, relative_path, size, last_write_time_utc,
                    current_digest_algorithm, current_digest)
                SELECT id, archive_id, relative_path, size, last_write_time_utc,
                       current_digest_algorithm, current_digest
                FROM files
                {filters};
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Builds one WHEN branch per FileDigestAlgorithm value, mapping the stored integer to the
        // enum name; for a value of 2, that is WHEN 2 THEN followed by its quoted name.
        string digestName = string.Join(" ", Enum.GetValues<FileDigestAlgorithm>().Select(
            static algorithm => $"WHEN {(int)algorithm} THEN '{algorithm}'"));
        // The branches sit between two text templates and form the algorithm part of the
        // duplicate-group key (archive id, algorithm, digest, joined by colons and lower-cased).
        // The same key text is used both to match other jobs' claims and to write this job's
        // claims.
        string checksumGroupKey = string.Format(
            CultureInfo.CurrentCulture,
            "archive_id || ':' || lower({0}) || ':' || lower(current_digest)",
            string.Concat(
                LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SaveJobWithFileSelectionAsync_CaseCurrentDigestAlgorithm_Text, false),
                digestName,
                LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SaveJobWithFileSelectionAsync_End_Text, false)));
        // char(92) is a backslash, so a\B.txt and a/b.txt in the same archive produce the same
        // path key.
        string relativePathKey = "archive_id || ':' || lower(replace(relative_path, char(92), '/'))";

        // Protected acceptance is decided from the materialized set before new
        // job rows/claims become visible to concurrent schedulers.
        if (selection.Query.AcceptanceFilter != default(FileAcceptanceFilter))
        {
            // Returns the name of one other active job that either already has items on a selected
            // file or holds a claim overlapping $effects. Such a claim can be on a selected file,
            // on that file's archive, on its duplicate group (only when groups are requested and a
            // digest exists), or on its path. A RelativePath key ending in '/' matches as a
            // prefix: "x:docs/" matches "x:docs/a.txt".
            await using SqliteCommand conflict = connection.CreateCommand();
            conflict.Transaction = transaction;
            conflict.CommandText =
                $"""
                SELECT owner.name FROM jobs AS owner WHERE owner.id != $job
                  AND owner.state IN ({ActiveJobStatesSql})
                  AND (EXISTS (SELECT 1 FROM job_items AS item JOIN selected_job_files AS selected ON selected.id=item.file_id WHERE item.job_id=owner.id)
                    OR EXISTS (SELECT 1 FROM job_resource_claims AS claim WHERE claim.job_id=owner.id
                        AND (claim.effect_mask & $effects) != 0
                        AND EXISTS (SELECT 1 FROM selected_job_files WHERE
                            (claim.resource_kind='File' AND claim.resource_key=id)
                            OR (claim.resource_kind IN ('ArchiveInventory','ArchiveReferenceSet') AND claim.resource_key=archive_id)
                            OR ($groups=1 AND current_digest IS NOT NULL AND claim.resource_kind='DuplicateGroup' AND claim.resource_key={checksumGroupKey})
                            OR (claim.resource_kind='RelativePath' AND
                                (claim.resource_key={relativePathKey} OR (substr(claim.resource_key,-1)='/' AND substr({relativePathKey},1,length(claim.resource_key))=claim.resource_key))))))
                LIMIT 1;
                """;
            conflict.Parameters.AddWithValue("$job", job.Id.ToString("D"));
            // The selection's effects are widened with a fixed set of flags, so a claim counts as
            // conflicting when it overlaps any of them, even if this job's own effects are
            // narrower.
            long strongEffects = (long)selection.Effects | (long)(ResourceEffect.ReadContent | ResourceEffect.UpdateMetadata | ResourceEffect.PhysicalWrite |
                ResourceEffect.UpdateLocation | ResourceEffect.PhysicalWrite | ResourceEffect.ReadContent |
                ResourceEffect.ReadContent | ResourceEffect.UpdateCalculatedChecksum | ResourceEffect.DeletePhysicalFile);
            conflict.Parameters.AddWithValue("$effects", strongEffects);
            conflict.Parameters.AddWithValue("$groups", selection.IncludeDuplicateGroups ? 1 : 0);
            // A string result means a conflicting job exists, and the exception names it; if no
            // row matches, the save continues.
            if (await conflict.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string owner)
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SaveJobWithFileSelectionAsync_MayChangeSelectedFiles_Text, false),
                    owner));
        }

        await InsertAdditionalClaimsAsync(connection, transaction, job, stableClaims, cancellationToken).ConfigureAwait(false);
        // A persisted job is globally visible after commit and its enqueue
        // lock is released, so finalized claims must exist first.
        await using (SqliteCommand conservative = connection.CreateCommand())
        {
            conservative.Transaction = transaction;
            // A DuplicateGroup claim is written only for a selected file with a digest that shares
            // its algorithm and digest with a different file in the same archive. DISTINCT folds
            // several selected members of one group into one row. INSERT OR IGNORE skips rows that
            // break a constraint instead of failing.
            conservative.CommandText = $"""
                INSERT OR IGNORE INTO job_resource_claims(job_id,resource_kind,resource_key,effect_mask,display_name,created_at_utc)
                SELECT DISTINCT $job,'DuplicateGroup',{checksumGroupKey},$effects,'selected checksum group',$at
                FROM selected_job_files AS selected WHERE $groups=1 AND current_digest IS NOT NULL
                    AND EXISTS (SELECT 1 FROM files AS peer WHERE peer.archive_id=selected.archive_id AND peer.id!=selected.id
                        AND peer.current_digest_algorithm=selected.current_digest_algorithm AND peer.current_digest=selected.current_digest);
                INSERT OR IGNORE INTO job_resource_claims(job_id,resource_kind,resource_key,effect_mask,display_name,created_at_utc)
                SELECT $job,'RelativePath',{relativePathKey},$effects,relative_path,$at
                FROM selected_job_files WHERE $paths=1;
                """;
            conservative.Parameters.AddWithValue("$job", job.Id.ToString("D"));
            // The derived claims carry only the selection's effects, not the wider mask used in
            // the conflict check.
            conservative.Parameters.AddWithValue("$effects", (long)selection.Effects);
            conservative.Parameters.AddWithValue("$at", Format(job.CreatedAtUtc));
            conservative.Parameters.AddWithValue("$groups", selection.IncludeDuplicateGroups ? 1 : 0);
            // When paths are requested, each selected file gets a RelativePath claim whose display
            // name is its raw path; with 0, that insert writes nothing.
            conservative.Parameters.AddWithValue("$paths", selection.IncludePaths ? 1 : 0);
            await conservative.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Each selected file becomes one Pending item with zero attempts and zero completed
            // bytes, and its expected size and write time are copied from the selection; ORDER BY
            // id fixes the insertion order.
            command.CommandText =
                """
                INSERT INTO job_items(
                    job_id, item_key, archive_id, file_id, relative_path, state, attempts,
                    expected_size, expected_last_write_time_utc, completed_bytes, result_json,
                    error_kind, error_message, created_at_utc, updated_at_utc, started_at_utc,
                    completed_at_utc)
                SELECT $jobId, $itemKeyPrefix || id, archive_id, id, relative_path, $pending, 0,
                       size, last_write_time_utc, 0, NULL, NULL, NULL, $createdAtUtc, $createdAtUtc,
                       NULL, NULL
                FROM selected_job_files
                ORDER BY id;
                """;
            command.Parameters.AddWithValue("$jobId", job.Id.ToString("D"));
            // A null prefix becomes an empty string, so the item key is then just the file id.
            command.Parameters.AddWithValue("$itemKeyPrefix", selection.ItemKeyPrefix ?? string.Empty);
            command.Parameters.AddWithValue("$pending", (int)PersistentJobItemState.Pending);
            command.Parameters.AddWithValue("$createdAtUtc", Format(job.CreatedAtUtc));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        // Only at commit do the job, its claims and its items become visible to other connections,
        // and all at once.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
