/*
 * Runs a host session with the add-in on a background thread as an xUnit class fixture and tests
 * the MCP endpoint over real HTTP on loopback. RunningHost picks a free port and passes it, with a
 * temp data home, through environment variables. It then waits until the session exists and reads
 * the bearer token from a file under the data home. Post sends JSON with that token by default.
 * Rpc wraps a JSON-RPC call with id 7 and checks the status and the echoed id. RawStatus writes
 * hand-made HTTP to test the length limits. All tests in the class share one host, which is
 * stopped once by cancelling its loop.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RevitHost;

namespace RevitBridge.Tests;

/// <summary>The stand-in Revit with the add-in loaded, its main loop on its own thread, listening on a free port.</summary>
public sealed class RunningHost : IDisposable
{
    /// <summary>
    /// Cancelled in Dispose; the session's Run loop watches this token.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly Thread loop;
    /// <summary>
    /// A fresh temp directory per fixture, used as XDG_DATA_HOME while the host starts.
    /// </summary>
    public readonly string DataHome = Directory.CreateTempSubdirectory("revit-bridge-").FullName;

    public RunningHost()
    {
        // Starting a listener on port 0 lets the OS pick a free port. The listener is stopped
        // right away so the host can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Both variables are set before the loop thread starts. The port variable is cleared only
        // after ready is signalled, by which time Start has run.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("AI_FORUM_REVIT_MCP_PORT_2027", Port.ToString());
        using var ready = new ManualResetEventSlim();
        // The session is created and run on its own thread. Session is assigned before ready is
        // set, so the constructor never returns with Session still null.
        loop = new Thread(() =>
        {
            using var session = HostSession.Start("2027", "CybeLioRevitMcpBridge");
            Session = session;
            ready.Set();
            // Run blocks until stop is cancelled. The using then disposes the session on this same
            // thread.
            session.Run(stop.Token);
        });
        loop.Start();
        ready.Wait();
        Environment.SetEnvironmentVariable("AI_FORUM_REVIT_MCP_PORT_2027", null);
        // The token is read from the file the started session leaves under the data home.
        Token = File.ReadAllText(Path.Combine(DataHome, "CybeLio", "revit-mcp-token-2027.txt"));
    }

    public int Port { get; }
    public string Token { get; }
    public HostSession Session { get; private set; } = null!;

    /// <summary>
    /// Cancelling first lets Run return, and Join then waits for the session to be disposed.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        loop.Join();
    }
}

/// <summary>
/// Gets the shared RunningHost through xUnit's class fixture, so every test talks to the same
/// running session.
/// </summary>
public class ProtocolTests(RunningHost host) : IClassFixture<RunningHost>
{
    /// <summary>
    /// One static HttpClient serves every request in the class.
    /// </summary>
    private static readonly HttpClient Client = new();

    /// <summary>
    /// A token of "" means the host's token, null sends no Authorization header, and any other
    /// string is sent as given. An empty reply yields a default JsonElement whose ValueKind is
    /// Undefined.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> Post(string body, string? token = "", string path = "/mcp", string? origin = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{host.Port}{path}") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token == "" ? host.Token : token);
        if (origin != null) request.Headers.Add("Origin", origin);
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Clone gives an element that stays usable independently of the parsed document.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private async Task<JsonElement> Rpc(string method, object? parameters = null)
    {
        // @params escapes the C# keyword so the JSON member is named params. Every request uses id
        // 7, which the reply must echo.
        var (status, body) = await Post(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 7, method, @params = parameters }));
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(7, body.GetProperty("id").GetInt32());
        return body;
    }

    [Fact]
    public async Task DiscoveryMethodsListAndRead()
    {
        Assert.Equal("2025-06-18", (await Rpc("initialize")).GetProperty("result").GetProperty("protocolVersion").GetString());
        // notifications/initialized sent with an id is still answered, with a null result.
        Assert.Equal(JsonValueKind.Null, (await Rpc("notifications/initialized")).GetProperty("result").ValueKind);
        var tools = (await Rpc("tools/list")).GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        // The distinct-name count must equal the list length, so no tool is listed twice.
        Assert.Equal(179, tools.Select(t => t.GetProperty("name").GetString()).Distinct().Count());
        Assert.Equal(179, tools.Count);
        Assert.All(tools, t => Assert.Equal(JsonValueKind.Object, t.GetProperty("inputSchema").GetProperty("properties").ValueKind));
        var uris = (await Rpc("resources/list")).GetProperty("result").GetProperty("resources").EnumerateArray().Select(r => r.GetProperty("uri").GetString()).ToList();
        Assert.Contains("revit://capabilities", uris);
        Assert.Contains("revit://setup", uris);
        Assert.Contains(uris, uri => uri!.StartsWith("revit://workflow/"));
        // Every listed resource must be readable and must echo its own uri in the first content
        // item.
        foreach (var uri in uris)
            Assert.Equal(uri, (await Rpc("resources/read", new { uri })).GetProperty("result").GetProperty("contents")[0].GetProperty("uri").GetString());
        var prompts = (await Rpc("prompts/list")).GetProperty("result").GetProperty("prompts").EnumerateArray().Select(p => p.GetProperty("name").GetString()).ToList();
        // The prompt names are compared in order, and each prompt must mention Revit 2027 in its
        // first message.
        Assert.Equal(new[] { "generate-plan", "generate-organic-form", "design-site", "generate-design-package" }, prompts);
        foreach (var name in prompts)
        {
            var prompt = (await Rpc("prompts/get", new { name, arguments = new { brief = "a two-storey house" } })).GetProperty("result");
            Assert.Contains("Revit 2027", prompt.GetProperty("messages")[0].GetProperty("content").GetProperty("text").GetString());
        }
    }

    [Fact]
    public async Task ToolCallsAnswerFromTheOpenProject()
    {
        var document = host.Session.Document;
        var project = (await Rpc("tools/call", new { name = "revit_get_project", arguments = new { } })).GetProperty("result").GetProperty("structuredContent");
        Assert.Equal(document.Title, project.GetProperty("title").GetString());
        Assert.Equal("2027", project.GetProperty("applicationVersion").GetString());
        Assert.Equal(document.ProjectInformation.Id.Value, project.GetProperty("projectInformationId").GetInt64());
        var status = (await Rpc("tools/call", new { name = "revit_session_get_status" })).GetProperty("result").GetProperty("structuredContent");
        Assert.Equal(document.ActiveView.Id.Value, status.GetProperty("activeDocument").GetProperty("activeViewId").GetInt64());
        var unknown = await Rpc("tools/call", new { name = "revit_no_such_tool", arguments = new { } });
        // An unknown tool name comes back as a JSON-RPC error with code -32000 rather than an HTTP
        // failure.
        Assert.Equal(-32000, unknown.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task NotificationsAndUnsupportedMethods()
    {
        // A message without an id is a notification, answered with 202 Accepted and an empty body.
        var (status, body) = await Post("""{"jsonrpc":"2.0","method":"notifications/cancelled","params":{"requestId":3}}""");
        Assert.Equal(HttpStatusCode.Accepted, status);
        Assert.Equal(JsonValueKind.Undefined, body.ValueKind);
        var error = (await Rpc("sampling/createMessage")).GetProperty("error");
        Assert.Equal("Unsupported MCP method.", error.GetProperty("message").GetString());
    }

    [Fact]
    public async Task RefusesForeignOriginsPathsTokensAndSizes()
    {
        const string body = """{"jsonrpc":"2.0","id":1,"method":"initialize"}""";
        Assert.Equal(HttpStatusCode.Forbidden, (await Post(body, origin: "http://example.com")).Status);
        Assert.Equal(HttpStatusCode.OK, (await Post(body, origin: "http://localhost")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Post(body, path: "/mcp/other")).Status);
        // Only POST to exactly /mcp is served; another path or a GET returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync($"http://127.0.0.1:{host.Port}/mcp")).StatusCode);
        // A missing bearer token and a token with one extra character are both refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(body, token: null)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(body, token: host.Token + "x")).Status);
        // A chunked body is refused with 413 even when it is empty. So is a declared
        // Content-Length of 16000001 whose actual body is only {}.
        Assert.Equal(413, await RawStatus("Transfer-Encoding: chunked\r\n\r\n0\r\n\r\n"));
        Assert.Equal(413, await RawStatus("Content-Length: 16000001\r\n\r\n{}"));
    }

    /// <summary>Sends a POST with hand-written length headers, which HttpClient would not send, and returns the status code.</summary>
    private async Task<int> RawStatus(string tail)
    {
        // A raw socket lets the header tail go out verbatim after the fixed request line, Host and
        // Authorization headers.
        using var socket = new TcpClient();
        await socket.ConnectAsync(IPAddress.Loopback, host.Port);
        var stream = socket.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"POST /mcp HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer {host.Token}\r\n{tail}"));
        var buffer = new byte[256];
        // A single read of up to 256 bytes is taken to hold the status line. The code is its
        // second space-separated token, as in HTTP/1.1 413.
        var read = await stream.ReadAsync(buffer);
        return int.Parse(Encoding.ASCII.GetString(buffer, 0, read).Split(' ')[1]);
    }
}
