/*
 * Provides read-only listing handlers and one relationship query over a Revit document. Each
 * listing handler reads a page size (`limit` or `maxTypes`) and an `offset` from the JSON
 * arguments and clamps both. It gathers elements with a FilteredElementCollector and keeps up to
 * limit+1 items after the offset; the extra item only signals that another page exists. It then
 * returns the page with `offset`, `nextOffset` and `hasMore`. ReadSpatialPlacements validates a
 * caller-supplied placement array into tuples. ModelGetRelationships builds a graph centred on one
 * element through SceneGraphBuilder and the room-scanning helpers, then returns its nodes, sorted
 * edges and warnings.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Materials are sorted by name with the default string comparer before paging, so page
    /// boundaries stay stable between calls on an unchanged model. A valid colour becomes an
    /// uppercase hex string, for example red 255, green 128, blue 0 gives "#FF8000". An invalid
    /// appearance asset id is reported as null, not as a number.
    /// </summary>
    private static object ListMaterials(Document document, JsonElement args)
    {
        // A missing or non-integer limit falls back to 50; an integer limit is
        // clamped to 1..200, so 0 becomes 1 and 500 becomes 200.
        var limit = args.TryGetProperty("limit", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200)
            : 50;
        // The offset is clamped the same way: a missing or non-integer value gives 0, -5 becomes 0
        // and 20000 becomes 10000.
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000)
            : 0;
        var materials = new FilteredElementCollector(document)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .OrderBy(material => material.Name)
            .ToArray();
        // Taking one item beyond the limit detects a further page without counting everything.
        // With 120 materials, offset 100 and limit 50, only 20 come back, so hasMore is false and
        // nextOffset is null.
        var selected = materials.Skip(offset).Take(limit + 1).ToArray();
        var page = selected.Take(limit).Select(material => new
        {
            id = material.Id.Value,
            name = material.Name,
            materialClass = material.MaterialClass,
            category = material.MaterialCategory,
            revitColor = material.Color.IsValid
                ? $"#{material.Color.Red:X2}{material.Color.Green:X2}{material.Color.Blue:X2}"
                : null,
            transparency = material.Transparency,
            smoothness = material.Smoothness,
            shininess = material.Shininess,
            appearanceAssetId = material.AppearanceAssetId == ElementId.InvalidElementId
                ? (long?)null
                : material.AppearanceAssetId.Value
        }).ToArray();
        var hasMore = selected.Length > limit;
        // nextOffset is offset plus limit, so offset 0 with limit 50 points the caller at 50.
        return new { materials = page, offset, nextOffset = hasMore ? (int?)(offset + limit) : null, hasMore };
    }

    /// <summary>
    /// Area schemes are paged in collector order with no sorting, so page contents depend on the
    /// order Revit enumerates them.
    /// </summary>
    private static object ListAreaSchemes(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200)
            : 50;
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000)
            : 0;
        var schemes = new FilteredElementCollector(document)
            .OfClass(typeof(AreaScheme))
            .Cast<AreaScheme>()
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        var page = schemes.Take(limit).Select(scheme => new { elementId = scheme.Id.Value, name = scheme.Name })
            .ToArray();
        var hasMore = schemes.Length > limit;
        return new { areaSchemes = page, offset, nextOffset = hasMore ? (int?)(offset + limit) : null, hasMore };
    }

    /// <summary>
    /// Rooms are non-type elements of the rooms category, paged in collector order without sorting.
    /// </summary>
    private static object ListRooms(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200)
            : 50;
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000)
            : 0;
        var rooms = new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .Cast<Room>()
            .ToArray()
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        var page = rooms.Take(limit).Select(room =>
        {
            // A room without a point location is reported at (0, 0, 0), so a zero point does not
            // by itself mean the room sits at the origin.
            var location = room.Location as LocationPoint;
            var point = location?.Point ?? XYZ.Zero;
            return new
            {
                elementId = room.Id.Value,
                name = room.Name,
                number = room.Number,
                area = room.Area,
                levelId = room.LevelId.Value,
                point = new[] { point.X, point.Y, point.Z }
            };
        }).ToArray();
        var hasMore = rooms.Length > limit;
        return new { rooms = page, offset, nextOffset = hasMore ? (int?)(offset + limit) : null, hasMore };
    }

    /// <summary>
    /// The kind is trimmed and lower-cased, so " Room " is accepted as "room". A JSON null kind
    /// reads as null and lists all three categories. A non-string kind makes GetString throw.
    /// </summary>
    private static object ListSpatialElements(Document document, JsonElement args)
    {
        // An absent kind lists rooms, spaces and areas together, in that order.
        var kind = args.TryGetProperty("kind", out var requestedKind)
            ? requestedKind.GetString()?.Trim().ToLowerInvariant()
            : null;
        if (kind != null && kind is not ("room" or "space" or "area"))
            throw new InvalidOperationException("kind must be room, space or area.");
        var limit = args.TryGetProperty("maxTypes", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000) : 0;
        // Categories are concatenated before paging, so the offset counts across the combined
        // sequence. With 30 rooms and offset 25, the page starts with the last 5 rooms and
        // continues into spaces.
        BuiltInCategory[] categories = kind switch
        {
            "room" => [BuiltInCategory.OST_Rooms],
            "space" => [BuiltInCategory.OST_MEPSpaces],
            "area" => [BuiltInCategory.OST_Areas],
            _ => [BuiltInCategory.OST_Rooms, BuiltInCategory.OST_MEPSpaces, BuiltInCategory.OST_Areas]
        };
        var collector = new SpatialElementCollector { document = document };
        var elements = categories.SelectMany(collector.CollectSpatialElements).Skip(offset).Take(limit + 1).ToArray();
        // Only the kept page is mapped to records. The normalized kind, null when absent, is
        // echoed in the response.
        var page = elements.Take(limit).Select(StatelessLambdas.Default.ToSpatialRecord).ToArray();
        var hasMore = elements.Length > limit;
        return new { spatialElements = page, offset, nextOffset = hasMore ? (int?)(offset + limit) : null, hasMore, kind };
    }

    /// <summary>
    /// Validates the whole placement array eagerly through ToList, so any bad entry throws before
    /// the caller acts on the earlier ones. elementName only shapes the error message. A missing x
    /// or y makes GetProperty throw, and a non-numeric one makes GetDouble throw.
    /// </summary>
    private static List<(double X, double Y, string? Name, string? Number)> ReadSpatialPlacements(
        JsonElement args, string elementName)
    {
        if (!args.TryGetProperty("placements", out var placements) || placements.ValueKind != JsonValueKind.Array || placements.GetArrayLength() is < 1 or > 200)
            throw new InvalidOperationException("placements must contain 1 to 200 " + elementName + " placements.");
        return placements.EnumerateArray().Select((placement, index) =>
        {
            if (placement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException($"placements[{index}] must be an object.");
            var x = placement.GetProperty("x").GetDouble();
            var y = placement.GetProperty("y").GetDouble();
            var name = placement.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : null;
            var number = placement.TryGetProperty("number", out var numberElement) ? numberElement.GetString() : null;
            // Each coordinate must be finite and within ±1,000,000. For example, x = 1000000.5 is
            // rejected.
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) ||
                Math.Abs(x) > 1000000.0 || Math.Abs(y) > 1000000.0)
                throw new InvalidOperationException($"placements[{index}] point is outside the allowed finite range.");
            // Name is capped at 200 characters and number at 50. A newline in
            // either is rejected.
            if ((name != null && name.Length > 200) || (number != null && number.Length > 50) ||
                name?.Contains('\n') == true || number?.Contains('\n') == true)
                throw new InvalidOperationException($"placements[{index}] name/number is outside the allowed range.");
            // Whitespace-only names and numbers become null. Other values are kept untrimmed, so "
            // A " stays " A ".
            return (x, y, string.IsNullOrWhiteSpace(name) ? null : name, string.IsNullOrWhiteSpace(number) ? null : number);
        }).ToList();
    }

    /// <summary>
    /// With no kind, the three type collectors are concatenated, then sorted case-insensitively by
    /// CLR class name and then by type name. Class-name order puts ceiling types before floor types
    /// before roof types.
    /// </summary>
    private static object ListBuildingTypes(Document document, JsonElement args)
    {
        var kind = args.TryGetProperty("kind", out var requestedKind)
            ? requestedKind.GetString()?.Trim().ToLowerInvariant()
            : null;
        if (kind != null && kind is not ("floor" or "ceiling" or "roof"))
            throw new InvalidOperationException("kind must be floor, ceiling or roof.");
        var limit = args.TryGetProperty("maxTypes", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000) : 0;
        var elementTypes = kind switch
        {
            "floor" => new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<Element>(),
            "ceiling" => new FilteredElementCollector(document).OfClass(typeof(CeilingType)).Cast<Element>(),
            "roof" => new FilteredElementCollector(document).OfClass(typeof(RoofType)).Cast<Element>(),
            _ => new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<Element>()
                .Concat(new FilteredElementCollector(document).OfClass(typeof(CeilingType)).Cast<Element>())
                .Concat(new FilteredElementCollector(document).OfClass(typeof(RoofType)).Cast<Element>())
        };
        var types = elementTypes
            .OrderBy(type => type.GetType().Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        var page = types.Take(limit).Select(type => new
        {
            elementId = type.Id.Value,
            name = type.Name,
            kind = type is FloorType ? "floor" : type is CeilingType ? "ceiling" : "roof",
            category = type.GetType().Name
        }).ToArray();
        var hasMore = types.Length > limit;
        return new { types = page, offset, nextOffset = hasMore ? (int?)(offset + limit) : null, hasMore, kind };
    }

    /// <summary>
    /// Lists element types of T under a caller-chosen key. That key is why the result is a
    /// dictionary instead of an anonymous object. Sorting by case-insensitive name and then by id
    /// gives duplicate names a fixed order, so paging never swaps them. kind carries the family
    /// name.
    /// </summary>
    private static object ListTypesOf<T>(Document document, JsonElement args, string resultName) where T : ElementType
    {
        var limit = args.TryGetProperty("limit", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000)
            : 0;
        var types = new FilteredElementCollector(document)
            .OfClass(typeof(T))
            .Cast<T>()
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.Id.Value)
            .ToArray()
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        var page = types.Take(limit).Select(type => new
        {
            elementId = type.Id.Value,
            name = type.Name,
            kind = type.FamilyName
        }).ToArray();
        var hasMore = types.Length > limit;
        return new Dictionary<string, object?>
        {
            [resultName] = page,
            ["offset"] = offset,
            ["nextOffset"] = hasMore ? offset + limit : null,
            ["hasMore"] = hasMore
        };
    }

    /// <summary>
    /// The optional nameContains filter is a case-insensitive substring match applied before
    /// paging, so offsets count only matching wall types. An empty string matches every type. A
    /// JSON null means no filter. Values longer than 200 characters are rejected before any
    /// collection happens.
    /// </summary>
    private static object ListWallTypes(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000)
            : 0;
        var nameContains = args.TryGetProperty("nameContains", out var rawNameContains) ? rawNameContains.GetString() : null;
        if (nameContains is { Length: > 200 }) throw new InvalidOperationException("nameContains must be 200 characters or fewer.");
        var wallTypes = new FilteredElementCollector(document)
            .OfClass(typeof(WallType))
            .Cast<WallType>()
            .Where(type => nameContains is null || type.Name.Contains(nameContains, StringComparison.OrdinalIgnoreCase))
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.Id.Value)
            .ToArray()
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        var page = wallTypes.Take(limit).Select(type => new
        {
            elementId = type.Id.Value,
            name = type.Name,
            kind = type.FamilyName
        }).ToArray();
        var hasMore = wallTypes.Length > limit;
        return new
        {
            wallTypes = page,
            offset,
            nextOffset = hasMore ? (int?)(offset + limit) : null,
            hasMore
        };
    }

    /// <summary>
    /// Grids are sorted by name with the default comparer. start and end are the curve's endpoints
    /// 0 and 1. type is the curve's class name.
    /// </summary>
    private static object ListGrids(Document document, JsonElement args)
    {
        var limit = args.TryGetProperty("limit", out var value) && value.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200) : 50;
        var offset = args.TryGetProperty("offset", out value) && value.TryGetInt32(out requested)
            ? Math.Clamp(requested, 0, 10000)
            : 0;
        var grids = new FilteredElementCollector(document)
            .OfClass(typeof(Grid))
            .Cast<Grid>()
            .OrderBy(grid => grid.Name)
            .ToArray()
            .Skip(offset)
            .Take(limit + 1)
            .ToArray();
        var page = grids.Take(limit).Select(grid =>
        {
            var curve = grid.Curve;
            var start = curve.GetEndPoint(0);
            var end = curve.GetEndPoint(1);
            return new
            {
                elementId = grid.Id.Value,
                name = grid.Name,
                type = curve.GetType().Name,
                start = new[] { start.X, start.Y, start.Z },
                end = new[] { end.X, end.Y, end.Z }
            };
        }).ToArray();
        var hasMore = grids.Length > limit;
        return new { grids = page, offset, nextOffset = hasMore ? (int?)(offset + limit) : null, hasMore };
    }

    /// <summary>
    /// Maps an element's built-in category to a short node label. Both architectural and structural
    /// columns map to "column". A missing category, or any unlisted category, yields "element".
    /// </summary>
    private static string NodeKind(Element element) => element.Category?.BuiltInCategory switch
    {
        BuiltInCategory.OST_Walls => "wall",
        BuiltInCategory.OST_Doors => "door",
        BuiltInCategory.OST_Windows => "window",
        BuiltInCategory.OST_Rooms => "room",
        BuiltInCategory.OST_Floors => "floor",
        BuiltInCategory.OST_Roofs => "roof",
        BuiltInCategory.OST_Ceilings => "ceiling",
        BuiltInCategory.OST_Stairs => "stair",
        BuiltInCategory.OST_Levels => "level",
        BuiltInCategory.OST_Columns or BuiltInCategory.OST_StructuralColumns => "column",
        BuiltInCategory.OST_Furniture => "furniture",
        BuiltInCategory.OST_RoomSeparationLines => "room_separation",
        BuiltInCategory.OST_IOSModelGroups => "group",
        _ => "element"
    };

    /// <summary>
    /// The id must parse as a positive 64-bit integer, so 0, negatives, strings and fractions all
    /// fail the same check. The SceneGraphBuilder predicate is true only when one end of a pair is
    /// the requested element.
    /// </summary>
    private static object ModelGetRelationships(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("elementId", out var idElement) || !idElement.TryGetInt64(out var requestedElementId) ||
            requestedElementId <= 0) throw new InvalidOperationException("elementId must be a positive integer.");
        var element = document.GetElement(new ElementId(requestedElementId)) ??
            throw new InvalidOperationException($"Element {requestedElementId} was not found.");
        var graph = new SceneGraphBuilder(
            (from, to) => from.Id == element.Id || to.Id == element.Id);
        // Registering the requested element first gives the root node id that is returned as
        // nodeId.
        var rootId = graph.Node(element);
        AddElementRelationships(document, graph, element);
        // The room graph is built only when the element is spatial, a wall or a room separation
        // line.
        if (element is SpatialElement || element is Wall || element.Category?.BuiltInCategory == BuiltInCategory.OST_RoomSeparationLines)
            AddRoomGraph(document, graph, ScanRooms(document, graph));
        // For a spatial element on a level, up to 20000 family instances on that same level are
        // also examined.
        if (element is SpatialElement && element.LevelId != ElementId.InvalidElementId)
            foreach (var candidate in new FilteredElementCollector(document).OfClass(typeof(FamilyInstance))
                .WherePasses(new ElementLevelFilter(element.LevelId)).Take(20000))
                AddElementRelationships(document, graph, candidate);
        // The response carries the bridge contract version and the model revision. Edges go
        // through SortedEdges so their order is deterministic.
        return new
        {
            bridgeVersion = BridgeContractVersion,
            resultKind = "m",
            modelRevision = ModelRevision(document),
            nodeId = rootId,
            nodes = graph.Nodes.Values.ToArray(),
            edges = SortedEdges(graph),
            warnings = graph.Warnings.ToArray()
        };
    }
}
