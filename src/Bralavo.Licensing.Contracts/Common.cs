/*
 * Immutable shared response shapes: one page of items with paging counts, and a code-message
 * problem.
 */
using System.Collections.Generic;

namespace Bralavo.Licensing.Contracts;

public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Page,
    int PageSize,
    int TotalCount);

public sealed record Problem(
    string Code,
    string Message);
