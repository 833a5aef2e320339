using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using LegacyOperationText = ArchiveWitness.Core.Services.LegacyOperationText;

namespace ArchiveWitness.Infrastructure.Scanning;

/// <summary>
/// When no space probe is passed, availableSpace stays null.
/// </summary>
public sealed class ArchiveSyncCopyService(
    ICatalogStore catalog,
    IPersistentJobStore jobs,
    IControlledArchiveWriteService writer,
    IClock clock,
    Func<string, long>? availableSpace = null)
{
    /// <summary>
    /// Wraps a delegate so each HashProgress report is forwarded directly on the caller's thread,
    /// unlike Progress&lt;T&gt;, which posts to a captured context.
    /// </summary>
    private sealed class CopyProgress(Action<HashProgress> report) : IProgress<HashProgress>
    {
        public void Report(HashProgress value) => report(value);
    }
}
