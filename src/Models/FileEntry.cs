using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TheWatchover.Models;

/// <summary>Represents a file or folder node in the file tree.</summary>
public sealed class FileEntry
{
    /// <summary>Absolute path of this entry.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>File or folder name (for display).</summary>
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>Depth level (0 = top of watched folder).</summary>
    public int Depth(string baseFolder)
        => System.IO.Path.GetRelativePath(baseFolder, Path).Split(System.IO.Path.DirectorySeparatorChar).Length - 1;

    public bool IsDirectory { get; set; }
    public List<FileEntry> Children { get; } = new();

    /// <summary>Current modification state for the visual indicator.</summary>
    public ChangeState State { get; set; } = ChangeState.Unchanged;

    /// <summary>True = expanded in the tree view.</summary>
    public bool Expanded { get; set; } = false;

    public FileEntry? FindChild(string path)
    {
        foreach (FileEntry child in Children)
        {
            // Paths compare without regard to case, following Windows file name rules.
            if (string.Equals(child.Path, path, StringComparison.OrdinalIgnoreCase)) return child;
            if (child.IsDirectory)
            {
                // Searches depth first through directories only; the entry itself is never
                // checked, only its descendants.
                FileEntry? found = child.FindChild(path);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>
    /// True when this entry itself or any entry below it is not Unchanged, so a folder shows
    /// changes inside it.
    /// </summary>
    public bool HasModifiedDescendant() =>
        State != ChangeState.Unchanged ||
        Children.Any(c => c.HasModifiedDescendant());

    public void ClearState()
    {
        State = ChangeState.Unchanged;
        foreach (FileEntry c in Children) c.ClearState();
    }

    public void SortChildren()
    {
        // Folders come before files, and within each group names sort by case-insensitive name.
        Children.Sort((a, b) =>
        {
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });
        foreach (FileEntry c in Children.Where(c => c.IsDirectory)) c.SortChildren();
    }

    public FileEntry AddChild(FileEntry child)
    {
        Children.Add(child);
        // The whole subtree is re-sorted on every add, so the new entry's index cannot be kept
        // from before the sort.
        SortChildren();
        // Returns the first child whose path matches regardless of case, which is an older child
        // if one shares the path.
        return Children.First(c => string.Equals(c.Path, child.Path, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>How a file/folder changed relative to the watch baseline.</summary>
public enum ChangeState
{
    Unchanged,
    Created,
    Modified,
    Deleted,
    Reloaded,
}
