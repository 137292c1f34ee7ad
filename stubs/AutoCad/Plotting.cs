// Stand-in for AutoCAD's plot settings and plot engine (Autodesk.AutoCAD.DatabaseServices plot settings and
// Autodesk.AutoCAD.PlottingServices): one PDF device with a few paper sizes; a plot writes a minimal valid PDF with
// one blank page of the chosen paper size per plotted page.
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class PlotSettings : DBObject
    {
        internal string Device = "None", Media = "", StyleSheet = "";
        public PlotSettings(bool modelType) { ModelType = modelType; }
        public bool ModelType { get; }
        public void CopyFrom(DBObject other)
        {
            var source = (PlotSettings)other;
            (Device, Media, StyleSheet) = (source.Device, source.Media, source.StyleSheet);
        }
    }

    public sealed class PlotSettingsValidator
    {
        internal const string PdfDevice = "DWG To PDF.pc3";
        private static readonly string[] PdfMedia =
        [
            "ISO_A4_(210.00_x_297.00_MM)", "ISO_A3_(297.00_x_420.00_MM)", "ISO_A2_(420.00_x_594.00_MM)",
            "ISO_A1_(594.00_x_841.00_MM)", "ISO_A0_(841.00_x_1189.00_MM)", "ANSI_A_(8.50_x_11.00_Inches)", "ANSI_B_(11.00_x_17.00_Inches)",
        ];
        public static PlotSettingsValidator Current { get; } = new();
        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
            // Only the PDF device and "None" are known to this stub, so any other device name
            // throws, whatever plotters are installed on the machine.
            if (plotDeviceName is not (PdfDevice or "None")) throw new AcException("eInvalidInput");
            plotSet.Device = plotDeviceName;
            var media = GetCanonicalMediaNameList(plotSet).Cast<string>().ToList();
            plotSet.Media = mediaName ?? (media.Contains(plotSet.Media) ? plotSet.Media : media.FirstOrDefault() ?? "");
        }
        /// <summary>
        /// Does nothing in this stub, while AutoCAD rebuilds its device and media lists from the
        /// installed plotter configurations; here the lists are fixed in code.
        /// </summary>
        public void RefreshLists(PlotSettings plotSet) { }
        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
        {
            var list = new StringCollection();
            if (plotSet.Device == PdfDevice) list.AddRange(PdfMedia);
            return list;
        }
        public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
        {
            if (!GetCanonicalMediaNameList(plotSet).Contains(mediaName)) throw new AcException("eInvalidInput");
            plotSet.Media = mediaName;
        }
        /// <summary>Only plot style tables (.ctb or .stb) are accepted.</summary>
        public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName)
        {
            if (!Regex.IsMatch(styleSheetName ?? "", @"\.(ctb|stb)$", RegexOptions.IgnoreCase)) throw new AcException("eInvalidInput");
            plotSet.StyleSheet = styleSheetName;
        }
        /// <summary>Paper width and height in PDF points, read from the media name.</summary>
        internal static (double Width, double Height) PaperSize(string media)
        {
            var m = Regex.Match(media, @"\(([\d.]+)_x_([\d.]+)_(MM|Inches)\)");
            var unit = m.Groups[3].Value == "MM" ? 72 / 25.4 : 72;
            return (double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * unit, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * unit);
        }
    }
}

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting, ForegroundPlotting, BackgroundPlotting }
    public enum MatchingPolicy { MatchDisabled, MatchEnabled, MatchEnabledCustom, MatchEnabledTmpCustom }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; }
        public static PlotEngine CreatePublishEngine() => new();
    }

    public sealed class PlotInfo : IDisposable
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public void Dispose() { }
    }

    public sealed class PlotPageInfo : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class PlotInfoValidator : IDisposable
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        /// <summary>A plot needs a layout and a device with paper.</summary>
        public void Validate(PlotInfo info)
        {
            if (info.Layout.IsNull || info.OverrideSettings is not { Device: PlotSettingsValidator.PdfDevice, Media.Length: > 0 })
                throw new AcException("eInvalidPlotInfo");
        }
        public void Dispose() { }
    }

    public sealed class PlotEngine : IDisposable
    {
        private PlotInfo _info;
        private string _fileName;
        private int _pages;

        public void BeginPlot(object plotProgress, object parameters) => PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
        /// <summary>
        /// Only the plot info and the file name are kept; the document name, copies and parameters
        /// are ignored, so copies never multiplies the pages written.
        /// </summary>
        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName) =>
            (_info, _fileName, _pages) = (plotInfo, plotToFile ? fileName : null, 0);
        /// <summary>
        /// Counts pages only; the page info and the last-page flag are ignored.
        /// </summary>
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) => _pages++;
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters)
        {
            if (_fileName is not null) File.WriteAllBytes(_fileName, Pdf(_pages, PlotSettingsValidator.PaperSize(_info.OverrideSettings.Media)));
        }
        public void EndPlot(object parameters) => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
        public void Dispose() => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;

        /// <summary>Catalog, page tree and one empty page per plotted page, with a correct cross-reference table.</summary>
        private static byte[] Pdf(int pages, (double Width, double Height) size)
        {
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(3, pages).Select(i => $"{i} 0 R"))}] /Count {pages} >>",
            };
            for (var i = 0; i < pages; i++)
                objects.Add(string.Create(CultureInfo.InvariantCulture, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {size.Width:0.##} {size.Height:0.##}] >>"));
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
