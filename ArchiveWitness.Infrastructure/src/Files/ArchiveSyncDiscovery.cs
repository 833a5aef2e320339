/*
 * Confirms, just before sync changes are applied, that paths the changes expect to be missing from
 * the master archive are still missing. VerifyPathStillAbsent checks one change's master path.
 * VerifyAbsent walks the master folders for groups of changes. Both throw IOException on a
 * mismatch and resolve relative paths through
 * TransactionalControlledArchiveWriteService.ValidateRemovalPath.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

internal static class ArchiveSyncDiscovery {
    /// <summary>
    /// If GetAttributes succeeds, the path exists and the check fails. If the path is not found,
    /// the root itself is checked, so that a missing root is reported instead of being taken as
    /// absence.
    /// </summary>
    internal static void VerifyPathStillAbsent(ArchiveSyncFileChange change, ArchiveCatalog master) {
        if (change.MasterArchiveId != master.Id) throw new IOException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncDiscovery_VerifyPathStillAbsent_TheMasterArchiveChanged_Text));
        var path = TransactionalControlledArchiveWriteService.ValidateRemovalPath(master, change.MasterPath);
        try {
            File.GetAttributes(path);
            throw new IOException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncDiscovery_VerifyPathStillAbsent_TheMasterNowContains_Text));
        } catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) {
            if ((File.GetAttributes(master.RootPath) & FileAttributes.Directory) == 0)
                throw new IOException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncDiscovery_VerifyPathStillAbsent_TheMasterIsUnavailable_Text));
        }
    }

    internal static void VerifyAbsent(IReadOnlyList<ArchiveSyncFileChange> changes, ArchiveCatalog left, ArchiveCatalog right, CancellationToken token) {
        // Changes are grouped by master, region and recursive flag, so each region is scanned once
        // for all of its changes.
        foreach (var group in changes.Where(change => !(change.OperationKind == ArchiveSyncOperationKind.CreateDirectory && change.DestinationSide is PeerComparisonSideKind.Left or PeerComparisonSideKind.Right))
                     .GroupBy(change => (change.MasterArchiveId, change.MasterRegion, change.RecursiveRegion))) {
            // If the id matches neither catalog, the check on the next line rejects the group.
            var master = group.Key.MasterArchiveId == left.Id ? left : right;
            if (master.Id != group.Key.MasterArchiveId) throw new IOException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncDiscovery_VerifyAbsent_TheRemovalSMaster_Text));
            var root = Path.GetFullPath(master.RootPath);
            var region = group.Key.MasterRegion;
            // An empty region stands for the archive root.
            var regionPath = region.Length == 0 ? root : TransactionalControlledArchiveWriteService.ValidateRemovalPath(master, region);
            // On Windows the set ignores case, so "A/b.txt" and "a/B.TXT" count as the same path.
            var removedPaths = group
                .Select(change => Path.GetFullPath(Path.Combine(root, change.MasterPath)))
                .ToHashSet(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            // If the region folder is missing, its path is walked one segment at a time from the
            // root. A missing segment means there is nothing to check, a segment that is a file is
            // an error, and each step found is validated again.
            if (!Directory.Exists(regionPath)) {
                var current = root;
                foreach (var segment in Path.GetRelativePath(root, regionPath).Split(Path.DirectorySeparatorChar)) {
                    token.ThrowIfCancellationRequested();
                    var next = Path.Combine(current, segment);
                    var entry = Directory.EnumerateFileSystemEntries(current).FirstOrDefault(path => string.Equals(path, next, StringComparison.OrdinalIgnoreCase));
                    // The empty regionPath makes the group be skipped below.
                    if (entry is null) { regionPath = string.Empty; break; }
                    if ((File.GetAttributes(entry) & FileAttributes.Directory) == 0)
                        throw new IOException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncDiscovery_VerifyAbsent_AMasterFolderIs_Text));
                    current = TransactionalControlledArchiveWriteService.ValidateRemovalPath(master, Path.GetRelativePath(root, entry));
                }
            }
            if (regionPath.Length == 0) continue;
            // Depth-first walk using a stack. Subfolders are pushed only for recursive regions;
            // otherwise only the region's direct entries are checked.
            var pending = new Stack<string>();
            pending.Push(regionPath);
            while (pending.TryPop(out var directory)) {
                token.ThrowIfCancellationRequested();
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) {
                    token.ThrowIfCancellationRequested();
                    var kind = File.GetAttributes(entry);
                    // Reparse points are rejected instead of followed.
                    if ((kind & FileAttributes.ReparsePoint) != 0)
                        throw new IOException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncDiscovery_VerifyAbsent_TheMasterContainsA_Text));
                    // Any entry matching a planned removal path means that path has reappeared.
                    if (removedPaths.Contains(Path.GetFullPath(entry))) throw new IOException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncDiscovery_VerifyAbsent_AFileOrFolder_Text));
                    if (group.Key.RecursiveRegion && (kind & FileAttributes.Directory) != 0) pending.Push(entry);
                }
            }
        }
    }
}
