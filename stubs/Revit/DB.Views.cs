// Stand-in for the Revit API (Autodesk.Revit.DB): views (plans, 3D, sections, sheets, schedules),
// view family types, view-owned annotation (text notes, tags, dimensions, viewports) and the
// export/import option classes.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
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
            if (element is View or ElementType || element.Category == null || element.Category.CategoryType == CategoryType.Internal) return false;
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

        public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId) => throw new NotImplementedException("stand-in: ViewPlan.CreateAreaPlan");
        public ElementId AreaScheme => throw new NotImplementedException("stand-in: ViewPlan.AreaScheme");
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

    public class ViewSection : View
    {
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) => throw new NotImplementedException("stand-in: ViewSection.CreateSection");
        public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox) => throw new NotImplementedException("stand-in: ViewSection.CreateDetail");
        public static View CreateCallout(Document document, ElementId parentViewId, ElementId viewFamilyTypeId, XYZ point1, XYZ point2) => throw new NotImplementedException("stand-in: ViewSection.CreateCallout");
        public static void CreateReferenceCallout(Document document, ElementId parentViewId, ElementId viewIdToReference, XYZ point1, XYZ point2) => throw new NotImplementedException("stand-in: ViewSection.CreateReferenceCallout");
        public static void CreateReferenceSection(Document document, ElementId parentViewId, ElementId viewIdToReference, XYZ headPoint, XYZ tailPoint) => throw new NotImplementedException("stand-in: ViewSection.CreateReferenceSection");
    }

    public class ViewDrafting : View
    {
        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId) => throw new NotImplementedException("stand-in: ViewDrafting.Create");
    }

    public class ElevationMarker : Element
    {
        public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale) => throw new NotImplementedException("stand-in: ElevationMarker.CreateElevationMarker");
        public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index) => throw new NotImplementedException("stand-in: ElevationMarker.CreateElevation");
    }

    public class ViewSheet : View
    {
        private string sheetNumber = string.Empty;
        public string SheetNumber { get => sheetNumber; set { Touch(); sheetNumber = value; } }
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
        public string TagText => throw new NotImplementedException("stand-in: IndependentTag.TagText");
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ point) => throw new NotImplementedException("stand-in: IndependentTag.Create");
    }

    public class Dimension : Element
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

    public class ScheduleDefinition
    {
        internal readonly List<ScheduleField> fields = new();
        internal readonly List<ScheduleSortGroupField> sorts = new();
        internal ScheduleDefinition(Document document, ElementId categoryId) { this.document = document; CategoryId = categoryId; }
        private readonly Document document;
        public ElementId CategoryId { get; }
        public bool ShowHeaders { get; set; } = true;
        public bool IsMaterialTakeoff => false;
        public int GetFieldCount() => fields.Count;
        public ScheduleField GetField(int index) => fields[index];
        public IList<SchedulableField> GetSchedulableFields() => throw new NotImplementedException("stand-in: ScheduleDefinition.GetSchedulableFields");
        public ScheduleField AddField(SchedulableField schedulableField) => throw new NotImplementedException("stand-in: ScheduleDefinition.AddField");
        public void AddSortGroupField(ScheduleSortGroupField field) => throw new NotImplementedException("stand-in: ScheduleDefinition.AddSortGroupField");
    }

    public class TableSectionData
    {
        public int NumberOfRows => throw new NotImplementedException("stand-in: TableSectionData.NumberOfRows");
        public int NumberOfColumns => throw new NotImplementedException("stand-in: TableSectionData.NumberOfColumns");
        public int FirstRowNumber => 0;
        public string GetCellText(int row, int column) => throw new NotImplementedException("stand-in: TableSectionData.GetCellText");
    }

    public class TableData
    {
        public TableSectionData GetSectionData(SectionType sectionType) => throw new NotImplementedException("stand-in: TableData.GetSectionData");
    }

    public class ViewSchedule : View
    {
        public ScheduleDefinition Definition { get; internal set; }
        public static bool IsValidCategoryForSchedule(ElementId categoryId) => categoryId != null && categoryId.Value != -1;
        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) => throw new NotImplementedException("stand-in: ViewSchedule.CreateSchedule");
        public TableData GetTableData() => throw new NotImplementedException("stand-in: ViewSchedule.GetTableData");
        public string GetCellText(SectionType sectionType, int row, int column) => throw new NotImplementedException("stand-in: ViewSchedule.GetCellText");
        public void Export(string folder, string name, ViewScheduleExportOptions options) => throw new NotImplementedException("stand-in: ViewSchedule.Export");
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
        public static string GetFileName(Document document, ElementId viewId) => throw new NotImplementedException("stand-in: ImageExportOptions.GetFileName");
    }

    public class PDFExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; }
        public bool StopOnError { get; set; }
    }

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
