/*
 * Holds settings in an in-memory JsonObject loaded once at construction and rewrites the whole
 * file on every Set, all under one lock. Getters return null or the fallback when a key is missing
 * or holds another JSON type. GetOrSetString relies on the lock being reentrant: it holds it
 * across GetString and SetString, so two threads can't both create a value for one key.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SaveVault.Core;

/// <summary>
/// The app's saved settings, kept as one JSON object in a file. Each Set writes the file at once;
/// a missing or unreadable file reads as empty.
/// </summary>
public sealed class Preferences
{
    private readonly object gate = new();
    private readonly string path;
    private readonly JsonObject values;

    public Preferences(string? pathOverride = null)
    {
        path = pathOverride ?? DefaultPath;
        values = Load(path);
    }

    /// <summary>
    /// DoNotVerify returns the path without requiring the folder to exist; Set creates it when
    /// writing.
    /// </summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "Save Vault", "preferences.json");

    public string? GetString(string key)
    {
        lock (gate)
            return values[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    public void SetString(string key, string value) => Set(key, JsonValue.Create(value));

    public bool GetBool(string key, bool fallback)
    {
        lock (gate)
            return values[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
    }

    public void SetBool(string key, bool value) => Set(key, JsonValue.Create(value));

    public string GetOrSetString(string key, Func<string> create)
    {
        lock (gate)
        {
            var existing = GetString(key);
            if (existing is not null) return existing;
            var created = create();
            SetString(key, created);
            return created;
        }
    }

    private void Set(string key, JsonNode value)
    {
        lock (gate)
        {
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            // Valid JSON that isn't an object, such as an array, also starts as empty. The next
            // Set then overwrites that file.
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }
}
