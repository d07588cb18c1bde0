/*
 * Pairs an entitlement with its signing metadata and a Base64 ECDSA signature.
 */
namespace Bralavo.Licensing.Contracts;

public sealed record SignedEntitlement(
    int FormatVersion,
    string KeyId,
    string SignatureAlgorithm,
    Entitlement Entitlement,
    string Signature);
