/*
 * Turns JSON arguments into Revit model changes: grid dimensions, element and room tags, and new
 * section, area plan, floor/ceiling/structural plan, elevation and 3D views. Each creator checks
 * most of its arguments before opening a named Transaction, throwing InvalidOperationException on
 * bad input. It then passes the transaction to StartCapturingFailures, makes the change, calls
 * CommitOrExplain, and returns an anonymous object built from the new element's ids and names.
 * Coordinates are used as given with no unit conversion. Every check of a 3-number array rejects
 * NaN, infinities and magnitudes above one million. The handler also serves as an
 * IExternalEventHandler and drains its pending-request queue when disposed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Concurrent;
using System.Text.Json;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Queue of requests waiting for this handler; ConcurrentQueue lets one thread dequeue while
    /// others enqueue without a lock.
    /// </summary>
    private ConcurrentQueue<PendingRequest> pendingRequests = default!;

    /// <summary>
    /// IExternalEventHandler requires this name; Revit uses it to identify the handler.
    /// </summary>
    public string GetName() => "AI Forum Revit MCP request handler";

    /// <summary>
    /// Empties the queue and cancels each request still in it, so nothing waiting on a queued
    /// request stays pending after disposal.
    /// </summary>
    public void Dispose()
    {
        while (pendingRequests.TryDequeue(out var request)) request.Cancel();
    }
    /// <summary>
    /// Dimensions a set of grids along a line drawn in a non-template view. All argument checks run
    /// before the transaction starts, so bad input leaves the model untouched. A missing key makes
    /// GetProperty throw KeyNotFoundException rather than the InvalidOperationException used by the
    /// other checks.
    /// </summary>
    private static object CreateGridDimension(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        // The cast result is discarded; this line only proves the id names a View. Later lines
        // look the view up again by the same id.
        _ = document.GetElement(new ElementId(viewId)) as View
            ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        if (((View)document.GetElement(new ElementId(viewId))).IsTemplate)
            throw new InvalidOperationException("Template views cannot receive dimensions.");

        // The 2-to-50 bound is checked on the raw array, before duplicates are removed.
        if (!args.TryGetProperty("gridIds", out var gridValues)
            || gridValues.ValueKind != JsonValueKind.Array
            || gridValues.GetArrayLength() < 2
            || gridValues.GetArrayLength() > 50)
            throw new InvalidOperationException("gridIds must contain 2 to 50 grids.");
        // Duplicate ids collapse here, so [10, 10, 11] becomes [10, 11] and yields two references;
        // the returned gridIds and dimensionReferenceCount reflect this reduced list.
        var ids = gridValues.EnumerateArray().Select(item => item.GetInt64()).Distinct().ToArray();
        // Every id must resolve to a Grid, otherwise the first one that fails is named in the
        // error. Each grid becomes a whole-element Reference for the dimension.
        var references = ids.Select(id => document.GetElement(new ElementId(id)) as Grid
            ?? throw new InvalidOperationException($"Element {id} must reference a Revit grid.")).Select(grid => new Reference(grid)).ToArray();

        // Reads key as exactly three finite numbers, each within one million in magnitude; for
        // example [0, 2e6, 0] is rejected.
        XYZ Point(JsonElement parent, string key)
        {
            var pointValue = parent.GetProperty(key);
            if (pointValue.ValueKind != JsonValueKind.Array || pointValue.GetArrayLength() != 3)
                throw new InvalidOperationException(key + " must contain exactly 3 numbers.");
            var values = pointValue.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException(key + " is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        var start = Point(args, "start");
        var end = Point(args, "end");
        // The dimension line runs from start to end and fixes where the dimension is drawn. Points
        // closer than 0.001 apart would give no usable line direction.
        if (start.DistanceTo(end) < 0.001)
            throw new InvalidOperationException("Dimension line cannot be degenerate.");
        // NewDimension takes a ReferenceArray rather than a .NET array, so the references are
        // copied into one.
        var refs = new ReferenceArray();
        foreach (var reference in references) refs.Append(reference);

        using var transaction = new Transaction(document, "AI Forum MCP: create grid dimension");
        StartCapturingFailures(transaction);
        // NewDimension works on the view looked up again by viewId. A null result is turned into
        // an exception before commit.
        var dimension = document.Create.NewDimension((View)document.GetElement(new ElementId(viewId)),
            Line.CreateBound(start, end), refs)
            ?? throw new InvalidOperationException("Revit could not create the grid dimension.");
        CommitOrExplain(transaction);
        return new
        {
            dimensionId = dimension.Id.Value,
            viewId = document.GetElement(new ElementId(viewId)).Id.Value,
            gridIds = ids,
            dimensionReferenceCount = references.Length,
        };
    }

    /// <summary>
    /// Tags one element in a view. Rooms get a room tag; any other element gets a horizontal tag
    /// chosen by category. addLeader is true only for a JSON literal true; a string "true" or a
    /// number leaves it false.
    /// </summary>
    private static object TagElement(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        _ = document.GetElement(new ElementId(viewId)) as View
            ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        if (((View)document.GetElement(new ElementId(viewId))).IsTemplate)
            throw new InvalidOperationException("Template views cannot receive tags.");
        var elementId = args.GetProperty("elementId").GetInt64();
        var element = document.GetElement(new ElementId(elementId))
            ?? throw new InvalidOperationException("elementId was not found.");
        var pointValue = args.GetProperty("point");
        if (pointValue.ValueKind != JsonValueKind.Array || pointValue.GetArrayLength() != 3)
            throw new InvalidOperationException("point must contain exactly 3 numbers.");
        // The point is kept as a raw array because the two branches use it differently: a UV from
        // X and Y for rooms, and a full XYZ for other tags.
        var point = pointValue.EnumerateArray().Select(item => item.GetDouble()).ToArray();
        if (point.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
            throw new InvalidOperationException("point is outside the allowed finite range.");
        var addLeader = args.TryGetProperty("addLeader", out var leaderValue) && leaderValue.ValueKind == JsonValueKind.True;

        using var transaction = new Transaction(document, "AI Forum MCP: tag element");
        StartCapturingFailures(transaction);
        // The plan-view check for rooms runs after the transaction object exists. A failure here
        // throws before CommitOrExplain is reached, so the transaction is never committed.
        if (element is Autodesk.Revit.DB.Architecture.Room room)
        {
            if (document.GetElement(new ElementId(viewId)) is not ViewPlan)
                throw new InvalidOperationException("Rooms are tagged in a plan view.");
            // A LinkElementId built from the room's own id targets a room in this document. The
            // point's Z value is ignored, and addLeader is reported as false because the room-tag
            // call takes no leader option.
            var roomTag = document.Create.NewRoomTag(new LinkElementId(room.Id),
                new UV(point[0], point[1]), new ElementId(viewId))
                ?? throw new InvalidOperationException("Revit could not tag the room; load a room tag family first.");
            CommitOrExplain(transaction);
            return new
            {
                tagId = roomTag.Id.Value,
                hostElementId = elementId,
                viewId = document.GetElement(new ElementId(viewId)).Id.Value,
                addLeader = false,
                tagText = roomTag.TagText,
            };
        }
        // TM_ADDBY_CATEGORY picks the tag by the element's category, so creation depends on a tag
        // family for that category being usable in the view.
        var tag = IndependentTag.Create(document, new ElementId(viewId), new Reference(element),
            addLeader, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, new XYZ(point[0], point[1], point[2]))
            ?? throw new InvalidOperationException("Revit could not create a category tag for this element in the selected view.");
        CommitOrExplain(transaction);
        return new
        {
            tagId = tag.Id.Value,
            hostElementId = elementId,
            viewId = document.GetElement(new ElementId(viewId)).Id.Value,
            addLeader,
            tagText = tag.TagText,
        };
    }

    /// <summary>
    /// Creates a section view from a local frame and a crop box. origin and the three basis vectors
    /// define a Transform. min and max are corners in that frame's coordinates and become the
    /// BoundingBoxXYZ passed to ViewSection.CreateSection.
    /// </summary>
    private static object CreateSectionView(Document document, JsonElement args)
    {
        XYZ Vector(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                throw new InvalidOperationException(key + " must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(item => double.IsNaN(item) || double.IsInfinity(item) || Math.Abs(item) > 1_000_000))
                throw new InvalidOperationException(key + " is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        var origin = Vector(args, "origin");
        var basisX = Vector(args, "basisX");
        var basisY = Vector(args, "basisY");
        var basisZ = Vector(args, "basisZ");
        // Each basis vector must have length 1 and each pair must have a dot product of 0, both
        // within 0.0001. For example, basisX (1,0,0), basisY (0,0,1) and basisZ (0,-1,0) pass.
        // Handedness is not checked here.
        if (Math.Abs(basisX.GetLength() - 1) > 0.0001 || Math.Abs(basisY.GetLength() - 1) > 0.0001
            || Math.Abs(basisZ.GetLength() - 1) > 0.0001 || Math.Abs(basisX.DotProduct(basisY)) > 0.0001
            || Math.Abs(basisX.DotProduct(basisZ)) > 0.0001 || Math.Abs(basisY.DotProduct(basisZ)) > 0.0001)
            throw new InvalidOperationException("basisX, basisY and basisZ must be unit-length orthogonal vectors.");
        var min = Vector(args, "min");
        var max = Vector(args, "max");
        // Strict inequality on every axis rules out flat boxes: min (-10,0,-5) with max (10,12,5)
        // passes, but equal Z values would fail.
        if (min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
            throw new InvalidOperationException("min must be strictly less than max in every local direction.");
        // A viewFamilyTypeId of zero, a negative value, or an absent key falls back to the first
        // Section type found by the collector. The check below rejects both a missing type and a
        // type from another family, such as a floor-plan type.
        var typeId = args.TryGetProperty("viewFamilyTypeId", out var typeValue) ? typeValue.GetInt64() : 0L;
        var type = typeId > 0L ? document.GetElement(new ElementId(typeId)) as ViewFamilyType
            : new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(item => item.ViewFamily == ViewFamily.Section);
        if (type == null || type.ViewFamily != ViewFamily.Section)
            throw new InvalidOperationException("viewFamilyTypeId must reference a Section ViewFamilyType, or a section type must exist in the project.");
        // Transform.Identity returns a new transform, so setting its origin and bases here changes
        // only this local copy.
        var transform = Transform.Identity;
        transform.Origin = origin;
        transform.BasisX = basisX;
        transform.BasisY = basisY;
        transform.BasisZ = basisZ;
        var box = new BoundingBoxXYZ { Transform = transform, Min = min, Max = max };

        using var transaction = new Transaction(document, "AI Forum MCP: create section view");
        StartCapturingFailures(transaction);
        var section = ViewSection.CreateSection(document, type.Id, box)
            ?? throw new InvalidOperationException("Revit could not create the section view.");
        // A name is applied only when it is non-empty; null or an empty string keeps Revit's
        // default name. Names over 200 characters or containing a newline are rejected inside the
        // open transaction, so the new view is not committed.
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                if (name.Length > 200 || name.Contains('\n')) throw new InvalidOperationException("Section view name is outside the allowed range.");
                section.Name = name;
            }
        }
        CommitOrExplain(transaction);
        return new
        {
            viewId = section.Id.Value,
            name = section.Name,
            viewFamilyTypeId = type.Id.Value,
            origin = new[] { origin.X, origin.Y, origin.Z },
            cropMin = new[] { min.X, min.Y, min.Z },
            cropMax = new[] { max.X, max.Y, max.Z },
        };
    }

    /// <summary>
    /// Creates an area plan for an area scheme on a level. Both ids must resolve to the right
    /// element class before the transaction opens. Name rules match the section view: non-empty
    /// names are applied only when they have 200 characters or fewer and contain no newline.
    /// </summary>
    private static object CreateAreaPlanView(Document document, JsonElement args)
    {
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var areaSchemeId = args.GetProperty("areaSchemeId").GetInt64();
        var scheme = document.GetElement(new ElementId(areaSchemeId)) as AreaScheme
            ?? throw new InvalidOperationException("areaSchemeId must reference a Revit area scheme.");
        using var transaction = new Transaction(document, "AI Forum MCP: create area plan view");
        StartCapturingFailures(transaction);
        var view = ViewPlan.CreateAreaPlan(document, scheme.Id, level.Id)
            ?? throw new InvalidOperationException("Revit could not create the area plan view.");
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                if (name.Length > 200 || name.Contains('\n'))
                    throw new InvalidOperationException("Area plan view name is outside the allowed range.");
                view.Name = name;
            }
        }
        CommitOrExplain(transaction);
        // Values are read after commit and copied into locals so their names become the property
        // names of the returned object.
        var viewId = view.Id.Value;
        var viewName = view.Name;
        var hostLevelId = level.Id.Value;
        var hostSchemeId = scheme.Id.Value;
        return new { viewId, viewName, hostLevelId, hostSchemeId, viewType = view.ViewType.ToString() };
    }

    /// <summary>
    /// Creates a floor, ceiling or structural plan on a level. Unlike the other view creators, an
    /// overlong name is cut to its first 200 characters instead of being rejected: a 250-character
    /// name keeps characters 0 to 199. No newline check is made.
    /// </summary>
    private static object CreatePlanView(Document document, JsonElement args)
    {
        var levelIdValue = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelIdValue)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        // viewPlanType is trimmed and compared without regard to case, and defaults to floor when
        // absent; a JSON null becomes null and falls through to the error arm.
        var kind = args.TryGetProperty("viewPlanType", out var kindValue) ? kindValue.GetString()?.Trim().ToLowerInvariant() : "floor";
        // For example, " Ceiling " becomes "ceiling" and maps to CeilingPlan. The normalized text
        // is echoed back as viewKind.
        var requestedFamily = kind switch
        {
            "floor" => ViewFamily.FloorPlan,
            "ceiling" => ViewFamily.CeilingPlan,
            "structural" => ViewFamily.StructuralPlan,
            _ => throw new InvalidOperationException("viewPlanType must be floor, ceiling or structural."),
        };
        // An explicit type must belong to the family chosen by viewPlanType; asking for a ceiling
        // plan with a floor-plan type id fails the check below. Without an id, the first type of
        // that family is used.
        var typeIdValue = args.TryGetProperty("viewFamilyTypeId", out var typeValue) ? typeValue.GetInt64() : 0L;
        var viewFamilyType = typeIdValue > 0L
            ? document.GetElement(new ElementId(typeIdValue)) as ViewFamilyType
            : new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(type => type.ViewFamily == requestedFamily);
        if (viewFamilyType == null || viewFamilyType.ViewFamily != requestedFamily)
            throw new InvalidOperationException($"viewFamilyTypeId must reference a {requestedFamily} ViewFamilyType, or a matching type must exist in the project.");
        using var transaction = new Transaction(document, "AI Forum MCP: create plan view");
        StartCapturingFailures(transaction);
        // The result of ViewPlan.Create is used without a null check; creation failures surface as
        // exceptions from the call.
        var view = ViewPlan.Create(document, viewFamilyType.Id, level.Id);
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name)) view.Name = name[..Math.Min(name.Length, 200)];
        }
        CommitOrExplain(transaction);
        return new { viewId = view.Id.Value, viewName = view.Name, hostLevelId = level.Id.Value, viewType = view.ViewType.ToString(), viewKind = kind, viewFamilyTypeId = viewFamilyType.Id.Value };
    }
    /// <summary>
    /// Creates an elevation by placing a marker at origin and then generating one view from it in
    /// the given plan. The marker has to exist before CreateElevation can be called on it, and both
    /// happen in one transaction.
    /// </summary>
    private static object CreateElevationView(Document document, JsonElement args)
    {
        XYZ Point(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3) throw new InvalidOperationException(key + " must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(item => double.IsNaN(item) || double.IsInfinity(item) || Math.Abs(item) > 1_000_000))
                throw new InvalidOperationException(key + " is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        var viewPlanId = args.GetProperty("viewPlanId").GetInt64();
        var plan = document.GetElement(new ElementId(viewPlanId)) as ViewPlan
            ?? throw new InvalidOperationException("viewPlanId must reference a Revit plan view.");
        // Template plans are rejected because the elevation is created within plan.Id.
        if (plan.IsTemplate) throw new InvalidOperationException("Template views cannot host elevation markers.");
        var origin = Point(args, "origin");
        // The scale defaults to 100 and must be 1 to 24000. markerIndex picks one of the four
        // elevation slots on the marker, 0 to 3, defaulting to 0.
        var scale = args.TryGetProperty("scale", out var scaleValue) ? scaleValue.GetInt32() : 100;
        if (scale < 1 || scale > 24000) throw new InvalidOperationException("scale must be between 1 and 24000.");
        var index = args.TryGetProperty("markerIndex", out var indexValue) ? indexValue.GetInt32() : 0;
        if (index < 0 || index > 3) throw new InvalidOperationException("markerIndex must be between 0 and 3 for an elevation marker.");
        // A zero or absent viewFamilyTypeId selects the first Elevation type in the project; an
        // explicit id must itself name an Elevation type.
        var typeId = args.TryGetProperty("viewFamilyTypeId", out var typeValue) ? typeValue.GetInt64() : 0L;
        var type = typeId > 0L ? document.GetElement(new ElementId(typeId)) as ViewFamilyType
            : new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(item => item.ViewFamily == ViewFamily.Elevation);
        if (type == null || type.ViewFamily != ViewFamily.Elevation)
            throw new InvalidOperationException("viewFamilyTypeId must reference an Elevation ViewFamilyType, or an elevation type must exist in the project.");
        using var transaction = new Transaction(document, "AI Forum MCP: create elevation view");
        StartCapturingFailures(transaction);
        // The marker is sized by scale, an integer view scale such as 100 for 1:100, at the
        // validated origin point.
        var marker = ElevationMarker.CreateElevationMarker(document, type.Id, origin, scale)
            ?? throw new InvalidOperationException("Revit could not create the elevation marker.");
        // index chooses which of the marker's slots receives the view; a null result for that slot
        // is turned into an error before commit.
        var section = marker.CreateElevation(document, plan.Id, index)
            ?? throw new InvalidOperationException("Revit could not create the elevation view at the requested marker index.");
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                if (name.Length > 200 || name.Contains('\n')) throw new InvalidOperationException("Elevation view name is outside the allowed range.");
                section.Name = name;
            }
        }
        CommitOrExplain(transaction);
        // The result carries both the new view id and the marker id, since creating the view also
        // created the marker element.
        return new { viewId = section.Id.Value, markerId = marker.Id.Value, viewName = section.Name, hostViewPlanId = plan.Id.Value, viewFamilyTypeId = type.Id.Value, origin = new[] { origin.X, origin.Y, origin.Z }, scale, index };
    }

    /// <summary>
    /// Creates an isometric or perspective 3D view and, when asked, points its camera. Perspective
    /// is chosen only for a JSON literal true. An orientation is all or nothing: naming any one of
    /// eye, up or forward requires all three.
    /// </summary>
    private static object Create3DView(Document document, JsonElement args)
    {
        XYZ Vector(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3) throw new InvalidOperationException(key + " must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(item => double.IsNaN(item) || double.IsInfinity(item) || Math.Abs(item) > 1_000_000))
                throw new InvalidOperationException(key + " is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        // A zero or absent viewFamilyTypeId selects the first ThreeDimensional type; an explicit
        // id must itself name such a type.
        var typeId = args.TryGetProperty("viewFamilyTypeId", out var typeValue) ? typeValue.GetInt64() : 0L;
        var type = typeId > 0L ? document.GetElement(new ElementId(typeId)) as ViewFamilyType
            : new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(item => item.ViewFamily == ViewFamily.ThreeDimensional);
        if (type == null || type.ViewFamily != ViewFamily.ThreeDimensional)
            throw new InvalidOperationException("viewFamilyTypeId must reference a ThreeDimensional ViewFamilyType, or a 3D type must exist in the project.");
        var isPerspective = args.TryGetProperty("isPerspective", out var perspectiveValue) && perspectiveValue.ValueKind == JsonValueKind.True;

        using var transaction = new Transaction(document, "AI Forum MCP: create 3D view");
        StartCapturingFailures(transaction);
        var view = isPerspective ? View3D.CreatePerspective(document, type.Id) : View3D.CreateIsometric(document, type.Id);
        if (view == null) throw new InvalidOperationException("Revit could not create the 3D view.");
        // hasOrientation is true if any one key is present. The inner check then rejects partial
        // sets, so supplying only eye fails rather than being ignored.
        var hasOrientation = args.TryGetProperty("eye", out _) || args.TryGetProperty("up", out _) || args.TryGetProperty("forward", out _);
        if (hasOrientation)
        {
            if (!args.TryGetProperty("eye", out _) || !args.TryGetProperty("up", out _) || !args.TryGetProperty("forward", out _))
                throw new InvalidOperationException("eye, up and forward must be supplied together.");
            var eye = Vector(args, "eye");
            var up = Vector(args, "up");
            var forward = Vector(args, "forward");
            // Both vectors must be non-zero and not nearly parallel after normalizing. For
            // example, up (0,0,1) with forward (0,0.01,-1) gives a dot product of about -0.99995,
            // whose magnitude is above 0.999, so it is rejected. Exact perpendicularity is not
            // required by this check.
            if (up.GetLength() < 0.0001 || forward.GetLength() < 0.0001
                || Math.Abs(up.Normalize().DotProduct(forward.Normalize())) > 0.999)
                throw new InvalidOperationException("up and forward must be non-zero and not parallel.");
            // SaveOrientation is called after SetOrientation so the new camera is saved with the
            // view.
            view.SetOrientation(new ViewOrientation3D(eye, up, forward));
            view.SaveOrientation();
        }
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                if (name.Length > 200 || name.Contains('\n')) throw new InvalidOperationException("3D view name is outside the allowed range.");
                view.Name = name;
            }
        }
        CommitOrExplain(transaction);
        // orientationProvided reports whether any orientation key was present, which after the
        // checks above means all three were applied.
        return new { viewId = view.Id.Value, viewName = view.Name, viewFamilyTypeId = type.Id.Value, isPerspective, orientationProvided = hasOrientation };
    }
}
