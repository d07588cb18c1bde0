using System.Text.Json;

namespace PowerEncrypterPro.Core;

public sealed class RedundantCopyResult
{
    public string EncryptedPath { get; }
    public string PlaintextPath { get; }
    public RedundantCopyStatus Status { get; }
    public string Message { get; }
    internal FileIdentitySnapshot? EncryptedIdentity { get; }
    internal FileIdentitySnapshot? PlaintextIdentity { get; }

    internal RedundantCopyResult(
        string encryptedPath,
        string plaintextPath,
        RedundantCopyStatus status,
        string message,
        FileIdentitySnapshot? encryptedIdentity = null,
        FileIdentitySnapshot? plaintextIdentity = null)
    {
        EncryptedPath = encryptedPath;
        PlaintextPath = plaintextPath;
        Status = status;
        Message = message;
        EncryptedIdentity = encryptedIdentity;
        PlaintextIdentity = plaintextIdentity;
    }
}

public enum RedundantCopyStatus
{
    Identical,
    Different,
    AuthenticationFailure,
    UnableToVerify,
    UnsafeOrInaccessible
}

/// <summary>What became of one confirmed plaintext companion: removed, or retained and why.</summary>
public sealed record RedundantRemovalOutcome(string EncryptedPath, string PlaintextPath, bool Removed, string Message);

/// <summary>
/// Removes plaintext files whose .penc copy was verified to hold identical authenticated content.
/// The .penc file is never touched.
/// </summary>
public sealed class RedundantStorageManager
{
    /// <summary>
    /// Removes the plaintext of each confirmed Identical pair, only while both files still have the
    /// identities captured during the comparison and the plaintext has a single link.
    /// </summary>
    public IReadOnlyList<RedundantRemovalOutcome> RemoveVerifiedPlaintext(IEnumerable<RedundantCopyResult> confirmed)
        => confirmed.Select(Remove).ToList();

    private static RedundantRemovalOutcome Remove(RedundantCopyResult result)
    {
        if (result.Status != RedundantCopyStatus.Identical || result.EncryptedIdentity is null || result.PlaintextIdentity is null)
            return new(result.EncryptedPath, result.PlaintextPath, false, "Retained because the pair was not verified as identical.");
        try
        {
            using var encrypted = FileIdentityGuard.Capture(result.EncryptedPath);
            if (encrypted.Identity != result.EncryptedIdentity)
                return new(result.EncryptedPath, result.PlaintextPath, false, "Retained because the encrypted file changed after the comparison: " + result.EncryptedPath);
            using var plaintext = SourceReplacementGuard.Open(result.PlaintextPath);
            var removed = plaintext.TryRemove(result.PlaintextIdentity, out var notice);
            return new(result.EncryptedPath, result.PlaintextPath, removed, notice);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(result.EncryptedPath, result.PlaintextPath, false, "Retained because the files could not be checked: " + exception.Message);
        }
    }
}
