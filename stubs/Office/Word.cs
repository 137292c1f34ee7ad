// Stands in for Word's automation object model (Word.Application, Documents, Document, Paragraphs,
// Range, Find, Style) as the bridge reaches it through dynamic. A document is its text, paragraphs
// ended by \r, with a style name per paragraph; DocumentFormat.OpenXml opens and saves .docx, and the
// .pdf, .rtf and .txt saves hold the paragraphs' text.
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using OfficeStandIn;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Microsoft.Office.Interop.Word;

public sealed class Application
{
    public Application() => Documents = new Documents(this);
    public string Name => "Microsoft Word";
    public Documents Documents { get; }
    public Document? ActiveDocument => Documents.Last;
}

public sealed class Documents(Application app) : Items<Document>
{
    private int made;

    public Document Add(bool Visible = true) => Added(new Document(app, "Document" + ++made, null));

    public Document Open(string FileName)
    {
        string path = Path.GetFullPath(FileName);
        if (List.FirstOrDefault(d => d.FullName == path) is { } open) return open;
        if (!Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The stand-in Word opens .docx files.");
        var doc = new Document(app, Path.GetFileName(path), path);
        doc.Load(path);
        return Added(doc);
    }

    internal void Remove(Document doc) => List.Remove(doc);
}

public sealed class Document
{
    /// <summary>The built-in style ids (WdBuiltinStyle) the stand-in knows, with their names.</summary>
    internal static readonly Dictionary<int, string> Builtin = new Dictionary<int, string>
    {
        [-1] = "Normal", [-63] = "Title", [-75] = "Subtitle", [-49] = "List Bullet", [-50] = "List Number", [-181] = "Quote",
    }.Concat(Enumerable.Range(1, 9).Select(n => KeyValuePair.Create(-1 - n, "Heading " + n))).ToDictionary();

    internal string Text = "\r";
    internal readonly List<string> Styles = ["Normal"];
    internal readonly HashSet<string> StyleNames = new(Builtin.Values, StringComparer.OrdinalIgnoreCase);
    private int tables, sections = 1, comments, revisions, format = 16;
    private string? path;

    internal Document(Application app, string name, string? path) { Application = app; Name = name; this.path = path; }

    public Application Application { get; }
    public string Name { get; private set; }
    public string FullName => path ?? Name;
    public bool Saved { get; set; } = true;
    public bool TrackRevisions { get; set; }
    public Paragraphs Paragraphs => new(this);
    public Range Content => new(this, 0, Text.Length);
    public Counted Tables => new(tables);
    public Counted Sections => new(sections);
    public Counted Comments => new(comments);
    public Counted Revisions => new(revisions);

    /// <summary>0 is wdStatisticWords: runs of non-blank characters.</summary>
    public int ComputeStatistics(int Statistic) => Statistic == 0
        ? Regex.Count(Text, @"\S+") : throw new ArgumentException($"The stand-in Word counts words only (statistic 0), not {Statistic}.");

    public void Save()
    {
        if (path is null) throw new InvalidOperationException($"{Name} has never been saved; save it under a path first.");
        SaveAs2(path, format);
    }

    /// <summary>16 wdFormatDocumentDefault (.docx), 17 wdFormatPDF (exported, the document keeps its name), 6 wdFormatRTF, 2 wdFormatText.</summary>
    public void SaveAs2(string FileName, int FileFormat)
    {
        string target = Path.GetFullPath(FileName);
        IEnumerable<string> lines = Text.TrimEnd('\r').Split('\r');
        if (FileFormat == 16) WriteDocx(target);
        else if (FileFormat is 17 or 6 or 2) PlainFiles.Write(target, lines);
        else throw new ArgumentException($"The stand-in Word does not save file format {FileFormat}.");
        if (FileFormat == 17) return;
        path = target; Name = Path.GetFileName(target); format = FileFormat; Saved = true;
    }

    /// <summary>0 wdDoNotSaveChanges, -1 wdSaveChanges.</summary>
    public void Close(int SaveChanges = 0)
    {
        if (SaveChanges == -1) Save();
        Application.Documents.Remove(this);
    }

    /// <summary>
    /// Replaces the text from start to end. Paragraph marks taken out merge their paragraphs into the
    /// one the edit starts in; marks put in split it, the new paragraphs keeping its style. The final
    /// paragraph mark always stays.
    /// </summary>
    internal void Edit(int start, int end, string text)
    {
        int paragraph = Math.Min(Text[..start].Count(c => c == '\r'), Styles.Count - 1);
        int removed = Math.Min(Text[start..end].Count(c => c == '\r'), Styles.Count - 1 - paragraph);
        string style = Styles[paragraph];
        Styles.RemoveRange(paragraph + 1, removed);
        Styles.InsertRange(paragraph + 1, Enumerable.Repeat(style, text.Count(c => c == '\r')));
        Text = Text[..start] + text + Text[end..];
        if (!Text.EndsWith('\r')) Text += "\r";
        while (Styles.Count > Text.Count(c => c == '\r')) Styles.RemoveAt(Styles.Count - 1);
        Saved = false;
        if (TrackRevisions) revisions++;
    }

    /// <summary>Start and end (after its mark) of the 1-based paragraph.</summary>
    internal (int Start, int End) Bounds(int index)
    {
        if (index < 1 || index > Styles.Count) throw new ArgumentException($"The document has {Styles.Count} paragraphs; there is no paragraph {index}.");
        int start = 0;
        for (int i = 1; i < index; i++) start = Text.IndexOf('\r', start) + 1;
        return (start, Text.IndexOf('\r', start) + 1);
    }

    internal void Load(string file)
    {
        using var doc = WordprocessingDocument.Open(file, false);
        var main = doc.MainDocumentPart!;
        var body = main.Document!.Body!;
        var names = main.StyleDefinitionsPart?.Styles?.Elements<W.Style>()
            .Where(s => s.StyleId?.Value != null && s.StyleName?.Val?.Value != null)
            .ToDictionary(s => s.StyleId!.Value!, s => Canonical(s.StyleName!.Val!.Value!)) ?? [];
        StyleNames.UnionWith(names.Values);
        var paragraphs = body.Descendants<W.Paragraph>().ToList();
        Text = paragraphs.Count == 0 ? "\r" : string.Concat(paragraphs.Select(p => string.Concat(p.Descendants<W.Text>().Select(t => t.Text)) + "\r"));
        Styles.Clear();
        Styles.AddRange(paragraphs.Select(p => p.ParagraphProperties?.ParagraphStyleId?.Val?.Value is { } id ? names.GetValueOrDefault(id, id) : "Normal"));
        if (Styles.Count == 0) Styles.Add("Normal");
        tables = body.Descendants<W.Table>().Count();
        sections = Math.Max(1, body.Descendants<W.SectionProperties>().Count());
        comments = main.WordprocessingCommentsPart?.Comments?.Elements<W.Comment>().Count() ?? 0;
        revisions = body.Descendants<W.InsertedRun>().Count() + body.Descendants<W.DeletedRun>().Count();
        TrackRevisions = main.DocumentSettingsPart?.Settings?.GetFirstChild<W.TrackRevisions>() != null;
    }

    private void WriteDocx(string file)
    {
        using var doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var paragraphs = Text.TrimEnd('\r').Split('\r').Select((text, i) => new W.Paragraph(
            new W.ParagraphProperties(new W.ParagraphStyleId { Val = StyleId(Styles[i]) }),
            new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve })));
        main.Document = new W.Document(new W.Body(paragraphs));
        // Word knows a built-in heading by its lower-case name "heading n".
        main.AddNewPart<StyleDefinitionsPart>().Styles = new W.Styles(Styles.Distinct().Select(name => new W.Style(
            new W.StyleName { Val = name.StartsWith("Heading ") ? name.ToLowerInvariant() : name },
            OutlineLevel(name) < 10 ? new W.StyleParagraphProperties(new W.OutlineLevel { Val = OutlineLevel(name) - 1 }) : new W.StyleParagraphProperties())
        { Type = W.StyleValues.Paragraph, StyleId = StyleId(name) }));
        if (TrackRevisions) main.AddNewPart<DocumentSettingsPart>().Settings = new W.Settings(new W.TrackRevisions());
    }

    private static string StyleId(string name) => name.Replace(" ", "");

    /// <summary>A known style's name as Word shows it, else the name itself.</summary>
    internal static string Canonical(string name) => Builtin.Values.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;

    /// <summary>wdOutlineLevel1..9 for the headings, 10 (wdOutlineLevelBodyText) for the rest.</summary>
    internal static int OutlineLevel(string style) =>
        style.StartsWith("Heading ", StringComparison.OrdinalIgnoreCase) && int.TryParse(style[8..], out int n) && n is >= 1 and <= 9 ? n : 10;
}

public sealed class Paragraphs(Document doc)
{
    public int Count => doc.Styles.Count;
    public Paragraph this[int index] { get { doc.Bounds(index); return new(doc, index); } }
}

public sealed class Paragraph(Document doc, int index)
{
    public Range Range { get { var (start, end) = doc.Bounds(index); return new Range(doc, start, end); } }
    public int OutlineLevel => Document.OutlineLevel(doc.Styles[index - 1]);

    /// <summary>Set by a WdBuiltinStyle id or by the name of a style the document has.</summary>
    public object Style
    {
        get => new Style(doc.Styles[index - 1]);
        set
        {
            string name = value is int id ? Document.Builtin.GetValueOrDefault(id) ?? throw new ArgumentException($"The stand-in Word has no built-in style {id}.")
                : doc.StyleNames.FirstOrDefault(n => n.Equals((string)value, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"The requested style '{value}' does not exist.");
            doc.Styles[index - 1] = Document.Canonical(name);
            doc.Saved = false;
        }
    }
}

public sealed class Style(string name)
{
    public string NameLocal => name;
}

public sealed class Range(Document doc, int start, int end)
{
    internal int Start = start, End = end;
    internal Document Document => doc;

    public string Text
    {
        get => doc.Text[Start..End];
        set { doc.Edit(Start, End, value); End = Start + value.Length; }
    }

    public void InsertBefore(string Text) { doc.Edit(Start, Start, Text); End += Text.Length; }

    /// <summary>The new paragraph takes the style that follows the one before it: Normal after a heading, title or quote.</summary>
    public void InsertParagraphAfter()
    {
        doc.Edit(End, End, "\r");
        int added = doc.Text[..End].Count(c => c == '\r');
        if (added > 0) doc.Styles[added] = Document.OutlineLevel(doc.Styles[added - 1]) < 10 || doc.Styles[added - 1] is "Title" or "Subtitle" or "Quote" ? "Normal" : doc.Styles[added - 1];
        End += 1;
    }

    /// <summary>0 wdCollapseEnd, 1 wdCollapseStart.</summary>
    public void Collapse(int Direction = 1) { if (Direction == 0) Start = End; else End = Start; }

    public Find Find => new(this);
}

public sealed class Find(Range range)
{
    public void ClearFormatting() { }

    /// <summary>
    /// Searches the range (a collapsed range: from it to the document's end, or start when backward);
    /// on a match the range becomes the found text. Wrap 0 (wdFindStop) stops at the end, any other
    /// value goes on from the other end of the document.
    /// </summary>
    public bool Execute(string FindText, bool MatchCase = false, bool Forward = true, int Wrap = 1)
    {
        string text = range.Document.Text;
        var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        bool collapsed = range.Start == range.End;
        int from = collapsed ? (Forward ? range.Start : 0) : range.Start, to = collapsed ? (Forward ? text.Length : range.Start) : range.End;
        int found = FindText.Length == 0 ? -1 : Forward ? text[..to].IndexOf(FindText, from, comparison) : text[from..to].LastIndexOf(FindText, comparison) is var i and >= 0 ? from + i : -1;
        if (found < 0 && Wrap != 0 && collapsed && FindText.Length > 0) found = Forward ? text.IndexOf(FindText, comparison) : text.LastIndexOf(FindText, comparison);
        if (found < 0) return false;
        range.Start = found;
        range.End = found + FindText.Length;
        return true;
    }
}
