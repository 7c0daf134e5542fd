/*
 * Checks that Preferences persist across instances and read a corrupt file as empty. It checks
 * that ChatGPTConfig keeps its identity and regenerates the user id and secret together. It also
 * checks that Analytics posts to a local HttpListener acting as the capture endpoint.
 */
using System.Net;
using System.Text.Json;
using SaveVault.Core;

namespace SaveVault.Tests;

public class SettingsTests
{
    [Fact]
    public void PreferencesSurviveIntoANewInstanceAndABrokenFileReadsAsEmpty()
    {
        using var dir = new TempVault();
        var path = Path.Combine(dir.Root, "settings", "preferences.json");
        var prefs = new Preferences(path);
        prefs.SetString("name", "value");
        prefs.SetBool("flag", true);
        // GetOrSetString stores the factory's value when the key is missing; the second instance
        // returns the stored "made" and ignores "other".
        Assert.Equal("made", prefs.GetOrSetString("made", () => "made"));

        var again = new Preferences(path);
        Assert.Equal(("value", true, false), (again.GetString("name"), again.GetBool("flag", false), again.GetBool("unset", false)));
        Assert.Equal("made", again.GetOrSetString("made", () => "other"));
        Assert.Null(again.GetString("unset"));

        File.WriteAllText(path, "{ not json");
        // A file that is not valid JSON reads as empty instead of throwing.
        Assert.Null(new Preferences(path).GetString("name"));
    }

    [Fact]
    public void ChatGptConfigKeepsItsIdentityAndRegeneratesIdAndSecretTogether()
    {
        using var dir = new TempVault();
        var path = Path.Combine(dir.Root, "preferences.json");
        var config = new ChatGPTConfig(new Preferences(path));
        var (token, userId, secret) = (config.BearerToken, config.UserId, config.AppSecret);
        config.IsEnabled = true;

        var again = new ChatGPTConfig(new Preferences(path));
        Assert.Equal((token, userId, secret, true), (again.BearerToken, again.UserId, again.AppSecret, again.IsEnabled));
        Assert.Equal($"https://{ChatGPTConfig.RelayHost}/u/{userId}/mcp", again.ConnectorURL);

        // Regenerating changes the user id and the app secret but keeps the bearer token.
        again.RegenerateUserId();
        Assert.NotEqual(userId, again.UserId);
        Assert.NotEqual(secret, again.AppSecret);
        Assert.Equal(token, again.BearerToken);
    }

    [Fact]
    public async Task AnalyticsSendsInstalledOnceAndLaunchedEachTimeWithOneDistinctId()
    {
        using var dir = new TempVault();
        var path = Path.Combine(dir.Root, "preferences.json");
        var port = TempVault.FreePort();
        using var host = new HttpListener();
        host.Prefixes.Add($"http://127.0.0.1:{port}/");
        host.Start();

        // Two instances share one preferences file: the first launch sends installed plus launched
        // and the second only launched, so three requests are expected.
        new Analytics(new Preferences(path), "1.0.0", "key", $"http://127.0.0.1:{port}").TrackLaunch();
        new Analytics(new Preferences(path), "1.0.0", "key", $"http://127.0.0.1:{port}").TrackLaunch();

        var events = new List<(string Event, string DistinctId)>();
        while (events.Count < 3)
        {
            // Each request is awaited for at most ten seconds, so a missing event fails the test
            // instead of hanging it.
            var context = await host.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("/capture/", context.Request.Url!.AbsolutePath);
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            events.Add((body.RootElement.GetProperty("event").GetString()!,
                body.RootElement.GetProperty("properties").GetProperty("distinct_id").GetString()!));
            context.Response.Close();
        }

        // Sorted because the order in which requests arrive is not fixed.
        Assert.Equal(["vault_app_installed", "vault_app_launched", "vault_app_launched"], events.Select(e => e.Event).Order());
        Assert.Single(events.Select(e => e.DistinctId).Distinct());
        // Both instances sent the same distinct id, which is kept in the preferences file.
        Assert.Contains(events[0].DistinctId, File.ReadAllText(path));
    }
}
