// Stand-in for Revit's default project template (continued): the pipe, duct, conduit and cable tray
// types, the piping and mechanical system types and the toposolid type a new project starts with.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RevitHost
{
    public static partial class ProjectTemplate
    {
        private static void AddMepAndSiteTypes(Document document)
        {
            // In this stub each pipe, duct, conduit and cable tray type holds one fixed size,
            // unlike Revit, where sizes come from separate size settings and pipe segments.
            document.Add(new PipeType { Name = "Standard", familyName = "Pipe Types", size = 25 * Mm }, BuiltInCategory.OST_PipeCurves);
            document.Add(new DuctType { Name = "Default", familyName = "Rectangular Duct", size = 300 * Mm }, BuiltInCategory.OST_DuctCurves);
            document.Add(new ConduitType { Name = "Conduit with Fittings", familyName = "Conduit", size = 21 * Mm }, BuiltInCategory.OST_Conduit);
            document.Add(new CableTrayType { Name = "Cable Tray with Fittings", familyName = "Cable Tray", size = 200 * Mm }, BuiltInCategory.OST_CableTray);
            foreach (var name in new[] { "Domestic Cold Water", "Domestic Hot Water", "Sanitary" })
                document.Add(new PipingSystemType { Name = name, familyName = "Piping System" }, BuiltInCategory.OST_PipingSystem);
            foreach (var name in new[] { "Supply Air", "Return Air", "Exhaust Air" })
                document.Add(new MechanicalSystemType { Name = name, familyName = "Duct System" }, BuiltInCategory.OST_DuctSystem);
            document.Add(new ToposolidType { Name = "Toposolid 300mm", familyName = "Toposolid", thickness = 300 * Mm }, BuiltInCategory.OST_Toposolid);
        }
    }
}
