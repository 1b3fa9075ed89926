using System.Globalization;

namespace WelleTro;

/// <summary>
/// Joins finished videos in the listed order: losslessly by stream copy when they match, or, when
/// they do not, by normalizing every part once to the first video's format. SRT files beside the
/// parts are joined with them.
/// </summary>
public sealed class LosslessJoinForm : ProfessionalForm
{
    private readonly LosslessJoinService _join;
    private readonly List<LosslessJoinMediaInfo> _files = new();
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    private readonly TextBox _output = new() { Dock = DockStyle.Fill };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button _run = new() { Text = "Join", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Cancel Join", AutoSize = true, Enabled = false };
    private CancellationTokenSource? _cts;

    public LosslessJoinForm(ToolLocator tools)
    {
        // Service log lines are marshalled to the UI thread. After disposal they are dropped.
        _join = new LosslessJoinService(tools, line => { if (!IsDisposed) BeginInvoke(() => Append(line)); });
        Text = "Join Finished Videos"; AppInfo.ApplyAppIcon(this);
        Width = 900; Height = 620; MinimumSize = new Size(700, 480); StartPosition = FormStartPosition.CenterParent;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 55)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var side = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
        var add = new Button { Text = "Add Videos…", AutoSize = true };
        var remove = new Button { Text = "Remove", AutoSize = true };
        var up = new Button { Text = "Move Up", AutoSize = true };
        var down = new Button { Text = "Move Down", AutoSize = true };
        side.Controls.AddRange([add, remove, up, down]);
        root.Controls.Add(_list, 0, 0); root.Controls.Add(side, 1, 0);
        var outputRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
        outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var browse = new Button { Text = "Choose…", AutoSize = true };
        outputRow.Controls.Add(new Label { Text = "Output video:", AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, 0);
        outputRow.Controls.Add(_output, 1, 0); outputRow.Controls.Add(browse, 2, 0);
        root.Controls.Add(outputRow, 0, 1); root.SetColumnSpan(outputRow, 2);
        root.Controls.Add(_log, 0, 2); root.SetColumnSpan(_log, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([close, _run, _cancel]);
        root.Controls.Add(buttons, 0, 3); root.SetColumnSpan(buttons, 2);
        Controls.Add(root);
        CancelButton = close;
        UiDesignSystem.SetRole(_run, UiActionRole.Primary);

        add.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Multiselect = true, Filter = "Videos (*.mp4;*.mov;*.mkv;*.m4v;*.webm)|*.mp4;*.mov;*.mkv;*.m4v;*.webm|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            foreach (var file in dialog.FileNames)
            {
                // Files are inspected one at a time in selection order. An unreadable file is
                // reported and skipped, and the rest are still added.
                try { _files.Add(await _join.InspectAsync(file, CancellationToken.None)); }
                catch (Exception ex) { Append($"{Path.GetFileName(file)} could not be read: {ex.Message}"); }
            }
            // A default output is filled in only when the box is empty: "clip.mp4" gives
            // "clip_joined.mp4" in the same folder.
            if (_output.Text.Length == 0 && _files.Count > 0)
                _output.Text = Path.Combine(Path.GetDirectoryName(_files[0].FilePath)!, Path.GetFileNameWithoutExtension(_files[0].FilePath) + "_joined" + Path.GetExtension(_files[0].FilePath));
            Refill();
        };
        // List positions equal _files positions, because Refill rebuilds the list from _files in
        // order.
        remove.Click += (_, _) => { if (_list.SelectedIndex >= 0) { _files.RemoveAt(_list.SelectedIndex); Refill(); } };
        up.Click += (_, _) => MoveRow(-1);
        down.Click += (_, _) => MoveRow(1);
        browse.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "MP4 video (*.mp4)|*.mp4|All files (*.*)|*.*", FileName = _output.Text, OverwritePrompt = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) _output.Text = dialog.FileName;
        };
        _run.Click += async (_, _) => await RunAsync();
        _cancel.Click += (_, _) => _cts?.Cancel();
        FormClosing += (_, _) => _cts?.Cancel();
    }

    private void MoveRow(int delta)
    {
        var index = _list.SelectedIndex;
        // Out-of-range moves are ignored. Refill clears the list selection, so the moved row is
        // reselected afterwards.
        if (index < 0 || index + delta < 0 || index + delta >= _files.Count) return;
        (_files[index], _files[index + delta]) = (_files[index + delta], _files[index]);
        Refill();
        _list.SelectedIndex = index + delta;
    }

    private void Refill()
    {
        _list.Items.Clear();
        foreach (var file in _files)
            _list.Items.Add($"{file.FileName} — {SourceTimeService.Format(file.DurationSeconds)} • {file.VideoSummary} • {file.AudioSummary}");
        // Compatibility is reported only with two or more files. Each refill adds another line to
        // the log.
        if (_files.Count > 1)
        {
            var check = LosslessJoinService.CheckCompatibility(_files);
            Append(check.IsCompatible ? "✓ The videos match: they will be joined losslessly." : "The videos differ and will be normalized once:\r\n  " + string.Join("\r\n  ", check.Issues.Take(8)));
        }
    }

    private async Task RunAsync()
    {
        var output = _output.Text.Trim();
        if (_files.Count < 2 || output.Length == 0) { Append("Add at least two videos and choose the output file."); return; }
        // Paths are compared fully resolved and case-insensitively, so an input cannot be the
        // output written over.
        if (_files.Any(x => string.Equals(Path.GetFullPath(x.FilePath), Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))) { Append("The output must not be one of the inputs."); return; }
        _run.Enabled = false; _cancel.Enabled = true;
        // A new source for each run. Both the Cancel button and closing the form cancel through
        // it.
        _cts = new CancellationTokenSource();
        try
        {
            // Checked again at run time, since the order or the set of files may have changed
            // since the last refill.
            if (LosslessJoinService.CheckCompatibility(_files).IsCompatible)
                Append("✓ Joined losslessly: " + await _join.JoinAsync(_files, output, _cts.Token));
            else
            {
                var first = _files[0];
                // Audio settings come from the first file that has audio, which need not be the
                // first file.
                var audio = _files.Select(x => x.Audio).FirstOrDefault(x => x is not null);
                // The target follows the first video. Missing values fall back to 1920×1080 and 30
                // fps, the average rate being tried before the r-rate. A sample rate that does not
                // parse becomes 48000. Only exactly one channel stays mono, so a 6-channel source
                // becomes 2.
                var target = new JoinNormalizeTarget
                {
                    Width = first.Video?.Width ?? 1920,
                    Height = first.Video?.Height ?? 1080,
                    FramesPerSecond = VideoJoinFormat.ParseRate(first.Video?.AvgFrameRate) ?? VideoJoinFormat.ParseRate(first.Video?.RFrameRate) ?? 30,
                    AudioSampleRate = int.TryParse(audio?.SampleRate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate) ? rate : 48000,
                    AudioChannels = audio?.Channels is 1 ? 1 : 2
                };
                // Declining returns without joining; the finally still restores the buttons.
                if (MessageBox.Show(this, $"The videos are not identical in format, so each is re-encoded once to {target.Summary} before joining. Continue?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Append("✓ Joined after normalizing: " + (await _join.NormalizeAndJoinAsync(_files, target, output, _cts.Token)).OutputPath);
            }
        }
        catch (OperationCanceledException) { Append("Join cancelled."); }
        catch (Exception ex) { Append("Join failed: " + ex.Message); }
        finally { _run.Enabled = true; _cancel.Enabled = false; }
    }

    private void Append(string line) { if (!IsDisposed) _log.AppendText(line + Environment.NewLine); }
}

/// <summary>
/// Joins standalone SRT sections into one file. Each section's length, which moves the later
/// sections, comes from its audio/video file, from its last subtitle time, or is entered by hand.
/// </summary>
public sealed class StandaloneSubtitleJoinForm : ProfessionalForm
{
    /// <summary>
    /// These strings are both the combo items and the switch cases in JoinAsync, so renaming one
    /// changes both.
    /// </summary>
    private const string FromMedia = "Audio/video duration", FromLastCue = "Last subtitle time", Manual = "Manual duration";
    private readonly ToolLocator _tools;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
    private readonly TextBox _output = new() { Dock = DockStyle.Fill };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

    public StandaloneSubtitleJoinForm(ToolLocator tools)
    {
        _tools = tools;
        Text = "Join Subtitle Files"; AppInfo.ApplyAppIcon(this);
        Width = 1000; Height = 600; MinimumSize = new Size(760, 440); StartPosition = FormStartPosition.CenterParent;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "srt", HeaderText = "SRT file", ReadOnly = true, FillWeight = 200 });
        var mode = new DataGridViewComboBoxColumn { Name = "mode", HeaderText = "Length from", FillWeight = 110 };
        mode.Items.AddRange(FromMedia, FromLastCue, Manual);
        _grid.Columns.Add(mode);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "media", HeaderText = "Audio/video file", FillWeight = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "duration", HeaderText = "Length (s)", FillWeight = 60 });

        var side = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
        var add = new Button { Text = "Add SRT Files…", AutoSize = true };
        var media = new Button { Text = "Choose Media…", AutoSize = true };
        var remove = new Button { Text = "Remove", AutoSize = true };
        var up = new Button { Text = "Move Up", AutoSize = true };
        var down = new Button { Text = "Move Down", AutoSize = true };
        side.Controls.AddRange([add, media, remove, up, down]);
        var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 3, Height = 190, Padding = new Padding(8) };
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize)); bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var browse = new Button { Text = "Choose…", AutoSize = true };
        bottom.Controls.Add(new Label { Text = "Output SRT:", AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, 0);
        bottom.Controls.Add(_output, 1, 0); bottom.Controls.Add(browse, 2, 0);
        bottom.Controls.Add(_log, 0, 1); bottom.SetColumnSpan(_log, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var join = new Button { Text = "Join", AutoSize = true };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([close, join]);
        bottom.Controls.Add(buttons, 0, 2); bottom.SetColumnSpan(buttons, 3);
        Controls.Add(_grid); Controls.Add(side); Controls.Add(bottom);
        CancelButton = close;
        UiDesignSystem.SetRole(join, UiActionRole.Primary);

        add.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Multiselect = true, Filter = "Subtitles (*.srt)|*.srt|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            foreach (var file in dialog.FileNames)
            {
                // A same-stem audio or video file beside the SRT gives the section's length.
                var companion = new[] { ".wav", ".mp3", ".m4a", ".mp4", ".mov", ".mkv" }.Select(x => Path.ChangeExtension(file, x)).FirstOrDefault(File.Exists);
                // A found companion selects duration from media. Without one, the last cue time is
                // used. The extension order sets the preference, so .wav wins over .mp4.
                _grid.Rows.Add(file, companion is null ? FromLastCue : FromMedia, companion ?? "", "");
            }
            if (_output.Text.Length == 0 && dialog.FileNames.Length > 0)
                _output.Text = Path.Combine(Path.GetDirectoryName(dialog.FileNames[0])!, Path.GetFileNameWithoutExtension(dialog.FileNames[0]) + "_joined.srt");
        };
        media.Click += (_, _) =>
        {
            // Applies to the current row only, and switches that row to media duration.
            if (_grid.CurrentRow is not { } row) return;
            using var dialog = new OpenFileDialog { Filter = "Audio/video|*.wav;*.mp3;*.m4a;*.flac;*.mp4;*.mov;*.mkv;*.webm|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            row.Cells["media"].Value = dialog.FileName;
            row.Cells["mode"].Value = FromMedia;
        };
        remove.Click += (_, _) => { if (_grid.CurrentRow is { } row) _grid.Rows.Remove(row); };
        up.Click += (_, _) => MoveRow(-1);
        down.Click += (_, _) => MoveRow(1);
        browse.Click += (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "Subtitles (*.srt)|*.srt", FileName = _output.Text, OverwritePrompt = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) _output.Text = dialog.FileName;
        };
        join.Click += async (_, _) =>
        {
            join.Enabled = false;
            // Validation errors thrown by JoinAsync land in the log, and the button is re-enabled
            // either way.
            try { await JoinAsync(); }
            catch (Exception ex) { Append("Join failed: " + ex.Message); }
            finally { join.Enabled = true; }
        };
    }

    private void MoveRow(int delta)
    {
        if (_grid.CurrentRow is not { } row) return;
        var index = row.Index;
        if (index + delta < 0 || index + delta >= _grid.Rows.Count) return;
        // The same row object is re-inserted, so its cells and combo value travel with it.
        _grid.Rows.RemoveAt(index);
        _grid.Rows.Insert(index + delta, row);
        _grid.CurrentCell = _grid.Rows[index + delta].Cells[0];
    }

    private async Task JoinAsync()
    {
        // Needs at least one row and an output path.
        if (_grid.Rows.Count == 0 || string.IsNullOrWhiteSpace(_output.Text)) { Append("Add the SRT files and choose the output file."); return; }
        var inputs = new List<SubtitleJoinInput>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var srt = Convert.ToString(row.Cells["srt"].Value) ?? "";
            var media = Convert.ToString(row.Cells["media"].Value) ?? "";
            // Rows are resolved in grid order, which sets each section's offset. A row with a
            // blank or unknown mode falls to the manual case, which needs a positive number. A
            // failing row stops the join before anything is written, and its error names the
            // 1-based row.
            var duration = Convert.ToString(row.Cells["mode"].Value) switch
            {
                FromMedia when File.Exists(media) => (await new MediaProbeService(_tools, Append).ProbeAsync(media)).DurationSeconds,
                FromMedia => throw new InvalidOperationException($"Row {row.Index + 1}: choose the audio or video file of this section."),
                FromLastCue => SubtitleJoinService.GetLastCueEndSeconds(srt),
                _ => double.TryParse(Convert.ToString(row.Cells["duration"].Value), NumberStyles.Float, CultureInfo.InvariantCulture, out var manual) && manual > 0
                    ? manual : throw new InvalidOperationException($"Row {row.Index + 1}: enter the section length in seconds.")
            };
            // The resolved length is written back in invariant form with up to three decimals:
            // 12.3456 shows as "12.346". Rows resolved before a failure keep their shown value.
            row.Cells["duration"].Value = duration.ToString("0.###", CultureInfo.InvariantCulture);
            inputs.Add(new SubtitleJoinInput { VideoPath = media, SubtitlePath = srt, DurationSeconds = duration, SegmentName = Path.GetFileName(srt) });
        }
        var result = new SubtitleJoinService(Append).JoinToSrt(inputs, _output.Text.Trim());
        Append($"✓ {result.CueCount} cue(s) from {result.SubtitleFilesUsed} file(s) → {result.OutputPath}");
    }

    private void Append(string line)
    {
        if (IsDisposed) return;
        // Probe log lines may arrive off the UI thread, so they are re-posted to it.
        if (InvokeRequired) { BeginInvoke(() => Append(line)); return; }
        _log.AppendText(line + Environment.NewLine);
    }
}
