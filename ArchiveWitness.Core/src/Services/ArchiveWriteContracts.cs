/*
 * Declares the shapes archive write operations pass around: an immutable snapshot of a reviewed
 * file taken from a catalog integrity record, an audit entry, a result and a restore hashing
 * policy. A result reports whether the file system changed separately from whether the catalog was
 * updated. IArchiveFileOperations is the interface through which moves, deletes, copies and
 * replacements are requested. Four of its methods have default bodies that throw
 * NotSupportedException, so an implementation compiles with only metadata, move, delete and
 * recycle-bin support.
 */
namespace ArchiveWitness.Core.Services;

using System;
using System.Threading.Tasks;

public sealed record ReviewedArchiveFile(
    Guid FileId,
    Guid ArchiveId,
    string RelativePath,
    long Size,
    DateTimeOffset LastWriteTimeUtc,
    Domain.LocationRole LocationRole,
    Domain.PresenceState PresenceState)
{
    /// <summary>
    /// Copies each field one-to-one from the record; a null record throws ArgumentNullException
    /// before any field is read.
    /// </summary>
    public static ReviewedArchiveFile FromRecord(Domain.FileIntegrityRecord file)
    {
        ArgumentNullException.ThrowIfNull(file);
        return new(
            file.Id,
            file.ArchiveId,
            file.RelativePath,
            file.Size,
            file.LastWriteTimeUtc,
            file.LocationRole,
            file.PresenceState);
    }
}

public sealed record ArchiveWriteAuditEntry(
    Guid OperationId,
    string EventType,
    Guid ArchiveId,
    Guid? FileId,
    DateTimeOffset OccurredAtUtc,
    object? Payload);

/// <summary>
/// FileSystemChanged and CatalogUpdated are independent, so a result can report FileSystemChanged
/// true with CatalogUpdated false; both paths default to null when not supplied.
/// </summary>
public sealed record ArchiveWriteResult(
    Guid OperationId,
    bool Succeeded,
    bool FileSystemChanged,
    bool CatalogUpdated,
    OperationNotice Notice,
    string? SourcePath = null,
    string? DestinationPath = null);

public interface IArchiveFileOperations
{
    bool SupportsRecycleBin { get; }

    FileMetadataSnapshot GetMetadata(string fullPath);

    Task MoveAsync(
        string sourceFullPath,
        string destinationFullPath,
        System.Threading.CancellationToken cancellationToken);

    Task DeleteAsync(
        string fullPath,
        ArchiveDeleteMode mode,
        System.Threading.CancellationToken cancellationToken);

    /// <summary>
    /// This default body throws NotSupportedException, as do the three methods below, so callers
    /// must expect that exception unless the implementation overrides them.
    /// </summary>
    Task CopyFileAsync(
        string sourceFullPath,
        string destinationFullPath,
        System.Threading.CancellationToken cancellationToken)
    => throw new NotSupportedException(LegacyOperationText.Template(
        OperationReason.ArchiveWrite_ArchiveWriteContracts_CopyFileAsync_StreamingStagedCopySupport_Text, false));

    Task ReplaceStagedFileAsync(
        string stagedFullPath,
        string targetFullPath,
        string backupFullPath,
        System.Threading.CancellationToken cancellationToken)
    => throw new NotSupportedException(LegacyOperationText.Template(
        OperationReason.ArchiveWrite_ArchiveWriteContracts_ReplaceStagedFileAsync_TransactionalStagedReplacementIs_Text, false));

    Task DeleteEmptyDirectoryAsync(
        string fullPath,
        System.Threading.CancellationToken cancellationToken)
    => throw new NotSupportedException(LegacyOperationText.Template(
        OperationReason.ArchiveWrite_ArchiveWriteContracts_DeleteEmptyDirectoryAsync_EmptyDirectoryRemovalIs_Text, false));

    Task WriteAllBytesAtomicallyAsync(
        string fullPath,
        ReadOnlyMemory<byte> content,
        System.Threading.CancellationToken cancellationToken)
    => throw new NotSupportedException(LegacyOperationText.Template(
        OperationReason.ArchiveWrite_ArchiveWriteContracts_WriteAllBytesAtomicallyAsync_AtomicFileWritingIs_Text, false));
}

public sealed record FileMetadataSnapshot(
    long Size,
    DateTimeOffset LastWriteTimeUtc);

public sealed record ArchiveRestorePolicy(
    HashingOptions SourceHashing,
    HashingOptions TargetHashing,
    Guid? JobId = null)
{
    /// <summary>
    /// Uses HashingOptions.Default for both source and target with no job id; as a static get-only
    /// property it is created once and shared by every caller.
    /// </summary>
    public static ArchiveRestorePolicy Default { get; } = new(HashingOptions.Default, HashingOptions.Default);
}
