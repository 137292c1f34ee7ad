/*
 * Implements the MCP JSON-RPC layer of an AutoCAD tool server. It holds a fixed table of tool
 * specs that ListedTools turns into the tools/list answer, and it answers the handshake methods
 * that need no AutoCAD. It also checks incoming JSON-RPC 2.0 requests and builds result and error
 * envelopes. DispatchWithoutAutoCad returns null for any other method, so a tools/call goes
 * through ToBridgeRequest, which builds a { tool, arguments } object, and the bridge's reply comes
 * back through ToToolResult as MCP tool content. Every member is static, and the only shared state
 * is the Specs list, which is built once at type initialization.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoCadMcp.Core;

/// <summary>
/// Stateless helpers only; nothing here talks to AutoCAD, so every method can run before any
/// drawing is open.
/// </summary>
public static class McpProtocol
{
    /// <summary>
    /// Sent back as protocolVersion in the initialize result and not compared with what the client
    /// asks for.
    /// </summary>
    public const string ProtocolVersion = "2025-06-18";
    /// <summary>
    /// Appended to every tool description in ListedTools, which is why it starts with a space.
    /// </summary>
    public const string UnitsNote = " Coordinates, lengths and heights are drawing units (the unit of the active drawing); angles are radians.";

    /// <summary>
    /// Each entry gives a name, a description, a property schema, the required names and the hint
    /// flags. The many entries that pass a plain false in the ReadOnly position are write tools.
    /// The JsonObject schemas are built once and reused, so ListedTools must clone them rather than
    /// attach them again. Limits such as page size, vertex count and batch size come from
    /// CoreValidation and DimensionStyleLogic constants, so the schema stays in step with those
    /// values instead of repeating numbers.
    /// </summary>
    public static IReadOnlyList<ToolSpec> Specs { get; } = new List<ToolSpec>
    {
        new("autocad_get_session", "AutoCAD session status: product name, major version and the active document name.", Obj(), [], ReadOnly: true),
        new("autocad_get_document", "Active drawing info: name, path, saved flag and handle seed.", Obj(), [], ReadOnly: true),
        new("autocad_list_layers", "List all layers with name, isOff, isFrozen, isLocked and ACI color.", Obj(), [], ReadOnly: true),
        new("autocad_list_layouts", "List layouts (name, handle id).", Obj(), [], ReadOnly: true),
        new("autocad_list_blocks", "List non-anonymous, non-layout block definitions (name, handle id).", Obj(), [], ReadOnly: true),
        new("autocad_query_entities", "Page through model-space entities (handle, type, layer, color, extents). Arguments: layer (string, optional filter), offset (integer >= 0, default 0), limit (integer 1..500, default 100), window (two points [[x,y],[x,y]], optional).", Obj(("layer", Layer()), ("offset", new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["description"] = "Entities to skip (default 0)." }), ("limit", new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = CoreValidation.MaxPageLimit, ["description"] = "Page size 1..500 (default 100)." }), ("window", new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = 2, ["items"] = Point("Window corner."), ["description"] = "Two corner points of a selection window." })), [], ReadOnly: true),
        new("autocad_get_entity", "Get one entity by hexadecimal handle. Arguments: handle (string, required).", Obj(("handle", Prop("string", "Entity handle in hexadecimal, e.g. \"2A3\"."))), ["handle"], ReadOnly: true),
        new("autocad_create_line", "Create a line in model space. Arguments: start, end (points [x,y] or [x,y,z], required), layer (string, optional).", Obj(("start", Point("Start point [x,y] or [x,y,z].")), ("end", Point("End point [x,y] or [x,y,z].")), ("layer", Layer()))
        , ["start", "end"], false),
        new("autocad_create_polyline", "Create a lightweight polyline. Arguments: vertices (2..10000 points, required), bulges (numbers, one per vertex, optional), layer (string, optional).", Obj(("vertices", new JsonObject { ["type"] = "array", ["minItems"] = 2, ["maxItems"] = CoreValidation.MaxPolylineVertices, ["items"] = Point("Vertex [x,y] or [x,y,z]."), ["description"] = "Polyline vertices." }), ("bulges", new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "number" }, ["description"] = "Bulge per vertex; same length as vertices." }), ("layer", Layer())), ["vertices"], false),
        new("autocad_create_circle", "Create a circle. Arguments: center (point, required), radius (number > 0, required), layer (string, optional).", Obj(("center", Point("Center point.")), ("radius", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0, ["description"] = "Radius in drawing units." }), ("layer", Layer()))
        , ["center", "radius"], false),
        new("autocad_create_arc", "Create an arc. Arguments: center (point), radius (number > 0), startAngle, endAngle (radians) - all required; layer (string, optional).", Obj(("center", Point("Center point.")), ("radius", new JsonObject { ["type"] = "number", ["exclusiveMinimum"] = 0, ["description"] = "Radius in drawing units." }), ("startAngle", Prop("number", "Start angle in radians.")), ("endAngle", Prop("number", "End angle in radians.")), ("layer", Layer()))
        , ["center", "radius", "startAngle", "endAngle"], false),
        new("autocad_create_text", "Create single-line text. Arguments: position (point), text (string) - required; height (number > 0, optional), layer (string, optional).", Obj(("position", Point("Insertion point.")), ("text", Prop("string", "Text content.")), ("height", Height()), ("layer", Layer()))
        , ["position", "text"], false),
        new("autocad_create_mtext", "Create multiline text. Arguments: position (point), text (string) - required; height (number > 0, optional), layer (string, optional).", Obj(("position", Point("Location point.")), ("text", Prop("string", "MText contents.")), ("height", Height()), ("layer", Layer()))
        , ["position", "text"], false),
        new("autocad_create_linear_dimension", "Create a linear dimension, horizontal by default. Arguments: start, end, dimensionLinePoint (points, all required), rotation (radians, optional: 0 horizontal, 1.5708 vertical), dimensionStyle (existing style name, optional; default the current style), layer (string, optional). If the dimension text is not readable, set up a style with autocad_set_dimension_style first.", Obj(("start", Point("First extension line origin.")), ("end", Point("Second extension line origin.")), ("dimensionLinePoint", Point("A point on the dimension line.")), ("rotation", Prop("number", "Dimension line angle in radians (default 0 = horizontal; pi/2 = vertical).")), ("dimensionStyle", Prop("string", "Existing dimension style name (default: the current style).")), ("layer", Layer()))
        , ["start", "end", "dimensionLinePoint"], false),
        new("autocad_set_dimension_style", "Create or update a dimension style so dimension text and arrows are readable, and make it current by default. AutoCAD's Standard style is sized for inch drawings; in a millimetre drawing its text is too small to see. Text height and arrow size are model units at scale 1: for a millimetre drawing plotted at 1:100, use textHeight 250 (2.5 mm on paper) or keep textHeight 2.5 and set scale 100. Offsets and the text gap follow the text height. Updating a style also refreshes existing dimensions that use it, so updating the style the existing dimensions use fixes them in place. The result lists dimensionStylesInUse (style name to dimension count; metric drawings usually use ISO-25, not Standard): if updatedDimensions is 0 but dimensions exist, call again with that style's name. Arguments: name (string, required), textHeight (number > 0, required), arrowSize (number > 0, default = textHeight), scale (overall DIMSCALE, number > 0, default 1), decimals (integer 0..8, default 0), textAbove (boolean, default true: text above the line), makeCurrent (boolean, default true).", Obj(("name", Prop("string", "Dimension style name; created if missing.")), ("textHeight", Positive("Dimension text height in model units at scale 1.")), ("arrowSize", Positive("Arrowhead size (default = textHeight).")), ("scale", Positive("Overall dimension scale DIMSCALE (default 1).")), ("decimals", new JsonObject { ["type"] = "integer", ["minimum"] = 0, ["maximum"] = DimensionStyleLogic.MaxDecimals, ["description"] = "Decimal places shown (default 0)." }), ("textAbove", Prop("boolean", "Place text above the dimension line (default true).")), ("makeCurrent", Prop("boolean", "Make this the current style (default true).")))
        , ["name", "textHeight"], false),
        new("autocad_create_layer", "Create a layer. Arguments: name (string, required), color (ACI index 1..255, optional).", Obj(("name", Prop("string", "New layer name; no < > / \\ \" : ; ? * | , = ` characters, 1..255 chars.")), ("color", new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 255, ["description"] = "ACI color index 1..255." }))
        , ["name"], false),
        new("autocad_move", "Move an entity from one point to another.", Obj(("handle", Handle()), ("from", Point("Base point.")), ("to", Point("Destination point.")))
        , ["handle", "from", "to"], false),
        new("autocad_copy", "Copy an entity by a displacement.", Obj(("handle", Handle()), ("from", Point("Base point.")), ("to", Point("Destination point.")))
        , ["handle", "from", "to"], false),
        new("autocad_rotate", "Rotate an entity around a base point.", Obj(("handle", Handle()), ("basePoint", Point("Rotation center.")), ("angle", Prop("number", "Angle in radians.")))
        , ["handle", "basePoint", "angle"], false),
        new("autocad_scale", "Scale an entity uniformly around a base point.", Obj(("handle", Handle()), ("basePoint", Point("Scale center.")), ("factor", Positive("Scale factor.")))
        , ["handle", "basePoint", "factor"], false),
        new("autocad_mirror", "Mirror an entity across a line in the XY plane.", Obj(("handle", Handle()), ("axisStart", Point("Mirror axis start.")), ("axisEnd", Point("Mirror axis end.")))
        , ["handle", "axisStart", "axisEnd"], false),
        new("autocad_offset", "Create offset curves; signed distance selects side.", Obj(("handle", Handle()), ("distance", Prop("number", "Signed offset distance.")))
        , ["handle", "distance"], false),
        new("autocad_erase", "Erase an entity by handle.", Obj(("handle", Handle()))
        , ["handle"], false, Destructive: true),
        new("autocad_set_properties", "Set entity layer, ACI color, linetype or lineweight.", Obj(("handle", Handle()), ("layer", Layer()), ("color", Aci()), ("linetype", Prop("string", "Existing linetype name.")), ("lineweight", Prop("integer", "AutoCAD lineweight enum value in hundredths of a millimeter.")))
        , ["handle"], false),
        new("autocad_create_block_definition", "Create a block definition by copying existing entities and optional attribute definitions.", Obj(("name", Prop("string", "New block name.")), ("basePoint", Point("Block base point.")), ("handles", new JsonObject { ["type"] = "array", ["description"] = "Source entity handles to copy into the definition.", ["minItems"] = 1, ["items"] = Handle() }), ("attributes", AttributeDefinitions()))
        , ["name", "basePoint", "handles"], false),
        new("autocad_insert_block", "Insert a block reference into model space.", Obj(("name", Prop("string", "Existing block name.")), ("position", Point("Insertion point.")), ("rotation", Prop("number", "Rotation in radians (default 0).")), ("scale", Positive("Uniform scale (default 1).")), ("layer", Layer()), ("attributes", Attributes()))
        , ["name", "position"], false),
        new("autocad_list_block_attributes", "List attribute tag and value pairs on a block reference.", Obj(("handle", Handle()))
        , ["handle"], ReadOnly: true),
        new("autocad_set_block_attributes", "Set attribute values on a block reference.", Obj(("handle", Handle()), ("attributes", Attributes()))
        , ["handle", "attributes"], false),
        new("autocad_set_layer_state", "Set an existing layer on/off, frozen and locked state.", Obj(("name", Layer()), ("on", Prop("boolean", "Layer is visible.")), ("frozen", Prop("boolean", "Layer is frozen.")), ("locked", Prop("boolean", "Layer is locked.")))
        , ["name"], false),
        new("autocad_zoom_extents", "Zoom the current view to drawing extents.", Obj(), [], false),
        new("autocad_save_as", "Save the active drawing to a new DWG path; refuses existing files.", Obj(("path", Prop("string", "Absolute new .dwg file path.")))
        , ["path"], false),
        new("autocad_create_layout", "Create a paper-space layout.", Obj(("name", Prop("string", "New layout name.")))
        , ["name"], false),
        new("autocad_set_current_layout", "Activate an existing layout.", Obj(("name", Prop("string", "Existing layout name.")))
        , ["name"], false),
        new("autocad_create_viewport", "Create a paper-space model viewport.", Obj(("layout", Prop("string", "Existing paper layout.")), ("center", Point("Paper-space center.")), ("width", Positive("Paper width.")), ("height", Positive("Paper height.")), ("viewCenter", Point("Model view center.")), ("scale", Positive("Paper units per model unit.")))
        , ["layout", "center", "width", "height", "viewCenter", "scale"], false),
        new("autocad_plot_to_pdf", "Plot a layout to a new PDF using DWG To PDF.pc3; refuses overwrite.", Obj(("layout", Prop("string", "Existing paper layout.")), ("path", Prop("string", "Absolute new .pdf path.")), ("paperSize", Prop("string", "Optional canonical media name.")), ("plotStyle", Prop("string", "Optional existing CTB/STB style sheet.")))
        , ["layout", "path"], false),
        new("autocad_export_dwg_copy", "Export a DWG copy without changing the active drawing; refuses overwrite.", Obj(("path", Prop("string", "Absolute new .dwg path.")), ("version", new JsonObject { ["type"] = "integer", ["enum"] = new JsonArray(2018, 2013, 2010), ["description"] = "DWG format year." }))
        , ["path", "version"], false),
        new("autocad_audit", "Audit drawing and return error counts.", Obj(("fix", Prop("boolean", "Fix errors when true; default false."))), [], false),
        new("autocad_purge", "List or purge unused layers, blocks and styles; dryRun defaults true.", Obj(("dryRun", Prop("boolean", "Preview only when true (default).")))
        , [], false, Destructive: true),
        new("autocad_attach_xref", "Attach an external DWG reference.", Obj(("path", Prop("string", "Absolute existing .dwg path.")), ("name", Prop("string", "Unique xref name.")), ("position", Point("Insertion point.")), ("overlay", Prop("boolean", "Overlay rather than attachment (default false).")))
        , ["path", "name", "position"], false),
        new("autocad_list_xrefs", "List external DWG references.", Obj(), [], ReadOnly: true),
        new("autocad_detach_xref", "Detach an external DWG reference.", Obj(("name", Prop("string", "Existing xref name.")))
        , ["name"], false, Destructive: true),
        new("autocad_extract_data", "Export model entity data to a new CSV; refuses overwrite.", Obj(("path", Prop("string", "Absolute new .csv path.")), ("entityTypes", new JsonObject { ["type"] = "array", ["items"] = Prop("string", "AutoCAD entity class name."), ["description"] = "Optional entity type filter." }), ("layer", Layer()), ("blockName", Prop("string", "Optional block name filter.")))
        , ["path"], false),
        new("autocad_batch", "Run up to 200 read/draw/edit calls in order in one request, e.g. a whole wall layout or every furniture insert. Each operation is { tool, arguments } exactly as the tool takes it alone; results come back in the same order. Each operation is its own transaction (not atomic): with stopOnError (default true) the batch stops at the first failure and reports which index failed. Not allowed inside a batch: autocad_erase, autocad_save_as, autocad_plot_to_pdf, autocad_export_dwg_copy, autocad_purge, autocad_attach_xref, autocad_detach_xref, autocad_extract_data and autocad_batch - call those on their own.", Obj(("operations", new JsonObject { ["type"] = "array", ["minItems"] = 1, ["maxItems"] = CoreValidation.MaxBatchOperations, ["items"] = new JsonObject { ["type"] = "object", ["required"] = new JsonArray("tool"), ["properties"] = new JsonObject { ["tool"] = Prop("string", "Tool name, e.g. autocad_create_polyline."), ["arguments"] = new JsonObject { ["type"] = "object", ["description"] = "That tool's arguments." } } }, ["description"] = "Calls to run in order." }), ("stopOnError", Prop("boolean", "Stop at the first failed operation (default true)."))), ["operations"], false)
    };

    /// <summary>
    /// ReadOnly feeds both readOnlyHint and idempotentHint in ListedTools, and Destructive feeds
    /// destructiveHint. Destructive defaults to false, so only the entries that name it, such as
    /// erase, purge and detach_xref, are hinted destructive.
    /// </summary>
    public sealed record ToolSpec(string Name, string Description, JsonObject Properties, string[] Required, bool ReadOnly, bool Destructive = false);

    /// <summary>
    /// Builds a JSON Schema properties object from name and schema pairs; with no pairs it yields
    /// {}, which the tools that take no arguments use.
    /// </summary>
    static JsonObject Obj(params (string Name, JsonNode Value)[] items)
    {
        var o = new JsonObject();
        // The indexer sets rather than adds, so a repeated name keeps only its last schema instead
        // of throwing.
        foreach (var (n, v) in items) o[n] = v;
        return o;
    }
    /// <summary>
    /// The simplest schema fragment: just a type and a description, with no range limits.
    /// </summary>
    static JsonObject Prop(string type, string description) => new() { ["type"] = type, ["description"] = description };
    /// <summary>
    /// A point is an array of 2 or 3 numbers, so [1,2] and [1,2,3] pass the schema while [1] and
    /// [1,2,3,4] fail it.
    /// </summary>
    static JsonObject Point(string description) => new()
    {
        ["type"] = "array", ["description"] = description, ["minItems"] = 2, ["maxItems"] = 3,
        ["items"] = new JsonObject { ["type"] = "number" }
    };
    /// <summary>
    /// Shared by every layer argument; the character and length rules are only described here, not
    /// expressed as a pattern.
    /// </summary>
    static JsonObject Layer() => Prop("string", "Layer name (default \"0\"). No < > / \\ \" : ; ? * | , = ` characters, 1..255 chars.");
    /// <summary>
    /// exclusiveMinimum 0 rejects 0 and negatives; the default of 1 is stated in the text only and
    /// is not applied in this file.
    /// </summary>
    static JsonObject Height() => new() { ["type"] = "number", ["description"] = "Text height in drawing units (default 1).", ["exclusiveMinimum"] = 0 };
    /// <summary>
    /// Handles are plain strings in the schema; the hexadecimal format is described, not enforced
    /// here.
    /// </summary>
    static JsonObject Handle() => Prop("string", "Hexadecimal entity or block reference handle.");
    /// <summary>
    /// Used for sizes, scales and factors, where zero is not allowed.
    /// </summary>
    static JsonObject Positive(string description) => new() { ["type"] = "number", ["exclusiveMinimum"] = 0, ["description"] = description };
    /// <summary>
    /// Index 0 is excluded by the minimum, so the range is 1 to 255.
    /// </summary>
    static JsonObject Aci() => new() { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 255, ["description"] = "ACI color 1..255." };
    /// <summary>
    /// A free-form map from attribute tag to a string value, e.g. { "ROOM": "101" }; any non-string
    /// value fails additionalProperties.
    /// </summary>
    static JsonObject Attributes() => new() { ["type"] = "object", ["description"] = "Attribute tag to text value.", ["additionalProperties"] = new JsonObject { ["type"] = "string" } };
    /// <summary>
    /// Each attribute definition must carry tag, position and height; prompt and default are
    /// optional.
    /// </summary>
    static JsonObject AttributeDefinitions() => new()
    {
        ["type"] = "array", ["description"] = "Attribute definitions added to the block.", ["items"] = new JsonObject
        {
            ["type"] = "object", ["properties"] = Obj(
                ("tag", Prop("string", "Unique attribute tag without spaces.")), ("prompt", Prop("string", "Prompt shown when inserting the block.")),
                ("default", Prop("string", "Default attribute text.")), ("position", Point("Attribute position in block coordinates.")),
                ("height", Positive("Attribute text height."))),
            ["required"] = new JsonArray("tag", "position", "height")
        }
    };

    /// <summary>
    /// Builds the tools array for tools/list from Specs, one object per spec, in table order.
    /// </summary>
    public static JsonArray ListedTools()
    {
        var result = new JsonArray();
        foreach (var spec in Specs)
        {
            // DeepClone is needed because a JsonNode can have only one parent; attaching the
            // shared spec object directly would throw on the second tools/list call, when it is
            // already parented from the first.
            var schema = new JsonObject { ["type"] = "object", ["properties"] = spec.Properties.DeepClone() };
            // required is left out entirely when empty rather than sent as []; e.g.
            // autocad_create_line gets ["start","end"], and autocad_get_session gets none.
            if (spec.Required.Length > 0)
                schema["required"] = new JsonArray(spec.Required.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray());
            // With these hints, a ReadOnly spec is also marked idempotent, so every write tool is
            // marked non-idempotent. openWorldHint is false for all of them.
            result.Add(new JsonObject
            {
                ["name"] = spec.Name,
                ["description"] = spec.Description + UnitsNote,
                ["inputSchema"] = schema,
                ["annotations"] = new JsonObject
                {
                    ["readOnlyHint"] = spec.ReadOnly, ["destructiveHint"] = spec.Destructive,
                    ["idempotentHint"] = spec.ReadOnly, ["openWorldHint"] = false
                }
            });
        }
        return result;
    }

    /// <summary>
    /// The empty tools capability tells the client that tools are offered, with no other features.
    /// </summary>
    public static JsonElement Initialize() => JsonSerializer.SerializeToElement(new
    {
        protocolVersion = ProtocolVersion,
        capabilities = new { tools = new { } },
        serverInfo = new { name = "ai-forum-autocad", version = "1.0.0" }
    });

    /// <summary>
    /// Answers the methods that need no drawing. A null return means the method is not handled
    /// here.
    /// </summary>
    public static JsonElement? DispatchWithoutAutoCad(string method)
    {
        // notifications/initialized yields an element holding JSON null, which differs from the C#
        // null returned for unknown methods such as tools/call; ping yields an empty object.
        return method switch
        {
            "initialize" => Initialize(),
            "notifications/initialized" => JsonSerializer.SerializeToElement<object?>(null),
            "ping" => JsonSerializer.SerializeToElement(new { }),
            "tools/list" => JsonSerializer.SerializeToElement(new { tools = ListedTools() }),
            _ => null
        };
    }

    /// <summary>
    /// A request counts as a notification only when it has no id property at all; "id": null is
    /// still a request that expects a reply.
    /// </summary>
    public static bool IsNotification(JsonElement request) => request.ValueKind == JsonValueKind.Object && !request.TryGetProperty("id", out _);

    /// <summary>
    /// Checks the envelope only, not params or whether the method is known.
    /// </summary>
    public static bool IsValidRequest(JsonElement request)
    {
        // jsonrpc must be exactly the string "2.0", method must be a non-empty string, and an id,
        // when present, must be a string, number or null; an object, array or boolean id fails.
        return request.ValueKind == JsonValueKind.Object && request.TryGetProperty("jsonrpc", out var version) && version.ValueKind == JsonValueKind.String && version.GetString() == "2.0"
            && request.TryGetProperty("method", out var method) && method.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(method.GetString())
            && (!request.TryGetProperty("id", out var id) || id.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.Null);
    }

    /// <summary>
    /// The id is copied by reparsing its raw text, so 7 stays 7 and "7" stays a string. A missing
    /// id gives "id": null.
    /// </summary>
    public static JsonObject Result(JsonElement? id, JsonElement result) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id.HasValue ? JsonNode.Parse(id.Value.GetRawText()) : null,
        ["result"] = JsonNode.Parse(result.GetRawText())
    };

    /// <summary>
    /// Same id handling as Result; the error object carries only code and message, with no data
    /// member.
    /// </summary>
    public static JsonObject Error(JsonElement? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id.HasValue ? JsonNode.Parse(id.Value.GetRawText()) : null,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message }
    };

    /// <summary>
    /// Turns tools/call params into the bridge shape; returns null when params is not an object or
    /// name is not a string. The name is not checked against Specs here.
    /// </summary>
    public static JsonElement? ToBridgeRequest(JsonElement request)
    {
        // Example: params { "name": "autocad_get_entity", "arguments": { "handle": "2A3" } }
        // becomes { "tool": "autocad_get_entity", "arguments": { "handle": "2A3" } }.
        if (!request.TryGetProperty("params", out var parameters) || parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String) return null;
        // A default JsonElement has ValueKind Undefined, which marks missing arguments.
        var argumentsValue = parameters.TryGetProperty("arguments", out var value) ? value : default;
        // Missing arguments are allowed, but present ones must be an object; "arguments": null or
        // an array returns null.
        if (argumentsValue.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object)) return null;
        // Missing arguments become {}, so the bridge always receives an object.
        return JsonSerializer.SerializeToElement(new
        {
            tool = name.GetString(),
            arguments = argumentsValue.ValueKind == JsonValueKind.Undefined ? new JsonObject() : JsonNode.Parse(argumentsValue.GetRawText())
        });
    }

    /// <summary>
    /// Maps a bridge reply of the form { success, result | error } to an MCP tool result with text
    /// content, structured content and isError.
    /// </summary>
    public static JsonElement ToToolResult(JsonElement bridgeResponse)
    {
        // ok stays false unless a success property that is JSON true is found. A missing flag or
        // the string "true" therefore reports an error.
        bool ok = false;
        JsonNode? data = null;
        if (bridgeResponse.ValueKind == JsonValueKind.Object)
            foreach (var property in bridgeResponse.EnumerateObject())
            {
                // Names match case-insensitively, so Success and success both count. If both a
                // non-null result and an object error are present, whichever comes later in the
                // object wins, since both assign data.
                if (property.Name.Equals("success", StringComparison.OrdinalIgnoreCase)) ok = property.Value.ValueKind == JsonValueKind.True;
                else if (property.Name.Equals("result", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind != JsonValueKind.Null) data = JsonNode.Parse(property.Value.GetRawText());
                else if (property.Name.Equals("error", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Object) data = JsonNode.Parse(property.Value.GetRawText());
            }
        // structuredContent must be an object, so a non-object value is wrapped: result 42 gives {
        // "value": 42 }, and a reply with neither result nor error gives { "value": null }.
        var structured = data as JsonObject ?? new JsonObject { ["value"] = data };
        // The text block holds the same JSON, in compact form, for clients that read only content.
        var text = structured.ToJsonString();
        // A reply that is not a JSON object falls through with ok false, giving isError true and {
        // "value": null }.
        return JsonSerializer.SerializeToElement(new
        {
            content = new[] { new { type = "text", text } },
            structuredContent = structured.DeepClone(),
            isError = !ok
        });
    }
}
