/*
 * Drives the bridge's editing, selection and cache tools on a fresh template project in each test,
 * always through p.Call with anonymous-object arguments. Each outcome is checked twice: in the
 * JSON the tool returns and directly on the Revit elements it touched. Fixtures come from the
 * statically imported ReadingToolsTests helpers, and p.Change wraps direct document edits that set
 * up states such as a pinned wall or an extra level. Refusals are matched by substrings of the
 * exception message, so the checks depend on the wording of each tool's error text.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using static RevitBridge.Tests.ReadingToolsTests;

namespace RevitBridge.Tests;

/// <summary>Editing, selection and the perception cache, on the template project.</summary>
public class EditingToolsTests
{
    /// <summary>
    /// Runs a tool call that must fail and returns the failure's message; ThrowsAny accepts any
    /// exception type, so tests pin only message fragments.
    /// </summary>
    private static string Refusal(RevitProject p, string tool, object args) => Assert.ThrowsAny<Exception>(() => p.Call(tool, args)).Message;

    [Fact]
    public void SetParameterWritesByStorageTypeAndRefusesReadOnlyAndUnknown()
    {
        using var p = new RevitProject();
        // A 20-unit wall from the origin along X; its text, length and integer parameters cover
        // the three storage types written below.
        var wall = AddWall(p, 0, 0, 20, 0);
        p.Call("revit_set_parameter", new { elementId = wall.Id.Value, parameter = "Comments", value = "load bearing" });
        p.Call("revit_set_parameter", new { elementId = wall.Id.Value, parameter = "Unconnected Height", value = "3500" });
        // A yes/no parameter takes an integer string, here 1.
        p.Call("revit_set_parameter", new { elementId = wall.Id.Value, parameter = "Structural", value = "1" });
        Assert.Equal("load bearing", wall.LookupParameter("Comments").AsString());
        // Length values are given in millimetres and stored in Revit's internal feet: 3500 / 304.8
        // ≈ 11.4829, compared to nine decimals.
        Assert.Equal(3500 / 304.8, wall.LookupParameter("Unconnected Height").AsDouble(), 9);
        Assert.Equal(1, wall.LookupParameter("Structural").AsInteger());
        // Length is read-only on a wall, so the write is refused rather than ignored.
        Assert.Contains("read-only", Refusal(p, "revit_set_parameter", new { elementId = wall.Id.Value, parameter = "Length", value = "5000" }));
        // An unknown element id and an unknown parameter name both report "not found".
        Assert.Contains("not found", Refusal(p, "revit_set_parameter", new { elementId = 999999, parameter = "Comments", value = "x" }));
        Assert.Contains("not found", Refusal(p, "revit_set_parameter", new { elementId = wall.Id.Value, parameter = "Colour", value = "x" }));
        // Base Offset is a length, so non-numeric text fails at parsing.
        Assert.Contains("could not parse", Refusal(p, "revit_set_parameter", new { elementId = wall.Id.Value, parameter = "Base Offset", value = "high" }));
    }

    [Fact]
    public void SetParametersAppliesAllOrNone()
    {
        using var p = new RevitProject();
        // Two parallel walls 5 units apart, each starting with an empty Mark.
        var (first, second) = (AddWall(p, 0, 0, 10, 0), AddWall(p, 0, 5, 10, 5));
        // The first update is valid and the second is not, so the batch must fail as a whole.
        var bad = new object[] { new { elementId = first.Id.Value, parameter = "Mark", value = "W1" }, new { elementId = second.Id.Value, parameter = "Unconnected Height", value = "tall" } };
        Assert.Contains("could not be parsed", Refusal(p, "revit_set_parameters", new { updates = bad }));
        // The first wall's Mark is still empty, so the valid update listed before the bad one was
        // not kept.
        Assert.Equal("", first.LookupParameter("Mark").AsString());
        // A read-only parameter in a batch is refused the same way as in the single-parameter
        // tool.
        Assert.Contains("read-only", Refusal(p, "revit_set_parameters", new { updates = new[] { new { elementId = first.Id.Value, parameter = "Area", value = "1" } } }));
        var good = new[] { new { elementId = first.Id.Value, parameter = "Mark", value = "W1" }, new { elementId = second.Id.Value, parameter = "Mark", value = "W2" } };
        Assert.Equal(2, p.Call("revit_set_parameters", new { updates = good }).GetProperty("updatedCount").GetInt32());
        Assert.Equal(("W1", "W2"), (first.LookupParameter("Mark").AsString(), second.LookupParameter("Mark").AsString()));
    }

    [Fact]
    public void MaterialAndTypeChangesResolveNamesAndIds()
    {
        using var p = new RevitProject();
        // A structural column, whose structural material parameter is where the material tool
        // writes.
        var column = AddInstance(p, "300 x 450mm", new XYZ(5, 5, 0), structural: StructuralType.Column);
        // Material lookup ignores case: "glass" resolves to the project's "Glass" material, and
        // the reply returns its stored name and id.
        var set = p.Call("revit_set_element_material", new { elementId = column.Id.Value, materialName = "glass" });
        Assert.Equal("Glass", set.GetProperty("materialName").GetString());
        Assert.Equal(set.GetProperty("materialId").GetInt64(), column.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM).AsElementId().Value);
        Assert.Contains("Material was not found", Refusal(p, "revit_set_element_material", new { elementId = column.Id.Value, materialName = "Timber" }));
        var wall = AddWall(p, 0, 0, 20, 0);
        // A plain wall exposes no material parameter this tool can set, so it is refused.
        Assert.Contains("does not expose", Refusal(p, "revit_set_element_material", new { elementId = wall.Id.Value, materialName = "Glass" }));
        // A door hosted in the wall at x = 10, swapped below to another door type.
        var door = AddInstance(p, "0915 x 2134mm", new XYZ(10, 0, 0), wall);
        var narrow = Symbol(p.Document, "0762 x 2032mm");
        var changed = p.Call("revit_change_element_type", new { elementId = door.Id.Value, typeId = narrow.Id.Value });
        // The reply carries the door's previous type id, and the door itself now reports the new
        // type.
        Assert.Equal((Symbol(p.Document, "0915 x 2134mm").Id.Value, narrow.Id), (changed.GetProperty("previousTypeId").GetInt64(), door.GetTypeId()));
        Assert.Equal("0762 x 2032mm", p.Call("revit_get_element", new { elementId = door.Id.Value }).GetProperty("name").GetString());
        // Refusals, in order: the type already in use, an id that is not an element type at all, a
        // floor type for a wall, and a column type for a door.
        Assert.Contains("already uses", Refusal(p, "revit_change_element_type", new { elementId = door.Id.Value, typeId = narrow.Id.Value }));
        Assert.Contains("element type", Refusal(p, "revit_change_element_type", new { elementId = door.Id.Value, typeId = wall.Id.Value }));
        Assert.Contains("not a valid type", Refusal(p, "revit_change_element_type", new { elementId = wall.Id.Value, typeId = p.Document.GetDefaultElementTypeId(ElementTypeGroup.FloorType).Value }));
        Assert.Contains("not a valid type", Refusal(p, "revit_change_element_type", new { elementId = door.Id.Value, typeId = Symbol(p.Document, "300 x 450mm").Id.Value }));
    }

    [Fact]
    public void TransformElementMovesCopiesAndRotates()
    {
        using var p = new RevitProject();
        var wall = AddWall(p, 0, 0, 10, 0);
        // Moving by dy = 5 shifts the whole curve, so the end at (10, 0, 0) lands at (10, 5, 0).
        p.Call("revit_transform_element", new { elementId = wall.Id.Value, operation = "move", dx = 0, dy = 5, dz = 0 });
        Assert.True(((LocationCurve)wall.Location).Curve.GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 5, 0)));
        // Copying the moved wall by dy = 5 leaves it in place and returns the new id; the copy's
        // start (0, 5, 0) becomes (0, 10, 0).
        var copy = p.Call("revit_transform_element", new { elementId = wall.Id.Value, operation = "copy", dx = 0, dy = 5, dz = 0 }).GetProperty("copiedElementIds")[0].GetInt64();
        Assert.True(((LocationCurve)p.Document.GetElement(new ElementId(copy)).Location).Curve.GetEndPoint(0).IsAlmostEqualTo(new XYZ(0, 10, 0)));
        var column = AddInstance(p, "300 x 450mm", new XYZ(10, 0, 0));
        // The axis array is an origin followed by a direction, here the Z axis through the origin;
        // a 90-degree turn takes the column at (10, 0, 0) to (0, 10, 0).
        p.Call("revit_transform_element", new { elementId = column.Id.Value, operation = "rotate", axis = new[] { 0.0, 0, 0, 0, 0, 1 }, angleDegrees = 90 });
        Assert.True(((LocationPoint)column.Location).Point.IsAlmostEqualTo(new XYZ(0, 10, 0)));
        // A zero displacement is refused rather than treated as a no-op.
        Assert.Contains("must not be zero", Refusal(p, "revit_transform_element", new { elementId = wall.Id.Value, operation = "move", dx = 0, dy = 0, dz = 0 }));
        // Once the wall is pinned a move must fail; only that some exception is raised is checked,
        // not its wording.
        p.Change(d => wall.Pinned = true);
        Assert.ThrowsAny<Exception>(() => p.Call("revit_transform_element", new { elementId = wall.Id.Value, operation = "move", dx = 1, dy = 0, dz = 0 }));
    }

    [Fact]
    public void DeleteElementsTakesHostedElementsAndGuardsDatumsAndViews()
    {
        using var p = new RevitProject();
        var wall = AddWall(p, 0, 0, 20, 0);
        var door = AddInstance(p, "0915 x 2134mm", new XYZ(10, 0, 0), wall);
        // One unknown id fails the whole request, and the wall listed alongside it survives.
        Assert.Contains("was not found", Refusal(p, "revit_delete_elements", new { elementIds = new[] { wall.Id.Value, 999999 } }));
        Assert.True(wall.IsValidObject);
        // Levels are refused as protected.
        Assert.Contains("protected", Refusal(p, "revit_delete_elements", new { elementIds = new[] { Level1(p.Document).Id.Value } }));
        var plan2 = new FilteredElementCollector(p.Document).OfClass(typeof(ViewPlan)).Cast<View>().First(v => v.Name == "Level 2");
        // Views need allowViews; the active view is refused even with the flag set, and its
        // message still names the flag.
        Assert.Contains("allowViews", Refusal(p, "revit_delete_elements", new { elementIds = new[] { plan2.Id.Value } }));
        Assert.Contains("allowViews", Refusal(p, "revit_delete_elements", new { elementIds = new[] { p.Document.ActiveView.Id.Value }, allowViews = true }));
        Assert.Equal(1, p.Call("revit_delete_elements", new { elementIds = new[] { plan2.Id.Value }, allowViews = true }).GetProperty("deletedCount").GetInt32());
        // Deleting the wall also removes the door it hosts, and both ids come back in deletedIds,
        // wall first.
        var deleted = p.Call("revit_delete_elements", new { elementIds = new[] { wall.Id.Value } });
        Assert.Equal([wall.Id.Value, door.Id.Value], deleted.GetProperty("deletedIds").EnumerateArray().Select(e => e.GetInt64()));
        Assert.False(door.IsValidObject);
    }

    [Fact]
    public void SelectionIsSetAndReadThroughTheUi()
    {
        using var p = new RevitProject();
        var walls = new[] { AddWall(p, 0, 0, 10, 0), AddWall(p, 0, 5, 10, 5) };
        // An unknown id fails selection with a message naming it, and nothing is selected, as the
        // empty count shows next.
        Assert.Contains("not found: 999999", Refusal(p, "revit_select_elements", new { elementIds = new[] { walls[0].Id.Value, 999999 } }));
        Assert.Equal(0, p.Call("revit_get_selection").GetProperty("count").GetInt32());
        // Both walls plus a repeat of the first: the duplicate collapses, so two elements are
        // selected.
        Assert.Equal(2, p.Call("revit_select_elements", new { elementIds = walls.Select(w => w.Id.Value).Append(walls[0].Id.Value) }).GetProperty("selectedCount").GetInt32());
        // limit = 1 caps the listed elements, while count still reports the whole selection and
        // truncated flags the cut.
        var selection = p.Call("revit_get_selection", new { limit = 1 });
        Assert.Equal((2, true), (selection.GetProperty("count").GetInt32(), selection.GetProperty("truncated").GetBoolean()));
        Assert.Equal([walls[0].Id.Value], Ids(selection.GetProperty("elements")));
        // Each listed element carries its type name, here the wall type the helper created.
        Assert.Equal("Generic - 200mm", selection.GetProperty("elements")[0].GetProperty("typeName").GetString());
    }

    [Fact]
    public void CacheServesARepeatedListAndMissesAfterAChange()
    {
        using var p = new RevitProject();
        // Reads one cache-status counter; counters are cumulative, so the test compares against a
        // baseline taken first.
        long Count(string name) => p.Call("revit_cache_get_status").GetProperty(name).GetInt64();
        var (hits, misses) = (Count("hits"), Count("misses"));
        // The first call misses, an identical call hits, and the same tool with other arguments
        // misses again, since results are keyed by arguments as well as tool: one hit and two
        // misses.
        Assert.False(p.Call("revit_list_levels").GetProperty("cache").GetProperty("hit").GetBoolean());
        Assert.True(p.Call("revit_list_levels").GetProperty("cache").GetProperty("hit").GetBoolean());
        Assert.False(p.Call("revit_list_levels", new { limit = 1 }).GetProperty("cache").GetProperty("hit").GetBoolean());
        Assert.Equal((hits + 1, misses + 2), (Count("hits"), Count("misses")));
        // Per-tool statistics name the tool without its revit_ prefix.
        Assert.Contains(p.Call("revit_cache_get_status").GetProperty("by_tool").EnumerateArray(), t => t.GetProperty("tool").GetString() == "list_levels");
        // A level added by direct edit must invalidate the cached list: the next call misses and
        // reports three levels, the new one included.
        p.Change(d => Level.Create(d, 30));
        var after = p.Call("revit_list_levels");
        Assert.Equal((false, 3), (after.GetProperty("cache").GetProperty("hit").GetBoolean(), after.GetProperty("levels").GetArrayLength()));
        // Invalidating by tool name reports how many entries were cleared, and the following call
        // misses.
        Assert.Equal(1, p.Call("revit_cache_invalidate", new { tool = "revit_list_levels" }).GetProperty("cleared").GetInt32());
        Assert.False(p.Call("revit_list_levels").GetProperty("cache").GetProperty("hit").GetBoolean());
        // Only cached tools can be invalidated; revit_list_walls is refused as not one of them.
        Assert.Contains("tool must be one of", Refusal(p, "revit_cache_invalidate", new { tool = "revit_list_walls" }));
        // Tools outside the cache add no cache block to their result.
        Assert.False(p.Call("revit_get_project").TryGetProperty("cache", out _));
    }
}
