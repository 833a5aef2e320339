/*
 * Turns paths, byte counts and durations into display text using localized labels and format
 * strings, and adds an observable collection that can make bound views redraw, plus an empty view
 * model base.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using ArchiveWitness.App.Text;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ArchiveWitness.App.ViewModels;

internal static class DisplayFormatting
{
    public static string NativePath(string path) =>
        path.Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar);

    public static string Bytes(long bytes)
    {
        var labels = new[] { Shared_Controls.Bytes_B_Text, Shared_Controls.Bytes_Kb_Text, Shared_Controls.Bytes_Mb_Text, Shared_Controls.Bytes_Gb_Text, Shared_Controls.Bytes_Tb_Text, Shared_Controls.Bytes_Pb_Text };
        double value = bytes;
        int unit = 0;
        // Divides by 1024 until the value is under 1024 or the last label is reached, so 1536
        // gives "1.5" with the second label; negative counts stay in the first.
        for (; value >= 1024 && unit < labels.Length - 1; value /= 1024, unit++)
        {
        }
        return $"{value:0.#} {labels[unit]}";
    }

    public static string Duration(TimeSpan duration)
    {
        // Passes whole total hours plus the leftover minutes, so 90 minutes gives 1 and 30.
        if (duration.TotalHours >= 1)
        {
            return string.Format(CultureInfo.CurrentCulture, Shared_Controls.Duration_HM_Text, (int)duration.TotalHours, duration.Minutes);
        }

        if (duration.TotalMinutes >= 1)
        {
            return string.Format(CultureInfo.CurrentCulture, Shared_Controls.Duration_MS_Text, (int)duration.TotalMinutes, duration.Seconds);
        }

        // Clamps negative durations to 0.
        return $"{Math.Max(0, (int)duration.TotalSeconds)}s";
    }
}

internal sealed class TableRowCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Raises Reset without changing items, so bound views re-read every row.
    /// </summary>
    public void NotifyPresentationReset() =>
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
}

public abstract class ViewModelBase : ObservableObject;
