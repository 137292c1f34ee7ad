/*
 * Pins three things: the per-year bridge settings, the SAVEAS command script and the handling of
 * dimension-style arguments. BridgeSettings maps a year to a default port and a token file, and a
 * port override replaces the default only when it is a whole number from 1024 to 65535.
 * DimensionStyleLogic.Check validates raw arguments and returns the first error text or null.
 * Resolve fills in defaults and assumes the required keys exist.
 */
using System.Text.Json;
using static AutoCadMcp.Core.Tests.McpProtocolTests;

namespace AutoCadMcp.Core.Tests;

public class SettingsAndStyleTests
{
    [Fact]
    public void BridgeSettings_PortsPerYear_Overrides_AndTokenPath()
    {
        // Default ports run one per year, starting at 18192 for 2025, so 2026 gets 18193.
        Assert.Equal([18192, 18193, 18194], new[] { 2025, 2026, 2027 }.Select(BridgeSettings.DefaultPort));
        Assert.Throws<ArgumentOutOfRangeException>(() => BridgeSettings.DefaultPort(2024));
        // An unsupported year is refused with ArgumentOutOfRangeException even when a valid
        // override port is given.
        Assert.Throws<ArgumentOutOfRangeException>(() => BridgeSettings.ResolvePort(2028, "18195"));
        // A null, empty or whitespace override falls back to the year's default port.
        foreach (var blank in new[] { null, "", "  " }) Assert.Equal(18193, BridgeSettings.ResolvePort(2026, blank));
        Assert.Equal(18195, BridgeSettings.ResolvePort(2026, "18195"));
        Assert.Equal(1024, BridgeSettings.ResolvePort(2025, "1024"));
        Assert.Equal(65535, BridgeSettings.ResolvePort(2025, "65535"));
        // Each of these throws exactly ArgumentException: 1023 and 65536 lie just outside the
        // range, and zero, negative, non-numeric and decimal text are not port numbers at all.
        foreach (var bad in new[] { "1023", "65536", "0", "-1", "abc", "18195.5" })
            Assert.Throws<ArgumentException>(() => BridgeSettings.ResolvePort(2026, bad));
        // The token path joins the given base folder, a fixed folder name and a file name that
        // carries the year.
        Assert.Equal(Path.Combine("/home/u/.local/share", "CybeLio", "autocad-mcp-token-2026.txt"), BridgeSettings.TokenPath(2026, "/home/u/.local/share"));
        // With both a bad year and a blank base folder, the year error wins, so the year is
        // checked first.
        Assert.Throws<ArgumentOutOfRangeException>(() => BridgeSettings.TokenPath(2024, ""));
        Assert.Throws<ArgumentException>(() => BridgeSettings.TokenPath(2026, " "));
    }

    /// <summary>
    /// The command answers the format prompt with 2018 and then gives the path in quotes, so the
    /// space in "my plan" stays part of the path.
    /// </summary>
    [Fact]
    public void SaveAsCommand_AnswersFormatThenQuotedPath() =>
        Assert.Equal("_.SAVEAS\n2018\n\"/tmp/my plan.dwg\"\n", SaveAsCommand.Build("/tmp/my plan.dwg"));

    [Fact]
    public void DimensionStyle_Resolve_DefaultsFollowTextHeight_AndGivenValuesWin()
    {
        // With only textHeight 2.5 given, arrow size and extension extend copy the text height,
        // the text gap is half of it (1.25), scale is 1, decimals is 0 and both flags default to
        // true.
        var d = DimensionStyleLogic.Resolve(J("{'name':'Plan','textHeight':2.5}"));
        Assert.Equal(("Plan", 2.5, 2.5, 2.5, 1.25, 1.0, 0, true, true),
            (d.Name, d.TextHeight, d.ArrowSize, d.ExtensionExtend, d.TextGap, d.Scale, d.Decimals, d.TextAbove, d.MakeCurrent));
        Assert.Equal(0.868, d.ExtensionOffset, 3);
        // Given values override the defaults, but the text gap still follows text height: 250
        // gives 125.
        var g = DimensionStyleLogic.Resolve(J("{'name':'P','textHeight':250,'arrowSize':180,'scale':100,'decimals':2,'textAbove':false,'makeCurrent':false}"));
        Assert.Equal((180.0, 100.0, 2, false, false, 125.0), (g.ArrowSize, g.Scale, g.Decimals, g.TextAbove, g.MakeCurrent, g.TextGap));
        // Resolve throws KeyNotFoundException when name or textHeight is missing, so callers must
        // run Check first.
        Assert.Throws<KeyNotFoundException>(() => DimensionStyleLogic.Resolve(J("{'name':'P'}")));
        Assert.Throws<KeyNotFoundException>(() => DimensionStyleLogic.Resolve(J("{'textHeight':2.5}")));
    }

    [Fact]
    public void DimensionStyle_Check_RefusesFirstBadValue()
    {
        // Check ignores unknown keys such as 'other' and accepts both ends of the 0..8 decimals
        // range.
        Assert.Null(DimensionStyleLogic.Check(J("{'textHeight':2.5}")));
        Assert.Null(DimensionStyleLogic.Check(J("{'textHeight':2.5,'arrowSize':1,'scale':100,'decimals':8,'textAbove':false,'makeCurrent':true,'other':'x'}")));
        Assert.Null(DimensionStyleLogic.Check(J("{'textHeight':2.5,'decimals':0}")));
        // Only the first failure is reported, in the order textHeight, arrowSize, scale, decimals,
        // textAbove, makeCurrent. For example, textHeight 0 with decimals 9 returns only the
        // textHeight message. Numbers given as strings, null, and 1e400 (too large for a double)
        // are all refused.
        foreach (var (args, message) in new[]
        {
            ("{}", "textHeight must be positive and finite."), ("{'textHeight':0}", "textHeight must be positive and finite."),
            ("{'textHeight':-1}", "textHeight must be positive and finite."), ("{'textHeight':'2.5'}", "textHeight must be positive and finite."),
            ("{'textHeight':1e400}", "textHeight must be positive and finite."), ("{'textHeight':0,'decimals':9}", "textHeight must be positive and finite."),
            ("{'textHeight':1,'arrowSize':0}", "arrowSize must be positive and finite."), ("{'textHeight':1,'arrowSize':null}", "arrowSize must be positive and finite."),
            ("{'textHeight':1,'scale':'100'}", "scale must be positive and finite."), ("{'textHeight':1,'decimals':-1}", "decimals must be an integer 0..8."),
            ("{'textHeight':1,'decimals':9}", "decimals must be an integer 0..8."), ("{'textHeight':1,'decimals':2.5}", "decimals must be an integer 0..8."),
            ("{'textHeight':1,'decimals':'2'}", "decimals must be an integer 0..8."), ("{'textHeight':1,'textAbove':'true'}", "textAbove must be boolean."),
            ("{'textHeight':1,'makeCurrent':1}", "makeCurrent must be boolean."),
        })
            Assert.Equal(message, DimensionStyleLogic.Check(J(args)));
    }
}
