using System.Collections.Generic;

namespace ArchiveWitness.Core.Services;

/// <summary>One comparison folder row with its file counts.</summary>
public sealed record ComparisonFolder(
    string RelativePath,
    long FileCount,
    bool HasChildren = false,
    bool NeedsReview = false,
    bool IsRecommended = true,
    ComparisonAction? CommonAction = null,
    bool RootFilesOnly = false,
    long MappedCount = 0,
    bool OtherSideOnly = false);

/// <summary>Complete comparison-list query state: search text, column filters, sort order and folder scope.</summary>
public sealed record ComparisonQuery(
    string Search = "",
    IReadOnlyDictionary<ComparisonColumn, ComparisonColumnFilter>? Filters = null,
    ComparisonColumn Sort = ComparisonColumn.LeftPath,
    bool Descending = false,
    IReadOnlyList<ComparisonFolderScope>? Folders = null,
    bool FrozenSelection = false,
    IReadOnlyDictionary<string, string>? SortLabels = null,
    string? SortCulture = null);

/// <summary>One row in a windowed comparison-list page.</summary>
public sealed record ComparisonPageRow(long Id, ComparisonRow Comparison, ComparisonAction Action, bool IsRetainedSelection = false);

/// <summary>One windowed page of comparison-list rows.</summary>
public sealed record ComparisonPage(IReadOnlyList<ComparisonPageRow> Rows, long MatchingCount, long TotalCount);

/// <summary>Result of one large-selection update.</summary>
public sealed record ComparisonBulkResult(long Updated, long Unchanged, IReadOnlyDictionary<string, long>? UnavailableReasons = null);
