/*
 * Validates product identifiers and major version numbers as small value types whose Parse and
 * Create methods reject out-of-range input.
 */
using System.Security.Cryptography;

namespace Bralavo.Licensing.Contracts;
public readonly record struct ProductId(string Value)
{
    public static ProductId Parse(string value)
        => TryParse(value, out var result) ? result : throw new FormatException("Product ID must be 2-64 ASCII letters, digits, periods, underscores, or hyphens.");
    public static bool TryParse(string value, out ProductId result)
    {
        result = default;
        // The null/whitespace check runs first so value.Length is never read on null; only ASCII
        // letters pass the character test.
        if (string.IsNullOrWhiteSpace(value) || value.Length is < 2 or > 64 || value.Any(c =>
            !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '_' or '-')))
        {
            return false;
        }

        result = new ProductId(value);
        return true;
    }
    public override string ToString() => Value;
}

public readonly record struct ProductMajorVersion(int Value)
{
    public static ProductMajorVersion Create(int value)
        => value > 0 ? new ProductMajorVersion(value) : throw new ArgumentOutOfRangeException(nameof(value));
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
