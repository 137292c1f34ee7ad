// Stand-in for the Revit API (Autodesk.Revit.DB.Document): image, PDF, DWG and IFC export and DWG
// import. An image shows each visible element's bounding box projected on the view, black on white;
// PDF pages carry the view names; the DWG file is the stand-in's own text file of those boxes, which
// the import reads back as an import instance.
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>
        /// Picture projects the boxes that Shown collects onto the view plane, and Png encodes the
        /// result for ExportImage. WritePdf builds numbered PDF objects and records their byte
        /// offsets. The DWG export writes tab-separated box lines, which Import reads back into
        /// ImportInstance points. The IFC export lists levels and model elements as entities.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string Folder(string folder) => Directory.Exists(folder) ? folder : throw new Exceptions.ArgumentException("The folder " + folder + " does not exist.");

        private View PrintableView(ElementId id) =>
            GetElement(id) is View { CanBePrinted: true } view ? view : throw new Exceptions.ArgumentException("Element " + id + " is not a printable view.");

        /// <summary>Writes one PNG per view, named FilePath + " - " + ImageExportOptions.GetFileName + ".png".</summary>
        public void ExportImage(ImageExportOptions options)
        {
            var folder = Folder(Path.GetDirectoryName(Path.GetFullPath(options.FilePath)));
            var ids = options.ExportRange == ExportRange.SetOfViews ? options.GetViewsAndSheets() : new List<ElementId> { ActiveView?.Id };
            foreach (var id in ids)
            {
                var view = PrintableView(id);
                // Every image is a PNG here, whatever the file type and resolution options say,
                // unlike Revit, which writes the image format the options ask for.
                File.WriteAllBytes(Path.Combine(folder, $"{Path.GetFileName(options.FilePath)} - {ImageExportOptions.GetFileName(this, id)}.png"), Picture(view, Math.Max(16, options.PixelSize)));
            }
        }

        /// <summary>Model points projected on the view plane, in paper units (the view outline's units).</summary>
        private static (double U, double V) Paper(View view, XYZ point)
        {
            var d = point - view.Origin;
            return (d.DotProduct(view.RightDirection) / view.Scale, d.DotProduct(view.UpDirection) / view.Scale);
        }

        private IEnumerable<(Element Element, BoundingBoxXYZ Box)> Shown(View view) =>
            new FilteredElementCollector(this, view.Id).WhereElementIsNotElementType().Select(e => (e, e.get_BoundingBox(null))).Where(p => p.Item2 != null);

        /// <summary>The view's outline fitted to pixelSize on its longer side; each shown element's projected box drawn 2 px wide.</summary>
        private byte[] Picture(View view, int pixelSize)
        {
            // Only projected box outlines are drawn here, unlike Revit, which exports the view's
            // rendered graphics.
            var outline = view.Outline;
            double extentU = outline.Max.U - outline.Min.U, extentV = outline.Max.V - outline.Min.V;
            bool framed = extentU > 1e-9 && extentV > 1e-9;
            int width = !framed || extentU >= extentV ? pixelSize : Math.Max(1, (int)Math.Round(pixelSize * extentU / extentV));
            int height = !framed || extentV >= extentU ? pixelSize : Math.Max(1, (int)Math.Round(pixelSize * extentV / extentU));
            var ink = new bool[width * height];
            void Span(int x0, int x1, int y0, int y1)
            {
                for (int y = Math.Max(0, y0); y <= Math.Min(height - 1, y1); y++)
                    for (int x = Math.Max(0, x0); x <= Math.Min(width - 1, x1); x++) ink[y * width + x] = true;
            }
            if (framed)
                foreach (var (_, box) in Shown(view))
                {
                    var corners = new[] { box.Min.X, box.Max.X }.SelectMany(x => new[] { box.Min.Y, box.Max.Y }.SelectMany(y => new[] { box.Min.Z, box.Max.Z }.Select(z => Paper(view, new XYZ(x, y, z))))).ToList();
                    double Px(double u) => (u - outline.Min.U) / extentU * width;
                    double Py(double v) => (outline.Max.V - v) / extentV * height;
                    double left = Px(corners.Min(c => c.U)), right = Px(corners.Max(c => c.U)), top = Py(corners.Max(c => c.V)), bottom = Py(corners.Min(c => c.V));
                    if (right < -2 || left > width + 2 || bottom < -2 || top > height + 2) continue;
                    int l = (int)Math.Clamp(Math.Floor(left), -4, width + 4), r = (int)Math.Clamp(Math.Floor(right), -4, width + 4);
                    int t = (int)Math.Clamp(Math.Floor(top), -4, height + 4), b = (int)Math.Clamp(Math.Floor(bottom), -4, height + 4);
                    Span(l, r + 1, t, t + 1); Span(l, r + 1, b, b + 1); Span(l, l + 1, t, b + 1); Span(r, r + 1, t, b + 1);
                }
            return Png(width, height, ink);
        }

        /// <summary>An 8-bit RGB PNG: inked pixels black, the rest white.</summary>
        private static byte[] Png(int width, int height, bool[] ink)
        {
            var raw = new MemoryStream();
            using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            {
                var row = new byte[1 + width * 3];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++) row[1 + 3 * x] = row[2 + 3 * x] = row[3 + 3 * x] = ink[y * width + x] ? (byte)0 : (byte)255;
                    zlib.Write(row);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            void Chunk(string type, byte[] data)
            {
                png.Write(BigEndian(data.Length));
                var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
                png.Write(body);
                uint crc = 0xFFFFFFFF;
                foreach (var b in body)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
                png.Write(BigEndian((int)~crc));
            }
            Chunk("IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            Chunk("IDAT", raw.ToArray());
            Chunk("IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>A minimal PDF with a page per view (its name on it): one file (FileName) when combined, else one per view.</summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            Folder(folder);
            var views = viewIds.Select(PrintableView).ToList();
            if (views.Count == 0) return false;
            // Pages here hold only the view's name, and StopOnError is never read, whereas Revit's
            // PDF export prints each view's graphics.
            if (options.Combine) WritePdf(Path.Combine(folder, (string.IsNullOrEmpty(options.FileName) ? Title : options.FileName) + ".pdf"), views);
            else foreach (var view in views) WritePdf(Path.Combine(folder, ImageExportOptions.GetFileName(this, view.Id) + ".pdf"), new[] { view });
            return true;
        }

        private static void WritePdf(string path, IReadOnlyList<View> views)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (var view in views)
            {
                var name = new string(view.Name.Select(c => c is < ' ' or > '~' ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
                var content = $"BT /F1 14 Tf 40 550 Td ({name}) Tj ET";
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
                kids.Add($"{objects.Count} 0 R");
            }
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }

        private const string DwgHeader = "REVIT-STANDIN-DWG 1";

        /// <summary>The stand-in's own DWG: a header, then per view its name and the boxes of the elements it shows.</summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            // The .dwg written here is plain text in this stub's own format and the options are
            // not read, unlike Revit, which writes a real AutoCAD drawing.
            Folder(folder);
            var lines = new List<string> { DwgHeader };
            foreach (var view in views.Select(PrintableView))
            {
                lines.Add($"view\t{view.Id}\t{view.Name}");
                lines.AddRange(Shown(view).Select(p => string.Join("\t", new[] { "box", p.Element.Id.ToString(), p.Element.Category?.Name ?? string.Empty }
                    .Concat(new[] { p.Box.Min.X, p.Box.Min.Y, p.Box.Min.Z, p.Box.Max.X, p.Box.Max.Y, p.Box.Max.Z }.Select(v => v.ToString("R", Inv))))));
            }
            File.WriteAllLines(Path.Combine(folder, name + ".dwg"), lines);
            return true;
        }

        /// <summary>Reads a stand-in DWG back as one import instance spanning its boxes; any other file is not understood.</summary>
        public bool Import(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            elementId = ElementId.InvalidElementId;
            if (pDBView == null || pDBView.IsTemplate) throw new Exceptions.ArgumentException("The view cannot receive an import.");
            if (!File.Exists(file)) throw new Exceptions.FileNotFoundException("The file " + file + " does not exist.");
            var lines = File.ReadAllLines(file);
            // Any file without this stub's header gives false, so real drawings cannot be imported
            // here as they can in Revit.
            if (lines.Length == 0 || lines[0] != DwgHeader) return false;
            var points = lines.Where(l => l.StartsWith("box\t", StringComparison.Ordinal)).Select(l => l.Split('\t').Skip(3).Select(v => double.Parse(v, Inv)).ToArray())
                .SelectMany(v => new[] { new XYZ(v[0], v[1], v[2]), new XYZ(v[3], v[4], v[5]) }).ToList();
            var import = Add(new ImportInstance { Name = Path.GetFileName(file), points = points, LevelId = pDBView.GenLevel?.Id ?? ElementId.InvalidElementId }, BuiltInCategory.OST_ImportObjectStyles);
            elementId = import.Id;
            return true;
        }

        /// <summary>A plain IFC (STEP) file: the project, its levels as storeys and its model elements, one entity each.</summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            RequireTransaction();
            Folder(folder);
            string Text(string value) => "'" + (value ?? string.Empty).Replace("'", "''") + "'";
            string Guid22(Element e) => Text(e.UniqueId.Replace("-", string.Empty)[..22]);
            var lines = new List<string>
            {
                "ISO-10303-21;", "HEADER;", "FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');",
                $"FILE_NAME({Text(name + ".ifc")},{Text(DateTime.UtcNow.ToString("s", Inv))},(''),(''),'Revit stand-in','Revit','');",
                "FILE_SCHEMA(('IFC4'));", "ENDSEC;", "DATA;", $"#1=IFCPROJECT({Text(version.ToString("N")[..22])},$,{Text(Title)},$,$,$,$,$,$);",
            };
            int n = 1;
            foreach (var level in elements.Values.OfType<Level>().OrderBy(l => l.Id.Value))
                lines.Add($"#{++n}=IFCBUILDINGSTOREY({Guid22(level)},$,{Text(level.Name)},$,$,$,$,$,.ELEMENT.,{level.Elevation.ToString("R", Inv)});");
            // Entities here carry no placement, geometry or spatial containment, and the options
            // are not read, whereas Revit's IFC export writes all of these.
            foreach (var element in elements.Values.Where(e => e is not (ElementType or BasePoint) && e.OwnerViewId == ElementId.InvalidElementId && e.Category?.CategoryType == CategoryType.Model).OrderBy(e => e.Id.Value))
            {
                var entity = element.Category.BuiltInCategory switch
                {
                    BuiltInCategory.OST_Walls => "IFCWALL", BuiltInCategory.OST_Floors => "IFCSLAB", BuiltInCategory.OST_Roofs => "IFCROOF",
                    BuiltInCategory.OST_Ceilings => "IFCCOVERING", BuiltInCategory.OST_Doors => "IFCDOOR", BuiltInCategory.OST_Windows => "IFCWINDOW",
                    BuiltInCategory.OST_Columns or BuiltInCategory.OST_StructuralColumns => "IFCCOLUMN", BuiltInCategory.OST_StructuralFraming => "IFCBEAM",
                    BuiltInCategory.OST_Stairs => "IFCSTAIR", BuiltInCategory.OST_Rooms or BuiltInCategory.OST_MEPSpaces => "IFCSPACE",
                    BuiltInCategory.OST_Furniture => "IFCFURNITURE", _ => "IFCBUILDINGELEMENTPROXY",
                };
                lines.Add($"#{++n}={entity}({Guid22(element)},$,{Text(element.Name)},$,{Text(element.Category.Name)},$,$,{Text(element.Id.ToString())},$);");
            }
            lines.AddRange(new[] { "ENDSEC;", "END-ISO-10303-21;" });
            File.WriteAllLines(Path.Combine(folder, name + ".ifc"), lines);
            return true;
        }
    }

    public partial class ImportInstance
    {
        internal List<XYZ> points = new();
        internal override IEnumerable<XYZ> GeometryPoints() => points;
    }
}
