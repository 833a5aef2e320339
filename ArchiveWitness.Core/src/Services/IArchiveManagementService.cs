/*
 * Declares archive maintenance operations; each one takes the current ArchiveCatalog and a
 * caller-supplied timestamp and returns an ArchiveCatalog.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveManagementService
{
    Task<ArchiveCatalog> RenameAsync(
        ArchiveCatalog archive,
        string newName,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// The new volume identity is nullable, so a reconnect can supply only a new root path.
    /// </summary>
    Task<ArchiveCatalog> ReconnectAsync(
        ArchiveCatalog archive,
        string newRootPath,
        string? newVolumeIdentity,
        DateTimeOffset confirmedAtUtc,
        CancellationToken cancellationToken);

    Task<ArchiveCatalog> BackfillVolumeIdentityAsync(
        ArchiveCatalog archive,
        string volumeIdentity,
        DateTimeOffset observedAtUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Only this method takes a free-text reason and an optional suggested root path, and only its
    /// cancellation token defaults to none.
    /// </summary>
    Task<ArchiveCatalog> SetRootStateAsync(
        ArchiveCatalog archive,
        ArchiveRootState state,
        string? suggestedRootPath,
        DateTimeOffset changedAtUtc,
        string reason,
        CancellationToken cancellationToken = default);
}
