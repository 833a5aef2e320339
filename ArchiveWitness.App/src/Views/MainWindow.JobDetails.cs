/*
 * Opens a detail dialog for a job row and handles the retry button on job rows. Open dialogs are
 * tracked by job id in a dictionary shared with the rest of the window, so a second request for
 * the same job reuses the open dialog, and closing a dialog removes its entry.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using ArchiveWitness.App.ViewModels;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
    private static readonly string[] OptionalFileColumnHeaders = ["Archive", "Folder", "File", "Protection", "Size", "Integrity", "Action", "Checksum", "Media", "Duplicate", "BLAKE3", "SHA-256", "SHA-512", "SHA-1", "MD5"];

    /// <summary>
    /// Returns the rendered width of text in this typeface at the selected-archive label's font
    /// size.
    /// </summary>
    private double MeasureText(string text, Typeface typeface)
    {
        var formattedText = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            this.SelectedArchiveLabel.FontSize,
            Brushes.Transparent);
        return formattedText.Width;
    }

    public void ShowJobDetails(JobRowViewModel job, bool preventAccidentalClicks = false)
    {
        // An open dialog for this job is refreshed and brought forward instead of being
        // duplicated.
        if (_jobDetailsWindows.TryGetValue(job.Id, out var existing))
        {
            if (preventAccidentalClicks)
                existing.PreventAccidentalClicks();
            existing.RefreshReviewAsync();
            existing.Activate();
            return;
        }

        var model = DataContext as MainWindowViewModel;
        // Uses the view model's row with the same id when there is one, otherwise the row passed
        // in.
        var selectedJob = model?.Jobs.FirstOrDefault(candidate => candidate.Id == job.Id) ?? job;

        var details = new JobSummaryDialog(
            selectedJob,
            model is null ? null : cancellationToken => model.GetJobReviewAsync(selectedJob, cancellationToken));
        _jobDetailsWindows[selectedJob.Id] = details;
        // Removing the entry on close lets the next request build a new dialog.
        details.Closed += (_, _) => _jobDetailsWindows.Remove(selectedJob.Id);
        if (preventAccidentalClicks)
            details.Opened += (_, _) => details.PreventAccidentalClicks();
        details.Show();
    }

    private async void OnRetryCloneClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (sender is Button button
            && button.DataContext is JobRowViewModel job
            && DataContext is MainWindowViewModel model)
        {
            // Disabling the button blocks repeated retries while one is running, and the finally
            // block re-enables it even if the retry throws.
            button.IsEnabled = false;
            try
            {
                await model.RetryCloneFailuresAsync(job);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        // The click is marked handled even when the sender or data context checks fail.
        eventArgs.Handled = true;
    }
}
