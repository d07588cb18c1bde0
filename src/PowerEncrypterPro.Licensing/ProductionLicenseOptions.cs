using System.Text.Json;

namespace PowerEncrypterPro.Licensing;

/// <summary>Where the licensing service is and how its entitlements are verified, read from licensing.json.</summary>
public sealed record ProductionLicenseOptions
{
    /// <summary>The settings file that ships beside the program.</summary>
    public const string FileName = "licensing.json";

    /// <summary>"Production" or "Staging", as <see cref="LicensingPathSet"/> accepts.</summary>
    public string Environment { get; init; } = "Production";

    /// <summary>The licensing service's base address; none means licensing is not configured.</summary>
    public Uri? ServiceUri { get; init; }

    /// <summary>Key id to SubjectPublicKeyInfo bytes, as <c>SignedEntitlementVerifier</c> takes them.</summary>
    public IReadOnlyDictionary<string, byte[]> VerificationKeys { get; init; } = new Dictionary<string, byte[]>();

    public string ApplicationVersion { get; init; } = "1.0.0";

    public Uri SupportUri { get; init; } = new(PowerEncrypterLicenseProduct.SupportUrl);

    public bool IsConfigured => ServiceUri is not null;

    /// <summary>Reads the settings file.</summary>
    /// <exception cref="InvalidDataException">The file is not valid settings.</exception>
    public static ProductionLicenseOptions Load(string path)
    {
        try
        {
            var options = JsonSerializer.Deserialize<ProductionLicenseOptions>(File.ReadAllBytes(path))
                ?? throw new InvalidDataException("The licensing settings are empty: " + path);
            LicensingPathSet.ForEnvironment(options.Environment);
            return options;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException($"The licensing settings in {path} are invalid: {exception.Message}", exception);
        }
    }
}
