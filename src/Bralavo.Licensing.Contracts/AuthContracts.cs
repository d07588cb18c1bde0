/*
 * Immutable records carry an operator's session details, administration summaries and the requests
 * that create or update operators, with no behaviour of their own.
 */
namespace Bralavo.Licensing.Contracts;

// The signed-in operator's session with its access and refresh expiry times.
public sealed record CurrentSession(
    Guid OperatorId,
    string Username,
    OperatorRole Role,
    Guid SessionId,
    DateTimeOffset AccessExpiresUtc,
    DateTimeOffset RefreshExpiresUtc);

// Operator administration.
public sealed record OperatorSummary(
    Guid OperatorId,
    string Username,
    OperatorRole Role,
    bool Enabled,
    bool TotpEnrolled,
    DateTimeOffset CreatedUtc,
    DateTimeOffset? LastLoginUtc,
    DateTimeOffset? LockoutEndUtc);

/// <summary>
/// Carries the new operator's username, password and role as given, with no validation inside the
/// record.
/// </summary>
public sealed record CreateOperatorRequest(
    string Username,
    string Password,
    OperatorRole Role);

/// <summary>
/// Holds only the enabled flag and role, so username and password are not part of an update.
/// </summary>
public sealed record UpdateOperatorRequest(
    bool Enabled,
    OperatorRole Role);
