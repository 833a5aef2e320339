using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>A paged, filtered request for the results of one issue category.</summary>
public sealed record JobResultQuery(
    JobResultCategory Category,
    int Offset = 0,
    int Limit = 1000,
    string? PathContains = null,
    bool SortByDetail = false,
    bool Descending = false,
    IReadOnlyList<string>? FileExtensions = null,
    IReadOnlyList<string>? Details = null);

/// <summary>One page of an issue category together with the filter-matching total.</summary>
public sealed record JobResultPage(IReadOnlyList<JobFileResult> Rows, long TotalCount);

/// <summary>Writes category results in small batches so a full issue list is persisted without holding it in memory.</summary>
public sealed class JobResultWriter : IAsyncDisposable
{
    private readonly IPersistentJobStore? _store;
    private readonly Guid _jobId;
    private readonly List<JobFileResult> _pending;

    /// <summary>Prepares an empty writer for the given job.</summary>
    public JobResultWriter(IPersistentJobStore? store, Guid jobId)
    {
        _store = store;
        _jobId = jobId;
        _pending = new List<JobFileResult>();
    }

    /// <summary>Adds a category result and writes the batch when it reaches 500 entries.</summary>
    public async ValueTask AddAsync(
        FileIntegrityRecord? file,
        Guid fileId,
        JobResultCategory category,
        string message)
    {
        // Without a store every result is dropped, so DisposeAsync also writes nothing.
        if (_store is null) return;
        _pending.Add(new JobFileResult(
            category,
            fileId.ToString("D"),
            file?.ArchiveId,
            fileId,
            file?.RelativePath,
            message,
            null));
        // With a 500-entry threshold, 1,203 results become saves of 500, 500 and then 203 at
        // dispose, so disposing is required to persist the tail.
        if (_pending.Count >= 500)
            await FlushAsync().ConfigureAwait(false);
    }

    /// <summary>Writes any remaining category results.</summary>
    public ValueTask DisposeAsync()
        => FlushAsync();

    private async ValueTask FlushAsync()
    {
        if (_store is null || _pending.Count == 0) return;
        JobFileResult[] batch = _pending.ToArray();
        _pending.Clear();
        // The batch is copied out before saving so later AddAsync calls can refill _pending while
        // this save runs; the save is not cancellable once started.
        await Task.Run(() => _store.SaveJobResultsAsync(_jobId, batch, CancellationToken.None))
            .ConfigureAwait(false);
    }
}
