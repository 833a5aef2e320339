using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Settings for one clone between two catalogs. CopyScope limits which files are copied, and
/// RetryOfJobId is set only when this clone retries an earlier job.
/// </summary>
public sealed record ArchiveCloneDefinition(
    ArchiveCatalog Source,
    ArchiveCatalog Target,
    HashingOptions Hashing,
    FileScopePolicy CopyScope,
    bool CreatePeerLink,
    DateTimeOffset ConfirmedAtUtc,
    // Folders where the target does not have to match the source at all.
    FileScopePolicy? TargetFileScope = null,
    Guid? RetryOfJobId = null);

/// <summary>
/// One file's plan within a clone or sync. PreparedCopy, ObservedAtUtc and Result are optional, so
/// a plan can exist before any copy has run or been recorded.
/// </summary>
public sealed record ArchiveCloneItemPlan(
    Guid SourceFileId,
    Guid TargetFileId,
    Guid OperationId,
    IReadOnlyList<FileDigestReference> References,
    ArchiveCopyResult? PreparedCopy = null,
    DateTimeOffset? ObservedAtUtc = null,
    ArchiveCloneItemResult? Result = null,
    Guid? SourceArchiveId = null,
    string? TargetRelativePath = null,
    // Requires the target to already carry SHA-256 that matches the accepted source identity.
    bool RequireAcceptedSourceMatch = false,
    ArchiveSyncFileChange? SyncChange = null,
    // When set, SourceFileId identifies the retiring row in this proven atomic source-to-target move.
    ArchiveSyncRenameProgress? RenameProgress = null);
