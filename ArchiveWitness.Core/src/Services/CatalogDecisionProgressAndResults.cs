/*
 * Immutable records carry progress counts and final tallies for metadata refresh commits, bulk
 * catalog decisions and duplicate-group acceptance.
 */
namespace ArchiveWitness.Core.Services;

public sealed record MetadataRefreshCommitProgress(long CompletedChanges, long TotalChanges);

public sealed record BulkCatalogDecisionProgress(long CompletedItems, long TotalItems, string Phase);

public sealed record BulkCatalogDecisionResult(long RequestedItems, long AppliedItems)
{
    /// <summary>
    /// Derived on each read: 10 requested and 7 applied give 3 skipped.
    /// </summary>
    public long SkippedItems => RequestedItems - AppliedItems;
}

public sealed record DuplicateGroupAcceptanceResult(
    int AcceptedMembers,
    int NewExpectedLocations,
    int NewSavedChecksumSets);
