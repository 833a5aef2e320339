/*
 * Reviews and queues imports of checksum manifests against an archive, resumes those imports as
 * durable jobs, keeps the license state current, and renames archives. ReviewManifestImportAsync
 * asks the job store to prepare a plan. Depending on the plan's actions, it then either queues
 * content checks for the matched files or shows the review and confirmation dialogs. After that it
 * rechecks the write gate, prepares resource claims and passes the plan to
 * QueueManifestReconciliation, which serializes the definition so
 * ResumeManifestReconciliationAsync can rebuild the job later. The licensing methods route new
 * states through UpdateLicenseState, which pushes them to the gate and raises change
 * notifications. The expiry and perpetual-status paths also stop running jobs.
 */
using System.Text.Json;
using System.Globalization;
using ArchiveWitness.App.Services;
using ArchiveWitness.App.Text;
using Avalonia.Media.Imaging;
using ArchiveWitness.Core.Domain;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.ComponentModel;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ArchiveWitness.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IUsageTipsHost
{
    /// <summary>
    /// Turns a manifest selection into either a batch of content checks or a reviewed, queued
    /// reconciliation job. The prepared plan is disposed here on every path except the one that
    /// queues it.
    /// </summary>
    private async Task ReviewManifestImportAsync(
        ManifestExecutionRequest request,
        IUserInteractionService interaction,
        CancellationToken token)
    {
        // Durable imports need a store that can prepare plans; any other job store makes the whole
        // method fail before anything is prepared.
        if (_jobStore is not IManifestImportPlanStore plans)
            throw new InvalidOperationException(Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_DurableManifestImportsAre_Text);
        // A plan that writes needs controlled writes and file changes enabled for the archive.
        void EnsurePreparedSessionGateAvailable(bool writes)
        {
            // A plan that only reads passes even when controlled writes are off or file changes
            // are disabled.
            if (writes && (_controlledWrites is null || !IsWriteEnabledFor(request.Archive.Id)))
                throw new InvalidOperationException(string.Format(
                    CultureInfo.CurrentCulture,
                    Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_EnableFileChangesFor_Text,
                    request.Archive.Name));
        }

        // The effective digest policy is resolved once and reused for plan preparation, the
        // algorithm warning and the stored job definition, so all three agree.
        EffectiveArchiveSettings effective = await _archiveSettingsResolver.ResolveAsync(
            request.Archive,
            cancellationToken: token);
        IManifestImportPlan plan = await plans.PrepareManifestImportAsync(
            request.Archive,
            request.Profile,
            request.Selection,
            token,
            effective.DigestPolicy,
            // The review lists every selected row by action and explanation, the rows that
            // nothing is done for under "no action".
            includeUnchangedInReview: true);
        // Ownership flag for the plan. It is set only after the plan is handed to the queue, so
        // early returns, declined dialogs and exceptions all reach the disposal in finally.
        bool queued = false;
        try
        {
            // An empty plan ends with a message; the finally block still disposes it.
            if (plan.Files == 0)
            {
                await interaction.ShowMessageAsync(
                    Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_NoImportActions_Text,
                    Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_NoneOfTheSelected_Text);
                return;
            }
            // When any row calls for a file check, this branch queues checks for the plan's files
            // and never shows the import review or queues a reconciliation.
            if (plan.Counts.ContainsKey(ComparisonAction.CheckFile))
            {
                var matchedFileIds = new List<Guid>();
                // Pages of 1000 rows are read until the plan's file count is covered; for 2500
                // files the offsets are 0, 1000 and 2000, giving three reads.
                for (long offset = 0; offset < plan.Files; offset += 1000)
                {
                    // The id comes from the right side of each comparison, which is the archive's
                    // catalog file, so the queued checks target archive files rather than manifest
                    // entries.
                    matchedFileIds.AddRange((await plan.ReadPageAsync(offset, 1000, token))
                        .Select(static item => item.Comparison.Right.File.FileId));
                }
                // The count in the prompt is the number of ids collected, and it picks the
                // singular word for exactly one file.
                ContentReadConfirmationResult confirmation = await ConfirmSelectedChecksAsync(
                    interaction,
                    matchedFileIds.Count,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_SelectedIn_Text,
                        matchedFileIds.Count,
                        matchedFileIds.Count == 1 ? Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_File_Text : Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_Files_Text,
                        request.Archive.Name));
                // Checks are queued only when the primary choice is taken, with the recovery mode
                // the user picked; the callback passed along reloads this archive.
                if (confirmation.PrimarySelected)
                    await QueueSelectedChecksAsync(
                        request.Archive,
                        matchedFileIds,
                        confirmation.UseRecoveryMode,
                        Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_CheckFilesFromChecksum_Text,
                        _ => ReloadArchivesAsync(request.Archive.Id, false));
            }
            else
            {
                // Only rows that remove the right side make the plan need writes; every other
                // action is treated as read-only here.
                bool writes = plan.Counts.ContainsKey(ComparisonAction.RemoveRight);
                // Checked before the review so a plan that cannot run is refused early; checked
                // again below because write enablement can change while the dialogs are awaited.
                EnsurePreparedSessionGateAvailable(writes);
                ManifestImportChecksumImpact impact = plan.ChecksumImpact;
                string trustWarning = ManifestComparisonPolicy.AlgorithmWarning(
                    impact.ImportedAlgorithms,
                    effective.DigestPolicy);
                string referenceWarning = "";
                // The reference warning is built only when the import would supersede configured
                // references. The algorithms the import lacks are appended as a comma-separated
                // list.
                if (impact.FilesSupersedingConfiguredReferences > 0)
                {
                    referenceWarning = Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_IfYouProceedTo_referenceWarning;
                    if (impact.MissingConfiguredAlgorithms.Count > 0)
                        referenceWarning += string.Format(
                            CultureInfo.CurrentCulture,
                            Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_OnAffectedFilesReferences_referenceWarning,
                            string.Join(", ", impact.MissingConfiguredAlgorithms.Select(FormatAlgorithm)));
                }
                // Declining the review returns; the plan is then disposed because nothing was
                // queued.
                if (!await interaction.ReviewManifestImportAsync(
                        plan,
                        request.Archive,
                        request.Profile,
                        request.Scope,
                        trustWarning,
                        referenceWarning))
                    return;
                // The extra destructive confirmation appears only when a reference warning was
                // built, so plans that replace no saved references skip it.
                if (referenceWarning.Length > 0 &&
                    !await interaction.ConfirmDestructiveAsync(
                        Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_ReplaceSavedReferences_Text,
                        new UserDialogContent(referenceWarning),
                        Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_ReplaceSavedReferences_Text_Variant2))
                    return;
                EnsurePreparedSessionGateAvailable(writes);
                // Dependencies and claims are read only after every confirmation, so declined
                // imports never prepare claims.
                PreparedJobDependencies dependencies = await plan.ReadDependenciesAsync(token);
                EnsurePreparedDependenciesAvailable(
                    request.Archive.Id,
                    dependencies,
                    operation: Comparison_ManifestImport.ManifestWorkbench_ReviewManifestImportAsync_ManifestImport_Text);
                // Claim preparation runs on the thread pool; the token only prevents it from
                // starting, not an already running preparation.
                PreparedResourceClaimSet claims = await Task.Run(
                    () => PrepareResourceClaimSet(dependencies.Claims, true),
                    token);
                // The definition holds everything needed to resume: archive, profile, queue time,
                // file count, the write flag and the digest policy in effect at review time.
                var definition = new ManifestImportDefinition(
                    request.Archive,
                    request.Profile,
                    _clock.UtcNow,
                    plan.Files,
                    writes,
                    effective.DigestPolicy);
                // From here the queued job owns the plan and claims, so the flag keeps finally
                // from disposing them.
                QueueManifestReconciliation(definition, plan, claims, afterCompletion: request.AfterCompletion);
                queued = true;
            }
        }
        finally
        {
            if (!queued)
                await plan.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds or rebuilds the job row for a reconciliation. Fresh imports pass the prepared plan
    /// and claims. A resume passes only the existing row, leaving plan and claims null.
    /// </summary>
    private JobRowViewModel QueueManifestReconciliation(
        ManifestImportDefinition definition,
        IManifestImportPlan? plan = null,
        PreparedResourceClaimSet? claims = null,
        JobRowViewModel? existing = null,
        Func<Task>? afterCompletion = null)
    {
        // The None terms add nothing, so the first fact set is PhysicalPaths only for writing
        // definitions and None otherwise; content hashes are always declared.
        return QueueOperation(
            string.Format(
                CultureInfo.CurrentCulture,
                Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_ImportChecksumEvidence_Text,
                definition.Archive.Name),
            [definition.Archive.Id],
            OperationFacts.None | OperationFacts.None | OperationFacts.None |
            (definition.RequiresWrites ? OperationFacts.PhysicalPaths : OperationFacts.None),
            OperationFacts.ContentHashes,
            Comparison_ManifestImport.ManifestWorkbench_QueueManifestReconciliation_ApplyingReviewedChecksumFile_Text,
            // afterCompletion runs only if the reconciliation did not throw.
            (job, token) => QueueManifestImportLoggedAsync(job, definition, afterCompletion, token),
            existingJob: existing,
            operationKind: ManifestReconcileOperationKind,
            definitionVersion: 1,
            definitionJson: JsonSerializer.Serialize(definition),
            preparedClaimSet: claims,
            preparedPlan: plan);
    }

    /// <summary>
    /// Rebuilds a stored reconciliation from its JSON definition and re-queues it into the existing
    /// row without a prepared plan or claims.
    /// </summary>
    private Task ResumeManifestReconciliationAsync(
        JobRowViewModel job,
        DurableOperationMetadata metadata)
    {
        var definition = JsonSerializer.Deserialize<ManifestImportDefinition>(metadata.DefinitionJson)!;
        // A writing import whose archive no longer has file changes enabled is not re-queued; the
        // user gets a message and the row is left as it was.
        if (definition.RequiresWrites && !IsWriteEnabledFor(definition.Archive.Id))
            return _interaction.ShowMessageAsync(
                Comparison_ManifestImport.ManifestWorkbench_ResumeManifestReconciliationAsync_EnableFileChanges_Text,
                string.Format(
                    CultureInfo.CurrentCulture,
                    Comparison_ManifestImport.ManifestWorkbench_ResumeManifestReconciliationAsync_EnableFileChangesFor_Text,
                    definition.Archive.Name));
        QueueManifestReconciliation(definition, existing: job);
        return Task.CompletedTask;
    }

    public string LicenseSummary => OperationNoticeText.Render(_licenseState.SummaryNotice);

    public string LicenseDetail => OperationNoticeText.Render(_licenseState.DetailNotice);
    public string LicenseButtonText =>
        _licenseState.IsFullyLicensed
            ? ArchiveWitness.App.Text.App_Licensing.Licensing_LicenseButtonText_LicenseActive_Text
            : ArchiveWitness.App.Text.App_Licensing.Licensing_LicenseButtonText_License_Text;

    /// <summary>
    /// Reflects whatever state was last given to the gate, so it changes only after
    /// UpdateLicenseState or another gate update.
    /// </summary>
    public bool IsLicensedForNormalOperations =>
        _licenseGate.GetDecision(LicenseCapability.NormalOperations).IsAllowed;

    /// <summary>
    /// Loads the saved license, then refreshes it online where the kind calls for it, and sets the
    /// flags that OfferLicensingAtStartupAsync reads once the window is shown.
    /// </summary>
    private async Task InitializeLicensingAsync()
    {
        // Without a license manager the gate's current state is copied as-is and no activation
        // offer is scheduled.
        if (_licenseManager is null)
        {
            _licenseState = _licenseGate.State;
            return;
        }
        try
        {
            UpdateLicenseState(await _licenseManager.LoadAsync(CancellationToken.None));
            _offerLicensingAtStartup = !_licenseState.IsFullyLicensed;
            // Falls back to "0.0.0" when the entry assembly or its version is unavailable.
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
            // A perpetual key contains no expiry, so its current status is checked with the issuer.
            if (_licenseState.Kind == LicenseStateKind.PerpetualLicensed)
            {
                UpdateLicenseState(await _licenseManager.RefreshPerpetualStatusAsync(
                    _licenseState, version, CancellationToken.None));
                _offerLicensingAtStartup = !_licenseState.IsFullyLicensed;
                // A perpetual license that is still fully licensed ends startup here with no
                // offer; a revoked one continues to the options lookup.
                if (_licenseState.IsFullyLicensed)
                    return;
            }
            // Beta licenses skip the options lookup and keep the offer flag set from the load.
            if (_licenseState.Kind == LicenseStateKind.BetaLicensed)
                return;
            // A failed options lookup is not an error; startup ends with the loaded state and its
            // offer flag.
            if (!await TryRefreshLicenseOptionsAsync(version))
                return;

            // Only a staging service with beta issuance enabled triggers a beta refresh.
            if (_licenseOptions is { Mode: LicenseServiceMode.Staging, BetaIssuanceEnabled: true })
            {
                UpdateLicenseState(await _licenseManager.RefreshBetaAsync(version, CancellationToken.None));
                _offerLicensingAtStartup = !_licenseState.IsFullyLicensed;
            }
            else
            {
                _offerLicensingAtStartup = !_licenseState.IsFullyLicensed;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or CryptographicException or JsonException or InvalidDataException or PlatformNotSupportedException or COMException)
        {
            // The warning is stored rather than shown because the window may not exist yet. Only
            // storage, crypto, JSON and platform errors land here; other exception types
            // propagate.
            _licensingStartupWarning = ArchiveWitness.App.Text.App_Licensing.Licensing_InitializeLicensingAsync_ArchiveWitnessCouldNot_Text
                + ArchiveWitness.App.Text.App_Licensing.Licensing_InitializeLicensingAsync_TheSavedLicenseMay_Text
                + ArchiveWitness.App.Text.App_Licensing.Licensing_InitializeLicensingAsync_LicensedOperationsAreDisabled_Text
                + ArchiveWitness.App.Text.App_Licensing.Licensing_InitializeLicensingAsync_ActivateAgainOrContact_Text;
            // The replacement state is Invalid with no entitlement, and activation is always
            // offered next.
            UpdateLicenseState(new LicenseState(
                LicenseStateKind.Invalid,
                null,
                ArchiveWitness.App.Text.App_Licensing.Licensing_InitializeLicensingAsync_LicenseStorageUnavailable_Text,
                _licensingStartupWarning));
            _offerLicensingAtStartup = true;
        }
    }

    public async Task OfferLicensingAtStartupAsync()
    {
        // A failed licensing startup still has a visible operational path. Present the
        // warning after the main window exists; otherwise a locked or corrupt client
        // store can make the application appear not to start at all.
        if (_licensingStartupWarning is not null)
        {
            // The warning is cleared before awaiting the dialog so a second call does not show it
            // again.
            var warning = _licensingStartupWarning;
            _licensingStartupWarning = null;
            await _interaction.ShowMessageAsync(ArchiveWitness.App.Text.App_Licensing.Licensing_OfferLicensingAtStartupAsync_DeviceLicenseUnavailable_Text, warning);
        }
        // Offer activation after the main window is visible.
        if (!_offerLicensingAtStartup)
            return;
        // The flag is cleared before the dialog so activation is offered at most once per startup.
        _offerLicensingAtStartup = false;
        await ShowLicensingAsync();
    }

    /// <summary>
    /// Returns true with no UI when the gate allows the capability; otherwise shows the gate's
    /// notice, or a default notice if none, and returns false.
    /// </summary>
    public async Task<bool> EnsureLicenseCapabilityAsync(LicenseCapability capability)
    {
        var decision = _licenseGate.GetDecision(capability);
        if (decision.IsAllowed)
            return true;
        await _interaction.ShowMessageAsync(
            ArchiveWitness.App.Text.App_Licensing.Licensing_EnsureLicenseCapabilityAsync_LicenseRequired_Text,
            OperationNoticeText.Render(decision.Notice.GetValueOrDefault()));
        return false;
    }

    /// <summary>
    /// Expires a beta or paid license whose entitlement expiry is at or before the current clock.
    /// For expiry 10:00 UTC and now 10:00 UTC, expiresAt &gt; now is false, so it expires. Other
    /// kinds, or no expiry, are left alone.
    /// </summary>
    public void RefreshLicenseClockState()
    {
        if (_licenseState.Kind is not (LicenseStateKind.BetaLicensed or LicenseStateKind.PaidLicensed) ||
            _licenseState.Entitlement?.ExpiresAtUtc is not { } expiresAt || expiresAt > _clock.UtcNow)
            return;
        // The entitlement is kept on the expired state; the message shows its kind in lower case
        // and the expiry in local time.
        UpdateLicenseState(new LicenseState(
            LicenseStateKind.Expired,
            _licenseState.Entitlement,
            ArchiveWitness.App.Text.App_Licensing.Licensing_RefreshLicenseClockState_LicenseExpired_Text,
            string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.App_Licensing.Licensing_RefreshLicenseClockState_TheSignedEntitlementExpired_Text,
                _licenseState.Entitlement.Kind.ToString().ToLowerInvariant(),
                expiresAt.ToLocalTime())));
        // Interruption-blocked jobs have their token cancelled directly; other running jobs are
        // cancelled through their command only if they allow it, and the rest keep running.
        foreach (var job in Jobs.Where(static job => job.IsRunning))
        {
            if (job.IsInterruptionBlocked)
                job.Cancellation.Cancel();
            else if (job.CanCancel)
                job.CancelCommand.Execute(null);
        }
        StatusMessage = ArchiveWitness.App.Text.App_Licensing.Licensing_RefreshLicenseClockState_LicenseExpiredActiveWork_StatusMessage;
    }

    /// <summary>
    /// Rechecks a perpetual license with the issuer. The interlocked flag makes overlapping calls
    /// return at once, and finally always resets it.
    /// </summary>
    public async Task RefreshPerpetualLicenseStatusAsync()
    {
        if (_licenseManager is null || _licenseState.Kind != LicenseStateKind.PerpetualLicensed ||
            Interlocked.Exchange(ref _perpetualStatusCheckRunning, 1) != 0)
            return;
        try
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
            var state = await _licenseManager.RefreshPerpetualStatusAsync(
                _licenseState, version, CancellationToken.None);
            // A still-valid result changes nothing; the existing state is not replaced.
            if (state.IsFullyLicensed)
                return;
            UpdateLicenseState(state);
            // Running jobs are stopped the same way as on clock expiry before the user is told.
            foreach (var job in Jobs.Where(static job => job.IsRunning))
            {
                if (job.IsInterruptionBlocked)
                    job.Cancellation.Cancel();
                else if (job.CanCancel)
                    job.CancelCommand.Execute(null);
            }
            var warning = OperationNoticeText.Render(state.SummaryNotice);
            StatusMessage = string.Format(
                CultureInfo.CurrentCulture,
                ArchiveWitness.App.Text.App_Licensing.Licensing_RefreshPerpetualLicenseStatusAsync_ActiveWorkIsStopping_StatusMessage,
                warning);
            await _interaction.ShowMessageAsync(
                warning,
                OperationNoticeText.Render(state.DetailNotice));
        }
        finally
        {
            Interlocked.Exchange(ref _perpetualStatusCheckRunning, 0);
        }
    }

    /// <summary>
    /// Returns false without a manager or on network, timeout, IO or JSON failures; _licenseOptions
    /// then keeps its previous value.
    /// </summary>
    private async Task<bool> TryRefreshLicenseOptionsAsync(string version)
    {
        if (_licenseManager is null)
            return false;
        try
        {
            _licenseOptions = await _licenseManager.GetOptionsAsync(version, CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The field is set before the gate and notifications so bound properties and the refreshed
    /// selection and write contexts all read the new state.
    /// </summary>
    private void UpdateLicenseState(LicenseState state)
    {
        _licenseState = state;
        _licenseGate.Update(state);
        OnPropertyChanged(nameof(LicenseSummary));
        OnPropertyChanged(nameof(LicenseDetail));
        OnPropertyChanged(nameof(LicenseButtonText));
        OnPropertyChanged(nameof(IsLicensedForNormalOperations));
        RefreshSelectionContext();
        RefreshControlledWriteContext();
    }

    /// <summary>
    /// Prefers the archive already loaded in the list, falls back to the catalog store, and throws
    /// if neither has the id.
    /// </summary>
    private async Task<ArchiveCatalog> GetArchiveAsync(Guid archiveId)
    {
        return Archives.FirstOrDefault(item => item.Id == archiveId)?.Catalog
            ?? (await _catalogStore.GetArchivesAsync(CancellationToken.None)).FirstOrDefault(archive => archive.Id == archiveId)
            ?? throw new InvalidOperationException(ArchiveWitness.App.Text.Main_Archives.ControlledWrites_GetArchiveAsync_TheArchiveIsNo_Text);
    }

    internal Task ReloadArchiveListForTestsAsync() => ReloadArchivesAsync(null, true, null, true);

    /// <summary>
    /// Renames with a trimmed name. Blank input, a missing catalog or an unchanged name ends
    /// without any write. The comparison is ordinal, so "  Photos " against "Photos" is a no-op,
    /// while a case-only change still renames.
    /// </summary>
    public async Task RenameArchiveAsync(ArchiveListItemViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Catalog is null)
            return;
        var name = await _interaction.PromptTextAsync(
            ArchiveWitness.App.Text.Main_Archives.ArchiveManagement_RenameArchiveAsync_RenameArchive_Text,
            string.Format(CultureInfo.CurrentCulture, ArchiveWitness.App.Text.Main_Archives.ArchiveManagement_RenameArchiveAsync_ChooseTheNameArchive_Text, item.RootPath),
            item.Name,
            ArchiveWitness.App.Text.Main_Archives.ArchiveManagement_RenameArchiveAsync_Rename_Text);
        if (string.IsNullOrWhiteSpace(name) ||
            string.Equals(name.Trim(), item.Name, StringComparison.Ordinal))
            return;
        var now = _clock.UtcNow;
        // Without the archive management service the catalog record is copied and upserted here.
        // With the service, it returns the updated catalog and no upsert is done here.
        var updated = _archiveManagement is null
            ? item.Catalog with { Name = name.Trim() }
            : await _archiveManagement.RenameAsync(
                item.Catalog,
                name.Trim(),
                now,
                CancellationToken.None);
        if (_archiveManagement is null)
            await _catalogStore.UpsertArchiveAsync(updated);
        // The reload selects the renamed archive before the status message reports the new name.
        await ReloadArchivesAsync(updated.Id, false);
        StatusMessage = string.Format(
            CultureInfo.CurrentCulture,
            ArchiveWitness.App.Text.Main_Archives.ArchiveManagement_RenameArchiveAsync_RenamedArchiveToSaved_StatusMessage,
            updated.Name);
    }
}
