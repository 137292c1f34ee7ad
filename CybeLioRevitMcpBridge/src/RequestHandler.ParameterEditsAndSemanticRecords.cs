/*
 * Implements Revit tool actions for a JSON request handler: creating conduit or cable tray routes
 * and walls, editing parameter values, materials and element types, and building read-only
 * "semantic records" of elements. Most edit actions read and check their JSON arguments and
 * resolve the Revit elements they need before opening a transaction. They then make the change
 * between StartCapturingFailures and CommitOrExplain. The read actions, ModelGetElement and
 * ModelQueryElements, pass each element through SemanticRecord, which gathers level, phase,
 * workset, host, ownership and parameter data through small helpers that return null when the data
 * is absent. Problems are reported as InvalidOperationException, with messages that name the
 * offending argument.
 */
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Builds a route as separate straight segments, one per pair of consecutive points; for
    /// example, 4 points give 3 segments. The flag picks both the JSON key for the type id and the
    /// element class created.
    /// </summary>
    private static object CreateElectricalRoute(Document document, JsonElement args, bool cableTrayRoute)
    {
        var typeId = args.GetProperty(cableTrayRoute ? "cableTrayTypeId" : "conduitTypeId").GetInt64();
        var rawType = document.GetElement(new ElementId(typeId));
        if (cableTrayRoute ? rawType is not CableTrayType : rawType is not ConduitType)
            throw new InvalidOperationException(cableTrayRoute
                ? "cableTrayTypeId must reference a loaded cable tray type."
                : "conduitTypeId must reference a loaded conduit type.");
        var levelId = args.GetProperty("levelId").GetInt64();
        // The lookup only confirms that the id is a Level. The raw levelId is reused for every
        // segment.
        _ = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        if (!args.TryGetProperty("points", out var rawPoints) || rawPoints.ValueKind != JsonValueKind.Array
            || rawPoints.GetArrayLength() is < 2 or > 200)
            throw new InvalidOperationException("points must contain between 2 and 200 3D points.");
        // Each point is read by ReadPointValue with a path such as "points[3]", so an error can
        // name the bad entry.
        var points = rawPoints.EnumerateArray()
            .Select((rawPoint, index) => ReadPointValue(rawPoint, $"points[{index}]")).ToArray();
        // Zipping the array with itself shifted by one pairs each point with the next (A,B,C gives
        // AB and BC). Any pair closer than 0.0001 apart rejects the whole request before the
        // transaction starts.
        if (points.Zip(points.Skip(1), static (start, end) => start.DistanceTo(end)).Any(static distance => distance < 0.0001))
            throw new InvalidOperationException("Adjacent route points must define non-degenerate segments.");
        using var transaction = new Transaction(document, cableTrayRoute
            ? "AI Forum MCP: create cable tray route"
            : "AI Forum MCP: create conduit route");
        StartCapturingFailures(transaction);
        // The capacity equals the number of segments that will be created.
        var createdIds = new List<long>(points.Length - 1);
        for (var index = 0; index < points.Length - 1; index++)
        {
            Element element = cableTrayRoute
                ? CableTray.Create(document, rawType.Id, points[index], points[index + 1], new ElementId(levelId))
                : Conduit.Create(document, rawType.Id, points[index], points[index + 1], new ElementId(levelId));
            // A null result throws inside the transaction, so CommitOrExplain is never reached for
            // this request.
            if (element == null) throw new InvalidOperationException("Revit could not create an electrical route segment.");
            createdIds.Add(element.Id.Value);
        }
        CommitOrExplain(transaction);
        // Segments are left unconnected. The caller gets their ids so that fittings or connections
        // can be made in a later step.
        return new
        {
            action = cableTrayRoute ? "cableTrayRoute" : "conduitRoute",
            typeId = rawType.Id.Value, levelId, requestedPointCount = points.Length,
            createdSegmentCount = createdIds.Count, segmentIds = createdIds,
            fittingsCreated = "not automatic; segments are returned for explicit connection/fitting workflows"
        };
    }

    /// <summary>
    /// Sets one parameter from a text value, choosing the conversion by the parameter's storage
    /// type.
    /// </summary>
    private static object SetParameter(Document document, JsonElement args)
    {
        var elementId = args.GetProperty("elementId").GetInt64();
        var parameterName = args.GetProperty("parameter").GetString() ?? throw new InvalidOperationException("parameter is required.");
        if (parameterName.Length > 200 || parameterName.Contains('\n')) throw new InvalidOperationException("Invalid parameter name.");
        // GetString returns null for a JSON null, which becomes an empty string here. A JSON
        // number or boolean makes GetString throw instead.
        var value = args.GetProperty("value").GetString() ?? string.Empty;
        var element = document.GetElement(new ElementId(elementId)) ?? throw new InvalidOperationException("Element was not found.");
        var parameter = element.LookupParameter(parameterName) ?? throw new InvalidOperationException("Parameter was not found.");
        if (parameter.IsReadOnly) throw new InvalidOperationException("Parameter is read-only.");
        using var transaction = new Transaction(document, "AI Forum MCP: set parameter");
        StartCapturingFailures(transaction);
        // An integer parameter whose text does not parse with int.TryParse falls through to the
        // final else branch. ElementId and other storage types also end there.
        if (parameter.StorageType == StorageType.String) parameter.Set(value);
        else if (parameter.StorageType == StorageType.Integer && int.TryParse(value, out var integerValue)) parameter.Set(integerValue);
        else if (parameter.StorageType == StorageType.Double)
        {
            // SetValueString reads the text the way Revit displays the value, using the document's
            // units, and returns false when it cannot parse it.
            if (!parameter.SetValueString(value))
                throw new InvalidOperationException("Revit could not parse the double parameter using the document units.");
        }
        else throw new InvalidOperationException("Only string, integer and document-unit double parameters are supported by this bounded tool.");
        CommitOrExplain(transaction);
        return new { elementId, parameter = parameterName, value };
    }

    /// <summary>
    /// Batch version of SetParameter. Every update is validated and resolved first, then all values
    /// are applied in one transaction, so a later failure leaves none of them committed.
    /// </summary>
    private static object SetParameters(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("updates", out var rawUpdates) || rawUpdates.ValueKind != JsonValueKind.Array || rawUpdates.GetArrayLength() is < 1 or > 500)
            throw new InvalidOperationException("updates must contain 1 to 500 parameter updates.");
        var updates = rawUpdates.EnumerateArray().Select((rawUpdate, index) =>
        {
            if (rawUpdate.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"updates[{index}] must be an object.");
            var elementId = rawUpdate.GetProperty("elementId").GetInt64();
            var parameterName = rawUpdate.GetProperty("parameter").GetString() ?? throw new InvalidOperationException($"updates[{index}].parameter is required.");
            var value = rawUpdate.GetProperty("value").GetString() ?? string.Empty;
            // A value may be an empty string, which is how a JSON null value arrives. Values
            // longer than 2000 characters are rejected.
            if (elementId < 1 || parameterName.Length is < 1 or > 200 || parameterName.Contains('\n') || value.Length > 2000)
                throw new InvalidOperationException($"updates[{index}] contains an invalid elementId, parameter name or value.");
            return (elementId, parameterName, value);
        }).ToArray();
        // Builds keys such as "42:Mark" and compares them ignoring case, so "42:Mark" and
        // "42:mark" count as duplicates.
        if (updates.Select(static update => $"{update.elementId}:{update.parameterName}")
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() != updates.Length)
            throw new InvalidOperationException("updates must not contain duplicate element/parameter pairs.");
        // Resolving every element and parameter before the transaction lets a missing element or
        // read-only parameter fail the batch before anything is changed.
        var resolved = updates.Select((update, index) =>
        {
            var element = document.GetElement(new ElementId(update.elementId))
                ?? throw new InvalidOperationException($"updates[{index}] element was not found.");
            var parameter = element.LookupParameter(update.parameterName)
                ?? throw new InvalidOperationException($"updates[{index}] parameter was not found.");
            if (parameter.IsReadOnly) throw new InvalidOperationException($"updates[{index}] parameter is read-only.");
            // Only the storage type is checked here. Integer and double text is not parsed until
            // ApplyParameterValue runs inside the transaction.
            if (parameter.StorageType is not StorageType.String and not StorageType.Integer and not StorageType.Double)
                throw new InvalidOperationException($"updates[{index}] supports only string, integer and document-unit double parameters.");
            return (update, parameter);
        }).ToArray();
        using var transaction = new Transaction(document, "AI Forum MCP: set parameters");
        StartCapturingFailures(transaction);
        // If any value fails to apply, the exception skips CommitOrExplain and reaches the catch
        // block.
        try
        {
            foreach (var item in resolved) ApplyParameterValue(item.parameter, item.update.value, item.update.parameterName);
            CommitOrExplain(transaction);
        }
        catch
        {
            // Rolls back only while the transaction is still Started, since CommitOrExplain may
            // already have ended it before throwing. The original exception is then rethrown.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            throw;
        }
        // This is reached only after CommitOrExplain returns, which is why commit is reported as
        // true.
        return new { commit = true, updatedCount = resolved.Length, updates = resolved.Select(item => new { elementId = item.update.elementId, parameter = item.update.parameterName, value = item.update.value }).ToArray() };
    }

    /// <summary>
    /// Unlike SetParameter, a failed integer parse here gets its own message. The empty block lets
    /// a successful SetValueString skip the final else. That else is also reached by any storage
    /// type other than String, Integer or Double, but SetParameters filters those out before
    /// calling.
    /// </summary>
    private static void ApplyParameterValue(Parameter parameter, string value, string parameterName)
    {
        if (parameter.StorageType == StorageType.String) parameter.Set(value);
        else if (parameter.StorageType == StorageType.Integer)
        {
            if (!int.TryParse(value, out var integerValue))
                throw new InvalidOperationException($"Integer parameter '{parameterName}' could not be parsed.");
            parameter.Set(integerValue);
        }
        else if (parameter.StorageType == StorageType.Double && parameter.SetValueString(value)) { }
        else throw new InvalidOperationException($"Double parameter '{parameterName}' could not be parsed using the document units.");
    }

    /// <summary>
    /// Assigns an existing project material through the element's structural material parameter
    /// only. Elements that lack this parameter are refused rather than searched for another
    /// material parameter.
    /// </summary>
    private static object SetElementMaterial(Document document, JsonElement args)
    {
        var elementId = args.GetProperty("elementId").GetInt64();
        var materialName = args.GetProperty("materialName").GetString() ?? throw new InvalidOperationException("materialName is required.");
        if (materialName.Length is < 1 or > 200 || materialName.Contains('\n')) throw new InvalidOperationException("Invalid material name.");
        var element = document.GetElement(new ElementId(elementId)) ?? throw new InvalidOperationException("Element was not found.");
        // Material selection is case-insensitive for human-facing names; exact casing remains preserved in Revit.
        var material = new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>()
            .FirstOrDefault(candidate => string.Equals(candidate.Name, materialName, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Material was not found. Use revit_list_materials first and select an existing project material.");
        var parameter = element.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)
            ?? throw new InvalidOperationException("This element does not expose a writable material parameter.");
        // The parameter must hold an ElementId, because the material is written as its id.
        if (parameter.IsReadOnly || parameter.StorageType != StorageType.ElementId)
            throw new InvalidOperationException("The element material parameter is not writable as a material ElementId.");
        using var transaction = new Transaction(document, "AI Forum MCP: set element material");
        StartCapturingFailures(transaction);
        parameter.Set(material.Id);
        CommitOrExplain(transaction);
        return new { elementId, materialId = material.Id.Value, materialName = material.Name };
    }

    /// <summary>
    /// Swaps an element to another ElementType and returns both the old and the new type id.
    /// </summary>
    private static object ChangeElementType(Document document, JsonElement args)
    {
        var elementId = args.GetProperty("elementId").GetInt64();
        var typeId = args.GetProperty("typeId").GetInt64();
        var element = document.GetElement(new ElementId(elementId)) ?? throw new InvalidOperationException("Element was not found.");
        var type = document.GetElement(new ElementId(typeId)) as ElementType
            ?? throw new InvalidOperationException("typeId must reference a Revit element type.");
        var currentTypeId = element.GetTypeId();
        // Asking for the type already in use is treated as an error, not a silent no-op.
        if (currentTypeId == type.Id) throw new InvalidOperationException("The element already uses this type.");
        using var transaction = new Transaction(document, "AI Forum MCP: change element type");
        StartCapturingFailures(transaction);
        element.ChangeTypeId(type.Id);
        CommitOrExplain(transaction);
        return new { elementId, previousTypeId = currentTypeId.Value, typeId = type.Id.Value, typeName = type.Name };
    }

    private static object CreateWall(Document document, JsonElement args)
    {
        // GetProperty throws when a coordinate key is missing, and GetDouble throws when the value
        // is not a number.
        double Number(JsonElement parent, string key) => parent.GetProperty(key).GetDouble();
        var start = new XYZ(Number(args, "startX"), Number(args, "startY"), Number(args, "startZ"));
        var end = new XYZ(Number(args, "endX"), Number(args, "endY"), Number(args, "endZ"));
        // Height defaults to 10 when omitted and must fall in the range above 0 up to 1000.
        var height = args.TryGetProperty("height", out var rawHeight) ? rawHeight.GetDouble() : 10;
        if (height <= 0 || height > 1_000 || start.DistanceTo(end) < 0.001) throw new InvalidOperationException("Wall geometry is outside the allowed bounds.");
        // The wall is always placed on the level with the lowest elevation. No level argument is
        // read.
        var level = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderBy(item => item.Elevation).FirstOrDefault()
            ?? throw new InvalidOperationException("No Revit level exists.");
        var wallType = ResolveOptionalWallType(document, args);
        using var transaction = new Transaction(document, "AI Forum MCP: create wall");
        StartCapturingFailures(transaction);
        var curve = Line.CreateBound(start, end);
        // Without a wall type, the overload that takes no height or type is used. With a type, the
        // height is passed directly, with base offset 0, not flipped and not structural.
        var wall = wallType is null ? Wall.Create(document, curve, level.Id, false) : Wall.Create(document, curve, wallType.Id, level.Id, height, 0, false, false);
        // Writing the height parameter afterwards also covers the overload that took no height.
        // The null-conditional skips this if the wall has no such parameter.
        wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(height);
        CommitOrExplain(transaction);
        // The type is read after commit, so the reply names the type actually used, including the
        // default one when no type was given.
        var createdType = wall.WallType;
        return new { created = wall.Id.Value, level = level.Name, height, typeId = createdType.Id.Value, typeName = createdType.Name };
    }

    /// <summary>
    /// Returns one element's record with its parameters always included, narrowed to any names
    /// given in parameterNames.
    /// </summary>
    private static object ModelGetElement(Document document, JsonElement args)
    {
        // TryGetInt64 rejects strings and fractional numbers. Zero and negative ids are refused as
        // well.
        if (!args.TryGetProperty("elementId", out var rawId) || !rawId.TryGetInt64(out var id) || id <= 0)
            throw new InvalidOperationException("elementId must be a positive integer.");
        var element = document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException($"Element {id} was not found.");
        // Only a literal JSON true turns on type parameters. The string "true" or a missing
        // property leaves them off.
        var includeType = args.TryGetProperty("includeTypeParameters", out var rawIncludeType) && rawIncludeType.ValueKind == JsonValueKind.True;
        return new
        {
            contractVersion = BridgeContractVersion, operation = "m", revision = ModelRevision(document),
            element = SemanticRecord(document, element, ReadParameterNames(args), true, includeType)
        };
    }

    private static object ModelQueryElements(Document document, JsonElement args)
    {
        // Paging, scan counts and applied filters all come from FindElements and are echoed back
        // so the caller can ask for the next page.
        var query = FindElements(document, args, 25, 100);
        var parameterNames = ReadParameterNames(args);
        return new
        {
            contractVersion = BridgeContractVersion, operation = "m", revision = ModelRevision(document),
            elements = query.Page.Select(element => SemanticRecord(
                document, element, parameterNames, parameterNames.Count > 0, false)).ToArray(),
            offset = query.Offset, nextOffset = query.NextOffset, hasMore = query.HasMore,
            scannedCount = query.ScannedCount, scanTruncated = query.ScanTruncated, filters = query.Filters
        };
    }

    /// <summary>
    /// Reads the optional parameterNames array into a list of names.
    /// </summary>
    private static List<string> ReadParameterNames(JsonElement args)
    {
        var names = new List<string>();
        if (!args.TryGetProperty("parameterNames", out var raw)) return names;
        // A present but non-array value, or more than 20 names, fails. An absent
        // property yields an empty list.
        if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() > 20)
            throw new InvalidOperationException("parameterNames must contain at most 20 names.");
        foreach (var item in raw.EnumerateArray())
        {
            // Items that are not strings become null and fail the check below with the same
            // message.
            var value = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            if (string.IsNullOrWhiteSpace(value) || value.Length > 200 || value.Contains('\n'))
                throw new InvalidOperationException("Each parameter name must be 1 to 200 characters without newlines.");
            names.Add(value);
        }
        // Names are compared ignoring case, so "Mark" and "mark" are duplicates.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
            throw new InvalidOperationException("parameterNames must not contain duplicates.");
        return names;
    }

    /// <summary>
    /// Builds one flat anonymous object describing an element. Each field comes from a helper that
    /// yields null when the data is absent.
    /// </summary>
    private static object SemanticRecord(Document document, Element element, IReadOnlyList<string> parameterNames,
        bool includeParameters, bool includeTypeParameters)
    {
        var typeId = element.GetTypeId();
        // Type stays null when the element has no type id or the id does not resolve to an
        // ElementType.
        var type = typeId == ElementId.InvalidElementId ? null : document.GetElement(typeId) as ElementType;
        // Passing null asks for the model bounding box rather than one for a particular view. It
        // can be null, which the boundingBox field handles.
        var bounds = element.get_BoundingBox(null);
        var parameters = includeParameters ? ParameterMap(element, parameterNames) : null;
        // Type parameters are requested with an empty name list, unlike the element parameters,
        // which use the caller's names.
        var typeParameters = includeTypeParameters && type is not null ? ParameterMap(type, []) : null;
        return new
        {
            id = element.Id.Value, uniqueId = element.UniqueId,
            category = element.Category?.Name, builtInCategory = element.Category?.BuiltInCategory.ToString(),
            classType = element.GetType().Name, name = element.Name,
            familyName = type?.FamilyName, typeId = type?.Id.Value, typeName = type?.Name,
            level = LevelRef(document, element.LevelId), phase = PhaseRef(document, element),
            workset = document.IsWorkshared ? WorksetRef(document, element.WorksetId) : null,
            designOption = element.DesignOption is { } designOption ? new { id = designOption.Id.Value, name = designOption.Name } : null,
            pinned = element.Pinned, host = HostRef(element),
            room = RoomRelations(document, element), location = MetricLocation(element),
            boundingBox = bounds is null ? null : new { min = PointToMetres(bounds.Min), max = PointToMetres(bounds.Max) },
            dimensions = Dimensions(element, type), structuralAttributes = WallConstraints(document, element),
            ownership = document.IsWorkshared ? Ownership(document, element.Id) : null,
            parameters = parameters?.Values,
            missingParameters = parameters?.Missing is { Length: > 0 } missing ? missing : null,
            parametersTruncated = parameters?.Truncated,
            typeParameters = typeParameters?.Values,
            typeParametersTruncated = typeParameters?.Truncated
        };
    }

    /// <summary>
    /// Returns id and name of any element, or null for a null or invalid id or an element that is
    /// not found.
    /// </summary>
    private static object? NamedRef(Document document, ElementId? id) =>
        id is not null && id != ElementId.InvalidElementId && document.GetElement(id) is { } element
            ? new { id = element.Id.Value, name = element.Name } : null;

    /// <summary>
    /// Elements with phases report both created and demolished phases. Spatial elements without
    /// phases fall back to their ROOM_PHASE parameter, and demolished is then null.
    /// </summary>
    private static object? PhaseRef(Document document, Element element)
    {
        if (!element.HasPhases())
            return element is SpatialElement
                && element.get_Parameter(BuiltInParameter.ROOM_PHASE) is { } room && room.AsElementId() is { } id
                ? new { created = NamedRef(document, id), demolished = (object?)null } : null;
        return new { created = NamedRef(document, element.CreatedPhaseId), demolished = NamedRef(document, element.DemolishedPhaseId) };
    }

    /// <summary>
    /// Returns null unless the id resolves to a Level. Elevation is converted from feet to metres.
    /// </summary>
    private static object? LevelRef(Document document, ElementId? id) =>
        id is not null && id != ElementId.InvalidElementId && document.GetElement(id) is Level level
            ? new { id = level.Id.Value, name = level.Name, elevation = FeetToMetres(level.Elevation) } : null;

    /// <summary>
    /// Returns null when the workset table has no workset for the id.
    /// </summary>
    private static object? WorksetRef(Document document, WorksetId id)
    {
        var workset = document.GetWorksetTable().GetWorkset(id);
        return workset is null ? null : new { id = workset.Id.IntegerValue, name = workset.Name, kind = workset.Kind.ToString() };
    }

    /// <summary>
    /// Reports checkout status and the owner, creator and last editor from the worksharing tooltip
    /// info.
    /// </summary>
    private static object Ownership(Document document, ElementId id)
    {
        var info = WorksharingUtils.GetWorksharingTooltipInfo(document, id);
        return new
        {
            checkoutStatus = WorksharingUtils.GetCheckoutStatus(document, id).ToString(),
            owner = info.Owner, creator = info.Creator, lastChangedBy = info.LastChangedBy
        };
    }

    /// <summary>
    /// Only family instances and openings are checked for a host. Every other element reports no
    /// host.
    /// </summary>
    private static object? HostRef(Element element)
    {
        var host = element is FamilyInstance instance ? instance.Host : element is Opening opening ? opening.Host : null;
        return host is null ? null : new
        {
            id = host.Id.Value, category = host.Category?.Name, name = host.Name
        };
    }

    /// <summary>
    /// Returns null when there is no room, otherwise its id, name and number.
    /// </summary>
    private static object? RoomRef(Room? room) => room is null ? null
        : new { id = room.Id.Value, name = room.Name, number = room.Number };
}
