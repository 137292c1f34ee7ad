using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode SlideContent(JsonObject a)
    {
        dynamic p = Presentation(a);
        // COM collections are 1-based, so n equal to Slides.Count is the last slide.
        int n = I(a, "slide").Value; if (n < 1 || n > (int)p.Slides.Count) throw new InvalidOperationException("The presentation has " + (int)p.Slides.Count + " slides.");
        // Shapes are also indexed from 1.
        dynamic s = p.Slides[n]; var shapes = new JsonArray(); for (int j = 1; j <= (int)s.Shapes.Count; j++)
        {
            // A shape whose text frame is absent or unreadable still gets listed with "text" set
            // to null, because the exception is swallowed rather than dropping the shape.
            dynamic h = s.Shapes[j]; string? t = null; try { if ((int)h.HasTextFrame != 0 && (int)h.TextFrame.HasText != 0) t = (string)h.TextFrame.TextRange.Text; } catch { } shapes.Add(new JsonObject { ["name"] = (string)h.Name, ["type"] = (int)h.Type, ["left"] = (double)h.Left, ["top"] = (double)h.Top, ["width"] = (double)h.Width, ["height"] = (double)h.Height, ["text"] = t });
        }

        return new JsonObject { ["presentation"] = (string)p.Name, ["slide"] = n, ["layout"] = (string)s.CustomLayout.Name, ["shapes"] = shapes, ["notes"] = (JsonNode)Notes(s) };
    }
}
