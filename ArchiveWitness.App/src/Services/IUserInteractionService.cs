/*
 * Defines the dialog contract the app uses to ask the user for choices, plus the record that
 * carries a licence prompt's answer. Hosts must supply a small set of core prompts: folder
 * picking, text entry, copying, plain and typed confirmation, messages and text documents. Every
 * other member is a default method. It either maps a richer request onto those core prompts, or it
 * returns a "nothing chosen" value such as null, false, an empty result or a completed task.
 * Overloads that take UserDialogContent pass only its Summary on to the string overload. The
 * checksum export options call the algorithm chooser, which calls ChooseHashPolicyAsync. That
 * method returns null by default, so the chain ends in null unless a host overrides it.
 */
using ArchiveWitness.Core.Services;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Domain;
using System.Collections.Immutable;

namespace ArchiveWitness.App.Services;

/// <summary>
/// Pairs the chosen licence dialog action with an optional key, which stays null unless one is
/// given.
/// </summary>
public sealed record LicenseDialogResult(LicenseDialogAction Action, string? LicenseKey = null);

/// <summary>
/// Dialog contract for the app. Only a few members must be implemented; the rest have defaults that
/// fall back to these simpler prompts, or return null, false or nothing when no fallback exists.
/// </summary>
public interface IUserInteractionService
{
    /// <summary>
    /// The members from here to ShowTextDocumentAsync have no body, so every implementation must
    /// provide them; the defaults below are built on them.
    /// </summary>
    Task<string?> PickArchiveFolderAsync();

    Task<string?> PromptTextAsync(string title, string message, string initialValue);

    Task CopyTextAsync(string text);

    /// <summary>
    /// The defaults below read true as taking the primary action and false as declining or
    /// cancelling.
    /// </summary>
    Task<bool> ConfirmAsync(
        string title,
        string message,
        string primaryButtonText,
        string secondaryButtonText = "");

    Task<bool> ConfirmTypedAsync(
        string title,
        string message,
        string requiredText,
        string primaryButtonText,
        string secondaryButtonText = "");

    Task ShowMessageAsync(string title, string message, string buttonText = "");

    Task ShowTextDocumentAsync(string title, string text);

    /// <summary>
    /// By default a sync copy is never approved, so a host without a review dialog cannot start one
    /// by mistake.
    /// </summary>
    Task<bool> ReviewSyncCopyAsync(
        IArchiveSyncCopyPlan plan,
        ArchiveCatalog left,
        ArchiveCatalog right,
        string scope) => Task.FromResult(false);

    /// <summary>
    /// A null default means no removal happens, because no delete mode was chosen.
    /// </summary>
    Task<ArchiveDeleteMode?> ReviewArchiveRemovalAsync(
        IArchiveRemovalPlan plan,
        string archiveName,
        string folder,
        bool entireFolder,
        bool supportsRecycleBin) => Task.FromResult<ArchiveDeleteMode?>(null);
    
    /// <summary>
    /// Hosts without these views show nothing.
    /// </summary>
    Task ShowJobDetailsAsync(ArchiveWitness.App.ViewModels.JobRowViewModel job, bool preventAccidentalClicks = false) => Task.CompletedTask;
    /// <summary>
    /// Without a history view this completes at once and does not use the job store.
    /// </summary>
    Task ShowJobHistoryAsync(ArchiveWitness.Core.Services.IPersistentJobStore jobStore) => Task.CompletedTask;
    /// <summary>
    /// Opening checksum file association settings reports false unless a host supports it.
    /// </summary>
    Task<bool> OpenChecksumFileAssociationSettingsAsync() => Task.FromResult(false);

    /// <summary>
    /// With no file picker the result is null, the same as a cancelled pick, and the patterns are
    /// ignored.
    /// </summary>
    Task<string?> PickFileAsync(string title, IReadOnlyList<string> patterns)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// Falls back to the archive folder picker and drops the title.
    /// </summary>
    Task<string?> PickFolderAsync(string title)
        => PickArchiveFolderAsync();

    /// <summary>
    /// This fallback drops the start folder and asks without one.
    /// </summary>
    Task<string?> PickFolderAsync(string title, string startFolder)
        => PickFolderAsync(title);

    /// <summary>
    /// The custom primary button text is dropped and the three-argument prompt is shown instead.
    /// </summary>
    Task<string?> PromptTextAsync(
        string title,
        string message,
        string initialValue,
        string primaryButtonText)
        => PromptTextAsync(title, message, initialValue);

    /// <summary>
    /// Null gives callers neither a licence action nor a key.
    /// </summary>
    Task<LicenseDialogResult?> PromptLicenseAsync(LicenseDialogRequest request)
        => Task.FromResult<LicenseDialogResult?>(null);

    /// <summary>
    /// The fallback asks only for a name. Every other default passed in is ignored except the
    /// digest policy, which is normalized. A blank or cancelled answer returns null; otherwise the
    /// name is trimmed.
    /// </summary>
    async Task<ArchiveRegistrationInput?> PromptArchiveRegistrationAsync(
        string rootPath,
        string suggestedName,
        DigestAlgorithmPolicy defaultDigestPolicy,
        ArchiveRegistrationPolicy defaultRegistrationPolicy,
        FileScopePolicy defaultFileScopePolicy,
        bool defaultReadGently,
        bool defaultStartupRefreshEnabled,
        bool defaultOpenWriteEnabled = false)
    {
        // The suggested name is the initial text, and rootPath is formatted into the message with
        // the current culture.
        var name = await PromptTextAsync(
            Text.Shared_Dialogs.PromptArchiveRegistrationAsync_NameThisArchive_Text,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Shared_Dialogs.PromptArchiveRegistrationAsync_ChooseTheNameArchive_Text, rootPath),
            suggestedName);

        // For example, "  Photos  " gives the name "Photos", while "   " counts the same as a
        // cancel and returns null.
        return string.IsNullOrWhiteSpace(name)
            ? null
            : new ArchiveRegistrationInput(
                name.Trim(),
                defaultDigestPolicy.Normalize(),
                null,
                null,
                false,
                true,
                true,
                true,
                null,
                null);
    }

    /// <summary>
    /// A host that overrides only the string overload still handles these calls, because the
    /// content is reduced to its Summary first.
    /// </summary>
    Task<bool> ConfirmAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        // A null content throws ArgumentNullException before Summary is read.
        ArgumentNullException.ThrowIfNull(content);
        // Only the summary of the content reaches the plain dialog; any other detail it holds is
        // not shown.
        return ConfirmAsync(title, content.Summary, primaryButtonText, secondaryButtonText);
    }

    /// <summary>
    /// This has no stronger fallback: it is the plain content confirmation with the default
    /// secondary text.
    /// </summary>
    Task<bool> ConfirmDestructiveAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText)
        => ConfirmAsync(title, content, primaryButtonText);

    /// <summary>
    /// preferenceText is never shown, and the preference flag in the result is always false,
    /// whatever the user answers.
    /// </summary>
    async Task<ConfirmationPreferenceResult> ConfirmWithPreferenceAsync(
        string title,
        string message,
        string primaryButtonText,
        string preferenceText,
        string secondaryButtonText = "")
        => new(await ConfirmAsync(title, message, primaryButtonText, secondaryButtonText), false);

    /// <summary>
    /// The content overload ends in the same fallback, so its preference flag is also always false.
    /// </summary>
    Task<ConfirmationPreferenceResult> ConfirmWithPreferenceAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string preferenceText,
        string secondaryButtonText = "")
    {
        ArgumentNullException.ThrowIfNull(content);
        // Only the Summary is forwarded; the other arguments are passed on unchanged.
        return ConfirmWithPreferenceAsync(title, content.Summary, primaryButtonText, preferenceText, secondaryButtonText);
    }

    /// <summary>
    /// The second value of the result is always false here, so only the yes or no answer carries
    /// information.
    /// </summary>
    async Task<ContentReadConfirmationResult> ConfirmContentReadAsync(
        string title,
        string message,
        string primaryButtonText,
        string secondaryButtonText = "")
        => new(await ConfirmAsync(title, message, primaryButtonText, secondaryButtonText), false);

    Task<ContentReadConfirmationResult> ConfirmContentReadAsync(
        string title,
        UserDialogContent content,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        ArgumentNullException.ThrowIfNull(content);
        // This calls the string overload, which may itself be the default above.
        return ConfirmContentReadAsync(title, content.Summary, primaryButtonText, secondaryButtonText);
    }

    async Task<ChecksumEvidenceChoice> ChooseChecksumEvidenceAsync(
        string title,
        UserDialogContent content,
        string useChecksButtonText,
        string readAgainButtonText,
        string cancelButtonText = "")
    {
        ArgumentNullException.ThrowIfNull(content);
        // There is no separate read-again button here. Declining gives Cancel, never a fresh read.
        return await ConfirmAsync(title, content, useChecksButtonText, cancelButtonText)
            ? ChecksumEvidenceChoice.UseAvailableChecks
            : ChecksumEvidenceChoice.Cancel;
    }

    /// <summary>
    /// Resuming covers either all listed jobs or none of them.
    /// </summary>
    async Task<IncompleteJobPromptResult> ChooseIncompleteJobsAsync(IReadOnlyList<IncompleteJobPromptItem> jobs)
    {
        // A null list throws before the count is checked.
        ArgumentNullException.ThrowIfNull(jobs);
        // With no jobs there is nothing to ask, so the decision is deferred without showing a
        // dialog.
        if (jobs.Count == 0)
        {
            return IncompleteJobPromptResult.Deferred;
        }

        // Title, message and button follow the count. With 3 jobs the message is given 3 and the
        // plural suffix text, and the button text is formatted with 3. With 1 job the suffix is
        // empty and the single-job button is used. Duplicate job ids collapse into a single entry
        // of the returned set.
        var confirmed = await ConfirmAsync(
            jobs.Count == 1 ? Text.Shared_Dialogs.ChooseIncompleteJobsAsync_ResumeIncompleteJob_Text : Text.Shared_Dialogs.ChooseIncompleteJobsAsync_ResumeIncompleteJobs_Text,
            string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Text.Shared_Dialogs.ChooseIncompleteJobsAsync_ArchiveWitnessFoundIncomplete_Text,
                jobs.Count,
                jobs.Count == 1 ? string.Empty : Text.Shared_Dialogs.ChooseIncompleteJobsAsync_S_Text),
            jobs.Count == 1 ? Text.Shared_Dialogs.ChooseIncompleteJobsAsync_ResumeJob_Text : string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Shared_Dialogs.ChooseIncompleteJobsAsync_ResumeJobs_Text, jobs.Count),
            Text.Shared_Dialogs.ChooseIncompleteJobsAsync_DecideLater_Text);

        // Resuming applies to every listed job at once; the fallback cannot pick some of them.
        return confirmed
            ? new IncompleteJobPromptResult(true, jobs.Select(job => job.JobId).ToHashSet())
            : IncompleteJobPromptResult.Deferred;
    }

    Task<bool> ConfirmTypedAsync(
        string title,
        UserDialogContent content,
        string requiredText,
        string primaryButtonText,
        string secondaryButtonText = "")
    {
        ArgumentNullException.ThrowIfNull(content);
        // requiredText passes through unchanged; only the content is reduced to its Summary.
        return ConfirmTypedAsync(title, content.Summary, requiredText, primaryButtonText, secondaryButtonText);
    }

    Task ShowMessageAsync(string title, UserDialogContent content, string buttonText = "")
    {
        ArgumentNullException.ThrowIfNull(content);
        // The content overload shows only the Summary text.
        return ShowMessageAsync(title, content.Summary, buttonText);
    }

    /// <summary>
    /// Without a help viewer, a plain message is shown instead.
    /// </summary>
    Task OpenProductHelpAsync()
        => ShowMessageAsync(
            Text.Shared_Dialogs.OpenProductHelpAsync_ArchiveWitnessHelp_Text,
            Text.Shared_Dialogs.OpenProductHelpAsync_OfflineHelpIsNot_Text);

    /// <summary>
    /// Returns null by default, so callers receive no edited settings.
    /// </summary>
    Task<ArchiveWitness.Core.Services.ApplicationSettings?> EditSettingsAsync(
        ArchiveWitness.Core.Services.ApplicationSettings settings)
        => Task.FromResult<ArchiveWitness.Core.Services.ApplicationSettings?>(null);

    /// <summary>
    /// Returns null by default, which also makes the checksum export algorithm and option choosers
    /// return null unless a host overrides this.
    /// </summary>
    Task<DigestAlgorithmPolicy?> ChooseHashPolicyAsync(
        string title,
        DigestAlgorithmPolicy policy)
        => Task.FromResult<DigestAlgorithmPolicy?>(null);

    async Task<IReadOnlyList<FileDigestAlgorithm>?> ChooseChecksumExportAlgorithmsAsync(
        string title,
        IReadOnlyList<FileDigestAlgorithm> selectedAlgorithms)
    {
        // A null list throws before filtering.
        ArgumentNullException.ThrowIfNull(selectedAlgorithms);

        // Undefined enum values and duplicates are dropped, so for example [A, A, 99] becomes [A].
        var distinctAlgorithms = selectedAlgorithms
            .Where(Enum.IsDefined)
            .Distinct()
            .ToArray();
        if (distinctAlgorithms.Length == 0)
        {
            // An empty list is returned without asking, unlike null, which means the user
            // cancelled.
            return [];
        }

        // The first remaining algorithm becomes the primary one and the rest follow, in manual
        // mode. For example, [B, A] passes B with [A].
        var chosenPolicy = await ChooseHashPolicyAsync(
            title,
            new DigestAlgorithmPolicy(
                distinctAlgorithms[0],
                distinctAlgorithms.Skip(1).ToArray(),
                DigestPreferenceMode.Manual));
        // A null policy, whether from a cancel or from the default, gives null; otherwise the
        // policy's AllAlgorithms is returned.
        return chosenPolicy?.AllAlgorithms;
    }

    async Task<ChecksumManifestExportOptions?> ChooseChecksumExportOptionsAsync(
        string title,
        IReadOnlyList<FileDigestAlgorithm> selectedAlgorithms,
        string defaultManifestSetName)
    {
        // An empty selection comes back as an empty list rather than null, so options are still
        // built for it.
        var chosenAlgorithms = await ChooseChecksumExportAlgorithmsAsync(title, selectedAlgorithms);
        // The default set name is used as given, no UTC date is appended, the current UTC time is
        // captured at this call, and the result is normalized.
        return chosenAlgorithms is null
            ? null
            : new ChecksumManifestExportOptions(
                chosenAlgorithms,
                defaultManifestSetName,
                AppendUtcDateTime: false,
                DateTimeOffset.UtcNow).Normalize();
    }

    /// <summary>
    /// Returns null by default, so no archive settings action is chosen.
    /// </summary>
    Task<ArchiveSettingsAction?> ChooseArchiveSettingsActionAsync(ArchiveSettingsContext context)
        => Task.FromResult<ArchiveSettingsAction?>(null);

    /// <summary>
    /// Returns null by default, so no clone input is produced.
    /// </summary>
    Task<ArchiveCloneInput?> ConfigureCloneAsync(string sourceName, string sourceRoot, FileScopePolicy sourceScope)
        => Task.FromResult<ArchiveCloneInput?>(null);

    /// <summary>
    /// Returns null by default, so the current selection is not replaced.
    /// </summary>
    Task<ManifestTimeSelection?> ModifyManifestTimeAsync(
        ManifestTimeChoices choices,
        ManifestTimeSelection current)
        => Task.FromResult<ManifestTimeSelection?>(null);

    /// <summary>
    /// The paragraphs are joined with blank lines and empty warnings are dropped, so two empty
    /// warnings leave only the file count line. The profile and scope are not used.
    /// </summary>
    Task<bool> ReviewManifestImportAsync(
        IManifestImportPlan plan,
        ArchiveCatalog archive,
        ManifestImportProfile profile,
        string scope,
        string algorithmWarning,
        string referenceWarning)
        => ConfirmAsync(
            Text.Shared_Dialogs.ReviewManifestImportAsync_ReviewChecksumFileActions_Text,
            string.Join("\n\n", new[]
            {
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Text.Shared_Dialogs.ReviewManifestImportAsync_ApplyReviewedActionsTo_Text, plan.Files, archive.Name),
                algorithmWarning,
                referenceWarning,
            }.Where(text => text.Length > 0)),
            Text.Shared_Dialogs.ReviewManifestImportAsync_ApplyActions_Text);

    /// <summary>
    /// Without a workbench view this does nothing.
    /// </summary>
    Task ShowComparisonWorkbenchAsync(ArchiveWitness.App.ViewModels.ComparisonWorkbenchViewModel model)
        => Task.CompletedTask;

    /// <summary>
    /// Returns null by default, the same as finding no candidate.
    /// </summary>
    Task<FileFinderCandidate?> FindCatalogFileAsync(
        FileFinderInteractionRequest request)
        => Task.FromResult<FileFinderCandidate?>(null);
}
