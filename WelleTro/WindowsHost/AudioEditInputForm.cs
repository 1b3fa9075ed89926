namespace WelleTro;

/// <summary>
/// Asks for one narration edit: a start and a duration in seconds, and where the edit needs them a
/// speed, a replacement audio file and its subtitle file. A locked start only lets the duration
/// change (resizing an existing pause).
/// </summary>
public sealed class AudioEditInputForm : ProfessionalForm
{
    private readonly NumericUpDown _start = Seconds();
    private readonly NumericUpDown _duration = Seconds();
    private readonly NumericUpDown _speed = new() { Minimum = 0.25m, Maximum = 4m, DecimalPlaces = 2, Increment = 0.05m, Value = 1m, Dock = DockStyle.Fill };
    private readonly TextBox _asset = new() { Dock = DockStyle.Fill };
    private readonly TextBox _subtitleAsset = new() { Dock = DockStyle.Fill };

    public double StartSeconds => (double)_start.Value;
    public double DurationSeconds => (double)_duration.Value;
    public double Speed => (double)_speed.Value;
    public string? Asset => string.IsNullOrWhiteSpace(_asset.Text) ? null : _asset.Text.Trim();
    public string? SubtitleAsset => string.IsNullOrWhiteSpace(_subtitleAsset.Text) ? null : _subtitleAsset.Text.Trim();

    public AudioEditInputForm(string title, string startLabel, string durationLabel, bool showSpeed = false, bool showAsset = false, bool showSubtitle = false,
        double start = 0, double duration = 1, double? speed = null, string? asset = null, string? subtitleAsset = null, bool lockStart = false)
    {
        Text = title; AppInfo.ApplyAppIcon(this);
        Width = 560; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        // Assigning a NumericUpDown value outside Minimum..Maximum throws, so a stored start is
        // pinned to 0..86400 first; a start of -2 shows as 0.
        _start.Value = (decimal)Math.Clamp(start, 0, (double)_start.Maximum);
        _start.Enabled = !lockStart;
        // The minimum is raised before the value is set, so a duration of 0 or less comes in as
        // 0.001 and a zero-length edit cannot be entered.
        _duration.Minimum = 0.001m;
        _duration.Value = (decimal)Math.Clamp(duration, 0.001, (double)_duration.Maximum);
        // A null, zero or negative speed leaves the default of 1; any other speed is pinned to the
        // control's 0.25 to 4 range, so 6 shows as 4.
        if (speed is > 0) _speed.Value = (decimal)Math.Clamp(speed.Value, 0.25, 4);
        _asset.Text = asset ?? "";
        _subtitleAsset.Text = subtitleAsset ?? "";

        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(12), AutoSize = true };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        void Row(string label, Control input, Button? browse = null)
        {
            // RowCount++ yields the old count, so each call fills the next free row.
            var row = grid.RowCount++;
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
            grid.Controls.Add(input, 1, row);
            if (browse is not null) grid.Controls.Add(browse, 2, row);
        }
        Row(startLabel + " (seconds)", _start);
        Row(durationLabel + " (seconds)", _duration);
        if (showSpeed) Row("Speed:", _speed);
        if (showAsset) Row("Replacement audio:", _asset, BrowseButton(_asset, "Audio files (*.wav;*.mp3;*.m4a;*.flac)|*.wav;*.mp3;*.m4a;*.flac|All files (*.*)|*.*"));
        if (showSubtitle) Row("Replacement subtitles (optional):", _subtitleAsset, BrowseButton(_subtitleAsset, "Subtitles (*.srt)|*.srt|All files (*.*)|*.*"));

        var ok = new Button { Text = "OK", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        grid.Controls.Add(buttons, 0, grid.RowCount++); grid.SetColumnSpan(buttons, 3);
        Controls.Add(grid);
        AcceptButton = ok; CancelButton = cancel;
        ok.Click += (_, _) =>
        {
            // A replacement needs its audio; an optional subtitle file must exist when given.
            if (showAsset && (Asset is null || !File.Exists(Asset)))
            {
                MessageBox.Show(this, "Choose the replacement audio file.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (showSubtitle && SubtitleAsset is not null && !File.Exists(SubtitleAsset))
            {
                MessageBox.Show(this, "The subtitle file was not found.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The OK button has no DialogResult of its own, so the dialog closes only here, after
            // both checks pass; a failed check leaves it open with the input kept.
            DialogResult = DialogResult.OK;
        };
        // Runs after layout so the height fits the rows actually added; the width stays at 560.
        Load += (_, _) => ClientSize = new Size(ClientSize.Width, grid.PreferredSize.Height);
    }

    private static NumericUpDown Seconds() => new() { Minimum = 0, Maximum = 86400, DecimalPlaces = 3, Increment = 0.1m, Dock = DockStyle.Fill };

    private Button BrowseButton(TextBox target, string filter)
    {
        var browse = new Button { Text = "Browse…", AutoSize = true };
        browse.Click += (_, _) =>
        {
            // Opens at whatever path is already typed, so browsing again starts from the current
            // choice.
            using var dialog = new OpenFileDialog { Filter = filter, FileName = target.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.FileName;
        };
        return browse;
    }
}
