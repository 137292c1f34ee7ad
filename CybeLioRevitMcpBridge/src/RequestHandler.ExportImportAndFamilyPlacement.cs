/*
 * Handles export, CAD import and family placement requests against a Revit Document; each method
 * reads its arguments from a JsonElement and returns an anonymous result object. The five export
 * methods and the import method follow one pattern. They read a root directory from an environment
 * variable, normalise it with Path.GetFullPath, accept only a bare file name with the right
 * extension, and confirm the combined path stays under that root before Revit reads or writes
 * anything. The image, PDF, DWG and IFC exports then check that the expected file exists. The
 * import and both placement methods make their model changes inside a Transaction passed to
 * StartCapturingFailures and ended by CommitOrExplain, except that a dry-run import rolls back.
 * Validation failures throw InvalidOperationException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Text.Json;

namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler
{
    /// <summary>
    /// Writes one schedule to a comma-separated file under the export root. A missing scheduleId
    /// makes GetProperty throw, and the cast rejects both a non-schedule element and an id that
    /// resolves to nothing.
    /// </summary>
    private static object ExportScheduleCsv(Document document, JsonElement args)
    {
        long scheduleId = args.GetProperty("scheduleId").GetInt64();
        ViewSchedule schedule = document.GetElement(new ElementId(scheduleId)) as ViewSchedule
            ?? throw new InvalidOperationException("scheduleId must reference a Revit schedule.");
        if (schedule.IsTemplate)
        {
            throw new InvalidOperationException("Schedule templates cannot be exported.");
        }

        // The variable is read on every call, and a missing or blank value stops the export before
        // the file name is looked at.
        string? root = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_EXPORT_ROOT");
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException("Set AI_FORUM_REVIT_EXPORT_ROOT to an approved export directory before using export tools.");
        }

        // Normalising the root here puts it in the same absolute form that GetFullPath gives the
        // combined path below, so GetRelativePath compares like with like.
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root))
        {
            throw new InvalidOperationException("AI_FORUM_REVIT_EXPORT_ROOT does not exist.");
        }

        string? requestedFileName = args.TryGetProperty("fileName", out JsonElement fileNameProperty)
            ? fileNameProperty.GetString()
            : null;
        // fileName is optional, and a blank or absent value falls back to a name built from the
        // element id; schedule id 4521 gives schedule-4521.csv.
        string fileName = string.IsNullOrWhiteSpace(requestedFileName)
            ? $"schedule-{schedule.Id.Value}.csv"
            : requestedFileName;
        // A name passes only if GetFileName leaves it unchanged (no directory part), it has no
        // invalid file-name characters, and it ends in .csv in any case; sub\a.csv and report.txt
        // are both refused.
        if (fileName is null
            || Path.GetFileName(fileName) != fileName
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("fileName must be a single .csv file name without path segments.");
        }

        // After combining, the relative path from root must not start with .. or be rooted.
        // Because this is a plain prefix test, a name that itself begins with two dots, such as
        // ..report.csv, is refused too.
        string fullPath = Path.GetFullPath(Path.Combine(root, fileName));
        string relative = Path.GetRelativePath(root, fullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException("Export path escapes the approved root.");
        }

        // The double-quote qualifier keeps cell text that contains commas in one column.
        ViewScheduleExportOptions options = new()
        {
            FieldDelimiter = ",",
            TextQualifier = ExportTextQualifier.DoubleQuote
        };
        // Revit writes fileName directly into root, which is the same path reported as filePath.
        schedule.Export(root, fileName, options);
        return new
        {
            scheduleId,
            fileName,
            filePath = fullPath,
            exportRoot = root
        };
    }

    private static object ExportViewImage(Document document, JsonElement args)
    {
        // Uses the same id, template and root checks as the schedule export; the default name,
        // extension and output step differ.
        long viewId = args.GetProperty("viewId").GetInt64();
        View view = document.GetElement(new ElementId(viewId)) as View
            ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        if (view.IsTemplate)
        {
            throw new InvalidOperationException("Template views cannot be exported.");
        }

        string? root = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_EXPORT_ROOT");
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException("Set AI_FORUM_REVIT_EXPORT_ROOT to an approved export directory before using export tools.");
        }

        root = Path.GetFullPath(root);
        if (!Directory.Exists(root))
        {
            throw new InvalidOperationException("AI_FORUM_REVIT_EXPORT_ROOT does not exist.");
        }

        string? requestedFileName = args.TryGetProperty("fileName", out JsonElement fileNameProperty)
            ? fileNameProperty.GetString()
            : null;
        string fileName = string.IsNullOrWhiteSpace(requestedFileName)
            ? $"view-{view.Id.Value}.png"
            : requestedFileName;
        if (fileName is null
            || Path.GetFileName(fileName) != fileName
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("fileName must be a single .png file name without path segments.");
        }

        // pixelSize is used only when it is a JSON number that fits an int, and it is then clamped
        // to 256–4096. For example, 100 becomes 256, 5000 becomes 4096 and 2048 is unchanged,
        // while a missing, string or fractional value yields 1024.
        int pixels = args.TryGetProperty("pixelSize", out JsonElement pixelProperty)
            && pixelProperty.ValueKind == JsonValueKind.Number && pixelProperty.TryGetInt32(out int requestedPixels)
                ? Math.Clamp(requestedPixels, 256, 4096)
                : 1024;
        // Revit composes the image file name itself from this base path plus view details. The
        // path checked and returned below therefore joins the base name, ImageExportOptions.GetFileName
        // and the extension, not the requested fileName.
        string exportBase = Path.Combine(root, Path.GetFileNameWithoutExtension(fileName));
        // SetOfViews together with the single id set below limits the output to this view. Both
        // HLR/wireframe and shadow views render as PNG, fitted to PixelSize at 150 DPI.
        ImageExportOptions options = new()
        {
            ExportRange = ExportRange.SetOfViews,
            FilePath = exportBase,
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ZoomType = ZoomFitType.FitToPage,
            PixelSize = pixels,
            ImageResolution = ImageResolution.DPI_150
        };
        options.SetViewsAndSheets(
        [
            view.Id
        ]);
        // For example, fileName plan.png gives exportBase root\plan, so the predicted file is
        // "plan - " followed by GetFileName's text for this view, then .png.
        string revitFileName = $"{Path.GetFileName(exportBase)} - {ImageExportOptions.GetFileName(document, view.Id)}.png";
        string fullPath = Path.GetFullPath(Path.Combine(root, revitFileName));
        string relative = Path.GetRelativePath(root, fullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException("Export path escapes the approved root.");
        }

        // The export runs only after the predicted path passes the root check. File.Exists then
        // confirms Revit wrote that exact name, so a naming mismatch surfaces as an error and not
        // as a wrong filePath.
        document.ExportImage(options);
        if (!File.Exists(fullPath))
        {
            throw new InvalidOperationException("Revit reported a successful image export but the expected file was not found.");
        }
        // pixelSize reports the clamped value actually used, not the requested one.
        return new { viewId, viewName = view.Name, fileName = revitFileName, filePath = fullPath, exportRoot = root, pixelSize = pixels, format = "PNG" };
    }

    /// <summary>
    /// Combines 1 to 50 printable views into a single PDF under the export root.
    /// </summary>
    private static object ExportViewsPdf(Document document, JsonElement args)
    {
        // Shape and size are checked before any element is read, so a missing property, a
        // non-array, or an array of 0 or 51 items fails here.
        if (!args.TryGetProperty("viewIds", out JsonElement idsProperty)
            || idsProperty.ValueKind != JsonValueKind.Array
            || idsProperty.GetArrayLength() < 1
            || idsProperty.GetArrayLength() > 50)
            throw new InvalidOperationException("viewIds must contain 1 to 50 views.");
        // Distinct shrinks the array when ids repeat, so comparing lengths detects duplicates:
        // [10, 11, 10] gives two ids against three items and is rejected. GetInt64 throws on any
        // item that is not an integer.
        long[] ids = [.. idsProperty.EnumerateArray().Select(item => item.GetInt64()).Distinct()];
        if (ids.Length != idsProperty.GetArrayLength()) throw new InvalidOperationException("viewIds must not contain duplicates.");
        ElementId[] selected = [.. ids.Select(id => new ElementId(id))];
        // Each id must resolve to a View, and the error names the first one that does not; the
        // next check rejects templates and views Revit cannot print.
        View[] views = [.. selected.Select(id => document.GetElement(id) as View ?? throw new InvalidOperationException($"Element {id.Value} must reference a Revit view."))];
        if (views.Any(view => view.IsTemplate || !view.CanBePrinted)) throw new InvalidOperationException("All selected views must be non-template printable views.");
        string? root = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_EXPORT_ROOT");
        if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Set AI_FORUM_REVIT_EXPORT_ROOT to an approved export directory before using export tools.");
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new InvalidOperationException("AI_FORUM_REVIT_EXPORT_ROOT does not exist.");
        string? requested = args.TryGetProperty("fileName", out JsonElement nameProperty) ? nameProperty.GetString() : null;
        // The default name uses only the first view's id, so [301, 302] gives views-301.pdf.
        string fileName = string.IsNullOrWhiteSpace(requested) ? $"views-{views[0].Id.Value}.pdf" : requested;
        if (fileName is null || Path.GetFileName(fileName) != fileName || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("fileName must be a single .pdf file name without path segments.");
        // Revit is given the name without its extension and adds .pdf itself; fullPath rebuilds
        // the expected file so it can be checked against root and found afterwards.
        string revitName = Path.GetFileNameWithoutExtension(fileName);
        string fullPath = Path.GetFullPath(Path.Combine(root, revitName + ".pdf"));
        string relative = Path.GetRelativePath(root, fullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) throw new InvalidOperationException("Export path escapes the approved root.");
        // Combine puts all selected views into one file named FileName, and StopOnError lets one
        // failing view abort the export.
        PDFExportOptions options = new() { Combine = true, FileName = revitName, StopOnError = true };
        // Both the boolean result and the file check must pass; if either fails, the method throws
        // and returns no path.
        if (!document.Export(root, selected, options)) throw new InvalidOperationException("Revit PDF export reported failure.");
        if (!File.Exists(fullPath)) throw new InvalidOperationException("Revit reported a successful PDF export but the expected file was not found.");
        // viewIds echoes the de-duplicated ids, which match the input here because duplicates were
        // already rejected.
        return new { viewIds = ids, fileName = Path.GetFileName(fullPath), filePath = fullPath, exportRoot = root, viewCount = selected.Length };
    }

    /// <summary>
    /// Exports one printable, non-template view to DWG with default DWGExportOptions under the
    /// export root.
    /// </summary>
    private static object ExportViewDwg(Document document, JsonElement args)
    {
        long viewId = args.GetProperty("viewId").GetInt64();
        View view = document.GetElement(new ElementId(viewId)) as View ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        if (view.IsTemplate || !view.CanBePrinted) throw new InvalidOperationException("viewId must reference one non-template printable view.");
        string? root = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_EXPORT_ROOT");
        if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Set AI_FORUM_REVIT_EXPORT_ROOT to an approved export directory before using export tools.");
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new InvalidOperationException("AI_FORUM_REVIT_EXPORT_ROOT does not exist.");
        string? requested = args.TryGetProperty("fileName", out JsonElement nameProperty) ? nameProperty.GetString() : null;
        string fileName = string.IsNullOrWhiteSpace(requested) ? $"view-{view.Id.Value}.dwg" : requested;
        // Blank names were already replaced by the default above, so in practice this test sees
        // only a requested or generated name.
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !fileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("fileName must be a single .dwg file name without path segments.");
        // As with PDF, Revit receives the bare name and adds the extension: view-88.dwg passes
        // view-88 to Export, and root\view-88.dwg is what gets checked afterwards.
        string revitName = Path.GetFileNameWithoutExtension(fileName);
        string fullPath = Path.GetFullPath(Path.Combine(root, revitName + ".dwg"));
        string relative = Path.GetRelativePath(root, fullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) throw new InvalidOperationException("Export path escapes the approved root.");
        // This overload takes a name and a list of view ids, so only the one view is exported.
        if (!document.Export(root, revitName, [view.Id], new DWGExportOptions())) throw new InvalidOperationException("Revit DWG export reported failure.");
        if (!File.Exists(fullPath)) throw new InvalidOperationException("Revit reported a successful DWG export but the expected file was not found.");
        return new { viewId, viewName = view.Name, fileName = Path.GetFileName(fullPath), filePath = fullPath, exportRoot = root, format = "DWG" };
    }

    /// <summary>
    /// Exports the whole document to IFC under the export root; no element ids are read from args.
    /// </summary>
    private static object ExportIfc(Document document, JsonElement args)
    {
        string? root = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_EXPORT_ROOT");
        if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Set AI_FORUM_REVIT_EXPORT_ROOT to an approved export directory before using export tools.");
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new InvalidOperationException("AI_FORUM_REVIT_EXPORT_ROOT does not exist.");
        string? requested = args.TryGetProperty("fileName", out JsonElement nameProperty) ? nameProperty.GetString() : null;
        // PathName is empty for a document that has never been saved, so the base is empty and the
        // default becomes cybelio-export.ifc; a saved Tower.rvt gives Tower.ifc.
        string projectBase = Path.GetFileNameWithoutExtension(document.PathName);
        string fileName = string.IsNullOrWhiteSpace(requested) ? (string.IsNullOrWhiteSpace(projectBase) ? "cybelio-export" : projectBase) + ".ifc" : requested;
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !fileName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("fileName must be a single .ifc file name without path segments.");
        // The bare name goes to Revit, which appends .ifc, and fullPath predicts that file for
        // both the root check and the existence check.
        string revitName = Path.GetFileNameWithoutExtension(fileName);
        string fullPath = Path.GetFullPath(Path.Combine(root, revitName + ".ifc"));
        string relative = Path.GetRelativePath(root, fullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) throw new InvalidOperationException("Export path escapes the approved root.");
        IFCExportOptions options = new();
        // IFC export runs with default options, inside a transaction as Revit requires; it is rolled
        // back, so the model is left as it was. The bool result and the file check below are both
        // required to count it as success.
        using Transaction transaction = new(document, "AI Forum MCP: export IFC");
        transaction.Start();
        if (!document.Export(root, revitName, options)) throw new InvalidOperationException("Revit IFC export reported failure.");
        transaction.RollBack();
        if (!File.Exists(fullPath)) throw new InvalidOperationException("Revit reported a successful IFC export but the expected file was not found.");
        return new { fileName = Path.GetFileName(fullPath), filePath = fullPath, exportRoot = root, format = "IFC" };
    }

    /// <summary>
    /// Imports one DWG or DXF file from the import root into a given view, optionally as a dry run
    /// that rolls the import back.
    /// </summary>
    private static object ImportDwg(Document document, JsonElement args)
    {
        long viewId = args.GetProperty("viewId").GetInt64();
        View view = document.GetElement(new ElementId(viewId)) as View ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        if (view.IsTemplate) throw new InvalidOperationException("Template views cannot host an imported CAD file.");

        // The import uses its own environment variable, so files are read from a directory set
        // separately from the export root.
        string? root = Environment.GetEnvironmentVariable("AI_FORUM_REVIT_IMPORT_ROOT");
        if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Set AI_FORUM_REVIT_IMPORT_ROOT to an approved import directory before using import tools.");
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new InvalidOperationException("AI_FORUM_REVIT_IMPORT_ROOT does not exist.");
        // fileName is required here: GetProperty throws when it is absent, and there is no default
        // name.
        string? fileName = args.GetProperty("fileName").GetString();
        if (string.IsNullOrWhiteSpace(fileName) || Path.GetFileName(fileName) != fileName || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || (!fileName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("fileName must be one .dwg or .dxf file name without path segments.");
        string fullPath = Path.GetFullPath(Path.Combine(root, fileName));
        string relative = Path.GetRelativePath(root, fullPath);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) throw new InvalidOperationException("Import path escapes the approved root.");
        // Existence and size are checked before any transaction starts. The file must hold 1 to
        // 52,428,800 bytes (50 × 1024 × 1024), so an empty file is refused.
        if (!File.Exists(fullPath)) throw new InvalidOperationException("The approved CAD file does not exist.");
        long length = new FileInfo(fullPath).Length;
        if (length <= 0 || length > 50L * 1024 * 1024) throw new InvalidOperationException("The CAD file must be between 1 byte and 50 MB.");

        // Only a JSON true enables a dry run; false, the string "true" or an absent property all
        // import for real.
        bool dryRun = args.TryGetProperty("dryRun", out JsonElement dryRunProperty) && dryRunProperty.ValueKind == JsonValueKind.True;
        using Transaction transaction = new(document, "AI Forum MCP: import CAD");
        // This method never calls Start. The import below relies on StartCapturingFailures having
        // begun the transaction, which is why the catch checks HasStarted before rolling back.
        StartCapturingFailures(transaction);
        try
        {
            DWGImportOptions options = new();
            if (!document.Import(fullPath, options, view, out ElementId importId))
                throw new InvalidOperationException("Revit CAD import reported failure.");
            // The result is built before the rollback, so on a dry run importId names an element
            // that the rollback then removes; committed records which branch ran.
            object result = new { fileName, filePath = fullPath, viewId, importId = importId.Value, fileSize = length, dryRun, committed = !dryRun };
            if (dryRun) transaction.RollBack();
            else CommitOrExplain(transaction);
            return result;
        }
        catch
        {
            // Any exception inside the try rolls back a still-open transaction and is then
            // rethrown unchanged.
            if (transaction.HasStarted()) transaction.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Places one unhosted instance of a loaded family type at a point on a level, with an optional
    /// rotation about the vertical axis.
    /// </summary>
    private static object PlaceFamilyInstance(Document document, JsonElement args)
    {
        // This local helper reads required numbers: GetProperty throws when the key is missing,
        // and GetDouble throws when the value is not a number.
        static double Number(JsonElement parent, string key) => parent.GetProperty(key).GetDouble();

        string familyName = args.GetProperty("familyName").GetString() ?? throw new InvalidOperationException("familyName is required.");
        if (familyName.Length is < 1 or > 200) throw new InvalidOperationException("familyName must be 1 to 200 characters.");
        string? symbolName = args.TryGetProperty("typeName", out JsonElement symbolProperty) ? symbolProperty.GetString() : null;
        if (symbolName is not null && symbolName.Length > 200) throw new InvalidOperationException("typeName is too long.");
        // category is optional, but when given it must be one of the seven listed names (case
        // ignored), and it then also narrows the type search below.
        string? category = args.TryGetProperty("category", out JsonElement categoryProperty) ? categoryProperty.GetString() : null;
        string[] allowedCategories = ["Doors", "Windows", "Furniture", "Specialty Equipment", "Generic Models", "Lighting Fixtures", "Plumbing Fixtures"];
        if (category is not null && !allowedCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Unsupported family category.");

        long levelId = args.GetProperty("levelId").GetInt64();
        Level level = document.GetElement(new ElementId(levelId)) as Level ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        double x = Number(args, "x");
        double y = Number(args, "y");
        // z defaults to the level's elevation, so leaving it out puts the instance at the level's
        // height.
        double z = args.TryGetProperty("z", out JsonElement zProperty) ? zProperty.GetDouble() : level.Elevation;
        double rotationDegrees = args.TryGetProperty("rotationDegrees", out JsonElement rotationProperty) ? rotationProperty.GetDouble() : 0;
        // All four values must be finite and within ±1,000,000 inclusive; a rotation of 720
        // passes, while 1e7 does not.
        if (new[] { x, y, z, rotationDegrees }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
            throw new InvalidOperationException("Placement coordinates or rotation are outside the allowed finite range.");
        // The first FamilySymbol whose family name matches is used. A null typeName accepts any
        // type of that family and a null category accepts any category, so when several types
        // match, the collector's order decides.
        FamilySymbol symbol = new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate => string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase)
                && (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase))
                && (category is null || string.Equals(candidate.Category?.Name, category, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loadable family type was found in the active project.");

        using Transaction transaction = new(document, "AI Forum MCP: place family instance");
        // As in ImportDwg, the transaction must be open after this call, because the activation
        // and creation below change the model.
        StartCapturingFailures(transaction);
        // An inactive type is activated and the document regenerated before NewFamilyInstance, so
        // placement uses the activated symbol.
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        FamilyInstance instance = document.Create.NewFamilyInstance(
            new XYZ(x, y, z),
            symbol,
            level,
            StructuralType.NonStructural);
        // Rotations within 0.000001 degrees of zero are skipped. Otherwise the instance turns
        // about a vertical unit line through the insertion point, and 90 degrees becomes π/2 ≈
        // 1.5708 radians.
        if (Math.Abs(rotationDegrees) > 0.000001)
        {
            Line axis = Line.CreateBound(new XYZ(x, y, z), new XYZ(x, y, z + 1));
            double radians = rotationDegrees * Math.PI / 180.0;
            ElementTransformUtils.RotateElement(document, instance.Id, axis, radians);
        }

        // The returned values are read from the instance, symbol and level after CommitOrExplain
        // ends the transaction.
        CommitOrExplain(transaction);

        return new
        {
            elementId = instance.Id.Value,
            familyName = symbol.Family?.Name,
            symbolName = symbol.Name,
            category = symbol.Category?.Name,
            levelId = level.Id.Value,
            rotationDegrees
        };
    }

    /// <summary>
    /// Places a door or window type into a wall host at a given point, with an optional rotation.
    /// </summary>
    private static object PlaceHostedFamilyInstance(Document document, JsonElement args)
    {
        string familyName = args.GetProperty("familyName").GetString() ?? throw new InvalidOperationException("familyName is required.");
        string? symbolName = args.TryGetProperty("typeName", out JsonElement symbolProperty) ? symbolProperty.GetString() : null;
        // category is required and lower-cased before the check, so Doors and WINDOWS both pass,
        // while a JSON null stays null and fails the pattern below.
        string? category = args.GetProperty("category").GetString()?.ToLowerInvariant();
        if (familyName.Length is < 1 or > 200 || (symbolName is not null && symbolName.Length > 200))
            throw new InvalidOperationException("Family/type name is outside the allowed length.");
        if (category is not ("doors" or "windows")) throw new InvalidOperationException("category must be doors or windows.");

        long wallId = args.GetProperty("hostWallId").GetInt64();
        Wall host = document.GetElement(new ElementId(wallId)) as Wall ?? throw new InvalidOperationException("hostWallId must reference a wall.");
        long levelId = args.GetProperty("levelId").GetInt64();
        Level level = document.GetElement(new ElementId(levelId)) as Level ?? throw new InvalidOperationException("levelId must reference a Revit level.");
        double x = args.GetProperty("x").GetDouble();
        double y = args.GetProperty("y").GetDouble();
        // Unlike the unhosted placement, z is required here and has no level default.
        double z = args.GetProperty("z").GetDouble();
        double rotationDegrees = args.TryGetProperty("rotationDegrees", out JsonElement rotationProperty) ? rotationProperty.GetDouble() : 0;
        if (new[] { x, y, z, rotationDegrees }.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1_000_000))
            throw new InvalidOperationException("Hosted family placement coordinates or rotation are outside the allowed finite range.");

        // The lower-cased category selects the built-in category filter, so the type search sees
        // only door or window types.
        BuiltInCategory builtInCategory = category == "doors" ? BuiltInCategory.OST_Doors : BuiltInCategory.OST_Windows;
        FamilySymbol symbol = new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol)).OfCategory(builtInCategory).Cast<FamilySymbol>()
            .FirstOrDefault(candidate => string.Equals(candidate.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase)
                && (symbolName is null || string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("No matching loaded door/window family type was found in the active project.");

        using Transaction transaction = new(document, "AI Forum MCP: place hosted family instance");
        StartCapturingFailures(transaction);
        if (!symbol.IsActive) symbol.Activate();
        document.Regenerate();
        XYZ point = new(x, y, z);
        // This overload takes the wall as host. A null return becomes an error before any rotation
        // is attempted.
        FamilyInstance instance = document.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural)
            ?? throw new InvalidOperationException("Revit could not host the family instance in the selected wall.");
        if (Math.Abs(rotationDegrees) > 0.000001)
        {
            // The rotation matches the unhosted case, using an axis from the point to one unit
            // above it along BasisZ.
            Line axis = Line.CreateBound(point, point + XYZ.BasisZ);
            ElementTransformUtils.RotateElement(document, instance.Id, axis, rotationDegrees * Math.PI / 180.0);
        }
        CommitOrExplain(transaction);
        // The returned category is the lower-cased request value, not the symbol's category name
        // as returned by PlaceFamilyInstance.
        return new { elementId = instance.Id.Value, familyName = symbol.Family?.Name, symbolName = symbol.Name, category, wallId = host.Id.Value, levelId = level.Id.Value, x, y, z, rotationDegrees };
    }
}
