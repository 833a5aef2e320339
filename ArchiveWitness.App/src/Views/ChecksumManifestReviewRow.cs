/*
 * Presents one checksum-manifest review item to the view, with its source path, resolved path,
 * algorithm, digest, status colours and a per-row choice of action. Configure builds the allowed
 * actions from the coverage and evidence modes and the item's flags. It then picks a default
 * action and selects it, and the selected action drives the Outcome text. ApplyResolution swaps in
 * a new item, raises change notifications for every derived display property, and then
 * reconfigures the row. ManifestActionOption pairs an action with its label, and
 * ChecksumManifestReviewPolicy decides which items show under each coverage mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;
using Avalonia.Media;

namespace ArchiveWitness.App.Views;

public sealed class ChecksumManifestReviewRow : ViewModelBase
{
    private static readonly IBrush MatchedBackground =
        SolidColorBrush.Parse("#183A27");
    private static readonly IBrush MatchedForeground =
        SolidColorBrush.Parse("#9FE3B7");
    private static readonly IBrush MismatchedBackground =
        SolidColorBrush.Parse("#3A181E");
    private static readonly IBrush MismatchedForeground =
        SolidColorBrush.Parse("#FFAAAA");
    private static readonly IBrush NeutralBackground =
        SolidColorBrush.Parse("#222936");
    private static readonly IBrush NeutralForeground =
        SolidColorBrush.Parse("#CBD3E1");

    /// <summary>
    /// Holds the action DetermineDefaultAction chose during the last Configure, so ApplyDefault can
    /// reselect it later.
    /// </summary>
    private ChecksumManifestRowAction _defaultAction;
    /// <summary>
    /// Starts as the Do nothing option, so SelectedAction and Outcome have a value before Configure
    /// runs.
    /// </summary>
    private ManifestActionOption _selectedAction =
        ManifestActionOption.From(ChecksumManifestRowAction.DoNothing);

    /// <summary>
    /// Stays empty until Configure fills it.
    /// </summary>
    public IReadOnlyList<ManifestActionOption> AvailableActions { get; private set; } = [];

    public ChecksumManifestReviewRow(ChecksumManifestReviewItem item)
    {
        Item = item;
    }

    public ChecksumManifestReviewItem Item { get; private set; }

    public string RelativePath => Item.SourceRelativePath;

    /// <summary>
    /// Shows "Unresolved" without a FileId, and "Exact path" when the resolved path equals the
    /// manifest path ignoring case. Otherwise it shows the resolved path: source "a/B.txt" with
    /// resolved "A/b.txt" gives "Exact path", while resolved "c/b.txt" shows "c/b.txt".
    /// </summary>
    public string ResolvedPath =>
        Item.FileId is null
            ? "Unresolved"
            : Item.RelativePath.Equals(
                Item.SourceRelativePath,
                StringComparison.OrdinalIgnoreCase)
                ? "Exact path"
                : Item.RelativePath;

    /// <summary>
    /// An explicit ResolutionMethod wins; without one, a resolved file reads "Exact path" and an
    /// unresolved one suggests finding the file.
    /// </summary>
    public string ResolutionMethod => Item.ResolutionMethod ??
                                      (Item.FileId is not null ? "Exact path" : "Find file…");

    /// <summary>
    /// Finding a file only makes sense for rows that come from a manifest entry.
    /// </summary>
    public bool CanFindFile => Item.Entry is not null;

    public string Algorithm =>
        Item.Entry is not null
            ? FormatAlgorithm(Item.Entry.Algorithm)
            : "—";

    public string ManifestDigest => Item.Entry?.Digest ?? "Not listed";

    public string Status => Item.Status;

    public string StatusExplanation => Item.Explanation;

    /// <summary>
    /// Colours depend only on the Status text prefix, ignoring case. "Matched…" is green,
    /// "Mismatched…" or "Conflicting…" is red, and anything else is neutral; StatusForeground uses
    /// the same tests and should be kept in step.
    /// </summary>
    public IBrush StatusBackground =>
        Status.StartsWith("Matched", StringComparison.OrdinalIgnoreCase)
            ? MatchedBackground
            : Status.StartsWith("Mismatched", StringComparison.OrdinalIgnoreCase) ||
              Status.StartsWith("Conflicting", StringComparison.OrdinalIgnoreCase)
                ? MismatchedBackground
                : NeutralBackground;

    public IBrush StatusForeground =>
        Status.StartsWith("Matched", StringComparison.OrdinalIgnoreCase)
            ? MatchedForeground
            : Status.StartsWith("Mismatched", StringComparison.OrdinalIgnoreCase) ||
              Status.StartsWith("Conflicting", StringComparison.OrdinalIgnoreCase)
                ? MismatchedForeground
                : NeutralForeground;

    public ManifestActionOption SelectedAction
    {
        get => _selectedAction;
        set
        {
            // SetProperty reports true only when the value actually changed, and Outcome is
            // derived from SelectedAction, so it is re-notified just then.
            if (SetProperty(ref _selectedAction, value))
            {
                OnPropertyChanged(nameof(Outcome));
            }
        }
    }

    /// <summary>
    /// The guarded AcceptManifestValue arm must stay before the unguarded one, because switch arms
    /// are tried in order. Actions without their own text fall back to the item's explanation.
    /// </summary>
    public string Outcome => SelectedAction.Value switch
    {
        ChecksumManifestRowAction.DoNothing =>
            "Make no change for this row.",
        ChecksumManifestRowAction.Compare =>
            "Read the file and calculate the checksum used by this checksum file, plus any other values needed for comparison.",
        ChecksumManifestRowAction.AcceptManifestValue when Item.FileId is not null =>
            "Use the matching values as saved checksums. Earlier saved checksums remain in history. The current file will still show a mismatch if its calculated checksum differs.",
        ChecksumManifestRowAction.AcceptManifestValue =>
            "Add this path as an expected but currently missing file and use this value as its saved reference checksum.",
        ChecksumManifestRowAction.UseAsCurrentRead =>
            "Record this imported checksum as a current observation, including its source, and compare it with saved checksums.",
        ChecksumManifestRowAction.MarkUnexpected =>
            "Remove this path from the expected file list. Earlier checksum evidence remains in history.",
        _ => Item.Explanation
    };

    /// <summary>
    /// Do nothing is always offered first, and at most one of the branches below adds further
    /// actions.
    /// </summary>
    public void Configure(
        ChecksumManifestCoverageMode coverage,
        ChecksumManifestEvidenceMode evidenceMode)
    {
        var actions =
            new List<ChecksumManifestRowAction> { ChecksumManifestRowAction.DoNothing };

        // In external-current-read mode the only extra action is recording the imported value, and
        // only for a manifest entry whose resolved file is present and protected.
        if (evidenceMode == ChecksumManifestEvidenceMode.ExternalCurrentRead)
        {
            if (Item.Entry is not null &&
                Item.FileId is not null &&
                Item.IsPresent &&
                Item.IsProtected)
            {
                actions.Add(ChecksumManifestRowAction.UseAsCurrentRead);
            }
        }
        else if (Item.Entry is not null && Item.FileId is not null)
        {
            // A manifest entry matched to an archive file may be compared, and may be saved only
            // when the file is expected, protected and already has an observation for the current
            // algorithm.
            if (Item.CanCompare)
            {
                actions.Add(ChecksumManifestRowAction.Compare);
            }

            if (Item.IsExpected && Item.IsProtected && Item.HasCurrentAlgorithmObservation)
            {
                actions.Add(ChecksumManifestRowAction.AcceptManifestValue);
            }
        }
        else if (coverage == ChecksumManifestCoverageMode.CompleteArchive &&
                 Item.Entry is not null)
        {
            // A manifest entry with no matching file, in complete-archive mode, can be saved as an
            // expected but missing file.
            actions.Add(ChecksumManifestRowAction.AcceptManifestValue);
        }
        else if (coverage == ChecksumManifestCoverageMode.CompleteArchive &&
                 Item.Entry is null &&
                 Item.FileId is not null &&
                 Item.IsExpected &&
                 Item.IsPresent &&
                 !Item.IsManagedManifest)
        {
            // A present, expected archive file that the manifest doesn't list, and that is not the
            // managed manifest itself, can be marked unexpected.
            actions.Add(ChecksumManifestRowAction.MarkUnexpected);
        }

        // Saving for an unresolved path adds a new expected file, so it gets its own label instead
        // of the standard one.
        AvailableActions = actions
            .Select(action => action == ChecksumManifestRowAction.AcceptManifestValue &&
                              Item.FileId is null
                ? new ManifestActionOption(
                    action,
                    "Add expected file and save checksum")
                : ManifestActionOption.From(action))
            .ToArray();
        // AvailableActions has a private setter that raises no notification, so the change is
        // announced here.
        OnPropertyChanged(nameof(AvailableActions));

        // DetermineDefaultAction returns either Do nothing, which is always in the list, or an
        // action it checked with Contains, so the First call below always finds a match.
        _defaultAction = DetermineDefaultAction(coverage, evidenceMode, actions);
        SelectedAction = AvailableActions.First(option => option.Value == _defaultAction);
    }

    /// <summary>
    /// Configure must have run first, since this looks up _defaultAction among AvailableActions.
    /// </summary>
    public void ApplyDefault()
    {
        SelectedAction = AvailableActions.First(option => option.Value == _defaultAction);
    }

    public void ApplyResolution(
        ChecksumManifestReviewItem item,
        ChecksumManifestCoverageMode coverage,
        ChecksumManifestEvidenceMode evidenceMode)
    {
        // A null item throws before any notification is raised, so the row keeps its previous
        // state.
        Item = item ?? throw new ArgumentNullException(nameof(item));
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(RelativePath));
        OnPropertyChanged(nameof(ResolvedPath));
        OnPropertyChanged(nameof(ResolutionMethod));
        OnPropertyChanged(nameof(Algorithm));
        OnPropertyChanged(nameof(ManifestDigest));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusExplanation));
        OnPropertyChanged(nameof(StatusBackground));
        OnPropertyChanged(nameof(StatusForeground));
        // Configure comes last because the allowed actions and the default depend on the new item.
        Configure(coverage, evidenceMode);
    }

    /// <summary>
    /// Preference order is recording as current, then saving for an unresolved manifest entry, then
    /// comparing. For example, complete-archive coverage in the other evidence mode, with an entry
    /// but no FileId, gives [DoNothing, AcceptManifestValue] and returns AcceptManifestValue.
    /// Compare is the default only when no current-algorithm observation exists.
    /// </summary>
    private ChecksumManifestRowAction DetermineDefaultAction(
        ChecksumManifestCoverageMode coverage,
        ChecksumManifestEvidenceMode evidenceMode,
        IReadOnlyCollection<ChecksumManifestRowAction> actions)
    {
        if (evidenceMode == ChecksumManifestEvidenceMode.ExternalCurrentRead &&
            actions.Contains(ChecksumManifestRowAction.UseAsCurrentRead))
        {
            return ChecksumManifestRowAction.UseAsCurrentRead;
        }

        if (Item.Entry is not null &&
            Item.FileId is null &&
            coverage == ChecksumManifestCoverageMode.CompleteArchive &&
            actions.Contains(ChecksumManifestRowAction.AcceptManifestValue))
        {
            return ChecksumManifestRowAction.AcceptManifestValue;
        }

        return !Item.HasCurrentAlgorithmObservation &&
               actions.Contains(ChecksumManifestRowAction.Compare)
            ? ChecksumManifestRowAction.Compare
            : ChecksumManifestRowAction.DoNothing;
    }

    /// <summary>
    /// Algorithms without a display name show their enum name.
    /// </summary>
    private static string FormatAlgorithm(FileDigestAlgorithm algorithm) => algorithm switch
    {
        FileDigestAlgorithm.Blake3 => "BLAKE3",
        FileDigestAlgorithm.Sha256 => "SHA-256",
        FileDigestAlgorithm.Sha512 => "SHA-512",
        FileDigestAlgorithm.Sha1 => "SHA-1",
        FileDigestAlgorithm.Md5 => "MD5",
        _ => algorithm.ToString()
    };
}

/// <summary>
/// ToString returns Label, so controls that display the option object itself show the label text.
/// </summary>
public sealed record ManifestActionOption(ChecksumManifestRowAction Value, string Label)
{
    /// <summary>
    /// Values without a label here fall back to their enum name.
    /// </summary>
    public static ManifestActionOption From(ChecksumManifestRowAction value) => value switch
    {
        ChecksumManifestRowAction.DoNothing =>
            new ManifestActionOption(value, "Do nothing"),
        ChecksumManifestRowAction.AcceptManifestValue =>
            new ManifestActionOption(value, "Save checksum"),
        ChecksumManifestRowAction.Compare =>
            new ManifestActionOption(value, "Compare (read file)"),
        ChecksumManifestRowAction.UseAsCurrentRead =>
            new ManifestActionOption(value, "Record as current observation"),
        ChecksumManifestRowAction.MarkUnexpected =>
            new ManifestActionOption(value, "Mark location unexpected"),
        ChecksumManifestRowAction.Defaults =>
            new ManifestActionOption(value, "Defaults"),
        _ => new ManifestActionOption(value, value.ToString())
    };

    public override string ToString() => Label;
}

public static class ChecksumManifestReviewPolicy
{
    /// <summary>
    /// All manifest entries shows rows that have an entry. Only files in both also needs a resolved
    /// and present file, complete archive shows every row, and any other mode hides the row.
    /// </summary>
    public static bool IsVisible(
        ChecksumManifestReviewItem item,
        ChecksumManifestCoverageMode coverage)
    {
        ArgumentNullException.ThrowIfNull(item);

        return coverage switch
        {
            ChecksumManifestCoverageMode.AllManifestEntries =>
                item.Entry is not null,
            ChecksumManifestCoverageMode.OnlyFilesInBoth =>
                item.Entry is not null &&
                item.FileId is not null &&
                item.IsPresent,
            ChecksumManifestCoverageMode.CompleteArchive =>
                true,
            _ => false
        };
    }
}
