/*
 * Builds DirectShape solids, meshes and surfaces through the bridge's geometry tools and checks
 * the volumes, counts and bounds they report against closed-form values derived from the inputs,
 * all in internal feet. Square and Local make square boundaries, Box turns one into a cube, and
 * Volume reads a reply's volume field. Successful calls go through project.Call, while Refused
 * sends a raw tools/call request so the error surfaces from the JSON-RPC answer. Later tests read
 * geometry back from walls, floors and boxes, then run warnings, document diffs and clash checks
 * on a small, known set of elements.
 */
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitBridge.Tests;

/// <summary>DirectShape solids and surfaces, geometry read-out, QA, clashes and document diffs (internal units: feet).</summary>
public class GeometryToolsTests
{
    /// <summary>
    /// Four corners of an axis-aligned square, counter-clockwise seen from +Z, with side size and
    /// lower corner (x, y) at height z; Square(1, 1, 2, 3) gives (1,1,3), (3,1,3), (3,3,3),
    /// (1,3,3).
    /// </summary>
    private static double[][] Square(double x, double y, double size, double z) =>
        [[x, y, z], [x + size, y, z], [x + size, y + size, z], [x, y + size, z]];

    /// <summary>
    /// A 2D square of side 2 × half centred on the origin, used as a sweep profile; Local(0.5) has
    /// area 1.
    /// </summary>
    private static double[][] Local(double half) => [[-half, -half], [half, -half], [half, half], [-half, half]];

    /// <summary>
    /// Extrudes a square upward by its own side, giving a cube of side size with lowest corner (x,
    /// y, z), where y and z both default to x; Box(1, 2) spans 1..3 on every axis, while Box(1, 2,
    /// yz: 0) spans x 1..3 and y, z 0..2. Returns the new element id.
    /// </summary>
    private static long Box(RevitProject project, double x, double size, string name = "box", double? yz = null) =>
        project.Call("revit_create_solid_extrusion", new { boundary = Square(x, yz ?? x, size, yz ?? x), vector = new[] { 0, 0, 1 }, height = size, name }).GetProperty("elementId").GetInt64();

    /// <summary>The refusal's message (BridgeRuntime answers it as a JSON-RPC error).</summary>
    private static string Refused(RevitProject project, string tool, object arguments) =>
        Assert.ThrowsAny<Exception>(() => project.Send("tools/call", new { name = tool, arguments })).Message;

    private static double Volume(JsonElement result) => result.GetProperty("volume").GetDouble();

    [Fact]
    public void ExtrusionBlendAndBrepSolidsHoldTheirVolumes()
    {
        using var project = new RevitProject();
        // A 4 × 4 square whose first point is repeated at the end: the closing duplicate is
        // dropped (pointCount 4), and 16 × 2.5 gives the volume 40.
        var extrusion = project.Call("revit_create_solid_extrusion", new { boundary = Square(0, 0, 4, 0).Append([0, 0, 0]), vector = new[] { 0, 0, 1 }, height = 2.5, categoryName = "OST_Mass" });
        Assert.Equal(40, Volume(extrusion), 6);
        Assert.Equal(4, extrusion.GetProperty("pointCount").GetInt32());
        // The element is a DirectShape in the requested Mass category, rising to the 2.5 extrusion
        // height.
        var shape = (DirectShape)project.Document.GetElement(new ElementId(extrusion.GetProperty("elementId").GetInt64()));
        Assert.Equal("Mass", shape.Category.Name);
        Assert.Equal(2.5, shape.get_BoundingBox(null).Max.Z, 6);
        // Element count before the dry run, so the run can be shown to add nothing.
        var count = project.Document.elements.Count;
        // A dry run answers with a null element id and zero volume, and the document's element
        // count stays unchanged.
        var dry = project.Call("revit_create_solid_extrusion", new { boundary = Square(0, 0, 2, 0), vector = new[] { 1, 0, 0 }, height = 3, dryRun = true });
        Assert.Equal(JsonValueKind.Null, dry.GetProperty("elementId").ValueKind);
        Assert.Equal(0, Volume(dry), 6);
        Assert.Equal(count, project.Document.elements.Count);
        // Fewer than three boundary points, or a category outside the allowed set, is refused.
        Assert.Contains("3 to 200 points", Refused(project, "revit_create_solid_extrusion", new { boundary = Square(0, 0, 1, 0).Take(2) }));
        Assert.Contains("categoryName must be", Refused(project, "revit_create_solid_extrusion", new { boundary = Square(0, 0, 1, 0), categoryName = "OST_Walls" }));

        // Bottom 4 × 4 at z = 0 (area 16) to top 2 × 2 at z = 3 (area 4): the frustum volume h/3 ×
        // (A1 + A2 + √(A1·A2)) = 3/3 × (16 + 4 + 8) = 28.
        var blend = project.Call("revit_create_blend_solid", new { bottomBoundary = Square(0, 0, 4, 0), topBoundary = Square(1, 1, 2, 3) });
        Assert.Equal(28, Volume(blend), 6);
        Assert.Contains("same number of points", Refused(project, "revit_create_blend_solid", new { bottomBoundary = Square(0, 0, 4, 0), topBoundary = Square(1, 1, 2, 3).Take(3) }));

        // Corners of a cube of side 2; each face lists four corner indices wound so its normal
        // points outward, with the bottom face first, the top second, then the four sides.
        double[][] p = [[0, 0, 0], [2, 0, 0], [2, 2, 0], [0, 2, 0], [0, 0, 2], [2, 0, 2], [2, 2, 2], [0, 2, 2]];
        int[][] faces = [[0, 3, 2, 1], [4, 5, 6, 7], [0, 1, 5, 4], [1, 2, 6, 5], [2, 3, 7, 6], [3, 0, 4, 7]];
        var brep = project.Call("revit_create_brep_solid", new { faces = faces.Select(f => new { outer = f.Select(i => p[i]) }) });
        // Cube volume 2³ = 8, with six faces and twelve shared edges.
        Assert.Equal((8.0, 6, 12), (Volume(brep), brep.GetProperty("faceCount").GetInt32(), brep.GetProperty("edgeCount").GetInt32()));
        // Dropping the last face leaves an open shell, refused as not a closed solid.
        Assert.Contains("closed solid", Refused(project, "revit_create_brep_solid", new { faces = faces.Take(5).Select(f => f.Select(i => p[i])) }));
        // Reversing every face's winding turns all normals inward; that shell is refused as having
        // no measurable volume.
        var inward = faces.Select(f => f.Reverse().Select(i => p[i]));
        Assert.Contains("no measurable volume", Refused(project, "revit_create_brep_solid", new { faces = inward }));
    }

    [Fact]
    public void SweepsLoftAndRevolveFollowTheirProfiles()
    {
        using var project = new RevitProject();
        // A 1 × 1 profile along two 10-unit legs: 1 × 20 = 20.
        var swept = project.Call("revit_create_swept_solid", new { path = new[] { new[] { 0.0, 0, 0 }, [10, 0, 0], [10, 10, 0] }, profile = Local(0.5) });
        Assert.Equal(20, Volume(swept), 6);
        // A path with two equal points has a zero-length segment and is refused.
        Assert.Contains("degenerate segment", Refused(project, "revit_create_swept_solid", new { path = new[] { new[] { 0.0, 0, 0 }, [0, 0, 0] }, profile = Local(1) }));
        // Along a straight 10-unit spline path a 2 × 2 profile gives 4 × 10 = 40.
        var spline = project.Call("revit_create_spline_swept_solid", new { path = new[] { new[] { 0.0, 0, 0 }, [5, 0, 0], [10, 0, 0] }, profile = Local(1) });
        Assert.Equal(40, Volume(spline), 6);
        // The profile shrinks from 2 × 2 at parameter 0 to 1 × 1 at parameter 1 over a 10-unit
        // vertical path; the frustum formula gives 10/3 × (4 + 1 + 2) = 70/3.
        var sweptBlend = project.Call("revit_create_swept_blend_solid", new { path = new[] { new[] { 0.0, 0, 0 }, [0, 0, 5], [0, 0, 10] },
            profiles = new[] { new { parameter = 0.0, profile = Local(1) }, new { parameter = 1.0, profile = Local(0.5) } } });
        Assert.Equal(70.0 / 3, Volume(sweptBlend), 6);
        // A path turning from horizontal to vertical: the stations' frames must not turn over where
        // the reference axis changes, so an unchanged profile sweeps its full area along the path.
        double[][] bend = [[0, 0, 0], [10, 0, 0], [10, 0, 10]];
        var turning = project.Call("revit_create_swept_blend_solid", new { path = bend,
            profiles = new[] { 0.0, 0.5, 0.9, 1.0 }.Select(parameter => new { parameter, profile = Local(1) }) });
        // The spline sweep of the same profile along the same path gives the reference volume, and
        // the blend must land within 1 % of it.
        var sweep = Volume(project.Call("revit_create_spline_swept_solid", new { path = bend, profile = Local(1) }));
        Assert.InRange(Volume(turning), sweep * 0.99, sweep * 1.01);
        // Profile stations must begin at parameter 0; a first station at 0.2 is refused.
        Assert.Contains("start at parameter 0", Refused(project, "revit_create_swept_blend_solid", new { path = new[] { new[] { 0.0, 0, 0 }, [0, 0, 5], [0, 0, 10] },
            profiles = new[] { new { parameter = 0.2, profile = Local(1) }, new { parameter = 1.0, profile = Local(1) } } }));
        // Two stacked frustums, 4 × 4 to 2 × 2 over 3 units and back to 4 × 4 over another 3, each
        // 28 by the frustum formula: 56 in total.
        var loft = project.Call("revit_create_loft_solid", new { profiles = new[] { Square(0, 0, 4, 0), Square(1, 1, 2, 3), Square(0, 0, 4, 6) } });
        Assert.Equal(56, Volume(loft), 6);
        // A triangle of area 8 lofted to a 4 × 4 square 2 units up must fall strictly between the
        // two prisms, 8 × 2 = 16 and 16 × 2 = 32, with a 0.1 margin on each side.
        var triangleToSquare = project.Call("revit_create_loft_solid", new { profiles = new[] { new[] { new[] { 0.0, 0, 0 }, [4, 0, 0], [0, 4, 0] }, Square(0, 0, 4, 2) } });
        Assert.InRange(Volume(triangleToSquare), 8 * 2 + 0.1, 16 * 2 - 0.1);
        // One profile point lifted to z = 1 makes that profile non-planar, which is refused.
        Assert.Contains("coplanar", Refused(project, "revit_create_loft_solid", new { profiles = new[] { new[] { new[] { 0.0, 0, 0 }, [4, 0, 0], [4, 4, 1], [0, 4, 0] }, Square(0, 0, 4, 2) } }));
        // A 2 × 3 rectangle in the profile plane (radius 2, height 3), revolved about the Z axis
        // through the origin up to endAngle radians.
        object Revolve(double end) => new { axisOrigin = new[] { 0, 0, 0 }, axisDirection = new[] { 0, 0, 1 }, profile = new[] { new[] { 0.0, 0 }, [2, 0], [2, 3], [0, 3] }, endAngle = end };
        var cylinder = Volume(project.Call("revit_create_revolved_solid", Revolve(2 * Math.PI)));
        // A full turn makes a cylinder: π × 2² × 3 = 12π, checked to within 1 %.
        Assert.Equal(Math.PI * 12, cylinder, 0.01 * Math.PI * 12);
        // Half a turn gives half of the measured full cylinder.
        Assert.Equal(cylinder / 2, Volume(project.Call("revit_create_revolved_solid", Revolve(Math.PI))), 6);
        // endAngle 7 exceeds 2π ≈ 6.283 and is refused.
        Assert.Contains("no greater than 2 PI", Refused(project, "revit_create_revolved_solid", Revolve(7)));
    }

    [Fact]
    public void MeshesAndNurbsShapesAreStoredAsSolidsOrSurfaces()
    {
        using var project = new RevitProject();
        // A corner tetrahedron with three legs of 3 along the axes, each face wound so its normal
        // points outward; its volume is 3³/6 = 4.5.
        var tetrahedron = new { vertices = new[] { new[] { 0.0, 0, 0 }, [3, 0, 0], [0, 3, 0], [0, 0, 3] }, faces = new[] { new[] { 0, 2, 1 }, [0, 1, 3], [1, 2, 3], [0, 3, 2] } };
        // The preview reports the input's counts and bounds: 4 vertices, 4 triangles and a top at
        // z = 3.
        var preview = project.Call("revit_preview_mesh", tetrahedron);
        Assert.Equal((4, 4, 3.0), (preview.GetProperty("vertexCount").GetInt32(), preview.GetProperty("triangleCount").GetInt32(), preview.GetProperty("boundingBox").GetProperty("max")[2].GetDouble()));
        // A closed mesh is stored as one solid, and the geometry summary reads back its volume of
        // 4.5.
        var closed = project.Call("revit_get_geometry_summary", new { elementId = project.Call("revit_create_mesh", tetrahedron).GetProperty("elementId").GetInt64() });
        Assert.Equal((1, 4.5), (closed.GetProperty("solidCount").GetInt32(), closed.GetProperty("solidVolume").GetDouble()));
        // With only three faces the mesh is open, so it is kept as a mesh of three triangles with
        // no solid, in the requested Entourage category.
        var open = project.Call("revit_create_mesh", new { tetrahedron.vertices, faces = tetrahedron.faces.Take(3), categoryName = "OST_Entourage" });
        Assert.Equal("OST_Entourage", open.GetProperty("category").GetString());
        var openSummary = project.Call("revit_get_geometry_summary", new { elementId = open.GetProperty("elementId").GetInt64() });
        Assert.Equal((0, 1, 3), (openSummary.GetProperty("solidCount").GetInt32(), openSummary.GetProperty("meshCount").GetInt32(), openSummary.GetProperty("meshTriangleCount").GetInt32()));
        // Face index 4 lies beyond the four vertices (0..3) and is refused.
        Assert.Contains("outside the vertices array", Refused(project, "revit_preview_mesh", new { tetrahedron.vertices, faces = new[] { new[] { 0, 1, 4 } } }));

        // Clamped quadratic knots: with degree 2 and six knots, each direction holds 6 − 2 − 1 = 3
        // control points, 9 in all.
        double[] knots = [0, 0, 0, 1, 1, 1];
        // A 3 × 3 control net spanning 0..4 in X and Y, flat except for the middle point raised to
        // z = 4.
        var net = Enumerable.Range(0, 3).SelectMany(u => Enumerable.Range(0, 3).Select(v => new[] { 2.0 * u, 2.0 * v, u == 1 && v == 1 ? 4.0 : 0 })).ToArray();
        var surface = project.Call("revit_create_nurbs_surface", new { degreeU = 2, degreeV = 2, knotsU = knots, knotsV = knots, controlPoints = net, reverseOrientation = true });
        var box = project.Document.GetElement(new ElementId(surface.GetProperty("elementId").GetInt64())).get_BoundingBox(null);
        // The peak is 1, not 4: at u = v = 0.5 the middle point's quadratic weight is (2 × 0.5 ×
        // 0.5)² = 0.25, and 0.25 × 4 = 1.
        Assert.Equal((4, 4, 1), (box.Max.X, box.Max.Y, box.Max.Z));
        // Eight control points for a 3 × 3 net are refused.
        Assert.Contains("exactly 9 points", Refused(project, "revit_create_nurbs_surface", new { degreeU = 2, degreeV = 2, knotsU = knots, knotsV = knots, controlPoints = net.Skip(1) }));

        // Corners of the unit cube; each patch below lists four of them as a 2 × 2 bilinear
        // control net.
        double[][] c = [[0, 0, 0], [1, 0, 0], [0, 1, 0], [1, 1, 0], [0, 0, 1], [1, 0, 1], [0, 1, 1], [1, 1, 1]];
        int[][] patches = [[4, 6, 5, 7], [0, 1, 2, 3], [1, 5, 3, 7], [0, 2, 4, 6], [2, 3, 6, 7], [0, 4, 1, 5]];
        // A degree-1 patch with clamped knots 0, 0, 1, 1 is a flat quad through its four corners.
        object Patch(int[] corners) => new { degreeU = 1, degreeV = 1, knotsU = new[] { 0, 0, 1, 1 }, knotsV = new[] { 0, 0, 1, 1 }, controlPoints = corners.Select(i => c[i]) };
        var solid = project.Call("revit_create_nurbs_solid", new { faces = patches.Select(Patch) });
        // Six patches close the unit cube, giving volume 1 and 12 edges.
        Assert.Equal((1.0, 12), (Volume(solid), solid.GetProperty("edgeCount").GetInt32()));
        // Five patches leave the topology open and are refused.
        Assert.Contains("topology is open", Refused(project, "revit_create_nurbs_solid", new { faces = patches.Take(5).Select(Patch) }));
    }

    [Fact]
    public void BooleanOperationsKeepWhatLiesInsideOrOutside()
    {
        using var project = new RevitProject();
        // Cubes: a spans 0..2 on every axis (volume 8) and b spans 1..3; far is a unit cube at
        // 10..11, clear of the rest; beside spans x 1..3 with y and z 0..2.
        long a = Box(project, 0, 2), b = Box(project, 1, 2), far = Box(project, 10, 1), beside = Box(project, 1, 2, yz: 0);
        // Combines the two elements into a new Mass element and returns its volume.
        double Operate(long first, long second, string operation) =>
            Volume(project.Call("revit_boolean_solid_operation", new { elementIds = new[] { first, second }, operation, categoryName = "OST_Mass" }));
        // a and b overlap in a unit cube: union 8 + 8 − 1 = 15, difference 8 − 1 = 7, intersection
        // 1, all checked with loose tolerances.
        Assert.Equal(15, Operate(a, b, "union"), 0.3);
        Assert.Equal(7, Operate(a, b, "difference"), 0.3);
        Assert.Equal(1, Operate(a, b, "intersect"), 0.1);
        // a and beside share x 1..2 over a 2 × 2 cross-section, 4 units: union 12, difference 4,
        // intersection 4, compared exactly.
        Assert.Equal((12, 4, 4), (Operate(a, beside, "union"), Operate(a, beside, "difference"), Operate(a, beside, "intersect")));
        // The disjoint far cube adds its volume of 1 to a's 8 on union and removes nothing on
        // difference.
        Assert.Equal(9, Operate(a, far, "union"), 6);
        Assert.Equal(8, Operate(a, far, "difference"), 6);
        // Disjoint solids have an empty intersection, refused as having no measurable volume; the
        // same id given twice is refused too.
        Assert.Contains("no measurable volume", Refused(project, "revit_boolean_solid_operation", new { elementIds = new[] { a, far }, operation = "intersect" }));
        Assert.Contains("two different elements", Refused(project, "revit_boolean_solid_operation", new { elementIds = new[] { a, a }, operation = "union" }));
    }

    [Fact]
    public void GeometryReadOutComesFromElementShapes()
    {
        using var project = new RevitProject();
        // The level at elevation 0, found by direct lookup in the document's elements.
        var level = project.Document.elements.Values.OfType<Level>().First(l => l.Elevation == 0);
        // A diagonal wall from (0, 0) to (10, 10), of length √200.
        var wall = project.Change(d => Wall.Create(d, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 10, 0)), level.Id, false));
        // A 10 × 10 floor outline at x 20..30, y 0..10, closed by joining each corner i to corner
        // (i + 1) mod 4.
        var corners = Square(20, 0, 10, 0).Select(p => new XYZ(p[0], p[1], p[2])).ToArray();
        var outline = CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])).ToList());
        var floor = project.Change(d => Floor.Create(d, [outline], Floor.GetDefaultFloorType(d, false), level.Id));
        var summary = project.Call("revit_get_geometry_summary", new { elementId = wall.Id.Value });
        // The wall's solid volume is its length √200 × 10 × its width.
        Assert.Equal(Math.Sqrt(200) * 10 * wall.Width, summary.GetProperty("solidVolume").GetDouble(), 6);
        var box = Box(project, 0, 2);
        var mesh = project.Call("revit_get_element_mesh", new { elementId = box });
        // The cube's mesh has two triangles per face, 12 in all, and 36 vertices, three per
        // triangle; under a 5-triangle cap the output is marked truncated.
        Assert.Equal((12, 36, false), (mesh.GetProperty("triangleCount").GetInt32(), mesh.GetProperty("vertexCount").GetInt32(), mesh.GetProperty("truncated").GetBoolean()));
        Assert.True(project.Call("revit_get_element_mesh", new { elementId = box, maxTriangles = 5 }).GetProperty("truncated").GetBoolean());
        // maxTriangles also accepts the string "all", which lifts the cap.
        Assert.Equal(12, project.Call("revit_geometry_extract_elements", new { elementIds = new[] { box }, includeMesh = true, maxTriangles = "all" }).GetProperty("meshTriangles").GetInt32());

        var extracted = project.Call("revit_geometry_extract_elements", new { elementIds = new[] { floor.Id.Value, box }, includeMesh = true });
        var floorNode = extracted.GetProperty("elements")[0];
        // Floor outlines come from the top faces: four points, the first at z = 0.
        Assert.Equal("top_faces", floorNode.GetProperty("loopsFrom").GetString());
        Assert.Equal(4, floorNode.GetProperty("loops")[0].GetArrayLength());
        Assert.Equal(0, floorNode.GetProperty("loops")[0][0][2].GetDouble(), 9);
        Assert.Equal(12, extracted.GetProperty("elements")[1].GetProperty("mesh").GetProperty("faces").GetArrayLength());
        // meshTriangles totals all returned elements: the box's 12 plus the floor's 12.
        Assert.Equal(24, extracted.GetProperty("meshTriangles").GetInt32());
        // Only the floor is returned for this region; the wall and the cube are not.
        var region = project.Call("revit_geometry_extract_region", new { region = new { min = new[] { 5.0, -1, -1 }, max = new[] { 10.0, 4, 1 } } });
        Assert.Equal([floor.Id.Value], region.GetProperty("elements").EnumerateArray().Select(e => e.GetProperty("id").GetInt64()));
        // min must lie strictly below max on every axis, so equal X values are refused.
        Assert.Contains("below region.max", Refused(project, "revit_geometry_extract_region", new { region = new { min = new[] { 1.0, 1, 1 }, max = new[] { 1.0, 2, 2 } } }));
    }

    [Fact]
    public void QaReportsWarningsChangesAndClashes()
    {
        using var project = new RevitProject();
        var level = project.Document.elements.Values.OfType<Level>().First(l => l.Elevation == 0);
        // Document version before any test edits.
        var opened = project.Call("revit_get_document_diff").GetProperty("versionGuid").GetString();
        var kept = project.Change(d => Wall.Create(d, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)), level.Id, false));
        var doomed = project.Change(d => Wall.Create(d, Line.CreateBound(new XYZ(0, 5, 0), new XYZ(10, 5, 0)), level.Id, false));
        // Document version once both walls exist; diffs from here see only later edits.
        var since = project.Call("revit_get_document_diff").GetProperty("versionGuid").GetString();
        // a spans 0..2 on every axis; b spans x 1..3 with y and z 0..2, overlapping a in a 1 × 2 ×
        // 2 block of volume 4; far is a unit cube at 10..11.
        long a = Box(project, 0, 2), b = Box(project, 1, 2, yz: 0), far = Box(project, 10, 1);
        // Renaming kept marks it modified; this warning names both walls, while the next one names
        // no element.
        project.Change(d => { kept.Name = "renamed"; d.PostFailure(FailureSeverity.Warning, "Highlighted walls overlap.", kept.Id, doomed.Id); return 0; });
        project.Change(d => { d.PostFailure(FailureSeverity.Warning, "Room is not enclosed."); return 0; });

        // Only a preview of deleting doomed: the warning naming doomed is still counted below.
        project.Call("revit_preview_mutation", new { tool = "revit_delete_elements", arguments = new { elementIds = new[] { doomed.Id.Value } } });
        // limit = 1 lists one warning, while warningCount still reports both and capped flags the
        // cut.
        var warnings = project.Call("revit_validate_model", new { limit = 1 });
        Assert.Equal((2, true), (warnings.GetProperty("warningCount").GetInt32(), warnings.GetProperty("capped").GetBoolean()));
        Assert.Equal("Highlighted walls overlap.", warnings.GetProperty("warnings")[0].GetProperty("description").GetString());
        Assert.Equal([kept.Id.Value, doomed.Id.Value], warnings.GetProperty("warnings")[0].GetProperty("elementIds").EnumerateArray().Select(i => i.GetInt64()));
        // Deleting doomed drops the overlap warning that named it, leaving only the room warning.
        project.Call("revit_delete_elements", new { elementIds = new[] { doomed.Id.Value } });
        Assert.Equal("Room is not enclosed.", project.Call("revit_validate_model").GetProperty("warnings").EnumerateArray().Single().GetProperty("description").GetString());

        // Since the version taken after the walls: the three boxes were created, kept was renamed
        // and doomed was deleted.
        var diff = project.Call("revit_get_document_diff", new { sinceDocumentVersion = since });
        // Ids are sorted ascending so that lists compare regardless of reply order.
        long[] Ids(JsonElement e, string name) => e.GetProperty(name).EnumerateArray().Select(i => i.GetInt64()).Order().ToArray();
        Assert.Equal([a, b, far], Ids(diff, "createdElementIds"));
        Assert.Equal([kept.Id.Value], Ids(diff, "modifiedElementIds"));
        Assert.Equal([doomed.Id.Value], Ids(diff, "deletedElementIds"));
        // From the opening version, kept counts as created rather than modified, and doomed,
        // created and deleted within the span, is not among the created ids.
        Assert.Equal([kept.Id.Value, a, b, far], Ids(project.Call("revit_get_document_diff", new { sinceDocumentVersion = opened }), "createdElementIds"));
        // sinceDocumentVersion must parse as a version GUID.
        Assert.Contains("valid document version", Refused(project, "revit_get_document_diff", new { sinceDocumentVersion = "not-a-guid" }));

        // Only the boxes of a and b overlap, in the 1 × 2 × 2 block of volume 4.
        var boxes = project.Call("revit_check_bounding_box_clashes", new { elementIds = new[] { a, b, far } });
        Assert.Equal((1, 4.0), (boxes.GetProperty("clashCount").GetInt32(), boxes.GetProperty("clashes")[0].GetProperty("volume").GetDouble()));
        // A clearance of 5 makes all three pairs count as clashing.
        Assert.Equal(3, project.Call("revit_check_bounding_box_clashes", new { elementIds = new[] { a, b, far }, clearance = 5 }).GetProperty("clashCount").GetInt32());
        // The exact solid check finds the same pair, with a as first and b as second, and the same
        // overlap of 4.
        var solids = project.Call("revit_check_solid_clashes", new { elementIds = new[] { a, b, far } });
        Assert.Equal((1, a, b), (solids.GetProperty("clashCount").GetInt32(), solids.GetProperty("clashes")[0].GetProperty("first").GetInt64(), solids.GetProperty("clashes")[0].GetProperty("second").GetInt64()));
        Assert.Equal(4, solids.GetProperty("clashes")[0].GetProperty("overlapVolume").GetDouble(), 6);

        // design_qa combines warnings, the diff and the clash checks in one reply; maxWarnings 1
        // caps the warning list, and includeSolidIntersections adds the exact clash check.
        var qa = project.Call("revit_design_qa", new { maxWarnings = 1, sinceDocumentVersion = since, elementIds = new[] { a, b, far }, includeSolidIntersections = true });
        Assert.Equal(1, qa.GetProperty("sanity").GetProperty("warnings").GetArrayLength());
        Assert.Equal([doomed.Id.Value], Ids(qa.GetProperty("changes"), "deletedElementIds"));
        Assert.Equal(1, qa.GetProperty("clashes").GetProperty("clashCount").GetInt32());
        Assert.Equal(1, qa.GetProperty("exactClashes").GetProperty("clashCount").GetInt32());
        // Without includeSolidIntersections the exact-clash section is null.
        Assert.Equal(JsonValueKind.Null, project.Call("revit_design_qa").GetProperty("exactClashes").ValueKind);
    }
}
