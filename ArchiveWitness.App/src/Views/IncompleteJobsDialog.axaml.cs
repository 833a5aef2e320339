/*
 * Shows a dialog listing the given jobs, each as a checkbox that starts ticked and is wrapped in a
 * styled card. The constructor fills a job-id-to-checkbox map, and the primary button reads it
 * when clicked to close with the ids still ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ArchiveWitness.App.Services;
using AppText = ArchiveWitness.App.Text;

namespace ArchiveWitness.App.Views;

public sealed partial class IncompleteJobsDialog : Window
{
    private readonly Dictionary<Guid, CheckBox> _choices = [];

    /// <summary>
    /// Loads the XAML layout; the list constructor chains here so JobsPanel and the buttons exist
    /// before use.
    /// </summary>
    public IncompleteJobsDialog()
    {
        InitializeComponent();
    }

    public IncompleteJobsDialog(IReadOnlyList<IncompleteJobPromptItem> jobs) : this()
    {
        ArgumentNullException.ThrowIfNull(jobs);

        foreach (var job in jobs)
        {
            var checkBox = new CheckBox { IsChecked = true, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(new TextBlock { Text = job.Name, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            var progress = new TextBlock { Text = job.Progress };
            // The ! indexer binds to a dynamic resource, so the colour and size follow later
            // resource changes.
            progress[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondaryBrush");
            progress[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("CaptionFontSize");
            progress.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(progress);
            var message = new TextBlock { Text = job.CurrentMessage };
            message[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSubtleBrush");
            message[!TextBlock.FontSizeProperty] = new DynamicResourceExtension("CaptionFontSize");
            message.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(message);
            checkBox.Content = content;
            // If two jobs share an id, the later checkbox replaces the earlier one here, though
            // both cards are shown.
            _choices[job.JobId] = checkBox;
            var border = new Border { Padding = new Avalonia.Thickness(12) };
            border[!Border.BackgroundProperty] = new DynamicResourceExtension("ElevatedBackgroundBrush");
            border[!Border.BorderBrushProperty] = new DynamicResourceExtension("InterruptedJobBorderBrush");
            border.BorderThickness = new Avalonia.Thickness(1);
            border.CornerRadius = new Avalonia.CornerRadius(7);
            border.Child = checkBox;
            JobsPanel.Children.Add(border);
        }

        // IsChecked is a nullable bool, so only an explicit true counts. For example, with three
        // jobs and one unticked, the set holds two ids.
        PrimaryButton.Click += (_, _) => Close(new IncompleteJobPromptResult(
            true,
            _choices.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key).ToHashSet()));
        // A null result tells cancelling apart from confirming with every job unticked, which
        // still closes with an empty set.
        SecondaryButton.Click += (_, _) => Close(null);
    }
}
