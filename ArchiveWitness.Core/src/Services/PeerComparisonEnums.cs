/*
 * Enums for comparing two peer sources: which side, each item's status, how sources relate, and a
 * bit-flag filter over statuses.
 */
namespace ArchiveWitness.Core.Services;

public enum PeerComparisonSideKind
{
    Left,
    Right,
}

public enum PeerComparisonStatus
{
    MissingOnLeft,
    MissingOnRight,
    Matching,
    Differing,
    NeedsVerification,
    MappingConflict,
}

public enum PeerSourceRelationship
{
    MappedPeer,
    AuthorizedDuplicate,
    HistoricalAuthorizedDuplicate,
}

[Flags]
public enum PeerComparisonStatusFilter
{
    None = 0,
    MissingOnLeft = 1 << 0,
    MissingOnRight = 1 << 1,
    Matching = 1 << 2,
    Differing = 1 << 3,
    NeedsVerification = 1 << 4,
    MappingConflict = 1 << 5,
    All = MissingOnLeft | MissingOnRight | Matching | Differing | NeedsVerification | MappingConflict,
}
