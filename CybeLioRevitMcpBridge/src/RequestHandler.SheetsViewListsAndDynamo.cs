/*
 * Turns JSON request arguments into Revit reads and edits on sheets, viewports, views, view
 * templates and schedules, reports details of chosen elements, and checks and runs Dynamo graphs
 * from one approved folder. Each handler validates its arguments first and throws
 * InvalidOperationException on bad input. The handlers that edit make their one change inside a
 * Transaction that is opened through StartCapturingFailures and closed through CommitOrExplain.
 * The template, schedule and sheet lists share one paging scheme: clamp limit and offset, sort,
 * then read one extra item to learn whether more remain. Running a graph reuses the path
 * resolution and preflight of validation, loads Dynamo by reflection with a process-wide assembly
 * resolver, and collects the element ids that DocumentChanged reports during the run.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using View = Autodesk.Revit.DB.View;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Rejects a sheet number already used by any sheet, compared case-insensitively so "a101"
    /// clashes with "A101". It then creates the sheet with an invalid title block id, which gives a
    /// sheet with no title block, and sets its number and name in the same transaction.
    /// </summary>
    private static object CreateSheet(Document document, JsonElement args)
    {
        // A missing property throws from GetProperty, and a non-string value throws from
        // GetString, so only a JSON null reaches the ?? branch.
        var sheetNumber = args.GetProperty("sheetNumber").GetString() ?? throw new InvalidOperationException("sheetNumber is required.");
        var sheetName = args.GetProperty("sheetName").GetString() ?? throw new InvalidOperationException("sheetName is required.");
        // Numbers must be 1 to 50 characters and names 1 to 200 characters, so an empty string
        // fails here. A line feed in either value is also rejected.
        if (sheetNumber.Length is < 1 or > 50 || sheetName.Length is < 1 or > 200 || sheetNumber.Contains('\n') || sheetName.Contains('\n'))
        {
            throw new InvalidOperationException("Sheet number/name is outside the allowed range.");
        }
        // The duplicate check runs before the transaction starts, so a clash never opens or rolls
        // back a transaction.
        var existing = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Any(sheet => string.Equals(sheet.SheetNumber, sheetNumber, StringComparison.OrdinalIgnoreCase));
        if (existing) throw new InvalidOperationException("A sheet with this number already exists.");
        using var transaction = new Transaction(document, "AI Forum MCP: create sheet");
        StartCapturingFailures(transaction);
        var sheet = ViewSheet.Create(document, ElementId.InvalidElementId);
        sheet.SheetNumber = sheetNumber;
        sheet.Name = sheetName;
        CommitOrExplain(transaction);
        // The number and name are read back from the sheet after the commit rather than echoed
        // from the request.
        return new { sheetId = sheet.Id.Value, sheet.SheetNumber, sheet.Name };
    }

    /// <summary>
    /// Places an existing view on a sheet at the given sheet-space point, with z fixed at 0. Every
    /// check runs before the transaction, so a rejected request leaves the document untouched.
    /// </summary>
    private static object PlaceViewport(Document document, JsonElement args)
    {
        double Number(JsonElement parent, string key) => parent.GetProperty(key).GetDouble();
        var sheetId = args.GetProperty("sheetId").GetInt64(); var viewId = args.GetProperty("viewId").GetInt64();
        if (document.GetElement(new ElementId(sheetId)) is not ViewSheet sheet) throw new InvalidOperationException("sheetId must reference a sheet.");
        if (document.GetElement(new ElementId(viewId)) is not View view) throw new InvalidOperationException("viewId must reference a view.");
        // Templates, sheets and schedules are refused before Viewport.Create is called.
        if (view.IsTemplate || view.ViewType is ViewType.DrawingSheet or ViewType.Schedule)
            throw new InvalidOperationException("This view type cannot be placed as a viewport.");
        var x = Number(args, "x"); var y = Number(args, "y");
        // The explicit NaN test is needed because Math.Abs(NaN) > 1_000_000 is false, so NaN would
        // otherwise pass the bound check.
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) || Math.Abs(x) > 1_000_000 || Math.Abs(y) > 1_000_000)
            throw new InvalidOperationException("Viewport point is outside the allowed finite range.");
        // Only this sheet's own placed views are checked here.
        if (sheet.GetAllPlacedViews().Contains(view.Id)) throw new InvalidOperationException("The view is already placed on this sheet.");
        using var transaction = new Transaction(document, "AI Forum MCP: place viewport");
        StartCapturingFailures(transaction);
        var viewport = Viewport.Create(document, sheet.Id, view.Id, new XYZ(x, y, 0));
        CommitOrExplain(transaction);
        return new { viewportId = viewport.Id.Value, sheetId = sheet.Id.Value, viewId = view.Id.Value, point = new[] { x, y } };
    }

    /// <summary>
    /// generatingLevelId is null when the active view has no GenLevel.
    /// </summary>
    private static object GetActiveView(Document document)
    {
        var view = document.ActiveView ?? throw new InvalidOperationException("The active Revit document has no active view.");
        return new { viewId = view.Id.Value, name = view.Name, viewType = view.ViewType.ToString(), isTemplate = view.IsTemplate, generatingLevelId = view.GenLevel?.Id.Value };
    }

    /// <summary>
    /// Needs the UI application because switching views is a UI action. RequestViewChange only asks
    /// Revit to change the view, so the reply describes the requested view, not a confirmed switch.
    /// </summary>
    private static object OpenView(UIApplication uiApplication, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var document = uiApplication.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No active Revit document.");
        if (document.GetElement(new ElementId(viewId)) is not View view)
            throw new InvalidOperationException("viewId must reference a Revit view.");
        if (view.IsTemplate) throw new InvalidOperationException("Template views cannot be opened.");
        // The null-forgiving operator holds because the previous statement already threw when
        // ActiveUIDocument was null.
        uiApplication.ActiveUIDocument!.RequestViewChange(view);
        return new { viewId = view.Id.Value, name = view.Name, viewType = view.ViewType.ToString() };
    }

    /// <summary>
    /// Returns one entry per requested id, in request order. An id with no valid element still
    /// produces an entry, with found = false and null details, instead of failing the whole
    /// request.
    /// </summary>
    private static object GetElementsDetails(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("elementIds", out var idsElement) || idsElement.ValueKind != JsonValueKind.Array || idsElement.GetArrayLength() is < 1 or > 100)
            throw new InvalidOperationException("elementIds must contain 1 to 100 element ids.");
        // The index is kept for error messages: for [5, 0] the error is "elementIds[1] must be a
        // positive integer". Fractions such as 1.5 and quoted numbers also fail TryGetInt64.
        var ids = idsElement.EnumerateArray().Select((rawId, index) =>
        {
            if (!rawId.TryGetInt64(out var id) || id < 1) throw new InvalidOperationException($"elementIds[{index}] must be a positive integer.");
            return id;
        }).ToArray();
        // A list such as [7, 7] is rejected outright rather than silently collapsed.
        if (ids.Distinct().Count() != ids.Length) throw new InvalidOperationException("elementIds must not contain duplicates.");
        var parameterNames = ReadParameterNames(args);

        var elements = ids.Select(id =>
        {
            var element = document.GetElement(new ElementId(id));
            // An element that is no longer a valid object is treated the same as an id with no
            // element.
            if (element?.IsValidObject != true) element = null;
            var found = element != null;
            var category = element?.Category;
            var typeId = element?.GetTypeId() ?? ElementId.InvalidElementId;
            var type = typeId == ElementId.InvalidElementId ? null : document.GetElement(typeId);
            var ownerViewId = element?.OwnerViewId ?? ElementId.InvalidElementId;
            var owner = ownerViewId == ElementId.InvalidElementId ? null : document.GetElement(ownerViewId);
            // Passing null asks for the model bounding box rather than one for a view. Elements
            // without one give null.
            var bounds = element?.get_BoundingBox(null);
            return new
            {
                id,
                uniqueId = element?.UniqueId,
                Name = element?.Name,
                categoryName = category?.Name,
                elementClass = element?.GetType().Name,
                typeId = typeId != ElementId.InvalidElementId ? typeId.Value : (long?)null,
                typeName = type is ElementType elementType ? elementType.FamilyName + " / " + elementType.Name : null,
                ownerViewId = owner != null ? owner.Id.Value : (long?)null,
                location = element == null ? null : ReadLocation(element.Location),
                boundingBox = bounds == null ? null : new { min = new[] { bounds.Min.X, bounds.Min.Y, bounds.Min.Z }, max = new[] { bounds.Max.X, bounds.Max.Y, bounds.Max.Z } },
                parameters = element == null || parameterNames.Count == 0 ? null : parameterNames.Select(name => document.ReadParameterValue(element, name)).ToArray(),
                found
            };
        }).ToArray();
        // requestedCount always equals the number of ids, because each id yields exactly one
        // entry.
        return new { elements, requestedCount = elements.Length, parameterNames = parameterNames.Count == 0 ? null : parameterNames.ToArray() };
    }


    /// <summary>
    /// Lists non-template views sorted by name, with no offset. The limit is clamped to 1..200 and
    /// defaults to 50: a limit of 0 becomes 1, 500 becomes 200, and a quoted "10" fails TryGetInt32
    /// and falls back to 50.
    /// </summary>
    private static object ListViews(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var rawLimit) && rawLimit.TryGetInt32(out var parsedLimit) ? Math.Clamp(parsedLimit, 1, 200) : 50;
        var fullViews = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(view => !view.IsTemplate).OrderBy(view => view.Name).ToArray();
        var views = fullViews.Take(limit).Select(view => new { viewId = view.Id.Value, name = view.Name, viewType = view.ViewType.ToString(), isTemplate = view.IsTemplate }).ToArray();
        return new { views, isTruncated = fullViews.Length > limit };
    }

    /// <summary>
    /// Pages through view templates sorted by name. Limit is clamped to 1..200 (default 50) and
    /// offset to 0..10,000 (default 0).
    /// </summary>
    private static object ListViewTemplates(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var rawLimit) && rawLimit.TryGetInt32(out var parsedLimit) ? Math.Clamp(parsedLimit, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out var rawOffset) && rawOffset.TryGetInt32(out var parsedOffset) ? Math.Clamp(parsedOffset, 0, 10_000) : 0;
        var ordered = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(view => view.IsTemplate).OrderBy(view => view.Name).ToArray();
        // One extra item is read to detect a further page. With 51 templates, offset 0 and limit
        // 50, the page holds 51 items, 50 are returned, and nextOffset is 50. With exactly 50
        // templates, nextOffset is null.
        var page = ordered.Skip(offset).Take(limit + 1).ToArray();
        var templates = page.Take(limit).Select(view => new { viewId = view.Id.Value, name = view.Name, viewType = view.ViewType.ToString() }).ToArray();
        var hasMore = page.Length > limit;
        return new { templates, offset, nextOffset = hasMore ? offset + limit : (int?)null, isTruncated = hasMore };
    }

    /// <summary>
    /// Checks that the view is a real non-template view and that the template really is a template,
    /// before opening the transaction.
    /// </summary>
    private static object ApplyViewTemplate(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64(); var templateId = args.GetProperty("templateId").GetInt64();
        if (document.GetElement(new ElementId(viewId)) is not View view) throw new InvalidOperationException("viewId must reference a Revit view.");
        if (view.IsTemplate) throw new InvalidOperationException("viewId must reference a non-template view.");
        if (document.GetElement(new ElementId(templateId)) is not View template || !template.IsTemplate) throw new InvalidOperationException("templateId must reference a Revit view template.");
        using var transaction = new Transaction(document, "AI Forum MCP: apply view template");
        StartCapturingFailures(transaction);
        view.ViewTemplateId = template.Id;
        CommitOrExplain(transaction);
        return new { viewId = view.Id.Value, templateId = template.Id.Value, templateName = template.Name };
    }

    /// <summary>
    /// Uses the same paging as the template list over non-template schedules. categoryId is null
    /// when the definition's CategoryId is invalid.
    /// </summary>
    private static object ListSchedules(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var rawLimit) && rawLimit.TryGetInt32(out var parsedLimit) ? Math.Clamp(parsedLimit, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out var rawOffset) && rawOffset.TryGetInt32(out var parsedOffset) ? Math.Clamp(parsedOffset, 0, 10_000) : 0;
        var ordered = new FilteredElementCollector(document).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(schedule => !schedule.IsTemplate).OrderBy(schedule => schedule.Name).ToArray();
        var page = ordered.Skip(offset).Take(limit + 1).ToArray();
        var schedules = page.Take(limit).Select(schedule => new { scheduleId = schedule.Id.Value, name = schedule.Name, fieldCount = schedule.Definition.GetFieldCount(), categoryId = schedule.Definition.CategoryId == ElementId.InvalidElementId ? (long?)null : schedule.Definition.CategoryId.Value, isMaterialTakeoff = schedule.Definition.IsMaterialTakeoff }).ToArray();
        var hasMore = page.Length > limit;
        return new { schedules, offset, nextOffset = hasMore ? offset + limit : (int?)null, isTruncated = hasMore };
    }


    /// <summary>
    /// Sorted by sheet number rather than name, with the same limit, offset and look-ahead paging
    /// as the template list.
    /// </summary>
    private static object ListSheets(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var rawLimit) && rawLimit.TryGetInt32(out var parsedLimit) ? Math.Clamp(parsedLimit, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out var rawOffset) && rawOffset.TryGetInt32(out var parsedOffset) ? Math.Clamp(parsedOffset, 0, 10_000) : 0;
        var ordered = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(sheet => sheet.SheetNumber).ToArray();
        var page = ordered.Skip(offset).Take(limit + 1).ToArray();
        var sheets = page.Take(limit).Select(sheet => new { sheetId = sheet.Id.Value, number = sheet.SheetNumber, name = sheet.Name, isPlaceholder = sheet.IsPlaceholder, placedViewCount = sheet.GetAllPlacedViews().Count }).ToArray();
        var hasMore = page.Length > limit;
        return new { sheets, offset, nextOffset = hasMore ? offset + limit : (int?)null, isTruncated = hasMore };
    }


    /// <summary>
    /// Reads the version from the file's assembly metadata. A missing file, or any exception while
    /// reading, gives null instead of an error.
    /// </summary>
    private static Version? ReadDynamoVersion(string path)
    {
        try { return File.Exists(path) ? System.Reflection.AssemblyName.GetAssemblyName(path).Version : null; }
        catch { return null; }
    }

    /// <summary>
    /// Preflight only, and nothing is executed. The file must exist inside the approved root, be at
    /// most 16 MiB (16 × 1024 × 1024 bytes), parse as JSON nested at most 64 levels, and have a
    /// top-level Nodes array of at most 50,000 entries. Every failure throws, and malformed JSON
    /// throws from JsonDocument.Parse, so structurallyValid is true whenever a result is returned.
    /// </summary>
    private static object ValidateDynamoGraph(Document document, JsonElement args)
    {
        var path = ResolveApprovedDynamoGraphPath(args);
        var file = new FileInfo(path);
        if (!file.Exists) throw new InvalidOperationException("The Dynamo graph was not found in the approved root.");
        if (file.Length > 16_777_216L) throw new InvalidOperationException("Dynamo graph exceeds the 16 MB preflight limit.");
        using var stream = File.OpenRead(path);
        using var json = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
        if (json.RootElement.ValueKind != JsonValueKind.Object ||
            !json.RootElement.TryGetProperty("Nodes", out var nodes) ||
            nodes.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("The file is not shaped like a Dynamo workspace: top-level Nodes array is required.");
        if (nodes.GetArrayLength() > 50_000) throw new InvalidOperationException("Dynamo graph exceeds the 50000-node preflight limit.");
        // Collects up to 200 distinct NodeType strings, ignoring case, so "CodeBlockNode" and
        // "codeblocknode" count once. Non-object nodes and blank types are skipped, and a NodeType
        // that is neither a string nor null throws from GetString.
        var nodeTypes = nodes.EnumerateArray()
            .Where(node => node.ValueKind == JsonValueKind.Object)
            .Select(node => node.TryGetProperty("NodeType", out var type) ? type.GetString() : null)
            .Where(type => !string.IsNullOrWhiteSpace(type))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToArray();
        // nodeCount counts every array entry, including entries that are not objects and were
        // skipped above.
        return new { structurallyValid = true, fileName = Path.GetFileName(path), filePath = path, byteLength = file.Length, nodeCount = nodes.GetArrayLength(), nodeTypes, executionPolicy = "preflight-only" };
    }

    /// <summary>
    /// Turns a bare .dyn file name into a full path under the folder named by the environment
    /// variable. It throws if the variable is unset, if the folder is missing, or if the name is
    /// unsuitable.
    /// </summary>
    private static string ResolveApprovedDynamoGraphPath(JsonElement args)
    {
        var rootText = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_DYNAMO_ROOT");
        if (string.IsNullOrWhiteSpace(rootText)) throw new InvalidOperationException("Set AI_FORUM_REVIT_DYNAMO_ROOT to an approved Dynamo graph directory before using graph tools.");
        var approvedRoot = Path.GetFullPath(rootText);
        if (!Directory.Exists(approvedRoot)) throw new InvalidOperationException("AI_FORUM_REVIT_DYNAMO_ROOT does not exist.");
        var fileName = args.GetProperty("fileName").GetString();
        // Path.GetFileName(fileName) != fileName rejects any name with a directory part, such as
        // "sub/a.dyn" or "../a.dyn". The name must also be at most 200 characters, contain no
        // invalid file name characters, and end in .dyn in any case.
        if (string.IsNullOrWhiteSpace(fileName) || fileName.Length > 200 ||
            Path.GetFileName(fileName) != fileName ||
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !fileName.EndsWith(".dyn", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("fileName must be a single .dyn file name without path segments.");
        // The containment test is repeated on the normalised path. With root C:\graphs and name
        // "a.dyn", the relative path is "a.dyn" and passes. A relative path starting with ".." or
        // rooted elsewhere is refused.
        var graphPath = Path.GetFullPath(Path.Combine(approvedRoot, fileName));
        var relative = Path.GetRelativePath(approvedRoot, graphPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) throw new InvalidOperationException("Graph path escapes the approved Dynamo root.");
        return graphPath;
    }

    /// <summary>
    /// Runs a graph through Dynamo for Revit by reflection and reports the element ids that were
    /// added, modified or deleted while it ran.
    /// </summary>
    private static object RunDynamoGraph(UIApplication uiApplication, Document document, JsonElement args)
    {
        var graphPath = ResolveApprovedDynamoGraphPath(args);
        ValidateDynamoGraph(document, args); // Agent-supplied JSON content is never run without a successful preflight.
        // Automatic run is the default. Only an explicit JSON true dryRun turns it off (the graph is
        // opened in manual run mode), so a missing property, null or a string "true" all still run.
        var runAutomatically = !args.TryGetProperty("dryRun", out var rawRun) || rawRun.ValueKind != JsonValueKind.True;
        // Filled by the local DocumentChanged handler below. Sets keep each id once even when it
        // changes in several transactions.
        var added = new HashSet<long>(); var modified = new HashSet<long>(); var deleted = new HashSet<long>();

        // Dynamo for Revit is found relative to the folder that holds the Revit API assembly, at
        // AddIns\DynamoForRevit\Revit\DynamoRevitDS.dll.
        var revitRoot = Path.GetDirectoryName(typeof(Document).Assembly.Location) ?? string.Empty;
        var addInRoot = Path.Combine(revitRoot, "AddIns", "DynamoForRevit");
        var assemblyPath = Path.Combine(addInRoot, "Revit", "DynamoRevitDS.dll");
        if (!File.Exists(assemblyPath)) throw new InvalidOperationException("The installed Revit version does not expose its bundled DynamoRevitDS.dll.");
        // The resolver must be in place before LoadFrom, so that Dynamo's dependent assemblies can
        // be found in its own folders.
        ResolveDynamoAssemblies(addInRoot);

        var assembly = System.Reflection.Assembly.LoadFrom(assemblyPath);
        var commandType = assembly.GetType("Dynamo.Applications.DynamoRevitCommandData") ?? throw new InvalidOperationException("DynamoRevitCommandData was not found in the installed Dynamo build.");
        var commandRunnerType = assembly.GetType("Dynamo.Applications.DynamoRevit") ?? throw new InvalidOperationException("DynamoRevit was not found in the installed Dynamo build.");
        var commandData = Activator.CreateInstance(commandType) ?? throw new InvalidOperationException("Dynamo command data could not be created.");
        commandType.GetProperty("Application")?.SetValue(commandData, uiApplication);
        // Journal settings for the run. The graph path comes from the resolved approved path, and
        // dynForceManualRun is "true" only when runAutomatically is false.
        commandType.GetProperty("JournalData")?.SetValue(commandData, new Dictionary<string, string>
        {
            ["dynShowUI"] = "false", ["dynAutomation"] = "true", ["dynPath"] = graphPath, ["dynPathExecute"] = "true",
            ["dynForceManualRun"] = runAutomatically ? "false" : "true", ["dynModelShutDown"] = "true"
        });

        // Captures the three sets declared above, so every transaction committed during the run
        // adds its ids to them.
        void CaptureSpecificModifications(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs eventArgs)
        {
            foreach (var id in eventArgs.GetAddedElementIds()) added.Add(id.Value);
            foreach (var id in eventArgs.GetModifiedElementIds()) modified.Add(id.Value);
            foreach (var id in eventArgs.GetDeletedElementIds()) deleted.Add(id.Value);
        }
        // Subscribed just before the command and removed in finally, so the handler never outlives
        // this call even when Invoke throws. Invoke wraps the command's own exceptions in
        // TargetInvocationException.
        document.Application.DocumentChanged += CaptureSpecificModifications;
        try
        {
            var runner = Activator.CreateInstance(commandRunnerType) ?? throw new InvalidOperationException("Dynamo command could not be created.");
            var executeMethod = commandRunnerType.GetMethod("ExecuteCommand", [commandType]) ?? throw new InvalidOperationException("The installed Dynamo build does not expose ExecuteCommand(DynamoRevitCommandData).");
            var result = executeMethod.Invoke(runner, [commandData]);
            // Each id list is cut to 5,000 entries, and HashSet gives no particular order.
            // changeCapturesTruncated is set when any set holds 5,000 or more ids.
            return new { success = true, executionAdapter = "dynamo-unofficial-reflection", commandResultType = result?.ToString(), ranAutomatically = runAutomatically, addedElementIds = added.Take(5_000).ToArray(), modifiedElementIds = modified.Take(5_000).ToArray(), deletedElementIds = deleted.Take(5_000).ToArray(), changeCapturesTruncated = added.Count >= 5_000 || modified.Count >= 5_000 || deleted.Count >= 5_000 };
        }
        finally { document.Application.DocumentChanged -= CaptureSpecificModifications; }
    }

    /// <summary>
    /// Adds the Dynamo root and its Revit subfolder to the shared probe list on every call, but
    /// registers the AssemblyResolve handler only once per process. DynamoResolverRegistered,
    /// checked under DynamoResolverLock, is what limits it to one registration.
    /// </summary>
    private static void ResolveDynamoAssemblies(string dynamoRoot)
    {
        lock (DynamoResolverLock)
        {
            DynamoProbeDirectories.Add(dynamoRoot);
            DynamoProbeDirectories.Add(Path.Combine(dynamoRoot, "Revit"));
            if (DynamoResolverRegistered) return;
            AppDomain.CurrentDomain.AssemblyResolve += (_, eventArgs) =>
            {
                // Only the simple name is used, so "Foo.Bar, Culture=neutral" is probed as
                // Foo.Bar.dll in each folder, ignoring version and culture.
                var name = new System.Reflection.AssemblyName(eventArgs.Name).Name;
                if (string.IsNullOrWhiteSpace(name)) return null;
                lock (DynamoResolverLock)
                {
                    // The first folder that has the file wins. Returning null lets other
                    // resolvers, or the normal load failure, take over.
                    foreach (var directory in DynamoProbeDirectories)
                    {
                        var candidate = Path.Combine(directory, name + ".dll");
                        if (File.Exists(candidate)) return System.Reflection.Assembly.LoadFrom(candidate);
                    }
                }
                return null;
            };
            DynamoResolverRegistered = true;
        }
    }

    /// <summary>
    /// Raw internal feet, as in the element detail snapshot; other location kinds give null.
    /// </summary>
    private static object? ReadLocation(Location? location) => location switch
    {
        LocationPoint point => new PointLocation<string, double[]>("point", new[] { point.Point.X, point.Point.Y, point.Point.Z }),
        LocationCurve { Curve: { } curve } => new CurveLocation<string, double[], double[]>("curve",
            new[] { curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y, curve.GetEndPoint(0).Z },
            new[] { curve.GetEndPoint(1).X, curve.GetEndPoint(1).Y, curve.GetEndPoint(1).Z }),
        _ => null
    };
}

/// <summary>
/// Holds the by-name parameter lookup used for element details. LookupParameter returns the first
/// matching parameter, so when two parameters share a name only one is reported.
/// </summary>
internal static class ParameterValueExtensions
{
    /// <summary>
    /// One named parameter of an element, summarised as the element's parameter list reports it; a
    /// missing parameter gives found = false.
    /// </summary>
    internal static object ReadParameterValue(this Document document, Element element, string name) =>
        element.LookupParameter(name) is { } parameter ? RequestHandler.ParameterSummary(parameter) : new { name, found = false };
}
