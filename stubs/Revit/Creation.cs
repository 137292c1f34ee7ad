// Stand-in for the Revit API (Autodesk.Revit.Creation): the document's and the family
// document's item factories.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase
    {
        internal readonly DB.Document document;
        internal ItemFactoryBase(DB.Document document) { this.document = document; }

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            if (bubbleEnd.IsAlmostEqualTo(freeEnd)) throw new Exceptions.ArgumentException("The bubble end and the free end coincide.");
            var plane = document.Add(new ReferencePlane { bubbleEnd = bubbleEnd, freeEnd = freeEnd, cutVector = cutVec }, BuiltInCategory.OST_CLines);
            plane.Name = "Reference Plane";
            return plane;
        }

        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var curve = document.Add(new ModelCurve { SketchPlane = sketchPlane, Name = "Model Lines" }, BuiltInCategory.OST_Lines);
            curve.location = new LocationCurve(geometryCurve) { owner = curve };
            return curve;
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view is View3D) throw new Exceptions.ArgumentException("Detail curves cannot be drawn in a 3D view.");
            var curve = document.Add(new DetailLine { ownerViewId = view.Id, Name = "Detail Lines" }, BuiltInCategory.OST_Lines);
            curve.location = new LocationCurve(geometryCurve) { owner = curve };
            return curve;
        }

        /// <summary>A linear dimension owned by the view; with two references its value is their distance measured along the line.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Create(document, view, line, references.Cast<Reference>());

        /// <summary>Aligns the second reference to the first; a face of an extrusion moves onto the plane.</summary>
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2)
        {
            var alignment = Dimension.Create(document, view, Line.CreateBound(XYZ.Zero, XYZ.BasisX), new[] { reference1, reference2 });
            alignment.Name = "Alignment";
            if (reference2.Geometry is Face face && document.GetElement(reference2.ElementId) is Extrusion extrusion)
            {
                alignment.alignedFace = extrusion.FaceIndex(face);
                var plane = document.GetElement(reference1.ElementId);
                extrusion.MoveFace(alignment.alignedFace, Dimension.PointOn(plane), plane is ReferencePlane p ? p.Normal : XYZ.BasisZ);
            }
            return alignment;
        }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) => throw new NotImplementedException("stand-in: Creation.Document.NewFamilyInstance(point)");
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) => throw new NotImplementedException("stand-in: Creation.Document.NewFamilyInstance(point, level)");
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) => throw new NotImplementedException("stand-in: Creation.Document.NewFamilyInstance(point, host)");
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) => throw new NotImplementedException("stand-in: Creation.Document.NewFamilyInstance(point, host, level)");
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) => throw new NotImplementedException("stand-in: Creation.Document.NewFamilyInstance(curve)");
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping) => throw new NotImplementedException("stand-in: Creation.Document.NewFootPrintRoof");
        public Room NewRoom(Level level, UV point) => throw new NotImplementedException("stand-in: Creation.Document.NewRoom");
        public DB.Mechanical.Space NewSpace(Level level, UV point) => throw new NotImplementedException("stand-in: Creation.Document.NewSpace");
        public Area NewArea(ViewPlan areaView, UV point) => throw new NotImplementedException("stand-in: Creation.Document.NewArea");
        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) => throw new NotImplementedException("stand-in: Creation.Document.NewRoomBoundaryLines");
        public ModelCurveArray NewSpaceBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) => throw new NotImplementedException("stand-in: Creation.Document.NewSpaceBoundaryLines");
        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView) => throw new NotImplementedException("stand-in: Creation.Document.NewAreaBoundaryLine");
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) => throw new NotImplementedException("stand-in: Creation.Document.NewOpening(wall)");
        public Opening NewOpening(Element famInstElement, CurveArray profile, bool cutPerpendicularToFace) => throw new NotImplementedException("stand-in: Creation.Document.NewOpening(host)");
        /// <summary>A tag of the room at the point of the plan view, owned by the view and going with the room.</summary>
        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId)
        {
            if (document.GetElement(roomId?.HostElementId) is not Room room) throw new Exceptions.ArgumentException("roomId is not a room.");
            if (document.GetElement(viewId) is not ViewPlan { IsTemplate: false } view) throw new Exceptions.ArgumentException("viewId is not a plan view.");
            var tag = document.Add(new RoomTag { ownerViewId = view.Id, hostId = room.Id, Name = "Room Tag" }, BuiltInCategory.OST_Tags);
            return tag.Place(new LocationPoint(new XYZ(point.U, point.V, room.Level?.Elevation ?? 0)));
        }
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => MEPFitting.Create(document, "Elbow", connector1, connector2);
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => MEPFitting.Create(document, "Tee", connector1, connector2, connector3);
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => MEPFitting.Create(document, "Transition", connector1, connector2);
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => MEPFitting.Create(document, "Union", connector1, connector2);
    }

    public class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document document) : base(document) { }
        /// <summary>The profile's loops (outer first, made counter-clockwise) extruded from the sketch plane to end.</summary>
        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
        {
            if (profile == null || profile.IsEmpty || Math.Abs(end) < 1e-9) throw new Exceptions.ArgumentException("The extrusion needs a profile and a non-zero end.");
            var loops = profile.Cast<CurveArray>().Select(loop => loop.Cast<Curve>().Select(c => c.GetEndPoint(0)).ToArray()).ToList();
            double Signed(XYZ[] p) => Enumerable.Range(0, p.Length).Sum(i => p[i].X * p[(i + 1) % p.Length].Y - p[(i + 1) % p.Length].X * p[i].Y);
            if (loops.Any(l => l.Length < 3 || Math.Abs(Signed(l)) < 1e-12)) throw new Exceptions.ArgumentException("Each profile loop must enclose an area.");
            if (Signed(loops[0]) < 0) loops[0] = loops[0].Reverse().ToArray();
            var extrusion = document.Add(new Extrusion { Name = "Extrusion", IsSolid = isSolid, sketchZ = sketchPlane.GetPlane().Origin.Z, profile = loops },
                document.OwnerFamily?.familyCategory ?? BuiltInCategory.OST_GenericModel);
            extrusion.EndOffset = end;
            return extrusion;
        }
    }
}
