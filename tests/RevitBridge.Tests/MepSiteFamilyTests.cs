/*
 * Drives the bridge's MEP routing, site, family and graph tools end to end: each test invokes
 * tools through project.Call with anonymous argument objects, then checks both the JSON reply and
 * the resulting state of the Revit document. Every test instance gets its own RevitProject and
 * temporary root. The constructor points three environment variables at folders under that root so
 * family, graph and data files land in isolated directories, and Dispose restores the earlier
 * values before disposing the project. Refused calls are checked by a substring of their exception
 * message, so the tools must keep those phrases in their errors.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RevitBridge.Tests;

/// <summary>MEP routing, site, family editing and Dynamo tools on the stand-in project.</summary>
public sealed class MepSiteFamilyTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for every test, so each test starts from its own
    /// fresh project.
    /// </summary>
    private readonly RevitProject project = new();
    private readonly string root = Directory.CreateTempSubdirectory("revit-r11-").FullName;
    /// <summary>
    /// Holds each variable's value from before the test, null when it was unset, so Dispose can put
    /// back exactly what was there.
    /// </summary>
    private readonly Dictionary<string, string?> saved = new();

    public MepSiteFamilyTests()
    {
        // Each pair names an environment variable and the subfolder of root it is redirected to;
        // the folder is created before the variable is set, so the tools always see an existing
        // directory.
        foreach (var (name, folder) in new[] { ("AI_FORUM_REVIT_FAMILY_ROOT", "families"), ("AI_FORUM_REVIT_DYNAMO_ROOT", "graphs"), ("XDG_DATA_HOME", "data") })
        {
            // The old value must be captured before the overwrite on the next line, or it would be
            // lost.
            saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(root, folder)).FullName);
        }
    }

    public void Dispose()
    {
        // Setting a variable to null removes it, so variables that were unset before the test end
        // up unset again. This also undoes the family root being cleared inside a test.
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        project.Dispose();
    }

    /// <summary>
    /// Returns the raw id value of the first element of class T, optionally matching the name
    /// exactly. With no name it takes whichever element the collector yields first, and First
    /// throws when nothing matches.
    /// </summary>
    private long Id<T>(string? name = null) where T : Element =>
        new FilteredElementCollector(project.Document).OfClass(typeof(T)).Cast<Element>().First(e => name == null || e.Name == name).Id.Value;

    /// <summary>
    /// Re-queries the document on every access rather than caching the id.
    /// </summary>
    private long Level1 => Id<Level>("Level 1");

    /// <summary>
    /// ThrowsAny accepts any exception type and fails the test if the call succeeds; the message is
    /// returned for substring checks.
    /// </summary>
    private string Refused(string tool, object arguments) => Assert.ThrowsAny<Exception>(() => project.Call(tool, arguments)).Message;

    /// <summary>
    /// Builds the element-and-connector reference shape that the fitting and connect tools take.
    /// </summary>
    private static object Ref(long element, int connector) => new { elementId = element, connectorId = connector };

    /// <summary>
    /// Curves expose their connector manager directly, while fittings expose it through MEPModel,
    /// so any other element is cast to FamilyInstance. Single throws if the connector id is absent
    /// or repeated.
    /// </summary>
    private Connector ConnectorOf(long element, int id) =>
        (project.Document.GetElement(new ElementId(element)) is MEPCurve curve ? curve.ConnectorManager : ((FamilyInstance)project.Document.GetElement(new ElementId(element))).MEPModel.ConnectorManager)
        .Connectors.Cast<Connector>().Single(c => c.Id == id);

    [Fact]
    public void PipesDuctsConduitsAndTraysAreJoinedByFittingsAndConnections()
    {
        // A straight pipe from (0,0,3) to (10,0,3); the test later treats its connector 1 as the
        // end that meets the route start at (10,0,3).
        var pipe = project.Call("revit_create_pipe", new { pipeTypeId = Id<PipeType>(), systemTypeId = Id<PipingSystemType>(), levelId = Level1, start = new[] { 0, 0, 3.0 }, end = new[] { 10, 0, 3.0 } }).GetProperty("id").GetInt64();
        // Three points give two segments meeting at the corner (10,8,3).
        var route = project.Call("revit_create_pipe_route", new { pipeTypeId = Id<PipeType>(), systemTypeId = Id<PipingSystemType>(), levelId = Level1, points = new[] { new[] { 10, 0, 3.0 }, new[] { 10, 8, 3.0 }, new[] { 20, 8, 3.0 } } });
        var segments = route.GetProperty("elementIds").EnumerateArray().Select(e => e.GetInt64()).ToArray();
        Assert.Equal(2, segments.Length);
        // The first segment runs from (10,0) to (10,8), so its length is 8, compared to 6 decimal
        // places.
        Assert.Equal(8, ((MEPCurve)project.Document.GetElement(new ElementId(segments[0]))).get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble(), 6);

        // Joins the end of the first segment (connector 1) to the start of the second (connector
        // 0); both sit at the corner, which is why the elbow's location is checked against
        // (10,8,3).
        var elbow = project.Call("revit_create_mep_fitting", new { kind = "elbow", connectors = new[] { Ref(segments[0], 1), Ref(segments[1], 0) } }).GetProperty("fittingElementId").GetInt64();
        var fitting = (FamilyInstance)project.Document.GetElement(new ElementId(elbow));
        // The elbow is the only pipe fitting, so the route tool placed no fitting of its own at
        // the corner.
        Assert.Equal([elbow], ReadingToolsTests.Ids(project.Call("revit_list_elements", new { category = "Pipe Fittings" }).GetProperty("elements"), "id"));
        Assert.True(new XYZ(10, 8, 3).IsAlmostEqualTo(((LocationPoint)fitting.Location).Point));
        Assert.True(ConnectorOf(segments[1], 0).IsConnectedTo(ConnectorOf(elbow, 1)));
        // Connects the straight pipe to the route directly, with no fitting between them.
        project.Call("revit_connect_mep_connectors", new { first = Ref(pipe, 1), second = Ref(segments[0], 0) });
        Assert.True(ConnectorOf(pipe, 1).IsConnectedTo(ConnectorOf(segments[0], 0)));
        // Pipe connector 1 was connected just above, so a union that uses it is refused.
        Assert.Contains("unconnected", Refused("revit_create_mep_fitting", new { kind = "union", connectors = new[] { Ref(pipe, 1), Ref(segments[1], 1) } }));

        // The duct uses the Supply Air system type while the route below uses Return Air; two
        // route points yield one segment.
        var duct = project.Call("revit_create_duct", new { ductTypeId = Id<DuctType>(), systemTypeId = Id<MechanicalSystemType>("Supply Air"), levelId = Level1, start = new[] { 0, 0, 9.0 }, end = new[] { 0, 6, 9.0 } }).GetProperty("id").GetInt64();
        var ducts = project.Call("revit_create_duct_route", new { ductTypeId = Id<DuctType>(), systemTypeId = Id<MechanicalSystemType>("Return Air"), levelId = Level1, points = new[] { new[] { 0, 6, 9.0 }, new[] { 5, 6, 9.0 } } });
        Assert.Equal(1, ducts.GetProperty("routeElementCount").GetInt32());
        // A duct connector and a pipe connector belong to different domains and cannot be joined.
        Assert.Contains("share one MEP domain", Refused("revit_connect_mep_connectors", new { first = Ref(duct, 0), second = Ref(pipe, 0) }));
        // Passing a piping system type where a duct needs one is refused, and the message names
        // the expected class.
        Assert.Contains("MechanicalSystemType", Refused("revit_create_duct", new { ductTypeId = Id<DuctType>(), systemTypeId = Id<PipingSystemType>(), levelId = Level1, start = new[] { 0, 0, 9.0 }, end = new[] { 0, 6, 9.0 } }));

        // Conduit and tray tools reply with elementId, and their routes with segmentIds and
        // createdSegmentCount, unlike the pipe tools.
        var conduit = project.Call("revit_create_conduit", new { conduitTypeId = Id<ConduitType>(), levelId = Level1, start = new[] { 0, 0, 7.0 }, end = new[] { 5, 0, 7.0 } }).GetProperty("elementId").GetInt64();
        var conduits = project.Call("revit_create_conduit_route", new { conduitTypeId = Id<ConduitType>(), levelId = Level1, points = new[] { new[] { 5, 0, 7.0 }, new[] { 5, 5, 7.0 } } }).GetProperty("segmentIds")[0].GetInt64();
        var tray = project.Call("revit_create_cable_tray", new { cableTrayTypeId = Id<CableTrayType>(), levelId = Level1, start = new[] { 5, -5, 7.0 }, end = new[] { 5, 0, 7.0 } }).GetProperty("elementId").GetInt64();
        var trays = project.Call("revit_create_cable_tray_route", new { cableTrayTypeId = Id<CableTrayType>(), levelId = Level1, points = new[] { new[] { 0, 2, 8.0 }, new[] { 4, 2, 8.0 }, new[] { 4, 6, 8.0 } } });
        Assert.Equal(2, trays.GetProperty("createdSegmentCount").GetInt32());
        // The conduit end, the conduit route start and the tray end all meet at (5,0,7), and a tee
        // joins the three.
        var tee = project.Call("revit_create_mep_fitting", new { kind = "tee", connectors = new[] { Ref(conduit, 1), Ref(conduits, 0), Ref(tray, 1) } }).GetProperty("fittingElementId").GetInt64();
        Assert.Equal(3, ((FamilyInstance)project.Document.GetElement(new ElementId(tee))).MEPModel.ConnectorManager.Connectors.Size);
        Assert.True(ConnectorOf(tray, 1).IsConnected);
    }

    [Fact]
    public void RoutesNeedTwoDistinctPointsAndAMatchingType()
    {
        // A single point falls outside the allowed count of 2 to 200 route points.
        Assert.Contains("2 to 200", Refused("revit_create_pipe_route", new { pipeTypeId = Id<PipeType>(), systemTypeId = Id<PipingSystemType>(), levelId = Level1, points = new[] { new[] { 0, 0, 0.0 } } }));
        Assert.Contains("between 2 and 200", Refused("revit_create_cable_tray_route", new { cableTrayTypeId = Id<CableTrayType>(), levelId = Level1, points = new[] { new[] { 0, 0, 0.0 } } }));
        // Two identical points give a zero-length segment.
        Assert.Contains("degenerate", Refused("revit_create_duct_route", new { ductTypeId = Id<DuctType>(), systemTypeId = Id<MechanicalSystemType>(), levelId = Level1, points = new[] { new[] { 0, 0, 0.0 }, new[] { 0, 0, 0.0 } } }));
        // A duct type id passed to a pipe route is refused as the wrong route kind.
        Assert.Contains("route kind", Refused("revit_create_pipe_route", new { pipeTypeId = Id<DuctType>(), systemTypeId = Id<PipingSystemType>(), levelId = Level1, points = new[] { new[] { 0, 0, 0.0 }, new[] { 1, 0, 0.0 } } }));
        Assert.Contains("cable tray type", Refused("revit_create_cable_tray_route", new { cableTrayTypeId = Id<ConduitType>(), levelId = Level1, points = new[] { new[] { 0, 0, 0.0 }, new[] { 1, 0, 0.0 } } }));
        // None of the refused calls above left any curve segment behind in the document.
        Assert.Empty(new FilteredElementCollector(project.Document).OfClass(typeof(MEPCurve)).ToElements());
    }

    [Fact]
    public void ToposolidsAreShapedAndSubdivided()
    {
        // The footprint corners span 100 by 80, giving an area of 8000; the interior point
        // (50,40,3) shapes the surface without changing the area, and the highest point (100,80,5)
        // sets the top at 5.
        var topo = project.Call("revit_create_toposolid", new { levelId = Level1, points = new[] { new[] { 0, 0, 0.0 }, new[] { 100, 0, 2.0 }, new[] { 100, 80, 5.0 }, new[] { 0, 80, 1.0 }, new[] { 50, 40, 3.0 } } }).GetProperty("toposolidId").GetInt64();
        var toposolid = (Toposolid)project.Document.GetElement(new ElementId(topo));
        Assert.Equal(8000, toposolid.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble(), 6);
        Assert.Equal(5, toposolid.get_BoundingBox(null).Max.Z, 6);
        // A triangle on Level 2 with one point at -1 is refused as too thin.
        Assert.Contains("too thin", Refused("revit_create_toposolid", new { levelId = Id<Level>("Level 2"), points = new[] { new[] { 0, 0, -1.0 }, new[] { 10, 0, 0.0 }, new[] { 0, 10, 0.0 } } }));

        // A dry run must leave the surface untouched, so the top stays at 5.
        project.Call("revit_shape_toposolid", new { toposolidId = topo, points = new[] { new[] { 20, 20, 12.0 } }, dryRun = true });
        Assert.Equal(5, toposolid.get_BoundingBox(null).Max.Z, 6);
        // requestedPoints echoes the two points sent, and the point at 12 becomes the new top.
        Assert.Equal(2, project.Call("revit_shape_toposolid", new { toposolidId = topo, points = new[] { new[] { 20, 20, 12.0 }, new[] { 30, 30, 4.0 } } }).GetProperty("requestedPoints").GetInt32());
        Assert.Equal(12, toposolid.get_BoundingBox(null).Max.Z, 6);
        // Two points at the same plan position (1,1) with different heights are refused.
        Assert.Contains("distinct", Refused("revit_shape_toposolid", new { toposolidId = topo, points = new[] { new[] { 1, 1, 1.0 }, new[] { 1, 1, 2.0 } } }));

        // A 20 by 20 square, area 400, lying well inside the 100 by 80 host.
        var square = new[] { new[] { 10, 10, 0.0 }, new[] { 30, 10, 0.0 }, new[] { 30, 30, 0.0 }, new[] { 10, 30, 0.0 } };
        // A dry run reports committed as false and creates nothing.
        Assert.False(project.Call("revit_create_toposolid_subdivision", new { hostToposolidId = topo, boundary = square, dryRun = true }).GetProperty("committed").GetBoolean());
        var sub = project.Call("revit_create_toposolid_subdivision", new { hostToposolidId = topo, boundary = square });
        var subdivision = project.Document.GetElement(new ElementId(sub.GetProperty("subdivisionId").GetInt64()));
        Assert.Equal(400, subdivision.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble(), 6);
        // The subdivision is itself a Toposolid, so the count is the host plus one.
        Assert.Equal(2, new FilteredElementCollector(project.Document).OfClass(typeof(Toposolid)).GetElementCount());
        // This triangle reaches x 120 and y 90, beyond the host footprint.
        Assert.Contains("inside the host", Refused("revit_create_toposolid_subdivision", new { hostToposolidId = topo, boundary = new[] { new[] { 90, 70, 0.0 }, new[] { 120, 70, 0.0 }, new[] { 120, 90, 0.0 } } }));
        // One vertex at height 1 makes the boundary non-planar.
        Assert.Contains("planar", Refused("revit_create_toposolid_subdivision", new { hostToposolidId = topo, boundary = new[] { new[] { 10, 10, 0.0 }, new[] { 30, 10, 1.0 }, new[] { 30, 30, 0.0 } } }));
    }

    [Fact]
    public void PropertyLinesAreCreatedListedAndReshaped()
    {
        // A 100 by 50 rectangle gives the previewed area of 5000, and the dry run creates no
        // property line.
        var rectangle = new[] { new[] { 0, 0, 0.0 }, new[] { 100, 0, 0.0 }, new[] { 100, 50, 0.0 }, new[] { 0, 50, 0.0 } };
        var preview = project.Call("revit_create_property_line", new { boundary = rectangle, dryRun = true });
        Assert.Equal(5000, preview.GetProperty("area").GetDouble(), 6);
        Assert.Equal(0, project.Call("revit_list_property_lines").GetProperty("count").GetInt32());
        var id = project.Call("revit_create_property_line", new { boundary = rectangle }).GetProperty("id").GetInt64();
        // A right triangle with legs 60 and 40 has area 0.5 × 60 × 40 = 1200.
        var reshaped = project.Call("revit_set_property_line_boundary", new { propertyLineId = id, boundary = new[] { new[] { 0, 0, 0.0 }, new[] { 60, 0, 0.0 }, new[] { 0, 40, 0.0 } } });
        Assert.Equal(1200, reshaped.GetProperty("area").GetDouble(), 6);
        var listed = project.Call("revit_list_property_lines").GetProperty("propertyLines")[0];
        Assert.Equal(id, listed.GetProperty("id").GetInt64());
        Assert.Equal(1200, listed.GetProperty("area").GetDouble(), 6);
        Assert.True(listed.GetProperty("closedLoop").GetBoolean());
        Assert.Contains("planar", Refused("revit_create_property_line", new { boundary = new[] { new[] { 0, 0, 0.0 }, new[] { 10, 0, 1.0 }, new[] { 0, 10, 0.0 } } }));
        // Three collinear points enclose no area and are refused.
        Assert.Contains("not valid", Refused("revit_set_property_line_boundary", new { propertyLineId = id, boundary = new[] { new[] { 0, 0, 0.0 }, new[] { 10, 0, 0.0 }, new[] { 20, 0, 0.0 } } }));
        // A level id is refused, and the message names the expected class.
        Assert.Contains("PropertyLine", Refused("revit_set_property_line_boundary", new { propertyLineId = Level1, boundary = rectangle }));
    }

    /// <summary>Builds the parametric box family and returns the path of its saved .rfa.</summary>
    private string CreateBoxFamily(string name)
    {
        // Sizes are in meters; the extra type widens the box to 2.4. Every flex-test cell must
        // match, and all six faces of the box must be locked.
        var family = project.Call("revit_family_create_parametric", new { name, width = 1.2, depth = 0.8, height = 2, types = new[] { new { name = name + " wide", width = 2.4 } } });
        Assert.All(family.GetProperty("flexTest").EnumerateArray(), cell => Assert.True(cell.GetProperty("matches").GetBoolean()));
        Assert.Equal(6, family.GetProperty("geometry").GetProperty("lockedFaces").GetInt32());
        return family.GetProperty("path").GetString()!;
    }

    [Fact]
    public void ParametricFamilyIsBuiltFlexedSavedAndLoaded()
    {
        var path = CreateBoxFamily("Box");
        // The saved file lands under the redirected data folder.
        Assert.StartsWith(Path.Combine(root, "data", "CybeLio", "revit-families"), path);
        // Opens the saved file as its own document, which is closed without saving after the
        // checks.
        var saved = project.Session.Application.OpenDocumentFile(path);
        var manager = saved.FamilyManager;
        // The base type comes first, followed by the extra type.
        Assert.Equal(new[] { "Box", "Box wide" }, manager.Types.Cast<FamilyType>().Select(t => t.Name));
        // Revit stores lengths in feet, so 1.2 m becomes 1.2 / 0.3048 ≈ 3.937.
        Assert.Equal(1.2 / 0.3048, manager.CurrentType.AsDouble(manager.get_Parameter("Width")).Value, 9);
        var box = new FilteredElementCollector(saved).OfClass(typeof(Extrusion)).FirstElement().get_BoundingBox(null);
        Assert.Equal(2 / 0.3048, box.Max.Z - box.Min.Z, 9);
        saved.Close(false);
        // The family was also loaded into the project, and its wide symbol carries the 2.4 m
        // width.
        var wide = (FamilySymbol)new FilteredElementCollector(project.Document).OfClass(typeof(FamilySymbol)).First(s => s.Name == "Box wide");
        Assert.Equal("Box", wide.FamilyName);
        Assert.Equal(2.4 / 0.3048, wide.LookupParameter("Width").AsDouble(), 9);
        // Lowercase "box" still collides with the loaded Box family, so the check ignores case.
        Assert.Contains("already loaded", Refused("revit_family_create_parametric", new { name = "box" }));
        Assert.Contains("name must be 1-60", Refused("revit_family_create_parametric", new { name = "Box/1" }));
        // A type named "crate" matches the family name "Crate" when case is ignored, so it is
        // refused.
        Assert.Contains("distinct valid name", Refused("revit_family_create_parametric", new { name = "Crate", types = new[] { new { name = "crate" } } }));
        // A width of 60 is outside the allowed range.
        Assert.Contains("0.01 to 50", Refused("revit_family_create_parametric", new { name = "Crate", width = 60 }));
    }

    [Fact]
    public void ApprovedFamilyFilesAreListedInspectedAndLoaded()
    {
        // Copies the Box file under a new name; the inspected family name follows the file name.
        File.Copy(CreateBoxFamily("Box"), Path.Combine(root, "families", "Crate.rfa"));
        // A non-.rfa file in the folder must not be listed.
        File.WriteAllText(Path.Combine(root, "families", "notes.txt"), "not a family");
        var files = project.Call("revit_list_approved_family_files").GetProperty("files");
        Assert.Equal("Crate.rfa", Assert.Single(files.EnumerateArray()).GetProperty("fileName").GetString());
        var inspected = project.Call("revit_inspect_approved_family_file", new { fileName = "Crate.rfa" });
        Assert.Equal("Crate", inspected.GetProperty("familyName").GetString());
        Assert.Equal(2, inspected.GetProperty("typeCount").GetInt32());
        Assert.Equal(3, inspected.GetProperty("parameterCount").GetInt32());
        // Only the requested type is loaded, so the family ends up with a single symbol.
        var loaded = project.Call("revit_load_family_symbol", new { fileName = "Crate.rfa", symbolName = "Box wide" });
        var symbol = (FamilySymbol)project.Document.GetElement(new ElementId(loaded.GetProperty("symbolId").GetInt64()));
        Assert.Equal(("Crate", "Box wide"), (symbol.FamilyName, symbol.Name));
        Assert.Single(symbol.Family.GetFamilySymbolIds());
        Assert.Contains("could not load", Refused("revit_load_family_symbol", new { fileName = "Crate.rfa", symbolName = "Box tall" }));
        // A parent-relative name, an absolute path and a non-.rfa name are all refused by the
        // file-name rule.
        foreach (var unapproved in new[] { "../Crate.rfa", Path.Combine(root, "families", "Crate.rfa"), "notes.txt" })
            Assert.Contains("single .rfa file name", Refused("revit_inspect_approved_family_file", new { fileName = unapproved }));
        Assert.Contains("not found", Refused("revit_load_family_symbol", new { fileName = "Missing.rfa", symbolName = "A" }));
        // Once the family root is unset, listing fails and the message names the missing variable.
        Environment.SetEnvironmentVariable("AI_FORUM_REVIT_FAMILY_ROOT", null);
        Assert.Contains("AI_FORUM_REVIT_FAMILY_ROOT", Refused("revit_list_approved_family_files", new { }));
    }

    [Fact]
    public void LoadedFamiliesAreEditedAndReloaded()
    {
        var path = CreateBoxFamily("Box");
        // Snapshot of the saved file, used later to show that editing changes the loaded family
        // and not this file.
        var file = File.ReadAllText(path);
        // The family name is matched ignoring case.
        var summary = project.Call("revit_get_family_document_summary", new { familyName = "box" });
        Assert.Equal(path, summary.GetProperty("path").GetString());
        Assert.Equal("Box", summary.GetProperty("currentTypeName").GetString());
        var symbol = (FamilySymbol)new FilteredElementCollector(project.Document).OfClass(typeof(FamilySymbol)).First(s => s.Name == "Box");

        // A bare 750 is read as millimeters, that is 0.75 m, and the dry run leaves the width at
        // 1.2 m.
        project.Call("revit_set_family_parameter", new { familyName = "Box", parameterName = "Width", value = 750, dryRun = true });
        Assert.Equal(1.2 / 0.3048, symbol.LookupParameter("Width").AsDouble(), 9);
        // The string "750" is accepted as a number.
        project.Call("revit_set_family_parameter", new { familyName = "Box", parameterName = "Width", value = "750" });
        Assert.Equal(0.75 / 0.3048, symbol.LookupParameter("Width").AsDouble(), 9);
        Assert.Contains("No family parameter", Refused("revit_set_family_parameter", new { familyName = "Box", parameterName = "Length", value = 1 }));
        Assert.Contains("finite number", Refused("revit_set_family_parameter", new { familyName = "Box", parameterName = "Width", value = "wide" }));

        // The profile is 1000 by 500 mm. With height 300 and offset 50, the solid runs from 50 to
        // 350 mm, and the triangular void cuts one hole.
        var profile = new[] { new[] { 0, 0.0 }, new[] { 1000, 0.0 }, new[] { 1000, 500.0 }, new[] { 0, 500.0 } };
        var extruded = project.Call("revit_create_family_extrusion", new { familyName = "Box", profile, voids = new[] { new[] { new[] { 100, 100.0 }, new[] { 200, 100.0 }, new[] { 200, 200.0 } } }, height = 300, offset = 50 });
        Assert.Equal(1, extruded.GetProperty("holeCount").GetInt32());
        Assert.Equal(file, File.ReadAllText(path));
        // Opens the family for editing from the project; it is closed without saving after the
        // check.
        var family = project.Document.EditFamily(new FilteredElementCollector(project.Document).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name == "Box"));
        // A Sketch.Size of 2 picks out the new extrusion from the original box.
        var extrusion = new FilteredElementCollector(family).OfClass(typeof(Extrusion)).Cast<Extrusion>().Single(e => e.Sketch.Size == 2);
        var box = extrusion.get_BoundingBox(null);
        // Millimeters become feet by dividing by 304.8, and the tuple is compared with the
        // Tolerance comparer.
        Assert.Equal((50 / 304.8, 350 / 304.8, 1000 / 304.8), (box.Min.Z, box.Max.Z, box.Max.X - box.Min.X), new Tolerance());
        family.Close(false);
        // A void spanning x 2000 to 2100 lies outside the 1000-wide profile.
        Assert.Contains("voids[0] must be fully inside", Refused("revit_create_family_extrusion", new { familyName = "Box", profile, voids = new[] { new[] { new[] { 2000, 0.0 }, new[] { 2100, 0.0 }, new[] { 2100, 100.0 } } }, height = 300 }));
        // An offset of 5000 is refused.
        Assert.Contains("offset must be finite", Refused("revit_create_family_extrusion", new { familyName = "Box", profile, height = 300, offset = 5000 }));
        Assert.Contains("not loaded", Refused("revit_get_family_document_summary", new { familyName = "Nothing" }));
        // Desk is not created in this test, yet the call succeeds, so it must already be loaded in
        // the project.
        Assert.True(project.Call("revit_create_family_extrusion", new { familyName = "Desk", profile, height = 300 }).GetProperty("mutated").GetBoolean());
    }

    /// <summary>
    /// Treats two triples as equal when the sum of their absolute differences is below 1e-9.
    /// </summary>
    private sealed class Tolerance : IEqualityComparer<(double, double, double)>
    {
        public bool Equals((double, double, double) a, (double, double, double) b) => Math.Abs(a.Item1 - b.Item1) + Math.Abs(a.Item2 - b.Item2) + Math.Abs(a.Item3 - b.Item3) < 1e-9;
        /// <summary>
        /// A constant hash makes every pair fall to Equals, so the tolerance alone decides.
        /// </summary>
        public int GetHashCode((double, double, double) value) => 0;
    }

    [Fact]
    public void DynamoGraphsAreValidatedAndRunFromTheApprovedRoot()
    {
        // The graph folder is the one the constructor redirected.
        var graphs = Path.Combine(root, "graphs");
        // Three nodes of two distinct types: nodeCount counts every node, while nodeTypes lists
        // each type once, in order of first appearance.
        File.WriteAllText(Path.Combine(graphs, "walls.dyn"), JsonSerializer.Serialize(new { Name = "walls", Nodes = new[] { new { NodeType = "CodeBlockNode", Id = "a" }, new { NodeType = "FunctionNode", Id = "b" }, new { NodeType = "CodeBlockNode", Id = "c" } } }));
        // A graph with no Nodes array, which running must refuse.
        File.WriteAllText(Path.Combine(graphs, "flat.dyn"), "{\"Name\":\"flat\"}");
        // Sits outside the graph folder but does exist, so the refusals below come from the path
        // rule and not from a missing file.
        File.WriteAllText(Path.Combine(root, "outside.dyn"), "{\"Nodes\":[]}");
        var validated = project.Call("revit_validate_dynamo_graph", new { fileName = "walls.dyn" });
        Assert.Equal(3, validated.GetProperty("nodeCount").GetInt32());
        Assert.Equal(new[] { "CodeBlockNode", "FunctionNode" }, validated.GetProperty("nodeTypes").EnumerateArray().Select(t => t.GetString()));
        var run = project.Call("revit_run_dynamo_graph", new { fileName = "walls.dyn" });
        // A real run reports Succeeded and ran automatically, while a dry run reports Cancelled
        // and did not run.
        Assert.Equal(("Succeeded", true), (run.GetProperty("commandResultType").GetString(), run.GetProperty("ranAutomatically").GetBoolean()));
        var dry = project.Call("revit_run_dynamo_graph", new { fileName = "walls.dyn", dryRun = true });
        Assert.Equal(("Cancelled", false), (dry.GetProperty("commandResultType").GetString(), dry.GetProperty("ranAutomatically").GetBoolean()));
        Assert.Contains("Nodes array", Refused("revit_run_dynamo_graph", new { fileName = "flat.dyn" }));
        Assert.Contains("not found", Refused("revit_validate_dynamo_graph", new { fileName = "missing.dyn" }));
        // A parent-relative name, an absolute path and a non-.dyn name are all refused.
        foreach (var outside in new[] { "../outside.dyn", Path.Combine(root, "outside.dyn"), "walls.json" })
            Assert.Contains("single .dyn file name", Refused("revit_run_dynamo_graph", new { fileName = outside }));
    }
}
