/*
 * Holds the API version check and the request records a client sends to activate, refresh or
 * deactivate a license on a device.
 */
namespace Bralavo.Licensing.Contracts;
public static class LicensingCompatibility
{
    public const string ApiVersion = "3.0";
    /// <summary>
    /// Exact ordinal match only, so null, "3" or "3.00" count as unsupported.
    /// </summary>
    public static bool IsSupported(string? apiVersion) => string.Equals(apiVersion, ApiVersion, StringComparison.Ordinal);
}
public sealed record ActivationRequest(string LicenseKey, string ProductId, int MajorVersion, Guid DeviceId, string ApplicationVersion, string? CustomerEmail = null);
public sealed record RefreshRequest(Guid ActivationId, string ProductId, int MajorVersion, Guid DeviceId, string ApplicationVersion);
public sealed record DeactivationRequest(Guid ActivationId, Guid DeviceId);
