namespace CybeLio.OfficeBridge;

/// <summary>A tool call that cannot be carried out; the MCP answer carries its message with isError set.</summary>
internal sealed class ToolFailure(string message) : Exception(message);
