/*
 * Describes the saved form of one job item and the contract for a durable job store. The store
 * saves jobs, items, resource claims and results, and reads them back for startup, history and
 * paging. The result, maintenance and claim members have default bodies that do nothing or return
 * empty values, so a store without those features still satisfies the interface. The batch-save
 * and item-paging defaults are built only on SaveJobItemAsync and GetJobItemsAsync.
 */
using System.Text.Json;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// ItemKey is the value that the paging default filters and sorts on, using ordinal string
/// comparison.
/// </summary>
public sealed record PersistentJobItemRecord(
    Guid JobId,
    string ItemKey,
    Guid? ArchiveId,
    Guid? FileId,
    string? RelativePath,
    PersistentJobItemState State,
    int Attempts,
    long ExpectedSize,
    DateTimeOffset? ExpectedLastWriteTimeUtc,
    long CompletedBytes,
    string? ResultJson,
    string? ErrorKind,
    string? ErrorMessage,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? CompletedAtUtc);

public interface IPersistentJobStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SaveJobAsync(PersistentJobRecord job, CancellationToken cancellationToken);
    Task SaveJobWithClaimsAsync(PersistentJobRecord job, IReadOnlyList<ResourceClaimDefinition> claims, CancellationToken cancellationToken);
    Task<IReadOnlyList<PersistentJobRecord>> GetStartupJobsAsync(int recentJobLimit, CancellationToken cancellationToken);
    Task<PersistentJobPage> GetJobHistoryPageAsync(int offset, int limit, CancellationToken cancellationToken);
    Task<PersistentJobRecord?> GetJobAsync(Guid jobId, CancellationToken cancellationToken);
    Task<IReadOnlyList<PersistentResourceClaimRecord>> GetResourceClaimsAsync(Guid? jobId, CancellationToken cancellationToken);
    Task<int> NormalizeInterruptedJobsAsync(DateTimeOffset interruptedAtUtc, CancellationToken cancellationToken = default);
    Task SaveJobItemAsync(PersistentJobItemRecord item, CancellationToken cancellationToken);
    /// <summary>
    /// By default results are dropped, and the count, page and choice reads below return empty
    /// values to match.
    /// </summary>
    virtual Task SaveJobResultsAsync(Guid jobId, IReadOnlyList<JobFileResult> results, CancellationToken cancellationToken) => Task.CompletedTask;
    virtual Task<IReadOnlyDictionary<JobResultCategory, long>> GetJobResultCountsAsync(
        Guid jobId,
        CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyDictionary<JobResultCategory, long>>(new Dictionary<JobResultCategory, long>());
    virtual Task<JobResultPage> GetJobResultPageAsync(
        Guid jobId,
        JobResultQuery query,
        CancellationToken cancellationToken) =>
        Task.FromResult(new JobResultPage(Array.Empty<JobFileResult>(), 0));
    virtual Task<IReadOnlyList<string>> GetJobResultChoicesAsync(
        Guid jobId,
        JobResultQuery query,
        JobResultFacet facet,
        CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    Task<IReadOnlyList<PersistentJobItemRecord>> GetJobItemsAsync(Guid jobId, CancellationToken cancellationToken);
    Task DeleteJobAsync(Guid jobId, CancellationToken cancellationToken);
    virtual Task RunIdleMaintenanceAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    virtual Task<int> CleanupTerminalArtifactsBatchAsync(int batchSize, CancellationToken cancellationToken) =>
        Task.FromResult(0);
    virtual Task AddResourceClaimsAsync(Guid jobId, IReadOnlyList<ResourceClaimDefinition> claims, CancellationToken cancellationToken) => Task.CompletedTask;

    virtual Task SetResumePromptSuppressedAsync(Guid jobId, bool suppressed, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Saves items one at a time in list order, awaiting each save before starting the next. A null
    /// list throws ArgumentNullException, and an empty list does nothing. If one save throws, the
    /// loop stops and later items are not attempted.
    /// </summary>
    virtual async Task SaveJobItemsAsync(IReadOnlyList<PersistentJobItemRecord> items, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(items);
        foreach (PersistentJobItemRecord item in items)
        {
            await SaveJobItemAsync(item, cancellationToken);
        }
    }

    /// <summary>
    /// Keyset paging over all of a job's items, loaded at once. Keys sorting ordinally after
    /// afterItemKey are kept, ordered and cut to limit. For keys "a", "b" and "c", afterItemKey "a"
    /// with limit 1 returns "b". Pass the last key of a page to get the next one, or null to start
    /// at the beginning. A limit of zero or less returns nothing.
    /// </summary>
    virtual async Task<IReadOnlyList<PersistentJobItemRecord>> GetJobItemsPageAsync(
        Guid jobId,
        string? afterItemKey,
        int limit,
        CancellationToken cancellationToken)
        => (await GetJobItemsAsync(jobId, cancellationToken))
            .Where(item => afterItemKey is null || string.CompareOrdinal(item.ItemKey, afterItemKey) > 0)
            .OrderBy(item => item.ItemKey, StringComparer.Ordinal)
            .Take(limit)
            .ToArray();

    /// <summary>
    /// Items without a FileId are skipped. Repeated ids appear once, at their first position in
    /// GetJobItemsAsync order.
    /// </summary>
    virtual async Task<IReadOnlyList<Guid>> GetJobItemFileIdsAsync(Guid jobId, CancellationToken cancellationToken)
        => (await GetJobItemsAsync(jobId, cancellationToken))
            .Where(item => item.FileId.HasValue)
            .Select(item => item.FileId!.Value)
            .Distinct()
            .ToArray();
}

public sealed record DurableFileSelectionSnapshot(
    FileSearchQuery Query,
    ResourceEffect Effects,
    bool IncludeDuplicateGroups,
    bool IncludePaths,
    string ItemKeyPrefix = "");
