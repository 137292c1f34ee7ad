// Stands in for PowerPoint's automation object model (PowerPoint.Application, Presentations,
// Presentation, Slides, CustomLayouts of the slide master, Shapes, placeholders, text frames, notes
// pages, PageSetup) as the bridge reaches it through dynamic. A slide is its layout's placeholders
// plus what was written into them; DocumentFormat.OpenXml opens and saves .pptx, and the .pdf save
// holds the slides' text.
using System.Security;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using OfficeStandIn;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Microsoft.Office.Interop.PowerPoint;

public sealed class Application
{
    public Application() => Presentations = new Presentations(this);
    public string Name => "Microsoft PowerPoint";
    public Presentations Presentations { get; }
    public Presentation? ActivePresentation => Presentations.Last;
}

public sealed class Presentations(Application app) : Items<Presentation>
{
    private int made;

    /// <summary>WithWindow -1 (msoTrue) or 0; the stand-in has no windows.</summary>
    public Presentation Add(int WithWindow = -1) => Added(new Presentation(app, "Presentation" + ++made, null));

    public Presentation Open(string FileName)
    {
        string path = Path.GetFullPath(FileName);
        if (List.FirstOrDefault(p => p.FullName == path) is { } open) return open;
        // Only .pptx opens here; PowerPoint also opens .ppt, .pptm, .potx and other presentation
        // formats.
        if (!Path.GetExtension(path).Equals(".pptx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The stand-in PowerPoint opens .pptx files.");
        var presentation = new Presentation(app, Path.GetFileName(path), path);
        presentation.Load(path);
        return Added(presentation);
    }

    internal void Remove(Presentation presentation) => List.Remove(presentation);
}

public sealed class Presentation
{
    private string? path;

    internal Presentation(Application app, string name, string? path)
    {
        Application = app; Name = name; this.path = path;
        Slides = new Slides(this);
        // Six layouts are made here, fewer than in PowerPoint's default Office Theme master, which
        // also has Comparison, Content with Caption, Picture with Caption and two vertical-text
        // layouts.
        foreach (var (layout, shapes) in Layouts.Default) SlideMaster.CustomLayouts.Added(new CustomLayout(layout, shapes.Select(s => new Shape(null, s.Name, s.Type, s.Box, ""))));
    }

    public Application Application { get; }
    public string Name { get; private set; }
    public string FullName => path ?? Name;
    /// <summary>msoTrue (-1) or msoFalse (0).</summary>
    public int Saved { get; set; } = -1;
    public Slides Slides { get; }
    public Master SlideMaster { get; } = new();
    public PageSetup PageSetup { get; } = new();

    public void Save()
    {
        if (path is null) throw new InvalidOperationException($"{Name} has never been saved; save it under a path first.");
        SaveAs(path, 24);
    }

    /// <summary>24 ppSaveAsOpenXMLPresentation (.pptx), 32 ppSaveAsPDF (exported, the presentation keeps its name).</summary>
    public void SaveAs(string FileName, int FileFormat)
    {
        string target = Path.GetFullPath(FileName);
        if (FileFormat == 32)
        {
            // The file holds plain text lines, "Slide n" followed by each non-empty shape text
            // with paragraph breaks turned into spaces, not a rendered PDF as PowerPoint writes,
            // and slide notes are left out.
            PlainFiles.Write(target, Slides.List.SelectMany((s, i) => s.Shapes.List.Select(h => h.Text.Replace('\r', ' ')).Where(t => t.Length > 0).Prepend($"Slide {i + 1}")));
            return;
        }
        // Any format other than 24 and 32 throws here, while PowerPoint's SaveAs accepts many more
        // PpSaveAsFileType values.
        if (FileFormat != 24) throw new ArgumentException($"The stand-in PowerPoint does not save file format {FileFormat}.");
        Pptx.Write(this, target);
        path = target; Name = Path.GetFileName(target); Saved = -1;
    }

    public void Close() => Application.Presentations.Remove(this);

    internal void Load(string file) => Pptx.Read(this, file);
}

public sealed class PageSetup
{
    /// <summary>Points; 960 x 540 is the 16:9 default.</summary>
    public float SlideWidth { get; set; } = 960;
    public float SlideHeight { get; set; } = 540;
}

public sealed class Master
{
    public Items<CustomLayout> CustomLayouts { get; } = new();
}

public sealed class CustomLayout(string name, IEnumerable<Shape> placeholders)
{
    public string Name => name;
    internal readonly List<Shape> Placeholders = placeholders.ToList();
}

public sealed class Slides(Presentation owner) : Items<Slide>
{
    public Slide AddSlide(int Index, CustomLayout pCustomLayout)
    {
        if (Index < 1 || Index > Count + 1) throw new ArgumentException($"Index {Index} is out of range (1 to {Count + 1}).");
        var slide = new Slide(owner, pCustomLayout, pCustomLayout.Placeholders.Select(p => new Shape(owner, p.Name, p.PlaceholderType, p.Box, "")));
        List.Insert(Index - 1, slide);
        owner.Saved = 0;
        return slide;
    }
}

public sealed class Slide
{
    internal Slide(Presentation owner, CustomLayout layout, IEnumerable<Shape> shapes, string notes = "")
    {
        CustomLayout = layout;
        Shapes.List.AddRange(shapes);
        // A notes page holds the slide's image (placeholder type 1) and the notes body (ppPlaceholderBody 2).
        NotesPage.Shapes.List.Add(new Shape(owner, "Slide Image Placeholder 1", 1, [72, 54, 396, 223], ""));
        NotesPage.Shapes.List.Add(new Shape(owner, "Notes Placeholder 2", 2, [54, 297, 432, 351], notes));
    }

    public CustomLayout CustomLayout { get; }
    public Shapes Shapes { get; } = new();
    public SlideRange NotesPage { get; } = new();
    internal string Notes => NotesPage.Shapes.List[1].Text;
}

public sealed class SlideRange
{
    public Shapes Shapes { get; } = new();
}

public sealed class Shapes : Items<Shape>
{
    private Shape? TitleShape => List.FirstOrDefault(s => s.PlaceholderType is 1 or 3);
    /// <summary>msoTrue (-1) when a title or centred-title placeholder is on the slide.</summary>
    public int HasTitle => TitleShape is null ? 0 : -1;
    public Shape Title => TitleShape ?? throw new InvalidOperationException("The slide has no title placeholder.");

    public Items<Shape> Placeholders
    {
        get
        {
            var placeholders = new Items<Shape>();
            placeholders.List.AddRange(List.Where(s => s.PlaceholderType is not null));
            return placeholders;
        }
    }
}

public sealed class Shape(Presentation? owner, string name, int? placeholderType, float[] box, string text)
{
    internal readonly int? PlaceholderType = placeholderType;
    internal readonly float[] Box = box;
    internal string Text = text;
    internal Presentation? Owner => owner;

    public string Name => name;
    /// <summary>msoPlaceholder 14, msoTextBox 17.</summary>
    public int Type => PlaceholderType is null ? 17 : 14;
    public float Left => Box[0];
    public float Top => Box[1];
    public float Width => Box[2];
    public float Height => Box[3];
    public int HasTextFrame => -1;
    public TextFrame TextFrame => new(this);
    public PlaceholderFormat PlaceholderFormat => PlaceholderType is int type ? new(type) : throw new InvalidOperationException($"{name} is not a placeholder.");
}

public sealed class PlaceholderFormat(int type)
{
    /// <summary>PpPlaceholderType: 1 title, 2 body, 3 centre title, 4 subtitle, 7 object ...</summary>
    public int Type => type;
}

public sealed class TextFrame(Shape shape)
{
    public int HasText => shape.Text.Length > 0 ? -1 : 0;
    public TextRange TextRange => new(shape);
}

public sealed class TextRange(Shape shape)
{
    /// <summary>Paragraphs are separated by \r.</summary>
    public string Text
    {
        get => shape.Text;
        set { shape.Text = value; if (shape.Owner is { } owner) owner.Saved = 0; }
    }
}

/// <summary>The layouts of the default slide master, placeholders in points on a 960 x 540 slide.</summary>
internal static class Layouts
{
    public static readonly (string Name, (string Name, int Type, float[] Box)[] Shapes)[] Default =
    [
        ("Title Slide", [("Title 1", 3, [120, 88, 720, 188]), ("Subtitle 2", 4, [120, 284, 720, 130])]),
        ("Title and Content", [("Title 1", 1, [66, 29, 828, 105]), ("Content Placeholder 2", 7, [66, 144, 828, 343])]),
        ("Section Header", [("Title 1", 1, [65, 135, 828, 224]), ("Text Placeholder 2", 2, [65, 361, 828, 118])]),
        ("Two Content", [("Title 1", 1, [66, 29, 828, 105]), ("Content Placeholder 2", 7, [66, 144, 408, 343]), ("Content Placeholder 3", 7, [486, 144, 408, 343])]),
        ("Title Only", [("Title 1", 1, [66, 29, 828, 105])]),
        ("Blank", []),
    ];
}

/// <summary>Reads and writes .pptx through DocumentFormat.OpenXml.</summary>
internal static class Pptx
{
    private const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
    private const string ColorMap = "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>";
    private const string MasterColors = "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr>";
    private const float Emu = 12700;

    // Placeholder types as PowerPoint numbers them (PpPlaceholderType) and as .pptx names them.
    private static readonly (string Xml, int Type)[] Types =
        [("title", 1), ("body", 2), ("ctrTitle", 3), ("subTitle", 4), ("obj", 7), ("chart", 8), ("clipArt", 9), ("media", 10), ("dgm", 11), ("tbl", 12), ("sldNum", 13), ("hdr", 14), ("ftr", 15), ("dt", 16), ("pic", 18), ("sldImg", 1)];

    public static void Read(Presentation presentation, string file)
    {
        // Only the first slide master and only sp shapes are read, keeping each shape's name,
        // placeholder type, box and paragraph text; pictures, tables, groups, connectors and all
        // formatting are dropped, so opening and then saving a file loses them, unlike in
        // PowerPoint.
        using var doc = PresentationDocument.Open(file, false);
        var part = doc.PresentationPart!;
        if (part.Presentation!.SlideSize is { Cx: not null, Cy: not null } size)
        {
            presentation.PageSetup.SlideWidth = size.Cx.Value / Emu;
            presentation.PageSetup.SlideHeight = size.Cy.Value / Emu;
        }
        var master = part.SlideMasterParts.First();
        var layoutParts = master.SlideMaster!.SlideLayoutIdList!.Elements<P.SlideLayoutId>().Select(id => (SlideLayoutPart)master.GetPartById(id.RelationshipId!)).ToList();
        var layouts = presentation.SlideMaster.CustomLayouts.List;
        layouts.Clear();
        layouts.AddRange(layoutParts.Select(l => new CustomLayout(l.SlideLayout!.CommonSlideData?.Name?.Value ?? "",
            Shapes(null, l.SlideLayout!.CommonSlideData?.ShapeTree, null).Where(s => s.PlaceholderType is not null))));
        foreach (var id in part.Presentation.SlideIdList?.Elements<P.SlideId>() ?? [])
        {
            var slidePart = (SlidePart)part.GetPartById(id.RelationshipId!);
            var layout = layouts[Math.Max(0, layoutParts.IndexOf(slidePart.SlideLayoutPart!))];
            string notes = Shapes(null, slidePart.NotesSlidePart?.NotesSlide?.CommonSlideData?.ShapeTree, null).FirstOrDefault(s => s.PlaceholderType == 2)?.Text ?? "";
            presentation.Slides.Added(new Slide(presentation, layout, Shapes(presentation, slidePart.Slide!.CommonSlideData?.ShapeTree, layout), notes));
        }
    }

    // A placeholder that does not place itself takes the box of its layout's placeholder of that type.
    private static IEnumerable<Shape> Shapes(Presentation? owner, P.ShapeTree? tree, CustomLayout? layout) =>
        (tree?.Elements<P.Shape>() ?? []).Select(s =>
        {
            var ph = s.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;
            int? type = ph is null ? null : Types.FirstOrDefault(t => t.Xml == (ph.Type?.InnerText ?? "obj"), (Xml: "", Type: 7)).Type;
            var xfrm = s.ShapeProperties?.Transform2D;
            float[] box = xfrm?.Offset is { } off && xfrm.Extents is { } ext
                ? [(off.X ?? 0) / Emu, (off.Y ?? 0) / Emu, (ext.Cx ?? 0) / Emu, (ext.Cy ?? 0) / Emu]
                : layout?.Placeholders.FirstOrDefault(p => p.PlaceholderType == type)?.Box ?? [0, 0, 0, 0];
            string text = string.Join("\r", s.TextBody?.Elements<A.Paragraph>().Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))) ?? []);
            return new Shape(owner, s.NonVisualShapeProperties?.NonVisualDrawingProperties?.Name?.Value ?? "", type, box, text);
        }).ToList();

    public static void Write(Presentation presentation, string file)
    {
        using var doc = PresentationDocument.Create(file, DocumentFormat.OpenXml.PresentationDocumentType.Presentation);
        var part = doc.AddPresentationPart();
        var master = part.AddNewPart<SlideMasterPart>("rId1");
        Feed(master.AddNewPart<ThemePart>("rId1"), Theme);
        part.AddPart(master.ThemePart!, "rId2");
        var layouts = presentation.SlideMaster.CustomLayouts.List;
        var layoutParts = layouts.Select((layout, i) =>
        {
            var layoutPart = master.AddNewPart<SlideLayoutPart>("rId" + (i + 2));
            Feed(layoutPart, $"<p:sldLayout {Ns}>{Tree(layout.Name, layout.Placeholders)}{MasterColors}</p:sldLayout>");
            layoutPart.AddPart(master, "rId1");
            return layoutPart;
        }).ToList();
        Feed(master, $"<p:sldMaster {Ns}>{Tree(null, [])}{ColorMap}<p:sldLayoutIdLst>{string.Concat(layouts.Select((_, i) => $"<p:sldLayoutId id=\"{2147483649L + i}\" r:id=\"rId{i + 2}\"/>"))}</p:sldLayoutIdLst></p:sldMaster>");
        var notesMaster = part.AddNewPart<NotesMasterPart>("rId3");
        Feed(notesMaster.AddNewPart<ThemePart>("rId1"), Theme);
        Feed(notesMaster, $"<p:notesMaster {Ns}>{Tree(null, [])}{ColorMap}</p:notesMaster>");
        var slides = presentation.Slides.List;
        for (int i = 0; i < slides.Count; i++)
        {
            var slidePart = part.AddNewPart<SlidePart>("rId" + (i + 10));
            Feed(slidePart, $"<p:sld {Ns}>{Tree(null, slides[i].Shapes.List)}{MasterColors}</p:sld>");
            slidePart.AddPart(layoutParts[layouts.IndexOf(slides[i].CustomLayout)], "rId1");
            var notesPart = slidePart.AddNewPart<NotesSlidePart>("rId2");
            Feed(notesPart, $"<p:notes {Ns}>{Tree(null, slides[i].NotesPage.Shapes.List, notes: true)}{MasterColors}</p:notes>");
            notesPart.AddPart(notesMaster, "rId1");
            notesPart.AddPart(slidePart, "rId2");
        }
        var size = presentation.PageSetup;
        Feed(part, $"<p:presentation {Ns}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst><p:notesMasterIdLst><p:notesMasterId r:id=\"rId3\"/></p:notesMasterIdLst>"
            + (slides.Count == 0 ? "" : $"<p:sldIdLst>{string.Concat(slides.Select((_, i) => $"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 10}\"/>"))}</p:sldIdLst>")
            + $"<p:sldSz cx=\"{(long)(size.SlideWidth * Emu)}\" cy=\"{(long)(size.SlideHeight * Emu)}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
    }

    private static string Tree(string? name, IEnumerable<Shape> shapes, bool notes = false) =>
        $"<p:cSld{(name is null ? "" : $" name=\"{SecurityElement.Escape(name)}\"")}><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>"
        + string.Concat(shapes.Select((s, i) => Sp(s, i + 2, notes))) + "</p:spTree></p:cSld>";

    // On a notes page, placeholder type 1 is the slide image.
    private static string Sp(Shape s, int id, bool notes)
    {
        string ph = s.PlaceholderType is int type ? $"<p:ph type=\"{(notes && type == 1 ? "sldImg" : Types.First(t => t.Type == type).Xml)}\" idx=\"{id - 2}\"/>" : "";
        string paragraphs = string.Concat(s.Text.Split('\r').Select(p => p.Length == 0 ? "<a:p/>" : $"<a:p><a:r><a:rPr lang=\"en-US\"/><a:t>{SecurityElement.Escape(p)}</a:t></a:r></a:p>"));
        return $"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"{SecurityElement.Escape(s.Name)}\"/><p:cNvSpPr/><p:nvPr>{ph}</p:nvPr></p:nvSpPr>"
            + $"<p:spPr><a:xfrm><a:off x=\"{(long)(s.Left * Emu)}\" y=\"{(long)(s.Top * Emu)}\"/><a:ext cx=\"{(long)(s.Width * Emu)}\" cy=\"{(long)(s.Height * Emu)}\"/></a:xfrm></p:spPr>"
            + $"<p:txBody><a:bodyPr/><a:lstStyle/>{paragraphs}</p:txBody></p:sp>";
    }

    private static void Feed(OpenXmlPart part, string xml) => part.FeedData(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

    private static readonly string Theme =
        "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Office Theme\"><a:themeElements><a:clrScheme name=\"Office\">"
        + "<a:dk1><a:sysClr val=\"windowText\" lastClr=\"000000\"/></a:dk1><a:lt1><a:sysClr val=\"window\" lastClr=\"FFFFFF\"/></a:lt1>"
        + string.Concat(new[] { ("dk2", "44546A"), ("lt2", "E7E6E6"), ("accent1", "4472C4"), ("accent2", "ED7D31"), ("accent3", "A5A5A5"), ("accent4", "FFC000"), ("accent5", "5B9BD5"), ("accent6", "70AD47"), ("hlink", "0563C1"), ("folHlink", "954F72") }
            .Select(c => $"<a:{c.Item1}><a:srgbClr val=\"{c.Item2}\"/></a:{c.Item1}>"))
        + "</a:clrScheme><a:fontScheme name=\"Office\">"
        + "<a:majorFont><a:latin typeface=\"Calibri Light\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont><a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme>"
        + "<a:fmtScheme name=\"Office\"><a:fillStyleLst>" + Times(3, "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>") + "</a:fillStyleLst>"
        + "<a:lnStyleLst>" + Times(3, "<a:ln w=\"6350\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>") + "</a:lnStyleLst>"
        + "<a:effectStyleLst>" + Times(3, "<a:effectStyle><a:effectLst/></a:effectStyle>") + "</a:effectStyleLst>"
        + "<a:bgFillStyleLst>" + Times(3, "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>") + "</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";

    private static string Times(int n, string xml) => string.Concat(Enumerable.Repeat(xml, n));
}
