// Stand-in for AutoCAD's entity classes (Autodesk.AutoCAD.DatabaseServices): plain geometry that TransformBy
// really moves, rotates, scales and mirrors, with extents, lengths, areas and offsets computed from it.
using System.Collections;
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Lineweights: ByLayer, or the weight in hundredths of a millimetre.</summary>
    public enum LineWeight { ByLayer = -1 }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        /// <summary>The drawing's current layer (always "0" here), color, linetype and lineweight ByLayer and, per
        /// kind, the current style.</summary>
        public void SetDatabaseDefaults(Database db)
        {
            Layer = "0";
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            Linetype = "ByLayer";
            LineWeight = LineWeight.ByLayer;
            Defaults(db);
        }
        internal virtual void Defaults(Database db) { }
        public virtual void TransformBy(Matrix3d transform) { }
        public virtual Extents3d GeometricExtents => throw new AcException("eInvalidExtents");
        internal override IEnumerable<DBObject> Uses() => Db?.Layers.Find(Layer) is { } layer ? [layer] : [];

        internal static Point3d P(Point2d p) => new(p.X, p.Y, 0);
        internal static Point2d P(Point3d p) => new(p.X, p.Y);
        internal static DBObjectCollection One(DBObject item) { var c = new DBObjectCollection(); c.Add(item); return c; }
        /// <summary>End points and the quadrant points an arc passes through, for extents.</summary>
        internal static IEnumerable<Point3d> ArcPoints(Point3d center, double radius, double start, double sweep)
        {
            for (var k = 0; k < 4; k++)
            {
                var t = (Math.Sign(sweep) * (k * Math.PI / 2 - start) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                if (t <= Math.Abs(sweep)) yield return new Point3d(center.X + radius * Math.Cos(k * Math.PI / 2), center.Y + radius * Math.Sin(k * Math.PI / 2), center.Z);
            }
            foreach (var a in new[] { start, start + sweep }) yield return new Point3d(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), center.Z);
        }
        internal static double Angle(Point3d center, Point3d p) => Math.Atan2(p.Y - center.Y, p.X - center.X);
    }

    public abstract class Curve : Entity
    {
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public abstract double GetDistanceAtParameter(double value);
        /// <summary>A positive distance offsets to the right of the curve's direction (outward for circles and
        /// counterclockwise arcs).</summary>
        public abstract DBObjectCollection GetOffsetCurves(double offsetDist);
    }

    public sealed class Line : Curve
    {
        internal Point3d StartPoint, EndPoint;
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public override double StartParam => 0;
        public override double EndParam => (EndPoint - StartPoint).Length;
        public override double GetDistanceAtParameter(double value) => value;
        public override void TransformBy(Matrix3d transform) { StartPoint = transform.Apply(StartPoint); EndPoint = transform.Apply(EndPoint); }
        public override Extents3d GeometricExtents => Extents3d.Of([StartPoint, EndPoint]);
        /// <summary>
        /// Only the layer and color carry over to the offset copy, so its linetype and lineweight
        /// stay at ByLayer, whereas AutoCAD's offset curves keep the source's properties. The
        /// circle, arc and polyline offsets below copy the same two properties.
        /// </summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var d = (EndPoint - StartPoint).Normal;
            var shift = offsetDist * new Vector3d(d.Y, -d.X, 0);
            return One(new Line(StartPoint + shift, EndPoint + shift) { Layer = Layer, Color = Color });
        }
    }

    public sealed class Circle : Curve
    {
        internal Point3d Center;
        internal double Radius;
        /// <summary>
        /// The normal argument is ignored in this stub and never stored, so the circle is handled
        /// as if it lay flat in the XY directions; AutoCAD keeps the given normal and draws the
        /// circle in that plane.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public double Area => Math.PI * Radius * Radius;
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        public override double GetDistanceAtParameter(double value) => value * Radius;
        public override void TransformBy(Matrix3d transform) { Center = transform.Apply(Center); Radius *= transform.ScaleFactor; }
        public override Extents3d GeometricExtents => Extents3d.Of([Center + new Vector3d(-Radius, -Radius, 0), Center + new Vector3d(Radius, Radius, 0)]);
        public override DBObjectCollection GetOffsetCurves(double offsetDist) => Radius + offsetDist > 0
            ? One(new Circle(Center, Vector3d.ZAxis, Radius + offsetDist) { Layer = Layer, Color = Color })
            : throw new AcException("eInvalidInput");
    }

    public sealed class Arc : Curve
    {
        internal Point3d Center;
        internal double Radius, StartAngle, EndAngle;
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        /// <summary>Counterclockwise sweep from start to end, in (0, 2 pi].</summary>
        private double Sweep => (((EndAngle - StartAngle) % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI) is var s && s == 0 ? 2 * Math.PI : s;
        private Point3d At(double angle) => new(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + Sweep;
        public override double GetDistanceAtParameter(double value) => (value - StartAngle) * Radius;
        public override void TransformBy(Matrix3d transform)
        {
            var (start, end) = (transform.Apply(At(StartAngle)), transform.Apply(At(EndAngle)));
            Center = transform.Apply(Center);
            Radius *= transform.ScaleFactor;
            // A mirror turns the arc clockwise, so its ends swap to keep it counterclockwise.
            if (transform.Mirrors) (start, end) = (end, start);
            (StartAngle, EndAngle) = (Angle(Center, start), Angle(Center, end));
        }
        public override Extents3d GeometricExtents => Extents3d.Of(ArcPoints(Center, Radius, StartAngle, Sweep));
        public override DBObjectCollection GetOffsetCurves(double offsetDist) => Radius + offsetDist > 0
            ? One(new Arc(Center, Radius + offsetDist, StartAngle, EndAngle) { Layer = Layer, Color = Color })
            : throw new AcException("eInvalidInput");
    }

    public sealed class Polyline : Curve
    {
        internal List<(Point2d Point, double Bulge)> Vertices = new();
        public bool Closed { get; internal set; }
        public int NumberOfVertices => Vertices.Count;
        public Point2d GetPoint2dAt(int index) => Vertices[index].Point;
        /// <summary>
        /// The start and end widths are ignored in this stub, which stores only the point and the
        /// bulge; AutoCAD keeps both widths on the vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => Vertices.Insert(index, (pt, bulge));
        public override object Clone() { var copy = (Polyline)base.Clone(); copy.Vertices = Vertices.ToList(); return copy; }

        private int Segments => Closed ? Vertices.Count : Vertices.Count - 1;
        private (Point2d A, Point2d B, double Bulge) Segment(int i) => (Vertices[i].Point, Vertices[(i + 1) % Vertices.Count].Point, Vertices[i].Bulge);
        /// <summary>Arc of a bulged segment: center, radius and signed included angle (4 atan bulge).</summary>
        private static (Point3d Center, double Radius, double Sweep) ArcOf(Point2d a, Point2d b, double bulge)
        {
            var sweep = 4 * Math.Atan(bulge);
            var chord = a.GetDistanceTo(b);
            var h = chord / 2 / Math.Tan(sweep / 2);
            var (dx, dy) = ((b.X - a.X) / chord, (b.Y - a.Y) / chord);
            return (new Point3d((a.X + b.X) / 2 - dy * h, (a.Y + b.Y) / 2 + dx * h, 0), chord / 2 / Math.Abs(Math.Sin(sweep / 2)), sweep);
        }
        private static double Length((Point2d A, Point2d B, double Bulge) s) =>
            s.Bulge == 0 ? s.A.GetDistanceTo(s.B) : ArcOf(s.A, s.B, s.Bulge) is var arc ? Math.Abs(arc.Radius * arc.Sweep) : 0;

        public override double StartParam => 0;
        public override double EndParam => Segments;
        public override double GetDistanceAtParameter(double value)
        {
            var whole = (int)Math.Floor(value);
            var distance = Enumerable.Range(0, Math.Min(whole, Segments)).Sum(i => Length(Segment(i)));
            return whole < Segments ? distance + (value - whole) * Length(Segment(whole)) : distance;
        }

        /// <summary>Enclosed area of the outline taken as closed: shoelace plus the circular segments of bulges.</summary>
        public double Area
        {
            get
            {
                var area = 0.0;
                for (var i = 0; i < Vertices.Count; i++)
                {
                    var (a, b, bulge) = Segment(i);
                    area += (a.X * b.Y - b.X * a.Y) / 2;
                    if (bulge != 0 && (Closed || i < Vertices.Count - 1))
                    {
                        var arc = ArcOf(a, b, bulge);
                        area += Math.Sign(bulge) * arc.Radius * arc.Radius / 2 * (Math.Abs(arc.Sweep) - Math.Sin(Math.Abs(arc.Sweep)));
                    }
                }
                return Math.Abs(area);
            }
        }

        public override void TransformBy(Matrix3d transform) =>
            Vertices = Vertices.Select(v => (P(transform.Apply(P(v.Point))), transform.Mirrors ? -v.Bulge : v.Bulge)).ToList();

        public override Extents3d GeometricExtents => Extents3d.Of(Vertices.Select(v => P(v.Point)).Concat(
            Enumerable.Range(0, Math.Max(Segments, 0)).Select(Segment).Where(s => s.Bulge != 0).SelectMany(s =>
                ArcOf(s.A, s.B, s.Bulge) is var arc ? ArcPoints(arc.Center, arc.Radius, Angle(arc.Center, P(s.A)), arc.Sweep) : [])));

        /// <summary>Each vertex moves along the mitre of the normals of its two segments; bulges keep their
        /// included angle, so they stay as they are.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            // Direction of travel at the start and end of segment i (a bulge turns the chord by half its angle).
            (double Start, double End) Tangents(int i)
            {
                var (a, b, bulge) = Segment(i);
                var chord = Math.Atan2(b.Y - a.Y, b.X - a.X);
                var half = 2 * Math.Atan(bulge);
                return (chord - half, chord + half);
            }
            var copy = new Polyline { Closed = Closed, Layer = Layer, Color = Color };
            for (var i = 0; i < Vertices.Count; i++)
            {
                var incoming = i > 0 || Closed ? Tangents((i - 1 + Vertices.Count) % Vertices.Count).End : Tangents(0).Start;
                var outgoing = i < Segments ? Tangents(i).Start : incoming;
                var (n1, n2) = ((Math.Sin(incoming), -Math.Cos(incoming)), (Math.Sin(outgoing), -Math.Cos(outgoing)));
                var k = offsetDist / (1 + n1.Item1 * n2.Item1 + n1.Item2 * n2.Item2);
                var p = Vertices[i].Point;
                copy.Vertices.Add((new Point2d(p.X + k * (n1.Item1 + n2.Item1), p.Y + k * (n1.Item2 + n2.Item2)), Vertices[i].Bulge));
            }
            return One(copy);
        }
    }

    public class DBText : Entity
    {
        internal double Rotation;
        internal ObjectId TextStyleId;
        public Point3d Position { get; set; }
        public double Height { get; set; }
        public string TextString { get; set; } = "";
        internal override void Defaults(Database db) => TextStyleId = db.TextStyle;
        internal override IEnumerable<DBObject> Uses() => base.Uses().Append(TextStyleId.Target).Where(x => x is not null);
        public override void TransformBy(Matrix3d transform)
        {
            Position = transform.Apply(Position);
            Height *= transform.ScaleFactor;
            Rotation += transform.Angle;
        }
        /// <summary>A box one text height tall and one text height wide per character, turned by the rotation.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var box = new Extents3d(Position, Position + new Vector3d(Height * Math.Max(TextString.Length, 1), Height, 0));
                return Extents3d.Of(box.Corners().Select(Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Position).Apply));
            }
        }
    }

    public sealed class MText : Entity
    {
        internal ObjectId TextStyleId;
        public Point3d Location { get; set; }
        public double Height { get; set; }
        public string Contents { get; set; } = "";
        internal override void Defaults(Database db) => TextStyleId = db.TextStyle;
        internal override IEnumerable<DBObject> Uses() => base.Uses().Append(TextStyleId.Target).Where(x => x is not null);
        /// <summary>
        /// Only the location and the height change here; any rotation in the transform is dropped,
        /// whereas AutoCAD also turns the text's direction.
        /// </summary>
        public override void TransformBy(Matrix3d transform) { Location = transform.Apply(Location); Height *= transform.ScaleFactor; }
        /// <summary>Hangs below the location: one text height per line (\P or newline), one per character wide.</summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var lines = Contents.Split(["\\P", "\n"], StringSplitOptions.None);
                return Extents3d.Of([Location, Location + new Vector3d(Height * Math.Max(lines.Max(x => x.Length), 1), -Height * lines.Length, 0)]);
            }
        }
    }

    public sealed class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
    }

    public sealed class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        /// <summary>
        /// Only the tag, text, layer, position, height and rotation are copied in this stub. The
        /// color, linetype, lineweight and text style keep the reference's own values, whereas
        /// AutoCAD takes all of the definition's properties.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition attribute, Matrix3d blockTransform)
        {
            Tag = attribute.Tag;
            TextString = attribute.TextString;
            Layer = attribute.Layer;
            Position = attribute.Position;
            Height = attribute.Height;
            Rotation = attribute.Rotation;
            TransformBy(blockTransform);
        }
    }

    public sealed class AttributeCollection : IEnumerable
    {
        private readonly BlockReference _owner;
        internal readonly List<DBObject> Items = new();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public ObjectId AppendAttribute(AttributeReference attribute) => _owner.Db.Append(attribute, _owner, Items).ObjectId;
        public IEnumerator GetEnumerator() => Items.Where(x => !x.IsErased).Select(x => x.ObjectId).ToList().GetEnumerator();
    }

    public sealed class BlockReference : Entity
    {
        private AttributeCollection _attributes;
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new(1);
        public ObjectId BlockTableRecord { get; }
        public AttributeCollection AttributeCollection => _attributes ??= new AttributeCollection(this);
        private Matrix3d Placement => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
            * Matrix3d.Scaling(ScaleFactors, Point3d.Origin);
        /// <summary>Block coordinates (relative to the block's origin) to world.</summary>
        public Matrix3d BlockTransform => Placement * Matrix3d.Displacement(Point3d.Origin - ((BlockTableRecord)BlockTableRecord.Target).Origin);
        public override object Clone() { var copy = (BlockReference)base.Clone(); copy._attributes = null; return copy; }
        internal override IEnumerable<DBObject> Uses() => base.Uses().Append(BlockTableRecord.Target);

        public override void TransformBy(Matrix3d transform)
        {
            var placed = transform * Placement;
            var (x, y) = (placed.Apply(new Vector3d(1, 0, 0)), placed.Apply(new Vector3d(0, 1, 0)));
            Position = placed.Apply(Point3d.Origin);
            Rotation = Math.Atan2(x.Y, x.X);
            ScaleFactors = new Scale3d(x.Length, (x.X * y.Y - x.Y * y.X < 0 ? -1 : 1) * y.Length, ScaleFactors.Z * transform.ScaleFactor);
            foreach (var attribute in _attributes?.Items ?? []) ((Entity)attribute).TransformBy(transform);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var block = (BlockTableRecord)BlockTableRecord.Target;
                var points = new List<Point3d>();
                foreach (var entity in block.Items.Concat(_attributes?.Items ?? []).OfType<Entity>().Where(x => !x.IsErased))
                {
                    try { points.AddRange(entity.Owner == this ? entity.GeometricExtents.Corners() : entity.GeometricExtents.Corners().Select(BlockTransform.Apply)); }
                    catch (AcException) { }
                }
                return Extents3d.Of(points);
            }
        }
    }

    public abstract class Dimension : Entity
    {
        internal DimStyleTableRecord Overrides;
        internal string Text;
        public ObjectId DimensionStyle { get; set; }
        internal override void Defaults(Database db) => DimensionStyle = db.Dimstyle;
        internal override IEnumerable<DBObject> Uses() => base.Uses().Append(DimensionStyle.Target).Where(x => x is not null);
        public void SetDimstyleData(DimStyleTableRecord style) => Overrides = style.CopyValues();
        internal abstract double Measurement { get; }
        /// <summary>Regenerates the shown text from the measurement, the decimals and the trailing-zero rule.</summary>
        public void RecomputeDimensionBlock(bool updateBlock)
        {
            var style = Overrides ?? (DimStyleTableRecord)DimensionStyle.Target;
            Text = Measurement.ToString("F" + style.Dimdec, CultureInfo.InvariantCulture);
            if ((style.Dimzin & 8) != 0 && Text.Contains('.')) Text = Text.TrimEnd('0').TrimEnd('.');
        }
    }

    public sealed class RotatedDimension : Dimension
    {
        internal double Rotation;
        internal Point3d XLine1Point, XLine2Point, DimLinePoint;
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            (Rotation, XLine1Point, XLine2Point, DimLinePoint, Text, DimensionStyle) = (rotation, line1Point, line2Point, dimensionLinePoint, dimensionText, dimensionStyle);
        }
        private Vector3d Direction => new(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        private double Along(Vector3d v) => v.X * Direction.X + v.Y * Direction.Y;
        /// <summary>The distance between the extension line origins measured along the dimension line.</summary>
        internal override double Measurement => Math.Abs(Along(XLine2Point - XLine1Point));
        public override void TransformBy(Matrix3d transform)
        {
            (XLine1Point, XLine2Point, DimLinePoint) = (transform.Apply(XLine1Point), transform.Apply(XLine2Point), transform.Apply(DimLinePoint));
            Rotation += transform.Angle;
        }
        public override Extents3d GeometricExtents => Extents3d.Of([XLine1Point, XLine2Point, DimLinePoint,
            DimLinePoint + Along(XLine1Point - DimLinePoint) * Direction, DimLinePoint + Along(XLine2Point - DimLinePoint) * Direction]);
    }

    public sealed class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public double CustomScale { get; set; } = 1;
        public bool On { get; set; }
        /// <summary>
        /// Only the center point moves; the width, height and custom scale stay unchanged, whereas
        /// AutoCAD also scales a viewport's size with the transform.
        /// </summary>
        public override void TransformBy(Matrix3d transform) => CenterPoint = transform.Apply(CenterPoint);
        public override Extents3d GeometricExtents =>
            Extents3d.Of([CenterPoint + new Vector3d(-Width / 2, -Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0)]);
    }

    public sealed class Region : Entity
    {
        internal List<Point2d> Boundary = new();
        public double Area => Math.Abs(Boundary.Select((p, i) => p.X * Boundary[(i + 1) % Boundary.Count].Y - Boundary[(i + 1) % Boundary.Count].X * p.Y).Sum()) / 2;
    }
}
