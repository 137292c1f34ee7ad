/*
 * Reads one numbered slide of a presentation through late-bound calls and returns its layout name,
 * each shape's type, position, size and text, and its notes as JSON.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode SlideContent(JsonObject a)
    {
        dynamic presentation = Presentation(a);
        // Slide numbers are 1-based: with 5 slides, only 1 to 5 pass, and the error reports the
        // count.
        int n = I(a, "slide").Value; if (n < 1 || n > (int)presentation.Slides.Count) throw new InvalidOperationException("The presentation has " + (int)presentation.Slides.Count + " slides.");
        dynamic slide = presentation.Slides[n]; var shapes = new JsonArray(); for (int i = 1; i <= (int)slide.Shapes.Count; i++)
        {
            // Any failure while reading text leaves text null instead of aborting the slide, and
            // frames without text stay null.
            dynamic shape = slide.Shapes[i]; string? text = null; try { if ((int)shape.HasTextFrame != 0 && (int)shape.TextFrame.HasText != 0) text = (string)shape.TextFrame.TextRange.Text; } catch { } shapes.Add(new JsonObject { ["name"] = (string)shape.Name, ["type"] = (int)shape.Type, ["left"] = (double)shape.Left, ["top"] = (double)shape.Top, ["width"] = (double)shape.Width, ["height"] = (double)shape.Height, ["text"] = text });
        }

        return new JsonObject { ["presentation"] = (string)presentation.Name, ["slide"] = n, ["layout"] = (string)slide.CustomLayout.Name, ["shapes"] = shapes, ["notes"] = (JsonNode)Notes(slide) };
    }
}
