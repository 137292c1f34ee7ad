// Stand-in for AutoCAD's geometry types (Autodesk.AutoCAD.Geometry): plain points, vectors and affine 4x4 matrices.
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y})");
    }

    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new(0, 0, 0);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d ZAxis => new(0, 0, 1);
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        internal Vector3d Normal => new(X / Length, Y / Length, Z / Length);
        internal Vector3d Cross(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public static Vector3d operator *(double s, Vector3d v) => new(s * v.X, s * v.Y, s * v.Z);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
    }

    public readonly struct Line3d
    {
        public Line3d(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        internal Point3d StartPoint { get; }
        internal Point3d EndPoint { get; }
    }

    public readonly struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        internal Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        internal double X { get; }
        internal double Y { get; }
        internal double Z { get; }
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X},{Y},{Z})");
    }

    /// <summary>Row-major affine matrix: rows 0..2 hold the linear part and the translation in column 3.</summary>
    public readonly struct Matrix3d
    {
        private readonly double[] _m;
        private Matrix3d(double[] m) { _m = m; }
        private double this[int r, int c] => (_m ?? Identity._m)[r * 4 + c];

        internal static Matrix3d Identity => Linear(1, 0, 0, 0, 1, 0, 0, 0, 1, new Vector3d(0, 0, 0));
        internal static Matrix3d Linear(double a, double b, double c, double d, double e, double f, double g, double h, double i, Vector3d t) =>
            new(new[] { a, b, c, t.X, d, e, f, t.Y, g, h, i, t.Z, 0, 0, 0, 1 });
        public static Matrix3d Displacement(Vector3d v) => Linear(1, 0, 0, 0, 1, 0, 0, 0, 1, v);
        public static Matrix3d Scaling(double factor, Point3d center) => Scaling(new Scale3d(factor), center);
        internal static Matrix3d Scaling(Scale3d s, Point3d c) =>
            Linear(s.X, 0, 0, 0, s.Y, 0, 0, 0, s.Z, new Vector3d(c.X - s.X * c.X, c.Y - s.Y * c.Y, c.Z - s.Z * c.Z));

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.Normal;
            double cos = Math.Cos(angle), sin = Math.Sin(angle), k = 1 - cos;
            var r = Linear(cos + u.X * u.X * k, u.X * u.Y * k - u.Z * sin, u.X * u.Z * k + u.Y * sin,
                u.Y * u.X * k + u.Z * sin, cos + u.Y * u.Y * k, u.Y * u.Z * k - u.X * sin,
                u.Z * u.X * k - u.Y * sin, u.Z * u.Y * k + u.X * sin, cos + u.Z * u.Z * k, new Vector3d(0, 0, 0));
            return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
        }

        /// <summary>Reflection in the plane through the line and perpendicular to the XY plane.</summary>
        public static Matrix3d Mirroring(Line3d line)
        {
            var n = (line.EndPoint - line.StartPoint).Cross(Vector3d.ZAxis).Normal;
            var d = 2 * (n.X * line.StartPoint.X + n.Y * line.StartPoint.Y + n.Z * line.StartPoint.Z);
            return Linear(1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z,
                -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z, d * n);
        }

        /// <summary>Plane axes from the normal by the arbitrary-axis rule of the drawing format.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.Normal;
            var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : Vector3d.ZAxis).Cross(n).Normal;
            var ay = n.Cross(ax).Normal;
            return Linear(ax.X, ay.X, n.X, ax.Y, ay.Y, n.Y, ax.Z, ay.Z, n.Z, new Vector3d(0, 0, 0));
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var m = new double[16];
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    for (var k = 0; k < 4; k++) m[r * 4 + c] += a[r, k] * b[k, c];
            return new Matrix3d(m);
        }

        public Matrix3d Inverse()
        {
            var (det, m) = (Determinant, this);
            double C(int r, int c) => m[(r + 1) % 3, (c + 1) % 3] * m[(r + 2) % 3, (c + 2) % 3] - m[(r + 1) % 3, (c + 2) % 3] * m[(r + 2) % 3, (c + 1) % 3];
            var l = Linear(C(0, 0) / det, C(1, 0) / det, C(2, 0) / det, C(0, 1) / det, C(1, 1) / det, C(2, 1) / det,
                C(0, 2) / det, C(1, 2) / det, C(2, 2) / det, new Vector3d(0, 0, 0));
            var t = l.Apply(new Vector3d(this[0, 3], this[1, 3], this[2, 3]));
            return Displacement(-1 * t) * l;
        }

        internal double Determinant =>
            this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1]) - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0])
            + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]);
        internal Point3d Apply(Point3d p) => new(
            this[0, 0] * p.X + this[0, 1] * p.Y + this[0, 2] * p.Z + this[0, 3],
            this[1, 0] * p.X + this[1, 1] * p.Y + this[1, 2] * p.Z + this[1, 3],
            this[2, 0] * p.X + this[2, 1] * p.Y + this[2, 2] * p.Z + this[2, 3]);
        internal Vector3d Apply(Vector3d v) => Apply(Point3d.Origin + v) - Apply(Point3d.Origin);
        /// <summary>Length a unit X vector takes on: the uniform scale of a similarity transform.</summary>
        internal double ScaleFactor => Apply(new Vector3d(1, 0, 0)).Length;
        internal double Angle => Math.Atan2(Apply(new Vector3d(1, 0, 0)).Y, Apply(new Vector3d(1, 0, 0)).X);
        internal bool Mirrors => Determinant < 0;
    }
}
