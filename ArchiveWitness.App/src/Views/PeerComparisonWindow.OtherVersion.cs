/*
 * Connects the peer comparison window's buttons and text box to its own operations: refresh,
 * restore default, open an archive on either side, and move or remove a mapping. Value converters
 * turn a comparison result or difference kind into a display path, a summary sentence, a boolean
 * flag or a row background for bindings. Every ConvertBack returns the value as a string, or
 * UnsetValue when it is null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ArchiveWitness.App.ProtectedData;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core;

namespace ArchiveWitness.App.Views;

public sealed partial class PeerComparisonWindow : Window
{
    public PeerComparisonWindow()
    {
        InitializeComponent();
    }

    private void RefreshClicked(object? sender, RoutedEventArgs e) => Refresh();

    private void RestoreDefaultClicked(object? sender, RoutedEventArgs e) => RestoreDefault();

    private void OpenProviderArchive_Click(object? sender, RoutedEventArgs e)
    {
        // Uses the sender when it is a Button, and otherwise the routed event's source.
        var button = sender as Button ?? (e.Source as Button);
        // The index comes from the first item of an object[] Tag, else from an int Tag, else from
        // the bound PeerDifferenceViewModel's Index. With none of these it is -1, which is still
        // passed on; for example, Tag = {3, …} gives 3.
        var comparisonIndex = (button?.Tag as object[])?[0] as int?
            ?? ((button?.Tag as int?) ?? ((button?.DataContext as PeerDifferenceViewModel)?.Index ?? -1));
        // true selects the provider archive; the candidate handler passes false.
        OpenArchive(true, comparisonIndex);
    }

    private void OpenCandidateArchive_Click(object? sender, RoutedEventArgs e)
    {
        var button = sender as Button ?? (e.Source as Button);
        var comparisonIndex = (button?.Tag as object[])?[0] as int?
            ?? ((button?.Tag as int?) ?? ((button?.DataContext as PeerDifferenceViewModel)?.Index ?? -1));
        OpenArchive(false, comparisonIndex);
    }

    private void MoveMappingUp_Click(object? sender, RoutedEventArgs e)
    {
        // Only a boxed int Tag is used; any other Tag, or a sender that is not a Button, does
        // nothing.
        var index = (sender as Button)?.Tag as int?;
        // -1 moves the mapping one position up; the handler below passes 1 to move it down.
        if (index is not null) MoveMapping(index.Value, -1);
    }

    private void MoveMappingDown_Click(object? sender, RoutedEventArgs e)
    {
        var index = (sender as Button)?.Tag as int?;
        if (index is not null) MoveMapping(index.Value, 1);
    }

    private void RemoveMapping_Click(object? sender, RoutedEventArgs e)
    {
        var index = (sender as Button)?.Tag as int?;
        if (index is not null) RemoveMapping(index.Value);
    }

    /// <summary>
    /// Runs on every text change, so each keystroke counts as an edit.
    /// </summary>
    private void PeerConfigurationChanged(object? sender, TextChangedEventArgs e)
    {
        PeerConfigurationEdited();
    }
}

/// <summary>
/// A value that is not a string reaches StripSafeLongPathPrefix as null.
/// </summary>
internal sealed class PeerDisplayPathConverter : IValueConverter
{
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        PeerComparisonConfiguration.StripSafeLongPathPrefix(value as string);

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null ? AvaloniaProperty.UnsetValue : value.ToString();
}

internal sealed class PeerRelationshipSummaryConverter : IValueConverter
{
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null or any other type gets the one-archive message.
        if (value is not PeerEntryComparison result) return "Only one archive contains this profile-relative path.";
        // The scope labels are compared only when all three paths normalize.
        if (PeerComparisonConfiguration.TryNormalizeComparablePath(result.RelativePath, out var comparable)
            && PeerComparisonConfiguration.TryNormalizeComparablePath(result.LeftPath, out var left)
            && PeerComparisonConfiguration.TryNormalizeComparablePath(result.RightPath, out var right))
        {
            var leftScope = ScopeFor(comparable, left);
            var rightScope = ScopeFor(comparable, right);
            // A side whose path equals the normalized path (ordinal) is "exact path". A parsed
            // scope with DescendantsOnly false is "single wildcard". A DescendantsOnly scope, or a
            // parse that failed and returned null, is "specific wildcard".
            var leftScopeText = string.Equals(left, comparable, System.StringComparison.Ordinal) ? "exact path"
                : leftScope?.DescendantsOnly == false ? "single wildcard" : "specific wildcard";
            var rightScopeText = string.Equals(right, comparable, System.StringComparison.Ordinal) ? "exact path"
                : rightScope?.DescendantsOnly == false ? "single wildcard" : "specific wildcard";
            // Only differing labels are reported, e.g. "exact path on left, single wildcard on
            // right"; equal labels fall through.
            if (leftScopeText != rightScopeText) return $"{leftScopeText} on left, {rightScopeText} on right";
        }
        // Raw paths that differ only in case count as the same name and fall through to the kind.
        if (!string.Equals(result.LeftPath, result.RightPath, System.StringComparison.OrdinalIgnoreCase))
            return "Archive-specific names mapped to one normalized profile path.";
        return result.Kind switch
        {
            PeerDifferenceKind.OnlyPeer => "Present in the selected archive only.",
            PeerDifferenceKind.NoPeer => "Present in the current archive only.",
            _ => "Present in both archives but the selected comparable fields differ."
        };
    }

    /// <summary>
    /// Parse errors become null so the binding never throws.
    /// </summary>
    private PeerPathScope? ScopeFor(string comparablePath, string archivePattern)
    {
        try { return PeerComparisonConfiguration.ParsePathScope(comparablePath, archivePattern); }
        catch (PeerComparisonConfigurationException) { return null; }
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null ? AvaloniaProperty.UnsetValue : value.ToString();
}

internal sealed class PeerSpecificMappingConverter : IValueConverter
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||. The result is true for a non-comparison value or an
    /// unnormalizable relative path, and also when both sides equal the normalized path exactly.
    /// </summary>
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is not PeerEntryComparison result
           || !PeerComparisonConfiguration.TryNormalizeComparablePath(result.RelativePath, out var comparable)
           || string.Equals(comparable, result.LeftPath, System.StringComparison.Ordinal)
           && string.Equals(comparable, result.RightPath, System.StringComparison.Ordinal);

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null ? AvaloniaProperty.UnsetValue : value.ToString();
}

internal sealed class PeerComparisonStatusBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Kinds where one archive lacks the entry get MistyRose; any other value, null included, gets
    /// LemonChiffon.
    /// </summary>
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is PeerDifferenceKind.OnlyPeer or PeerDifferenceKind.NoPeer
            ? Brushes.MistyRose
            : Brushes.LemonChiffon;

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null ? AvaloniaProperty.UnsetValue : value.ToString();
}
