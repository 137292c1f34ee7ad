/*
 * Gathers the small helpers that RequestHandler's modeling commands pass into LINQ queries and
 * Revit creation calls. StatelessLambdas holds no instance state. Its shared Default instance
 * supplies projections, filters and JSON validators for faces, arcs and path points, and two
 * static delegate fields cache method-group conversions the first time they are used. The other
 * nested classes hold public fields that a caller fills before passing one of their methods on,
 * such as the document, level, type and height used to create walls, roofs, area boundary lines or
 * reference planes. ChangeTracker instead collects element ids from DocumentChanged events into
 * three sets, which must be assigned before its handler runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    private sealed partial class StatelessLambdas {
        /// <summary>
        /// A single shared instance whose methods serve as delegates. None of its methods read
        /// instance fields, so one instance can serve every caller.
        /// </summary>
        public static readonly StatelessLambdas Default = new StatelessLambdas();
        /// <summary>
        /// Stays null until CreateNurbsCurve assigns it with ??=, after which later calls reuse the
        /// same delegate. IsDegenerate below works the same way.
        /// </summary>
        public static Func<XYZ, XYZ, double>? DistanceBetween;
        public static Func<double, bool>? IsDegenerate;
        /// <summary>
        /// Passing null as the view asks for the element's model bounding box rather than one tied
        /// to a particular view.
        /// </summary>
        internal BoundingBoxXYZ GetBoundingBox(Element element) {
            return element.get_BoundingBox(null);
        }
        internal double GetX(XYZ point) {
            return point.X;
        }
        internal double GetY(XYZ point) {
            return point.Y;
        }
        internal double GetXValue(XYZ point) {
            return point.X;
        }
        internal double GetYValue(XYZ point) {
            return point.Y;
        }
        internal bool ParameterExists(Parameter parameter) {
            return parameter is not null;
        }
        /// <summary>
        /// View templates are excluded, so only real floor plan views match.
        /// </summary>
        internal bool IsFloorPlan(ViewPlan view) {
            return !view.IsTemplate && view.ViewType == ViewType.FloorPlan;
        }
        /// <summary>
        /// Front is detected only by a case-insensitive "Front" somewhere in the view name, so
        /// "South Front" or "front elevation" match. The view's direction is never checked.
        /// </summary>
        internal bool IsFrontElevation(View view) {
            return !view.IsTemplate && view.ViewType == ViewType.Elevation && view.Name.Contains("Front", StringComparison.OrdinalIgnoreCase);
        }
        internal bool IsElevation(View view) {
            return !view.IsTemplate && view.ViewType == ViewType.Elevation;
        }
        /// <summary>
        /// True when the plane normal is within 1e-6 of ±X and the bubble end lies at X = 0.
        /// Because of the inner Abs, a normal of (-1, 0, 0) passes as well as (1, 0, 0).
        /// </summary>
        internal bool IsNormalToX(ReferencePlane plane) {
            return Math.Abs(Math.Abs(plane.Normal.X) - 1d) < 1E-06 && Math.Abs(plane.BubbleEnd.X) < 1E-06;
        }
        /// <summary>
        /// The Y counterpart of IsNormalToX, with the same 1e-6 tolerance on the normal and on the
        /// bubble end's Y coordinate.
        /// </summary>
        internal bool IsNormalToY(ReferencePlane plane) {
            return Math.Abs(Math.Abs(plane.Normal.Y) - 1d) < 1E-06 && Math.Abs(plane.BubbleEnd.Y) < 1E-06;
        }
        /// <summary>
        /// The volume must be strictly positive, so zero-volume solids are filtered out.
        /// </summary>
        internal bool HasPositiveVolume(Solid item) {
            return item.Volume > 0d;
        }
        internal long GetIdValue(ElementId id) {
            return id.Value;
        }
        /// <summary>
        /// Tessellates each boundary segment's curve in loop order and hands the flattened point
        /// sequence to ClosedLoop, which builds the double[][] result.
        /// </summary>
        internal double[][] TessellateBoundaryLoop(IList<BoundarySegment> loop) {
            return ClosedLoop(loop.SelectMany(segment => segment.GetCurve().Tessellate()));
        }
        internal bool HasFace(Face face) {
            return face is not null;
        }
        internal IEnumerable<CurveLoop> GetFaceEdgeLoops(Face face) {
            return face.GetEdgesAsCurveLoops();
        }
        /// <summary>
        /// Same approach as TessellateBoundaryLoop, but the input is a CurveLoop such as those
        /// returned by GetFaceEdgeLoops.
        /// </summary>
        internal double[][] TessellateCurveLoop(CurveLoop loop) {
            return ClosedLoop(loop.SelectMany(curve => curve.Tessellate()));
        }
        internal IEnumerable<Face> GetSolidFaces(Solid solid) {
            return solid.Faces.Cast<Face>();
        }
        internal (List<XYZ>, XYZ) ParseFace(JsonElement rawFace, int faceIndex) {
            // Accepts either a bare point array or an object whose "outer" property holds the
            // array. An object without "outer" is passed on unchanged and then fails the array
            // check.
            var outer = rawFace.ValueKind == JsonValueKind.Object && rawFace.TryGetProperty("outer", out var outerProperty) ? outerProperty : rawFace;
            // The limits apply to the raw array, before any closing duplicate is dropped. So 200
            // points whose last repeats the first still pass.
            if (outer.ValueKind != JsonValueKind.Array || outer.GetArrayLength() < 3 || outer.GetArrayLength() > 200) {
                throw new InvalidOperationException($"faces[{faceIndex}].outer must contain 3 to 200 points.");
            }

            var points = outer.EnumerateArray()
                .Select((point, pointIndex) => ReadPointValue(point, $"faces[{faceIndex}].outer[{pointIndex}]"))
                .ToList();
            // A ring closed by repeating its first point within 0.0001 loses that repeat. With
            // exactly 3 points nothing is removed, so a triangle written as A, B, A fails the
            // distinct check below.
            if (points.Count > 3 && points[0].DistanceTo(points[^1]) <= 0.0001) {
                points.RemoveAt(points.Count - 1);
            }

            // Any two points that produce the same PointKey string reject the face. For example, a
            // square given as 5 points with the last equal to the first is trimmed to 4 above and
            // passes here.
            if (points.Count < 3 || points.Select(PointKey).Distinct(StringComparer.Ordinal).Count() != points.Count) {
                throw new InvalidOperationException($"faces[{faceIndex}].outer must contain distinct non-repeated points.");
            }

            var normal = FindPolygonNormal(points, faceIndex);
            // Every point's offset from the first point must have a dot product with the normal of
            // at most 0.0001 in absolute value. Otherwise the face counts as non-planar.
            for (var pointIndex = 1; pointIndex < points.Count; pointIndex++) {
                if (Math.Abs(normal.DotProduct(points[pointIndex] - points[0])) > 0.0001) {
                    throw new InvalidOperationException($"faces[{faceIndex}] must be planar.");
                }
            }

            return (points, normal);
        }
        /// <summary>
        /// An entry passes only with exactly two uses of opposite orientation. A single use, three
        /// uses, or two uses in the same direction all count as mismatched.
        /// </summary>
        internal bool HasMismatchedOrientation(KeyValuePair<string, List<(int index, bool positive)>> entry) {
            return entry.Value.Count != 2 || entry.Value[0].positive == entry.Value[1].positive;
        }
        internal NurbsPatch ReadNurbsFace(JsonElement rawFace, int index) {
            return ReadNurbsPatch(rawFace, $"faces[{index}]");
        }
        internal int CountPatchControlPoints(NurbsPatch patch) {
            return patch.ControlPoints.Count;
        }
        /// <summary>
        /// True for any edge count other than 2, for example 1 or 3.
        /// </summary>
        internal bool IsNotBoundaryEdge((BRepBuilderGeometryId id, XYZ start, XYZ end, int count) edge) {
            return edge.count != 2;
        }
        internal int GetPatchControlCount(NurbsPatch patch) {
            return patch.ControlPoints.Count;
        }
        internal XYZ ParsePathPoint(JsonElement point, int index) {
            // Each path point must be a 3-number array. GetDouble throws on a non-numeric item
            // before the range check runs.
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3) {
                throw new InvalidOperationException($"path[{index}] must contain exactly 3 numbers.");
            }

            var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            // Rejects NaN, infinities and any coordinate beyond ±1,000,000.
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1000000d)) {
                throw new InvalidOperationException($"path[{index}] is outside the allowed finite range.");
            }

            return new XYZ(values[0], values[1], values[2]);
        }
        internal double GetDistance(XYZ first, XYZ second) {
            return first.DistanceTo(second);
        }
        /// <summary>
        /// The 0.0001 threshold matches the one ParseFace and ParseArc use for coincident points.
        /// </summary>
        internal bool IsNearZero(double distance) {
            return distance < 0.0001;
        }
        /// <summary>
        /// A planar distance that reads only the first two entries of each array. For example,
        /// [0,0] to [3,4] gives 5.
        /// </summary>
        internal double Distance2D(double[] first, double[] second) {
            return Math.Sqrt(Math.Pow(first[0] - second[0], 2d) + Math.Pow(first[1] - second[1], 2d));
        }
        internal bool IsWithinTolerance(double distance) {
            return distance < 0.0001;
        }
        /// <summary>
        /// Roof records pair the created roof id with the number of footprint curves Revit
        /// reported. This accessor and the three below project those two fields.
        /// </summary>
        internal long GetRoofIdValue(ElementCountRecord<ElementId, int> roof) {
            return roof.Id.Value;
        }
        internal int GetRoofFootprintCurveCount(ElementCountRecord<ElementId, int> roof) {
            return roof.footprintCurveCount;
        }
        internal long GetRoofElementIdValue(ElementCountRecord<ElementId, int> roof) {
            return roof.Id.Value;
        }
        internal int GetRoofCurveCount(ElementCountRecord<ElementId, int> roof) {
            return roof.footprintCurveCount;
        }
        internal Arc ParseArc(JsonElement arc, int index) {
            if (arc.ValueKind != JsonValueKind.Object) {
                throw new InvalidOperationException($"arcs[{index}] must be an object.");
            }

            var start = ReadPoint(arc, "start");
            var through = ReadPoint(arc, "through");
            var end = ReadPoint(arc, "end");
            // Every pairwise distance among start, through and end must be at least 0.0001.
            if (start.DistanceTo(through) < 0.0001 || through.DistanceTo(end) < 0.0001 || start.DistanceTo(end) < 0.0001) {
                throw new InvalidOperationException($"arcs[{index}] contains degenerate points.");
            }

            // Arc.Create takes the end point before the through point, so the argument order
            // differs from the order in which the points were read.
            var result = Arc.Create(start, end, through);
            // The length cap of 1,000,000 matches the coordinate limit used for path points.
            if (result.Length > 1000000d) {
                throw new InvalidOperationException($"arcs[{index}] exceeds the allowed curve length.");
            }

            return result;
        }
        internal long GetWallIdValue(Wall wall) {
            return wall.Id.Value;
        }
        internal double GetDistanceBetween(XYZ first, XYZ second) {
            return first.DistanceTo(second);
        }
        internal bool IsDegenerateDistance(double distance) {
            return distance < 0.0001;
        }
        /// <summary>
        /// The count depends on how finely Revit tessellates the given curve.
        /// </summary>
        internal int CountTessellatedPoints(Curve path) {
            return path.Tessellate().Count;
        }
        internal long GetWallIdNumber(Wall wall) {
            return wall.Id.Value;
        }
        internal double GetLevelElevation(Level item) {
            return item.Elevation;
        }
        internal bool IsUnpinOperation(JsonElement operation) {
            // Only an "op" property whose string is exactly "unpin" matches. Comparison is
            // case-sensitive, and GetString throws if "op" is a number or object.
            return operation.TryGetProperty("op", out var op) && op.GetString() == "unpin";
        }
        internal IEnumerable<long> GetOperationTargets(JsonElement operation, int index) {
            return OpTargets(operation, index);
        }
        internal ElementId ToElementId(long id) {
            return new ElementId(id);
        }
        /// <summary>
        /// Relies on the implicit conversion from long to JsonNode.
        /// </summary>
        internal JsonNode ToJsonNode(long id) {
            return id;
        }
        internal ElementId ToElementIdFromLong(long id) {
            return new ElementId(id);
        }
        internal JsonNode ToJsonNodeFromLong(long id) {
            return id;
        }
        internal ElementId ToElementIdFromValue(long id) {
            return new ElementId(id);
        }
        internal long GetElementIdValue(ElementId id) {
            return id.Value;
        }
        internal XYZ ToPlanarPoint(double[] point) {
            // Only the first two entries are read. Both are divided by MetresPerFoot and Z is
            // fixed at 0, so no level elevation is applied here.
            return new XYZ(point[0] / MetresPerFoot, point[1] / MetresPerFoot, 0d);
        }
        internal double GetPointX(XYZ point) {
            return point.X;
        }
        internal double GetPointY(XYZ point) {
            return point.Y;
        }
        internal double GetPointZ(XYZ point) {
            return point.Z;
        }
        internal double GetPointXValue(XYZ point) {
            return point.X;
        }
        internal double GetPointYValue(XYZ point) {
            return point.Y;
        }
        internal double GetPointZValue(XYZ point) {
            return point.Z;
        }
        internal BoundingBoxXYZ GetBoundingBoxOfElement(Element element) {
            return element.get_BoundingBox(null);
        }
        internal bool HasVolumeAboveEpsilon(Solid solid) {
            // Uses a 1e-9 threshold, unlike HasNonZeroVolume, so solids with only round-off volume
            // are dropped.
            return solid.Volume > 1E-09;
        }
        internal bool HasNonZeroVolume(Solid solid) {
            return solid.Volume > 0d;
        }
        internal double GetSolidVolume(Solid solid) {
            return solid.Volume;
        }
        internal int GetMeshTriangleCount(Mesh mesh) {
            return mesh.NumTriangles;
        }
        internal RoomRecord<long, string, string, double, long, double[]> ToRoomRecord(Room room) {
            // A position is taken only when Location is a LocationPoint. Otherwise the coordinate
            // array is null.
            var point = (room.Location as LocationPoint)?.Point;
            var value = point == null ? null : new[] { point.X, point.Y, point.Z };
            // Coordinates and area are passed through as Revit returns them, with no unit
            // conversion.
            return new RoomRecord<long, string, string, double, long, double[]>(
                room.Id.Value,
                room.Name,
                room.Number,
                room.Area,
                room.LevelId.Value,
                value);
        }
        internal string GetCategoryName(SpatialElement element) {
            // Null when the element has no category.
            return element.Category?.Name;
        }
        internal long GetSpatialElementId(SpatialElement element) {
            return element.Id.Value;
        }
        internal SpatialRecord<long, string, string, string, double, long, double[]> ToSpatialRecord(SpatialElement element) {
            var point = (element.Location as LocationPoint)?.Point;
            var value = point == null ? null : new[] { point.X, point.Y, point.Z };
            // The kind string comes from the category id. -2000160 gives "room", -2003600 gives
            // "space", and any other id, or a missing category, gives "area".
            return new SpatialRecord<long, string, string, string, double, long, double[]>(
                element.Id.Value,
                element.Category?.Id.Value == -2000160L ? "room" : element.Category?.Id.Value == -2003600L ? "space" : "area",
                element.Name,
                element.Number,
                element.Area,
                element.LevelId.Value,
                value);
        }
    }

    /// <summary>
    /// The three sets are public fields with no initializer, so a caller must assign them before
    /// OnDocumentChanged runs. Ids are stored as long values, and repeats collapse in each set.
    /// </summary>
    private sealed class ChangeTracker {
        public HashSet<long> added;
        public HashSet<long> modified;
        public HashSet<long> deleted;
        internal void OnDocumentChanged(object sender, DocumentChangedEventArgs changes) {
            // Take(5000) caps each kind per event rather than per set, so a set can exceed 5000
            // ids across several events.
            foreach (var elementId in changes.GetAddedElementIds().Take(5000)) {
                added.Add(elementId.Value);
            }
            foreach (var elementId in changes.GetModifiedElementIds().Take(5000)) {
                modified.Add(elementId.Value);
            }
            foreach (var elementId in changes.GetDeletedElementIds().Take(5000)) {
                deleted.Add(elementId.Value);
            }
        }
    }

    /// <summary>
    /// Holds the name to look for, so that MatchesFamilyName can be passed as a predicate. The
    /// comparison ignores case.
    /// </summary>
    private sealed class FamilyNameFilter {
        public string familyName;
        internal bool MatchesFamilyName(Family item) {
            return string.Equals(item.Name, familyName, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Holds the family document that all creation goes through, and the BoxSize whose Name picks
    /// the family type.
    /// </summary>
    private sealed class BuildContext {
        public Document family;
        public BoxSize first;
        internal ReferencePlane CreateReferencePlane(string name, XYZ bubble, XYZ free, XYZ cut, View view) {
            // Creates the plane from its bubble end, free end and cut vector in the given view,
            // then renames it.
            var plane = family.FamilyCreate.NewReferencePlane(bubble, free, cut, view);
            plane.Name = name;
            return plane;
        }
        internal Dimension CreateDimension(View view, XYZ from, XYZ to, params Reference[] references) {
            var array = new ReferenceArray();
            // References are appended in argument order before the dimension is placed along the
            // line from "from" to "to".
            foreach (var reference in references) {
                array.Append(reference);
            }

            return family.FamilyCreate.NewDimension(view, Line.CreateBound(from, to), array);
        }
        internal bool MatchesFamilyType(FamilyType type) {
            // An exact, case-sensitive match on first.Name.
            return type.Name == first.Name;
        }
    }

    private sealed class FaceResolver {
        public HostObject HostObject;
        internal Face GetFaceFromReference(Reference reference) {
            // The as cast yields null when the referenced geometry is not a Face.
            return HostObject.GetGeometryObjectFromReference(reference) as Face;
        }
    }

    /// <summary>
    /// Error messages use parameters.Count as the current profile index. The point count and start
    /// and end parameters are set by the caller before the methods run.
    /// </summary>
    private sealed class ProfileBuilder {
        public List<double> parameters;
        public int profilePointCount;
        public double startParameter;
        public double endParameter;
        public Func<JsonElement, int, double[]> ProfilePointParser;
        internal double[] ParseProfilePoint(JsonElement point, int index) {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2) {
                throw new InvalidOperationException($"profiles[{parameters.Count}].profile[{index}] must contain exactly 2 numbers.");
            }

            var result = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            // Profile coordinates are limited to ±100,000, which is tighter than the ±1,000,000
            // allowed for path points.
            if (result.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 100000d)) {
                throw new InvalidOperationException("Profile point is outside the allowed finite range.");
            }

            return result;
        }
        internal ICollection<VertexPair> CreateVertexPairs(int gapIndex) {
            // Pairs vertex i of one profile with vertex i of the next for every i below
            // profilePointCount. For example, 4 points give (0,0) through (3,3).
            return Enumerable.Range(0, profilePointCount).Select(index => new VertexPair(index, index)).ToList();
        }
        internal double InterpolateParameter(double parameter) {
            // Linear interpolation: 0 gives startParameter and 1 gives endParameter. For example,
            // start 2, end 6 and parameter 0.25 give 3.
            return startParameter + (endParameter - startParameter) * parameter;
        }
    }

    private sealed class PlaneMapper {
        public XYZ origin;
        public XYZ axisU;
        public XYZ axisV;
        internal XYZ ToWorldPoint(double[] point) {
            // Maps plane coordinates to world space, so [2, 3] becomes origin + 2·axisU + 3·axisV.
            // The axes are used exactly as stored.
            return origin + axisU * point[0] + axisV * point[1];
        }
    }

    private sealed class AreaBoundaryBuilder {
        public Level level;
        public Document document;
        public SketchPlane sketchPlane;
        public ViewPlan view;
        internal long CreateAreaBoundaryLine(double[] values) {
            // values holds x1, y1, x2, y2, and both ends are placed at the level's elevation.
            var line = Line.CreateBound(new XYZ(values[0], values[1], level.Elevation), new XYZ(values[2], values[3], level.Elevation));
            // A null result from Revit becomes an exception. Otherwise the new line's id value is
            // returned.
            return (document.Create.NewAreaBoundaryLine(sketchPlane, line, view) ?? throw new InvalidOperationException("Revit could not create an area boundary line.")).Id.Value;
        }
    }

    private sealed class RoofFromLoopBuilder {
        public Document document;
        public Level level;
        public RoofType roofType;
        internal ElementCountRecord<ElementId, int> CreateFootprintRoof(CurveLoop loop) {
            var curves = new CurveArray();
            // Copies the loop's curves into a CurveArray for NewFootPrintRoof. The record stores
            // the roof id and the size of the curve array Revit returns through the out parameter.
            foreach (var curve in loop) curves.Append(curve);
            return new ElementCountRecord<ElementId, int>(document.Create.NewFootPrintRoof(curves, level, roofType, out var source).Id, source.Size);
        }
    }

    private sealed class RoofFromPointsBuilder {
        public Document document;
        public Level level;
        public RoofType roofType;
        internal ElementCountRecord<ElementId, int> CreateFootprintRoofFromPoints(XYZ[] points) {
            var curves = new CurveArray();
            for (var pointIndex = 0; pointIndex < points.Length; pointIndex++) {
                // The modulo closes the polygon by linking the last point back to the first. For
                // example, 4 points give 4 lines, and the last runs from points[3] to points[0].
                curves.Append(Line.CreateBound(points[pointIndex], points[(pointIndex + 1) % points.Length]));
            }
            return new ElementCountRecord<ElementId, int>(document.Create.NewFootPrintRoof(curves, level, roofType, out var source).Id, source.Size);
        }
    }

    private sealed class WallFromLineBuilder {
        public Level level;
        public WallType wallType;
        public Document document;
        public double height;
        internal Wall CreateWallFromValues(double[] values) {
            // values holds x1, y1, x2, y2, and both ends are placed at the level's elevation.
            var line = Line.CreateBound(new XYZ(values[0], values[1], level.Elevation), new XYZ(values[2], values[3], level.Elevation));
            // Without a wall type the default type is used; with one, height is passed as the
            // unconnected height with zero offset.
            var wall = wallType == null ? Wall.Create(document, line, level.Id, false) : Wall.Create(document, line, wallType.Id, level.Id, height, 0d, false, false);
            var parameter = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            if (parameter == null) {
                return wall;
            }

            // The height is also written to the unconnected height parameter whenever that
            // parameter exists, so the default-type branch above gets it too.
            parameter.Set(height);
            return wall;
        }
    }

    private sealed class WallFromArcBuilder {
        public WallType wallType;
        public Document document;
        public Level level;
        public double height;
        internal Wall CreateWallFromArc(Arc curve) {
            // Unlike WallFromLineBuilder, the unconnected height parameter is not written
            // afterwards. So without a wall type, height is never applied.
            return wallType == null ? Wall.Create(document, curve, level.Id, false) : Wall.Create(document, curve, wallType.Id, level.Id, height, 0d, false, false);
        }
    }

    private sealed partial class NurbsPathBuilder {
        public Level level;
        public WallType wallType;
        public Document document;
        public double height;
        public Func<XYZ, bool> LevelElevationTest;
        internal Curve CreateNurbsCurve(JsonElement path, int pathIndex) {
            var reader = new PathPointReader();
            reader.pathIndex = pathIndex;

            // Accepts 3 to 100 control points.
            if (path.ValueKind != JsonValueKind.Array || path.GetArrayLength() < 3 || path.GetArrayLength() > 100) {
                throw new InvalidOperationException($"paths[{reader.pathIndex}] must contain 3 to 100 control points.");
            }

            var points = path.EnumerateArray()
                .Select(reader.ReadControlPoint)
                .ToArray();
            // If no test was supplied, IsOffLevel is stored on first use. Any point for which the
            // test returns true rejects the path.
            if (points.Any(LevelElevationTest ??= IsOffLevel)) {
                throw new InvalidOperationException($"paths[{reader.pathIndex}] control points must lie on the selected level elevation.");
            }

            // Zip pairs each point with its successor, such as P0–P1 and P1–P2. Any pair closer
            // than 0.0001 rejects the path.
            if (points.Zip(points.Skip(1), StatelessLambdas.DistanceBetween ??= StatelessLambdas.Default.GetDistanceBetween).Any(StatelessLambdas.IsDegenerate ??= StatelessLambdas.Default.IsDegenerateDistance)) {
                throw new InvalidOperationException($"paths[{reader.pathIndex}] contains consecutive duplicate control points.");
            }

            // Every weight is 1, so the spline built from the control points is non-rational.
            var weights = Enumerable.Repeat(1d, points.Length).ToArray();
            var curve = NurbSpline.CreateCurve(points, weights);
            // Rejects curves shorter than 0.0001 or longer than 1,000,000.
            if (curve.Length < 0.0001d || curve.Length > 1000000d) {
                throw new InvalidOperationException($"paths[{reader.pathIndex}] has an invalid curve length.");
            }

            return curve;
        }
    }

}
