/*
 * Tests the command line that imports a checksum manifest through a saved import profile: parsing
 * its options, refusing to run without a licence, and an import run from start to end. The import
 * test builds a fresh data folder and registers a small scanned archive in it. It writes a
 * manifest in sha256sum's layout and a settings file that holds the profile, then runs the command
 * with injected paths and captured writers. Finally it checks the JSON summary on the last output
 * line, the job stored in SQLite and the imported evidence of the file that disagrees.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

[Collection(ProgramDataFolder.Name)]
public sealed class ManifestCommandLineTests : IDisposable
{
    /// <summary>
    /// The first argument of every command line below, which selects the manifest command.
    /// </summary>
    private const string Command = ManifestCommandLine.Command;
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-cli-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void Parse_ReadsOptionsAndRefusesRepeatedOptionsOrAnEmptyProfile()
    {
        var id = Guid.NewGuid().ToString();

        // The check time is turned into UTC: 10:00 at +02:00 becomes 08:00 at offset zero. The
        // manifest name is made absolute against the current directory, and the bare
        // --record-missing flag sets the last field to true.
        var options = ManifestCommandLine.Parse(
            [Command, id, "--manifest", "list.sha256", "--check-time", "2024-03-05T10:00:00+02:00", "--record-missing"]);

        Assert.Equal(
            new ManifestCommandLineOptions(Guid.Parse(id), Path.GetFullPath("list.sha256"), new DateTimeOffset(2024, 3, 5, 8, 0, 0, TimeSpan.Zero), true),
            options);
        // A repeated flag is refused, and the message names the repeated option.
        var repeated = Assert.Throws<ArgumentException>(() => ManifestCommandLine.Parse([Command, id, "--record-missing", "--record-missing"]));
        Assert.Contains("--record-missing", repeated.Message);
        // The empty Guid is refused as a profile id.
        Assert.Throws<ArgumentException>(() => ManifestCommandLine.Parse([Command, Guid.Empty.ToString()]));
        // A check time without an offset could mean any zone, so it is refused.
        Assert.Throws<ArgumentException>(() => ManifestCommandLine.Parse([Command, id, "--check-time", "2024-03-05T10:00:00"]));
    }

    [Fact]
    public async Task RunAsync_WithoutALicence_ExitsWith4()
    {
        // The program's own start: its data folder and its licence state, which holds no licence.
        Assert.Equal(4, await ManifestCommandLine.RunAsync([Command, Guid.NewGuid().ToString()]));
    }

    [Fact]
    public async Task RunAsync_BehindTheLicence_ImportsAManifestAsAJob()
    {
        var paths = new PortablePaths(Path.Combine(_root, "data"));
        // EnsureDirectories creates the data folder layout, so the database and settings paths
        // below can be written.
        new PortablePathResolver().EnsureDirectories(paths);
        var archiveRoot = Path.Combine(_root, "archive");
        Directory.CreateDirectory(Path.Combine(archiveRoot, "sub"));
        File.WriteAllText(Path.Combine(archiveRoot, "a.txt"), "first file\n");
        File.WriteAllBytes(Path.Combine(archiveRoot, "sub", "b.bin"), [0, 1, 2, 255]);
        File.WriteAllText(Path.Combine(archiveRoot, "c.txt"), "third file\n");
        var archive = new ArchiveCatalog(Guid.CreateVersion7(), "Archive", archiveRoot, null, true, DateTimeOffset.UtcNow, null);
        var catalog = new LocationAwareCatalogStore(paths.DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        await InfrastructureTests.RegisterAsync(catalog, new FileSystemArchiveScanService(catalog, new Sha256FileHasher(), new SystemClock()), archive);
        // Two lines agree with the files, the third names a digest that c.txt does not have.
        var manifestPath = Path.Combine(_root, "external.sha256");
        // Both sha256sum line forms appear here: two spaces before the text-mode name a.txt, and "
        // *" before the binary-mode name sub/b.bin, which also carries a subfolder.
        File.WriteAllText(manifestPath, string.Join('\n',
            $"{Sha256(Path.Combine(archiveRoot, "a.txt"))}  a.txt",
            $"{Sha256(Path.Combine(archiveRoot, "sub", "b.bin"))} *sub/b.bin",
            $"{new string('0', 64)}  c.txt") + "\n");
        // The lines carry no algorithm tag, so AmbiguousAlgorithm tells the import to read them as
        // SHA-256.
        var profile = new ManifestImportProfile(
            Guid.NewGuid(), archive.Id, "External checks", manifestPath, ManifestImportMode.ImportExternalResults,
            ManifestCoverage.ExactMatch, [], AmbiguousAlgorithm: FileDigestAlgorithm.Sha256);
        await new JsonApplicationSettingsStore(paths.SettingsPath).SaveAsync(
            ApplicationSettings.Defaults with { ManifestImportProfiles = [profile] });
        var output = new StringWriter();
        var errors = new StringWriter();

        // The injected paths factory points the run at this test's data folder instead of the
        // program's own.
        var exit = await ManifestCommandLine.RunAsync(
            [Command, profile.Id.ToString(), "--check-time", "2024-03-05T10:00:00Z"],
            () => paths,
            _ => Task.CompletedTask,
            output,
            errors);

        // The run may finish with or without failures. Including the error writer in the message
        // shows why it ended with any other code.
        Assert.True(exit is 0 or 1, $"exit {exit}: {errors}");
        // Only the last output line is parsed, as the JSON summary that holds the Failed, Log and
        // JobId fields.
        using var summary = JsonDocument.Parse(output.ToString().Trim().Split('\n')[^1]);
        var failed = summary.RootElement.GetProperty("Failed").GetInt64();
        // The exit code follows the summary: 0 when Failed is 0, otherwise 1.
        Assert.Equal(failed == 0 ? 0 : 1, exit);
        var log = File.ReadAllText(summary.RootElement.GetProperty("Log").GetString()!);
        Assert.Contains("c.txt", log);
        var job = await new SqlitePersistentJobStore(paths.DatabasePath)
            .GetJobAsync(summary.RootElement.GetProperty("JobId").GetGuid(), CancellationToken.None);
        Assert.NotNull(job);
        // The total of 3 equals the three lines of the manifest.
        Assert.Equal(3, job.TotalItems);
        // The job's state follows the same split: CompletedWithFindings when nothing failed,
        // otherwise CompletedWithErrors.
        Assert.Equal(failed == 0 ? PersistentJobState.CompletedWithFindings : PersistentJobState.CompletedWithErrors, job.State);
        // The disagreeing external check stands in c.txt's evidence, beside its own reference.
        var third = (await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None)).Single(file => file.RelativePath == "c.txt");
        Assert.Contains(
            await catalog.GetFileDigestObservationsAsync(third.Id, CancellationToken.None),
            observation => observation.Provenance == DigestEvidenceProvenance.Imported && observation.Digest == new string('0', 64));
    }

    /// <summary>
    /// Produces lowercase hex of the whole file's SHA-256, the form sha256sum writes.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
}
