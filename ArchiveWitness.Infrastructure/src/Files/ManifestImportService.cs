/*
 * Applies reviewed manifest-import decisions that are stored as persistent job items, one page of
 * 128 items at a time. Items already completed, skipped or failed are only counted, and the rest
 * are pending. Pending items keyed "remove:" are removed one at a time through
 * ArchiveRemovalService. The others are deserialized and sent to the manifest store as one batch
 * per page. Counters carry across pages. If anything completed, the finally block refreshes
 * duplicate states when the manifest store is also an ICatalogStore.
 */
using System.Text.Json;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Files;

public sealed class ManifestImportService(IPersistentJobStore jobs, IChecksumManifestStore manifests, IArchiveRemovalCheckpointStore? removals = null, IControlledArchiveWriteService? writes = null, IClock? clock = null)
{
	private readonly IPersistentJobStore _jobs = jobs;
	private readonly IChecksumManifestStore _manifests = manifests;
	private readonly IArchiveRemovalCheckpointStore? _removals = removals;
	private readonly IControlledArchiveWriteService? _writes = writes;
	private readonly IClock _clock = clock ?? new SystemClock();
	public async Task<ManifestImportSummary> RunAsync(Guid jobId, ManifestImportDefinition definition, IResumableJobControl control, IProgress<ArchiveScanProgress>? progress, CancellationToken cancellationToken)
	{
		var completed = 0L;
		var failed = 0L;
		var skipped = 0L;
		string? after = null;
		// The removal service exists only when both optional dependencies are supplied. Otherwise
		// the first pending removal item throws InvalidOperationException.
		var removal = _removals is null || _writes is null ? null : new ArchiveRemovalService(_jobs, _removals, _writes, _clock);
		try
		{
			while (true)
			{
				// Keyset paging: after holds the last key of the previous page, so each call
				// continues past it. An empty page ends the loop.
				var page = await _jobs.GetJobItemsPageAsync(jobId, after, 128, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				if (page.Count == 0)
				{
					break;
				}
				after = page[page.Count - 1].ItemKey;
				var pending = new List<PersistentJobItemRecord>();
				PersistentJobItemRecord[] decisionItems;
				foreach (var item in page)
				{
					// Items finished in an earlier run are counted rather than redone, so a
					// resumed job's totals include them.
					if (item.State != PersistentJobItemState.Completed)
					{
						if (item.State == PersistentJobItemState.Skipped)
						{
							skipped++;
						}
						else if (item.State == PersistentJobItemState.Failed || item.State == PersistentJobItemState.Failed)
						{
							failed++;
						}
						else
						{
							pending.Add(item);
						}
						continue;
					}
					completed++;
				}
				var removalItems = from item in pending
					where item.ItemKey.StartsWith("remove:", StringComparison.Ordinal)
					select item;
				foreach (var saved in removalItems)
				{
					cancellationToken.ThrowIfCancellationRequested();
					// A pause request is checked before each removal, so the run stops between
					// files by throwing JobPauseRequestedException.
					if (control.IsPauseRequested)
					{
						throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.Comparison_ManifestImportService_RunAsync_PausedBetweenManifestActions_Text));
					}
					// BeginCurrentItem supplies the token for this item. EndCurrentItem in finally
					// pairs with it even when the removal throws.
					var token = control.BeginCurrentItem(cancellationToken);
					try
					{
						// The removal definition is rebuilt for each item from the import
						// definition, with an empty folder and EntireFolder false.
						var current = await (removal ?? throw new InvalidOperationException(LegacyOperationText.Template(OperationReason.Comparison_ManifestImportService_RunAsync_PhysicalRemovalServicesAre_Text))).RemoveItemAsync(saved, new ArchiveRemovalDefinition(definition.Archive, "", EntireFolder: false, definition.Profile.RemovalMode, definition.ConfirmedAtUtc, definition.Files, 0L, 0L), token).ConfigureAwait(continueOnCapturedContext: false);
						if (current.State == PersistentJobItemState.Completed)
						{
							completed++;
						}
						else
						{
							failed++;
						}
						// With no error message, the reported text depends on the removal mode:
						// recycled or permanently deleted. The processed count already includes
						// this item.
						ReportFile(saved.RelativePath, current.ErrorMessage ?? ((definition.Profile.RemovalMode == ArchiveDeleteMode.RecycleBin) ? LegacyOperationText.Template(OperationReason.Comparison_ManifestImportService_RunAsync_RecycledTheReviewedFile_Text) : LegacyOperationText.Template(OperationReason.Comparison_ManifestImportService_RunAsync_PermanentlyDeletedTheReviewed_Text)), completed + skipped + failed);
					}
					finally
					{
						control.EndCurrentItem();
					}
				}
				// Every pending item that is not a removal is applied together in one batch under
				// a single BeginCurrentItem/EndCurrentItem pair.
				decisionItems = pending.Where((PersistentJobItemRecord item) => !item.ItemKey.StartsWith("remove:", StringComparison.Ordinal)).ToArray();
				if (decisionItems.Length != 0)
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (control.IsPauseRequested)
					{
						throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.Comparison_ManifestImportService_RunAsync_PausedBetweenManifestDecision_Text));
					}
					var batchToken = control.BeginCurrentItem(cancellationToken);
					try
					{
						var items = (from item in decisionItems
							select JsonSerializer.Deserialize<ManifestImportItem>(item.ResultJson)).ToArray();

						// Flattens the manifest entries of every item with the given action. For
						// example, two items with 1 and 3 entries give 4 entries.
						ChecksumManifestEntry[] EntriesFor(ComparisonAction action)
						{
							return (from item in items.Where((ManifestImportItem item) => item.Action == action)
								from entry in item.Comparison.Manifest.Entries
								select entry).ToArray();
						}

						Guid[] FileIdsFor(ComparisonAction action)
						{
							return (from item in items.Where((ManifestImportItem item) => item.Action == action && item.Comparison.Right.File != null)
								select item.Comparison.Right.File.FileId).ToArray();
						}

						// Items are grouped by their decision into the matching argument lists.
						// FileIdsFor leaves out items that have no existing file on the right
						// side. The reviewed references (saved, or recorded and saved) are the
						// manifest's, so it is trusted as their baseline.
						var request = new ChecksumManifestApplyRequest(definition.Archive.Id, definition.Profile.ManifestPath, EntriesFor(ComparisonAction.SaveManifestReference), EntriesFor(ComparisonAction.CreateExpectedMissing), EntriesFor(ComparisonAction.RecordExternalObservation), FileIdsFor(ComparisonAction.MarkUnexpected), _clock.UtcNow, jobId, definition.Profile.CheckTimeUtc, TrustManifestAsBaseline: true, FileIdsFor(ComparisonAction.RecordMissing), definition.DigestPolicy.AllAlgorithms, definition.DigestPolicy.Primary, decisionItems, EntriesFor(ComparisonAction.RecordAndSaveManifestReference), FileIdsFor(ComparisonAction.AcceptManifestRemoval), FileIdsFor(ComparisonAction.RemoveUnexpectedRecord));
						var result = await _manifests.ApplyChecksumManifestDecisionsAsync(request, batchToken).ConfigureAwait(continueOnCapturedContext: false);
						// The processed count starts from the totals before the batch and rises by
						// one for each reported file. With 10 prior items and 3 results, it
						// reports 11, 12 and 13. Only completed and skipped take the batch totals.
						var processed = completed + skipped + failed;
						foreach (var fileResult in result.FileResults ?? Array.Empty<JobFileResult>())
						{
							processed = processed + 1;
							ReportFile(fileResult.RelativePath, fileResult.Message, processed);
						}
						completed = completed + result.CompletedFiles;
						skipped = skipped + result.SkippedFiles;
					}
					catch (Microsoft.Data.Sqlite.SqliteException ex)
					{
						// A catalog database error becomes a pause with the SQLite message
						// appended, rather than a job failure.
						throw new JobPauseRequestedException(LegacyOperationText.Template(OperationReason.Comparison_ManifestImportService_RunAsync_TheCatalogCouldNot_Text) + ex.Message);
					}
					finally
					{
						control.EndCurrentItem();
					}
				}
				progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Hashing, definition.Files, completed + skipped + failed, failed, 0L, 0L, null, new OperationNotice(OperationReason.Comparison_ManifestImportService_RunAsync_AppliedActionsSkippedErrors_Text, completed, skipped, failed)));
			}
			return new ManifestImportSummary(completed, failed, skipped);
		}
		finally
		{
			// This runs on pause, cancellation and success alike. CancellationToken.None lets the
			// refresh finish even after cancellation.
			if (completed > 0)
			{
				var catalog = _manifests as ICatalogStore;
				if (catalog != null)
				{
					await catalog.RefreshDuplicateStatesAsync(definition.Archive.Id, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		// Reads failed at call time, so each report shows the running failure count.
		void ReportFile(string path, string message, long processed)
		{
			progress?.Report(new ArchiveScanProgress(ArchiveScanPhase.Finalizing, definition.Files, processed, failed, 0L, 0L, path, message));
		}
	}
}
