// Stand-in for Revit's default project template (continued): the catalogue the reading tools list -
// materials, loadable families with types (doors, structural columns, an adaptive
// panel), rebar bar types and a plan view template.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RevitHost
{
    public static partial class ProjectTemplate
    {
        /// <summary>Adds the catalogue inside the template's open transaction.</summary>
        private static void AddCatalogue(Document document)
        {
            document.Add(new Material { Name = "Concrete", MaterialClass = "Concrete", MaterialCategory = "Concrete", Color = new Color(192, 192, 192) }, BuiltInCategory.OST_Materials);
            document.Add(new Material { Name = "Glass", MaterialClass = "Glass", MaterialCategory = "Glass", Color = new Color(200, 220, 240), Transparency = 80 }, BuiltInCategory.OST_Materials);
            foreach (var (family, category, placement, types) in new[]
            {
                ("Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted, new[] { "0915 x 2134mm", "0762 x 2032mm" }),
                ("Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.OneLevelBased, new[] { "300 x 450mm" }),
                ("Adaptive Panel", BuiltInCategory.OST_GenericModel, FamilyPlacementType.Adaptive, new[] { "Panel" }),
            })
            {
                // Revit loads families from files through LoadFamily, but this stub adds one
                // directly.
                var loaded = document.Add(new Family { Name = family, familyCategory = category, FamilyPlacementType = placement, isAdaptive = placement == FamilyPlacementType.Adaptive });
                foreach (var type in types) document.Add(new FamilySymbol { Name = type, familyId = loaded.Id }, category);
            }
            foreach (var (name, diameter) in new[] { ("10M", 11.3), ("16M", 16.0) })
                document.Add(new RebarBarType { Name = name, BarNominalDiameter = diameter * Mm, BarModelDiameter = diameter * Mm }, BuiltInCategory.OST_Rebar);
            var planType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan);
            // Revit's View.IsTemplate is read-only, and templates come from CreateViewTemplate,
            // but this stub sets it directly.
            View.Make<ViewPlan>(document, planType.Id, ViewType.FloorPlan, "Architectural Plan").IsTemplate = true;
        }
    }
}
