/*
 * Builds curve-based Revit elements from JSON paths: walls along NURBS curves on one level, model
 * lines or splines on one sketch plane, and free-form rebar through an API found by reflection.
 * Each method reads and checks its input and builds the geometry before opening a transaction, so
 * bad input throws without changing the model. Inside the transaction the steps run in order:
 * StartCapturingFailures, element creation, then a RollBack where a dry run is requested, or
 * CommitOrExplain. Results come back as anonymous objects carrying the new ids or, for dry runs,
 * counts taken from the request.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler
{
    /// <summary>
    /// Creates one wall per requested path, each following an interpolated spline. Every path is
    /// validated and turned into a curve before the transaction opens, so a bad path throws without
    /// touching the document. Both the paths and the points per path are limited to 100.
    /// </summary>
    private static object CreateSplineWalls(Document document, JsonElement args)
    {
        // The 1 to 100 bound is checked before anything else, so the level and type lookups never
        // run for an empty or oversized request.
        if (!args.TryGetProperty("paths", out var paths) ||
            paths.ValueKind != JsonValueKind.Array ||
            paths.GetArrayLength() is < 1 or > 100)
        {
            throw new InvalidOperationException("paths must contain 1 to 100 spline wall paths.");
        }

        var requestedLevelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(requestedLevelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var wallType = ResolveOptionalWallType(document, args);
        // Height defaults to 10 when omitted; a value that is present but not numeric makes
        // GetDouble throw.
        var height = args.TryGetProperty("height", out var requestedHeight) ? requestedHeight.GetDouble() : 10;
        if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0 || height > 1000)
        {
            throw new InvalidOperationException("height must be finite and between 0 and 1000.");
        }

        // ToArray forces the Select to run here, so every path is validated and turned into a
        // curve before the transaction opens; the first bad path throws with its index in the
        // message.
        var curves = paths.EnumerateArray().Select((path, pathIndex) =>
        {
            if (path.ValueKind != JsonValueKind.Array || path.GetArrayLength() is < 3 or > 100)
            {
                throw new InvalidOperationException($"paths[{pathIndex}] must contain 3 to 100 control points.");
            }

            var points = path.EnumerateArray().Select((point, pointIndex) => ReadPointValue(
                point,
                $"paths[{pathIndex}][{pointIndex}]")).ToArray();
            // Every control point must sit at the level's elevation within 0.0001, which keeps the
            // whole path in the level's horizontal plane.
            if (points.Any(point => Math.Abs(point.Z - level.Elevation) > 0.0001))
            {
                throw new InvalidOperationException($"paths[{pathIndex}] control points must lie on the selected level elevation.");
            }
            // Zip pairs each point with the one after it, so n points give n-1 gaps. For example,
            // points A, A, B give gaps of 0 and AB, and the zero gap is rejected. Only neighbours
            // are compared.
            if (points.Zip(points.Skip(1), (first, second) => first.DistanceTo(second)).Any(distance => distance < 0.0001))
            {
                throw new InvalidOperationException($"paths[{pathIndex}] contains consecutive duplicate control points.");
            }

            // One weight of 1.0 is supplied per control point, so the NURBS has uniform weights.
            var curve = NurbSpline.CreateCurve(points, points.Select(_ => 1.0).ToArray());
            if (curve.Length < 0.0001 || curve.Length > 1000000)
            {
                throw new InvalidOperationException($"paths[{pathIndex}] has an invalid curve length.");
            }
            return curve;
        }).ToArray();

        using var transaction = new Transaction(document, "AI Forum MCP: create spline walls");
        StartCapturingFailures(transaction);
        // Without a requested type, the short Wall.Create overload uses the document's default
        // wall type and takes no height. With a type, the height and a base offset of 0 are passed
        // directly.
        var walls = curves.Select(curve => wallType is null
            ? Wall.Create(document, curve, level.Id, false)
            : Wall.Create(document, curve, wallType.Id, level.Id, height, 0, false, false)).ToArray();
        // Setting the user height parameter on every wall makes the height apply in both branches;
        // the null-conditional skips any wall that lacks the parameter.
        foreach (var wall in walls)
        {
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.Set(height);
        }

        CommitOrExplain(transaction);
        // walls holds at least one entry because paths held at least one; the first wall's type is
        // reported, which in the default branch is the type Revit chose.
        var wallTypeUsed = walls[0].WallType;
        return new
        {
            levelId = level.Id.Value,
            height,
            wallTypeId = wallTypeUsed.Id.Value,
            wallTypeName = wallTypeUsed.Name,
            createdCount = walls.Length,
            sampledPointCounts = curves.Select(curve => curve.Tessellate().Count).ToArray(),
            ids = walls.Select(wall => wall.Id.Value).ToArray()
        };
    }

    private static object CreateModelCurves(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("curves", out var rawCurves) ||
            rawCurves.ValueKind != JsonValueKind.Array ||
            rawCurves.GetArrayLength() is < 1 or > 200)
        {
            throw new InvalidOperationException("curves must contain 1 to 200 model curves.");
        }

        // The normal is read like a point, refused if it is near zero length, then normalized, so
        // the dot product in the plane check below equals a distance from the plane.
        var origin = ReadPoint(args, "planeOrigin");
        var normal = ReadPoint(args, "planeNormal");
        if (normal.GetLength() < 0.0001)
        {
            throw new InvalidOperationException("planeNormal must be non-zero.");
        }
        normal = normal.Normalize();

        var curves = rawCurves.EnumerateArray().Select((rawCurve, index) =>
        {
            if (rawCurve.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException($"curves[{index}] must be an object.");
            }

            // A missing kind defaults to line. A given kind is trimmed and lowercased, so " Spline
            // " matches spline. A JSON null kind becomes null and falls to the error arm.
            var kind = rawCurve.TryGetProperty("kind", out var requestedKind)
                ? requestedKind.GetString()?.Trim().ToLowerInvariant()
                : "line";
            var points = kind switch
            {
                "line" => [ReadPoint(rawCurve, "start"), ReadPoint(rawCurve, "end")],
                "spline" => rawCurve.TryGetProperty("points", out var controlPoints) &&
                            controlPoints.ValueKind == JsonValueKind.Array &&
                            controlPoints.GetArrayLength() is >= 3 and <= 100
                    ? controlPoints.EnumerateArray().Select((point, pointIndex) => ReadPointValue(
                        point,
                        $"curves[{index}].points[{pointIndex}]")).ToArray()
                    : throw new InvalidOperationException($"curves[{index}].points must contain 3 to 100 control points for a spline."),
                _ => throw new InvalidOperationException($"curves[{index}].kind must be line or spline.")
            };
            // With a unit normal, (point - origin)·normal is the point's distance from the plane.
            // For example, origin (0,0,0) and normal (0,0,2), normalized to (0,0,1), give 0.001
            // for the point (3,4,0.001), which exceeds 0.0001 and is rejected.
            if (points.Any(point => Math.Abs((point - origin).DotProduct(normal)) > 0.0001))
            {
                throw new InvalidOperationException($"curves[{index}] must lie on the declared sketch plane.");
            }
            // This is the same consecutive-gap check used for spline walls; for a line it tests
            // only the start-to-end distance.
            if (points.Zip(points.Skip(1), (first, second) => first.DistanceTo(second))
                .Any(distance => distance < 0.0001))
            {
                throw new InvalidOperationException($"curves[{index}] contains duplicate or degenerate points.");
            }

            Curve curve = kind == "spline"
                ? NurbSpline.CreateCurve(points, points.Select(_ => 1.0).ToArray())
                : Line.CreateBound(points[0], points[1]);
            if (curve.Length < 0.0001 || curve.Length > 1000000)
            {
                throw new InvalidOperationException($"curves[{index}] has an invalid length.");
            }
            return curve;
        }).ToArray();

        var dryRun = args.TryGetProperty("dryRun", out var dryRunProperty) && dryRunProperty.ValueKind == JsonValueKind.True;
        using var transaction = new Transaction(document, "AI Forum MCP: create model curves");
        StartCapturingFailures(transaction);
        // The sketch plane is created inside the transaction, so a dry run rolls it back together
        // with the curves.
        var plane = SketchPlane.Create(document, Plane.CreateByNormalAndOrigin(normal, origin));
        var created = curves.Select(curve => document.Create.NewModelCurve(curve, plane)).ToArray();

        // A dry run creates every curve so that Revit attempts the creation, then rolls back; no
        // ids are returned because the elements no longer exist.
        if (dryRun)
        {
            transaction.RollBack();
            return new
            {
                previewed = true,
                applied = false,
                previewedCount = created.Length,
                previewedKinds = rawCurves.EnumerateArray().Select(item => item.TryGetProperty("kind", out var kind)
                    ? kind.GetString() ?? "line"
                    : "line").ToArray()
            };
        }

        CommitOrExplain(transaction);
        return new
        {
            previewed = false,
            applied = true,
            createdCount = created.Length,
            sketchPlaneId = plane.Id.Value,
            ids = created.Select(curve => curve.Id.Value).ToArray()
        };
    }

    private static object CreateFreeFormRebar(Document document, JsonElement args)
    {
        // The bar type and rebar classes come back from helpers as runtime types, and
        // CreateFreeForm is located by reflection below, so the call binds to whatever matching
        // members the loaded Revit API exposes.
        var barTypeClass = ResolveRebarBarType();
        var rebarClass = ResolveRebarType();
        var hostId = args.GetProperty("hostId").GetInt64();
        var host = document.GetElement(new ElementId(hostId)) ?? throw new InvalidOperationException("hostId must reference an existing Revit element.");
        var barTypeId = args.GetProperty("barTypeId").GetInt64();
        var barTypeElement = document.GetElement(new ElementId(barTypeId));
        // IsInstanceOfType accepts the resolved bar type class or any subclass of it; any other
        // element, or an unknown id, is refused.
        if (barTypeElement is null || !barTypeClass.IsInstanceOfType(barTypeElement))
        {
            throw new InvalidOperationException("barTypeId must reference a RebarBarType.");
        }

        if (!args.TryGetProperty("paths", out var rawPaths) ||
            rawPaths.ValueKind != JsonValueKind.Array ||
            rawPaths.GetArrayLength() is < 1 or > 100)
        {
            throw new InvalidOperationException("paths must contain 1 to 100 free-form rebar paths.");
        }
        var paths = new List<IList<Curve>>();
        foreach (var (rawPath, pathIndex) in rawPaths.EnumerateArray().Select((value, index) => (value, index)))
        {
            if (rawPath.ValueKind != JsonValueKind.Array || rawPath.GetArrayLength() is < 2 or > 100)
            {
                throw new InvalidOperationException($"paths[{pathIndex}] must contain 2 to 100 points.");
            }
            var points = rawPath.EnumerateArray().Select((point, pointIndex) => ReadPointValue(
                point, $"paths[{pathIndex}][{pointIndex}]")).ToArray();
            if (points.Zip(points.Skip(1), (first, second) => first.DistanceTo(second)).Any(distance => distance < 0.0001))
            {
                throw new InvalidOperationException($"paths[{pathIndex}] contains duplicate or degenerate consecutive points.");
            }
            // A path of n points becomes n-1 bound line segments joined end to end; for example,
            // points P0, P1, P2 give the lines P0-P1 and P1-P2.
            paths.Add(points.Zip(points.Skip(1), (first, second) => (Curve)Line.CreateBound(first, second)).ToList());
        }

        var styleValue = args.TryGetProperty("style", out var requestedStyle)
            ? requestedStyle.GetString()?.Trim().ToLowerInvariant()
            : "standard";
        // A JSON null style passes this check and, like standard, maps to Standard below; stirrup
        // and stirrup/tie both map to StirrupTie.
        if (styleValue is not (null or "standard" or "stirrup" or "stirrup/tie"))
        {
            throw new InvalidOperationException("style must be standard or stirrup.");
        }
        var styleType = typeof(Document).Assembly.GetType("Autodesk.Revit.DB.Structure.RebarStyle")
            ?? throw new InvalidOperationException("This Revit API build does not expose RebarStyle.");
        var style = Enum.Parse(styleType, styleValue is "stirrup" or "stirrup/tie" ? "StirrupTie" : "Standard", true);
        // A matching overload must take five parameters: a Document first, a slot that accepts the
        // bar type, an Element host, and the RebarStyle enum last. The fourth slot, which receives
        // the list of curve paths, is not type-checked.
        var createFreeForm = rebarClass.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .FirstOrDefault(candidate =>
            {
                if (candidate.Name != "CreateFreeForm")
                {
                    return false;
                }
                var parameters = candidate.GetParameters();
                return parameters.Length == 5 &&
                       parameters[0].ParameterType == typeof(Document) &&
                       parameters[1].ParameterType.IsAssignableFrom(barTypeClass) &&
                       parameters[2].ParameterType == typeof(Element) &&
                       parameters[4].ParameterType == styleType;
            })
            ?? throw new InvalidOperationException("This Revit API version does not expose the unconstrained free-form rebar API.");
        var dryRun = args.TryGetProperty("dryRun", out var dryRunProperty) && dryRunProperty.ValueKind == JsonValueKind.True;
        using var transaction = new Transaction(document, "AI Forum MCP: create free-form rebar");
        StartCapturingFailures(transaction);
        // The arguments are passed in the order that the signature check above established, and
        // the returned object is inspected below rather than assumed to be an element.
        var result = createFreeForm.Invoke(null, [document, barTypeElement, host, paths, style])
            ?? throw new InvalidOperationException("Revit returned no free-form rebar result.");
        // The created element is read from a public Rebar property, with RebarElement as the
        // fallback. If neither yields an Element, the result's text goes into the error and the
        // transaction is never committed.
        var rebar = result.GetType().GetProperty("Rebar", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(result) as Element
            ?? result.GetType().GetProperty("RebarElement", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(result) as Element
            ?? throw new InvalidOperationException($"Revit could not create free-form rebar: {result}.");
        // As with model curves, a dry run lets Revit attempt the creation and then rolls it back,
        // reporting only the path count and the per-path point counts from the request.
        if (dryRun)
        {
            transaction.RollBack();
            return new
            {
                previewed = true,
                applied = false,
                previewedPaths = paths.Count,
                pointCounts = rawPaths.EnumerateArray().Select(path => path.GetArrayLength()).ToArray()
            };
        }
        CommitOrExplain(transaction);
        return new
        {
            previewed = false,
            applied = true,
            id = rebar.Id.Value,
            hostId,
            barTypeId,
            style = style.ToString(),
            pathsCreated = paths.Count,
            pointCounts = rawPaths.EnumerateArray().Select(path => path.GetArrayLength()).ToArray()
        };
    }
}
