// Stand-in for the Revit API (Autodesk.Revit.DB.Architecture): rooms and stairs.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal double unboundedHeight = 8;
        internal XYZ point;
        public double UnboundedHeight { get => unboundedHeight; set { Touch(); unboundedHeight = value; } }
        public double Volume => Area * unboundedHeight;
        public double BaseOffset => 0;
        public bool IsPointInRoom(XYZ point) =>
            InBoundary(point) && point.Z >= (Level?.Elevation ?? 0) - 1e-6 && point.Z <= (Level?.Elevation ?? 0) + unboundedHeight + 1e-6;
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Area", BuiltInParameter.ROOM_AREA, () => Area, SpecTypeId.Area);
            yield return Computed("Perimeter", BuiltInParameter.ROOM_PERIMETER, () => Perimeter, SpecTypeId.Length);
            yield return Computed("Volume", BuiltInParameter.ROOM_VOLUME, () => Volume, SpecTypeId.Volume);
        }
    }

    public enum StairsRunJustification { Left, Center, Right, LeftExterior, RightExterior }

    public class Stairs : Element { }

    public class StairsRun : Element
    {
        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification) => throw new NotImplementedException("stand-in: StairsRun.CreateStraightRun");
        public double ActualRunWidth { get; set; }
    }

    public class StairsEditScope : IDisposable
    {
        public StairsEditScope(Document document, string transactionName) { }
        public bool IsActive => throw new NotImplementedException("stand-in: StairsEditScope.IsActive");
        public ElementId Start(ElementId baseLevelId, ElementId topLevelId) => throw new NotImplementedException("stand-in: StairsEditScope.Start");
        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor) => throw new NotImplementedException("stand-in: StairsEditScope.Commit");
        public void Cancel() => throw new NotImplementedException("stand-in: StairsEditScope.Cancel");
        public void Dispose() { }
    }
}
