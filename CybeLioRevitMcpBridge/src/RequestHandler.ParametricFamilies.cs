/*
 * Pages through loaded adaptive family types, builds a parametric box family and loads it into the
 * open project, and routes geometry-extraction requests to ExtractGeometry. Family creation runs
 * in a fixed order: validate the name and sizes, find the Metric Generic Model template, open a
 * new family document, build the geometry in one committed transaction, flex-test it in a second
 * transaction that is rolled back, save the file into a fresh folder under FamilyRoot, load it
 * into the project, and close the family document without saving. FlexTest relies on the
 * parameters and extrusion that BuildBoxFamily returns, so it must run after that build has
 * committed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace CybeLio.RevitMcpBridge;

/// <summary>
/// Executes queued UI requests on Revit's main thread via ExternalEvent.
/// </summary>
internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// One page of loaded ADAPTIVE family types, in a stable
    /// familyName → typeName order so an agent can page through the full
    /// set.
    /// </summary>
    private static object ListAdaptiveFamilyTypes(Document document, JsonElement args)
    {
        // A missing or fractional maxTypes gives 50, and integers are clamped to 1..200, so 500
        // becomes 200 and 0 becomes 1.
        int limit = args.TryGetProperty("maxTypes", out var rawLimit) && rawLimit.TryGetInt32(out var parsedLimit)
            ? Math.Clamp(parsedLimit, 1, 200) : 50;
        // The offset is clamped to 0..10000, so a negative offset starts at the first type.
        int offset = args.TryGetProperty("offset", out var rawOffset) && rawOffset.TryGetInt32(out var parsedOffset)
            ? Math.Clamp(parsedOffset, 0, 10_000) : 0;
        // A JSON null gives a null name, which means no family filter is applied.
        string? familyName = args.TryGetProperty("familyName", out var rawFamilyName) ? rawFamilyName.GetString() : null;
        // an oversized value fails loudly instead of silently filtering
        // against a truncated string
        if (familyName != null && familyName.Length > 200)
            throw new InvalidOperationException("familyName must be 200 characters or fewer.");

        // The whole filtered set is sorted case-insensitively by family name and then type name,
        // and materialised before paging, so the same offset always lands on the same type for an
        // unchanged document.
        var types = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(symbol => AdaptiveComponentInstanceUtils.IsAdaptiveFamilySymbol(symbol)
                && (familyName == null
                    || string.Equals(symbol.Family?.Name, familyName, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(symbol => symbol.Family?.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(symbol => symbol.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // One extra item is fetched to find out whether another page exists without counting the
        // rest. With limit 50 and 51 matches, the page holds 51 items, 50 are returned, truncated
        // is true and nextOffset is 50. With exactly 50 matches, truncated is false and nextOffset
        // is null.
        var page = types.Skip(offset).Take(limit + 1).ToArray();
        // The probe item beyond the limit is dropped here, so items never holds more than limit
        // entries.
        var items = page.Take(limit).Select(symbol => new
        {
            typeId = symbol.Id.Value,
            familyName = symbol.Family?.Name,
            typeName = symbol.Name,
            active = symbol.IsActive
        }).ToArray();
        // This is true only when the extra probe item was found, which is when a later page has at
        // least one type.
        bool truncated = page.Length > limit;
        return new
        {
            items,
            offset,
            nextOffset = truncated ? limit + offset : (int?)null,
            truncated
        };
    }

    /// <summary>
    /// Each saved family gets its own subfolder under this per-user root, named by NewId.
    /// </summary>
    private static string FamilyRoot => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeLio", "revit-families");

    /// <summary>
    /// Builds a parametric box family - Width/Depth/Height metric type
    /// parameters, extrusion faces locked to labelled reference planes -
    /// flex-tests it, saves it into the local family root and loads it into
    /// the project.
    /// </summary>
    private static object FamilyCreateParametric(UIApplication uiApplication, Document document, JsonElement args)
    {
        // The new family is loaded into the active document, so that document has to be a project,
        // not a family.
        if (document.IsFamilyDocument)
            throw Fail("INVALID_INPUT", "Open a project document; the family is loaded into it.");
        if (document.IsReadOnly)
            throw Fail("ELEMENT_LOCKED", "The document is read-only.");
        // A missing or non-string name becomes an empty string, which is then checked against
        // FamilyNamePattern like any other name.
        string name = args.TryGetProperty("name", out var nameValue) && nameValue.ValueKind == JsonValueKind.String
            ? nameValue.GetString()! : "";
        if (!FamilyNamePattern.IsMatch(name))
            throw Fail("INVALID_INPUT", "name must be 1-60 characters: letters, digits, space, _ . -");
        // The comparison ignores case, so "Box" is rejected when "box" is already loaded. Because
        // of this, loading the family later cannot replace an existing family of the same name.
        if (new FilteredElementCollector(document).OfClass(typeof(Family)).Any(family =>
                string.Equals(family.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw Fail("INVALID_INPUT", $"A family named \"{name}\" is already loaded; choose another name (an existing family is never overwritten).");
        // Returns the fallback when the key is absent or JSON null. Any other value must be a
        // finite number from 0.01 to 50 metres, so 0.005 or 51 throws INVALID_INPUT.
        double Size(JsonElement source, string key, double fallback)
        {
            if (!source.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null) return fallback;
            if (!value.TryGetDouble(out double meters) || !double.IsFinite(meters) || meters < 0.01 || meters > 50d)
                throw Fail("INVALID_INPUT", $"{key} must be 0.01 to 50 metres.");
            return meters;
        }
        // The first type always takes the family name and defaults to a 1 m cube.
        var first = new BoxSize(name, Size(args, "width", 1d), Size(args, "depth", 1d), Size(args, "height", 1d));
        var sizes = new List<BoxSize> { first };
        // The types property is ignored unless it is a JSON array.
        if (args.TryGetProperty("types", out var typesElement) && typesElement.ValueKind == JsonValueKind.Array)
        {
            // At most 20 extra types are allowed, on top of the first type, which
            // always takes the family name.
            if (typesElement.GetArrayLength() > 20)
                throw Fail("INVALID_INPUT", "types may list at most 20 types.");
            foreach (var item in typesElement.EnumerateArray())
            {
                string typeName = item.TryGetProperty("name", out var typeNameValue) && typeNameValue.ValueKind == JsonValueKind.String
                    ? typeNameValue.GetString()! : "";
                // Duplicates are checked case-insensitively against every name collected so far,
                // including the first type, so an extra type cannot reuse the family name.
                if (!FamilyNamePattern.IsMatch(typeName) || sizes.Any(size =>
                        string.Equals(size.Name, typeName, StringComparison.OrdinalIgnoreCase)))
                    throw Fail("INVALID_INPUT", $"Each type needs a distinct valid name (got \"{typeName}\").");
                // A dimension left out of an extra type inherits the first type's value rather
                // than 1 m.
                sizes.Add(new BoxSize(typeName, Size(item, "width", first.Width), Size(item, "depth", first.Depth),
                    Size(item, "height", first.Height)));
            }
        }
        Autodesk.Revit.ApplicationServices.Application application = uiApplication.Application;
        string template = FindGenericModelTemplate(application);
        // The new family document is separate from the project and must be closed, which the
        // finally block below does.
        Document family = application.NewFamilyDocument(template);
        try
        {
            // BuildBoxFamily commits its transaction and FlexTest then rolls back its own changes,
            // so the file saved next keeps the built sizes with the first type current.
            BuiltFamily built = BuildBoxFamily(family, sizes);
            object[] flexTest = FlexTest(family, built, first);
            string container = System.IO.Path.Combine(FamilyRoot, NewId("fam"));
            System.IO.Directory.CreateDirectory(container);
            string rfa = System.IO.Path.Combine(container, $"{name}.rfa");
            // a fresh guid container per save - no existing file can be overwritten
            family.SaveAs(rfa, new SaveAsOptions { OverwriteExistingFile = false });
            // A null result from LoadFamily is turned into a TRANSACTION_FAILED error. The .rfa
            // saved just before stays on disk in that case.
            Family loaded = family.LoadFamily(document, new OverwriteFamilyLoadOptions())
                ?? throw Fail("TRANSACTION_FAILED", $"Revit did not load the family \"{name}\".");
            // Types are listed by ordinal name order, which may differ from the order given in the
            // request.
            var types = loaded.GetFamilySymbolIds().Select(id => document.GetElement(id)).OfType<FamilySymbol>()
                .OrderBy(s => s.Name, StringComparer.Ordinal)
                .Select(s => new { typeId = s.Id.Value, name = s.Name }).ToArray();
            return new
            {
                contractVersion = BridgeContractVersion,
                units = "m",
                familyId = loaded.Id.Value,
                name = loaded.Name,
                category = "Generic Models",
                path = rfa,
                template = System.IO.Path.GetFileName(template),
                parameters = new[] { "Width", "Depth", "Height" }.Select(parameter => new
                {
                    name = parameter, scope = "type", specTypeId = "length", value = "requested"
                }).ToArray(),
                types,
                geometry = new
                {
                    planes = new[] { "Left", "Right", "Front", "Back", "Top" },
                    labelledDimensions = built.LabelledDimensions, equalDimensions = built.EqualDimensions,
                    lockedFaces = built.LockedFaces, referencePlanes = 5
                },
                flexTest,
                next = "Place a type with revit_plan_create {op: place_instance, typeId} (then dry run and apply)."
            };
        }
        finally
        {
            // Runs on success and on any failure. Passing false discards unsaved changes, and the
            // file written by SaveAs is unaffected.
            family.Close(false);
        }
    }

    /// <summary>
    /// The family template: the metric generic model, looked up in the
    /// session family-template directory first, then anywhere below the
    /// standard Autodesk location for this release by version number.
    /// </summary>
    private static string FindGenericModelTemplate(Autodesk.Revit.ApplicationServices.Application application)
    {
        // Candidates are tried in order: the session template directory first, then every match
        // found recursively under the standard folder for this Revit version number. The first
        // path that exists wins.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(application.FamilyTemplatePath))
            candidates.Add(System.IO.Path.Combine(application.FamilyTemplatePath, "Metric Generic Model.rft"));
        string standard = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", $"RVT {application.VersionNumber}", "Family Templates");
        if (System.IO.Directory.Exists(standard))
            candidates.AddRange(System.IO.Directory.GetFiles(standard, "Metric Generic Model.rft", System.IO.SearchOption.AllDirectories));
        // When no candidates were collected, DefaultIfEmpty puts the standard folder into the
        // error message so the message never lists an empty set.
        return candidates.FirstOrDefault(System.IO.File.Exists)
            ?? throw Fail("UNSUPPORTED_OPERATION",
                $"The Metric Generic Model family template was not found (looked in {string.Join("; ", candidates.DefaultIfEmpty(standard))}).");
    }

    /// <summary>
    /// Family geometry transaction: three parameters, the extrusion, five
    /// reference planes, the face alignments and the parameter dimensions,
    /// types named and sized.
    /// </summary>
    private static BuiltFamily BuildBoxFamily(Document family, List<BoxSize> sizes)
    {
        // sizes must be non-empty. Its first entry drives the initial geometry and names the type
        // that stays current.
        BoxSize first = sizes[0];
        var context = new BuildContext { family = family, first = first };
        // Sizes arrive in metres and are divided by MetresPerFoot to get the internal lengths
        // Revit works in.
        double wf = first.Width / MetresPerFoot, df = first.Depth / MetresPerFoot, hf = first.Height / MetresPerFoot;
        using var transaction = new Transaction(family, "AI Forum MCP: build parametric family");
        // Parameters, planes, the extrusion, alignments, dimensions and types are all created in
        // this one transaction, so a failure leaves nothing committed in the family.
        StartCapturingFailures(transaction);
        FamilyManager fm = family.FamilyManager;
        if (fm.CurrentType == null) fm.NewType(first.Name);  // a user-template family may not start with a type
        // The false argument makes Width, Depth and Height type parameters, so each type can carry
        // its own size. The Set calls that follow apply to the current type.
        FamilyParameter width = fm.AddParameter("Width", GroupTypeId.Geometry, SpecTypeId.Length, false);
        FamilyParameter depth = fm.AddParameter("Depth", GroupTypeId.Geometry, SpecTypeId.Length, false);
        FamilyParameter height = fm.AddParameter("Height", GroupTypeId.Geometry, SpecTypeId.Length, false);
        fm.Set(width, wf); fm.Set(depth, df); fm.Set(height, hf);

        // The template must provide a non-template floor plan and elevation, otherwise First
        // throws. An elevation whose name contains Front is preferred, and any elevation is used
        // if none matches.
        ViewPlan plan = new FilteredElementCollector(family).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
            .First(view => !view.IsTemplate && view.ViewType == ViewType.FloorPlan);
        View elevation = new FilteredElementCollector(family).OfClass(typeof(View)).Cast<View>()
            .FirstOrDefault(view => !view.IsTemplate && view.ViewType == ViewType.Elevation
                && view.Name.Contains("Front", StringComparison.OrdinalIgnoreCase))
            ?? new FilteredElementCollector(family).OfClass(typeof(View)).Cast<View>()
                .First(view => !view.IsTemplate && view.ViewType == ViewType.Elevation);
        // The template's existing reference planes, searched below for the two centre planes used
        // in the equality dimensions.
        ReferencePlane[] stock = new FilteredElementCollector(family).OfClass(typeof(ReferencePlane))
            .Cast<ReferencePlane>().ToArray();
        // the two stock planes whose traces mark the model centre
        ReferencePlane refX = stock.First(plane =>
            Math.Abs(Math.Abs(plane.Normal.X) - 1d) < 1e-6 && Math.Abs(plane.BubbleEnd.X) < 1e-6);
        ReferencePlane refY = stock.First(plane =>
            Math.Abs(Math.Abs(plane.Normal.Y) - 1d) < 1e-6 && Math.Abs(plane.BubbleEnd.Y) < 1e-6);
        // The first level is taken as the base: it hosts the bottom-face alignment and is the
        // lower end of the height dimension.
        Level level = new FilteredElementCollector(family).OfClass(typeof(Level)).Cast<Level>().First();
        // Planes are drawn 3 units past the largest size so their traces always extend beyond the
        // box. For example, wf=2, df=1, hf=4 gives a margin of 7.
        double margin = Math.Max(Math.Max(wf, df), hf) + 3d;
        // Left, Right, Front and Back are drawn in plan as vertical planes at half the width or
        // depth from the origin. Top is drawn in the elevation at height hf, with BasisY as its
        // third vector.
        ReferencePlane left = context.CreateReferencePlane("Left", new XYZ(-wf / 2, margin, 0), new XYZ(-wf / 2, -margin, 0), XYZ.BasisZ, plan);
        ReferencePlane right = context.CreateReferencePlane("Right", new XYZ(wf / 2, margin, 0), new XYZ(wf / 2, -margin, 0), XYZ.BasisZ, plan);
        ReferencePlane front = context.CreateReferencePlane("Front", new XYZ(margin, -df / 2, 0), new XYZ(-margin, -df / 2, 0), XYZ.BasisZ, plan);
        ReferencePlane back = context.CreateReferencePlane("Back", new XYZ(margin, df / 2, 0), new XYZ(-margin, df / 2, 0), XYZ.BasisZ, plan);
        ReferencePlane top = context.CreateReferencePlane("Top", new XYZ(margin, 0, hf), new XYZ(-margin, 0, hf), XYZ.BasisY, elevation);

        CurveArray profile = new CurveArray();
        // Corners run counter-clockwise around the origin, and (index+1)%4 joins the last corner
        // back to the first to close the loop.
        XYZ[] corners = { new(-wf / 2, -df / 2, 0), new(wf / 2, -df / 2, 0), new(wf / 2, df / 2, 0), new(-wf / 2, df / 2, 0) };
        for (int index = 0; index < 4; index++)
            profile.Append(Line.CreateBound(corners[index], corners[(index + 1) % 4]));
        CurveArrArray loops = new CurveArrArray();
        loops.Append(profile);
        SketchPlane level0Sketch = SketchPlane.Create(family, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero));
        // A solid extrusion from the z=0 sketch plane up to hf. Regenerate is needed so the
        // extrusion has geometry and face references to align below.
        Extrusion extrusion = family.FamilyCreate.NewExtrusion(true, loops, level0Sketch, hf);
        family.Regenerate();

        // lock each extrusion face to its reference plane -
        // alignments need the view the host plane belongs to.
        int locked = 0;
        // ComputeReferences must be on, otherwise face.Reference is unavailable for NewAlignment.
        // The first solid with positive volume is taken.
        Solid? solid = extrusion.get_Geometry(new Options { ComputeReferences = true })
            .OfType<Solid>().First(item => item.Volume > 0);
        // Each face is matched to the plane its outward normal points toward. The bottom face
        // locks to the level, and faces with any other normal are skipped. For this rectangular
        // extrusion all six faces match, so locked is expected to reach 6.
        foreach (PlanarFace face in solid.Faces.OfType<PlanarFace>())
        {
            XYZ normal = face.FaceNormal;
            (Reference Host, View InView)? target =
                normal.IsAlmostEqualTo(XYZ.BasisX) ? (right.GetReference(), plan)
                : normal.IsAlmostEqualTo(-XYZ.BasisX) ? (left.GetReference(), plan)
                : normal.IsAlmostEqualTo(XYZ.BasisY) ? (back.GetReference(), plan)
                : normal.IsAlmostEqualTo(-XYZ.BasisY) ? (front.GetReference(), plan)
                : normal.IsAlmostEqualTo(XYZ.BasisZ) ? (top.GetReference(), elevation)
                : normal.IsAlmostEqualTo(-XYZ.BasisZ) ? (level.GetPlaneReference(), elevation)
                : null;
            if (target == null) continue;
            Dimension alignment = family.FamilyCreate.NewAlignment(target.Value.InView, target.Value.Host, face.Reference);
            // Locking makes the face follow its plane when a labelled dimension moves the plane.
            alignment.IsLocked = true;
            locked++;
        }

        // labelled parameter dimensions: each dimension measures two
        // parallel reference planes and is labelled to its parameter, so the
        // size is also editable through the dimension itself. An equality
        // dimension through the centre plane keeps width and depth symmetric.
        const double Gap = 1.5;
        // Labelled dimensions sit Gap beyond the box, and the equality dimensions sit at twice Gap
        // so the two rows do not overlap. Width spans Left-Right, Depth spans Front-Back, and
        // Height spans level-to-Top in the elevation.
        context.CreateDimension(plan, new XYZ(-wf / 2, df / 2 + Gap, 0), new XYZ(wf / 2, df / 2 + Gap, 0), new[] { left.GetReference(), right.GetReference() }).FamilyLabel = width;
        context.CreateDimension(plan, new XYZ(wf / 2 + Gap, -df / 2, 0), new XYZ(wf / 2 + Gap, df / 2, 0), new[] { front.GetReference(), back.GetReference() }).FamilyLabel = depth;
        context.CreateDimension(elevation, new XYZ(wf / 2 + Gap, 0, 0), new XYZ(wf / 2 + Gap, 0, hf), new[] { level.GetPlaneReference(), top.GetReference() }).FamilyLabel = height;
        // With three references and equal segments, Left and Right stay equidistant from the
        // centre plane, so the box stays centred on the origin. FlexTest checks exactly this.
        context.CreateDimension(plan, new XYZ(-wf / 2, df / 2 + 2 * Gap, 0), new XYZ(wf / 2, df / 2 + 2 * Gap, 0),
            new[] { left.GetReference(), refX.GetReference(), right.GetReference() }).AreSegmentsEqual = true;
        context.CreateDimension(plan, new XYZ(wf / 2 + 2 * Gap, -df / 2, 0), new XYZ(wf / 2 + 2 * Gap, df / 2, 0),
            new[] { front.GetReference(), refY.GetReference(), back.GetReference() }).AreSegmentsEqual = true;

        // Ensures the type built above carries the family name even when the template's starting
        // type had another name.
        if (fm.CurrentType.Name != first.Name) fm.RenameCurrentType(first.Name);
        foreach (BoxSize extra in sizes.Skip(1))
        {
            // NewType makes the new type current, so the following Set calls size that type and
            // not the first one.
            fm.NewType(extra.Name);
            fm.Set(width, extra.Width / MetresPerFoot);
            fm.Set(depth, extra.Depth / MetresPerFoot);
            fm.Set(height, extra.Height / MetresPerFoot);
        }
        // leave the saved family on the first (flex-capable) type
        fm.CurrentType = fm.Types.Cast<FamilyType>().First(item => item.Name == first.Name);
        CommitOrExplain(transaction);
        // The 3 and 2 are the labelled and equality dimensions created above, and locked is the
        // number of faces actually aligned.
        return new BuiltFamily(extrusion, width, depth, height, 3, 2, locked);
    }

    /// <summary>
    /// Flex the first type through two size cells and check that the
    /// extrusion's bounding box follows the parameters; every change is
    /// rolled back.
    /// </summary>
    private static object[] FlexTest(Document family, BuiltFamily built, BoxSize first)
    {
        // Two test sizes scaled from the first type. A 1 m cube is flexed to 1.5 x 0.75 x 2 and
        // then to 0.5 x 1.25 x 0.5.
        var cells = new[]
        {
            (width: first.Width * 1.5, depth: first.Depth * 0.75, height: first.Height * 2d),
            (width: first.Width * 0.5, depth: first.Depth * 1.25, height: first.Height * 0.5)
        };
        var results = new List<object>();
        // This transaction is never committed, so every parameter change made during the test is
        // discarded.
        using var transaction = new Transaction(family, "AI Forum MCP: flex test");
        StartCapturingFailures(transaction);
        try
        {
            foreach ((double width, double depth, double height) in cells)
            {
                family.FamilyManager.Set(built.Width, width / MetresPerFoot);
                family.FamilyManager.Set(built.Depth, depth / MetresPerFoot);
                family.FamilyManager.Set(built.Height, height / MetresPerFoot);
                family.Regenerate();
                // Passing null asks for the model bounding box of the extrusion rather than one
                // for a view.
                BoundingBoxXYZ box = built.Box.get_BoundingBox(null)!;
                double[] measured = { FeetToMetres(box.Max.X - box.Min.X), FeetToMetres(box.Max.Y - box.Min.Y), FeetToMetres(box.Max.Z - box.Min.Z) };
                // the box must stay centred on the origin in plan
                bool minAtOrigin = Math.Abs(box.Max.X + box.Min.X) < 1e-6
                    && Math.Abs(box.Max.Y + box.Min.Y) < 1e-6;
                // Each measured size must be within 0.0001 m of the requested one, and the box
                // must be centred in plan.
                bool matches = Math.Abs(measured[0] - width) < 0.0001
                    && Math.Abs(measured[1] - depth) < 0.0001 && Math.Abs(measured[2] - height) < 0.0001
                    && minAtOrigin;
                results.Add(new
                {
                    requestedMetres = new[] { width, depth, height },
                    boundingBoxMetres = measured,
                    minAtOrigin,
                    matches
                });
            }
        }
        finally
        {
            // the transaction rolls back whatever the test left uncommitted
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            // Resets the shared capturedFailures field after the test transaction ends.
            capturedFailures = null;
        }
        return results.ToArray();
    }

    private static object GeometryExtractRegion(Document document, JsonElement args)
    {
        // Both extract methods pass ResolveSceneScope's scope to ExtractGeometry. This one adds no
        // checks of its own.
        return ExtractGeometry(document, args, ResolveSceneScope(document, args));
    }

    private static object GeometryExtractElements(Document document, JsonElement args)
    {
        // Only the presence of elementIds is checked here. Its contents are left to
        // ResolveSceneScope and ExtractGeometry.
        if (!args.TryGetProperty("elementIds", out _))
            throw new InvalidOperationException("elementIds is required.");
        return ExtractGeometry(document, args, ResolveSceneScope(document, args));
    }
}
