/*
 * Maps a tool name and its JSON arguments to one call on SaveFileManager and turns the outcome
 * into reply text wrapped by ToolResult. Arguments are read inside the chosen switch arm only, so
 * a missing one throws just when its tool runs and is reported as an error result. Read tools
 * format listings, search hits and relations as markdown-style lines; write tools delegate and
 * confirm. Lint reads every page of every knowledge base once and derives all its sections from
 * that snapshot.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SaveVault.Core;

/// <summary>
/// Runs the vault tools that McpCore lists. The file work is done by SaveFileManager; this class
/// reads the arguments and writes the reply text. Every failure, a missing argument or an unknown
/// tool included, comes back as an error result; nothing throws out of CallTool.
/// </summary>
public sealed class McpToolExecutor
{
    private readonly SaveFileManager fileManager;

    public McpToolExecutor(SaveFileManager fileManager)
    {
        this.fileManager = fileManager;
    }

    /// <summary>
    /// Builds the reply shape: a content array holding one text item, plus the isError flag.
    /// HttpServer serializes this dictionary as-is.
    /// </summary>
    public static Dictionary<string, object> ToolResult(string text, bool isError = false) => new()
    {
        ["content"] = new[] { new Dictionary<string, object> { ["type"] = "text", ["text"] = text } },
        ["isError"] = isError,
    };

    public Dictionary<string, object> CallTool(string name, JsonElement arguments)
    {
        try
        {
            // Arguments are evaluated left to right, so the first missing one is the one named.
            // For example, minibase_read_file with no kb fails with "Missing required argument:
            // kb".
            return ToolResult(name switch
            {
                "minibase_list_knowledge_bases" => ListKnowledgeBases(),
                "minibase_list_files" => ListFiles(Arg(arguments, "kb"), OptionalArg(arguments, "query")),
                "minibase_read_file" => fileManager.ReadFile(Arg(arguments, "kb"), Arg(arguments, "filename")),
                "minibase_get_overview" => Overview(OptionalArg(arguments, "kb")),
                "minibase_search" => Search(Arg(arguments, "query"), OptionalArg(arguments, "kb")),
                "minibase_synthesize" => Synthesize(Arg(arguments, "kb"), arguments, Arg(arguments, "topic")),
                "minibase_write_topic" => WriteTopic(Arg(arguments, "kb"), Arg(arguments, "topic"), Arg(arguments, "content")),
                "minibase_add_relation" => AddRelation(Arg(arguments, "from"), Arg(arguments, "to"), Arg(arguments, "reason")),
                "minibase_list_topics" => ListTopics(Arg(arguments, "kb")),
                "minibase_get_relations" => Relations(Arg(arguments, "kb"), Arg(arguments, "filename")),
                "minibase_move_file" => MoveFile(Arg(arguments, "from_kb"), Arg(arguments, "filename"), Arg(arguments, "to_kb")),
                "minibase_edit_file" => EditFile(Arg(arguments, "kb"), Arg(arguments, "filename"), Arg(arguments, "content")),
                "minibase_delete_file" => DeleteFile(Arg(arguments, "kb"), Arg(arguments, "filename")),
                "minibase_delete_kb" => DeleteKnowledgeBase(Arg(arguments, "name")),
                "minibase_lint" => Lint(),
                _ => throw new ArgumentException($"Unknown tool: {name}"),
            });
        }
        catch (Exception ex)
        {
            // Only the message survives; for example, a missing page gives "Error: File 'x.md' not
            // found in knowledge base 'General'."
            return ToolResult($"Error: {ex.Message}", true);
        }
    }

    private static string Arg(JsonElement arguments, string name) =>
        OptionalArg(arguments, name) ?? throw new ArgumentException($"Missing required argument: {name}");

    /// <summary>
    /// A non-object arguments value, a non-string value or an empty string all read as absent. This
    /// means {"kb": ""} fails Arg just as a missing kb does.
    /// </summary>
    private static string? OptionalArg(JsonElement arguments, string name) =>
        arguments.ValueKind == JsonValueKind.Object
        && arguments.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && value.GetString() is { Length: > 0 } text
            ? text
            : null;

    /// <summary>
    /// A SavedAt that doesn't parse is shown as its raw text.
    /// </summary>
    private static string Date(string iso) =>
        FileMetaReader.ParseSavedAt(iso)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? iso;

    private string ListKnowledgeBases()
    {
        var kbs = fileManager.ListKnowledgeBases();
        if (kbs.Count == 0) return "No knowledge bases found.";
        return string.Join('\n', kbs.Select(k =>
            $"- {k.Name}: {k.FileCount} file(s), last modified {k.LastModified.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}"));
    }

    private string ListFiles(string kb, string? query)
    {
        // The query matches only title or domain, case-insensitively, and not URL or body as
        // Search does.
        var files = fileManager.ListFiles(kb)
            .Where(p => query is null
                        || p.Meta.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || p.Meta.Domain.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // For example: "No files in 'General' matching 'rust'."
        if (files.Count == 0) return $"No files in '{kb}'{(query is null ? "" : $" matching '{query}'")}.";
        return string.Join('\n', files.Select(p =>
            $"- {p.Filename}: {p.Meta.Title} | {p.Meta.Url} | {p.Meta.Domain} | saved {Date(p.Meta.SavedAt)}"));
    }

    private string Overview(string? kb)
    {
        // A null kb rebuilds every knowledge base. A named kb goes straight to RebuildIndex, which
        // refuses one that doesn't exist. Either way, each _index.md is rewritten as a side
        // effect.
        var kbs = kb is null ? fileManager.ListKnowledgeBases().Select(k => k.Name).ToList() : [kb];
        if (kbs.Count == 0) return "No knowledge bases found.";
        return string.Join('\n', kbs.Select(fileManager.RebuildIndex));
    }

    private string Search(string query, string? kb)
    {
        var results = fileManager.Search(query, kb);
        if (results.Count == 0) return $"No results for '{query}'.";
        var sb = new StringBuilder();
        foreach (var r in results)
        {
            sb.Append($"### {r.Title}\n{r.Kb}/{r.Filename}\n");
            if (r.Url.Length > 0) sb.Append($"URL: {r.Url}\n");
            // At most three matching lines are shown per hit. A page that matched only on title,
            // URL or domain shows none.
            foreach (var line in r.MatchingLines.Take(3)) sb.Append($"> {line.Trim()}\n");
            sb.Append('\n');
        }
        // Drops the blank line that follows the last hit.
        return sb.ToString().TrimEnd();
    }

    private string Synthesize(string kb, JsonElement arguments, string topic)
    {
        // By now Arg has read kb, so arguments is known to be an object and TryGetProperty can't
        // throw. A null item becomes "", which ReadFile refuses as a name; a number or other
        // non-string item makes GetString throw.
        var filenames = arguments.TryGetProperty("filenames", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(f => f.GetString() ?? "").ToList()
            : throw new ArgumentException("Missing required argument: filenames");
        // Bounds are inclusive. One file fails with "Synthesis takes 2 to 8 files, not 1."
        if (filenames.Count < 2 || filenames.Count > 8)
            throw new ArgumentException($"Synthesis takes 2 to 8 files, not {filenames.Count}.");
        var sb = new StringBuilder($"Synthesis of {filenames.Count} files from '{kb}' on \"{topic}\":\n");
        // Each page is read in full. One missing page aborts the whole synthesis before any text
        // is returned; nothing is written here.
        foreach (var filename in filenames)
            sb.Append($"\n=== {filename} ===\n{fileManager.ReadFile(kb, filename)}\n");
        sb.Append($"\nWrite your synthesis of these pages, then call minibase_write_topic with kb \"{kb}\" and topic \"{topic}\" to save it.");
        return sb.ToString();
    }

    /// <summary>
    /// The filename comes from the slug. For example, topic "Rust Async!" lowercases to "rust
    /// async!", its runs of non-letters and non-digits become "-", and the trimmed result gives
    /// topic-rust-async.md.
    /// </summary>
    private string WriteTopic(string kb, string topic, string content) =>
        $"Topic page written: {kb}/{fileManager.WriteTopic(kb, topic, content)}";

    private string AddRelation(string from, string to, string reason)
    {
        fileManager.AddRelation(from, to, reason);
        return $"Relation added: {from} → {to} ({reason})";
    }

    private string ListTopics(string kb)
    {
        // Topic pages are those whose frontmatter template is "topic", as WriteTopic sets it.
        var topics = fileManager.ListFiles(kb).Where(p => p.Meta.Template == "topic").ToList();
        if (topics.Count == 0) return $"No topic pages in '{kb}'.";
        return string.Join('\n', topics.Select(p => $"- {p.Filename}: {p.Meta.Title} ({Date(p.Meta.SavedAt)})"));
    }

    private string Relations(string kb, string filename)
    {
        // The "kb/filename" key matches the form stored in relations. A page that relates to
        // itself shows as outgoing.
        var page = $"{kb}/{filename}";
        var relations = fileManager.RelationsOf(kb, filename);
        if (relations.Count == 0) return $"No relations for {page}.";
        return string.Join('\n', relations.Select(r =>
            r.From == page ? $"- → {r.To}: {r.Reason}" : $"- ← {r.From}: {r.Reason}"));
    }

    private string MoveFile(string fromKb, string filename, string toKb)
    {
        fileManager.MoveFile(fromKb, filename, toKb);
        return $"Moved {filename} from '{fromKb}' to '{toKb}'.";
    }

    private string EditFile(string kb, string filename, string content)
    {
        fileManager.EditFile(kb, filename, content);
        return $"Updated {kb}/{filename}.";
    }

    private string DeleteFile(string kb, string filename)
    {
        fileManager.DeleteFile(kb, filename);
        return $"Deleted {kb}/{filename}.";
    }

    private string DeleteKnowledgeBase(string name)
    {
        fileManager.DeleteKnowledgeBase(name);
        return $"Deleted knowledge base '{name}'.";
    }

    /// <summary>
    /// The health report: duplicate URLs, orphan pages, stale pages (saved over six months ago),
    /// empty knowledge bases, and groups of three or more related pages with no topic page.
    /// </summary>
    private string Lint()
    {
        var kbs = fileManager.ListKnowledgeBases();
        // Pages are keyed "kb/filename", the form used by relations.
        var pages = kbs.SelectMany(k => fileManager.ListFiles(k.Name))
            .ToDictionary(p => $"{p.Kb}/{p.Filename}");
        // Relations with a missing end are dropped, so they neither save a page from the orphan
        // list nor join clusters.
        var relations = fileManager.ReadRelations()
            .Where(r => pages.ContainsKey(r.From) && pages.ContainsKey(r.To))
            .ToList();
        // AddMonths counts calendar months back from the current UTC time.
        var staleBefore = DateTimeOffset.UtcNow.AddMonths(-6);

        var sb = new StringBuilder("# Vault health report\n");
        // URLs are grouped by exact, case-sensitive text. Pages without a URL, such as topic
        // pages, are skipped.
        Section(sb, "Duplicate URLs", pages.Values
            .Where(p => p.Meta.Url.Length > 0)
            .GroupBy(p => p.Meta.Url)
            .Where(g => g.Count() > 1)
            .Select(g => $"{g.Key}: {string.Join(", ", g.Select(p => $"{p.Kb}/{p.Filename}"))}"));
        Section(sb, "Orphan pages", pages.Keys
            .Where(k => !relations.Any(r => r.From == k || r.To == k)));
        // An unparseable SavedAt gives null, and a lifted comparison with null is false, so such a
        // page is never listed as stale.
        Section(sb, "Stale pages", pages
            .Where(p => FileMetaReader.ParseSavedAt(p.Value.Meta.SavedAt) < staleBefore)
            .Select(p => $"{p.Key} (saved {Date(p.Value.Meta.SavedAt)})"));
        // FileCount excludes '_' files, so a knowledge base holding only _index.md counts as
        // empty.
        Section(sb, "Empty knowledge bases", kbs.Where(k => k.FileCount == 0).Select(k => k.Name));
        // A page with no relations forms a cluster of one, so the size filter removes it. A
        // cluster that already holds a topic page is not listed.
        Section(sb, "Synthesis opportunities", Clusters(pages.Keys, relations)
            .Where(c => c.Count >= 3 && c.All(k => pages[k].Meta.Template != "topic"))
            .Select(c => string.Join(", ", c)));
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The heading is always written, with "None found." when the list is empty.
    /// </summary>
    private static void Section(StringBuilder sb, string title, IEnumerable<string> items)
    {
        var list = items.ToList();
        sb.Append($"\n## {title}\n");
        if (list.Count == 0) sb.Append("None found.\n");
        foreach (var item in list) sb.Append($"- {item}\n");
    }

    /// <summary>
    /// Groups the pages joined by relations, taken in either direction.
    /// </summary>
    private static List<List<string>> Clusters(IEnumerable<string> pages, List<Relation> relations)
    {
        // Breadth-first walk. A page is marked seen when it is queued, so each page lands in
        // exactly one cluster. For example, relations A→B and C→B starting from A give [A, B, C].
        // Each dequeue scans all relations.
        var seen = new HashSet<string>();
        var clusters = new List<List<string>>();
        foreach (var start in pages)
        {
            if (!seen.Add(start)) continue;
            var cluster = new List<string>();
            var queue = new Queue<string>([start]);
            while (queue.TryDequeue(out var page))
            {
                cluster.Add(page);
                foreach (var r in relations)
                {
                    // A self-relation yields the page itself, which is already seen and so is
                    // skipped.
                    var other = r.From == page ? r.To : r.To == page ? r.From : null;
                    if (other is not null && seen.Add(other)) queue.Enqueue(other);
                }
            }
            clusters.Add(cluster);
        }
        return clusters;
    }
}
