using System;
using System.Collections.Generic;

namespace TheWatchover.Models;

/// <summary>Type of a single diff line.</summary>
public enum DiffLineType : byte
{
    Unchanged,
    Added,
    Removed,
}

/// <summary>A single line produced by the diff engine.</summary>
public sealed class DiffLine
{
    public required string Content { get; init; }
    public DiffLineType Type { get; init; }
    public int LeftLine { get; init; }
    public int RightLine { get; init; }
}

/// <summary>Result of a two-file diff.</summary>
public sealed class DiffResult
{
    public List<DiffLine> Lines { get; init; } = new();
    public bool HasChanges { get; set; }
    public int AddedCount { get; set; }
    public int RemovedCount { get; set; }
}

/// <summary>Summary of where a diff occurred.</summary>
public sealed class ChangeSummary
{
    /// <summary>
    /// Only meaningful when HasChanges is true; ToString ignores both line fields otherwise.
    /// </summary>
    public int FirstChangedLine { get; set; }
    public int LastChangedLine { get; set; }
    public int AddedCount { get; set; }
    public int RemovedCount { get; set; }
    public bool HasChanges { get; set; }

    /// <summary>
    /// Shows a single line number when the first and last changed lines match, otherwise a range,
    /// then the counts; for example lines 4 to 9 with three added and one removed gives "Lines 4-9
    /// (+3/-1)".
    /// </summary>
    public override string ToString() => HasChanges
        ? $"{(FirstChangedLine == LastChangedLine ? $"Line {FirstChangedLine}" : $"Lines {FirstChangedLine}-{LastChangedLine}")} (+{AddedCount}/-{RemovedCount})"
        : "No changes";
}
