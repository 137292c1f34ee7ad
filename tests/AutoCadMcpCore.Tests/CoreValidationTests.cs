/*
 * Exercises CoreValidation.Validate tool by tool, feeding argument objects written as
 * single-quoted JSON through the shared J helper and checking only the error code (null for a
 * pass), plus a few exact messages. Each test covers one rule family, such as points, positive
 * numbers, layer names, colours, handles, paging, polylines, file paths or batches, across every
 * tool that family touches. A failure therefore names the broken rule rather than a single tool.
 * The paging test also calls CoreValidation.Page directly to pin its HasMore arithmetic and its
 * argument range checks.
 */
using System.Text.Json;
using static AutoCadMcp.Core.Tests.McpProtocolTests;

namespace AutoCadMcp.Core.Tests;

public class CoreValidationTests
{
    /// <summary>
    /// Shared code for generic argument faults; the more specific codes such as invalid_layer,
    /// invalid_color, unknown_tool and not_batchable are spelled out where expected.
    /// </summary>
    const string P = "invalid_params";

    /// <summary>
    /// Parses the single-quoted JSON through J on every call, so each argument string is validated
    /// from a fresh element.
    /// </summary>
    static ValidationResult V(string tool, string json) => CoreValidation.Validate(tool, J(json));

    /// <summary>Each argument set must pass (code null) or fail with the given code.</summary>
    static void Expect(string? code, string tool, params string[] args)
    {
        // Validation runs a second time only to build the failure message, with the same input, so
        // the reported code is the one the assertion saw; comparing with == lets a null
        // expectation pass only when Error itself is null.
        foreach (var a in args) Assert.True(V(tool, a).Error?.Code == code, $"{tool} {a}: got {V(tool, a).Error?.Code ?? "valid"}, want {code ?? "valid"}");
    }

    /// <summary>
    /// Builds a JSON array of n distinct 2D points, e.g. Points(2) gives [[0,0],[1,0]], used to hit
    /// the polyline vertex limit at exactly 10000 and one over.
    /// </summary>
    static string Points(int n) => "[" + string.Join(",", Enumerable.Range(0, n).Select(i => $"[{i},0]")) + "]";

    [Fact]
    public void UnknownTool_AndNonObjectArguments()
    {
        // JSON null arguments and a default JsonElement are both treated as no arguments for a
        // tool that needs none, while arrays, numbers and strings are rejected.
        Expect(null, "autocad_list_layers", "{}", "null");
        Assert.True(CoreValidation.Validate("autocad_list_layers", default).IsValid);
        // Tool lookup is case sensitive, so a differently cased known name is unknown, as is a
        // plausible name outside the tool list.
        Expect("unknown_tool", "autocad_List_Layers", "{}");
        Expect("unknown_tool", "autocad_explode", "{}");
        Expect(P, "autocad_list_layers", "[]", "5", "'x'");
        // A missing required argument gets a message naming that argument.
        Assert.Equal("handle is required.", V("autocad_get_entity", "{}").Error!.Message);
    }

    [Fact]
    public void Points_TwoOrThreeFiniteNumbers()
    {
        // Points are arrays of two or three numbers, and 2D and 3D points may be mixed within one
        // call.
        Expect(null, "autocad_create_line", "{'start':[0,0],'end':[1,2,3]}");
        // 1e400 overflows a double, so it must be refused as non-finite; too few or too many
        // coordinates, string coordinates and object-shaped points also fail.
        Expect(P, "autocad_create_line", "{'start':[0],'end':[1,1]}", "{'start':[0,0,0,0],'end':[1,1]}", "{'start':[0,'1'],'end':[1,1]}",
            "{'start':[0,1e400],'end':[1,1]}", "{'start':[0,0]}", "{'start':{'x':0,'y':0},'end':[1,1]}");
        // The message names the first point that fails, showing that required points share one
        // message format.
        Assert.Equal("end must be a finite 2D or 3D point.", V("autocad_create_line", "{'start':[0,0]}").Error!.Message);
        Expect(null, "autocad_create_linear_dimension", "{'start':[0,0],'end':[5,0],'dimensionLinePoint':[0,2],'rotation':1.5708,'dimensionStyle':'ISO-25'}");
        // dimensionLinePoint is required, rotation must be a JSON number rather than a numeric
        // string, and dimensionStyle rejects names containing characters such as *.
        Expect(P, "autocad_create_linear_dimension", "{'start':[0,0],'end':[5,0]}", "{'start':[0,0],'end':[5,0],'dimensionLinePoint':[0,2],'rotation':'0'}",
            "{'start':[0,0],'end':[5,0],'dimensionLinePoint':[0,2],'dimensionStyle':'a*b'}");
        Expect(null, "autocad_move", "{'handle':'2A','from':[0,0],'to':[1,1]}");
        // copy needs a to point just as move does.
        Expect(P, "autocad_copy", "{'handle':'2A','from':[0,0]}");
        Expect(null, "autocad_mirror", "{'handle':'2A','axisStart':[0,0],'axisEnd':[0,1]}", "{'handle':'2A','axisStart':[0,0],'axisEnd':[0.0,0]}");
        // Identical mirror axis points are refused with their own message.
        Assert.Equal("Mirror axis points must differ.", V("autocad_mirror", "{'handle':'2A','axisStart':[0,0],'axisEnd':[0,0]}").Error!.Message);
    }

    [Fact]
    public void Numbers_PositiveOrFiniteAsEachToolStates()
    {
        Expect(null, "autocad_create_circle", "{'center':[0,0],'radius':0.5}");
        // radius must be strictly positive: zero, negative, string and missing values all fail.
        Expect(P, "autocad_create_circle", "{'center':[0,0],'radius':0}", "{'center':[0,0],'radius':-1}", "{'center':[0,0],'radius':'1'}", "{'center':[0,0]}");
        // Angles only need to be finite; a negative start angle passes, but endAngle is still
        // required.
        Expect(null, "autocad_create_arc", "{'center':[0,0],'radius':1,'startAngle':-1,'endAngle':0}");
        Expect(P, "autocad_create_arc", "{'center':[0,0],'radius':1,'startAngle':0}");
        Expect(null, "autocad_create_text", "{'position':[0,0],'text':'A'}", "{'position':[0,0],'text':'A','height':2}");
        // Whitespace-only text counts as empty, and height may be omitted but must be positive
        // when given.
        Expect(P, "autocad_create_mtext", "{'position':[0,0],'text':' '}", "{'position':[0,0],'text':'A','height':0}", "{'position':[0,0]}");
        // The rotation angle may be zero or negative; only factor, distance and sizes carry sign
        // rules.
        Expect(null, "autocad_rotate", "{'handle':'2A','basePoint':[0,0],'angle':-0.5}", "{'handle':'2A','basePoint':[0,0],'angle':0}");
        Expect(null, "autocad_scale", "{'handle':'2A','basePoint':[0,0],'factor':2}");
        Expect(P, "autocad_scale", "{'handle':'2A','basePoint':[0,0],'factor':0}", "{'handle':'2A','basePoint':[0,0]}");
        Assert.Equal("factor must be finite and positive.", V("autocad_scale", "{'handle':'2A','basePoint':[0,0],'factor':-1}").Error!.Message);
        // offset distance may be negative but never zero or missing.
        Expect(null, "autocad_offset", "{'handle':'2A','distance':-3}");
        Expect(P, "autocad_offset", "{'handle':'2A','distance':0}", "{'handle':'2A'}");
        Expect(null, "autocad_create_viewport", "{'layout':'A1','center':[0,0],'width':200,'height':100,'viewCenter':[5,5],'scale':0.01}");
        // Viewport width and height must be positive, and a blank layout name is refused.
        Expect(P, "autocad_create_viewport", "{'layout':'A1','center':[0,0],'width':200,'height':0,'viewCenter':[5,5],'scale':1}",
            "{'layout':' ','center':[0,0],'width':1,'height':1,'viewCenter':[5,5],'scale':1}");
        Assert.Equal("viewCenter is required.", V("autocad_create_viewport", "{'layout':'A1','center':[0,0],'width':1,'height':1,'scale':1}").Error!.Message);
    }

    [Fact]
    public void LayerNames_AppliedToEveryLayerAndNameArgument()
    {
        // Layer names of up to 255 characters, with spaces and hyphens inside, are accepted, while
        // 256 characters is one too many.
        Expect(null, "autocad_create_layer", "{'name':'A-WALL 1'}", "{'name':'" + new string('x', 255) + "'}");
        // Missing, empty, padded, control-character, punctuated (< : ,) and non-string names all
        // map to invalid_layer rather than invalid_params.
        Expect("invalid_layer", "autocad_create_layer", "{}", "{'name':''}", "{'name':' lead'}", "{'name':'trail '}", "{'name':'a<b'}", "{'name':'a:b'}",
            "{'name':'a,b'}", "{'name':'a\\u0001b'}", "{'name':5}", "{'name':'" + new string('x', 256) + "'}");
        // The same name rule covers the optional layer of drawing tools and the name argument of
        // layouts and dimension styles.
        Expect("invalid_layer", "autocad_create_line", "{'start':[0,0],'end':[1,1],'layer':'a|b'}");
        Expect("invalid_layer", "autocad_create_layout", "{'name':'A?'}");
        Expect("invalid_layer", "autocad_set_dimension_style", "{'name':'a=b','textHeight':1}");
        Expect(null, "autocad_set_layer_state", "{'name':'0','on':false}");
        // set_layer_state needs a name and at least one state flag, and each flag must be a JSON
        // boolean.
        Expect(P, "autocad_set_layer_state", "{'name':'0'}", "{'name':'0','frozen':'yes'}", "{'on':true}");
    }

    [Fact]
    public void Colours_AciIndex1To255OnAnyTool()
    {
        // A colour is an integer ACI index from 1 to 255; 0, 256, fractions and strings are
        // refused.
        Expect(null, "autocad_create_layer", "{'name':'A','color':1}", "{'name':'A','color':255}");
        Expect("invalid_color", "autocad_create_layer", "{'name':'A','color':0}", "{'name':'A','color':256}", "{'name':'A','color':1.5}", "{'name':'A','color':'7'}");
        // zoom_extents takes no colour, yet a bad one is still flagged, so the colour check
        // reaches any tool that receives the key.
        Expect("invalid_color", "autocad_zoom_extents", "{'color':0}");
        // Lineweights -3 and 211 pass while 12 fails, so accepted lineweights are not a simple
        // range, and set_properties needs at least one property besides handle.
        Expect(null, "autocad_set_properties", "{'handle':'2A','color':7}", "{'handle':'2A','lineweight':-3}", "{'handle':'2A','linetype':'DASHED','lineweight':211}");
        Expect(P, "autocad_set_properties", "{'handle':'2A'}", "{'handle':'2A','lineweight':12}", "{'handle':'2A','lineweight':'25'}", "{'handle':'2A','linetype':' '}");
    }

    [Fact]
    public void Handles_HexUpToSignedInt64()
    {
        // Handles are unprefixed hex strings in either case, up to the signed 64-bit maximum
        // 7FFFFFFFFFFFFFFF.
        Expect(null, "autocad_erase", "{'handle':'2a3'}", "{'handle':'7FFFFFFFFFFFFFFF'}");
        // 8000000000000000 exceeds that maximum, and 17 digits fail even when their value is 1, so
        // length is capped at 16; spaces, 0x prefixes and JSON numbers are refused.
        Expect(P, "autocad_erase", "{}", "{'handle':''}", "{'handle':'xyz'}", "{'handle':' 2A'}", "{'handle':'0x2A'}", "{'handle':42}",
            "{'handle':'8000000000000000'}", "{'handle':'00000000000000001'}");
        Expect(null, "autocad_set_block_attributes", "{'handle':'2A','attributes':{'NO':'1'}}");
        // Attribute maps must be non-empty, with non-blank tags and string values.
        Expect(P, "autocad_set_block_attributes", "{'handle':'2A','attributes':{}}", "{'handle':'2A','attributes':{'NO':1}}", "{'handle':'2A','attributes':{' ':'1'}}");
        Expect(null, "autocad_create_block_definition", "{'name':'B','basePoint':[0,0],'handles':['2A'],'attributes':[{'tag':'NO','position':[0,0],'height':1,'prompt':'Number'}]}");
        // Every listed handle is checked, tags must be unique ignoring case ('A' clashes with 'a')
        // and free of spaces, heights positive and defaults strings.
        Expect(P, "autocad_create_block_definition", "{'name':'B','basePoint':[0,0],'handles':[]}", "{'name':'B','basePoint':[0,0],'handles':['2A','G1']}",
            "{'name':'B','basePoint':[0,0],'handles':['2A'],'attributes':[{'tag':'A','position':[0,0],'height':1},{'tag':'a','position':[0,0],'height':1}]}",
            "{'name':'B','basePoint':[0,0],'handles':['2A'],'attributes':[{'tag':'A B','position':[0,0],'height':1}]}",
            "{'name':'B','basePoint':[0,0],'handles':['2A'],'attributes':[{'tag':'A','position':[0,0],'height':0}]}",
            "{'name':'B','basePoint':[0,0],'handles':['2A'],'attributes':[{'tag':'A','default':3,'position':[0,0],'height':1}]}");
        Expect(null, "autocad_insert_block", "{'name':'B','position':[0,0],'scale':2,'attributes':{'NO':'7'}}");
        // Insert scale must be positive, and attribute values must be strings here too.
        Expect(P, "autocad_insert_block", "{'name':'B','position':[0,0],'scale':0}", "{'name':'B','position':[0,0],'attributes':{'NO':7}}");
    }

    [Fact]
    public void Paging_QueryArguments_AndPageInfo()
    {
        // All paging and filter arguments are optional, limit runs from 1 to 500, offset starts at
        // 0, and window must be exactly two valid points.
        Expect(null, "autocad_query_entities", "{}", "{'offset':0,'limit':500,'window':[[0,0],[10,10]],'layer':'0'}");
        Expect(P, "autocad_query_entities", "{'offset':-1}", "{'offset':1.5}", "{'limit':0}", "{'limit':501}", "{'limit':'10'}",
            "{'window':[[0,0]]}", "{'window':[[0,0],[1,1],[2,2]]}", "{'window':[[0,0],[1]]}");
        // 490 plus 10 reaches the total of 500, so no further page exists.
        Assert.False(CoreValidation.Page(490, 10, 500).HasMore);
        // 489 plus 10 is 499, one short of 500, so HasMore is true.
        Assert.Equal(new PageInfo(489, 10, 500, true), CoreValidation.Page(489, 10, 500));
        // int.MaxValue plus 500 would overflow an int; the expected false shows the end check must
        // not wrap to a negative sum.
        Assert.False(CoreValidation.Page(int.MaxValue, 500, int.MaxValue).HasMore);
        // A negative offset, a limit outside 1 to 500 or a negative total throws instead of
        // yielding a page.
        foreach (var (o, l, t) in new[] { (-1, 1, 0), (0, 0, 0), (0, 501, 0), (0, 1, -1) })
            Assert.Throws<ArgumentOutOfRangeException>(() => CoreValidation.Page(o, l, t));
    }

    [Fact]
    public void Polylines_VertexCount_AndOneFiniteBulgePerVertex()
    {
        // vertices takes 2 to 10000 points, and bulges, when present, must be an array holding one
        // finite number per vertex.
        Expect(null, "autocad_create_polyline", "{'vertices':[[0,0],[1,0,0]]}", "{'vertices':[[0,0],[1,0]],'bulges':[0,-1]}", "{'vertices':" + Points(10000) + "}");
        Expect(P, "autocad_create_polyline", "{}", "{'vertices':[[0,0]]}", "{'vertices':" + Points(10001) + "}", "{'vertices':[[0,0],[1]]}",
            "{'vertices':[[0,0],[1,0]],'bulges':[0]}", "{'vertices':[[0,0],[1,0]],'bulges':0}", "{'vertices':[[0,0],[1,0]],'bulges':[0,'1']}");
    }

    [Fact]
    public void FilePaths_AbsoluteWithEachToolsExtension()
    {
        // Paths must be absolute and end in the tool's own extension, compared without regard to
        // case.
        Expect(null, "autocad_save_as", "{'path':'/tmp/plan.DWG'}");
        Expect(P, "autocad_save_as", "{}", "{'path':'plan.dwg'}", "{'path':'/tmp/plan.dxf'}", "{'path':5}");
        Expect(null, "autocad_plot_to_pdf", "{'layout':'A1','path':'/tmp/a.pdf','paperSize':'ISO_A3'}");
        // plot_to_pdf requires layout, and optional strings such as plotStyle must not be empty.
        Expect(P, "autocad_plot_to_pdf", "{'layout':'A1','path':'/tmp/a.dwg'}", "{'layout':'A1','path':'/tmp/a.pdf','plotStyle':''}", "{'path':'/tmp/a.pdf'}");
        Expect(null, "autocad_export_dwg_copy", "{'path':'/tmp/c.dwg','version':2013}");
        // version must be an integer from a fixed set: 2013 passes, 2014 and the string '2018' do
        // not.
        Expect(P, "autocad_export_dwg_copy", "{'path':'/tmp/c.dwg','version':2014}", "{'path':'/tmp/c.dwg','version':'2018'}", "{'path':'c.dwg','version':2018}");
        Expect(null, "autocad_extract_data", "{'path':'/tmp/d.csv','entityTypes':['Line']}");
        // entityTypes must hold strings, and a blank blockName is refused.
        Expect(P, "autocad_extract_data", "{'path':'/tmp/d.txt'}", "{'path':'/tmp/d.csv','entityTypes':[1]}", "{'path':'/tmp/d.csv','blockName':' '}");
        Expect(null, "autocad_attach_xref", "{'path':'/tmp/x.dwg','name':'X','position':[0,0],'overlay':true}");
        Expect(P, "autocad_attach_xref", "{'path':'/tmp/x.pdf','name':'X','position':[0,0]}", "{'path':'/tmp/x.dwg','name':'X','position':[0,0],'overlay':1}");
        // Flags such as dryRun, fix and overlay must be JSON booleans, not strings or 1.
        Expect(null, "autocad_purge", "{'dryRun':false}");
        Expect(P, "autocad_audit", "{'fix':'true'}");
    }

    [Fact]
    public void Batch_OperationCount_Refusals_AndInnerErrors()
    {
        // An operation may omit arguments when its tool needs none.
        Expect(null, "autocad_batch", "{'operations':[{'tool':'autocad_create_layer','arguments':{'name':'A'}},{'tool':'autocad_zoom_extents'}],'stopOnError':false}");
        // 201 operations, one over the batch limit.
        var many = "{'operations':[" + string.Join(",", Enumerable.Repeat("{'tool':'autocad_zoom_extents'}", 201)) + "]}";
        // Each inner operation needs a string tool and its arguments are validated, so create_line
        // without points fails.
        Expect(P, "autocad_batch", "{}", "{'operations':[]}", "{'operations':{}}", many, "{'operations':[{'arguments':{}}]}", "{'operations':[5]}",
            "{'operations':[{'tool':'autocad_zoom_extents'}],'stopOnError':'no'}", "{'operations':[{'tool':'autocad_create_line'}]}");
        // Every tool in BatchRefused gets not_batchable even with empty arguments, so the refusal
        // is checked before the inner arguments.
        foreach (var refused in CoreValidation.BatchRefused)
            Expect("not_batchable", "autocad_batch", "{'operations':[{'tool':'" + refused + "','arguments':{}}]}");
        // An unknown inner tool keeps its own unknown_tool code.
        Expect("unknown_tool", "autocad_batch", "{'operations':[{'tool':'autocad_explode'}]}");
        // stopOnError 5 is itself invalid, yet the inner colour fault is reported, so operation
        // errors win; the message is prefixed with the index and the tool name.
        var inner = V("autocad_batch", "{'operations':[{'tool':'autocad_zoom_extents'},{'tool':'autocad_create_layer','arguments':{'name':'A','color':0}}],'stopOnError':5}");
        Assert.Equal("invalid_color", inner.Error!.Code);
        Assert.StartsWith("operations[1] (autocad_create_layer): color", inner.Error.Message);
    }

    [Fact]
    public void DimensionStyle_NameThenCheckRules()
    {
        Expect(null, "autocad_set_dimension_style", "{'name':'ISO-25','textHeight':2.5,'scale':100}");
        // A missing name is reported even though textHeight is valid.
        Assert.Equal("name must be a valid dimension style name.", V("autocad_set_dimension_style", "{'textHeight':2.5}").Error!.Message);
        var fault = V("autocad_set_dimension_style", "{'name':'ISO-25','textHeight':2.5,'decimals':9}");
        // decimals must lie in 0..8, so 9 fails with invalid_params and an exact message.
        Assert.Equal((P, "decimals must be an integer 0..8."), (fault.Error!.Code, fault.Error.Message));
    }
}
