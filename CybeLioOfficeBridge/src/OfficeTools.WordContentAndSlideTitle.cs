/*
 * Reads a window of paragraphs from a Word document, returning each one's index, local style name
 * and text along with the document name and paragraph total; also reads a slide's title text.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

/// <summary>MCP tool definitions for the host bridge — all Office operations (full PowerPoint + Word via COM).</summary>
internal sealed partial class OfficeTools
{
    private JsonNode WordContent(JsonObject a)
    {
        dynamic doc = Document(a);

        dynamic paragraphs = doc.Paragraphs;
        int totalParas = paragraphs.Count;

        int from = I(a, "fromParagraph") ?? 1;
        // Count defaults to 50 but never exceeds MaxParagraphs; the start index is 1-based,
        // defaulting to the first paragraph.
        int count = Math.Min(I(a, "count") ?? 50, MaxParagraphs);

        var arr = new JsonArray();
        // Stops at the document end or after count items: from 48, count 50, total 60 yields
        // paragraphs 48 through 60.
        for (int i = from; i <= totalParas && i < from + count; i++)
        {
            dynamic para = paragraphs[i];
            arr.Add(new JsonObject
            {
                ["paragraph"] = i,
                ["style"] = (string)para.Style.NameLocal,
                ["text"] = ((string)para.Range.Text).TrimEnd('\r', '\u0007') // strip paragraph mark
            });
        }

        return new JsonObject
        {
            ["document"] = (string)doc.Name,
            ["totalParagraphs"] = totalParas,
            ["paragraphs"] = arr
        };
    }

    /// <summary>Extract a slide's title text (null if none).</summary>
    private static string? SlideTitle(dynamic slide)
    {
        try
        {
            // A zero HasTitle means no title placeholder; any COM failure below also yields null.
            if ((int)slide.Shapes.HasTitle == 0) return null;
            return (string)slide.Shapes.Title.TextFrame.TextRange.Text;
        }
        catch { return null; }
    }
}
