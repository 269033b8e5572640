/*
 * Reads and writes the watch settings as a small key=value text file under the user's
 * application-data folder, and keeps named pattern presets as separate files in a presets
 * subfolder beside it. Load and Save round-trip the same four keys, and lists are stored joined by
 * semicolons. Missing files and folders count as empty rather than as errors, so Load,
 * ListPresets, LoadPreset and DeletePreset can all run before anything has been saved.
 */
using System.IO;
using TheWatchover.Models;

namespace TheWatchover.Services;

public sealed class ConfigManager
{
    private readonly string _configDir;
    private readonly string _configPath;
    private readonly string _presetsDir;

    /// <summary>
    /// All three paths come from the per-user application-data folder; no folder is created here,
    /// only later by Save or SavePreset through Directory.CreateDirectory.
    /// </summary>
    public ConfigManager()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _configDir = Path.Combine(appData, "TheWatchover");
        _configPath = Path.Combine(_configDir, "config.ini");
        _presetsDir = Path.Combine(_configDir, "presets");
    }

    public bool Exists() => File.Exists(_configPath);

    public WatchConfig Load()
    {
        var config = new WatchConfig();
        // With no file yet, the defaults of a new WatchConfig are returned.
        if (!File.Exists(_configPath)) return config;

        foreach (string line in File.ReadAllLines(_configPath))
        {
            string trimmed = line.Trim();
            int eq = trimmed.IndexOf('=');
            // Lines without '=', such as the section headers Save writes, and lines starting with
            // '=' are skipped; only the first '=' splits, so a value may itself contain '='.
            if (eq <= 0) continue;
            string key = trimmed[..eq].Trim();
            string value = trimmed[(eq + 1)..].Trim();

            switch (key)
            {
                case "base_folder": config.BaseFolder = value; break;
                // Only the exact lowercase text true gives true, which matches what Save writes;
                // True or 1 read as false.
                case "recursive": config.Recursive = value == "true"; break;
                // Empty items are dropped, so include=*.cs;;*.md gives two patterns and an empty
                // value gives an empty list; unknown keys fall through the switch and are ignored.
                case "include": config.IncludePatterns = [.. value.Split(';', StringSplitOptions.RemoveEmptyEntries)]; break;
                case "exclude": config.ExcludePatterns = [.. value.Split(';', StringSplitOptions.RemoveEmptyEntries)]; break;
            }
        }

        return config;
    }

    public void Save(WatchConfig config)
    {
        Directory.CreateDirectory(_configDir);
        // The StreamWriter replaces any existing file and is flushed and closed when the using
        // scope ends.
        using var writer = new StreamWriter(_configPath);
        writer.WriteLine("[Watch]");
        writer.WriteLine("base_folder=" + config.BaseFolder);
        writer.WriteLine("recursive=" + config.Recursive.ToString().ToLowerInvariant());
        writer.WriteLine();
        writer.WriteLine("[Patterns]");
        writer.WriteLine("include=" + string.Join(";", config.IncludePatterns));
        writer.WriteLine("exclude=" + string.Join(";", config.ExcludePatterns));
    }

    public List<string> ListPresets()
    {
        // Without a presets folder there are no presets, so an empty list is returned instead of
        // an exception.
        if (!Directory.Exists(_presetsDir)) return [];
        // Preset names are the file names without the .preset extension, sorted with the default
        // string comparer.
        return Directory.EnumerateFiles(_presetsDir, "*.preset")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .OrderBy(n => n)
            .ToList();
    }

    public (List<string> include, List<string> exclude) LoadPreset(string name)
    {
        // The name is placed into the file name unchanged, so it must be usable as part of a file
        // name.
        string path = Path.Combine(_presetsDir, name + ".preset");
        List<string> include = [], exclude = [];
        // An unknown preset yields two empty lists, not an error.
        if (!File.Exists(path)) return (include, exclude);

        foreach (string line in File.ReadAllLines(path))
        {
            string trimmed = line.Trim();
            if (trimmed.StartsWith('[')) continue;
            int eq = trimmed.IndexOf('=');
            if (eq <= 0) continue;
            string key = trimmed[..eq].Trim();
            string value = trimmed[(eq + 1)..].Trim();
            if (key == "include") include = [.. value.Split(';', StringSplitOptions.RemoveEmptyEntries)];
            else if (key == "exclude") exclude = [.. value.Split(';', StringSplitOptions.RemoveEmptyEntries)];
        }

        return (include, exclude);
    }

    public void SavePreset(string name, List<string> include, List<string> exclude)
    {
        // An existing preset of the same name is replaced; the file holds only the include and
        // exclude keys, in the format LoadPreset parses.
        Directory.CreateDirectory(_presetsDir);
        string path = Path.Combine(_presetsDir, name + ".preset");
        using var writer = new StreamWriter(path);
        writer.WriteLine("[Patterns]");
        writer.WriteLine("include=" + string.Join(";", include));
        writer.WriteLine("exclude=" + string.Join(";", exclude));
    }

    public void DeletePreset(string name)
    {
        string path = Path.Combine(_presetsDir, name + ".preset");
        // Deleting a preset that does not exist does nothing.
        if (File.Exists(path)) File.Delete(path);
    }
}
