/*
 * Defines the contract and data shapes for browsing and acting on a comparison between two archive
 * sides, plus the records describing a sync copy. A session answers every read, count and bulk
 * action against a query and an optional list of selected row ids. The copy definition carries
 * both catalogs, each side's hashing and scope policy, the confirmed file and byte totals, and the
 * target archives.
 */
using ArchiveWitness.Core.Domain;
using System.Buffers;
using System.Security;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Status counts are keyed by status text, action counts by action; the checkable totals are kept
/// per side.
/// </summary>
public sealed record ComparisonOverview(
    IReadOnlyDictionary<string, long> StatusCounts,
    IReadOnlyDictionary<ComparisonAction, long> ActionCounts,
    long LeftCheckable,
    long RightCheckable
);

/// <summary>
/// Sessions are disposed asynchronously, so callers should await disposal when finished.
/// </summary>
public interface IComparisonSession : IAsyncDisposable
{
    Guid Id { get; }
    Task<ComparisonPage> ReadPageAsync(
        ComparisonQuery query,
        long offset,
        int limit,
        CancellationToken cancellationToken);
    Task<ComparisonOverview> GetOverviewAsync(
        ComparisonQuery query,
        IReadOnlyList<long> selectedIds,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<string>> GetChoicesAsync(
        ComparisonColumn column,
        ComparisonQuery query,
        CancellationToken cancellationToken);
    Task<IReadOnlyList<ComparisonFolder>> ReadFoldersAsync(
        PeerComparisonSideKind side,
        string parent,
        long offset,
        int limit,
        CancellationToken cancellationToken,
        bool otherSideOnly = false);
    Task SetDefaultsAsync(
        ArchiveSyncMode mode,
        PeerComparisonSideKind master,
        bool includeArchiveData,
        CancellationToken cancellationToken);
    Task<ComparisonBulkResult> ApplyActionAsync(
        ComparisonQuery query,
        IReadOnlyList<long> selectedIds,
        ComparisonAction? action,
        CancellationToken cancellationToken);
    /// <summary>
    /// The default body throws NotSupportedException, so any session that does not override it
    /// cannot stream a selection, and callers must handle that exception.
    /// </summary>
    IAsyncEnumerable<ComparisonPageRow> ReadSelectionAsync(
        ComparisonQuery query,
        IReadOnlyList<long> selectedIds,
        CancellationToken cancellationToken) =>
        throw new NotSupportedException(LegacyOperationText.Template(OperationReason.Comparison_ArchiveSyncComparisonContracts_ReadSelectionAsync_CopyPlanningIsUnavailable_Text));
}

public sealed record ArchiveSyncRename(
    PeerComparisonSideKind SourceSide,
    string PreviousSourcePath,
    Guid? ObservedFileId = null);

public sealed record ArchiveSyncRenameProgress(
    bool Started,
    bool Moved,
    HashResult? RecoveryRead = null);

/// <summary>
/// Unless set, removals use the recycle bin, archive status sync is on, source versions are not
/// adopted and the overwrite list is null.
/// </summary>
public sealed record ArchiveSyncCopyDefinition(
    PeerArchiveLink Link,
    ArchiveWitness.Core.Domain.ArchiveCatalog Left,
    ArchiveWitness.Core.Domain.ArchiveCatalog Right,
    HashingOptions LeftHashing,
    HashingOptions RightHashing,
    FileScopePolicy LeftScope,
    FileScopePolicy RightScope,
    DateTimeOffset ConfirmedAtUtc,
    long Files,
    long Bytes,
    IReadOnlyList<Guid> TargetArchiveIds,
    ArchiveDeleteMode RemovalMode = ArchiveDeleteMode.RecycleBin,
    bool AdoptSourceVersions = false,
    IReadOnlyList<Guid>? OverwriteWithoutRecoveryArchives = null,
    bool SyncArchiveStatus = true);
