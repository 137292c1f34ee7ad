using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitBridge.Tests;

/// <summary>The plan, dry-run, approve and apply workflow, diffs, checkpoints, previews and batches on the stand-in project.</summary>
public class PlanWorkflowTests
{
    private static long LevelId(RevitProject project, string name) =>
        new FilteredElementCollector(project.Document).OfClass(typeof(Level)).First(level => level.Name == name).Id.Value;

    private static long Wall(RevitProject project, double y = 0) => project.Change(document =>
        Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(0, y, 0), new XYZ(20, y, 0)), new ElementId(LevelId(project, "Level 1")), false)).Id.Value;

    /// <summary>Every element of the model with the state the plan operations change.</summary>
    private static string Model(Document document) => string.Join("\n", document.elements.Values.OrderBy(e => e.Id.Value).Select(e =>
        $"{e.Id.Value} {e.GetType().Name} {e.Name} {e.Pinned} {e.GetTypeId().Value} {e.LookupParameter("Comments")?.AsString()} " +
        (e.Location switch { LocationCurve c => $"{c.Curve.GetType().Name} {c.Curve.GetEndPoint(0)} {c.Curve.GetEndPoint(1)}", LocationPoint p => $"{p.Point} {p.Rotation}", _ => "" })));

    private static JsonElement Create(RevitProject project, params object[] operations) => project.Call("revit_plan_create", new { operations });

    private static JsonElement DryRun(RevitProject project, JsonElement plan) => project.Call("revit_plan_dry_run", new { planId = plan.GetProperty("planId").GetString() });

    private static object Apply(JsonElement plan, string key, string? risk = null, string? revision = null) => new
    {
        planId = plan.GetProperty("planId").GetString(), planHash = plan.GetProperty("planHash").GetString(), idempotencyKey = key,
        expectedRevision = revision ?? plan.GetProperty("baseRevisionId").GetString(), approvedRisk = risk ?? plan.GetProperty("risk").GetString(),
    };

    private static string Error(RevitProject project, string tool, object arguments) =>
        Assert.Throws<InvalidOperationException>(() => project.Call(tool, arguments)).Message;

    [Fact]
    public void PlanChainCreatesValidatesDryRunsAppliesDiffsAndRestores()
    {
        using var project = new RevitProject();
        var level = LevelId(project, "Level 1");
        var wall = Wall(project);
        var pinned = Wall(project, 30);
        project.Change(document => document.GetElement(new ElementId(pinned)).Pinned = true);
        var thick = project.Change(document => document.Add(new WallType { Name = "Generic - 300mm", familyName = "Basic Wall", thickness = 300 / 304.8 }, BuiltInCategory.OST_Walls)).Id.Value;
        var table = project.Change(document => document.Add(new FamilySymbol { Name = "Table", familyId = document.Add(new Family { Name = "Desk" }, BuiltInCategory.OST_Furniture).Id }, BuiltInCategory.OST_Furniture)).Id.Value;
        var before = Model(project.Document);
        var plan = Create(project,
            new { op = "create_wall", levelId = level, start = new[] { 0.0, 5 }, end = new[] { 6.0, 5 }, height = 3 },
            new { op = "create_floor", levelId = level, boundary = new[] { new[] { 0.0, 0 }, new[] { 6.0, 0 }, new[] { 6.0, 5 }, new[] { 0.0, 5 } } },
            new { op = "create_level", elevation = 8, name = "Level 3" },
            new { op = "create_room", levelId = level, point = new[] { 3.0, 2 }, name = "Office", number = "101" },
            new { op = "place_instance", typeId = table, point = new[] { 2.0, 2, 0 }, levelId = level, rotationDegrees = 30 },
            new { op = "move", elementIds = new[] { wall }, translation = new[] { 1.0, 0, 0 } },
            new { op = "set_parameters", elementId = wall, values = new { Comments = "checked" } },
            new { op = "change_type", elementIds = new[] { wall }, typeId = thick },
            new { op = "pin", elementIds = new[] { wall } },
            new { op = "unpin", elementIds = new[] { pinned } },
            new { op = "rotate", elementIds = new[] { pinned }, center = new[] { 0.0, 9, 0 }, angleDegrees = 90 });
        Assert.Equal(("S1", 64), (plan.GetProperty("risk").GetString(), plan.GetProperty("planHash").GetString()!.Length));
        Assert.Equal(new[] { wall, pinned }, plan.GetProperty("targetIds").EnumerateArray().Select(id => id.GetInt64()));
        var planId = plan.GetProperty("planId").GetString();
        Assert.True(project.Call("revit_plan_validate", new { planId }).GetProperty("blockingProblems").GetProperty("ready").GetBoolean());

        var dryRun = DryRun(project, plan);
        Assert.Equal(before, Model(project.Document));
        Assert.Equal(("dry_run_passed", true), (dryRun.GetProperty("status").GetString(), dryRun.GetProperty("revisionUnchanged").GetBoolean()));
        var wouldChange = dryRun.GetProperty("dryRun").GetProperty("diff").GetProperty("totalChanges");
        Assert.Equal((5, 2, 0), (wouldChange.GetProperty("created").GetInt32(), wouldChange.GetProperty("modified").GetInt32(), wouldChange.GetProperty("deleted").GetInt32()));
        Assert.True(project.Call("revit_plan_request_approval", new { planId }).GetProperty("canCommit").GetBoolean());

        var applied = project.Call("revit_transaction_apply", Apply(plan, "chain-apply-1"));
        Assert.Equal("committed_and_verified", applied.GetProperty("status").GetString());
        var moved = (Autodesk.Revit.DB.Wall)project.Document.GetElement(new ElementId(wall));
        Assert.Equal((true, thick, "checked"), (moved.Pinned, moved.GetTypeId().Value, moved.LookupParameter("Comments").AsString()));
        Assert.True(new XYZ(1 / 0.3048, 0, 0).IsAlmostEqualTo(((LocationCurve)moved.Location).Curve.GetEndPoint(0)));
        Assert.All(applied.GetProperty("createdElementIds").EnumerateArray(), id => Assert.NotNull(project.Document.GetElement(new ElementId(id.GetInt64()))));
        Assert.Contains(new FilteredElementCollector(project.Document).OfClass(typeof(Level)), l => l.Name == "Level 3");
        Assert.Contains(project.Document.elements.Values.OfType<Room>(), room => room.Name == "Office" && room.Number == "101");
        Assert.Contains(project.Document.elements.Values.OfType<FamilyInstance>(), i => i.GetTypeId().Value == table && Math.Abs(((LocationPoint)i.Location).Rotation - Math.PI / 6) < 1e-9);

        var transactionId = applied.GetProperty("transactionId").GetString();
        var diff = project.Call("revit_diff_model", new { transactionId }).GetProperty("result").GetProperty("diff");
        var changedFields = diff.GetProperty("modified").EnumerateArray().First(m => m.GetProperty("elementId").GetInt64() == wall).GetProperty("changedFields")
            .EnumerateArray().Select(f => f.GetProperty("field").GetString()).ToList();
        Assert.Contains("pinned", changedFields);
        Assert.Contains("parameters.Comments", changedFields);
        Assert.Equal(5, diff.GetProperty("created").GetArrayLength());

        var restored = project.Call("revit_checkpoint_restore", new { checkpointId = applied.GetProperty("checkpoint").GetProperty("checkpointId").GetString() });
        Assert.Equal(11, restored.GetProperty("actionCount").GetInt32());
        Assert.Equal(before, Model(project.Document));
    }
}
