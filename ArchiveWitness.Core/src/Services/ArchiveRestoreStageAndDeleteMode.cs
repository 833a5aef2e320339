/*
 * Lists the stages of a restore, from Preparing to the end states Completed, RolledBack and
 * Failed, plus two delete modes.
 */
namespace ArchiveWitness.Core.Services;

public enum ArchiveRestoreStage
{
    Preparing,
    VerifyingSource,
    SourceVerified,
    CopyingToStage,
    VerifyingStage,
    ValidatingStageMedia,
    ReplacingTarget,
    VerifyingTarget,
    UpdatingCatalog,
    Completed,
    RolledBack,
    Failed
}

public enum ArchiveDeleteMode
{
    RecycleBin,
    Permanent
}
