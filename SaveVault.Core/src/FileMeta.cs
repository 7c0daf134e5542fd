namespace SaveVault.Core;

/// <summary>
/// A page's metadata, as read from its frontmatter or derived from the file.
/// </summary>
public sealed record FileMeta(string Title, string Url, string Domain, string Template, string SavedAt)
{
    public static readonly FileMeta Empty = new("", "", "", "", "");
}
