/*
 * Declares an archive write contract in which SupportsRecycleBin and the return, move and delete
 * operations have no body, so every implementation must supply them. The other eight operations
 * carry default bodies that throw NotSupportedException with text built from an OperationReason.
 * An implementation that does not override one of these still compiles and fails only when that
 * operation is called. Every operation accepts a CancellationToken.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IControlledArchiveWriteService
{
    bool SupportsRecycleBin { get; }

    Task<ArchiveWriteResult> ReturnToExpectedLocationAsync(
        ArchiveCatalog archive,
        FileIntegrityRecord expectedFile,
        FileIntegrityRecord observedCandidate,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Only one catalog is passed, so the file and its destination path belong to the same archive.
    /// </summary>
    Task<ArchiveWriteResult> MoveWithinArchiveAsync(
        ArchiveCatalog archive,
        FileIntegrityRecord file,
        string destinationRelativePath,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken);

    Task<ArchiveWriteResult> DeleteAsync(
        ArchiveCatalog archive,
        FileIntegrityRecord file,
        ArchiveDeleteMode mode,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// An isDirectory flag lets one call cover files and folders. The default body throws before
    /// looking at any argument, so null or cancelled input still yields NotSupportedException.
    /// </summary>
    public Task RemoveReviewedPathAsync(
        ArchiveCatalog archive,
        string relativePath,
        bool isDirectory,
        FileMetadataSnapshot reviewed,
        ArchiveDeleteMode mode,
        Guid operationId,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_RemoveReviewedPathAsync_ReviewedFolderRemovalIs_Text, false));

    /// <summary>
    /// Every parameter after cancellationToken is optional, so a caller may pass only the first
    /// eight. The default body throws regardless of which optional values are supplied.
    /// </summary>
    public Task<ArchiveCopyResult> CopyVerifiedFileAsync(
        ArchiveCatalog sourceArchive,
        ArchiveCatalog targetArchive,
        string relativePath,
        Guid operationId,
        HashingOptions hashing,
        DateTimeOffset confirmedAtUtc,
        IProgress<HashProgress>? progress,
        CancellationToken cancellationToken,
        Func<ArchiveCopyResult, CancellationToken, Task>? beforeInstall = null,
        string? targetRelativePath = null,
        IReadOnlyList<FileDigestValue>? requiredSourceDigests = null,
        ReviewedArchiveFile? replacement = null,
        bool overwriteWithoutRecovery = false,
        IReadOnlyList<FileDigestValue>? observedSourceDigests = null)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_CopyVerifiedFileAsync_VerifiedCopyingIsUnavailable_Text, false));

    /// <summary>
    /// The prepared argument has the same type that CopyVerifiedFileAsync returns.
    /// </summary>
    public Task<ArchiveCopyResult> RecoverVerifiedCopyAsync(
        ArchiveCatalog targetArchive,
        string relativePath,
        ArchiveCopyResult prepared,
        HashingOptions hashing,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_RecoverVerifiedCopyAsync_VerifiedCopyRecoveryIs_Text, false));

    /// <summary>
    /// Takes the same relative path and operation id pair that CopyVerifiedFileAsync receives.
    /// </summary>
    public Task DiscardCopyStageAsync(
        ArchiveCatalog targetArchive,
        string relativePath,
        Guid operationId,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_DiscardCopyStageAsync_CopyStageCleanupIs_Text, false));

    /// <summary>
    /// Returns a HashResult rather than a write result and requires the expected digests. The
    /// default body throws whatever the recover flag holds.
    /// </summary>
    public Task<HashResult> RenameReviewedFileAsync(
        ArchiveCatalog sourceArchive,
        ReviewedArchiveFile source,
        ArchiveCatalog targetArchive,
        ReviewedArchiveFile target,
        string destinationRelativePath,
        IReadOnlyList<FileDigestValue> expectedDigests,
        HashingOptions hashing,
        Guid operationId,
        DateTimeOffset confirmedAtUtc,
        bool recover,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_RenameReviewedFileAsync_ReviewedSyncRenamingIs_Text, false));

    public Task DiscardCopyRollbackAsync(
        ArchiveCatalog targetArchive,
        string relativePath,
        ArchiveCopyResult prepared,
        ReviewedArchiveFile original,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_DiscardCopyRollbackAsync_CopyRollbackCleanupIs_Text, false));

    /// <summary>
    /// Interface members are public by default, so this member is public even without a modifier.
    /// Like the bodied members above, it has a throwing default and need not be implemented.
    /// </summary>
    Task<ArchiveWriteResult> WriteManagedFileAsync(
        ArchiveCatalog archive,
        string destinationRelativePath,
        ReadOnlyMemory<byte> content,
        FileMetadataSnapshot? reviewedExistingMetadata,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_WriteManagedFileAsync_ManagedFileWritingIs_Text, false));

    /// <summary>
    /// Reports progress as ArchiveRestoreProgress rather than HashProgress, and throws
    /// NotSupportedException unless overridden.
    /// </summary>
    Task<ArchiveRestoreResult> RestoreFromPeerAsync(
        ArchiveCatalog targetArchive,
        FileIntegrityRecord targetFile,
        ArchiveCatalog sourceArchive,
        FileIntegrityRecord sourceFile,
        ArchiveRestorePolicy policy,
        bool validateMedia,
        DateTimeOffset confirmedAtUtc,
        IProgress<ArchiveRestoreProgress>? progress,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_ArchiveWriteContracts_RestoreFromPeerAsync_TransactionalPeerRestorationIs_Text, false));
}
