/*
 * Captures a Revit view and later draws element-id labels onto the saved picture. At capture time
 * a view is resolved and may be given a temporary world-space crop. Its metadata and hidden state
 * are gathered, and a CaptureFrame records the view's origin, axes, scale, paper outline and the
 * image size. The overlay request reloads a stored capture and its frame. It projects each chosen
 * element's anchor through PaperPoint and then PixelOf into that image's pixels. It places
 * non-overlapping labels and writes a new PNG beside the original. The frame must describe the
 * same width and height as the saved image.
 */
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Color = System.Drawing.Color;

namespace CybeLio.RevitMcpBridge;

/// <summary>
/// Executes model work on Revit's main thread via the IExternalEventHandler contract.
/// </summary>
internal sealed partial class RequestHandler : IExternalEventHandler, IDisposable
{
    // Crop bounds are given in world coordinates, so map their eight corners into the view/crop frame first.
    private static void ApplyTemporaryCrop(Document document, View view, CaptureCrop crop)
    {
        // The existing crop box supplies the Transform and the Z range; only its X and Y extents
        // are replaced below.
        var preserved = view.CropBox;
        // The inverse maps world points into crop-local coordinates.
        var toLocal = preserved.Transform.Inverse;
        // A world box becomes skewed in a rotated view frame, so all eight corners are mapped and
        // their min and max taken. For example, a 10 by 10 box in a view rotated 45° spans about
        // 14.1 local units in X.
        var corners = new[] { crop.Min.X, crop.Max.X }
            .SelectMany(x => new[] { crop.Min.Y, crop.Max.Y }.SelectMany(y => new[] { crop.Min.Z, crop.Max.Z }.Select(z => toLocal.OfPoint(new XYZ(x, y, z))))).ToArray();
        view.CropBoxActive = true;
        view.CropBoxVisible = false;
        // The parameter may not exist on every view type, so the Set is skipped when it is null.
        view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.Set(1);
        // The margin widens X and Y only, and depth keeps the preserved Z. For example, corners
        // spanning X 2..8 with a margin of 1 give 1..9.
        view.CropBox = new BoundingBoxXYZ
        {
            Transform = preserved.Transform, Min = new XYZ(corners.Min(point => point.X) - crop.MarginFeet, corners.Min(point => point.Y) - crop.MarginFeet, preserved.Min.Z),
            Max = new XYZ(corners.Max(point => point.X) + crop.MarginFeet, corners.Max(point => point.Y) + crop.MarginFeet, preserved.Max.Z)
        };
        // Regenerating applies the new crop before anything is exported from the view.
        document.Regenerate();
    }

    private static View ResolveCaptureView(Document document, JsonElement args)
    {
        // A non-null viewId must resolve to a View, or the request fails. GetInt64 throws on
        // non-integer JSON. Without viewId the active view is used.
        var view = args.TryGetProperty("viewId", out var vid) && vid.ValueKind != JsonValueKind.Null
            ? document.GetElement(new ElementId(vid.GetInt64())) as View ?? throw new InvalidOperationException("viewId must reference a Revit view.")
            : document.ActiveView ?? throw new InvalidOperationException("There is no active view; give viewId.");
        if (view.IsTemplate) throw new InvalidOperationException("View templates cannot be captured.");
        if (!view.CanBePrinted) throw new InvalidOperationException($"View \"{view.Name}\" ({view.ViewType}) cannot be exported as an image.");
        return view;
    }

    /// <summary>
    /// Builds an anonymous object for JSON output. Positions pass through PointToMetres, and crop
    /// data appears only while the crop box is active.
    /// </summary>
    private static object ViewMetadata(Document document, View view) => new
    {
        viewId = view.Id.Value, name = view.Name, viewType = view.ViewType.ToString(), scale = view.Scale,
        detailLevel = view.DetailLevel.ToString(), displayStyle = view.DisplayStyle.ToString(),
        viewTemplate = NamedRef(document, view.ViewTemplateId), level = LevelRef(document, view.GenLevel?.Id),
        perspective = view is View3D v3 && v3.IsPerspective, origin = PointToMetres(view.Origin), right = Direction(view.RightDirection),
        up = Direction(view.UpDirection), forward = Direction(view.ViewDirection),
        cropActive = view.CropBoxActive, cropVisible = view.CropBoxVisible,
        cropFeet = view.CropBoxActive && view.CropBox is { } b ? new { min = PointToMetres(b.Min), max = PointToMetres(b.Max), originFeet = PointToMetres(b.Transform.Origin), frame = "view crop coordinates" } : null
    };

    // Ids of scene-category elements hidden in the view (at most 500), the scene categories hidden there and the view's filters with their visibility.
    private static HiddenState HiddenInView(Document document, View view)
    {
        // This scans every non-type element in the scene categories and tests IsHidden per view.
        // Only the first 500 matches are kept.
        var ids = new FilteredElementCollector(document).WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(DefaultSceneCategories))
            .Where(element => element.IsHidden(view)).Select(element => element.Id.Value).Take(500).ToArray();
        // Categories absent from the document come back null and are dropped. CanCategoryBeHidden
        // is checked before GetCategoryHidden is read.
        var categories = DefaultSceneCategories.Select(category => Category.GetCategory(document, category))
            .Where(category => category is not null && view.CanCategoryBeHidden(category!.Id) && view.GetCategoryHidden(category.Id))
            .Select(category => category!.Name).ToArray();
        // Views that do not allow graphics overrides report an empty filter list.
        var filters = view.AreGraphicsOverridesAllowed()
            ? view.GetFilters().Select(id => (object)new { id = id.Value, name = document.GetElement(id)?.Name, visible = view.GetFilterVisibility(id) }).ToArray() : [];
        return new HiddenState(ids, categories, filters);
    }

    /// <summary>
    /// Returns null, with a warning, for any view that cannot be projected orthographically.
    /// CaptureOverlay later refuses a capture without a frame.
    /// </summary>
    private static CaptureFrame? CaptureFrameOf(View view, int width, int height, ISet<string> warnings)
    {
        double[] Raw(XYZ value) => [value.X, value.Y, value.Z];
        if (view is View3D v3 && v3.IsPerspective) { warnings.Add("overlay_unavailable:perspective_view"); return null; }
        // Sheets, schedules, reports, drafting views, legends, walkthroughs and renderings have no model frame to project through.
        if (view is ViewSheet || view is ViewSchedule || view.ViewType is ViewType.Report or ViewType.DraftingView or ViewType.Legend or ViewType.Walkthrough or ViewType.Rendering)
        { warnings.Add($"overlay_unavailable:{view.ViewType}"); return null; }
        var outline = view.Outline;
        var extentU = outline.Max.U - outline.Min.U;
        var extentV = outline.Max.V - outline.Min.V;
        // A zero-width or zero-height outline or a zero scale would divide by zero in PaperPoint
        // and PixelOf.
        if (extentU <= 1e-9 || extentV <= 1e-9 || view.Scale <= 0) { warnings.Add("overlay_unavailable:empty_view_outline"); return null; }
        // Compares the outline's aspect ratio with the image's. For example, an outline of 2 by 1
        // against a 1600×900 image gives 2 / 1.778 − 1 ≈ 0.125, which exceeds 0.02 and adds a
        // warning.
        var mismatch = Math.Abs(extentU / extentV / ((double)width / height) - 1);
        if (mismatch > 0.02) warnings.Add("frame_aspect_mismatch:" + mismatch.ToString("0.000", CultureInfo.InvariantCulture));
        // Vectors are kept as plain double arrays so the frame can travel with the stored capture
        // metadata.
        return new CaptureFrame(view.Id.Value, Raw(view.Origin), Raw(view.RightDirection), Raw(view.UpDirection), Raw(view.ViewDirection), view.Scale,
            outline.Min.U, outline.Min.V, outline.Max.U, outline.Max.V, width, height);
    }

    /// <summary>
    /// The dot products with Right and Up give distances along the view axes; the view direction is
    /// ignored, so depth drops out. Dividing by Scale turns model feet into paper units that match
    /// the outline's U and V. For example, 100 ft to the right in a 1:100 view gives 1.0.
    /// </summary>
    private static (double Right, double Up) PaperPoint(CaptureFrame frame, XYZ point)
    {
        var dx = point.X - frame.Origin[0];
        var dy = point.Y - frame.Origin[1];
        var dz = point.Z - frame.Origin[2];
        return ((dx * frame.Right[0] + dy * frame.Right[1] + dz * frame.Right[2]) / frame.Scale,
            (dx * frame.Up[0] + dy * frame.Up[1] + dz * frame.Up[2]) / frame.Scale);
    }

    // Top-left pixel origin; Y flips because Up runs from the outline's bottom edge.
    private static (double X, double Y) PixelOf(CaptureFrame frame, double u, double v)
        => ((u - frame.MinU) / (frame.MaxU - frame.MinU) * frame.Width, (frame.MaxV - v) / (frame.MaxV - frame.MinV) * frame.Height);

    // Every element's anchor is projected through the same frame the picture was taken with.
    private static object CaptureOverlay(Document document, JsonElement args)
    {
        // Yields the stored capture metadata and the folder holding its image.png.
        var (meta, folder) = LoadCapture(args, "captureId");
        var frame = meta.Frame ?? throw new InvalidOperationException("This capture has no projection frame (perspective, sheet, schedule or drafting view); capture a plan, section, elevation or orthographic 3D view.");
        // Notes are de-duplicated and returned in ordinal order.
        var notes = new SortedSet<string>(StringComparer.Ordinal);
        // A changed model still gets labels, but the result is flagged because anchors may have
        // moved.
        if (meta.ModelRevision != ModelRevisionId(document)) notes.Add("model_changed_since_capture");

        // Explicit ids may be anywhere in the model; the automatic form stays on the element ids the viewer was showing, intersected with the categories a scene picture is drawn from.
        Element[] elements;
        if (args.TryGetProperty("elementIds", out var idsArg) && idsArg.ValueKind != JsonValueKind.Null)
        {
            // Explicit ids are bounded by the same OverlayLabelLimit that caps the automatic list.
            if (idsArg.ValueKind != JsonValueKind.Array || idsArg.GetArrayLength() is < 1 or > OverlayLabelLimit) throw new InvalidOperationException($"elementIds must contain 1 to {OverlayLabelLimit} element ids.");
            elements = idsArg.EnumerateArray().Select(item =>
            {
                // Non-numeric, fractional, zero and negative ids are rejected. Distinct then drops
                // repeats, so each element is labelled once. One unknown id fails the whole
                // request.
                if (!item.TryGetInt64(out var id) || id <= 0) throw new InvalidOperationException("elementIds must be positive integers.");
                return id;
            }).Distinct().Select(id => document.GetElement(new ElementId(id)) ?? throw new InvalidOperationException($"Element {id} was not found.")).ToArray();
        }
        else
        {
            // The categories are compared as long values of BuiltInCategory.
            var categories = DefaultSceneCategories.Select(category => (long)category).ToHashSet();
            // Ids whose elements were deleted since the capture resolve to null and drop out.
            var inView = meta.VisibleElementIds.Select(id => document.GetElement(new ElementId(id))).Where(element => element?.Category is { } c && categories.Contains((long)c.BuiltInCategory)).Cast<Element>().ToArray();
            // The overlay truncates in stored visible-id order and records that it did so.
            if (inView.Length > OverlayLabelLimit) notes.Add($"labels_limited_to_{OverlayLabelLimit}");
            elements = inView.Take(OverlayLabelLimit).ToArray();
        }

        var labels = new List<object>();
        var unlabelled = new List<long>();
        // The base image.png is only read; drawing happens on the in-memory bitmap, and the result
        // goes to a separate file.
        using var bitmap = LoadBitmap(File.ReadAllBytes(Path.Combine(folder, "image.png")));
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The font size scales with image width. For example, 1200 px or less gives 10 px text
            // and 2400 px gives 20 px.
            using var font = new Font("Segoe UI", Math.Max(10f, bitmap.Width / 120f), FontStyle.Bold, GraphicsUnit.Pixel);
            // Earlier labels claim space first, so element order decides who gets the preferred
            // positions.
            var placed = new List<RectangleF>();
            foreach (var element in elements)
            {
                var anchor = OverlayAnchor(element);
                // Elements with no location and no bounding box are reported in anchorUnavailable.
                if (anchor is null) { unlabelled.Add(element.Id.Value); continue; }
                var (right, up) = PaperPoint(frame, anchor);
                var (px, py) = PixelOf(frame, right, up);
                // A model can project far outside the paper; only elements inside the image are labelled.
                if (px < 0 || py < 0 || px >= bitmap.Width || py >= bitmap.Height) { unlabelled.Add(element.Id.Value); continue; }
                // The kind drives both the label colour and the kind field in the result.
                var kind = NodeKind(element);
                var text = element.Id.Value.ToString(CultureInfo.InvariantCulture);
                var colour = KindColor(kind);
                var size = graphics.MeasureString(text, font);
                var box = PlaceLabel(new PointF((float)px, (float)py), size, placed, bitmap.Width, bitmap.Height);
                placed.Add(box);
                // The stroke stays at least 1.5 px wide and grows only beyond 2100 px of width.
                using var pen = new Pen(colour, Math.Max(1.5f, bitmap.Width / 1400f));
                using var paper = new SolidBrush(Color.FromArgb(235, 255, 255, 255));
                using var ink = new SolidBrush(colour);
                // The leader runs to the box centre and is drawn before the box, so the box fill
                // hides its inner end.
                graphics.DrawLine(pen, (float)px, (float)py, box.X + box.Width / 2f, box.Y + box.Height / 2f);
                graphics.FillEllipse(ink, (float)px - 3f, (float)py - 3f, 6f, 6f);
                // The near-opaque white backing (alpha 235) keeps text readable over linework.
                graphics.FillRectangle(paper, box);
                graphics.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                graphics.DrawString(text, font, ink, box.X + 1f, box.Y);
                // Pixel values are rounded to one decimal for the JSON result.
                labels.Add(new { id = element.Id.Value, kind, text, category = element.Category?.Name, name = element.Name, anchorPixel = new[] { Math.Round(px, 1), Math.Round(py, 1) }, box = new[] { Math.Round(box.X, 1), Math.Round(box.Y, 1), Math.Round(box.Width, 1), Math.Round(box.Height, 1) } });
            }
        }

        var png = EncodePng(bitmap);
        // Builds "ovl-" followed by eight lowercase hex characters from four random bytes, giving
        // each overlay its own file name.
        var overlayId = "ovl-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        File.WriteAllBytes(Path.Combine(folder, overlayId + ".png"), png);
        // InlinePng supplies the embedded image payload together with the dimensions reported for
        // it.
        var (inline, inlineWidth, inlineHeight) = InlinePng(png, bitmap.Width, bitmap.Height);

        return new ImageToolResult(new
        {
            contractVersion = BridgeContractVersion, captureId = meta.CaptureId, overlayId, sceneId = meta.SceneId,
            captureRevision = meta.ModelRevision, currentRevision = ModelRevision(document),
            view = new { id = meta.ViewId, name = meta.ViewName, viewType = meta.ViewType },
            image = new { width = bitmap.Width, height = bitmap.Height, sha256 = Sha256Hex(png), baseImageSha256 = meta.ImageSha256, inlinedWidth = inlineWidth, inlineSaturationSide = inlineHeight },
            label = "label = element id; anchor = location point, curve midpoint or bounding-box centre; colours by kind",
            labels, anchorUnavailable = unlabelled.Count == 0 ? null : unlabelled.ToArray(), notes = notes.ToArray()
        }, inline);
    }

    private static XYZ? OverlayAnchor(Element element)
    {
        // The anchor is the location point if there is one, else the curve's midpoint by
        // normalized parameter, else the centre of the model bounding box.
        if (element.Location is LocationPoint point) return point.Point;
        if (element.Location is LocationCurve curve && curve.Curve is { } c) return c.Evaluate(0.5, true);
        var box = element.get_BoundingBox(null);
        return box is null ? null : (box.Min + box.Max) / 2;
    }

    // Colour by node kind.
    private static Color KindColor(string kind) => kind switch
    {
        "wall" => Color.FromArgb(40, 70, 160), "door" => Color.FromArgb(200, 90, 0), "window" => Color.FromArgb(0, 130, 140),
        "room" => Color.FromArgb(130, 40, 150), "roof" or "floor" or "ceiling" => Color.FromArgb(90, 110, 40), _ => Color.FromArgb(190, 20, 40)
    };

    // Offset from the anchor's upper right, then each remaining corner; stacked or crowded labels would otherwise paint over each other and become unreadable.
    private static RectangleF PlaceLabel(PointF anchor, SizeF size, List<RectangleF> placed, int width, int height)
    {
        // The gap is in pixels and keeps labels clear of the anchor dot, which has a radius of 3
        // px.
        const float gap = 6f;
        // There are eight candidates: four corners, then above and below centred, then left and
        // right farther out.
        var candidates = new[]
        {
            new PointF(anchor.X + gap, anchor.Y - gap - size.Height), new PointF(anchor.X + gap, anchor.Y + gap),
            new PointF(anchor.X - gap - size.Width, anchor.Y - gap - size.Height), new PointF(anchor.X - gap - size.Width, anchor.Y + gap),
            new PointF(anchor.X - size.Width / 2, anchor.Y - 3 * gap - size.Height), new PointF(anchor.X - size.Width / 2, anchor.Y + 3 * gap),
            new PointF(anchor.X + 4 * gap, anchor.Y - size.Height / 2), new PointF(anchor.X - 4 * gap - size.Width, anchor.Y - size.Height / 2)
        };
        // Clamping keeps the box inside the image. A label wider than the image is pinned at 0.
        RectangleF ClampToViewport(PointF p) => new(Math.Max(0, Math.Min(width - size.Width, p.X)), Math.Max(0, Math.Min(height - size.Height, p.Y)), size.Width, size.Height);
        foreach (var candidate in candidates)
        {
            var box = ClampToViewport(candidate);
            // The first clamped candidate that overlaps no earlier label wins.
            if (!placed.Any(other => other.IntersectsWith(box))) return box;
        }
        // When every position collides, the first candidate is used anyway, overlap included.
        return ClampToViewport(candidates[0]);
    }

    /// <summary>
    /// Both captures are loaded with LoadCapture and the comparison is left to CompareCaptures.
    /// </summary>
    private static object CaptureCompare(Document document, JsonElement args)
        => CompareCaptures(LoadCapture(args, "beforeCaptureId"), LoadCapture(args, "afterCaptureId"));
}
