using Avalonia;
using Avalonia.Headless;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Media;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;

namespace ArchiveWitness.Tests;

/// <summary>
/// The program's view models, joined as Program.cs joins them behind an active licence, run in a
/// headless Avalonia application of the program's App, as in the program. Each run gets an
/// application of its own, set up from BuildAvaloniaApp and taken down after it; the session's
/// thread ends with the test process. Tests that use it share the collection of the program start's
/// test, so the two never run Avalonia at once.
/// </summary>
internal static class ProgramViewModels
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(ProgramViewModels));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task RunAsync(Func<Task> test) => Session.Dispatch(async () =>
    {
        await test();
        return true;
    }, CancellationToken.None);

    /// <summary>Builds and initializes the main window's view model on the data folder.</summary>
    public static async Task<MainWindowViewModel> StartAsync(IUserInteractionService interaction, string dataFolder)
    {
        var paths = new PortablePaths(dataFolder);
        new PortablePathResolver().EnsureDirectories(paths);
        var clock = new SystemClock();
        var catalog = new LocationAwareCatalogStore(paths.DatabasePath);
        var hasher = new Sha256FileHasher();
        var media = new FfmpegMediaValidator(FfmpegToolLocator.Locate(Path.Combine(AppContext.BaseDirectory, "ffmpeg"), null), new SystemMediaProcessRunner());
        var writeAccess = new ArchiveSessionAccessState();
        var audit = new SqliteArchiveWriteAuditStore(paths.DatabasePath);
        var licence = new LicenseState(LicenseStateKind.ActiveTrial, null, LicenseState.Unlicensed.SummaryNotice, LicenseState.Unlicensed.DetailNotice);
        var viewModel = new MainWindowViewModel(catalog, new FileSystemArchiveScanService(catalog, hasher, clock), hasher, media, interaction, clock, writeAccess,
            new ControlledArchiveWriteService(catalog, writeAccess, new SystemArchiveFileOperations(), audit, clock, hasher, media),
            new SqliteDuplicateDecisionService(paths.DatabasePath), new ArchiveManagementService(catalog, audit), new SqlitePersistentJobStore(paths.DatabasePath),
            new JsonApplicationSettingsStore(paths.SettingsPath), new ApplicationRestartService(() => { }), new SqlitePeerComparisonStore(paths.DatabasePath),
            null, new LicenseCapabilityGate(licence, clock), paths.LogDirectory);
        await viewModel.InitializeAsync();
        return viewModel;
    }

    /// <summary>Lets the application run until the condition holds, for at most 60 seconds.</summary>
    public static async Task UntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        do await Task.Delay(20);
        while (!condition() && DateTime.UtcNow < deadline);
        Assert.True(condition());
    }
}

/// <summary>
/// The user: picks the queued archive folders, keeps the offered names, answers each question and
/// review as Confirm says and notes each message.
/// </summary>
internal class ScriptedUser : IUserInteractionService
{
    public Queue<string> Folders { get; } = new();
    public bool Confirm { get; set; } = true;
    public List<string> Messages { get; } = [];
    /// <summary>The archive settings dialog's choice, and what the clone dialog is filled with.</summary>
    public ArchiveSettingsAction? SettingsAction { get; set; }
    public ArchiveCloneInput? Clone { get; set; }
    public List<string> Documents { get; } = [];
    public Task<string?> PickArchiveFolderAsync() => Task.FromResult<string?>(Folders.Dequeue());
    public Task<string?> PromptTextAsync(string title, string message, string initialValue) => Task.FromResult<string?>(initialValue);
    public Task CopyTextAsync(string text) => Task.CompletedTask;
    public Task<bool> ConfirmAsync(string title, string message, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(Confirm);
    public Task<bool> ConfirmTypedAsync(string title, string message, string requiredText, string primaryButtonText, string secondaryButtonText = "") => Task.FromResult(Confirm);
    public Task ShowMessageAsync(string title, string message, string buttonText = "")
    {
        Messages.Add($"{title}: {message}");
        return Task.CompletedTask;
    }
    public Task ShowTextDocumentAsync(string title, string text)
    {
        Documents.Add(text);
        return Task.CompletedTask;
    }
    public Task<ArchiveSettingsAction?> ChooseArchiveSettingsActionAsync(ArchiveSettingsContext context) => Task.FromResult(SettingsAction);
    public Task<ArchiveCloneInput?> ConfigureCloneAsync(string sourceName, string sourceRoot, FileScopePolicy sourceScope) => Task.FromResult(Clone);
    public Task<bool> ReviewSyncCopyAsync(IArchiveSyncCopyPlan plan, ArchiveCatalog left, ArchiveCatalog right, string scope) => Task.FromResult(Confirm);
    /// <summary>Off Windows there is no recycle bin: the user types DELETE and deletes permanently.</summary>
    public Task<ArchiveDeleteMode?> ReviewArchiveRemovalAsync(IArchiveRemovalPlan plan, string archiveName, string folder, bool entireFolder, bool supportsRecycleBin)
        => Task.FromResult<ArchiveDeleteMode?>(Confirm ? ArchiveDeleteMode.Permanent : null);
}
