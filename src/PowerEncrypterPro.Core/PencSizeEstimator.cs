/*
 * Computes the exact container length for a plaintext length and chunk size, using the same
 * formula as PencHeader.ExpectedContainerLength, so the two must stay in step. The inputs are
 * range-checked first.
 */
namespace PowerEncrypterPro.Core;

public static class PencSizeEstimator
{
    /// <summary>
    /// Calculates the exact PENC container length for a plaintext length
    /// and chunk size.
    /// </summary>
    public static long EstimateEncryptedLength(
        long plaintextLength,
        int chunkSize = 1024 * 1024)
    {
        if (plaintextLength < 0 || plaintextLength > PencOptions.MaximumOriginalLength)
        {
            throw new PencFormatException("Source file length is outside the supported range.");
        }
        if (chunkSize is < PencOptions.MinimumChunkSize or > PencOptions.MaximumChunkSize)
        {
            throw new PencFormatException("Chunk size is outside the supported range.");
        }
        try
        {
            // For 2,500,000 bytes in 1 MiB chunks this gives 3 chunks, so the result is 84 +
            // 2,500,000 + 3 × 20 + 36 = 2,500,180.
            long chunkCount = plaintextLength == 0 ? 0 : checked((plaintextLength - 1) / chunkSize + 1);
            return checked(
                PencHeader.Size
                + plaintextLength
                + chunkCount * (4 + PencHeader.TagSize)
                + 4
                + PencHeader.TagSize
                + 16);
        }
        catch (OverflowException exception)
        {
            // Overflow is reported as a PencFormatException, matching the range errors above.
            throw new PencFormatException("The estimated container length overflowed: " + exception.Message);
        }
    }
}
