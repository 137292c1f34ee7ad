/*
 * Supplies the fixed lists of MCP resources and prompts offered to clients. It also holds
 * name-prefix rules that sort tools into read-only and externally side-effecting groups, and
 * readers that turn JSON arguments into Revit points, faces, segments and curve loops. Each reader
 * checks array shape, element counts and finite ranges before building values. A violation throws
 * InvalidOperationException whose message names the offending index. The point and edge key
 * helpers compare coordinates exactly, while SamePoint and FindPolygonNormal work with a 0.0001
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Text.Json;

namespace CybeLio.RevitMcpBridge;

// MCP resource registry, prompt templates, tool classification and mesh
// validation.
internal sealed partial class RequestHandler
{
    private static object[] Resources() => new object[]
    {
        new
        {
            uri = "revit://capabilities",
            name = "Active Revit capabilities",
            description = "Version, build, safety and bounded AI Forum bridge capability families for the active document.",
            mimeType = "application/json"
        },
        new
        {
            uri = "revit://setup",
            name = "Revit bridge setup",
            description = "Read-only local endpoint and installation contract for connecting AI Forum to the matching Revit bridge.",
            mimeType = "application/json"
        },
        new
        {
            uri = "revit://workflow/plan-documentation",
            name = "Plan documentation workflow",
            description = "Read-only recipe for generating, validating and publishing a bounded architectural plan.",
            mimeType = "application/json"
        },
        new
        {
            uri = "revit://workflow/organic-form",
            name = "Organic form workflow",
            description = "Read-only recipe for previewing, generating, validating and finishing an amorphous form.",
            mimeType = "application/json"
        },
        new
        {
            uri = "revit://workflow/site-design",
            name = "Site design workflow",
            description = "Read-only recipe for terrain, grading and Toposolid subdivision workflows.",
            mimeType = "application/json"
        },
        new
        {
            uri = "revit://workflow/full-design",
            name = "Full design package workflow",
            description = "Read-only recipe combining plan, organic form, site, QA and documentation phases.",
            mimeType = "application/json"
        }
    };

    /// <summary>
    /// Four prompt descriptors, each taking a single required "brief" argument.
    /// </summary>
    private static object[] Prompts() => new object[]
    {
        new
        {
            name = "generate-plan",
            description = "Guide the model through a bounded architectural plan generation workflow.",
            arguments = new object[] { new { name = "brief", description = "User's program and design brief.", required = true } }
        },
        new
        {
            name = "generate-organic-form",
            description = "Guide the model through safe organic/amorphous geometry generation and QA.",
            arguments = new object[] { new { name = "brief", description = "Desired form, scale and constraints.", required = true } }
        },
        new
        {
            name = "design-site",
            description = "Guide the model through terrain, grading, subdivision and site documentation.",
            arguments = new object[] { new { name = "brief", description = "Site and landscape brief.", required = true } }
        },
        new
        {
            name = "generate-design-package",
            description = "Guide the model through a complete bounded plan, form, site, QA and documentation package.",
            arguments = new object[] { new { name = "brief", description = "Complete architectural/design brief and constraints.", required = true } }
        }
    };

    /// <summary>
    /// The prefixes are matched ordinally and are case-sensitive, so "Revit_get_x" does not count.
    /// Any name outside these nine prefixes is treated as not read-only.
    /// </summary>
    private static bool IsReadOnlyTool(string name) =>
        name.StartsWith("revit_get_", StringComparison.Ordinal) ||
        name.StartsWith("revit_list_", StringComparison.Ordinal) ||
        name.StartsWith("revit_query_", StringComparison.Ordinal) ||
        name.StartsWith("revit_select_", StringComparison.Ordinal) ||
        name.StartsWith("revit_open_", StringComparison.Ordinal) ||
        name.StartsWith("revit_inspect_", StringComparison.Ordinal) ||
        name.StartsWith("revit_preview_", StringComparison.Ordinal) ||
        name.StartsWith("revit_validate_", StringComparison.Ordinal) ||
        name.StartsWith("revit_check_", StringComparison.Ordinal);

    /// <summary>
    /// Only tools named with the revit_export_ prefix are flagged as having an external side
    /// effect.
    /// </summary>
    private static bool HasExternalSideEffect(string name) => name.StartsWith("revit_export_", StringComparison.Ordinal);

    /// <summary>
    /// Accepts 3 to 50000 vertices, each exactly three numbers with absolute value at most 1000000,
    /// and 1 to 100000 triangles. Each triangle must have three distinct in-range indices.
    /// Coordinates are taken as given, with no unit conversion.
    /// </summary>
    private static (List<XYZ> Vertices, List<int[]> Faces) ReadMesh(JsonElement args)
    {
        if (!args.TryGetProperty("vertices", out var rawVertices) ||
            rawVertices.ValueKind != JsonValueKind.Array ||
            rawVertices.GetArrayLength() is < 3 or > 50_000)
            throw new InvalidOperationException("vertices must contain 3 to 50000 points.");

        // Vertices are fully materialised with ToList before faces are read, because the face
        // check relies on vertices.Count.
        var vertices = rawVertices.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw new InvalidOperationException($"vertices[{index}] must contain exactly 3 numbers.");
            // A non-numeric item fails inside GetDouble, not with this method's own messages.
            var coordinates = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (coordinates.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000.0))
                throw new InvalidOperationException($"vertices[{index}] is outside the allowed finite range.");
            return new XYZ(coordinates[0], coordinates[1], coordinates[2]);
        }).ToList();

        if (!args.TryGetProperty("faces", out var rawFaces) ||
            rawFaces.ValueKind != JsonValueKind.Array ||
            rawFaces.GetArrayLength() is < 1 or > 100_000)
            throw new InvalidOperationException("faces must contain 1 to 100000 triangles.");

        var faces = rawFaces.EnumerateArray().Select((face, faceIndex) =>
        {
            if (face.ValueKind != JsonValueKind.Array || face.GetArrayLength() != 3)
                throw new InvalidOperationException($"faces[{faceIndex}] must contain exactly 3 vertex indices.");
            var indices = face.EnumerateArray().Select(item => item.GetInt32()).ToArray();
            if (indices.Any(index => index < 0 || index >= vertices.Count))
                throw new InvalidOperationException($"faces[{faceIndex}] references a vertex outside the vertices array.");
            // Repeated indices such as [0,0,1] are rejected. Three distinct but collinear points
            // still pass this check.
            if (indices.Distinct().Count() != 3)
                throw new InvalidOperationException($"faces[{faceIndex}] must not be degenerate.");
            return indices;
        }).ToList();

        return (vertices, faces);
    }

    /// <summary>
    /// Fans out from points[0] and returns the first cross product longer than 0.0001, normalised.
    /// For (0,0,0),(1,0,0),(2,0,0),(2,1,0), the first pair is collinear and gives zero; the next
    /// gives (0,0,2), returned as (0,0,1). The direction follows the point winding. Fewer than
    /// three points, or all collinear, throws.
    /// </summary>
    private static XYZ FindPolygonNormal(IReadOnlyList<XYZ> points, int faceIndex)
    {
        for (var index = 1; index < points.Count - 1; index++)
        {
            var normal = (points[index] - points[0]).CrossProduct(points[index + 1] - points[0]);
            if (normal.GetLength() > 0.0001)
                return normal.Normalize();
        }
        throw new InvalidOperationException($"faces[{faceIndex}] is degenerate.");
    }

    /// <summary>
    /// The round-trip "R" format keeps keys exact, so points that differ by any amount get
    /// different keys.
    /// </summary>
    private static string PointKey(XYZ point) => $"{point.X:R}|{point.Y:R}|{point.Z:R}";

    /// <summary>
    /// Endpoints are put in ordinal key order, so an edge gets the same key in either direction.
    /// </summary>
    private static string EdgeKey(XYZ first, XYZ second)
    {
        var a = PointKey(first);
        var b = PointKey(second);
        return string.CompareOrdinal(a, b) <= 0 ? $"{a}::{b}" : $"{b}::{a}";
    }

    /// <summary>
    /// Returns the endpoint whose key sorts first, matching the first half of EdgeKey.
    /// </summary>
    private static XYZ EdgeStart(XYZ first, XYZ second) =>
        string.CompareOrdinal(PointKey(first), PointKey(second)) <= 0 ? first : second;

    /// <summary>
    /// The 0.0001 tolerance is in whatever units the points carry.
    /// </summary>
    private static bool SamePoint(XYZ first, XYZ second) => first.DistanceTo(second) <= 0.0001;

    /// <summary>
    /// Each of 1 to 500 segments must be [x1,y1,x2,y2], finite and within 1000000. A segment is
    /// rejected as degenerate when both coordinate differences are under 0.0001. The label only
    /// appears in the error message, and whether segments connect is not checked.
    /// </summary>
    private static double[][] ReadBoundarySegments(JsonElement args, string label)
    {
        if (!args.TryGetProperty("segments", out var rawSegments) ||
            rawSegments.ValueKind != JsonValueKind.Array ||
            rawSegments.GetArrayLength() is < 1 or > 500)
            throw new InvalidOperationException(
                $"segments must contain 1 to 500 {label} line segments.");

        return rawSegments.EnumerateArray().Select((segment, index) =>
        {
            if (segment.ValueKind != JsonValueKind.Array || segment.GetArrayLength() != 4)
                throw new InvalidOperationException(
                    $"segments[{index}] must contain x1,y1,x2,y2.");
            var values = segment.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) ||
                                    Math.Abs(value) > 1_000_000.0))
                throw new InvalidOperationException(
                    $"segments[{index}] is outside the allowed finite range.");
            if (Math.Abs(values[0] - values[2]) < 0.0001 &&
                Math.Abs(values[1] - values[3]) < 0.0001)
                throw new InvalidOperationException($"segments[{index}] is degenerate.");
            return values;
        }).ToArray();
    }

    /// <summary>
    /// Reads 1 to 100 boundaries of 3 to 200 line or arc objects each into CurveLoops. Errors from
    /// the Revit curve constructors or from Append pass through unchanged.
    /// </summary>
    private static CurveLoop[] ReadCurvedBoundaries(JsonElement args)
    {
        if (!args.TryGetProperty("boundaries", out var rawBoundaries) ||
            rawBoundaries.ValueKind != JsonValueKind.Array ||
            rawBoundaries.GetArrayLength() is < 1 or > 100)
            throw new InvalidOperationException(
                "boundaries must contain 1 to 100 curved boundaries.");

        return rawBoundaries.EnumerateArray().Select((rawBoundary, boundaryIndex) =>
        {
            if (rawBoundary.ValueKind != JsonValueKind.Array ||
                rawBoundary.GetArrayLength() is < 3 or > 200)
                throw new InvalidOperationException(
                    $"boundaries[{boundaryIndex}] must contain 3 to 200 curve segments.");
            var loop = new CurveLoop();
            foreach (var (segment, index) in rawBoundary.EnumerateArray()
                         .Select((segment, index) => (segment, index)))
            {
                if (segment.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException(
                        $"boundaries[{boundaryIndex}][{index}] must be a line or arc object.");
                // A missing kind gives null, which falls to the error case; matching is
                // case-insensitive, so "LINE" is accepted.
                var kind = segment.TryGetProperty("kind", out var kindValue)
                    ? kindValue.GetString()?.ToLowerInvariant()
                    : null;
                Curve curve = kind switch
                {
                    "line" => Line.CreateBound(ReadPoint(segment, "start"), ReadPoint(segment, "end")),
                    "arc" => Arc.Create(
                        ReadPoint(segment, "start"), ReadPoint(segment, "end"),
                        ReadPoint(segment, "through")),
                    _ => throw new InvalidOperationException(
                        $"boundaries[{boundaryIndex}][{index}].kind must be line or arc.")
                };
                // The length check rejects curves shorter than 0.0001 or longer than 1000000 after
                // construction, including arcs whose through point makes them too long.
                if (curve.Length < 0.0001 || curve.Length > 1_000_000.0)
                    throw new InvalidOperationException(
                        $"boundaries[{boundaryIndex}][{index}] has an invalid length.");
                loop.Append(curve);
            }
            return loop;
        }).ToArray();
    }
}
