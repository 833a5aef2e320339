/*
 * Computes file digests for chosen algorithms, or compares one file against a single expected
 * checksum taken from pasted text or from an entry in a checksum file. Three mode buttons decide
 * which panel is visible, and StartAsync reads that mode to build the algorithm list and the
 * optional expected value. StartAsync first asks a per-window session cache keyed by path, size
 * and UTC modification time. Otherwise it calls the service with progress and cancellation, and
 * ShowResult renders the outcome. A launch context, applied once the window opens, can prefill the
 * file, the pasted text or the checksum file, and can start the check automatically.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Themes;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace ArchiveWitness.App.Views;

/// <summary>Presents the modeless hasher and checksum-comparison window.</summary>
public sealed partial class AdHocVerificationWindow : Window
{
    /// <summary>
    /// One text serves as both the window title and the visible heading, both set in
    /// ConfigureControls.
    /// </summary>
    internal static readonly string WindowTitle = ArchiveWitness.App.Text.Tools_Checksums.WindowTitle_ChecksumTools_WindowTitle;

    /// <summary>
    /// Null only when the parameterless constructor was used on its own; StartAsync then returns
    /// without doing anything.
    /// </summary>
    private readonly AdHocVerificationService _service;
    /// <summary>
    /// Read once, by ApplyLaunchContextAsync, when the window first opens.
    /// </summary>
    private readonly AdHocVerificationLaunchContext? _launchContext;
    /// <summary>
    /// A new cache is created per window, so digests are reused only within this window's lifetime.
    /// </summary>
    private readonly AdHocVerificationSessionCache _sessionCache = new();
    /// <summary>
    /// Non-null only while a read is running, so StartAsync uses it as its busy flag; the Cancel
    /// button and closing the window signal it.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The last shown result, which CopyResultAsync copies from; it is reset to null when the file
    /// path text moves to another file.
    /// </summary>
    private AdHocVerificationResult? _result;
    private IReadOnlyList<ExpectedChecksumValue> _sidecarEntries = [];
    /// <summary>
    /// A checksum file whose name gives no algorithm: its 64-hex lines follow the algorithm choice,
    /// so changing the choice loads it again.
    /// </summary>
    private string? _sidecarFollowingAlgorithmChoice;

    /// <summary>Supports XAML tooling and manual dependency construction.</summary>
    public AdHocVerificationWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it reads and wires the named XAML controls.
        ConfigureControls();
        // SHA-256 is the preselection here; the injecting constructor chains to this one and then
        // overwrites it with its own defaults.
        ApplyDefaultAlgorithms([FileDigestAlgorithm.Sha256]);
    }

    /// <summary>Creates the manually injected Tools autonomous verification window.</summary>
    public AdHocVerificationWindow(
        AdHocVerificationService service,
        IReadOnlyList<FileDigestAlgorithm> defaultAlgorithms,
        AdHocVerificationLaunchContext? launchContext = null,
        IUsageTipsHost? usageTipsHost = null)
        : this()
    {
        // By the time this body runs, the chained constructor has already configured the controls
        // and checked SHA-256.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        ApplyDefaultAlgorithms(defaultAlgorithms);
        _launchContext = launchContext;
        // The launch context is applied only after the window opens; the usage-tips tour starts
        // once any automatic check has finished awaiting.
        Opened += async (_, _) =>
        {
            await ApplyLaunchContextAsync();
            UsageTipTours.ShowCategory(
                this,
                usageTipsHost,
                "checksum-tools",
                new UsageTipStep(FileSelectionCard, ArchiveWitness.App.Text.App_Onboarding.AdHocVerificationWindow_ChooseTheFileWhose_Text, false, false),
                new UsageTipStep(ModeSelectionCard, ArchiveWitness.App.Text.App_Onboarding.AdHocVerificationWindow_YouCanSimplyCalculate_Text, false, false));
        };
    }

    /// <summary>
    /// Sets the hash-mode checkboxes from a list, so each algorithm's box is checked exactly when
    /// the list contains it. Duplicates collapse in the set. If no defined value remains, SHA-256
    /// is used instead, so a list of [Md5, (FileDigestAlgorithm)99] checks only MD5, and an empty
    /// list checks only SHA-256.
    /// </summary>
    private void ApplyDefaultAlgorithms(IReadOnlyList<FileDigestAlgorithm> algorithms)
    {
        ArgumentNullException.ThrowIfNull(algorithms);
        // Values outside the enum are dropped before the empty check, so a list of only undefined
        // values still falls back to SHA-256.
        var defaults = algorithms.Where(Enum.IsDefined).ToHashSet();
        if (defaults.Count == 0)
        {
            defaults.Add(FileDigestAlgorithm.Sha256);
        }

        Blake3Box.IsChecked = defaults.Contains(FileDigestAlgorithm.Blake3);
        Sha256Box.IsChecked = defaults.Contains(FileDigestAlgorithm.Sha256);
        Sha512Box.IsChecked = defaults.Contains(FileDigestAlgorithm.Sha512);
        Sha1Box.IsChecked = defaults.Contains(FileDigestAlgorithm.Sha1);
        Md5Box.IsChecked = defaults.Contains(FileDigestAlgorithm.Md5);
    }

    private void ConfigureControls()
    {
        Title = WindowTitle;
        WindowHeadingText.Text = WindowTitle;
        // The index order is relied on by RequestedAmbiguousAlgorithm: 0 means no choice, 1 means
        // SHA-256, 2 means BLAKE3. Reordering these items would silently change which algorithm is used.
        AmbiguousAlgorithmBox.ItemsSource = new[] { ArchiveWitness.App.Text.Tools_Checksums.ConfigureControls_ChooseWhenNeeded_Text, "SHA-256", ArchiveWitness.App.Text.Tools_Checksums.ConfigureControls_Blake3_Text };
        AmbiguousAlgorithmBox.SelectedIndex = 0;
        HashModeButton.IsCheckedChanged += (_, _) => UpdateMode();
        PasteModeButton.IsCheckedChanged += (_, _) => UpdateMode();
        SidecarModeButton.IsCheckedChanged += (_, _) => UpdateMode();
        BrowseFileButton.Click += async (_, _) => await BrowseOrdinaryFileAsync();
        BrowseSidecarButton.Click += async (_, _) => await BrowseSidecarAsync();
        SidecarEntryBox.SelectionChanged += (_, _) => ApplySelectedSidecarEntry();
        // The reload happens only in checksum-file mode, and only for a file whose extension gave
        // no algorithm hint; otherwise changing the choice affects only later parsing.
        AmbiguousAlgorithmBox.SelectionChanged += async (_, _) =>
        {
            if (SidecarModeButton.IsChecked == true && _sidecarFollowingAlgorithmChoice is { } sidecar)
                await LoadSidecarAsync(sidecar);
        };
        StartButton.Click += async (_, _) => await StartAsync();
        // Only signals the token; StartAsync's finally block disposes the source and re-enables
        // the controls.
        CancelReadButton.Click += (_, _) => _cancellation?.Cancel();
        CopyButton.Click += async (_, _) => await CopyResultAsync();
        CloseButton.Click += (_, _) => Close();
        // Closing the window cancels any read still in progress, so hashing does not continue for
        // a window that is gone.
        Closed += (_, _) => _cancellation?.Cancel();
        // Any edit to the path, whether typed, browsed or resolved from a checksum entry, may
        // clear a result that no longer matches the file.
        FilePathBox.TextChanged += (_, _) => ClearResultWhenSourceChanges();
        // Called once at setup so panel visibility and the button label match the mode buttons'
        // initial state.
        UpdateMode();
    }

    private void UpdateMode()
    {
        HashOptionsPanel.IsVisible = HashModeButton.IsChecked == true;
        PastePanel.IsVisible = PasteModeButton.IsChecked == true;
        SidecarPanel.IsVisible = SidecarModeButton.IsChecked == true;
        // Pasted values and checksum files both may hold bare 64-hex values (SHA-256 or BLAKE3).
        AmbiguousAlgorithmRow.IsVisible = PastePanel.IsVisible || SidecarPanel.IsVisible;
        // The main button says "calculate" in hash mode and "check integrity" in either comparison
        // mode.
        StartButton.Content = PrimaryActionText(HashModeButton.IsChecked == true);
    }

    internal static string PrimaryActionText(bool calculateOnly)
    {
        return calculateOnly ? ArchiveWitness.App.Text.Tools_Checksums.PrimaryActionText_CalculateChecksums_Text : ArchiveWitness.App.Text.Tools_Checksums.PrimaryActionText_CheckIntegrity_Text;
    }

    /// <summary>
    /// Applies the launch context in a fixed order: file path, then pasted text, then the checksum
    /// file. Because checksum-file mode is set after paste mode, it is the last mode selected when
    /// both kinds of input are supplied. Launch errors replace any message set earlier and prevent
    /// the automatic start.
    /// </summary>
    private async Task ApplyLaunchContextAsync()
    {
        if (_launchContext is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(_launchContext.FilePath))
        {
            FilePathBox.Text = _launchContext.FilePath;
        }

        if (!string.IsNullOrWhiteSpace(_launchContext.ExpectedChecksumText))
        {
            PasteModeButton.IsChecked = true;
            ExpectedTextBox.Text = _launchContext.ExpectedChecksumText;
        }

        var sidecarLoaded = false;
        if (!string.IsNullOrWhiteSpace(_launchContext.ChecksumFilePath))
        {
            SidecarModeButton.IsChecked = true;
            // True only when the checksum file parsed to exactly one entry and the path box then
            // names an existing file.
            sidecarLoaded = await LoadSidecarAsync(_launchContext.ChecksumFilePath);
        }
        else if (_launchContext.FindChecksumFile && !string.IsNullOrWhiteSpace(_launchContext.FilePath))
        {
            SidecarModeButton.IsChecked = true;
            // A single conventional checksum file beside the target is loaded. Zero or several
            // candidates leave the choice to the user, with a message explaining why.
            var candidates = SidecarTargetResolver.FindConventionalSidecars(_launchContext.FilePath);
            if (candidates.Count == 1)
            {
                sidecarLoaded = await LoadSidecarAsync(candidates[0]);
            }
            else if (candidates.Count == 0)
            {
                ValidationText.Text = ArchiveWitness.App.Text.Tools_Checksums.ApplyLaunchContextAsync_NoSameNamedChecksum_Text;
            }
            else
            {
                ValidationText.Text = ArchiveWitness.App.Text.Tools_Checksums.ApplyLaunchContextAsync_SeveralSameNamedChecksum_Text;
            }
        }

        // Errors are checked after loading, so their text overwrites any checksum-file message,
        // and the method returns before any automatic start.
        if (_launchContext.Errors.Count > 0)
        {
            ValidationText.Text = string.Join(
                Environment.NewLine,
                _launchContext.Errors.Select(ArchiveWitness.App.Text.OperationNoticeText.Render));
            return;
        }

        // Only a file path was given, with no checksum source and no search, so the file is simply
        // hashed with the checked algorithms.
        var autonomousFile = !string.IsNullOrWhiteSpace(_launchContext.FilePath)
            && string.IsNullOrWhiteSpace(_launchContext.ChecksumFilePath)
            && string.IsNullOrWhiteSpace(_launchContext.ExpectedChecksumText)
            && !_launchContext.FindChecksumFile;
        var pastedStartInstruction = !string.IsNullOrWhiteSpace(_launchContext.FilePath)
            && !string.IsNullOrWhiteSpace(_launchContext.ExpectedChecksumText);
        // Example: a path plus FindChecksumFile with one candidate holding one entry starts at
        // once; if that candidate holds two entries, sidecarLoaded is false and the user must pick
        // one first.
        if (autonomousFile || pastedStartInstruction || sidecarLoaded)
        {
            await StartAsync();
        }
    }

    private async Task BrowseOrdinaryFileAsync()
    {
        var path = await PickFileAsync(ArchiveWitness.App.Text.Tools_Checksums.BrowseOrdinaryFileAsync_ChooseAFileTo_Text, [FilePickerFileTypes.All]);
        if (path is not null)
        {
            // Setting the text fires TextChanged, which clears any result shown for a different
            // file.
            FilePathBox.Text = path;
        }
    }

    private async Task BrowseSidecarAsync()
    {
        // Patterns come from text resources; the all-files type is also offered so checksum files
        // with other names can be chosen.
        var sidecar = new FilePickerFileType(ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_ChecksumFiles_Text)
        {
            Patterns = [ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_B3_Text, ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_Blake3_Text, ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_Md5_Text, ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_Sha1_Text, ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_Sha256_Text, ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_Sha512_Text, ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_Txt_Text]
        };
        var path = await PickFileAsync(ArchiveWitness.App.Text.Tools_Checksums.BrowseSidecarAsync_ChooseAChecksumFile_Text, [sidecar, FilePickerFileTypes.All]);
        if (path is not null)
        {
            await LoadSidecarAsync(path);
        }
    }

    /// <summary>
    /// Returns the local path of the one picked file, or null when picking is unsupported, the user
    /// cancels, or the item has no local path. The picker opens in the folder of the current path
    /// text when that folder exists.
    /// </summary>
    private async Task<string?> PickFileAsync(string title, IReadOnlyList<FilePickerFileType> types)
    {
        if (!StorageProvider.CanOpen)
        {
            // The user sees the reason in the validation area rather than getting a silent no-op.
            ValidationText.Text = ArchiveWitness.App.Text.Tools_Checksums.PickFileAsync_ThisPlatformDoesNot_Text;
            return null;
        }

        IStorageFolder? start = null;
        var current = FilePathBox.Text?.Trim();
        if (!string.IsNullOrWhiteSpace(current))
        {
            var parent = Path.GetDirectoryName(current);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                // If no folder is found, start stays null and the picker uses its own default
                // location.
                start = await StorageProvider.TryGetFolderFromPathAsync(parent);
            }
        }

        var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = types,
            SuggestedStartLocation = start
        });
        // An empty selection (cancelled dialog) gives null through FirstOrDefault.
        return selected.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Reads, parses and shows a checksum file, fills the entry list, and applies the first entry,
    /// which can set the target path. Returns true only when there is exactly one entry and the
    /// path box names an existing file, which is the condition ApplyLaunchContextAsync uses to
    /// start automatically. Read, access and parse failures are shown as the validation message and
    /// give false; other exceptions propagate.
    /// </summary>
    private async Task<bool> LoadSidecarAsync(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A checksum sidecar is metadata: bound it before reading so a
            // wrongly-chosen archive can't load whole.
            if (!info.Exists || info.Length > 100L * 1024 * 1024)
            {
                throw new IOException(ArchiveWitness.App.Text.Tools_Checksums.LoadSidecarAsync_TheChecksumFileIs_Text);
            }

            var content = await File.ReadAllTextAsync(path);
            // The sidecar extension only supplies a hint for the algorithm. It is passed to the
            // parser, which is left to resolve any ambiguity. A name without one (SHA256SUMS)
            // takes the bare 64-hex choice.
            var guessed = ExpectedChecksumParser.InferAlgorithmFromSidecarExtension(info.Extension);
            // Only hint-less files are remembered for reloading, and a hinted file clears any
            // earlier one, so changing the algorithm choice never reloads a file whose extension
            // fixed the algorithm.
            _sidecarFollowingAlgorithmChoice = guessed is null ? path : null;
            var parsed = ExpectedChecksumParser.Parse(content, guessed ?? RequestedAmbiguousAlgorithm());
            if (!parsed.IsValid)
            {
                // When the only problem is a bare 64-hex value with no chosen algorithm, the user
                // is asked to choose; otherwise every parse error is listed, one per line.
                throw new FormatException(parsed.Requires64HexAlgorithmChoice
                    ? ArchiveWitness.App.Text.Tools_Checksums.LoadSidecarAsync_TheChecksumAlgorithmIs_Text
                    : string.Join(
                    Environment.NewLine,
                    parsed.Errors.Select(ArchiveWitness.App.Text.OperationNoticeText.Render)));
            }

            // Set before applying the entry, because ApplySelectedSidecarEntry resolves the
            // entry's target relative to this path and returns early when it is blank.
            SidecarPathBox.Text = info.FullName;
            _sidecarEntries = parsed.Values;
            SidecarEntryBox.ItemsSource = parsed.Values.Select(v =>
                new SidecarEntryOption(v)).ToArray();
            // The first entry is preselected, and the explicit call below applies it so the target
            // path is resolved.
            SidecarEntryBox.SelectedIndex = 0;
            ValidationText.Text = string.Empty;
            ApplySelectedSidecarEntry();
            // Evaluated after the entry was applied, so a path resolved from the checksum file
            // counts here.
            return parsed.Values.Count == 1 && File.Exists(FilePathBox.Text?.Trim());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            ValidationText.Text = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// The index order of ConfigureControls: 0 means no choice, 1 SHA-256, 2 BLAKE3.
    /// </summary>
    private FileDigestAlgorithm? RequestedAmbiguousAlgorithm() => AmbiguousAlgorithmBox.SelectedIndex switch
    {
        1 => FileDigestAlgorithm.Sha256,
        2 => FileDigestAlgorithm.Blake3,
        _ => null
    };

    /// <summary>
    /// Resolves the selected entry's target file relative to the checksum file. It shows the
    /// resolver's notice and, only when resolution succeeds, replaces the file path, which can in
    /// turn clear an older result.
    /// </summary>
    private void ApplySelectedSidecarEntry()
    {
        if (SidecarEntryBox.SelectedItem is not SidecarEntryOption option || string.IsNullOrWhiteSpace(SidecarPathBox.Text))
        {
            return;
        }

        var resolutions = SidecarTargetResolver.Resolve(SidecarPathBox.Text, new[] { option.Value });
        // One entry is passed in, so exactly one resolution is expected; any other count is
        // treated as an internal error and thrown.
        if (resolutions.Count != 1)
        {
            throw new InvalidOperationException(ArchiveWitness.App.Text.Tools_Checksums.ApplySelectedSidecarEntry_OneSidecarEntryWas_Text);
        }

        var resolution = resolutions[0];
        SidecarResolutionText.Text = ArchiveWitness.App.Text.OperationNoticeText.Render(resolution.Notice);
        if (resolution.IsResolved)
        {
            FilePathBox.Text = resolution.TargetPath;
        }
    }

    /// <summary>
    /// Validates the inputs for the current mode, serves a cached result when the file version
    /// matches, or else runs the service read with progress and cancellation. Returns early while a
    /// read is already running or when no service was injected.
    /// </summary>
    private async Task StartAsync()
    {
        if (_service is null || _cancellation is not null)
        {
            return;
        }

        ValidationText.Text = string.Empty;
        var path = FilePathBox.Text?.Trim() ?? string.Empty;
        // File.Exists is false for directories and for blank paths, so both get the "choose an
        // existing file" message.
        if (!File.Exists(path))
        {
            ValidationText.Text = ArchiveWitness.App.Text.Tools_Checksums.StartAsync_ChooseAnExistingOrdinary_Text;
            return;
        }

        FileDigestValue? expected = null;
        FileDigestAlgorithm[] algorithms;
        if (PasteModeButton.IsChecked == true)
        {
            var parsed = ExpectedChecksumParser.Parse(ExpectedTextBox.Text ?? string.Empty, RequestedAmbiguousAlgorithm());
            // Pasted comparison needs exactly one value: text that parses validly into two values
            // has no errors, so it gets the "exactly one" message instead of a parse error.
            if (!parsed.IsValid || parsed.Values.Count != 1)
            {
                ValidationText.Text = parsed.Requires64HexAlgorithmChoice
                    ? ArchiveWitness.App.Text.Tools_Checksums.StartAsync_ChooseSha256Or_Text
                    : parsed.Errors.Count == 0
                        ? ArchiveWitness.App.Text.Tools_Checksums.StartAsync_PastedComparisonRequiresExactly_Text
                        : string.Join(
                        Environment.NewLine,
                        parsed.Errors.Select(ArchiveWitness.App.Text.OperationNoticeText.Render));
                return;
            }

            expected = parsed.Values[0].Checksum;
            // A comparison hashes only the expected value's algorithm, whatever boxes are checked
            // in hash mode.
            algorithms = [expected.Algorithm];
        }
        else if (SidecarModeButton.IsChecked == true)
        {
            if (SidecarEntryBox.SelectedItem is not SidecarEntryOption option)
            {
                ValidationText.Text = ArchiveWitness.App.Text.Tools_Checksums.StartAsync_ChooseAndParseA_Text;
                return;
            }

            expected = option.Value.Checksum;
            algorithms = [expected.Algorithm];
        }
        else
        {
            // Hash mode uses the checked boxes, with no expected value, so the result can only be
            // calculated and never matched.
            algorithms = SelectedAlgorithms();
            if (algorithms.Length == 0)
            {
                ValidationText.Text = ArchiveWitness.App.Text.Tools_Checksums.StartAsync_ChooseAtLeastOne_Text;
                return;
            }
        }

        // A version-keyed cache reuses digests calculated for the same
        // unchanged file (path, size and UTC modification time).
        var startInfo = new FileInfo(path);
        var fileVersion = GetFileVersion(startInfo);
        if (_sessionCache.TryCreateResult(fileVersion, algorithms, expected, out var reusedResult))
        {
            _result = reusedResult;
            ShowResult(reusedResult);
            return;
        }

        // Assigned before any awaiting, so a second click or launch start during the read hits the
        // busy guard.
        _cancellation = new CancellationTokenSource();
        SetReading(true);
        // Progress<T> runs this callback on the context captured here, so updating controls is
        // allowed. Maximum is at least 1, so an empty file does not give the bar a zero range.
        var progress = new Progress<HashProgress>(value =>
        {
            ReadProgressBar.Maximum = Math.Max(1, value.TotalBytes);
            ReadProgressBar.Value = value.BytesRead;
            ProgressText.Text = string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.Tools_Checksums.StartAsync_ReadOf_Text,
                FormatSize(value.BytesRead),
                FormatSize(value.TotalBytes));
        });
        try
        {
            _result = await _service.VerifyAsync(new AdHocVerificationRequest(path, algorithms, expected), progress, _cancellation.Token);
            // The version is read again after hashing. The result is cached only if the file still
            // exists with the hashed size and the modification time seen before the read, so a file
            // that changed during the read is less likely to be stored under its new version.
            var completedInfo = new FileInfo(path);
            completedInfo.Refresh();
            if (completedInfo.Exists && completedInfo.Length == _result.Size
                && completedInfo.LastWriteTimeUtc == startInfo.LastWriteTimeUtc)
            {
                _sessionCache.Store(GetFileVersion(completedInfo), _result);
            }

            ShowResult(_result);
        }
        finally
        {
            // The finally block runs even if VerifyAsync throws, so the busy flag is always
            // cleared and the buttons are restored.
            _cancellation.Dispose();
            _cancellation = null;
            SetReading(false);
        }
    }

    /// <summary>
    /// The order is fixed: BLAKE3, SHA-256, SHA-512, SHA-1, MD5, however the boxes were clicked;
    /// with SHA-1 and BLAKE3 checked the result is [Blake3, Sha1].
    /// </summary>
    private FileDigestAlgorithm[] SelectedAlgorithms()
    {
        return new[]
        {
            (Blake3Box.IsChecked == true, FileDigestAlgorithm.Blake3),
            (Sha256Box.IsChecked == true, FileDigestAlgorithm.Sha256),
            (Sha512Box.IsChecked == true, FileDigestAlgorithm.Sha512),
            (Sha1Box.IsChecked == true, FileDigestAlgorithm.Sha1),
            (Md5Box.IsChecked == true, FileDigestAlgorithm.Md5)
        }.Where(value => value.Item1).Select(value => value.Item2).ToArray();
    }

    /// <summary>
    /// Renders the heading, its tone, a block of aligned label and value rows, and a status line.
    /// </summary>
    private void ShowResult(AdHocVerificationResult result)
    {
        var reused = result.ReusedChecksums;

        // Comparison wording is used when the result carries an expected checksum, which matters
        // only for the "unable" heading.
        ResultHeadingText.Text = ResultHeading(result.State, result.ExpectedChecksum is not null);
        StatusAppearance.SetTone(
            ResultHeadingBorder,
            result.State switch
            {
                AdHocVerificationState.Match => StatusTone.Good,
                AdHocVerificationState.Mismatch => StatusTone.Problem,
                _ => StatusTone.None
            });

        // The three fixed rows are always present; the expected, calculated and diagnostic rows
        // are appended after them.
        var rows = new List<(string Label, string Value)>(3)
        {
            (ArchiveWitness.App.Text.Tools_Checksums.ShowResult_File_Text, result.FilePath),
            (ArchiveWitness.App.Text.Tools_Checksums.ShowResult_Size_Text, FormatSize(result.Size)),
            (ArchiveWitness.App.Text.Tools_Checksums.ShowResult_Elapsed_Text, reused ? ArchiveWitness.App.Text.Tools_Checksums.ShowResult_ReusedCachedCalculation_Text : $"{result.Elapsed.TotalSeconds:N2} s")
        };
        if (result.ExpectedChecksum is not null)
        {
            rows.Add((string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.Tools_Checksums.ShowResult_Expected_Text, FormatAlgorithm(result.ExpectedChecksum.Algorithm)), result.ExpectedChecksum.Value));
        }

        rows.AddRange(result.CalculatedChecksums.Select(value =>
            (string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.Tools_Checksums.ShowResult_Calculated_Text, FormatAlgorithm(value.Algorithm)), value.Value)));
        if (!string.IsNullOrWhiteSpace(result.Diagnostic))
        {
            rows.Add((ArchiveWitness.App.Text.Tools_Checksums.ShowResult_Diagnostic_Text, result.Diagnostic));
        }

        // Never empty because of the three fixed rows; labels are padded to the longest, so with
        // labels of 4 and 7 characters the shorter gets 3 spaces and the colons line up.
        var labelWidth = rows.Max(value => value.Label.Length);
        ResultDetailsText.Text = string.Join(
            Environment.NewLine,
            rows.Select(value => $"{value.Label.PadRight(labelWidth)} : {value.Value}"));
        // Copy needs at least one calculated value; a cancelled or failed read may have none.
        CopyButton.IsEnabled = result.CalculatedChecksums.Count > 0;
        // A reused result reports reuse whatever its state; otherwise the message follows the
        // state, with an empty expected checksum choosing calculation wording over integrity
        // wording.
        ProgressText.Text = reused
            ? ArchiveWitness.App.Text.Tools_Checksums.ShowResult_ReusedAnEarlierCalculation_Text
            : result.State switch
            {
                AdHocVerificationState.Mismatch => ArchiveWitness.App.Text.Tools_Checksums.ShowResult_TheFileWasRead_Text,
                AdHocVerificationState.UnableToVerify => result.ExpectedChecksum is null
                    ? ArchiveWitness.App.Text.Tools_Checksums.ShowResult_ChecksumCalculationCouldNot_Text
                    : ArchiveWitness.App.Text.Tools_Checksums.ShowResult_IntegrityCheckCouldNot_Text,
                AdHocVerificationState.Cancelled => ArchiveWitness.App.Text.Tools_Checksums.ShowResult_ReadCancelledNoArchive_Text,
                _ => ArchiveWitness.App.Text.Tools_Checksums.ShowResult_FinishedNoArchiveWas_Text
            };
    }

    /// <summary>
    /// Clears the result and resets the display only when the trimmed path differs from the
    /// result's path, ignoring case, so "C:\A.iso " against "c:\a.iso" keeps it.
    /// </summary>
    private void ClearResultWhenSourceChanges()
    {
        if (_result is not null && !string.Equals(FilePathBox.Text?.Trim(), _result.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            _result = null;
            ResultHeadingText.Text = string.Empty;
            StatusAppearance.SetTone(ResultHeadingBorder, StatusTone.None);
            ResultDetailsText.Text = string.Empty;
            CopyButton.IsEnabled = false;
            ReadProgressBar.Value = 0;
            ProgressText.Text = ArchiveWitness.App.Text.Tools_Checksums.ClearResultWhenSourceChanges_Ready_Text;
        }
    }

    /// <summary>
    /// Maps a state to the heading text. Match, Mismatch, Hashed and Cancelled have fixed texts;
    /// every other state reads as "unable to check" in comparison mode and "unable to calculate"
    /// otherwise.
    /// </summary>
    internal static string ResultHeading(AdHocVerificationState state, bool comparisonMode)
    {
        return state switch
        {
            AdHocVerificationState.Match => ArchiveWitness.App.Text.Tools_Checksums.ResultHeading_Match_Text,
            AdHocVerificationState.Mismatch => ArchiveWitness.App.Text.Tools_Checksums.ResultHeading_Mismatch_Text,
            AdHocVerificationState.Hashed => ArchiveWitness.App.Text.Tools_Checksums.ResultHeading_Calculated_Text,
            AdHocVerificationState.Cancelled => "CANCELLED",
            _ => comparisonMode ? ArchiveWitness.App.Text.Tools_Checksums.ResultHeading_UnableToCheck_Text : ArchiveWitness.App.Text.Tools_Checksums.ResultHeading_UnableToCalculate_Text
        };
    }

    private static AdHocFileVersion GetFileVersion(FileInfo info)
    {
        // The window remains modeless. A concurrent target rename, replacement
        // or truncation must not retain a stale cached result for the new bytes.
        info.Refresh();
        if (!info.Exists)
        {
            throw new FileNotFoundException(ArchiveWitness.App.Text.Tools_Checksums.GetFileVersion_TheSelectedFileIs_Text, info.FullName);
        }

        // SpecifyKind marks the time as UTC, so the offset is zero and equal modification times
        // compare equal in the cache key.
        return new AdHocFileVersion(
            info.FullName,
            info.Length,
            new DateTimeOffset(DateTime.SpecifyKind(info.LastWriteTimeUtc, DateTimeKind.Utc)));
    }

    /// <summary>
    /// Copies one line per calculated value in the form "SHA-256 &lt;hex&gt;", joined with the
    /// platform line break.
    /// </summary>
    private async Task CopyResultAsync()
    {
        // Without a result or an available clipboard, nothing is copied and no message is shown.
        if (_result is null || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            return;
        }

        await clipboard.SetTextAsync(string.Join(
            Environment.NewLine,
            _result.CalculatedChecksums.Select(value => $"{FormatAlgorithm(value.Algorithm)} {value.Value}")));
    }

    /// <summary>
    /// While reading, only Cancel is enabled among these buttons, so no new start or browse can
    /// begin until the read ends.
    /// </summary>
    private void SetReading(bool reading)
    {
        StartButton.IsEnabled = !reading;
        CancelReadButton.IsEnabled = reading;
        BrowseFileButton.IsEnabled = !reading;
        BrowseSidecarButton.IsEnabled = !reading;
    }

    /// <summary>
    /// Wraps a parsed entry so the entry list shows algorithm, target and value; a null relative
    /// path is shown as the conventional sibling file.
    /// </summary>
    private sealed record SidecarEntryOption(ExpectedChecksumValue Value)
    {
        public override string ToString()
            => $"{FormatAlgorithm(Value.Checksum.Algorithm)} — {Value.RelativePath ?? ArchiveWitness.App.Text.Tools_Checksums.ToString_ConventionalSibling_Text} — {Value.Checksum.Value}";
    }

    /// <summary>
    /// Algorithms without a mapped display name fall back to the enum member name.
    /// </summary>
    private static string FormatAlgorithm(FileDigestAlgorithm algorithm)
    {
        return algorithm switch
        {
            FileDigestAlgorithm.Blake3 => ArchiveWitness.App.Text.Tools_Checksums.FormatAlgorithm_Blake3_Text,
            FileDigestAlgorithm.Sha256 => "SHA-256",
            FileDigestAlgorithm.Sha512 => "SHA-512",
            FileDigestAlgorithm.Sha1 => "SHA-1",
            FileDigestAlgorithm.Md5 => ArchiveWitness.App.Text.Tools_Checksums.FormatAlgorithm_Md5_Text,
            _ => algorithm.ToString()
        };
    }

    /// <summary>
    /// Divides by 1024 up to TiB, so 1536 gives "1.5 KiB" and 2^50 bytes gives "1024.0 TiB"; below
    /// 1024 the exact byte count is formatted instead.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] suffixes = { ArchiveWitness.App.Text.Tools_Checksums.FormatSize_B_Text, ArchiveWitness.App.Text.Tools_Checksums.FormatSize_Kib_Text, ArchiveWitness.App.Text.Tools_Checksums.FormatSize_Mib_Text, ArchiveWitness.App.Text.Tools_Checksums.FormatSize_Gib_Text, ArchiveWitness.App.Text.Tools_Checksums.FormatSize_Tib_Text };
        double value = Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0 ? string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.Tools_Checksums.FormatSize_B_Text_Variant2, bytes) : $"{value:N1} {suffixes[index]}";
    }
}
