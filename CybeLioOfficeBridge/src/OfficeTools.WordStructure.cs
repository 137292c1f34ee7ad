using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

/// <summary>
/// The document tools. Every method takes a <see cref="JsonObject"/> of arguments and returns
/// a result <see cref="JsonNode"/>. COM late binding (<c>dynamic</c>) throughout.
/// </summary>
internal sealed partial class OfficeTools {
    /// <summary>
    /// Word's document structure: headings (paragraph index, level, text) from the outline
    /// levels, total paragraph count, word/table/section/comment counts, tracked changes, and
    /// whether the document is saved. Heading extraction is capped at
    /// <see cref="HeadingScanLimit"/> paragraphs.
    /// </summary>
    private JsonNode WordStructure(JsonObject a) {
        dynamic doc = Document(a);
        dynamic paragraphs = doc.Paragraphs;
        int total = paragraphs.Count;
        var headings = new JsonArray();
        int limit = Math.Min(total, HeadingScanLimit);
        // Word collections are 1-based, so the loop runs from 1 through limit inclusive. With 5000
        // paragraphs and a limit of 1000, only paragraphs 1..1000 are read.
        for (int i = 1; i <= limit; i++) {
            dynamic paragraph = paragraphs[i];
            int level = paragraph.OutlineLevel;
            // wdOutlineLevel1..9 -> 1..9.
            if (level >= 1 && level <= 9) {
                // The text has the trailing paragraph mark (\r) and any table end-of-cell marker
                // (\a) removed, so headings inside table cells come back as plain text.
                headings.Add(new JsonObject {
                    ["paragraph"] = i,
                    ["level"] = level,
                    ["text"] = ((string)paragraph.Range.Text).TrimEnd('\r', '\a'),
                });
            }
        }
        // "paragraphs" is always the full count, even when the heading scan stopped early.
        // "headingsScanned" reports any shortfall, for example "first 1000 of 5000 paragraphs".
        return new JsonObject {
            ["document"] = (string)doc.Name,
            ["path"] = (string)doc.FullName,
            ["saved"] = (bool)doc.Saved,
            ["paragraphs"] = total,
            ["words"] = (int)doc.ComputeStatistics(0),
            ["tables"] = (int)doc.Tables.Count,
            ["sections"] = (int)doc.Sections.Count,
            ["comments"] = (int)doc.Comments.Count,
            ["trackedChanges"] = (int)doc.Revisions.Count,
            ["trackingOn"] = (bool)doc.TrackRevisions,
            ["headings"] = headings,
            ["headingsScanned"] = limit < total ? $"first {limit} of {total} paragraphs" : "all",
        };
    }
}
