// Stand-in for Revit itself (the executable): starts Revit 2027 with a new project, loads the
// bridge add-in and runs its external events on the main thread until Ctrl+C.
using System.Runtime.InteropServices;
using RevitHost;

using var cancel = new CancellationTokenSource();
// Ctrl+C (SIGINT) and SIGTERM end the main loop, so OnShutdown still runs.
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; cancel.Cancel(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; cancel.Cancel(); });
using (var session = HostSession.Start("2027", "CybeLioRevitMcpBridge"))
{
    Console.WriteLine($"Stand-in Revit {session.Application.VersionNumber}: project \"{session.Document.Title}\" open, active view \"{session.Document.ActiveView?.Name}\". Ctrl+C to quit.");
    session.Run(cancel.Token);
}
Console.WriteLine("Stand-in Revit closed.");
