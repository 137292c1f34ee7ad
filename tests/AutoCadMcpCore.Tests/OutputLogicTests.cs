/*
 * Checks that ParseAuditCounts takes the error and fixed counts from the last totals line of an
 * audit report and throws FormatException when there is none, and that CsvRow quotes fields
 * holding commas, quotes or newlines and leaves null cells empty.
 */
using System.Globalization;

namespace AutoCadMcp.Core.Tests;

public class OutputLogicTests
{
    [Fact]
    public void ParseAuditCounts_reads_the_last_totals_line_and_refuses_a_report_without_one()
    {
        Assert.Equal((3, 2), OutputLogic.ParseAuditCounts("Audit\nTotal errors found 1 fixed 0\nAudit again\nTotal errors found 3 fixed 2\n"));
        Assert.Throws<FormatException>(() => OutputLogic.ParseAuditCounts("Auditing Header\n"));
    }

    [Fact]
    public void CsvRow_quotes_what_needs_it_leaves_null_empty_and_writes_invariant_numbers()
    {
        var previous = CultureInfo.CurrentCulture;
        // Under de-DE the number 1.5 would print as 1,5, so the expected 1.5 shows that CsvRow
        // writes numbers invariantly.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("1.5,,\"a,b\",\"say \"\"hi\"\"\",\"x\ny\",256,plain",
                OutputLogic.CsvRow(new object?[] { 1.5, null, "a,b", "say \"hi\"", "x\ny", (short)256, "plain" }));
        }
        finally { CultureInfo.CurrentCulture = previous; }
    }
}
