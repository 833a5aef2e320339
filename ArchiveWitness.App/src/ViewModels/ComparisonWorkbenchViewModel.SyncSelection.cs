/*
 * Works out what the current comparison selection would do if synchronized, and drives the sync
 * and check buttons, their labels and their tooltips from that. RefreshSyncSelectionAsync fills
 * the shared fields _syncSelectionKnown, _syncActionCount, _syncWritesLeft, _syncWritesRight and
 * the checkable counts, and the properties here read those fields. Host code supplies the copy and
 * check delegates and the archive predicates through the Configure methods. The commands then run
 * either a manifest apply or RunSyncSelectionAsync, depending on IsManifestImport. Workspace view
 * preferences are loaded and saved here too, with panel widths clamped.
 */
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Globalization;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class ComparisonWorkbenchViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// When neither side is online, the reconnect hint is shown. Otherwise the hint depends on
    /// whether CheckFileCount is zero.
    /// </summary>
    public string CheckFilesTooltip => LeftCheckOnline || RightCheckOnline
        ? CheckFileCount == 0
            ? Text.Comparison_ManifestImport.Manifest_CheckManifestFilesTooltip_SelectAPresentProtected_Text
        : Text.Comparison_ManifestImport.Manifest_CheckManifestFilesTooltip_ReadAndHashSelected_Text
        : Text.Comparison_ManifestImport.Manifest_CheckManifestFilesTooltip_ReconnectTheArchiveTo_Text;
	/// <summary>
	/// These three properties depend on the same selection and archive state, so they are raised
	/// together whenever that state may have changed.
	/// </summary>
	private void NotifyComparisonCheckAvailability()
	{
		OnPropertyChanged(nameof(CheckFilesText));
		OnPropertyChanged(nameof(CanCheckFiles));
		OnPropertyChanged(nameof(CheckFilesTooltip));
	}
	/// <summary>
	/// In manifest mode, losing removal permission also clears a RemoveRight bulk action and
	/// refreshes each row's removal choices, so no removal stays selected once it is not allowed.
	/// </summary>
	public void RefreshWriteAccessAvailability()
	{
		if (IsManifestImport)
		{
			bool removal = CanProposeManifestFileRemoval;
			if (!removal && BulkAction?.Action == ComparisonAction.RemoveRight)
				BulkAction = null;
			foreach (var row in Results)
				row.RefreshManifestRemovalChoices(removal);
			OnPropertyChanged(nameof(BulkActions));
		}
		OnPropertyChanged(nameof(CanCopyAdditions));
		OnPropertyChanged(nameof(SyncWriteAccessTooltip));
		NotifyComparisonCheckAvailability();
		NotifyFolderScope();
	}

	/// <summary>
	/// When no predicate has been configured, every archive counts as not write-enabled.
	/// </summary>
	private bool IsArchiveWriteEnabled(Guid archiveId) => _isArchiveWriteEnabled?.Invoke(archiveId) ?? false;
	/// <summary>
	/// The count label is used only once the selection has been evaluated; while it is being
	/// evaluated, the plain variant text is shown instead.
	/// </summary>
	public string SynchronizeButtonText => _syncSelectionKnown
		? TablePresentation.ActionLabel(IsManifestImport ? Text.Comparison_ArchiveSync.Copy_SynchronizeButtonText_ApplyActions_Text : Text.Comparison_ArchiveSync.Copy_SynchronizeButtonText_Synchronize_Text, _syncActionCount) + "…"
		: IsManifestImport ? Text.Comparison_ArchiveSync.Copy_SynchronizeButtonText_ApplyActions_Text_Variant2 : Text.Comparison_ArchiveSync.Copy_SynchronizeButtonText_Synchronize_Text_Variant2;

	/// <summary>
	/// The checks run in order and the first match wins: still evaluating, then manifest archive
	/// offline, then missing left write access, then missing right write access.
	/// </summary>
	public string SyncWriteAccessTooltip
	{
		get
		{
			if (!_syncSelectionKnown) return Text.Comparison_ArchiveSync.Copy_SyncWriteAccessTooltip_CheckingSelectedActions_Text;
			if (IsManifestImport && _syncWritesRight && !IsManifestArchiveOnline) return Text.Comparison_ArchiveSync.Copy_SyncWriteAccessTooltip_ReconnectTheArchiveTo_Text;
			if (_syncWritesLeft && LeftArchive is { } left && !IsArchiveWriteEnabled(left.Id))
				return string.Format(CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Copy_SyncWriteAccessTooltip_EnableFileChangesFor_Text, left.Name);
			if (_syncWritesRight && RightArchive is { } right && !IsArchiveWriteEnabled(right.Id))
				return string.Format(CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Copy_SyncWriteAccessTooltip_EnableFileChangesFor_Text_Variant2, right.Name);

			return Text.Comparison_ArchiveSync.Copy_SyncWriteAccessTooltip_ReviewAndRunThe_Text;
		}
	}

	public bool CanCopyAdditions
	{
		get
		{
			if (!IsManifestImport)
			{
				// Because && binds tighter than ||, the empty-selection test fails only when there
				// are no selected ids and no all-matching query. The link's mode and archive
				// status must still equal the previewed ones, and Left must be the sync master.
				if (_copyAdditions is null || _session is null || IsBusy || HasPageError ||
					HasPendingConfigurationChanges ||
					SelectedLink?.Link.SyncMode != _previewMode ||
					SelectedLink.Link.SyncMaster != PeerComparisonSideKind.Left ||
					SelectedLink.Link.SyncArchiveStatus != _previewArchiveData ||
					_selectedIds.Count == 0 && _allMatchingQuery is null ||
					!_syncSelectionKnown ||
					_syncWritesLeft && (LeftArchive is null || !IsArchiveWriteEnabled(LeftArchive.Id)) ||
					_syncWritesRight && (RightArchive is null || !IsArchiveWriteEnabled(RightArchive.Id)))
					return false;
				return true;
			}

			// Manifest apply also needs at least one counted action, and any right-side write
			// needs CanProposeManifestFileRemoval.
			return ShowProposedActions && _executeManifest is not null && _session is not null && !IsBusy &&
				!HasPageError && !HasPendingConfigurationChanges &&
				(_selectedIds.Count != 0 || _allMatchingQuery is not null) &&
				_syncSelectionKnown && _syncActionCount != 0 &&
				(!_syncWritesRight || CanProposeManifestFileRemoval);
		}
	}

	/// <summary>
	/// Each call takes a new version number and marks the selection unknown before any awaiting.
	/// This disables the buttons meanwhile and lets an older, slower call see at the version check
	/// that it is stale.
	/// </summary>
	private async Task RefreshSyncSelectionAsync()
	{
		var version = _syncSelectionVersion + 1;
		_syncSelectionVersion = version;
		_syncSelectionKnown = false;
		_comparisonSummary = "";
		OnPropertyChanged(nameof(SynchronizeButtonText));
		NotifyComparisonCheckAvailability();
		// Returning here leaves _syncSelectionKnown false, so the sync actions stay unavailable
		// until a later refresh succeeds.
		if (IsBusy || _session is not { } session || HasPageError)
		{
			OnPropertyChanged(nameof(SelectionSummary));
			return;
		}

		try
		{
			var query = _allMatchingQuery ?? CurrentQuery();
			var ids = _allMatchingQuery is null ? _selectedIds.ToArray() : null;
			// In all-matching mode, ids is null, so ids?.Length != 0 compares null with 0 and is
			// true. An empty id array gives false.
			var hasSelection = ids?.Length != 0;
			var cancellation = _queryCancellation?.Token ?? CancellationToken.None;
			var localRows = Results.Where(row => _selectedIds.Contains(row.Id)).ToArray();
			// The overview is counted locally only when every selected id is among the loaded
			// Results rows. For example, 3 ids with 3 loaded rows are counted here, but 3 ids with
			// only 2 loaded rows go to the session.
			var overview = ids is { Length: > 0 } && localRows.Length == ids.Length
				? new ComparisonOverview(
					localRows.GroupBy(row => row.StatusKey).ToDictionary(group => group.Key, group => group.LongCount()),
					localRows.GroupBy(row => row.SelectedSyncAction.Action).ToDictionary(group => group.Key, group => group.LongCount()),
					localRows.LongCount(row => row.Row.Left.File?.CanReadContent() == true),
					localRows.LongCount(row => row.Row.Right.File?.CanReadContent() == true))
				: await session.GetOverviewAsync(query, hasSelection ? ids : null, cancellation);
			// Results are dropped if a newer refresh started or the session was replaced while
			// awaiting.
			if (version != _syncSelectionVersion || !ReferenceEquals(session, _session)) return;
			_leftCheckable = hasSelection ? overview.LeftCheckable : 0;
			_rightCheckable = hasSelection ? overview.RightCheckable : 0;
			// Statuses are listed by count, largest first, with ties ordered by their
			// culture-sorted labels.
			_comparisonSummary = string.Join("\n", overview.StatusCounts
				.OrderByDescending(pair => pair.Value)
				.ThenBy(pair => ColumnLabel(ComparisonColumn.Comparison, pair.Key), StringComparer.CurrentCulture)
				.Select(pair => string.Format(CultureInfo.CurrentCulture,
					Text.Comparison_Workbench.Summary_StatusCount,
					ColumnLabel(ComparisonColumn.Comparison, pair.Key), pair.Value)));
			OnPropertyChanged(nameof(SelectionSummary));
			// Skip and Review rows are not counted as actions, so a selection of only those
			// gives zero and keeps manifest apply disabled.
			_syncActionCount = hasSelection
				? overview.ActionCounts.Where(pair => pair.Key is not ComparisonAction.Skip and not ComparisonAction.Review).Sum(pair => pair.Value)
				: 0;
			// Only actions that write to the left archive need left write access;
			// RenameLeft appears here with no matching rename toward the right.
			_syncWritesLeft = hasSelection && overview.ActionCounts.Keys.Any(action =>
				action is ComparisonAction.CopyRightToLeft or ComparisonAction.ReplaceLeft or
				ComparisonAction.RenameLeft or ComparisonAction.RemoveLeft);
			// RemoveRight counts as a right-side write, so in manifest mode it needs
			// CanProposeManifestFileRemoval.
			_syncWritesRight = hasSelection && overview.ActionCounts.Keys.Any(action =>
				action is ComparisonAction.CopyLeftToRight or ComparisonAction.ReplaceRight or
				ComparisonAction.RemoveRight);
			// This is set only after every count and flag above has been assigned, so readers
			// never see a half-updated selection.
			_syncSelectionKnown = true;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			// Errors from a stale refresh are ignored, so they cannot overwrite the status of the
			// current one.
			if (version == _syncSelectionVersion && ReferenceEquals(session, _session))
				StatusMessage = ex.Message;
		}
		finally
		{
			// These notifications run on success, cancellation and failure alike, so the UI always
			// re-reads the final state.
			NotifyComparisonCheckAvailability();
			OnPropertyChanged(nameof(CanCopyAdditions));
			OnPropertyChanged(nameof(SyncWriteAccessTooltip));
			OnPropertyChanged(nameof(SynchronizeButtonText));
		}
	}

	/// <summary>
	/// Passing no predicate keeps any write-access predicate configured earlier.
	/// </summary>
	public void ConfigureSyncCopies(
		Func<SyncSelectionRequest, IUserInteractionService, CancellationToken, Task> copy,
		Func<Guid, bool>? isArchiveWriteEnabled = null)
	{
		_copyAdditions = copy;
		if (isArchiveWriteEnabled is not null)
			_isArchiveWriteEnabled = isArchiveWriteEnabled;
		RefreshWriteAccessAvailability();
	}

	public void ConfigureSyncChecks(
		Func<SyncSelectionRequest, IUserInteractionService, CancellationToken, Task> check,
		Func<Guid, bool> isArchiveOnline)
	{
		_checkSyncFiles = check;
		_isArchiveOnline = isArchiveOnline;
		NotifyComparisonCheckAvailability();
	}

	/// <summary>
	/// The same command means a copy in archive sync and an apply in manifest mode; false selects
	/// the non-check path.
	/// </summary>
	[RelayCommand]
	private Task CopyAdditionsAsync()
		=> IsManifestImport ? ApplyManifestSelectionAsync(false) : RunSyncSelectionAsync(false);

	[RelayCommand]
	private async Task CheckFilesAsync()
	{
		if (IsManifestImport)
		{
			// Waits for any pending write-access selection before applying, as
			// RunSyncSelectionAsync also does.
			await WriteAccessSelectionTask;
			await ApplyManifestSelectionAsync(true);
		}
		else
		{
			await RunSyncSelectionAsync(true);
		}
	}

	private async Task RunSyncSelectionAsync(bool checkFiles)
	{
		await WriteAccessSelectionTask;
		var execute = checkFiles ? _checkSyncFiles : _copyAdditions;
		// Availability is checked again after the await, because the selection, session or link
		// may have changed while waiting.
		if ((checkFiles ? !CanCheckFiles : !CanCopyAdditions) ||
			_session is not { } session || LeftArchive is null || RightArchive is null ||
			SelectedLink?.Link is not { } reviewedLink)
			return;

		var query = _allMatchingQuery ?? CurrentQuery();
		var ids = _allMatchingQuery is null ? _selectedIds.ToArray() : null;
		var scope = ids is null
			? string.Format(CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Copy_CopyAdditionsAsync_AllMatchingFilesAcross_Text, _allMatchingCount)
			: string.Format(CultureInfo.CurrentCulture, Text.Comparison_ArchiveSync.Copy_CopyAdditionsAsync_SelectedFiles_Text, ids.Length);
		var token = _buildCancellation?.Token ?? CancellationToken.None;
		IsBusy = true;
		LoadingText = checkFiles ? Text.Comparison_ManifestImport.Manifest_ApplyManifestSelectionAsync_PreparingSelectedFileChecks_Text : Text.Comparison_ArchiveSync.Copy_CopyAdditionsAsync_PreparingSelectedSyncActions_LoadingText;
		await YieldRenderAsync();
		try
		{
			// The completion callback refreshes the view only if the workbench is not disposed and
			// the same link, with the same archive pair, is still selected. Copies also require
			// the same session, while checks skip that test.
			await execute!(new SyncSelectionRequest(
				reviewedLink, LeftArchive.Catalog, RightArchive.Catalog,
				session.ReadSelectionAsync(query, ids, token),
				scope,
				async () =>
				{
					if (!_disposed && !_disposing && (checkFiles || _session?.Id == session.Id) &&
						SelectedLink?.Id == reviewedLink.Id && SelectedLink.Link.LeftArchiveId == reviewedLink.LeftArchiveId &&
						SelectedLink.Link.RightArchiveId == reviewedLink.RightArchiveId)
						await RefreshAfterCompletedActionAsync();
				}),
				GetPeerInteraction(), token);
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
		}
		catch (Exception ex)
		{
			StatusMessage = ex.Message;
			if (!_disposed)
				await GetPeerInteraction().ShowMessageAsync(
					checkFiles ? Text.Comparison_ManifestImport.Manifest_ApplyManifestSelectionAsync_FileChecksUnavailable_Text : Text.Comparison_ArchiveSync.Copy_CopyAdditionsAsync_SynchronizationUnavailable_Text,
					ex.Message);
		}
		finally
		{
			// A newer session owns IsBusy, so it is cleared only when the session is unchanged.
			if (ReferenceEquals(session, _session)) IsBusy = false;
		}
	}

	public ArchiveSyncWorkspacePreferences? Workspace { get; private set; }

	/// <summary>
	/// Without stored preferences, both the inspector and the folder panel start expanded.
	/// </summary>
	public void ConfigureWorkspace(ArchiveSyncWorkspacePreferences? preferences, Func<ArchiveSyncWorkspacePreferences, Task> save)
	{
		Workspace = preferences?.Normalize();
		_saveWorkspace = save;
		InspectorExpanded = preferences?.InspectorExpanded ?? true;
		FoldersExpanded = preferences?.FoldersExpanded ?? true;
	}

	/// <summary>
	/// Widths are clamped before saving: 1200 becomes 900, and a folders width of 150 becomes 200.
	/// Workspace is replaced before the save, so the in-memory preferences stay updated even if the
	/// save fails.
	/// </summary>
	public async Task SaveWorkspaceAsync(IReadOnlyList<ComparisonColumnLayout> columns, double width, double foldersWidth = 268)
	{
		Workspace = new ArchiveSyncWorkspacePreferences(
			columns, InspectorExpanded, Math.Clamp(width, 260, 900),
			FoldersExpanded, Math.Clamp(foldersWidth, 200, 500));
		try
		{
			if (_saveWorkspace is not null) await _saveWorkspace(Workspace);
		}
		catch (Exception ex)
		{
			StatusMessage = Text.Comparison_Workbench.Workspace_SaveWorkspaceAsync_ViewSettingsCouldNot_Text + ex.Message;
		}
	}

	/// <summary>
	/// These only flip the expanded flags; the change is not persisted until SaveWorkspaceAsync is
	/// called.
	/// </summary>
	[RelayCommand] private void ToggleInspector() => InspectorExpanded = !InspectorExpanded;
	[RelayCommand] private void ToggleFolders() => FoldersExpanded = !FoldersExpanded;
}
