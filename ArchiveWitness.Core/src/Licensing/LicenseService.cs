/*
 * Defines the licensing vocabulary: verification outcomes, entitlement kinds and origins, license
 * states, capabilities and service modes. It also declares the interfaces for device identity, a
 * cached signed artifact, a capability gate, the licensing service client and a signature
 * verifier. Several enums carry alias members that share another member's numeric value. Code
 * comparing or switching on these values therefore cannot tell an alias from its target.
 */
namespace ArchiveWitness.Core.Licensing;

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

public enum EntitlementProvenance
{
    None,
    Beta,
    Trial,
    Paid,
    Contributor
}

public enum LicenseStateKind
{
    Unlicensed,
    ActiveBeta,
    ActiveTrial,
    ActivePerpetual,
    Expired,
    Invalid,
    ServiceUnavailable,
    // Names the App uses for the kinds above.
    BetaLicensed = ActiveBeta,
    PerpetualLicensed = ActivePerpetual,
    PaidLicensed = ActivePerpetual,
    /// <summary>
    /// ExpiredTrial equals Expired and InvalidTampered equals Invalid, so an expired trial cannot
    /// be told apart from any other expiry by value.
    /// </summary>
    ExpiredTrial = Expired,
    InvalidTampered = Invalid
}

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
    PhysicalArchiveWrite,
    // Names the App uses for the capabilities above; none joins an evidence-safe capability.
    NormalOperations = ObserveArchive,
    JobCreation = ObserveArchive,
    BackgroundJobs = ObserveArchive,
    CatalogScanMediaProcessingReviewReport = ObserveArchive,
    FilesystemHashManifestCopyMedia = ObserveArchive,
    AdHocChecksumVerification = ObserveArchive,
    RemovableVolumes = ObserveArchive,
    UseCatalogAndReports = ObserveArchive,
    DestructiveMutation = ChangeAuthority,
    PeerComparison = ComparePeers,
    ControlledWrite = PhysicalArchiveWrite,
    ControlledWrites = PhysicalArchiveWrite,
    ArchiveMaintenance = PhysicalArchiveWrite,
    ArchiveSync = PhysicalArchiveWrite,
    CrossArchiveClone = PhysicalArchiveWrite
}

public enum LicenseServiceMode
{
    Beta,
    Production,
    // Names the App uses for the modes above.
    Staging = Beta,
    Online = Production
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

/// <summary>
/// Supplies the DeviceIdentity passed to the service client calls and to the verifier.
/// </summary>
public interface IDeviceIdentityProvider
{
    DeviceIdentity GetCurrent();
}

/// <summary>
/// Keeps a signed license artifact between runs; LoadAsync's nullable result allows for no cached
/// artifact.
/// </summary>
public interface IEntitlementCache
{
    Task<SignedLicenseArtifact?> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(SignedLicenseArtifact artifact, CancellationToken cancellationToken);
    Task ClearAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Exposes the current LicenseState and answers per capability; GetDecision returns a decision
/// object while Demand returns nothing.
/// </summary>
public interface ILicenseCapabilityGate
{
    LicenseState State { get; }
    LicenseCapabilityDecision GetDecision(LicenseCapability capability);
    void Demand(LicenseCapability capability);
}

/// <summary>
/// Every call except DeactivateAsync sends the client version; the perpetual status check also
/// needs an entitlement id, and activation and deactivation take the license key.
/// </summary>
public interface ILicensingServiceClient
{
    Task<LicenseOptions> GetOptionsAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken);
    Task<PerpetualLicenseStatus> GetPerpetualStatusAsync(DeviceIdentity device, string entitlementId, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> RequestBetaLeaseAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> StartTrialAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> ActivateAsync(DeviceIdentity device, string licenseKey, string clientVersion, CancellationToken cancellationToken);
    Task<LicenseServiceResult> DeactivateAsync(DeviceIdentity device, string licenseKey, CancellationToken cancellationToken);
}

/// <summary>
/// Receives the time to judge against as nowUtc, alongside the artifact and the device it must
/// match.
/// </summary>
public interface ISignedEntitlementVerifier
{
    LicenseVerificationResult Verify(SignedLicenseArtifact artifact, DeviceIdentity device, DateTimeOffset nowUtc);
}
