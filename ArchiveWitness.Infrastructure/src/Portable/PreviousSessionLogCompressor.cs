/*
 * Compresses .log files left from earlier sessions into one zip per calendar day in the same
 * directory, then deletes the originals. CompressAsync optionally waits, lists the top-level logs,
 * skips those written at or after the current session start, and assigns each remaining log a day.
 * For each day it builds a merged archive in a temporary file with CreateMergedZipAsync and then
 * moves it over that day's zip. I/O, permission and corrupt-zip failures become messages in the
 * returned summary rather than exceptions, while cancellation is rethrown after the temporary file
 * is removed.
 */
using System.Globalization;
using System.IO.Compression;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Portable;

public static class PreviousSessionLogCompressor
{
  /// <summary>
  /// Pairs a log's path with the day used to pick its zip.
  /// </summary>
  private sealed record EligibleLog(string Path, DateOnly LocalDate);

  public static async Task<LogCompressionSummary> CompressAsync(
    string logDirectory,
    DateTimeOffset currentSessionStartedAtUtc,
    TimeSpan startupDelay,
    CancellationToken cancellationToken)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
    if (startupDelay < TimeSpan.Zero)
      throw new ArgumentOutOfRangeException(nameof(startupDelay));

    // A zero delay skips the wait; cancellation during the wait throws.
    if (startupDelay > TimeSpan.Zero)
      await Task.Delay(startupDelay, cancellationToken).ConfigureAwait(false);

    // A missing directory yields an empty summary: nothing compressed, nothing skipped, no errors.
    if (!Directory.Exists(logDirectory))
      return new(0, 0, []);

    string[] logPaths;
    try
    {
      logPaths = Directory.GetFiles(logDirectory, "*.log", SearchOption.TopDirectoryOnly);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      return new(0, 0, [$"{logDirectory}: {exception.Message}"]);
    }

    int skipped = 0;
    List<string> errors = [];
    List<EligibleLog> eligible = [];

    foreach (string logPath in logPaths)
    {
      cancellationToken.ThrowIfCancellationRequested();
      try
      {
        DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(logPath);
        // Both sides are UTC. A log written at or after the session start, including one still
        // being written, counts as skipped.
        if ((lastWriteTimeUtc >= currentSessionStartedAtUtc.UtcDateTime))
        {
          skipped++;
          continue;
        }

        eligible.Add(new(logPath, DetermineLocalLogDate(logPath, lastWriteTimeUtc)));
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
        errors.Add($"{logPath}: {exception.Message}");
      }
    }

    int compressed = 0;
    // Group by the log's stored calendar day rather than file timestamps. Day-boundary sessions
    // can otherwise reclassify pre-midnight history after an application-only restart.
    foreach (var group in eligible.GroupBy(log => log.LocalDate).OrderBy(group => group.Key))
    {
      cancellationToken.ThrowIfCancellationRequested();
      EligibleLog[] logs = [.. group];
      var zipPath = Path.Combine(
        logDirectory,
        $"ArchiveWitness-Logs-{group.Key:yyyy-MM-dd}.zip");
      // The random suffix keeps the temporary name from clashing with an existing file, which the
      // CreateNew mode would reject.
      var temporaryPath = $"{zipPath}.tmp-{Guid.NewGuid():N}";
      try
      {
        await CreateMergedZipAsync(
            zipPath,
            temporaryPath,
            logs,
            cancellationToken)
          .ConfigureAwait(false);
        // The day's zip is replaced only after the merged copy is fully written, so a failed run
        // leaves the previous zip intact.
        File.Move(temporaryPath, zipPath, overwrite: true);

        // Originals are deleted only after the zip is in place. A failed delete is reported and
        // not counted, and the file stays on disk.
        foreach (var log in logs)
        {
          try
          {
            File.Delete(log.Path);
            compressed++;
          }
          catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
          {
            errors.Add(
              string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.Jobs_PreviousSessionLogCompressor_CompressAsync_ArchivedSuccessfullyButThe_Text, false),
                log.Path,
                exception.Message));
          }
        }
      }
      catch (OperationCanceledException)
      {
        TryDelete(temporaryPath);
        throw;
      }
      catch (Exception exception) when (
        exception is IOException or UnauthorizedAccessException or InvalidDataException)
      {
        // The existing zip and that day's logs are left as they were, and the remaining days are
        // still processed.
        TryDelete(temporaryPath);
        errors.Add($"{zipPath}: {exception.Message}");
      }
    }

    // The compressed count covers deleted originals, not zip entries.
    return new(compressed, skipped, errors);
  }

  private static async Task CreateMergedZipAsync(
    string existingZipPath,
    string temporaryPath,
    IReadOnlyList<EligibleLog> logs,
    CancellationToken cancellationToken)
  {
    await using var output = new FileStream(
      temporaryPath,
      FileMode.CreateNew,
      FileAccess.ReadWrite,
      FileShare.None,
      bufferSize: 128 * 1024,
      FileOptions.Asynchronous | FileOptions.SequentialScan);
    // leaveOpen keeps the file stream alive after disposing the archive writes the central
    // directory, so it can be flushed below.
    using (var destinationArchive = new ZipArchive(
      output, ZipArchiveMode.Create, leaveOpen: true))
    {
      // Names compare case-insensitively, so App.log and app.log count as the same entry.
      HashSet<string> entryNames = new(StringComparer.OrdinalIgnoreCase);

      // Entries already in the day's zip are copied first. On a name clash the archived entry is
      // kept, and the log's content is not added.
      if (File.Exists(existingZipPath))
      {
        using (var existingArchive = ZipFile.OpenRead(existingZipPath))
          foreach (ZipArchiveEntry existingEntry in existingArchive.Entries)
          {
            cancellationToken.ThrowIfCancellationRequested();
            ZipArchiveEntry entry = destinationArchive.CreateEntry(
              existingEntry.FullName,
              CompressionLevel.SmallestSize);
            entry.LastWriteTime = existingEntry.LastWriteTime;
            await using var source = existingEntry.Open();
            await using var destination = entry.Open();
            await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
            entryNames.Add(existingEntry.FullName);
          }
      }

      foreach (var log in logs)
      {
        cancellationToken.ThrowIfCancellationRequested();
        string entryName = Path.GetFileName(log.Path);
        if (!entryNames.Add(entryName))
          continue;

        ZipArchiveEntry entry = destinationArchive.CreateEntry(
          entryName,
          CompressionLevel.SmallestSize);
        entry.LastWriteTime = File.GetLastWriteTime(log.Path);
        await using var destination = entry.Open();
        await using var source = new FileStream(
          log.Path,
          FileMode.Open,
          FileAccess.Read,
          FileShare.Read,
          bufferSize: 128 * 1024,
          FileOptions.Asynchronous | FileOptions.SequentialScan);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
      }
    }

    // Buffered data is flushed and then forced to disk before the caller moves the file into
    // place.
    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    output.Flush(flushToDisk: true);
  }

  private static DateOnly DetermineLocalLogDate(string logPath, DateTime lastWriteTimeUtc)
  {
    string fileName = Path.GetFileName(logPath);
    // A name beginning with eight digits in yyyyMMdd form takes its day from the name. Otherwise
    // the day comes from the write time.
    if (fileName.Length >= 8 && DateOnly.TryParseExact(
      fileName.AsSpan(0, 8),
      "yyyyMMdd",
      CultureInfo.InvariantCulture,
      DateTimeStyles.None,
      out var logDate))
    {
      return logDate;
    }

    // The UTC write time is converted to local time so the fallback day follows the local
    // calendar.
    return DateOnly.FromDateTime(
      DateTime.SpecifyKind(lastWriteTimeUtc, DateTimeKind.Utc).ToLocalTime());
  }

  private static void TryDelete(string path)
  {
    try
    {
      // A path that no longer exists is not treated as an error.
      if (File.Exists(path)) File.Delete(path);
    }
    catch
    {
      // Preserve the original failure.
    }
  }
}
