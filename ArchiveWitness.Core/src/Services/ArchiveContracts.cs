/*
 * Declares immutable positional records that hold scan counts and comparison filter and scope
 * settings; as records they compare by value and can be copied with changes through
 * with-expressions.
 */
namespace ArchiveWitness.Core.Services;

/// <summary>
/// The fields up to DiscoveryErrors must be passed in order, while every later field defaults to
/// zero or null, so callers can set just the ones they need by name.
/// </summary>
public sealed record ArchiveScanSummary(
    long DiscoveredFiles,
    long HashedFiles,
    long AutoApprovedFiles,
    long SkippedUnchangedFiles,
    long FailedFiles,
    long MissingFiles,
    long ProbableMoves,
    long TotalBytes,
    TimeSpan Duration,
    IReadOnlyList<string> DiscoveryErrors,
    long NewFiles = 0,
    long MetadataChangedFiles = 0,
    long ReappearedFiles = 0,
    long RemovedObservations = 0,
    long UnexpectedDuplicates = 0,
    long InventoryWarnings = 0,
    long UncertainPaths = 0,
    StorageMediaKind? DetectedStorageMediaKind = null,
    string? DigestPlan = null,
    long InventoryOnlyFiles = 0,
    long ExcludedFiles = 0,
    long ManifestCandidateMismatches = 0,
    long IntegrityMismatches = 0,
    long StillMissingFiles = 0);

/// <summary>
/// With no arguments the filter has empty Text and null lists.
/// </summary>
public sealed record ComparisonColumnFilter(
    string Text = "",
    IReadOnlyList<string>? Values = null,
    IReadOnlyList<string>? Extensions = null,
    ManifestCoverage? DefaultManifestCoverage = null);

/// <summary>
/// A scope built from only Side and RelativePath leaves all three flags false.
/// </summary>
public sealed record ComparisonFolderScope(
    PeerComparisonSideKind Side,
    string RelativePath,
    bool RootFilesOnly = false,
    bool OtherSideOnly = false,
    bool Excluded = false);
