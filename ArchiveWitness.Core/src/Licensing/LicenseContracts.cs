/*
 * Records that carry a license from a signed artifact (payload plus signature) through
 * verification, which may yield an entitlement, to the state the app holds, where a kind is paired
 * with summary and detail notices.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Licensing;

public sealed record SignedLicenseArtifact(
    int FormatVersion,
    string KeyId,
    string Algorithm,
    string Payload,
    string Signature);

public sealed record LicenseEntitlement(
    int FormatVersion,
    string Product,
    string EntitlementId,
    EntitlementKind Kind,
    EntitlementProvenance Provenance,
    string DeviceBinding,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset? ExpiresAtUtc);

public sealed record LicenseState(
    LicenseStateKind Kind,
    LicenseEntitlement? Entitlement,
    OperationNotice SummaryNotice,
    OperationNotice DetailNotice)
{
    /// <summary>
    /// One shared instance with no entitlement, carrying the license-required and inspect-only
    /// notices.
    /// </summary>
    public static LicenseState Unlicensed { get; } =
        new(LicenseStateKind.Unlicensed, null, OperationReason.Licensing_LicenseContracts_Unlicensed_LicenseRequired_Text, OperationReason.Licensing_LicenseContracts_Unlicensed_YouCanInspectAnd_Text);
    /// <summary>
    /// Only the three active kinds count; any other kind, Unlicensed included, gives false.
    /// </summary>
    public bool IsFullyLicensed =>
        Kind is LicenseStateKind.ActiveBeta or LicenseStateKind.ActiveTrial or LicenseStateKind.ActivePerpetual;
}

public sealed record LicenseVerificationResult(
    LicenseVerificationStatus Status,
    LicenseEntitlement? Entitlement,
    OperationNotice Notice)
{
    public bool IsValid => Status == LicenseVerificationStatus.Valid;
}

public sealed record LicenseServiceResult(
    string Status,
    SignedLicenseArtifact? Artifact,
    string? ErrorCode = null,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Success needs both an artifact and no error code, so an artifact that arrives with an error
    /// code still counts as failed.
    /// </summary>
    public bool Succeeded => Artifact is not null && ErrorCode is null;
}
