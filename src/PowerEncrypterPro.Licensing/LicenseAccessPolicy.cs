using PowerEncrypterPro.Core;

namespace PowerEncrypterPro.Licensing;

/// <summary>
/// The one runtime declaration mapping this app's licensed encryption actions
/// to the shared device/activation/entitlement contract's capability vocabulary.
/// </summary>
public static class LicenseAccessPolicy
{
    public static bool IsAllowed(LicensedCapability capability, ProductLicenseStatus? status)
    {
        return capability switch
        {
            LicensedCapability.EncryptNewFiles => status?.HasEncryptionEntitlement == true,
            _ => true
        };
    }

    /// <summary>
    /// Whether a requested operation is authorized.
    /// <see cref="OperationMode.Decrypt"/> stays available without a current entitlement;
    /// every other mode requires <see cref="LicensedCapability.EncryptNewFiles"/>.
    /// </summary>
    public static bool IsOperationAllowed(OperationMode mode, ProductLicenseStatus? status)
    {
        return mode == OperationMode.Decrypt || IsAllowed(LicensedCapability.EncryptNewFiles, status);
    }

    /// <summary>
    /// Authorization for startup requests: only a requested
    /// <see cref="OperationMode.Encrypt"/> requires <see cref="LicensedCapability.EncryptNewFiles"/>.
    /// </summary>
    public static bool IsStartupAllowed(StartupLaunchRequest request, ProductLicenseStatus? status)
    {
        return request.RequestedMode != OperationMode.Encrypt || IsAllowed(LicensedCapability.EncryptNewFiles, status);
    }
}
