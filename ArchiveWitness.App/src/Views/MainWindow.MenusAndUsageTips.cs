/*
 * Builds the main window's right-click and button menus for the file table, the archive list and
 * the job rows, and runs the first-run usage tips. Right-clicking the file grid opens a
 * column-visibility menu on a header or a file menu on a row. The file menu can start with an
 * extra entry that depends on the cell last right-clicked, which is read from
 * `_rightClickedFileId` and `_rightClickedFileColumn` and cleared after the menu is shown. Archive
 * menus are rebuilt on each click from the item's flags and the licence state, and
 * `_archivesAutoHide.MenuOpen` is kept true while one is open. Each usage tip tour runs once per
 * window through its own flag, and the job buttons pass straight to view-model calls.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns without marking the event handled when the window has no main view model or the
    /// click misses every row, which leaves the request to other handlers.
    /// </summary>
    private void OnFileGridContextRequested(object? sender, ContextRequestedEventArgs eventArgs)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The source may be a template part inside a header or a row, so both are found by walking
        // visual ancestors. A header is checked first, so right-clicking a column title never
        // opens the file menu.
        var eventSource = eventArgs.Source as Control;
        var headerSource = eventSource as DataGridColumnHeader ??
            eventSource?.GetVisualAncestors().OfType<DataGridColumnHeader>().FirstOrDefault();
        if (headerSource is not null)
        {
            ShowFileColumnMenu(headerSource, viewModel);
            eventArgs.Handled = true;
            return;
        }

        var clickedRow = eventSource as DataGridRow ?? eventSource?.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
        var file = clickedRow?.DataContext as FileRowViewModel;
        // A click on empty grid space, or on a row bound to something other than a
        // `FileRowViewModel`, ends here unhandled.
        if (file is null)
        {
            return;
        }

        // Right-clicking an unselected row makes it the only selection. Right-clicking inside a
        // multi-selection keeps that selection and only moves `SelectedFile`, so the selected-file
        // commands below act on the clicked row.
        if (!FileGrid.SelectedItems.Contains(file))
        {
            FileGrid.SelectedItem = file;
        }
        else
        {
            viewModel.SelectedFile = file;
        }

        var menu = new MenuFlyout();
        // The remembered column counts only if it was recorded for this same file id. Otherwise
        // the header name is null and no copy-value entry is added.
        var clickedColumnHeader = _rightClickedFileId == file.Id
            ? _rightClickedFileColumn is { } clickedColumn
                ? GetFileColumnHeaderName(clickedColumn)
                : null
            : null;
        // Only these five header names map to an algorithm. Any other name, or null, gives no
        // algorithm.
        var clickedDigestAlgorithm = clickedColumnHeader switch
        {
            "BLAKE3" => FileDigestAlgorithm.Blake3,
            "SHA-256" => FileDigestAlgorithm.Sha256,
            "SHA-512" => FileDigestAlgorithm.Sha512,
            "SHA-1" => FileDigestAlgorithm.Sha1,
            "MD5" => FileDigestAlgorithm.Md5,
            _ => (FileDigestAlgorithm?)null
        };
        // The copy entry is added only when the row shows a digest for that algorithm. For
        // example, right-clicking the SHA-256 cell of a file with no SHA-256 digest gives only the
        // fixed entries below.
        if (clickedDigestAlgorithm is { } digestAlgorithm &&
            file.GetDisplayedDigest(digestAlgorithm) is not null)
        {
            var copyClickedHash = new MenuItem
            {
                Header = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Text.Main_FileTable.OnFileGridContextRequested_CopyValue_Header,
                    clickedColumnHeader)
            };
            copyClickedHash.Click += async (_, _) =>
                await viewModel.CopyFileDigestAsync(file, digestAlgorithm);
            menu.Items.Add(copyClickedHash);
            menu.Items.Add(new Separator());
        }

        menu.Items.Add(new MenuItem
        {
            Header = Text.Main_FileTable.OnFileGridContextRequested_RevealInSystemFile_Header,
            Command = viewModel.RevealSelectedFileCommand
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem
        {
            Header = Text.Main_FileTable.OnFileGridContextRequested_CopyFullPath_Header,
            Command = viewModel.CopySelectedFullPathCommand
        });
        // Unlike the entries above, these two also take `IsEnabled` from view-model flags read
        // once here, so their enabled state stays fixed while this menu is open.
        menu.Items.Add(new MenuItem
        {
            Header = Text.Main_FileTable.OnFileGridContextRequested_CopySavedChecksum_Header,
            Command = viewModel.CopyApprovedHashCommand,
            IsEnabled = viewModel.CanCopyApprovedHash
        });
        menu.Items.Add(new MenuItem
        {
            Header = Text.Main_FileTable.OnFileGridContextRequested_CopyLatestChecksum_Header,
            Command = viewModel.CopyCurrentHashCommand,
            IsEnabled = viewModel.CanCopyCurrentHash
        });
        // `clickedRow` cannot be null here, because `file` came from its `DataContext`. After the
        // reset below, the next right-click has to record its column again before a copy-value
        // entry can appear.
        menu.ShowAt(clickedRow!, showAtPointer: true);
        _rightClickedFileColumn = null;
        _rightClickedFileId = null;
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Offers only the columns whose header name is in `OptionalFileColumnHeaders`. A label comes
    /// from the `TableColumnHeader` title, then the header name, then an empty string, and each
    /// toggle is saved by header name. The returned menu is kept in `_archiveActionsMenu`.
    /// </summary>
    private void ShowFileColumnMenu(DataGridColumnHeader header, MainWindowViewModel viewModel)
    {
        _archiveActionsMenu = TableColumnMenu.Show(
            header,
            FileGrid.Columns.Where(column =>
                OptionalFileColumnHeaders.Contains(GetFileColumnHeaderName(column))),
            column => (column.Header as TableColumnHeader)?.Title ??
                      GetFileColumnHeaderName(column) ?? "",
            async (column, visible) =>
            {
                await viewModel.SetFileTableColumnVisibilityAsync(
                    GetFileColumnHeaderName(column),
                    visible);
            });
    }

    /// <summary>
    /// Mismatched rows bind `Background` to a dynamic resource, so the brush follows resource
    /// changes. Every other row gets `Transparent`, which replaces whatever an earlier call set on
    /// the same row object.
    /// </summary>
    private static void UpdateFileRowBackground(DataGridRow row)
    {
        if (row.DataContext is FileRowViewModel file && file.IsChecksumMismatch)
        {
            row.Bind(
                BackgroundProperty,
                new DynamicResourceExtension("MismatchRowBackgroundBrush"));
            return;
        }

        row.Background = Brushes.Transparent;
    }

    /// <summary>
    /// Selects the clicked archive before building the menu, so the view model's selection matches
    /// the item the actions target.
    /// </summary>
    private void OnArchiveActionsClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is not Button { DataContext: ArchiveListItemViewModel item } button ||
            DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        viewModel.SelectedArchive = item;
        var menu = new MenuFlyout();
        // Every entry except Archive settings also depends on this licence flag.
        var canWriteSettings = viewModel.IsLicensedForNormalOperations;

        // Refresh is always listed. It is enabled for the all-archives entry even when that entry
        // is offline, but for any other item only while it is online.
        var refresh = new MenuItem
        {
            Header = item.RefreshActionText,
            IsEnabled = canWriteSettings && (item.IsAllArchives || item.IsOnline)
        };
        refresh.Click += async (_, _) => await viewModel.RefreshArchiveItemAsync(item);
        menu.Items.Add(refresh);

        // The optional entries appear only when the item's matching `Can…` flag is set. When
        // offline or unlicensed they are shown disabled rather than hidden.
        if (item.CanCreateReferences)
        {
            var createReferences = new MenuItem
            {
                Header = item.CreateReferencesActionText,
                IsEnabled = canWriteSettings && item.IsOnline
            };
            createReferences.Click += async (_, _) => await viewModel.CreateReferencesArchiveItemAsync(item);
            menu.Items.Add(createReferences);
        }

        if (item.CanHashUnexpected)
        {
            var hashUnexpected = new MenuItem
            {
                Header = item.HashUnexpectedActionText,
                IsEnabled = canWriteSettings && item.IsOnline
            };
            hashUnexpected.Click += async (_, _) => await viewModel.HashUnexpectedArchiveItemAsync(item);
            menu.Items.Add(hashUnexpected);
        }

        if (item.CanVerifyFlagged)
        {
            var verifyFlagged = new MenuItem
            {
                Header = item.VerifyFlaggedActionText,
                IsEnabled = canWriteSettings && (item.IsAllArchives || item.IsOnline)
            };
            verifyFlagged.Click += async (_, _) => await viewModel.VerifyFlaggedArchiveItemAsync(item);
            menu.Items.Add(verifyFlagged);
        }

        if (item.CanVerifyAll)
        {
            // The header text includes `ReferencedFileCount`, formatted with the current culture.
            var verifyAll = new MenuItem
            {
                Header = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Text.Main_Archives.OnArchiveActionsClick_CheckIntegrityForAll_Header,
                    item.ReferencedFileCount),
                IsEnabled = canWriteSettings && item.IsOnline
            };
            verifyAll.Click += async (_, _) => await viewModel.VerifyAllArchiveItemAsync(item);
            menu.Items.Add(verifyAll);
        }

        if (item.IsAllArchives)
        {
            menu.Items.Add(new Separator());
            var sharedContent = new MenuItem
            {
                Header = Text.Main_Archives.OnArchiveActionsClick_FindMatchingContentAcross_Header,
                IsEnabled = canWriteSettings
            };
            sharedContent.Click += async (_, _) => await viewModel.ShowCrossArchiveMatchesAsync();
            menu.Items.Add(sharedContent);
        }

        if (item.IsArchive)
        {
            menu.Items.Add(new Separator());
            // Syncing needs at least two real archives in the list, counting only items with
            // `IsArchive`. A null workbench model from the view model means no window opens.
            var compare = new MenuItem
            {
                Header = Text.Main_Archives.OnArchiveActionsClick_SyncWithPeerArchive_Header,
                IsEnabled = canWriteSettings &&
                            viewModel.Archives.Count(archive => archive.IsArchive) >= 2
            };
            compare.Click += (_, _) =>
            {
                var model = viewModel.CreatePeerComparisonWorkbench(item);
                if (model is not null)
                {
                    ShowComparisonWorkbench(model);
                }
            };
            menu.Items.Add(compare);

            // Turning writes off is allowed while offline, but turning them on needs the archive
            // online. The click handler reads `IsWriteEnabled` again at click time and requests
            // the opposite.
            var writeMode = new MenuItem
            {
                Header = item.IsWriteEnabled
                    ? Text.Main_Archives.OnArchiveActionsClick_DisableFileChangesFor_Text
                    : Text.Main_Archives.OnArchiveActionsClick_EnableFileChangesFor_Text,
                IsEnabled = canWriteSettings && (item.IsWriteEnabled || item.IsOnline)
            };
            writeMode.Click += async (_, _) => await viewModel.SetArchiveWriteModeAsync(item, !item.IsWriteEnabled, null);
            menu.Items.Add(writeMode);

            var settings = new MenuItem
            {
                Header = Text.Main_Archives.OnArchiveActionsClick_ArchiveSettings_Header
            };
            settings.Click += async (_, _) => await viewModel.ShowArchiveSettingsAsync(item);
            menu.Items.Add(settings);
        }

        // `MenuOpen` stays true from opening to closing. On close, `_archiveActionsMenu` is
        // cleared only if it still refers to this menu, so a different menu stored there later is
        // kept.
        menu.Opened += (_, _) => _archivesAutoHide.MenuOpen = true;
        menu.Closed += (_, _) =>
        {
            _archivesAutoHide.MenuOpen = false;
            if (ReferenceEquals(_archiveActionsMenu, menu))
            {
                _archiveActionsMenu = null;
            }
        };
        menu.ShowAt(button);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Skipped after the first call, and whenever the view model says the "initial-archive" tips
    /// should not show. The started flag is set before the archive check, so later calls return
    /// early whichever branch ran.
    /// </summary>
    public void StartInitialUsageTips()
    {
        if (_initialUsageTipsStarted ||
            DataContext is not MainWindowViewModel { } viewModel ||
            !viewModel.ShouldShowUsageTips("initial-archive"))
        {
            return;
        }

        _initialUsageTipsStarted = true;
        // When at least one real archive already exists, the first step is skipped and the summary
        // tour starts instead.
        if (viewModel.Archives.Any(item => item.IsArchive))
        {
            ShowInitialUsageTipsSummary();
            return;
        }

        // With no archive yet, shows a single step that points at the add-archive button.
        UsageTipTours.ShowInitialWorkflowStage(
            this,
            viewModel,
            [
                new UsageTipStep(
                    AddArchiveButton,
                    Text.App_Onboarding.StartInitialUsageTips_ClickHereToAdd_Text,
                    true,
                    false)
            ]);
    }

    /// <summary>
    /// Each workbench window stays in `_comparisonWorkbenches` until it closes. The view model is
    /// passed as `IUsageTipsHost` only if it implements that interface; otherwise null is passed.
    /// </summary>
    public void ShowComparisonWorkbench(ComparisonWorkbenchViewModel model)
    {
        var window = new ComparisonWorkbenchWindow(
            model,
            _fileFinderService,
            DataContext as IUsageTipsHost);
        _comparisonWorkbenches.Add(window);
        window.Closed += (_, _) => _comparisonWorkbenches.Remove(window);
        window.Show();
    }

    /// <summary>
    /// Uses the same guard as `StartInitialUsageTips`, but with its own flag, so the summary shows
    /// at most once per window.
    /// </summary>
    private void ShowInitialUsageTipsSummary()
    {
        if (_initialUsageTipsSummaryShown ||
            DataContext is not MainWindowViewModel mainWindowViewModel ||
            !mainWindowViewModel.ShouldShowUsageTips("initial-archive"))
        {
            return;
        }

        _initialUsageTipsSummaryShown = true;
        // Steps with a null target and no provider have no control to point at. The
        // archive-settings step finds its button only when that step is shown, through
        // `FindSelectedArchiveActionsButton`, because the button sits inside a generated list
        // item.
        UsageTipTours.ShowCategory(this, mainWindowViewModel, "initial-archive", [
            new UsageTipStep(
                null,
                Text.App_Onboarding.ShowInitialUsageTipsSummary_CongratulationsYouAreNow_Text,
                false,
                true),
            new UsageTipStep(
                SettingsButton,
                Text.App_Onboarding.ShowInitialUsageTipsSummary_SetDefaultsForNew_Text)
            {
                Heading = Text.App_Onboarding.ShowInitialUsageTipsSummary_GlobalSettings_Heading
            },
            new UsageTipStep(
                null,
                Text.App_Onboarding.ShowInitialUsageTipsSummary_ClickHereToChange_Text)
            {
                Heading = Text.App_Onboarding.ShowInitialUsageTipsSummary_ArchiveSettings_Heading,
                TargetProvider = FindSelectedArchiveActionsButton
            },
            new UsageTipStep(
                ArchivesPane,
                Text.App_Onboarding.ShowInitialUsageTipsSummary_SwitchBetweenArchivesOr_Text)
            {
                Heading = Text.App_Onboarding.ShowInitialUsageTipsSummary_Archives_Heading,
                ShowRemainingTogether = true
            },
            new UsageTipStep(
                InspectorEvidenceSection,
                Text.App_Onboarding.ShowInitialUsageTipsSummary_ReviewDetailedEvidenceFor_Text)
            {
                Heading = Text.App_Onboarding.ShowInitialUsageTipsSummary_FileInspector_Heading
            },
            new UsageTipStep(
                InspectorActionsSection,
                Text.App_Onboarding.ShowInitialUsageTipsSummary_CheckTestOrManage_Text)
            {
                Heading = Text.App_Onboarding.ShowInitialUsageTipsSummary_Actions_Heading
            },
            new UsageTipStep(
                JobsSection,
                Text.App_Onboarding.ShowInitialUsageTipsSummary_MonitorJobsAndReview_Text)
            {
                Heading = Text.App_Onboarding.ShowInitialUsageTipsSummary_Jobs_Heading
            }
        ]);
    }

    /// <summary>
    /// A header control whose `Tag` is a string gives that tag, so displayed titles and names can
    /// differ. Otherwise the header's `ToString()` is used, and a null header gives null.
    /// </summary>
    private static string? GetFileColumnHeaderName(DataGridColumn column)
    {
        return column.Header is Control { Tag: string taggedName }
            ? taggedName
            : column.Header?.ToString();
    }

    /// <summary>
    /// Finds the first button with the "archive-actions-tip" class that is bound to a real archive
    /// and matches the selected archive's id. With no selection, any archive's button qualifies,
    /// and null is returned when no such button exists in the list's visual tree.
    /// </summary>
    private Control? FindSelectedArchiveActionsButton()
    {
        var selectedArchiveId = (DataContext as MainWindowViewModel)?.SelectedArchive?.Id;
        return ArchiveList.GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(candidate =>
                candidate.Classes.Contains("archive-actions-tip") &&
                candidate.DataContext is ArchiveListItemViewModel { IsArchive: true } archive &&
                (selectedArchiveId is null || archive.Id == selectedArchiveId));
    }

    /// <summary>
    /// Selects the archive before awaiting the retry, so the view model's selection matches the
    /// archive being retried.
    /// </summary>
    private async void OnArchiveStatusClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is not Button { DataContext: ArchiveListItemViewModel item } ||
            DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        viewModel.SelectedArchive = item;
        await viewModel.RetryArchiveRootAsync(item);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// This and the other job handlers mark the event handled even when the sender or data context
    /// does not match.
    /// </summary>
    private void OnJobPauseClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: JobRowViewModel item } &&
            DataContext is MainWindowViewModel viewModel)
        {
            viewModel.RequestJobPause(item);
        }

        eventArgs.Handled = true;
    }

    private async void OnJobResumeClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: JobRowViewModel item } &&
            DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.ResumeJobAsync(item);
        }

        eventArgs.Handled = true;
    }

    private void OnJobSkipClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: JobRowViewModel item } &&
            DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SkipCurrentJobItem(item);
        }

        eventArgs.Handled = true;
    }

    /// <summary>
    /// Cancelling runs the row's own `CancelCommand`, so unlike the handlers above it needs no main
    /// view model.
    /// </summary>
    private void OnJobCancelClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: JobRowViewModel item })
        {
            item.CancelCommand.Execute(null);
        }

        eventArgs.Handled = true;
    }

    /// <summary>
    /// Opens the details for the clicked job row, passing false as the second argument.
    /// </summary>
    private void OnJobSummaryClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button { DataContext: JobRowViewModel item })
        {
            ShowJobDetails(item, false);
        }

        eventArgs.Handled = true;
    }
}
