/*
 * Validates JSON arguments and places Revit family instances in batches: doors or windows hosted
 * in one wall, free-standing instances at points on a level, and one or many adaptive components.
 * It also resolves and lists .rfa files in a single library directory. Each placement method
 * checks names, counts and coordinates before it opens a transaction. It then picks the first
 * loaded FamilySymbol whose family name (and type name, if given) matches without regard to case,
 * and activates it if needed. All elements are created between StartCapturingFailures and
 * CommitOrExplain on one transaction, and the method returns an anonymous object of the new
 * element ids. Both family-file methods take their root from the AI_FORUM_REVIT_FAMILY_ROOT
 * environment variable and skip or reject files larger than CacheByteLimit.
 */
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Buffers;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using View = Autodesk.Revit.DB.View;
using Wall = Autodesk.Revit.DB.Wall;

namespace CybeLio.RevitMcpBridge;

// Runs on Revit's UI thread. No Revit API should be called on the socket thread.
internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Places 1 to 200 instances of one door or window type into a single host wall, all on the
    /// same level, with an optional rotation for each placement.
    /// </summary>
    private static object PlaceHostedFamilyInstances(Document document, JsonElement args)
    {
        var familyName = args.GetProperty("familyName").GetString()
            ?? throw new InvalidOperationException("familyName is required.");
        string? symbolName = args.TryGetProperty("typeName", out var symbolElement)
            ? symbolElement.GetString() : null;
        // The category is lowercased, so "Doors" or "WINDOWS" pass the check below; a JSON null
        // becomes a null category and fails that check.
        var category = args.GetProperty("category").GetString()?.ToLowerInvariant();
        // A missing typeName passes here because a null Length compared with 200 is false; it then
        // means "any type of the family".
        if (familyName.Length is < 1 or > 200 || symbolName?.Length > 200)
            throw new InvalidOperationException("Family/type name is outside the allowed length.");
        if (category != "doors" && category != "windows")
            throw new InvalidOperationException("category must be doors or windows.");
        if (!args.TryGetProperty("placements", out var placements) ||
            placements.ValueKind != JsonValueKind.Array ||
            placements.GetArrayLength() is < 1 or > 200)
            throw new InvalidOperationException("placements must contain 1 to 200 hosted family placements.");

        // GetInt64 throws if the id is not a JSON integer, and GetProperty throws if the key is
        // absent, so both ids are required.
        var wallId = args.GetProperty("hostWallId").GetInt64();
        var levelId = args.GetProperty("levelId").GetInt64();
        var wall = document.GetElement(new ElementId(wallId)) as Wall
            ?? throw new InvalidOperationException("hostWallId must reference a Revit wall.");
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        // Filtering by category means a family with the same name in another category is never
        // chosen for a hosted door or window.
        var builtInCategory = category == "doors" ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .OfCategory(builtInCategory)
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate =>
                string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) &&
                (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException(
                "No matching loaded door/window family type was found in the active project.");
        // Every placement is parsed and range-checked before the transaction exists, so one bad
        // entry rejects the whole call with no model change; ToArray forces this to happen now
        // rather than lazily.
        var parsed = placements.EnumerateArray().Select((rawPlacement, index) =>
        {
            if (rawPlacement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException($"placements[{index}] must be an object.");
            double x = rawPlacement.GetProperty("x").GetDouble();
            double y = rawPlacement.GetProperty("y").GetDouble();
            double z = rawPlacement.GetProperty("z").GetDouble();
            // rotationDegrees is optional and defaults to 0, which the rotation step below skips.
            double rotation = rawPlacement.TryGetProperty("rotationDegrees", out var rotationValue)
                ? rotationValue.GetDouble() : 0;
            // Each coordinate and the rotation must be finite and within ±1,000,000, so for
            // example a rotation of 1,000,001 or a NaN x is rejected with the placement index.
            if (new[] { x, y, z, rotation }.Any(value =>
                    double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException($"placements[{index}] coordinates or rotation are outside the allowed finite range.");
            return (Origin: new XYZ(x, y, z), RotationDegrees: rotation);
        }).ToArray();

        using var transaction = new Transaction(
            document, "AI Forum MCP: place hosted family instances");
        StartCapturingFailures(transaction);
        // An inactive symbol is activated and the document regenerated before any instance is
        // created from it.
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        // ToArray runs the creation inside the transaction before CommitOrExplain; a lazy Select
        // would instead run when the result reads instances, once for the ids and again for the
        // count.
        var instances = parsed.Select(placement =>
        {
            // If Revit returns null or throws for any placement, the exception leaves this method
            // before CommitOrExplain, and the using-scoped transaction is disposed with the
            // earlier instances uncommitted.
            var instance = document.Create.NewFamilyInstance(placement.Origin, symbol, wall, level,
                StructuralType.NonStructural) ??
                throw new InvalidOperationException("Revit could not host one of the family instances in the selected wall.");
            // Rotations smaller than one millionth of a degree are treated as zero and skipped.
            if (Math.Abs(placement.RotationDegrees) > 0.000001)
            {
                // The axis is vertical through the insertion point, and degrees are converted to
                // radians, so 90 becomes π/2 ≈ 1.5708.
                var axis = Line.CreateBound(placement.Origin, placement.Origin + XYZ.BasisZ);
                ElementTransformUtils.RotateElement(document, instance.Id, axis,
                    placement.RotationDegrees * Math.PI / 180);
            }
            return instance;
        }).ToArray();
        CommitOrExplain(transaction);
        // The names are read back from the chosen symbol, so they show its actual spelling and
        // case, which may differ from the request.
        return new
        {
            placedInstanceIds = instances.Select(instance => instance.Id.Value).ToArray(),
            placedCount = instances.Length,
            familyName = symbol.Family?.Name,
            typeName = symbol.Name,
            category,
            hostWallId = wall.Id.Value,
            levelId = level.Id.Value
        };
    }

    /// <summary>
    /// Places 1 to 500 unhosted instances of one family type at explicit points on a level, with no
    /// category restriction.
    /// </summary>
    private static object PlaceFamilyInstances(Document document, JsonElement args)
    {
        var familyName = args.GetProperty("familyName").GetString()
            ?? throw new InvalidOperationException("familyName is required.");
        string? symbolName = args.TryGetProperty("typeName", out var symbolElement)
            ? symbolElement.GetString() : null;
        if (familyName.Length is < 1 or > 200 || symbolName?.Length > 200)
            throw new InvalidOperationException("Family/type name is outside the allowed length.");
        // A missing "points" key leaves a default JsonElement whose ValueKind is Undefined, so the
        // array check below reports it instead of throwing.
        var pointsElement = args.TryGetProperty("points", out var element) ? element : default;
        if (pointsElement.ValueKind != JsonValueKind.Array || pointsElement.GetArrayLength() is < 1 or > 500)
            throw new InvalidOperationException("points must contain 1 to 500 xyz points.");
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var points = pointsElement.EnumerateArray().Select((point, index) =>
        {
            // Each point must be a three-number array [x, y, z]; GetDouble throws on any
            // non-numeric item.
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw new InvalidOperationException($"points[{index}] must contain x,y,z.");
            var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException($"points[{index}] is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }).ToArray();
        // Unlike the hosted placement, this search is not narrowed by category, so the first type
        // found whose family name matches in any category is used.
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate =>
                string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) &&
                (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loadable family type was found in the active project.");
        using var transaction = new Transaction(
            document, "AI Forum MCP: place family instances");
        StartCapturingFailures(transaction);
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        // Uses the level-based overload with no host; ToArray makes all instances exist before the
        // commit, for the same reason as in the hosted method.
        var instances = points.Select(point => document.Create.NewFamilyInstance(
            point, symbol, level, StructuralType.NonStructural)).ToArray();
        CommitOrExplain(transaction);
        return new { placedFamilyName = symbol.Family?.Name, placedTypeName = symbol.Name, levelId = level.Id.Value,
            placedCount = instances.Length, placedInstanceIds = instances.Select(instance => instance.Id.Value).ToArray() };
    }

    /// <summary>
    /// Creates one adaptive component and moves its placement points to the supplied coordinates,
    /// which must match the family's point count exactly.
    /// </summary>
    private static object PlaceAdaptiveComponent(Document document, JsonElement args)
    {
        var familyName = args.GetProperty("familyName").GetString()
            ?? throw new InvalidOperationException("familyName is required.");
        string? symbolName = args.TryGetProperty("typeName", out var symbolElement)
            ? symbolElement.GetString() : null;
        if (familyName.Length is < 1 or > 200 || symbolName?.Length > 200)
            throw new InvalidOperationException("Family/type name is outside the allowed range.");
        var pointsElement = args.TryGetProperty("points", out var element) ? element : default;
        if (pointsElement.ValueKind != JsonValueKind.Array ||
            pointsElement.GetArrayLength() is < 1 or > 100)
            throw new InvalidOperationException("points must contain 1 to 100 adaptive placement points.");
        var points = pointsElement.EnumerateArray().Select((point, index) =>
        {
            if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 3)
                throw new InvalidOperationException($"points[{index}] must contain x,y,z.");
            var values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                throw new InvalidOperationException($"points[{index}] is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }).ToArray();
        // Only adaptive family types are considered, so a non-adaptive family with the same name
        // is never chosen here.
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate =>
                AdaptiveComponentInstanceUtils.IsAdaptiveFamilySymbol(candidate) &&
                string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) &&
                (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loaded adaptive family type was found in the active project.");
        using var transaction = new Transaction(
            document, "AI Forum MCP: place adaptive component");
        StartCapturingFailures(transaction);
        // Regeneration happens only when the symbol had to be activated, unlike the two methods
        // above, which always regenerate.
        if (!symbol.IsActive)
        {
            symbol.Activate();
            document.Regenerate();
        }
        // The instance must be created first, because its placement point ids are the only source
        // of how many points the family needs.
        var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(document, symbol);
        var pointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance).ToArray();
        // For example, a family with 4 placement points given 3 points throws "requires exactly 4
        // ... but 3 were supplied" after creation, so CommitOrExplain is never reached.
        if (pointIds.Length != points.Length)
            throw new InvalidOperationException(
                $"Adaptive family requires exactly {pointIds.Length} placement points, but {points.Length} were supplied.");
        // Points are matched by position: points[0] goes to the first id returned by the
        // placement-point query, points[1] to the second, and so on.
        for (int index = 0; index < pointIds.Length; index++)
        {
            var reference = document.GetElement(pointIds[index]) as ReferencePoint
                ?? throw new InvalidOperationException(
                    $"Adaptive placement point {pointIds[index].Value} was not found.");
            // Setting Position on the ReferencePoint moves that adaptive placement point to the
            // requested coordinate.
            reference.Position = points[index];
        }
        CommitOrExplain(transaction);
        return new { placedInstanceId = instance.Id.Value, placedFamilyName = symbol.Family?.Name,
            placedTypeName = symbol.Name, placedPointElementRefIds = pointIds.Select(id => id.Value).ToArray(),
            placedPointCount = pointIds.Length };
    }

    /// <summary>
    /// Creates one adaptive component for each point set, up to 100 sets of up to 100 points, all
    /// of one type and inside a single transaction.
    /// </summary>
    private static object PlaceAdaptiveComponents(Document document, JsonElement args)
    {
        var familyName = args.GetProperty("familyName").GetString()
            ?? throw new InvalidOperationException("familyName is required.");
        string? symbolName = args.TryGetProperty("typeName", out var symbolElement)
            ? symbolElement.GetString() : null;
        if (familyName.Length is < 1 or > 200 || symbolName?.Length > 200)
            throw new InvalidOperationException("Family/type name is outside the allowed range.");
        if (!args.TryGetProperty("placements", out var placements) ||
            placements.ValueKind != JsonValueKind.Array ||
            placements.GetArrayLength() is < 1 or > 100)
            throw new InvalidOperationException("placements must contain 1 to 100 adaptive component point sets.");
        // Parse before looking up/creating elements. A malformed later set must
        // reject the whole MCP call, not leave earlier sets as modeless instances.
        var parsedPlacements = placements.EnumerateArray().Select((rawPlacement, placementIndex) =>
        {
            // This only bounds each set to 1 to 100 points; the exact count the family needs is
            // checked after each instance is created, and sets may differ in length.
            if (rawPlacement.ValueKind != JsonValueKind.Array || rawPlacement.GetArrayLength() is < 1 or > 100)
                throw new InvalidOperationException($"placements[{placementIndex}] must contain 1 to 100 points.");
            return rawPlacement.EnumerateArray().Select((rawPoint, pointIndex) =>
            {
                if (rawPoint.ValueKind != JsonValueKind.Array || rawPoint.GetArrayLength() != 3)
                    throw new InvalidOperationException($"placements[{placementIndex}][{pointIndex}] must contain x,y,z.");
                var values = rawPoint.EnumerateArray().Select(item => item.GetDouble()).ToArray();
                if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
                    throw new InvalidOperationException($"placements[{placementIndex}][{pointIndex}] is outside the allowed finite range.");
                return new XYZ(values[0], values[1], values[2]);
            }).ToArray();
        }).ToArray();
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate =>
                AdaptiveComponentInstanceUtils.IsAdaptiveFamilySymbol(candidate) &&
                string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase) &&
                (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loaded adaptive family type was found in the active project.");
        using var transaction = new Transaction(
            document, "AI Forum MCP: place adaptive components");
        StartCapturingFailures(transaction);
        if (!symbol.IsActive)
        {
            symbol.Activate();
            document.Regenerate();
        }
        // Each set gets its own instance, and a count mismatch in any set throws before commit, so
        // no set in the call is committed; ToArray keeps creation inside the transaction.
        var instances = parsedPlacements.Select(points =>
        {
            var instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(document, symbol);
            var pointIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance).ToArray();
            if (pointIds.Length != points.Length)
                throw new InvalidOperationException(
                    $"Adaptive family requires exactly {pointIds.Length} placement points, but {points.Length} were supplied.");
            for (int index = 0; index < pointIds.Length; index++)
            {
                var reference = document.GetElement(pointIds[index]) as ReferencePoint
                    ?? throw new InvalidOperationException(
                        $"Adaptive placement point {pointIds[index].Value} was not found.");
                reference.Position = points[index];
            }
            // The per-instance record lists that instance's placement point ids in the order the
            // points were assigned.
            return new { placedInstanceId = instance.Id.Value,
                placedPointElementRefIds = pointIds.Select(id => id.Value).ToArray(),
                placedPointCount = pointIds.Length };
        }).ToArray();
        CommitOrExplain(transaction);
        return new { placedFamilyName = symbol.Family?.Name, placedTypeName = symbol.Name,
            placedCount = instances.Length, instances };
    }

    // Family loading is intentionally restricted to one configured directory.
    private static string ResolveApprovedFamilyPath(JsonElement args)
    {
        // The root is read from the environment on every call; a missing or blank value stops
        // family loading before any argument is inspected.
        string? configuredRoot = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_FAMILY_ROOT");
        if (string.IsNullOrWhiteSpace(configuredRoot))
            throw new InvalidOperationException(
                "Set AI_FORUM_REVIT_FAMILY_ROOT to an approved family library before using family loading.");
        // GetFullPath turns a relative root into an absolute one against the current directory, so
        // later comparisons use a normalized path.
        string root = Path.GetFullPath(configuredRoot);
        if (!Directory.Exists(root))
            throw new InvalidOperationException("AI_FORUM_REVIT_FAMILY_ROOT does not exist.");
        string fileName = args.GetProperty("fileName").GetString() ?? string.Empty;
        // Comparing Path.GetFileName with the input rejects any directory part, for example
        // "sub/a.rfa" yields "a.rfa" and fails; invalid file-name characters and any extension
        // other than .rfa are also rejected.
        if (string.IsNullOrWhiteSpace(fileName) ||
            fileName.Length > 200 ||
            Path.GetFileName(fileName) != fileName ||
            fileName.Any(Path.GetInvalidFileNameChars().Contains) ||
            !fileName.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "fileName must be a single .rfa file name without path segments.");
        }

        // As a second containment check, the resolved file's path relative to the root must not
        // begin with ".." or be rooted, which would mean it lies outside the root.
        string candidate = Path.GetFullPath(Path.Combine(root, fileName));
        string relative = Path.GetRelativePath(root, candidate);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidOperationException("Family path escapes the approved family root.");

        // Files over CacheByteLimit are rejected here, and the listing below hides them, so every
        // listed file can also be resolved.
        var info = new FileInfo(candidate);
        if (!info.Exists)
            throw new InvalidOperationException("The approved family file was not found.");
        if (info.Length > CacheByteLimit)
            throw new InvalidOperationException("Family file exceeds the 64 MB approved limit.");
        // Returns the full normalized path of an existing .rfa file directly inside the root.
        return candidate;
    }

    /// <summary>
    /// Lists .rfa files at the top level of the configured root by name and size, for callers
    /// choosing a fileName to load.
    /// </summary>
    private static object ListApprovedFamilyFiles(JsonElement args)
    {
        string? configuredRoot = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_FAMILY_ROOT");
        if (string.IsNullOrWhiteSpace(configuredRoot))
            throw new InvalidOperationException(
                "Set AI_FORUM_REVIT_FAMILY_ROOT to an approved family library first.");
        string root = Path.GetFullPath(configuredRoot);
        if (!Directory.Exists(root))
            throw new InvalidOperationException("AI_FORUM_REVIT_FAMILY_ROOT does not exist.");

        // Only top-level RFA names are returned; callers cannot supply or
        // retrieve paths outside the configured approved library directory.
        var limit = args.TryGetProperty("limit", out var limitElement) && limitElement.TryGetInt32(out var requested)
            ? Math.Clamp(requested, 1, 200) : 50;
        // Oversized files are dropped, names are sorted without regard to case, and one extra file
        // beyond the limit is kept only to detect truncation.
        var all = Directory.EnumerateFiles(root, "*.rfa", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path)).Where(info => info.Length <= CacheByteLimit)
            .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase).Take(limit + 1).ToArray();
        // With limit 50 and 51 or more eligible files, all holds 51 entries, 50 are returned and
        // truncated is true.
        var visible = all.Take(limit).ToArray();
        // The normalized root is returned with the list, so callers see which directory the names
        // refer to.
        return new { root,
            files = visible.Select(info => new { fileName = info.Name, sizeBytes = info.Length }).ToArray(),
            limit, truncated = all.Length > limit };
    }
}
