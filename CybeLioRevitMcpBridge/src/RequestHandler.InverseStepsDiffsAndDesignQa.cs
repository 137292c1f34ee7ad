/*
 * Undoes recorded changes, compares the model before and after an edit, and reports on the model's
 * state for a Revit document. ExecuteInverse replays one stored JSON undo step, and
 * restore_parameter steps write back values that RawParameterValue captured earlier in Revit's
 * internal units. SetParameterFromJson is the forward path, turning metre-based or display-text
 * input into internal values. For a diff, Snapshot must run before an edit and BuildDiff after it
 * with the same dictionary, so FieldChanges can compare the two serialized records. The remaining
 * methods build read-only reports (document diff, readiness, warnings, clash QA) and need no
 * shared state beyond the Document passed in.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Every case throws through Fail or lets a Revit call throw rather than skipping a step, so
    /// the whole inverse is abandoned if any part of the model no longer matches.
    /// </summary>
    private static void ExecuteInverse(Document document, JsonObject step)
    {
        switch (step["op"]!.GetValue<string>())
        {
            case "delete_created":
                // Ids that no longer resolve are filtered out first, so undoing a creation whose
                // element was already removed deletes only what is still present.
                document.Delete(Ids().Where(id => document.GetElement(new ElementId(id)) != null).Select(id => new ElementId(id)).ToList());
                break;
            case "move":
                var translation = step["translation"]!.AsArray().Select(node => node!.GetValue<double>()).ToArray();
                // The translation is read as three numbers and passed through Feet, the same
                // helper used for plan points, before moving all listed ids together.
                ElementTransformUtils.MoveElements(document, Ids().Select(id => new ElementId(id)).ToList(), Feet(translation));
                break;
            case "rotate":
                var center = Feet(step["center"]!.AsArray().Select(node => node!.GetValue<double>()).ToArray());
                // Rotation is about a vertical axis through the stored centre, and degrees become
                // radians here: an angleDegrees of 90 gives 90 × π / 180 ≈ 1.5708.
                ElementTransformUtils.RotateElements(document, Ids().Select(id => new ElementId(id)).ToList(),
                    Line.CreateBound(center, center + XYZ.BasisZ), step["angleDegrees"]!.GetValue<double>() * Math.PI / 180);
                break;
            case "pin":
            case "unpin":
                // Pin and unpin share one branch, and the op string decides the flag. A deleted
                // element stops the loop through Existing, but elements handled before it keep
                // their new state.
                foreach (var id in Ids())
                    Existing(id).Pinned = step["op"]!.GetValue<string>() == "pin";
                break;
            case "change_type_each":
                // Each item carries its own element and type id, so one step can send several
                // elements back to different types.
                foreach (var item in step["items"]!.AsArray())
                    Existing(item!["elementId"]!.GetValue<long>()).ChangeTypeId(new ElementId(item["typeId"]!.GetValue<long>()));
                break;
            case "restore_parameter":
                var element = Existing(step["elementId"]!.GetValue<long>());
                var parameter = element.LookupParameter(step["name"]!.GetValue<string>())
                    ?? throw Fail("INVALID_INPUT", $"Parameter {step["name"]} no longer exists.");
                // The raw value is written back without unit conversion, because RawParameterValue
                // stored it in internal units.
                var raw = step["raw"];
                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        // A missing or JSON null raw value restores an empty string. The other
                        // storage types require a value. Storage types not listed leave the
                        // parameter untouched.
                        parameter.Set(raw?.GetValue<string>() ?? string.Empty);
                        break;
                    case StorageType.Integer:
                        parameter.Set(raw!.GetValue<int>());
                        break;
                    case StorageType.Double:
                        parameter.Set(raw!.GetValue<double>());
                        break;
                    case StorageType.ElementId:
                        parameter.Set(new ElementId(raw!.GetValue<long>()));
                        break;
                }
                break;
            default:
                throw Fail("UNSUPPORTED_OPERATION", $"Unknown inverse operation {step["op"]!.GetValue<string>()}.");
        }

        // Re-read on each call, so every case sees the elementIds array of the current step.
        long[] Ids() => step["elementIds"]!.AsArray().Select(node => node!.GetValue<long>()).ToArray();

        // An element of the checkpoint that has since been deleted is reported, not dereferenced.
        Element Existing(long id) => document.GetElement(new ElementId(id))
            ?? throw Fail("ELEMENT_NOT_FOUND", "An element of this checkpoint no longer exists.");
    }

    /// <summary>
    /// Captures the stored value without display formatting, such as a length as an internal double
    /// rather than "5 m". Any storage type other than the four handled yields null.
    /// </summary>
    private static JsonNode? RawParameterValue(Parameter parameter)
    {
        return parameter.StorageType switch
        {
            StorageType.String => JsonValue.Create(parameter.AsString()),
            StorageType.Integer => JsonValue.Create(parameter.AsInteger()),
            StorageType.Double => JsonValue.Create(parameter.AsDouble()),
            StorageType.ElementId => JsonValue.Create(parameter.AsElementId().Value),
            _ => null,
        };
    }

    /// <summary>Give a parameter a value the way a person would: a string is
    /// display text for the parameter's units ("5 m"), numbers are metres,
    /// square metres, cubic metres or degrees, and booleans 1/0. Other
    /// unit-bearing parameters accept strings only.</summary>
    private static void SetParameterFromJson(Parameter parameter, JsonElement value, long elementId)
    {
        var name = parameter.Definition.Name;
        string Where() => $"parameter \"{name}\" of element {elementId}";

        // The JSON kind picks the path first and the parameter's storage type second, so the same
        // number can be a length, an integer flag or literal text.
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                var text = value.GetString()!;
                // Text parameters take the string verbatim. Any other storage type goes through
                // SetValueString, which reads it as display text in the parameter's units and
                // reports failure as false.
                if (parameter.StorageType == StorageType.String)
                {
                    parameter.Set(text);
                }
                else if (!parameter.SetValueString(text))
                {
                    throw Fail("INVALID_INPUT", $"Revit did not accept \"{text}\" for {Where()}.");
                }
                break;

            case JsonValueKind.Number:
                switch (parameter.StorageType)
                {
                    case StorageType.Double:
                        var number = value.GetDouble();
                        var spec = parameter.Definition.GetDataType();
                        // Only these four specs have a known unit for plain numbers. For a length,
                        // 5 becomes ConvertToInternalUnits(5, Meters), about 16.404 internal feet.
                        var display = spec == SpecTypeId.Length ? UnitTypeId.Meters
                            : spec == SpecTypeId.Area ? UnitTypeId.SquareMeters
                            : spec == SpecTypeId.Volume ? UnitTypeId.CubicMeters
                            : spec == SpecTypeId.Angle ? UnitTypeId.Degrees
                            : null;
                        if (display != null)
                        {
                            parameter.Set(UnitUtils.ConvertToInternalUnits(number, display));
                        }
                        else if (!UnitUtils.IsMeasurableSpec(spec))
                        {
                            parameter.Set(number);
                        }
                        else
                        {
                            throw Fail("INVALID_INPUT", $"{Where()} has unit-bearing type {spec.TypeId}; give it as a display string such as \"25 kN\".");
                        }
                        break;
                    case StorageType.Integer:
                        // TryGetInt32 rejects fractions such as 2.5 and values outside the int
                        // range instead of truncating them.
                        if (!value.TryGetInt32(out var integer)) throw Fail("INVALID_INPUT", $"{Where()} expects a whole number.");
                        parameter.Set(integer);
                        break;
                    case StorageType.ElementId:
                        if (!value.TryGetInt64(out var id)) throw Fail("INVALID_INPUT", $"{Where()} expects an element id.");
                        parameter.Set(new ElementId(id));
                        break;
                    case StorageType.String:
                        // A number given for a text parameter is stored as its JSON source text,
                        // so 12.50 stays "12.50".
                        parameter.Set(value.GetRawText());
                        break;
                    default:
                        throw Fail("INVALID_INPUT", $"{Where()} cannot be set.");
                }
                break;

            case JsonValueKind.True:
            case JsonValueKind.False:
                // Yes/no parameters are integer-stored in Revit, so booleans are accepted only
                // there and written as 1 or 0.
                if (parameter.StorageType != StorageType.Integer)
                {
                    throw Fail("INVALID_INPUT", $"{Where()} is not a yes/no parameter.");
                }
                parameter.Set(value.ValueKind == JsonValueKind.True ? 1 : 0);
                break;
            default:
                throw Fail("INVALID_INPUT", $"{Where()} needs a string, number or boolean.");
        }
    }

    private static CaptureCrop? PlanCrop(Document document, PlanRecord plan, View view, ISet<string> warnings)
    {
        // No crop is computed for workshared documents or for views that are neither plans nor
        // sections.
        if (document.IsWorkshared || view is not (ViewPlan or ViewSection))
            return null;

        // The extent gathers the current bounding boxes of the plan's target elements plus the
        // points where the planned operations will put geometry.
        var extent = new List<XYZ>();
        foreach (var id in plan.TargetIds)
        {
            var box = document.GetElement(new ElementId(id))?.get_BoundingBox(null);
            if (box != null) { extent.Add(box.Min); extent.Add(box.Max); }
        }

        for (var index = 0; index < plan.Operations.Length; index++)
        {
            var operation = plan.Operations[index];
            switch (OpName(operation, index))
            {
                case "create_wall":
                    // A missing or non-level id falls back to elevation 0, and the wall's start
                    // and end metre coordinates are converted and placed at that elevation.
                    var level = document.GetElement(new ElementId(OpId(operation, "levelId", index, true)!.Value)) as Level;
                    var elevation = level?.Elevation ?? 0;
                    foreach (var corner in new[] { "start", "end" })
                    {
                        var point = OpVector(operation, corner, 2, index);
                        extent.Add(new XYZ(point[0] / MetresPerFoot, point[1] / MetresPerFoot, elevation));
                    }
                    break;
                case "place_instance":
                    extent.Add(Feet(OpVector(operation, "point", 3, index)));
                    break;
                case "create_floor":
                    // Floor outlines and room points carry only X and Y, so they are placed at Z
                    // 0.
                    extent.AddRange(OpPolygon(operation, index).Select(point => new XYZ(point[0] / MetresPerFoot, point[1] / MetresPerFoot, 0)));
                    break;
                case "create_room":
                    var roomPoint = OpVector(operation, "point", 2, index);
                    extent.Add(new XYZ(roomPoint[0] / MetresPerFoot, roomPoint[1] / MetresPerFoot, 0));
                    break;
                // A moved element is counted at its future position: both corners of its current
                // box shifted by the same translation. Operation names not listed add nothing.
                case "move":
                    var translation = Feet(OpVector(operation, "translation", 3, index));
                    foreach (var id in OpTargets(operation, index))
                    {
                        var box = document.GetElement(new ElementId(id))?.get_BoundingBox(null);
                        if (box != null)
                        {
                            extent.Add(box.Min + translation);
                            extent.Add(box.Max + translation);
                        }
                    }
                    break;
            }
        }

        if (extent.Count == 0)
        {
            warnings.Add("crop_skipped:plan_has_no_extent");
            return null;
        }
        // The margin is 2 divided by MetresPerFoot, the same conversion applied to the metre
        // coordinates above. It goes to CaptureCrop separately and is not added to min and max
        // here.
        const double margin = 2.0 / MetresPerFoot;
        // Min and max are taken per axis over all gathered points, so they may come from different
        // points.
        var min = new XYZ(extent.Min(point => point.X), extent.Min(point => point.Y), extent.Min(point => point.Z));
        var max = new XYZ(extent.Max(point => point.X), extent.Max(point => point.Y), extent.Max(point => point.Z));
        return new CaptureCrop(min, max, margin, extent.Count);
    }

    private static Dictionary<long, JsonObject> Snapshot(Document document, IEnumerable<long> ids)
    {
        var result = new Dictionary<long, JsonObject>();
        // At most the first 200 ids are serialized. Ids that no longer resolve, and records that
        // do not serialize to a JSON object, are left out of the dictionary.
        foreach (var id in ids.Take(200))
        {
            var element = document.GetElement(new ElementId(id));
            if (element == null) continue;
            var node = JsonSerializer.SerializeToNode<object>(SemanticRecord(document, element, [], true, false));
            if (node is JsonObject jsonObject) result[id] = jsonObject;
        }

        return result;
    }

    private static object BuildDiff(Document document, Dictionary<long, JsonObject> before,
        ChangeCapture change, Execution execution)
    {
        // When document-change events were seen, their id sets are used. Otherwise created and
        // deleted ids come from the executed operations, and every snapshotted element is treated
        // as possibly modified.
        var added = change.Seen ? change.Added.ToArray() : execution.Created.ToArray();
        var deleted = change.Seen ? change.Deleted.ToArray() : execution.Deleted.ToArray();
        var modified = change.Seen ? change.Modified.ToArray() : before.Keys.ToArray();
        // The after snapshot covers only modified ids that also have a before snapshot, plus new
        // elements, so both sides of each comparison come from Snapshot.
        var after = Snapshot(document, modified.Where(before.ContainsKey).Concat(added));
        return new
        {
            source = change.Seen ? "revit_document_changed" : "operations",
            created = added.Take(200).Select(id => Inspect(document, id)).ToArray(),
            deleted = deleted.Take(200).Select(id => Inspect(document, id)).ToArray(),
            modified = modified.Where(before.ContainsKey).Take(200).Select(id => new
            {
                elementId = id, category = before[id]["category"]?.ToString(),
                changedFields = FieldChanges(before[id], after.GetValueOrDefault(id)).ToArray(),
            }).ToArray(),
            totalChanges = new { created = added.Length, deleted = deleted.Length, modified = modified.Length },
        };
    }

    /// <summary>
    /// A deleted element no longer resolves, so only its id is known.
    /// </summary>
    private static object Inspect(Document document, long id)
    {
        var element = document.GetElement(new ElementId(id));
        return new ElementSummary<long, string?, string?>(id, element?.Category?.Name, element?.Name);
    }

    /// <summary>
    /// Recurses through nested objects and builds dotted paths. With before {"a":{"b":1}} and after
    /// {"a":{"b":2}}, the result is field "a.b", before 1, after 2.
    /// </summary>
    private static IEnumerable<object> FieldChanges(JsonNode? before, JsonNode? after, string path = "")
    {
        if (before is JsonObject beforeObject && after is JsonObject afterObject)
        {
            // The key union catches fields present on only one side, because the missing side
            // reads as null. modelRevision is skipped so a revision bump alone is not reported as
            // a change.
            foreach (var key in beforeObject.Select(pair => pair.Key).Union(afterObject.Select(pair => pair.Key))
                .Where(key => key != "modelRevision"))
            {
                foreach (var change in FieldChanges(beforeObject[key], afterObject[key],
                    path.Length == 0 ? key : path + "." + key)) yield return change;
            }

            yield break;
        }

        // Arrays and scalars are compared as whole JSON text, so any change inside an array is
        // reported once at the array's path.
        var beforeJson = before?.ToJsonString();
        var afterJson = after?.ToJsonString();
        // The values are deep-cloned so the result does not share nodes with the snapshot objects.
        if (beforeJson != afterJson) yield return new { field = path, before = before?.DeepClone(), after = after?.DeepClone() };
    }

    private static string CopySavedModel(Document document, string checkpointId)
    {
        // The copy must be the model as it is on disk, so a never-saved or modified document is
        // refused rather than saved here.
        if (string.IsNullOrWhiteSpace(document.PathName))
        {
            throw Fail("PERMISSION_DENIED", "This change needs a checkpoint copy of the model file (decision D3), but the model has never been saved. Save it in Revit first.");
        }
        if (document.IsModified)
        {
            throw Fail("PERMISSION_DENIED", "This change needs a checkpoint copy of the saved model (decision D3), but there are unsaved changes. Save the model in Revit first; the bridge does not save on its own.");
        }
        var folder = Path.Combine(CheckpointRoot, checkpointId);
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, Path.GetFileName(document.PathName));
        // With overwrite false, a second copy for the same checkpoint id and file name throws
        // instead of replacing the first copy.
        File.Copy(document.PathName, copy, overwrite: false);
        return copy;
    }

    private static object GetDocumentDiff(Document document, JsonElement args)
    {
        // Each id list is cut at 5000, and capped below turns true when any list reaches exactly
        // that length.
        long[] Ids(IEnumerable<ElementId> ids) => ids.Select(id => id.Value).Take(5000).ToArray();

        // An absent or empty sinceDocumentVersion leaves Guid.Empty as the base version.
        var baseVersion = Guid.Empty;
        if (args.TryGetProperty("sinceDocumentVersion", out var guidElement))
        {
            // GetString returns null for a JSON null, which counts as absent. A non-string value
            // makes GetString throw.
            var guidText = guidElement.GetString();
            if (!string.IsNullOrEmpty(guidText) && !Guid.TryParse(guidText, out baseVersion))
                throw new InvalidOperationException("sinceDocumentVersion must be a valid document version GUID.");
        }

        var version = Document.GetDocumentVersion(document);
        // The created, modified and deleted ids are taken from the document relative to
        // baseVersion.
        var difference = document.GetChangedElements(baseVersion);
        var created = Ids(difference.GetCreatedElementIds());
        var modified = Ids(difference.GetModifiedElementIds());
        var deleted = Ids(difference.GetDeletedElementIds());
        return new
        {
            baseVersionGuid = baseVersion == Guid.Empty ? null : baseVersion.ToString(),
            versionGuid = version.VersionGUID.ToString(),
            numberOfSaves = version.NumberOfSaves,
            createdElementIds = created,
            modifiedElementIds = modified,
            deletedElementIds = deleted,
            capped = created.Length == 5000 || modified.Length == 5000
                     || deleted.Length == 5000,
        };
    }

    private static object GetDesignReadiness(Document document)
    {
        var capabilities = GetCapabilities(document);
        var levelCount = new FilteredElementCollector(document).OfClass(typeof(Level)).GetElementCount();
        var viewCount = new FilteredElementCollector(document).OfClass(typeof(View)).WhereElementIsNotElementType().GetElementCount();
        var wallTypeCount = new FilteredElementCollector(document).OfClass(typeof(WallType)).GetElementCount();
        var symbolCount = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).GetElementCount();
        var materialCount = new FilteredElementCollector(document).OfClass(typeof(Material)).GetElementCount();
        // Writable means a project document that is neither read-only nor from a read-only file.
        // It drives both ready and every mutation workflow below.
        var writable = !document.IsFamilyDocument && !document.IsReadOnly && !document.IsReadOnlyFile;
        var workflows = new List<string> { "read-model", "query-elements", "qa-and-diff" };
        // The three read workflows are always listed. Each design workflow also needs the element
        // kinds it builds from, such as levels and wall types for plans.
        if (levelCount > 0 && wallTypeCount > 0 && writable) workflows.Add("architectural-plan");
        if (symbolCount > 0 && writable) workflows.Add("family-placement");
        if (materialCount > 0 && writable) workflows.Add("material-finish");
        if (writable) workflows.Add("organic-form");
        if (writable && levelCount > 0) workflows.Add("site-design");
        return new
        {
            ready = writable,
            document = new { document.Title, isFamilyDocument = document.IsFamilyDocument, document.IsReadOnly, document.IsReadOnlyFile },
            counts = new { levels = levelCount, views = viewCount, wallTypes = wallTypeCount, familyTypes = symbolCount, materials = materialCount },
            capabilities,
            availableWorkflows = workflows.ToArray(),
            nextAction = writable ? "Choose a workflow, preview its mutation tools, then request approval." : "Open a writable project document before requesting model mutations.",
        };
    }

    private static object ValidateModel(Document document, JsonElement args)
    {
        // A requested limit is clamped to the range 1 to 200. A missing or non-integer limit falls
        // back to 100.
        var limit = args.TryGetProperty("limit", out var limitElement) && limitElement.TryGetInt32(out var requestedLimit)
            ? Math.Clamp(requestedLimit, 1, 200) : 100;
        // Warnings are read once, so warningCount, the selected slice and capped all describe the
        // same set.
        var warnings = document.GetWarnings();
        var selected = warnings.Take(limit).Select(warning => new
        {
            severity = warning.GetSeverity().ToString(),
            description = warning.GetDescriptionText(),
            elementIds = warning.GetFailingElements().Take(50).Select(id => id.Value).ToArray(),
        }).ToArray();
        return new
        {
            warningCount = warnings.Count,
            warnings = selected,
            capped = warnings.Count > limit,
        };
    }

    private static object RunDesignQa(Document document, JsonElement args)
    {
        // A maxWarnings value is rewrapped as the limit argument. Without it the whole args object
        // is passed, so a plain limit property applies instead.
        var sanity = ValidateModel(document, args.TryGetProperty("maxWarnings", out var maxWarnings) ? JsonSerializer.SerializeToElement(new { limit = maxWarnings }) : args);
        // The same args reach GetDocumentDiff, so sinceDocumentVersion sets the base for the
        // changes section.
        var changes = GetDocumentDiff(document, args);
        var clashTargets = Array.Empty<long>();
        if (args.TryGetProperty("elementIds", out var clashTargetElement))
        {
            // The raw array length is checked before duplicates are removed. For example, [5, 5]
            // passes this check but fails the distinct-count check below.
            if (clashTargetElement.ValueKind != JsonValueKind.Array || clashTargetElement.GetArrayLength() is < 2 or > 200)
                throw new InvalidOperationException("elementIds must contain 2 to 200 elements when clash analysis is requested.");
            // GetInt64 throws for an item that is not an integer.
            clashTargets = clashTargetElement.EnumerateArray().Select(item => item.GetInt64()).Distinct().ToArray();
            if (clashTargets.Length < 2)
                throw new InvalidOperationException("elementIds must contain at least two distinct elements.");
        }
        object? clashes = clashTargets.Length == 0 ? null : CheckBoundingBoxClashes(document, JsonSerializer.SerializeToElement(new
        {
            elementIds = clashTargets,
            clearance = args.TryGetProperty("clearance", out var clearanceElement) ? clearanceElement.GetDouble() : 0,
        }));
        var includeSolidClashes = args.TryGetProperty("includeSolidIntersections", out var solidElement) && solidElement.ValueKind == JsonValueKind.True;
        // This limit is checked after the bounding-box clashes have already been computed, so a
        // request over 50 ids fails only at this point.
        if (includeSolidClashes && clashTargets.Length > 50)
            throw new InvalidOperationException("includeSolidIntersections supports at most 50 elementIds.");
        object? exactClashes = includeSolidClashes ? CheckSolidClashes(document, JsonSerializer.SerializeToElement(new { elementIds = clashTargets })) : null;
        return new
        {
            sanity,
            changes,
            clashes,
            exactClashes,
            clashAnalysisSkipped = clashTargets.Length == 0 ? "Provide elementIds to run clash analysis." : null,
        };
    }
}
