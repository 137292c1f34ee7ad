/*
 * Builds a JSON summary of an open presentation through late-bound calls, listing each slide's
 * layout, title, shape count and notes presence alongside the deck's name, path, saved state and
 * slide size in points.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode PptStructure(JsonObject a)
    {
        dynamic presentation = Presentation(a);
        var slides = new JsonArray();
        // The slide collection is indexed from 1, so i also serves as the reported slide number.
        for (int i = 1; i <= (int)presentation.Slides.Count; i++)
        {
            dynamic slide = presentation.Slides[i];
            slides.Add(new JsonObject
            {
                ["slide"] = i,
                ["layout"] = (string)slide.CustomLayout.Name,
                ["title"] = SlideTitle(slide),
                ["shapes"] = (int)slide.Shapes.Count,
                ["hasNotes"] = Notes(slide).Trim().Length > 0
            });
        }
        // Saved is compared with zero, so any nonzero value counts as saved.
        return new JsonObject { ["presentation"] = (string)presentation.Name, ["path"] = (string)presentation.FullName, ["saved"] = ((int)presentation.Saved) != 0, ["slideWidthPt"] = (double)presentation.PageSetup.SlideWidth, ["slideHeightPt"] = (double)presentation.PageSetup.SlideHeight, ["slides"] = slides };
    }
}
