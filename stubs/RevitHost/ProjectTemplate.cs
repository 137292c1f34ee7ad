// Stand-in for Revit's default project template: the plainest new project the add-in's tools
// need - two levels with plan views, a 3D view, wall, floor, ceiling and roof types, view family
// types, a text note type and a title block; loadable families to place (a door and a window hosted
// in walls, furniture and a generic model, a structural column and framing, an adaptive panel) and
// an area plan of Level 1.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace RevitHost
{
    public static partial class ProjectTemplate
    {
        private const double Mm = 1 / 304.8;

        /// <summary>A new project in the application, filled as the template says; its "Level 1" plan is the active view.</summary>
        public static Document Create(Application application)
        {
            var document = application.NewProjectDocument("DefaultMetric.rte");
            using var transaction = new Transaction(document, "Project template");
            transaction.Start();
            document.Add(new LevelType { Name = "Level Head" }, BuiltInCategory.OST_Levels);
            foreach (var family in new[] { ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.StructuralPlan, ViewFamily.AreaPlan, ViewFamily.ThreeDimensional,
                ViewFamily.Section, ViewFamily.Elevation, ViewFamily.Detail, ViewFamily.Drafting, ViewFamily.Schedule, ViewFamily.Sheet })
                document.Add(new ViewFamilyType { ViewFamily = family, Name = family == ViewFamily.ThreeDimensional ? "3D View" : Spaced(family.ToString()) });
            document.Add(new WallType { Name = "Generic - 200mm", familyName = "Basic Wall", thickness = 200 * Mm }, BuiltInCategory.OST_Walls);
            document.Add(new FloorType { Name = "Generic 300mm", familyName = "Floor", thickness = 300 * Mm }, BuiltInCategory.OST_Floors);
            document.Add(new CeilingType { Name = "Generic", familyName = "Compound Ceiling", thickness = 25 * Mm }, BuiltInCategory.OST_Ceilings);
            document.Add(new RoofType { Name = "Generic - 400mm", familyName = "Basic Roof", thickness = 400 * Mm }, BuiltInCategory.OST_Roofs);
            document.Add(new TextNoteType { Name = "2.5mm Arial", familyName = "Text" }, BuiltInCategory.OST_TextNotes);
            var titleBlocks = document.Add(new Family { Name = "A1 metric", familyCategory = BuiltInCategory.OST_TitleBlocks, FamilyPlacementType = FamilyPlacementType.ViewBased });
            document.Add(new FamilySymbol { Name = "A1", familyId = titleBlocks.Id }, BuiltInCategory.OST_TitleBlocks);

            // Area schemes, for area plans.
            document.Add(new AreaScheme { Name = "Gross Building", IsGrossBuildingArea = true }, BuiltInCategory.OST_AreaSchemes);
            document.Add(new AreaScheme { Name = "Rentable" }, BuiltInCategory.OST_AreaSchemes);

            var planType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan).Id;
            ViewPlan first = null;
            foreach (var (name, elevation) in new[] { ("Level 1", 0.0), ("Level 2", 4000 * Mm) })
            {
                var level = Level.Create(document, elevation);
                level.Name = name;
                var plan = ViewPlan.Create(document, planType, level.Id);
                first ??= plan;
            }
            var threeD = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            View3D.CreateIsometric(document, threeD.Id);
            AddMepAndSiteTypes(document);
            AddCatalogue(document);
            AddFamiliesAndAreaPlan(document, first.GenLevel);
            transaction.Commit();
            document.activeView = first;
            document.history.Clear();
            document.IsModified = false;
            return document;
        }

        /// <summary>Loadable families to place (sized types, not yet active) and an area plan of Level 1 for the gross building scheme.</summary>
        private static void AddFamiliesAndAreaPlan(Document document, Level level)
        {
            foreach (var (family, category, placement, type, width, height) in new[]
            {
                ("Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted, "0915 x 2134mm", 915, 2134),
                ("Single-Flush", BuiltInCategory.OST_Doors, FamilyPlacementType.OneLevelBasedHosted, "0762 x 2032mm", 762, 2032),
                ("Fixed", BuiltInCategory.OST_Windows, FamilyPlacementType.OneLevelBasedHosted, "0915 x 1220mm", 915, 1220),
                ("Desk", BuiltInCategory.OST_Furniture, FamilyPlacementType.OneLevelBased, "1525 x 0762mm", 1525, 730),
                ("Generic Box", BuiltInCategory.OST_GenericModel, FamilyPlacementType.OneLevelBased, "600mm", 600, 600),
                ("Concrete-Rectangular-Column", BuiltInCategory.OST_StructuralColumns, FamilyPlacementType.OneLevelBased, "300 x 450mm", 300, 450),
                ("Concrete-Rectangular Beam", BuiltInCategory.OST_StructuralFraming, FamilyPlacementType.CurveBased, "300 x 600mm", 300, 600),
                ("Adaptive Panel", BuiltInCategory.OST_GenericModel, FamilyPlacementType.Adaptive, "Panel", 0, 0),
            })
            {
                // The catalogue block may have loaded the family and type already; they gain their sizes here.
                var owner = document.elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == family)
                    ?? document.Add(new Family { Name = family, familyCategory = category, FamilyPlacementType = placement, isAdaptive = placement == FamilyPlacementType.Adaptive });
                owner.adaptivePoints = owner.isAdaptive ? 4 : 0;
                var symbol = document.elements.Values.OfType<FamilySymbol>().FirstOrDefault(t => t.familyId == owner.Id && t.Name == type)
                    ?? document.Add(new FamilySymbol { Name = type, familyId = owner.Id }, category);
                symbol.AddParameter("Width", StorageType.Double, width * Mm, BuiltInParameter.FAMILY_WIDTH_PARAM);
                symbol.AddParameter("Height", StorageType.Double, height * Mm, BuiltInParameter.FAMILY_HEIGHT_PARAM);
            }
            var scheme = document.elements.Values.OfType<AreaScheme>().First(a => a.IsGrossBuildingArea);
            ViewPlan.CreateAreaPlan(document, scheme.Id, level.Id);
        }

        private static string Spaced(string name) => System.Text.RegularExpressions.Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
    }
}
