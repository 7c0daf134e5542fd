/*
 * Registers the app's executable as an MCP server entry in a JSON config file, either under the
 * user's application-data folder or at an override path, and removes that entry again. Each
 * operation reads the whole file through ReadConfig, edits the mcpServers object in memory, and
 * rewrites the whole file through WriteToFile, so other keys and servers in the file are kept.
 * Reading accepts comments and trailing commas, but writing emits plain indented JSON, so any
 * comments in the file are lost on the first write.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SaveVault.Core;

/// <summary>
/// Adds Save Vault to Claude Desktop's MCP config (claude_desktop_config.json).
/// </summary>
public sealed class ClaudeConfig
{
    private readonly string execPath;
    private readonly string configPath;

    /// <summary>
    /// Lets hand-edited configs with comments or trailing commas parse instead of throwing
    /// JsonException.
    /// </summary>
    private static readonly JsonDocumentOptions JsoncOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public ClaudeConfig(string execPath, string? configPathOverride = null)
    {
        this.execPath = execPath;
        configPath = configPathOverride ?? DefaultConfigPath;
    }

    public static string DefaultConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Claude", "claude_desktop_config.json");

    public string ConfigPath => configPath;

    /// <summary>True when Save Vault is registered as a Claude Desktop MCP server.</summary>
    public bool IsConfigured
    {
        get
        {
            try
            {
                // A missing or blank file, a root that is not an object, or an mcpServers value
                // that is not an object all count as not configured.
                if (ReadConfig()?["mcpServers"] is not JsonObject servers)
                    return false;
                return servers.ContainsKey("Beltero");
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    public void WriteConfig()
    {
        // Creates the parent folder so the first write succeeds even when the folder does not
        // exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        // Unlike IsConfigured and RemoveConfig, this does not catch a malformed file, so a
        // JsonException propagates and the file is left untouched.
        var root = ReadConfig() ?? new JsonObject();
        // An mcpServers value that is not an object, such as an array, is replaced by an empty
        // object.
        var servers = root["mcpServers"] as JsonObject;
        if (servers == null)
        {
            servers = new JsonObject();
            root["mcpServers"] = servers;
        }

        // remove old entries ("save" and "Save") before adding new
        servers.Remove("save");
        servers.Remove("Save");

        // Overwrites any existing entry under this key, so repeated calls leave a single entry
        // pointing at the current execPath.
        servers["Beltero"] = new JsonObject
        {
            ["command"] = execPath,
            ["args"]    = new JsonArray("--mcp")
        };

        WriteToFile(root);
    }

    /// <summary>Remove Save Vault from Claude Desktop's MCP config.</summary>
    public void RemoveConfig()
    {
        JsonObject? root;
        try
        {
            root = ReadConfig();
        }
        catch (JsonException)
        {
            // An unparseable file is left as it is rather than rewritten.
            return;
        }

        if (root?["mcpServers"] is not JsonObject servers)
            return;

        servers.Remove("Beltero");
        servers.Remove("Save");
        servers.Remove("save");
        // The file is rewritten even when none of the three keys were present.
        WriteToFile(root);
    }

    private JsonObject? ReadConfig()
    {
        if (!File.Exists(configPath))
            return null;
        var text = File.ReadAllText(configPath);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // JSONC tolerant — comments and trailing commas are accepted.
        return JsonNode.Parse(text, documentOptions: JsoncOptions) as JsonObject;
    }

    private void WriteToFile(JsonObject root)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = root.ToJsonString(options);
        File.WriteAllText(configPath, json);
    }
}
