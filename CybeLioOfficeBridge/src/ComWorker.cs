/*
 * Runs Office COM automation on one background thread and manages the lifetime of the Excel, Word
 * and PowerPoint instances it touches. Callers queue delegates through Run, and that thread
 * executes them in order. App, QuitIfIdle and the dictionaries and sets they share use no locks,
 * so that state belongs to the worker thread. App reuses a cached instance, attaches to a running
 * one, or launches one and records its process id. After a quit, the job that issued it ends by
 * finalizing leftover RCWs, waiting for the app to exit and, failing that, killing the recorded
 * process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CybeLio.OfficeBridge;

internal sealed class ComWorker : IDisposable
{
    private readonly BlockingCollection<Action> work = new();
    private readonly Thread thread;
    /// <summary>
    /// ProgIds this class launched itself. Only these may be quit; an instance found through
    /// GetActiveObject is treated as the user's.
    /// </summary>
    private readonly HashSet<string> startedByBridge = new(StringComparer.Ordinal);
    private readonly Dictionary<string, object> apps = new(StringComparer.Ordinal);
    private readonly HashSet<string> quitting = new(StringComparer.Ordinal);
    /// <summary>
    /// Process id of each launched instance. WaitUntilGone uses it to wait on, or kill, only that
    /// process.
    /// </summary>
    private readonly Dictionary<string, int> startedPids = new(StringComparer.Ordinal);
    /// <summary>
    /// Set when a job drops a COM reference that must be finalized. Run's finally clears it and
    /// does the cleanup after the job.
    /// </summary>
    private bool released;

    public ComWorker()
    {
        thread = new Thread(() =>
        {
            foreach (Action action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true, Name = "office-com" };
        // SetApartmentState throws on non-Windows platforms, so the STA request is made only on
        // Windows.
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public Task<T> Run<T>(Func<T> call, TimeSpan timeout)
    {
        // Continuations run asynchronously so awaiting code never runs on, or blocks, the COM
        // thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        work.Add(() =>
        {
            try { completion.SetResult(call()); }
            catch (Exception ex) { completion.SetException(ex is TargetInvocationException tie && tie.InnerException is not null ? tie.InnerException : ex); }
            finally
            {
                if (released)
                {
                    released = false;
                    CollectComObjects();
                    WaitUntilGone();
                }
            }
        });
        // On timeout the caller gets a TimeoutException, but the job keeps running and later jobs
        // wait behind it.
        return completion.Task.WaitAsync(timeout);
    }

    public object App(string progId, bool launch = true, bool visible = false, bool alert = true, bool ignoreRemoteRequests = false, bool remember = true)
    {
        if (apps.TryGetValue(progId, out object? live) && IsAlive(live)) return live;
        apps.Remove(progId);
        startedByBridge.Remove(progId);   // a dead app of ours is gone; one found now is the user's
        // Returns null when no instance of the progId is registered as running.
        object? active = ComInterop.GetActiveObject(progId);
        if (active is not null)
        {
            if (remember) apps[progId] = active;
            else released = true;     // collected when the worker job ends
            return active;
        }
        // Callers get null here despite the non-nullable return type.
        if (!launch) return null!;
        // GetTypeFromProgID returns null when the progId isn't registered.
        Type? type = Type.GetTypeFromProgID(progId) ?? throw new InvalidOperationException($"{progId} is not installed on this PC.");
        // Snapshot before launch. For example, before {100, 200} and after {100, 200, 300} gives
        // fresh [300], which becomes the recorded pid.
        HashSet<int> before = Pids(progId);
        dynamic app = Activator.CreateInstance(type) ?? throw new InvalidOperationException($"{progId} could not be started.");
        List<int> fresh = Pids(progId).Except(before).ToList();
        // PowerPoint is written only when visible is requested, and then as -1. The other apps
        // take a plain bool.
        if (progId == "PowerPoint.Application") { if (visible) app.Visible = -1; }
        else app.Visible = visible;
        // Excel takes DisplayAlerts as a bool, Word as wdAlertsAll (-1) / wdAlertsNone (0), PowerPoint as
        // ppAlertsAll (2) / ppAlertsNone (1); only Excel has IgnoreRemoteRequests.
        if (progId == "Excel.Application") { app.DisplayAlerts = alert; app.IgnoreRemoteRequests = ignoreRemoteRequests; }
        else app.DisplayAlerts = progId == "Word.Application" ? (alert ? -1 : 0) : (alert ? 2 : 1);
        startedByBridge.Add(progId);
        apps[progId] = app;
        if (fresh.Count == 1) startedPids[progId] = fresh[0];
        else if (ProcessOf(app) is int pid) startedPids[progId] = pid;
        return app;
    }

    private static bool IsAlive(object app)
    {
        // Any failure reading Name, such as a disconnected server, counts as dead.
        try { dynamic d = app; _ = d.Name; return true; }
        catch { return false; }
    }

    public void QuitIfIdle(string progId, int openDocuments)
    {
        // Only an app this bridge raised, and only with nothing open: a document
        // the user had open (theirs, found via GetActiveObject) keeps the app.
        if (openDocuments > 0 || !startedByBridge.Contains(progId) || !apps.TryGetValue(progId, out object? app)) return;
        try { dynamic d = app; d.Quit(); }
        catch { /* already closing */ }
        apps.Remove(progId);
        startedByBridge.Remove(progId);
        // Failures here are ignored because the app may already be shutting down.
        try { Marshal.FinalReleaseComObject(app); } catch { /* quitting */ }
        released = true;              // release our RCW after the Quit returns
        quitting.Add(progId);
    }

    private void WaitUntilGone()
    {
        // One five-second deadline is shared by all quitting apps, not granted to each.
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        foreach (string progId in quitting.ToList())
        {
            // Leaves pid at 0 when none was recorded. Then only the running-object check applies
            // and nothing is killed.
            startedPids.Remove(progId, out int pid);
            while (DateTime.UtcNow < deadline)
            {
                object? active = ComInterop.GetActiveObject(progId);
                // Each probe's reference is released at once so the poll itself doesn't keep the
                // app alive.
                if (active is not null) Marshal.FinalReleaseComObject(active);
                bool ourInstanceRunning = pid > 0 && IsRunning(pid);
                if (active is null && !ourInstanceRunning) break;
                Thread.Sleep(100);
            }
            if (pid > 0 && IsRunning(pid))
            {
                // Quit stalled on a modal dialog: only our instance, and only the exes.
                try { using Process p = Process.GetProcessById(pid); p.Kill(); }
                catch { }
            }
        }
        quitting.Clear();
    }

    private static HashSet<int> Pids(string progId)
    {
        // Any progId other than Excel or Word maps to the PowerPoint executable.
        string exe = progId switch
        {
            "Excel.Application" => "EXCEL",
            "Word.Application" => "WINWORD",
            _ => "POWERPNT",
        };
        Process[] all = Process.GetProcessesByName(exe);
        // Process objects hold handles, so all are disposed after their ids are copied.
        try { return all.Select(p => p.Id).ToHashSet(); }
        finally { foreach (Process p in all) p.Dispose(); }
    }

    private static bool IsRunning(int pid)
    {
        try { using Process p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    private static int? ProcessOf(dynamic app)
    {
        try
        {
            long hwnd;
            // Tries the Hwnd property first and falls back to HWND if that access throws.
            try { hwnd = (long)app.Hwnd; }
            catch { hwnd = (long)app.HWND; }
            // A zero handle or a zero process id yields null, leaving startedPids without an
            // entry.
            if (hwnd == 0) return null;
            GetWindowThreadProcessId(new IntPtr(hwnd), out uint pid);
            return pid > 0 ? (int)pid : null;
        }
        catch { return null; }
    }

    [DllImport("user32.dll", SetLastError = false)]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    // Unreferenced RCWs are released by the finalizer: collect, wait for
    // finalizers, then collect again before waiting on the apps to exit.
    private static void CollectComObjects()
    {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public void QuitStartedApps()
    {
        try
        {
            // Blocks the caller for up to 20 seconds. Wait rethrows timeouts and job failures, and
            // the outer catch swallows them.
            Run(() =>
            {
                foreach (string progId in startedByBridge.ToList())
                {
                    if (!apps.TryGetValue(progId, out object? app)) continue;
                    try
                    {
                        dynamic d = app;
                        // Close only unused instances: an app with documents left
                        // open is the user's, and closing it would destroy user data.
                        int open = progId switch
                        {
                            "Excel.Application" => (int)d.Workbooks.Count,
                            "Word.Application" => (int)d.Documents.Count,
                            _ => (int)d.Presentations.Count,
                        };
                        if (open == 0)
                        {
                            d.Quit();
                            Marshal.FinalReleaseComObject(app);
                            quitting.Add(progId);
                        }
                        else if (progId == "PowerPoint.Application")
                        {
                            // PowerPoint takes -1 for visible, as in App.
                            d.Visible = -1;
                        }
                        else
                        {
                            d.Visible = true;        // hand an in-use app to its user
                        }
                    }
                    catch { }
                }
                // Released after the Quits return: the RCW must be gone before the
                // STA thread is (no proxy crossing the apartment).
                apps.Clear();
                // Clearing apps drops the references to instances left open as well, so this
                // collection releases them too.
                CollectComObjects();
                WaitUntilGone();
                return true;
            }, TimeSpan.FromSeconds(20)).Wait();
        }
        catch { }
    }

    /// <summary>
    /// The worker loop ends once the queued jobs are drained, and any later Run call throws when it
    /// adds work.
    /// </summary>
    public void Dispose() => work.CompleteAdding();
}
