// Stand-in for the Revit API (Autodesk.Revit.DB.Structure): structural types and free-form rebar
// (reached by reflection: Rebar.CreateFreeForm, RebarBarType, RebarStyle). Free-form rebar is made
// only in a wall, floor, roof or structural member and only with bars inside the host's extent;
// otherwise the result says why and holds no rebar.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }

    public enum RebarStyle { Standard, StirrupTie }

    public class RebarBarType : ElementType
    {
        public double BarModelDiameter { get; internal set; }
        public double BarNominalDiameter { get; internal set; }
    }

    /// <summary>What CreateFreeForm hands back (the add-in reads its Rebar property by reflection): the rebar, or none and the reason.</summary>
    public class RebarFreeFormResult
    {
        private readonly string reason;
        internal RebarFreeFormResult(Rebar rebar, string reason = null) { Rebar = rebar; this.reason = reason; }
        public Rebar Rebar { get; }
        public override string ToString() => reason ?? "Success";
    }

    public class Rebar : Element
    {
        internal List<List<Curve>> bars = new();
        public RebarStyle Style { get; internal set; }
        public int Quantity => bars.Count;
        public double TotalLength => bars.Sum(bar => bar.Sum(curve => curve.Length));

        /// <summary>Reached by reflection: five parameters (document, bar type, host, curves, style).</summary>
        public static RebarFreeFormResult CreateFreeForm(Document document, RebarBarType barType, Element host, IList<IList<Curve>> curves, RebarStyle style)
        {
            if (barType?.Document != document || host?.Document != document) throw new Exceptions.ArgumentException("The bar type and the host must belong to the document.");
            if (host is not (Wall or Floor or RoofBase) && host is not FamilyInstance { StructuralType: not StructuralType.NonStructural })
                return new RebarFreeFormResult(null, "The host cannot contain rebar.");
            var box = host.get_BoundingBox(null);
            var points = curves.SelectMany(bar => bar).SelectMany(curve => curve.Tessellate()).ToList();
            if (box == null || points.Any(p => p.X < box.Min.X - 1e-6 || p.Y < box.Min.Y - 1e-6 || p.Z < box.Min.Z - 1e-6 || p.X > box.Max.X + 1e-6 || p.Y > box.Max.Y + 1e-6 || p.Z > box.Max.Z + 1e-6))
                return new RebarFreeFormResult(null, "The bars do not lie inside the host.");
            var rebar = document.Add(new Rebar { typeId = barType.Id, hostId = host.Id, LevelId = host.LevelId, Name = barType.Name, Style = style, bars = curves.Select(bar => bar.ToList()).ToList() }, BuiltInCategory.OST_Rebar);
            rebar.AddParameter("Comments", StorageType.String, string.Empty, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return new RebarFreeFormResult(rebar, null);
        }

        internal override IEnumerable<Parameter> Computed()
        {
            yield return Computed("Bar Diameter", BuiltInParameter.INVALID, () => (Document.GetElement(typeId) as RebarBarType)?.BarNominalDiameter ?? 0, SpecTypeId.Length);
            yield return Computed("Total Bar Length", BuiltInParameter.INVALID, () => TotalLength, SpecTypeId.Length);
            yield return new Parameter(this, "Quantity", StorageType.Integer, BuiltInParameter.INVALID, true, SpecTypeId.Number) { getter = () => Quantity };
        }

        internal override IEnumerable<XYZ> GeometryPoints() => bars.SelectMany(bar => bar).SelectMany(curve => curve.Tessellate());
    }
}
