/*
 * Checks that connecting and disconnecting the Claude Desktop and Claude Code integrations edits
 * their settings files in place, and that the Claude Code prompt hook answers with matching vault
 * pages. Each test works in a throwaway TempVault folder. The first two tests write a foreign
 * entry before connecting and then assert that it survives both the write and the removal. The
 * Claude Code test points HOME at the temp folder so the skill file lands there.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SaveVault.Core;

namespace SaveVault.Tests;

public class ConnectionTests
{
    [Fact]
    public void ClaudeDesktopConnectAndDisconnectKeepOtherServers()
    {
        using var dir = new TempVault();
        var path = Path.Combine(dir.Root, "Claude", "claude_desktop_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The trailing comma after mcpServers is not strict JSON; the later JsonNode.Parse calls
        // reject trailing commas by default, so they prove ClaudeConfig accepts this file and
        // writes it back as strict JSON.
        File.WriteAllText(path, """{ "theme": "dark", "mcpServers": { "other": { "command": "x" } }, }""");
        var config = new ClaudeConfig("/apps/Save Vault", path);

        config.WriteConfig();
        Assert.True(config.IsConfigured);
        var servers = JsonNode.Parse(File.ReadAllText(path))!["mcpServers"]!.AsObject();
        Assert.Equal(2, servers.Count);
        // The new server's key is not fixed by the test, so it is picked as the one that is not
        // "other"; the app path is stored unquoted even though it contains a space.
        Assert.Equal("""{"command":"/apps/Save Vault","args":["--mcp"]}""", servers.Single(s => s.Key != "other").Value!.ToJsonString());

        config.RemoveConfig();
        Assert.False(config.IsConfigured);
        // After removal the document must equal the original minus the trailing comma, so the
        // "theme" key and the other server come through untouched.
        Assert.Equal("""{"theme":"dark","mcpServers":{"other":{"command":"x"}}}""", JsonNode.Parse(File.ReadAllText(path))!.ToJsonString());
    }

    [Fact]
    public void ClaudeCodeConnectWritesOneHookGroupAndTheSkillAndDisconnectRemovesThem()
    {
        using var dir = new TempVault();
        var oldHome = Environment.GetEnvironmentVariable("HOME");
        // HOME is process-wide, so the finally block puts the old value back; a null old value
        // unsets it again.
        Environment.SetEnvironmentVariable("HOME", dir.Root);
        try
        {
            var path = Path.Combine(dir.Root, ".claude", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, """{"hooks":{"UserPromptSubmit":[{"hooks":[{"type":"command","command":"other-tool"}]}]}}""");
            var config = new ClaudeCodeConfig("/apps/Save Vault", "/vaults/mine", path);
            var skill = Path.Combine(dir.Root, ".claude", "skills", "save-vault", "SKILL.md");

            config.WriteConfig();
            // The second WriteConfig must not add a second hook group, which the two-element list
            // below checks.
            config.WriteConfig();
            Assert.True(config.IsConfigured);
            var groups = JsonNode.Parse(File.ReadAllText(path))!["hooks"]!["UserPromptSubmit"]!.AsArray();
            // Unlike the Claude Desktop entry, the hook command wraps the app path in quotes
            // because it holds a space.
            Assert.Equal(["other-tool", "\"/apps/Save Vault\" --claude-code-hook"], groups.Select(g => (string)g!["hooks"]![0]!["command"]!));
            Assert.StartsWith("---\nname: save-vault\n", File.ReadAllText(skill));
            Assert.Contains("/vaults/mine", File.ReadAllText(skill));

            config.RemoveConfig();
            Assert.False(config.IsConfigured);
            Assert.Single(JsonNode.Parse(File.ReadAllText(path))!["hooks"]!["UserPromptSubmit"]!.AsArray());
            // Removal deletes the whole save-vault skill folder, not only SKILL.md.
            Assert.False(Directory.Exists(Path.GetDirectoryName(skill)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", oldHome);
        }
    }

    [Fact]
    public void HookGivesContextNamingTheMatchingPageOrAnEmptyObject()
    {
        using var vault = TempVault.Sample();
        vault.Manager.RebuildIndex("Cooking");

        string Run(string prompt)
        {
            var output = new MemoryStream();
            new ClaudeCodeHook(vault.Manager).Run(new MemoryStream(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { prompt }))), output);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        using var reply = JsonDocument.Parse(Run("How often should I feed a sourdough starter?"));
        var context = reply.RootElement.GetProperty("hookSpecificOutput").GetProperty("additionalContext").GetString()!;
        // The context names the page by its title, knowledge base and file, then quotes the
        // matching body line; the unrelated react-hooks.md page must not appear.
        Assert.Contains("### Sourdough Bread Basics\n- Knowledge base: `Cooking`\n- File: `sourdough-bread.md`", context);
        Assert.Contains("> A starter needs feeding with flour and water every day.", context);
        Assert.DoesNotContain("react-hooks.md", context);
        // A prompt that matches no page gives an empty JSON object instead of a hookSpecificOutput
        // block.
        Assert.Equal("{}", Run("Is it ok?"));
    }
}
