/*
 * Turns the audit log into per-job file results and reads them back as counts, filtered pages and
 * filter choices. It also records finished job items as results. JobResultsQuery is a shared
 * prefix: it ends in the `results` CTE, and each reader appends its own final SELECT to it. The
 * page and choice readers first call ConfigureResultQuery, which binds parameters, registers the
 * SQL functions the filters use and returns a WHERE clause to append. Each reader opens its own
 * connection, and cancelling the token interrupts the statement that is running.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IFileSelectionJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    /// <summary>
    /// The `events` CTE keeps only rows whose payload JobId equals $job and whose archive is one of
    /// the job's archives (or none). The `results` CTE then maps four payload shapes onto the
    /// columns category, item_key, archive_id, file_id, path, message, root and id. Category
    /// integers are JobResultCategory values, as the readers cast them. ResultJson is a JSON string
    /// nested in the payload, so it needs a second json_extract. A clone checkpoint with
    /// SourceMismatch = 1 yields two rows, one for the target side and one for the source side.
    /// When the payload has no archive id or root, the value falls back to the job's
    /// definition_json.
    /// </summary>
    private const string JobResultsQuery = """
        WITH events AS (
            SELECT event_type, payload_json, occurred_at_utc, id FROM audit_events
            WHERE (archive_id IN (SELECT value FROM json_each((SELECT archive_ids_json FROM jobs WHERE id = $job))) OR archive_id IS NULL)
              AND event_type IN ('job.file_result', 'file.missing_accepted', 'file.location_accepted', 'archive.clone.file_checkpoint', 'archive.clone.discovery_result')
              AND json_extract(payload_json, '$.JobId') = $job
        ), results AS (
            SELECT json_extract(payload_json, '$.Category') AS category,
                json_extract(payload_json, '$.ItemKey') AS item_key,
                json_extract(payload_json, '$.ArchiveId') AS archive_id,
                json_extract(payload_json, '$.FileId') AS file_id,
                json_extract(payload_json, '$.RelativePath') AS path,
                json_extract(payload_json, '$.Message') AS message,
                json_extract(payload_json, '$.ArchiveRoot') AS root, id
            FROM events WHERE event_type IN ('job.file_result', 'file.missing_accepted', 'file.location_accepted')
                AND json_extract(payload_json, '$.Category') IS NOT NULL
            UNION ALL
            SELECT CASE WHEN json_extract(json_extract(payload_json, '$.ResultJson'), '$.Result.CopyVerified') = 1 THEN 0 ELSE 3 END,
                json_extract(payload_json, '$.RelativePath'),
                COALESCE(json_extract(payload_json, '$.TargetArchiveId'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Target.Id')),
                json_extract(json_extract(payload_json, '$.ResultJson'), '$.TargetFileId'),
                COALESCE(json_extract(payload_json, '$.TargetRelativePath'), json_extract(payload_json, '$.RelativePath')),
                json_extract(json_extract(payload_json, '$.ResultJson'), '$.Result.Message'),
                COALESCE(json_extract(payload_json, '$.TargetRoot'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Target.RootPath')), id
            FROM events WHERE event_type = 'archive.clone.file_checkpoint'
            UNION ALL
            SELECT 1, json_extract(payload_json, '$.RelativePath'),
                COALESCE(json_extract(payload_json, '$.SourceArchiveId'), json_extract(json_extract(payload_json, '$.ResultJson'), '$.SourceArchiveId'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.Id')),
                json_extract(json_extract(payload_json, '$.ResultJson'), '$.SourceFileId'),
                json_extract(payload_json, '$.RelativePath'), 'File contents do not match the saved source checksum.',
                COALESCE(json_extract(payload_json, '$.SourceRoot'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.RootPath')), id
            FROM events WHERE event_type = 'archive.clone.file_checkpoint'
                AND json_extract(json_extract(payload_json, '$.ResultJson'), '$.Result.SourceMismatch') = 1
            UNION ALL
            SELECT CASE WHEN json_extract(payload_json, '$.Category') = 3 THEN 4 ELSE 2 END,
                json_extract(payload_json, '$.RelativePath'),
                COALESCE(json_extract(payload_json, '$.SourceArchiveId'), json_extract(json_extract(payload_json, '$.ResultJson'), '$.SourceArchiveId'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.Id')), NULL,
                json_extract(payload_json, '$.RelativePath'), json_extract(payload_json, '$.Message'),
                COALESCE(json_extract(payload_json, '$.SourceRoot'), json_extract((SELECT definition_json FROM jobs WHERE id = $job), '$.Source.RootPath')), id
            FROM events WHERE event_type = 'archive.clone.discovery_result'
        )
        """;

    /// <summary>
    /// Only the `results` CTE is used here. No filter functions are needed, so ConfigureResultQuery
    /// is not called and no validation runs.
    /// </summary>
    public async Task<IReadOnlyDictionary<JobResultCategory, long>> GetJobResultCountsAsync(Guid jobId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // sqlite3_interrupt aborts the statement running on this connection when the token fires.
        // The registration is disposed before the connection closes.
        using var registration = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
        await using var command = connection.CreateCommand();
        command.CommandText = JobResultsQuery + "SELECT category, COUNT(*) FROM results GROUP BY category ORDER BY category;";
        command.Parameters.AddWithValue("$job", jobId.ToString("D"));
        var counts = new Dictionary<JobResultCategory, long>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            counts[(JobResultCategory)reader.GetInt32(0)] = reader.GetInt64(1);
        // The raw per-category counts go through JobResultPresentation.GetBuckets, and its
        // buckets, not the SQL rows, set the keys and values returned.
        return JobResultPresentation.GetBuckets(counts).ToDictionary(bucket => bucket.Category, bucket => 
            bucket.Count);
    }

    /// <summary>
    /// Two statements run on one command: a filtered total, then one ordered page. The total counts
    /// every matching row, not just the page.
    /// </summary>
    public async Task<JobResultPage> GetJobResultPageAsync(Guid jobId, JobResultQuery query,
        CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using var registration = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
        await using var command = connection.CreateCommand();
        var predicate = ConfigureResultQuery(command, jobId, query);
        // $limit and $offset are bound only after this count has run, and the count statement does
        // not reference them.
        command.CommandText = JobResultsQuery + "SELECT COUNT(*) FROM results" + predicate;
        var count = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        // Only the two fixed expressions below and a fixed ASC/DESC keyword enter the SQL text.
        // All caller text is passed as bound parameters.
        var sort = query.SortByDetail ? "job_result_detail(message)" : "path";
        command.CommandText = JobResultsQuery + "SELECT category,item_key,archive_id,file_id,path,job_result_detail(message),root FROM results"
            + predicate + $$""" ORDER BY {{sort}} COLLATE NOCASE {{(query.Descending ? "DESC" : "ASC")}}, id LIMIT $limit OFFSET $offset;""";
        command.Parameters.AddWithValue("$limit", query.Limit);
        command.Parameters.AddWithValue("$offset", query.Offset);
        var rows = new List<JobFileResult>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Columns 2 and 3 must hold Guid text, because Guid.Parse throws on anything else. A null
        // detail is replaced with the localized "no additional detail" text.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(
                new((JobResultCategory)reader.GetInt32(0), reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? null : Guid.Parse(reader.GetString(2)),
                    reader.IsDBNull(3) ? null : Guid.Parse(reader.GetString(3)),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Results_GetJobResultPageAsync_NoAdditionalDetail_Text, false) : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6)));
        return new(rows, count);
    }

    /// <summary>
    /// Returns the distinct non-empty values of one facet column under the current filters, for
    /// filling a filter list. Query Limit and Offset are still validated, but they do not page this
    /// result.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetJobResultChoicesAsync(Guid jobId, JobResultQuery query,
        JobResultFacet facet, CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using var registration = cancellationToken.Register(() => SQLitePCL.raw.sqlite3_interrupt(connection.Handle));
        await using var command = connection.CreateCommand();
        var predicate = ConfigureResultQuery(command, jobId, query);
        var column = facet switch
        {
            JobResultFacet.Extension => "job_result_extension(path)",
            JobResultFacet.Detail => "COALESCE(path,'')",
            _ => "job_result_detail(message)"
        };
        // GROUP BY with NOCASE merges values that differ only in case, so one representative
        // spelling is returned for each group.
        command.CommandText = JobResultsQuery + $$"""SELECT {{column}} FROM results""" +
            predicate + $$""" AND {{column}} != '' GROUP BY {{column}} COLLATE NOCASE ORDER BY {{column}} COLLATE NOCASE;""";
        var values = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            values.Add(reader.GetString(0));
        return values;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException unless Offset &gt;= 0, Limit is 1 to 1000 and Category is
    /// a defined enum value. Both functions are registered on the command's connection, so the
    /// command must already have one.
    /// </summary>
    private static string ConfigureResultQuery(SqliteCommand command, Guid jobId, JobResultQuery query)
    {
        if (query.Offset < 0 || query.Limit is < 1 or > 1000 || !Enum.IsDefined(query.Category))
            throw new ArgumentOutOfRangeException(nameof(query));
        command.Connection!.CreateFunction("job_result_detail", (string? value) => JobResultPresentation.FormatDetail(value), isDeterministic: true);
        // Strips the directory first, so "dir.d/file" gives "". The last dot then splits the name:
        // "a/b.Tar.GZ" gives "gz", ".bashrc" gives "bashrc" and "file." gives "".
        command.Connection!.CreateFunction("job_result_extension", (string? path) =>
        {
            var value = (path ?? "").AsSpan();
            var separator = value.LastIndexOfAny('/', '\\');
            if (separator >= 0) value = value[(separator + 1)..];
            var dot = value.LastIndexOf('.');
            return dot < 0 ? "" : value[(dot + 1)..].ToString().ToLowerInvariant();
        }, isDeterministic: true);
        command.Parameters.AddWithValue("$job", jobId.ToString("D"));
        // The requested category is expanded by GetSourceCategories into a JSON array, and SQL
        // matches rows against it with json_each.
        command.Parameters.AddWithValue("$categories", JsonSerializer.Serialize(JobResultPresentation.GetSourceCategories(query.Category)));
        command.Parameters.AddWithValue("$path", query.PathContains ?? "");
        // An empty $path turns the path filter off. Otherwise it is a case-insensitive substring
        // test, with a null path treated as "".
        var predicate = " WHERE category IN (SELECT value FROM json_each($categories)) AND ($path = '' OR instr(lower(COALESCE(path,'')), lower($path)) > 0)";
        if (query.FileExtensions is { Count: > 0 })
        {
            command.Parameters.AddWithValue("$extensions", JsonSerializer.Serialize(query.FileExtensions));
            // Requested extensions are lowered in SQL, which makes them comparable with the
            // lowercase output of job_result_extension.
            predicate += " AND job_result_extension(path) IN (SELECT lower(value) FROM json_each($extensions))";
        }
        if (query.Details is { Count: > 0 })
        {
            command.Parameters.AddWithValue("$details", JsonSerializer.Serialize(query.Details));
            // Details must match the formatted detail text exactly, with case significant, unlike
            // the path and extension filters.
            predicate += " AND job_result_detail(message) IN (SELECT value FROM json_each($details))";
        }
        return predicate;
    }

    /// <summary>
    /// Stores one result row for a finished job item. Items with no relative path, and items still
    /// pending, running or cancelled, are skipped.
    /// </summary>
    internal static async Task RetainItemResultAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        PersistentJobItemRecord item,
        CancellationToken token)
    {
        if (item.RelativePath is null || item.State is PersistentJobItemState.Pending or PersistentJobItemState.Running or PersistentJobItemState.Cancelled)
            return;
        // Without an error message, the state name (such as "Completed") becomes the message.
        var message = item.ErrorMessage ?? item.State.ToString();
        var category = item.State switch
        {
            PersistentJobItemState.Completed => JobResultCategory.Completed,
            PersistentJobItemState.Skipped => JobResultCategory.Skipped,
            PersistentJobItemState.Missing => JobResultCategory.Missing,
            _ => JobResultCategory.Errors
        };
        if (item.ResultJson is not null)
        {
            using var document = JsonDocument.Parse(item.ResultJson);
            var result = document.RootElement;
            // Property names are looked up case-insensitively, so "message" and "Message" both
            // match.
            var values = result.EnumerateObject().ToDictionary(property => property.Name, property => property.Value, StringComparer.OrdinalIgnoreCase);
            // A result that carries SourceFileId is not stored here at all.
            if (values.ContainsKey("SourceFileId")) return;
            if (values.TryGetValue("Message", out var value)) message = value.GetString() ?? message;
            // Any positive integrity or manifest-candidate mismatch count, or a true MarkedMissing
            // or RemovedObservation flag, moves the item to Findings.
            if (values.TryGetValue("IntegrityMismatches", out var integrity) && integrity.GetInt64() > 0 || values.TryGetValue("ManifestCandidateMismatches", out var candidate) && candidate.GetInt64() > 0 || values.TryGetValue("MarkedMissing", out var missing) && missing.GetBoolean() || values.TryGetValue("RemovedObservation", out var removed) && removed.GetBoolean()) category = JobResultCategory.Findings;
            // A result with RequestedStreamCount and State is classified from its media state, and
            // this replaces any category set above, including MissingOrMismatch from the mismatch
            // counters. Skipped items stay skipped.
            if (item.State is not PersistentJobItemState.Skipped && values.TryGetValue("RequestedStreamCount", out _) && values.TryGetValue("State", out var state)) category = (MediaState)state.GetInt32() switch
            {
                MediaState.NotChecked or MediaState.Unsupported => JobResultCategory.Unchanged,
                MediaState.Invalid or MediaState.Incomplete => JobResultCategory.Findings,
                MediaState.Warning => JobResultCategory.Warnings,
                MediaState.Valid => JobResultCategory.Completed,
                _ => JobResultCategory.Errors
            };
        }
        // Root is passed as null for item results, so these rows carry no archive root.
        await RetainResultAsync(connection, transaction, item.JobId,
            new(category, item.ItemKey, item.ArchiveId, item.FileId, item.RelativePath, message, null), token).ConfigureAwait(false);
    }
}
