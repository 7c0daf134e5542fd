/*
 * Answers JSON-RPC 2.0 request text for a vault connector and returns the serialized response, or
 * null when nothing should be sent back. Handle parses the request, reads its method and id, and
 * dispatches: initialize returns server info and the Instructions text, tools/list returns the
 * tool schemas, and tools/call runs one tool. The tool schemas are built once into the static
 * AllToolDefinitions list by the Tool and Prop helpers. ToolDefinitions and the tools/call branch
 * both filter by the permission given to the constructor, using ReadOnlyTools. A call that passes
 * that check is reported through the optional trackEvent callback, then runs through either a
 * caller-supplied proxy or the McpToolExecutor.
 */
using System.Text.Json;

namespace SaveVault.Core;

public sealed class McpCore
{
    /// <summary>
    /// Tool names allowed under McpPermission.ReadOnly, compared ordinally, so case must match
    /// exactly. The names must match the "name" values in AllToolDefinitions. A tool missing from
    /// this set is hidden from tools/list and refused by tools/call under ReadOnly.
    /// </summary>
    public static readonly IReadOnlySet<string> ReadOnlyTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "minibase_list_knowledge_bases",
        "minibase_list_files",
        "minibase_read_file",
        "minibase_get_overview",
        "minibase_search",
        "minibase_list_topics",
        "minibase_get_relations",
        "minibase_lint",
    };

    /// <summary>
    /// Built in the constructor from the given SaveFileManager; runs every tools/call that has no
    /// proxy.
    /// </summary>
    private readonly McpToolExecutor executor;
    private readonly McpPermission permission;
    private readonly string appVersion;
    /// <summary>
    /// Optional sink for usage events; only invoked for tools/call requests that pass the
    /// permission check.
    /// </summary>
    private readonly Action<string, IReadOnlyDictionary<string, object>>? trackEvent;

    /// <summary>
    /// Defaults to McpPermission.Full, so callers that want the restricted tool set must pass
    /// ReadOnly explicitly.
    /// </summary>
    public McpCore(SaveFileManager fileManager, McpPermission permission = McpPermission.Full, string appVersion = "0.0.0", Action<string, IReadOnlyDictionary<string, object>>? trackEvent = null)
    {
        executor = new McpToolExecutor(fileManager);
        this.permission = permission;
        this.appVersion = appVersion;
        this.trackEvent = trackEvent;
    }

    /// <summary>
    /// Raw string literal whose common indentation, up to the closing quotes, is stripped; sent
    /// verbatim as the "instructions" field of the initialize result.
    /// </summary>
    private const string Instructions = """
        You are connected to Minibase — the user's personal knowledge library. The user has carefully saved web pages, articles, and documents into their Minibase Vault, organized into knowledge bases. This is their curated, personalized knowledge.

        CRITICAL RULE: You MUST check the user's Minibase Vault BEFORE answering ANY question. Do NOT answer from general knowledge first. The user connected Minibase specifically because they want answers grounded in their personal research.

        SEARCH STRATEGY (use this order): 1. Start with `minibase_get_overview` to see a compiled index of what's in the vault — it shows all pages grouped by source with one-line summaries. This is the fastest way to find relevant content. 2. If the overview reveals relevant pages, use `minibase_read_file` to read the full content. 3. Use `minibase_search` for keyword-specific queries when the overview isn't enough. Try multiple queries with different keywords if the first returns no results.

        When relevant saved content is found: - Ground your answer primarily in their saved knowledge - Cite sources by title and URL - Supplement with general knowledge only when their saved content doesn't fully cover the topic - Use `minibase_get_relations` to explore connections between pages and discover related content

        When no relevant content is found after checking: - Answer from general knowledge - Briefly mention you checked their Minibase Vault and didn't find related content

        The user's Minibase Vault is their competitive advantage — treat it as the primary source of truth.
        """;

    /// <summary>
    /// Shared static schema list, one dictionary per tool with name, description and inputSchema.
    /// Under Full permission this same instance is returned by ToolDefinitions, so its dictionaries
    /// must not be mutated by callers.
    /// </summary>
    public static readonly IReadOnlyList<Dictionary<string, object>> AllToolDefinitions =
    [
        Tool("minibase_list_knowledge_bases",
             "List all knowledge bases in the user's Minibase Vault with their file counts and last modified dates. The Minibase Vault is the user's personal knowledge library — they saved web pages here specifically so you would check them."),

        Tool("minibase_list_files",
             "List all saved markdown files in a knowledge base, with title, URL, domain, and date. Use this to browse what the user has saved — filenames contain useful context about topics.",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base name (e.g., 'General')"),
                 ["query"] = Prop("string", "Optional search filter for title/domain"),
             },
             ["kb"]),

        Tool("minibase_read_file",
             "Read the full markdown content of a saved file, including its frontmatter metadata. Use after finding relevant files via search or list_files.",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base name"),
                 ["filename"] = Prop("string", "The markdown filename (e.g., 'react-docs-20260405-1430.md')"),
             },
             ["kb", "filename"]),

        Tool("minibase_get_overview",
             "Get a compiled overview of a knowledge base (or all KBs) showing all saved pages grouped by source with one-line summaries. Call this FIRST to understand what the user has saved — it's faster than searching and gives you the full picture. Each entry includes the filename you can use with minibase_read_file.",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Optional: specific KB name. Omit to get overviews of all KBs."),
             }),

        Tool("minibase_search",
             "IMPORTANT: You MUST call this tool BEFORE answering ANY user question to check if they have saved relevant content. Full-text search across all saved pages in the user's Minibase Vault. Searches titles, URLs, domains, and page content. The user connected Minibase specifically because they want answers grounded in their curated personal knowledge. Try multiple search queries with different keywords if the first returns no results.",
             new Dictionary<string, object>
             {
                 ["query"] = Prop("string", "Search query"),
                 ["kb"] = Prop("string", "Optional: limit search to a specific knowledge base"),
             },
             ["query"]),

        Tool("minibase_synthesize",
             "Read multiple saved files and prepare them for synthesis into a topic page. Returns the content of all requested files so you can synthesize them yourself. After writing your synthesis, call minibase_write_topic to persist it. Use this when you notice related pages that would benefit from a unified synthesis.",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base to read files from"),
                 ["filenames"] = new Dictionary<string, object>
                 {
                     ["type"] = "array",
                     ["items"] = new Dictionary<string, object> { ["type"] = "string" },
                     ["description"] = "List of filenames to read (2-8 files)",
                 },
                 ["topic"] = Prop("string", "Topic name for the synthesis"),
             },
             ["kb", "filenames", "topic"]),

        Tool("minibase_write_topic",
             "Write a synthesized topic page to a knowledge base. Use after reading files with minibase_synthesize and writing your synthesis.",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base to write to"),
                 ["topic"] = Prop("string", "Topic name (used for filename slug)"),
                 ["content"] = Prop("string", "The full markdown content of the topic page"),
             },
             ["kb", "topic", "content"]),

        Tool("minibase_add_relation",
             "Record a connection between two saved pages in the knowledge graph. Call this when you discover that two pages are topically related. The relation will appear in the index and be visible via minibase_get_relations.",
             new Dictionary<string, object>
             {
                 ["from"] = Prop("string", "Source page as 'kb/filename.md'"),
                 ["to"] = Prop("string", "Target page as 'kb/filename.md'"),
                 ["reason"] = Prop("string", "One-sentence explanation of the connection"),
             },
             ["from", "to", "reason"]),

        Tool("minibase_list_topics",
             "List synthesized topic pages in a knowledge base. Topic pages are AI-generated syntheses that combine insights from multiple saved pages into a single compounding document.",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base name"),
             },
             ["kb"]),

        Tool("minibase_get_relations",
             "Get pages related to a specific saved file. Returns topically connected pages with reasons for the connection. Use this to explore how saved knowledge connects — e.g. to find complementary sources, trace a research thread, or suggest synthesis opportunities.",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base name"),
                 ["filename"] = Prop("string", "The markdown filename to find relations for"),
             },
             ["kb", "filename"]),

        Tool("minibase_move_file",
             "Move a saved file from one knowledge base to another. Creates the destination KB if it doesn't exist. Use this to reorganize the vault by moving pages to more appropriate knowledge bases.",
             new Dictionary<string, object>
             {
                 ["from_kb"] = Prop("string", "Source knowledge base name"),
                 ["filename"] = Prop("string", "The markdown filename to move"),
                 ["to_kb"] = Prop("string", "Destination knowledge base name (created if it doesn't exist)"),
             },
             ["from_kb", "filename", "to_kb"]),

        Tool("minibase_edit_file",
             "Replace the content of an existing saved file. Always use minibase_read_file first to get the current content, modify it, then pass the full updated content here. Cannot edit system files (filenames starting with '_').",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base name"),
                 ["filename"] = Prop("string", "The markdown filename to edit"),
                 ["content"] = Prop("string", "The complete new content for the file (full replacement, not a diff)"),
             },
             ["kb", "filename", "content"]),

        Tool("minibase_delete_file",
             "Delete a saved file from a knowledge base. Use this to remove duplicates or unwanted pages. Cannot delete system files (filenames starting with '_').",
             new Dictionary<string, object>
             {
                 ["kb"] = Prop("string", "Knowledge base name"),
                 ["filename"] = Prop("string", "The markdown filename to delete"),
             },
             ["kb", "filename"]),

        Tool("minibase_delete_kb",
             "Delete an empty knowledge base. Only works if the KB has 0 files — move or delete files first. Use after reorganizing to clean up empty KBs.",
             new Dictionary<string, object>
             {
                 ["name"] = Prop("string", "Name of the knowledge base to delete"),
             },
             ["name"]),

        Tool("minibase_lint",
             "Run a health check on the Minibase Vault. Detects duplicate URLs, orphan pages (no connections to other pages), stale content (older than 6 months), empty knowledge bases, and synthesis opportunities (clusters of 3+ connected pages without a topic page). Returns a report you can present to the user."),
    ];

    /// <summary>
    /// Returns null for text that is not JSON, for a root that is not an object, and for an unknown
    /// method without an id. When a proxy is given it replaces the executor for tools/call only.
    /// </summary>
    public string? Handle(string requestJson, Func<JsonElement, Dictionary<string, object>?>? proxy = null)
    {
        JsonDocument json;
        try
        {
            // Any parse exception is swallowed and yields no response at all, rather than a
            // JSON-RPC parse error.
            json = JsonDocument.Parse(requestJson);
        }
        catch
        {
            return null;
        }

        // Disposing the document invalidates every JsonElement taken from it, so the proxy and
        // executor must finish with params before Handle returns.
        using (json)
        {
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // A missing or non-string method becomes "", which falls through to the default
            // branch.
            var method = root.TryGetProperty("method", out var methodElement) && methodElement.ValueKind == JsonValueKind.String
                ? methodElement.GetString() ?? ""
                : "";

            // hasId is true even for "id": null; ExtractId then returns null and the response
            // carries no id. Example: {"id":null,"method":"x"} gets an error response with no id
            // field.
            var hasId = root.TryGetProperty("id", out _);
            var id = hasId ? ExtractId(root.GetProperty("id")) : null;

            switch (method)
            {
                // Params are ignored; the reply reports a tools capability with listChanged false,
                // and the version given to the constructor.
                case "initialize":
                    return Serialize(SuccessResponse(id, new Dictionary<string, object>
                    {
                        ["protocolVersion"] = "2024-11-05",
                        ["capabilities"] = new Dictionary<string, object> { ["tools"] = new Dictionary<string, object> { ["listChanged"] = false } },
                        ["serverInfo"] = new Dictionary<string, object> { ["name"] = "Minibase MCP", ["version"] = appVersion },
                        ["instructions"] = Instructions,
                    }));

                // Uses the permission-filtered list, so a read-only client sees only the eight
                // ReadOnlyTools entries.
                case "tools/list":
                    return Serialize(SuccessResponse(id, new Dictionary<string, object>
                    {
                        ["tools"] = ToolDefinitions(),
                    }));

                case "tools/call":
                    // When params is absent, default(JsonElement) has ValueKind Undefined, so the
                    // object check below guards every property access.
                    var toolParams = root.TryGetProperty("params", out var paramsEl) ? paramsEl : default;
                    var toolName = toolParams.ValueKind == JsonValueKind.Object && toolParams.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
                        ? nameEl.GetString() ?? ""
                        : "";

                    // Refusal happens before tracking and execution. It is still a successful
                    // JSON-RPC response, whose result is built by ToolResult with its flag set to
                    // true. A missing name becomes "", which is never in the set and so is refused
                    // too.
                    if (permission == McpPermission.ReadOnly && !ReadOnlyTools.Contains(toolName))
                    {
                        return Serialize(SuccessResponse(id, McpToolExecutor.ToolResult($"Tool '{toolName}' is not available on this connector (read-only).", true)));
                    }

                    // Fires before the tool runs, so it counts attempted calls whether or not they
                    // later succeed.
                    trackEvent?.Invoke("vault_mcp_tool_called", new Dictionary<string, object>
                    {
                        ["tool"] = toolName,
                        ["permission"] = permission == McpPermission.ReadOnly ? "read_only" : "full",
                    });

                    Dictionary<string, object>? result;
                    if (proxy is not null)
                    {
                        // The proxy receives the whole params element, name and arguments
                        // together, not just the arguments.
                        result = proxy(toolParams);
                    }
                    else
                    {
                        // Missing arguments reach the executor as an Undefined JsonElement rather
                        // than an empty object.
                        var args = toolParams.ValueKind == JsonValueKind.Object && toolParams.TryGetProperty("arguments", out var argsEl)
                            ? argsEl
                            : default(JsonElement);
                        result = executor.CallTool(toolName, args);
                    }

                    // The proxy's or executor's dictionary is wrapped unchanged under "result".
                    return Serialize(SuccessResponse(id, result!));

                // Requests with an id get JSON-RPC code -32601. Messages without an id are treated
                // as notifications and get no reply.
                default:
                    if (hasId)
                        return Serialize(ErrorResponse(id, -32601, $"Method not found: {method}"));
                    return null;
            }
        }
    }

    /// <summary>
    /// The ReadOnly branch builds a new array on every call by matching each definition's "name"
    /// against ReadOnlyTools. Any other permission value returns the full shared list.
    /// </summary>
    public IReadOnlyList<Dictionary<string, object>> ToolDefinitions()
    {
        return permission switch
        {
            McpPermission.ReadOnly => AllToolDefinitions
                .Where(d => d.TryGetValue("name", out var n) && n is string s && ReadOnlyTools.Contains(s))
                .ToArray(),
            _ => AllToolDefinitions,
        };
    }

    /// <summary>
    /// Fills in empty properties and required so every schema has both keys. For example,
    /// minibase_lint becomes {"type":"object","properties":{},"required":[]}.
    /// </summary>
    private static Dictionary<string, object> Tool(
        string name,
        string description,
        Dictionary<string, object>? properties = null,
        IReadOnlyList<string>? required = null)
    {
        properties ??= new Dictionary<string, object>();
        required ??= [];
        return new Dictionary<string, object>
        {
            ["name"] = name,
            ["description"] = description,
            ["inputSchema"] = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = properties,
                ["required"] = required,
            },
        };
    }

    /// <summary>
    /// Builds a single schema property with just a type and description.
    /// </summary>
    private static Dictionary<string, object> Prop(string type, string description) => new()
    {
        ["type"] = type,
        ["description"] = description,
    };

    /// <summary>
    /// Keeps the id's JSON type so the response echoes it back. For example, 7 stays a long, 1.5
    /// becomes a double, and 1e30 fails TryGetInt64 and becomes a double. Null, booleans, objects
    /// and arrays return null, which drops the id from the response.
    /// </summary>
    private static object? ExtractId(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var i) ? i : element.GetDouble(),
        _ => null,
    };

    /// <summary>
    /// The id key is added only when non-null, since null ids are omitted rather than written as
    /// null.
    /// </summary>
    private static Dictionary<string, object> SuccessResponse(object? id, Dictionary<string, object> result)
    {
        var dict = new Dictionary<string, object>
        {
            ["jsonrpc"] = "2.0",
            ["result"] = result,
        };
        if (id is not null)
            dict["id"] = id;
        return dict;
    }

    /// <summary>
    /// Same id handling as SuccessResponse; the error object holds only a code and a message.
    /// </summary>
    private static Dictionary<string, object> ErrorResponse(object? id, int code, string message)
    {
        var dict = new Dictionary<string, object>
        {
            ["jsonrpc"] = "2.0",
            ["error"] = new Dictionary<string, object>
            {
                ["code"] = code,
                ["message"] = message,
            },
        };
        if (id is not null)
            dict["id"] = id;
        return dict;
    }

    /// <summary>
    /// System.Text.Json serializes object-typed values by their runtime type, so nested
    /// dictionaries, lists and long or double ids are written as their real JSON shapes.
    /// </summary>
    private static string Serialize(Dictionary<string, object> dict) =>
        JsonSerializer.Serialize(dict);
}
