/*
 * Records per-file job results as audit events, and defines a manifest import plan that reads
 * staged rows from a manifest_plan table on its own connection. RetainResultAsync runs inside the
 * caller's transaction and upserts one audit row per job, item key and category. ManifestPlan
 * serves result pages, review groups, review files and job dependencies from the same staged rows,
 * and each public member goes through RunAsync. SameReferences and ResourceClaimIdentityComparer
 * both compare text without regard to case.
 */
using System.Collections.Concurrent;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IFileSelectionJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    /// <summary>
    /// Upserts one audit row per (job, item key, category) within the caller's transaction.
    /// Retaining the same result again hits the same id, so only payload_json is replaced and the
    /// first occurred_at_utc and archive_id stay.
    /// </summary>
    internal static async Task RetainResultAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid jobId,
        JobFileResult result,
        CancellationToken token)
    {
        if (jobId == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(jobId));
        }

        // Rejects category values cast from integers outside the enum's declared members before
        // anything is written.
        if (!Enum.IsDefined(result.Category))
        {
            throw new ArgumentOutOfRangeException(nameof(result));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(result.ItemKey);
        // The id comes from the SHA-256 of the UTF-8 text "jobId|itemKey|category", with the job
        // id in D format and the category as its name. The first 16 of the 32 hash bytes become
        // the Guid, so the same inputs always give the same id.
        var identity = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            $"{jobId:D}|{result.ItemKey}|{result.Category}"));
        var id = new Guid(identity.AsSpan(0, 16));
        // ArchiveRoot and the other optional fields may serialize as JSON null; the SQL below
        // fills ArchiveRoot when it is null.
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            JobId = jobId,
            result.Category,
            result.ItemKey,
            result.ArchiveId,
            result.FileId,
            result.RelativePath,
            result.Message,
            result.ArchiveRoot
        });
        await using var write = connection.CreateCommand();
        write.Transaction = transaction;
        // archive_id is filled only when an archives row with that id exists, and stays NULL
        // otherwise. json_extract returns SQL NULL for a JSON null, so COALESCE falls back to that
        // archive's root_path. The fallback is NULL too when no archive matches.
        write.CommandText = """
INSERT INTO audit_events(id,occurred_at_utc,event_type,archive_id,file_id,payload_json)
VALUES($id,$time,'job.file_result',(SELECT id FROM archives WHERE id=$archive),NULL,
    json_set($payload,'$.ArchiveRoot',COALESCE(json_extract($payload,'$.ArchiveRoot'),(SELECT root_path FROM archives WHERE id=$archive))))
ON CONFLICT(id) DO UPDATE SET payload_json=excluded.payload_json;
""";
        write.Parameters.AddWithValue("$id", id.ToString("D"));
        // Round-trip "O" format keeps the UTC offset and fractional seconds.
        write.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
        // With no ArchiveId, DBNull makes both archive subqueries find no row.
        write.Parameters.AddWithValue("$archive", result.ArchiveId?.ToString("D") ?? (object)DBNull.Value);
        write.Parameters.AddWithValue("$payload", payload);
        await write.ExecuteNonQueryAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// True only when both sides have the same count and each reference's algorithm is found in the
    /// reviewed map with a digest equal ignoring case, so "AB12" matches "ab12".
    /// </summary>
    private static bool SameReferences(
        IReadOnlyList<FileDigestReference> references,
        IReadOnlyDictionary<FileDigestAlgorithm, string> reviewed) =>
        references.Count == reviewed.Count && references.All(
            reference => reviewed.TryGetValue(reference.Algorithm, out var digest) &&
                string.Equals(reference.Digest, digest, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Kind must match exactly, while identity ignores case. The hash uses the same
    /// case-insensitive string hasher so that pairs counted as equal also hash equal.
    /// </summary>
    private sealed class ResourceClaimIdentityComparer : IEqualityComparer<(ResourceKind kind, string identity)>
    {
        public static ResourceClaimIdentityComparer Instance { get; } = new();
        public bool Equals((ResourceKind kind, string identity) x, (ResourceKind kind, string identity) y) =>
            x.kind == y.kind && string.Equals(x.identity, y.identity, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((ResourceKind kind, string identity) value) =>
            HashCode.Combine(value.kind, StringComparer.OrdinalIgnoreCase.GetHashCode(value.identity));
    }
    private sealed partial class ManifestPlan(
        SqliteDatabaseRuntime database,
        SqliteConnection connection,
        ArchiveCatalog archive,
        ManifestImportProfile profile,
        long files,
        long unchanged,
        IReadOnlyDictionary<ComparisonAction, long> counts,
        ManifestImportChecksumImpact impact) : IManifestImportPlan, IPreparedJobPlan, IAsyncDisposable
    {
        private bool _saved;
        private bool _disposed;
        /// <summary>
        /// Single-slot semaphore: at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        public long Files => files;
        public long Unchanged => unchanged;
        public IReadOnlyDictionary<ComparisonAction, long> Counts => counts;
        public ManifestImportChecksumImpact ChecksumImpact => impact;
        public Task<IReadOnlyList<ManifestImportItem>> ReadPageAsync(long offset, int limit, CancellationToken cancellationToken) =>
            this.RunAsync<IReadOnlyList<ManifestImportItem>>(() => ReadPageCoreAsync(offset, limit, cancellationToken), cancellationToken);

        /// <summary>
        /// Only rows with a payload are applicable items, so rows without one are skipped. Ordering
        /// by id keeps pages stable: offset 200 with limit 100 returns the 201st to 300th
        /// applicable rows.
        /// </summary>
        private async Task<IReadOnlyList<ManifestImportItem>> ReadPageCoreAsync(
            long offset,
            int limit,
            CancellationToken cancellationToken)
        {
            var result = new List<ManifestImportItem>();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT payload FROM manifest_plan WHERE payload IS NOT NULL ORDER BY id LIMIT $limit OFFSET $offset;";
            command.Parameters.AddWithValue("$limit", limit);
            command.Parameters.AddWithValue("$offset", offset);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                result.Add(System.Text.Json.JsonSerializer.Deserialize<ManifestImportItem>(reader.GetString(0))!);
            }

            return result;
        }

        public Task<IReadOnlyList<ManifestReviewGroup>> ReadReviewGroupsAsync(CancellationToken cancellationToken) =>
            this.RunAsync<IReadOnlyList<ManifestReviewGroup>>(async () =>
            {
                var groups = new List<ManifestReviewGroup>();
                await using var command = connection.CreateCommand();
                // Only rows with a detail form groups. can_apply is 1 when the row has a payload;
                // applicable groups come first, then groups sort by action and detail. Each group
                // carries its row count.
                command.CommandText = """
SELECT action, payload IS NOT NULL AS can_apply, detail, COUNT(*) FROM manifest_plan
WHERE detail IS NOT NULL GROUP BY can_apply, action, detail ORDER BY can_apply DESC, action, detail;
""";
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    groups.Add(new ManifestReviewGroup(
                        (ComparisonAction)reader.GetInt32(0),
                        reader.GetBoolean(1),
                        reader.GetString(2),
                        reader.GetInt64(3)));
                }

                return groups;
            }, cancellationToken);

        public Task<IReadOnlyList<ManifestReviewFile>> ReadReviewFilesAsync(
            ManifestReviewGroup group,
            long offset,
            int limit,
            CancellationToken cancellationToken) =>
            this.RunAsync<IReadOnlyList<ManifestReviewFile>>(async () =>
            {
                var files = new List<ManifestReviewFile>();
                await using var command = connection.CreateCommand();
                // Selects the rows of one review group by matching the same three keys the
                // grouping used: action, detail and whether a payload exists.
                // Microsoft.Data.Sqlite binds the boolean as 1 or 0, matching the comparison's
                // integer result.
                command.CommandText = """
SELECT listed_path,archive_path FROM manifest_plan WHERE action=$action AND detail=$detail
AND (payload IS NOT NULL)=$canApply ORDER BY id LIMIT $limit OFFSET $offset;
""";
                command.Parameters.AddWithValue("$action", (int)group.Action);
                command.Parameters.AddWithValue("$canApply", group.CanApply);
                // The group's Explanation is the detail text it was grouped by.
                command.Parameters.AddWithValue("$detail", group.Explanation);
                command.Parameters.AddWithValue("$limit", limit);
                command.Parameters.AddWithValue("$offset", offset);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    files.Add(new ManifestReviewFile(reader.GetString(0), reader.GetString(1)));
                }

                return files;
            }, cancellationToken);

        public Task<PreparedJobDependencies> ReadDependenciesAsync(CancellationToken cancellationToken) =>
            this.RunAsync<PreparedJobDependencies>(() => ReadDependenciesCoreAsync(cancellationToken), cancellationToken);

        /// <summary>
        /// Builds the file ids and path claims a prepared job depends on. Rows without a payload
        /// and CheckFile rows add neither.
        /// </summary>
        private async Task<PreparedJobDependencies> ReadDependenciesCoreAsync(CancellationToken cancellationToken)
        {
            var ids = new List<Guid>();
            var claims = new List<ResourceClaimDefinition>();
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT file_id,path,action,removal_at FROM manifest_plan WHERE payload IS NOT NULL AND action<>$check;";
                command.Parameters.AddWithValue("$check", (int)ComparisonAction.CheckFile);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Rows with no file id add no id, but the condition below always gives them a
                    // path claim.
                    if (!reader.IsDBNull(0))
                    {
                        ids.Add(Guid.Parse(reader.GetString(0)));
                    }

                    var action = (ComparisonAction)reader.GetInt32(2);
                    // A path is claimed when the row has no file id, copies or removes, or has a
                    // removal time. A manifest removal also asks to delete the physical file.
                    if (reader.IsDBNull(0) || action is ComparisonAction.AcceptManifestRemoval or ComparisonAction.RemoveUnexpectedRecord || !reader.IsDBNull(3))
                    {
                        // The claim key combines the archive id with the listed path, and the raw
                        // path is also passed. An AcceptManifestRemoval row gets ReadContent,
                        // PhysicalWrite and DeletePhysicalFile; other claimed rows get only the
                        // first two.
                        claims.Add(new ResourceClaimDefinition(
                            ResourceKind.RelativePath,
                            ResourceClaimKeys.RelativePath(archive.Id, reader.GetString(1)),
                            ResourceEffect.ReadContent | ResourceEffect.PhysicalWrite | (action == ComparisonAction.AcceptManifestRemoval ? ResourceEffect.DeletePhysicalFile : 0),
                            reader.GetString(1)));
                    }
                }
            }

            return new PreparedJobDependencies(ids, claims);
        }

        /// <summary>
        /// Wraps SaveJobCoreAsync in RunAsync. The lambda's true value is not exposed, so callers
        /// see only when the save completes.
        /// </summary>
        public Task SaveJobAsync(
            PersistentJobRecord job,
            IReadOnlyList<ResourceClaimDefinition> claims,
            CancellationToken cancellationToken) =>
            this.RunAsync(async () =>
            {
                await SaveJobCoreAsync(job, claims, cancellationToken).ConfigureAwait(false);
                return true;
            }, cancellationToken);
    }
}
