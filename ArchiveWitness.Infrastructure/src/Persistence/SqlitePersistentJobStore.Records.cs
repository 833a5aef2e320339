/*
 * Stores and loads background jobs, their per-file items, their resource claims and their per-file
 * results in SQLite, mapping each row to a record and back. Reads open a connection and run a
 * single query, and some reads share a transaction so their results agree. Writes first take the
 * database writer handle, then open a connection and a transaction. Ids are stored as "D"-format
 * GUID text and times as round-trip "O" UTC text, so every query and parser here must keep to
 * those two formats. Enum states are stored as integers, but a claim's resource kind is stored as
 * its name.
 */
using System.Globalization;
using System.Text.Json;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// Reading and writing the job, job item and resource claim rows.
/// </summary>
public sealed partial class SqlitePersistentJobStore
{
    /// <summary>States of a job that is unfinished: its claims and items are still in use.</summary>
    private static readonly string ActiveJobStatesSql = string.Join(", ", new[]
    {
        PersistentJobState.Queued, PersistentJobState.WaitingForResource, PersistentJobState.Running,
        PersistentJobState.Pausing, PersistentJobState.Paused, PersistentJobState.Cancelling, PersistentJobState.Interrupted,
    }.Select(static state => ((int)state).ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Keeps the failed copies of a clone that offers their retry (it completed with errors or
    /// findings) until a retry of it completed, was skipped or was cancelled, when the clone's
    /// card stops offering it.
    /// </summary>
    private static readonly string KeepsCloneRetryItemsSql = $"""
              AND NOT (job.kind = $cloneKind AND job.state IN ({(int)PersistentJobState.CompletedWithErrors}, {(int)PersistentJobState.CompletedWithFindings})
                AND item.state IN ({string.Join(", ", LocationAwareCatalogStore.CloneRetryStates.Select(static state => ((int)state).ToString(CultureInfo.InvariantCulture)))})
                AND NOT EXISTS (SELECT 1 FROM jobs AS retry WHERE json_extract(retry.definition_json, '$.RetryOfJobId') = job.id
                    AND retry.state IN ({(int)PersistentJobState.Completed}, {(int)PersistentJobState.Skipped}, {(int)PersistentJobState.Cancelled})))

        """;

    /// <summary>
    /// The order of these columns is a contract: UpsertJobAsync binds its VALUES in this order, and
    /// ReadJobsAsync reads ordinal 0 as id through ordinal 31 as resume_prompt_suppressed. A column
    /// added or moved here must be changed in both places at once.
    /// </summary>
    private const string JobColumns = """
        id, kind, definition_version, name, state, definition_json, archive_ids_json, resource_keys_json,
        changes_mask, depends_on_mask, start_message, current_message, progress_text, throughput_text, eta_text,
        progress_percent, is_indeterminate, total_items, completed_items, failed_items, total_bytes, completed_bytes,
        current_item_key, current_path, show_failure_dialog, created_at_utc, updated_at_utc, started_at_utc,
        completed_at_utc, application_version, log_file_path, resume_prompt_suppressed
        """;

    /// <summary>
    /// ReadItemsAsync depends on this order by ordinal, 0 (job_id) through 16 (completed_at_utc),
    /// so adding or reordering a column means changing its reader too.
    /// </summary>
    private const string ItemColumns = """
        job_id, item_key, archive_id, file_id, relative_path, state, attempts, expected_size,
        expected_last_write_time_utc, completed_bytes, result_json, error_kind, error_message,
        created_at_utc, updated_at_utc, started_at_utc, completed_at_utc
        """;

    public async Task<PersistentJobRecord?> GetJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The id is compared as text, so the parameter must use the same "D" format the upsert
        // writes; the ON CONFLICT(id) in UpsertJobAsync shows the id is unique.
        command.CommandText = $"SELECT {JobColumns} FROM jobs WHERE id = $id;";
        command.Parameters.AddWithValue("$id", jobId.ToString("D"));
        // At most one row can match, so SingleOrDefault gives null for an unknown id rather than
        // throwing.
        return (await ReadJobsAsync(command, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    }

    /// <summary>Every unfinished job, then the most recent others up to the limit.</summary>
    public async Task<IReadOnlyList<PersistentJobRecord>> GetStartupJobsAsync(int recentJobLimit, CancellationToken cancellationToken)
    {
        // Zero is allowed and returns only the unfinished jobs; a negative limit throws before any
        // connection is opened.
        ArgumentOutOfRangeException.ThrowIfNegative(recentJobLimit);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The finished half is wrapped in a subquery so that LIMIT applies to it alone and not to
        // the whole union. The state sets of the two halves do not overlap, so UNION drops no
        // rows. For example, 3 unfinished jobs and a limit of 5 give at most 8 rows, newest first.
        // The "O" UTC text sorts in the same order as the times it holds.
        command.CommandText = $"""
            SELECT {JobColumns} FROM jobs WHERE state IN ({ActiveJobStatesSql})
            UNION
            SELECT * FROM (SELECT {JobColumns} FROM jobs WHERE state NOT IN ({ActiveJobStatesSql}) ORDER BY created_at_utc DESC LIMIT $limit)
            ORDER BY created_at_utc DESC;
            """;
        command.Parameters.AddWithValue("$limit", recentJobLimit);
        return await ReadJobsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PersistentJobPage> GetJobHistoryPageAsync(int offset, int limit, CancellationToken cancellationToken)
    {
        // Bad paging input is clamped instead of rejected: offset -5 becomes 0 and limit 0 becomes
        // 1.
        offset = Math.Max(offset, 0);
        limit = Math.Max(limit, 1);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The count and the page are read in one transaction so the total and the rows come from
        // the same state of the table even if another writer commits between the two queries.
        await using var transaction = connection.BeginTransaction(deferred: true);
        await using var count = connection.CreateCommand();
        count.Transaction = transaction;
        count.CommandText = "SELECT COUNT(*) FROM jobs;";
        var total = Convert.ToInt64(await count.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        await using var page = connection.CreateCommand();
        page.Transaction = transaction;
        // id breaks ties between jobs created at the same instant, so rows do not swap between
        // pages. An offset past the end returns an empty page that still carries the full total.
        page.CommandText = $"SELECT {JobColumns} FROM jobs ORDER BY created_at_utc DESC, id LIMIT $limit OFFSET $offset;";
        page.Parameters.AddWithValue("$limit", limit);
        page.Parameters.AddWithValue("$offset", offset);
        var records = await ReadJobsAsync(page, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new PersistentJobPage(records, total, offset);
    }

    public async Task<IReadOnlyList<PersistentResourceClaimRecord>> GetResourceClaimsAsync(Guid? jobId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A null jobId drops the WHERE clause and returns every claim in the database. The
        // parameter is added only when the clause uses it.
        command.CommandText = "SELECT job_id, resource_kind, resource_key, effect_mask, display_name, created_at_utc FROM job_resource_claims"
            + (jobId is null ? string.Empty : " WHERE job_id = $jobId")
            + " ORDER BY job_id, resource_kind, resource_key;";
        if (jobId is { } id) command.Parameters.AddWithValue("$jobId", id.ToString("D"));
        var claims = new List<PersistentResourceClaimRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Ordinals follow the SELECT list above. The kind is parsed from its stored name, as
            // InsertAdditionalClaimsAsync writes it. A null display name falls back to the
            // resource key, so callers always get a label.
            claims.Add(new PersistentResourceClaimRecord(
                Guid.Parse(reader.GetString(0)),
                Enum.Parse<ResourceKind>(reader.GetString(1)),
                reader.GetString(2),
                (ResourceEffect)reader.GetInt64(3),
                reader.IsDBNull(4) ? reader.GetString(2) : reader.GetString(4),
                Parse(reader.GetString(5))));
        }

        return claims;
    }

    /// <summary>
    /// After a restart no job is running any more: jobs left in a running state become
    /// Interrupted (a cancelling job becomes Cancelled) and their running items Interrupted.
    /// Returns the number of jobs changed.
    /// </summary>
    public async Task<int> NormalizeInterruptedJobsAsync(DateTimeOffset interruptedAtUtc, CancellationToken cancellationToken)
    {
        // The writer handle is declared first, so it is disposed last and is still held after the
        // transaction and connection are released.
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Items are updated before jobs because the item statement finds its jobs by their running
        // states. If the job statement ran first, those jobs would already be Interrupted or
        // Cancelled, and their running items would be left as Running. Queued, Paused and already
        // Interrupted jobs are left alone. A job that was WaitingForResource becomes Interrupted
        // even though none of its items ran. Only a cancelling job gets a completion time.
        command.CommandText = """
            UPDATE job_items SET state = $itemInterrupted, updated_at_utc = $at
            WHERE state = $itemRunning AND job_id IN (SELECT id FROM jobs WHERE state IN ($waiting, $running, $pausing, $cancelling));
            UPDATE jobs SET state = CASE WHEN state = $cancelling THEN $cancelled ELSE $interrupted END,
                completed_at_utc = CASE WHEN state = $cancelling THEN $at ELSE completed_at_utc END,
                updated_at_utc = $at
            WHERE state IN ($waiting, $running, $pausing, $cancelling);
            """;
        command.Parameters.AddWithValue("$itemInterrupted", (int)PersistentJobItemState.Interrupted);
        command.Parameters.AddWithValue("$itemRunning", (int)PersistentJobItemState.Running);
        command.Parameters.AddWithValue("$waiting", (int)PersistentJobState.WaitingForResource);
        command.Parameters.AddWithValue("$running", (int)PersistentJobState.Running);
        command.Parameters.AddWithValue("$pausing", (int)PersistentJobState.Pausing);
        command.Parameters.AddWithValue("$cancelling", (int)PersistentJobState.Cancelling);
        command.Parameters.AddWithValue("$cancelled", (int)PersistentJobState.Cancelled);
        command.Parameters.AddWithValue("$interrupted", (int)PersistentJobState.Interrupted);
        command.Parameters.AddWithValue("$at", Format(interruptedAtUtc));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await using var changes = connection.CreateCommand();
        changes.Transaction = transaction;
        // changes() counts only the rows changed by the last statement, the job UPDATE, so the
        // result counts jobs and not items. It runs on the same connection inside the transaction,
        // before the commit.
        changes.CommandText = "SELECT changes();";
        var changed = Convert.ToInt32(await changes.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return changed;
    }

    public async Task SaveJobItemAsync(PersistentJobItemRecord item, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // The row itself is written by LocationAwareCatalogStore. This method supplies the writer
        // handle and a transaction of its own that is committed only if that call succeeds.
        await LocationAwareCatalogStore.SaveJobItemAsync(connection, transaction, item, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PersistentJobItemRecord>> GetJobItemsAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Items are ordered by key, which is the same order GetJobItemsPageAsync pages through.
        command.CommandText = $"SELECT {ItemColumns} FROM job_items WHERE job_id = $jobId ORDER BY item_key;";
        command.Parameters.AddWithValue("$jobId", jobId.ToString("D"));
        return await ReadItemsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Items in one transaction: either every item of the batch is saved or none is.
    /// </summary>
    public async Task SaveJobItemsAsync(IReadOnlyList<PersistentJobItemRecord> items, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty batch returns before the writer handle is taken, so it never waits on other
        // writers.
        if (items.Count == 0) return;
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        foreach (var item in items)
        {
            // A null item part-way through throws before the commit, and the transaction is
            // disposed uncommitted, so items saved earlier in the same batch are rolled back as
            // well.
            ArgumentNullException.ThrowIfNull(item);
            await LocationAwareCatalogStore.SaveJobItemAsync(connection, transaction, item, cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keyset page by item key in ordinal order (SQLite's binary collation), starting strictly
    /// after afterItemKey; null starts at the first item.
    /// </summary>
    public async Task<IReadOnlyList<PersistentJobItemRecord>> GetJobItemsPageAsync(Guid jobId, string? afterItemKey, int limit, CancellationToken cancellationToken)
    {
        // A limit of zero or less throws; a page must be able to advance.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // To get the next page, pass the key of the last item returned. For example, with keys a,
        // b, c and a limit of 2, a null key returns a, b, and "b" then returns c. A key the job
        // does not hold still works, because only the comparison matters.
        command.CommandText = $"SELECT {ItemColumns} FROM job_items WHERE job_id = $jobId AND ($after IS NULL OR item_key > $after) ORDER BY item_key LIMIT $limit;";
        command.Parameters.AddWithValue("$jobId", jobId.ToString("D"));
        // A null key is bound as DBNull so that "$after IS NULL" is true and the first page starts
        // at the smallest key.
        command.Parameters.AddWithValue("$after", (object?)afterItemKey ?? DBNull.Value);
        command.Parameters.AddWithValue("$limit", limit);
        return await ReadItemsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The distinct file ids the job's items name; items without a file are left out.</summary>
    public async Task<IReadOnlyList<Guid>> GetJobItemFileIdsAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // DISTINCT collapses items that point at the same file, and the ids are sorted as text.
        command.CommandText = "SELECT DISTINCT file_id FROM job_items WHERE job_id = $jobId AND file_id IS NOT NULL ORDER BY file_id;";
        command.Parameters.AddWithValue("$jobId", jobId.ToString("D"));
        var ids = new List<Guid>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            ids.Add(Guid.Parse(reader.GetString(0)));
        }
        return ids;
    }

    /// <summary>
    /// Stores each result as a "job.file_result" audit event, the shape the job results query
    /// (GetJobResultCountsAsync / GetJobResultPageAsync) reads back. An archive or file the catalogue
    /// no longer holds is kept in the payload only, so the foreign keys never refuse a result.
    /// </summary>
    public async Task SaveJobResultsAsync(Guid jobId, IReadOnlyList<JobFileResult> results, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(results);
        // An empty list returns before the writer handle is taken or a transaction is opened.
        if (results.Count == 0) return;
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction();
        // One timestamp is taken for the whole batch, so every result saved by this call has the
        // same occurred_at_utc.
        var occurredAt = Format(DateTimeOffset.UtcNow);
        foreach (var result in results)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Each subselect returns the id only when that archive or file row still exists, and
            // NULL otherwise, so a removed archive or file leaves a NULL foreign key instead of
            // making the insert fail. The ids themselves are still kept in the payload.
            command.CommandText = """
                INSERT INTO audit_events(id, occurred_at_utc, event_type, archive_id, file_id, payload_json)
                VALUES ($id, $at, 'job.file_result',
                    (SELECT id FROM archives WHERE id = $archive),
                    (SELECT id FROM files WHERE id = $file),
                    $payload);
                """;
            // Each event gets a new version-7 GUID, whose leading bits hold the time it was
            // created.
            command.Parameters.AddWithValue("$id", Guid.CreateVersion7().ToString("D"));
            command.Parameters.AddWithValue("$at", occurredAt);
            command.Parameters.AddWithValue("$archive", result.ArchiveId?.ToString("D") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$file", result.FileId?.ToString("D") ?? (object)DBNull.Value);
            // The payload repeats the archive and file ids even when the columns above end up
            // NULL. The category is written as its integer value.
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(new
            {
                JobId = jobId.ToString("D"),
                Category = (int)result.Category,
                result.ItemKey,
                ArchiveId = result.ArchiveId?.ToString("D"),
                FileId = result.FileId?.ToString("D"),
                result.RelativePath,
                result.Message,
                result.ArchiveRoot,
            }));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Keeps the start-up resume prompt from offering this job again, or allows it again.</summary>
    public async Task SetResumePromptSuppressedAsync(Guid jobId, bool suppressed, CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // An unknown id updates no row and raises no error.
        command.CommandText = "UPDATE jobs SET resume_prompt_suppressed = $suppressed WHERE id = $id;";
        command.Parameters.AddWithValue("$suppressed", suppressed ? 1 : 0);
        command.Parameters.AddWithValue("$id", jobId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes the job; its items and claims go with it through the foreign keys.</summary>
    public async Task DeleteJobAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var writer = await _database.AcquireWriterAsync(cancellationToken).ConfigureAwait(false);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM jobs WHERE id = $id;";
        // Deleting an id that does not exist affects no row and does not throw.
        command.Parameters.AddWithValue("$id", jobId.ToString("D"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts a new job, or overwrites every stored column of an existing one, inside the caller's
    /// transaction. created_at_utc is set only on insert: the UPDATE list leaves it out, so a job
    /// keeps its first creation time however often it is saved.
    /// </summary>
    private static async Task UpsertJobAsync(SqliteConnection connection, SqliteTransaction transaction, PersistentJobRecord job, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            INSERT INTO jobs({JobColumns})
            VALUES ($id, $kind, $definitionVersion, $name, $state, $definitionJson, $archiveIdsJson, $resourceKeysJson,
                $changesMask, $dependsOnMask, $startMessage, $currentMessage, $progressText, $throughputText, $etaText,
                $progressPercent, $isIndeterminate, $totalItems, $completedItems, $failedItems, $totalBytes, $completedBytes,
                $currentItemKey, $currentPath, $showFailureDialog, $createdAtUtc, $updatedAtUtc, $startedAtUtc,
                $completedAtUtc, $applicationVersion, $logFilePath, $resumePromptSuppressed)
            ON CONFLICT(id) DO UPDATE SET
                kind = excluded.kind, definition_version = excluded.definition_version, name = excluded.name,
                state = excluded.state, definition_json = excluded.definition_json, archive_ids_json = excluded.archive_ids_json,
                resource_keys_json = excluded.resource_keys_json, changes_mask = excluded.changes_mask,
                depends_on_mask = excluded.depends_on_mask, start_message = excluded.start_message,
                current_message = excluded.current_message, progress_text = excluded.progress_text,
                throughput_text = excluded.throughput_text, eta_text = excluded.eta_text,
                progress_percent = excluded.progress_percent, is_indeterminate = excluded.is_indeterminate,
                total_items = excluded.total_items, completed_items = excluded.completed_items,
                failed_items = excluded.failed_items, total_bytes = excluded.total_bytes,
                completed_bytes = excluded.completed_bytes, current_item_key = excluded.current_item_key,
                current_path = excluded.current_path, show_failure_dialog = excluded.show_failure_dialog,
                updated_at_utc = excluded.updated_at_utc, started_at_utc = excluded.started_at_utc,
                completed_at_utc = excluded.completed_at_utc, application_version = excluded.application_version,
                log_file_path = excluded.log_file_path, resume_prompt_suppressed = excluded.resume_prompt_suppressed;
            """;
        command.Parameters.AddWithValue("$id", job.Id.ToString("D"));
        command.Parameters.AddWithValue("$kind", job.Kind);
        command.Parameters.AddWithValue("$definitionVersion", job.DefinitionVersion);
        command.Parameters.AddWithValue("$name", job.Name);
        command.Parameters.AddWithValue("$state", (int)job.State);
        command.Parameters.AddWithValue("$definitionJson", job.DefinitionJson);
        // Archive ids are stored as a JSON array of "D"-format strings, the shape ReadJobsAsync
        // parses back with Guid.Parse.
        command.Parameters.AddWithValue("$archiveIdsJson", JsonSerializer.Serialize(job.ArchiveIds.Select(static id => id.ToString("D"))));
        command.Parameters.AddWithValue("$resourceKeysJson", JsonSerializer.Serialize(job.ResourceKeys));
        command.Parameters.AddWithValue("$changesMask", job.ChangesMask);
        command.Parameters.AddWithValue("$dependsOnMask", job.DependsOnMask);
        // Null message and progress texts are stored as empty strings, so after a round trip they
        // read back as "" and not as null.
        command.Parameters.AddWithValue("$startMessage", job.StartMessage ?? string.Empty);
        command.Parameters.AddWithValue("$currentMessage", job.CurrentMessage ?? string.Empty);
        command.Parameters.AddWithValue("$progressText", job.Progress ?? string.Empty);
        command.Parameters.AddWithValue("$throughputText", job.Throughput ?? string.Empty);
        command.Parameters.AddWithValue("$etaText", job.Eta ?? string.Empty);
        command.Parameters.AddWithValue("$progressPercent", job.ProgressPercent);
        command.Parameters.AddWithValue("$isIndeterminate", job.IsIndeterminate ? 1 : 0);
        command.Parameters.AddWithValue("$totalItems", job.TotalItems);
        command.Parameters.AddWithValue("$completedItems", job.CompletedItems);
        command.Parameters.AddWithValue("$failedItems", job.FailedItems);
        command.Parameters.AddWithValue("$totalBytes", job.TotalBytes);
        command.Parameters.AddWithValue("$completedBytes", job.CompletedBytes);
        // Current item key, current path and log file path are stored as NULL when absent, but
        // ReadJobsAsync turns NULL back into "", so a null value does not survive a save and load.
        command.Parameters.AddWithValue("$currentItemKey", (object?)job.CurrentItemKey ?? DBNull.Value);
        command.Parameters.AddWithValue("$currentPath", (object?)job.CurrentPath ?? DBNull.Value);
        command.Parameters.AddWithValue("$showFailureDialog", job.ShowFailureDialog ? 1 : 0);
        command.Parameters.AddWithValue("$createdAtUtc", Format(job.CreatedAtUtc));
        command.Parameters.AddWithValue("$updatedAtUtc", Format(job.UpdatedAtUtc));
        // Start and completion times stay NULL until set; the reader maps NULL back to a null
        // time.
        command.Parameters.AddWithValue("$startedAtUtc", job.StartedAtUtc is { } started ? Format(started) : DBNull.Value);
        command.Parameters.AddWithValue("$completedAtUtc", job.CompletedAtUtc is { } completed ? Format(completed) : DBNull.Value);
        command.Parameters.AddWithValue("$applicationVersion", job.ApplicationVersion ?? string.Empty);
        command.Parameters.AddWithValue("$logFilePath", (object?)job.LogFilePath ?? DBNull.Value);
        command.Parameters.AddWithValue("$resumePromptSuppressed", job.ResumePromptSuppressed ? 1 : 0);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads every row of a SELECT that used ItemColumns, mapping by ordinal. The file id, archive
    /// id, path, result, error fields and optional times map NULL to null. A malformed GUID or time
    /// text throws and stops the whole read.
    /// </summary>
    private static async Task<IReadOnlyList<PersistentJobItemRecord>> ReadItemsAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        var items = new List<PersistentJobItemRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            items.Add(new PersistentJobItemRecord(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                (PersistentJobItemState)reader.GetInt32(5),
                reader.GetInt32(6),
                reader.GetInt64(7),
                reader.IsDBNull(8) ? null : Parse(reader.GetString(8)),
                reader.GetInt64(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.IsDBNull(12) ? null : reader.GetString(12),
                Parse(reader.GetString(13)),
                Parse(reader.GetString(14)),
                reader.IsDBNull(15) ? null : Parse(reader.GetString(15)),
                reader.IsDBNull(16) ? null : Parse(reader.GetString(16))));
        }

        return items;
    }


    /// <summary>
    /// Reads every row of a SELECT that used JobColumns, in the column order given there.
    /// </summary>
    private static async Task<IReadOnlyList<PersistentJobRecord>> ReadJobsAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        var jobs = new List<PersistentJobRecord>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Maps a NULL column to null; used for the columns the upsert can write as NULL.
            string? Text(int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
            // Stored JSON "null" for the archive ids or resource keys becomes an empty array. Any
            // archive id that is not a valid GUID throws. Ordinal 15 is read as a double and the
            // flags as integers, where non-zero means true.
            jobs.Add(new PersistentJobRecord(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetString(3),
                (PersistentJobState)reader.GetInt32(4),
                reader.GetString(5),
                (JsonSerializer.Deserialize<string[]>(reader.GetString(6)) ?? []).Select(Guid.Parse).ToArray(),
                JsonSerializer.Deserialize<string[]>(reader.GetString(7)) ?? [],
                reader.GetInt64(8),
                reader.GetInt64(9),
                reader.GetString(10),
                reader.GetString(11),
                reader.GetString(12),
                reader.GetString(13),
                reader.GetString(14),
                reader.GetDouble(15),
                reader.GetInt32(16) != 0,
                reader.GetInt64(17),
                reader.GetInt64(18),
                reader.GetInt64(19),
                reader.GetInt64(20),
                reader.GetInt64(21),
                Text(22) ?? string.Empty,
                Text(23) ?? string.Empty,
                reader.GetInt32(24) != 0,
                Parse(reader.GetString(25)),
                Parse(reader.GetString(26)),
                Text(27) is { } started ? Parse(started) : null,
                Text(28) is { } completed ? Parse(completed) : null,
                reader.GetString(29),
                Text(30) ?? string.Empty,
                reader.GetInt32(31) != 0));
        }

        return jobs;
    }

    /// <summary>
    /// Rejects a job that could not be stored or read back: an empty id, a blank kind, or a null
    /// name, definition or list. It throws ArgumentException naming the job parameter and returns
    /// nothing.
    /// </summary>
    private static void ValidateJob(PersistentJobRecord job)
    {
        if (job.Id == Guid.Empty) throw new ArgumentException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_ValidateJob_AJobIdentifierIs_Text), nameof(job));
        ArgumentException.ThrowIfNullOrWhiteSpace(job.Kind, nameof(job));
        ArgumentNullException.ThrowIfNull(job.Name, nameof(job));
        ArgumentNullException.ThrowIfNull(job.DefinitionJson, nameof(job));
        ArgumentNullException.ThrowIfNull(job.ArchiveIds, nameof(job));
        ArgumentNullException.ThrowIfNull(job.ResourceKeys, nameof(job));
    }

    /// <summary>
    /// Returns the claim it checked, so it can be used in a Select that validates each claim as it
    /// is consumed. A resource kind outside the defined names is rejected because the kind is
    /// stored as its name and parsed back with Enum.Parse, and an undefined value has no name to
    /// parse.
    /// </summary>
    private static ResourceClaimDefinition ValidateClaim(ResourceClaimDefinition claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentException.ThrowIfNullOrWhiteSpace(claim.ResourceKey, nameof(claim));
        if (!Enum.IsDefined(claim.ResourceKind)) throw new ArgumentOutOfRangeException(nameof(claim));
        return claim;
    }

    /// <summary>Only a cancelled or skipped job gives up its items and claims when saved.</summary>
    private static bool RetainsExecutionArtifacts(PersistentJobState state)
        => state is not (PersistentJobState.Cancelled or PersistentJobState.Skipped);

    /// <summary>
    /// Every connection in this class comes from the shared database object.
    /// </summary>
    private Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        => _database.OpenConnectionAsync(cancellationToken);

    /// <summary>
    /// Converts to UTC before formatting, so every stored time has the same "+00:00" suffix and the
    /// text sorts in time order.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind reads back the exact value Format wrote.
    /// </summary>
    private static DateTimeOffset Parse(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Adds the claims to the job inside the caller's transaction; a claim already held on the
    /// same resource gains the new effects.
    /// </summary>
    internal static async Task InsertAdditionalClaimsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PersistentJobRecord job,
        IReadOnlyList<ResourceClaimDefinition> claims,
        CancellationToken cancellationToken)
    {
        // A claim on the same job, kind and key as an existing one does not add a row. Its effect
        // flags are combined with a bitwise OR, so an existing mask of 1 and a new mask of 2 give
        // 3, and effects are never removed here. An existing display name is kept, and a new name
        // is used only if the stored one is NULL.
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO job_resource_claims(job_id, resource_kind, resource_key, effect_mask, display_name, created_at_utc)
            VALUES ($jobId, $resourceKind, $resourceKey, $effectMask, $displayName, $createdAtUtc)
            ON CONFLICT(job_id, resource_kind, resource_key) DO UPDATE SET
                effect_mask = job_resource_claims.effect_mask | excluded.effect_mask,
                display_name = COALESCE(job_resource_claims.display_name, excluded.display_name);
            """;
        // The varying parameters are created once and only their values change for each claim, so
        // one command serves the whole list.
        var kind = insert.Parameters.Add("$resourceKind", SqliteType.Text);
        var key = insert.Parameters.Add("$resourceKey", SqliteType.Text);
        var effects = insert.Parameters.Add("$effectMask", SqliteType.Integer);
        var display = insert.Parameters.Add("$displayName", SqliteType.Text);
        insert.Parameters.AddWithValue("$jobId", job.Id.ToString("D"));
        // New claims take the job's creation time and not the current time. On a conflict, the
        // stored created_at_utc is left as it was.
        insert.Parameters.AddWithValue("$createdAtUtc", Format(job.CreatedAtUtc));
        // Claims are validated as the loop reaches them, so an invalid claim throws after the
        // earlier ones are already inserted. Whether those inserts are kept depends on what the
        // caller does with its transaction.
        foreach (var claim in claims.Select(ValidateClaim))
        {
            kind.Value = claim.ResourceKind.ToString();
            key.Value = claim.ResourceKey;
            effects.Value = (long)claim.Effects;
            display.Value = (object?)claim.DisplayName ?? DBNull.Value;
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
