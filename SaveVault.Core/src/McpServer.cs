namespace SaveVault.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

public sealed class McpServer
{
    private readonly SaveFileManager fileManager;
    private readonly McpCore core;
    private readonly McpToolExecutor executor;
    private readonly int httpPort;
    private bool useHttpProxy;

    /// <summary>
    /// The port defaults to 7421 and is used both for probing and for forwarding. The core is built
    /// with full permission, and the event callback is passed through to it.
    /// </summary>
    public McpServer(SaveFileManager fileManager, string appVersion = "0.0.0", Action<string, IReadOnlyDictionary<string, object?>>? trackEvent = null, int httpPort = 7421)
    {
        this.fileManager = fileManager;
        this.httpPort = httpPort;
        executor = new McpToolExecutor(fileManager);
        core = new McpCore(fileManager, McpPermission.Full, appVersion, trackEvent);
    }

    /// <summary>
    /// Stays false until Run has run detection. Once set to true, it is never reset.
    /// </summary>
    public bool UseHttpProxyForTesting => useHttpProxy;

    public void Run() => Run(Console.In, Console.Out);

    public void Run(TextReader input, TextWriter output)
    {
        // Detection runs before any request is read, so the first request already sees the chosen
        // mode.
        DetectProxyMode();

        string? line;
        while ((line = input.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var response = core.Handle(line, useHttpProxy ? CallToolViaHttp : null);
            if (!string.IsNullOrEmpty(response))
            {
                output.WriteLine(response);
                // Flushing after each response lets the client receive it at once rather than when
                // the buffer fills.
                output.Flush();
            }
        }
    }

    private void DetectProxyMode()
    {
        // If we already have data sources locally, we're fine
        if (fileManager.ListKnowledgeBases().Count > 0) return;

        // Try HTTP 
        var pingJson = HttpGet("/ping");
        // A failure at any probe step simply returns, leaving proxy mode off.
        if (pingJson == null) return;
        try
        {
            using var ping = JsonDocument.Parse(pingJson);
            if (!ping.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return;
        }
        catch { return; }

        // Check if HTTP has data sources
        var kbsJson = HttpGet("/kbs");
        if (kbsJson == null) return;
        try
        {
            using var kbs = JsonDocument.Parse(kbsJson);
            if (kbs.RootElement.ValueKind != JsonValueKind.Array || kbs.RootElement.GetArrayLength() == 0) return;
        }
        catch { return; }

        // HTTP server is running with data sources — use proxy
        useHttpProxy = true;
        // Written to stderr because stdout carries protocol responses.
        Console.Error.WriteLine("Save MCP: using HTTP proxy (direct filesystem access unavailable)");
    }

    // Execute a tool via the running Beltero Vault HTTP server
    private Dictionary<string, object?> CallToolViaHttp(JsonElement paramsElement)
    {
        try
        {
            // Only a string name and the arguments value are forwarded, and other params fields
            // are dropped. A non-object params sends the empty object {}.
            var args = new Dictionary<string, object?>();
            if (paramsElement.ValueKind == JsonValueKind.Object)
            {
                if (paramsElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                    args["name"] = n.GetString();
                if (paramsElement.TryGetProperty("arguments", out var a))
                    args["arguments"] = JsonSerializer.Deserialize<JsonElement>(a.GetRawText());
            }
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(args));
            var response = HttpPost("/mcp-tool", body);
            // Null covers an unreachable server, a timeout and any non-success status.
            if (response == null)
                return McpToolExecutor.ToolResult("Error: Failed to reach Beltero Vault HTTP server. Is Beltero Vault running?", true);
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(response)
                   ?? McpToolExecutor.ToolResult("Error: Empty response from HTTP proxy.", true);
        }
        catch (Exception ex)
        {
            return McpToolExecutor.ToolResult($"Error: HTTP proxy failed — {ex.Message}", true);
        }
    }

    private string? HttpGet(string path)
    {
        try
        {
            // Each call creates its own client and blocks synchronously. The short 5-second
            // timeout keeps startup probing quick when no server is listening.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var resp = client.GetAsync($"http://127.0.0.1:{httpPort}{path}").GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch { return null; }
    }

    private string? HttpPost(string path, byte[] body)
    {
        try
        {
            // Tool calls get a longer 30-second timeout than the probes.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            var resp = client.PostAsync($"http://127.0.0.1:{httpPort}{path}", content).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch { return null; }
    }
}
