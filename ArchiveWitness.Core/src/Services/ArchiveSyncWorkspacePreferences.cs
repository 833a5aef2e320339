/*
 * Holds the saved layout of the sync workspace: column order, widths and visibility, plus the
 * inspector and folder pane sizes. Normalize repairs values that are out of range or malformed.
 */
namespace ArchiveWitness.Core.Services;

public sealed record ComparisonColumnLayout(
    ComparisonColumn Column,
    int Order,
    double Width,
    bool Visible);

public sealed record ArchiveSyncWorkspacePreferences(
    IReadOnlyList<ComparisonColumnLayout> Columns,
    bool InspectorExpanded = true,
    double InspectorWidth = 380,
    bool FoldersExpanded = true,
    double FoldersWidth = 268)
{
    /// <summary>
    /// Null entries and undefined columns are dropped, and only the first layout for each column is
    /// kept. Order is clamped to the range of column indexes. Widths are clamped: 50 becomes 90,
    /// and NaN or infinity becomes 160. Pane widths get the same treatment with their own bounds
    /// and defaults.
    /// </summary>
    public ArchiveSyncWorkspacePreferences Normalize() =>
        this with
        {
            Columns = (Columns ?? []).Where(c => c is not null && Enum.IsDefined(c.Column))
                .DistinctBy(c => c.Column)
                .Select(c => c with
                {
                    Order = Math.Clamp(c.Order, 0, Enum.GetValues<ComparisonColumn>().Length - 1),
                    Width = double.IsFinite(c.Width) ? Math.Clamp(c.Width, 90, 2000) : 160
                }).ToArray(),
            InspectorWidth = double.IsFinite(InspectorWidth) ? Math.Clamp(InspectorWidth, 260, 900) : 380,
            FoldersWidth = double.IsFinite(FoldersWidth) ? Math.Clamp(FoldersWidth, 200, 500) : 268
        };
}
