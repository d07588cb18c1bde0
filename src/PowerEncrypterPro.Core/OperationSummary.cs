/*
 * Pairs per-file results with skips, and works out each count by rescanning Results every time a
 * property is read.
 */
using System.Collections.Generic;
using System.Linq;

namespace PowerEncrypterPro.Core;

public sealed record OperationSummary(IReadOnlyList<OperationItemResult> Results, IReadOnlyList<OperationSkip> Skips)
{
    public int Successful => Results.Count(x => x.Status == OperationItemStatus.Success);

    public int Failed => Results.Count(x => x.Status == OperationItemStatus.Failure);

    public int Cancelled => Results.Count(x => x.Status == OperationItemStatus.Cancelled);

    public int RemovedOriginals => Results.Count(x => x.SourceRemoved);

    /// <summary>
    /// Counts only successes that kept their source, so a failed or cancelled item whose source
    /// stayed is excluded.
    /// </summary>
    public int RetainedOriginals => Results.Count(x => x.Status == OperationItemStatus.Success && !x.SourceRemoved);
}
