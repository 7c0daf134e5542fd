/*
 * Drives the MCP tools against the sample vault through TempVault helpers. Mcp sends raw JSON-RPC
 * messages, and Tool makes one tools/call that yields its text and error flag. The tests check
 * exact tool text for browsing, for moving, editing and deleting pages with their indexes and
 * relations kept in step, and for synthesis, topic pages and the lint report. They also cover
 * error results and the read-only core. Calls use short tool names, while the error texts show the
 * full name carries a "minibase_" prefix.
 */
using SaveVault.Core;

namespace SaveVault.Tests;

public class McpToolTests
{
    [Fact]
    public void ServerAnswersInitializeToolsListAndBrowseTools()
    {
        using var vault = TempVault.Sample();

        var replies = vault.Mcp(
            new { jsonrpc = "2.0", id = 1, method = "initialize" },
            new { jsonrpc = "2.0", method = "notifications/initialized" },
            new { jsonrpc = "2.0", id = 2, method = "tools/list" });
        // Three messages go in but only two replies come back, because the notification has no id
        // and gets no answer.
        Assert.Equal(2, replies.Count);
        Assert.Equal("2024-11-05", replies[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        // The full server lists 15 tools; the read-only core in the last test lists 8.
        Assert.Equal(15, replies[1].GetProperty("result").GetProperty("tools").GetArrayLength());

        // The sample vault has one file in Cooking and two in Research; the last-modified date is
        // matched only by its shape.
        Assert.Matches(@"^- Cooking: 1 file\(s\), last modified \d{4}-\d\d-\d\d\n- Research: 2 file\(s\)", vault.Tool("list_knowledge_bases").Text);
        // "HOOKS" matches react-hooks.md regardless of case and leaves out old-notes.md; the saved
        // date is the first ten characters of TempVault.Recent.
        Assert.Equal($"- react-hooks.md: React Hooks | https://react.dev/hooks | react.dev | saved {TempVault.Recent[..10]}",
            vault.Tool("list_files", new { kb = "Research", query = "HOOKS" }).Text);
        Assert.Equal(File.ReadAllText(Path.Combine(vault.Root, "Research", "react-hooks.md")),
            vault.Tool("read_file", new { kb = "Research", filename = "react-hooks.md" }).Text);

        var overview = vault.Tool("get_overview").Text;
        Assert.Contains("# Cooking", overview);
        Assert.Contains("- **React Hooks** — Hooks let you use state without writing a class. [react-hooks.md]", overview);
        // get_overview also writes the Research _index.md file to disk.
        Assert.True(File.Exists(Path.Combine(vault.Root, "Research", "_index.md")));

        // Each search hit gives a title heading, the kb/file path, the URL and every matching body
        // line as a quote.
        Assert.Equal("""
            ### Sourdough Bread Basics
            Cooking/sourdough-bread.md
            URL: https://www.bakery.example/sourdough
            > A starter needs feeding with flour and water every day.
            """.ReplaceLineEndings("\n"), vault.Tool("search", new { query = "flour" }).Text);
        // A search with no hits is a normal result, not an error.
        Assert.Equal(("No results for 'quantum'.", false), vault.Tool("search", new { query = "quantum" }));
    }

    [Fact]
    public void OrganiseToolsMoveEditDeleteAndKeepRelationsInStep()
    {
        using var vault = TempVault.Sample();
        vault.Manager.AddRelation("Research/react-hooks.md", "Cooking/sourdough-bread.md", "Both need patience");

        // Baking is not in the sample vault, so this move also creates the target base; the
        // relation's target then follows the page, and both indexes are rebuilt.
        Assert.False(vault.Tool("move_file", new { from_kb = "Cooking", filename = "sourdough-bread.md", to_kb = "Baking" }).IsError);
        Assert.Equal("- → Baking/sourdough-bread.md: Both need patience",
            vault.Tool("get_relations", new { kb = "Research", filename = "react-hooks.md" }).Text);
        Assert.Contains("[sourdough-bread.md]", File.ReadAllText(Path.Combine(vault.Root, "Baking", "_index.md")));
        Assert.DoesNotContain("sourdough", File.ReadAllText(Path.Combine(vault.Root, "Cooking", "_index.md")));
        // Baking already holds sourdough-bread.md, so moving a same-named page from Research into
        // it must fail, as must moving a file that does not exist.
        vault.Page("Research", "sourdough-bread.md", "another");
        Assert.True(vault.Tool("move_file", new { from_kb = "Research", filename = "sourdough-bread.md", to_kb = "Baking" }).IsError);
        Assert.True(vault.Tool("move_file", new { from_kb = "Cooking", filename = "gone.md", to_kb = "Baking" }).IsError);

        // edit_file replaces the page body, and the Baking index shows the new text at once.
        Assert.False(vault.Tool("edit_file", new { kb = "Baking", filename = "sourdough-bread.md", content = "Rye bread needs a long and slow fermentation." }).IsError);
        Assert.Contains("Rye bread needs", File.ReadAllText(Path.Combine(vault.Root, "Baking", "_index.md")));
        // edit_file refuses the index file and refuses a page that does not exist yet, so it
        // cannot create pages.
        Assert.True(vault.Tool("edit_file", new { kb = "Baking", filename = "_index.md", content = "x" }).IsError);
        Assert.True(vault.Tool("edit_file", new { kb = "Baking", filename = "new.md", content = "x" }).IsError);

        Assert.True(vault.Tool("delete_file", new { kb = "Baking", filename = "_index.md" }).IsError);
        // Deleting the page also drops the only relation, which pointed at it, and with it the
        // Relations section of the Research index.
        Assert.False(vault.Tool("delete_file", new { kb = "Baking", filename = "sourdough-bread.md" }).IsError);
        Assert.Empty(vault.Manager.ReadRelations());
        Assert.DoesNotContain("Relations", vault.Manager.ReadIndex("Research"));

        // Research still holds old-notes.md, react-hooks.md and the sourdough-bread.md added
        // above, hence 3; Baking is empty after the delete, so it can be removed.
        Assert.Equal(("Error: Knowledge base 'Research' still holds 3 file(s); move or delete them first.", true),
            vault.Tool("delete_kb", new { name = "Research" }));
        Assert.False(vault.Tool("delete_kb", new { name = "Baking" }).IsError);
        Assert.False(Directory.Exists(Path.Combine(vault.Root, "Baking")));
    }

    [Fact]
    public void SynthesisToolsWriteTopicsAndRelations()
    {
        using var vault = TempVault.Sample();

        Assert.Equal(("Error: Synthesis takes 2 to 8 files, not 1.", true),
            vault.Tool("synthesize", new { kb = "Research", filenames = new[] { "old-notes.md" }, topic = "React" }));
        // The synthesis text gives each file raw, frontmatter included, under a "=== name ==="
        // header, and names minibase_write_topic as the follow-up tool.
        var synthesis = vault.Tool("synthesize", new { kb = "Research", filenames = new[] { "old-notes.md", "react-hooks.md" }, topic = "React" }).Text;
        Assert.Contains("=== react-hooks.md ===\n---\ntitle: \"React Hooks\"", synthesis);
        Assert.Contains("=== old-notes.md ===", synthesis);
        Assert.Contains("minibase_write_topic", synthesis);

        // The topic "React: \"State\"" becomes topic-react-state.md: lower case, punctuation
        // dropped, space turned into a hyphen. The second write overwrites the same file while the
        // title keeps its quotes.
        Assert.Equal("Topic page written: Research/topic-react-state.md",
            vault.Tool("write_topic", new { kb = "Research", topic = "React: \"State\"", content = "First draft." }).Text);
        vault.Tool("write_topic", new { kb = "Research", topic = "React: \"State\"", content = "Second draft." });
        var topic = vault.Tool("read_file", new { kb = "Research", filename = "topic-react-state.md" }).Text;
        Assert.Equal(("React: \"State\"", "topic"), (Frontmatter.Parse(topic).Title, Frontmatter.Parse(topic).Template));
        Assert.EndsWith("Second draft.", topic);
        Assert.Matches(@"^- topic-react-state\.md: React: ""State"" \(\d{4}-\d\d-\d\d\)$", vault.Tool("list_topics", new { kb = "Research" }).Text);
        Assert.Equal("No topic pages in 'Cooking'.", vault.Tool("list_topics", new { kb = "Cooking" }).Text);

        // Adding the same pair twice keeps one relation, carrying the newer reason. Both ends must
        // be full kb/file paths to existing pages, or the call errors.
        vault.Tool("add_relation", new { from = "Research/old-notes.md", to = "Research/react-hooks.md", reason = "Same library" });
        vault.Tool("add_relation", new { from = "Research/old-notes.md", to = "Research/react-hooks.md", reason = "Older and newer view" });
        Assert.True(vault.Tool("add_relation", new { from = "Research/old-notes.md", to = "Cooking/none.md", reason = "x" }).IsError);
        Assert.True(vault.Tool("add_relation", new { from = "old-notes.md", to = "Research/react-hooks.md", reason = "x" }).IsError);
        // get_relations marks an incoming relation with ← and an outgoing one with →.
        Assert.Equal("- ← Research/old-notes.md: Older and newer view",
            vault.Tool("get_relations", new { kb = "Research", filename = "react-hooks.md" }).Text);
        Assert.Equal("- → Research/react-hooks.md: Older and newer view",
            vault.Tool("get_relations", new { kb = "Research", filename = "old-notes.md" }).Text);
    }

    [Fact]
    public void LintReportsEachKindOfFinding()
    {
        using var vault = TempVault.Sample().Page("Research", "effects.md", "Effects run after rendering has finished.\n");
        Directory.CreateDirectory(Path.Combine(vault.Root, "Empty"));
        vault.Manager.AddRelation("Research/old-notes.md", "Research/react-hooks.md", "a");
        vault.Manager.AddRelation("Research/effects.md", "Research/react-hooks.md", "b");

        var report = vault.Tool("lint").Text;

        // old-notes.md in the sample vault carries the same URL as react-hooks.md.
        Assert.Contains("## Duplicate URLs\n- https://react.dev/hooks: Research/old-notes.md, Research/react-hooks.md\n", report);
        // sourdough-bread.md is the only page with no relation, so it is the only orphan.
        Assert.Contains("## Orphan pages\n- Cooking/sourdough-bread.md\n\n", report);
        Assert.Contains("## Stale pages\n- Research/old-notes.md (saved 2020-01-01)\n\n", report);
        Assert.Contains("## Empty knowledge bases\n- Empty\n", report);
        // effects.md, react-hooks.md and old-notes.md are linked through react-hooks.md and have
        // no topic page, so they are reported together.
        Assert.Contains("## Synthesis opportunities\n- Research/effects.md, Research/react-hooks.md, Research/old-notes.md", report);

        vault.Manager.WriteTopic("Research", "Hooks", "The synthesis.");
        vault.Manager.AddRelation("Research/topic-hooks.md", "Research/effects.md", "c");
        // Once a topic page exists and is related to effects.md, the report ends with "None
        // found."
        Assert.EndsWith("## Synthesis opportunities\nNone found.", vault.Tool("lint").Text);
    }

    [Fact]
    public void BadCallsGiveErrorResults()
    {
        using var vault = TempVault.Sample();

        Assert.Equal(("Error: Missing required argument: filename", true), vault.Tool("read_file", new { kb = "Research" }));
        // The short name "nope" is reported as minibase_nope.
        Assert.Equal(("Error: Unknown tool: minibase_nope", true), vault.Tool("nope"));
        Assert.Equal(("Error: Knowledge base 'Nope' not found.", true), vault.Tool("list_files", new { kb = "Nope" }));
        Assert.Equal(("Error: File 'gone.md' not found in knowledge base 'Research'.", true), vault.Tool("read_file", new { kb = "Research", filename = "gone.md" }));
    }

    [Fact]
    public void ReadOnlyCoreListsReadToolsAndRefusesWriteTools()
    {
        using var vault = TempVault.Sample();
        // The core is built with McpPermission.ReadOnly and called directly through Handle,
        // without a server.
        var core = new McpCore(vault.Manager, McpPermission.ReadOnly);

        Assert.Equal(8, core.ToolDefinitions().Count);
        var reply = System.Text.Json.JsonDocument.Parse(core.Handle(System.Text.Json.JsonSerializer.Serialize(
            TempVault.Call("delete_file", new { kb = "Cooking", filename = "sourdough-bread.md" })))!).RootElement;
        // The write tool is refused as an error result, and the page is still on disk afterwards.
        Assert.Equal(("Tool 'minibase_delete_file' is not available on this connector (read-only).", true), TempVault.Result(reply));
        Assert.True(File.Exists(Path.Combine(vault.Root, "Cooking", "sourdough-bread.md")));
    }
}
