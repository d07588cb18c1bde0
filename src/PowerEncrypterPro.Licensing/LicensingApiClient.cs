/*
 * Sends activation, refresh and deactivation requests as JSON POSTs to relative endpoints on an
 * injected HttpClient and parses each reply into a LicenseApiResponse. All three public methods go
 * through one generic helper. The helper refuses a reply whose declared length exceeds 1 MiB and
 * throws when the body deserializes to null.
 */
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using Bralavo.Licensing.Contracts;

namespace PowerEncrypterPro.Licensing;

public sealed class LicensingApiClient : ILicensingApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names on output and case-insensitive property matching
    /// on input.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes.
    /// </summary>
    private const long MaximumResponseBytes = 1024L * 1024L;
    private readonly HttpClient _httpClient;

    public LicensingApiClient(HttpClient httpClient)
    {
        // The endpoint paths are relative, so they resolve against this client's BaseAddress.
        _httpClient = httpClient;
    }

    public Task<LicenseApiResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken)
    {
        return PostAsync("api/licenses/activate", request, cancellationToken);
    }

    public Task<LicenseApiResponse> RefreshAsync(RefreshRequest request, CancellationToken cancellationToken)
    {
        return PostAsync("api/licenses/refresh", request, cancellationToken);
    }

    public Task<LicenseApiResponse> DeactivateAsync(DeactivationRequest request, CancellationToken cancellationToken)
    {
        return PostAsync("api/licenses/deactivate", request, cancellationToken);
    }

    private async Task<LicenseApiResponse> PostAsync<T>(string relativeUri, T request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient
            .PostAsJsonAsync(relativeUri, request, JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        // Checks the declared Content-Length before any of the body is read, so a header of
        // 2,000,000 throws here.
        if (response.Content.Headers.ContentLength > MaximumResponseBytes)
        {
            throw new InvalidDataException("The licensing response was too large.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var result = await JsonSerializer
            .DeserializeAsync<LicenseApiResponse>(stream, JsonOptions, cancellationToken)
            .ConfigureAwait(false);

        // A body consisting of the JSON literal null deserializes to null and is reported as
        // invalid here.
        return result ?? throw new InvalidDataException("The licensing response was empty or invalid.");
    }
}
