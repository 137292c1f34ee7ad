/*
 * Builds a solid by sweeping a closed polygon profile along a path and stores it in the Revit
 * document as a DirectShape element. One method sweeps along a polyline and the other along a
 * NURBS spline through the given control points. Each validates the JSON arguments first, then
 * places the profile at the path start in a plane perpendicular to the first segment and sweeps
 * it. The element is created in one transaction, which is rolled back on a dry run and otherwise
 * committed through CommitOrExplain.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Returns a summary object; any invalid argument throws InvalidOperationException before a
    /// transaction is opened.
    /// </summary>
    private static object CreateSweptSolid(Document document, JsonElement args)
    {
        // Only a JSON literal true turns on a dry run; "true" as a string, 1, or a missing
        // property all mean a real commit.
        var dryRun = args.TryGetProperty("dryRun", out var dryRunElement)
                     && dryRunElement.ValueKind == JsonValueKind.True;

        // Reads "path" as 2 to 200 points of [x, y, z], each coordinate finite and within
        // ±1,000,000.
        XYZ[] ReadPath(JsonElement parent)
        {
            if (!parent.TryGetProperty("path", out var rawPath) ||
                rawPath.ValueKind != JsonValueKind.Array || rawPath.GetArrayLength() < 2 || rawPath.GetArrayLength() > 200)
                throw new InvalidOperationException("path must contain 2 to 200 3D points.");
            var values = rawPath.EnumerateArray().Select((point, index) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                    throw new InvalidOperationException($"path[{index}] must contain exactly 3 numbers.");
                // GetDouble throws if an entry is not a JSON number, so strings or nulls in a
                // point fail here.
                var row = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (row.Any(double.IsNaN) || row.Any(double.IsInfinity) || row.Any(value => Math.Abs(value) > 1000000))
                    throw new InvalidOperationException($"path[{index}] is outside the allowed finite range.");
                return new XYZ(row[0], row[1], row[2]);
            }).ToArray();
            // Consecutive points closer than 0.0001 are rejected so that no near-zero-length line
            // is built from them below.
            if (values.Zip(values.Skip(1), (a, b) => a.DistanceTo(b)).Any(distance => distance < 0.0001))
                throw new InvalidOperationException("path contains a degenerate segment.");
            return values;
        }

        // Reads "profile" as 3 to 200 points of [u, v] in the local plane, each finite and within
        // ±100,000; the polygon is implicitly closed.
        double[][] ReadProfile(JsonElement parent)
        {
            if (!parent.TryGetProperty("profile", out var rawProfile) ||
                rawProfile.ValueKind != JsonValueKind.Array || rawProfile.GetArrayLength() < 3 || rawProfile.GetArrayLength() > 200)
                throw new InvalidOperationException("profile must contain 3 to 200 local 2D points.");
            var values = rawProfile.EnumerateArray().Select((point, index) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
                    throw new InvalidOperationException($"profile[{index}] must contain exactly 2 numbers.");
                var row = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (row.Any(double.IsNaN) || row.Any(double.IsInfinity) || row.Any(value => Math.Abs(value) > 100000))
                    throw new InvalidOperationException($"profile[{index}] is outside the allowed finite range.");
                return row;
            }).ToArray();
            // Adjacent profile points, the last and first included, must be at least 0.0001 apart
            // in the local plane, for the same reason as the path points.
            if (values.Zip(values.Skip(1).Append(values[0]), (a, b) => Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2))).Any(distance => distance < 0.0001))
                throw new InvalidOperationException("profile contains a degenerate edge.");
            return values;
        }

        // Path errors are reported before profile errors because the path is read first.
        var path = ReadPath(args);
        var profile = ReadProfile(args);
        // The profile frame is derived from the first path segment only. Example: path (0,0,0) to
        // (10,0,0) gives axis (1,0,0), seed BasisZ, axisU (0,-1,0), axisV (0,0,-1), so profile
        // point (1,2) lands at (0,-1,-2).
        var axis = (path[1] - path[0]).Normalize();
        // If the axis is within about 18 degrees of vertical, BasisX is used as seed so the cross
        // product does not approach zero length.
        var seed = Math.Abs(axis.DotProduct(XYZ.BasisZ)) > 0.95 ? XYZ.BasisX : XYZ.BasisZ;
        var axisU = axis.CrossProduct(seed).Normalize();
        var axisV = axis.CrossProduct(axisU).Normalize();
        var world = profile.Select(point => path[0] + axisU * point[0] + axisV * point[1]).ToArray();
        var profileLoop = new CurveLoop();
        // The modulo joins the last profile point back to the first, closing the loop.
        for (var index = 0; index < world.Length; index++)
            profileLoop.Append(Line.CreateBound(world[index], world[(index + 1) % world.Length]));
        var pathLoop = new CurveLoop();
        // The path loop stays open: n points give n-1 lines.
        for (var index = 0; index < path.Length - 1; index++)
            pathLoop.Append(Line.CreateBound(path[index], path[index + 1]));
        // Attachment curve index 0 at parameter 0 matches where the profile was placed, at
        // path[0].
        var solid = GeometryCreationUtilities.CreateSweptGeometry(
            pathLoop, 0, 0, new List<CurveLoop> { profileLoop });

        // A missing categoryName defaults to generic model; a present but null or other value
        // throws in the switch.
        var categoryName = args.TryGetProperty("categoryName", out var categoryElement) ? categoryElement.GetString() : "OST_GenericModel";
        var category = categoryName switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
        };
        using var transaction = new Transaction(document, "AI Forum MCP: create swept solid");
        // Called before the element is created so that document changes happen within this
        // transaction.
        StartCapturingFailures(transaction);
        var shape = DirectShape.CreateElement(document, new ElementId(category));
        shape.SetShape(new GeometryObject[] { solid });
        // A name is set only for a non-empty string and is cut to at most 200 characters.
        if (args.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } value)
            shape.Name = value[..Math.Min(value.Length, 200)];
        // The id is read before a possible rollback, but it is reported only when the transaction
        // is committed.
        var id = shape.Id.Value;
        if (dryRun) transaction.RollBack();
        else CommitOrExplain(transaction);
        // Volume comes from the in-memory solid, so it is reported even on a dry run.
        return new { elementId = dryRun ? (long?)null : id, committed = !dryRun, dryRun,
                     category = category.ToString(), pathPoints = path.Length,
                     profilePoints = profile.Length, volume = solid.Volume };
    }

    /// <summary>
    /// Same flow as CreateSweptSolid, except that the path is one NURBS curve built from the given
    /// control points instead of a chain of lines.
    /// </summary>
    private static object CreateSplineSweptSolid(Document document, JsonElement args)
    {
        var dryRun = args.TryGetProperty("dryRun", out var dryRunElement)
                     && dryRunElement.ValueKind == JsonValueKind.True;
        // Three to 100 control points are accepted, so the spline path always has
        // at least two spans of control polygon.
        if (!args.TryGetProperty("path", out var path)
            || path.ValueKind != JsonValueKind.Array
            || path.GetArrayLength() < 3 || path.GetArrayLength() > 100)
            throw new InvalidOperationException("path must contain 3 to 100 NURBS control points.");
        var controls = path.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw new InvalidOperationException($"path[{index}] must contain exactly 3 numbers.");
            var row = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (row.Any(double.IsNaN) || row.Any(double.IsInfinity) || row.Any(value => Math.Abs(value) > 1000000))
                throw new InvalidOperationException($"path[{index}] is outside the allowed finite range.");
            return new XYZ(row[0], row[1], row[2]);
        }).ToArray();
        // Coincident control points are rejected with the same 0.0001 threshold as polyline path
        // points.
        if (controls.Zip(controls.Skip(1), (a, b) => a.DistanceTo(b)).Any(distance => distance < 0.0001))
            throw new InvalidOperationException("path contains a degenerate segment.");
        if (!args.TryGetProperty("profile", out var rawProfile) || rawProfile.ValueKind != JsonValueKind.Array
                || rawProfile.GetArrayLength() < 3 || rawProfile.GetArrayLength() > 200)
            throw new InvalidOperationException("profile must contain 3 to 200 local 2D points.");
        var profile = rawProfile.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
                throw new InvalidOperationException($"profile[{index}] must contain exactly 2 numbers.");
            var row = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (row.Any(double.IsNaN) || row.Any(double.IsInfinity) || row.Any(value => Math.Abs(value) > 100000))
                throw new InvalidOperationException($"profile[{index}] is outside the allowed finite range.");
            return row;
        }).ToArray();
        // Same closing-edge check as ReadProfile, including the edge from the last point back to
        // the first.
        if (profile.Zip(profile.Skip(1).Append(profile[0]), (a, b) => Math.Sqrt(Math.Pow(a[0] - b[0], 2) + Math.Pow(a[1] - b[1], 2))).Any(distance => distance < 0.0001))
            throw new InvalidOperationException("profile contains a degenerate edge.");
        // The frame uses the first leg of the control polygon, not a tangent taken from the spline
        // itself, and the profile sits at controls[0].
        var tangent = (controls[1] - controls[0]).Normalize();
        var seed = Math.Abs(tangent.DotProduct(XYZ.BasisZ)) > 0.95 ? XYZ.BasisX : XYZ.BasisZ;
        var axisU = tangent.CrossProduct(seed).Normalize();
        var axisV = tangent.CrossProduct(axisU).Normalize();
        var worldProfile = profile.Select(point => controls[0] + axisU * point[0] + axisV * point[1]).ToArray();
        var profileLoop = new CurveLoop();
        for (var index = 0; index < worldProfile.Length; index++)
            profileLoop.Append(Line.CreateBound(worldProfile[index], worldProfile[(index + 1) % worldProfile.Length]));
        // All weights are 1.0, so every control point has equal influence on the spline.
        var weights = Enumerable.Repeat(1.0, controls.Length).ToArray();
        var pathCurve = NurbSpline.CreateCurve(controls, weights);
        var pathLoop = new CurveLoop();
        // The path loop holds this single spline, so attachment index 0 in the sweep below refers
        // to it.
        pathLoop.Append(pathCurve);
        var solid = GeometryCreationUtilities.CreateSweptGeometry(
            pathLoop, 0, 0, new List<CurveLoop> { profileLoop });
        var categoryName = args.TryGetProperty("categoryName", out var categoryElement) ? categoryElement.GetString() : "OST_GenericModel";
        var category = categoryName switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
        };
        using var transaction = new Transaction(document, "AI Forum MCP: create spline swept solid");
        StartCapturingFailures(transaction);
        var shape = DirectShape.CreateElement(document, new ElementId(category));
        shape.SetShape(new GeometryObject[] { solid });
        if (args.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } value)
            shape.Name = value[..Math.Min(value.Length, 200)];
        // As in CreateSweptSolid, the id is captured before rollback and hidden from the result on
        // a dry run.
        var id = shape.Id.Value;
        if (dryRun) transaction.RollBack();
        else CommitOrExplain(transaction);
        // pathPoints reports the number of control points, not points sampled on the spline.
        return new { elementId = dryRun ? (long?)null : id, committed = !dryRun, dryRun,
                     category = category.ToString(), pathPoints = controls.Length,
                     profilePoints = profile.Length, volume = solid.Volume };
    }
}
