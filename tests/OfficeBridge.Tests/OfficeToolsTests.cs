/*
 * Drives every Office tool through OfficeTools.CallToolAsync on one ComWorker and compares each
 * call's structuredContent with exact JSON text. When a tool is not given a document, it acts on
 * the most recently created or opened one, so each test creates its own document first and may
 * then omit the name. A failing tool throws, and the exception message carries the tool's error
 * text. The last test runs the built program and checks its line-by-line JSON-RPC replies.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CybeLio.OfficeBridge;

namespace OfficeBridge.Tests;

/// <summary>
/// The tools as an MCP tools/call reaches them (OfficeTools.CallToolAsync on the COM worker), on the
/// stand-in Excel, Word and PowerPoint. The stand-in apps live as long as the test process, so every
/// test starts by closing what an earlier one left open.
/// </summary>
public sealed class OfficeToolsTests : IDisposable
{
    /// <summary>
    /// Every tool call in this class runs through this worker, and Dispose releases it before the
    /// temp folder is removed.
    /// </summary>
    private readonly ComWorker worker = new();
    private readonly OfficeTools tools;
    /// <summary>
    /// Each test gets its own temp folder for saved files, and Dispose deletes it recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("office-bridge-").FullName;

    public OfficeToolsTests()
    {
        tools = new OfficeTools(worker);
        // Closing every open document with discardChanges true resets the shared apps without
        // unsaved-change refusals. office_close takes the lower-case app key, hence
        // ToLowerInvariant. The name is deep-cloned because a JsonNode that already has a parent
        // cannot be added to another object.
        foreach (var app in Call("office_status")["apps"]!.AsArray())
            foreach (var doc in app!["documents"]!.AsArray())
                Call("office_close", new() { ["app"] = app["app"]!.GetValue<string>().ToLowerInvariant(), ["name"] = doc!["name"]!.DeepClone(), ["discardChanges"] = true });
    }

    public void Dispose()
    {
        worker.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Blocks on the async call and keeps only structuredContent. An empty arguments object is sent
    /// when none are given.
    /// </summary>
    private JsonNode Call(string name, JsonObject? args = null) =>
        tools.CallToolAsync(new JsonObject { ["name"] = name, ["arguments"] = args ?? [] }).GetAwaiter().GetResult()["structuredContent"]!;

    /// <summary>
    /// ThrowsAny accepts any exception type, so tests compare only the message text.
    /// </summary>
    private string Fails(string name, JsonObject? args = null) => Assert.ThrowsAny<Exception>(() => Call(name, args)).Message;

    private string Create(string app) => Call("office_create_document", new() { ["app"] = app })["created"]!.GetValue<string>();

    /// <summary>
    /// Relaxed escaping leaves characters such as &amp; and + literal, so expected JSON can be
    /// written as plain text.
    /// </summary>
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private static string Json(JsonNode? node) => node!.ToJsonString(Plain);

    [Fact]
    public void Status_lists_every_app_with_its_open_documents()
    {
        // A new, unsaved book reports its name as its path and counts as saved until it is edited.
        string book = Create("excel");
        var apps = Call("office_status")["apps"]!.AsArray();
        // Apps are listed in the fixed order Excel, Word, PowerPoint, and every one reports
        // running.
        Assert.Equal(["Excel", "Word", "PowerPoint"], apps.Select(a => a!["app"]!.GetValue<string>()));
        Assert.All(apps, a => Assert.True(a!["running"]!.GetValue<bool>()));
        Assert.Equal($$"""[{"name":"{{book}}","path":"{{book}}","saved":true}]""", Json(apps[0]!["documents"]));
    }

    [Fact]
    public void Word_insert_fills_the_blank_paragraph_then_appends_or_inserts_and_content_reads_them()
    {
        string doc = Create("word");
        // The first insert into a new document fills its empty paragraph instead of adding one, so
        // it becomes paragraph 1. The style is matched ignoring case and reported in the app's own
        // casing ("heading 1" becomes "Heading 1").
        var first = Call("word_insert_paragraph", new() { ["document"] = doc, ["text"] = "Minutes", ["style"] = "heading 1" });
        Assert.Equal($$"""{"document":"{{doc}}","paragraph":1,"style":"Heading 1","text":"Minutes"}""", Json(first));
        // Without afterParagraph the text is appended, and the style defaults to Normal.
        Assert.Equal("Normal", Call("word_insert_paragraph", new() { ["text"] = "Present: all" })["style"]!.GetValue<string>());
        // Inserting after paragraph 1 places the text at 2 and pushes "Present: all" down to 3.
        Assert.Equal(2, Call("word_insert_paragraph", new() { ["text"] = "Opened at nine", ["afterParagraph"] = 1, ["style"] = "Quote" })["paragraph"]!.GetValue<int>());
        // afterParagraph 4 in a 3-paragraph document is refused, and the message gives the count.
        Assert.Contains("has 3 paragraphs", Fails("word_insert_paragraph", new() { ["text"] = "x", ["afterParagraph"] = 4 }));
        // Asking for 5 paragraphs from paragraph 2 returns only the two that exist, while
        // totalParagraphs still gives the whole count.
        var content = Call("word_get_content", new() { ["fromParagraph"] = 2, ["count"] = 5 });
        Assert.Equal(3, content["totalParagraphs"]!.GetValue<int>());
        Assert.Equal("""[{"paragraph":2,"style":"Quote","text":"Opened at nine"},{"paragraph":3,"style":"Normal","text":"Present: all"}]""", Json(content["paragraphs"]));
    }

    [Fact]
    public void Word_structure_counts_words_and_lists_headings_with_levels()
    {
        Create("word");
        // Words total 7: one each for Report, Scope and Detail, plus four in the Normal line. Only
        // the Heading n styles are listed as headings, with level n, so the Title paragraph is not
        // among them.
        foreach (var (text, style) in new[] { ("Report", "Title"), ("Scope", "Heading 1"), ("Two short lines here.", "Normal"), ("Detail", "Heading 2") })
            Call("word_insert_paragraph", new() { ["text"] = text, ["style"] = style });
        var s = Call("word_get_structure");
        Assert.Equal((4, 7, false, "all"), (s["paragraphs"]!.GetValue<int>(), s["words"]!.GetValue<int>(), s["saved"]!.GetValue<bool>(), s["headingsScanned"]!.GetValue<string>()));
        Assert.Equal("""[{"paragraph":2,"level":1,"text":"Scope"},{"paragraph":4,"level":2,"text":"Detail"}]""", Json(s["headings"]));
    }

    [Fact]
    public void Word_replace_counts_matches_never_rematches_its_own_text_and_stops_at_the_limit()
    {
        Create("word");
        Call("word_insert_paragraph", new() { ["text"] = "Cat, cat and CAT." });
        // Matching ignores case by default, so Cat, cat and CAT all count. The replacement
        // contains "cat", yet the result is exactly 3, which shows replaced text is never matched
        // again.
        Assert.Equal(3, Call("word_replace_text", new() { ["find"] = "cat", ["replace"] = "big cat" })["replaced"]!.GetValue<int>());
        Assert.Equal("big cat, big cat and big cat.", Call("word_get_content")["paragraphs"]![0]!["text"]!.GetValue<string>());
        // With matchCase on and a limit of 2, only two of the three "big" are removed, and
        // limitReached reports the stop.
        var limited = Call("word_replace_text", new() { ["find"] = "big", ["replace"] = "", ["matchCase"] = true, ["maxReplacements"] = 2 });
        Assert.Equal((2, true), (limited["replaced"]!.GetValue<int>(), limited["limitReached"]!.GetValue<bool>()));
        // A search with no match returns 0 rather than failing.
        Assert.Equal(0, Call("word_replace_text", new() { ["find"] = "DOG", ["replace"] = "x" })["replaced"]!.GetValue<int>());
    }

    [Fact]
    public void Excel_set_values_reports_what_was_there_and_get_range_gives_values_and_formulas()
    {
        string book = Create("excel");
        // before holds the cells' earlier contents, null for empty cells. A JSON null writes an
        // empty cell.
        var set = Call("excel_set_values", new() { ["range"] = "A1:B2", ["values"] = JsonNode.Parse("""[["Pen",1.5],[true,null]]""") });
        Assert.Equal($$"""{"workbook":"{{book}}","sheet":"Sheet1","range":"A1:B2","before":[[null,null],[null,null]],"values":[["Pen",1.5],[true,null]]}""", Json(set));
        Call("excel_set_formulas", new() { ["range"] = "B2", ["formulas"] = JsonNode.Parse("""[["=B1*2"]]""") });
        // A $-absolute range is accepted and echoed without the $ signs. values shows B2's
        // calculated 3, and formulas lists only the cells that hold a formula, keyed by address.
        var read = Call("excel_get_range", new() { ["sheet"] = "Sheet1", ["range"] = "$A$1:B2" });
        Assert.Equal(("A1:B2", """[["Pen",1.5],[true,3]]""", """{"B2":"=B1*2"}"""), (read["range"]!.GetValue<string>(), Json(read["values"]), Json(read["formulas"])));
        // When the value grid does not match the range shape, the message states the expected rows
        // and items.
        Assert.Contains("2 rows of 2 items", Fails("excel_set_values", new() { ["range"] = "A1:B2", ["values"] = JsonNode.Parse("[[1,2]]") }));
    }

    [Fact]
    public void Excel_set_formulas_calculates_and_shows_excel_errors_as_error_codes()
    {
        Create("excel");
        // Results are returned after calculation, and error cells come back as #ERROR(code)
        // strings instead of failing the call.
        var set = Call("excel_set_formulas", new() { ["range"] = "A1:D1", ["formulas"] = JsonNode.Parse("""[["=2*3","=1/0","=NA()","=A1&\"x\""]]""") });
        Assert.Equal("""[[6,"#ERROR(2007)","#ERROR(2042)","6x"]]""", Json(set["values"]));
        // A formula that is not a string starting with = is refused.
        Assert.Contains("a formula must be a string starting with =", Fails("excel_set_formulas", new() { ["range"] = "A1", ["formulas"] = JsonNode.Parse("[[5]]") }));
    }

    [Fact]
    public void Excel_workbook_summary_gives_sheets_used_range_and_saved_state()
    {
        string book = Create("excel");
        // Writing B2:C4 gives a used range of 3 rows by 2 columns and marks the book unsaved.
        Call("excel_set_values", new() { ["range"] = "B2:C4", ["values"] = JsonNode.Parse("[[1,2],[3,4],[5,6]]") });
        Assert.Equal($$"""{"workbook":"{{book}}","path":"{{book}}","saved":false,"activeSheet":"Sheet1","sheets":[{"name":"Sheet1","visible":true,"usedRange":"B2:C4","rows":3,"columns":2,"tables":0,"charts":0}]}""",
            Json(Call("excel_get_workbook_summary", new() { ["workbook"] = book })));
    }

    [Fact]
    public void Ppt_add_slide_picks_layouts_by_name_or_index_and_fills_title_body_and_notes()
    {
        string deck = Create("powerpoint");
        // With no layout given the slide uses Title and Content. Body line breaks written as \r\n
        // or \n are read back below as \r between paragraphs.
        var added = Call("ppt_add_slide", new() { ["title"] = "Agenda", ["body"] = "Sales\r\nCosts\nPlans", ["notes"] = "Short" });
        Assert.Equal($$"""{"presentation":"{{deck}}","slide":1,"layout":"Title and Content","title":"Agenda","slides":1}""", Json(added));
        // Position 1 inserts before the existing slide, and the layout "1" is taken as an index,
        // here Title Slide.
        Assert.Equal("Title Slide", Call("ppt_add_slide", new() { ["position"] = 1, ["layout"] = "1", ["title"] = "Review" })["layout"]!.GetValue<string>());
        // With 2 slides, positions run from 1 to 3, where 3 appends.
        Assert.Contains("Position can be 1 to 3", Fails("ppt_add_slide", new() { ["position"] = 4 }));
        // An unknown layout name is refused with a list of the available layouts.
        Assert.Contains("No layout named 'Nope'. Layouts: Title Slide, Title and Content", Fails("ppt_add_slide", new() { ["layout"] = "Nope" }));
        // Body text is refused when the chosen layout has no body placeholder.
        Assert.Contains("has no body placeholder", Fails("ppt_add_slide", new() { ["layout"] = "Title Slide", ["body"] = "x" }));
        // The Agenda slide is now slide 2 because Review was inserted at 1; its second shape holds
        // the body.
        var content = Call("ppt_get_slide_content", new() { ["slide"] = 2 });
        Assert.Equal(("Short", "Sales\rCosts\rPlans", 14), (content["notes"]!.GetValue<string>(), content["shapes"]![1]!["text"]!.GetValue<string>(), content["shapes"]![1]!["type"]!.GetValue<int>()));
    }

    [Fact]
    public void Ppt_structure_and_set_notes()
    {
        string deck = Create("powerpoint");
        // Title Only gives one shape, while Blank gives none, so its title reads null.
        Call("ppt_add_slide", new() { ["layout"] = "Title Only", ["title"] = "One" });
        Call("ppt_add_slide", new() { ["layout"] = "Blank" });
        Assert.Equal($$"""{"presentation":"{{deck}}","slide":2,"notes":"Speak slowly"}""", Json(Call("ppt_set_notes", new() { ["slide"] = 2, ["notes"] = "Speak slowly" })));
        Assert.Contains("has 2 slides", Fails("ppt_set_notes", new() { ["slide"] = 3, ["notes"] = "x" }));
        var s = Call("ppt_get_structure");
        // Slide size is reported in points, and the deck is unsaved after the edits.
        Assert.Equal((960.0, 540.0, false), (s["slideWidthPt"]!.GetValue<double>(), s["slideHeightPt"]!.GetValue<double>(), s["saved"]!.GetValue<bool>()));
        Assert.Equal("""[{"slide":1,"layout":"Title Only","title":"One","shapes":1,"hasNotes":false},{"slide":2,"layout":"Blank","title":null,"shapes":0,"hasNotes":true}]""", Json(s["slides"]));
    }

    [Fact]
    public void Save_under_a_new_name_keeps_the_old_name_working_and_the_file_opens_again()
    {
        string doc = Create("word");
        Call("word_insert_paragraph", new() { ["text"] = "Kept", ["style"] = "Heading 2" });
        string path = Path.Combine(dir, "kept.docx");
        // Saving to a new path renames the document to the file name, and openAs gives the path to
        // reopen it from.
        Assert.Equal($$"""{"saved":"{{path}}","name":"kept.docx","openAs":"{{path}}"}""", Json(Call("office_save", new() { ["app"] = "word", ["name"] = doc, ["path"] = path })));
        // The old name still reaches the same document, which now reports its new name.
        Assert.Equal("kept.docx", Call("word_get_content", new() { ["document"] = doc })["document"]!.GetValue<string>());
        // Saving with a .txt extension writes plain text, with each paragraph ending in \r\n.
        Call("office_save", new() { ["app"] = "word", ["name"] = doc, ["path"] = Path.Combine(dir, "kept.txt") });
        Assert.Equal("kept.txt", Call("word_get_structure", new() { ["document"] = doc })["document"]!.GetValue<string>());
        Assert.Equal("Kept\r\n", File.ReadAllText(Path.Combine(dir, "kept.txt")));
        // Close matches the name ignoring case. The document was just saved, so no changes are
        // discarded.
        Assert.Equal("""{"closed":"kept.txt","discardedChanges":false}""", Json(Call("office_close", new() { ["app"] = "word", ["name"] = "KEPT.TXT" })));
        // The app is chosen from the file extension, and the reopened document becomes the default
        // for calls that name none.
        Assert.Equal($$"""{"opened":"kept.docx","path":"{{path}}"}""", Json(Call("office_open_file", new() { ["path"] = path })));
        Assert.Equal("""[{"paragraph":1,"level":2,"text":"Kept"}]""", Json(Call("word_get_structure")["headings"]));
        // A missing file is refused, and so is an existing file whose extension is not an Office
        // one.
        Assert.Contains("File not found", Fails("office_open_file", new() { ["path"] = Path.Combine(dir, "none.xlsx") }));
        File.WriteAllText(Path.Combine(dir, "notes.md"), "");
        Assert.Contains("Only Excel, Word and PowerPoint files", Fails("office_open_file", new() { ["path"] = Path.Combine(dir, "notes.md") }));
    }

    [Fact]
    public void Save_refuses_an_existing_file_without_overwrite_and_an_unknown_format()
    {
        Create("excel");
        Call("excel_set_values", new() { ["range"] = "A1", ["values"] = JsonNode.Parse("[[\"a,b\"]]") });
        string path = Path.Combine(dir, "out.csv");
        File.WriteAllText(path, "old");
        // An existing file is refused without overwrite and is left untouched.
        Assert.Contains("already exists; pass overwrite true", Fails("office_save", new() { ["app"] = "excel", ["path"] = path }));
        Assert.Equal("old", File.ReadAllText(path));
        Call("office_save", new() { ["app"] = "excel", ["path"] = path, ["overwrite"] = true });
        // The CSV output quotes the value that holds a comma and ends the line with \r\n.
        Assert.Equal("\"a,b\"\r\n", File.ReadAllText(path));
        // The save format follows the extension, and an Excel save to .docx is refused with the
        // allowed list.
        Assert.Contains("Excel saves .xlsx, .xlsm, .csv or .pdf", Fails("office_save", new() { ["app"] = "excel", ["path"] = Path.Combine(dir, "out.docx") }));
    }

    [Fact]
    public void Close_refuses_unsaved_changes_unless_they_are_discarded()
    {
        string deck = Create("powerpoint");
        // A fresh deck with no edits closes without discarding anything.
        Assert.Equal($$"""{"closed":"{{deck}}","discardedChanges":false}""", Json(Call("office_close", new() { ["app"] = "powerpoint", ["name"] = deck })));
        string book = Create("excel");
        Call("excel_set_values", new() { ["range"] = "A1", ["values"] = JsonNode.Parse("[[1]]") });
        // An edited workbook cannot be closed until discardChanges is true.
        Assert.Contains($"{book} has unsaved changes", Fails("office_close", new() { ["app"] = "excel", ["name"] = book }));
        Assert.Equal($$"""{"closed":"{{book}}","discardedChanges":true}""", Json(Call("office_close", new() { ["app"] = "excel", ["name"] = book, ["discardChanges"] = true })));
        // Once the last workbook is closed, a call that names no workbook fails.
        Assert.Contains("No workbook is open", Fails("excel_get_range", new() { ["range"] = "A1" }));
    }

    [Fact]
    public void Pick_matches_names_ignoring_case_and_lists_what_is_open_when_nothing_matches()
    {
        string first = Create("excel"), second = Create("excel");
        // An upper-cased name still finds the first book.
        Call("excel_set_values", new() { ["workbook"] = first.ToUpperInvariant(), ["range"] = "A1", ["values"] = JsonNode.Parse("[[7]]") });
        Assert.Equal("[[7]]", Json(Call("excel_get_range", new() { ["workbook"] = first, ["range"] = "A1" })["values"]));
        // With no name given, the call reads the second, most recently created book, where A1 is
        // empty.
        Assert.Equal("[[null]]", Json(Call("excel_get_range", new() { ["range"] = "A1" })["values"]));
        // The error lists the open books in creation order.
        Assert.Equal($"No open workbook named 'Nope'. Open: {first}, {second}.", Fails("excel_get_range", new() { ["workbook"] = "Nope", ["range"] = "A1" }));
    }

    [Fact]
    public void Set_values_refuses_to_overwrite_a_formula_unless_told_to()
    {
        Create("excel");
        Call("excel_set_formulas", new() { ["range"] = "A2", ["formulas"] = JsonNode.Parse("""[["=1+1"]]""") });
        // The write fails on the formula cell, naming the cell and its formula. A1 is not written
        // either, as the before values below show.
        Assert.Contains("A2 holds the formula =1+1; pass overwriteFormulas true", Fails("excel_set_values", new() { ["range"] = "A1:A2", ["values"] = JsonNode.Parse("[[1],[2]]") }));
        var set = Call("excel_set_values", new() { ["range"] = "A1:A2", ["values"] = JsonNode.Parse("[[1],[5]]"), ["overwriteFormulas"] = true });
        // before shows the formula text, and after the overwrite no cell holds a formula.
        Assert.Equal(("[[null],[\"=1+1\"]]", "{}"), (Json(set["before"]), Json(Call("excel_get_range", new() { ["range"] = "A1:A2" })["formulas"])));
    }

    [Fact]
    public void Reads_and_writes_are_capped_at_5000_cells()
    {
        Create("excel");
        // Two columns by 2525 rows make 5050 cells, which is refused. 2500 rows make exactly 5000,
        // which is allowed.
        Assert.Equal("The range has 5050 cells; read at most 5000 at a time.", Fails("excel_get_range", new() { ["range"] = "A1:B2525" }));
        // A whole column exceeds the cap even with one value, so the size check comes before the
        // shape check.
        Assert.Equal("Write at most 5000 cells at a time.", Fails("excel_set_values", new() { ["range"] = "A:A", ["values"] = JsonNode.Parse("[[1]]") }));
        Assert.Equal(5000, Call("excel_get_range", new() { ["range"] = "A1:B2500" })["values"]!.AsArray().Count * 2);
    }

    [Fact]
    public async Task A_missing_required_argument_or_an_unknown_tool_fails_the_call()
    {
        // An explicit null counts as missing, and the message starts with the tool name.
        Assert.Equal("word_replace_text: 'replace' is required.", Fails("word_replace_text", new() { ["find"] = "a", ["replace"] = null }));
        // Tool names match case-sensitively, unlike document names.
        Assert.Equal("Unknown tool: Office_Status", Fails("Office_Status"));
        // CallAsync throws ToolFailure and returns the bare result, without the structuredContent
        // wrapper.
        Assert.Equal("Unknown tool: nope", (await Assert.ThrowsAsync<ToolFailure>(() => tools.CallAsync(new() { ["name"] = "nope" }))).Message);
        Assert.Equal(3, (await tools.CallAsync(new() { ["name"] = "office_status" }))["apps"]!.AsArray().Count);
    }

    [Fact]
    public void The_program_answers_json_rpc_lines_on_stdio_until_stdin_closes()
    {
        // Runs the built program under dotnet from the test output folder, with stdin and stdout
        // piped.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "CybeLioOfficeBridge.dll")]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        // Seven lines get six replies: the notification gets none, the malformed line gets a parse
        // error with a null id, and resources/list gets method not found.
        process.StandardInput.Write("""
            {"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}
            {"jsonrpc":"2.0","method":"notifications/initialized"}
            {"jsonrpc":"2.0","id":"b","method":"tools/list"}
            {"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"office_create_document","arguments":{"app":"word"}}}
            {"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"word_get_content","arguments":{"document":"Nope"}}}
            {oops
            {"jsonrpc":"2.0","id":6,"method":"resources/list"}
            """ + "\n");
        // Closing stdin is what ends the program. Output is read to the end before WaitForExit, so
        // a full pipe cannot block the child.
        process.StandardInput.Close();
        var lines = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToList();
        Assert.True(process.WaitForExit(30000));
        // Ids are echoed in request order, and the string id "b" stays a string.
        Assert.Equal("""[1,"b",3,4,null,6]""", Json(new JsonArray(lines.Select(l => l["id"]?.DeepClone()).ToArray())));
        Assert.Equal("2025-06-18", lines[0]["result"]!["protocolVersion"]!.GetValue<string>());
        // tools/list reports 17 tools.
        Assert.Equal(17, lines[1]["result"]!["tools"]!.AsArray().Count);
        // tools/call returns the tool's result as JSON text in the first content item.
        Assert.Equal("""{"created":"Document1","app":"word"}""", lines[2]["result"]!["content"]![0]!["text"]!.GetValue<string>());
        // A tool failure comes back as a normal result with isError true, not as a JSON-RPC error.
        Assert.Equal("No open document named 'Nope'. Open: Document1.", lines[3]["result"]!["content"]![0]!["text"]!.GetValue<string>());
        Assert.True(lines[3]["result"]!["isError"]!.GetValue<bool>());
        // -32700 and -32601 are the JSON-RPC codes for a parse error and an unknown method.
        Assert.Equal((-32700, -32601), (lines[4]["error"]!["code"]!.GetValue<int>(), lines[5]["error"]!["code"]!.GetValue<int>()));
        Assert.Equal(0, process.ExitCode);
    }
}
