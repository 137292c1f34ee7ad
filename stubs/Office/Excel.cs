// Stands in for Excel's automation object model (Excel.Application, Workbooks, Workbook, Worksheets,
// Worksheet, Range) as the bridge reaches it through dynamic. ClosedXML holds the workbooks, calculates
// the formulas and opens/saves .xlsx and .xlsm; .csv is read and written here, .pdf holds the cell text.
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using OfficeStandIn;

namespace Microsoft.Office.Interop.Excel;

public sealed class Application
{
    public Application() => Workbooks = new Workbooks(this);
    public string Name => "Microsoft Excel";
    /// <summary>
    /// Nothing in this stub reads DisplayAlerts, while in Excel setting it to false suppresses
    /// prompts and alert messages.
    /// </summary>
    public bool DisplayAlerts { get; set; } = true;
    public Workbooks Workbooks { get; }
    public Workbook? ActiveWorkbook => Workbooks.Last;
}

public sealed class Workbooks(Application app) : Items<Workbook>
{
    private int made;

    public Workbook Add()
    {
        var book = new XLWorkbook();
        book.AddWorksheet("Sheet1");
        return Added(new Workbook(app, book, "Book" + ++made, null));
    }

    public Workbook Open(string Filename)
    {
        string path = Path.GetFullPath(Filename);
        if (List.FirstOrDefault(w => w.FullName == path) is { } open) return open;
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".xlsx" or ".xlsm":
                var book = Added(new Workbook(app, new XLWorkbook(path), Path.GetFileName(path), path));
                using (var file = SpreadsheetDocument.Open(path, false))
                    foreach (var sheet in file.WorkbookPart!.Workbook!.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>())
                        if (file.WorkbookPart.GetPartById(sheet.Id!) is WorksheetPart part)
                            book.Charts[sheet.Name!] = part.DrawingsPart?.ChartParts.Count() ?? 0;
                return book;
            case ".csv":
                var csv = new XLWorkbook();
                var ws = csv.AddWorksheet(Path.GetFileNameWithoutExtension(path) is var n && n.Length > 31 ? n[..31] : n);
                var rows = Csv.Read(File.ReadAllText(path));
                for (int r = 0; r < rows.Count; r++)
                    for (int c = 0; c < rows[r].Count; c++)
                        Range.Put(ws.Cell(r + 1, c + 1), double.TryParse(rows[r][c], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (object)rows[r][c]);
                return Added(new Workbook(app, csv, Path.GetFileName(path), path) { Format = 6 });
            // Any other extension throws here, while Excel also opens .xls, .txt and other
            // formats.
            default:
                throw new InvalidOperationException("The stand-in Excel opens .xlsx, .xlsm and .csv files.");
        }
    }

    internal void Remove(Workbook book) => List.Remove(book);
}

public sealed class Workbook
{
    internal readonly XLWorkbook Book;
    internal readonly Dictionary<string, int> Charts = new(StringComparer.OrdinalIgnoreCase);
    internal int Format = 51;
    private string? path;

    internal Workbook(Application app, XLWorkbook book, string name, string? path)
    {
        Application = app; Book = book; Name = name; this.path = path;
        Worksheets = new Sheets(this);
    }

    public Application Application { get; }
    public string Name { get; private set; }
    public string FullName => path ?? Name;
    public bool Saved { get; set; } = true;
    public Sheets Worksheets { get; }
    public Worksheet ActiveSheet => new(this, Book.Worksheets.FirstOrDefault(w => w.TabActive) ?? Book.Worksheet(1));

    public void Save()
    {
        if (path is null) throw new InvalidOperationException($"{Name} has never been saved; save it under a path first.");
        SaveAs(path, Format);
    }

    /// <summary>51 xlOpenXMLWorkbook, 52 xlOpenXMLWorkbookMacroEnabled, 6 xlCSV (the active sheet).</summary>
    public void SaveAs(string Filename, int FileFormat)
    {
        string target = Path.GetFullPath(Filename);
        // Any FileFormat other than 6, 51 and 52 throws ArgumentException here, while Excel's
        // SaveAs accepts many more XlFileFormat values.
        if (FileFormat == 6) File.WriteAllText(target, Csv.Write(Rows(ActiveSheet.Sheet)));
        else if (FileFormat is 51 or 52) Book.SaveAs(target);
        else throw new ArgumentException($"The stand-in Excel does not save file format {FileFormat}.");
        path = target; Name = Path.GetFileName(target); Format = FileFormat; Saved = true;
    }

    /// <summary>Type 0 (xlTypePDF): every sheet's name and its cells' values, a row a line.</summary>
    public void ExportAsFixedFormat(int Type, string Filename) =>
        PlainFiles.Write(Filename, Book.Worksheets.SelectMany(w => Rows(w).Select(r => string.Join("\t", r)).Prepend(w.Name)));

    /// <summary>
    /// SaveChanges defaults to false, so a bare Close() silently discards changes; when SaveChanges
    /// is omitted and there are unsaved changes, Excel asks the user instead.
    /// </summary>
    public void Close(bool SaveChanges = false)
    {
        if (SaveChanges) Save();
        Application.Workbooks.Remove(this);
    }

    private static IEnumerable<List<string>> Rows(IXLWorksheet sheet) =>
        sheet.RangeUsed() is { } used ? used.Rows().Select(r => r.Cells().Select(Range.Text).ToList()) : [];
}

public sealed class Sheets(Workbook book)
{
    public int Count => book.Book.Worksheets.Count;
    public Worksheet this[int index] => new(book, book.Book.Worksheet(index));
    public Worksheet this[string name] => new(book, book.Book.Worksheet(name));
}

public sealed class Worksheet(Workbook book, IXLWorksheet sheet)
{
    internal IXLWorksheet Sheet => sheet;
    public string Name => sheet.Name;
    /// <summary>xlSheetVisible -1, xlSheetHidden 0, xlSheetVeryHidden 2.</summary>
    public int Visible => sheet.Visibility switch { XLWorksheetVisibility.Visible => -1, XLWorksheetVisibility.Hidden => 0, _ => 2 };
    public Range UsedRange => new(book, sheet.RangeUsed() ?? sheet.Range("A1"));
    public Counted ListObjects => new(sheet.Tables.Count());
    /// <summary>
    /// The count is read once per sheet when an .xlsx or .xlsm opens and is never updated, so new
    /// and .csv workbooks count 0, unlike Excel, which counts the charts present now.
    /// </summary>
    public Counted ChartObjects() => new(book.Charts.GetValueOrDefault(sheet.Name));
    public RangeLookup Range => new(book, sheet);
}

/// <summary>Worksheet.Range["A1:B2"].</summary>
public sealed class RangeLookup(Workbook book, IXLWorksheet sheet)
{
    public Range this[string address] => new(book, sheet.Range(address));
}

/// <summary>Range.Cells[row, column], 1-based within the range.</summary>
public sealed class CellLookup(Workbook book, IXLRange range)
{
    public Range this[int row, int column] => new(book, range.Cell(row, column).AsRange());
}

public sealed class Range(Workbook book, IXLRange range)
{
    public Counted Rows => new(range.RowCount());
    public Counted Columns => new(range.ColumnCount());
    public CellLookup Cells => new(book, range);

    public string Address
    {
        get
        {
            string first = range.FirstCell().Address.ToStringFixed(), last = range.LastCell().Address.ToStringFixed();
            return first == last ? first : first + ":" + last;
        }
    }

    /// <summary>Values as Excel hands them out: double, string, bool, an int error code, or null when empty.</summary>
    public object? Value2 { get => Read(Value); set => Write(value); }

    /// <summary>"=..." for a formula cell, else the constant's text ("" when empty).</summary>
    public object? Formula { get => Read(c => c.HasFormula ? "=" + c.FormulaA1 : Text(c)); set => Write(value); }

    // A single cell gives a scalar, a larger range a 1-based 2-D array, as Excel does.
    private object? Read(Func<IXLCell, object?> read)
    {
        int rows = range.RowCount(), columns = range.ColumnCount();
        if (rows == 1 && columns == 1) return read(range.FirstCell());
        var array = (object?[,])Array.CreateInstance(typeof(object), [rows, columns], [1, 1]);
        for (int r = 1; r <= rows; r++)
            for (int c = 1; c <= columns; c++)
                array[r, c] = read(range.Cell(r, c));
        return array;
    }

    // A 2-D array fills the cells from its own lower bounds; a scalar goes into every cell.
    private void Write(object? value)
    {
        for (int r = 1; r <= range.RowCount(); r++)
            for (int c = 1; c <= range.ColumnCount(); c++)
                Put(range.Cell(r, c), value is object?[,] a ? a[a.GetLowerBound(0) + r - 1, a.GetLowerBound(1) + c - 1] : value);
        book.Saved = false;
    }

    /// <summary>Text starting with = is a formula and empty text an empty cell, as when typed into Excel.</summary>
    internal static void Put(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null or "": cell.Clear(XLClearOptions.Contents); break;
            case string s when s.StartsWith('='): cell.FormulaA1 = s[1..]; break;
            // Any other string stays text, so "5" is stored as text here, while Excel turns it
            // into the number 5 as if it were typed.
            case string s: cell.Value = s; break;
            case bool b: cell.Value = b; break;
            default: cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
        }
    }

    private static object? Value(IXLCell cell)
    {
        XLCellValue v = cell.Value;
        return v.Type switch
        {
            XLDataType.Blank => null,
            XLDataType.Boolean => v.GetBoolean(),
            XLDataType.Text => v.GetText(),
            XLDataType.Error => ErrorCode(v.GetError()),
            _ => v.GetUnifiedNumber(),
        };
    }

    /// <summary>CVErr codes as Excel's Value2 hands them out: 0x800A0000 + xlErrNull 2000 ... xlErrNA 2042.</summary>
    private static int ErrorCode(XLError error) => unchecked((int)0x800A0000) + error switch
    {
        XLError.NullValue => 2000,
        XLError.DivisionByZero => 2007,
        XLError.IncompatibleValue => 2015,
        XLError.CellReference => 2023,
        XLError.NameNotRecognized => 2029,
        XLError.NumberInvalid => 2036,
        _ => 2042,
    };

    internal static string Text(IXLCell cell)
    {
        XLCellValue v = cell.Value;
        return v.Type switch
        {
            XLDataType.Blank => "",
            XLDataType.Boolean => v.GetBoolean() ? "TRUE" : "FALSE",
            XLDataType.Text => v.GetText(),
            XLDataType.Error => v.ToString(CultureInfo.InvariantCulture),
            _ => v.GetUnifiedNumber().ToString(CultureInfo.InvariantCulture),
        };
    }
}

internal static class Csv
{
    public static List<List<string>> Read(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear(); rows.Add(row); row = [];
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }

    public static string Write(IEnumerable<List<string>> rows) => string.Concat(rows.Select(r =>
        string.Join(",", r.Select(f => f.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f)) + "\r\n"));
}
