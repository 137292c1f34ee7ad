/*
 * Sets one PowerPoint slide's speaker notes from a JSON request and returns the slide's notes
 * afterwards. SetNotes checks the 1-based slide number against the slide count, then WriteNotes
 * writes into the first notes-page placeholder whose type code is 2.
 */
using System;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

/// <summary>PowerPoint speaker notes: writing a slide's notes.</summary>
internal sealed partial class OfficeTools {
  private static void WriteNotes(dynamic slide, string notes) {
    dynamic placeholders = slide.NotesPage.Shapes.Placeholders;
    // Office collections are 1-based, so the loop runs from 1 through Count inclusive.
    for (int i = 1; i <= (int)placeholders.Count; i++) {
      dynamic shape = placeholders[i];
      if ((int)shape.PlaceholderFormat.Type == 2) {
        shape.TextFrame.TextRange.Text = notes;
        return;
      }
    }
    throw new InvalidOperationException("This slide's notes page has no notes placeholder.");
  }

  private JsonNode SetNotes(JsonObject a) {
    dynamic pres = Presentation(a);
    int n = (int)I(a, "slide");
    if (n < 1 || n > (int)pres.Slides.Count) throw new InvalidOperationException("The presentation has " + (int)pres.Slides.Count + " slides.");
    dynamic slide = pres.Slides[n];
    // A missing or null "notes" value clears the notes by writing an empty string.
    WriteNotes(slide, a["notes"]?.GetValue<string>() ?? "");
    return new JsonObject { ["presentation"] = (string)pres.Name, ["slide"] = n, ["notes"] = (JsonNode)Notes(slide) };
  }
}
