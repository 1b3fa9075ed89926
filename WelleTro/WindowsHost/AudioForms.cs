using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>Shared pieces of the project audio windows.</summary>
internal static class AudioFormParts
{
    public const string AudioFilter = "Audio (*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg)|*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg|All files (*.*)|*.*";

    /// <summary>
    /// Levels are fractions from 0 to 1 shown as whole percent, so 0.12 shows as 12; out-of-range
    /// levels are clamped first because the control throws on values it cannot hold.
    /// </summary>
    public static NumericUpDown Percent(double level) => new() { Minimum = 0, Maximum = 100, DecimalPlaces = 0, Value = (decimal)Math.Round(Math.Clamp(level, 0, 1) * 100), Width = 90 };

    public static NumericUpDown Seconds(double value) => new() { Minimum = 0, Maximum = 86400, DecimalPlaces = 3, Increment = 0.1m, Value = (decimal)Math.Clamp(value, 0, 86400), Width = 120 };

    public static Control PathRow(TextBox box, string filter)
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Margin = Padding.Empty };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        box.Dock = DockStyle.Fill;
        var browse = new Button { Text = "Choose…", AutoSize = true };
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = filter, FileName = box.Text };
            // The owner is looked up at click time because the row has no form yet when it is
            // built.
            if (dialog.ShowDialog(row.FindForm()) == DialogResult.OK) box.Text = dialog.FileName;
        };
        row.Controls.Add(box, 0, 0); row.Controls.Add(browse, 1, 0);
        return row;
    }

    /// <summary>
    /// The exception is not caught here; the constructors that call this let it reach whoever opens
    /// the window.
    /// </summary>
    public static FcProject LoadRenderProject(Workspace ws)
    {
        var document = ProjectDocument.Load(ws.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("Project audio can be edited in render-ready projects only.");
        return document.RenderProject;
    }

    /// <summary>Saves after a one-time backup of the project as it was before audio edits.</summary>
    public static void Save(Workspace ws, FcProject project)
    {
        Directory.CreateDirectory(ws.BackupsDir);
        // The name is the project's base name plus ".before_project_audio_edits" and the extension
        // BackupProjectExtension gives for this project file.
        var backup = Path.Combine(ws.BackupsDir, Path.GetFileNameWithoutExtension(ws.ProjectFile) + ".before_project_audio_edits" + ProjectFileTypes.BackupProjectExtension(ws.ProjectFile));
        // Only the first save copies the file; later saves never overwrite the backup, so it keeps
        // the project as it was before any audio edit through these windows.
        if (!File.Exists(backup)) File.Copy(ws.ProjectFile, backup, false);
        FcJson.Save(ws.ProjectFile, project);
        McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
    }

    public static string? NullIfBlank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}

/// <summary>
/// The project's build audio in one place: narration, subtitles, the default music bed with its
/// normal and ducked levels, and the source-audio default and level.
/// </summary>
public sealed class ProjectAudioForm : ProfessionalForm
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;
    private readonly TextBox _narration = new();
    private readonly TextBox _subtitles = new();
    private readonly TextBox _music = new();
    private readonly NumericUpDown _musicStart;
    private readonly CheckBox _mixMusic = new() { AutoSize = true, Text = "Mix background music into builds" };
    private readonly NumericUpDown _musicVolume;
    private readonly NumericUpDown _duckVolume;
    private readonly CheckBox _autoDuck = new() { AutoSize = true, Text = "Duck music automatically under clips whose source audio is on" };
    private readonly CheckBox _mixSource = new() { AutoSize = true, Text = "Play source-clip audio by default" };
    private readonly NumericUpDown _sourceVolume;
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(700, 0) };

    public event Action? ProjectChanged;

    public ProjectAudioForm(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace; _tools = tools; _log = log;
        var project = AudioFormParts.LoadRenderProject(workspace);
        Text = "Project Audio & Subtitles — " + project.ProjectName; AppInfo.ApplyAppIcon(this);
        Width = 780; Height = 560; MinimumSize = new Size(640, 480);
        _narration.Text = project.Narration ?? ""; _subtitles.Text = project.Subtitles ?? ""; _music.Text = project.Music ?? "";
        _musicStart = AudioFormParts.Seconds(project.MusicAssetStart);
        _mixMusic.Checked = project.MixProjectMusic;
        _musicVolume = AudioFormParts.Percent(project.MusicVolume);
        _duckVolume = AudioFormParts.Percent(project.MusicDuckVolume);
        _autoDuck.Checked = project.AutoDuckMusicUnderSourceAudio;
        _mixSource.Checked = project.MixSourceAudio;
        _sourceVolume = AudioFormParts.Percent(project.SourceAudioVolume);

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(string label, Control control)
        {
            var row = grid.RowCount++;
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
            grid.Controls.Add(control, 1, row);
        }
        Row("Narration audio:", AudioFormParts.PathRow(_narration, AudioFormParts.AudioFilter));
        Row("Subtitles (SRT):", AudioFormParts.PathRow(_subtitles, "Subtitles (*.srt)|*.srt|All files (*.*)|*.*"));
        Row("Background music:", AudioFormParts.PathRow(_music, AudioFormParts.AudioFilter));
        Row("Music starts at (s):", _musicStart);
        Row("Music:", _mixMusic);
        Row("Music level %:", _musicVolume);
        Row("Ducked music level %:", _duckVolume);
        Row("Ducking:", _autoDuck);
        Row("Source audio:", _mixSource);
        Row("Source audio level %:", _sourceVolume);
        grid.Controls.Add(_status, 0, grid.RowCount++); grid.SetColumnSpan(_status, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var save = new Button { Text = "Save", AutoSize = true };
        var close = new Button { Text = "Close", AutoSize = true };
        var check = new Button { Text = "Check Files", AutoSize = true };
        buttons.Controls.Add(close); buttons.Controls.Add(save); buttons.Controls.Add(check);
        Controls.Add(grid); Controls.Add(buttons);
        UiDesignSystem.SetRole(save, UiActionRole.Primary);
        save.Click += (_, _) => SaveChanges();
        close.Click += (_, _) => Close();
        check.Click += async (_, _) => await CheckFilesAsync();
    }

    private void SaveChanges()
    {
        try
        {
            // The project is read again from disk rather than reusing the copy from the
            // constructor, so changes written elsewhere since the window opened survive; only the
            // audio fields below are replaced.
            var project = AudioFormParts.LoadRenderProject(_workspace);
            project.Narration = AudioFormParts.NullIfBlank(_narration.Text);
            project.Subtitles = AudioFormParts.NullIfBlank(_subtitles.Text);
            project.Music = AudioFormParts.NullIfBlank(_music.Text);
            project.MusicAssetStart = (double)_musicStart.Value;
            project.MixProjectMusic = _mixMusic.Checked;
            // The control shows whole percent and the project stores a fraction: 35 becomes 0.35.
            project.MusicVolume = (double)_musicVolume.Value / 100;
            project.MusicDuckVolume = (double)_duckVolume.Value / 100;
            project.AutoDuckMusicUnderSourceAudio = _autoDuck.Checked;
            project.MixSourceAudio = _mixSource.Checked;
            project.SourceAudioVolume = (double)_sourceVolume.Value / 100;
            AudioFormParts.Save(_workspace, project);
            _status.Text = "Project audio saved.";
            _log("Project audio & subtitles saved: " + Path.GetFileName(_workspace.ProjectFile));
            ProjectChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _status.Text = "Could not save: " + ex.Message;
        }
    }

    /// <summary>Probes the chosen narration and music so a missing or unreadable file shows before a build.</summary>
    private async Task CheckFilesAsync()
    {
        var lines = new List<string>();
        foreach (var (label, box) in new[] { ("Narration", _narration), ("Music", _music) })
        {
            if (string.IsNullOrWhiteSpace(box.Text)) continue;
            // Relative paths are resolved against the workspace before the check, while saving
            // stores the text as typed, trimmed.
            var path = _workspace.Resolve(box.Text.Trim());
            if (!File.Exists(path)) { lines.Add($"{label}: file not found."); continue; }
            try
            {
                var info = await new MediaProbeService(_tools, _log).ProbeAsync(path);
                lines.Add(info.HasAudio ? $"{label}: {SourceTimeService.Format(info.DurationSeconds)} of audio." : $"{label}: the file has no audio stream.");
            }
            catch (Exception ex)
            {
                lines.Add($"{label}: could not be read — {ex.Message}");
            }
        }
        // Subtitles are only checked for existence, never probed.
        if (!string.IsNullOrWhiteSpace(_subtitles.Text) && !File.Exists(_workspace.Resolve(_subtitles.Text.Trim()))) lines.Add("Subtitles: file not found.");
        _status.Text = lines.Count == 0 ? "No audio files are set." : string.Join("  ", lines);
    }
}

/// <summary>
/// Background-music sections: music files that play over their own timeline ranges in place of the
/// default music bed. Rows are edited in the grid and saved together.
/// </summary>
public sealed class MusicSectionsForm : ProfessionalForm
{
    private readonly Workspace _workspace;
    private readonly Action<string> _log;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
    private readonly Label _status = new() { AutoSize = true };

    public event Action? ProjectChanged;

    public MusicSectionsForm(Workspace workspace, Action<string> log)
    {
        _workspace = workspace; _log = log;
        var project = AudioFormParts.LoadRenderProject(workspace);
        Text = "Background Music Sections — " + project.ProjectName; AppInfo.ApplyAppIcon(this);
        Width = 1080; Height = 520; MinimumSize = new Size(760, 360);
        _grid.Columns.Add("id", "Id"); _grid.Columns["id"]!.Visible = false;
        _grid.Columns.Add("label", "Label");
        _grid.Columns.Add("asset", "Music file"); _grid.Columns["asset"]!.FillWeight = 220;
        foreach (var (name, header) in new[] { ("start", "Timeline start (s)"), ("duration", "Duration (s)"), ("assetStart", "File start (s)"), ("volume", "Level %"), ("fadeIn", "Fade in (s)"), ("fadeOut", "Fade out (s)") })
            _grid.Columns.Add(name, header);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "loop", HeaderText = "Loop" });
        foreach (var section in project.MusicSections.OrderBy(x => x.TimelineStart))
            _grid.Rows.Add(section.Id, section.Label ?? "", section.Asset, N(section.TimelineStart), N(section.Duration), N(section.AssetStart), N(section.Volume * 100), N(section.FadeIn), N(section.FadeOut), section.Loop);
        UiDesignSystem.AttachGridEmptyState(_grid, "No BGM sections. The default music bed plays over the whole timeline.");

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        var add = new Button { Text = "Add…", AutoSize = true };
        var remove = new Button { Text = "Remove Selected", AutoSize = true };
        var save = new Button { Text = "Save", AutoSize = true };
        var close = new Button { Text = "Close", AutoSize = true };
        buttons.Controls.Add(add); buttons.Controls.Add(remove); buttons.Controls.Add(save); buttons.Controls.Add(close); buttons.Controls.Add(_status);
        Controls.Add(_grid); Controls.Add(buttons);
        UiDesignSystem.SetRole(save, UiActionRole.Primary);
        add.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = AudioFormParts.AudioFilter, Title = "Choose BGM audio" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // A new section covers the timeline up to the end of the last clip, where each clip
            // ends at its start plus its duration floored at 0; clips ending at 12.5 and 40 give
            // 40, and an empty timeline gives 10 seconds.
            var end = AudioFormParts.LoadRenderProject(_workspace).Timeline.Select(x => x.TimelineStart + Math.Max(0, x.Duration)).DefaultIfEmpty(10).Max();
            // Cell order must match the column order set up above: id, label, file, start,
            // duration, file start, level, fade in, fade out, loop.
            _grid.Rows.Add(NewId(), Path.GetFileNameWithoutExtension(dialog.FileName), dialog.FileName, N(0), N(end), N(0), N(100), N(0.35), N(0.55), true);
            _status.Text = "Added — set its range, then Save.";
        };
        remove.Click += (_, _) =>
        {
            foreach (DataGridViewRow row in _grid.SelectedRows) _grid.Rows.Remove(row);
            _status.Text = "Removed — Save to apply.";
        };
        save.Click += (_, _) => SaveSections();
        close.Click += (_, _) => Close();
    }

    /// <summary>
    /// Adds one section over the given range after the user picks its music file; true once the
    /// project is saved with it.
    /// </summary>
    public static bool AddForRange(IWin32Window owner, Workspace workspace, Action<string> log, double start, double duration)
    {
        using var dialog = new OpenFileDialog { Filter = AudioFormParts.AudioFilter, Title = "Choose BGM audio" };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        // The project is loaded only after a file is chosen, so a cancelled dialog returns false
        // and leaves the project untouched.
        var project = AudioFormParts.LoadRenderProject(workspace);
        project.MusicSections.Add(new FcMusicSection
        {
            Id = NewId(),
            Label = Path.GetFileNameWithoutExtension(dialog.FileName),
            Asset = dialog.FileName,
            TimelineStart = start,
            Duration = Math.Max(0.1, duration),
            Volume = 1.0,
            Loop = true,
            FadeIn = 0.35,
            FadeOut = 0.55
        });
        AudioFormParts.Save(workspace, project);
        log($"BGM section added: {Path.GetFileName(dialog.FileName)} at {start:0.###}s for {Math.Max(0.1, duration):0.###}s.");
        return true;
    }

    private void SaveSections()
    {
        try
        {
            var sections = new List<FcMusicSection>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Any blank, non-numeric or negative cell throws, and the message names the row
                // counting from 1, so one bad cell stops the whole save.
                double Read(string column)
                {
                    var text = Convert.ToString(row.Cells[column].Value) ?? "";
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0)
                        throw new InvalidOperationException($"Row {row.Index + 1}: '{_grid.Columns[column]!.HeaderText}' must be a number of zero or more.");
                    return value;
                }
                var asset = (Convert.ToString(row.Cells["asset"].Value) ?? "").Trim();
                if (asset.Length == 0) throw new InvalidOperationException($"Row {row.Index + 1} has no music file.");
                sections.Add(new FcMusicSection
                {
                    Id = Convert.ToString(row.Cells["id"].Value) is { Length: > 0 } id ? id : NewId(),
                    Label = AudioFormParts.NullIfBlank(Convert.ToString(row.Cells["label"].Value) ?? ""),
                    Asset = asset,
                    TimelineStart = Read("start"),
                    Duration = Math.Max(0.1, Read("duration")),
                    AssetStart = Read("assetStart"),
                    Volume = Math.Clamp(Read("volume") / 100, 0, 1),
                    FadeIn = Read("fadeIn"),
                    FadeOut = Read("fadeOut"),
                    Loop = row.Cells["loop"].Value is true
                });
            }
            // The grid replaces the whole section list, sorted by timeline start; a failing row
            // throws before this point, so nothing is written.
            var project = AudioFormParts.LoadRenderProject(_workspace);
            project.MusicSections = sections.OrderBy(x => x.TimelineStart).ToList();
            AudioFormParts.Save(_workspace, project);
            _status.Text = $"Saved {sections.Count} BGM section(s).";
            _log($"BGM sections saved: {sections.Count}.");
            ProjectChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _status.Text = "Not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// "bgm_" followed by the first 8 hex digits of a new GUID.
    /// </summary>
    private static string NewId() => "bgm_" + Guid.NewGuid().ToString("N")[..8];

    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>
/// Makes a standalone WAV from narration (or dialogue) and background music, with the music looped
/// under the whole narration and optionally ducked under speech. The last settings are kept in the
/// project's mixer state file when a project is open.
/// </summary>
public sealed class AudioMixForm : ProfessionalForm
{
    private readonly string? _statePath;
    private readonly TextBox _narration = new();
    private readonly TextBox _music = new();
    private readonly TextBox _output = new();
    private readonly NumericUpDown _musicVolume = AudioFormParts.Percent(0.12);
    private readonly CheckBox _duck = new() { AutoSize = true, Text = "Smart ducking: lower the music while the narration speaks", Checked = true };
    private readonly NumericUpDown _duckStrength = new() { Minimum = 2, Maximum = 20, Value = 8, Width = 90 };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button _mix = new() { Text = "Create Mixed WAV", AutoSize = true };
    private CancellationTokenSource? _cts;

    private sealed class MixerState
    {
        [JsonPropertyName("narration")] public string? Narration { get; set; }
        [JsonPropertyName("music")] public string? Music { get; set; }
        [JsonPropertyName("output")] public string? Output { get; set; }
        [JsonPropertyName("music_volume")] public double MusicVolume { get; set; } = 0.12;
        [JsonPropertyName("duck")] public bool Duck { get; set; } = true;
        [JsonPropertyName("duck_ratio")] public int DuckRatio { get; set; } = 8;
    }

    public AudioMixForm(string? narration, string? music, double? musicVolume, string? statePath)
    {
        _statePath = statePath;
        Text = "Create Standalone Mixed WAV"; AppInfo.ApplyAppIcon(this);
        Width = 780; Height = 520; MinimumSize = new Size(640, 440); StartPosition = FormStartPosition.CenterParent;
        var state = statePath is not null && File.Exists(statePath) ? TryRead(statePath) : null;
        // An explicit argument wins over the saved state, and the saved state wins over empty.
        _narration.Text = narration ?? state?.Narration ?? "";
        _music.Text = music ?? state?.Music ?? "";
        // A saved output path wins; otherwise the output sits next to the narration, so
        // "rec\talk.mp3" gives "rec\talk_mixed.wav".
        _output.Text = state?.Output ?? (narration is not null ? Path.Combine(Path.GetDirectoryName(narration)!, Path.GetFileNameWithoutExtension(narration) + "_mixed.wav") : "");
        _musicVolume.Value = (decimal)Math.Round(Math.Clamp(musicVolume ?? state?.MusicVolume ?? 0.12, 0, 1) * 100);
        // The stored ratio is clamped because the control throws outside 2 to 20.
        if (state is not null) { _duck.Checked = state.Duck; _duckStrength.Value = Math.Clamp(state.DuckRatio, 2, 20); }

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(string label, Control control)
        {
            var row = grid.RowCount++;
            // Auto-sized rows hug their controls; the final percent row gives the log all
            // remaining height.
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
            grid.Controls.Add(control, 1, row);
        }
        Row("Narration / dialogue:", AudioFormParts.PathRow(_narration, AudioFormParts.AudioFilter));
        Row("Background music:", AudioFormParts.PathRow(_music, AudioFormParts.AudioFilter));
        var outputRow = AudioFormParts.PathRow(_output, "WAV (*.wav)|*.wav");
        Row("Output WAV:", outputRow);
        Row("Music level %:", _musicVolume);
        Row("", _duck);
        Row("Ducking ratio:", _duckStrength);
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.Controls.Add(_log, 0, grid.RowCount++); grid.SetColumnSpan(_log, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "Close", AutoSize = true };
        buttons.Controls.Add(close); buttons.Controls.Add(_mix);
        Controls.Add(grid); Controls.Add(buttons);
        UiDesignSystem.SetRole(_mix, UiActionRole.Primary);
        _duck.CheckedChanged += (_, _) => _duckStrength.Enabled = _duck.Checked;
        _mix.Click += async (_, _) => await MixAsync();
        close.Click += (_, _) => Close();
        // Closing the window cancels a running mix through the token passed to FFmpeg.
        FormClosing += (_, _) => _cts?.Cancel();
    }

    private async Task MixAsync()
    {
        var tools = new ToolLocator();
        var narration = _narration.Text.Trim();
        var music = _music.Text.Trim();
        var output = _output.Text.Trim();
        if (tools.FfmpegPath is null) { Append("FFmpeg was not found. Run Setup / Update Tools first."); return; }
        if (!File.Exists(narration) || !File.Exists(music)) { Append("Choose an existing narration file and music file."); return; }
        if (output.Length == 0 || !output.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) { Append("Choose an output .wav file."); return; }
        // Formatted in invariant culture so the filter always gets a dot as decimal separator: 12
        // percent becomes "0.12".
        var volume = ((double)_musicVolume.Value / 100).ToString("0.###", CultureInfo.InvariantCulture);
        // The music loops for as long as the narration lasts; ducking keys the music on the speech.
        var filter = _duck.Checked
            ? $"[1:a]volume={volume}[m];[0:a]asplit=2[n][key];[m][key]sidechaincompress=threshold=0.03:ratio={_duckStrength.Value}:attack=20:release=450[d];[n][d]amix=inputs=2:duration=first:normalize=0[out]"
            : $"[1:a]volume={volume}[m];[0:a][m]amix=inputs=2:duration=first:normalize=0[out]";
        // The narration must be input 0 and the music input 1 to match the filter labels, and
        // -stream_loop -1 must come before the music's -i to repeat that input; amix with
        // duration=first ends the mix with the narration, and normalize=0 keeps the set levels.
        // Output is 16-bit PCM at 48 kHz, and -y overwrites an existing file.
        var args = new List<string> { "-y", "-hide_banner", "-i", narration, "-stream_loop", "-1", "-i", music, "-filter_complex", filter, "-map", "[out]", "-c:a", "pcm_s16le", "-ar", "48000", output };
        _mix.Enabled = false;
        _cts = new CancellationTokenSource();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
            Append("Mixing…");
            // Output lines are posted back to the UI thread; Append drops lines that arrive after
            // the window is disposed.
            var code = await new ProcessRunner(line => BeginInvoke(() => Append(line))).RunAsync(tools.FfmpegPath, args, _cts.Token, quietConsole: true);
            // Success needs both a zero exit code and the output file on disk.
            Append(code == 0 && File.Exists(output) ? "✓ Mixed WAV written: " + output : "FFmpeg could not mix the files (exit code " + code + ").");
            // Settings are stored after any run that finishes, including a non-zero exit code, but
            // not after a cancel or an exception.
            if (_statePath is not null)
                FcJson.Save(_statePath, new MixerState { Narration = narration, Music = music, Output = output, MusicVolume = (double)_musicVolume.Value / 100, Duck = _duck.Checked, DuckRatio = (int)_duckStrength.Value });
        }
        catch (OperationCanceledException)
        {
            Append("Cancelled.");
        }
        catch (Exception ex)
        {
            Append("Mix failed: " + ex.Message);
        }
        finally
        {
            _mix.Enabled = true;
        }
    }

    private void Append(string line)
    {
        if (IsDisposed) return;
        _log.AppendText(line + Environment.NewLine);
    }

    private static MixerState? TryRead(string path)
    {
        // A missing or unreadable state file counts as no state; other exceptions still propagate.
        try { return FcJson.Load<MixerState>(path); }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException) { return null; }
    }
}
