using ArchiveWitness.Core.Domain;
namespace ArchiveWitness.Core.Services;

public interface IMoveMergeCatalogStore
{
    /// <summary>
    /// Persists movement lineage, preserves the old placeholder's intended location rule,
    /// deletes the new unproven placeholder, and reassigns to the old placeholder every
    /// decision/mapping reference that named the new placeholder - atomically.
    /// </summary>
    Task ReplaceNewFileWithProbableMoveAsync(FileIntegrityRecord movedFile, Guid destinationPlaceholderId, string? previousRelativePath, DateTimeOffset detectedAtUtc, CancellationToken cancellationToken);
}
