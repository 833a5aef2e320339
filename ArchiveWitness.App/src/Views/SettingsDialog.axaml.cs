/*
 * A settings window that shows a normalized copy of the application settings, lets the user edit
 * appearance, registration, archive policy, read-policy and ffmpeg options, and returns new
 * normalized settings through Close, or null on cancel. The constructor fills tooltips and fixed
 * combo lists, then LoadSettings copies values into the controls. RestoreDefaults reuses
 * LoadSettings with the defaults and sets a flag that later changes the base Save builds on. Save
 * validates the page size and the ffmpeg folder, reads every control back and builds the result
 * with a with-expression. The per-file timeout arrays are built once and shared by construction,
 * RestoreDefaults and Save so that combo indexes can be mapped back to numbers.
 */
using System.Diagnostics;
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ArchiveWitness.App.Views;

public sealed partial class SettingsDialog : Window
{
    /// <summary>
    /// Normalized input settings; Save builds on them so fields the dialog does not show keep their
    /// values.
    /// </summary>
    private readonly ApplicationSettings _original;
    /// <summary>
    /// Null when the caller passed null, empty or whitespace, which hides the open-folder button
    /// and blanks its label.
    /// </summary>
    private readonly string? _applicationDataDirectory;
    /// <summary>
    /// Values behind the per-file timeout combo in display order, with null meaning no limit; the
    /// combo shows strings, so Save looks the number up here by index.
    /// </summary>
    private readonly int?[] _normalPerFileChoices;
    private readonly int?[] _delicatePerFileChoices;
    /// <summary>
    /// Set by RestoreDefaults and never cleared, so once defaults are loaded Save starts from
    /// ApplicationSettings.Defaults rather than _original even if controls are edited afterwards.
    /// </summary>
    private bool _restoreDefaultsRequested;

    /// <summary>
    /// Opens with the default settings and no data directory.
    /// </summary>
    public SettingsDialog()
        : this(ApplicationSettings.Defaults, null)
    {
    }

    public SettingsDialog(ApplicationSettings settings, string? applicationDataDirectory)
    {
        // Must run first, since every named control used below is created by the loaded markup.
        InitializeComponent();
        // Each entry pairs one or more controls with a tooltip; normal and delicate variants of a
        // setting share one text.
        var settingTips = new[]
        {
            (new Control[] { FileTablePageSizeTextBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_FilesDisplayedOnEach_Text),
            (new Control[] { ConfirmExactPeerMappingCheckBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_AskBeforeSavingA_Text),
            (new Control[] { RegistrationPolicyBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_ChooseWhetherRegistrationAsks_Text),
            (new Control[] { NormalBufferBox, DelicateBufferBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_TheAmountRequestedIn_Text),
            (new Control[] { NormalAttemptsBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_TheMaximumNumberOf_Text),
            (new Control[] { NormalRetryDelayBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_HowLongToWait_Text),
            (new Control[] { NormalOpenTimeoutBox, DelicateOpenTimeoutBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_StopWaitingIfOpening_Text),
            (new Control[] { NormalStallTimeoutBox, DelicateStallTimeoutBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_StopAReadWhen_Text),
            (new Control[] { NormalPerFileTimeoutBox, DelicatePerFileTimeoutBox }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_AnOptionalLimitOn_Text),
            (new Control[] { FfmpegDirectoryTextBox, BrowseFfmpegDirectoryButton }, ArchiveWitness.App.Text.App_Settings.SettingsDialog_ChooseCompatibleFfmpegAnd_Text)
        };
        foreach ((Control[] controls, string? tip) in settingTips)
        {
            foreach (Control control in controls)
                ToolTip.SetTip(control, tip);
        }
        VersionText.Text = string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.SettingsDialog_ArchiveWitnessVersion_Text, ApplicationBuildInfo.Version);
        _applicationDataDirectory = string.IsNullOrWhiteSpace(applicationDataDirectory)
            ? null
            : applicationDataDirectory;
        ApplicationDataDirectoryButton.IsVisible = _applicationDataDirectory is not null;
        ApplicationDataDirectoryText.Text = _applicationDataDirectory is null
            ? string.Empty
            : string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.SettingsDialog_Data_Text, _applicationDataDirectory);
        ToolTip.SetTip(ApplicationDataDirectoryButton, _applicationDataDirectory);
        // A null settings argument throws here, after the controls are set up; normalizing before
        // LoadSettings means the controls only ever see normalized values.
        _original = (settings ?? throw new ArgumentNullException(nameof(settings))).Normalize();
        // Item order must match the enum values, because LoadSettings uses the enum's integer as
        // SelectedIndex and Save casts the index back.
        RegistrationPolicyBox.ItemsSource = new[] { ArchiveWitness.App.Text.App_Settings.SettingsDialog_AskEveryTime_Text, ArchiveWitness.App.Text.App_Settings.SettingsDialog_ListFilesOnly_Text, ArchiveWitness.App.Text.App_Settings.SettingsDialog_ReadFilesAndSave_Text };
        ThemeBox.ItemsSource = new[] { ArchiveWitness.App.Text.App_Settings.SettingsDialog_Dark_Text, ArchiveWitness.App.Text.App_Settings.SettingsDialog_Light_Text, ArchiveWitness.App.Text.App_Settings.SettingsDialog_System_Text };
        DensityBox.ItemsSource = new[] { ArchiveWitness.App.Text.App_Settings.SettingsDialog_Comfortable_Text, ArchiveWitness.App.Text.App_Settings.SettingsDialog_Compact_Text };
        // Per-file timeout combos are filled separately, after this, because their value arrays
        // are kept in fields for Save and RestoreDefaults.
        LoadSettings(_original);
        _normalPerFileChoices = SetOptionalChoices(NormalPerFileTimeoutBox, _original.NormalReadPolicy.PerFileTimeoutMinutes);
        _delicatePerFileChoices = SetOptionalChoices(DelicatePerFileTimeoutBox, _original.DelicateReadPolicy.PerFileTimeoutMinutes);

        BrowseFfmpegDirectoryButton.Click += async (_, _) => await BrowseFfmpegDirectoryAsync();
        ApplicationDataDirectoryButton.Click += (_, _) => OpenApplicationDataDirectory();
        RestoreDefaultsButton.Click += (_, _) => RestoreDefaults();
        CancelButton.Click += (_, _) => Close(null);
        SaveButton.Click += (_, _) => Save();
    }

    private void OpenApplicationDataDirectory()
    {
        // Uses the stored path, so a folder deleted after the dialog opened is reported rather
        // than opened.
        string? directoryPath = _applicationDataDirectory;
        if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
        {
            ValidationText.Text = ArchiveWitness.App.Text.App_Settings.OpenApplicationDataDirectory_TheArchiveWitnessApplication_Text;
            return;
        }
        try
        {
            // UseShellExecute asks the operating system to open the folder with its default
            // handler instead of running it as a program.
            Process.Start(new ProcessStartInfo(directoryPath) { UseShellExecute = true });
            ValidationText.Text = string.Empty;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            ValidationText.Text = string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.OpenApplicationDataDirectory_WindowsCouldNotOpen_Text, exception.Message);
        }
    }

    private void RestoreDefaults()
    {
        // Only the controls change here; _original stays as loaded, and nothing is returned until
        // Save.
        ApplicationSettings defaults = ApplicationSettings.Defaults;
        _restoreDefaultsRequested = true;
        LoadSettings(defaults);
        // The array holds the original value plus fixed choices; if the default is not among them
        // IndexOf returns -1, and Save then reads index 0, the no-limit entry.
        NormalPerFileTimeoutBox.SelectedIndex = Array.IndexOf(_normalPerFileChoices, defaults.NormalReadPolicy.PerFileTimeoutMinutes);
        DelicatePerFileTimeoutBox.SelectedIndex = Array.IndexOf(_delicatePerFileChoices, defaults.DelicateReadPolicy.PerFileTimeoutMinutes);
        ValidationText.Text = ArchiveWitness.App.Text.App_Settings.RestoreDefaults_DefaultSettingsLoadedSelect_Text;
    }

    private void LoadSettings(ApplicationSettings settings)
    {
        ThemeBox.SelectedIndex = (int)settings.Theme;
        DensityBox.SelectedIndex = (int)settings.Density;
        RegistrationPolicyBox.SelectedIndex = (int)settings.RegistrationPolicy;
        // The policy control takes a boolean, so only RefreshOnlineArchives counts as enabled;
        // Save maps it back to one of two values.
        bool startupRefreshEnabled = settings.StartupRefresh == StartupRefreshBehavior.RefreshOnlineArchives;
        PolicySettingsControl.LoadState(ArchivePolicySettingsState.CreateFromDefaults(
            settings.DefaultDigestPolicy,
            settings.DefaultFileScopePolicy,
            settings.DefaultReadGently,
            startupRefreshEnabled,
            useGlobalDefaults: false,
            settings.DefaultOpenWriteEnabled),
            false,
            true);
        FileTablePageSizeTextBox.Text = settings.FileTablePageSize.ToString(CultureInfo.InvariantCulture);
        // The checkbox is phrased as asking for confirmation, so it shows the inverse of the
        // stored suppress flag.
        ConfirmExactPeerMappingCheckBox.IsChecked = !settings.SuppressExactPeerMappingConfirmation;
        FfmpegDirectoryTextBox.Text = settings.FfmpegDirectoryOverride;
        // Each list is merged with the current value, so a saved value outside the standard set,
        // such as 768 KiB, still appears and stays selected.
        SetRequiredChoices(NormalBufferBox, new[] { 256, 512, 1024, 2048, 3072, 4096, 8192, 16384 }, settings.NormalReadPolicy.BufferSizeKiB);
        SetRequiredChoices(NormalAttemptsBox, new[] { 1, 2, 3, 4, 5 }, settings.NormalReadPolicy.MaxReadAttempts);
        SetRequiredChoices(NormalRetryDelayBox, new[] { 0, 1, 2, 5, 10, 15, 30, 60 }, settings.NormalReadPolicy.RetryDelaySeconds);
        SetRequiredChoices(NormalOpenTimeoutBox, new[] { 5, 10, 15, 30, 60, 120, 300, 600, 1800, 3600 }, settings.NormalReadPolicy.OpenTimeoutSeconds);
        SetRequiredChoices(NormalStallTimeoutBox, new[] { 5, 10, 15, 30, 60, 120, 300, 600, 1800, 3600 }, settings.NormalReadPolicy.StallTimeoutSeconds);
        // Delicate reads offer no attempts or retry delay choices; Save fixes them at one attempt
        // and no delay.
        SetRequiredChoices(DelicateBufferBox, new[] { 64, 128, 256, 512, 1024, 2048, 4096 }, settings.DelicateReadPolicy.BufferSizeKiB);
        SetRequiredChoices(DelicateOpenTimeoutBox, new[] { 5, 10, 15, 30, 60, 120, 300, 600 }, settings.DelicateReadPolicy.OpenTimeoutSeconds);
        SetRequiredChoices(DelicateStallTimeoutBox, new[] { 5, 10, 15, 30, 60, 120, 300, 600 }, settings.DelicateReadPolicy.StallTimeoutSeconds);
    }

    private void Save()
    {
        // Input is trimmed, then NumberStyles.None rejects signs, separators and inner spaces, and
        // TryParse fails on overflow; "250" passes, while "1,000", "-5" and "0" fail.
        if (!int.TryParse(FileTablePageSizeTextBox.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int fileTablePageSize) || fileTablePageSize <= 0)
        {
            // The message is formatted with int.MaxValue as the upper bound of the accepted range.
            ValidationText.Text = string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.Save_FilesShownPerPage_Text, int.MaxValue);
            // Expands the section holding the field so the focus move lands on a visible control.
            AdvancedSettingsExpander.IsExpanded = true;
            FileTablePageSizeTextBox.Focus();
            return;
        }

        // Each required combo was filled with its current value included, so a selection is
        // expected; GetRequiredChoice throws if none is present.
        int normalBufferKiB = GetRequiredChoice(NormalBufferBox);
        int normalAttempts = GetRequiredChoice(NormalAttemptsBox);
        int normalRetryDelay = GetRequiredChoice(NormalRetryDelayBox);
        int normalOpenTimeout = GetRequiredChoice(NormalOpenTimeoutBox);
        int normalStallTimeout = GetRequiredChoice(NormalStallTimeoutBox);
        // A missing selection gives -1; Math.Max clamps it to index 0, which is null, no limit,
        // because null sorts first.
        int? normalPerFileTimeout = _normalPerFileChoices[Math.Max(0, NormalPerFileTimeoutBox.SelectedIndex)];
        int delicateBufferKiB = GetRequiredChoice(DelicateBufferBox);
        int delicateOpenTimeout = GetRequiredChoice(DelicateOpenTimeoutBox);
        int delicateStallTimeout = GetRequiredChoice(DelicateStallTimeoutBox);
        int? delicatePerFileTimeout = _delicatePerFileChoices[Math.Max(0, DelicatePerFileTimeoutBox.SelectedIndex)];
        ArchivePolicySettingsState policyState = PolicySettingsControl.State;
        DigestAlgorithmPolicy defaultDigestPolicy = policyState.DigestPolicy;
        // Blank or whitespace text means no override.
        string? ffmpegDirectoryOverride = string.IsNullOrWhiteSpace(FfmpegDirectoryTextBox.Text)
            ? null
            : FfmpegDirectoryTextBox.Text.Trim();
        if (ffmpegDirectoryOverride is not null)
        {
            string fullPath;
            // Resolves a relative entry against the process's current directory, so the saved
            // override is absolute.
            try { fullPath = Path.GetFullPath(ffmpegDirectoryOverride); }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
            {
                ValidationText.Text = string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.Save_TheFfmpegOverrideIs_Text, exception.Message);
                return;
            }

            // Executable names get .exe only on Windows; the formatted strings add this extension
            // to the ffmpeg and ffprobe names.
            string extension = OperatingSystem.IsWindows() ? ".exe" : string.Empty;
            // The folder must exist and contain both executables; otherwise nothing is saved and
            // the dialog stays open.
            if (!Directory.Exists(fullPath) ||
                !File.Exists(Path.Combine(fullPath, string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.Save_Ffmpeg_Text, extension))) ||
                !File.Exists(Path.Combine(fullPath, string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.App_Settings.Save_Ffprobe_Text, extension))))
            {
                ValidationText.Text = ArchiveWitness.App.Text.App_Settings.Save_TheFfmpegOverrideFolder_Text;
                return;
            }

            ffmpegDirectoryOverride = fullPath;
        }
        // After a restore, the base is the defaults with per-archive overrides, usage tips and the
        // association prompt flag carried over, so only global values reset; the outer
        // with-expression then writes every dialog-edited field over either base.
        ApplicationSettings settings = (_restoreDefaultsRequested
            ? ApplicationSettings.Defaults with
            {
                UsageTips = _original.UsageTips,
                ChecksumFileAssociationPromptCompleted = _original.ChecksumFileAssociationPromptCompleted,
                ArchiveStartupRefreshOverrides = _original.ArchiveStartupRefreshOverrides,
                ArchiveOpenWriteOverrides = _original.ArchiveOpenWriteOverrides,
                ArchivesUsingGlobalDigestPolicy = _original.ArchivesUsingGlobalDigestPolicy,
                ArchivesUsingGlobalFileScopePolicy = _original.ArchivesUsingGlobalFileScopePolicy,
                ArchivesUsingGlobalReadPolicy = _original.ArchivesUsingGlobalReadPolicy
            }
            : _original) with
        {
            Theme = (ApplicationTheme)Math.Max(0, ThemeBox.SelectedIndex),
            Density = (InterfaceDensity)Math.Max(0, DensityBox.SelectedIndex),
            StartupRefresh = policyState.StartupRefreshEnabled
                ? StartupRefreshBehavior.RefreshOnlineArchives
                : StartupRefreshBehavior.DoNotRefresh,
            RegistrationPolicy = (ArchiveRegistrationPolicy)Math.Max(0, RegistrationPolicyBox.SelectedIndex),
            DefaultReadGently = policyState.ReadGently,
            DefaultOpenWriteEnabled = policyState.OpenWriteEnabled,
            NormalReadPolicy = new ReadPolicySettings(
                normalBufferKiB,
                normalAttempts,
                normalRetryDelay,
                normalOpenTimeout,
                normalStallTimeout,
                normalPerFileTimeout,
                HashRetryPolicy.TransientAccessOnly),
            DelicateReadPolicy = new ReadPolicySettings(
                delicateBufferKiB,
                maxReadAttempts: 1,
                retryDelaySeconds: 0,
                delicateOpenTimeout,
                delicateStallTimeout,
                delicatePerFileTimeout,
                HashRetryPolicy.None),
            DefaultHashAlgorithms = defaultDigestPolicy.AllAlgorithms,
            DefaultPrimaryHashAlgorithm = defaultDigestPolicy.Primary,
            DefaultDigestPreferenceMode = defaultDigestPolicy.PreferenceMode,
            DefaultFileScopePolicy = policyState.FileScopePolicy,
            FfmpegDirectoryOverride = ffmpegDirectoryOverride,
            SuppressExactPeerMappingConfirmation = ConfirmExactPeerMappingCheckBox.IsChecked != true,
            FileTablePageSize = fileTablePageSize
        };
        // The normalized record becomes the dialog result; Cancel closes with null instead.
        Close(settings.Normalize());
    }

    private async Task BrowseFfmpegDirectoryAsync()
    {
        // Without folder picking on this platform, the user must type the path.
        if (!StorageProvider.CanPickFolder)
        {
            ValidationText.Text = ArchiveWitness.App.Text.App_Settings.BrowseFfmpegDirectoryAsync_ThisPlatformDoesNot_Text;
            return;
        }

        IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = ArchiveWitness.App.Text.App_Settings.BrowseFfmpegDirectoryAsync_ChooseTheFolderContaining_Title,
            AllowMultiple = false
        });
        // A cancelled picker gives an empty list and a folder without a local path gives null, so
        // the text box is left unchanged in both cases.
        string? path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            FfmpegDirectoryTextBox.Text = path;
            ValidationText.Text = string.Empty;
        }
    }

    private static void SetRequiredChoices(ComboBox box, IEnumerable<int> standard, int current)
    {
        // Appends the current value, removes duplicates and sorts; standard {1, 2, 3, 4, 5} with
        // current 7 gives {1, 2, 3, 4, 5, 7}, and current 3 leaves the list as it was.
        int[] values = standard.Append(current).Distinct().Order().ToArray();
        box.ItemsSource = values;
        box.SelectedItem = current;
    }

    private static int?[] SetOptionalChoices(ComboBox box, int? current)
    {
        // The current value is appended, and the key -1 puts null first; current 90 gives null, 1,
        // 5, 15, 30, 60, 90, 120, 240, 480, 1440.
        int?[] values = new int?[] { null, 1, 5, 15, 30, 60, 120, 240, 480, 1440, current }
            .Distinct()
            .OrderBy(value => value ?? -1)
            .ToArray();
        // The combo shows strings, with the no-limit text for null, which is why the returned
        // array is needed to map indexes back.
        box.ItemsSource = values
            .Select(value => value?.ToString() ?? ArchiveWitness.App.Text.App_Settings.SetOptionalChoices_NoLimit_Text)
            .ToArray();
        box.SelectedIndex = Array.IndexOf(values, current);
        return values;
    }

    /// <summary>
    /// Throws with a message when the combo has no int selection.
    /// </summary>
    private static int GetRequiredChoice(ComboBox box) =>
        box.SelectedItem is int value ? value : throw new InvalidOperationException(ArchiveWitness.App.Text.App_Settings.GetRequiredChoice_ARequiredReadSetting_Text);
}
