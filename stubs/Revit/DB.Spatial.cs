// Stand-in for the Revit API (Autodesk.Revit.DB): rooms, spaces and areas as spatial elements with
// boundary segments, and area schemes.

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
        internal List<List<BoundarySegment>> boundary = new();
        private string number = string.Empty;
        public string Number { get => number; set { Touch(); number = value; } }
        public Level Level => Document.GetElement(LevelId) as Level;
        public double Area => boundary.Count == 0 ? 0 : Math.Abs(Signed(boundary[0])) - boundary.Skip(1).Sum(l => Math.Abs(Signed(l)));
        public double Perimeter => boundary.SelectMany(l => l).Sum(s => s.GetCurve().Length);
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => boundary.Select(l => (IList<BoundarySegment>)l.ToList()).ToList();
        private static double Signed(List<BoundarySegment> loop)
        {
            var p = loop.SelectMany(s => s.GetCurve().Tessellate().SkipLast(1)).ToList();
            double s = 0; for (int i = 0; i < p.Count; i++) s += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return s / 2;
        }
        internal bool InBoundary(XYZ point)
        {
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
        internal override IEnumerable<XYZ> GeometryPoints() => boundary.SelectMany(l => l).SelectMany(s => s.GetCurve().Tessellate());
    }

    public class Area : SpatialElement
    {
        public AreaScheme AreaScheme => throw new NotImplementedException("stand-in: Area.AreaScheme");
    }
}
