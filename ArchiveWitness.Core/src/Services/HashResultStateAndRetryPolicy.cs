/*
 * Lists outcomes of hashing a file and which failures qualify for a retry.
 */
namespace ArchiveWitness.Core.Services;

public enum HashResultState
{
    Success,
    Unreadable,
    ChangedDuringRead,
    Cancelled,
    Failed,
    Missing,
    TimedOut,
    PermissionDenied
}

public enum HashRetryPolicy
{
    TransientAccessOnly,
    None,
    AllIoAndTimeout
}
