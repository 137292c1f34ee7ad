/*
 * Family-editing handlers for a Revit bridge. Each takes the active document plus JSON arguments
 * and returns an anonymous result object. Read-only handlers open or edit a family, collect sorted
 * metadata capped at 200 entries, and close the family document without saving. Mutating handlers
 * validate every input before opening the family, then change it inside a transaction. The change
 * is committed with CommitOrExplain and pushed back into the project with LoadFamily, or it is
 * rolled back when dryRun is set. The profile helpers turn JSON point arrays into validated loops,
 * and CreateFamilyExtrusion consumes them.
 */
using System.Reflection;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using System.Text.Json;
using System.IO;

namespace CybeLio.RevitMcpBridge {
  internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable {
    /// <summary>
    /// Opens the .rfa returned by ResolveApprovedFamilyPath as its own document, reads parameters
    /// and types, and closes it in finally without saving, so the result always reports mutated =
    /// false. The counts are the full collection sizes. The arrays are capped at 200 and types with
    /// blank names are dropped, so typeCount can exceed the listed types even when truncated is
    /// false.
    /// </summary>
    static object InspectApprovedFamilyFile(Document activeDocument, JsonElement args) {
      string path = ResolveApprovedFamilyPath(args);
      Document family = activeDocument.Application.OpenDocumentFile(path);
      try {
        FamilyManager manager = family.FamilyManager;
        // Sorting by name before Take(200) makes the same file return the same first 200 entries
        // on every call, whatever order the family manager yields.
        var parameters = manager.Parameters.Cast<FamilyParameter>()
          .OrderBy(parameter => parameter.Definition.Name, StringComparer.OrdinalIgnoreCase)
          .Take(200).Select(parameter => new {
            name = parameter.Definition.Name, storageType = parameter.StorageType.ToString(), isInstance = parameter.IsInstance, isReporting = parameter.IsReporting }).ToArray();
        string[] types = manager.Types.Cast<FamilyType>().Select(type => type.Name)
          .Where(name => !string.IsNullOrWhiteSpace(name)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
          .Take(200).ToArray();
        return new {
          fileName = Path.GetFileName(path), familyName = family.OwnerFamily?.Name, categoryName = family.OwnerFamily?.FamilyCategory?.Name,
          parameterCount = manager.Parameters.Size, parameters, typeCount = manager.Types.Size, types,
          truncated = manager.Parameters.Size > 200 || manager.Types.Size > 200, mutated = false
        };
      } finally { family.Close(false); }
    }

    static object LoadFamilySymbol(Document document, JsonElement args) {
      // Project-only and writable-only checks come first, so a bad document fails before the file
      // path is resolved or a transaction opens.
      if (document.IsFamilyDocument) throw new InvalidOperationException("Family symbols can only be loaded into a project document.");
      if (document.IsReadOnly || document.IsReadOnlyFile) throw new InvalidOperationException("The active project document is read-only.");
      string symbolName = args.GetProperty("symbolName").GetString()
        ?? throw new InvalidOperationException("symbolName is required.");
      // The name must be 1 to 200 characters and a single line. A 201-character name or "A\nB" is
      // rejected before any file access.
      if (symbolName.Length is < 1 or > 200 || symbolName.Contains('\n')) throw new InvalidOperationException("Invalid symbolName.");
      string path = ResolveApprovedFamilyPath(args);
      // Loading changes the project, so it runs in a transaction of its own.
      using Transaction t = new(document, "AI Forum MCP: load family symbol");
      // Failure capture is attached to the transaction before LoadFamilySymbol runs, so warnings
      // raised by the load are seen by CommitOrExplain.
      StartCapturingFailures(t);
      // The bool result and a null symbol are both treated as failure. A symbol name that the file
      // does not contain ends here with an exception, before CommitOrExplain is reached.
      if (!document.LoadFamilySymbol(path, symbolName, out FamilySymbol symbol) || symbol == null)
        throw new InvalidOperationException("Revit could not load the requested family type from the approved .rfa file.");
      CommitOrExplain(t);
      // symbolId uses ElementId.Value, so the caller gets the numeric id of the loaded type.
      return new { loaded = true, fileName = Path.GetFileName(path), familyName = symbol.Family?.Name, symbolName = symbol.Name,
        categoryName = symbol.Category?.Name, symbolId = symbol.Id.Value };
    }

    /// <summary>
    /// Finds a family loaded in the project by case-insensitive name and opens it with EditFamily.
    /// It summarises the family's parameters, types and current type, then closes the family copy
    /// in finally without saving, so the project is left unchanged.
    /// </summary>
    static object GetFamilyDocumentSummary(Document document, JsonElement args) {
      string? familyName = args.GetProperty("familyName").GetString();
      if (string.IsNullOrWhiteSpace(familyName) || familyName.Length > 200) throw new InvalidOperationException("familyName must be a non-empty name up to 200 characters.");
      // The first case-insensitive match wins. If two families differ only by case, only one of
      // them is reachable by this lookup.
      Family family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(item => string.Equals(item.Name, familyName, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("The requested family is not loaded in the active project.");
      if (!family.IsEditable) throw new InvalidOperationException("The requested family is not editable in the current document state.");
      // EditFamily opens a separate family document. It must be closed in finally even when a
      // later read throws.
      Document familyDocument = document.EditFamily(family);
      try {
        FamilyManager manager = familyDocument.FamilyManager;
        // Keep the read-only summary payload bounded, deterministic and metadata-only.
        var parameters = manager.Parameters.Cast<FamilyParameter>()
          .OrderBy(parameter => parameter.Definition.Name, StringComparer.OrdinalIgnoreCase)
          .Take(200).Select(parameter => new {
            name = parameter.Definition.Name, storageType = parameter.StorageType.ToString(), isInstance = parameter.IsInstance, isReporting = parameter.IsReporting }).ToArray();
        string[] types = manager.Types.Cast<FamilyType>().Select(type => type.Name)
          .Where(name => !string.IsNullOrWhiteSpace(name))
          .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
          .Take(200).ToArray();
        // path is the family document's PathName, which may be empty when the family is opened
        // from a project rather than from a file.
        return new { familyName = family.Name, title = familyDocument.Title, path = familyDocument.PathName,
          categoryName = family.FamilyCategory?.Name, currentTypeName = manager.CurrentType?.Name,
          parameterCount = manager.Parameters.Size, parameters, typeCount = manager.Types.Size,
          types, truncated = manager.Parameters.Size > 200 || manager.Types.Size > 200 };
      } finally { familyDocument.Close(false); }
    }

    /// <summary>
    /// Adds a solid extrusion to a family loaded in the project, then reloads the family over the
    /// project's copy. All JSON input is read and validated first, including outer loop, holes,
    /// height and offset. Hole loops may be reversed in place during validation, and those same
    /// lists are then used to build the profile. Values arrive in the family document's display
    /// length unit and are converted to internal units.
    /// </summary>
    static object CreateFamilyExtrusion(Document document, JsonElement args) {
      if (document.IsFamilyDocument) throw new InvalidOperationException("The active document must be a project document when loading an edited family.");
      string? familyName = args.GetProperty("familyName").GetString();
      if (string.IsNullOrWhiteSpace(familyName) || familyName.Length > 200) throw new InvalidOperationException("familyName must be a non-empty name up to 200 characters.");
      List<double[]> outerLoop = ReadFamilyProfilePoints(args);
      List<List<double[]>> holeLoops = ReadFamilyHoleProfiles(args);
      ValidateFamilyHoleLoops(outerLoop, holeLoops);
      double height = args.GetProperty("height").GetDouble();
      // A missing offset defaults to 0. dryRun is on only when it is the JSON literal true.
      double elevation = args.TryGetProperty("offset", out JsonElement rawElevation) ? rawElevation.GetDouble() : 0;
      bool dryRun = args.TryGetProperty("dryRun", out JsonElement rawDryRun) && rawDryRun.ValueKind == JsonValueKind.True;
      // height must lie in (0, 1000] display units, and offset in [-1000, 1000]. Both are checked
      // before the family is opened.
      if (!double.IsFinite(height) || height <= 0 || height > 1000) throw new InvalidOperationException("height must be finite and between 0 and 1000 display units.");
      if (!double.IsFinite(elevation) || Math.Abs(elevation) > 1000) throw new InvalidOperationException("offset must be finite and within +/-1000 display units.");
      Family family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
        .FirstOrDefault(item => string.Equals(item.Name, familyName, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("The requested family is not loaded in the active project.");
      if (!family.IsEditable) throw new InvalidOperationException("The requested family is not editable in the current document state.");
      Document familyDocument = document.EditFamily(family);
      try {
        CurveArrArray profile;
        // The display unit for length comes from the family document's unit settings. A user whose
        // family displays millimetres therefore passes millimetres.
        ForgeTypeId lengthUnit = familyDocument.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
        double elevationInternal = ToInternal(elevation);
        double ToInternal(double value) => UnitUtils.ConvertToInternalUnits(value, lengthUnit);
        // Each loop is closed by wrapping the index. Four points p0..p3 give the lines p0-p1,
        // p1-p2, p2-p3 and p3-p0. All points lie at the converted offset height.
        void AppendLoop(IReadOnlyList<double[]> loopPoints) {
          CurveArray loop = new();
          for (int index = 0; index < loopPoints.Count; index++) {
            double[] a = loopPoints[index], b = loopPoints[(index + 1) % loopPoints.Count];
            loop.Append(Line.CreateBound(new XYZ(ToInternal(a[0]), ToInternal(a[1]), elevationInternal), new XYZ(ToInternal(b[0]), ToInternal(b[1]), elevationInternal)));
          }
          profile.Append(loop);
        }
        // profile is assigned here, after the local function is declared and before its first
        // call. The outer loop is appended first and the holes follow it.
        profile = new();
        AppendLoop(outerLoop);
        foreach (List<double[]> holePoints in holeLoops) AppendLoop(holePoints);
        using Transaction t = new(familyDocument, "AI Forum MCP: create family extrusion");
        StartCapturingFailures(t);
        // The sketch plane has a +Z normal and passes through the offset height, matching the Z of
        // every profile point.
        SketchPlane plane = SketchPlane.Create(familyDocument, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, elevationInternal)));
        // The first argument makes the extrusion solid. The depth is the height converted to
        // internal units.
        Extrusion created = familyDocument.FamilyCreate.NewExtrusion(true, profile, plane, ToInternal(height));
        // dryRun still builds the extrusion, so Revit validates the geometry. It then rolls back
        // and skips the reload, and the finally block closes the family unsaved.
        if (dryRun) { t.RollBack(); return new { dryRun = true, mutated = false, familyName = family.Name, outerPointCount = outerLoop.Count, holeCount = holeLoops.Count, height, elevation }; }
        CommitOrExplain(t);
        // LoadFamily pushes the committed edit back into the project, overwriting the loaded
        // family; the family document (often without a file) is not saved.
        Family loaded = familyDocument.LoadFamily(document, new OverwriteFamilyLoadOptions()) ?? throw new InvalidOperationException("Revit did not reload the edited family.");
        return new { dryRun = false, mutated = true, familyName = loaded.Name, elementId = created.Id.Value, outerPointCount = outerLoop.Count, holeCount = holeLoops.Count, height, elevation };
      } finally { familyDocument.Close(false); }
    }

    /// <summary>
    /// Writes one value into the current type of a family loaded in the project, then reloads the
    /// family over the project's copy. Only String, Integer and Double storage types are handled.
    /// The raw JSON value is interpreted according to the parameter's storage type, and dryRun sets
    /// the value then rolls it back.
    /// </summary>
    static object SetFamilyParameter(Document document, JsonElement args) {
      if (document.IsFamilyDocument) throw new InvalidOperationException("The active document must be a project document when loading an edited family.");
      string? familyName = args.GetProperty("familyName").GetString();
      string? parameterName = args.GetProperty("parameterName").GetString();
      if (string.IsNullOrWhiteSpace(familyName) || familyName.Length > 200) throw new InvalidOperationException("familyName must be a non-empty name up to 200 characters.");
      if (string.IsNullOrWhiteSpace(parameterName) || parameterName.Length > 200) throw new InvalidOperationException("parameterName must be a non-empty name up to 200 characters.");
      // Objects, arrays and null are rejected up front. A string, number, true or false passes.
      if (!args.TryGetProperty("value", out JsonElement valueElement) || valueElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null)
        throw new InvalidOperationException("value must be a string, number or boolean.");
      // Numbers and booleans use their JSON text, for example true becomes "True" and 2.50
      // becomes "2.50". Each is then parsed according to the parameter's storage type.
      string inputValue = valueElement.ValueKind == JsonValueKind.String ? valueElement.GetString()! : valueElement.ToString();
      bool dryRun = args.TryGetProperty("dryRun", out JsonElement rawDryRun) && rawDryRun.ValueKind == JsonValueKind.True;
      Family family = new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
        .FirstOrDefault(item => string.Equals(item.Name, familyName, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("The requested family is not loaded in the active project.");
      if (!family.IsEditable) throw new InvalidOperationException("The requested family is not editable in the current document state.");
      Document familyDocument = document.EditFamily(family);
      try {
        FamilyManager manager = familyDocument.FamilyManager;
        // The family manager writes to its current type, so a family without one cannot be edited
        // here.
        if (manager.CurrentType == null) throw new InvalidOperationException("The family has no current type to edit.");
        FamilyParameter parameter = manager.get_Parameter(parameterName)
          ?? throw new InvalidOperationException($"No family parameter named '{parameterName}' exists.");
        // Formula-driven parameters are refused before a transaction starts.
        if (parameter.IsDeterminedByFormula) throw new InvalidOperationException($"Parameter '{parameterName}' is formula-driven and cannot be overwritten.");
        using Transaction t = new(familyDocument, "AI Forum MCP: set family parameter");
        StartCapturingFailures(t);
        switch (parameter.StorageType) {
          case StorageType.String:
            // Text is stored as given. A JSON number 2.50 is therefore stored as the string
            // "2.50".
            manager.Set(parameter, inputValue);
            break;
          case StorageType.Integer:
            // Invariant culture with integer style means "1,5" or "1.0" is rejected rather than
            // read in the host locale. A boolean sets a Yes/No parameter: true is 1, false is 0.
            int intValue = valueElement.ValueKind == JsonValueKind.True ? 1 : 0;
            // Booleans keep the 1 or 0 chosen above. Any other value must parse as a whole number:
            // "7" gives 7, while 1.5 fails and throws.
            if (valueElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                && !int.TryParse(inputValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
              throw new InvalidOperationException($"Parameter '{parameterName}' expects an integer.");
            manager.Set(parameter, intValue);
            break;
          case StorageType.Double:
            if (!double.TryParse(inputValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double displayValue) || !double.IsFinite(displayValue))
              throw new InvalidOperationException($"Parameter '{parameterName}' expects a finite number.");
            // Plain numbers are stored unchanged. Other specs are converted from the parameter's
            // unit, so 300 on a millimetre length parameter becomes about 0.984 internal feet.
            double internalValue = parameter.Definition.GetDataType() == SpecTypeId.Number
              ? displayValue
              : UnitUtils.ConvertToInternalUnits(displayValue, parameter.GetUnitTypeId());
            manager.Set(parameter, internalValue);
            break;
          default:
            throw new InvalidOperationException($"Parameter '{parameterName}' storage type {parameter.StorageType} is not supported by this adapter.");
        }
        // The reported currentTypeName is the name of the type whose value was set or rolled back.
        if (dryRun) { t.RollBack(); return new { dryRun = true, mutated = false, familyName = family.Name, parameterName, inputValue, currentTypeName = manager.CurrentType.Name }; }
        CommitOrExplain(t);
        Family loaded = familyDocument.LoadFamily(document, new OverwriteFamilyLoadOptions()) ?? throw new InvalidOperationException("Revit did not reload the edited family.");
        return new { dryRun = false, mutated = true, familyName = loaded.Name, parameterName, inputValue, currentTypeName = manager.CurrentType.Name };
      } finally { familyDocument.Close(false); }
    }

    /// <summary>
    /// The outer profile needs 3 to 200 points. The bounds are checked here and checked again,
    /// along with the per-point rules, in ReadFamilyLoop.
    /// </summary>
    static List<double[]> ReadFamilyProfilePoints(JsonElement args) {
      if (!args.TryGetProperty("profile", out JsonElement profile) || profile.ValueKind != JsonValueKind.Array || profile.GetArrayLength() < 3 || profile.GetArrayLength() > 200)
        throw new InvalidOperationException("profile must contain 3 to 200 [x,y] points.");
      return ReadFamilyLoop(profile, "profile");
    }

    static List<List<double[]>> ReadFamilyHoleProfiles(JsonElement args) {
      if (!args.TryGetProperty("voids", out JsonElement holes) || holes.ValueKind == JsonValueKind.Null)
        return new List<List<double[]>>();
      // A missing or null voids value means no holes. Otherwise at most 20 loops are
      // allowed.
      if (holes.ValueKind != JsonValueKind.Array || holes.GetArrayLength() > 20)
        throw new InvalidOperationException("voids must contain 0 to 20 polygon loops.");
      // Each hole is labelled voids[i], so an error message names the loop that failed.
      return holes.EnumerateArray().Select((loop, index) => ReadFamilyLoop(loop, $"voids[{index}]")).ToList();
    }

    /// <summary>
    /// Checks that every hole is a simple loop lying inside the outer profile and apart from
    /// earlier holes. It also sets each hole's winding opposite to the outer loop. Holes are
    /// compared in pairs only with lower indices, so each pair is checked once, which is at most
    /// 190 pairs for 20 holes.
    /// </summary>
    static void ValidateFamilyHoleLoops(IReadOnlyList<double[]> outer, List<List<double[]>> holes) {
      double outerOrientation = SignedArea(outer);
      EnsureSimpleLoop(outer, "profile");
      for (int index = 0; index < holes.Count; index++) {
        List<double[]> hole = holes[index]; string label = $"voids[{index}]"; EnsureSimpleLoop(hole, label);
        // Because loops are checked separately for crossings, testing one vertex for containment
        // is enough to place the whole hole inside or outside.
        if (!PointInsideLoop(hole[0], outer)) throw new InvalidOperationException(label + " must be fully inside profile.");
        if (LoopsIntersect(hole, outer)) throw new InvalidOperationException(label + " must not intersect profile.");
        // Two holes conflict if their edges cross or if either one's first point lies inside the
        // other, which covers one hole nested in another.
        for (int j = 0; j < index; j++) if (LoopsIntersect(hole, holes[j]) || PointInsideLoop(hole[0], holes[j]) || PointInsideLoop(holes[j][0], hole)) throw new InvalidOperationException($"{label} overlaps or contains voids[{j}].");
        // The reversal happens in place, on the same list later passed to AppendLoop. For a
        // counter-clockwise profile, a counter-clockwise hole is flipped to clockwise.
        if (Math.Sign(SignedArea(hole)) == Math.Sign(outerOrientation)) hole.Reverse();
      }
    }

    /// <summary>
    /// Parses one loop of [x,y] pairs. Each coordinate must be finite with magnitude at most
    /// 100000. The loop may have no zero-length edge, including the closing edge, and must enclose
    /// a non-zero area. It stays open, meaning the first point is not repeated, because the drawing
    /// code closes it.
    /// </summary>
    static List<double[]> ReadFamilyLoop(JsonElement rawLoop, string label) {
      if (rawLoop.ValueKind != JsonValueKind.Array || rawLoop.GetArrayLength() < 3 || rawLoop.GetArrayLength() > 200)
        throw new InvalidOperationException(label + " must contain 3 to 200 [x,y] points.");
      var points = rawLoop.EnumerateArray().Select((point, index) => {
        if (point.ValueKind != JsonValueKind.Array || point.GetArrayLength() != 2)
          throw new InvalidOperationException($"{label}[{index}] must contain exactly [x,y].");
        double[] values = point.EnumerateArray().Select(item => item.GetDouble()).ToArray();
        if (values.Any(value => !double.IsFinite(value) || Math.Abs(value) > 100000))
          throw new InvalidOperationException($"{label}[{index}] is outside the finite coordinate bounds.");
        return values;
      }).ToList();
      // Points closer than 1e-9 in both x and y count as equal. [[0,0],[0,0],[1,1]] fails here.
      for (int index = 1; index < points.Count; index++)
        if (Math.Abs(points[index][0] - points[index - 1][0]) < 1e-9 && Math.Abs(points[index][1] - points[index - 1][1]) < 1e-9)
          throw new InvalidOperationException(label + " must not contain consecutive duplicate points or repeat its first point at the end.");
      // A loop that repeats its first point at the end would give a zero-length closing edge, so
      // it is rejected with the same message.
      if (Math.Abs(points[0][0] - points[^1][0]) < 1e-9 && 
          Math.Abs(points[0][1] - points[^1][1]) < 1e-9)
          throw new InvalidOperationException(label + " must not contain consecutive duplicate points or repeat its first point at the end.");
      // The shoelace sum gives twice the signed area. For (0,0),(1,0),(1,1),(0,1) the terms are 0,
      // 1, 1 and 0, so the sum is 2 and the area is 1. Collinear points sum to 0 and are rejected.
      double twiceArea = points.Select((point, index) => point[0] * points[(index + 1) % points.Count][1] - points[(index + 1) % points.Count][0] * point[1]).Sum();
      if (Math.Abs(twiceArea / 2) < 1e-9) throw new InvalidOperationException(label + " must enclose a non-zero area.");
      return points;
    }
    /// <summary>
    /// Pages through the project's view family types, with an optional filter on the ViewFamily
    /// enum name. It reads one extra element to tell whether a further page exists.
    /// </summary>
    static object ListViewFamilyTypes(Document document, JsonElement args) {
      // A number that is not a whole Int32, such as 2.5, falls back to the default of 50. Integers
      // are clamped to 1..200, and the offset is clamped to 0..10000.
      int limit = args.TryGetProperty("maxTypes", out JsonElement rawLimit) && rawLimit.TryGetInt32(out int parsedLimit)
        ? Math.Clamp(parsedLimit, 1, 200)
        : 50;
      int offset = args.TryGetProperty("offset", out JsonElement rawOffset) && rawOffset.TryGetInt32(out int parsedOffset)
        ? Math.Clamp(parsedOffset, 0, 10000)
        : 0;
      string? family = args.TryGetProperty("viewFamily", out JsonElement rawFamily)
        ? rawFamily.GetString()?.Trim()
        : null;

      IEnumerable<ViewFamilyType> candidates = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
        .Cast<ViewFamilyType>();
      if (!string.IsNullOrWhiteSpace(family))
        candidates = candidates.Where(type => string.Equals(
          type.ViewFamily.ToString(),
          family,
          StringComparison.OrdinalIgnoreCase));

      // Taking limit + 1 detects a further page. With limit 50 and offset 0, finding 51 items
      // returns 50, with nextOffset 50 and truncated true.
      ViewFamilyType[] page = candidates.Skip(offset).Take(limit + 1).ToArray();
      var types = page.Take(limit).Select(type => new {
        elementId = type.Id.Value,
        name = type.Name,
        family = type.ViewFamily.ToString()
      }).ToArray();
      return new {
        types,
        offset,
        nextOffset = page.Length > limit ? offset + limit : (int?)null,
        truncated = page.Length > limit,
        family
      };
    }
    /// <summary>
    /// Pages through family types (FamilySymbol) with optional case-insensitive filters on family
    /// name and category name. It uses the same limit and offset clamping and the same limit + 1
    /// lookahead as the view type listing.
    /// </summary>
    static object ListFamilyTypes(Document document, JsonElement args) {
      int limit = args.TryGetProperty("maxTypes", out JsonElement rawLimit) && rawLimit.TryGetInt32(out int parsedLimit) ? Math.Clamp(parsedLimit, 1, 200) : 50;
      int offset = args.TryGetProperty("offset", out JsonElement rawOffset) && rawOffset.TryGetInt32(out int parsedOffset) ? Math.Clamp(parsedOffset, 0, 10000) : 0;
      string? familyName = args.TryGetProperty("familyName", out JsonElement rawFamilyName) ? rawFamilyName.GetString() : null;
      string? category = args.TryGetProperty("category", out JsonElement rawCategory) ? rawCategory.GetString() : null;
      // A filter that is present but too long is rejected. A family name may have 200 characters
      // and a category 120.
      if (familyName != null && familyName.Length > 200 || category != null && category.Length > 120)
        throw new InvalidOperationException("Family filter is too long.");
      // Every matching symbol is materialised before Skip and Take, and the limit + 1 items then
      // decide nextOffset and truncated.
      FamilySymbol[] page = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
        .Where(symbol =>
          (familyName == null || string.Equals(symbol.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase)) &&
          (category == null || string.Equals(symbol.Category?.Name, category, StringComparison.OrdinalIgnoreCase)))
        .ToArray().Skip(offset).Take(limit + 1).ToArray();
      var types = page.Take(limit).Select(symbol => new {
        elementId = symbol.Id.Value,
        familyName = symbol.Family?.Name,
        typeName = symbol.Name,
        categoryName = symbol.Category?.Name,
        isActive = symbol.IsActive
      }).ToArray();
      return new {
        types,
        offset,
        nextOffset = page.Length > limit ? offset + limit : (int?)null,
        truncated = page.Length > limit
      };
    }
  }
}
