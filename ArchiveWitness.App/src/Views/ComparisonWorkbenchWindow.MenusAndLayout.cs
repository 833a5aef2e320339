/*
 * Sizes the manifest-import layout and builds the workbench's context menus, column filter popover
 * and mapping-row button handlers. UpdateManifestWorkspaceMinimums measures the pager, the search
 * row and the header at their natural size to set column minimums and the window's MinWidth, then
 * calls FitManifestPanes to split the remaining width between the folder and inspector panes.
 * Layout changes funnel into QueueWorkspaceSave, which debounces saves so that only the last
 * change within 300 ms writes the workspace. The filter popover loads its choices asynchronously
 * under a token that is cancelled when the flyout closes or the window's lifetime ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

public sealed partial class ComparisonWorkbenchWindow : Window
{
    private void UpdateManifestWorkspaceMinimums()
    {
        if (_closing || _model?.IsManifestImport != true)
            return;
        // Two units of slack added to the comparison workspace minimum.
        double rightFieldMinimum = 2;
        // Measuring with infinite space gives each control its natural unwrapped width.
        var constrained = new Size(double.PositiveInfinity, double.PositiveInfinity);
        ComparisonPager.Measure(constrained);
        // The search row width is the search box minimum, two column spacings and the desired
        // width of each Button in the row.
        double search = ComparisonSearchBox.MinWidth + 2 * ComparisonSearchAndFilters.ColumnSpacing;
        foreach (var button in ComparisonSearchAndFilters.Children.OfType<Button>())
        {
            button.Measure(constrained);
            search += button.DesiredSize.Width;
        }
        // Example: pager 410.3 and search row 398 give ceiling(410.3) = 411, plus 2, so 413.
        double workspace = Math.Ceiling(Math.Max(ComparisonPager.DesiredSize.Width, search)) + rightFieldMinimum;
        // Header children in column 1 are skipped; the selector's MinWidth and four column
        // spacings are counted instead.
        double header = WorkbenchHeader.Margin.Left + WorkbenchHeader.Margin.Right
            + ManifestProfileSelector.MinWidth + 4 * WorkbenchHeader.ColumnSpacing;
        foreach (var control in WorkbenchHeader.Children.Where(control => Grid.GetColumn(control) != 1))
        {
            control.Measure(constrained);
            header += control.DesiredSize.Width;
        }
        ComparisonWorkspace.ColumnDefinitions[0].MinWidth = workspace;
        // The folder workspace's right column must hold the comparison minimum, the comparison
        // grid's fixed column 1 and the inspector minimum; Width.Value assumes column 1 has a
        // fixed width.
        FolderWorkspace.ColumnDefinitions[2].MinWidth = workspace + ComparisonWorkspace.ColumnDefinitions[1].Width.Value + ComparisonWorkspace.ColumnDefinitions[2].MinWidth;
        double workbench = FolderWorkspace.Margin.Left + FolderWorkspace.Margin.Right
            + FolderWorkspace.ColumnDefinitions[0].MinWidth
            + FolderWorkspace.ColumnDefinitions[1].Width.Value
            + FolderWorkspace.ColumnDefinitions[2].MinWidth;
        // The header needs 2 extra units; the larger of the two totals is rounded up to the device
        // pixel grid so the window never snaps below it.
        MinWidth = LayoutHelper.RoundLayoutValueUp(Math.Max(header + 2, workbench), RenderScaling);
        // MinWidth may now exceed the current client width, so the panes are refitted right away.
        FitManifestPanes();
    }

    private void FitManifestPanes()
    {
        if (_model is not { IsManifestImport: true } model)
            return;
        // Example: client 1200, margins 8 and 8, fixed columns 6 and 6 give 1172 for the folders,
        // comparison and inspector columns.
        double available = Math.Max(MinWidth, ClientSize.Width)
            - FolderWorkspace.Margin.Left - FolderWorkspace.Margin.Right
            - FolderWorkspace.ColumnDefinitions[1].Width.Value
            - ComparisonWorkspace.ColumnDefinitions[1].Width.Value;
        var folders = FolderWorkspace.ColumnDefinitions[0];
        var inspector = ComparisonWorkspace.ColumnDefinitions[2];
        // A collapsed folder pane requests 0 and a collapsed inspector requests
        // CollapsedInspectorWidth; the remembered _foldersWidth and _inspectorWidth stay
        // untouched, so expanding restores them.
        var (folderWidth, inspectorWidth) = TablePresentation.FitPaneWidths(
            available,
            ComparisonWorkspace.ColumnDefinitions[0].MinWidth,
            model.FoldersExpanded ? _foldersWidth : 0,
            folders.MinWidth,
            model.InspectorExpanded ? _inspectorWidth : CollapsedInspectorWidth,
            inspector.MinWidth);
        folders.Width = new GridLength(folderWidth);
        inspector.Width = new GridLength(inspectorWidth);
    }

    /// <summary>
    /// The async void handler passes true to LoadFolderChildrenAsync; nothing happens when no
    /// folder is set for paging.
    /// </summary>
    private async void MoreFolders_Click(object sender, RoutedEventArgs args)
    {
        if (_model?.FolderForPaging is { } folder)
            await _model.LoadFolderChildrenAsync(folder, true);
    }

    private void ShowFolderActions(Control anchor)
    {
        if (_model is not { } model || model.SelectedFolder is not { } folder)
            return;
        var menu = new MenuFlyout();
        // This parses as (FolderSideIndex == 1) != OtherSideOnly: side 1 with a shared folder, or
        // another side with an other-side-only folder, picks the right archive.
        var archive = model.FolderSideIndex == 1 != folder.OtherSideOnly
            ? model.RightArchive : model.LeftArchive;
        if (archive is not null)
            AddReveal(menu, Text.Comparison_Workbench.ShowFolderActions_FindInExplorer_Text, Path.Combine(archive.Catalog.RootPath, folder.Path));
        // The root folder has an empty path and gets no copy-name item.
        if (folder.Path.Length > 0)
            AddCopyText(menu, Text.Comparison_Workbench.ShowFolderActions_CopyFolderName_Text, folder.Label);
        if (model.IsArchiveSync)
        {
            var deleteItem = new MenuItem
            {
                Header = Text.Comparison_ArchiveSync.ShowFolderActions_DeleteFolderAndAll_Header,
                Command = model.DeleteWholeFolderCommand,
                IsEnabled = model.CanRemoveFolder
            };
            ToolTip.SetTip(deleteItem, model.FolderRemovalTooltip);
            menu.Items.Add(deleteItem);
        }
        // A flyout with no items is not shown.
        if (menu.Items.Count == 0)
            return;
        // MenuOpen stays true from opening until closing, so the folder pane's auto-hide sees the
        // open menu.
        menu.Opened += (_, _) => _foldersAutoHide.MenuOpen = true;
        menu.Closed += (_, _) => _foldersAutoHide.MenuOpen = false;
        menu.ShowAt(anchor, true);
    }

    private void ShowFileActions(Control anchor, ComparisonRowViewModel row, ComparisonColumn column)
    {
        if (_model is not { } model) return;
        var menu = new MenuFlyout();
        // In manifest import the left path column offers only copy actions; a row with an empty
        // left path shows no menu.
        if (model.IsManifestImport && column == ComparisonColumn.LeftPath)
        {
            if (row.LeftPath.Length == 0)
                return;
            AddCopyText(menu, Text.Comparison_Workbench.ShowFileActions_CopyRelativeFilePath_Text, row.LeftPath);
            AddCopyText(menu, Text.Comparison_Workbench.ShowFileActions_CopyFilename_Text,
                Path.GetFileName(DisplayFormatting.NativePath(row.LeftPath)));
            menu.ShowAt(anchor, true);
            return;
        }
        // Every column other than LeftPath reads the right side of the row.
        var side = column == ComparisonColumn.LeftPath ? row.Row.Left : row.Row.Right;
        var file = side.File;
        // Files whose ArchiveId is not among the model's archives get no menu.
        if (file is null || !model.Archives.Any(candidate => candidate.Id == file.ArchiveId))
            return;
        var path = model.GetFileFullPath(side);
        AddReveal(menu, Text.Comparison_Workbench.ShowFileActions_FindInExplorer_Text, path);
        AddCopyText(menu, Text.Comparison_Workbench.ShowFileActions_CopyFullPath_Text, MainWindowViewModel.QuoteAbsolutePath(path));
        menu.ShowAt(anchor, true);
    }

    private void SizeFilePathTip(Control owner, ToolTip tip)
    {
        // A detached owner has no screen of its own, so the window's screen is used; otherwise the
        // owner's screen, falling back to the window's.
        var screen = TopLevel.GetTopLevel(owner) is null
            ? Screens.ScreenFromWindow(this)
            : Screens.ScreenFromVisual(owner) ?? Screens.ScreenFromWindow(this);
        // Working width in device-independent units minus 40, at least 1; with no screen the limit
        // is 1000. Example: 1920 px at scaling 1.5 gives 1280 - 40 = 1240, so the tip is capped at
        // 1000 and its text at 976.
        double workingWidth = screen is null ? 1000 : Math.Max(1, screen.WorkingArea.Width / screen.Scaling - 40);
        tip.MaxWidth = Math.Min(1000, workingWidth);
        if (tip.Content is TextBlock text)
            text.MaxWidth = Math.Max(1, tip.MaxWidth - 24);
    }

    private void AddReveal(MenuFlyout menu, string label, string path)
    {
        var item = new MenuItem { Header = label };
        item.Click += async (_, _) =>
        {
            // When revealing fails, the error becomes the status message and the path is copied to
            // the clipboard instead.
            var error = await PathRevealer.RevealAsync(path);
            if (error is not null)
            {
                _model?.StatusMessage = error;
                await TopLevel.GetTopLevel(this)!.Clipboard!.SetTextAsync(path);
            }
        };
        menu.Items.Add(item);
    }

    private void AddCopyText(MenuFlyout menu, string label, string text)
    {
        var item = new MenuItem { Header = label };
        item.Click += async (_, _) =>
        {
            if (_model is not null)
                await _model.CopyTextAsync(text);
        };
        menu.Items.Add(item);
    }

    private void QueueWorkspaceSave()
    {
        // No saves happen while restoring, closing or without a model.
        if (_restoring || _model is null || _closing) return;
        // Each call cancels the pending delay, so a burst of changes produces one save 300 ms
        // after the last one.
        _layoutSaveDelay?.Cancel();
        _layoutSaveDelay = new CancellationTokenSource();
        _ = SaveWorkspaceAfterDelayAsync(_layoutSaveDelay.Token);
    }

    private async Task SaveWorkspaceAfterDelayAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(300, token);
            await SaveWorkspaceAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private Task SaveWorkspaceAsync() => _model?.SaveWorkspaceAsync(
        _columns.Select(c => new ComparisonColumnLayout(c.Value, c.Key.DisplayIndex, c.Key.ActualWidth > 0 ? c.Key.ActualWidth : c.Key.Width.Value,
            c.Value == ComparisonColumn.Action ? _actionColumnVisible : c.Key.IsVisible)).ToArray(),
        _inspectorWidth, _foldersWidth) ?? Task.CompletedTask;

    private void Columns_Click(object sender, RoutedEventArgs args) { if (sender is Control anchor) ShowColumns(anchor); }
    private void ShowColumns(Control anchor)
    {
        // The Action column is left out of the menu when the model hides proposed actions; with no
        // model every column is listed.
        TableColumnMenu.Show(anchor, ComparisonGrid.Columns.Where(column =>
            (_model?.ShowProposedActions ?? true) || _columns[column] != ComparisonColumn.Action),
            column => (column.Header as TableColumnHeader)?.Title ?? "",
            (column, visible) =>
        {
            // The Action column's choice is remembered separately so the saved layout keeps it.
            if (_columns[column] == ComparisonColumn.Action)
                _actionColumnVisible = visible;
            column.IsVisible = visible;
            QueueWorkspaceSave();
        });
    }

    private async void ShowFilter(Button anchor, ComparisonColumn identity, TableColumnHeader header)
    {
        if (_model is null) return;
        // The model is captured so later callbacks keep using the same instance even if _model
        // changes.
        var model = _model;
        var current = model.GetFilter(identity);
        bool textColumn = identity is ComparisonColumn.LeftPath or ComparisonColumn.RightPath;
        bool fileColumn = identity is ComparisonColumn.LeftPath or ComparisonColumn.RightPath;
        var text = new TextBox { Text = current?.Text ?? "", Watermark = Text.Comparison_Workbench.ShowFilter_Contains_PlaceholderText };
        var content = new StackPanel { Spacing = 8 };
        if (current?.DefaultManifestCoverage is not null)
            content.Children.Add(new TextBlock { Text = Text.Comparison_Workbench.ShowFilter_ShowingPathsWithinThe_Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var choices = new StackPanel();
        if (textColumn)
            content.Children.Add(text);
        if (!textColumn || fileColumn)
        {
            choices.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Classes = { "loading-wheel" } });
            content.Children.Add(choices);
        }
        var clear = new Button { Content = Text.Comparison_Workbench.ShowFilter_ClearFilter_Content, IsEnabled = current is not null, Classes = { "toolbar" } };
        var apply = new Button { Content = Text.Comparison_Workbench.ShowFilter_Apply_Content, IsEnabled = textColumn && !fileColumn, Classes = { "primary" } };
        var validation = new TextBlock
        {
            IsVisible = false,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorTextBrush"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var flyout = ColumnFilterPopover.Create(header.Title, content, clear, apply, validation);
        // The linked token ends the choice load when the flyout closes or the window's lifetime
        // ends; closing also disposes it.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var token = cancellation.Token;
        flyout.Closed += (_, _) =>
        {
            cancellation.Cancel();
            cancellation.Dispose();
        };
        // Set once choices have loaded; until then applying reads no selection.
        Func<IReadOnlyList<string>>? read = null;
        clear.Click += async (_, _) =>
        {
            flyout.Hide();
            await model.SetFilterAsync(identity, null);
            header.IsFilterActive = false;
        };
        apply.Click += async (_, _) =>
        {
            ComparisonColumnFilter next;
            try
            {
                // File columns pass the selection as extensions (third argument); other columns
                // pass it as values (second argument).
                next = new ComparisonColumnFilter(
                    textColumn ? text.Text ?? "" : "",
                    fileColumn ? null : read?.Invoke(),
                    fileColumn ? read?.Invoke() : null);
            }
            catch (InvalidOperationException error)
            {
                validation.Text = error.Message;
                validation.IsVisible = true;
                return;
            }
            flyout.Hide();
            await model.SetFilterAsync(identity, next);
            // The active flag is read back from the model rather than assumed from the filter just
            // applied.
            header.IsFilterActive = model.GetFilter(identity) is not null;
        };
        flyout.ShowAt(anchor);
        if (textColumn && !fileColumn)
            return;
        try
        {
            // Path columns take their choices from the matching extension column; other columns
            // use their own values.
            var column = fileColumn
                ? identity == ComparisonColumn.LeftPath ? ComparisonColumn.LeftExtension : ComparisonColumn.RightExtension
                : identity;
            var values = await model.GetFilterChoicesAsync(column, token);
            // Re-checked after the await so a closed flyout is not filled in.
            token.ThrowIfCancellationRequested();
            // Choices are preselected from the current extensions or values; only file columns
            // allow applying an empty selection.
            var (list, readChoices) = ColumnFilterChoices.Create(values
                .Select(v => (fileColumn ? ColumnFilterChoices.ExtensionLabel(v) : model.ColumnLabel(identity, v), v)).ToArray(),
                fileColumn ? current?.Extensions : current?.Values, includeBulkActions: true,
                searchPlaceholder: fileColumn ? Text.Comparison_Workbench.ShowFilter_FindExtensions_Text : Text.Comparison_Workbench.ShowFilter_FindChoices_Text,
                allowEmpty: fileColumn);
            read = readChoices;
            // Clears the loading wheel placeholder.
            choices.Children.Clear();
            if (fileColumn)
            {
                choices.Children.Add(new TextBlock { Text = Text.Comparison_Workbench.ShowFilter_FileExtensions_Text, FontWeight = Avalonia.Media.FontWeight.SemiBold });
            }
            choices.Children.Add(list);
            apply.IsEnabled = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error)
        {
            validation.Text = error.Message;
            validation.IsVisible = true;
        }
    }
    private async void FindMissingCounterpart_Click(object sender, RoutedEventArgs args)
    {
        if (_model is not null)
            await _model.FindMissingCounterpartAsync();
    }
    private void MoveMappingUp_Click(object sender, RoutedEventArgs args)
    {
        // The row comes from the clicked button's DataContext; other senders are ignored.
        if (_model is null || sender is not Button { DataContext: OrderedPathMappingRowViewModel row })
            return;
        _model.SelectedMapping = row;
        // Execute gets null, so the row reaches the command only through SelectedMapping, which
        // must be set first.
        _model.MoveMappingUpCommand.Execute(null);
    }

    private void MoveMappingDown_Click(object sender, RoutedEventArgs args)
    {
        if (_model is null || sender is not Button { DataContext: OrderedPathMappingRowViewModel row })
            return;
        _model.SelectedMapping = row;
        _model.MoveMappingDownCommand.Execute(null);
    }

    private void RemoveMapping_Click(object sender, RoutedEventArgs args)
    {
        if (_model is null || sender is not Button { DataContext: OrderedPathMappingRowViewModel row })
            return;
        _model.SelectedMapping = row;
        _model.RemoveMappingCommand.Execute(null);
    }
}
