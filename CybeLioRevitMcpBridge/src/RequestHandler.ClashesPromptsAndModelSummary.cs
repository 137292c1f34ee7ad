/*
 * Request handlers on the partial RequestHandler class that read JSON arguments, query a Revit
 * Document or the UI application, and return anonymous objects for serialization. The two clash
 * checks test every pair of requested elements, one by axis-aligned box overlap and the other by
 * solid intersection after a box prefilter. The prompt and workflow handlers return text templates
 * or resource content, and the listing handlers page results with a clamped limit and offset. The
 * other handlers summarize the model, report capabilities, validate NURBS patch input and set the
 * UI selection. Bad input is rejected by throwing InvalidOperationException before any result is
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Tests each pair of element bounds and reports a clash when the overlap is positive on all
    /// three axes; overlap per axis is the smaller max minus the larger min, so x ranges [0,2] and
    /// [1,3] give min(2,3) - max(0,1) = 1, while boxes that only touch give 0 and are not reported.
    /// </summary>
    private static object CheckBoundingBoxClashes(Document document, JsonElement args)
    {
        // The 2 to 200 length check runs before duplicates are removed, so [5,5] passes but yields
        // a single id and no pairs to test.
        if (!args.TryGetProperty("elementIds", out var raw) || raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() < 2 || raw.GetArrayLength() > 200) throw new InvalidOperationException("elementIds must contain 2 to 200 elements.");
        long[] ids = raw.EnumerateArray().Select(item => item.GetInt64()).Distinct().ToArray();
        // A missing clearance defaults to 0; it is validated here and handed to BoundsCalculator,
        // which applies it when computing each element's bounds.
        double clearance = args.TryGetProperty("clearance", out var rawClearance) ? rawClearance.GetDouble() : 0;
        if (double.IsNaN(clearance) || double.IsInfinity(clearance) || clearance < 0 || clearance > 1000) throw new InvalidOperationException("clearance must be finite and between 0 and 1000.");
        var calculator = new BoundsCalculator { document = document, clearance = clearance };
        // Each distinct id is turned into a bounds record (id, Name, min, max) by the calculator
        // before any pair is compared.
        var elements = ids.Select(calculator.GetBounds).ToArray();
        var clashes = new List<object>();
        // Pairs with j > i test each unordered pair once; 200 ids means 200 * 199 / 2 = 19900
        // comparisons.
        for (int i = 0; i < elements.Length; i++)
            for (int j = i + 1; j < elements.Length; j++)
            {
                var first = elements[i]; var second = elements[j];
                double overlapX = Math.Min(first.max.X, second.max.X) - Math.Max(first.min.X, second.min.X);
                double overlapY = Math.Min(first.max.Y, second.max.Y) - Math.Max(first.min.Y, second.min.Y);
                double overlapZ = Math.Min(first.max.Z, second.max.Z) - Math.Max(first.min.Z, second.min.Z);
                // Volume is the product of the three overlaps, e.g. overlaps 1, 2 and 0.5 give 1.
                if (overlapX > 0 && overlapY > 0 && overlapZ > 0) clashes.Add(new { first = first.id, second = second.id, firstName = first.Name, secondName = second.Name, overlap = new[] { overlapX, overlapY, overlapZ }, volume = overlapX * overlapY * overlapZ });
            }
        // clashCount and truncated reflect every clash found, while the returned list is capped at
        // the first 500.
        return new { checkedCount = elements.Length, clearance, clashCount = clashes.Count, clashes = clashes.Take(500).ToArray(), truncated = clashes.Count > 500, method = "axis-aligned bounding-box precheck" };
    }

    /// <summary>
    /// The lower cap of 50 ids keeps the pairwise boolean work to at most 1225 pairs, each of which
    /// may intersect every solid of one element with every solid of the other.
    /// </summary>
    private static object CheckSolidClashes(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("elementIds", out var raw) || raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() < 2 || raw.GetArrayLength() > 50) throw new InvalidOperationException("elementIds must contain 2 to 50 elements for solid clash analysis.");
        // Any id that does not resolve to an element fails the whole request rather than being
        // skipped.
        var elements = raw.EnumerateArray().Select(item => item.GetInt64()).Distinct().Select(id => document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException($"Element {id} was not found.")).ToArray();
        // Boxes are read once per element so the pair loop can reuse them; a null box makes every
        // pair with that element be skipped.
        var boxes = elements.Select(item => item.get_BoundingBox(null)).ToArray();
        var solids = elements.Select(ReadSolids).ToArray();
        var clashes = new List<object>(); var errors = new List<object>();
        for (int i = 0; i < elements.Length; i++) for (int j = i+1; j < elements.Length; j++)
        {
            var firstBox = boxes[i]; var secondBox = boxes[j];
            // Pairs whose boxes are separated or only touch on any axis are skipped (the <=
            // comparisons), so only boxes with real overlap reach the costly boolean step.
            if (firstBox is null || secondBox is null || firstBox.Max.X <= secondBox.Min.X || secondBox.Max.X <= firstBox.Min.X || firstBox.Max.Y <= secondBox.Min.Y || secondBox.Max.Y <= firstBox.Min.Y || firstBox.Max.Z <= secondBox.Min.Z || secondBox.Max.Z <= firstBox.Min.Z) continue;
            try
            {
                // Sums the intersection volume over every combination of the two elements' solids;
                // an element with no solids contributes 0 for all its pairs.
                double volume = solids[i].SelectMany(first => solids[j].Select(second => BooleanOperationsUtils.ExecuteBooleanOperation(first, second, BooleanOperationsType.Intersect).Volume)).Sum();
                // Volumes at or below 0.000001 are not reported as clashes.
                if (volume > .000001) clashes.Add(new { first = elements[i].Id.Value, second = elements[j].Id.Value, firstName = elements[i].Name, secondName = elements[j].Name, overlapVolume = volume });
            }
            catch (Exception ex) { errors.Add(new { first = elements[i].Id.Value, second = elements[j].Id.Value, error = ex.Message }); }
        }
        // errorCount is the full number of failed pairs, while the errors list is capped at 100
        // entries.
        return new { checkedCount = elements.Length, clashCount = clashes.Count, clashes = clashes.Take(500).ToArray(), truncated = clashes.Count > 500, errorCount = errors.Count, errors = errors.Take(100).ToArray(), method = "solid boolean intersection after bounding-box prefilter" };
    }

    /// <summary>
    /// Builds a prompt result for one of four fixed names, inserting the Revit version, build and
    /// the caller's brief into the chosen template; any other name throws.
    /// </summary>
    private static object GetPrompt(Document document, string name, JsonElement args)
    {
        // A missing brief becomes null and is rejected by the next check along with blank or
        // over-long text.
        string? brief = args.TryGetProperty("brief", out var raw) ? raw.GetString() : null;
        if (string.IsNullOrWhiteSpace(brief) || brief.Length > 10000) throw new InvalidOperationException("Prompt argument 'brief' is required and must be at most 10000 characters.");
        string text = name switch
        {
            "generate-plan" => $"You are connected to Revit {document.Application.VersionNumber} ({document.Application.VersionBuild}). Generate a bounded architectural plan from this brief: {brief}\nFirst inspect the project and levels, then preview the mutation batch, request approval, execute, validate warnings/clashes/diff, and export a view or sheet.",
            "generate-organic-form" => $"You are connected to Revit {document.Application.VersionNumber} ({document.Application.VersionBuild}). Generate a bounded organic form from this brief: {brief}\nChoose the smallest suitable mesh/BRep/NURBS-solid/sweep/loft/revolve tool, preview first, validate topology, geometry and clashes, request approval, then assign an existing material and export a visual check.",
            "design-site" => $"You are connected to Revit {document.Application.VersionNumber} ({document.Application.VersionBuild}). Generate a bounded site design from this brief: {brief}\nInspect capabilities and levels, create or shape a Toposolid with capped points, preview grading/subdivision, request approval, validate and export documentation.",
            "generate-design-package" => $"You are connected to Revit {document.Application.VersionNumber} ({document.Application.VersionBuild}). Build a complete bounded AI Forum design package from this brief: {brief}\nFollow the full-design resource phases: inspect capabilities and levels/schemes; plan reference scaffolding; preview plan and organic/site geometry; request one explicit approval before the atomic mutation batch; validate warnings, clashes and document diff; then create section/elevation/3D/detail views, sheet/viewport documentation and visual/PDF exports. Keep all geometry and file operations bounded and report any unavailable Revit-version capability.",
            _ => throw new InvalidOperationException("Unknown prompt name."),
        };
        // The result is a description plus a single user-role message whose content is the
        // generated text.
        return new { description = "AI Forum Revit MCP workflow prompt: " + name, messages = new[] { new { role = "user", content = new { type = "text", text } } } };
    }

    /// <summary>
    /// Returns the workflow resource for one of four names by passing a built URI to ReadResource.
    /// </summary>
    private static object GetWorkflow(Document document, JsonElement args)
    {
        // GetProperty throws when workflow is absent; the value is trimmed and lower-cased, so "
        // Site-Design " is accepted as site-design.
        string workflow = args.GetProperty("workflow").GetString()?.Trim().ToLowerInvariant() ?? string.Empty;
        if (workflow is not ("plan-documentation" or "organic-form" or "site-design" or "full-design")) throw new InvalidOperationException("workflow must be plan-documentation, organic-form, site-design or full-design.");
        object content = ReadResource(document, "revit://workflow/" + workflow);
        // The same URI passed to ReadResource is echoed back so the caller can fetch it directly
        // later.
        return new { workflow, resourceUri = "revit://workflow/" + workflow, content };
    }

    /// <summary>
    /// Validates one NURBS face description and packs it into a NurbsPatch; the control point count
    /// in each direction is the knot count minus the degree minus one, so degree 3 with 8 knots
    /// gives 4 points.
    /// </summary>
    private static NurbsPatch ReadNurbsPatch(JsonElement rawFace, string name)
    {
        if (rawFace.ValueKind != JsonValueKind.Object) throw new InvalidOperationException(name + " must be an object.");
        int degreeU = rawFace.GetProperty("degreeU").GetInt32();
        int degreeV = rawFace.GetProperty("degreeV").GetInt32();
        if (degreeU is < 1 or > 5 || degreeV is < 1 or > 5) throw new InvalidOperationException(name + " degrees must be between 1 and 5.");
        // At least 2 * (degree + 1) knots are required, which for degree 3 means 8, and at most
        // 30.
        var knotsU = ReadFiniteNumbers(rawFace, "knotsU", 2 * (degreeU+1), 30);
        var knotsV = ReadFiniteNumbers(rawFace, "knotsV", 2 * (degreeV+1), 30);
        // Adjacent knots are compared pairwise, so repeated values such as 0,0,0,0 are allowed but
        // any decrease is rejected.
        if (knotsU.Zip(knotsU.Skip(1), (knot, nextKnot) => knot > nextKnot).Any(value => value) || knotsV.Zip(knotsV.Skip(1), (knot, nextKnot) => knot > nextKnot).Any(value => value)) throw new InvalidOperationException(name + " knot vectors must be monotonically non-decreasing.");
        int countU = knotsU.Count - degreeU - 1; int countV = knotsV.Count - degreeV - 1;
        // The control net is capped at 400 points in total, e.g. 20 by 20.
        if (countU <= degreeU || countV <= degreeV || countU * countV > 400) throw new InvalidOperationException(name + " control net is invalid or exceeds 400 points.");
        // controlPoints is a single flat array whose length must equal countU * countV.
        if (!rawFace.TryGetProperty("controlPoints", out var rawPoints) || rawPoints.ValueKind != JsonValueKind.Array || rawPoints.GetArrayLength() != countU * countV) throw new InvalidOperationException($"{name}.controlPoints must contain exactly {countU * countV} points.");
        var points = rawPoints.EnumerateArray().Select((point, index) => ReadPointValue(point, $"{name}.controlPoints[{index}]")).ToArray();
        // The weights array itself is passed as the parent, so ReadFiniteNumbers uses it directly
        // and requires exactly one weight per control point; without weights the patch gets null.
        var weights = rawFace.TryGetProperty("weights", out var rawWeights) ? ReadFiniteNumbers(rawWeights, name + ".weights", points.Length, points.Length) : null;
        if (weights != null && weights.Any(value => value <= 0)) throw new InvalidOperationException(name + ".weights must be positive.");
        // Only a JSON true reverses orientation; false, a missing key or any other value leaves it
        // unreversed.
        bool reversed = rawFace.TryGetProperty("reverseOrientation", out var rawReverse) && rawReverse.ValueKind == JsonValueKind.True;
        return new NurbsPatch(degreeU, degreeV, knotsU, knotsV, points, weights, reversed, countU, countV);
    }

    /// <summary>
    /// Reads a bounded list of doubles; when parent is an object it looks up key (throwing if
    /// absent), otherwise parent must itself be the array and key is used only in error messages.
    /// </summary>
    private static List<double> ReadFiniteNumbers(JsonElement parent, string key, int min, int max)
    {
        var raw = parent.ValueKind == JsonValueKind.Object ? parent.GetProperty(key) : parent;
        if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() < min || raw.GetArrayLength() > max) throw new InvalidOperationException($"{key} must contain {min} to {max} finite numbers.");
        var values = raw.EnumerateArray().Select(item => item.GetDouble()).ToList();
        // Every value must be finite and within plus or minus 1000000.
        if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1000000)) throw new InvalidOperationException(key + " contains a non-finite or out-of-range number.");
        return values;
    }

    /// <summary>
    /// Lists rebar bar types one page at a time, using the type returned by ResolveRebarBarType
    /// both for collection and for reflecting the diameter.
    /// </summary>
    private static object ListRebarTypes(Document document, JsonElement args)
    {
        Type barType = ResolveRebarBarType();
        // Limits are clamped to 1..200 (default 50) and offsets to 0..10000; a non-integer value
        // falls back to the default rather than failing.
        int limit = args.TryGetProperty("limit", out var rawLimit) && rawLimit.TryGetInt32(out int parsedLimit) ? Math.Clamp(parsedLimit, 1, 200) : 50;
        int offset = args.TryGetProperty("offset", out var rawOffset) && rawOffset.TryGetInt32(out int parsedOffset) ? Math.Clamp(parsedOffset, 0, 10000) : 0;
        // Sorting by name case-insensitively and then by id gives a stable order, so consecutive
        // pages do not overlap or skip types.
        var types = new FilteredElementCollector(document).OfClass(barType).Cast<Element>().OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.Id.Value).ToArray();
        // Taking limit + 1 items shows whether another page exists without returning the extra
        // item.
        var page = types.Skip(offset).Take(limit + 1).ToArray();
        var values = page.Take(limit).Select(type => new {
            id=type.Id.Value, name=type.Name,
            diameter=barType.GetProperty("BarNominalDiameter", BindingFlags.Instance | BindingFlags.Public)?.GetValue(type)
        }).ToArray();
        // nextOffset comes from the total sorted count, while truncated comes from the extra item;
        // both signal that more types remain.
        return new { types=values, offset, nextOffset=types.Length>offset+limit?(int?)(offset+limit):null, truncated=page.Length>limit };
    }

    private static object ListElements(Document document, JsonElement args)
    {
        int limit = args.TryGetProperty("limit", out var rawLimit) && rawLimit.TryGetInt32(out int parsedLimit)
            ? Math.Clamp(parsedLimit, 1, 200)
            : 50;
        int offset = args.TryGetProperty("offset", out var rawOffset) && rawOffset.TryGetInt32(out int parsedOffset)
            ? Math.Clamp(parsedOffset, 0, 10000)
            : 0;
        string? category = args.TryGetProperty("category", out var rawCategory) ? rawCategory.GetString() : null;
        // The collector excludes element types, and the category filter compares the category's
        // display name case-insensitively in memory, so uncategorized elements never match a
        // category.
        IEnumerable<Element> query = new FilteredElementCollector(document).WhereElementIsNotElementType();
        if (!string.IsNullOrWhiteSpace(category))
        {
            query = query.Where(element => string.Equals(element.Category?.Name, category, StringComparison.OrdinalIgnoreCase));
        }
        // With limit 50 and offset 0, up to 51 elements are read; if 51 come back, truncated is
        // true and nextOffset is 50.
        var page = query.Skip(offset).Take(limit + 1).ToArray();
        var elements = page
            .Take(limit)
            .Select(element => new
            {
                id = element.Id.Value,
                name = element.Name,
                category = element.Category?.Name,
                type = element.GetType().Name
            })
            .ToArray();
        bool truncated = page.Length > limit;
        // category is echoed as given, or null when no filter was requested.
        return new { elements, offset, nextOffset = truncated ? (int?)(offset + limit) : null, truncated, category };
    }

    /// <summary>
    /// Gathers whole-document counts in one pass over non-type elements plus separate collector
    /// counts for levels, views and rooms.
    /// </summary>
    private static object GetModelSummary(Document document, JsonElement args)
    {
        int limit = args.TryGetProperty("limit", out var rawLimit) && rawLimit.TryGetInt32(out int parsedLimit)
            ? Math.Clamp(parsedLimit, 1, 200)
            : 100;
        var categories = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int mutableElementCount = 0;
        foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType())
        {
            // Elements are counted before the category check, so mutableElementCount includes
            // elements with no category.
            mutableElementCount++;
            string? category = element.Category?.Name;
            if (string.IsNullOrWhiteSpace(category))
            {
                continue;
            }
            // GetValueOrDefault returns 0 for a new category, so its first element stores 1.
            categories[category] = categories.GetValueOrDefault(category) + 1;
        }
        // Categories are ordered by count descending with ties broken alphabetically, then cut to
        // limit; categoryCount still reports every category.
        object[] categoryCounts = categories.OrderByDescending(item => item.Value)
            .ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(item => new { category = item.Key, count = item.Value })
            .ToArray();
        IList<FailureMessage> warnings = document.GetWarnings();
        int levelCount = new FilteredElementCollector(document).OfClass(typeof(Level)).GetElementCount();
        int viewCount = new FilteredElementCollector(document).OfClass(typeof(View)).GetElementCount();
        int roomCount = new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .GetElementCount();
        // isReadOnly is true if either the document or its file is read-only.
        return new
        {
            title = document.Title,
            revitVersion = document.Application.VersionNumber,
            revitBuild = document.Application.VersionBuild,
            isFamily = document.IsFamilyDocument,
            isReadOnly = document.IsReadOnly || document.IsReadOnlyFile,
            mutableElementCount,
            categoryCount = categories.Count,
            elementCountByCategory = categoryCounts,
            elementCountsTruncated = categories.Count > limit,
            levelCount,
            viewCount,
            roomCount,
            warningCount = warnings.Count
        };
    }

    /// <summary>
    /// Reports static feature lists plus facts probed from the running Revit, including whether a
    /// Dynamo add-in assembly exists beside the loaded Revit API assembly.
    /// </summary>
    private static object GetCapabilities(Document document)
    {
        string revitVersion = document.Application.VersionNumber;
        string loadedAssemblyPath = typeof(Document).Assembly.Location;
        // The Dynamo path is built relative to the folder holding the loaded Document assembly.
        string dynamoPath = Path.Combine(Path.GetDirectoryName(loadedAssemblyPath) ?? string.Empty,
            "AddIns", "DynamoForRevit", "Revit", "DynamoRevitDS.dll");
        bool dynamoInstalled = File.Exists(dynamoPath);
        Version? dynamoVersion = ReadDynamoVersion(dynamoPath);
        // Dynamo scripting counts as available only when a version was read and it is at least
        // 4.2.1; a missing or unreadable assembly gives false.
        bool dynamoScriptingAvailable = dynamoVersion is not null && dynamoVersion >= new Version(4, 2, 1);
        // Only the exact version strings 2025, 2026 and 2027 count as a documented target.
        bool documentedRevit = revitVersion is "2025" or "2026" or "2027";
        return new
        {
            revitVersion,
            releaseTarget = "2027",
            revitBuild = document.Application.VersionBuild,
            loadedAssembly = Path.GetFileName(loadedAssemblyPath),
            loadedVersionIsDocumentedTarget = documentedRevit,
            isFamily = document.IsFamilyDocument,
            isReadOnly = document.IsReadOnly || document.IsReadOnlyFile,
            dynamo = new
            {
                installed = dynamoInstalled,
                addInVersion = dynamoVersion?.ToString(),
                assembly = dynamoInstalled ? Path.GetFileName(dynamoPath) : null,
                state = dynamoInstalled ? "approval-gated" : "unavailable"
            },
            dynamoMcp = new
            {
                available = dynamoScriptingAvailable,
                mode = dynamoScriptingAvailable ? "session-attached" : "unavailable",
                sessionAttached = dynamoScriptingAvailable,
                requiredDynamoVersion = "4.2.1",
                executablePath = (string?)null,
                note = "Autodesk documents DynamoMCP as available through an open Dynamo session; no standalone executable path is assumed."
            },
            geometry = new[] { "mesh", "brep", "nurbs-surface", "nurbs-solid", "extrusion", "blend", "swept", "spline-swept",
                "swept-blend", "loft", "revolve", "boolean", "toposolid", "terrain-shape", "subdivision" },
            familyGeometry = new[] { "inspect-loaded", "edit-loaded-extrusion", "place-loaded" },
            siteEngineering = SiteCapabilities(),
            exports = new[] { "floor-plans", "ceiling-plans", "structural-plans", "area-plans", "sections", "elevations",
                "3d-views", "detail-views", "callouts", "reference-callouts", "reference-sections", "section-box", "reference-planes",
                "sheets", "viewports", "grids", "dimensions", "tags", "text-notes",
                "pdf", "png", "schedule-csv", "ifc" },
            dwgOptionalModule = new []{"dwg"},
            interchange = new[] { "dwg", "dxf" },
            safety = new[] { "localhost-only", "bearer-token", "bounded-inputs", "approval-gated-mutations",
                "transaction-preview", "document-diff" }
        };
    }

    /// <summary>
    /// Replaces the active UI selection with the given ids after checking that every one exists, so
    /// a bad id leaves the current selection untouched.
    /// </summary>
    private static object SelectElements(UIApplication uiApplication, JsonElement args)
    {
        // The 1 to 200 limit applies to the raw array before duplicates are removed.
        if (!args.TryGetProperty("elementIds", out var raw) || raw.ValueKind != JsonValueKind.Array
            || raw.GetArrayLength() < 1 || raw.GetArrayLength() > 200)
        {
            throw new InvalidOperationException("elementIds must contain 1 to 200 elements.");
        }
        Document? document = uiApplication.ActiveUIDocument?.Document;
        if (document is null)
        {
            throw new InvalidOperationException("No active Revit document.");
        }
        // Duplicate ids are removed, so selectedCount may be smaller than the input length.
        ElementId[] ids = raw.EnumerateArray()
            .Select(item => new ElementId(item.GetInt64()))
            .Distinct()
            .ToArray();
        long[] missing = ids.Where(id => document.GetElement(id) is null).Select(id => id.Value).ToArray();
        if (missing.Length > 0)
        {
            // Only the first 20 missing ids are listed in the message.
            throw new InvalidOperationException("Elements were not found: " + string.Join(", ", missing.Take(20)) + ".");
        }
        // ActiveUIDocument is known to be non-null here because the document was read from it
        // above.
        uiApplication.ActiveUIDocument!.Selection.SetElementIds(ids);
        return new { selectedCount = ids.Length, elementIds = ids.Select(id => id.Value).ToArray() };
    }
}
