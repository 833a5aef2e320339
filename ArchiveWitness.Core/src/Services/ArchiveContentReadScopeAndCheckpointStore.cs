/*
 * Enumerates which files an archive content read covers and the action a checkpoint records. It
 * also declares a store that commits such checkpoints asynchronously.
 */
namespace ArchiveWitness.Core.Services;

public enum ArchiveContentReadScope
{
    ExpectedFilesWithoutReferenceChecksum,
    ObservedFilesWithoutReferenceChecksum,
    FlaggedFilesWithReferenceChecksum,
    AllFilesWithReferenceChecksum,
    SelectedFiles,
    AcceptCurrentVersions,
    ConfiguredFilesMissingDigestReferences,
    AcceptObservedFilesWithChecksums,
    CheckSelectedFiles
}

public enum ArchiveContentCheckpointAction
{
    None,
    UpsertFile,
    ApproveFile,
    DeleteObservedFile,
    CrossCertifyDigests,
    AcceptCurrentVersion
}

public interface IArchiveContentCheckpointStore
{
    /// <summary>
    /// Accepts one commit per call together with a cancellation token.
    /// </summary>
    Task CommitArchiveContentCheckpointAsync(ArchiveContentCheckpointCommit commit, CancellationToken cancellationToken);
}
