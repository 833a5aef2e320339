/*
 * Turns licensing artifacts into a LicenseState for the current device. LoadAsync verifies the
 * cached artifact. The trial, beta and activation requests go through RequestAndCacheAsync, which
 * verifies a fresh artifact before saving it. When a request fails or is refused, KeepCurrentAsync
 * reloads and re-verifies the cache, so a held full licence outlives outages. Deactivation and the
 * perpetual status check clear the cache only on a definite answer, and IsServiceFailure turns
 * network, timeout and protocol failures into unavailable results instead of exceptions.
 */
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Licensing;

/// <summary>
/// Loads the cached entitlement and talks to the licensing service. An entitlement counts only when
/// the verifier accepts its signature for this device at the clock's current time; artifacts that
/// fail verification are never cached.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Each operation asks this provider for the current device, so requests and verification use
    /// the identity at that moment.
    /// </summary>
    private readonly IDeviceIdentityProvider _identity;
    private readonly IEntitlementCache _cache;
    private readonly ISignedEntitlementVerifier _verifier;
    private readonly ILicensingServiceClient _client;
    private readonly IClock _clock;

    public LicenseManager(
        IDeviceIdentityProvider identity,
        IEntitlementCache cache,
        ISignedEntitlementVerifier verifier,
        ILicensingServiceClient client,
        IClock clock)
    {
        // Every dependency is required, so a null one fails at construction instead of at the
        // first call.
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Reads the cached artifact and verifies it; with no cached artifact the state is Unlicensed.
    /// </summary>
    public async Task<LicenseState> LoadAsync(CancellationToken cancellationToken)
    {
        var artifact = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Only a null from the cache means Unlicensed; any artifact it returns, even a stale one,
        // goes through the verifier.
        if (artifact is null)
            return LicenseState.Unlicensed;
        // The artifact is verified against the current device and clock, so the same cached
        // artifact can project to a different state as time passes.
        return Project(_verifier.Verify(artifact, _identity.GetCurrent(), _clock.UtcNow));
    }

    /// <summary>
    /// A plain query: nothing is verified or cached, and client exceptions are not caught here.
    /// </summary>
    public Task<LicenseOptions> GetOptionsAsync(string clientVersion, CancellationToken cancellationToken) =>
        _client.GetOptionsAsync(_identity.GetCurrent(), clientVersion, cancellationToken);

    /// <summary>
    /// The lambda defers the call until RequestAndCacheAsync supplies the device it has read.
    /// </summary>
    public Task<LicenseState> StartTrialAsync(string clientVersion, CancellationToken cancellationToken) =>
        RequestAndCacheAsync(device => _client.StartTrialAsync(device, clientVersion, cancellationToken), cancellationToken);

    public Task<LicenseState> RefreshBetaAsync(string clientVersion, CancellationToken cancellationToken) =>
        RequestAndCacheAsync(device => _client.RequestBetaLeaseAsync(device, clientVersion, cancellationToken), cancellationToken);

    public Task<LicenseState> ActivateAsync(string licenseKey, string clientVersion, CancellationToken cancellationToken)
    {
        // An empty key is refused before any request is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);
        // The lambda captures the key and client version, and RequestAndCacheAsync passes in the
        // device.
        return RequestAndCacheAsync(device => _client.ActivateAsync(device, licenseKey, clientVersion, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// An accepted deactivation (no error code) clears the cached artifact. An unreachable service
    /// comes back as a refused result, so the caller keeps its state.
    /// </summary>
    public async Task<LicenseServiceResult> DeactivateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(licenseKey);
        LicenseServiceResult result;
        try
        {
            // IsServiceFailure rejects a cancellation the caller asked for, so that cancellation
            // is rethrown instead of becoming the unavailable result.
            result = await _client.DeactivateAsync(_identity.GetCurrent(), licenseKey, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsServiceFailure(exception, cancellationToken))
        {
            // This result carries an error code and returns before the cache is touched, so the
            // caller treats an outage like a refusal.
            return new LicenseServiceResult(
                "unavailable",
                null,
                "service_unavailable",
                LegacyOperationText.Template(OperationReason.Licensing_LicenseManager_DeactivateAsync_TheLicensingServiceCould_Text));
        }

        // Only an accepted deactivation clears the cache; a refused one leaves the licence usable
        // on this device.
        if (result.ErrorCode is null)
            await _cache.ClearAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Asks the issuer whether an active perpetual licence is still assigned to this device. A
    /// transferred or disabled licence is removed from the cache; when the service can't answer,
    /// the licence stays as it is and the detail says so.
    /// </summary>
    public async Task<LicenseState> RefreshPerpetualStatusAsync(LicenseState state, string clientVersion, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The service is asked about the entitlement id, so only an active perpetual state that
        // still holds its entitlement can be checked.
        if (state.Kind != LicenseStateKind.ActivePerpetual || state.Entitlement is null)
        {
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Licensing_LicenseManager_RefreshPerpetualStatusAsync_AnActivePerpetualLicense_Text),
                nameof(state));
        }

        PerpetualLicenseStatus status;
        try
        {
            status = await _client.GetPerpetualStatusAsync(
                _identity.GetCurrent(), state.Entitlement.EntitlementId, clientVersion, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsServiceFailure(exception, cancellationToken))
        {
            // An outage becomes Unknown, which falls through to the default branch and keeps the
            // licence.
            status = PerpetualLicenseStatus.Unknown;
        }

        switch (status)
        {
            case PerpetualLicenseStatus.Active:
                // Still assigned: the caller's state object comes back unchanged.
                return state;
            case PerpetualLicenseStatus.Transferred:
                // Clearing first means a later LoadAsync reports Unlicensed instead of projecting
                // the cached artifact again.
                await _cache.ClearAsync(cancellationToken).ConfigureAwait(false);
                return new LicenseState(
                    LicenseStateKind.Unlicensed,
                    null,
                    OperationReason.Licensing_LicenseManager_RefreshPerpetualStatusAsync_LicenseTransferred_Text,
                    OperationReason.Licensing_LicenseManager_RefreshPerpetualStatusAsync_ThisDeviceSLicense_Text);
            case PerpetualLicenseStatus.Disabled:
                // Disabled also clears the cache but yields Invalid rather than Unlicensed, so the
                // two outcomes stay distinct.
                await _cache.ClearAsync(cancellationToken).ConfigureAwait(false);
                return new LicenseState(
                    LicenseStateKind.Invalid,
                    null,
                    OperationReason.Licensing_LicenseManager_RefreshPerpetualStatusAsync_LicenseDisabled_Text,
                    OperationReason.Licensing_LicenseManager_RefreshPerpetualStatusAsync_ThisLicenseHasBeen_Text);
            default:
                // Unknown, and any other status value, keeps the kind and entitlement and changes
                // only the detail notice.
                return state with
                {
                    DetailNotice = OperationReason.Licensing_LicenseManager_RefreshPerpetualStatusAsync_ArchiveWitnessCouldNot_Detail
                };
        }
    }

    /// <summary>
    /// Sends one licensing request and caches the returned artifact only when it verifies. A
    /// refusal or an outage leaves a held licence in place and reports itself in the detail.
    /// </summary>
    private async Task<LicenseState> RequestAndCacheAsync(
        Func<DeviceIdentity, Task<LicenseServiceResult>> request,
        CancellationToken cancellationToken)
    {
        // The device is read once and used for both the request and the verification, so the
        // artifact is checked against the device it was requested for.
        var device = _identity.GetCurrent();
        LicenseServiceResult result;
        try
        {
            // Exceptions that IsServiceFailure does not accept propagate to the caller unchanged.
            result = await request(device).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsServiceFailure(exception, cancellationToken))
        {
            return await KeepCurrentAsync(
                LicenseStateKind.ServiceUnavailable,
                OperationReason.Licensing_LicenseManager_RequestAndCacheAsync_LicensingServiceUnavailable_Text,
                OperationReason.Licensing_LicenseManager_RequestAndCacheAsync_TheLicensingServiceCould_Detail,
                cancellationToken).ConfigureAwait(false);
        }

        if (!result.Succeeded)
        {
            // A null kind keeps the current kind. The notice falls back from message to error code
            // to status, so a refusal with no message shows its code.
            return await KeepCurrentAsync(
                null,
                OperationReason.Licensing_LicenseManager_RequestAndCacheAsync_TheLicensingRequestWas_Text,
                new OperationNotice(
                    OperationReason.Licensing_LicenseManager_RequestAndCacheAsync_TheLatestLicensingRequest_Detail,
                    result.ErrorMessage ?? result.ErrorCode ?? result.Status),
                cancellationToken).ConfigureAwait(false);
        }

        // A succeeded result is expected to carry an artifact, and the artifact is verified before
        // caching, so one that fails never replaces the cached artifact.
        var verification = _verifier.Verify(result.Artifact!, device, _clock.UtcNow);
        if (!verification.IsValid)
        {
            return await KeepCurrentAsync(
                LicenseStateKind.Invalid,
                OperationReason.Licensing_LicenseManager_RequestAndCacheAsync_ArchiveWitnessCouldNot_Text,
                verification.Notice,
                cancellationToken).ConfigureAwait(false);
        }

        // The save comes only after verification, and Project reuses that same verification
        // result, so no second verify is needed.
        await _cache.SaveAsync(result.Artifact!, cancellationToken).ConfigureAwait(false);
        return Project(verification);
    }

    /// <summary>
    /// A held full licence stays and only its detail changes; otherwise the state takes the given
    /// kind (null keeps the current kind) with the given notices.
    /// </summary>
    private async Task<LicenseState> KeepCurrentAsync(
        LicenseStateKind? kind,
        OperationNotice summary,
        OperationNotice detail,
        CancellationToken cancellationToken)
    {
        // This reloads and re-verifies the cache, so the fallback reflects what is cached now, not
        // the state the caller held.
        var current = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // A fully licensed state keeps its kind and summary and only takes the new detail.
        // Otherwise the given kind (or the current one), the current entitlement and both notices
        // form the new state.
        return current.IsFullyLicensed
            ? current with { DetailNotice = detail }
            : new LicenseState(kind ?? current.Kind, current.Entitlement, summary, detail);
    }

    private static LicenseState Project(LicenseVerificationResult verification)
    {
        var entitlement = verification.Entitlement;
        // Only a valid result with an entitlement can become active. A Beta or Trial entitlement
        // without an expiry, or an unlisted kind, falls through to the checks below.
        if (verification.IsValid && entitlement is not null)
        {
            switch (entitlement.Kind)
            {
                // The expiry is converted to local time only for the notice; the entitlement keeps
                // its own value.
                case EntitlementKind.Beta when entitlement.ExpiresAtUtc is { } expiresAt:
                    return new LicenseState(
                        LicenseStateKind.ActiveBeta,
                        entitlement,
                        OperationReason.Licensing_LicenseManager_Project_BetaLicenseActive_Text,
                        new OperationNotice(OperationReason.Licensing_LicenseManager_Project_FullArchiveWitnessFeatures_Text, expiresAt.ToLocalTime()));
                case EntitlementKind.Trial when entitlement.ExpiresAtUtc is { } expiresAt:
                    return new LicenseState(
                        LicenseStateKind.ActiveTrial,
                        entitlement,
                        OperationReason.Licensing_LicenseManager_Project_TrialActive_Text,
                        new OperationNotice(OperationReason.Licensing_LicenseManager_Project_FullArchiveWitnessFeatures_Text, expiresAt.ToLocalTime()));
                // A perpetual licence needs no expiry; a contributor provenance changes only the
                // summary.
                case EntitlementKind.Perpetual:
                    return new LicenseState(
                        LicenseStateKind.ActivePerpetual,
                        entitlement,
                        entitlement.Provenance == EntitlementProvenance.Contributor
                            ? OperationReason.Licensing_LicenseManager_Project_ContributorLicenseActive_Text
                            : OperationReason.Licensing_LicenseManager_Project_PerpetualLicenseActive_Text,
                        OperationReason.Licensing_LicenseManager_Project_FullArchiveWitnessFeatures_Text_Variant2);
            }
        }

        // An Expired status keeps the entitlement, so the caller can still show what lapsed.
        if (verification.Status == LicenseVerificationStatus.Expired)
        {
            return new LicenseState(
                LicenseStateKind.Expired,
                entitlement,
                OperationReason.Licensing_LicenseManager_Project_LicenseExpired_Text,
                verification.Notice);
        }

        // Everything else, including a valid result that fell through with a non-Expired status,
        // ends as Invalid with no entitlement.
        return new LicenseState(
            LicenseStateKind.Invalid,
            null,
            OperationReason.Licensing_LicenseManager_Project_LicenseCouldNotBe_Text,
            verification.Notice);
    }

    /// <summary>
    /// Network, timeout and protocol failures count as an unavailable service; a cancellation the
    /// caller asked for is not one of them.
    /// </summary>
    private static bool IsServiceFailure(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or IOException or System.Text.Json.JsonException ||
        (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested);
}
