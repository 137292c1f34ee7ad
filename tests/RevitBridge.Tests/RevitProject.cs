using System.Collections.Concurrent;
using System.Text.Json;
using Autodesk.Revit.DB;
using CybeLio.RevitMcpBridge;
using RevitHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitBridge.Tests;

/// <summary>
/// Shared fixture: a new stand-in project (the host's template) and one RequestHandler fed the way
/// BridgeRuntime feeds it - a PendingRequest on its queue, then Execute on the host's UIApplication.
/// </summary>
public sealed class RevitProject : IDisposable
{
    private readonly ConcurrentQueue<PendingRequest> queue = new();
    private readonly RequestHandler handler;

    public RevitProject()
    {
        Session = HostSession.Open("2027");
        handler = new RequestHandler(queue);
        // BridgeRuntime subscribes this on ApplicationInitialized.
        Session.Application.DocumentChanged += RequestHandler.OnDocumentChanged;
    }

    public HostSession Session { get; }
    public Document Document => Session.Document;

    /// <summary>Sends one MCP request (method and params) and returns its JSON-RPC result.</summary>
    public JsonElement Send(string method, object? parameters = null)
    {
        var request = JsonSerializer.SerializeToElement(new { jsonrpc = "2.0", id = 1, method, @params = parameters });
        var completion = new TaskCompletionSource<JsonElement>();
        queue.Enqueue(new PendingRequest(request, completion));
        handler.Execute(Session.UIApplication);
        return completion.Task.GetAwaiter().GetResult();
    }

    /// <summary>Calls a tool and returns its structuredContent.</summary>
    public JsonElement Call(string tool, object? arguments = null) =>
        Send("tools/call", new { name = tool, arguments = arguments ?? new { } }).GetProperty("structuredContent");

    /// <summary>Runs a change in a committed transaction, as a user editing the model would.</summary>
    public T Change<T>(Func<Document, T> change)
    {
        using var transaction = new Transaction(Document, "test change");
        transaction.Start();
        var result = change(Document);
        transaction.Commit();
        return result;
    }

    public void Dispose()
    {
        Session.Application.DocumentChanged -= RequestHandler.OnDocumentChanged;
        handler.Dispose();
    }
}
