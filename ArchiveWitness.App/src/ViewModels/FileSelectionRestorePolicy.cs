namespace ArchiveWitness.App.ViewModels;

/// <summary>
/// Preserves captured keyboard order while hiding rows that left the filter. No deselected
/// row can be promoted after Ctrl+click has moved its primary id to another row.
/// </summary>
internal static class FileSelectionRestorePolicy
{
    /// <summary>
    /// Returns the selected ids that are still available, in the order of availableIds, with the
    /// primary id last. Ids that are not available are dropped.
    /// </summary>
    public static IReadOnlyList<Guid> OrderAvailableSelection(
        IReadOnlyList<Guid> availableIds,
        IReadOnlyCollection<Guid> selectedIds,
        Guid? primaryId)
    {
        ArgumentNullException.ThrowIfNull(availableIds);
        ArgumentNullException.ThrowIfNull(selectedIds);
        var selected = selectedIds.ToHashSet();
        var ordered = availableIds
            .Where(id => selected.Contains(id) &&
                (!primaryId.HasValue || id != primaryId.Value))
            .Distinct()
            .ToList();
        // The primary id is appended only when it is both selected and available, so a deselected
        // primary is never promoted.
        if (primaryId.HasValue &&
            selected.Contains(primaryId.Value) &&
            availableIds.Contains(primaryId.Value))
        {
            ordered.Add(primaryId.Value);
        }
        return ordered;
    }
}
