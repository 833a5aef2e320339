/*
 * Builds and stores a manifest import plan by reading manifest entries for each folder yielded for
 * the destination node and comparing each entry's size and checksums with the file state held in
 * the database. Each entry becomes a create action, a reactivate action, no action when it already
 * matches, or a discrepancy. The actions are folded into a plan digest, and the plan row and its
 * action rows are written in one SQLite transaction.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
namespace ArchiveWitness.Infrastructure.Persistence;
public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IFileSelectionJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    public async Task<IManifestImportPlan> CreateManifestImportPlanAsync(ManifestImportPlanDraft draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The set collapses duplicates, so an additional digest equal to the primary changes
        // nothing.
        var configured = new HashSet<FileDigestAlgorithm> { draft.Options.PrimaryDigest };
        foreach (var algorithm in draft.Options.AdditionalValidationDigests) configured.Add(algorithm);
        var planId = Guid.NewGuid().ToString("N");
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Nothing is committed until the end, so a failure before the commit leaves neither the
        // plan row nor any of its actions stored.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var actions = new List<ManifestImportFileAction>();
        int discrepancies = 0;
        await foreach (var folder in folders(connection, transaction, draft.DestinationNodeId, draft.PeerRootRelativePath, cancellationToken).ConfigureAwait(false))
        {
            await foreach (var entry in draft.FileSource.ReadEntriesAsync(folder.ManifestPath, cancellationToken).ConfigureAwait(false))
            {
                if (entry.UnsafeMustSkip) continue;
                // Stored paths join folder and entry with a slash: folder "photos" and entry
                // "a/b.txt" give "photos/a/b.txt", and an empty folder path uses the entry path
                // unchanged.
                var existing = await fileState(connection, transaction, draft.DestinationNodeId, string.IsNullOrEmpty(folder.Path) ? entry.RelativePath : $"{folder.Path}/{entry.RelativePath}", cancellationToken).ConfigureAwait(false);
                var supplied = new HashSet<FileDigestAlgorithm>(entry.Checksums.Select(static checksum => checksum.Algorithm));
                // With A as primary and B as additional, an entry supplying only A is a
                // discrepancy, while one listing B then A passes, because the first checksum only
                // needs to be configured.
                if (!configured.Contains(entry.Checksums[0].Algorithm) || configured.Any(algorithm => configured.Contains(algorithm) && !supplied.Contains(algorithm))) { discrepancies++; continue; }
                // A size mismatch with a present file is counted before any digest is compared.
                if (existing.Present && existing.SizeBytes != entry.SizeBytes) { discrepancies++; continue; }
                if (!existing.Present) { actions.Add(new(Guid.NewGuid().ToString("N"), planId, folder.Path, entry.RelativePath, ManifestImportAction.CreateContentOnly, null)); continue; }
                // For an active file, every supplied checksum must equal the stored reference for
                // its algorithm, ignoring case. A match adds nothing, and any mismatch counts once
                // per entry. A deleted file is reactivated only when each configured algorithm has
                // a matching deleted reference; otherwise it is a discrepancy.
                if (existing.Active) discrepancies += entry.Checksums.Any(checksum => !existing.ActiveReferences.TryGetValue(checksum.Algorithm, out string? digest) || !string.Equals(checksum.Digest, digest, StringComparison.OrdinalIgnoreCase)) ? 1 : 0;
                else if (configured.All(algorithm => entry.Checksums.Any(checksum => checksum.Algorithm == algorithm && existing.DeletedReferences.TryGetValue(checksum.Algorithm, out string? digest) && string.Equals(checksum.Digest, digest, StringComparison.OrdinalIgnoreCase))))
                    actions.Add(new(Guid.NewGuid().ToString("N"), planId, folder.Path, entry.RelativePath, ManifestImportAction.Reactivate, null));
                else discrepancies++;
            }
        }
        var planIntegrity = PlanIntegrity.Empty;
        // Fields are joined with U+001F in action order, so folder "a" with file "bc" hashes
        // differently from folder "ab" with file "c".
        foreach (var action in actions) Hash(ref planIntegrity, string.Join('\u001f', [action.FolderRelativePath, action.File, action.Action]));
        var peer = await peerIntegrity(connection, transaction, draft.DestinationNodeId, cancellationToken).ConfigureAwait(false);
        var errors = await errorCount(connection, transaction, "manifest-import", planId, cancellationToken).ConfigureAwait(false);
        var createOnly = actions.Count(static action => action.Action == ManifestImportAction.CreateContentOnly);
        var reactivation = actions.Count(static action => action.Action == ManifestImportAction.Reactivate);
        // The catalog state is stored as its integer value and the supplemental flag as 1 or 0.
        await using (var command = connection.CreateCommand()) { command.Transaction = transaction; command.CommandText = "INSERT INTO manifest_import_plans(id,destination_node_id,scan_state_digest,peer_integrity_state_digest,plan_integrity_state_digest,primary_catalog_state,has_supplemental_digests,create_content_only_count,reactivation_count,discrepancy_count,error_count) VALUES ($id,$node,$scan,$peer,$plan,$catalog,$supplement,$create,$react,$discrepancy,$errors)"; command.Parameters.AddWithValue("$id", planId); command.Parameters.AddWithValue("$node", draft.DestinationNodeId); command.Parameters.AddWithValue("$scan", draft.ScanIntegrity.Value); command.Parameters.AddWithValue("$peer", peer.Value); command.Parameters.AddWithValue("$plan", planIntegrity.Value); command.Parameters.AddWithValue("$catalog", (long)draft.PrimaryCatalogState); command.Parameters.AddWithValue("$supplement", draft.Options.AdditionalValidationDigests.Count > 0 ? 1 : 0); command.Parameters.AddWithValue("$create", createOnly); command.Parameters.AddWithValue("$react", reactivation); command.Parameters.AddWithValue("$discrepancy", discrepancies); command.Parameters.AddWithValue("$errors", errors); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false); }
        // Action rows follow the plan row that shares their plan id.
        await insertActionsAsync(connection, transaction, actions, cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new ManifestImportPlan(new(planId, draft.DestinationNodeId, draft.ScanIntegrity, peer, planIntegrity, draft.PrimaryCatalogState, draft.Options.AdditionalValidationDigests.Count > 0, createOnly, reactivation, discrepancies, errors), actions, sqliteHandle(connection, transaction));
    }
}
