/*
 * Read-only request handlers that turn Revit document state into plain anonymous objects for
 * serialization: the current selection, filtered element pages, single-element details, geometry
 * counts, triangle meshes, levels, worksets, worksharing status and linked models. Handlers read
 * optional limit and offset values from a JSON argument element, clamp them to fixed ranges, and
 * fall back to defaults when a value is absent or not an integer. QueryElements hands filtering
 * and paging to FindElements, and GetElementMesh gets its solids from ReadSolids. Paged lists
 * fetch one item past the limit to learn whether another page exists. No method here opens a
 * transaction or changes the model.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler
{
    /// <summary>
    /// An object with no members, which serializes as an empty JSON object.
    /// </summary>
    private static readonly object Empty = new { };

    /// <summary>
    /// The limit applies to selection IDs before they are resolved, and IDs that resolve to no
    /// element are dropped. So returnedCount can fall below both count and limit. For example, with
    /// 3 selected IDs of which one resolves to null, the result is count 3, returnedCount 2 and
    /// truncated true.
    /// </summary>
    private static object GetSelection(UIApplication uiApplication, JsonElement args)
    {
        // Unlike FindElements, this checks for a JSON object before TryGetProperty, which would
        // throw on a non-object value. Without a usable limit it falls back to 100.
        int limit = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("limit", out JsonElement rawLimit) && rawLimit.TryGetInt32(out int requestedLimit) ? Math.Clamp(requestedLimit, 1, 200) : 100;
        // Throws when no document is active, so callers get an error rather than an empty list.
        var uiDoc = uiApplication.ActiveUIDocument ?? throw new InvalidOperationException("No active Revit document.");
        Document document = uiDoc.Document;
        ElementId[] allIds = uiDoc.Selection.GetElementIds().ToArray();
        var page = allIds.Take(limit)
            .Select(id => document.GetElement(id))
            .Where(element => element is not null)
            .Select(element => new
            {
                elementId = element.Id.Value,
                category = element.Category?.Name,
                name = element.Name,
                typeName = document.GetElement(element.GetTypeId())?.Name,
                levelId = element.LevelId is { } elementLevelId && elementLevelId != ElementId.InvalidElementId ? elementLevelId.Value : (long?)null
            })
            .ToArray();
        return new { count = allIds.Length, returnedCount = page.Length, truncated = allIds.Length > page.Length, elements = page };
    }

    /// <summary>
    /// Returns one page from FindElements with type and level details for each element, plus the
    /// paging and scan fields copied from the query. typeFamilyName and typeName are null when the
    /// element's type does not resolve to an ElementType.
    /// </summary>
    private static object QueryElements(Document document, JsonElement args)
    {
        ElementQuery query = FindElements(document, args);
        return new
        {
            elements = query.Page.Select(element => new
            {
                elementId = element.Id.Value,
                name = element.Name,
                category = element.Category?.Name,
                kind = element.GetType().Name,
                typeFamilyName = document.GetElement(element.GetTypeId()) is ElementType elementType ? elementType.FamilyName : null,
                typeId = element.GetTypeId() == ElementId.InvalidElementId ? (long?)null : element.GetTypeId().Value,
                typeName = document.GetElement(element.GetTypeId()) is ElementType evaluatedType ? evaluatedType.Name : null,
                levelId = element.LevelId != ElementId.InvalidElementId ? element.LevelId.Value : (long?)null
            }).ToArray(),
            query.Offset,
            query.NextOffset,
            query.HasMore,
            query.ScannedCount,
            query.ScanTruncated,
            filters = query.Filters
        };
    }

    /// <summary>
    /// Unlike GetSelection, this calls TryGetProperty without checking for an object, so a
    /// non-object args throws. Every text filter is optional and is combined with AND. All matches
    /// are collected before paging, so an offset past the last match yields an empty page.
    /// </summary>
    private static ElementQuery FindElements(Document document, JsonElement args, int defaultLimit = 50, int maxLimit = 200)
    {
        int limit = args.TryGetProperty("limit", out JsonElement rawLimit) && rawLimit.TryGetInt32(out int requestedLimit) ? Math.Clamp(requestedLimit, 1, maxLimit) : defaultLimit;
        // Offsets are clamped to 0..10,000: for example, -5 becomes 0 and 20,000 becomes 10,000.
        int offset = args.TryGetProperty("offset", out JsonElement rawOffset) && rawOffset.TryGetInt32(out int requestedOffset) ? Math.Clamp(requestedOffset, 0, 10_000) : 0;
        string? category = ReadStringArgument("category", args);
        string? family = ReadStringArgument("familyName", args);
        string? typeName = ReadStringArgument("typeName", args);
        string? nameContains = ReadStringArgument("nameContains", args);
        string? parameterName = ReadStringArgument("parameterName", args);
        string? parameterContains = ReadStringArgument("parameterContains", args);
        // A levelId that is not a 64-bit integer is ignored, which leaves level unfiltered rather
        // than raising an error.
        long? levelId = args.TryGetProperty("levelId", out JsonElement rawLevelId) && rawLevelId.TryGetInt64(out long requestedLevelId) ? requestedLevelId : null;
        // Text filter lengths are checked before any element is scanned, so an over-long filter
        // fails without a scan.
        foreach (string? filter in new[] { category, family, typeName, nameContains, parameterName, parameterContains })
        {
            if (filter is not null && filter.Length > 200) throw new InvalidOperationException("Query text filters must be 200 characters or fewer.");
        }

        // Caps how many non-type elements are examined, whatever the number of matches.
        const int scanLimit = 50_000;
        var matches = new List<Element>();
        int scanned = 0;
        bool scanTruncated = false;
        foreach (Element element in new FilteredElementCollector(document).WhereElementIsNotElementType())
        {
            // The pre-increment makes the 50,001st element set scanned to 50,001 and stop the
            // scan; the Math.Min in the return reports this as 50,000.
            if (++scanned > scanLimit) { scanTruncated = true; break; }
            // Category, family and type comparisons are whole-string and case-insensitive. An
            // element with no category never matches when a category filter is given.
            if (category is not null && !string.Equals(element.Category?.Name, category, StringComparison.OrdinalIgnoreCase)) continue;
            if (levelId is not null && element.LevelId.Value != levelId.Value) continue;
            // The type is looked up only when the type ID is valid. A non-ElementType result
            // becomes null, so family and type filters then fail.
            ElementType? elementType = element.GetTypeId() == ElementId.InvalidElementId ? null : document.GetElement(element.GetTypeId()) as ElementType;
            string? evaluatedFamily = elementType?.FamilyName;
            if (family is not null && !string.Equals(evaluatedFamily, family, StringComparison.OrdinalIgnoreCase)) continue;
            if (typeName is not null && !string.Equals(elementType?.Name, typeName, StringComparison.OrdinalIgnoreCase)) continue;
            if (nameContains is not null && !element.Name.Contains(nameContains, StringComparison.OrdinalIgnoreCase)) continue;
            // parameterContains only takes effect together with parameterName. An element lacking
            // the named parameter, or having no value for it, is excluded even when no contains
            // text is given. The formatted value string is tried first, with the raw string value
            // as a fallback.
            if (parameterName is not null)
            {
                Parameter? parameter = element.LookupParameter(parameterName);
                string? value = parameter?.AsValueString() ?? parameter?.AsString();
                if (value is null || (parameterContains is not null && !value.Contains(parameterContains, StringComparison.OrdinalIgnoreCase))) continue;
            }
            matches.Add(element);
        }

        // Taking limit + 1 tells whether another page exists. For example, offset 0, limit 50 and
        // 51 matches give a page of 50 and nextOffset 50; exactly 50 matches give nextOffset null.
        Element[] pageWithSentinel = matches.Skip(offset).Take(limit + 1).ToArray();
        Element[] page = pageWithSentinel.Take(limit).ToArray();
        int? nextOffset = pageWithSentinel.Length > limit ? offset + limit : null;
        // hasMore is also true when the scan stopped at its cap, even if nextOffset is null,
        // because unscanned elements might still match.
        bool hasMore = pageWithSentinel.Length > limit | scanTruncated;
        return new ElementQuery(page, offset, nextOffset, hasMore, Math.Min(scanned, scanLimit), scanTruncated, new { category, familyName = family, typeName, nameContains, levelId, parameterName, parameterContains });
    }

    /// <summary>
    /// Collects solids with a volume above 1e-9, looking one level into geometry instances through
    /// their instance geometry. It throws when the element has no geometry.
    /// </summary>
    private static List<Solid> ReadSolids(Element element)
    {
        var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Medium };
        GeometryElement geometry = element.get_Geometry(options);
        if (geometry is null) throw new InvalidOperationException("Element has no readable geometry.");
        var solids = new List<Solid>();
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is Solid solid && solid.Volume > 1e-9) solids.Add(solid);
            else if (geometryObject is GeometryInstance instance)
                solids.AddRange(instance.GetInstanceGeometry().OfType<Solid>().Where(solid => solid.Volume > 1e-9));
            // The cap is checked only after each top-level object, so an instance can push the
            // total past 100. For example, 99 solids followed by an instance holding 5 solids
            // gives 104.
            if (solids.Count >= 100) break;
        }
        return solids;
    }

    /// <summary>
    /// elementId is required: GetProperty throws when it is missing, and GetInt64 throws when it is
    /// not an integer. Parameters are capped at SemanticParameterLimit, in the element's own
    /// parameter order.
    /// </summary>
    private static object GetElement(Document document, JsonElement args)
    {
        long id = args.GetProperty("elementId").GetInt64();
        Element element = document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException("Element was not found.");
        var typeId = element.GetTypeId();
        return new
        {
            elementId = id,
            name = element.Name,
            category = element.Category?.Name,
            kind = element.GetType().Name,
            typeId = typeId != ElementId.InvalidElementId ? typeId.Value : (long?)null,
            typeName = document.GetElement(typeId)?.Name,
            parameters = element.Parameters.Cast<Parameter>().Take(SemanticParameterLimit).Select(ParameterSummary).ToArray()
        };
    }

    /// <summary>
    /// Counts only top-level geometry objects. Geometry instances are counted but not expanded, so
    /// solids nested inside them add nothing to solidCount or solidVolume. A null view passed to
    /// get_BoundingBox requests the model bounding box, and a missing box is reported as null.
    /// </summary>
    private static object GetGeometrySummary(Document document, JsonElement args)
    {
        long id = args.GetProperty("elementId").GetInt64();
        Element element = document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException("Element was not found.");
        BoundingBoxXYZ bounds = element.get_BoundingBox(null);
        var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Medium };
        GeometryElement geometry = element.get_Geometry(options) ?? throw new InvalidOperationException("Element has no readable geometry.");
        // Only the first 5,000 top-level objects are counted. topLevelObjectsTruncated enumerates
        // the geometry a second time to see whether more exist.
        GeometryObject[] bounded = geometry.Take(5000).ToArray();
        Solid[] solids = bounded.OfType<Solid>().Where(solid => solid.Volume > 0).ToArray();
        Mesh[] meshes = bounded.OfType<Mesh>().ToArray();
        Curve[] curves = bounded.OfType<Curve>().ToArray();
        GeometryInstance[] instances = bounded.OfType<GeometryInstance>().ToArray();
        return new
        {
            elementId = id,
            kind = element.GetType().Name,
            geometryObjectCount = bounded.Length,
            topLevelObjectsTruncated = geometry.Skip(5000).Any(),
            solidCount = solids.Length,
            solidVolume = solids.Sum(solid => solid.Volume),
            meshCount = meshes.Length,
            meshTriangleCount = meshes.Sum(mesh => mesh.NumTriangles),
            curveCount = curves.Length,
            instanceCount = instances.Length,
            boundingBox = bounds is null ? null : new
            {
                min = new[] { bounds.Min.X, bounds.Min.Y, bounds.Min.Z },
                max = new[] { bounds.Max.X, bounds.Max.Y, bounds.Max.Z }
            }
        };
    }

    /// <summary>
    /// Triangulates every face of every solid from ReadSolids. Vertices are not shared, so each
    /// triangle appends three new vertices and vertexCount is always three times triangleCount. For
    /// example, two triangles give indices [0,1,2] and [3,4,5].
    /// </summary>
    private static object GetElementMesh(Document document, JsonElement args)
    {
        long id = args.GetProperty("elementId").GetInt64();
        // The Number check comes first because TryGetInt32 throws on non-numeric JSON values. A
        // string maxTriangles therefore falls back to 5,000.
        int maxTriangles = args.TryGetProperty("maxTriangles", out JsonElement rawMaxTriangles) && rawMaxTriangles.ValueKind == JsonValueKind.Number && rawMaxTriangles.TryGetInt32(out int requestedMaxTriangles) ? Math.Clamp(requestedMaxTriangles, 1, 10_000) : 5000;
        Element element = document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException("Element was not found.");
        List<Solid> solids = ReadSolids(element);
        var vertices = new List<double[]>();
        var triangles = new List<int[]>();
        bool truncated = false;
        foreach (Solid solid in solids)
        {
            foreach (Face face in solid.Faces)
            {
                Mesh faceMesh = face.Triangulate();
                for (int i = 0; i < faceMesh.NumTriangles; i++)
                {
                    // The cap is tested before a triangle is added, so truncated is set only when
                    // at least one triangle is left out. A mesh of exactly maxTriangles triangles
                    // reports truncated false.
                    if (triangles.Count >= maxTriangles) { truncated = true; break; }
                    MeshTriangle triangle = faceMesh.get_Triangle(i);
                    int[] indices = new int[3];
                    for (int corner = 0; corner < 3; corner++)
                    {
                        XYZ vertex = triangle.get_Vertex(corner);
                        indices[corner] = vertices.Count;
                        vertices.Add(new[] { vertex.X, vertex.Y, vertex.Z });
                    }
                    triangles.Add(indices);
                }
                // These flag checks carry the break out of the face loop and the solid loop.
                if (truncated) break;
            }
            if (truncated) break;
        }
        return new { elementId = id, name = element.Name, category = element.Category?.Name, vertices, triangles, vertexCount = vertices.Count, triangleCount = triangles.Count, maxTriangles, truncated };
    }

    /// <summary>
    /// Levels are ordered by elevation and only limit is honoured; there is no offset, so levels
    /// past the first page cannot be reached.
    /// </summary>
    private static object ListLevels(Document document, JsonElement args)
    {
        int limit = args.TryGetProperty("limit", out JsonElement rawLimit) && rawLimit.TryGetInt32(out int requestedLimit) ? Math.Clamp(requestedLimit, 1, 200) : 50;
        Level[] allLevels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(level => level.Elevation).ToArray();
        return new
        {
            levels = allLevels.Take(limit).Select(level => new
            {
                elementId = level.Id.Value,
                name = level.Name,
                elevation = level.Elevation
            }).ToArray(),
            truncated = allLevels.Length > limit
        };
    }

    /// <summary>
    /// User worksets are ordered by name so that offset paging stays stable between calls. Limit
    /// and offset are parsed before the worksharing check, but a non-workshared document always
    /// reports offset 0.
    /// </summary>
    private static object ListWorksets(Document document, JsonElement args)
    {
        int limit = args.TryGetProperty("limit", out JsonElement rawLimit) && rawLimit.TryGetInt32(out int requestedLimit) ? Math.Clamp(requestedLimit, 1, 200) : 50;
        int offset = args.TryGetProperty("offset", out JsonElement rawOffset) && rawOffset.TryGetInt32(out int requestedOffset) ? Math.Clamp(requestedOffset, 0, 10_000) : 0;
        if (!document.IsWorkshared) return new { isWorkshared = false, worksets = Array.Empty<object>(), offset = 0, nextOffset = (int?)null, truncated = false };
        Workset[] allWorksets = new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset).ToWorksets().OrderBy(workset => workset.Name).ToArray();
        // The extra workset fetched here only signals that another page exists; it is not
        // returned.
        Workset[] page = allWorksets.Skip(offset).Take(limit + 1).ToArray();
        bool hasMore = page.Length > limit;
        return new
        {
            isWorkshared = true,
            worksets = page.Take(limit).Select(workset => new
            {
                id = workset.Id.IntegerValue,
                name = workset.Name,
                kind = workset.Kind.ToString(),
                isOpen = workset.IsOpen
            }).ToArray(),
            offset,
            nextOffset = hasMore ? offset + limit : (int?)null,
            truncated = hasMore
        };
    }

    /// <summary>
    /// Reports worksharing state without any arguments. worksetCount and openWorksetCount cover
    /// every user workset, while the list holds at most the first 200 by name.
    /// hasWorksetTableAccessError is the literal false in both branches, and editabilityBasis is a
    /// fixed label for each branch.
    /// </summary>
    private static object GetWorksharingStatus(Document document)
    {
        if (!document.IsWorkshared)
        {
            return new
            {
                isWorkshared = false,
                isDetached = document.IsDetached,
                isReadOnly = document.IsReadOnly || document.IsReadOnlyFile,
                editabilityBasis = "not-applicable",
                hasWorksetTableAccessError = false
            };
        }

        Workset[] worksets = new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset).ToWorksets().ToArray();
        Workset[] page = worksets
            .OrderBy(workset => workset.Name)
            .Take(200)
            .ToArray();
        return new
        {
            isWorkshared = true,
            isDetached = document.IsDetached,
            isReadOnly = document.IsReadOnly || document.IsReadOnlyFile,
            userName = document.Application.Username,
            centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(document.GetWorksharingCentralModelPath()),
            centralGuid = document.WorksharingCentralGUID.ToString(),
            worksetCount = worksets.Length,
            openWorksetCount = worksets.Count(workset => workset.IsOpen),
            editabilityBasis = "read-only-status",
            hasWorksetTableAccessError = false,
            worksets = page.Select(workset => new
            {
                id = workset.Id.IntegerValue,
                name = workset.Name,
                isOpen = workset.IsOpen
            }).ToArray(),
            truncated = worksets.Length > 200
        };
    }

    /// <summary>
    /// Link instances are ordered by element ID so that offset paging stays stable. A link whose
    /// document is not loaded is reported with loaded false and with a null title and path.
    /// </summary>
    private static object ListLinkedDocuments(Document document, JsonElement args)
    {
        int limit = args.TryGetProperty("limit", out JsonElement rawLimit) && rawLimit.TryGetInt32(out int requestedLimit) ? Math.Clamp(requestedLimit, 1, 200) : 50;
        int offset = args.TryGetProperty("offset", out JsonElement rawOffset) && rawOffset.TryGetInt32(out int requestedOffset) ? Math.Clamp(requestedOffset, 0, 10_000) : 0;
        RevitLinkInstance[] allLinks = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().OrderBy(link => link.Id.Value).ToArray();
        RevitLinkInstance[] page = allLinks.Skip(offset).Take(limit + 1).ToArray();
        return new
        {
            links = page.Take(limit).Select(link =>
            {
                // GetLinkDocument gives null for an unloaded link, which is why every member read
                // from it uses null propagation.
                Document? linkedDocument = link.GetLinkDocument();
                var type = document.GetElement(link.GetTypeId()) as RevitLinkType;
                return new
                {
                    instanceId = link.Id.Value,
                    typeId = link.GetTypeId().Value,
                    typeName = type?.Name,
                    loaded = linkedDocument is not null,
                    title = linkedDocument?.Title,
                    path = linkedDocument?.PathName
                };
            }).ToArray(),
            offset,
            nextOffset = page.Length > limit ? offset + limit : (int?)null,
            truncated = page.Length > limit
        };
    }
}
