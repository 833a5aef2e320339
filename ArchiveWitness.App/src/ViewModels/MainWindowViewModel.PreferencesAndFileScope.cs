/*
 * Keeps the view model's in-memory ApplicationSettings and the optional settings store in step for
 * pane layout, job-list filters, the last selected archive, File-table columns and the settings
 * editor, and queues file-scope policy changes as jobs. Most saves build a normalized copy with a
 * with-expression, write it, and only then replace _settings and raise notifications, so a failed
 * write leaves _settings unchanged. The selected-archive save is the exception: it updates memory
 * first. File-scope changes go through QueueFileScopePolicyChange, whose job applies the policy to
 * each archive in the catalog store, then runs a settings callback, and undoes the applied
 * archives in reverse order if either step throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Services;
using ArchiveWitness.App.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using ArchiveWitness.App.Text;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    [RelayCommand]
    private Task PinArchivesPaneAsync()
    {
        return SetArchivesPanePinnedOpenAsync(true);
    }

    [RelayCommand]
    private Task CollapseInspectorPaneAsync()
    {
        return SetInspectorPaneExpandedAsync(false);
    }

    [RelayCommand]
    private Task ExpandInspectorPaneAsync()
    {
        return SetInspectorPaneExpandedAsync(true);
    }

    public Task ToggleArchivesPaneAsync()
    {
        // Flips the current bound state; when the flipped value already equals the stored
        // workspace value, the save below returns without writing.
        return SetArchivesPanePinnedOpenAsync(!ArchivesPanePinnedOpen);
    }

    public Task ToggleInspectorPaneAsync()
    {
        return SetInspectorPaneExpandedAsync(!InspectorPaneExpanded);
    }

    public Task SetArchivesPanePinnedOpenAsync(bool isPinnedOpen)
    {
        // The status text is chosen from the requested state but is shown only after the write
        // succeeds or when no store is configured.
        return SaveWorkspacePreferencesAsync(
            _settings.Workspace with { ArchivesPanePinnedOpen = isPinnedOpen },
            isPinnedOpen
                ? Main_Window.Settings_SetArchivesPanePinnedOpenAsync_ArchivesPanePinnedOpen_Text
                : Main_Window.Settings_SetArchivesPanePinnedOpenAsync_ArchivesPaneWillAuto_Text);
    }

    public Task SetInspectorPaneExpandedAsync(bool isExpanded)
    {
        return SaveWorkspacePreferencesAsync(
            _settings.Workspace with { InspectorPaneExpanded = isExpanded },
            isExpanded
                ? Main_Window.Settings_SetInspectorPaneExpandedAsync_FileInspectorExpanded_Text
                : Main_Window.Settings_SetInspectorPaneExpandedAsync_FileInspectorCollapsedTo_Text);
    }

    private Task SaveHideCompletedJobsPreferenceAsync(bool hideCompleted)
    {
        // The restore lambda reads _settings when the write fails, and _settings still holds the
        // old workspace at that moment, so the bound toggle snaps back to the last stored value.
        return SaveJobDisplayPreferencesAsync(
            _settings.Workspace with { HideCompletedJobs = hideCompleted },
            restorePreviousValue: () => HideCompletedJobs = _settings.Workspace.HideCompletedJobs);
    }

    private Task SaveShowOnlyActiveArchiveJobsPreferenceAsync(bool showOnlyActiveArchive)
    {
        return SaveJobDisplayPreferencesAsync(
            _settings.Workspace with { ShowOnlyActiveArchiveJobs = showOnlyActiveArchive },
            restorePreviousValue: () => ShowOnlyActiveArchiveJobs = _settings.Workspace.ShowOnlyActiveArchiveJobs);
    }

    private async Task SaveJobDisplayPreferencesAsync(
        WorkspacePreferences workspace,
        Action restorePreviousValue)
    {
        // Records compare by value, so asking for the value already stored causes neither a write
        // nor a notification.
        if (workspace == _settings.Workspace)
        {
            return;
        }

        // The whole settings object is normalized before writing, so the store and memory receive
        // the same normalized copy.
        var updated = (_settings with { Workspace = workspace }).Normalize();
        if (_settingsStore is not null)
        {
            try
            {
                await _settingsStore.SaveAsync(updated, CancellationToken.None);
            }
            catch (Exception exception) when (IsSettingsStorageException(exception))
            {
                // The bound property is rolled back before the message is shown, so the toggle
                // does not keep showing a value that was never stored.
                restorePreviousValue();
                await _interaction.ShowMessageAsync(
                    Main_Jobs.Settings_SaveJobDisplayPreferencesAsync_JobDisplayPreferenceCould_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Main_Jobs.Settings_SaveJobDisplayPreferencesAsync_ArchiveWitnessRestoredThe_Text,
                        exception.Message));
                return;
            }
        }

        // Memory changes only after a successful write, or when no store exists, so _settings
        // never holds a filter the store rejected.
        _settings = updated;
        OnPropertyChanged(nameof(CurrentSettings));
    }

    /// <summary>
    /// Persists only the workspace layout state. It must never route through jobs or
    /// refresh archive/file results.
    /// </summary>
    private async Task SaveWorkspacePreferencesAsync(
        WorkspacePreferences workspace,
        string successMessage)
    {
        // An unchanged layout is a no-op, so no write happens and the status message is left
        // alone.
        if (workspace == _settings.Workspace)
        {
            return;
        }

        var updated = (_settings with { Workspace = workspace }).Normalize();
        if (_settingsStore is not null)
        {
            try
            {
                await _settingsStore.SaveAsync(updated, CancellationToken.None);
            }
            catch (Exception exception) when (IsSettingsStorageException(exception))
            {
                // On failure _settings keeps the old layout and no notification is raised, so
                // bindings that read from settings stay on the stored layout.
                await _interaction.ShowMessageAsync(
                    Main_Window.Settings_SaveWorkspacePreferencesAsync_WorkspacePreferenceCouldNot_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Main_Window.Settings_SaveWorkspacePreferencesAsync_ArchiveWitnessLeftThe_Text,
                        exception.Message));
                return;
            }
        }

        _settings = updated;
        NotifySettingsChanged();
        // The success text is set last, only once the new layout is committed in memory.
        StatusMessage = successMessage;
    }

    private async Task PersistSelectedArchiveAsync(Guid? archiveId)
    {
        // Idle preference persistence: it must not enter the shared busy/job path.
        if (_settings.Workspace.LastSelectedArchiveId == archiveId)
        {
            return;
        }

        // Unlike the other saves, memory is updated before the write. A failed write therefore
        // still keeps the selection in _settings, and any later save that starts from _settings
        // writes it along with its own change.
        var updated = (_settings with
        {
            Workspace = _settings.Workspace with { LastSelectedArchiveId = archiveId }
        }).Normalize();
        _settings = updated;
        if (_settingsStore is null)
        {
            return;
        }

        // The user sees the selected archive immediately; this best-effort write never queues.
        try
        {
            // A failure here only shows a message; the in-memory selection is not rolled back.
            await _settingsStore.SaveAsync(updated, CancellationToken.None);
        }
        catch (Exception exception) when (IsSettingsStorageException(exception))
        {
            await _interaction.ShowMessageAsync(
                Main_Window.Settings_PersistSelectedArchiveAsync_ArchiveSelectionCouldNot_Text,
                string.Format(
                    CultureInfo.CurrentCulture,
                    Main_Window.Settings_PersistSelectedArchiveAsync_ArchiveWitnessWillKeep_Text,
                    exception.Message));
        }
    }

    public async Task SetFileTableColumnVisibilityAsync(string columnHeader, bool isVisible)
    {
        // Headers must match one of the listed strings exactly, including case. Any other header
        // throws before anything is saved.
        var current = ActiveDisplayPreferences;
        var updatedDisplay = columnHeader switch
        {
            "Archive" => current with { ShowArchiveColumn = isVisible },
            "Folder" => current with { ShowFolderColumn = isVisible },
            "File" => current with { ShowFileColumn = isVisible },
            "Size" => current with { ShowSizeColumn = isVisible },
            "Integrity" => current with { ShowIntegrityColumn = isVisible },
            "Action" => current with { ShowActionColumn = isVisible },
            "Checksum" => current with { ShowChecksumColumn = isVisible },
            "Media" => current with { ShowMediaColumn = isVisible },
            "Duplicate" => current with { ShowDuplicateColumn = isVisible },
            "BLAKE3" => current with { ShowBlake3Column = isVisible },
            "SHA-256" => current with { ShowSha256Column = isVisible },
            "SHA-512" => current with { ShowSha512Column = isVisible },
            "SHA-1" => current with { ShowSha1Column = isVisible },
            "MD5" => current with { ShowMd5Column = isVisible },
            "Protection" => current with { ShowProtectionColumn = isVisible },
            _ => throw new ArgumentOutOfRangeException(
                nameof(columnHeader),
                columnHeader,
                Main_FileTable.Settings_SetFileTableColumnVisibilityAsync_UnknownFileTableColumn_Text)
        };
        // Hiding a column that is already hidden yields an equal record, so nothing is written.
        if (updatedDisplay == current)
        {
            return;
        }

        // With no selection or a non-archive selection the change goes to Display; with an archive
        // selected it goes to SingleArchiveDisplay.
        await SaveFileTableDisplayPreferencesAsync(
            updatedDisplay,
            singleArchive: SelectedArchive?.IsArchive ?? false);
    }

    public Task SetFileTableColumnWidthsAsync(
        bool singleArchive,
        IReadOnlyDictionary<string, double> widths)
    {
        // The stored width map is copied with ordinal keys rather than edited in place, and a null
        // map starts as empty.
        var current = singleArchive ? _settings.SingleArchiveDisplay : _settings.Display;
        var merged = current.ColumnWidths?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.Ordinal)
            ?? new Dictionary<string, double>();
        foreach (var (columnKey, width) in widths)
        {
            // Only finite, positive widths are taken; the others keep any stored width. For
            // example, stored {Size: 80} with input {Size: NaN, File: 200} becomes {Size: 80,
            // File: 200}.
            if (double.IsFinite(width) && width > 0)
            {
                merged[columnKey] = width;
            }
        }

        // There is no equality short-circuit here, so every call writes to the store.
        return SaveFileTableDisplayPreferencesAsync(
            current with { ColumnWidths = merged },
            singleArchive);
    }

    /// <summary>
    /// Persists only the active File-table shape. This intentionally has no job or result-query
    /// side effect: the already loaded rows are sufficient, no tests run, and no archive metadata
    /// changes.
    /// </summary>
    private async Task SaveFileTableDisplayPreferencesAsync(
        DisplayPreferences display,
        bool singleArchive)
    {
        // Only the chosen display slot is replaced; the other slot and all other settings carry
        // over unchanged.
        var updated = singleArchive
            ? (_settings with { SingleArchiveDisplay = display }).Normalize()
            : (_settings with { Display = display }).Normalize();
        if (_settingsStore is not null)
        {
            try
            {
                await _settingsStore.SaveAsync(updated, CancellationToken.None);
            }
            catch (Exception exception) when (IsSettingsStorageException(exception))
            {
                await _interaction.ShowMessageAsync(
                    Main_FileTable.Settings_SaveFileTableDisplayPreferencesAsync_ColumnPreferenceCouldNot_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Main_FileTable.Settings_SaveFileTableDisplayPreferencesAsync_ArchiveWitnessLeftThe_Text,
                        exception.Message));
                return;
            }
        }

        _settings = updated;
        NotifySettingsChanged();
    }

    /// <summary>
    /// Raises a change for each column flag and for the width map. A new column property needs its
    /// own line here to be refreshed through this method.
    /// </summary>
    private void NotifyDisplayPreferencesChanged()
    {
        OnPropertyChanged(nameof(ShowArchiveColumn));
        OnPropertyChanged(nameof(ShowFolderColumn));
        OnPropertyChanged(nameof(ShowFileColumn));
        OnPropertyChanged(nameof(ShowSizeColumn));
        OnPropertyChanged(nameof(ShowIntegrityColumn));
        OnPropertyChanged(nameof(ShowActionColumn));
        OnPropertyChanged(nameof(ShowChecksumColumn));
        OnPropertyChanged(nameof(ShowMediaColumn));
        OnPropertyChanged(nameof(ShowDuplicateColumn));
        OnPropertyChanged(nameof(ShowBlake3Column));
        OnPropertyChanged(nameof(ShowSha256Column));
        OnPropertyChanged(nameof(ShowSha512Column));
        OnPropertyChanged(nameof(ShowSha1Column));
        OnPropertyChanged(nameof(ShowMd5Column));
        OnPropertyChanged(nameof(ShowProtectionColumn));
        OnPropertyChanged(nameof(FileTableColumnWidths));
    }

    private bool QueueDeferredFileScopePolicyChange(
        ArchiveListItemViewModel item,
        EffectiveArchiveSettings current,
        ArchivePolicySettingsState desired)
    {
        // Returns false and queues nothing when the item has no catalog entry or the catalog store
        // lacks file-scope support.
        if (item.Catalog is not { } archive || _catalogStore is not IFileScopeStore)
        {
            return false;
        }

        var archiveId = archive.Id;
        // Inheritance is read from the settings before the change, so a rollback can return the
        // archive to its earlier state.
        var previousUsesGlobal = _settings.UsesGlobalFileScopePolicy(archiveId);
        // The target records the archive's current effective and explicit policies and its earlier
        // inheritance flag. A failed job restores from these values, while the desired policy
        // itself is passed separately.
        var target = new FileScopePolicyJobTarget(
            archiveId,
            item.Name,
            current.FileScopePolicy,
            current.ExplicitFileScopePolicy,
            previousUsesGlobal,
            !desired.UseGlobalFileScopePolicy,
            true);
        return QueueFileScopePolicyChange(
            string.Format(
                CultureInfo.CurrentCulture,
                App_Settings.Settings_QueueDeferredFileScopePolicyChange_UpdateFileScope_Text,
                item.Name),
            [target],
            desired.FileScopePolicy,
            App_Settings.Settings_QueueDeferredFileScopePolicyChange_ApplyingTheSelectedFile_Text,
            desired.UseGlobalFileScopePolicy
                ? App_Settings.Settings_QueueDeferredFileScopePolicyChange_RequestedPolicyUseThe_Text
                : App_Settings.Settings_QueueDeferredFileScopePolicyChange_RequestedPolicyUseThis_Text,
            async () =>
            {
                // Inheritance is saved only after the store has applied the policy. A false result
                // is turned into an exception so the job's catch block undoes the store change.
                if (!await SaveArchiveInheritanceAsync(
                    archiveId,
                    ArchiveInheritanceCategory.FileScope,
                    desired.UseGlobalFileScopePolicy))
                {
                    throw new InvalidOperationException(
                        App_Settings.Settings_QueueDeferredFileScopePolicyChange_TheFileScopeInheritance_Text);
                }
            },
            preferredArchiveId: archiveId);
    }

    private bool QueueGlobalFileScopePolicyChange(
        IReadOnlyList<ArchiveCatalog> archives,
        FileScopePolicy previousPolicy,
        FileScopePolicy desiredPolicy)
    {
        // Every archive passed in inherits the global policy, so each one gets the same previous
        // policy and the same fixed flags.
        var targets = archives.Select(
            archive => new FileScopePolicyJobTarget(
                archive.Id,
                archive.Name,
                previousPolicy,
                FileScopePolicy.Default,
                true,
                false,
                false))
            .ToArray();
        // The request note uses the archive count with a plural suffix: one archive gives an empty
        // suffix, while three archives give the suffix text.
        return QueueFileScopePolicyChange(
            App_Settings.Settings_QueueGlobalFileScopePolicyChange_UpdateGlobalFileScope_Text,
            targets,
            desiredPolicy,
            App_Settings.Settings_QueueGlobalFileScopePolicyChange_ApplyingTheNewGlobal_Text,
            string.Format(
                CultureInfo.CurrentCulture,
                App_Settings.Settings_QueueGlobalFileScopePolicyChange_RequestedPolicyUpdateThe_Text,
                targets.Length, targets.Length == 1 ? string.Empty : App_Settings.Settings_QueueGlobalFileScopePolicyChange_S_Text),
            // File-scope policy is archive metadata; settings store only the global policy.
            () => SaveGlobalFileScopePolicyAsync(desiredPolicy),
            preferredArchiveId: SelectedArchive?.Catalog?.Id);
    }

    private bool QueueFileScopePolicyChange(
        string jobName,
        IReadOnlyList<FileScopePolicyJobTarget> targets,
        FileScopePolicy desiredPolicy,
        string startMessage,
        string requestNote,
        Func<Task> persistSettingsAsync,
        Guid? preferredArchiveId)
    {
        // An empty target list or a store without file-scope support queues no job, and the method
        // returns false.
        if (targets.Count == 0 || _catalogStore is not IFileScopeStore fileScopeStore)
        {
            return false;
        }

        // The policy is normalized once, so every archive in the job receives an identical policy.
        var normalizedDesiredPolicy = desiredPolicy.Normalize();
        QueueOperation(
            jobName,
            targets.Select(target => target.ArchiveId),
            changes: OperationFacts.Inventory
                | OperationFacts.None
                | OperationFacts.None,
            dependsOn: OperationFacts.None,
            startMessage,
            async (job, token) =>
            {
                var applied = new List<FileScopePolicyJobTarget>();
                // The totals are longs because they add up file counts across all target archives.
                var protectedFiles = 0L;
                var inventoryOnlyFiles = 0L;
                var excludedFiles = 0L;
                try
                {
                    foreach (var target in targets)
                    {
                        // Cancellation is checked between archives. Archives already applied are
                        // then rolled back by the catch block below.
                        token.ThrowIfCancellationRequested();
                        // The target's flag decides between storing the policy as the archive's
                        // explicit policy and only applying it. The store call runs on a pool
                        // thread.
                        var result = await Task.Run(
                            () => target.StoreDesiredAsExplicit
                                ? fileScopeStore.SetArchiveFileScopePolicyAsync(
                                    target.ArchiveId,
                                    normalizedDesiredPolicy,
                                    _clock.UtcNow,
                                    token)
                                : fileScopeStore.ApplyArchiveFileScopePolicyAsync(
                                    target.ArchiveId,
                                    normalizedDesiredPolicy,
                                    _clock.UtcNow,
                                    token),
                            token);
                        // A target is added only after its store call succeeds, so the failing
                        // archive itself is never in the rollback list.
                        applied.Add(target);
                        protectedFiles += result.ProtectedFiles;
                        inventoryOnlyFiles += result.InventoryOnlyFiles;
                        excludedFiles += result.ExcludedFiles;
                    }

                    // Settings are persisted only after every archive has been applied, so a store
                    // failure never reaches the settings.
                    await persistSettingsAsync();
                }
                catch
                {
                    // Undo runs in reverse order. If targets A, B and C are processed and C
                    // throws, B is restored first and then A.
                    foreach (var target in applied.AsEnumerable().Reverse())
                    {
                        try
                        {
                            // Restoring uses CancellationToken.None so that a cancelled job still
                            // completes its rollback.
                            await RestoreFileScopePolicyAfterSettingsFailureAsync(
                                fileScopeStore,
                                target,
                                CancellationToken.None);
                        }
                        catch (Exception restoreException)
                        {
                            // A failed restore is recorded as a note on the job, and the remaining
                            // archives are still restored.
                            job.RecordNote(string.Format(
                                CultureInfo.CurrentCulture,
                                App_Settings.Settings_QueueFileScopePolicyChange_ArchiveWitnessCouldNot_Text,
                                target.ArchiveName, restoreException.Message));
                        }
                    }

                    // Rethrows the original exception, so the job is marked failed with its cause
                    // and not with a restore error.
                    throw;
                }

                // Evidence refresh is a consequence of the already-committed policy scope choice.
                // A refresh/query failure must not mark the settings/metadata update failed or roll
                // back a committed policy.
                try
                {
                    // Only IO, invalid-operation and SQLite errors from the reload are reduced to
                    // a note. Any other exception still leaves the job after the policy has been
                    // committed.
                    await ReloadArchivesAsync(
                        preferredArchiveId,
                        preferredArchiveId is null,
                        SelectedFile?.Id,
                        false,
                        true);
                }
                catch (Exception refreshException) when (refreshException is IOException
                    or InvalidOperationException or SqliteException)
                {
                    job.RecordNote(string.Format(
                        CultureInfo.CurrentCulture,
                        App_Settings.Settings_QueueFileScopePolicyChange_TheFileScopeChange_Text,
                        refreshException.Message));
                }

                // The three totals are summed over all target archives and reported as one
                // message.
                var successMessage = string.Format(
                    CultureInfo.CurrentCulture,
                    App_Settings.Settings_QueueFileScopePolicyChange_FileScopeUpdatedProtected_message,
                    protectedFiles, inventoryOnlyFiles, excludedFiles);
                job.Complete("COMPLETED", successMessage);
                StatusMessage = successMessage;
            },
            configureJob: job =>
            {
                // Notes are recorded while the job is configured: one line per archive, then the
                // request note.
                foreach (var target in targets)
                {
                    job.RecordNote(string.Format(
                        CultureInfo.CurrentCulture,
                        App_Settings.Settings_QueueFileScopePolicyChange_Archive_Text,
                        target.ArchiveName));
                }

                job.RecordNote(requestNote);
            },
            operationKind: "archive.file-scope-policy");
        return true;
    }

    private async Task SaveGlobalFileScopePolicyAsync(FileScopePolicy policy)
    {
        // There is no catch here. A failed write propagates into the job's catch block, which
        // restores the archives, and _settings keeps its old default.
        var updated = (_settings with { DefaultFileScopePolicy = policy.Normalize() }).Normalize();
        if (_settingsStore is not null)
        {
            await _settingsStore.SaveAsync(updated, CancellationToken.None);
        }

        _settings = updated;
        NotifySettingsChanged();
    }

    private async Task RestoreFileScopePolicyAfterSettingsFailureAsync(
        IFileScopeStore fileScopeStore,
        FileScopePolicyJobTarget target,
        CancellationToken cancellationToken)
    {
        // If the explicit policy is restored and the archive did not inherit before, that explicit
        // policy is the whole earlier state. If the archive inherited before, or no explicit
        // restore is requested, the earlier effective policy is also re-applied.
        if (target.RestoreExplicitPolicy)
        {
            await fileScopeStore.SetArchiveFileScopePolicyAsync(
                target.ArchiveId,
                target.PreviousExplicitPolicy,
                _clock.UtcNow,
                cancellationToken);
            if (!target.PreviousUsesGlobal)
            {
                return;
            }
        }

        await fileScopeStore.ApplyArchiveFileScopePolicyAsync(
            target.ArchiveId,
            target.PreviousEffectivePolicy,
            _clock.UtcNow,
            cancellationToken);
    }

    private static string FormatFileScopeSummary(FileScopePolicy policy)
    {
        var normalized = policy.Normalize();
        // The rule count picks the suffix: 1 rule gives an empty suffix, while 0 or 2 rules use
        // the suffix text.
        return string.Format(
            CultureInfo.CurrentCulture,
            App_Settings.Settings_FormatFileScopeSummary_DefaultOrderedRuleDesktop_Text,
            FormatScopeTreatment(normalized.DefaultTreatment),
            normalized.Rules.Count,
            normalized.Rules.Count == 1 ? string.Empty : App_Settings.Settings_FormatFileScopeSummary_S_Text);
    }

    private static string FormatScopeTreatment(FileScopeTreatment treatment)
    {
        // Values outside the three known treatments fall back to the enum's own name.
        return treatment switch
        {
            FileScopeTreatment.Protected => App_Settings.Settings_FormatScopeTreatment_Protected_Text,
            FileScopeTreatment.InventoryOnly => App_Settings.Settings_FormatScopeTreatment_InventoryOnly_Text,
            FileScopeTreatment.Excluded => App_Settings.Settings_FormatScopeTreatment_Excluded_Text,
            _ => treatment.ToString()
        };
    }

    public ApplicationSettings CurrentSettings => _settings;

    [RelayCommand]
    private async Task ShowSettingsAsync()
    {
        // A null result means the editor was dismissed, so nothing changes.
        var edited = await _interaction.EditSettingsAsync(_settings);
        if (edited is null)
        {
            return;
        }

        // Usage tips, the sync workspace and the checksum association prompt state are not
        // editor fields; keep the current values.
        var normalized = (edited with
        {
            UsageTips = _settings.UsageTips,
            ArchiveSyncWorkspace = _settings.ArchiveSyncWorkspace,
            ChecksumFileAssociationPromptCompleted =
                _settings.ChecksumFileAssociationPromptCompleted
        }).Normalize();
        var previousSettings = _settings;
        // Paths that differ only in case do not count as a change, so no restart prompt appears
        // for them.
        var ffmpegSelectionChanged = !string.Equals(
            _settings.FfmpegDirectoryOverride,
            normalized.FfmpegDirectoryOverride,
            StringComparison.OrdinalIgnoreCase);
        var fileTablePageSizeChanged =
            _settings.FileTablePageSize != normalized.FileTablePageSize;
        var inheritedFileScopeChanged = !FileScopePoliciesEqual(
            previousSettings.DefaultFileScopePolicy,
            normalized.DefaultFileScopePolicy);
        var inheritedFileScopeArchives = Array.Empty<ArchiveCatalog>();
        // Archives are loaded only when the global default changed and the store supports file
        // scope. Only archives that inherit the default under the new settings are affected.
        if (inheritedFileScopeChanged && _catalogStore is IFileScopeStore)
        {
            var archives = await _catalogStore.GetArchivesAsync(CancellationToken.None);
            inheritedFileScopeArchives = archives.Where(
                    archive => normalized.UsesGlobalFileScopePolicy(archive.Id))
                .ToArray();
        }
        var queueGlobalFileScopeChange = inheritedFileScopeArchives.Length > 0;
        // When inheriting archives exist, the old global default is saved now. The new default is
        // written later by the queued job, after every archive has been applied. If no archive
        // inherits, the new default is saved right away.
        var immediatelySaved = queueGlobalFileScopeChange
            ? (normalized with
            {
                DefaultFileScopePolicy = previousSettings.DefaultFileScopePolicy
            }).Normalize()
            : normalized;

        if (_settingsStore is not null)
        {
            try
            {
                // If this write fails, none of the later steps run: no archive update is queued,
                // no digest offer is made, and no refresh or restart prompt appears.
                await _settingsStore.SaveAsync(immediatelySaved, CancellationToken.None);
            }
            catch (Exception exception) when (IsSettingsStorageException(exception))
            {
                await _interaction.ShowMessageAsync(
                    App_Settings.Settings_ShowSettingsAsync_SettingsCouldNotBe_Text,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        App_Settings.Settings_ShowSettingsAsync_ArchiveWitnessLeftThe_Text,
                        exception.Message));
                return;
            }
        }

        _settings = immediatelySaved;
        NotifySettingsChanged();
        // Receives both the old settings and the settings actually saved, so it sees the unchanged
        // global file-scope default whenever the file-scope change was deferred.
        await ApplyChangedImmediateInheritedDefaultsAsync(previousSettings, immediatelySaved);
        if (queueGlobalFileScopeChange)
        {
            // The job's later success or failure decides whether the new global default reaches
            // the settings.
            QueueGlobalFileScopePolicyChange(
                inheritedFileScopeArchives,
                previousSettings.DefaultFileScopePolicy,
                normalized.DefaultFileScopePolicy);
            await _interaction.ShowMessageAsync(
                App_Settings.Settings_ShowSettingsAsync_FileScopeUpdateQueued_Text,
                string.Format(
                    CultureInfo.CurrentCulture,
                    App_Settings.Settings_ShowSettingsAsync_ArchiveWitnessWillUpdate_Text,
                    inheritedFileScopeArchives.Length,
                    inheritedFileScopeArchives.Length == 1 ? string.Empty : App_Settings.Settings_ShowSettingsAsync_S_Text));
        }

        // Only newly added digest algorithms offer to fill inherited archive digest policies.
        if (normalized.DefaultDigestPolicy.AllAlgorithms.Except(
            previousSettings.DefaultDigestPolicy.AllAlgorithms).Any())
        {
            // Only additions trigger the offer. Going from {SHA-256} to {SHA-256, BLAKE3} leaves
            // BLAKE3 in Except and prompts, while removing an algorithm prompts nothing.
            await OfferToFillInheritedDigestPoliciesAsync(normalized);
        }

        if (fileTablePageSizeChanged)
        {
            // The page index resets to the first page before the refresh, so the old index is not
            // reused under the new page size.
            _fileResultPageIndex = 0;
            await RefreshFilesAsync(null, Array.Empty<Guid>(), true, false, false);
        }

        if (ffmpegSelectionChanged)
        {
            StatusMessage = App_Settings.Settings_ShowSettingsAsync_SettingsSavedRestartArchive_StatusMessage;
            if (await _interaction.ConfirmAsync(
                App_Settings.Settings_ShowSettingsAsync_RestartArchiveWitness_Text,
                App_Settings.Settings_ShowSettingsAsync_ChangesToFfmpegTools_Text,
                App_Settings.Settings_ShowSettingsAsync_RestartNow_Text,
                App_Settings.Settings_ShowSettingsAsync_Later_Text))
            {
                // A missing restart service and a false result from TryRestart are treated alike,
                // so both lead to the manual-restart message.
                if (_applicationRestart?.TryRestart() != true)
                {
                    await _interaction.ShowMessageAsync(
                        App_Settings.Settings_ShowSettingsAsync_RestartArchiveWitnessManually_Text,
                        App_Settings.Settings_ShowSettingsAsync_ArchiveWitnessCouldNot_Text);
                }
            }

            // Returns early, so the ffmpeg status text set above is not replaced by the general
            // one below.
            return;
        }
        // Without an ffmpeg change, the status says whether a global file-scope job was queued.
        StatusMessage = queueGlobalFileScopeChange
            ? App_Settings.Settings_ShowSettingsAsync_SettingsSavedTheGlobal_Text
            : App_Settings.Settings_ShowSettingsAsync_SettingsSavedNewJobs_Text;
    }
}
