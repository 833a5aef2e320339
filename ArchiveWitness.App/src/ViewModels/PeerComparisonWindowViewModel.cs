/*
 * Manages a window that compares two catalogued archives through a saved peer link, using saved
 * evidence from IPeerComparisonStore rather than file contents. The user edits a link's archives,
 * name and ordered path mappings in Mappings, then saves them. Selecting a link loads its mappings
 * and saved views and runs a comparison into Results. Results has two fill paths. CompareAsync
 * asks the store to apply the current filter definition. The remediation path fetches every row
 * into remediationAllResults and filters locally. The shared flags IsBusy and loadingSelection
 * keep loads, reloads and dirty-marking from starting one another. Restore and desired-version
 * actions stay disabled until the host supplies executors through ConfigureTransactionalRestore
 * and ConfigurePeerDesiredVersionAuthority.
 */
using System.Collections.ObjectModel;
using ArchiveWitness.App.Services;
using ArchiveWitness.Core.Services;
using ArchiveWitness.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class PeerComparisonWindowViewModel : ViewModelBase {
	/// <summary>
	/// The only persistence used here: links, mappings, saved views, comparisons and file snapshots
	/// all come from or go to this store.
	/// </summary>
	private readonly IPeerComparisonStore store;
	/// <summary>
	/// Supplies the UtcNow stamps for created and updated times and for each restore, delete and
	/// desired-version request.
	/// </summary>
	private readonly IClock clock;
	/// <summary>
	/// Default dialog service. GetPeerInteraction prefers peerWindowInteraction once
	/// EnablePeerRemediationBehavior has supplied one.
	/// </summary>
	private readonly IUserInteractionService interaction;
	/// <summary>
	/// Used twice. InitializeAsync picks the first saved link that involves this archive, and
	/// BeginNewLink uses it as the default left archive.
	/// </summary>
	private readonly Guid? preferredArchiveId;
	/// <summary>
	/// Unfiltered rows from the last full (default-definition) comparison. ApplyRemediationFilters
	/// copies the matching subset into Results, so both lists share the same row objects.
	/// </summary>
	private readonly List<PeerComparisonRowViewModel> remediationAllResults = [];
	/// <summary>
	/// Not readonly: FindMissingCounterpartAsync sets it to true after the user chooses Don't ask
	/// again, which skips the exact-mapping confirmation for the rest of this window's life.
	/// </summary>
	private bool suppressExactMappingConfirmation;
	/// <summary>
	/// Optional persistence hook for the Don't ask again choice. It is only ever called with true,
	/// and only after the mapping itself saved.
	/// </summary>
	private readonly Func<bool, Task>? saveExactMappingConfirmationPreference;
	private bool initialized;
	/// <summary>
	/// While true, OnSelectedLinkChanged starts no load, OnSelectedSavedViewChanged applies no
	/// definition, and MarkPeerConfigurationDirty ignores edits. This lets code set those
	/// properties without them counting as user actions.
	/// </summary>
	private bool loadingSelection;
	/// <summary>
	/// Null until ConfigurePeerDesiredVersionAuthority runs. CanAdoptDesiredVersion returns false
	/// while it is null, so both desired-version commands stay disabled.
	/// </summary>
	private Func<PeerDesiredVersionRequest, Task<PeerDesiredVersionResult>>? peerDesiredVersionExecutor;
	/// <summary>
	/// Null until ConfigureTransactionalRestore runs. Every restore availability check and command
	/// requires it.
	/// </summary>
	private Func<PeerRestoreRequest, Task<ArchiveRestoreResult>>? peerRestoreExecutor;
	/// <summary>
	/// Per-archive write check from the host. IsArchiveWriteEnabled treats a null delegate as not
	/// writable.
	/// </summary>
	private Func<Guid, bool>? isArchiveWriteEnabled;
	/// <summary>
	/// Records that OnM8PropertyChanged is attached, so repeated configuration does not subscribe
	/// it twice.
	/// </summary>
	private bool m8BehaviorEnabled;
	[ObservableProperty]
	private bool validateMediaBeforeRestore;
	/// <summary>
	/// Window-specific dialog service set by EnablePeerRemediationBehavior. GetPeerInteraction
	/// falls back to interaction while it is null.
	/// </summary>
	private IUserInteractionService? peerWindowInteraction;
	/// <summary>
	/// Guards the one-time subscription of OnRemediationPropertyChanged.
	/// </summary>
	private bool remediationBehaviorEnabled;
	/// <summary>
	/// Re-entry guard for ApplyRemediationFilters while it rebuilds Results.
	/// </summary>
	private bool applyingRemediationFilters;
	/// <summary>
	/// Set by ResetPeerFilters so that resetting several filter properties does not filter once per
	/// property.
	/// </summary>
	private bool suppressRemediationFilterRefresh;
	/// <summary>
	/// Debounce counter for search typing. Only the delayed filter pass whose captured value still
	/// equals this field applies.
	/// </summary>
	private int remediationFilterGeneration;
	/// <summary>
	/// Counter bumped on each link selection. A delayed post-load refresh runs only if no newer
	/// selection has happened.
	/// </summary>
	private int remediationLinkGeneration;
	[ObservableProperty]
	private bool isLinkConfigurationExpanded;
	[ObservableProperty]
	private bool isFilterOptionsExpanded;
	[ObservableProperty]
	private bool isSavedViewsExpanded;
	[ObservableProperty]
	private bool hasPendingConfigurationChanges;
	/// <summary>
	/// Guards the one-time subscription of OnSecondPassPropertyChanged.
	/// </summary>
	private bool secondPassRemediationEnabled;

	/// <summary>
	/// Filled only in the constructor within this code. Several lookups use Single on it and throw
	/// when a linked archive id is not listed exactly once.
	/// </summary>
	public ObservableCollection<PeerArchiveChoiceViewModel> Archives { get; } = [];
	/// <summary>
	/// Rebuilt from the store by ReloadLinksAsync, with new choice objects each time.
	/// </summary>
	public ObservableCollection<PeerLinkChoiceViewModel> Links { get; } = [];
	/// <summary>
	/// Editor rows in rule order. The index of each row becomes the saved mapping order, so the
	/// first matching row wins when the store applies them.
	/// </summary>
	public ObservableCollection<PeerMappingRowViewModel> Mappings { get; } = [];
	public ObservableCollection<PeerSavedViewChoiceViewModel> SavedViews { get; } = [];
	/// <summary>
	/// Visible rows. CompareAsync fills it directly from the store, while ApplyRemediationFilters
	/// fills it from remediationAllResults.
	/// </summary>
	public ObservableCollection<PeerComparisonRowViewModel> Results { get; } = [];

	[ObservableProperty]
	private PeerLinkChoiceViewModel? selectedLink;
	[ObservableProperty]
	private PeerArchiveChoiceViewModel? leftArchive;
	[ObservableProperty]
	private PeerArchiveChoiceViewModel? rightArchive;
	[ObservableProperty]
	private PeerMappingRowViewModel? selectedMapping;
	[ObservableProperty]
	private PeerSavedViewChoiceViewModel? selectedSavedView;
	[ObservableProperty]
	private PeerComparisonRowViewModel? selectedResult;
	[ObservableProperty]
	private string linkName = string.Empty;
	[ObservableProperty]
	private string savedViewName = string.Empty;
	[ObservableProperty]
	private string searchText = string.Empty;
	[ObservableProperty]
	private bool showMissingOnLeft = true;
	[ObservableProperty]
	private bool showMissingOnRight = true;
	[ObservableProperty]
	private bool showMatching = true;
	[ObservableProperty]
	private bool showDiffering = true;
	[ObservableProperty]
	private bool showNeedsVerification = true;
	[ObservableProperty]
	private bool showMappingConflicts = true;
	[ObservableProperty]
	private bool restorableOnly;
	[ObservableProperty]
	private string summaryText = "Create or select a peer link.";
	[ObservableProperty]
	private string statusMessage = "Peer comparisons use saved evidence only. They do not read file contents.";
	[ObservableProperty]
	private bool isBusy;

	/// <summary>
	/// The constructor loads nothing from the store. InitializeAsync must be awaited afterwards to
	/// load links and pick a selection.
	/// </summary>
	public PeerComparisonWindowViewModel(
		IPeerComparisonStore store,
		IClock clock,
		IUserInteractionService interaction,
		IReadOnlyList<ArchiveCatalog> archives,
		Guid? preferredArchiveId,
		bool suppressExactMappingConfirmation = false,
		Func<bool, Task>? saveExactMappingConfirmationPreference = null) {
		this.store = store ?? throw new ArgumentNullException(nameof(store));
		this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
		this.interaction = interaction ?? throw new ArgumentNullException(nameof(interaction));
		this.suppressExactMappingConfirmation = suppressExactMappingConfirmation;
		this.saveExactMappingConfirmationPreference = saveExactMappingConfirmationPreference;
		ArgumentNullException.ThrowIfNull(archives);
		this.preferredArchiveId = preferredArchiveId;

		// Archives are listed by name, ignoring case, for the pickers. BeginNewLink falls back to
		// the first one.
		foreach (var archive in archives.OrderBy(static archive => archive.Name, StringComparer.OrdinalIgnoreCase)) {
			Archives.Add(new PeerArchiveChoiceViewModel(archive));
		}
	}

	/// <summary>
	/// Needs two different archives. Picking the same archive on both sides, or having only one
	/// archive, keeps saving off.
	/// </summary>
	public bool CanSaveLink => LeftArchive is not null && RightArchive is not null && LeftArchive.Id != RightArchive.Id && !IsBusy;
	public bool CanDeleteLink => SelectedLink is not null && !IsBusy;
	/// <summary>
	/// Requires more than one row, matching the guard in RemoveMapping, so the editor never reaches
	/// zero mappings.
	/// </summary>
	public bool CanRemoveMapping => SelectedMapping is not null && Mappings.Count > 1 && !IsBusy;
	/// <summary>
	/// Whether the selected row may move is left to OrderedPathMappingEditorPolicy. Unlike the down
	/// check, a null selection is passed through to it.
	/// </summary>
	public bool CanMoveMappingUp {
		get {
			var selected = SelectedMapping;
			return !IsBusy && OrderedPathMappingEditorPolicy.CanMoveUp(Mappings, selected);
		}
	}
	public bool CanMoveMappingDown {
		get {
			var selected = SelectedMapping;
			if (selected is null || IsBusy) {
				return false;
			}
			return OrderedPathMappingEditorPolicy.CanMoveDown(Mappings, selected);
		}
	}
	/// <summary>
	/// Enabled whenever a saved link is selected. Unsaved editor changes do not disable it.
	/// </summary>
	public bool CanCompare => SelectedLink is not null && !IsBusy;
	/// <summary>
	/// A name of only spaces counts as empty and keeps save off.
	/// </summary>
	public bool CanSaveView => SelectedLink is not null && !string.IsNullOrWhiteSpace(SavedViewName) && !IsBusy;
	public bool CanDeleteView => SelectedSavedView is not null && !IsBusy;
	public bool HasSelectedResult => SelectedResult is not null;
	/// <summary>
	/// The comparison with true turns a null selection into false.
	/// </summary>
	public bool SelectedResultHasRestoreSource => SelectedResult?.HasRestoreSource == true;
	public string SelectedResultEvidence => SelectedResult?.EvidenceSummary ?? "Select a comparison row to inspect its evidence.";
	public string SelectedResultCandidates => SelectedResult?.CandidateDetails ?? string.Empty;

	/// <summary>
	/// Safe to await more than once: only the first call loads.
	/// </summary>
	public async Task InitializeAsync() {
		if (initialized) {
			return;
		}

		// Marked before awaiting, so a second call made during the first load returns without
		// loading links twice.
		initialized = true;
		await ReloadLinksAsync().ConfigureAwait(true);
		// Selects the first link that involves the preferred archive on either side. Setting
		// SelectedLink triggers the link load; if none matches, a new link is started.
		var preferred = Links.FirstOrDefault(link =>
			preferredArchiveId is { } id && (link.Link.LeftArchiveId == id || link.Link.RightArchiveId == id));
		if (preferred is not null) {
			SelectedLink = preferred;
			return;
		}

		BeginNewLink();
	}

	/// <summary>
	/// Resets the editor to an unsaved link. Because SelectedLink ends as null, the next save
	/// generates a fresh link id instead of updating an existing one.
	/// </summary>
	[RelayCommand]
	private void BeginNewLink() {
		// Suppresses the link-load and saved-view reactions while SelectedLink and the editor
		// fields are reset together.
		loadingSelection = true;
		SelectedLink = null;
		LeftArchive = Archives.FirstOrDefault(archive => archive.Id == preferredArchiveId)
			?? Archives.FirstOrDefault();
		// Prefers a right archive that differs from the left. With only one archive, Right is null
		// and CanSaveLink stays false.
		RightArchive = Archives.FirstOrDefault(archive => archive.Id != LeftArchive?.Id);
		LinkName = LeftArchive is null || RightArchive is null ? string.Empty : $"{LeftArchive.Name} ↔ {RightArchive.Name}";
		ClearMappings();
		// A new link always starts with the catch-all "**" rule. The mapping list is never empty,
		// which RemoveMapping also enforces.
		AddMappingRow(new PeerMappingRowViewModel(Guid.CreateVersion7(), "**", "**"));
		SavedViews.Clear();
		Results.Clear();
		SummaryText = "New peer link — save it before comparing.";
		StatusMessage = "The default ** rule maps both archives. Plain paths match exactly; /* maps direct children and /** maps recursively.";
		loadingSelection = false;
		// Raised after loadingSelection is cleared, so bindings read the final left and right
		// choices.
		NotifyLinkCanExecute();
		NotifyMappingCanExecute();
	}

	[RelayCommand]
	private void AddMapping() {
		// A new row starts with empty prefixes. Its position comes from the editor policy rather
		// than always being the end of the list.
		var mapping = new PeerMappingRowViewModel(Guid.CreateVersion7(), string.Empty, string.Empty);
		var insertionIndex = OrderedPathMappingEditorPolicy.GetNewRuleInsertionIndex(Mappings);
		AddMappingRow(mapping, insertionIndex);
		SelectedMapping = mapping;
		NotifyMappingCanExecute();
	}

	[RelayCommand]
	private void RemoveMapping() {
		var selected = SelectedMapping;
		// The last remaining mapping cannot be removed, so a saved link always has at least one
		// rule.
		if (selected is null || Mappings.Count <= 1) {
			return;
		}

		var index = Mappings.IndexOf(selected);
		// Detaching the handler keeps a removed row from raising can-execute notifications, and
		// from being kept alive by this view model.
		selected.PropertyChanged -= OnMappingPropertyChanged;
		Mappings.Remove(selected);
		// Selects the previous row, or the first row when index 0 was removed. For example,
		// removing index 2 of 4 selects index 1; removing index 0 of 3 selects the new index 0.
		// Count is still at least 1 here.
		SelectedMapping = Mappings[Math.Clamp(index - 1, 0, Mappings.Count - 1)];
		NotifyMappingCanExecute();
	}

	[RelayCommand]
	private void MoveMappingUp() {
		// The command has no CanExecute binding, so the availability check is repeated here. The
		// policy reorders Mappings in place, which changes the saved rule order on the next save.
		var selected = SelectedMapping;
		if (!CanMoveMappingUp || selected is null) {
			return;
		}
		OrderedPathMappingEditorPolicy.MoveUp(Mappings, selected);
		NotifyMappingCanExecute();
	}

	[RelayCommand]
	private void MoveMappingDown() {
		// Mirrors MoveMappingUp: re-checks availability and lets the policy move the row one place
		// down in place.
		var selected = SelectedMapping;
		if (!CanMoveMappingDown || selected is null) {
			return;
		}
		OrderedPathMappingEditorPolicy.MoveDown(Mappings, selected);
		NotifyMappingCanExecute();
	}

	[RelayCommand]
	private async Task SaveLinkAsync() {
		var left = LeftArchive;
		var right = RightArchive;
		if (!CanSaveLink || left is null || right is null) {
			return;
		}

		IsBusy = true;
		try {
			var now = clock.UtcNow;
			// Reuses the selected link's id and creation time, so saving updates that link instead
			// of creating a new one.
			var linkId = SelectedLink?.Id ?? Guid.CreateVersion7();
			var link = new PeerArchiveLink(
				linkId,
				left.Id,
				right.Id,
				string.IsNullOrWhiteSpace(LinkName) ? $"{left.Name} ↔ {right.Name}" : LinkName.Trim(),
				SelectedLink?.Link.CreatedAtUtc ?? now,
				now);
			// The list position becomes the saved rule order, so moving rows in the editor changes
			// which rule applies first.
			var mappings = Mappings
				.Select((mapping, index) => new PeerSubtreeMapping(mapping.Id, linkId, index, mapping.LeftPrefix, mapping.RightPrefix))
				.ToArray();
			// The id returned by the store, not the local linkId, is used to pick the link after
			// the reload.
			var saved = await store.SaveLinkAsync(link, mappings, CancellationToken.None).ConfigureAwait(true);
			await ReloadLinksAsync(saved.Id).ConfigureAwait(true);
			StatusMessage = "Peer link and ordered path mappings saved. No archive files were read.";
		} catch (Exception exception) {
			StatusMessage = exception.Message;
		} finally {
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task DeleteLinkAsync() {
		var selected = SelectedLink;
		if (selected is null) {
			return;
		}

		var confirmed = await interaction.ConfirmAsync(
			"Delete peer link?",
			$"Delete “{selected.Name}”, its path mappings, and its saved views? Archive records and files on disk will not change.",
			"Delete link", "Cancel").ConfigureAwait(true);
		if (!confirmed) {
			return;
		}

		IsBusy = true;
		try {
			await store.DeleteLinkAsync(selected.Id, clock.UtcNow, CancellationToken.None).ConfigureAwait(true);
			// After deletion the old id is not among the reloaded links, so the selection resolves
			// to null and no load starts. BeginNewLink then fills the editor with defaults.
			await ReloadLinksAsync().ConfigureAwait(true);
			BeginNewLink();
			StatusMessage = "Peer link and its saved views were removed. Archive evidence was not changed.";
		} catch (Exception exception) {
			StatusMessage = exception.Message;
		} finally {
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task CompareAsync() {
		var selected = SelectedLink;
		if (selected is null) {
			return;
		}

		IsBusy = true;
		try {
			var result = await store.CompareAsync(selected.Id, CreateDefinition(), CancellationToken.None).ConfigureAwait(true);
			// Results is cleared only after the store call succeeded, so a failed comparison keeps
			// the previous rows on screen.
			Results.Clear();
			foreach (var row in result.Rows) {
				Results.Add(new PeerComparisonRowViewModel(row));
			}

			// The counts come from the store result, not from Results. N0 prints each count as a
			// whole number with the current culture's group separators.
			SummaryText = $"{result.Rows.Count:N0} rows • {result.MatchingCount:N0} matching • {result.DifferingCount:N0} differing • {result.MissingOnLeftCount:N0} missing left • {result.MissingOnRightCount:N0} missing right • {result.RestorableCount:N0} with possible restore sources";
			StatusMessage = $"Compared {result.LeftArchive.Name} and {result.RightArchive.Name} using saved evidence. " +
				"Offline archives can still be compared; no file content was read.";
			// Null when the comparison returned no rows.
			SelectedResult = Results.FirstOrDefault();
		} catch (Exception exception) {
			StatusMessage = exception.Message;
		} finally {
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task SaveViewAsync() {
		if (!CanSaveView || SelectedLink is not { } selectedLink) {
			return;
		}

		IsBusy = true;
		try {
			var now = clock.UtcNow;
			// Names match ignoring case and outer spaces. Saving "Errors " over an existing
			// "errors" overwrites that view and keeps its id and creation time.
			var existing = SavedViews.FirstOrDefault(view => string.Equals(view.Name, SavedViewName.Trim(), StringComparison.OrdinalIgnoreCase));
			var view = new PeerSavedComparisonView(
				existing?.Id ?? Guid.CreateVersion7(),
				selectedLink.Id,
				SavedViewName.Trim(),
				CreateDefinition(),
				existing?.View.CreatedAtUtc ?? now,
				now);
			var saved = await store.SaveViewAsync(view, CancellationToken.None).ConfigureAwait(true);
			// Passing the saved id reselects the view. Because this call is not inside a load,
			// ReloadViewsAsync then applies that view's definition and name, which equal the
			// current ones.
			await ReloadViewsAsync(saved.Id).ConfigureAwait(true);
			StatusMessage = $"Saved comparison view “{saved.Name}”.";
		} catch (Exception exception) {
			StatusMessage = exception.Message;
		} finally {
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task DeleteViewAsync() {
		var selected = SelectedSavedView;
		if (selected is null) {
			return;
		}

		var confirmed = await interaction.ConfirmAsync(
			"Delete saved comparison view?",
			$"Delete the saved view “{selected.Name}”? The peer link, archive records, and files on disk will not change.",
			"Delete view", "Cancel").ConfigureAwait(true);
		if (!confirmed) {
			return;
		}

		IsBusy = true;
		try {
			await store.DeleteViewAsync(selected.Id, clock.UtcNow, CancellationToken.None).ConfigureAwait(true);
			await ReloadViewsAsync().ConfigureAwait(true);
			SavedViewName = string.Empty;
			StatusMessage = "Saved comparison view removed.";
		} catch (Exception exception) {
			StatusMessage = exception.Message;
		} finally {
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task ReviewRestoreSourceAsync() {
		if (SelectedResult is not { } selected) {
			return;
		}

		var candidate = selected.Row.SourceCandidates
			.FirstOrDefault(candidate => candidate.IsRestoreEligible);
		if (candidate is null) {
			return;
		}

		var body = new UserDialogContent(
			$"Possible source\n{candidate.SourceArchiveName} / {candidate.SourceRelativePath}\n\nArchive Witness has not read this source again and has not changed the target. Restore will freshly check the source before changing the target file.",
			$"Target's saved reference checksum\n{candidate.Algorithm} {candidate.TargetReferenceDigest}\n\nRestore checks the source against this value, writes and checks a temporary copy, replaces the target with rollback protection, and then reads and checks the completed target. Restore does not change saved checksums or expected locations.");
		StatusMessage = $"Possible source: {candidate.SourceArchiveName} / {candidate.SourceRelativePath}. It needs a fresh integrity check before Restore changes a file.";
		await interaction.ShowMessageAsync("Possible Restore source", body, "OK").ConfigureAwait(true);
	}

	/// <summary>
	/// Rebuilds Links from the store and restores a selection. A link whose archive is not in
	/// Archives still appears, with "Missing archive" as that side's name.
	/// </summary>
	private async Task ReloadLinksAsync(Guid? selectLinkId = null) {
		var archiveNames = Archives.ToDictionary(archive => archive.Id, archive => archive.Name);
		// The store read happens before loadingSelection is set, so a failure here leaves Links
		// and the selection untouched.
		var links = await store.GetLinksAsync(CancellationToken.None).ConfigureAwait(true);
		loadingSelection = true;
		Links.Clear();
		foreach (var link in links) {
			Links.Add(new PeerLinkChoiceViewModel(
				link,
				archiveNames.GetValueOrDefault(link.LeftArchiveId, "Missing archive"),
				archiveNames.GetValueOrDefault(link.RightArchiveId, "Missing archive")));
		}

		var currentSelection = SelectedLink;
		var currentSelectionId = selectLinkId ?? currentSelection?.Id;
		// selectLinkId wins over the current selection. In both branches the selection is looked
		// up again among the new link choices, so a deleted link resolves to null.
		var selection = currentSelectionId is { } id
			? Links.FirstOrDefault(link => link.Id == id)
			: currentSelection is null
				? null
				: Links.FirstOrDefault(link => link.Id == currentSelection.Id);
		// loadingSelection is true here, so OnSelectedLinkChanged does not start a second load;
		// the load is awaited explicitly below instead.
		SelectedLink = selection;
		loadingSelection = false;
		if (selection is not null) {
			await LoadLinkAsync(selection).ConfigureAwait(true);
		}
	}

	/// <summary>
	/// Fills the editor from a saved link, then loads its mappings and saved views, then compares.
	/// loadingSelection stays set through the editor assignments so they do not count as user
	/// edits.
	/// </summary>
	private async Task LoadLinkAsync(PeerLinkChoiceViewModel selection) {
		if (selection is null) {
			return;
		}

		IsBusy = true;
		try {
			loadingSelection = true;
			// An archive missing from Archives becomes null here, which disables CanSaveLink for
			// this link.
			LeftArchive = Archives.FirstOrDefault(archive => archive.Id == selection.Link.LeftArchiveId);
			RightArchive = Archives.FirstOrDefault(archive => archive.Id == selection.Link.RightArchiveId);
			LinkName = selection.Name;
			var mappings = await store.GetMappingsAsync(selection.Id, CancellationToken.None).ConfigureAwait(true);
			// The old rows are cleared only after the store returned the new mappings. A failed
			// read leaves the previous rows in the editor.
			ClearMappings();
			foreach (var mapping in mappings) {
				AddMappingRow(new PeerMappingRowViewModel(mapping.Id, mapping.LeftPrefix, mapping.RightPrefix));
			}
			// A link stored with no mappings gets the catch-all row in the editor only. It reaches
			// the store only when the user saves the link.
			if (Mappings.Count == 0) {
				AddMappingRow(new PeerMappingRowViewModel(Guid.CreateVersion7(), "**", "**"));
			}
			SelectedMapping = Mappings.FirstOrDefault();
			await ReloadViewsAsync().ConfigureAwait(true);
			// Cleared before CompareAsync so a comparison triggered here behaves like a normal
			// user action. On failure, the catch clears it as well so the window does not stay in
			// loading mode.
			loadingSelection = false;
			// CompareAsync does not check IsBusy, so it runs while this load still holds IsBusy.
			// Its finally clears IsBusy before this method's own finally does.
			await CompareAsync().ConfigureAwait(true);
		} catch (Exception exception) {
			StatusMessage = exception.Message;
			loadingSelection = false;
		} finally {
			IsBusy = false;
		}
	}

	/// <summary>
	/// Rebuilds SavedViews for the selected link and optionally reselects one by id. With no
	/// selected link the list simply ends empty.
	/// </summary>
	private async Task ReloadViewsAsync(Guid? selectViewId = null) {
		// The caller's loadingSelection flag is saved and restored rather than cleared. That keeps
		// LoadLinkAsync in loading mode while views reload, so setting SelectedSavedView does not
		// apply a definition or start a comparison.
		var previousLoadingSelection = loadingSelection;
		loadingSelection = true;
		try {
			SavedViews.Clear();
			// Cleared before the list is refilled, so the old selection never points at a removed
			// item.
			SelectedSavedView = null;
			if (SelectedLink is not { } selectedLink) {
				return;
			}

			foreach (var view in await store.GetSavedViewsAsync(selectedLink.Id, CancellationToken.None).ConfigureAwait(true)) {
				SavedViews.Add(new PeerSavedViewChoiceViewModel(view));
			}

			// An id not found among the reloaded views leaves no view selected.
			SelectedSavedView = selectViewId is null ? null : SavedViews.FirstOrDefault(view => view.Id == selectViewId);
		} finally {
			loadingSelection = previousLoadingSelection;
		}

		// The selected view's filters are applied only when not called from within a load. During
		// a link load, the definition chosen by the user is left alone.
		if (SelectedSavedView is not null && !previousLoadingSelection) {
			ApplyDefinition(SelectedSavedView.View.Definition);
			SavedViewName = SelectedSavedView.Name;
		}
	}

	/// <summary>
	/// Converts the checkboxes into a view definition. For example, with only ShowMatching and
	/// ShowDiffering on, the statuses are Matching | Differing. With every box off they are None,
	/// which hides every row in local filtering.
	/// </summary>
	private PeerComparisonViewDefinition CreateDefinition() {
		var statuses = PeerComparisonStatusFilter.None;
		if (ShowMissingOnLeft) {
			statuses |= PeerComparisonStatusFilter.MissingOnLeft;
		}
		if (ShowMissingOnRight) {
			statuses |= PeerComparisonStatusFilter.MissingOnRight;
		}
		if (ShowMatching) {
			statuses |= PeerComparisonStatusFilter.Matching;
		}
		if (ShowDiffering) {
			statuses |= PeerComparisonStatusFilter.Differing;
		}
		if (ShowNeedsVerification) {
			statuses |= PeerComparisonStatusFilter.NeedsVerification;
		}
		if (ShowMappingConflicts) {
			statuses |= PeerComparisonStatusFilter.MappingConflict;
		}

		// SearchText is stored exactly as typed. Trimming happens only in NormalizeSearch during
		// local filtering.
		return new PeerComparisonViewDefinition(SearchText, statuses, RestorableOnly);
	}

	/// <summary>
	/// The inverse of CreateDefinition. Each assignment that changes a value runs its On…Changed
	/// hook, so outside ResetPeerFilters local filtering can run once per changed flag, and a
	/// changed search starts its own debounce.
	/// </summary>
	private void ApplyDefinition(PeerComparisonViewDefinition definition) {
		SearchText = definition.SearchText;
		ShowMissingOnLeft = definition.Statuses.HasFlag(PeerComparisonStatusFilter.MissingOnLeft);
		ShowMissingOnRight = definition.Statuses.HasFlag(PeerComparisonStatusFilter.MissingOnRight);
		ShowMatching = definition.Statuses.HasFlag(PeerComparisonStatusFilter.Matching);
		ShowDiffering = definition.Statuses.HasFlag(PeerComparisonStatusFilter.Differing);
		ShowNeedsVerification = definition.Statuses.HasFlag(PeerComparisonStatusFilter.NeedsVerification);
		ShowMappingConflicts = definition.Statuses.HasFlag(PeerComparisonStatusFilter.MappingConflict);
		RestorableOnly = definition.RestorableOnly;
	}

	private void NotifyLinkCanExecute() {
		OnPropertyChanged(nameof(CanSaveLink));
	}

	/// <summary>
	/// Re-raises the three mapping Can flags after any change to the list, the selection or a row's
	/// prefixes.
	/// </summary>
	private void NotifyMappingCanExecute() {
		OnPropertyChanged(nameof(CanRemoveMapping));
		OnPropertyChanged(nameof(CanMoveMappingUp));
		OnPropertyChanged(nameof(CanMoveMappingDown));
	}

	/// <summary>
	/// The handler is attached before the row is added, so prefix edits on any row in Mappings
	/// re-evaluate the mapping Can flags. Without an index the row is appended.
	/// </summary>
	private void AddMappingRow(PeerMappingRowViewModel mapping, int? index = null) {
		mapping.PropertyChanged += OnMappingPropertyChanged;
		if (index is null) {
			Mappings.Add(mapping);
			return;
		}
		Mappings.Insert(index.Value, mapping);
	}

	/// <summary>
	/// Handlers are detached before clearing so replaced rows no longer call back into this view
	/// model.
	/// </summary>
	private void ClearMappings() {
		foreach (var mapping in Mappings) {
			mapping.PropertyChanged -= OnMappingPropertyChanged;
		}
		Mappings.Clear();
	}

	/// <summary>
	/// Only prefix edits matter, because the move and remove rules may depend on them.
	/// </summary>
	private void OnMappingPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs) {
		if (eventArgs.PropertyName is nameof(PeerMappingRowViewModel.LeftPrefix) or nameof(PeerMappingRowViewModel.RightPrefix)) {
			NotifyMappingCanExecute();
		}
	}

	private static bool IsRootMapping(PeerMappingRowViewModel mapping) {
		return mapping.IsRootFallback;
	}

	/// <summary>
	/// One flag per status. An unknown status maps to None.
	/// </summary>
	private static PeerComparisonStatusFilter StatusFilter(PeerComparisonStatus status) {
		return status switch {
			PeerComparisonStatus.MissingOnLeft => PeerComparisonStatusFilter.MissingOnLeft,
			PeerComparisonStatus.MissingOnRight => PeerComparisonStatusFilter.MissingOnRight,
			PeerComparisonStatus.Matching => PeerComparisonStatusFilter.Matching,
			PeerComparisonStatus.Differing => PeerComparisonStatusFilter.Differing,
			PeerComparisonStatus.NeedsVerification => PeerComparisonStatusFilter.NeedsVerification,
			PeerComparisonStatus.MappingConflict => PeerComparisonStatusFilter.MappingConflict,
			_ => PeerComparisonStatusFilter.None
		};
	}

	/// <summary>
	/// Left is the source whose version becomes desired on the right.
	/// </summary>
	public bool CanMakeLeftDesiredOnRight => CanAdoptDesiredVersion(PeerComparisonSideKind.Left);

	public bool CanMakeRightDesiredOnLeft => CanAdoptDesiredVersion(PeerComparisonSideKind.Right);

	/// <summary>
	/// True when either direction is currently allowed.
	/// </summary>
	public bool CanChoosePeerDesiredVersion => CanMakeLeftDesiredOnRight || CanMakeRightDesiredOnLeft;

	/// <summary>
	/// Calling this again replaces the executor. The availability flags are re-raised immediately
	/// so the commands light up.
	/// </summary>
	public void ConfigurePeerDesiredVersionAuthority(Func<PeerDesiredVersionRequest, Task<PeerDesiredVersionResult>> executor) {
		peerDesiredVersionExecutor = executor ?? throw new ArgumentNullException(nameof(executor));
		NotifyDesiredVersionAvailability();
	}

	/// <summary>
	/// CanExecute is re-evaluated through NotifyDesiredVersionAvailability, which runs on
	/// selection, busy and executor changes.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanMakeLeftDesiredOnRight))]
	private async Task MakeLeftDesiredOnRightAsync() {
		await AdoptDesiredVersionAsync(PeerComparisonSideKind.Left).ConfigureAwait(true);
	}

	[RelayCommand(CanExecute = nameof(CanMakeRightDesiredOnLeft))]
	private async Task MakeRightDesiredOnLeftAsync() {
		await AdoptDesiredVersionAsync(PeerComparisonSideKind.Right).ConfigureAwait(true);
	}

	private bool CanAdoptDesiredVersion(PeerComparisonSideKind sourceSide) {
		// Desired-version adoption is offered only for Differing rows. Eligibility also depends on
		// the core service's check of both files.
		if (peerDesiredVersionExecutor is null || IsBusy || SelectedLink is null || SelectedResult?.Row.Status != PeerComparisonStatus.Differing) {
			return false;
		}

		// SelectedResult is non-null here, since a null row would have failed the Differing check
		// above.
		var source = sourceSide == PeerComparisonSideKind.Left ? SelectedResult.Row.Left.File : SelectedResult.Row.Right.File;
		var target = sourceSide == PeerComparisonSideKind.Left ? SelectedResult.Row.Right.File : SelectedResult.Row.Left.File;
		return PeerComparisonService.EvaluateDesiredVersionAdoption(source, target).IsEligible;
	}

	/// <summary>
	/// Confirms with the user, sends one PeerDesiredVersionRequest to the configured executor, and
	/// then refreshes the comparison only if the executor returned a result.
	/// </summary>
	private async Task AdoptDesiredVersionAsync(PeerComparisonSideKind sourceSide) {
		var selected = SelectedResult;
		var selectedLink = SelectedLink;
		// Eligibility is checked again because the selection or busy state may have changed since
		// the command was enabled.
		if (peerDesiredVersionExecutor is null || selected is null || selectedLink is null || !CanAdoptDesiredVersion(sourceSide)) {
			return;
		}

		// The null-forgiving operators rely on CanAdoptDesiredVersion having passed for a
		// Differing row whose sides both have files.
		var source = sourceSide == PeerComparisonSideKind.Left ? selected.Row.Left.File! : selected.Row.Right.File!;
		var target = sourceSide == PeerComparisonSideKind.Left ? selected.Row.Right.File! : selected.Row.Left.File!;
		// Single throws if either archive is no longer among the window's archive choices.
		var sourceArchive = Archives.Single(archive => archive.Id == source.ArchiveId);
		var targetArchive = Archives.Single(archive => archive.Id == target.ArchiveId);
		// Both checksum sets are shown one per line, so the user sees exactly what will be kept
		// and what replaced.
		var sourceReferences = FormatReferenceSet(source.ActiveReferences);
		var targetReferences = FormatReferenceSet(target.ActiveReferences);
		// Side names are chosen so the dialog always reads source side first, then target side.
		var sourceSideName = sourceSide == PeerComparisonSideKind.Left ? "left" : "right";
		var targetSideName = sourceSide == PeerComparisonSideKind.Left ? "right" : "left";
		var confirmed = await GetPeerInteraction().ConfirmTypedAsync(
			$"Make the {sourceSideName} version desired on the {targetSideName}?",
			new UserDialogContent(
				$"VERSION TO KEEP{Environment.NewLine}{sourceArchive.Name} — {DisplayPath(source.RelativePath)}{Environment.NewLine}{sourceReferences}{Environment.NewLine}{Environment.NewLine}" +
				$"VERSION TO REPLACE{Environment.NewLine}{targetArchive.Name} — {DisplayPath(target.RelativePath)}{Environment.NewLine}{targetReferences}{Environment.NewLine}{Environment.NewLine}" +
				"This replaces the target's saved checksums with the source version. The old target checksums remain in history. No file or saved location will change." +
				Environment.NewLine + Environment.NewLine +
				"The target will show Mismatch until you separately restore it or change this decision again.",
				"Before recording the decision, Archive Witness rechecks the peer link, path mapping, file identities, current Match state, and both checksum sets together. The audit history records that complete context. No file content is read or changed, and file changes do not need to be enabled. A later Restore still requires file-change access and a fresh source check."),
			"ADOPT", $"Make {sourceSideName} desired", "Cancel").ConfigureAwait(true);
		// A cancelled dialog returns before any request is built.
		if (!confirmed) {
			return;
		}

		// The request carries the link's UpdatedAtUtc, the mapping id, both file ids and paths,
		// and both checksum sets in algorithm order. It describes the exact state shown in the
		// confirmation.
		var request = new PeerDesiredVersionRequest(
			Guid.CreateVersion7(),
			selectedLink.Id,
			selectedLink.Link.UpdatedAtUtc,
			selected.Row.MappingId,
			sourceSide,
			source.ArchiveId,
			source.FileId,
			source.RelativePath,
			target.ArchiveId,
			target.FileId,
			target.RelativePath,
			ToDigestValues(source.ActiveReferences),
			ToDigestValues(target.ActiveReferences),
			clock.UtcNow);
		// Busy is set before the executor runs so both desired-version commands are disabled
		// during the call.
		IsBusy = true;
		NotifyDesiredVersionAvailability();
		PeerDesiredVersionResult? result = null;
		try {
			result = await peerDesiredVersionExecutor(request).ConfigureAwait(true);
		} catch (Exception exception) {
			// A failure is shown both in the status line and in a dialog through the peer
			// interaction service.
			StatusMessage = exception.Message;
			await GetPeerInteraction().ShowMessageAsync("Could not change desired version", exception.Message, "OK").ConfigureAwait(true);
		} finally {
			IsBusy = false;
			NotifyDesiredVersionAvailability();
		}
		// The comparison refreshes only after the executor returned a result. A thrown exception
		// leaves the table as it was.
		if (result is not null) {
			// Uses the full-list refresh, so the table is rebuilt from remediationAllResults under
			// the current local filters.
			var refreshFailure = await RefreshComparisonAfterCatalogChangeAsync().ConfigureAwait(true);
			StatusMessage = string.IsNullOrWhiteSpace(refreshFailure)
				? result.Message
				: $"{result.Message}{Environment.NewLine}{Environment.NewLine}The decision was recorded, but the open peer comparison could not refresh: {refreshFailure}";
		}
	}

	/// <summary>
	/// Raises both the property flags and the commands' CanExecute, since the buttons bind to the
	/// commands.
	/// </summary>
	private void NotifyDesiredVersionAvailability() {
		OnPropertyChanged(nameof(CanMakeLeftDesiredOnRight));
		OnPropertyChanged(nameof(CanMakeRightDesiredOnLeft));
		OnPropertyChanged(nameof(CanChoosePeerDesiredVersion));
		MakeLeftDesiredOnRightCommand.NotifyCanExecuteChanged();
		MakeRightDesiredOnLeftCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// Sorted by algorithm enum value so the request lists checksums in a fixed order. An empty
	/// dictionary gives an empty array.
	/// </summary>
	private static FileDigestValue[] ToDigestValues(IReadOnlyDictionary<FileDigestAlgorithm, string> references) {
		return references
			.OrderBy(reference => reference.Key)
			.Select(reference => new FileDigestValue(reference.Key, reference.Value))
			.ToArray();
	}

	/// <summary>
	/// One line per algorithm, for example "SHA-256: " followed by the value. An empty set gives an
	/// empty string.
	/// </summary>
	private static string FormatReferenceSet(IReadOnlyDictionary<FileDigestAlgorithm, string> references) {
		return string.Join(Environment.NewLine, references
			.OrderBy(reference => reference.Key)
			.Select(reference => $"{DisplayDesiredVersionAlgorithm(reference.Key)}: {reference.Value}"));
	}

	/// <summary>
	/// Algorithms without a display name fall back to their enum name.
	/// </summary>
	private static string DisplayDesiredVersionAlgorithm(FileDigestAlgorithm algorithm) => algorithm switch {
		FileDigestAlgorithm.Blake3 => "BLAKE3",
		FileDigestAlgorithm.Sha256 => "SHA-256",
		FileDigestAlgorithm.Sha512 => "SHA-512",
		FileDigestAlgorithm.Sha1 => "SHA-1",
		FileDigestAlgorithm.Md5 => "MD5",
		_ => algorithm.ToString()
	};

	/// <summary>
	/// Uses the same candidate that restore would offer first: the newest-verified eligible source.
	/// </summary>
	public bool CanRestoreSelectedPeer {
		get {
			var candidate = GetSelectedRestoreCandidate();
			// A target side that is neither Left nor Right resolves to null, which disables
			// Restore.
			var targetArchive = ResolveTargetArchive(candidate);
			return peerRestoreExecutor is not null
				&& candidate is not null
				&& targetArchive is not null
				&& IsArchiveWriteEnabled(targetArchive.Id)
				&& !IsBusy;
		}
	}

	/// <summary>
	/// A single unwritable or unresolved target disables the whole batch, so the batch never starts
	/// with some files blocked up front.
	/// </summary>
	public bool CanRestoreVisiblePeerCandidates {
		get {
			var candidates = GetVisibleRestoreCandidates();
			return peerRestoreExecutor is not null
				&& candidates.Length > 0
				&& !VisibleRestoreTargetsRequireWriteAccess(candidates)
				&& !IsBusy;
		}
	}

	/// <summary>
	/// Distinguishes "a candidate exists but its archive is not writable" from "no candidate at
	/// all", which is what the warning text needs.
	/// </summary>
	public bool SelectedRestoreRequiresWriteAccess {
		get {
			var candidate = GetSelectedRestoreCandidate();
			return candidate is not null
				&& ResolveTargetArchive(candidate) is { } targetArchive
				&& !IsArchiveWriteEnabled(targetArchive.Id);
		}
	}

	/// <summary>
	/// With no visible candidates this is false, because Any over an empty sequence is false.
	/// </summary>
	public bool VisibleRestoreRequiresWriteAccess =>
		VisibleRestoreTargetsRequireWriteAccess(GetVisibleRestoreCandidates());

	public bool HasRestoreWriteAccessWarning => SelectedRestoreRequiresWriteAccess || VisibleRestoreRequiresWriteAccess;

	/// <summary>
	/// The message for the selected row takes precedence over the batch message. An empty string
	/// means no warning.
	/// </summary>
	public string RestoreWriteAccessWarning {
		get {
			var candidate = GetSelectedRestoreCandidate();
			if (candidate is not null
				&& ResolveTargetArchive(candidate) is { } targetArchive
				&& !IsArchiveWriteEnabled(targetArchive.Id)) {
				return $"To restore this file, enable file changes for “{targetArchive.Name}” in the main window.";
			}

			return !VisibleRestoreRequiresWriteAccess
				? string.Empty
				: "To restore these files, enable file changes in the main window for every target archive.";
		}
	}

	/// <summary>
	/// Both delegates are required. Configuring again replaces them while keeping the single event
	/// subscription.
	/// </summary>
	public void ConfigureTransactionalRestore(
		Func<PeerRestoreRequest, Task<ArchiveRestoreResult>> restoreExecutor,
		Func<Guid, bool> isArchiveWriteEnabled) {
		peerRestoreExecutor = restoreExecutor ?? throw new ArgumentNullException(nameof(restoreExecutor));
		this.isArchiveWriteEnabled = isArchiveWriteEnabled ?? throw new ArgumentNullException(nameof(isArchiveWriteEnabled));
		// The property-change handler is attached only once, even if restore is configured again
		// with new delegates.
		if (!m8BehaviorEnabled) {
			m8BehaviorEnabled = true;
			PropertyChanged += OnM8PropertyChanged;
		}
		NotifyM8Availability();
	}

	/// <summary>
	/// The write check is called fresh on each read of the flags, so re-raising them is enough when
	/// write access changes elsewhere.
	/// </summary>
	public void RefreshWriteAccessAvailability() => NotifyM8Availability();

	[RelayCommand(CanExecute = nameof(CanRestoreSelectedPeer))]
	private async Task RestoreSelectedPeerAsync() {
		var selected = SelectedResult;
		if (peerRestoreExecutor is null || selected is null || !CanRestoreSelectedPeer) {
			return;
		}

		// Most recently verified sources come first. Unknown verification times sort last, and
		// ties are broken by archive name and then path. Option 1 in the chooser is therefore the
		// newest check.
		var candidates = selected.Row.SourceCandidates
			.Where(candidate => candidate.IsRestoreEligible)
			.OrderByDescending(candidate => candidate.SourceLastVerifiedAtUtc)
			.ThenBy(candidate => candidate.SourceArchiveName, StringComparer.OrdinalIgnoreCase)
			.ThenBy(candidate => candidate.SourceRelativePath, StringComparer.OrdinalIgnoreCase)
			.ToArray();
		// Null means the user cancelled or entered an invalid number, and nothing is restored.
		var candidate = await ChooseRestoreCandidateAsync(candidates).ConfigureAwait(true);
		if (candidate is null) {
			return;
		}

		var interaction = GetPeerInteraction();
		// The target path is the selected row's own path on the target side.
		var targetPath = candidate.TargetSide == PeerComparisonSideKind.Left ? selected.LeftPath : selected.RightPath;
		// The target archive comes from the current Left and Right selection, and may be null if
		// the editor has changed.
		var targetArchive = candidate.TargetSide == PeerComparisonSideKind.Left ? LeftArchive : RightArchive;
		if (targetArchive is null) {
			await interaction.ShowMessageAsync("Restore unavailable", "The target archive is no longer available in this peer link.", "OK").ConfigureAwait(true);
			return;
		}
		// The verification time is shown in local time with the short "g" date and time format.
		var retainedEvidence = candidate.SourceLastVerifiedAtUtc is { } verifiedAt
			? $"Last complete source check: {verifiedAt.LocalDateTime:g}. The source will be read again now."
			: "The time of the last complete source check is unavailable. The source will be read again now.";
		var mediaTest = ValidateMediaBeforeRestore
			? Environment.NewLine + "The temporary copy will also receive a full media test before replacement."
			: string.Empty;
		var confirmed = await interaction.ConfirmAsync(
			"Restore this file?",
			new UserDialogContent(
				$"Replace the target file with a freshly checked copy of the source?{Environment.NewLine}{Environment.NewLine}" +
				$"Target: {targetArchive.Name} — {DisplayM8Path(targetPath)}{Environment.NewLine}" +
				$"Source: {candidate.SourceArchiveName} — {DisplayM8Path(candidate.SourceRelativePath)}{Environment.NewLine}{Environment.NewLine}" +
				"The target file on disk will change. Its saved checksums will not change.",
				$"{retainedEvidence}{Environment.NewLine}{Environment.NewLine}Archive Witness freshly verifies the source, copies it to a temporary file beside the target, independently verifies that copy, installs it with rollback protection, and verifies the completed target." + mediaTest),
			"Restore file", "Cancel").ConfigureAwait(true);
		// A declined confirmation returns before IsBusy is touched.
		if (!confirmed) {
			return;
		}

		await ExecuteRestoreAsync(candidate, targetArchive.Id, interaction).ConfigureAwait(true);
	}

	[RelayCommand(CanExecute = nameof(CanRestoreVisiblePeerCandidates))]
	private async Task RestoreVisiblePeerCandidatesAsync() {
		if (peerRestoreExecutor is null || !CanRestoreVisiblePeerCandidates) {
			return;
		}

		// The batch always uses each row's most recently verified eligible source, with no prompt.
		// It covers only the rows currently visible in Results.
		var proposals = Results
			.Select(row => (Row: row, Candidate: row.Row.SourceCandidates
				.Where(candidate => candidate.IsRestoreEligible)
				.OrderByDescending(candidate => candidate.SourceLastVerifiedAtUtc)
				.FirstOrDefault()))
			.Where(item => item.Candidate is not null)
			.Select(item => (item.Row, Candidate: item.Candidate!))
			.ToArray();
		// Returns quietly when no visible row has an eligible source.
		if (proposals.Length == 0) {
			return;
		}

		// The dialog lists at most 8 targets. For example, 11 proposals show 8 lines and then
		// "…and 3 more".
		var sample = string.Join(Environment.NewLine, proposals.Take(8).Select(item => {
			var targetPath = item.Candidate.TargetSide == PeerComparisonSideKind.Left
				? item.Row.LeftPath
				: item.Row.RightPath;
			return $"• {DisplayM8Path(targetPath)} ← {item.Candidate.SourceArchiveName} — {DisplayM8Path(item.Candidate.SourceRelativePath)}";
		}));
		if (proposals.Length > 8) {
			sample += $"{Environment.NewLine}• …and {proposals.Length - 8:N0} more";
		}

		var interaction = GetPeerInteraction();
		var confirmed = await interaction.ConfirmAsync(
			proposals.Length == 1 ? "Restore visible file?" : $"Restore {proposals.Length:N0} visible files?",
			new UserDialogContent(
				$"Replace {proposals.Length:N0} target file{(proposals.Length == 1 ? string.Empty : "s")} with freshly checked copies from the listed sources?{Environment.NewLine}{Environment.NewLine}{sample}{Environment.NewLine}{Environment.NewLine}Target files on disk will change. Their saved checksums will not change.",
				"For each file, Archive Witness freshly verifies the source, copies it to a temporary file beside the target, independently verifies that copy, installs it with rollback protection, and verifies the completed target. The batch stops if a file cannot complete safely."),
			proposals.Length == 1 ? "Restore file" : $"Restore {proposals.Length:N0} files", "Cancel").ConfigureAwait(true);
		if (!confirmed) {
			return;
		}

		// Counts only restores reported as succeeded, so the stop message names how many finished
		// before the stop.
		var completed = 0;
		string? stoppedMessage = null;
		// Busy stays set across the whole batch, blocking other commands until every file is done
		// or the batch stops.
		IsBusy = true;
		NotifyM8Availability();
		try {
			// Files are restored one at a time. The first failure or exception stops the rest, and
			// the files already done stay restored.
			foreach (var (_, candidate) in proposals) {
				// Resolved per file from the editor's current left and right choices, the same way
				// as for a single restore.
				var targetArchive = candidate.TargetSide == PeerComparisonSideKind.Left ? LeftArchive : RightArchive;
				if (targetArchive is null) {
					stoppedMessage = $"Batch restore stopped after {completed:N0} completed file{(completed == 1 ? string.Empty : "s")}. The target archive is no longer available in this peer link.";
					break;
				}
				// Each request gets its own clock stamp, so files restored later in the batch
				// carry later times.
				var restore = await peerRestoreExecutor(new PeerRestoreRequest(
					targetArchive.Id,
					candidate.TargetFileId,
					candidate.SourceArchiveId,
					candidate.SourceFileId,
					ValidateMediaBeforeRestore,
					clock.UtcNow)).ConfigureAwait(true);
				// A result without success stops the batch, and its notice text is included in the
				// stop message.
				if (!restore.Succeeded) {
					stoppedMessage = $"Batch restore stopped after {completed:N0} completed file{(completed == 1 ? string.Empty : "s")}. {Text.OperationNoticeText.Render(restore.Notice)}";
					break;
				}
				completed++;
			}
		} catch (Exception exception) {
			stoppedMessage = $"Batch restore stopped after {completed:N0} completed file{(completed == 1 ? string.Empty : "s")}. {exception.Message}";
		} finally {
			IsBusy = false;
			NotifyM8Availability();
		}

		// Refreshes even after a stopped batch, because the completed restores have already
		// changed the catalog.
		var refreshFailure = await RefreshComparisonAfterCatalogChangeAsync().ConfigureAwait(true);
		// A stopped batch reports the stop, plus any refresh failure, in both the status line and
		// a dialog.
		if (stoppedMessage is not null) {
			StatusMessage = AppendRefreshFailure(stoppedMessage, refreshFailure);
			await interaction.ShowMessageAsync("Batch restore stopped", StatusMessage, "OK").ConfigureAwait(true);
			return;
		}

		// Singular or plural wording is chosen from completed, for example "1 file" and "3 files".
		var completionMessage = $"Restored and checked integrity for {completed:N0} file{(completed == 1 ? string.Empty : "s")}. The target's saved checksums were unchanged.";
		StatusMessage = AppendRefreshFailure(completionMessage, refreshFailure);
		await interaction.ShowMessageAsync("Batch restore complete", StatusMessage, "OK").ConfigureAwait(true);
	}

	/// <summary>
	/// Runs one restore request and reports its outcome. A returned result, successful or not,
	/// triggers a refresh. An exception means the restore never produced a result, and no refresh
	/// happens.
	/// </summary>
	private async Task ExecuteRestoreAsync(
		PeerSourceCandidate candidate,
		Guid targetArchiveId,
		IUserInteractionService interaction) {
		if (peerRestoreExecutor is null) {
			return;
		}

		ArchiveRestoreResult? result = null;
		Exception? startFailure = null;
		IsBusy = true;
		NotifyM8Availability();
		// Shown before the executor is awaited, so the status line reads queued while the restore
		// runs.
		StatusMessage = "Restore queued. Archive Witness will freshly check the source integrity before writing the target.";
		try {
			result = await peerRestoreExecutor(new PeerRestoreRequest(
				targetArchiveId,
				candidate.TargetFileId,
				candidate.SourceArchiveId,
				candidate.SourceFileId,
				ValidateMediaBeforeRestore,
				clock.UtcNow)).ConfigureAwait(true);

		} catch (Exception exception) {
			startFailure = exception;
		} finally {
			IsBusy = false;
			NotifyM8Availability();
		}

		// The dialog title follows Succeeded, while the body is the rendered notice plus any
		// refresh failure.
		if (result is not null) {
			var refreshFailure = await RefreshComparisonAfterCatalogChangeAsync().ConfigureAwait(true);
			var outcome = AppendRefreshFailure(Text.OperationNoticeText.Render(result.Notice), refreshFailure);
			StatusMessage = outcome;
			await interaction.ShowMessageAsync(
				result.Succeeded ? "Restore complete" : "Restore stopped",
				outcome,
				"OK").ConfigureAwait(true);
		} else if (startFailure is not null) {
			StatusMessage = startFailure.Message;
			await interaction.ShowMessageAsync("Restore could not start", startFailure.Message, "OK").ConfigureAwait(true);
		}
	}

	/// <summary>
	/// Reruns the full default comparison after a catalog change. It returns null on success, or
	/// the reason text when the link is gone, the window is busy, or the store call or filtering
	/// failed.
	/// </summary>
	private async Task<string?> RefreshComparisonAfterCatalogChangeAsync() {
		var selected = SelectedLink;
		if (selected is null) {
			return "The selected peer link is no longer available, so the comparison could not be refreshed.";
		}
		// Callers clear IsBusy before calling this. If another operation took IsBusy in the
		// meantime, the refresh is skipped and the reason is returned for the status text.
		if (IsBusy) {
			return "The peer comparison is still busy, so the post-restore comparison could not be refreshed.";
		}

		IsBusy = true;
		NotifyM8Availability();
		try {
			// Always asks for the default, unfiltered definition so remediationAllResults holds
			// every row. Filters are then applied locally, which lets them change without another
			// store call.
			var result = await store.CompareAsync(selected.Id, PeerComparisonViewDefinition.Default, CancellationToken.None).ConfigureAwait(true);
			// The full list is replaced only after the store call succeeded, so a failure keeps
			// the old rows.
			remediationAllResults.Clear();
			remediationAllResults.AddRange(result.Rows.Select(row => new PeerComparisonRowViewModel(row)));
			ApplyRemediationFilters();
			return null;
		} catch (Exception exception) {
			return exception.Message;
		} finally {
			IsBusy = false;
			NotifyM8Availability();
		}
	}

	/// <summary>
	/// A null or blank failure returns the message unchanged. Otherwise the failure is appended
	/// after a blank line.
	/// </summary>
	private static string AppendRefreshFailure(string message, string? refreshFailure) =>
		string.IsNullOrWhiteSpace(refreshFailure)
			? message
			: $"{message}{Environment.NewLine}{Environment.NewLine}The restore result was recorded, but the open peer comparison could not refresh: {refreshFailure}";

	/// <summary>
	/// With no candidates it returns null, and with one it returns that one without asking. With
	/// several it lists them numbered from 1 and suggests "1", which is the newest-verified source
	/// in the caller's ordering.
	/// </summary>
	private async Task<PeerSourceCandidate?> ChooseRestoreCandidateAsync(IReadOnlyList<PeerSourceCandidate> candidates) {
		if (candidates.Count == 0) {
			return null;
		}
		if (candidates.Count == 1) {
			return candidates[0];
		}

		var choices = string.Join(Environment.NewLine, candidates.Select((candidate, index) =>
			$"{index + 1}. {candidate.SourceArchiveName} — {DisplayM8Path(candidate.SourceRelativePath)} (last complete check {(candidate.SourceLastVerifiedAtUtc is { } verifiedAt ? verifiedAt.LocalDateTime.ToString("g") : "unknown")})"));
		var answer = await GetPeerInteraction().PromptTextAsync(
			"Choose restore source",
			"More than one source matches the target's saved checksum. Enter the source number to use. Every choice will still be freshly read before restore." + Environment.NewLine + Environment.NewLine + choices,
			"1",
			"Use source").ConfigureAwait(true);
		// Anything other than a number from 1 to the candidate count is treated as cancel. For
		// example, with 3 candidates, "0", "4" or "x" return null and nothing is restored.
		return int.TryParse(answer, out var selectedNumber) && selectedNumber >= 1 && selectedNumber <= candidates.Count
			? candidates[selectedNumber - 1]
			: null;
	}

	/// <summary>
	/// Only these four properties affect restore availability. Changes to Results are covered by
	/// ApplyRemediationFilters, which raises availability itself.
	/// </summary>
	private void OnM8PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs) {
		if (eventArgs.PropertyName is nameof(SelectedResult) or nameof(IsBusy) or nameof(LeftArchive) or nameof(RightArchive)) {
			NotifyM8Availability();
		}
	}

	/// <summary>
	/// Raises every restore-related property and both commands' CanExecute in one place.
	/// </summary>
	private void NotifyM8Availability() {
		OnPropertyChanged(nameof(CanRestoreSelectedPeer));
		OnPropertyChanged(nameof(CanRestoreVisiblePeerCandidates));
		OnPropertyChanged(nameof(SelectedRestoreRequiresWriteAccess));
		OnPropertyChanged(nameof(VisibleRestoreRequiresWriteAccess));
		OnPropertyChanged(nameof(HasRestoreWriteAccessWarning));
		OnPropertyChanged(nameof(RestoreWriteAccessWarning));
		RestoreSelectedPeerCommand.NotifyCanExecuteChanged();
		RestoreVisiblePeerCandidatesCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// Same ordering as the single-restore chooser's first option, without its name and path
	/// tie-breaks. Null when no row is selected or it has no eligible source.
	/// </summary>
	private PeerSourceCandidate? GetSelectedRestoreCandidate() {
		return SelectedResult?.Row.SourceCandidates
			.Where(candidate => candidate.IsRestoreEligible)
			.OrderByDescending(candidate => candidate.SourceLastVerifiedAtUtc)
			.FirstOrDefault();
	}

	/// <summary>
	/// At most one candidate per visible row. Rows without an eligible source are dropped, so the
	/// array can be shorter than Results.
	/// </summary>
	private PeerSourceCandidate?[] GetVisibleRestoreCandidates() {
		return Results
			.Select(row => row.Row.SourceCandidates
				.Where(candidate => candidate.IsRestoreEligible)
				.OrderByDescending(candidate => candidate.SourceLastVerifiedAtUtc)
				.FirstOrDefault())
			.Where(candidate => candidate is not null)
			.ToArray();
	}

	/// <summary>
	/// Maps the candidate's target side onto the editor's current left or right archive. A null
	/// candidate gives null.
	/// </summary>
	private PeerArchiveChoiceViewModel? ResolveTargetArchive(PeerSourceCandidate? candidate) => candidate?.TargetSide switch {
		PeerComparisonSideKind.Left => LeftArchive,
		PeerComparisonSideKind.Right => RightArchive,
		_ => null
	};

	/// <summary>
	/// DistinctBy checks each target archive once. For example, ten candidates that all target the
	/// right archive call the write check once. Unresolved targets share the null key and still
	/// count as needing access.
	/// </summary>
	private bool VisibleRestoreTargetsRequireWriteAccess(IReadOnlyList<PeerSourceCandidate?> candidates) {
		return candidates
			.Select(ResolveTargetArchive)
			.DistinctBy(target => target?.Id)
			.Any(target => target is null || !IsArchiveWriteEnabled(target.Id));
	}

	/// <summary>
	/// Restore stays disabled until ConfigureTransactionalRestore supplies the write-access check.
	/// </summary>
	private bool IsArchiveWriteEnabled(Guid archiveId) => isArchiveWriteEnabled?.Invoke(archiveId) == true;

	/// <summary>
	/// Only swaps separators. Unlike DisplayPath, an empty path stays empty.
	/// </summary>
	private static string DisplayM8Path(string path) => path.Replace('/', '\\');

	/// <summary>
	/// For a row missing on one side, lets the user pick the counterpart file in the missing
	/// archive. It then checks that file against the store, and saves an exact left/right pair as a
	/// new first mapping on the link.
	/// </summary>
	public async Task FindMissingCounterpartAsync() {
		var selected = SelectedResult;
		var missingSide = GetMissingCounterpartSide(selected);
		var link = SelectedLink;
		// The search is not offered while link edits are unsaved. The new exact mapping is built
		// from the editor's Mappings, so saving it would also save those edits.
		if (selected is null || missingSide is null || link is null || IsBusy || HasPendingConfigurationChanges) {
			return;
		}

		// The missing archive comes from the saved link, not from the editor's left and right
		// choices.
		var missingArchiveId = missingSide == PeerComparisonSideKind.Left ? link.Link.LeftArchiveId : link.Link.RightArchiveId;
		var missingArchive = Archives.Single(item => item.Id == missingArchiveId);
		var missing = missingSide == PeerComparisonSideKind.Left ? selected.Row.Left : selected.Row.Right;
		var present = missingSide == PeerComparisonSideKind.Left ? selected.Row.Right : selected.Row.Left;
		// Both the present file's current checksums and its saved references are offered as search
		// values. Duplicates are removed after normalizing.
		var knownValues = (present.File?.CurrentDigests ?? new Dictionary<FileDigestAlgorithm, string>())
			.Concat(present.File?.ActiveReferences ?? new Dictionary<FileDigestAlgorithm, string>())
			.Select(pair => new FileDigestValue(pair.Key, pair.Value).Normalize())
			.Distinct()
			.ToArray();
		// The finder gets the missing archive's root, the path the row expected there, and the
		// checksum values to search by.
		var interactionRequest = new FileFinderInteractionRequest(
			missingArchive.Name,
			missingArchive.Catalog.RootPath,
			new FileFinderRequest(missingArchiveId, missing.ExpectedRelativePath, knownValues));
		// A null selection means the finder was closed without a choice, and nothing changes.
		var selection = await GetPeerInteraction().FindCatalogFileAsync(interactionRequest).ConfigureAwait(true);
		if (selection is null) {
			return;
		}

		var interaction = GetPeerInteraction();
		IsBusy = true;
		PeerCatalogFileSnapshot snapshot;
		try {
			snapshot = await store.GetFileSnapshotAsync(selection.File.FileId, CancellationToken.None).ConfigureAwait(true)
				?? throw new InvalidOperationException("The selected file is no longer available. Refresh the archive and try again.");
			// The snapshot is read again from the store because the finder's choice may be stale.
			// It must still be present, in the missing archive, and a Protected, included file.
			if (snapshot.ArchiveId != missingArchiveId || !snapshot.IsPresent) {
				throw new InvalidOperationException("The selected file is no longer present on the missing side. Refresh the comparison and try again.");
			}
			if (snapshot.LocationRole != LocationRole.Expected || snapshot.ScopeTreatment != FileScopeTreatment.Protected) {
				throw new InvalidOperationException("Peer mappings compare Protected expected files. Review this file's location and scope separately before saving it as a peer counterpart.");
			}
		} catch (Exception exception) {
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not use counterpart", exception.Message, "OK").ConfigureAwait(true);
			return;
		} finally {
			IsBusy = false;
		}

		// The present side's file is needed for its path. If it is gone, the exception here is not
		// inside the catch above.
		var presentFile = present.File ?? throw new InvalidOperationException("The present-side file is no longer available. Refresh the comparison and try again.");
		// Each side takes the chosen file's path when it is the missing side, and the present
		// file's path otherwise. For example, with Left missing, leftPath is the chosen file and
		// rightPath the present right file.
		var leftPath = missingSide == PeerComparisonSideKind.Left ? snapshot.RelativePath : presentFile.RelativePath;
		var rightPath = missingSide == PeerComparisonSideKind.Right ? snapshot.RelativePath : presentFile.RelativePath;
		var suppressFuturePrompt = false;
		// The confirmation is skipped entirely once the user has chosen Don't ask again.
		if (!suppressExactMappingConfirmation) {
			var exactMappingConfirmation = await interaction.ConfirmWithPreferenceAsync(
				"Save exact peer mapping?",
				new UserDialogContent(
					$"Save these two exact files as a pair in “{link.Name}”?{Environment.NewLine}{Environment.NewLine}Left:  {DisplayPath(leftPath)}{Environment.NewLine}Right: {DisplayPath(rightPath)}{Environment.NewLine}{Environment.NewLine}This records only that the files belong together. It does not accept a location, approve a checksum, or change a file.",
					"Plain paths apply only to these exact files. Folder rules use /* for files directly in one folder and /** for files in that folder and below it. If saved evidence later makes one file a possible Restore source, Archive Witness still checks it again and uses the full protected Restore process before changing the target."),
				"Save exact mapping", "Don't ask again for exact peer mappings", "Cancel").ConfigureAwait(true);
			if (!exactMappingConfirmation.Confirmed) {
				return;
			}
			if (exactMappingConfirmation.SuppressFuturePrompts) {
				suppressFuturePrompt = true;
			}
		}

		var saved = false;
		IsBusy = true;
		try {
			var now = clock.UtcNow;
			// A record copy that changes only UpdatedAtUtc. Id, archives, name and creation time
			// stay as saved.
			var updatedLink = link.Link with {UpdatedAtUtc = now};
			// The mapping positions are rebuilt from the editor order, and the exact-file rule is
			// placed in front by the core service. That lets it take effect before any folder
			// rules.
			var updatedMappings = Mappings
				.Select((mapping, index) => new PeerSubtreeMapping(mapping.Id, link.Id, index, mapping.LeftPrefix, mapping.RightPrefix))
				.ToArray();
			var mappings = ArchiveWitness.Core.Services.PeerComparisonService.PrependExactFileMapping(
				link.Id,
				Guid.CreateVersion7(),
				leftPath,
				rightPath,
				updatedMappings);
			// The saved link's id is not read back. The reload below uses link.Id.
			await store.SaveLinkAsync(updatedLink, mappings, CancellationToken.None).ConfigureAwait(true);
			saved = true;
		} catch (Exception exception) {
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not save exact peer mapping", exception.Message, "OK").ConfigureAwait(true);
		} finally {
			IsBusy = false;
		}
		if (!saved) {
			return;
		}

		// The Don't ask again choice is applied only after the mapping saved. If saving the
		// preference fails, the mapping stays saved and only the preference is reported.
		if (suppressFuturePrompt) {
			suppressExactMappingConfirmation = true;
			if (saveExactMappingConfirmationPreference is not null) {
				try {
					await saveExactMappingConfirmationPreference(true).ConfigureAwait(true);
				} catch (Exception exception) {
					await interaction.ShowMessageAsync("Mapping saved; preference not saved", "The exact peer mapping was saved, but Archive Witness could not save the Don't ask again preference: " + exception.Message, "OK").ConfigureAwait(true);
				}
			}
		}

		// Reloading with the link id reselects it, which starts the normal load of its mappings,
		// views and comparison.
		await ReloadLinksAsync(link.Id).ConfigureAwait(true);
		// Cleared after the reload so that the following refresh is not blocked by its
		// pending-changes check.
		HasPendingConfigurationChanges = false;
		await RefreshComparisonRemediatedAsync().ConfigureAwait(true);
		StatusMessage = $"Saved exact peer mapping: {DisplayPath(leftPath)} ↔ {DisplayPath(rightPath)}. No location or checksum was approved or changed. Restore availability uses saved evidence only, and the source must still be read and checked against saved checksum evidence again.";
	}

	/// <summary>
	/// Only Missing rows have a missing side. Every other status gives null, which makes
	/// FindMissingCounterpartAsync return.
	/// </summary>
	private static PeerComparisonSideKind? GetMissingCounterpartSide(PeerComparisonRowViewModel? selected) {
		return selected?.Row.Status switch {
			PeerComparisonStatus.MissingOnLeft => PeerComparisonSideKind.Left,
			PeerComparisonStatus.MissingOnRight => PeerComparisonSideKind.Right,
			_ => null
		};
	}

	/// <summary>
	/// Refresh needs a saved link with no unsaved edits and no running operation.
	/// </summary>
	public bool CanRefreshComparisonRemediated => SelectedLink is not null && !HasPendingConfigurationChanges && !IsBusy;

	public string SelectedResultEvidenceSimple => FormatSelectedEvidence(SelectedResult?.Row);

	public string SelectedResultCandidatesSimple => FormatSelectedCandidates(SelectedResult);

	/// <summary>
	/// Replaces the dialog service on every call but subscribes the property handler only once.
	/// With no link selected, the link editor opens so the user can create one.
	/// </summary>
	public void EnablePeerRemediationBehavior(IUserInteractionService peerWindowInteraction)
	{
		this.peerWindowInteraction = peerWindowInteraction ?? throw new ArgumentNullException(nameof(peerWindowInteraction));
		if (remediationBehaviorEnabled)
		{
			return;
		}

		remediationBehaviorEnabled = true;
		PropertyChanged += OnRemediationPropertyChanged;
		if (SelectedLink is null)
		{
			IsLinkConfigurationExpanded = true;
		}
	}

	/// <summary>
	/// Edits made while a selection is loading, or while busy, come from this code rather than the
	/// user, so they do not mark the configuration dirty.
	/// </summary>
	public void MarkPeerConfigurationDirty()
	{
		if (loadingSelection || IsBusy)
		{
			return;
		}

		HasPendingConfigurationChanges = true;
		StatusMessage = SelectedLink is null
			? "Save the new peer link before comparing archives."
			: "Link configuration changed. Save the link before refreshing the comparison.";
		OnPropertyChanged(nameof(CanRefreshComparisonRemediated));
	}

	/// <summary>
	/// Public entry for the host. It returns without doing anything when there is no link, unsaved
	/// edits exist or the window is busy.
	/// </summary>
	public async Task RefreshComparisonForDisplayAsync()
	{
		await RefreshComparisonRemediatedAsync().ConfigureAwait(true);
	}

	[RelayCommand]
	private void BeginNewLinkRemediated()
	{
		BeginNewLink();
		// A new link is marked dirty at once, so refresh stays off until it is saved.
		HasPendingConfigurationChanges = true;
		IsLinkConfigurationExpanded = true;
		IsFilterOptionsExpanded = false;
		IsSavedViewsExpanded = false;
		// Clears the full-result list and empties the visible table, so rows from the previous
		// link do not remain.
		remediationAllResults.Clear();
		ApplyRemediationFilters();
	}

	[RelayCommand]
	private void AddMappingRemediated()
	{
		AddMapping();
		MarkPeerConfigurationDirty();
	}

	[RelayCommand]
	private async Task SaveLinkRemediatedAsync()
	{
		var left = LeftArchive;
		var right = RightArchive;
		if (!CanSaveLink || left is null || right is null)
		{
			return;
		}

		var interaction = GetPeerInteraction();
		Guid? savedId = null;
		IsBusy = true;
		try
		{
			var now = clock.UtcNow;
			var linkId = SelectedLink?.Id ?? Guid.CreateVersion7();
			var link = new PeerArchiveLink(
				linkId,
				left.Id,
				right.Id,
				string.IsNullOrWhiteSpace(LinkName) ? $"{left.Name} ↔ {right.Name}" : LinkName.Trim(),
				SelectedLink?.Link.CreatedAtUtc ?? now,
				now);
			var mappings = Mappings
				.Select((mapping, index) => new PeerSubtreeMapping(mapping.Id, linkId, index, mapping.LeftPrefix, mapping.RightPrefix))
				.ToArray();
			var saved = await store.SaveLinkAsync(link, mappings, CancellationToken.None).ConfigureAwait(true);
			savedId = saved.Id;
			// Cleared inside the try, so it only clears when the store accepted the save.
			HasPendingConfigurationChanges = false;
		}
		catch (Exception exception)
		{
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not save peer link", exception.Message, "OK").ConfigureAwait(true);
		}
		finally
		{
			IsBusy = false;
		}

		if (savedId is { } currentSavedId) {
			await ReloadLinksAsync(currentSavedId).ConfigureAwait(true);
			// Set again after the reload because the refresh below returns early while it is true.
			HasPendingConfigurationChanges = false;
			IsLinkConfigurationExpanded = false;
			StatusMessage = "Peer link saved. Mapping changes are now applied.";
			await RefreshComparisonRemediatedAsync().ConfigureAwait(true);
		}
	}

	[RelayCommand]
	private async Task DeleteLinkRemediatedAsync()
	{
		var selected = SelectedLink;
		if (selected is null)
		{
			return;
		}

		var interaction = GetPeerInteraction();
		var confirmed = await interaction.ConfirmAsync(
			"Delete peer link?",
			$"Delete “{selected.Name}”, its path mappings, and its saved views? Archive records and files on disk will not change.",
			"Delete link", "Cancel").ConfigureAwait(true);
		if (!confirmed)
		{
			return;
		}

		var deleted = false;
		IsBusy = true;
		try
		{
			await store.DeleteLinkAsync(selected.Id, clock.UtcNow, CancellationToken.None).ConfigureAwait(true);
			deleted = true;
		}
		catch (Exception exception)
		{
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not delete peer link", exception.Message, "OK").ConfigureAwait(true);
		}
		finally
		{
			IsBusy = false;
		}

		if (deleted)
		{
			await ReloadLinksAsync().ConfigureAwait(true);
			BeginNewLinkRemediated();
			StatusMessage = "Peer link and its saved views were removed. Archive evidence was not changed.";
		}
	}

	[RelayCommand]
	private async Task RefreshComparisonRemediatedAsync()
	{
		var selected = SelectedLink;
		if (selected is null || HasPendingConfigurationChanges || IsBusy)
		{
			return;
		}

		var interaction = GetPeerInteraction();
		IsBusy = true;
		try
		{
			var result = await store.CompareAsync(selected.Id, PeerComparisonViewDefinition.Default, CancellationToken.None).ConfigureAwait(true);
			var rows = result.Rows.Select(row => new PeerComparisonRowViewModel(row)).ToArray();
			remediationAllResults.Clear();
			remediationAllResults.AddRange(rows);
			ApplyRemediationFilters();
			StatusMessage = $"Refreshed {result.LeftArchive.Name} ↔ {result.RightArchive.Name} using saved evidence. No file content was read.";
		}
		catch (Exception exception)
		{
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not refresh comparison", exception.Message, "OK").ConfigureAwait(true);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private void ResetPeerFilters()
	{
		// Prevents one filter pass per reset property; a single pass runs at the end instead.
		suppressRemediationFilterRefresh = true;
		try
		{
			SearchText = string.Empty;
			ShowMissingOnLeft = true;
			ShowMissingOnRight = true;
			ShowMatching = true;
			ShowDiffering = true;
			ShowNeedsVerification = true;
			ShowMappingConflicts = true;
			RestorableOnly = false;
			SelectedSavedView = null;
		}
		finally
		{
			suppressRemediationFilterRefresh = false;
		}
		ApplyRemediationFilters();
	}

	[RelayCommand]
	private async Task SaveViewRemediatedAsync()
	{
		if (!CanSaveView || SelectedLink is not { } selectedLink)
		{
			return;
		}

		var interaction = GetPeerInteraction();
		IsBusy = true;
		try
		{
			var now = clock.UtcNow;
			var existing = SavedViews.FirstOrDefault(view => string.Equals(view.Name, SavedViewName.Trim(), StringComparison.OrdinalIgnoreCase));
			var view = new PeerSavedComparisonView(
				existing?.Id ?? Guid.CreateVersion7(),
				selectedLink.Id,
				SavedViewName.Trim(),
				CreateDefinition(),
				existing?.View.CreatedAtUtc ?? now,
				now);
			var saved = await store.SaveViewAsync(view, CancellationToken.None).ConfigureAwait(true);
			await ReloadViewsAsync(saved.Id).ConfigureAwait(true);
			StatusMessage = $"Saved comparison view “{saved.Name}”.";
		}
		catch (Exception exception)
		{
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not save comparison view", exception.Message, "OK").ConfigureAwait(true);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task DeleteViewRemediatedAsync()
	{
		var selected = SelectedSavedView;
		if (selected is null)
		{
			return;
		}

		var interaction = GetPeerInteraction();
		var confirmed = await interaction.ConfirmAsync(
			"Delete saved comparison view?",
			$"Delete the saved view “{selected.Name}”? The peer link, archive records, and files on disk will not change.",
			"Delete view", "Cancel").ConfigureAwait(true);
		if (!confirmed)
		{
			return;
		}

		IsBusy = true;
		try
		{
			await store.DeleteViewAsync(selected.Id, clock.UtcNow, CancellationToken.None).ConfigureAwait(true);
			await ReloadViewsAsync().ConfigureAwait(true);
			SavedViewName = string.Empty;
			StatusMessage = "Saved comparison view removed.";
		}
		catch (Exception exception)
		{
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not delete comparison view", exception.Message, "OK").ConfigureAwait(true);
		}
		finally
		{
			IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task ReviewRestoreSourceRemediatedAsync()
	{
		if (SelectedResult is not { } selected)
		{
			return;
		}

		var candidate = selected.Row.SourceCandidates
			.FirstOrDefault(candidate => candidate.IsRestoreEligible);
		if (candidate is null)
		{
			return;
		}

		var sourcePath = PeerComparisonWindowViewModel.DisplayPath(candidate.SourceRelativePath);
		var body = new UserDialogContent(
			$"Possible source\n{candidate.SourceArchiveName} — {sourcePath}\n\nThis comparison did not read or change either file. Archive Witness will read and check the source again before Restore changes the target.",
			$"The possible source's current {candidate.Algorithm} checksum matches the target's saved reference checksum. Restore checks the source again, writes and checks a temporary copy, replaces the target with rollback protection, and then reads and checks the completed target.");
		StatusMessage = $"Possible source: {candidate.SourceArchiveName} — {sourcePath}. It needs a fresh integrity check before Restore.";
		await GetPeerInteraction().ShowMessageAsync("Possible Restore source", body, "OK").ConfigureAwait(true);
	}

	/// <summary>
	/// Recomputes derived display and refresh flags when their inputs change. It also resets
	/// per-link state whenever the link selection changes.
	/// </summary>
	private void OnRemediationPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
	{
		switch (eventArgs.PropertyName)
		{
			case nameof(SelectedResult):
				OnPropertyChanged(nameof(SelectedResultEvidenceSimple));
				OnPropertyChanged(nameof(SelectedResultCandidatesSimple));
				OnPropertyChanged("CanFindMissingCounterpart");
				break;
			case nameof(IsBusy):
			case nameof(HasPendingConfigurationChanges):
				OnPropertyChanged(nameof(CanRefreshComparisonRemediated));
				OnPropertyChanged("CanFindMissingCounterpart");
				break;
			case nameof(SelectedLink):
				// Switching links drops unsaved-edit state and the old result list. A delayed
				// refresh is queued because the load itself goes through CompareAsync, which does
				// not update remediationAllResults.
				HasPendingConfigurationChanges = false;
				// The editor opens only when no link is selected.
				IsLinkConfigurationExpanded = SelectedLink is null;
				remediationAllResults.Clear();
				OnPropertyChanged(nameof(CanRefreshComparisonRemediated));
				if (SelectedLink is not null)
				{
					// Bumping the generation cancels any refresh still waiting for an earlier
					// link. Only the newest selection's delayed refresh passes the generation
					// checks in RefreshAfterLinkLoadAsync.
					var generation = ++remediationLinkGeneration;
					_ = RefreshAfterLinkLoadAsync(generation);
				}
				break;
		}
	}

	private async Task RefreshAfterLinkLoadAsync(int generation)
	{
		// Waits briefly so the link load started by OnSelectedLinkChanged can set IsBusy first. It
		// then polls every 25 ms until that load clears IsBusy, so the refresh does not return
		// early on its own busy check.
		await Task.Delay(75).ConfigureAwait(true);
		// Stops waiting as soon as a newer selection bumps the generation, even if still busy.
		while (generation == remediationLinkGeneration && IsBusy)
		{
			await Task.Delay(25).ConfigureAwait(true);
		}

		// The generation is checked again after waiting. A newer link selection, or unsaved
		// mapping edits, make this stale refresh do nothing.
		if (generation == remediationLinkGeneration && SelectedLink is not null && !HasPendingConfigurationChanges)
		{
			await RefreshComparisonRemediatedAsync().ConfigureAwait(true);
		}
	}

	private void QueueRemediationFilterRefresh()
	{
		if (suppressRemediationFilterRefresh)
		{
			return;
		}

		// Debounces typing. Each keystroke starts a 180 ms timer, and only the timer whose
		// generation is still current applies the filters. For example, typing "abc" quickly
		// filters once, about 180 ms after the "c".
		var generation = ++remediationFilterGeneration;
		_ = ApplyRemediationFiltersAfterDelayAsync(generation);
	}

	/// <summary>
	/// Runs after the debounce delay and applies filters only if no newer keystroke has bumped the
	/// generation.
	/// </summary>
	private async Task ApplyRemediationFiltersAfterDelayAsync(int generation)
	{
		await Task.Delay(180).ConfigureAwait(true);
		if (generation == remediationFilterGeneration)
		{
			ApplyRemediationFilters();
		}
	}

	/// <summary>
	/// The value is ignored. Checkbox changes filter immediately rather than through the search
	/// debounce.
	/// </summary>
	private void RemediationFilterChanged(bool _)
	{
		if (!suppressRemediationFilterRefresh)
		{
			ApplyRemediationFilters();
		}
	}

	private void ApplyRemediationFilters()
	{
		// ApplyRemediationFilters sets SelectedResult, which raises change events that can lead
		// back here. This guard stops that re-entry while Results is being rebuilt.
		if (applyingRemediationFilters)
		{
			return;
		}

		// The definition is built from the current checkboxes and search text, the same as for
		// saving a view.
		var definition = CreateDefinition();
		// The selection is remembered by mapping id and relative key, not by object, because a
		// refresh builds new row view models. If the row is filtered out, the first shown row is
		// selected instead.
		var selectedKey = SelectedResult is { } selected
			? (selected.Row.MappingId, selected.Row.RelativeKey)
			: ((Guid MappingId, string RelativeKey)?)null;
		// Materialized once so the rebuild and the counts below use the same rows.
		var matching = remediationAllResults
			.Where(row => MatchesRemediationDefinition(row, definition))
			.ToArray();

		// Set only around the Results rebuild. The counts below are computed from the local
		// matching array, so they need no guard.
		applyingRemediationFilters = true;
		try
		{
			Results.Clear();
			foreach (var row in matching)
			{
				Results.Add(row);
			}
			SelectedResult = selectedKey is { } key
				? Results.FirstOrDefault(row => row.Row.MappingId == key.MappingId && string.Equals(row.Row.RelativeKey, key.RelativeKey, StringComparison.OrdinalIgnoreCase)) ?? Results.FirstOrDefault()
				: Results.FirstOrDefault();
		}
		finally
		{
			applyingRemediationFilters = false;
		}

		// These status counts are taken from the filtered rows only. Needs-verification and
		// conflict rows are included in the shown total but have no separate count.
		var matchingCount = matching.Count(row => row.Row.Status == PeerComparisonStatus.Matching);
		var differingCount = matching.Count(row => row.Row.Status == PeerComparisonStatus.Differing);
		var leftCount = matching.Count(row => row.Row.Status == PeerComparisonStatus.MissingOnLeft);
		var rightCount = matching.Count(row => row.Row.Status == PeerComparisonStatus.MissingOnRight);
		var restorableCount = matching.Count(row => row.HasRestoreSource);
		// Counts reflect only the filtered rows, while the total is every row from the last full
		// comparison. For example, "40 shown of 250" with ShowMatching turned off.
		SummaryText = $"{matching.Length:N0} shown of {remediationAllResults.Count:N0} • {matchingCount:N0} matching • {differingCount:N0} differing • {leftCount:N0} missing left • {rightCount:N0} missing right • {restorableCount:N0} source candidates";
		// The visible set changed, so batch-restore availability and warnings must be recomputed.
		NotifyM8Availability();
	}

	/// <summary>
	/// Checks status, then the restore-only filter, then the search text. An empty or whitespace
	/// search accepts every row that passed the first two checks.
	/// </summary>
	private static bool MatchesRemediationDefinition(PeerComparisonRowViewModel row, PeerComparisonViewDefinition definition)
	{
		// A status with no matching filter flag maps to None and is always hidden.
		if ((definition.Statuses & StatusFilter(row.Row.Status)) == PeerComparisonStatusFilter.None)
		{
			return false;
		}
		if (definition.RestorableOnly && !row.HasRestoreSource)
		{
			return false;
		}
		var search = NormalizeSearch(definition.SearchText);
		if (search.Length == 0)
		{
			return true;
		}
		// Path text is compared with backslashes turned into slashes, so "a\b" and "a/b" both find
		// "a/b". Checksum text below is compared as-is, ignoring case.
		if (new[]
		{
			row.LeftPath,
			row.RightPath,
			row.StatusText,
			row.LeftEvidenceText,
			row.RightEvidenceText,
			row.RestoreSourceText,
			row.Row.EvidenceSummary,
			row.CandidateDetails,
			RelationshipSummary(row)
		}.Any(value => ContainsNormalized(value, search)))
		{
			return true;
		}
		foreach (var value in EnumerateDigestText(row.Row))
		{
			if (value.Contains(search, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Yields checksum strings lazily in order: left current, left references, right current, right
	/// references, then each candidate's target reference and its source current value when
	/// present. A side with no file yields nothing.
	/// </summary>
	private static IEnumerable<string> EnumerateDigestText(ComparisonRow row)
	{
		if (row.Left.File is { } left)
		{
			foreach (var value in left.CurrentDigests.Values)
			{
				yield return value;
			}
			foreach (var value in left.ActiveReferences.Values)
			{
				yield return value;
			}
		}
		if (row.Right.File is { } right)
		{
			foreach (var value in right.CurrentDigests.Values)
			{
				yield return value;
			}
			foreach (var value in right.ActiveReferences.Values)
			{
				yield return value;
			}
		}
		foreach (var candidate in row.SourceCandidates)
		{
			yield return candidate.TargetReferenceDigest;
			if (candidate.SourceCurrentDigest is not null)
			{
				yield return candidate.SourceCurrentDigest;
			}
		}
	}

	/// <summary>
	/// Picks one explanation in priority order: no row, mapping conflict, an eligible restore
	/// source, a historical duplicate's label, then a fixed text per status.
	/// </summary>
	private static string FormatSelectedEvidence(ComparisonRow? row)
	{
		if (row is null)
		{
			return "Select a comparison row to inspect its evidence.";
		}
		if (row.Status == PeerComparisonStatus.MappingConflict)
		{
			return "More than one saved file maps to this side and path. Adjust the link mappings before comparing this row.";
		}
		if (row.HasEligibleRestoreSource)
		{
			return $"{DisplayStatus(row.Status)}. A possible restore source is available, but Archive Witness has not read it and checked its integrity again yet.";
		}
		var relationship = row.SourceCandidates.FirstOrDefault(candidate => candidate.Relationship == PeerSourceRelationship.HistoricalAuthorizedDuplicate);
		if (relationship is not null)
		{
			return relationship.EvidenceLabel;
		}
		return row.Status switch {
			PeerComparisonStatus.Matching => "The latest saved checksum observations agree. This comparison did not read either file.",
			PeerComparisonStatus.Differing => "Both mapped files are present and their latest saved checksums disagree. A difference does not show which version to keep. Make that decision first. Restore is offered only when the target is Missing or Mismatch and a possible source has matching saved evidence; the source is still read again before any change.",
			PeerComparisonStatus.NeedsVerification => "There is not enough current saved checksum evidence to compare these files.",
			PeerComparisonStatus.MissingOnLeft => "The mapped file is missing on the left side.",
			PeerComparisonStatus.MissingOnRight => "The mapped file is missing on the right side.",
			_ => DisplayStatus(row.Status)
		};
	}

	/// <summary>
	/// One block per candidate, separated by a blank line. A row without candidates gives an empty
	/// string.
	/// </summary>
	private static string FormatSelectedCandidates(PeerComparisonRowViewModel? selected)
	{
		var row = selected?.Row;
		if (row is null || row.SourceCandidates.Count == 0)
		{
			return string.Empty;
		}
		return string.Join(Environment.NewLine + Environment.NewLine, row.SourceCandidates.Select(candidate =>
		{
			var path = $"{candidate.SourceArchiveName} — {DisplayPath(candidate.SourceRelativePath)}";
			return candidate.Relationship switch
			{
				PeerSourceRelationship.HistoricalAuthorizedDuplicate => candidate.EvidenceLabel + Environment.NewLine + "Previous duplicate: " + path,
				PeerSourceRelationship.AuthorizedDuplicate => "Accepted duplicate: " + path + Environment.NewLine + (candidate.IsRestoreEligible ? "Current saved evidence matches the target's saved checksum." : "Not a current restore source."),
				PeerSourceRelationship.MappedPeer => "Mapped peer: " + path + Environment.NewLine + (candidate.IsRestoreEligible ? "Current saved evidence matches the target's saved checksum." : "Not a current restore source."),
				_ => $"{candidate.Relationship}: {path}"
			};
		}));
	}

	/// <summary>
	/// Public so row views can show it. An empty RelativeKey is shown as an exact pairing.
	/// Otherwise the first historical duplicate, authorized duplicate or mapped peer is described,
	/// in that priority, and the result is empty when none exists.
	/// </summary>
	public static string RelationshipSummary(PeerComparisonRowViewModel row)
	{
		ArgumentNullException.ThrowIfNull(row);
		if (row.Row.RelativeKey.Length == 0)
		{
			return "Exact peer mapping — " + DisplayPath(row.LeftPath) + " ↔ " + DisplayPath(row.RightPath);
		}
		var duplicate = row.Row.SourceCandidates.FirstOrDefault(candidate => candidate.Relationship == PeerSourceRelationship.HistoricalAuthorizedDuplicate);
		if (duplicate is not null)
		{
			return duplicate.EvidenceLabel;
		}
		var authorized = row.Row.SourceCandidates.FirstOrDefault(candidate => candidate.Relationship == PeerSourceRelationship.AuthorizedDuplicate);
		if (authorized is not null)
		{
			return "Authorized duplicate — " + authorized.SourceArchiveName + " — " + DisplayPath(authorized.SourceRelativePath);
		}
		var peer = row.Row.SourceCandidates.FirstOrDefault(candidate => candidate.Relationship == PeerSourceRelationship.MappedPeer);
		return peer is null ? string.Empty : "Mapped peer — " + peer.SourceArchiveName;
	}

	private static string DisplayPath(string path)
	{
		// An empty path is shown as "(root)", and separators are shown as backslashes.
		return string.IsNullOrEmpty(path) ? "(root)" : path.Replace('/', '\\');
	}

	/// <summary>
	/// Null becomes empty. For example, "  a\b " becomes "a/b".
	/// </summary>
	private static string NormalizeSearch(string? value)
	{
		return (value ?? string.Empty).Trim().Replace('\\', '/');
	}

	/// <summary>
	/// Null values never match, since an empty string does not contain a non-empty search.
	/// </summary>
	private static bool ContainsNormalized(string? value, string search)
	{
		return (value ?? string.Empty).Replace('\\', '/').Contains(search, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Statuses without a listed label fall back to their enum name.
	/// </summary>
	private static string DisplayStatus(PeerComparisonStatus status)
	{
		return status switch
		{
			PeerComparisonStatus.MissingOnLeft => "Missing on left",
			PeerComparisonStatus.MissingOnRight => "Missing on right",
			PeerComparisonStatus.Matching => "Matching",
			PeerComparisonStatus.Differing => "Differing",
			PeerComparisonStatus.NeedsVerification => "Integrity check needed",
			PeerComparisonStatus.MappingConflict => "Mapping conflict",
			_ => status.ToString()
		};
	}

	/// <summary>
	/// The window service, when set, is used for every dialog in the remediation and restore paths.
	/// </summary>
	private IUserInteractionService GetPeerInteraction() => peerWindowInteraction ?? interaction;

	/// <summary>
	/// Binding wrapper for SearchText. The change is always raised, even when the value was equal,
	/// so the bound control shows the real value.
	/// </summary>
	public string SearchTextLive
	{
		get => SearchText;
		set
		{
			// The full-result snapshot is taken before the search changes, so the first local
			// search still has every row to filter.
			EnsureRemediationResultSnapshot();
			if (!string.Equals(SearchText, value, StringComparison.Ordinal))
			{
				SearchText = value;
			}
			OnPropertyChanged(nameof(SearchTextLive));
		}
	}

	/// <summary>
	/// This and the six Filter wrappers below pass through SetLocalFilter, which seeds the full-row
	/// list before changing the underlying Show flag.
	/// </summary>
	public bool FilterMissingOnLeft
	{
		get => ShowMissingOnLeft;
		set
		{
			SetLocalFilter(value, ShowMissingOnLeft, newValue => ShowMissingOnLeft = newValue, nameof(FilterMissingOnLeft));
		}
	}

	public bool FilterMissingOnRight
	{
		get => ShowMissingOnRight;
		set
		{
			SetLocalFilter(value, ShowMissingOnRight, newValue => ShowMissingOnRight = newValue, nameof(FilterMissingOnRight));
		}
	}

	public bool FilterMatching
	{
		get => ShowMatching;
		set
		{
			SetLocalFilter(value, ShowMatching, newValue => ShowMatching = newValue, nameof(FilterMatching));
		}
	}

	public bool FilterDiffering
	{
		get => ShowDiffering;
		set
		{
			SetLocalFilter(value, ShowDiffering, newValue => ShowDiffering = newValue, nameof(FilterDiffering));
		}
	}

	public bool FilterNeedsVerification
	{
		get => ShowNeedsVerification;
		set
		{
			SetLocalFilter(value, ShowNeedsVerification, newValue => ShowNeedsVerification = newValue, nameof(FilterNeedsVerification));
		}
	}

	public bool FilterMappingConflicts
	{
		get => ShowMappingConflicts;
		set
		{
			SetLocalFilter(value, ShowMappingConflicts, newValue => ShowMappingConflicts = newValue, nameof(FilterMappingConflicts));
		}
	}

	/// <summary>
	/// Wraps RestorableOnly the same way as the status filters.
	/// </summary>
	public bool FilterRestoreCandidatesOnly
	{
		get => RestorableOnly;
		set
		{
			SetLocalFilter(value, RestorableOnly, newValue => RestorableOnly = newValue, nameof(FilterRestoreCandidatesOnly));
		}
	}

	/// <summary>
	/// A shorter candidate text in which each eligible source gets one extra line about the fresh
	/// check still required.
	/// </summary>
	public string SelectedResultCandidatesConcise => FormatSelectedCandidatesConcise(SelectedResult?.Row);

	/// <summary>
	/// Subscribes its handler only once and seeds the full-row list from the rows already shown.
	/// </summary>
	public void EnablePeerRemediationSecondPass()
	{
		if (secondPassRemediationEnabled)
		{
			return;
		}

		secondPassRemediationEnabled = true;
		PropertyChanged += OnSecondPassPropertyChanged;
		EnsureRemediationResultSnapshot();
	}

	[RelayCommand]
	private async Task SaveLinkRemediatedSecondPassAsync()
	{
		var left = LeftArchive;
		var right = RightArchive;
		if (!CanSaveLink || left is null || right is null)
		{
			return;
		}

		// The link is rejected if the same archive pair is already linked, in either left/right
		// order. The existing link is then selected instead.
		var existingPair = Links.FirstOrDefault(existing =>
			existing.Id != SelectedLink?.Id &&
			((existing.Link.LeftArchiveId == left.Id && existing.Link.RightArchiveId == right.Id) ||
			 (existing.Link.LeftArchiveId == right.Id && existing.Link.RightArchiveId == left.Id)));
		if (existingPair is not null)
		{
			var duplicateMessage = $"These archives are already linked in Link “{existingPair.Name}”.";
			StatusMessage = duplicateMessage;
			await GetPeerInteraction().ShowMessageAsync("Archives already linked", duplicateMessage, "OK").ConfigureAwait(true);
			// Selecting the existing link starts its load, which replaces the editor's archives,
			// name and mappings with that link's saved values.
			SelectedLink = existingPair;
			IsLinkConfigurationExpanded = true;
			return;
		}

		var interaction = GetPeerInteraction();
		Guid? savedId = null;
		IsBusy = true;
		try
		{
			var now = clock.UtcNow;
			var linkId = SelectedLink?.Id ?? Guid.CreateVersion7();
			var link = new PeerArchiveLink(
				linkId,
				left.Id,
				right.Id,
				string.IsNullOrWhiteSpace(LinkName) ? $"{left.Name} ↔ {right.Name}" : LinkName.Trim(),
				SelectedLink?.Link.CreatedAtUtc ?? now,
				now);
			var mappings = Mappings
				.Select((mapping, index) => new PeerSubtreeMapping(mapping.Id, linkId, index, mapping.LeftPrefix, mapping.RightPrefix))
				.ToArray();
			var saved = await store.SaveLinkAsync(link, mappings, CancellationToken.None).ConfigureAwait(true);
			savedId = saved.Id;
			HasPendingConfigurationChanges = false;
		}
		catch (Exception exception)
		{
			StatusMessage = exception.Message;
			await interaction.ShowMessageAsync("Could not save peer link", exception.Message, "OK").ConfigureAwait(true);
		}
		finally
		{
			IsBusy = false;
		}

		if (savedId is { } currentSavedId)
		{
			await ReloadLinksAsync(currentSavedId).ConfigureAwait(true);
			HasPendingConfigurationChanges = false;
			IsLinkConfigurationExpanded = false;
			StatusMessage = "Peer link saved. Mapping changes are now applied.";
			await RefreshComparisonRemediatedAsync().ConfigureAwait(true);
		}
	}

	/// <summary>
	/// Keeps the wrapper properties in sync with the generated ones, and seeds the full-row list
	/// when filters or saved views are expanded.
	/// </summary>
	private void OnSecondPassPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
	{
		switch (eventArgs.PropertyName)
		{
			case nameof(SelectedResult):
				OnPropertyChanged(nameof(SelectedResultCandidatesConcise));
				break;
			// The guards make this run only when a section opens, not when it closes.
			case nameof(IsFilterOptionsExpanded) when IsFilterOptionsExpanded:
			case nameof(IsSavedViewsExpanded) when IsSavedViewsExpanded:
				EnsureRemediationResultSnapshot();
				break;
			case nameof(SearchText):
				OnPropertyChanged(nameof(SearchTextLive));
				break;
			case nameof(ShowMissingOnLeft):
				OnPropertyChanged(nameof(FilterMissingOnLeft));
				break;
			case nameof(ShowMissingOnRight):
				OnPropertyChanged(nameof(FilterMissingOnRight));
				break;
			case nameof(ShowMatching):
				OnPropertyChanged(nameof(FilterMatching));
				break;
			case nameof(ShowDiffering):
				OnPropertyChanged(nameof(FilterDiffering));
				break;
			case nameof(ShowNeedsVerification):
				OnPropertyChanged(nameof(FilterNeedsVerification));
				break;
			case nameof(ShowMappingConflicts):
				OnPropertyChanged(nameof(FilterMappingConflicts));
				break;
			case nameof(RestorableOnly):
				OnPropertyChanged(nameof(FilterRestoreCandidatesOnly));
				break;
		}
	}

	private void EnsureRemediationResultSnapshot()
	{
		// Seeds the full-result list from the rows already shown, which CompareAsync filled
		// without updating remediationAllResults. Without this, the first local filter change
		// would clear the table. It only acts while the list is empty, so it never overwrites a
		// newer refresh.
		if (remediationAllResults.Count == 0 && Results.Count > 0)
		{
			remediationAllResults.AddRange(Results);
		}
	}

	private void SetLocalFilter(
		bool requested,
		bool current,
		Action<bool> setter,
		string propertyName)
	{
		// The snapshot is taken before the setter runs, because the setter may trigger filtering
		// right away.
		EnsureRemediationResultSnapshot();
		if (requested != current)
		{
			setter(requested);
		}
		// Raised even when the value did not change, so a binding the user toggled is pushed back
		// to the real value.
		OnPropertyChanged(propertyName);
	}

	/// <summary>
	/// One block per candidate, separated by a blank line, with the eligibility note added only for
	/// eligible sources.
	/// </summary>
	private static string FormatSelectedCandidatesConcise(ComparisonRow? row)
	{
		if (row is null || row.SourceCandidates.Count == 0)
		{
			return string.Empty;
		}
		return string.Join(Environment.NewLine + Environment.NewLine, row.SourceCandidates.Select(candidate =>
		{
			var path = $"{candidate.SourceArchiveName} — {DisplayPath(candidate.SourceRelativePath)}";
			var restoreNote = candidate.IsRestoreEligible
				? Environment.NewLine + "Current retained evidence matches this target. A fresh integrity check is still required before restore."
				: string.Empty;
			return candidate.Relationship switch
			{
				PeerSourceRelationship.HistoricalAuthorizedDuplicate => "Previous duplicate: " + path + restoreNote,
				PeerSourceRelationship.AuthorizedDuplicate => "Authorized duplicate: " + path + restoreNote,
				PeerSourceRelationship.MappedPeer => "Mapped peer: " + path + restoreNote,
				_ => $"{candidate.Relationship}: {path}{restoreNote}"
			};
		}));
	}

	partial void OnSelectedLinkChanged(PeerLinkChoiceViewModel? value)
	{
		if (!loadingSelection)
		{
			// Runs unawaited, so its exceptions end up in StatusMessage inside LoadLinkAsync. It
			// is skipped while loadingSelection is set, so reloads that assign SelectedLink
			// themselves do not start a second load. When the value is null, LoadLinkAsync returns
			// at once.
			_ = LoadLinkAsync(value!);
		}
		// These flags depend on the selected link whether or not a load started.
		OnPropertyChanged(nameof(CanDeleteLink));
		OnPropertyChanged(nameof(CanCompare));
		OnPropertyChanged(nameof(CanSaveView));
	}

	/// <summary>
	/// Archive changes only re-evaluate save availability here. Marking the configuration dirty is
	/// left to MarkPeerConfigurationDirty.
	/// </summary>
	partial void OnLeftArchiveChanged(PeerArchiveChoiceViewModel? value)
	{
		NotifyLinkCanExecute();
	}

	partial void OnRightArchiveChanged(PeerArchiveChoiceViewModel? value)
	{
		NotifyLinkCanExecute();
	}

	/// <summary>
	/// The mapping move and remove flags depend on which row is selected.
	/// </summary>
	partial void OnSelectedMappingChanged(PeerMappingRowViewModel? value)
	{
		OnPropertyChanged(nameof(CanRemoveMapping));
		OnPropertyChanged(nameof(CanMoveMappingUp));
		OnPropertyChanged(nameof(CanMoveMappingDown));
	}

	partial void OnSelectedSavedViewChanged(PeerSavedViewChoiceViewModel? value)
	{
		if (value is not null && !loadingSelection)
		{
			ApplyDefinition(value.View.Definition);
			SavedViewName = value.Name;
			// Selecting a saved view applies its filters and runs a new, unawaited comparison with
			// them.
			_ = CompareAsync();
		}
		OnPropertyChanged(nameof(CanDeleteView));
	}

	/// <summary>
	/// Every derived selection display and the desired-version availability depend on the selected
	/// row.
	/// </summary>
	partial void OnSelectedResultChanged(PeerComparisonRowViewModel? value)
	{
		OnPropertyChanged(nameof(HasSelectedResult));
		OnPropertyChanged(nameof(SelectedResultHasRestoreSource));
		OnPropertyChanged(nameof(SelectedResultEvidence));
		OnPropertyChanged(nameof(SelectedResultCandidates));
		NotifyDesiredVersionAvailability();
	}

	/// <summary>
	/// Saving a view needs a non-blank name, so each name edit re-evaluates it.
	/// </summary>
	partial void OnSavedViewNameChanged(string value)
	{
		OnPropertyChanged(nameof(CanSaveView));
	}

	/// <summary>
	/// Search changes go through the debounce, unlike checkbox changes.
	/// </summary>
	partial void OnSearchTextChanged(string value)
	{
		QueueRemediationFilterRefresh();
	}

	/// <summary>
	/// Each status checkbox, and RestorableOnly below, applies local filters at once unless
	/// ResetPeerFilters is suppressing them.
	/// </summary>
	partial void OnShowMissingOnLeftChanged(bool value)
	{
		RemediationFilterChanged(value);
	}

	partial void OnShowMissingOnRightChanged(bool value)
	{
		RemediationFilterChanged(value);
	}

	partial void OnShowMatchingChanged(bool value)
	{
		RemediationFilterChanged(value);
	}

	partial void OnShowDifferingChanged(bool value)
	{
		RemediationFilterChanged(value);
	}

	partial void OnShowNeedsVerificationChanged(bool value)
	{
		RemediationFilterChanged(value);
	}

	partial void OnShowMappingConflictsChanged(bool value)
	{
		RemediationFilterChanged(value);
	}

	partial void OnRestorableOnlyChanged(bool value)
	{
		RemediationFilterChanged(value);
	}

	/// <summary>
	/// Busy gates most commands, so every dependent flag is re-raised on each change.
	/// </summary>
	partial void OnIsBusyChanged(bool value)
	{
		NotifyLinkCanExecute();
		OnPropertyChanged(nameof(CanDeleteLink));
		OnPropertyChanged(nameof(CanRemoveMapping));
		OnPropertyChanged(nameof(CanMoveMappingUp));
		OnPropertyChanged(nameof(CanMoveMappingDown));
		OnPropertyChanged(nameof(CanCompare));
		OnPropertyChanged(nameof(CanSaveView));
		OnPropertyChanged(nameof(CanDeleteView));
		NotifyDesiredVersionAvailability();
	}

	/// <summary>
	/// Refresh depends on the pending flag, so its availability is re-raised with it.
	/// </summary>
	partial void OnHasPendingConfigurationChangesChanged(bool value)
	{
		OnPropertyChanged(nameof(CanRefreshComparisonRemediated));
	}
}
