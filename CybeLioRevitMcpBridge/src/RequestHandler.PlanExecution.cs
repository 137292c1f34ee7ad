/*
 * Applies a stored plan's operations to a Revit document one at a time, in array order, and
 * returns the ids of the elements it created and deleted. Each operation is read from its JSON
 * object through the Op* helpers and dispatched by its name to Revit API calls. When the caller
 * passes an inverse list, most steps append a JSON operation that would reverse them, such as
 * deleting a created element, restoring an old type, moving back or restoring a parameter. Lengths
 * in the input are divided by MetresPerFoot, or passed through Feet, before they reach Revit,
 * which stores lengths in feet.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// The inverse list may be null; every inverse write is guarded, so passing null only turns off
    /// undo recording and does not change what is applied.
    /// </summary>
    private static Execution Execute(Document document, PlanRecord plan, List<JsonObject> inverse)
    {
        var execution = new Execution();

        // Shared by every creating case: stores the new id in the result and, when recording,
        // pairs it with a delete_created entry, one entry per element.
        void RecordCreated(Element element)
        {
            execution.Created.Add(element.Id.Value);
            if (inverse == null)
            {
                return;
            }
            inverse.Add(new JsonObject
            {
                ["op"] = "delete_created",
                ["elementIds"] = new JsonArray(element.Id.Value),
            });
        }

        // Operations run strictly in order, so a later operation sees the elements and changes
        // made by earlier ones in the same document.
        for (int index = 0; index < plan.Operations.Length; index++)
        {
            JsonElement op = plan.Operations[index];
            string name = OpName(op, index);

            switch (name)
            {
                case "create_wall":
                {
                    // The level's elevation becomes the Z of both line ends, so the wall's
                    // location line sits at that level's height.
                    var level = (Level)document.GetElement(new ElementId(OpId(op, "levelId", index, true).Value));
                    double[] start = OpVector(op, "start", 2, index);
                    double[] end = OpVector(op, "end", 2, index);
                    Line line = Line.CreateBound(
                        new XYZ(start[0] / MetresPerFoot, start[1] / MetresPerFoot, level.Elevation),
                        new XYZ(end[0] / MetresPerFoot, end[1] / MetresPerFoot, level.Elevation));
                    // With no wallTypeId given, the document's default wall type is used.
                    long? wallTypeId = OpId(op, "wallTypeId", index, false);
                    ElementId typeId = wallTypeId.HasValue
                        ? new ElementId(wallTypeId.Value)
                        : document.GetDefaultElementTypeId(ElementTypeGroup.WallType);
                    // Height is required (null default) and limited to 0.1–100, and base offset
                    // defaults to 0 within ±100; both are converted to feet. The two false
                    // arguments leave the wall unflipped and non-structural.
                    Wall wall = Wall.Create(
                        document,
                        line,
                        typeId,
                        level.Id,
                        OpNumber(op, "height", 0.1, 100d, index, null) / MetresPerFoot,
                        OpNumber(op, "baseOffset", -100d, 100d, index, 0d) / MetresPerFoot,
                        false,
                        false);
                    RecordCreated(wall);
                    break;
                }
                case "create_floor":
                {
                    // The context carries the level so that ToPoint, used as a method group in the
                    // Select below, can read it for each polygon vertex.
                    var context = new FloorBuildContext();
                    context.level = (Level)document.GetElement(new ElementId(OpId(op, "levelId", index, true).Value));
                    XYZ[] points = OpPolygon(op, index).Select(context.ToPoint).ToArray();
                    var loop = new CurveLoop();
                    // The modulo closes the loop: with 4 points, i = 3 joins points[3] to
                    // points[(3 + 1) % 4] = points[0].
                    for (int i = 0; i < points.Length; i++)
                    {
                        loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Length]));
                    }
                    long? floorTypeId = OpId(op, "floorTypeId", index, false);
                    ElementId typeId = floorTypeId.HasValue
                        ? new ElementId(floorTypeId.Value)
                        : Floor.GetDefaultFloorType(document, false);
                    Floor floor = Floor.Create(document, new List<CurveLoop> { loop }, typeId, context.level.Id);
                    RecordCreated(floor);
                    break;
                }
                case "create_room":
                {
                    var level = (Level)document.GetElement(new ElementId(OpId(op, "levelId", index, true).Value));
                    double[] point = OpVector(op, "point", 2, index);
                    // The room is placed at a plan (UV) point on the level; name and number are
                    // only set when the operation supplies them.
                    var room = document.Create.NewRoom(level, new UV(point[0] / MetresPerFoot, point[1] / MetresPerFoot));
                    string roomName = OpText(op, "name", index, false);
                    if (roomName != null)
                    {
                        room.Name = roomName;
                    }
                    string number = OpText(op, "number", index, false);
                    if (number != null)
                    {
                        room.Number = number;
                    }
                    RecordCreated(room);
                    break;
                }
                case "create_level":
                {
                    // Elevation is required and limited to -1000–10000 before conversion to feet.
                    Level level = Level.Create(document, OpNumber(op, "elevation", -1000d, 10000d, index, null) / MetresPerFoot);
                    string levelName = OpText(op, "name", index, false);
                    if (levelName != null)
                    {
                        level.Name = levelName;
                    }
                    RecordCreated(level);
                    break;
                }
                case "change_type":
                {
                    var newTypeId = new ElementId(OpId(op, "typeId", index, true).Value);
                    var items = new JsonArray();
                    // Elements already of the target type are skipped, so only real changes get an
                    // old-type record.
                    foreach (long id in OpTargets(op, index))
                    {
                        Element element = document.GetElement(new ElementId(id));
                        ElementId oldTypeId = element.GetTypeId();
                        if (oldTypeId == newTypeId)
                        {
                            continue;
                        }
                        element.ChangeTypeId(newTypeId);
                        // Each item keeps the element's previous type so that change_type_each can
                        // restore each element separately.
                        items.Add(new JsonObject
                        {
                            ["elementId"] = id,
                            ["typeId"] = oldTypeId.Value,
                        });
                    }
                    // No inverse entry is written when nothing changed.
                    if (items.Count > 0 && inverse != null)
                    {
                        inverse.Add(new JsonObject
                        {
                            ["op"] = "change_type_each",
                            ["items"] = items,
                        });
                    }
                    break;
                }
                case "create_schedule":
                {
                    string categoryName = OpText(op, "category", index, true);
                    // A category name that ScheduleCategory cannot resolve stops the whole run
                    // with INVALID_INPUT.
                    Category category = ScheduleCategory(document, categoryName)
                        ?? throw Fail("INVALID_INPUT", $"\"{categoryName}\" is not a schedulable category.");
                    ViewSchedule schedule = ViewSchedule.CreateSchedule(document, category.Id);
                    string scheduleName = OpText(op, "name", index, false);
                    if (scheduleName != null)
                    {
                        schedule.Name = scheduleName;
                    }
                    ScheduleDefinition definition = schedule.Definition;
                    IList<SchedulableField> available = definition.GetSchedulableFields();
                    string sortBy = OpText(op, "sortBy", index, false);
                    ScheduleField sortField = null;
                    // Field names are matched without regard to case; an unknown name fails with
                    // up to 25 of the available field names in the message.
                    foreach (string fieldName in OpFields(op, index))
                    {
                        SchedulableField schedulable = available.FirstOrDefault(f =>
                                string.Equals(f.GetName(document), fieldName, StringComparison.OrdinalIgnoreCase))
                            ?? throw Fail("INVALID_INPUT",
                                $"\"{fieldName}\" is not a schedulable field of {category.Name}. Some available: {string.Join(", ", available.Select(f => f.GetName(document)).Take(25))}.");
                        ScheduleField added = definition.AddField(schedulable);
                        // The sort field is remembered while fields are added; if the same name is
                        // listed twice, the later added field is kept.
                        if (sortBy != null && string.Equals(fieldName, sortBy, StringComparison.OrdinalIgnoreCase))
                        {
                            sortField = added;
                        }
                    }
                    // Checked after the loop, so sortBy has to name one of the requested fields
                    // rather than any schedulable field.
                    if (sortBy != null)
                    {
                        ScheduleField field = sortField
                            ?? throw Fail("INVALID_INPUT", $"sortBy \"{sortBy}\" must be one of the fields.");
                        definition.AddSortGroupField(new ScheduleSortGroupField(field.FieldId));
                    }
                    RecordCreated(schedule);
                    break;
                }
                case "place_instance":
                {
                    var symbol = (FamilySymbol)document.GetElement(new ElementId(OpId(op, "typeId", index, true).Value));
                    // The type is activated and the document regenerated before placement, because
                    // Revit will not place an instance of an inactive family symbol.
                    if (!symbol.IsActive)
                    {
                        symbol.Activate();
                        document.Regenerate();
                    }
                    // Unlike the 2D cases, the point here has three coordinates and is converted
                    // by Feet.
                    XYZ point = Feet(OpVector(op, "point", 3, index));
                    long? levelId = OpId(op, "levelId", index, false);
                    // The level is read with as, so an id that is not a level leaves level null
                    // and the overloads without a level are used.
                    Level level = levelId.HasValue
                        ? document.GetElement(new ElementId(levelId.Value)) as Level
                        : null;
                    long? hostId = OpId(op, "hostId", index, false);
                    Element host = hostId.HasValue
                        ? document.GetElement(new ElementId(hostId.Value))
                        : null;

                    FamilyInstance instance;
                    // Whether a host and a level are present picks one of four NewFamilyInstance
                    // overloads; every placement is non-structural.
                    if (host != null)
                    {
                        instance = level != null
                            ? document.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural)
                            : document.Create.NewFamilyInstance(point, symbol, host, StructuralType.NonStructural);
                    }
                    else
                    {
                        instance = level != null
                            ? document.Create.NewFamilyInstance(point, symbol, level, StructuralType.NonStructural)
                            : document.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
                    }

                    // Rotation defaults to 0 and is only applied when its size exceeds 1e-9; 90
                    // degrees becomes 90 × π / 180 = π/2 radians about a vertical axis through the
                    // placement point.
                    double rotation = OpNumber(op, "rotationDegrees", -360d, 360d, index, 0d);
                    if (Math.Abs(rotation) > 1e-9)
                    {
                        ElementTransformUtils.RotateElement(
                            document,
                            instance.Id,
                            Line.CreateBound(point, point + XYZ.BasisZ),
                            rotation * Math.PI / 180d);
                    }
                    // Only delete_created is recorded, so undoing removes the instance without
                    // reversing the rotation first.
                    RecordCreated(instance);
                    break;
                }
                case "move":
                {
                    long[] targets = OpTargets(op, index);
                    double[] translation = OpVector(op, "translation", 3, index);
                    ElementTransformUtils.MoveElements(
                        document,
                        targets.Select(id => new ElementId(id)).ToList(),
                        Feet(translation));
                    // The inverse stores the negated translation in the input units, so (2, 0, -1)
                    // is recorded as (-2, -0, 1) and goes through the same conversion when
                    // replayed.
                    if (inverse != null)
                    {
                        inverse.Add(new JsonObject
                        {
                            ["op"] = "move",
                            ["elementIds"] = new JsonArray(targets.Select(id => (JsonNode)id).ToArray()),
                            ["translation"] = new JsonArray(-translation[0], -translation[1], -translation[2]),
                        });
                    }
                    break;
                }
                case "rotate":
                {
                    long[] targets = OpTargets(op, index);
                    double[] center = OpVector(op, "center", 3, index);
                    // The angle is required and limited to ±360 degrees; the pivot is a vertical
                    // axis through the converted center.
                    double angle = OpNumber(op, "angleDegrees", -360d, 360d, index, null);
                    XYZ pivot = Feet(center);
                    ElementTransformUtils.RotateElements(
                        document,
                        targets.Select(id => new ElementId(id)).ToList(),
                        Line.CreateBound(pivot, pivot + XYZ.BasisZ),
                        angle * Math.PI / 180d);
                    // The inverse reuses the same center in input units and negates the angle, so
                    // 30 degrees is undone by -30 about the same axis.
                    if (inverse != null)
                    {
                        inverse.Add(new JsonObject
                        {
                            ["op"] = "rotate",
                            ["elementIds"] = new JsonArray(targets.Select(id => (JsonNode)id).ToArray()),
                            ["center"] = new JsonArray(center[0], center[1], center[2]),
                            ["angleDegrees"] = -angle,
                        });
                    }
                    break;
                }
                case "set_parameters":
                {
                    // Only the first target is used; every key in values names a parameter of that
                    // one element.
                    Element element = document.GetElement(new ElementId(OpTargets(op, index)[0]));
                    foreach (JsonProperty property in op.GetProperty("values").EnumerateObject())
                    {
                        // An unknown parameter name fails the run; restore entries already added
                        // for earlier keys stay in the inverse list.
                        Parameter parameter = element.LookupParameter(property.Name)
                            ?? throw Fail("INVALID_INPUT", $"element {element.Id.Value} has no parameter \"{property.Name}\".");
                        // The old raw value and storage type are captured before the write below,
                        // since afterwards only the new value could be read.
                        if (inverse != null)
                        {
                            inverse.Add(new JsonObject
                            {
                                ["op"] = "restore_parameter",
                                ["elementId"] = element.Id.Value,
                                ["name"] = property.Name,
                                ["storage"] = parameter.StorageType.ToString(),
                                ["raw"] = RawParameterValue(parameter),
                            });
                        }
                        SetParameterFromJson(parameter, property.Value, element.Id.Value);
                    }
                    break;
                }
                case "pin":
                case "unpin":
                {
                    bool pin = name == "pin";
                    var changed = new JsonArray();
                    foreach (long id in OpTargets(op, index))
                    {
                        Element element = document.GetElement(new ElementId(id));
                        // Elements already in the requested state are skipped so the inverse lists
                        // only those that actually changed.
                        if (element.Pinned == pin)
                        {
                            continue;
                        }
                        element.Pinned = pin;
                        changed.Add(id);
                    }
                    if (changed.Count > 0 && inverse != null)
                    {
                        // The inverse applies the opposite state to the changed elements only.
                        inverse.Add(new JsonObject
                        {
                            ["op"] = pin ? "unpin" : "pin",
                            ["elementIds"] = changed,
                        });
                    }
                    break;
                }
                case "delete":
                {
                    // Delete returns every element it removed, which can include dependent
                    // elements beyond the targets; all of them go into the result. No inverse
                    // entry is written for a deletion.
                    ICollection<ElementId> deleted = document.Delete(
                        OpTargets(op, index).Select(id => new ElementId(id)).ToList());
                    execution.Deleted.AddRange(deleted.Select(id => id.Value));
                    break;
                }
            }
        }

        // Holds every created and deleted id from the operations that ran; an exception partway
        // through ends the run before it is returned.
        return execution;
    }
}
