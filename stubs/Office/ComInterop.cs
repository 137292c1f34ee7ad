// Stands in for COM's running-object lookup (ole32 CLSIDFromProgID + oleaut32 GetActiveObject) off Windows:
// the stand-in Excel, Word and PowerPoint count as running from the start, with nothing open.
namespace CybeLio.OfficeBridge;

internal static class ComInterop
{
    private static readonly Dictionary<string, object> Running = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Excel.Application"] = new Microsoft.Office.Interop.Excel.Application(),
        ["Word.Application"] = new Microsoft.Office.Interop.Word.Application(),
        ["PowerPoint.Application"] = new Microsoft.Office.Interop.PowerPoint.Application(),
    };

    public static object? GetActiveObject(string progId) => Running.GetValueOrDefault(progId);
}
