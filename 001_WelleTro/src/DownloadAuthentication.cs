using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Dialog that edits and saves DownloadAuthenticationSettings. Save writes the settings to disk;
/// Cancel closes the dialog without writing anything.
/// </summary>
public sealed class DownloadAuthenticationForm : ProfessionalForm
{
    private readonly DownloadAuthenticationSettings _settings;
    private readonly CheckBox _fallback = new() { AutoSize = true, Text = "Retry failed downloads using my signed-in browser cookies" };
    private readonly ComboBox _browser = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly TextBox _profile = new() { Width = 280, PlaceholderText = "Optional browser profile name/path" };
    private readonly Label _detected = new() { AutoSize = true, ForeColor = SystemColors.GrayText };

    public DownloadAuthenticationForm()
    {
        // The settings are loaded once here. SaveAndClose changes this same instance in place, so
        // LastSuccessfulBrowser is kept as it was.
        _settings = DownloadAuthenticationSettings.Load();
        Text = "Download Authentication";
        AppInfo.ApplyAppIcon(this);
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Width = 780;
        Height = 520;
        MinimumSize = new Size(700, 460);

        _browser.Items.AddRange(["Auto (recommended)", "Chrome", "Edge", "Firefox", "Brave", "Vivaldi", "Opera"]);
        _fallback.Checked = _settings.BrowserCookieFallback;
        // Settings values are normalized to display text. Anything unrecognised maps to the Auto
        // entry.
        _browser.SelectedItem = DisplayBrowser(_settings.Browser);
        // Guard so that a display string missing from the items list still leaves something
        // selected.
        if (_browser.SelectedIndex < 0)
        {
            _browser.SelectedIndex = 0;
        }
        _profile.Text = _settings.Profile ?? "";
        // Runs before the SelectedIndexChanged handler is attached, so the initial label text has
        // to be set by hand.
        UpdateDetected();

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 6 };
        layout.AutoScroll = true;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "Age-gated or sign-in-required sources can need your existing browser login. WELTETEC never asks for or stores your Google password. Normal downloads stay anonymous; browser cookies are used only as a fallback after a normal yt-dlp attempt fails."
        });
        layout.Controls.Add(_fallback);
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        row.Controls.Add(new Label { Text = "Browser:", AutoSize = true, Padding = new Padding(0, 7, 6, 0) });
        row.Controls.Add(_browser);
        row.Controls.Add(_detected);
        layout.Controls.Add(row);
        var profileRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        profileRow.Controls.Add(new Label { Text = "Profile:", AutoSize = true, Padding = new Padding(0, 7, 6, 0) });
        profileRow.Controls.Add(_profile);
        layout.Controls.Add(profileRow);
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            ForeColor = SystemColors.GrayText,
            Text = "Leave Profile blank to let yt-dlp use the browser's most recently accessed profile. Auto now always prefers Firefox first when Firefox is installed, then the last successful non-Firefox browser and the remaining Chromium browsers. This avoids known Windows Chromium cookie-lock/decryption problems while still falling back to Chrome/Edge/Brave/Vivaldi/Opera when useful. Explicitly choosing Chrome uses Chrome only. Cookies are read directly by yt-dlp at download time and are not copied into the WELTETEC project."
        });
        layout.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            ForeColor = SystemColors.GrayText,
            Text = "Use authenticated downloads only for sources you are allowed to access. YouTube may change authentication requirements, and yt-dlp warns that excessive authenticated downloading can put an account at risk."
        });

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(14, 8, 14, 8), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var save = new Button { Text = "Save", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true };
        var help = new Button { Text = "Help", AutoSize = true };
        save.Click += (_, _) => SaveAndClose();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        help.Click += (_, _) => HelpDocumentService.OpenGeneralHelpSection(this, "download-authentication");
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(help);
        Controls.Add(layout);
        Controls.Add(buttons);
        // Brings the bottom-docked button bar to the front of the z-order so the filled layout
        // doesn't overlap it.
        buttons.BringToFront();
        _browser.SelectedIndexChanged += (_, _) => UpdateDetected();
        AcceptButton = save;
        CancelButton = cancel;
    }

    private void SaveAndClose()
    {
        _settings.BrowserCookieFallback = _fallback.Checked;
        _settings.Browser = DownloadAuthenticationSettings.NormalizeBrowser(_browser.SelectedItem?.ToString());
        // A blank profile is stored as null so that yt-dlp chooses the profile itself.
        _settings.Profile = string.IsNullOrWhiteSpace(_profile.Text) ? null : _profile.Text.Trim();
        _settings.Save();
        DialogResult = DialogResult.OK;
        Close();
    }

    private void UpdateDetected()
    {
        var selected = DownloadAuthenticationSettings.NormalizeBrowser(_browser.SelectedItem?.ToString());
        // The detected-browser hint appears only for Auto. Picking a browser explicitly clears it.
        if (selected == "auto")
        {
            var detected = DownloadAuthenticationSettings.DetectBrowser();
            _detected.Text = string.IsNullOrWhiteSpace(detected) ? "No supported browser detected" : "Detected: " + DisplayBrowser(detected);
        }
        else
        {
            _detected.Text = "";
        }
    }

    private static string DisplayBrowser(string? browser) => DownloadAuthenticationSettings.NormalizeBrowser(browser) switch
    {
        "chrome" => "Chrome",
        "edge" => "Edge",
        "firefox" => "Firefox",
        "brave" => "Brave",
        "vivaldi" => "Vivaldi",
        "opera" => "Opera",
        _ => "Auto (recommended)"
    };
}

/// <summary>
/// Persisted choice for the browser-cookie fallback, stored as snake_case JSON.
/// </summary>
public sealed class DownloadAuthenticationSettings
{
    [JsonPropertyName("browser_cookie_fallback")] public bool BrowserCookieFallback { get; set; }
    [JsonPropertyName("browser")] public string Browser { get; set; } = "auto";
    [JsonPropertyName("profile")] public string? Profile { get; set; }
    [JsonPropertyName("last_successful_browser")] public string? LastSuccessfulBrowser { get; set; }

    public static string SettingsPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "download-authentication.json");

    /// <summary>
    /// Never throws. A missing, unreadable or malformed file, or a JSON null, all give the
    /// defaults: fallback off, browser auto.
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
        var options = new JsonSerializerOptions(FcJson.Options) { WriteIndented = true };
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, options));
    }

    public string? ResolveBrowserSpec() => ResolveBrowserSpecs().FirstOrDefault();

    /// <summary>
    /// Returns an empty list when the fallback is off. An explicit browser gives exactly one spec,
    /// written as browser or browser:profile. Auto gives the installed browsers in order (Firefox,
    /// then the last browser that succeeded, then the Chromium browsers) with no duplicates, and
    /// the profile is not used.
    /// </summary>
    public IReadOnlyList<string> ResolveBrowserSpecs()
    {
        if (!BrowserCookieFallback) return [];
        var browser = NormalizeBrowser(Browser);
        var profile = Profile?.Trim();
        if (browser != "auto") return [string.IsNullOrWhiteSpace(profile) ? browser : browser + ":" + profile];
        var specs = new List<string>();
        AddInstalled(specs, "firefox");
        AddInstalled(specs, NormalizeBrowser(LastSuccessfulBrowser));
        foreach (var candidate in new[] { "chrome", "edge", "brave", "vivaldi", "opera" }) AddInstalled(specs, candidate);
        return specs;
    }

    /// <summary>
    /// Only the part before the first ':' counts, so "edge:Default" records edge. Values that
    /// aren't recognised or aren't installed are ignored and nothing is written to disk.
    /// </summary>
    public void RecordSuccessfulBrowserSpec(string? browserSpec)
    {
        var browser = NormalizeBrowser((browserSpec ?? "").Split(':', 2)[0]);
        if (browser == "auto" || !IsBrowserInstalled(browser)) return;
        LastSuccessfulBrowser = browser;
        Save();
    }

    /// <summary>
    /// Skips auto, which is what unknown names normalize to, and also skips browsers that aren't
    /// installed or are already in the list.
    /// </summary>
    private static void AddInstalled(List<string> target, string browser)
    {
        if (browser == "auto" || !IsBrowserInstalled(browser) || target.Contains(browser, StringComparer.OrdinalIgnoreCase)) return;
        target.Add(browser);
    }

    public static string? DetectBrowser() =>
        new[] { "firefox", "chrome", "edge", "brave", "vivaldi", "opera" }.FirstOrDefault(IsBrowserInstalled);

    /// <summary>
    /// A browser counts as installed if its user-data or profile folder exists in the current
    /// user's AppData. No executable is checked.
    /// </summary>
    public static bool IsBrowserInstalled(string browser)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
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
    /// Matching ignores case and surrounding spaces. Display names map to ids, and any other value,
    /// including null, becomes "auto". For example, " Google Chrome " gives "chrome".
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
