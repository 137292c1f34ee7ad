/*
 * Turns JSON tool arguments into Revit geometry: a mesh preview that only measures, and three
 * creators that build a triangle mesh, a closed planar-faced BRep solid or an open single-face
 * NURBS shell as a DirectShape. Each creator validates its input before any model change, builds
 * the geometry and wraps DirectShape creation in a transaction that is rolled back on dryRun and
 * otherwise committed through CommitOrExplain. Category names, the 200-character name cut and the
 * result shape (elementId, committed, dryRun, category) follow the same pattern in all three, and
 * StartCapturingFailures is called on each transaction right after it is constructed.
 */
using Autodesk.Revit.DB;
using System.Text.Json;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler
{
    /// <summary>
    /// Reads the mesh and reports its counts and axis-aligned bounds without touching any document.
    /// Each min and max coordinate is taken separately per axis, so the box corners need not be
    /// actual vertices; for vertices (0,0,5) and (3,-1,2) it gives min (0,-1,2) and max (3,0,5).
    /// Enumerable.Min and Max throw on an empty vertex list.
    /// </summary>
    private static object PreviewMesh(JsonElement args)
    {
        var mesh = ReadMesh(args);
        var min = new XYZ(
            mesh.Vertices.Min(point => point.X),
            mesh.Vertices.Min(point => point.Y),
            mesh.Vertices.Min(point => point.Z));
        var max = new XYZ(
            mesh.Vertices.Max(point => point.X),
            mesh.Vertices.Max(point => point.Y),
            mesh.Vertices.Max(point => point.Z));

        return new
        {
            vertexCount = mesh.Vertices.Count,
            triangleCount = mesh.Faces.Count,
            boundingBox = new
            {
                min = new[] { min.X, min.Y, min.Z },
                max = new[] { max.X, max.Y, max.Z }
            }
        };
    }

    private static object CreateMesh(Document document, JsonElement args)
    {
        var mesh = ReadMesh(args);
        // Only a JSON literal true enables a dry run; a string "true", 1 or a missing property all
        // commit.
        var dryRun = args.TryGetProperty("dryRun", out var dryRunElement)
                     && dryRunElement.ValueKind == JsonValueKind.True;

        // A missing categoryName defaults to generic model; a JSON null gives a null string, which
        // falls to the default arm and throws like any other unlisted name.
        var requestedCategory = args.TryGetProperty("categoryName", out var categoryElement)
            ? categoryElement.GetString() : "OST_GenericModel";
        var category = requestedCategory switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            "OST_Entourage" => BuiltInCategory.OST_Entourage,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel, OST_Mass or OST_Entourage.")
        };

        using var transaction = new Transaction(document, "AI Forum MCP: create mesh");
        StartCapturingFailures(transaction);

        // All triangles go into one connected face set, each face built from its vertex indices
        // looked up in mesh.Vertices. The target is a solid, but the Salvage fallback lets the
        // builder return whatever geometry it can when the triangles do not close.
        using var builder = new TessellatedShapeBuilder();
        builder.OpenConnectedFaceSet(true);
        foreach (var triangle in mesh.Faces)
        {
            builder.AddFace(new TessellatedFace(
                triangle.Select(index => mesh.Vertices[index]).ToList(),
                ElementId.InvalidElementId));
        }
        builder.CloseConnectedFaceSet();
        builder.Target = TessellatedShapeBuilderTarget.Solid;
        builder.Fallback = TessellatedShapeBuilderFallback.Salvage;
        builder.Build();

        // The element is created even on a dry run so that its id and Revit's own checks run; the
        // rollback below then discards it.
        var element = DirectShape.CreateElement(document, new ElementId(category));
        element.SetShape(builder.GetBuildResult().GetGeometricalObjects());
        if (args.TryGetProperty("name", out var nameElement))
        {
            var requestedName = nameElement.GetString();
            if (!string.IsNullOrEmpty(requestedName))
                element.Name = requestedName[..Math.Min(requestedName.Length, 200)];
        }

        // The id is read before the rollback, but a dry run reports null because the element no
        // longer exists afterward.
        var elementId = element.Id.Value;

        if (dryRun) transaction.RollBack();
        else CommitOrExplain(transaction);

        return new
        {
            elementId = dryRun ? null : (long?)elementId,
            committed = !dryRun,
            dryRun,
            vertexCount = mesh.Vertices.Count,
            triangleCount = mesh.Faces.Count,
            category = category.ToString()
        };
    }
    private static object CreateBrepSolid(Document document, JsonElement args)
    {
        // Four is the smallest face count that can close a solid, such as a tetrahedron; more than
        // 200 faces is refused before any parsing.
        if (!args.TryGetProperty("faces", out var facesElement)
            || facesElement.ValueKind != JsonValueKind.Array
            || facesElement.GetArrayLength() < 4 || facesElement.GetArrayLength() > 200)
            throw new InvalidOperationException("faces must contain 4 to 200 planar faces.");

        var planarFaces = facesElement.EnumerateArray().Select((rawFace, faceIndex) =>
        {
            // Accept a bare point array or an object with an outer ring.
            var rawOuter = rawFace.ValueKind == JsonValueKind.Object
                           && rawFace.TryGetProperty("outer", out var outerElement)
                ? outerElement
                : rawFace;
            if (rawOuter.ValueKind != JsonValueKind.Array
                || rawOuter.GetArrayLength() < 3 || rawOuter.GetArrayLength() > 200)
                throw new InvalidOperationException($"faces[{faceIndex}].outer must contain 3 to 200 points.");

            var vertices = rawOuter.EnumerateArray()
                .Select((point, pointIndex) => ReadPointValue(point, $"faces[{faceIndex}].outer[{pointIndex}]"))
                .ToList();
            // A ring that repeats its first point at the end is treated as closed and the copy is
            // dropped, so a square sent as five points becomes four. The count above 3 keeps a
            // triangle from shrinking to two points.
            if (vertices.Count > 3 && vertices[0].DistanceTo(vertices[^1]) <= 0.0001)
                vertices.RemoveAt(vertices.Count - 1);
            // Duplicates are found by comparing PointKey strings ordinally, so any repeated
            // vertex, not just a closing copy, rejects the face.
            if (vertices.Count < 3
                || vertices.Select(PointKey).Distinct(StringComparer.Ordinal).Count() != vertices.Count)
                throw new InvalidOperationException($"faces[{faceIndex}].outer must contain distinct non-repeated points.");

            var normal = FindPolygonNormal(vertices, faceIndex);
            // Planarity is tested by projecting each vertex's offset from vertex 0 onto the
            // normal; any offset over 0.0001 along it rejects the face.
            for (var i = 1; i < vertices.Count; i++)
            {
                if (Math.Abs(normal.DotProduct(vertices[i] - vertices[0])) > 0.0001)
                    throw new InvalidOperationException($"faces[{faceIndex}] must be planar.");
            }
            return (Vertices: vertices, Normal: normal);
        }).ToArray();

        // Maps each EdgeKey to every face that uses that segment and whether the face runs it in
        // the same direction as EdgeStart picks for that pair. For a cube, 6 faces of 4 edges give
        // 24 uses spread over 12 keys, two apiece.
        var edgeUses = new Dictionary<string, List<(int FaceIndex, bool ForwardInFace)>>(StringComparer.Ordinal);
        for (var faceIndex = 0; faceIndex < planarFaces.Length; faceIndex++)
        {
            var vertices = planarFaces[faceIndex].Vertices;
            for (var i = 0; i < vertices.Count; i++)
            {
                var start = vertices[i];
                var end = vertices[(i + 1) % vertices.Count];
                var key = EdgeKey(start, end);
                if (!edgeUses.TryGetValue(key, out var uses))
                    edgeUses[key] = uses = new List<(int, bool)>();
                uses.Add((faceIndex, SamePoint(start, EdgeStart(start, end))));
            }
        }
        // A closed, consistently oriented surface needs each segment used by exactly two faces
        // running it in opposite directions; an edge used once (a hole), three times, or twice in
        // the same direction (a flipped face) rejects the whole input before Revit sees it.
        if (edgeUses.Any(entry => entry.Value.Count != 2 || entry.Value[0].ForwardInFace == entry.Value[1].ForwardInFace))
            throw new InvalidOperationException("BRep faces must form a closed solid: every edge must be shared by exactly two faces with opposite traversal.");

        var requestedCategory = args.TryGetProperty("categoryName", out var categoryElement)
            ? categoryElement.GetString() : "OST_GenericModel";
        var category = requestedCategory switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
        };
        var dryRun = args.TryGetProperty("dryRun", out var dryRunElement)
                     && dryRunElement.ValueKind == JsonValueKind.True;

        var builder = new BRepBuilder(BRepType.Solid);
        try
        {
            // One BRep edge is created per EdgeKey and shared by both faces that use it; the
            // stored start point tells the second face whether its coedge runs against the edge.
            var edgeGeometry = new Dictionary<string, (BRepBuilderGeometryId Id, XYZ Start, XYZ End)>(StringComparer.Ordinal);
            foreach (var face in planarFaces)
            {
                // Each face lies on the plane through its first vertex with the normal found
                // during validation, and has a single outer loop with no holes.
                var surface = BRepBuilderSurfaceGeometry.Create(
                    Plane.CreateByNormalAndOrigin(face.Normal, face.Vertices[0]), null);
                var faceId = builder.AddFace(surface, false);
                var loopId = builder.AddLoop(faceId);
                for (var i = 0; i < face.Vertices.Count; i++)
                {
                    var start = face.Vertices[i];
                    var end = face.Vertices[(i + 1) % face.Vertices.Count];
                    var key = EdgeKey(start, end);
                    if (!edgeGeometry.TryGetValue(key, out var edge))
                    {
                        edge = (builder.AddEdge(BRepBuilderEdgeGeometry.Create(start, end)), start, end);
                        edgeGeometry[key] = edge;
                    }
                    var reverse = !SamePoint(start, edge.Start);
                    builder.AddCoEdge(loopId, edge.Id, reverse);
                }
                builder.FinishLoop(loopId);
                builder.FinishFace(faceId);
            }
            builder.Finish();
            if (!builder.IsResultAvailable())
                throw new InvalidOperationException("Revit rejected the BRep topology.");

            var solid = builder.GetResult();
            // A result that Revit accepts but whose volume is at most 1e-9 is still refused, which
            // catches flat or collapsed shells.
            if (solid.Volume <= 1e-9)
                throw new InvalidOperationException("BRep result has no measurable volume.");

            // The transaction covers only DirectShape creation; the BRep is built and checked
            // outside it, and the finally block disposes the builder on every path, including
            // thrown validation errors.
            using var transaction = new Transaction(document, "AI Forum MCP: create BRep solid");
            StartCapturingFailures(transaction);
            var element = DirectShape.CreateElement(document, new ElementId(category));
            element.SetShape(new GeometryObject[] { solid });
            if (args.TryGetProperty("name", out var nameElement))
            {
                var requestedName = nameElement.GetString();
                if (!string.IsNullOrEmpty(requestedName))
                    element.Name = requestedName[..Math.Min(requestedName.Length, 200)];
            }
            var elementId = element.Id.Value;
            if (dryRun) transaction.RollBack(); else CommitOrExplain(transaction);
            return new
            {
                elementId = dryRun ? null : (long?)elementId,
                committed = !dryRun,
                dryRun,
                faceCount = planarFaces.Length,
                edgeCount = edgeGeometry.Count,
                volume = solid.Volume,
                category = category.ToString()
            };
        }
        finally { builder.Dispose(); }
    }

    private static object CreateNurbsSurface(Document document, JsonElement args)
    {
        var degreeU = args.GetProperty("degreeU").GetInt32();
        var degreeV = args.GetProperty("degreeV").GetInt32();
        // Degrees outside 1 to 5 are refused before any knot vector is read.
        if (degreeU is < 1 or > 5 || degreeV is < 1 or > 5)
            throw new InvalidOperationException("degreeU and degreeV must be between 1 and 5.");

        // Each knot vector needs at least two times (degree + 1) values and at most 30; for degree
        // 3 the minimum is 8 knots.
        var knotsU = ReadFiniteNumbers(args, "knotsU", 2 * (degreeU + 1), 30);
        var knotsV = ReadFiniteNumbers(args, "knotsV", 2 * (degreeV + 1), 30);
        if (knotsU.Zip(knotsU.Skip(1)).Any(entry => entry.First > entry.Second)
            || knotsV.Zip(knotsV.Skip(1)).Any(entry => entry.First > entry.Second))
            throw new InvalidOperationException("knotsU and knotsV must be monotonically non-decreasing.");

        // Control points per direction equal knot count minus degree minus one, so 8 knots at
        // degree 3 give 4 points, which meets the rule that the count must exceed the degree.
        var countU = knotsU.Count - degreeU - 1;
        var countV = knotsV.Count - degreeV - 1;
        if (countU <= degreeU || countV <= degreeV || countU * countV > 400)
            throw new InvalidOperationException("The NURBS control net must be valid and contain at most 400 points.");
        // The flat controlPoints array must match countU times countV exactly; the boundary code
        // below indexes it as u times countV plus v.
        if (!args.TryGetProperty("controlPoints", out var pointsElement)
            || pointsElement.ValueKind != JsonValueKind.Array
            || pointsElement.GetArrayLength() != countU * countV)
            throw new InvalidOperationException($"controlPoints must contain exactly {countU * countV} points for the supplied knot vectors.");
        var controlPoints = pointsElement.EnumerateArray()
            .Select((point, index) => ReadPointValue(point, $"controlPoints[{index}]"))
            .ToList();

        // When weights are given there must be exactly one per control point, each finite and
        // strictly positive; without them the non-rational overload is used.
        var weights = args.TryGetProperty("weights", out var weightsElement)
            ? ReadFiniteNumbers(weightsElement, "weights", controlPoints.Count, controlPoints.Count)
            : null;
        if (weights is not null && weights.Any(value => value <= 0))
            throw new InvalidOperationException("NURBS weights must be positive.");
        var reverseOrientation = args.TryGetProperty("reverseOrientation", out var reverseElement)
                                 && reverseElement.ValueKind == JsonValueKind.True;

        var surface = weights is null
            ? BRepBuilderSurfaceGeometry.CreateNURBSSurface(degreeU, degreeV, knotsU, knotsV,
                controlPoints, reverseOrientation, null)
            : BRepBuilderSurfaceGeometry.CreateNURBSSurface(degreeU, degreeV, knotsU, knotsV,
                controlPoints, weights, reverseOrientation, null);

        // Open NURBS shell boundary: v=min, u=max, v=max and u=min.
        var vMinimum = controlPoints.Take(countV).ToList();
        // With countU 4 and countV 5 this picks indices 4, 9, 14 and 19. The first list holds 0 to
        // 4, the third 15 to 19 reversed, the fourth 0, 5, 10, 15 reversed, so the four curves
        // chain from corner 0 to 4, 19, 15 and back to 0.
        var uMaximum = Enumerable.Range(0, countU).Select(index => controlPoints[index * countV + countV - 1]).ToList();
        var vMaximum = controlPoints.Skip((countU - 1) * countV).Take(countV).ToList();
        var uMinimum = Enumerable.Range(0, countU).Select(index => controlPoints[index * countV]).ToList();
        // Each boundary curve reuses the knot vector and degree of the direction it follows, so
        // its control points come from the same net as the surface.
        Curve[] edgeCurves =
        {
            NurbSpline.CreateCurve(degreeV, knotsV, vMinimum),
            NurbSpline.CreateCurve(degreeU, knotsU, uMaximum),
            NurbSpline.CreateCurve(degreeV, knotsV, vMaximum.AsEnumerable().Reverse().ToList()),
            NurbSpline.CreateCurve(degreeU, knotsU, uMinimum.AsEnumerable().Reverse().ToList())
        };

        // An open shell is used because a single NURBS face bounded by one loop does not enclose a
        // volume.
        var builder = new BRepBuilder(BRepType.OpenShell);
        try
        {
            var faceId = builder.AddFace(surface, false);
            var loopId = builder.AddLoop(faceId);
            for (var index = 0; index < edgeCurves.Length; index++)
            {
                var edgeId = builder.AddEdge(BRepBuilderEdgeGeometry.Create(edgeCurves[index]));
                // The loop runs v=min, u=max, v=max, u=min. The last two edges' point lists were
                // built in reverse order above, so every coedge runs along its edge.
                builder.AddCoEdge(loopId, edgeId, false);
            }
            builder.FinishLoop(loopId);
            builder.FinishFace(faceId);
            builder.Finish();
            if (!builder.IsResultAvailable())
                throw new InvalidOperationException("Revit rejected the NURBS surface topology.");

            // Category and dryRun are read only after the topology succeeds and inside the try, so
            // a bad category still disposes the builder.
            var requestedCategory = args.TryGetProperty("categoryName", out var categoryElement)
                ? categoryElement.GetString() : "OST_GenericModel";
            var category = requestedCategory switch
            {
                "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
                "OST_Mass" => BuiltInCategory.OST_Mass,
                _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
            };
            var dryRun = args.TryGetProperty("dryRun", out var dryRunElement) && dryRunElement.ValueKind == JsonValueKind.True;
            using var transaction = new Transaction(document, "AI Forum MCP: create NURBS surface");
            StartCapturingFailures(transaction);
            var element = DirectShape.CreateElement(document, new ElementId(category));
            // The builder itself is passed to the DirectShape here, unlike the BRep solid path,
            // which passes the extracted solid.
            element.SetShape(builder);
            if (args.TryGetProperty("name", out var nameElement))
            {
                var requestedName = nameElement.GetString();
                if (!string.IsNullOrEmpty(requestedName))
                    element.Name = requestedName[..Math.Min(requestedName.Length, 200)];
            }
            var elementId = element.Id.Value;
            if (dryRun) transaction.RollBack(); else CommitOrExplain(transaction);
            return new
            {
                elementId = dryRun ? null : (long?)elementId,
                committed = !dryRun,
                dryRun,
                degreeU,
                degreeV,
                controlPointCount = controlPoints.Count,
                category = category.ToString(),
                boundaryMode = "open-nurbs-shell"
            };
        }
        finally { builder.Dispose(); }
    }
}
