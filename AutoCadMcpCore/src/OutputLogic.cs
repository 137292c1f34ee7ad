using System.Globalization;
using System.Text.RegularExpressions;

namespace AutoCadMcp.Core;

/// <summary>
/// Turns command output into tool results: the counts of AUDIT's report and the rows of the data extraction CSV.
/// </summary>
public static class OutputLogic
{
    private static readonly Regex AuditTotals = new(@"errors\s+found\s+(\d+)\s+fixed\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Reads the "Total errors found N fixed M" line of an .adt report; the last one counts when the report holds
    /// several runs. A report without that line throws, so it is never taken for a clean drawing.
    /// </summary>
    public static (int errorsFound, int errorsFixed) ParseAuditCounts(string reportText)
    {
        var totals = AuditTotals.Matches(reportText);
        if (totals.Count == 0) throw new FormatException("the report has no error totals");
        var last = totals[^1];
        return (int.Parse(last.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(last.Groups[2].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// One CSV line: null is an empty field, numbers use the invariant culture, and a field holding a comma, quote
    /// or line break is quoted with its quotes doubled. For example, [1.5, null, "a,b"] gives 1.5,,"a,b".
    /// </summary>
    public static string CsvRow(object?[] cells) => string.Join(",", cells.Select(cell =>
    {
        var text = cell is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : cell?.ToString() ?? "";
        return text.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }));
}
