/*
 * Runs a resumable media-validation job that keeps one persistent job item per catalog file. It
 * first loads or creates the items and counts those already finished from their saved result JSON.
 * It then marks each remaining item Running, passes it to the media validator, and commits the
 * result with the file's catalog record. Pause, skip and cancel requests all surface as
 * OperationCanceledException, and exception filters tell them apart so that each one saves a
 * different item state. After the loop the archive view is reloaded and the job completes with a
 * state chosen from the error and finding counts.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32.SafeHandles;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Processes every non-terminal item in stored order and reports progress after each one, so
    /// that a paused or interrupted job can be run again with the same definition and continue from
    /// where it stopped.
    /// </summary>
    private async Task ExecuteMediaValidationJobAsync(
        JobRowViewModel job,
        MediaValidationJobDefinition definition,
        CancellationToken cancellationToken)
    {
        // Fails before any item is created or touched, so a missing validator leaves the stored
        // job items unchanged.
        if (_mediaValidator is null)
        {
            throw new InvalidOperationException(Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_FfmpegAndFfprobeAre_Text);
        }
        IReadOnlyList<PersistentJobItemRecord> items =
            await GetOrCreateMediaValidationItemsAsync(job.Id, definition, cancellationToken);
        MediaValidationCounts counts = new();
        long completed = 0;
        // Items finished in an earlier run are counted first so progress and the summary cover the
        // whole job; with 10 items of which 4 are terminal, completed starts at 4 and the first
        // new report shows 5 of 10.
        foreach (PersistentJobItemRecord item in items.Where(static item => IsTerminalMediaItem(item.State)))
        {
            completed++;
            AddRetainedMediaResult(counts, item);
        }
        // The job row also acts as the pause and skip controller and hands out the cancellation
        // token for each item.
        IResumableJobControl control = job;
        foreach (PersistentJobItemRecord originalItem in items)
        {
            if (IsTerminalMediaItem(originalItem.State))
            {
                continue;
            }
            // Between items, cancellation and pause are checked here; while an item runs they
            // arrive as exceptions handled below.
            cancellationToken.ThrowIfCancellationRequested();
            if (control.IsPauseRequested)
            {
                throw new JobPauseRequestedException(Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_TheMediaTestPaused_Text);
            }
            // An item with no FileId, or whose file is no longer in the catalog, yields a null
            // record and is reported as incomplete without running the validator.
            FileIntegrityRecord? record = originalItem.FileId is Guid itemFileId
                ? await _catalogStore!.GetFileAsync(itemFileId, cancellationToken)
                : null;
            if (record is null)
            {
                DateTimeOffset missingAt = _clock.UtcNow;
                MediaValidationJobItemResult missingResult = new(
                    MediaState.Incomplete,
                    Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_TheSelectedFileIs_Text,
                    0,
                    0,
                    MediaReadArrangement.SeparateFilePass);
                // The missing-file item is saved with state Pending, which IsTerminalMediaItem
                // treats as not terminal, so a later resume visits it again even though this run
                // counts it as Incomplete.
                PersistentJobItemRecord missing = CompleteMediaItem(
                    originalItem,
                    PersistentJobItemState.Pending,
                    missingAt,
                    missingResult,
                    "catalog_entry_missing");
                if (_jobStore is not null)
                {
                    // CancellationToken.None lets this outcome be saved even if cancellation has
                    // just been requested; the other outcome saves do the same.
                    await _jobStore.SaveJobItemAsync(missing, CancellationToken.None);
                }
                completed++;
                counts.Incomplete++;
                job.Report(new ArchiveScanProgress(
                    ArchiveScanPhase.Finalizing,
                    items.Count,
                    completed,
                    counts.Errors,
                    0,
                    0,
                    originalItem.RelativePath,
                    missingResult.Message));
                continue;
            }
            // Files outside content protection are saved as Skipped with NotChecked and never
            // reach the validator.
            if (!record.IsContentProtected)
            {
                DateTimeOffset skippedAt = _clock.UtcNow;
                MediaValidationJobItemResult skipped = new(
                    MediaState.NotChecked,
                    Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_TheFileIsNo_Text,
                    0,
                    0,
                    MediaReadArrangement.SeparateFilePass);
                PersistentJobItemRecord retained = CompleteMediaItem(
                    originalItem,
                    PersistentJobItemState.Skipped,
                    skippedAt,
                    skipped,
                    "outside_protected_scope");
                if (_jobStore is not null)
                {
                    await _jobStore.SaveJobItemAsync(retained, CancellationToken.None);
                }
                completed++;
                counts.Skipped++;
                job.Report(new ArchiveScanProgress(
                    ArchiveScanPhase.Finalizing,
                    items.Count,
                    completed,
                    counts.Errors,
                    0,
                    0,
                    record.RelativePath,
                    skipped.Message));
                continue;
            }
            DateTimeOffset startedAt = _clock.UtcNow;
            // The new attempt clears any earlier result and error and increments Attempts; it is
            // saved as Running before validation so that an abrupt stop leaves a non-terminal item
            // to retry.
            PersistentJobItemRecord runningItem = originalItem with
            {
                State = PersistentJobItemState.Running,
                Attempts = originalItem.Attempts + 1,
                CompletedBytes = 0,
                ResultJson = null,
                ErrorKind = null,
                ErrorMessage = null,
                UpdatedAtUtc = startedAt,
                StartedAtUtc = startedAt,
                CompletedAtUtc = null
            };
            if (_jobStore is not null)
            {
                await _jobStore.SaveJobItemAsync(runningItem, cancellationToken);
            }
            job.Report(new ArchiveScanProgress(
                ArchiveScanPhase.Finalizing,
                items.Count,
                completed,
                counts.Errors,
                0,
                0,
                record.RelativePath,
                Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_TestingMediaPlayabilityAnd_Text));
            job.RecordNote(string.Format(
                CultureInfo.CurrentCulture,
                Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_TestingMedia_Text,
                record.RelativePath));
            MediaValidationResult result;
            // Work for this item uses the returned token; the catch filters below compare it
            // against the job-wide token to decide whether a cancellation was a skip, a pause or a
            // real cancel.
            CancellationToken itemCancellationToken = control.BeginCurrentItem(cancellationToken);
            try
            {
                itemCancellationToken.ThrowIfCancellationRequested();
                ArchiveCatalog archive = await GetArchiveAsync(record.ArchiveId);
                string fullPath = Path.Combine(archive.RootPath, record.RelativePath);
                MediaSourceDigestBinding sourceDigest = await GetCurrentMediaSourceDigestAsync(
                    record,
                    itemCancellationToken);
                // Clears the tool progress line before the run; during the run each progress line
                // replaces it and an empty line clears it again.
                job.UpdateMediaToolProgress(null);
                result = await _mediaValidator.ValidateAsync(new MediaValidationRequest(
                    fullPath,
                    definition.Level,
                    definition.Timeout,
                    sourceDigest,
                    definition.PolicyId,
                    definition.PolicyVersion,
                    line => job.RecordNote(line),
                    line => job.UpdateMediaToolProgress(string.IsNullOrEmpty(line) ? null : line)),
                    itemCancellationToken);
                // Stores the compacted diagnostic instead of the raw tool output and attaches the
                // job log path so the full output can still be found.
                result = result with
                {
                    Diagnostic = CompactMediaEvidenceDiagnostic(result.Diagnostic, result.State),
                    JobLogFilePath = job.LogFilePath
                };
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested &&
                                                     control.ConsumeSkipCurrentItemRequest())
            {
                // Reached when the item was cancelled while the job token was not, and a skip
                // request was pending. This filter is evaluated before the pause filter, and
                // ConsumeSkipCurrentItemRequest runs only when the job token is not cancelled.
                DateTimeOffset skippedAt = _clock.UtcNow;
                MediaValidationJobItemResult skippedResult = new(
                    MediaState.NotChecked,
                    Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_YouSkippedThisFile_Text,
                    0,
                    0,
                    MediaReadArrangement.SeparateFilePass);
                // Built from runningItem so the incremented Attempts count is kept in the saved
                // item.
                PersistentJobItemRecord skipped = CompleteMediaItem(
                    runningItem,
                    PersistentJobItemState.Skipped,
                    skippedAt,
                    skippedResult,
                    "user_skipped");
                if (_jobStore is not null)
                {
                    await _jobStore.SaveJobItemAsync(skipped, CancellationToken.None);
                }
                completed++;
                counts.Skipped++;
                job.Report(new ArchiveScanProgress(
                    ArchiveScanPhase.Finalizing,
                    items.Count,
                    completed,
                    counts.Errors,
                    0,
                    0,
                    record.RelativePath,
                    skippedResult.Message));
                // Moves on to the next item; the finally block still ends the current item first.
                continue;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested &&
                                                     control.IsPauseRequested)
            {
                // A pause saves the item as Interrupted, which is not terminal, so a resume
                // validates this file again from the start before the pause exception ends this
                // run.
                DateTimeOffset pausedAt = _clock.UtcNow;
                PersistentJobItemRecord paused = runningItem with
                {
                    State = PersistentJobItemState.Interrupted,
                    CompletedBytes = 0,
                    ResultJson = null,
                    ErrorKind = null,
                    ErrorMessage = null,
                    UpdatedAtUtc = pausedAt,
                    CompletedAtUtc = null
                };
                if (_jobStore is not null)
                {
                    await _jobStore.SaveJobItemAsync(paused, CancellationToken.None);
                }
                throw new JobPauseRequestedException(
                    string.Format(CultureInfo.CurrentCulture, Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_PausedWhileTestingThe_Text, record.RelativePath));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A job cancel saves the item as Cancelled with a completion time, which counts as
                // terminal; on a resume it is not retried, and AddRetainedMediaResult counts it as
                // a validator failure because ResultJson is null.
                DateTimeOffset cancelledAt = _clock.UtcNow;
                PersistentJobItemRecord cancelled = runningItem with
                {
                    State = PersistentJobItemState.Cancelled,
                    CompletedBytes = 0,
                    ResultJson = null,
                    ErrorKind = Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_Cancelled_ErrorKind,
                    ErrorMessage = Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_TheMediaTestWas_ErrorMessage,
                    UpdatedAtUtc = cancelledAt,
                    CompletedAtUtc = cancelledAt
                };
                if (_jobStore is not null)
                {
                    await _jobStore.SaveJobItemAsync(cancelled, CancellationToken.None);
                }
                // Rethrows the original exception so the caller sees the job as cancelled, not as
                // failed.
                throw;
            }
            finally
            {
                // Runs on every path, including the skip continue and the pause and cancel throws,
                // so the item scope always closes and the progress line is cleared.
                control.EndCurrentItem();
                job.UpdateMediaToolProgress(null);
            }
            // If the validator observed a different size or last write time than the catalog
            // holds, that observation is recorded on the record before the media result is added.
            if (result.SourceFile is not null &&
                (record.Size != result.SourceFile.FileSize ||
                 record.LastWriteTimeUtc != result.SourceFile.LastWriteTimeUtc))
            {
                record.RecordMetadataObservation(
                    result.SourceFile.FileSize,
                    result.SourceFile.LastWriteTimeUtc,
                    Main_FileChecks.ArchiveLifecycle_ExecuteMediaValidationJobAsync_MediaTestingObservedThe_Text,
                    false);
            }
            // The catalog record is updated in memory here and persisted only by the commit below.
            record.RecordMediaValidation(result.State, result.Diagnostic);
            DateTimeOffset completedAt = _clock.UtcNow;
            MediaValidationJobItemResult itemResult = ToMediaItemResult(result);
            PersistentJobItemRecord terminalItem = CompleteMediaItem(
                runningItem,
                ToPersistentMediaItemState(result.State),
                completedAt,
                itemResult,
                ToMediaErrorKind(result.State));
            // If the commit rejects the source-digest binding, the result is rebuilt without
            // SourceDigest, using the same completedAt, and committed once more; a second failure
            // propagates out of the job.
            try
            {
                await CommitMediaValidationResultAsync(record, result, terminalItem, cancellationToken);
            }
            catch (MediaEvidenceBindingException)
            {
                result = result with { SourceDigest = null };
                record.RecordMediaValidation(result.State, result.Diagnostic);
                itemResult = ToMediaItemResult(result);
                terminalItem = CompleteMediaItem(
                    runningItem,
                    ToPersistentMediaItemState(result.State),
                    completedAt,
                    itemResult,
                    ToMediaErrorKind(result.State));
                await CommitMediaValidationResultAsync(record, result, terminalItem, cancellationToken);
            }
            completed++;
            // Only items that reached the validator add their media state here; the other paths
            // updated counts directly.
            counts.Add(result.State);
            job.Report(new ArchiveScanProgress(
                ArchiveScanPhase.Finalizing,
                items.Count,
                completed,
                counts.Errors,
                0,
                0,
                record.RelativePath,
                itemResult.Message));
        }
        string message = counts.BuildSummary(completed);
        Guid? selectedArchiveId = SelectedArchive?.Id;
        bool selectedIsAllArchives = SelectedArchive?.IsAllArchives == true;
        // Only the first requested file is reselected after the reload; an empty list or
        // Guid.Empty gives no file selection.
        Guid? selectedFileId = definition.FileIds.FirstOrDefault() is Guid fileId && fileId != Guid.Empty
            ? fileId
            : null;
        await ReloadArchivesAsync(
            selectedArchiveId,
            selectedIsAllArchives,
            selectedFileId,
            false,
            true);
        // Errors outrank findings, so a run with both ends as COMPLETED WITH ERRORS.
        string terminalState = counts.Errors > 0
            ? "COMPLETED WITH ERRORS"
            : counts.Findings > 0
                ? "COMPLETED — REVIEW REQUIRED"
                : "COMPLETED";
        job.Complete(terminalState, message);
        StatusMessage = message;
    }

    /// <summary>
    /// Returns the job's items in processing order, creating and saving a Pending item for every
    /// requested file that has none yet.
    /// </summary>
    private async Task<IReadOnlyList<PersistentJobItemRecord>> GetOrCreateMediaValidationItemsAsync(
        Guid jobId,
        MediaValidationJobDefinition definition,
        CancellationToken cancellationToken)
    {
        // Stored items are keyed by FileId and items without one are dropped; ToDictionary throws
        // if two stored items share a FileId.
        Dictionary<Guid, PersistentJobItemRecord> existing = _jobStore is null
            ? []
            : (await _jobStore.GetJobItemsAsync(jobId, cancellationToken))
                .Where(static item => item.FileId is not null)
                .ToDictionary(static item => item.FileId!.Value);
        List<PersistentJobItemRecord> ordered = [];
        // Requested ids are deduplicated in first-seen order; with no requested ids, the stored
        // items alone define the job, which lets a resume run without the original file list.
        IEnumerable<Guid> fileIds = definition.FileIds.Count > 0
            ? definition.FileIds.Distinct()
            : existing.Keys;
        foreach (Guid fileId in fileIds)
        {
            if (existing.TryGetValue(fileId, out PersistentJobItemRecord? item))
            {
                ordered.Add(item);
                continue;
            }
            // A file missing from the catalog still gets an item, with null archive and path and
            // size 0, which the execution loop then reports as incomplete.
            FileIntegrityRecord? file = await _catalogStore!.GetFileAsync(fileId, cancellationToken);
            DateTimeOffset at = _clock.UtcNow;
            item = new PersistentJobItemRecord(
                jobId,
                fileId.ToString("D"),
                file?.ArchiveId,
                fileId,
                file?.RelativePath,
                PersistentJobItemState.Pending,
                0,
                file?.Size ?? 0,
                file?.LastWriteTimeUtc,
                0,
                null,
                null,
                null,
                at,
                at,
                null,
                null);
            if (_jobStore is not null)
            {
                await _jobStore.SaveJobItemAsync(item, cancellationToken);
            }
            ordered.Add(item);
        }
        return ordered;
    }

    /// <summary>
    /// Uses a single checkpoint commit for the job item and catalog record when the catalog store
    /// supports one; otherwise it saves the catalog result first and then the job item.
    /// </summary>
    private async Task CommitMediaValidationResultAsync(
        FileIntegrityRecord record,
        MediaValidationResult result,
        PersistentJobItemRecord terminalItem,
        CancellationToken cancellationToken)
    {
        if (_catalogStore is IMediaValidationCheckpointStore checkpointStore)
        {
            await checkpointStore.CommitMediaValidationCheckpointAsync(
                new MediaValidationCheckpointCommit(terminalItem, record, result),
                cancellationToken);
            return;
        }
        await _catalogStore!.SaveMediaValidationAsync(record, result, cancellationToken);
        if (_jobStore is not null)
        {
            await _jobStore.SaveJobItemAsync(terminalItem, cancellationToken);
        }
    }

    /// <summary>
    /// Pending, Running and Interrupted items are rerun; every other state, including Cancelled and
    /// Skipped, is kept as final.
    /// </summary>
    private static bool IsTerminalMediaItem(PersistentJobItemState state) =>
        state is not (
            PersistentJobItemState.Pending or
            PersistentJobItemState.Running or
            PersistentJobItemState.Interrupted);

    /// <summary>
    /// Only Failed and TimedOut give a distinct item state; Valid, Warning, Invalid, Unsupported
    /// and Incomplete all map to Completed, with the media outcome carried in the result JSON and
    /// error kind.
    /// </summary>
    private static PersistentJobItemState ToPersistentMediaItemState(MediaState state)
    {
        return state switch
        {
            MediaState.Failed => PersistentJobItemState.Failed,
            MediaState.TimedOut => PersistentJobItemState.TimedOut,
            _ => PersistentJobItemState.Completed
        };
    }

    /// <summary>
    /// Valid, Warning and Unsupported give no error kind, so CompleteMediaItem leaves ErrorMessage
    /// null for them.
    /// </summary>
    private static string? ToMediaErrorKind(MediaState state) => state switch
    {
        MediaState.Invalid => "invalid_media",
        MediaState.TimedOut => "timed_out",
        MediaState.Incomplete => Main_FileChecks.ArchiveLifecycle_ToMediaErrorKind_Incomplete_Text,
        MediaState.Failed => "validator_failed",
        _ => null
    };

    /// <summary>
    /// Ranks a diagnostic line for the compact evidence text: errors first, then warnings, then
    /// anything else.
    /// </summary>
    private static int MediaDiagnosticPriority(string line) =>
        line.Contains("error", StringComparison.OrdinalIgnoreCase) || line.Contains("invalid", StringComparison.OrdinalIgnoreCase) ? 2
        : line.Contains("warning", StringComparison.OrdinalIgnoreCase) ? 1
        : 0;

    /// <summary>
    /// Returns at most three diagnostic lines within 1024 UTF-8 bytes. Lines are trimmed and
    /// deduplicated, and for a valid file lines containing "stream 0:" are dropped. Because the
    /// sort is stable, ties keep their original order. A line is shortened one char at a time until
    /// its bytes plus the newline length fit. For example, a 1500-byte ASCII first line with a
    /// two-char newline is cut to 1022 chars; the next line then has 2 bytes left, trims to empty,
    /// and stops the loop.
    /// </summary>
    internal static string? CompactMediaEvidenceDiagnostic(string? diagnostics, MediaState state)
    {
        if (string.IsNullOrWhiteSpace(diagnostics))
        {
            return null;
        }
        string[] distinct = diagnostics
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static line => line.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (state == MediaState.Valid)
        {
            distinct = distinct.Where(static line => !line.Contains("stream 0:", StringComparison.Ordinal)).ToArray();
        }
        if (distinct.Length == 0)
        {
            return null;
        }
        string[] prioritized = distinct
            .OrderByDescending(MediaDiagnosticPriority)
            .Take(3)
            .ToArray();
        StringBuilder result = new();
        foreach (string candidate in prioritized)
        {
            int remainingBytes = 1024 - Encoding.UTF8.GetByteCount(result.ToString());
            if (remainingBytes <= 0)
            {
                break;
            }
            string line = candidate;
            while (line.Length > 0 &&
                   Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length > remainingBytes)
            {
                line = line[..^1];
            }
            if (line.Length == 0)
            {
                break;
            }
            if (result.Length > 0)
            {
                result.AppendLine();
            }
            result.Append(line);
        }
        return result.Length == 0 ? null : result.ToString();
    }

    /// <summary>
    /// Valid and Warning messages show completed and requested stream counts, duration and read
    /// arrangement; the other known states use fixed text, and any unlisted state formats its name
    /// into a generic message.
    /// </summary>
    internal static MediaValidationJobItemResult ToMediaItemResult(MediaValidationResult result)
    {
        string message = result.State switch
        {
            MediaState.Valid => string.Format(
                CultureInfo.CurrentCulture,
                Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaValidOfSelected_Text,
                result.CompletedStreamCount,
                result.RequestedStreamCount,
                FormatMediaTestDuration(result.Duration),
                DescribeMediaReadArrangement(result.ReadArrangement)),
            MediaState.Warning => string.Format(
                CultureInfo.CurrentCulture,
                Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaWarningOfSelected_Text,
                result.CompletedStreamCount,
                result.RequestedStreamCount,
                FormatMediaTestDuration(result.Duration),
                DescribeMediaReadArrangement(result.ReadArrangement)),
            MediaState.Invalid => Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaInvalidFfmpegFfprobe_Text,
            MediaState.Unsupported => Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaUnsupportedNoSupported_Text,
            MediaState.TimedOut => Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaTimedOutThe_Text,
            MediaState.Incomplete => Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaIncompleteTheMedia_Text,
            MediaState.Failed => Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaTestErrorThe_Text,
            _ => string.Format(CultureInfo.CurrentCulture, Main_FileChecks.ArchiveLifecycle_ToMediaItemResult_MediaTestResultSee_Text, result.State)
        };
        return new MediaValidationJobItemResult(
            result.State,
            message,
            result.RequestedStreamCount,
            result.CompletedStreamCount,
            result.ReadArrangement);
    }

    /// <summary>
    /// Produces a finished item with the result serialized to ResultJson; ErrorMessage copies the
    /// result message only when an error kind is given.
    /// </summary>
    private static PersistentJobItemRecord CompleteMediaItem(
        PersistentJobItemRecord item,
        PersistentJobItemState state,
        DateTimeOffset completedAtUtc,
        MediaValidationJobItemResult result,
        string? errorKind)
    {
        return item with
        {
            State = state,
            CompletedBytes = 0,
            ResultJson = JsonSerializer.Serialize(result),
            ErrorKind = errorKind,
            ErrorMessage = errorKind is null ? null : result.Message,
            UpdatedAtUtc = completedAtUtc,
            CompletedAtUtc = completedAtUtc
        };
    }

    /// <summary>
    /// Rebuilds counts for an item finished in an earlier run: Skipped counts directly, while
    /// missing, null or malformed result JSON counts as a validator failure, and otherwise the
    /// saved media state is counted.
    /// </summary>
    private static void AddRetainedMediaResult(MediaValidationCounts counts, PersistentJobItemRecord item)
    {
        if (item.State == PersistentJobItemState.Skipped)
        {
            counts.Skipped++;
            return;
        }
        if (string.IsNullOrWhiteSpace(item.ResultJson))
        {
            counts.ValidatorFailures++;
            return;
        }
        try
        {
            MediaValidationJobItemResult? result =
                JsonSerializer.Deserialize<MediaValidationJobItemResult>(item.ResultJson);
            if (result is null)
            {
                counts.ValidatorFailures++;
                return;
            }
            counts.Add(result.State);
        }
        catch (JsonException)
        {
            counts.ValidatorFailures++;
        }
    }
}
