/*
 * Builds a relationship graph for one chosen slice of a Revit model. ResolveSceneScope checks the
 * request arguments and either loads explicit element ids or collects elements by category, level
 * and bounding region. ModelGetSceneGraph then adds a node for each scoped element, adds host,
 * join, group, door and room-boundary edges, adds warnings for linked models and truncation, and
 * hashes the result. SceneId and GraphHash hash the model revision, the scope key and the sorted
 * edges, so that identical requests against an unchanged model give the same identifiers.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    private static SceneScope ResolveSceneScope(Document document, JsonElement args)
    {
        // A missing or JSON-null levelId means no level filter. Any other non-integer value makes
        // GetInt64 throw.
        long? levelId = args.TryGetProperty("levelId", out var raw) && raw.ValueKind != JsonValueKind.Null
            ? raw.GetInt64()
            : null;
        if (levelId is not null && document.GetElement(new ElementId(levelId.Value)) is not Level)
        {
            throw new InvalidOperationException("levelId must reference a Revit level.");
        }

        var elementIds = ReadSceneElementIds(args);
        var region = ReadSceneRegion(args);
        // The two ways of choosing a scope exclude each other. A categories property counts even
        // when it is null, so elementIds together with "categories": null is rejected.
        if (elementIds.Length != 0 && (levelId is not null || region is not null || args.TryGetProperty("categories", out _)))
        {
            throw new InvalidOperationException("Give either elementIds or levelId/categories/region, not both.");
        }

        var categories = ReadSceneCategories(document, args);
        Element[] elements;
        if (elementIds.Length != 0)
        {
            // Explicit ids keep the caller's order, and a single unknown id fails the whole
            // request rather than being skipped.
            elements = elementIds.Select(id => document.GetElement(new ElementId(id))
                ?? throw new InvalidOperationException($"Element {id} was not found.")).ToArray();
        }
        else
        {
            // Without explicit ids, the category filter is always applied, using the defaults when
            // no categories were given. The level and region filters are ANDed onto it only when
            // they are supplied.
            ElementFilter filter = new ElementMulticategoryFilter(categories);
            if (levelId is not null)
            {
                filter = new LogicalAndFilter(filter, new ElementLevelFilter(new ElementId(levelId.Value)));
            }

            if (region is not null)
            {
                // Each metre coordinate is divided by MetresPerFoot to get Revit's internal length
                // units before the bounding-box intersection test.
                var inMetres = new Outline(
                    new XYZ(region[0] / MetresPerFoot, region[1] / MetresPerFoot, region[2] / MetresPerFoot),
                    new XYZ(region[3] / MetresPerFoot, region[4] / MetresPerFoot, region[5] / MetresPerFoot));
                filter = new LogicalAndFilter(filter, new BoundingBoxIntersectsFilter(inMetres));
            }

            // Sorting by id before Take keeps truncation deterministic, because the lowest ids
            // survive. Taking one element past the limit lets the code detect overflow without
            // keeping the rest.
            elements = new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .WherePasses(filter)
                .ToElements()
                .OrderBy(element => element.Id.Value)
                .Take(SceneElementLimit + 1)
                .ToArray();
        }

        // The "R" format with the invariant culture makes the key round-trip exactly and
        // independent of locale. For example, min [0,0,0] and max [10,5,3] give "0,0,0,10,5,3".
        var regionKey = region is null ? null : string.Join(',', region.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        // The key is canonical because ids and category values are sorted. For example, elementIds
        // [7,3] and [3,7] both give "ids=3,7", so they produce the same SceneId.
        var key = elementIds.Length != 0
            ? $"ids={string.Join(',', elementIds.OrderBy(id => id))}"
            : $"level={levelId?.ToString() ?? "*"};categories={string.Join(',', categories.Select(category => (long)category).OrderBy(value => value))}{(regionKey is null ? "" : ";region=" + regionKey)}";
        // The extra element fetched past the limit is dropped here, and its presence becomes the
        // Truncated flag. The explicit-id path can never set that flag, because
        // ReadSceneElementIds caps the count at the same limit.
        return new SceneScope(elements.Take(SceneElementLimit).ToArray(), elements.Length > SceneElementLimit,
            key, new { LevelId = levelId, ElementIds = elementIds.Length != 0 ? elementIds : null,
                Categories = elementIds.Length != 0 ? null : categories.Select(category => category.ToString()).ToArray(), Region = region is null ? null : new { min = region[..3], max = region[3..] } });
    }

    private static double[]? ReadSceneRegion(JsonElement args)
    {
        // Reads one corner of the region. It must be an object property holding exactly three
        // finite numbers, each within ±100,000 metres.
        static double[] Point(JsonElement region, string name)
        {
            if (region.ValueKind != JsonValueKind.Object || !region.TryGetProperty(name, out var point)
                || point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
            {
                throw new InvalidOperationException("region." + name + " must be [x, y, z] in metres.");
            }

            return point.EnumerateArray().Select(value => value.TryGetDouble(out var metres)
                && double.IsFinite(metres) && Math.Abs(metres) <= 100_000
                ? metres : throw new InvalidOperationException("region." + name + " must be three finite numbers within 100 km.")).ToArray();
        }

        if (!args.TryGetProperty("region", out var raw) || raw.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        var min = Point(raw, "min");
        var max = Point(raw, "max");
        // The comparison is strict, so a flat box is rejected. For example, min z 0 with max z 0
        // throws.
        if (min[0] >= max[0] || min[1] >= max[1] || min[2] >= max[2])
        {
            throw new InvalidOperationException("region.min must be below region.max on every axis.");
        }

        // The region is flattened to six values, min xyz followed by max xyz, which the callers
        // index as [0..2] and [3..5].
        return [.. min, .. max];
    }

    /// <summary>
    /// Takes the first 16 lowercase hex characters of SHA-256 over the revision id, a "|" separator
    /// and the scope key. The same scope therefore gets a new SceneId whenever the model revision
    /// changes.
    /// </summary>
    private static string SceneId(Document document, string scopeKey) =>
        "scene-" + Sha256Hex(ModelRevisionId(document) + "|" + scopeKey)[..16];

    private static object ModelGetSceneGraph(Document document, JsonElement args)
    {
        var scope = ResolveSceneScope(document, args);
        var truncated = scope.Truncated;
        var elements = scope.Elements;
        var inScope = elements.Select(element => element.Id.Value).ToHashSet();
        // The predicate passed to the builder is true only when both elements' ids are in the
        // scoped set.
        var graph = new SceneGraphBuilder((from, to) => inScope.Contains(from.Id.Value) && inScope.Contains(to.Id.Value));
        foreach (var element in elements)
        {
            graph.Node(element);
            AddElementRelationships(document, graph, element);
        }

        // Only rooms and spaces inside the scope that IsPlacedRoom accepts are traced. Each
        // rejected one adds a not-placed or not-enclosed warning as a side effect.
        AddRoomGraph(document, graph, elements.OfType<SpatialElement>()
            .Where(room => inScope.Contains(room.Id.Value) && IsPlacedRoom(room, graph))
            .ToArray());
        // Linked models are never walked. Every link instance in the document adds one warning,
        // whether or not it is in scope, and the warning tells whether the link is loaded.
        foreach (var link in new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            graph.Warnings.Add(link.GetLinkDocument() is null
                ? $"linked_model_not_loaded:{link.Name}"
                : $"linked_model_not_traversed:{link.Name}");
        }

        if (truncated)
        {
            graph.Warnings.Add("scene_truncated_to_500_elements");
        }

        // Edges are sorted before hashing so that GraphHash does not depend on the order in which
        // relationships were discovered.
        var edges = SortedEdges(graph);
        var nodes = graph.Nodes.Values.ToArray();
        return new
        {
            Contract = BridgeContractVersion,
            Scope = "m",
            SceneId = SceneId(document, scope.Key),
            GraphHash = Sha256Hex(JsonSerializer.Serialize(new { nodes, edges })),
            SnapshotId = ModelRevision(document),
            Description = scope.Description,
            ElementCount = elements.Length,
            Truncated = truncated,
            Nodes = nodes,
            Edges = edges,
            SkippedEdges = graph.SkippedEdges,
            Warnings = graph.Warnings.ToArray()
        };
    }

    private static long[] ReadSceneElementIds(JsonElement args)
    {
        if (!args.TryGetProperty("elementIds", out var raw) || raw.ValueKind == JsonValueKind.Null)
        {
            return [];
        }

        // Besides the 1 to 500 bound in the message, a non-array value such as a single number is
        // also rejected.
        if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() is < 1 or > SceneElementLimit)
        {
            throw new InvalidOperationException("elementIds must contain 1 to 500 element ids.");
        }

        // Every item must be an integer above zero. The error names the index of the first bad
        // item.
        var ids = raw.EnumerateArray().Select((item, index) => item.TryGetInt64(out var value) && value > 0
            ? value
            : throw new InvalidOperationException($"elementIds[{index}] must be a positive integer.")).ToArray();
        if (ids.Distinct().Count() != ids.Length)
        {
            throw new InvalidOperationException("elementIds must not contain duplicates.");
        }

        return ids;
    }

    private static List<BuiltInCategory> ReadSceneCategories(Document document, JsonElement args)
    {
        // A missing or null categories property returns a fresh copy of DefaultSceneCategories, so
        // changing the returned list does not affect the defaults.
        if (!args.TryGetProperty("categories", out var raw) || raw.ValueKind == JsonValueKind.Null)
        {
            return [.. DefaultSceneCategories];
        }

        if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() is < 1 or > 30)
        {
            throw new InvalidOperationException("categories must contain 1 to 30 category names.");
        }

        // Names are matched against the document's own category names without regard to case.
        var byName = document.Settings.Categories.Cast<Category>().ToDictionary(
            category => category.Name, category => category.BuiltInCategory, StringComparer.OrdinalIgnoreCase);
        return raw.EnumerateArray().Select(item =>
        {
            var name = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            // Non-string items, names the document does not know, and categories that map to
            // INVALID all produce the same error. Distinct then collapses repeats such as "Walls"
            // and "walls".
            return name is null || !byName.TryGetValue(name, out var category) || category == BuiltInCategory.INVALID
                ? throw new InvalidOperationException($"Unknown category \"{name}\". Use names as Revit shows them, e.g. Walls, Doors, Rooms.")
                : category;
        }).Distinct().ToList();
    }

    private static void AddElementRelationships(Document document, SceneGraphBuilder graph, Element element)
    {
        // Edge direction encodes the relation. on_level runs from the element to its level, and
        // contains runs from the group or room to the member.
        if (element.LevelId != ElementId.InvalidElementId && document.GetElement(element.LevelId) is Level level)
        {
            graph.Add(element, level, "on_level");
        }
        if (element.GroupId != ElementId.InvalidElementId)
        {
            graph.Add(document.GetElement(element.GroupId), element, "contains");
        }

        switch (element)
        {
            case FamilyInstance instance:
                graph.Add(instance.Host, instance, "hosts");
                // An instance with a from or to room, such as a door, links to both rooms and
                // links the two rooms to each other through the instance. One of the two rooms may
                // be null here. Any other family instance is simply contained by its room.
                if (instance.FromRoom is not null || instance.ToRoom is not null)
                {
                    graph.Add(instance, instance.FromRoom, "connects");
                    graph.Add(instance, instance.ToRoom, "connects");
                    graph.Add(instance.FromRoom, instance.ToRoom, "connected", instance, true);
                }
                else
                {
                    graph.Add(instance.Room, instance, "contains");
                }
                break;
            case Opening opening:
                graph.Add(opening.Host, opening, "hosts");
                break;
            case Wall wall:
                // The FindInserts arguments include rectangular openings, embedded walls and
                // shared embedded inserts, and leave out shadows.
                foreach (var inserted in wall.FindInserts(true, false, true, true))
                {
                    graph.Add(wall, document.GetElement(inserted), "hosts");
                }
                if (wall.Location is LocationCurve wallCurve)
                {
                    // Join ends 0 and 1 are the start and end of the wall's location curve, so
                    // both ends are checked.
                    for (var end = 0; end < 2; end++)
                    {
                        foreach (var joined in wallCurve.get_ElementsAtJoin(end).Cast<Element>())
                        {
                            graph.Add(wall, joined, "joins", null, true);
                        }
                    }
                }
                break;
            case Group group:
                foreach (var memberId in group.GetMemberIds())
                {
                    graph.Add(group, document.GetElement(memberId), "contains");
                }
                break;
        }

        // Geometry joins apply to every element type, in addition to the type-specific cases
        // above.
        foreach (var joinedId in JoinGeometryUtils.GetJoinedElements(document, element))
        {
            graph.Add(element, document.GetElement(joinedId), "geometry_joined", null, true);
        }
    }

    private static SpatialElement[] ScanRooms(Document document, SceneGraphBuilder graph)
    {
        // Scans all rooms in the document, fetching one more than RoomScanLimit to detect
        // overflow. Unplaced or unenclosed rooms are filtered out afterwards, each with a warning.
        var scanned = new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_Rooms)
            .WhereElementIsNotElementType()
            .Cast<SpatialElement>()
            .Take(RoomScanLimit + 1)
            .ToArray();
        if (scanned.Length > RoomScanLimit)
        {
            graph.Warnings.Add($"rooms_scan_truncated_to_{RoomScanLimit}");
        }

        return scanned.Take(RoomScanLimit).Where(room => IsPlacedRoom(room, graph)).ToArray();
    }

    private static bool IsPlacedRoom(SpatialElement room, SceneGraphBuilder graph)
    {
        if (room.Location is null)
        {
            graph.Warnings.Add($"room_not_placed:{room.Id.Value}");
            return false;
        }

        // A placed room with zero area is one whose boundary does not close.
        if (room.Area <= 0)
        {
            graph.Warnings.Add($"room_not_enclosed:{room.Id.Value}");
            return false;
        }

        return true;
    }

    private static void AddRoomGraph(Document document, SceneGraphBuilder graph, IReadOnlyList<SpatialElement> rooms)
    {
        // Boundaries are taken at the finish face, so the segment curves lie on the room side of
        // each boundary element.
        var options = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };
        // Collects, for each boundary element id, every room side found along it. Two rooms facing
        // each other across one wall or separation line end up in the same list.
        var sidesByBoundary = new Dictionary<long, List<BoundarySide>>();
        foreach (var room in rooms)
        {
            var segments = room.GetBoundarySegments(options)?.SelectMany(loop => loop) ?? [];
            foreach (var segment in segments)
            {
                // Segments formed by elements in linked models are skipped, each adding a warning
                // for the room.
                if (segment.LinkElementId != ElementId.InvalidElementId)
                {
                    graph.Warnings.Add($"room_bounded_by_linked_element:{room.Id.Value}");
                    continue;
                }

                var boundary = document.GetElement(segment.ElementId);
                if (boundary is not null)
                {
                    graph.Add(boundary, room, "bounds");
                    if (BoundarySideOf(boundary, room, segment.GetCurve()) is { } side)
                    {
                        if (!sidesByBoundary.TryGetValue(boundary.Id.Value, out var sides))
                        {
                            sidesByBoundary[boundary.Id.Value] = sides = [];
                        }
                        sides.Add(side);
                    }
                }
            }
        }

        foreach (var (boundaryId, sides) in sidesByBoundary)
        {
            var boundary = document.GetElement(new ElementId(boundaryId));
            // Compares every pair of sides on one boundary. For example, sides with parameter
            // ranges [0,5] and [4.95,9] overlap by only 0.05 and are not adjacent, while [0,5] and
            // [3,9] overlap by 2 and are.
            for (var first = 0; first < sides.Count; first++)
            {
                for (var second = first + 1; second < sides.Count; second++)
                {
                    var (a, b) = (sides[first], sides[second]);
                    if (a.Room.Id != b.Room.Id && a.Side != b.Side
                        && Math.Min(a.End, b.End) - Math.Max(a.Start, b.Start) > 0.1)
                    {
                        graph.Add(a.Room, b.Room, "adjacent", boundary, true);
                    }
                }
            }
        }
    }

    private static BoundarySide? BoundarySideOf(Element boundary, Element room, Curve segment)
    {
        // Only wall location curves and curve elements such as room separation lines give a
        // reference curve. Any other boundary returns null, so it gives no adjacency.
        var boundaryCurve = boundary switch
        {
            Wall { Location: LocationCurve wallCurve } => wallCurve.Curve,
            CurveElement curveElement => curveElement.GeometryCurve,
            _ => null
        };
        if (boundaryCurve is null)
        {
            return null;
        }

        // The segment midpoint stands for the room's position relative to the boundary.
        var roomPoint = segment.Evaluate(0.5, normalized: true);
        var projection = boundaryCurve.Project(roomPoint);
        if (projection is null)
        {
            return null;
        }

        // The sign of the z component of tangent × toRoom gives the side. For example, tangent
        // (1,0) and toRoom (0,2) give +2, so the room is on the left, and toRoom (0,-2) gives -2,
        // so it is on the right. Only x and y are used, so height is ignored.
        var tangent = boundaryCurve.ComputeDerivatives(projection.Parameter, false).BasisX;
        var toRoom = roomPoint - projection.XYZPoint;
        var cross = (tangent.X * toRoom.Y) - (tangent.Y * toRoom.X);
        // A point lying on the boundary line (a room separation line) gives no offset; the room
        // then lies left of its counterclockwise segment, so the segment's direction along the
        // boundary gives the side. A segment across the boundary gives none.
        if (Math.Abs(cross) < 1e-9)
        {
            var along = segment.GetEndPoint(1) - segment.GetEndPoint(0);
            cross = (tangent.X * along.X) + (tangent.Y * along.Y);
        }
        if (Math.Abs(cross) < 1e-9)
        {
            return null;
        }

        // Projecting both segment ends gives the stretch of the boundary curve this room touches.
        // Min and max order the stretch, whatever direction the segment runs.
        var start = boundaryCurve.Project(segment.GetEndPoint(0))?.Parameter;
        var end = boundaryCurve.Project(segment.GetEndPoint(1))?.Parameter;
        return start is null || end is null
            ? null
            : new BoundarySide(room, Math.Sign(cross), Math.Min(start.Value, end.Value), Math.Max(start.Value, end.Value));
    }

    /// <summary>
    /// Ordinal string ordering by relation, then from, then to, then via keeps the edge order the
    /// same across machines and cultures. Each edge is projected to exactly these four fields.
    /// </summary>
    private static object?[] SortedEdges(SceneGraphBuilder graph) =>
        graph.Edges
            .OrderBy(edge => edge.Relation, StringComparer.Ordinal)
            .ThenBy(edge => edge.From, StringComparer.Ordinal)
            .ThenBy(edge => edge.To, StringComparer.Ordinal)
            .ThenBy(edge => edge.Via)
            .Select(edge => new { edge.From, edge.To, edge.Relation, edge.Via })
            .ToArray();

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns 64 lowercase hex characters.
    /// </summary>
    private static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
