using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace CybeLio.AutoCadMcpBridge.Tests;

/// <summary>BridgeRuntime serving a stand-in drawing over HTTP on a free port, its dispatcher on its own thread.</summary>
public class HttpTests : DrawingTest
{
    [Fact]
    public async Task Runtime_refuses_bad_requests_and_serves_tools()
    {
        // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
        // runtime can bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The runtime takes its data folder from XDG_DATA_HOME, so the token file read below lands
        // inside Dir. The port variable and the token file name both carry 2026, so they have to
        // agree.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        Environment.SetEnvironmentVariable("AI_FORUM_AUTOCAD_YEAR", null);
        Environment.SetEnvironmentVariable("AI_FORUM_AUTOCAD_MCP_PORT_2026", port.ToString());
        var started = new TaskCompletionSource<Dispatcher>();
        // The thread publishes its own dispatcher before Dispatcher.Run blocks, so the awaited
        // value is a dispatcher that is about to pump. IsBackground stops the thread from keeping
        // the process alive.
        new Thread(() => { started.SetResult(Dispatcher.CurrentDispatcher); Dispatcher.Run(); }) { IsBackground = true }.Start();
        var dispatcher = await started.Task;
        // The using declaration disposes the runtime at the end of the method, which is after the
        // finally block has already shut the dispatcher down.
        using var runtime = BridgeRuntime.Start(dispatcher);
        // This is read straight after Start, so Start must already have written the token.
        var token = File.ReadAllText(Path.Combine(Dir, "CybeLio", "autocad-mcp-token-2026.txt"));
        using var http = new HttpClient();
        // A null body sends a GET and any other body a JSON POST. Bearer "" (the default) sends
        // the real token, null sends no Authorization header, and any other string is sent as the
        // token as given. For example, Send(list, bearer: "wrong") posts list with "Bearer wrong".
        async Task<(int Status, string Body)> Send(string? body, string? bearer = "", string path = "/mcp", string? origin = null)
        {
            var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, $"http://127.0.0.1:{port}{path}");
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (bearer is not null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + (bearer == "" ? token : bearer));
            if (origin is not null) request.Headers.Add("Origin", origin);
            using var response = await http.SendAsync(request);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }
        // Reads error.code from a JSON-RPC error response and throws if the body has no error
        // member.
        int Code(string body) => JsonDocument.Parse(body).RootElement.GetProperty("error").GetProperty("code").GetInt32();
        try
        {
            const string list = """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""";
            // Rejections checked here: a missing or wrong token gives 401, a foreign Origin 403, a
            // GET or another path 404, and an empty body 413. After that the JSON-RPC codes are
            // -32700 for unparsable JSON, -32600 for a jsonrpc other than 2.0, -32601 for an
            // unknown method and -32602 for tools/call without a name. A notification, which has
            // no id, gets 202.
            Assert.Equal(401, (await Send(list, bearer: null)).Status);
            Assert.Equal(401, (await Send(list, bearer: "wrong")).Status);
            Assert.Equal(403, (await Send(list, origin: "http://example.com")).Status);
            Assert.Equal(404, (await Send(null)).Status);
            Assert.Equal(404, (await Send(list, path: "/mcp/other")).Status);
            Assert.Equal(413, (await Send("")).Status);
            Assert.Equal(-32700, Code((await Send("{")).Body));
            Assert.Equal(-32600, Code((await Send("""{"jsonrpc":"1.0","id":1,"method":"ping"}""")).Body));
            Assert.Equal(-32601, Code((await Send("""{"jsonrpc":"2.0","id":1,"method":"resources/list"}""")).Body));
            Assert.Equal(-32602, Code((await Send("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{}}""")).Body));
            Assert.Equal(202, (await Send("""{"jsonrpc":"2.0","method":"notifications/initialized"}""")).Status);

            var tools = JsonDocument.Parse((await Send(list)).Body).RootElement.GetProperty("result").GetProperty("tools");
            // This count has to change whenever a tool is added to or removed from the list.
            Assert.Equal(43, tools.GetArrayLength());
            var call = await Send("""{"jsonrpc":"2.0","id":"c","method":"tools/call","params":{"name":"autocad_create_circle","arguments":{"center":[1,2],"radius":3}}}""");
            var result = JsonDocument.Parse(call.Body).RootElement.GetProperty("result");
            Assert.False(result.GetProperty("isError").GetBoolean(), call.Body);
            var handle = result.GetProperty("structuredContent").GetProperty("handle").GetString();
            // A circle at (1, 2) with radius 3 spans (-2, -1) to (4, 5). Extents reads it back
            // through the in-process handler, which shows the HTTP call drew into the same open
            // drawing.
            Assert.Equal([-2, -1, 4, 5], Extents(handle!));
            // The same endpoint also takes the native {tool, arguments} envelope and answers in
            // the Success/Result shape that RequestHandler.Handle returns.
            var native = await Send("""{"tool":"autocad_get_session","arguments":{}}""");
            Assert.True(JsonDocument.Parse(native.Body).RootElement.GetProperty("Success").GetBoolean(), native.Body);
        }
        finally
        {
            Environment.SetEnvironmentVariable("AI_FORUM_AUTOCAD_MCP_PORT_2026", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            dispatcher.InvokeShutdown();
        }
    }
}
