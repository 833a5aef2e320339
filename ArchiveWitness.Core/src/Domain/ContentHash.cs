using ArchiveWitness.Core.Services;

namespace ArchiveWitness.Core.Domain;

/// <summary>
/// A SHA-256 content digest, held as 64 lowercase hexadecimal characters.
/// </summary>
public readonly record struct ContentHash
{
    public const int HexLength = 64;

    /// <summary>
    /// Surrounding whitespace is ignored and letters are lower-cased; anything other than exactly
    /// 64 hexadecimal characters is refused.
    /// </summary>
    public ContentHash(string value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        if (normalized is null || normalized.Length != HexLength || !normalized.All(Uri.IsHexDigit))
        {
            throw new ArgumentException(
                LegacyOperationText.Template(OperationReason.Checksums_ContentHash_ContentHash_ASha256Value_Text),
                nameof(value));
        }

        Value = normalized;
    }

    public string Value { get; }

    public static ContentHash Parse(string value) => new(value);

    public static bool TryParse(string? value, out ContentHash hash)
    {
        var normalized = value?.Trim();
        if (normalized is { Length: HexLength } && normalized.All(Uri.IsHexDigit))
        {
            hash = new ContentHash(normalized);
            return true;
        }

        hash = default;
        return false;
    }

    public override string ToString() => Value;
}
