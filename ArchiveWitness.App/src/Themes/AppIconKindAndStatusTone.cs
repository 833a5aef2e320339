/*
 * Defines the icon kinds and status tones used by the theme; neither enum sets explicit values, so
 * members are numbered in declared order and inserting one shifts the numbers of those after it.
 */
using Avalonia;
using Avalonia.Controls;

namespace ArchiveWitness.App.Themes;

public enum AppIconKind
{
    /// <summary>
    /// None is value zero, so an unset AppIconKind field equals None.
    /// </summary>
    None,
    CheckFile,
    SaveChecksum,
    AcceptVersion,
    AcceptLocation,
    AcceptLocationAndChecksum,
    AcceptRemoval,
    Duplicates,
    AcceptDuplicate,
    RemoveDuplicate,
    MediaTest,
    Restore,
    Search,
    Sync,
    Update,
    Add,
    Remove,
    MoveUp,
    MoveDown,
    ChevronLeft,
    ChevronRight,
    ChevronDown,
    Pin,
    More,
    Filter,
    FilterOutline,
    SortAscending,
    SortDescending,
    First,
    Last,
    Pause,
    Skip,
    AcceptLeft,
    AcceptRight,
    SelectAll
}

public enum StatusTone
{
    /// <summary>
    /// As with icons, a default StatusTone equals None rather than Neutral.
    /// </summary>
    None,
    Neutral,
    Good,
    Attention,
    Problem,
    Information,
    VerifiedThisSession,
    InventoryOnly,
    Fresh,
    Stale,
    NeedsVerification,
    JobNormal,
    JobWarning,
    JobError,
    ComparisonMissing,
    ComparisonMatching,
    ComparisonDiffering,
    ComparisonNeedsVerification,
    ComparisonConflict,
    ComparisonNeutral,
    ManifestMatched,
    ManifestMismatched,
    ManifestNeutral
}
