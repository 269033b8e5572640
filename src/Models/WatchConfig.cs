using System.Collections.Generic;
using System.IO;

namespace TheWatchover.Models;

/// <summary>
/// Configuration for which folder is watched and which file patterns are included.
/// </summary>
public sealed class WatchConfig
{
    /// <summary>The base folder to monitor.</summary>
    public string BaseFolder { get; set; } = string.Empty;

    /// <summary>Glob-like patterns of files to watch, e.g. *.cpp, Makefile.</summary>
    public List<string> IncludePatterns { get; set; } = new();

    /// <summary>Glob-like patterns of paths to exclude, e.g. build/*, .git/*.</summary>
    public List<string> ExcludePatterns { get; set; } = new();

    /// <summary>Whether to recurse into sub-folders.</summary>
    public bool Recursive { get; set; } = true;

    /// <summary>
    /// Checks the disk on every read, so the result can change between calls without any property
    /// being set.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(BaseFolder) && Directory.Exists(BaseFolder);

    /// <summary>Returns true if the path is not excluded and matches an include pattern (or none are set).</summary>
    public bool MatchesFile(string filePath)
    {
        string rel = Path.GetRelativePath(BaseFolder, filePath);
        string filename = Path.GetFileName(filePath);

        // Exclusions are checked first and win over includes, so "*.dll" under an included folder
        // is still skipped.
        foreach (string pat in ExcludePatterns)
            if (GlobMatch(rel, pat) || GlobMatch(filename, pat))
                return false;

        // An empty include list accepts every file that was not excluded.
        if (IncludePatterns.Count == 0) return true;

        foreach (string pat in IncludePatterns)
            if (GlobMatch(rel, pat) || GlobMatch(filename, pat))
                return true;

        return false;
    }

    /// <summary>Simple glob matching: * matches any sequence of chars, ? one char.</summary>
    private static bool GlobMatch(string text, string pattern)
    {
        // Backslashes become forward slashes so Windows paths match patterns written with '/'.
        string t = text.Replace('\\', '/');
        string p = pattern.Replace('\\', '/');

        int ti = 0, pi = 0, starI = -1, tStarI = -1;
        while (ti < t.Length)
        {
            // The comparison ignores case, so "*.CPP" matches "main.cpp".
            if (pi < p.Length && (p[pi] == '?' || char.ToLowerInvariant(p[pi]) == char.ToLowerInvariant(t[ti])))
            {
                ti++; pi++;
            }
            else if (pi < p.Length && p[pi] == '*')
            {
                // Remembers the latest star and the text position it started at, so a later
                // mismatch can retry from there.
                tStarI = ti;
                starI = pi;
                pi++;
            }
            else if (starI >= 0)
            {
                // Backtracks by letting the last star take one more character, then resumes
                // matching just after that star.
                ti = ++tStarI;
                pi = starI + 1;
            }
            else
            {
                return false;
            }
        }
        while (pi < p.Length && p[pi] == '*') pi++;
        return pi == p.Length;
    }

    /// <summary>Default include patterns for a typical C/C++/Python/JS project.</summary>
    public static List<string> DefaultIncludePatterns() => new()
    {
        "*.cpp", "*.c", "*.h", "*.hpp", "*.cs", "*.py", "*.js", "*.ts", "*.json",
        "*.xml", "*.md", "*.txt", "*.css", "*.html", "*.yaml", "*.yml", "*.toml",
        "*.sh", "*.cmake", "CMakeLists.txt", "meson.build", "Makefile", "*.csproj", "*.xaml",
    };

    /// <summary>Default exclude patterns to skip build artefacts and tooling folders.</summary>
    public static List<string> DefaultExcludePatterns() => new()
    {
        "build/*", "build-*/*", ".git/*", ".svn/*", "node_modules/*", "__pycache__/*",
        "*.o", "*.a", "*.so", "*.pyc", ".cache/*", ".vscode/*", ".idea/*",
        "bin/*", "obj/*", "*.dll", "*.exe", "*.pdb",
    };
}
