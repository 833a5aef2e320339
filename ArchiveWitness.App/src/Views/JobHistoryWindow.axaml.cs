/*
 * Shows the persisted job history one page at a time in a grid. The Opened event and all four
 * navigation buttons go through LoadPageAsync, which fetches a page at the requested offset off
 * the UI thread, replaces the grid's rows and redraws the status text. A single _loading flag
 * drops requests while one is in flight. Button enablement is recomputed from the offset and total
 * that the store returned. Details for a row go to a supplied callback or, without one, to a
 * summary dialog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ArchiveWitness.App.Views;

public sealed partial class JobHistoryWindow : Window
{
    private const int PageSize = 1000;

    /// <summary>
    /// Bound once as the grid's ItemsSource, so each page clears and refills this same collection
    /// instead of replacing it.
    /// </summary>
    private readonly ObservableCollection<JobHistoryRow> _rows = [];
    private IPersistentJobStore? _jobStore;
    private int _offset;
    private long _totalCount;
    private bool _loading;
    private Func<JobRowViewModel, Task>? _showDetails;

    /// <summary>
    /// With this constructor alone _jobStore stays null, so LoadPageAsync returns at once and the
    /// grid stays empty.
    /// </summary>
    public JobHistoryWindow()
    {
        InitializeComponent();
        HistoryGrid.ItemsSource = _rows;
        Opened += async (_, _) => await LoadPageAsync(0);
        FirstButton.Click += async (_, _) => await LoadPageAsync(0);
        PreviousButton.Click += async (_, _) => await LoadPageAsync(Math.Max(0, _offset - PageSize));
        NextButton.Click += async (_, _) => await LoadPageAsync(_offset + PageSize);
        LastButton.Click += async (_, _) => await LoadPageAsync(LastPageOffset());
        CloseButton.Click += (_, _) => Close();
    }

    public JobHistoryWindow(IPersistentJobStore jobStore, Func<JobRowViewModel, Task>? showDetails = null) : this()
    {
        _jobStore = jobStore ?? throw new ArgumentNullException(nameof(jobStore));
        _showDetails = showDetails;
    }

    private async Task LoadPageAsync(int requestedOffset)
    {
        if (_loading || _jobStore is null)
        {
            return;
        }

        _loading = true;
        LoadingLayer.IsVisible = true;
        SetNavigationEnabled(false);
        // Awaits an empty callback at render priority so the loading layer gets a chance to be
        // drawn before the store call starts.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
        try
        {
            var jobStore = _jobStore;
            var page = await Task.Run(
                () => jobStore.GetJobHistoryPageAsync(Math.Max(0, requestedOffset), PageSize, CancellationToken.None));
            // The page's own offset and total are kept rather than the request, so the status text
            // and buttons follow what the store returned.
            _offset = page.Offset;
            _totalCount = page.TotalCount;
            _rows.Clear();
            foreach (var record in page.Records)
            {
                _rows.Add(new JobHistoryRow(record));
            }

            RenderPageStatus();
        }
        catch (Exception exception)
        {
            // On failure the previous rows, offset and total are left as they were; only the
            // status line shows the exception message.
            PageStatusText.Text = string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.Main_Jobs.LoadPageAsync_JobHistoryCouldNot_Text, exception.Message);
        }
        finally
        {
            _loading = false;
            LoadingLayer.IsVisible = false;
            // Runs after _offset and _totalCount are updated, so the re-enabled buttons reflect
            // the new page.
            SetNavigationEnabled(true);
        }
    }

    private async void OnDetailsClick(object? sender, RoutedEventArgs args)
    {
        if (sender is Button { DataContext: JobHistoryRow row })
        {
            // Each click rebuilds a fresh view model from the stored record.
            var viewModel = JobRowViewModel.Restore(row.Record);
            if (_showDetails is not null)
            {
                await _showDetails(viewModel);
            }
            else
            {
                new JobSummaryDialog(viewModel, null).Show(this);
            }
        }
    }

    private sealed record JobHistoryRow(PersistentJobRecord Record)
    {
        /// <summary>
        /// The "g" format gives a short date and time in the current culture.
        /// </summary>
        public string CreatedText => Record.CreatedAtUtc.ToLocalTime().ToString("g");
        public string Name => Record.Name;
        public string State => Record.State.ToString();
        public string Progress => Record.Progress;
        public string Result => Record.CurrentMessage;
    }

    private void RenderPageStatus()
    {
        // Example: offset 1000, 1000 rows, total 2500 gives 1001 to 2000 of 2500, page 2 of 3; a
        // total of 0 gives 0 to 0, page 1 of 1.
        var first = _totalCount == 0 ? 0L : _offset + 1L;
        var last = Math.Min(_offset + _rows.Count, _totalCount);
        var pageCount = Math.Max(1L, (_totalCount + PageSize - 1L) / PageSize);
        var currentPage = _totalCount == 0 ? 1L : (_offset / PageSize) + 1L;
        PageStatusText.Text = string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.Main_Jobs.RenderPageStatus_ShowingOfJobs_Text, first, last, _totalCount);
        PageNumberText.Text = string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.Main_Jobs.RenderPageStatus_PageOf_Text, currentPage, pageCount);
    }

    private void SetNavigationEnabled(bool enabled)
    {
        FirstButton.IsEnabled = enabled && _offset > 0;
        PreviousButton.IsEnabled = enabled && _offset > 0;
        // Next and Last stay enabled only while another page starts before the total, e.g. offset
        // 2000 with total 2500 disables them.
        NextButton.IsEnabled = enabled && (_offset + PageSize) < _totalCount;
        LastButton.IsEnabled = enabled && (_offset + PageSize) < _totalCount;
    }

    private int LastPageOffset()
    {
        // Example: total 2500 gives (2499 / 1000) * 1000 = 2000, and a total of exactly 1000 gives
        // 0; checked throws if the offset exceeds int range.
        return _totalCount <= PageSize ? 0 : checked((int)(((_totalCount - 1L) / PageSize) * PageSize));
    }
}
