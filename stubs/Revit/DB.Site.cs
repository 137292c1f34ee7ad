// Stand-in for the Revit API (Autodesk.Revit.DB): toposolids, slab shape editing and property lines
// (the latter reached by reflection).

namespace Autodesk.Revit.DB
{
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

    public class Toposolid : HostObject
    {
        public static Toposolid Create(Document document, IList<XYZ> points, ElementId toposolidTypeId, ElementId levelId) => throw new NotImplementedException("stand-in: Toposolid.Create");
        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId toposolidTypeId, ElementId levelId) => throw new NotImplementedException("stand-in: Toposolid.Create");
        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, IList<XYZ> points, ElementId toposolidTypeId, ElementId levelId) => throw new NotImplementedException("stand-in: Toposolid.Create");
        /// <summary>Reached by reflection.</summary>
        public Toposolid CreateSubDivision(Document document, IList<CurveLoop> curveLoops) => throw new NotImplementedException("stand-in: Toposolid.CreateSubDivision");
        /// <summary>Reached by reflection: the typed form.</summary>
        public Toposolid CreateSubDivision(Document document, ElementId toposolidTypeId, IList<CurveLoop> curveLoops) => throw new NotImplementedException("stand-in: Toposolid.CreateSubDivision(typed)");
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
}
