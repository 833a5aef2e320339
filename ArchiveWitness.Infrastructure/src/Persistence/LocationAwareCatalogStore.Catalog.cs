/*
 * Builds a catalog store over one SQLite database file and exposes the catalog operations. Most
 * calls pass unchanged to an inner catalog store opened on the same full path. Duplicate refresh,
 * hash policy, scope policy and the short manifest apply overload go to this class's own members
 * instead. The constructor creates both fields, and the manifest apply acquires its writer from
 * the database runtime. It disposes that writer before it triggers a duplicate refresh.
 */
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Persistence;

/// <summary>
/// The store's construction, the duplicate refresh, and the catalog calls it hands to the inner
/// store unchanged.
/// </summary>
public sealed partial class LocationAwareCatalogStore
{
    /// <summary>
    /// Takes every forwarded catalog call. It is built on the same resolved path as _database, so
    /// both work against one database file.
    /// </summary>
    private readonly ArchiveWitnessCatalogStore _inner;
    /// <summary>
    /// ApplyChecksumManifestDecisionsAsync acquires its writer from this runtime before it opens a
    /// transaction. It disposes the writer after commit and before the duplicate refresh.
    /// </summary>
    private readonly SqliteDatabaseRuntime _database;

    public LocationAwareCatalogStore(string databasePath)
    {
        // A null, empty or whitespace path throws before either store is created, so a constructed
        // instance always has both fields set.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // The path is resolved once, so the inner store and the runtime open the same file.
        var fullPath = Path.GetFullPath(databasePath);
        _inner = new ArchiveWitnessCatalogStore(fullPath);
        _database = new SqliteDatabaseRuntime(fullPath);
    }

    public Task InitializeAsync(CancellationToken cancellationToken)
        => _inner.InitializeAsync(cancellationToken);

    public Task<IReadOnlyList<ArchiveCatalog>> GetArchivesAsync(CancellationToken cancellationToken)
        => _inner.GetArchivesAsync(cancellationToken);

    public Task UpsertArchiveAsync(ArchiveCatalog archive, CancellationToken cancellationToken)
        => _inner.UpsertArchiveAsync(archive, cancellationToken);

    public Task DeleteArchiveAsync(Guid archiveId, DateTimeOffset deletedAtUtc, CancellationToken cancellationToken)
        => _inner.DeleteArchiveAsync(archiveId, deletedAtUtc, cancellationToken);

    public Task<ArchiveStatistics> GetArchiveStatisticsAsync(Guid? archiveId, CancellationToken cancellationToken)
        => _inner.GetArchiveStatisticsAsync(archiveId, cancellationToken);

    public Task<ArchiveStatisticsSnapshot> GetArchiveStatisticsSnapshotAsync(CancellationToken cancellationToken)
        => _inner.GetArchiveStatisticsSnapshotAsync(cancellationToken);

    public Task UpsertFileAsync(FileIntegrityRecord file, CancellationToken cancellationToken)
        => _inner.UpsertFileAsync(file, cancellationToken);

    /// <summary>
    /// This overload passes null as the archive scope. The single-archive overload below never
    /// passes null, so null reaches the helper only from here.
    /// </summary>
    public Task RefreshDuplicateStatesAsync(CancellationToken cancellationToken)
        => RefreshPresentDuplicateStatesAsync(null, cancellationToken);

    /// <summary>
    /// Guid.Empty throws an ArgumentException before any work starts, so the helper sees either a
    /// real archive Id or null. The manifest apply calls this overload after commit, and only when
    /// the request had no job checkpoints.
    /// </summary>
    public Task RefreshDuplicateStatesAsync(Guid archiveId, CancellationToken cancellationToken)
        => archiveId == Guid.Empty
            ? throw new ArgumentException(LegacyOperationText.Template(OperationReason.Catalog_LocationAwareCatalogStore_RefreshDuplicateStatesAsync_AnArchiveIdentifierIs_Text), nameof(archiveId))
            : RefreshPresentDuplicateStatesAsync(archiveId, cancellationToken);

    public Task AuthorizeDuplicateGroupAsync(ContentHash sha256, DateTimeOffset authorizedAtUtc, string note, CancellationToken cancellationToken)
        => _inner.AuthorizeDuplicateGroupAsync(sha256, authorizedAtUtc, note, cancellationToken);

    public Task AuthorizeDuplicateGroupAsync(Guid archiveId, FileDigestValue digest, DateTimeOffset authorizedAtUtc, string note, CancellationToken cancellationToken)
        => _inner.AuthorizeDuplicateGroupAsync(archiveId, digest, authorizedAtUtc, note, cancellationToken);

    public Task<IReadOnlyList<FileIntegrityRecord>> GetCrossArchiveContentMatchesAsync(CancellationToken cancellationToken)
        => _inner.GetCrossArchiveContentMatchesAsync(cancellationToken);

    public Task<int> CountUnauthorizedDuplicateFilesAsync(Guid archiveId, CancellationToken cancellationToken)
        => _inner.CountUnauthorizedDuplicateFilesAsync(archiveId, cancellationToken);

    public Task<long?> GetFileResultIndexAsync(Guid fileId, FileSearchQuery query, CancellationToken cancellationToken)
        => _inner.GetFileResultIndexAsync(fileId, query, cancellationToken);

    /// <summary>
    /// Runs the full manifest apply without progress. Every Report call in the other overload is
    /// null-conditional, so a null progress just skips the reports.
    /// </summary>
    public Task<ChecksumManifestApplyResult> ApplyChecksumManifestDecisionsAsync(ChecksumManifestApplyRequest request, CancellationToken cancellationToken)
        => ApplyChecksumManifestDecisionsAsync(request, null, cancellationToken);

    /// <summary>
    /// A single archive goes through the multi-archive path as a one-element collection. For
    /// example, one Id becomes [archiveId], and the policy and change time are passed unchanged.
    /// </summary>
    public Task SetArchiveHashPolicyAsync(Guid archiveId, DigestAlgorithmPolicy policy, DateTimeOffset changedAtUtc, CancellationToken cancellationToken)
        => SetArchiveHashPoliciesAsync([archiveId], policy, changedAtUtc, cancellationToken);

    /// <summary>Stores the policy as the archive's own and reclassifies its files.</summary>
    public Task<FileScopePolicyChangeResult> SetArchiveFileScopePolicyAsync(Guid archiveId, FileScopePolicy policy, DateTimeOffset changedAtUtc, CancellationToken cancellationToken)
        => SetArchiveFileScopePolicyAsync(archiveId, policy, true, changedAtUtc, cancellationToken);

    /// <summary>Reclassifies the archive's files under the policy without storing it.</summary>
    public Task<FileScopePolicyChangeResult> ApplyArchiveFileScopePolicyAsync(Guid archiveId, FileScopePolicy policy, DateTimeOffset changedAtUtc, CancellationToken cancellationToken)
        => SetArchiveFileScopePolicyAsync(archiveId, policy, false, changedAtUtc, cancellationToken);

    /// <summary>The archive's stored scope policy; an unknown archive reads as the default policy.</summary>
    public async Task<FileScopePolicy> GetArchiveFileScopePolicyAsync(Guid archiveId, CancellationToken cancellationToken)
        => await GetFileScopePolicyAsync(archiveId, cancellationToken).ConfigureAwait(false) ?? FileScopePolicy.Default;
}
