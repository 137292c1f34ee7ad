using System.Text.Json.Nodes;
namespace CybeLio.OfficeBridge;

// The running Office desktop apps are driven through their late-bound
// automation objects, so every call into them goes through dynamic.
sealed partial class OfficeTools {

    object Workbook(JsonObject a)
    {
        dynamic app = Need(Excel, "Excel");
        return Pick(app.Workbooks, Alias(S(a, "workbook")), new Func<object>(() => app.ActiveWorkbook), "workbook");
    }

    // A Word document by the name the caller gave (after any rename),
    // else the active one.
    object Document(JsonObject a)
    {
        dynamic app = Need(Word, "Word");
        return Pick(app.Documents, Alias(S(a, "document")), new Func<object>(() => app.ActiveDocument), "document");
    }

    /// <summary>
    /// Only one lookup is done, which is enough because Track keeps every key pointing straight at
    /// the latest Name.
    /// </summary>
    string Alias(string name) => name != null && renamed.TryGetValue(name, out var now) ? now : name;

    object Presentation(JsonObject a)
    {
        dynamic app = Need(PowerPoint, "PowerPoint");
        string name = S(a, "presentation");
        return Pick(app.Presentations, Alias(name), new Func<object>(() => app.ActivePresentation), "presentation");
    }

    // When the name a caller asked for resolves to an item whose Name
    // differs, that name (and every earlier name that led to it) now
    // points at the item's current Name.
    void Track(string? asked, dynamic doc)
    {
        string name = (string)doc.Name;
        // A matching name, ignoring case, adds no entry.
        if (asked != null && !asked.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            // Earlier names that pointed at the asked name are repointed too, so a chain of
            // renames still reaches the current Name in one lookup.
            foreach (string from in renamed.Where(p => p.Value.Equals(asked, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToList()) renamed[from] = name;
            renamed[asked] = name;
        }
    }

    // A worksheet by its tab name when the call names one, else the one in view.
    static dynamic Sheet(dynamic workbook, JsonObject a) =>
        S(a, "sheet") is { } name ? workbook.Worksheets[name] : workbook.ActiveSheet;

    /// <summary>
    /// Ints inside the listed range, apart from the one excluded value, become "#ERROR(n)" text
    /// carrying only their low 16 bits; all other ints pass through as numbers. Decimals are
    /// narrowed to double, and unknown types fall back to ToString.
    /// </summary>
    static JsonNode? Json(object? value) => value switch
    {
        null => null,
        string t => t,
        bool b => b,
        double d => d,
        int i when i != -2146826246 && (i < -2146826288 || i > -2146826241) => i,
        int i => $"#ERROR({i & 0xFFFF})",   // an Excel error code
        DateTime dt => dt.ToString("O"),
        decimal m => (double)m,
        _ => value.ToString(),
    };

    // Each Office app, probed for its open documents and whether they are saved.
    JsonNode Status() => new JsonObject
    {
        ["apps"] = new JsonArray(
            ListDocuments(Excel, "Excel", a => a.Workbooks, d => (bool)d.Saved),
            ListDocuments(Word, "Word", a => a.Documents, d => (bool)d.Saved),
            ListDocuments(PowerPoint, "PowerPoint", a => a.Presentations, d => (int)d.Saved != 0))
    };
}
