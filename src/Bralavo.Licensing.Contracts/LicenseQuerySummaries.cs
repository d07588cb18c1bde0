/*
 * Declares three immutable positional records that carry flattened license, device activation and
 * audit event data; they hold values only, with no behavior or validation.
 */
namespace Bralavo.Licensing.Contracts;

/// <summary>
/// Nothing here checks that ActiveActivations stays within MaximumActivations; a null ExpiresUtc
/// means no expiry is recorded.
/// </summary>
public sealed record LicenseSummary(
    Guid LicenseId,
    string LicenseReference,
    string ProductId,
    int MajorVersion,
    LicenseKind Kind,
    LicenseRecordStatus Status,
    string CustomerDisplayName,
    int ActiveActivations,
    int MaximumActivations,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? ExpiresUtc);

/// <summary>
/// Active is stored separately rather than computed from DeactivatedUtc, so the two values can
/// disagree.
/// </summary>
public sealed record ActivationSummary(
    Guid ActivationId,
    Guid DeviceId,
    string DeviceRegistrationId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset LastRefreshUtc,
    DateTimeOffset? DeactivatedUtc,
    bool Active);

public sealed record AuditSummary(
    long AuditEventId,
    Guid? OperatorId,
    string Operation,
    string? TargetEntityType,
    string? TargetEntityId,
    string Result,
    DateTimeOffset TimestampUtc,
    string? CorrelationId,
    string? SafeDetails);
