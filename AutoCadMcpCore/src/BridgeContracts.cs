/*
 * Plain data records passed over the bridge: a request names a tool and keeps its arguments as raw
 * JSON, and failed responses and validations both report a code and message.
 */
using System.Text.Json;

namespace AutoCadMcp.Core;

public sealed record BridgeRequest(string Tool, JsonElement Arguments);
public sealed record BridgeError(string Code, string Message);
public sealed record BridgeResponse(bool Success, object? Result = null, BridgeError? Error = null);
public sealed record ValidationResult(bool IsValid, BridgeError? Error = null)
{
    public static ValidationResult Valid { get; } = new(true);
    public static ValidationResult Fail(string code, string message) => new(false, new BridgeError(code, message));
}
public sealed record PageInfo(int Offset, int Limit, int Total, bool HasMore);
