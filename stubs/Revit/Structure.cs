// Stand-in for the Revit API (Autodesk.Revit.DB.Structure): structural types and free-form rebar
// (reached by reflection: Rebar.CreateFreeForm, RebarBarType, RebarStyle).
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

    /// <summary>What CreateFreeForm hands back; the add-in reads its Rebar property by reflection.</summary>
    public class RebarFreeFormResult
    {
        internal RebarFreeFormResult(Rebar rebar) { Rebar = rebar; }
        public Rebar Rebar { get; }
    }

    public class Rebar : Element
    {
        /// <summary>Reached by reflection: five parameters (document, bar type, host, curves, style).</summary>
        public static RebarFreeFormResult CreateFreeForm(Document document, RebarBarType barType, Element host, IList<IList<Curve>> curves, RebarStyle style) =>
            throw new NotImplementedException("stand-in: Rebar.CreateFreeForm");
    }
}
