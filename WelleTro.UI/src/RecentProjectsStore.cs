/*
 * Keeps recently opened project paths in a JSON history file under the local application data
 * folder, loaded once at construction. Changes pass through Normalize, which makes paths absolute,
 * sorts newest first, drops duplicate paths and caps the list. They then pass through Save, which
 * rewrites the whole file and swallows failures, so memory can run ahead of disk.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro.UI;

internal sealed class RecentProjectsStore
{
    /// <summary>
    /// Applied after sorting, so the oldest entries past this count are the ones dropped.
    /// </summary>
    private const int Maximum = 500;
    private readonly string _path;
    private readonly string _legacyListPath;
    private List<RecentProjectEntry> _items = [];

    public RecentProjectsStore()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoTro", "VideoStudio");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "project-history.json");
        _legacyListPath = Path.Combine(directory, "recent-projects.json");
        // Load ends with a Save, so constructing the store rewrites the history file even when
        // nothing changed.
        Load();
    }

    /// <summary>
    /// A copied array, so later changes to the store do not alter it.
    /// </summary>
    public IReadOnlyList<RecentProjectEntry> Entries => _items.ToArray();
    public IReadOnlyList<RecentProjectEntry> ExistingEntries => _items.Where(x => x.Exists).ToArray();

    public IReadOnlyList<RecentProjectEntry> Filter(string query)
    {
        Normalize();
        // A null or blank query yields no tokens and returns every entry. Otherwise each token
        // must appear somewhere in the combined text, so "demo final" matches a project named Demo
        // in a folder called Final.
        var tokens = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IEnumerable<RecentProjectEntry> items = _items;
        if (tokens.Length > 0) items = items.Where(entry =>
        {
            var haystack = $"{entry.ProjectName} {Path.GetFileName(entry.Path)} {Path.GetDirectoryName(entry.Path)} {entry.Path}";
            return tokens.All(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase));
        });
        return items.ToArray();
    }

    public void Touch(string path, string? projectName = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { path = Path.GetFullPath(path); } catch { return; }
        // Removing first leaves one entry per path, and paths that differ only in letter case
        // count as the same project.
        _items.RemoveAll(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
        _items.Insert(0, new RecentProjectEntry
        {
            Path = path,
            ProjectName = projectName?.Trim() ?? "",
            LastOpenedUtc = DateTime.UtcNow
        });
        Normalize();
        Save();
    }

    public bool Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try { path = Path.GetFullPath(path); } catch { return false; }
        // The file is written only when an entry was actually removed.
        var removed = _items.RemoveAll(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed) Save();
        return removed;
    }

    public int RemoveMissing()
    {
        var removed = _items.RemoveAll(x => !x.Exists);
        if (removed > 0) Save();
        return removed;
    }

    public void Clear()
    {
        _items.Clear();
        Save();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var document = JsonSerializer.Deserialize<HistoryDocument>(File.ReadAllText(_path), FcJson.Options);
                _items = document?.Projects ?? [];
            }
            // The legacy list is merged only while no main history file exists; Normalize drops
            // duplicates, keeping whichever copy has the newer timestamp.
            if (!File.Exists(_path) && File.Exists(_legacyListPath))
            {
                var old = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_legacyListPath)) ?? [];
                var lastWrite = File.GetLastWriteTimeUtc(_legacyListPath);
                for (var i = 0; i < old.Count; i++)
                {
                    var path = old[i];
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    _items.Add(new RecentProjectEntry
                    {
                        Path = path,
                        ProjectName = Path.GetFileNameWithoutExtension(path),
                        LastOpenedUtc = lastWrite.AddMilliseconds(-i)
                    });
                }
            }
        }
        catch
        {
            // Any read or parse failure discards history.
            _items = [];
        }
        Normalize();
        // Writing here creates the main history file, so a legacy list is imported once and
        // skipped by later loads.
        Save();
    }

    private void Normalize()
    {
        // A case-insensitive set, so that after sorting newest first only the newest entry for
        // each path survives.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _items = _items
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Path))
            .Select(x =>
            {
                // A path that cannot be made absolute is kept as stored rather than dropped.
                try { x.Path = Path.GetFullPath(x.Path); } catch { }
                x.ProjectName ??= "";
                return x;
            })
            .OrderByDescending(x => x.LastOpenedUtc)
            .Where(x => seen.Add(x.Path))
            .Take(Maximum)
            .ToList();
    }

    private void Save()
    {
        try
        {
            Normalize();
            var document = new HistoryDocument { Projects = _items, SettingsVersion = 1 };
            File.WriteAllText(_path, JsonSerializer.Serialize(document, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
        }
        catch
        {
        }
    }

    private sealed class HistoryDocument
    {
        [JsonPropertyName("projects")]
        public List<RecentProjectEntry> Projects { get; set; } = [];
        [JsonPropertyName("settings_version")]
        public int SettingsVersion { get; set; } = 1;
    }
}

internal sealed class RecentProjectEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";
    [JsonPropertyName("project_name")]
    public string ProjectName { get; set; } = "";
    [JsonPropertyName("last_opened_utc")]
    public DateTime LastOpenedUtc { get; set; } = DateTime.UtcNow;
    [JsonIgnore]
    public bool Exists => File.Exists(Path);
    /// <summary>
    /// The project name when one was recorded, else the file name without its extension.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(ProjectName)
        ? System.IO.Path.GetFileNameWithoutExtension(Path) : ProjectName.Trim();
}
