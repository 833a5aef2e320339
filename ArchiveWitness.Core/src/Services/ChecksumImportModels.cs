/*
 * Models a preview of importing checksum manifest entries into one archive, and its outcome. Each
 * manifest entry becomes an item with one classification state, an optional matched file id and an
 * explanation, plus optional digests and location facts. The preview tallies items per state, and
 * the result reports imported and skipped counts.
 */
using ArchiveWitness.Core.Domain;
namespace ArchiveWitness.Core.Services;

public enum ChecksumImportItemState
{
    Ready,
    AlreadyPresent,
    ConflictingReference,
    UnmatchedPath,
    ObservedOnlyLocation,
    OutsideProtectedScope
}

/// <summary>
/// The optional digest and location fields default to null when a caller leaves them out.
/// </summary>
public sealed record ChecksumImportPreviewItem(
    ChecksumManifestEntry Entry,
    Guid? FileId,
    ChecksumImportItemState State,
    string Explanation,
    string? CurrentObservationDigest = null,
    string? ActiveReferenceDigest = null,
    PresenceState? PresenceState = null,
    LocationRole? LocationRole = null,
    FileScopeTreatment? ScopeTreatment = null);

public sealed record ChecksumImportPreview(Guid ArchiveId, string SourceName, IReadOnlyList<ChecksumImportPreviewItem> Items)
{
    /// <summary>
    /// Each count re-scans Items on every access. An item counts toward exactly one tally, since it
    /// holds a single State.
    /// </summary>
    public int ReadyCount => Items.Count(item => item.State == ChecksumImportItemState.Ready);
    public int AlreadyPresentCount => Items.Count(item => item.State == ChecksumImportItemState.AlreadyPresent);
    public int ConflictCount => Items.Count(item => item.State == ChecksumImportItemState.ConflictingReference);
    public int UnmatchedCount => Items.Count(item => item.State == ChecksumImportItemState.UnmatchedPath);
    public int ObservedOnlyCount => Items.Count(item => item.State == ChecksumImportItemState.ObservedOnlyLocation);
    public int OutsideProtectedScopeCount => Items.Count(item => item.State == ChecksumImportItemState.OutsideProtectedScope);
}

public sealed record ChecksumImportResult(int ImportedReferences, int SkippedItems);
