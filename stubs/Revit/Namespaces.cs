// Stand-in for the Revit API: namespaces the add-in names in using directives only.
namespace Autodesk.Revit.DB.Visual { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Analysis { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Structure.StructuralSections { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.Attributes { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.UI.Events { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.UI.Selection { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.ExtensibleStorage { internal static class NamespaceMarker { } }
