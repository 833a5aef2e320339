namespace ArchiveWitness.Core.Licensing;

/// <summary>
/// Every status except Valid stops the artifact from granting an entitlement.
/// </summary>
public enum LicenseVerificationStatus
{
    Valid,
    Expired,
    Malformed,
    InvalidSignature,
    WrongDevice,
    UnknownKey,
    UnknownVersion,
    UnsupportedAlgorithm,
    WrongProduct,
    IssuedInFuture
}

public enum EntitlementKind
{
    None,
    Beta,
    Trial,
    Perpetual
}

/// <summary>
/// Provenance is kept apart from EntitlementKind, so a perpetual kind can still record whether it
/// was paid or contributed.
/// </summary>
public enum EntitlementProvenance
{
    None,
    Beta,
    Trial,
    Paid,
    Contributor
}

/// <summary>
/// ServiceUnavailable is a separate state from Invalid and Expired, so a service outage is not
/// reported as a bad license.
/// </summary>
public enum LicenseStateKind
{
    Unlicensed,
    ActiveBeta,
    ActiveTrial,
    ActivePerpetual,
    Expired,
    Invalid,
    ServiceUnavailable
}

/// <summary>
/// Capabilities are checked one at a time through ILicenseCapabilityGate.
/// </summary>
public enum LicenseCapability
{
    Launch,
    Activate,
    InspectExistingEvidence,
    EvidenceBackup,
    EvidenceExport,
    HelpLegalSupport,
    ManagePresentationSettings,
    ObserveArchive,
    ChangeAuthority,
    ComparePeers,
    ValidateMedia,
    Restore,
    PhysicalArchiveWrite
}

public enum LicenseServiceMode
{
    Beta,
    Production
}

public enum PerpetualLicenseStatus
{
    Active,
    Transferred,
    Disabled,
    Unknown
}

public enum DeviceIdentitySource
{
    Unknown,
    Tpm,
    Uefi,
    Registry
}

public interface IDeviceIdentityProvider
{
    DeviceIdentity GetCurrent();
}

public interface IEntitlementCache
{
    Task<SignedLicenseArtifact?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(SignedLicenseArtifact artifact, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

/// <summary>
/// GetDecision reports whether a capability is allowed without throwing; Demand is the enforcing
/// form.
/// </summary>
public interface ILicenseCapabilityGate
{
    LicenseState State { get; }
    LicenseCapabilityDecision GetDecision(LicenseCapability capability);
    void Demand(LicenseCapability capability);
}

public interface ILicensingServiceClient
{
    /// <summary>
    /// Every service call except DeactivateAsync sends the client version.
    /// </summary>
    Task<LicenseOptions> GetOptionsAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken);
    Task<PerpetualLicenseStatus> GetPerpetualStatusAsync(DeviceIdentity device, string entitlementId, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> RequestBetaLeaseAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> StartTrialAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> ActivateAsync(DeviceIdentity device, string licenseKey, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> DeactivateAsync(DeviceIdentity device, string licenseKey, CancellationToken cancellationToken);
}

public interface ISignedEntitlementVerifier
{
    /// <summary>
    /// The current time is passed in, so expiry and IssuedInFuture checks can be tested at a chosen
    /// instant.
    /// </summary>
    LicenseVerificationResult Verify(SignedLicenseArtifact artifact, DeviceIdentity device, DateTimeOffset nowUtc);
}
