using ArchiveWitness.App.Text;
using ArchiveWitness.App.Themes;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Diagnostics.CodeAnalysis;

namespace ArchiveWitness.App.Views;

/// <summary>
/// Tabular editor for an official file-scope policy.  The dialog considers its
/// work complete only when it can return a validated, normalised policy.
/// </summary>
public sealed partial class FileScopePolicyDialog : Window
{
    private readonly List<RuleEditor> _editors = [];
    private readonly TreatmentOption[] _treatments =
    [
        new(FileScopeTreatment.Protected, App_Settings.treatments_Protected_Text),
        new(FileScopeTreatment.InventoryOnly, App_Settings.treatments_InventoryOnly_Text),
        new(FileScopeTreatment.Excluded, App_Settings.treatments_Excluded_Text)
    ];

    /// <summary>Create and wire the dialog.</summary>
    public FileScopePolicyDialog()
        : this(App_Settings.FileScopePolicyDialog_FileScope_Text, FileScopePolicy.Default) { }

    /// <summary>Create the dialog for either an official scope or a restore-copy scope.</summary>
    public FileScopePolicyDialog(string title, FileScopePolicy policy, bool copyMode = false)
    {
        InitializeComponent();
        if (copyMode)
        {
            // Copy mode offers only two choices, so every later lookup against _treatments (the
            // fallback box and each rule's box) sees only Protected and Excluded; First would
            // throw if an InventoryOnly value reached it.
            _treatments =
            [
                new TreatmentOption(FileScopeTreatment.Protected, App_Settings.FileScopePolicyDialog_Copy_Text),
                new TreatmentOption(FileScopeTreatment.Excluded, App_Settings.FileScopePolicyDialog_Skip_Text)
            ];
            // Converting the policy here, before Normalize and the First lookups below, keeps
            // every treatment it holds within the two copy-mode options.
            policy = policy.ForCopy();
            ScopeExplanation.Text = App_Settings.FileScopePolicyDialog_DetermineWhichFilesAre_Text;
            FallbackExplanation.Text = App_Settings.FileScopePolicyDialog_CopyIncludesEveryFile_Text;
            CatalogScopeNotes.IsVisible = false;
            SaveButton.Content = App_Settings.FileScopePolicyDialog_UseCopyScope_Content;
        }

        // Validation runs after the copy-mode branch, so in that mode the controls are already
        // restyled when a blank title throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        var normalized = (policy ?? throw new ArgumentNullException(nameof(policy))).Normalize();
        Title = title;
        DialogTitle.Text = title;
        DefaultTreatmentBox.ItemsSource = _treatments;
        // First throws when the normalised default has no matching option, which keeps the combo
        // box from ever starting with no selection.
        DefaultTreatmentBox.SelectedItem = _treatments.First(option => option.Value == normalized.DefaultTreatment);

        foreach (var rule in normalized.Rules) AddRule(rule);
        // New rows start as a catch-all "*" marked Protected; the user is expected to edit the
        // pattern, which is focused and selected for that.
        AddRuleButton.Click += (_, _) => AddRule(new FileScopeRule("*", FileScopeTreatment.Protected));
        CancelButton.Click += (_, _) => Close();
        SaveButton.Click += (_, _) => Submit();
        UpdateRows();
    }

    private void AddRule(FileScopeRule rule)
    {
        var pattern = new TextBox { Text = rule.Pattern, Watermark = App_Settings.AddRule_Flac_PlaceholderText };
        var treatment = new ComboBox
        {
            ItemsSource = _treatments,
            MinWidth = 215,
            SelectedItem = _treatments.First(option => option.Value == rule.Treatment)
        };
        var up = new Button { Content = new AppIcon { Kind = AppIconKind.MoveUp }, Classes = { "toolbar" }, MinWidth = 38 };
        var down = new Button { Content = new AppIcon { Kind = AppIconKind.MoveDown }, Classes = { "toolbar" }, MinWidth = 38 };
        var remove = new Button { Content = App_Settings.AddRule_Remove_Content, Classes = { "toolbar" }, MinWidth = 74 };
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,215,Auto,Auto,Auto"),
            ColumnSpacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(pattern);
        Grid.SetColumn(treatment, 1);
        row.Children.Add(treatment);
        Grid.SetColumn(up, 2);
        row.Children.Add(up);
        Grid.SetColumn(down, 3);
        row.Children.Add(down);
        Grid.SetColumn(remove, 4);
        row.Children.Add(remove);
        var editor = new RuleEditor(row, pattern, treatment, up, down);
        _editors.Add(editor);

        up.Click += (_, _) => Move(editor, -1);
        down.Click += (_, _) => Move(editor, +1);
        // The row is only dropped from the list; UpdateRows rebuilds the panel from _editors, so
        // the grid leaves the screen there.
        remove.Click += (_, _) => { _editors.Remove(editor); UpdateRows(); };
        // Any edit clears a stale validation message, so an error shown by Submit stays visible
        // only until the user changes a rule.
        pattern.TextChanged += (_, _) => ValidationText.Text = string.Empty;
        treatment.SelectionChanged += (_, _) => ValidationText.Text = string.Empty;
        UpdateRows();
        pattern.Focus();
        pattern.SelectAll();
    }

    private void Move(RuleEditor editor, int offset)
    {
        var current = _editors.IndexOf(editor);
        // Clamping turns a move past either end into a no-op. For example, Down on the last of 3
        // rows gives current 2, target min(3, 2) = 2, and the method returns.
        var target = Math.Clamp(current + offset, 0, _editors.Count - 1);
        if (current == target) return;
        _editors.RemoveAt(current);
        _editors.Insert(target, editor);
        UpdateRows();
    }

    /// <summary>
    /// The panel is cleared and refilled in list order, so _editors alone decides the on-screen
    /// order and the order in which rules are checked.
    /// </summary>
    private void UpdateRows()
    {
        RulesPanel.Children.Clear();
        for (int i = 0; i < _editors.Count; i++)
        {
            var editor = _editors[i];
            // The first row cannot move up and the last cannot move down; a single row has both
            // disabled.
            editor.Up.IsEnabled = i > 0;
            editor.Down.IsEnabled = i < _editors.Count - 1;
            RulesPanel.Children.Add(editor.Row);
        }
        EmptyRulesText.IsVisible = _editors.Count == 0;
    }

    private void Submit()
    {
        try
        {
            // A missing selection falls back to the first option, Protected in both modes.
            var defaultTreatment = DefaultTreatmentBox.SelectedItem as TreatmentOption ?? _treatments[0];
            var rules = _editors.Select(editor => new FileScopeRule(
                editor.Pattern.Text ?? string.Empty,
                (editor.Treatment.SelectedItem as TreatmentOption ?? _treatments[0]).Value)).ToArray();
            // Normalize reports an invalid pattern or rule set as an ArgumentException; the dialog
            // then stays open and shows the message instead of returning a policy.
            Close(new FileScopePolicy(defaultTreatment.Value, rules).Normalize());
        }
        catch (ArgumentException ex)
        {
            ValidationText.Text = ex.Message;
        }
    }

    /// <summary>A file-scope treatment offered in a selection box.</summary>
    /// <param name="Value">The file-scope treatment this option selects.</param>
    /// <param name="Label">The text shown for the treatment.</param>
    private sealed record TreatmentOption(FileScopeTreatment Value, string Label)
    {
        /// <summary>Return the text shown to the user.</summary>
        public override string ToString() => Label;
    }

    /// <summary>One mutable rule row: pattern, treatment, ordering controls, and its container.</summary>
    /// <param name="Row">The row shown for this file-scope rule.</param>
    /// <param name="Pattern">The pattern text box for a file-scope rule.</param>
    /// <param name="Treatment">The selection box for the rule's file-scope treatment.</param>
    /// <param name="Up">The control that raises a file-scope rule in its ordered list.</param>
    /// <param name="Down">The control that lowers a file-scope rule in its ordered list.</param>
    private sealed record RuleEditor(Grid Row, TextBox Pattern, ComboBox Treatment, Button Up, Button Down);
}
