/*
 * Reads only the fixed-size header of an existing PENC container and returns its non-secret
 * settings, without any password or decryption. The header is parsed and validated by PencHeader,
 * and the file's total length must equal the length the header implies, so truncated or padded
 * files are rejected before any metadata is returned.
 */
using System.Buffers.Binary;

namespace PowerEncrypterPro.Core;

public static class PencFileInspector
{
    public static async Task<PencFileMetadata> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        string fullPath = Path.GetFullPath(path);
        // The resolved path is passed to PathSafety before the stream is opened.
        PathSafety.RejectReparsePointsInExistingPath(fullPath);
        await using var input = new FileStream(
            fullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: PencHeader.Size,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        // Checking the length first makes a short file fail with a format error instead of a
        // partial read.
        if (input.Length < PencHeader.Size)
        {
            throw new PencFormatException("The encrypted file is shorter than the PENC header.");
        }

        byte[] headerBytes = new byte[PencHeader.Size];
        try
        {
            // ReadExactlyAsync throws EndOfStreamException if the file shrinks after the length
            // check; that case is reported as a format error too.
            await input.ReadExactlyAsync(headerBytes, cancellationToken);
        }
        catch (EndOfStreamException exception)
        {
            throw new PencFormatException("The encrypted file is truncated: " + exception.Message);
        }

        PencHeader header = PencHeader.Parse(headerBytes);
        if (input.Length != header.ExpectedContainerLength())
        {
            throw new PencFormatException("The encrypted file length does not match its declared structure.");
        }

        // The salt, file id and nonce prefix are left out.
        return new PencFileMetadata(
            header.OriginalLength,
            header.ChunkSize,
            header.ChunkCount,
            header.Kdf.MemoryKiB,
            header.Kdf.Iterations,
            header.Kdf.Parallelism);
    }
}
