using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

/// <summary>
/// A decoupled, non-blocking progress reporter. <see cref="Report"/> returns
/// immediately; reports are dispatched to the UI in bounded batches, and a
/// dispatch reschedules itself only while more reports are pending. The scan
/// never waits on the UI (and the UI never exerts backpressure on the scan);
/// a slow consumer merely means consecutive read-buffer reports are
/// coalesced, exactly a progress indicator's semantics.
/// </summary>
internal sealed class ArchiveScanProgressReporter :
    IProgress<ArchiveScanProgress>, IAsyncDisposable
{
    /// <summary>
    /// Reports that have been accepted but not yet marshalled to the
    /// dispatcher. Read-buffer updates are safely coalesced; every other
    /// report is kept, so a phase change or terminal state is never collapsed
    /// with an intermediate.
    /// </summary>
    private readonly LinkedList<ArchiveScanProgress> _pending = new();

    /// <summary>
    /// Guards _pending, _scheduled and _drained; _report is always invoked outside the lock so a
    /// slow consumer never blocks Report.
    /// </summary>
    private readonly object _sync = new();
    private readonly Action<ArchiveScanProgress> _report;
    private readonly Action<Action>? _post;
    /// <summary>
    /// Created lazily by DisposeAsync only while a drain is scheduled; completed by the drain that
    /// empties the queue.
    /// </summary>
    private TaskCompletionSource? _drained;
    /// <summary>
    /// True from the post that starts a drain until a drain finds the queue empty, so at most one
    /// Drain chain is in flight.
    /// </summary>
    private bool _scheduled;

    /// <param name="post">Starts the supplied action on the consumer's
    /// dispatcher. When null, reports are delivered synchronously.</param>
    public ArchiveScanProgressReporter(
        Action<ArchiveScanProgress> report,
        Action<Action>? post = null)
    {
        _report = report;
        _post = post;
    }

    public void Report(ArchiveScanProgress value)
    {
        // Without a dispatcher there is nothing to queue, so the report runs on the caller's
        // thread.
        if (_post is null)
        {
            _report(value);
            return;
        }

        lock (_sync)
        {
            // Consecutive read-buffer updates for the same phase, path and
            // counts carry nothing the latest one does not; replacing the
            // tail does not discard a different phase or a terminal state.
            if (_pending.Last?.Value is { } previous &&
                previous.IsReadBufferProgress &&
                value.IsReadBufferProgress &&
                previous.Phase == value.Phase &&
                previous.CurrentPath == value.CurrentPath &&
                previous.CompletedItems == value.CompletedItems &&
                previous.FailedItems == value.FailedItems)
            {
                _pending.Last.Value = value;
            }
            else
            {
                _pending.AddLast(value);
            }
            // A drain already scheduled will pick this report up; posting again would start a
            // second concurrent chain.
            if (_scheduled)
            {
                return;
            }
            _scheduled = true;
        }
        // Posted outside the lock so a synchronous dispatcher cannot re-enter Report while the
        // lock is held.
        _post(Drain);
    }

    /// <summary>
    /// Waits for every accepted callback to reach the UI, including the
    /// current dispatcher batch when that batch was started before this call.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            // Nothing queued or running means every accepted report has already been delivered.
            if (!_scheduled)
            {
                return ValueTask.CompletedTask;
            }
            // Continuations run asynchronously so the awaiting code does not resume inside Drain
            // on the dispatcher thread.
            _drained ??= new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            return new ValueTask(_drained.Task);
        }
    }

    /// <summary>Runs on the dispatcher and bounds the amount of work a single
    /// UI-thread turn performs, so progress delivery cannot starve input and
    /// rendering under load. Reposts itself when reports remain.</summary>
    private void Drain()
    {
        // A bounded batch reposts, allowing other dispatcher work to get
        // through instead of waiting behind an entire backlog.
        const int batchLimit = 32;
        for (var processed = 0; processed < batchLimit; processed++)
        {
            ArchiveScanProgress current;
            lock (_sync)
            {
                // Clearing _scheduled under the same lock as the empty check means a concurrent
                // Report either sees it still set and its item is drained, or sees it clear and
                // posts anew.
                if (_pending.First is null)
                {
                    _scheduled = false;
                    _drained?.TrySetResult();
                    return;
                }
                current = _pending.First.Value;
                _pending.RemoveFirst();
            }
            // Called outside the lock so the consumer may take time, or report again, without
            // holding up the scan.
            _report(current);
        }

        // Reached only after 32 reports with _scheduled still true, so this repost continues the
        // existing chain rather than starting another.
        _post!(Drain);
    }
}
