/*
 * Holds four interface preferences in a JSON file under the local application data folder, read
 * once at construction into one document object. Each setter writes the whole document back only
 * when its value changes, and write failures are ignored. Load upgrades files from older settings
 * versions and saves the upgraded form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;

namespace WelleTro.UI;

public sealed class UiPreferencesStore
{
    private readonly string _path;
    private PreferencesDocument _document = new();

    public UiPreferencesStore()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxvoTro", "VideoStudio");
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "ui-preferences.json");
        // Nothing is written when the file is missing, and the document defaults (every option
        // off, version 4) stay in memory.
        Load();
    }

    public bool AutoSaveProjectChanges => _document.AutoSaveProjectChanges;
    public bool RunInBackground => _document.RunInBackground;
    public bool StartWithWindows => _document.StartWithWindows;
    public SavedWindowBounds? WindowBounds => _document.WindowBounds;

    public void SetAutoSaveProjectChanges(bool enabled)
    {
        if (_document.AutoSaveProjectChanges == enabled) return;
        _document.AutoSaveProjectChanges = enabled;
        Save();
    }

    public void SetRunInBackground(bool enabled)
    {
        if (_document.RunInBackground == enabled) return;
        _document.RunInBackground = enabled;
        Save();
    }

    public void SetStartWithWindows(bool enabled)
    {
        if (_document.StartWithWindows == enabled) return;
        _document.StartWithWindows = enabled;
        Save();
    }

    public void SetWindowBounds(SavedWindowBounds bounds)
    {
        // Records compare by value, so bounds equal in every field to the saved ones cause no
        // write.
        if (_document.WindowBounds == bounds) return;
        _document.WindowBounds = bounds;
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            _document = JsonSerializer.Deserialize<PreferencesDocument>(File.ReadAllText(_path), FcJson.Options) ?? new PreferencesDocument();
            // A file from before version 3 moves its old start_minimized value into
            // run_in_background and turns start_with_windows off. A version-2 file with
            // start_minimized true therefore loads with run_in_background true.
            if (_document.SettingsVersion < 3)
            {
                _document.RunInBackground = _document.StartMinimized;
                _document.StartWithWindows = false;
            }
            // Raising the version and saving makes these migrations run once. A file without
            // settings_version keeps the initializer's 4 and is not migrated.
            if (_document.SettingsVersion < 4)
            {
                _document.StartMinimized = false;
                _document.SettingsVersion = 4;
                Save();
            }
        }
        catch
        {
            // An unreadable file leaves defaults in memory, and it is rewritten only when a setter
            // changes a value.
            _document = new PreferencesDocument();
        }
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(
                _document,
                new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
        }
        catch
        {
            // Best-effort UI state; never block editing on storage failures.
        }
    }

    private sealed class PreferencesDocument
    {
        [JsonPropertyName("auto_save_project_changes")]
        public bool AutoSaveProjectChanges { get; set; }

        [JsonPropertyName("run_in_background")]
        public bool RunInBackground { get; set; }

        /// <summary>
        /// Read only for migration, and Load clears it when upgrading an older file.
        /// </summary>
        [JsonPropertyName("start_minimized")]
        public bool StartMinimized { get; set; }

        [JsonPropertyName("start_with_windows")]
        public bool StartWithWindows { get; set; }

        [JsonPropertyName("window_bounds")]
        public SavedWindowBounds? WindowBounds { get; set; }

        /// <summary>
        /// The default of 4 marks newly created documents as current.
        /// </summary>
        [JsonPropertyName("settings_version")]
        public int SettingsVersion { get; set; } = 4;
    }
}

/// <summary>
/// The main window's position, size and state when it last closed.
/// </summary>
public sealed record SavedWindowBounds(
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("width")] double Width,
    [property: JsonPropertyName("height")] double Height,
    [property: JsonPropertyName("window_state")] WindowState WindowState)
{
    /// <summary>
    /// Joins X and Y into one point, and is not serialized because X and Y already are.
    /// </summary>
    [JsonIgnore]
    public PixelPoint Position => new(X, Y);
}

/// <summary>
/// Remembers that the welcome and AI setup window has been shown, with a marker file beside the
/// other interface settings, so it opens by itself only once per user.
/// </summary>
internal static class FirstRunOnboardingStore
{
    /// <summary>
    /// Rebuilt on each access, in the same folder as the preference and history files.
    /// </summary>
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxvoTro", "VideoStudio", "first-run-complete.json");

    /// <summary>
    /// Only the file's existence is checked, and this check does not read its contents.
    /// </summary>
    public static bool ShouldShow => !File.Exists(MarkerPath);

    public static void MarkShown()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
            // The content is only a timestamp, and ShouldShow looks only at whether the file
            // exists.
            File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new { completed_utc = DateTime.UtcNow }));
        }
        catch
        {
            // A marker that cannot be written only means the welcome window shows again.
        }
    }
}
