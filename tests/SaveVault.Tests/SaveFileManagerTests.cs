/*
 * Tests SaveFileManager directly on the sample vault. The tests cover listing knowledge bases,
 * building _index.md, search, creating the default base, and refusing names that would leave the
 * vault.
 */
using SaveVault.Core;

namespace SaveVault.Tests;

public class SaveFileManagerTests
{
    [Fact]
    public void ListsKnowledgeBasesWithPageCountsLeavingOutSystemFilesAndDotFolders()
    {
        // _draft.md and the .git and _trash folders must not count, so the totals stay Cooking 1
        // and Research 2.
        using var vault = TempVault.Sample().Page("Research", "_draft.md", "system").Page(".git", "a.md", "x").Page("_trash", "b.md", "x");

        var kbs = vault.Manager.ListKnowledgeBases();

        Assert.Equal(["Cooking:1", "Research:2"], kbs.Select(k => $"{k.Name}:{k.FileCount}"));
    }

    [Fact]
    public void IndexGroupsPagesBySourceThenListsRelationsWithoutBrackets()
    {
        using var vault = TempVault.Sample().Page("Research", "effects.md", "Effects run after rendering has finished.\n");
        var manager = vault.Manager;
        manager.WriteTopic("Research", "State & Effects!", "How state and effects fit together in a component.");
        manager.AddRelation("Research/react-hooks.md", "Cooking/sourdough-bread.md", "Both [slow.md] rise");

        // Topics come first, then pages grouped by source domain, pages without a URL under Other,
        // and the relations last. "State & Effects!" becomes topic-state-effects.md. A page
        // without a title uses its first line as both title and summary. Square brackets in a
        // relation reason become parentheses.
        Assert.Equal("""
            # Research

            ## Topics

            - **State & Effects!** — How state and effects fit together in a component. [topic-state-effects.md]

            ## react.dev

            - **Old Notes** — Older notes about rendering and state, kept for reference. [old-notes.md]
            - **React Hooks** — Hooks let you use state without writing a class. [react-hooks.md]

            ## Other

            - **Effects run after rendering has finished.** — Effects run after rendering has finished. [effects.md]

            ## Relations

            - Research/react-hooks.md → Cooking/sourdough-bread.md: Both (slow.md) rise

            """, manager.ReadIndex("Research"));
        // The sourdough page shows its title again as its summary.
        Assert.Contains("- **Sourdough Bread Basics** — Sourdough Bread Basics [sourdough-bread.md]", manager.ReadIndex("Cooking"));
        Assert.Contains("## bakery.example", manager.ReadIndex("Cooking"));
    }

    [Fact]
    public void SearchIgnoresCaseAndReturnsMatchingBodyLines()
    {
        using var vault = TempVault.Sample();
        var manager = vault.Manager;

        // The upper-case query still finds the lower-case "flour" in exactly one page.
        var flour = Assert.Single(manager.Search("FLOUR"));
        Assert.Equal(("Cooking", "sourdough-bread.md", "Sourdough Bread Basics", "https://www.bakery.example/sourdough", "bakery.example"),
            (flour.Kb, flour.Filename, flour.Title, flour.Url, flour.Domain));
        Assert.Equal(["A starter needs feeding with flour and water every day."], flour.MatchingLines);

        var state = manager.Search("state", "Research");
        Assert.Equal(["old-notes.md", "react-hooks.md"], state.Select(r => r.Filename));
        Assert.Equal(["Hooks let you use state without writing a class."], state[1].MatchingLines);

        var byUrl = manager.Search("react.dev");
        // "react.dev" matches only the two pages' URLs, so both are returned with no matching body
        // lines.
        Assert.All(byUrl, r => Assert.Empty(r.MatchingLines));
        Assert.Equal(2, byUrl.Count);
        Assert.Empty(manager.Search("flour", "Research"));
        // An unknown knowledge base throws DirectoryNotFoundException rather than giving an empty
        // list.
        Assert.Throws<DirectoryNotFoundException>(() => manager.Search("x", "Nope"));
    }

    [Fact]
    public void EnsureDefaultKnowledgeBaseCreatesGeneralOnlyInAnEmptyVault()
    {
        using var empty = new TempVault();
        var root = Path.Combine(empty.Root, "new");
        // The vault root "new" does not exist yet; a second manager reads the result back from
        // disk.
        new SaveFileManager(root).EnsureDefaultKnowledgeBase();
        Assert.Equal(["General"], new SaveFileManager(root).ListKnowledgeBases().Select(k => k.Name));

        using var filled = TempVault.Sample();
        filled.Manager.EnsureDefaultKnowledgeBase();
        Assert.Equal(["Cooking", "Research"], filled.Manager.ListKnowledgeBases().Select(k => k.Name));
    }

    [Fact]
    public void RefusesNamesThatAreNotPlain()
    {
        using var vault = TempVault.Sample();
        var manager = vault.Manager;
        // secret.md sits at the vault root, outside every knowledge base, as a target the calls
        // below must not reach.
        File.WriteAllText(Path.Combine(vault.Root, "secret.md"), "outside");

        Assert.Throws<ArgumentException>(() => manager.ReadFile("..", "secret.md"));
        Assert.Throws<ArgumentException>(() => manager.ReadFile("Research", "../secret.md"));
        // A ".." base, a "../" file name and a "../Out" move target each throw ArgumentException.
        Assert.Throws<ArgumentException>(() => manager.MoveFile("Research", "react-hooks.md", "../Out"));
    }
}
