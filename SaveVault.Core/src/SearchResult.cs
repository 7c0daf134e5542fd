namespace SaveVault.Core;

/// <summary>
/// One page that matched a search, with the body lines that hold the query.
/// </summary>
public sealed record SearchResult(
    string Kb,
    string Filename,
    string Title,
    string Url,
    string Domain,
    IReadOnlyList<string> MatchingLines);
