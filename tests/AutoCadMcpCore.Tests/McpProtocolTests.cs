/*
 * Pins the MCP protocol helpers: request shape checks, notification detection, the AutoCAD-free
 * answers to the handshake, ping and tool listing, the translation of tools/call into a bridge
 * request, and the wrapping of bridge replies into tool results. J is shared with
 * CoreValidationTests and turns single-quoted test JSON into a cloned JsonElement that no longer
 * depends on its parsed document. The listing test also ties McpProtocol.Specs to
 * CoreValidation.Tools, so advertised and validated tools stay one set.
 */
using System.Text.Json;

namespace AutoCadMcp.Core.Tests;

public class McpProtocolTests
{
    // Single quotes stand for double quotes so the JSON stays readable inline.
    internal static JsonElement J(string json) => JsonDocument.Parse(json.Replace('\'', '"')).RootElement.Clone();

    [Fact]
    public void IsValidRequest_NeedsJsonrpc20_Method_AndScalarOrNullId()
    {
        // id may be a number, a string or null, or absent for a notification.
        foreach (var ok in new[] { "{'jsonrpc':'2.0','method':'ping','id':1}", "{'jsonrpc':'2.0','method':'ping','id':'a'}",
                                   "{'jsonrpc':'2.0','method':'ping','id':null}", "{'jsonrpc':'2.0','method':'notifications/initialized'}" })
            Assert.True(McpProtocol.IsValidRequest(J(ok)), ok);
        // jsonrpc must be the string 2.0, method a non-empty string, and id never an object, array
        // or boolean; batched arrays are refused.
        foreach (var bad in new[] { "{'jsonrpc':'1.0','method':'ping','id':1}", "{'jsonrpc':2.0,'method':'ping','id':1}", "{'method':'ping','id':1}",
                                    "{'jsonrpc':'2.0','id':1}", "{'jsonrpc':'2.0','method':'','id':1}", "{'jsonrpc':'2.0','method':5,'id':1}",
                                    "{'jsonrpc':'2.0','method':'ping','id':{}}", "{'jsonrpc':'2.0','method':'ping','id':[1]}",
                                    "{'jsonrpc':'2.0','method':'ping','id':true}", "[{'jsonrpc':'2.0','method':'ping'}]" })
            Assert.False(McpProtocol.IsValidRequest(J(bad)), bad);
    }

    [Fact]
    public void IsNotification_OnlyWhenIdIsAbsent()
    {
        // Only a missing id makes a notification: an explicit null or 0 id still expects a reply,
        // and a non-object is never one.
        Assert.True(McpProtocol.IsNotification(J("{'jsonrpc':'2.0','method':'notifications/initialized'}")));
        Assert.False(McpProtocol.IsNotification(J("{'jsonrpc':'2.0','method':'ping','id':null}")));
        Assert.False(McpProtocol.IsNotification(J("{'jsonrpc':'2.0','method':'ping','id':0}")));
        Assert.False(McpProtocol.IsNotification(J("[]")));
    }

    [Fact]
    public void DispatchWithoutAutoCad_AnswersHandshakePingAndToolsList_ElseNull()
    {
        var init = McpProtocol.DispatchWithoutAutoCad("initialize")!.Value;
        Assert.Equal("2025-06-18", init.GetProperty("protocolVersion").GetString());
        // The tools capability is advertised as an empty object.
        Assert.Empty(init.GetProperty("capabilities").GetProperty("tools").EnumerateObject());
        Assert.Equal("ai-forum-autocad", init.GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.Equal("{}", McpProtocol.DispatchWithoutAutoCad("ping")!.Value.GetRawText());
        // A notification gets a JSON null value rather than a C# null, which separates
        // handled-without-reply from not handled here.
        Assert.Equal(JsonValueKind.Null, McpProtocol.DispatchWithoutAutoCad("notifications/initialized")!.Value.ValueKind);
        // tools/call and any other method return null, leaving them to the caller.
        Assert.Null(McpProtocol.DispatchWithoutAutoCad("tools/call"));
        Assert.Null(McpProtocol.DispatchWithoutAutoCad("resources/list"));

        McpProtocol.DispatchWithoutAutoCad("tools/list"); // a second listing must not trip over shared schema nodes
        var tools = McpProtocol.DispatchWithoutAutoCad("tools/list")!.Value.GetProperty("tools").EnumerateArray().ToList();
        // The listing order follows Specs exactly.
        Assert.Equal(McpProtocol.Specs.Select(s => s.Name), tools.Select(t => t.GetProperty("name").GetString()));
        // Validate looks every known tool up in Specs, so the two lists must name the same tools.
        Assert.Equal(CoreValidation.Tools.Order(), McpProtocol.Specs.Select(s => s.Name).Order());
        // Every description ends with UnitsNote; required is left out when empty and otherwise
        // matches Required in order, each key defined under properties.
        foreach (var (spec, tool) in McpProtocol.Specs.Zip(tools))
        {
            Assert.EndsWith(McpProtocol.UnitsNote, tool.GetProperty("description").GetString());
            var schema = tool.GetProperty("inputSchema");
            Assert.Equal("object", schema.GetProperty("type").GetString());
            if (spec.Required.Length == 0) Assert.False(schema.TryGetProperty("required", out _), spec.Name);
            else Assert.Equal(spec.Required, schema.GetProperty("required").EnumerateArray().Select(r => r.GetString()!));
            foreach (var key in spec.Required) Assert.True(schema.GetProperty("properties").TryGetProperty(key, out _), $"{spec.Name}.{key}");
            var notes = tool.GetProperty("annotations");
            // readOnlyHint and idempotentHint both mirror ReadOnly, while destructiveHint mirrors
            // Destructive.
            Assert.Equal(spec.ReadOnly, notes.GetProperty("readOnlyHint").GetBoolean());
            Assert.Equal(spec.ReadOnly, notes.GetProperty("idempotentHint").GetBoolean());
            Assert.Equal(spec.Destructive, notes.GetProperty("destructiveHint").GetBoolean());
        }
        var erase = tools.Single(t => t.GetProperty("name").GetString() == "autocad_erase");
        Assert.True(erase.GetProperty("annotations").GetProperty("destructiveHint").GetBoolean());
    }

    [Fact]
    public void ToBridgeRequest_NeedsStringName_AndObjectOrAbsentArguments()
    {
        // params.name and params.arguments are carried over as tool and arguments.
        var call = McpProtocol.ToBridgeRequest(J("{'params':{'name':'autocad_erase','arguments':{'handle':'2A'}}}"))!.Value;
        Assert.Equal("autocad_erase", call.GetProperty("tool").GetString());
        Assert.Equal("2A", call.GetProperty("arguments").GetProperty("handle").GetString());
        // Absent arguments become an empty object, but explicit null, arrays and strings make the
        // request invalid.
        var bare = McpProtocol.ToBridgeRequest(J("{'params':{'name':'autocad_list_layers'}}"))!.Value;
        Assert.Equal("{}", bare.GetProperty("arguments").GetRawText());
        foreach (var bad in new[] { "{}", "{'params':[]}", "{'params':{}}", "{'params':{'name':5}}", "{'params':{'name':'x','arguments':null}}",
                                    "{'params':{'name':'x','arguments':[]}}", "{'params':{'name':'x','arguments':'a'}}" })
            Assert.Null(McpProtocol.ToBridgeRequest(J(bad)));
    }

    [Fact]
    public void ToToolResult_SuccessFlag_ErrorReplacesResult_AndWrapsNonObjects()
    {
        // Checks that each result also carries the structured JSON as one text content item, then
        // returns it with the isError flag.
        static (string Structured, bool IsError) R(string reply)
        {
            var r = McpProtocol.ToToolResult(J(reply));
            var structured = r.GetProperty("structuredContent").GetRawText();
            Assert.Equal(structured, r.GetProperty("content")[0].GetProperty("text").GetString());
            Assert.Equal("text", r.GetProperty("content")[0].GetProperty("type").GetString());
            return (structured, r.GetProperty("isError").GetBoolean());
        }
        Assert.Equal(("{\"id\":\"2A\"}", false), R("{'success':true,'result':{'id':'2A'}}"));
        // Reply keys are matched regardless of case.
        Assert.Equal(("{\"id\":\"2A\"}", false), R("{'Success':true,'Result':{'id':'2A'}}"));
        // Non-object results are wrapped under value, and a missing result becomes value null.
        Assert.Equal(("{\"value\":42}", false), R("{'success':true,'result':42}"));
        Assert.Equal(("{\"value\":[1,2]}", false), R("{'success':true,'result':[1,2]}"));
        Assert.Equal(("{\"value\":null}", false), R("{'success':true}"));
        // success must be the boolean true; strings, numbers or a missing flag all mark an error.
        Assert.True(R("{'success':'true','result':{}}").IsError);
        Assert.True(R("{'success':1,'result':{}}").IsError);
        Assert.True(R("{'result':{}}").IsError);
        var failed = "{\"code\":\"invalid_params\",\"message\":\"m\"}";
        // On failure the error object replaces the result, whichever order the keys arrive in.
        Assert.Equal((failed, true), R("{'success':false,'result':{'a':1},'error':{'code':'invalid_params','message':'m'}}"));
        Assert.Equal((failed, true), R("{'success':false,'error':{'code':'invalid_params','message':'m'},'result':null}"));
        // An error lacking a message leaves the result in place, still flagged as an error.
        Assert.Equal(("{\"a\":1}", true), R("{'success':false,'error':{'code':'x'},'result':{'a':1}}"));
        // A reply that is not an object becomes an error with value null.
        Assert.Equal(("{\"value\":null}", true), R("[1]"));
    }
}
