/*
 * Turns JSON arguments into Revit solids of three kinds: a closed B-rep stitched from NURBS
 * patches, a straight extrusion of one flat polygon, and a blend between two flat polygons. Each
 * entry point validates its input, builds the Solid in memory, and only then opens a Transaction.
 * Inside it calls StartCapturingFailures, wraps the solid in a DirectShape of the Generic Model or
 * Mass category, and optionally names it. A dry run rolls back; otherwise CommitOrExplain runs.
 * Each returns an anonymous summary whose volume and counts come from the in-memory solid, so a
 * dry run still reports them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Reads the patches, then gives each face one loop of four co-edges. Edges are shared between
    /// faces through a dictionary, so the builder receives a closed, two-manifold shell.
    /// </summary>
    private static object CreateNurbsSolid(Document document, JsonElement args)
    {
        // Accepts 4 to 64 patches; four is the least that can close a volume.
        if (!args.TryGetProperty("faces", out var faces) || faces.ValueKind != JsonValueKind.Array ||
            faces.GetArrayLength() is < 4 or > 64)
            throw new InvalidOperationException("faces must contain 4 to 64 NURBS patches.");

        NurbsPatch[] patches = faces.EnumerateArray()
            .Select((rawFace, index) => ReadNurbsPatch(rawFace, $"faces[{index}]"))
            .ToArray();
        // The 4000 limit applies to the whole solid, not to each patch. For example, 6 patches of
        // 4x4 points use 96.
        int totalControlPoints = patches.Sum(patch => patch.ControlPoints.Count);
        if (totalControlPoints > 4000)
            throw new InvalidOperationException("The complete NURBS solid control net must contain at most 4000 points.");

        using BRepBuilder builder = new(BRepType.Solid);
        // Maps an edge key to the builder edge, the endpoints it was first seen with, and how many
        // co-edges use it. Ordinal comparison makes the match exact on the key text.
        Dictionary<string, (BRepBuilderGeometryId Edge, XYZ Start, XYZ End, int Uses)> edges =
            new(StringComparer.Ordinal);
        foreach (NurbsPatch patch in patches)
        {
            BRepBuilderGeometryId face = builder.AddFace(CreateNurbsSurfaceGeometry(patch), patch.ReverseOrientation);
            BRepBuilderGeometryId loop = builder.AddLoop(face);
            foreach (NurbsBoundary boundary in CreateNurbsBoundaries(patch))
            {
                // Rejects edges whose ends are closer than 1e-4, such as a patch side collapsed to
                // a pole. Such an edge cannot be turned into a builder edge.
                if (boundary.Start.DistanceTo(boundary.End) < 1e-4)
                    throw new InvalidOperationException("NURBS patch boundary contains a degenerate edge.");

                // Key lookup alone cannot tell a reversed seam from a distinct edge with the same
                // ends; the start-point check below rejects a second use that does not start at
                // either recorded endpoint.
                string key = EdgeKey(boundary.Start, boundary.End);
                if (!edges.TryGetValue(key, out var edge))
                {
                    // On first sight the edge is created with Uses 0 and recorded in this patch's
                    // direction. The shared update below raises Uses to 1.
                    edge = (builder.AddEdge(BRepBuilderEdgeGeometry.Create(boundary.Curve)),
                        boundary.Start, boundary.End, 0);
                }
                else if (edge.Uses >= 2 ||
                         (!SamePoint(boundary.Start, edge.Start) && !SamePoint(boundary.Start, edge.End)))
                {
                    // A third use, or a second use that starts at neither recorded end, means the
                    // faces do not meet edge to edge.
                    throw new InvalidOperationException("NURBS solid edges must be shared by exactly two compatible faces.");
                }

                // A second face that starts the edge at its recorded End runs it backwards, so its
                // co-edge is flipped. For the first use Start always matches, so flipped is false.
                bool flipped = !SamePoint(boundary.Start, edge.Start);
                builder.AddCoEdge(loop, edge.Edge, flipped);
                edges[key] = (edge.Edge, edge.Start, edge.End, edge.Uses + 1);
            }
            builder.FinishLoop(loop);
            builder.FinishFace(face);
        }
        // Every edge must be used exactly twice. A cube of 6 patches gives 12 edges and 24
        // co-edges (6 × 4); an edge used once marks a hole.
        if (edges.Values.Any(edge => edge.Uses != 2))
            throw new InvalidOperationException("NURBS solid topology is open: every boundary edge must be shared by exactly two faces.");
        builder.Finish();
        if (!builder.IsResultAvailable())
            throw new InvalidOperationException("Revit rejected the NURBS solid topology or surface continuity.");
        Solid solid = builder.GetResult();
        // Rejects a zero or negative volume, which would otherwise be placed as an empty shape.
        if (solid.Volume <= 1e-9)
            throw new InvalidOperationException("NURBS result has no measurable volume.");

        // A missing categoryName defaults to Generic Model. A present name outside the two
        // accepted ones, including null or an empty string, throws.
        string categoryText = args.TryGetProperty("categoryName", out var category)
            ? category.GetString() ?? string.Empty : "OST_GenericModel";
        BuiltInCategory builtInCategory =
            categoryText == "OST_GenericModel" ? BuiltInCategory.OST_GenericModel :
            categoryText == "OST_Mass" ? BuiltInCategory.OST_Mass :
            throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.");
        // Only a JSON true enables the dry run; a string "true" or 1 does not.
        bool dryRun = args.TryGetProperty("dryRun", out var dryRunElement) && dryRunElement.ValueKind == JsonValueKind.True;
        using var transaction = new Transaction(document, "AI Forum MCP: create NURBS solid");
        StartCapturingFailures(transaction);
        var created = DirectShape.CreateElement(document, new ElementId(builtInCategory));
        created.SetShape(new GeometryObject[] { solid });
        if (args.TryGetProperty("name", out var nameElement))
        {
            string? name = nameElement.GetString();
            // A null or empty name keeps the element's default name; longer names are cut to 200
            // characters.
            if (!string.IsNullOrEmpty(name)) created.Name = name[..Math.Min(name.Length, 200)];
        }
        long id = created.Id.Value;
        if (dryRun) transaction.RollBack();
        else CommitOrExplain(transaction);
        // controlPointCount recomputes the sum already checked against the 4000 limit.
        return new
        {
            elementId = dryRun ? (long?)null : id,
            committed = !dryRun,
            dryRun,
            faceCount = patches.Length,
            edgeCount = edges.Count,
            controlPointCount = patches.Sum(patch => patch.ControlPoints.Count),
            volume = solid.Volume,
            category = builtInCategory.ToString(),
            representation = "closed-nurbs-brep"
        };
    }

    private static BRepBuilderSurfaceGeometry CreateNurbsSurfaceGeometry(NurbsPatch patch)
    {
        // Chooses the non-rational overload when no weights are given, and the rational one
        // otherwise. The same ReverseOrientation flag is also passed to AddFace.
        return patch.Weights is null
            ? BRepBuilderSurfaceGeometry.CreateNURBSSurface(
                patch.DegreeU, patch.DegreeV, patch.KnotsU.ToList(), patch.KnotsV.ToList(),
                patch.ControlPoints.ToList(), patch.ReverseOrientation, null)
            : BRepBuilderSurfaceGeometry.CreateNURBSSurface(
                patch.DegreeU, patch.DegreeV, patch.KnotsU.ToList(), patch.KnotsV.ToList(),
                patch.ControlPoints.ToList(), patch.Weights.ToList(), patch.ReverseOrientation, null);
    }

    /// <summary>
    /// Control points are laid out as index = u × CountV + v. With CountU 3 and CountV 4, the
    /// boundaries use indices v0 0,1,2,3; u0 3,7,11; u1 11,10,9,8; v1 8,4,0. This traces the loop
    /// (0,0) → (0,3) → (2,3) → (2,0) → (0,0).
    /// </summary>
    private static NurbsBoundary[] CreateNurbsBoundaries(NurbsPatch patch)
    {
        List<XYZ> v0 = patch.ControlPoints.Take(patch.CountV).ToList();
        List<XYZ> u1 = patch.ControlPoints.Skip((patch.CountU - 1) * patch.CountV).Take(patch.CountV).Reverse().ToList();
        List<XYZ> v1 = Enumerable.Range(0, patch.CountU)
            .Select(index => patch.ControlPoints[index * patch.CountV]).Reverse().ToList();
        List<XYZ> u0 = Enumerable.Range(0, patch.CountU)
            .Select(index => patch.ControlPoints[index * patch.CountV + patch.CountV - 1]).ToList();
        // Weights are sliced with the same index patterns, so each boundary keeps its own control
        // points paired with their weights. The lists stay null for a non-rational patch.
        List<double>? v0Weights = patch.Weights?.Take(patch.CountV).ToList();
        List<double>? u1Weights = patch.Weights?.Skip((patch.CountU - 1) * patch.CountV).Take(patch.CountV).Reverse().ToList();
        List<double>? v1Weights = patch.Weights is null ? null :
            Enumerable.Range(0, patch.CountU).Select(index => patch.Weights[index * patch.CountV]).Reverse().ToList();
        List<double>? u0Weights = patch.Weights is null ? null :
            Enumerable.Range(0, patch.CountU)
                .Select(index => patch.Weights[index * patch.CountV + patch.CountV - 1]).ToList();
        // The four boundaries are ordered so that each ends where the next begins, giving a closed
        // loop for AddLoop. The first and last corners are shared through v0[0] and v1[^1].
        return new[]
        {
            new NurbsBoundary(CreateNurbsEdge(patch.DegreeV, patch.KnotsV, v0, v0Weights),
                v0[0], v0[^1]),
            new NurbsBoundary(CreateNurbsEdge(patch.DegreeU, patch.KnotsU, u0, u0Weights),
                u0[0], u0[^1]),
            new NurbsBoundary(CreateNurbsEdge(patch.DegreeV, patch.KnotsV, u1, u1Weights),
                u1[0], u1[^1]),
            new NurbsBoundary(CreateNurbsEdge(patch.DegreeU, patch.KnotsU, v1, v1Weights),
                v1[0], v1[^1])
        };
    }

    /// <summary>
    /// Each boundary is a NURBS curve built from one row or column of the net. It uses that
    /// direction's degree and knot vector, and the weights when they are present.
    /// </summary>
    private static Curve CreateNurbsEdge(int degree, IReadOnlyList<double> knots,
        IReadOnlyList<XYZ> points, IReadOnlyList<double>? weights) => weights is null
            ? NurbSpline.CreateCurve(degree, knots.ToList(), points.ToList())
            : NurbSpline.CreateCurve(degree, knots.ToList(), points.ToList(), weights.ToList());

    private static object CreateSolidExtrusion(Document document, JsonElement args)
    {
        bool dryRun = args.TryGetProperty("dryRun", out var dryRunElement) && dryRunElement.ValueKind == JsonValueKind.True;
        if (!args.TryGetProperty("boundary", out var rawBoundary) ||
            rawBoundary.ValueKind != JsonValueKind.Array || rawBoundary.GetArrayLength() is < 3 or > 200)
            throw new InvalidOperationException("boundary must contain 3 to 200 points.");

        // Each point must be a three-number array with finite coordinates no larger than 1,000,000
        // in magnitude.
        var points = rawBoundary.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw new InvalidOperationException($"boundary[{index}] must contain exactly 3 numbers.");
            var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000.0))
                throw new InvalidOperationException($"boundary[{index}] is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }).ToArray();

        // Every point must lie within 0.0001 of the first point's Z, so the profile is horizontal.
        if (points.Any(point => Math.Abs(point.Z - points[0].Z) > 0.0001))
            throw new InvalidOperationException("All boundary points must be coplanar at the same Z elevation.");
        // Drops a repeated closing point. A square sent as 5 points with the last equal to the
        // first becomes 4, and a triangle sent that way as 3 points falls to 2 and is rejected
        // below.
        if (points.First().DistanceTo(points.Last()) < 0.0001)
            points = points[..^1];
        if (points.Length < 3)
            throw new InvalidOperationException("boundary must contain at least 3 distinct points.");

        // The direction defaults to +Z. Only the all-near-zero case is rejected; the vector is
        // passed on as given.
        double[] direction = args.TryGetProperty("vector", out var rawDirection) && rawDirection.ValueKind == JsonValueKind.Array
            ? rawDirection.EnumerateArray().Select(item => item.GetDouble()).ToArray()
            : new[] { 0.0, 0.0, 1.0 };
        if (direction.Length != 3 ||
            direction.Any(value => double.IsNaN(value) || double.IsInfinity(value)) ||
            direction.All(value => Math.Abs(value) < 0.0001))
            throw new InvalidOperationException("vector must contain 3 finite numbers and cannot be zero.");

        // When height is missing it defaults to 10 in Revit internal units.
        double depth = args.TryGetProperty("height", out var rawDepth) ? rawDepth.GetDouble() : 10.0;
        // Height must lie in (0, 1000]; zero and negative values are refused.
        if (double.IsNaN(depth) || double.IsInfinity(depth) || depth <= 0 || depth > 1000)
            throw new InvalidOperationException("height must be finite and between 0 and 1000.");

        string categoryText = args.TryGetProperty("categoryName", out var category)
            ? category.GetString() ?? string.Empty : "OST_GenericModel";
        BuiltInCategory builtInCategory = categoryText == "OST_GenericModel" ? BuiltInCategory.OST_GenericModel
            : categoryText == "OST_Mass" ? BuiltInCategory.OST_Mass
            : throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.");

        var loop = new CurveLoop();
        // The modulo closes the loop. With 4 points the segments run 0-1, 1-2, 2-3 and 3-0.
        for (int i = 0; i < points.Length; i++)
            loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Length]));
        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop> { loop }, new XYZ(direction[0], direction[1], direction[2]), depth);

        // The solid already exists at this point, so a geometry failure throws before any
        // transaction is created.
        using var transaction = new Transaction(document, "AI Forum MCP: create solid extrusion");
        StartCapturingFailures(transaction);
        var created = DirectShape.CreateElement(document, new ElementId(builtInCategory));
        created.SetShape(new GeometryObject[] { solid });
        if (args.TryGetProperty("name", out var nameElement))
        {
            string? name = nameElement.GetString();
            if (!string.IsNullOrEmpty(name)) created.Name = name[..Math.Min(name.Length, 200)];
        }

        long id = created.Id.Value;
        if (dryRun) transaction.RollBack();
        else CommitOrExplain(transaction);
        return new
        {
            elementId = dryRun ? (long?)null : id,
            committed = !dryRun,
            dryRun,
            category = builtInCategory.ToString(),
            pointCount = points.Length,
            depth,
            volume = solid.Volume
        };
    }

    private static object CreateBlendSolid(Document document, JsonElement args)
    {
        bool dryRun = args.TryGetProperty("dryRun", out var dryRunElement) &&
                      dryRunElement.ValueKind == JsonValueKind.True;
        // A local reader applies the extrusion's point rules to either profile, using the key in
        // its error messages.
        XYZ[] ReadProfile(JsonElement parent, string key)
        {
            if (!parent.TryGetProperty(key, out var raw) || raw.ValueKind != JsonValueKind.Array ||
                raw.GetArrayLength() is < 3 or > 200)
                throw new InvalidOperationException(key + " must contain 3 to 200 points.");
            var points = raw.EnumerateArray().Select((point, index) =>
            {
                if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                    throw new InvalidOperationException($"{key}[{index}] must contain exactly 3 numbers.");
                var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000.0))
                    throw new InvalidOperationException($"{key}[{index}] is outside the allowed finite range.");
                return new XYZ(values[0], values[1], values[2]);
            }).ToArray();
            if (points.Any(point => Math.Abs(point.Z - points[0].Z) > 0.0001))
                throw new InvalidOperationException("All " + key + " points must be coplanar.");
            if (points.First().DistanceTo(points.Last()) < 0.0001) points = points[..^1];
            if (points.Length < 3) throw new InvalidOperationException(key + " must contain at least 3 distinct points.");
            return points;
        }

        var bottom = ReadProfile(args, "bottomBoundary");
        var top = ReadProfile(args, "topBoundary");
        // Equal counts are required because vertices are paired by index below.
        if (bottom.Length != top.Length)
            throw new InvalidOperationException("bottomBoundary and topBoundary must contain the same number of points.");
        // Only the first points are compared. Each profile is already flat, so this is enough to
        // tell whether the two share an elevation.
        if (Math.Abs(bottom[0].Z - top[0].Z) < 0.0001)
            throw new InvalidOperationException("Blend profiles must be at different elevations.");

        var bottomLoop = new CurveLoop(); var topLoop = new CurveLoop();
        // Both loops are built in parallel with the same modulo closure, so segment i of one lies
        // opposite segment i of the other.
        for (int i = 0; i < bottom.Length; i++)
        {
            bottomLoop.Append(Line.CreateBound(bottom[i], bottom[(i + 1) % bottom.Length]));
            topLoop.Append(Line.CreateBound(top[i], top[(i + 1) % top.Length]));
        }
        // Pairs vertex i with vertex i, e.g. (0,0), (1,1), (2,2), (3,3) for squares. A top profile
        // that starts at a different corner therefore produces a twisted blend.
        var pairs = Enumerable.Range(0, bottom.Length).Select(index => new VertexPair(index, index)).ToList();
        var solid = GeometryCreationUtilities.CreateBlendGeometry(bottomLoop, topLoop, pairs);

        // Unlike the NURBS path, the category is checked only after the blend geometry is built.
        // An invalid name still throws before any transaction is created.
        string categoryText = args.TryGetProperty("categoryName", out var category)
            ? category.GetString() ?? string.Empty : "OST_GenericModel";
        BuiltInCategory builtInCategory = categoryText == "OST_GenericModel" ? BuiltInCategory.OST_GenericModel
            : categoryText == "OST_Mass" ? BuiltInCategory.OST_Mass
            : throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.");

        using var transaction = new Transaction(document, "AI Forum MCP: create blend solid");
        StartCapturingFailures(transaction);
        var created = DirectShape.CreateElement(document, new ElementId(builtInCategory));
        created.SetShape(new GeometryObject[] { solid });
        if (args.TryGetProperty("name", out var nameElement))
        {
            string? name = nameElement.GetString();
            if (!string.IsNullOrEmpty(name)) created.Name = name[..Math.Min(name.Length, 200)];
        }
        long id = created.Id.Value;
        // The element id is read before the rollback, but it is returned only when the transaction
        // is committed.
        if (dryRun) transaction.RollBack(); else CommitOrExplain(transaction);
        return new { elementId = dryRun ? (long?)null : id, committed = !dryRun, dryRun,
            category = builtInCategory.ToString(), pointCount = bottom.Length, volume = solid.Volume };
    }
}
