/*
 * Persists per-user settings for falling back to browser cookies when downloading, as JSON, and
 * turns them into an ordered list of browser specs. ResolveBrowserSpecs returns nothing while the
 * fallback is off, and a single "browser" or "browser:profile" spec when a browser is named. In
 * auto mode it returns the installed browsers in a fixed order, with the last successful one moved
 * up. RecordSuccessfulBrowserSpec feeds that preference back and saves. A browser counts as
 * installed only if its profile folder exists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class DownloadAuthenticationSettings
{
    [JsonPropertyName("browser_cookie_fallback")] public bool BrowserCookieFallback { get; set; }
    [JsonPropertyName("browser")] public string Browser { get; set; } = "auto";
    [JsonPropertyName("profile")] public string? Profile { get; set; }
    [JsonPropertyName("last_successful_browser")] public string? LastSuccessfulBrowser { get; set; }

    /// <summary>
    /// Stored in the same directory as ChatGptIntegrationSettings.
    /// </summary>
    public static string SettingsPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "download-authentication.json");

    /// <summary>
    /// A missing file, an unreadable file or invalid JSON all yield default settings, so Load never
    /// throws.
    /// </summary>
    public static DownloadAuthenticationSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new DownloadAuthenticationSettings();
            return JsonSerializer.Deserialize<DownloadAuthenticationSettings>(File.ReadAllText(SettingsPath), FcJson.Options)
                ?? new DownloadAuthenticationSettings();
        }
        catch { return new DownloadAuthenticationSettings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Copies the shared options before adding indentation, so the shared instance itself is
        // left unchanged.
        var options = new JsonSerializerOptions(FcJson.Options) { WriteIndented = true };
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, options));
    }

    public string? ResolveBrowserSpec() => ResolveBrowserSpecs().FirstOrDefault();

    public IReadOnlyList<string> ResolveBrowserSpecs()
    {
        if (!BrowserCookieFallback) return [];
        var browser = NormalizeBrowser(Browser);
        var profile = Profile?.Trim();
        // With Browser " Chrome " and Profile "Work" this yields "chrome:Work"; an explicitly
        // named browser is returned even if it isn't installed.
        if (browser != "auto") return [string.IsNullOrWhiteSpace(profile) ? browser : browser + ":" + profile];
        var specs = new List<string>();
        // In auto order the first hard-coded browser leads when installed, then the last
        // successful one, then the rest; AddInstalled drops repeats, so a remembered browser
        // appears only once.
        AddInstalled(specs, "firefox");
        AddInstalled(specs, NormalizeBrowser(LastSuccessfulBrowser));
        foreach (var candidate in new[] { "chrome", "edge", "brave", "vivaldi", "opera" }) AddInstalled(specs, candidate);
        return specs;
    }

    public void RecordSuccessfulBrowserSpec(string? browserSpec)
    {
        // Keeps the part before the first colon, so "edge:Default" records "edge"; null or unknown
        // names normalize to auto and nothing is saved.
        var browser = NormalizeBrowser((browserSpec ?? "").Split(':', 2)[0]);
        if (browser == "auto" || !IsBrowserInstalled(browser)) return;
        LastSuccessfulBrowser = browser;
        Save();
    }

    private static void AddInstalled(List<string> target, string browser)
    {
        // Skips auto, browsers that aren't installed, and names already listed, compared
        // case-insensitively.
        if (browser == "auto" || !IsBrowserInstalled(browser) || target.Contains(browser, StringComparer.OrdinalIgnoreCase)) return;
        target.Add(browser);
    }

    public static string? DetectBrowser() =>
        new[] { "firefox", "chrome", "edge", "brave", "vivaldi", "opera" }.FirstOrDefault(IsBrowserInstalled);

    public static bool IsBrowserInstalled(string browser)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Unknown names normalize to auto, map to an empty path, and report false.
        var path = NormalizeBrowser(browser) switch
        {
            "chrome" => Path.Combine(local, "Google", "Chrome", "User Data"),
            "edge" => Path.Combine(local, "Microsoft", "Edge", "User Data"),
            "brave" => Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"),
            "vivaldi" => Path.Combine(local, "Vivaldi", "User Data"),
            "firefox" => Path.Combine(roaming, "Mozilla", "Firefox", "Profiles"),
            "opera" => Path.Combine(roaming, "Opera Software", "Opera Stable"),
            _ => ""
        };
        return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
    }

    /// <summary>
    /// Canonical names come back trimmed and lowercased, a few display names map to them, and
    /// anything else, including null or empty, becomes auto.
    /// </summary>
    public static string NormalizeBrowser(string? value) => (value ?? "auto").Trim().ToLowerInvariant() switch
    {
        "auto" or "edge" or "chrome" or "firefox" or "vivaldi" or "brave" or "opera" => (value ?? "auto").Trim().ToLowerInvariant(),
        "google chrome" => "chrome",
        "microsoft edge" => "edge",
        "mozilla firefox" => "firefox",
        "brave browser" => "brave",
        "auto (recommended)" => "auto",
        _ => "auto"
    };
}
