/*
 * Shows usage-tip overlays on a window only when the host agrees for a tip category. ShowCategory
 * tells the host the category is complete when the tour finishes, and both methods let the user
 * turn off all tips through the host.
 */
using ArchiveWitness.App.Services;
using Avalonia.Controls;

namespace ArchiveWitness.App.Views;

internal static class UsageTipTours
{
    public static void ShowCategory(
        Window window,
        IUsageTipsHost? host,
        string category,
        params IReadOnlyList<UsageTipStep> steps)
    {
        // A null host or a false answer both skip the tour; "!= true" folds the nullable result
        // into one check.
        if (host?.ShouldShowUsageTips(category) != true)
        {
            return;
        }

        UsageTipOverlay.Show(
            window,
            steps,
            () => host.CompleteUsageTipsAsync(category),
            host.DisableAllUsageTipsAsync);
    }

    public static void ShowInitialWorkflowStage(
        Window window,
        IUsageTipsHost? host,
        IReadOnlyList<UsageTipStep> steps)
    {
        if (host?.ShouldShowUsageTips("initial-archive") != true)
        {
            return;
        }

        UsageTipOverlay.Show(
            window,
            steps,
            () => Task.CompletedTask,
            host.DisableAllUsageTipsAsync);
    }
}
