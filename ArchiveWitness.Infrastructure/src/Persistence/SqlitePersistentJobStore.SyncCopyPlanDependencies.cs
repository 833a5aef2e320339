/*
 * Reads every row of the saved sync-copy plan and turns it into the file ids and resource claims
 * the prepared job depends on. Each row adds its source file, any target file, the target path,
 * and the master archive or region it reads. It also adds duplicate-group entries for every digest
 * involved. Claims are keyed by kind and key, so a later row with the same key replaces an earlier
 * claim.
 */
using System.Text.Json;
using ArchiveWitness.Core.Services;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Infrastructure.Persistence;

public sealed partial class SqlitePersistentJobStore : IPersistentJobStore, IFileSelectionJobStore, IArchiveRemovalPlanStore, IArchiveSyncCopyPlanStore, IManifestImportPlanStore
{
    private sealed partial class SyncCopyPlan : IArchiveSyncCopyPlan, IPreparedJobPlan, IAsyncDisposable
    {
        /// <summary>
        /// Single-slot semaphore, so at most one caller holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private bool _saved;
        private bool _disposed;

        private async Task<PreparedJobDependencies> ReadDependenciesCoreAsync(CancellationToken cancellationToken)
        {
            var fileIds = new List<Guid>();
            // Keyed by kind and key so repeated claims collapse; the last write for a key decides
            // its effect.
            var resources = new Dictionary<(ResourceKind Kind, string Key), ResourceClaimDefinition>();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT source_id,source_archive,target_archive,target_path,payload,reference_json,target_id FROM sync_copy_plan;";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Guid.Parse throws on malformed text, which aborts the whole read rather than
                // skipping the row.
                fileIds.Add(Guid.Parse(reader.GetString(0)));
                using var document = JsonDocument.Parse(reader.GetString(4));
                var change = JsonSerializer.Deserialize<ArchiveSyncFileChange>(document.RootElement.GetProperty("SyncChange"));
                // An evidence update changes only the target's catalog evidence; every other action
                // writes at the target path, which makes its archive a target of the copy.
                var effect = change.Action is ComparisonAction.UpdateEvidenceLeft or ComparisonAction.UpdateEvidenceRight
                    ? ResourceEffect.UpdateMetadata
                    : ResourceEffect.UpdateLocation | ResourceEffect.PhysicalWrite | ResourceEffect.UpdateMetadata;
                // A row without a target id makes no file claim for the target, only the path
                // claim below.
                if (!reader.IsDBNull(6))
                {
                    var targetId = Guid.Parse(reader.GetString(6));
                    fileIds.Add(targetId);
                    var fileKey = ResourceClaimKeys.File(targetId);
                    resources[(ResourceKind.File, fileKey)] = new(ResourceKind.File, fileKey, effect, reader.GetString(3));
                }
                var pathKey = ResourceClaimKeys.RelativePath(Guid.Parse(reader.GetString(2)), reader.GetString(3));
                resources[(ResourceKind.RelativePath, pathKey)] = new(ResourceKind.RelativePath, pathKey, effect, reader.GetString(3));
                if (change.Action is ComparisonAction.CopyLeftToRight or ComparisonAction.CopyRightToLeft)
                {
                    // A copy to an empty path has no reviewed target; the planned path stands in.
                    var parent = ResourceClaimKeys.RelativePath(change.Target?.ArchiveId ?? Guid.Parse(reader.GetString(2)), change.Target?.RelativePath ?? reader.GetString(3));
                    // When Target is null this key equals pathKey and overwrites it with the full
                    // write effect, even for a row whose effect was metadata-only.
                    resources[(ResourceKind.RelativePath, parent)] = new(ResourceKind.RelativePath, parent, ResourceEffect.UpdateLocation | ResourceEffect.PhysicalWrite | ResourceEffect.UpdateMetadata, change.Target?.RelativePath ?? reader.GetString(3));
                }
                if (change.MasterArchiveId is { } masterId)
                {
                    // With no region the whole archive inventory is read; otherwise only the
                    // region prefix is.
                    var master = string.IsNullOrEmpty(change.MasterRegion)
                        ? ResourceClaimKeys.Archive(masterId)
                        : ResourceClaimKeys.RelativePath(masterId, change.MasterRegion!.TrimEnd('/', '\\') + "/");
                    resources[(string.IsNullOrEmpty(change.MasterRegion) ? ResourceKind.ArchiveInventory : ResourceKind.RelativePath, master)] = new(string.IsNullOrEmpty(change.MasterRegion) ? ResourceKind.ArchiveInventory : ResourceKind.RelativePath, master, ResourceEffect.ReadContent, LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SyncCopy_ReadDependenciesCoreAsync_MasterAbsenceCheck_Text, false));
                }
                // Digests from the stored references, target references, source state and target
                // digests are merged; Distinct drops repeats across these lists.
                foreach (var digest in JsonSerializer.Deserialize<FileDigestReference[]>(reader.GetString(5))!
                    .Select(reference => new FileDigestValue(reference.Algorithm, reference.Digest))
                    .Concat(change.TargetReferences.Select(reference => new FileDigestValue(reference.Algorithm, reference.Digest)))
                    .Concat(change.SourceState?.Digests ?? [])
                    .Concat(change.TargetDigests)
                    .Distinct())
                {
                    // Each digest is claimed in both left and right, so two distinct digests yield
                    // four duplicate-group claims.
                    foreach (var id in new[] { left.Id, right.Id })
                    {
                        var digestKey = ResourceClaimKeys.DuplicateGroup(id, $"{digest.Algorithm}:{digest.Value}");
                        resources[(ResourceKind.DuplicateGroup, digestKey)] = new(ResourceKind.DuplicateGroup, digestKey, ResourceEffect.UpdateMetadata, LegacyOperationText.Template(OperationReason.Jobs_SqlitePersistentJobStore_SyncCopy_ReadDependenciesCoreAsync_CopiedContentRelationship_Text, false));
                    }
                }
            }
            // A file id can appear as both a source and a target, or in several rows, so ids are
            // de-duplicated here.
            return new(fileIds.Distinct().ToArray(), resources.Values.ToArray());
        }
    }
}
