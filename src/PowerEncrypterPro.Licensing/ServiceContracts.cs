/*
 * Abstractions the production license service depends on: a persistent device id, a store for the
 * signed entitlement, a store for display-only license data, a byte protector and the licensing
 * API client. Each store can load, save and clear its data; the API client's three calls mirror
 * activation, refresh and deactivation.
 */
using Bralavo.Licensing.Contracts;

namespace PowerEncrypterPro.Licensing;

public interface IDeviceIdentityStore
{
    Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default);
}

public interface ILicenseCacheStore
{
    /// <summary>
    /// A null result means nothing is cached, which the service treats as this device not being
    /// activated.
    /// </summary>
    Task<CachedProductEntitlement?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CachedProductEntitlement entitlement, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public interface ILicensePresentationStore
{
    /// <summary>
    /// A null result means no display data; the service ignores InvalidDataException from this
    /// call.
    /// </summary>
    Task<LicensePresentationState?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LicensePresentationState state, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public interface ILocalDataProtector
{
    /// <summary>
    /// Protect returns ciphertext bytes, and Unprotect takes that ciphertext back to plaintext.
    /// </summary>
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> ciphertext);
}

public interface ILicensingApiClient
{
    Task<LicenseApiResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> RefreshAsync(RefreshRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> DeactivateAsync(DeactivationRequest request, CancellationToken cancellationToken);
}
