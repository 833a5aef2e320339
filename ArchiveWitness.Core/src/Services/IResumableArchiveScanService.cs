using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// A scan that consents to durable checkpointing. The basis (a canonical path snapshot or a
/// live source identity) and an exact progress bound are established separately from each
/// completed batch—neither is taken from a live rescan when resuming.
/// </summary>
public interface IResumableArchiveScanService : IArchiveScanService
{
    /// <summary>
    /// The job id ties checkpoints to a durable job so a later run resumes from them.
    /// </summary>
    Task<ArchiveScanSummary> ScanAsync(
        Guid jobId,
        ArchiveCatalog archive,
        ArchiveScanOptions options,
        IProgress<ArchiveScanProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a job control for callers that must steer a resumable run.
    /// </summary>
    Task<ArchiveScanSummary> ScanAsync(
        Guid jobId,
        ArchiveCatalog archive,
        ArchiveScanOptions options,
        IResumableJobControl control,
        IProgress<ArchiveScanProgress> progress,
        CancellationToken cancellationToken);
}
