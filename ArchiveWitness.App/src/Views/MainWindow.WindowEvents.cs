/*
 * Handles the main window's events: closing, view-model changes, header and pane sizing, keyboard
 * shortcuts, ad hoc verification windows and file-grid selection and sorting. Closing is cancelled
 * first, then re-raised with Close() once pending column-width saves are flushed or the user has
 * agreed to interrupt work. View-model property changes are routed to the matching layout, column
 * or selection update. Grid selection and selection restore both post their work to the dispatcher
 * and share one version counter, so only the newest request runs. A suppression flag stops a
 * programmatic restore from being sent back to the view model as a user change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Themes;
using ArchiveWitness.App.Text;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using System.ComponentModel;
using System.Globalization;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs on every close attempt. Before its first await it sets Cancel, then calls Close() again
    /// later, which re-enters this handler. The _closeConfirmed flag lets that second pass through.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs eventArgs)
    {
        // Set only after work was interrupted or none was running, so the re-raised close is
        // allowed without further checks.
        if (_closeConfirmed)
        {
            return;
        }
        // Width saves are pending when queued widths exist or a save task has not completed.
        // Cancel is set before the await because the event args are read when the handler first
        // yields.
        if (_pendingFileColumnWidths.Count > 0 || _fileColumnWidthSave is not null and not { IsCompleted: true })
        {
            eventArgs.Cancel = true;
            // A flush or dialog is already running for an earlier close request, so this request
            // stays cancelled and is ignored.
            if (_closeConfirmationInProgress)
            {
                return;
            }

            _closeConfirmationInProgress = true;
            try
            {
                // After the flush, Close() raises this event again, and the unfinished-work checks
                // below run on that pass.
                await FlushFileColumnWidthsAsync();
            }
            finally
            {
                // Cleared in finally so that a flush that throws does not block later close
                // attempts.
                _closeConfirmationInProgress = false;
            }

            Close();
            return;
        }

        // With no view model, or with no unfinished operations and no comparison workbenches open,
        // the window closes at once after external tools are stopped.
        if (DataContext is not MainWindowViewModel viewModel ||
            (viewModel.UnfinishedOperationCount == 0 && _comparisonWorkbenches.Count == 0))
        {
            _stopExternalTools?.Invoke();
            _closeConfirmed = true;
            return;
        }

        eventArgs.Cancel = true;
        if (_closeConfirmationInProgress)
        {
            return;
        }

        _closeConfirmationInProgress = true;
        try
        {
            // The count is read once and used for the dialog and the interrupt step. When it is 0
            // (only workbenches are open) no dialog appears. For a count of 1 the plural suffix
            // argument is empty; for 3 it is the S text.
            var count = viewModel.UnfinishedOperationCount;
            var proceed = count == 0 ||
                await new MessageDialog(
                    Main_Jobs.OnWindowClosing_InterruptRunningWork_Text,
                    string.Format(CultureInfo.CurrentCulture, Main_Jobs.OnWindowClosing_ArchiveWitnessStillHas_Text, count, count == 1 ? string.Empty : Main_Jobs.OnWindowClosing_S_Text),
                    Main_Jobs.OnWindowClosing_CloseAndInterrupt_Text,
                    Main_Jobs.OnWindowClosing_KeepWorking_Text).ShowDialog<bool>(this);
            // If the user keeps working, the window stays open and the finally block clears the
            // in-progress flag.
            if (!proceed)
            {
                return;
            }
            if (count > 0)
            {
                await viewModel.InterruptOperationsForApplicationExitAsync();
            }
            // Iterates over a copy so the workbench list can change while each workbench closes
            // without breaking the loop.
            foreach (var workbench in _comparisonWorkbenches.ToArray())
            {
                await workbench.CloseForOwnerShutdownAsync();
            }
            _stopExternalTools?.Invoke();
            _closeConfirmed = true;
            // _closeConfirmed is now true, so this Close() returns at the first check.
            Close();
        }
        finally
        {
            _closeConfirmationInProgress = false;
        }
    }

    /// <summary>
    /// Each property name is tested on its own rather than with else-if, so one notification runs
    /// every update whose condition matches.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (sender is not MainWindowViewModel viewModel)
        {
            return;
        }
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.CurrentSettings))
        {
            ApplicationAppearance.Apply(viewModel.CurrentSettings);
        }
        if (eventArgs.PropertyName is nameof(MainWindowViewModel.ArchivesPanePinnedOpen) or
            nameof(MainWindowViewModel.InspectorPaneExpanded) or
            nameof(MainWindowViewModel.ArchivesPaneWidth) or
            nameof(MainWindowViewModel.InspectorPaneWidth))
        {
            ApplyWorkspaceLayout(viewModel);
        }
        // A new restore version means the file page was reapplied. Stored column widths are
        // applied before the selection is restored on the rebuilt rows.
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.FileSelectionRestoreVersion))
        {
            ApplyFileColumnWidths(viewModel);
            ScheduleFileSelectionRestore(viewModel);
        }
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.SelectedFileIds))
        {
            ScheduleFileSelectionRestore(viewModel);
        }
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.FileTableColumnWidths))
        {
            ApplyFileColumnWidths(viewModel);
        }
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.InitialUsageTipsSummaryRequestVersion))
        {
            // Posted at Loaded priority so the summary shows after pending layout work, not inside
            // this notification.
            Dispatcher.UIThread.Post(ShowInitialUsageTipsSummary, DispatcherPriority.Loaded);
        }
        // When the licence lapses, the menu is hidden and every comparison workbench and ad hoc
        // verification window is closed. Copies are iterated because each ad hoc window's Closed
        // handler removes it from the list.
        if (eventArgs.PropertyName == nameof(MainWindowViewModel.IsLicensedForNormalOperations) &&
            !viewModel.IsLicensedForNormalOperations)
        {
            _archiveActionsMenu?.Hide();
            foreach (var workbench in _comparisonWorkbenches.ToArray())
                workbench.Close();
            foreach (var window in _adHocVerificationWindows.ToArray())
                window.Close();
        }
        // Any single column toggle reapplies the visibility of all columns.
        if (eventArgs.PropertyName is nameof(MainWindowViewModel.ShowArchiveColumn) or
            nameof(MainWindowViewModel.ShowFolderColumn) or
            nameof(MainWindowViewModel.ShowActionColumn) or
            nameof(MainWindowViewModel.ShowBlake3Column) or
            nameof(MainWindowViewModel.ShowSha256Column) or
            nameof(MainWindowViewModel.ShowSha512Column) or
            nameof(MainWindowViewModel.ShowFileColumn) or
            nameof(MainWindowViewModel.ShowSizeColumn) or
            nameof(MainWindowViewModel.ShowSha1Column) or
            nameof(MainWindowViewModel.ShowIntegrityColumn) or
            nameof(MainWindowViewModel.ShowDuplicateColumn) or
            nameof(MainWindowViewModel.ShowChecksumColumn) or
            nameof(MainWindowViewModel.ShowProtectionColumn) or
            nameof(MainWindowViewModel.ShowMediaColumn) or
            nameof(MainWindowViewModel.ShowMd5Column))
        {
            ApplyDisplayPreferences(viewModel);
        }
    }

    /// <summary>
    /// Measures header text in the selected-archive label's font, then sets the product name,
    /// button, search and clear-filter sizes to fit. It returns the smallest header width the
    /// layout needs. Sizes are set only once the header has a nonzero width.
    /// </summary>
    private double UpdateHeaderLayout()
    {
        var typeface = new Typeface(
            SelectedArchiveLabel.FontFamily,
            SelectedArchiveLabel.FontStyle,
            SelectedArchiveLabel.FontWeight);

        // Every string is measured at the label's font size, including the search and clear texts.
        double MeasureText(string text, Typeface face) =>
            new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                face,
                SelectedArchiveLabel.FontSize,
                Brushes.Transparent).Width;

        var displayLabel = SelectedArchiveLabel.Text ?? string.Empty;
        // Truncates by text elements, so a character built from several code points is never
        // split. For example, "Photographs" (11 elements) becomes "Photog…", while "Scans" stays
        // whole.
        var graphemes = new StringInfo(displayLabel);
        var minimumLabel = graphemes.LengthInTextElements <= 6
            ? displayLabel
            : graphemes.SubstringByTextElements(0, 6) + "…";
        // Horizontal padding plus borders plus 2 units of slack, added to the measured label text.
        var buttonChrome =
            SelectedArchiveButton.Padding.Left +
            SelectedArchiveButton.Padding.Right +
            SelectedArchiveButton.BorderThickness.Left +
            SelectedArchiveButton.BorderThickness.Right + 2;
        // maximumButtonWidth fits the six-element label and is the button's lower bound below.
        // preferredButtonWidth fits the full label.
        var maximumButtonWidth = Math.Ceiling(MeasureText(minimumLabel, typeface) + buttonChrome);
        var preferredButtonWidth = Math.Ceiling(MeasureText(displayLabel, typeface) + buttonChrome);
        var fullSearchWidth =
            MeasureText("Search", typeface) +
            MainSearchBox.Padding.Left +
            MainSearchBox.Padding.Right + 2;
        var compactSearchWidth = Math.Ceiling(fullSearchWidth);
        var clearButtonChrome =
            ClearFiltersButton.Padding.Left +
            ClearFiltersButton.Padding.Right + 2;
        var compactClearWidth = Math.Ceiling(MeasureText("Clear", typeface) + clearButtonChrome);
        var fullClearWidth = Math.Ceiling(MeasureText("Clear all filters", typeface) + clearButtonChrome);
        MainSearchGroup.MinWidth = compactSearchWidth;

        var availableWidth = MainHeaderLayout.Bounds.Width;
        // Bounds are zero before the first layout pass. Until then only the minimum widths are set
        // and the measured width is returned.
        if (availableWidth > 0)
        {
            // The product name shows only when the header is at least 780 wide. The margins narrow
            // from 14 and 18 to 0 and 8 when it is hidden.
            var showProductName = availableWidth >= 780;
            ProductNameText.IsVisible = showProductName;
            SelectedArchiveButton.Margin = showProductName
                ? new Thickness(14, 0, 0, 0)
                : default;
            MainSearchGroup.Margin = new Thickness(showProductName ? 18 : 8, 0, 0, 0);

            // The product name's width includes the button's 14-unit left margin, and is 0 when
            // the name is hidden.
            var productWidth = showProductName
                ? new FormattedText(
                    ProductNameText.Text ?? string.Empty,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(
                        ProductNameText.FontFamily,
                        ProductNameText.FontStyle,
                        ProductNameText.FontWeight),
                    ProductNameText.FontSize,
                    Brushes.Transparent).Width + 14
                : 0;
            var selectedBounds = SelectedArchiveButton.Bounds;
            var selectedControlOrigin = selectedBounds.Left -
                SelectedArchiveButton.Margin.Left;
            var reservedWidth = MainSearchGroup.Margin.Left +
                ClearFiltersButton.Margin.Left;
            // Space left for button, search and clear: total width minus product width, minus the
            // button's left origin, minus the search and clear margins.
            var toolbarWidth = availableWidth - productWidth -
                selectedControlOrigin - reservedWidth;
            // The short "Clear" label is used when the toolbar can't fit the minimum button, a
            // 160-wide search and the full clear label. Example: toolbar 500, button minimum 80,
            // full clear 110 gives 350 needed, so the full label stays.
            var compactClear = toolbarWidth < maximumButtonWidth + 160 + fullClearWidth;
            ClearFiltersButton.Content = compactClear ? "Clear" : "Clear all filters";
            var clearWidth = compactClear ? compactClearWidth : fullClearWidth;
            // Search width is capped at 160 but never below the compact width. Continuing the
            // example: 500 − 80 − 110 = 310, so search gets 160.
            var searchWidth = Math.Max(
                compactSearchWidth,
                Math.Min(160, toolbarWidth - maximumButtonWidth - clearWidth));
            // The button gets its full-label width if there is room, otherwise what remains, but
            // never less than the minimum. Example: preferred 250, remaining 500 − 160 − 110 =
            // 230, so the width is 230.
            var selectedWidth = Math.Min(preferredButtonWidth, toolbarWidth - searchWidth - clearWidth);
            SelectedArchiveButton.Width = Math.Max(maximumButtonWidth, selectedWidth);
            // The short watermark is used when under 180 remains after the button. In the example,
            // 500 − 230 = 270 leaves the long text.
            MainSearchBox.Watermark = toolbarWidth -
                SelectedArchiveButton.Width < 180
                    ? "Search"
                    : "Search paths, filenames, checksum";
        }

        // The result depends only on compact sizes, margins and borders, not on the current
        // bounds. ApplyWorkspaceLayout uses it as the table column's minimum.
        var measuredWidth =
            maximumButtonWidth + compactSearchWidth + compactClearWidth + 16 +
            MainHeaderLayout.Margin.Left + MainHeaderLayout.Margin.Right +
            TableHeaderBand.Margin.Left + TableHeaderBand.Margin.Right +
            TableHeaderBand.BorderThickness.Left +
            TableHeaderBand.BorderThickness.Right;
        return Math.Ceiling(measuredWidth);
    }

    private void ApplyWorkspaceLayout(MainWindowViewModel viewModel)
    {
        // Synchronised first so that TemporarilyOpen, read below, matches the pinned state.
        _archivesAutoHide.SynchronizePinnedState();
        // Minimum widths: 220 for a pinned archives pane, otherwise 0. The table needs at least
        // the header minimum less the archives width, and never under 120. The inspector needs its
        // minimum when expanded, otherwise the 62-wide rail.
        var archivesWidth = viewModel.ArchivesPanePinnedOpen ? 220.0 : 0;
        var tableWidth = Math.Max(120, UpdateHeaderLayout() - archivesWidth);
        var inspectorWidth = viewModel.InspectorPaneExpanded ? WorkspacePreferences.MinimumInspectorPaneWidth : 62.0;
        // Example: header 700 and pinned gives table 480. With a collapsed inspector, MinWidth is
        // max(640, 220 + 480 + 62) = 762.
        MinWidth = Math.Max(640, archivesWidth + tableWidth + inspectorWidth);
        // Uses the window's Width until the workspace has been laid out.
        var availableWidth = WorkspaceRoot.Bounds.Width > 0 ? WorkspaceRoot.Bounds.Width : Width;
        var requestedArchives = viewModel.ArchivesPanePinnedOpen
            ? viewModel.ArchivesPaneWidth
            : 0.0;
        var requestedInspector = viewModel.InspectorPaneExpanded
            ? viewModel.InspectorPaneWidth
            : 62.0;
        var (archivesWidthForLayout, inspectorWidthForLayout) = TablePresentation.FitPaneWidths(
            availableWidth,
            tableWidth,
            requestedArchives,
            archivesWidth,
            requestedInspector,
            inspectorWidth);
        var showTemporaryArchives = viewModel.ArchivesPanePinnedOpen || _archivesAutoHide.TemporarilyOpen;
        // A pinned pane stretches to fill its column. An unpinned pane floats at min(requested
        // width, max(220, available − inspector)) − 12. Example: 300 requested, 1000 available,
        // inspector 62 gives min(300, 938) − 12 = 288.
        ArchivesPane.Width = viewModel.ArchivesPanePinnedOpen
            ? double.NaN
            : Math.Min(viewModel.ArchivesPaneWidth, Math.Max(220.0, availableWidth - inspectorWidthForLayout)) - 12;
        ArchivesPane.HorizontalAlignment = viewModel.ArchivesPanePinnedOpen
            ? Avalonia.Layout.HorizontalAlignment.Stretch
            : Avalonia.Layout.HorizontalAlignment.Left;
        // Columns 0, 1 and 2 are archives, table and inspector. The archives column is capped at
        // 600 and the inspector at 900.
        WorkspaceLayout.ColumnDefinitions[0].MinWidth = archivesWidth;
        WorkspaceLayout.ColumnDefinitions[0].MaxWidth = 600;
        WorkspaceLayout.ColumnDefinitions[1].MinWidth = tableWidth;
        WorkspaceLayout.ColumnDefinitions[2].MinWidth = inspectorWidth;
        WorkspaceLayout.ColumnDefinitions[2].MaxWidth = 900;
        ArchivesSplitter.IsVisible = viewModel.ArchivesPanePinnedOpen;
        MainInspectorSplitter.IsVisible = viewModel.InspectorPaneExpanded;
        WorkspaceLayout.ColumnDefinitions[0].Width = new GridLength(archivesWidthForLayout);
        // Measured with unlimited space to get the pager's natural width for the compact check.
        MainFilePager.Measure(new Avalonia.Size(
            double.PositiveInfinity,
            double.PositiveInfinity));
        // When the centre column is narrower than the pager, the footer's side columns collapse to
        // 0 so the pager gets the full footer.
        var compactPager = availableWidth - archivesWidthForLayout - inspectorWidthForLayout <
            MainFilePager.DesiredSize.Width;
        FooterLayout.ColumnDefinitions[0].Width = new GridLength(
            compactPager ? 0 : Math.Max(0, archivesWidthForLayout - 12));
        ArchivesPane.IsVisible = showTemporaryArchives;
        // An unpinned pane spans two columns so it overlays the table instead of taking space from
        // it.
        Grid.SetColumnSpan(
            ArchivesPane,
            viewModel.ArchivesPanePinnedOpen ? 1 : 2);
        ArchiveCollapseButton.IsVisible = viewModel.ArchivesPanePinnedOpen;
        ArchivePinButton.IsVisible = !viewModel.ArchivesPanePinnedOpen;
        // The edge reveal target and floating expand button show only while the pane is neither
        // pinned nor temporarily open.
        ArchiveEdgeRevealTarget.IsVisible =
            !viewModel.ArchivesPanePinnedOpen &&
            !_archivesAutoHide.TemporarilyOpen;
        ArchivesFloatingExpandButton.IsVisible =
            !viewModel.ArchivesPanePinnedOpen &&
            !_archivesAutoHide.TemporarilyOpen;
        WorkspaceLayout.ColumnDefinitions[2].Width = new GridLength(inspectorWidthForLayout);
        FooterLayout.ColumnDefinitions[4].Width = new GridLength(
            compactPager ? 0 : inspectorWidthForLayout - 12);
        InspectorPane.IsVisible = viewModel.InspectorPaneExpanded;
        InspectorActionRail.IsVisible = !viewModel.InspectorPaneExpanded;
    }

    private void OnSelectedArchiveHeaderClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Clicking the header shows the unpinned archives pane temporarily. When the pane is
        // pinned, or there is no view model, it focuses the archive list instead.
        if (DataContext is MainWindowViewModel viewModel && !viewModel.ArchivesPanePinnedOpen)
        {
            ShowArchivesTemporarily();
        }
        else
        {
            ArchiveList.Focus();
        }
        eventArgs.Handled = true;
    }

    private void ShowArchivesTemporarily() => _archivesAutoHide.Show();

    private async void OnWindowKeyDown(object? sender, KeyEventArgs eventArgs)
    {
        // Escape or F11 in full screen restores the state saved in _lastWindowedState.
        if (WindowState == WindowState.FullScreen &&
            eventArgs.Key is Key.Escape or Key.F11)
        {
            WindowState = _lastWindowedState;
            eventArgs.Handled = true;
            return;
        }
        // HasFlag with both flags requires Control and Shift together. Extra modifiers such as Alt
        // do not block the shortcuts.
        if (DataContext is not MainWindowViewModel viewModel ||
            !eventArgs.KeyModifiers.HasFlag(KeyModifiers.Control | KeyModifiers.Shift))
        {
            return;
        }
        if (eventArgs.Key == Key.A)
        {
            // The temporary overlay is hidden before the pinned state toggles, so it doesn't stay
            // open over the new layout.
            _archivesAutoHide.Hide();
            await viewModel.ToggleArchivesPaneAsync();
            eventArgs.Handled = true;
        }
        else if (eventArgs.Key == Key.I)
        {
            await viewModel.ToggleInspectorPaneAsync();
            eventArgs.Handled = true;
        }
        else if (eventArgs.Key is Key.H or Key.V)
        {
            // Both H and V open ad hoc verification after the licence check. The key is marked
            // handled even when the capability is refused.
            if (await viewModel.EnsureLicenseCapabilityAsync(
                    LicenseCapability.AdHocChecksumVerification))
            {
                OpenAdHocVerification();
            }
            eventArgs.Handled = true;
        }
    }

    private async void OnAdHocVerificationClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The button takes the same licence-checked path as the keyboard shortcut. Without a view
        // model nothing opens.
        var viewModel = DataContext as MainWindowViewModel;
        if (viewModel is not null && await viewModel.EnsureLicenseCapabilityAsync(
                LicenseCapability.AdHocChecksumVerification))
        {
            OpenAdHocVerification();
        }
    }

    /// <summary>
    /// Does nothing when no verification service is available. Each call opens a separate window.
    /// </summary>
    public void OpenAdHocVerification(
        AdHocVerificationLaunchContext? launchContext = null)
    {
        if (_adHocVerificationService is null)
        {
            return;
        }

        var viewModel = DataContext as MainWindowViewModel;
        // Offers every algorithm in the default digest policy, or BLAKE3 alone when there is no
        // view model.
        IReadOnlyList<FileDigestAlgorithm> allDigestsPolicy = viewModel?.CurrentSettings.DefaultDigestPolicy.AllAlgorithms ??
            [FileDigestAlgorithm.Blake3];
        var window = new AdHocVerificationWindow(
            _adHocVerificationService,
            allDigestsPolicy,
            launchContext,
            viewModel);
        // Tracked so that a licence lapse can close it, and removed again when it closes.
        _adHocVerificationWindows.Add(window);
        window.Closed += (_, _) => _adHocVerificationWindows.Remove(window);
        window.Show(this);
        window.Activate();
    }

    /// <summary>
    /// Columns are found by header text: localised strings for most, literal algorithm names for
    /// the three SHA columns.
    /// </summary>
    private void ApplyDisplayPreferences(MainWindowViewModel viewModel)
    {
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Archive_Text, viewModel.ShowArchiveColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Folder_Text, viewModel.ShowFolderColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_File_Text, viewModel.ShowFileColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Size_Text, viewModel.ShowSizeColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Integrity_Text, viewModel.ShowIntegrityColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Action_Text, viewModel.ShowActionColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Checksum_Text, viewModel.ShowChecksumColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Protection_Text, viewModel.ShowProtectionColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Media_Text, viewModel.ShowMediaColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Duplicate_Text, viewModel.ShowDuplicateColumn);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Blake3_Text, viewModel.ShowBlake3Column);
        SetColumnVisibility("SHA-256", viewModel.ShowSha256Column);
        SetColumnVisibility("SHA-512", viewModel.ShowSha512Column);
        SetColumnVisibility("SHA-1", viewModel.ShowSha1Column);
        SetColumnVisibility(Main_FileTable.ApplyDisplayPreferences_Md5_Text, viewModel.ShowMd5Column);
    }

    private void SetColumnVisibility(string header, bool isVisible)
    {
        // Uses the first column whose header name matches exactly under ordinal comparison. A
        // header with no match changes nothing.
        var column = FileGrid.Columns.FirstOrDefault(candidate =>
            string.Equals(
                GetFileColumnHeaderName(candidate),
                header,
                StringComparison.Ordinal));
        if (column is not null)
        {
            column.IsVisible = isVisible;
        }
    }

    private async void OnArchiveAvailabilityTimerTick(object? sender, EventArgs eventArgs)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        // The licence clock is refreshed first, so archive availability is reconciled only while
        // the licence is valid.
        viewModel.RefreshLicenseClockState();
        if (viewModel.IsLicensedForNormalOperations)
        {
            await viewModel.ReconcileArchiveAvailabilityAsync();
        }
    }

    private void OnFileSelectionChanged(
        object? sender,
        SelectionChangedEventArgs eventArgs)
    {
        // Skips changes made by a restore, changes made while a page is applied, and changes that
        // arrive while a post is already queued. A burst of selection changes becomes one update.
        if (_suppressFileSelectionChanged ||
            DataContext is not MainWindowViewModel viewModel ||
            sender is not DataGrid { } dataGrid ||
            viewModel.IsApplyingFilePage ||
            _fileSelectionChangeScheduled)
        {
            return;
        }
        _fileSelectionChangeScheduled = true;

        // Shares its counter with ScheduleFileSelectionRestore. A later restore makes this post
        // stale, and the restore clears the scheduled flag itself.
        var selectionVersion = ++_pendingFileSelectionRestoreVersion;
        Dispatcher.UIThread.Post(() =>
        {
            if (selectionVersion != _pendingFileSelectionRestoreVersion)
            {
                return;
            }
            _fileSelectionChangeScheduled = false;
            if (_suppressFileSelectionChanged ||
                DataContext is not MainWindowViewModel current ||
                !ReferenceEquals(current, viewModel))
            {
                return;
            }

            // Reads the grid's selection when the post runs, so the view model gets the final set
            // of the burst.
            viewModel.SetSelectedFiles(dataGrid.SelectedItems.OfType<FileRowViewModel>());
        }, DispatcherPriority.Background);
    }

    private void OnFileGridSorting(
        object? sender,
        DataGridColumnEventArgs eventArgs)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Marked handled so the grid does not sort itself. The view model toggles the sort, and
        // the returned direction sets the header indicator. A null SortMemberPath is passed as an
        // empty string.
        eventArgs.Handled = true;
        var columnName = eventArgs.Column.SortMemberPath ?? string.Empty;
        var sortIsDescending = viewModel.ToggleFileSort(columnName);
        TableColumnHeader.SetSort(FileGrid, eventArgs.Column, sortIsDescending);
    }

    private void ScheduleFileSelectionRestore(MainWindowViewModel viewModel)
    {
        // Clears the pending-change flag and claims a new version, so a selection change posted
        // earlier exits without running.
        _fileSelectionChangeScheduled = false;
        var requestedVersion = ++_pendingFileSelectionRestoreVersion;
        Dispatcher.UIThread.Post(() =>
        {
            if (_pendingFileSelectionRestoreVersion != requestedVersion ||
                DataContext is not MainWindowViewModel current ||
                !ReferenceEquals(current, viewModel))
            {
                return;
            }

            var restoredIds = viewModel.SelectedFileIds;
            var focusedFile = viewModel.SelectedFile;
            // Each Id in Files must be unique, since ToDictionary throws on a duplicate key. The
            // ordered ids are then looked up in this map.
            var availableById = viewModel.Files.ToDictionary(row => row.Id);
            var orderedIds = FileSelectionRestorePolicy.OrderAvailableSelection(
                viewModel.Files.Select(row => row.Id).ToArray(),
                restoredIds,
                focusedFile?.Id);
            // Suppression makes OnFileSelectionChanged ignore the changes Apply causes. It is
            // reset in finally even if Apply throws.
            _suppressFileSelectionChanged = true;
            try
            {
                TableSelection.Apply(FileGrid, orderedIds.Select(id => availableById[id]));
            }
            finally
            {
                _suppressFileSelectionChanged = false;
            }
        }, DispatcherPriority.Background);
    }

    private void OnFileGridLoadingRow(object? sender, DataGridRowEventArgs eventArgs)
    {
        // LoadingRow fires as rows are created or reused, so the background is set for each row's
        // current item.
        UpdateFileRowBackground(eventArgs.Row);
    }

    private void OnFileGridCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs eventArgs)
    {
        // Only a right-button press on a file row records the column and file id, kept in fields
        // for code that runs after the press.
        if (eventArgs.Row.DataContext is FileRowViewModel row && eventArgs.PointerPressedEventArgs.GetCurrentPoint(FileGrid).Properties.PointerUpdateKind == PointerUpdateKind.RightButtonPressed)
        {
            _rightClickedFileColumn = eventArgs.Column;
            _rightClickedFileId = row.Id;
        }
    }

    private async void OnFileColumnFilterClick(object? sender, RoutedEventArgs eventArgs)
    {
        // The button's Tag holds the field name to filter. Any other sender, or a missing view
        // model, is ignored.
        if (sender is not Button { Tag: string fieldName } button ||
            DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        eventArgs.Handled = true;
        await FileColumnFilterFlyout.ShowAsync(
            button,
            fieldName,
            viewModel);
    }
}
