/*
 * Closes a target Office document, refusing unsaved work unless discardChanges is set, and lists
 * each running application's open documents through late-bound COM calls; after closing, the
 * remaining document count lets the office helper quit an idle application.
 */
using System;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

    private JsonNode Close(JsonObject a)
    {
        dynamic? doc = Target(a, out var progId); string name = doc.Name;
        // PowerPoint reports Saved as a tri-state integer, so any nonzero value counts as saved.
        bool saved = progId == PowerPoint ? (int)doc.Saved != 0 : (bool)doc.Saved;
        if (!saved && !B(a, "discardChanges")) throw new InvalidOperationException(name + " has unsaved changes; save it first or pass discardChanges true.");
        // The application is kept so its remaining documents can be counted after this one closes.
        dynamic? app = doc.Application;
        if (progId == Excel) doc.Close(false);
        else if (progId == Word) doc.Close(0);
        else { doc.Saved = -1; doc.Close(); }
        int count = (int)(progId == Excel ? app.Workbooks.Count : progId == Word ? app.Documents.Count : app.Presentations.Count);
        office.QuitIfIdle(progId, count);
        return new JsonObject { ["closed"] = name, ["discardedChanges"] = !saved };
    }

    private JsonObject ListDocuments(string progId, string label, Func<dynamic, dynamic> docs, Func<dynamic, bool> saved)
    {
        dynamic? app = office.App(progId, launch: false);
        var list = new JsonArray();
        if (app is not null)
        {
            dynamic items = docs(app);
            // Office collections are indexed from 1, so the loop runs 1 through Count.
            for (int i = 1; i <= (int)items.Count; i++) { dynamic d = items[i]; list.Add(new JsonObject { ["name"] = (string)d.Name, ["path"] = (string)d.FullName, ["saved"] = saved(d) }); }
        }
        return new JsonObject { ["app"] = label, ["running"] = app is not null, ["documents"] = list };
    }

    private sealed partial record Tool(string Name, string Description, JsonObject Schema, bool ReadOnly, Func<JsonObject, JsonNode> Run);
}
