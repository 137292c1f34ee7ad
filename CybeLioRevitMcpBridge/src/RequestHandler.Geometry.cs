/*
 * Builds a description of the geometry of each element in a scene scope, ready to serialise as
 * JSON. ExtractGeometry walks scope.Elements once. For each element it records a bounding box and
 * dimensions, adds shape data chosen by element type, and can add a triangle mesh. Across the loop
 * it grows a running scene bounding box and draws down one shared triangle budget that MetricMesh
 * consumes element by element. PlanPolyline and ClosedLoop turn tessellated curves into coordinate
 * arrays with repeated points dropped. Problems that don't stop extraction are collected as
 * sorted, de-duplicated warning strings and returned with the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler
{
    private static object ExtractGeometry(
        Document document, JsonElement args, SceneScope scope)
    {
        // The mesh is included only for the JSON literal true; a string "true" or the number 1
        // leaves it off.
        var includeMesh = args.TryGetProperty("includeMesh", out var includeNode) &&
            includeNode.ValueKind == JsonValueKind.True;
        // A number that fits in Int32 is clamped to 1..100000, so 250000 becomes 100000 and 0
        // becomes 1. A value like 12.5 fails TryGetInt32 and falls back to 20000.
        var maxTriangles = args.TryGetProperty("maxTriangles", out var limitNode) &&
            limitNode.ValueKind == JsonValueKind.Number && limitNode.TryGetInt32(out var parsedLimit)
                ? Math.Clamp(parsedLimit, 1, 100_000)
                : 20_000;
        // Finish is the boundary location used later by GetBoundarySegments for spatial elements.
        var options = new SpatialElementBoundaryOptions
        {
            SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
        };
        // The ordinal SortedSet collapses repeated warnings and makes their output order
        // deterministic.
        var warnings = new SortedSet<string>(StringComparer.Ordinal);
        var elements = new List<Dictionary<string, object?>>();
        // These stay null until an element with a bounding box is seen; if none has one, the
        // result's bbox is null.
        XYZ? minimum = null;
        XYZ? maximum = null;
        var totalTriangles = 0;
        var meshTruncated = false;

        foreach (var element in scope.Elements)
        {
            var typeId = element.GetTypeId();
            var elementType = typeId == ElementId.InvalidElementId
                ? null
                : document.GetElement(typeId) as ElementType;
            var node = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["id"] = element.Id.Value,
                ["kind"] = NodeKind(element),
                ["category"] = element.Category?.Name
            };
            // A null view asks for the element's model box rather than a view-specific one.
            // Elements without a box get no bbox or z and leave the scene extent unchanged.
            var boundingBox = element.get_BoundingBox(null);
            if (boundingBox is not null)
            {
                node["bbox"] = new
                {
                    min = PointToMetres(boundingBox.Min),
                    max = PointToMetres(boundingBox.Max)
                };
                node["z"] = new[] { FeetToMetres(boundingBox.Min.Z), FeetToMetres(boundingBox.Max.Z) };
                // The scene box is grown one component at a time, so its corners need not come
                // from any single element.
                minimum = minimum is null
                    ? boundingBox.Min
                    : new XYZ(
                        Math.Min(minimum.X, boundingBox.Min.X),
                        Math.Min(minimum.Y, boundingBox.Min.Y),
                        Math.Min(minimum.Z, boundingBox.Min.Z));
                maximum = maximum is null
                    ? boundingBox.Max
                    : new XYZ(
                        Math.Max(maximum.X, boundingBox.Max.X),
                        Math.Max(maximum.Y, boundingBox.Max.Y),
                        Math.Max(maximum.Z, boundingBox.Max.Z));
            }

            var dimensions = Dimensions(element, elementType);
            if (dimensions is not null) node["dimensions"] = dimensions;

            // The first matching case wins. Walls are caught before the general curve case, so
            // they get a plan polyline instead of polyline3d. Floors, roofs and ceilings are
            // HostObjects that reach their own case because Wall is tested first.
            switch (element)
            {
                case Wall wall when wall.Location is LocationCurve location &&
                    location.Curve is not null:
                    node["polyline"] = PlanPolyline(location.Curve.Tessellate());
                    node["thickness"] = FeetToMetres(wall.Width);
                    // The arguments ask for rectangular openings, no shadows, embedded walls and
                    // shared embedded inserts; only their ids are kept.
                    node["openings"] = wall.FindInserts(true, false, true, true)
                        .Select(id => id.Value)
                        .ToArray();
                    break;

                case FamilyInstance fixture when fixture.Location is LocationPoint location:
                    node["point"] = PointToMetres(location.Point);
                    node["facing"] = Direction(fixture.FacingOrientation);
                    node["hand"] = Direction(fixture.HandOrientation);
                    node["facingFlipped"] = fixture.FacingFlipped;
                    node["handFlipped"] = fixture.HandFlipped;
                    if (fixture.Host is { } hostElement) node["hostId"] = hostElement.Id.Value;
                    break;

                case SpatialElement space:
                    // An element with no Location is not queried; it is reported as
                    // room_without_boundary, just like one whose query returns no loops.
                    var loops = space.Location is null ? null : space.GetBoundarySegments(options);
                    if (loops is null || loops.Count == 0)
                    {
                        warnings.Add($"room_without_boundary:{element.Id.Value}");
                        break;
                    }
                    // Each boundary loop's segments are tessellated and concatenated, and
                    // ClosedLoop removes the repeated points where segments join.
                    node["loops"] = loops.Select(loop => ClosedLoop(
                        loop.SelectMany(segment => segment.GetCurve().Tessellate())))
                        .ToArray();
                    break;

                case HostObject host when host is Floor or RoofBase or Ceiling:
                    // Ceilings are read from their bottom faces and floors and roofs from their
                    // top faces; loopsFrom records which was used.
                    var faces = host is Ceiling
                        ? HostObjectUtils.GetBottomFaces(host)
                        : HostObjectUtils.GetTopFaces(host);
                    // References that don't resolve to a Face are dropped, and one face can yield
                    // several loops, such as an outer edge and holes.
                    node["loops"] = faces
                        .Select(reference => host.GetGeometryObjectFromReference(reference) as Face)
                        .Where(face => face is not null)
                        .SelectMany(face => face!.GetEdgesAsCurveLoops())
                        .Select(loop => ClosedLoop(loop.SelectMany(curve => curve.Tessellate())))
                        .ToArray();
                    node["loopsFrom"] = host is Ceiling ? "bottom_faces" : "top_faces";
                    break;

                // This is the fallback for any other element with a curve location, kept in 3D
                // rather than flattened.
                case Element curveElement when curveElement.Location is LocationCurve location &&
                    location.Curve is not null:
                    node["polyline3d"] = location.Curve.Tessellate().Select(PointToMetres).ToArray();
                    break;
            }

            // Spatial elements never get a mesh.
            if (includeMesh && element is not SpatialElement)
            {
                // Once the shared budget is spent, later elements get no mesh and the overall
                // truncation flag is set.
                if (maxTriangles - totalTriangles <= 0)
                {
                    meshTruncated = true;
                }
                else
                {
                    // Only the remaining budget is passed, so the total never exceeds
                    // maxTriangles. For example, with 20000 allowed and a first mesh of 15000, the
                    // next element may use at most 5000.
                    var mesh = MetricMesh(element, maxTriangles - totalTriangles, warnings);
                    if (mesh is not null)
                    {
                        node["mesh"] = new
                        {
                            vertices = mesh.Vertices,
                            faces = mesh.Triangles,
                            truncated = mesh.Truncated
                        };
                        totalTriangles += mesh.Triangles.Count;
                        meshTruncated |= mesh.Truncated;
                    }
                }
            }
            // Every element in scope gets a node, even when no shape data was found.
            elements.Add(node);
        }

        // The limit in this warning is SceneElementLimit; it does not read the scope's actual limit.
        if (scope.Truncated) warnings.Add($"scene_truncated_to_{SceneElementLimit}_elements");
        // The warning reports the requested cap, not the number of triangles actually emitted.
        if (meshTruncated) warnings.Add($"mesh_truncated_at_{maxTriangles}_triangles");
        return new
        {
            contractVersion = BridgeContractVersion,
            units = "m",
            coordinateSpace = "project_internal",
            sceneId = SceneId(document, scope.Key),
            modelRevision = ModelRevision(document),
            extractedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            tolerance = FeetToMetres(document.Application.VertexTolerance),
            scope = scope.Description,
            elementCount = elements.Count,
            truncated = scope.Truncated,
            bbox = minimum is null || maximum is null ? null : new
            {
                min = PointToMetres(minimum),
                max = PointToMetres(maximum)
            },
            elements,
            meshTriangles = totalTriangles,
            truncatedWarnings = warnings.ToArray()
        };
    }

    /// <summary>
    /// Orientation vectors are rounded to six decimals and not converted, since they carry no
    /// length unit.
    /// </summary>
    private static double[] Direction(XYZ vector) => new[]
    {
        Math.Round(vector.X, 6),
        Math.Round(vector.Y, 6),
        Math.Round(vector.Z, 6)
    };

    /// <summary>
    /// Z is discarded. Only consecutive points with exactly equal X and Y are merged, so
    /// (0,0),(0,0),(1,0),(0,0) becomes (0,0),(1,0),(0,0).
    /// </summary>
    private static double[][] PlanPolyline(IEnumerable<XYZ> points)
    {
        var result = new List<double[]>();
        foreach (var point in points)
        {
            var value = new[] { FeetToMetres(point.X), FeetToMetres(point.Y) };
            if (result.Count == 0 ||
                result[^1][0] != value[0] ||
                result[^1][1] != value[1])
            {
                result.Add(value);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Consecutive exact duplicates are dropped, then a final point equal to the first is removed,
    /// so A,B,B,C,A becomes A,B,C. A single point is left as it is.
    /// </summary>
    private static double[][] ClosedLoop(IEnumerable<XYZ> points)
    {
        var result = new List<double[]>();
        foreach (var point in points)
        {
            var value = PointToMetres(point);
            if (result.Count == 0 || !result[^1].AsSpan().SequenceEqual(value))
                result.Add(value);
        }
        if (result.Count > 1 && result[0].AsSpan().SequenceEqual(result[^1]))
            result.RemoveAt(result.Count - 1);
        return result.ToArray();
    }

    /// <summary>
    /// Returns null when ReadSolids throws InvalidOperationException, with a no_solid_geometry
    /// warning. It also returns null, without a warning, when the solids yield no triangles.
    /// </summary>
    private static MetricMeshData? MetricMesh(
        Element element, int budget, SortedSet<string> warnings)
    {
        List<Solid> solids;
        try { solids = ReadSolids(element); }
        catch (InvalidOperationException)
        {
            warnings.Add($"no_solid_geometry:{element.Id.Value}");
            return null;
        }

        var vertices = new List<double[]>();
        var index = new Dictionary<(double X, double Y, double Z), int>();
        // The vertex index is shared across all faces and solids, so points with identical
        // converted coordinates reuse one index. A vertex is only added while a triangle is being
        // stored, so every vertex is referenced.
        int Vertex(XYZ point)
        {
            var value = PointToMetres(point);
            var key = (value[0], value[1], value[2]);
            if (!index.TryGetValue(key, out var existing))
            {
                existing = vertices.Count;
                index[key] = existing;
                vertices.Add(value);
            }
            return existing;
        }

        var triangles = new List<int[]>();
        foreach (var face in solids.SelectMany(solid => solid.Faces.Cast<Face>()))
        {
            var mesh = face.Triangulate();
            for (var triangleIndex = 0; triangleIndex < mesh.NumTriangles; triangleIndex++)
            {
                // The check runs before each triangle is added. A mesh that fits the budget
                // exactly is not marked truncated; truncation is set only when a further triangle
                // is reached.
                if (triangles.Count >= budget)
                    return new MetricMeshData(vertices, triangles, true);
                var triangle = mesh.get_Triangle(triangleIndex);
                triangles.Add(new[]
                {
                    Vertex(triangle.get_Vertex(0)),
                    Vertex(triangle.get_Vertex(1)),
                    Vertex(triangle.get_Vertex(2))
                });
            }
        }
        return triangles.Count == 0 ? null : new MetricMeshData(vertices, triangles, false);
    }
}
