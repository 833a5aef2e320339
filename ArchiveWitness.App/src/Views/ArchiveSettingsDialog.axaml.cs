/*
 * Shows an archive's name, root path and a root suggestion, and hosts a policy settings control
 * whose digest and file-scope changes are held as pending. Each action button closes the dialog
 * with an ArchiveSettingsAction for the caller to carry out. The close button first hands pending
 * changes to the context's apply callback and stays open if that callback returns false.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Globalization;

namespace ArchiveWitness.App.Views;

public sealed partial class ArchiveSettingsDialog : Window
{
    // Keep the designer/default constructor available.
    public ArchiveSettingsDialog() : this(new ArchiveSettingsContext(
        ArchiveWitness.App.Text.App_Settings.ArchiveSettingsDialog_Archive_Text,
        ArchiveWitness.App.Text.App_Settings.ArchiveSettingsDialog_Root_Text,
        null,
        CanRemove: true,
        PolicySettings: ArchivePolicySettingsState.CreateFromDefaults(
            ArchiveWitness.Core.Services.DigestAlgorithmPolicy.Default,
            ArchiveWitness.Core.Services.FileScopePolicy.Default,
            readGently: false,
            startupRefreshEnabled: true,
            useGlobalDefaults: true)))
    {
    }

    public ArchiveSettingsDialog(ArchiveSettingsContext context)
    {
        // The named controls are only assigned by InitializeComponent, so it must run before any
        // of them is set.
        InitializeComponent();
        ArgumentNullException.ThrowIfNull(context);
        ArchiveIdentityText.Text = context.Name;
        RootPathText.Text = context.RootPath;
        // A null, empty or whitespace suggestion shows the generic review text; otherwise the
        // suggested path is formatted into the detection message using the current culture.
        RootSuggestionText.Text = string.IsNullOrWhiteSpace(context.SuggestedRootPath)
            ? ArchiveWitness.App.Text.App_Settings.ArchiveSettingsDialog_YouCanReviewOr_Text
            : string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.ArchiveSettingsDialog_ArchiveWitnessDetectedA_Text, context.SuggestedRootPath);
        RemoveButton.IsEnabled = context.CanRemove;
        PolicySettingsControl.LoadState(context.PolicySettings);
        // Non-deferred changes go through this save callback; the two flags below make digest and
        // file-scope changes pending instead.
        PolicySettingsControl.SaveChangeAsync = context.SavePolicySettingsAsync;
        PolicySettingsControl.DeferDigestChanges = true;
        PolicySettingsControl.DeferFileScopeChanges = true;
        // Dropdown and toggle changes only update local state here.
        // The Done button applies them once, so the user can make
        // several setting choices and review the result before applying.
        RenameButton.Click += (_, _) => Close(ArchiveSettingsAction.Rename);
        ReconnectButton.Click += (_, _) => Close(ArchiveSettingsAction.ReconnectRoot);
        ImportButton.Click += (_, _) => Close(ArchiveSettingsAction.ImportManifest);
        ExportButton.Click += (_, _) => Close(ArchiveSettingsAction.ExportManifests);
        CloneButton.Click += (_, _) => Close(ArchiveSettingsAction.CloneArchive);
        RemoveButton.Click += (_, _) => Close(ArchiveSettingsAction.RemoveArchive);
        CloseButton.Click += async (_, _) =>
        {
            // With nothing pending, or no apply callback, the dialog simply closes with no result.
            if ((PolicySettingsControl.HasPendingDigestChange || PolicySettingsControl.HasPendingFileScopeChange)
                && context.ApplyDeferredPolicySettingsAsync is not null)
            {
                // Disabled during the await so repeated clicks cannot start a second apply.
                CloseButton.IsEnabled = false;
                var applied = await context.ApplyDeferredPolicySettingsAsync(
                    new DeferredArchivePolicySettingsChange(
                        PolicySettingsControl.State,
                        PolicySettingsControl.HasPendingDigestChange,
                        PolicySettingsControl.HasPendingFileScopeChange));
                CloseButton.IsEnabled = true;
                // A false result keeps the dialog open with the pending choices intact.
                if (!applied)
                    return;
            }
            Close();
        };
    }
}
