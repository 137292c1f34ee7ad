/*
 * Reads an Excel range through late-bound COM calls and returns its values as a row-major JSON
 * array of arrays, plus an object mapping cell addresses without dollar signs to formulas, for
 * cells whose formula starts with '='.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode GetRange(JsonObject a)
    {
        dynamic workbook = Workbook(a);
        dynamic sheet = Sheet(workbook, a);
        dynamic range = sheet.Range[S(a, "range")];
        int rows = range.Rows.Count;
        int columns = range.Columns.Count;
        // The cell count is checked before Value2 is read, so an oversized range is rejected
        // without fetching its data; the long cast keeps a full-sheet product (1048576 × 16384)
        // from overflowing int.
        if ((long)rows * columns > MaxCells)
        {
            throw new InvalidOperationException($"The range has {(long)rows * columns} cells; read at most {MaxCells} at a time.");
        }
        object? values = range.Value2;
        object? formulas = range.Formula;
        JsonArray rowsOut = new();
        JsonObject formulasOut = new();
        for (int row = 1; row <= rows; row++)
        {
            JsonArray rowOut = new();
            for (int column = 1; column <= columns; column++)
            {
                // A single-cell range yields a scalar rather than a 1-based two-dimensional array,
                // so the scalar is reused for its only cell.
                object? value = values is object?[,] matrix ? matrix[row, column] : values;
                string? formula = formulas is object?[,] formulaMatrix ? formulaMatrix[row, column] as string : formulas as string;
                rowOut.Add(Json(value));
                if (formula is { Length: > 0 } && formula[0] == '=')
                {
                    // Stripping '$' turns an absolute address such as "$B$3" into "B3".
                    formulasOut[((string)range.Cells[row, column].Address).Replace("$", "")] = formula;
                }
            }
            rowsOut.Add(rowOut);
        }
        return new JsonObject { ["workbook"] = (string)workbook.Name, ["sheet"] = (string)sheet.Name, ["range"] = ((string)range.Address).Replace("$", ""), ["values"] = rowsOut, ["formulas"] = formulasOut };
    }
}
