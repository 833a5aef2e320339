/*
 * Checks that an unlicensed LicenseCapabilityGate refuses ObserveArchive with a notice while still
 * allowing InspectExistingEvidence, and that Demand throws a LicenseCapabilityException naming the
 * refused capability.
 */
using ArchiveWitness.Core.Licensing;

namespace ArchiveWitness.Tests;

public sealed class LicenseCapabilityGateTests
{
    [Fact]
    public void Unlicensed_RefusesObservingButKeepsExistingEvidence()
    {
        var gate = new LicenseCapabilityGate(LicenseState.Unlicensed);

        var refused = gate.GetDecision(LicenseCapability.ObserveArchive);
        Assert.False(refused.IsAllowed);
        Assert.NotNull(refused.Notice);
        Assert.True(gate.GetDecision(LicenseCapability.InspectExistingEvidence).IsAllowed);
        var exception = Assert.Throws<LicenseCapabilityException>(() => gate.Demand(LicenseCapability.ObserveArchive));
        Assert.Equal(LicenseCapability.ObserveArchive, exception.Capability);
    }
}
