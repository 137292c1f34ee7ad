/*
 * Builds Revit views and annotations from JSON arguments: a section box on a 3D view, callout,
 * detail and reference views, detail lines and text notes. Each handler reads and range-checks its
 * arguments first, then makes its model changes inside one Transaction that is started through
 * StartCapturingFailures and finished through CommitOrExplain. It returns an anonymous object
 * holding new or affected element ids and the coordinates it used. Bad input raises
 * InvalidOperationException. The name checks in the callout and detail handlers run after the view
 * is created, inside the open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
namespace CybeLio.RevitMcpBridge;

internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    /// <summary>
    /// Fits a rotated box to a 3D view and turns it on. The box frame comes from origin plus three
    /// basis vectors, and min and max are corners in that frame.
    /// </summary>
    private static object Set3DSectionBox(Document document, JsonElement args)
    {
        // Reads a three-number array and rejects NaN, infinity or any magnitude above 1e6. For
        // example, [1, 0, 2e6] fails. A missing key makes GetProperty throw KeyNotFoundException,
        // and a non-numeric item makes GetDouble throw.
        XYZ Vector(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                throw new InvalidOperationException($"{key} must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
                throw new InvalidOperationException($"{key} is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        // GetInt64 throws if viewId is not an integral JSON number.
        var viewId = args.GetProperty("viewId").GetInt64();
        // The `as` cast turns both a missing element and a non-3D view into null, so both give the
        // same error.
        var view = document.GetElement(new ElementId(viewId)) as View3D ?? throw new InvalidOperationException("viewId must reference a Revit 3D view.");
        if (view.IsTemplate)
            throw new InvalidOperationException("Template views cannot receive a section box.");
        var origin = Vector(args, "origin");
        var basisX = Vector(args, "basisX");
        var basisY = Vector(args, "basisY");
        var basisZ = Vector(args, "basisZ");
        var min = Vector(args, "min");
        var max = Vector(args, "max");
        // Each axis must have a positive extent in the local frame. min (0,0,0) with max (10,0,5)
        // fails on Y.
        if (min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
            throw new InvalidOperationException("min must be strictly less than max in every local direction.");
        // Checks for unit length within 1e-4, pairwise dot products within 1e-4, and a triple
        // product of at least 0.999 for right-handedness. X=(1,0,0), Y=(0,1,0), Z=(0,0,-1) gives
        // X×Y=(0,0,1), whose dot with Z is -1, so that frame is rejected.
        if (Math.Abs(basisX.GetLength() - 1) > 1e-4 || Math.Abs(basisY.GetLength() - 1) > 1e-4 ||
            Math.Abs(basisZ.GetLength() - 1) > 1e-4 || Math.Abs(basisX.DotProduct(basisY)) > 1e-4 ||
            Math.Abs(basisX.DotProduct(basisZ)) > 1e-4 || Math.Abs(basisY.DotProduct(basisZ)) > 1e-4 ||
            basisX.CrossProduct(basisY).DotProduct(basisZ) < 0.999)
            throw new InvalidOperationException("basisX, basisY and basisZ must be unit-length, orthogonal and right-handed.");
        var transform = Transform.Identity;
        transform.Origin = origin;
        transform.BasisX = basisX;
        transform.BasisY = basisY;
        transform.BasisZ = basisZ;
        // Min and Max are read in the local coordinates set by Transform, not in model
        // coordinates.
        var box = new BoundingBoxXYZ { Transform = transform, Min = min, Max = max };
        using var tx = new Transaction(document, "AI Forum MCP: set 3D section box");
        StartCapturingFailures(tx);
        // The box is set first and then activated, so the view shows it even if its section box
        // was switched off before.
        view.SetSectionBox(box);
        view.IsSectionBoxActive = true;
        CommitOrExplain(tx);
        // isActive is read back from the view after commit rather than echoed from the request.
        return new
        {
            viewId = view.Id.Value,
            isActive = view.IsSectionBoxActive,
            origin = (double[])[origin.X, origin.Y, origin.Z],
            min = (double[])[min.X, min.Y, min.Z],
            max = (double[])[max.X, max.Y, max.Z],
        };
    }

    /// <summary>
    /// Creates a callout view on a plan, section, elevation or detail parent. The rectangle is
    /// given by two corner points, and the view family type is chosen by the caller.
    /// </summary>
    private static object CreateCalloutView(Document document, JsonElement args)
    {
        // Same parsing and ±1e6 finite-range check as the other point readers. A missing key or a
        // non-number throws before any transaction is opened.
        XYZ Point(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                throw new InvalidOperationException($"{key} must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
                throw new InvalidOperationException($"{key} is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        var parentViewId = args.GetProperty("parentViewId").GetInt64();
        var parent = document.GetElement(new ElementId(parentViewId)) as View ?? throw new InvalidOperationException("parentViewId must reference a Revit view.");
        if (parent.IsTemplate)
            throw new InvalidOperationException("Template views cannot host callouts.");
        // Any parent other than ViewPlan or ViewSection is refused here, so 3D and drafting views
        // never reach CreateCallout.
        if (parent is not (ViewPlan or ViewSection))
            throw new InvalidOperationException("Callouts require a plan, section, elevation or detail parent view.");
        var viewTypeId = args.GetProperty("viewFamilyTypeId").GetInt64();
        // The type's view family is not checked here. An incompatible parent/type pair is left to
        // CreateCallout, and a null result is turned into the error below.
        var viewType = document.GetElement(new ElementId(viewTypeId)) as ViewFamilyType ?? throw new InvalidOperationException("viewFamilyTypeId must reference a view family type.");
        var point1 = Point(args, "point1");
        var point2 = Point(args, "point2");
        // Only the distance between the corners is tested. Corners (0,0,0) and (0.0005,0,0) are
        // rejected as closer than 0.001.
        if (point1.DistanceTo(point2) < 0.001)
            throw new InvalidOperationException("point1 and point2 must define a non-degenerate callout rectangle.");
        using var tx = new Transaction(document, "AI Forum MCP: create callout view");
        StartCapturingFailures(tx);
        var created = ViewSection.CreateCallout(document, parent.Id, viewType.Id, point1, point2) ??
                      throw new InvalidOperationException("Revit could not create the callout view for the selected parent/type combination.");
        // The name is optional. A missing, null or empty name keeps the name Revit assigns, and
        // GetString throws if the value is not a string or null.
        if (args.TryGetProperty("name", out var nameElement))
        {
            var name = nameElement.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                // This throw happens after the callout exists, so tx is disposed without reaching
                // CommitOrExplain.
                if (name.Length > 200 || name.Contains('\n')) throw new InvalidOperationException("Callout view name is outside the allowed range.");
                created.Name = name;
            }
        }
        CommitOrExplain(tx);
        return new
        {
            viewId = created.Id.Value,
            name = created.Name,
            parentViewId = parent.Id.Value,
            viewFamilyTypeId = viewType.Id.Value,
            point1 = (double[])[point1.X, point1.Y, point1.Z],
            point2 = (double[])[point2.X, point2.Y, point2.Z],
        };
    }

    /// <summary>
    /// Creates a free-standing detail view whose extent and orientation come from a transformed
    /// bounding box. The view type may be given or looked up.
    /// </summary>
    private static object CreateDetailView(Document document, JsonElement args)
    {
        // Reads and range-checks a three-number array, as in Set3DSectionBox.
        XYZ Vector(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                throw new InvalidOperationException($"{key} must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
                throw new InvalidOperationException($"{key} is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        // A missing viewFamilyTypeId, or any value of zero or less, selects the lookup path below
        // instead of a direct element fetch.
        var typeId = args.TryGetProperty("viewFamilyTypeId", out var typeElement) ? typeElement.GetInt64() : 0;
        // The fallback takes the first ViewFamilyType of the Detail family in collector order. If
        // several detail types exist, that order decides which one is used.
        var type = typeId > 0
            ? document.GetElement(new ElementId(typeId)) as ViewFamilyType
            : new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(type => type.ViewFamily == ViewFamily.Detail);
        // One check covers both paths: a given id that is missing or not a Detail type, and a
        // project with no detail type.
        if (type is null || type.ViewFamily != ViewFamily.Detail)
            throw new InvalidOperationException("viewFamilyTypeId must reference a Detail ViewFamilyType, or a detail type must exist in the project.");
        var origin = Vector(args, "origin");
        var basisX = Vector(args, "basisX");
        var basisY = Vector(args, "basisY");
        var basisZ = Vector(args, "basisZ");
        var min = Vector(args, "min");
        var max = Vector(args, "max");
        // Local extents must be positive on all three axes, as for the 3D section box.
        if (min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
            throw new InvalidOperationException("min must be strictly less than max in every local direction.");
        // Unlike Set3DSectionBox, this test has no triple-product term, so a unit, orthogonal but
        // left-handed frame passes here.
        if (Math.Abs(basisX.GetLength() - 1) > 1e-4 || Math.Abs(basisY.GetLength() - 1) > 1e-4 ||
            Math.Abs(basisZ.GetLength() - 1) > 1e-4 || Math.Abs(basisX.DotProduct(basisY)) > 1e-4 ||
            Math.Abs(basisX.DotProduct(basisZ)) > 1e-4 || Math.Abs(basisY.DotProduct(basisZ)) > 1e-4)
            throw new InvalidOperationException("basisX, basisY and basisZ must be unit-length orthogonal vectors.");
        var transform = Transform.Identity;
        transform.Origin = origin;
        transform.BasisX = basisX;
        transform.BasisY = basisY;
        transform.BasisZ = basisZ;
        var boundingBox = new BoundingBoxXYZ { Transform = transform, Min = min, Max = max };
        using var tx = new Transaction(document, "AI Forum MCP: create detail view");
        StartCapturingFailures(tx);
        // CreateDetail returning null is reported as an error, which also keeps created non-null
        // for the naming step.
        var created = ViewSection.CreateDetail(document, type.Id, boundingBox) ??
                      throw new InvalidOperationException("Revit could not create the detail view.");
        if (args.TryGetProperty("name", out var nameValue))
        {
            var name = nameValue.GetString();
            if (!string.IsNullOrEmpty(name))
            {
                // Same 200-character and no-newline rule as callout names. It is checked after
                // creation, inside the open transaction.
                if (name.Length > 200 || name.Contains('\n')) throw new InvalidOperationException("Detail view name is outside the allowed range.");
                created.Name = name;
            }
        }
        CommitOrExplain(tx);
        return new
        {
            viewId = created.Id.Value,
            name = created.Name,
            viewFamilyTypeId = type.Id.Value,
            origin = (double[])[origin.X, origin.Y, origin.Z],
            min = (double[])[min.X, min.Y, min.Z],
            max = (double[])[max.X, max.Y, max.Z],
        };
    }

    /// <summary>
    /// Places a reference callout in a parent view that points at an existing view, so no new view
    /// is created.
    /// </summary>
    private static object CreateReferenceCallout(Document document, JsonElement args)
    {
        // Reads and range-checks a three-number array, as in CreateCalloutView.
        XYZ Point(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                throw new InvalidOperationException($"{key} must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
                throw new InvalidOperationException($"{key} is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        var parentId = args.GetProperty("parentViewId").GetInt64();
        var referencedId = args.GetProperty("referencedViewId").GetInt64();
        // Equal ids are rejected before any document lookup.
        if (parentId == referencedId)
            throw new InvalidOperationException("parentViewId and referencedViewId must be different.");
        var parent = document.GetElement(new ElementId(parentId)) as View ?? throw new InvalidOperationException("parentViewId must reference a Revit view.");
        // Any non-template View is accepted as either end here. Whether the pair is allowed is
        // left to CreateReferenceCallout.
        var referenced = document.GetElement(new ElementId(referencedId)) as View ?? throw new InvalidOperationException("referencedViewId must reference a Revit view.");
        if (parent.IsTemplate || referenced.IsTemplate)
            throw new InvalidOperationException("Template views cannot participate in reference callouts.");
        var point1 = Point(args, "point1");
        var point2 = Point(args, "point2");
        if (point1.DistanceTo(point2) < 0.001)
            throw new InvalidOperationException("point1 and point2 must define a non-degenerate reference callout rectangle.");
        using var tx = new Transaction(document, "AI Forum MCP: create reference callout");
        StartCapturingFailures(tx);
        // The call's return value is not kept, so the response echoes only the input ids and
        // points.
        ViewSection.CreateReferenceCallout(document, parent.Id, referenced.Id, point1, point2);
        CommitOrExplain(tx);
        return new
        {
            parentViewId = parent.Id.Value,
            referencedViewId = referenced.Id.Value,
            point1 = (double[])[point1.X, point1.Y, point1.Z],
            point2 = (double[])[point2.X, point2.Y, point2.Z],
        };
    }

    /// <summary>
    /// Places a reference section in a parent view that points at an existing section, detail or
    /// elevation view, with its line running from headPoint to tailPoint.
    /// </summary>
    private static object CreateReferenceSection(Document document, JsonElement args)
    {
        // Reads and range-checks a three-number array, as in the other handlers.
        XYZ Point(JsonElement parent, string key)
        {
            var value = parent.GetProperty(key);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
                throw new InvalidOperationException($"{key} must contain three numbers.");
            var values = value.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
                throw new InvalidOperationException($"{key} is outside the allowed finite range.");
            return new XYZ(values[0], values[1], values[2]);
        }
        var parentId = args.GetProperty("parentViewId").GetInt64();
        var referencedId = args.GetProperty("referencedViewId").GetInt64();
        if (parentId == referencedId)
            throw new InvalidOperationException("parentViewId and referencedViewId must be different.");
        var parent = document.GetElement(new ElementId(parentId)) as View ?? throw new InvalidOperationException("parentViewId must reference a Revit view.");
        // Unlike the reference callout, the referenced view must be a ViewSection, so plans and 3D
        // views are refused here.
        var referenced = document.GetElement(new ElementId(referencedId)) as ViewSection ?? throw new InvalidOperationException("referencedViewId must reference a section, detail or elevation view.");
        if (parent.IsTemplate || referenced.IsTemplate)
            throw new InvalidOperationException("Template views cannot participate in reference sections.");
        var head = Point(args, "headPoint");
        var tail = Point(args, "tailPoint");
        // Head and tail closer than 0.001 are refused, because they would give no direction for
        // the section line.
        if (head.DistanceTo(tail) < 0.001)
            throw new InvalidOperationException("headPoint and tailPoint must define a non-degenerate reference section.");
        using var tx = new Transaction(document, "AI Forum MCP: create reference section");
        StartCapturingFailures(tx);
        ViewSection.CreateReferenceSection(document, parent.Id, referenced.Id, head, tail);
        CommitOrExplain(tx);
        return new
        {
            parentViewId = parent.Id.Value,
            referencedViewId = referenced.Id.Value,
            headPoint = (double[])[head.X, head.Y, head.Z],
            tailPoint = (double[])[tail.X, tail.Y, tail.Z],
        };
    }

    /// <summary>
    /// Draws 1 to 500 straight detail lines in a plan or drafting view, all at the same elevation
    /// (height).
    /// </summary>
    private static object DrawDetailLines(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as View ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        // Views of other kinds, such as sections or 3D views, are refused before the segments are
        // read.
        if (view is not (ViewPlan or ViewDrafting)) throw new InvalidOperationException("Detail lines require a plan or drafting view.");
        // A missing key, a non-array or a count outside 1–500 all produce the same error.
        if (!args.TryGetProperty("segments", out var segmentsElement) || segmentsElement.ValueKind != JsonValueKind.Array ||
            segmentsElement.GetArrayLength() < 1 || segmentsElement.GetArrayLength() > 500)
            throw new InvalidOperationException("segments must contain 1 to 500 line segments.");
        // Every segment is validated before the transaction opens, so one bad entry means no lines
        // are created. Each segment is a flat [x1, y1, x2, y2] array.
        var segments = segmentsElement.EnumerateArray().Select((segment, index) =>
        {
            if (segment.ValueKind != JsonValueKind.Array || segment.GetArrayLength() != 4)
                throw new InvalidOperationException($"segments[{index}] must contain x1,y1,x2,y2.");
            var values = segment.EnumerateArray().Select(item => item.GetDouble()).ToArray();
            if (values.Any(value => double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e6))
                throw new InvalidOperationException($"segments[{index}] is outside the allowed finite range.");
            // A segment is degenerate only when both deltas are under 0.0001. [0,0,0.00005,0] is
            // rejected, while [0,0,0.00005,1] is accepted.
            if (Math.Abs(values[0] - values[2]) < 0.0001 && Math.Abs(values[1] - values[3]) < 0.0001)
                throw new InvalidOperationException($"segments[{index}] is degenerate.");
            return values;
        }).ToArray();
        // height is optional and defaults to 0.0. The same z is applied to both ends of every
        // segment, so all lines are horizontal.
        var z = args.TryGetProperty("height", out var zElement) ? zElement.GetDouble() : 0.0;
        if (double.IsNaN(z) || double.IsInfinity(z) || Math.Abs(z) > 1e6)
            throw new InvalidOperationException("height is outside the allowed finite range.");
        using var tx = new Transaction(document, "AI Forum MCP: draw detail lines");
        StartCapturingFailures(tx);
        // ToArray forces the lazy Select to run while tx is still open, so every curve is created
        // before commit. Curve order matches segment order.
        var curves = segments.Select(values => document.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(values[0], values[1], z), new XYZ(values[2], values[3], z)))).ToArray();
        CommitOrExplain(tx);
        // curveIds are listed in the same order as the input segments.
        return new { viewId = view.Id.Value, count = curves.Length, curveIds = curves.Select(curve => curve.Id.Value).ToArray() };
    }

    /// <summary>
    /// Places 1 to 200 text notes in a plan or drafting view, all with the same text note type.
    /// </summary>
    private static object CreateTextNotes(Document document, JsonElement args)
    {
        var viewId = args.GetProperty("viewId").GetInt64();
        var view = document.GetElement(new ElementId(viewId)) as View ?? throw new InvalidOperationException("viewId must reference a Revit view.");
        if (view is not (ViewPlan or ViewDrafting)) throw new InvalidOperationException("Text notes require a plan or drafting view.");
        if (!args.TryGetProperty("notes", out var notesElement) || notesElement.ValueKind != JsonValueKind.Array ||
            notesElement.GetArrayLength() < 1 || notesElement.GetArrayLength() > 200)
            throw new InvalidOperationException("notes must contain 1 to 200 items.");
        // Each item is an {x, y, text} object or an [x, y, text] array. Arrays are converted to
        // the object form, so both shapes go through one validation path.
        var notes = notesElement.EnumerateArray().Select((raw, index) =>
        {
            // For example, [3.5, 2, "A"] becomes {"x":3.5,"y":2,"text":"A"}. An array of any other
            // length falls through to the object check below and is rejected.
            if (raw.ValueKind == JsonValueKind.Array && raw.GetArrayLength() == 3)
                raw = JsonSerializer.SerializeToElement(new { x = raw[0].GetDouble(), y = raw[1].GetDouble(), text = raw[2].GetString() });
            if (raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty("x", out var xElement) || !raw.TryGetProperty("y", out var yElement) || !raw.TryGetProperty("text", out var textElement))
                throw new InvalidOperationException($"notes[{index}] must be {{x, y, text}} or [x, y, text].");
            var x = xElement.GetDouble();
            var y = yElement.GetDouble();
            // A null text becomes empty and is then refused by the length check below.
            var text = textElement.GetString() ?? string.Empty;
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y) || Math.Abs(x) > 1e6 || Math.Abs(y) > 1e6)
                throw new InvalidOperationException($"notes[{index}] coordinates are outside the allowed finite range.");
            // Text length is capped at 2000 characters. Any text containing a NUL character is
            // refused.
            if (text.Length < 1 || text.Length > 2000 || text.Contains('\0'))
                throw new InvalidOperationException($"notes[{index}] text is outside the allowed range.");
            return (x, y, text);
        }).ToArray();
        // The first TextNoteType in collector order is used for every note, and no caller choice
        // exists. Its name is reported back.
        var noteType = new FilteredElementCollector(document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().FirstOrDefault() ?? throw new InvalidOperationException("No text note type exists in the project.");
        using var tx = new Transaction(document, "AI Forum MCP: create text notes");
        StartCapturingFailures(tx);
        // Notes are placed at z = 0 in the view. As with the detail lines, ToArray runs all
        // TextNote.Create calls before CommitOrExplain.
        var created = notes.Select(note => TextNote.Create(document, view.Id, new XYZ(note.x, note.y, 0), note.text, noteType.Id)).ToArray();
        CommitOrExplain(tx);
        // textNoteIds are listed in the same order as the input notes.
        return new { viewId = view.Id.Value, count = created.Length, textNoteIds = created.Select(note => note.Id.Value).ToArray(), textNoteType = noteType.Name };
    }
}
