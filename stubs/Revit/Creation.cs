// Stand-in for the Revit API (Autodesk.Revit.Creation): the document's and the family
// document's item factories - family instances (at a point, in a host, along a curve), footprint
// roofs, rooms, spaces and areas with their boundary lines, and openings.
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
            // Unlike Revit, this stub never checks that the curve lies in the sketch plane; Revit
            // throws an ArgumentException when it does not.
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

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Instance(symbol, new LocationPoint(location), null, null, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Instance(symbol, new LocationPoint(location), level, null, structuralType);
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            NewFamilyInstance(location, symbol, host, document.GetElement(host?.LevelId) as Level, structuralType);

        /// <summary>Hosts the instance in the element; in a wall it sits on the wall's line at the point, facing along the wall.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (host?.Document != document) throw new Exceptions.ArgumentException("host is not an element of this document.");
            if (host is not Wall wall) return Instance(symbol, new LocationPoint(location), level, host, structuralType);
            var start = wall.Curve.GetEndPoint(0);
            var onLine = wall.Curve.Project(new XYZ(location.X, location.Y, start.Z));
            if (onLine.Distance > wall.Width / 2 + 1e-3 || location.Z < wall.BaseZ - 1e-6 || location.Z > wall.BaseZ + wall.Height + 1e-6)
                throw new Exceptions.ArgumentException("The point does not lie in the host wall.");
            var direction = wall.Curve.ComputeDerivatives(onLine.Parameter, false).BasisX;
            var instance = Instance(symbol, new LocationPoint(new XYZ(onLine.XYZPoint.X, onLine.XYZPoint.Y, location.Z), Math.Atan2(direction.Y, direction.X)), level, host, structuralType);
            if (symbol.categoryId == BuiltInCategory.OST_Windows)
                instance.AddParameter("Sill Height", StorageType.Double, location.Z - (level?.Elevation ?? 0), BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, true);
            return instance;
        }

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Instance(symbol, new LocationCurve(curve), level, null, structuralType);

        /// <summary>An instance of an active family type; a column reaches from its level to the next level up.</summary>
        private FamilyInstance Instance(FamilySymbol symbol, Location location, Level level, Element host, StructuralType structuralType)
        {
            if (symbol?.Document != document) throw new Exceptions.ArgumentException("symbol is not a family type of this document.");
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The family symbol is not active.");
            var instance = document.Add(new FamilyInstance
            {
                typeId = symbol.Id, Name = symbol.Name, LevelId = level?.Id ?? ElementId.InvalidElementId, hostId = host?.Id ?? ElementId.InvalidElementId, StructuralType = structuralType,
            }, symbol.categoryId).Place(location);
            instance.AddParameter("Comments", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            instance.AddParameter("Mark", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_MARK);
            if (level != null) instance.AddParameter("Level", StorageType.ElementId, level.Id, BuiltInParameter.FAMILY_LEVEL_PARAM, true);
            if (structuralType != StructuralType.NonStructural) instance.AddParameter("Structural Material", StorageType.ElementId, ElementId.InvalidElementId, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (structuralType == StructuralType.Column && level != null)
            {
                var top = document.elements.Values.OfType<Level>().Where(l => l.Elevation > level.Elevation + 1e-6).OrderBy(l => l.Elevation).FirstOrDefault();
                instance.AddParameter("Top Level", StorageType.ElementId, top?.Id ?? ElementId.InvalidElementId, BuiltInParameter.INVALID, true);
            }
            return instance;
        }

        /// <summary>A footprint roof on the level; each footprint curve becomes a model curve the roof hosts, which may define a slope.</summary>
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var loop = CurveLoop.Create(footPrint.Cast<Curve>().ToList());
            var roof = SlabElement.CreateSlab<FootPrintRoof>(document, new[] { loop }, roofType?.Id, level?.Id, BuiltInCategory.OST_Roofs);
            var plane = SketchPlane.Create(document, level.Id);
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (Curve curve in footPrint)
            {
                var edge = document.Add(new ModelCurve { SketchPlane = plane, Name = "Roof footprint", hostId = roof.Id, LevelId = level.Id }, BuiltInCategory.OST_SketchLines).Place(new LocationCurve(curve));
                edge.parameters.Add(new Parameter(edge, "Defines Roof Slope", StorageType.Integer, BuiltInParameter.INVALID, true, SpecTypeId.Number) { getter = () => roof.get_DefinesSlope(edge) ? 1 : 0 });
                edge.parameters.Add(new Parameter(edge, "Slope Angle", StorageType.Double, BuiltInParameter.INVALID, true, SpecTypeId.Angle) { getter = () => roof.get_SlopeAngle(edge) });
                footPrintToModelCurvesMapping.Append(edge);
            }
            return roof;
        }

        public Room NewRoom(Level level, UV point) => Spatial(new Room { Name = "Room" }, level, point, BuiltInCategory.OST_Rooms);
        public DB.Mechanical.Space NewSpace(Level level, UV point) => Spatial(new DB.Mechanical.Space { Name = "Space" }, level, point, BuiltInCategory.OST_MEPSpaces);

        public Area NewArea(ViewPlan areaView, UV point)
        {
            if (areaView?.ViewType != ViewType.AreaPlan) throw new Exceptions.ArgumentException("areaView is not an area plan.");
            return Spatial(new Area { Name = "Area", areaSchemeId = areaView.AreaScheme }, areaView.GenLevel, point, BuiltInCategory.OST_Areas);
        }

        /// <summary>Places a room, space or area at the point; one outside any closed boundary is kept, unbounded, with a warning.</summary>
        private T Spatial<T>(T element, Level level, UV point, BuiltInCategory category) where T : SpatialElement
        {
            if (level?.Document != document) throw new Exceptions.ArgumentException("level is not a level of this document.");
            element.LevelId = level.Id;
            var numbers = document.elements.Values.OfType<T>().Select(e => int.TryParse(e.Number, out var n) ? n : 0).DefaultIfEmpty(0).Max();
            document.Add(element, category).Place(new LocationPoint(new XYZ(point.U, point.V, level.Elevation)));
            element.Number = (numbers + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (element.Loops().Count == 0)
                document.PostFailure(FailureSeverity.Warning, $"{element.Name} is not in a properly enclosed region.", element.Id);
            return element;
        }

        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) => Lines(sketchPlane, curves, view, BuiltInCategory.OST_RoomSeparationLines, "Room Separation");
        public ModelCurveArray NewSpaceBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view) => Lines(sketchPlane, curves, view, BuiltInCategory.OST_MEPSpaceSeparationLines, "Space Separation");

        public ModelCurve NewAreaBoundaryLine(SketchPlane sketchPlane, Curve geometryCurve, ViewPlan areaView)
        {
            if (areaView?.ViewType != ViewType.AreaPlan) throw new Exceptions.ArgumentException("areaView is not an area plan.");
            var curves = new CurveArray();
            curves.Append(geometryCurve);
            var line = Lines(sketchPlane, curves, areaView, BuiltInCategory.OST_AreaSchemeLines, "Area Boundary").get_Item(0);
            line.AddParameter("Area Scheme", StorageType.ElementId, areaView.AreaScheme, BuiltInParameter.INVALID, true);
            return line;
        }

        /// <summary>Separation or boundary lines on the view's level; they bound the rooms, spaces or areas found there.</summary>
        private ModelCurveArray Lines(SketchPlane sketchPlane, CurveArray curves, View view, BuiltInCategory category, string name)
        {
            if (view is not ViewPlan { GenLevel: not null } plan) throw new Exceptions.ArgumentException("The view is not a plan view with a level.");
            var lines = new ModelCurveArray();
            foreach (Curve curve in curves)
                lines.Append(document.Add(new ModelLine { SketchPlane = sketchPlane, Name = name, LevelId = plan.LevelId }, category).Place(new LocationCurve(curve)));
            return lines;
        }

        /// <summary>A rectangular opening in the wall between two opposite corners on its face.</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            var z = wall.Curve.GetEndPoint(0).Z;
            var corners = new[] { pntStart, pntEnd }.Select(p => (Point: p, OnLine: wall.Curve.Project(new XYZ(p.X, p.Y, z)))).ToList();
            if (corners.Any(c => c.OnLine.Distance > wall.Width / 2 + 1e-3 || c.Point.Z < wall.BaseZ - 1e-6 || c.Point.Z > wall.BaseZ + wall.Height + 1e-6)
                || Math.Abs(corners[0].OnLine.Parameter - corners[1].OnLine.Parameter) < 1e-3 || Math.Abs(pntStart.Z - pntEnd.Z) < 1e-3)
                throw new Exceptions.ArgumentException("The points do not span a rectangle on the wall.");
            var rect = corners.Select(c => new XYZ(c.OnLine.XYZPoint.X, c.OnLine.XYZPoint.Y, c.Point.Z)).ToList();
            return document.Add(new Opening { hostId = wall.Id, LevelId = wall.LevelId, IsRectBoundary = true, BoundaryRect = rect, Name = "Rectangular Opening" }, BuiltInCategory.OST_SWallRectOpening);
        }

        /// <summary>An opening through a floor, ceiling or roof from a closed profile inside its outline.</summary>
        public Opening NewOpening(Element famInstElement, CurveArray profile, bool cutPerpendicularToFace)
        {
            if (famInstElement is not SlabElement host) throw new Exceptions.ArgumentException("The host cannot take an opening.");
            if (CurveLoop.Create(profile.Cast<Curve>().ToList()).IsOpen()) throw new Exceptions.ArgumentException("The opening profile is not closed.");
            var outline = host.loops.Select(l => l.Polygon()).OrderByDescending(p => p.Count).FirstOrDefault() ?? new List<XYZ>();
            bool Inside(XYZ point)
            {
                bool inside = false;
                for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
                    if ((outline[i].Y > point.Y) != (outline[j].Y > point.Y) && point.X < (outline[j].X - outline[i].X) * (point.Y - outline[i].Y) / (outline[j].Y - outline[i].Y) + outline[i].X) inside = !inside;
                return inside;
            }
            if (!profile.Cast<Curve>().SelectMany(c => c.Tessellate()).All(Inside)) throw new Exceptions.ArgumentException("The opening profile lies outside the host.");
            return document.Add(new Opening { hostId = host.Id, LevelId = host.LevelId, BoundaryCurves = profile, perpendicular = cutPerpendicularToFace, Name = "Opening Cut" }, BuiltInCategory.OST_FloorOpening);
        }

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
            // Only each curve's start point is kept, so arcs become straight edges in this stub,
            // unlike Revit, which extrudes the curves themselves.
            var loops = profile.Cast<CurveArray>().Select(loop => loop.Cast<Curve>().Select(c => c.GetEndPoint(0)).ToArray()).ToList();
            double Signed(XYZ[] p) => Enumerable.Range(0, p.Length).Sum(i => p[i].X * p[(i + 1) % p.Length].Y - p[(i + 1) % p.Length].X * p[i].Y);
            if (loops.Any(l => l.Length < 3 || Math.Abs(Signed(l)) < 1e-12)) throw new Exceptions.ArgumentException("Each profile loop must enclose an area.");
            if (Signed(loops[0]) < 0) loops[0] = loops[0].Reverse().ToArray();
            // Only the height of the sketch plane's origin is kept, so the extrusion always runs
            // along Z in this stub, while Revit extrudes along the sketch plane's normal.
            var extrusion = document.Add(new Extrusion { Name = "Extrusion", IsSolid = isSolid, sketchZ = sketchPlane.GetPlane().Origin.Z, profile = loops },
                document.OwnerFamily?.familyCategory ?? BuiltInCategory.OST_GenericModel);
            extrusion.EndOffset = end;
            return extrusion;
        }
    }
}
