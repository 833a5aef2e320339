/*
 * A window that shows a title, a formatted message and one or two buttons, closing with a result
 * the caller reads. It closes with a bool for plain dialogs, or with a
 * ConfirmationPreferenceResult when a preference checkbox is shown. Constructors taking
 * UserDialogContent chain to the string versions with its summary, then add an expandable details
 * section. Every constructor reaches InitializeComponent through this() before touching controls.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

public sealed partial class MessageDialog : Window
{
    public MessageDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The primary button closes with true and the secondary with false. Null, empty or whitespace
    /// secondary text hides the secondary button, leaving the primary as the only button.
    /// </summary>
    public MessageDialog(string title, string message, string primaryButtonText, string secondaryButtonText) : this()
    {
        Title = title;
        DialogTitle.Text = title;
        FormattedDialogMessage.Append(DialogMessagePanel, message);
        PrimaryButton.Content = primaryButtonText;
        PrimaryButton.Click += (_, _) => Close(true);

        if (string.IsNullOrWhiteSpace(secondaryButtonText))
        {
            SecondaryButton.IsVisible = false;
            return;
        }

        SecondaryButton.Content = secondaryButtonText;
        SecondaryButton.Click += (_, _) => Close(false);
    }

    public MessageDialog(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string secondaryButtonText,
        bool destructive = false) : this(title, content.Summary, primaryButtonText, secondaryButtonText)
    {
        AddDetails(content);
        if (!destructive)
        {
            return;
        }

        // Runs after the chained constructor has set up the primary button, swapping one of its
        // style classes for "danger".
        PrimaryButton.Classes.Remove(Shared_Dialogs.MessageDialog_Primary_Text);
        PrimaryButton.Classes.Add("danger");
    }

    public MessageDialog(
        string title,
        string message,
        string primaryButtonText,
        string secondaryButtonText,
        string preferenceText) : this()
    {
        Title = title;
        DialogTitle.Text = title;
        FormattedDialogMessage.Append(DialogMessagePanel, message);
        PreferenceCheckBox.Content = preferenceText;
        PreferenceCheckBox.IsVisible = true;
        PrimaryButton.Content = primaryButtonText;
        // The checkbox is read at click time, and its nullable IsChecked counts only when
        // explicitly true. Declining always reports false for the preference, whatever the
        // checkbox shows.
        PrimaryButton.Click += (_, _) => Close(new ConfirmationPreferenceResult(true, PreferenceCheckBox.IsChecked == true));
        SecondaryButton.Content = secondaryButtonText;
        SecondaryButton.Click += (_, _) => Close(new ConfirmationPreferenceResult(false, false));
    }

    public MessageDialog(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string secondaryButtonText,
        string preferenceText) : this(title, content.Summary, primaryButtonText, secondaryButtonText, preferenceText)
    {
        AddDetails(content);
    }

    private void AddDetails(UserDialogContent content)
    {
        // The details expander stays hidden unless the content reports details.
        if (!content.HasDetails)
        {
            return;
        }

        DetailsExpander.IsVisible = true;
        FormattedDialogMessage.Append(DetailsMessagePanel, content.Details);
    }
}
