/*
 * Applies the ordering rules for a path-mapping editor list in which specific mappings are meant
 * to sit above the root-fallback rows. New rules go in before the first fallback, a specific row
 * can move up from any position but the first, and a row moves down only when it is a fallback or
 * the next row is specific. For example, with [A, B, F] where F is a fallback, a new rule lands at
 * index 2, B cannot move down and F cannot move because it is last. The Move methods check these
 * rules and quietly do nothing when a move is not allowed.
 */
using System.Collections.ObjectModel;

namespace ArchiveWitness.App.ViewModels;

public static class OrderedPathMappingEditorPolicy
{
    /// <summary>
    /// Returns the index of the first fallback row, or the list length when there is none, so an
    /// empty list gives 0.
    /// </summary>
    public static int GetNewRuleInsertionIndex(
        IReadOnlyList<OrderedPathMappingRowViewModel> mappings)
    {
        ArgumentNullException.ThrowIfNull(mappings);

        for (var index = 0; index < mappings.Count; index++)
        {
            if (mappings[index].IsRootFallback)
            {
                return index;
            }
        }

        return mappings.Count;
    }

    public static bool CanMoveUp(
        IReadOnlyList<OrderedPathMappingRowViewModel> mappings,
        OrderedPathMappingRowViewModel mapping)
    {
        return mapping is not null
               && mapping.IsSpecificMapping
               && IndexOf(mappings, mapping) > 0;
    }

    public static bool CanMoveDown(
        IReadOnlyList<OrderedPathMappingRowViewModel> mappings,
        OrderedPathMappingRowViewModel mapping)
    {
        // A null row gives −1, so the check below never dereferences it.
        var index = mapping is null ? -1 : IndexOf(mappings, mapping);
        return index >= 0
               && index < mappings.Count - 1
               && (mapping.IsRootFallback || mappings[index + 1].IsSpecificMapping);
    }

    public static void MoveUp<TRow>(
        ObservableCollection<TRow> mappings,
        TRow mapping)
        where TRow : OrderedPathMappingRowViewModel
    {
        ArgumentNullException.ThrowIfNull(mappings);
        ArgumentNullException.ThrowIfNull(mapping);

        if (!CanMoveUp(mappings, mapping))
        {
            return;
        }

        var index = mappings.IndexOf(mapping);
        mappings.Move(index, index - 1);
    }

    public static void MoveDown<TRow>(
        ObservableCollection<TRow> mappings,
        TRow mapping)
        where TRow : OrderedPathMappingRowViewModel
    {
        ArgumentNullException.ThrowIfNull(mappings);
        ArgumentNullException.ThrowIfNull(mapping);

        if (!CanMoveDown(mappings, mapping))
        {
            return;
        }

        var index = mappings.IndexOf(mapping);
        mappings.Move(index, index + 1);
    }

    /// <summary>
    /// Matches by reference rather than value, so two rows with equal prefixes are still told
    /// apart.
    /// </summary>
    private static int IndexOf(
        IReadOnlyList<OrderedPathMappingRowViewModel> mappings,
        OrderedPathMappingRowViewModel mapping)
    {
        for (var index = 0; index < mappings.Count; index++)
        {
            if (ReferenceEquals(mappings[index], mapping))
            {
                return index;
            }
        }

        return -1;
    }
}
