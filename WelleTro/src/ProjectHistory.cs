/*
 * Keeps a list of recently opened projects in a JSON file under the shared settings directory.
 * Load reads the file, and any failure gives an empty history. Record, Remove, RemoveMissing and
 * Clear change the in-memory list and write it back through Save. Normalize is the shared cleanup
 * step: it makes paths absolute, drops duplicates case-insensitively, sorts newest first and keeps
 * at most 500 entries. Filter searches the list without saving.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class ProjectHistoryEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";
    [JsonPropertyName("project_name")]
    public string ProjectName { get; set; } = "";
    [JsonPropertyName("last_opened_utc")]
    public DateTime LastOpenedUtc { get; set; } = DateTime.UtcNow;
    [JsonIgnore]
    public string DisplayText => (string.IsNullOrWhiteSpace(ProjectName)
        ? System.IO.Path.GetFileNameWithoutExtension(Path) : ProjectName.Trim()) + "  —  " + Path;
    public override string ToString() => DisplayText;
}

public sealed class ProjectHistorySettings
{
    public const int MaxEntries = 500;
    [JsonPropertyName("projects")]
    public List<ProjectHistoryEntry> Projects { get; set; } = new();
    [JsonPropertyName("settings_version")]
    public int SettingsVersion { get; set; } = 1;

    public static string SettingsPath => Path.Combine(
        ChatGptIntegrationSettings.SettingsDirectory, "project-history.json");

    public static ProjectHistorySettings Load()
    {
        try
        {
            // A missing file gives an empty history, and no file is created until the next Save.
            if (!File.Exists(SettingsPath)) return new ProjectHistorySettings();
            var settings = JsonSerializer.Deserialize<ProjectHistorySettings>(
                File.ReadAllText(SettingsPath), FcJson.Options) ?? new ProjectHistorySettings();
            // A JSON value of "projects": null would leave the list null, and Normalize could not
            // enumerate it.
            settings.Projects ??= new List<ProjectHistoryEntry>();
            settings.Normalize();
            return settings;
        }
        catch { return new ProjectHistorySettings(); }
    }

    public void Record(string path, string projectName)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { path = Path.GetFullPath(path); } catch { return; }
        // Matching is case-insensitive, so reopening a project moves it to the top with a fresh
        // name and time instead of adding a duplicate.
        Projects.RemoveAll(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
        Projects.Insert(0, new ProjectHistoryEntry
        {
            Path = path, ProjectName = projectName?.Trim() ?? "", LastOpenedUtc = DateTime.UtcNow
        });
        Normalize();
        Save();
    }

    public bool Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try { path = Path.GetFullPath(path); } catch { return false; }
        var removed = Projects.RemoveAll(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed) Save();
        return removed;
    }

    public int RemoveMissing()
    {
        Normalize();
        // The missing entries are collected into an array first, so the count returned is the
        // number actually dropped.
        var missing = Projects.Where(x => !File.Exists(x.Path)).ToArray();
        if (missing.Length == 0) return 0;
        var paths = new HashSet<string>(missing.Select(x => x.Path), StringComparer.OrdinalIgnoreCase);
        Projects.RemoveAll(x => paths.Contains(x.Path));
        Save();
        return missing.Length;
    }

    public int Clear()
    {
        var removed = Projects.Count;
        Projects.Clear();
        Save();
        return removed;
    }

    public IReadOnlyList<ProjectHistoryEntry> Filter(string query)
    {
        Normalize();
        // Each space-separated token must appear somewhere (AND match), so "demo src" keeps only
        // entries whose name or path contains both words.
        var tokens = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        IEnumerable<ProjectHistoryEntry> rows = Projects;
        if (tokens.Length > 0)
            rows = rows.Where(entry =>
            {
                var haystack = $"{entry.ProjectName} {Path.GetFileName(entry.Path)} {Path.GetDirectoryName(entry.Path)} {entry.Path}";
                return tokens.All(token => haystack.Contains(token, StringComparison.OrdinalIgnoreCase));
            });
        return rows.ToArray();
    }

    public void Save()
    {
        Normalize();
        // The version is reset to 1 on every write, whatever value was loaded.
        SettingsVersion = 1;
        Directory.CreateDirectory(ChatGptIntegrationSettings.SettingsDirectory);
        File.WriteAllText(SettingsPath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
    }

    private void Normalize()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Paths are made absolute before deduplication, so relative and absolute spellings of one
        // file collapse into one entry. seen.Add keeps the first occurrence in list order, which
        // is before sorting, so the entry Record just inserted at index 0 wins. A path that
        // GetFullPath rejects is kept unchanged.
        Projects = Projects.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Path))
            .Select(x => { try { x.Path = Path.GetFullPath(x.Path); } catch { } x.ProjectName ??= ""; return x; })
            .Where(x => seen.Add(x.Path))
            .OrderByDescending(x => x.LastOpenedUtc)
            .Take(MaxEntries)
            .ToList();
    }
}
