// Stand-in for the Revit API (Autodesk.Revit.DB): model elements (levels, grids, planes, model curves,
// families and instances, groups, locations, site points, links) and the utilities that move, rotate
// and copy them.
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
            // In this stub, any other element whose location curve has either end within 1e-6 of
            // this end is counted. In Revit, only elements actually joined at that end are
            // returned.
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
        /// <summary>
        /// Always false in this stub, with no setter, unlike Revit, where the flag can be read and
        /// set to tell reference lines from ordinary model lines in a family.
        /// </summary>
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
    public enum FamilyPlacementType { Invalid = -1, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, WorkPlaneBased, CurveBased, ViewBased, Adaptive }

    public partial class Family : Element
    {
        internal BuiltInCategory familyCategory;
        internal bool isAdaptive;
        internal int adaptivePoints;
        public Category FamilyCategory => Document?.Settings.Categories.Find(familyCategory);
        /// <summary>
        /// Fixed values in this stub: every family counts as editable and none as in-place, whereas
        /// Revit reports these per family.
        /// </summary>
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
        public override string Name { get => Document?.GetElement(typeId) is FamilySymbol symbol ? symbol.Name : base.Name; set => base.Name = value; }
        public Element Host => Document.GetElement(hostId);
        public StructuralType StructuralType { get; internal set; }
        public bool FacingFlipped { get; internal set; }
        public bool HandFlipped { get; internal set; }
        /// <summary>
        /// In this stub, flipping is allowed whenever the instance has a host. Revit instead asks
        /// whether the family defines facing or hand flip controls.
        /// </summary>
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

        /// <summary>An adaptive instance spans its placement points; others the type's width and height about their location or across their line (a column up to its top level).</summary>
        internal override IEnumerable<XYZ> GeometryPoints()
        {
            var adaptive = Document.elements.Values.OfType<ReferencePoint>().Where(p => p.hostId == Id).Select(p => p.Position).ToList();
            if (adaptive.Count > 0 || location == null) return adaptive;
            double half = (Symbol?.Get(BuiltInParameter.FAMILY_WIDTH_PARAM) ?? 0) / 2, height = Symbol?.Get(BuiltInParameter.FAMILY_HEIGHT_PARAM) ?? 0;
            if (location is LocationCurve curve)
            {
                var line = curve.Curve.Tessellate();
                return line.SelectMany((p, i) =>
                {
                    var across = XYZ.BasisZ.CrossProduct(line[Math.Min(i + 1, line.Count - 1)] - line[Math.Max(i - 1, 0)]).Normalize() * half;
                    return new[] { p + across, p - across }.SelectMany(q => new[] { q, new XYZ(q.X, q.Y, q.Z - height) });
                });
            }
            var point = ((LocationPoint)location).Point;
            if (Document.GetElement(LookupParameter("Top Level")?.AsElementId()) is Level top) height = top.Elevation - point.Z;
            return new[] { -1, 1 }.SelectMany(sx => new[] { -1, 1 }.Select(sy => point + HandOrientation * (sx * half) + FacingOrientation * (sy * half)))
                .SelectMany(p => new[] { p, new XYZ(p.X, p.Y, p.Z + height) });
        }
    }

    public class Group : Element
    {
        internal List<ElementId> members = new();
        public IList<ElementId> GetMemberIds() => members.ToList();
    }

    public class BasePoint : Element
    {
        internal BasePoint(bool shared) { IsShared = shared; }
        public bool IsShared { get; }
        internal XYZ position = XYZ.Zero;
        public XYZ Position => position;
        /// <summary>
        /// In this stub, this is the same point as Position. In Revit, it is given in shared
        /// coordinates, so it differs once the project location is offset or rotated.
        /// </summary>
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
        /// <summary>
        /// Always null in this stub. Revit returns the linked document whenever the link is loaded.
        /// </summary>
        public Document GetLinkDocument() => null;
        /// <summary>
        /// Always the identity transform in this stub, whereas Revit gives the link's actual
        /// placement transform.
        /// </summary>
        public Transform GetTotalTransform() => Transform.Identity;
    }

    public partial class ImportInstance : Element
    {
        public bool IsLinked { get; internal set; }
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
        /// <summary>An instance of an active adaptive type with its family's placement points (hosted reference points), laid out along X.</summary>
        public static FamilyInstance CreateAdaptiveComponentInstance(Document document, FamilySymbol symbol)
        {
            if (!IsAdaptiveFamilySymbol(symbol) || !symbol.IsActive) throw new Exceptions.ArgumentException("symbol is not an active adaptive family type.");
            var instance = document.Add(new FamilyInstance { typeId = symbol.Id, Name = symbol.Name }, symbol.categoryId);
            for (int i = 0; i < symbol.Family.adaptivePoints; i++)
                document.Add(new ReferencePoint { hostId = instance.Id, Name = "Adaptive Point " + (i + 1) }).Place(new LocationPoint(new XYZ(i, 0, 0)));
            return instance;
        }
        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance instance) =>
            instance.Document.elements.Values.OfType<ReferencePoint>().Where(p => p.hostId == instance.Id).OrderBy(p => p.Id.Value).Select(p => p.Id).ToList();
    }

    public class ReferencePoint : Element
    {
        public XYZ Position { get => (location as LocationPoint)?.Point; set => ((LocationPoint)location).Point = value; }
    }

    public static class JoinGeometryUtils
    {
        /// <summary>
        /// In this stub, no element is ever joined: this call always returns an empty list and
        /// AreElementsJoined always returns false. Revit reports the geometry joins that exist in
        /// the model.
        /// </summary>
        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) => new List<ElementId>();
        public static bool AreElementsJoined(Document document, Element first, Element second) => false;
    }
}
