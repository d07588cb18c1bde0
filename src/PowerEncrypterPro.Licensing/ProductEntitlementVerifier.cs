using Bralavo.Licensing.Contracts;

namespace PowerEncrypterPro.Licensing;

/// <summary>Turns a signed entitlement, cached or just returned by the service, into a licence status.</summary>
public static class ProductEntitlementVerifier
{
    public static ProductLicenseStatus Evaluate(
        SignedEntitlement document,
        IReadOnlyDictionary<string, byte[]> keys,
        Guid deviceId,
        string environment,
        DateTimeOffset now,
        bool serviceUnavailable)
    {
        var state = SignedEntitlementVerifier.Verify(
            document, keys, PowerEncrypterLicenseProduct.ProductId, PowerEncrypterLicenseProduct.MajorVersion, deviceId, now, environment);
        var unavailable = serviceUnavailable ? " The licensing service is unavailable." : string.Empty;
        if (state != LicenseState.Active)
        {
            return new ProductLicenseStatus(state, Describe(state) + unavailable, false,
                PowerEncrypterLicenseProduct.ProductId, PowerEncrypterLicenseProduct.MajorVersion, deviceId, Environment: environment);
        }

        var entitlement = document.Entitlement;
        (state, var message, var entitled) = entitlement switch
        {
            { RevocationCheckAfterUtc: { } revocationCheck } when now > revocationCheck => (LicenseState.ExpiredCachedEntitlement,
                "The local entitlement has expired. Refresh the license to encrypt new files. Decryption and recovery remain available.", false),
            { RefreshAfterUtc: { } refresh } when now > refresh => (LicenseState.GracePeriod,
                "Encryption is licensed. Refresh the license soon to keep encrypting new files.", true),
            _ => (LicenseState.Active, "Encryption is licensed.", true)
        };
        return new ProductLicenseStatus(
            state,
            message + unavailable,
            entitled,
            entitlement.ProductId,
            entitlement.MajorVersion,
            entitlement.DeviceId,
            entitlement.ActivationId,
            entitlement.CustomerDisplayName,
            IsDevelopmentLicense: entitlement.LicenseKind != LicenseKind.Production,
            Environment: entitlement.Environment);
    }

    private static string Describe(LicenseState state) => state switch
    {
        LicenseState.InvalidSignature => "The license entitlement could not be verified. Decryption and recovery remain available.",
        LicenseState.ActivationRequired => "The license entitlement belongs to another device. Activate this device to encrypt new files.",
        LicenseState.Revoked => "This license was revoked. Decryption and recovery remain available.",
        LicenseState.Expired => "This license has expired. Decryption and recovery remain available.",
        LicenseState.WrongProduct => "This license is for a different Bralavo product.",
        LicenseState.WrongMajorVersion => "This license is for a different major version.",
        _ => "The license entitlement is not valid here. Decryption and recovery remain available."
    };
}
