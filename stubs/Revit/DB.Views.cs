// Stand-in for the Revit API (Autodesk.Revit.DB): views (plans, 3D, sections, sheets, schedules),
// view family types, view-owned annotation (text notes, tags, dimensions, viewports) and the
// export/import option classes.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Models views as elements whose Shows override decides what they display. The base rule keeps
    /// view-owned elements to their owner view and shows model elements of categories that are not
    /// hidden; plans, 3D views and sections narrow this further by level range, section box or crop
    /// box. Every view is created through View.Make, which adds it to the document and numbers
    /// duplicate names, and ViewSection.Framed sets a view's origin, directions and active crop
    /// from a box transform. Text notes, tags, viewports, markers and title blocks are added with
    /// ownerViewId set to their view. Schedules keep their fields and sort fields in a
    /// ScheduleDefinition, TableData builds rows from it on demand, and ViewSchedule.Export writes
    /// those rows out.
    /// </summary>
    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView,
        Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule,
        PanelSchedule, Walkthrough, Rendering, SystemsAnalysisReport, Internal,
    }

    public enum ViewFamily
    {
        Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, LoadsReport, PressureLossReport, Legend,
        PanelSchedule, GraphicalColumnSchedule, StructuralPlan, FloorPlan, CeilingPlan, AreaPlan, Elevation, Section,
        Detail, Drafting, Sheet, SystemsAnalysisReport,
    }

    public enum DisplayStyle { Undefined, Wireframe, HLR, Shading, ShadingWithEdges, Rendering, Realistic, FlatColors, RealisticWithEdges, Raytrace }

    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
        public ElementId DefaultTemplateId { get; set; } = ElementId.InvalidElementId;
    }

    public class View : Element
    {
        internal readonly HashSet<long> hiddenCategories = new();
        internal readonly HashSet<long> hiddenElements = new();
        internal readonly Dictionary<long, bool> filters = new();
        internal BoundingBoxXYZ cropBox = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        internal ViewType viewType;
        private int scale = 100;
        private ElementId viewTemplateId = ElementId.InvalidElementId;
        private bool cropBoxActive, cropBoxVisible = true;

        public ViewType ViewType => viewType;
        public bool IsTemplate { get; internal set; }
        public int Scale { get => scale; set { if (value <= 0) throw new Exceptions.ArgumentOutOfRangeException("The scale must be positive."); Touch(); scale = value; } }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public ViewDiscipline Discipline { get; set; } = ViewDiscipline.Architectural;
        public Level GenLevel => Document?.GetElement(LevelId) as Level;
        public ElementId ViewTemplateId
        {
            get => viewTemplateId;
            set
            {
                if (value != ElementId.InvalidElementId && Document.GetElement(value) is not View { IsTemplate: true }) throw new Exceptions.ArgumentException("The id is not a view template.");
                Touch(); viewTemplateId = value;
            }
        }
        public BoundingBoxXYZ CropBox { get => cropBox; set { Touch(); cropBox = value; } }
        public bool CropBoxActive { get => cropBoxActive; set { Touch(); cropBoxActive = value; } }
        public bool CropBoxVisible { get => cropBoxVisible; set { Touch(); cropBoxVisible = value; } }
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public BoundingBoxUV Outline => new BoundingBoxUV(cropBox.Min.X / scale, cropBox.Min.Y / scale, cropBox.Max.X / scale, cropBox.Max.Y / scale);
        public bool CanBePrinted => viewType is not (ViewType.Schedule or ViewType.Internal or ViewType.ProjectBrowser or ViewType.Undefined) && !IsTemplate;
        public bool AreGraphicsOverridesAllowed() => viewType is not (ViewType.Schedule or ViewType.DrawingSheet or ViewType.Report);
        public bool CanCategoryBeHidden(ElementId categoryId) => Category.GetCategory(Document, categoryId) != null;
        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId.Value);
        public void SetCategoryHidden(ElementId categoryId, bool hide) { Touch(); if (hide) hiddenCategories.Add(categoryId.Value); else hiddenCategories.Remove(categoryId.Value); }
        public ICollection<ElementId> GetFilters() => filters.Keys.Select(id => new ElementId(id)).ToList();
        public bool GetFilterVisibility(ElementId filterElementId) => filters.TryGetValue(filterElementId.Value, out var visible) ? visible : throw new Exceptions.ArgumentException("The filter is not applied to the view.");
        public bool IsValidViewTemplate(ElementId templateId) => Document.GetElement(templateId) is View { IsTemplate: true } template && template.viewType == viewType;

        /// <summary>Whether the view shows the element: owned by it, or a model element of a shown category in its range.</summary>
        internal virtual bool Shows(Element element)
        {
            if (element.ownerViewId != ElementId.InvalidElementId) return element.ownerViewId == Id;
            if (element is View or ElementType or Family || element.Category == null || element.Category.CategoryType == CategoryType.Internal) return false;
            return !hiddenCategories.Contains((long)element.categoryId) && !hiddenElements.Contains(element.Id.Value);
        }

        internal static T Make<T>(Document document, ElementId typeId, ViewType type, string baseName) where T : View, new()
        {
            var view = document.Add(new T { viewType = type, typeId = typeId ?? ElementId.InvalidElementId }, BuiltInCategory.OST_Views);
            var name = baseName; int n = 1;
            while (document.elements.Values.OfType<View>().Any(v => v != view && v.Name == name)) name = baseName + " " + ++n;
            view.Name = name;
            return view;
        }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public class ViewPlan : View
    {
        /// <summary>A plan shows what lies between its level and the next level up (4 m when there is none).</summary>
        internal override bool Shows(Element element)
        {
            if (!base.Shows(element) || element.ownerViewId == Id) return base.Shows(element);
            if (element.LevelId == LevelId) return true;
            var box = element.get_BoundingBox(null);
            if (box == null || GenLevel == null) return element.LevelId == ElementId.InvalidElementId;
            var bottom = GenLevel.Elevation;
            var top = Document.elements.Values.OfType<Level>().Where(l => l.Elevation > bottom + 1e-6).Select(l => l.Elevation).DefaultIfEmpty(bottom + 13.12).Min();
            return box.Min.Z < top && box.Max.Z >= bottom;
        }

        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.FloorPlan or ViewFamily.CeilingPlan or ViewFamily.StructuralPlan } type)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a plan view family type.");
            if (document.GetElement(levelId) is not Level level) throw new Exceptions.ArgumentException("levelId is not a level.");
            var viewType = type.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan : type.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan : ViewType.FloorPlan;
            var view = Make<ViewPlan>(document, viewFamilyTypeId, viewType, level.Name);
            view.LevelId = levelId;
            view.Origin = new XYZ(0, 0, level.Elevation);
            return view;
        }

        internal ElementId areaSchemeId = ElementId.InvalidElementId;

        /// <summary>An area plan of the level for the scheme, named after both.</summary>
        public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId)
        {
            if (document.GetElement(areaSchemeId) is not AreaScheme scheme) throw new Exceptions.ArgumentException("areaSchemeId is not an area scheme.");
            if (document.GetElement(levelId) is not Level level) throw new Exceptions.ArgumentException("levelId is not a level.");
            var type = document.elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.AreaPlan);
            var view = Make<ViewPlan>(document, type?.Id, ViewType.AreaPlan, $"Area Plan ({scheme.Name}) - {level.Name}");
            view.LevelId = levelId;
            view.areaSchemeId = areaSchemeId;
            view.Origin = new XYZ(0, 0, level.Elevation);
            return view;
        }

        public ElementId AreaScheme => areaSchemeId;
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        private BoundingBoxXYZ sectionBox;
        private bool sectionBoxActive;
        public bool IsPerspective { get; internal set; }
        /// <summary>
        /// A 3D view is never locked here, unlike Revit, where IsLocked reports whether the view's
        /// orientation is locked.
        /// </summary>
        public bool IsLocked => false;
        public bool IsSectionBoxActive { get => sectionBoxActive; set { Touch(); sectionBoxActive = value; } }
        public BoundingBoxXYZ GetSectionBox() => sectionBox ?? new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
        public void SetSectionBox(BoundingBoxXYZ boundingBox) { Touch(); sectionBox = boundingBox; sectionBoxActive = true; }
        public void SaveOrientation() => Touch();
        public ViewOrientation3D GetOrientation() => new ViewOrientation3D(Origin, UpDirection, -ViewDirection);
        public void SetOrientation(ViewOrientation3D orientation)
        {
            Touch();
            Origin = orientation.EyePosition;
            UpDirection = orientation.UpDirection.Normalize();
            ViewDirection = -orientation.ForwardDirection.Normalize();
            RightDirection = UpDirection.CrossProduct(ViewDirection).Normalize();
        }
        /// <summary>A 3D view shows every model element, within the section box when it is active.</summary>
        internal override bool Shows(Element element)
        {
            if (!base.Shows(element)) return false;
            if (!sectionBoxActive || sectionBox == null) return true;
            var box = element.get_BoundingBox(null);
            return box == null || new Outline(sectionBox.Min, sectionBox.Max).Intersects(new Outline(box.Min, box.Max), 0);
        }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, false);
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId) => Create(document, viewFamilyTypeId, true);
        private static View3D Create(Document document, ElementId typeId, bool perspective)
        {
            if (document.GetElement(typeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var view = Make<View3D>(document, typeId, ViewType.ThreeD, perspective ? "3D View" : "{3D}");
            view.IsPerspective = perspective;
            view.SetOrientation(new ViewOrientation3D(new XYZ(-100, -100, 100), new XYZ(1, 1, 2).Normalize(), new XYZ(1, 1, -1).Normalize()));
            return view;
        }
    }

    /// <summary>Sections, elevations and details: a view looking along -Z of its crop box's transform, showing what lies inside the box.</summary>
    public class ViewSection : View
    {
        internal override bool Shows(Element element)
        {
            if (!base.Shows(element) || element.ownerViewId == Id || !CropBoxActive) return base.Shows(element);
            var box = element.get_BoundingBox(null);
            if (box == null) return false;
            var toLocal = cropBox.Transform.Inverse;
            var corners = new[] { box.Min.X, box.Max.X }.SelectMany(x => new[] { box.Min.Y, box.Max.Y }.SelectMany(y => new[] { box.Min.Z, box.Max.Z }.Select(z => toLocal.OfPoint(new XYZ(x, y, z))))).ToList();
            return new Outline(cropBox.Min, cropBox.Max).Intersects(new Outline(new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))), 0);
        }

        /// <summary>Gives a view the frame of a box: origin and directions from its transform, the box as its active crop.</summary>
        internal static T Framed<T>(T view, BoundingBoxXYZ box) where T : View
        {
            var transform = box.Transform ?? Transform.Identity;
            view.Origin = transform.Origin;
            view.RightDirection = transform.BasisX;
            view.UpDirection = transform.BasisY;
            view.ViewDirection = transform.BasisZ;
            view.cropBox = new BoundingBoxXYZ { Transform = new Transform(transform), Min = box.Min, Max = box.Max };
            view.CropBoxActive = true;
            return view;
        }

        private static ViewSection Create(Document document, ElementId typeId, BoundingBoxXYZ box, ViewFamily family, ViewType viewType)
        {
            if (document.GetElement(typeId) is not ViewFamilyType type || type.ViewFamily != family) throw new Exceptions.ArgumentException($"viewFamilyTypeId is not a {family} view family type.");
            if (box == null || box.Min.X >= box.Max.X || box.Min.Y >= box.Max.Y || box.Min.Z >= box.Max.Z) throw new Exceptions.ArgumentException("The box is empty.");
            return Framed(Make<ViewSection>(document, typeId, viewType, viewType + " 1"), box);
        }

        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) => Create(document, viewFamilyTypeId, sectionBox, ViewFamily.Section, ViewType.Section);
        public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) => Create(document, viewFamilyTypeId, sectionBox, ViewFamily.Detail, ViewType.Detail);

        /// <summary>A callout of the parent: a plan of the parent's level for a plan type, otherwise a detail view; cropped to the rectangle in the parent's frame.</summary>
        public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2)
        {
            if (document.GetElement(parentViewId) is not (ViewPlan or ViewSection) || document.GetElement(parentViewId) is not View { IsTemplate: false } parent)
                throw new Exceptions.ArgumentException("parentViewId is not a plan, section, elevation or detail view.");
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType type) throw new Exceptions.ArgumentException("viewFamilyTypeId is not a view family type.");
            var planType = type.ViewFamily is ViewFamily.FloorPlan or ViewFamily.CeilingPlan or ViewFamily.StructuralPlan;
            if (!(type.ViewFamily == ViewFamily.Detail || (planType && parent is ViewPlan))) throw new Exceptions.ArgumentException("The view family type cannot make a callout of this parent view.");
            var toLocal = parent.cropBox.Transform.Inverse;
            var (a, b) = (toLocal.OfPoint(point1), toLocal.OfPoint(point2));
            if (Math.Abs(a.X - b.X) < 1e-9 || Math.Abs(a.Y - b.Y) < 1e-9) throw new Exceptions.ArgumentException("The callout rectangle is empty.");
            View view = planType ? Make<ViewPlan>(document, viewFamilyTypeId, parent.ViewType, parent.Name + " - Callout") : Make<ViewSection>(document, viewFamilyTypeId, ViewType.Detail, "Callout of " + parent.Name);
            view.LevelId = parent.LevelId;
            var box = new BoundingBoxXYZ { Transform = new Transform(parent.cropBox.Transform), Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), parent.cropBox.Min.Z), Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), parent.cropBox.Max.Z) };
            Framed(view, box);
            (view.Origin, view.RightDirection, view.UpDirection, view.ViewDirection) = (parent.Origin, parent.RightDirection, parent.UpDirection, parent.ViewDirection);
            view.hostId = parentViewId;
            return view;
        }

        /// <summary>A marker in the parent view (owned by it) that points at an existing view; it goes when either view goes.</summary>
        private static Element Marker(Document document, ElementId parentViewId, ElementId viewIdToReference, XYZ from, XYZ to, string kind)
        {
            if (document.GetElement(parentViewId) is not View { IsTemplate: false } || document.GetElement(viewIdToReference) is not View { IsTemplate: false } referenced || parentViewId == viewIdToReference)
                throw new Exceptions.ArgumentException("Both ids must be different non-template views.");
            var marker = document.Add(new Element { ownerViewId = parentViewId, hostId = viewIdToReference }, BuiltInCategory.OST_Views);
            marker.Name = kind + ": " + referenced.Name;
            return marker.Place(new LocationCurve(Line.CreateBound(from, to)));
        }

        public static void CreateReferenceCallout(Document document, ElementId parentViewId, ElementId viewIdToReference, XYZ point1, XYZ point2) =>
            Marker(document, parentViewId, viewIdToReference, point1, point2, "Reference Callout");

        public static void CreateReferenceSection(Document document, ElementId parentViewId, ElementId viewIdToReference, XYZ headPoint, XYZ tailPoint)
        {
            if (document.GetElement(viewIdToReference) is not ViewSection) throw new Exceptions.ArgumentException("viewIdToReference is not a section, elevation or detail view.");
            Marker(document, parentViewId, viewIdToReference, headPoint, tailPoint, "Reference Section");
        }
    }

    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Drafting }) throw new Exceptions.ArgumentException("viewFamilyTypeId is not a drafting view family type.");
            return Make<ViewDrafting>(document, viewFamilyTypeId, ViewType.DraftingView, "Drafting 1");
        }
    }

    /// <summary>An elevation marker: a point with four slots, each of which can host one elevation view looking out from it.</summary>
    public class ElevationMarker : Element
    {
        internal long[] slots = { -1, -1, -1, -1 };
        internal int scale;

        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Elevation }) throw new Exceptions.ArgumentException("viewFamilyTypeId is not an elevation view family type.");
            if (initialViewScale < 1) throw new Exceptions.ArgumentException("The scale must be positive.");
            var marker = document.Add(new ElevationMarker { typeId = viewFamilyTypeId, scale = initialViewScale, Name = "Elevation Marker" }, BuiltInCategory.OST_ElevationMarks);
            return marker.Place(new LocationPoint(origin));
        }

        /// <summary>The view in the slot looks north (0), east (1), south (2) or west (3) from the marker, up from the plan's level.</summary>
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
        {
            if (document.GetElement(viewPlanId) is not ViewPlan plan) throw new Exceptions.ArgumentException("viewPlanId is not a plan view.");
            if (index is < 0 or > 3) throw new Exceptions.ArgumentOutOfRangeException("index must be 0 to 3.");
            if (slots[index] != -1 && document.GetElement(new ElementId(slots[index])) != null) throw new Exceptions.ArgumentException("The marker already has a view at this index.");
            var look = new[] { XYZ.BasisY, XYZ.BasisX, -XYZ.BasisY, -XYZ.BasisX }[index];
            var origin = ((LocationPoint)location).Point;
            var transform = Transform.Identity;
            transform.Origin = new XYZ(origin.X, origin.Y, plan.GenLevel?.Elevation ?? origin.Z);
            transform.BasisZ = -look;
            transform.BasisY = XYZ.BasisZ;
            transform.BasisX = XYZ.BasisZ.CrossProduct(-look);
            var view = ViewSection.Framed(View.Make<ViewSection>(document, typeId, ViewType.Elevation, "Elevation " + (char)('a' + index)), new BoundingBoxXYZ { Transform = transform, Min = new XYZ(-50, -5, -200), Max = new XYZ(50, 50, 0) });
            view.Scale = scale;
            view.hostId = Id;
            Touch();
            slots[index] = view.Id.Value;
            return view;
        }
    }

    public class ViewSheet : View
    {
        private string sheetNumber = string.Empty;
        public string SheetNumber { get => sheetNumber; set { Touch(); sheetNumber = value; } }
        /// <summary>
        /// No sheet is a placeholder here, while Revit reports true for placeholder sheets.
        /// </summary>
        public bool IsPlaceholder => false;
        public ISet<ElementId> GetAllPlacedViews() => Document.elements.Values.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId).ToHashSet();
        public IList<ElementId> GetAllViewports() => Document.elements.Values.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

        /// <summary>A sheet, with an instance of the title block when one is given.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            if (titleBlockTypeId != ElementId.InvalidElementId && document.GetElement(titleBlockTypeId) is not FamilySymbol) throw new Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            var sheet = Make<ViewSheet>(document, null, ViewType.DrawingSheet, "Unnamed");
            sheet.sheetNumber = "A" + (100 + document.elements.Values.OfType<ViewSheet>().Count());
            if (titleBlockTypeId != ElementId.InvalidElementId)
                document.Add(new FamilyInstance { typeId = titleBlockTypeId, ownerViewId = sheet.Id, Name = document.GetElement(titleBlockTypeId).Name }, BuiltInCategory.OST_TitleBlocks).Place(new LocationPoint(XYZ.Zero));
            return sheet;
        }
    }

    public class Viewport : Element
    {
        public ElementId SheetId { get; internal set; }
        public ElementId ViewId { get; internal set; }
        public XYZ GetBoxCenter() => (location as LocationPoint)?.Point;
        /// <summary>
        /// Schedules pass this check here, although Revit refuses them and places them through
        /// ScheduleSheetInstance. Any view already on a sheet is also refused here, while Revit
        /// lets legends go on several sheets.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View { IsTemplate: false } view && view is not ViewSheet
            && !document.elements.Values.OfType<Viewport>().Any(v => v.ViewId == viewId);
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Exceptions.ArgumentException("The view cannot be placed on the sheet (already placed, a template or a sheet).");
            var viewport = document.Add(new Viewport { SheetId = viewSheetId, ViewId = viewId, ownerViewId = viewSheetId, Name = document.GetElement(viewId).Name }, BuiltInCategory.OST_Viewports);
            return viewport.Place(new LocationPoint(point));
        }
    }

    public class TextNoteType : ElementType { }

    public class TextNote : Element
    {
        private string text;
        public string Text { get => text; set { Touch(); text = value; } }
        public XYZ Coord => (location as LocationPoint)?.Point;
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (document.GetElement(viewId) is not View { IsTemplate: false } view || view is View3D) throw new Exceptions.ArgumentException("viewId is not a view that can hold text notes.");
            if (document.GetElement(typeId) is not TextNoteType) throw new Exceptions.ArgumentException("typeId is not a text note type.");
            if (string.IsNullOrEmpty(text)) throw new Exceptions.ArgumentException("The text is empty.");
            var note = document.Add(new TextNote { text = text, typeId = typeId, ownerViewId = viewId, Name = document.GetElement(typeId).Name }, BuiltInCategory.OST_TextNotes);
            return note.Place(new LocationPoint(position));
        }
    }

    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

    public class IndependentTag : Element
    {
        public bool HasLeader { get; internal set; }
        public TagOrientation TagOrientation { get; internal set; }
        /// <summary>The tagged element's mark, or its name when it has none.</summary>
        public string TagText => Document.GetElement(hostId) is { } tagged ? tagged.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() is { Length: > 0 } mark ? mark : tagged.Name : string.Empty;

        /// <summary>A tag of an element shown in the view, owned by the view and going with the element.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ point)
        {
            if (document.GetElement(ownerDBViewId) is not View { IsTemplate: false } view || view is View3D or ViewSheet or ViewSchedule) throw new Exceptions.ArgumentException("The view cannot hold tags.");
            if (document.GetElement(referenceToTag) is not { } element || element is ElementType || !view.Shows(element)) throw new Exceptions.ArgumentException("The referenced element is not shown in the view.");
            var tag = document.Add(new IndependentTag { ownerViewId = view.Id, hostId = element.Id, HasLeader = addLeader, TagOrientation = tagOrientation, Name = (element.Category?.Name ?? "Element") + " Tag" }, BuiltInCategory.OST_Tags);
            return tag.Place(new LocationPoint(point));
        }
    }

    public partial class Dimension : Element
    {
        private bool locked;
        public bool IsLocked { get => locked; set { Touch(); locked = value; } }
        public FamilyParameter FamilyLabel { get; set; }
        public bool AreSegmentsEqual { get; set; }
        public double? Value { get; internal set; }
        public View View => Document.GetElement(ownerViewId) as View;
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkInstanceId => ElementId.InvalidElementId;
        public ElementId LinkedElementId => ElementId.InvalidElementId;
    }

    public enum SectionType { None = -1, Header, Body, Summary, Footer }

    public class SchedulableField
    {
        internal SchedulableField(string name, BuiltInParameter parameter) { Name = name; Parameter = parameter; }
        internal string Name { get; }
        internal BuiltInParameter Parameter { get; }
        public ElementId ParameterId => new ElementId(Parameter);
        /// <summary>
        /// The document argument is ignored here; the name fixed at construction is returned,
        /// whereas Revit resolves the field's name in the given document.
        /// </summary>
        public string GetName(Document document) => Name;
    }

    public class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { IntegerValue = index; }
        public int IntegerValue { get; }
    }

    public class ScheduleField
    {
        internal ScheduleField(SchedulableField source, int index) { Source = source; FieldId = new ScheduleFieldId(index); ColumnHeading = source.Name; }
        internal SchedulableField Source { get; }
        public ScheduleFieldId FieldId { get; }
        public string ColumnHeading { get; set; }
        public string GetName() => Source.Name;
        public ElementId ParameterId => Source.ParameterId;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; }
    }

    public class ScheduleDefinition : IStateful
    {
        internal List<ScheduleField> fields = new();
        internal List<ScheduleSortGroupField> sorts = new();
        internal ScheduleDefinition(Document document, ElementId categoryId) { this.document = document; CategoryId = categoryId; }
        private readonly Document document;
        public ElementId CategoryId { get; }
        public bool ShowHeaders { get; set; } = true;
        /// <summary>
        /// Always false here, because this stub builds only regular schedules; Revit reports true
        /// for material takeoff schedules.
        /// </summary>
        public bool IsMaterialTakeoff => false;
        public int GetFieldCount() => fields.Count;
        public ScheduleField GetField(int index) => fields[index];

        /// <summary>Family and Type, Count, Mark and Comments, then every parameter the category's elements carry.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            var fields = new List<SchedulableField> { new("Family and Type", BuiltInParameter.ELEM_TYPE_PARAM), new("Count", BuiltInParameter.INVALID), new("Mark", BuiltInParameter.ALL_MODEL_MARK), new("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) };
            foreach (var parameter in Elements().SelectMany(e => e.Parameters.Cast<Parameter>()))
                if (!fields.Any(f => f.Name == parameter.Definition.Name)) fields.Add(new SchedulableField(parameter.Definition.Name, parameter.BuiltIn));
            return fields;
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            document.RequireTransaction();
            var field = new ScheduleField(schedulableField, fields.Count);
            fields.Add(field);
            return field;
        }

        public void AddSortGroupField(ScheduleSortGroupField field)
        {
            if (field?.FieldId == null || field.FieldId.IntegerValue >= fields.Count) throw new Exceptions.ArgumentException("The field is not in the schedule.");
            document.RequireTransaction();
            sorts.Add(field);
        }

        /// <summary>The category's elements, one row each.</summary>
        internal IEnumerable<Element> Elements() => new FilteredElementCollector(document).OfCategoryId(CategoryId).WhereElementIsNotElementType();

        internal string Cell(Element element, ScheduleField field)
        {
            var source = field.Source;
            if (source.Name == "Count") return "1";
            if (source.Name == "Family and Type") return document.GetElement(element.GetTypeId()) is ElementType type ? type.FamilyName + ": " + type.Name : element.Name;
            var parameter = source.Parameter != BuiltInParameter.INVALID ? element.get_Parameter(source.Parameter) : element.LookupParameter(source.Name);
            return (parameter ?? element.LookupParameter(source.Name))?.AsValueString() ?? string.Empty;
        }

        object IStateful.CloneState()
        {
            var copy = (ScheduleDefinition)MemberwiseClone();
            copy.fields = fields.ToList();
            copy.sorts = sorts.ToList();
            return copy;
        }
    }

    public class TableSectionData
    {
        internal readonly List<string[]> rows;
        internal TableSectionData(List<string[]> rows, int columns) { this.rows = rows; NumberOfColumns = columns; }
        public int NumberOfRows => rows.Count;
        public int NumberOfColumns { get; }
        public int FirstRowNumber => 0;
        public string GetCellText(int row, int column) => row >= 0 && row < rows.Count && column >= 0 && column < NumberOfColumns ? rows[row][column] : throw new Exceptions.ArgumentException("The cell is outside the section.");
    }

    public class TableData
    {
        /// <summary>Cells that start with numbers ("9144 mm") sort by the number, the rest as text.</summary>
        private static readonly Comparer<string> CellOrder = Comparer<string>.Create((a, b) =>
        {
            static double? Number(string s) => double.TryParse(new string(s.TakeWhile(c => char.IsDigit(c) || c is '.' or '-').ToArray()), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
            return Number(a) is { } x && Number(b) is { } y ? x.CompareTo(y) : StringComparer.OrdinalIgnoreCase.Compare(a, b);
        });

        private readonly ViewSchedule schedule;
        internal TableData(ViewSchedule schedule) { this.schedule = schedule; }

        /// <summary>Header: the schedule's title. Body: the column headings (when shown), then a row per element, sorted by the sort fields.</summary>
        public TableSectionData GetSectionData(SectionType sectionType)
        {
            var definition = schedule.Definition;
            var fields = definition.fields;
            switch (sectionType)
            {
                case SectionType.Header: return new TableSectionData(new List<string[]> { new[] { schedule.Name } }, 1);
                case SectionType.Body:
                    var rows = definition.Elements().Select(e => fields.Select(f => definition.Cell(e, f)).ToArray());
                    IOrderedEnumerable<string[]> sorted = null;
                    foreach (var sort in definition.sorts)
                    {
                        var column = sort.FieldId.IntegerValue;
                        sorted = sorted == null ? rows.OrderBy(r => r[column], CellOrder) : sorted.ThenBy(r => r[column], CellOrder);
                    }
                    var body = (sorted ?? rows).ToList();
                    if (definition.ShowHeaders) body.Insert(0, fields.Select(f => f.ColumnHeading).ToArray());
                    return new TableSectionData(body, fields.Count);
                default: return new TableSectionData(new List<string[]>(), fields.Count);
            }
        }
    }

    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; internal set; }
        /// <summary>
        /// Any id other than -1 is accepted here, unlike Revit, which rejects categories that
        /// cannot be scheduled.
        /// </summary>
        public static bool IsValidCategoryForSchedule(ElementId categoryId) => categoryId != null && categoryId.Value != -1;
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            if (!IsValidCategoryForSchedule(categoryId) || Category.GetCategory(document, categoryId) is not { } category) throw new Exceptions.ArgumentException("The category cannot be scheduled.");
            var type = document.elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Schedule);
            var schedule = Make<ViewSchedule>(document, type?.Id, ViewType.Schedule, category.Name + " Schedule");
            schedule.Definition = new ScheduleDefinition(document, categoryId);
            return schedule;
        }

        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType sectionType, int row, int column) => GetTableData().GetSectionData(sectionType).GetCellText(row, column);

        /// <summary>Writes the title (when asked) and the body rows, cells joined by the delimiter and wrapped in the qualifier.</summary>
        public void Export(string folder, string name, ViewScheduleExportOptions options)
        {
            if (!Directory.Exists(folder)) throw new Exceptions.ArgumentException("The folder does not exist.");
            var quote = options.TextQualifier switch { ExportTextQualifier.DoubleQuote => "\"", ExportTextQualifier.Quote => "'", _ => string.Empty };
            string Line(IEnumerable<string> cells) => string.Join(options.FieldDelimiter, cells.Select(c => quote + (quote.Length == 0 ? c : c.Replace(quote, quote + quote)) + quote));
            var table = GetTableData();
            var lines = new List<string>();
            if (options.Title) lines.Add(Line(new[] { Name }));
            var body = table.GetSectionData(SectionType.Body);
            lines.AddRange(body.rows.Where(r => options.HeadersFootersBlanks || r.Any(c => c.Length > 0)).Select(Line));
            File.WriteAllLines(Path.Combine(folder, name), lines);
        }
    }

    public enum ExportTextQualifier { None, Quote, DoubleQuote }

    public class ViewScheduleExportOptions
    {
        public string FieldDelimiter { get; set; } = "\t";
        public ExportTextQualifier TextQualifier { get; set; } = ExportTextQualifier.DoubleQuote;
        public bool Title { get; set; } = true;
        public bool HeadersFootersBlanks { get; set; } = true;
    }

    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public class ImageExportOptions
    {
        private IList<ElementId> views = new List<ElementId>();
        public string FilePath { get; set; } = string.Empty;
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_150;
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
        public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => views = viewsAndSheets.ToList();
        public IList<ElementId> GetViewsAndSheets() => views.ToList();
        /// <summary>The part of an exported image's name that comes from the view: its type and name, with characters a
        /// file name cannot hold replaced (the export puts the base name before it and the extension after it).</summary>
        public static string GetFileName(Document document, ElementId viewId)
        {
            if (document.GetElement(viewId) is not View view) throw new Exceptions.ArgumentException("viewId is not a view.");
            var name = view.ViewType + " - " + view.Name;
            return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        }
    }

    public class PDFExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; }
        public bool StopOnError { get; set; }
    }

    /// <summary>
    /// These option classes carry no settings in this stub, unlike Revit's, which expose many
    /// export and import settings.
    /// </summary>
    public class DWGExportOptions { }
    public class IFCExportOptions { }
    public class DWGImportOptions { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class RoomTag : Element
    {
        public Room Room => Document.GetElement(hostId) as Room;
        public string TagText => Room == null ? string.Empty : Room.Number + " " + Room.Name;
    }
}
