/*
 * Shows a job's summary, its log text and, when a review provider is given, a paged and filterable
 * table of per-file results. One constructor takes fixed text and log lines; the other follows a
 * live job, reading a tail of its in-memory log, then loading a saved log and the review once the
 * window opens. Background work runs off the UI thread, and results are applied only if
 * `_reviewVersion` still matches and the dialog is open, so stale loads are dropped. Live job
 * notifications are merged through a one-shot timer into one UI render. `_reviewCancellation` is
 * cancelled on close to stop pending I/O, and a timestamp guard swallows keyboard input and close
 * attempts for two seconds after `PreventAccidentalClicks`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.ViewModels;
using ArchiveWitness.Core.Services;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ArchiveWitness.App.Views;

public sealed partial class JobSummaryDialog : Window
{
	/// <summary>
	/// `InitialLogLines` is how many lines are shown after a log is loaded, `AdditionalLogLines` is
	/// how many each load-more click adds, and `LiveTailLines` caps the tail read from the live job
	/// or the saved log file.
	/// </summary>
	private const int InitialLogLines = 1000;
	private const int AdditionalLogLines = 1000;
	private const int LiveTailLines = 1000;

	/// <summary>
	/// Every assignment to `_visibleLogLines` keeps it at or below `_logLines.Count`; `RenderLog`
	/// treats the difference as hidden lines.
	/// </summary>
	private IReadOnlyList<string> _logLines = [];
	/// <summary>
	/// Lives as long as the dialog; page and filter token sources are linked to it, so cancelling
	/// it on close also stops their work.
	/// </summary>
	private readonly CancellationTokenSource _reviewCancellation = new();
	private int _visibleLogLines;
	private JobRowViewModel? _liveJob;
	/// <summary>
	/// Holds 0 or 1 and is swapped with `Interlocked` because property changes can arrive from
	/// worker threads; 1 means a render is already pending.
	/// </summary>
	private int _renderQueued;
	private bool _retainedLogLoaded;
	/// <summary>
	/// The full line count last rendered by `RenderLiveJob`; the live constructor sets it to -1 so
	/// the first render treats the count as changed.
	/// </summary>
	private int _liveInMemoryLogLineCount;
	private System.Threading.Timer? _liveRenderTimer;
	private IDisposable? _logPresentationLease;
	private bool _closed;
	private Func<CancellationToken, Task<JobReviewContext?>>? _reviewProvider;
	private JobReviewContext? _review;
	private JobResultCategory _category = JobResultCategory.Errors;
	private int _resultPage;
	private bool _hasNextResultPage;
	private bool _sortByDetail;
	private bool _sortDescending;
	private string? _pathFilter;
	private IReadOnlyList<string>? _extensions;
	private IReadOnlyList<string>? _details;
	/// <summary>
	/// Bumped by both `RefreshReviewAsync` and `LoadResultPageAsync`; any load that finishes with
	/// an older captured value discards its result.
	/// </summary>
	private int _reviewVersion;
	private CancellationTokenSource? _pageCancellation;
	/// <summary>
	/// A `Stopwatch` timestamp; input is blocked while the current timestamp is below it, and 0
	/// means no guard.
	/// </summary>
	private long _clickGuardUntil;

	public JobSummaryDialog()
	{
		InitializeComponent();
		// Replaces each column header with a `TableColumnHeader`; the column sorted by `Message`
		// gets the key "Detail" and every other column gets "File", which the filter handler
		// matches on.
		foreach (var column in ResultGrid.Columns)
		{
			var detail = column.SortMemberPath == nameof(JobFileResult.Message);
			var header = new TableColumnHeader
			{
				ColumnKey = detail ? "Detail" : "File",
				Title = detail ? Text.Main_Jobs.JobSummaryDialog_Detail_Text : Text.Main_Jobs.JobSummaryDialog_File_Text,
			};
			header.FilterClick += OnResultFilterClick;
			column.Header = header;
		}
		// Marks the first column as sorted ascending, matching the initial false values of
		// `_sortByDetail` and `_sortDescending`.
		TableColumnHeader.SetSort(ResultGrid, ResultGrid.Columns[0], false);
		// Tunnel handlers run before any child control sees the event, so keys and text typed
		// during the guard window reach nothing in the dialog.
		AddHandler(
			KeyDownEvent,
			(_, args) =>
			{
				if (Stopwatch.GetTimestamp() < _clickGuardUntil)
					args.Handled = true;
			},
			RoutingStrategies.Tunnel);
		AddHandler(
			KeyUpEvent,
			(_, args) =>
			{
				if (Stopwatch.GetTimestamp() < _clickGuardUntil)
					args.Handled = true;
			},
			RoutingStrategies.Tunnel);
		AddHandler(
			TextInputEvent,
			(_, args) =>
			{
				if (Stopwatch.GetTimestamp() < _clickGuardUntil)
					args.Handled = true;
			},
			RoutingStrategies.Tunnel);
	}

	public JobSummaryDialog(string title, string summary, IReadOnlyList<string> logLines)
		: this()
	{
		ArgumentNullException.ThrowIfNull(logLines);
		Title = title;
		DialogTitle.Text = title;
		// The static form shows no result table, so the body is allowed to shrink and does not
		// scroll.
		BodyLayout.MinHeight = 0;
		BodyViewport.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
		BodyViewport.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
		RenderSummary(summary);
		_logLines = logLines;
		_visibleLogLines = Math.Min(InitialLogLines, _logLines.Count);
		RenderLog(false);
		ConfigureButtons();
	}

	public JobSummaryDialog(JobRowViewModel job, Func<CancellationToken, Task<JobReviewContext?>>? reviewProvider = null)
		: this()
	{
		_liveJob = job ?? throw new ArgumentNullException(nameof(job));
		_reviewProvider = reviewProvider;
		// The lease is held for the dialog's lifetime and released in the `Closed` handler.
		_logPresentationLease = job.AcquireLogPresentationLease();
		Title = string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.JobSummaryDialog_Details_Title, job.Name);
		DialogTitle.Text = job.Name;
		var (tail, fullLineCount) = job.ReadLiveLogTail(LiveTailLines);
		_logLines = tail;
		// `fullLineCount` from the read above is not kept here; -1 makes `RenderLiveJob` replace
		// the log on its first call.
		_liveInMemoryLogLineCount = -1;
		_visibleLogLines = _logLines.Count;
		// Scrolls the log to its end only while the job is still running or queued.
		RenderLiveJob(job.IsRunning || job.IsQueued);
		ConfigureButtons();
		Opened += async (_, _) =>
		{
			// The saved log and the review load concurrently; each returns early when it does not
			// apply.
			await Task.WhenAll(LoadOrdinaryRetainedLogAsync(), RefreshReviewAsync());
		};
		Closing += (_, eventArgs) =>
		{
			// Blocks closing during the guard window; `CloseForOwnerShutdown` zeroes the guard
			// first so its close goes through.
			if (Stopwatch.GetTimestamp() < _clickGuardUntil)
				eventArgs.Cancel = true;
		};
		RetryCopiesButton.Click += async (_, _) =>
		{
			var retry = _review?.Retry;
			if (retry is null)
				return;
			RetryCopiesButton.IsEnabled = false;
			try
			{
				// On success or failure, the `finally` block sets the button state again from the
				// job's retry flags instead of simply re-enabling it.
				await retry();
			}
			catch (Exception exception)
			{
				ResultStatus.Text = Text.Main_Jobs.JobSummaryDialog_RetryCouldNotStart_Text + exception.Message;
				ResultListPanel.IsVisible = true;
			}
			finally
			{
				UpdateRetryAccess();
			}
		};
		ResultPreviousButton.Click += async (_, _) =>
		{
			if (_resultPage > 0)
				await LoadResultPageAsync(_resultPage - 1);
		};
		ResultNextButton.Click += async (_, _) =>
		{
			if (_hasNextResultPage)
				await LoadResultPageAsync(_resultPage + 1);
		};
		ResultGrid.Sorting += async (_, args) =>
		{
			args.Handled = true;
			var detail = args.Column.SortMemberPath == nameof(JobFileResult.Message);
			// Clicking the already sorted column flips the direction, while switching columns
			// starts ascending. Example: sorted by file ascending, clicking File gives descending;
			// clicking Detail then gives ascending.
			_sortDescending = _sortByDetail == detail && !_sortDescending;
			_sortByDetail = detail;
			TableColumnHeader.SetSort(ResultGrid, args.Column, _sortDescending);
			await LoadResultPageAsync(0);
		};
		ResultGrid.ContextRequested += OnResultContextRequested;
		job.PropertyChanged += OnLiveJobPropertyChanged;
		Closed += (_, _) =>
		{
			// `_closed` is set first so async continuations that check it stop touching controls.
			_closed = true;
			// Stop retained I/O and catalog work.
			_reviewCancellation.Cancel();
			_pageCancellation?.Cancel();
			_pageCancellation?.Dispose();
			_reviewCancellation.Dispose();
			job.PropertyChanged -= OnLiveJobPropertyChanged;
			_liveRenderTimer?.Dispose();
			_logPresentationLease?.Dispose();
			_logPresentationLease = null;
		};
	}

	/// <summary>
	/// `async void` so callers can fire it without awaiting. The guard value is captured so only
	/// the call that set the current deadline clears it. Example: calls at 0 s and 1 s; the first
	/// delay ends at 2 s, sees a newer deadline and leaves the shield up until the second clears it
	/// at 3 s.
	/// </summary>
	public async void PreventAccidentalClicks()
	{
		_clickGuardUntil = Stopwatch.GetTimestamp() + 2 * Stopwatch.Frequency;
		// The result tab resets to errors; `RefreshReviewAsync` switches to the first bucket if no
		// errors are present.
		_category = JobResultCategory.Errors;
		InputShield.IsVisible = true;
		InteractionNotice.IsVisible = true;
		var guard = _clickGuardUntil;
		await Task.Delay(TimeSpan.FromSeconds(2));
		if (!_closed && guard == _clickGuardUntil)
		{
			_clickGuardUntil = 0;
			InputShield.IsVisible = false;
			InteractionNotice.IsVisible = false;
		}
	}

	public void CloseForOwnerShutdown()
	{
		_clickGuardUntil = 0;
		Close();
	}

	public async Task RefreshReviewAsync()
	{
		if (_reviewProvider is null || _closed)
			return;
		// Taking a new version makes any earlier refresh or page load still in flight drop its
		// result.
		var version = ++_reviewVersion;
		var token = _reviewCancellation.Token;
		try
		{
			// Collection happens off the UI thread.
			var review = await Task.Run(() => _reviewProvider(token), token);
			if (_closed || version != _reviewVersion || review is null)
				return;
			// Counts are rebuilt from the buckets, so the summary, the tabs and the category check
			// below all use the same set of categories.
			var buckets = JobResultPresentation.GetBuckets(review.Counts);
			review = review with
			{
				Counts = buckets.ToDictionary(bucket => bucket.Category, bucket => bucket.Count)
			};
			_review = review;
			if (_liveJob is not null)
				RenderSummary(_liveJob.SummaryText);
			_liveJob?.SetCloneRetryAvailable(review.Retry is not null);
			ResultPanel.IsVisible = true;
			RetryCopiesButton.IsVisible = review.Retry is not null;
			UpdateRetryAccess();
			ResultCounts.Children.Clear();
			// With no per-file results the result row collapses to its content, and a single
			// message replaces the tabs and list.
			if (review.Counts.Count == 0)
			{
				BodyLayout.RowDefinitions[1].Height = GridLength.Auto;
				BodyLayout.RowDefinitions[1].MinHeight = 0;
				ResultLoadingOverlay.IsVisible = false;
				ResultCounts.Children.Add(new Avalonia.Controls.TextBlock
				{
					Text = _liveJob?.RetainsExecutionState == true
						? Text.Main_Jobs.RefreshReviewAsync_WaitingForPerFile_Text
						: Text.Main_Jobs.RefreshReviewAsync_NoPerFileResults_Text,
					TextWrapping = Avalonia.Media.TextWrapping.Wrap,
				});
				ResultListPanel.IsVisible = false;
				ResultLogDivider.IsVisible = false;
				return;
			}
			BodyLayout.RowDefinitions[1].Height = new GridLength(2, GridUnitType.Star);
			BodyLayout.RowDefinitions[1].MinHeight = 300;
			// Non-empty counts come from at least one bucket, so `buckets[0]` exists here.
			if (!review.Counts.ContainsKey(_category))
				_category = buckets[0].Category;
			foreach (var bucket in buckets)
			{
				var category = bucket.Category;
				var button = new Avalonia.Controls.Primitives.ToggleButton
				{
					Content = bucket,
					IsChecked = category == _category,
					Tag = category,
					Margin = new Thickness(0, 0, 8, 6),
				};
				AutomationProperties.SetName(button, bucket.Text);
				button.Classes.Add("result-tab");
				// Each tab captures its own category, unchecks the other tabs and reloads from
				// page 0.
				button.Click += async (_, _) =>
				{
					_category = category;
					foreach (var item in ResultCounts.Children.OfType<Avalonia.Controls.Primitives.ToggleButton>())
						item.IsChecked = Equals(item.Tag, category);
					await LoadResultPageAsync(0);
				};
				ResultCounts.Children.Add(button);
			}
			// Keeps the current page if the list is already showing, so a live refresh does not
			// jump back to the first page.
			await LoadResultPageAsync(ResultListPanel.IsVisible ? _resultPage : 0);
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			// Errors from a superseded or closed refresh are ignored; otherwise the message
			// appears in the result status line.
			if (_closed || version != _reviewVersion)
				return;
			ResultLoadingOverlay.IsVisible = false;
			ResultPanel.IsVisible = true;
			ResultListPanel.IsVisible = true;
			ResultStatus.Text = Text.Main_Jobs.RefreshReviewAsync_ResultsCouldNotBe_Text + exception.Message;
		}
	}

	private async Task LoadResultPageAsync(int page)
	{
		var review = _review;
		if (review is null || _closed)
			return;
		// Invalidates any in-flight refresh or page load, and the next lines cancel the previous
		// page's token.
		var version = ++_reviewVersion;
		var category = _category;
		_pageCancellation?.Cancel();
		_pageCancellation?.Dispose();
		// Linked to the dialog token so closing the dialog also cancels this page.
		_pageCancellation = CancellationTokenSource.CreateLinkedTokenSource(_reviewCancellation.Token);
		var token = _pageCancellation.Token;
		ResultListPanel.IsVisible = true;
		ResultLogDivider.IsVisible = true;
		ResultStatus.Text = Text.Main_Jobs.LoadResultPageAsync_LoadingResults_Text;
		ResultLoadingOverlay.IsVisible = true;
		ResultPreviousButton.IsEnabled = false;
		ResultNextButton.IsEnabled = false;
		try
		{
			// Let Avalonia paint the full-tab mask before starting catalog I/O.
			await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
			token.ThrowIfCancellationRequested();
			// Pages hold 1000 rows, and `checked` turns an offset overflow into an
			// `OverflowException` that the general catch reports. Example: page 2 gives offset
			// 2000.
			var query = new JobResultQuery(category, checked(page * 1000), 1000, _pathFilter, _sortByDetail, _sortDescending, _extensions, _details);
			var loaded = await Task.Run(() => review.LoadPage(query, token), token);
			if (_closed || version != _reviewVersion)
				return;
			_resultPage = page;
			// The cast to `long` keeps offset plus row count from overflowing. Example: offset
			// 1000 with 1000 rows and total 2500 gives 2000 < 2500, so a next page exists, and the
			// status reads rows 1001 to 2000 of 2500.
			_hasNextResultPage = (long)query.Offset + loaded.Rows.Count < loaded.TotalCount;
			ResultGrid.ItemsSource = loaded.Rows;
			ResultStatus.Text = loaded.TotalCount == 0
				? Text.Main_Jobs.LoadResultPageAsync_NoMatchingResults_Text
				: string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.LoadResultPageAsync_ShowingOfResults_Text, query.Offset + 1, query.Offset + loaded.Rows.Count, loaded.TotalCount);
			ResultPreviousButton.IsEnabled = page > 0;
			ResultNextButton.IsEnabled = _hasNextResultPage;
			// The pager appears only when there is more than one page to move between.
			ResultPager.IsVisible = page > 0 || _hasNextResultPage;
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
		catch (Exception exception)
		{
			if (!_closed && version == _reviewVersion)
			{
				ResultStatus.Text = Text.Main_Jobs.LoadResultPageAsync_ResultsCouldNotBe_Text + exception.Message;
				ResultPager.IsVisible = false;
			}
		}
		finally
		{
			// A newer load keeps the overlay up; only the current load hides it.
			if (!_closed && version == _reviewVersion)
				ResultLoadingOverlay.IsVisible = false;
		}
	}

	private async void OnResultFilterClick(object? sender, RoutedEventArgs args)
	{
		args.Handled = true;
		// Acts only for a `Button` whose `Tag` is a string: "Detail" filters the detail facet, and
		// any other key filters extensions plus the path text box.
		if (sender is Button { Tag: string column } && _review is { } review)
		{
			var detail = column == "Detail";
			var selected = detail ? _details : _extensions;
			// Each flyout gets its own token linked to the dialog token; closing the flyout
			// cancels and disposes it, which abandons a choices load still running.
			var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_reviewCancellation.Token);
			var token = cancellation.Token;
			var path = new TextBox { Text = _pathFilter, Watermark = Text.Main_Jobs.OnResultFilterClick_FilePathContains_PlaceholderText };
			var content = new StackPanel { Spacing = 8 };
			if (!detail)
				content.Children.Add(path);
			var choices = new StackPanel { Spacing = 6 };
			choices.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
			choices.Children.Add(new TextBlock { Text = Text.Main_Jobs.OnResultFilterClick_LoadingChoices_Text });
			content.Children.Add(choices);
			var validation = new TextBlock { IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap, [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ErrorTextBrush") };
			// Clear starts enabled only when this column already has an active filter.
			var all = new Button { Content = Text.Main_Jobs.OnResultFilterClick_ClearFilter_Content, IsEnabled = selected is { Count: > 0 } || (!detail && !string.IsNullOrEmpty(_pathFilter)) };
			all.Classes.Add("toolbar");
			var apply = new Button { Content = Text.Main_Jobs.OnResultFilterClick_Apply_Content, IsEnabled = false };
			apply.Classes.Add("primary");
			var flyout = ColumnFilterPopover.Create(column, content, all, apply, validation);
			flyout.Closed += (_, _) => { cancellation.Cancel(); cancellation.Dispose(); };
			// Stays null until choices have loaded, which is why Apply starts disabled.
			Func<IReadOnlyList<string>>? read = null;
			// Stores the chosen filters, updates the header's active marker, hides the flyout and
			// reloads from page 0. If reading the selection throws `InvalidOperationException`,
			// the message is shown and the flyout stays open with the filters unchanged.
			async Task Close(bool clearing)
			{
				try
				{
					var values = clearing ? null : read?.Invoke();
					if (detail)
						_details = values;
					else
					{
						_extensions = values;
						// Path text is trimmed, and blank or whitespace-only text removes the path
						// filter.
						_pathFilter = clearing || string.IsNullOrWhiteSpace(path.Text) ? null : path.Text.Trim();
					}
				}
				catch (InvalidOperationException exception)
				{
					validation.Text = exception.Message;
					validation.IsVisible = true;
					return;
				}
				foreach (var candidate in ResultGrid.Columns)
				{
					if (candidate.Header is TableColumnHeader header && header.ColumnKey == column)
						header.IsFilterActive = detail ? _details is { Count: > 0 } : _extensions is { Count: > 0 } || _pathFilter is not null;
				}
				flyout.Hide();
				await LoadResultPageAsync(0);
			}
			all.Click += async (_, _) => await Close(true);
			apply.Click += async (_, _) => await Close(false);
			flyout.ShowAt(sender as Button);
			// Choices are requested for the current category and filters, limited to the first
			// 1000, without sorting.
			var query = new JobResultQuery(_category, 0, 1000, _pathFilter, SortByDetail: false, Descending: false, _extensions, _details);
			try
			{
				var load = review.LoadChoices;
				// Without a `LoadChoices` delegate, the list holds only values that are already
				// selected.
				var loaded = load is null ? Array.Empty<string>() : await Task.Run(() => load(query, detail ? JobResultFacet.Detail : JobResultFacet.Extension, token), token);
				token.ThrowIfCancellationRequested();
				// Loaded values and current selections are merged with ordinal de-duplication, so
				// a selected value stays listed even if the query no longer returns it. Empty
				// values are labelled blank for details or no extension for extensions, and
				// extensions get a leading dot. Empty selections are allowed only for extensions.
				var (options, readSelection) = ColumnFilterChoices.Create(loaded.Concat(selected ?? []).Distinct(StringComparer.Ordinal).ToArray().Select(value => (detail ? value.Length == 0 ? Text.Main_Jobs.OnResultFilterClick_Blank_Text : value : value.Length == 0 ? Text.Main_Jobs.OnResultFilterClick_NoExtension_Text : "." + value, value)).ToArray(), selected, true, detail ? Text.Main_Jobs.OnResultFilterClick_SearchExplanations_Text : Text.Main_Jobs.OnResultFilterClick_SearchExtensions_Text, allowEmpty: !detail);
				choices.Children.Clear();
				if (!detail)
					choices.Children.Add(new TextBlock { Text = Text.Main_Jobs.OnResultFilterClick_FileExtensions_Text, FontWeight = Avalonia.Media.FontWeight.SemiBold });
				choices.Children.Add(options);
				read = readSelection;
				apply.IsEnabled = true;
			}
			catch (OperationCanceledException) when (token.IsCancellationRequested)
			{
			}
			catch (Exception exception)
			{
				// Failures after the flyout has closed are not shown.
				if (!token.IsCancellationRequested)
				{
					validation.Text = Text.Main_Jobs.OnResultFilterClick_ChoicesCouldNotBe_Text + exception.Message;
					validation.IsVisible = true;
				}
			}
		}
	}

	private void OnResultContextRequested(object? sender, ContextRequestedEventArgs args)
	{
		var source = args.Source as Control;
		// The event source may be a child of the row, so the nearest `DataGridRow` ancestor is
		// used.
		var row = source as DataGridRow ?? source?.GetVisualAncestors().OfType<DataGridRow>().FirstOrDefault();
		if (row is { DataContext: JobFileResult result })
		{
			ResultGrid.SelectedItem = result;
			var menu = new MenuFlyout();
			var copyPath = new MenuItem { Header = Text.Main_Jobs.OnResultContextRequested_CopyPath_Header, IsEnabled = result.RelativePath is not null };
			copyPath.Click += async (_, _) =>
			{
				if (Clipboard is not null)
					await Clipboard.SetTextAsync(result.RecordedPath ?? "");
			};
			var copyMessage = new MenuItem { Header = Text.Main_Jobs.OnResultContextRequested_CopyResultDetails_Header };
			copyMessage.Click += async (_, _) =>
			{
				if (Clipboard is not null)
					await Clipboard.SetTextAsync(result.Message);
			};
			// Enabled only if the result has a `FileId` and a review exists when the menu opens;
			// the click reads `_review` again.
			var find = new MenuItem { Header = Text.Main_Jobs.OnResultContextRequested_ShowInArchive_Header, IsEnabled = result.FileId is not null && _review is not null };
			find.Click += async (_, _) =>
			{
				try
				{
					var review = _review;
					if (review is not null)
						await review.ShowInArchive(result);
				}
				catch (Exception exception)
				{
					ResultStatus.Text = Text.Main_Jobs.OnResultContextRequested_TheCurrentCatalogRecord_Text + exception.Message;
				}
			};
			menu.Items.Add(copyPath);
			menu.Items.Add(copyMessage);
			menu.Items.Add(new Separator());
			menu.Items.Add(find);
			menu.ShowAt(row);
			args.Handled = true;
		}
	}

	private async Task LoadOrdinaryRetainedLogAsync()
	{
		// Applies only to a live job that has no in-memory lines and whose log file exists.
		if (_liveJob is null || _logLines.Count > 0 || string.IsNullOrWhiteSpace(_liveJob.LogFilePath) || !File.Exists(_liveJob.LogFilePath))
			return;
		DetailLabel.Text = Text.Main_Jobs.LoadOrdinaryRetainedLogAsync_DetailLoadingSavedLog_Text;
		var logPath = _liveJob.LogFilePath;
		var token = _reviewCancellation.Token;
		IReadOnlyList<string> tail;
		try
		{
			// Streams the file and keeps its last `LiveTailLines` lines; the token is checked per
			// line so closing the dialog stops a long read.
			tail = await Task.Run(
				() => File.ReadLines(logPath)
					.Select(line =>
					{
						token.ThrowIfCancellationRequested();
						return line;
					})
					.TakeLast(LiveTailLines)
					.ToArray(),
				token);
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			return;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			if (!_closed)
			{
				DetailLabel.Text = Text.Main_Jobs.LoadOrdinaryRetainedLogAsync_SavedLogCouldNot_Text + exception.Message;
			}
			return;
		}
		// An empty file leaves the current log display unchanged.
		if (_closed || tail.Count == 0)
			return;
		_retainedLogLoaded = true;
		_logLines = tail;
		_visibleLogLines = Math.Min(InitialLogLines, _logLines.Count);
		DetailLabel.Text = Text.Main_Jobs.LoadOrdinaryRetainedLogAsync_DetailSavedLogLatest_Text;
		RenderLog(false);
	}

	private void ConfigureButtons()
	{
		CloseButton.Click += (_, _) => Close();
		// The cancel button is bound to the job only when the job supports scheduler cancellation.
		if (_liveJob is { HasSchedulerCancellation: true } job)
		{
			CancelJobButton.Bind(IsVisibleProperty, new Binding(nameof(JobRowViewModel.ShowCancel)) { Source = job });
			CancelJobButton.Bind(IsEnabledProperty, new Binding(nameof(JobRowViewModel.CanCancel)) { Source = job });
			CancelJobButton.Bind(ToolTip.TipProperty, new Binding(nameof(JobRowViewModel.CancelTooltip)) { Source = job });
			CancelJobButton.Command = job.CancelCommand;
		}
		LocateLogButton.IsVisible = _liveJob?.CanLoadRetainedLog == true;
		LocateLogButton.Click += (_, _) => LocateRetainedLog();
		LoadMoreButton.Click += (_, _) =>
		{
			// Adds up to 1000 lines, capped at the total. Example: 2500 lines go from 1000 to 2000
			// to 2500.
			_visibleLogLines = Math.Min(_logLines.Count, _visibleLogLines + AdditionalLogLines);
			RenderLog(false);
		};
		LoadRetainedLogButton.Click += async (_, _) =>
		{
			if (_liveJob is null)
				return;
			LoadRetainedLogButton.IsEnabled = false;
			IReadOnlyList<string> retained;
			try
			{
				// Reads the whole retained log on the thread pool; on an I/O, access or data error
				// the button is re-enabled so the user can try again.
				retained = await Task.Run(_liveJob.ReadLogLines);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				if (!_closed)
				{
					DetailLabel.Text = Text.Main_Jobs.ConfigureButtons_SavedLogCouldNot_Text + exception.Message;
					LoadRetainedLogButton.IsEnabled = true;
				}
				return;
			}
			if (_closed)
				return;
			_retainedLogLoaded = true;
			// An empty log becomes one placeholder line so the count is non-zero; together with
			// `_retainedLogLoaded`, this keeps `RenderLog` from offering this button again.
			_logLines = retained.Count == 0 ? [Text.Main_Jobs.ConfigureButtons_NoRetainedLogWas_Text] : retained;
			_visibleLogLines = Math.Min(InitialLogLines, _logLines.Count);
			RenderLog(false);
		};
	}

	private void LocateRetainedLog()
	{
		var path = JobLogLocationResolver.FindContainer(_liveJob?.LogFilePath);
		if (path is null)
		{
			LocateLogButton.Content = Text.Main_Jobs.LocateRetainedLog_LogUnavailable_Content;
			LocateLogButton.IsEnabled = false;
			return;
		}
		try
		{
			// On Windows, Explorer selects the file; elsewhere the containing directory is opened
			// with `open` or `xdg-open`, and `ArgumentList` passes the path as one argument
			// without shell quoting.
			if (OperatingSystem.IsWindows())
				Process.Start(new ProcessStartInfo
				{
					// Reveal rather than execute.
					FileName = "explorer.exe",
					Arguments = string.Format(CultureInfo.CurrentCulture, "/select,\"{0}\"", path),
					UseShellExecute = true,
				});
			else
			{
				var directory = Path.GetDirectoryName(path) ?? path;
				var fileManager = OperatingSystem.IsMacOS() ? "open" : "xdg-open";
				var open = new ProcessStartInfo(fileManager)
				{
					UseShellExecute = false,
				};
				open.ArgumentList.Add(directory);
				Process.Start(open);
			}
		}
		catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
		{
			// A failed launch disables the button and shows the failure text on it.
			LocateLogButton.Content = Text.Main_Jobs.LocateRetainedLog_CouldNotOpenLog_Content;
			LocateLogButton.IsEnabled = false;
		}
	}

	private void UpdateRetryAccess()
	{
		// The static dialog has no job, so Retry stays enabled; a null tooltip clears any earlier
		// one.
		RetryCopiesButton.IsEnabled = _liveJob?.CanRetryFailedCopies ?? true;
		ToolTip.SetTip(RetryCopiesButton, _liveJob?.RetryFailedCopiesTooltip);
	}

	private void OnLiveJobPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
	{
		// Coalesce worker notifications into one UI render.
		if (_closed || eventArgs.PropertyName is not nameof(JobRowViewModel.LogLines)
			and not nameof(JobRowViewModel.SummaryText)
			and not nameof(JobRowViewModel.State)
			and not nameof(JobRowViewModel.CanRetryFailedCopies)
			and not nameof(JobRowViewModel.CompletedFileResultVersion))
			return;
		// Only the first notification of a burst continues; later ones return until the UI
		// callback resets the flag.
		if (Interlocked.Exchange(ref _renderQueued, 1) != 0)
			return;
		if (_liveRenderTimer is null)
		{
			// Created once as a one-shot timer; its callback posts a render to the UI thread at
			// background priority.
			_liveRenderTimer = new System.Threading.Timer(
				_ => Dispatcher.UIThread.Post(
				() =>
				{
					if (_closed)
						return;
					// The flag is cleared before rendering so notifications raised during the
					// render queue another one.
					Interlocked.Exchange(ref _renderQueued, 0);
					if (_liveJob is not null)
					{
						// The log follows new lines only if the user is already at the bottom.
						RenderLiveJob(IsLogAtTail());
						// Refresh the outcome table once the job is neither running nor queued.
						if (!_liveJob.IsRunning && !_liveJob.IsQueued)
							_ = RefreshReviewAsync();
					}
				},
				DispatcherPriority.Background),
				state: null,
				dueTime: Timeout.InfiniteTimeSpan,
				period: Timeout.InfiniteTimeSpan);
		}
		try
		{
			// Because later notifications return early, the render runs 250 ms after the first
			// change of a burst. `Change` after disposal on close is ignored.
			_liveRenderTimer.Change(TimeSpan.FromMilliseconds(250), Timeout.InfiniteTimeSpan);
		}
		catch (ObjectDisposedException) when (_closed)
		{
		}
	}

	private void RenderLiveJob(bool scrollToEnd)
	{
		var job = _liveJob ?? throw new InvalidOperationException(Text.Main_Jobs.RenderLiveJob_ALiveJobIs_Text);
		// Never read the complete retained transcript for each progress publication.
		UpdateRetryAccess();
		RenderSummary(job.SummaryText);
		// Reads only the tail. Example: a 5000-line log shows 1000 lines with the latest-entries
		// label.
		var (tail, fullLineCount) = job.ReadLiveLogTail(LiveTailLines);
		DetailLabel.Text = fullLineCount > LiveTailLines
			? string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.RenderLiveJob_DetailLatestEntriesLog_Text, LiveTailLines)
			: Text.Main_Jobs.RenderLiveJob_DetailLive_Text;
		// The log is replaced only when the full line count has changed. Otherwise only the
		// load-more button is updated (shown while a loaded saved log still has lines to show),
		// and the existing text and scroll position are left untouched.
		if (fullLineCount != _liveInMemoryLogLineCount)
		{
			_logLines = tail;
			_liveInMemoryLogLineCount = fullLineCount;
			_visibleLogLines = _logLines.Count;
			RenderLog(scrollToEnd);
		}
		else
			LoadMoreButton.IsVisible = _retainedLogLoaded && _logLines.Count > _visibleLogLines;
	}

	private bool IsLogAtTail()
	{
		var scroll = LogText.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
		// Within 24 pixels of the bottom counts as the tail, and a missing scroll viewer also
		// counts. Example: extent 1000 and viewport 400 give a threshold of 576.
		return scroll is null || scroll.Offset.Y >= Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height - 24);
	}

	private void RenderSummary(string summary)
	{
		SummaryGrid.Children.Clear();
		SummaryGrid.RowDefinitions.Clear();
		SummaryMetadataGrid.Children.Clear();
		SummaryMetadataGrid.RowDefinitions.Clear();
		// State, Result and Progress come first, and `OrderBy` is stable, so other rows keep their
		// parsed order.
		foreach (var row in JobSummaryDisplayFormatter.Parse(summary).OrderBy(static row => row.Label switch
		{
			"State:" => 0,
			"Result:" => 1,
			"Progress:" => 2,
			_ => 3,
		}))
		{
			// These labels go to the metadata grid, which is shown only when it has rows.
			var metadata = row.Label is "Archive Witness:" or "Elapsed:" or "Throughput:" or "Audit log:";
			var grid = metadata ? SummaryMetadataGrid : SummaryGrid;
			var rowIndex = grid.RowDefinitions.Count;
			grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			if (row.Label is not null)
			{
				var label = new TextBlock { Text = row.Label, VerticalAlignment = VerticalAlignment.Top };
				label.Classes.Add("muted");
				if (metadata)
					label.Classes.Add("job-metadata");
				Grid.SetRow(label, rowIndex);
				grid.Children.Add(label);
			}
			var value = row.Value;
			// With review counts, the Result row shows the formatted counts; while the live job
			// state does not start with "COMPLETED", the original value is appended. The tooltip
			// always keeps the original value.
			if (row.Label == "Result:" && _review?.Counts is { Count: > 0 } counts)
			{
				value = JobResultPresentation.FormatSummary(counts);
				var live = _liveJob;
				if (live is not null && !live.State.StartsWith("COMPLETED", StringComparison.Ordinal))
					value += "\n" + row.Value;
			}
			var text = new TextBlock { Text = value, TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Top };
			if (metadata)
				text.Classes.Add("job-metadata");
			else if (row.Label == "Result:")
				text.Classes.Add("job-outcome");
			else if (row.Label == "State:")
				text.Classes.Add("job-state");
			if (row.Label == "Result:")
				ToolTip.SetTip(text, row.Value);
			Grid.SetRow(text, rowIndex);
			// Rows without a label span both columns.
			if (row.Label is null)
				Grid.SetColumnSpan(text, 2);
			else
				Grid.SetColumn(text, 1);
			grid.Children.Add(text);
		}
		SummaryMoreDetails.IsVisible = SummaryMetadataGrid.RowDefinitions.Count > 0;
	}

	private void RenderLog(bool scrollToEnd)
	{
		// Scroll offsets are captured before the text is replaced so the view can be restored
		// afterwards.
		var scroll = LogText.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
		var horizontalOffset = scroll?.Offset.X ?? 0;
		var verticalOffset = scroll?.Offset.Y ?? 0;
		LogText.Text = JobLogDisplayFormatter.Format(_logLines, _visibleLogLines);
		// Hidden lines get a note pointing to load-more; otherwise a live job showing only its
		// tail gets a note when its in-memory count exceeds `InitialLogLines`.
		var hidden = _logLines.Count - _visibleLogLines;
		if (hidden > 0)
			LogText.Text += string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.RenderLog_LogTruncatedUseThe_Text, Environment.NewLine);
		else if (_liveJob is not null && !_retainedLogLoaded && _liveInMemoryLogLineCount > InitialLogLines)
			LogText.Text += string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.RenderLog_LogTruncatedToThe_Text, Environment.NewLine, InitialLogLines);
		// Load-more is offered only for the static dialog or after a saved log has been loaded.
		LoadMoreButton.IsVisible = (_liveJob is null || _retainedLogLoaded) && hidden > 0;
		LoadMoreButton.Content = hidden > 0 ? string.Format(CultureInfo.CurrentCulture, Text.Main_Jobs.RenderLog_Load1000More_Text, hidden) : Text.Main_Jobs.RenderLog_AllEntriesLoaded_Text;
		var container = JobLogLocationResolver.FindContainer(_liveJob?.LogFilePath);
		// Offered only for a live job with nothing shown yet, no saved log loaded, and a log
		// container with a .zip extension.
		LoadRetainedLogButton.IsVisible = _liveJob is not null
			&& !_retainedLogLoaded
			&& _logLines.Count == 0
			&& container is not null
			&& Path.GetExtension(container).Equals(".zip", StringComparison.OrdinalIgnoreCase);
		if (scrollToEnd && LogText.Text is { Length: > 0 } text)
		{
			var lastNewline = text.LastIndexOf('\n');
			// Places the caret at the start of the last line.
			LogText.CaretIndex = lastNewline >= 0 ? lastNewline + 1 : text.Length;
		}
		// The restore is posted at background priority so it runs after the new text has been laid
		// out; it is skipped when the view is at the origin and no scroll to the end is requested.
		if (scrollToEnd || horizontalOffset > 0 || verticalOffset > 0)
		{
			Dispatcher.UIThread.Post(() =>
			{
				var scroll = LogText.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
				if (scroll is not null)
					scroll.Offset = new(horizontalOffset, scrollToEnd ? scroll.Extent.Height : verticalOffset);
			}, DispatcherPriority.Background);
		}
	}
}
