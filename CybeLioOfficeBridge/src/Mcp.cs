using System.Text.Json;
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

/// <summary>
/// MCP over stdio: JSON-RPC 2.0, one message a line in, one answer a line out. Notifications (no
/// id) get no answer.
/// </summary>
internal static class Mcp
{
    private const string ProtocolVersion = "2025-06-18";
    private static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The string at key cut to maxLength characters; null when it is absent or not a string.</summary>
    public static string? Str(JsonObject? obj, string key, int maxLength) =>
        obj?[key] is JsonValue v && v.TryGetValue(out string? s) ? (s.Length > maxLength ? s[..maxLength] : s) : null;

    /// <summary>The arguments of a tools/call; missing or not an object gives an empty object.</summary>
    public static JsonObject Args(JsonObject? parameters) => parameters?["arguments"] as JsonObject ?? new JsonObject();

    /// <summary>Answers each line until the input closes.</summary>
    public static async Task ServeAsync(TextReader input, TextWriter output, OfficeTools tools)
    {
        while (await input.ReadLineAsync() is { } line)
        {
            if (line.Trim().Length == 0) continue;
            if (await HandleAsync(line, tools) is not { } answer) continue;
            await output.WriteLineAsync(answer.ToJsonString(Plain));
            await output.FlushAsync();
        }
    }

    private static async Task<JsonNode?> HandleAsync(string line, OfficeTools tools)
    {
        JsonNode? message;
        try { message = JsonNode.Parse(line); }
        catch (JsonException ex) { return Error(null, -32700, "Parse error: " + ex.Message); }
        if (message is not JsonObject request || request["method"] is not JsonValue m || !m.TryGetValue(out string? method))
            return Error((message as JsonObject)?["id"]?.DeepClone(), -32600, "Invalid request: a message needs a method.");
        bool notification = !request.ContainsKey("id");
        JsonNode? id = request["id"]?.DeepClone();
        JsonNode result;
        switch (method)
        {
            case "initialize":
                result = new JsonObject
                {
                    ["protocolVersion"] = ProtocolVersion,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "ai-forum-office", ["version"] = "1.0.0" },
                };
                break;
            case "ping":
                result = new JsonObject();
                break;
            case "tools/list":
                result = new JsonObject { ["tools"] = tools.List() };
                break;
            case "tools/call":
                // A failing tool is still a tool result: the agent reads the message with isError set.
                try { result = await tools.CallToolAsync(request["params"] as JsonObject ?? new JsonObject()); }
                catch (Exception ex)
                {
                    result = new JsonObject
                    {
                        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = ex.Message }),
                        ["isError"] = true,
                    };
                }
                break;
            default:
                return notification ? null : Error(id, -32601, "Method not found: " + method);
        }
        return notification ? null : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
    }

    private static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };
}
