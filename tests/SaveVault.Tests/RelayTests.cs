/*
 * Runs McpRelayClient against the local relay stub. The client connects to the stub's /connect
 * over a websocket, while a plain HttpClient posts JSON-RPC to /u/{userId}/mcp with the config's
 * bearer token. The stub forwards each post over the socket and returns the client's reply. The
 * test checks that only the read-only tools are listed and that a write tool errors without
 * touching the vault.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SaveVault.Core;

namespace SaveVault.Tests;

public class RelayTests
{
    [Fact]
    public async Task ChatGptConnectorAnswersReadToolsThroughTheRelayAndRefusesWrites()
    {
        using var vault = TempVault.Sample();
        var port = TempVault.FreePort();
        using var relay = new RelayStub.RelayStub(port);
        relay.Start();
        var config = new ChatGPTConfig(new Preferences(Path.Combine(vault.Root, "_prefs", "preferences.json")));
        var events = new List<string>();
        // Each tracked event is recorded as its name followed by its property count.
        using var client = new McpRelayClient(vault.Manager, config, trackEvent: (name, properties) => events.Add($"{name} {properties.Count}"),
            connectUriOverride: new Uri($"ws://127.0.0.1:{port}/connect"));

        client.Enable();
        // Connecting happens after Enable returns, so the status is polled up to 100 times at 50
        // ms intervals, about five seconds.
        for (var i = 0; i < 100 && client.Status != RelayStatus.Connected; i++) await Task.Delay(50);
        Assert.Equal(RelayStatus.Connected, client.Status);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.BearerToken);
        async Task<JsonElement> Post(object request)
        {
            var response = await http.PostAsync($"http://127.0.0.1:{port}/u/{config.UserId}/mcp",
                new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json"));
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        }

        var tools = (await Post(new { jsonrpc = "2.0", id = 1, method = "tools/list" })).GetProperty("result").GetProperty("tools");
        // Both lists are sorted so the comparison ignores tool order.
        Assert.Equal(McpCore.ReadOnlyTools.Order(), tools.EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order());
        var (text, isError) = TempVault.Result(await Post(TempVault.Call("search", new { query = "flour" })));
        Assert.False(isError);
        Assert.Contains("Cooking/sourdough-bread.md\nURL: https://www.bakery.example/sourdough", text);
        Assert.True(TempVault.Result(await Post(TempVault.Call("delete_kb", new { name = "Cooking" }))).IsError);
        Assert.True(Directory.Exists(Path.Combine(vault.Root, "Cooking")));

        client.Disable();
        Assert.Equal(RelayStatus.Offline, client.Status);
        Assert.False(config.IsEnabled);
        // The connected event was sent with zero properties.
        Assert.Contains("vault_chatgpt_relay_connected 0", events);
    }
}
