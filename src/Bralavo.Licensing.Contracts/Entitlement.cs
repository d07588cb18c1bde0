/*
 * Holds one device's licence grant, the data that a signed entitlement wraps.
 */
namespace Bralavo.Licensing.Contracts;

/// <summary>
/// The names and order of these properties shape the signed JSON, so changing them breaks existing
/// signatures.
/// </summary>
public sealed record Entitlement(
    Guid LicenseId,
    string LicenseReference,
    string ProductId,
    int MajorVersion,
    EntitlementType EntitlementType,
    LicenseKind LicenseKind,
    string CustomerDisplayName,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    Guid DeviceId,
    Guid ActivationId,
    string DeviceRegistrationId,
    DateTimeOffset? RefreshAfterUtc,
    DateTimeOffset? RevocationCheckAfterUtc,
    bool Revoked,
    string Environment = "Production");
