/*
 * Immutable records that carry a purchase fulfillment request, its result naming the issued
 * customer, license and key, and a general license API result with an optional signed entitlement
 * and activation id.
 */
namespace Bralavo.Licensing.Contracts;

public sealed record PurchaseFulfillmentRequest(
    string Provider,
    string ExternalCheckoutReference,
    string ExternalPaymentReference,
    string Environment,
    string ProductId,
    int MajorVersion,
    string? CustomerEmail,
    long AmountMinor,
    string Currency,
    bool LiveMode,
    string? CorrelationId);

public sealed record PurchaseFulfillmentResponse(
    Guid FulfillmentId,
    PurchaseFulfillmentStatus Status,
    Guid CustomerId,
    Guid LicenseId,
    string LicenseReference,
    string LicenseKey,
    DateTimeOffset CreatedUtc,
    DateTimeOffset CompletedUtc,
    bool ExistingFulfillment);

/// <summary>
/// Entitlement and ActivationId default to null, so callers can omit them for results that carry
/// neither.
/// </summary>
public sealed record LicenseApiResponse(
    bool Succeeded,
    LicenseState State,
    string Code,
    string Message,
    SignedEntitlement? Entitlement = null,
    Guid? ActivationId = null);
