// Stand-in for the connector relay (an outside server that can't be reached here),
// for local runs and tests. Listens on 127.0.0.1 only.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace SaveVault.RelayStub;

public sealed class RelayStub : IDisposable
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpListener listener = new();
    private readonly Dictionary<string, Connection> users = new();
    private readonly object gate = new();

    public RelayStub(int port) => listener.Prefixes.Add($"http://127.0.0.1:{port}/");

    public void Start()
    {
        listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose()
    {
        listener.Close();
        lock (gate)
        {
            foreach (var conn in users.Values) conn.Socket.Abort();
            users.Clear();
        }
    }

    public static void Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port)) { Console.Error.WriteLine("usage: RelayStub <port>"); return; }
        using var stub = new RelayStub(port);
        stub.Start();
        Console.WriteLine($"Relay stand-in listening on http://127.0.0.1:{port}/");
        using var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
    }

    private async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; } // listener stopped
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var path = ctx.Request.Url?.AbsolutePath ?? "/";
            var parts = path.Trim('/').Split('/');
            if (ctx.Request.HttpMethod == "GET" && path == "/connect")
                await HandleConnectAsync(ctx);
            else if (ctx.Request.HttpMethod == "POST" && parts is ["u", var user, "mcp"])
                await HandlePostAsync(ctx, Uri.UnescapeDataString(user));
            else
                Respond(ctx, 404);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"relay stub: {ex.GetType().Name}: {ex.Message}");
            try { Respond(ctx, 500); } catch { } // response may already be gone
        }
    }

    private async Task HandleConnectAsync(HttpListenerContext ctx)
    {
        var userId = ctx.Request.Headers["X-Vault-User-ID"];
        var secret = ctx.Request.Headers["X-Vault-App-Secret"];
        var token = ctx.Request.Headers["X-Vault-ChatGPT-Token"];
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(token)) { Respond(ctx, 401); return; }
        if (!ctx.Request.IsWebSocketRequest) { Respond(ctx, 400); return; }

        var wsCtx = await ctx.AcceptWebSocketAsync(null);
        var conn = new Connection(wsCtx.WebSocket, token);
        lock (gate)
        {
            if (users.Remove(userId, out var old)) old.Socket.Abort();
            users[userId] = conn;
        }

        try { await ReceiveLoopAsync(conn); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { } // dropped or replaced
        finally
        {
            lock (gate) { if (users.TryGetValue(userId, out var current) && current == conn) users.Remove(userId); }
            Interlocked.Exchange(ref conn.Pending, null)?.TrySetCanceled();
            conn.Socket.Dispose();
        }
    }

    private static async Task ReceiveLoopAsync(Connection conn)
    {
        var buffer = new byte[8192];
        var message = new MemoryStream();
        while (conn.Socket.State == WebSocketState.Open)
        {
            var result = await conn.Socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await conn.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            // Hand the reply to the waiting POST; replies nobody waits for are dropped.
            Interlocked.Exchange(ref conn.Pending, null)?.TrySetResult(text);
        }
    }

    private async Task HandlePostAsync(HttpListenerContext ctx, string userId)
    {
        // No bearer at all: 401. Bearer given but user not connected: 503 (no token to compare). Wrong token: 401.
        var auth = ctx.Request.Headers["Authorization"];
        Connection? conn;
        lock (gate) users.TryGetValue(userId, out conn);
        if (auth is null || !auth.StartsWith("Bearer ", StringComparison.Ordinal)) { Respond(ctx, 401); return; }
        if (conn is null || conn.Socket.State != WebSocketState.Open) { Respond(ctx, 503); return; }
        if (auth != "Bearer " + conn.Token) { Respond(ctx, 401); return; }

        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await reader.ReadToEndAsync();
        bool isNotification;
        try
        {
            using var doc = JsonDocument.Parse(body);
            isNotification = doc.RootElement.ValueKind == JsonValueKind.Object && !doc.RootElement.TryGetProperty("id", out _);
        }
        catch (JsonException) { Respond(ctx, 400); return; }

        await conn.Gate.WaitAsync(); // one request in flight per user
        try
        {
            var pending = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!isNotification) conn.Pending = pending;
            try { await conn.Socket.SendAsync(Encoding.UTF8.GetBytes(body), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception) when (conn.Socket.State != WebSocketState.Open) { Respond(ctx, 503); return; }
            if (isNotification) { Respond(ctx, 202); return; }

            var finished = await Task.WhenAny(pending.Task, Task.Delay(ReplyTimeout));
            if (finished != pending.Task)
            {
                Interlocked.CompareExchange(ref conn.Pending, null, pending);
                Respond(ctx, 504);
            }
            else if (pending.Task.IsCanceled) Respond(ctx, 503); // socket closed while waiting
            else Respond(ctx, 200, await pending.Task);
        }
        finally { conn.Gate.Release(); }
    }

    private static void Respond(HttpListenerContext ctx, int status, string? json = null)
    {
        ctx.Response.StatusCode = status;
        if (json is not null)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
        }
        ctx.Response.Close();
    }

    private sealed class Connection(WebSocket socket, string token)
    {
        public readonly WebSocket Socket = socket;
        public readonly string Token = token;
        public readonly SemaphoreSlim Gate = new(1, 1);
        public TaskCompletionSource<string>? Pending; // the POST waiting for the next reply, if any
    }
}
