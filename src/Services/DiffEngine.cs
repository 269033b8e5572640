/*
 * Keeps an in-memory snapshot, or baseline, of each watched file's text, compressed with LZ4, and
 * compares the file's current text against it line by line. Baselines are keyed by full path
 * compared ignoring case, and every caller shares one instance through Instance. A removed
 * baseline is not dropped at once but parked for two seconds, so a delete followed quickly by a
 * create of the same path gets the older text back. Diffs come from a longest-common-subsequence
 * table backtracked into Unchanged, Added and Removed lines; inputs over the line limit get a
 * plain all-removed, all-added diff instead.
 */
using System.Collections.Concurrent;
using System.Text;
using K4os.Compression.LZ4;
using TheWatchover.Models;

namespace TheWatchover.Services;

public sealed class DiffEngine
{
    /// <summary>
    /// Live baselines, one per full path; paths that differ only in case share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, BaselineEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Baselines removed within the last PendingRemovalTimeoutMs, with the tick count of their
    /// removal; LoadBaseline can move one back into _cache.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRemoval> _pendingRemovals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Held while an entry moves between the two dictionaries.
    /// </summary>
    private readonly Lock _lock = new();
    private const int PendingRemovalTimeoutMs = 2000;
    /// <summary>
    /// Above this many lines on either side the LCS table is skipped; at the limit it would already
    /// hold about 10,001 × 10,001 ints, roughly 400 MB.
    /// </summary>
    private const int MaxLcsLineCount = 10_000;

    private static readonly Lazy<DiffEngine> _instance = new(() => new DiffEngine());
    public static DiffEngine Instance => _instance.Value;

    public void LoadBaseline(string path)
    {
        string normalized = Path.GetFullPath(path);
        using var scope = _lock.EnterScope();

        // A parked baseline is restored as it was, so a file recreated within the timeout diffs
        // against its text from before the delete, not its new text.
        if (_pendingRemovals.TryRemove(normalized, out var pending))
        {
            _cache[normalized] = pending.Entry;
            return;
        }

        // An existing baseline is kept, so a repeated load never replaces it with newer text; only
        // UpdateBaseline does that.
        if (_cache.ContainsKey(normalized)) return;

        try
        {
            // Read as every reader of the current text reads it, so a byte-order mark is dropped;
            // shared, so a file that another program holds open for writing still gets its baseline.
            using var reader = new StreamReader(new FileStream(normalized, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var content = reader.ReadToEnd();
            // Lines after this one read the catch: a file that cannot be read is left without a
            // baseline, and ComputeDiff then shows all of its lines as added.
            _cache[normalized] = Compress(content);
        }
        catch { }
    }

    public void UpdateBaseline(string path, string content)
    {
        string normalized = Path.GetFullPath(path);
        using var scope = _lock.EnterScope();
        // Dropping a parked entry first matters, because a later LoadBaseline would otherwise
        // restore the older parked text over this one.
        _pendingRemovals.TryRemove(normalized, out _);
        _cache[normalized] = Compress(content);
    }

    public void RemoveBaseline(string path)
    {
        string normalized = Path.GetFullPath(path);
        using var scope = _lock.EnterScope();
        // Only an existing baseline is parked; removing an unknown path does nothing.
        if (_cache.TryRemove(normalized, out var entry))
            _pendingRemovals[normalized] = new PendingRemoval(entry, Environment.TickCount64);
    }

    public bool HasBaseline(string path)
    {
        string normalized = Path.GetFullPath(path);
        // Expired parked entries are purged first, so a removal older than the timeout no longer
        // counts as a baseline.
        CleanupPendingRemovals();
        return _cache.ContainsKey(normalized) || _pendingRemovals.ContainsKey(normalized);
    }

    public string? GetBaseline(string path)
    {
        string normalized = Path.GetFullPath(path);
        CleanupPendingRemovals();
        using var scope = _lock.EnterScope();
        if (_cache.TryGetValue(normalized, out var entry)) return Decompress(entry);
        // A parked baseline still answers, so a diff taken within the timeout after a delete uses
        // the old text.
        if (_pendingRemovals.TryGetValue(normalized, out var pending)) return Decompress(pending.Entry);
        return null;
    }

    public void ClearAllBaselines()
    {
        using var scope = _lock.EnterScope();
        _cache.Clear();
        _pendingRemovals.Clear();
    }

    public (long uncompressed, long compressed) BaselineSizeInfo()
    {
        long totalUncompressed = 0, totalCompressed = 0;
        // Only live baselines are summed, parked ones are left out; Data.Length is the stored
        // size, which equals the raw UTF-8 size for entries kept uncompressed.
        foreach (var entry in _cache.Values)
        {
            totalUncompressed += entry.UncompressedSize;
            totalCompressed += entry.Data.Length;
        }
        return (totalUncompressed, totalCompressed);
    }

    public DiffResult ComputeDiff(string path, string currentContent)
    {
        string? baseline = GetBaseline(path);
        // Without a baseline the whole current text counts as added, numbered from 1 on the right
        // side with RemovedCount at its default; empty text gives no lines and HasChanges false.
        if (baseline == null)
        {
            string[] current = SplitLines(currentContent);
            return new DiffResult
            {
                Lines = [.. current.Select((l, i) => new DiffLine { Content = l, Type = DiffLineType.Added, LeftLine = 0, RightLine = i + 1 })],
                AddedCount = current.Length,
                HasChanges = current.Length > 0
            };
        }
        return ComputeDiffStatic(baseline, currentContent);
    }

    public static DiffResult ComputeDiffStatic(string baselineContent, string currentContent)
    {
        string[] left = SplitLines(baselineContent);
        string[] right = SplitLines(currentContent);

        // Past the limit every old line is reported removed and every new line added, with no
        // matching attempted.
        if (left.Length > MaxLcsLineCount || right.Length > MaxLcsLineCount)
            return BuildSimpleDiff(left, right);

        int[,] lcs = ComputeLcsTable(left, right);
        List<DiffLine> lines = BuildDiffFromLcs(lcs, left, right);

        int added = lines.Count(l => l.Type == DiffLineType.Added);
        int removed = lines.Count(l => l.Type == DiffLineType.Removed);

        return new DiffResult
        {
            Lines = lines,
            AddedCount = added,
            RemovedCount = removed,
            HasChanges = added > 0 || removed > 0
        };
    }

    public ChangeSummary GetChangeSummary(string path)
    {
        try
        {
            string current = File.ReadAllText(path);
            DiffResult diff = ComputeDiff(path, current);
            if (!diff.HasChanges)
                return new ChangeSummary();

            // first starts at int.MaxValue so any real line number lowers it; if no line qualifies
            // it is reported as 0.
            int first = int.MaxValue;
            int last = 0;
            foreach (var line in diff.Lines)
            {
                if (line.Type == DiffLineType.Unchanged) continue;
                int lineNum = line.Type == DiffLineType.Added ? line.RightLine : line.LeftLine;
                if (lineNum <= 0) continue;
                first = Math.Min(first, lineNum);
                last = Math.Max(last, lineNum);
            }

            return new ChangeSummary
            {
                FirstChangedLine = first == int.MaxValue ? 0 : first,
                LastChangedLine = last,
                AddedCount = diff.AddedCount,
                RemovedCount = diff.RemovedCount,
                HasChanges = true
            };
        }
        catch
        {
            // A read failure or any other exception gives an empty summary with HasChanges false
            // instead of propagating.
            return new ChangeSummary();
        }
    }

    private static DiffResult BuildSimpleDiff(string[] left, string[] right)
    {
        // Removed lines all come before added lines, each numbered from 1 on its own side and 0 on
        // the other.
        var lines = new List<DiffLine>(left.Length + right.Length);
        for (int i = 0; i < left.Length; i++)
            lines.Add(new DiffLine { Content = left[i], Type = DiffLineType.Removed, LeftLine = i + 1, RightLine = 0 });
        for (int i = 0; i < right.Length; i++)
            lines.Add(new DiffLine { Content = right[i], Type = DiffLineType.Added, LeftLine = 0, RightLine = i + 1 });
        return new DiffResult
        {
            Lines = lines,
            AddedCount = right.Length,
            RemovedCount = left.Length,
            HasChanges = left.Length > 0 || right.Length > 0
        };
    }

    public static string[] SplitLines(string content)
    {
        // Null and empty text both give zero lines.
        if (string.IsNullOrEmpty(content)) return [];
        // Splitting on \n and trimming a trailing \r makes CRLF and LF text compare equal; text
        // ending in a newline gives a final empty line, so a\n is two lines, a and an empty one.
        return [.. content.Split('\n').Select(l => l.TrimEnd('\r'))];
    }

    private static int[,] ComputeLcsTable(string[] left, string[] right)
    {
        int m = left.Length, n = right.Length;
        // lcs[i, j] is the length of the longest common subsequence of the first i left lines and
        // the first j right lines, with row and column 0 left at 0; for left a,b and right a,c,
        // lcs[2, 2] is 1.
        int[,] lcs = new int[m + 1, n + 1];
        for (int i = 1; i <= m; i++)
            for (int j = 1; j <= n; j++)
                lcs[i, j] = left[i - 1] == right[j - 1]
                    ? lcs[i - 1, j - 1] + 1
                    : Math.Max(lcs[i - 1, j], lcs[i, j - 1]);
        return lcs;
    }

    private static List<DiffLine> BuildDiffFromLcs(int[,] lcs, string[] left, string[] right)
    {
        var result = new List<DiffLine>();
        // Backtracking starts at the bottom-right cell and emits lines in reverse, which the final
        // Reverse puts back in order.
        int i = left.Length, j = right.Length;

        while (i > 0 || j > 0)
        {
            if (i > 0 && j > 0 && left[i - 1] == right[j - 1])
            {
                result.Add(new DiffLine { Content = left[i - 1], Type = DiffLineType.Unchanged, LeftLine = i, RightLine = j });
                i--; j--;
            }
            else if (i > 0 && (j == 0 || lcs[i - 1, j] >= lcs[i, j - 1]))
            {
                result.Add(new DiffLine { Content = left[i - 1], Type = DiffLineType.Removed, LeftLine = i, RightLine = 0 });
                i--;
            }
            else
            {
                result.Add(new DiffLine { Content = right[j - 1], Type = DiffLineType.Added, LeftLine = 0, RightLine = j });
                j--;
            }
        }

        result.Reverse();
        return result;
    }

    /// <summary>
    /// Compressed tells Decompress whether Data is LZ4 output or the raw UTF-8 bytes;
    /// UncompressedSize is the UTF-8 byte count either way.
    /// </summary>
    private sealed record BaselineEntry(byte[] Data, int UncompressedSize, bool Compressed);
    private sealed record PendingRemoval(BaselineEntry Entry, long Timestamp);

    private void CleanupPendingRemovals()
    {
        long now = Environment.TickCount64;
        using var scope = _lock.EnterScope();
        foreach (var (path, pending) in _pendingRemovals)
        {
            // Timestamps come from Environment.TickCount64, so the age is in milliseconds;
            // removing entries while enumerating is allowed on a ConcurrentDictionary.
            if (now - pending.Timestamp > PendingRemovalTimeoutMs)
                _pendingRemovals.TryRemove(path, out _);
        }
    }

    private static BaselineEntry Compress(string content)
    {
        byte[] raw = Encoding.UTF8.GetBytes(content);
        // The buffer is sized to LZ4's worst-case output, so encoding cannot run out of room.
        byte[] compressed = new byte[LZ4Codec.MaximumOutputSize(raw.Length)];
        int written = LZ4Codec.Encode(raw, compressed, LZ4Level.L00_FAST);
        // Compressed bytes are kept only when they are fewer than the input bytes; otherwise,
        // including for empty text, the raw bytes are stored uncompressed.
        return written > 0 && written < raw.Length
            ? new BaselineEntry(compressed[..written], raw.Length, true)
            : new BaselineEntry(raw, raw.Length, false);
    }

    private static string Decompress(BaselineEntry entry)
    {
        if (!entry.Compressed) return Encoding.UTF8.GetString(entry.Data);
        byte[] raw = new byte[entry.UncompressedSize];
        int written = LZ4Codec.Decode(entry.Data, raw);
        // A negative count from Decode means the data could not be decoded.
        if (written < 0) throw new InvalidOperationException("LZ4 decompression failed");
        return Encoding.UTF8.GetString(raw, 0, written);
    }
}
