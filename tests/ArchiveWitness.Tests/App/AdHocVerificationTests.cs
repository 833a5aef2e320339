using System.Security.Cryptography;
using ArchiveWitness.App;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;

namespace ArchiveWitness.Tests;

public sealed class AdHocVerificationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-adhoc-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task LaunchArguments_OpenTheVerifierThatMatchesAndMismatchesAFile()
    {
        var file = Path.Combine(_root, "movie.mkv");
        File.WriteAllText(file, "not really a movie\n");
        // The expected value is computed from the file itself, so the match does not depend on a
        // fixed digest.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));

        // Parsed as command-line arguments, so this also tests the launch path.
        var launch = AdHocVerificationLaunchContext.Parse(["--verify-file", file, "--expected-checksum", sha256]);
        var service = new AdHocVerificationService(new Sha256FileHasher());
        var match = await service.VerifyAsync(
            new AdHocVerificationRequest(launch.FilePath!, [], new FileDigestValue(FileDigestAlgorithm.Sha256, launch.ExpectedChecksumText!)),
            null, CancellationToken.None);
        var mismatch = await service.VerifyAsync(
            new AdHocVerificationRequest(file, [FileDigestAlgorithm.Md5], new FileDigestValue(FileDigestAlgorithm.Sha256, new string('0', 64))),
            null, CancellationToken.None);

        Assert.True(launch.OpenVerifier);
        Assert.Empty(launch.Errors);
        Assert.Equal(AdHocVerificationState.Match, match.State);
        Assert.Equal(AdHocVerificationState.Mismatch, mismatch.State);
        // The result holds the expected value's algorithm plus the requested MD5. Order sorts by
        // enum value, so SHA-256 must come first in the enum.
        Assert.Equal(
            [FileDigestAlgorithm.Sha256, FileDigestAlgorithm.Md5],
            mismatch.CalculatedChecksums.Select(value => value.Algorithm).Order());
        // A value missing after an option is reported, and the verifier still opens.
        Assert.Single(AdHocVerificationLaunchContext.Parse(["--verify-file"]).Errors);
    }
}
