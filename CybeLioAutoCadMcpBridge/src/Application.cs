using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace CybeLio.AutoCadMcpBridge
{
    /// <summary>
    /// AutoCAD loads this as a normal .NET plug-in assembly. Command execution is serialized onto the
    /// AutoCAD document thread; the HTTP listener never touches Database directly.
    /// </summary>
    public sealed class Application : IExtensionApplication
    {
        private BridgeRuntime? _runtime;

        public void Initialize()
        {
            try
            {
                // Initialize runs on AutoCAD's main thread, so the captured dispatcher is the one
                // every queued request is later drained on.
                _runtime = BridgeRuntime.Start(Dispatcher.CurrentDispatcher);
            }
            catch (System.Exception exception)
            {
                // A start failure is only echoed to the command line; the plug-in stays loaded
                // without a listener, and a missing active document must not throw again.
                try { Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nAI Forum AutoCAD bridge failed to start: {exception.Message}\n"); }
                catch { }
            }
        }

        public void Terminate()
        {
            _runtime?.Dispose();
            _runtime = null;
        }
    }
}
