/*
 * Enums for operator, license record and purchase states, numbered from zero in declaration order.
 */
namespace Bralavo.Licensing.Contracts;

public enum OperatorRole
{
    /// <summary>
    /// Value zero, so default(OperatorRole) is Owner.
    /// </summary>
    Owner,
    Administrator,
    ReadOnly
}

public enum LicenseRecordStatus
{
    Active,
    Revoked,
    Suspended,
    Archived
}

public enum LicenseKind
{
    Production,
    Beta,
    InternalTest
}

public enum EntitlementType
{
    PerpetualMajorVersion
}

public enum PurchaseFulfillmentStatus
{
    Completed,
    Failed
}
