/*
 * Defines the storage contract for archives and file integrity records, covering lookup, search,
 * approval, media validation results, missing-file acceptance, duplicate handling and statistics.
 * Most members have no body, so every store must implement them. Four relocation and inventory
 * operations have default bodies that throw NotSupportedException, with a message built by
 * LegacyOperationText.Template, until a store overrides them. The archive-scoped duplicate refresh
 * falls back to the catalog-wide refresh by default.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface ICatalogStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ArchiveCatalog>> GetArchivesAsync(CancellationToken cancellationToken = default);
    Task UpsertArchiveAsync(ArchiveCatalog archive, CancellationToken cancellationToken = default);
    Task DeleteArchiveAsync(Guid archiveId, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken);
    Task<ArchiveStatistics> GetArchiveStatisticsAsync(Guid? archiveId, CancellationToken cancellationToken);
    Task UpsertFileAsync(FileIntegrityRecord file, CancellationToken cancellationToken);
    Task AcceptMissingAsync(
        FileIntegrityRecord file,
        DateTimeOffset acceptedAtUtc,
        string note,
        CancellationToken cancellationToken);
    Task<FileIntegrityRecord?> GetFileAsync(Guid fileId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FileIntegrityRecord>> GetFilesForArchiveAsync(Guid archiveId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FileIntegrityRecord>> SearchFilesAsync(FileSearchQuery query, CancellationToken cancellationToken);
    Task ApproveFileAsync(FileIntegrityRecord file, ApprovedVersionChange change, CancellationToken cancellationToken);
    Task SaveMediaValidationAsync(
        FileIntegrityRecord file,
        MediaValidationResult result,
        CancellationToken cancellationToken);
    /// <summary>
    /// Recomputes duplicate state without an archive scope. The archive-scoped overload at the end
    /// of the interface calls this one by default.
    /// </summary>
    Task RefreshDuplicateStatesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The group is named only by its SHA-256 content hash, not by any file or archive id.
    /// </summary>
    Task AuthorizeDuplicateGroupAsync(
        ContentHash sha256,
        DateTimeOffset authorizedAtUtc,
        string note,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default body throws, so a caller working through the interface gets
    /// NotSupportedException unless the store overrides this. The same pattern applies to the three
    /// members that follow.
    /// </summary>
    Task<int> AdoptCurrentInventoryAsync(
        Guid archiveId,
        DateTimeOffset adoptedAtUtc,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.Catalog_PersistenceContracts_AdoptCurrentInventoryAsync_ThisCatalogStoreDoes_Text, false));
    Task DeleteObservedFileAsync(
        FileIntegrityRecord file,
        DateTimeOffset disappearedAtUtc,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.Catalog_PersistenceContracts_DeleteObservedFileAsync_ThisCatalogStoreDoes_Text, false));
    /// <summary>
    /// Takes both the expected record and the observed candidate, so the store sees both sides of a
    /// probable move together.
    /// </summary>
    Task AcceptRelocationCandidateAsync(
        FileIntegrityRecord expectedFile,
        FileIntegrityRecord observedCandidate,
        DateTimeOffset acceptedAtUtc,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.Catalog_PersistenceContracts_AcceptRelocationCandidateAsync_ThisCatalogStoreDoes_Text, false));
    Task RejectRelocationCandidateAsync(
        FileIntegrityRecord observedCandidate,
        DateTimeOffset rejectedAtUtc,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(LegacyOperationText.Template(OperationReason.Catalog_PersistenceContracts_RejectRelocationCandidateAsync_ThisCatalogStoreDoes_Text, false));
    /// <summary>
    /// By default the archive id is ignored and the full refresh runs. A store only gets cheaper
    /// scoped refreshes by overriding this. The call binds to the CancellationToken-only overload,
    /// so it does not recurse.
    /// </summary>
    Task RefreshDuplicateStatesAsync(
        Guid archiveId,
        CancellationToken cancellationToken)
        => RefreshDuplicateStatesAsync(cancellationToken);
}
