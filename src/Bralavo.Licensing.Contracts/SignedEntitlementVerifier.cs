/*
 * Checks a signed entitlement in two stages. First it verifies an ECDSA P-256 signature over
 * compact JSON built from every field except the signature. Then it tests the entitlement's
 * environment, product, major version, device and expiry against what the caller expects. Any
 * format, key or signature problem gives InvalidSignature, and the content checks report the first
 * mismatch in a fixed order.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bralavo.Licensing.Contracts;

public static class SignedEntitlementVerifier
{
    public const int CurrentFormatVersion = 2;
    public const string SignatureAlgorithm = "ECDSA_P256_SHA256";
    /// <summary>
    /// Web defaults give camelCase names, and Never keeps nulls in the output. Any signer must
    /// produce these exact bytes for verification to pass.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        WriteIndented = false
    };

    public static byte[] SerializePayload(SignedEntitlement document)
        => JsonSerializer.SerializeToUtf8Bytes(new Payload(
            document.FormatVersion,
            document.KeyId,
            document.SignatureAlgorithm,
            document.Entitlement), Json);

    public static LicenseState Verify(
        SignedEntitlement document,
        IReadOnlyDictionary<string, byte[]> keys,
        string expectedProduct,
        int expectedMajor,
        Guid deviceId,
        DateTimeOffset now,
        string expectedEnvironment = "Production")
    {
        if (document.FormatVersion != CurrentFormatVersion || document.SignatureAlgorithm != SignatureAlgorithm ||
            !keys.TryGetValue(document.KeyId, out byte[]? subjectPublicKeyInfo)) return LicenseState.InvalidSignature;
        byte[] signature;
        try { signature = Convert.FromBase64String(document.Signature); } catch (FormatException) { return LicenseState.InvalidSignature; }
        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            // If fewer bytes were consumed than supplied, there is trailing data after the key, so
            // the key is rejected.
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out int consumed);
            if (consumed != subjectPublicKeyInfo.Length ||
                !ecdsa.VerifyData(SerializePayload(document), signature, HashAlgorithmName.SHA256))
            {
                return LicenseState.InvalidSignature;
            }
        }
        catch (CryptographicException) { return LicenseState.InvalidSignature; }
        finally { CryptographicOperations.ZeroMemory(signature); }
        // The order decides which state is reported when several checks fail. For example, a
        // revoked licence bound to another device yields ActivationRequired.
        Entitlement e = document.Entitlement;
        if (!string.Equals(e.Environment, expectedEnvironment, StringComparison.Ordinal))
            return LicenseState.InvalidLicense;
        if (!string.Equals(e.ProductId, expectedProduct, StringComparison.Ordinal)) return LicenseState.WrongProduct;
        if (e.MajorVersion != expectedMajor) return LicenseState.WrongMajorVersion;
        if (e.DeviceId != deviceId) return LicenseState.ActivationRequired;
        if (e.Revoked) return LicenseState.Revoked;
        // A null expiry never expires, and an expiry equal to now already counts as expired.
        if (e.ExpiresUtc is { } expires && expires <= now) return LicenseState.Expired;
        return LicenseState.Active;
    }

    private sealed record Payload(
        int FormatVersion,
        string KeyId,
        string SignatureAlgorithm,
        Entitlement Entitlement);
}
