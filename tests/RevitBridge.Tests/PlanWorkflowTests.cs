/*
 * Drives the bridge's plan tools end to end through RevitProject.Call: a list of operations
 * becomes a plan, which is then validated, dry-run, approved and applied under an idempotency key.
 * The applied plan is then diffed and rolled back from its checkpoint. Model renders every element
 * as sorted text, so any step that must leave the model untouched can be checked by comparing two
 * snapshots exactly. This covers a dry run, a preview, a failed batch and a restore. Apply copies
 * hash, revision and risk from the plan response unless a test overrides one. Error returns the
 * message of a refused call, and the tests match that message by its code prefix.
 */
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using CybeLio.RevitMcpBridge;

namespace RevitBridge.Tests;

/// <summary>The plan, dry-run, approve and apply workflow, diffs, checkpoints, previews and batches on the stand-in project.</summary>
public class PlanWorkflowTests
{
    /// <summary>
    /// Returns the raw id of the level with exactly this name. First throws if no level matches, so
    /// every caller depends on the template containing Level 1.
    /// </summary>
    private static long LevelId(RevitProject project, string name) =>
        new FilteredElementCollector(project.Document).OfClass(typeof(Level)).First(level => level.Name == name).Id.Value;

    /// <summary>
    /// Creates a non-structural wall inside project.Change, running 20 feet along x at height y on
    /// Level 1, and returns its id. Different y values keep a test's walls apart, as with y = 30
    /// for the pinned wall.
    /// </summary>
    private static long Wall(RevitProject project, double y = 0) => project.Change(document =>
        Autodesk.Revit.DB.Wall.Create(document, Line.CreateBound(new XYZ(0, y, 0), new XYZ(20, y, 0)), new ElementId(LevelId(project, "Level 1")), false)).Id.Value;

    /// <summary>Every element of the model with the state the plan operations change.</summary>
    private static string Model(Document document) => string.Join("\n", document.elements.Values.OrderBy(e => e.Id.Value).Select(e =>
        $"{e.Id.Value} {e.GetType().Name} {e.Name} {e.Pinned} {e.GetTypeId().Value} {e.LookupParameter("Comments")?.AsString()} " +
        (e.Location switch { LocationCurve c => $"{c.Curve.GetType().Name} {c.Curve.GetEndPoint(0)} {c.Curve.GetEndPoint(1)}", LocationPoint p => $"{p.Point} {p.Rotation}", _ => "" })));

    /// <summary>
    /// The anonymous wrapper serializes to an object with an operations array. params lets a test
    /// list anonymous operation objects in the order the plan should hold them.
    /// </summary>
    private static JsonElement Create(RevitProject project, params object[] operations) => project.Call("revit_plan_create", new { operations });

    /// <summary>
    /// Only the planId from a create response is sent; the tool finds the plan by that id.
    /// </summary>
    private static JsonElement DryRun(RevitProject project, JsonElement plan) => project.Call("revit_plan_dry_run", new { planId = plan.GetProperty("planId").GetString() });

    /// <summary>
    /// Builds the revit_transaction_apply arguments. By default the hash, expected revision and
    /// approved risk echo the plan response, so a test passes risk or revision only to provoke the
    /// matching refusal.
    /// </summary>
    private static object Apply(JsonElement plan, string key, string? risk = null, string? revision = null) => new
    {
        planId = plan.GetProperty("planId").GetString(), planHash = plan.GetProperty("planHash").GetString(), idempotencyKey = key,
        expectedRevision = revision ?? plan.GetProperty("baseRevisionId").GetString(), approvedRisk = risk ?? plan.GetProperty("risk").GetString(),
    };

    /// <summary>
    /// Passes only when the call throws exactly InvalidOperationException. Any other exception
    /// type, or a normal return, fails the test.
    /// </summary>
    private static string Error(RevitProject project, string tool, object arguments) =>
        Assert.Throws<InvalidOperationException>(() => project.Call(tool, arguments)).Message;

    [Fact]
    public void PlanChainCreatesValidatesDryRunsAppliesDiffsAndRestores()
    {
        // Each test opens its own project and disposes it with using, so model state never carries
        // from one test to the next.
        using var project = new RevitProject();
        var level = LevelId(project, "Level 1");
        var wall = Wall(project);
        var pinned = Wall(project, 30);
        // The second wall is pinned so the plan must unpin it before rotating it. Without the
        // unpin, validation would report the wall as locked, as the rules test shows.
        project.Change(document => document.GetElement(new ElementId(pinned)).Pinned = true);
        // Adds a 300 mm wall type to be the target of change_type. 300 / 304.8 converts
        // millimetres to feet, about 0.984 ft.
        var thick = project.Change(document => document.Add(new WallType { Name = "Generic - 300mm", familyName = "Basic Wall", thickness = 300 / 304.8 }, BuiltInCategory.OST_Walls)).Id.Value;
        var table = new FilteredElementCollector(project.Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.FamilyName == "Desk").Id.Value;
        // The snapshot is taken after setup and before any plan call. Both the dry run and the
        // checkpoint restore must return the model to exactly this text.
        var before = Model(project.Document);
        // Twelve operations, one for each kind tested. Plan lengths are in metres: the move of 1
        // later lands the wall at 1 / 0.3048 feet. Angles are given in degrees.
        var plan = Create(project,
            new { op = "create_wall", levelId = level, start = new[] { 0.0, 5 }, end = new[] { 6.0, 5 }, height = 3 },
            new { op = "create_floor", levelId = level, boundary = new[] { new[] { 0.0, 0 }, new[] { 6.0, 0 }, new[] { 6.0, 5 }, new[] { 0.0, 5 } } },
            new { op = "create_level", elevation = 8, name = "Level 3" },
            new { op = "create_room", levelId = level, point = new[] { 3.0, 2 }, name = "Office", number = "101" },
            new { op = "create_schedule", category = "Walls", fields = new[] { "Family and Type", "Length" }, name = "Wall Schedule", sortBy = "Length" },
            new { op = "place_instance", typeId = table, point = new[] { 2.0, 2, 0 }, levelId = level, rotationDegrees = 30 },
            new { op = "move", elementIds = new[] { wall }, translation = new[] { 1.0, 0, 0 } },
            new { op = "set_parameters", elementId = wall, values = new { Comments = "checked" } },
            new { op = "change_type", elementIds = new[] { wall }, typeId = thick },
            new { op = "pin", elementIds = new[] { wall } },
            new { op = "unpin", elementIds = new[] { pinned } },
            new { op = "rotate", elementIds = new[] { pinned }, center = new[] { 0.0, 9, 0 }, angleDegrees = 90 });
        // A plan with no deletion is rated S1, and its hash is a 64-character string.
        Assert.Equal(("S1", 64), (plan.GetProperty("risk").GetString(), plan.GetProperty("planHash").GetString()!.Length));
        // targetIds lists only the existing elements the plan touches, wall then pinned, in that
        // order. Elements the plan creates do not appear.
        Assert.Equal(new[] { wall, pinned }, plan.GetProperty("targetIds").EnumerateArray().Select(id => id.GetInt64()));
        var planId = plan.GetProperty("planId").GetString();
        Assert.True(project.Call("revit_plan_validate", new { planId }).GetProperty("blockingProblems").GetProperty("ready").GetBoolean());

        // The dry run must compute the would-be changes yet leave both the snapshot and the model
        // revision exactly as they were.
        var dryRun = DryRun(project, plan);
        Assert.Equal(before, Model(project.Document));
        Assert.Equal(("dry_run_passed", true), (dryRun.GetProperty("status").GetString(), dryRun.GetProperty("revisionUnchanged").GetBoolean()));
        var wouldChange = dryRun.GetProperty("dryRun").GetProperty("diff").GetProperty("totalChanges");
        // The six creations are the wall, floor, level, room, schedule and instance. The two
        // modifications are wall and pinned: the several operations on each fold into one entry
        // per element.
        Assert.Equal((6, 2, 0), (wouldChange.GetProperty("created").GetInt32(), wouldChange.GetProperty("modified").GetInt32(), wouldChange.GetProperty("deleted").GetInt32()));
        Assert.True(project.Call("revit_plan_request_approval", new { planId }).GetProperty("canCommit").GetBoolean());

        // The key chain-apply-1 is recorded with this apply. A later call with the same key would
        // replay this result rather than apply again.
        var applied = project.Call("revit_transaction_apply", Apply(plan, "chain-apply-1"));
        Assert.Equal("committed_and_verified", applied.GetProperty("status").GetString());
        var moved = (Autodesk.Revit.DB.Wall)project.Document.GetElement(new ElementId(wall));
        Assert.Equal((true, thick, "checked"), (moved.Pinned, moved.GetTypeId().Value, moved.LookupParameter("Comments").AsString()));
        // The wall started at x = 0, so a move of 1 metre ends at 1 / 0.3048 ≈ 3.281 feet.
        Assert.True(new XYZ(1 / 0.3048, 0, 0).IsAlmostEqualTo(((LocationCurve)moved.Location).Curve.GetEndPoint(0)));
        Assert.All(applied.GetProperty("createdElementIds").EnumerateArray(), id => Assert.NotNull(project.Document.GetElement(new ElementId(id.GetInt64()))));
        Assert.Contains(new FilteredElementCollector(project.Document).OfClass(typeof(Level)), l => l.Name == "Level 3");
        Assert.Equal(2, project.Document.elements.Values.OfType<ViewSchedule>().Single(v => v.Name == "Wall Schedule").Definition.GetFieldCount());
        Assert.Contains(project.Document.elements.Values.OfType<Room>(), room => room.Name == "Office" && room.Number == "101");
        // The requested 30 degrees is stored as π/6 radians and compared within 1e-9.
        Assert.Contains(project.Document.elements.Values.OfType<FamilyInstance>(), i => i.GetTypeId().Value == table && Math.Abs(((LocationPoint)i.Location).Rotation - Math.PI / 6) < 1e-9);

        var transactionId = applied.GetProperty("transactionId").GetString();
        // The diff is looked up by the transactionId of the apply, not by the plan.
        var diff = project.Call("revit_diff_model", new { transactionId }).GetProperty("result").GetProperty("diff");
        // Changed fields are named as paths, so the Comments parameter appears as
        // parameters.Comments.
        var changedFields = diff.GetProperty("modified").EnumerateArray().First(m => m.GetProperty("elementId").GetInt64() == wall).GetProperty("changedFields")
            .EnumerateArray().Select(f => f.GetProperty("field").GetString()).ToList();
        Assert.Contains("pinned", changedFields);
        Assert.Contains("parameters.Comments", changedFields);
        Assert.Equal(6, diff.GetProperty("created").GetArrayLength());

        var restored = project.Call("revit_checkpoint_restore", new { checkpointId = applied.GetProperty("checkpoint").GetProperty("checkpointId").GetString() });
        // The restore reports 12 actions, equal to the number of operations in the plan, and the
        // snapshot must match the one taken before the plan.
        Assert.Equal(12, restored.GetProperty("actionCount").GetInt32());
        Assert.Equal(before, Model(project.Document));
    }

    [Fact]
    public void PlanRulesRefuseBadOperationsPinnedTargetsStaleRevisionsAndUnknownOrExpiredPlans()
    {
        using var project = new RevitProject();
        var wall = Wall(project);
        // An unknown op name is refused at creation with an INVALID_INPUT that points at the
        // offending index.
        Assert.StartsWith("INVALID_INPUT: operations[0].op must be one of", Error(project, "revit_plan_create", new { operations = new[] { new { op = "explode" } } }));
        // Fifty-one copies of one operation exceed the limit of 50 by one.
        Assert.StartsWith("INVALID_INPUT: operations must contain 1 to 50", Error(project, "revit_plan_create", new { operations = Enumerable.Repeat(new { op = "create_level", elevation = 9 }, 51) }));

        project.Change(document => document.GetElement(new ElementId(wall)).Pinned = true);
        var move = new { op = "move", elementIds = new[] { wall }, translation = new[] { 1.0, 0, 0 } };
        // A move on a pinned wall still yields a plan, but its status is invalid with an
        // ELEMENT_LOCKED issue, and the dry run refuses it.
        var locked = Create(project, move);
        Assert.Equal("invalid", locked.GetProperty("status").GetString());
        Assert.StartsWith($"ELEMENT_LOCKED: element {wall} is pinned", locked.GetProperty("blockingProblems").GetProperty("issues")[0].GetString());
        Assert.StartsWith("INVALID_INPUT: The plan does not validate", Error(project, "revit_plan_dry_run", new { planId = locked.GetProperty("planId").GetString() }));
        // Adding an unpin for the same wall clears the lock and gives status created. This holds
        // even though the unpin follows the move in the list.
        var unpinned = Create(project, move, new { op = "unpin", elementIds = new[] { wall } });
        Assert.Equal("created", unpinned.GetProperty("status").GetString());
        // Apply refuses a plan whose status is still created, that is, one that has not passed a
        // dry run.
        Assert.StartsWith("INVALID_INPUT: The plan is created", Error(project, "revit_transaction_apply", Apply(unpinned, "not-dry-run")));

        // A change made outside the plan, here a new level at elevation 20, moves the model
        // revision. The plan's base revision is then stale for both validate and dry run.
        project.Change(document => Level.Create(document, 20));
        var planId = unpinned.GetProperty("planId").GetString();
        Assert.StartsWith("STALE_MODEL_REVISION", project.Call("revit_plan_validate", new { planId }).GetProperty("blockingProblems").GetProperty("issues")[0].GetString());
        Assert.StartsWith("STALE_MODEL_REVISION", Error(project, "revit_plan_dry_run", new { planId }));

        Assert.StartsWith("ELEMENT_NOT_FOUND: Plan plan-none", Error(project, "revit_plan_validate", new { planId = "plan-none" }));
        // Reaches RequestHandler's private static plans dictionary by reflection to set a record's
        // CreatedUtc back 25 hours. No tool exposes that field.
        var plans = (System.Collections.IDictionary)typeof(RequestHandler).GetField("plans", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var record = plans[planId!]!;
        record.GetType().GetField("CreatedUtc")!.SetValue(record, DateTime.UtcNow.AddHours(-25));
        // Another create call comes before the lookup. After it, the aged plan is reported as not
        // found.
        Create(project, move);
        Assert.StartsWith("ELEMENT_NOT_FOUND", Error(project, "revit_plan_request_approval", new { planId }));
    }

    [Fact]
    public void ApplyChecksKeyHashRevisionAndReplaysAKeyOnceUsed()
    {
        using var project = new RevitProject();
        var wall = Wall(project);
        var plan = Create(project, new { op = "move", elementIds = new[] { wall }, translation = new[] { 1.0, 0, 0 } });
        // The plan is dry-run first, so the refusals below come from the apply arguments and not
        // from the plan's status.
        DryRun(project, plan);
        Assert.StartsWith("INVALID_INPUT: idempotencyKey", Error(project, "revit_transaction_apply", Apply(plan, "short")));
        // An expectedRevision that differs from the plan's base revision is refused.
        Assert.StartsWith("INVALID_INPUT: expectedRevision", Error(project, "revit_transaction_apply", Apply(plan, "apply-key-1", revision: "unsaved:0:0")));
        // A wrong planHash is refused. These arguments also omit expectedRevision and
        // approvedRisk.
        Assert.StartsWith("INVALID_INPUT: planHash", Error(project, "revit_transaction_apply", new { planId = plan.GetProperty("planId").GetString(), planHash = "0", idempotencyKey = "apply-key-1" }));

        var first = project.Call("revit_transaction_apply", Apply(plan, "apply-key-1"));
        // Repeating a key with the same plan does not apply the plan twice. The response is marked
        // replayed and wraps the first transaction. The wall ends at 1 / 0.3048 feet, moved once
        // only.
        var again = project.Call("revit_transaction_apply", Apply(plan, "apply-key-1"));
        Assert.True(again.GetProperty("replayed").GetBoolean());
        Assert.Equal(first.GetProperty("transactionId").GetString(), again.GetProperty("result").GetProperty("transactionId").GetString());
        Assert.True(new XYZ(1 / 0.3048, 0, 0).IsAlmostEqualTo(((LocationCurve)project.Document.GetElement(new ElementId(wall)).Location).Curve.GetEndPoint(0)));

        var other = Create(project, new { op = "pin", elementIds = new[] { wall } });
        DryRun(project, other);
        // A key already used is refused for a different plan, even one that has passed its dry
        // run.
        Assert.StartsWith("INVALID_INPUT: idempotencyKey apply-key-1 was already used", Error(project, "revit_transaction_apply", Apply(other, "apply-key-1")));

        var checkpointId = first.GetProperty("checkpoint").GetProperty("checkpointId").GetString();
        // A change after the apply makes the checkpoint's revision stale, so restoring it is
        // refused.
        project.Change(document => Level.Create(document, 20));
        Assert.StartsWith("STALE_MODEL_REVISION", Error(project, "revit_checkpoint_restore", new { checkpointId }));
    }

    [Fact]
    public void DiffComparesEachListedElementWithItsStateAfterTheChange()
    {
        using var project = new RevitProject();
        // The wall first by id is changed last, after 200 others.
        var wall = Wall(project);
        // Creates 200 walls in one call, each 5 feet long at y = 1 to 200. The returned ids come
        // back in segment order.
        var others = project.Call("revit_create_walls", new { levelId = LevelId(project, "Level 1"), height = 10,
            segments = Enumerable.Range(1, 200).Select(y => new[] { 0.0, y, 5, y }) }).GetProperty("wallIds").EnumerateArray().Select(id => id.GetInt64()).ToArray();
        // The modified entry for the wall must list only parameters.Comments. Each element has to
        // be compared with its own state after the whole plan, whatever its place in the diff.
        var plan = Create(project, new { op = "move", elementIds = others, translation = new[] { 1.0, 0, 0 } },
            new { op = "set_parameters", elementId = wall, values = new { Comments = "last" } });
        var modified = DryRun(project, plan).GetProperty("dryRun").GetProperty("diff").GetProperty("modified").EnumerateArray();
        Assert.Equal(["parameters.Comments"], modified.Single(m => m.GetProperty("elementId").GetInt64() == wall).GetProperty("changedFields").EnumerateArray().Select(f => f.GetProperty("field").GetString()));
    }

    [Fact]
    public void DeletionIsS3AndCheckpointsTakeACopyOfTheSavedModel()
    {
        // The previous XDG_DATA_HOME is kept and put back in finally, even when an assertion
        // fails. Meanwhile the test points it at a fresh temp directory.
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("revit-checkpoints-").FullName);
        try
        {
            using var project = new RevitProject();
            var wall = Wall(project);
            var delete = new { op = "delete", elementIds = new[] { wall } };
            var unsaved = Create(project, delete);
            // A deletion is rated S3 and needs the DELETE_ELEMENTS permission.
            Assert.Equal(("S3", "DELETE_ELEMENTS"), (unsaved.GetProperty("risk").GetString(), unsaved.GetProperty("requiredPermission").GetString()));
            // The dry run of a deletion keeps the wall in the model.
            DryRun(project, unsaved);
            Assert.NotNull(project.Document.GetElement(new ElementId(wall)));
            // Approving S2 for an S3 plan is refused with PERMISSION_DENIED.
            Assert.StartsWith("PERMISSION_DENIED: approvedRisk S2", Error(project, "revit_transaction_apply", Apply(unsaved, "delete-key-1", "S2")));
            // With the correct risk, apply is still refused because the model has no saved path.
            // Creating a checkpoint directly fails the same way.
            Assert.Contains("never been saved", Error(project, "revit_transaction_apply", Apply(unsaved, "delete-key-1")));
            Assert.Contains("never been saved", Error(project, "revit_checkpoint_create", new { }));

            var path = Path.Combine(Directory.CreateTempSubdirectory("revit-model-").FullName, "House.rvt");
            // After SaveAs, a checkpoint's file copy must match the saved file's text exactly.
            project.Document.SaveAs(path);
            var copy = project.Call("revit_checkpoint_create").GetProperty("fileCopy").GetString();
            Assert.Equal(File.ReadAllText(path), File.ReadAllText(copy!));

            var saved = Create(project, delete);
            DryRun(project, saved);
            var applied = project.Call("revit_transaction_apply", Apply(saved, "delete-key-2"));
            Assert.Null(project.Document.GetElement(new ElementId(wall)));
            var checkpoint = applied.GetProperty("checkpoint");
            // The checkpoint reports its inverse as incomplete, but its file copy still holds the
            // deleted wall's line.
            Assert.False(checkpoint.GetProperty("inverseComplete").GetBoolean());
            Assert.Contains($"element\t{wall}\tWall", File.ReadAllText(checkpoint.GetProperty("fileCopy").GetString()!));
            // Restoring this checkpoint is refused, and the message ends with the path of the file
            // copy.
            Assert.EndsWith(checkpoint.GetProperty("fileCopy").GetString()!, Error(project, "revit_checkpoint_restore", new { checkpointId = checkpoint.GetProperty("checkpointId").GetString() }));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); }
    }

    [Fact]
    public void PreviewMutationRunsTheToolWithItsArgumentsAndRollsBack()
    {
        using var project = new RevitProject();
        var before = Model(project.Document);
        // The revision id is read before the preview so it can be compared afterwards.
        var revision = project.Call("revit_session_get_status").GetProperty("modelRevision").GetProperty("Id").GetString();
        // Runs revit_create_wall with these arguments and rolls the change back. The response
        // still carries the created id, which no longer resolves to an element.
        var preview = project.Call("revit_preview_mutation", new { tool = "revit_create_wall", arguments = new { startX = 0, startY = 10, startZ = 0, endX = 10, endY = 10, endZ = 0 } });
        Assert.True(preview.GetProperty("rolledBack").GetBoolean());
        Assert.Null(project.Document.GetElement(new ElementId(preview.GetProperty("result").GetProperty("created").GetInt64())));
        Assert.Equal(before, Model(project.Document));
        // Both the model text and the revision id are unchanged after the preview.
        Assert.Equal(revision, project.Call("revit_session_get_status").GetProperty("modelRevision").GetProperty("Id").GetString());
        // A tool outside the preview allowlist, such as the read-only revit_get_project, is
        // refused.
        Assert.Contains("allowlisted reversible mutation", Error(project, "revit_preview_mutation", new { tool = "revit_get_project" }));
    }

    [Fact]
    public void BatchMutationCommitsAllStepsOrNone()
    {
        using var project = new RevitProject();
        var wall = Wall(project);
        var createWall = new { tool = "revit_create_wall", arguments = new { startX = 0, startY = 10, startZ = 0, endX = 10, endY = 10, endZ = 0 } };
        // Two steps run in one call: a wall creation and a Comments change on the existing wall.
        // Both must be committed.
        var batch = project.Call("revit_batch_mutation", new { operations = new object[] { createWall, new { tool = "revit_set_parameter", arguments = new { elementId = wall, parameter = "Comments", value = "batched" } } } });
        Assert.Equal((true, 2), (batch.GetProperty("committed").GetBoolean(), batch.GetProperty("operationCount").GetInt32()));
        Assert.NotNull(project.Document.GetElement(new ElementId(batch.GetProperty("results")[0].GetProperty("result").GetProperty("created").GetInt64())));
        Assert.Equal("batched", project.Document.GetElement(new ElementId(wall)).LookupParameter("Comments").AsString());

        var before = Model(project.Document);
        // The second step targets an element id that does not exist, so the batch fails. The
        // snapshot shows the first step's wall was not kept either.
        Error(project, "revit_batch_mutation", new { operations = new object[] { createWall, new { tool = "revit_set_parameter", arguments = new { elementId = 999999, parameter = "Comments", value = "x" } } } });
        Assert.Equal(before, Model(project.Document));
        // revit_batch_mutation is not allowlisted inside a batch, so a batch cannot nest itself.
        Assert.Contains("not an allowlisted", Error(project, "revit_batch_mutation", new { operations = new[] { new { tool = "revit_batch_mutation" } } }));
    }
}
