/*
 * Reconciles an observable row collection with a desired ordered list, matching rows by Id. Rows
 * whose Id recurs keep their object and take the new values through UpdateFrom. Rows whose Id is
 * gone are removed, new rows are inserted, and kept rows are moved into place, so only changed
 * positions raise collection notifications.
 */
using ArchiveWitness.App.Text;
using System.Collections.ObjectModel;

namespace ArchiveWitness.App.ViewModels;

/// <summary>
/// Applies a filtered, sorted query as sparse mutations while retaining the stable row
/// objects still present, preserving selection state and avoiding a full collection replace.
/// </summary>
internal static class KeyedFileRowCollection
{
    public static void Apply(ObservableCollection<FileRowViewModel> target,
        IReadOnlyList<FileRowViewModel> desired)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(desired);
        // Duplicate ids would break the id lookups and the one-position-per-row placement below.
        if (desired.Select(row => row.Id).Distinct().Count() != desired.Count)
            throw new InvalidOperationException(Main_FileTable.Apply_AFilePresentationCannot_Text);

        var existing = target.ToDictionary(row => row.Id);
        var rows = new List<(FileRowViewModel Row, bool Retained, bool ResidentChanged)>(desired.Count);
        foreach (var source in desired)
        {
            if (existing.TryGetValue(source.Id, out var retained))
            {
                // Compared before UpdateFrom, which may overwrite the flag being compared.
                var residentChanged = retained.IsChecksumMismatch != source.IsChecksumMismatch;
                retained.UpdateFrom(source);
                rows.Add((retained, true, residentChanged));
            }
            else rows.Add((source, false, false));
        }

        var desiredIds = desired.Select(row => row.Id).ToHashSet();
        // Walking backwards keeps RemoveAt from shifting indices not yet visited.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!desiredIds.Contains(target[i].Id)) target.RemoveAt(i);
        }

        // Slots before i already match desired. Example: target [A,B], desired [C,B,A]; C is
        // inserted at 0 giving [C,A,B], then B moves from 2 to 1.
        for (var i = 0; i < rows.Count; i++)
        {
            var (row, retained, residentChanged) = rows[i];
            if (!retained)
            {
                target.Insert(i, row);
                continue;
            }

            if (i >= target.Count || !ReferenceEquals(target[i], row))
            {
                var current = target.IndexOf(row);
                if (current < 0) throw new InvalidOperationException(Main_FileTable.Apply_ARetainedFileRow_Text);
                target.Move(current, i);
            }
            // Assigning the same object raises a Replace notification, so views re-read the row.
            if (residentChanged) target[i] = row;
        }
    }
}
