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
