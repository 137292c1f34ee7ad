/*
 * Runs a loopback HTTP endpoint that accepts either JSON-RPC (MCP) calls or plain objects carrying
 * a "tool" property, and executes the tool work on the AutoCAD dispatcher thread. Listener threads
 * check origin, path, bearer token and body size, then pass each request to RunOnAutoCadAsync.
 * That method enqueues the request with a TaskCompletionSource and posts DrainQueue to the
 * dispatcher. ProcessQueue answers ordinary tools synchronously, while save-as and audit run
 * asynchronously with _commandInProgress holding back further draining. Two watchdogs per long
 * command can record a stalled-command error, which fails queued requests and any later ones until
 * it is cleared.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AutoCadMcp.Core;

namespace CybeLio.AutoCadMcpBridge
{
    internal sealed class BridgeRuntime : IDisposable
    {
        private const string Host = "127.0.0.1";
        /// <summary>
        /// Default wait for a queued request. Save-as and audit wait 65 s instead, and either
        /// timeout turns into an HTTP 504.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        private static string TimeoutMessage =>
            $"AutoCAD did not process the request within {RequestTimeout.TotalSeconds:0} s (busy, modal dialog, or a command is running).";
        private readonly Dispatcher _dispatcher;
        private readonly HttpListener _listener = new HttpListener();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Each entry pairs a request with the completion its HTTP task awaits. Listener threads
        /// fill it, the dispatcher drains it, and FailAll or Dispose empty it.
        /// </summary>
        private readonly ConcurrentQueue<(JsonElement Request, TaskCompletionSource<JsonElement> Completion)> _queue =
            new ConcurrentQueue<(JsonElement Request, TaskCompletionSource<JsonElement> Completion)>();
        private readonly RequestHandler _handler = new RequestHandler();
        private readonly int _port;
        private readonly string _token;
        /// <summary>
        /// True while a save-as or audit runs, and ProcessQueue returns at once while it is set. It
        /// is set and cleared only inside dispatcher callbacks, so later requests wait in the queue
        /// until the long command's finally block clears it and drains again.
        /// </summary>
        private bool _commandInProgress;
        /// <summary>
        /// Message from the last stall or modal dialog seen during a long command; while it is
        /// non-null, new requests fail immediately. Watchdogs write it from pool threads, hence the
        /// Volatile and Interlocked access.
        /// </summary>
        private string? _stalledCommandError;
        /// <summary>
        /// 1 MiB, i.e. 1,048,576 bytes, is the largest accepted request body.
        /// </summary>
        private const int MaxBodyBytes = 1 * 1024 * 1024;

        private BridgeRuntime(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            // The year selects both the port and the token file. An unset or non-numeric variable
            // falls back to 2026, which then also names the port override variable ..._PORT_2026.
            var year = int.TryParse(Environment.GetEnvironmentVariable("AI_FORUM_AUTOCAD_YEAR"), out var parsedYear) ? parsedYear : 2026;
            _port = BridgeSettings.ResolvePort(year,
                Environment.GetEnvironmentVariable($"AI_FORUM_AUTOCAD_MCP_PORT_{year}"));
            _token = TokenStore.LoadOrCreate(BridgeSettings.TokenPath(year,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            // HttpListener prefixes must end in '/'. The path check in HandleAsync accepts both
            // "/mcp" and "/mcp/".
            _listener.Prefixes.Add($"http://{Host}:{_port}/mcp/");
        }

        /// <summary>
        /// Listener start failures, such as a port already in use, propagate to the caller. The
        /// accept loop runs on a pool thread so this returns without blocking AutoCAD start-up.
        /// </summary>
        public static BridgeRuntime Start(Dispatcher dispatcher)
        {
            var runtime = new BridgeRuntime(dispatcher);
            runtime._listener.Start();
            _ = Task.Run(() => runtime.ListenAsync());
            return runtime;
        }

        private async Task ListenAsync()
        {
            // Each accepted context is handled on its own task, so a slow AutoCAD request never
            // blocks accepting. A failed accept after Dispose ends the loop; any other failure is
            // skipped.
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch when (_stop.IsCancellationRequested) { break; }
                catch { continue; }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            // Declared outside the try so the catch block can echo the JSON-RPC id and pick the
            // MCP or plain error shape.
            JsonElement? requestId = null;
            var mcp = false;
            try
            {
                var origin = context.Request.Headers["Origin"];
                // Requests with no Origin header, as from non-browser clients, pass. Otherwise
                // only the two loopback origins and the literal "null" origin are allowed.
                if (!string.IsNullOrEmpty(origin) && origin != "http://127.0.0.1" && origin != "http://localhost" && origin != "null")
                {
                    await WriteStatusAsync(context, 403, new { ok = false, error = "Origin is not allowed." }).ConfigureAwait(false);
                    return;
                }
                var path = context.Request.Url?.AbsolutePath;
                if (context.Request.HttpMethod != "POST" || (path != "/mcp" && path != "/mcp/"))
                {
                    await WriteStatusAsync(context, 404, new { ok = false, error = "Not found." }).ConfigureAwait(false);
                    return;
                }
                // Runs after routing, so an unknown path gets 404 even without a token.
                if (!IsAuthorized(context.Request.Headers["Authorization"]))
                {
                    await WriteStatusAsync(context, 401, new { ok = false, error = "Unauthorized." }).ConfigureAwait(false);
                    return;
                }
                using var body = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                // Reads stop when Dispose cancels _stop. The size check runs before each write, so
                // with 1,045,000 bytes buffered, a further 8,192-byte read gives 413 rather than
                // growing the body past the limit.
                while ((read = await context.Request.InputStream.ReadAsync(buffer, _stop.Token).ConfigureAwait(false)) > 0)
                {
                    if (body.Length + read > MaxBodyBytes)
                    {
                        await WriteStatusAsync(context, 413, new { ok = false, error = "Request is too large." }).ConfigureAwait(false);
                        return;
                    }
                    body.Write(buffer, 0, read);
                }
                if (body.Length == 0)
                {
                    await WriteStatusAsync(context, 413, new { ok = false, error = "Invalid request size." }).ConfigureAwait(false);
                    return;
                }
                JsonElement request;
                try
                {
                    using var document = JsonDocument.Parse(body.ToArray());
                    // Cloned so the element outlives the disposed document, since it is queued and
                    // read later on the dispatcher thread.
                    request = document.RootElement.Clone();
                }
                catch (JsonException ex)
                {
                    await WriteJsonNodeAsync(context, 400, McpProtocol.Error(null, -32700, "Parse error: " + ex.Message)).ConfigureAwait(false);
                    return;
                }
                if (request.ValueKind == JsonValueKind.Object && request.TryGetProperty("id", out var incomingId))
                    requestId = incomingId.Clone();
                var method = request.ValueKind == JsonValueKind.Object
                    && request.TryGetProperty("method", out var methodElement)
                    && methodElement.ValueKind == JsonValueKind.String ? methodElement.GetString() : null;

                // Native form: an object with "tool" and no string "method" goes to AutoCAD
                // unchanged, and the raw result comes back with status 200. A timeout answers 504
                // with an ok=false body.
                if (method is null && request.ValueKind == JsonValueKind.Object && request.TryGetProperty("tool", out _))
                {
                    var nativeResponse = await RunOnAutoCadAsync(request).ConfigureAwait(false);
                    if (nativeResponse is null)
                        await WriteStatusAsync(context, 504, new { ok = false, error = "timeout", message = TimeoutMessage }).ConfigureAwait(false);
                    else
                        await WriteJsonAsync(context, 200, nativeResponse.Value).ConfigureAwait(false);
                    return;
                }

                mcp = true;
                // Besides the general validity check, a notification whose method lacks the
                // "notifications/" prefix is rejected with -32600.
                if (!McpProtocol.IsValidRequest(request)
                    || (McpProtocol.IsNotification(request) && !method!.StartsWith("notifications/", StringComparison.Ordinal)))
                {
                    await WriteJsonNodeAsync(context, 200, McpProtocol.Error(requestId, -32600, "Invalid JSON-RPC request.")).ConfigureAwait(false);
                    return;
                }
                // Notifications get 202 with an empty body; the finally block closes the response.
                if (method!.StartsWith("notifications/", StringComparison.Ordinal))
                {
                    context.Response.StatusCode = 202;
                    context.Response.ContentLength64 = 0;
                    return;
                }

                // Methods answered without the AutoCAD thread return here; anything else must be
                // tools/call or gets -32601.
                if (McpProtocol.DispatchWithoutAutoCad(method) is { } directResult)
                {
                    await WriteJsonNodeAsync(context, 200, McpProtocol.Result(requestId, directResult)).ConfigureAwait(false);
                    return;
                }
                if (method != "tools/call")
                {
                    await WriteJsonNodeAsync(context, 200, McpProtocol.Error(requestId, -32601, $"Method not found: {method}")).ConfigureAwait(false);
                    return;
                }
                // A null conversion means malformed params, which JSON-RPC reports as -32602.
                if (McpProtocol.ToBridgeRequest(request) is not { } validatedToolRequest)
                {
                    await WriteJsonNodeAsync(context, 200, McpProtocol.Error(requestId, -32602, "tools/call requires params.name (string) and optional params.arguments (object).")).ConfigureAwait(false);
                    return;
                }

                // Null means the wait timed out, reported as HTTP 504 with error -32000. A real
                // response is wrapped as a tool result.
                var response = await RunOnAutoCadAsync(validatedToolRequest).ConfigureAwait(false);
                if (response is null)
                {
                    await WriteJsonNodeAsync(context, 504, McpProtocol.Error(requestId, -32000, TimeoutMessage)).ConfigureAwait(false);
                    return;
                }
                await WriteJsonNodeAsync(context, 200, McpProtocol.Result(requestId, McpProtocol.ToToolResult(response.Value))).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The write can fail when the client has gone or headers were already sent. That
                // failure is swallowed so the finally block still closes the response.
                try
                {
                    if (mcp)
                        await WriteJsonNodeAsync(context, 200, McpProtocol.Error(requestId, -32000, ex.Message)).ConfigureAwait(false);
                    else
                        await WriteStatusAsync(context, 500, new { ok = false, error = "bridge_error", message = ex.Message }).ConfigureAwait(false);
                }
                catch { }
            }
            finally
            {
                // Closing sends the response, including the 202 path that writes no body.
                try { context.Response.Close(); }
                catch { }
            }
        }

        /// <summary>
        /// Returns null only when the wait times out. A recorded stall error is returned as an
        /// error element without queueing anything.
        /// </summary>
        private async Task<JsonElement?> RunOnAutoCadAsync(JsonElement request)
        {
            var blockedByModal = ActiveStalledCommandError();
            if (blockedByModal is not null)
                return ErrorElement(new InvalidOperationException(blockedByModal));

            // Continuations run asynchronously, so TrySetResult on the dispatcher thread never
            // runs HTTP writing inline.
            var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            _queue.Enqueue((request, completion));
            // A watchdog can set the stall error and run FailAll between the first check and the
            // enqueue, which would miss this entry. Completing it here closes that window, and
            // ProcessQueue later skips the completed entry.
            var modalError = ActiveStalledCommandError();
            if (modalError is not null)
                completion.TrySetResult(ErrorElement(new InvalidOperationException(modalError)));
            // One drain is posted per request. Extra drains find the queue empty or a long command
            // in progress.
            _dispatcher.BeginInvoke(new Action(DrainQueue));
            var timeout = request.TryGetProperty("tool", out var tool) && (tool.GetString() == "autocad_save_as" || tool.GetString() == "autocad_audit")
                ? TimeSpan.FromSeconds(65) : RequestTimeout;
            try { return await completion.Task.WaitAsync(timeout, _stop.Token).ConfigureAwait(false); }
            catch (TimeoutException) { completion.TrySetCanceled(); return null; }
        }
        /// <summary>
        /// Returns the stall message unless CommandModalDialog reports that its dialog has closed,
        /// in which case the message is cleared. CompareExchange clears only the value just read,
        /// so a newer message written meanwhile survives and is returned.
        /// </summary>
        private string? ActiveStalledCommandError()
        {
            var error = Volatile.Read(ref _stalledCommandError);
            if (error is not null && CommandModalDialog.IsClosedError(error, CommandModalDialog.TryGetMessage()))
            {
                Interlocked.CompareExchange(ref _stalledCommandError, null, error);
                return Volatile.Read(ref _stalledCommandError);
            }
            return error;
        }

        /// <summary>
        /// The header must equal "Bearer " plus the token byte for byte. FixedTimeEquals returns
        /// false on a length mismatch, and otherwise its timing does not depend on where the bytes
        /// differ.
        /// </summary>
        private bool IsAuthorized(string? header)
        {
            if (header is null) return false;
            var expected = Encoding.UTF8.GetBytes("Bearer " + _token);
            var actual = Encoding.UTF8.GetBytes(header);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        private static Task WriteStatusAsync(HttpListenerContext context, int status, object payload) =>
            WriteJsonAsync(context, status, JsonSerializer.SerializeToElement(payload));

        private static Task WriteJsonNodeAsync(HttpListenerContext context, int status, JsonNode payload) =>
            WriteJsonAsync(context, status, JsonSerializer.SerializeToElement(payload));

        /// <summary>
        /// Content-Length is set from the UTF-8 byte count before the body is written.
        /// </summary>
        private static async Task WriteJsonAsync(HttpListenerContext context, int status, JsonElement payload)
        {
            var data = Encoding.UTF8.GetBytes(payload.GetRawText());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            await context.Response.OutputStream.WriteAsync(data).ConfigureAwait(false);
        }

        /// <summary>
        /// ProcessQueue runs through the document manager's application context. If entering that
        /// context throws, every queued request fails with that exception.
        /// </summary>
        private void DrainQueue()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInApplicationContext(_ =>
                {
                    ProcessQueue();
                }, null);
            }
            catch (Exception exception) { FailAll(exception); }
        }

        private void ProcessQueue()
        {
            try
            {
                if (_commandInProgress) return;
                while (_queue.TryDequeue(out var pending))
                {
                    // Skips entries already completed by a client timeout, the post-enqueue stall
                    // check, or a watchdog.
                    if (pending.Completion.Task.IsCompleted) continue;
                    // A long command sets the flag, starts asynchronously and returns, leaving
                    // later entries queued. They are drained when ProcessLongCommandAsync
                    // finishes.
                    if (pending.Request.TryGetProperty("tool", out var tool) && tool.ValueKind == JsonValueKind.String
                        && (tool.GetString() == "autocad_save_as" || tool.GetString() == "autocad_audit"))
                    {
                        _commandInProgress = true;
                        _ = ProcessLongCommandAsync(pending);
                        return;
                    }
                    else
                    {
                        // Ordinary tools run synchronously here. An exception becomes an ok=false
                        // element, so the caller gets an error instead of waiting for the timeout.
                        try { pending.Completion.TrySetResult(_handler.Handle(pending.Request)); }
                        catch (Exception ex) { pending.Completion.TrySetResult(ErrorElement(ex)); }
                    }
                }
            }
            catch (Exception exception) { FailAll(exception); }
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the context captured when ProcessQueue started the
        /// command. The finally block still posts its clean-up through the dispatcher.
        /// </summary>
        private async Task ProcessLongCommandAsync((JsonElement Request, TaskCompletionSource<JsonElement> Completion) pending)
        {
            // Undefined stays as a "no result" marker when the completion was already done, and
            // then the finally block leaves the completion untouched.
            JsonElement result = default;
            using var watchdog = new CancellationTokenSource();
            var command = pending.Request.GetProperty("tool").GetString() == "autocad_audit" ? "AUDIT" : "SAVEAS";
            // Both watchdogs share this token, which the finally block cancels: one fires after 60
            // s, the other polls every 250 ms.
            _ = FailStalledCommandAsync(pending.Completion, watchdog.Token, command);
            _ = WatchCommandModalAsync(pending.Completion, watchdog.Token, command);
            try
            {
                if (!pending.Completion.Task.IsCompleted)
                {
                    result = command == "AUDIT"
                        ? await _handler.HandleAuditAsync(pending.Request).ConfigureAwait(true)
                        : await _handler.HandleSaveAsAsync(pending.Request).ConfigureAwait(true);
                }
            }
            catch (Exception ex) { result = ErrorElement(ex); }
            finally
            {
                watchdog.Cancel();
                // Clean-up runs on the dispatcher thread. It clears any stall error a watchdog
                // set, so the next command is allowed, then drains what queued meanwhile.
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    // TrySetResult does nothing if a watchdog or client timeout already completed
                    // the entry.
                    if (result.ValueKind != JsonValueKind.Undefined) pending.Completion.TrySetResult(result);
                    Volatile.Write(ref _stalledCommandError, null);
                    _commandInProgress = false;
                    DrainQueue();
                }));
            }
        }

        private async Task FailStalledCommandAsync(
            TaskCompletionSource<JsonElement> completion,
            CancellationToken cancellation,
            string command)
        {
            // 60 s is below the 65 s client wait, so the caller receives this message instead of a
            // bare timeout.
            try { await Task.Delay(TimeSpan.FromSeconds(60), cancellation).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            var message = $"{command} did not finish; AutoCAD may be waiting for another command prompt. Cancel the command in AutoCAD before retrying.";
            // Recorded before FailAll, so requests arriving afterwards fail fast through
            // ActiveStalledCommandError.
            Volatile.Write(ref _stalledCommandError, message);
            var exception = new InvalidOperationException(message);
            completion.TrySetResult(ErrorElement(exception));
            FailAll(exception);
        }

        private async Task WatchCommandModalAsync(
            TaskCompletionSource<JsonElement> completion,
            CancellationToken cancellation,
            string command)
        {
            try
            {
                // The first dialog message seen fails the running command and every queued
                // request, then polling stops.
                while (!cancellation.IsCancellationRequested && !completion.Task.IsCompleted)
                {
                    await Task.Delay(250, cancellation).ConfigureAwait(false);
                    var modalMessage = CommandModalDialog.TryGetMessage();
                    if (modalMessage is null) continue;
                    var error = $"{command} stopped by AutoCAD Message: {modalMessage} Close the dialog in AutoCAD before retrying.";
                    Volatile.Write(ref _stalledCommandError, error);
                    completion.TrySetResult(ErrorElement(new InvalidOperationException(error)));
                    FailAll(new InvalidOperationException(error));
                    return;
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Can run from any thread. Entries already completed are left as they are, because
        /// TrySetResult ignores them.
        /// </summary>
        private void FailAll(Exception ex)
        {
            while (_queue.TryDequeue(out var pending))
                pending.Completion.TrySetResult(ErrorElement(ex));
        }

        private static JsonElement ErrorElement(Exception ex) =>
            JsonSerializer.SerializeToElement(
                new { ok = false, error = "autocad_error", message = ex.Message });

        public void Dispose()
        {
            // Canceling first makes ListenAsync exit instead of skipping accept failures, and
            // stops body reads in progress.
            _stop.Cancel();
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
            while (_queue.TryDequeue(out var pending)) pending.Completion.TrySetCanceled();
        }
    }
}
