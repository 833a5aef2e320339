/*
 * Possible results of probing an archive root: available, offline, relocation suggested, or
 * identity unconfirmed or mismatched.
 */
using Avalonia.Controls;

namespace ArchiveWitness.App.Services;

public enum ArchiveRootIdentityProbeStatus
{
    Available,
    Offline,
    RelocationSuggested,
    IdentityUnconfirmed,
    IdentityMismatch
}
