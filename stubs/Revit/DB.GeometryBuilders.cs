// Stand-in for the Revit API (Autodesk.Revit.DB): solid creation utilities, tessellated and B-rep
// shape builders, boolean operations and DirectShape elements that hold the shapes.
namespace Autodesk.Revit.DB
{
    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public class VertexPair
    {
        public VertexPair(int vertexIndexFirst, int vertexIndexSecond) { VertexIndexFirst = vertexIndexFirst; VertexIndexSecond = vertexIndexSecond; }
        public int VertexIndexFirst { get; }
        public int VertexIndexSecond { get; }
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) => throw new NotImplementedException("stand-in: GeometryCreationUtilities.CreateExtrusionGeometry");
        public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs) => throw new NotImplementedException("stand-in: GeometryCreationUtilities.CreateBlendGeometry");
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops) => throw new NotImplementedException("stand-in: GeometryCreationUtilities.CreateSweptGeometry");
        public static Solid CreateSweptBlendGeometry(Curve pathCurve, IList<double> pathParams, IList<CurveLoop> profileLoops, IList<ICollection<VertexPair>> vertexPairs, SolidOptions solidOptions) => throw new NotImplementedException("stand-in: GeometryCreationUtilities.CreateSweptBlendGeometry");
        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions solidOptions) => throw new NotImplementedException("stand-in: GeometryCreationUtilities.CreateLoftGeometry");
        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle, SolidOptions solidOptions) => throw new NotImplementedException("stand-in: GeometryCreationUtilities.CreateRevolvedGeometry");
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) => throw new NotImplementedException("stand-in: BooleanOperationsUtils.ExecuteBooleanOperation");
    }

    public abstract class ShapeBuilder { }

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

    public class TessellatedFace
    {
        public TessellatedFace(IList<XYZ> vertices, ElementId materialId) { Vertices = vertices.ToList(); MaterialId = materialId; }
        internal List<XYZ> Vertices { get; }
        internal ElementId MaterialId { get; }
    }

    public class TessellatedShapeBuilderResult
    {
        public IList<GeometryObject> GetGeometricalObjects() => throw new NotImplementedException("stand-in: TessellatedShapeBuilderResult.GetGeometricalObjects");
        public bool AreTessellatedShapesValid => throw new NotImplementedException("stand-in: TessellatedShapeBuilderResult.AreTessellatedShapesValid");
    }

    public class TessellatedShapeBuilder : ShapeBuilder
    {
        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        public void OpenConnectedFaceSet(bool isSolid) => throw new NotImplementedException("stand-in: TessellatedShapeBuilder.OpenConnectedFaceSet");
        public void AddFace(TessellatedFace face) => throw new NotImplementedException("stand-in: TessellatedShapeBuilder.AddFace");
        public void CloseConnectedFaceSet() => throw new NotImplementedException("stand-in: TessellatedShapeBuilder.CloseConnectedFaceSet");
        public void Build() => throw new NotImplementedException("stand-in: TessellatedShapeBuilder.Build");
        public TessellatedShapeBuilderResult GetBuildResult() => throw new NotImplementedException("stand-in: TessellatedShapeBuilder.GetBuildResult");
    }

    public enum BRepType { OpenShell, Solid, Void }

    public class BRepBuilderGeometryId
    {
        internal BRepBuilderGeometryId(int id) { Id = id; }
        internal int Id { get; }
    }

    public class BRepBuilderSurfaceGeometry
    {
        public static BRepBuilderSurfaceGeometry Create(Plane plane, BoundingBoxUV bounds) => throw new NotImplementedException("stand-in: BRepBuilderSurfaceGeometry.Create");
        public static BRepBuilderSurfaceGeometry CreateNURBSSurface(int degreeU, int degreeV, IList<double> knotsU, IList<double> knotsV, IList<XYZ> controlPoints, bool bReverseOrientation, BoundingBoxUV surfaceEnvelope) => throw new NotImplementedException("stand-in: BRepBuilderSurfaceGeometry.CreateNURBSSurface");
        public static BRepBuilderSurfaceGeometry CreateNURBSSurface(int degreeU, int degreeV, IList<double> knotsU, IList<double> knotsV, IList<XYZ> controlPoints, IList<double> weights, bool bReverseOrientation, BoundingBoxUV surfaceEnvelope) => throw new NotImplementedException("stand-in: BRepBuilderSurfaceGeometry.CreateNURBSSurface");
    }

    public class BRepBuilderEdgeGeometry
    {
        public static BRepBuilderEdgeGeometry Create(Curve curve) => throw new NotImplementedException("stand-in: BRepBuilderEdgeGeometry.Create");
        public static BRepBuilderEdgeGeometry Create(XYZ startPoint, XYZ endPoint) => throw new NotImplementedException("stand-in: BRepBuilderEdgeGeometry.Create");
    }

    public enum BRepBuilderOutcome { Success, Failure }

    public class BRepBuilder : ShapeBuilder, IDisposable
    {
        public BRepBuilder(BRepType bRepType) { Type = bRepType; }
        internal BRepType Type { get; }
        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surfaceGeometry, bool bFaceIsReversed) => throw new NotImplementedException("stand-in: BRepBuilder.AddFace");
        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId) => throw new NotImplementedException("stand-in: BRepBuilder.AddLoop");
        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edgeGeometry) => throw new NotImplementedException("stand-in: BRepBuilder.AddEdge");
        public BRepBuilderGeometryId AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool bCoEdgeIsReversed) => throw new NotImplementedException("stand-in: BRepBuilder.AddCoEdge");
        public void FinishLoop(BRepBuilderGeometryId loopId) => throw new NotImplementedException("stand-in: BRepBuilder.FinishLoop");
        public void FinishFace(BRepBuilderGeometryId faceId) => throw new NotImplementedException("stand-in: BRepBuilder.FinishFace");
        public BRepBuilderOutcome Finish() => throw new NotImplementedException("stand-in: BRepBuilder.Finish");
        public bool IsResultAvailable() => throw new NotImplementedException("stand-in: BRepBuilder.IsResultAvailable");
        public Solid GetResult() => throw new NotImplementedException("stand-in: BRepBuilder.GetResult");
        public void Dispose() { }
    }

    /// <summary>An element of a given category holding shapes set on it.</summary>
    public class DirectShape : Element
    {
        internal List<GeometryObject> shapes = new();
        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;
        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            if (Category.GetCategory(document, categoryId) is not { CategoryType: CategoryType.Model }) throw new Exceptions.ArgumentException("categoryId is not a model category a DirectShape can use.");
            var shape = document.Add(new DirectShape(), (BuiltInCategory)categoryId.Value);
            shape.Name = "Direct Shape";
            return shape;
        }
        public void SetShape(IList<GeometryObject> shape) { Touch(); shapes = shape.ToList(); }
        public void SetShape(ShapeBuilder shapeBuilder) => throw new NotImplementedException("stand-in: DirectShape.SetShape(ShapeBuilder)");
        public void AppendShape(IList<GeometryObject> shape) { Touch(); shapes.AddRange(shape); }
        internal override IEnumerable<XYZ> GeometryPoints() => shapes.OfType<Solid>().SelectMany(s => s.triangles).SelectMany(t => new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) })
            .Concat(shapes.OfType<Mesh>().SelectMany(m => m.Vertices));
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(shapes);
    }
}
