using System.Buffers.Binary;
using System.Security.Cryptography;
using Konscious.Security.Cryptography;

namespace PowerEncrypterPro.Core;

public sealed record EncryptedVerificationResult(string Path, EncryptedVerificationStatus Status, string Message);
