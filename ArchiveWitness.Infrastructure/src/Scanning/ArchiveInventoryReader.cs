/*
 * Records describe one scan of an archive directory: per-file metadata, errors, and gaps where
 * enumeration could not reach a subtree. The snapshot checks whether a relative path falls under a
 * gap. It does this by unifying separators, trimming outer separators and comparing without regard
 * to case. The reader interface builds snapshots from a root path. Its default ReadFiles does a
 * full read, then keeps only the requested paths.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Scanning;

public sealed record ArchiveInventoryFile(
    string RelativePath,
    string FullPath,
    long Size,
    DateTimeOffset LastWriteTimeUtc,
    bool MetadataReadable,
    string? MetadataError = null,
    FileScopeTreatment ScopeTreatment = FileScopeTreatment.Protected);

public sealed record ArchiveInventoryGap(string RelativePathPrefix, string FullPath, string Error);

public sealed record ArchiveInventorySnapshot(
    IReadOnlyList<ArchiveInventoryFile> Files,
    IReadOnlyList<string> Errors,
    IReadOnlyList<ArchiveInventoryGap> Gaps,
    long TotalBytes)
{
    /// <summary>
    /// True when the path lies at or beneath a gap prefix: enumeration could not cover that subtree,
    /// so files underneath it may never have been recorded.
    /// </summary>
    public bool IsUncertain(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        var normalized = Normalize(relativePath);
        foreach (var gap in Gaps)
        {
            var gapPath = Normalize(gap.RelativePathPrefix);
            // A prefix that normalizes to empty stands for the whole root, so every path is
            // uncertain.
            if (gapPath.Length == 0 || string.Equals(normalized, gapPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Appending the separator keeps a gap at "docs" from matching "docs2/a.txt", while
            // "docs/a.txt" still matches.
            if (normalized.StartsWith(gapPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string Normalize(string path) =>
        path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar);
}

public interface IArchiveInventoryReader
{
    ArchiveInventorySnapshot Read(string rootPath, IProgress<ArchiveScanProgress>? progress, CancellationToken cancellationToken);

    public ArchiveInventorySnapshot ReadFiles(
        string rootPath,
        IReadOnlyCollection<string> relativePaths,
        IProgress<ArchiveScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(relativePaths);
        var requested = relativePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var snapshot = Read(rootPath, progress, cancellationToken);
        // Requested paths are matched as given, ignoring only case, with no separator
        // normalization.
        var files = snapshot.Files.Where(file => requested.Contains(file.RelativePath)).ToArray();
        // Negative sizes count as zero in the new total. Errors and gaps from the full read carry
        // over unchanged.
        return snapshot with { Files = files, TotalBytes = files.Sum(file => Math.Max(0L, file.Size)) };
    }
}
