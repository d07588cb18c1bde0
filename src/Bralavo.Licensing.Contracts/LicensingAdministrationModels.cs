/*
 * Declares immutable records exchanged by licensing administration code: summary and detail views
 * of licenses and customers, plus request bodies for changing license metadata and customer data.
 */
namespace Bralavo.Licensing.Contracts;

public sealed record CredentialSummary(
    Guid CredentialId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? RevokedUtc,
    string? RevocationReason,
    bool Active);

public sealed record LicenseDetail(
    LicenseSummary License,
    Guid? CustomerId,
    string? CustomerEmail,
    string? Notes,
    IReadOnlyList<CredentialSummary> Credentials,
    IReadOnlyList<ActivationSummary> Activations,
    IReadOnlyList<AuditSummary> Audit);

/// <summary>
/// MaximumActivations is a non-nullable int, so every request carries a value for it, while the
/// other three members may be null.
/// </summary>
public sealed record UpdateLicenseMetadataRequest(
    Guid? CustomerId,
    int MaximumActivations,
    DateTimeOffset? ExpiresUtc,
    string? Notes);

public sealed record CustomerDetail(
    Guid CustomerId,
    string DisplayName,
    string? Email,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string? Notes,
    IReadOnlyList<LicenseSummary> Licenses);

public sealed record UpsertCustomerRequest(
    string DisplayName,
    string? Email,
    string? Notes);
