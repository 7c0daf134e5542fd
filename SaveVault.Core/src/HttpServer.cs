/*
 * Serves a small JSON API on the loopback address. Start begins listening and hands the accept
 * loop to a background task, which starts one more task per request. Handle routes on method and
 * path, serializes the body a route yields, answers 404 when no route matches and 500 when
 * anything throws. Tool calls are parsed from the request body and passed to a McpToolExecutor
 * that shares this server's SaveFileManager. Dispose closes the listener; after that a failed
 * accept returns from the loop.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace SaveVault.Core;

/// <summary>
/// The app's local HTTP server on 127.0.0.1: GET /ping, GET /kbs and POST /mcp-tool, which the
/// MCP server's proxy mode calls when its own vault holds no knowledge base.
/// </summary>
public sealed class HttpServer : IDisposable
{
    private readonly SaveFileManager fileManager;
    private readonly McpToolExecutor executor;
    private readonly string appVersion;
    private readonly HttpListener listener = new();

    public HttpServer(SaveFileManager fileManager, string appVersion, int port = 7421)
    {
        this.fileManager = fileManager;
        this.appVersion = appVersion;
        executor = new McpToolExecutor(fileManager);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        listener.Start();
        // Start is not awaited on the loop, so it returns as soon as the listener is open.
        Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch { return; }
            // Each request runs on its own task, so a slow tool call doesn't hold up the next
            // accept.
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            // Any other method or path falls to null and becomes a 404. The /kbs sequence is lazy
            // and is enumerated only during serialization, inside the try.
            object? body = (request.HttpMethod, request.Url?.AbsolutePath) switch
            {
                ("GET", "/ping") => new Dictionary<string, object> { ["ok"] = true, ["version"] = appVersion },
                ("GET", "/kbs") => fileManager.ListKnowledgeBases()
                    .Select(k => new Dictionary<string, object> { ["name"] = k.Name, ["fileCount"] = k.FileCount }),
                ("POST", "/mcp-tool") => CallTool(request),
                _ => null,
            };
            if (body is null)
            {
                response.StatusCode = 404;
            }
            else
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes);
            }
        }
        catch
        {
            response.StatusCode = 500;
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private Dictionary<string, object> CallTool(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        // A body that isn't valid JSON makes Parse throw, which yields a bare 500. A tool failure
        // instead comes back with the default status and an isError result.
        using var call = JsonDocument.Parse(reader.ReadToEnd());
        var root = call.RootElement;
        // A missing or non-string name becomes "", which the executor reports as an unknown tool.
        var name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "";
        // Without "arguments" a default JsonElement (Undefined) is passed, so every argument reads
        // as absent. The element is valid only until call is disposed, which happens after the
        // executor has returned.
        return executor.CallTool(name, root.TryGetProperty("arguments", out var args) ? args : default);
    }

    public void Dispose()
    {
        try { listener.Close(); } catch { }
    }
}
