/*
 * Enums for client license states and report kinds; reordering members shifts their numeric
 * values.
 */
namespace Bralavo.Licensing.Contracts;

public enum LicenseState
{
    /// <summary>
    /// Value 0 is default(LicenseState), while None is 13.
    /// </summary>
    ActivationRequired,
    Unlicensed,
    Active,
    ServiceUnavailable,
    Revoked,
    Suspended,
    DeviceLimitReached,
    WrongProduct,
    WrongMajorVersion,
    InvalidLicense,
    InvalidSignature,
    Expired,
    GracePeriod,
    None,
    MalformedKey,
    LicenseMissing,
    Deactivated,
    ExpiredCachedEntitlement
}

public enum ReportKind
{
    LicenseInventory,
    CustomerLicenses,
    Activations,
    Products,
    Audit
}
