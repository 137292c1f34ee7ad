namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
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

/// <summary>
/// The bridge program: MCP on stdin/stdout (UTF-8) until stdin closes, then the apps the bridge
/// started are quit when nothing is left open in them.
/// </summary>
internal static class Program
{
    private static async Task Main()
    {
        var utf8 = new System.Text.UTF8Encoding(false);
        using var input = new StreamReader(Console.OpenStandardInput(), utf8);
        using var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
        var office = new ComWorker();
        try { await Mcp.ServeAsync(input, output, new OfficeTools(office)); }
        finally
        {
            office.QuitStartedApps();
            office.Dispose();
        }
    }
}
