/*
 * Defines display-only presentation data and the per-environment file layout for licensing state.
 * The factory accepts only the exact names "Staging" or "Production" and places each environment's
 * three JSON files in its own subfolder of a root directory.
 */
namespace PowerEncrypterPro.Licensing;

/// <summary>Cached, non-authoritative presentation data for display only.</summary>
public sealed record LicensePresentationState(string? CustomerEmail, string? MaskedLicenseKey);

/// <summary>Path layout selected by an exact server environment.</summary>
public sealed record LicensingPathSet(string DeviceIdentity, string LicenseCache, string Presentation)
{
    public static LicensingPathSet ForEnvironment(string environment, string? applicationDataRoot = null)
    {
        // The pattern match is exact and case-sensitive, so "staging" or "production" throws here.
        if (environment is not ("Staging" or "Production"))
        {
            throw new ArgumentException("Licensing environment must be Staging or Production.", nameof(environment));
        }

        // The default root is a licensing folder under local application data. GetFullPath turns a
        // relative root that the caller supplies into an absolute path based on the current
        // directory.
        var root = Path.GetFullPath(applicationDataRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PowerEncrypterPro",
            "Licensing"));

        // Because each environment has its own subfolder, the two environments never share a file:
        // root/Staging/device.json is separate from root/Production/device.json.
        var environmentRoot = Path.Combine(root, environment);
        return new LicensingPathSet(
            DeviceIdentity: Path.Combine(environmentRoot, "device.json"),
            LicenseCache: Path.Combine(environmentRoot, "entitlement.json"),
            Presentation: Path.Combine(environmentRoot, "presentation.json"));
    }
}
