// Stands in for the parts the Office object models share: 1-based collections with Count and an
// indexer, and a plain-file writer for the .pdf, .rtf and .txt saves (the documents' text only).
using System.Text;

namespace OfficeStandIn;

public class Items<T>
{
    internal readonly List<T> List = [];
    public int Count => List.Count;
    public T this[int index] => index >= 1 && index <= List.Count ? List[index - 1]
        : throw new ArgumentException($"Index {index} is out of range (1 to {List.Count}).");
    internal T? Last => List.LastOrDefault();
    internal T Added(T item) { List.Add(item); return item; }
}

/// <summary>A collection the stand-in only counts (tables, charts, comments, revisions, sections).</summary>
public sealed class Counted(int count)
{
    public int Count => count;
}

internal static class PlainFiles
{
    /// <summary>Writes the lines as a .pdf, .rtf or .txt file, chosen by the path's extension.</summary>
    public static void Write(string path, IEnumerable<string> lines)
    {
        string[] all = lines.ToArray();
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".pdf": File.WriteAllBytes(path, Pdf(all)); break;
            case ".rtf": File.WriteAllText(path, @"{\rtf1\ansi\deff0{\fonttbl{\f0 Calibri;}}\f0 " + string.Concat(all.Select(l => Rtf(l) + @"\par ")) + "}"); break;
            default: File.WriteAllText(path, string.Join("\r\n", all) + "\r\n"); break;
        }
    }

    private static string Rtf(string line) => string.Concat(line.Select(c => c switch
    {
        '\\' or '{' or '}' => "\\" + c,
        < (char)128 => c.ToString(),
        _ => $"\\u{(short)c}?",
    }));

    /// <summary>A PDF 1.4 of Letter pages, 48 lines of Helvetica each.</summary>
    private static byte[] Pdf(string[] lines)
    {
        var pages = lines.Chunk(48).ToList();
        if (pages.Count == 0) pages.Add([]);
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Count} >>";
        for (int i = 0; i < pages.Count; i++)
        {
            string text = "BT /F1 11 Tf 50 750 Td 14 TL " + string.Concat(pages[i].Select(l => "(" + PdfText(l) + ") Tj T* ")) + "ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {text.Length} >>\nstream\n{text}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    private static string PdfText(string line) => string.Concat(line.Select(c => c switch
    {
        '\\' or '(' or ')' => "\\" + c,
        < ' ' => " ",
        > '~' => "?",
        _ => c.ToString(),
    }));
}
