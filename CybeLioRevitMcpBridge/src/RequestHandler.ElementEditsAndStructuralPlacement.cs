/*
 * Carries out element edit and structural placement requests against a Revit document. The
 * requests are deleting elements, moving, copying or rotating one element, and placing beams,
 * braces or columns. Every handler follows the same order: read and validate the JSON arguments,
 * resolve elements, levels or family types, open one Transaction, call StartCapturingFailures,
 * make the model change, then CommitOrExplain. Each handler returns an anonymous object that
 * echoes the inputs used together with the resulting element ids. Argument and lookup checks throw
 * before any Transaction exists, so a request rejected at that stage never touches the document.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    private static object DeleteElements(Document document, JsonElement args)
    {
        // The 1 to 50 limit counts raw entries before duplicates are removed, so [7,7] passes as
        // two ids and later resolves to one element.
        if (!args.TryGetProperty("elementIds", out var rawIds) || rawIds.ValueKind != JsonValueKind.Array || rawIds.GetArrayLength() < 1 || rawIds.GetArrayLength() > 50)
        {
            throw new InvalidOperationException("elementIds must contain 1 to 50 ids.");
        }
        // GetInt64 throws for items that are not integral numbers in the long range. Distinct
        // collapses repeats, for example [12,40,12] becomes [12,40], and requestedIds in the
        // result reflects that.
        var requestedIds = rawIds.EnumerateArray().Select(item => item.GetInt64()).Distinct().ToArray();
        if (requestedIds.Any(id => id <= 0))
        {
            throw new InvalidOperationException("elementIds must contain positive Revit ids.");
        }
        // Only a literal JSON true enables view deletion; the string "true" or the number 1 leave
        // it disabled.
        var allowViews = args.TryGetProperty("allowViews", out var rawAllowViews) && rawAllowViews.ValueKind == JsonValueKind.True;
        // Falls back to -1 when there is no active view; since every requested id must be
        // positive, nothing can match that sentinel.
        var activeViewId = document.ActiveView?.Id.Value ?? -1;
        // Every id is resolved before any check or deletion, so one unknown id fails the whole
        // request with nothing deleted.
        var elements = requestedIds.Select(id => document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException($"Element {id} was not found.")).ToArray();
        // All protection checks finish before the Transaction is created, so one forbidden element
        // anywhere in the list aborts the batch rather than causing a partial delete.
        foreach (var element in elements)
        {
            if (element is ElementType)
            {
                throw new InvalidOperationException($"Element {element.Id.Value} is a type; type deletion is not allowed.");
            }
            if (element is Level || element is ProjectInfo)
            {
                throw new InvalidOperationException($"Element {element.Id.Value} is a protected project datum.");
            }
            if (element is View)
            {
                // The active view stays protected even when allowViews is true.
                if (!allowViews || element.Id.Value == activeViewId)
                {
                    throw new InvalidOperationException("View deletion requires allowViews=true and the active view cannot be deleted.");
                }
            }
        }
        using var transaction = new Transaction(document, "AI Forum MCP: delete elements");
        StartCapturingFailures(transaction);
        // Document.Delete returns the ids it removed, which can include dependent elements deleted
        // along with the requested ones. deletedCount can therefore exceed requestedIds.Length.
        var deleted = document.Delete(elements.Select(element => element.Id).ToList());
        CommitOrExplain(transaction);
        // deletedIds is truncated to 5000 entries, while deletedCount still reports the full
        // number removed.
        return new { requestedIds, deletedIds = deleted.Select(id => id.Value).Take(5000).ToArray(), deletedCount = deleted.Count, allowViews };
    }

    private static object TransformElement(Document document, JsonElement args)
    {
        // GetProperty throws when the key is absent and GetDouble throws when the value is not a
        // number; these errors surface to the caller unchanged.
        static double Number(JsonElement parent, string key) => parent.GetProperty(key).GetDouble();
        var elementId = args.GetProperty("elementId").GetInt64();
        var element = document.GetElement(new ElementId(elementId)) ?? throw new InvalidOperationException("Element was not found.");
        // The operation is lowercased, so "Rotate" and "rotate" are both accepted, and the
        // lowercased form is what appears in the transaction name and the result.
        var operation = args.GetProperty("operation").GetString()?.ToLowerInvariant() ?? throw new InvalidOperationException("operation is required.");
        // The Transaction is created before the operation is recognised. An unknown operation
        // throws from the default branch, so that Transaction is never committed.
        using var transaction = new Transaction(document, "AI Forum MCP: " + operation + " element");
        StartCapturingFailures(transaction);
        switch (operation)
        {
            case "move":
                var translation = new XYZ(Number(args, "dx"), Number(args, "dy"), Number(args, "dz"));
                ValidateFiniteValues(new[] { translation.X, translation.Y, translation.Z });
                // Offsets shorter than 0.0001 in Revit internal length units are rejected. For
                // example dx=0.00005, dy=0, dz=0 fails, while dx=0.001 passes.
                if (translation.GetLength() < 0.0001) throw new InvalidOperationException("Move translation must not be zero.");
                ElementTransformUtils.MoveElement(document, element.Id, translation);
                CommitOrExplain(transaction);
                return new { operation, elementId, translation = new[] { translation.X, translation.Y, translation.Z } };
            case "copy":
                var copyOffset = new XYZ(Number(args, "dx"), Number(args, "dy"), Number(args, "dz"));
                ValidateFiniteValues(new[] { copyOffset.X, copyOffset.Y, copyOffset.Z });
                if (copyOffset.GetLength() < 0.0001) throw new InvalidOperationException("Copy offset must not be zero.");
                // CopyElement returns a collection of new ids, so copiedElementIds is an array
                // even though a single source element is copied.
                var copied = ElementTransformUtils.CopyElement(document, element.Id, copyOffset).ToArray();
                CommitOrExplain(transaction);
                return new { operation, sourceElementId = elementId, copiedElementIds = copied.Select(id => id.Value).ToArray() };
            case "rotate":
                // The axis is a flat array of six numbers giving two points; the rotation follows
                // the right-hand rule about the direction from the first point to the second.
                var axis = args.GetProperty("axis").EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (axis.Length != 6) throw new InvalidOperationException("axis must contain x1,y1,z1,x2,y2,z2.");
                ValidateFiniteValues(axis);
                var axisStart = new XYZ(axis[0], axis[1], axis[2]);
                var axisEnd = new XYZ(axis[3], axis[4], axis[5]);
                // Line.CreateBound needs two distinct points, so a zero-length axis is rejected
                // here rather than failing inside Revit.
                if (axisStart.DistanceTo(axisEnd) < 0.0001) throw new InvalidOperationException("Rotation axis must not be degenerate.");
                var angle = Number(args, "angleDegrees");
                ValidateFiniteValues(new[] { angle });
                // Angles must lie between 0.000001 and 36000 degrees in absolute value; negative
                // angles are allowed and rotate the opposite way. For example 90 converts to 90 ×
                // π / 180 ≈ 1.5708 radians.
                if (Math.Abs(angle) < 0.000_001 || Math.Abs(angle) > 36_000) throw new InvalidOperationException("angleDegrees must be between 0.000001 and 36000 in absolute value.");
                ElementTransformUtils.RotateElement(document, element.Id, Line.CreateBound(axisStart, axisEnd), angle * Math.PI / 180.0);
                CommitOrExplain(transaction);
                return new { operation, elementId, angleDegrees = angle };
            default:
                throw new InvalidOperationException("operation must be move, copy or rotate.");
        }
    }

    private static object PlaceStructuralMember(Document document, JsonElement args)
    {
        // Parses a key as an [x,y,z] array whose three values must each be finite and no larger
        // than 1,000,000 in magnitude; any failure names the offending key.
        XYZ Point(JsonElement parent, string key)
        {
            var raw = parent.GetProperty(key);
            if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() != 3) throw new InvalidOperationException(key + " must contain x,y,z.");
            var coordinates = raw.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (coordinates.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000)) throw new InvalidOperationException(key + " is outside the allowed finite range.");
            return new XYZ(coordinates[0], coordinates[1], coordinates[2]);
        }
        var familyName = args.GetProperty("familyName").GetString() ?? throw new InvalidOperationException("familyName is required.");
        // When typeName is omitted, symbolName stays null and any type of the named family can
        // match.
        var symbolName = args.TryGetProperty("typeName", out var rawSymbol) ? rawSymbol.GetString() : null;
        // memberType defaults to "beam" only when the key is absent. An explicit JSON null yields
        // null, which fails the beam-or-brace check below.
        var memberType = args.TryGetProperty("memberType", out var rawType) ? rawType.GetString()?.ToLowerInvariant() : "beam";
        if (familyName.Length is < 1 or > 200 || (symbolName is { Length: > 200 })) throw new InvalidOperationException("Family/type name is outside the allowed length.");
        if (memberType is not ("beam" or "brace")) throw new InvalidOperationException("memberType must be beam or brace.");
        var start = Point(args, "start");
        var end = Point(args, "end");
        if (start.DistanceTo(end) < 0.0001) throw new InvalidOperationException("Structural member endpoints must not be identical.");
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        // Picks the first structural framing FamilySymbol whose family name matches
        // case-insensitively, and whose type name also matches when typeName is given. Without
        // typeName, the collector's order decides which type is used.
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate => string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) && (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loaded structural framing family type was found in the active project.");
        using var transaction = new Transaction(document, "AI Forum MCP: place structural member");
        StartCapturingFailures(transaction);
        // An inactive symbol is activated inside the Transaction, and Regenerate follows so the
        // activated type is ready before instances are placed on it.
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        var structuralType = memberType == "brace" ? StructuralType.Brace : StructuralType.Beam;
        // The member is placed along the bound line from start to end and hosted on the given
        // level, as either a beam or a brace.
        var instance = document.Create.NewFamilyInstance(Line.CreateBound(start, end), symbol, level, structuralType)
            ?? throw new InvalidOperationException("Revit could not create the structural member from this family type and line.");
        CommitOrExplain(transaction);
        return new { elementId = instance.Id.Value, familyName = symbol.Family?.Name, symbolName = symbol.Name, memberType, levelId = level.Id.Value, start = new[] { start.X, start.Y, start.Z }, end = new[] { end.X, end.Y, end.Z } };
    }

    /// <summary>
    /// Batch form of PlaceStructuralMember. It applies the same name and memberType rules, but
    /// accepts 1 to 500 segments that all share one family type and one level.
    /// </summary>
    private static object PlaceStructuralMembers(Document document, JsonElement args)
    {
        var familyName = args.GetProperty("familyName").GetString() ?? throw new InvalidOperationException("familyName is required.");
        var symbolName = args.TryGetProperty("typeName", out var rawSymbol) ? rawSymbol.GetString() : null;
        var memberType = args.TryGetProperty("memberType", out var rawType) ? rawType.GetString()?.ToLowerInvariant() : "beam";
        if (familyName.Length is < 1 or > 200 || (symbolName is { Length: > 200 })) throw new InvalidOperationException("Family/type name is outside the allowed length.");
        if (memberType is not ("beam" or "brace")) throw new InvalidOperationException("memberType must be beam or brace.");
        if (!args.TryGetProperty("segments", out var rawSegments) || rawSegments.ValueKind != JsonValueKind.Array || rawSegments.GetArrayLength() is < 1 or > 500)
            throw new InvalidOperationException("segments must contain 1 to 500 structural members.");
        // ToArray forces every segment to be parsed here, so a malformed segment anywhere fails
        // the request before the level and family lookups run and before the Transaction opens.
        // The index-based labels pinpoint the bad entry, for example "segments[3].end".
        var segments = rawSegments.EnumerateArray().Select((rawSegment, index) =>
        {
            if (rawSegment.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException($"segments[{index}] must be an object.");
            var start = ReadPointValue(rawSegment.GetProperty("start"), $"segments[{index}].start");
            var end = ReadPointValue(rawSegment.GetProperty("end"), $"segments[{index}].end");
            if (start.DistanceTo(end) < 0.0001) throw new InvalidOperationException($"segments[{index}] endpoints must not be identical.");
            return (start, end);
        }).ToArray();
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate => string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) && (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loaded structural framing family type was found in the active project.");
        using var transaction = new Transaction(document, "AI Forum MCP: place structural members");
        StartCapturingFailures(transaction);
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        var structuralType = memberType == "brace" ? StructuralType.Brace : StructuralType.Beam;
        // ToArray forces all members to be created before CommitOrExplain. If any creation returns
        // null, the exception fires mid-batch and commit is never reached.
        var instances = segments.Select(segment => document.Create.NewFamilyInstance(Line.CreateBound(segment.start, segment.end), symbol, level, structuralType)
            ?? throw new InvalidOperationException("Revit could not create one of the structural members.")).ToArray();
        CommitOrExplain(transaction);
        return new { elementIds = instances.Select(instance => instance.Id.Value).ToArray(), count = instances.Length, familyName = symbol.Family?.Name, symbolName = symbol.Name, memberType, levelId = level.Id.Value };
    }

    /// <summary>
    /// Places 1 to 500 structural columns of one family type on one level; each point may
    /// optionally override z and add a rotation about its own vertical axis.
    /// </summary>
    private static object PlaceStructuralColumns(Document document, JsonElement args)
    {
        var familyName = args.GetProperty("familyName").GetString() ?? throw new InvalidOperationException("familyName is required.");
        var symbolName = args.TryGetProperty("typeName", out var rawSymbol) ? rawSymbol.GetString() : null;
        if (familyName.Length is < 1 or > 200 || (symbolName is { Length: > 200 }))
            throw new InvalidOperationException("Family/type name is outside the allowed length.");
        if (!args.TryGetProperty("points", out var rawPoints) || rawPoints.ValueKind != JsonValueKind.Array || rawPoints.GetArrayLength() is < 1 or > 500)
            throw new InvalidOperationException("points must contain 1 to 500 structural column placements.");
        var levelId = args.GetProperty("levelId").GetInt64();
        // The level is resolved before the points are parsed because a point without z takes its
        // elevation from the level.
        var level = document.GetElement(new ElementId(levelId)) as Level ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var placements = rawPoints.EnumerateArray().Select((rawPoint, index) =>
        {
            if (rawPoint.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException($"points[{index}] must be an object with x and y.");
            var x = rawPoint.GetProperty("x").GetDouble();
            var y = rawPoint.GetProperty("y").GetDouble();
            // When z is omitted, the column base uses level.Elevation. For example, a level at
            // elevation 10 gives a point without z the coordinates (x, y, 10).
            var z = rawPoint.TryGetProperty("z", out var rawZ) ? rawZ.GetDouble() : level.Elevation;
            var rotation = rawPoint.TryGetProperty("rotationDegrees", out var rawRotation) ? rawRotation.GetDouble() : 0.0;
            // Rotation goes through the same finite, magnitude-1,000,000 check as the coordinates;
            // it is not limited to one turn.
            if (new[] { x, y, z, rotation }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException($"points[{index}] coordinates or rotation are outside the allowed finite range.");
            return (point: new XYZ(x, y, z), rotationDegrees: rotation);
        }).ToArray();
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_StructuralColumns)
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate => string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) && (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loaded structural column family type was found in the active project.");
        using var transaction = new Transaction(document, "AI Forum MCP: place structural columns");
        StartCapturingFailures(transaction);
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        var instances = placements.Select(placement =>
        {
            var instance = document.Create.NewFamilyInstance(placement.point, symbol, level, StructuralType.Column)
                ?? throw new InvalidOperationException("Revit could not create one of the structural columns.");
            // Rotations of 0.000001 degrees or less are skipped. Otherwise the column turns about
            // a vertical line through its placement point; for example 45 degrees becomes about
            // 0.7854 radians.
            if (Math.Abs(placement.rotationDegrees) > 0.000_001)
                ElementTransformUtils.RotateElement(document, instance.Id, Line.CreateBound(placement.point, placement.point + XYZ.BasisZ), placement.rotationDegrees * Math.PI / 180.0);
            return instance;
        }).ToArray();
        CommitOrExplain(transaction);
        return new { elementIds = instances.Select(instance => instance.Id.Value).ToArray(), count = instances.Length, familyName = symbol.Family?.Name, symbolName = symbol.Name, levelId = level.Id.Value };
    }

}
