using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Soldavia.DalamudExporter.Api;

/// <summary>
/// Client for the Soldavia web service's plugin endpoints. An error response becomes a
/// SoldaviaApiException with the service's code and message; an unreachable service stays an
/// HttpRequestException; a success body that cannot be read is an InvalidOperationException.
/// </summary>
public sealed class SoldaviaApiClient
{
    /// <summary>
    /// Points the client at another service, such as one on this machine.
    /// </summary>
    public const string BaseAddressVariable = "SOLDAVIA_API_BASE_URL";

    private const string DefaultBaseAddress = "https://soldavia.example/";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;

    /// <summary>
    /// A null address falls back to the setting, then to the service's own address.
    /// </summary>
    public SoldaviaApiClient(string? baseAddress)
    {
        var address = baseAddress ?? Environment.GetEnvironmentVariable(BaseAddressVariable) ?? DefaultBaseAddress;
        httpClient = new HttpClient
        {
            BaseAddress = new Uri(address.EndsWith('/') ? address : address + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public PairingCodeResponse RequestPairingCode(string deviceId)
    {
        return Send<PairingCodeResponse>(HttpMethod.Post, "api/plugin/pairing-codes", null, JsonSerializer.Serialize(new { deviceId }, JsonOptions));
    }

    public PairingStatusResponse GetPairingStatus(string pairingId)
    {
        return Send<PairingStatusResponse>(HttpMethod.Get, $"api/plugin/pairing-codes/{Uri.EscapeDataString(pairingId)}", null, null);
    }

    public PluginAuthContextResponse GetPluginAuthMe(string deviceToken)
    {
        return Send<PluginAuthContextResponse>(HttpMethod.Get, "api/plugin/auth/me", deviceToken, null);
    }

    public async Task UploadInventorySnapshotAsync(string json, string deviceToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Post, "api/plugin/inventory-snapshots", deviceToken, json);
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        ThrowIfError(response, body);
    }

    private T Send<T>(HttpMethod method, string path, string? deviceToken, string? json)
    {
        using var request = CreateRequest(method, path, deviceToken, json);
        using var response = httpClient.Send(request);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        var body = reader.ReadToEnd();
        ThrowIfError(response, body);

        try
        {
            return JsonSerializer.Deserialize<T>(body, JsonOptions)
                ?? throw new InvalidOperationException($"{path} returned an empty body.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"{path} returned a body that could not be read: {ex.Message}", ex);
        }
    }

    private static HttpRequestMessage CreateRequest(HttpMethod method, string path, string? deviceToken, string? json)
    {
        var request = new HttpRequestMessage(method, path);
        if (deviceToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        }

        if (json is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        return request;
    }

    /// <summary>
    /// Reads the service's error body ({"code", "message"}); a body without one keeps the HTTP
    /// status as its code.
    /// </summary>
    private static void ThrowIfError(HttpResponseMessage response, string body)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        ApiError? error = null;
        try
        {
            error = JsonSerializer.Deserialize<ApiError>(body, JsonOptions);
        }
        catch (JsonException)
        {
        }

        throw new SoldaviaApiException(
            response.StatusCode,
            string.IsNullOrWhiteSpace(error?.Code) ? $"HTTP_{(int)response.StatusCode}" : error.Code,
            error?.Message ?? string.Empty);
    }

    private sealed record ApiError(string? Code, string? Message);
}
