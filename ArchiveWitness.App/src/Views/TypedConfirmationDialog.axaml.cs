/*
 * Builds a dialog from a title, a formatted message, the text that must be typed and two button
 * captions. Each text change re-evaluates the primary button, and the text box receives focus when
 * the window opens. The content-taking constructor reuses the string constructor for the summary
 * and then adds a details panel.
 */
using System.Globalization;
using Avalonia.Controls;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

/// <summary>
/// A confirmation that is answered true only after the user has typed the required text exactly
/// and pressed the primary button; the secondary button or closing the window answers false.
/// </summary>
public sealed partial class TypedConfirmationDialog : Window
{
    public TypedConfirmationDialog()
    {
        InitializeComponent();
    }

    public TypedConfirmationDialog(string title, string message, string requiredText, string primaryButtonText, string secondaryButtonText)
        : this()
    {
        Title = title;
        DialogTitle.Text = title;
        FormattedDialogMessage.Append(DialogMessagePanel, message);
        RequiredTextPrompt.Text = string.Format(CultureInfo.CurrentCulture, Shared_Dialogs.TypedConfirmationDialog_TypeToContinue_Text, requiredText);
        // Ordinal and untrimmed, so a trailing space or a change of case keeps the primary button
        // disabled, unlike the removal dialog, which trims.
        ConfirmationTextBox.TextChanged += (_, _) =>
            PrimaryButton.IsEnabled = string.Equals(ConfirmationTextBox.Text, requiredText, StringComparison.Ordinal);
        PrimaryButton.Content = primaryButtonText;
        PrimaryButton.Click += (_, _) => Close(true);
        SecondaryButton.Content = secondaryButtonText;
        SecondaryButton.Click += (_, _) => Close(false);
        Opened += (_, _) => ConfirmationTextBox.Focus();
    }

    /// <summary>
    /// Details are appended only when HasDetails is true, which is what the null-forgiving access
    /// to Details relies on.
    /// </summary>
    public TypedConfirmationDialog(string title, UserDialogContent content, string requiredText, string primaryButtonText, string secondaryButtonText)
        : this(title, content.Summary, requiredText, primaryButtonText, secondaryButtonText)
    {
        if (!content.HasDetails)
            return;
        DetailsPanel.IsVisible = true;
        FormattedDialogMessage.Append(DetailsMessagePanel, content.Details!);
    }
}
