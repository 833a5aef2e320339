/*
 * Holds the result shapes for restore candidate pages and restore outcomes, plus an inventory
 * guard that decides whether a scan should pause because the archive differs sharply from the
 * previous scan. The guard is a pure check over three counts. The exception records the counts
 * behind such a stop.
 */
namespace ArchiveWitness.Core.Services;

public sealed record ArchiveRestoreCandidatePage(
    IReadOnlyList<FileDigestReference> TargetReferences,
    IReadOnlyList<ArchiveRestoreCandidate> Candidates,
    bool HasMore);

public sealed record ArchiveRestoreResult(
    Guid OperationId,
    bool Succeeded,
    ArchiveRestoreStage Stage,
    bool TargetChanged,
    bool CatalogUpdated,
    bool RollbackPerformed,
    bool BackupRetained,
    OperationNotice Notice,
    string SourcePath,
    string TargetPath);

public sealed record ArchiveInventoryChangeGuard(
    long MinimumUnexpectedPathCount,
    double MinimumExpectedPresenceRatio)
{
    public static ArchiveInventoryChangeGuard StartupDefault { get; } =
        new(
            MinimumUnexpectedPathCount: 1_000,
            MinimumExpectedPresenceRatio: 0.60d
        );

    public bool ShouldPause(
        long previousExpectedFiles,
        long expectedFilesFound,
        long unexpectedPaths)
    {
        // The record can be built with any values, so the thresholds are checked on every call
        // rather than at construction.
        if (MinimumUnexpectedPathCount < 1
            || MinimumExpectedPresenceRatio <= 0d
            || MinimumExpectedPresenceRatio > 1d)
        {
            throw new InvalidOperationException(
                LegacyOperationText.Template(OperationReason.Inventory_ArchiveScanContracts_ShouldPause_InventoryGuardThresholdsMust_Text, false));
        }

        if (previousExpectedFiles < 0
            || expectedFilesFound < 0
            || unexpectedPaths < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(previousExpectedFiles),
                LegacyOperationText.Template(OperationReason.Inventory_ArchiveScanContracts_ShouldPause_InventoryGuardCountsCannot_Text, false));
        }

        // Found files are a subset of the previously expected files, so a larger found count is
        // rejected.
        if (expectedFilesFound > previousExpectedFiles)
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectedFilesFound),
                LegacyOperationText.Template(OperationReason.Inventory_ArchiveScanContracts_ShouldPause_ExpectedFilesFoundCannot_Text, false));
        }

        // With no previously expected files there is nothing to compare against, so this returns
        // before the ratio would divide by zero.
        if (previousExpectedFiles == 0)
        {
            return false;
        }

        // Both conditions must hold. With the startup defaults, 10,000 expected, 5,000 found and
        // 1,200 unexpected paths give a ratio of 0.5, which is below 0.60, and 1,200 is at least
        // 1,000, so the scan pauses.
        var expectedPresenceRatio = expectedFilesFound / (double)previousExpectedFiles;
        return unexpectedPaths >= MinimumUnexpectedPathCount
            && expectedPresenceRatio < MinimumExpectedPresenceRatio;
    }
}

/// <summary>
/// Only the first three counts go into the message; the path change counts are kept solely as
/// properties.
/// </summary>
public sealed class ArchiveInventoryCircuitBreakerException(
    long previousExpectedFiles,
    long expectedFilesFound,
    long discoveredFiles,
    long addedPaths,
    long removedPaths,
    long metadataChangedPaths)
    : InvalidOperationException(
        string.Format(LegacyOperationText.Template(OperationReason.Inventory_ArchiveScanContracts_ArchiveInventoryCircuitBreakerException_ArchiveWitnessStoppedThe_Text, false),
            previousExpectedFiles,
            expectedFilesFound,
            discoveredFiles))
{
    public long PreviousExpectedFiles { get; } = previousExpectedFiles;

    /// <summary>
    /// Same value as PreviousExpectedFiles.
    /// </summary>
    public long PreviousPresentFiles => PreviousExpectedFiles;

    public long ExpectedFilesFound { get; } = expectedFilesFound;

    public long DiscoveredFiles { get; } = discoveredFiles;

    public long AddedPaths { get; } = addedPaths;

    public long RemovedPaths { get; } = removedPaths;

    public long MetadataChangedPaths { get; } = metadataChangedPaths;
}
