namespace ArchiveWitness.Core.Services;

/// <summary>
/// A measured, durable removal basis. Callers can stream its inventory in bounded pages, while
/// the owning store retains the snapshot required to resume/rebind its children.
/// </summary>
public interface IArchiveRemovalPlan : IPreparedJobPlan
{
    /// <summary>
    /// Totals measured when the plan was prepared.
    /// </summary>
    long Files { get; }
    long Bytes { get; }
    long Directories { get; }

    /// <summary>
    /// Reads inventory entries by offset and limit, so callers never hold the whole list.
    /// </summary>
    Task<IReadOnlyList<ArchiveRemovalEntry>> ReadPageAsync(long offset, int limit, CancellationToken cancellationToken);
    Task<PreparedJobDependencies> ReadDependenciesAsync(CancellationToken cancellationToken);
}
