/*
 * Builds a licensing dialog from a request whose flags choose which panels show and which texts
 * they carry. Deactivation wins over activation when both flags are set. The key button stays
 * disabled until the typed text passes the key format check. Closing returns the chosen action
 * with the normalized key, or null when dismissed.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

public sealed partial class LicenseDialog : Window
{
    private readonly LicenseDialogAction _keyAction;

    public LicenseDialog()
    {
        InitializeComponent();
    }

    public LicenseDialog(LicenseDialogRequest request)
        : this()
    {
        ArgumentNullException.ThrowIfNull(request);

        SummaryText.Text = request.Summary;
        DetailText.Text = request.Detail;
        TrialPanel.IsVisible = request.ShowTrial;
        TrialButton.IsEnabled = request.TrialAvailable;
        TrialButton.Content = request.TrialAvailable
            ? App_Licensing.LicenseDialog_Start7DayTrial_Text
            : App_Licensing.LicenseDialog_7DayTrialAlready_Text;
        TrialDetailText.Text = request.TrialAvailable
            ? App_Licensing.LicenseDialog_UseEveryFeatureFor_Text
            : App_Licensing.LicenseDialog_TheOneTimeTrial_Text;

        KeyPanel.IsVisible = request.ShowActivation || request.ShowDeactivation;
        // The action is fixed here so the click handler reports the same choice that picked the
        // labels.
        _keyAction = request.ShowDeactivation
            ? LicenseDialogAction.Deactivate
            : LicenseDialogAction.Activate;
        KeyTitleText.Text = request.ShowDeactivation
            ? App_Licensing.LicenseDialog_DeactivateThisDevice_Text
            : App_Licensing.LicenseDialog_EnterAnActivationKey_Text;
        KeyDetailText.Text = request.ShowDeactivation
            ? App_Licensing.LicenseDialog_PasteThisLicenseS_Text
            : App_Licensing.LicenseDialog_PasteTheKeyFrom_Text;
        KeyButton.Content = request.ShowDeactivation
            ? App_Licensing.LicenseDialog_DeactivateThisDevice_Text
            : App_Licensing.LicenseDialog_SubmitActivationKey_Text;
        // Starts disabled because only the TextChanged handler enables it, once valid text
        // arrives.
        KeyButton.IsEnabled = false;

        LicenseKeyTextBox.TextChanged += (_, _) =>
            KeyButton.IsEnabled = IsReasonableLicenseKey(LicenseKeyTextBox.Text);
        // Focus waits until the box is in the visual tree, and happens only when the key panel
        // shows.
        LicenseKeyTextBox.AttachedToVisualTree += (_, _) =>
        {
            if (KeyPanel.IsVisible)
            {
                LicenseKeyTextBox.Focus();
            }
        };

        TrialButton.Click += (_, _) => Close(new LicenseDialogResult(
            LicenseDialogAction.StartTrial,
            null));
        // The check accepts either case, so trimming and upper-casing give one form of the key.
        KeyButton.Click += (_, _) => Close(new LicenseDialogResult(
            _keyAction,
            LicenseKeyTextBox.Text.Trim().ToUpperInvariant()));
        CloseButton.Click += (_, _) => Close(null);
    }

    internal static bool IsReasonableLicenseKey(string? value)
    {
        // Null input yields no parts and fails the length check.
        var parts = value?.Trim().Split('-') ?? [];
        if (parts.Length != 5 ||
            !string.Equals(parts[0], "AW1", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For example, AW1-0123abcd-4567EF01-89ABCDEF-00112233 passes, while a seven-character
        // group fails.
        return parts.Skip(1).All(part =>
            part.Length == 8 && part.All(Uri.IsHexDigit));
    }
}
