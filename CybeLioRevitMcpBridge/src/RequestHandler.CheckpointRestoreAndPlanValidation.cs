/*
 * Restores checkpoints, returns the recorded result of applied transactions, loads stored plans
 * and checks plan operations against the open Revit document. Checkpoints, applied transactions
 * and plans are each looked up by id in a static dictionary. A record counts only when its
 * DocumentKey matches the active document's key, ignoring case. The Op* helpers read one field of
 * a JSON operation and throw an INVALID_INPUT failure when the field is malformed. ValidatePlan
 * combines these helpers with model lookups into a list of problem strings, and PlanSummary
 * reports that list. A restore first checks the model revision, then replays the recorded inverse
 * actions inside a single Revit transaction.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Restores a checkpoint only if four checks pass in order: it exists for this document, it was
    /// not restored before, its inverse actions are complete, and the model is still at the
    /// revision left by the apply. Each check throws its own error code, so a caller can tell a
    /// stale checkpoint apart from one that can never be restored.
    /// </summary>
    private static object CheckpointRestore(Document document, JsonElement args)
    {
        var id = args.TryGetProperty("checkpointId", out var idProperty) && idProperty.ValueKind == JsonValueKind.String
            ? idProperty.GetString()! : "";
        if (!checkpoints.TryGetValue(id, out var record) || !string.Equals(record.DocumentKey, DocumentKey(document), StringComparison.OrdinalIgnoreCase))
        {
            throw Fail("ELEMENT_NOT_FOUND", "Checkpoint " + id + " was not found for the active document.");
        }
        if (record.Restored)
        {
            throw Fail("INVALID_INPUT", "Checkpoint " + id + " was already restored.");
        }
        if (!record.InverseComplete)
        {
            // An incomplete inverse is refused outright; when a file copy was saved, the message
            // points the user to it.
            throw Fail("UNSUPPORTED_OPERATION", record.FileCopy == null
                ? "This checkpoint cannot be restored through the API."
                : "Deletions cannot be undone through the Revit API. Open the checkpoint copy instead: " + record.FileCopy);
        }
        // The inverse actions describe how to undo the model as it stood right after the apply.
        // Any later edit changes the revision and blocks the restore here, before a transaction is
        // opened.
        RequireRevision(document, record.RevisionAfterApply, "the apply this checkpoint belongs to");
        // Taken before the restore runs and returned as expectedRevisionId, next to the revision
        // read after the commit.
        var revision = ModelRevisionId(document);

        using (var transaction = new Transaction(document, "AI Forum MCP: restore " + record.Id))
        {
            // Failures raised while this transaction runs are captured into capturedFailures,
            // which the catch below clears.
            StartCapturingFailures(transaction);
            try
            {
                // Inverse actions run from last to first so that later changes are undone before
                // the ones they built on. With inverses [A, B, C], the order is C, B, A.
                for (var i = record.Inverse.Count - 1; i >= 0; i--)
                {
                    ExecuteInverse(document, record.Inverse[i]);
                }
            }
            catch
            {
                // The transaction is rolled back only while it is still started, so a failing
                // inverse leaves no part of the restore in the model. The exception is then
                // rethrown to the caller.
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }
                capturedFailures = null;
                throw;
            }
            CommitOrExplain(transaction, null);
        }
        // This flag is set only after the transaction block finishes. An exception from the
        // inverse loop leaves the checkpoint restorable for another try.
        record.Restored = true;
        return new
        {
            bridgeContractVersion = BridgeContractVersion,
            checkpointId = record.Id,
            restored = true,
            transactionId = record.TransactionId,
            expectedRevisionId = revision,
            modelRevisionId = ModelRevisionId(document),
            actionCount = record.Inverse.Count
        };
    }

    /// <summary>
    /// Reads nothing from the model except its current revision. The result is the Result stored
    /// when the transaction was applied in this bridge session, and unknown ids or ids from another
    /// document give ELEMENT_NOT_FOUND.
    /// </summary>
    private static object DiffModel(Document document, JsonElement args)
    {
        var id = args.TryGetProperty("transactionId", out var idProperty) && idProperty.ValueKind == JsonValueKind.String
            ? idProperty.GetString()! : "";
        if (!appliedTransactions.TryGetValue(id, out var record) || !string.Equals(record.DocumentKey, DocumentKey(document), StringComparison.OrdinalIgnoreCase))
        {
            throw Fail("ELEMENT_NOT_FOUND", "Transaction " + id + " was not applied by this bridge session for the active document.");
        }
        return new
        {
            bridgeContractVersion = BridgeContractVersion,
            transactionId = id,
            modelRevisionId = ModelRevisionId(document),
            result = record.Result
        };
    }

    /// <summary>
    /// Keeps two failures apart: an unknown id gives ELEMENT_NOT_FOUND, and a plan made for another
    /// document gives INVALID_INPUT. The lifetime in the message is PlanLifetime in whole hours,
    /// for example 24.
    /// </summary>
    private static PlanRecord LoadPlan(Document document, JsonElement args)
    {
        var id = args.TryGetProperty("planId", out var idProperty) && idProperty.ValueKind == JsonValueKind.String
            ? idProperty.GetString()! : "";
        if (!plans.TryGetValue(id, out var plan))
        {
            throw Fail("ELEMENT_NOT_FOUND", $"Plan {id} was not found (plans live {PlanLifetime.TotalHours:0} hours in this Revit session).");
        }
        if (!string.Equals(plan.DocumentKey, DocumentKey(document), StringComparison.OrdinalIgnoreCase))
        {
            throw Fail("INVALID_INPUT", "Plan " + id + " belongs to another document.");
        }
        return plan;
    }

    /// <summary>
    /// Compares revision ids as exact strings, and any difference means the model was edited. The
    /// message tells the caller to read the model again and build a new plan.
    /// </summary>
    private static void RequireRevision(Document document, string expected, string what)
    {
        var current = ModelRevisionId(document);
        if (current != expected)
        {
            throw Fail("STALE_MODEL_REVISION", $"The model changed since {what} (expected {expected}, now {current}). Re-read the model and create a new plan.");
        }
    }

    /// <summary>
    /// Maps plan risk to the permission the caller must hold: S3 needs DELETE_ELEMENTS, S2 needs
    /// BULK_EDIT, and any other value, including S1, falls back to APPLY_LOCAL_CHANGE.
    /// </summary>
    private static string RiskPermission(string risk) => risk switch
    {
        "S3" => "DELETE_ELEMENTS",
        "S2" => "BULK_EDIT",
        _ => "APPLY_LOCAL_CHANGE"
    };

    /// <summary>
    /// ready is computed from the full problem count, but at most 50 issues are listed. With 73
    /// problems, 50 are shown and ready is false. nextTool points to the dry run only when no
    /// problems remain.
    /// </summary>
    private static object PlanSummary(Document document, PlanRecord plan, List<string> problems) => new
    {
        bridgeContractVersion = BridgeContractVersion,
        kind = "m",
        planId = plan.Id,
        planHash = plan.Hash,
        status = plan.Status,
        baseRevisionId = plan.BaseRevision,
        currentRevisionId = ModelRevisionId(document),
        risk = plan.Risk,
        requiredPermission = RiskPermission(plan.Risk),
        humanChanges = plan.Operations.Select(DescribeOperation).ToArray(),
        targetIds = plan.TargetIds,
        creationCount = plan.CreationCount,
        blockingProblems = new
        {
            ready = problems.Count == 0,
            issues = problems.Take(50).ToArray()
        },
        nextTool = problems.Count == 0 ? "revit_plan_dry_run" : "fix the problems and create a new plan"
    };

    /// <summary>
    /// Builds a short readable line per operation. For example,
    /// {"op":"delete","elementIds":[1,2,3]} gives "delete 3 element(s)" and
    /// {"op":"move","elementId":42} gives "move element 42". A missing op shows as "?".
    /// </summary>
    private static string DescribeOperation(JsonElement operation)
    {
        var op = operation.TryGetProperty("op", out var opProperty) ? opProperty.GetString() : "?";
        var target = operation.TryGetProperty("elementIds", out var ids)
            ? $" {ids.GetArrayLength()} element(s)"
            : operation.TryGetProperty("elementId", out var single) ? $" element {single}" : "";
        return op + target;
    }

    /// <summary>
    /// Accepts only names found in PlanOps. Anything else, including a non-object operation or a
    /// non-string op, throws, and the error lists every allowed name.
    /// </summary>
    private static string OpName(JsonElement operation, int index)
    {
        var op = operation.ValueKind == JsonValueKind.Object && operation.TryGetProperty("op", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : "";
        if (!PlanOps.Contains(op))
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].op must be one of: {string.Join(", ", PlanOps)}.");
        }
        return op;
    }

    /// <summary>
    /// When both forms are present, elementId wins over elementIds. The single form needs one
    /// positive id. The list form needs 1 to 500 positive ids with no repeats, so [5, 7, 5] is
    /// rejected.
    /// </summary>
    private static long[] OpTargets(JsonElement operation, int index)
    {
        if (operation.TryGetProperty("elementId", out var single))
        {
            if (!single.TryGetInt64(out var id) || id <= 0)
            {
                throw Fail("INVALID_INPUT", $"operations[{index}].elementId must be a positive integer.");
            }
            return [id];
        }
        if (!operation.TryGetProperty("elementIds", out var many) || many.ValueKind != JsonValueKind.Array || many.GetArrayLength() is < 1 or > 500)
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].elementIds must contain 1 to 500 ids.");
        }
        // ToArray forces every item to be read here, so a bad id throws from this call and not
        // later.
        var result = many.EnumerateArray().Select(item =>
        {
            if (!item.TryGetInt64(out var id) || id <= 0)
            {
                throw Fail("INVALID_INPUT", $"operations[{index}].elementIds must be positive integers.");
            }
            return id;
        }).ToArray();
        // Duplicates are found by comparing the distinct count with the array length. [5, 7, 5]
        // has two distinct values against a length of three.
        if (result.Distinct().Count() != result.Length)
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].elementIds must not repeat.");
        }
        return result;
    }

    /// <summary>
    /// Reads a coordinate array of an exact length in metres. Each entry must be finite and at most
    /// 100000 in magnitude, which is the 100 km in the message. For length 2, [1.5, 2] passes and
    /// [1.5] fails.
    /// </summary>
    private static double[] OpVector(JsonElement operation, string name, int length, int index)
    {
        if (!operation.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != length)
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].{name} must be {length} numbers in metres.");
        }
        return value.EnumerateArray().Select(item =>
        {
            if (!item.TryGetDouble(out var number) || !double.IsFinite(number) || Math.Abs(number) > 100000)
            {
                throw Fail("INVALID_INPUT", $"operations[{index}].{name} must be finite numbers within 100 km.");
            }
            return number;
        }).ToArray();
    }

    /// <summary>
    /// A missing or null field returns the fallback. Without a fallback it throws "is required",
    /// using a throw expression on the right of ??. Present values must be finite and inside the
    /// inclusive range [min, max], so a height of 0.05 with min 0.1 is rejected.
    /// </summary>
    private static double OpNumber(JsonElement operation, string name, double min, double max, int index, double? fallback = null)
    {
        if (!operation.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return fallback ?? throw Fail("INVALID_INPUT", $"operations[{index}].{name} is required.");
        }
        if (!value.TryGetDouble(out var number) || !double.IsFinite(number) || number < min || number > max)
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].{name} must be between {min} and {max}.");
        }
        return number;
    }

    /// <summary>
    /// Missing or null gives null when the field is optional. Otherwise the value must be a
    /// positive 64-bit integer, and a number with a fraction fails TryGetInt64.
    /// </summary>
    private static long? OpId(JsonElement operation, string name, int index, bool required)
    {
        if (!operation.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            if (!required)
            {
                return null;
            }
            throw Fail("INVALID_INPUT", $"operations[{index}].{name} is required.");
        }
        if (!value.TryGetInt64(out var id) || id <= 0)
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].{name} must be a positive integer.");
        }
        return id;
    }

    /// <summary>
    /// A non-string value becomes null and fails the blank check. Text must be non-blank, at most
    /// 200 characters and free of '\n'.
    /// </summary>
    private static string? OpText(JsonElement operation, string name, int index, bool required)
    {
        if (!operation.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            if (!required)
            {
                return null;
            }
            throw Fail("INVALID_INPUT", $"operations[{index}].{name} is required.");
        }
        var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (string.IsNullOrWhiteSpace(text) || text.Length > 200 || text.Contains('\n'))
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].{name} must be 1-200 characters on one line.");
        }
        return text;
    }

    /// <summary>
    /// Reads a closed outline of 3 to 200 [x, y] points in metres, where the closing edge is
    /// implied. The modulo step checks the edge from the last point back to the first as well. With
    /// four points, edges 0-1, 1-2, 2-3 and 3-0 are checked, so repeating the first point at the
    /// end leaves a zero-length edge and is rejected.
    /// </summary>
    private static double[][] OpPolygon(JsonElement operation, int index)
    {
        if (!operation.TryGetProperty("boundary", out var boundary) || boundary.ValueKind != JsonValueKind.Array || boundary.GetArrayLength() is < 3 or > 200)
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].boundary must contain 3 to 200 points [x, y] in metres.");
        }
        var points = boundary.EnumerateArray().Select(point =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
            {
                throw Fail("INVALID_INPUT", $"operations[{index}].boundary points must be [x, y].");
            }
            return point.EnumerateArray().Select(value =>
            {
                if (!value.TryGetDouble(out var number) || !double.IsFinite(number) || Math.Abs(number) > 100000)
                {
                    throw Fail("INVALID_INPUT", $"operations[{index}].boundary values must be finite metres.");
                }
                return number;
            }).ToArray();
        }).ToArray();
        for (var i = 0; i < points.Length; i++)
        {
            var next = points[(i + 1) % points.Length];
            // Consecutive points must be at least 0.01 m (1 cm) apart.
            if (Math.Sqrt(Math.Pow(next[0] - points[i][0], 2) + Math.Pow(next[1] - points[i][1], 2)) < 0.01)
            {
                throw Fail("INVALID_INPUT", $"operations[{index}].boundary has consecutive points closer than 1 cm (do not repeat the first point at the end).");
            }
        }
        return points;
    }

    /// <summary>
    /// Only checks that there are 1 to 30 non-blank strings. Field names are not matched against
    /// the category here.
    /// </summary>
    private static string[] OpFields(JsonElement operation, int index)
    {
        if (!operation.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Array || fields.GetArrayLength() is < 1 or > 30)
        {
            throw Fail("INVALID_INPUT", $"operations[{index}].fields must name 1 to 30 schedule fields.");
        }
        return fields.EnumerateArray().Select(field =>
        {
            if (field.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(field.GetString()))
            {
                throw Fail("INVALID_INPUT", $"operations[{index}].fields must be field names.");
            }
            return field.GetString()!;
        }).ToArray();
    }

    /// <summary>
    /// Takes the first category whose name matches, ignoring case, and returns it only when Revit
    /// allows a schedule for it. An unknown or unschedulable name gives null.
    /// </summary>
    private static Category? ScheduleCategory(Document document, string name)
    {
        // Accept the user-visible name ("Doors", "Walls", "Rooms").
        var match = document.Settings.Categories.Cast<Category>()
            .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        // IsValidCategoryForSchedule filters out categories that match by name but cannot be
        // scheduled.
        return match != null && ViewSchedule.IsValidCategoryForSchedule(match.Id) ? match : null;
    }

    /// <summary>
    /// Revit's internal length unit is feet, so each metre value is divided by MetresPerFoot. A
    /// two-element array gets z = 0. With the standard factor of 0.3048, [3, 0] becomes about
    /// (9.843, 0, 0).
    /// </summary>
    private static XYZ Feet(double[] metres) => new(
        metres[0] / MetresPerFoot,
        metres[1] / MetresPerFoot,
        metres.Length > 2 ? metres[2] / MetresPerFoot : 0);

    /// <summary>
    /// Returns every problem found instead of stopping at the first. A read-only document adds one
    /// problem, and each operation is then still checked. Field helpers that throw
    /// InvalidOperationException stop checking only that operation, and the message joins the list.
    /// Model checks such as missing elements, wrong types or name clashes add entries directly.
    /// Lock problems for elements that the plan also unpins are dropped at the end.
    /// </summary>
    private static List<string> ValidatePlan(Document document, PlanRecord plan)
    {
        var problems = new List<string>();
        if (document.IsReadOnly)
        {
            problems.Add("ELEMENT_LOCKED: the document is read-only.");
        }
        for (var index = 0; index < plan.Operations.Length; index++)
        {
            var operation = plan.Operations[index];
            try
            {
                var op = OpName(operation, index);
                switch (op)
                {
                    case "create_wall":
                        // The `!.Value` is reached only with a value, because a required OpId
                        // throws when the field is absent.
                        if (document.GetElement(new ElementId(OpId(operation, "levelId", index, true)!.Value)) is not Level)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].levelId is not a level.");
                        }
                        if (OpId(operation, "wallTypeId", index, false) is { } wallTypeId && document.GetElement(new ElementId(wallTypeId)) is not WallType)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].wallTypeId is not a wall type.");
                        }
                        var start = OpVector(operation, "start", 2, index);
                        var end = OpVector(operation, "end", 2, index);
                        // The wall length in the plane must be at least 0.05 m. For example, start
                        // [0, 0] and end [0.03, 0.04] is exactly 0.05 and passes.
                        if (Math.Sqrt(Math.Pow(end[0] - start[0], 2) + Math.Pow(end[1] - start[1], 2)) < 0.05)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}] wall is shorter than 5 cm.");
                        }
                        // Height and base offset are only range-checked here; the parsed values
                        // are not kept.
                        OpNumber(operation, "height", 0.1, 100, index);
                        OpNumber(operation, "baseOffset", -100, 100, index, 0);
                        break;
                    case "place_instance":
                        if (document.GetElement(new ElementId(OpId(operation, "typeId", index, true)!.Value)) is not FamilySymbol)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].typeId is not a loadable family type.");
                        }
                        OpVector(operation, "point", 3, index);
                        if (OpId(operation, "levelId", index, false) is { } levelId && document.GetElement(new ElementId(levelId)) is not Level)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].levelId is not a level.");
                        }
                        if (OpId(operation, "hostId", index, false) is { } hostId && document.GetElement(new ElementId(hostId)) == null)
                        {
                            problems.Add($"ELEMENT_NOT_FOUND: operations[{index}].hostId {hostId} was not found.");
                        }
                        OpNumber(operation, "rotationDegrees", -360, 360, index, 0);
                        break;
                    // Each target must exist and not be pinned. A pinned target still yields a
                    // problem at this point, which the unpin pass after the loop may remove.
                    case "move" or "rotate":
                        foreach (var id in OpTargets(operation, index))
                        {
                            var element = document.GetElement(new ElementId(id));
                            if (element == null)
                            {
                                problems.Add($"ELEMENT_NOT_FOUND: element {id} was not found.");
                            }
                            else if (element.Pinned)
                            {
                                problems.Add($"ELEMENT_LOCKED: element {id} is pinned; unpin it in the same plan first.");
                            }
                        }
                        if (OpName(operation, index) == "move")
                        {
                            OpVector(operation, "translation", 3, index);
                        }
                        else
                        {
                            OpVector(operation, "center", 3, index);
                            OpNumber(operation, "angleDegrees", -360, 360, index);
                        }
                        break;
                    case "set_parameters":
                        // Parameters are looked up on the element named by the first target id. A
                        // missing element ends the checks for this operation.
                        var target = document.GetElement(new ElementId(OpTargets(operation, index)[0]));
                        if (target == null)
                        {
                            problems.Add($"ELEMENT_NOT_FOUND: element {OpTargets(operation, index)[0]} was not found.");
                            break;
                        }
                        // A missing, non-object or empty values field throws, so it reaches the
                        // list through the catch below.
                        if (!operation.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Object || !values.EnumerateObject().Any())
                        {
                            throw Fail("INVALID_INPUT", $"operations[{index}].values must name at least one parameter.");
                        }
                        foreach (var item in values.EnumerateObject())
                        {
                            // Each named parameter must exist on the element and be writable; a
                            // missing or read-only parameter adds its own problem.
                            var parameter = target.LookupParameter(item.Name);
                            if (parameter == null)
                            {
                                problems.Add($"INVALID_INPUT: element {target.Id.Value} has no parameter \"{item.Name}\".");
                            }
                            else if (parameter.IsReadOnly)
                            {
                                problems.Add($"ELEMENT_LOCKED: parameter \"{item.Name}\" of element {target.Id.Value} is read-only.");
                            }
                        }
                        break;
                    case "create_floor":
                        if (document.GetElement(new ElementId(OpId(operation, "levelId", index, true)!.Value)) is not Level)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].levelId is not a level.");
                        }
                        if (OpId(operation, "floorTypeId", index, false) is { } floorTypeId && document.GetElement(new ElementId(floorTypeId)) is not FloorType)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].floorTypeId is not a floor type.");
                        }
                        OpPolygon(operation, index);
                        break;
                    case "create_room":
                        if (document.GetElement(new ElementId(OpId(operation, "levelId", index, true)!.Value)) is not Level)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].levelId is not a level.");
                        }
                        OpVector(operation, "point", 2, index);
                        OpText(operation, "name", index, false);
                        OpText(operation, "number", index, false);
                        break;
                    case "create_level":
                        OpNumber(operation, "elevation", -1000, 10000, index);
                        var levelName = OpText(operation, "name", index, false);
                        // Level names are compared without regard to case, so "level 1" clashes
                        // with an existing "Level 1".
                        if (levelName != null && new FilteredElementCollector(document).OfClass(typeof(Level)).Any(level =>
                                string.Equals(level.Name, levelName, StringComparison.OrdinalIgnoreCase)))
                        {
                            problems.Add($"INVALID_INPUT: a level named \"{levelName}\" already exists.");
                        }
                        break;
                    case "change_type":
                        // Checked once for the operation; IsValidType then checks the type against
                        // each target's own category.
                        var typeId = OpId(operation, "typeId", index, true)!.Value;
                        foreach (var id in OpTargets(operation, index))
                        {
                            var element = document.GetElement(new ElementId(id));
                            if (element == null)
                            {
                                problems.Add($"ELEMENT_NOT_FOUND: element {id} was not found.");
                            }
                            else if (!element.IsValidType(new ElementId(typeId)))
                            {
                                problems.Add($"INVALID_INPUT: type {typeId} is not a valid type for element {id} ({element.Category?.Name}).");
                            }
                        }
                        break;
                    case "create_schedule":
                        if (ScheduleCategory(document, OpText(operation, "category", index, true)!) == null)
                        {
                            problems.Add($"INVALID_INPUT: operations[{index}].category is not a schedulable category (use the name Revit shows, e.g. Doors, Walls, Rooms).");
                        }
                        OpFields(operation, index);
                        var scheduleName = OpText(operation, "name", index, false);
                        // The new schedule name is checked against every View, ignoring case, so a
                        // plan view with the same name also blocks it.
                        if (scheduleName != null && new FilteredElementCollector(document).OfClass(typeof(View)).Any(view =>
                                string.Equals(view.Name, scheduleName, StringComparison.OrdinalIgnoreCase)))
                        {
                            problems.Add($"INVALID_INPUT: a view or schedule named \"{scheduleName}\" already exists.");
                        }
                        break;
                    // These operations only require that every target exists.
                    case "delete" or "pin" or "unpin":
                        foreach (var id in OpTargets(operation, index))
                        {
                            if (document.GetElement(new ElementId(id)) == null)
                            {
                                problems.Add($"ELEMENT_NOT_FOUND: element {id} was not found.");
                            }
                        }
                        break;
                    // OpName has already thrown for names outside PlanOps, so this branch covers
                    // allowed names that have no extra checks.
                    default:
                        break;
                }
            }
            catch (InvalidOperationException exception)
            {
                problems.Add(exception.Message);
            }
        }
        // Gathers the ids of every unpin operation anywhere in the plan, whatever its position.
        var unpinned = plan.Operations.Where(operation => operation.TryGetProperty("op", out var op) && op.GetString() == "unpin")
            .SelectMany((operation, index) => OpTargets(operation, index)).ToHashSet();
        // Removes only element-level pin problems whose id is unpinned. The " is pinned" suffix
        // keeps id 1 from matching element 12, and read-only parameter problems begin
        // "ELEMENT_LOCKED: parameter", so they stay.
        problems.RemoveAll(problem => problem.StartsWith("ELEMENT_LOCKED: element ", StringComparison.Ordinal)
            && unpinned.Any(id => problem.StartsWith($"ELEMENT_LOCKED: element {id} is pinned", StringComparison.Ordinal)));
        return problems;
    }
}
