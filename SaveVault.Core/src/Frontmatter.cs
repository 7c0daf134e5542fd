/*
 * Writes and reads the YAML-like header that opens a note. Generate prefixes the content with five
 * quoted key lines between --- markers, and Parse reads them back with a simple key/value split
 * that undoes Generate's escaping. StripFrontmatter and ExtractSummary work on the body after the
 * header; ExtractSummary picks the first prose line as a short summary. Parsing is line based
 * rather than a full YAML parser.
 */
using System.Text;

namespace SaveVault.Core;

public static class Frontmatter
{
    public static string Generate(string content, FileMeta meta)
    {
        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append($"title: \"{EscapeYaml(meta.Title)}\"\n");
        sb.Append($"url: \"{EscapeYaml(meta.Url)}\"\n");
        sb.Append($"domain: \"{EscapeYaml(meta.Domain)}\"\n");
        // saved_at is written without escaping; the ISO strings from FileMetaReader.IsoDate
        // contain neither quotes nor backslashes.
        sb.Append($"saved_at: \"{meta.SavedAt}\"\n");
        sb.Append($"template: \"{EscapeYaml(meta.Template)}\"\n");
        // The blank line after the closing marker is removed again by the Trim in
        // StripFrontmatter.
        sb.Append("---\n\n");
        sb.Append(content);
        return sb.ToString();
    }

    public static FileMeta Parse(string content)
    {
        if (!(content.StartsWith("---\n", StringComparison.Ordinal)
              || content.StartsWith("---\r\n", StringComparison.Ordinal)))
            return FileMeta.Empty;

        var lines = SplitLines(content);
        var yaml = new List<string>();
        var foundEnd = false;
        for (var i = 1; i < lines.Length; i++)
        {
            // The closing marker must be exactly --- with no trailing spaces; without it, the
            // whole header is treated as absent and Empty is returned.
            if (lines[i] == "---") { foundEnd = true; break; }
            yaml.Add(lines[i]);
        }
        if (!foundEnd) return FileMeta.Empty;

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in yaml)
        {
            // Splits at the first colon only, so a URL value keeps its own colons.
            var colon = raw.IndexOf(':');
            if (colon < 0) continue;
            var key = raw[..colon].Trim();
            var val = raw[(colon + 1)..].Trim();
            // Surrounding quotes are removed and the escapes from EscapeYaml undone.
            if (val.Length >= 2 && val[0] == '"' && val[^1] == '"')
                val = val[1..^1].Replace("\\\"", "\"", StringComparison.Ordinal)
                                .Replace("\\\\", "\\", StringComparison.Ordinal);
            // Unquoted values are stored as written, and a repeated key keeps its last value.
            map[key] = val;
        }

        // Missing keys become empty strings, which Derive treats as absent.
        return new FileMeta(
            Title:    map.GetValueOrDefault("title", ""),
            Url:      map.GetValueOrDefault("url", ""),
            Domain:   map.GetValueOrDefault("domain", ""),
            Template: map.GetValueOrDefault("template", ""),
            SavedAt:  map.GetValueOrDefault("saved_at", ""));
    }

    public static string? ExtractSummary(string content, int maxLength = 120)
    {
        foreach (var raw in SplitLines(StripFrontmatter(content)))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("![", StringComparison.Ordinal))
                continue;
            // Skips horizontal rules such as --- or * * *.
            if (line.Length >= 3 && line.All(c => c == '-' || c == '*' || c == ' '))
                continue;
            if (line.Contains("🔗") || line.Contains("📅") || line.Contains("🐿\uFE0F")
                || line.StartsWith("📄", StringComparison.Ordinal) || line.StartsWith("🎥", StringComparison.Ordinal)
                || line.StartsWith("📹", StringComparison.Ordinal) || line.StartsWith("🐦", StringComparison.Ordinal)
                || line.StartsWith("> 📄", StringComparison.Ordinal) || line.StartsWith("> 🔗", StringComparison.Ordinal)
                || line.StartsWith("> 📅", StringComparison.Ordinal))
                continue;
            // Lines shorter than 20 characters are skipped as too short to serve as a summary.
            if (line.Length < 20)
                continue;
            var clean = line.Replace("**", "", StringComparison.Ordinal)
                            .Replace("__", "", StringComparison.Ordinal);
            // Cuts at the last space within maxLength; for example, maxLength 10 on "hello big
            // world" takes "hello big ", cuts at index 9 and returns "hello big...".
            if (clean.Length > maxLength)
            {
                var truncated = clean[..maxLength];
                var space = truncated.LastIndexOf(' ');
                clean = space >= 0 ? truncated[..space] + "..." : truncated + "...";
            }
            return clean;
        }
        return null;
    }

    public static string StripFrontmatter(string content)
    {
        if (!(content.StartsWith("---\n", StringComparison.Ordinal)
              || content.StartsWith("---\r\n", StringComparison.Ordinal)))
            return content;
        var lines = SplitLines(content);
        for (var i = 1; i < lines.Length; i++)
        {
            if (lines[i] == "---")
                return string.Join('\n', lines.Skip(i + 1)).Trim();
        }
        // With no closing marker, the content is returned unchanged.
        return content;
    }

    private static readonly string[] NewlineSeparators = { "\r\n", "\n", "\r" };

    /// <summary>
    /// CRLF is listed first so it splits as one line break, not two.
    /// </summary>
    private static string[] SplitLines(string s) => s.Split(NewlineSeparators, StringSplitOptions.None);

    private static string EscapeYaml(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("\"", "\\\"", StringComparison.Ordinal);
}
