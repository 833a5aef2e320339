/*
 * Finds the file that holds a job log. It returns the path itself when that file exists. Otherwise
 * it returns the newest archive in the same directory, matching the Main_Jobs pattern, that has an
 * entry with the log's file name. Blank paths, a missing directory, no match, or I/O, access and
 * invalid-archive errors during the search all give null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

internal static class JobLogLocationResolver
{
    public static string? FindContainer(string? logFilePath)
    {
        if (string.IsNullOrWhiteSpace(logFilePath))
        {
            return null;
        }

        if (File.Exists(logFilePath))
        {
            return logFilePath;
        }

        var logsDirectory = Path.GetDirectoryName(logFilePath);
        var fileName = Path.GetFileName(logFilePath);
        // Without an existing parent directory there is nowhere to search for bundles.
        if (string.IsNullOrWhiteSpace(logsDirectory) || !Directory.Exists(logsDirectory))
        {
            return null;
        }

        try
        {
            // Sorting newest-first by last write time means the most recent bundle wins when
            // several contain the same file name.
            foreach (var bundlePath in Directory
                .EnumerateFiles(logsDirectory, Main_Jobs.FindContainer_ArchivewitnessLogsZip_Text)
                .OrderByDescending(File.GetLastWriteTimeUtc))
            {
                using var archive = ZipFile.OpenRead(bundlePath);
                // FullName is the entry's path inside the archive, so only entries stored at the
                // archive root match the bare file name.
                if (archive.Entries.Any(entry => string.Equals(entry.FullName, fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    return bundlePath;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only these three exception types are absorbed here; any other exception propagates
            // to the caller.
            return null;
        }

        return null;
    }
}
