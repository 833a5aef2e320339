namespace ArchiveWitness.Core.Licensing;

/// <summary>
/// What the licensing service currently offers this device: its mode, whether the one-time trial
/// can still be started, and whether beta leases are issued.
/// </summary>
public sealed record LicenseOptions(
    LicenseServiceMode Mode,
    bool TrialAvailable,
    bool BetaIssuanceEnabled);
