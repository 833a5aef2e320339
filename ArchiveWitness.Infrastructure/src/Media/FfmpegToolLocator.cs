/*
 * Resolves full paths for an ffmpeg and ffprobe pair that must both exist in one directory,
 * returning them with a source label, or null when no directory qualifies.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Media;

/// <summary>A located decoder/probe pair and its source label.</summary>
public sealed record FfmpegToolSet(string FfmpegPath, string FfprobePath, string Source);

/// <summary>Finds a decoder/probe pair that sits together in one directory.</summary>
public static class FfmpegToolLocator
{
    /// <summary>Uses only the override directory when one is given; otherwise prefers portable tools, then PATH.</summary>
    public static FfmpegToolSet? Locate(string portableToolsDirectory, string? overrideDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(portableToolsDirectory);
        // On Windows the executable names get the .exe suffix.
        var platform = OperatingSystem.IsWindows() ? ".exe" : string.Empty;
        var ffmpeg = "ffmpeg" + platform;
        var ffprobe = "ffprobe" + platform;
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            string full;
            // A malformed override path returns null and does not fall back to the portable
            // directory or PATH.
            try { full = Path.GetFullPath(overrideDirectory.Trim()); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
            return TryPair(full, ffmpeg, ffprobe, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Media_FfmpegToolLocator_Locate_UserConfiguredOverride_Text, false), full));
        }
        // The portable directory is checked before PATH, so its tools win whenever both files
        // exist there.
        var portable = TryPair(Path.GetFullPath(portableToolsDirectory), ffmpeg, ffprobe,
            ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Media_FfmpegToolLocator_Locate_PortableToolsDirectory_Text, false));
        if (portable is not null) { return portable; }
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path)) { return null; }
        // PATH is split on the platform separator with empty entries dropped, and each entry is
        // stripped of quotes; entries that fail path resolution are skipped, and the first
        // directory holding both tools wins.
        foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string directory;
            try { directory = Path.GetFullPath(entry.Trim('"')); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            var discovered = TryPair(directory, ffmpeg, ffprobe, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                ArchiveWitness.Core.Services.LegacyOperationText.Template(ArchiveWitness.Core.Services.OperationReason.Media_FfmpegToolLocator_Locate_SystemPath_Text, false), directory));
            if (discovered is not null) { return discovered; }
        }
        return null;
    }

    private static FfmpegToolSet? TryPair(string directory, string ffmpegName, string ffprobeName, string source)
    {
        var ffmpeg = Path.Combine(directory, ffmpegName);
        var ffprobe = Path.Combine(directory, ffprobeName);
        // Both files must exist; a directory holding only one of them yields null.
        return File.Exists(ffmpeg) && File.Exists(ffprobe) ? new FfmpegToolSet(ffmpeg, ffprobe, source) : null;
    }
}
