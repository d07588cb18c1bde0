/*
 * Immutable read shapes for a product and for its major versions, where a version record points
 * back to its product through ProductId.
 */
using System;

namespace Bralavo.Licensing.Contracts;

public sealed record ProductSummary(
    string ProductId,
    string DisplayName,
    string? Description,
    bool Enabled,
    int CurrentMajorVersion,
    int DefaultActivationLimit,
    string? KeyPrefix,
    Uri? PurchaseUrl,
    Uri? SupportUrl);

/// <summary>
/// Activation and new sales are separate flags, so a version may stay open for activation while
/// closed to new sales; SupportEndUtc may be absent.
/// </summary>
public sealed record ProductMajorVersionSummary(
    string ProductId,
    int MajorVersion,
    string? DisplayLabel,
    bool EnabledForActivation,
    bool EnabledForNewSales,
    EntitlementType DefaultEntitlementType,
    DateTimeOffset? SupportEndUtc);
