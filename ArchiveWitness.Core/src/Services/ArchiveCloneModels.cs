/*
 * Immutable records that carry the results of an archive clone: run totals, per-file outcomes,
 * discovery messages and a checkpoint of source and target hash reads for a job item.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// The last four counts default to zero, so callers that pass only the first seven still compile.
/// </summary>
public sealed record ArchiveCloneSummary(
    long VerifiedFiles,
    long FailedFiles,
    long SourceMismatches,
    long SkippedFiles,
    long DiscoveryWarnings,
    long TotalFiles,
    long TotalBytes,
    long RemovedFiles = 0,
    long ReplacedFiles = 0,
    long EvidenceUpdates = 0,
    long RenamedFiles = 0);

public sealed record CloneDiscoveryResult(
    CloneResultCategory Category,
    string RelativePath,
    string Message);

public sealed record ArchiveCloneItemResult(
    Guid TargetFileId,
    bool CopyVerified,
    bool SourceMismatch,
    string Message);

/// <summary>
/// Every member after ObservedAtUtc is optional and defaults to null or false.
/// </summary>
public sealed record ArchiveCloneCheckpoint(
    PersistentJobItemRecord Item,
    FileIntegrityRecord SourceFile,
    FileIntegrityRecord TargetFile,
    HashResult SourceRead,
    HashResult TargetRead,
    IReadOnlyList<FileDigestReference> InheritedReferences,
    DateTimeOffset ObservedAtUtc,
    string? SourceRoot = null,
    string? TargetRoot = null,
    string? TargetRelativePath = null,
    ArchiveSyncFileChange? SyncChange = null,
    bool DestinationMayBeDamaged = false,
    HashResult? ConfirmingSourceRead = null);
