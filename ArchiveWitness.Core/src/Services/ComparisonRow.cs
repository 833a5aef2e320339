/*
 * Immutable records model one mapped file compared across left and right sides, with candidate
 * files from other archives that could restore a side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveWitness.Core.Services;

public sealed record PeerComparisonSide(
    PeerComparisonSideKind Side,
    string ExpectedRelativePath,
    PeerCatalogFileSnapshot? File)
{
    /// <summary>
    /// Falls back to the expected path when there is no snapshot, so a missing file still shows
    /// where it belongs.
    /// </summary>
    public string DisplayRelativePath => File?.RelativePath ?? ExpectedRelativePath;
    /// <summary>
    /// A side with no snapshot counts as absent, just like one whose snapshot is not present.
    /// </summary>
    public bool IsPresent => File?.IsPresent == true;
}

public sealed record PeerSourceCandidate(
    PeerComparisonSideKind TargetSide,
    Guid TargetFileId,
    Guid SourceFileId,
    Guid SourceArchiveId,
    string SourceArchiveName,
    string SourceRelativePath,
    PeerSourceRelationship Relationship,
    FileDigestAlgorithm Algorithm,
    string TargetReferenceDigest,
    string SourceCurrentDigest,
    DateTimeOffset? SourceLastVerifiedAtUtc,
    bool IsRestoreEligible,
    bool RequiresFreshVerification,
    string EvidenceLabel);

public sealed record ComparisonRow(
    Guid MappingId,
    int MappingOrdinal,
    string RelativeKey,
    PeerComparisonSide Left,
    PeerComparisonSide Right,
    PeerComparisonStatus Status,
    IReadOnlyList<PeerSourceCandidate> SourceCandidates,
    string EvidenceSummary,
    ArchiveSyncRename? Rename = null,
    string? SyncReviewReason = null,
    ManifestComparisonEvidence? Manifest = null)
{
    /// <summary>
    /// False when the candidate list is empty.
    /// </summary>
    public bool HasEligibleRestoreSource => SourceCandidates.Any(candidate => candidate.IsRestoreEligible);
}
