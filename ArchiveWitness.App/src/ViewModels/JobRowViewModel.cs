/*
 * Tracks one job for the jobs list. It holds the job's state as an uppercase string code, its
 * progress counters, throughput and ETA text, and a timestamped log kept in memory and appended to
 * a per-job file. The public constructor or Restore creates a row, and Start moves a queued row to
 * RUNNING. Each ArchiveScanProgress passed to Report refreshes the displayed fields and decides
 * which events reach the log. Pause, skip and cancel requests come from the UI and reach the
 * worker through the IResumableJobControl members, which share flags and a per-item token under
 * _executionControlSync. Complete, FailForApplicationExit, MarkPaused and
 * InterruptForApplicationExit end a run, and a terminal row drops its in-memory log once the file
 * holds it and no presentation lease is open.
 */
using ArchiveWitness.Core.Services;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Themes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class JobRowViewModel : ViewModelBase, IResumableJobControl
{
    /// <summary>
    /// Only the public constructor uses this. Restored rows keep the version stored in their
    /// record, so an older job still reports the version that created it.
    /// </summary>
    private static readonly string CurrentApplicationVersion = ApplicationBuildInfo.Version;
    /// <summary>
    /// NormalizeProgressMessage uses this to match either of two trailing summary clauses that
    /// carry a count with optional thousands separators, captured in the named group "count".
    /// </summary>
    private static readonly Regex UncertainInventorySummary = new(
        ", (?<count>[\\d,]+) (?:catalog records retained because inventory was uncertain|earlier saved locations kept because part of the file list was uncertain)\\.",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Every entry is one line with a timestamp prefix, added only by AddLog. Reads and writes
    /// happen under _logSync, and the list may be cleared after a terminal state once the log file
    /// holds the same lines.
    /// </summary>
    private readonly List<string> _log = [];
    private readonly object _logSync = new();
    private readonly string _applicationVersion;
    /// <summary>
    /// These three high-water marks let Report tell a new path, a newly completed item and a newly
    /// failed item apart from repeated progress for the same item.
    /// </summary>
    private string? _lastLoggedPath;
    private long _lastCompletedItems;
    private long _lastFailedItems;
    /// <summary>
    /// Raised through Interlocked each time a hashing or copy item completes, so readers on other
    /// threads can detect that new per-file results exist.
    /// </summary>
    private long _completedFileResultVersion;
    private ArchiveScanPhase? _lastReportedPhase;
    /// <summary>
    /// This start time and the completed count beside it form the baseline for the hashing rate.
    /// They are cleared on pause, interrupt and resume so the rate measures only the current active
    /// run.
    /// </summary>
    private DateTimeOffset? _mediaRateStartedAtUtc;
    private long _mediaRateStartingCompleted;
    /// <summary>
    /// Holds the first file-append failure only. While it is set, the in-memory log is never
    /// released, and SummaryText shows the message.
    /// </summary>
    private string? _logPersistenceError;
    private string? _liveMediaProgress;
    /// <summary>
    /// Counts open presentation leases. While the count is above zero, a pending terminal release
    /// waits.
    /// </summary>
    private int _logPresentationLeases;
    private bool _terminalLogReleasePending;
    /// <summary>
    /// A token source linked to the job token, created for each item in BeginCurrentItem. Pause and
    /// skip requests cancel it so only the current item stops.
    /// </summary>
    private CancellationTokenSource? _currentItemCancellation;
    private readonly object _executionControlSync = new();
    private bool _pauseRequested;
    private bool _skipCurrentItemRequested;
    private bool _supportsResumableControls;
    private bool _supportsItemSkipping;
    /// <summary>
    /// Volatile because CanPause, CanCancel and the tooltips read it without taking
    /// _executionControlSync.
    /// </summary>
    private volatile bool _interruptionBlocked;
    private bool _retryCopiesAvailable = true;
    private FileCopyPhase? _lastCopyPhase;
    /// <summary>
    /// A non-null explanation disables resume and clone retry and is shown in their tooltips.
    /// </summary>
    private string? _writeAccessRequirement;
    /// <summary>
    /// Supplied by the scheduler. When it is set, queued, paused and interrupted jobs are cancelled
    /// through this callback rather than through the job token.
    /// </summary>
    private Func<Task>? _cancelIdleAsync;

    /// <summary>
    /// The toolkit generates a public property for each of these fields, and each generated
    /// property raises PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private string currentFile;

    [ObservableProperty]
    private string progress;

    [ObservableProperty]
    private string throughput;

    [ObservableProperty]
    private string eta;

    /// <summary>
    /// Every rule in this class compares State with exact literals such as "RUNNING" or "COMPLETED
    /// WITH ERRORS". A new code has to be added to GetPersistentState and ToStateCode, or it is
    /// persisted as Failed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayState))]
    private string state;

    [ObservableProperty]
    private double progressPercent;

    [ObservableProperty]
    private bool isIndeterminate;

    /// <summary>
    /// A new queued job with a fresh id. Its log file goes under jobLogDirectory, or under the
    /// default data folder when none is given (see TryCreateLogFilePath). Every job of this version
    /// keeps its per-file results, so enableFileResults only states the caller's expectation.
    /// </summary>
    public JobRowViewModel(string name, CancellationTokenSource cancellation, bool enableFileResults = true, string? jobLogDirectory = null)
        : this(
            Guid.CreateVersion7(),
            name,
            cancellation,
            "QUEUED",
            Text.Main_Jobs.JobRowViewModel_JobQueued_Text,
            string.Empty,
            "—",
            "—",
            0,
            true,
            DateTimeOffset.UtcNow,
            null,
            null,
            CurrentApplicationVersion,
            string.IsNullOrWhiteSpace(name) ? null : TryCreateLogFilePath(name, jobLogDirectory),
            restored: false)
    {
    }

    /// <summary>
    /// Shared by the public constructor and Restore. With restored set, the creation lines are not
    /// logged again, so a reloaded job does not append a second creation header to its existing log
    /// file.
    /// </summary>
    private JobRowViewModel(
        Guid id,
        string name,
        CancellationTokenSource cancellation,
        string state,
        string currentFile,
        string progress,
        string throughput,
        string eta,
        double progressPercent,
        bool isIndeterminate,
        DateTimeOffset createdAtUtc,
        DateTimeOffset? startedAtUtc,
        DateTimeOffset? completedAtUtc,
        string applicationVersion,
        string? logFilePath,
        bool restored)
    {
        // A blank name or an empty Guid is rejected. The public constructor relies on this check
        // because it passes the name through unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (id == Guid.Empty)
            throw new ArgumentException(Text.Main_Jobs.JobRowViewModel_AJobIdentifierIs_Text, nameof(id));

        Id = id;
        Name = name;
        Cancellation = cancellation ?? throw new ArgumentNullException(nameof(cancellation));
        State = state;
        CurrentFile = currentFile;
        Progress = progress;
        Throughput = throughput;
        Eta = eta;
        ProgressPercent = progressPercent;
        IsIndeterminate = isIndeterminate;
        CreatedAtUtc = createdAtUtc;
        StartedAtUtc = startedAtUtc;
        CompletedAtUtc = completedAtUtc;
        // A blank version becomes the localized unknown text, so the log and summary never show an
        // empty version.
        _applicationVersion = string.IsNullOrWhiteSpace(applicationVersion) ? Text.Main_Jobs.JobRowViewModel_Unknown_Text : applicationVersion;
        LogFilePath = logFilePath;

        if (!restored)
        {
            AddLog(Text.Main_Jobs.JobRowViewModel_JobCreated_Text);
            AddLog(string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.JobRowViewModel_JobId_Text,
                Id));
            AddLog(string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.JobRowViewModel_ArchiveWitnessVersion_Text,
                _applicationVersion));
            // The public constructor passes "QUEUED", so a new job's log ends with its queued line
            // after the id and version lines.
            if (State == "QUEUED")
                AddLog(Text.Main_Jobs.JobRowViewModel_JobQueued_Text);
        }
    }

    public Guid Id { get; }
    public string Name { get; }
    /// <summary>
    /// A CancellationTokenSource cannot be reset once cancelled, so TryPrepareForResume swaps in a
    /// fresh one. That is why this setter is private but not init-only.
    /// </summary>
    public CancellationTokenSource Cancellation { get; private set; }
    public string? LogFilePath { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public DateTimeOffset? StartedAtUtc { get; private set; }
    public DateTimeOffset? CompletedAtUtc { get; private set; }
    public string ApplicationVersion => _applicationVersion;
    public bool CanLoadRetainedLog => !string.IsNullOrWhiteSpace(LogFilePath);
    public long TotalItems { get; private set; }
    public long CompletedItems { get; private set; }
    /// <summary>
    /// An Interlocked read, so a 64-bit counter written on the worker thread is never read torn.
    /// </summary>
    internal long CompletedFileResultVersion => Interlocked.Read(ref _completedFileResultVersion);
    public long FailedItems { get; private set; }
    public long TotalBytes { get; private set; }
    public long CompletedBytes { get; private set; }
    public string? CurrentItemKey { get; private set; }
    public string? CurrentPath { get; private set; }
    public event EventHandler? SnapshotChanged;
    /// <summary>
    /// Both "REVIEW REQUIRED" and "TARGET MISMATCH" map to CompletedWithFindings, so the mismatch
    /// code is tested first to keep its own display text.
    /// </summary>
    public string DisplayState =>
        State == "COMPLETED — TARGET MISMATCH"
            ? Text.Main_Jobs.ToDisplayState_CompletedTargetMismatch_Text
            : ToDisplayState(GetPersistentState());
    /// <summary>
    /// PAUSING and CANCELLING count as running because the worker is still active until it
    /// acknowledges the request.
    /// </summary>
    public bool IsRunning => State is "RUNNING" or "CANCELLING" or "PAUSING";
    public bool IsQueued => State is "QUEUED" or "WAITING FOR RESOURCE";
    public bool IsInterruptionBlocked => _interruptionBlocked;
    /// <summary>
    /// Pause stays visible while interruption is blocked, but CanPause turns false, so the button
    /// shows disabled rather than disappearing.
    /// </summary>
    public bool ShowPause => _supportsResumableControls && State == "RUNNING";
    public bool CanPause => _supportsResumableControls &&
                            !_interruptionBlocked &&
                            State == "RUNNING";
    /// <summary>
    /// PAUSED and INTERRUPTED are the idle states that keep execution state and can be resumed.
    /// </summary>
    private bool IsRetainedIdle => State is "PAUSED" or "INTERRUPTED";
    public bool ShowResume => _supportsResumableControls && IsRetainedIdle;
    public bool CanResume => ShowResume &&
                             !IsIdleCancellationPending &&
                             _writeAccessRequirement is null;
    /// <summary>
    /// Read under the lock because the skip flag is set and consumed from other threads. Skipping
    /// is also allowed while PAUSING, but only once per request until the worker consumes it.
    /// </summary>
    public bool CanSkipCurrentItem
    {
        get
        {
            lock (_executionControlSync)
            {
                return !_interruptionBlocked &&
                    _supportsResumableControls &&
                    _supportsItemSkipping &&
                    State is "RUNNING" or "PAUSING" &&
                    !_skipCurrentItemRequested;
            }
        }
    }
    internal bool IsIdleCancellationPending { get; private set; }
    /// <summary>
    /// The scheduler callback is present, so Cancel goes through the idle path for queued or
    /// retained-idle rows.
    /// </summary>
    internal bool HasSchedulerCancellation => _cancelIdleAsync is not null;
    public bool CanCancel => ShowCancel && !_interruptionBlocked && !IsIdleCancellationPending;
    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, this is true while RUNNING or PAUSING, or for a
    /// queued or retained-idle row with a scheduler callback. CANCELLING is not included, so the
    /// button hides once cancellation is requested.
    /// </summary>
    public bool ShowCancel => State is "RUNNING" or "PAUSING" || _cancelIdleAsync is not null && (IsQueued || IsRetainedIdle);
    /// <summary>
    /// A prefix test that covers "COMPLETED" and each "COMPLETED …" variant.
    /// </summary>
    public bool IsCompleted => State.StartsWith("COMPLETED", StringComparison.Ordinal);
    public bool IsCompletedOrCancelled => IsCompleted || State == "CANCELLED";
    /// <summary>
    /// LogLines checks this. While the job can still run, the in-memory log is authoritative even
    /// when it is empty.
    /// </summary>
    public bool RetainsExecutionState => State
        is "QUEUED" or "PAUSED" or "WAITING FOR RESOURCE" or "RUNNING"
        or "PAUSING" or "CANCELLING" or "INTERRUPTED";
    public bool RequiresAttention => State is
        "COMPLETED — REVIEW REQUIRED" or "COMPLETED — TARGET MISMATCH"
        or "COMPLETED WITH WARNINGS" or "COMPLETED WITH ERRORS" or
        "FAILED" or "INTERRUPTED";
    public bool RequiresAutomaticReview => State is "COMPLETED WITH ERRORS" or "FAILED";
    /// <summary>
    /// Raises the change for CompletedFileResultVersion so bound views re-read results that were
    /// retained elsewhere.
    /// </summary>
    public void NotifyResultsRetained() =>
        OnPropertyChanged(nameof(CompletedFileResultVersion));
    public string? OperationKind { get; internal set; }
    /// <summary>
    /// Offered only for clone operations. A FAILED clone qualifies only if at least one item
    /// failed, so a clone that failed before copying anything offers no retry.
    /// </summary>
    public bool ShowRetryFailedCopies =>
        _retryCopiesAvailable &&
        OperationKind == "archive.clone" &&
        (State == "COMPLETED WITH ERRORS" || (State == "FAILED" && FailedItems > 0));
    public bool CanRetryFailedCopies =>
        ShowRetryFailedCopies &&
        _writeAccessRequirement is null;
    public string RetryFailedCopiesTooltip =>
        _writeAccessRequirement ?? Text.Main_Jobs.RetryFailedCopiesTooltip_RetryOnlyTheFailed_Text;
    /// <summary>
    /// Passing null clears the requirement. Repeating the same value returns early so no redundant
    /// notifications are raised.
    /// </summary>
    public void SetWriteAccessRequirement(string? explanation)
    {
        if (_writeAccessRequirement == explanation)
            return;
        _writeAccessRequirement = explanation;
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanRetryFailedCopies));
        OnPropertyChanged(nameof(ResumeTooltip));
        OnPropertyChanged(nameof(RetryFailedCopiesTooltip));
    }
    /// <summary>
    /// Same early-return pattern. Availability affects only the retry properties, so only those two
    /// are notified.
    /// </summary>
    public void SetCloneRetryAvailable(bool available)
    {
        if (_retryCopiesAvailable == available)
            return;

        _retryCopiesAvailable = available;
        OnPropertyChanged(nameof(ShowRetryFailedCopies));
        OnPropertyChanged(nameof(CanRetryFailedCopies));
    }
    /// <summary>
    /// Review, mismatch and warning completions show the warning tone, while errors, failure and
    /// interruption show the error tone.
    /// </summary>
    public StatusTone Appearance => State
        switch
        {
            "COMPLETED — REVIEW REQUIRED" or
            "COMPLETED — TARGET MISMATCH" or
            "COMPLETED WITH WARNINGS" => StatusTone.JobWarning,
            "COMPLETED WITH ERRORS" or "FAILED" or "INTERRUPTED" => StatusTone.JobError,
            _ => StatusTone.JobNormal
        };
    /// <summary>
    /// Checked in order: the blocked text first, then the enabled text, otherwise the explanation
    /// of when pause becomes available.
    /// </summary>
    public string PauseTooltip => _interruptionBlocked
        ? Text.Main_Jobs.PauseTooltip_PauseIsUnavailableWhile_Text
        : CanPause
            ? Text.Main_Jobs.PauseTooltip_PauseAfterTheCurrent_Text
            : Text.Main_Jobs.PauseTooltip_PauseIsAvailableWhile_Text;
    /// <summary>
    /// A pending idle cancellation takes priority, then a write-access explanation, then the normal
    /// enabled or disabled text.
    /// </summary>
    public string ResumeTooltip => IsIdleCancellationPending
        ? Text.Main_Jobs.Cancel_Saving
        : _writeAccessRequirement ?? (CanResume
            ? Text.Main_Jobs.ResumeTooltip_ContinueWithoutReadingCompleted_Text
            : Text.Main_Jobs.ResumeTooltip_OnlyPausedOrInterrupted_Text);
    public string SkipCurrentItemTooltip => CanSkipCurrentItem
        ? Text.Main_Jobs.SkipCurrentItemTooltip_StopReadingTheCurrent_Text
        : Text.Main_Jobs.SkipCurrentItemTooltip_SkipBecomesAvailableWhile_Text;
    /// <summary>
    /// A pending idle cancellation wins first, then a blocked interruption, then the enabled or
    /// not-cancellable text.
    /// </summary>
    public string CancelTooltip => IsIdleCancellationPending
        ? Text.Main_Jobs.Cancel_Saving
        : _interruptionBlocked
        ? Text.Main_Jobs.CancelTooltip_CancelIsUnavailableWhile_Text
        : CanCancel
            ? Text.Main_Jobs.CancelTooltip_CancelThisJobResults_Text
            : Text.Main_Jobs.CancelTooltip_ThisJobIsNot_Text;
    public bool HasMediaFileProgress => !string.IsNullOrWhiteSpace(_liveMediaProgress);
    public string MediaFileProgressText => HasMediaFileProgress
        ? string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Jobs.MediaFileProgressText_FileProgress_Text,
            _liveMediaProgress)
        : string.Empty;
    /// <summary>
    /// Built from state, version, elapsed time, optional live media progress, counters, current
    /// file and audit log details, with any persistence failure appended to the log part.
    /// </summary>
    public string SummaryText
    {
        get
        {
            var logDetails = string.IsNullOrWhiteSpace(LogFilePath)
                ? Text.Main_Jobs.SummaryText_AuditLogUnavailable_Text
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.SummaryText_AuditLog_Text,
                    LogFilePath);
            if (!string.IsNullOrWhiteSpace(_logPersistenceError))
                logDetails += string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.SummaryText_LogWarning_audit,
                    _logPersistenceError);
            return string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.SummaryText_StateArchiveWitnessElapsed_Text,
                State,
                _applicationVersion,
                DisplayFormatting.Duration(GetElapsed()),
                string.IsNullOrWhiteSpace(_liveMediaProgress)
                    ? string.Empty
                    : string.Format(
                        CultureInfo.CurrentCulture,
                        Text.Main_Jobs.SummaryText_FileProgress_Text,
                        _liveMediaProgress),
                Progress,
                Throughput,
                CurrentFile,
                logDetails);
        }
    }
    /// <summary>
    /// Memory is used while it still has lines or the job can still run. After a terminal release
    /// clears it, the lines come from the file or its archives, and the file read happens outside
    /// the lock.
    /// </summary>
    public IReadOnlyList<string> LogLines
    {
        get
        {
            lock (_logSync)
            {
                if (_log.Count > 0 || RetainsExecutionState)
                    return _log.ToArray();
            }

            return ReadLogLines();
        }
    }

    internal (IReadOnlyList<string> Lines, int TotalLines) ReadLiveLogTail(int maximumLines)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumLines);
        lock (_logSync)
        {
            var start = Math.Max(0, _log.Count - maximumLines);
            var lines = new string[_log.Count - start];
            _log.CopyTo(start, lines, 0, lines.Length);
            return (lines, _log.Count);
        }
    }
    /// <summary>
    /// Each lease holds back clearing the terminal log. Disposing the returned object releases it
    /// exactly once.
    /// </summary>
    internal IDisposable AcquireLogPresentationLease()
    {
        lock (_logSync)
            _logPresentationLeases++;
        return new LogPresentationLease(this);
    }
    /// <summary>
    /// A fresh token source is created because none survives a restart. The high-water marks are
    /// seeded from the record so the first Report after restoring does not log already counted
    /// items or the last path again.
    /// </summary>
    public static JobRowViewModel Restore(PersistentJobRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return new JobRowViewModel(
            record.Id,
            record.Name,
            new CancellationTokenSource(),
            ToStateCode(record),
            record.CurrentMessage,
            record.Progress,
            record.Throughput,
            record.Eta,
            record.ProgressPercent,
            record.IsIndeterminate,
            record.CreatedAtUtc,
            record.StartedAtUtc,
            record.CompletedAtUtc,
            record.ApplicationVersion,
            record.LogFilePath,
            restored: true)
        {
            TotalItems = record.TotalItems,
            OperationKind = record.Kind,
            CompletedItems = record.CompletedItems,
            FailedItems = record.FailedItems,
            TotalBytes = record.TotalBytes,
            CompletedBytes = record.CompletedBytes,
            CurrentItemKey = record.CurrentItemKey,
            CurrentPath = record.CurrentPath,
            _lastCompletedItems = record.CompletedItems,
            _lastFailedItems = record.FailedItems,
            _lastLoggedPath = record.CurrentPath
        };
    }

    /// <summary>
    /// Notes are trimmed and then go through AddLog, so a multi-line note becomes several
    /// timestamped lines.
    /// </summary>
    public void RecordNote(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        AddLog(message.Trim());
        OnPropertyChanged(nameof(LogLines));
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// An identical line returns early, so a tool that repeats its output does not flood bindings
    /// or snapshot listeners.
    /// </summary>
    internal void UpdateMediaToolProgress(string line)
    {
        if (string.Equals(_liveMediaProgress, line, StringComparison.Ordinal))
            return;

        _liveMediaProgress = line;
        OnPropertyChanged(nameof(MediaFileProgressText));
        OnPropertyChanged(nameof(HasMediaFileProgress));
        OnPropertyChanged(nameof(SummaryText));
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// Tries the live log file first, then zip archives in the same folder that match the archive
    /// pattern, newest by write time. It returns the first entry whose name equals the log file
    /// name, compared case-insensitively. If neither yields lines, the in-memory copy is returned,
    /// which may be empty after a terminal release.
    /// </summary>
    public IReadOnlyList<string> ReadLogLines()
    {
        if (!string.IsNullOrWhiteSpace(LogFilePath) &&
            File.Exists(LogFilePath))
        {
            try
            {
                return File.ReadAllLines(LogFilePath);
            }
            catch
            {
                // Fall back to the archived logs below.
            }
        }

        if (!string.IsNullOrWhiteSpace(LogFilePath))
        {
            try
            {
                var directory = Path.GetDirectoryName(LogFilePath);
                var logFileName = Path.GetFileName(LogFilePath);
                if (!string.IsNullOrWhiteSpace(directory) &&
                    Directory.Exists(directory))
                {
                    foreach (var archive in Directory
                        .EnumerateFiles(directory, Text.Main_Jobs.ReadLogLines_ArchivewitnessLogsZip_Text)
                        .OrderByDescending(File.GetLastWriteTimeUtc))
                    {
                        using var zip = ZipFile.OpenRead(archive);
                        var entry = zip.Entries.FirstOrDefault(candidate =>
                            string.Equals(
                                candidate.FullName,
                                logFileName,
                                StringComparison.OrdinalIgnoreCase));
                        if (entry is null)
                            continue;
                        using var reader = new StreamReader(entry.Open());
                        var archivedLines = new List<string>();
                        while (reader.ReadLine() is { } lineFromArchive)
                            archivedLines.Add(lineFromArchive);
                        return archivedLines;
                    }
                }
            }
            catch
            {
                // The in-memory log remains the fallback.
            }
        }

        lock (_logSync)
            return _log.ToArray();
    }
    /// <summary>
    /// Only queued or waiting rows are affected. The log line is written only on entering the
    /// waiting state, so repeated calls update the message without repeating the log entry.
    /// </summary>
    public void MarkWaitingForResource(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        if (!IsQueued)
            return;

        var enteredWaiting = State != "WAITING FOR RESOURCE";
        State = "WAITING FOR RESOURCE";
        CurrentFile = message.Trim();
        IsIndeterminate = false;
        if (enteredWaiting)
            AddLog(string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.MarkWaitingForResource_WaitingForResource_Text,
                CurrentFile));
        NotifyStateProperties();
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// Only queued or waiting rows start. StartedAtUtc keeps its first value across resumes so
    /// elapsed time covers the whole job, while CompletedAtUtc is cleared so elapsed keeps growing.
    /// </summary>
    public void Start(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        if (!IsQueued)
            return;

        State = "RUNNING";
        CurrentFile = message.Trim();
        IsIndeterminate = true;
        StartedAtUtc ??= DateTimeOffset.UtcNow;
        CompletedAtUtc = null;
        _mediaRateStartedAtUtc = DateTimeOffset.UtcNow;
        _mediaRateStartingCompleted = CompletedItems;
        Throughput = "—";
        Eta = "—";
        AddLog(string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Jobs.Start_JobStarted_Text,
            CurrentFile));
        NotifyStateProperties();
        RaiseSnapshotChanged();
    }

    public void Report(ArchiveScanProgress value) =>
        Report(value, true);
    /// <summary>
    /// Called for each progress event. logMessage false still updates every displayed field but
    /// writes nothing to the log.
    /// </summary>
    public void Report(ArchiveScanProgress value, bool logMessage)
    {
        // On entering hashing from an earlier phase, the rate clock restarts. On the first report
        // of a run, it keeps the time set by Start. In both cases the baseline becomes the current
        // completed count.
        if (value.Phase == ArchiveScanPhase.Hashing &&
            _lastReportedPhase != ArchiveScanPhase.Hashing)
        {
            if (_lastReportedPhase is not null)
                _mediaRateStartedAtUtc = DateTimeOffset.UtcNow;
            _mediaRateStartedAtUtc ??= DateTimeOffset.UtcNow;
            _mediaRateStartingCompleted = value.CompletedItems;
        }
        // A phase change resets the completed mark and last path, so the next phase's counts are
        // compared from zero rather than against the previous phase. The failure mark is not
        // reset.
        if (_lastReportedPhase is { } previousPhase && previousPhase != value.Phase)
        {
            _lastCompletedItems = 0;
            _lastLoggedPath = null;
        }
        _lastReportedPhase = value.Phase;
        var message = NormalizeProgressMessage(Text.OperationNoticeText.Render(value.Notice));
        // During a copy phase the message and path are both shown. Otherwise the path alone is
        // shown, or the message when there is no path.
        CurrentFile = value.CopyPhase is not null && value.CurrentPath is not null
            ? $"{message} — {value.CurrentPath}"
            : value.CurrentPath ?? message;
        CurrentPath = value.CurrentPath;
        CurrentItemKey = value.CurrentPath;
        TotalItems = value.TotalItems;
        CompletedItems = value.CompletedItems;
        FailedItems = value.FailedItems;
        TotalBytes = value.TotalBytes;
        CompletedBytes = value.CompletedBytes;
        // N0 uses the current culture. With 1234 of 5000 and the label "files", this gives "1,234
        // / 5,000 files" in an English culture, or "1,234 files" when the total is 0.
        var counts = value.TotalItems > 0
            ? $"{value.CompletedItems:N0} / {value.TotalItems:N0} {value.ItemLabel}"
            : $"{value.CompletedItems:N0} {value.ItemLabel}";
        // The plural suffix is added whenever the count is not exactly 1. The warning text below
        // follows the same rule.
        var failures = value.FailedItems > 0
            ? string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.Report_Error_Text,
                value.FailedItems,
                value.FailedItems == 1 ? string.Empty : Text.Main_Jobs.Report_S_Text)
            : string.Empty;
        var warnings = value.WarningItems > 0
            ? string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.Report_Warning_Text,
                value.WarningItems,
                value.WarningItems == 1 ? string.Empty : Text.Main_Jobs.Report_S_Text)
            : string.Empty;
        Progress = counts + failures + warnings;
        ProgressPercent = value.Percent;
        // A total of 0 means the total is not yet known, so the bar goes indeterminate.
        IsIndeterminate = value.TotalItems == 0;
        var elapsed = GetElapsed();
        // The 0.001 second floor keeps the byte rate finite on the first report.
        var seconds = Math.Max(elapsed.TotalSeconds, 0.001);
        // The copy rate uses the job's whole elapsed time. For example, 600 MB done in 120 seconds
        // gives 5 MB/s, and 900 MB left then gives an ETA of 180 seconds. When nothing remains,
        // the previous ETA text is left as it was.
        if (value.CopyPhase is not null &&
            value.CompletedBytes > 0 &&
            value.TotalBytes > 0)
        {
            var bytesPerSecond = value.CompletedBytes / seconds;
            Throughput = string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.Report_S_Throughput,
                DisplayFormatting.Bytes((long)bytesPerSecond));
            if (value.TotalBytes > value.CompletedBytes && bytesPerSecond > 0)
                Eta = DisplayFormatting.Duration(TimeSpan.FromSeconds((value.TotalBytes - value.CompletedBytes) / bytesPerSecond));
        }
        else if (value.Phase == ArchiveScanPhase.Hashing)
        {
            if (_mediaRateStartedAtUtc is null)
            {
                _mediaRateStartedAtUtc = DateTimeOffset.UtcNow;
                _mediaRateStartingCompleted = value.CompletedItems;
            }
            var rate = EstimateMediaItemRate(
                Math.Max(0, value.CompletedItems - _mediaRateStartingCompleted),
                Math.Max(0, value.TotalItems - value.CompletedItems),
                DateTimeOffset.UtcNow - _mediaRateStartedAtUtc.Value);
            Throughput = rate.Throughput;
            Eta = rate.Remaining;
        }
        else if (value.Phase is ArchiveScanPhase.Discovering or ArchiveScanPhase.Cataloging)
        {
            Throughput = "—";
            Eta = "—";
        }

        var isNewPath = !string.IsNullOrWhiteSpace(value.CurrentPath) &&
            !string.Equals(_lastLoggedPath, value.CurrentPath, StringComparison.Ordinal);
        // Both tests compare with the high-water marks, so a count that repeats or moves backwards
        // counts as neither completed nor failed.
        var itemCompleted = value.CompletedItems > _lastCompletedItems;
        var itemFailed = value.FailedItems > _lastFailedItems;
        // Read-buffer reports and high-frequency messages are kept out of the general log branch
        // below.
        var noisyFileContents = value.IsReadBufferProgress || IsHighFrequencyProgress(message);
        // Only hashing and copy completions bump the result version, because only those phases
        // produce per-file results.
        if (itemCompleted &&
            (value.Phase == ArchiveScanPhase.Hashing || value.CopyPhase is not null))
        {
            Interlocked.Increment(ref _completedFileResultVersion);
        }
        if (logMessage)
        {
            // A copy event is logged when its path is new or its copy phase changed since the last
            // report.
            if (value.CopyPhase is {} copyPhase &&
                (isNewPath || _lastCopyPhase != copyPhase))
            {
                AddLog(FormatProgressMessage(value, message));
            }
            else if (value.CopyPhase is not null && isNewPath && noisyFileContents)
            {
                AddLog(string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.Report_ReadingFileContents_Text,
                    QuotePath(value.CurrentPath!)));
            }

            var isSavingFileList = IsSavingFileListMessage(message);
            // During finalizing every message is logged, except file-list save progress in
            // mid-run. For example, saving 5 of 10 is skipped, while 0 of 10 and 10 of 10 are
            // logged.
            if (value.Phase == ArchiveScanPhase.Finalizing &&
                (!isSavingFileList ||
                 value.CompletedItems == 0 ||
                 value.CompletedItems >= value.TotalItems))
            {
                AddLog(message);
            }
            else if (itemFailed)
            {
                AddLog(FormatProgressMessage(value, message));
            }
            else if (!noisyFileContents && !IsRoutineNoChangeMessage(message) &&
                (itemCompleted || IsFindingMessage(message) || IsPlanEvidenceMessage(message)))
            {
                AddLog(FormatProgressMessage(value, message));
            }
        }

        // The marks are updated after the logging decision. Max keeps them from moving back, and a
        // blank path keeps the previous one.
        if (!string.IsNullOrWhiteSpace(value.CurrentPath))
            _lastLoggedPath = value.CurrentPath;
        _lastCopyPhase = value.CopyPhase;
        _lastCompletedItems = Math.Max(_lastCompletedItems, value.CompletedItems);
        _lastFailedItems = Math.Max(_lastFailedItems, value.FailedItems);

        // Skip availability is refreshed on every report so the button tracks state changes made
        // by other methods.
        OnPropertyChanged(nameof(CanSkipCurrentItem));
        OnPropertyChanged(nameof(SkipCurrentItemTooltip));
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// Needs at least 3 items and 5 seconds before estimating. For example, 30 items in 2 minutes
    /// gives 15 per minute, which uses the second format because the rate is at least 10, and 45
    /// remaining gives 45 × 120 / 30 = 180 seconds.
    /// </summary>
    internal static (string Throughput, string Remaining) EstimateMediaItemRate(
        long completedDuringRun,
        long remaining,
        TimeSpan activeElapsed)
    {
        if (completedDuringRun < 3 || activeElapsed.TotalSeconds < 5)
            return ("—", "—");

        var itemsPerMinute = completedDuringRun / activeElapsed.TotalMinutes;
        if (!double.IsFinite(itemsPerMinute) || itemsPerMinute <= 0)
            return ("—", "—");

        var throughput = itemsPerMinute < 10
            ? string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.EstimateMediaItemRate_FilesMin_Text,
                itemsPerMinute)
            : string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.EstimateMediaItemRate_FilesMin_Text_Variant2,
                itemsPerMinute);
        var seconds = remaining * activeElapsed.TotalSeconds / completedDuringRun;
        // The bound by TimeSpan.MaxValue keeps TimeSpan.FromSeconds from overflowing on a very
        // slow rate. Zero remaining shows a dash.
        var estimatedRemaining = remaining > 0 &&
            double.IsFinite(seconds) &&
            seconds <= TimeSpan.MaxValue.TotalSeconds
                ? DisplayFormatting.Duration(TimeSpan.FromSeconds(seconds))
                : "—";
        return (throughput, estimatedRemaining);
    }

    /// <summary>
    /// Callers that support pause and resume opt in here. allowSkip false keeps pause available
    /// while disabling skip.
    /// </summary>
    public void EnableResumableControls(bool allowSkip = true)
    {
        _supportsResumableControls = true;
        _supportsItemSkipping = allowSkip;
        NotifyStateProperties();
    }

    internal void EnableIdleCancellation(Func<Task> cancel)
    {
        _cancelIdleAsync = cancel;
        NotifyStateProperties();
    }

    /// <summary>
    /// While pending, CanCancel and CanResume are false and both tooltips show the saving text.
    /// </summary>
    internal void SetIdleCancellationPending(bool pending)
    {
        IsIdleCancellationPending = pending;
        NotifyStateProperties();
    }

    /// <summary>
    /// The check and the flag are set under the lock so BeginCurrentItem either sees the request or
    /// has its token cancelled here. The state changes outside the lock, and false means pause was
    /// not allowed.
    /// </summary>
    public bool RequestPause()
    {
        lock (_executionControlSync)
        {
            if (!CanPause)
                return false;

            _pauseRequested = true;
            _currentItemCancellation?.Cancel();
        }

        State = "PAUSING";
        NotifyStateProperties();
        RaiseSnapshotChanged();
        return true;
    }

    /// <summary>
    /// The flag stays set until the worker calls ConsumeSkipCurrentItemRequest, which also blocks a
    /// second request for the same item. The log names the path when one is known.
    /// </summary>
    public bool RequestSkipCurrentItem()
    {
        lock (_executionControlSync)
        {
            if (!CanSkipCurrentItem)
                return false;

            _skipCurrentItemRequested = true;
            _currentItemCancellation?.Cancel();
        }
        AddLog(string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Jobs.RequestSkipCurrentItem_SkipRequestedForThe_Text,
            string.IsNullOrWhiteSpace(CurrentPath)
                ? string.Empty
                : " — " + QuotePath(CurrentPath)));
        NotifyStateProperties();
        RaiseSnapshotChanged();
        return true;
    }

    /// <summary>
    /// Called once the worker has stopped. It does not check the current state, and it clears both
    /// request flags so a later resume starts without a stale pause or skip.
    /// </summary>
    public void MarkPaused()
    {
        _mediaRateStartedAtUtc = null;
        Throughput = "—";
        Eta = "—";
        State = "PAUSED";
        CurrentFile = Text.Main_Jobs.MarkPaused_PausedCompletedFilesAre_CurrentFile;
        CurrentPath = null;
        CurrentItemKey = null;
        IsIndeterminate = false;
        lock (_executionControlSync)
        {
            _pauseRequested = false;
            _skipCurrentItemRequested = false;
        }
        AddLog(Text.Main_Jobs.MarkPaused_PausedCompletedCheckpointsWere_Text);
        NotifyStateProperties();
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// Only running or queued rows are affected. The row becomes INTERRUPTED with no completion
    /// time, so it still keeps execution state and can be resumed, and its in-memory log is not
    /// released.
    /// </summary>
    public void InterruptForApplicationExit()
    {
        if (!IsRunning && !IsQueued)
            return;

        var message = string.IsNullOrWhiteSpace(CurrentPath)
            ? Text.Main_Jobs.InterruptForApplicationExit_ArchiveWitnessIsClosing_Text
            : string.Format(
                CultureInfo.CurrentCulture,
                Text.Main_Jobs.InterruptForApplicationExit_ArchiveWitnessIsClosing_Text_Variant2,
                CurrentPath);
        State = "INTERRUPTED";
        _mediaRateStartedAtUtc = null;
        Throughput = "—";
        Eta = "—";
        CurrentFile = message;
        IsIndeterminate = false;
        CompletedAtUtc = null;
        AddLog(string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Jobs.InterruptForApplicationExit_Interrupted_Text,
            message));
        Cancellation.Cancel();
        NotifyStateProperties();
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// A terminal failure. Unlike an interruption, it records a completion time and requests
    /// release of the persisted log.
    /// </summary>
    public void FailForApplicationExit(string message)
    {
        if (!IsRunning && !IsQueued)
            return;

        State = "FAILED";
        CurrentFile = message;
        CurrentPath = null;
        CurrentItemKey = null;
        IsIndeterminate = false;
        Eta = "—";
        CompletedAtUtc = DateTimeOffset.UtcNow;
        AddLog(string.Format(
            CultureInfo.CurrentCulture,
            Text.Main_Jobs.FailForApplicationExit_Failed_Text,
            message));
        Cancellation.Cancel();
        RequestPersistedTerminalLogRelease();
        NotifyStateProperties();
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// After resetting flags and the per-item source, a cancelled job source is replaced. The row
    /// returns to QUEUED so Start accepts it again.
    /// </summary>
    public bool TryPrepareForResume()
    {
        if (!CanResume)
            return false;

        lock (_executionControlSync)
        {
            _pauseRequested = false;
            _skipCurrentItemRequested = false;
            _currentItemCancellation?.Dispose();
            _currentItemCancellation = null;
            if (Cancellation.IsCancellationRequested)
            {
                Cancellation.Dispose();
                Cancellation = new CancellationTokenSource();
            }
        }
        State = "QUEUED";
        _mediaRateStartedAtUtc = null;
        Throughput = "—";
        Eta = "—";
        CurrentFile = Text.Main_Jobs.PrepareForResume_WaitingToContinueCompleted_CurrentFile;
        CurrentPath = null;
        CurrentItemKey = null;
        CompletedAtUtc = null;
        IsIndeterminate = false;
        AddLog(Text.Main_Jobs.PrepareForResume_JobQueuedToContinue_Text);
        NotifyStateProperties();
        RaiseSnapshotChanged();
        return true;
    }

    /// <summary>
    /// The worker polls this between items. It is read under the lock because RequestPause and
    /// MarkPaused write it.
    /// </summary>
    bool IResumableJobControl.IsPauseRequested
    {
        get
        {
            lock (_executionControlSync)
                return _pauseRequested;
        }
    }

    /// <summary>
    /// The item token is linked to the job token so job cancellation also stops the item. If pause
    /// or skip was requested before the item began, the token is returned already cancelled so the
    /// request still takes effect.
    /// </summary>
    CancellationToken IResumableJobControl.BeginCurrentItem(CancellationToken jobCancellationToken)
    {
        lock (_executionControlSync)
        {
            _currentItemCancellation?.Dispose();
            _currentItemCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(jobCancellationToken);
            if (_pauseRequested || _skipCurrentItemRequested)
                _currentItemCancellation.Cancel();
            return _currentItemCancellation.Token;
        }
    }

    /// <summary>
    /// While blocked, pause, skip and cancel are disabled and their tooltips explain why.
    /// </summary>
    void IResumableJobControl.SetInterruptionBlocked(bool blocked)
    {
        lock (_executionControlSync)
            _interruptionBlocked = blocked;
        NotifyStateProperties();
    }

    /// <summary>
    /// This also clears the interruption block, so a block never outlasts the item that set it.
    /// </summary>
    void IResumableJobControl.EndCurrentItem()
    {
        lock (_executionControlSync)
        {
            _currentItemCancellation?.Dispose();
            _currentItemCancellation = null;
            _interruptionBlocked = false;
        }
        NotifyStateProperties();
    }

    /// <summary>
    /// Reads and clears the flag in one locked step, so each skip request is reported once.
    /// </summary>
    bool IResumableJobControl.ConsumeSkipCurrentItemRequest()
    {
        lock (_executionControlSync)
        {
            var requested = _skipCurrentItemRequested;
            _skipCurrentItemRequested = false;
            return requested;
        }
    }

    /// <summary>
    /// Set by the owner. When null, AddResourceClaimsAsync returns a completed task and the claims
    /// are not expanded.
    /// </summary>
    internal Func<IReadOnlyList<ResourceClaimDefinition>, CancellationToken, Task>? ResourceClaimExpansionAsync { get; set; }

    Task IResumableJobControl.AddResourceClaimsAsync(
        IReadOnlyList<ResourceClaimDefinition> claims,
        CancellationToken cancellationToken)
    {
        return ResourceClaimExpansionAsync?.Invoke(claims, cancellationToken) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Does not check the prior state. Only success and finding states set the bar to 100, so error
    /// and other completions keep their last percentage.
    /// </summary>
    public void Complete(string stateValue, string message)
    {
        State = stateValue;
        CurrentFile = message;
        CurrentPath = null;
        CurrentItemKey = null;
        IsIndeterminate = false;
        Eta = "—";
        CompletedAtUtc = DateTimeOffset.UtcNow;
        if (stateValue is "COMPLETED" or "COMPLETED WITH WARNINGS" or "COMPLETED — REVIEW REQUIRED" or "COMPLETED — TARGET MISMATCH")
            ProgressPercent = 100;
        AddLog($"{stateValue}: {message}");
        RequestPersistedTerminalLogRelease();
        NotifyStateProperties();
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// Marks the release as pending and tries it at once. If a lease is still open, the last lease
    /// released completes it.
    /// </summary>
    private void RequestPersistedTerminalLogRelease()
    {
        lock (_logSync)
        {
            _terminalLogReleasePending = true;
            ReleasePersistedTerminalLogFromMemoryUnderLock();
        }
    }
    /// <summary>
    /// Max keeps the count at zero if a release arrives without a matching acquire.
    /// </summary>
    private void ReleaseLogPresentationLease()
    {
        lock (_logSync)
        {
            _logPresentationLeases = Math.Max(0, _logPresentationLeases - 1);
            ReleasePersistedTerminalLogFromMemoryUnderLock();
        }
    }
    /// <summary>
    /// Runs only while _logSync is held. The pending flag is cleared only when the log is actually
    /// released, so a later attempt can still complete it.
    /// </summary>
    private void ReleasePersistedTerminalLogFromMemoryUnderLock()
    {
        if (_terminalLogReleasePending &&
            _logPresentationLeases == 0 &&
            _logPersistenceError is null &&
            !string.IsNullOrWhiteSpace(LogFilePath) &&
            File.Exists(LogFilePath))
        {
            // The in-memory log stays while a presentation holds a lease
            // or the log file is not available.
            _log.Clear();
            _terminalLogReleasePending = false;
        }
    }

    /// <summary>
    /// The toolkit generates CancelCommand from this method.
    /// </summary>
    [RelayCommand]
    private async Task CancelAsync()
    {
        if (!CanCancel)
            return;
        // Idle rows are cancelled by the scheduler, and the callback decides what changes on the
        // row.
        if ((IsQueued || IsRetainedIdle) && _cancelIdleAsync is not null)
        {
            await _cancelIdleAsync();
            return;
        }
        lock (_executionControlSync)
        {
            // Rechecked under the lock so two concurrent clicks produce one cancellation and one
            // log line.
            if (!CanCancel || Cancellation.IsCancellationRequested)
                return;

            State = "CANCELLING";
            Cancellation.Cancel();
        }
        AddLog(Text.Main_Jobs.CancelAsync_CancellationRequested_Text);
        NotifyStateProperties();
        RaiseSnapshotChanged();
    }

    /// <summary>
    /// Codes that are not listed persist as Failed. Both finding codes share CompletedWithFindings.
    /// </summary>
    public PersistentJobState GetPersistentState() => State switch
    {
        "QUEUED" => PersistentJobState.Queued,
        "WAITING FOR RESOURCE" => PersistentJobState.WaitingForResource,
        "RUNNING" => PersistentJobState.Running,
        "PAUSING" => PersistentJobState.Pausing,
        "PAUSED" => PersistentJobState.Paused,
        "CANCELLING" => PersistentJobState.Cancelling,
        "CANCELLED" => PersistentJobState.Cancelled,
        "COMPLETED" => PersistentJobState.Completed,
        "COMPLETED WITH ERRORS" => PersistentJobState.CompletedWithErrors,
        "COMPLETED WITH WARNINGS" => PersistentJobState.CompletedWithWarnings,
        "COMPLETED — REVIEW REQUIRED" => PersistentJobState.CompletedWithFindings,
        "COMPLETED — TARGET MISMATCH" => PersistentJobState.CompletedWithFindings,
        "FAILED" => PersistentJobState.Failed,
        "INTERRUPTED" => PersistentJobState.Interrupted,
        "SKIPPED" => PersistentJobState.Skipped,
        _ => PersistentJobState.Failed
    };
    /// <summary>
    /// This is the inverse of GetPersistentState. A findings record restores as "TARGET MISMATCH"
    /// only for the desired-version-authority kind. States that are not listed use the enum name in
    /// upper case, for example Running becomes "RUNNING", which matches the codes used above.
    /// </summary>
    private static string ToStateCode(PersistentJobRecord record) =>
        record.State == PersistentJobState.CompletedWithFindings &&
        string.Equals(record.Kind, "peer.desired-version-authority", StringComparison.Ordinal)
            ? "COMPLETED — TARGET MISMATCH"
            : record.State switch
            {
                PersistentJobState.WaitingForResource => "WAITING FOR RESOURCE",
                PersistentJobState.CompletedWithErrors => "COMPLETED WITH ERRORS",
                PersistentJobState.CompletedWithWarnings => "COMPLETED WITH WARNINGS",
                PersistentJobState.CompletedWithFindings => "COMPLETED — REVIEW REQUIRED",
                _ => record.State.ToString().ToUpperInvariant()
            };
    /// <summary>
    /// The localized label for each persisted state. Values that are not listed show the failed
    /// text.
    /// </summary>
    private static string ToDisplayState(PersistentJobState state) => state switch
    {
        PersistentJobState.Queued => Text.Main_Jobs.ToDisplayState_Queued_Text,
        PersistentJobState.WaitingForResource => Text.Main_Jobs.ToDisplayState_WaitingForResource_Text,
        PersistentJobState.Running => Text.Main_Jobs.ToDisplayState_Running_Text,
        PersistentJobState.Pausing => Text.Main_Jobs.ToDisplayState_Pausing_Text,
        PersistentJobState.Paused => Text.Main_Jobs.ToDisplayState_Paused_Text,
        PersistentJobState.Cancelling => Text.Main_Jobs.ToDisplayState_Cancelling_Text,
        PersistentJobState.Cancelled => Text.Main_Jobs.ToDisplayState_Cancelled_Text,
        PersistentJobState.Completed => Text.Main_Jobs.ToDisplayState_Completed_Text,
        PersistentJobState.CompletedWithErrors => Text.Main_Jobs.ToDisplayState_CompletedWithErrors_Text,
        PersistentJobState.CompletedWithWarnings => Text.Main_Jobs.ToDisplayState_CompletedWithWarnings_Text,
        PersistentJobState.CompletedWithFindings => Text.Main_Jobs.ToDisplayState_CompletedReviewRequired_Text,
        PersistentJobState.Failed => Text.Main_Jobs.ToDisplayState_Failed_Text,
        PersistentJobState.Interrupted => Text.Main_Jobs.ToDisplayState_Interrupted_Text,
        PersistentJobState.Skipped => Text.Main_Jobs.ToDisplayState_Skipped_Text,
        _ => Text.Main_Jobs.ToDisplayState_Failed_Text
    };

    /// <summary>
    /// The computed properties raise no notifications of their own, so every method that changes
    /// State, a control flag or a scheduler setting calls this.
    /// </summary>
    private void NotifyStateProperties()
    {
        OnPropertyChanged(nameof(IsInterruptionBlocked));
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsQueued));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(ShowPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(ShowResume));
        OnPropertyChanged(nameof(CanSkipCurrentItem));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(ShowCancel));
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(IsCompletedOrCancelled));
        OnPropertyChanged(nameof(PauseTooltip));
        OnPropertyChanged(nameof(ResumeTooltip));
        OnPropertyChanged(nameof(SkipCurrentItemTooltip));
        OnPropertyChanged(nameof(CancelTooltip));
        OnPropertyChanged(nameof(RequiresAttention));
        OnPropertyChanged(nameof(RequiresAutomaticReview));
        OnPropertyChanged(nameof(CanRetryFailedCopies));
        OnPropertyChanged(nameof(ShowRetryFailedCopies));
        OnPropertyChanged(nameof(Appearance));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(LogLines));
    }
    /// <summary>
    /// Notifies SummaryText and tells snapshot listeners to capture the row again.
    /// </summary>
    private void RaiseSnapshotChanged()
    {
        OnPropertyChanged(nameof(SummaryText));
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs from the first start, or from creation if never started, to completion or now. A
    /// negative span, such as after a clock change, becomes zero.
    /// </summary>
    private TimeSpan GetElapsed()
    {
        var started = StartedAtUtc ?? CreatedAtUtc;
        var ended = CompletedAtUtc ?? DateTimeOffset.UtcNow;
        return ended > started ? ended - started : TimeSpan.Zero;
    }

    private void AddLog(string message)
    {
        // Each line of a multi-line message gets its own timestamp, local time in round-trip
        // format.
        var lines = message.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        lock (_logSync)
        {
            var text = new string[lines.Length];
            for (var index = 0; index < lines.Length; index++)
            {
                text[index] = $"[{DateTimeOffset.Now:O}] {lines[index]}";
                _log.Add(text[index]);
            }
            if (string.IsNullOrWhiteSpace(LogFilePath))
                return;
            // Appending inside the lock keeps the file in the same order as memory. A failure is
            // recorded only once, and later lines are still attempted.
            try
            {
                File.AppendAllText(
                    LogFilePath,
                    string.Join(Environment.NewLine, text) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                _logPersistenceError ??= ex.Message;
            }
        }
    }

    /// <summary>
    /// The path is appended only when the progress asks for it and one is present.
    /// </summary>
    private static string FormatProgressMessage(ArchiveScanProgress value, string message) =>
        value.IncludePathInLog && value.CurrentPath is not null
            ? message + " — " + QuotePath(value.CurrentPath)
            : message;

    private static string QuotePath(string path) => "“" + path + "”";

    /// <summary>
    /// A zero count, for example "0" or "0,0" once commas are removed, drops the clause and leaves
    /// only the period. Any other count is replaced with the resource sentence. Singular wording is
    /// used only for exactly "1", so "1,200" takes the plural suffix and the plural location text.
    /// </summary>
    private static string NormalizeProgressMessage(string message) =>
        UncertainInventorySummary.Replace(
            message,
            match =>
            {
                var count = match.Groups[Text.Main_Jobs.ResourceManager.GetString(
                    "NormalizeProgressMessage_Count_Text",
                    CultureInfo.InvariantCulture)!].Value;
                if (count.Replace(",", string.Empty, StringComparison.Ordinal) == "0")
                    return ".";
                var singular = count == "1";
                return string.Format(
                    CultureInfo.CurrentCulture,
                    Text.Main_Jobs.ResourceManager.GetString(
                        "NormalizeProgressMessage_ArchiveWitnessCouldNot_Text",
                        CultureInfo.InvariantCulture)!,
                    count,
                    singular
                        ? string.Empty
                        : Text.Main_Jobs.ResourceManager.GetString(
                            "NormalizeProgressMessage_S_Text",
                            CultureInfo.InvariantCulture),
                    singular
                        ? Text.Main_Jobs.ResourceManager.GetString(
                            "NormalizeProgressMessage_ThatLocationWas_Text",
                            CultureInfo.InvariantCulture)
                        : Text.Main_Jobs.ResourceManager.GetString(
                            "NormalizeProgressMessage_ThoseLocationsWere_Text",
                            CultureInfo.InvariantCulture));
            });

    /// <summary>
    /// These tests match the rendered message text by prefix, case-insensitively.
    /// </summary>
    private static bool IsHighFrequencyProgress(string message) =>
        message.StartsWith("Reading ", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Creating reference —", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Verifying contents —", StringComparison.OrdinalIgnoreCase) ||
        IsSavingFileListMessage(message);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is "Writing catalog changes —", or "Saving "
    /// together with "file-list change".
    /// </summary>
    private static bool IsSavingFileListMessage(string message) =>
        message.StartsWith("Writing catalog changes —", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Saving ", StringComparison.OrdinalIgnoreCase) &&
        message.Contains("file-list change", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// These messages describe items that were skipped, unchanged or outside scope. Report leaves
    /// them out of the log even when an item completes.
    /// </summary>
    private static bool IsRoutineNoChangeMessage(string message) =>
        message.StartsWith("Skipped or retained ", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("Metadata unchanged", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Unexpected file observed;", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Inventory-only file added", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("File name cataloged as Excluded", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("File name recorded as Excluded", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("outside the operation", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("already current", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("saved checksum already exists", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("was not read again", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("not selected by", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Substring matches, so any message containing one of these words, even as part of a longer
    /// word, counts as a finding.
    /// </summary>
    private static bool IsFindingMessage(string message) =>
        message.Contains("new file", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("reappeared", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("flagged", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("missing", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("move", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("mismatch", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("error", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("warning", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("unreadable", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("reference checksum", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("saved checksum", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("verification result", StringComparison.OrdinalIgnoreCase);

    private static bool IsPlanEvidenceMessage(string message) =>
        message.StartsWith("Storage classification:", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Automatic checksum plan:", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Catalog preparation:", StringComparison.OrdinalIgnoreCase) ||
        message.StartsWith("Catalog preparation complete:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An override directory is used as given. Otherwise the data root comes from
    /// ARCHIVE_WITNESS_DATA_DIR or from the data folder under the application base, with the logs
    /// folder added. Invalid file name characters become '_', the name is cut to 80 characters, and
    /// a local timestamp plus a 32-digit Guid keep names unique. Any exception yields null.
    /// </summary>
    private static string? TryCreateLogFilePath(string jobName, string? logDirectoryOverride)
    {
        try
        {
            var directory = !string.IsNullOrWhiteSpace(logDirectoryOverride)
                ? Path.GetFullPath(logDirectoryOverride)
                : Path.Combine(
                    Environment.GetEnvironmentVariable("ARCHIVE_WITNESS_DATA_DIR") is { } dataDirectory &&
                    !string.IsNullOrWhiteSpace(dataDirectory)
                    ? Path.GetFullPath(dataDirectory)
                    : Path.Combine(AppContext.BaseDirectory, Text.Main_Jobs.TryCreateLogFilePath_Data_Text),
                    Text.Main_Jobs.TryCreateLogFilePath_Logs_Text);
            Directory.CreateDirectory(directory);

            var invalid = Path.GetInvalidFileNameChars();
            var safeName = new string(jobName.Select(character =>
                invalid.Contains(character) ? '_' : character).Take(80).ToArray());
            if (string.IsNullOrWhiteSpace(safeName))
                safeName = Text.Main_Jobs.TryCreateLogFilePath_Job_safeName;

            return Path.Combine(
                directory,
                $"{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{safeName}-{Guid.NewGuid():N}.log");
        }
        catch
        {
            // The job runs without a log file when one cannot be created.
            return null;
        }
    }

    /// <summary>
    /// Exchange hands out the owner only once, so disposing a lease twice releases it a single
    /// time.
    /// </summary>
    private sealed class LogPresentationLease(JobRowViewModel owner) : IDisposable
    {
        private JobRowViewModel? _owner = owner;
        public void Dispose() =>
            Interlocked.Exchange(ref _owner, null)?.ReleaseLogPresentationLease();
    }
}
