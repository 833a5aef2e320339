/*
 * Builds in code the control tree for one job entry: a bordered card whose text, progress bar,
 * button visibility, enabled state and tooltips are bound by path to properties of whatever
 * DataContext the card receives, so the same tree follows changes on the job object. The layout is
 * a five-row grid, with nested grids for the progress bar and its figures. Each button's Click
 * goes to a window handler, and the two Details buttons share OnJobSummaryClick. Which of those
 * two is visible comes from the resources ShowInlineJobDetails and ShowFooterJobDetails, not from
 * the job.
 */
using ArchiveWitness.App.Themes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
    // Job card: title and status, source, optional message, progress with figures, and the job's actions.
    private Control BuildJobCard()
    {
        // The Border is the returned root, so a DataContext set on it or inherited from its
        // container flows to every binding below, none of which names a Source.
        var card = new Border();
        card.Classes.Add("record-card");
        // The card's tone is bound to an attached property instead of a class, so status colouring
        // follows the job's Appearance without rebuilding the card.
        card.Bind(StatusAppearance.ToneProperty, new Binding("Appearance"));

        // Rows run title/status, source, message, progress, actions. The message row is Auto, so
        // it collapses when HasMediaFileProgress hides it.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        card.Child = layout;

        // The title sits in the star column and trims with an ellipsis, so a long name gives way
        // before the status text; the tooltip still shows the full name.
        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(ToolTip.TipProperty, new Binding("Name"));
        layout.Children.Add(title);

        // Column 1 is Auto, so the status keeps its full width and only the title is squeezed.
        var status = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding("DisplayState"));
        status.Classes.Add("job-metric");
        layout.Children.Add(status);

        // The source path spans both columns, trims, and repeats itself in a tooltip so the full
        // path stays readable.
        var source = new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetRow(source, 1);
        Grid.SetColumnSpan(source, 2);
        source.Bind(TextBlock.TextProperty, new Binding("CurrentFile"));
        source.Classes.Add("muted");
        source.Bind(ToolTip.TipProperty, new Binding("CurrentFile"));
        layout.Children.Add(source);

        var message = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetRow(message, 2);
        Grid.SetColumnSpan(message, 2);
        message.Bind(TextBlock.TextProperty, new Binding("MediaFileProgressText"));
        message.Bind(Visual.IsVisibleProperty, new Binding("HasMediaFileProgress"));
        message.Classes.Add("muted");
        // GetResourceObservable re-applies the font size whenever the CaptionFontSize resource
        // changes, such as on a theme swap, instead of reading it once.
        message.Bind(TextBlock.FontSizeProperty, message.GetResourceObservable("CaptionFontSize"));
        message.Bind(ToolTip.TipProperty, new Binding("MediaFileProgressText"));
        layout.Children.Add(message);

        // The star column holds the bar and its figures, and the Auto column holds the inline
        // Details button, so the bar narrows by that button's width only when it is shown.
        var progressRow = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        Grid.SetRow(progressRow, 3);
        Grid.SetColumnSpan(progressRow, 2);
        layout.Children.Add(progressRow);

        var progressStack = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        progressRow.Children.Add(progressStack);

        // With a range of 0 to 100, ProgressPercent is read as a percentage: 42.5 fills 42.5% of
        // the bar. While IsIndeterminate is true, the bar animates and ignores the value.
        var progress = new ProgressBar
        {
            Margin = new Thickness(0, 0, 0, 4),
            Minimum = 0,
            Maximum = 100,
        };
        progress.Bind(ProgressBar.ValueProperty, new Binding("ProgressPercent"));
        progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsIndeterminate"));
        progressStack.Children.Add(progress);

        // Progress takes the star column and trims, while Throughput and Eta sit in right-aligned
        // Auto columns, so speed and remaining time are never cut.
        var figures = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetRow(figures, 1);
        figures.Classes.Add("job-progress");
        progressStack.Children.Add(figures);

        var progressText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        progressText.Bind(TextBlock.TextProperty, new Binding("Progress"));
        progressText.Classes.Add("job-metric");
        figures.Children.Add(progressText);

        var speedText = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(speedText, 1);
        speedText.Bind(TextBlock.TextProperty, new Binding("Throughput"));
        speedText.Classes.Add("job-metric");
        figures.Children.Add(speedText);

        var remainingText = new TextBlock { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(remainingText, 2);
        remainingText.Bind(TextBlock.TextProperty, new Binding("Eta"));
        remainingText.Classes.Add("job-metric");
        figures.Children.Add(remainingText);

        // This button and footerDetails further down share the label, tooltip and handler. Only
        // their resource-bound visibility decides where Details appears, and if both resources are
        // true, both buttons show.
        var inlineDetails = CreateJobActionButton(58, Text.Shared_Common.Details_Content);
        Grid.SetColumn(inlineDetails, 1);
        inlineDetails.Margin = new Thickness(8, 0, 0, 0);
        inlineDetails.Bind(Visual.IsVisibleProperty, inlineDetails.GetResourceObservable("ShowInlineJobDetails"));
        ToolTip.SetTip(inlineDetails, Text.Main_Jobs.OpenALiveSummaryAndLog_Tooltip);
        inlineDetails.Click += OnJobSummaryClick;
        progressRow.Children.Add(inlineDetails);

        // A horizontal, right-aligned StackPanel, so hidden buttons take no space and the visible
        // ones pack against the right edge 5 apart.
        var actions = new StackPanel
        {
            Margin = new Thickness(0, 7, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            Spacing = 5,
        };
        Grid.SetRow(actions, 4);
        Grid.SetColumnSpan(actions, 2);
        layout.Children.Add(actions);

        // Visibility and enabled state are bound separately, so pause can be shown but disabled,
        // with PauseTooltip giving the text.
        var pause = CreateJobActionButton(54, Text.Main_Jobs.Pause_Content);
        pause.Bind(Visual.IsVisibleProperty, new Binding("ShowPause"));
        pause.Bind(InputElement.IsEnabledProperty, new Binding("CanPause"));
        pause.Bind(ToolTip.TipProperty, new Binding("PauseTooltip"));
        pause.Click += OnJobPauseClick;
        actions.Children.Add(pause);

        var resume = CreateJobActionButton(58, Text.Main_Jobs.Resume_Content);
        resume.Bind(Visual.IsVisibleProperty, new Binding("ShowResume"));
        resume.Bind(InputElement.IsEnabledProperty, new Binding("CanResume"));
        resume.Bind(ToolTip.TipProperty, new Binding("ResumeTooltip"));
        resume.Click += OnJobResumeClick;
        actions.Children.Add(resume);

        // Skip has no enabled binding, so it can be clicked whenever CanSkipCurrentItem shows it.
        var skip = CreateJobActionButton(48, Text.Main_Jobs.Skip_Content);
        skip.Bind(Visual.IsVisibleProperty, new Binding("CanSkipCurrentItem"));
        skip.Bind(ToolTip.TipProperty, new Binding("SkipCurrentItemTooltip"));
        skip.Click += OnJobSkipClick;
        actions.Children.Add(skip);

        var cancel = CreateJobActionButton(56, Text.Shared_Common.Cancel_Content);
        cancel.Bind(Visual.IsVisibleProperty, new Binding("ShowCancel"));
        cancel.Bind(InputElement.IsEnabledProperty, new Binding("CanCancel"));
        cancel.Bind(ToolTip.TipProperty, new Binding("CancelTooltip"));
        cancel.Click += OnJobCancelClick;
        actions.Children.Add(cancel);

        var footerDetails = CreateJobActionButton(58, Text.Shared_Common.Details_Content);
        footerDetails.Bind(Visual.IsVisibleProperty, footerDetails.GetResourceObservable("ShowFooterJobDetails"));
        ToolTip.SetTip(footerDetails, Text.Main_Jobs.OpenALiveSummaryAndLog_Tooltip);
        footerDetails.Click += OnJobSummaryClick;
        actions.Children.Add(footerDetails);

        // A null width leaves MinWidth at its default, so this button sizes to its longer label.
        var retry = CreateJobActionButton(null, Text.Main_Jobs.Window_RetryFailedCopies_Content);
        retry.Bind(Visual.IsVisibleProperty, new Binding("ShowRetryFailedCopies"));
        retry.Bind(InputElement.IsEnabledProperty, new Binding("CanRetryFailedCopies"));
        retry.Bind(ToolTip.TipProperty, new Binding("RetryFailedCopiesTooltip"));
        retry.Click += OnRetryCloneClick;
        actions.Children.Add(retry);

        return card;

        // A static local function, so it captures nothing from BuildJobCard; the fixed widths
        // passed in (48 to 58) keep short labels such as Skip from making tiny buttons.
        static Button CreateJobActionButton(double? minWidth, object content)
        {
            var button = new Button
            {
                Padding = new Thickness(7, 2, 7, 2),
                Content = content,
            };
            button.Classes.Add("job-action");
            // The pattern matches only when the nullable has a value: 54 sets MinWidth to 54, and
            // null skips the assignment.
            if (minWidth is double width) button.MinWidth = width;
            return button;
        }
    }
}
