// Stand-in for the Revit API: MEP curves and their connectors (Autodesk.Revit.DB), pipes
// (Plumbing), ducts and spaces (Mechanical), conduits and cable trays (Electrical).
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorType { Invalid, End, Curve, Physical, Logical }

    /// <summary>An end of an MEP curve or fitting. Its links name the other connectors by (element id, connector id),
    /// so a rolled-back transaction restores them with the manager that holds them.</summary>
    public class Connector
    {
        internal List<(long Element, int Connector)> links = new();
        private readonly XYZ origin;
        internal Connector(Element owner, int id, XYZ origin, Domain domain) { Owner = owner; Id = id; this.origin = origin; Domain = domain; }
        public Element Owner { get; }
        public int Id { get; }
        /// <summary>A curve's connector sits on its end (0 or 1) wherever the curve is now.</summary>
        public XYZ Origin => Owner is MEPCurve && Owner.Location is LocationCurve curve ? curve.Curve.GetEndPoint(Id) : origin;
        public Domain Domain { get; }
        /// <summary>
        /// Fixed at End for every connector in this stub, whereas Revit reports each connector's
        /// own type.
        /// </summary>
        public ConnectorType ConnectorType => ConnectorType.End;
        public bool IsConnected => links.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(links.Select(Resolve).Where(c => c != null));
        public bool IsConnectedTo(Connector connector) => connector != null && links.Contains((connector.Owner.Id.Value, connector.Id));

        public void ConnectTo(Connector connector)
        {
            Owner.Document.RequireTransaction();
            if (connector == null || connector.Owner == Owner) throw new Exceptions.ArgumentException("A connector cannot be connected to its own element.");
            if (connector.Domain != Domain) throw new Exceptions.ArgumentException("The connectors belong to different MEP domains.");
            if (IsConnectedTo(connector)) throw new Exceptions.InvalidOperationException("The connectors are already connected.");
            Owner.Touch(); connector.Owner.Touch();
            links.Add((connector.Owner.Id.Value, connector.Id));
            connector.links.Add((Owner.Id.Value, Id));
        }

        private Connector Resolve((long Element, int Connector) link) =>
            Owner.Document.GetElement(new ElementId(link.Element)) switch
            {
                MEPCurve curve => curve.ConnectorManager.connectors.FirstOrDefault(c => c.Id == link.Connector),
                FamilyInstance { MEPModel: { } model } => model.ConnectorManager.connectors.FirstOrDefault(c => c.Id == link.Connector),
                _ => null,
            };

        internal Connector Copy() { var copy = (Connector)MemberwiseClone(); copy.links = links.ToList(); return copy; }
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> items;
        internal ConnectorSet(IEnumerable<Connector> connectors) { items = connectors.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ConnectorManager : IStateful
    {
        internal List<Connector> connectors = new();
        internal ConnectorManager(Element owner, Domain domain, params XYZ[] origins)
        {
            Owner = owner;
            for (int i = 0; i < origins.Length; i++) connectors.Add(new Connector(owner, i, origins[i], domain));
        }
        public ConnectorSet Connectors => new ConnectorSet(connectors);
        public Element Owner { get; internal set; }
        object IStateful.CloneState() { var copy = (ConnectorManager)MemberwiseClone(); copy.connectors = connectors.Select(c => c.Copy()).ToList(); return copy; }
    }

    public class MEPModel : IStateful
    {
        public ConnectorManager ConnectorManager { get; internal set; }
        object IStateful.CloneState() => new MEPModel { ConnectorManager = (ConnectorManager)((IStateful)ConnectorManager)?.CloneState() };
    }

    public class MEPCurve : HostObject
    {
        public ConnectorManager ConnectorManager { get; internal set; }
        public double Diameter { get; internal set; }
        /// <summary>
        /// Always null in this stub, even for a pipe or duct created with a system type, whereas
        /// Revit returns the system the curve belongs to when it has one.
        /// </summary>
        public MEPSystem MEPSystem => null;
        internal ElementId systemTypeId = ElementId.InvalidElementId;

        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Length", BuiltInParameter.CURVE_ELEM_LENGTH, () => ((LocationCurve)location).Curve.Length, SpecTypeId.Length);
        }

        /// <summary>Stores a straight curve of the given type between the points, with a connector at each end.</summary>
        internal static T Make<T>(Document document, T curve, BuiltInCategory category, Domain domain, ElementId typeId, ElementId systemTypeId, ElementId levelId, XYZ start, XYZ end)
            where T : MEPCurve
        {
            if (document.GetElement(typeId) is not MEPCurveType type || !IsTypeFor(curve, type)) throw new Exceptions.ArgumentException("The type id is not a " + typeof(T).Name.ToLowerInvariant() + " type.");
            if (document.GetElement(levelId) is not Level) throw new Exceptions.ArgumentException("levelId is not a level.");
            if (start.DistanceTo(end) < document.Application.ShortCurveTolerance) throw new Exceptions.ArgumentException("The points are too close to make a " + typeof(T).Name.ToLowerInvariant() + ".");
            document.Add(curve, category).Place(new LocationCurve(Line.CreateBound(start, end)));
            curve.typeId = typeId;
            curve.LevelId = levelId;
            curve.systemTypeId = systemTypeId ?? ElementId.InvalidElementId;
            curve.Diameter = type.size;
            curve.Name = type.Name;
            curve.ConnectorManager = new ConnectorManager(curve, domain, start, end);
            return curve;
        }

        private static bool IsTypeFor(MEPCurve curve, MEPCurveType type) => (curve, type) switch
        {
            (Plumbing.Pipe, Plumbing.PipeType) or (Mechanical.Duct, Mechanical.DuctType) => true,
            (Electrical.Conduit, Electrical.ConduitType) or (Electrical.CableTray, Electrical.CableTrayType) => true,
            _ => false,
        };

        internal static ElementId SystemOf<TSystem>(Document document, ElementId systemTypeId) where TSystem : MEPSystemType =>
            document.GetElement(systemTypeId) is TSystem ? systemTypeId : throw new Exceptions.ArgumentException("The system type id is not a " + typeof(TSystem).Name + ".");
    }

    public class MEPCurveType : ElementType
    {
        /// <summary>The nominal size new curves of this type take (diameter or width, feet).</summary>
        internal double size;
    }
    public class MEPSystem : Element { }
    public class MEPSystemType : ElementType { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType { }
    public class PipingSystemType : MEPSystemType { }
    public class Pipe : MEPCurve
    {
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make(document, new Pipe(), BuiltInCategory.OST_PipeCurves, Domain.DomainPiping, pipeTypeId, SystemOf<PipingSystemType>(document, systemTypeId), levelId, startPoint, endPoint);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : MEPCurveType { }
    public class MechanicalSystemType : MEPSystemType { }
    public class Duct : MEPCurve
    {
        public static Duct Create(Document document, ElementId mechanicalSystemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) =>
            Make(document, new Duct(), BuiltInCategory.OST_DuctCurves, Domain.DomainHvac, ductTypeId, SystemOf<MechanicalSystemType>(document, mechanicalSystemTypeId), levelId, startPoint, endPoint);
    }
    public class Space : SpatialElement { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : MEPCurveType { }
    public class CableTrayType : MEPCurveType { }
    public class Conduit : MEPCurve
    {
        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Make(document, new Conduit(), BuiltInCategory.OST_Conduit, Domain.DomainCableTrayConduit, conduitTypeId, null, levelId, startPoint, endPoint);
    }
    public class CableTray : MEPCurve
    {
        public static CableTray Create(Document document, ElementId cableTrayTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Make(document, new CableTray(), BuiltInCategory.OST_CableTray, Domain.DomainCableTrayConduit, cableTrayTypeId, null, levelId, startPoint, endPoint);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Fittings (Creation.Document.NewElbowFitting ...): a family instance whose connectors sit on, and are
    /// connected to, the curve connectors it joins.</summary>
    internal static class MEPFitting
    {
        internal static FamilyInstance Create(Document document, string kind, params Connector[] joined)
        {
            document.RequireTransaction();
            if (joined.Any(c => c == null) || joined.Select(c => c.Owner.Id).Distinct().Count() != joined.Length)
                throw new Exceptions.ArgumentException("A fitting joins connectors of different elements.");
            if (joined.Any(c => c.IsConnected)) throw new Exceptions.ArgumentException("A fitting joins unconnected connectors only.");
            if (joined.Select(c => c.Domain).Distinct().Count() != 1) throw new Exceptions.ArgumentException("The connectors belong to different MEP domains.");
            var category = joined[0].Owner switch
            {
                Plumbing.Pipe => BuiltInCategory.OST_PipeFitting, Mechanical.Duct => BuiltInCategory.OST_DuctFitting,
                Electrical.Conduit => BuiltInCategory.OST_ConduitFitting, _ => BuiltInCategory.OST_CableTrayFitting,
            };
            var centre = joined.Aggregate(XYZ.Zero, (sum, c) => sum + c.Origin) / joined.Length;
            var fitting = document.Add(new FamilyInstance { Name = kind, LevelId = joined[0].Owner.LevelId }, category).Place(new LocationPoint(centre));
            fitting.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager(fitting, joined[0].Domain, joined.Select(c => c.Origin).ToArray()) };
            for (int i = 0; i < joined.Length; i++) fitting.MEPModel.ConnectorManager.connectors[i].ConnectTo(joined[i]);
            return fitting;
        }
    }
}
