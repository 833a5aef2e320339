/*
 * Turns a removal plan into a review window. The constructor fills the summary from the plan's
 * totals and the chosen scope, and preselects a mode from whether recycling is available. It
 * routes the mode option and the typed text through UpdateRemoveButton, so the Remove button
 * always reflects the current choice. After the window opens, a first page of entries is read into
 * the grid, and closing the window cancels that read through the shared token source.
 */
using System.Globalization;
using Avalonia.Controls;
using ArchiveWitness.App.Text;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

/// <summary>
/// Reviews a prepared removal: what is removed and how. Answers RecycleBin or Permanent, or null
/// when cancelled; permanent deletion needs DELETE typed, and recycling is offered only where the
/// system has a recycle bin.
/// </summary>
public sealed partial class ArchiveRemovalDialog : Window
{
    /// <summary>
    /// Compared ordinally after trimming, so " DELETE " is accepted but "delete" is not.
    /// </summary>
    private const string PermanentConfirmation = "DELETE";
    /// <summary>
    /// Only this many entries are listed in the grid; the counts and bytes in the summary still
    /// come from the plan's own totals.
    /// </summary>
    private const int ListedEntries = 1000;
    /// <summary>
    /// Cancelled by the Closed handler, so a page read still running stops instead of filling the
    /// grid of a closed window.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Only builds the controls; the plan-taking constructor chains here before wiring anything.
    /// </summary>
    public ArchiveRemovalDialog()
    {
        InitializeComponent();
    }

    public ArchiveRemovalDialog(IArchiveRemovalPlan plan, string archiveName, string folder, bool entireFolder, bool supportsRecycleBin)
        : this()
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Counts use "N0" in the current culture, so 12345 files shows as "12,345" under an
        // English culture.
        TargetText.Text = string.Join(Environment.NewLine,
            $"{Comparison_ArchiveSync.ArchiveRemovalDialog_ArchiveFolder_Text}: {archiveName}",
            $"{Comparison_ArchiveSync.ArchiveRemovalDialog_Folder_Text}: {folder}",
            $"{Comparison_ArchiveSync.ArchiveRemovalDialog_Files_Text}: {plan.Files.ToString("N0", CultureInfo.CurrentCulture)}",
            $"{Comparison_ArchiveSync.ArchiveRemovalDialog_Folders_Text}: {plan.Directories.ToString("N0", CultureInfo.CurrentCulture)}",
            $"{Comparison_ArchiveSync.ArchiveRemovalDialog_Bytes_Text}: {DisplayFormatting.Bytes(plan.Bytes)}");
        ScopeText.Text = entireFolder
            ? $"{Comparison_ArchiveSync.ArchiveRemovalDialog_DeleteFolderAndAll_Text}. {Comparison_ArchiveSync.ArchiveRemovalDialog_IncludesEveryDiscoveredFile_Text}"
            : $"{Comparison_ArchiveSync.ArchiveRemovalDialog_RemoveMatchingFiles_Text}. {Comparison_ArchiveSync.ArchiveRemovalDialog_OnlyTheMatchingFiles_Text}";
        // Without a recycle bin the recycle option is disabled and unchecked and Permanent is
        // preselected, so the typed confirmation is required before Remove enables.
        RecycleOption.IsEnabled = supportsRecycleBin;
        RecycleOption.IsChecked = supportsRecycleBin;
        PermanentOption.IsChecked = !supportsRecycleBin;
        RecycleOption.IsCheckedChanged += (_, _) => UpdateRemoveButton();
        ConfirmationTextBox.TextChanged += (_, _) => UpdateRemoveButton();
        CancelButton.Click += (_, _) => Close(null);
        // Permanent is answered only when PermanentOption is checked; any other state answers
        // RecycleBin.
        RemoveButton.Click += (_, _) => Close(PermanentOption.IsChecked == true ? ArchiveDeleteMode.Permanent : ArchiveDeleteMode.RecycleBin);
        // The page is read after the window is shown, so the summary appears at once while the
        // entries load.
        Opened += async (_, _) => await LoadEntriesAsync(plan);
        Closed += (_, _) => _closing.Cancel();
        // Runs once so the button matches the preselected mode before any event has fired.
        UpdateRemoveButton();
    }

    /// <summary>
    /// Recycling always enables Remove; permanent deletion shows the confirmation box and enables
    /// Remove only on an exact match, and a null Text compares unequal, so an empty box keeps it
    /// disabled.
    /// </summary>
    private void UpdateRemoveButton()
    {
        var permanent = PermanentOption.IsChecked == true;
        ConfirmationTextBox.IsVisible = permanent;
        RemoveButton.Content = permanent ? Comparison_ArchiveSync.DeletePermanently_Content : Comparison_ArchiveSync.RecycleFiles_Content;
        RemoveButton.IsEnabled = !permanent || string.Equals(ConfirmationTextBox.Text?.Trim(), PermanentConfirmation, StringComparison.Ordinal);
    }

    private async Task LoadEntriesAsync(IArchiveRemovalPlan plan)
    {
        // Only a cancellation caused by closing is swallowed; any other exception leaves this
        // async event handler.
        try
        {
            var entries = await plan.ReadPageAsync(0, ListedEntries, _closing.Token);
            // Folders get the folder label and an empty size; files get their size through
            // DisplayFormatting.Bytes, and ToArray hands the grid a finished list.
            EntryGrid.ItemsSource = entries.Select(entry => new EntryRow(
                entry.RelativePath,
                entry.IsDirectory ? Comparison_ArchiveSync.ArchiveRemovalDialog_Folder_Text : Comparison_ArchiveSync.ArchiveRemovalDialog_File_Text,
                entry.IsDirectory ? string.Empty : DisplayFormatting.Bytes(entry.Size))).ToArray();
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Every column is preformatted text, so the grid only displays strings.
    /// </summary>
    private sealed record EntryRow(string Path, string Kind, string Size);
}
