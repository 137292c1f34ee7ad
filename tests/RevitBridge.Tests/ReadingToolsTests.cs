/*
 * Checks the read-only tools against models built inside each test. The helpers add walls, square
 * rooms and family instances through RevitProject.Change, and each test compares a tool's JSON
 * with the elements those helpers returned. Ids and Names project a JSON array onto one field per
 * item. The helpers are internal static, so other tests in the assembly can call them.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace RevitBridge.Tests;

/// <summary>Project info, reading the model and the type catalogues, on the template project.</summary>
public class ReadingToolsTests
{
    /// <summary>
    /// Matches by exact name; First throws if the template has no Level 1.
    /// </summary>
    internal static Level Level1(Document d) => new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == "Level 1");

    /// <summary>
    /// Builds a wall on Level 1 at z = 0 in feet, non-structural because of the false argument, and
    /// returns the element.
    /// </summary>
    internal static Wall AddWall(RevitProject p, double x0, double y0, double x1, double y1) =>
        p.Change(d => Wall.Create(d, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), Level1(d).Id, false));

    /// <summary>A placed room with a square boundary of the given side (feet) from the origin.</summary>
    internal static Room AddRoom(RevitProject p, string name, double side) => p.Change(d =>
    {
        // Places the room at the square's centre, so a side of 10 puts it at (5, 5, 0).
        var room = d.Add(new Room { Name = name, LevelId = Level1(d).Id }, BuiltInCategory.OST_Rooms).Place(new LocationPoint(new XYZ(side / 2, side / 2, 0)));
        var corners = new[] { XYZ.Zero, new XYZ(side, 0, 0), new XYZ(side, side, 0), new XYZ(0, side, 0) };
        // Each corner joins the next, and (i + 1) % 4 wraps the fourth segment back to the origin.
        // Every segment gets InvalidElementId as its element.
        room.boundary.Add(corners.Select((c, i) => new BoundarySegment(Line.CreateBound(c, corners[(i + 1) % 4]), ElementId.InvalidElementId)).ToList());
        return room;
    });

    /// <summary>
    /// Matches the type name, not the family name, and throws if no symbol has it.
    /// </summary>
    internal static FamilySymbol Symbol(Document d, string name) => new FilteredElementCollector(d).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Name == name);

    /// <summary>A family instance of the named type at a point, hosted when a host is given.</summary>
    internal static FamilyInstance AddInstance(RevitProject p, string type, XYZ point, Element host = null, StructuralType structural = StructuralType.NonStructural) => p.Change(d =>
    {
        var symbol = Symbol(d, type);
        // The symbol is activated before any instance of it is placed.
        symbol.Activate();
        // With a host, the overload that takes the host element is used. A door placed this way
        // then reports that wall as its host.
        return host == null ? d.Create.NewFamilyInstance(point, symbol, Level1(d), structural) : d.Create.NewFamilyInstance(point, symbol, host, Level1(d), structural);
    });

    /// <summary>
    /// Reads each item's field as a long. The key defaults to elementId, but some tools return id
    /// instead.
    /// </summary>
    internal static long[] Ids(JsonElement items, string key = "elementId") => items.EnumerateArray().Select(e => e.GetProperty(key).GetInt64()).ToArray();
    internal static string[] Names(JsonElement items, string key = "name") => items.EnumerateArray().Select(e => e.GetProperty(key).GetString()).ToArray();

    [Fact]
    public void SessionProjectAndCapabilityToolsDescribeTheOpenProject()
    {
        using var p = new RevitProject();
        // Moves the project base point to x = 10 feet. The coordinates tool reports this as 3.048,
        // that is, in metres.
        p.Change(d => ((BasePoint)BasePoint.GetProjectBasePoint(d)).position = new XYZ(10, 0, 0));
        var status = p.Call("revit_session_get_status").GetProperty("activeDocument");
        Assert.Equal(p.Document.Title, status.GetProperty("title").GetString());
        Assert.Equal(p.Document.ActiveView.Id.Value, status.GetProperty("activeViewId").GetInt64());
        Assert.Equal(p.Document.ProjectInformation.Id.Value, p.Call("revit_get_project").GetProperty("projectInformationId").GetInt64());
        Assert.Equal("Millimeters", p.Call("revit_project_get_units").GetProperty("formatting").GetProperty("length").GetProperty("label").GetString());
        var basePoint = p.Call("revit_project_get_coordinates").GetProperty("projectBasePoint").GetProperty("position");
        Assert.Equal(3.048, basePoint[0].GetDouble(), 6);
        Assert.Equal("2027", p.Call("revit_get_capabilities").GetProperty("revitVersion").GetString());
        var counts = p.Call("revit_get_design_readiness").GetProperty("counts");
        // The template holds 2 levels, 2 materials and 9 family types.
        Assert.Equal((2, 2, 9), (counts.GetProperty("levels").GetInt32(), counts.GetProperty("materials").GetInt32(), counts.GetProperty("familyTypes").GetInt32()));
        Assert.Equal("site-design", p.Call("revit_get_workflow", new { workflow = "site-design" }).GetProperty("workflow").GetString());
        Assert.False(p.Call("revit_get_worksharing_status").GetProperty("isWorkshared").GetBoolean());
        Assert.Empty(p.Call("revit_list_worksets").GetProperty("worksets").EnumerateArray());
        Assert.Empty(p.Call("revit_list_linked_documents").GetProperty("links").EnumerateArray());
        // Opens a new family document from the family template path and makes it active.
        // get_project then answers for that document, with projectInformationId null.
        p.Session.UIApplication.Activate(p.Session.Application.NewFamilyDocument(Path.Combine(p.Session.Application.FamilyTemplatePath, "Metric Generic Model.rft")));
        var family = p.Call("revit_get_project");
        Assert.Equal((true, JsonValueKind.Null), (family.GetProperty("isFamilyDocument").GetBoolean(), family.GetProperty("projectInformationId").ValueKind));
    }

    [Fact]
    public void SaveDocumentNeedsAPathThenWritesTheProjectFile()
    {
        using var p = new RevitProject();
        // Saving a model that has never had a path is refused.
        Assert.Contains("never been saved", Assert.ThrowsAny<Exception>(() => p.Call("revit_save_document")).Message);
        var path = Path.Combine(Directory.CreateTempSubdirectory("revit-save-").FullName, "House.rvt");
        p.Document.SaveAs(path);
        // A wall added after SaveAs leaves the model modified. save_document writes it to the same
        // path and clears IsModified.
        var wall = AddWall(p, 0, 0, 20, 0);
        var saved = p.Call("revit_save_document");
        Assert.Equal(("House", path), (saved.GetProperty("title").GetString(), saved.GetProperty("pathName").GetString()));
        // The saved file holds one tab-separated line per element, starting with element, the id
        // and the class name.
        Assert.Contains(File.ReadAllLines(path), line => line.StartsWith($"element\t{wall.Id.Value}\tWall"));
        Assert.False(p.Document.IsModified);
    }

    [Fact]
    public void ElementToolsReadLocationTypeParametersAndRelations()
    {
        using var p = new RevitProject();
        var wall = AddWall(p, 0, 0, 20, 0);
        var other = AddWall(p, 20, 0, 20, 15);
        var record = p.Call("revit_model_get_element", new { elementId = wall.Id.Value, includeTypeParameters = true }).GetProperty("element");
        // The 20-foot wall reads as 6.096 in the length dimension, while its Length parameter
        // reads 6096 mm.
        Assert.Equal(6.096, record.GetProperty("dimensions").GetProperty("length").GetDouble(), 6);
        Assert.Equal("Level 1", record.GetProperty("level").GetProperty("name").GetString());
        Assert.Equal("200 mm", record.GetProperty("typeParameters").GetProperty("Width").GetString());
        // typeParameters is null unless includeTypeParameters is true.
        Assert.Equal(JsonValueKind.Null, p.Call("revit_model_get_element", new { elementId = wall.Id.Value }).GetProperty("element").GetProperty("typeParameters").ValueKind);
        var parameters = p.Call("revit_get_element", new { elementId = wall.Id.Value }).GetProperty("parameters");
        Assert.Contains(parameters.EnumerateArray(), e => e.GetProperty("name").GetString() == "Length" && e.GetProperty("valueString").GetString() == "6096 mm");
        var details = p.Call("revit_get_elements_details", new { elementIds = new[] { wall.Id.Value, other.Id.Value } }).GetProperty("elements");
        // The second wall runs to y = 15, and its bounding box reports that model value in feet.
        // Unlike the length above, it is not converted.
        Assert.Equal(15, details[1].GetProperty("boundingBox").GetProperty("max")[1].GetDouble(), 6);
        var edges = p.Call("revit_model_get_relationships", new { elementId = wall.Id.Value }).GetProperty("edges").EnumerateArray()
            .Select(e => (e.GetProperty("Relation").GetString(), e.GetProperty("To").GetString())).ToArray();
        // The walls share the point (20, 0), so the first wall has a joins edge to the second,
        // plus an on_level edge to Level 1.
        Assert.Contains(("joins", $"wall:{other.Id.Value}"), edges);
        Assert.Contains(("on_level", $"level:{Level1(p.Document).Id.Value}"), edges);
        var door = AddInstance(p, "0915 x 2134mm", new XYZ(10, 0, 0), wall);
        Assert.Equal(wall.Id.Value, p.Call("revit_model_get_element", new { elementId = door.Id.Value }).GetProperty("element").GetProperty("host").GetProperty("id").GetInt64());
        var hosted = p.Call("revit_model_get_relationships", new { elementId = door.Id.Value }).GetProperty("edges").EnumerateArray();
        Assert.Contains(hosted, e => e.GetProperty("Relation").GetString() == "hosts" && e.GetProperty("From").GetString() == $"wall:{wall.Id.Value}");
        // Read as metres, the region spans x −1 to 10 m (about −3.3 to 32.8 ft) and y 1 to 5 m
        // (about 3.3 to 16.4 ft). That meets the second wall at x = 20, y 0 to 15 ft, but not the
        // first wall or the door at y = 0.
        var scene = p.Call("revit_model_get_scene_graph", new { levelId = Level1(p.Document).Id.Value, region = new { min = new[] { -1.0, 1, -1 }, max = new[] { 10.0, 5, 5 } } });
        Assert.Equal([$"wall:{other.Id.Value}"], Names(scene.GetProperty("Nodes"), "id"));
        // An unknown element id is refused with a message containing was not found.
        Assert.Contains("was not found", Assert.ThrowsAny<Exception>(() => p.Call("revit_model_get_element", new { elementId = 999999 })).Message);
    }

    [Fact]
    public void QueryToolsFilterByCategoryAndNameAndPage()
    {
        using var p = new RevitProject();
        var walls = new[] { AddWall(p, 0, 0, 10, 0), AddWall(p, 0, 5, 10, 5), AddWall(p, 0, 10, 10, 10) };
        // limit 2 returns the first two walls in creation order, with nextOffset 2 and truncated
        // set. Offset 2 then returns the third wall.
        var first = p.Call("revit_list_elements", new { category = "Walls", limit = 2 });
        Assert.Equal(walls.Take(2).Select(w => w.Id.Value), Ids(first.GetProperty("elements"), "id"));
        Assert.Equal((2, true), (first.GetProperty("nextOffset").GetInt32(), first.GetProperty("truncated").GetBoolean()));
        Assert.Equal([walls[2].Id.Value], Ids(p.Call("revit_list_elements", new { category = "Walls", limit = 2, offset = 2 }).GetProperty("elements"), "id"));
        // This query tool reports more pages through HasMore and keys items by elementId.
        var query = p.Call("revit_query_elements", new { category = "Walls", limit = 1, offset = 1 });
        Assert.Equal([walls[1].Id.Value], Ids(query.GetProperty("elements")));
        Assert.True(query.GetProperty("HasMore").GetBoolean());
        // nameContains matches part of a name, so "2" selects Level 2 only.
        var semantic = p.Call("revit_model_query_elements", new { category = "Levels", nameContains = "2" }).GetProperty("elements");
        Assert.Equal(["Level 2"], Names(semantic));
        var summary = p.Call("revit_get_model_summary").GetProperty("elementCountByCategory").EnumerateArray();
        Assert.Contains(summary, c => c.GetProperty("category").GetString() == "Walls" && c.GetProperty("count").GetInt32() == 3);
    }

    [Fact]
    public void ListToolsReadLevelsGridsRoomsSchemesAndMaterials()
    {
        using var p = new RevitProject();
        Assert.Equal(["Level 1", "Level 2"], Names(p.Call("revit_list_levels").GetProperty("levels")));
        var grid = p.Change(d => Grid.Create(d, Line.CreateBound(new XYZ(0, -5, 0), new XYZ(0, 20, 0))));
        Assert.Equal([grid.Id.Value], Ids(p.Call("revit_list_grids").GetProperty("grids")));
        // A 10-foot square room has an area of 100. The rooms list reports it unconverted.
        var office = AddRoom(p, "Office", 10);
        AddRoom(p, "Store", 20);
        // limit 1 returns only Office, the first room added, with hasMore true.
        var rooms = p.Call("revit_list_rooms", new { limit = 1 });
        Assert.Equal(["Office"], Names(rooms.GetProperty("rooms")));
        Assert.True(rooms.GetProperty("hasMore").GetBoolean());
        Assert.Equal(100, rooms.GetProperty("rooms")[0].GetProperty("area").GetDouble(), 6);
        var spatial = p.Call("revit_list_spatial_elements", new { kind = "room", maxTypes = 5 }).GetProperty("spatialElements");
        Assert.Equal(["room", "room"], spatial.EnumerateArray().Select(s => s.GetProperty("kind").GetString()));
        Assert.Empty(p.Call("revit_list_spatial_elements", new { kind = "space" }).GetProperty("spatialElements").EnumerateArray());
        Assert.Equal(["Gross Building", "Rentable"], Names(p.Call("revit_list_area_schemes").GetProperty("areaSchemes")));
        // offset 1 skips the first material, so the item at index 0 is Glass.
        var glass = p.Call("revit_list_materials", new { offset = 1 }).GetProperty("materials")[0];
        Assert.Equal(("Glass", "#C8DCF0", 80), (glass.GetProperty("name").GetString(), glass.GetProperty("revitColor").GetString(), glass.GetProperty("transparency").GetInt32()));
        Assert.Equal(office.Id.Value, rooms.GetProperty("rooms")[0].GetProperty("elementId").GetInt64());
    }

    [Fact]
    public void TypeCataloguesListFilterAndPage()
    {
        using var p = new RevitProject();
        // maxTypes 1 returns one door type and sets nextOffset to 1.
        var doors = p.Call("revit_list_family_types", new { category = "Doors", maxTypes = 1 });
        Assert.Equal(["0915 x 2134mm"], Names(doors.GetProperty("types"), "typeName"));
        Assert.Equal(1, doors.GetProperty("nextOffset").GetInt32());
        Assert.Equal(["300 x 450mm"], Names(p.Call("revit_list_family_types", new { familyName = "concrete-rectangular-column" }).GetProperty("types"), "typeName"));
        Assert.Equal(["Adaptive Panel"], Names(p.Call("revit_list_adaptive_family_types").GetProperty("items"), "familyName"));
        Assert.Equal(["Generic - 200mm"], Names(p.Call("revit_list_wall_types", new { nameContains = "200" }).GetProperty("wallTypes")));
        Assert.Empty(p.Call("revit_list_wall_types", new { nameContains = "Curtain" }).GetProperty("wallTypes").EnumerateArray());
        Assert.Equal(["Generic - 400mm"], Names(p.Call("revit_list_roof_types").GetProperty("roofTypes")));
        Assert.Equal(["Generic 300mm"], Names(p.Call("revit_list_floor_types").GetProperty("floorTypes")));
        var building = p.Call("revit_list_building_types", new { maxTypes = 2 });
        // maxTypes 2 returns the ceiling and floor kinds, with hasMore true.
        Assert.Equal(["ceiling", "floor"], Names(building.GetProperty("types"), "kind"));
        Assert.True(building.GetProperty("hasMore").GetBoolean());
        Assert.Equal(["10M", "16M"], Names(p.Call("revit_list_rebar_types").GetProperty("types")));
        Assert.Equal(["Section"], Names(p.Call("revit_list_view_family_types", new { viewFamily = "section" }).GetProperty("types")));
        Assert.Equal(["Architectural Plan"], Names(p.Call("revit_list_view_templates").GetProperty("templates")));
        // offset 1 with maxTypes 2 returns two systems and sets nextOffset to 1 + 2 = 3.
        var systems = p.Call("revit_list_mep_types", new { kind = "system", maxTypes = 2, offset = 1 });
        Assert.Equal(["Return Air", "Supply Air"], Names(systems.GetProperty("types")));
        Assert.Equal(3, systems.GetProperty("nextOffset").GetInt32());
        var tank = p.Change(d =>
        {
            // Builds a plumbing fixture with a piping connector manager. maxConnectors 2 then
            // returns connector ids 0 and 1 and nextOffset 2.
            var instance = d.Add(new FamilyInstance(), BuiltInCategory.OST_PlumbingFixtures);
            instance.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager(instance, Domain.DomainPiping, XYZ.Zero, XYZ.BasisX, XYZ.BasisY) };
            return instance;
        });
        var connectors = p.Call("revit_list_mep_connectors", new { elementId = tank.Id.Value, maxConnectors = 2 });
        Assert.Equal([0L, 1], Ids(connectors.GetProperty("connectors"), "id"));
        Assert.Equal(2, connectors.GetProperty("nextOffset").GetInt32());
        var wall = AddWall(p, 0, 0, 10, 0);
        // A wall has no MEP model, so the connectors tool refuses it with a message that mentions
        // MEP.
        Assert.Contains("MEP", Assert.ThrowsAny<Exception>(() => p.Call("revit_list_mep_connectors", new { elementId = wall.Id.Value })).Message);
    }
}
