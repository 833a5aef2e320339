/*
 * Carries out archive file changes directly on the local file system through System.IO: reading
 * size and write time, moving, copying, replacing, deleting and writing files. The class holds no
 * state, so calls may come in any order. Most methods work synchronously and hand back an already
 * completed task; only the copy and the atomic write await real asynchronous I/O. Methods that
 * create a path first refuse an existing destination where they check for one, then create any
 * missing parent folders, and only then touch the file.
 */
using System.Globalization;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

/// <summary>Production file mutation adapter for archive roots.</summary>
public sealed class SystemArchiveFileOperations : IArchiveFileOperations
{
    /// <inheritdoc />
    public bool SupportsRecycleBin => OperatingSystem.IsWindows();

    /// <inheritdoc />
    public FileMetadataSnapshot GetMetadata(string fullPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);
        var info = new FileInfo(fullPath);
        // Forces the attributes to be read now, so Exists, Length and the write time below all
        // come from one fresh read of the file.
        info.Refresh();
        if (!info.Exists)
        {
            throw new FileNotFoundException(LegacyOperationText.Template(OperationReason.ArchiveWrite_FileOrFolderNoLongerExists), fullPath);
        }

        // SpecifyKind marks the time as UTC, so the resulting DateTimeOffset always carries a zero
        // offset.
        return new FileMetadataSnapshot(
            info.Length,
            new DateTimeOffset(DateTime.SpecifyKind(info.LastWriteTimeUtc, DateTimeKind.Utc)));
    }

    /// <inheritdoc />
    public Task MoveAsync(
        string sourceFullPath,
        string destinationFullPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFullPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFullPath);

        // Checks for a folder as well as a file, so either one at the destination is refused with
        // the same message.
        if (File.Exists(destinationFullPath) || Directory.Exists(destinationFullPath))
        {
            throw new IOException(string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.ArchiveWrite_SystemArchiveFileOperations_MoveAsync_TheDestinationAlreadyExists_Text),
                destinationFullPath));
        }

        // GetDirectoryName gives null for a root path and empty for a bare file name; in both
        // cases no folder is created.
        var parent = Path.GetDirectoryName(destinationFullPath);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // The move runs synchronously; the token is only checked once, before any work starts.
        File.Move(sourceFullPath, destinationFullPath);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task CopyFileAsync(
        string sourceFullPath,
        string destinationFullPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFullPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFullPath);

        if (File.Exists(destinationFullPath) || Directory.Exists(destinationFullPath))
        {
            throw new IOException(string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.ArchiveWrite_SystemArchiveFileOperations_CopyFileAsync_TheStagedDestinationAlready_Text),
                destinationFullPath));
        }

        var parent = Path.GetDirectoryName(destinationFullPath);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // Tells the catch block whether this call owns the destination file and may delete it.
        var destinationCreated = false;
        try
        {
            await using (var source = new FileStream(
                sourceFullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var destination = new FileStream(
                destinationFullPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                // Set only once both streams are open. CreateNew fails if the file appeared after
                // the earlier check, so a file that someone else created is never deleted here.
                destinationCreated = true;
                // Copies in 1024 × 1024 = 1,048,576-byte chunks, the same size as both stream
                // buffers.
                await source.CopyToAsync(destination, 1024 * 1024, cancellationToken).ConfigureAwait(false);
                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // Only a file this call created is removed, so a partial copy does not block later
            // attempts. Delete errors are swallowed so they cannot mask the original exception.
            if (destinationCreated)
            {
                try
                {
                    File.Delete(destinationFullPath);
                }
                catch
                {
                }
            }

            throw;
        }

        // Runs after both streams are closed, so the last write from disposal cannot overwrite the
        // copied source timestamp.
        File.SetLastWriteTimeUtc(destinationFullPath, File.GetLastWriteTimeUtc(sourceFullPath));
    }

    /// <inheritdoc />
    public Task ReplaceStagedFileAsync(
        string stagedFullPath,
        string targetFullPath,
        string? backupFullPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(stagedFullPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFullPath);

        if (!File.Exists(stagedFullPath))
        {
            throw new FileNotFoundException(LegacyOperationText.Template(OperationReason.ArchiveWrite_SystemArchiveFileOperations_ReplaceStagedFileAsync_TheVerifiedStagedRestore_Text), stagedFullPath);
        }

        var parent = Path.GetDirectoryName(targetFullPath);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // With no file at the target, a plain move is enough and no backup is needed.
        if (!File.Exists(targetFullPath))
        {
            File.Move(stagedFullPath, targetFullPath);
            return Task.CompletedTask;
        }

        // An existing target may only be replaced when a backup path is supplied to keep the old
        // file.
        if (string.IsNullOrWhiteSpace(backupFullPath))
        {
            throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.ArchiveWrite_SystemArchiveFileOperations_ReplaceStagedFileAsync_ReplacingAnExistingRestore_Text));
        }

        // The backup slot must be free, so an earlier backup is never overwritten.
        if (File.Exists(backupFullPath) || Directory.Exists(backupFullPath))
        {
            throw new IOException(string.Format(
                CultureInfo.CurrentCulture,
                LegacyOperationText.Template(OperationReason.ArchiveWrite_SystemArchiveFileOperations_ReplaceStagedFileAsync_TheRollbackBackupPath_Text),
                backupFullPath));
        }

        try
        {
            // Puts the staged file at the target and keeps the former target at the backup path in
            // a single call.
            File.Replace(stagedFullPath, targetFullPath, backupFullPath, ignoreMetadataErrors: true);
        }
        catch (PlatformNotSupportedException)
        {
            // Fallback for platforms without File.Replace. It makes two separate moves, so between
            // them the target path is briefly empty.
            File.Move(targetFullPath, backupFullPath);
            try
            {
                File.Move(stagedFullPath, targetFullPath);
            }
            catch
            {
                // Moves the backup back only when the target is still missing, so a target that
                // did arrive is not overwritten.
                if (!File.Exists(targetFullPath) && File.Exists(backupFullPath))
                {
                    File.Move(backupFullPath, targetFullPath);
                }

                throw;
            }
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteAsync(string fullPath, ArchiveDeleteMode mode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);
        if (mode == ArchiveDeleteMode.RecycleBin)
        {
            if (!SupportsRecycleBin)
            {
                throw new PlatformNotSupportedException(LegacyOperationText.Template(OperationReason.ArchiveWrite_SystemArchiveFileOperations_DeleteAsync_TheOperatingSystemDoes_Text));
            }

            // Recycling is handed to the Windows helper, and its task is returned unchanged.
            return WindowsRecycleFile.RecycleAsync(fullPath, cancellationToken);
        }

        File.Delete(fullPath);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task DeleteEmptyDirectoryAsync(string fullPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Non-recursive, so a folder that still has entries makes this throw instead of losing
        // content.
        Directory.Delete(fullPath, recursive: false);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task WriteAllBytesAtomicallyAsync(
        string fullPath,
        ReadOnlyMemory<byte> content,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);
        var parent = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }
        // The temporary file sits in the same folder, so the final rename stays on one volume. A
        // file named report.json becomes ".report.json." plus 32 hex digits plus
        // ".archive-witness.tmp".
        var temporaryPath = Path.Combine(
            parent ?? string.Empty,
            $".{Path.GetFileName(fullPath)}.{Guid.CreateVersion7():N}.archive-witness.tmp");
        try
        {
            // ToArray copies the memory into a new array for the write.
            await File.WriteAllBytesAsync(temporaryPath, content.ToArray(), cancellationToken).ConfigureAwait(false);
            // The rename with overwrite swaps the finished file in at once, so readers see either
            // the old content or the new, never half a file.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful rename the temporary path no longer exists; after a failure
                // this removes the leftover. Delete errors are swallowed so they cannot mask the
                // original exception.
                File.Delete(temporaryPath);
            }
            catch
            {
            }
        }
    }
}
