/*
 * Maps a peer comparison status to the StatusTone that a view binds to, in one direction only.
 */
namespace ArchiveWitness.App.Themes;

using System.Globalization;
using ArchiveWitness.Core.Services;
using Avalonia.Data;
using Avalonia.Data.Converters;

/// <summary>
/// Holds no state, so one instance can serve every binding.
/// </summary>
public sealed class PeerComparisonStatusToneConverter : IValueConverter
{
    /// <summary>
    /// Missing on either side gets the same tone, so left and right look alike; null, a non-status
    /// value or an unlisted status all give the neutral tone instead of throwing.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is PeerComparisonStatus status ? status switch
        {
            PeerComparisonStatus.MissingOnLeft or PeerComparisonStatus.MissingOnRight => StatusTone.ComparisonMissing,
            PeerComparisonStatus.Matching => StatusTone.ComparisonMatching,
            PeerComparisonStatus.Differing => StatusTone.ComparisonDiffering,
            PeerComparisonStatus.NeedsVerification => StatusTone.ComparisonNeedsVerification,
            PeerComparisonStatus.MappingConflict => StatusTone.ComparisonConflict,
            _ => StatusTone.ComparisonNeutral
        } : StatusTone.ComparisonNeutral;

    /// <summary>
    /// Used only for one-way display, so converting back is never supported.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
