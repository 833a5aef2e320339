using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Outcome of one verified copy. CopyVerified reports whether the copy was confirmed; the hash
/// reads stay null when a read did not happen, and the optional fields keep defaults for plain
/// copies.
/// </summary>
public sealed record ArchiveCopyResult(
    Guid OperationId,
    bool CopyVerified,
    HashResult? SourceRead,
    HashResult? TargetRead,
    string Message,
    string? BackupRelativePath = null,
    bool RollbackCleanupRequired = false,
    // The true case is a lower-confidence compatibility path when recovery cannot be recorded.
    bool OverwriteWithoutRecovery = false,
    // Set only when immediate target verification was requested and the preserved source is re-read rather than reused.
    HashResult? ConfirmingSourceRead = null);
