namespace ArchiveWitness.Core.Services;

/// <summary>
/// Ordinal fixes the order in which mappings are tried, independently of the Id.
/// </summary>
public sealed record OrderedPathMapping(
    Guid Id,
    int Ordinal,
    string SourcePrefix,
    string TargetPrefix);

/// <summary>
/// The match keeps the winning mapping's ordinal so callers can tell which of several overlapping
/// prefixes applied.
/// </summary>
public sealed record OrderedPathMappingMatch(
    Guid MappingId,
    int MappingOrdinal,
    string RelativeKey,
    string MappedPath);

/// <summary>
/// Carries both the winning projection and the ambiguity fact that LINQ cannot
/// express safely once an empty-match state has already been collapsed.
/// </summary>
public sealed record OrderedPathMappingResolution(
    OrderedPathMappingMatch? Match,
    bool IsAmbiguous,
    IReadOnlyList<string>? AmbiguousCounterpartPaths = null);
