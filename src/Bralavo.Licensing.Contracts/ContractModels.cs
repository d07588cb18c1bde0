/*
 * Generates and validates two string-backed identifiers. One is a random license reference, "LIC-"
 * plus ten hex digits. The other is a product license key: a four-letter prefix, fourteen random
 * symbols and a two-symbol SHA-256 checksum, always emitted in hyphenated groups of four. Parsing
 * a key accepts any separators and case, then checks the alphabet and the checksum.
 */
using System.Security.Cryptography;
using System.Text;

namespace Bralavo.Licensing.Contracts;
public readonly record struct LicenseReference(string Value)
{
    public static LicenseReference Create()
    {
        // Five bytes become ten uppercase hex digits, giving the 14 characters TryParse requires.
        Span<byte> bytes = stackalloc byte[5];
        RandomNumberGenerator.Fill(bytes);
        return new LicenseReference("LIC-" + Convert.ToHexString(bytes));
    }
    public static bool TryParse(string value, out LicenseReference result)
    {
        result = default;
        // Only uppercase hex is accepted after the prefix, matching Convert.ToHexString output;
        // lowercase fails.
        if (value is not { Length: 14 } || !value.StartsWith("LIC-", StringComparison.Ordinal) ||
            value.AsSpan(4).ContainsAnyExcept("0123456789ABCDEF".AsSpan()))
        {
            return false;
        }
        result = new LicenseReference(value);
        return true;
    }
    public override string ToString() => Value;
}

public readonly record struct ProductLicenseKey(string Value)
{
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    public static ProductLicenseKey Create(string prefix)
    {
        ValidatePrefix(prefix);
        Span<byte> random = stackalloc byte[14];
        RandomNumberGenerator.Fill(random);
        Span<char> chars = stackalloc char[14];
        for (int index = 0; index < chars.Length; index++)
        {
            chars[index] = Alphabet[random[index] % Alphabet.Length];
        }
        var body = new string(chars);
        // Prefix 4 + body 14 + checksum 2 gives the 20 characters that Format splits into five
        // groups.
        return new ProductLicenseKey(Format(prefix, body + Checksum(prefix, body)));
    }
    public static bool TryParse(string input, string prefix, out ProductLicenseKey key)
    {
        key = default;
        // A malformed prefix throws ArgumentException here rather than returning false.
        ValidatePrefix(prefix);
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        // Drops hyphens, spaces and other separators and uppercases the rest, so "abcd 2345..."
        // and "ABCD-2345-..." normalize alike.
        var normalized = new string(input.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (!normalized.StartsWith(prefix, StringComparison.Ordinal) || normalized.Length != prefix.Length + 16)
        {
            return false;
        }
        var body = normalized.Substring(prefix.Length, 14);
        var supplied = normalized.Substring(prefix.Length + 14, 2);
        if (body.Any(c => !Alphabet.Contains(c)))
        {
            return false;
        }
        var expected = Checksum(prefix, body);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(supplied), Encoding.ASCII.GetBytes(expected)))
        {
            return false;
        }
        key = new ProductLicenseKey(Format(prefix, normalized[prefix.Length..]));
        return true;
    }
    public static string Normalize(string input, string prefix)
        => TryParse(input, prefix, out var key) ? key.Value.Replace("-", "", StringComparison.Ordinal) : throw new FormatException("Malformed license key.");
    private static void ValidatePrefix(string prefix)
    {
        if (prefix.Length != 4 || prefix.Any(c => c is < 'A' or > 'Z'))
        {
            throw new ArgumentException("Key prefix must contain four uppercase ASCII letters.", nameof(prefix));
        }
    }
    private static string Checksum(string prefix, string body)
    {
        var digest = SHA256.HashData(Encoding.ASCII.GetBytes(prefix + body));
        // Maps the first two digest bytes onto the alphabet; for example, byte 37 gives 37 % 32 =
        // 5, the symbol '7'.
        return Alphabet[digest[0] % Alphabet.Length].ToString() + Alphabet[digest[1] % Alphabet.Length];
    }
    private static string Format(string prefix, string suffix)
    {
        var compact = prefix + suffix;
        return $"{compact[..4]}-{compact[4..8]}-{compact[8..12]}-{compact[12..16]}-{compact[16..20]}";
    }
    public override string ToString() => Value;
}
