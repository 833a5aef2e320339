using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

[Collection(ProgramDataFolder.Name)]
public sealed class JobPauseSkipTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-jobs-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public Task ContentScan_PausedMidReadResumesToTheEnd_AndASkippedFileIsLeftUnread() => ProgramViewModels.RunAsync(async () =>
    {
        var archiveRoot = Directory.CreateDirectory(Path.Combine(_root, "Photos")).FullName;
        for (var index = 0; index < 6; index++)
            File.WriteAllBytes(Path.Combine(archiveRoot, $"f{index}.bin"), Enumerable.Repeat((byte)index, 16 << 20).ToArray());
        var user = new ScriptedUser { Confirm = false };
        user.Folders.Enqueue(archiveRoot);
        var viewModel = await ProgramViewModels.StartAsync(user, Path.Combine(_root, "data"));
        var catalog = new LocationAwareCatalogStore(Path.Combine(_root, "data", "ArchiveWitness.db"));
        // Registered with its file list only; the checksums are saved by the job below.
        await viewModel.RegisterArchiveAsync();
        await ProgramViewModels.UntilAsync(() => viewModel.Jobs.SingleOrDefault()?.IsCompletedOrCancelled == true);
        Assert.Contains("Added 6 file locations to the archive.", viewModel.Jobs.Single().CurrentFile);
        user.Confirm = true;
        var archive = viewModel.Archives.Single(item => item.Catalog is not null);
        var archiveId = archive.Catalog!.Id;

        var create = await StartAsync(viewModel, () => viewModel.CreateReferencesArchiveItemAsync(archive), viewModel.RequestJobPause);
        await ProgramViewModels.UntilAsync(() => create.State == "PAUSED");
        var files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
        Assert.Contains(files, file => file.ApprovedDigest is null);
        Assert.True(create.ShowResume);

        await viewModel.ResumeJobAsync(create);
        await ProgramViewModels.UntilAsync(() => create.IsCompletedOrCancelled);
        Assert.Equal("COMPLETED", create.State);
        files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
        Assert.All(files, file => Assert.NotNull(file.ApprovedDigest));

        var verifyStart = DateTimeOffset.UtcNow;
        var verify = await StartAsync(viewModel, () => viewModel.VerifyAllArchiveItemAsync(viewModel.Archives.Single(item => item.Catalog is not null)), viewModel.SkipCurrentJobItem);
        await ProgramViewModels.UntilAsync(() => verify.IsCompletedOrCancelled);
        Assert.Equal("COMPLETED", verify.State);
        files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
        Assert.Single(files, file => !(file.LastVerifiedAtUtc >= verifyStart));
        Assert.Equal(5, files.Count(file => file.LastVerifiedAtUtc >= verifyStart && file.ChecksumState == Core.Domain.ChecksumState.Match));
    });

    /// <summary>Starts a job as its button does and acts on its card once it reads a file.</summary>
    private static async Task<JobRowViewModel> StartAsync(MainWindowViewModel viewModel, Func<Task> start, Action<JobRowViewModel> whileReading)
    {
        JobRowViewModel? job = null;
        var acted = false;
        viewModel.Jobs.CollectionChanged += (_, change) =>
        {
            if (job is not null || change.NewItems?.OfType<JobRowViewModel>().FirstOrDefault(item => item.IsQueued) is not { } added) return;
            job = added;
            job.PropertyChanged += (_, _) =>
            {
                if (acted || job.State != "RUNNING" || job.CurrentPath?.EndsWith(".bin", StringComparison.Ordinal) != true) return;
                acted = true;
                whileReading(job);
            };
        };
        await start();
        await ProgramViewModels.UntilAsync(() => acted);
        return job!;
    }
}
