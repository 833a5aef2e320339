/*
 * Avalonia settings panel that shows and edits one archive's policies: checksum algorithms, file
 * scope, gentle content reads, startup refresh and open-write access, each with an optional "use
 * global default" checkbox. Every user edit, from the digest editor, a toggle, an inheritance
 * checkbox or the file scope dialog, builds a proposed copy of the current state with a `with`
 * expression. It then passes through SaveProposedStateAsync, which shows that copy at once and
 * asks the host's SaveChangeAsync callback to accept it. Afterwards it redraws the controls from
 * either the proposed or the previous state. The _updating flag suppresses the change events that
 * LoadState itself raises, and _saving blocks new edits while a save is awaited.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Globalization;
using static ArchiveWitness.App.Text.App_Settings;

namespace ArchiveWitness.App.Views;

public sealed partial class ArchivePolicySettingsControl : UserControl
{
    /// <summary>
    /// Null until the constructor creates it after InitializeComponent. ApplyValueChangeAsync
    /// ignores edits while it is null, and LoadState skips it.
    /// </summary>
    private DigestPolicyEditor? _digestEditor;
    /// <summary>
    /// Default state, so the controls have something to display before a host calls LoadState.
    /// </summary>
    private ArchivePolicySettingsState _state = ArchivePolicySettingsState.CreateFromDefaults(
        DigestAlgorithmPolicy.Default,
        FileScopePolicy.Default,
        readGently: false,
        startupRefreshEnabled: true,
        useGlobalDefaults: false,
        openWriteEnabled: false);
    /// <summary>
    /// True only while LoadState writes to the controls. The IsCheckedChanged and PolicyChanged
    /// events raised by those writes are then ignored instead of being treated as user edits.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// True for the whole awaited save. Every handler returns early while it is set, so a second
    /// edit cannot start another save built on a stale previous state.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set when a deferred change is recorded in SaveProposedStateAsync; nothing in this class
    /// clears these two flags.
    /// </summary>
    private bool _hasPendingDigestChange;
    private bool _hasPendingFileScopeChange;

    public ArchivePolicySettingsControl()
    {
        InitializeComponent();
        // The editor links each algorithm to its checkbox and uses PreferenceAlgorithmBox for the
        // preferred one.
        _digestEditor = new DigestPolicyEditor(_state.DigestPolicy, PreferenceAlgorithmBox,
        (FileDigestAlgorithm.Blake3, Blake3CheckBox), (FileDigestAlgorithm.Sha256, Sha256CheckBox),
        (FileDigestAlgorithm.Sha512, Sha512CheckBox), (FileDigestAlgorithm.Sha1, Sha1CheckBox),
        (FileDigestAlgorithm.Md5, Md5CheckBox));
        // The inheritance checkboxes use Click, which fires on user clicks. The value toggles use
        // IsCheckedChanged, which also fires when LoadState sets them, and so they rely on the
        // _updating guard.
        _digestEditor.PolicyChanged += async (_, _) => await ApplyValueChangeAsync(ArchivePolicySettingsCategory.Checksums);
        GlobalDigestCheckBox.Click += async (_, _) => await ApplyInheritanceChangeAsync(ArchivePolicySettingsCategory.Checksums);
        GlobalFileScopeCheckBox.Click += async (_, _) => await ApplyInheritanceChangeAsync(ArchivePolicySettingsCategory.FileScope);
        GlobalReadCheckBox.Click += async (_, _) => await ApplyInheritanceChangeAsync(ArchivePolicySettingsCategory.ContentReads);
        GlobalStartupRefreshCheckBox.Click += async (_, _) => await ApplyInheritanceChangeAsync(ArchivePolicySettingsCategory.StartupRefresh);
        GlobalOpenWriteCheckBox.Click += async (_, _) => await ApplyInheritanceChangeAsync(ArchivePolicySettingsCategory.OpenWriteAccess);
        ConfigureFileScopeButton.Click += async (_, _) => await ConfigureFileScopeAsync();
        ReadGentlyToggle.IsCheckedChanged += async (_, _) => await ApplyValueChangeAsync(ArchivePolicySettingsCategory.ContentReads);
        StartupRefreshToggle.IsCheckedChanged += async (_, _) => await ApplyValueChangeAsync(ArchivePolicySettingsCategory.StartupRefresh);
        OpenWriteToggle.IsCheckedChanged += async (_, _) => await ApplyValueChangeAsync(ArchivePolicySettingsCategory.OpenWriteAccess);
        // Pushes the default state into the controls.
        LoadState(_state);
    }

    /// <summary>
    /// Host callback. True means the change was accepted; false makes the panel revert to the
    /// previous state. When it is null, every change counts as saved without any call.
    /// </summary>
    public Func<ArchivePolicySettingsChange, Task<bool>>? SaveChangeAsync { get; set; }

    /// <summary>
    /// When true, checksum edits skip SaveChangeAsync and are only marked pending;
    /// DeferFileScopeChanges does the same for file scope edits.
    /// </summary>
    public bool DeferDigestChanges { get; set; }

    public bool DeferFileScopeChanges { get; set; }

    public bool HasPendingDigestChange => _hasPendingDigestChange;

    public bool HasPendingFileScopeChange => _hasPendingFileScopeChange;

    public ArchivePolicySettingsState State => _state;

    public Control ChecksumAlgorithmsTarget => ChecksumAlgorithmsSection;

    public void LoadState(ArchivePolicySettingsState state, bool showInheritanceOptions = true, bool showStartupRefresh = true)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Normalizes all six policy values so that the controls and every later `with` copy start
        // from normalized policies.
        _state = Normalize(state);
        _updating = true;
        // The label takes 1*; with the default checkboxes shown the value takes a fixed 250, without
        // them it shares the width equally with the label, so either value shows whole.
        Resources[LoadState_Settinglabelwidth_Text] = new GridLength(1, GridUnitType.Star);
        // With the inheritance checkboxes hidden, the value column becomes a star width like the
        // label.
        Resources[LoadState_Settingvaluewidth_Text] = showInheritanceOptions ? new GridLength(250) : new GridLength(1, GridUnitType.Star);
        GlobalDigestCheckBox.IsVisible = showInheritanceOptions;
        GlobalFileScopeCheckBox.IsVisible = showInheritanceOptions;
        GlobalReadCheckBox.IsVisible = showInheritanceOptions;
        GlobalStartupRefreshCheckBox.IsVisible = showInheritanceOptions;
        GlobalOpenWriteCheckBox.IsVisible = showInheritanceOptions;
        StartupRefreshCard.IsVisible = showStartupRefresh;
        GlobalDigestCheckBox.IsChecked = _state.UseGlobalDigestPolicy;
        GlobalFileScopeCheckBox.IsChecked = _state.UseGlobalFileScopePolicy;
        GlobalReadCheckBox.IsChecked = _state.UseGlobalReadPolicy;
        GlobalStartupRefreshCheckBox.IsChecked = _state.UseGlobalStartupRefresh;
        GlobalOpenWriteCheckBox.IsChecked = _state.UseGlobalOpenWrite;
        // Setting IsChecked here raises IsCheckedChanged, but _updating is still true, so no save
        // starts.
        _digestEditor?.LoadPolicy(_state.DigestPolicy);
        ReadGentlyToggle.IsChecked = _state.ReadGently;
        StartupRefreshToggle.IsChecked = _state.StartupRefreshEnabled;
        OpenWriteToggle.IsChecked = _state.OpenWriteEnabled;
        // While the archive inherits the global file scope, the dialog cannot be opened, and the
        // tooltip explains how to enable it.
        ConfigureFileScopeButton.IsEnabled = !_state.UseGlobalFileScopePolicy;
        ToolTip.SetTip(ConfigureFileScopeButton, _state.UseGlobalFileScopePolicy ? LoadState_ClearUseGlobalDefault_Text : LoadState_ChooseWhichFilesAre_Text);
        UpdateFileScopeSummary(_state.FileScopePolicy);
        _updating = false;
    }

    private async Task ConfigureFileScopeAsync()
    {
        if (_saving || _state.UseGlobalFileScopePolicy)
            return;

        if (TopLevel.GetTopLevel(this) is not Window window)
            return;

        // The dialog returns null when cancelled, which leaves the state untouched.
        var policy = await new FileScopePolicyDialog(ConfigureFileScopeAsync_FileScope_Text, _state.FileScopePolicy, false).ShowDialog<FileScopePolicy?>(window);
        if (policy is null)
            return;
        var previous = _state;
        // The explicit copy is set too, so that unchecking the inherit box later restores this
        // chosen policy.
        var proposed = _state with
        {
            FileScopePolicy = policy.Normalize(),
            ExplicitFileScopePolicy = policy.Normalize(),
            UseGlobalFileScopePolicy = false
        };
        await SaveProposedStateAsync(ArchivePolicySettingsCategory.FileScope, previous, proposed);
    }

    private async Task ApplyValueChangeAsync(ArchivePolicySettingsCategory category)
    {
        if (_updating || _saving || _digestEditor is null)
            return;
        var previous = _state;
        // Each case copies the control's value into both the effective and the explicit field and
        // turns inheritance off for that category. An unknown category proposes an unchanged
        // state, but it still goes through the save.
        var proposed = category switch
        {
            ArchivePolicySettingsCategory.Checksums => _state with
            {
                DigestPolicy = _digestEditor.GetPolicy(),
                ExplicitDigestPolicy = _digestEditor.GetPolicy(),
                UseGlobalDigestPolicy = false
            },
            ArchivePolicySettingsCategory.ContentReads => _state with
            {
                ReadGently = ReadGentlyToggle.IsChecked == true,
                ExplicitReadGently = ReadGentlyToggle.IsChecked == true,
                UseGlobalReadPolicy = false
            },
            ArchivePolicySettingsCategory.StartupRefresh => _state with
            {
                StartupRefreshEnabled = StartupRefreshToggle.IsChecked == true,
                ExplicitStartupRefreshEnabled = StartupRefreshToggle.IsChecked == true,
                UseGlobalStartupRefresh = false
            },
            ArchivePolicySettingsCategory.OpenWriteAccess => _state with
            {
                OpenWriteEnabled = OpenWriteToggle.IsChecked == true,
                ExplicitOpenWriteEnabled = OpenWriteToggle.IsChecked == true,
                UseGlobalOpenWrite = false
            },
            _ => _state
        };
        await SaveProposedStateAsync(category, previous, proposed);
    }

    private async Task ApplyInheritanceChangeAsync(ArchivePolicySettingsCategory category)
    {
        if (_updating || _saving)
            return;

        var previous = _state;
        // Checking the box swaps in the global value; unchecking it brings back the remembered
        // explicit value. For example, with ExplicitReadGently true and GlobalReadGently false,
        // checking sets ReadGently to false, and unchecking sets it back to true.
        var proposed = category switch
        {
            ArchivePolicySettingsCategory.Checksums => GlobalDigestCheckBox.IsChecked == true
                ? _state with { UseGlobalDigestPolicy = true, DigestPolicy = _state.GlobalDigestPolicy }
                : _state with { UseGlobalDigestPolicy = false, DigestPolicy = _state.ExplicitDigestPolicy },
            ArchivePolicySettingsCategory.FileScope => GlobalFileScopeCheckBox.IsChecked == true
                ? _state with { UseGlobalFileScopePolicy = true, FileScopePolicy = _state.GlobalFileScopePolicy }
                : _state with { UseGlobalFileScopePolicy = false, FileScopePolicy = _state.ExplicitFileScopePolicy },
            ArchivePolicySettingsCategory.ContentReads => GlobalReadCheckBox.IsChecked == true
                ? _state with { UseGlobalReadPolicy = true, ReadGently = _state.GlobalReadGently }
                : _state with { UseGlobalReadPolicy = false, ReadGently = _state.ExplicitReadGently },
            ArchivePolicySettingsCategory.StartupRefresh => GlobalStartupRefreshCheckBox.IsChecked == true
                ? _state with { UseGlobalStartupRefresh = true, StartupRefreshEnabled = _state.GlobalStartupRefreshEnabled }
                : _state with { UseGlobalStartupRefresh = false, StartupRefreshEnabled = _state.ExplicitStartupRefreshEnabled },
            ArchivePolicySettingsCategory.OpenWriteAccess => GlobalOpenWriteCheckBox.IsChecked == true
                ? _state with { UseGlobalOpenWrite = true, OpenWriteEnabled = _state.GlobalOpenWriteEnabled }
                : _state with { UseGlobalOpenWrite = false, OpenWriteEnabled = _state.ExplicitOpenWriteEnabled },
            _ => _state
        };
        await SaveProposedStateAsync(category, previous, proposed);
    }

    private async Task SaveProposedStateAsync(ArchivePolicySettingsCategory category,
        ArchivePolicySettingsState previous, ArchivePolicySettingsState proposed)
    {
        // The control is disabled and shows the proposed state before the await, so the user sees
        // the edit immediately. Passing the current visibilities keeps the layout that the host
        // chose.
        _saving = true;
        IsEnabled = false;
        LoadState(proposed, GlobalDigestCheckBox.IsVisible, StartupRefreshCard.IsVisible);

        // Only checksum and file scope changes can be deferred; every other category is sent to
        // the callback.
        var deferred = category switch
        {
            ArchivePolicySettingsCategory.Checksums => DeferDigestChanges,
            ArchivePolicySettingsCategory.FileScope => DeferFileScopeChanges,
            _ => false
        };
        // Short-circuits: a deferred change or a missing callback counts as saved without calling
        // anything.
        var saved = deferred || SaveChangeAsync is null || await SaveChangeAsync(new ArchivePolicySettingsChange(category, proposed));
        if (saved && deferred)
        {
            // Since deferral only happens for Checksums or FileScope, the else branch means
            // FileScope.
            if (category == ArchivePolicySettingsCategory.Checksums)
            {
                _hasPendingDigestChange = true;
                DeferredDigestNotice.IsVisible = true;
            }
            else
            {
                _hasPendingFileScopeChange = true;
                DeferredFileScopeNotice.IsVisible = true;
            }
        }
        // A rejected change redraws the previous state, undoing the checkbox or toggle the user
        // just changed.
        LoadState(saved ? proposed : previous, GlobalDigestCheckBox.IsVisible, StartupRefreshCard.IsVisible);
        IsEnabled = true;
        _saving = false;
    }

    private void UpdateFileScopeSummary(FileScopePolicy policy)
    {
        // The format strings take the treatment label and the rule count as their single argument.
        FileScopeDefaultText.Text = string.Format(CultureInfo.CurrentCulture, UpdateFileScopeSummary_Default_Text, FormatTreatment(policy.DefaultTreatment));
        FileScopeRulesText.Text = string.Format(CultureInfo.CurrentCulture, UpdateFileScopeSummary_OrderedRules_Text, policy.Rules.Count);
    }

    private static ArchivePolicySettingsState Normalize(ArchivePolicySettingsState state) => state with
    {
        DigestPolicy = state.DigestPolicy.Normalize(),
        FileScopePolicy = state.FileScopePolicy.Normalize(),
        ExplicitDigestPolicy = state.ExplicitDigestPolicy.Normalize(),
        ExplicitFileScopePolicy = state.ExplicitFileScopePolicy.Normalize(),
        GlobalDigestPolicy = state.GlobalDigestPolicy.Normalize(),
        GlobalFileScopePolicy = state.GlobalFileScopePolicy.Normalize()
    };

    /// <summary>
    /// Any treatment without a label falls back to its enum name.
    /// </summary>
    private static string FormatTreatment(FileScopeTreatment treatment) => treatment switch
    {
        FileScopeTreatment.Protected => FormatTreatment_Protected_Text,
        FileScopeTreatment.InventoryOnly => FormatTreatment_InventoryOnly_Text,
        FileScopeTreatment.Excluded => FormatTreatment_Excluded_Text,
        _ => treatment.ToString()
    };
}
