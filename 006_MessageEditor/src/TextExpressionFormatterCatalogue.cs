/*
 * Holds fixed menus of formatter choices, each pairing a display label with the formatter string
 * that is serialized into an expression and with a bucket. Each list is built once as a static
 * get-only property and wrapped by Array.AsReadOnly, so callers cannot change it through the
 * returned list. Only the encoding entries set a group; the other entries keep the empty default.
 */
namespace MessageEditor;

/// <summary>
/// As a positional record it compares by value, so two options with the same label, formatter,
/// bucket and group are equal.
/// </summary>
public sealed record TextExpressionFormatterOption(
    string Label,
    string SerializedFormatter,
    TextExpressionFormatterBucket Bucket,
    string Group = "");

public static class TextExpressionFormatterCatalogue
{
    /// <summary>
    /// The single-letter entries are standard .NET format specifiers: g and G for short and long
    /// date-time, d and D for short and long date, and C for currency. The other entries are custom
    /// patterns, and the quoted 'T' is emitted as a literal character.
    /// </summary>
    public static IReadOnlyList<TextExpressionFormatterOption> DateNumberOptions { get; } = Array.AsReadOnly<TextExpressionFormatterOption>(
    [
        new("HL7 Date", "yyyyMMdd", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("HL7 Date Time (minute)", "yyyyMMddHHmm", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("HL7 Date Time (second)", "yyyyMMddHHmmss", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("Short Date Time", "g", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("Long Date Time", "G", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("Short Date", "d", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("Long Date", "D", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", TextExpressionFormatterBucket.DateNumberOrCustom),
        new("Currency", "C", TextExpressionFormatterBucket.DateNumberOrCustom)
    ]);

    public static IReadOnlyList<TextExpressionFormatterOption> TextOptions { get; } = Array.AsReadOnly<TextExpressionFormatterOption>(
    [
        new("Lower Case", "LowerCase", TextExpressionFormatterBucket.TextAndName),
        new("Upper Case", "UpperCase", TextExpressionFormatterBucket.TextAndName),
        new("Title Case", "TitleCase", TextExpressionFormatterBucket.TextAndName),
        new("McName Case", "McNameCase", TextExpressionFormatterBucket.TextAndName)
    ]);

    /// <summary>
    /// Group ties each encode entry to its decode partner by format name. The CSV and JSON groups
    /// have an encode entry only.
    /// </summary>
    public static IReadOnlyList<TextExpressionFormatterOption> EncodingOptions { get; } = Array.AsReadOnly<TextExpressionFormatterOption>(
    [
        new("HL7 Encode", "HL7Encode", TextExpressionFormatterBucket.Encoding, "HL7"),
        new("HL7 Decode", "HL7Decode", TextExpressionFormatterBucket.Encoding, "HL7"),
        new("HL7 Encode and add double quotes if empty", "HL7QuotesEncode", TextExpressionFormatterBucket.Encoding, "HL7"),
        new("HL7 Decode and remove double quotes", "HL7QuotesDecode", TextExpressionFormatterBucket.Encoding, "HL7"),
        new("Base64 Encode", "Base64Encode", TextExpressionFormatterBucket.Encoding, "Base64"),
        new("Base64 Decode", "Base64Decode", TextExpressionFormatterBucket.Encoding, "Base64"),
        new("URL Encode", "URLEncode", TextExpressionFormatterBucket.Encoding, "URL"),
        new("URL Decode", "URLDecode", TextExpressionFormatterBucket.Encoding, "URL"),
        new("XML Encode", "XMLEncode", TextExpressionFormatterBucket.Encoding, "XML"),
        new("XML Decode", "XMLDecode", TextExpressionFormatterBucket.Encoding, "XML"),
        new("CSV Encode", "CSVEncode", TextExpressionFormatterBucket.Encoding, "CSV"),
        new("JSON Encode", "JSONEncode", TextExpressionFormatterBucket.Encoding, "JSON")
    ]);

    /// <summary>
    /// The trim option stands alone in the Truncation bucket rather than in a list.
    /// </summary>
    public static TextExpressionFormatterOption TrimOption { get; } =
        new("Trim Spaces", "Trim", TextExpressionFormatterBucket.Truncation);
}
