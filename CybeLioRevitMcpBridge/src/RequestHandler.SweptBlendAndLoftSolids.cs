/*
 * Two request handlers build solids in the Revit document from JSON arguments. One is a swept
 * blend of 2D profiles placed along a NURBS path; the other is a loft through closed 3D point
 * loops. Each validates all input and builds the solid before opening a transaction, throwing
 * InvalidOperationException with a message that names the bad entry. Inside a transaction whose
 * failures go to StartCapturingFailures, each then stores the solid on a new DirectShape and
 * either rolls back for a dry run or commits through CommitOrExplain. Both return an anonymous
 * summary carrying the solid's volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler
{
    /// <summary>
    /// Turns each station's 2D profile into a loop in a plane normal to the spline at that station,
    /// then blends the loops along the spline. A dry run still creates the element and reads its id
    /// before rolling back, so the returned volume comes from the in-memory solid rather than the
    /// document.
    /// </summary>
    private static object CreateSweptBlendSolid(Document document, JsonElement args)
    {
        // Only a JSON true enables a dry run; false, the string "true" or a missing property all
        // mean a real commit.
        var dryRun = args.TryGetProperty("dryRun", out var dryRunValue) && dryRunValue.ValueKind == JsonValueKind.True;
        if (!args.TryGetProperty("path", out var pathValue) ||
            pathValue.ValueKind != JsonValueKind.Array ||
            pathValue.GetArrayLength() < 3 ||
            pathValue.GetArrayLength() > 100)
        {
            throw new InvalidOperationException("path must contain 3 to 100 NURBS control points.");
        }
        // A non-numeric coordinate fails inside GetDouble before the range check below, so it does
        // not get the indexed message.
        var path = pathValue.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
            {
                throw new InvalidOperationException($"path[{index}] must contain exactly 3 numbers.");
            }
            var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
            {
                throw new InvalidOperationException($"path[{index}] is outside the allowed finite range.");
            }
            return new XYZ(values[0], values[1], values[2]);
        }).ToArray();
        // Zip pairs each point with its successor, so 3 points give 2 distances. The path is open,
        // so no closing distance back to the first point is measured.
        if (path.Zip(path.Skip(1), (first, second) => first.DistanceTo(second)).Any(distance => distance < 0.0001))
        {
            throw new InvalidOperationException("path contains a degenerate segment.");
        }

        if (!args.TryGetProperty("profiles", out var profilesValue) ||
            profilesValue.ValueKind != JsonValueKind.Array ||
            profilesValue.GetArrayLength() < 2 ||
            profilesValue.GetArrayLength() > 20)
        {
            throw new InvalidOperationException("profiles must contain 2 to 20 profile stations.");
        }
        // parameters and profileStations grow in step, one entry per accepted station, so index i
        // in both refers to the same station.
        var stationCount = profilesValue.GetArrayLength();
        var parameters = new List<double>(stationCount);
        var profileStations = new List<double[][]>(stationCount);
        // -1 means unset; the first profile fixes the point count that every later profile must
        // match, because vertices are paired by index further down.
        var profilePointCount = -1;
        foreach (var item in profilesValue.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object ||
                !item.TryGetProperty("parameter", out var parameterValue) ||
                !parameterValue.TryGetDouble(out var parameter) ||
                double.IsNaN(parameter) || double.IsInfinity(parameter) || parameter < 0 || parameter > 1)
            {
                throw new InvalidOperationException("Each profile station requires a parameter between 0 and 1.");
            }
            // Each value is compared with the last accepted one, so 0, 0.5, 0.5 fails on the third
            // station.
            if (parameters.Count > 0 && parameter <= parameters[^1])
            {
                throw new InvalidOperationException("Profile station parameters must be strictly increasing.");
            }
            if (!item.TryGetProperty("profile", out var profileValue) ||
                profileValue.ValueKind != JsonValueKind.Array ||
                profileValue.GetArrayLength() < 3 ||
                profileValue.GetArrayLength() > 100)
            {
                throw new InvalidOperationException("Each profile station must contain 3 to 100 local 2D points.");
            }
            var profile = profileValue.EnumerateArray().Select((point, index) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
                {
                    // parameters.Count equals the index of the station being parsed, since a
                    // station is added only after it passes every check.
                    throw new InvalidOperationException($"profiles[{parameters.Count}].profile[{index}] must contain exactly 2 numbers.");
                }
                var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 100_000))
                {
                    throw new InvalidOperationException("Profile point is outside the allowed finite range.");
                }
                return values;
            }).ToArray();
            if (profilePointCount < 0)
            {
                profilePointCount = profile.Length;
            }
            if (profile.Length != profilePointCount)
            {
                throw new InvalidOperationException("All swept-blend profiles must contain the same number of points.");
            }
            // Consecutive points are checked, and so is the closing edge from the last point back
            // to the first.
            if (profile.Zip(profile.Skip(1).Append(profile[0]), (first, second) => Math.Sqrt(Math.Pow(first[0] - second[0], 2) + Math.Pow(first[1] - second[1], 2))).Any(distance => distance < 0.0001))
            {
                throw new InvalidOperationException("A swept-blend profile contains a degenerate edge.");
            }
            parameters.Add(parameter);
            profileStations.Add(profile);
        }
        // Given strictly increasing values within [0, 1], this forces the first value to be
        // exactly 0 and the last exactly 1; for example, stations at 0.1 and 1 fail.
        if (parameters[0] > 0 || parameters[^1] < 1)
        {
            throw new InvalidOperationException("Swept-blend profiles must start at parameter 0 and end at parameter 1.");
        }

        // Every weight is 1.0, so NurbSpline.CreateCurve gets uniform weights and the control
        // points act as an unweighted spline; the path points are control points, so the curve
        // need not pass through the inner ones.
        var weights = Enumerable.Repeat(1.0, path.Length).ToArray();
        var spline = NurbSpline.CreateCurve(path, weights);
        var start = spline.GetEndParameter(0);
        var end = spline.GetEndParameter(1);
        var loops = new List<CurveLoop>(stationCount);
        XYZ? previousAxisU = null;
        for (var station = 0; station < stationCount; station++)
        {
            // Maps the 0 to 1 station value linearly onto the spline's own parameter range: with
            // start 0, end 2 and station 0.25, the curve parameter is 0.5. This is linear in
            // parameter, not in arc length.
            var curveParameter = start + ((end - start) * parameters[station]);
            var origin = spline.Evaluate(curveParameter, false);
            // BasisX of the derivative transform is the first derivative, normalized here to give
            // the path direction at the station.
            var tangent = spline.ComputeDerivatives(curveParameter, false).BasisX.Normalize();
            // When the tangent is within about 18 degrees of vertical (|dot| > 0.95), crossing it
            // with Z would give a near-zero vector, so X is used as the reference instead.
            var reference = Math.Abs(tangent.DotProduct(XYZ.BasisZ)) > 0.95 ? XYZ.BasisX : XYZ.BasisZ;
            var axisU = tangent.CrossProduct(reference).Normalize();
            // A change of reference must not turn the frame over: axisU keeps to the side of the
            // previous station's, so index-paired vertices stay on the same side of the path.
            if (previousAxisU is not null && axisU.DotProduct(previousAxisU) < 0) axisU = axisU.Negate();
            previousAxisU = axisU;
            var axisV = tangent.CrossProduct(axisU).Normalize();
            // axisV is perpendicular to both the tangent and axisU, so profile x runs along axisU
            // and profile y along axisV in the station plane, centred on the path point.
            var points = profileStations[station].Select(point => origin + (axisU * point[0]) + (axisV * point[1])).ToArray();
            var loop = new CurveLoop();
            for (var index = 0; index < points.Length; index++)
            {
                // The modulo closes the loop: the last point connects back to index 0.
                loop.Append(Line.CreateBound(points[index], points[(index + 1) % points.Length]));
            }
            loops.Add(loop);
        }
        // Builds one vertex-pair list per gap between consecutive stations, each mapping vertex i
        // to vertex i. For example, 3 stations with 4-point profiles give 2 lists of 4 pairs.
        var vertexPairs = Enumerable.Range(0, stationCount - 1)
            .Select(_ => (ICollection<VertexPair>)Enumerable.Range(0, profilePointCount).Select(index => new VertexPair(index, index)).ToList())
            .ToList();
        // The parameter list passed here repeats the mapping used to place the loops, so each loop
        // sits at its listed curve parameter.
        var solid = GeometryCreationUtilities.CreateSweptBlendGeometry(
            spline,
            parameters.Select(parameter => start + ((end - start) * parameter)).ToList(),
            loops,
            vertexPairs,
            new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
        // A missing categoryName defaults to generic model; any other string, or a null value,
        // throws. The category is checked only after the solid has been built.
        var categoryName = args.TryGetProperty("categoryName", out var categoryValue) ? categoryValue.GetString() : "OST_GenericModel";
        var category = categoryName switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
        };
        // The using declaration disposes the transaction when the method returns.
        using var transaction = new Transaction(document, "AI Forum MCP: create swept blend solid");
        StartCapturingFailures(transaction);
        var shape = DirectShape.CreateElement(document, new ElementId(category));
        shape.SetShape(new GeometryObject[] { solid });
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                // Names are cut to at most 200 characters; a null or empty name leaves the
                // element's default name.
                shape.Name = name[..Math.Min(name.Length, 200)];
            }
        }
        // The id is read before the rollback, while the element still exists; a dry run then
        // discards it in the result.
        var elementId = shape.Id.Value;
        if (dryRun)
        {
            transaction.RollBack();
        }
        else
        {
            CommitOrExplain(transaction);
        }
        // A dry run reports a null elementId and created false, while the volume is still reported
        // because it comes from the solid itself.
        return new { elementId = dryRun ? (long?)null : elementId, created = !dryRun, dryRun, category = category.ToString(), stationCount, profilePointCount, volume = solid.Volume };
    }

    /// <summary>
    /// Lofts 2 to 50 closed planar 3D loops in the order given. It uses the same category, name,
    /// dry-run and transaction flow as the swept blend. Unlike the blend, it does not require the
    /// loops to have equal point counts.
    /// </summary>
    private static object CreateLoftSolid(Document document, JsonElement args)
    {
        var dryRun = args.TryGetProperty("dryRun", out var dryRunValue) && dryRunValue.ValueKind == JsonValueKind.True;
        if (!args.TryGetProperty("profiles", out var profilesValue) ||
            profilesValue.ValueKind != JsonValueKind.Array ||
            profilesValue.GetArrayLength() < 2 ||
            profilesValue.GetArrayLength() > 50)
        {
            throw new InvalidOperationException("profiles must contain 2 to 50 closed profile point arrays.");
        }
        var profiles = profilesValue.EnumerateArray().Select((rawProfile, profileIndex) =>
        {
            if (rawProfile.ValueKind != JsonValueKind.Array || rawProfile.GetArrayLength() < 3 || rawProfile.GetArrayLength() > 200)
            {
                throw new InvalidOperationException($"profiles[{profileIndex}] must contain 3 to 200 points.");
            }
            var points = rawProfile.EnumerateArray().Select((point, pointIndex) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                {
                    throw new InvalidOperationException($"profiles[{profileIndex}][{pointIndex}] must contain exactly 3 numbers.");
                }
                var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                {
                    throw new InvalidOperationException($"profiles[{profileIndex}][{pointIndex}] is outside the allowed finite range.");
                }
                return new XYZ(values[0], values[1], values[2]);
            }).ToArray();
            // A profile may repeat its first point at the end; that duplicate is dropped so the
            // loop is not closed twice with a zero-length edge.
            if (points.First().DistanceTo(points.Last()) < 0.0001)
            {
                points = points[..^1];
            }
            // The count is checked again after trimming: 3 points whose last equals the first
            // leave only 2 and fail here.
            if (points.Length < 3 || points.Zip(points.Skip(1), (first, second) => first.DistanceTo(second)).Any(distance => distance < 0.0001))
            {
                throw new InvalidOperationException($"profiles[{profileIndex}] contains a degenerate edge.");
            }
            // The normal comes from the first three points only, so a profile whose first three
            // points are collinear fails even if later points are not.
            var normal = (points[1] - points[0]).CrossProduct(points[2] - points[0]);
            if (normal.GetLength() < 0.0001)
            {
                throw new InvalidOperationException($"profiles[{profileIndex}] must contain non-collinear points.");
            }
            // Every point must lie within 0.0001 of the plane through points[0] with this normal.
            if (points.Any(point => Math.Abs(normal.Normalize().DotProduct(point - points[0])) > 0.0001))
            {
                throw new InvalidOperationException($"profiles[{profileIndex}] must be coplanar.");
            }
            var loop = new CurveLoop();
            for (var index = 0; index < points.Length; index++)
            {
                loop.Append(Line.CreateBound(points[index], points[(index + 1) % points.Length]));
            }
            return loop;
        }).ToList();
        // The loft runs through the loops in array order, so the first and last profiles become
        // the end caps.
        var solid = GeometryCreationUtilities.CreateLoftGeometry(profiles, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
        var categoryName = args.TryGetProperty("categoryName", out var categoryValue) ? categoryValue.GetString() : "OST_GenericModel";
        var category = categoryName switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
        };
        using var transaction = new Transaction(document, "AI Forum MCP: create loft solid");
        StartCapturingFailures(transaction);
        var shape = DirectShape.CreateElement(document, new ElementId(category));
        shape.SetShape(new GeometryObject[] { solid });
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                shape.Name = name[..Math.Min(name.Length, 200)];
            }
        }
        var elementId = shape.Id.Value;
        if (dryRun)
        {
            transaction.RollBack();
        }
        else
        {
            CommitOrExplain(transaction);
        }
        // profileCount is the number of loops lofted, which equals the number of profiles given.
        return new { elementId = dryRun ? (long?)null : elementId, created = !dryRun, dryRun, category = category.ToString(), profileCount = profiles.Count, volume = solid.Volume };
    }
}
