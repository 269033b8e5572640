/*
 * Drives the watcher end to end against a fresh temp folder: each test writes files, starts
 * FileWatcher with the default include and exclude patterns, then checks the events raised, the
 * tree built, and the baselines and summaries in the shared DiffEngine. Events arrive
 * asynchronously, so checks poll the queue that the FileChanged handler fills rather than
 * asserting at once. The config test points XDG_CONFIG_HOME at the temp folder and restores it
 * afterwards.
 */
using System.Collections.Concurrent;
using System.Text;
using TheWatchover.Models;
using TheWatchover.Services;
using Xunit;

// DiffEngine is one instance per process and FileWatcher.Stop clears all its baselines.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheWatchover.Tests;

/// <summary>The program's jobs, through FileWatcher, DiffEngine and ConfigManager as MainWindow joins them.</summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("watchover-").FullName;
    private readonly FileWatcher _watcher = new();
    /// <summary>
    /// A concurrent queue, because FileChanged can fire on other threads while the test thread
    /// reads it; tuples compare by value, so Raised can look for an exact path and state pair.
    /// </summary>
    private readonly ConcurrentQueue<(string Path, ChangeState State)> _events = new();

    public JobTests() => _watcher.FileChanged += (path, state) => _events.Enqueue((path, state));

    public void Dispose()
    {
        // The watcher is disposed while its folder still exists, before the recursive delete.
        _watcher.Dispose();
        Directory.Delete(_dir, true);
    }

    private string Write(string relative, string text)
    {
        string path = Path.Combine(_dir, relative);
        // Creates parent folders such as src for src/util.h; CreateDirectory does nothing when
        // they already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private async Task<int> StartAsync()
    {
        // Stays -1 unless ScanComplete reports success before the StartAsync task completes, since
        // the count is read right after the await.
        int scanned = -1;
        _watcher.ScanComplete += (success, count) => scanned = success ? count : -1;
        await _watcher.StartAsync(new WatchConfig
        {
            BaseFolder = _dir,
            IncludePatterns = WatchConfig.DefaultIncludePatterns(),
            ExcludePatterns = WatchConfig.DefaultExcludePatterns(),
        });
        return scanned;
    }

    /// <summary>Polls until the condition holds, for at most timeoutMs (five seconds by default).</summary>
    private static async Task<bool> Poll(Func<bool> condition, int timeoutMs = 5000)
    {
        // Checks every 25 ms, so 5000 ms gives up to 200 checks; the check after the loop catches
        // a condition that turned true during the last delay.
        for (int waited = 0; waited < timeoutMs; waited += 25)
        {
            if (condition()) return true;
            await Task.Delay(25);
        }
        return condition();
    }

    /// <summary>
    /// Both path and state must match, so an event for the same path with another state does not
    /// count.
    /// </summary>
    private Task<bool> Raised(string path, ChangeState state) => Poll(() => _events.Contains((path, state)));

    [Fact]
    public async Task StartWatching_ScansMatchingFilesIntoTreeWithBaselines()
    {
        string main = Write("main.c", "int main;\n");
        string header = Write("src/util.h", "void f();\n");
        Write("build/out.c", "x\n");
        Write("main.o", "x\n");

        // Only main.c and src/util.h are counted: build/out.c and main.o must be filtered out by
        // the default patterns.
        Assert.Equal(2, await StartAsync());

        FileEntry root = _watcher.Root;
        // Folders sort before files, so src precedes main.c although "main.c" sorts first by name
        // alone.
        Assert.Equal(["src", "main.c"], root.Children.Select(c => c.Name));
        Assert.True(root.Children[0].IsDirectory);
        Assert.NotNull(root.FindChild(header));
        // Baselines hold each file's text as it was at scan time.
        Assert.Equal("int main;\n", DiffEngine.Instance.GetBaseline(main));
        Assert.Equal("void f();\n", DiffEngine.Instance.GetBaseline(header));
    }

    [Fact]
    public async Task LiveChanges_RaiseModifiedCreatedDeletedButNotForTemporaryFiles()
    {
        string edited = Write("a.txt", "one\ntwo\nthree\n");
        string doomed = Write("b.txt", "gone\n");
        await StartAsync();

        File.WriteAllText(edited, "one\nTWO\nthree\n");
        Assert.True(await Raised(edited, ChangeState.Modified));
        Assert.Equal("Line 2 (+1/-1)", DiffEngine.Instance.GetChangeSummary(edited).ToString());

        // The swap file is written before the awaited create and delete, giving any event it
        // raised time to arrive before the final check.
        string swap = Write(".a.txt.swp", "x");
        string created = Write("c.txt", "new\n");
        Assert.True(await Raised(created, ChangeState.Created));
        File.Delete(doomed);
        Assert.True(await Raised(doomed, ChangeState.Deleted));
        Assert.DoesNotContain(_events, e => e.Path == swap);
    }

    [Fact]
    public async Task LiveChanges_RecreatedFileKeepsItsBaselinePastPendingTimeout()
    {
        string path = Write("b.txt", "alpha\nbeta\n");
        await StartAsync();

        File.Delete(path);
        Write("b.txt", "alpha\nBETA\n");
        Assert.True(await Raised(path, ChangeState.Created));
        await Task.Delay(2500); // past DiffEngine's 2 s pending-removal window

        // Still compared against the "alpha\nbeta\n" taken at scan time, so deleting and
        // recreating the file must not discard its baseline.
        Assert.Equal("Line 2 (+1/-1)", DiffEngine.Instance.GetChangeSummary(path).ToString());
    }

    [Fact]
    public async Task StartWatching_UntouchedFileWithByteOrderMarkHasNoChanges()
    {
        string path = Path.Combine(_dir, "bom.cs");
        // UTF8Encoding(true) writes a byte order mark and Encoding.Unicode writes UTF-16 with its
        // own mark; both files must read back equal to their baselines.
        File.WriteAllText(path, "class A { }\n", new UTF8Encoding(true));
        string utf16 = Path.Combine(_dir, "utf16.cs");
        File.WriteAllText(utf16, "class B { }\n", Encoding.Unicode);
        await StartAsync();

        Assert.Equal("No changes", DiffEngine.Instance.GetChangeSummary(path).ToString());
        Assert.Equal("No changes", DiffEngine.Instance.GetChangeSummary(utf16).ToString());
    }

    [Fact]
    public void ViewerDiff_MarksLinesWithLeftAndRightNumbers()
    {
        // Left a,b,c against right a,c,d: b is removed and d added; removed lines carry right
        // number 0, added lines left number 0.
        DiffResult diff = DiffEngine.ComputeDiffStatic("a\nb\nc", "a\nc\nd");

        Assert.Equal(
            [("a", DiffLineType.Unchanged, 1, 1), ("b", DiffLineType.Removed, 2, 0),
             ("c", DiffLineType.Unchanged, 3, 2), ("d", DiffLineType.Added, 0, 3)],
            diff.Lines.Select(l => (l.Content, l.Type, l.LeftLine, l.RightLine)));
        Assert.True(diff.HasChanges);
        Assert.Equal((1, 1), (diff.AddedCount, diff.RemovedCount));
    }

    [Fact]
    public void ViewerDiff_PastTenThousandLinesFallsBackToRemoveAllAddAll()
    {
        // 10 001 identical lines; above the limit even identical text comes out as all 10 001 old
        // lines removed, then all 10 001 new lines added, so index 10 001 is the first added line.
        string text = string.Join("\n", Enumerable.Repeat("same", 10_001));

        DiffResult diff = DiffEngine.ComputeDiffStatic(text, text);

        Assert.Equal((10_001, 10_001), (diff.AddedCount, diff.RemovedCount));
        Assert.Equal(DiffLineType.Removed, diff.Lines[0].Type);
        Assert.Equal(DiffLineType.Added, diff.Lines[10_001].Type);
    }

    [Fact]
    public void ViewerDiff_WithoutBaselineMarksEveryLineAdded()
    {
        // A path with no baseline diffs as all added, numbered on the right from 1.
        DiffResult diff = DiffEngine.Instance.ComputeDiff(Path.Combine(_dir, "never.txt"), "x\ny");

        Assert.Equal([(DiffLineType.Added, 1), (DiffLineType.Added, 2)], diff.Lines.Select(l => (l.Type, l.RightLine)));
    }

    [Fact]
    public async Task Reload_UpdatedBaselineLeavesNoChanges()
    {
        string path = Write("a.txt", "one\n");
        await StartAsync();
        File.WriteAllText(path, "two\n");

        // Taking the file's current text as the new baseline is what a reload does.
        DiffEngine.Instance.UpdateBaseline(path, File.ReadAllText(path));

        Assert.Equal("No changes", DiffEngine.Instance.GetChangeSummary(path).ToString());
    }

    [Fact]
    public void Configure_SavesLoadsAndManagesPresets()
    {
        string? previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Restored in finally, to null if it was unset before, so the change does not reach other
        // tests.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        try
        {
            var manager = new ConfigManager();
            manager.Save(new WatchConfig { BaseFolder = _dir, Recursive = false, IncludePatterns = ["*.c", "*.h"], ExcludePatterns = ["build/*"] });
            WatchConfig loaded = manager.Load();
            Assert.Equal((_dir, false), (loaded.BaseFolder, loaded.Recursive));
            Assert.Equal(["*.c", "*.h"], loaded.IncludePatterns);
            Assert.Equal(["build/*"], loaded.ExcludePatterns);

            manager.SavePreset("web", ["*.js"], ["node_modules/*"]);
            manager.SavePreset("cpp", ["*.cpp"], []);
            // Presets are listed by name, so cpp precedes web although it was saved second.
            Assert.Equal(["cpp", "web"], manager.ListPresets());
            var (include, exclude) = manager.LoadPreset("web");
            Assert.Equal(["*.js"], include);
            Assert.Equal(["node_modules/*"], exclude);

            manager.DeletePreset("web");
            Assert.Equal(["cpp"], manager.ListPresets());
            // Loading a deleted preset gives two empty lists rather than throwing.
            var (missingInclude, missingExclude) = manager.LoadPreset("web");
            Assert.Empty(missingInclude);
            Assert.Empty(missingExclude);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }
    }

    [Fact]
    public async Task Stop_RaisesNoMoreEventsAndLeavesNoBaseline()
    {
        string path = Write("a.txt", "one\n");
        await StartAsync();

        _watcher.Stop();
        File.WriteAllText(path, "two\n");

        // A false result means no event arrived within the 500 ms window.
        Assert.False(await Poll(() => !_events.IsEmpty, 500));
        Assert.False(DiffEngine.Instance.HasBaseline(path));
    }
}
