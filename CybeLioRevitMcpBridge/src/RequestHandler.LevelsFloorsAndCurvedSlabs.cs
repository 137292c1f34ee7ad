/*
 * Turns JSON request arguments into Revit levels, floors, ceilings and footprint roofs. Each
 * method reads and range-checks its arguments, resolves the target level and element type, and
 * builds curve loops before it opens a single named transaction. It then calls
 * StartCapturingFailures on that transaction, creates every element, and finishes with
 * CommitOrExplain, so the elements of one request are committed together. Results are anonymous
 * objects holding the new ids as raw numeric values, plus counts and names.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Validates every level definition before any level is created, so one bad entry rejects the
    /// whole request and leaves the document untouched.
    /// </summary>
    private static object CreateLevels(Document document, JsonElement args)
    {
        // A missing or non-array "levels", or an array of 0 or 101 entries, fails here.
        if (!args.TryGetProperty("levels", out var levels) || levels.ValueKind != JsonValueKind.Array || levels.GetArrayLength() is < 1 or > 100)
        {
            throw new InvalidOperationException("levels must contain 1 to 100 level definitions.");
        }
        // Names already in the document, compared case-insensitively, so "Level 1" blocks a
        // request for "LEVEL 1".
        var existingNames = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().Select(level => level.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var requestedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Select is lazy, but the ToArray below forces every check to run before the transaction
        // starts.
        var definitions = levels.EnumerateArray().Select((rawLevel, index) =>
        {
            if (rawLevel.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException($"levels[{index}] must be an object.");
            }
            // GetProperty throws if "name" is absent, and a JSON null name gets the explicit
            // error. Surrounding whitespace is trimmed before the length and duplicate checks.
            var name = rawLevel.GetProperty("name").GetString()?.Trim() ?? throw new InvalidOperationException($"levels[{index}].name is required.");
            var elevation = rawLevel.GetProperty("elevation").GetDouble();
            // After trimming, the name must be 1 to 200 characters and fit on one line.
            if (name.Length is < 1 or > 200 || name.Contains('\n') || name.Contains('\r'))
            {
                throw new InvalidOperationException($"levels[{index}].name is outside the allowed range.");
            }
            // Add returns false for the second of two requested names that differ only in case,
            // for example "Roof" then "ROOF", and either kind of clash is rejected.
            if (!requestedNames.Add(name) || existingNames.Contains(name))
            {
                throw new InvalidOperationException($"Level name '{name}' already exists or is duplicated in the request.");
            }
            // NaN and infinities are rejected explicitly, and any finite elevation beyond
            // ±1,000,000 is rejected too.
            if (double.IsNaN(elevation) || double.IsInfinity(elevation) || Math.Abs(elevation) > 1_000_000)
            {
                throw new InvalidOperationException($"levels[{index}].elevation is outside the allowed finite range.");
            }
            return (Name: name, Elevation: elevation);
        }).ToArray();
        using var transaction = new Transaction(document, "AI Forum MCP: create levels");
        StartCapturingFailures(transaction);
        var created = definitions.Select(definition =>
        {
            // Level.Create places the level at the given elevation in the document's internal
            // length units. Assigning the requested name afterwards replaces whatever name the new
            // level receives on creation.
            var level = Level.Create(document, definition.Elevation);
            level.Name = definition.Name;
            return level;
        }).ToArray();
        CommitOrExplain(transaction);
        // Name and elevation are read back from the created levels rather than echoed from the
        // request.
        return new
        {
            levels = created.Select(level => new { id = level.Id.Value, name = level.Name, elevation = level.Elevation }).ToArray(),
            count = created.Length
        };
    }

    /// <summary>
    /// Builds one straight-edged floor from a polygon of points on a given level, using the
    /// requested floor type or, by default, the first floor type found.
    /// </summary>
    private static object CreateFloor(Document document, JsonElement args)
    {
        // The 3-to-200 limit counts raw points, including an optional repeated closing point.
        if (!args.TryGetProperty("boundary", out var boundary) || boundary.ValueKind != JsonValueKind.Array || boundary.GetArrayLength() < 3 || boundary.GetArrayLength() > 200)
        {
            throw new InvalidOperationException("boundary must contain 3 to 200 points.");
        }
        var points = boundary.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
            {
                throw new InvalidOperationException($"boundary[{index}] must contain x,y,z.");
            }
            // GetDouble throws if a coordinate is not a JSON number.
            var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
            {
                throw new InvalidOperationException($"boundary[{index}] is outside the allowed finite range.");
            }
            return new XYZ(values[0], values[1], values[2]);
        }).ToArray();
        // A closing point that repeats the first point is dropped, because the loop below closes
        // itself. For example, four points A,B,C,A within 0.0001 become A,B,C. Only the last point
        // is checked, so a duplicate elsewhere is kept.
        if (points.First().DistanceTo(points.Last()) < 0.0001)
        {
            points = points[..^1];
        }
        // This catches input such as A,B,A, which shrinks to two points after the closing point is
        // removed.
        if (points.Length < 3)
        {
            throw new InvalidOperationException("boundary must contain at least three distinct points.");
        }
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        // floorTypeId is optional. A value of 0 or below falls back to whichever floor type the
        // collector returns first.
        var floorTypeId = args.TryGetProperty("floorTypeId", out var requestedType) ? requestedType.GetInt64() : 0;
        // An id that points to an element other than a FloorType casts to null and ends in the
        // error below.
        var floorType = floorTypeId > 0
            ? document.GetElement(new ElementId(floorTypeId)) as FloorType
            : new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
        if (floorType is null)
        {
            throw new InvalidOperationException("No matching floor type exists. Use a valid floorTypeId or load a floor type first.");
        }
        using var transaction = new Transaction(document, "AI Forum MCP: create floor");
        StartCapturingFailures(transaction);
        var loop = new CurveLoop();
        // The modulo makes the final edge run from the last point back to the first. With three
        // points, index 2 connects to (2+1)%3 = 0.
        for (var index = 0; index < points.Length; index++)
        {
            loop.Append(Line.CreateBound(points[index], points[(index + 1) % points.Length]));
        }
        // The floor gets a single outer loop with no openings.
        var floor = Floor.Create(document, [loop], floorType.Id, level.Id);
        CommitOrExplain(transaction);
        return new { id = floor.Id.Value, levelId = level.Id.Value, floorType = floorType.Name, vertexCount = points.Length };
    }

    /// <summary>
    /// Like CreateFloor but for up to 100 polygons, each becoming its own floor
    /// on the same level and type, all in one transaction.
    /// </summary>
    private static object CreateFloors(Document document, JsonElement args)
    {
        // A missing or non-array "boundaries", or 0 or more than 100 polygons, is rejected before
        // the level or type is looked up.
        if (!args.TryGetProperty("boundaries", out var rawBoundaries) || rawBoundaries.ValueKind != JsonValueKind.Array || rawBoundaries.GetArrayLength() is < 1 or > 100)
        {
            throw new InvalidOperationException("boundaries must contain 1 to 100 floor polygons.");
        }
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var floorTypeId = args.TryGetProperty("floorTypeId", out var requestedType) ? requestedType.GetInt64() : 0;
        var floorType = floorTypeId > 0
            ? document.GetElement(new ElementId(floorTypeId)) as FloorType
            : new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
        if (floorType is null)
        {
            throw new InvalidOperationException("No matching floor type exists. Use a valid floorTypeId or load a floor type first.");
        }
        // Every polygon is checked and turned into a closed loop here, before the transaction
        // begins. An error in any one polygon therefore creates no floors at all, and the message
        // names that polygon's index.
        var curveLoops = rawBoundaries.EnumerateArray().Select((rawBoundary, boundaryIndex) =>
        {
            if (rawBoundary.ValueKind != JsonValueKind.Array || rawBoundary.GetArrayLength() is < 3 or > 200)
            {
                throw new InvalidOperationException($"boundaries[{boundaryIndex}] must contain 3 to 200 points.");
            }
            var points = rawBoundary.EnumerateArray().Select((point, pointIndex) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                {
                    throw new InvalidOperationException($"boundaries[{boundaryIndex}][{pointIndex}] must contain x,y,z.");
                }
                var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                {
                    throw new InvalidOperationException($"boundaries[{boundaryIndex}][{pointIndex}] is outside the allowed finite range.");
                }
                return new XYZ(values[0], values[1], values[2]);
            }).ToArray();
            // This trims a repeated closing point, exactly as CreateFloor does.
            if (points.First().DistanceTo(points.Last()) < 0.0001)
            {
                points = points[..^1];
            }
            if (points.Length < 3)
            {
                throw new InvalidOperationException($"boundaries[{boundaryIndex}] must contain at least three distinct points.");
            }
            var loop = new CurveLoop();
            for (var index = 0; index < points.Length; index++)
            {
                loop.Append(Line.CreateBound(points[index], points[(index + 1) % points.Length]));
            }
            return loop;
        }).ToArray();
        using var transaction = new Transaction(document, "AI Forum MCP: create floors");
        StartCapturingFailures(transaction);
        // Each loop becomes a separate floor, and they are committed together by the single
        // CommitOrExplain below.
        var floors = curveLoops.Select(loop => Floor.Create(document, [loop], floorType.Id, level.Id)).ToArray();
        CommitOrExplain(transaction);
        return new { floorIds = floors.Select(floor => floor.Id.Value).ToArray(), count = floors.Length, levelId = level.Id.Value, floorType = floorType.Name };
    }

    /// <summary>
    /// Builds floors whose boundaries are lists of line and arc segments rather than points. Each
    /// boundary becomes one floor on the shared level and type, and all are created in one
    /// transaction.
    /// </summary>
    private static object CreateCurvedFloors(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("boundaries", out var rawBoundaries) ||
            rawBoundaries.ValueKind != JsonValueKind.Array ||
            rawBoundaries.GetArrayLength() is < 1 or > 100)
        {
            throw new InvalidOperationException("boundaries must contain 1 to 100 curved floor boundaries.");
        }

        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level ??
            throw new InvalidOperationException("levelId must reference a Revit level.");
        var floorTypeId = args.TryGetProperty("floorTypeId", out var requestedType) ? requestedType.GetInt64() : 0;
        var floorType = floorTypeId > 0
            ? document.GetElement(new ElementId(floorTypeId)) as FloorType
            : new FilteredElementCollector(document).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault();
        if (floorType is null)
        {
            throw new InvalidOperationException("No matching floor type exists. Use a valid floorTypeId or load a floor type first.");
        }

        var curveLoops = rawBoundaries.EnumerateArray().Select((rawBoundary, boundaryIndex) =>
        {
            if (rawBoundary.ValueKind != JsonValueKind.Array ||
                rawBoundary.GetArrayLength() is < 3 or > 200)
            {
                throw new InvalidOperationException($"boundaries[{boundaryIndex}] must contain 3 to 200 curve segments.");
            }
            var loop = new CurveLoop();
            // Pairs each segment with its position so that errors can name the offending index.
            foreach (var (segment, segmentIndex) in rawBoundary.EnumerateArray().Select((segment, index) => (segment, index)))
            {
                if (segment.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidOperationException($"boundaries[{boundaryIndex}][{segmentIndex}] must be a line or arc object.");
                }
                // "kind" is matched case-insensitively. A missing or null kind becomes null and
                // reaches the error arm of the switch.
                var kind = segment.TryGetProperty("kind", out var rawKind) ? rawKind.GetString()?.ToLowerInvariant() : null;
                // An arc is defined by its two endpoints plus a third point it passes through.
                Curve curve = kind switch
                {
                    "line" => Line.CreateBound(
                        ReadPoint(segment, "start"),
                        ReadPoint(segment, "end")),
                    "arc" => Arc.Create(
                        ReadPoint(segment, "start"),
                        ReadPoint(segment, "end"),
                        ReadPoint(segment, "through")),
                    _ => throw new InvalidOperationException(
                        $"boundaries[{boundaryIndex}][{segmentIndex}].kind must be line or arc.")
                };
                // This rejects degenerate segments shorter than 0.0001 and absurdly long ones over
                // 1,000,000. The check runs after the curve is built.
                if (curve.Length is < 0.0001 or > 1_000_000)
                {
                    throw new InvalidOperationException(
                        $"boundaries[{boundaryIndex}][{segmentIndex}] has an invalid length.");
                }
                // Segments are appended in request order, and nothing closes or reorders the loop.
                // The boundary therefore takes shape exactly as the segments are given, and the
                // closing segment must come from the request.
                loop.Append(curve);
            }
            return loop;
        }).ToArray();

        using var transaction = new Transaction(document, "AI Forum MCP: create curved floors");
        StartCapturingFailures(transaction);
        var floors = curveLoops.Select(loop => Floor.Create(
            document,
            [loop],
            floorType.Id,
            level.Id)).ToArray();
        CommitOrExplain(transaction);

        // boundaryCount equals the number of loops, which matches count because every loop yields
        // one floor.
        return new
        {
            floorIds = floors.Select(floor => floor.Id.Value).ToArray(),
            count = floors.Length,
            levelId = level.Id.Value,
            floorType = floorType.Name,
            boundaryCount = curveLoops.Length
        };
    }

    /// <summary>
    /// Creates one ceiling per curved boundary. It uses the shared ReadCurvedBoundaries parser in
    /// place of the inline parsing in CreateCurvedFloors.
    /// </summary>
    private static object CreateCurvedCeilings(Document document, JsonElement args)
    {
        // Boundaries are parsed before the level and type are resolved, so a malformed boundary is
        // reported first.
        var curveLoops = ReadCurvedBoundaries(args);
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level ??
            throw new InvalidOperationException("levelId must reference a Revit level.");
        var ceilingTypeId = args.TryGetProperty("ceilingTypeId", out var requestedType) ? requestedType.GetInt64() : 0;
        // ceilingTypeId follows the same rule as floorTypeId. A value of 0 or below takes the
        // first ceiling type found, and an id of the wrong class ends in the error below.
        var ceilingType = ceilingTypeId > 0
            ? document.GetElement(new ElementId(ceilingTypeId)) as CeilingType
            : new FilteredElementCollector(document).OfClass(typeof(CeilingType)).Cast<CeilingType>().FirstOrDefault();
        if (ceilingType is null)
        {
            throw new InvalidOperationException(
                "No matching ceiling type exists. Use a valid ceilingTypeId or load a ceiling type first.");
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create curved ceilings");
        StartCapturingFailures(transaction);
        var ceilings = curveLoops.Select(loop => Ceiling.Create(
            document,
            [loop],
            ceilingType.Id,
            level.Id)).ToArray();
        CommitOrExplain(transaction);

        return new
        {
            ceilingIds = ceilings.Select(ceiling => ceiling.Id.Value).ToArray(),
            count = ceilings.Length,
            levelId = level.Id.Value,
            ceilingType = ceilingType.Name
        };
    }

    /// <summary>
    /// Creates one footprint roof per curved boundary. Edges that carry a slopeDegrees value are
    /// set to define that slope. The response reports how many edges of each roof define a slope.
    /// </summary>
    private static object CreateCurvedRoofs(Document document, JsonElement args)
    {
        var curveLoops = ReadCurvedBoundaries(args);
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level ??
            throw new InvalidOperationException("levelId must reference a Revit level.");
        var roofTypeId = args.TryGetProperty("roofTypeId", out var requestedType) ? requestedType.GetInt64() : 0;
        // Without a positive roofTypeId, the type comes from DefaultFootprintRoofType.
        var roofType = roofTypeId > 0
            ? document.GetElement(new ElementId(roofTypeId)) as RoofType
            : DefaultFootprintRoofType(document);
        if (roofType is null)
        {
            throw new InvalidOperationException(
                "No matching roof type exists. Use a valid roofTypeId or load a roof type first.");
        }

        // A segment may give slopeDegrees, making its footprint edge define the roof slope.
        var slopes = args.GetProperty("boundaries").EnumerateArray().Select(boundary => boundary.EnumerateArray()
            .Select(segment => segment.TryGetProperty("slopeDegrees", out var slope) ? slope.GetDouble() : (double?)null).ToArray()).ToArray();

        // The slope values are already collected before the transaction opens, indexed by boundary
        // and then by segment.
        using var transaction = new Transaction(document, "AI Forum MCP: create curved roofs");
        StartCapturingFailures(transaction);
        (ElementId RoofId, int SlabCount)[] roofs = curveLoops.Select((loop, loopIndex) =>
        {
            // NewFootPrintRoof takes a CurveArray, so the loop's curves are copied into one in
            // loop order.
            var footprintCurves = new CurveArray();
            foreach (var curve in loop)
            {
                footprintCurves.Append(curve);
            }
            // The out parameter returns the model curves that make up the footprint. Slopes are
            // applied to these, not to the input curves.
            var footprint = document.Create.NewFootPrintRoof(
                footprintCurves,
                level,
                roofType,
                out var footprintModelCurves);
            // slopes[loopIndex] pairs each loop with the raw boundary at the same position in the
            // request.
            var slabCount = TryUseDefinedFootprintSlopes(footprint, footprintModelCurves, slopes[loopIndex], out var slopeFailure);
            return (footprint.Id, slabCount);
        }).ToArray();
        CommitOrExplain(transaction);

        return new
        {
            roofIds = roofs.Select(roof => roof.RoofId.Value).ToArray(),
            count = roofs.Length,
            levelId = level.Id.Value,
            roofType = roofType.Name,
            definedSlopeCounts = roofs.Select(roof => roof.SlabCount).ToArray()
        };
    }

    /// <summary>
    /// Makes each footprint edge the request gives a slope for (in degrees) define that slope, then
    /// counts the edges whose "Defines Roof Slope" is set; failure tells why none is used, in which
    /// case the roof stays flat.
    /// </summary>
    private static int TryUseDefinedFootprintSlopes(FootPrintRoof roof, ModelCurveArray footprintCurves, double?[] slopeDegrees, out string? failure)
    {
        // The model curves are matched to the slope entries purely by position.
        var curves = footprintCurves.Cast<ModelCurve>().ToArray();
        // Stopping at the shorter of the two arrays means extra slope entries, or extra curves,
        // are simply skipped.
        for (var index = 0; index < curves.Length && index < slopeDegrees.Length; index++)
        {
            // A segment without slopeDegrees leaves its edge as it is.
            if (slopeDegrees[index] is not double degrees) continue;
            roof.set_DefinesSlope(curves[index], true);
            // SlopeAngle takes radians, so degrees are converted. For example, 30 becomes 30·π/180
            // ≈ 0.5236.
            roof.set_SlopeAngle(curves[index], degrees * Math.PI / 180.0);
        }
        // The count comes from each curve's "Defines Roof Slope" parameter, looked up by name. A
        // curve without that parameter counts as not defining a slope, and so does a curve whose
        // value is not 1.
        int defined = curves.Count(curve => curve.LookupParameter("Defines Roof Slope")?.AsInteger() == 1);
        failure = defined == 0 ? "No footprint edge defines a slope; the roof is flat." : null;
        return defined;
    }
}
