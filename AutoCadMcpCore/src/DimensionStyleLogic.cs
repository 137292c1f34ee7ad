using System.Text.Json;

namespace AutoCadMcp.Core;

/// <summary>
/// The resolved values of one dimension style, keyed by its name.
///
/// Defaults are expressed as ratios of the text height (k = textHeight):
///   - extensionOffset = k*5.0/14.4 = k*0.3472..
///   - extensionExtend = k.
///   - textGap = k/2.
///   - arrowSize = textHeight.
///   - scale = 1.
///   - decimals 0, textAbove true, makeCurrent true.
/// The caller supplies textHeight; it is required.
/// </summary>
public sealed record DimensionStyleSettings(
    string   Name,
    double   TextHeight,
    double   ArrowSize,
    double   ExtensionOffset,
    double   ExtensionExtend,
    double   TextGap,
    double   Scale,
    int      Decimals,
    bool     TextAbove,
    bool     MakeCurrent);

/// <summary>
/// Dimension-style domain rules: argument validation and default resolution.
/// </summary>
public static class DimensionStyleLogic
{
    /// <summary>
    /// Check messages:
    ///   textHeight must be positive and finite.           (absent/0/NaN/+-Inf)
    ///   arrowSize must be positive and finite.             (only if present)
    ///   scale must be positive and finite.                  (only if present)
    ///   decimals must be an integer 0..MaxDecimals.
    ///   textAbove must be boolean.
    ///   makeCurrent must be boolean.
    /// </summary>
    public const int MaxDecimals = 8;

    /// <summary>
    /// Offsets scale with text height, so a style keeps the same proportions at any size.
    /// </summary>
    private const double OffsetRatio = 5.0 / 14.4;   // = 0.347222..
    private const double ExtendRatio = 1.0;
    private const double GapRatio    = 0.5;          // half text height

    /// <summary>
    /// Reads values without validating them, so call Check first and resolve only when it returns
    /// null. A missing textHeight or name, or a non-numeric value, throws here instead of falling
    /// back. Check never looks at name. For textHeight 2.5 this gives offset 0.868, extend 2.5 and
    /// gap 1.25.
    /// </summary>
    public static DimensionStyleSettings Resolve(JsonElement args)
    {
        double textHeight = args.GetProperty("textHeight").GetDouble();

        return new(
            Name:            args.GetProperty("name").GetString()!,
            TextHeight:      textHeight,
            ArrowSize:       Num(args, "arrowSize", textHeight),
            ExtensionOffset: textHeight * OffsetRatio,
            ExtensionExtend: textHeight * ExtendRatio,
            TextGap:         textHeight * GapRatio,
            Scale:           Num(args, "scale", 1.0),
            Decimals:        args.TryGetProperty("decimals", out var d)
                                 ? d.GetInt32() : 0,
            TextAbove:       Bool(args, "textAbove", true),
            MakeCurrent:     Bool(args, "makeCurrent", true));
    }

    /// <summary>
    /// Returns only the first failing rule, or null when everything passes. Keys not listed here
    /// are never checked.
    /// </summary>
    public static string? Check(JsonElement args)
    {
        // textHeight: required and positive-finite
        if (!args.TryGetProperty("textHeight", out var textHeight)
            || !PositiveFinite(textHeight))
            return "textHeight must be positive and finite.";

        // arrowSize / scale: optional, but numeric and positive-finite if given
        foreach (var k in new[] { "arrowSize", "scale" })
        {
            // A present key with a null or string value fails here; only an absent key falls back
            // to its default.
            if (args.TryGetProperty(k, out var v) && !PositiveFinite(v))
                return $"{k} must be positive and finite.";
        }

        // decimals: optional integer within 0..MaxDecimals
        if (args.TryGetProperty("decimals", out var decimals)
            && (decimals.ValueKind != JsonValueKind.Number
                || !decimals.TryGetInt32(out int n)
                || n < 0
                || n > MaxDecimals))
            return $"decimals must be an integer 0..{MaxDecimals}.";

        // booleans: optional, but boolean if present
        foreach (var k in new[] { "textAbove", "makeCurrent" })
        {
            // Bool in Resolve maps any present value other than true to false, so this rejection
            // stops a string "true" becoming false.
            if (args.TryGetProperty(k, out var v)
                && v.ValueKind is not (JsonValueKind.True
                                    or JsonValueKind.False))
                return $"{k} must be boolean.";
        }

        return null;
    }

    /// <summary>
    /// Zero, negative values, NaN and infinities all fail, as do non-number kinds such as numeric
    /// strings.
    /// </summary>
    private static bool PositiveFinite(JsonElement v) =>
        v.ValueKind == JsonValueKind.Number
        && v.TryGetDouble(out double x)
        && double.IsFinite(x) && x > 0;

    /// <summary>
    /// Assumes a present value is a number; GetDouble throws otherwise.
    /// </summary>
    private static double Num(JsonElement a, string key, double fallback) =>
        a.TryGetProperty(key, out var v) ? v.GetDouble() : fallback;

    /// <summary>
    /// A present value counts as true only when it is the JSON literal true.
    /// </summary>
    private static bool Bool(JsonElement a, string key, bool fallback) =>
        a.TryGetProperty(key, out var v)
            ? v.ValueKind == JsonValueKind.True : fallback;
}
