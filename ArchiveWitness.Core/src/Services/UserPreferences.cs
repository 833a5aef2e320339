/*
 * Defines immutable preference records for display columns, logging and workspace layout, each
 * with shared default instances that callers can vary using `with` expressions. The display and
 * workspace records have a Normalize method that returns a corrected copy: display drops invalid
 * column widths, and workspace clamps pane widths into fixed ranges.
 */
namespace ArchiveWitness.Core.Services;
public sealed record DisplayPreferences(
    bool ShowChecksumColumn,
    bool ShowMediaColumn,
    bool ShowDuplicateColumn,
    bool ShowBlake3Column = false,
    bool ShowSha256Column = false,
    bool ShowSha512Column = false,
    bool ShowSha1Column = false,
    bool ShowMd5Column = false,
    bool ShowProtectionColumn = false,
    bool ShowArchiveColumn = true,
    bool ShowFolderColumn = true,
    bool ShowFileColumn = true,
    bool ShowSizeColumn = true,
    bool ShowIntegrityColumn = true,
    bool ShowActionColumn = true,
    IReadOnlyDictionary<string, double>? ColumnWidths = null)
{
    /// <summary>
    /// Only the archive, folder, file, size, integrity and action columns are visible by default;
    /// all hash, media, duplicate and protection columns start hidden.
    /// </summary>
    public static DisplayPreferences Defaults { get; } = new(
        ShowChecksumColumn: false,
        ShowMediaColumn: false,
        ShowDuplicateColumn: false,
        ShowBlake3Column: false,
        ShowSha256Column: false,
        ShowSha512Column: false,
        ShowSha1Column: false,
        ShowMd5Column: false,
        ShowProtectionColumn: false,
        ShowArchiveColumn: true,
        ShowFolderColumn: true,
        ShowFileColumn: true,
        ShowSizeColumn: true,
        ShowIntegrityColumn: true,
        ShowActionColumn: true);

    /// <summary>
    /// Static initializers run in textual order, so Defaults must stay above this line; otherwise
    /// `with` would see a null and throw.
    /// </summary>
    public static DisplayPreferences SingleArchiveDefaults { get; } = Defaults with
    {
        ShowArchiveColumn = false
    };

    public DisplayPreferences Normalize()
    {
        var widths = ColumnWidths;
        // The same instance is returned unless an entry has a blank key, a NaN or infinite width,
        // or a width of zero or less. For example, {"Size": 90, "": 40, "File": -1} is rebuilt as
        // {"Size": 90} with ordinal key comparison.
        if (widths is null || !widths.Any(static pair => string.IsNullOrWhiteSpace(pair.Key) || !double.IsFinite(pair.Value) || pair.Value <= 0))
            return this;

        return this with
        {
            ColumnWidths = widths
                .Where(static pair => !string.IsNullOrWhiteSpace(pair.Key) && double.IsFinite(pair.Value) && pair.Value > 0)
                .ToDictionary(static pair => pair.Key, static pair => pair.Value, StringComparer.Ordinal)
        };
    }
}

public sealed record LoggingPreferences(bool CompressPreviousSessionLogs)
{
    public static LoggingPreferences Defaults { get; } = new(CompressPreviousSessionLogs: true);
}

public sealed record WorkspacePreferences(
    bool ArchivesPanePinnedOpen,
    bool InspectorPaneExpanded,
    Guid? LastSelectedArchiveId = null,
    bool HideCompletedJobs = false,
    bool ShowOnlyActiveArchiveJobs = false,
    double ArchivesPaneWidth = 280,
    double InspectorPaneWidth = 380)
{
    public const double MinimumInspectorPaneWidth = 340;

    public static WorkspacePreferences Defaults { get; } = new(true, true);

    /// <summary>
    /// Non-finite widths fall back to 280 and 380. Finite widths are clamped, so an archives width
    /// of 150 becomes 220 and an inspector width of 1200 becomes 900.
    /// </summary>
    public WorkspacePreferences Normalize() => this with
    {
        ArchivesPaneWidth = double.IsFinite(ArchivesPaneWidth) ? Math.Clamp(ArchivesPaneWidth, 220, 600) : 280,
        InspectorPaneWidth = double.IsFinite(InspectorPaneWidth) ? Math.Clamp(InspectorPaneWidth, MinimumInspectorPaneWidth, 900) : 380
    };
}
