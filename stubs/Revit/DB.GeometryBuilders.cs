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

    /// <summary>Solids built from profiles: rings of points along a path joined into a closed triangle mesh.</summary>
    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// Solids here are closed triangle meshes, so curved profiles, paths and revolutions come
        /// out faceted, unlike Revit, which builds exact B-rep solids with curved faces.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            var offset = extrusionDir.Normalize() * extrusionDist;
            return Join(profileLoops.Select(loop => { var ring = Profile(loop); return MeshWork.Tube(new[] { ring, ring.Select(p => p + offset).ToList() }); }));
        }

        /// <summary>
        /// Only the first vertex pair is read, as a single index shift, and the two loops must have
        /// equal vertex counts, whereas Revit takes the given pairs as the correspondence between
        /// the loops and blends loops with different counts.
        /// </summary>
        public static Solid CreateBlendGeometry(CurveLoop firstLoop, CurveLoop secondLoop, ICollection<VertexPair> vertexPairs)
        {
            var first = Profile(firstLoop);
            return MeshWork.Tube(new[] { first, Matched(first, Profile(secondLoop), vertexPairs) });
        }

        /// <summary>The profiles are carried along the path; at each bend they are projected onto the mitre plane.</summary>
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops)
        {
            // pathAttachmentCrvIdx and pathAttachmentParam are ignored, and the profiles are taken
            // as lying at the start of the path, whereas Revit attaches them at that curve and
            // parameter of the path.
            var path = sweepPath.SelectMany((curve, index) => curve.Tessellate().Skip(index == 0 ? 0 : 1)).ToList();
            return Join(profileLoops.Select(loop =>
            {
                var rings = new List<IList<XYZ>> { Profile(loop) };
                for (int k = 1; k < path.Count; k++)
                {
                    var d = (path[k] - path[k - 1]).Normalize();
                    var n = k + 1 < path.Count ? (d + (path[k + 1] - path[k]).Normalize()).Normalize() : d;
                    if (n.IsZeroLength()) n = d;
                    rings.Add(rings[^1].Select(p => p + d * ((path[k] - p).DotProduct(n) / d.DotProduct(n))).ToList());
                }
                return MeshWork.Tube(rings);
            }));
        }

        /// <summary>Each station's profile is read in a frame carried along the path without twist; between stations the
        /// profile points move linearly from one station's to the next.</summary>
        public static Solid CreateSweptBlendGeometry(Curve pathCurve, IList<double> pathParams, IList<CurveLoop> profileLoops, IList<ICollection<VertexPair>> vertexPairs, SolidOptions solidOptions)
        {
            // solidOptions is ignored here, as in the loft and revolve below, so the solid has no
            // material or graphics style, while Revit applies both from it.
            if (profileLoops.Count < 2 || pathParams.Count != profileLoops.Count) throw new Exceptions.ArgumentException("A swept blend needs one path parameter per profile and at least two profiles.");
            var profiles = new List<IList<XYZ>> { Profile(profileLoops[0]) };
            for (int i = 1; i < profileLoops.Count; i++) profiles.Add(Matched(profiles[^1], Profile(profileLoops[i]), vertexPairs?.ElementAtOrDefault(i - 1)));
            const int steps = 48;
            var samples = Enumerable.Range(0, steps + 1).Select(k => pathParams[0] + (pathParams[^1] - pathParams[0]) * k / steps).Concat(pathParams).Distinct().OrderBy(s => s).ToList();
            var frames = new Dictionary<double, Transform>();
            Transform previous = null;
            foreach (var s in samples)
            {
                var tangent = pathCurve.ComputeDerivatives(s, false).BasisX.Normalize();
                Transform frame;
                if (previous == null)
                {
                    frame = Transform.Identity;
                    frame.BasisX = tangent.CrossProduct(Math.Abs(tangent.Z) > 0.9 ? XYZ.BasisX : XYZ.BasisZ).Normalize();
                    frame.BasisY = tangent.CrossProduct(frame.BasisX);
                    frame.BasisZ = tangent;
                }
                else
                {
                    var axis = previous.BasisZ.CrossProduct(tangent);
                    frame = (axis.IsZeroLength() ? Transform.Identity : Transform.CreateRotation(axis, previous.BasisZ.AngleTo(tangent))).Multiply(previous);
                }
                frame.Origin = pathCurve.Evaluate(s, false);
                frames[s] = previous = frame;
            }
            var local = profiles.Select((profile, i) => profile.Select(frames[pathParams[i]].Inverse.OfPoint).ToList()).ToList();
            var rings = samples.Select(s =>
            {
                int i = Math.Min(pathParams.Count - 2, Enumerable.Range(0, pathParams.Count - 1).Last(k => pathParams[k] <= s));
                var w = (s - pathParams[i]) / (pathParams[i + 1] - pathParams[i]);
                return (IList<XYZ>)local[i].Select((p, j) => frames[s].OfPoint(p + (local[i + 1][j] - p) * w)).ToList();
            }).ToList();
            return MeshWork.Tube(rings);
        }

        /// <summary>Profiles joined in order; a profile with fewer points gets its longest edges halved until the counts match.</summary>
        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions solidOptions)
        {
            if (profileLoops.Count < 2) throw new Exceptions.ArgumentException("A loft needs at least two profiles.");
            var rings = profileLoops.Select(Profile).ToList();
            var count = rings.Max(r => r.Count);
            var normal = MeshWork.Normal(rings[0]);
            return MeshWork.Tube(rings.Select(ring =>
            {
                var points = ring.ToList();
                if (MeshWork.Normal(points).DotProduct(normal) < 0) points = points.Take(1).Concat(points.Skip(1).Reverse()).ToList();
                while (points.Count < count)
                {
                    int i = Enumerable.Range(0, points.Count).MaxBy(k => points[k].DistanceTo(points[(k + 1) % points.Count]));
                    points.Insert(i + 1, (points[i] + points[(i + 1) % points.Count]) / 2);
                }
                return (IList<XYZ>)points;
            }).ToList());
        }

        /// <summary>The profile (in the frame's XZ plane) turned about the frame's Z axis in steps of at most 1/64 turn.</summary>
        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle, SolidOptions solidOptions)
        {
            var span = endAngle - startAngle;
            var full = Math.Abs(Math.Abs(span) - 2 * Math.PI) < 1e-9;
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(span) / (2 * Math.PI) * 64));
            return Join(profileLoops.Select(loop =>
            {
                var ring = Profile(loop);
                return MeshWork.Tube(Enumerable.Range(0, full ? steps : steps + 1).Select(k =>
                {
                    var rotation = Transform.CreateRotationAtPoint(coordinateFrame.BasisZ, startAngle + span * k / steps, coordinateFrame.Origin);
                    return (IList<XYZ>)ring.Select(rotation.OfPoint).ToList();
                }).ToList(), full);
            }));
        }

        private static IList<XYZ> Profile(CurveLoop loop)
        {
            if (loop.IsOpen()) throw new Exceptions.ArgumentException("Profile loops must be closed.");
            return loop.Polygon();
        }

        /// <summary>The second ring renumbered so that its vertex paired with the first ring's vertex 0 comes first.</summary>
        private static IList<XYZ> Matched(IList<XYZ> first, IList<XYZ> second, ICollection<VertexPair> pairs)
        {
            if (first.Count != second.Count) throw new Exceptions.ArgumentException("The stand-in blends loops with the same number of vertices only.");
            var shift = pairs?.FirstOrDefault() is { } pair ? pair.VertexIndexSecond - pair.VertexIndexFirst : 0;
            return second.Select((_, i) => second[((i + shift) % second.Count + second.Count) % second.Count]).ToList();
        }

        /// <summary>The first loop's solid; later loops (holes) are taken away.</summary>
        private static Solid Join(IEnumerable<Solid> pieces)
        {
            var list = pieces.ToList();
            return new Solid(list.Take(1).SelectMany(s => s.triangles).Concat(list.Skip(1).SelectMany(s => s.triangles.Select(t => t.Flipped()))));
        }
    }

    /// <summary>Plain mesh work the builders share: polygon triangulation, rings joined into tubes, inside tests.</summary>
    internal static class MeshWork
    {
        /// <summary>Newell's normal: twice the polygon's area along its normal.</summary>
        internal static XYZ Normal(IList<XYZ> polygon)
        {
            var normal = XYZ.Zero;
            for (int i = 0; i < polygon.Count; i++) normal += polygon[i].CrossProduct(polygon[(i + 1) % polygon.Count]);
            return normal;
        }

        /// <summary>Ear clipping in the polygon's own plane; the triangles keep the polygon's winding.</summary>
        internal static List<MeshTriangle> Triangulate(IList<XYZ> polygon)
        {
            var result = new List<MeshTriangle>();
            var normal = Normal(polygon);
            if (polygon.Count < 3 || normal.IsZeroLength()) return result;
            var plane = Plane.CreateByNormalAndOrigin(normal, polygon[0]);
            var uv = polygon.Select(p => (X: (p - plane.Origin).DotProduct(plane.XVec), Y: (p - plane.Origin).DotProduct(plane.YVec))).ToList();
            double Turn(int a, int b, int c) => (uv[b].X - uv[a].X) * (uv[c].Y - uv[a].Y) - (uv[b].Y - uv[a].Y) * (uv[c].X - uv[a].X);
            var index = Enumerable.Range(0, polygon.Count).ToList();
            for (bool clipped = true; index.Count > 3 && clipped;)
            {
                clipped = false;
                for (int i = 0; i < index.Count && !clipped; i++)
                {
                    int a = index[(i + index.Count - 1) % index.Count], b = index[i], c = index[(i + 1) % index.Count];
                    if (Turn(a, b, c) <= 1e-12 || index.Any(p => p != a && p != b && p != c && Turn(a, b, p) >= 0 && Turn(b, c, p) >= 0 && Turn(c, a, p) >= 0)) continue;
                    result.Add(new MeshTriangle(polygon[a], polygon[b], polygon[c]));
                    index.RemoveAt(i);
                    clipped = true;
                }
            }
            for (int i = 1; i + 1 < index.Count; i++) result.Add(new MeshTriangle(polygon[index[0]], polygon[index[i]], polygon[index[i + 1]]));
            return result;
        }

        /// <summary>Rings of equal point count joined side by side, the ends capped unless the rings close on themselves; turned outwards.</summary>
        internal static Solid Tube(IList<IList<XYZ>> rings, bool closedAround = false)
        {
            var triangles = new List<MeshTriangle>();
            for (int r = 0; r < (closedAround ? rings.Count : rings.Count - 1); r++)
            {
                var a = rings[r]; var b = rings[(r + 1) % rings.Count];
                for (int i = 0; i < a.Count; i++)
                {
                    int j = (i + 1) % a.Count;
                    triangles.Add(new MeshTriangle(a[i], a[j], b[j]));
                    triangles.Add(new MeshTriangle(a[i], b[j], b[i]));
                }
            }
            if (!closedAround)
            {
                triangles.AddRange(Triangulate(rings[0].Reverse().ToList()));
                triangles.AddRange(Triangulate(rings[^1]));
            }
            return new Solid(triangles.Where(t => t.Area > 1e-12)).Outward();
        }

        private static (long, long, long) Key(XYZ p) => ((long)Math.Round(p.X * 1e6), (long)Math.Round(p.Y * 1e6), (long)Math.Round(p.Z * 1e6));

        /// <summary>Closed when every edge is walked once each way.</summary>
        internal static bool IsClosed(IEnumerable<MeshTriangle> triangles)
        {
            var edges = new Dictionary<((long, long, long), (long, long, long)), int>();
            foreach (var t in triangles)
                for (int i = 0; i < 3; i++)
                {
                    var edge = (Key(t.get_Vertex(i)), Key(t.get_Vertex((i + 1) % 3)));
                    edges[edge] = edges.GetValueOrDefault(edge) + 1;
                }
            return edges.Count > 0 && edges.All(e => edges.GetValueOrDefault((e.Key.Item2, e.Key.Item1)) == e.Value);
        }

        /// <summary>Generalised winding number of a closed mesh about a point: 1 inside, 0 outside.</summary>
        internal static double Winding(Solid solid, XYZ point)
        {
            double sum = 0;
            foreach (var t in solid.triangles)
            {
                var a = t.get_Vertex(0) - point; var b = t.get_Vertex(1) - point; var c = t.get_Vertex(2) - point;
                double la = a.GetLength(), lb = b.GetLength(), lc = c.GetLength();
                sum += 2 * Math.Atan2(a.DotProduct(b.CrossProduct(c)), la * lb * lc + a.DotProduct(b) * lc + b.DotProduct(c) * la + c.DotProduct(a) * lb);
            }
            return sum / (4 * Math.PI);
        }

        internal enum Side { Out, In, Same, Opposite }

        /// <summary>Where a point lies against a closed mesh: out or in, or on one of its faces, facing the same way as
        /// the given normal or the opposite way.</summary>
        internal static Side Locate(Solid solid, XYZ point, XYZ normal)
        {
            foreach (var t in solid.triangles)
            {
                var n = t.Normal.Normalize();
                if (n.IsZeroLength() || Math.Abs((point - t.get_Vertex(0)).DotProduct(n)) > 1e-9) continue;
                if (Enumerable.Range(0, 3).All(i => (t.get_Vertex((i + 1) % 3) - t.get_Vertex(i)).CrossProduct(point - t.get_Vertex(i)).DotProduct(n) >= -1e-9))
                    return normal.DotProduct(n) > 0 ? Side.Same : Side.Opposite;
            }
            return Winding(solid, point) > 0.5 ? Side.In : Side.Out;
        }

        /// <summary>The solid's triangles whose centres lie where <paramref name="keep"/> says. A triangle whose corners
        /// lie elsewhere than its centre is halved first (to a size of 1/64 of the pair's extent), so the kept part follows the other's surface.</summary>
        internal static List<MeshTriangle> Keep(Solid solid, Solid other, Func<Side, bool> keep, double size)
        {
            var box = other.GetBoundingBox();
            var outline = new Outline(box.Min, box.Max);
            Side Where(XYZ p, XYZ normal) => outline.Contains(p, 1e-9) ? Locate(other, p, normal) : Side.Out;
            var result = new List<MeshTriangle>();
            void Visit(MeshTriangle t, int depth)
            {
                var normal = t.Normal;
                var centre = Where(t.Centre, normal);
                var longest = Math.Max(t.get_Vertex(0).DistanceTo(t.get_Vertex(1)), Math.Max(t.get_Vertex(1).DistanceTo(t.get_Vertex(2)), t.get_Vertex(2).DistanceTo(t.get_Vertex(0))));
                if (depth < 8 && longest > size && Enumerable.Range(0, 3).Any(i => Where(t.get_Vertex(i), normal) != centre))
                {
                    foreach (var part in t.Split()) Visit(part, depth + 1);
                    return;
                }
                if (keep(centre)) result.Add(t);
            }
            foreach (var t in solid.triangles) Visit(t, 0);
            return result;
        }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    /// <summary>Keeps each operand's triangles outside or inside the other, or on its faces, as the operation asks (tested at the triangle's centre).</summary>
    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// The result only approximates the operation: triangles are halved, never trimmed along
        /// the intersection, so the seam is only as fine as 1/64 of the combined extent. Revit
        /// computes exact intersections and throws when the operation fails.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            var box0 = solid0.GetBoundingBox(); var box1 = solid1.GetBoundingBox();
            var min = new XYZ(Math.Min(box0.Min.X, box1.Min.X), Math.Min(box0.Min.Y, box1.Min.Y), Math.Min(box0.Min.Z, box1.Min.Z));
            var max = new XYZ(Math.Max(box0.Max.X, box1.Max.X), Math.Max(box0.Max.Y, box1.Max.Y), Math.Max(box0.Max.Z, box1.Max.Z));
            var size = min.DistanceTo(max) / 64;
            // A piece on the other's face is kept once where both face the same way (union, intersection), and from
            // the first solid where they face each other (difference).
            var inside = booleanType == BooleanOperationsType.Intersect;
            var first = MeshWork.Keep(solid0, solid1, side => side switch
            {
                MeshWork.Side.In => inside,
                MeshWork.Side.Out => !inside,
                MeshWork.Side.Same => booleanType != BooleanOperationsType.Difference,
                _ => booleanType == BooleanOperationsType.Difference,
            }, size);
            var second = MeshWork.Keep(solid1, solid0, side => side == (booleanType == BooleanOperationsType.Union ? MeshWork.Side.Out : MeshWork.Side.In), size);
            return new Solid(first.Concat(booleanType == BooleanOperationsType.Difference ? second.Select(t => t.Flipped()) : second));
        }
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
        private readonly List<GeometryObject> objects;
        internal TessellatedShapeBuilderResult(List<GeometryObject> objects, bool valid) { this.objects = objects; AreTessellatedShapesValid = valid; }
        public IList<GeometryObject> GetGeometricalObjects() => objects.ToList();
        public bool AreTessellatedShapesValid { get; }
    }

    /// <summary>Face sets become solids when closed (and a solid may be built), else meshes unless the fallback aborts.</summary>
    public class TessellatedShapeBuilder : ShapeBuilder, IDisposable
    {
        public void Dispose() { }
        private readonly List<List<MeshTriangle>> faceSets = new();
        private List<MeshTriangle> open;
        private TessellatedShapeBuilderResult result;
        public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
        public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;
        /// <summary>
        /// isSolid is ignored, and in Build a set becomes a solid only when its edges pair up,
        /// whereas Revit takes the flag as saying whether the set is meant to enclose a volume.
        /// </summary>
        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (open != null) throw new Exceptions.InvalidOperationException("A face set is already open.");
            open = new List<MeshTriangle>();
        }
        /// <summary>
        /// The face's MaterialId is dropped once the face is triangulated, so built shapes carry no
        /// material, unlike Revit, which keeps it on the face.
        /// </summary>
        public void AddFace(TessellatedFace face) => (open ?? throw new Exceptions.InvalidOperationException("No face set is open.")).AddRange(MeshWork.Triangulate(face.Vertices));
        public void CloseConnectedFaceSet()
        {
            faceSets.Add(open ?? throw new Exceptions.InvalidOperationException("No face set is open."));
            open = null;
        }
        public void Build()
        {
            var objects = new List<GeometryObject>();
            var valid = true;
            foreach (var set in faceSets)
            {
                if (Target != TessellatedShapeBuilderTarget.Mesh && MeshWork.IsClosed(set)) objects.Add(new Solid(set).Outward());
                else if (Target == TessellatedShapeBuilderTarget.Solid && Fallback == TessellatedShapeBuilderFallback.Abort) valid = false;
                else objects.Add(new Mesh(set));
            }
            result = new TessellatedShapeBuilderResult(valid ? objects : new List<GeometryObject>(), valid);
        }
        public TessellatedShapeBuilderResult GetBuildResult() => result ?? throw new Exceptions.InvalidOperationException("Build has not been called.");
    }

    public enum BRepType { OpenShell, Solid, Void }

    public class BRepBuilderGeometryId
    {
        internal BRepBuilderGeometryId(int id) { Id = id; }
        internal int Id { get; }
    }

    /// <summary>A plane (the face is its boundary loop) or a NURBS surface (the face is its whole domain, sampled 16 x 16).</summary>
    public class BRepBuilderSurfaceGeometry
    {
        private Plane plane;
        private int degreeU, degreeV;
        private List<double> knotsU, knotsV;
        private List<(XYZ P, double W)> points;
        private bool reverse;
        public static BRepBuilderSurfaceGeometry Create(Plane plane, BoundingBoxUV bounds) => new BRepBuilderSurfaceGeometry { plane = plane };
        public static BRepBuilderSurfaceGeometry CreateNURBSSurface(int degreeU, int degreeV, IList<double> knotsU, IList<double> knotsV, IList<XYZ> controlPoints, bool bReverseOrientation, BoundingBoxUV surfaceEnvelope) =>
            CreateNURBSSurface(degreeU, degreeV, knotsU, knotsV, controlPoints, controlPoints.Select(_ => 1.0).ToList(), bReverseOrientation, surfaceEnvelope);
        /// <summary>
        /// surfaceEnvelope is ignored, and Triangles samples the whole knot domain without trimming
        /// it by the face's loops, whereas a Revit face is bounded by its loops.
        /// </summary>
        public static BRepBuilderSurfaceGeometry CreateNURBSSurface(int degreeU, int degreeV, IList<double> knotsU, IList<double> knotsV, IList<XYZ> controlPoints, IList<double> weights, bool bReverseOrientation, BoundingBoxUV surfaceEnvelope)
        {
            if ((knotsU.Count - degreeU - 1) * (knotsV.Count - degreeV - 1) != controlPoints.Count || weights.Count != controlPoints.Count)
                throw new Exceptions.ArgumentException("The control points do not match the knot vectors and degrees.");
            return new BRepBuilderSurfaceGeometry { degreeU = degreeU, degreeV = degreeV, knotsU = knotsU.ToList(), knotsV = knotsV.ToList(), points = controlPoints.Select((p, i) => (p * weights[i], weights[i])).ToList(), reverse = bReverseOrientation };
        }

        /// <summary>De Boor's algorithm on weighted points at t in [0, 1] of the knot vector's valid range.</summary>
        internal static (XYZ P, double W) DeBoor(int degree, List<double> knots, IList<(XYZ P, double W)> ctrl, double t)
        {
            double u = knots[degree] + (knots[ctrl.Count] - knots[degree]) * t;
            int k = degree;
            while (k < ctrl.Count - 1 && u >= knots[k + 1]) k++;
            var d = Enumerable.Range(0, degree + 1).Select(j => ctrl[j + k - degree]).ToArray();
            for (int r = 1; r <= degree; r++)
                for (int j = degree; j >= r; j--)
                {
                    int i = j + k - degree;
                    double denominator = knots[i + degree - r + 1] - knots[i];
                    double alpha = denominator < 1e-15 ? 0 : (u - knots[i]) / denominator;
                    d[j] = (d[j - 1].P * (1 - alpha) + d[j].P * alpha, d[j - 1].W * (1 - alpha) + d[j].W * alpha);
                }
            return d[degree];
        }

        internal List<MeshTriangle> Triangles(IList<XYZ> boundary)
        {
            if (plane != null)
            {
                var ring = MeshWork.Normal(boundary).DotProduct(plane.Normal) < 0 ? boundary.Reverse().ToList() : boundary;
                return MeshWork.Triangulate(ring);
            }
            const int n = 16;
            int countV = knotsV.Count - degreeV - 1;
            var rows = points.Chunk(countV).ToList();
            var grid = new XYZ[n + 1, n + 1];
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    var (p, w) = DeBoor(degreeU, knotsU, rows.Select(row => DeBoor(degreeV, knotsV, row, (double)j / n)).ToList(), (double)i / n);
                    grid[i, j] = p / w;
                }
            var triangles = new List<MeshTriangle>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    triangles.Add(new MeshTriangle(grid[i, j], grid[i + 1, j], grid[i + 1, j + 1]));
                    triangles.Add(new MeshTriangle(grid[i, j], grid[i + 1, j + 1], grid[i, j + 1]));
                }
            return triangles.Where(t => t.Area > 1e-12).Select(t => reverse ? t.Flipped() : t).ToList();
        }
    }

    public class BRepBuilderEdgeGeometry
    {
        internal IList<XYZ> Points { get; private init; }
        public static BRepBuilderEdgeGeometry Create(Curve curve) => new BRepBuilderEdgeGeometry { Points = curve.Tessellate() };
        public static BRepBuilderEdgeGeometry Create(XYZ startPoint, XYZ endPoint) => Create(Line.CreateBound(startPoint, endPoint));
    }

    public enum BRepBuilderOutcome { Success, Failure }

    /// <summary>Faces with loops of co-edges; Finish checks each loop closes and (for a solid) each edge is used twice,
    /// once each way, then meshes the faces into the result.</summary>
    public class BRepBuilder : ShapeBuilder, IDisposable
    {
        private readonly List<(BRepBuilderSurfaceGeometry Surface, bool Reversed, List<int> Loops)> faces = new();
        private readonly List<List<(int Edge, bool Reversed)>> loops = new();
        private readonly List<IList<XYZ>> edges = new();
        private Solid result;
        public BRepBuilder(BRepType bRepType) { Type = bRepType; }
        internal BRepType Type { get; }
        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surfaceGeometry, bool bFaceIsReversed)
        {
            faces.Add((surfaceGeometry, bFaceIsReversed, new List<int>()));
            return new BRepBuilderGeometryId(faces.Count - 1);
        }
        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId)
        {
            loops.Add(new List<(int, bool)>());
            faces[faceId.Id].Loops.Add(loops.Count - 1);
            return new BRepBuilderGeometryId(loops.Count - 1);
        }
        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edgeGeometry)
        {
            edges.Add(edgeGeometry.Points);
            return new BRepBuilderGeometryId(edges.Count - 1);
        }
        public BRepBuilderGeometryId AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool bCoEdgeIsReversed)
        {
            loops[loopId.Id].Add((edgeId.Id, bCoEdgeIsReversed));
            return new BRepBuilderGeometryId(loops[loopId.Id].Count - 1);
        }
        public void FinishLoop(BRepBuilderGeometryId loopId) { }
        public void FinishFace(BRepBuilderGeometryId faceId) { }
        public BRepBuilderOutcome Finish()
        {
            var triangles = new List<MeshTriangle>();
            foreach (var face in faces)
            {
                var boundary = new List<XYZ>();
                // Only the first loop of each face is read, so inner loops cut no holes here,
                // while Revit bounds the face by all its loops.
                foreach (var loop in face.Loops.Take(1).Select(index => loops[index]))
                    foreach (var (edge, reversed) in loop)
                    {
                        var points = reversed ? edges[edge].Reverse().ToList() : edges[edge].ToList();
                        if (boundary.Count > 0 && boundary[^1].DistanceTo(points[0]) > 1e-4) return BRepBuilderOutcome.Failure;
                        boundary.AddRange(points.Skip(boundary.Count > 0 ? 1 : 0));
                    }
                if (boundary.Count < 4 || boundary[0].DistanceTo(boundary[^1]) > 1e-4) return BRepBuilderOutcome.Failure;
                var faceTriangles = face.Surface.Triangles(boundary.Take(boundary.Count - 1).ToList());
                triangles.AddRange(face.Reversed ? faceTriangles.Select(t => t.Flipped()) : faceTriangles);
            }
            if (Type != BRepType.OpenShell && loops.SelectMany(l => l).GroupBy(c => c.Edge).Any(g => g.Count() != 2 || g.First().Reversed == g.Last().Reversed)) return BRepBuilderOutcome.Failure;
            result = new Solid(triangles);
            return BRepBuilderOutcome.Success;
        }
        public bool IsResultAvailable() => result != null;
        public Solid GetResult() => result ?? throw new Exceptions.InvalidOperationException("The builder has no result.");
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
        public void SetShape(ShapeBuilder shapeBuilder) => SetShape(shapeBuilder switch
        {
            BRepBuilder brep => new GeometryObject[] { brep.GetResult() },
            TessellatedShapeBuilder tessellated => tessellated.GetBuildResult().GetGeometricalObjects(),
            _ => throw new Exceptions.ArgumentException("Unknown shape builder."),
        });
        public void AppendShape(IList<GeometryObject> shape) { Touch(); shapes.AddRange(shape); }
        internal override IEnumerable<XYZ> GeometryPoints() => shapes.OfType<Solid>().SelectMany(s => s.triangles).SelectMany(t => new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) })
            .Concat(shapes.OfType<Mesh>().SelectMany(m => m.Vertices));
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(shapes);
    }
}
