/*
 * Checks the rules beneath the jobs with no watcher running: WatchConfig.MatchesFile on paths
 * under a fixed Base folder, FileEntry tree building and state, ChangeSummary text, and
 * DiffEngine's baseline store. Both DiffEngine tests use the process-wide instance and clear all
 * baselines at the end; the storage test also clears at the start, so its size totals count only
 * its own entries.
 */
using TheWatchover.Models;
using TheWatchover.Services;
using Xunit;

namespace TheWatchover.Tests;

/// <summary>The rules the jobs rest on: pattern matching, the tree, summaries and baseline storage.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Nothing is written here; it only anchors absolute paths for matching and for tree entries.
    /// </summary>
    private static readonly string Base = Path.Combine(Path.GetTempPath(), "watched");

    private static bool Matches(string relative, List<string> include, List<string> exclude) =>
        new WatchConfig { BaseFolder = Base, IncludePatterns = include, ExcludePatterns = exclude }
            .MatchesFile(Path.Combine(Base, relative));

    [Fact]
    public void MatchesFile_ExcludeWinsAndEmptyIncludeAcceptsAll()
    {
        Assert.False(Matches(Path.Combine("bin", "a.cs"), ["*.cs"], ["bin/*"]));
        Assert.True(Matches("a.cs", ["*.cs"], ["bin/*"]));
        Assert.False(Matches("a.py", ["*.cs"], []));
        // An empty include list accepts every path that no exclude catches.
        Assert.True(Matches("README", [], ["*.o"]));
        Assert.False(Matches("main.o", [], ["*.o"]));
    }

    [Fact]
    public void MatchesFile_GlobIgnoresCaseBacktracksStarAndTakesOneCharForQuestionMark()
    {
        Assert.True(Matches("Main.cpp", ["*.CPP"], []));
        // The star must end up covering just the first "a" so that "ab" lines up at the end;
        // matching that fixed the star's length too early would fail here.
        Assert.True(Matches("aab", ["*ab"], []));
        Assert.True(Matches("a.c", ["?.c"], []));
        // "?" takes exactly one character, so two before ".c" fail.
        Assert.False(Matches("ab.c", ["?.c"], []));
    }

    [Fact]
    public void FileEntry_FindsNestedChildrenAndTracksAndClearsState()
    {
        var root = new FileEntry { Path = Base, IsDirectory = true };
        var src = root.AddChild(new FileEntry { Path = Path.Combine(Base, "src"), IsDirectory = true });
        var lib = src.AddChild(new FileEntry { Path = Path.Combine(Base, "src", "lib"), IsDirectory = true });
        var file = lib.AddChild(new FileEntry { Path = Path.Combine(Base, "src", "lib", "x.c") });

        // FindChild searches every depth, not only direct children.
        Assert.Same(file, root.FindChild(Path.Combine(Base, "src", "lib", "x.c")));
        Assert.Null(root.FindChild(Path.Combine(Base, "y.c")));
        Assert.False(root.HasModifiedDescendant());

        file.State = ChangeState.Modified;
        Assert.True(root.HasModifiedDescendant());

        // ClearState resets descendants as well as the entry it is called on.
        root.ClearState();
        Assert.Equal(ChangeState.Unchanged, file.State);
        Assert.False(root.HasModifiedDescendant());
    }

    [Fact]
    public void FileEntry_AddChildKeepsFoldersFirstThenNames()
    {
        var root = new FileEntry { Path = Base, IsDirectory = true };
        root.AddChild(new FileEntry { Path = Path.Combine(Base, "b.txt") });
        root.AddChild(new FileEntry { Path = Path.Combine(Base, "A.txt") });
        root.AddChild(new FileEntry { Path = Path.Combine(Base, "zdir"), IsDirectory = true });

        // Folders come first whatever their names; files follow ignoring case, so A.txt precedes
        // b.txt.
        Assert.Equal(["zdir", "A.txt", "b.txt"], root.Children.Select(c => c.Name));
    }

    [Fact]
    public void ChangeSummary_ShowsOneLineARangeOrNoChanges()
    {
        // One changed line reads "Line n"; a span reads "Lines first-last"; without HasChanges the
        // line numbers are ignored.
        Assert.Equal("Line 2 (+1/-1)", new ChangeSummary { HasChanges = true, FirstChangedLine = 2, LastChangedLine = 2, AddedCount = 1, RemovedCount = 1 }.ToString());
        Assert.Equal("Lines 4-9 (+3/-1)", new ChangeSummary { HasChanges = true, FirstChangedLine = 4, LastChangedLine = 9, AddedCount = 3, RemovedCount = 1 }.ToString());
        Assert.Equal("No changes", new ChangeSummary { FirstChangedLine = 4, LastChangedLine = 9 }.ToString());
    }

    [Fact]
    public void DiffEngine_RemovedBaselineLoadedAgainWithinTwoSecondsComesBack()
    {
        // A unique name, so no other baseline in the shared instance can interfere.
        string path = Path.Combine(Path.GetTempPath(), "watchover-missing-" + Guid.NewGuid() + ".txt");
        DiffEngine.Instance.UpdateBaseline(path, "old\n");

        // The entry is kept for a pending window after removal, and a LoadBaseline within it
        // brings back the old text even though no file exists at the path.
        DiffEngine.Instance.RemoveBaseline(path);
        Assert.True(DiffEngine.Instance.HasBaseline(path));
        DiffEngine.Instance.LoadBaseline(path);

        Assert.Equal("old\n", DiffEngine.Instance.GetBaseline(path));
        DiffEngine.Instance.ClearAllBaselines();
    }

    [Fact]
    public void DiffEngine_StoresCompressibleTextInFewerBytesAndReadsBothFormsBack()
    {
        DiffEngine.Instance.ClearAllBaselines();
        // 500 copies of a 15-character line, 7500 characters in all, compress well; the
        // uncompressed total counts characters.
        string text = string.Concat(Enumerable.Repeat("int value = 0;\n", 500));
        string path = Path.Combine(Base, "long.c");
        DiffEngine.Instance.UpdateBaseline(path, text);

        var (uncompressed, compressed) = DiffEngine.Instance.BaselineSizeInfo();
        Assert.Equal(text.Length, uncompressed);
        Assert.True(compressed < uncompressed);
        Assert.Equal(text, DiffEngine.Instance.GetBaseline(path));

        string shortPath = Path.Combine(Base, "short.c");
        // A two-character text is stored as well, and only its round trip is checked.
        DiffEngine.Instance.UpdateBaseline(shortPath, "ab");
        Assert.Equal("ab", DiffEngine.Instance.GetBaseline(shortPath));
        DiffEngine.Instance.ClearAllBaselines();
    }
}
