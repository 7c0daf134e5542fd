using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace SaveVault.Core;

/// <summary>
/// Holds a single outbound WebSocket to the Minibase relay so ChatGPT can reach the vault
/// through the Minibase ChatGPT connector (read-only). Holds no user content beyond the
/// single in-flight response.
/// </summary>
public sealed class McpRelayClient : IDisposable
{
    /// <summary>
    /// The event is raised outside the lock, on whatever thread changed the status. That thread may
    /// be the background run loop.
    /// </summary>
    public event EventHandler<(RelayStatus Status, string? Message)>? StatusChanged;

    public RelayStatus Status { get { lock (gate) return status; } }
    public string? StatusMessage { get { lock (gate) return statusMessage; } }

    /// <summary>
    /// The delay index is capped at the last entry. After six failures in a row, every retry waits
    /// 60s. Example: attempts 0,1,2 wait 1s, 2s, 4s, and attempt 9 waits 60s.
    /// </summary>
    private static readonly TimeSpan[] ReconnectDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(16),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
    ];

    // Fail-count reset threshold: once the socket has stayed up at least this long and
    // a message arrives, the link is treated as healthy and the backoff starts over.
    // Short flaps keep ramping so a bad server isn't hammered.
    private static readonly TimeSpan StableUptimeThreshold = TimeSpan.FromSeconds(10);

    private readonly SaveFileManager fileManager;
    private readonly ChatGPTConfig config;
    private readonly McpCore core;
    private readonly Action<string, IReadOnlyDictionary<string, object>>? trackEvent;
    private readonly Uri connectUri;

    private readonly object gate = new();
    /// <summary>
    /// This semaphore serialises sends with the close handshake, because a ClientWebSocket allows
    /// only one pending send at a time.
    /// </summary>
    private readonly SemaphoreSlim socketWriteGate = new(1, 1);
    private ClientWebSocket? socket;
    private CancellationTokenSource? sessionCts;
    private Task? runLoop;
    private int reconnectAttempt;
    private bool enabled;
    private RelayStatus status;
    private string? statusMessage;
    private bool disposed;

    public McpRelayClient(
        SaveFileManager fileManager,
        ChatGPTConfig config,
        string appVersion = "0.0.0",
        Action<string, IReadOnlyDictionary<string, object>>? trackEvent = null,
        Uri? connectUriOverride = null)
    {
        this.fileManager = fileManager;
        this.config = config;
        this.trackEvent = trackEvent;
        // connectUriOverride lets callers point the client at another endpoint.
        this.connectUri = connectUriOverride ?? new Uri("wss://relay.vault-connector.example/connect");
        // The relay path is always read-only, whatever permission the local app uses.
        core = new McpCore(fileManager, McpPermission.ReadOnly, appVersion, trackEvent);
    }

    public void Enable()
    {
        CancellationTokenSource cts;
        lock (gate)
        {
            if (enabled) return;
            enabled = true;
            config.IsEnabled = true;
            // This cancels any earlier session token, so a loop left over from a previous enable
            // stops before the new one starts.
            sessionCts?.Cancel();
            cts = sessionCts = new CancellationTokenSource();
        }
        runLoop = Task.Run(() => RunLoopAsync(cts.Token));
    }

    public void Disable()
    {
        CancellationTokenSource? cts;
        ClientWebSocket? ws;
        lock (gate)
        {
            enabled = false;
            config.IsEnabled = false;
            cts = sessionCts;
            sessionCts = null;
            ws = socket;
            socket = null;
            // The backoff is reset so the next Enable starts again at 1s.
            reconnectAttempt = 0;
        }
        cts?.Cancel();
        if (ws is not null)
        {
            CloseSocketSafely(ws);
            ws.Dispose();
        }
        // This is always reported, even when a session was already ending on its own.
        SetStatus(RelayStatus.Offline, null);
    }

    /// <summary>
    /// Drop the current WebSocket so the run loop reconnects with the current config,
    /// starting the backoff over.
    /// </summary>
    public void Reconnect()
    {
        ClientWebSocket? ws;
        lock (gate)
        {
            if (!enabled) return;
            ws = socket;
            socket = null;
            reconnectAttempt = 0;
        }
        if (ws is not null)
        {
            CloseSocketSafely(ws);
            ws.Dispose();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
        }
        Disable();
        // The wait is bounded so Dispose cannot hang on a loop stuck in a receive. Exceptions from
        // the faulted or cancelled task are swallowed.
        try { runLoop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        socketWriteGate.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            lock (gate)
            {
                if (!enabled) break;
            }

            try
            {
                await RunOneSessionAsync(token).ConfigureAwait(false);
                // A session the server closed or a failed receive ended is offline until the retry.
                SetStatus(RelayStatus.Offline, null);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                trackEvent?.Invoke("vault_chatgpt_relay_disconnected", new Dictionary<string, object>
                {
                    ["reason"] = ex.Message,
                });
                SetStatus(RelayStatus.Error, ex.Message);
            }

            if (token.IsCancellationRequested) break;

            lock (gate)
            {
                if (!enabled) break;
            }

            // reconnectAttempt is also reset from other threads and from inside a session, so it
            // is changed under the lock.
            TimeSpan delay;
            lock (gate) delay = ReconnectDelays[Math.Min(reconnectAttempt++, ReconnectDelays.Length - 1)];
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task RunOneSessionAsync(CancellationToken token)
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("X-Vault-User-ID", config.UserId);
        ws.Options.SetRequestHeader("X-Vault-App-Secret", config.AppSecret);
        ws.Options.SetRequestHeader("X-Vault-ChatGPT-Token", config.BearerToken);

        SetStatus(RelayStatus.Connecting, null);
        try
        {
            await ws.ConnectAsync(connectUri, token).ConfigureAwait(false);
        }
        catch
        {
            ws.Dispose();
            throw;
        }

        // The socket is published only after the connect succeeds, so Reconnect and Disable never
        // close a socket that is half open.
        lock (gate) { socket = ws; }
        SetStatus(RelayStatus.Connected, null);
        trackEvent?.Invoke("vault_chatgpt_relay_connected", new Dictionary<string, object>());

        var sessionStart = DateTimeOffset.UtcNow;
        var resetDone = false;
        var buffer = new byte[65536];
        var messageBuilder = new List<byte>();

        try
        {
            while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                messageBuilder.Clear();
                WebSocketReceiveResult result;
                do
                {
                    try
                    {
                        result = await ws.ReceiveAsync(buffer, token).ConfigureAwait(false);
                    }
                    catch (WebSocketException)
                    {
                        // A receive failure ends the session quietly. The run loop then waits and
                        // retries without reporting Error.
                        return;
                    }

                    if (result.MessageType == WebSocketMessageType.Close)
                        return;

                    // Fragments are collected until EndOfMessage. A single request can be larger
                    // than the 64 KiB buffer.
                    for (var i = 0; i < result.Count; i++) messageBuilder.Add(buffer[i]);
                } while (!result.EndOfMessage);

                // An empty frame does not count as activity, so it cannot reset the backoff.
                if (messageBuilder.Count == 0) continue;

                // Clear backoff after the link has been stable for the full threshold
                // window so a real outage doesn't retain a huge delay forever.
                if (!resetDone && DateTimeOffset.UtcNow - sessionStart >= StableUptimeThreshold)
                {
                    lock (gate) reconnectAttempt = 0;
                    resetDone = true;
                }

                var envelopeText = Encoding.UTF8.GetString(messageBuilder.ToArray());
                var response = core.Handle(envelopeText);
                // Handle returns null for notifications and bad input, and those send nothing
                // back.
                if (string.IsNullOrEmpty(response)) continue;

                var responseBytes = Encoding.UTF8.GetBytes(response);
                await socketWriteGate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    await ws.SendAsync(responseBytes, WebSocketMessageType.Text, endOfMessage: true, token).ConfigureAwait(false);
                }
                catch (WebSocketException)
                {
                    return;
                }
                finally
                {
                    socketWriteGate.Release();
                }

                // Request/response traffic is proof the session is useful — reset the
                // backoff right away instead of waiting for the stability window, so a
                // single hiccup doesn't sit through up to 60s of delay on next reconnect.
                if (!resetDone)
                {
                    lock (gate) reconnectAttempt = 0;
                    resetDone = true;
                }
            }
        }
        finally
        {
            // The field is cleared only if it still points to this socket. Reconnect may already
            // have swapped it out.
            lock (gate)
            {
                if (ReferenceEquals(socket, ws)) socket = null;
            }
            // Abort runs before Dispose so the socket closes even if no close handshake happened.
            try { ws.Abort(); } catch { }
            ws.Dispose();
        }
    }

    private void CloseSocketSafely(ClientWebSocket ws)
    {
        try
        {
            // Wait for any in-flight send, but bail after a timeout rather than
            // hanging the caller.
            if (!socketWriteGate.Wait(TimeSpan.FromSeconds(2))) return;
            try
            {
                try
                {
                    // CloseAsync is only valid in these two states. Any other state skips straight
                    // to disposal.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    {
                        using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, closeCts.Token).GetAwaiter().GetResult();
                    }
                }
                catch (OperationCanceledException) { }
            }
            finally { socketWriteGate.Release(); }
        }
        catch { }
    }

    private void SetStatus(RelayStatus newStatus, string? message)
    {
        lock (gate)
        {
            // Repeated identical states are dropped, so listeners see only real changes.
            if (status == newStatus && statusMessage == message) return;
            status = newStatus;
            statusMessage = message;
        }
        StatusChanged?.Invoke(this, (newStatus, message));
    }
}
