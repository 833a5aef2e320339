namespace ArchiveWitness.App.Views;

/// <summary>
/// The folder filter's selection: a set of folder prefixes ("A", "A\B"), compared without case,
/// where a selected folder covers all of its subfolders.
/// </summary>
internal static class FolderFilterSelection
{
    public static bool Covers(HashSet<string> selected, string path)
    {
        // The path itself or any ancestor in the set covers it.
        for (var current = path; current.Length > 0; current = Parent(current))
        {
            if (selected.Contains(current))
                return true;
        }
        return false;
    }

    public static void Select(HashSet<string> selected, string path)
    {
        // A selected folder already covers its subfolders, so their own entries are dropped.
        selected.RemoveWhere(candidate => IsDescendant(candidate, path));
        selected.Add(path);
    }

    /// <summary>
    /// Clears a folder. When an ancestor covered it, the ancestor is replaced by its other
    /// children at every level down to the folder, so everything else stays selected.
    /// </summary>
    public static async Task DeselectAsync(
        HashSet<string> selected,
        string path,
        Func<string?, CancellationToken, Task<IReadOnlyList<string>>> loadChildren,
        CancellationToken cancellationToken)
    {
        selected.RemoveWhere(candidate => IsDescendant(candidate, path));
        if (selected.Remove(path))
            return;
        var ancestor = Parent(path);
        while (ancestor.Length > 0 && !selected.Contains(ancestor))
            ancestor = Parent(ancestor);
        if (ancestor.Length == 0)
            return;

        // Children are loaded before the set changes, so a failed load leaves the selection whole.
        var added = new List<string>();
        for (var level = ancestor; !string.Equals(level, path, StringComparison.OrdinalIgnoreCase);)
        {
            var next = path[..(path.IndexOf('\\', level.Length + 1) is var end and >= 0 ? end : path.Length)];
            foreach (var child in await loadChildren(level, cancellationToken).ConfigureAwait(true))
            {
                if (!string.Equals(child, next, StringComparison.OrdinalIgnoreCase))
                    added.Add(child);
            }
            level = next;
        }
        selected.Remove(ancestor);
        foreach (var child in added)
            selected.Add(child);
    }

    private static bool IsDescendant(string candidate, string folder) =>
        candidate.Length > folder.Length + 1 &&
        candidate[folder.Length] == '\\' &&
        candidate.StartsWith(folder, StringComparison.OrdinalIgnoreCase);

    private static string Parent(string path)
    {
        var separator = path.LastIndexOf('\\');
        return separator < 0 ? string.Empty : path[..separator];
    }
}
