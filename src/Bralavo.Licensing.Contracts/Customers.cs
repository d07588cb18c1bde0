/*
 * Immutable customer summary: identifier, display name, email and license count.
 */
using System;

namespace Bralavo.Licensing.Contracts;

public sealed record CustomerSummary(
    Guid CustomerId,
    string DisplayName,
    string Email,
    int LicenseCount);
