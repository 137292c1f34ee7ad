/*
 * Writes a JSON grid of values or formulas into an Excel range through late-bound COM calls, then
 * reports each cell's content before and after. The range argument fixes the grid's shape, and the
 * JSON must match it exactly. Formulas are snapshotted first, so a values write cannot silently
 * replace them, and that snapshot also feeds the returned before grid.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    /// <summary>Writes a rectangular block of static values or live Excel formulas.</summary>
    private JsonNode SetCells(JsonObject a, bool formulas)
    {
        dynamic workbook = Workbook(a);
        dynamic sheet = Sheet(workbook, a);
        dynamic range = sheet.Range[S(a, "range")!];
        int rows = range.Rows.Count, cols = range.Columns.Count;
        // The product is taken as long so a huge range cannot overflow int before the limit check.
        if ((long)rows * cols > MaxCells) throw new InvalidOperationException($"Write at most {MaxCells} cells at a time.");
        var data = a[formulas ? "formulas" : "values"]!.AsArray();
        if (data.Count != rows || data.Any(r => r is not JsonArray row || row.Count != cols))
            throw new InvalidOperationException($"The range is {rows}x{cols}; the array must have {rows} rows of {cols} items.");
        // A single-cell range yields a scalar rather than a 1-based 2D array, which is why every
        // read tests for object[,].
        object? valuesBefore = range.Value2;
        object? formulasBefore = range.Formula;
        // This check runs before any write, so a rejected call leaves the sheet unchanged.
        if (!formulas && !B(a, "overwriteFormulas"))
            for (int r = 1; r <= rows; r++)
                for (int c = 1; c <= cols; c++)
                    if ((formulasBefore is object[,] fa ? fa[r, c] : formulasBefore) is string f && f.StartsWith('='))
                        throw new InvalidOperationException($"{((string)range.Cells[r, c].Address).Replace("$", "")} holds the formula {f}; pass overwriteFormulas true to replace formulas.");
        var block = new object?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                JsonNode? cell = data[r]!.AsArray()[c];
                if (formulas && (cell is not { } text || text.GetValueKind() != JsonValueKind.String || !text.GetValue<string>().StartsWith('=')))
                    throw new InvalidOperationException($"Row {r + 1}, column {c + 1}: a formula must be a string starting with =.");
                // Null, objects and arrays become null, which clears the cell; every number
                // becomes double.
                block[r, c] = cell?.GetValueKind() switch
                {
                    JsonValueKind.Number => cell.GetValue<double>(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String => cell.GetValue<string>(),
                    _ => null
                };
            }
        if (formulas) range.Formula = block; else range.Value2 = block;
        var before = new JsonArray();
        var values = new JsonArray();
        object? valuesAfter = range.Value2;
        for (int r = 1; r <= rows; r++)
        {
            var beforeRow = new JsonArray();
            var valueRow = new JsonArray();
            for (int c = 1; c <= cols; c++)
            {
                // A cell that held =A1+1 reports that formula text rather than its old result.
                beforeRow.Add(Json((formulasBefore is object[,] fa ? fa[r, c] : formulasBefore) is string f && f.StartsWith('=') ? f : (valuesBefore is object[,] va ? va[r, c] : valuesBefore)));
                valueRow.Add(Json(valuesAfter is object[,] after ? after[r, c] : valuesAfter));
            }
            before.Add(beforeRow);
            values.Add(valueRow);
        }
        // Dropping the $ signs turns $B$2:$C$3 into B2:C3.
        return new JsonObject { ["workbook"] = (string)workbook.Name, ["sheet"] = (string)sheet.Name, ["range"] = ((string)range.Address).Replace("$", ""), ["before"] = before, ["values"] = values };
    }
}
