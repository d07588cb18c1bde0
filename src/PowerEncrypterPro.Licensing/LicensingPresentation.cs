/*
 * Holds the fixed product-page link and price text, the rule for when to offer a purchase, and the
 * records that carry licensing state and operation outcomes.
 */
using PowerEncrypterPro.Core;
using Bralavo.Licensing.Contracts;

namespace PowerEncrypterPro.Licensing;

/// <summary>Shared, intentionally simple product-page presentation for the non-purchasing app.</summary>
public static class PowerEncrypterPurchasePresentation
{
    public const string ProductPageUrl = "https://www.vendor.example/Products/PowerEncrypterPro";
    /// <summary>
    /// UriKind.Absolute makes construction throw on first use of the class if the constant is not
    /// an absolute URI.
    /// </summary>
    public static readonly Uri ProductPageUri = new(ProductPageUrl, UriKind.Absolute);
    public const string PriceDisplay = "$9.95 one-time";

    public static bool ShouldOffer(ProductLicenseStatus status)
    {
        // A status with no encryption entitlement that is not a development license gets the
        // offer. A development license without an entitlement does not.
        return !status.HasEncryptionEntitlement && !status.IsDevelopmentLicense;
    }
}

/// <summary>
/// Transport-agnostic view of an app's licensing state.
/// </summary>
public sealed record ProductLicenseStatus(
    LicenseState State,
    string Message,
    bool HasEncryptionEntitlement = false,
    string? ProductId = null,
    int? MajorVersion = null,
    Guid? DeviceId = null,
    Guid? ActivationId = null,
    string? CustomerDisplayName = null,
    string? CustomerEmail = null,
    string? MaskedLicenseKey = null,
    bool IsDevelopmentLicense = false,
    string Environment = "Production");

/// <summary>
/// Pairs a success flag with a full status. ErrorCode stays null unless the caller supplies one.
/// </summary>
public sealed record ProductLicenseOperationResult(
    bool Succeeded,
    ProductLicenseStatus Status,
    string? ErrorCode = null);
