namespace PowerEncrypterPro.Core;

/// <summary>
/// Contains public, non-secret metadata from a PENC header.
/// </summary>
public sealed record PencFileMetadata(
    long OriginalLength,
    int ChunkSize,
    ulong ChunkCount,
    int ArgonMemoryKiB = 0,
    int ArgonIterations = 0,
    int ArgonParallelism = 0)
{
    /// <summary>
    /// True if any Argon2 cost exceeds 256 MiB, 6 iterations or 8 lanes; the zero defaults never
    /// trigger it.
    /// </summary>
    public bool RequiresResourceApproval =>
        this.ArgonMemoryKiB > 256 * 1024 ||
        this.ArgonIterations > 6 ||
        this.ArgonParallelism > 8;
}
