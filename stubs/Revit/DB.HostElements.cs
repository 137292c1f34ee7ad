// Stand-in for the Revit API (Autodesk.Revit.DB): host elements - walls, floors, ceilings, roofs and
// their types, openings - with sizes, areas and volumes worked out from their geometry (less the
// openings and inserts cut in them). A wall laid over another on its level posts an overlap warning;
// a footprint roof rises from the edges that define a slope.

namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        internal double Thickness => (Document?.GetElement(typeId) as HostObjAttributes)?.thickness ?? 0;
        /// <summary>
        /// includeShadows, includeEmbeddedWalls and includeSharedEmbeddedInserts are ignored, and
        /// only family instances (plus openings when asked for) are returned, whereas Revit also
        /// lists embedded walls when includeEmbeddedWalls is true.
        /// </summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.elements.Values.Where(e => e.hostId == Id && (e is FamilyInstance || (addRectOpenings && e is Opening))).Select(e => e.Id).ToList();
    }

    public class HostObjAttributes : ElementType
    {
        internal double thickness;
        public CompoundStructure GetCompoundStructure() => new CompoundStructure(thickness);
    }

    public class CompoundStructure
    {
        internal CompoundStructure(double width) { Width = width; }
        public double Width { get; }
        public double GetWidth() => Width;
    }

    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public class WallType : HostObjAttributes
    {
        public double Width => thickness;
        /// <summary>
        /// This is always Basic in this stub, unlike Revit, which reports Curtain or Stacked for
        /// those wall types.
        /// </summary>
        public WallKind Kind => WallKind.Basic;
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Width", BuiltInParameter.WALL_ATTR_WIDTH_PARAM, () => thickness, SpecTypeId.Length);
        }
    }

    public class Wall : HostObject
    {
        public WallType WallType => Document.GetElement(typeId) as WallType;
        public double Width => Thickness;
        public bool Flipped { get; internal set; }
        public Curve Curve => ((LocationCurve)location).Curve;
        /// <summary>
        /// Only the unconnected height is read, so a Top Constraint set to a level has no effect
        /// here, whereas Revit measures such a wall up to that level.
        /// </summary>
        internal double Height => get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0;
        internal double BaseZ => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + Get(BuiltInParameter.WALL_BASE_OFFSET);

        public static Wall Create(Document document, Curve curve, ElementId levelId, bool structural) =>
            Create(document, curve, document.GetDefaultElementTypeId(ElementTypeGroup.WallType), levelId, 10, 0, false, structural);

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (document.GetElement(wallTypeId) is not DB.WallType) throw new Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (document.GetElement(levelId) is not Level) throw new Exceptions.ArgumentException("levelId is not a level.");
            if (height <= 0) throw new Exceptions.ArgumentOutOfRangeException("The wall height must be positive.");
            var wall = document.Add(new Wall { typeId = wallTypeId, LevelId = levelId, Flipped = flip }, BuiltInCategory.OST_Walls).Place(new LocationCurve(curve));
            wall.Name = document.GetElement(wallTypeId).Name;
            wall.AddParameter("Unconnected Height", StorageType.Double, height, BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            wall.AddParameter("Base Offset", StorageType.Double, offset, BuiltInParameter.WALL_BASE_OFFSET);
            wall.AddParameter("Top Offset", StorageType.Double, 0d, BuiltInParameter.WALL_TOP_OFFSET);
            wall.AddParameter("Base Constraint", StorageType.ElementId, levelId, BuiltInParameter.WALL_BASE_CONSTRAINT);
            wall.AddParameter("Top Constraint", StorageType.ElementId, ElementId.InvalidElementId, BuiltInParameter.WALL_HEIGHT_TYPE);
            wall.AddParameter("Structural", StorageType.Integer, structural ? 1 : 0, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
            wall.AddParameter("Comments", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            wall.AddParameter("Mark", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_MARK);
            var overlapping = document.elements.Values.OfType<Wall>().Where(other => other != wall && other.LevelId == levelId && Overlap(other.Curve, curve)).Select(other => other.Id).ToList();
            if (overlapping.Count > 0)
                document.PostFailure(FailureSeverity.Warning, "Highlighted walls overlap. One of them may be ignored when Revit finds room boundaries.", overlapping.Append(wall.Id).ToArray());
            return wall;
        }

        /// <summary>Whether two straight location lines lie on one line and share more than a point.</summary>
        private static bool Overlap(Curve first, Curve second)
        {
            if (first is not Line a || second is not Line b || !a.Direction.CrossProduct(b.Direction).IsZeroLength()) return false;
            var start = a.GetEndPoint(0);
            var offset = b.GetEndPoint(0) - start;
            if ((offset - a.Direction * offset.DotProduct(a.Direction)).GetLength() > 1e-6) return false;
            double t0 = offset.DotProduct(a.Direction), t1 = (b.GetEndPoint(1) - start).DotProduct(a.Direction);
            return Math.Min(a.Length, Math.Max(t0, t1)) - Math.Max(0, Math.Min(t0, t1)) > 1e-6;
        }

        /// <summary>The face area of the openings and inserts cut in the wall.</summary>
        internal double CutArea => Document.elements.Values.Where(e => e.hostId == Id).Sum(e => e switch
        {
            Opening { IsRectBoundary: true } o => Math.Abs((o.BoundaryRect[1] - o.BoundaryRect[0]).DotProduct((Curve.GetEndPoint(1) - Curve.GetEndPoint(0)).Normalize())) * Math.Abs(o.BoundaryRect[1].Z - o.BoundaryRect[0].Z),
            FamilyInstance i => i.Symbol?.Get(BuiltInParameter.FAMILY_WIDTH_PARAM) * i.Symbol?.Get(BuiltInParameter.FAMILY_HEIGHT_PARAM) ?? 0,
            _ => 0,
        });


        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Length", BuiltInParameter.CURVE_ELEM_LENGTH, () => Curve.Length, SpecTypeId.Length);
            yield return Computed("Area", BuiltInParameter.HOST_AREA_COMPUTED, () => Curve.Length * Height - CutArea, SpecTypeId.Area);
            yield return Computed("Volume", BuiltInParameter.HOST_VOLUME_COMPUTED, () => (Curve.Length * Height - CutArea) * Thickness, SpecTypeId.Volume);
        }

        /// <summary>The wall's extent: its location curve offset by half the thickness each side, from base to top.</summary>
        internal override IEnumerable<XYZ> GeometryPoints()
        {
            var points = Curve.Tessellate();
            var half = Thickness / 2;
            for (int i = 0; i < points.Count; i++)
            {
                var direction = (points[Math.Min(i + 1, points.Count - 1)] - points[Math.Max(i - 1, 0)]).Normalize();
                var side = XYZ.BasisZ.CrossProduct(direction) * half;
                foreach (var p in new[] { points[i] + side, points[i] - side })
                {
                    yield return new XYZ(p.X, p.Y, BaseZ);
                    yield return new XYZ(p.X, p.Y, BaseZ + Height);
                }
            }
        }

        /// <summary>The wall's body: the outline of GeometryPoints (left side out, right side back) extruded from base to top.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            // The body is a plain prism with no openings or inserts cut from it and no joins
            // applied, unlike Revit's wall geometry.
            var points = GeometryPoints().Where((_, i) => i % 2 == 0).ToList();
            var outline = points.Where((_, i) => i % 2 == 0).Concat(points.Where((_, i) => i % 2 == 1).Reverse()).ToList();
            return new GeometryElement(new GeometryObject[] { Solid.Prism(outline, Height) });
        }
    }

    /// <summary>Floors, ceilings and roofs made from a sketch of closed loops on a level.</summary>
    public class SlabElement : HostObject
    {
        internal List<CurveLoop> loops = new();
        internal double offset;
        internal double BaseZ => ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0) + offset;
        internal double PlanArea
        {
            get
            {
                double Signed(IList<XYZ> p) { double s = 0; for (int i = 0; i < p.Count; i++) s += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y; return s / 2; }
                var areas = loops.Select(l => Math.Abs(Signed(l.Polygon()))).OrderByDescending(a => a).ToList();
                var openings = Document?.elements.Values.OfType<Opening>().Where(o => o.hostId == Id && o.BoundaryCurves != null)
                    .Sum(o => Math.Abs(Signed(o.BoundaryCurves.Cast<Curve>().SelectMany(c => c.Tessellate().SkipLast(1)).ToList()))) ?? 0;
                return areas.Count == 0 ? 0 : areas[0] - areas.Skip(1).Sum() - openings;
            }
        }
        internal static T CreateSlab<T>(Document document, IList<CurveLoop> profile, ElementId typeId, ElementId levelId, BuiltInCategory category) where T : SlabElement, new()
        {
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen())) throw new Exceptions.ArgumentException("The profile must be closed curve loops.");
            if (document.GetElement(typeId) is not HostObjAttributes type) throw new Exceptions.ArgumentException("typeId is not a valid type.");
            if (document.GetElement(levelId) is not Level) throw new Exceptions.ArgumentException("levelId is not a level.");
            var slab = document.Add(new T { typeId = typeId, LevelId = levelId, loops = profile.Select(CurveLoop.CreateViaCopy).ToList() }, category);
            slab.Name = type.Name;
            slab.AddParameter("Comments", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            slab.AddParameter("Mark", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_MARK);
            return slab;
        }
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Area", BuiltInParameter.HOST_AREA_COMPUTED, () => PlanArea, SpecTypeId.Area);
            yield return Computed("Volume", BuiltInParameter.HOST_VOLUME_COMPUTED, () => PlanArea * Thickness, SpecTypeId.Volume);
        }
        internal override IEnumerable<XYZ> GeometryPoints() =>
            loops.SelectMany(l => l.Polygon()).SelectMany(p => new[] { new XYZ(p.X, p.Y, BaseZ - Thickness), new XYZ(p.X, p.Y, BaseZ) });
        public IList<CurveLoop> GetSketchLoops() => loops.ToList();

        /// <summary>The largest sketch loop extruded through the slab's thickness, the other loops cut out as holes.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var box = get_BoundingBox(null);
            if (box == null) return null;
            var prisms = loops.Select(l => l.Polygon().Select(p => new XYZ(p.X, p.Y, box.Min.Z)).ToList()).OrderByDescending(p => MeshWork.Normal(p).GetLength())
                .Select(p => Solid.Prism(p, box.Max.Z - box.Min.Z)).ToList();
            return new GeometryElement(new GeometryObject[] { new Solid(prisms.Take(1).SelectMany(s => s.triangles).Concat(prisms.Skip(1).SelectMany(s => s.triangles.Select(t => t.Flipped())))) });
        }
    }

    public class FloorType : HostObjAttributes
    {
        public bool IsFoundationSlab { get; internal set; }
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Default Thickness", BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, () => thickness, SpecTypeId.Length);
        }
    }

    public class Floor : SlabElement
    {
        public FloorType FloorType => Document.GetElement(typeId) as FloorType;
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId) =>
            CreateSlab<Floor>(document, profile, floorTypeId, levelId, BuiltInCategory.OST_Floors);
        public static ElementId GetDefaultFloorType(Document document, bool isFoundation) =>
            document.elements.Values.OfType<FloorType>().Where(t => t.IsFoundationSlab == isFoundation).OrderBy(t => t.Id.Value).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    public class CeilingType : HostObjAttributes
    {
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Thickness", BuiltInParameter.CEILING_THICKNESS, () => thickness, SpecTypeId.Length);
        }
    }

    public class Ceiling : SlabElement
    {
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var ceiling = CreateSlab<Ceiling>(document, profile, ceilingTypeId, levelId, BuiltInCategory.OST_Ceilings);
            ceiling.offset = 8;
            return ceiling;
        }
        internal override IEnumerable<XYZ> GeometryPoints() =>
            loops.SelectMany(l => l.Polygon()).SelectMany(p => new[] { new XYZ(p.X, p.Y, BaseZ), new XYZ(p.X, p.Y, BaseZ + Thickness) });
    }

    public class RoofType : HostObjAttributes
    {
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Thickness", BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM, () => thickness, SpecTypeId.Length);
        }
    }

    public class RoofBase : SlabElement
    {
        public RoofType RoofType => Document.GetElement(typeId) as RoofType;
        internal override IEnumerable<XYZ> GeometryPoints() =>
            loops.SelectMany(l => l.Polygon()).SelectMany(p => new[] { new XYZ(p.X, p.Y, BaseZ), new XYZ(p.X, p.Y, BaseZ + Thickness) });
    }

    /// <summary>A roof on a footprint sketch; each footprint edge (a model curve the roof hosts) may define a slope.</summary>
    public class FootPrintRoof : RoofBase
    {
        /// <summary>Keyed by the edge's index in the footprint.</summary>
        internal readonly Dictionary<int, (bool Defines, double Slope)> slopes = new();
        internal List<ModelCurve> Footprint => Document.elements.Values.OfType<ModelCurve>().Where(c => c.hostId == Id).OrderBy(c => c.Id.Value).ToList();
        private int Edge(ModelCurve curve) { var index = Footprint.IndexOf(curve); return index >= 0 ? index : throw new Exceptions.ArgumentException("The curve is not part of this roof's footprint."); }
        public bool get_DefinesSlope(ModelCurve curve) => slopes.TryGetValue(Edge(curve), out var slope) && slope.Defines;
        public void set_DefinesSlope(ModelCurve curve, bool value) { var edge = Edge(curve); Touch(); slopes[edge] = (value, slopes.TryGetValue(edge, out var slope) ? slope.Slope : 30 * Math.PI / 180); }
        public double get_SlopeAngle(ModelCurve curve) => slopes.TryGetValue(Edge(curve), out var slope) ? slope.Slope : 0;
        public void set_SlopeAngle(ModelCurve curve, double value)
        {
            if (!(value > 0 && value < Math.PI / 2)) throw new Exceptions.ArgumentOutOfRangeException("The slope angle must lie between 0 and 90 degrees.");
            var edge = Edge(curve);
            Touch();
            slopes[edge] = (slopes.TryGetValue(edge, out var slope) && slope.Defines, value);
        }

        /// <summary>The height the roof reaches over a plan point: the least rise from the slope-defining edges.</summary>
        private double Rise(XYZ point, IList<(Curve Edge, double Slope)> defining) =>
            defining.Count == 0 ? 0 : defining.Min(d =>
            {
                XYZ a = d.Edge.GetEndPoint(0), direction = (d.Edge.GetEndPoint(1) - a).Normalize();
                return Math.Abs((point.X - a.X) * direction.Y - (point.Y - a.Y) * direction.X) * Math.Tan(d.Slope);
            });

        /// <summary>
        /// The rise only raises the bounding points. get_Geometry, inherited from SlabElement,
        /// still gives a flat prism filling the bounding box, whereas a Revit footprint roof has
        /// sloped faces.
        /// </summary>
        internal override IEnumerable<XYZ> GeometryPoints()
        {
            var footprint = Footprint;
            var defining = slopes.Where(s => s.Value.Defines && s.Key < footprint.Count).Select(s => (footprint[s.Key].GeometryCurve, s.Value.Slope)).ToList();
            var polygon = loops.SelectMany(l => l.Polygon()).ToList();
            var samples = polygon.Concat(polygon.Count == 0 ? Enumerable.Empty<XYZ>() : new[] { polygon.Aggregate(XYZ.Zero, (a, p) => a + p) / polygon.Count });
            return base.GeometryPoints().Concat(samples.Select(p => new XYZ(p.X, p.Y, BaseZ + Thickness + Rise(p, defining))));
        }
    }

    public class Opening : Element
    {
        public Element Host => Document.GetElement(hostId);
        public bool IsRectBoundary { get; internal set; }
        public IList<XYZ> BoundaryRect { get; internal set; }
        public CurveArray BoundaryCurves { get; internal set; }
        internal bool perpendicular;
        internal override IEnumerable<XYZ> GeometryPoints()
        {
            if (IsRectBoundary) return BoundaryRect;
            // A vertical cut runs through the host's whole depth.
            var box = Host?.get_BoundingBox(null);
            var points = BoundaryCurves.Cast<Curve>().SelectMany(c => c.Tessellate()).ToList();
            return box == null || perpendicular ? points : points.SelectMany(p => new[] { new XYZ(p.X, p.Y, box.Min.Z), new XYZ(p.X, p.Y, box.Max.Z) });
        }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject) => Faces(hostObject, z => z > 0.9);
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => Faces(hostObject, z => z < -0.9);
        /// <summary>References to the faces of the element's geometry whose normal's Z passes the test.</summary>
        private static IList<Reference> Faces(HostObject host, Func<double, bool> facing) =>
            host.get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).Where(f => facing(f.ComputeNormal(null).Z)).Select(f => new Reference(host.Id, f)).ToList();
    }


    /// <summary>The stand-in joins no geometry, so no element has joined elements.</summary>
}
