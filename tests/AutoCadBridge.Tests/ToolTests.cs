using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CybeLio.AutoCadMcpBridge.Tests;

/// <summary>Each test opens a new drawing in the stand-in AutoCAD and calls the tools through RequestHandler.Handle.</summary>
public abstract class DrawingTest : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the test class for each test, so every test gets its own
    /// handler, temp folder and drawing.
    /// </summary>
    private protected readonly RequestHandler Handler = new();
    /// <summary>
    /// The folder has a unique name under the system temp path. Dispose deletes it recursively,
    /// together with any PDF, DWG or CSV a test wrote there.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("acad-tests").FullName;

    /// <summary>
    /// The tests take MdiActiveDocument to be this new drawing. For example, the first test expects
    /// it to be unmodified.
    /// </summary>
    protected DrawingTest() => Acad.DocumentManager.Add("acad.dwt");
    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>
    /// Null arguments become an empty object, so every request carries an arguments member. For
    /// example, Request("autocad_purge", null) serialises to
    /// {"tool":"autocad_purge","arguments":{}}.
    /// </summary>
    protected static JsonElement Request(string tool, object? args) => JsonSerializer.SerializeToElement(new { tool, arguments = args ?? new { } });
    protected JsonElement Call(string tool, object? args = null) => Handler.Handle(Request(tool, args));
    /// <summary>
    /// Ok asserts success and returns Result, and Fail asserts failure and returns Error.Message.
    /// In both cases the whole response is the assertion message, so a failure shows what came
    /// back.
    /// </summary>
    protected JsonElement Ok(string tool, object? args = null) => Result(Call(tool, args));
    protected string Fail(string tool, object? args = null) => Error(Call(tool, args));
    protected static JsonElement Result(JsonElement response)
    {
        Assert.True(response.GetProperty("Success").GetBoolean(), response.ToString());
        return response.GetProperty("Result");
    }
    protected static string Error(JsonElement response)
    {
        Assert.False(response.GetProperty("Success").GetBoolean(), response.ToString());
        return response.GetProperty("Error").GetProperty("Message").GetString()!;
    }
    /// <summary>
    /// When layer is null it is left out of the arguments rather than sent as null, so the tool's
    /// default layer applies. The method returns the new line's handle.
    /// </summary>
    protected string Line(double[] start, double[] end, string? layer = null) =>
        Ok("autocad_create_line", layer is null ? new { start, end } : new { start, end, layer }).GetProperty("handle").GetString()!;
    /// <summary>[minX, minY, maxX, maxY] of an entity, rounded.</summary>
    protected double[] Extents(string handle)
    {
        var extents = Ok("autocad_get_entity", new { handle }).GetProperty("extents");
        // Takes x and y of extentMin and then of extentMax, rounded to six places, so that
        // floating error such as 5 + 3e-16 after a rotation compares as 5. Adding 0 turns a
        // rounded -0 into 0.
        return new[] { "extentMin", "extentMax" }.SelectMany(k => extents.GetProperty(k).EnumerateArray().Take(2)).Select(x => Math.Round(x.GetDouble(), 6) + 0).ToArray();
    }
    /// <summary>
    /// Returns each array element as a string, or the named string property of each element when
    /// property is given.
    /// </summary>
    protected static string[] Strings(JsonElement array, string? property = null) =>
        array.EnumerateArray().Select(x => (property is null ? x : x.GetProperty(property)).GetString()!).ToArray();
}

public class ToolTests : DrawingTest
{
    [Fact]
    public void Session_and_document_report_the_open_drawing()
    {
        var session = Ok("autocad_get_session");
        Assert.Equal("AutoCAD", session.GetProperty("product").GetString());
        Assert.Equal(25, session.GetProperty("version").GetInt32());
        var name = session.GetProperty("document").GetString();
        var before = Ok("autocad_get_document");
        Assert.Equal(name, before.GetProperty("name").GetString());
        Assert.False(before.GetProperty("modified").GetBoolean());
        // Drawing a line marks the document modified and advances handseed, since the new entity
        // takes the next handle.
        Line([0, 0], [1, 1]);
        var after = Ok("autocad_get_document");
        Assert.True(after.GetProperty("modified").GetBoolean());
        Assert.False(after.GetProperty("saved").GetBoolean());
        Assert.NotEqual(before.GetProperty("handseed").GetString(), after.GetProperty("handseed").GetString());
    }

    [Fact]
    public void Create_tools_draw_entities_that_query_pages_and_measures()
    {
        var line = Line([0, 0], [3, 4]);
        Ok("autocad_create_polyline", new { vertices = new[] { new[] { 0.0, 0 }, [2, 0] }, bulges = new[] { 1.0, 0 } });
        var circle = Ok("autocad_create_circle", new { center = new[] { 10.0, 10 }, radius = 2 }).GetProperty("handle").GetString()!;
        // A quarter arc from angle 0 to π/2 runs from (1, 0) to (0, 1), so its box is [0, 0, 1, 1]
        // and not the full circle's [-1, -1, 1, 1].
        var arc = Ok("autocad_create_arc", new { center = new[] { 0.0, 0 }, radius = 1, startAngle = 0, endAngle = Math.PI / 2 }).GetProperty("handle").GetString()!;
        Ok("autocad_create_text", new { position = new[] { 0.0, 0 }, text = "AB", height = 2 });
        Ok("autocad_create_mtext", new { position = new[] { 0.0, 0 }, text = "M" });
        Assert.Equal([0, 0, 3, 4], Extents(line));
        // Centre (10, 10) with radius 2 gives a box from (8, 8) to (12, 12).
        Assert.Equal([8, 8, 12, 12], Extents(circle));
        Assert.Equal([0, 0, 1, 1], Extents(arc));
        var all = Ok("autocad_query_entities");
        // Items come back in creation order, which is what the offsets below count on.
        Assert.Equal(["Line", "Polyline", "Circle", "Arc", "DBText", "MText"], Strings(all.GetProperty("items"), "type"));
        Assert.Equal(-1, Extents(Strings(all.GetProperty("items"), "handle")[1])[1]); // the bulge swings the polyline down
        // Offset 4 skips Line, Polyline, Circle and Arc, so the page holds DBText. hasMore is true
        // because MText still follows, while offset 5 returns the last item with hasMore false.
        var page = Ok("autocad_query_entities", new { offset = 4, limit = 1 });
        Assert.Equal(["DBText"], Strings(page.GetProperty("items"), "type"));
        Assert.True(page.GetProperty("hasMore").GetBoolean());
        Assert.False(Ok("autocad_query_entities", new { offset = 5 }).GetProperty("hasMore").GetBoolean());
        // A window keeps only what lies wholly inside it, whichever corner comes first.
        Assert.Equal(["Circle"], Strings(Ok("autocad_query_entities", new { window = new[] { new[] { 13.0, 13 }, [7, 7] } }).GetProperty("items"), "type"));
        // The circle spans 8 to 12, so a window starting at 9 cuts through it and, because only
        // whole containment counts, matches nothing.
        Assert.Equal(0, Ok("autocad_query_entities", new { window = new[] { new[] { 9.0, 9 }, [13, 13] } }).GetProperty("total").GetInt32());
        Assert.Contains("layer 'Nope' does not exist", Fail("autocad_create_circle", new { center = new[] { 0.0, 0 }, radius = 1, layer = "Nope" }));
        // Still 6, so the create that failed on the missing layer added nothing.
        Assert.Equal(6, Ok("autocad_query_entities").GetProperty("total").GetInt32());
        // FFFF is taken to be a handle that no entity in a fresh drawing has.
        Assert.Contains("not found", Fail("autocad_get_entity", new { handle = "FFFF" }));
    }

    [Fact]
    public void Move_rotate_scale_and_mirror_transform_the_entity()
    {
        // Line from (0, 0) to (10, 0). Moving it by (5, 5) gives (5, 5)–(15, 5). Rotating by π/2
        // about (5, 5) sends the far end to (5, 15), and scaling by 2 about (5, 5) sends it to (5,
        // 25). Mirroring in the line y = x then swaps x and y, giving (5, 5)–(25, 5).
        var line = Line([0, 0], [10, 0]);
        Ok("autocad_move", new { handle = line, from = new[] { 0.0, 0 }, to = new[] { 5.0, 5 } });
        Assert.Equal([5, 5, 15, 5], Extents(line));
        Ok("autocad_rotate", new { handle = line, basePoint = new[] { 5.0, 5 }, angle = Math.PI / 2 });
        Assert.Equal([5, 5, 5, 15], Extents(line));
        Ok("autocad_scale", new { handle = line, basePoint = new[] { 5.0, 5 }, factor = 2 });
        Assert.Equal([5, 5, 5, 25], Extents(line));
        Ok("autocad_mirror", new { handle = line, axisStart = new[] { 0.0, 0 }, axisEnd = new[] { 1.0, 1 } });
        Assert.Equal([5, 5, 25, 5], Extents(line));
    }

    [Fact]
    public void Copy_offset_erase_and_set_properties_edit_entities()
    {
        Ok("autocad_create_layer", new { name = "Walls", color = 3 });
        // Creating a layer that already exists succeeds and reports existing = true instead of
        // failing.
        Assert.True(Ok("autocad_create_layer", new { name = "Walls" }).GetProperty("existing").GetBoolean());
        var line = Line([0, 0], [10, 0], "Walls");
        // The copy is shifted by from→to, here (0, 10), and keeps the source's layer, as the next
        // line checks.
        var copy = Ok("autocad_copy", new { handle = line, from = new[] { 0.0, 0 }, to = new[] { 0.0, 10 } }).GetProperty("handle").GetString()!;
        Assert.Equal([0, 10, 10, 10], Extents(copy));
        Assert.Equal("Walls", Ok("autocad_get_entity", new { handle = copy }).GetProperty("layer").GetString());
        var offset = Strings(Ok("autocad_offset", new { handle = line, distance = 2 }).GetProperty("objectIds"));
        // A single offset curve lies 2 units off the line on y = 0. Abs accepts either side,
        // because the test does not fix which side the tool picks.
        Assert.Equal(2, Math.Abs(Extents(Assert.Single(offset))[1]));
        Assert.Equal("Walls", Ok("autocad_get_entity", new { handle = offset[0] }).GetProperty("layer").GetString());
        var circle = Ok("autocad_create_circle", new { center = new[] { 0.0, 0 }, radius = 2 }).GetProperty("handle").GetString()!;
        // A positive distance of 1 on a radius-2 circle gives radius 3, so the box is ±3.
        Assert.Equal([-3, -3, 3, 3], Extents(Strings(Ok("autocad_offset", new { handle = circle, distance = 1 }).GetProperty("objectIds"))[0]));
        // Text is not a curve, so offset refuses it.
        Assert.Contains("requires a curve", Fail("autocad_offset", new { handle = Ok("autocad_create_text", new { position = new[] { 0.0, 0 }, text = "t" }).GetProperty("handle").GetString(), distance = 1 }));

        Ok("autocad_set_properties", new { handle = circle, layer = "Walls", color = 5 });
        var changed = Ok("autocad_get_entity", new { handle = circle });
        Assert.Equal(("Walls", 5), (changed.GetProperty("layer").GetString(), changed.GetProperty("color").GetInt32()));
        Assert.Contains("does not exist", Fail("autocad_set_properties", new { handle = circle, layer = "Nope" }));
        // Linetype and lineweight are then read straight from the database. The handle string is
        // parsed as hex to find the object id.
        Ok("autocad_set_properties", new { handle = circle, linetype = "Continuous", lineweight = 50 });
        Assert.Contains("linetype 'Dashed' does not exist", Fail("autocad_set_properties", new { handle = circle, linetype = "Dashed" }));
        var db = Acad.DocumentManager.MdiActiveDocument.Database;
        db.TryGetObjectId(new Handle(Convert.ToInt64(circle, 16)), out var id);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
            Assert.Equal(("Continuous", 50), (entity.Linetype, (int)entity.LineWeight));
        }

        Assert.True(Ok("autocad_erase", new { handle = copy }).GetProperty("erased").GetBoolean());
        // After erasure the handle still resolves, so reads and edits report "erased" rather than
        // "not found".
        Assert.Contains("erased", Fail("autocad_get_entity", new { handle = copy }));
        Assert.Contains("erased", Fail("autocad_move", new { handle = copy, from = new[] { 0.0, 0 }, to = new[] { 1.0, 1 } }));
    }

    [Fact]
    public void Layer_state_is_listed_and_a_locked_layer_refuses_edits()
    {
        Ok("autocad_create_layer", new { name = "L", color = 1 });
        var line = Line([0, 0], [1, 0], "L");
        // The response carries the layer's new state: on = false and locked = true.
        var state = Ok("autocad_set_layer_state", new { name = "L", locked = true, on = false });
        Assert.Equal((false, true), (state.GetProperty("on").GetBoolean(), state.GetProperty("locked").GetBoolean()));
        var layers = Ok("autocad_list_layers").GetProperty("layers");
        // The fresh drawing has only layer "0", so the list is "0" followed by the new layer, and
        // the turned-off layer reports off = true.
        Assert.Equal(["0", "L"], Strings(layers, "name"));
        Assert.True(layers[1].GetProperty("off").GetBoolean());
        // An edit of an entity on a locked layer fails, and the message names the tool that
        // changes layer state. Erase is refused in the same way.
        Assert.Contains("autocad_set_layer_state", Fail("autocad_move", new { handle = line, from = new[] { 0.0, 0 }, to = new[] { 1.0, 1 } }));
        Assert.Contains("locked", Fail("autocad_erase", new { handle = line }));
        Assert.Contains("does not exist", Fail("autocad_set_layer_state", new { name = "Nope", on = true }));
    }

    [Fact]
    public void Dimensions_and_dimension_styles()
    {
        var dim = Ok("autocad_create_linear_dimension", new { start = new[] { 0.0, 0 }, end = new[] { 10.0, 0 }, dimensionLinePoint = new[] { 5.0, 3 } }).GetProperty("handle").GetString()!;
        // The box spans the two measured points and the dimension-line point: x from 0 to 10, y
        // from 0 to 3.
        Assert.Equal([0, 0, 10, 3], Extents(dim));
        // A new style that is not made current changes no dimension. The one dimension drawn so
        // far still uses Standard, as dimensionStylesInUse shows.
        var created = Ok("autocad_set_dimension_style", new { name = "Mm", textHeight = 2.5, makeCurrent = false });
        Assert.True(created.GetProperty("createdStyle").GetBoolean());
        Assert.Equal(0, created.GetProperty("updatedDimensions").GetInt32());
        Assert.Equal(1, created.GetProperty("dimensionStylesInUse").GetProperty("Standard").GetInt32());
        // Updating Standard reports the one dimension that uses it as updated.
        var updated = Ok("autocad_set_dimension_style", new { name = "Standard", textHeight = 2.5 });
        Assert.False(updated.GetProperty("createdStyle").GetBoolean());
        Assert.Equal(1, updated.GetProperty("updatedDimensions").GetInt32());
        // The second dimension uses Mm, so the next update of Mm reaches exactly that one.
        Ok("autocad_create_linear_dimension", new { start = new[] { 0.0, 0 }, end = new[] { 0.0, 10 }, dimensionLinePoint = new[] { 3.0, 5 }, rotation = Math.PI / 2, dimensionStyle = "Mm" });
        Assert.Equal(1, Ok("autocad_set_dimension_style", new { name = "Mm", textHeight = 3 }).GetProperty("updatedDimensions").GetInt32());
        Assert.Contains("dimension style 'Nope' does not exist", Fail("autocad_create_linear_dimension", new { start = new[] { 0.0, 0 }, end = new[] { 1.0, 0 }, dimensionLinePoint = new[] { 0.0, 1 }, dimensionStyle = "Nope" }));
    }

    [Fact]
    public void Blocks_with_attributes_are_defined_inserted_listed_and_set()
    {
        Ok("autocad_create_layer", new { name = "Tags" });
        var line = Line([10, 10], [13, 14], "Tags");
        // The block takes the line and one attribute, NO with default "0", about base point (10,
        // 10).
        Ok("autocad_create_block_definition", new { name = "Tag", basePoint = new[] { 10.0, 10 }, handles = new[] { line },
            attributes = new[] { new { tag = "NO", @default = "0", position = new[] { 10.0, 10 }, height = 1.0 } } });
        Assert.Contains("already exists", Fail("autocad_create_block_definition", new { name = "Tag", basePoint = new[] { 0.0, 0 }, handles = new[] { line } }));
        Assert.Contains("Tag", Strings(Ok("autocad_list_blocks").GetProperty("blocks"), "name"));
        var db = Acad.DocumentManager.MdiActiveDocument.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The block's first entity is read back from the block table to check it kept the Tags
            // layer.
            var block = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))["Tag"], OpenMode.ForRead);
            Assert.Equal("Tags", ((Entity)tr.GetObject(block.Cast<ObjectId>().First(), OpenMode.ForRead)).Layer);
        }
        // Relative to the base point (10, 10), the line runs (0, 0)–(3, 4). At scale 2 that is (0,
        // 0)–(6, 8), and inserted at (100, 100) it covers (100, 100)–(106, 108).
        var insert = Ok("autocad_insert_block", new { name = "Tag", position = new[] { 100.0, 100 }, scale = 2, attributes = new Dictionary<string, string> { ["NO"] = "7" } }).GetProperty("handle").GetString()!;
        Assert.Equal([100, 100, 106, 108], Extents(insert));
        var attributes = Ok("autocad_list_block_attributes", new { handle = insert }).GetProperty("attributes");
        Assert.Equal(("NO", "7"), (attributes[0].GetProperty("tag").GetString(), attributes[0].GetProperty("value").GetString()));
        // A missing tag aborts the whole change, so NO keeps its value.
        Assert.Contains("do not exist", Fail("autocad_set_block_attributes", new { handle = insert, attributes = new Dictionary<string, string> { ["NO"] = "8", ["X"] = "1" } }));
        Assert.Equal("7", Ok("autocad_list_block_attributes", new { handle = insert }).GetProperty("attributes")[0].GetProperty("value").GetString());
        // With only existing tags the change succeeds and reports one attribute updated.
        Assert.Equal(1, Ok("autocad_set_block_attributes", new { handle = insert, attributes = new Dictionary<string, string> { ["NO"] = "8" } }).GetProperty("updated").GetInt32());
        Assert.Equal("8", Ok("autocad_list_block_attributes", new { handle = insert }).GetProperty("attributes")[0].GetProperty("value").GetString());
        // A plain line is rejected because only block references have attributes.
        Assert.Contains("not a block reference", Fail("autocad_list_block_attributes", new { handle = line }));
        Assert.Contains("does not exist", Fail("autocad_insert_block", new { name = "Nope", position = new[] { 0.0, 0 } }));
    }

    [Fact]
    public void Zoom_extents_needs_entities_and_follows_model_or_paper_space()
    {
        // Zoom extents fails on a drawing with no entities.
        Assert.Contains("unavailable", Fail("autocad_zoom_extents"));
        Line([-5, 0], [5, 2]);
        var model = Ok("autocad_zoom_extents");
        // The model-space extents are exactly the single line's box, with no margin.
        Assert.Equal([-5.0, 0, 5, 2], new[] { "extentMin", "extentMax" }.SelectMany(k => model.GetProperty(k).EnumerateArray().Select(x => x.GetDouble())));
        Ok("autocad_create_viewport", new { layout = "Layout1", center = new[] { 100.0, 50 }, width = 80, height = 40, viewCenter = new[] { 0.0, 0 }, scale = 1 });
        // The expected corner is the viewport's, (100 - 80/2, 50 - 40/2) = (60, 30). So after the
        // viewport is created on Layout1, zoom extents measures that paper space instead of model
        // space.
        Assert.Equal([60.0, 30], Ok("autocad_zoom_extents").GetProperty("extentMin").EnumerateArray().Select(x => x.GetDouble()));
    }

    [Fact]
    public void Layouts_viewports_and_plot_to_pdf()
    {
        Assert.Equal(["Layout1", "Model"], Strings(Ok("autocad_list_layouts").GetProperty("layouts"), "name"));
        Ok("autocad_create_layout", new { name = "Plan" });
        Assert.Contains("already exists", Fail("autocad_create_layout", new { name = "Plan" }));
        Assert.Equal(["Layout1", "Model", "Plan"], Strings(Ok("autocad_list_layouts").GetProperty("layouts"), "name"));
        Ok("autocad_set_current_layout", new { name = "Plan" });
        Assert.Contains("does not exist", Fail("autocad_set_current_layout", new { name = "Nope" }));
        // The Model layout has no paper space, so a viewport cannot go on it.
        Assert.Contains("paper-space", Fail("autocad_create_viewport", new { layout = "Model", center = new[] { 0.0, 0 }, width = 1, height = 1, viewCenter = new[] { 0.0, 0 }, scale = 1 }));
        var viewport = Ok("autocad_create_viewport", new { layout = "Plan", center = new[] { 100.0, 100 }, width = 200, height = 100, viewCenter = new[] { 0.0, 0 }, scale = 0.5 }).GetProperty("handle").GetString();
        Assert.NotNull(viewport);

        var pdf = Path.Combine(Dir, "plan.pdf");
        // paperSize takes a canonical media name. The reported byteLength has to equal the size of
        // the file written, and the file has to start with the PDF header.
        var plot = Ok("autocad_plot_to_pdf", new { layout = "Plan", path = pdf, paperSize = "ISO_A3_(297.00_x_420.00_MM)" });
        Assert.Equal(new FileInfo(pdf).Length, plot.GetProperty("byteLength").GetInt64());
        Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
        // Plotting again to an existing path is refused instead of overwriting it.
        Assert.Contains("overwrite refused", Fail("autocad_plot_to_pdf", new { layout = "Plan", path = pdf }));
        // A paper size that is not a canonical media name fails with a message that lists the
        // valid names.
        Assert.Contains("canonical media names: ISO_A4", Fail("autocad_plot_to_pdf", new { layout = "Plan", path = Path.Combine(Dir, "b.pdf"), paperSize = "Letter" }));
        Assert.Contains("does not exist", Fail("autocad_plot_to_pdf", new { layout = "Nope", path = Path.Combine(Dir, "c.pdf") }));
    }

    [Fact]
    public void Export_dwg_copy_writes_a_copy_and_keeps_the_active_drawing()
    {
        Line([0, 0], [1, 1]);
        var name = Ok("autocad_get_document").GetProperty("name").GetString();
        var path = Path.Combine(Dir, "copy.dwg");
        // The reported version and byte length have to match what was asked for and what landed on
        // disk.
        var export = Ok("autocad_export_dwg_copy", new { path, version = 2013 });
        Assert.Equal((2013, new FileInfo(path).Length), (export.GetProperty("version").GetInt32(), export.GetProperty("byteLength").GetInt64()));
        // The active document keeps its name, so the export writes a copy and does not switch the
        // session to it.
        Assert.Equal(name, Ok("autocad_get_document").GetProperty("name").GetString());
        // The existing file is refused even with a different version, and so is a path whose
        // directory is missing.
        Assert.Contains("overwrite refused", Fail("autocad_export_dwg_copy", new { path, version = 2018 }));
        Assert.Contains("directory does not exist", Fail("autocad_export_dwg_copy", new { path = Path.Combine(Dir, "no", "x.dwg"), version = 2018 }));
    }

    [Fact]
    public void Purge_lists_unused_names_and_erases_them_only_without_dry_run()
    {
        Ok("autocad_create_layer", new { name = "Unused" });
        Ok("autocad_create_layer", new { name = "Used" });
        Line([0, 0], [1, 1], "Used");
        Ok("autocad_set_dimension_style", new { name = "Spare", textHeight = 1, makeCurrent = false });
        // The block takes a new line but is never inserted, which is why purge lists it as unused.
        Ok("autocad_create_block_definition", new { name = "Lonely", basePoint = new[] { 0.0, 0 }, handles = new[] { Line([0, 0], [2, 2]) } });
        // With no arguments purge only previews: purged is false and the layer is still listed
        // afterwards.
        var preview = Ok("autocad_purge");
        Assert.False(preview.GetProperty("purged").GetBoolean());
        // Only Unused is listed among the layers. "0" and Used, which holds a line, are kept.
        Assert.Equal(["Unused"], Strings(preview.GetProperty("layers")));
        Assert.Equal(["Lonely"], Strings(preview.GetProperty("blocks")));
        Assert.Equal(["Spare"], Strings(preview.GetProperty("dimensionStyles")));
        Assert.Empty(preview.GetProperty("textStyles").EnumerateArray());
        Assert.Contains("Unused", Strings(Ok("autocad_list_layers").GetProperty("layers"), "name"));
        // With dryRun = false the same names are erased, leaving layers "0" and Used.
        Assert.True(Ok("autocad_purge", new { dryRun = false }).GetProperty("purged").GetBoolean());
        Assert.Equal(["0", "Used"], Strings(Ok("autocad_list_layers").GetProperty("layers"), "name"));
        Assert.DoesNotContain("Lonely", Strings(Ok("autocad_list_blocks").GetProperty("blocks"), "name"));
    }

    [Fact]
    public void Xrefs_attach_list_and_detach()
    {
        var path = Path.Combine(Dir, "site.dwg");
        File.WriteAllText(path, "drawing");
        Ok("autocad_attach_xref", new { path, name = "Site", position = new[] { 0.0, 0 }, overlay = true });
        // The second attach fails on the name alone, even without the overlay flag.
        Assert.Contains("already exists", Fail("autocad_attach_xref", new { path, name = "Site", position = new[] { 0.0, 0 } }));
        Assert.Contains("does not exist", Fail("autocad_attach_xref", new { path = Path.Combine(Dir, "none.dwg"), name = "X", position = new[] { 0.0, 0 } }));
        var xref = Assert.Single(Ok("autocad_list_xrefs").GetProperty("xrefs").EnumerateArray());
        Assert.Equal(("Site", path, true), (xref.GetProperty("name").GetString(), xref.GetProperty("path").GetString(), xref.GetProperty("overlay").GetBoolean()));
        Assert.Contains("does not exist", Fail("autocad_detach_xref", new { name = "Nope" }));
        Assert.True(Ok("autocad_detach_xref", new { name = "Site" }).GetProperty("detached").GetBoolean());
        Assert.Empty(Ok("autocad_list_xrefs").GetProperty("xrefs").EnumerateArray());
        // Detaching leaves no entities, so the xref's reference in the drawing is removed too.
        Assert.Equal(0, Ok("autocad_query_entities").GetProperty("total").GetInt32());
    }

    [Fact]
    public void Extract_data_writes_filtered_csv_with_lengths_and_areas()
    {
        Ok("autocad_create_layer", new { name = "A" });
        Line([0, 0], [3, 4], "A");
        // Five vertices close the 10 × 10 square, giving length 40 and area 100. The 3-4 line has
        // length 5 and no area.
        Ok("autocad_create_polyline", new { vertices = new[] { new[] { 0.0, 0 }, [10, 0], [10, 10], [0, 10], [0, 0] } });
        Ok("autocad_create_circle", new { center = new[] { 0.0, 0 }, radius = 1 });
        var path = Path.Combine(Dir, "data.csv");
        Assert.Equal(3, Ok("autocad_extract_data", new { path }).GetProperty("rowCount").GetInt32());
        var rows = File.ReadAllLines(path);
        Assert.Equal("handle,type,layer,color,length,area,blockName,attributes", rows[0]);
        Assert.Matches("^[0-9A-F]+,Line,A,256,5,,,$", rows[1]);
        Assert.Matches("^[0-9A-F]+,Polyline,0,256,40,100,,$", rows[2]);
        // A circle of radius 1 has length 2π and area π. The test compares them as the
        // full-precision text of those doubles.
        Assert.Contains($",{2 * Math.PI},{Math.PI},", rows[3]);
        var filtered = Path.Combine(Dir, "circles.csv");
        // The filter value is lowercase "circle" yet matches the Circle entity.
        Assert.Equal(1, Ok("autocad_extract_data", new { path = filtered, entityTypes = new[] { "circle" } }).GetProperty("rowCount").GetInt32());
        Assert.Equal(1, Ok("autocad_extract_data", new { path = Path.Combine(Dir, "a.csv"), layer = "A" }).GetProperty("rowCount").GetInt32());
        Assert.Contains("overwrite refused", Fail("autocad_extract_data", new { path }));
    }

    [Fact]
    public void Batch_stops_at_the_first_failure_only_with_stop_on_error()
    {
        // A local function, so every call builds a new operations array. The second operation
        // fails because FFFF is not a handle.
        object[] Operations() =>
        [
            new { tool = "autocad_create_line", arguments = new { start = new[] { 0.0, 0 }, end = new[] { 1.0, 0 } } },
            new { tool = "autocad_get_entity", arguments = new { handle = "FFFF" } },
            new { tool = "autocad_query_entities" },
        ];
        // With the default stop-on-error the batch runs the line and the failing get, then stops.
        // The response is a failure with code batch_failed but still carries a Result: total 3,
        // executed 2, failed 1, stopped true.
        var stopped = Call("autocad_batch", new { operations = Operations() });
        Assert.Equal("batch_failed", stopped.GetProperty("Error").GetProperty("Code").GetString());
        var data = stopped.GetProperty("Result");
        Assert.Equal((3, 2, 1, true), (data.GetProperty("total").GetInt32(), data.GetProperty("executed").GetInt32(), data.GetProperty("failed").GetInt32(), data.GetProperty("stopped").GetBoolean()));
        var all = Call("autocad_batch", new { operations = Operations(), stopOnError = false }).GetProperty("Result");
        Assert.Equal((3, false), (all.GetProperty("executed").GetInt32(), all.GetProperty("stopped").GetBoolean()));
        // The third operation counts 2 lines: the one created by the first batch, which stopped
        // after it, and the one from this run.
        Assert.Equal(2, all.GetProperty("results")[2].GetProperty("body").GetProperty("total").GetInt32());
        // A batch in which every operation succeeds comes back as a normal success.
        Assert.Equal(1, Result(Call("autocad_batch", new { operations = Operations().Take(1).ToArray() })).GetProperty("executed").GetInt32());
        // A batch containing a tool that may not be batched is refused as a whole with code
        // not_batchable.
        Assert.Equal("not_batchable", Call("autocad_batch", new { operations = new[] { new { tool = "autocad_erase", arguments = new { handle = "1" } } } }).GetProperty("Error").GetProperty("Code").GetString());
    }

    [Fact]
    public async Task Save_as_and_audit_run_as_commands_on_the_drawing()
    {
        Line([0, 0], [1, 1]);
        // Audit is refused until the drawing has been saved to a file.
        Assert.Contains("saved drawing", Error(await Handler.HandleAuditAsync(Request("autocad_audit", null))));
        var path = Path.Combine(Dir, "plan.dwg");
        Assert.Equal(path, Result(await Handler.HandleSaveAsAsync(Request("autocad_save_as", new { path }))).GetProperty("path").GetString());
        // FILEDIA is expected to be 1 once the save-as command has finished.
        Assert.Equal((short)1, Acad.GetSystemVariable("FILEDIA"));
        var document = Ok("autocad_get_document");
        // After saving, the document is named by the new path, saved is true and modified is
        // false.
        Assert.Equal((path, true, false), (document.GetProperty("name").GetString(), document.GetProperty("saved").GetBoolean(), document.GetProperty("modified").GetBoolean()));
        Assert.Contains("overwrite refused", Error(await Handler.HandleSaveAsAsync(Request("autocad_save_as", new { path }))));

        // With fix = true the fresh drawing audits clean, and the report file exists at the
        // reported path.
        var audit = Result(await Handler.HandleAuditAsync(Request("autocad_audit", new { fix = true })));
        Assert.Equal((0, 0), (audit.GetProperty("errorsFound").GetInt32(), audit.GetProperty("errorsFixed").GetInt32()));
        Assert.True(File.Exists(audit.GetProperty("reportPath").GetString()));
        // AUDITCTL is expected to be 0 once the audit command has finished.
        Assert.Equal((short)0, Acad.GetSystemVariable("AUDITCTL"));
    }
}
