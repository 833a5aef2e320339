/*
 * Code-behind for the main window that wires the workspace panes, splitters and title bar to a
 * MainWindowViewModel and remembers the file grid's column widths. Column width edits are buffered
 * in memory, grouped by whether the selected item is an archive and then by column header name. A
 * pointer release over the grid flushes that buffer to the view model, and the widths are then
 * re-applied. The Opened handler subscribes to the view model and applies the layout. The Closed
 * handler undoes that subscription, stops the timer and closes the dialogs and windows this window
 * keeps track of.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.App.Themes;
using ArchiveWitness.Core.Services;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Media;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// True while ApplyFileColumnWidths is writing widths, so the per-column handler does not
    /// record those writes as user edits.
    /// </summary>
    private bool _applyingFileColumnWidths;
    /// <summary>
    /// The save that is currently running; FlushFileColumnWidthsAsync hands this back instead of
    /// starting a second save.
    /// </summary>
    private Task? _fileColumnWidthSave;
    /// <summary>
    /// Widths taken from the columns at construction, used as the fallback width and as the cap for
    /// Folder auto-sizing.
    /// </summary>
    private readonly Dictionary<DataGridColumn, double> _defaultFileColumnWidths = new();
    /// <summary>
    /// Unsaved user edits, keyed by the selected archive's IsArchive (false when nothing is
    /// selected), then by column header name.
    /// </summary>
    private readonly Dictionary<bool, Dictionary<string, double>> _pendingFileColumnWidths = new();
    private readonly Dictionary<Guid, JobSummaryDialog> _jobDetailsWindows = new();
    private readonly HashSet<ComparisonWorkbenchWindow> _comparisonWorkbenches = [];
    private readonly HashSet<AdHocVerificationWindow> _adHocVerificationWindows = [];
    private readonly DispatcherTimer _archiveAvailabilityTimer;
    private readonly AutoHidePaneBehavior _archivesAutoHide;
    private readonly AdHocVerificationService? _adHocVerificationService;
    private readonly FileFinderService? _fileFinderService;
    private readonly Action? _stopExternalTools;
    private MainWindowViewModel? _subscribedViewModel;
    private DataGridColumn? _rightClickedFileColumn;
    private Guid? _rightClickedFileId;
    private MenuFlyout? _archiveActionsMenu;
    private bool _suppressFileSelectionChanged;
    private bool _fileSelectionChangeScheduled;
    private bool _closeConfirmationInProgress;
    private bool _closeConfirmed;
    private bool _initialUsageTipsStarted;
    private bool _initialUsageTipsSummaryShown;
    private int _pendingFileSelectionRestoreVersion;
    /// <summary>
    /// Only Normal or Maximized are stored here, so a minimized state is never recorded as the one
    /// to return to.
    /// </summary>
    private WindowState _lastWindowedState = WindowState.Maximized;
    private Control? _captionButtonsPanel;

    public MainWindow()
        : this(null)
    { }

    public MainWindow(AdHocVerificationService? adHocVerificationService, FileFinderService? fileFinderService = null, Action? stopExternalTools = null)
    {
        InitializeComponent();
        // Job cards built by BuildJobCard are recycled between rows rather than rebuilt for each
        // item.
        JobsList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<JobRowViewModel>((_, _) => BuildJobCard(), supportsRecycling: true);
        // This must follow InitializeComponent, because it reads FileGrid.Columns to record their
        // default widths.
        InitializeFileColumnWidths();
        _adHocVerificationService = adHocVerificationService;
        _fileFinderService = fileFinderService;
        _stopExternalTools = stopExternalTools;
        _archiveAvailabilityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _archiveAvailabilityTimer.Tick += OnArchiveAvailabilityTimerTick;
        // The three delegates let the behavior ask whether the pane is pinned, run the workspace
        // layout again and move focus to the archive list.
        _archivesAutoHide = new AutoHidePaneBehavior(this, ArchivesPane, ArchiveEdgeRevealTarget, ArchivesFloatingExpandButton,
            () => (DataContext as MainWindowViewModel)?.ArchivesPanePinnedOpen == true,
            () => { if (DataContext is MainWindowViewModel viewModel) ApplyWorkspaceLayout(viewModel); },
            () => ArchiveList.Focus());
        ArchivesSplitter.DragCompleted += async (_, _) =>
        {
            // A width is saved only while the archives pane is pinned open; column 0 is measured
            // and the inspector width passes through unchanged.
            if (DataContext is MainWindowViewModel viewModel && viewModel.ArchivesPanePinnedOpen)
                await viewModel.SetPaneWidthsAsync(WorkspaceLayout.ColumnDefinitions[0].ActualWidth, viewModel.InspectorPaneWidth);
        };
        MainInspectorSplitter.DragCompleted += async (_, _) =>
        {
            // Same as above for the inspector in column 2; it is saved only while the inspector is
            // expanded.
            if (DataContext is MainWindowViewModel viewModel && viewModel.InspectorPaneExpanded)
                await viewModel.SetPaneWidthsAsync(viewModel.ArchivesPaneWidth, WorkspaceLayout.ColumnDefinitions[2].ActualWidth);
        };
        WorkspaceRoot.SizeChanged += (_, _) => { if (DataContext is MainWindowViewModel viewModel) ApplyWorkspaceLayout(viewModel); };
        // Tunnelling with handledEventsToo lets the window see key presses before the focused
        // control does, even ones a control marks as handled.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        MainHeaderLayout.SizeChanged += (_, _) => UpdateHeaderLayout();
        SelectedArchiveLabel.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBlock.TextProperty && DataContext is MainWindowViewModel viewModel)
                ApplyWorkspaceLayout(viewModel);
        };
        PropertyChanged += (_, change) =>
        {
            if (change.Property == WindowStateProperty &&
                WindowState is WindowState.Normal or WindowState.Maximized)
                _lastWindowedState = WindowState;
        };
        TitleBar.SizeChanged += (_, _) => UpdateCaptionCommandInset(this, null);
        Opened += (_, _) =>
        {
            // The overlay panel that holds the system caption buttons is found by name from the
            // visual root, the window itself when nothing hosts it. It only exists once the window
            // is open, which is why this runs in Opened and not in the constructor.
            _captionButtonsPanel = (this.GetVisualAncestors().LastOrDefault() ?? this).GetVisualDescendants()
                .OfType<Control>()
                .FirstOrDefault(control => control.Name == "PART_OverlayPanel");
            if (_captionButtonsPanel is not null)
                _captionButtonsPanel.SizeChanged += UpdateCaptionCommandInset;

            // Applies the inset at once instead of waiting for the first size change of the panel.
            UpdateCaptionCommandInset(this, null);
            _archiveAvailabilityTimer.Start();
            // Without a MainWindowViewModel the caption inset and the timer still work, but
            // appearance, subscription and layout are skipped.
            if (DataContext is not MainWindowViewModel viewModel)
                return;

            ApplicationAppearance.Apply(viewModel.CurrentSettings);
            // Kept so that Closed unsubscribes from this exact instance, even if DataContext has
            // changed since.
            _subscribedViewModel = viewModel;
            viewModel.PropertyChanged += OnViewModelPropertyChanged;
            ApplyDisplayPreferences(viewModel);
            ApplyFileColumnWidths(viewModel);
            ApplyWorkspaceLayout(viewModel);
        };
        Closing += OnWindowClosing;
        Closed += (_, _) =>
        {
            if (_captionButtonsPanel is not null)
                _captionButtonsPanel.SizeChanged -= UpdateCaptionCommandInset;
            _archiveAvailabilityTimer.Stop();
            _archivesAutoHide.Dispose();
            if (_subscribedViewModel is not null)
            {
                _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _subscribedViewModel = null;
            }
            // Each collection is copied with ToArray first, so the loop does not depend on the
            // collection staying unchanged while windows close.
            foreach (var dialog in _jobDetailsWindows.Values.ToArray())
                dialog.CloseForOwnerShutdown();
            foreach (var workbench in _comparisonWorkbenches.ToArray())
                workbench.Close();
            foreach (var verificationWindow in _adHocVerificationWindows.ToArray())
                verificationWindow.Close();
        };
    }

    private void InitializeFileColumnWidths()
    {
        foreach (var column in FileGrid.Columns)
        {
            _defaultFileColumnWidths.Add(column, column.Width.Value);
            column.PropertyChanged += (_, args) =>
            {
                // Ignores widths written by ApplyFileColumnWidths, other properties, and changes
                // made when no view model is attached.
                if (_applyingFileColumnWidths || args.Property.Name != "Width" ||
                    DataContext is not MainWindowViewModel viewModel)
                    return;
                // An absolute width set again to the same value (for example 120 to 120) is not
                // recorded as an edit.
                if (column.Width.IsAbsolute && args.OldValue is DataGridLength oldWidth &&
                    oldWidth.IsAbsolute && oldWidth.Value == column.Width.Value)
                    return;

                var isArchive = viewModel.SelectedArchive?.IsArchive ?? false;
                if (!_pendingFileColumnWidths.TryGetValue(isArchive, out var widths))
                    _pendingFileColumnWidths.Add(isArchive, widths = new Dictionary<string, double>());
                // Columns without a header name are not tracked.
                var headerName = GetFileColumnHeaderName(column);
                if (headerName is not null)
                    widths[headerName] = column.Width.Value;
            };
        }

        // With handledEventsToo, any pointer release inside the grid tries a flush, even when a
        // child control has already handled the release.
        FileGrid.AddHandler(InputElement.PointerReleasedEvent,
            async (_, _) => await FlushFileColumnWidthsAsync(),
            RoutingStrategies.Bubble, handledEventsToo: true);
    }

    private void ApplyFileColumnWidths(MainWindowViewModel viewModel)
    {
        // The flag is cleared in finally, so an exception here cannot leave the recording of user
        // edits switched off.
        _applyingFileColumnWidths = true;
        try
        {
            _pendingFileColumnWidths.TryGetValue(viewModel.SelectedArchive?.IsArchive ?? false, out var pendingWidths);
            foreach (var (column, defaultWidth) in _defaultFileColumnWidths)
            {
                var headerName = GetFileColumnHeaderName(column);
                if (headerName is null)
                    continue;

                // Order of precedence: an unsaved edit, then a width saved in the view model, then
                // Folder auto-sizing, then the default.
                var width = defaultWidth;
                if (pendingWidths?.TryGetValue(headerName, out var pendingWidth) == true)
                {
                    width = pendingWidth;
                }
                else if (viewModel.FileTableColumnWidths?.TryGetValue(headerName, out var savedWidth) == true)
                {
                    width = savedWidth;
                }
                else if (headerName == "Folder" && column.IsVisible)
                {
                    var typeface = new Typeface(FileGrid.FontFamily, FileGrid.FontStyle, FileGrid.FontWeight, FontStretch.Normal);
                    width = new FormattedText((column.Header as TableColumnHeader)?.Title ?? headerName,
                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FileGrid.FontSize, Brushes.Transparent).Width + 50;
                    foreach (var folderPath in viewModel.Files.Select(row => row.FolderPath).Distinct(StringComparer.Ordinal))
                    {
                        width = Math.Max(width, new FormattedText(folderPath,
                            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FileGrid.FontSize, Brushes.Transparent).Width + 16);
                        if (width >= defaultWidth)
                            break;
                    }
                    width = Math.Min(defaultWidth, Math.Ceiling(width));
                }

                // Skips setting a width that is already absolute and equal, so no needless
                // property change is raised.
                if (column.Width.Value == width && column.Width.IsAbsolute)
                    continue;
                column.Width = new DataGridLength(width);
            }
        }
        finally
        {
            _applyingFileColumnWidths = false;
        }
    }

    private Task FlushFileColumnWidthsAsync()
    {
        // Edits recorded during a running save are picked up by that same save, because its loop
        // checks Count again after each await.
        if (_fileColumnWidthSave is { IsCompleted: false })
            return _fileColumnWidthSave;
        if (_pendingFileColumnWidths.Count == 0)
            return Task.CompletedTask;

        return _fileColumnWidthSave = SavePendingFileColumnWidthsAsync();
    }

    private async Task SavePendingFileColumnWidthsAsync()
    {
        // With no view model to save into, the buffered widths are discarded.
        if (DataContext is not MainWindowViewModel viewModel)
        {
            _pendingFileColumnWidths.Clear();
            return;
        }

        while (_pendingFileColumnWidths.Count > 0)
        {
            var isArchive = _pendingFileColumnWidths.Keys.First();
            var widths = _pendingFileColumnWidths[isArchive];
            // The group is removed before the await, so edits made during the save form a new
            // group that this loop then handles.
            _pendingFileColumnWidths.Remove(isArchive);
            await viewModel.SetFileTableColumnWidthsAsync(isArchive, widths);
        }

        // The buffer is now empty, so re-applying lets the widths stored in the view model take
        // effect.
        ApplyFileColumnWidths(viewModel);
    }

    /// <summary>
    /// Reserve room for the native caption buttons.
    /// </summary>
    private void UpdateCaptionCommandInset(object? sender, SizeChangedEventArgs? eventArgs)
    {
        // If the panel was not found or has not been measured yet, the current margin is left as
        // it is.
        if (_captionButtonsPanel is null || _captionButtonsPanel.Bounds.Width <= 0)
            return;

        // The left inset shrinks to 12 when the title bar is narrower than 740, otherwise it is
        // 220. The right inset clears the caption buttons, so a 138-wide panel gives 150.
        TitleBarCommands.Margin = new Thickness(
            TitleBar.Bounds.Width < 740 ? 12 : 220,
            0,
            _captionButtonsPanel.Bounds.Width + 12,
            0);
    }
}
