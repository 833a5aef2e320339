/*
 * Enums for persistent jobs: the effects a job has on resources, the kinds of resource and storage
 * media, item and job states, and whether online archives are refreshed at startup.
 */
namespace ArchiveWitness.Core.Services;

[Flags]
public enum ResourceEffect : long
{
    None = 0,
    ReadContent = 1 << 0,
    UpdateCalculatedChecksum = 1 << 1,
    UpdateReferenceChecksum = 1 << 2,
    UpdatePresence = 1 << 3,
    UpdateLocation = 1 << 4,
    UpdateMetadata = 1 << 5,
    UpdateVerificationRequirement = 1 << 6,
    UpdateDuplicateRelationships = 1 << 7,
    UpdateDuplicateAuthorization = 1 << 8,
    PhysicalWrite = 1 << 9,
    DeletePhysicalFile = 1 << 10,
    ArchiveIdentityChange = 1 << 11,
    UpdateMediaValidation = 1 << 12,
}

public enum ResourceKind
{
    File,
    DuplicateGroup,
    ArchiveInventory,
    ArchiveReferenceSet,
    RelativePath,
    PhysicalDevice,
    ExternalTool,
}

public enum StorageMediaKind
{
    Unknown,
    SolidState,
    IncursSeekPenalty,
}

public enum PersistentJobItemState
{
    Pending,
    Running,
    Completed,
    Skipped,
    Failed,
    TimedOut,
    PermissionDenied,
    Missing,
    ChangedDuringRead,
    Cancelled,
    Interrupted,
}

public enum PersistentJobState
{
    Queued,
    WaitingForResource,
    Running,
    Pausing,
    Paused,
    Cancelling,
    Cancelled,
    Completed,
    /// <summary>
    /// These numbers do not follow declaration order: Completed is 7, then 8 to 13 are
    /// CompletedWithErrors, Failed, Interrupted, Skipped, CompletedWithFindings and
    /// CompletedWithWarnings, so moving or renumbering members changes which integer each name maps
    /// to.
    /// </summary>
    CompletedWithWarnings = 13,
    CompletedWithErrors = 8,
    CompletedWithFindings = 12,
    Failed = 9,
    Interrupted = 10,
    Skipped = 11,
}

public enum StartupRefreshBehavior
{
    RefreshOnlineArchives,
    DoNotRefresh,
}
