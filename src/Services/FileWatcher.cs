/*
 * Scans a base folder into a tree of FileEntry nodes, taking a DiffEngine baseline for every file
 * that passes the temporary-file and pattern checks, then watches the folder for changes.
 * StartAsync runs the scan on the thread pool, sorts the tree, installs a single FileSystemWatcher
 * and reports through ScanComplete, with ScanProgress raised during the scan. Watcher events are
 * filtered the same way, update DiffEngine's baselines on creates and deletes, and are passed on
 * through FileChanged. Stop, which StartAsync calls first, cancels a running scan, drops the
 * watchers and clears every baseline, so a restart rescans from scratch.
 */
using TheWatchover.Models;

namespace TheWatchover.Services;

public sealed class FileWatcher : IDisposable
{
    private WatchConfig _config = new();
    private FileEntry _root = new();
    private readonly List<FileSystemWatcher> _watchers = new();
    private CancellationTokenSource? _scanCts;
    private bool _disposed;

    /// <summary>
    /// Extensions are compared ignoring case, so .TMP and .Bak count as temporary too.
    /// </summary>
    private static readonly HashSet<string> TempExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".swp", ".swo", ".swn", ".tmp", ".temp", ".bak", ".orig", ".kate-swp"
    };

    /// <summary>
    /// Raised from FileSystemWatcher callbacks, so handlers run on the watcher's threads rather
    /// than the caller's.
    /// </summary>
    public event Action<string, ChangeState>? FileChanged;
    public event Action<int, string>? ScanProgress;
    public event Action<bool, int>? ScanComplete;

    public FileEntry Root => _root;
    public WatchConfig Config => _config;

    public async Task StartAsync(WatchConfig config)
    {
        Stop();
        _config = config;

        _root = new FileEntry { Path = config.BaseFolder, IsDirectory = true, Expanded = true };

        // The previous source was already cancelled by Stop; it is disposed and replaced so this
        // scan has a token of its own.
        _scanCts?.Dispose();
        _scanCts = new CancellationTokenSource();
        CancellationToken ct = _scanCts.Token;

        int totalFiles = 0;

        try
        {
            // When the scan itself throws, totalFiles is still 0 in the catch blocks; a failure in
            // sorting or SetupWatchers reports the scanned count.
            totalFiles = await Task.Run(() => ScanDirectory(_root, config, ct), ct);
            _root.SortChildren();
            SetupWatchers(config);
            ScanComplete?.Invoke(true, totalFiles);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and any other failure both end with ScanComplete(false, ...), and no
            // watcher is left running from this call.
            ScanComplete?.Invoke(false, totalFiles);
        }
        catch (Exception)
        {
            ScanComplete?.Invoke(false, totalFiles);
        }
    }

    public void Stop()
    {
        _scanCts?.Cancel();
        foreach (var w in _watchers)
        {
            w.EnableRaisingEvents = false;
            w.Dispose();
        }
        _watchers.Clear();
        // Baselines are cleared here too, so the next scan loads every file's text afresh.
        DiffEngine.Instance.ClearAllBaselines();
    }

    private int ScanDirectory(FileEntry parent, WatchConfig config, CancellationToken ct)
    {
        int count = 0;
        try
        {
            foreach (string file in Directory.EnumerateFiles(parent.Path))
            {
                ct.ThrowIfCancellationRequested();
                if (IsTemporaryFile(file)) continue;
                // Files that config.MatchesFile rejects get no entry and no baseline.
                if (!config.MatchesFile(file)) continue;

                var child = new FileEntry { Path = file, IsDirectory = false };
                parent.Children.Add(child);
                // The baseline holds the text at scan time; later Modified events leave it alone,
                // so diffs show all changes since the scan.
                DiffEngine.Instance.LoadBaseline(file);
                count++;

                // count here covers only this directory's own files so far, so progress fires at
                // the 50th, 100th and so on matching file of a single folder, not of the whole
                // tree.
                if (count % 50 == 0)
                    ScanProgress?.Invoke(count, file);
            }

            if (config.Recursive)
            {
                foreach (string dir in Directory.EnumerateDirectories(parent.Path))
                {
                    ct.ThrowIfCancellationRequested();
                    // Directories are pruned only by exact name match against the exclude
                    // patterns, which skips their whole subtree.
                    if (IsExcludedDirectory(Path.GetFileName(dir), config)) continue;
                    // A directory gets an entry even if nothing inside it matches.
                    var child = new FileEntry { Path = dir, IsDirectory = true, Expanded = true };
                    parent.Children.Add(child);
                    count += ScanDirectory(child, config, ct);
                }
            }
        }
        catch (UnauthorizedAccessException) { }
        // An access error ends this directory early but keeps the entries and count gathered
        // before it; sibling folders are still scanned.
        return count;
    }

    private void SetupWatchers(WatchConfig config)
    {
        // One watcher covers the base folder and reaches into subfolders only when the config is
        // recursive; its events do not change the tree under Root.
        var watcher = new FileSystemWatcher(config.BaseFolder)
        {
            IncludeSubdirectories = config.Recursive,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        watcher.Created += (_, e) => OnFileEvent(e.FullPath, ChangeState.Created);
        watcher.Changed += (_, e) => OnFileEvent(e.FullPath, ChangeState.Modified);
        watcher.Deleted += (_, e) => OnFileEvent(e.FullPath, ChangeState.Deleted);
        // A rename is reported as a delete of the old path and then a create of the new one, so
        // the old baseline is parked and the new path loads its own.
        watcher.Renamed += (_, e) =>
        {
            OnFileEvent(e.OldFullPath, ChangeState.Deleted);
            OnFileEvent(e.FullPath, ChangeState.Created);
        };
        watcher.Error += (_, _) => { };

        _watchers.Add(watcher);
    }

    private void OnFileEvent(string path, ChangeState state)
    {
        if (IsTemporaryFile(path)) return;
        if (!_config.MatchesFile(path)) return;

        // A create for a path that still has a baseline keeps it and one with a pending removal
        // takes it back, so the diff is against the older text.
        if (state == ChangeState.Created)
            DiffEngine.Instance.LoadBaseline(path);
        else if (state == ChangeState.Deleted)
            DiffEngine.Instance.RemoveBaseline(path);

        // Modified events reach listeners without touching the baseline.
        FileChanged?.Invoke(path, state);
    }

    private static bool IsTemporaryFile(string path)
    {
        string name = Path.GetFileName(path);
        // Names such as notes.txt~, .#notes.txt, .~lock.odt and #notes# are treated as temporary.
        if (name.EndsWith('~') || name.StartsWith(".#") || name.StartsWith(".~")) return true;
        if (name.StartsWith('#') && name.EndsWith('#')) return true;
        string ext = Path.GetExtension(path);
        return TempExtensions.Contains(ext);
    }

    private static bool IsExcludedDirectory(string dirName, WatchConfig config)
    {
        foreach (string pattern in config.ExcludePatterns)
        {
            string p = pattern.TrimEnd('/', '*');
            if (string.Equals(dirName, p, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public void Dispose()
    {
        // A second Dispose returns at once; Stop also clears the shared DiffEngine's baselines.
        if (_disposed) return;
        _disposed = true;
        Stop();
        _scanCts?.Dispose();
        _scanCts = null;
    }
}
