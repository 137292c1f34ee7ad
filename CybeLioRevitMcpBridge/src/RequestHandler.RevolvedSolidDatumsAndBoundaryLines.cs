/*
 * Turns JSON request arguments into Revit elements: a revolved DirectShape solid, reference planes
 * in a view, room, space and area boundary lines on a plan view's level, and grids. Each handler
 * validates its arguments and throws InvalidOperationException before opening a named Transaction.
 * It then calls StartCapturingFailures, creates the elements and finishes with CommitOrExplain.
 * Only the revolved solid offers a dry run, which rolls back instead of committing. Results are
 * anonymous objects carrying element ids as long values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Revolves a closed polygon about an axis and stores the solid as a DirectShape. Profile
    /// points are [radius, axisDistance] pairs in a local frame, so the profile lies in one
    /// half-plane bounded by the axis. With dryRun the element is created and then rolled back.
    /// </summary>
    private static object CreateRevolvedSolid(Document document, JsonElement args)
    {
        // Only a JSON true literal enables dry run; a string "true", 1 or a missing property all
        // lead to a commit.
        var dryRun = args.TryGetProperty("dryRun", out var dryRunValue) && dryRunValue.ValueKind == JsonValueKind.True;
        if (!args.TryGetProperty("profile", out var profileValue)
            || profileValue.ValueKind != JsonValueKind.Array
            || profileValue.GetArrayLength() is < 3 or > 200)
            throw new InvalidOperationException("profile must contain 3 to 200 local radius/axis points.");
        var axisOrigin = ReadVector(args, "axisOrigin");
        var axisDirectionValues = ReadVector(args, "axisDirection");
        var axisDirection = new XYZ(axisDirectionValues[0], axisDirectionValues[1], axisDirectionValues[2]);
        // Checked before Normalize, because a zero vector has no direction; anything longer than
        // 0.0001 is scaled to unit length.
        if (axisDirection.GetLength() < 0.0001)
            throw new InvalidOperationException("axisDirection cannot be zero.");
        axisDirection = axisDirection.Normalize();
        var origin = new XYZ(axisOrigin[0], axisOrigin[1], axisOrigin[2]);
        var points = profileValue.EnumerateArray()
            .Select((point, index) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
                    throw new InvalidOperationException($"profile[{index}] must contain radius and axis values.");
                var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                    throw new InvalidOperationException($"profile[{index}] is outside the allowed finite range.");
                // A negative radius would put the point across the axis from the rest of the
                // profile; zero is allowed, so the profile may touch the axis, as at a cone's
                // apex.
                if (values[0] < 0d)
                    throw new InvalidOperationException($"profile[{index}] radius cannot be negative.");
                return values;
            })
            .ToArray();
        // Compares each point with the next in the radius/axis plane; e.g. [1,0] followed by
        // [1,0.00005] are 0.00005 apart and rejected.
        if (points.Zip(points.Skip(1), (first, second) => Math.Sqrt(Math.Pow(first[0] - second[0], 2) + Math.Pow(first[1] - second[1], 2))).Any(distance => distance < 0.0001))
            throw new InvalidOperationException("profile contains a degenerate edge.");
        // Picks a helper vector that is not nearly parallel to the axis so the cross product stays
        // well defined; BasisX replaces BasisZ when |cos| > 0.95. For axis (0,0,1): X × Z gives
        // axisX = (0,-1,0), then Z × axisX gives axisY = (1,0,0), a right-handed frame whose Z is
        // the axis.
        var reference = Math.Abs(axisDirection.DotProduct(XYZ.BasisZ)) > 0.95 ? XYZ.BasisX : XYZ.BasisZ;
        var axisX = reference.CrossProduct(axisDirection).Normalize();
        var axisY = axisDirection.CrossProduct(axisX).Normalize();
        var frame = new Frame(origin, axisX, axisY, axisDirection);
        // Radius runs along axisX and axis distance along the axis; with the frame above and a
        // zero origin, [2,5] maps to (0,-2,5).
        var worldPoints = points.Select(point => origin + axisX * point[0] + axisDirection * point[1]).ToArray();
        var loop = new CurveLoop();
        // The modulo closes the loop: n points give n edges, the last running from point n-1 back
        // to point 0.
        for (var index = 0; index < worldPoints.Length; index++)
            loop.Append(Line.CreateBound(worldPoints[index], worldPoints[(index + 1) % worldPoints.Length]));
        // Angles are in radians; omitting both gives a full turn from 0 to 2π.
        var startAngle = args.TryGetProperty("startAngle", out var startValue) ? startValue.GetDouble() : 0d;
        var endAngle = args.TryGetProperty("endAngle", out var endValue) ? endValue.GetDouble() : Math.PI * 2d;
        // The sweep magnitude must lie between 0.0001 and 2π; start 0 with end π gives a half
        // revolution, while start 0 with end 7 is rejected.
        if (double.IsNaN(startAngle) || double.IsInfinity(startAngle) || double.IsNaN(endAngle) || double.IsInfinity(endAngle) || Math.Abs(endAngle - startAngle) < 0.0001 || Math.Abs(endAngle - startAngle) > Math.PI * 2d)
            throw new InvalidOperationException("The revolution angle must be non-zero and no greater than 2 PI.");
        // Built before any transaction exists, so a geometry failure throws before the document
        // changes. Both SolidOptions ids are InvalidElementId, which leaves material and graphics
        // style unset.
        var solid = GeometryCreationUtilities.CreateRevolvedGeometry(frame, new List<CurveLoop> { loop }, startAngle, endAngle, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
        var categoryName = args.TryGetProperty("categoryName", out var categoryValue) ? categoryValue.GetString() : "OST_GenericModel";
        // A missing property defaults to generic model; a JSON null yields a null string, which
        // falls to the throwing arm.
        var category = categoryName switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
        };
        using var transaction = new Transaction(document, "AI Forum MCP: create revolved solid");
        StartCapturingFailures(transaction);
        var shape = DirectShape.CreateElement(document, new ElementId(category));
        shape.SetShape(new GeometryObject[] { solid });
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
                shape.Name = name[..Math.Min(name.Length, 200)];
        }
        // Read before the rollback, after which the element no longer exists; it is returned only
        // for a real commit.
        var elementId = shape.Id.Value;
        if (dryRun)
            transaction.RollBack();
        else
            CommitOrExplain(transaction);
        return new
        {
            elementId = dryRun ? (long?)null : elementId,
            created = !dryRun,
            dryRun,
            topology = category.ToString(),
            segmentCount = points.Length,
            startAngle,
            endAngle,
            volume = solid.Volume
        };

        // Requires exactly three numbers, none NaN, infinite or beyond ±1,000,000; GetDouble
        // throws for non-numeric items.
        static double[] ReadVector(JsonElement parent, string key)
        {
            if (!parent.TryGetProperty(key, out var vectorValue)
                || vectorValue.ValueKind != JsonValueKind.Array
                || vectorValue.GetArrayLength() != 3)
                throw new InvalidOperationException(key + " must contain exactly 3 numbers.");
            var values = vectorValue.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException(key + " is outside the allowed finite range.");
            return values;
        }
    }

    /// <summary>
    /// Creates reference planes in a view from a bubble end, a free end and a cut vector per plane.
    /// All entries are checked before the transaction opens, so one bad entry fails the whole
    /// request.
    /// </summary>
    private static object CreateReferencePlanes(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as View
            ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        if (view.IsTemplate)
            throw new InvalidOperationException("Template views cannot receive reference planes.");
        if (!args.TryGetProperty("planes", out var planesValue)
            || planesValue.ValueKind != JsonValueKind.Array
            || planesValue.GetArrayLength() is < 1 or > 200)
            throw new InvalidOperationException("planes must contain 1 to 200 reference planes.");
        var planes = planesValue.EnumerateArray().Select((item, index) =>
        {
            if (item.ValueKind != JsonValueKind.Object) throw new InvalidOperationException($"planes[{index}] must be an object.");
            var bubbleEnd = ParseXyz(item, "bubbleEnd", index);
            var freeEnd = ParseXyz(item, "freeEnd", index);
            var cutVector = ParseXyz(item, "cutVector", index);
            if (bubbleEnd.DistanceTo(freeEnd) < 0.001 || cutVector.GetLength() < 0.0001) throw new InvalidOperationException($"planes[{index}] has degenerate endpoints or cut vector.");
            // Dividing out both lengths makes this a scale-free test |cos θ| ≤ 0.0001. Endpoints
            // (0,0,0)-(10,0,0) with cut (0,0,1) give a dot product of 0 and pass. Cut (1,0,1)
            // gives 10 against a limit near 0.0014 and fails.
            if (Math.Abs((freeEnd - bubbleEnd).DotProduct(cutVector)) > 0.0001 * (freeEnd - bubbleEnd).GetLength() * cutVector.GetLength())
                throw new InvalidOperationException($"planes[{index}].cutVector must be perpendicular to its endpoints.");
            return (bubbleEnd, freeEnd, cutVector);
        }).ToArray();
        using var transaction = new Transaction(document, "AI Forum MCP: create reference planes");
        StartCapturingFailures(transaction);
        // ToArray runs every creation inside the open transaction; a null result throws before
        // CommitOrExplain is reached.
        var referencePlanes = planes.Select(plane => document.Create.NewReferencePlane(plane.bubbleEnd, plane.freeEnd, plane.cutVector, view)
            ?? throw new InvalidOperationException("Revit could not create a reference plane.")).ToArray();
        CommitOrExplain(transaction);
        return new { viewId = view.Id.Value, createdCount = referencePlanes.Length, elementIds = referencePlanes.Select(plane => plane.Id.Value).ToArray() };
    }

    /// <summary>
    /// Draws room-separation lines on a plan view's level. Each segment is an x1,y1,x2,y2 plan
    /// array, and z comes from the level elevation.
    /// </summary>
    private static object CreateRoomBoundaryLines(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as ViewPlan
            ?? throw new InvalidOperationException("viewId must reference a Revit plan view.");
        var level = view.GenLevel ?? throw new InvalidOperationException("The selected plan view has no associated level.");
        if (!args.TryGetProperty("segments", out var segmentsValue)
            || segmentsValue.ValueKind != JsonValueKind.Array
            || segmentsValue.GetArrayLength() is < 1 or > 500)
            throw new InvalidOperationException("segments must contain 1 to 500 room-boundary line segments.");
        var segments = segmentsValue.EnumerateArray().Select((segment, index) =>
        {
            if (segment.ValueKind != JsonValueKind.Array || segment.GetArrayLength() != 4)
                throw new InvalidOperationException($"segments[{index}] must contain x1,y1,x2,y2.");
            var values = segment.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException($"segments[{index}] is outside the allowed finite range.");
            // Degenerate only when both the x and y spans are under 0.0001; [0,0,0,0.00005] is
            // rejected, [0,0,0,1] is not.
            if (Math.Abs(values[0] - values[2]) < 0.0001 && Math.Abs(values[1] - values[3]) < 0.0001)
                throw new InvalidOperationException($"segments[{index}] is degenerate.");
            return values;
        }).ToArray();
        using var transaction = new Transaction(document, "AI Forum MCP: create room boundary lines");
        StartCapturingFailures(transaction);
        // A horizontal sketch plane at the level elevation; the lines below use that same z, so
        // they lie in it.
        var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0d, 0d, level.Elevation));
        var sketchPlane = SketchPlane.Create(document, plane);
        var curves = new CurveArray();
        foreach (var values in segments)
            curves.Append(Line.CreateBound(new XYZ(values[0], values[1], level.Elevation), new XYZ(values[2], values[3], level.Elevation)));
        var boundaryLines = document.Create.NewRoomBoundaryLines(sketchPlane, curves, view);
        // A null array from Revit is reported as zero created lines, not as an error.
        var elementIds = boundaryLines?.Cast<Element>().Select(element => element.Id.Value).ToArray()
            ?? Array.Empty<long>();
        CommitOrExplain(transaction);
        return new { viewId = view.Id.Value, levelId = level.Id.Value, createdCount = elementIds.Length, elementIds };
    }

    /// <summary>
    /// Follows the room-line flow, but reads segments through ReadBoundarySegments and creates
    /// space-separation lines.
    /// </summary>
    private static object CreateSpaceBoundaryLines(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as ViewPlan
            ?? throw new InvalidOperationException("viewId must reference a Revit plan view.");
        var level = view.GenLevel ?? throw new InvalidOperationException("The selected plan view has no associated level.");

        var segments = ReadBoundarySegments(args, "space-boundary");

        using var transaction = new Transaction(document, "AI Forum MCP: create space boundary lines");
        StartCapturingFailures(transaction);
        var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0d, 0d, level.Elevation));
        var sketchPlane = SketchPlane.Create(document, plane);
        var curves = new CurveArray();
        foreach (var values in segments)
            curves.Append(Line.CreateBound(new XYZ(values[0], values[1], level.Elevation), new XYZ(values[2], values[3], level.Elevation)));
        var boundaryLines = document.Create.NewSpaceBoundaryLines(sketchPlane, curves, view);
        var elementIds = boundaryLines?.Cast<Element>().Select(element => element.Id.Value).ToArray()
            ?? Array.Empty<long>();
        CommitOrExplain(transaction);
        return new { viewId = view.Id.Value, levelId = level.Id.Value, createdCount = elementIds.Length, elementIds };
    }

    /// <summary>
    /// Works only on area plan views and creates one boundary line per segment, since
    /// NewAreaBoundaryLine takes a single curve.
    /// </summary>
    private static object CreateAreaBoundaryLines(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as ViewPlan
            ?? throw new InvalidOperationException("viewId must reference a Revit plan view.");
        // The cast above accepts any ViewPlan, so floor or ceiling plans are turned away here.
        if (view.ViewType != ViewType.AreaPlan)
            throw new InvalidOperationException("viewId must reference an area plan view.");
        var level = view.GenLevel ?? throw new InvalidOperationException("The selected area plan has no associated level.");
        var segments = ReadBoundarySegments(args, "area-boundary");
        using var transaction = new Transaction(document, "AI Forum MCP: create area boundary lines");
        StartCapturingFailures(transaction);
        var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0d, 0d, level.Elevation));
        var sketchPlane = SketchPlane.Create(document, plane);
        var elementIds = segments.Select(values => document.Create.NewAreaBoundaryLine(sketchPlane, Line.CreateBound(new XYZ(values[0], values[1], level.Elevation), new XYZ(values[2], values[3], level.Elevation)), view).Id.Value).ToArray();
        CommitOrExplain(transaction);
        return new { viewId = view.Id.Value, levelId = level.Id.Value, createdCount = elementIds.Length, elementIds };
    }

    private static object CreateGrids(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("segments", out var segmentsValue)
            || segmentsValue.ValueKind != JsonValueKind.Array
            || segmentsValue.GetArrayLength() is < 1 or > 200)
            throw new InvalidOperationException("segments must contain 1 to 200 grid segments.");
        var segments = segmentsValue.EnumerateArray().Select((segment, index) =>
        {
            if (segment.ValueKind != JsonValueKind.Array || segment.GetArrayLength() != 4)
                throw new InvalidOperationException($"segments[{index}] must contain x1,y1,x2,y2.");
            var values = segment.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException($"segments[{index}] is outside the allowed finite range.");
            if (Math.Abs(values[0] - values[2]) < 0.0001 && Math.Abs(values[1] - values[3]) < 0.0001)
                throw new InvalidOperationException($"segments[{index}] is degenerate.");
            return values;
        }).ToArray();

        using var transaction = new Transaction(document, "AI Forum MCP: create grids");
        StartCapturingFailures(transaction);
        // Grids take only a plan line, so z is fixed at 0 whatever the segment's level.
        var grids = segments.Select(values => Grid.Create(document, Line.CreateBound(new XYZ(values[0], values[1], 0d), new XYZ(values[2], values[3], 0d)))).ToArray();
        CommitOrExplain(transaction);
        // Names are read after the commit, so they show what Revit assigned to each new grid.
        return new { createdCount = grids.Length, elementIds = grids.Select(grid => grid.Id.Value).ToArray(), gridNames = grids.Select(grid => grid.Name).ToArray() };
    }
}
