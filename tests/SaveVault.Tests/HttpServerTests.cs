/*
 * Starts the local HttpServer on a free port and checks its ping and knowledge-base endpoints. It
 * also checks that an McpServer whose own vault is empty answers tool calls through that running
 * server instead.
 */
using System.Text.Json;
using SaveVault.Core;

namespace SaveVault.Tests;

public class HttpServerTests
{
    [Fact]
    public async Task SmokeLaunchPathCreatesTheDefaultKnowledgeBaseAndServesPingAndKbs()
    {
        using var vault = new TempVault();
        var manager = vault.Manager;
        manager.EnsureDefaultKnowledgeBase();
        var port = TempVault.FreePort();
        using var server = new HttpServer(manager, "1.2.3", port);
        server.Start();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

        Assert.Equal("""{"ok":true,"version":"1.2.3"}""", await http.GetStringAsync("ping"));
        // EnsureDefaultKnowledgeBase on an empty vault makes one empty "General" base, so kbs
        // holds exactly one entry with fileCount 0.
        Assert.Equal("""[{"name":"General","fileCount":0}]""", await http.GetStringAsync("kbs"));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync("other")).StatusCode);
    }

    [Fact]
    public void McpServerOnAnEmptyVaultProxiesToolCallsToTheRunningApp()
    {
        using var filled = TempVault.Sample();
        using var empty = new TempVault();
        var port = TempVault.FreePort();
        using var server = new HttpServer(filled.Manager, "1.2.3", port);
        server.Start();
        // The MCP server gets the empty vault but the port of the server over the filled one; a
        // successful read_file of the sample page proves it answered through HTTP.
        var mcp = new McpServer(empty.Manager, httpPort: port);
        var output = new StringWriter();

        mcp.Run(new StringReader(JsonSerializer.Serialize(TempVault.Call("read_file", new { kb = "Cooking", filename = "sourdough-bread.md" }))), output);

        Assert.True(mcp.UseHttpProxyForTesting);
        var (text, isError) = TempVault.Result(JsonDocument.Parse(output.ToString()).RootElement);
        Assert.False(isError);
        Assert.StartsWith("Sourdough Bread Basics", text);
    }
}
