/*
 * Inserts a paragraph of text into a Word document through late-bound calls and reports where it
 * landed as JSON. WordInsert picks the target paragraph, writes the text at its start and
 * optionally sets a style. BuiltinStyle turns common style names into numeric ids and leaves other
 * names for Word to resolve.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode WordInsert(JsonObject a)
    {
        dynamic doc = Document(a);
        int before = (int)doc.Paragraphs.Count;
        int? after = I(a, "afterParagraph");
        if (after > before) throw new InvalidOperationException($"The document has {before} paragraphs.");
        // A single paragraph with no text counts as empty, so the text fills it instead of adding
        // a new one.
        bool empty = before == 1 && ((string)doc.Paragraphs[1].Range.Text).TrimEnd('\r').Length == 0;
        int target;
        if (empty && after == null) target = 1;
        else
        {
            // Without afterParagraph the text is appended at the end: with 3 paragraphs, the new
            // one becomes paragraph 4.
            int n = after ?? before;
            doc.Paragraphs[n].Range.InsertParagraphAfter();
            target = n + 1;
        }
        dynamic paragraph = doc.Paragraphs[target];
        paragraph.Range.InsertBefore(S(a, "text"));
        string? style = S(a, "style");
        // A recognised name is passed as its numeric id, and any other name is passed to Word
        // unchanged.
        if (style != null) paragraph.Style = (object?)BuiltinStyle(style) ?? style;
        return new JsonObject { ["document"] = (string)doc.Name, ["paragraph"] = target, ["style"] = (string)doc.Paragraphs[target].Style.NameLocal, ["text"] = ((string)doc.Paragraphs[target].Range.Text).TrimEnd('\r') };
    }
    private static int? BuiltinStyle(string name)
    {
        string v = name.Trim().ToLowerInvariant();
        // "Heading 3" gives -4, and levels outside 1 to 9 fall through to the switch, which
        // returns null for them.
        if (v.StartsWith("heading ", StringComparison.Ordinal) && int.TryParse(v[8..], out int level) && level is >= 1 and <= 9) return -1 - level;
        return v switch { "normal" => -1, "title" => -63, "subtitle" => -75, "list bullet" => -49, "list number" => -50, "quote" => -181, _ => null };
    }
}
