/*
 * Declares immutable request and response records for creating licenses and for maintaining
 * products and their major versions. The records carry data only and hold no logic or shared
 * state.
 */
using System.Text.Json.Serialization;

namespace Bralavo.Licensing.Contracts;

/// <summary>
/// CustomerId, ExpiresUtc and Notes are nullable, so a request may leave them out.
/// </summary>
public sealed record CreateLicenseRequest(
    string ProductId,
    int MajorVersion,
    Guid? CustomerId,
    LicenseKind Kind,
    int MaximumActivations,
    DateTimeOffset? ExpiresUtc,
    string? Notes);

public sealed record CreatedLicenseResponse(
    Guid LicenseId,
    string LicenseReference,
    string LicenseKey);

public sealed record UpsertProductRequest(
    string ProductId,
    string DisplayName,
    string? Description,
    bool Enabled,
    int CurrentMajorVersion,
    int DefaultActivationLimit,
    string KeyPrefix,
    string? PurchaseUrl,
    string? SupportUrl,
    EntitlementType DefaultEntitlementType);

public sealed record ProductDetail(
    ProductSummary Product,
    IReadOnlyList<ProductMajorVersionSummary> MajorVersions);

/// <summary>
/// Each major version has two separate flags, one for activation and one for new sales.
/// </summary>
public sealed record UpsertProductMajorVersionRequest(
    int MajorVersion,
    string? DisplayLabel,
    bool EnabledForActivation,
    bool EnabledForNewSales,
    EntitlementType DefaultEntitlementType,
    DateTimeOffset? SupportEndUtc);
