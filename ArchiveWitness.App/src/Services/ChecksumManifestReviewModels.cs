/*
 * Data shapes for reviewing a checksum manifest against an archive. A request carries the
 * per-entry review items and an optional async resolver that builds an item from a manifest entry
 * and a finder candidate. A result records coverage and evidence modes alongside the chosen
 * decisions.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Services;

public sealed record ChecksumManifestReviewItem(
    ChecksumManifestEntry Entry,
    Guid? FileId,
    string RelativePath,
    string Status,
    string Explanation,
    bool IsPresent,
    bool IsExpected,
    bool IsProtected,
    bool IsManagedManifest,
    bool HasCurrentAlgorithmObservation,
    bool CanCompare,
    string ManifestRelativePath = null,
    string ResolutionMethod = null)
{
    /// <summary>
    /// Takes the first non-null of the manifest path, the entry's own source path, then
    /// RelativePath; with both ManifestRelativePath and Entry null, it yields RelativePath.
    /// </summary>
    public string SourceRelativePath => ManifestRelativePath ?? Entry?.SourceRelativePath ?? RelativePath;
}

public sealed record ChecksumManifestReviewRequest(
    string ArchiveName,
    string SourceName,
    IReadOnlyList<ChecksumManifestReviewItem> Items,
    Guid? ArchiveId = null,
    string ArchiveRootPath = null,
    Func<ChecksumManifestEntry, FileFinderCandidate, Task<ChecksumManifestReviewItem>> ResolveTargetAsync = null);

public enum ChecksumManifestRowAction
{
    DoNothing,
    AcceptManifestValue,
    Compare,
    UseAsCurrentRead,
    MarkUnexpected,
    Defaults
}

/// <summary>
/// Pairs a reviewed item with the row action chosen for it.
/// </summary>
public sealed record ChecksumManifestReviewDecision(
    ChecksumManifestReviewItem Item,
    ChecksumManifestRowAction Action);

public enum ChecksumManifestCoverageMode
{
    AllManifestEntries,
    OnlyFilesInBoth,
    CompleteArchive
}

public enum ChecksumManifestEvidenceMode
{
    CompareWithArchive,
    ExternalCurrentRead
}

public sealed record ChecksumManifestReviewResult(
    ChecksumManifestCoverageMode CoverageMode,
    ChecksumManifestEvidenceMode EvidenceMode,
    IReadOnlyList<ChecksumManifestReviewDecision> Decisions);
