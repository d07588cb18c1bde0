/*
 * Names six license dialog actions, numbered zero to five in declaration order.
 */
namespace PowerEncrypterPro;

internal enum LicenseDialogAction
{
    /// <summary>
    /// Zero, so an unassigned or default value reads as Status.
    /// </summary>
    Status,
    Activate,
    Refresh,
    Deactivate,
    DeviceInformation,
    Support
}
