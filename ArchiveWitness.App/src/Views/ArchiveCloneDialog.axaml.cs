/*
 * Shows a modal window that gathers the settings for cloning an archive. It closes with an
 * ArchiveCloneInput, or with null on cancel. The constructor fills the source label and a
 * suggested name, starts from the source scope's ForCopy() result, and wires the buttons. The
 * scope button only replaces the held scope when the policy dialog returns non-null.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

public sealed partial class ArchiveCloneDialog : Window
{
    /// <summary>
    /// Uses fixed label texts, the default scope and a folder picker that always yields null, so
    /// Browse never changes the destination.
    /// </summary>
    public ArchiveCloneDialog()
        : this(Main_Archives.ArchiveCloneDialog_Archive_Text, Main_Archives.ArchiveCloneDialog_Source_Text, FileScopePolicy.Default, () => Task.FromResult<string?>(null))
    {
    }

    private FileScopePolicy _scope = FileScopePolicy.Default;

    public ArchiveCloneDialog(string sourceName, string sourceRoot, FileScopePolicy sourceScope, Func<Task<string?>> pickFolder)
    {
        InitializeComponent();
        SourceText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Main_Archives.ArchiveCloneDialog_Source_Text_Variant2, sourceName, sourceRoot);
        NameBox.Text = sourceName + Main_Archives.ArchiveCloneDialog_Clone_Text;
        _scope = sourceScope.ForCopy();
        // Sets the summary before first display, since otherwise it only refreshes after the scope
        // dialog.
        UpdateScopeText();
        BrowseButton.Click += async (_, _) => { var path = await pickFolder(); if (path is not null) DestinationBox.Text = path; };
        ScopeButton.Click += async (_, _) => { var r = await new FileScopePolicyDialog(Main_Archives.ArchiveCloneDialog_CloneCopyScope_Text, _scope, true).ShowDialog<FileScopePolicy?>(this); if (r is not null) { _scope = r; UpdateScopeText(); } };
        CancelButton.Click += (_, _) => Close(null);
        // Both fields must be non-blank, or the dialog stays open showing a message. PeerToggle
        // counts only when IsChecked is exactly true, so an indeterminate null means off.
        CloneButton.Click += (_, _) => { if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(DestinationBox.Text)) { ValidationText.Text = Main_Archives.ArchiveCloneDialog_ChooseANameAnd_Text; return; } Close(new ArchiveCloneInput(NameBox.Text.Trim(), DestinationBox.Text.Trim(), _scope, PeerToggle.IsChecked == true)); };
    }

    /// <summary>
    /// Shows the skip text when the default treatment is Excluded and the copy text otherwise, plus
    /// the rule count; Excluded with 3 rules gives the skip text and 3.
    /// </summary>
    private void UpdateScopeText() => ScopeText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, Main_Archives.UpdateScopeText_DefaultOrderedRules_Text, _scope.DefaultTreatment == FileScopeTreatment.Excluded ? Main_Archives.UpdateScopeText_Skip_Text : Main_Archives.UpdateScopeText_Copy_Text, _scope.Rules.Count);
}
