// Stand-in for the Revit API (Autodesk.Revit.DB): points, vectors, transforms, curves, loops,
// boxes, and solids held as closed triangle meshes (no geometry kernel).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;
        public static XYZ Zero { get; } = new XYZ();
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public XYZ Add(XYZ other) => new XYZ(X + other.X, Y + other.Y, Z + other.Z);
        public XYZ Subtract(XYZ other) => new XYZ(X - other.X, Y - other.Y, Z - other.Z);
        public XYZ Multiply(double factor) => new XYZ(X * factor, Y * factor, Z * factor);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var length = GetLength(); return length < 1e-12 ? Zero : Divide(length); }
        public double DistanceTo(XYZ other) => Subtract(other).GetLength();
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ other) => new XYZ(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
        public double TripleProduct(XYZ middle, XYZ right) => DotProduct(middle.CrossProduct(right));
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ other) => IsAlmostEqualTo(other, 1e-9);
        public bool IsAlmostEqualTo(XYZ other, double tolerance) => DistanceTo(other) <= tolerance;
        public double AngleTo(XYZ other) => Math.Acos(Math.Clamp(Normalize().DotProduct(other.Normalize()), -1, 1));
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            var angle = Math.Atan2(normal.Normalize().DotProduct(CrossProduct(right)), DotProduct(right));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    public class UV
    {
        public UV() : this(0, 0) { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero { get; } = new UV();
    }

    public class Transform : IStateful
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        private Transform() { }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public double Scale => BasisX.GetLength();
        public static Transform Identity => new Transform();
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var u = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + u.CrossProduct(v) * Math.Sin(angle) + u * (u.DotProduct(v) * (1 - Math.Cos(angle)));
            var result = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
            result.Origin = origin - result.OfVector(origin);
            return result;
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) => new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
        /// <summary>Inverse of an orthogonal (rotation and translation) transform, the only kind the stand-in makes.</summary>
        public Transform Inverse
        {
            get
            {
                var x = new XYZ(BasisX.X, BasisY.X, BasisZ.X); var y = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y); var z = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var inverse = new Transform { BasisX = x, BasisY = y, BasisZ = z };
                inverse.Origin = -inverse.OfVector(Origin);
                return inverse;
            }
        }
        object IStateful.CloneState() => new Transform(this);
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
            XVec = Math.Abs(Normal.Z) > 0.9 ? XYZ.BasisX - Normal * Normal.X : XYZ.BasisZ.CrossProduct(Normal);
            XVec = XVec.Normalize();
            YVec = Normal.CrossProduct(XVec);
        }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
        public static Plane CreateByThreePoints(XYZ a, XYZ b, XYZ c) => new Plane((b - a).CrossProduct(c - a), a);
        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) => new Plane(basisX.CrossProduct(basisY), origin);
    }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point, double parameter, double distance) { XYZPoint = point; Parameter = parameter; Distance = distance; }
        public XYZ XYZPoint { get; }
        public double Parameter { get; }
        public double Distance { get; }
    }


    /// <summary>A bounded curve, evaluated at a normalized parameter t in [0, 1].</summary>
    public abstract class Curve : GeometryObject
    {
        /// <summary>
        /// Always true in this stub, unlike Revit, where a line made by CreateUnbound reports
        /// false.
        /// </summary>
        public bool IsBound => true;
        public bool IsClosed => GetEndPoint(0).IsAlmostEqualTo(GetEndPoint(1));
        internal abstract XYZ At(double t);
        internal virtual int Segments => 24;
        public XYZ GetEndPoint(int index) => At(index == 0 ? 0 : 1);
        /// <summary>
        /// Returns 0 and the curve length for every curve type. Revit returns the curve's own raw
        /// parameters, so an arc's end parameters are angles in radians.
        /// </summary>
        public double GetEndParameter(int index) => index == 0 ? 0 : Length;
        public virtual double Length { get { var points = Tessellate(); double sum = 0; for (int i = 1; i < points.Count; i++) sum += points[i].DistanceTo(points[i - 1]); return sum; } }
        public double ApproximateLength => Length;
        public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? parameter : Length < 1e-12 ? 0 : parameter / Length);
        public virtual IList<XYZ> Tessellate() => Enumerable.Range(0, Segments + 1).Select(i => At((double)i / Segments)).ToList();
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = normalized ? parameter : parameter / Math.Max(Length, 1e-12);
            var h = 1e-5;
            var tangent = (At(Math.Min(1, t + h)) - At(Math.Max(0, t - h))) / (Math.Min(1, t + h) - Math.Max(0, t - h));
            var result = Transform.Identity;
            result.Origin = At(t);
            result.BasisX = tangent;
            return result;
        }
        /// <summary>
        /// Projects onto the tessellated polyline rather than the exact curve, so on an arc or
        /// spline the point and distance are approximate. Revit projects onto the true curve.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            var points = Tessellate();
            var best = (Point: points[0], T: 0.0, Distance: double.MaxValue);
            for (int i = 1; i < points.Count; i++)
            {
                var a = points[i - 1]; var d = points[i] - a; var l2 = d.DotProduct(d);
                var s = l2 < 1e-18 ? 0 : Math.Clamp((point - a).DotProduct(d) / l2, 0, 1);
                var candidate = a + d * s;
                var distance = candidate.DistanceTo(point);
                if (distance < best.Distance) best = (candidate, (i - 1 + s) / (points.Count - 1), distance);
            }
            return new IntersectionResult(best.Point, best.T * Length, best.Distance);
        }
        /// <summary>
        /// A curve other than a line comes back as a point-based PolyCurve rather than as the same
        /// type. Revit keeps an arc an Arc and a spline a spline.
        /// </summary>
        public Curve CreateTransformed(Transform transform) => this is Line
            ? Line.CreateBound(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)))
            : new PolyCurve(Tessellate().Select(transform.OfPoint).ToList(), this, transform);
        /// <summary>
        /// Even a Line comes back as a PolyCurve in this stub, so a check such as "is Line" fails
        /// on the reversed curve. Revit returns a curve of the original type.
        /// </summary>
        public Curve CreateReversed() => new PolyCurve(Tessellate().Reverse().ToList(), null, null);
        public Curve Clone() => (Curve)MemberwiseClone();
    }

    /// <summary>A curve given by points (a transformed or reversed curve keeps its shape this way).</summary>
    internal sealed class PolyCurve : Curve
    {
        private readonly List<XYZ> points;
        internal PolyCurve(List<XYZ> points, Curve source, Transform transform) { this.points = points; }
        internal override int Segments => points.Count - 1;
        public override IList<XYZ> Tessellate() => points.ToList();
        internal override XYZ At(double t)
        {
            var position = Math.Clamp(t, 0, 1) * (points.Count - 1);
            int i = Math.Min((int)position, points.Count - 2);
            return points[i] + (points[i + 1] - points[i]) * (position - i);
        }
    }

    public class Line : Curve
    {
        private readonly XYZ start, end;
        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 0.00256) throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }
        /// <summary>
        /// Makes a bounded segment whose length is the length of direction, and IsBound stays true.
        /// Revit makes a truly unbound line.
        /// </summary>
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction);
        public XYZ Origin => start;
        public XYZ Direction => (end - start).Normalize();
        internal override int Segments => 1;
        public override double Length => start.DistanceTo(end);
        internal override XYZ At(double t) => start + (end - start) * t;
    }

    public class Arc : Curve
    {
        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            Center = center; Radius = radius; this.startAngle = startAngle; this.endAngle = endAngle; XDirection = xAxis.Normalize(); YDirection = yAxis.Normalize();
        }
        private readonly double startAngle, endAngle;
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public override double Length => Radius * (endAngle - startAngle);
        internal override int Segments => Math.Max(8, (int)Math.Ceiling((endAngle - startAngle) / (Math.PI / 24)));
        internal override XYZ At(double t)
        {
            var angle = startAngle + (endAngle - startAngle) * t;
            return Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
        }
        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            Create(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 0 || endAngle <= startAngle) throw new Exceptions.ArgumentException("The arc needs a positive radius and an end angle after its start angle.");
            return new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        }
        /// <summary>The arc from end0 to end1 through pointOnArc (the circle through the three points).</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = end0; var b = pointOnArc; var c = end1;
            var ab = b - a; var ac = c - a; var normal = ab.CrossProduct(ac);
            if (normal.GetLength() < 1e-9) throw new Exceptions.ArgumentsInconsistentException("The three points lie on one line.");
            var center = a + (normal.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(normal) * ab.DotProduct(ab)) / (2 * normal.DotProduct(normal));
            var x = (a - center).Normalize(); var y = normal.Normalize().CrossProduct(x);
            double Angle(XYZ p) { var v = p - center; var angle = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return angle < 0 ? angle + 2 * Math.PI : angle; }
            return new Arc(center, center.DistanceTo(a), 0, Angle(c), x, y);
        }
    }

    /// <summary>A rational B-spline evaluated with de Boor's algorithm.</summary>
    public class NurbSpline : Curve
    {
        private NurbSpline(int degree, IList<double> knots, IList<XYZ> points, IList<double> weights)
        {
            Degree = degree; Knots = knots.ToList(); CtrlPoints = points.ToList(); Weights = weights?.ToList() ?? points.Select(_ => 1.0).ToList();
            if (Knots.Count != CtrlPoints.Count + degree + 1) throw new Exceptions.ArgumentException("The knot count must be the control point count plus degree plus one.");
            if (Weights.Count != CtrlPoints.Count) throw new Exceptions.ArgumentException("There must be one weight per control point.");
        }
        public int Degree { get; }
        internal List<double> Knots { get; }
        public IList<XYZ> CtrlPoints { get; }
        internal List<double> Weights { get; }
        public bool isRational => Weights.Any(w => Math.Abs(w - 1) > 1e-12);
        internal override int Segments => Math.Max(16, CtrlPoints.Count * 8);
        public static NurbSpline CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints) => CreateCurve(degree, knots, controlPoints, null);
        public static NurbSpline CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints, IList<double> weights)
        {
            if (degree < 1 || controlPoints.Count <= degree) throw new Exceptions.ArgumentException("A spline of degree " + degree + " needs more than " + degree + " control points.");
            return new NurbSpline(degree, knots, controlPoints, weights);
        }
        /// <summary>Clamped uniform knots with degree up to 3.</summary>
        public static NurbSpline CreateCurve(IList<XYZ> controlPoints, IList<double> weights)
        {
            if (controlPoints.Count < 2) throw new Exceptions.ArgumentException("A spline needs at least two control points.");
            int degree = Math.Min(3, controlPoints.Count - 1);
            int inner = controlPoints.Count - degree - 1;
            var knots = Enumerable.Repeat(0.0, degree + 1).Concat(Enumerable.Range(1, inner).Select(i => (double)i / (inner + 1))).Concat(Enumerable.Repeat(1.0, degree + 1)).ToList();
            return new NurbSpline(degree, knots, controlPoints, weights);
        }
        internal override XYZ At(double t)
        {
            var (p, w) = BRepBuilderSurfaceGeometry.DeBoor(Degree, Knots, CtrlPoints.Select((point, i) => (point * Weights[i], Weights[i])).ToList(), Math.Clamp(t, 0, 1));
            return p / w;
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new();
        public CurveLoop() { }
        public static CurveLoop Create(IList<Curve> curves) { var loop = new CurveLoop(); foreach (var curve in curves) loop.Append(curve); return loop; }
        public static CurveLoop CreateViaCopy(CurveLoop source) => Create(source.curves);
        public void Append(Curve curve)
        {
            if (curves.Count > 0 && !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new Exceptions.ArgumentException("The curve does not start where the loop's last curve ends.");
            curves.Add(curve);
        }
        public int NumberOfCurves() => curves.Count;
        public bool IsOpen() => curves.Count == 0 || !curves[^1].GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), 1e-6);
        public double GetExactLength() => curves.Sum(c => c.Length);
        /// <summary>
        /// Always true in this stub, unlike Revit, which returns false for a loop whose curves do
        /// not lie in one plane.
        /// </summary>
        public bool HasPlane() => true;
        public Plane GetPlane()
        {
            var points = curves.SelectMany(c => c.Tessellate()).ToList();
            var normal = XYZ.Zero;
            for (int i = 0; i < points.Count; i++) normal += points[i].CrossProduct(points[(i + 1) % points.Count]);
            return Plane.CreateByNormalAndOrigin(normal.IsZeroLength() ? XYZ.BasisZ : normal, points.FirstOrDefault() ?? XYZ.Zero);
        }
        public bool IsCounterclockwise(XYZ normal) => GetPlane().Normal.DotProduct(normal) > 0;
        public void Flip() { var reversed = curves.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList(); curves.Clear(); curves.AddRange(reversed); }
        public void Transform(Transform transform) { var moved = curves.Select(c => c.CreateTransformed(transform)).ToList(); curves.Clear(); curves.AddRange(moved); }
        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) { var copy = CreateViaCopy(loop); copy.Transform(transform); return copy; }
        internal IList<XYZ> Polygon() => curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> items = new();
        public void Append(Curve curve) => items.Add(curve);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Curve get_Item(int index) => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> items = new();
        public void Append(CurveArray array) => items.Add(array);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public CurveArray get_Item(int index) => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class BoundingBoxXYZ : IStateful
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        object IStateful.CloneState() => new BoundingBoxXYZ { Min = Min, Max = Max, Transform = new Transform(Transform), Enabled = Enabled };
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public bool Intersects(Outline other, double tolerance) =>
            MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance && point.Y >= MinimumPoint.Y - tolerance &&
            point.Y <= MaximumPoint.Y + tolerance && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;
    }

    public class Frame
    {
        public Frame() : this(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ) { }
        public Frame(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ; }
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public class GeometryObject
    {
        /// <summary>
        /// Every geometry object gives the invalid id here. Revit returns the id of the graphics
        /// style assigned to the object.
        /// </summary>
        public ElementId GraphicsStyleId => ElementId.InvalidElementId;
        public bool Visibility => true;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(items.Select(item => item is Solid solid ? solid.Transformed(transform) : item));
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbolGeometry;
        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { this.symbolGeometry = symbolGeometry; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => symbolGeometry.GetTransformed(Transform);
        public GeometryElement GetSymbolGeometry() => symbolGeometry;
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        internal Reference(ElementId id, GeometryObject geometry) { ElementId = id; Geometry = geometry; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
        internal GeometryObject Geometry { get; }
        /// <summary>
        /// The string is built from the element id plus a marker for geometry references. Revit's
        /// stable representation is built from the element's UniqueId and geometry indices, so
        /// strings from this stub do not match Revit's format.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) => ElementId + (Geometry == null ? string.Empty : ":geometry");
    }

    public class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> items = new();
        public void Append(Reference reference) => items.Add(reference);
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Reference get_Item(int index) => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>Three vertex indices into a mesh's vertices.</summary>
    public class MeshTriangle
    {
        private readonly XYZ[] vertices;
        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { vertices = new[] { a, b, c }; }
        public XYZ get_Vertex(int index) => vertices[index];
        internal XYZ Normal => (vertices[1] - vertices[0]).CrossProduct(vertices[2] - vertices[0]);
        internal double Area => Normal.GetLength() / 2;
        internal XYZ Centre => (vertices[0] + vertices[1] + vertices[2]) / 3;
        internal MeshTriangle Flipped() => new MeshTriangle(vertices[0], vertices[2], vertices[1]);
        /// <summary>Four triangles through the edge midpoints, same winding.</summary>
        internal MeshTriangle[] Split()
        {
            XYZ Mid(int a, int b) => (vertices[a] + vertices[b]) / 2;
            var (ab, bc, ca) = (Mid(0, 1), Mid(1, 2), Mid(2, 0));
            return new[] { new MeshTriangle(vertices[0], ab, ca), new MeshTriangle(ab, vertices[1], bc), new MeshTriangle(ca, bc, vertices[2]), new MeshTriangle(ab, bc, ca) };
        }
    }

    public class Mesh : GeometryObject
    {
        internal readonly List<MeshTriangle> triangles;
        internal Mesh(IEnumerable<MeshTriangle> triangles) { this.triangles = triangles.ToList(); }
        public int NumTriangles => triangles.Count;
        public MeshTriangle get_Triangle(int index) => triangles[index];
        public IList<XYZ> Vertices => triangles.SelectMany(t => new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }).Distinct(new PointComparer()).ToList();
        public Mesh get_Transformed(Transform transform) => new Mesh(triangles.Select(t => new MeshTriangle(transform.OfPoint(t.get_Vertex(0)), transform.OfPoint(t.get_Vertex(1)), transform.OfPoint(t.get_Vertex(2)))));
    }

    internal sealed class PointComparer : IEqualityComparer<XYZ>
    {
        private static long Key(double value) => (long)Math.Round(value * 1e6);
        public bool Equals(XYZ a, XYZ b) => Key(a.X) == Key(b.X) && Key(a.Y) == Key(b.Y) && Key(a.Z) == Key(b.Z);
        public int GetHashCode(XYZ p) => HashCode.Combine(Key(p.X), Key(p.Y), Key(p.Z));
    }

    public class Edge : GeometryObject
    {
        private readonly XYZ start, end;
        internal Edge(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public double ApproximateLength => start.DistanceTo(end);
        public Curve AsCurve() => Line.CreateBound(start, end);
        public XYZ Evaluate(double parameter) => start + (end - start) * parameter;
        public IList<XYZ> Tessellate() => new List<XYZ> { start, end };
    }

    public class EdgeArray : IEnumerable
    {
        internal readonly List<Edge> items;
        internal EdgeArray(IEnumerable<Edge> edges) { items = edges.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Edge get_Item(int index) => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable
    {
        internal readonly List<EdgeArray> items;
        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { items = loops.ToList(); }
        public int Size => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A face: a set of coplanar triangles of a solid.</summary>
    public class Face : GeometryObject
    {
        internal readonly List<MeshTriangle> triangles;
        internal ElementId ownerId = ElementId.InvalidElementId;
        internal Face(IEnumerable<MeshTriangle> triangles) { this.triangles = triangles.ToList(); }
        public double Area => triangles.Sum(t => t.Area);
        public Reference Reference => new Reference(ownerId, this);
        public Mesh Triangulate() => new Mesh(triangles);
        public Mesh Triangulate(double levelOfDetail) => Triangulate();
        public XYZ ComputeNormal(UV point) => triangles.Count == 0 ? XYZ.BasisZ : triangles.Aggregate(XYZ.Zero, (sum, t) => sum + t.Normal).Normalize();
        public bool IsTwoSided => false;
        /// <summary>
        /// Always the invalid id in this stub. Revit returns the id of the material painted or
        /// assigned on the face.
        /// </summary>
        public ElementId MaterialElementId => ElementId.InvalidElementId;

        /// <summary>The face's boundary: triangle edges used once, chained into loops.</summary>
        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var comparer = new PointComparer();
            var edges = new List<(XYZ A, XYZ B)>();
            foreach (var t in triangles)
                for (int i = 0; i < 3; i++)
                {
                    var a = t.get_Vertex(i); var b = t.get_Vertex((i + 1) % 3);
                    var twin = edges.FindIndex(e => comparer.Equals(e.A, b) && comparer.Equals(e.B, a));
                    if (twin >= 0) edges.RemoveAt(twin); else edges.Add((a, b));
                }
            var loops = new List<CurveLoop>();
            while (edges.Count > 0)
            {
                var loop = new CurveLoop();
                var current = edges[0]; edges.RemoveAt(0);
                var first = current.A;
                while (true)
                {
                    loop.Append(Line.CreateBound(current.A, current.B));
                    if (comparer.Equals(current.B, first)) break;
                    var next = edges.FindIndex(e => comparer.Equals(e.A, current.B));
                    if (next < 0) break;
                    current = edges[next]; edges.RemoveAt(next);
                }
                loops.Add(loop);
            }
            return loops;
        }

        /// <summary>
        /// Every edge is a straight segment between loop points here. Revit edges can be arcs or
        /// splines.
        /// </summary>
        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(GetEdgesAsCurveLoops().Select(loop => new EdgeArray(loop.Select(c => new Edge(c.GetEndPoint(0), c.GetEndPoint(1))))));
    }

    public class PlanarFace : Face
    {
        internal PlanarFace(IEnumerable<MeshTriangle> triangles) : base(triangles) { }
        public XYZ FaceNormal => ComputeNormal(null);
        public XYZ Origin => triangles.Count == 0 ? XYZ.Zero : triangles[0].get_Vertex(0);
    }

    public class FaceArray : IEnumerable
    {
        internal readonly List<Face> items;
        internal FaceArray(IEnumerable<Face> faces) { items = faces.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public Face get_Item(int index) => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A solid held as a closed triangle mesh; volume, area, faces and box come from it.</summary>
    public class Solid : GeometryObject
    {
        internal readonly List<MeshTriangle> triangles;
        internal Solid(IEnumerable<MeshTriangle> triangles) { this.triangles = triangles.ToList(); }
        /// <summary>The element whose geometry this is; its faces' references name it.</summary>
        internal ElementId ownerId = ElementId.InvalidElementId;

        /// <summary>Signed volume by the divergence theorem (taken about the first vertex, so a mesh far from the origin keeps its precision).</summary>
        public double Volume
        {
            get
            {
                if (triangles.Count == 0) return 0;
                var o = triangles[0].get_Vertex(0);
                return triangles.Sum(t => (t.get_Vertex(0) - o).DotProduct((t.get_Vertex(1) - o).CrossProduct(t.get_Vertex(2) - o))) / 6;
            }
        }
        public double SurfaceArea => triangles.Sum(t => t.Area);
        public XYZ ComputeCentroid()
        {
            double volume = 0; var sum = XYZ.Zero;
            foreach (var t in triangles)
            {
                var v = t.get_Vertex(0).DotProduct(t.get_Vertex(1).CrossProduct(t.get_Vertex(2))) / 6;
                volume += v; sum += (t.get_Vertex(0) + t.get_Vertex(1) + t.get_Vertex(2)) * (v / 4);
            }
            return Math.Abs(volume) < 1e-12 ? XYZ.Zero : sum / volume;
        }

        /// <summary>Triangles grouped by plane (same normal and offset) make the faces.</summary>
        public FaceArray Faces => new FaceArray(triangles.Where(t => t.Area > 1e-12)
            .GroupBy(t => { var n = t.Normal.Normalize(); return (Math.Round(n.X, 6), Math.Round(n.Y, 6), Math.Round(n.Z, 6), Math.Round(n.DotProduct(t.get_Vertex(0)), 6)); })
            .Select(g => (Face)new PlanarFace(g) { ownerId = ownerId }));

        public EdgeArray Edges
        {
            get
            {
                var comparer = new PointComparer();
                var seen = new HashSet<(long, long, long, long, long, long)>();
                var edges = new List<Edge>();
                foreach (var face in Faces.items)
                    foreach (var loop in face.GetEdgesAsCurveLoops())
                        foreach (var curve in loop)
                        {
                            var a = curve.GetEndPoint(0); var b = curve.GetEndPoint(1);
                            if (comparer.GetHashCode(a) > comparer.GetHashCode(b)) (a, b) = (b, a);
                            long K(double v) => (long)Math.Round(v * 1e6);
                            if (seen.Add((K(a.X), K(a.Y), K(a.Z), K(b.X), K(b.Y), K(b.Z)))) edges.Add(new Edge(a, b));
                        }
                return new EdgeArray(edges);
            }
        }

        public BoundingBoxXYZ GetBoundingBox()
        {
            var points = triangles.SelectMany(t => new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }).ToList();
            if (points.Count == 0) return new BoundingBoxXYZ();
            return new BoundingBoxXYZ { Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)), Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)) };
        }

        /// <summary>The same mesh turned so that its normals face outwards (positive volume).</summary>
        internal Solid Outward() => Volume >= 0 ? this : new Solid(triangles.Select(t => t.Flipped()));

        internal Solid Transformed(Transform transform) =>
            new Solid(triangles.Select(t => new MeshTriangle(transform.OfPoint(t.get_Vertex(0)), transform.OfPoint(t.get_Vertex(1)), transform.OfPoint(t.get_Vertex(2)))));

        /// <summary>An axis-aligned box, outward-facing triangles.</summary>
        internal static Solid Box(XYZ min, XYZ max)
        {
            XYZ P(int i) => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            return new Solid(quads.SelectMany(q => new[] { new MeshTriangle(P(q[0]), P(q[1]), P(q[2])), new MeshTriangle(P(q[0]), P(q[2]), P(q[3])) }));
        }

        /// <summary>A closed polygon extruded upwards by height.</summary>
        internal static Solid Prism(IList<XYZ> polygon, double height) => MeshWork.Tube(new[] { polygon, polygon.Select(p => p + XYZ.BasisZ * height).ToList() });
    }

    public static class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
        public static Solid Clone(Solid solid) => new Solid(solid.triangles);
    }
}
