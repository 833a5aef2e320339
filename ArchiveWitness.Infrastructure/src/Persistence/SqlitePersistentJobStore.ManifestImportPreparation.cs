/*
 * Builds a manifest import plan by streaming the selected comparison rows into a temporary SQLite
 * table on its own connection, then hands that connection to the returned plan. Each row is
 * checked against the profile and archive, re-evaluated by the manifest comparison policy, and
 * staged either as a planned action with a serialized payload or as a review-only row. Along the
 * way it tallies per-action counts, the digest algorithms the import brings in, and how many
 * existing files already hold reusable references. On failure the connection is disposed, which
 * drops the temp table and any uncommitted inserts.
 */
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;
namespace ArchiveWitness.Infrastructure.Persistence;
public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IFileSelectionJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    #region IManifestImportPlanStore
    public async Task<IManifestImportPlan> PrepareManifestImportAsync(
        ArchiveCatalog archive,
        ManifestImportProfile profile,
        IAsyncEnumerable<ComparisonPageRow> selection,
        CancellationToken cancellationToken,
        DigestAlgorithmPolicy? digestPolicy = null,
        bool includeUnchangedInReview = false)
    {
        // The connection is not disposed on success, because SQLite temp tables exist only on the
        // connection that created them; the returned ManifestPlan takes ownership of it.
        SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken, null, false).ConfigureAwait(false);
        try
        {
            await using (SqliteCommand create = connection.CreateCommand())
            {
                // temp_store=FILE keeps the temp table in a file rather than in memory. The
                // case-insensitive unique index on path makes a second row whose path differs only
                // by case fail the insert, which aborts the whole preparation.
                create.CommandText = """
                    PRAGMA temp_store=FILE;
                    CREATE TEMP TABLE manifest_plan(id INTEGER PRIMARY KEY,file_id TEXT,path TEXT,action INTEGER,payload TEXT,size INTEGER,modified TEXT,
                        removal_at TEXT,detail TEXT,listed_path TEXT,archive_path TEXT);
                    CREATE UNIQUE INDEX temp.ux_manifest_plan_path ON manifest_plan(path COLLATE NOCASE);
                    """;
                await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            // unchanged counts review-only rows, whether they are skipped or stored. planned and
            // counts cover only rows that carry an import payload.
            long unchanged = 0, planned = 0; Dictionary<ComparisonAction, long> counts = new();
            // When no policy is given, the default policy's algorithms decide which existing
            // references count as reusable.
            HashSet<FileDigestAlgorithm> configured = (digestPolicy ?? DigestAlgorithmPolicy.Default).AllAlgorithms.ToHashSet();
            HashSet<FileDigestAlgorithm> manifestAlgorithms = new(), cacheableAlgorithms = new();
            long cacheableFiles = 0;
            // All inserts share one deferred transaction, so a failure partway leaves no
            // half-built plan.
            await using (SqliteTransaction transaction = connection.BeginTransaction(true))
            {
                await using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO manifest_plan(file_id,path,action,payload,size,modified,removal_at,detail,listed_path,archive_path)
                    VALUES($file,$path,$action,$payload,(SELECT size FROM files WHERE id=$file),(SELECT last_write_time_utc FROM files WHERE id=$file),
                        $removed,$detail,$listedPath,$archivePath);
                    """;
                // Parameters are later set by position, so this Add order is the order used below:
                // 0 file, 1 path, 2 action, 3 payload, 4 removal time, 5 detail, 6 listed path, 7
                // archive path.
                insert.Parameters.Add("$file", SqliteType.Text); insert.Parameters.Add("$path", SqliteType.Text);
                insert.Parameters.Add("$action", SqliteType.Integer); insert.Parameters.Add("$payload", SqliteType.Text);
                insert.Parameters.Add("$removed", SqliteType.Text); insert.Parameters.Add("$detail", SqliteType.Text);
                insert.Parameters.Add("$listedPath", SqliteType.Text); insert.Parameters.Add("$archivePath", SqliteType.Text);
                insert.Prepare();
                await foreach (ComparisonPageRow row in selection.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    ComparisonAction action = row.Action;
                    bool reviewOnly = action is ComparisonAction.Skip or ComparisonAction.Review;
                    // Without review mode, a Skip or Review row is only counted and never stored.
                    if (reviewOnly && !includeUnchangedInReview) { ++unchanged; continue; }
                    ComparisonRow comparison = row.Comparison;
                    // Every row must carry a manifest that matches the profile's mapping id, mode,
                    // coverage and check time, and any peer file must belong to this archive. A
                    // single mismatch aborts the prepare.
                    if (comparison.Manifest is null || comparison.MappingId != profile.Id ||
                        comparison.Manifest.Mode != profile.Mode || comparison.Manifest.Coverage != profile.Coverage ||
                        comparison.Manifest.CheckTimeUtc != profile.CheckTimeUtc || (comparison.Right.File is { } peer && peer.ArchiveId != archive.Id))
                        throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Manifest_PrepareManifestImportAsync_ASelectedManifestAction_Text));
                    ManifestComparisonDecision decision = ManifestComparisonPolicy.Evaluate(comparison);
                    // An action that the policy no longer offers is an error in normal mode. In
                    // review mode it is downgraded to a review-only row that records why it is
                    // unavailable.
                    bool unavailable = !decision.Proposal.Choices.Contains(action);
                    if (unavailable && !includeUnchangedInReview) throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_Manifest_PrepareManifestImportAsync_ASelectedManifestAction_Text));
                    reviewOnly |= unavailable;
                    // These actions store manifest digests, so every algorithm in the manifest
                    // entries goes into the reported impact.
                    if (!reviewOnly && action is ComparisonAction.SaveManifestReference or ComparisonAction.RecordAndSaveManifestReference or ComparisonAction.CreateExpectedMissing or ComparisonAction.AcceptManifestRemoval)
                        manifestAlgorithms.UnionWith(comparison.Manifest.Entries.Select(entry => entry.Algorithm));
                    if (!reviewOnly && action is ComparisonAction.SaveManifestReference or ComparisonAction.RecordAndSaveManifestReference)
                    {
                        PeerCatalogFileSnapshot? existing = comparison.Right.File;
                        // An existing file that is not accepted-missing can reuse references for
                        // algorithms that are supplied by the manifest, configured, and already
                        // active. Example: supplied {X,Y}, configured {X,Y}, active {Y,Z} gives
                        // reusable [Y] and adds one to cacheableFiles.
                        if (existing is not null && existing.PresenceState != PresenceState.AcceptedMissing &&
                            comparison.Manifest.Entries.Any(entry => configured.Contains(entry.Algorithm) && existing.ActiveReferences.ContainsKey(entry.Algorithm)))
                        {
                            HashSet<FileDigestAlgorithm> supplied = comparison.Manifest.Entries.Select(entry => entry.Algorithm).ToHashSet();
                            FileDigestAlgorithm[] reusable = existing.ActiveReferences.Keys.Where(algorithm => supplied.Contains(algorithm) && configured.Contains(algorithm)).ToArray();
                            if (reusable.Length != 0)
                            {
                                ++cacheableFiles;
                                cacheableAlgorithms.UnionWith(reusable);
                            }
                        }
                    }
                    ManifestAcceptedRemoval? acceptance = comparison.Manifest.PreviousRemoval;
                    // The file id comes from the peer file, or else from a previously accepted
                    // removal. When neither exists, file_id is NULL, and so are the size and
                    // modified subqueries.
                    Guid? fileId = comparison.Right.File?.FileId ?? acceptance?.FileId;
                    insert.Parameters[0].Value = fileId is { } id ? id.ToString("D") : DBNull.Value;
                    // The path falls back from the peer path, to the first manifest entry's path,
                    // to the comparison key.
                    insert.Parameters[1].Value = comparison.Right.File?.RelativePath ?? comparison.Manifest.Entries.FirstOrDefault()?.RelativePath ?? comparison.RelativeKey;
                    insert.Parameters[2].Value = (int)action;
                    // Only planned rows get a JSON payload; review-only rows store NULL.
                    insert.Parameters[3].Value = !reviewOnly ? JsonSerializer.Serialize(new ManifestImportItem(action, comparison)) : DBNull.Value;
                    insert.Parameters[4].Value = acceptance?.AcceptedAtUtc is { } acceptedAt ? Format(acceptedAt) : DBNull.Value;
                    // Detail is filled only in review mode. Unavailable rows get the reason,
                    // planned rows get an explanation, and Skip or Review rows get an empty
                    // string.
                    insert.Parameters[5].Value = includeUnchangedInReview
                        ? (unavailable
                            ? LegacyOperationText.Format(ManifestComparisonPolicy.ExplainUnavailable(comparison, action, decision))
                            : !reviewOnly ? LegacyOperationText.Format(ManifestComparisonPolicy.Explain(comparison, action)) : "")
                        : DBNull.Value;
                    insert.Parameters[6].Value = comparison.Manifest.Entries.FirstOrDefault()?.SourceRelativePath ?? "";
                    // When there is no peer file, a planned action other than
                    // CreateExpectedMissing targets the comparison key. Otherwise the archive path
                    // is empty.
                    insert.Parameters[7].Value = comparison.Right.File?.RelativePath ?? (!reviewOnly && action != ComparisonAction.CreateExpectedMissing ? comparison.RelativeKey : "");
                    await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    if (reviewOnly) ++unchanged; else { counts[action] = counts.GetValueOrDefault(action) + 1; ++planned; }
                }
                // The (action, detail, id) index is built once, after all rows are loaded, and
                // only when review rows and details exist.
                if (includeUnchangedInReview)
                {
                    await using SqliteCommand index = connection.CreateCommand();
                    index.Transaction = transaction;
                    index.CommandText = "CREATE INDEX temp.ix_manifest_review_group ON manifest_plan(action,detail,id);";
                    await index.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            // The algorithm sets are sorted so that the reported impact lists come out in a stable
            // order.
            ManifestImportChecksumImpact impact = new([.. manifestAlgorithms.Order()], cacheableFiles, [.. cacheableAlgorithms.Order()]);
            return new ManifestPlan(_database, connection, archive, profile, planned, unchanged, counts, impact);
        }
        catch
        {
            // The connection must be disposed here because the plan that would own it was never
            // created.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    #endregion
}
