/*
 * Code-behind for a window that compares two archive catalogs: it hands its view model a
 * user-interaction service, sets it as DataContext, then loads it and shows a usage tip tour once
 * the window opens. Text and selection edits, and the per-row mapping buttons, are forwarded to
 * the view model. Row buttons select their row first, because the move and remove commands act on
 * the view model's SelectedMapping.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ArchiveWitness.App.Services;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using ArchiveWitness.App.ViewModels;
using FileFinder = ArchiveWitness.Core.Services.FileFinderService;

namespace ArchiveWitness.App.Views;

public sealed partial class PeerComparisonWindow : Window
{
    public PeerComparisonWindow()
    {
        InitializeComponent();
        // Wired in the parameterless constructor, so the chained constructor below gets it too.
        CloseButton.Click += (_, _) => Close();
    }

    public PeerComparisonWindow(PeerComparisonWindowViewModel viewModel,
        FileFinder? fileFinderService = null,
        IUsageTipsHost? usageTipsHost = null)
        : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // The interaction service is built on this window and the optional file finder; the third
        // argument is always null here.
        viewModel.EnablePeerRemediationBehavior(
            new AvaloniaUserInteractionService(this, fileFinderService, null));
        viewModel.EnablePeerRemediationSecondPass();
        DataContext = viewModel;
        // Loading waits for Opened rather than running in the constructor, so the tour starts only
        // after InitializeAsync completes.
        Opened += async (_, _) =>
        {
            await viewModel.InitializeAsync();
            UsageTipTours.ShowCategory(
                this,
                usageTipsHost,
                "peer-comparison",
                new UsageTipStep(PeerLinkBar, "Choose or create the relationship between two archive catalogs, then refresh their saved evidence."),
                new UsageTipStep(LinkConfigurationExpander, "Open this section to choose the two archives and map paths that belong together."),
                new UsageTipStep(ComparisonSearchAndFilters, "Search, filter, and save useful views without reading archive files."),
                new UsageTipStep(ComparisonWorkspace, "Review matched paths, evidence differences, and available restore sources here."));
        };
        // Write access is rechecked on every activation, not only once at startup.
        Activated += (_, _) => viewModel.RefreshWriteAccessAvailability();
    }

    private async void FindMissingCounterpart_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Does nothing when the window was built without a view model.
        if (DataContext is PeerComparisonWindowViewModel viewModel)
            await viewModel.FindMissingCounterpartAsync();
    }

    private void PeerConfigurationChanged(object? sender, TextChangedEventArgs e)
    {
        // Only edits made while keyboard focus is inside the sender mark the configuration dirty,
        // so text set from code does not.
        if (sender is Control { IsKeyboardFocusWithin: true })
            (DataContext as PeerComparisonWindowViewModel)?.MarkPeerConfigurationDirty();
    }

    private void PeerConfigurationSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is Control { IsKeyboardFocusWithin: true })
            (DataContext as PeerComparisonWindowViewModel)?.MarkPeerConfigurationDirty();
    }

    private void MoveMappingUp_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: PeerMappingRowViewModel row }
            || DataContext is not PeerComparisonWindowViewModel viewModel)
            return;

        // Selecting the row first makes CanMoveMappingUp and the command apply to the clicked row
        // rather than an earlier selection.
        viewModel.SelectedMapping = row;
        if (viewModel.CanMoveMappingUp)
        {
            viewModel.MoveMappingUpCommand.Execute(null);
            // The configuration is marked dirty only when the move actually ran.
            viewModel.MarkPeerConfigurationDirty();
        }
    }

    private void MoveMappingDown_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: PeerMappingRowViewModel row }
            || DataContext is not PeerComparisonWindowViewModel viewModel)
            return;

        // Same select-then-check order as moving up.
        viewModel.SelectedMapping = row;
        if (viewModel.CanMoveMappingDown)
        {
            viewModel.MoveMappingDownCommand.Execute(null);
            viewModel.MarkPeerConfigurationDirty();
        }
    }

    private void RemoveMapping_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: PeerMappingRowViewModel row }
            || DataContext is not PeerComparisonWindowViewModel viewModel)
            return;

        // Same select-then-check order; dirty is marked only after a removal.
        viewModel.SelectedMapping = row;
        if (viewModel.CanRemoveMapping)
        {
            viewModel.RemoveMappingCommand.Execute(null);
            viewModel.MarkPeerConfigurationDirty();
        }
    }
}
