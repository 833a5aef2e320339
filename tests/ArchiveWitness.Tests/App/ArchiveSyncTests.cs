using Avalonia;
using Avalonia.Headless;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;
using Microsoft.Data.Sqlite;

namespace ArchiveWitness.Tests;

/// <summary>
/// Copy additions and make a side's version desired, run from the comparison workbench as its
/// buttons run them, behind an active licence, with the classes joined as Program.cs joins them.
/// The view models run on a headless Avalonia dispatcher of their own; the collection keeps them
/// apart from the program start's test.
/// </summary>
[Collection(ProgramDataFolder.Name)]
public sealed class ArchiveSyncTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("archivewitness-sync-").FullName;
    private readonly Interaction _interaction = new();

    /// <summary>
    /// Each dispatch runs in an Avalonia application of its own, set up from BuildAvaloniaApp and
    /// taken down after it; the session's thread ends with the test process.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(ArchiveSyncTests));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public Task CopyAdditions_CopiesTheSelectedFileAndCataloguesIt() => RunAsync(async (viewModel, workbench, right) =>
    {
        workbench.SetSelectedRows([workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "sub/b.txt")]);
        // The user clicks once the button is enabled.
        await UntilAsync(() => workbench.CanCopyAdditions);

        await workbench.CopyAdditionsCommand.ExecuteAsync(null);
        var job = await FinishedJobAsync(viewModel, string.Format(App.Text.Comparison_ArchiveSync.SyncCopy_QueueSyncCopies_Sync_Text, "L", "R"));

        Assert.Empty(_interaction.Messages);
        Assert.Equal("COMPLETED", job.State);
        Assert.Equal("only left\n", File.ReadAllText(Path.Combine(_root, "R", "sub", "b.txt")));
        var copied = Assert.Single(
            await new LocationAwareCatalogStore(Path.Combine(_root, "data", "ArchiveWitness.db")).GetFilesForArchiveAsync(right, CancellationToken.None),
            file => file.RelativePath == "sub/b.txt");
        Assert.Equal(PresenceState.Present, copied.PresenceState);
        Assert.Equal(LocationRole.Expected, copied.LocationRole);
    });

    [Fact]
    public Task MakeLeftDesiredOnRight_ReportsSuccessAndRefreshesTheComparison() => RunAsync(async (viewModel, workbench, _) =>
    {
        var differing = workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "c.txt");
        workbench.SetSelectedRows([differing]);
        await UntilAsync(() => workbench.MakeLeftDesiredOnRightCommand.CanExecute(null));

        await workbench.MakeLeftDesiredOnRightCommand.ExecuteAsync(null);
        var job = await FinishedJobAsync(viewModel, "c.txt");

        // No "could not change" message; the workbench shows the job's result and has reloaded the
        // row, whose right side now holds the left version's checksum as its reference.
        Assert.Empty(_interaction.Messages);
        Assert.Equal(job.CurrentFile, workbench.StatusMessage);
        var refreshed = workbench.Results.Single(row => row.Row.Left.File?.RelativePath == "c.txt");
        Assert.Equal(refreshed.Row.Left.File!.ActiveReferences, refreshed.Row.Right.File!.ActiveReferences);
    });

    /// <summary>
    /// Registers archives L and R (R lacks sub/b.txt and holds another c.txt), enables file changes
    /// on R, links the two and opens the workbench on the link's comparison.
    /// </summary>
    private async Task RunAsync(Func<MainWindowViewModel, ComparisonWorkbenchViewModel, Guid, Task> test)
    {
        await Session.Dispatch(async () =>
        {
            foreach (var (path, text) in new[] { ("L/a.txt", "same\n"), ("R/a.txt", "same\n"), ("L/sub/b.txt", "only left\n"), ("L/c.txt", "left\n"), ("R/c.txt", "right!\n") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, path))!);
                File.WriteAllText(Path.Combine(_root, path), text);
            }
            var paths = new PortablePaths(Path.Combine(_root, "data"));
            new PortablePathResolver().EnsureDirectories(paths);
            var clock = new SystemClock();
            var catalog = new LocationAwareCatalogStore(paths.DatabasePath);
            var hasher = new Sha256FileHasher();
            var writeAccess = new ArchiveSessionAccessState();
            var audit = new SqliteArchiveWriteAuditStore(paths.DatabasePath);
            var peers = new SqlitePeerComparisonStore(paths.DatabasePath);
            var viewModel = new MainWindowViewModel(
                catalog, new FileSystemArchiveScanService(catalog, hasher, clock), hasher, null, _interaction, clock, writeAccess,
                new ControlledArchiveWriteService(catalog, writeAccess, new SystemArchiveFileOperations(), audit, clock, hasher, null),
                new SqliteDuplicateDecisionService(paths.DatabasePath), new ArchiveManagementService(catalog, audit),
                new SqlitePersistentJobStore(paths.DatabasePath), new JsonApplicationSettingsStore(paths.SettingsPath), null, peers,
                null, new LicenseCapabilityGate(new LicenseState(LicenseStateKind.ActivePerpetual, null, default, default), clock),
                paths.LogDirectory);
            await viewModel.InitializeAsync();
            foreach (var name in new[] { "L", "R" })
            {
                _interaction.Folders.Enqueue(Path.Combine(_root, name));
                _interaction.Names.Enqueue(name);
                await viewModel.RegisterArchiveAsync();
                await FinishedJobAsync(viewModel, "— " + name);
            }
            var left = viewModel.Archives.Single(archive => archive.Name == "L");
            var right = viewModel.Archives.Single(archive => archive.Name == "R");
            await viewModel.SetArchiveWriteModeAsync(right, true);
            var linkId = Guid.CreateVersion7();
            await peers.SaveLinkAsync(
                new PeerArchiveLink(linkId, left.Id!.Value, right.Id!.Value, "L, R", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow),
                [new PeerSubtreeMapping(Guid.CreateVersion7(), linkId, 0, "**", "**")],
                CancellationToken.None);
            var workbench = viewModel.CreatePeerComparisonWorkbench(left);
            await workbench.InitializeAsync();
            await UntilAsync(() => !workbench.IsBusy && workbench.Results.Count == 3);
            Assert.Empty(_interaction.Messages);
            await test(viewModel, workbench, right.Id!.Value);
            await workbench.DisposeAsync();
            return true;
        }, CancellationToken.None);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Waits for the job whose name holds the text to be queued and to finish.</summary>
    private static async Task<JobRowViewModel> FinishedJobAsync(MainWindowViewModel viewModel, string name)
    {
        await UntilAsync(() => viewModel.Jobs.Any(job => job.Name.Contains(name) && !job.RetainsExecutionState));
        return viewModel.Jobs.Single(job => job.Name.Contains(name));
    }

    /// <summary>Waits on the dispatcher until the condition holds, for at most 30 seconds.</summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        do await Task.Delay(50);
        while (!condition() && DateTime.UtcNow < deadline);
        Assert.True(condition());
    }

    /// <summary>The user's answers: the queued folders and names, and yes to every confirmation.</summary>
    private sealed class Interaction : IUserInteractionService
    {
        public Queue<string> Folders { get; } = new();
        public Queue<string> Names { get; } = new();
        public List<string> Messages { get; } = [];
        public Task<string?> PickArchiveFolderAsync() => Task.FromResult<string?>(Folders.Dequeue());
        public Task<string?> PromptTextAsync(string title, string message, string initialValue) => Task.FromResult<string?>(Names.Dequeue());
        public Task CopyTextAsync(string text) => Task.CompletedTask;
        public Task<bool> ConfirmAsync(string title, string message, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(true);
        public Task<bool> ConfirmTypedAsync(string title, string message, string requiredText, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(true);
        public Task ShowMessageAsync(string title, string message, string buttonText = "")
        {
            Messages.Add($"{title}: {message}");
            return Task.CompletedTask;
        }
        public Task ShowTextDocumentAsync(string title, string text) => Task.CompletedTask;
        public Task<bool> ReviewSyncCopyAsync(IArchiveSyncCopyPlan plan, ArchiveCatalog left, ArchiveCatalog right, string scope) => Task.FromResult(true);
    }
}
