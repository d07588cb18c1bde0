/*
 * Fixed identity the licensing calls send or check: product id, display name, major version,
 * two-device limit, key prefix and support address.
 */
namespace PowerEncrypterPro.Licensing;

public static class PowerEncrypterLicenseProduct
{
    public const string ProductId = "PowerEncrypterPro";
    public const string ProductName = "PowerEncrypter Pro";
    public const int MajorVersion = 1;
    public const int DeviceActivationLimit = 2;
    public const string LicenseKeyPrefix = "PENC";
    public const string SupportUrl = "https://bralavo.com/";
}
