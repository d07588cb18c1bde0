/*
 * Records report the server environment, API and entitlement-format versions, and a health status
 * string.
 */
namespace Bralavo.Licensing.Contracts;

public sealed record ServerCompatibilityInfo(
    string Environment,
    string ApiVersion,
    int EntitlementFormatVersion);

public sealed record HealthStatus(string Status);
