/*
 * A dialog that lets the user pick which timestamp a manifest import should use. The constructor
 * resolves the stored selection to a source to preselect. It then adds one radio button per
 * available time through AddOption: the stated-in-file and filename times only when present, and
 * the Modified, Created and Custom options always. Validate runs after every text edit or radio
 * toggle to enable the custom box and the Apply button. Apply closes the dialog with a
 * ManifestTimeSelection, and Cancel closes it without one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ArchiveWitness.App.Text;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

/// <summary>
/// Choose which file timestamp a manifest import should use.
/// </summary>
public sealed partial class ManifestImportTimeDialog : Window
{
    /// <summary>
    /// Pairs each source with its radio button in the order they were added, which is also the
    /// display order; Validate and Apply_Click scan this list to find the checked option.
    /// </summary>
    private readonly List<(ManifestTimeSource Source, RadioButton Radio)> _options = [];

    /// <summary>Initializes a blank dialog for XAML tooling.</summary>
    public ManifestImportTimeDialog() => InitializeComponent();

    /// <summary>Shows every available time for comparison.</summary>
    public ManifestImportTimeDialog(ManifestTimeChoices choices, ManifestTimeSelection current)
        : this()
    {
        ManifestTimeSource selected;
        try
        {
            // Resolve can throw ArgumentException, for example when the stored selection cannot be
            // resolved against these choices.
            selected = choices.Resolve(current).Source;
        }
        catch (ArgumentException)
        {
            // An unresolvable stored selection falls back to whatever Modified resolves to, so the
            // dialog still opens with a time preselected.
            selected = choices.Resolve(new ManifestTimeSelection(ManifestTimeSource.Modified)).Source;
        }

        // The stated and filename options appear only when the choices carry those times, so a
        // file without them shows three options.
        if (choices.StatedUtc is { } stated)
        {
            AddOption(ManifestTimeSource.StatedInFile,
                Comparison_ManifestImport.ManifestImportTimeDialog_TimeStatedExplicitlyIn_Text, stated,
                ref selected);
        }

        if (choices.FilenameUtc is { } filename)
        {
            AddOption(ManifestTimeSource.Filename,
                Comparison_ManifestImport.ManifestImportTimeDialog_TimestampIdentifiedInThe_Text, filename,
                ref selected);
        }

        AddOption(ManifestTimeSource.Modified,
            Comparison_ManifestImport.ManifestImportTimeDialog_TimeTheFileWas_Text, choices.ModifiedUtc,
            ref selected);
        AddOption(ManifestTimeSource.Created,
            Comparison_ManifestImport.ManifestImportTimeDialog_TimeTheFileWas_Text_Variant2, choices.CreatedUtc,
            ref selected);
        // Custom has no fixed value, so its label ends in a bare colon and the time comes from the
        // text box.
        AddOption(ManifestTimeSource.Custom, Comparison_ManifestImport.ManifestImportTimeDialog_CustomTime_Text, null,
            ref selected);

        // The custom box is prefilled with the stored custom time, or else the Modified default,
        // in local time with its offset.
        CustomTime.Text = (current.CustomTimeUtc
                           ?? choices.Resolve(new ManifestTimeSelection(ManifestTimeSource.Modified))
                               .Utc).ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        ToolTip.SetTip(CustomTime,
            Comparison_ManifestImport.ManifestImportTimeDialog_EnterAnIsoTimestamp_Text);

        // Handlers are attached last and Validate runs once, so the initial enabled states match
        // the preselected option.
        CustomTime.TextChanged += (_, _) => Validate();
        Cancel.Click += (_, _) => Close();
        Apply.Click += (_, _) => Apply_Click();
        Validate();
    }

    private void Validate()
    {
        var custom = _options.Any(option => option.Source == ManifestTimeSource.Custom
                                            && option.Radio.IsChecked == true);
        CustomTime.IsEnabled = custom;
        // The text is parsed even when Custom is not selected, but the result only matters when it
        // is. With Modified checked, unparsable text still gives ok = true and no error.
        var valid = ManifestTimePolicy.TryParseCustom(CustomTime.Text ?? "",
            out var parsed);
        var ok = !custom || valid;
        ParsedTime.Text = custom && valid
            ? string.Format(CultureInfo.CurrentCulture, Comparison_ManifestImport.Validate_InterpretedAs_Text, parsed.ToLocalTime())
            : "";
        ErrorText.Text = ok ? "" : Comparison_ManifestImport.Validate_EnterAValidDate_Text;
        // Apply also needs some option checked, which stays false if the preselected source
        // matched none of the added buttons.
        Apply.IsEnabled = ok && _options.Any(option => option.Radio.IsChecked == true);
    }

    private void Apply_Click()
    {
        // Validation is repeated so a click cannot act on state that changed since the last check.
        Validate();
        if (!Apply.IsEnabled)
        {
            return;
        }

        // The shared GroupName allows at most one checked radio, and the enabled check guarantees
        // at least one, so Single finds exactly one.
        var source = _options.Single(option => option.Radio.IsChecked == true).Source;
        // A custom time is passed only for the Custom source; every other source gets null, and
        // the text is parsed again to obtain the value.
        Close(new ManifestTimeSelection(source,
            source == ManifestTimeSource.Custom
            && ManifestTimePolicy.TryParseCustom(CustomTime.Text ?? "", out var custom)
                ? custom
                : null));
    }

    private void AddOption(ManifestTimeSource source, string label, DateTimeOffset? value,
        ref ManifestTimeSource selected)
    {
        var option = new RadioButton
        {
            GroupName = Comparison_ManifestImport.ManifestImportTimeDialog_Importtime_GroupName,
            IsChecked = source == selected,
            Content = new TextBlock
            {
                Text = label + (value is { } time
                    ? $": {time.ToLocalTime():yyyy-MM-dd HH:mm:ss zzz}"
                    : ":"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            }
        };
        _options.Add((source, option));
        TimeOptions.Children.Add(option);
        // The handler is attached after IsChecked is set in the initializer, so building the
        // option does not trigger Validate.
        option.IsCheckedChanged += (_, _) => Validate();
    }
}
