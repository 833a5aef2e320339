/*
 * Immutable records that carry values between the app's services and user interaction code: an
 * archive's settings with optional async callbacks, clone input, a file-finder request, a
 * confirmation answer, dialog text and license dialog flags.
 */
using ArchiveWitness.Core.Services;
using System;
using System.Threading.Tasks;

namespace ArchiveWitness.App.Services;

/// <summary>
/// Both callbacks are optional and default to null, so callers must check before invoking them.
/// </summary>
public sealed record ArchiveSettingsContext(
    string Name,
    string RootPath,
    string SuggestedRootPath,
    bool CanRemove,
    ArchivePolicySettingsState PolicySettings,
    Func<ArchivePolicySettingsChange, Task<bool>>? SavePolicySettingsAsync = null,
    Func<DeferredArchivePolicySettingsChange, Task<bool>>? ApplyDeferredPolicySettingsAsync = null);

public sealed record ArchiveCloneInput(
    string Name,
    string Destination,
    FileScopePolicy CopyScope,
    bool CreatePeerLink);

public sealed record FileFinderInteractionRequest(
    string ArchiveName,
    string ArchiveRootPath,
    FileFinderRequest FinderRequest);

public sealed record ConfirmationPreferenceResult(bool Confirmed, bool SuppressFuturePrompts);

public sealed record UserDialogContent(string Summary, string? Details = null)
{
    /// <summary>
    /// False when Details is null, empty or only whitespace, so such text counts as absent.
    /// </summary>
    public bool HasDetails => !string.IsNullOrWhiteSpace(Details);
}

public sealed record LicenseDialogRequest(
    string Summary,
    string Detail,
    bool ShowTrial,
    bool TrialAvailable,
    bool ShowActivation,
    bool ShowDeactivation);
