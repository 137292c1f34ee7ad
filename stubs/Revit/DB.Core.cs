// Stand-in for the Revit API (Autodesk.Revit.DB): ids, elements, parameters, categories and units
// of a plain in-memory project.
// How the model works: Document.Add stores a new element (inside an open transaction); stored
// parameters come from Element.AddParameter, read-only computed ones from an override of
// Computed(); the bounding box and default geometry come from GeometryPoints(); setters call
// Touch() so the transaction reports the element as modified. A transaction snapshot copies every
// element's fields (collections element-wise, IStateful parts by CloneState), so RollBack restores
// new fields without extra work as long as mutable helper objects implement IStateful.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }
        public long Value { get; }
        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>A mutable part of an element (parameter, location ...) that a transaction snapshot copies.</summary>
    internal interface IStateful { object CloneState(); }

    public class Element : IDisposable
    {
        private string name = string.Empty;
        internal ElementId typeId = ElementId.InvalidElementId;
        internal List<Parameter> parameters = new();
        internal BuiltInCategory categoryId = BuiltInCategory.INVALID;
        internal ElementId hostId = ElementId.InvalidElementId;
        internal ElementId ownerViewId = ElementId.InvalidElementId;
        internal Location location;
        internal bool pinned;

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public virtual string Name { get => name; set { Touch(); name = value ?? string.Empty; } }
        public Category Category => Document?.Settings.Categories.Find(categoryId);
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        public Location Location => location;
        public ElementId OwnerViewId => ownerViewId;
        public bool Pinned { get => pinned; set { Touch(); pinned = value; } }
        public WorksetId WorksetId { get; internal set; } = new WorksetId(0);
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Always null in this stub, whereas Revit returns the element's design option when the
        /// element belongs to one.
        /// </summary>
        public DesignOption DesignOption => null;
        public bool IsValidObject => Document != null && Document.elements.ContainsKey(Id.Value);
        /// <summary>
        /// Always false here, whereas Revit returns true for elements that carry phase properties,
        /// such as most model elements.
        /// </summary>
        public bool HasPhases() => false;
        public bool IsHidden(View view) => view != null && view.hiddenElements.Contains(Id.Value);
        public bool IsValidType(ElementId typeId) => Document?.GetElement(typeId) is ElementType type && Document.GetElement(this.typeId) is ElementType current
            && type.GetType() == current.GetType() && type.categoryId == current.categoryId;
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.Geometry;
        public ElementId GetTypeId() => typeId;
        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            if (Document?.GetElement(typeId) is not ElementType) throw new Exceptions.ArgumentException("typeId is not an element type.");
            if (!IsValidType(typeId)) throw new Exceptions.ArgumentException("typeId is not a valid type for this element.");
            Touch();
            this.typeId = typeId;
            return this.typeId;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameters.FirstOrDefault(p => p.BuiltIn == parameterId) ?? Computed().FirstOrDefault(p => p.BuiltIn == parameterId);
        public Parameter LookupParameter(string name) =>
            parameters.FirstOrDefault(p => p.Definition.Name == name) ?? Computed().FirstOrDefault(p => p.Definition.Name == name);
        public ParameterSet Parameters => new ParameterSet(parameters.Concat(Computed()));
        public IList<Parameter> GetOrderedParameters() => Parameters.Cast<Parameter>().ToList();

        /// <summary>Read-only parameters worked out from the element's state (lengths, areas ...).</summary>
        internal virtual IEnumerable<Parameter> Computed() => Enumerable.Empty<Parameter>();

        /// <summary>Adds (or replaces) a stored parameter.</summary>
        internal Parameter AddParameter(string name, StorageType storage, object value, BuiltInParameter builtIn = BuiltInParameter.INVALID, bool readOnly = false, ForgeTypeId spec = null)
        {
            parameters.RemoveAll(p => p.Definition.Name == name);
            var parameter = new Parameter(this, name, storage, builtIn, readOnly, spec) { value = value };
            parameters.Add(parameter);
            return parameter;
        }

        internal Parameter Computed(string name, BuiltInParameter builtIn, Func<double> value, ForgeTypeId spec) =>
            new Parameter(this, name, StorageType.Double, builtIn, true, spec) { getter = () => value() };

        internal double Get(BuiltInParameter parameter, double fallback = 0) => get_Parameter(parameter)?.AsDouble() ?? fallback;

        public virtual BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = GeometryPoints().ToList();
            if (points.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>Points that span the element's extent; the bounding box is their box.</summary>
        internal virtual IEnumerable<XYZ> GeometryPoints() => location switch
        {
            LocationPoint point => new[] { point.Point },
            LocationCurve curve => curve.Curve.Tessellate(),
            _ => Enumerable.Empty<XYZ>(),
        };

        public virtual GeometryElement get_Geometry(Options options)
        {
            var box = get_BoundingBox(null);
            return box == null ? null : new GeometryElement(new GeometryObject[] { Solid.Box(box.Min, box.Max) });
        }

        /// <summary>Whether deleting the other element deletes this one too (hosted, owned by a view, on a level).</summary>
        internal virtual bool DependsOn(Element other) =>
            hostId == other.Id || ownerViewId == other.Id || (other is Level && LevelId == other.Id && this is not ElementType);

        /// <summary>Records a change so the open transaction reports the element as modified.</summary>
        internal void Touch() => Document?.MarkModified(this);

        public void Dispose() { }
    }

    public class ElementType : Element
    {
        internal string familyName = string.Empty;
        public virtual string FamilyName => familyName;
        /// <summary>
        /// Always true in this stub, whereas Revit reports false for types it will not let be
        /// deleted.
        /// </summary>
        public bool CanBeDeleted => true;
    }

    public class DesignOption : Element { }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> parameters) { items = parameters.ToList(); }
        public int Size => items.Count;
        public bool IsEmpty => items.Count == 0;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Definition
    {
        internal Definition(string name, ForgeTypeId spec) { Name = name; Spec = spec ?? SpecTypeId.Number; }
        public string Name { get; }
        internal ForgeTypeId Spec { get; }
        public ForgeTypeId GetDataType() => Spec;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId.Geometry;
    }

    public class Parameter : IStateful
    {
        internal object value;
        internal Func<object> getter;

        internal Parameter(Element element, string name, StorageType storage, BuiltInParameter builtIn, bool readOnly, ForgeTypeId spec)
        {
            Element = element;
            Definition = new Definition(name, spec ?? (storage == StorageType.Double ? SpecTypeId.Length : SpecTypeId.Number));
            StorageType = storage;
            BuiltIn = builtIn;
            IsReadOnly = readOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        internal BuiltInParameter BuiltIn { get; }
        public bool IsReadOnly { get; }
        /// <summary>
        /// Always false here, whereas Revit returns true for parameters bound from a shared
        /// parameter file.
        /// </summary>
        public bool IsShared => false;
        public bool UserModifiable => !IsReadOnly;
        /// <summary>
        /// A stored parameter with no built-in id gets the invalid id here, whereas in Revit a
        /// project or shared parameter carries the id of its parameter element.
        /// </summary>
        public ElementId Id => BuiltIn != BuiltInParameter.INVALID ? new ElementId(BuiltIn) : ElementId.InvalidElementId;
        public bool HasValue => Value != null;
        private object Value => getter != null ? getter() : value;
        public ForgeTypeId GetUnitTypeId() => UnitUtils.DefaultUnit(Definition.Spec);

        public double AsDouble() => StorageType == StorageType.Double ? Convert.ToDouble(Value ?? 0d) : 0;
        public int AsInteger() => StorageType == StorageType.Integer ? Convert.ToInt32(Value ?? 0) : 0;
        public string AsString() => StorageType == StorageType.String ? (string)Value : null;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)Value ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

        /// <summary>The value as Revit shows it: lengths in millimetres, areas in m2, ids as the element's name.</summary>
        public string AsValueString()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (StorageType)
            {
                case StorageType.Double:
                    // The display unit is fixed by the spec in this stub (millimetres for lengths,
                    // m² for areas, m³ for volumes, degrees for angles), whereas Revit formats
                    // with the document's project units.
                    var unit = GetUnitTypeId();
                    return UnitUtils.ConvertFromInternalUnits(AsDouble(), unit).ToString("0.###", inv) + UnitUtils.Symbol(unit);
                case StorageType.Integer: return AsInteger().ToString(inv);
                case StorageType.String: return AsString();
                case StorageType.ElementId: return Element?.Document?.GetElement(AsElementId())?.Name ?? AsElementId().ToString();
                default: return null;
            }
        }

        public bool Set(double value) => Store(StorageType.Double, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        /// <summary>Parses a display value in the parameter's unit (e.g. "3000" mm for a length).</summary>
        public bool SetValueString(string text)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Only the leading run of digits, signs, points and exponent letters is kept, so a
            // unit suffix such as "3 m" is dropped and the number is read in the default unit,
            // whereas Revit interprets the unit written in the text.
            var trimmed = new string((text ?? string.Empty).TakeWhile(c => char.IsDigit(c) || c is '.' or '-' or '+' or 'e' or 'E').ToArray());
            switch (StorageType)
            {
                case StorageType.Double when double.TryParse(trimmed, System.Globalization.NumberStyles.Float, inv, out var number):
                    return Set(UnitUtils.ConvertToInternalUnits(number, GetUnitTypeId()));
                case StorageType.Integer when int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, inv, out var integer):
                    return Set(integer);
                case StorageType.String: return Set(text);
                default: return false;
            }
        }

        private bool Store(StorageType storage, object newValue)
        {
            if (IsReadOnly || getter != null) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            if (storage != StorageType) throw new Exceptions.InvalidOperationException("The parameter's storage type is " + StorageType + ", not " + storage + ".");
            Element?.Document?.RequireTransaction();
            Element?.Touch();
            value = newValue;
            return true;
        }

        object IStateful.CloneState() => MemberwiseClone();
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CURVE_ELEM_LENGTH = -1001000, FAMILY_HEIGHT_PARAM, FAMILY_WIDTH_PARAM, FLOOR_ATTR_THICKNESS_PARAM, HOST_AREA_COMPUTED,
        HOST_VOLUME_COMPUTED, INSTANCE_SILL_HEIGHT_PARAM, ROOF_ATTR_THICKNESS_PARAM, ROOM_PHASE, STRUCTURAL_MATERIAL_PARAM,
        VIEWER_ANNOTATION_CROP_ACTIVE, WALL_BASE_CONSTRAINT, WALL_BASE_OFFSET, WALL_HEIGHT_TYPE, WALL_STRUCTURAL_SIGNIFICANT,
        WALL_TOP_OFFSET, WALL_USER_HEIGHT_PARAM, ALL_MODEL_MARK, ALL_MODEL_INSTANCE_COMMENTS, ELEM_FAMILY_PARAM, ELEM_TYPE_PARAM,
        LEVEL_ELEV, ROOM_NAME, ROOM_NUMBER, ROOM_AREA, ROOM_PERIMETER, ROOM_VOLUME, ROOM_HEIGHT, WALL_ATTR_WIDTH_PARAM,
        CEILING_THICKNESS, ROOF_BASE_LEVEL_PARAM, FLOOR_HEIGHTABOVELEVEL_PARAM, INSTANCE_ELEVATION_PARAM, SCHEDULE_LEVEL_PARAM,
        FAMILY_LEVEL_PARAM, VIEW_NAME, VIEW_SCALE, SHEET_NUMBER, SHEET_NAME, MATERIAL_ID_PARAM, PROJECT_NAME, PROJECT_NUMBER,
        CURVE_ELEM_LENGTH_2, DOOR_WIDTH, DOOR_HEIGHT, WINDOW_WIDTH, WINDOW_HEIGHT,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000100, OST_Floors, OST_Ceilings, OST_Roofs, OST_Doors, OST_Windows, OST_Columns, OST_StructuralColumns,
        OST_StructuralFraming, OST_Furniture, OST_GenericModel, OST_Entourage, OST_Mass, OST_Stairs, OST_Rooms = -2000160, OST_MEPSpaces = -2003600,
        OST_Areas, OST_Levels, OST_Grids, OST_IOSModelGroups, OST_RoomSeparationLines, OST_MEPSpaceSeparationLines,
        OST_AreaSchemeLines, OST_Lines, OST_CLines, OST_Views, OST_Sheets, OST_Schedules, OST_TextNotes, OST_Dimensions,
        OST_Tags, OST_GenericAnnotation, OST_TitleBlocks, OST_Viewports, OST_Materials, OST_ProjectInformation,
        OST_ProjectBasePoint, OST_SharedBasePoint, OST_PipeCurves, OST_DuctCurves, OST_Conduit, OST_CableTray,
        OST_PipeFitting, OST_DuctFitting, OST_ConduitFitting, OST_CableTrayFitting, OST_Rebar, OST_Toposolid, OST_SiteProperty,
        OST_SketchLines, OST_ShaftOpening, OST_SWallRectOpening, OST_FloorOpening, OST_RvtLinks, OST_ImportObjectStyles,
        OST_StairsRuns, OST_PipingSystem, OST_DuctSystem, OST_ElevationMarks, OST_Cameras, OST_AreaSchemes, OST_DetailComponents,
        OST_PlumbingFixtures, OST_MechanicalEquipment, OST_ElectricalEquipment, OST_LightingFixtures, OST_Planting, OST_Site,
        OST_Parking, OST_Casework, OST_SpecialityEquipment, OST_Railings, OST_CurtainWallPanels, OST_Topography,
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        internal Category(BuiltInCategory id, string name, CategoryType type)
        {
            BuiltInCategory = id;
            Id = new ElementId(id);
            Name = name;
            CategoryType = type;
        }
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
        /// <summary>
        /// Always false in this stub, whereas Revit returns true for tag categories.
        /// </summary>
        public bool IsTagCategory => false;
        public bool CanAddSubcategory => CategoryType == CategoryType.Model;
        public static Category GetCategory(Document document, BuiltInCategory category) => document.Settings.Categories.Find(category);
        public static Category GetCategory(Document document, ElementId categoryId) => categoryId == null ? null : document.Settings.Categories.Find((BuiltInCategory)categoryId.Value);
    }

    public class Categories : IEnumerable
    {
        private readonly Dictionary<BuiltInCategory, Category> items = new();
        internal Categories()
        {
            foreach (BuiltInCategory id in Enum.GetValues<BuiltInCategory>())
            {
                if (id == BuiltInCategory.INVALID) continue;
                var raw = id.ToString().Substring(4);
                var name = raw switch
                {
                    "MEPSpaces" => "Spaces", "IOSModelGroups" => "Model Groups", "RoomSeparationLines" => "<Room Separation>",
                    "MEPSpaceSeparationLines" => "<Space Separation>", "AreaSchemeLines" => "<Area Boundary>", "SketchLines" => "<Sketch>",
                    "GenericModel" => "Generic Models", "GenericAnnotation" => "Generic Annotations", "CLines" => "Reference Planes",
                    "PipeCurves" => "Pipes", "DuctCurves" => "Ducts", "Conduit" => "Conduits", "CableTray" => "Cable Trays",
                    "PipeFitting" => "Pipe Fittings", "DuctFitting" => "Duct Fittings", "ConduitFitting" => "Conduit Fittings",
                    "CableTrayFitting" => "Cable Tray Fittings", "PipingSystem" => "Piping Systems", "DuctSystem" => "Duct Systems",
                    "Rebar" => "Structural Rebar", "SiteProperty" => "Property Lines", "SharedBasePoint" => "Survey Point",
                    "ShaftOpening" => "Shaft Openings", "SWallRectOpening" => "Rectangular Straight Wall Opening", "RvtLinks" => "RVT Links",
                    "ImportObjectStyles" => "Imports in Families", "StairsRuns" => "Runs", "ElevationMarks" => "Elevations",
                    "DetailComponents" => "Detail Items", "SpecialityEquipment" => "Specialty Equipment", "CurtainWallPanels" => "Curtain Panels",
                    _ => System.Text.RegularExpressions.Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " "),
                };
                var type = raw is "Levels" or "Grids" or "TextNotes" or "Dimensions" or "Tags" or "GenericAnnotation" or "Viewports"
                    or "ElevationMarks" or "RoomSeparationLines" or "AreaSchemeLines" or "MEPSpaceSeparationLines" ? CategoryType.Annotation
                    : raw is "Views" or "Sheets" or "Schedules" or "Materials" or "ProjectInformation" or "AreaSchemes" or "SketchLines" or "Cameras"
                    ? CategoryType.Internal : CategoryType.Model;
                items[id] = new Category(id, name, type);
            }
        }
        public int Size => items.Count;
        public Category get_Item(BuiltInCategory id) => Find(id);
        public Category get_Item(string name) => items.Values.FirstOrDefault(c => c.Name == name);
        internal Category Find(BuiltInCategory id) => items.TryGetValue(id, out var category) ? category : null;
        public IEnumerator GetEnumerator() => items.Values.GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public enum ElementTypeGroup { WallType, FloorType, CeilingType, RoofType, TextNoteType, ViewTypeFloorPlan, ViewType3D, TitleBlock, LevelType, GridType }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId General { get; } = new("autodesk.unit.unit:general-1.0.1");
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId Geometry { get; } = new("autodesk.parameter.group:geometry-1.0.0");
        public static ForgeTypeId Constraints { get; } = new("autodesk.parameter.group:constraints-1.0.0");
    }

    public static class UnitUtils
    {
        // Internal units: feet, square feet, cubic feet and radians.
        private static double Factor(ForgeTypeId unit) =>
            unit == UnitTypeId.Millimeters ? 304.8 : unit == UnitTypeId.Meters ? 0.3048 : unit == UnitTypeId.SquareMeters ? 0.09290304
            : unit == UnitTypeId.CubicMeters ? 0.028316846592 : unit == UnitTypeId.Degrees ? 180 / Math.PI : 1;
        public static double ConvertToInternalUnits(double value, ForgeTypeId unit) => value / Factor(unit);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * Factor(unit);
        /// <summary>
        /// Only length, area, volume and angle count here, whereas Revit treats many more specs as
        /// measurable, such as force or flow.
        /// </summary>
        public static bool IsMeasurableSpec(ForgeTypeId spec) => spec == SpecTypeId.Length || spec == SpecTypeId.Area || spec == SpecTypeId.Volume || spec == SpecTypeId.Angle;
        internal static ForgeTypeId DefaultUnit(ForgeTypeId spec) =>
            spec == SpecTypeId.Length ? UnitTypeId.Millimeters : spec == SpecTypeId.Area ? UnitTypeId.SquareMeters
            : spec == SpecTypeId.Volume ? UnitTypeId.CubicMeters : spec == SpecTypeId.Angle ? UnitTypeId.Degrees : UnitTypeId.General;
        internal static string Symbol(ForgeTypeId unit) =>
            unit == UnitTypeId.Millimeters ? " mm" : unit == UnitTypeId.Meters ? " m" : unit == UnitTypeId.SquareMeters ? " m²"
            : unit == UnitTypeId.CubicMeters ? " m³" : unit == UnitTypeId.Degrees ? "°" : string.Empty;
    }

    public static class LabelUtils
    {
        public static string GetLabelForUnit(ForgeTypeId unit) =>
            unit == UnitTypeId.Millimeters ? "Millimeters" : unit == UnitTypeId.Meters ? "Meters" : unit == UnitTypeId.Feet ? "Feet"
            : unit == UnitTypeId.SquareMeters ? "Square meters" : unit == UnitTypeId.CubicMeters ? "Cubic meters"
            : unit == UnitTypeId.Degrees ? "Degrees" : "General";
        /// <summary>
        /// Gives the lower-case word taken from the spec's type id (for example "length"), whereas
        /// Revit returns the localized user-visible label.
        /// </summary>
        public static string GetLabelForSpec(ForgeTypeId spec) => spec?.TypeId.Split(':').Last().Split('-')[0] ?? string.Empty;
        /// <summary>
        /// Returns the enum member's name, whereas Revit returns the parameter's user-visible name.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameter) => parameter.ToString();
    }

    public class FormatOptions
    {
        private readonly ForgeTypeId unit;
        internal FormatOptions(ForgeTypeId unit) { this.unit = unit; }
        /// <summary>
        /// Fixed at 1 in this stub, whereas Revit reports the rounding accuracy set in the
        /// project's units.
        /// </summary>
        public double Accuracy => 1;
        public ForgeTypeId GetUnitTypeId() => unit;
        /// <summary>
        /// Returns the unit id itself, whereas Revit returns a distinct symbol type id.
        /// </summary>
        public ForgeTypeId GetSymbolTypeId() => unit;
    }

    public class Units
    {
        /// <summary>
        /// Always builds options from the spec's default unit and ignores the document, whereas
        /// Revit reads the project's unit settings.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId spec) => new FormatOptions(UnitUtils.DefaultUnit(spec));
    }

    public class ProjectInfo : Element
    {
        public string Number { get => LookupParameter("Project Number")?.AsString(); set => LookupParameter("Project Number").Set(value); }
        public string ClientName { get => LookupParameter("Client Name")?.AsString(); set => LookupParameter("Client Name").Set(value); }
        public string Address { get => LookupParameter("Project Address")?.AsString(); set => LookupParameter("Project Address").Set(value); }
        public string Status { get => LookupParameter("Project Status")?.AsString(); set => LookupParameter("Project Status").Set(value); }
        public string BuildingName { get => LookupParameter("Building Name")?.AsString(); set => LookupParameter("Building Name").Set(value); }
        public string OrganizationName { get => LookupParameter("Organization Name")?.AsString(); set => LookupParameter("Organization Name").Set(value); }
        public string Author { get => LookupParameter("Author")?.AsString(); set => LookupParameter("Author").Set(value); }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(128, 128, 128);
        public int Transparency { get; set; }
        public int Smoothness { get; set; } = 50;
        public int Shininess { get; set; } = 64;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public string MaterialClass { get; set; } = string.Empty;
        public string MaterialCategory { get; set; } = string.Empty;
        public static ElementId Create(Document document, string name)
        {
            if (new FilteredElementCollector(document).OfClass(typeof(Material)).Any(m => m.Name == name))
                throw new Exceptions.ArgumentException("A material named " + name + " already exists.");
            return document.Add(new Material { Name = name }, BuiltInCategory.OST_Materials).Id;
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Always true here, whereas a Revit color can be invalid, for example one created without
        /// its components set.
        /// </summary>
        public bool IsValid => true;
    }
}
