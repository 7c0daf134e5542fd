/*
 * Writes or deletes one SKILL.md under the user's profile. Install embeds the vault root path in
 * the markdown, so the assistant is pointed at the right folder, and overwrites any earlier copy.
 */
namespace SaveVault.Core;

/// <summary>
/// The Claude Code skill that tells the assistant where the vault is and how to read it:
/// ~/.claude/skills/save-vault/SKILL.md.
/// </summary>
public static class SaveSkill
{
    public static string SkillDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "skills", "save-vault");

    public static void Install(string vaultRoot)
    {
        Directory.CreateDirectory(SkillDirectory);
        // In a raw string literal, the closing quotes' indentation is stripped from every line, so
        // the frontmatter starts at column zero. vaultRoot is inserted verbatim.
        File.WriteAllText(Path.Combine(SkillDirectory, "SKILL.md"), $"""
            ---
            name: save-vault
            description: Look up the user's Save Vault, the web pages and documents they saved, before answering questions they may have saved material on.
            ---

            # Save Vault

            The user's saved knowledge lives in `{vaultRoot}`.

            - Each folder there is a knowledge base.
            - Each knowledge base has an `_index.md` overview: its pages grouped by source, one line each with a short summary and the page's filename in brackets.
            - Pages are markdown files with frontmatter (title, url, domain, saved_at, template).

            Read the `_index.md` overview of each knowledge base first, then the pages that bear on the question. Ground your answer in them and cite each page's title and URL.
            """);
    }

    /// <summary>
    /// Deletes the whole skill directory recursively, taking any other files in it too. When the
    /// directory is absent, nothing happens.
    /// </summary>
    public static void Remove(string vaultRoot)
    {
        if (Directory.Exists(SkillDirectory)) Directory.Delete(SkillDirectory, true);
    }
}
