/*
 * Turns JSON tool arguments into Revit model edits: placing a structural column, saving the active
 * document, combining the solids of two elements into a DirectShape, and creating rooms, spaces
 * and areas one at a time or in batches. Each editing handler reads and range-checks its arguments
 * and resolves the level or view before opening a Transaction. It then calls
 * StartCapturingFailures on that transaction, makes its changes, and ends through CommitOrExplain,
 * or through a rollback for a boolean dry run. Bad input is reported as InvalidOperationException,
 * and each handler returns an anonymous object describing what it created or saved.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Finds the column type by matching the family name, and the type name when one is given,
    /// without regard to case. It places one instance at the point on the level and, if asked,
    /// turns it about a vertical axis through that point.
    /// </summary>
    private static object PlaceStructuralColumn(Document document, JsonElement args)
    {
        var familyName = args.GetProperty("familyName").GetString()
            ?? throw new InvalidOperationException("familyName is required.");
        var symbolName = args.TryGetProperty("typeName", out var rawSymbol) ? rawSymbol.GetString() : null;
        // An empty family name is rejected, but a type name is only capped at 200 characters. An
        // explicit empty typeName is not null, so it must then equal a type's name.
        if (familyName.Length is < 1 or > 200 || (symbolName != null && symbolName.Length > 200))
            throw new InvalidOperationException("Family/type name is outside the allowed length.");
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");

        var x = args.GetProperty("x").GetDouble();
        var y = args.GetProperty("y").GetDouble();
        // When z is omitted, the base point takes the level's own elevation, so the column starts
        // on that level.
        var z = args.TryGetProperty("z", out var rawZ) ? rawZ.GetDouble() : level.Elevation;
        var rotation = args.TryGetProperty("rotationDegrees", out var rawRotation) ? rawRotation.GetDouble() : 0.0;
        // All four values share one bound: rotationDegrees 720 passes, while x = 1000001, NaN or
        // infinity fails before anything is touched.
        if (new[] { x, y, z, rotation }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1000000))
            throw new InvalidOperationException("Column placement coordinates or rotation are outside the allowed finite range.");

        // Without typeName, the first structural-column type of the named family that the
        // collector yields is used. Which type that is depends on collector order when the family
        // has several types.
        var symbol = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_StructuralColumns).Cast<FamilySymbol>()
            .FirstOrDefault(candidate => string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase)
                                         && (symbolName == null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loaded structural column family type was found in the active project.");

        using var transaction = new Transaction(document, "AI Forum MCP: place structural column");
        StartCapturingFailures(transaction);
        // A family type must be active before instances of it can be placed. Activating changes
        // the document, so it has to happen inside the started transaction, and Regenerate follows
        // so the activation takes effect before placement.
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        var point = new XYZ(x, y, z);
        var column = document.Create.NewFamilyInstance(point, symbol, level, StructuralType.Column)
            ?? throw new InvalidOperationException("Revit could not create the structural column from this family type and level.");
        // Values within 1e-6 of zero skip the rotation call entirely. The angle is converted from
        // degrees to radians, so 90 becomes π/2 about the line from the point to one unit above
        // it.
        if (Math.Abs(rotation) > 0.000001)
        {
            var axis = Line.CreateBound(point, point + XYZ.BasisZ);
            ElementTransformUtils.RotateElement(document, column.Id, axis, rotation * Math.PI / 180.0);
        }
        // The x, y, z and rotation in the reply echo the inputs rather than being read back from
        // the placed column.
        CommitOrExplain(transaction);
        return new
        {
            elementId = column.Id.Value,
            familyName = symbol.Family?.Name,
            symbolName = symbol.Name,
            levelId = level.Id.Value,
            x, y, z,
            rotationDegrees = rotation
        };
    }

    /// <summary>
    /// Saves the active document in place. Its checks run in order: a read-only document, then a
    /// never-saved one with no path, then one whose transaction is still open. Save is reached only
    /// when all three pass.
    /// </summary>
    private static object SaveDocument(Document document)
    {
        if (document.IsReadOnly || document.IsReadOnlyFile)
            throw new InvalidOperationException("The active document is read-only and cannot be saved.");
        if (string.IsNullOrWhiteSpace(document.PathName))
            throw new InvalidOperationException("The active document has never been saved; save it once in Revit to choose its file.");
        // IsModifiable is true while a transaction is open on the document, and saving in that
        // state is refused here.
        if (document.IsModifiable)
            throw new InvalidOperationException("A transaction is still open; try again when Revit is idle.");
        document.Save();
        return new
        {
            saved = true,
            title = document.Title,
            pathName = document.PathName,
            isWorkshared = document.IsWorkshared,
            saveAsCloudModel = false
        };
    }

    /// <summary>
    /// Computes union, difference or intersection of the largest solid of each of two elements.
    /// Unless the call is a dry run, it stores the result as a new DirectShape in the chosen
    /// category.
    /// </summary>
    private static object BooleanSolidOperation(Document document, JsonElement args)
    {
        if (!args.TryGetProperty("elementIds", out var rawIds) || rawIds.ValueKind != JsonValueKind.Array || rawIds.GetArrayLength() != 2)
            throw new InvalidOperationException("elementIds must contain exactly two solid elements.");
        // Distinct drops repeats while keeping first-seen order, so [7, 7] ends with one id and is
        // rejected. For [7, 9], element 7 stays first, which matters for difference: the result is
        // 7's solid minus 9's.
        var referenceIds = rawIds.EnumerateArray().Select(item => item.GetInt64()).Distinct().ToArray();
        if (referenceIds.Length != 2) throw new InvalidOperationException("elementIds must reference two different elements.");
        // The operation text is lower-cased first, so "Union" and "UNION" both work, and
        // "intersection" is accepted as an alias of intersect.
        var operation = args.GetProperty("operation").GetString()?.ToLowerInvariant() switch
        {
            "union" => BooleanOperationsType.Union,
            "difference" => BooleanOperationsType.Difference,
            "intersect" or "intersection" => BooleanOperationsType.Intersect,
            _ => throw new InvalidOperationException("operation must be union, difference or intersect.")
        };
        var elements = referenceIds.Select(id => document.GetElement(new ElementId(id))
            ?? throw new InvalidOperationException($"Element {id} was not found.")).ToArray();
        // When ReadSolids yields several solids for an element, only the one with the greatest
        // volume takes part. An element with none stops the call, naming its id.
        var solids = elements.Select((element, index) => ReadSolids(element)
            .OrderByDescending(solid => solid.Volume).FirstOrDefault()
            ?? throw new InvalidOperationException($"Element {referenceIds[index]} has no readable solid geometry.")).ToArray();
        // The boolean geometry is computed before any transaction exists, so a failed or empty
        // result leaves the model unchanged.
        var result = BooleanOperationsUtils.ExecuteBooleanOperation(solids[0], solids[1], operation);
        if (result.Volume <= 1e-9) throw new InvalidOperationException("The boolean result has no measurable volume.");
        // Only a JSON true turns on dry run; a string "true" or any other value counts as false.
        var dryRun = args.TryGetProperty("dryRun", out var rawDryRun) && rawDryRun.ValueKind == JsonValueKind.True;
        // When categoryName is omitted, it defaults to OST_GenericModel. Only the exact spellings
        // OST_GenericModel and OST_Mass are accepted, and an explicit JSON null falls into the
        // rejecting branch.
        var categoryName = args.TryGetProperty("categoryName", out var rawCategory) ? rawCategory.GetString() : "OST_GenericModel";
        var category = categoryName switch
        {
            "OST_GenericModel" => BuiltInCategory.OST_GenericModel,
            "OST_Mass" => BuiltInCategory.OST_Mass,
            _ => throw new InvalidOperationException("categoryName must be OST_GenericModel or OST_Mass.")
        };
        using var transaction = new Transaction(document, "AI Forum MCP: boolean solid operation");
        StartCapturingFailures(transaction);
        var shape = DirectShape.CreateElement(document, new ElementId(category));
        shape.SetShape(new GeometryObject[] { result });
        // A non-empty name is cut to its first 200 characters, so a 250-character name keeps 200.
        if (args.TryGetProperty("name", out var rawName) && rawName.GetString() is { Length: > 0 } shapeName)
            shape.Name = shapeName[..Math.Min(shapeName.Length, 200)];
        // The id is read before the transaction ends. On a dry run the shape is rolled back and
        // the reply reports null instead of this id.
        var resultId = shape.Id.Value;
        if (dryRun) transaction.RollBack(); else CommitOrExplain(transaction);
        return new
        {
            resultElementId = dryRun ? (long?)null : resultId,
            committed = !dryRun,
            dryRun,
            operation = args.GetProperty("operation").GetString()?.ToLowerInvariant(),
            inputElementIds = referenceIds,
            category = category.ToString(),
            volume = result.Volume
        };
    }

    /// <summary>
    /// Places one room on the level at the plan point (x, y), then applies the name and number if
    /// given.
    /// </summary>
    private static object CreateRoom(Document document, JsonElement args)
    {
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var x = args.GetProperty("x").GetDouble();
        var y = args.GetProperty("y").GetDouble();
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) || Math.Abs(x) > 1_000_000 || Math.Abs(y) > 1_000_000)
            throw new InvalidOperationException("Room point is outside the allowed finite range.");
        var name = args.TryGetProperty("name", out var nameValue) ? nameValue.GetString() : null;
        var number = args.TryGetProperty("number", out var numberValue) ? numberValue.GetString() : null;
        // Names and numbers with a line break are rejected; a name may be up to 200 characters, a
        // number up to 50.
        if ((name != null && name.Length > 200) || (number != null && number.Length > 50) || name?.Contains('\n') == true || number?.Contains('\n') == true)
            throw new InvalidOperationException("Room name/number is outside the allowed range.");

        using var transaction = new Transaction(document, "AI Forum MCP: create room");
        StartCapturingFailures(transaction);
        var room = document.Create.NewRoom(level, new UV(x, y));
        // A name made only of spaces passes the checks above but is not applied, so the room keeps
        // the name Revit gave it; the number is handled the same way.
        if (!string.IsNullOrWhiteSpace(name))
            room.Name = name;
        if (!string.IsNullOrWhiteSpace(number))
            room.Number = number;
        CommitOrExplain(transaction);
        return new { elementId = room.Id.Value, name = room.Name, number = room.Number, levelId = level.Id.Value, point = new[] { x, y } };
    }

    /// <summary>
    /// Creates every room from the placement list inside one shared transaction, so the whole batch
    /// commits together. Here a name or number is applied whenever it is not null, unlike the
    /// single-room handler, which skips blank values.
    /// </summary>
    private static object CreateRooms(Document document, JsonElement args)
    {
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var placements = ReadSpatialPlacements(args, "room");
        using var transaction = new Transaction(document, "AI Forum MCP: create rooms");
        StartCapturingFailures(transaction);
        // ToArray runs the lazy Select once, inside the open transaction and before commit.
        // Without it, the enumerations in the reply would call NewRoom again after the commit.
        var rooms = placements.Select(placement =>
        {
            var room = document.Create.NewRoom(level, new UV(placement.X, placement.Y));
            if (placement.Name != null) room.Name = placement.Name;
            if (placement.Number != null) room.Number = placement.Number;
            return room;
        }).ToArray();
        // An exception from any placement leaves the Select before this point, so the using
        // disposes the transaction uncommitted and none of the batch is kept.
        CommitOrExplain(transaction);
        return new
        {
            elementIds = rooms.Select(room => room.Id.Value).ToArray(),
            createdCount = rooms.Length,
            levelId = level.Id.Value,
            elements = rooms.Select(room => new { elementId = room.Id.Value, name = room.Name, number = room.Number })
                .ToArray()
        };
    }

    /// <summary>
    /// Same flow as single-room creation, but it makes an MEP space and checks the result of
    /// NewSpace for null inside the transaction.
    /// </summary>
    private static object CreateSpace(Document document, JsonElement args)
    {
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var x = args.GetProperty("x").GetDouble();
        var y = args.GetProperty("y").GetDouble();
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) || Math.Abs(x) > 1_000_000 || Math.Abs(y) > 1_000_000)
            throw new InvalidOperationException("Space point is outside the allowed finite range.");
        var name = args.TryGetProperty("name", out var nameValue) ? nameValue.GetString() : null;
        var number = args.TryGetProperty("number", out var numberValue) ? numberValue.GetString() : null;
        if ((name != null && name.Length > 200) || (number != null && number.Length > 50) || name?.Contains('\n') == true || number?.Contains('\n') == true)
            throw new InvalidOperationException("Space name/number is outside the allowed range.");

        using var transaction = new Transaction(document, "AI Forum MCP: create space");
        StartCapturingFailures(transaction);
        var space = document.Create.NewSpace(level, new UV(x, y))
            ?? throw new InvalidOperationException("Revit could not create the space. Confirm the document has a phase and the point is in a valid MEP space region.");
        if (!string.IsNullOrWhiteSpace(name))
            space.Name = name;
        if (!string.IsNullOrWhiteSpace(number))
            space.Number = number;
        CommitOrExplain(transaction);
        return new { elementId = space.Id.Value, name = space.Name, number = space.Number, levelId = level.Id.Value, point = new[] { x, y } };
    }

    /// <summary>
    /// Batch form of space creation in one transaction. A single null from NewSpace throws, which
    /// abandons every space created so far in the batch.
    /// </summary>
    private static object CreateSpaces(Document document, JsonElement args)
    {
        var levelId = args.GetProperty("levelId").GetInt64();
        var level = document.GetElement(new ElementId(levelId)) as Level
            ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        var placements = ReadSpatialPlacements(args, "space");
        using var transaction = new Transaction(document, "AI Forum MCP: create spaces");
        StartCapturingFailures(transaction);
        var spaces = placements.Select(placement =>
        {
            var space = document.Create.NewSpace(level, new UV(placement.X, placement.Y))
                ?? throw new InvalidOperationException("Revit could not create one of the spaces. Confirm phase and MEP boundaries.");
            if (placement.Name != null) space.Name = placement.Name;
            if (placement.Number != null) space.Number = placement.Number;
            return space;
        }).ToArray();
        CommitOrExplain(transaction);
        return new
        {
            elementIds = spaces.Select(space => space.Id.Value).ToArray(),
            createdCount = spaces.Length,
            levelId = level.Id.Value,
            elements = spaces.Select(space => new { elementId = space.Id.Value, name = space.Name, number = space.Number }).ToArray()
        };
    }

    /// <summary>
    /// Creates one area in an area plan view at (x, y). The view must be a ViewPlan whose ViewType
    /// is AreaPlan; another plan type such as a floor plan is rejected by the second check.
    /// </summary>
    private static object CreateArea(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as ViewPlan
            ?? throw new InvalidOperationException("viewId must reference a Revit view plan.");
        if (view.ViewType != ViewType.AreaPlan)
            throw new InvalidOperationException("viewId must reference an area plan view.");
        var x = args.GetProperty("x").GetDouble();
        var y = args.GetProperty("y").GetDouble();
        if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) || Math.Abs(x) > 1_000_000 || Math.Abs(y) > 1_000_000)
            throw new InvalidOperationException("Area point is outside the allowed finite range.");
        var name = args.TryGetProperty("name", out var nameValue) ? nameValue.GetString() : null;
        var number = args.TryGetProperty("number", out var numberValue) ? numberValue.GetString() : null;
        if ((name != null && name.Length > 200) || (number != null && number.Length > 50) || name?.Contains('\n') == true || number?.Contains('\n') == true)
            throw new InvalidOperationException("Area name/number is outside the allowed range.");

        using var transaction = new Transaction(document, "AI Forum MCP: create area");
        StartCapturingFailures(transaction);
        var area = document.Create.NewArea(view, new UV(x, y))
            ?? throw new InvalidOperationException("Revit could not create the area. Confirm the area plan and boundary conditions are valid.");
        if (!string.IsNullOrWhiteSpace(name))
            area.Name = name;
        if (!string.IsNullOrWhiteSpace(number))
            area.Number = number;
        CommitOrExplain(transaction);
        return new { elementId = area.Id.Value, name = area.Name, number = area.Number, viewId = view.Id.Value, point = new[] { x, y } };
    }

    /// <summary>
    /// Batch form of area creation in one transaction on the given area plan. A null from any
    /// NewArea aborts the whole batch, and the reply reports the viewId instead of a level.
    /// </summary>
    private static object CreateAreas(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as ViewPlan
            ?? throw new InvalidOperationException("viewId must reference a Revit view plan.");
        if (view.ViewType != ViewType.AreaPlan)
            throw new InvalidOperationException("viewId must reference an area plan view.");
        var placements = ReadSpatialPlacements(args, "area");
        using var transaction = new Transaction(document, "AI Forum MCP: create areas");
        StartCapturingFailures(transaction);
        var areas = placements.Select(placement =>
        {
            var area = document.Create.NewArea(view, new UV(placement.X, placement.Y))
                ?? throw new InvalidOperationException("Revit could not create one of the areas. Confirm the area plan and boundary conditions.");
            if (placement.Name != null) area.Name = placement.Name;
            if (placement.Number != null) area.Number = placement.Number;
            return area;
        }).ToArray();
        CommitOrExplain(transaction);
        return new
        {
            elementIds = areas.Select(area => area.Id.Value).ToArray(),
            createdCount = areas.Length,
            viewId = view.Id.Value,
            elements = areas.Select(area => new { elementId = area.Id.Value, name = area.Name, number = area.Number })
                .ToArray()
        };
    }
}
