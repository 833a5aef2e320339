/*
 * Immutable removal totals: removed, failed and directory entry counts.
 */
namespace ArchiveWitness.Core.Services;

public sealed record ArchiveRemovalSummary(
    long Removed,
    long Failed,
    long Directories);
