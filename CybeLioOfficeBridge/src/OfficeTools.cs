/*
 * Defines the fixed set of Office tools and builds them once, in the constructor, into a table
 * keyed by tool name. Each tool holds a name, a description, a JSON input schema, a read-only flag
 * and a handler. List turns that table into listing entries whose hint annotations come from the
 * read-only flag. CallAsync finds a tool by the "name" parameter and runs its handler inside the
 * ComWorker's Run, passing the call's arguments. Small helpers build the schema fragments and read
 * optional arguments leniently, and Pick resolves one open document of an application's collection
 * for the handlers.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

/// <summary>
/// The Office tools: every open workbook, document and presentation on this
/// PC, read object-by-object and edited in place through each application's
/// COM object model.
/// </summary>
internal sealed partial class OfficeTools
{
    private const int MaxCells = 5000;
    /// <summary>
    /// word_get_content's count schema takes its maximum of 200 from this constant.
    /// </summary>
    private const int MaxParagraphs = 200;
    private const int HeadingScanLimit = 3000;

    private readonly ComWorker office;
    private readonly Dictionary<string, Tool> tools;
    private readonly Dictionary<string, string> renamed = new(StringComparer.OrdinalIgnoreCase);

    public OfficeTools(ComWorker office)
    {
        this.office = office;
        // Keys use ordinal comparison, so CallAsync only finds a tool when the name's case matches
        // exactly; two tools with the same name would make ToDictionary throw and the constructor
        // fail.
        tools = BuildTools().ToDictionary(t => t.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// The fourth argument of each T call is the read-only flag that List turns into annotations,
    /// and any trailing strings are required property names; a tool with none gets an empty
    /// required array, so all its properties are optional.
    /// </summary>
    private Tool[] BuildTools() => new[]
    {
        T("office_status", "Which Office apps (Excel, Word, PowerPoint) are running on this PC and the documents open in each: name, full path, saved state. Start here.",
            Schema(), true, _ => Status()),
        T("excel_get_workbook_summary", "One open workbook (name, or the active one): sheets with visibility, used range address and size, tables (ListObjects) and chart counts, active sheet.",
            Schema(("workbook", Str("Workbook name as Excel shows it; default the active workbook"))), true, a => WorkbookSummary(a)),
        T("excel_get_range", "Values and formulas of a range (A1 notation, at most 5000 cells) on a sheet of an open workbook. Empty cells are null; a formula cell gives both its value and its formula.",
            Schema(("workbook", Str("Workbook name; default active")), ("sheet", Str("Sheet name; default the active sheet")), ("range", Str("A1 range, e.g. A1:F20")))
            , true, a => GetRange(a), "range"),
        T("word_get_structure", "One open Word document (name, or the active one): paragraph, word, table, section, comment and tracked-change counts, and its headings (outline levels) with paragraph numbers.",
            Schema(("document", Str("Document name; default active"))), true, a => WordStructure(a)),
        T("word_get_content", "Paragraphs of an open Word document from a 1-based paragraph number (at most 200): text and style name.",
            Schema(("document", Str("Document name; default active")), ("fromParagraph", Int(1)), ("count", Int(1, MaxParagraphs))), true, a => WordContent(a)),
        T("ppt_get_structure", "One open presentation (name, or the active one): slide size and every slide's number, layout, title, shape count and whether it has speaker notes.",
            Schema(("presentation", Str("Presentation name; default active"))), true, a => PptStructure(a)),
        T("ppt_get_slide_content", "One slide (1-based): every shape's name, type, position and size in points and its text, plus the speaker notes.",
            Schema(("presentation", Str("Presentation name; default active")), ("slide", Int(1))), true, a => SlideContent(a), "slide"),
        T("office_open_file", "Open a .xlsx/.xlsm/.xls/.csv, .docx/.doc or .pptx/.ppt file in its Office app on this PC (visible), so it can be read and edited. Starts the app if needed.",
            Schema(("path", Str("Full path of an existing file"))), false, a => OpenFile(a), "path"),
        T("office_create_document", "Create a new blank workbook, document or presentation (visible unless visible is false). Returns its name for the other tools.",
            Schema(("app", Enum("excel", "word", "powerpoint")), ("visible", Bool())), false, a => CreateDocument(a), "app"),
        T("excel_set_values", "Write values to a range of an open workbook. values is a row-major 2D array matching the range size. Cells that hold a formula are refused unless overwriteFormulas is true. Returns what was there before.",
            Schema(("workbook", Str("Workbook name; default active")), ("sheet", Str("Sheet name; default active")), ("range", Str("A1 range")), ("values", Matrix()), ("overwriteFormulas", Bool())), false, a => SetCells(a, false), "range", "values"),
        T("excel_set_formulas", "Write formulas (strings starting with =, English function names) to a range; then reports each cell's calculated value so errors such as #REF! are visible.",
            Schema(("workbook", Str("Workbook name; default active")), ("sheet", Str("Sheet name; default active")), ("range", Str("A1 range")), ("formulas", Matrix())), false, a => SetCells(a, true), "range", "formulas"),
        T("word_insert_paragraph", "Insert a paragraph into an open Word document: after paragraph afterParagraph (1-based), or at the end. Optional style name (e.g. Heading 1, Normal).",
            Schema(("document", Str("Document name; default active")), ("text", Str("Paragraph text")), ("afterParagraph", Int(1)), ("style", Str("Style name"))), false, a => WordInsert(a), "text"),
        T("word_replace_text", "Replace occurrences of text in an open Word document (plain text, optional matchCase, at most maxReplacements, default 100). Tracked changes stay on if they are on. Returns the count.",
            Schema(("document", Str("Document name; default active")), ("find", Str("Text to find")), ("replace", Str("Replacement text")), ("matchCase", Bool()), ("maxReplacements", Int(1, 1000))), false, a => WordReplace(a), "find", "replace"),
        T("ppt_add_slide", "Add a slide to an open presentation at position (default the end) with a layout (layout name, or 1-based index of the slide master's layouts; default Title and Content), title, body text and speaker notes.",
            Schema(("presentation", Str("Presentation name; default active")), ("position", Int(1)), ("layout", Str("Layout name or 1-based index")), ("title", Str("Title text")), ("body", Str("Body text; new lines become bullet points")), ("notes", Str("Speaker notes"))), false, a => AddSlide(a)),
        T("ppt_set_notes", "Set the speaker notes of a slide (1-based).",
            Schema(("presentation", Str("Presentation name; default active")), ("slide", Int(1)), ("notes", Str("Speaker notes"))), false, a => SetNotes(a), "slide", "notes"),
        T("office_save", "Save an open workbook, document or presentation; with path, save a copy under that new name/format (.xlsx/.csv, .docx/.pdf, .pptx/.pdf). An existing file at path is refused unless overwrite is true.",
            Schema(("app", Enum("excel", "word", "powerpoint")), ("name", Str("Document name; default active")), ("path", Str("Full target path")), ("overwrite", Bool())), false, a => Save(a), "app"),
        T("office_close", "Close an open workbook, document or presentation. Unsaved changes are refused unless discardChanges is true.",
            Schema(("app", Enum("excel", "word", "powerpoint")), ("name", Str("Document name")), ("discardChanges", Bool())), false, a => Close(a), "app", "name"),
    };

    public JsonArray List() => new(tools.Values.Select(t => (JsonNode)new JsonObject
    {
        ["name"] = t.Name,
        ["description"] = t.Description,
        ["inputSchema"] = t.Schema.DeepClone(),
        ["annotations"] = new JsonObject
        {
            ["readOnlyHint"] = t.ReadOnly,
            ["destructiveHint"] = t.Name == "office_close",
            ["idempotentHint"] = t.ReadOnly,
            ["openWorldHint"] = false,
            ["requiresApproval"] = !t.ReadOnly,
        },
    }).ToArray());

    public async Task<JsonNode> CallAsync(JsonObject? parameters)
    {
        // A missing name becomes "", which no tool has, so it ends in the same ToolFailure as an
        // unknown name.
        if (!tools.TryGetValue(Mcp.Str(parameters, "name", 200) ?? "", out var tool))
            throw new ToolFailure("Unknown tool: " + Mcp.Str(parameters, "name", 200));
        // The handler runs inside office.Run under CallTimeout, and the await returns whatever
        // node the handler produced.
        return await office.Run(() => tool.Run(Mcp.Args(parameters)), CallTimeout);
    }

    private static JsonObject Schema(params (string Name, JsonObject Prop)[] props) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(props.Select(p => KeyValuePair.Create(p.Name, (JsonNode)p.Prop))),
    };

    /// <summary>
    /// minLength 1 already rejects empty strings at the schema level, and S also treats an empty
    /// string as absent.
    /// </summary>
    private static JsonObject Str(string description) => new()
    {
        ["type"] = "string", ["minLength"] = 1, ["maxLength"] = 100000, ["description"] = description,
    };

    /// <summary>
    /// For example, Int(1, MaxParagraphs) gives {"type":"integer","minimum":1,"maximum":200}, while
    /// Int(1) sets no maximum.
    /// </summary>
    private static JsonObject Int(int min, int? max = null)
    {
        var p = new JsonObject { ["type"] = "integer", ["minimum"] = min };
        if (max is { } m) p["maximum"] = m;
        return p;
    }

    private static JsonObject Bool() => new() { ["type"] = "boolean" };

    private static JsonObject Enum(params string[] values) =>
        new() { ["type"] = "string", ["enum"] = new JsonArray(values.Select(v => (JsonNode)v).ToArray()) };

    /// <summary>
    /// Only non-empty rows are required here; cell types and equal row lengths are not constrained
    /// by this schema.
    /// </summary>
    private static JsonObject Matrix() => new()
    {
        ["type"] = "array", ["minItems"] = 1,
        ["items"] = new JsonObject { ["type"] = "array", ["minItems"] = 1 },
    };

    private static Tool T(string name, string description, JsonObject schema, bool readOnly,
        Func<JsonObject, JsonNode?> run, params string[] required)
    {
        // The schema passed in is changed in place, and any earlier "required" is overwritten;
        // each tool gets its own fresh object from Schema(), so nothing is shared between tools.
        schema["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray());
        return new Tool(name, description, schema, readOnly, run);
    }

    /// <summary>
    /// A missing key or an empty string yields null, but a present value that is not a JSON string
    /// makes GetValue throw rather than return null.
    /// </summary>
    private static string? S(JsonObject a, string key) => a[key]?.GetValue<string>() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Only values that convert to int count, so 2.5 or "3" give null, the same as a missing key.
    /// </summary>
    private static int? I(JsonObject a, string key) => a[key] is JsonValue v && v.TryGetValue(out int i) ? i : null;

    /// <summary>
    /// Missing, false and non-boolean values all read as false.
    /// </summary>
    private static bool B(JsonObject a, string key) => a[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// The application is asked for with launch: false, so a null result is reported as "not
    /// running" and points to the two tools that can start it.
    /// </summary>
    private object Need(string progId, string label) =>
        office.App(progId, launch: false) ??
        throw new InvalidOperationException(label + " is not running on this PC. Open the file with office_open_file or create one with office_create_document.");

    /// <summary>
    /// The named document of an object-model collection, or the active one
    /// when no name is given. The names are matched without regard to case;
    /// the error lists what is open.
    /// </summary>
    private static dynamic Pick(dynamic collection, string? name, Func<dynamic> active, string label)
    {
        // Count comes back as dynamic from COM and is cast once so the loops below compare plain
        // ints.
        int count = (int)collection.Count;
        // This check comes before the active callback, so that callback never runs while nothing
        // is open.
        if (count == 0)
            throw new InvalidOperationException("No " + label + " is open.");
        if (name is null)
            return active();
        // Object-model collections are 1-based, hence the loop from 1 to count; the first match is
        // returned, so with duplicate names the lowest index wins, e.g. "report.XLSX" matches
        // "Report.xlsx".
        for (int i = 1; i <= count; i++)
            if (string.Equals((string)collection[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return collection[i];
        // The names are read only on failure. For example, with Book1.xlsx and Report.xlsx open
        // and name "Sales", the message reads "No open workbook named 'Sales'. Open: Book1.xlsx,
        // Report.xlsx."
        var open = new List<string>();
        for (int i = 1; i <= count; i++)
            open.Add((string)collection[i].Name);
        throw new InvalidOperationException($"No open {label} named '{name}'. Open: {string.Join(", ", open)}.");
    }
}
