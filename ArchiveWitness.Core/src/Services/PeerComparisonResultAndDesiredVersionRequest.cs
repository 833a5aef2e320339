/*
 * Immutable data records: the result of comparing two peer archive catalogs, and a confirmed
 * request that names a source file and a target file across those archives.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// The counts are stored as separate values next to Rows, and nothing in this record derives them
/// from Rows or checks them against it.
/// </summary>
public sealed record PeerComparisonResult(
    PeerArchiveLink Link,
    ArchiveCatalog LeftArchive,
    ArchiveCatalog RightArchive,
    IReadOnlyList<PeerSubtreeMapping> Mappings,
    IReadOnlyList<ComparisonRow> Rows,
    int MissingOnLeftCount,
    int MissingOnRightCount,
    int MatchingCount,
    int DifferingCount,
    int NeedsVerificationCount,
    int MappingConflictCount,
    int RestorableCount);

/// <summary>
/// JobId is null when omitted, and the Reviewed fields hold whatever digests and link timestamp the
/// caller passes in.
/// </summary>
public sealed record PeerDesiredVersionRequest(
    Guid DecisionId,
    Guid LinkId,
    DateTimeOffset ReviewedLinkUpdatedAtUtc,
    Guid MappingId,
    PeerComparisonSideKind SourceSide,
    Guid SourceArchiveId,
    Guid SourceFileId,
    string SourceRelativePath,
    Guid TargetArchiveId,
    Guid TargetFileId,
    string TargetRelativePath,
    IReadOnlyList<FileDigestValue> ReviewedSourceReferences,
    IReadOnlyList<FileDigestValue> ReviewedTargetReferences,
    DateTimeOffset ConfirmedAtUtc,
    Guid? JobId = null);
