/*
 * Keeps job records and their resource claims in a SQLite database, and serves several job and
 * plan store interfaces from one class. Each method here that writes takes the writer lease from
 * the shared database runtime first, then opens a connection and runs all its statements in one
 * transaction committed at the end, so a call lands whole or not at all. Job saves upsert the job
 * row and, for states that keep no execution artifacts, drop its claims and items. Claims are
 * either replaced for a job or merged into its existing rows by OR-ing effect masks.
 * InitializeAsync only checks the schema version and migrates nothing.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IFileSelectionJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read;
    /// one static instance is shared by every store instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Shared runtime that hands out the writer lease and runs idle maintenance; writes acquire the
    /// lease before opening their connection.
    /// </summary>
    private readonly SqliteDatabaseRuntime _database;

    /// <summary>
    /// The events CTE keeps audit rows that name this job in the payload's JobId and belong to one
    /// of the job's archives or to none. The results CTE turns them into uniform rows. Plain file
    /// results keep their own Category. A clone checkpoint yields category 0 when CopyVerified is
    /// 1, else 3, against the target. A checkpoint with SourceMismatch 1 adds a category 1 row
    /// against the source. A discovery result maps Category 3 to 4 and anything else to 2. Missing
    /// archive ids and roots fall back to the job definition.
    /// </summary>
    private const string ResultQuery = "WITH events AS (\r\n    SELECT event_type, payload_json, occurred_at_utc, id FROM audit_events\r\n    WHERE (archive_id IN (SELECT value FROM json_each((SELECT archive_ids_json FROM jobs WHERE id = $job))) OR archive_id IS NULL)\r\n      AND event_type IN ('job.file_result', 'file.missing_accepted', 'file.location_accepted', 'archive.clone.file_checkpoint', 'archive.clone.discovery_result')\r\n      AND json_extract(payload_json, '$.JobId') = $job\r\n), results AS (\r\n    SELECT json_extract(payload_json, '$.Category') AS category,\r\n        json_extract(payload_json, '$.ItemKey') AS item_key,\r\n        json_extract(payload_json, '$.ArchiveId') AS archive_id,\r\n        json_extract(payload_json, '$.FileId') AS file_id,\r\n        json_extract(payload_json, '$.RelativePath') AS path,\r\n        json_extract(payload_json, '$.Message') AS message,\r\n        json_extract(payload_json, '$.ArchiveRoot') AS root, id\r\n    FROM events WHERE event_type IN ('job.file_result', 'file.missing_accepted', 'file.location_accepted')\r\n        AND json_extract(payload_json, '$.Category') IS NOT NULL\r\n    UNION ALL\r\n    SELECT CASE WHEN json_extract(json_extract(payload_json, '$.ResultJson'), '$.Result.CopyVerified') = 1 THEN 0 ELSE 3 END,\r\n        json_extract(payload_json, '$.RelativePath'),\r\n        COALESCE(json_extract(payload_json, '$.TargetArchiveId'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Target.Id')),\r\n        json_extract(json_extract(payload_json, '$.ResultJson'), '$.TargetFileId'),\r\n        COALESCE(json_extract(payload_json, '$.TargetRelativePath'), json_extract(payload_json, '$.RelativePath')),\r\n        json_extract(json_extract(payload_json, '$.ResultJson'), '$.Result.Message'),\r\n        COALESCE(json_extract(payload_json, '$.TargetRoot'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Target.RootPath')), id\r\n    FROM events WHERE event_type = 'archive.clone.file_checkpoint'\r\n    UNION ALL\r\n    SELECT 1, json_extract(payload_json, '$.RelativePath'),\r\n        COALESCE(json_extract(payload_json, '$.SourceArchiveId'), json_extract(json_extract(payload_json, '$.ResultJson'), '$.SourceArchiveId'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.Id')),\r\n        json_extract(json_extract(payload_json, '$.ResultJson'), '$.SourceFileId'),\r\n        json_extract(payload_json, '$.RelativePath'), 'File contents do not match the saved source checksum.',\r\n        COALESCE(json_extract(payload_json, '$.SourceRoot'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.RootPath')), id\r\n    FROM events WHERE event_type = 'archive.clone.file_checkpoint'\r\n        AND json_extract(json_extract(payload_json, '$.ResultJson'), '$.Result.SourceMismatch') = 1\r\n    UNION ALL\r\n    SELECT CASE WHEN json_extract(payload_json, '$.Category') = 3 THEN 4 ELSE 2 END,\r\n        json_extract(payload_json, '$.RelativePath'),\r\n        COALESCE(json_extract(payload_json, '$.SourceArchiveId'), json_extract(json_extract(payload_json, '$.ResultJson'), '$.SourceArchiveId'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.Id')), NULL,\r\n        json_extract(payload_json, '$.RelativePath'), json_extract(payload_json, '$.Message'),\r\n        COALESCE(json_extract(payload_json, '$.SourceRoot'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.RootPath')), id\r\n    FROM events WHERE event_type = 'archive.clone.discovery_result'\r\n)";

    private const ResourceEffect SyncEvidenceEffects = (ResourceEffect)4124L;
    private const ResourceEffect SyncPathEffects = (ResourceEffect)1564L;

    /// <summary>
    /// The static constructor runs once before the type is first used, so the native SQLite
    /// provider is initialized before any connection opens.
    /// </summary>
    static SqlitePersistentJobStore() => SQLitePCL.Batteries_V2.Init();

    public SqlitePersistentJobStore(string databasePath)
    {
        // A null, empty or whitespace path is rejected here rather than when the first connection
        // is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _database = new SqliteDatabaseRuntime(databasePath);
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // COALESCE turns an empty migrations table into version 0, so a catalog with no recorded
        // migrations fails the equality check below instead of reading as null.
        command.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_migrations;";
        var version = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        // Any mismatch throws, whether the catalog is older or newer than
        // SqliteSchema.CurrentVersion; the message is given both numbers.
        if (version != SqliteSchema.CurrentVersion) throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_InitializeAsync_TheCatalogMustBe_Text), SqliteSchema.CurrentVersion, version));
    }

    /// <summary>
    /// Delegates directly to the database runtime, which performs the maintenance work.
    /// </summary>
    public Task RunIdleMaintenanceAsync(CancellationToken cancellationToken)
        => _database.RunIdleMaintenanceAsync(cancellationToken);

    public async Task<int> CleanupTerminalArtifactsBatchAsync(int batchSize, CancellationToken cancellationToken)
    {
        // Zero and negative sizes throw, because the LIMIT budget below must be positive.
        if (batchSize <= 0) throw new ArgumentOutOfRangeException(nameof(batchSize), LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_CleanupTerminalArtifactsBatchAsync_TheCleanupBatchSize_Text));
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();

        await using var claims = connection.CreateCommand();
        claims.Transaction = transaction;
        // Claims and items of jobs whose state is outside ActiveJobStatesSql are removed in one
        // transaction under the writer lock, so a partial batch is never committed (the failed
        // copies of a clone that offers their retry stay). Claims go first; the LIMIT in the
        // subquery caps how many rows one call removes.
        claims.CommandText = "DELETE FROM job_resource_claims\r\nWHERE (job_id, resource_kind, resource_key) IN (\r\n    SELECT claim.job_id, claim.resource_kind, claim.resource_key\r\n    FROM jobs AS job\r\n    CROSS JOIN job_resource_claims AS claim\r\n    WHERE claim.job_id = job.id\r\n      AND job.state NOT IN (" + ActiveJobStatesSql + ")\r\n    LIMIT $batchSize\r\n);";
        claims.Parameters.AddWithValue("$batchSize", batchSize);
        var removedClaims = await claims.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        var removedItems = 0;
        // Claims spend the budget first and items get what is left. With batchSize 100 and 70
        // claims removed, items are limited to 30. With 100 claims removed, the item delete is
        // skipped and the call returns 100.
        var remaining = batchSize - removedClaims;
        if (remaining > 0)
        {
            await using var items = connection.CreateCommand();
            items.Transaction = transaction;
            items.CommandText = "DELETE FROM job_items\r\nWHERE (job_id, item_key) IN (\r\n    SELECT item.job_id, item.item_key\r\n    FROM jobs AS job\r\n    CROSS JOIN job_items AS item\r\n    WHERE item.job_id = job.id\r\n      AND job.state NOT IN (" + ActiveJobStatesSql + ")\r\n" + KeepsCloneRetryItemsSql + "    LIMIT $batchSize\r\n);";
            items.Parameters.AddWithValue("$batchSize", remaining);
            // KeepsCloneRetryItemsSql is concatenated into the item filter, and $cloneKind is
            // bound here for that fragment.
            items.Parameters.AddWithValue("$cloneKind", "archive.clone");
            removedItems = await items.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // A result below batchSize means both deletes found fewer eligible rows than their limits
        // at the time of the call; a result equal to batchSize means more rows may remain.
        return removedClaims + removedItems;
    }

    public async Task SaveJobAsync(PersistentJobRecord job, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Validation runs before the writer lease is taken, so an invalid record never waits on or
        // holds the lock.
        ValidateJob(job);
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpsertJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
        // The release happens in the same transaction as the upsert, so a terminal state is never
        // committed while the job's claims or items remain.
        if (!RetainsExecutionArtifacts(job.State))
        {
            await using var release = connection.CreateCommand();
            release.Transaction = transaction;
            release.CommandText = "DELETE FROM job_resource_claims WHERE job_id = $jobId;\r\nDELETE FROM job_items WHERE job_id = $jobId;";
            // The "D" format is the hyphenated form, the same text form used for job_id in every
            // statement here; other formats would match no rows.
            release.Parameters.AddWithValue("$jobId", job.Id.ToString("D"));
            await release.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveJobWithClaimsAsync(PersistentJobRecord job, IReadOnlyList<ResourceClaimDefinition> claims, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(claims);
        ValidateJob(job);
        // Each claim is validated, then claims with the same kind and key under
        // ResourceClaimIdentityComparer become one. Their effect masks are OR-ed (masks 1 and 4
        // give 5), and the first non-blank display name is kept. Sorting by kind, then key
        // ignoring case, fixes the insert order.
        var normalizedClaims = claims
            .Select(ValidateClaim)
            .GroupBy(
                claim => (claim.ResourceKind, claim.ResourceKey),
                ResourceClaimIdentityComparer.Instance)
            .Select(group => new ResourceClaimDefinition(
                group.Key.Item1,
                group.Key.Item2,
                group.Aggregate(ResourceEffect.None, static (effects, claim) => effects | claim.Effects),
                group.Select(static claim => claim.DisplayName).FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))))
            .OrderBy(static claim => claim.ResourceKind)
            .ThenBy(static claim => claim.ResourceKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await UpsertJobAsync(connection, transaction, job, cancellationToken).ConfigureAwait(false);
        // Existing claims are deleted before the new set is inserted, so this call replaces the
        // job's claims. An empty list leaves the job with none, unlike AddResourceClaimsAsync,
        // which only merges.
        await using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM job_resource_claims WHERE job_id = $jobId;";
            delete.Parameters.AddWithValue("$jobId", job.Id.ToString("D"));
            await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO job_resource_claims(\r\n    job_id, resource_kind, resource_key, effect_mask, display_name, created_at_utc)\r\nVALUES ($jobId, $resourceKind, $resourceKey, $effectMask, $displayName, $createdAtUtc);";
        insert.Parameters.AddWithValue("$jobId", job.Id.ToString("D"));
        var resourceKindParameter = insert.Parameters.Add("$resourceKind", SqliteType.Text);
        var resourceKeyParameter = insert.Parameters.Add("$resourceKey", SqliteType.Text);
        var effectMaskParameter = insert.Parameters.Add("$effectMask", SqliteType.Integer);
        var displayNameParameter = insert.Parameters.Add("$displayName", SqliteType.Text);
        // Every inserted row gets the job's creation time, not the time of this save.
        insert.Parameters.AddWithValue("$createdAtUtc", Format(job.CreatedAtUtc));
        // The command is prepared once and reused, with only the four per-claim parameter values
        // changed on each loop pass.
        insert.Prepare();
        foreach (var claim in normalizedClaims)
        {
            resourceKindParameter.Value = claim.ResourceKind.ToString();
            resourceKeyParameter.Value = claim.ResourceKey;
            effectMaskParameter.Value = (long)claim.Effects;
            // A missing display name is bound as DBNull.Value rather than null, so the column is
            // stored as SQL NULL.
            displayNameParameter.Value = (object?)claim.DisplayName ?? DBNull.Value;
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task AddResourceClaimsAsync(Guid jobId, IReadOnlyList<ResourceClaimDefinition> claims, CancellationToken cancellationToken)
    {
        // The empty Guid is refused because it cannot identify a job.
        if (jobId == Guid.Empty) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_AddResourceClaimsAsync_AJobIdentifierIs_Text), nameof(jobId));
        ArgumentNullException.ThrowIfNull(claims);
        // Normalized the same way as in SaveJobWithClaimsAsync, except for the sort, since the
        // upsert below makes insert order irrelevant.
        var normalized = claims.Select(ValidateClaim).GroupBy(
                claim => (claim.ResourceKind, claim.ResourceKey),
                ResourceClaimIdentityComparer.Instance)
            .Select(group => new ResourceClaimDefinition(
                group.Key.Item1,
                group.Key.Item2,
                group.Aggregate(ResourceEffect.None, static (effects, claim) => effects | claim.Effects),
                group.Select(static claim => claim.DisplayName).FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))))
            .ToArray();
        // An input that is empty after grouping returns before the writer lease is taken, so no
        // lock or transaction is opened.
        if (normalized.Length == 0) return;
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // On a conflict with an existing claim, the stored mask is OR-ed with the new one, so
        // effects are only added, never removed. The stored display name wins unless it is NULL.
        // created_at_utc is left as it was.
        insert.CommandText = "INSERT INTO job_resource_claims(\r\n    job_id, resource_kind, resource_key, effect_mask, display_name, created_at_utc)\r\nVALUES ($jobId, $resourceKind, $resourceKey, $effectMask, $displayName, $createdAtUtc)\r\nON CONFLICT(job_id, resource_kind, resource_key) DO UPDATE SET\r\n    effect_mask = job_resource_claims.effect_mask | excluded.effect_mask,\r\n    display_name = COALESCE(job_resource_claims.display_name, excluded.display_name);";
        insert.Parameters.AddWithValue("$jobId", jobId.ToString("D"));
        var resourceKindParameter = insert.Parameters.Add("$resourceKind", SqliteType.Text);
        var resourceKeyParameter = insert.Parameters.Add("$resourceKey", SqliteType.Text);
        var effectMaskParameter = insert.Parameters.Add("$effectMask", SqliteType.Integer);
        var displayNameParameter = insert.Parameters.Add("$displayName", SqliteType.Text);
        // The current time is recorded only on rows that are newly inserted, because the conflict
        // branch does not update created_at_utc.
        insert.Parameters.AddWithValue("$createdAtUtc", Format(DateTimeOffset.UtcNow));
        insert.Prepare();
        foreach (var claim in normalized)
        {
            resourceKindParameter.Value = claim.ResourceKind.ToString();
            resourceKeyParameter.Value = claim.ResourceKey;
            effectMaskParameter.Value = (long)claim.Effects;
            displayNameParameter.Value = (object?)claim.DisplayName ?? DBNull.Value;
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
