/*
 * Window that asks the user to name a newly added archive folder and choose its policies, then
 * closes with an ArchiveRegistrationInput, or with null on cancel. The constructor checks the root
 * path and policies, fills the prompt and name box, and loads the policy settings control from the
 * passed defaults. Submit reads the name and the control's state and closes only when the trimmed
 * name is non-empty. The registration policy is passed through unchanged.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ArchiveWitness.App.Views;

public sealed partial class ArchiveRegistrationDialog : Window
{
    /// <summary>
    /// Kept from the constructor and returned as-is in the result; nothing in the dialog edits it.
    /// </summary>
    private readonly ArchiveRegistrationPolicy _registrationPolicy;

    /// <summary>
    /// Passes resource text as the root path and suggested name, plus default policies, so the
    /// window can be built without caller data.
    /// </summary>
    public ArchiveRegistrationDialog()
        : this(
            Main_Archives.ArchiveRegistrationDialog_ArchiveRoot_Text,
            Main_Archives.ArchiveRegistrationDialog_Archive_Text,
            DigestAlgorithmPolicy.Default,
            ArchiveRegistrationPolicy.AskEveryTime,
            FileScopePolicy.Default,
            defaultReadGently: false,
            defaultStartupRefreshEnabled: true,
            usageTipsHost: null,
            defaultOpenWriteEnabled: false)
    {
    }

    public ArchiveRegistrationDialog(
        string rootPath,
        string suggestedName,
        DigestAlgorithmPolicy defaultDigestPolicy,
        ArchiveRegistrationPolicy defaultRegistrationPolicy,
        FileScopePolicy defaultFileScopePolicy,
        bool defaultReadGently = false,
        bool defaultStartupRefreshEnabled = true,
        IUsageTipsHost? usageTipsHost = null,
        bool defaultOpenWriteEnabled = false)
    {
        // Runs before the argument checks because the named controls used below exist only after
        // it; a blank rootPath or null policy still throws after the controls are built.
        InitializeComponent();
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        ArgumentNullException.ThrowIfNull(defaultDigestPolicy);
        ArgumentNullException.ThrowIfNull(defaultFileScopePolicy);
        _registrationPolicy = defaultRegistrationPolicy;
        RootPathText.Text = string.Format(
            null,
            Main_Archives.ArchiveRegistrationDialog_AddThisFolderAs_Text,
            rootPath);
        NameTextBox.Text = suggestedName;
        PolicySettingsControl.LoadState(
            ArchivePolicySettingsState.CreateFromDefaults(
                defaultDigestPolicy,
                defaultFileScopePolicy,
                defaultReadGently,
                defaultStartupRefreshEnabled,
                true,
                defaultOpenWriteEnabled),
            true,
            true);

        // Closing with null gives the caller no result, which tells cancel apart from save.
        CancelButton.Click += (_, _) => Close(null);
        SaveButton.Click += (_, _) => Submit();
        // Focus and select-all wait until the box is in the visual tree, so the suggested name can
        // be typed over at once.
        NameTextBox.AttachedToVisualTree += (_, _) =>
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
        Opened += (_, _) => UsageTipTours.ShowInitialWorkflowStage(
            this,
            usageTipsHost,
            [
                new UsageTipStep(NameTextBox, App_Onboarding.ArchiveRegistrationDialog_GiveThisNewArchive_Text),
                new UsageTipStep(PolicySettingsControl.ChecksumAlgorithmsTarget, App_Onboarding.ArchiveRegistrationDialog_SelectWhichHashTypes_Text),
                new UsageTipStep(SaveButton, App_Onboarding.ArchiveRegistrationDialog_ContinueHere_Text)
            ]);
    }

    private void Submit()
    {
        // Null text becomes empty, and a name of only spaces trims to length 0, so both keep the
        // window open with a message.
        var name = NameTextBox.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            ValidationText.Text = Main_Archives.Submit_EnterAnArchiveName_Text;
            NameTextBox.Focus();
            return;
        }

        var selectedPolicy = PolicySettingsControl.State;
        // For startup refresh and open-write, following the global setting is sent as null instead
        // of a value; with UseGlobalStartupRefresh true the result is null whatever
        // StartupRefreshEnabled holds.
        Close(new ArchiveRegistrationInput(
            name,
            selectedPolicy.DigestPolicy,
            _registrationPolicy,
            selectedPolicy.FileScopePolicy,
            selectedPolicy.ReadGently,
            selectedPolicy.UseGlobalDigestPolicy,
            selectedPolicy.UseGlobalFileScopePolicy,
            selectedPolicy.UseGlobalReadPolicy,
            selectedPolicy.UseGlobalStartupRefresh ? null : selectedPolicy.StartupRefreshEnabled,
            selectedPolicy.UseGlobalOpenWrite ? null : selectedPolicy.OpenWriteEnabled));
    }
}
