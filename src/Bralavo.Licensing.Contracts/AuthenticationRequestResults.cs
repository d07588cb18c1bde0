/*
 * Immutable records carry operator data: OperatorDetail nests a summary with its sessions, and
 * CreatedOperatorResponse pairs a summary with a TOTP secret.
 */
using System;
using System.Collections.Generic;

namespace Bralavo.Licensing.Contracts;

public sealed record OperatorSessionSummary(
    Guid SessionId,
    DateTimeOffset CreatedUtc,
    DateTimeOffset AccessExpiresUtc,
    DateTimeOffset RefreshExpiresUtc,
    DateTimeOffset? RevokedUtc,
    bool Active);

public sealed record OperatorDetail(
    OperatorSummary Operator,
    IReadOnlyList<OperatorSessionSummary> Sessions);

public sealed record ResetOperatorPasswordRequest(string NewPassword);

public sealed record CreatedOperatorResponse(
    OperatorSummary Operator,
    string TotpSecret);
