/*
 * Contract for reading, activating, refreshing and deactivating this product's license, plus the
 * support link, with every operation asynchronous and cancellable.
 */
namespace PowerEncrypterPro.Licensing;

public interface IProductLicenseService
{
    Uri SupportUri { get; }
    Task<ProductLicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<ProductLicenseOperationResult> ActivateAsync(string licenseKey, string? customerEmail = null, CancellationToken cancellationToken = default);
    Task<ProductLicenseOperationResult> RefreshAsync(CancellationToken cancellationToken = default);
    Task<ProductLicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default);
}
