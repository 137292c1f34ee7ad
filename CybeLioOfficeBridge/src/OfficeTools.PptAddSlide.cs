/*
 * Inserts a slide into a presentation through late-bound COM calls, then fills its title, body and
 * notes from optional JSON arguments and returns a summary of the result. The body goes into the
 * first placeholder whose type code is 2 or 7.
 */
using System;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    private JsonNode AddSlide(JsonObject a)
    {
        dynamic presentation = Presentation(a);
        int count = (int)presentation.Slides.Count;
        // Without a position the slide is appended: with 5 slides it defaults to 6, and the
        // accepted range is 1 to 6.
        int position = I(a, "position") ?? count + 1;
        if (position < 1 || position > count + 1) throw new InvalidOperationException($"Position can be 1 to {count + 1}.");
        dynamic layout = Layout(presentation, S(a, "layout"));
        dynamic slide = presentation.Slides.AddSlide(position, layout);
        var title = S(a, "title");
        if (title != null)
        {
            if ((int)slide.Shapes.HasTitle == 0) throw new InvalidOperationException("This layout has no title placeholder.");
            slide.Shapes.Title.TextFrame.TextRange.Text = title;
        }
        var body = S(a, "body");
        if (body != null)
        {
            dynamic target = null;
            dynamic placeholders = slide.Shapes.Placeholders;
            // Placeholders are indexed from 1. The loop stops at the first match.
            for (int index = 1; index <= (int)placeholders.Count && target == null; index++)
            {
                dynamic shape = placeholders[index];
                int kind = (int)shape.PlaceholderFormat.Type;
                if (kind is 2 or 7) target = shape;
            }
            if (target == null) throw new InvalidOperationException("This layout has no body placeholder.");
            // Normalizes line endings so both "a\r\nb" and "a\nb" become "a\rb", the paragraph
            // separator PowerPoint text ranges use.
            target.TextFrame.TextRange.Text = body.Replace("\r\n", "\r").Replace('\n', '\r');
        }
        var notes = S(a, "notes");
        if (notes != null) WriteNotes(slide, notes);
        Track(S(a, "presentation"), presentation);
        // The slide count is read again here, so it includes the new slide.
        return new JsonObject
        {
            ["presentation"] = (string)presentation.Name,
            ["slide"] = position,
            ["layout"] = (string)slide.CustomLayout.Name,
            ["title"] = SlideTitle(slide),
            ["slides"] = (int)presentation.Slides.Count
        };
    }
}
