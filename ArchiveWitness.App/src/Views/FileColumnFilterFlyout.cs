/*
 * Builds and runs the filter popover for one column of the file table. The constructor wires Clear
 * and Apply buttons into a flyout, and BuildStaticContent picks one builder by column name. Each
 * builder adds controls to a shared body panel and stores a closure in _readCriteria; at Apply
 * time that closure turns the controls' values into a copy of the current
 * FileColumnFilterCriteria. ShowAsync shows the flyout first and then awaits LoadLazyContentAsync,
 * which fills in extension choices for the File column or a lazily expanded folder tree for the
 * Folder column. Closing the flyout cancels that loading through one shared token. Folder
 * checkboxes all read and write one set of selected folder prefixes and are re-synced from it
 * after each change.
 */
using System.Collections.ObjectModel;
using ArchiveWitness.App.Text;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace ArchiveWitness.App.Views;

/// <summary>
/// Each instance serves one flyout for one column and is only created through ShowAsync, because
/// the constructor is private.
/// </summary>
internal sealed class FileColumnFilterFlyout
{
    /// <summary>
    /// Ordered from smallest to largest unit: FormatSizeInput walks this array from the end to find
    /// the largest unit that divides a byte count evenly, and SizeUnitFactor matches against the
    /// same strings.
    /// </summary>
    private static readonly string[] SizeUnits =
    [
        Shared_Controls.SizeUnits_B_Text,
        Shared_Controls.SizeUnits_Kb_Text,
        Shared_Controls.SizeUnits_Mb_Text,
        Shared_Controls.SizeUnits_Gb_Text,
        Shared_Controls.SizeUnits_Tb_Text
    ];

    private readonly MainWindowViewModel _viewModel;
    private readonly string _column;
    private readonly Flyout _flyout;
    private readonly StackPanel _body;
    private readonly TextBlock _validation;
    /// <summary>
    /// Cancelled when the flyout closes; its token goes to every view-model load here, and each
    /// catch block ignores OperationCanceledException only when this source has been cancelled.
    /// </summary>
    private readonly CancellationTokenSource _loadingCancellation = new();
    /// <summary>
    /// Selected folder prefixes, compared case-insensitively and seeded from the saved
    /// FolderPrefixes; FolderFilterSelection.Covers checks paths against this set to decide whether
    /// a folder shows as checked.
    /// </summary>
    private readonly HashSet<string> _selectedFolders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps every folder checkbox created so far to its path and node so RefreshLoadedFolderChecks
    /// can re-sync them all; a control recreated for the same path replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, (CheckBox CheckBox, FolderFilterNode Node)> _folderChecks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set by whichever builder BuildStaticContent chose; every branch of that switch assigns it,
    /// and OnApplyClick calls it to produce the criteria to apply.
    /// </summary>
    private Func<FileColumnFilterCriteria>? _readCriteria;
    private TextBox? _folderText;
    private TreeView? _folderTree;
    /// <summary>
    /// True while RefreshLoadedFolderChecks writes IsChecked, so checkbox handlers do not treat
    /// those programmatic changes as user clicks and start another select or deselect.
    /// </summary>
    private bool _updatingFolderChecks;
    private StackPanel? _extensionHost;
    private TextBox? _fileText;
    /// <summary>
    /// Stays null until extension choices finish loading; until then ReadExtensionSelection keeps
    /// the earlier extension filter.
    /// </summary>
    private Func<IReadOnlyList<string>>? _readExtensionSelection;

    /// <summary>
    /// Creates the fixed parts of the popover (validation text, Clear and Apply buttons); the body
    /// panel stays empty until BuildStaticContent fills it.
    /// </summary>
    private FileColumnFilterFlyout(MainWindowViewModel viewModel, string column)
    {
        _viewModel = viewModel;
        _column = column;
        _body = new StackPanel { Spacing = 8 };
        // Hidden at first; ShowValidation makes it visible, and nothing in this class hides it
        // again.
        _validation = new TextBlock
        {
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        // Clear starts enabled only when the view model reports an active filter on this column.
        var clear = new Button { Content = Main_FileTable.FileColumnFilterFlyout_ClearFilter_Content, IsEnabled = viewModel.IsColumnFilterActive(column) };
        clear.Classes.Add("toolbar");
        var apply = new Button { Content = Main_FileTable.FileColumnFilterFlyout_Apply_Content };
        apply.Classes.Add("primary");
        clear.Click += OnClearClick;
        apply.Click += OnApplyClick;

        _flyout = ColumnFilterPopover.Create(column, _body, clear, apply, _validation);
        // Closing the flyout stops any folder or extension load still in flight.
        _flyout.Closed += (_, _) => _loadingCancellation.Cancel();
    }

    /// <summary>
    /// Static content is built before ShowAt so the flyout opens with its controls in place; the
    /// returned task completes when lazy loading ends or fails, not when the flyout closes.
    /// </summary>
    public static async Task ShowAsync(Button anchor, string column, MainWindowViewModel viewModel)
    {
        var dialog = new FileColumnFilterFlyout(viewModel, column);
        dialog.BuildStaticContent();
        dialog._flyout.ShowAt(anchor);
        await dialog.LoadLazyContentAsync();
    }

    private void BuildStaticContent()
    {
        // Snapshot taken when the flyout opens; each criteria closure copies it with a
        // with-expression, so fields of other columns go back to the view model as they were in
        // this snapshot.
        var current = _viewModel.ColumnFilters;
        switch (_column)
        {
            case "Archive":
                BuildArchiveFilter(current);
                break;
            case "Folder":
                BuildFolderFilter(current);
                break;
            case "File":
                BuildFileFilter(current);
                break;
            case "Protection":
                BuildEnumFilter([
                        (Main_FileTable.BuildStaticContent_Protected_Text, FileScopeTreatment.Protected),
                        (Main_FileTable.BuildStaticContent_InventoryOnly_Text, FileScopeTreatment.InventoryOnly)],
                    current.ScopeTreatments,
                    values => current with { ScopeTreatments = values }, true);
                break;
            case "Size":
                BuildSizeFilter(current);
                break;
            case "Integrity":
                BuildIntegrityFilter(current);
                break;
            case "Action":
                BuildSearchableEnumFilter([
                        (Main_FileTable.BuildStaticContent_Blank_Text, FileActionFilter.Blank),
                        (Main_FileTable.BuildStaticContent_AcceptCurrentVersion_Text, FileActionFilter.AcceptCurrentVersion),
                        (Main_FileTable.BuildStaticContent_ChecksumMismatch_Text, FileActionFilter.ChecksumMismatch),
                        (Main_FileTable.BuildStaticContent_RecoverOrRetry_Text, FileActionFilter.RecoverOrRetry),
                        (Main_FileTable.BuildStaticContent_Missing_Text, FileActionFilter.Missing),
                        (Main_FileTable.BuildStaticContent_ReviewMoveOrRename_Text, FileActionFilter.ReviewMoveOrRename),
                        (Main_FileTable.BuildStaticContent_CheckUnexpectedFile_Text, FileActionFilter.CheckUnexpectedFile),
                        (Main_FileTable.BuildStaticContent_AcceptLocation_Text, FileActionFilter.AcceptLocation),
                        (Main_FileTable.BuildStaticContent_SaveChecksum_Text, FileActionFilter.SaveChecksum),
                        (Main_FileTable.BuildStaticContent_AddMissingChecksums_Text, FileActionFilter.AddMissingChecksums),
                        (Main_FileTable.BuildStaticContent_CheckIntegrity_Text, FileActionFilter.CheckIntegrity),
                        (Main_FileTable.BuildStaticContent_ReviewDuplicate_Text, FileActionFilter.ReviewDuplicate),
                        (Main_FileTable.BuildStaticContent_MediaProblem_Text, FileActionFilter.MediaProblem)],
                    current.ActionStates,
                    values => current with { ActionStates = values }, Main_FileTable.BuildStaticContent_SearchActions_Text);
                break;
            case "Checksum":
                BuildEnumFilter([
                        (Main_FileTable.BuildStaticContent_NotCompared_Text, ChecksumState.NotChecked),
                        (Main_FileTable.BuildStaticContent_CalculatedNotAccepted_Text, ChecksumState.BaselineCreated),
                        (Main_FileTable.BuildStaticContent_Match_Text, ChecksumState.Match),
                        (Main_FileTable.BuildStaticContent_Mismatch_Text, ChecksumState.Mismatch),
                        (Main_FileTable.BuildStaticContent_Unreadable_Text, ChecksumState.Unreadable),
                        (Main_FileTable.BuildStaticContent_ChangedDuringRead_Text, ChecksumState.ChangedDuringRead),
                        (Main_FileTable.BuildStaticContent_Failed_Text, ChecksumState.Failed)],
                    current.ChecksumStates,
                    values => current with { ChecksumStates = values }, true);
                break;
            case "Media":
                BuildEnumFilter([
                        (Main_FileTable.BuildStaticContent_NotTested_Text, MediaState.NotChecked),
                        (Main_FileTable.BuildStaticContent_Passed_Text, MediaState.Valid),
                        (Main_FileTable.BuildStaticContent_Warning_Text, MediaState.Warning),
                        (Main_FileTable.BuildStaticContent_Invalid_Text, MediaState.Invalid),
                        (Main_FileTable.BuildStaticContent_Unsupported_Text, MediaState.Unsupported),
                        (Main_FileTable.BuildStaticContent_TestFailed_Text, MediaState.Failed),
                        (Main_FileTable.BuildStaticContent_TimedOut_Text, MediaState.TimedOut),
                        (Main_FileTable.BuildStaticContent_Incomplete_Text, MediaState.Incomplete)],
                    current.MediaStates,
                    values => current with { MediaStates = values }, true);
                break;
            case "Duplicate":
                BuildEnumFilter([
                        (Main_FileTable.BuildStaticContent_NoDuplicateFinding_Text, DuplicateState.Unique),
                        (Main_FileTable.BuildStaticContent_Review_Text, DuplicateState.Unauthorized),
                        (Main_FileTable.BuildStaticContent_Accepted_Text, DuplicateState.Authorized),
                        (Main_FileTable.BuildStaticContent_RemovedCopy_Text, DuplicateState.RemovedCopy)],
                    current.DuplicateStates,
                    values => current with { DuplicateStates = values }, true);
                break;
            // The five digest columns share one builder, which switches on _column again to pick
            // the matching text field.
            case "SHA-256" or "SHA-512" or "BLAKE3" or "SHA-1" or "MD5":
                BuildDigestFilter(current);
                break;
            // Columns without a filter show a message, and Apply then hands back the snapshot
            // unchanged.
            default:
                _body.Children.Add(new TextBlock { Text = Main_FileTable.BuildStaticContent_NoFilterIsAvailable_Text });
                _readCriteria = () => current;
                break;
        }
    }

    /// <summary>
    /// Only the File and Folder columns have content that loads after the flyout opens.
    /// Cancellation after close is ignored; any other failure is shown in the validation text, and
    /// the loading panel stays where it was.
    /// </summary>
    private async Task LoadLazyContentAsync()
    {
        try
        {
            if (_column == "File")
                await LoadExtensionChoicesAsync();
            else if (_column == "Folder")
                await LoadFolderChoicesAsync();
        }
        catch (OperationCanceledException) when (_loadingCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ShowValidation(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Main_Window.LoadLazyContentAsync_FilterChoicesCouldNot_Text, exception.Message));
        }
    }

    private void BuildArchiveFilter(FileColumnFilterCriteria current)
    {
        // Archives without an Id are skipped because the filter stores ids; the visible label is
        // the archive name.
        var archives = _viewModel.Archives
            .Where(item => item.Id is not null)
            .Select(item => (item.Name, item.Id!.Value))
            .ToArray();

        BuildEnumFilter(
            archives,
            current.ArchiveIds,
            values => current with { ArchiveIds = values });
    }

    private void BuildFolderFilter(FileColumnFilterCriteria current)
    {
        _folderText = new TextBox { Watermark = Main_FileTable.BuildFolderFilter_FolderPathContains_PlaceholderText, Text = current.FolderText ?? string.Empty };
        _body.Children.Add(_folderText);
        // The set is seeded before the tree loads so nodes can be created already checked when a
        // saved prefix covers them.
        foreach (var prefix in current.FolderPrefixes ?? [])
            _selectedFolders.Add(prefix);

        // The loading panel must stay the last child of the body, because LoadFolderChoicesAsync
        // replaces the last child with the tree or an empty-result message.
        _body.Children.Add(CreateLoadingPanel(Main_FileTable.BuildFolderFilter_LoadingFolders_Text));
        // The closure reads _selectedFolders when Apply runs, not now: an empty set becomes null,
        // meaning no folder filter, and a non-empty set is sorted case-insensitively so the stored
        // array has a stable order.
        _readCriteria = () => current with
        {
            FolderText = EmptyToNull(_folderText.Text),
            FolderPrefixes = _selectedFolders.Count == 0
                ? null
                : _selectedFolders.Order(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    private void BuildFileFilter(FileColumnFilterCriteria current)
    {
        _fileText = new TextBox { Watermark = Main_FileTable.BuildFileFilter_FilenameContains_PlaceholderText, Text = current.FileNameText ?? string.Empty };
        _body.Children.Add(_fileText);
        // Extensions get their own host panel so loading can clear and refill it without touching
        // the filename box above it.
        _extensionHost = new StackPanel { Spacing = 4 };
        _extensionHost.Children.Add(CreateLoadingPanel(Main_FileTable.BuildFileFilter_LoadingExtensions_Text));
        _body.Children.Add(_extensionHost);
        _readCriteria = () => current with
        {
            FileNameText = EmptyToNull(_fileText.Text),
            FileExtensions = ReadExtensionSelection(current.FileExtensions)
        };
    }

    private async Task LoadExtensionChoicesAsync()
    {
        var extensions = await _viewModel.LoadFileExtensionFilterOptionsAsync(_loadingCancellation.Token);
        // The host only exists when the File builder ran, so otherwise nothing is built.
        if (_extensionHost is null)
            return;

        _extensionHost.Children.Clear();
        _extensionHost.Children.Add(new TextBlock { Text = Main_FileTable.LoadExtensionChoicesAsync_FileExtensions_Text, FontWeight = FontWeight.SemiBold });
        // The initial selection comes from the view model's live ColumnFilters rather than the
        // snapshot, and the panel offers bulk actions and a search box.
        var (extensionPanel, readExtensions) = ColumnFilterChoices.Create(
            extensions.Select(extension => (ColumnFilterChoices.ExtensionLabel(extension), extension)).ToArray(),
            _viewModel.ColumnFilters.FileExtensions,
            includeBulkActions: true,
            searchPlaceholder: Main_FileTable.LoadExtensionChoicesAsync_SearchExtensions_Text,
            allowEmpty: true);
        // From this point Apply reads the live checkbox selection instead of the earlier value.
        _readExtensionSelection = readExtensions;
        _extensionHost.Children.Add(extensionPanel);
        // With no extensions the empty choice panel is still added, followed by a message.
        if (extensions.Count == 0)
            _extensionHost.Children.Add(new TextBlock { Text = Main_FileTable.LoadExtensionChoicesAsync_NoExtensionsMatchThe_Text });
    }

    /// <summary>
    /// Before extensions load, applying keeps the existing list; for example, a saved filter of two
    /// extensions stays as those two even if Apply is clicked while loading.
    /// </summary>
    private IReadOnlyList<string> ReadExtensionSelection(IReadOnlyList<string> priorSelection)
        => _readExtensionSelection?.Invoke() ?? priorSelection;

    private void BuildSizeFilter(FileColumnFilterCriteria current)
    {
        // Existing byte limits are split back into a number and a unit, for example 2097152 bytes
        // showing as 2 with the MB unit.
        var (minimum, minimumUnit) = CreateSizeInput(Main_FileTable.BuildSizeFilter_Minimum_Text, current.MinimumSizeBytes);
        var (maximum, maximumUnit) = CreateSizeInput(Main_FileTable.BuildSizeFilter_Maximum_Text, current.MaximumSizeBytes);
        _body.Children.Add(CreateLabeledControl(Main_FileTable.BuildSizeFilter_MinimumSize_Text, minimum, minimumUnit));
        _body.Children.Add(CreateLabeledControl(Main_FileTable.BuildSizeFilter_MaximumSize_Text, maximum, maximumUnit));
        // Parsing happens at Apply time; ParseSize throws FormatException or OverflowException,
        // which OnApplyClick shows as validation text.
        _readCriteria = () => current with
        {
            MinimumSizeBytes = ParseSize(minimum.Text, minimumUnit.SelectedItem?.ToString()),
            MaximumSizeBytes = ParseSize(maximum.Text, maximumUnit.SelectedItem?.ToString())
        };
    }

    private void BuildIntegrityFilter(FileColumnFilterCriteria current)
    {
        // Integrity states use a plain choice list with no bulk actions or search box.
        var (statePanel, statesRead) = ColumnFilterChoices.Create([
            (Main_FileTable.BuildIntegrityFilter_NotEstablished_Text, FileIntegrityFilter.NotEstablished),
            (Main_FileTable.BuildIntegrityFilter_CheckNeeded_Text, FileIntegrityFilter.CheckNeeded),
            (Main_FileTable.BuildIntegrityFilter_Match_Text, FileIntegrityFilter.Match),
            (Main_FileTable.BuildIntegrityFilter_Mismatch_Text, FileIntegrityFilter.Mismatch),
            (Main_FileTable.BuildIntegrityFilter_UnreadableFailedRead_Text, FileIntegrityFilter.Unreadable),
            (Main_FileTable.BuildIntegrityFilter_Missing_Text, FileIntegrityFilter.Missing)],
            current.IntegrityStates);
        _body.Children.Add(new TextBlock { Text = Main_FileTable.BuildIntegrityFilter_EvidenceStatus_Text, FontWeight = FontWeight.SemiBold });
        _body.Children.Add(statePanel);
        var minimum = new TextBox { Watermark = Main_FileTable.BuildIntegrityFilter_Minimum_PlaceholderText, Text = current.MinimumVerificationAgeDays?.ToString() ?? string.Empty };
        var maximum = new TextBox { Watermark = Main_FileTable.BuildIntegrityFilter_Maximum_PlaceholderText, Text = current.MaximumVerificationAgeDays?.ToString() ?? string.Empty };
        var ageRange = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
        // The minimum box stays in the default first column and the maximum box goes in the
        // second.
        Grid.SetColumn(maximum, 1);
        ageRange.Children.Add(minimum);
        ageRange.Children.Add(maximum);
        _body.Children.Add(new TextBlock { Text = Main_FileTable.BuildIntegrityFilter_DaysSinceLastVerification_Text, FontWeight = FontWeight.SemiBold });
        _body.Children.Add(ageRange);
        var includeUnestablished = new CheckBox { Content = Main_FileTable.BuildIntegrityFilter_IncludeFilesWithNo_Content, IsChecked = current.IncludeUnestablishedIntegrity };
        _body.Children.Add(includeUnestablished);
        // Both ages are parsed before the criteria are built, so a bad minimum fails before the
        // maximum is checked. The include-unestablished flag is kept only when at least one age
        // bound is given: checked with both boxes blank, it is saved as false.
        _readCriteria = () =>
        {
            var minimumAge = ParseNonNegativeInt(minimum.Text, Main_FileTable.BuildIntegrityFilter_MinimumVerificationAge_Text);
            var maximumAge = ParseNonNegativeInt(maximum.Text, Main_FileTable.BuildIntegrityFilter_MaximumVerificationAge_Text);
            return current with
            {
                IntegrityStates = statesRead(),
                MinimumVerificationAgeDays = minimumAge,
                MaximumVerificationAgeDays = maximumAge,
                IncludeUnestablishedIntegrity = includeUnestablished.IsChecked == true && (minimumAge is not null || maximumAge is not null)
            };
        };
    }

    /// <summary>
    /// Any column not matched explicitly falls to the MD5 field; BuildStaticContent only calls this
    /// for the five digest names, so MD5 is the one that lands there.
    /// </summary>
    private void BuildDigestFilter(FileColumnFilterCriteria current)
    {
        var currentText = _column switch
        {
            "BLAKE3" => current.Blake3Text,
            "SHA-256" => current.Sha256Text,
            "SHA-512" => current.Sha512Text,
            "SHA-1" => current.Sha1Text,
            _ => current.Md5Text
        };
        // The watermark text is formatted with the column name.
        var text = new TextBox { Watermark = string.Format(System.Globalization.CultureInfo.CurrentCulture, Main_FileTable.BuildDigestFilter_Contains_PlaceholderText, _column), Text = currentText ?? string.Empty };
        _body.Children.Add(text);
        _readCriteria = () => _column switch
        {
            "BLAKE3" => current with { Blake3Text = EmptyToNull(text.Text) },
            "SHA-256" => current with { Sha256Text = EmptyToNull(text.Text) },
            "SHA-512" => current with { Sha512Text = EmptyToNull(text.Text) },
            "SHA-1" => current with { Sha1Text = EmptyToNull(text.Text) },
            _ => current with { Md5Text = EmptyToNull(text.Text) }
        };
    }

    /// <summary>
    /// Shared by every fixed-choice column: the choice panel's read function returns the current
    /// selection, and create copies it into the matching field of the snapshot.
    /// </summary>
    private void BuildEnumFilter<T>(
        IReadOnlyList<(string Label, T Value)> options,
        IReadOnlyList<T>? selected,
        Func<IReadOnlyList<T>?, FileColumnFilterCriteria> create,
        bool includeBulkActions = false)
    {
        var (panel, read) = ColumnFilterChoices.Create(options, selected, includeBulkActions);
        _body.Children.Add(panel);
        _readCriteria = () => create(read());
    }

    /// <summary>
    /// Like BuildEnumFilter but always with bulk actions, and with a search box that shows the
    /// given placeholder.
    /// </summary>
    private void BuildSearchableEnumFilter<T>(IReadOnlyList<(string Label, T Value)> options, IReadOnlyList<T>? selected,
        Func<IReadOnlyList<T>?, FileColumnFilterCriteria> create, string searchPlaceholder)
    {
        var (panel, read) = ColumnFilterChoices.Create(options, selected, true, searchPlaceholder);
        _body.Children.Add(panel);
        _readCriteria = () => create(read());
    }

    /// <summary>
    /// Requests two levels below the top. Depth is the backslash count plus one: "A" has depth 1,
    /// "A\B" depth 2. Each depth-2 path is attached to its parent, which must already be in the
    /// dictionary from earlier in the sequence, and gets a loading placeholder so the tree shows an
    /// expander for it.
    /// </summary>
    private async Task LoadFolderChoicesAsync()
    {
        var derived = await _viewModel.LoadFolderFilterDescendantsAsync(null, 2, _loadingCancellation.Token);

        var paths = new Dictionary<string, FolderFilterNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in derived)
        {
            var depth = path.Count(character => character == '\\') + 1;
            var node = new FolderFilterNode(path, depth, FolderFilterSelection.Covers(_selectedFolders, path));
            paths[path] = node;
            if (depth == 2)
            {
                var parentPath = path[..path.LastIndexOf('\\')];
                paths[parentPath].Children.Add(node);
                node.Children.Add(FolderFilterNode.Loading(path));
            }
        }

        // Marking roots as ChildrenLoaded sends their first expansion to
        // LoadThirdLevelForRootAsync, because their immediate children are already present.
        foreach (var root in paths.Values.Where(node => node.Depth == 1))
            root.ChildrenLoaded = true;

        var roots = new ObservableCollection<FolderFilterNode>(paths.Values.Where(node => node.Depth == 1));
        // Child items come from each node's observable Children collection, so nodes added later
        // appear in the tree without rebuilding it.
        _folderTree = new TreeView
        {
            ItemsSource = roots,
            ItemTemplate = new FuncTreeDataTemplate<FolderFilterNode>(
                (node, _) => CreateFolderNodeControl(node),
                node => node.Children),
            MaxHeight = 330
        };
        // Expanded is a routed event, so one handler on the tree receives expansions from every
        // item at any depth.
        _folderTree.AddHandler(TreeViewItem.ExpandedEvent, OnFolderNodeExpanded);
        // Replaces the loading panel that BuildFolderFilter left as the last body child; with no
        // folders a message is shown instead of the tree.
        var index = _body.Children.Count - 1;
        _body.Children[index] = derived.Count == 0
            ? new TextBlock { Text = Main_FileTable.LoadFolderChoicesAsync_NoFoldersMatchThe_Text }
            : _folderTree;
    }

    /// <summary>
    /// Placeholder nodes render as a loading panel. Real nodes get a checkbox labelled with the
    /// last path segment, its state recomputed from the selection set, since that set may have
    /// changed after the node was created.
    /// </summary>
    private Control CreateFolderNodeControl(FolderFilterNode node)
    {
        if (node.IsLoadingPlaceholder)
            return CreateLoadingPanel(Main_Archives.CreateFolderNodeControl_Loading_Text);

        node.IsChecked = FolderFilterSelection.Covers(_selectedFolders, node.Path);
        var check = new CheckBox { Content = node.Path.Split('\\').Last(), IsChecked = node.IsChecked };
        _folderChecks[node.Path] = (check, node);
        // Ignores other property changes and programmatic updates. The checkbox and tree are
        // disabled while the change runs, so no second edit can start while DeselectAsync awaits
        // folder children.
        check.PropertyChanged += async (_, eventArgs) =>
        {
            if (eventArgs.Property != ToggleButton.IsCheckedProperty || _updatingFolderChecks)
                return;

            check.IsEnabled = false;
            if (_folderTree is not null)
                _folderTree.IsEnabled = false;
            try
            {
                if (check.IsChecked == true)
                    FolderFilterSelection.Select(_selectedFolders, node.Path);
                else
                    await FolderFilterSelection.DeselectAsync(
                        _selectedFolders,
                        node.Path,
                        _viewModel.LoadFolderFilterChildrenAsync,
                        _loadingCancellation.Token);
                // Changing one prefix can change what Covers reports for other loaded paths, so
                // every known checkbox is re-synced.
                RefreshLoadedFolderChecks();
            }
            catch (OperationCanceledException) when (_loadingCancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // After a failure the checkboxes are re-synced so they show the selection set's
                // actual state rather than the click that failed.
                ShowValidation(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Main_Archives.CreateFolderNodeControl_FolderSelectionCouldNot_Text, exception.Message));
                RefreshLoadedFolderChecks();
            }
            finally
            {
                // Re-enabled on every path, including failure and cancellation.
                check.IsEnabled = true;
                if (_folderTree is not null)
                    _folderTree.IsEnabled = true;
            }
        };
        return check;
    }

    /// <summary>
    /// Sets every known checkbox and its node to what Covers reports for its path; the guard flag
    /// is cleared in finally even if an assignment throws.
    /// </summary>
    private void RefreshLoadedFolderChecks()
    {
        _updatingFolderChecks = true;
        try
        {
            foreach (var (path, (check, node)) in _folderChecks)
            {
                var isChecked = FolderFilterSelection.Covers(_selectedFolders, path);
                check.IsChecked = isChecked;
                node.IsChecked = isChecked;
            }
        }
        finally
        {
            _updatingFolderChecks = false;
        }
    }

    /// <summary>
    /// Exceptions are caught here because an async void handler cannot pass them to a caller.
    /// Placeholder items, non-node sources and fully loaded nodes are ignored. A root that already
    /// has its children loads the level below them in one call; any other node loads its own
    /// children.
    /// </summary>
    private async void OnFolderNodeExpanded(object? sender, RoutedEventArgs eventArgs)
    {
        if (eventArgs.Source is not TreeViewItem { DataContext: FolderFilterNode { IsLoadingPlaceholder: false } node }
            || node.ChildrenFullyLoaded)
        {
            return;
        }

        try
        {
            if (node.Depth == 1 && node.ChildrenLoaded)
            {
                await LoadThirdLevelForRootAsync(node);
            }
            else
            {
                await LoadImmediateFolderChildrenAsync(node);
            }
        }
        catch (OperationCanceledException) when (_loadingCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            ShowValidation(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Main_Window.LoadLazyContentAsync_FilterChoicesCouldNot_Text, exception.Message));
        }
    }

    /// <summary>
    /// Asks for two levels below the root and keeps only paths one level under the root's children:
    /// for root "A" (depth 1) it keeps paths with two backslashes, such as "A\B\C", and places each
    /// under "A\B".
    /// </summary>
    private async Task LoadThirdLevelForRootAsync(FolderFilterNode root)
    {
        var descendants = await _viewModel.LoadFolderFilterDescendantsAsync(
            root.Path, levels: 2, _loadingCancellation.Token);
        // Only real children are kept, keyed by path, so grandchildren can be matched to their
        // parent case-insensitively.
        var current = root.Children.Where(node => !node.IsLoadingPlaceholder).ToDictionary(node => node.Path, StringComparer.OrdinalIgnoreCase);

        // Placeholders are removed here, except from children already loading on their own; those
        // keep what their own load produces.
        foreach (var node in current.Values)
            if (node.LoadingTask is null)
                node.Children.Clear();

        foreach (var path in descendants.Where(path => path.Count(character => character == '\\') == root.Depth + 1))
        {
            var parentPath = path[..path.LastIndexOf('\\')];
            // Skips paths whose parent is not a current child, and parents that are filling
            // themselves through their own load.
            if (!current.TryGetValue(parentPath, out var parent) || parent.LoadingTask is not null)
                continue;

            var child = new FolderFilterNode(path, parent.Depth + 1, FolderFilterSelection.Covers(_selectedFolders, path));
            child.Children.Add(FolderFilterNode.Loading(path));
            parent.Children.Add(child);
        }

        // Waits for any separate child loads, then marks every child fully loaded so expanding it
        // later does not fetch again.
        foreach (var child in current.Values)
        {
            if (child.LoadingTask is not null)
                await child.LoadingTask;
            child.ChildrenFullyLoaded = true;
        }

        root.ChildrenFullyLoaded = true;
    }

    /// <summary>
    /// Stores one load per node so repeated expansion events await the same task instead of
    /// starting a second fetch.
    /// </summary>
    private async Task LoadImmediateFolderChildrenAsync(FolderFilterNode node)
    {
        if (node.LoadingTask is not null)
            await node.LoadingTask;
        else
        {
            node.LoadingTask = LoadImmediateFolderChildrenCoreAsync(node);
            await node.LoadingTask;
        }
    }

    /// <summary>
    /// Fetches the node's direct children, replaces its placeholder with them, and gives each child
    /// its own placeholder and a checked state from Covers.
    /// </summary>
    private async Task LoadImmediateFolderChildrenCoreAsync(FolderFilterNode node)
    {
        var children = await _viewModel.LoadFolderFilterChildrenAsync(node.Path, _loadingCancellation.Token);
        node.Children.Clear();
        foreach (var path in children)
        {
            var child = new FolderFilterNode(path, node.Depth + 1, FolderFilterSelection.Covers(_selectedFolders, path));
            child.Children.Add(FolderFilterNode.Loading(path));
            node.Children.Add(child);
        }
        node.ChildrenFullyLoaded = true;
    }

    /// <summary>
    /// Reading the controls can throw FormatException or OverflowException, and ValidateRanges
    /// throws InvalidOperationException; those are shown as validation text and the flyout stays
    /// open. The flyout is hidden only after validation passes.
    /// </summary>
    private async void OnApplyClick(object? sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // With no criteria closure set, the view model's current filters are applied as they
            // are.
            var criteria = (_readCriteria ?? (() => _viewModel.ColumnFilters))();
            ValidateRanges(criteria);
            _flyout.Hide();
            await _viewModel.ApplyColumnFiltersAsync(criteria);
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidOperationException)
        {
            ShowValidation(exception.Message);
        }
    }

    /// <summary>
    /// Clear ignores the controls and clears this column's fields on the view model's current
    /// filters rather than the snapshot taken at open.
    /// </summary>
    private async void OnClearClick(object? sender, RoutedEventArgs eventArgs)
    {
        var criteria = ClearColumn(_viewModel.ColumnFilters, _column);
        _flyout.Hide();
        await _viewModel.ApplyColumnFiltersAsync(criteria);
    }

    private void ShowValidation(string message)
    {
        _validation.Text = message;
        _validation.IsVisible = true;
    }

    /// <summary>
    /// Resets exactly the fields each builder writes; Integrity also turns the
    /// include-unestablished flag off, and an unknown column comes back unchanged.
    /// </summary>
    private static FileColumnFilterCriteria ClearColumn(FileColumnFilterCriteria current, string column) => column switch
    {
        "Archive" => current with { ArchiveIds = null },
        "Folder" => current with { FolderPrefixes = null, FolderText = null },
        "File" => current with { FileExtensions = null, FileNameText = null },
        "Protection" => current with { ScopeTreatments = null },
        "Size" => current with { MinimumSizeBytes = null, MaximumSizeBytes = null },
        "Integrity" => current with { IntegrityStates = null, MinimumVerificationAgeDays = null, MaximumVerificationAgeDays = null, IncludeUnestablishedIntegrity = false },
        "Action" => current with { ActionStates = null },
        "Checksum" => current with { ChecksumStates = null },
        "Media" => current with { MediaStates = null },
        "Duplicate" => current with { DuplicateStates = null },
        "BLAKE3" => current with { Blake3Text = null },
        "SHA-256" => current with { Sha256Text = null },
        "SHA-512" => current with { Sha512Text = null },
        "SHA-1" => current with { Sha1Text = null },
        "MD5" => current with { Md5Text = null },
        _ => current
    };

    private static StackPanel CreateLoadingPanel(string text)
        => new() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new ProgressBar { IsIndeterminate = true, Width = 44 }, new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center } } };

    /// <summary>
    /// Pairs a number box with a unit list, both pre-filled from the existing byte value.
    /// </summary>
    private static (TextBox Text, ComboBox Unit) CreateSizeInput(string watermark, long? bytes)
    {
        var (text, unit) = FormatSizeInput(bytes);
        return (new TextBox { Watermark = watermark, Text = text },
            new ComboBox { ItemsSource = SizeUnits, SelectedItem = unit, MinWidth = 72 });
    }

    /// <summary>
    /// The heading spans both columns in the first row; the number box fills the remaining width of
    /// the second row and the unit list takes only the width it needs.
    /// </summary>
    private static Grid CreateLabeledControl(string label, TextBox text, ComboBox unit)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 8
        };
        var heading = new TextBlock { Text = label, FontWeight = FontWeight.SemiBold };
        Grid.SetColumnSpan(heading, 2);
        Grid.SetRow(text, 1);
        Grid.SetRow(unit, 1);
        Grid.SetColumn(unit, 1);
        grid.Children.Add(heading);
        grid.Children.Add(text);
        grid.Children.Add(unit);
        return grid;
    }

    /// <summary>
    /// Tries TB, GB, MB, KB in that order and uses the first that divides evenly: 3145728 is not a
    /// whole TB or GB but is 3 MB, giving ("3", MB); 1500 fits no unit and falls back to bytes.
    /// Zero divides evenly by TB, so 0 becomes ("0", TB). An empty limit shows an empty box with MB
    /// selected.
    /// </summary>
    private static (string Text, string Unit) FormatSizeInput(long? bytes)
    {
        if (bytes is null) return (string.Empty, Main_FileTable.FormatSizeInput_Mb_Text);
        var value = bytes.Value;
        for (var index = SizeUnits.Length - 1; index > 0; index--)
        {
            var factor = SizeUnitFactor(SizeUnits[index]);
            if (value % factor == 0) return ((value / factor).ToString(), SizeUnits[index]);
        }
        return (value.ToString(), Main_FileTable.FormatSizeInput_B_Text);
    }

    /// <summary>
    /// Blank text means no limit; text that is not a whole number, or is negative, throws
    /// FormatException. The multiplication is checked, so 9000000 TB (about 9.9e18 bytes) throws
    /// OverflowException instead of wrapping; 2 GB gives 2147483648. With no unit selected the
    /// bytes label is used.
    /// </summary>
    private static long? ParseSize(string text, string? unit)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!long.TryParse(text.Trim(), out var value) || value < 0)
            throw new FormatException(Main_FileTable.ParseSize_SizesMustBeNon_Text);
        return checked(value * SizeUnitFactor(unit ?? Main_FileTable.ParseSize_B_Text));
    }

    /// <summary>
    /// Binary multiples of 1024; any string that matches no unit, including the bytes label, gives
    /// a factor of 1. The long literal keeps the TB product, 2^40, from overflowing int arithmetic.
    /// </summary>
    private static long SizeUnitFactor(string unit) => unit switch
    {
        _ when unit == Shared_Controls.SizeUnits_Kb_Text => 1024,
        _ when unit == Shared_Controls.SizeUnits_Mb_Text => 1024 * 1024,
        _ when unit == Shared_Controls.SizeUnits_Gb_Text => 1024L * 1024 * 1024,
        _ when unit == Shared_Controls.SizeUnits_Tb_Text => 1024L * 1024 * 1024 * 1024,
        _ => 1
    };

    /// <summary>
    /// Blank text means no bound; anything that is not a non-negative int throws FormatException
    /// with the field label inserted into the message.
    /// </summary>
    private static int? ParseNonNegativeInt(string text, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!int.TryParse(text.Trim(), out var value) || value < 0)
            throw new FormatException(string.Format(System.Globalization.CultureInfo.CurrentCulture, Main_FileTable.ParseNonNegativeInt_TheMustBeA_Text, label));
        return value;
    }

    /// <summary>
    /// A range is checked only when both ends are set, and equal ends are allowed.
    /// </summary>
    private static void ValidateRanges(FileColumnFilterCriteria criteria)
    {
        if (criteria.MinimumSizeBytes is not null && criteria.MaximumSizeBytes is not null && criteria.MinimumSizeBytes > criteria.MaximumSizeBytes)
            throw new InvalidOperationException(Main_FileTable.ValidateRanges_MinimumSizeCannotBe_Text);
        if (criteria.MinimumVerificationAgeDays is not null && criteria.MaximumVerificationAgeDays is not null && criteria.MinimumVerificationAgeDays > criteria.MaximumVerificationAgeDays)
            throw new InvalidOperationException(Main_FileTable.ValidateRanges_MinimumVerificationAgeCannot_Text);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, meaning no filter; other text is trimmed, so "
    /// abc " becomes "abc".
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// One lazily-expanded folder in the multi-select filter.
    /// </summary>
    private sealed class FolderFilterNode
    {
        public FolderFilterNode(string path, int depth, bool isChecked, bool isLoadingPlaceholder = false)
        {
            Path = path;
            Depth = depth;
            IsChecked = isChecked;
            IsLoadingPlaceholder = isLoadingPlaceholder;
        }

        public string Path { get; }
        /// <summary>
        /// One for top-level folders and one more per path segment; loading placeholders use 0.
        /// </summary>
        public int Depth { get; }
        /// <summary>
        /// Mirrors the node's checkbox and is rewritten from the selection set whenever checks are
        /// refreshed.
        /// </summary>
        public bool IsChecked { get; set; }
        public bool IsLoadingPlaceholder { get; }
        /// <summary>
        /// Set only on top-level nodes after the initial load, meaning their direct children are
        /// already in Children.
        /// </summary>
        public bool ChildrenLoaded { get; set; }
        /// <summary>
        /// Once true, expanding the node loads nothing further.
        /// </summary>
        public bool ChildrenFullyLoaded { get; set; }
        /// <summary>
        /// The in-flight load of this node's children, awaited by later expansions and by a root's
        /// third-level load.
        /// </summary>
        public Task? LoadingTask { get; set; }
        /// <summary>
        /// Observable so the tree view shows children as they are added or cleared.
        /// </summary>
        public ObservableCollection<FolderFilterNode> Children { get; } = [];

        /// <summary>
        /// Builds the single child that stands in for unloaded children: its path is the parent
        /// path plus the loading text, its depth is 0, and the placeholder flag makes expansion
        /// handlers and the checkbox template skip it.
        /// </summary>
        public static FolderFilterNode Loading(string parent)
            => new(parent + Main_Window.Loading_Loading_Text, 0, false, true);
    }
}
