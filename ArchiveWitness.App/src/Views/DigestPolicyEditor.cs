/*
 * Keeps a set of algorithm check boxes and a preference combo box in step with a digest algorithm
 * policy. LoadPolicy writes a normalized policy into the controls, and GetPolicy builds a new
 * normalized policy from them. A change to any check box rebuilds the combo's entries and raises
 * PolicyChanged. The shared _updating flag is raised around programmatic control changes so the
 * handlers ignore them. Unchecking the last checked box re-checks it.
 */
using System.Text.Json;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

internal sealed class DigestPolicyEditor
{
    private readonly ComboBox _preferenceBox;
    private readonly IReadOnlyList<(FileDigestAlgorithm Algorithm, CheckBox Check)> _choices;
    /// <summary>
    /// Parallel to the combo's items: index 0 is null, meaning automatic, and the rest are the
    /// checked algorithms in automatic-rank order.
    /// </summary>
    private FileDigestAlgorithm?[] _preferenceChoices = new FileDigestAlgorithm?[1];
    private bool _updating;

    public event EventHandler? PolicyChanged;

    public DigestPolicyEditor(
        DigestAlgorithmPolicy policy,
        ComboBox preferenceBox,
        params (FileDigestAlgorithm Algorithm, CheckBox Check)[] choices)
    {
        ArgumentNullException.ThrowIfNull(policy);
        _preferenceBox = preferenceBox ?? throw new ArgumentNullException(nameof(preferenceBox));
        _choices = choices ?? throw new ArgumentNullException(nameof(choices));

        foreach (var (_, checkBox) in _choices)
        {
            checkBox.IsCheckedChanged += (_, _) => ConfiguredAlgorithmsChanged(checkBox);
        }

        LoadPolicy(policy);
        _preferenceBox.SelectionChanged += (_, _) =>
        {
            if (!_updating) PolicyChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public void LoadPolicy(DigestAlgorithmPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var normalized = policy.Normalize();
        var selected = normalized.AllAlgorithms.ToHashSet();
        // Without the flag, each IsChecked assignment would run ConfiguredAlgorithmsChanged.
        // Algorithms in the policy that have no check box are simply not shown.
        _updating = true;
        foreach (var (algorithm, checkBox) in _choices)
        {
            checkBox.IsChecked = selected.Contains(algorithm);
        }
        _updating = false;
        // A manual primary is kept as the combo selection; automatic mode selects entry 0.
        RefreshPreferenceChoices(
            normalized.PreferenceMode == DigestPreferenceMode.Manual ? normalized.Primary : null);
    }

    public DigestAlgorithmPolicy GetPolicy()
    {
        var selected = SelectedAlgorithms().ToArray();
        if (selected.Length == 0)
        {
            throw new InvalidOperationException(App_Settings.GetPolicy_SelectAtLeastOne_Text);
        }

        // A negative index, an index past the array, or entry 0 all give null, which means
        // automatic mode.
        var manual = _preferenceBox.SelectedIndex >= 0 && _preferenceBox.SelectedIndex < _preferenceChoices.Length
            ? _preferenceChoices[_preferenceBox.SelectedIndex]
            : null;
        var mode = manual is null ? DigestPreferenceMode.Automatic : DigestPreferenceMode.Manual;
        // For example, if three boxes are checked and entry 0 is selected, the primary comes from
        // ResolveAutomaticPreference and the other two become secondaries.
        var primary = manual ?? DigestAlgorithmPolicy.ResolveAutomaticPreference(selected);
        return new DigestAlgorithmPolicy(
            primary,
            selected.Where(algorithm => algorithm != primary).ToArray(),
            mode).Normalize();
    }

    private void ConfiguredAlgorithmsChanged(CheckBox changed)
    {
        if (_updating)
        {
            return;
        }

        var selected = SelectedAlgorithms().ToArray();
        // This step keeps at least one algorithm configured. Setting the flag stops the re-check
        // from re-entering this handler.
        if (selected.Length == 0)
        {
            _updating = true;
            changed.IsChecked = true;
            _updating = false;
            selected = SelectedAlgorithms().ToArray();
        }

        var manual = _preferenceBox.SelectedIndex >= 0 && _preferenceBox.SelectedIndex < _preferenceChoices.Length
            ? _preferenceChoices[_preferenceBox.SelectedIndex]
            : null;
        // A manual preference survives only while its algorithm is still checked; otherwise the
        // combo falls back to automatic.
        RefreshPreferenceChoices(
            manual is { } value && selected.Contains(value)
                ? value
                : null);
        PolicyChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshPreferenceChoices(FileDigestAlgorithm? manual)
    {
        var canonical = SelectedAlgorithms()
            .OrderBy(DigestAlgorithmPolicy.AutomaticPreferenceRank)
            .ToArray();
        List<FileDigestAlgorithm?> values = [null];
        values.AddRange(canonical.Cast<FileDigestAlgorithm?>());
        _preferenceChoices = values.ToArray();

        _updating = true;
        _preferenceBox.ItemsSource = _preferenceChoices
            .Select(algorithm => algorithm is null
                ? App_Settings.RefreshPreferenceChoices_AutomaticRecommended_Text
                : FormatAlgorithm(algorithm.Value))
            .ToArray();
        // IndexOf returns -1 when manual is not among the choices, which the next check turns into
        // entry 0.
        _preferenceBox.SelectedIndex = manual is null ? 0 : Array.IndexOf(_preferenceChoices, manual);
        if (_preferenceBox.SelectedIndex < 0)
        {
            _preferenceBox.SelectedIndex = 0;
        }
        _updating = false;
    }

    /// <summary>
    /// IsChecked is a nullable bool, so a null (indeterminate) state counts as unchecked.
    /// </summary>
    private IEnumerable<FileDigestAlgorithm> SelectedAlgorithms() =>
        _choices
            .Where(choice => choice.Check.IsChecked == true)
            .Select(choice => choice.Algorithm);

    /// <summary>
    /// Values not listed fall back to the enum member's name.
    /// </summary>
    private static string FormatAlgorithm(FileDigestAlgorithm algorithm) => algorithm switch
    {
        FileDigestAlgorithm.Blake3 => App_Settings.FormatAlgorithm_Blake3_Text,
        FileDigestAlgorithm.Sha256 => "SHA-256",
        FileDigestAlgorithm.Sha512 => "SHA-512",
        FileDigestAlgorithm.Sha1 => "SHA-1",
        FileDigestAlgorithm.Md5 => App_Settings.FormatAlgorithm_Md5_Text,
        _ => algorithm.ToString()
    };
}
