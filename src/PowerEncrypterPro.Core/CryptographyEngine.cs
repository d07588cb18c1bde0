/*
 * Records the outcome of checking an encrypted file, and derives a 32-byte key by encoding the
 * password to UTF-8, running Argon2id with the salt and stored parameters, then wiping the encoded
 * bytes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace PowerEncrypterPro.Core;

public sealed record EncryptedVerificationResult(string Path, EncryptedVerificationStatus Status, string Message);

public enum EncryptedVerificationStatus
{
    Verified,
    ResourceApprovalRequired,
    AuthenticationFailure,
    InvalidContainer,
    UnableToVerify
}

/// <summary>Derives the AES-256 key of a PENC container from a password with Argon2id.</summary>
internal static class Argon2KeyDeriver
{
    /// <summary>
    /// Thirty-two bytes give the 256-bit key.
    /// </summary>
    public const int KeySize = 32;

    /// <summary>Derives the key with the memory, iterations and lanes recorded in the header.</summary>
    public static async Task<byte[]> DeriveAsync(
        ReadOnlyMemory<char> password,
        byte[] salt,
        PencKdfParameters kdf,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The buffer is sized from the exact UTF-8 byte count, so the next call fills it
        // completely.
        byte[] passwordBytes = new byte[Encoding.UTF8.GetByteCount(password.Span)];
        try
        {
            Encoding.UTF8.GetBytes(password.Span, passwordBytes);
            using var argon2 = new Argon2id(passwordBytes)
            {
                Salt = salt,
                MemorySize = kdf.MemoryKiB,
                Iterations = kdf.Iterations,
                DegreeOfParallelism = kdf.Parallelism
            };
            // Hashing runs on the thread pool; the token can only stop it before it starts.
            return await Task.Run(() => argon2.GetBytes(KeySize), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs even when derivation throws, so the plaintext password bytes never outlive
            // the call.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
}
