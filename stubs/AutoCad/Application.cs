// Stand-in for AutoCAD's application, document and editor services (Autodesk.AutoCAD.ApplicationServices,
// .Core, .EditorInput), its colors and runtime types: system variables, the open drawings, and the two command
// scripts the plug-in sends (SAVEAS and AUDIT), run after the current work as AutoCAD runs queued command strings.
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer, ByBlock, ByAci }

    public sealed class Color
    {
        private Color(short index) { ColorIndex = index; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) =>
            new(colorMethod switch { ColorMethod.ByLayer => 256, ColorMethod.ByBlock => 0, _ => colorIndex });
        public override string ToString() => ColorIndex.ToString();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PRODUCT"] = "AutoCAD", ["FILEDIA"] = (short)1, ["BACKGROUNDPLOT"] = (short)2, ["AUDITCTL"] = (short)0,
        };
        public static DocumentCollection DocumentManager { get; } = new();
        /// <summary>Release 25.1, the 2026 release.</summary>
        public static Version Version { get; } = new(25, 1);
        private static Database Active => DocumentManager.MdiActiveDocument?.Database;

        /// <summary>CVPORT is 2 in model space and 1 on a paper layout; DBMOD is nonzero once the drawing changed
        /// after its last save.</summary>
        public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
        {
            "CVPORT" => (short)(Active?.TileMode != false ? 2 : 1),
            "DBMOD" => (short)(Active?.Changes > 0 ? 1 : 0),
            _ => Variables.TryGetValue(name, out var value) ? value : throw new AcException("eInvalidInput"),
        };

        public static void SetSystemVariable(string name, object value)
        {
            if (!Variables.TryGetValue(name, out var current)) throw new AcException("eInvalidInput");
            Variables[name] = current is short ? Convert.ToInt16(value) : value;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public delegate void ExecuteInApplicationContextCallback(object userData);
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public sealed class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }

    public sealed class DocumentCollection
    {
        private int _count;
        public Document MdiActiveDocument { get; private set; }
        /// <summary>Opens a new drawing and makes it the active one.</summary>
        public Document Add(string templateFileName) => MdiActiveDocument = new Document($"Drawing{++_count}.dwg");
        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class Document
    {
        internal Document(string name) { Name = name; }
        public Database Database { get; } = new();
        public EditorInput.Editor Editor { get; } = new();
        public string Name { get; private set; }
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public DocumentLock LockDocument() => new();

        /// <summary>Queues the command string; it runs once the caller's current work is done.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var context = SynchronizationContext.Current;
            if (context is null) ThreadPool.QueueUserWorkItem(_ => Run(command));
            else context.Post(_ => Run(command), null);
        }

        private void Run(string script)
        {
            var lines = script.Split('\n');
            var name = lines[0].TrimStart('_', '.').ToUpperInvariant();
            try
            {
                if (name == "SAVEAS")
                {
                    // With FILEDIA on, SAVEAS opens its file dialog, which a script cannot answer.
                    if (Convert.ToInt32(Core.Application.GetSystemVariable("FILEDIA")) != 0) { CommandCancelled?.Invoke(this, new(name)); return; }
                    var version = lines[1].Trim() switch { "2010" => DwgVersion.AC1024, "2013" => DwgVersion.AC1027, _ => DwgVersion.AC1032 };
                    var path = lines[2].Trim().Trim('"');
                    Database.SaveAs(path, version);
                    Database.Filename = Name = path;
                    Database.Changes = 0;
                }
                else if (name == "AUDIT")
                {
                    var (found, fixedCount, report) = Database.Audit(lines[1].Trim().TrimStart('_').StartsWith("Y", StringComparison.OrdinalIgnoreCase));
                    // AUDITCTL 1 asks AUDIT for its .adt report beside the drawing.
                    if (Convert.ToInt32(Core.Application.GetSystemVariable("AUDITCTL")) == 1)
                        File.WriteAllText(Path.ChangeExtension(Name, ".adt"), $"Audit of {Name}\n" + string.Concat(report.Select(x => x + "\n"))
                            + $"Total errors found {found} fixed {fixedCount}\n", new UTF8Encoding(false));
                }
                else throw new AcException("Unknown command " + name);
            }
            catch (System.Exception)
            {
                CommandFailed?.Invoke(this, new(name));
                return;
            }
            CommandEnded?.Invoke(this, new(name));
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class Editor
    {
        private ViewTableRecord _view = new();
        public void WriteMessage(string message) => Console.Write(message);
        public ViewTableRecord GetCurrentView() => (ViewTableRecord)_view.Clone();
        public void SetCurrentView(ViewTableRecord value) => _view = (ViewTableRecord)value.Clone();
    }
}
