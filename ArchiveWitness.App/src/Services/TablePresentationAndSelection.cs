/*
 * Helpers here work out how side panes shrink around a data table, when select-all-matching is
 * offered, and the localised selection, page and action labels, and parse a typed record number.
 * TableSelection pushes a wanted set of rows into an Avalonia DataGrid and skips the update when
 * the grid already matches.
 */
using Avalonia.Controls;
using System.Collections;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ArchiveWitness.App.Services;

public static class TablePresentation
{
    /// <summary>
    /// The left pane gives up space first, down to its minimum, and the right pane takes the rest
    /// but never drops below its own minimum. Example: available 850, table minimum 400, left 300
    /// (min 200), right 400 (min 250): shortfall 250, left shrinks by 100 to 200, right shrinks by
    /// 150 to 250.
    /// </summary>
    public static (double Left, double Right) FitPaneWidths(
        double availableWidth,
        double tableMinimum,
        double leftWidth,
        double leftMinimum,
        double rightWidth,
        double rightMinimum)
    {
        var shortfall = Math.Max(0, leftWidth + tableMinimum + rightWidth - availableWidth);
        var leftReduction = Math.Min(shortfall, leftWidth - leftMinimum);
        return (leftWidth - leftReduction, Math.Max(rightMinimum, rightWidth - (shortfall - leftReduction)));
    }

    /// <summary>
    /// Offered only while idle, with rows shown, matches present and the selection not already
    /// complete.
    /// </summary>
    public static bool CanSelectAllMatching(int displayed, long matching, bool busy, bool selectionComplete)
        => !busy && !selectionComplete && displayed > 0 && matching > 0;

    public static string ActionLabel(string label, long count) => $"{label} ({count:N0})";

    public static string SelectionStatus(long selected, long matching, bool allMatching) => allMatching
        ? string.Format(CultureInfo.CurrentCulture, Text.Shared_Controls.SelectionStatus_MatchingFilesSelected_Text, matching)
        : string.Format(CultureInfo.CurrentCulture, Text.Shared_Controls.SelectionStatus_ShownFilesSelected_Text, selected);

    /// <summary>
    /// Offset is zero-based: offset 100 with 50 displayed and 120 matching reads as 101 to 120 of
    /// 120.
    /// </summary>
    public static string PageStatus(long offset, int displayed, long matching, string noun) => matching == 0
        ? string.Format(CultureInfo.CurrentCulture, Text.Shared_Controls.PageStatus_Showing0Matching_Text, noun)
        : string.Format(CultureInfo.CurrentCulture, Text.Shared_Controls.PageStatus_ShowingOfMatching_Text, offset + 1, Math.Min(offset + displayed, matching), matching, noun);

    /// <summary>
    /// Accepts the current culture's thousands separators and a sign, but only values from 1 to
    /// maximum; null text fails to parse.
    /// </summary>
    public static bool TryGetRecord(string? text, long maximum, out long record)
        => long.TryParse(
            text?.Trim(),
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
            CultureInfo.CurrentCulture,
            out record) && record >= 1 && record <= maximum;
}

internal static class TableSelection
{
    public static void Apply(DataGrid grid, IEnumerable<object> selectedRows)
    {
        var rows = selectedRows.ToArray();
        var desired = rows.ToHashSet();

        // Avalonia can be re-entered by its own selection notification on large
        // tables. Preserve an equivalent current state instead of regenerating
        // selection events forever.
        if (grid.SelectedItems.Count == desired.Count && grid.SelectedItems.Cast<object>().All(desired.Contains))
        {
            return;
        }

        if (desired.Count > 0 && grid.ItemsSource is { } source && source.Cast<object>().All(desired.Contains))
        {
            // Filtered-out rows remain selected in the collection, but the grid
            // does not report rows outside the visible view as selected.
            grid.SelectAll();
            return;
        }

        grid.SelectedItems.Clear();
        foreach (var row in rows)
        {
            grid.SelectedItems.Add(row);
        }
    }
}
