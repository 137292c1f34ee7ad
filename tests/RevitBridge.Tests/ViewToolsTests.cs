/*
 * Exercises the add-in's view tools end to end by opening a RevitProject, calling tools by name
 * with anonymous argument objects, and checking both the JSON result and the Revit document
 * afterwards. Setup edits such as walls, grids or templates go straight to the document through
 * Change, while the behaviour under test always goes through Call or Send. Failure cases use
 * Refused, which expects an exception and returns its message so a test can match a fragment of
 * the refusal text. Exports and imports are confined to folders named by environment variables,
 * which TempRoot points at fresh directories and restores on Dispose.
 */
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitBridge.Tests;

/// <summary>Views, sheets, schedules, annotation, captures, exports and imports, through the add-in's request handler.</summary>
public class ViewToolsTests
{
    /// <summary>
    /// Reads an id-valued result property as a 64-bit number, matching ElementId.Value.
    /// </summary>
    private static long Id(JsonElement result, string name) => result.GetProperty(name).GetInt64();

    /// <summary>
    /// ThrowsAny accepts any exception type from the handler, so the tests depend only on the
    /// message text, not on the exception class.
    /// </summary>
    private static string Refused(RevitProject project, string tool, object arguments) =>
        Assert.ThrowsAny<Exception>(() => project.Call(tool, arguments)).Message;

    /// <summary>
    /// Returns the first view family type of the requested family; First throws if the document has
    /// none, which fails the test at setup.
    /// </summary>
    private static long TypeOf(Document document, ViewFamily family) =>
        new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == family).Id.Value;

    /// <summary>
    /// Creates a straight wall on the active view's level between two plan points at z 0, inside a
    /// committed change.
    /// </summary>
    private static Wall AddWall(RevitProject project, double x0, double y0, double x1, double y1) =>
        project.Change(d => Wall.Create(d, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), d.ActiveView.LevelId, false));

    /// <summary>Points an environment variable at a fresh folder for the test's lifetime.</summary>
    private sealed class TempRoot : IDisposable
    {
        private readonly string variable;
        /// <summary>
        /// Holds the value from before construction, possibly null, so Dispose can put it back;
        /// setting a variable to null removes it.
        /// </summary>
        private readonly string? previous;
        /// <summary>
        /// Each instance creates its own uniquely named directory, so tests never share export or
        /// import output.
        /// </summary>
        public readonly string Path = Directory.CreateTempSubdirectory("revit-views-").FullName;
        /// <summary>
        /// The variable points at the new folder at once, so every tool call after construction
        /// sees it.
        /// </summary>
        public TempRoot(string variable) { this.variable = variable; previous = Environment.GetEnvironmentVariable(variable); Environment.SetEnvironmentVariable(variable, Path); }
        public void Dispose() => Environment.SetEnvironmentVariable(variable, previous);
    }

    [Fact]
    public void ActiveViewListsOpenSheetsViewportsAndTemplates()
    {
        using var project = new RevitProject();
        var document = project.Document;
        // The project opens with a floor plan as its active view, which this cast relies on.
        var plan = (ViewPlan)document.ActiveView;
        var active = project.Call("revit_get_active_view");
        Assert.Equal(plan.Id.Value, Id(active, "viewId"));
        Assert.Equal(plan.LevelId.Value, Id(active, "generatingLevelId"));
        // With limit 2 the list must be cut to two entries and flagged as truncated, which needs
        // more than two views in the project.
        var views = project.Call("revit_list_views", new { limit = 2 });
        Assert.Equal(2, views.GetProperty("views").GetArrayLength());
        Assert.True(views.GetProperty("isTruncated").GetBoolean());
        var threeD = new FilteredElementCollector(document).OfClass(typeof(View3D)).First().Id.Value;
        // Opening the 3D view must both report its type and make it the UI document's active view.
        Assert.Equal("ThreeD", project.Call("revit_open_view", new { viewId = threeD }).GetProperty("viewType").GetString());
        Assert.Equal(threeD, project.Session.UIApplication.ActiveUIDocument.ActiveView.Id.Value);

        var sheet = project.Call("revit_create_sheet", new { sheetNumber = "A101", sheetName = "Plans" });
        // Sheet numbers collide regardless of case, so a101 is refused after A101.
        Assert.Contains("already exists", Refused(project, "revit_create_sheet", new { sheetNumber = "a101", sheetName = "Again" }));
        // The returned viewport must belong to the new sheet, and placing the same plan a second
        // time is refused.
        var viewport = project.Call("revit_place_viewport", new { sheetId = Id(sheet, "sheetId"), viewId = plan.Id.Value, x = 1.0, y = 0.5 });
        Assert.Equal(Id(sheet, "sheetId"), ((Viewport)document.GetElement(new ElementId(Id(viewport, "viewportId")))).SheetId.Value);
        Assert.Contains("already placed", Refused(project, "revit_place_viewport", new { sheetId = Id(sheet, "sheetId"), viewId = plan.Id.Value, x = 0, y = 0 }));
        // The listing reports the sheet number as entered and counts the one placed view.
        var listed = project.Call("revit_list_sheets").GetProperty("sheets")[0];
        Assert.Equal("A101", listed.GetProperty("number").GetString());
        Assert.Equal(1, listed.GetProperty("placedViewCount").GetInt32());

        // A floor plan on the same level is marked as a template inside a committed change, so it
        // can then be applied to the active plan.
        var template = project.Change(d => { var t = ViewPlan.Create(d, new ElementId(TypeOf(d, ViewFamily.FloorPlan)), plan.LevelId); t.IsTemplate = true; return t; });
        project.Call("revit_apply_view_template", new { viewId = plan.Id.Value, templateId = template.Id.Value });
        Assert.Equal(template.Id, plan.ViewTemplateId);
        // A 3D view that is not a template is refused as templateId.
        Assert.Contains("view template", Refused(project, "revit_apply_view_template", new { viewId = plan.Id.Value, templateId = threeD }));
    }

    [Fact]
    public void CreatesPlanAreaSectionElevationAnd3DViews()
    {
        using var project = new RevitProject();
        var document = project.Document;
        var level = document.ActiveView.LevelId.Value;
        // viewPlanType accepts Ceiling and reports the view as CeilingPlan, while an unknown value
        // such as roof is refused.
        var ceiling = project.Call("revit_create_plan_view", new { levelId = level, viewPlanType = "Ceiling", name = "RCP 1" });
        Assert.Equal("CeilingPlan", ceiling.GetProperty("viewType").GetString());
        Assert.Contains("viewPlanType must be", Refused(project, "revit_create_plan_view", new { levelId = level, viewPlanType = "roof" }));
        // The area plan must carry the chosen area scheme, taken here as the first scheme in the
        // document.
        var scheme = new FilteredElementCollector(document).OfClass(typeof(AreaScheme)).First().Id.Value;
        var area = project.Call("revit_create_area_plan_view", new { levelId = level, areaSchemeId = scheme });
        Assert.Equal(scheme, ((ViewPlan)document.GetElement(new ElementId(Id(area, "viewId")))).AreaScheme.Value);

        // basisX east, basisY up and basisZ toward -Y form a right-handed unit frame, since
        // (1,0,0)×(0,0,1) = (0,-1,0), so the section's up direction is +Z; min and max are given
        // in this local frame.
        var section = project.Call("revit_create_section_view", new { origin = new[] { 0, 0, 0 }, basisX = new[] { 1, 0, 0 }, basisY = new[] { 0, 0, 1 }, basisZ = new[] { 0, -1, 0 }, min = new[] { -20, 0, -5 }, max = new[] { 20, 12, 5 }, name = "S1" });
        var sectionView = (ViewSection)document.GetElement(new ElementId(Id(section, "viewId")));
        Assert.Equal(("S1", ViewType.Section), (sectionView.Name, sectionView.ViewType));
        Assert.True(sectionView.UpDirection.IsAlmostEqualTo(XYZ.BasisZ));
        // basisY (1,1,0) has length √2, so the frame is refused.
        Assert.Contains("unit-length", Refused(project, "revit_create_section_view", new { origin = new[] { 0, 0, 0 }, basisX = new[] { 1, 0, 0 }, basisY = new[] { 1, 1, 0 }, basisZ = new[] { 0, 0, 1 }, min = new[] { 0, 0, 0 }, max = new[] { 1, 1, 1 } }));
        // The wall at y 2 lies at local depth -2, inside the box's -5 to 5, and its x span of -5
        // to 5 lies within -20 to 20, so the section must collect it.
        var wall = AddWall(project, -5, 2, 5, 2);
        Assert.Contains(wall.Id, new FilteredElementCollector(document, sectionView.Id).ToElementIds());

        // A marker at y -30 with index 2 must give an elevation looking along +Y, back toward the
        // model, at scale 50; index 4 is refused.
        var elevation = project.Call("revit_create_elevation_view", new { viewPlanId = document.ActiveView.Id.Value, origin = new[] { 0, -30, 0 }, markerIndex = 2, scale = 50 });
        Assert.Equal(2, elevation.GetProperty("index").GetInt32());
        var elevationView = (View)document.GetElement(new ElementId(Id(elevation, "viewId")));
        Assert.True(elevationView.ViewDirection.IsAlmostEqualTo(XYZ.BasisY));
        Assert.Equal(50, elevationView.Scale);
        Assert.Contains("markerIndex must be", Refused(project, "revit_create_elevation_view", new { viewPlanId = document.ActiveView.Id.Value, origin = new[] { 0, 0, 0 }, markerIndex = 4 }));

        // A perspective camera at (50,50,20) looks toward -X,-Y with +Z up.
        var perspective = project.Call("revit_create_3d_view", new { isPerspective = true, eye = new[] { 50, 50, 20 }, up = new[] { 0, 0, 1 }, forward = new[] { -1, -1, 0 }, name = "Eye" });
        Assert.True(((View3D)document.GetElement(new ElementId(Id(perspective, "viewId")))).IsPerspective);
        // Called with no arguments the tool still creates a 3D view, which becomes the target of
        // the section box.
        var iso = Id(project.Call("revit_create_3d_view"), "viewId");
        // A box from (20,20,0) to (30,30,10) misses the wall spanning x -5 to 5 at y 2, so the 3D
        // view must stop collecting it.
        var boxed = project.Call("revit_set_3d_section_box", new { viewId = iso, origin = new[] { 0, 0, 0 }, basisX = new[] { 1, 0, 0 }, basisY = new[] { 0, 1, 0 }, basisZ = new[] { 0, 0, 1 }, min = new[] { 20, 20, 0 }, max = new[] { 30, 30, 10 } });
        Assert.True(boxed.GetProperty("isActive").GetBoolean());
        Assert.DoesNotContain(wall.Id, new FilteredElementCollector(document, new ElementId(iso)).ToElementIds());
        // X, Y and -Z form a left-handed frame, which the tool refuses.
        Assert.Contains("right-handed", Refused(project, "revit_set_3d_section_box", new { viewId = iso, origin = new[] { 0, 0, 0 }, basisX = new[] { 1, 0, 0 }, basisY = new[] { 0, 1, 0 }, basisZ = new[] { 0, 0, -1 }, min = new[] { 0, 0, 0 }, max = new[] { 1, 1, 1 } }));
    }

    [Fact]
    public void CalloutsDetailsAndReferenceMarkers()
    {
        using var project = new RevitProject();
        var document = project.Document;
        var plan = document.ActiveView.Id.Value;
        // The callout's crop box must span exactly the two picked points: x from 0 to 10 and y up
        // to 5.
        var callout = project.Call("revit_create_callout_view", new { parentViewId = plan, viewFamilyTypeId = TypeOf(document, ViewFamily.Detail), point1 = new[] { 0, 0, 0 }, point2 = new[] { 10, 5, 0 }, name = "C1" });
        var calloutView = (View)document.GetElement(new ElementId(Id(callout, "viewId")));
        Assert.Equal((0.0, 10.0, 5.0), (calloutView.CropBox.Min.X, calloutView.CropBox.Max.X, calloutView.CropBox.Max.Y));
        var threeD = new FilteredElementCollector(document).OfClass(typeof(View3D)).First().Id.Value;
        // A 3D parent view is refused, and the message lists plan and section views as valid
        // parents.
        Assert.Contains("plan, section", Refused(project, "revit_create_callout_view", new { parentViewId = threeD, viewFamilyTypeId = TypeOf(document, ViewFamily.Detail), point1 = new[] { 0, 0, 0 }, point2 = new[] { 1, 1, 0 } }));

        // basisX +Y, basisY up and basisZ +X are right-handed, since (0,1,0)×(0,0,1) = (1,0,0).
        var detail = project.Call("revit_create_detail_view", new { origin = new[] { 0, 0, 0 }, basisX = new[] { 0, 1, 0 }, basisY = new[] { 0, 0, 1 }, basisZ = new[] { 1, 0, 0 }, min = new[] { -5, 0, -1 }, max = new[] { 5, 5, 1 } });
        Assert.Equal(ViewType.Detail, ((View)document.GetElement(new ElementId(Id(detail, "viewId")))).ViewType);
        // Each reference marker call must add exactly one element, and both new elements must be
        // owned by the plan in the Views category.
        var before = document.elements.Count;
        project.Call("revit_create_reference_callout", new { parentViewId = plan, referencedViewId = calloutView.Id.Value, point1 = new[] { 20, 0, 0 }, point2 = new[] { 25, 5, 0 } });
        project.Call("revit_create_reference_section", new { parentViewId = plan, referencedViewId = Id(detail, "viewId"), headPoint = new[] { 0, 10, 0 }, tailPoint = new[] { 0, -10, 0 } });
        Assert.Equal(before + 2, document.elements.Count);
        Assert.Equal(2, new FilteredElementCollector(document).OwnedByView(new ElementId(plan)).OfCategory(BuiltInCategory.OST_Views).Count());
        // A reference section must point at a section-type view, so referencing the plan from the
        // detail view is refused.
        Assert.Contains("must reference a section", Refused(project, "revit_create_reference_section", new { parentViewId = Id(detail, "viewId"), referencedViewId = plan, headPoint = new[] { 0, 1, 0 }, tailPoint = new[] { 0, -1, 0 } }));
        // Parent and referenced view must differ.
        Assert.Contains("must be different", Refused(project, "revit_create_reference_callout", new { parentViewId = plan, referencedViewId = plan, point1 = new[] { 0, 0, 0 }, point2 = new[] { 1, 1, 0 } }));
    }

    [Fact]
    public void DimensionsTagsDetailLinesAndTextNotes()
    {
        using var project = new RevitProject();
        var document = project.Document;
        var plan = document.ActiveView.Id.Value;
        // Two north–south grids lie 20 ft apart in x.
        var (a, b) = project.Change(d => (Grid.Create(d, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 30, 0))), Grid.Create(d, Line.CreateBound(new XYZ(20, 0, 0), new XYZ(20, 30, 0)))));
        // The list repeats a, yet only two references remain, so the dimension measures the 20 ft
        // spacing in the plan.
        var dimension = project.Call("revit_create_grid_dimension", new { viewId = plan, gridIds = new[] { a.Id.Value, b.Id.Value, a.Id.Value }, start = new[] { -5, 5, 0 }, end = new[] { 25, 5, 0 } });
        Assert.Equal(2, dimension.GetProperty("dimensionReferenceCount").GetInt32());
        var created = (Dimension)document.GetElement(new ElementId(Id(dimension, "dimensionId")));
        Assert.Equal((20.0, plan), (created.Value!.Value, created.View.Id.Value));
        var wall = AddWall(project, 0, 0, 10, 0);
        // A non-grid id in gridIds, here a wall, is refused.
        Assert.Contains("must reference a Revit grid", Refused(project, "revit_create_grid_dimension", new { viewId = plan, gridIds = new[] { a.Id.Value, wall.Id.Value }, start = new[] { 0, 0, 0 }, end = new[] { 1, 0, 0 } }));

        // Setting the wall's Mark to W-7 makes that the tag text, returned along with the leader
        // flag.
        project.Change(d => wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("W-7"));
        var tag = project.Call("revit_tag_element", new { viewId = plan, elementId = wall.Id.Value, point = new[] { 5, 1, 0 }, addLeader = true });
        Assert.Equal(("W-7", true), (tag.GetProperty("tagText").GetString(), tag.GetProperty("addLeader").GetBoolean()));
        // In this other plan the wall is expected not to show, so tagging it there is refused.
        var upper = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).First(v => v.Id.Value != plan).Id.Value;
        Assert.Contains("not shown in the view", Refused(project, "revit_tag_element", new { viewId = upper, elementId = wall.Id.Value, point = new[] { 5, 1, 0 } }));

        // Each segment is x0, y0, x1, y1 and height sets z, so the second curve runs 10 ft from
        // (10,0) to (10,10) at z 2.5, owned by the plan.
        var lines = project.Call("revit_draw_detail_lines", new { viewId = plan, segments = new[] { new[] { 0.0, 0, 10, 0 }, new[] { 10.0, 0, 10, 10 } }, height = 2.5 });
        var curve = (DetailCurve)document.GetElement(new ElementId(lines.GetProperty("curveIds")[1].GetInt64()));
        Assert.Equal((plan, 2.5, 10.0), (curve.OwnerViewId.Value, curve.GeometryCurve.GetEndPoint(0).Z, curve.GeometryCurve.Length));
        // A segment whose start and end coincide is refused as degenerate.
        Assert.Contains("degenerate", Refused(project, "revit_draw_detail_lines", new { viewId = plan, segments = new[] { new[] { 1.0, 1, 1, 1 } } }));
        // A note may be an [x, y, text] array or an object with x, y and text, and one call may
        // mix both forms.
        var notes = project.Call("revit_create_text_notes", new { viewId = plan, notes = new object[] { new object[] { 1, 2, "North" }, new { x = 3, y = 4, text = "Entry" } } });
        var note = (TextNote)document.GetElement(new ElementId(notes.GetProperty("textNoteIds")[1].GetInt64()));
        Assert.Equal(("Entry", 3.0, plan), (note.Text, note.Coord.X, note.OwnerViewId.Value));
        var threeD = new FilteredElementCollector(document).OfClass(typeof(View3D)).First().Id.Value;
        // A 3D view is refused, with a message naming plan or drafting views.
        Assert.Contains("plan or drafting", Refused(project, "revit_create_text_notes", new { viewId = threeD, notes = new[] { new { x = 0, y = 0, text = "x" } } }));
    }

    [Fact]
    public void SchedulesListReadAndExportFromTheProjectsElements()
    {
        using var project = new RevitProject();
        // The walls are 20 ft and 10 ft long, and only the longer one gets Mark A.
        var second = AddWall(project, 0, 0, 0, 20);
        AddWall(project, 0, 0, 10, 0);
        project.Change(d => second.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("A"));
        // The schedule is built directly in the document with three fields and a sort on Length,
        // so the 10 ft wall comes first.
        var schedule = project.Change(d =>
        {
            var s = ViewSchedule.CreateSchedule(d, new ElementId(BuiltInCategory.OST_Walls));
            var fields = s.Definition.GetSchedulableFields();
            s.Definition.AddField(fields.First(f => f.GetName(d) == "Family and Type"));
            s.Definition.AddField(fields.First(f => f.GetName(d) == "Mark"));
            var length = s.Definition.AddField(fields.First(f => f.GetName(d) == "Length"));
            s.Definition.AddSortGroupField(new ScheduleSortGroupField(length.FieldId));
            return s;
        });
        var listed = project.Call("revit_list_schedules").GetProperty("schedules")[0];
        Assert.Equal((schedule.Id.Value, 3), (Id(listed, "scheduleId"), listed.GetProperty("fieldCount").GetInt32()));
        var read = project.Call("revit_schedule_read", new { scheduleId = schedule.Id.Value });
        Assert.Equal(new[] { "Family and Type", "Mark", "Length" }, read.GetProperty("fields").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal(2, read.GetProperty("totalRows").GetInt32());
        // Cells are display strings: the unmarked 10 ft wall reads 3048 mm (10 × 304.8) with an
        // empty Mark, and the marked 20 ft wall follows.
        Assert.Equal(new[] { "Basic Wall: Generic - 200mm", "", "3048 mm" }, read.GetProperty("rows")[0].EnumerateArray().Select(c => c.GetString()));
        Assert.Equal("A", read.GetProperty("rows")[1][1].GetString());

        // Without the export root variable the export is refused, and the message names the
        // variable.
        Assert.Contains("AI_FORUM_REVIT_EXPORT_ROOT", Refused(project, "revit_export_schedule_csv", new { scheduleId = schedule.Id.Value }));
        using var root = new TempRoot("AI_FORUM_REVIT_EXPORT_ROOT");
        // The file lands directly in the export root, every cell including the title is
        // double-quoted, and rows keep the sorted order, 3048 mm then 6096 mm.
        var csv = project.Call("revit_export_schedule_csv", new { scheduleId = schedule.Id.Value, fileName = "walls.csv" });
        Assert.Equal(Path.Combine(root.Path, "walls.csv"), csv.GetProperty("filePath").GetString());
        Assert.Equal(new[] { "\"Walls Schedule\"", "\"Family and Type\",\"Mark\",\"Length\"", "\"Basic Wall: Generic - 200mm\",\"\",\"3048 mm\"", "\"Basic Wall: Generic - 200mm\",\"A\",\"6096 mm\"" },
            File.ReadAllLines(Path.Combine(root.Path, "walls.csv")));
        // A name with a path component is refused, since a single .csv file name is expected.
        Assert.Contains("single .csv", Refused(project, "revit_export_schedule_csv", new { scheduleId = schedule.Id.Value, fileName = "../walls.csv" }));
        // Once the schedule is a template, export is refused.
        project.Change(d => schedule.IsTemplate = true);
        Assert.Contains("templates cannot be exported", Refused(project, "revit_export_schedule_csv", new { scheduleId = schedule.Id.Value }));
        // A root that does not exist makes image export fail too; the using on root still restores
        // the original value when the test ends.
        Environment.SetEnvironmentVariable("AI_FORUM_REVIT_EXPORT_ROOT", Path.Combine(root.Path, "missing"));
        Assert.Contains("does not exist", Refused(project, "revit_export_view_image", new { viewId = project.Document.ActiveView.Id.Value }));
    }

    [Fact]
    public void ExportsImagePdfDwgAndIfcAndImportsTheDwgBack()
    {
        using var project = new RevitProject();
        var document = project.Document;
        var plan = document.ActiveView.Id.Value;
        // An 80 ft wall centred on the origin gives a clear mark in the image and in each export
        // format.
        var wall = AddWall(project, -40, 0, 40, 0);
        using var root = new TempRoot("AI_FORUM_REVIT_EXPORT_ROOT");
        var image = project.Call("revit_export_view_image", new { viewId = plan, pixelSize = 300 });
        // The file name begins with view-, the view id and " - ".
        Assert.StartsWith($"view-{plan} - ", image.GetProperty("fileName").GetString());
        using (var bitmap = new System.Drawing.Bitmap(image.GetProperty("filePath").GetString()!))
        {
            // 300 pixels over the 200 ft crop gives 1.5 px per ft, so x -40 ft maps to
            // (−40+100)×1.5 = 90 and y 0 to 150; row 100 is 50 px, about 33 ft, off the wall and
            // must stay white.
            Assert.Equal((300, 300), (bitmap.Width, bitmap.Height));
            Assert.Equal(0, bitmap.GetPixel(90, 150).R); // the wall's box: x from -40 ft, y at 0 of the ±100 ft crop
            Assert.Equal(0, bitmap.GetPixel(150, 150).R);
            Assert.Equal(255, bitmap.GetPixel(150, 100).R);
        }
        // The plan and the first 3D view go into one PDF, whose page tree must count two pages.
        var views = new[] { plan, new FilteredElementCollector(document).OfClass(typeof(View3D)).First().Id.Value };
        var pdf = project.Call("revit_export_views_pdf", new { viewIds = views, fileName = "set.pdf" });
        var text = File.ReadAllText(pdf.GetProperty("filePath").GetString()!);
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("/Count 2", text);
        // A view id repeated in viewIds is refused.
        Assert.Contains("duplicates", Refused(project, "revit_export_views_pdf", new { viewIds = new[] { plan, plan } }));

        var dwg = project.Call("revit_export_view_dwg", new { viewId = plan, fileName = "plan.dwg" });
        // The DWG output is read as text, and it must hold a tab-separated box record with the
        // wall's id and category.
        Assert.Contains($"box\t{wall.Id.Value}\tWalls", File.ReadAllText(dwg.GetProperty("filePath").GetString()!));
        // The IFC file must open with the STEP header line, carry an IFCWALL entity holding the
        // wall's id, and not mention Single-Flush.
        var ifc = File.ReadAllLines(project.Call("revit_export_ifc").GetProperty("filePath").GetString()!);
        Assert.Equal("ISO-10303-21;", ifc[0]);
        Assert.Contains(ifc, line => line.Contains("IFCWALL(") && line.Contains($"'{wall.Id.Value}'"));
        Assert.DoesNotContain(ifc, line => line.Contains("'Single-Flush'"));

        // Imports read from their own root, so without it the import is refused; the exported DWG
        // is then copied into a fresh import root.
        Assert.Contains("AI_FORUM_REVIT_IMPORT_ROOT", Refused(project, "revit_import_dwg", new { viewId = plan, fileName = "plan.dwg" }));
        using var imports = new TempRoot("AI_FORUM_REVIT_IMPORT_ROOT");
        File.Copy(Path.Combine(root.Path, "plan.dwg"), Path.Combine(imports.Path, "plan.dwg"));
        var count = document.elements.Count;
        // A dry run must report committed as false and leave the element count unchanged.
        var dry = project.Call("revit_import_dwg", new { viewId = plan, fileName = "plan.dwg", dryRun = true });
        Assert.Equal((false, count), (dry.GetProperty("committed").GetBoolean(), document.elements.Count));
        // The real import must create an element named after the file whose bounding box starts at
        // x -40, the wall's west end.
        var imported = document.GetElement(new ElementId(Id(project.Call("revit_import_dwg", new { viewId = plan, fileName = "plan.dwg" }), "importId")));
        Assert.Equal(("plan.dwg", -40.0), (imported.Name, imported.get_BoundingBox(null).Min.X));
        // A DXF holding only a bare SECTION header makes the importer fail, and that failure comes
        // back as a refusal.
        File.WriteAllText(Path.Combine(imports.Path, "other.dxf"), "0\nSECTION\n");
        Assert.Contains("import reported failure", Refused(project, "revit_import_dwg", new { viewId = plan, fileName = "other.dxf" }));
    }

    [Fact]
    public void CapturesOverlayAndCompareAChangedModel()
    {
        using var project = new RevitProject();
        // The data home is redirected to a fresh temp folder for this test and restored in
        // finally.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("revit-captures-").FullName);
        try
        {
            var wall = AddWall(project, -40, 0, 40, 0);
            // Send issues the raw tools/call request, which exposes the content array and the
            // structuredContent checked below.
            var before = project.Send("tools/call", new { name = "revit_capture_view", arguments = new { pixelSize = 400 } });
            Assert.Equal("image", before.GetProperty("content")[0].GetProperty("type").GetString());
            var meta = before.GetProperty("structuredContent");
            // The metadata must report the requested width, a known frame and the wall among the
            // visible ids; capture_id keys the later overlay and compare calls.
            Assert.Equal((400, true), (meta.GetProperty("image").GetProperty("width").GetInt32(), meta.GetProperty("frame_known").GetBoolean()));
            Assert.Contains(wall.Id.Value, meta.GetProperty("visible_element_ids").EnumerateArray().Select(e => e.GetInt64()));
            var captureId = meta.GetProperty("capture_id").GetString();

            var overlay = project.Call("revit_capture_overlay", new { captureId });
            Assert.Equal(wall.Id.Value, overlay.GetProperty("labels")[0].GetProperty("id").GetInt64());
            // An unknown capture id is refused.
            Assert.Contains("capture id", Refused(project, "revit_capture_overlay", new { captureId = "cap-XYZ" }));

            // A wall on Level 2 does not show in the active plan, so the capture taken after
            // adding it must match the first pixel for pixel while the model revision differs.
            var upper = new FilteredElementCollector(project.Document).OfClass(typeof(Level)).First(l => l.Name == "Level 2").Id;
            project.Change(d => Wall.Create(d, Line.CreateBound(new XYZ(0, -40, 0), new XYZ(0, -20, 0)), upper, false));
            var unseen = project.Call("revit_capture_view", new { pixelSize = 400 }).GetProperty("capture_id").GetString();
            var same = project.Call("revit_capture_compare", new { beforeCaptureId = captureId, afterCaptureId = unseen });
            Assert.Equal((false, 0L), (same.GetProperty("sameModelRevision").GetBoolean(), same.GetProperty("comparison").GetProperty("differentPixels").GetInt64()));
            // The same wall on the active level does show, so the comparison must find added
            // pixels, list the new wall's id first, and report nothing removed.
            var added = AddWall(project, 0, -40, 0, -20);
            var after = project.Call("revit_capture_view", new { pixelSize = 400 }).GetProperty("capture_id").GetString();
            var compare = project.Call("revit_capture_compare", new { beforeCaptureId = unseen, afterCaptureId = after });
            Assert.True(compare.GetProperty("comparison").GetProperty("added").GetInt64() > 0);
            Assert.Equal(added.Id.Value, compare.GetProperty("elementIds").GetProperty("addedIds")[0].GetInt64());
            Assert.Equal(0, compare.GetProperty("comparison").GetProperty("removed").GetInt64());
            var threeD = new FilteredElementCollector(project.Document).OfClass(typeof(View3D)).First().Id.Value;
            // A capture from the 3D view cannot be compared with one from the plan.
            var other = project.Call("revit_capture_view", new { viewId = threeD, pixelSize = 256 }).GetProperty("capture_id").GetString();
            Assert.Contains("same view", Refused(project, "revit_capture_compare", new { beforeCaptureId = captureId, afterCaptureId = other }));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
