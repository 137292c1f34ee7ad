/*
 * Creates openings in Revit hosts from JSON arguments: a rectangular cut in a wall defined by two
 * corner points, or a cut in a floor, ceiling or roof defined by a closed point profile. Each
 * method checks ids and geometry first. It then makes the opening inside one transaction, set up
 * with StartCapturingFailures and finished with CommitOrExplain, and returns an anonymous summary
 * with the new id.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler
{
    private static object CreateWallOpening(Document document, JsonElement args)
    {
        // GetInt64 throws if wallId is missing or not an integer; the `as Wall` cast gives an
        // element of any other category the same error as a missing one.
        var wallId = args.GetProperty("wallId").GetInt64();
        var wall = document.GetElement(new ElementId(wallId)) as Wall
            ?? throw new InvalidOperationException("wallId must reference an existing Revit wall.");

        // Local helper used for both corners: a point must be a JSON array of exactly three
        // numbers, each finite and no larger than one million in magnitude, before it becomes an
        // XYZ.
        XYZ Point(JsonElement parent, string key)
        {
            var rawPoint = parent.GetProperty(key);
            if (rawPoint.ValueKind != JsonValueKind.Array || rawPoint.GetArrayLength() != 3)
            {
                throw new InvalidOperationException(key + " must contain three numbers.");
            }

            var coordinates = rawPoint.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (coordinates.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1000000))
            {
                throw new InvalidOperationException(key + " is outside the allowed finite range.");
            }
            return new XYZ(coordinates[0], coordinates[1], coordinates[2]);
        }

        var start = Point(args, "start");
        var end = Point(args, "end");
        // Corners closer than 0.0001 count as one point and are refused; any other pair is left
        // for NewOpening to accept or refuse.
        if (start.DistanceTo(end) < 0.0001)
        {
            throw new InvalidOperationException("start and end must define a non-degenerate opening.");
        }

        using var transaction = new Transaction(document, "AI Forum MCP: create wall opening");
        StartCapturingFailures(transaction);
        var opening = document.Create.NewOpening(
            wall,
            start,
            end);
        // A null result throws before CommitOrExplain, so the `using` disposal of the
        // still-started transaction discards its changes.
        if (opening is null)
        {
            throw new InvalidOperationException("Revit could not create the wall opening; confirm both points lie on a valid wall opening rectangle.");
        }
        CommitOrExplain(transaction);

        return new
        {
            id = opening.Id.Value,
            wallId = wall.Id.Value,
            start = new[] { start.X, start.Y, start.Z },
            end = new[] { end.X, end.Y, end.Z }
        };
    }

    private static object CreateHostOpening(Document document, JsonElement args)
    {
        var hostId = args.GetProperty("hostId").GetInt64();
        var host = document.GetElement(new ElementId(hostId)) ?? throw new InvalidOperationException("hostId must reference an existing Revit element.");
        // The pattern accepts Floor, Ceiling and RoofBase elements and their subclasses; every
        // other element is refused here.
        if (host is not Floor and not Ceiling and not RoofBase)
        {
            throw new InvalidOperationException("hostId must reference a floor, ceiling or roof element.");
        }

        var boundary = ReadBoundary(args);
        // Only a JSON true turns perpendicularFace on; a missing property, false, or any other
        // value kind leaves it false.
        var perpendicularFace = args.TryGetProperty("perpendicularFace", out var perpendicularProperty) &&
                                perpendicularProperty.ValueKind == JsonValueKind.True;
        using var transaction = new Transaction(document, "AI Forum MCP: create host opening");
        StartCapturingFailures(transaction);
        var profile = new CurveArray();
        for (var index = 0; index < boundary.Length; index++)
        {
            // The modulo wraps the last edge back to the first point and closes the loop: with
            // four points the edges run 0 to 1, 1 to 2, 2 to 3 and 3 to 0.
            profile.Append(Line.CreateBound(boundary[index], boundary[(index + 1) % boundary.Length]));
        }
        var opening = document.Create.NewOpening(host, profile, perpendicularFace);
        if (opening is null)
        {
            throw new InvalidOperationException("Revit could not create the host opening; confirm the closed profile intersects the selected host.");
        }
        CommitOrExplain(transaction);

        return new
        {
            id = opening.Id.Value,
            hostId = host.Id.Value,
            boundaryPointCount = boundary.Length,
            perpendicularFace
        };
    }
}
