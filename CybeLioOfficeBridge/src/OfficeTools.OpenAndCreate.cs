/*
 * Opens an existing Office file or creates a blank document through an Office application object
 * from office.App, returning a small JSON result. The file extension or the "app" argument picks
 * the Excel, Word or PowerPoint program ID, which then selects the collection to call.
 */
using System;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

internal sealed partial class OfficeTools
{
    /// <summary>
    /// Matching ignores case, so "Report.XLSX" maps to Excel; any other extension throws.
    /// </summary>
    private static string AppFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".xlsx" or ".xlsm" or ".xls" or ".csv" => Excel,
        ".docx" or ".docm" or ".doc" or ".rtf" => Word,
        ".pptx" or ".pptm" or ".ppt"           => PowerPoint,
        _ => throw new InvalidOperationException("Only Excel, Word and PowerPoint files can be opened.")
    };

    private JsonNode OpenFile(JsonObject a)
    {
        var path = Path.GetFullPath(S(a, "path"));
        if (!File.Exists(path)) throw new InvalidOperationException("File not found: " + path);
        var progId = AppFor(path);
        dynamic app = office.App(progId, visible: true, alert: true, ignoreRemoteRequests: true)!;
        dynamic doc = progId switch
        {
            Excel      => app.Workbooks.Open(path),
            Word       => app.Documents.Open(path),
            _          => app.Presentations.Open(path)
        };
        return new JsonObject { ["opened"] = (string)doc.Name, ["path"] = (string)doc.FullName };
    }

    private JsonNode CreateDocument(JsonObject a)
    {
        var appName = S(a, "app");
        // Visibility defaults to true only when the argument is absent, and the same flag turns
        // alerts on or off.
        var visible = a["visible"] == null || B(a, "visible");
        // Any name other than exactly "excel" or "word", including other casing, falls to
        // PowerPoint.
        var progId = appName switch
        {
            "excel" => Excel,
            "word" => Word,
            _ => PowerPoint
        };
        dynamic app = office.App(progId, visible: visible, alert: visible, ignoreRemoteRequests: true)!;
        dynamic doc = appName switch
        {
            "excel" => app.Workbooks.Add(),
            "word" => app.Documents.Add(Visible: visible),
            _ => app.Presentations.Add(visible ? -1 : 0)
        };
        return new JsonObject { ["created"] = (string)doc.Name, ["app"] = appName };
    }
}
