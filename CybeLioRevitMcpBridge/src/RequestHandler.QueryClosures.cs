/*
 * Small helper classes that hold captured state for predicates, selectors and converters used by
 * RequestHandler's query, edit, diff, capture and schedule methods. The caller sets each helper's
 * public fields in an object initializer and then passes one of its methods to LINQ or calls it
 * directly. Because the fields are filled in from outside, every field a method reads must be
 * assigned first, or that method throws a NullReferenceException. Some helpers chain together:
 * FieldMatcher borrows the document from a FieldNameResolver, and ScheduleReader hands itself to a
 * ScheduleRowReader for each row.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    private sealed partial class NurbsPathBuilder
    {
        /// <summary>
        /// Compares in Revit internal feet with a tolerance of 0.0001. For a level at elevation
        /// 10.0, a point at Z 10.00005 counts as on the level, and a point at Z 10.001 counts as
        /// off it.
        /// </summary>
        internal bool IsOffLevel(XYZ point)
        {
            return Math.Abs(point.Z - level.Elevation) > 0.0001;
        }

        /// <summary>
        /// With no wall type, the short overload lets Revit choose the default type and height.
        /// Otherwise the wall gets this type and the builder's height, with zero base offset, no
        /// flip and no structural usage.
        /// </summary>
        internal Wall CreateWallOnCurve(Curve curve)
        {
            return wallType is null
                ? Wall.Create(document, curve, level.Id, false)
                : Wall.Create(document, curve, wallType.Id, level.Id, height, 0d, false, false);
        }
    }

    private sealed class PathPointReader
    {
        /// <summary>
        /// Used only to build the "paths[i][j]" label that is passed to ReadPointValue with each
        /// point.
        /// </summary>
        public int pathIndex;

        internal XYZ ReadControlPoint(JsonElement point, int pointIndex)
        {
            return ReadPointValue(point, $"paths[{pathIndex}][{pointIndex}]");
        }
    }

    private sealed class MaterialMatcher
    {
        public string materialName;

        internal bool MatchesMaterialName(Material candidate)
        {
            // The comparison ignores case, so "Concrete" matches "CONCRETE".
            return string.Equals(candidate.Name, materialName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class UnpinnedLockFilter
    {
        public HashSet<long> unpinned;

        /// <summary>
        /// The cheap prefix test rejects unrelated problems first. Each unpinned id is then tried
        /// against the full "is pinned" prefix. The space after the id keeps id 12 from matching a
        /// problem about element 123. An empty set always gives false.
        /// </summary>
        internal bool IsUnpinnedLockProblem(string problem)
        {
            return problem.StartsWith("ELEMENT_LOCKED: element ", StringComparison.Ordinal)
                && unpinned.Any(id => problem.StartsWith($"ELEMENT_LOCKED: element {id} is pinned", StringComparison.Ordinal));
        }
    }

    private sealed class NameMatcher
    {
        /// <summary>
        /// Each matcher method reads only its own field, so a caller needs to set only the name it
        /// uses.
        /// </summary>
        public string levelName;
        public string scheduleName;

        internal bool MatchesLevelName(Element level)
        {
            return string.Equals(level.Name, levelName, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesScheduleName(Element view)
        {
            return string.Equals(view.Name, scheduleName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class FieldNameResolver
    {
        public Document document;
        public Func<SchedulableField, string> SelectField;

        internal string GetFieldName(SchedulableField field)
        {
            // A schedulable field's name depends on the document, so document must be set first.
            return field.GetName(document);
        }
    }

    private sealed class FloorBuildContext
    {
        public Level level;

        internal XYZ ToPoint(double[] point)
        {
            // Divides metre input by MetresPerFoot to get feet. Only the first two entries are
            // read, so each array needs at least two. Z always comes from the level elevation,
            // which places every point on the level.
            return new XYZ(point[0] / MetresPerFoot, point[1] / MetresPerFoot, level.Elevation);
        }
    }

    private sealed class FieldMatcher
    {
        public string fieldName;
        public FieldNameResolver Resolver;

        internal bool MatchesFieldName(SchedulableField field)
        {
            // Reads the document through Resolver, so Resolver and its document must both be
            // assigned.
            return string.Equals(field.GetName(Resolver.document), fieldName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class InverseOperationContext
    {
        public JsonObject step;
        public Document document;

        internal long[] GetElementIds()
        {
            // Throws if the step has no "elementIds" array or if an entry is null or not a number.
            return step["elementIds"]!.AsArray().Select(node => node!.GetValue<long>()).ToArray();
        }

        internal bool ElementExists(long id)
        {
            return document.GetElement(new ElementId(id)) is not null;
        }
    }

    private sealed class DiffContext
    {
        public Document document;
        public Dictionary<long, JsonObject> before;
        public Dictionary<long, JsonObject> after;

        /// <summary>
        /// A live element gives its current category and name. For a deleted element, the category
        /// and name come from the before snapshot. If there is no snapshot either, only the id is
        /// returned, with null category and name.
        /// </summary>
        internal object GetSnapshot(long id)
        {
            var element = document.GetElement(new ElementId(id));
            if (element is null)
            {
                if (!before.TryGetValue(id, out var snapshot))
                {
                    return new ElementSummary<long, string?, string?>(id, null, null);
                }

                return new ElementSummary<long, string?, string?>(
                    id,
                    snapshot["category"]?.GetValue<string>(),
                    snapshot["name"]?.GetValue<string>());
            }

            return new ElementSummary<long, string?, string?>(id, element.Category?.Name, element.Name);
        }

        internal bool HasSnapshot(long id)
        {
            // Checks only the after snapshots, so an id captured only before the change gives
            // false here.
            return after.ContainsKey(id);
        }

        /// <summary>
        /// Needs an after snapshot for id; otherwise the indexer throws KeyNotFoundException. When
        /// a before snapshot exists, the field-level changes are capped at SemanticParameterLimit
        /// and no note is added. When it is missing, changes is null and a note explains why.
        /// </summary>
        internal ChangedElementSummary<long, string?, object[]?, string?> BuildChange(long id)
        {
            return new ChangedElementSummary<long, string?, object[]?, string?>(
                id,
                after[id]["category"]?.GetValue<string>(),
                before.TryGetValue(id, out var previous)
                    ? FieldChanges(previous, after[id], "").Take(SemanticParameterLimit).ToArray()
                    : null,
                before.ContainsKey(id) ? null : "changed by Revit as a consequence (join, host, dependent); not snapshotted before");
        }
    }

    private sealed class BoundsCalculator
    {
        public Document document;
        public double clearance;

        /// <summary>
        /// Uses the model bounding box, not one tied to a view, and widens it by clearance on all
        /// six sides. A box from (0,0,0) to (10,5,3) with clearance 1 becomes (-1,-1,-1) to
        /// (11,6,4). Throws if the element or its box is missing.
        /// </summary>
        internal ElementBounds<long, string, XYZ, XYZ> GetBounds(long id)
        {
            var element = document.GetElement(new ElementId(id))
                ?? throw new InvalidOperationException($"Element {id} was not found.");
            var box = element.get_BoundingBox(null)
                ?? throw new InvalidOperationException($"Element {id} has no bounding box.");
            return new ElementBounds<long, string, XYZ, XYZ>(
                id,
                element.Name,
                new XYZ(box.Min.X - clearance, box.Min.Y - clearance, box.Min.Z - clearance),
                new XYZ(box.Max.X + clearance, box.Max.Y + clearance, box.Max.Z + clearance));
        }
    }

    private sealed class CropCornerBuilder
    {
        public CaptureCrop crop;
        public Transform toLocal;

        /// <summary>
        /// Yields the four Y/Z corners at one x, in the order (minY,minZ), (minY,maxZ),
        /// (maxY,minZ), (maxY,maxZ), each mapped through toLocal. Calling it with the minimum and
        /// maximum X gives all eight corners.
        /// </summary>
        internal IEnumerable<XYZ> GetCropCorners(double x)
        {
            return new[] { crop.Min.Y, crop.Max.Y }
                .SelectMany(y => new[] { crop.Min.Z, crop.Max.Z }
                    .Select(z => toLocal.OfPoint(new XYZ(x, y, z))));
        }
    }

    private sealed class SpatialElementCollector
    {
        public Document document;

        internal IEnumerable<SpatialElement> CollectSpatialElements(BuiltInCategory category)
        {
            // Lazy: the collector runs only when the result is enumerated. Element types are left
            // out.
            return new FilteredElementCollector(document)
                .OfCategory(category)
                .WhereElementIsNotElementType()
                .OfType<SpatialElement>();
        }
    }

    private sealed class ElementReferenceMatcher
    {
        public Element element;

        internal bool InvolvesElement(Element from, Element to)
        {
            // True when the element is at either end of the relation.
            return from.Id == element.Id || to.Id == element.Id;
        }
    }

    private sealed class SceneGraphContext
    {
        public HashSet<long> scope;
        public SceneGraphBuilder graph;

        internal bool IsInScope(Element element)
        {
            // A level is always in scope, even when its id is not in the scope set.
            return element is Level || scope.Contains(element.Id.Value);
        }

        internal bool IsInScopePair(Element from, Element to)
        {
            // A relation stays in the graph only if both of its ends are in scope.
            return IsInScope(from) && IsInScope(to);
        }

        internal bool IsPlacedRoomInScope(SpatialElement room)
        {
            return IsPlacedRoom(room, graph);
        }
    }

    private sealed class ScheduleReader
    {
        public ViewSchedule schedule;
        public TableSectionData body;
        /// <summary>
        /// Number of body columns that GetRowValues reads, starting from column 0.
        /// </summary>
        public int columns;

        internal string GetBodyCellText(int row, int column)
        {
            return schedule.GetCellText(SectionType.Body, row, column);
        }

        internal string GetFirstRowText(int column)
        {
            // Reads the first row of the body section, which may not be row 0.
            return GetBodyCellText(body.FirstRowNumber, column);
        }

        internal string GetColumnName(int index)
        {
            return schedule.Definition.GetField(index).GetName();
        }

        internal string[] GetRowValues(int row)
        {
            // A new row reader per row binds the row index so GetCell can be passed to Select.
            var reader = new ScheduleRowReader
            {
                Reader = this,
                row = row
            };
            return Enumerable.Range(0, columns).Select(reader.GetCell).ToArray();
        }
    }

    private sealed class ScheduleRowReader
    {
        public int row;
        public ScheduleReader Reader;

        internal string GetCell(int column)
        {
            return Reader.GetBodyCellText(row, column);
        }
    }

    private sealed class SaveStateResolver
    {
        public int saves;
        public string guid;

        internal (int, string) ResolveSaveState(string key, (int, string) known)
        {
            // The key argument is not used. A known pair (3, "a") with saves 3 is kept as it is.
            // With saves 4, it is replaced by (4, guid).
            return known.Item1 == saves ? known : (saves, guid);
        }
    }

    private sealed class ComparisonState
    {
        public CaptureFrame Source;
        public double shiftU;
        public CaptureFrame Target;
        public double shiftV;
        public HashSet<long> beforeIds;
        public HashSet<long> afterIds;

        /// <summary>
        /// Maps a Source pixel x to world U, adds shiftU, and divides by Target.Scale. It then
        /// scales that position within Target's U range to its pixel width and floors the result.
        /// For MinU 0, MaxU 10, Width 100, Scale 1 and u 2.55, this gives 25. Results below 0 or at
        /// Width or above are not clamped here.
        /// </summary>
        internal int ToColumn(double x)
        {
            return (int)Math.Floor(
                ((PixelXToWorldU(Source, x) + shiftU) / Target.Scale - Target.MinU)
                / (Target.MaxU - Target.MinU) * Target.Width);
        }

        /// <summary>
        /// Measured down from MaxV, because pixel rows grow downward. For MinV 0, MaxV 10, Height
        /// 100, Scale 1 and v 2.55, this gives floor(74.5) = 74.
        /// </summary>
        internal int ToRow(double y)
        {
            return (int)Math.Floor(
                (Target.MaxV - (PixelYToWorldV(Source, y) + shiftV) / Target.Scale)
                / (Target.MaxV - Target.MinV) * Target.Height);
        }

        internal bool IsNotInBefore(long id)
        {
            return !beforeIds.Contains(id);
        }

        internal bool IsNotInAfter(long id)
        {
            return !afterIds.Contains(id);
        }

        internal XYZ ToWorldPoint(double x, double y)
        {
            // Rebuilds a 3D point in the Source frame as origin + right·u + up·v. Unlike ToColumn
            // and ToRow, it applies neither a shift nor a scale.
            var u = PixelXToWorldU(Source, x);
            var v = PixelYToWorldV(Source, y);
            var origin = new XYZ(Source.Origin[0], Source.Origin[1], Source.Origin[2]);
            var right = new XYZ(Source.Right[0], Source.Right[1], Source.Right[2]);
            var up = new XYZ(Source.Up[0], Source.Up[1], Source.Up[2]);
            return origin + right * u + up * v;
        }
    }

    private sealed class ElementDetailsState
    {
        public Document document;
        public List<string> parameterNames;

        /// <summary>
        /// Throws if the element is missing. Coordinates are raw internal-unit values. Location is
        /// null when the element has neither a point nor a curve location.
        /// </summary>
        internal ElementDetailRecord<long, string, string?, string, string?, long?, string?, long?, object?, BoundsPair<double[], double[]>?, object[], bool> BuildSnapshot(long id)
        {
            var element = document.GetElement(new ElementId(id))
                ?? throw new InvalidOperationException($"Element {id} was not found.");
            var typeId = element.GetTypeId();
            // Null when the element has no type or its type is not an ElementType.
            var elementType = typeId == ElementId.InvalidElementId ? null : document.GetElement(typeId) as ElementType;

            object? location = null;
            if (element.Location is LocationPoint locationPoint)
            {
                location = new PointLocation<string, double[]>(
                    "point",
                    new[] { locationPoint.Point.X, locationPoint.Point.Y, locationPoint.Point.Z });
            }
            else if (element.Location is LocationCurve locationCurve)
            {
                var start = locationCurve.Curve.GetEndPoint(0);
                var end = locationCurve.Curve.GetEndPoint(1);
                location = new CurveLocation<string, double[], double[]>(
                    "curve",
                    new[] { start.X, start.Y, start.Z },
                    new[] { end.X, end.Y, end.Z });
            }

            var box = element.get_BoundingBox(null);
            // Named parameters that the element lacks are dropped silently; with no names given,
            // at most 50 parameters are listed.
            IEnumerable<Parameter> parameters = parameterNames.Count != 0
                ? parameterNames
                    .Select(name => element.LookupParameter(name))
                    .Where(parameter => parameter is not null)
                    .Cast<Parameter>()
                : element.Parameters.Cast<Parameter>().Take(50);
            var summaries = parameters.Select(ParameterSummary).ToArray();

            long? typeIdValue = typeId == ElementId.InvalidElementId ? null : typeId.Value;
            long? levelIdValue = element.LevelId == ElementId.InvalidElementId ? null : element.LevelId.Value;

            return new ElementDetailRecord<long, string, string?, string, string?, long?, string?, long?, object?, BoundsPair<double[], double[]>?, object[], bool>(
                id,
                element.Name,
                element.Category?.Name,
                element.GetType().Name,
                elementType?.FamilyName,
                typeIdValue,
                elementType?.Name,
                levelIdValue,
                location,
                box is null
                    ? null
                    : new BoundsPair<double[], double[]>(
                        new[] { box.Min.X, box.Min.Y, box.Min.Z },
                        new[] { box.Max.X, box.Max.Y, box.Max.Z }),
                summaries,
                parameterNames.Count == 0 && element.Parameters.Size > 50);
        }
    }

    private sealed class ParameterLookup
    {
        public Element element;

        internal Parameter LookupParameterByName(string name)
        {
            // LookupParameter returns null when the element has no parameter with that name.
            return element.LookupParameter(name);
        }
    }

    private struct MeshBuffer
    {
        /// <summary>
        /// Maps an exact coordinate triple to its position in vertices. A repeated point reuses its
        /// index, but only when the doubles are exactly equal.
        /// </summary>
        public Dictionary<(double, double, double), int> index;
        public List<double[]> vertices;
    }

    private struct DimensionContext
    {
        public Element element;
        public ElementType elementType;
        /// <summary>
        /// Holds dimension values keyed by name for the element and its type.
        /// </summary>
        public Dictionary<string, double> values;
    }

    private struct WallContext
    {
        public Wall wall;
    }

    private struct ToolArguments
    {
        public JsonElement args;
    }

    private struct LabelLayout
    {
        /// <summary>
        /// Groups an integer width and height with a floating-point SizeF for placing a label.
        /// </summary>
        public int width;
        public SizeF size;
        public int height;
    }
}
