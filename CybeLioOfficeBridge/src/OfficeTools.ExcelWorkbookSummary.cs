/*
 * Builds a JSON summary of an Excel workbook through late-bound COM calls, with one entry per
 * worksheet wrapped in workbook-level details.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode WorkbookSummary(JsonObject args)
    {
        dynamic workbook = Workbook(args);
        JsonArray sheets = [];
        // Excel's Worksheets collection is indexed from 1, so the loop runs from 1 through Count
        // inclusive.
        for (var i = 1; i <= workbook.Worksheets.Count; i++)
        {
            dynamic sheet = workbook.Worksheets[i];
            dynamic used = sheet.UsedRange;
            // Visible is -1 only for normally visible sheets, so hidden sheets report false;
            // removing "$" turns "$A$1:$C$10" into "A1:C10".
            sheets.Add(new JsonObject
            {
                ["name"] = (string)sheet.Name,
                ["visible"] = (int)sheet.Visible == -1,
                ["usedRange"] = ((string)used.Address).Replace("$", ""),
                ["rows"] = (int)used.Rows.Count,
                ["columns"] = (int)used.Columns.Count,
                ["tables"] = (int)sheet.ListObjects.Count,
                ["charts"] = (int)sheet.ChartObjects().Count
            });
        }

        return new JsonObject
        {
            ["workbook"] = (string)workbook.Name,
            ["path"] = (string)workbook.FullName,
            ["saved"] = (bool)workbook.Saved,
            ["activeSheet"] = (string)workbook.ActiveSheet.Name,
            ["sheets"] = sheets
        };
    }
}
