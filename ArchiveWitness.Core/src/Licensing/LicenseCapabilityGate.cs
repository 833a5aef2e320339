/*
 * Decides whether a capability may run, based on the current license state and an optional clock.
 * A capability is allowed when the state is fully licensed and not expired, or when it is in a
 * fixed set that stays open whatever the license. Otherwise the decision carries a notice. Demand
 * turns a refusal into a LicenseCapabilityException. Update replaces the state, and later
 * decisions use the new one.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Licensing;

public sealed record LicenseCapabilityDecision(
    bool IsAllowed,
    OperationNotice? Notice)
{
    public static LicenseCapabilityDecision Allowed { get; } = new(true, null);
}

public sealed class LicenseCapabilityGate : ILicenseCapabilityGate
{
    private readonly IClock? _clock;

    public LicenseCapabilityGate(LicenseState state, IClock? clock = null)
    {
        State = state ?? throw new ArgumentNullException(nameof(state));
        _clock = clock;
    }

    public LicenseState State { get; private set; }

    public void Update(LicenseState state)
    {
        State = state ?? throw new ArgumentNullException(nameof(state));
    }

    public LicenseCapabilityDecision GetDecision(LicenseCapability capability)
    {
        if (!Enum.IsDefined<LicenseCapability>(capability))
        {
            throw new ArgumentOutOfRangeException(nameof(capability));
        }

        // Expiry is detected only when both an expiry time and a clock exist, so a gate built
        // without a clock never treats a fully licensed state as expired. The comparison is
        // inclusive: an expiry of 10:00 checked at 10:00 counts as expired.
        bool expired = State.Entitlement?.ExpiresAtUtc is DateTimeOffset expiresAt &&
                       _clock is not null &&
                       expiresAt <= _clock.UtcNow;
        if ((State.IsFullyLicensed && !expired) ||
            EvidenceSafeCapabilities.Contains(capability))
        {
            return LicenseCapabilityDecision.Allowed;
        }

        // A denial keeps the existing-evidence text as its primary notice. Its detail is the
        // expiry reason when expired, and otherwise the state's own summary notice.
        return new LicenseCapabilityDecision(
            false,
            new OperationNotice(
                OperationReason.Licensing_LicenseCapabilities_GetDecision_ExistingEvidenceRemainsAvailable_Text,
                expired
                    ? OperationReason.Licensing_LicenseCapabilities_GetDecision_LicenseExpired_Text
                    : State.SummaryNotice));
    }

    public void Demand(LicenseCapability capability)
    {
        LicenseCapabilityDecision decision = GetDecision(capability);
        if (!decision.IsAllowed)
        {
            throw new LicenseCapabilityException(
                capability,
                LegacyOperationText.Format(decision.Notice!.Value));
        }
    }

    private static readonly IReadOnlySet<LicenseCapability> EvidenceSafeCapabilities =
        new HashSet<LicenseCapability>
        {
            LicenseCapability.Launch,
            LicenseCapability.Activate,
            LicenseCapability.InspectExistingEvidence,
            LicenseCapability.EvidenceBackup,
            LicenseCapability.EvidenceExport,
            LicenseCapability.HelpLegalSupport,
            LicenseCapability.ManagePresentationSettings,
        };
}

public sealed class LicenseCapabilityException : InvalidOperationException
{
    public LicenseCapabilityException(LicenseCapability capability, string message) : base(message)
    {
        Capability = capability;
    }

    public LicenseCapability Capability { get; }
}
