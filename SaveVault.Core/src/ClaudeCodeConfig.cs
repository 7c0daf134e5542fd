/*
 * Manages the Claude Code user settings file so that a UserPromptSubmit hook runs this executable
 * with --claude-code-hook. The settings are parsed as JSON that allows comments and trailing
 * commas, edited as a node tree, and written back indented. Other keys survive the rewrite, but
 * comments are lost. Our hook groups are recognised only by that flag appearing in a command
 * string, so WriteConfig can replace an entry that points at a different executable path and
 * RemoveConfig can strip it. Installing or removing the hook also calls the matching SaveSkill
 * method with the vault root.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SaveVault.Core;

public sealed class ClaudeCodeConfig
{
    private static readonly JsonDocumentOptions JsoncOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly string execCommand;
    private readonly string vaultRoot;
    private readonly string settingsPath;

    public ClaudeCodeConfig(string execPath, string vaultRoot, string? settingsPathOverride = null)
    {
        // The path is quoted so that a location containing spaces still forms one argument in the
        // command string.
        execCommand = $"\"{execPath}\" --claude-code-hook";
        this.vaultRoot = vaultRoot;
        settingsPath = settingsPathOverride ?? DefaultSettingsPath;
    }

    public static string DefaultSettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    public string SettingsPath => settingsPath;

    public bool IsConfigured
    {
        get
        {
            try
            {
                var root = ReadSettings();
                if (root?["hooks"] is not JsonObject hooks) return false;
                if (hooks["UserPromptSubmit"] is not JsonArray prompts) return false;
                return prompts.Any(HookGroupContainsSaveVault);
            }
            catch (JsonException)
            {
                // Malformed JSON reads as not configured; file access errors are not caught here
                // and reach the caller.
                return false;
            }
        }
    }

    public void WriteConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // A missing, blank or non-object settings file starts from an empty object; malformed JSON
        // throws out of this method before anything is written.
        var root = ReadSettings() ?? new JsonObject();
        if (root["hooks"] is not JsonObject hooks)
        {
            hooks = new JsonObject();
            root["hooks"] = hooks;
        }
        if (hooks["UserPromptSubmit"] is not JsonArray prompts)
        {
            prompts = new JsonArray();
            hooks["UserPromptSubmit"] = prompts;
        }
        // Existing entries are dropped first so that repeated calls do not stack duplicate hook
        // groups.
        RemoveSaveVaultEntries(prompts);
        // An empty matcher applies the group to every prompt, and the command runs with a timeout
        // of 5.
        prompts.Add(new JsonObject
        {
            ["matcher"] = "",
            ["hooks"] = new JsonArray(new JsonObject
            {
                ["type"] = "command",
                ["command"] = execCommand,
                ["timeout"] = 5
            })
        });
        WriteToFile(root);
        SaveSkill.Install(vaultRoot);
    }

    public void RemoveConfig()
    {
        SaveSkill.Remove(vaultRoot);
        JsonObject? root;
        // A settings file that cannot be parsed is left untouched.
        try { root = ReadSettings(); } catch (JsonException) { return; }
        if (root?["hooks"] is not JsonObject hooks) return;
        if (hooks["UserPromptSubmit"] is not JsonArray prompts) return;
        RemoveSaveVaultEntries(prompts);
        // Emptied containers are pruned so that removal leaves no empty hooks section behind.
        if (prompts.Count == 0) hooks.Remove("UserPromptSubmit");
        if (hooks.Count == 0) root.Remove("hooks");
        WriteToFile(root);
    }

    public static bool ClaudeCodeLooksInstalled()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] candidates = OperatingSystem.IsWindows()
            ? [
                Path.Combine(home, ".claude"),
                Path.Combine(home, "AppData", "Roaming", "npm", "claude.cmd"),
                Path.Combine(home, "AppData", "Local", "Programs", "claude", "claude.exe")
              ]
            : ["/opt/homebrew/bin/claude", "/usr/local/bin/claude", Path.Combine(home, ".claude")];
        // Any one existing path, file or folder, counts as installed; on every platform the
        // .claude folder in the user profile is enough on its own.
        return candidates.Any(p => File.Exists(p) || Directory.Exists(p));
    }

    private static bool HookGroupContainsSaveVault(JsonNode? node)
    {
        if (node is not JsonObject group) return false;
        if (group["hooks"] is not JsonArray hooks) return false;
        return hooks.Any(entry =>
            entry is JsonObject hook
            && hook["command"] is JsonValue val
            && val.TryGetValue<string>(out var cmd)
            && cmd != null
            && cmd.Contains("--claude-code-hook", StringComparison.Ordinal));
    }

    private static void RemoveSaveVaultEntries(JsonArray prompts)
    {
        // Walking backwards keeps the remaining indices valid as items are removed.
        for (int i = prompts.Count - 1; i >= 0; i--)
        {
            if (HookGroupContainsSaveVault(prompts[i])) prompts.RemoveAt(i);
        }
    }

    private JsonObject? ReadSettings()
    {
        if (!File.Exists(settingsPath)) return null;
        var content = File.ReadAllText(settingsPath);
        if (string.IsNullOrWhiteSpace(content)) return null;
        return JsonNode.Parse(content, documentOptions: JsoncOptions) as JsonObject;
    }

    private void WriteToFile(JsonObject root)
    {
        var opts = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(settingsPath, root.ToJsonString(opts));
    }
}
