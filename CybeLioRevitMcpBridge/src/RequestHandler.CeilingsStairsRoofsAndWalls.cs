/*
 * Partial RequestHandler members that turn JSON argument objects into new ceilings, stairs,
 * footprint roofs, and straight or arc walls in a Revit document, and return anonymous objects
 * describing what was created. Each method first reads its arguments and resolves the level and
 * any optional type, throwing InvalidOperationException on bad input, and only after that opens a
 * Transaction. Inside that transaction StartCapturingFailures comes first and CommitOrExplain
 * last, and element creation sits between them. The batch variants create all of their elements
 * inside one transaction. The stair method also wraps its transaction in a StairsEditScope and
 * then inspects the shared capturedFailures field after the scope commits.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System.Collections.Concurrent;
using System.Text.Json;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Builds one ceiling from a single boundary at a level and returns the new ids, the type name
    /// and the number of boundary points read.
    /// </summary>
    private static object CreateCeiling(Document document, JsonElement args)
    {
        var points = ReadBoundary(args);
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");

        // A missing ceilingTypeId becomes 0, which selects the default-type branch below. Any
        // value at or below zero, such as -5, takes that branch too.
        var ceilingTypeId = args.TryGetProperty("ceilingTypeId", out var typeElement)
            ? typeElement.GetInt64()
            : 0;

        // A positive id must name a CeilingType. Otherwise the first CeilingType the collector
        // yields is used.
        var ceilingType = ceilingTypeId > 0
            ? document.GetElement(new ElementId(ceilingTypeId)) as CeilingType
            : new FilteredElementCollector(document)
                .OfClass(typeof(CeilingType))
                .Cast<CeilingType>()
                .FirstOrDefault();

        // Reached when the given id points at an element that is not a CeilingType, because the as
        // cast yields null. It is also reached when the document holds no ceiling type at all.
        if (ceilingType == null)
        {
            throw new InvalidOperationException(
                "No matching ceiling type exists. Use a valid ceilingTypeId or load a ceiling type first.");
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create ceiling");
        StartCapturingFailures(transaction);
        var loop = BoundaryLoop(points);
        // Ceiling.Create takes a list of curve loops, and only one outer loop is passed here, so
        // the ceiling is created without openings.
        var ceiling = Ceiling.Create(document, new List<CurveLoop> { loop }, ceilingType.Id, level.Id);
        CommitOrExplain(transaction);

        return new
        {
            ceilingId = ceiling.Id.Value,
            levelId = level.Id.Value,
            ceilingType = ceilingType.Name,
            vertexCount = points.Length
        };
    }

    /// <summary>
    /// Batch form of CreateCeiling with the same level and type resolution. It creates one ceiling
    /// per entry of "boundaries", and every ceiling shares that level and type.
    /// </summary>
    private static object CreateCeilings(Document document, JsonElement args)
    {
        var boundaries = ReadBoundaries(args, "boundaries", "ceiling");
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");

        var ceilingTypeId = args.TryGetProperty("ceilingTypeId", out var typeElement)
            ? typeElement.GetInt64()
            : 0;
        var ceilingType = ceilingTypeId > 0
            ? document.GetElement(new ElementId(ceilingTypeId)) as CeilingType
            : new FilteredElementCollector(document)
                .OfClass(typeof(CeilingType))
                .Cast<CeilingType>()
                .FirstOrDefault();

        if (ceilingType == null)
        {
            throw new InvalidOperationException(
                "No matching ceiling type exists. Use a valid ceilingTypeId or load a ceiling type first.");
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create ceilings");
        StartCapturingFailures(transaction);

        // ToArray forces the lazy Select to run now, inside the open transaction. If enumeration
        // were deferred, the ceilings would only be created while the result was being built,
        // after CommitOrExplain.
        var ceilings = boundaries
            .Select(points =>
            {
                var loop = BoundaryLoop(points);
                return Ceiling.Create(document, new List<CurveLoop> { loop }, ceilingType.Id, level.Id);
            })
            .ToArray();

        CommitOrExplain(transaction);
        // ceilingIds keeps the order of the input boundaries, so ceilingIds[i] belongs to
        // boundaries[i].
        return new
        {
            ceilingIds = ceilings.Select(ceiling => ceiling.Id.Value).ToArray(),
            count = ceilings.Length,
            levelId = level.Id.Value,
            ceilingType = ceilingType.Name
        };
    }

    /// <summary>
    /// Creates a stair between two levels with one straight run from start to end. All input checks
    /// run before the StairsEditScope starts.
    /// </summary>
    private static object CreateStraightStair(Document document, JsonElement args)
    {
        var baseLevelId = args.GetProperty("baseLevelId").GetInt64();
        var topLevelId = args.GetProperty("topLevelId").GetInt64();
        var baseLevel = document.GetElement(new ElementId(baseLevelId)) as Level
            ?? throw new InvalidOperationException("baseLevelId must reference a Revit level.");
        var topLevel = document.GetElement(new ElementId(topLevelId)) as Level
            ?? throw new InvalidOperationException("topLevelId must reference a Revit level.");
        // Equal elevations are rejected as well, so the stair always climbs.
        if (topLevel.Elevation <= baseLevel.Elevation)
        {
            throw new InvalidOperationException("topLevelId must be higher than baseLevelId.");
        }

        var start = ReadPoint(args, "start");
        var end = ReadPoint(args, "end");
        // The tolerance of 0.0001 is in Revit's internal length units.
        if (start.DistanceTo(end) < 0.0001)
        {
            throw new InvalidOperationException("start and end must define a non-degenerate stair run.");
        }
        if (Math.Abs(start.Z - end.Z) > 0.0001)
        {
            throw new InvalidOperationException("start and end must share the same horizontal path elevation.");
        }
        // The range is half-open. With a base level at 0 and a top level at 10, Z=0 passes and
        // Z=10 fails. Only start.Z is checked because end.Z already matches it within tolerance.
        if (start.Z < baseLevel.Elevation || start.Z >= topLevel.Elevation)
        {
            throw new InvalidOperationException("stair path elevation must be within the selected levels.");
        }

        // An absent desiredWidth becomes 0, which means the run keeps the width Revit gives it.
        var width = args.TryGetProperty("desiredWidth", out var widthElement)
            ? widthElement.GetDouble()
            : 0;
        // Both bounds are inclusive: 0, 0.5 and 100 pass, while 0.3 and 100.5 fail.
        if (double.IsNaN(width) || double.IsInfinity(width) || (width != 0 && (width < 0.5 || width > 100)))
        {
            throw new InvalidOperationException("desiredWidth must be 0 or between 0.5 and 100.");
        }

        // scope.Start returns the id of the stair that the run is attached to. The run's
        // transaction has to be opened while this scope is active.
        using var scope = new StairsEditScope(document, "AI Forum MCP: create straight stair");
        var stairId = scope.Start(baseLevel.Id, topLevel.Id);
        try
        {
            using var transaction = new Transaction(document, "AI Forum MCP: create straight stair run");
            StartCapturingFailures(transaction);
            // Center justification places the run's width evenly on both sides of the start-to-end
            // line.
            var run = StairsRun.CreateStraightRun(
                    document,
                    stairId,
                    Line.CreateBound(start, end),
                    StairsRunJustification.Center)
                ?? throw new InvalidOperationException("Revit could not create the straight stair run.");
            if (width != 0)
            {
                run.ActualRunWidth = width;
            }
            CommitOrExplain(transaction);

            // The shared capturedFailures field is reset to an empty list just before the scope
            // commit, so only messages recorded during that commit are examined. It is set back to
            // null afterwards.
            capturedFailures = new List<string>();
            scope.Commit(new FailureMessageCollector());
            // Messages starting with "Warning" (ordinal, case-sensitive) are ignored. At most five
            // of the remaining messages are joined into the error text.
            var committedFailures = capturedFailures
                .Where(failure => !failure.StartsWith("Warning", StringComparison.Ordinal))
                .Take(5)
                .ToArray();
            capturedFailures = null;
            if (committedFailures.Length > 0)
            {
                throw new InvalidOperationException(
                    "Revit did not keep the stair; nothing was changed. Revit said: "
                    + string.Join(" | ", committedFailures));
            }

            // width is reported as null when Revit's own width was kept.
            return new
            {
                stairId = stairId.Value,
                runId = run.Id.Value,
                baseLevelId = baseLevel.Id.Value,
                topLevelId = topLevel.Id.Value,
                start = new[] { start.X, start.Y, start.Z },
                end = new[] { end.X, end.Y, end.Z },
                width = width == 0 ? (double?)null : width
            };
        }
        catch
        {
            // The catch covers both the run transaction and the post-commit check. Cancel is
            // called only while the scope is still active, and then the original exception is
            // rethrown.
            if (scope.IsActive)
            {
                scope.Cancel();
            }
            throw;
        }
    }

    /// <summary>
    /// Builds one footprint roof from a boundary. Type resolution mirrors CreateCeiling, except
    /// that the default comes from DefaultFootprintRoofType.
    /// </summary>
    private static object CreateRoof(Document document, JsonElement args)
    {
        var points = ReadBoundary(args);
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var roofTypeId = args.TryGetProperty("roofTypeId", out var typeElement)
            ? typeElement.GetInt64()
            : 0;
        var roofType = roofTypeId > 0
            ? document.GetElement(new ElementId(roofTypeId)) as RoofType
            : DefaultFootprintRoofType(document);
        if (roofType == null)
        {
            throw new InvalidOperationException("No matching roof type exists. Use a valid roofTypeId or load a roof type first.");
        }

        // The footprint is assembled before the transaction opens.
        var footprint = new CurveArray();
        // The modulo closes the footprint by wrapping the last edge back to the first point. For
        // example, 4 points give edges 0→1, 1→2, 2→3 and 3→0, which is four lines.
        for (var i = 0; i < points.Length; i++)
        {
            footprint.Append(Line.CreateBound(points[i], points[(i + 1) % points.Length]));
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create footprint roof");
        StartCapturingFailures(transaction);
        // The out argument receives the model curves the roof actually created. Their count is
        // returned to the caller.
        var roof = document.Create.NewFootPrintRoof(footprint, level, roofType, out var footprintCurves);
        CommitOrExplain(transaction);
        return new
        {
            roofId = roof.Id.Value,
            levelId = level.Id.Value,
            roofType = roofType.Name,
            footprintVertexCount = points.Length,
            footprintCurveCount = footprintCurves.Size
        };
    }

    /// <summary>
    /// Batch form of CreateRoof that builds one closed footprint and one roof per entry of
    /// "boundaries", all sharing one level and roof type.
    /// </summary>
    private static object CreateRoofs(Document document, JsonElement args)
    {
        var boundaries = ReadBoundaries(args, "boundaries", "roof");
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var roofTypeId = args.TryGetProperty("roofTypeId", out var typeElement)
            ? typeElement.GetInt64()
            : 0;
        var roofType = roofTypeId > 0
            ? document.GetElement(new ElementId(roofTypeId)) as RoofType
            : DefaultFootprintRoofType(document);
        if (roofType == null)
        {
            throw new InvalidOperationException("No matching roof type exists. Use a valid roofTypeId or load a roof type first.");
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create roofs");
        StartCapturingFailures(transaction);
        // ToArray runs the creation inside the open transaction. Each result keeps the ElementId
        // and curve count, so the response lists them in input order.
        var results = boundaries.Select(points =>
        {
            var footprint = new CurveArray();
            for (var i = 0; i < points.Length; i++)
            {
                footprint.Append(Line.CreateBound(points[i], points[(i + 1) % points.Length]));
            }
            var roof = document.Create.NewFootPrintRoof(footprint, level, roofType, out var footprintCurves);
            return new { roofId = roof.Id, footprintCurveCount = footprintCurves.Size };
        }).ToArray();

        CommitOrExplain(transaction);
        return new
        {
            roofIds = results.Select(result => result.roofId.Value).ToArray(),
            count = results.Length,
            levelId = level.Id.Value,
            roofType = roofType.Name,
            footprintCurveCounts = results.Select(result => result.footprintCurveCount).ToArray()
        };
    }

    /// <summary>
    /// Creates straight walls from 2D segments on one level, with an optional wall type and a
    /// shared height.
    /// </summary>
    private static object CreateWalls(Document document, JsonElement args)
    {
        // The count of 1 to 500 is checked first, which guarantees that walls[0] exists when the
        // result is built.
        if (!args.TryGetProperty("segments", out var segmentsElement)
            || segmentsElement.ValueKind != JsonValueKind.Array
            || segmentsElement.GetArrayLength() is < 1 or > 500)
        {
            throw new InvalidOperationException("segments must contain 1 to 500 wall segments.");
        }

        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        // ResolveOptionalWallType may return null, and then the shorter Wall.Create overload below
        // is used.
        var wallType = ResolveOptionalWallType(document, args);
        // The default height is 10.0. Accepted values lie in (0, 1000], so 0 is rejected and 1000
        // is allowed.
        var height = args.TryGetProperty("height", out var heightElement)
            ? heightElement.GetDouble()
            : 10.0;
        if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0 || height > 1000)
        {
            throw new InvalidOperationException("height must be finite and between 0 and 1000.");
        }

        // Every segment is fully validated before the transaction opens, so a bad entry at any
        // index throws before any wall is created.
        var segments = segmentsElement.EnumerateArray().Select((segment, index) =>
        {
            if (segment.ValueKind != JsonValueKind.Array || segment.GetArrayLength() != 4)
            {
                throw new InvalidOperationException($"segments[{index}] must contain x1,y1,x2,y2.");
            }

            var values = segment.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            // Each coordinate must be finite with an absolute value of at most 1,000,000.
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
            {
                throw new InvalidOperationException($"segments[{index}] is outside the allowed finite range.");
            }
            // A segment is degenerate only when both its X and Y differences are under 0.0001. For
            // example, [1,2,1.00005,2] is rejected and [1,2,1,3] is accepted.
            if (Math.Abs(values[0] - values[2]) < 0.0001 && Math.Abs(values[1] - values[3]) < 0.0001)
            {
                throw new InvalidOperationException($"segments[{index}] is degenerate.");
            }

            return values;
        }).ToArray();

        using var transaction = new Transaction(document, "AI Forum MCP: create walls");
        StartCapturingFailures(transaction);
        var walls = segments.Select(values =>
        {
            // Z is 0 because the wall's vertical placement comes from the level id passed to
            // Wall.Create.
            Curve curve = Line.CreateBound(
                new XYZ(values[0], values[1], 0),
                new XYZ(values[2], values[3], 0));
            // Without a wall type, the overload used takes no height; the requested height is
            // then applied below, as for arc walls.
            return wallType == null
                ? Wall.Create(document, curve, level.Id, false)
                : Wall.Create(document, curve, wallType.Id, level.Id, height, 0, false, false);
        }).ToArray();
        // The height parameter is set on every wall, whichever overload created it.
        foreach (var wall in walls)
        {
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(height);
        }

        CommitOrExplain(transaction);
        // The reported type comes from the first wall. When no type was given, that is whichever
        // type Revit assigned.
        var resultWallType = walls[0].WallType;
        return new
        {
            levelId = level.Id.Value,
            height,
            wallTypeId = resultWallType.Id.Value,
            wallType = resultWallType.Name,
            count = walls.Length,
            wallIds = walls.Select(wall => wall.Id.Value).ToArray()
        };
    }

    /// <summary>
    /// Creates curved walls, each defined by three points, with the same level, type and height
    /// handling as CreateWalls but a limit of 1 to 200 entries.
    /// </summary>
    private static object CreateArcWalls(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("arcs", out var arcsElement)
            || arcsElement.ValueKind != JsonValueKind.Array
            || arcsElement.GetArrayLength() is < 1 or > 200)
        {
            throw new InvalidOperationException("arcs must contain 1 to 200 arc walls.");
        }

        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var wallType = ResolveOptionalWallType(document, args);
        var height = args.TryGetProperty("height", out var heightElement)
            ? heightElement.GetDouble()
            : 10.0;
        if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0 || height > 1000)
        {
            throw new InvalidOperationException("height must be finite and between 0 and 1000.");
        }

        var arcs = arcsElement.EnumerateArray().Select((arc, index) =>
        {
            // Each entry must be an object with start, through and end points.
            if (arc.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException($"arcs[{index}] must be an object.");
            }

            var start = ReadPoint(arc, "start");
            var through = ReadPoint(arc, "through");
            var end = ReadPoint(arc, "end");
            // All three pairwise distances must reach 0.0001, so no two of the points coincide.
            if (start.DistanceTo(through) < 0.0001
                || through.DistanceTo(end) < 0.0001
                || start.DistanceTo(end) < 0.0001)
            {
                throw new InvalidOperationException($"arcs[{index}] contains degenerate points.");
            }
            // Arc.Create takes the two end points first and a point on the arc third, so the
            // argument order differs from the JSON field order.
            var curve = Arc.Create(start, end, through);
            // The arc's length, not its chord, is capped at 1,000,000.
            if (curve.Length > 1_000_000)
            {
                throw new InvalidOperationException($"arcs[{index}] exceeds the allowed curve length.");
            }
            return curve;
        }).ToArray();
        // All arcs are built before this point, so a bad arc throws before the transaction opens.
        using var transaction = new Transaction(document, "AI Forum MCP: create arc walls");
        StartCapturingFailures(transaction);
        // The same overload split as CreateWalls applies, and ToArray makes the walls get created
        // inside the open transaction.
        var walls = arcs.Select(curve =>
            wallType == null
                ? Wall.Create(document, curve, level.Id, false)
                : Wall.Create(document, curve, wallType.Id, level.Id, height, 0, false, false)
        ).ToArray();
        foreach (var wall in walls)
        {
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(height);
        }
        CommitOrExplain(transaction);

        // As in CreateWalls, the reported type is that of the first wall.
        var resultWallType = walls[0].WallType;
        return new
        {
            levelId = level.Id.Value,
            height,
            wallTypeId = resultWallType.Id.Value,
            wallType = resultWallType.Name,
            count = walls.Length,
            wallIds = walls.Select(wall => wall.Id.Value).ToArray()
        };
    }
}
