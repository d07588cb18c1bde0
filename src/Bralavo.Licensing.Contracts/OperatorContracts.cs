namespace Bralavo.Licensing.Contracts;

// A license activation on a device, together with the identifying license and device data.
public sealed record GlobalActivationSummary(
    Guid ActivationId,
    Guid LicenseId,
    string LicenseReference,
    string ProductId,
    Guid DeviceId,
    string DeviceRegistrationId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset LastRefreshUtc,
    DateTimeOffset? DeactivatedUtc,
    bool Active);
