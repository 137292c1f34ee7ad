// Stand-in for the Revit API (Autodesk.Revit.DB): model elements (levels, grids, planes, walls,
// floors, ceilings, roofs, families and instances, locations, spatial elements, site points) and
// the utilities that move, rotate and copy them.
using System.Collections;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public abstract class Location : IStateful
    {
        internal Element owner;
        public abstract bool Move(XYZ translation);
        public abstract bool Rotate(Line axis, double angle);
        object IStateful.CloneState() => MemberwiseClone();
    }

    public class LocationPoint : Location
    {
        private XYZ point;
        private double rotation;
        internal LocationPoint(XYZ point, double rotation = 0) { this.point = point; this.rotation = rotation; }
        public XYZ Point { get => point; set { owner?.Touch(); point = value; } }
        public double Rotation => rotation;
        public override bool Move(XYZ translation) { Point = point + translation; return true; }
        public override bool Rotate(Line axis, double angle)
        {
            var transform = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Point = transform.OfPoint(point);
            rotation = (rotation + angle * Math.Sign(axis.Direction.Z == 0 ? 1 : axis.Direction.Z)) % (2 * Math.PI);
            return true;
        }
    }

    public class LocationCurve : Location
    {
        private Curve curve;
        internal LocationCurve(Curve curve) { this.curve = curve; }
        public Curve Curve { get => curve; set { owner?.Touch(); curve = value; } }
        public override bool Move(XYZ translation) { Curve = curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }
        public override bool Rotate(Line axis, double angle) { Curve = curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin)); return true; }
        /// <summary>Elements whose location curves end where this one's end (0 or 1) is.</summary>
        public ElementArray get_ElementsAtJoin(int end)
        {
            var point = curve.GetEndPoint(end);
            return new ElementArray(owner.Document.elements.Values.Where(e => e != owner && e.Location is LocationCurve other
                && (other.curve.GetEndPoint(0).IsAlmostEqualTo(point, 1e-6) || other.curve.GetEndPoint(1).IsAlmostEqualTo(point, 1e-6))));
        }
    }

    public class ElementArray : IEnumerable
    {
        private readonly List<Element> items;
        internal ElementArray(IEnumerable<Element> elements) { items = elements.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    internal static class ElementExtensions
    {
        internal static T Place<T>(this T element, Location location) where T : Element
        {
            element.location = location;
            if (location != null) location.owner = element;
            return element;
        }
    }

    public class LevelType : ElementType { }

    public class Level : Element
    {
        private double elevation;
        public double Elevation { get => elevation; set { Touch(); elevation = value; } }
        public double ProjectElevation => elevation;
        public Reference GetPlaneReference() => new Reference(this);
        public static Level Create(Document document, double elevation)
        {
            var level = document.Add(new Level { elevation = elevation }, BuiltInCategory.OST_Levels);
            level.Name = "Level " + document.elements.Values.OfType<Level>().Count();
            level.typeId = document.GetDefaultElementTypeId(ElementTypeGroup.LevelType);
            return level;
        }
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Elevation", BuiltInParameter.LEVEL_ELEV, () => elevation, SpecTypeId.Length);
        }
        internal override IEnumerable<XYZ> GeometryPoints() => Enumerable.Empty<XYZ>();
    }

    public class Grid : Element
    {
        public Curve Curve => ((LocationCurve)location).Curve;
        public static Grid Create(Document document, Line line)
        {
            var grid = document.Add(new Grid(), BuiltInCategory.OST_Grids).Place(new LocationCurve(line));
            grid.Name = (document.elements.Values.OfType<Grid>().Count()).ToString();
            return grid;
        }
        public static Grid Create(Document document, Arc arc) => throw new NotImplementedException("stand-in: Grid.Create(Arc)");
    }

    public class ReferencePlane : Element
    {
        internal XYZ bubbleEnd, freeEnd, cutVector;
        public XYZ BubbleEnd => bubbleEnd;
        public XYZ FreeEnd => freeEnd;
        public XYZ Direction => (freeEnd - bubbleEnd).Normalize();
        public XYZ Normal => (freeEnd - bubbleEnd).CrossProduct(cutVector).Normalize();
        public Plane GetPlane() => Plane.CreateByNormalAndOrigin(Normal, bubbleEnd);
        public Reference GetReference() => new Reference(this);
        internal override IEnumerable<XYZ> GeometryPoints() => new[] { bubbleEnd, freeEnd };
    }

    public class SketchPlane : Element
    {
        private Plane plane;
        public Plane GetPlane() => plane;
        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane { plane = plane, Name = "Sketch plane" });
        public static SketchPlane Create(Document document, ElementId levelId) =>
            Create(document, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, ((Level)document.GetElement(levelId)).Elevation)));
    }

    public class CurveElement : Element
    {
        public Curve GeometryCurve => ((LocationCurve)location).Curve;
        public SketchPlane SketchPlane { get; internal set; }
        public bool IsReferenceLine => false;
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Length", BuiltInParameter.CURVE_ELEM_LENGTH, () => GeometryCurve.Length, SpecTypeId.Length);
        }
    }

    public class ModelCurve : CurveElement { }
    public class DetailCurve : CurveElement { }
    public class DetailLine : DetailCurve { }
    public class ModelLine : ModelCurve { }

    public class ModelCurveArray : IEnumerable
    {
        private readonly List<ModelCurve> items = new();
        public void Append(ModelCurve curve) => items.Add(curve);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public ModelCurve get_Item(int index) => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Walls, floors, ceilings and roofs: elements that host others and have a type with a thickness.</summary>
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

    public class SlabShapeEditor
    {
        public bool IsEnabled => throw new NotImplementedException("stand-in: SlabShapeEditor.IsEnabled");
        public void Enable() => throw new NotImplementedException("stand-in: SlabShapeEditor.Enable");
        public IList<SlabShapeVertex> AddPoints(IList<XYZ> points) => throw new NotImplementedException("stand-in: SlabShapeEditor.AddPoints");
    }

    public class SlabShapeVertex
    {
        public XYZ Position { get; internal set; }
    }

    public class Opening : Element
    {
        public Element Host => Document.GetElement(hostId);
        public bool IsRectBoundary { get; internal set; }
        public IList<XYZ> BoundaryRect { get; internal set; }
        public CurveArray BoundaryCurves { get; internal set; }
    }

    public enum FamilyPlacementType { Invalid = -1, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, WorkPlaneBased, CurveBased, ViewBased, Adaptive }

    public class Family : Element
    {
        internal BuiltInCategory familyCategory;
        internal bool isAdaptive;
        public Category FamilyCategory => Document?.Settings.Categories.Find(familyCategory);
        public bool IsEditable => true;
        public bool IsInPlace => false;
        public FamilyPlacementType FamilyPlacementType { get; internal set; } = FamilyPlacementType.OneLevelBased;
        public ISet<ElementId> GetFamilySymbolIds() => Document.elements.Values.OfType<FamilySymbol>().Where(s => s.familyId == Id).Select(s => s.Id).ToHashSet();
    }

    public class FamilySymbol : ElementType
    {
        internal ElementId familyId = ElementId.InvalidElementId;
        private bool active;
        public Family Family => Document.GetElement(familyId) as Family;
        public override string FamilyName => Family?.Name ?? string.Empty;
        public bool IsActive => active;
        public void Activate() { Document.RequireTransaction(); active = true; }
    }

    public class FamilyInstance : Element
    {
        internal ElementId roomId = ElementId.InvalidElementId, fromRoomId = ElementId.InvalidElementId, toRoomId = ElementId.InvalidElementId;
        public FamilySymbol Symbol => Document.GetElement(typeId) as FamilySymbol;
        public Element Host => Document.GetElement(hostId);
        public StructuralType StructuralType { get; internal set; }
        public bool FacingFlipped { get; internal set; }
        public bool HandFlipped { get; internal set; }
        public bool CanFlipFacing => hostId != ElementId.InvalidElementId;
        public bool CanFlipHand => hostId != ElementId.InvalidElementId;
        private double Rotation => (location as LocationPoint)?.Rotation ?? 0;
        public XYZ HandOrientation => new XYZ(Math.Cos(Rotation), Math.Sin(Rotation), 0) * (HandFlipped ? -1 : 1);
        public XYZ FacingOrientation => new XYZ(-Math.Sin(Rotation), Math.Cos(Rotation), 0) * (FacingFlipped ? -1 : 1);
        public Room Room => Document.GetElement(roomId) as Room ?? (location is LocationPoint p ? Document.GetRoomAtPoint(p.Point) : null);
        public Room FromRoom => Document.GetElement(fromRoomId) as Room;
        public Room ToRoom => Document.GetElement(toRoomId) as Room;
        public MEPModel MEPModel { get; internal set; }
        public Transform GetTransform() { var t = Transform.CreateRotation(XYZ.BasisZ, Rotation); t.Origin = (location as LocationPoint)?.Point ?? XYZ.Zero; return t; }
    }

    public class Group : Element
    {
        internal List<ElementId> members = new();
        public IList<ElementId> GetMemberIds() => members.ToList();
    }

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

    public class BasePoint : Element
    {
        internal BasePoint(bool shared) { IsShared = shared; }
        public bool IsShared { get; }
        internal XYZ position = XYZ.Zero;
        public XYZ Position => position;
        public XYZ SharedPosition => position;
        public static BasePoint GetProjectBasePoint(Document document) => document.elements.Values.OfType<BasePoint>().FirstOrDefault(p => !p.IsShared);
        public static BasePoint GetSurveyPoint(Document document) => document.elements.Values.OfType<BasePoint>().FirstOrDefault(p => p.IsShared);
        internal override IEnumerable<XYZ> GeometryPoints() => new[] { position };
    }

    public class SiteLocation : Element
    {
        public double Latitude { get; set; } = 0.8319;
        public double Longitude { get; set; } = 0.2359;
        public double Elevation { get; set; }
        public double TimeZone { get; set; } = 1;
        public string PlaceName { get; set; } = "Default";
        public string WeatherStationName => string.Empty;
    }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }

    public class ProjectLocation : Element
    {
        internal ProjectPosition position = new ProjectPosition(0, 0, 0, 0);
        public ProjectPosition GetProjectPosition(XYZ point) => position;
        public Transform GetTotalTransform() { var t = Transform.CreateRotation(XYZ.BasisZ, position.Angle); t.Origin = new XYZ(position.EastWest, position.NorthSouth, position.Elevation); return t; }
    }

    public class RevitLinkType : ElementType { }

    public class RevitLinkInstance : Element
    {
        public Document GetLinkDocument() => null;
        public Transform GetTotalTransform() => Transform.Identity;
    }

    public class ImportInstance : Element
    {
        public bool IsLinked { get; internal set; }
    }

    public class Toposolid : HostObject
    {
        public static Toposolid Create(Document document, IList<XYZ> points, ElementId toposolidTypeId, ElementId levelId) => throw new NotImplementedException("stand-in: Toposolid.Create");
        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId toposolidTypeId, ElementId levelId) => throw new NotImplementedException("stand-in: Toposolid.Create");
        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, IList<XYZ> points, ElementId toposolidTypeId, ElementId levelId) => throw new NotImplementedException("stand-in: Toposolid.Create");
        /// <summary>Reached by reflection.</summary>
        public Toposolid CreateSubDivision(Document document, IList<CurveLoop> curveLoops) => throw new NotImplementedException("stand-in: Toposolid.CreateSubDivision");
        public SlabShapeEditor GetSlabShapeEditor() => throw new NotImplementedException("stand-in: Toposolid.GetSlabShapeEditor");
    }

    public class ToposolidType : HostObjAttributes { }

    /// <summary>Reached by reflection (Create, IsValidBoundary, SetBoundary, Area, IsClosedLoop).</summary>
    public class PropertyLine : Element
    {
        public static PropertyLine Create(Document document, IList<CurveLoop> curveLoops) => throw new NotImplementedException("stand-in: PropertyLine.Create");
        public static bool IsValidBoundary(IList<CurveLoop> curveLoops) => throw new NotImplementedException("stand-in: PropertyLine.IsValidBoundary");
        public void SetBoundary(IList<CurveLoop> curveLoops) => throw new NotImplementedException("stand-in: PropertyLine.SetBoundary");
        public double Area => throw new NotImplementedException("stand-in: PropertyLine.Area");
        public bool IsClosedLoop() => throw new NotImplementedException("stand-in: PropertyLine.IsClosedLoop");
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation) => MoveElements(document, new[] { elementId }, translation);
        public static void MoveElements(Document document, ICollection<ElementId> elementIds, XYZ translation)
        {
            foreach (var element in Resolve(document, elementIds))
                if (element.location == null || !element.location.Move(translation)) throw new Exceptions.ArgumentException("Element " + element.Id + " cannot be moved.");
        }
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle) => RotateElements(document, new[] { elementId }, axis, angle);
        public static void RotateElements(Document document, ICollection<ElementId> elementIds, Line axis, double angle)
        {
            foreach (var element in Resolve(document, elementIds))
                if (element.location == null || !element.location.Rotate(axis, angle)) throw new Exceptions.ArgumentException("Element " + element.Id + " cannot be rotated.");
        }
        /// <summary>Copies the element (fields, parameters and location) and moves the copy.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementId, XYZ translation)
        {
            var source = Resolve(document, new[] { elementId }).Single();
            var copy = (Element)ModelSnapshotClone(source);
            document.Add(copy);
            copy.UniqueId = Guid.NewGuid().ToString();
            copy.parameters = source.parameters.Select(p => { var c = (Parameter)((IStateful)p).CloneState(); return new Parameter(copy, p.Definition.Name, p.StorageType, p.BuiltIn, p.IsReadOnly, p.Definition.Spec) { value = c.value }; }).ToList();
            if (source.location != null) copy.Place((Location)((IStateful)source.location).CloneState()).location.Move(translation);
            return new List<ElementId> { copy.Id };
        }
        private static object ModelSnapshotClone(Element element)
        {
            var clone = (Element)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(element, null);
            foreach (var field in typeof(Element).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Where(f => f.FieldType != typeof(Location)))
                field.SetValue(clone, ModelSnapshot.Copy(field.GetValue(element)));
            return clone;
        }
        private static IEnumerable<Element> Resolve(Document document, ICollection<ElementId> ids)
        {
            document.RequireTransaction();
            var elements = ids.Select(document.GetElement).ToList();
            if (elements.Any(e => e == null)) throw new Exceptions.ArgumentException("One or more element ids do not exist in the document.");
            if (elements.Any(e => e.Pinned)) throw new Exceptions.ArgumentException("Pinned elements cannot be moved.");
            return elements;
        }
    }

    public static class AdaptiveComponentInstanceUtils
    {
        public static bool IsAdaptiveFamilySymbol(FamilySymbol symbol) => symbol?.Family?.isAdaptive == true;
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol symbol) => throw new NotImplementedException("stand-in: AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance");
        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance instance) => throw new NotImplementedException("stand-in: AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds");
    }

    public class ReferencePoint : Element
    {
        public XYZ Position { get => (location as LocationPoint)?.Point; set => ((LocationPoint)location).Point = value; }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject hostObject) => throw new NotImplementedException("stand-in: HostObjectUtils.GetTopFaces");
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => throw new NotImplementedException("stand-in: HostObjectUtils.GetBottomFaces");
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) => throw new NotImplementedException("stand-in: HostObjectUtils.GetSideFaces");
    }

    public enum ShellLayerType { Exterior, Interior }

    /// <summary>The stand-in joins no geometry, so no element has joined elements.</summary>
    public static class JoinGeometryUtils
    {
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>();
        public static bool AreElementsJoined(Document document, Element first, Element second) => false;
    }
}

namespace Autodesk.Revit.DB
{
    public class Area : SpatialElement
    {
        public AreaScheme AreaScheme => throw new NotImplementedException("stand-in: Area.AreaScheme");
    }
}
