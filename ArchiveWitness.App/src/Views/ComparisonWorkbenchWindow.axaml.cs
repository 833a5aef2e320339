/*
 * Code-behind for the comparison workbench window. It connects a ComparisonWorkbenchViewModel,
 * builds the grid columns from a specification table, and turns view-model property changes into
 * layout for the inspector pane, the folders pane and the action column. It also keeps the folder
 * tree and grid selections in line with the model, handles mouse and keyboard navigation in the
 * folder tree, and restores a saved workspace layout. State is shared through _model, the _columns
 * map from grid column to ComparisonColumn identity, and the _restoring, _selectionQueued,
 * _folderSelectionQueued and _restoringFolderSelection flags. BuildColumns must fill _columns
 * before RestoreWorkspace or ApplyActionColumnVisibility run, because both look up the Action
 * entry with Single and index Columns[0].
 */
using System;
using System.Linq;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using Avalonia.Threading;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

public sealed partial class ComparisonWorkbenchWindow : Window
{
    public ComparisonWorkbenchWindow(ComparisonWorkbenchViewModel model, FileFinderService? fileFinderService = null, IUsageTipsHost? usageTipsHost = null)
        : this()
    {
        // The model gets an interaction service tied to this window and to the optional file
        // finder before it becomes the DataContext.
        model.SetWindowInteraction(new AvaloniaUserInteractionService(this, fileFinderService));
        DataContext = model;
        Opened += async (_, _) =>
        {
            // The usage tour is picked only after InitializeAsync completes. "manifest-import" and
            // "peer-comparison" are separate tour categories with their own steps.
            await model.InitializeAsync();
            if (model.IsManifestImport)
            {
                UsageTipTours.ShowCategory(this, usageTipsHost, "manifest-import",
                    new UsageTipStep(SyncConfigurationExpander, App_Onboarding.ComparisonWorkbenchWindow_ChooseAChecksumFile_Text),
                    new UsageTipStep(ComparisonWorkspace, App_Onboarding.ComparisonWorkbenchWindow_CompareTheListedValues_Text));
            }
            else
            {
                UsageTipTours.ShowCategory(this, usageTipsHost, "peer-comparison",
                    new UsageTipStep(null, App_Onboarding.ComparisonWorkbenchWindow_ArchiveSyncUsesWhat_Text, false, true),
                    new UsageTipStep(LinkNameTextBox, App_Onboarding.ComparisonWorkbenchWindow_GiveANewLink_Text),
                    new UsageTipStep(SyncConfigurationExpander, App_Onboarding.ComparisonWorkbenchWindow_SelectThePairedArchives_Text),
                    new UsageTipStep(ComparisonWorkspace, App_Onboarding.ComparisonWorkbenchWindow_SelectFilesDecideHow_Text));
            }
        };
        // Write access is checked again each time the window is reactivated, not only once at
        // startup.
        Activated += (_, _) => model.RefreshWriteAccessAvailability();
    }
    private void BuildColumns()
    {
        ComparisonGrid.Columns.Clear();
        _columns.Clear();
        // In manifest-import mode several titles change, and three columns are dropped by the loop
        // below.
        var manifest = _model?.IsManifestImport == true;
        // Each tuple gives identity, header title, bound property, initial width and default
        // visibility. Only LeftPath, Comparison, Action and RightPath start visible. Action has an
        // empty binding, so its sort path falls back to SelectedSyncAction.
        var specifications = new (ComparisonColumn Column, string Title, string Binding, double Width, bool Visible)[]
        {
            (ComparisonColumn.LeftPath, manifest ? Comparison_ManifestImport.BuildColumns_ChecksumFilePath_Text : Comparison_ArchiveSync.BuildColumns_LeftFile_Text, nameof(ComparisonRowViewModel.LeftPath), 300, true),
            (ComparisonColumn.LeftProtection, Comparison_ArchiveSync.BuildColumns_LeftProtection_Text, nameof(ComparisonRowViewModel.LeftProtection), 145, false),
            (ComparisonColumn.LeftLocation, Comparison_ArchiveSync.BuildColumns_LeftLocation_Text, nameof(ComparisonRowViewModel.LeftLocation), 135, false),
            (ComparisonColumn.LeftChecksum, manifest ? Comparison_ManifestImport.BuildColumns_ChecksumFileValues_Text : Comparison_ArchiveSync.BuildColumns_LeftChecksum_Text, nameof(ComparisonRowViewModel.LeftChecksum), 230, false),
            (ComparisonColumn.Comparison, Comparison_Workbench.BuildColumns_Comparison_Text, nameof(ComparisonRowViewModel.StatusText), 170, true),
            (ComparisonColumn.Action, Comparison_Workbench.BuildColumns_ProposedAction_Text, string.Empty, 215, true),
            (ComparisonColumn.RightChecksum, manifest ? Comparison_ManifestImport.BuildColumns_ArchiveChecksum_Text : Comparison_ArchiveSync.BuildColumns_RightChecksum_Text, nameof(ComparisonRowViewModel.RightChecksum), 140, false),
            (ComparisonColumn.RightLocation, manifest ? Comparison_ManifestImport.BuildColumns_ArchiveLocation_Text : Comparison_ArchiveSync.BuildColumns_RightLocation_Text, nameof(ComparisonRowViewModel.RightLocation), 135, false),
            (ComparisonColumn.RightProtection, manifest ? Comparison_ManifestImport.BuildColumns_ArchiveProtection_Text : Comparison_ArchiveSync.BuildColumns_RightProtection_Text, nameof(ComparisonRowViewModel.RightProtection), 145, false),
            (ComparisonColumn.RightPath, manifest ? Comparison_ManifestImport.BuildColumns_ArchiveFilePath_Text : Comparison_ArchiveSync.BuildColumns_RightFile_Text, nameof(ComparisonRowViewModel.RightPath), 300, true),
            (ComparisonColumn.Evidence, Comparison_Workbench.BuildColumns_Evidence_Text, nameof(ComparisonRowViewModel.EvidenceSummary), 350, false),
            (ComparisonColumn.RestoreSource, Comparison_ArchiveSync.BuildColumns_RestoreSource_Text, nameof(ComparisonRowViewModel.RestoreSourceText), MinimumInspectorWidth, false),
        };
        foreach (var definition in specifications)
        {
            // With twelve specifications, manifest mode builds nine columns, because
            // LeftProtection, LeftLocation and RestoreSource are skipped.
            if (manifest && (definition.Column is ComparisonColumn.LeftProtection or ComparisonColumn.LeftLocation or ComparisonColumn.RestoreSource))
            {
                continue;
            }
            // The identity is copied into a per-iteration local so that the header and
            // cell-template lambdas each capture their own column.
            var identity = definition.Column;
            // The header's filter indicator starts from any filter the model already holds for
            // this column.
            var header = new TableColumnHeader { Title = definition.Title, IsFilterActive = _model?.GetFilter(identity) is not null };
            header.FilterClick += (_, args) =>
            {
                // The filter opens only if the header still belongs to a current grid column.
                // After a rebuild clears the grid, handlers on old headers find nothing and do
                // nothing.
                var column = ComparisonGrid.Columns.FirstOrDefault(c => c.Header == header);
                if (column is not null) OpenColumnFilter(args, identity, header);
            };
            var dataGridColumn = new DataGridTemplateColumn
            {
                Header = header,
                CanUserSort = true,
                SortMemberPath = definition.Binding.Length == 0 ? nameof(ComparisonRowViewModel.SelectedSyncAction) : definition.Binding,
                Width = new DataGridLength(definition.Width),
                MinWidth = 90,
                IsVisible = definition.Visible,
                CellTemplate = new FuncDataTemplate<ComparisonRowViewModel>((_, _) => CreateComparisonCell(identity, definition.Binding), supportsRecycling: false),
            };
            // The column is registered in _columns before it enters the grid. Workspace restore
            // and action-visibility code resolve columns through this map.
            _columns.Add(dataGridColumn, identity);
            ComparisonGrid.Columns.Add(dataGridColumn);
            // Width, visibility and order changes made by the user reach
            // OnGridColumnPropertyChanged through this subscription.
            dataGridColumn.PropertyChanged += OnGridColumnPropertyChanged;
        }
        // The initial sort indicator goes on the first column added, which is LeftPath in both
        // modes.
        TableColumnHeader.SetSort(ComparisonGrid, ComparisonGrid.Columns[0], false);
    }
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ComparisonWorkbenchViewModel.ConfigurationError))
        {
            if (_model?.HasConfigurationError == true)
            {
                // The scroll is posted at Loaded priority so the error text has been laid out
                // before BringIntoView runs.
                Dispatcher.UIThread.Post(() => ConfigurationErrorText.BringIntoView(), DispatcherPriority.Loaded);
            }
        }
        if (args.PropertyName == nameof(ComparisonWorkbenchViewModel.RequiresManifestAlgorithm))
        {
            // The row is scrolled to only when an algorithm is required and ManifestAlgorithmIndex
            // is still 0.
            if (_model is { RequiresManifestAlgorithm: true, ManifestAlgorithmIndex: 0 })
            {
                Dispatcher.UIThread.Post(() => ManifestAlgorithmRow.BringIntoView(), DispatcherPriority.Loaded);
            }
        }
        // Pane toggles are applied to the layout first and then queued for saving.
        // ShowProposedActions below changes layout but queues no save.
        if (args.PropertyName == nameof(ComparisonWorkbenchViewModel.InspectorExpanded)) { ApplyInspector(); QueueWorkspaceSave(); }
        if (args.PropertyName == nameof(ComparisonWorkbenchViewModel.FoldersExpanded)) { ApplyFolders(); QueueWorkspaceSave(); }
        if (args.PropertyName == nameof(ComparisonWorkbenchViewModel.ShowProposedActions)) ApplyActionColumnVisibility();
        // When the filter set changes, every header's indicator is recomputed from the model, not
        // only the header that was edited.
        if (args.PropertyName == nameof(ComparisonWorkbenchViewModel.HasFilters)) foreach (var (column, identity) in _columns) if (column.Header is TableColumnHeader header) header.IsFilterActive = _model?.GetFilter(identity) is not null;
        if (args.PropertyName == nameof(ComparisonWorkbenchViewModel.JumpMaximum)) { if (_model?.IsManifestImport == true) Dispatcher.UIThread.Post(UpdateManifestWorkspaceMinimums, DispatcherPriority.Loaded); }
    }
    /// <summary>
    /// The tree's selection is reconciled with HighlightedFolders in two passes: extra nodes are
    /// removed, then missing ones are added. The flag marks these changes as programmatic, and the
    /// finally block clears it even if a change throws.
    /// </summary>
    private void RestoreFolderSelection(object? sender, EventArgs args)
    {
        if (_model is null) return;
        _folderSelectionQueued = false;
        _restoringFolderSelection = true;
        try
        {
            var highlighted = _model.HighlightedFolders.ToHashSet();
            // ToArray takes a snapshot so SelectedItems is not changed while it is being
            // enumerated.
            foreach (var selected in FolderTree.SelectedItems.OfType<SyncFolderNode>().Where(node => !highlighted.Contains(node)).ToArray())
                FolderTree.SelectedItems.Remove(selected);
            var current = FolderTree.SelectedItems.OfType<SyncFolderNode>().ToHashSet();
            foreach (var node in highlighted)
                if (!current.Contains(node)) FolderTree.SelectedItems.Add(node);
        }
        finally
        {
            _restoringFolderSelection = false;
        }
    }
    private void OnFolderPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        // Only a left-button press is handled. Other buttons fall through to the tree's default
        // handling.
        if (_model is not { } model || args.Source is not Control source
            || args.GetCurrentPoint(FolderTree).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
        // The click may land on a child element, so the containing TreeViewItem is found by
        // walking visual ancestors.
        var item = source as TreeViewItem ?? source.GetVisualAncestors().OfType<TreeViewItem>().FirstOrDefault();
        // Placeholder nodes are ignored. So are presses on the expander ToggleButton, or anything
        // inside one below the item, so that expanding or collapsing does not also select.
        if (item?.DataContext is not SyncFolderNode node || node.IsPlaceholder
            || source is Avalonia.Controls.Primitives.ToggleButton
            || source.GetVisualAncestors().TakeWhile(ancestor => ancestor != item).Any(ancestor => ancestor is Avalonia.Controls.Primitives.ToggleButton)) return;

        // Marking the event handled keeps the tree's own selection logic from running, which
        // leaves the model in charge of selection.
        args.Handled = true;
        item.Focus();
        // While the model is busy, the item still takes focus but the selection is left unchanged.
        if (!model.IsBusy)
            model.SelectFolder(node, args.KeyModifiers.HasFlag(KeyModifiers.Shift), args.KeyModifiers.HasFlag(KeyModifiers.Control));
    }
    private void OnFolderKeyDown(object? sender, KeyEventArgs args)
    {
        if (_model is not { } model || args.Source is not Control source
            || !KeyboardShortcuts.IsKeyboardActivation(args.Key)) return;
        var item = source as TreeViewItem ?? source.GetVisualAncestors().OfType<TreeViewItem>().FirstOrDefault();
        if (item?.DataContext is not SyncFolderNode node || node.IsPlaceholder) return;

        args.Handled = true;
        switch (args.Key)
        {
            case Key.Space:
                if (!model.IsBusy) model.SelectFolder(node, args.KeyModifiers.HasFlag(KeyModifiers.Shift), args.KeyModifiers.HasFlag(KeyModifiers.Control));
                return;
            // Left collapses an expanded node with children. Otherwise it drops through to the
            // switch below and moves to the parent.
            case Key.Left when node.IsExpanded && node.Children.Count > 0:
                node.IsExpanded = false;
                return;
            // Right expands a collapsed node with children. On an already expanded node it moves
            // to the first child that is not a placeholder.
            case Key.Right when !node.IsExpanded && node.Children.Count > 0:
                node.IsExpanded = true;
                return;
        }

        // Up, Down, Home and End follow the order of VisibleFolders. For example, with visible [A,
        // B, C] and focus on B (index 1), Up goes to A and Down goes to C. From C, Down yields
        // null and nothing moves.
        var visible = model.VisibleFolders.ToArray();
        var index = Array.IndexOf(visible, node);
        if (index < 0) return;
        var target = args.Key switch
        {
            Key.Up when index > 0 => visible[index - 1],
            Key.Down when index + 1 < visible.Length => visible[index + 1],
            Key.Left => node.Parent,
            Key.Right when node.IsExpanded => node.Children.FirstOrDefault(child => !child.IsPlaceholder),
            Key.Home => visible[0],
            Key.End => visible[^1],
            _ => null,
        };
        if (target is null) return;
        // The container is null if the target is not realized. The target is scrolled into view
        // only when focus actually moved.
        if (FolderTree.TreeContainerFromItem(target) is TreeViewItem container
            && container.Focus(NavigationMethod.Directional))
            container.BringIntoView();
    }
    /// <summary>
    /// The flush is posted at Input priority so it runs after the focus change has finished, and
    /// CanEditConfiguration is checked again when it runs.
    /// </summary>
    private void MappingField_LostFocus(object? sender, RoutedEventArgs args)
        => Dispatcher.UIThread.Post(() =>
        {
            if (_model?.CanEditConfiguration == true)
                _model.FlushPendingConfiguration();
        }, DispatcherPriority.Input);
    private void RestoreSelection(object? sender, EventArgs args)
    {
        if (_model is null) return;
        _selectionQueued = false;
        // The queued flag is cleared, then the grid is re-selected from the model's
        // SelectedRowIds, so the model stays the source of truth.
        TableSelection.Apply(ComparisonGrid, _model.Results.Where(row => _model.SelectedRowIds.Contains(row.Id)));
    }
    private void FlushSelection_Click(object? sender, RoutedEventArgs args)
    {
        // The grid selection is pushed to the model only when a selection change is pending and
        // the model is not busy.
        if (!_selectionQueued || _model is not { IsBusy: false }) return;
        _selectionQueued = false;
        _model.SetSelectedRows(ComparisonGrid.SelectedItems.OfType<ComparisonRowViewModel>());
    }
    private void RestoreWorkspace()
    {
        if (_model is null) return;
        // The flag stays set while restored values are applied to columns and panes, so code
        // watching it can tell them apart from user edits.
        _restoring = true;
        try
        {
            var workspace = _model.Workspace;
            if (workspace is not null)
            {
                // Example: a saved width of 1200 becomes 900, and NaN or infinity becomes 380.
                // Values below MinimumInspectorWidth are raised to it.
                _inspectorWidth = double.IsFinite(workspace.InspectorWidth) ? Math.Clamp(workspace.InspectorWidth, MinimumInspectorWidth, 900) : 380;
                _foldersWidth = workspace.FoldersWidth;
                // Columns are applied in saved order. A saved column with no built counterpart
                // gives a null key and is skipped, as with columns dropped in manifest mode.
                foreach (var saved in workspace.Columns.OrderBy(c => c.Order))
                {
                    var column = _columns.FirstOrDefault(c => c.Value == saved.Column).Key;
                    if (column is null) continue;
                    column.IsVisible = saved.Visible;
                    // Widths are clamped to 90–2000, which matches the MinWidth of 90 set in
                    // BuildColumns. DisplayIndex is clamped to the valid range.
                    if (double.IsFinite(saved.Width)) column.Width = new DataGridLength(Math.Clamp(saved.Width, 90, 2000));
                    column.DisplayIndex = Math.Clamp(saved.Order, 0, _columns.Count - 1);
                }
                // If every column was saved as hidden, the first column is shown again so the grid
                // is never left empty.
                if (!ComparisonGrid.Columns.Any(c => c.IsVisible)) ComparisonGrid.Columns[0].IsVisible = true;
            }
            // The user's own choice for the Action column is stored apart from
            // ShowProposedActions, so hiding proposed actions does not lose it.
            _actionColumnVisible = _columns.Single(pair => pair.Value == ComparisonColumn.Action).Key.IsVisible;
            ApplyActionColumnVisibility();
            ApplyInspector();
            ApplyFolders();
        }
        finally
        {
            _restoring = false;
        }
    }
    private void ApplyActionColumnVisibility()
    {
        var column = _columns.Single(pair => pair.Value == ComparisonColumn.Action).Key;
        // The column shows only when both the user's choice and ShowProposedActions allow it. If
        // the model hides actions, the stored choice returns once they are shown again.
        column.IsVisible = _actionColumnVisible && _model?.ShowProposedActions == true;
        if (!ComparisonGrid.Columns.Any(column => column.IsVisible)) ComparisonGrid.Columns[0].IsVisible = true;
    }
    private void ApplyInspector()
    {
        var expanded = _model?.InspectorExpanded ?? true;
        InspectorPanel.IsVisible = expanded;
        InspectorRail.IsVisible = !expanded;
        InspectorSplitter.IsVisible = expanded;
        // Workspace column 1 is the divider and column 2 the inspector. Collapsing keeps a narrow
        // rail and removes the divider.
        ComparisonWorkspace.ColumnDefinitions[2].MinWidth = expanded ? MinimumInspectorWidth : CollapsedInspectorWidth;
        ComparisonWorkspace.ColumnDefinitions[1].Width = new GridLength(expanded ? PaneDividerWidth : 0);
        // In manifest mode the inspector widths come from UpdateManifestWorkspaceMinimums instead
        // of the saved _inspectorWidth.
        if (_model?.IsManifestImport == true)
        {
            UpdateManifestWorkspaceMinimums();
        }
        else
        {
            ComparisonWorkspace.ColumnDefinitions[2].Width = new GridLength(expanded ? _inspectorWidth : CollapsedInspectorWidth);
        }
    }
    private void ApplyFolders()
    {
        var expanded = _model?.FoldersExpanded ?? true;
        // The pinned state is synchronized first so that TemporarilyOpen is current for the
        // visibility checks below.
        _foldersAutoHide.SynchronizePinnedState();
        FoldersPanel.IsVisible = expanded || _foldersAutoHide.TemporarilyOpen;
        // When pinned, a NaN width lets the panel stretch in its column. When unpinned, it floats
        // across three columns at _foldersWidth, and workspace column 0 shrinks to zero.
        FoldersPanel.Width = expanded ? double.NaN : _foldersWidth;
        FoldersPanel.HorizontalAlignment = expanded ? Avalonia.Layout.HorizontalAlignment.Stretch : Avalonia.Layout.HorizontalAlignment.Left;
        Grid.SetColumnSpan(FoldersPanel, expanded ? 1 : 3);
        FoldersCollapseButton.IsVisible = expanded;
        FoldersPinButton.IsVisible = !expanded;
        // The edge reveal target and the floating expand button appear only while the pane is
        // unpinned and not temporarily open.
        FoldersEdgeRevealTarget.IsVisible = FoldersFloatingExpandButton.IsVisible = !expanded && !_foldersAutoHide.TemporarilyOpen;
        FoldersSplitter.IsVisible = expanded;
        FolderWorkspace.ColumnDefinitions[0].MinWidth = expanded ? MinimumFoldersWidth : 0;
        FolderWorkspace.ColumnDefinitions[0].MaxWidth = 500;
        // The MaxWidth of 500 caps the saved folders width, which RestoreWorkspace copies without
        // clamping.
        FolderWorkspace.ColumnDefinitions[0].Width = new GridLength(expanded ? _foldersWidth : 0);
        FolderWorkspace.ColumnDefinitions[1].Width = new GridLength(expanded ? PaneDividerWidth : 0);
        UpdateManifestWorkspaceMinimums();
    }
}
