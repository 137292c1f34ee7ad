/*
 * Checks the name and JSON arguments of an AutoCAD tool call before it runs, and builds paging
 * info for listing results. Validate first applies checks shared by every tool (known tool name,
 * object-shaped arguments, any "layer", "name" or "color" property), then runs a branch for the
 * named tool, then checks the required keys from the matching McpProtocol.Specs entry. Some
 * branches return early and never reach that required-key check. A batch call is checked by
 * calling Validate again on each inner operation. The small private helpers (Try, Int, Finite,
 * Point, HexHandle and others) hold the shared rules for numbers, points, handles and strings, and
 * return either a bool or a ValidationResult.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AutoCadMcp.Core;

public static class CoreValidation
{
    /// <summary>
    /// Allows 1 to 255 characters and rejects the characters &lt; &gt; / \ " : ; ? * | , = ` and
    /// control characters 0x00 to 0x1F. IsLayerName also uses this rule for dimension style names,
    /// block names and attribute tags.
    /// </summary>
    private static readonly Regex LayerPattern = new("^[^<>/\\\\\":;?*|,=`\\x00-\\x1F]{1,255}$", RegexOptions.Compiled);

    /// <summary>
    /// Every tool name Validate accepts. Ordinal comparison makes matching case-sensitive, so
    /// "AutoCAD_move" is reported as unknown_tool.
    /// </summary>
    public static readonly IReadOnlySet<string> Tools = new HashSet<string>(StringComparer.Ordinal)
    {
        "autocad_get_session", "autocad_get_document", "autocad_list_layers", "autocad_list_layouts",
        "autocad_list_blocks", "autocad_query_entities", "autocad_get_entity", "autocad_create_line",
        "autocad_create_polyline", "autocad_create_circle", "autocad_create_arc", "autocad_create_text",
        "autocad_create_mtext", "autocad_create_linear_dimension", "autocad_set_dimension_style",
        "autocad_create_layer", "autocad_move", "autocad_copy", "autocad_rotate", "autocad_scale",
        "autocad_mirror", "autocad_offset", "autocad_erase", "autocad_set_properties",
        "autocad_create_block_definition", "autocad_insert_block", "autocad_list_block_attributes",
        "autocad_set_block_attributes", "autocad_set_layer_state", "autocad_zoom_extents",
        "autocad_save_as", "autocad_create_layout", "autocad_set_current_layout", "autocad_create_viewport",
        "autocad_plot_to_pdf", "autocad_export_dwg_copy", "autocad_audit", "autocad_purge",
        "autocad_attach_xref", "autocad_list_xrefs", "autocad_detach_xref", "autocad_extract_data",
        "autocad_batch"
    };

    /// <summary>
    /// Only these exact integers pass the lineweight check in autocad_set_properties. Any other
    /// value, such as 10, is rejected.
    /// </summary>
    private static readonly HashSet<int> ValidLineweights = new() { -3, -2, -1, 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 };

    /// <summary>
    /// Tools that may not appear as a batch operation. autocad_batch is in the set, so batches
    /// cannot nest and recursion in Validate is one level deep.
    /// </summary>
    public static readonly IReadOnlySet<string> BatchRefused = new HashSet<string>(StringComparer.Ordinal)
    {
        "autocad_batch", "autocad_erase", "autocad_save_as", "autocad_plot_to_pdf",
        "autocad_export_dwg_copy", "autocad_purge", "autocad_attach_xref", "autocad_detach_xref",
        "autocad_extract_data"
    };

    /// <summary>
    /// Limits used by Page, the query limit check, polyline vertex counts and batch sizes.
    /// </summary>
    public const int MaxPageLimit = 500;
    public const int MaxPolylineVertices = 10000;
    public const int MaxBatchOperations = 200;

    /// <summary>
    /// Throws instead of clamping when offset is negative, limit is outside 1..MaxPageLimit, or
    /// total is negative.
    /// </summary>
    public static PageInfo Page(int offset, int limit, int total)
    {
        if (offset < 0 || limit is < 1 or > MaxPageLimit || total < 0)
            throw new ArgumentOutOfRangeException(nameof(offset), "Offset and total must be nonnegative; limit must be 1..500.");
        // HasMore is true while the page end is still below total. With offset 100, limit 50 and
        // total 120, 150 < 120 is false. The long cast keeps offset int.MaxValue plus limit 500
        // from overflowing.
        return new PageInfo(offset, limit, total, (long)offset + limit < total);
    }

    /// <summary>
    /// Returns at the first rule that fails, so a call with several bad arguments reports only one
    /// of them. Order matters: the shared checks at the top run for every tool, including batch
    /// operations.
    /// </summary>
    public static ValidationResult Validate(string tool, JsonElement args)
    {
        if (!Tools.Contains(tool)) return ValidationResult.Fail("unknown_tool", $"Unknown tool: {tool}");
        // Null or missing arguments are allowed and treated as an empty object below. Arrays,
        // strings and numbers fail.
        if (args.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null or JsonValueKind.Undefined))
            return ValidationResult.Fail("invalid_params", "Arguments must be a JSON object.");
        // TryGetProperty throws on a non-object element, so this empty object lets every later Try
        // call just return false. Clone makes the element independent of the parsed document.
        if (args.ValueKind != JsonValueKind.Object) args = JsonDocument.Parse("{}").RootElement.Clone();
        // Applies to every tool. Any "layer" or "name" property, including layout or xref names,
        // must pass the layer-name rule even where the branch below checks it again.
        foreach (var nameProperty in new[] { "layer", "name" })
            if (Try(args, nameProperty, out var value) && !IsLayerName(value))
                return ValidationResult.Fail("invalid_layer", nameProperty + " must be a valid AutoCAD layer name.");
        // Shared color rule for every tool: an integer from 1 to 255, so 0, 256 and 3.5 all fail.
        if (Try(args, "color", out var color) && !IsColor(color))
            return ValidationResult.Fail("invalid_color", "color must be an ACI index from 1 to 255.");

        if (tool == "autocad_batch")
        {
            // The operations array must hold 1 to MaxBatchOperations items. An empty array or 201
            // items fails here before any item is checked.
            if (!Try(args, "operations", out var ops) || ops.ValueKind != JsonValueKind.Array ||
                ops.GetArrayLength() is < 1 or > MaxBatchOperations)
                return Invalid($"operations must contain 1..{MaxBatchOperations} items.");
            var index = 0;
            foreach (var item in ops.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("tool", out var toolProp) ||
                    toolProp.ValueKind != JsonValueKind.String)
                    return Invalid($"operations[{index}] needs a tool name.");
                var innerTool = toolProp.GetString()!;
                if (BatchRefused.Contains(innerTool))
                    return ValidationResult.Fail("not_batchable", $"operations[{index}]: {innerTool} cannot run inside a batch; call it on its own.");
                // A missing "arguments" passes default(JsonElement), whose kind is Undefined, so
                // the inner call treats it as an empty object and reports that operation's missing
                // required keys.
                var inner = Validate(innerTool, item.TryGetProperty("arguments", out var a) ? a : default);
                // Keeps the inner error code and prefixes the index and tool name to the message,
                // for example "operations[3] (autocad_move): handle must be a hexadecimal string."
                if (!inner.IsValid) return ValidationResult.Fail(inner.Error.Code, $"operations[{index}] ({innerTool}): {inner.Error.Message}");
                index++;
            }
            // stopOnError is optional and is checked only after every operation has passed.
            if (Try(args, "stopOnError", out var stopOnError) &&
                stopOnError.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Invalid("stopOnError must be boolean.");
            return ValidationResult.Valid;
        }

        if (tool == "autocad_query_entities")
        {
            // offset and limit are optional. offset has no upper bound here, while limit uses the
            // same 1..MaxPageLimit range that Page enforces.
            if (Try(args, "offset", out var offset) && (!Int(offset, out var numericOffset) || numericOffset < 0)) return Invalid("offset must be nonnegative.");
            if (Try(args, "limit", out var limit) && (!Int(limit, out var numericLimit) || numericLimit is < 1 or > MaxPageLimit)) return Invalid("limit must be 1..500.");
            // The query window must be exactly two points, each 2D or 3D.
            if (Try(args, "window", out var window) && !ArrayOfPoints(window, 2, 2)) return Invalid("window must contain two finite points.");
        }
        // Returns early, so the spec's required-key loop below never runs for this tool.
        if (tool == "autocad_get_entity") return String(args, "handle", required: true);
        if (tool == "autocad_create_layer")
        {
            // Returns early: the name rule is the only check for this tool, and the required-key
            // loop is skipped.
            return Try(args, "name", out var name) && IsLayerName(name) ? ValidationResult.Valid : ValidationResult.Fail("invalid_layer", "name is required and must be a valid layer name.");
        }
        if (tool is "autocad_create_line" or "autocad_create_linear_dimension")
        {
            var start = Point(args, "start"); if (!start.IsValid) return start;
            var end = Point(args, "end"); if (!end.IsValid) return end;
            // autocad_create_line falls through to the required-key loop. The dimension branch
            // returns here after its extra point and optional rotation and style checks.
            if (tool == "autocad_create_linear_dimension")
            {
                var line = Point(args, "dimensionLinePoint"); if (!line.IsValid) return line;
                if (Try(args, "rotation", out var rotation) && !Finite(rotation)) return Invalid("rotation must be finite.");
                if (Try(args, "dimensionStyle", out var style) && !IsLayerName(style)) return Invalid("dimensionStyle must be a valid dimension style name.");
                return ValidationResult.Valid;
            }
        }
        if (tool == "autocad_set_dimension_style")
        {
            if (!Try(args, "name", out var name) || !IsLayerName(name))
                return Invalid("name must be a valid dimension style name.");
            // The name is checked first, then DimensionStyleLogic.Check returns null when the
            // other settings pass, or a message that becomes an invalid_params error.
            var fault = DimensionStyleLogic.Check(args);
            return fault == null ? ValidationResult.Valid : Invalid(fault);
        }
        if (tool == "autocad_create_polyline")
        {
            if (!Try(args, "vertices", out var vertices) || !ArrayOfPoints(vertices, 2, MaxPolylineVertices)) return Invalid("vertices must contain 2..10000 finite points.");
            // vertices has already passed, so its length is safe to read. When bulges is given it
            // needs one finite number per vertex: 4 vertices need 4 bulges.
            if (Try(args, "bulges", out var bulges) && (bulges.ValueKind != JsonValueKind.Array || bulges.GetArrayLength() != vertices.GetArrayLength() || bulges.EnumerateArray().Any(x => !Finite(x)))) return Invalid("bulges must match vertices and be finite.");
        }
        if (tool is "autocad_create_circle" or "autocad_create_arc")
        {
            var result = Point(args, "center"); if (!result.IsValid) return result;
            // Circles and arcs share the center and radius checks. A radius of 0 or a negative
            // radius fails.
            if (!Try(args, "radius", out var radius) || !Finite(radius) || radius.GetDouble() <= 0) return Invalid("radius must be positive and finite.");
            // Only arcs need startAngle and endAngle. Any finite number passes, with no range
            // applied.
            if (tool == "autocad_create_arc")
                foreach (var angle in new[] { "startAngle", "endAngle" })
                    if (!Try(args, angle, out var value) || !Finite(value)) return Invalid(angle + " must be finite.");
        }
        if (tool is "autocad_create_text" or "autocad_create_mtext")
        {
            var position = Point(args, "position"); if (!position.IsValid) return position;
            var text = String(args, "text", required: true); if (!text.IsValid) return text;
            // height is optional for text. When present it must be a finite number above zero.
            if (Try(args, "height", out var height) && (!Finite(height) || height.GetDouble() <= 0)) return Invalid("height must be positive and finite.");
        }
        if (tool is "autocad_move" or "autocad_copy")
        {
            var handle = HexHandle(args); if (!handle.IsValid) return handle;
            var from = Point(args, "from"); if (!from.IsValid) return from;
            return Point(args, "to");
        }
        if (tool is "autocad_rotate" or "autocad_scale")
        {
            var handle = HexHandle(args); if (!handle.IsValid) return handle;
            var basePoint = Point(args, "basePoint"); if (!basePoint.IsValid) return basePoint;
            var property = tool == "autocad_rotate" ? "angle" : "factor";
            // && binds tighter than ||, so the positivity test applies only to "factor". A rotate
            // angle may be any finite number, including 0 or a negative value.
            if (!Try(args, property, out var value) || !Finite(value) || property == "factor" && value.GetDouble() <= 0) return Invalid(property + " must be finite" + (property == "factor" ? " and positive" : "") + ".");
        }
        if (tool == "autocad_mirror")
        {
            var handle = HexHandle(args); if (!handle.IsValid) return handle;
            var start = Point(args, "axisStart"); if (!start.IsValid) return start;
            var end = Point(args, "axisEnd"); if (!end.IsValid) return end;
            // Compares the raw JSON text of the two points. [1,2] against [1,2] is rejected, but
            // [1,2] against [1.0,2] passes because the text differs.
            if (args.GetProperty("axisStart").GetRawText() == args.GetProperty("axisEnd").GetRawText())
                return Invalid("Mirror axis points must differ.");
        }
        if (tool == "autocad_offset")
        {
            var handle = HexHandle(args); if (!handle.IsValid) return handle;
            // A negative distance passes. Only zero and non-finite values fail.
            if (!Try(args, "distance", out var distance) || !Finite(distance) || distance.GetDouble() == 0) return Invalid("distance must be finite and nonzero.");
        }
        if (tool is "autocad_erase" or "autocad_list_block_attributes")
        {
            return HexHandle(args);
        }
        if (tool == "autocad_set_properties")
        {
            var handle = HexHandle(args); if (!handle.IsValid) return handle;
            // Needs at least one of the four keys. Layer and color values were already checked by
            // the shared rules at the top of Validate.
            if (!new[] { "layer", "color", "linetype", "lineweight" }.Any(k => Try(args, k, out _))) return Invalid("At least one property is required.");
            if (Try(args, "linetype", out var linetype) && (linetype.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(linetype.GetString()))) return Invalid("linetype must be a nonempty string.");
            // Int fails on fractions and on values outside the int range, so 25.0 fails if its
            // JSON number does not fit TryGetInt32, and 24 fails because it is not in
            // ValidLineweights.
            if (Try(args, "lineweight", out var lineweight) && (!Int(lineweight, out var value) || !ValidLineweights.Contains(value))) return Invalid("lineweight is not a supported AutoCAD value.");
        }
        if (tool == "autocad_create_block_definition")
        {
            if (!Try(args, "name", out var name) || !IsLayerName(name)) return Invalid("name must be a valid block name.");
            var basePoint = Point(args, "basePoint"); if (!basePoint.IsValid) return basePoint;
            // handles must be a nonempty array, and every item must pass IsHexHandle.
            if (!Try(args, "handles", out var handles) || handles.ValueKind != JsonValueKind.Array || handles.GetArrayLength() == 0 || handles.EnumerateArray().Any(x => !IsHexHandle(x))) return Invalid("handles must be a nonempty array of hexadecimal handles.");
            if (Try(args, "attributes", out var attributes))
            {
                if (attributes.ValueKind != JsonValueKind.Array) return Invalid("attributes must be an array.");
                // Tags are compared ignoring case, so "Tag" followed by "TAG" fails as a
                // duplicate.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in attributes.EnumerateArray())
                {
                    // Each attribute must be an object whose tag is a string, passes the
                    // layer-name rule, contains no space and is not already in seen.
                    if (item.ValueKind != JsonValueKind.Object || !Try(item, "tag", out var tag) || tag.ValueKind != JsonValueKind.String || tag.GetString() is not { } tagText || !IsLayerName(tag) || tagText.Contains(' ') || !seen.Add(tagText)) return Invalid("attribute tags must be unique, nonempty names without spaces.");
                    if (Try(item, "prompt", out var prompt) && prompt.ValueKind != JsonValueKind.String) return Invalid("attribute prompt must be a string.");
                    if (Try(item, "default", out var value) && value.ValueKind != JsonValueKind.String) return Invalid("attribute default must be a string.");
                    var point = Point(item, "position"); if (!point.IsValid) return point;
                    // Each attribute definition needs a position and a positive finite height.
                    // prompt and default are optional strings.
                    if (!Try(item, "height", out var height) || !Finite(height) || height.GetDouble() <= 0) return Invalid("attribute height must be positive and finite.");
                }
            }
        }
        if (tool == "autocad_insert_block")
        {
            if (!Try(args, "name", out var name) || !IsLayerName(name)) return Invalid("name must be a valid block name.");
            var point = Point(args, "position"); if (!point.IsValid) return point;
            if (Try(args, "rotation", out var rotation) && !Finite(rotation)) return Invalid("rotation must be finite.");
            if (Try(args, "scale", out var scale) && (!Finite(scale) || scale.GetDouble() <= 0)) return Invalid("scale must be positive and finite.");
            // An empty attributes object passes here. autocad_set_block_attributes adds its own
            // nonempty check.
            if (Try(args, "attributes", out var attributes) && !IsAttributes(attributes)) return Invalid("attributes must map tags to strings.");
        }
        // Needs a hex handle plus an attributes object with at least one tag mapped to a string.
        if (tool == "autocad_set_block_attributes") { var handle = HexHandle(args); if (!handle.IsValid) return handle; if (!Try(args, "attributes", out var attributes) || !IsAttributes(attributes) || !attributes.EnumerateObject().Any()) return Invalid("attributes must be a nonempty tag-to-string object."); }
        if (tool == "autocad_set_layer_state")
        {
            if (!Try(args, "name", out var name) || !IsLayerName(name)) return Invalid("name must be a valid layer name.");
            // At least one of on, frozen or locked must be present, and each present flag must be
            // a JSON boolean.
            if (!new[] { "on", "frozen", "locked" }.Any(k => Try(args, k, out _))) return Invalid("At least one state is required.");
            foreach (var flag in new[] { "on", "frozen", "locked" }) if (Try(args, flag, out var value) && value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return Invalid(flag + " must be boolean.");
        }
        // The path must be fully qualified and end in .dwg, compared ignoring case.
        if (tool == "autocad_save_as" && (!Try(args, "path", out var savePath) || savePath.ValueKind != JsonValueKind.String || savePath.GetString() is not { } savePathText || !Path.IsPathFullyQualified(savePathText) || !savePathText.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))) return Invalid("path must be an absolute new .dwg path.");
        // Reached only by tools whose branch did not return earlier. Each key named as required in
        // the matching spec must simply be present, whatever its value.
        foreach (var key in McpProtocol.Specs.First(x => x.Name == tool).Required)
            if (!Try(args, key, out _)) return Invalid($"{key} is required.");

        // These three tools need only a nonblank name string. The shared check at the top has
        // already applied the layer-name rule to it.
        if (tool is "autocad_create_layout" or "autocad_set_current_layout" or "autocad_detach_xref")
            return String(args, "name", required: true);
        if (tool == "autocad_create_viewport")
        {
            var layout = String(args, "layout", required: true); if (!layout.IsValid) return layout;
            foreach (var point in new[] { "center", "viewCenter" }) { var result = Point(args, point); if (!result.IsValid) return result; }
            // width, height and scale are required, and each must be positive and finite.
            foreach (var number in new[] { "width", "height", "scale" }) if (!Try(args, number, out var value) || !Finite(value) || value.GetDouble() <= 0) return Invalid($"{number} must be positive and finite.");
        }
        if (tool == "autocad_plot_to_pdf")
        {
            var layout = String(args, "layout", required: true); if (!layout.IsValid) return layout;
            // paperSize and plotStyle are optional, but when present they must be nonblank
            // strings.
            foreach (var key in new[] { "paperSize", "plotStyle" }) if (Try(args, key, out var value) && (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))) return Invalid($"{key} must be a nonempty string.");
        }
        if (tool is "autocad_plot_to_pdf" or "autocad_export_dwg_copy" or "autocad_extract_data" or "autocad_attach_xref")
        {
            // Chooses the required extension: .pdf for plotting, .csv for data extraction, and
            // .dwg for a DWG copy and for an xref attach.
            var extension = tool == "autocad_plot_to_pdf" ? ".pdf" : tool == "autocad_extract_data" ? ".csv" : ".dwg";
            if (!Try(args, "path", out var path) || path.ValueKind != JsonValueKind.String || path.GetString() is not { } pathText || !Path.IsPathFullyQualified(pathText) || !pathText.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) return Invalid($"path must be an absolute {extension} path.");
        }
        // Only the integers 2018, 2013 and 2010 are accepted.
        if (tool == "autocad_export_dwg_copy" && (!Try(args, "version", out var version) || !Int(version, out var versionNumber) || versionNumber is not (2018 or 2013 or 2010))) return Invalid("version must be 2018, 2013 or 2010.");
        if (tool == "autocad_attach_xref") { var position = Point(args, "position"); if (!position.IsValid) return position; if (Try(args, "overlay", out var overlay) && overlay.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return Invalid("overlay must be boolean."); }
        // A boolean flag named "fix" for audit or "dryRun" for purge is optional, but it must be a
        // JSON true or false, not 0 or "true".
        if (tool is "autocad_audit" or "autocad_purge")
        {
            var key = tool == "autocad_audit" ? "fix" : "dryRun";
            if (Try(args, key, out var value) && value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return Invalid(key + " must be boolean.");
        }
        if (tool == "autocad_extract_data")
        {
            // entityTypes, when present, must be an array of strings. An empty array passes.
            if (Try(args, "entityTypes", out var values) && (values.ValueKind != JsonValueKind.Array || values.EnumerateArray().Any(x => x.ValueKind != JsonValueKind.String))) return Invalid("entityTypes must be an array of strings.");
            foreach (var key in new[] { "layer", "blockName" }) if (Try(args, key, out var value) && (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))) return Invalid(key + " must be a nonempty string.");
        }
        return ValidationResult.Valid;
    }

    /// <summary>
    /// Leading or trailing whitespace fails the Trim comparison, so " Walls" is rejected even
    /// though the pattern allows spaces.
    /// </summary>
    public static bool IsLayerName(JsonElement value) => value.ValueKind == JsonValueKind.String && value.GetString() is { } text && text.Trim() == text && LayerPattern.IsMatch(text);
    public static bool IsColor(JsonElement value) => Int(value, out var number) && number is >= 1 and <= 255;
    /// <summary>
    /// A point is an array of 2 or 3 finite numbers, so [1,2] and [1,2,3] pass, while [1] and
    /// [1,2,3,4] fail.
    /// </summary>
    public static bool IsPoint(JsonElement value) => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() is 2 or 3 && value.EnumerateArray().All(Finite);
    /// <summary>
    /// The All(IsHexDigit) test runs before parsing because NumberStyles.HexNumber allows
    /// surrounding whitespace. The value must fit in a signed long: "7FFFFFFFFFFFFFFF" passes and
    /// "8000000000000000" fails.
    /// </summary>
    private static bool IsHexHandle(JsonElement value) => value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 16 } text && text.All(Uri.IsHexDigit) && ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle) && handle <= (ulong)long.MaxValue;
    private static ValidationResult HexHandle(JsonElement args) => Try(args, "handle", out var handle) && IsHexHandle(handle) ? ValidationResult.Valid : Invalid("handle must be a hexadecimal string.");
    /// <summary>
    /// Every value must be a string and every key nonblank. An empty object passes.
    /// </summary>
    private static bool IsAttributes(JsonElement value) => value.ValueKind == JsonValueKind.Object && value.EnumerateObject().All(x => x.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(x.Name));

    /// <summary>
    /// A missing property and a malformed one give the same message.
    /// </summary>
    private static ValidationResult Point(JsonElement args, string name) => Try(args, name, out var value) && IsPoint(value) ? ValidationResult.Valid : Invalid(name + " must be a finite 2D or 3D point.");
    private static ValidationResult String(JsonElement args, string name, bool required)
    {
        // A whitespace-only string counts as absent, so with required set to false this helper
        // always returns Valid.
        if (Try(args, name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())) return ValidationResult.Valid;
        return required ? Invalid(name + " is required.") : ValidationResult.Valid;
    }
    private static bool Try(JsonElement args, string name, out JsonElement value) => args.TryGetProperty(name, out value);
    /// <summary>
    /// number starts at 0, so it is 0 on any failure: a non-number leaves it untouched, and a
    /// failed TryGetInt32 sets it to 0.
    /// </summary>
    private static bool Int(JsonElement value, out int number)
    {
        number = 0;
        // Only integral JSON numbers inside the int range pass. 3.5 and 3000000000 both fail.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number);
    }
    /// <summary>
    /// Only JSON numbers pass. A numeric string such as "1.5" fails.
    /// </summary>
    private static bool Finite(JsonElement value) => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number);
    /// <summary>
    /// Checks the count range first, then that each item is a point, so the window check needs
    /// exactly two points and polyline vertices need 2 to MaxPolylineVertices.
    /// </summary>
    private static bool ArrayOfPoints(JsonElement value, int min, int max) =>
        value.ValueKind == JsonValueKind.Array && value.GetArrayLength() >= min && value.GetArrayLength() <= max && value.EnumerateArray().All(IsPoint);
    private static ValidationResult Invalid(string message) => ValidationResult.Fail("invalid_params", message);
}
