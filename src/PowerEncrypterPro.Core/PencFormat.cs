/*
 * Defines the fixed 84-byte PENC header and the values derived from it. Create makes a header with
 * fresh random salt, file id and nonce prefix, and Build serializes it; Parse does the reverse for
 * bytes read from disk, and both paths run PencOptions.Validate so the same limits apply. The
 * stored Encoded bytes are later copied into the per-chunk and final AAD buffers, and the nonce
 * and container-length helpers depend on ChunkSize and OriginalLength. The three exception types
 * separate malformed input, failed authentication and plaintext mismatch.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PowerEncrypterPro.Core;

internal sealed record PencHeader(
    int ChunkSize,
    long OriginalLength,
    PencKdfParameters Kdf,
    byte[] FileId,
    byte[] Salt,
    byte[] NoncePrefix,
    byte[] Encoded)
{
    public const int Size = 84;
    public const ushort Version = 1;
    public const int TagSize = 16;

    public static ReadOnlySpan<byte> Magic => "PENCFMT1"u8;
    public static ReadOnlySpan<byte> FinalMagic => "PEND"u8;

    /// <summary>
    /// Validation runs before any random bytes are drawn, so invalid options never produce a
    /// header.
    /// </summary>
    public static PencHeader Create(long originalLength, PencOptions options)
    {
        if (originalLength < 0 || originalLength > PencOptions.MaximumOriginalLength)
        {
            throw new PencFormatException("Source file length is outside the supported range.");
        }

        PencOptions.Validate(options.ChunkSize, options.Kdf);
        // File id and salt are each TagSize (16) bytes; the nonce prefix is 4 bytes, which fills
        // the first third of the 12-byte nonce.
        byte[] fileId = RandomNumberGenerator.GetBytes(TagSize);
        byte[] salt = RandomNumberGenerator.GetBytes(TagSize);
        byte[] noncePrefix = RandomNumberGenerator.GetBytes(sizeof(uint));
        return Build(options.ChunkSize, originalLength, options.Kdf, fileId, salt, noncePrefix);
    }

    public static PencHeader Parse(ReadOnlySpan<byte> bytes)
    {
        // The span must be exactly Size bytes, so a longer buffer is rejected rather than parsed
        // by its prefix.
        if (bytes.Length != Size || !bytes[..8].SequenceEqual(Magic))
        {
            throw new PencFormatException("The file does not contain a valid PENC header.");
        }

        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(bytes[8..]);
        if (version != Version)
        {
            throw new PencFormatException("The PENC format version is not supported.");
        }

        ushort encodedLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes[10..]);
        if (encodedLength != Size)
        {
            throw new PencFormatException("The PENC header length is invalid.");
        }

        uint reserved = BinaryPrimitives.ReadUInt32LittleEndian(bytes[12..]);
        // These bytes must equal exactly what Build writes; bytes 21 to 23 are zero there only
        // because a new array starts zeroed.
        bool layoutMatches =
            reserved == 0 &&
            bytes[16] == 1 && bytes[17] == 1 && bytes[18] == TagSize && bytes[19] == 4 &&
            bytes[20] == TagSize && bytes[21] == 0 && bytes[22] == 0 && bytes[23] == 0;
        if (!layoutMatches)
        {
            throw new PencFormatException("The PENC algorithms, flags, or reserved fields are invalid.");
        }

        // ReadInt32Field turns any value above int.MaxValue into a format error, so the int fields
        // can never come out negative.
        var kdf = new PencKdfParameters(
            ReadInt32Field(bytes[24..], "Argon2 memory cost"),
            ReadInt32Field(bytes[28..], "Argon2 iteration count"),
            ReadInt32Field(bytes[32..], "Argon2 parallelism"));
        int chunkSize = ReadInt32Field(bytes[36..], "chunk size");
        ulong originalLength = BinaryPrimitives.ReadUInt64LittleEndian(bytes[40..]);
        if (originalLength > (ulong)PencOptions.MaximumOriginalLength)
        {
            throw new PencFormatException("The declared original length is outside the supported range.");
        }

        PencOptions.Validate(chunkSize, kdf);
        // Each field is copied out of the span, and Encoded keeps the full original bytes so that
        // the AAD uses exactly what was read.
        return new PencHeader(
            chunkSize,
            (long)originalLength,
            kdf,
            bytes[48..64].ToArray(),
            bytes[64..80].ToArray(),
            bytes[80..84].ToArray(),
            bytes.ToArray());
    }

    /// <summary>
    /// Reads a little-endian uint and accepts it only if it fits a non-negative int, for example
    /// 0x80000000 throws.
    /// </summary>
    private static int ReadInt32Field(ReadOnlySpan<byte> bytes, string name)
    {
        uint value = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        if (value > int.MaxValue)
        {
            throw new PencFormatException($"The {name} is outside the supported range.");
        }

        return (int)value;
    }

    /// <summary>
    /// The checked casts throw if a negative value reaches them rather than writing a wrapped
    /// number.
    /// </summary>
    private static PencHeader Build(int chunkSize, long originalLength, PencKdfParameters kdf, byte[] fileId, byte[] salt, byte[] noncePrefix)
    {
        var bytes = new byte[Size];
        Magic.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(8), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(10), Size);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(12), 0);
        bytes[16] = 1;
        bytes[17] = 1;
        bytes[18] = TagSize;
        bytes[19] = 4;
        bytes[20] = TagSize;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(24), checked((uint)kdf.MemoryKiB));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(28), checked((uint)kdf.Iterations));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(32), checked((uint)kdf.Parallelism));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(36), checked((uint)chunkSize));
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(40), checked((ulong)originalLength));
        fileId.CopyTo(bytes, 48);
        salt.CopyTo(bytes, 64);
        noncePrefix.CopyTo(bytes, 80);
        return new PencHeader(chunkSize, originalLength, kdf, fileId, salt, noncePrefix, bytes);
    }

    /// <summary>
    /// This is a ceiling division: with ChunkSize 4096, lengths of 1 and 4096 give one chunk, 4097
    /// gives two, and an empty file gives none.
    /// </summary>
    public ulong ChunkCount => OriginalLength is 0 ? 0 : checked((ulong)((OriginalLength - 1) / ChunkSize + 1));

    /// <summary>
    /// Each chunk adds 4 + TagSize bytes beyond its plaintext, and a fixed 36 bytes follow the
    /// chunks; with OriginalLength 0 the result is 84 + 36 = 120.
    /// </summary>
    public long ExpectedContainerLength()
    {
        try
        {
            // Overflow is turned into a PencFormatException so callers see a single exception type
            // for bad headers.
            return checked(Size + OriginalLength + (long)ChunkCount * (4 + TagSize) + 4 + TagSize + 16);
        }
        catch (OverflowException exception)
        {
            throw new PencFormatException("The declared file dimensions overflow the format limits: " + exception.Message);
        }
    }

    /// <summary>
    /// The 4-byte prefix is followed by the 8-byte little-endian index, so under one prefix each
    /// chunk index gives a different 12-byte nonce.
    /// </summary>
    public byte[] CreateNonce(ulong index)
    {
        byte[] nonce = new byte[12];
        NoncePrefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), index);
        return nonce;
    }

    /// <summary>
    /// The 97-byte buffer holds the 84 encoded header bytes, a frame type byte, the chunk index and
    /// the plaintext length, so changing any of these changes the AAD.
    /// </summary>
    public byte[] CreateChunkAad(ulong index, int plaintextLength)
    {
        var aad = new byte[Size + 1 + 8 + 4];
        Encoded.CopyTo(aad, 0);
        aad[Size] = 1; // Data frame type
        BinaryPrimitives.WriteUInt64LittleEndian(aad.AsSpan(Size + 1), index);
        BinaryPrimitives.WriteUInt32LittleEndian(aad.AsSpan(Size + 9), checked((uint)plaintextLength));
        return aad;
    }

    /// <summary>
    /// The 101-byte buffer holds the header, frame type 2, the chunk count and the original length;
    /// the type byte keeps it distinct from any chunk AAD.
    /// </summary>
    public byte[] CreateFinalAad(ulong chunkCount)
    {
        var aad = new byte[Size + 1 + 8 + 8];
        Encoded.CopyTo(aad, 0);
        aad[Size] = 2; // Final frame type
        BinaryPrimitives.WriteUInt64LittleEndian(aad.AsSpan(Size + 1), chunkCount);
        BinaryPrimitives.WriteUInt64LittleEndian(aad.AsSpan(Size + 9), checked((ulong)OriginalLength));
        return aad;
    }
}

public static class PencConstants
{
    public const string EncryptedExtension = ".penc";
}

/// <summary>The data is not a well-formed PENC container, or asks for unsupported parameters.</summary>
public sealed class PencFormatException(string message) : Exception(message);

/// <summary>The container did not authenticate: a wrong password or altered ciphertext.</summary>
public sealed class PencAuthenticationException(string message, Exception innerException) : Exception(message, innerException);

/// <summary>The container authenticated, but its plaintext differs from the file it was compared with.</summary>
public sealed class PencContentMismatchException(string message) : Exception(message);
