/*
 * Starts the desktop program: Main either runs a command-line import or starts the Avalonia
 * lifetime with App. App prepares the data paths and takes an exclusive lease on the catalog
 * database. It then builds stores and services that share that database path and wires them into
 * one main window and its view model. Once the window opens, startup work runs in a fixed order.
 * Activation arguments forwarded by later launches wait for that work before they are handled.
 * Fields keep what this instance owns so the Exit handler can release it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.App.Views;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Infrastructure.Files;
using ArchiveWitness.Infrastructure.Media;
using ArchiveWitness.Infrastructure.Persistence;
using ArchiveWitness.Infrastructure.Portable;
using ArchiveWitness.Infrastructure.Scanning;
using System.Text.Json;

namespace ArchiveWitness.App;

public sealed class App : Application
{
    /// <summary>
    /// Held from a successful lease until Exit; while it is held, other launches against the same
    /// database are refused.
    /// </summary>
    private CatalogInstanceLease? _catalogInstanceLease;
    private SingleInstanceActivationChannel? _activationChannel;
    /// <summary>
    /// Created together with the licence manager and kept only so Exit can dispose it.
    /// </summary>
    private HttpClient? _licensingHttpClient;
    private SystemMediaProcessRunner? _mediaProcessRunner;
    /// <summary>
    /// Stays null until the main window has opened and startup work has finished.
    /// </summary>
    private DispatcherTimer? _perpetualStatusTimer;

    public override void Initialize()
    {
        // Runs before XAML loading so legacy operation text resolves through the resource lookup
        // before any view or service asks for it.
        OperationNoticeText.ConfigureLegacyContracts();
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Serves both the launch's own arguments and arguments forwarded from later launches. The
    /// window is always brought forward. The verifier opens only when the parsed arguments ask for
    /// it and the licence capability check returns true.
    /// </summary>
    private static async Task HandleActivationAsync(
        MainWindow window,
        MainWindowViewModel viewModel,
        IReadOnlyList<string> arguments)
    {
        // A minimized window is restored first so that activation leaves it visible.
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        var launchContext = AdHocVerificationLaunchContext.Parse(arguments);
        if (launchContext.OpenVerifier &&
            await viewModel.EnsureLicenseCapabilityAsync(LicenseCapability.AdHocChecksumVerification))
        {
            window.OpenAdHocVerification(launchContext);
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime is handled; under any other lifetime no window, lease
        // or service is created.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return;
        }

        // Null Args become an empty array, so the Length check and argument parsing below need no
        // null case.
        var arguments = desktop.Args ?? System.Array.Empty<string>();
        PortablePaths paths;
        try
        {
            // A failure here happens before any lease is taken, so the failure window has nothing
            // to release.
            paths = ApplicationPaths.Prepare();
        }
        catch (Exception exception)
        {
            ShowStartFailure(desktop, exception);
            return;
        }
        // A refused lease means another process holds the catalog; this copy hands its launch
        // arguments to that copy, and otherwise only shows a message and shuts down. It creates no
        // activation channel or store.
        if (!CatalogInstanceLease.TryAcquire(paths.DatabasePath, out var catalogInstanceLease, out _))
        {
            // Arguments that the running copy received are handled there, so this copy leaves
            // without a message.
            if (arguments.Length > 0 && SingleInstanceActivationChannel.TrySend(paths.DatabasePath, arguments))
            {
                // With no main window and explicit shutdown mode, the lifetime stays up until the
                // posted Shutdown runs after framework initialization completes.
                desktop.MainWindow = null;
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                base.OnFrameworkInitializationCompleted();
                Dispatcher.UIThread.Post(() => desktop.Shutdown());
                return;
            }

            // This window only hosts the message; it gets no services or view model, and Shutdown
            // follows once the message is dismissed.
            var blockedWindow = new MainWindow();
            blockedWindow.Opened += async (_, _) =>
            {
                var interaction = new AvaloniaUserInteractionService(blockedWindow);
                await interaction.ShowMessageAsync(
                    Text.App_Startup.OnFrameworkInitializationCompleted_ArchiveWitnessIsAlready_Text,
                    new UserDialogContent(Text.App_Startup.OnFrameworkInitializationCompleted_AnotherCopyOfArchive_Text,
                        string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.App_Startup.OnFrameworkInitializationCompleted_DataFileInUse_Text, paths.DatabasePath)));
                desktop.Shutdown();
            };
            desktop.MainWindow = blockedWindow;
            base.OnFrameworkInitializationCompleted();
            return;
        }
        // Created only after the lease is held, so one process at a time listens for forwarded
        // arguments for a given database path.
        var activationChannel = SingleInstanceActivationChannel.Create(paths.DatabasePath);
        _catalogInstanceLease = catalogInstanceLease;
        _activationChannel = activationChannel;
        // The callback ends the lifetime; the Exit handler below then starts any requested
        // replacement.
        var restart = new ApplicationRestartService(() => desktop.Shutdown());
        // Exit releases everything this instance owns, including the lease, so a later launch can
        // acquire it. Each field is nulled to keep a repeated Exit harmless. A requested restart
        // starts the new copy only once the lease is released.
        desktop.Exit += (_, _) =>
        {
            _mediaProcessRunner?.Dispose();
            _mediaProcessRunner = null;
            _activationChannel?.Dispose();
            _activationChannel = null;
            _catalogInstanceLease?.Dispose();
            _catalogInstanceLease = null;
            _perpetualStatusTimer?.Stop();
            _perpetualStatusTimer = null;
            _licensingHttpClient?.Dispose();
            _licensingHttpClient = null;
            restart.StartReplacementIfRequested();
        };

        // Passed to the log compressor as the start of the current session.
        var sessionStartedAtUtc = DateTimeOffset.UtcNow;
        MainWindow window;
        MainWindowViewModel viewModel;
        // Any failure building stores, services or the view model ends in a blocking message
        // window and shutdown instead of an unhandled startup crash.
        try
        {
            var clock = new SystemClock();
            var settingsStore = new JsonApplicationSettingsStore(paths.SettingsPath);
            // The ffmpeg tools are chosen once per process; a changed choice in the settings asks
            // for a restart.
            var startupSettings = settingsStore.LoadAsync().GetAwaiter().GetResult();
            var catalog = new LocationAwareCatalogStore(paths.DatabasePath);
            var fileHasher = new Sha256FileHasher();
            _mediaProcessRunner = new SystemMediaProcessRunner();
            // Looks for an ffmpeg folder next to the executable and passes the settings override
            // along; the locator decides between them.
            var mediaValidator = new FfmpegMediaValidator(
                FfmpegToolLocator.Locate(Path.Combine(AppContext.BaseDirectory, "ffmpeg"), startupSettings.FfmpegDirectoryOverride),
                _mediaProcessRunner);
            // The HttpClient comes back through the out parameter so Exit can dispose it.
            var licenseManager = ApplicationLicensing.Create(clock, out var licensingHttpClient);
            _licensingHttpClient = licensingHttpClient;
            var fileFinder = new FileFinderService(catalog);
            // The window's dispose callback captures this local, not the field, so the callback
            // still reaches the runner after Exit nulls the field.
            var runner = _mediaProcessRunner;
            window = new MainWindow(new AdHocVerificationService(fileHasher), fileFinder, () => runner.Dispose());
            // One access state is shared by the view model and the controlled write service, so
            // both see the same session write access.
            var writeAccess = new ArchiveSessionAccessState();
            // The same audit store is passed to the write service and to the management service.
            var auditStore = new SqliteArchiveWriteAuditStore(paths.DatabasePath);
            var interaction = new AvaloniaUserInteractionService(window, fileFinder, paths.DataRoot);
            viewModel = new MainWindowViewModel(
                catalog,
                new FileSystemArchiveScanService(catalog, fileHasher, clock),
                fileHasher,
                mediaValidator,
                interaction,
                clock,
                writeAccess,
                new ControlledArchiveWriteService(catalog, writeAccess, new SystemArchiveFileOperations(), auditStore, clock, fileHasher, mediaValidator),
                new SqliteDuplicateDecisionService(paths.DatabasePath),
                new ArchiveManagementService(catalog, auditStore),
                new SqlitePersistentJobStore(paths.DatabasePath),
                settingsStore,
                restart,
                new SqlitePeerComparisonStore(paths.DatabasePath),
                licenseManager,
                // Unlicensed until InitializeAsync loads the licence state through the manager.
                new LicenseCapabilityGate(LicenseState.Unlicensed, clock),
                paths.LogDirectory);
            // Attached here because the interaction service had to exist before the view model it
            // now refers to.
            interaction.AttachUsageTips(viewModel);
        }
        catch (Exception exception)
        {
            ShowStartFailure(desktop, exception);
            return;
        }
        // The DataContext is set only after every service was built without an exception.
        window.DataContext = viewModel;

        // Forwarded activations arriving during startup wait on this task. Asynchronous
        // continuations keep them from running inside TrySetResult, so the launch's own activation
        // below is started first.
        var startupCompleted = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The channel event may fire off the UI thread; posting moves the handling onto it.
        activationChannel.ArgumentsReceived += received => Dispatcher.UIThread.Post(async () =>
        {
            await startupCompleted.Task;
            await HandleActivationAsync(window, viewModel, received);
        });

        desktop.MainWindow = window;
        window.Opened += async (_, _) =>
        {
            // Each step is awaited before the next. The order is: load state, offer licensing,
            // then the first-run or file-association prompt, then archive checks, job resume and
            // the online refresh.
            await viewModel.InitializeAsync();
            await viewModel.OfferLicensingAtStartupAsync();
            if (viewModel.ShouldShowUsageTips(UsageTipCategories.InitialArchive))
            {
                // On a first run the onboarding pages come before the tips.
                await new OnboardingDialog().ShowDialog<bool?>(window);
                window.StartInitialUsageTips();
            }
            else if (ApplicationPaths.IsInstalled &&
                     viewModel.ShouldOfferChecksumFileAssociationPrompt)
            {
                var interaction = new AvaloniaUserInteractionService(window);
                bool openDefaultApps = await interaction.ConfirmAsync(
                    Text.App_Startup.OnFrameworkInitializationCompleted_OpenChecksumFilesWith_Text,
                    Text.App_Startup.OnFrameworkInitializationCompleted_ArchiveWitnessCanOpen_Text,
                    Text.App_Startup.OnFrameworkInitializationCompleted_ChooseArchiveWitnessDefaults_Text,
                    Text.App_Startup.OnFrameworkInitializationCompleted_NotNow_Text);
                // Runs whichever button was chosen, before any settings page is opened.
                await viewModel.CompleteChecksumFileAssociationPromptAsync();
                if (openDefaultApps &&
                    !await interaction.OpenChecksumFileAssociationSettingsAsync())
                {
                    await interaction.ShowMessageAsync(
                        Text.App_Startup.OnFrameworkInitializationCompleted_DefaultAppsCouldNot_Text,
                        Text.App_Startup.OnFrameworkInitializationCompleted_OpenWindowsSettingsApps_Text);
                }
            }
            await viewModel.ValidateArchiveIdentitiesAtStartupAsync();
            await viewModel.OfferToLocateSelectedArchiveAsync();
            await viewModel.OfferToResumeIncompleteJobsAsync();
            await viewModel.RefreshOnlineArchivesAtStartupAsync();
            // Started only after startup work; Exit stops it and drops the reference.
            _perpetualStatusTimer = new DispatcherTimer { Interval = System.TimeSpan.FromDays(1) };
            _perpetualStatusTimer.Tick += async (_, _) => await viewModel.RefreshPerpetualLicenseStatusAsync();
            _perpetualStatusTimer.Start();
            if (viewModel.CurrentSettings.Logging.CompressPreviousSessionLogs)
            {
                // The task is discarded and runs without cancellation; its outcome is not observed
                // here.
                _ = PreviousSessionLogCompressor.CompressAsync(
                    paths.LogDirectory,
                    sessionStartedAtUtc,
                    System.TimeSpan.FromSeconds(5),
                    CancellationToken.None);
            }

            // Releases any waiting forwarded activations before this launch's own arguments are
            // handled.
            startupCompleted.TrySetResult();
            await HandleActivationAsync(window, viewModel, arguments);
        };
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Shows why the program could not start in a blocking message window, then shuts down.
    /// </summary>
    private void ShowStartFailure(IClassicDesktopStyleApplicationLifetime desktop, Exception exception)
    {
        // Both callers return right after this, so the blocked window is the only window the
        // lifetime gets.
        var blockedWindow = new MainWindow();
        blockedWindow.Opened += async (_, _) =>
        {
            var interaction = new AvaloniaUserInteractionService(blockedWindow);
            await interaction.ShowMessageAsync(
                Text.App_Startup.OnFrameworkInitializationCompleted_ArchiveWitnessCouldNot_Text,
                new UserDialogContent(Text.App_Startup.OnFrameworkInitializationCompleted_ArchiveWitnessDidNot_Text,
                    exception.Message));
            desktop.Shutdown();
        };
        desktop.MainWindow = blockedWindow;
        base.OnFrameworkInitializationCompleted();
    }

}

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // For the import flag no Avalonia app is built, and the import's result becomes the
        // process exit code; otherwise the lifetime's exit code is returned.
        return args.FirstOrDefault() == "--import-external-checks"
            ? ManifestCommandLine.RunAsync(args).GetAwaiter().GetResult()
            : BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();
}
