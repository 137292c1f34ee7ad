// Stand-in for the Revit API (Autodesk.Revit.DB): rooms, spaces and areas as spatial elements with
// boundary segments, and area schemes. A spatial element's boundary is found around its point from
// the bounding elements of its level (walls and separation lines, or an area scheme's boundary
// lines): the smallest closed loop of them around the point, with the loops of islands inside it.

namespace Autodesk.Revit.DB
{
    public class AreaScheme : Element
    {
        public bool IsGrossBuildingArea { get; internal set; }
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class BoundarySegment
    {
        private readonly Curve curve;
        internal BoundarySegment(Curve curve, ElementId elementId) { this.curve = curve; ElementId = elementId; }
        public ElementId ElementId { get; }
        public ElementId LinkElementId => ElementId.InvalidElementId;
        public Curve GetCurve() => curve;
    }

    /// <summary>Rooms, spaces and areas: a point on a level and the boundary found around it.</summary>
    public class SpatialElement : Element
    {
        /// <summary>A boundary given outright; when empty, the boundary is found around the point.</summary>
        internal List<List<BoundarySegment>> boundary = new();
        private string number = string.Empty;
        public string Number { get => number; set { Touch(); number = value; } }
        public Level Level => Document.GetElement(LevelId) as Level;
        public double Area { get { var loops = Loops(); return loops.Count == 0 ? 0 : Math.Abs(Signed(loops[0])) - loops.Skip(1).Sum(l => Math.Abs(Signed(l))); } }
        public double Perimeter => Loops().SelectMany(l => l).Sum(s => s.GetCurve().Length);
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Loops().Select(l => (IList<BoundarySegment>)l.ToList()).ToList();

        /// <summary>The curves that bound this kind of element on its level (walls, room separation lines, and space
        /// separation lines for spaces), each with the element it comes from.</summary>
        internal virtual IEnumerable<(Curve Curve, ElementId Id)> Bounding() =>
            Document.elements.Values.Where(e => e.LevelId == LevelId && e is CurveElement && (e.categoryId == BuiltInCategory.OST_RoomSeparationLines
                || (e.categoryId == BuiltInCategory.OST_MEPSpaceSeparationLines && this is Mechanical.Space)))
                .Select(e => (((CurveElement)e).GeometryCurve, e.Id))
                .Concat(Document.elements.Values.OfType<Wall>().Where(w => Level != null && w.BaseZ <= Level.Elevation + 1e-6 && w.BaseZ + w.Height > Level.Elevation + 1e-6).Select(w => (w.Curve, w.Id)));

        /// <summary>The boundary loops around the element's point: the enclosing loop first, then the islands inside it.</summary>
        internal List<List<BoundarySegment>> Loops() => boundary.Count > 0 ? boundary
            : location is LocationPoint p && Document != null ? BoundaryFinder.Find(Bounding().ToList(), p.Point) : new List<List<BoundarySegment>>();

        private static double Signed(List<BoundarySegment> loop)
        {
            var p = loop.SelectMany(s => s.GetCurve().Tessellate().SkipLast(1)).ToList();
            double s = 0; for (int i = 0; i < p.Count; i++) s += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return s / 2;
        }
        internal bool InBoundary(XYZ point)
        {
            var boundary = Loops();
            if (boundary.Count == 0) return false;
            bool inside = false;
            foreach (var loop in boundary)
            {
                var p = loop.SelectMany(s => s.GetCurve().Tessellate().SkipLast(1)).ToList();
                for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
                    if ((p[i].Y > point.Y) != (p[j].Y > point.Y) && point.X < (p[j].X - p[i].X) * (point.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            }
            return inside;
        }
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Area", BuiltInParameter.ROOM_AREA, () => Area, SpecTypeId.Area);
            yield return Computed("Perimeter", BuiltInParameter.ROOM_PERIMETER, () => Perimeter, SpecTypeId.Length);
        }
        internal override IEnumerable<XYZ> GeometryPoints()
        {
            var z = Level?.Elevation ?? 0;
            return Loops().SelectMany(l => l).SelectMany(s => s.GetCurve().Tessellate()).Select(p => new XYZ(p.X, p.Y, z));
        }
    }

    /// <summary>
    /// Finds the loop of bounding curves (flattened to plan, split where they cross) that encloses a
    /// point: a ray from the point towards +X meets the nearest edge, and the walk keeps the region
    /// on its left, turning as far left as it can at each vertex. A clockwise loop is an island; the
    /// walk then goes on from the next edge the ray meets.
    /// </summary>
    internal static class BoundaryFinder
    {
        private const double Tolerance = 1e-6;

        internal static List<List<BoundarySegment>> Find(IList<(Curve Curve, ElementId Id)> curves, XYZ point)
        {
            var pieces = new List<(XYZ A, XYZ B, ElementId Id)>();
            foreach (var (curve, id) in curves)
            {
                var points = curve.Tessellate().Select(p => new XYZ(p.X, p.Y, 0)).ToList();
                for (int i = 0; i + 1 < points.Count; i++) if (points[i].DistanceTo(points[i + 1]) > Tolerance) pieces.Add((points[i], points[i + 1], id));
            }
            var edges = Split(pieces);
            // Edges that end nowhere cannot be part of a loop.
            for (bool pruned = true; pruned;)
            {
                var degree = edges.SelectMany(e => new[] { Key(e.A), Key(e.B) }).GroupBy(k => k).ToDictionary(g => g.Key, g => g.Count());
                pruned = edges.RemoveAll(e => degree[Key(e.A)] < 2 || degree[Key(e.B)] < 2) > 0;
            }
            var origin = new XYZ(point.X, point.Y, 0);
            var hits = edges.Select(e => (Edge: e, X: RayHit(e, origin))).Where(h => h.X.HasValue).OrderBy(h => h.X.Value).ToList();
            var islands = new List<List<BoundarySegment>>();
            var walked = new HashSet<(string, string)>();
            foreach (var (edge, _) in hits)
            {
                var start = edge.B.Y > edge.A.Y ? (edge.A, edge.B, edge.Id) : (edge.B, edge.A, edge.Id);
                if (walked.Contains((Key(start.Item1), Key(start.Item2)))) continue;
                var loop = Walk(edges, start, walked);
                if (loop == null) continue;
                var segments = Merge(loop);
                if (SignedArea(loop) > Tolerance) return new[] { segments }.Concat(islands).ToList();
                islands.Add(segments);
            }
            return new List<List<BoundarySegment>>();
        }

        // Adding 0.0 turns a rounded -0 into 0, so points either side of an axis share a key.
        private static string Key(XYZ p) => FormattableString.Invariant($"{Math.Round(p.X, 5) + 0.0:R};{Math.Round(p.Y, 5) + 0.0:R}");

        private static List<(XYZ A, XYZ B, ElementId Id)> Split(List<(XYZ A, XYZ B, ElementId Id)> pieces)
        {
            var result = new List<(XYZ A, XYZ B, ElementId Id)>();
            foreach (var piece in pieces)
            {
                var d = piece.B - piece.A;
                var cuts = new List<double> { 0, 1 };
                foreach (var other in pieces)
                {
                    var e = other.B - other.A;
                    var denominator = d.X * e.Y - d.Y * e.X;
                    var w = other.A - piece.A;
                    if (Math.Abs(denominator) > 1e-12)
                    {
                        var t = (w.X * e.Y - w.Y * e.X) / denominator;
                        var u = (w.X * d.Y - w.Y * d.X) / denominator;
                        if (t > Tolerance && t < 1 - Tolerance && u > -Tolerance && u < 1 + Tolerance) cuts.Add(t);
                    }
                    else foreach (var end in new[] { other.A, other.B })
                    {
                        // Collinear overlap: the other piece's ends cut this one.
                        var t = (end - piece.A).DotProduct(d) / d.DotProduct(d);
                        if (t > Tolerance && t < 1 - Tolerance && (piece.A + d * t).DistanceTo(end) < 1e-5) cuts.Add(t);
                    }
                }
                var ordered = cuts.Distinct().OrderBy(t => t).ToList();
                for (int i = 0; i + 1 < ordered.Count; i++)
                    if (ordered[i + 1] - ordered[i] > Tolerance) result.Add((piece.A + d * ordered[i], piece.A + d * ordered[i + 1], piece.Id));
            }
            // Overlapping collinear pieces leave the same edge twice; keep one.
            return result.GroupBy(e => string.CompareOrdinal(Key(e.A), Key(e.B)) < 0 ? Key(e.A) + "|" + Key(e.B) : Key(e.B) + "|" + Key(e.A)).Select(g => g.First()).ToList();
        }

        private static double? RayHit((XYZ A, XYZ B, ElementId Id) edge, XYZ origin)
        {
            if ((edge.A.Y > origin.Y) == (edge.B.Y > origin.Y)) return null;
            var x = edge.A.X + (origin.Y - edge.A.Y) * (edge.B.X - edge.A.X) / (edge.B.Y - edge.A.Y);
            return x > origin.X ? x : null;
        }

        private static List<(XYZ A, XYZ B, ElementId Id)> Walk(List<(XYZ A, XYZ B, ElementId Id)> edges, (XYZ A, XYZ B, ElementId Id) start, HashSet<(string, string)> walked)
        {
            var loop = new List<(XYZ A, XYZ B, ElementId Id)>();
            var current = start;
            for (int step = 0; step <= 2 * edges.Count; step++)
            {
                loop.Add(current);
                walked.Add((Key(current.A), Key(current.B)));
                var back = Math.Atan2(current.A.Y - current.B.Y, current.A.X - current.B.X);
                var next = edges.Where(e => Key(e.A) == Key(current.B) || Key(e.B) == Key(current.B))
                    .Select(e => Key(e.A) == Key(current.B) ? e : (e.B, e.A, e.Id))
                    .Select(e => (Edge: e, Turn: Turn(back, Math.Atan2(e.Item2.Y - e.Item1.Y, e.Item2.X - e.Item1.X))))
                    .OrderBy(c => c.Turn).FirstOrDefault();
                if (next.Edge.Item1 == null) return null;
                current = next.Edge;
                if (Key(current.A) == Key(start.A) && Key(current.B) == Key(start.B)) return loop;
            }
            return null;
        }

        /// <summary>How far clockwise the outgoing direction lies from the way back (0 to 2π; going back is 2π).</summary>
        private static double Turn(double back, double outgoing)
        {
            var turn = (back - outgoing) % (2 * Math.PI);
            if (turn < 0) turn += 2 * Math.PI;
            return turn < 1e-9 ? 2 * Math.PI : turn;
        }

        private static double SignedArea(List<(XYZ A, XYZ B, ElementId Id)> loop) => loop.Sum(e => e.A.X * e.B.Y - e.B.X * e.A.Y) / 2;

        /// <summary>Joins consecutive collinear edges of the same element into one boundary segment.</summary>
        private static List<BoundarySegment> Merge(List<(XYZ A, XYZ B, ElementId Id)> loop)
        {
            var merged = new List<(XYZ A, XYZ B, ElementId Id)>();
            foreach (var edge in loop)
            {
                if (merged.Count > 0 && merged[^1].Id == edge.Id && (merged[^1].B - merged[^1].A).Normalize().IsAlmostEqualTo((edge.B - edge.A).Normalize(), 1e-6))
                    merged[^1] = (merged[^1].A, edge.B, edge.Id);
                else merged.Add(edge);
            }
            if (merged.Count > 1 && merged[0].Id == merged[^1].Id && (merged[0].B - merged[0].A).Normalize().IsAlmostEqualTo((merged[^1].B - merged[^1].A).Normalize(), 1e-6))
            {
                merged[0] = (merged[^1].A, merged[0].B, merged[0].Id);
                merged.RemoveAt(merged.Count - 1);
            }
            return merged.Select(e => new BoundarySegment(Line.CreateUnbound(e.A, e.B - e.A), e.Id)).ToList();
        }
    }

    public class Area : SpatialElement
    {
        internal ElementId areaSchemeId = ElementId.InvalidElementId;
        public AreaScheme AreaScheme => Document.GetElement(areaSchemeId) as AreaScheme;
        /// <summary>Areas are bounded by their scheme's boundary lines on their level only.</summary>
        internal override IEnumerable<(Curve Curve, ElementId Id)> Bounding() =>
            Document.elements.Values.OfType<CurveElement>().Where(e => e.LevelId == LevelId && e.categoryId == BuiltInCategory.OST_AreaSchemeLines
                && e.LookupParameter("Area Scheme")?.AsElementId() == areaSchemeId).Select(e => (e.GeometryCurve, e.Id));
    }
}
