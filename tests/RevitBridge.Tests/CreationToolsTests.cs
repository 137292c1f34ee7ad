/*
 * Calls each Revit creation tool through RevitProject.Call on a new template project per test,
 * then checks the resulting elements directly in the document's element table and computed
 * parameters. Lengths are in feet; expected values built from millimetre sizes divide by 304.8.
 * Level 2 sits at 4000 mm, so its elevation appears as 4000 / 304.8. Failing calls throw, and the
 * tests match the messages and, where it matters, check that nothing was left behind.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitBridge.Tests;

/// <summary>The creation tools (datums, walls, openings, slabs, roofs, stairs, rooms, family instances, rebar) on the template project.</summary>
public class CreationToolsTests
{
    /// <summary>
    /// Returns the id of the first level with exactly this name and throws if there is none.
    /// </summary>
    private static long Level(RevitProject p, string name) => p.Document.elements.Values.OfType<Level>().First(l => l.Name == name).Id.Value;
    /// <summary>
    /// Returns the first plan view of the given view type.
    /// </summary>
    private static long ViewOf(RevitProject p, ViewType type) => p.Document.elements.Values.OfType<ViewPlan>().First(v => v.ViewType == type).Id.Value;
    /// <summary>
    /// Reads a built-in parameter as a double in the document's internal units.
    /// </summary>
    private static double Param(RevitProject p, long id, BuiltInParameter parameter) => p.Document.GetElement(new ElementId(id)).get_Parameter(parameter).AsDouble();
    private static long[] Ids(JsonElement array) => array.EnumerateArray().Select(e => e.GetInt64()).ToArray();

    /// <summary>The error text of a tool call that fails.</summary>
    private static string Fails(RevitProject p, string tool, object arguments) => Assert.ThrowsAny<Exception>(() => p.Call(tool, arguments)).Message;

    /// <summary>A closed 20 x 16 ft box of walls on Level 1; returns the wall ids (south, east, north, west).</summary>
    private static long[] Box(RevitProject p) =>
        Ids(p.Call("revit_create_walls", new { levelId = Level(p, "Level 1"), height = 10, segments = new[] { new[] { 0.0, 0, 20, 0 }, new[] { 20.0, 0, 20, 16 }, new[] { 20.0, 16, 0, 16 }, new[] { 0.0, 16, 0, 0 } } }).GetProperty("wallIds"));

    [Fact]
    public void DatumToolsCreateLevelsGridsPlanesAndModelCurves()
    {
        using var p = new RevitProject();
        // The elevation given in the request is stored on the new level as-is.
        var levels = p.Call("revit_create_levels", new { levels = new[] { new { name = "Roof", elevation = 26.0 } } }).GetProperty("levels")[0];
        Assert.Equal(26.0, ((Level)p.Document.GetElement(new ElementId(levels.GetProperty("id").GetInt64()))).Elevation);
        // Level names clash ignoring case, so "level 1" collides with Level 1.
        Assert.Contains("already exists", Fails(p, "revit_create_levels", new { levels = new[] { new { name = "level 1", elevation = 50.0 } } }));

        // Each grid segment is [x0, y0, x1, y1], and the second one runs 30 ft along Y.
        var grids = p.Call("revit_create_grids", new { segments = new[] { new[] { 0.0, 0, 0, 30 }, new[] { 10.0, 0, 10, 30 } } });
        Assert.Equal(2, grids.GetProperty("createdCount").GetInt32());
        Assert.Equal(30, ((Grid)p.Document.GetElement(new ElementId(Ids(grids.GetProperty("elementIds"))[1]))).Curve.Length, 6);

        // The normal is the bubble-to-free direction crossed with the cut vector: (1,0,0) ×
        // (0,0,1) = (0,-1,0), hence Y = -1.
        var plane = new { bubbleEnd = new[] { 0.0, 0, 0 }, freeEnd = new[] { 10.0, 0, 0 }, cutVector = new[] { 0.0, 0, 1 } };
        var planes = p.Call("revit_create_reference_planes", new { viewId = ViewOf(p, ViewType.FloorPlan), planes = new[] { plane } });
        Assert.Equal(-1, ((ReferencePlane)p.Document.GetElement(new ElementId(Ids(planes.GetProperty("elementIds"))[0]))).Normal.Y, 6);

        var curves = new object[] { new { start = new[] { 0.0, 0, 0 }, end = new[] { 4.0, 3, 0 } }, new { kind = "spline", points = new[] { new[] { 0.0, 0, 0 }, new[] { 5.0, 5, 0 }, new[] { 10.0, 0, 0 } } } };
        // dryRun returns a previewedCount but adds no curves to the document.
        var preview = p.Call("revit_create_model_curves", new { planeOrigin = new[] { 0.0, 0, 0 }, planeNormal = new[] { 0.0, 0, 1 }, curves, dryRun = true });
        Assert.Equal(2, preview.GetProperty("previewedCount").GetInt32());
        Assert.Empty(p.Document.elements.Values.OfType<ModelCurve>());
        // The line from (0,0,0) to (4,3,0) has length 5.
        var made = Ids(p.Call("revit_create_model_curves", new { planeOrigin = new[] { 0.0, 0, 0 }, planeNormal = new[] { 0.0, 0, 1 }, curves }).GetProperty("ids"));
        Assert.Equal(5, Param(p, made[0], BuiltInParameter.CURVE_ELEM_LENGTH), 6);
        // A curve that leaves the z = 0 plane is refused with a message naming the sketch plane.
        Assert.Contains("sketch plane", Fails(p, "revit_create_model_curves", new { planeOrigin = new[] { 0.0, 0, 0 }, planeNormal = new[] { 0.0, 0, 1 }, curves = new[] { new { start = new[] { 0.0, 0, 1 }, end = new[] { 4.0, 3, 0 } } } }));
    }

    [Fact]
    public void WallToolsCreateStraightArcAndSplineWallsAndWarnOfOverlap()
    {
        using var p = new RevitProject();
        // A wall 10 ft long and 12 ft high has a computed area of 120.
        var wall = p.Call("revit_create_wall", new { startX = 0, startY = 0, startZ = 0, endX = 10, endY = 0, endZ = 0, height = 12 });
        Assert.Equal(120, Param(p, wall.GetProperty("created").GetInt64(), BuiltInParameter.HOST_AREA_COMPUTED), 6);
        // The box's south wall overlaps the first wall along y = 0, which raises the overlap
        // warning that names walls[0].
        var walls = Box(p);
        Assert.Equal(10, Param(p, walls[1], BuiltInParameter.WALL_USER_HEIGHT_PARAM));
        Assert.Contains(p.Document.GetWarnings(), w => w.GetDescriptionText().Contains("overlap") && w.GetFailingElements().Contains(new ElementId(walls[0])));
        // An id that is not a level is refused, and the message names levelId.
        Assert.Contains("levelId", Fails(p, "revit_create_walls", new { levelId = 1, segments = new[] { new[] { 0.0, 0, 1, 0 } } }));

        // Start, through and end points give a half circle of radius 10, so the length is about
        // 10π, checked to one decimal place.
        var arc = p.Call("revit_create_arc_walls", new { levelId = Level(p, "Level 1"), height = 8, arcs = new[] { new { start = new[] { 0.0, 30, 0 }, through = new[] { 10.0, 40, 0 }, end = new[] { 20.0, 30, 0 } } } });
        Assert.Equal(Math.PI * 10, Param(p, Ids(arc.GetProperty("wallIds"))[0], BuiltInParameter.CURVE_ELEM_LENGTH), 1);
        var spline = p.Call("revit_create_spline_walls", new { levelId = Level(p, "Level 1"), paths = new[] { new[] { new[] { 0.0, 50, 0 }, new[] { 10.0, 55, 0 }, new[] { 20.0, 50, 0 } } } });
        var splineWall = (Wall)p.Document.GetElement(new ElementId(Ids(spline.GetProperty("ids"))[0]));
        // The spline bows away from its 20 ft chord, so it is longer than 20.
        Assert.True(splineWall.Curve.Length > 20);
        // Points at z = 0 do not match Level 2's elevation, so the call is refused.
        Assert.Contains("level elevation", Fails(p, "revit_create_spline_walls", new { levelId = Level(p, "Level 2"), paths = new[] { new[] { new[] { 0.0, 50, 0 }, new[] { 10.0, 55, 0 }, new[] { 20.0, 50, 0 } } } }));
    }

    /// <summary>
    /// Four corners of an axis-aligned rectangle at height z, in counter-clockwise order.
    /// </summary>
    private static double[][] Rect(double x0, double y0, double x1, double y1, double z = 0) => new[] { new[] { x0, y0, z }, new[] { x1, y0, z }, new[] { x1, y1, z }, new[] { x0, y1, z } };
    /// <summary>
    /// Passing a null view gives the model bounding box.
    /// </summary>
    private static BoundingBoxXYZ Box(RevitProject p, long id) => p.Document.GetElement(new ElementId(id)).get_BoundingBox(null);

    [Fact]
    public void OpeningToolsCutWallsAndSlabsInsideTheirHosts()
    {
        using var p = new RevitProject();
        var south = Box(p)[0];
        // The opening spans x 2..6 and z 1..7, which removes 4 × 6 = 24 from the 20 × 10 = 200
        // wall area.
        var opening = p.Call("revit_create_wall_opening", new { wallId = south, start = new[] { 2.0, 0, 1 }, end = new[] { 6.0, 0, 7 } });
        Assert.Equal(south, ((Opening)p.Document.GetElement(new ElementId(opening.GetProperty("id").GetInt64()))).Host.Id.Value);
        Assert.Equal(200 - 24, Param(p, south, BuiltInParameter.HOST_AREA_COMPUTED), 6);
        // Corners at y = 5 lie off the wall, so no rectangle on the wall can be formed.
        Assert.Contains("rectangle", Fails(p, "revit_create_wall_opening", new { wallId = south, start = new[] { 2.0, 5, 1 }, end = new[] { 6.0, 5, 7 } }));

        var floor = p.Call("revit_create_floor", new { levelId = Level(p, "Level 1"), boundary = Rect(0, 0, 20, 16) }).GetProperty("id").GetInt64();
        // A 2 × 2 cut takes 4 from the 320 slab area.
        p.Call("revit_create_host_opening", new { hostId = floor, boundary = Rect(2, 2, 4, 4), perpendicularFace = true });
        Assert.Equal(320 - 4, Param(p, floor, BuiltInParameter.HOST_AREA_COMPUTED), 6);
        // A boundary reaching x = 24 passes the slab edge at 20, and a wall is not an accepted
        // host.
        Assert.Contains("outside the host", Fails(p, "revit_create_host_opening", new { hostId = floor, boundary = Rect(18, 2, 24, 4) }));
        Assert.Contains("floor, ceiling or roof", Fails(p, "revit_create_host_opening", new { hostId = south, boundary = Rect(2, 2, 4, 4) }));
    }

    [Fact]
    public void FloorAndCeilingToolsMakeSlabsOfTheRequestedTypeAndOutline()
    {
        using var p = new RevitProject();
        var level = Level(p, "Level 1");
        var floorType = p.Document.elements.Values.OfType<FloorType>().First().Id.Value;
        var floor = p.Call("revit_create_floor", new { levelId = level, boundary = Rect(0, 0, 20, 16) });
        // The default floor type is 300 mm thick, so the volume is 320 × 300 / 304.8.
        Assert.Equal(320 * 300 / 304.8, Param(p, floor.GetProperty("id").GetInt64(), BuiltInParameter.HOST_VOLUME_COMPUTED), 6);
        Assert.Equal(2, p.Call("revit_create_floors", new { levelId = level, floorTypeId = floorType, boundaries = new[] { Rect(0, 0, 1, 1), Rect(2, 0, 3, 1) } }).GetProperty("count").GetInt32());
        Assert.Equal("Generic 300mm", p.Call("revit_create_typed_floor", new { floorTypeId = floorType, levelId = level, boundary = Rect(0, 0, 5, 5) }).GetProperty("floorType").GetString());
        var wallType = p.Document.elements.Values.OfType<WallType>().First().Id.Value;
        // A wall type id given as floorTypeId is refused, and so is a floor type id given as
        // levelId.
        Assert.Contains("No matching floor type", Fails(p, "revit_create_typed_floor", new { floorTypeId = wallType, levelId = level, boundary = Rect(0, 0, 5, 5) }));
        Assert.Contains("levelId", Fails(p, "revit_create_floor", new { levelId = floorType, boundary = Rect(0, 0, 5, 5) }));
        // A 20 × 10 rectangle closed on top by a half circle of radius 10, so the area is 200 +
        // 50π, checked to whole units.
        var curved = new object[]
        {
            new { kind = "line", start = new[] { 0.0, 0, 0 }, end = new[] { 20.0, 0, 0 } }, new { kind = "line", start = new[] { 20.0, 0, 0 }, end = new[] { 20.0, 10, 0 } },
            new { kind = "arc", start = new[] { 20.0, 10, 0 }, end = new[] { 0.0, 10, 0 }, through = new[] { 10.0, 20, 0 } }, new { kind = "line", start = new[] { 0.0, 10, 0 }, end = new[] { 0.0, 0, 0 } },
        };
        var curvedFloor = Ids(p.Call("revit_create_curved_floors", new { levelId = level, boundaries = new[] { curved } }).GetProperty("floorIds"))[0];
        Assert.Equal(200 + Math.PI * 50, Param(p, curvedFloor, BuiltInParameter.HOST_AREA_COMPUTED), 0);

        var ceiling = p.Call("revit_create_ceiling", new { levelId = level, boundary = Rect(0, 0, 20, 16) }).GetProperty("ceilingId").GetInt64();
        // The ceiling sits 8 ft above Level 1.
        Assert.Equal(8, Box(p, ceiling).Min.Z, 6);
        Assert.Equal(2, p.Call("revit_create_ceilings", new { levelId = level, boundaries = new[] { Rect(0, 0, 1, 1), Rect(2, 0, 3, 1) } }).GetProperty("count").GetInt32());
        var ceilingType = p.Document.elements.Values.OfType<CeilingType>().First().Id.Value;
        Assert.Equal("Generic", p.Call("revit_create_typed_ceiling", new { ceilingTypeId = ceilingType, levelId = level, boundary = Rect(0, 0, 5, 5) }).GetProperty("ceilingType").GetString());
        var curvedCeiling = Ids(p.Call("revit_create_curved_ceilings", new { levelId = level, ceilingTypeId = ceilingType, boundaries = new[] { curved } }).GetProperty("ceilingIds"))[0];
        Assert.Equal(200 + Math.PI * 50, Param(p, curvedCeiling, BuiltInParameter.HOST_AREA_COMPUTED), 0);
    }

    [Fact]
    public void RoofToolsMakeFootprintRoofsAndApplyTheSlopesTheRequestDefines()
    {
        using var p = new RevitProject();
        var level = Level(p, "Level 2");
        // The outline is placed at Level 2's height, about 13.1234 ft.
        var roof = p.Call("revit_create_roof", new { levelId = level, boundary = Rect(0, 0, 20, 16, 13.1234) });
        Assert.Equal(4, roof.GetProperty("footprintCurveCount").GetInt32());
        Assert.Equal(320, Param(p, roof.GetProperty("roofId").GetInt64(), BuiltInParameter.HOST_AREA_COMPUTED), 6);
        Assert.Equal(new[] { 4, 4 }, p.Call("revit_create_roofs", new { levelId = level, boundaries = new[] { Rect(0, 0, 1, 1), Rect(2, 0, 3, 1) } }).GetProperty("footprintCurveCounts").EnumerateArray().Select(c => c.GetInt32()));
        var roofType = p.Document.elements.Values.OfType<RoofType>().First().Id.Value;
        Assert.Equal("Generic - 400mm", p.Call("revit_create_typed_roof", new { roofTypeId = roofType, levelId = level, boundary = Rect(0, 0, 5, 5) }).GetProperty("roofType").GetString());

        // Omits slopeDegrees for edges that define no slope.
        object Edge(double x0, double y0, double x1, double y1, double? slope) => slope is null
            ? new { kind = "line", start = new[] { x0, y0, 0 }, end = new[] { x1, y1, 0 } }
            : new { kind = "line", start = new[] { x0, y0, 0 }, end = new[] { x1, y1, 0 }, slopeDegrees = slope.Value };
        // Sloping only the two long edges makes a gable; the flat outline defines no slopes,
        // giving counts 2 and 0.
        var gable = new[] { Edge(0, 0, 20, 0, 30), Edge(20, 0, 20, 16, null), Edge(20, 16, 0, 16, 30), Edge(0, 16, 0, 0, null) };
        var flat = new[] { Edge(0, 0, 20, 0, null), Edge(20, 0, 20, 16, null), Edge(20, 16, 0, 16, null), Edge(0, 16, 0, 0, null) };
        var roofs = p.Call("revit_create_curved_roofs", new { levelId = level, boundaries = new[] { gable, flat } });
        Assert.Equal(new[] { 2, 0 }, roofs.GetProperty("definedSlopeCounts").EnumerateArray().Select(c => c.GetInt32()));
        var ids = Ids(roofs.GetProperty("roofIds"));
        // top is the Level 2 elevation plus the 400 mm roof thickness. The gable ridge adds half
        // the 16 ft width times tan 30°.
        var top = 4000 / 304.8 + 400 / 304.8;
        Assert.Equal(top + 8 * Math.Tan(Math.PI / 6), Box(p, ids[0]).Max.Z, 6);
        Assert.Equal(top, Box(p, ids[1]).Max.Z, 6);
        // A 90° edge slope is refused.
        var steep = new[] { Edge(0, 0, 20, 0, 90), Edge(20, 0, 20, 16, null), Edge(20, 16, 0, 16, null), Edge(0, 16, 0, 0, null) };
        Assert.Contains("slope angle", Fails(p, "revit_create_curved_roofs", new { levelId = level, boundaries = new[] { steep } }));
    }

    [Fact]
    public void StraightStairRisesBetweenTheLevelsOrIsDroppedWhenItsRunIsTooShort()
    {
        using var p = new RevitProject();
        var (base1, top) = (Level(p, "Level 1"), Level(p, "Level 2"));
        // A 25 ft run from Level 1 to Level 2, 4 ft wide, yields 23 risers.
        var stair = p.Call("revit_create_straight_stair", new { baseLevelId = base1, topLevelId = top, start = new[] { 0.0, 0, 0 }, end = new[] { 25.0, 0, 0 }, desiredWidth = 4 });
        var run = (StairsRun)p.Document.GetElement(new ElementId(stair.GetProperty("runId").GetInt64()));
        Assert.Equal(4, run.ActualRunWidth);
        Assert.Equal(stair.GetProperty("stairId").GetInt64(), run.hostId.Value);
        Assert.Equal(4000 / 304.8, Box(p, stair.GetProperty("stairId").GetInt64()).Max.Z, 6);
        Assert.Equal(23, p.Document.GetElement(new ElementId(stair.GetProperty("stairId").GetInt64())).LookupParameter("Actual Number of Risers").AsInteger());
        // A 10 ft run cannot fit the rise. The refused stair leaves nothing behind, so only one
        // Stairs element remains.
        Assert.Contains("too short", Fails(p, "revit_create_straight_stair", new { baseLevelId = base1, topLevelId = top, start = new[] { 0.0, 10, 0 }, end = new[] { 10.0, 10, 0 } }));
        Assert.Single(p.Document.elements.Values.OfType<Stairs>());
        // A base level above the top level is refused.
        Assert.Contains("higher", Fails(p, "revit_create_straight_stair", new { baseLevelId = top, topLevelId = base1, start = new[] { 0.0, 10, 0 }, end = new[] { 30.0, 10, 0 } }));
    }

    [Fact]
    public void RoomsSpacesAndAreasTakeTheBoundaryThatEnclosesTheirPoint()
    {
        using var p = new RevitProject();
        var level = Level(p, "Level 1");
        var walls = Box(p);
        // At the box centre the room is bounded by the four walls: area 20 × 16 = 320 and
        // perimeter 2 × (20 + 16) = 72.
        var room = p.Call("revit_create_room", new { levelId = level, x = 10, y = 8, name = "Hall", number = "101" }).GetProperty("elementId").GetInt64();
        var element = p.Call("revit_get_element", new { elementId = room });
        Assert.Contains("Hall", element.ToString());
        var hall = (Room)p.Document.GetElement(new ElementId(room));
        Assert.Equal((320, 72), (hall.Area, hall.Perimeter));
        Assert.Equal(walls.OrderBy(id => id), hall.GetBoundarySegments(new SpatialElementBoundaryOptions())[0].Select(s => s.ElementId.Value).OrderBy(id => id));

        // A separation line at x = 10 halves the existing room to 160 without re-placing it.
        var lines = p.Call("revit_create_room_boundary_lines", new { viewId = ViewOf(p, ViewType.FloorPlan), segments = new[] { new[] { 10.0, 0, 10, 16 } } });
        Assert.Equal(1, lines.GetProperty("createdCount").GetInt32());
        Assert.Equal(160, hall.Area, 6);
        // The point (40, 40) lies outside every boundary, so that room gets area 0 and a
        // not-enclosed warning.
        var rooms = Ids(p.Call("revit_create_rooms", new { levelId = level, placements = new object[] { new { x = 5, y = 8 }, new { x = 40, y = 40, name = "Outside" } } }).GetProperty("elementIds"));
        Assert.Equal((160.0, 0.0), (((Room)p.Document.GetElement(new ElementId(rooms[0]))).Area, ((Room)p.Document.GetElement(new ElementId(rooms[1]))).Area));
        Assert.Contains(p.Document.GetWarnings(), w => w.GetDescriptionText().Contains("not in a properly enclosed region"));
        // The two rooms that share the separation line form the single adjacent edge; sorting
        // makes the comparison independent of edge direction.
        var adjacent = p.Call("revit_model_get_scene_graph", new { levelId = level }).GetProperty("Edges").EnumerateArray().Single(e => e.GetProperty("Relation").GetString() == "adjacent");
        Assert.Equal([$"room:{room}", $"room:{rooms[0]}"], new[] { adjacent.GetProperty("From").GetString(), adjacent.GetProperty("To").GetString() }.Order());

        // A space at (5, 4) is bounded by the walls, the x = 10 line and this y = 8 line: 10 × 8 =
        // 80. The room keeps 160, so space lines do not split rooms.
        p.Call("revit_create_space_boundary_lines", new { viewId = ViewOf(p, ViewType.FloorPlan), segments = new[] { new[] { 0.0, 8, 20, 8 } } });
        var space = p.Call("revit_create_space", new { levelId = level, x = 5, y = 4, name = "Plant" }).GetProperty("elementId").GetInt64();
        Assert.Equal(80, ((SpatialElement)p.Document.GetElement(new ElementId(space))).Area, 6);
        Assert.Equal(160, hall.Area, 6);
        // Spaces are numbered in order, so the second space gets "2".
        var spaces = Ids(p.Call("revit_create_spaces", new { levelId = level, placements = new[] { new { x = 15, y = 12 } } }).GetProperty("elementIds"));
        Assert.Equal("2", ((SpatialElement)p.Document.GetElement(new ElementId(spaces[0]))).Number);

        var areaPlan = ViewOf(p, ViewType.AreaPlan);
        // Areas can only be placed in an area plan.
        Assert.Contains("area plan", Fails(p, "revit_create_area", new { viewId = ViewOf(p, ViewType.FloorPlan), x = 5, y = 5 }));
        var areaLines = p.Call("revit_create_area_boundary_lines", new { viewId = areaPlan, segments = new[] { new[] { -1.0, -1, 21, -1 }, new[] { 21.0, -1, 21, 17 }, new[] { 21.0, 17, -1, 17 }, new[] { -1.0, 17, -1, -1 } } });
        Assert.Equal(4, areaLines.GetProperty("createdCount").GetInt32());
        var area = (Area)p.Document.GetElement(new ElementId(p.Call("revit_create_area", new { viewId = areaPlan, x = 5, y = 5 }).GetProperty("elementId").GetInt64()));
        Assert.Equal((22 * 18, "Gross Building"), (area.Area, area.AreaScheme.Name));
        // A second area placed in the same enclosed region also measures 396.
        var areas = Ids(p.Call("revit_create_areas", new { viewId = areaPlan, placements = new[] { new { x = 15, y = 15, name = "B" } } }).GetProperty("elementIds"));
        Assert.Equal(22 * 18, ((Area)p.Document.GetElement(new ElementId(areas[0]))).Area, 6);
    }

    [Fact]
    public void FamilyToolsPlaceFreeHostedStructuralAndAdaptiveInstances()
    {
        using var p = new RevitProject();
        var level = Level(p, "Level 1");
        // A rotation of 90° is stored as π/2 radians.
        var desk = p.Call("revit_place_family_instance", new { familyName = "Desk", typeName = "1525 x 0762mm", levelId = level, x = 5, y = 5, rotationDegrees = 90 });
        var placed = (FamilyInstance)p.Document.GetElement(new ElementId(desk.GetProperty("elementId").GetInt64()));
        Assert.Equal((Math.PI / 2, "Furniture"), (((LocationPoint)placed.Location).Rotation, placed.Category.Name));
        Assert.Contains("No matching", Fails(p, "revit_place_family_instance", new { familyName = "Desk", typeName = "Chair", levelId = level, x = 5, y = 5 }));
        Assert.Equal(2, p.Call("revit_place_family_instances", new { familyName = "Generic Box", levelId = level, points = new[] { new[] { 1.0, 1, 0 }, new[] { 3.0, 1, 0 } } }).GetProperty("placedCount").GetInt32());

        var south = Box(p)[0];
        // A point 0.1 ft off the wall line is accepted, while y = 3 is refused below. The door
        // cuts 915 × 2134 mm from the wall area.
        var door = p.Call("revit_place_hosted_family_instance", new { familyName = "Single-Flush", category = "doors", hostWallId = south, levelId = level, x = 5, y = 0.1, z = 0 });
        Assert.Equal(south, ((FamilyInstance)p.Document.GetElement(new ElementId(door.GetProperty("elementId").GetInt64()))).Host.Id.Value);
        Assert.Equal(200 - 915 * 2134 / (304.8 * 304.8), Param(p, south, BuiltInParameter.HOST_AREA_COMPUTED), 6);
        Assert.Contains("does not lie in the host wall", Fails(p, "revit_place_hosted_family_instance", new { familyName = "Single-Flush", category = "doors", hostWallId = south, levelId = level, x = 5, y = 3, z = 0 }));
        var floor = p.Call("revit_create_floor", new { levelId = level, boundary = Rect(0, 0, 20, 16) }).GetProperty("id").GetInt64();
        // A floor id given as the host wall is refused.
        Assert.Contains("must reference a wall", Fails(p, "revit_place_hosted_family_instance", new { familyName = "Single-Flush", category = "doors", hostWallId = floor, levelId = level, x = 5, y = 0, z = 0 }));
        // Each window's z becomes its sill height.
        var windows = Ids(p.Call("revit_place_hosted_family_instances", new { familyName = "Fixed", category = "windows", hostWallId = south, levelId = level, placements = new[] { new { x = 10, y = 0, z = 3 }, new { x = 15, y = 0, z = 3 } } }).GetProperty("placedInstanceIds"));
        Assert.Equal(3, Param(p, windows[1], BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM));

        // memberType brace gives the Brace structural type.
        var brace = p.Call("revit_place_structural_member", new { familyName = "Concrete-Rectangular Beam", memberType = "brace", levelId = level, start = new[] { 0.0, 0, 0 }, end = new[] { 10.0, 0, 10 } });
        Assert.Equal(Autodesk.Revit.DB.Structure.StructuralType.Brace, ((FamilyInstance)p.Document.GetElement(new ElementId(brace.GetProperty("elementId").GetInt64()))).StructuralType);
        var beams = p.Call("revit_place_structural_members", new { familyName = "Concrete-Rectangular Beam", levelId = level, segments = new[] { new { start = new[] { 0.0, 0, 10 }, end = new[] { 20.0, 0, 10 } } } });
        Assert.Equal(20, ((LocationCurve)p.Document.GetElement(new ElementId(Ids(beams.GetProperty("elementIds"))[0])).Location).Curve.Length, 6);
        // The column runs from Level 1 at 0 up to Level 2.
        var column = p.Call("revit_place_structural_column", new { familyName = "Concrete-Rectangular-Column", levelId = level, x = 0, y = 0 }).GetProperty("elementId").GetInt64();
        Assert.Equal((0, 4000 / 304.8), (Box(p, column).Min.Z, Box(p, column).Max.Z));
        Assert.Equal(3, p.Call("revit_place_structural_columns", new { familyName = "Concrete-Rectangular-Column", levelId = level, points = new[] { new { x = 10.0, y = 0.0 }, new { x = 20.0, y = 0.0 }, new { x = 20.0, y = 16.0 } } }).GetProperty("count").GetInt32());

        // The panel takes exactly four corner points, here at z = 12.
        var corners = Rect(0, 0, 4, 4, 12);
        var panel = p.Call("revit_place_adaptive_component", new { familyName = "Adaptive Panel", points = corners });
        Assert.Equal(4, Box(p, panel.GetProperty("placedInstanceId").GetInt64()).Max.X);
        var count = p.Document.elements.Count;
        // One placement with only three points fails the whole batch, and the unchanged element
        // count shows nothing was placed.
        Assert.Contains("exactly 4", Fails(p, "revit_place_adaptive_components", new { familyName = "Adaptive Panel", placements = new[] { corners, corners[..3] } }));
        Assert.Equal(count, p.Document.elements.Count);
        Assert.Equal(2, p.Call("revit_place_adaptive_components", new { familyName = "Adaptive Panel", placements = new[] { corners, Rect(5, 0, 9, 4, 12) } }).GetProperty("placedCount").GetInt32());
    }

    [Fact]
    public void FreeFormRebarIsMadeInsideItsHostOnly()
    {
        using var p = new RevitProject();
        var south = Box(p)[0];
        var barType = p.Document.elements.Values.OfType<Autodesk.Revit.DB.Structure.RebarBarType>().First().Id.Value;
        // The L-shaped path is 18 ft along the wall plus 8 ft up, 26 in total.
        var path = new[] { new[] { 1.0, 0, 1 }, new[] { 19.0, 0, 1 }, new[] { 19.0, 0, 9 } };
        // dryRun reports previewed but creates no rebar.
        Assert.True(p.Call("revit_create_freeform_rebar", new { hostId = south, barTypeId = barType, paths = new[] { path }, dryRun = true }).GetProperty("previewed").GetBoolean());
        Assert.Empty(p.Document.elements.Values.OfType<Autodesk.Revit.DB.Structure.Rebar>());
        var created = p.Call("revit_create_freeform_rebar", new { hostId = south, barTypeId = barType, paths = new[] { path }, style = "stirrup" });
        var rebar = (Autodesk.Revit.DB.Structure.Rebar)p.Document.GetElement(new ElementId(created.GetProperty("id").GetInt64()));
        Assert.Equal((26.0, "StirrupTie", south), (rebar.TotalLength, created.GetProperty("style").GetString(), rebar.hostId.Value));
        // A path at y = 5 lies outside the wall, and passing the wall id as the bar type is
        // refused with a message naming RebarBarType.
        Assert.Contains("do not lie inside the host", Fails(p, "revit_create_freeform_rebar", new { hostId = south, barTypeId = barType, paths = new[] { new[] { new[] { 1.0, 5, 1 }, new[] { 19.0, 5, 1 } } } }));
        Assert.Contains("RebarBarType", Fails(p, "revit_create_freeform_rebar", new { hostId = south, barTypeId = south, paths = new[] { path } }));
    }
}
