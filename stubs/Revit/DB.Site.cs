// Stand-in for the Revit API (Autodesk.Revit.DB): toposolids, slab shape editing and property lines
// (the latter reached by reflection).

namespace Autodesk.Revit.DB
{
    /// <summary>Adds shape points to a toposolid's top surface once enabled.</summary>
    public class SlabShapeEditor
    {
        private readonly Toposolid owner;
        internal SlabShapeEditor(Toposolid owner) { this.owner = owner; }
        public bool IsEnabled => owner.shapeEditing;
        public void Enable() { owner.Document.RequireTransaction(); owner.Touch(); owner.shapeEditing = true; }
        public IList<SlabShapeVertex> AddPoints(IList<XYZ> points)
        {
            if (!IsEnabled) throw new Exceptions.InvalidOperationException("The slab shape editor is not enabled.");
            if (points == null || points.Count == 0) throw new Exceptions.ArgumentException("No points to add.");
            owner.Touch();
            owner.points.AddRange(points);
            return points.Select(p => new SlabShapeVertex { Position = p }).ToList();
        }
    }

    public class SlabShapeVertex
    {
        public XYZ Position { get; internal set; }
    }

    /// <summary>A terrain solid: a plan profile (given, or the convex hull of its points) whose top follows its points
    /// (z measured from the level) and whose bottom lies the type's thickness below the lowest point.</summary>
    public class Toposolid : SlabElement
    {
        internal List<XYZ> points = new();
        internal bool shapeEditing;

        public static Toposolid Create(Document document, IList<XYZ> points, ElementId toposolidTypeId, ElementId levelId) =>
            Create(document, new List<CurveLoop> { Hull(points) }, points, toposolidTypeId, levelId);
        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId toposolidTypeId, ElementId levelId) =>
            Create(document, profileLoops, new List<XYZ>(), toposolidTypeId, levelId);
        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, IList<XYZ> points, ElementId toposolidTypeId, ElementId levelId)
        {
            if (document.GetElement(toposolidTypeId) is not ToposolidType) throw new Exceptions.ArgumentException("toposolidTypeId is not a toposolid type.");
            if (points.Any(p => p.Z < 0)) throw new Exceptions.ArgumentException("Points below the level make the toposolid too thin; pick a lower level.");
            var toposolid = CreateSlab<Toposolid>(document, profileLoops, toposolidTypeId, levelId, BuiltInCategory.OST_Toposolid);
            toposolid.points = points.ToList();
            return toposolid;
        }

        /// <summary>Reached by reflection.</summary>
        public Toposolid CreateSubDivision(Document document, IList<CurveLoop> curveLoops) => CreateSubDivision(document, typeId, curveLoops);

        /// <summary>Reached by reflection: a subdivision of the given type inside this toposolid's outline.</summary>
        public Toposolid CreateSubDivision(Document document, ElementId toposolidTypeId, IList<CurveLoop> curveLoops)
        {
            var outline = loops[0].Polygon();
            if (curveLoops == null || curveLoops.Count == 0 || curveLoops.SelectMany(l => l.Polygon()).Any(p => !Inside(outline, p)))
                throw new Exceptions.ArgumentException("The subdivision boundary must lie inside the host toposolid.");
            var subdivision = Create(document, curveLoops, toposolidTypeId, LevelId);
            subdivision.hostId = Id;
            subdivision.offset = Top;
            return subdivision;
        }

        public SlabShapeEditor GetSlabShapeEditor() => new SlabShapeEditor(this);

        private double Top => points.Count == 0 ? 0 : points.Max(p => p.Z);
        private double Bottom => (points.Count == 0 ? 0 : points.Min(p => p.Z)) - Thickness;
        internal override IEnumerable<XYZ> GeometryPoints()
        {
            var level = (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;
            return loops.SelectMany(l => l.Polygon()).SelectMany(p => new[] { new XYZ(p.X, p.Y, level + offset + Bottom), new XYZ(p.X, p.Y, level + offset + Top) })
                .Concat(points.Select(p => new XYZ(p.X, p.Y, level + offset + p.Z)));
        }

        private static bool Inside(IList<XYZ> polygon, XYZ point)
        {
            bool inside = false, onEdge = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                XYZ a = polygon[i], b = polygon[j];
                var cross = (b.X - a.X) * (point.Y - a.Y) - (b.Y - a.Y) * (point.X - a.X);
                if (Math.Abs(cross) < 1e-9 && point.X >= Math.Min(a.X, b.X) - 1e-9 && point.X <= Math.Max(a.X, b.X) + 1e-9
                    && point.Y >= Math.Min(a.Y, b.Y) - 1e-9 && point.Y <= Math.Max(a.Y, b.Y) + 1e-9) onEdge = true;
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside || onEdge;
        }

        /// <summary>The plan outline of terrain points: their convex hull at z 0, counter-clockwise.</summary>
        private static CurveLoop Hull(IList<XYZ> points)
        {
            var sorted = points.Select(p => new XYZ(p.X, p.Y, 0)).DistinctBy(p => (Math.Round(p.X, 9), Math.Round(p.Y, 9))).OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            double Cross(XYZ o, XYZ a, XYZ b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var hull = new List<XYZ>();
            foreach (var pass in new[] { sorted, Enumerable.Reverse(sorted).ToList() })
            {
                var start = hull.Count;
                foreach (var p in pass)
                {
                    while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 1e-12) hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            if (hull.Count < 3) throw new Exceptions.ArgumentException("The points do not span an area.");
            return CurveLoop.Create(hull.Select((p, i) => (Curve)Line.CreateBound(p, hull[(i + 1) % hull.Count])).ToList());
        }
    }

    public class ToposolidType : HostObjAttributes { }

    /// <summary>Reached by reflection (Create, IsValidBoundary, SetBoundary, Area, IsClosedLoop).</summary>
    public class PropertyLine : Element
    {
        internal List<CurveLoop> loops = new();

        public static PropertyLine Create(Document document, IList<CurveLoop> curveLoops)
        {
            if (!IsValidBoundary(curveLoops)) throw new Exceptions.ArgumentException("The curve loops are not a valid property line boundary.");
            var line = document.Add(new PropertyLine { loops = curveLoops.Select(CurveLoop.CreateViaCopy).ToList() }, BuiltInCategory.OST_SiteProperty);
            line.Name = "Property Line " + document.elements.Values.OfType<PropertyLine>().Count();
            return line;
        }

        /// <summary>Closed, horizontal loops that enclose an area.</summary>
        public static bool IsValidBoundary(IList<CurveLoop> curveLoops) =>
            curveLoops != null && curveLoops.Count > 0 && curveLoops.All(l => l != null && !l.IsOpen() && l.Polygon().Count >= 3
                && l.Polygon().All(p => Math.Abs(p.Z - l.Polygon()[0].Z) < 1e-9) && Math.Abs(SignedArea(l.Polygon())) > 1e-9);

        public void SetBoundary(IList<CurveLoop> curveLoops)
        {
            if (!IsValidBoundary(curveLoops)) throw new Exceptions.ArgumentException("The curve loops are not a valid property line boundary.");
            Touch();
            loops = curveLoops.Select(CurveLoop.CreateViaCopy).ToList();
        }

        /// <summary>Square feet: the largest loop less the others.</summary>
        public double Area
        {
            get
            {
                var areas = loops.Select(l => Math.Abs(SignedArea(l.Polygon()))).OrderByDescending(a => a).ToList();
                return areas.Count == 0 ? 0 : areas[0] - areas.Skip(1).Sum();
            }
        }

        public bool IsClosedLoop() => loops.Count > 0 && loops.All(l => !l.IsOpen());
        internal override IEnumerable<XYZ> GeometryPoints() => loops.SelectMany(l => l.Polygon());

        private static double SignedArea(IList<XYZ> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++) s += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return s / 2;
        }
    }
}
