// Stand-in for Revit itself (the executable): starts Revit 2027 with a new project, loads the
// bridge add-in and runs its external events on the main thread until Ctrl+C. A project path given
// as the argument stands in for saving the new project there once (File > Save As).
using System.Runtime.InteropServices;
using RevitHost;

using var cancel = new CancellationTokenSource();
// Ctrl+C (SIGINT) and SIGTERM end the main loop, so OnShutdown still runs.
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; cancel.Cancel(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; cancel.Cancel(); });
using (var session = HostSession.Start("2027", "CybeLioRevitMcpBridge"))
{
    if (args.Length > 0) session.Document.SaveAs(Path.GetFullPath(args[0]), new Autodesk.Revit.DB.SaveAsOptions { OverwriteExistingFile = true });
    Console.WriteLine($"Stand-in Revit {session.Application.VersionNumber}: project \"{session.Document.Title}\" open, active view \"{session.Document.ActiveView?.Name}\". Ctrl+C to quit.");
    session.Run(cancel.Token);
}
Console.WriteLine("Stand-in Revit closed.");
