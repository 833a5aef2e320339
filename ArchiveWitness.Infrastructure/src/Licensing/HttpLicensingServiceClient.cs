using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ArchiveWitness.Core.Licensing;
using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Infrastructure.Licensing;

/// <summary>
/// Speaks JSON over HTTP to the licensing service at the borrowed HttpClient's base address:
/// GET v1/options and v1/perpetual-status with query parameters, POST v1/beta-lease, v1/trial,
/// v1/activate and v1/deactivate with a JSON body. A POST answer is a LicenseServiceResult; a
/// refusal may come with any status code as long as it carries an error code. Any other failure
/// throws HttpRequestException, InvalidDataException or JsonException.
/// </summary>
public sealed class HttpLicensingServiceClient : ILicensingServiceClient
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;

    public HttpLicensingServiceClient(HttpClient httpClient) =>
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

    public async Task<LicenseOptions> GetOptionsAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken)
    {
        var uri = Query("v1/options", ("deviceBinding", device.DeviceBinding), ("deviceSource", device.Source.ToString()), ("clientVersion", clientVersion));
        using var response = await _httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, OperationReason.Licensing_HttpLicensingServiceClient_GetOptionsAsync_TheLicensingServiceReturned_Text);
        return await response.Content.ReadFromJsonAsync<LicenseOptions>(SerializerOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException(Returned(OperationReason.Licensing_HttpLicensingServiceClient_GetOptionsAsync_TheLicensingServiceReturned_Text, response.StatusCode));
    }

    public async Task<PerpetualLicenseStatus> GetPerpetualStatusAsync(DeviceIdentity device, string entitlementId, string clientVersion, CancellationToken cancellationToken)
    {
        var uri = Query("v1/perpetual-status", ("deviceBinding", device.DeviceBinding), ("deviceSource", device.Source.ToString()), ("entitlementId", entitlementId), ("clientVersion", clientVersion));
        using var response = await _httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response, OperationReason.Licensing_HttpLicensingServiceClient_GetPerpetualStatusAsync_TheLicensingServiceReturned_Text);
        var answer = await response.Content.ReadFromJsonAsync<PerpetualStatusAnswer>(SerializerOptions, cancellationToken).ConfigureAwait(false);
        return answer?.Status
            ?? throw new InvalidDataException(Returned(OperationReason.Licensing_HttpLicensingServiceClient_GetPerpetualStatusAsync_TheLicensingServiceReturned_Text, response.StatusCode));
    }

    public Task<LicenseServiceResult> RequestBetaLeaseAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken) =>
        PostAsync("v1/beta-lease", new LicensingRequest(device.DeviceBinding, device.Source, clientVersion, null), cancellationToken);

    public Task<LicenseServiceResult> StartTrialAsync(DeviceIdentity device, string clientVersion, CancellationToken cancellationToken) =>
        PostAsync("v1/trial", new LicensingRequest(device.DeviceBinding, device.Source, clientVersion, null), cancellationToken);

    public Task<LicenseServiceResult> ActivateAsync(DeviceIdentity device, string licenseKey, string clientVersion, CancellationToken cancellationToken) =>
        PostAsync("v1/activate", new LicensingRequest(device.DeviceBinding, device.Source, clientVersion, licenseKey), cancellationToken);

    public Task<LicenseServiceResult> DeactivateAsync(DeviceIdentity device, string licenseKey, CancellationToken cancellationToken) =>
        PostAsync("v1/deactivate", new LicensingRequest(device.DeviceBinding, device.Source, null, licenseKey), cancellationToken);

    private async Task<LicenseServiceResult> PostAsync(string path, LicensingRequest request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(path, request, SerializerOptions, cancellationToken).ConfigureAwait(false);
        LicenseServiceResult? result = null;
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
            result = await response.Content.ReadFromJsonAsync<LicenseServiceResult>(SerializerOptions, cancellationToken).ConfigureAwait(false);
        if (result?.Status is not null && (response.IsSuccessStatusCode || result.ErrorCode is not null))
            return result;
        throw new HttpRequestException(
            Returned(OperationReason.Licensing_HttpLicensingServiceClient_PostAsync_TheLicensingServiceReturned_Text, response.StatusCode),
            null,
            response.StatusCode);
    }

    private static void EnsureSuccess(HttpResponseMessage response, OperationReason reason)
    {
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(Returned(reason, response.StatusCode), null, response.StatusCode);
    }

    private static string Returned(OperationReason reason, HttpStatusCode statusCode) =>
        LegacyOperationText.Format(new OperationNotice(reason, (int)statusCode));

    private static string Query(string path, params (string Name, string Value)[] parameters) =>
        path + "?" + string.Join("&", parameters.Select(parameter =>
            $"{Uri.EscapeDataString(parameter.Name)}={Uri.EscapeDataString(parameter.Value)}"));

    private sealed record LicensingRequest(
        string DeviceBinding,
        DeviceIdentitySource DeviceSource,
        string? ClientVersion,
        string? LicenseKey);

    private sealed record PerpetualStatusAnswer(PerpetualLicenseStatus? Status);
}
