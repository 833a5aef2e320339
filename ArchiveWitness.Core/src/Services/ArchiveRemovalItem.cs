/*
 * Immutable outcome for one removed entry; Removed defaults to false, so it must be set
 * explicitly.
 */
namespace ArchiveWitness.Core.Services;

public sealed record ArchiveRemovalItem(
    bool IsDirectory,
    bool Removed = false,
    string? Message = null,
    ArchiveSyncFileChange? SyncChange = null);
