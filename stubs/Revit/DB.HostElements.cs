// Stand-in for the Revit API (Autodesk.Revit.DB): host elements - walls, floors, ceilings, roofs and
// their types, openings - with sizes, areas and volumes worked out from their geometry.

namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        internal double Thickness => (Document?.GetElement(typeId) as HostObjAttributes)?.thickness ?? 0;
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
            return wall;
        }

        public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural) => throw new NotImplementedException("stand-in: Wall.Create(profile)");

        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Length", BuiltInParameter.CURVE_ELEM_LENGTH, () => Curve.Length, SpecTypeId.Length);
            yield return Computed("Area", BuiltInParameter.HOST_AREA_COMPUTED, () => Curve.Length * Height, SpecTypeId.Area);
            yield return Computed("Volume", BuiltInParameter.HOST_VOLUME_COMPUTED, () => Curve.Length * Height * Thickness, SpecTypeId.Volume);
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
                return areas.Count == 0 ? 0 : areas[0] - areas.Skip(1).Sum();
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
        public SlabShapeEditor SlabShapeEditor => throw new NotImplementedException("stand-in: Floor.SlabShapeEditor");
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

    public class FootPrintRoof : RoofBase
    {
        internal readonly Dictionary<int, (bool Defines, double Slope)> slopes = new();
        public bool get_DefinesSlope(ModelCurve curve) => throw new NotImplementedException("stand-in: FootPrintRoof.get_DefinesSlope");
        public void set_DefinesSlope(ModelCurve curve, bool value) => throw new NotImplementedException("stand-in: FootPrintRoof.set_DefinesSlope");
        public double get_SlopeAngle(ModelCurve curve) => throw new NotImplementedException("stand-in: FootPrintRoof.get_SlopeAngle");
        public void set_SlopeAngle(ModelCurve curve, double value) => throw new NotImplementedException("stand-in: FootPrintRoof.set_SlopeAngle");
    }

    public class Opening : Element
    {
        public Element Host => Document.GetElement(hostId);
        public bool IsRectBoundary { get; internal set; }
        public IList<XYZ> BoundaryRect { get; internal set; }
        public CurveArray BoundaryCurves { get; internal set; }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject) => Faces(hostObject, z => z > 0.9);
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => Faces(hostObject, z => z < -0.9);
        /// <summary>References to the faces of the element's geometry whose normal's Z passes the test.</summary>
        private static IList<Reference> Faces(HostObject host, Func<double, bool> facing) =>
            host.get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).Where(f => facing(f.ComputeNormal(null).Z)).Select(f => new Reference(host.Id, f)).ToList();
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) => throw new NotImplementedException("stand-in: HostObjectUtils.GetSideFaces");
    }

    public enum ShellLayerType { Exterior, Interior }

    /// <summary>The stand-in joins no geometry, so no element has joined elements.</summary>
}
