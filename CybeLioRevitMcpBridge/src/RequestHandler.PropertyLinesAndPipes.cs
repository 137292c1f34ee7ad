/*
 * Request-handler helpers turn JSON arguments into Revit geometry and elements. Boundary polygons
 * are parsed, range-checked, closed into CurveLoops and passed to PropertyLine members found by
 * reflection, so the code loads even where the API lacks that class. Property-line create and
 * update follow one sequence: validate input, validate the loop with IsValidBoundary, open a
 * transaction with failure capture, change the model, then roll back for dryRun or commit through
 * CommitOrExplain. Pipe and duct creation check the referenced type, system type and level before
 * creating one straight segment in its own transaction. Static 2D helpers (signed area,
 * self-intersection, loop overlap, point-in-polygon) read only indices 0 and 1 of double[] points.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Security.Cryptography;
using System.Text.Json;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Reads "boundary" as 3 to 200 [x,y,z] triples, each coordinate finite with absolute value at
    /// most 1,000,000. A closing point equal to the first within 0.0001 is dropped. Only the first
    /// and last points are compared, so other repeated points pass through unchanged.
    /// </summary>
    private static XYZ[] ReadBoundary(JsonElement args)
    {
        if (!args.TryGetProperty("boundary", out var raw) || raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() is < 3 or > 200)
        {
            throw new InvalidOperationException("boundary must contain 3 to 200 points.");
        }

        var points = raw.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
            {
                throw new InvalidOperationException($"boundary[{index}] must contain x,y,z.");
            }
            // JsonElement.GetDouble throws when an item is not a JSON number, so a string
            // coordinate fails here rather than in the range check below.
            var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
            {
                throw new InvalidOperationException($"boundary[{index}] is outside the allowed finite range.");
            }
            return new XYZ(values[0], values[1], values[2]);
        }).ToArray();

        // Example: [[0,0,0],[10,0,0],[10,10,0],[0,0,0]] has matching ends, so it becomes three
        // points. A three-point input with a repeated closing point drops to two points and is
        // rejected just below.
        if (points.First().DistanceTo(points.Last()) < 0.0001)
        {
            points = points[..^1];
        }
        if (points.Length < 3)
        {
            throw new InvalidOperationException("boundary must contain at least three distinct points.");
        }
        return points;
    }

    /// <summary>
    /// Applies ReadBoundary's per-point and closing-point rules to each of 1 to 100 polygons under
    /// propertyName. elementName only shapes the error text, and messages carry both the polygon
    /// and point index, e.g. "holes[2][5]".
    /// </summary>
    private static XYZ[][] ReadBoundaries(JsonElement args, string propertyName, string elementName)
    {
        if (!args.TryGetProperty(propertyName, out var raw) ||
            raw.ValueKind != JsonValueKind.Array ||
            raw.GetArrayLength() is < 1 or > 100)
        {
            throw new InvalidOperationException($"{propertyName} must contain 1 to 100 {elementName} polygons.");
        }

        return raw.EnumerateArray().Select((rawBoundary, boundaryIndex) =>
        {
            if (rawBoundary.ValueKind != JsonValueKind.Array || rawBoundary.GetArrayLength() is < 3 or > 200)
            {
                throw new InvalidOperationException($"{propertyName}[{boundaryIndex}] must contain 3 to 200 points.");
            }
            var points = rawBoundary.EnumerateArray().Select((point, pointIndex) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                {
                    throw new InvalidOperationException($"{propertyName}[{boundaryIndex}][{pointIndex}] must contain x,y,z.");
                }
                var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                {
                    throw new InvalidOperationException($"{propertyName}[{boundaryIndex}][{pointIndex}] is outside the allowed finite range.");
                }
                return new XYZ(values[0], values[1], values[2]);
            }).ToArray();
            if (points.First().DistanceTo(points.Last()) < 0.0001)
            {
                points = points[..^1];
            }
            if (points.Length < 3)
            {
                throw new InvalidOperationException($"{propertyName}[{boundaryIndex}] must contain at least three distinct points.");
            }
            return points;
        }).ToArray();
    }

    /// <summary>
    /// Builds one bound line per point, and the modulo wraps the last point back to the first. For
    /// three points this gives segments 0→1, 1→2 and 2→0. Callers therefore pass open point lists
    /// without a repeated closing point.
    /// </summary>
    private static CurveLoop BoundaryLoop(XYZ[] points)
    {
        var loop = new CurveLoop();
        for (var index = 0; index < points.Length; index++)
        {
            loop.Append(Line.CreateBound(points[index], points[(index + 1) % points.Length]));
        }
        return loop;
    }

    /// <summary>
    /// Looks up the class by name in the assembly that defines Document, so the type is resolved at
    /// run time instead of at compile time. The lookup throws when the loaded API has no such
    /// class.
    /// </summary>
    private static Type ResolvePropertyLineType() =>
        typeof(Document).Assembly.GetType("Autodesk.Revit.DB.PropertyLine")
        ?? throw new InvalidOperationException("The loaded Revit API does not expose PropertyLine.");

    private static object ListPropertyLines(Document document, JsonElement args)
    {
        var type = ResolvePropertyLineType();
        // The limit defaults to 100 and is clamped to 1..200, so 500 becomes 200 and 0 becomes 1.
        // GetInt32 throws when the value is not an integer.
        var limit = args.TryGetProperty("limit", out var rawLimit) ? Math.Clamp(rawLimit.GetInt32(), 1, 200) : 100;
        var items = new FilteredElementCollector(document).OfClass(type).Cast<Element>().Take(limit).Select(element =>
        {
            // Both members are found by reflection for each element. If either is missing, the
            // null-conditional operators put null in the output instead of failing.
            var area = type.GetProperty("Area", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(element);
            var closed = type.GetMethod("IsClosedLoop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.Invoke(element, null);
            return new { id = element.Id.Value, name = element.Name, area, closedLoop = closed };
        }).ToArray();
        return new { count = items.Length, propertyLines = items };
    }

    private static object CreatePropertyLine(Document document, JsonElement args)
    {
        var type = ResolvePropertyLineType();
        var points = ReadBoundary(args);
        // Every Z is compared with the first point's Z using a tolerance of 0.0001. A point at
        // Z=0.001 on a Z=0 boundary is rejected.
        if (points.Any(point => Math.Abs(point.Z - points[0].Z) > 0.0001))
        {
            throw new InvalidOperationException("Property-line boundary must be planar.");
        }
        var loops = new List<CurveLoop> { BoundaryLoop(points) };
        // Passing explicit parameter types selects the static IsValidBoundary(IList<CurveLoop>)
        // overload only.
        var validate = type.GetMethod("IsValidBoundary", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, [typeof(IList<CurveLoop>)], null)
            ?? throw new InvalidOperationException("PropertyLine sketch creation is unavailable in this Revit API build.");
        var valid = validate.Invoke(null, [loops]);
        // Uses "is not true", so a null or non-boolean return counts as invalid, the same as
        // false.
        if (valid is not true)
        {
            throw new InvalidOperationException("The property-line boundary is not valid according to Revit.");
        }
        var create = type.GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, [typeof(Document), typeof(IList<CurveLoop>)], null)
            ?? throw new InvalidOperationException("PropertyLine.Create is unavailable in this Revit API build; this tool requires Revit 2027.");
        // Only the JSON literal true turns on dryRun. The string "true" or the number 1 leaves it
        // off.
        var rollback = args.TryGetProperty("dryRun", out var rawDryRun) && rawDryRun.ValueKind == JsonValueKind.True;

        using var transaction = new Transaction(document, "AI Forum MCP: create property line");
        // The element is created after this point and inside this transaction, so RollBack below
        // discards it completely.
        StartCapturingFailures(transaction);
        var created = create.Invoke(null, [document, loops]) as Element ?? throw new InvalidOperationException("Revit could not create the property line.");
        // The area is read before any rollback, so a dry run still reports the area Revit computed
        // for the temporary element.
        var area = type.GetProperty("Area", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(created);
        object result;
        if (rollback)
        {
            // After rollback the created element no longer exists, so the dry-run result reports
            // no id.
            transaction.RollBack();
            result = new { dryRun = true, committed = false, boundaryPointCount = points.Length, area };
        }
        else
        {
            CommitOrExplain(transaction);
            // The id is reported only on the commit path, where the element persists.
            result = new { id = created.Id.Value, dryRun = false, committed = true, boundaryPointCount = points.Length, area };
        }
        return result;
    }

    /// <summary>
    /// Replaces the boundary of an existing property line. Input checks, validation and dry-run
    /// handling are the same as in CreatePropertyLine, but the change is applied to an element that
    /// already exists.
    /// </summary>
    private static object SetPropertyLineBoundary(Document document, JsonElement args)
    {
        var type = ResolvePropertyLineType();
        // GetProperty throws when propertyLineId is absent, and GetInt64 throws when it is not an
        // integer.
        var id = args.GetProperty("propertyLineId").GetInt64();
        // GetElement yields null for an unknown id, which fails the pattern. The type is matched
        // by FullName, so derived or differently named classes are rejected.
        if (document.GetElement(new ElementId(id)) is not { } element || element.GetType().FullName != type.FullName)
        {
            throw new InvalidOperationException("propertyLineId must reference a Revit 2027 PropertyLine.");
        }
        var points = ReadBoundary(args);
        if (points.Any(point => Math.Abs(point.Z - points[0].Z) > 0.0001))
        {
            throw new InvalidOperationException("Property-line boundary must be planar.");
        }
        var loops = new List<CurveLoop> { BoundaryLoop(points) };
        var validate = type.GetMethod("IsValidBoundary", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, [typeof(IList<CurveLoop>)], null)
            ?? throw new InvalidOperationException("PropertyLine boundary validation is unavailable in this Revit API build.");
        var valid = validate.Invoke(null, [loops]);
        if (valid is not true)
        {
            throw new InvalidOperationException("The property-line boundary is not valid according to Revit.");
        }
        var setBoundary = type.GetMethod("SetBoundary", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, [typeof(IList<CurveLoop>)], null)
            ?? throw new InvalidOperationException("PropertyLine.SetBoundary is unavailable in this Revit API build.");
        var rollback = args.TryGetProperty("dryRun", out var rawDryRun) && rawDryRun.ValueKind == JsonValueKind.True;

        using var transaction = new Transaction(document, "AI Forum MCP: update property line boundary");
        StartCapturingFailures(transaction);
        // On a dry run the rollback restores the previous boundary. The area read next still
        // reflects the new boundary.
        setBoundary.Invoke(element, [loops]);
        var area = type.GetProperty("Area", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(element);
        object result;
        if (rollback)
        {
            transaction.RollBack();
            result = new { id, dryRun = true, committed = false, boundaryPointCount = points.Length, area };
        }
        else
        {
            CommitOrExplain(transaction);
            result = new { id, dryRun = false, committed = true, boundaryPointCount = points.Length, area };
        }
        return result;
    }

    /// <summary>
    /// Both Structure types are resolved by name at run time and throw when the loaded API does not
    /// expose them.
    /// </summary>
    private static Type ResolveRebarBarType() =>
        typeof(Document).Assembly.GetType("Autodesk.Revit.DB.Structure.RebarBarType")
        ?? throw new InvalidOperationException("This Revit API build does not expose RebarBarType.");

    private static Type ResolveRebarType() =>
        typeof(Document).Assembly.GetType("Autodesk.Revit.DB.Structure.Rebar")
        ?? throw new InvalidOperationException("This Revit API build does not expose Rebar.");

    /// <summary>
    /// GetProperty throws when key is missing. The key is also used as the label in
    /// ReadPointValue's errors.
    /// </summary>
    private static XYZ ReadPoint(JsonElement parent, string key) => ReadPointValue(parent.GetProperty(key), key);

    /// <summary>
    /// Same shape and range rules as a boundary point: exactly three finite numbers, each with
    /// absolute value at most 1,000,000.
    /// </summary>
    private static XYZ ReadPointValue(JsonElement raw, string key)
    {
        if (raw.ValueKind != JsonValueKind.Array || raw.GetArrayLength() != 3)
        {
            throw new InvalidOperationException(key + " must contain three numbers.");
        }
        var values = raw.EnumerateArray().Select(item => item.GetDouble()).ToArray();
        if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
        {
            throw new InvalidOperationException(key + " is outside the allowed finite range.");
        }
        return new XYZ(values[0], values[1], values[2]);
    }

    /// <summary>
    /// Shoelace formula on x,y, positive for counter-clockwise loops. Example:
    /// (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1 and 0, a sum of 2, and an area of 1. The reverse
    /// order gives -1.
    /// </summary>
    private static double SignedArea(IReadOnlyList<double[]> loop) =>
        loop.Select((point, index) => point[0] * loop[(index + 1) % loop.Count][1] -
                                      loop[(index + 1) % loop.Count][0] * point[1]).Sum() / 2;

    /// <summary>
    /// Edge i runs from point i to point (i+1) mod n. Every pair of non-adjacent edges is tested,
    /// and the first crossing or touch throws with the given label.
    /// </summary>
    private static void EnsureSimpleLoop(IReadOnlyList<double[]> loop, string label)
    {
        for (var first = 0; first < loop.Count; first++)
        {
            var firstEnd = (first + 1) % loop.Count;
            for (var second = first + 1; second < loop.Count; second++)
            {
                var secondEnd = (second + 1) % loop.Count;
                // Adjacent edges share a vertex, and SegmentsIntersect would report that shared
                // vertex as contact. For n=4 this leaves only the edge pairs (0,2) and (1,3).
                if (first == second || firstEnd == second || secondEnd == first)
                {
                    continue;
                }
                // Example: the bowtie (0,0),(1,1),(1,0),(0,1) has edge 0 from (0,0) to (1,1)
                // crossing edge 2 from (1,0) to (0,1), so it throws.
                if (SegmentsIntersect(loop[first], loop[firstEnd], loop[second], loop[secondEnd]))
                {
                    throw new InvalidOperationException(label + " must not self-intersect.");
                }
            }
        }
    }

    /// <summary>
    /// Tests every edge of one loop against every edge of the other, which is n×m checks. Touching
    /// or collinear overlap counts as intersecting because SegmentsIntersect includes contact.
    /// </summary>
    private static bool LoopsIntersect(IReadOnlyList<double[]> first, IReadOnlyList<double[]> second)
    {
        for (var firstIndex = 0; firstIndex < first.Count; firstIndex++)
        {
            var firstEnd = (firstIndex + 1) % first.Count;
            for (var secondIndex = 0; secondIndex < second.Count; secondIndex++)
            {
                var secondEnd = (secondIndex + 1) % second.Count;
                if (SegmentsIntersect(first[firstIndex], first[firstEnd], second[secondIndex], second[secondEnd]))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Even-odd ray cast toward +x: the flag flips for each edge that crosses the horizontal line
    /// through the point to its right. Points exactly on an edge may come out either way.
    /// </summary>
    private static bool PointInsideLoop(double[] point, IReadOnlyList<double[]> loop)
    {
        var inside = false;
        // previous starts at the last index, so the closing edge is tested first.
        for (int index = 0, previous = loop.Count - 1; index < loop.Count; previous = index++)
        {
            var current = loop[index];
            var preceding = loop[previous];
            // The straddle test means the edge's endpoints have different y sides, which also
            // keeps the division's denominator nonzero. Example: (0.5,0.5) in the unit square
            // flips once, on the edge at x=1, so it is inside.
            if ((current[1] > point[1]) != (preceding[1] > point[1]) &&
                point[0] < (preceding[0] - current[0]) * (point[1] - current[1]) / (preceding[1] - current[1]) + current[0])
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static bool SegmentsIntersect(double[] firstStart, double[] firstEnd, double[] secondStart, double[] secondEnd)
    {
        // Z component of (end−start)×(other−start): positive when other is left of the directed
        // segment, and near zero when collinear.
        static double Orientation(double[] startPoint, double[] endPoint, double[] otherPoint) =>
            (endPoint[0] - startPoint[0]) * (otherPoint[1] - startPoint[1]) -
            (endPoint[1] - startPoint[1]) * (otherPoint[0] - startPoint[0]);
        // Treats a point as lying on a segment when it is collinear within an absolute 1e-9 and
        // inside the segment's bounding box with the same margin.
        static bool OnSegment(double[] startPoint, double[] endPoint, double[] point) =>
            Math.Abs(Orientation(startPoint, endPoint, point)) < 1e-9 &&
            point[0] >= Math.Min(startPoint[0], endPoint[0]) - 1e-9 &&
            point[0] <= Math.Max(startPoint[0], endPoint[0]) + 1e-9 &&
            point[1] >= Math.Min(startPoint[1], endPoint[1]) - 1e-9 &&
            point[1] <= Math.Max(startPoint[1], endPoint[1]) + 1e-9;

        var firstOrientation = Orientation(firstStart, firstEnd, secondStart);
        var secondOrientation = Orientation(firstStart, firstEnd, secondEnd);
        var firstOtherOrientation = Orientation(secondStart, secondEnd, firstStart);
        var secondOtherOrientation = Orientation(secondStart, secondEnd, firstEnd);
        // && binds tighter than ||. A proper crossing needs each segment's endpoints strictly on
        // opposite sides of the other; otherwise endpoint contact or collinear overlap is caught
        // by the OnSegment checks.
        return firstOrientation * secondOrientation < 0 && firstOtherOrientation * secondOtherOrientation < 0 ||
               OnSegment(firstStart, firstEnd, secondStart) ||
               OnSegment(firstStart, firstEnd, secondEnd) ||
               OnSegment(secondStart, secondEnd, firstStart) ||
               OnSegment(secondStart, secondEnd, firstEnd);
    }

    /// <summary>
    /// Sorting by name, ignoring case, makes the choice repeatable. A "Basic Roof" family wins;
    /// otherwise the first type whose family name does not contain "Glazing" is used, with a null
    /// family name counting as non-glazing. Returns null when the document has no roof types or all
    /// are glazing.
    /// </summary>
    private static RoofType? DefaultFootprintRoofType(Document document)
    {
        var roofTypes = new FilteredElementCollector(document)
            .OfClass(typeof(RoofType))
            .Cast<RoofType>()
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return roofTypes.FirstOrDefault(type => string.Equals(type.FamilyName, "Basic Roof", StringComparison.OrdinalIgnoreCase))
            ?? roofTypes.FirstOrDefault(type => type.FamilyName?.Contains("Glazing", StringComparison.OrdinalIgnoreCase) != true);
    }

    /// <summary>
    /// Requires an object with both properties. Neither id is checked against the document here,
    /// and the Get calls throw on non-integer values.
    /// </summary>
    private static (long elementId, int connectorId) ReadConnectorReference(JsonElement rawReference, string name)
    {
        if (rawReference.ValueKind != JsonValueKind.Object ||
            !rawReference.TryGetProperty("elementId", out var rawElementId) ||
            !rawReference.TryGetProperty("connectorId", out var rawConnectorId))
        {
            throw new InvalidOperationException(name + " must contain elementId and connectorId.");
        }
        return (rawElementId.GetInt64(), rawConnectorId.GetInt32());
    }

    /// <summary>
    /// Picks the typed value by storage type and reports an ElementId as its numeric value, with
    /// other storage types giving null. valueString prefers Revit's formatted text and falls back
    /// to the raw string.
    /// </summary>
    internal static object ParameterSummary(Parameter parameter)
    {
        object? value = parameter.StorageType switch
        {
            StorageType.String => parameter.AsString(),
            StorageType.Integer => parameter.AsInteger(),
            StorageType.Double => parameter.AsDouble(),
            StorageType.ElementId => parameter.AsElementId().Value,
            _ => null
        };
        return new
        {
            name = parameter.Definition?.Name,
            storageType = parameter.StorageType.ToString(),
            value,
            valueString = parameter.AsValueString() ?? parameter.AsString()
        };
    }

    /// <summary>
    /// A missing wallTypeId or a JSON null returns null. Any other value must be an integer id of a
    /// WallType, or the method throws.
    /// </summary>
    private static WallType? ResolveOptionalWallType(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("wallTypeId", out var raw) || raw.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        var id = raw.GetInt64();
        return document.GetElement(new ElementId(id)) as WallType
            ?? throw new InvalidOperationException("wallTypeId must reference a loaded Revit wall type.");
    }

    private static object CreatePipe(Document document, JsonElement args)
    {
        var pipeTypeId = args.GetProperty("pipeTypeId").GetInt64();
        var type = document.GetElement(new ElementId(pipeTypeId)) as Autodesk.Revit.DB.Plumbing.PipeType
            ?? throw new InvalidOperationException("pipeTypeId must reference a loaded pipe type.");
        var systemTypeId = args.GetProperty("systemTypeId").GetInt64();
        // The element only needs to be an MEPSystemType. Pipe.Create then receives this id as the
        // system type.
        if (document.GetElement(new ElementId(systemTypeId)) is not MEPSystemType)
        {
            throw new InvalidOperationException("systemTypeId must reference a piping system type.");
        }
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var start = ReadPoint(args, "start");
        var end = ReadPoint(args, "end");
        // Coordinates are passed to Revit unchanged, so they are in Revit internal units (feet),
        // and segments shorter than 0.0001 are refused before a transaction opens.
        if (start.DistanceTo(end) < 0.0001)
        {
            throw new InvalidOperationException("start and end must define a non-degenerate pipe.");
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create pipe");
        StartCapturingFailures(transaction);
        var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(
            document,
            new ElementId(systemTypeId),
            type.Id,
            level.Id,
            start,
            end) ?? throw new InvalidOperationException("Revit could not create the pipe.");
        // Pipe creation has no dry-run mode and always commits. The returned start and end echo
        // the parsed input points.
        CommitOrExplain(transaction);
        return new
        {
            id = pipe.Id.Value,
            pipeTypeId = type.Id.Value,
            systemTypeId,
            levelId = level.Id.Value,
            start = new[] { start.X, start.Y, start.Z },
            end = new[] { end.X, end.Y, end.Z }
        };
    }

    /// <summary>
    /// Mirrors CreatePipe for ducts, with the same order of checks, the same length tolerance and
    /// the same result shape.
    /// </summary>
    private static object CreateDuct(Document document, JsonElement args)
    {
        var ductTypeId = args.GetProperty("ductTypeId").GetInt64();
        var type = document.GetElement(new ElementId(ductTypeId)) as Autodesk.Revit.DB.Mechanical.DuctType
            ?? throw new InvalidOperationException("ductTypeId must reference a loaded duct type.");
        var systemTypeId = args.GetProperty("systemTypeId").GetInt64();
        if (document.GetElement(new ElementId(systemTypeId)) is not MEPSystemType)
        {
            throw new InvalidOperationException("systemTypeId must reference a duct system type.");
        }
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var start = ReadPoint(args, "start");
        var end = ReadPoint(args, "end");
        if (start.DistanceTo(end) < 0.0001)
        {
            throw new InvalidOperationException("start and end must define a non-degenerate duct.");
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create duct");
        StartCapturingFailures(transaction);
        var duct = Autodesk.Revit.DB.Mechanical.Duct.Create(
            document,
            new ElementId(systemTypeId),
            type.Id,
            level.Id,
            start,
            end) ?? throw new InvalidOperationException("Revit could not create the duct.");
        CommitOrExplain(transaction);
        return new
        {
            id = duct.Id.Value,
            ductTypeId = type.Id.Value,
            systemTypeId,
            levelId = level.Id.Value,
            start = new[] { start.X, start.Y, start.Z },
            end = new[] { end.X, end.Y, end.Z }
        };
    }

    /// <summary>
    /// Both route tools share CreateMepRoute, and the ductRoute flag selects the element kind.
    /// </summary>
    private static object CreatePipeRoute(Document document, JsonElement args) =>
        CreateMepRoute(document, args, ductRoute: false);

    private static object CreateDuctRoute(Document document, JsonElement args) =>
        CreateMepRoute(document, args, ductRoute: true);
}
