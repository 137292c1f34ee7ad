/*
 * Serves the site and model-state tools that run inside Revit: schedule reading, session status,
 * project units, coordinates, and toposolid creation, shaping and subdivision. Geometry values
 * leave Revit in metres and degrees through FeetToMetres, PointToMetres and Degrees. A model
 * revision id is built from three parts: the document's save count, its version GUID from
 * SavedVersion, and a per-document count of transactions that OnDocumentChanged keeps in
 * changeCounters. That event also fills the armed change capture with added, modified and deleted
 * element ids. The toposolid write tools check their JSON before opening a transaction and finish
 * through CommitOrExplain, or roll back on a dry run.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text.Json;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using InvalidOperationException = System.InvalidOperationException;

namespace CybeLio.RevitMcpBridge;

/// <summary>
/// Executes queued gateway requests inside Revit's API context. Every method
/// below this line runs on Revit's main thread.
///
/// Shape of a tool implementation (follow it for every new category):
///
///     static object DoThing(Document document, JsonElement args)
///     {
///         // 1. validate inputs, throwing ArgumentException for bad ones
///         // 2. wrap YOUR EDITS (never reads) in a transaction:
///         using var transaction = new Transaction(document, "AI Forum MCP: ...");
///         transaction.Start();
///         ... collector/creation calls ...
///         transaction.Commit();
///         // 3. return an anonymous object; it is serialised as the tool result
///     }
///
/// Collectors must be scoped (OfCategory(BuiltInCategory.OST_Walls), never an
/// unfiltered collector): Revit models contain hundreds of thousands of elements.
/// </summary>
internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Reads only the body section of a schedule. Rows with no visible text are dropped before the
    /// maxRows cap is applied. For example, 10 body rows with headers shown gives 9 data rows; if 2
    /// are blank, 7 remain; with maxRows 5, five rows are returned, totalRows is 7,
    /// blankRowsOmitted is 2 and truncated is true.
    /// </summary>
    private static object ScheduleRead(Document document, JsonElement args)
    {
        long scheduleId;
        // The id must be a JSON number that fits in Int64 and is above zero. A string such as
        // "123" fails TryGetInt64 and is rejected.
        if (!args.TryGetProperty("scheduleId", out var id) || !id.TryGetInt64(out scheduleId) || scheduleId <= 0)
            throw Fail("INVALID_INPUT", "scheduleId must be a positive integer.");
        // A missing element and an element that is not a schedule both give the same
        // ELEMENT_NOT_FOUND error.
        var schedule = document.GetElement(new ElementId(scheduleId)) as ViewSchedule
            ?? throw Fail("ELEMENT_NOT_FOUND", $"Element {scheduleId} is not a schedule.");
        // A missing or non-integer maxRows falls back to 500. A given value is forced into
        // 1..2000.
        int maxRows = args.TryGetProperty("maxRows", out var max) && max.TryGetInt32(out var limit)
            ? Math.Clamp(limit, 1, 2000) : 500;
        var table = schedule.GetTableData().GetSectionData(SectionType.Body);
        int columns = table.NumberOfColumns, totalRows = table.NumberOfRows;
        // When headers are shown, the column titles are the first body row, so that row is skipped
        // below and not returned as data.
        int headerRows = schedule.Definition.ShowHeaders == true ? 1 : 0;
        // With no header row, the titles come from the schedule definition's fields, so their
        // count is not tied to the number of table columns.
        string[] headers = headerRows == 1 ? Enumerable.Range(0, columns).Select(column => table.GetCellText(table.FirstRowNumber, column)).ToArray()
            : Enumerable.Range(0, schedule.Definition.GetFieldCount()).Select(i => schedule.Definition.GetField(i).GetName()).ToArray();
        // Math.Max keeps the row count at zero or above. An empty body with headers shown would
        // otherwise give -1, and Enumerable.Range throws on a negative count.
        string[][] rows = Enumerable.Range(table.FirstRowNumber + headerRows, Math.Max(0, totalRows - headerRows))
            .Select(row => Enumerable.Range(0, columns).Select(column => table.GetCellText(row, column)).ToArray()).ToArray();
        var populated = rows.Where(cells => cells.Any(cell => !string.IsNullOrWhiteSpace(cell))).ToArray();
        var values = populated.Take(maxRows).ToArray();
        // category is reported as null when the definition's category id resolves to no Category.
        Category? category = Category.GetCategory(document, schedule.Definition.CategoryId);
        return new
        {
            BridgeContractVersion, id = scheduleId, name = schedule.Name, category = category?.Name,
            fields = headers, rows = values, totalRows = populated.Length,
            blankRowsOmitted = rows.Length - populated.Length, truncated = populated.Length > maxRows,
            note = "Cells are Revit's display strings in project units, grouped and sorted as the schedule defines.",
        };
    }

    /// <summary>
    /// Rounds to 6 decimals so that values serialise compactly, e.g. 10 ft becomes 3.048.
    /// </summary>
    private static double FeetToMetres(double feet) => Math.Round(feet * MetresPerFoot, 6);
    private static double[] PointToMetres(XYZ point) => new[] { FeetToMetres(point.X), FeetToMetres(point.Y), FeetToMetres(point.Z) };
    /// <summary>
    /// For example, π/2 radians gives 90.
    /// </summary>
    private static double Degrees(double radians) => Math.Round(radians * 180.0 / Math.PI, 6);

    /// <summary>
    /// Saved documents are keyed by their path and unsaved ones by their title. A first save
    /// changes the key, so counters and save state stored under the "unsaved:" key no longer apply.
    /// </summary>
    private static string DocumentKey(Document document) =>
        !string.IsNullOrWhiteSpace(document.PathName) ? document.PathName : "unsaved:" + document.Title;

    /// <summary>Counts successful document transactions. Undo/redo operations
    /// are skipped: they carry no per-transaction editor identity.</summary>
    internal static void OnDocumentChanged(object? sender, DocumentChangedEventArgs args)
    {
        var document = args.GetDocument();
        if (document == null) return;
        if (args.Operation is UndoOperation.TransactionUndone or UndoOperation.TransactionRedone) return;
        // The field is read once into a local, so all three unions and the Seen flag go to the
        // same capture object.
        var capture = armedChangeCapture;
        // Only committed transactions feed the capture. Other non-undo operations still raise the
        // change counter below.
        if (capture != null && args.Operation == UndoOperation.TransactionCommitted)
        {
            // Ids are stored as long values. UnionWith merges the ids of several transactions
            // without duplicates.
            capture.Added.UnionWith(args.GetAddedElementIds().Select(id => id.Value));
            capture.Modified.UnionWith(args.GetModifiedElementIds().Select(id => id.Value));
            capture.Deleted.UnionWith(args.GetDeletedElementIds().Select(id => id.Value));
            capture.Seen = true;
        }
        // A document's first change stores 1; each later change adds one.
        changeCounters.AddOrUpdate(DocumentKey(document), 1, (_, count) => count + 1);
    }

    internal static object ModelRevision(Document document)
    {
        var (saves, guid) = SavedVersion(document);
        long localChanges = ChangeCount(document);
        // For example, GUID g, 3 saves and 5 local changes give the Id "g:3:5".
        return new { Id = $"{guid}:{saves}:{localChanges}", SavedId = guid, SaveCount = saves, LocalChanges = localChanges };
    }

    /// <summary>
    /// Builds the same Id string as ModelRevision without the wrapper object.
    /// </summary>
    internal static string ModelRevisionId(Document document)
    {
        var (saves, guid) = SavedVersion(document);
        return $"{guid}:{saves}:{ChangeCount(document)}";
    }

    /// <summary>
    /// Returns the save count and GUID recorded for this document key, storing the current pair the
    /// first time it is seen.
    /// </summary>
    private static (int saves, string guid) SavedVersion(Document document)
    {
        var version = Document.GetDocumentVersion(document);
        // A document with no version info reports 0 saves and the GUID "unsaved".
        int saves = version?.NumberOfSaves ?? 0;
        string guid = version?.VersionGUID.ToString() ?? "unsaved";
        // The stored pair is only replaced when the save count differs. If (4, A) is stored and
        // (4, B) arrives, (4, A) is kept; (5, C) replaces it.
        var known = versionAtSave.AddOrUpdate(DocumentKey(document), (saves, guid),
            (_, previous) => previous.saves == saves ? previous : (saves, guid));   // a lower count means a new/reverted history: restart
        return (known.saves, known.guid);
    }

    /// <summary>
    /// Documents that have never raised a change event count as 0.
    /// </summary>
    private static long ChangeCount(Document document) =>
        changeCounters.TryGetValue(DocumentKey(document), out var count) ? count : 0;

    /// <summary>Undo→retry must report the same revision as a read, so a
    /// straggling non-main-thread Revit event cannot fabricate a new base.</summary>
    private static void RestoreChangeCount(Document document, long count) =>
        changeCounters[DocumentKey(document)] = count;

    /// <summary>
    /// Reports the Revit build, the active document's state and the open non-linked projects, with
    /// lengths declared as metres through environment "m".
    /// </summary>
    private static object GetSessionStatus(UIApplication uiApplication, Document document)
    {
        var application = uiApplication.Application;
        // Linked documents are left out, and the listed projects are capped at 20 while
        // openProjectCount keeps the full count.
        var hostedProjects = application.Documents.Cast<Document>().Where(item => !item.IsLinked).ToArray();
        // isReadOnly joins both read-only flags and canWrite is exactly its negation. isModifiable
        // is passed through unchanged from Revit. activeViewId is null when there is no active
        // view.
        return new
        {
            BridgeContractVersion,
            environment = "m",
            revit = new { version = application.VersionNumber, build = application.VersionBuild, language = application.Language.ToString() },
            activeDocument = new
            {
                title = document.Title, path = string.IsNullOrWhiteSpace(document.PathName) ? null : document.PathName,
                isFamily = document.IsFamilyDocument, isWorkshared = document.IsWorkshared,
                isReadOnly = document.IsReadOnly || document.IsReadOnlyFile,
                canWrite = !document.IsReadOnly && !document.IsReadOnlyFile, isModifiable = document.IsModifiable,
                activeViewId = document.ActiveView?.Id.Value,
            },
            modelRevision = ModelRevision(document), openProjectCount = hostedProjects.Length,
            openProjects = hostedProjects.Take(20).Select(item => new
            {
                title = item.Title, isFamily = item.IsFamilyDocument, isActive = item.Equals(document),
            }).ToArray(),
        };
    }

    /// <summary>
    /// Reads the project's display format for one spec: the unit label, its type id and the
    /// rounding accuracy Revit uses when it shows values.
    /// </summary>
    private static object UnitInfo(Document document, ForgeTypeId spec)
    {
        var options = document.GetUnits().GetFormatOptions(spec);
        var unit = options.GetUnitTypeId();
        return new { label = LabelUtils.GetLabelForUnit(unit), unitTypeId = unit.TypeId, accuracy = options.Accuracy };
    }

    /// <summary>
    /// The conversion block names the same MetresPerFoot factor that FeetToMetres applies, so
    /// clients can convert values themselves.
    /// </summary>
    private static object GetProjectUnits(Document document) => new
    {
        BridgeContractVersion,
        formatting = new
        {
            length = UnitInfo(document, SpecTypeId.Length), area = UnitInfo(document, SpecTypeId.Area),
            volume = UnitInfo(document, SpecTypeId.Volume), angle = UnitInfo(document, SpecTypeId.Angle),
        },
        conversion = new { revitInternalLength = "foot", exchangeLength = "m", metresPerFoot = MetresPerFoot, revitInternalAngle = "radian", exchangeAngle = "degree" },
        note = "Revit stores lengths in feet. contract tools (spec names revit.*, sent as revit_<group>_<action>) exchange metres; older revit_* tools still take feet.",
    };

    /// <summary>
    /// GetProjectPosition(XYZ.Zero) gives the shared position of the internal origin. Each part is
    /// null when Revit returns no base point, survey point, project location or site location.
    /// </summary>
    private static object GetProjectCoordinates(Document document)
    {
        var basePoint = BasePoint.GetProjectBasePoint(document);
        var surveyPoint = BasePoint.GetSurveyPoint(document);
        var location = document.ActiveProjectLocation;
        var position = location?.GetProjectPosition(XYZ.Zero);
        var site = document.SiteLocation;
        // Latitude and longitude are stored in radians and reported in degrees; elevations and
        // offsets are converted from feet to metres.
        return new
        {
            BridgeContractVersion,
            environment = "m",
            coordinateSystem = "project_internal",
            projectBasePoint = basePoint == null ? null : new { position = PointToMetres(basePoint.Position), sharedPosition = PointToMetres(basePoint.SharedPosition) },
            surveyPoint = surveyPoint == null ? null : new { position = PointToMetres(surveyPoint.Position), sharedPosition = PointToMetres(surveyPoint.SharedPosition) },
            projectLocation = location == null ? null : new
            {
                name = location.Name,
                eastWest = position == null ? (double?)null : FeetToMetres(position.EastWest),
                northSouth = position == null ? (double?)null : FeetToMetres(position.NorthSouth),
                elevation = position == null ? (double?)null : FeetToMetres(position.Elevation),
                angle = position == null ? (double?)null : Degrees(position.Angle),
            },
            siteLocation = site == null ? null : new
            {
                placeName = site.PlaceName, latitude = Degrees(site.Latitude), longitude = Degrees(site.Longitude),
                elevation = FeetToMetres(site.Elevation), timeZone = site.TimeZone,
            },
            correctionApplied = basePoint != null && surveyPoint != null && !surveyPoint.SharedPosition.IsAlmostEqualTo(XYZ.Zero),
        };
    }

    /// <summary>
    /// Builds one toposolid from raw XYZ values. They are passed to Revit without metre conversion,
    /// so they are taken as internal feet.
    /// </summary>
    private static object CreateToposolid(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("points", out var pointDocuments) || pointDocuments.ValueKind != JsonValueKind.Array ||
            pointDocuments.GetArrayLength() < 3 || pointDocuments.GetArrayLength() > 10000)
            throw new InvalidOperationException("points must contain 3 to 10000 terrain points.");
        var points = pointDocuments.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw new InvalidOperationException($"points[{index}] must contain x,y,z.");
            var coordinates = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            // Each coordinate must be finite and no more than 1e6 in absolute value; NaN, infinity
            // or 2e6 are rejected.
            if (coordinates.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
                throw new InvalidOperationException($"points[{index}] is outside the allowed finite range.");
            return new XYZ(coordinates[0], coordinates[1], coordinates[2]);
        }).ToList();
        // Repeated XY positions are allowed, but at least three must differ. For example, five
        // points on only two XY spots fail.
        if (points.Select(point => (point.X, point.Y)).Distinct().Count() < 3)
            throw new InvalidOperationException("Terrain points must contain at least three distinct XY positions.");
        // levelId is required; GetProperty throws when it is absent.
        long levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        // An absent or non-positive toposolidTypeId falls back to the first ToposolidType the
        // collector finds. An id of another element type gives null and fails on the next check.
        long typeId = args.TryGetProperty("toposolidTypeId", out var typeProperty) ? typeProperty.GetInt64() : 0;
        var type = typeId > 0
            ? document.GetElement(new ElementId(typeId)) as ToposolidType
            : new FilteredElementCollector(document).OfClass(typeof(ToposolidType)).Cast<ToposolidType>().FirstOrDefault();
        if (type == null) throw new InvalidOperationException("No matching Toposolid type exists. Use a valid toposolidTypeId or load a Toposolid type first.");
        using var transaction = new Transaction(document, "AI Forum MCP: create toposolid");
        StartCapturingFailures(transaction);
        // If Create returns null, the exception leaves the using block and the uncommitted
        // transaction is disposed, which rolls it back in Revit.
        var toposolid = Toposolid.Create(document, points, type.Id, level.Id)
            ?? throw new InvalidOperationException("Revit could not create the Toposolid from the supplied points.");
        CommitOrExplain(transaction, null);
        return new { toposolidId = toposolid.Id.Value, levelId = level.Id.Value, toposolidTypeId = type.Id.Value, pointCount = points.Count };
    }

    /// <summary>
    /// Adds shape-edit points to an existing toposolid, with a dry-run option that applies the
    /// points and then rolls them back.
    /// </summary>
    private static object ShapeToposolid(Document document, JsonElement args)
    {
        long toposolidId = args.GetProperty("toposolidId").GetInt64();
        var toposolid = document.GetElement(new ElementId(toposolidId)) as Toposolid
            ?? throw new InvalidOperationException("toposolidId must reference a Toposolid.");
        if (!args.TryGetProperty("points", out var pointsDocument) || pointsDocument.ValueKind != JsonValueKind.Array ||
            pointsDocument.GetArrayLength() < 1 || pointsDocument.GetArrayLength() > 2000)
            throw new InvalidOperationException("points must contain 1 to 2000 shape-edit points.");
        var points = pointsDocument.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw new InvalidOperationException($"points[{index}] must contain x,y,z.");
            var value = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (value.Any(number => double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e6))
                throw new InvalidOperationException($"points[{index}] is outside the allowed finite range.");
            return new XYZ(value[0], value[1], value[2]);
        }).ToList();
        // Every point needs its own XY position, which is stricter than the three-distinct rule in
        // CreateToposolid. Two points at (0,0) with different Z are rejected.
        if (points.Select(point => (point.X, point.Y)).Distinct().Count() != points.Count)
            throw new InvalidOperationException("Shape-edit points must be distinct on the XY plane.");
        // Only the JSON literal true turns on a dry run; "true" or 1 do not.
        bool dryRun = args.TryGetProperty("dryRun", out var dry) && dry.ValueKind == JsonValueKind.True;
        using var transaction = new Transaction(document, "AI Forum MCP: shape toposolid");
        StartCapturingFailures(transaction);
        var editor = toposolid.GetSlabShapeEditor() ?? throw new InvalidOperationException("The selected Toposolid does not expose a shape editor.");
        // The editor is enabled inside the transaction, so a dry run also undoes the enabling.
        if (!editor.IsEnabled) editor.Enable();
        var added = editor.AddPoints(points);
        if (dryRun)
        {
            // The points were really added and counted before the rollback, so the dry run reports
            // the same requestedPoints as a commit.
            transaction.RollBack();
            return new { toposolidId, dryRun = true, committed = false, requestedPoints = added.Count };
        }
        CommitOrExplain(transaction, null);
        return new { toposolidId, dryRun = false, committed = true, requestedPoints = added.Count };
    }

    private static object CreateToposolidSubdivision(Document document, JsonElement args)
    {
        long hostId = args.GetProperty("hostToposolidId").GetInt64();
        var host = document.GetElement(new ElementId(hostId)) as Toposolid
            ?? throw new InvalidOperationException("hostToposolidId must reference a Toposolid.");
        var boundary = ReadBoundary(args);
        double elevation = boundary[0].Z;
        // All boundary Z values must lie within 0.0001 of the first one. For example, 10.0 and
        // 10.00005 pass, but 10.001 fails.
        if (boundary.Any(point => Math.Abs(point.Z - elevation) > 0.0001))
            throw new InvalidOperationException("Subdivision boundary must be planar and horizontal; all boundary Z values must match.");
        var loops = new List<CurveLoop> { BoundaryLoop(boundary) };
        long typeId = args.TryGetProperty("toposolidTypeId", out var typeProperty) ? typeProperty.GetInt64() : 0;
        // A given type id is checked before the transaction opens, so a wrong type never starts an
        // edit.
        if (typeId > 0 && document.GetElement(new ElementId(typeId)) is not ToposolidType)
            throw new InvalidOperationException("toposolidTypeId must reference a Toposolid type.");
        bool dryRun = args.TryGetProperty("dryRun", out var dry) && dry.ValueKind == JsonValueKind.True;
        using var transaction = new Transaction(document, "AI Forum MCP: create toposolid subdivision");
        StartCapturingFailures(transaction);
        Toposolid? subdivision;
        if (typeId > 0)
        {
            // The typed overload is looked up by reflection, so the code also loads on Revit
            // versions that lack it. There, the request fails only when a type id is given.
            var method = typeof(Toposolid).GetMethod("CreateSubDivision", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(Document), typeof(ElementId), typeof(IList<CurveLoop>) }, null)
                ?? throw new InvalidOperationException("This Revit API version does not expose typed Toposolid subdivisions; omit toposolidTypeId or use a matching 2026+ runtime.");
            subdivision = method.Invoke(host, new object[] { document, new ElementId(typeId), loops }) as Toposolid;
        }
        else subdivision = host.CreateSubDivision(document, loops);
        if (subdivision == null) throw new InvalidOperationException("Revit could not create the Toposolid subdivision.");
        // A dry run reports no subdivisionId because the created element is removed by the
        // rollback. The type id it reports is the requested one, or null.
        if (dryRun)
        {
            transaction.RollBack();
            return new { hostToposolidId = hostId, dryRun = true, committed = false, pointCount = boundary.Length, subdivisionTypeId = typeId > 0 ? typeId : (long?)null };
        }
        CommitOrExplain(transaction, null);
        // After commit, the reported type is the one Revit actually assigned to the subdivision.
        return new { subdivisionId = subdivision.Id.Value, hostToposolidId = hostId, dryRun = false, committed = true, pointCount = boundary.Length, subdivisionTypeId = subdivision.GetTypeId().Value };
    }

    /// <summary>
    /// Returns the same six capability tags on every call.
    /// </summary>
    private static string[] SiteCapabilities()
    {
        return new[] { "toposolid-create", "toposolid-shape", "toposolid-subdivision", "bounded-points", "dry-run", "property-lines" };
    }

    /// <summary>
    /// Keeps a label rectangle inside the viewport by clamping its corner. With width 100, a label
    /// 30 wide and X 90, X becomes 70. A label wider than the viewport is pinned at 0.
    /// </summary>
    private static RectangleF ClampToViewport(PointF corner, ref LabelLayout context) => new(
        Math.Clamp(corner.X, 0, Math.Max(0, context.width - context.size.Width)),
        Math.Clamp(corner.Y, 0, Math.Max(0, context.height - context.size.Height)),
        context.size.Width, context.size.Height);

    /// <summary>
    /// Maps pixel x linearly from MinU (x=0) to MaxU (x=Width), then scales. With MinU 0, MaxU 10,
    /// Width 200 and x 50, the result is 2.5 times Scale.
    /// </summary>
    private static double PixelXToWorldU(CaptureFrame frame, double x) => (frame.MinU + x / frame.Width * (frame.MaxU - frame.MinU)) * frame.Scale;
    /// <summary>
    /// Pixel rows grow downward, so y=0 maps to MaxV and y=Height maps to MinV.
    /// </summary>
    private static double PixelYToWorldV(CaptureFrame frame, double y) => (frame.MaxV - y / frame.Height * (frame.MaxV - frame.MinV)) * frame.Scale;

    /// <summary>
    /// Vertices are merged by their rounded metre coordinates, so points that round alike share one
    /// index. A new vertex gets the vertex count before it is added, e.g. 0 for the first.
    /// </summary>
    private static int GetOrAddVertexIndex(XYZ point, ref MeshBuffer buffer)
    {
        var value = PointToMetres(point);
        var key = (value[0], value[1], value[2]);
        if (!buffer.index.TryGetValue(key, out int id)) { id = buffer.vertices.Count; buffer.index[key] = id; buffer.vertices.Add(value); }
        return id;
    }

    /// <summary>
    /// Error messages always name planes[index], whatever key the caller passes.
    /// </summary>
    internal static XYZ ParseXyz(JsonElement item, string key, int index)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
            throw new InvalidOperationException($"planes[{index}].{key} must contain three numbers.");
        var numbers = value.EnumerateArray().Select(element => element.GetDouble()).ToArray();
        // Uses the same finite and 1e6 bounds as the toposolid point checks.
        if (numbers.Any(number => double.IsNaN(number) || double.IsInfinity(number) || Math.Abs(number) > 1e6))
            throw new InvalidOperationException($"planes[{index}].{key} is outside the allowed finite range.");
        return new XYZ(numbers[0], numbers[1], numbers[2]);
    }

    internal static void ValidateFiniteValues(params double[] values)
    {
        if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
            throw new InvalidOperationException("Transform values are outside the allowed finite range.");
    }

    /// <summary>
    /// Throws when the key is missing or the value is not a number.
    /// </summary>
    internal static double GetDoubleProperty(JsonElement parent, string key) => parent.GetProperty(key).GetDouble();

    /// <summary>
    /// Uses the element's own parameter first and falls back to its type. Only a parameter that has
    /// a value and is stored as a double is returned.
    /// </summary>
    private static Parameter? FindDoubleParameter(BuiltInParameter id, ref DimensionContext context)
    {
        var parameter = context.element.get_Parameter(id);
        if (parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Double) return parameter;
        var typeParameter = context.elementType?.get_Parameter(id);
        return typeParameter != null && typeParameter.HasValue && typeParameter.StorageType == StorageType.Double ? typeParameter : null;
    }

    private static void AddLengthParameter(string key, BuiltInParameter id, ref DimensionContext context)
    {
        var parameter = FindDoubleParameter(id, ref context);
        // TryAdd keeps the first value stored under a key, so a later call with the same key is
        // ignored.
        if (parameter != null) context.values.TryAdd(key, FeetToMetres(parameter.AsDouble()));
    }

    private static void AddAreaParameter(string key, BuiltInParameter id, ref DimensionContext context)
    {
        var parameter = FindDoubleParameter(id, ref context);
        // Converts square feet to square metres with the shared factor and rounds to 6 decimals,
        // in the same way as lengths.
        if (parameter != null) context.values.TryAdd(key, Math.Round(parameter.AsDouble() * SquareMetresPerSquareFoot, 6));
    }
}
