using ArchiveWitness.Core.Domain;

namespace ArchiveWitness.App.Services;

/// <summary>Outcome of checking whether an archive root is reachable on its registered volume.</summary>
public sealed record ArchiveRootIdentityProbeResult(
    ArchiveRootIdentityProbeStatus Status,
    string? CurrentVolumeIdentity = null,
    string? SuggestedRootPath = null,
    string? Message = null)
{
    public bool IsAvailable => Status == ArchiveRootIdentityProbeStatus.Available;

    /// <summary>
    /// Every status without its own state, including Offline, maps to TemporarilyUnavailable, so a new status
    /// added without a case here reads as offline.
    /// </summary>
    public ArchiveRootState RootState => Status switch
    {
        ArchiveRootIdentityProbeStatus.Available => ArchiveRootState.Available,
        ArchiveRootIdentityProbeStatus.RelocationSuggested => ArchiveRootState.RelocationSuggested,
        ArchiveRootIdentityProbeStatus.IdentityUnconfirmed => ArchiveRootState.IdentityUnconfirmed,
        ArchiveRootIdentityProbeStatus.IdentityMismatch => ArchiveRootState.IdentityMismatch,
        _ => ArchiveRootState.TemporarilyUnavailable,
    };
}
