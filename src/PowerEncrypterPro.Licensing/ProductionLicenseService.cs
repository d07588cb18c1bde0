/*
 * Runs the license lifecycle for this device: status, activation, refresh and deactivation. Once
 * licensing is configured, each operation that goes ahead reads the device id from the identity
 * store and reads or writes the signed entitlement in the cache store. Every entitlement, cached
 * or from the server, is checked by ProductEntitlementVerifier against the configured keys,
 * environment and current clock time before it is used. Display data, the trimmed email and a
 * masked key, sits in a separate presentation store and is laid over the verified status. Matching
 * local storage errors and network errors are caught separately and returned as inactive or
 * offline statuses instead of being thrown.
 */
using System.Net.Http;
using System.Text.Json;
using PowerEncrypterPro.Core;
using Bralavo.Licensing.Contracts;

namespace PowerEncrypterPro.Licensing;

public sealed class ProductionLicenseService : IProductLicenseService
{
    /// <summary>
    /// Supplies IsConfigured, the environment, verification keys, application version and support
    /// URI used throughout.
    /// </summary>
    private ProductionLicenseOptions _options;
    private ILicensingApiClient _apiClient;
    private IDeviceIdentityStore _deviceIdentity;
    private ILicenseCacheStore _cache;
    private ILicensePresentationStore _presentationStore;
    /// <summary>
    /// Gives the time for every verification and the timestamp written with each cached
    /// entitlement.
    /// </summary>
    private readonly TimeProvider _clock;

    public ProductionLicenseService(
        ProductionLicenseOptions options,
        ILicensingApiClient apiClient,
        IDeviceIdentityStore deviceIdentity,
        ILicenseCacheStore cache,
        ILicensePresentationStore presentationStore,
        TimeProvider? timeProvider = null)
    {
        _options = options;
        _apiClient = apiClient;
        _deviceIdentity = deviceIdentity;
        _cache = cache;
        _presentationStore = presentationStore;
        // With no provider given, the system clock is used; a caller can pass a fixed clock to
        // control expiry checks.
        _clock = timeProvider ?? TimeProvider.System;
    }

    public Uri SupportUri => _options.SupportUri;

    public async Task<ProductLicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // An unconfigured build returns state None without touching the device, cache or
        // presentation stores.
        if (!_options.IsConfigured)
        {
            return Set(Inactive("Licensing is not configured in this build. Decryption and recovery remain available.", _options.Environment));
        }

        try
        {
            var deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (cached is null)
            {
                // Nothing cached means not activated; this status carries the device id, unlike
                // the unconfigured and failure statuses.
                return Set(Inactive("Activate a PENC license to encrypt new files.", _options.Environment, deviceId));
            }

            // The cached document is verified again on each call against the current clock, so the
            // result reflects now, not the time it was stored.
            return Set(await WithPresentationAsync(Verify(cached.Document, deviceId), cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (IsLocalFailure(ex))
        {
            // Unreadable local data reuses the MalformedKey state and carries no device id.
            return Set(Inactive("Local licensing data could not be validated. Decryption and recovery remain available.", _options.Environment, state: LicenseState.MalformedKey));
        }
    }

    public async Task<ProductLicenseOperationResult> ActivateAsync(string licenseKey, string? customerEmail = null, CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured)
        {
            // Returns the same status GetStatusAsync gives for an unconfigured build, tagged
            // CLIENT_NOT_CONFIGURED.
            var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
            return Result(false, status, "CLIENT_NOT_CONFIGURED");
        }

        // The key is parsed before any I/O, so a malformed key never reaches the device store or
        // the server; only normalizedKey.Value is sent on.
        if (!ProductLicenseKey.TryParse(licenseKey, PowerEncrypterLicenseProduct.LicenseKeyPrefix, out var normalizedKey))
        {
            var status = Inactive("Enter a valid PENC license key.", _options.Environment, state: LicenseState.MalformedKey);
            return Result(false, Set(status), "MALFORMED_KEY");
        }

        try
        {
            var deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            var response = await _apiClient.ActivateAsync(new ActivationRequest(
                normalizedKey.Value,
                ProductId: PowerEncrypterLicenseProduct.ProductId,
                MajorVersion: PowerEncrypterLicenseProduct.MajorVersion,
                DeviceId: deviceId,
                ApplicationVersion: _options.ApplicationVersion,
                CustomerEmail: NormalizeEmail(customerEmail)), cancellationToken).ConfigureAwait(false);
            // A refused activation, or one without an entitlement, builds its status from the
            // response state alone and caches nothing.
            if (!response.Succeeded || response.Entitlement is null)
            {
                return Result(false, Set(FromResponse(response)), response.Code);
            }

            // The server's entitlement is verified locally; if it does not grant encryption it is
            // rejected as untrusted and the cache is left untouched.
            var verified = Verify(response.Entitlement, deviceId);
            if (!verified.HasEncryptionEntitlement)
            {
                return Result(false, Set(verified), "UNTRUSTED_SERVER_RESPONSE");
            }

            // The entitlement is cached before the presentation data is saved, stamped with the
            // injected clock's time.
            await _cache.SaveAsync(new CachedProductEntitlement(response.Entitlement, _clock.GetUtcNow()), cancellationToken).ConfigureAwait(false);
            // Only the trimmed email and the masked key are kept for display; the presentation
            // store never receives the full key.
            var presentation = new LicensePresentationState(NormalizeEmail(customerEmail), Mask(normalizedKey.Value));
            await _presentationStore.SaveAsync(presentation, cancellationToken).ConfigureAwait(false);
            return Result(true, Set(AddPresentation(verified, presentation)), null);
        }
        catch (Exception ex) when (IsServiceFailure(ex))
        {
            // Reached for any exception IsServiceFailure matches, whether thrown by the device
            // store, the API call or the cache save.
            var status = Inactive("The licensing service is unavailable. Decryption and recovery remain available.", _options.Environment, state: LicenseState.ServiceUnavailable);
            return Result(false, Set(status), "SERVICE_UNAVAILABLE");
        }
    }

    public async Task<ProductLicenseOperationResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured)
        {
            return Result(false, await GetStatusAsync(cancellationToken).ConfigureAwait(false), "CLIENT_NOT_CONFIGURED");
        }

        // Declared outside the try so the service-failure catch below can still fall back on the
        // cached document.
        Guid deviceId;
        CachedProductEntitlement? cached;
        try
        {
            deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsLocalFailure(ex))
        {
            return Result(false, Set(Inactive("Local licensing data could not be validated. Decryption and recovery remain available.", _options.Environment, state: LicenseState.MalformedKey)), "INVALID_CACHE");
        }
        if (cached is null)
        {
            return Result(false, Set(Inactive("Activate this device first.", _options.Environment, deviceId)), "NO_ACTIVATION");
        }

        // The cached entitlement must still grant encryption before the server is asked; its
        // ActivationId identifies the refresh.
        var cachedStatus = Verify(cached.Document, deviceId);
        if (!cachedStatus.HasEncryptionEntitlement)
        {
            return Result(false, Set(cachedStatus), "INVALID_CACHE");
        }
        try
        {
            var entitlement = cached.Document.Entitlement;
            var response = await _apiClient.RefreshAsync(new RefreshRequest(
                ActivationId: entitlement.ActivationId,
                ProductId: PowerEncrypterLicenseProduct.ProductId,
                MajorVersion: PowerEncrypterLicenseProduct.MajorVersion,
                DeviceId: deviceId,
                ApplicationVersion: _options.ApplicationVersion), cancellationToken).ConfigureAwait(false);
            // Without an entitlement the refresh fails with the server's code and the cache stays
            // as it was.
            if (response.Entitlement is null)
            {
                return Result(false, Set(FromResponse(response)), response.Code);
            }

            // Unlike activation, only an invalid signature is rejected here; other verified
            // states, such as an expired or deactivated entitlement, are still cached, so local
            // state follows the server.
            var refreshed = Verify(response.Entitlement, deviceId);
            if (refreshed.State == LicenseState.InvalidSignature)
            {
                return Result(false, Set(refreshed), "UNTRUSTED_SERVER_RESPONSE");
            }

            await _cache.SaveAsync(new CachedProductEntitlement(response.Entitlement, _clock.GetUtcNow()), cancellationToken).ConfigureAwait(false);
            refreshed = await WithPresentationAsync(refreshed, cancellationToken).ConfigureAwait(false);
            // Success and the error code follow response.Succeeded even though the returned
            // entitlement was already stored.
            return Result(response.Succeeded, Set(refreshed), response.Succeeded ? null : response.Code);
        }
        catch (Exception ex) when (IsServiceFailure(ex))
        {
            // Offline fallback: the cached document is evaluated again with serviceUnavailable
            // set, and the verifier decides what it still permits.
            var status = ProductEntitlementVerifier.Evaluate(cached.Document, _options.VerificationKeys, deviceId, _options.Environment, _clock.GetUtcNow(), serviceUnavailable: true);
            status = await WithPresentationAsync(status, cancellationToken).ConfigureAwait(false);
            return Result(false, Set(status), "SERVICE_UNAVAILABLE");
        }
    }

    public async Task<ProductLicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (!_options.IsConfigured)
        {
            // An unconfigured build makes no server call and only reports the current status.
            return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            var deviceId = await _deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (cached is null)
            {
                return Set(Inactive("This device is not activated.", _options.Environment, deviceId));
            }

            try
            {
                // A refusal from the server returns its status and leaves both the cache and the
                // presentation data in place.
                var response = await _apiClient.DeactivateAsync(new DeactivationRequest(cached.Document.Entitlement.ActivationId, deviceId), cancellationToken).ConfigureAwait(false);
                if (!response.Succeeded)
                {
                    return Set(FromResponse(response));
                }

                // Local data is cleared only after the server confirms, cache first, then
                // presentation data.
                await _cache.ClearAsync(cancellationToken).ConfigureAwait(false);
                await _presentationStore.ClearAsync(cancellationToken).ConfigureAwait(false);
                return Set(Inactive("This device was deactivated. Decryption and recovery remain available.", _options.Environment, deviceId));
            }
            catch (Exception ex) when (IsServiceFailure(ex))
            {
                // Deactivation cannot finish offline, so the cached entitlement is kept and the
                // verifier's message is replaced with one saying so.
                var status = ProductEntitlementVerifier.Evaluate(cached.Document, _options.VerificationKeys, deviceId, _options.Environment, _clock.GetUtcNow(), serviceUnavailable: true);
                return Set(await WithPresentationAsync(status with { Message = "Deactivation requires a connection. The verified local entitlement was retained." }, cancellationToken).ConfigureAwait(false));
            }
        }
        catch (Exception ex) when (IsLocalFailure(ex))
        {
            // The inner catch sees InvalidDataException and IOException first, since they also
            // count as service failures; this outer catch gets local failures from the device
            // store and cache load, and UnauthorizedAccessException from clearing.
            return Set(Inactive("Local licensing data could not be validated. Decryption and recovery remain available.", _options.Environment, state: LicenseState.MalformedKey));
        }
    }

    /// <summary>
    /// Online evaluation: serviceUnavailable is passed as false.
    /// </summary>
    private ProductLicenseStatus Verify(SignedEntitlement document, Guid deviceId)
        => ProductEntitlementVerifier.Evaluate(document, _options.VerificationKeys, deviceId, _options.Environment, _clock.GetUtcNow(), false);

    private static ProductLicenseStatus Set(ProductLicenseStatus status)
        => status;

    private static ProductLicenseOperationResult Result(bool success, ProductLicenseStatus status, string? code)
        => new(success, status, code);

    /// <summary>
    /// Carries the server's state and activation id but no device id, and fills the remaining
    /// fields with null or false.
    /// </summary>
    private ProductLicenseStatus FromResponse(LicenseApiResponse response)
        => new(response.State, SafeResponseMessage(response.State), false, PowerEncrypterLicenseProduct.ProductId, PowerEncrypterLicenseProduct.MajorVersion, null, response.ActivationId, null, null, null, false, _options.Environment);

    /// <summary>
    /// The message comes from the state alone, so response text is never shown; any state not
    /// listed gets the generic message.
    /// </summary>
    private static string SafeResponseMessage(LicenseState state)
        => state switch
        {
            LicenseState.DeviceLimitReached => "This license has reached its two-device activation limit.",
            LicenseState.WrongProduct => "This license is for a different Bralavo product.",
            LicenseState.WrongMajorVersion => "This license is for a different major version.",
            LicenseState.LicenseMissing or LicenseState.Deactivated => "This license is not active. Decryption and recovery remain available.",
            LicenseState.ExpiredCachedEntitlement => "This entitlement has expired. Decryption and recovery remain available.",
            LicenseState.ServiceUnavailable => "The licensing service is unavailable. Decryption and recovery remain available.",
            _ => "The licensing operation was not completed. Decryption and recovery remain available."
        };

    /// <summary>
    /// Only InvalidDataException from the presentation store is ignored, returning the status
    /// without display data; other exceptions reach the caller.
    /// </summary>
    private async Task<ProductLicenseStatus> WithPresentationAsync(ProductLicenseStatus status, CancellationToken cancellationToken)
    {
        try
        {
            var value = await _presentationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            return value is null ? status : AddPresentation(status, value);
        }
        catch (InvalidDataException)
        {
            return status;
        }
    }

    /// <summary>
    /// Overwrites both display fields with the stored values, including nulls.
    /// </summary>
    private static ProductLicenseStatus AddPresentation(ProductLicenseStatus status, LicensePresentationState value)
        => status with
        {
            CustomerEmail = value.CustomerEmail,
            MaskedLicenseKey = value.MaskedLicenseKey
        };

    /// <summary>
    /// Builds a non-entitled status with no activation id; state defaults to None and device id to
    /// null.
    /// </summary>
    private static ProductLicenseStatus Inactive(string message, string environment, Guid? deviceId = null, LicenseState state = LicenseState.None)
        => new(state, message, false, PowerEncrypterLicenseProduct.ProductId, PowerEncrypterLicenseProduct.MajorVersion, deviceId, null, null, null, null, false, environment);

    /// <summary>
    /// Null, empty or whitespace-only input becomes null; anything else is trimmed.
    /// </summary>
    private static string? NormalizeEmail(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Stars every middle dash-separated part and all but the last four characters of the final
    /// part; for example "PENC-1111-2222-ABCD5678" becomes "PENC-****-****-****5678", and a key
    /// with no dash is returned unchanged.
    /// </summary>
    private static string Mask(string key)
    {
        var parts = key.Split('-');
        for (var index = 1; index < parts.Length - 1; index++)
        {
            parts[index] = new string('*', parts[index].Length);
        }

        // With two parts the loop above does nothing, so "PENC-ABCDEF" becomes "PENC-**CDEF"; a
        // final part of four characters or fewer stays fully visible.
        if (parts.Length > 1)
        {
            parts[^1] = new string('*', Math.Max(0, parts[^1].Length - 4)) + parts[^1][Math.Max(0, parts[^1].Length - 4)..];
        }

        return string.Join('-', parts);
    }

    /// <summary>
    /// Errors from reading or writing local licensing files: bad data, I/O and access denial.
    /// </summary>
    private static bool IsLocalFailure(Exception ex)
        => ex is InvalidDataException or IOException or UnauthorizedAccessException;

    /// <summary>
    /// TaskCanceledException is included, so a timed-out or canceled request is reported as service
    /// unavailable instead of being thrown.
    /// </summary>
    private static bool IsServiceFailure(Exception ex)
        => ex is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException or IOException;
}
