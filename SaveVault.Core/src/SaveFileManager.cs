using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SaveVault.Core;

public sealed record KnowledgeBase(string Name, int FileCount, DateTimeOffset LastModified);

public sealed record VaultPage(string Kb, string Filename, FileMeta Meta, string Content);

public sealed record Relation(string From, string To, string Reason);

/// <summary>
/// The vault on disk: a folder per knowledge base under the root, markdown pages in each, a
/// compiled _index.md per knowledge base and the relations in _relations.json at the root.
/// Names starting with '_' are system files; folders starting with '.' or '_' are not knowledge
/// bases.
/// </summary>
public sealed partial class SaveFileManager
{
    public const string DefaultKnowledgeBase = "General";
    private const string IndexFile = "_index.md";
    private const string RelationsFile = "_relations.json";

    private static readonly JsonSerializerOptions RelationsJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public SaveFileManager()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolderOption.DoNotVerify), "Save Vault"))
    {
    }

    public SaveFileManager(string root)
    {
        RootPath = root;
    }

    public string RootPath { get; }

    [GeneratedRegex(@"[^\p{L}\p{Nd}]+", RegexOptions.CultureInvariant)]
    private static partial Regex SlugSeparatorRegex();

    public List<KnowledgeBase> ListKnowledgeBases()
    {
        if (!Directory.Exists(RootPath)) return [];
        return Directory.EnumerateDirectories(RootPath)
            .Select(Path.GetFileName)
            .Where(name => name is not null && !name.StartsWith('.') && !name.StartsWith('_'))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(name =>
            {
                var dir = Path.Combine(RootPath, name!);
                var pages = PagePaths(dir).ToList();
                DateTimeOffset modified = pages.Count == 0
                    ? Directory.GetLastWriteTime(dir)
                    : pages.Max(File.GetLastWriteTime);
                return new KnowledgeBase(name!, pages.Count, modified);
            })
            .ToList();
    }

    public List<VaultPage> ListFiles(string kb)
    {
        var dir = KbPath(kb);
        return PagePaths(dir)
            .Select(path =>
            {
                var filename = Path.GetFileName(path);
                var content = File.ReadAllText(path);
                return new VaultPage(kb, filename, FileMetaReader.Derive(filename, content, path), content);
            })
            .ToList();
    }

    public string ReadFile(string kb, string filename) => File.ReadAllText(ExistingFilePath(kb, filename));

    public string? ReadIndex(string kb)
    {
        var path = Path.Combine(RootPath, PlainName(kb), IndexFile);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// One result per page whose title, URL, domain or body holds the query, ignoring case; the
    /// matching lines are the body lines that hold it. A null kb searches every knowledge base.
    /// </summary>
    public List<SearchResult> Search(string query, string? kb = null)
    {
        IEnumerable<string> kbs = kb is null ? ListKnowledgeBases().Select(k => k.Name) : [KbName(kb)];
        var results = new List<SearchResult>();
        foreach (var page in kbs.SelectMany(ListFiles))
        {
            var lines = Frontmatter.StripFrontmatter(page.Content).Split('\n')
                .Select(l => l.TrimEnd('\r'))
                .Where(l => l.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var meta = page.Meta;
            if (lines.Count > 0
                || meta.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || meta.Url.Contains(query, StringComparison.OrdinalIgnoreCase)
                || meta.Domain.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new SearchResult(page.Kb, page.Filename, meta.Title, meta.Url, meta.Domain, lines));
            }
        }
        return results;
    }

    public void EnsureDefaultKnowledgeBase()
    {
        Directory.CreateDirectory(RootPath);
        if (ListKnowledgeBases().Count > 0) return;
        Directory.CreateDirectory(Path.Combine(RootPath, DefaultKnowledgeBase));
        RebuildIndex(DefaultKnowledgeBase);
    }

    /// <summary>
    /// Writes the compiled index of a knowledge base to its _index.md and returns it: pages grouped
    /// by source with one-line summaries, each line ending with the page's bracketed filename, then
    /// the relations that touch the knowledge base.
    /// </summary>
    public string RebuildIndex(string kb)
    {
        var dir = KbPath(kb);
        var sb = new StringBuilder($"# {kb}\n");
        var groups = ListFiles(kb)
            .GroupBy(p => p.Meta.Template == "topic" ? "Topics" : p.Meta.Domain.Length > 0 ? p.Meta.Domain : "Other")
            .OrderBy(g => g.Key == "Topics" ? 0 : g.Key == "Other" ? 2 : 1)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            sb.Append($"\n## {group.Key}\n\n");
            foreach (var page in group.OrderBy(p => p.Meta.Title, StringComparer.OrdinalIgnoreCase))
            {
                var summary = Frontmatter.ExtractSummary(page.Content);
                sb.Append($"- **{page.Meta.Title}**{(summary is null ? "" : " — " + summary)} [{page.Filename}]\n");
            }
        }

        var relations = ReadRelations()
            .Where(r => r.From.StartsWith(kb + "/", StringComparison.Ordinal) || r.To.StartsWith(kb + "/", StringComparison.Ordinal))
            .ToList();
        if (relations.Count > 0)
        {
            sb.Append("\n## Relations\n\n");
            foreach (var r in relations) sb.Append($"- {r.From} → {r.To}: {r.Reason.Replace('[', '(').Replace(']', ')')}\n");
        }

        var text = sb.ToString();
        File.WriteAllText(Path.Combine(dir, IndexFile), text);
        return text;
    }

    /// <summary>
    /// Writes the topic page topic-&lt;slug&gt;.md, replacing an earlier page of the same topic,
    /// and returns its filename.
    /// </summary>
    public string WriteTopic(string kb, string topic, string content)
    {
        var dir = KbPath(kb);
        var slug = SlugSeparatorRegex().Replace(topic.ToLowerInvariant(), "-").Trim('-');
        var filename = $"topic-{slug}.md";
        var savedAt = FileMetaReader.IsoDate(DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(dir, filename),
            Frontmatter.Generate(content, new FileMeta(topic, "", "", "topic", savedAt)));
        RebuildIndex(kb);
        return filename;
    }

    public void EditFile(string kb, string filename, string content)
    {
        File.WriteAllText(ExistingFilePath(kb, NotSystemFile(filename)), content);
        RebuildIndex(kb);
    }

    public void DeleteFile(string kb, string filename)
    {
        File.Delete(ExistingFilePath(kb, NotSystemFile(filename)));
        var page = $"{kb}/{filename}";
        UpdateRelations(relations => relations.Where(r => r.From != page && r.To != page), kb);
    }

    /// <summary>
    /// Moves a page to another knowledge base, created when missing; its relations follow it.
    /// </summary>
    public void MoveFile(string fromKb, string filename, string toKb)
    {
        var source = ExistingFilePath(fromKb, filename);
        var targetDir = Path.Combine(RootPath, PlainName(toKb));
        var target = Path.Combine(targetDir, filename);
        if (File.Exists(target))
            throw new IOException($"'{filename}' already exists in knowledge base '{toKb}'.");
        Directory.CreateDirectory(targetDir);
        File.Move(source, target);

        string from = $"{fromKb}/{filename}", to = $"{toKb}/{filename}";
        UpdateRelations(relations => relations
            .Select(r => r with { From = r.From == from ? to : r.From, To = r.To == from ? to : r.To }), fromKb, toKb);
    }

    /// <summary>
    /// Removes a knowledge base that holds no page (system files don't count); otherwise refuses,
    /// naming the page count.
    /// </summary>
    public void DeleteKnowledgeBase(string name)
    {
        var dir = KbPath(name);
        var count = PagePaths(dir).Count();
        if (count > 0)
            throw new IOException($"Knowledge base '{name}' still holds {count} file(s); move or delete them first.");
        Directory.Delete(dir, true);
    }

    public List<Relation> ReadRelations()
    {
        var path = Path.Combine(RootPath, RelationsFile);
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<Relation>>(File.ReadAllText(path), RelationsJson) ?? [];
    }

    /// <summary>
    /// Records a relation between two existing pages written "kb/filename.md"; the same pair again
    /// replaces the reason.
    /// </summary>
    public void AddRelation(string from, string to, string reason)
    {
        var fromKb = ExistingPage(from);
        var toKb = ExistingPage(to);
        UpdateRelations(relations => relations
            .Where(r => r.From != from || r.To != to)
            .Append(new Relation(from, to, reason)), fromKb, toKb);
    }

    public List<Relation> RelationsOf(string kb, string filename)
    {
        ExistingFilePath(kb, filename);
        var page = $"{kb}/{filename}";
        return ReadRelations().Where(r => r.From == page || r.To == page).ToList();
    }

    /// <summary>
    /// Writes the changed relations and rebuilds the index of the given knowledge bases and of
    /// every knowledge base a changed relation touches.
    /// </summary>
    private void UpdateRelations(Func<List<Relation>, IEnumerable<Relation>> change, params string[] kbs)
    {
        var old = ReadRelations();
        var relations = change(old).ToList();
        File.WriteAllText(Path.Combine(RootPath, RelationsFile), JsonSerializer.Serialize(relations, RelationsJson));
        var changed = old.Except(relations).Concat(relations.Except(old));
        var touched = kbs.Concat(changed.SelectMany(r => new[] { r.From, r.To }).Select(p => p.Split('/')[0]));
        foreach (var kb in touched.Distinct().Where(kb => Directory.Exists(Path.Combine(RootPath, kb)))) RebuildIndex(kb);
    }

    private string ExistingPage(string page)
    {
        var slash = page.IndexOf('/');
        if (slash < 0) throw new ArgumentException($"'{page}' is not written as 'kb/filename.md'.");
        var kb = page[..slash];
        ExistingFilePath(kb, page[(slash + 1)..]);
        return kb;
    }

    private static IEnumerable<string> PagePaths(string dir) =>
        Directory.EnumerateFiles(dir, "*.md")
            .Where(p => !Path.GetFileName(p).StartsWith('_'))
            .Order(StringComparer.Ordinal);

    private string KbPath(string kb) => Path.Combine(RootPath, KbName(kb));

    private string KbName(string kb)
    {
        if (!Directory.Exists(Path.Combine(RootPath, PlainName(kb))) || kb.StartsWith('.') || kb.StartsWith('_'))
            throw new DirectoryNotFoundException($"Knowledge base '{kb}' not found.");
        return kb;
    }

    private string ExistingFilePath(string kb, string filename)
    {
        var path = Path.Combine(KbPath(kb), PlainName(filename));
        if (!File.Exists(path))
            throw new FileNotFoundException($"File '{filename}' not found in knowledge base '{kb}'.");
        return path;
    }

    private static string NotSystemFile(string filename) => filename.StartsWith('_')
        ? throw new UnauthorizedAccessException($"'{filename}' is a system file and cannot be changed.")
        : filename;

    /// <summary>
    /// Knowledge base and file names come from outside callers, so anything but a plain name is
    /// refused.
    /// </summary>
    private static string PlainName(string name) =>
        name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(['/', '\\']) >= 0
            ? throw new ArgumentException($"'{name}' is not a valid name.")
            : name;
}
