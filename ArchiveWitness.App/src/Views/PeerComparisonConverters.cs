/*
 * Avalonia value converters for the peer comparison views. One rewrites path strings for display,
 * one delegates a row summary to PeerComparisonWindowViewModel, one reports whether a mapping row
 * has both prefixes, and one maps a comparison status to a background brush. The first three
 * ConvertBack methods return their input unchanged, while the brush converter refuses conversion
 * back.
 */
using System;
using System.Globalization;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ArchiveWitness.App.Views;

public sealed class PeerDisplayPathConverter : IValueConverter
{
    /// <summary>
    /// Replaces " / " first so its slash survives the second pass, and only then turns the
    /// remaining '/' into '\'. For example, "a/b / c/d" becomes "a\b — c\d"; non-string values,
    /// null included, pass through unchanged.
    /// </summary>
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) =>
        value is string path
            ? path.Replace(" / ", " — ", StringComparison.Ordinal)
                .Replace('/', '\\')
            : value;

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) => value!;
}

public sealed class PeerRelationshipSummaryConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a comparison row yields an empty string.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) =>
        value is PeerComparisonRowViewModel row
            ? PeerComparisonWindowViewModel.RelationshipSummary(row)
            : string.Empty;

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) => value!;
}

public sealed class PeerSpecificMappingConverter : IValueConverter
{
    /// <summary>
    /// Returns a boolean that is true only for a mapping row whose left and right prefixes are both
    /// non-blank; a whitespace-only prefix counts as blank.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) =>
        value is PeerMappingRowViewModel row &&
        !string.IsNullOrWhiteSpace(row.LeftPrefix) &&
        !string.IsNullOrWhiteSpace(row.RightPrefix);

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) => value!;
}

public sealed class PeerComparisonStatusBackgroundConverter : IValueConverter
{
    private static readonly IBrush MissingBrush =
        SolidColorBrush.Parse("#5A3B16");
    private static readonly IBrush MatchingBrush =
        SolidColorBrush.Parse("#244B34");
    private static readonly IBrush DifferingBrush =
        SolidColorBrush.Parse("#551F27");
    private static readonly IBrush NeedsVerificationBrush =
        SolidColorBrush.Parse("#4A3D22");
    private static readonly IBrush ConflictBrush =
        SolidColorBrush.Parse("#533521");
    private static readonly IBrush NeutralBrush =
        SolidColorBrush.Parse("#27303E");

    /// <summary>
    /// Both missing sides share one brush, and non-status values or unlisted statuses fall back to
    /// the neutral brush.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) =>
        value is PeerComparisonStatus status
            ? status switch
            {
                PeerComparisonStatus.MissingOnLeft or
                    PeerComparisonStatus.MissingOnRight => MissingBrush,
                PeerComparisonStatus.Matching => MatchingBrush,
                PeerComparisonStatus.Differing => DifferingBrush,
                PeerComparisonStatus.NeedsVerification =>
                    NeedsVerificationBrush,
                PeerComparisonStatus.MappingConflict => ConflictBrush,
                _ => NeutralBrush
            }
            : NeutralBrush;

    /// <summary>
    /// Brushes cannot be mapped back to a status, so only one-way binding is supported.
    /// </summary>
    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture) =>
        throw new NotSupportedException();
}
