/*
 * Dispatches MCP tool calls by looking up the named tool, checking its schema's required
 * arguments, running it and wrapping the result.
 */
using System.Text.Json.Nodes;

namespace CybeLio.OfficeBridge;

/// <summary>The tool surface of the local office bridge, named and typed as the MCP agent sees it.</summary>
internal sealed partial class OfficeTools
{
    sealed partial record Tool
    {
        /// <summary>
        /// Each property starts from the same-named primary constructor parameter, and init lets a
        /// with-expression replace it.
        /// </summary>
        public JsonObject Schema { get; init; } = Schema;
        public bool ReadOnly { get; init; } = ReadOnly;
        public Func<JsonObject, JsonNode> Run { get; init; } = Run;

        public void Deconstruct(out string Name, out string Description, out JsonObject Schema,
            out bool ReadOnly, out Func<JsonObject, JsonNode> Run)
        {
            Name = this.Name;
            Description = this.Description;
            Schema = this.Schema;
            ReadOnly = this.ReadOnly;
            Run = this.Run;
        }
    }

    /// <summary>Routes an MCP tools/call to the named tool after checking its required args.</summary>
    public async Task<JsonNode> CallToolAsync(JsonObject parameters)
    {
        // A missing or null name throws before any lookup.
        var name = parameters["name"]?.GetValue<string>()
            ?? throw new InvalidOperationException("Tool name is required.");
        if (!tools.TryGetValue(name, out var tool))
            throw new InvalidOperationException($"Unknown tool: {name}");
        // Absent or non-object arguments become an empty object, so tools with no required fields
        // still run.
        var args = parameters["arguments"] as JsonObject ?? new JsonObject();
        // Only presence is checked: a required key set to JSON null also fails, while a value of
        // the wrong type passes.
        foreach (var req in tool.Schema["required"]?.AsArray().Select(n => n!.GetValue<string>()) ?? [])
            if (args[req] is null)
                throw new InvalidOperationException($"{name}: '{req}' is required.");
        var result = await office.Run(() => tool.Run(args), CallTimeout);
        // The result goes out twice, once as serialized text and once as structured JSON.
        return new JsonObject
        {
            ["content"] = new JsonArray(
                new JsonObject { ["type"] = "text", ["text"] = result.ToJsonString() }),
            ["structuredContent"] = result
        };
    }
}
