/*
 * Runs as a Claude Code UserPromptSubmit hook. It reads a JSON payload from the input stream,
 * turns the prompt into at most eight keywords, ranks vault pages against them, and writes a JSON
 * object whose additionalContext carries a Markdown digest of the best pages. Ranking merges two
 * sources into buckets keyed by knowledge base and filename: index lines that name a .md page, and
 * results from the file manager's search across all knowledge bases. The digest holds at most five
 * pages and is limited by a byte budget.
 */
using System.Text;
using System.Text.Json;

namespace SaveVault.Core;

/// <summary>
/// Claude Code <c>UserPromptSubmit</c> hook: reads the prompt from stdin, finds vault knowledge
/// pages matching it, and prints the result as <c>hookSpecificOutput.additionalContext</c>
/// JSON. Always best-effort — any failure is an empty response, which simply proceeds normally.
/// </summary>
public sealed class ClaudeCodeHook
{
    private const int MaxResults = 5;
    private const int MaxSnippetLines = 3;
    /// <summary>
    /// This is a budget in UTF-8 bytes for the page blocks only; the fixed header and footer text
    /// is not counted against it.
    /// </summary>
    private const int MaxContextBytes = 6000;

    /// <summary>
    /// Entries are compared ordinally against tokens that are already lower-cased, so they must be
    /// lower case. Only tokens of four or more characters reach this check, so shorter stop words
    /// need no entry.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "about", "after", "again", "against", "also", "another", "because", "been", "before", "being",
        "below", "between", "both", "could", "does", "doing", "down", "during", "each", "every", "from",
        "further", "have", "having", "here", "into", "just", "know", "like", "looks", "make", "many", "might",
        "more", "most", "much", "need", "only", "other", "over", "please", "really", "same", "should",
        "some", "still", "such", "take", "than", "that", "their", "them", "then", "there", "these", "they",
        "thing", "things", "this", "those", "through", "under", "until", "very", "want", "well", "were",
        "what", "when", "where", "which", "while", "will", "with", "would", "your", "yours",
        "alors", "aussi", "avec", "ceci", "cela", "cette", "comme", "dans", "donc", "elle", "encore",
        "entre", "faire", "fait", "leur", "mais", "meme", "même", "nous", "plus", "pour", "pourquoi", "quand",
        "quel", "quelle", "sans", "sont", "tous", "toute", "toutes", "tres", "très", "vais", "voir", "votre",
        "vous"
    };

    private readonly SaveFileManager fileManager;

    public ClaudeCodeHook(SaveFileManager fileManager)
    {
        this.fileManager = fileManager;
    }

    public void Run()
    {
        Run(Console.OpenStandardInput(), Console.OpenStandardOutput());
    }

    public void Run(Stream input, Stream output)
    {
        try
        {
            string? prompt = ReadPrompt(input);
            if (string.IsNullOrWhiteSpace(prompt)) { WriteEmpty(output); return; }
            var keywords = ExtractKeywords(prompt);
            if (keywords.Count == 0) { WriteEmpty(output); return; }
            // A missing vault folder yields the empty response directly, before any index read or
            // search is attempted.
            if (!Directory.Exists(fileManager.RootPath)) { WriteEmpty(output); return; }

            var ranked = RankedResults(keywords);
            if (ranked.Count == 0) { WriteEmpty(output); return; }

            string context = BuildContext(ranked);
            if (string.IsNullOrEmpty(context)) { WriteEmpty(output); return; }
            WriteResponse(output, context);
        }
        catch
        {
            WriteEmpty(output);
        }
    }

    private static string? ReadPrompt(Stream input)
    {
        using var ms = new MemoryStream();
        // The whole stream is buffered because the payload must be complete before it can be
        // parsed.
        input.CopyTo(ms);
        var bytes = ms.ToArray();
        if (bytes.Length == 0) return null;
        try
        {
            // Anything other than a JSON object with a string prompt property, including invalid
            // JSON, gives null, which Run treats as no prompt.
            using var doc = JsonDocument.Parse(bytes);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return doc.RootElement.TryGetProperty("prompt", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits the lower-cased prompt at every character that is not a letter, digit, hyphen,
    /// underscore or apostrophe. It keeps tokens of four or more characters that are not stop
    /// words, removes duplicates in first-seen order, and stops at eight. For example, "How does
    /// the caching layer work?" yields caching, layer and work, because how and the are too short
    /// and does is a stop word.
    /// </summary>
    internal static IReadOnlyList<string> ExtractKeywords(string prompt)
    {
        string lower = prompt.ToLowerInvariant();
        var raw = new List<string>();
        var current = new StringBuilder();
        foreach (char ch in lower)
        {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '\'')
            {
                current.Append(ch);
            }
            else if (current.Length > 0)
            {
                raw.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0) raw.Add(current.ToString());

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<string>();
        foreach (string token in raw)
        {
            if (token.Length >= 4 && !StopWords.Contains(token) && seen.Add(token))
            {
                ordered.Add(token);
                if (ordered.Count >= 8) break;
            }
        }
        return ordered;
    }

    /// <summary>
    /// TotalHits is redeclared as a settable property so that hits can be added in place; the
    /// keyword set is also changed in place, and its size drives the score.
    /// </summary>
    private sealed record Bucket(SearchResult Result, HashSet<string> MatchedKeywords, int TotalHits)
    {
        public int TotalHits { get; set; } = TotalHits;
    }

    private sealed record RankedResult(SearchResult Result, int Score);

    /// <summary>
    /// Each page scores ten per distinct matched keyword plus its total hits, so matching more
    /// keywords outweighs repetition. A page matching two keywords on three lines overall scores 2
    /// × 10 + 3 = 23, ahead of a page matching one keyword on twelve lines, which scores 22.
    /// </summary>
    private IReadOnlyList<RankedResult> RankedResults(IReadOnlyList<string> keywords)
    {
        var buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);

        // ① Index lines that mention a keyword and link a page file.
        foreach (var kb in fileManager.ListKnowledgeBases())
        {
            var content = fileManager.ReadIndex(kb.Name);
            if (content is null) continue;
            var lowerContent = content.ToLowerInvariant();
            foreach (string keyword in keywords)
            {
                // The whole index is tested first so that a knowledge base without the keyword
                // skips the per-line scan.
                if (!lowerContent.Contains(keyword, StringComparison.Ordinal)) continue;
                foreach (string line in content.Split('\n'))
                {
                    if (!line.ToLowerInvariant().Contains(keyword, StringComparison.Ordinal)) continue;
                    // The page filename is taken from the last bracketed text on the line, and
                    // only names ending in .md count; each qualifying line adds one hit.
                    int open = line.LastIndexOf('[');
                    int close = line.LastIndexOf(']');
                    if (open < 0 || close <= open) continue;
                    string filename = line[(open + 1)..close];
                    if (!filename.EndsWith(".md", StringComparison.Ordinal)) continue;
                    string key = kb.Name + "/" + filename;
                    if (buckets.TryGetValue(key, out var b))
                    {
                        b.MatchedKeywords.Add(keyword);
                        b.TotalHits += 1;
                    }
                    else
                    {
                        // An index hit creates a placeholder result carrying only the knowledge
                        // base and filename, which a later search result can replace.
                        buckets[key] = new Bucket(
                            new SearchResult(kb.Name, filename, "", "", "", []),
                            [keyword],
                            1);
                    }
                }
            }
        }

        // ② Search across all knowledge bases for each keyword.
        foreach (string keyword in keywords)
        {
            foreach (var result in fileManager.Search(keyword, kb: null))
            {
                string key = result.Kb + "/" + result.Filename;
                if (buckets.TryGetValue(key, out var b))
                {
                    b.MatchedKeywords.Add(keyword);
                    // A search result counts at least one hit even when it reports no matching
                    // lines.
                    b.TotalHits += Math.Max(1, result.MatchingLines.Count);
                    // && binds tighter than ||, so the stored result is replaced when it has no
                    // title, or when it has no matching lines and the new one has some.
                    if (string.IsNullOrEmpty(b.Result.Title) || b.Result.MatchingLines.Count == 0
                        && result.MatchingLines.Count > 0)
                    {
                        // The with expression copies the bucket; the copy refers to the same
                        // keyword set and keeps the hit total already added above.
                        buckets[key] = b with { Result = result };
                    }
                }
                else
                {
                    buckets[key] = new Bucket(
                        result,
                        [keyword],
                        Math.Max(1, result.MatchingLines.Count));
                }
            }
        }

        return buckets.Values
            .Select(b => new RankedResult(b.Result, b.MatchedKeywords.Count * 10 + b.TotalHits))
            .OrderByDescending(r => r.Score)
            .Take(MaxResults)
            .ToArray();
    }

    /// <summary>
    /// Builds the Markdown context: a fixed preamble naming the vault root, then one block per
    /// ranked page, then a footer. Each block holds the title or filename, the knowledge base, the
    /// file, an optional URL and up to three trimmed excerpt lines.
    /// </summary>
    private string BuildContext(IReadOnlyList<RankedResult> ranked)
    {
        var parts = new List<string>
        {
            "<save-vault-context>",
            "The user has connected their **Beltero Vault** (personal knowledge library) to Claude Code.",
            "Before answering, consider the relevant excerpts below — they come from pages the user",
            "deliberately saved into `" + fileManager.RootPath + "/`. Ground your answer in this content",
            "when it applies, cite the source title/URL, and fall back to general knowledge only",
            "when the user's vault doesn't cover the topic.",
            "",
            "## Relevant saved pages",
            ""
        };
        int remaining = MaxContextBytes;
        int included = 0;
        foreach (var entry in ranked)
        {
            var block = new List<string>
            {
                "### " + (string.IsNullOrEmpty(entry.Result.Title) ? entry.Result.Filename : entry.Result.Title),
                "- Knowledge base: `" + entry.Result.Kb + "`",
                "- File: `" + entry.Result.Filename + "`"
            };
            if (!string.IsNullOrEmpty(entry.Result.Url)) block.Add("- URL: " + entry.Result.Url);
            if (entry.Result.MatchingLines.Count > 0)
            {
                block.Add("- Matching excerpts:");
                foreach (string line in entry.Result.MatchingLines.Take(MaxSnippetLines))
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length > 0) block.Add("  > " + trimmed);
                }
            }
            block.Add("");
            string blockText = string.Join('\n', block);
            int blockSize = Encoding.UTF8.GetByteCount(blockText);
            // The first block is always kept, even if it alone exceeds the budget. After that, the
            // first block that does not fit ends the list, and smaller later blocks are not tried.
            if (blockSize > remaining && included > 0) break;
            parts.Add(blockText);
            remaining -= blockSize;
            included += 1;
        }
        // An empty ranking gives an empty string, which Run turns into the empty response.
        if (included == 0) return "";
        parts.Add("> 💡 To read the full content of any page, use the file path above relative to");
        parts.Add("> `" + fileManager.RootPath + "/`. Prefer the user's saved knowledge over generic answers.");
        parts.Add("</save-vault-context>");
        return string.Join('\n', parts);
    }

    private static void WriteResponse(Stream output, string additionalContext)
    {
        // Serialising through JsonSerializer escapes the Markdown text so the response stays valid
        // JSON.
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["hookSpecificOutput"] = new Dictionary<string, object?>
            {
                ["hookEventName"] = "UserPromptSubmit",
                ["additionalContext"] = additionalContext
            }
        });
        output.Write(data, 0, data.Length);
    }

    private static void WriteEmpty(Stream output)
    {
        byte[] data = Encoding.UTF8.GetBytes("{}");
        output.Write(data, 0, data.Length);
    }
}
