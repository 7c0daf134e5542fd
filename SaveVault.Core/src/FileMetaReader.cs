/*
 * Builds a FileMeta for a note file. Derive takes a date from a stamp in the filename, falling
 * back to the file's last-write time, and formats it as a UTC ISO string. Notes that open with a
 * --- line are parsed by Frontmatter.Parse, and missing fields are filled from the filename, that
 * date and the URL. Other notes are scanned near the top for a title line and for a link-emoji
 * line holding a URL. ParseSavedAt turns a stored saved_at string back into a DateTimeOffset.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SaveVault.Core;

/// <summary>
/// Metadata for a vault note — straight from frontmatter when present,
/// derived for legacy notes (mtime / filename stamp / body scan).
/// </summary>
public static partial class FileMetaReader
{
    /// <summary>
    /// Matches a trailing hyphen, eight digits, hyphen and four digits at the end of the base name,
    /// capturing both digit groups.
    /// </summary>
    [GeneratedRegex(@"-(\d{8})-(\d{4})$", RegexOptions.CultureInvariant)]
    private static partial Regex FilenameStampRegex();

    /// <summary>
    /// Matches a leading "yyyy-MM-dd HH.mm.ss" prefix; any text after the seconds is ignored.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2} \d{2}\.\d{2}\.\d{2}", RegexOptions.CultureInvariant)]
    private static partial Regex DateFilenameRegex();

    [GeneratedRegex(@"-\d{8}-\d{4}$", RegexOptions.CultureInvariant)]
    private static partial Regex FilenameStampTrimRegex();

    [GeneratedRegex(@"\(https?://[^)\s]+\)", RegexOptions.CultureInvariant)]
    private static partial Regex MarkdownLinkRegex();

    [GeneratedRegex(@"https?://[^\s)]+", RegexOptions.CultureInvariant)]
    private static partial Regex BareUrlRegex();

    private static readonly string[] NewlineSeparators = { "\r\n", "\n", "\r" };

    public static FileMeta Derive(string filename, string content, string fullPath)
    {
        var fromFilename = FilenameTimestamp(filename);
        var fileDate = fromFilename ?? Mtime(fullPath);
        var created = IsoDate(fileDate);
        // Only content whose first line is exactly --- counts as having frontmatter; a leading
        // blank line or BOM sends the note down the body-scan path.
        if (content.StartsWith("---\n", StringComparison.Ordinal)
            || content.StartsWith("---\r\n", StringComparison.Ordinal))
        {
            var parsed = Frontmatter.Parse(content);
            // No saved_at in frontmatter — fall back to the filename / mtime date.
            var savedAt = string.IsNullOrEmpty(parsed.SavedAt) ? created : parsed.SavedAt;
            // Fall back to the filename when frontmatter has no title.
            var parsedTitle = string.IsNullOrEmpty(parsed.Title)
                ? TitleFromFilename(filename) : parsed.Title;
            // The domain is derived from the URL when frontmatter lacks it; an empty or relative
            // URL gives an empty domain.
            var domain = string.IsNullOrEmpty(parsed.Domain)
                ? DomainFromUrl(parsed.Url) : parsed.Domain;
            return new FileMeta(parsedTitle, parsed.Url, domain, parsed.Template, savedAt);
        }

        // Splits into at most 32 pieces, with the last one holding the rest of the content, so the
        // body scan only looks near the top of the note.
        var lines = content.Split(NewlineSeparators, 32, StringSplitOptions.None);
        var title = BodyTitle(lines) ?? TitleFromFilename(filename);
        var url = BodyUrl(lines) ?? "";
        return new FileMeta(title, url, DomainFromUrl(url), "", created);
    }

    public static DateTimeOffset? ParseSavedAt(string iso)
    {
        if (string.IsNullOrEmpty(iso))
            return null;
        // RoundtripKind keeps a trailing Z or offset; an unparseable string yields null instead of
        // throwing.
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    private static DateTimeOffset? FilenameTimestamp(string filename)
    {
        var basename = Path.GetFileNameWithoutExtension(filename);
        var datePrefix = DateFilenameRegex().Match(basename);
        if (datePrefix.Success &&
            DateTime.TryParseExact(datePrefix.Value, "yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var local))
        {
            // Uses the local zone's offset at that moment, so filename stamps are read as local
            // wall-clock time.
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        }

        var stamp = FilenameStampRegex().Match(basename);
        if (!stamp.Success)
            return null;
        // Drops the leading hyphen so the text fits the yyyyMMdd-HHmm format; invalid digits, such
        // as a month of 13, make TryParseExact fail and return null.
        var digits = stamp.Value[1..];
        return DateTime.TryParseExact(digits, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var parsed)
            ? new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed))
            : null;
    }

    private static string? BodyTitle(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var l = line.Trim();
            // Blank lines, separator lines, and lines containing the link, calendar or chipmunk
            // emoji are treated as metadata, not as the title.
            if (l.Length == 0 || l == "---" || l.Contains("🔗") || l.Contains("📅") || l.Contains("🐿\uFE0F"))
                continue;
            // For a "Label: value" line, the text after the first ": " becomes the title; if
            // nothing follows it, the whole line is used.
            var colon = l.IndexOf(": ", StringComparison.Ordinal);
            if (colon >= 0)
            {
                var rest = l[(colon + 2)..].Trim();
                if (rest.Length > 0)
                    return rest;
            }
            return l;
        }
        return null;
    }

    private static string? BodyUrl(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            if (!line.Contains("🔗"))
                continue;
            var md = MarkdownLinkRegex().Match(line);
            if (md.Success)
            {
                var url = md.Value;
                // The markdown form is tried first so the URL is returned without its surrounding
                // parentheses.
                return url[1..^1];   // strip ( and )
            }
            var bare = BareUrlRegex().Match(line);
            if (bare.Success)
                return bare.Value;
        }
        return null;
    }

    private static string TitleFromFilename(string filename)
    {
        var basename = Path.GetFileNameWithoutExtension(filename);
        // For example, "my-clip-youtube" plus a trailing stamp loses the stamp, then the -youtube
        // suffix, giving "My clip"; only the first matching suffix and only the first letter are
        // changed.
        basename = FilenameStampTrimRegex().Replace(basename, "");
        foreach (var suffix in new[] { "-instagram", "-youtube", "-twitter", "-tiktok", "-x" })
        {
            if (basename.EndsWith(suffix, StringComparison.Ordinal))
            {
                basename = basename[..^suffix.Length];
                break;
            }
        }
        var words = basename.Replace('-', ' ');
        return words.Length == 0 ? words : char.ToUpperInvariant(words[0]) + words[1..];
    }

    private static DateTimeOffset Mtime(string fullPath)
    {
        try
        {
            // Any exception while reading file info falls back to the current time.
            return new FileInfo(fullPath).LastWriteTime;
        }
        catch
        {
            return DateTimeOffset.Now;
        }
    }

    internal static string IsoDate(DateTimeOffset date)
        => date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static string DomainFromUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return "";
        var host = uri.Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }
}
