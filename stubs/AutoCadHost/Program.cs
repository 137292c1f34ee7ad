// Stand-in for AutoCAD itself: opens a new drawing, makes the main-thread dispatcher, loads the plug-in and calls its
// Initialize through IExtensionApplication, runs the dispatcher until Ctrl+C, then calls Terminate.
using System.Reflection;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

var document = Application.DocumentManager.Add("acad.dwt");
var dispatcher = Dispatcher.CurrentDispatcher;
var plugIns = Assembly.Load("CybeLioAutoCadMcpBridge").GetTypes()
    .Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false })
    .Select(t => (IExtensionApplication)Activator.CreateInstance(t)!).ToList();
foreach (var plugIn in plugIns) plugIn.Initialize();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; dispatcher.InvokeShutdown(); };
Console.WriteLine($"Stand-in AutoCAD: {document.Name} open, {plugIns.Count} plug-in(s) loaded. Ctrl+C quits.");
Dispatcher.Run();
foreach (var plugIn in plugIns) plugIn.Terminate();
