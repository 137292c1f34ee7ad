using System;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

    private JsonNode Close(JsonObject a)
    {
        dynamic? d = Target(a, out var p); string n = d.Name;
        // PowerPoint reports Saved as an integer (msoTrue is -1), so it is compared with zero;
        // Excel and Word return a bool.
        bool saved = p == PowerPoint ? (int)d.Saved != 0 : (bool)d.Saved;
        // An unsaved document is closed only when discardChanges is passed as true; otherwise
        // nothing is closed and the caller gets the error.
        if (!saved && !B(a, "discardChanges")) throw new InvalidOperationException(n + " has unsaved changes; save it first or pass discardChanges true.");
        // The application is captured before closing because the document object cannot be used
        // afterwards.
        dynamic? app = d.Application;
        if (p == Excel) d.Close(false);
        else if (p == Word) d.Close(0);
        else { d.Saved = -1; d.Close(); }
        // Remaining open documents decide whether the app is quit; zero means nothing is left.
        int count = (int)(p == Excel ? app.Workbooks.Count : p == Word ? app.Documents.Count : app.Presentations.Count);
        office.QuitIfIdle(p, count);
        return new JsonObject { ["closed"] = n, ["discardedChanges"] = !saved };
    }

    private JsonObject ListDocuments(string progId, string label, Func<dynamic, dynamic> docs, Func<dynamic, bool> saved)
    {
        dynamic? app = office.App(progId, launch: false);
        var list = new JsonArray();
        if (app is not null)
        {
            dynamic items = docs(app);
            // Office collections are 1-based, hence the loop from 1 to Count.
            for (int i = 1; i <= (int)items.Count; i++) { dynamic d = items[i]; list.Add(new JsonObject { ["name"] = (string)d.Name, ["path"] = (string)d.FullName, ["saved"] = saved(d) }); }
        }
        return new JsonObject { ["app"] = label, ["running"] = app is not null, ["documents"] = list };
    }

    private sealed partial record Tool(string Name, string Description, JsonObject Schema, bool ReadOnly, Func<JsonObject, JsonNode> Run);
}
