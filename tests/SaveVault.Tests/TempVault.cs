using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using SaveVault.Core;

namespace SaveVault.Tests;

/// <summary>
/// A vault in a temporary folder, removed after the test, and the calls that drive it the way the
/// program does.
/// </summary>
public sealed class TempVault : IDisposable
{
    public static readonly string Recent = FileMetaReader.IsoDate(DateTimeOffset.UtcNow.AddDays(-3));

    public string Root { get; } = Directory.CreateTempSubdirectory("savevault-").FullName;

    public SaveFileManager Manager => new(Root);

    /// <summary>
    /// Two knowledge bases: Research with two pages with frontmatter (one of them stale, both on
    /// one URL), Cooking with one page without frontmatter.
    /// </summary>
    public static TempVault Sample() => new TempVault()
        .Page("Research", "react-hooks.md", Frontmatter.Generate(
            "# Hooks\n\nHooks let you use state without writing a class.\nuseEffect syncs a component with outside systems.\n",
            new FileMeta("React Hooks", "https://react.dev/hooks", "react.dev", "article", Recent)))
        .Page("Research", "old-notes.md", Frontmatter.Generate(
            "Older notes about rendering and state, kept for reference.\n",
            new FileMeta("Old Notes", "https://react.dev/hooks", "", "", "2020-01-01T00:00:00Z")))
        .Page("Cooking", "sourdough-bread.md",
            "Sourdough Bread Basics\n🔗 [link](https://www.bakery.example/sourdough)\n\nA starter needs feeding with flour and water every day.\n");

    public TempVault Page(string kb, string filename, string content)
    {
        Directory.CreateDirectory(Path.Combine(Root, kb));
        File.WriteAllText(Path.Combine(Root, kb, filename), content);
        return this;
    }

    /// <summary>
    /// Sends each request as one line through McpServer.Run and returns the reply lines.
    /// </summary>
    public List<JsonElement> Mcp(params object[] requests)
    {
        var input = string.Join('\n', requests.Select(r => JsonSerializer.Serialize(r)));
        var output = new StringWriter();
        new McpServer(Manager, httpPort: FreePort()).Run(new StringReader(input), output);
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }

    /// <summary>A tools/call through McpServer.Run: the result text and its error flag.</summary>
    public (string Text, bool IsError) Tool(string name, object? arguments = null) =>
        Result(Mcp(Call(name, arguments ?? new { }))[0]);

    public static object Call(string name, object arguments) =>
        new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = "minibase_" + name, arguments } };

    public static (string Text, bool IsError) Result(JsonElement reply)
    {
        var result = reply.GetProperty("result");
        return (result.GetProperty("content")[0].GetProperty("text").GetString()!, result.GetProperty("isError").GetBoolean());
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
