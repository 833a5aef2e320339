/*
 * Scans one archive with the given options, reporting progress as it runs and returning a summary.
 */
using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

public interface IArchiveScanService
{
    Task<ArchiveScanSummary> ScanAsync(
        ArchiveCatalog archive,
        ArchiveScanOptions options,
        IProgress<ArchiveScanProgress> progress,
        CancellationToken cancellationToken);
}
