/*
 * Builds the licence manager from a Windows device identity, a file entitlement cache in the
 * licensing data directory, a signature verifier and an HTTP service client. The same HttpClient
 * used by that service client is returned to the caller through the out parameter.
 */
using ArchiveWitness.Core.Licensing;

namespace ArchiveWitness.App;

internal static class ApplicationLicensing
{
    public static LicenseManager Create(ArchiveWitness.Core.Services.IClock clock, out HttpClient httpClient)
    {
        var identity = new ArchiveWitness.Infrastructure.Licensing.WindowsSystemDeviceIdentityProvider();
        var cache = new ArchiveWitness.Infrastructure.Licensing.FileEntitlementCache(
            ArchiveWitness.Infrastructure.Licensing.LicensingPaths.ResolveDataDirectory());
        // The verifier's key ring is loaded from resources embedded in the App assembly whose
        // names start with this prefix.
        var verifier = new ArchiveWitness.Infrastructure.Licensing.SignedEntitlementVerifier(
            ArchiveWitness.Infrastructure.Licensing.LicensingPublicKeyRing.LoadEmbedded(typeof(App).Assembly, "ArchiveWitness.LicensingKeys."));
        // An 8 second timeout keeps an unreachable licence service from stalling activation for
        // long. ARCHIVEWITNESS_LICENSING_URL, when set, points the client at another service.
        httpClient = new HttpClient { BaseAddress = new(Environment.GetEnvironmentVariable("ARCHIVEWITNESS_LICENSING_URL") is { Length: > 0 } url ? url : "https://license.example/"), Timeout = TimeSpan.FromSeconds(8) };
        return new LicenseManager(
            identity,
            cache,
            verifier,
            new ArchiveWitness.Infrastructure.Licensing.HttpLicensingServiceClient(httpClient),
            clock);
    }
}
