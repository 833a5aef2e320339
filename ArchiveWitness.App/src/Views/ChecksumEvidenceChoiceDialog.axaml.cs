/*
 * Shows a three-way choice (use the available checks, read every file again, or cancel) and closes
 * with the matching ChecksumEvidenceChoice as the window's result. The full constructor chains to
 * the parameterless one so the named controls from the markup exist before it fills in the title,
 * summary, button labels, click handlers and the optional details.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Themes;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace ArchiveWitness.App.Views;

public sealed partial class ChecksumEvidenceChoiceDialog : Window
{
    public ChecksumEvidenceChoiceDialog()
    {
        InitializeComponent();
    }

    public ChecksumEvidenceChoiceDialog(
        string title,
        UserDialogContent content,
        string useChecksButtonText,
        string readAgainButtonText,
        string cancelButtonText)
        : this()
    {
        ArgumentNullException.ThrowIfNull(content);

        Title = title;
        DialogTitle.Text = title;
        FormattedDialogMessage.Append(DialogMessagePanel, content.Summary);

        SetButtonText(UseChecksButton, useChecksButtonText);
        SetButtonText(ReadAgainButton, readAgainButtonText);
        SetButtonText(CancelButton, cancelButtonText);

        UseChecksButton.Click += (_, _) => Close(ChecksumEvidenceChoice.UseAvailableChecks);
        ReadAgainButton.Click += (_, _) => Close(ChecksumEvidenceChoice.ReadEveryFileAgain);
        CancelButton.Click += (_, _) => Close(ChecksumEvidenceChoice.Cancel);

        // The details expander is turned on and filled only when the content reports details.
        if (content.HasDetails)
        {
            DetailsExpander.IsVisible = true;
            FormattedDialogMessage.Append(DetailsMessagePanel, content.Details);
        }
    }

    private static void SetButtonText(Button button, string text)
    {
        // Labels stay on one line and are cut with an ellipsis, so the tooltip carries the full
        // text.
        button.Content = new TextBlock
        {
            Text = text,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        ToolTip.SetTip(button, text);
    }
}
