/*
 * Revit add-in entry point that creates one shared bridge runtime at startup but only hooks it to
 * Revit's ApplicationInitialized event, so the listener starts later; at shutdown it unhooks and
 * disposes that runtime. The runtime lives in a static property so other add-in code can reach it,
 * and a failed startup leaves it null and reports Failed to Revit.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge
{
    public sealed class Application : IExternalApplication
    {
        /// <summary>
        /// Null before OnStartup, after a failed startup and after OnShutdown.
        /// </summary>
        internal static BridgeRuntime Runtime { get; private set; }

        public Result OnStartup(UIControlledApplication application)
        {
            BridgeDiagnostics.Write("OnStartup begin");
            try
            {
                Runtime = new BridgeRuntime(application);
                application.ControlledApplication.ApplicationInitialized += Runtime.OnApplicationInitialized;
                BridgeDiagnostics.Write("Runtime created for Revit " + application.ControlledApplication.VersionNumber + "; waiting for ApplicationInitialized");
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                BridgeDiagnostics.Write("OnStartup failed: " + exception.GetType().Name + ": " + exception.Message);
                // If the constructor threw, Runtime was never assigned and this does nothing; it
                // only disposes when the failure came after assignment, for example while
                // subscribing to the event.
                Runtime?.Dispose();
                Runtime = null;
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Read once into a local so the unsubscribe and Dispose act on the same instance.
            var runtime = Runtime;
            if (runtime != null)
            {
                application.ControlledApplication.ApplicationInitialized -= runtime.OnApplicationInitialized;
                runtime.Dispose();
            }
            Runtime = null;
            return Result.Succeeded;
        }
    }
}
