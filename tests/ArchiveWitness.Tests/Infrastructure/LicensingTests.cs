/*
 * Runs LicenseManager against a local Python licensing service and against a port where nothing
 * listens. The entitlement cache lives in a temporary folder that Dispose removes. StartStub finds
 * the script by walking up from the test output folder and reads the chosen port from the script's
 * first stderr line. CreateManager then points the shared HttpClient at that port. A third test
 * checks SignedEntitlementVerifier using the public keys embedded in the App assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Licensing;

namespace ArchiveWitness.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, deleted with its contents on Dispose.
    /// </summary>
    private readonly string _cacheDirectory = Directory.CreateTempSubdirectory("archivewitness-licensing-").FullName;
    /// <summary>
    /// The eight-second timeout bounds how long any request can wait on the local service.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(8) };
    private Process? _stub;

    public void Dispose()
    {
        // Kill is only sent to a process that is still running; tests that never start the service
        // leave _stub null.
        if (_stub is { HasExited: false })
        {
            _stub.Kill();
        }
        _stub?.Dispose();
        _httpClient.Dispose();
        Directory.Delete(_cacheDirectory, recursive: true);
    }

    [Fact]
    public async Task LicenseManager_KeepsTheServicesRefusalUnlicensed()
    {
        var manager = CreateManager(StartStub());

        var trial = await manager.StartTrialAsync("1.0.0", CancellationToken.None);
        var activation = await manager.ActivateAsync("ABCD-EFGH-IJKL", "1.0.0", CancellationToken.None);
        var beta = await manager.RefreshBetaAsync("1.0.0", CancellationToken.None);

        foreach (var state in new[] { trial, activation, beta })
        {
            // The service refuses all three requests, and each must map to Unlicensed carrying the
            // same summary notice.
            Assert.Equal(LicenseStateKind.Unlicensed, state.Kind);
            Assert.Equal(OperationReason.Licensing_LicenseManager_RequestAndCacheAsync_TheLicensingRequestWas_Text, state.SummaryNotice.Reason);
        }
        // Reloading from the cache afterwards must also give Unlicensed.
        Assert.Equal(LicenseStateKind.Unlicensed, (await manager.LoadAsync(CancellationToken.None)).Kind);
        // An empty key is refused before any request is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => manager.ActivateAsync(" ", "1.0.0", CancellationToken.None));
    }

    [Fact]
    public async Task LicenseManager_CallsAnUnreachableServiceUnavailableNotInvalid()
    {
        // Binding to port 0 lets the OS pick a free port. Stopping the listener leaves nothing on
        // that port, so the connection is refused.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var state = await CreateManager(port).StartTrialAsync("1.0.0", CancellationToken.None);

        // A connection failure maps to ServiceUnavailable, which is distinct from the Unlicensed
        // result the service's refusal gives.
        Assert.Equal(LicenseStateKind.ServiceUnavailable, state.Kind);
        Assert.False(state.IsFullyLicensed);
    }

    [Fact]
    public void SignedEntitlementVerifier_RefusesAMalformedArtifactAndAnUnknownKey()
    {
        var verifier = CreateVerifier();
        var device = new WindowsSystemDeviceIdentityProvider().GetCurrent();

        Assert.Equal(
            LicenseVerificationStatus.Malformed,
            verifier.Verify(new SignedLicenseArtifact(1, "key-1", "ES256", "", "AAAA"), device, DateTimeOffset.UtcNow).Status);
        // A non-empty payload naming key-1 is judged UnknownKey and carries no entitlement.
        var unknownKey = verifier.Verify(new SignedLicenseArtifact(1, "key-1", "ES256", "eyJ4IjoxfQ", "AAAA"), device, DateTimeOffset.UtcNow);
        Assert.Equal(LicenseVerificationStatus.UnknownKey, unknownKey.Status);
        Assert.Null(unknownKey.Entitlement);
    }

    /// <summary>Joined as ApplicationLicensing joins it, with the cache in a temporary folder.</summary>
    private LicenseManager CreateManager(int port)
    {
        // HttpClient allows BaseAddress to be set only before its first request, so each test
        // builds a single manager.
        _httpClient.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        return new LicenseManager(
            new WindowsSystemDeviceIdentityProvider(),
            new FileEntitlementCache(_cacheDirectory),
            CreateVerifier(),
            new HttpLicensingServiceClient(_httpClient),
            new SystemClock());
    }

    private static SignedEntitlementVerifier CreateVerifier() =>
        new(LicensingPublicKeyRing.LoadEmbedded(typeof(ArchiveWitness.App.App).Assembly, "ArchiveWitness.LicensingKeys."));

    /// <summary>Starts the licence-service stand-in from stubs/ on a free port and returns the port.</summary>
    private int StartStub()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up parent folders until the script is found; if no ancestor holds it, directory
        // becomes null and the next check throws.
        while (!File.Exists(Path.Combine(directory!.FullName, "stubs", "licensing-service", "licensing_service_stub.py")))
        {
            directory = directory.Parent;
        }
        // Port 0 lets the script choose its own port, which it reports on stderr.
        var start = new ProcessStartInfo("python3", [Path.Combine(directory.FullName, "stubs", "licensing-service", "licensing_service_stub.py"), "--port", "0"])
        {
            RedirectStandardError = true
        };
        _stub = Process.Start(start)!;
        var banner = _stub.StandardError.ReadLine() ?? string.Empty;
        // The stand-in logs each request to stderr; draining it keeps the pipe from filling.
        _ = _stub.StandardError.ReadToEndAsync();
        return int.Parse(Regex.Match(banner, @"127\.0\.0\.1:(\d+)").Groups[1].Value);
    }
}
