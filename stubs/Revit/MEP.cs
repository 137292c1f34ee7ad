// Stand-in for the Revit API: MEP curves and their connectors (Autodesk.Revit.DB), pipes
// (Plumbing), ducts and spaces (Mechanical), conduits and cable trays (Electrical).
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorType { Invalid, End, Curve, Physical, Logical }

    public class Connector
    {
        internal readonly HashSet<Connector> connected = new();
        internal Connector(Element owner, int id, XYZ origin, Domain domain) { Owner = owner; Id = id; Origin = origin; Domain = domain; }
        public Element Owner { get; }
        public int Id { get; }
        public XYZ Origin { get; internal set; }
        public Domain Domain { get; }
        public ConnectorType ConnectorType => ConnectorType.End;
        public bool IsConnected => connected.Count > 0;
        public ConnectorSet AllRefs => new ConnectorSet(connected);
        public void ConnectTo(Connector connector) => throw new NotImplementedException("stand-in: Connector.ConnectTo");
        public bool IsConnectedTo(Connector connector) => connected.Contains(connector);
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> items;
        internal ConnectorSet(IEnumerable<Connector> connectors) { items = connectors.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> connectors = new();
        public ConnectorSet Connectors => new ConnectorSet(connectors);
        public Element Owner { get; internal set; }
    }

    public class MEPModel
    {
        public ConnectorManager ConnectorManager { get; internal set; }
    }

    public class MEPCurve : HostObject
    {
        public ConnectorManager ConnectorManager { get; internal set; }
        public double Diameter { get; internal set; }
        public MEPSystem MEPSystem => null;
    }

    public class MEPCurveType : ElementType { }
    public class MEPSystem : Element { }
    public class MEPSystemType : ElementType { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeType : MEPCurveType { }
    public class PipingSystemType : MEPSystemType { }
    public class Pipe : MEPCurve
    {
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) => throw new NotImplementedException("stand-in: Pipe.Create");
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class DuctType : MEPCurveType { }
    public class MechanicalSystemType : MEPSystemType { }
    public class Duct : MEPCurve
    {
        public static Duct Create(Document document, ElementId mechanicalSystemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint) => throw new NotImplementedException("stand-in: Duct.Create");
    }
    public class Space : SpatialElement { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public class ConduitType : MEPCurveType { }
    public class CableTrayType : MEPCurveType { }
    public class Conduit : MEPCurve
    {
        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) => throw new NotImplementedException("stand-in: Conduit.Create");
    }
    public class CableTray : MEPCurve
    {
        public static CableTray Create(Document document, ElementId cableTrayTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) => throw new NotImplementedException("stand-in: CableTray.Create");
    }
}
