/*
 * The constructor wires this window to a ComparisonWorkbenchViewModel. It hooks resize and scaling
 * events to pane sizing, rebinds model events whenever DataContext changes, and routes grid
 * sorting, selection and context menus to the model. Grid and folder-tree selection changes are
 * coalesced through flags and posted to the dispatcher at Background priority. As a result the
 * model gets one update per burst, and none while it is applying a page or changing the tree.
 * Closing is intercepted: the first request is cancelled, the workspace is saved and the model
 * disposed, and then the window closes for real with _closing set.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

public sealed partial class ComparisonWorkbenchWindow : Window
{
    private const double MinimumFoldersWidth = 200;
    private const double MinimumInspectorWidth = 260;
    private const double CollapsedInspectorWidth = 62;
    private const double PaneDividerWidth = 6;
    /// <summary>
    /// Maps grid columns to comparison columns for the sorting, cell-press and context-menu
    /// handlers. A grid column with no entry here is ignored by all three.
    /// </summary>
    private readonly Dictionary<DataGridColumn, ComparisonColumn> _columns = [];
    /// <summary>
    /// The remembered pane widths change only after a splitter drag while that pane is expanded,
    /// and each change queues a workspace save.
    /// </summary>
    private double _inspectorWidth = 380;
    private double _foldersWidth = 268;
    private ComparisonWorkbenchViewModel? _model;
    private ComparisonColumn _sort;
    private bool _descending;
    private bool _restoring;
    private bool _actionColumnVisible;
    /// <summary>
    /// Cancelled once, in PrepareCloseAsync.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _closing;
    /// <summary>
    /// Holds the single close preparation, so repeated close requests await the same save and
    /// dispose.
    /// </summary>
    private Task? _prepareClose;
    /// <summary>
    /// Set while a grid selection update is posted but has not yet run, so a burst of
    /// SelectionChanged events produces one model call.
    /// </summary>
    private bool _selectionQueued;
    private bool _folderSelectionQueued;
    private bool _restoringFolderSelection;
    private CancellationTokenSource? _layoutSaveDelay;
    private readonly AutoHidePaneBehavior _foldersAutoHide;
    private ComparisonRowViewModel? _fileMenuRow;
    private ComparisonColumn? _fileMenuColumn;

    public ComparisonWorkbenchWindow()
    {
        InitializeComponent();
        MappingList.ItemTemplate = new FuncDataTemplate<OrderedPathMappingRowViewModel>((_, _) => BuildMappingRow(), supportsRecycling: true);
        LeftFileDetailsHost.ContentTemplate = CellTemplate();
        RightFileDetailsHost.ContentTemplate = CellTemplate();
        Opened += delegate { UpdateManifestWorkspaceMinimums(); };
        SizeChanged += delegate(object? _, SizeChangedEventArgs args)
        {
            if (args.WidthChanged)
                FitManifestPanes();
        };
        ScalingChanged += delegate { UpdateManifestWorkspaceMinimums(); };
        ResourcesChanged += delegate
        {
            // Deferred to Loaded priority instead of being recomputed inside the ResourcesChanged
            // callback itself.
            Dispatcher.UIThread.Post(UpdateManifestWorkspaceMinimums, DispatcherPriority.Loaded);
        };
        ComparisonInspectorScroll.AddHandler(
            GotFocusEvent,
            delegate(object? _, GotFocusEventArgs args)
            {
                // Only Tab or arrow-key focus scrolls the inspector to the focused control;
                // pointer focus leaves the scroll position alone. The handler is registered for
                // the tunnel phase.
                ComparisonInspectorScroll.BringIntoViewOnFocusChange = args.NavigationMethod
                    is NavigationMethod.Tab or NavigationMethod.Directional;
            },
            RoutingStrategies.Tunnel);
        Opened += delegate
        {
            ComparisonInspectorScroll.RegisterAnchorCandidate(SelectedActionSelector);
        };
        Closed += delegate
        {
            ComparisonInspectorScroll.UnregisterAnchorCandidate(SelectedActionSelector);
        };
        // With no model bound, the folders pane counts as expanded.
        _foldersAutoHide = new AutoHidePaneBehavior(
            this,
            FoldersPanel,
            FoldersEdgeRevealTarget,
            FoldersFloatingExpandButton,
            () => _model?.FoldersExpanded ?? true,
            ApplyFolders,
            () => FolderTree.Focus());
        Closed += delegate { _foldersAutoHide.Dispose(); };
        BuildColumns();
        CloseButton.Click += delegate { Close(); };
        DataContextChanged += delegate
        {
            // Detach from the previous model first, otherwise it would keep raising events into
            // this window after a rebind.
            if (_model is not null)
            {
                _model.PropertyChanged -= OnModelChanged;
                _model.PageApplied -= RestoreSelection;
                _model.FolderSelectionApplied -= RestoreFolderSelection;
            }
            _model = DataContext as ComparisonWorkbenchViewModel;
            BuildColumns();
            if (_model is not null)
            {
                _model.PropertyChanged += OnModelChanged;
                _model.PageApplied += RestoreSelection;
                _model.FolderSelectionApplied += RestoreFolderSelection;
            }
            RestoreWorkspace();
        };
        ComparisonGrid.Sorting += async delegate(object? _, DataGridColumnEventArgs args)
        {
            // Marked handled so the grid does not reorder its own rows; the model performs the
            // sort.
            args.Handled = true;
            if (_model is null || !_columns.TryGetValue(args.Column, out var column))
                return;
            // This toggles direction only on a repeated click. A first click on LeftPath gives
            // ascending, a second click on LeftPath gives descending, and a click on another
            // column resets to ascending.
            _descending = _sort == column && !_descending;
            _sort = column;
            TableColumnHeader.SetSort(ComparisonGrid, args.Column, _descending);
            await _model.SortAsync(column, _descending);
        };
        ComparisonGrid.SelectionChanged += delegate
        {
            // Selection changes made while the model applies a page are programmatic, so they are
            // not echoed back.
            if (_selectionQueued || _model?.IsApplyingPage == true)
                return;
            _selectionQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (!_selectionQueued)
                    return;
                _selectionQueued = false;
                // If the model became busy or started applying a page before this runs, the user's
                // selection change is dropped.
                if (_model is { IsApplyingPage: false, IsBusy: false })
                    _model.SetSelectedRows(ComparisonGrid.SelectedItems.OfType<ComparisonRowViewModel>());
            }, DispatcherPriority.Background);
        };
        ComparisonGrid.CellPointerPressed += delegate(object? _, DataGridCellPointerPressedEventArgs args)
        {
            // Cleared on every press, so a left click discards an earlier right-click record.
            _fileMenuRow = null;
            _fileMenuColumn = null;
            // ContextRequested arrives after the matching PointerPressed. Record
            // only this native gesture.
            if (args.PointerPressedEventArgs.GetCurrentPoint(ComparisonGrid).Properties.PointerUpdateKind ==
                    PointerUpdateKind.RightButtonPressed
                && args.Row.DataContext is ComparisonRowViewModel row
                && _columns.TryGetValue(args.Column, out var column)
                && column is ComparisonColumn.LeftPath or ComparisonColumn.RightPath)
            {
                _fileMenuRow = row;
                _fileMenuColumn = column;
            }
        };
        ComparisonGrid.ContextRequested += delegate(object? _, ContextRequestedEventArgs args)
        {
            // A context request on a column header, or anywhere inside one, opens the column
            // chooser instead of row actions.
            if (args.Source is Control grid &&
                (grid is DataGridColumnHeader ||
                 grid.GetVisualAncestors().OfType<DataGridColumnHeader>().Any()))
            {
                ShowColumns(grid);
                args.Handled = true;
                return;
            }

            if (args.Source is not Control cell ||
                (cell as DataGridRow ?? cell.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault()) is not { } dataGridRow ||
                dataGridRow.DataContext is not ComparisonRowViewModel row)
            {
                return;
            }

            // File actions appear only when the preceding right-click hit this same row in a path
            // column. Other context requests on rows are still marked handled but show nothing.
            if (ReferenceEquals(row, _fileMenuRow) && _fileMenuColumn is { } column)
                ShowFileActions(dataGridRow, row, column);
            _fileMenuRow = null;
            _fileMenuColumn = null;
            args.Handled = true;
        };

        InspectorSplitter.DragCompleted += delegate
        {
            if (_model?.InspectorExpanded != true)
                return;
            // Column 2 of the workspace grid is the inspector pane.
            _inspectorWidth = ComparisonWorkspace.ColumnDefinitions[2].ActualWidth;
            QueueWorkspaceSave();
        };
        FolderTree.AddHandler(
            TreeViewItem.CollapsedEvent,
            delegate
            {
                // Collapsing a node can change the tree's selection, so the model's folder
                // selection is reapplied.
                RestoreFolderSelection(this, EventArgs.Empty);
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        FolderTree.AddHandler(
            TreeViewItem.ExpandedEvent,
            async delegate(object? _, RoutedEventArgs args)
            {
                if (_model is not null
                    && args.Source is TreeViewItem { DataContext: SyncFolderNode node })
                {
                    // Children are loaded on demand before the selection is restored, so selected
                    // descendants exist as items.
                    await _model.LoadFolderChildrenAsync(node);
                    RestoreFolderSelection(this, EventArgs.Empty);
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        FolderTree.AddHandler(
            PointerPressedEvent,
            OnFolderPointerPressed,
            RoutingStrategies.Tunnel);
        FolderTree.AddHandler(
            KeyDownEvent,
            OnFolderKeyDown,
            RoutingStrategies.Tunnel);
        FolderTree.SelectionChanged += delegate
        {
            // Skips changes made by RestoreFolderSelection or by the model's own tree edits, and
            // skips when an update is already queued.
            if (_restoringFolderSelection
                || _model?.IsChangingFolderTree == true
                || _folderSelectionQueued)
                return;
            _folderSelectionQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (!_folderSelectionQueued)
                    return;
                _folderSelectionQueued = false;
                if (_model is { IsChangingFolderTree: false, IsBusy: false })
                {
                    _model.SetSelectedFolders(
                        FolderTree.SelectedItems.OfType<SyncFolderNode>(),
                        loadPage: true);
                }
                else
                {
                    // While the model is busy or changing the tree, the tree is reset to the
                    // model's selection rather than pushing the user's choice.
                    RestoreFolderSelection(this, EventArgs.Empty);
                }
            }, DispatcherPriority.Background);
        };
        FoldersSplitter.DragCompleted += delegate
        {
            if (_model?.FoldersExpanded != true)
                return;
            // Column 0 of the folder workspace grid is the folders pane.
            _foldersWidth = FolderWorkspace.ColumnDefinitions[0].ActualWidth;
            QueueWorkspaceSave();
        };
        Closing += async delegate(object? _, WindowClosingEventArgs args)
        {
            // After _closing is set, the close proceeds normally; before that, every request is
            // cancelled and redirected.
            if (_closing)
                return;
            args.Cancel = true;
            await CloseForOwnerShutdownAsync();
        };
    }

    private async Task PrepareCloseAsync()
    {
        // A pending delayed save is cancelled because the workspace is saved directly below.
        _layoutSaveDelay?.Cancel();
        _lifetime.Cancel();
        if (_model is null)
            return;
        await SaveWorkspaceAsync();
        await _model.DisposeAsync();
    }

    public async Task CloseForOwnerShutdownAsync()
    {
        if (_closing)
            return;
        // Closing events and owner shutdown can both arrive here; ??= keeps them sharing one
        // preparation task.
        _prepareClose ??= PrepareCloseAsync();
        try { await _prepareClose; }
        finally
        {
            _closing = true;
            Close();
        }
    }
}
