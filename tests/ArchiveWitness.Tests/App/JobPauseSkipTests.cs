using System.Reflection;
using System.Runtime.Loader;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Media;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

public sealed class JobPauseSkipTests
{
    /// <summary>
    /// The jobs run in a load context of their own: the program start test leaves an application
    /// and a stopped UI thread in this process, and the view model hands work to that thread
    /// whenever an application exists.
    /// </summary>
    [Fact]
    public async Task ContentScan_PausedMidReadResumesToTheEnd_AndASkippedFileIsLeftUnread()
    {
        var isolated = new IsolatedContext().LoadFromAssemblyPath(typeof(JobPauseSkipTests).Assembly.Location);
        var scenario = isolated.GetType(typeof(JobPauseSkipTests).FullName!)!
            .GetMethod(nameof(RunAsync), BindingFlags.NonPublic | BindingFlags.Static)!;
        await (Task)scenario.Invoke(null, null)!;
    }

    private static async Task RunAsync()
    {
        var root = Directory.CreateTempSubdirectory("archivewitness-jobs-").FullName;
        var archiveRoot = Directory.CreateDirectory(Path.Combine(root, "Photos")).FullName;
        for (var index = 0; index < 6; index++)
            File.WriteAllBytes(Path.Combine(archiveRoot, $"f{index}.bin"), Enumerable.Repeat((byte)index, 16 << 20).ToArray());
        try
        {
            // The classes joined as Program.cs joins them, behind an active licence.
            App.Text.OperationNoticeText.ConfigureLegacyContracts();
            var paths = new PortablePaths(Path.Combine(root, "data"));
            new PortablePathResolver().EnsureDirectories(paths);
            var clock = new Core.Services.SystemClock();
            var catalog = new LocationAwareCatalogStore(paths.DatabasePath);
            var hasher = new Sha256FileHasher();
            var media = new FfmpegMediaValidator(FfmpegToolLocator.Locate(Path.Combine(AppContext.BaseDirectory, "ffmpeg"), null), new SystemMediaProcessRunner());
            var writeAccess = new ArchiveSessionAccessState();
            var audit = new SqliteArchiveWriteAuditStore(paths.DatabasePath);
            var user = new ScriptedUser(archiveRoot);
            var licence = new LicenseState(LicenseStateKind.ActiveTrial, null, LicenseState.Unlicensed.SummaryNotice, LicenseState.Unlicensed.DetailNotice);
            var viewModel = new MainWindowViewModel(catalog, new FileSystemArchiveScanService(catalog, hasher, clock), hasher, media, user, clock, writeAccess,
                new ControlledArchiveWriteService(catalog, writeAccess, new SystemArchiveFileOperations(), audit, clock, hasher, media),
                new SqliteDuplicateDecisionService(paths.DatabasePath), new ArchiveManagementService(catalog, audit), new SqlitePersistentJobStore(paths.DatabasePath),
                new JsonApplicationSettingsStore(paths.SettingsPath), new ApplicationRestartService(() => { }), new SqlitePeerComparisonStore(paths.DatabasePath),
                null, new LicenseCapabilityGate(licence, clock), paths.LogDirectory);
            await viewModel.InitializeAsync();
            // Registered with its file list only; the checksums are saved by the job below.
            await viewModel.RegisterArchiveAsync();
            await Until(() => viewModel.UnfinishedOperationCount == 0);
            user.Confirm = true;
            var archive = viewModel.Archives.Single(item => item.Catalog is not null);
            var archiveId = archive.Catalog!.Id;

            var create = await StartAsync(viewModel, () => viewModel.CreateReferencesArchiveItemAsync(archive), viewModel.RequestJobPause);
            await Until(() => create.State == "PAUSED");
            var files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
            Assert.Contains(files, file => file.ApprovedDigest is null);
            Assert.True(create.ShowResume);

            await viewModel.ResumeJobAsync(create);
            await Until(() => create.IsCompletedOrCancelled);
            Assert.Equal("COMPLETED", create.State);
            files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
            Assert.All(files, file => Assert.NotNull(file.ApprovedDigest));

            var verifyStart = clock.UtcNow;
            var verify = await StartAsync(viewModel, () => viewModel.VerifyAllArchiveItemAsync(viewModel.Archives.Single(item => item.Catalog is not null)), viewModel.SkipCurrentJobItem);
            await Until(() => verify.IsCompletedOrCancelled);
            Assert.Equal("COMPLETED", verify.State);
            files = await catalog.GetFilesForArchiveAsync(archiveId, CancellationToken.None);
            Assert.Single(files, file => !(file.LastVerifiedAtUtc >= verifyStart));
            Assert.Equal(5, files.Count(file => file.LastVerifiedAtUtc >= verifyStart && file.ChecksumState == Core.Domain.ChecksumState.Match));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }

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
        await Until(() => acted);
        return job!;
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>The user: picks the archive folder, keeps the offered names, and answers each question as Confirm says.</summary>
    private sealed class ScriptedUser(string folder) : IUserInteractionService
    {
        public bool Confirm;
        public Task<string?> PickArchiveFolderAsync() => Task.FromResult<string?>(folder);
        public Task<string?> PromptTextAsync(string title, string message, string initialValue) => Task.FromResult<string?>(initialValue);
        public Task CopyTextAsync(string text) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string title, string message, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(Confirm);
        public Task<bool> ConfirmTypedAsync(string title, string message, string requiredText, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(false);
        public Task ShowMessageAsync(string title, string message, string buttonText = "") => Task.CompletedTask;
        public Task ShowTextDocumentAsync(string title, string text) => Task.CompletedTask;
    }

    /// <summary>Loads this folder's assemblies afresh; the runtime's own come from the default context.</summary>
    private sealed class IsolatedContext : AssemblyLoadContext
    {
        protected override Assembly? Load(AssemblyName name)
        {
            var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
