// Stand-in for the Revit API (Autodesk.Revit.DB.Architecture): rooms and stairs. Stairs are made in
// a StairsEditScope (a transaction group the runs are added in); its commit checks each run is long
// enough for the treads the rise between the levels needs.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal double unboundedHeight = 8;
        public double UnboundedHeight { get => unboundedHeight; set { Touch(); unboundedHeight = value; } }
        /// <summary>
        /// Area times unbounded height in this stub, unlike Revit, which gives the volume from the
        /// room's computed 3D shape, and 0 while volume computation is off.
        /// </summary>
        public double Volume => Area * unboundedHeight;
        /// <summary>
        /// Always 0 in this stub, unlike Revit, where it reads the room's base offset.
        /// </summary>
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

    /// <summary>Stairs between a base and a top level; their extent is their runs'.</summary>
    public class Stairs : Element
    {
        /// <summary>
        /// Fixed limits in this stub, unlike Revit, where the stairs type sets the maximum riser
        /// height and the minimum tread depth.
        /// </summary>
        internal const double MaxRiser = 180 / 304.8, MinTread = 280 / 304.8;
        internal ElementId topLevelId = ElementId.InvalidElementId;
        internal bool editing;
        internal double Height => ((Document.GetElement(topLevelId) as Level)?.Elevation ?? 0) - ((Document.GetElement(LevelId) as Level)?.Elevation ?? 0);
        internal int Risers => (int)Math.Ceiling(Height / MaxRiser - 1e-9);
        internal IEnumerable<StairsRun> Runs => Document.elements.Values.OfType<StairsRun>().Where(r => r.hostId == Id);
        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Actual Riser Height", BuiltInParameter.INVALID, () => Risers == 0 ? 0 : Height / Risers, SpecTypeId.Length);
            yield return new Parameter(this, "Actual Number of Risers", StorageType.Integer, BuiltInParameter.INVALID, true, SpecTypeId.Number) { getter = () => Risers };
        }
        internal override IEnumerable<XYZ> GeometryPoints() => Runs.SelectMany(r => r.GeometryPoints());
    }

    public class StairsRun : Element
    {
        private double width = 1000 / 304.8;
        public double ActualRunWidth { get => width; set { if (value <= 0) throw new Exceptions.ArgumentOutOfRangeException("The run width must be positive."); Touch(); width = value; } }
        internal Line Path => (Line)((LocationCurve)location).Curve;

        public static StairsRun CreateStraightRun(Document document, ElementId stairsId, Line locationPath, StairsRunJustification justification)
        {
            if (document.GetElement(stairsId) is not Stairs stairs || !stairs.editing)
                throw new Exceptions.ArgumentException("stairsId is not stairs in an active stairs edit scope.");
            var run = document.Add(new StairsRun { hostId = stairsId, LevelId = stairs.LevelId, Name = "Run" }, BuiltInCategory.OST_StairsRuns);
            var side = XYZ.BasisZ.CrossProduct(locationPath.Direction) * (run.width / 2);
            // The path is the run's left or right edge when so justified; the run stores its center line.
            var shift = justification is StairsRunJustification.Left or StairsRunJustification.LeftExterior ? -side : justification is StairsRunJustification.Right or StairsRunJustification.RightExterior ? side : XYZ.Zero;
            run.Place(new LocationCurve(Line.CreateBound(locationPath.GetEndPoint(0) + shift, locationPath.GetEndPoint(1) + shift)));
            return run;
        }

        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Actual Run Length", BuiltInParameter.CURVE_ELEM_LENGTH, () => Path.Length, SpecTypeId.Length);
            yield return Computed("Actual Run Width", BuiltInParameter.INVALID, () => width, SpecTypeId.Length);
        }

        internal override IEnumerable<XYZ> GeometryPoints()
        {
            var stairs = Document.GetElement(hostId) as Stairs;
            var side = XYZ.BasisZ.CrossProduct(Path.Direction) * (width / 2);
            var rise = stairs?.Height ?? 0;
            foreach (var end in new[] { 0, 1 })
                foreach (var p in new[] { Path.GetEndPoint(end) + side, Path.GetEndPoint(end) - side })
                    yield return new XYZ(p.X, p.Y, p.Z + end * rise);
        }
    }

    public class StairsEditScope : IDisposable
    {
        private readonly Document document;
        private readonly TransactionGroup group;
        private ElementId stairsId = ElementId.InvalidElementId;
        public StairsEditScope(Document document, string transactionName) { this.document = document; group = new TransactionGroup(document, transactionName); }
        public bool IsActive => group.HasStarted();

        /// <summary>Starts the scope and makes new stairs between the two levels; runs are added in transactions inside it.</summary>
        public ElementId Start(ElementId baseLevelId, ElementId topLevelId)
        {
            if (document.GetElement(baseLevelId) is not Level baseLevel || document.GetElement(topLevelId) is not Level topLevel || topLevel.Elevation <= baseLevel.Elevation)
                throw new Exceptions.ArgumentException("The stairs need a base level below a top level.");
            group.Start();
            using var transaction = new Transaction(document, "Create stairs");
            transaction.Start();
            var stairs = document.Add(new Stairs { LevelId = baseLevelId, topLevelId = topLevelId, Name = "Stairs" }, BuiltInCategory.OST_Stairs);
            stairs.AddParameter("Base Level", StorageType.ElementId, baseLevelId, BuiltInParameter.INVALID, true);
            stairs.AddParameter("Top Level", StorageType.ElementId, topLevelId, BuiltInParameter.INVALID, true);
            transaction.Commit();
            stairs.editing = true;
            return stairsId = stairs.Id;
        }

        /// <summary>Checks the stairs: an error (no run, or a run too short for its treads) rolls the whole scope back.</summary>
        public TransactionStatus Commit(IFailuresPreprocessor failuresPreprocessor)
        {
            if (!IsActive) throw new Exceptions.InvalidOperationException("The stairs edit scope is not active.");
            var stairs = (Stairs)document.GetElement(stairsId);
            stairs.editing = false;
            var failures = new List<FailureMessage>();
            var runs = stairs.Runs.ToList();
            var needed = (stairs.Risers - 1) * Stairs.MinTread;
            if (runs.Count == 0) failures.Add(new FailureMessage(FailureSeverity.Error, "The stairs have no runs.", new[] { stairsId }));
            else if (runs.Sum(r => r.Path.Length) < needed - 1e-6)
                failures.Add(new FailureMessage(FailureSeverity.Error, $"The stair runs are too short: {stairs.Risers} risers need {needed * 304.8:0} mm of run.", runs.Select(r => r.Id).ToArray()));
            var accessor = new FailuresAccessor(document, failures);
            if (failures.Count > 0) failuresPreprocessor?.PreprocessFailures(accessor);
            if (accessor.Remaining.Any(f => f.GetSeverity() != FailureSeverity.Warning)) return group.RollBack();
            return group.Assimilate();
        }

        public void Cancel() => group.RollBack();
        public void Dispose() { if (IsActive) Cancel(); }
    }
}
