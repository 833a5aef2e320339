using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.Core.Services;

/// <summary>
/// Commits media-validation facts, an optional adjacent digest cache update, a checkpoint
/// and child evidence together. A page can end any number of rows after that short transaction.
/// </summary>
public interface IMediaValidationCheckpointStore
{
    /// <summary>
    /// Takes one commit record covering facts, checkpoint and evidence.
    /// </summary>
    Task CommitMediaValidationCheckpointAsync(
        MediaValidationCheckpointCommit commit,
        CancellationToken cancellationToken);
}
