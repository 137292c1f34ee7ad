using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace CybeLio.OfficeBridge;

internal sealed class OfficeTools
{
    // Pull the speaker-notes body out of a PowerPoint slide by scanning the
    // placeholders on its notes page for the body placeholder. Returns "" on
    // any failure so the enclosing loop can keep iterating slides.
    private static string Notes(object slide)
    {
        try
        {
            dynamic placeholders = ((dynamic)slide).NotesPage.Shapes.Placeholders;
            // Office collections are indexed from 1, so the loop runs from 1 through Count
            // inclusive.
            for (var i = 1; i <= (int)placeholders.Count; i++)
            {
                dynamic ph = placeholders[i];
                // Only the first placeholder of this type is returned; any later ones are ignored.
                if ((int)ph.PlaceholderFormat.Type == 2)
                {
                    return (string)ph.TextFrame.TextRange.Text;
                }
            }
        }
        catch
        {
        }
        // Also reached when no placeholder matches, so a slide without notes reads as "".
        return "";
    }
}
