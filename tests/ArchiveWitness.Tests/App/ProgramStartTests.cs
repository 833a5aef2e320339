using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using ArchiveWitness.App;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.App.Views;

namespace ArchiveWitness.Tests;

/// <summary>
/// Shares the data folder beside the test assembly with the command line's licence test, so the
/// two never hold its lease at once.
/// </summary>
[Collection(ProgramDataFolder.Name)]
public sealed class ProgramStartTests
{
    [Fact]
    public void Start_OpensTheMainWindowReadyWithAnEmptyArchiveList()
    {
        // The program's App runs on a thread of its own, which becomes its UI thread.
        Exception? failure = null;
        var thread = new Thread(() => failure = Record.Exception(StartAndWaitForReady));
        thread.Start();
        thread.Join();

        Assert.Null(failure);
    }

    private static void StartAndWaitForReady()
    {
        // A fresh portable data folder beside the program, as on a first start. Its name is a text
        // resource, read once the App's text lookup is in place, as App.Initialize does.
        App.Text.OperationNoticeText.ConfigureLegacyContracts();
        var dataRoot = ApplicationPaths.Prepare().DataRoot;
        Directory.Delete(dataRoot, recursive: true);
        // Outside a scope Avalonia binds the App's services, its font manager among them, in its root
        // locator, where the headless session's tests find that font manager and each disposes it
        // after its run. A locator scope of the start's own, as the session gives each of its tests,
        // keeps them apart (EnterScope is internal in Avalonia's reference assemblies).
        using var scope = (IDisposable)typeof(AvaloniaLocator).GetMethod("EnterScope")!.Invoke(null, null)!;
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = [] };
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithLifetime(lifetime);
        AvaloniaSynchronizationContext.InstallIfNeeded();
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        var viewModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
        var statuses = new List<string?>();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.StatusMessage)) statuses.Add(viewModel.StatusMessage);
        };

        try
        {
            window.Show();
            RunUntil(() => statuses.Contains(App.Text.Main_Window.InitializeAsync_Ready_Text));

            Assert.Contains(App.Text.Main_Window.InitializeAsync_Ready_Text, statuses);
            Assert.DoesNotContain(viewModel.Archives, archive => archive.Catalog is not null);
            // A first start offers the usage tips; once completed they are saved and not offered again.
            Assert.True(viewModel.ShouldShowUsageTips(UsageTipCategories.InitialArchive));
            var completing = viewModel.CompleteUsageTipsAsync(UsageTipCategories.InitialArchive);
            RunUntil(() => completing.IsCompleted);
            Assert.False(viewModel.ShouldShowUsageTips(UsageTipCategories.InitialArchive));
            Assert.Contains(UsageTipCategories.InitialArchive, File.ReadAllText(Path.Combine(dataRoot, "settings.json")));
        }
        finally
        {
            lifetime.Shutdown();
        }
    }

    /// <summary>Runs the UI thread's work until the condition holds, for at most 30 seconds.</summary>
    private static void RunUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }
}

[CollectionDefinition(Name)]
public sealed class ProgramDataFolder
{
    public const string Name = "The program's data folder";
}
