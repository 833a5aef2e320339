using System.Runtime.InteropServices;
using System.Text;

namespace ArchiveWitness.App.Services;

/// <summary>
/// Names the storage volume that holds an archive root, so a root found on another drive, or a
/// different drive under the same letter, can be told apart. On Windows the identity is the
/// volume's GUID path (\\?\Volume{…}\), which stays the same when the drive letter changes; other
/// systems have no identity and every call returns null.
/// </summary>
public static class WindowsVolumeIdentity
{
    /// <summary>The identity of the volume that holds path, or null when it cannot be read.</summary>
    public static string? TryGet(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path) || IsNetworkPath(path))
            return null;
        try
        {
            var mountPoint = new StringBuilder(1024);
            if (!GetVolumePathNameW(Path.GetFullPath(path), mountPoint, mountPoint.Capacity))
                return null;
            var volumeName = new StringBuilder(64);
            return GetVolumeNameForVolumeMountPointW(mountPoint.ToString(), volumeName, volumeName.Capacity)
                ? volumeName.ToString()
                : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Like TryGet for a path that may not exist yet: the nearest existing folder above it is read.
    /// </summary>
    public static string? TryGetForPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        string? current;
        try { current = Path.GetFullPath(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        while (current is not null && !Directory.Exists(current))
            current = Path.GetDirectoryName(current);
        return current is null ? null : TryGet(current);
    }

    /// <summary>UNC paths (\\server\share or //server/share) name no local volume.</summary>
    public static bool IsNetworkPath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        && !path.StartsWith(@"\\?\", StringComparison.Ordinal)
        && !path.StartsWith(@"\\.\", StringComparison.Ordinal);

    /// <summary>
    /// The full path without trailing separators, except for a volume root such as C:\ or /.
    /// </summary>
    public static string NormalizeArchiveRoot(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length < root.Length ? root : trimmed;
    }

    /// <summary>
    /// The root folder of the mounted drive whose volume has this identity, or null when no
    /// mounted drive has it.
    /// </summary>
    public static string? FindMountedRoot(string volumeIdentity)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(volumeIdentity))
            return null;
        foreach (var drive in DriveInfo.GetDrives())
        {
            if (!drive.IsReady)
                continue;
            var root = drive.RootDirectory.FullName;
            if (string.Equals(TryGet(root), volumeIdentity.Trim(), StringComparison.OrdinalIgnoreCase))
                return root;
        }
        return null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNameW(string fileName, StringBuilder volumePathName, int bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string volumeMountPoint, StringBuilder volumeName, int bufferLength);
}
