using System.Globalization;
using ArchiveWitness.Core.Services;
using LegacyOperationText = ArchiveWitness.Core.Services.LegacyOperationText;

namespace ArchiveWitness.Infrastructure.Scanning;

/// <summary>
/// Walks the tree with an explicit stack, so deep archives cannot overflow the call stack and the
/// visit order is depth-first, last pushed first.
/// </summary>
public sealed class FileSystemArchiveInventoryReader(bool reportSkippedLinks = false) : IArchiveInventoryReader
{
    private const int ProgressItemInterval = 1_000;

    public ArchiveInventorySnapshot Read(string rootPath, IProgress<ArchiveScanProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);

        List<ArchiveInventoryFile> files = [];
        List<string> errors = [];
        List<ArchiveInventoryGap> gaps = [];
        // Keyed by full path, ignoring case, so a directory whose listing fails for both
        // subfolders and files yields one warning and one gap, not two.
        HashSet<string> uncertainDirectories = new(StringComparer.OrdinalIgnoreCase);
        Stack<string> directories = new();
        directories.Push(rootPath);
        long measuredBytes = 0;
        int processedDirectories = 0;
        int lastReportedFiles = 0;
        int lastReportedDirectories = 0;
        int lastReportedWarnings = 0;

        while (directories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string currentDirectory = directories.Pop();
            processedDirectories++;
            // The root maps to "." here; it is blanked so gaps for the root carry an empty
            // relative path.
            string relativePrefix = Path.GetRelativePath(rootPath, currentDirectory);
            if (relativePrefix == ".")
            {
                relativePrefix = string.Empty;
            }

            // A listing failure returns an empty array, so the scan goes on with whatever the
            // other listing yields instead of aborting.
            string[] childDirectories = TryEnumerate(() => Directory.GetDirectories(currentDirectory), currentDirectory, relativePrefix, "directories", errors, gaps, uncertainDirectories);
            string[] childFiles = TryEnumerate(() => Directory.GetFiles(currentDirectory), currentDirectory, relativePrefix, "files", errors, gaps, uncertainDirectories);
            foreach (string childDirectory in childDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (IsReservedWindowsDirectory(childDirectory))
                {
                    continue;
                }

                string relativePath = Path.GetRelativePath(rootPath, childDirectory);
                try
                {
                    // Only real directories are pushed; link directories are never followed, which
                    // keeps a link loop from making the walk endless.
                    if ((File.GetAttributes(childDirectory) & FileAttributes.ReparsePoint) == 0)
                    {
                        directories.Push(childDirectory);
                    }
                    else if (reportSkippedLinks)
                    {
                        // Directory links are skipped either way; the flag only decides whether
                        // the skip shows up as a warning.
                        errors.Add(string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_Read_SymbolicLinkOrJunction_Text, false), relativePath));
                    }
                }
                catch (Exception exception) when (IsInventoryException(exception))
                {
                    // A folder whose attributes cannot be read is never entered, so its whole
                    // subtree is recorded as a gap.
                    string error = string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_Read_DirectoryMetadataCouldNot_error, false), childDirectory, exception.Message);
                    AddDirectoryGap(relativePath, childDirectory, error, errors, gaps, uncertainDirectories);
                }
            }

            foreach (string filePath in childFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string relativePath = Path.GetRelativePath(rootPath, filePath);
                try
                {
                    FileInfo info = new(filePath);
                    // Unlike directories, file links are still measured when the flag is off; they
                    // are skipped only when the skip is also reported.
                    if (reportSkippedLinks && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        errors.Add(string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_Read_SymbolicLinkNotCloned_Text, false), relativePath));
                        continue;
                    }

                    long length = info.Length;
                    // The DateTime from LastWriteTimeUtc has UTC kind, so the offset here is zero.
                    DateTimeOffset modifiedUtc = new(info.LastWriteTimeUtc);
                    files.Add(new ArchiveInventoryFile(relativePath, filePath, length, modifiedUtc, true, null));
                    measuredBytes += length;
                }
                catch (Exception exception) when (IsInventoryException(exception))
                {
                    string error = string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_Read_FileMetadataCouldNot_error, false), filePath, exception.Message);
                    errors.Add(error);
                    // An unreadable file stays in the list, marked unmeasured with zero length and
                    // MinValue time, so it is not mistaken for a deleted one.
                    files.Add(new ArchiveInventoryFile(relativePath, filePath, 0, DateTimeOffset.MinValue, false, error));
                }
            }

            // Reports at the first directory, after each further 1,000 files or directories, or
            // whenever a warning was added since the last report.
            if (ShouldReportDiscoveryProgress(files.Count, processedDirectories, errors.Count, lastReportedFiles, lastReportedDirectories, lastReportedWarnings))
            {
                progress?.Report(new ArchiveScanProgress(
                    ArchiveScanPhase.Discovering,
                    0,
                    files.Count,
                    0,
                    0,
                    0,
                    currentDirectory,
                    new OperationNotice(OperationReason.Inventory_ArchiveInventoryReader_Read_DiscoveringFileNamesFound_Text, files.Count, errors.Count, errors.Count == 1 ? string.Empty : "s"),
                    errors.Count));
                // These baselines only move when a report is sent, so the 1,000 steps count from
                // the last report, not from fixed multiples.
                lastReportedFiles = files.Count;
                lastReportedDirectories = processedDirectories;
                lastReportedWarnings = errors.Count;
            }
        }

        // Every warning is replayed once the walk ends, including those already signalled during
        // it, before the final summary.
        foreach (string warning in errors)
        {
            progress?.Report(new ArchiveScanProgress(
                ArchiveScanPhase.Discovering,
                0,
                files.Count,
                0,
                0,
                0,
                null,
                new OperationNotice(OperationReason.Inventory_ArchiveInventoryReader_Read_InventoryWarning_Text, warning),
                errors.Count));
        }

        progress?.Report(new ArchiveScanProgress(
            ArchiveScanPhase.Discovering,
            0,
            files.Count,
            0,
            0,
            0,
            null,
            new OperationNotice(OperationReason.Inventory_ArchiveInventoryReader_Read_InventoryDiscoveryCompleteFile_Text, files.Count, errors.Count, errors.Count == 1 ? string.Empty : "s"),
            errors.Count));

        return new ArchiveInventorySnapshot(files, errors, gaps, measuredBytes);
    }

    public ArchiveInventorySnapshot ReadFiles(
        string rootPath,
        IReadOnlyCollection<string> relativePaths,
        IProgress<ArchiveScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentNullException.ThrowIfNull(relativePaths);

        // Trailing separators are trimmed and one is added back, so a root like "C:\a\" and "C:\a"
        // give the same boundary and "C:\ab" does not match it.
        string fullRootPath = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string fullRootBoundary = fullRootPath + Path.DirectorySeparatorChar;
        List<ArchiveInventoryFile> files = [];
        List<string> errors = [];
        List<ArchiveInventoryGap> gaps = [];
        long measuredBytes = 0;
        // Blank entries are dropped and duplicates merged ignoring case, so "a/B.txt" and
        // "A/b.txt" are read once and the first spelling is kept.
        string[] requested = relativePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (string relativePath in requested)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A leading separator is trimmed so Path.Combine does not treat the entry as rooted
            // and discard the archive root.
            string normalized = relativePath
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(Path.Combine(fullRootBoundary, normalized));
                // After resolving ".." segments the path must still lie under the root; "..\x"
                // resolves outside and is turned into an invalid-path error.
                if (!fullPath.StartsWith(fullRootBoundary, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException(LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_ReadFiles_TheCatalogPathResolves_Text, false));
                }
            }
            catch (Exception exception) when (exception is IOException or ArgumentException or NotSupportedException)
            {
                string error = string.Format(CultureInfo.CurrentCulture, LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_ReadFiles_CatalogPathCouldNot_error, false), relativePath, exception.Message);
                errors.Add(error);
                gaps.Add(new ArchiveInventoryGap(relativePath, Path.Combine(fullRootBoundary, normalized), error));
                continue;
            }

            try
            {
                // Requested entries that are now directories are skipped with no warning.
                if ((File.GetAttributes(fullPath) & FileAttributes.Directory) != 0)
                {
                    continue;
                }
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                // The file disappeared after discovery.
                continue;
            }
            catch (Exception exception) when (IsInventoryException(exception))
            {
                string error = string.Format(
                    CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_ReadFiles_FilePresenceCouldNot_error, false),
                    fullPath,
                    exception.Message);
                errors.Add(error);
                gaps.Add(new ArchiveInventoryGap(relativePath, fullPath, error));
                continue;
            }

            try
            {
                FileInfo info = new(fullPath);
                long length = info.Length;
                DateTimeOffset modified = new(info.LastWriteTimeUtc);
                files.Add(new ArchiveInventoryFile(relativePath, fullPath, length, modified, true, null));
                measuredBytes += length;
            }
            catch (Exception exception) when (IsInventoryException(exception))
            {
                string error = string.Format(
                    CultureInfo.CurrentCulture,
                    LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_ReadFiles_FileMetadataCouldNot_error, false),
                    fullPath,
                    exception.Message);
                errors.Add(error);
                files.Add(new ArchiveInventoryFile(relativePath, fullPath, 0, DateTimeOffset.MinValue, false, error));
            }
        }

        // A single summary report is sent, with both done and total set to the number of distinct
        // requests, not to the files actually measured.
        progress?.Report(new ArchiveScanProgress(
            ArchiveScanPhase.Discovering,
            requested.Length,
            requested.Length,
            0,
            measuredBytes,
            0,
            null,
            new OperationNotice(OperationReason.Inventory_ArchiveInventoryReader_ReadFiles_TargetedMetadataCheckComplete_Text, requested.Length, files.Count, errors.Count, errors.Count == 1 ? string.Empty : "s"),
            errors.Count));

        return new ArchiveInventorySnapshot(files, errors, gaps, measuredBytes);
    }

    /// <summary>
    /// Internal so the throttling rule can be checked without touching the file system.
    /// </summary>
    internal static bool ShouldReportDiscoveryProgress(
        int files,
        int visitedDirectories,
        int warnings,
        int lastReportedFiles,
        int lastReportedDirectories,
        int lastReportedWarnings) =>
        visitedDirectories == 1 ||
        files - lastReportedFiles >= ProgressItemInterval ||
        visitedDirectories - lastReportedDirectories >= ProgressItemInterval ||
        warnings > lastReportedWarnings;

    private static string[] TryEnumerate(
        Func<string[]> enumerate,
        string fullPath,
        string relativePrefix,
        string entryKind,
        ICollection<string> errors,
        ICollection<ArchiveInventoryGap> gaps,
        ISet<string> uncertainDirectories)
    {
        try
        {
            return enumerate();
        }
        catch (Exception exception) when (IsInventoryException(exception))
        {
            string error = string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Inventory_ArchiveInventoryReader_TryEnumerate_CouldNotBeEnumerated_error, false),
                fullPath,
                entryKind,
                exception.Message);
            AddDirectoryGap(relativePrefix, fullPath, error, errors, gaps, uncertainDirectories);
            return [];
        }
    }

    private static void AddDirectoryGap(
        string relativePrefix,
        string fullPath,
        string error,
        ICollection<string> errors,
        ICollection<ArchiveInventoryGap> gaps,
        ISet<string> uncertainDirectories)
    {
        if (!uncertainDirectories.Add(Path.GetFullPath(fullPath)))
        {
            return;
        }

        errors.Add(error);
        gaps.Add(new ArchiveInventoryGap(relativePrefix, fullPath, error));
    }

    /// <summary>
    /// Only I/O, access and security failures become warnings; any other exception ends the scan.
    /// </summary>
    private static bool IsInventoryException(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or System.Security.SecurityException;

    private static bool IsReservedWindowsDirectory(string path)
    {
        // Trailing separators are trimmed first because GetFileName returns an empty name for
        // "X\".
        string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Equals("$RECYCLE.BIN", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase);
    }
}
