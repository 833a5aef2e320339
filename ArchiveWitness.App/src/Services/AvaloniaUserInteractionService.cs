/*
 * Shows the app's Avalonia dialogs, pickers, clipboard access, help and settings launches, and
 * modeless windows, all on behalf of the core workflows through IUserInteractionService. Nearly
 * every modal prompt follows the same steps: activate the owner on the UI thread, sometimes yield
 * once, build a dialog (often capped to the owner's size by ConstrainToOwner), and await
 * ShowDialog. When a dialog closes without a result, that null is mapped to a neutral value such
 * as false, Cancel or Deferred. Three pieces of state are shared: the owner window, an optional
 * file finder, and a usage-tips host that is attached after construction. The job-history window
 * is kept as a single instance.
 */
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.App.Views;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Diagnostics;

// XAML-backed text facade formatting is a localization boundary, not a numeric migration candidate.
#pragma warning disable CA1863
namespace ArchiveWitness.App.Services;

/// <summary>
/// Only the owner is required. When the file finder is absent, FindCatalogFileAsync shows a message
/// instead of opening its dialog. The application data directory is only passed on to the settings
/// dialog.
/// </summary>
public sealed class AvaloniaUserInteractionService(
    Window owner,
    FileFinderService? fileFinder = null,
    string? applicationDataDirectory = null)
    : IUserInteractionService
{
    /// <summary>
    /// Every dialog, picker and clipboard lookup runs against this window, so a null owner is
    /// rejected at construction rather than on first use.
    /// </summary>
    private readonly Window _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    private readonly FileFinderService? _fileFinder = fileFinder;
    /// <summary>
    /// The path is resolved to a full path once, here, so the settings dialog never receives a
    /// relative path. A null, empty or whitespace value becomes null instead of throwing from
    /// Path.GetFullPath.
    /// </summary>
    private readonly string? _applicationDataDirectory = string.IsNullOrWhiteSpace(applicationDataDirectory)
        ? null
        : Path.GetFullPath(applicationDataDirectory);
    /// <summary>
    /// Stays null until AttachUsageTips runs. Every tour and dialog that takes a tips host receives
    /// whatever this holds at the moment it opens, including null.
    /// </summary>
    private IUsageTipsHost? _usageTipsHost;
    /// <summary>
    /// Holds the one open job-history window, so repeated requests bring it forward instead of
    /// stacking duplicates. The window's Closed handler resets this to null.
    /// </summary>
    private JobHistoryWindow? _jobHistoryWindow;

    public void AttachUsageTips(IUsageTipsHost usageTipsHost)
    {
        // Replaces any previously attached host. Only dialogs opened after this call see the new
        // host.
        _usageTipsHost = usageTipsHost ?? throw new ArgumentNullException(nameof(usageTipsHost));
    }

    public async Task ShowJobHistoryAsync(IPersistentJobStore jobStore)
    {
        ArgumentNullException.ThrowIfNull(jobStore);
        // The owner is activated before the existing window is checked, so the owner comes forward
        // even when the history window is only being re-activated.
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        if (_jobHistoryWindow is not null)
        {
            _jobHistoryWindow.Activate();
            return;
        }

        // Each history row opens its details through ShowJobDetailsAsync with
        // preventAccidentalClicks left at false.
        _jobHistoryWindow = ConstrainToOwner(new JobHistoryWindow(
            jobStore,
            job => ShowJobDetailsAsync(job)));
        // Clearing the field on close lets the next call build a fresh window instead of
        // activating a closed one.
        _jobHistoryWindow.Closed += (_, _) => _jobHistoryWindow = null;
        // Shown modelessly with the owner as its parent, so this method returns as soon as the
        // window appears rather than when it closes.
        _jobHistoryWindow.Show(_owner);
    }

    public async Task ShowJobDetailsAsync(JobRowViewModel job, bool preventAccidentalClicks = false)
    {
        // Job details are a view inside MainWindow. With any other owner type, the call completes
        // without showing anything.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (_owner is MainWindow mainWindow)
            {
                mainWindow.ShowJobDetails(job, preventAccidentalClicks);
            }
        });
    }

    /// <summary>
    /// The package family name of this installed copy; throws InvalidOperationException when the
    /// process has no package identity (unpackaged, or not on Windows).
    /// </summary>
    private static string CurrentPackageFamilyName()
    {
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException();
        // A length of zero with a null buffer asks only for the required size, so a successful
        // first call must report insufficient buffer rather than zero.
        int length = 0;
        // The first call reports the length; 15700 (APPMODEL_ERROR_NO_PACKAGE) means no identity.
        int error = GetCurrentPackageFamilyName(ref length, null);
        if (error != 122 /* ERROR_INSUFFICIENT_BUFFER */)
            throw new InvalidOperationException();
        // The capacity comes from the length the first call reported. The second call must return
        // zero, or no name is returned.
        var name = new System.Text.StringBuilder(length);
        if (GetCurrentPackageFamilyName(ref length, name) != 0)
            throw new InvalidOperationException();
        return name.ToString();
    }

    /// <summary>
    /// Declared with a Unicode charset so the StringBuilder receives the wide-character name.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref int packageFamilyNameLength, System.Text.StringBuilder? packageFamilyName);

    public Task<bool> OpenChecksumFileAssociationSettingsAsync()
    {
        try
        {
            // CurrentPackageFamilyName throws InvalidOperationException when the process runs
            // unpackaged. The catch turns that into false.
            string familyName = CurrentPackageFamilyName();
            // The family name is URI-escaped and formatted into the localized resource, and the
            // result is opened through the shell. The method reports true once Process.Start
            // returns without throwing.
            Process.Start(
                new ProcessStartInfo(
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Text.Shared_Dialogs.OpenChecksumFileAssociationSettingsAsync_MsSettingsDefaultappsRegisteredappuser_Text,
                        Uri.EscapeDataString(familyName))) { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A Win32Exception from Process.Start is handled the same way as having no package
            // identity: the caller only learns false.
            return Task.FromResult(false);
        }
    }

    public Task<string?> PickArchiveFolderAsync()
        => PickFolderAsync(Text.Shared_Dialogs.PickArchiveFolderAsync_ChooseAnArchiveRoot_Text);

    public async Task<string?> PickFileAsync(
        string title,
        IReadOnlyList<string> patterns)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(patterns);
        // When the platform cannot open files, the user sees an explanation and the caller gets
        // null, the same value as a cancelled pick.
        if (!_owner.StorageProvider.CanOpen)
        {
            await ShowMessageAsync(
                Text.Shared_Dialogs.PickFileAsync_FilePickerUnavailable_Text,
                Text.Shared_Dialogs.PickFileAsync_ThisPlatformDoesNot_Text);
            return null;
        }

        IStorageFile? file = (await _owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Text.Shared_Dialogs.PickFileAsync_ChecksumFiles_Text)
                {
                    // The caller's patterns form the first, named filter, and the catch-all filter
                    // follows it. Only the file-type list is built here; which filter starts
                    // selected is decided by the platform picker.
                    Patterns = patterns
                },
                FilePickerFileTypes.All
            ]
        })).FirstOrDefault();
        // The result is null when the picker returns no file, and also when the chosen item has no
        // local file system path.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// With no start folder, the picker opens wherever the platform chooses.
    /// </summary>
    public Task<string?> PickFolderAsync(string title) => PickFolderAsync(title, null);

    public async Task<string?> PickFolderAsync(string title, string? startFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        if (!_owner.StorageProvider.CanPickFolder)
        {
            await ShowMessageAsync(
                Text.Shared_Dialogs.PickFolderAsync_FolderPickerUnavailable_Text,
                Text.Shared_Dialogs.PickFolderAsync_ThisPlatformDoesNot_Text);
            return null;
        }

        // The existence check runs on the thread pool, keeping a possibly slow file system probe
        // off the UI thread. A null or empty start folder skips the check entirely.
        bool folderExists = !string.IsNullOrEmpty(startFolder)
            && await Task.Run(() => Directory.Exists(startFolder));
        // A start folder that doesn't exist, or can't be resolved, just leaves the suggestion
        // null, and the picker still opens.
        IStorageFolder? suggestedStartLocation = folderExists
            ? await _owner.StorageProvider.TryGetFolderFromPathAsync(startFolder!)
            : null;
        try
        {
            return (await _owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                SuggestedStartLocation = suggestedStartLocation
            })).FirstOrDefault()?.TryGetLocalPath();
        }
        finally
        {
            // The suggested folder is disposed whether the picker returns, returns nothing, or
            // throws.
            suggestedStartLocation?.Dispose();
        }
    }

    /// <summary>
    /// This overload labels the primary button with the localized add-archive text.
    /// </summary>
    public async Task<string?> PromptTextAsync(string title, string message, string initialValue)
        => await PromptTextAsync(title, message, initialValue, Text.Shared_Dialogs.PromptTextAsync_AddArchive_Text);

    public async Task<string?> PromptTextAsync(string title, string message, string initialValue, string primaryButtonText)
    {
        // Do not open a child window synchronously on the command execution stack.
        // Avalonia 12 can otherwise end that stack behind the new window before
        // the async command can update the workspace that opened the dialog.
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        await Task.Yield();
        var dialog = new TextInputDialog(title, message, initialValue, primaryButtonText);
        // The result is null when the dialog closes without a value.
        return await dialog.ShowDialog<string?>(_owner);
    }

    public async Task<LicenseDialogResult?> PromptLicenseAsync(LicenseDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Let the triggering command stack return before opening this child.
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        await Task.Yield();
        var dialog = new LicenseDialog(request);
        // Returns null when the dialog is dismissed without a license decision.
        return await dialog.ShowDialog<LicenseDialogResult?>(_owner);
    }

    public async Task<ArchiveRegistrationInput?> PromptArchiveRegistrationAsync(
        string rootPath,
        string suggestedName,
        DigestAlgorithmPolicy defaultDigestPolicy,
        ArchiveRegistrationPolicy defaultRegistrationPolicy,
        FileScopePolicy defaultFileScopePolicy,
        bool defaultReadGently,
        bool defaultStartupRefreshEnabled,
        bool defaultOpenWriteEnabled = false)
    {
        // Do not open a child window synchronously on the command execution stack.
        // Avalonia 12 can otherwise end that stack behind the new window before
        // the registration command can create and store its archive context.
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        await Task.Yield();
        // The tips host is passed in so the registration dialog can run its own guidance.
        var dialog = ConstrainToOwner(new ArchiveRegistrationDialog(
            rootPath,
            suggestedName,
            defaultDigestPolicy,
            defaultRegistrationPolicy,
            defaultFileScopePolicy,
            defaultReadGently,
            defaultStartupRefreshEnabled,
            _usageTipsHost,
            defaultOpenWriteEnabled));
        // The result is null when registration is cancelled, in which case no archive is created.
        return await dialog.ShowDialog<ArchiveRegistrationInput?>(_owner);
    }

    public async Task CopyTextAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // When no top-level or clipboard can be resolved for the owner, the user gets a message
        // instead of an exception, and nothing is copied.
        IClipboard? clipboard = TopLevel.GetTopLevel(_owner)?.Clipboard;
        if (clipboard is null)
        {
            await ShowMessageAsync(
                Text.Shared_Dialogs.CopyTextAsync_ClipboardUnavailable_Text,
                Text.Shared_Dialogs.CopyTextAsync_ArchiveWitnessCouldNot_Text);
            return;
        }

        await clipboard.SetTextAsync(text);
    }

    public async Task<bool> ConfirmAsync(
        string title,
        string message,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        // An empty string selects the localized Cancel label. A localized resource cannot itself
        // be a default parameter value, because defaults must be compile-time constants. The same
        // rule applies to every other button-text default below.
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = new MessageDialog(title, message, primaryButtonText, secondaryButtonText);
        // A closed dialog yields false, so only an explicit primary choice confirms.
        return await dialog.ShowDialog<bool>(_owner);
    }

    public async Task<bool> ConfirmAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        // The content check runs after the default label is filled in, but before any UI work.
        ArgumentNullException.ThrowIfNull(content);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = new MessageDialog(title, content, primaryButtonText, secondaryButtonText);
        return await dialog.ShowDialog<bool>(_owner);
    }

    public async Task<ConfirmationPreferenceResult> ConfirmWithPreferenceAsync(
        string title,
        string message,
        string primaryButtonText,
        string preferenceText,
        string secondaryButtonText = "")
    {
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // Closing the dialog without choosing gives a result with both flags false. Callers
        // therefore never see null.
        return await new MessageDialog(
            title,
            message,
            primaryButtonText,
            secondaryButtonText,
            preferenceText).ShowDialog<ConfirmationPreferenceResult?>(_owner)
            ?? new ConfirmationPreferenceResult(false, false);
    }

    public async Task<ConfirmationPreferenceResult> ConfirmWithPreferenceAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string preferenceText,
        string secondaryButtonText = "")
    {
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        ArgumentNullException.ThrowIfNull(content);

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // Behaves like the plain-text overload, mapping a dismissed dialog to both flags false.
        return await new MessageDialog(
            title,
            content,
            primaryButtonText,
            secondaryButtonText,
            preferenceText).ShowDialog<ConfirmationPreferenceResult?>(_owner)
            ?? new ConfirmationPreferenceResult(false, false);
    }

    public async Task<ContentReadConfirmationResult> ConfirmContentReadAsync(
        string title,
        string message,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // A dismissed dialog maps to both flags false.
        return await new ContentReadConfirmationDialog(
            title,
            message,
            primaryButtonText,
            secondaryButtonText).ShowDialog<ContentReadConfirmationResult?>(_owner)
            ?? new ContentReadConfirmationResult(false, false);
    }

    public async Task<ContentReadConfirmationResult> ConfirmContentReadAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;
        ArgumentNullException.ThrowIfNull(content);

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = new ContentReadConfirmationDialog(
            title,
            content,
            primaryButtonText,
            secondaryButtonText);
        // The tour is attached on Opened, so its two steps anchor to buttons that already exist in
        // the open window: the secondary action first, then the primary. A null tips host is
        // passed through unchanged.
        dialog.Opened += (_, _) => UsageTipTours.ShowInitialWorkflowStage(
            dialog,
            _usageTipsHost,
            [
                new UsageTipStep(dialog.SecondaryActionButton, Text.App_Onboarding.ConfirmContentReadAsync_ThisEstablishesOnlyThe_Text),
                new UsageTipStep(dialog.PrimaryActionButton, Text.App_Onboarding.ConfirmContentReadAsync_ThisIsRecommendedBut_Text)
            ]);
        return await dialog.ShowDialog<ContentReadConfirmationResult?>(_owner)
            ?? new ContentReadConfirmationResult(false, false);
    }

    public async Task<ChecksumEvidenceChoice> ChooseChecksumEvidenceAsync(
        string title,
        UserDialogContent content,
        string useChecksButtonText,
        string readAgainButtonText,
        string cancelButtonText = "")
    {
        if (cancelButtonText.Length == 0)
            cancelButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        ArgumentNullException.ThrowIfNull(content);

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = new ChecksumEvidenceChoiceDialog(
            title,
            content,
            useChecksButtonText,
            readAgainButtonText,
            cancelButtonText);
        // Closing the dialog counts as Cancel.
        return await dialog.ShowDialog<ChecksumEvidenceChoice?>(_owner)
            ?? ChecksumEvidenceChoice.Cancel;
    }

    public async Task<IncompleteJobPromptResult> ChooseIncompleteJobsAsync(IReadOnlyList<IncompleteJobPromptItem> jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = new IncompleteJobsDialog(jobs);
        // Closing the dialog defers the incomplete jobs rather than choosing any of them.
        return await dialog.ShowDialog<IncompleteJobPromptResult?>(_owner) ?? IncompleteJobPromptResult.Deferred;
    }

    public async Task<bool> ConfirmTypedAsync(
        string title,
        string message,
        string requiredText,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // requiredText is handed to the dialog, which decides when the primary action is accepted.
        // This method only relays the dialog's boolean.
        var dialog = new TypedConfirmationDialog(
            title,
            message,
            requiredText,
            primaryButtonText,
            secondaryButtonText);
        return await dialog.ShowDialog<bool>(_owner);
    }

    public async Task<bool> ConfirmTypedAsync(
        string title,
        UserDialogContent content,
        string requiredText,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        if (secondaryButtonText.Length == 0)
            secondaryButtonText = Text.Shared_Common.Dialog_Cancel_Label;

        ArgumentNullException.ThrowIfNull(content);

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = new TypedConfirmationDialog(
            title,
            content,
            requiredText,
            primaryButtonText,
            secondaryButtonText);
        return await dialog.ShowDialog<bool>(_owner);
    }

    public async Task ShowMessageAsync(string title, string message, string buttonText = "")
    {
        if (buttonText.Length == 0)
            buttonText = Text.Shared_Common.Dialog_Ok_Label;
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // A null secondary text produces a single-button dialog. Its boolean result is discarded,
        // so the task completes once the dialog closes.
        var dialog = new MessageDialog(title, message, buttonText, null);
        await dialog.ShowDialog<bool>(_owner);
    }

    public async Task<bool> ConfirmDestructiveAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText)
    {
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // The cancel label comes from its own resource rather than the shared Cancel label, and
        // the dialog is flagged destructive.
        var dialog = new MessageDialog(
            title,
            content,
            primaryButtonText,
            Text.Shared_Dialogs.ConfirmDestructiveAsync_Cancel_Text,
            destructive: true);
        return await dialog.ShowDialog<bool>(_owner);
    }

    public async Task ShowMessageAsync(string title, UserDialogContent content, string buttonText = "")
    {
        if (buttonText.Length == 0)
            buttonText = Text.Shared_Common.Dialog_Ok_Label;

        ArgumentNullException.ThrowIfNull(content);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // Same single-button form as the plain-text overload, with the content checked for null
        // first.
        var dialog = new MessageDialog(title, content, buttonText, null);
        await dialog.ShowDialog<bool>(_owner);
    }

    public async Task ShowTextDocumentAsync(string title, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // CRLF pairs are normalized before splitting on LF, so Windows and Unix text give the same
        // lines. For example, "a\r\nb\n" becomes ["a", "b", ""]. A lone CR stays inside its line.
        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var report = new JobSummaryDialog(title, Text.Shared_Dialogs.ShowTextDocumentAsync_ReportGeneratedByArchive_Text, lines);
        // The modeless report can outlive or attach before the owner. Closing
        // the owner must close its secondary UI window, but never the reverse.
        EventHandler closeReport = (_, _) => report.Close();
        // The handler is kept in a variable so exactly this delegate can be removed later.
        _owner.Closed += closeReport;
        // Removing the handler when the report closes stops the owner from holding on to a report
        // that is already closed.
        report.Closed += (_, _) => _owner.Closed -= closeReport;
        // Shown without an owner argument, so the report is an independent window rather than a
        // child of the owner.
        report.Show();
    }

    public async Task OpenProductHelpAsync()
    {
        // Help is expected at the application base directory, in the localized folder name, as
        // index.html.
        string helpPath = Path.Combine(AppContext.BaseDirectory, Text.Shared_Dialogs.OpenProductHelpAsync_Help_Text, "index.html");
        // A missing file is reported in a dialog before any process launch is attempted.
        if (!File.Exists(helpPath))
        {
            await ShowMessageAsync(
                Text.Shared_Dialogs.OpenProductHelpAsync_ArchiveWitnessHelpUnavailable_Text,
                Text.Shared_Dialogs.OpenProductHelpAsync_ThePackagedOfflineHelp_Text);
            return;
        }

        try
        {
            // Shell execution hands the HTML file to whatever program the system associates with
            // it.
            Process.Start(new ProcessStartInfo(helpPath) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The exception message is formatted into the localized text, so the user sees why the
            // launch failed.
            await ShowMessageAsync(
                Text.Shared_Dialogs.OpenProductHelpAsync_ArchiveWitnessHelpUnavailable_Text,
                string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Text.Shared_Dialogs.OpenProductHelpAsync_WindowsCouldNotOpen_Text,
                    exception.Message));
        }
    }

    public async Task<ApplicationSettings?> EditSettingsAsync(ApplicationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // The dialog receives the normalized data directory, or null.
        var dialog = ConstrainToOwner(new SettingsDialog(settings, _applicationDataDirectory));
        // The result is null when the settings dialog is cancelled.
        return await dialog.ShowDialog<ApplicationSettings?>(_owner);
    }

    public async Task<DigestAlgorithmPolicy?> ChooseHashPolicyAsync(
        string title,
        DigestAlgorithmPolicy policy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(policy);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = ConstrainToOwner(new HashAlgorithmSelectionDialog(title, policy));
        // The result is null when no policy is chosen.
        return await dialog.ShowDialog<DigestAlgorithmPolicy?>(_owner);
    }

    public async Task<IReadOnlyList<FileDigestAlgorithm>?> ChooseChecksumExportAlgorithmsAsync(
        string title,
        IReadOnlyList<FileDigestAlgorithm> selectedAlgorithms)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectedAlgorithms);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // This constructor returns an algorithm list. The overload below uses the same dialog
        // class with a manifest set name and returns export options instead.
        var dialog = ConstrainToOwner(new ChecksumExportSelectionDialog(title, selectedAlgorithms));
        return await dialog.ShowDialog<IReadOnlyList<FileDigestAlgorithm>?>(_owner);
    }

    public async Task<ChecksumManifestExportOptions?> ChooseChecksumExportOptionsAsync(
        string title,
        IReadOnlyList<FileDigestAlgorithm> selectedAlgorithms,
        string defaultManifestSetName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectedAlgorithms);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = ConstrainToOwner(new ChecksumExportSelectionDialog(
            title,
            selectedAlgorithms,
            defaultManifestSetName));
        // The result is null when the export is cancelled.
        return await dialog.ShowDialog<ChecksumManifestExportOptions?>(_owner);
    }

    public async Task<ArchiveSettingsAction?> ChooseArchiveSettingsActionAsync(ArchiveSettingsContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        var dialog = ConstrainToOwner(new ArchiveSettingsDialog(context));
        // The result is null when the dialog closes without an action.
        return await dialog.ShowDialog<ArchiveSettingsAction?>(_owner);
    }

    public async Task<ArchiveCloneInput?> ConfigureCloneAsync(string sourceName, string sourceRoot, FileScopePolicy sourceScope)
    {
        ArchiveWitness.App.Views.ArchiveCloneDialog? dialog = null;
        // The dialog's browse action calls back into PickFolderAsync, so folder selection goes
        // through the same platform checks and error messages as every other pick.
        dialog = ConstrainToOwner(new ArchiveWitness.App.Views.ArchiveCloneDialog(
            sourceName,
            sourceRoot,
            sourceScope,
            () => PickFolderAsync(Text.Shared_Dialogs.ConfigureCloneAsync_ChooseAnEmptyClone_Text)));
        // The tour is keyed by its category string and anchors to controls looked up by name once
        // the window is open. The tips host is passed as it stands.
        dialog.Opened += (_, _) => UsageTipTours.ShowCategory(dialog, _usageTipsHost, "archive-clone-v1",
            new UsageTipStep(dialog.FindControl<Control>("DestinationBox"), Text.App_Onboarding.ConfigureCloneAsync_ChooseAnEmptyFolder_Text),
            new UsageTipStep(dialog.FindControl<Control>("ScopeButton"), Text.App_Onboarding.ConfigureCloneAsync_ByDefaultCloningSkips_Text));
        // The result is null when cloning is cancelled.
        return await dialog.ShowDialog<ArchiveCloneInput?>(_owner);
    }

    public Task<bool> ReviewSyncCopyAsync(
        IArchiveSyncCopyPlan plan,
        ArchiveCatalog left,
        ArchiveCatalog right,
        string scope)
    {
        // With limitResize false, only an oversized initial size is shrunk. The dialog keeps its
        // own MaxWidth and MaxHeight, so the user can still enlarge it past the owner's bounds.
        var dialog = ConstrainToOwner(
            new ComparisonReviewDialog(plan, left, right, scope),
            limitResize: false);
        // The task is returned directly, without awaiting, and completes with the dialog's result
        // when it closes.
        return dialog.ShowDialog<bool>(_owner);
    }

    public Task<ArchiveDeleteMode?> ReviewArchiveRemovalAsync(
        IArchiveRemovalPlan plan,
        string archiveName,
        string folder,
        bool entireFolder,
        bool supportsRecycleBin)
    {
        // The dialog is constrained to the owner, and its nullable delete mode is returned as the
        // dialog's result.
        var dialog = ConstrainToOwner(new ArchiveRemovalDialog(
            plan,
            archiveName,
            folder,
            entireFolder,
            supportsRecycleBin));
        return dialog.ShowDialog<ArchiveDeleteMode?>(_owner);
    }

    public Task<ManifestTimeSelection> ModifyManifestTimeAsync(
        ManifestTimeChoices choices,
        ManifestTimeSelection current)
    {
        // This dialog is not passed through ConstrainToOwner, so it opens at its own size.
        var dialog = new ManifestImportTimeDialog(choices, current);
        return dialog.ShowDialog<ManifestTimeSelection>(_owner);
    }

    public Task<bool> ReviewManifestImportAsync(
        IManifestImportPlan plan,
        ArchiveCatalog archive,
        ManifestImportProfile profile,
        string scope,
        string algorithmWarning,
        string referenceWarning)
    {
        // Manifest import review uses the same comparison dialog as sync copy, also without a
        // resize limit, with the two warning strings added.
        var dialog = ConstrainToOwner(new ComparisonReviewDialog(
            plan,
            archive,
            profile,
            scope,
            algorithmWarning,
            referenceWarning), limitResize: false);
        return dialog.ShowDialog<bool>(_owner);
    }

    public Task ShowComparisonWorkbenchAsync(ComparisonWorkbenchViewModel model)
    {
        // MainWindow hosts the workbench itself. Any other owner gets a separate, unowned window
        // that shares the file finder and tips host.
        if (_owner is MainWindow mainWindow)
        {
            mainWindow.ShowComparisonWorkbench(model);
        }
        else
        {
            new ComparisonWorkbenchWindow(model, _fileFinder, _usageTipsHost).Show();
        }
        // All the work above happens synchronously, so an already-completed task is returned.
        return Task.CompletedTask;
    }

    public async Task<FileFinderCandidate?> FindCatalogFileAsync(
        FileFinderInteractionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Without a finder, the user gets a message and the caller gets null, before the owner is
        // ever activated.
        if (_fileFinder is null)
        {
            await ShowMessageAsync(
                Text.Shared_Dialogs.FindCatalogFileAsync_FindFileUnavailable_Text,
                Text.Shared_Dialogs.FindCatalogFileAsync_FindFileIsNot_Text);
            return null;
        }

        await Dispatcher.UIThread.InvokeAsync(_owner.Activate);
        // The calling workflow command may still be unwinding. Let it finish
        // before Window.ShowDialog uses the command stack to create this child.
        await Task.Yield();
        var dialog = ConstrainToOwner(new FindFileDialog(_fileFinder, request));
        // The result is null when the search is closed without choosing a candidate.
        return await dialog.ShowDialog<FileFinderCandidate?>(_owner);
    }

    private T ConstrainToOwner<T>(T dialog, bool limitResize = true) where T : Window
    {
        // The limit is 90% of the owner's measured size, or 1100 by 820 when the owner has no
        // positive bounds yet. For example, an owner 1000 wide gives 900.
        double availableWidth = _owner.Bounds.Width > 0 ? _owner.Bounds.Width * 0.9 : 1100;
        double availableHeight = _owner.Bounds.Height > 0 ? _owner.Bounds.Height * 0.9 : 820;
        // The dialog's own MaxWidth still applies, and its MinWidth always wins. With the 900
        // above, a MinWidth of 400 and no MaxWidth give 900, while a MinWidth of 950 gives 950.
        double maxWidth = Math.Max(dialog.MinWidth, Math.Min(dialog.MaxWidth, availableWidth));
        double maxHeight = Math.Max(dialog.MinHeight, Math.Min(dialog.MaxHeight, availableHeight));
        // When enabled, the computed limits replace the dialog's own maximums, so the user cannot
        // resize it beyond them.
        if (limitResize)
        {
            dialog.MaxWidth = maxWidth;
            dialog.MaxHeight = maxHeight;
        }

        // An unset (NaN) width is left alone so auto-sizing still works. An explicit width of 1000
        // against a limit of 900 is cut to 900. Height follows the same rule.
        if (!double.IsNaN(dialog.Width) && dialog.Width > maxWidth)
            dialog.Width = maxWidth;
        if (!double.IsNaN(dialog.Height) && dialog.Height > maxHeight)
            dialog.Height = maxHeight;
        return dialog;
    }
}
#pragma warning restore CA1863
