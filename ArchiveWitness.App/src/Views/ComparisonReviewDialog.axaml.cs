/*
 * A modal review window that shows a pending plan page by page and lets Confirm close it with true
 * only when the plan has finished loading without error and has files. Two constructors choose the
 * mode: a sync copy plan reads flat pages through a stored delegate, while a checksum-file plan
 * first loads action groups into a tree and then reads the files of whichever group is selected.
 * Both modes share the offset, loading and failure flags, and each load ends by recomputing which
 * buttons are enabled. A lifetime token, cancelled when the window closes, is linked into every
 * read so late results are dropped.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using System.Threading;

namespace ArchiveWitness.App.Views;

public sealed partial class ComparisonReviewDialog : Window
{
    /// <summary>
    /// Used both as the number of rows requested per read and as the step for Previous and Next.
    /// </summary>
    private const int PageSize = 1000;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Assigned only by the sync-plan constructor; the manifest mode reads through _manifestPlan
    /// with a selected group instead.
    /// </summary>
    private readonly Func<long, int, CancellationToken, Task<IReadOnlyList<ComparisonReviewEntry>>> _readPage = null!;
    /// <summary>
    /// Total entries in the plan; Confirm stays disabled when this is zero.
    /// </summary>
    private readonly long _files;
    /// <summary>
    /// Source for the page read in flight, replaced on each load so only the newest request's
    /// cleanup resets the loading state.
    /// </summary>
    private CancellationTokenSource? _pageCancellation;
    /// <summary>
    /// Starts true so Confirm and paging stay disabled until the first load completes.
    /// </summary>
    private bool _loading = true;
    private bool _failed;
    private long _offset;
    /// <summary>
    /// Null in sync mode, which makes LoadPageAsync call _readPage; otherwise the tree leaf whose
    /// files are listed.
    /// </summary>
    private ManifestReviewGroup? _group;

    private readonly IManifestImportPlan? _manifestPlan;

    public ComparisonReviewDialog()
    {
        InitializeComponent();
        // Loading waits for the window to open; with neither plan set, as when only the
        // parameterless constructor runs, nothing is loaded.
        Opened += async (_, _) =>
        {
            if (_manifestPlan is not null)
                await LoadManifestGroupsAsync();
            else if (_readPage is not null)
                await LoadPageAsync();
        };
        // Previous clamps at zero, while Next relies on being disabled once offset plus PageSize
        // reaches the total; with 2,500 rows the offsets run 0, 1,000, 2,000 and stop there.
        Previous.Click += async (_, _) => { _offset = Math.Max(0, _offset - PageSize); await LoadPageAsync(); };
        Next.Click += async (_, _) => { _offset = _offset + PageSize; await LoadPageAsync(); };
        // Only leaves carrying a group in Tag trigger a load; parent headers without a Tag are
        // ignored.
        ActionGroups.SelectionChanged += async (_, _) =>
        {
            if (ActionGroups.SelectedItem is not TreeViewItem item || item.Tag is not ManifestReviewGroup group) return;
            _group = group;
            _offset = 0;
            GroupExplanation.Text = group.Explanation;
            ExplanationPanel.IsVisible = group.Explanation.Length > 0;
            await LoadPageAsync();
        };
        Cancel.Click += (_, _) => Close(false);
        // State is re-evaluated first, so a click that arrives after a new load started does not
        // confirm.
        Confirm.Click += (_, _) =>
        {
            UpdateActions();
            if (Confirm.IsEnabled) Close(true);
        };
        // Cancelling here aborts any group or page read through the linked tokens and keeps
        // Confirm disabled.
        Closed += (_, _) => _lifetime.Cancel();
    }

    public ComparisonReviewDialog(IArchiveSyncCopyPlan plan,
        ArchiveCatalog left, ArchiveCatalog right, string scope) : this()
    {
        _readPage = plan.ReadPageAsync;
        _files = plan.Files;
        ScopeText.Text = scope;
        // Copies are derived by subtracting the other kinds from the total; for example 10 files
        // with 2 replacements, 1 rename, 1 removal and 1 evidence update gives 5 copies.
        CountText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_CopyReplaceRenameRemove_Text, plan.Files - plan.Replacements - plan.Removals - plan.EvidenceUpdates - plan.Renames, plan.Replacements,
            plan.Renames,
            plan.Removals, plan.EvidenceUpdates);
        // The delete or recycle suffix is appended only when the plan removes something.
        ModeSummary.Text = (plan.SyncArchiveStatus
            ? ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_SyncFilesAndArchive_Text
            : ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_SyncFilesOnly_Text) +
            (plan.Removals > 0
                ? plan.RemovalMode == ArchiveDeleteMode.Permanent
                    ? ArchiveWitness.App.Text.Comparison_Workbench.ComparisonReviewDialog_DeletePermanently_Text
                    : ArchiveWitness.App.Text.Comparison_Workbench.ComparisonReviewDialog_Recycle_Text
                : "");
        PermanentWarning.IsVisible = plan.Removals > 0 &&
            plan.RemovalMode == ArchiveDeleteMode.Permanent;
        SourceMismatchWarning.IsVisible = plan.MismatchingSources > 0;
        SourceMismatchWarning.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_WarningSelectedSourcesDiffer_Text,
            plan.MismatchingSources);
        StatusDetails.Text = plan.SyncArchiveStatus
            ? ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_CopiesInheritTheSource_Text
            : ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_FilesWillBeCopied_Text;
        Roots.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_LeftRightSelectedSkipped_Text,
            left.Name, left.RootPath, right.Name, right.RootPath,
            DisplayFormatting.Bytes(plan.Bytes), plan.Unchanged);
    }

    public ComparisonReviewDialog(IManifestImportPlan plan, ArchiveCatalog archive,
        ManifestImportProfile profile, string scope, string algorithmWarning, string referenceWarning) : this()
    {
        Title = ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ReviewChecksumFileActions_Title;
        ReviewHeading.Text = Title;
        _files = plan.Files;
        _manifestPlan = plan;
        // Shows the group tree and replaces the markup's columns with two path columns for
        // manifest entries.
        ActionGroups.IsVisible = true;
        Entries.Columns.Clear();
        Entries.Columns.Add(CreatePathColumn(ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ChecksumFilePath_Text, file => file.ChecksumFilePath));
        Entries.Columns.Add(CreatePathColumn(ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ArchiveFilePath_Text, file => file.ArchivePath));
        ScopeText.Text = scope;
        ManifestAlgorithmWarning.Text = algorithmWarning;
        ManifestAlgorithmWarning.IsVisible = algorithmWarning.Length > 0;
        ManifestReferenceWarning.Text = referenceWarning;
        ManifestReferenceWarning.IsVisible = referenceWarning.Length > 0;
        CountText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Comparison_ArchiveSync.ComparisonReviewDialog_ToApplyWithNo_Text, plan.Files, plan.Unchanged);
        ModeSummary.Text = profile.Mode switch
        {
            ManifestImportMode.ImportSavedChecksums => ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ImportAsSavedReference_Text,
            ManifestImportMode.ImportExternalResults => ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ImportAsExternalCheck_Text,
            _ => ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_CompareOnly_Text
        };
        // Without a remove action the summary gets no suffix and the permanent warning keeps its
        // markup visibility.
        if (plan.Counts.ContainsKey(ComparisonAction.RemoveLeft) || plan.Counts.ContainsKey(ComparisonAction.RemoveRight))
        {
            var permanent = profile.RemovalMode == ArchiveDeleteMode.Permanent;
            ModeSummary.Text += permanent
                ? ArchiveWitness.App.Text.Comparison_Workbench.ComparisonReviewDialog_DeletePermanently_Text_Variant2
                : ArchiveWitness.App.Text.Comparison_Workbench.ComparisonReviewDialog_Recycle_Text_Variant2;
            PermanentWarning.IsVisible = permanent;
        }
        ActionExplanation.Text = ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ChooseAnActionOr_Text;
        SourceReadExplanation.Text = ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_CheckFilesRecordsFresh_Text;
        StatusDetails.Text = ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_RecordExternalObservationKeeps_Text;
        Roots.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ChecksumFileArchiveExternal_Text,
            profile.ManifestPath, archive.Name, archive.RootPath, profile.CheckTimeUtc, plan.Unchanged);
        Confirm.Content = ArchiveWitness.App.Text.Comparison_ManifestImport.ComparisonReviewDialog_ApplyActions_Content;
    }

    /// <summary>
    /// Cells trim long paths with an ellipsis, so a wrapped tooltip carries the full path whenever
    /// it is non-empty.
    /// </summary>
    private static DataGridTemplateColumn CreatePathColumn(string title,
        Func<ManifestReviewFile, string> path)
    {
        var column = new DataGridTemplateColumn
        {
            Header = new TableColumnHeader { Title = title, CanFilter = false },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 118,
            CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ManifestReviewFile>(
                (file, _) =>
                {
                    // A null row renders as empty text with no tooltip.
                    var value = file == null ? "" : path(file);
                    var text = new TextBlock { Text = value, Margin = new(8, 0), VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
                    if (value.Length > 0) ToolTip.SetTip(text,
                        new TextBlock { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 600 });
                    return text;
                })
        };
        return column;
    }

    /// <summary>
    /// Applicable groups are added first, one node per action, then a single no-action parent for
    /// the rest; the first leaf created is selected, which raises SelectionChanged and loads its
    /// first page. An empty group list leaves no leaf, and the resulting exception, like any read
    /// failure, shows the message and keeps Confirm disabled.
    /// </summary>
    private async Task LoadManifestGroupsAsync()
    {
        try
        {
            var groups = await _manifestPlan!.ReadReviewGroupsAsync(_lifetime.Token);
            // If the window closed during the read, stop before touching any control.
            _lifetime.Token.ThrowIfCancellationRequested();
            TreeViewItem? first = null;
            foreach (var action in groups.Where(group => group.CanApply).GroupBy(group => group.Action))
                ActionGroups.Items.Add(CreateActionItem(action, true, ref first));
            var unavailable = groups.Where(group => !group.CanApply).ToArray();
            if (unavailable.Length > 0)
            {
                var missing = CreateActionItem(
                    ArchiveWitness.App.Text.Comparison_ManifestImport.LoadManifestGroupsAsync_NoAction_Text,
                    unavailable.Sum(group => group.Count));
                // The no-action parent is expanded only when no applicable leaf exists to be
                // selected.
                missing.IsExpanded = first is null;
                foreach (var action in unavailable.GroupBy(group => group.Action))
                    missing.Items.Add(CreateActionItem(action, false, ref first));
                ActionGroups.Items.Add(missing);
            }
            if (first is null)
                throw new InvalidOperationException(ArchiveWitness.App.Text.Comparison_ManifestImport.LoadManifestGroupsAsync_NoReviewedFilesAre_Text);
            ActionGroups.SelectedItem = first;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            _loading = false;
            _failed = true;
            Loading.IsVisible = false;
            ErrorText.Text = exception.Message;
            UpdateActions();
        }
    }

    /// <summary>
    /// Applicable actions always get one child per explanation; for unavailable actions with a
    /// single group, the action node itself becomes the leaf. The first leaf seen is stored in
    /// first.
    /// </summary>
    private static TreeViewItem CreateActionItem(
        IGrouping<ComparisonAction, ManifestReviewGroup> action,
        bool groupExplanations, ref TreeViewItem? first)
    {
        var item = CreateActionItem(ComparisonRowViewModel.ActionLabel(action.Key, true),
            action.Sum(group => group.Count));
        if (!groupExplanations && action.Count() == 1)
        {
            item.Tag = action.Single();
            first ??= item;
            return item;
        }
        // Only the parent that will contain the first leaf is expanded.
        item.IsExpanded = first is null;
        foreach (var group in action)
        {
            var child = CreateActionItem(group.Explanation, group.Count);
            ((TextBlock)child.Header!).MaxWidth = 220;
            child.Tag = group;
            first ??= child;
            item.Items.Add(child);
        }
        return item;
    }

    /// <summary>
    /// The count uses the current culture's grouping, e.g. a label with 12345 entries shows
    /// (12,345) under an English culture.
    /// </summary>
    internal static TreeViewItem CreateActionItem(string label, long count) => new()
    {
        Header = new TextBlock
        {
            Text = $"{label} ({count:N0})",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        }
    };

    /// <summary>
    /// Starts a page read for the current group and offset, cancelling any earlier one, and shows
    /// the result unless a newer request or closing superseded it.
    /// </summary>
    private async Task LoadPageAsync()
    {
        // Cancelling the previous request makes its result be discarded when it returns.
        _pageCancellation?.Cancel();
        // Linked to the lifetime token so closing the window also cancels this read; the source is
        // disposed when the method exits.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _pageCancellation = request;
        // Group and offset are copied so later clicks cannot change what this request reads or
        // reports.
        var group = _group;
        var offset = _offset;
        _loading = true;
        _failed = false;
        ErrorText.Text = "";
        Loading.IsVisible = true;
        UpdateActions();
        // Yielding at background priority lets the loading indicator render before the read
        // starts.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        try
        {
            IReadOnlyList<object> page = group is null
                ? await _readPage(offset, PageSize, request.Token)
                : await _manifestPlan!.ReadReviewFilesAsync(group, offset, PageSize, request.Token);
            // A read that completed after being superseded is not shown.
            request.Token.ThrowIfCancellationRequested();
            Entries.ItemsSource = page;
            // Status totals come from the selected group's count, or the plan total in sync mode.
            PageText.Text = TablePresentation.PageStatus(offset, page.Count, group?.Count ?? _files,
                group is null ? ArchiveWitness.App.Text.Comparison_Workbench.LoadPageAsync_Actions_Text : ArchiveWitness.App.Text.Comparison_Workbench.LoadPageAsync_Files_Text);
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Errors from a cancelled request are ignored so they do not overwrite the newer
            // request's state.
            if (!request.IsCancellationRequested)
            {
                _failed = true;
                ErrorText.Text = exception.Message;
            }
        }
        finally
        {
            // Only the latest request clears the loading state; a superseded one leaves it to its
            // successor.
            if (ReferenceEquals(_pageCancellation, request))
            {
                _pageCancellation = null;
                _loading = false;
                Loading.IsVisible = false;
                UpdateActions();
            }
        }
    }

    /// <summary>
    /// Confirm checks the plan total rather than the group total, while paging uses the selected
    /// group's count. Paging buttons are hidden when everything fits on one page, e.g. a total of
    /// exactly 1,000.
    /// </summary>
    private void UpdateActions()
    {
        var total = _group?.Count ?? _files;
        Confirm.IsEnabled = !_lifetime.IsCancellationRequested
            && !_loading && !_failed && _files > 0;
        Previous.IsEnabled = !_loading && _offset > 0;
        Next.IsEnabled = !_loading && _offset + PageSize < total;
        Previous.IsVisible = Next.IsVisible = total > PageSize;
    }
}
