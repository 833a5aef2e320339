/*
 * Declares what a file search store must offer: one page of results, a tally over a whole query's
 * matches, and a file's place in those results, with defaults for the last two.
 */
namespace ArchiveWitness.Core.Services;

public sealed record FileSelectionSummary(
    long TotalCount,
    long TotalBytes,
    int PresentCount,
    int MissingCount,
    int ReferencedCount,
    int ExpectedWithoutReferenceCount,
    int UnexpectedCount,
    int UnhashedUnexpectedCount,
    int AcceptableObservedCount,
    int ObservedChecksumAcceptanceCount,
    int DuplicateGroupCount,
    int ApprovableCount,
    int MediaEligibleCount,
    int HashCount,
    int CreateCount,
    int VerifyCount,
    IReadOnlyList<Guid> ArchiveIds);

public interface IPagedFileSearchStore
{
    Task<FileSearchPage> SearchFilePageAsync(FileSearchQuery query, CancellationToken cancellationToken);
    Task<FileSelectionSummary> SummarizeFileSelectionAsync(FileSearchQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// By default the task completes at once with null, so the file's index is treated as unknown.
    /// </summary>
    Task<long?> GetFileResultIndexAsync(Guid fileId, FileSearchQuery query, CancellationToken cancellationToken)
        => Task.FromResult<long?>(null);

    /// <summary>
    /// By default knownTotalCount is ignored and the two-argument overload runs.
    /// </summary>
    Task<FileSearchPage> SearchFilePageAsync(
        FileSearchQuery query,
        long? knownTotalCount,
        CancellationToken cancellationToken)
        => SearchFilePageAsync(query, cancellationToken);
}
