/*
 * Builds job review contexts whose show-in-archive action also brings this window forward and
 * scrolls the file grid to the shown file. It also makes each job details dialog drop its tracked
 * entry when closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.App.Views;

public sealed partial class MainWindow : Window
{
    private static Func<JobRowViewModel, bool> IsSameJob(JobRowViewModel job)
        => candidate => candidate.Id == job.Id;

    private void AttachJobDetailsHandlers(JobRowViewModel job, JobSummaryDialog details)
    {
        details.Closed += (_, _) => _jobDetailsWindows.Remove(job.Id);
        details.Opened += (_, _) => details.PreventAccidentalClicks();
    }

    private async Task<JobReviewContext?> BuildJobReviewAsync(MainWindowViewModel model, JobRowViewModel job, CancellationToken token)
    {
        var review = await model.GetJobReviewAsync(job, token);
        // The wrapper captures the original review, so it calls the model's own action rather than
        // itself; a null review passes through unchanged.
        return review is null ? null : review with { ShowInArchive = result => ShowResultInArchiveAsync(model, review, result) };
    }

    private async Task ShowResultInArchiveAsync(MainWindowViewModel model, JobReviewContext review, JobFileResult result)
    {
        Activate();
        await review.ShowInArchive(result);
        var file = model.SelectedFile;
        // Scroll only when that action left the result's file selected.
        if (file is null || file.Id != result.FileId)
            return;
        // Background priority queues the scroll behind higher-priority dispatcher work.
        Dispatcher.UIThread.Post(() => FileGrid.ScrollIntoView(file, null), DispatcherPriority.Background);
    }
}
