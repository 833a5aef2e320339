/*
 * Reports a scan's item and byte progress as an immutable snapshot, from which a completion
 * percentage is derived.
 */
namespace ArchiveWitness.Core.Services;

public sealed record ArchiveScanProgress(
    ArchiveScanPhase Phase,
    long TotalItems,
    long CompletedItems,
    long FailedItems,
    long TotalBytes,
    long CompletedBytes,
    string? CurrentPath,
    OperationNotice Notice,
    long WarningItems = 0,
    string ItemLabel = "files",
    bool IncludePathInLog = true,
    FileCopyPhase? CopyPhase = null)
{
    /// <summary>
    /// Set only through an initializer, since it is not a positional parameter.
    /// </summary>
    public bool IsReadBufferProgress { get; init; }

    /// <summary>
    /// Hashing with TotalBytes 200 and CompletedBytes 50 gives 25; other phases, or zero bytes, use
    /// items, and zero items give 0.
    /// </summary>
    public double Percent => Phase == ArchiveScanPhase.Hashing
        && TotalBytes > 0
        ? Math.Clamp(CompletedBytes * 100.0 / TotalBytes, 0, 100)
        : TotalItems <= 0 ? 0 : Math.Clamp(CompletedItems * 100.0 / TotalItems, 0, 100);
}
