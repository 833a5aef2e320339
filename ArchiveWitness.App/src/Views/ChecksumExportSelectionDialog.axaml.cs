/*
 * Lets the user choose which digest algorithms to export checksum manifests for, set a manifest
 * set name and optionally add a timestamp, while showing a live preview of the file names. Every
 * checkbox, the name box and the timestamp toggle re-run UpdatePreview. UpdatePreview validates
 * the name and lists one file name per checked algorithm. Next builds export options from the same
 * control state and closes with them, and Cancel closes with null.
 */
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ArchiveWitness.App.Views;

public sealed partial class ChecksumExportSelectionDialog : Window
{
    // Keep ordering aligned with displayed checkbox order
    private readonly IReadOnlyList<(FileDigestAlgorithm Algorithm, CheckBox CheckBox)> _choices;

    /// <summary>
    /// Captured once at construction, so the preview and the submitted options carry the same
    /// timestamp however long the dialog stays open.
    /// </summary>
    private readonly DateTimeOffset _timestampUtc = DateTimeOffset.UtcNow;

    public ChecksumExportSelectionDialog() : this(
        ArchiveWitness.App.Text.Tools_Checksums.ChecksumExportSelectionDialog_ExportChecksumFiles_Text,
        [FileDigestAlgorithm.Sha256],
        "archive-witness")
    {
    }

    public ChecksumExportSelectionDialog(
        string title,
        IReadOnlyList<FileDigestAlgorithm> selectedAlgorithms)
        : this(title, selectedAlgorithms, "archive-witness")
    {
    }

    public ChecksumExportSelectionDialog(
        string title,
        IReadOnlyList<FileDigestAlgorithm> selectedAlgorithms,
        string defaultManifestSetName)
    {
        InitializeComponent();

        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(selectedAlgorithms);

        Title = title;
        DialogTitle.Text = title;
        ManifestSetNameBox.Text = defaultManifestSetName;

        _choices =
        [
            (FileDigestAlgorithm.Blake3, Blake3CheckBox),
            (FileDigestAlgorithm.Sha256, Sha256CheckBox),
            (FileDigestAlgorithm.Sha512, Sha512CheckBox),
            (FileDigestAlgorithm.Sha1, Sha1CheckBox),
            (FileDigestAlgorithm.Md5, Md5CheckBox)
        ];

        // Values outside the enum are dropped and duplicates collapse, so each checkbox is checked
        // only if its algorithm was passed in.
        var selected = selectedAlgorithms
            .Where(Enum.IsDefined<FileDigestAlgorithm>)
            .ToHashSet();

        foreach (var (algorithm, checkBox) in _choices)
        {
            checkBox.IsChecked = selected.Contains(algorithm);
            checkBox.IsCheckedChanged += (_, _) => UpdatePreview();
        }

        ManifestSetNameBox.TextChanged += (_, _) => UpdatePreview();
        AppendTimestampCheckBox.IsCheckedChanged += (_, _) => UpdatePreview();

        CancelButton.Click += (_, _) => Close(null);
        NextButton.Click += (_, _) => Submit();

        UpdatePreview();
    }

    private void Submit()
    {
        // Output order follows AutomaticPreferenceRank, not checkbox order.
        var selectedAlgorithms = _choices
            .Where(choice => choice.CheckBox.IsChecked == true)
            .Select(choice => choice.Algorithm)
            .OrderBy(DigestAlgorithmPolicy.AutomaticPreferenceRank)
            .ToArray();

        try
        {
            Close(new ChecksumManifestExportOptions(
                selectedAlgorithms,
                ManifestSetNameBox.Text ?? string.Empty,
                AppendTimestampCheckBox.IsChecked == true,
                _timestampUtc).Normalize());
        }
        catch (ArgumentException exception)
        {
            // A rejected option keeps the dialog open and shows the message, with no result
            // returned.
            ValidationText.Text = exception.Message;
        }
    }

    private void UpdatePreview()
    {
        // Cleared on every edit, so a message from Submit disappears once the user changes
        // anything.
        ValidationText.Text = string.Empty;

        try
        {
            var baseName = ChecksumManifest.ValidateManifestSetName(ManifestSetNameBox.Text ?? string.Empty);
            if (AppendTimestampCheckBox.IsChecked == true)
            {
                // Adds a UTC stamp of the form yyyyMMdd-HHmmss with a literal trailing Z after a
                // hyphen.
                baseName += $"-{_timestampUtc.ToUniversalTime():yyyyMMdd-HHmmss'Z'}";
            }

            var previews = _choices
                .Where(choice => choice.CheckBox.IsChecked == true)
                .Select(choice => baseName + ChecksumManifest.GetFileExtension(choice.Algorithm))
                .ToArray();

            // With no algorithm checked, a prompt replaces the empty list.
            OutputPreviewText.Text = previews.Length == 0
                ? ArchiveWitness.App.Text.Tools_Checksums.UpdatePreview_SelectAtLeastOne_Text
                : string.Join(Environment.NewLine, previews);
        }
        catch (ArgumentException exception)
        {
            // An invalid set name replaces the whole preview with the validation message.
            OutputPreviewText.Text = exception.Message;
        }
    }
}
