/*
 * Edits the setting that retries failed downloads with browser cookies. The constructor loads
 * DownloadAuthenticationSettings once and shows its fallback flag, browser and profile in
 * controls. The values are written back only when Save is pressed, and Cancel or closing the
 * window leaves the stored settings untouched. Browsers are stored as normalized ids and shown as
 * combo box display names. NormalizeBrowser and DisplayBrowser translate between the two, so the
 * combo's item texts must stay in step with the switch at the bottom.
 */
namespace WelleTro;

public sealed class DownloadAuthenticationForm : ProfessionalForm
{
    /// <summary>
    /// Loaded in the constructor and changed only by SaveAndClose, which then persists it.
    /// </summary>
    private readonly DownloadAuthenticationSettings _settings;
    private readonly CheckBox _fallback = new() { AutoSize = true, Text = "Retry failed downloads using my signed-in browser cookies" };
    private readonly ComboBox _browser = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly TextBox _profile = new() { Width = 280, PlaceholderText = "Optional browser profile name/path" };
    /// <summary>
    /// Shows the browser Auto would pick, and is blank when a specific browser is chosen.
    /// </summary>
    private readonly Label _detected = new() { AutoSize = true, ForeColor = SystemColors.GrayText };

    public DownloadAuthenticationForm()
    {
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
        // SelectedItem matches by item text, so the stored id is first mapped to its display name.
        // An unmatched name leaves the index at -1, which the next check replaces with the first
        // item, Auto.
        _browser.SelectedItem = DisplayBrowser(_settings.Browser);
        if (_browser.SelectedIndex < 0)
        {
            _browser.SelectedIndex = 0;
        }
        _profile.Text = _settings.Profile ?? "";
        // Called directly because the SelectedIndexChanged handler is attached only at the end of
        // the constructor, after the initial selection has already been made.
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

        // RightToLeft puts the first added button, Save, at the right edge, then Cancel, then
        // Help.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(14, 8, 14, 8), FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var save = new Button { Text = "Save", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true };
        var help = new Button { Text = "Help", AutoSize = true };
        save.Click += (_, _) => SaveAndClose();
        // Cancel never touches _settings, so nothing from the controls is saved.
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        help.Click += (_, _) => HelpDocumentService.OpenGeneralHelpSection(this, "download-authentication");
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(help);
        Controls.Add(layout);
        Controls.Add(buttons);
        buttons.BringToFront();
        _browser.SelectedIndexChanged += (_, _) => UpdateDetected();
        // Enter triggers Save and Escape triggers Cancel while the dialog has focus.
        AcceptButton = save;
        CancelButton = cancel;
    }

    private void SaveAndClose()
    {
        _settings.BrowserCookieFallback = _fallback.Checked;
        // The same NormalizeBrowser mapping that UpdateDetected uses turns the display text back
        // into the id kept in the settings.
        _settings.Browser = DownloadAuthenticationSettings.NormalizeBrowser(_browser.SelectedItem?.ToString());
        // A blank or whitespace-only profile is stored as null rather than as text, and any other
        // entry is trimmed.
        _settings.Profile = string.IsNullOrWhiteSpace(_profile.Text) ? null : _profile.Text.Trim();
        _settings.Save();
        DialogResult = DialogResult.OK;
        Close();
    }

    private void UpdateDetected()
    {
        // Detection runs only for the Auto choice. DetectBrowser's result is shown through
        // DisplayBrowser, and a blank result reports that no supported browser was found.
        var selected = DownloadAuthenticationSettings.NormalizeBrowser(_browser.SelectedItem?.ToString());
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

    /// <summary>
    /// Normalizes first and then matches the lower-case ids, so null or any unlisted value is shown
    /// as Auto.
    /// </summary>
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
