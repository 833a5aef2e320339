using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>Filter, sort and paging query for one search page.</summary>
public sealed record FileSearchQuery(
    string Text,
    Guid? ArchiveId,
    ChecksumState? ChecksumState,
    MediaState? MediaState,
    DuplicateState? DuplicateState,
    int Limit = 500,
    long Offset = 0,
    PresenceState? PresenceState = null,
    RelocationReviewState? RelocationReviewState = null,
    bool IncludeAcceptedMissing = false,
    LocationRole? LocationRole = null,
    FileScopeTreatment? ScopeTreatment = null,
    bool IncludeExcluded = false,
    FileSortColumn SortColumn = FileSortColumn.Path,
    bool SortDescending = false,
    FileActionFilter? ActionFilter = null,
    bool HidePendingRelocationSources = false,
    FileIntegrityFilter? IntegrityFilter = null,
    bool ContentActionCandidatesOnly = false,
    FileColumnFilterCriteria? ColumnFilters = null,
    DigestPolicySearchContext? DigestPolicyContext = null,
    bool InitialReferenceCandidatesOnly = false,
    FileAcceptanceFilter AcceptanceFilter = FileAcceptanceFilter.None);

/// <summary>Bounded search result page.</summary>
public sealed record FileSearchPage(IReadOnlyList<FileIntegrityRecord> Records, long TotalCount);
