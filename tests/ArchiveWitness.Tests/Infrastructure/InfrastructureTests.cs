using System.Diagnostics;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

public sealed class InfrastructureTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-tests-").FullName;

    private string DatabasePath => Path.Combine(_root, "ArchiveWitness.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task RegisteredArchive_ReadsBackThroughANewStore()
    {
        var archive = NewArchive("Photos");
        var catalog = new LocationAwareCatalogStore(DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        await catalog.UpsertArchiveAsync(archive, CancellationToken.None);

        var reopened = new LocationAwareCatalogStore(DatabasePath);
        await reopened.InitializeAsync(CancellationToken.None);
        var stored = Assert.Single(await reopened.GetArchivesAsync(CancellationToken.None));

        Assert.Equal((archive.Id, archive.Name, archive.RootPath), (stored.Id, stored.Name, stored.RootPath));
    }

    [Fact]
    public async Task CreatingReferences_RecordsTheSha256ThatSha256sumComputes()
    {
        var archive = NewArchive("Documents");
        Directory.CreateDirectory(Path.Combine(archive.RootPath, "sub"));
        File.WriteAllText(Path.Combine(archive.RootPath, "a.txt"), "first file\n");
        File.WriteAllBytes(Path.Combine(archive.RootPath, "sub", "b.bin"), [0, 1, 2, 255]);
        File.WriteAllText(Path.Combine(archive.RootPath, "empty.txt"), "");
        var catalog = new LocationAwareCatalogStore(DatabasePath);
        await catalog.InitializeAsync(CancellationToken.None);
        await catalog.UpsertArchiveAsync(archive, CancellationToken.None);

        var scan = new FileSystemArchiveScanService(catalog, new Sha256FileHasher(), new SystemClock());
        var summary = await scan.ScanAsync(archive, ArchiveScanOptions.InitializeArchive, new Progress<ArchiveScanProgress>(), CancellationToken.None);

        Assert.Equal(3, summary.DiscoveredFiles);
        var files = await catalog.GetFilesForArchiveAsync(archive.Id, CancellationToken.None);
        Assert.Equal(3, files.Count);
        foreach (var file in files)
        {
            var expected = Sha256sum(Path.Combine(archive.RootPath, file.RelativePath));
            Assert.Equal(expected, file.CurrentSha256?.Value);
            Assert.Equal(expected, file.ApprovedSha256?.Value);
        }
    }

    [Fact]
    public async Task PersistentJob_ReloadsAndIsInterruptedAfterARestart()
    {
        // The job store works on the catalogue's schema, so the catalogue is created first, as at
        // the program's start.
        await new LocationAwareCatalogStore(DatabasePath).InitializeAsync(CancellationToken.None);
        var jobs = new SqlitePersistentJobStore(DatabasePath);
        await jobs.InitializeAsync(CancellationToken.None);
        var now = DateTimeOffset.UtcNow;
        var job = new PersistentJobRecord(
            Guid.CreateVersion7(), "archive.verify", 1, "Verify Photos", PersistentJobState.Running, "{}",
            [Guid.NewGuid()], ["archive:photos"], 4, 2, "Starting", "Hashing", "1 of 3", "", "", 33, false,
            3, 1, 0, 300, 100, "item-2", "sub/b.bin", true, now, now, now, null, "1.0.0", Path.Combine(_root, "job.log"));
        await jobs.SaveJobAsync(job, CancellationToken.None);

        var reopened = new SqlitePersistentJobStore(DatabasePath);
        var stored = await reopened.GetJobAsync(job.Id, CancellationToken.None);
        Assert.NotNull(stored);
        Assert.Equal(
            (job.Kind, job.Name, job.State, job.TotalItems, job.CompletedItems, job.CurrentPath, job.LogFilePath),
            (stored.Kind, stored.Name, stored.State, stored.TotalItems, stored.CompletedItems, stored.CurrentPath, stored.LogFilePath));
        Assert.Equal(job.ArchiveIds, stored.ArchiveIds);

        // At the next start a job that was running is offered for resumption as Interrupted.
        Assert.Equal(1, await reopened.NormalizeInterruptedJobsAsync(now.AddMinutes(1), CancellationToken.None));
        Assert.Equal(PersistentJobState.Interrupted, (await reopened.GetJobAsync(job.Id, CancellationToken.None))!.State);
    }

    [Fact]
    public void CatalogLease_RefusesASecondHolderUntilReleased()
    {
        Assert.True(CatalogInstanceLease.TryAcquire(DatabasePath, out var first, out _));

        Assert.False(CatalogInstanceLease.TryAcquire(DatabasePath, out _, out var error));
        Assert.False(string.IsNullOrWhiteSpace(error));
        first.Dispose();
        using var second = CatalogInstanceLease.TryAcquire(DatabasePath);
        Assert.NotNull(second);
    }

    private ArchiveCatalog NewArchive(string name)
    {
        var root = Path.Combine(_root, name);
        Directory.CreateDirectory(root);
        return new ArchiveCatalog(Guid.CreateVersion7(), name, root, null, true, DateTimeOffset.UtcNow, null);
    }

    private static string Sha256sum(string path)
    {
        using var process = Process.Start(new ProcessStartInfo("sha256sum", [path]) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Split(' ')[0];
    }
}
