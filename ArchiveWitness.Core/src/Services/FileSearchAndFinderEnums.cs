/*
 * Defines the filters, sort columns and file-finder enumerations used when searching files. These
 * cover integrity, action and acceptance filters, how a file was resolved or found, and how strong
 * the supporting evidence is.
 */
namespace ArchiveWitness.Core.Services;

public enum FileIntegrityFilter
{
    NotEstablished,
    CheckNeeded,
    Match,
    Mismatch,
    Unreadable,
    Missing
}

public enum FileResolutionMethod
{
    ExactPath,
    OrderedPrefixMapping,
    ChecksumFinder,
    SimilarNamesFinder,
    Browse
}

public enum FileFinderDiscoveryMethod
{
    Checksum,
    SimilarName,
    Browse
}

/// <summary>
/// Ordered from freshly calculated evidence to historical or stale references.
/// </summary>
public enum FileFinderEvidenceStrength
{
    CurrentCalculated,
    ActiveAcceptedReference,
    HistoricalOrStale
}

public enum FileActionFilter
{
    AcceptCurrentVersion,
    ChecksumMismatch,
    RecoverOrRetry,
    Missing,
    ReviewMoveOrRename,
    CheckUnexpectedFile,
    AcceptLocation,
    SaveChecksum,
    CheckIntegrity,
    ReviewDuplicate,
    MediaProblem,
    Blank,
    AddMissingChecksums
}

public enum FileSortColumn
{
    Path,
    Archive,
    Folder,
    FileName,
    Protection,
    Size,
    Integrity,
    Action,
    Checksum,
    Media,
    Duplicate,
    /// <summary>
    /// Adds one sort column per digest algorithm, Blake3 first here though last in
    /// FileDigestAlgorithm.
    /// </summary>
    Blake3,
    Sha256,
    Sha512,
    Sha1,
    Md5
}

public enum FileAcceptanceFilter
{
    None,
    Locations,
    LocationsAndChecksums,
    CurrentVersions,
    Removals
}
