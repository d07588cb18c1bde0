/*
 * Holds the encryption settings and the limits that every header must meet. PencKdfParameters
 * carries the Argon2 costs with a default, PencOptions carries chunk size and KDF, and Validate is
 * the one range check used both when a header is created and when one is parsed.
 */
namespace PowerEncrypterPro.Core;

public sealed record PencKdfParameters(int MemoryKiB, int Iterations, int Parallelism)
{
    public static PencKdfParameters ProductionDefault { get; } = new(
        MemoryKiB: 64 * 1024,
        Iterations: 3,
        Parallelism: Math.Clamp(Environment.ProcessorCount, 1, 4));
}

public sealed record PencOptions
{
    public const int MinimumChunkSize = 4 * 1024;
    public const int MaximumChunkSize = 16 * 1024 * 1024;
    /// <summary>
    /// The cap is 16 TiB.
    /// </summary>
    public const long MaximumOriginalLength = 16L * 1024 * 1024 * 1024 * 1024;

    public int ChunkSize { get; init; } = 1024 * 1024;
    public PencKdfParameters Kdf { get; init; } = PencKdfParameters.ProductionDefault;

    internal static void Validate(int chunkSize, PencKdfParameters kdf)
    {
        if (chunkSize is < MinimumChunkSize or > MaximumChunkSize)
        {
            throw new PencFormatException($"Chunk size must be between {MinimumChunkSize} and {MaximumChunkSize} bytes.");
        }

        if (kdf.Parallelism is < 1 or > 16)
        {
            throw new PencFormatException("Argon2 parallelism is outside the supported range (1-16).");
        }

        if (kdf.Iterations is < 1 or > 10)
        {
            throw new PencFormatException("Argon2 iteration count is outside the supported range (1-10).");
        }

        // The memory floor grows with parallelism: for parallelism 4 it is 64 KiB, for 16 it is
        // 128 KiB; the ceiling is 1 GiB.
        if (kdf.MemoryKiB < Math.Max(8 * kdf.Parallelism, 64) || kdf.MemoryKiB > 1024 * 1024)
        {
            throw new PencFormatException("Argon2 memory cost is outside the supported range.");
        }
    }
}
