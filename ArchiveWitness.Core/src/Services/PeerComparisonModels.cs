/*
 * Immutable records describe a pairing of two archives with its sync settings, prefix mappings and
 * saved filter views tied to a pairing through LinkId.
 */
namespace ArchiveWitness.Core.Services;

/// <summary>
/// Callers that omit the last four arguments get mirror sync with the left side as master, status
/// syncing on, and removals sent to the recycle bin.
/// </summary>
public sealed record PeerArchiveLink(
    Guid Id,
    Guid LeftArchiveId,
    Guid RightArchiveId,
    string Name,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    ArchiveSyncMode SyncMode = ArchiveSyncMode.Mirror,
    PeerComparisonSideKind SyncMaster = PeerComparisonSideKind.Left,
    bool SyncArchiveStatus = true,
    ArchiveDeleteMode RemovalMode = ArchiveDeleteMode.RecycleBin);

public sealed record PeerSubtreeMapping(
    Guid Id,
    Guid LinkId,
    int Ordinal,
    string LeftPrefix,
    string RightPrefix);

public sealed record PeerComparisonViewDefinition(
    string SearchText,
    PeerComparisonStatusFilter Statuses,
    bool RestorableOnly = false)
{
    /// <summary>
    /// One shared instance, created once, with empty search text, every status, and RestorableOnly
    /// false.
    /// </summary>
    public static PeerComparisonViewDefinition Default { get; } =
        new(string.Empty, PeerComparisonStatusFilter.All);
}

public sealed record PeerSavedComparisonView(
    Guid Id,
    Guid LinkId,
    string Name,
    PeerComparisonViewDefinition Definition,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
