/*
 * Runs a loopback HTTP endpoint that accepts bearer-token JSON-RPC POSTs on /mcp and passes the
 * ones that need Revit to the Revit API thread. HandleAsync answers cancellation notifications and
 * requests that RequestHandler.DispatchWithoutRevit can serve directly. Any other request is
 * wrapped in a PendingRequest, put on the queue shared with RequestHandler, and signalled through
 * an ExternalEvent, and HandleAsync then waits up to 30 seconds for it to be completed.
 * PendingRequest's state flag lets only one of starting and cancelling win. Start must wait until
 * Revit has initialized, and Dispose cancels unstarted work and releases the listener and event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace CybeLio.RevitMcpBridge
{
    /// <summary>
    /// Appends timestamped lines to a log under the user's local application data folder; every
    /// exception inside is swallowed, so logging cannot throw to the caller.
    /// </summary>
    internal static class BridgeDiagnostics
    {
        /// <summary>
        /// Serializes appends from concurrent callers so lines do not interleave.
        /// </summary>
        private static readonly object Gate = new object();
        public static void Write(string message)
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeLio");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "revit-mcp-bridge.log");
                lock (Gate) File.AppendAllText(path, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }

    /// <summary>
    /// Couples a parsed request with the completion source that its HTTP handler awaits.
    /// </summary>
    internal sealed class PendingRequest
    {
        /// <summary>
        /// 0 = queued, 1 = started, 2 = cancelled; both transitions leave 0 by compare-exchange, so
        /// at most one of TryStart and Cancel succeeds for a request.
        /// </summary>
        private int state;
        public PendingRequest(JsonElement request, TaskCompletionSource<JsonElement> completion)
        {
            Request = request;
            Completion = completion;
        }
        public JsonElement Request { get; }
        public TaskCompletionSource<JsonElement> Completion { get; }
        public bool TryStart() => Interlocked.CompareExchange(ref state, 1, 0) == 0;
        public bool Cancel()
        {
            // Once started, the completion is left alone and false tells the caller that the work
            // could not be stopped.
            if (Interlocked.CompareExchange(ref state, 2, 0) != 0) return false;
            Completion.TrySetCanceled();
            return true;
        }
        public bool IsStarted => Volatile.Read(ref state) == 1;
    }

    internal sealed class BridgeRuntime : IDisposable
    {
        private const string Host = "127.0.0.1";
        /// <summary>
        /// About 16 MB, checked against both the declared Content-Length and the bytes actually
        /// read.
        /// </summary>
        private const int MaxBodyBytes = 16_000_000;

        private readonly ConcurrentQueue<PendingRequest> queue = new ConcurrentQueue<PendingRequest>();
        private readonly HttpListener listener = new HttpListener();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Maps the raw JSON text of a request id to its in-flight request so
        /// notifications/cancelled can find it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingRequest> pendingRequests = new ConcurrentDictionary<string, PendingRequest>(StringComparer.Ordinal);
        private ExternalEvent externalEvent;
        private readonly RequestHandler handler;
        private readonly int port;
        private readonly string version;
        private string token;
        private Task listenerTask;
        /// <summary>
        /// 0/1 flag that lets Start run at most once.
        /// </summary>
        private int started;

        public BridgeRuntime(UIControlledApplication application)
        {
            version = application.ControlledApplication.VersionNumber;
            // The exception propagates to OnStartup, which logs it and reports failure.
            if (!string.Equals(version, BuildMetadata.ExpectedRevitYear, StringComparison.Ordinal))
                throw new InvalidOperationException("This AI Forum Revit MCP bridge was built for Revit 2027, but Revit " + version + " is running. Install the matching year artifact.");
            port = PortForVersion(version);
            handler = new RequestHandler(queue);
        }

        /// <summary>
        /// Years 2025 to 2075 map to consecutive ports from 18182 (2027 gives 18184); an unparsable
        /// or out-of-range year gives 18190. A variable suffixed with the version string overrides
        /// this, and a set but invalid value throws rather than falling back.
        /// </summary>
        internal static int PortForVersion(string version)
        {
            int year;
            if (!int.TryParse(version, out year)) year = 0;
            int port = year >= 2025 && year <= 2075 ? 18182 + year - 2025 : 18190;
            var variable = "AI_FORUM_REVIT_MCP_PORT_" + version;
            var configured = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(configured)) return port;
            int configuredPort;
            if (!int.TryParse(configured, out configuredPort) || configuredPort < 1024 || configuredPort > 65535)
                throw new InvalidOperationException(variable + " must be an integer between 1024 and 65535.");
            BridgeDiagnostics.Write($"Using configured MCP port {configuredPort} from {variable}");
            return configuredPort;
        }

        /// <summary>
        /// Failures are logged and not rethrown, so no exception escapes Revit's event callback;
        /// the bridge then simply has no listener.
        /// </summary>
        public void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs args)
        {
            try
            {
                Start();
                var application = sender as Autodesk.Revit.ApplicationServices.Application;
                // DocumentChanged is hooked only when the sender really is the Revit Application
                // object.
                if (application != null) application.DocumentChanged += RequestHandler.OnDocumentChanged;
                BridgeDiagnostics.Write("ApplicationInitialized received; listener started");
            }
            catch (Exception exception)
            {
                BridgeDiagnostics.Write("ApplicationInitialized startup failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private void Start()
        {
            // Exchange makes any repeat call a no-op, even if the first call threw partway.
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            // Created here, not in the constructor; until it exists HandleAsync reports the bridge
            // as still initializing.
            externalEvent = ExternalEvent.Create(handler);
            token = TokenStore.LoadOrCreate(version);
            // HttpListener prefixes must end with a slash, and HandleAsync's path check then
            // narrows requests to exactly /mcp.
            listener.Prefixes.Add($"http://{Host}:{port}/mcp/");
            listener.Start();
            listenerTask = Task.Run(ListenAsync);
        }

        private async Task ListenAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                // When Dispose stops the listener, GetContextAsync throws and the already-set stop
                // flag ends the loop; other accept errors are skipped.
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch when (stop.IsCancellationRequested) { break; }
                catch { continue; }
                // Each request gets its own task, so a request waiting on Revit does not block
                // accepting the next one.
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            JsonElement? requestId = null;
            PendingRequest pending = null;
            string requestKey = null;
            try
            {
                var origin = context.Request.Headers["Origin"];
                // Requests without an Origin header pass; those with one pass only from the two
                // loopback origins or the literal "null" origin.
                if (!string.IsNullOrEmpty(origin) && origin != "http://127.0.0.1" && origin != "http://localhost" && origin != "null")
                {
                    await SendAsync(context, 403, new { message = "Origin is not allowed." });
                    return;
                }
                if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/mcp")
                {
                    await SendAsync(context, 404, new { message = "Not found." });
                    return;
                }
                if (!IsAuthorized(context.Request.Headers["Authorization"]))
                {
                    await SendAsync(context, 401, new { message = "Unauthorized." });
                    return;
                }
                int length;
                // A missing or unparsable Content-Length fails TryParse, so a body without a
                // declared length is rejected with 413.
                if (!int.TryParse(context.Request.Headers["Content-Length"], out length) || length < 1 || length > MaxBodyBytes)
                {
                    await SendAsync(context, 413, new { message = "Invalid request size." });
                    return;
                }
                using (var body = new MemoryStream())
                {
                    await context.Request.InputStream.CopyToAsync(body, stop.Token).ConfigureAwait(false);
                    // Also checks the bytes actually received, not just the declared length.
                    if (body.Length > MaxBodyBytes)
                    {
                        await SendAsync(context, 413, new { message = "Request is too large." });
                        return;
                    }
                    using (var document = JsonDocument.Parse(body.ToArray()))
                    {
                        // Cloned so the queued request stays valid after this document is
                        // disposed, for example once a timeout response has been sent while the
                        // handler still holds it.
                        var root = document.RootElement.Clone();
                        JsonElement idElement;
                        if (root.TryGetProperty("id", out idElement)) requestId = idElement.Clone();
                        var method = root.TryGetProperty("method", out var methodElement) ? methodElement.GetString() : null;
                        BridgeDiagnostics.Write("MCP request received method=" + (method ?? "unknown"));
                        // Cancellation notifications get 202 with an empty body; they only stop
                        // requests the handler has not started yet.
                        if (method == "notifications/cancelled")
                        {
                            var notificationKey = root.TryGetProperty("params", out var parameters) && parameters.TryGetProperty("requestId", out var notificationId)
                                ? RequestKey(notificationId)
                                : null;
                            var cancelled = notificationKey != null && pendingRequests.TryGetValue(notificationKey, out var target) && target.Cancel();
                            BridgeDiagnostics.Write($"MCP cancellation received cancelled={cancelled}");
                            await SendEmptyAsync(context, 202).ConfigureAwait(false);
                            return;
                        }
                        // A value means the method was answered on this thread without touching
                        // Revit.
                        var immediate = RequestHandler.DispatchWithoutRevit(root);
                        if (immediate.HasValue)
                        {
                            await SendAsync(context, 200, new { jsonrpc = "2.0", id = requestId, result = immediate.Value });
                            return;
                        }
                        var currentEvent = externalEvent;
                        if (currentEvent == null) throw new InvalidOperationException("Revit MCP bridge is still initializing.");
                        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
                        pending = new PendingRequest(root, completion);
                        // Ids that are missing or are neither string nor number get no key, so
                        // such requests still run but cannot be cancelled by notification.
                        requestKey = requestId.HasValue ? RequestKey(requestId.Value) : null;
                        // A duplicate id replaces the older entry, after which only the newer
                        // request can be cancelled by that id.
                        if (requestKey != null) pendingRequests[requestKey] = pending;
                        // Enqueued before Raise so the item is already queued when the event
                        // fires.
                        queue.Enqueue(pending);
                        var raised = currentEvent.Raise();
                        // Accepted and Pending both count as signalled; any other outcome cancels
                        // the item, so a later TryStart by the handler fails.
                        if (raised != ExternalEventRequest.Accepted && raised != ExternalEventRequest.Pending)
                        {
                            pending.Cancel();
                            await SendAsync(context, 503, new { message = $"Revit did not accept the external event ({raised})." });
                            return;
                        }
                        // Posts an empty message to Revit's main window to nudge its message loop.
                        RevitWindow.Wake();
                        BridgeDiagnostics.Write($"MCP request raised method={method ?? "unknown"} ({raised})");
                        JsonElement result;
                        // Cancellation of stop.Token during shutdown is not caught here and ends
                        // up in the outer catch as a JSON-RPC error.
                        try { result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(30), stop.Token).ConfigureAwait(false); }
                        catch (TimeoutException)
                        {
                            // A request already started keeps running and its later result is not
                            // delivered; the 504 message tells the client which case occurred.
                            var cancelled = pending.Cancel();
                            BridgeDiagnostics.Write($"MCP request timeout cancelledBeforeStart={cancelled}");
                            await SendAsync(context, 504, new { message = cancelled ? "Request timed out before Revit started it." : "Request timed out after Revit started it; cancellation is not safe during execution." });
                            return;
                        }
                        await SendAsync(context, 200, new { jsonrpc = "2.0", id = requestId, result });
                    }
                }
            }
            catch (Exception exception)
            {
                // The log keeps 300 characters of the message and the response 1000, plus the
                // throwing method's type and name.
                BridgeDiagnostics.Write("MCP request failed: " + exception.GetType().Name + ": " + exception.Message.Substring(0, Math.Min(exception.Message.Length, 300)) + " at " + (exception.TargetSite != null ? exception.TargetSite.DeclaringType?.Name + "." + exception.TargetSite.Name : "?"));
                // Errors go out as HTTP 200 with a JSON-RPC error object that carries the request
                // id if one was parsed.
                await SendAsync(context, 200, new { jsonrpc = "2.0", id = requestId, error = new { code = -32000, message = exception.Message.Substring(0, Math.Min(exception.Message.Length, 1000)) } });
            }
            finally
            {
                // Removing by key and value deletes the entry only if it still maps to this
                // request, leaving a newer request that reused the id in place.
                if (requestKey != null && pending != null) pendingRequests.TryRemove(new KeyValuePair<string, PendingRequest>(requestKey, pending));
                // Runs on every path, including the 202 reply, which has no body.
                context.Response.Close();
            }
        }

        private bool IsAuthorized(string header)
        {
            // The token is set in Start, so every request that arrives before then is rejected.
            if (token == null || header == null) return false;
            var expected = Encoding.UTF8.GetBytes("Bearer " + token);
            var actual = Encoding.UTF8.GetBytes(header);
            // FixedTimeEquals returns false for differing lengths; the header must match "Bearer "
            // plus the token exactly, byte for byte.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        /// <summary>
        /// Raw text keeps JSON quotes, so id "7" gives the key "\"7\"" and id 7 gives "7", and the
        /// two never collide.
        /// </summary>
        private static string RequestKey(JsonElement id) =>
            id.ValueKind == JsonValueKind.String || id.ValueKind == JsonValueKind.Number ? id.GetRawText() : null;

        private static async Task SendAsync(HttpListenerContext context, int status, object payload)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }

        /// <summary>
        /// Sets no body and no content type; HandleAsync's Response.Close completes the response.
        /// </summary>
        private static Task SendEmptyAsync(HttpListenerContext context, int status)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = 0;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // The stop flag is set first, so the accept error caused by listener.Stop ends
            // ListenAsync instead of looping.
            stop.Cancel();
            if (listener.IsListening) listener.Stop();
            listener.Close();
            // Cancel succeeds only for requests not yet started; running ones are left to the
            // handler.
            foreach (var pending in pendingRequests.Values) pending.Cancel();
            pendingRequests.Clear();
            externalEvent?.Dispose();
            handler.Dispose();
        }
    }

    internal static class TokenStore
    {
        /// <summary>
        /// Keeps one file per Revit version and reuses its token if the trimmed text has at least
        /// 32 characters. A missing, short or blank file is overwritten with 32 random bytes in
        /// Base64, which is 44 characters.
        /// </summary>
        public static string LoadOrCreate(string version)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeLio", "revit-mcp-token-" + version + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                if (existing.Length >= 32) return existing;
            }
            var created = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(path, created);
            return created;
        }
    }

    internal static class RevitWindow
    {
        private const uint WM_NULL = 0;

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Failures are only logged, so the request still waits for the event even if the nudge
        /// could not be sent.
        /// </summary>
        public static void Wake()
        {
            try
            {
                var handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                if (handle != IntPtr.Zero) PostMessage(handle, WM_NULL, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception exception)
            {
                BridgeDiagnostics.Write("Wake failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }
    }
}
