namespace WelleTro;

/// <summary>Asks for the name of a new project and the folder in which its workspace is made.</summary>
public sealed class NewProjectForm : ProfessionalForm
{
    private readonly TextBox _name = new() { Dock = DockStyle.Fill };
    private readonly TextBox _folder = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// Both values are trimmed, so names or folders made only of spaces count as empty.
    /// </summary>
    public string ProjectName => _name.Text.Trim();
    public string ParentFolder => _folder.Text.Trim();

    public NewProjectForm()
    {
        Text = "New Project"; AppInfo.ApplyAppIcon(this);
        Width = 620; Height = 200; MinimumSize = new Size(480, 190); StartPosition = FormStartPosition.CenterParent;
        // The default parent folder is WelleTro under the user's Documents.
        _folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WelleTro");
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(12) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var browse = new Button { Text = "Browse…", AutoSize = true };
        grid.Controls.Add(new Label { Text = "Project name:", AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, 0);
        grid.Controls.Add(_name, 1, 0);
        grid.Controls.Add(new Label { Text = "Create in folder:", AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, 1);
        grid.Controls.Add(_folder, 1, 1);
        grid.Controls.Add(browse, 2, 1);
        var hint = new Label { AutoSize = true, ForeColor = UiDesignSystem.TextMuted, Text = "A folder with the project's name is made there, holding the .ftproject, Sources, Assets and Output." };
        grid.Controls.Add(hint, 0, 2); grid.SetColumnSpan(hint, 3);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "Create", AutoSize = true };
        // Only Cancel closes by itself; Create sets the result in code so invalid input can keep
        // the dialog open.
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        grid.Controls.Add(buttons, 0, 3); grid.SetColumnSpan(buttons, 3);
        Controls.Add(grid);
        AcceptButton = ok; CancelButton = cancel;
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = _folder.Text, UseDescriptionForTitle = true, Description = "Folder for the new project" };
            if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
        };
        ok.Click += (_, _) =>
        {
            // Only emptiness is checked here.
            if (ProjectName.Length == 0 || ParentFolder.Length == 0)
            {
                MessageBox.Show(this, "Enter a project name and a folder.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        };
    }
}

/// <summary>Shows the Presentation Review: the measured figures and every warning and note.</summary>
public sealed class PresentationReviewForm : ProfessionalForm
{
    public PresentationReviewForm(PresentationQualityReport report)
    {
        Text = "Presentation Review"; AppInfo.ApplyAppIcon(this);
        Width = 900; Height = 560; MinimumSize = new Size(640, 400); StartPosition = FormStartPosition.CenterParent;
        var summary = new Label
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12), MaximumSize = new Size(860, 0),
            Text = $"Text cards {report.TextCardPercent:0.#}% ({report.TextCardCount}) • source audio {report.SourceAudioPercent:0.#}% of video • BGM ~{report.MusicBedPercent:0.#}% of timeline • " +
                   $"narration cues {report.NarrationCueCount}, fast {report.FastNarrationCueCount}" +
                   (report.MedianNarrationPauseSeconds is { } pause ? $" • median pause {pause:0.##}s" : "") +
                   (report.DominantPausePercent is { } dominant ? $" • most common pause {dominant:0.#}%" : "")
        };
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        grid.Columns.Add("severity", "Severity"); grid.Columns.Add("area", "Area"); grid.Columns.Add("time", "Time"); grid.Columns.Add("segment", "Segment"); grid.Columns.Add("message", "Message");
        grid.Columns["message"]!.FillWeight = 400;
        grid.Columns["message"]!.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        // Sorting descending on the bool puts warnings first; then issues go by time, and those
        // without a time count as 0.
        foreach (var issue in report.Issues.OrderByDescending(x => x.Severity.Equals("WARNING", StringComparison.OrdinalIgnoreCase)).ThenBy(x => x.TimelineSeconds ?? 0))
        {
            var row = grid.Rows.Add(issue.Severity, issue.Area, issue.TimelineSeconds is { } t ? SourceTimeService.Format(t) : "", issue.SegmentId ?? "", issue.Message);
            if (issue.Severity.Equals("WARNING", StringComparison.OrdinalIgnoreCase)) grid.Rows[row].DefaultCellStyle.ForeColor = UiDesignSystem.Warning;
        }
        UiDesignSystem.AttachGridEmptyState(grid, "No presentation risks found.");
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK, Dock = DockStyle.Right };
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
        bottom.Controls.Add(close);
        // The Fill grid is added before the docked edges so it gets only the space they leave.
        Controls.Add(grid); Controls.Add(summary); Controls.Add(bottom);
        // Enter and Esc both close the review.
        AcceptButton = close; CancelButton = close;
    }
}

/// <summary>Offers to continue, restart, forget or postpone an interrupted AI upscale job.</summary>
public sealed class AiUpscaleResumePromptForm : ProfessionalForm
{
    /// <summary>
    /// Later is the default, so closing by the title bar also means Later.
    /// </summary>
    public AiUpscaleResumePromptChoice Choice { get; private set; } = AiUpscaleResumePromptChoice.Later;

    public AiUpscaleResumePromptForm(AiUpscaleJobState job)
    {
        Text = "Resume AI Upscale?"; AppInfo.ApplyAppIcon(this);
        Width = 620; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var what = job.IsStandalone ? $"AI upscale of {Path.GetFileName(job.InputPath)} ({job.Target})" : $"AI 4K build of {Path.GetFileName(job.ProjectFile)}";
        // Without a part count, the job's stage is shown instead of progress.
        var progress = job.PartCount > 0 ? $"{job.CompletedParts} of {job.PartCount} parts done" : job.Stage;
        var root = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(16) };
        root.Controls.Add(new Label { AutoSize = true, Font = UiDesignSystem.HeadingFont(11.5f), Text = "An AI job was interrupted" });
        root.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(560, 0),
            Text = $"{what}\n{progress} • {job.Profile} • last update {job.UpdatedUtc.ToLocalTime():g}\n\nContinue keeps the finished parts; Restart discards them; Forget removes the saved job."
        });
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
        foreach (var (label, choice) in new[] { ("Continue", AiUpscaleResumePromptChoice.Continue), ("Restart", AiUpscaleResumePromptChoice.Restart), ("Forget", AiUpscaleResumePromptChoice.Forget), ("Later", AiUpscaleResumePromptChoice.Later) })
        {
            var button = new Button { Text = label, AutoSize = true };
            // Every button closes with OK; Choice tells which one was pressed.
            button.Click += (_, _) => { Choice = choice; DialogResult = DialogResult.OK; };
            buttons.Controls.Add(button);
            if (choice == AiUpscaleResumePromptChoice.Continue) { AcceptButton = button; UiDesignSystem.SetRole(button, UiActionRole.Primary); }
            // Esc clicks Later.
            if (choice == AiUpscaleResumePromptChoice.Later) CancelButton = button;
        }
        root.Controls.Add(buttons);
        Controls.Add(root);
    }
}

/// <summary>
/// Assigns keyboard shortcuts to the menu actions. A shortcut is captured by pressing it in the
/// shortcut box; a function key works alone, any other key needs Ctrl, Alt or Shift. OK saves.
/// </summary>
public sealed class HotkeySettingsForm : ProfessionalForm
{
    private readonly IReadOnlyList<HotkeyActionDescriptor> _actions;
    private readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };
    private readonly TextBox _capture = new() { ReadOnly = true, Width = 220, Text = "Select an action, then press keys here" };
    private readonly CheckBox _override = new() { AutoSize = true, Text = "Assigned shortcuts take precedence over the application's own shortcuts" };
    private readonly Label _status = new() { AutoSize = true };

    public HotkeySettings ResultSettings { get; }

    public HotkeySettingsForm(IReadOnlyList<HotkeyActionDescriptor> actions, HotkeySettings settings)
    {
        _actions = actions;
        // Edits go to a copy, so Cancel leaves the caller's settings untouched.
        ResultSettings = settings.Clone();
        Text = "Hotkeys"; AppInfo.ApplyAppIcon(this);
        Width = 900; Height = 620; MinimumSize = new Size(680, 420); StartPosition = FormStartPosition.CenterParent;
        _grid.Columns.Add("category", "Category"); _grid.Columns.Add("action", "Action"); _grid.Columns.Add("path", "Menu"); _grid.Columns.Add("shortcut", "Shortcut");
        _grid.Columns["path"]!.FillWeight = 180;
        _override.Checked = ResultSettings.OverrideApplicationShortcutsWhenAssigned;

        var edit = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        var clear = new Button { Text = "Clear", AutoSize = true };
        var reset = new Button { Text = "Reset to Default", AutoSize = true };
        edit.Controls.Add(new Label { Text = "Shortcut:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        edit.Controls.Add(_capture); edit.Controls.Add(clear); edit.Controls.Add(reset); edit.Controls.Add(_status);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "Save", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        bottom.Controls.Add(cancel); bottom.Controls.Add(ok); bottom.Controls.Add(_override);
        Controls.Add(_grid); Controls.Add(edit); Controls.Add(bottom);
        CancelButton = cancel;

        _capture.KeyDown += (_, e) =>
        {
            // The key is consumed so it neither reaches the box nor triggers other shortcuts.
            e.SuppressKeyPress = true;
            e.Handled = true;
            var keys = HotkeySettings.Normalize((HotkeyKeys)e.KeyData);
            // Keys that cannot be assigned, or a press with no action selected, change nothing.
            if (Selected() is not { } action || !HotkeySettings.IsAssignable(keys)) return;
            var value = (int)keys;
            // The conflict check uses effective bindings, so defaults count too; the selected
            // action itself is excluded.
            var other = HotkeySettings.BuildEffectiveBindings(ResultSettings).FirstOrDefault(x => x.Value == value && !x.Key.Equals(action.Id, StringComparison.OrdinalIgnoreCase));
            if (other.Key is not null)
            {
                // The key moves to this action; the other action loses it.
                ResultSettings.Bindings.Remove(other.Key);
                // If the key was the other action's default, that default is disabled; otherwise
                // it would return once the explicit binding is gone.
                if (HotkeySettings.GetDefaultBinding(other.Key) == value) ResultSettings.DisabledDefaults.Add(other.Key);
                _status.Text = $"{HotkeySettings.Format(keys)} was taken from {Describe(other.Key)}.";
            }
            else _status.Text = "";
            ResultSettings.Bindings[action.Id] = value;
            Fill();
        };
        clear.Click += (_, _) =>
        {
            if (Selected() is not { } action) return;
            ResultSettings.Bindings.Remove(action.Id);
            // Clearing also disables a default, or the default would show up again.
            if (HotkeySettings.GetDefaultBinding(action.Id) is not null) ResultSettings.DisabledDefaults.Add(action.Id);
            Fill();
        };
        reset.Click += (_, _) =>
        {
            if (Selected() is not { } action) return;
            ResultSettings.Bindings.Remove(action.Id);
            // Removing both the binding and the disable brings the default back.
            ResultSettings.DisabledDefaults.Remove(action.Id);
            Fill();
        };
        ok.Click += (_, _) =>
        {
            ResultSettings.OverrideApplicationShortcutsWhenAssigned = _override.Checked;
            // Settings are saved only on Save.
            ResultSettings.Save();
            DialogResult = DialogResult.OK;
        };
        _grid.SelectionChanged += (_, _) => _capture.Text = Selected() is { } action && HotkeySettings.EffectiveBinding(ResultSettings, action.Id) is { } key
            ? HotkeySettings.Format((HotkeyKeys)key) : "";
        Fill();
    }

    /// <summary>
    /// A row index equals the action's position in _actions, because Fill adds rows in that order.
    /// </summary>
    private HotkeyActionDescriptor? Selected() => _grid.CurrentRow is { Index: >= 0 } row ? _actions[row.Index] : null;

    private string Describe(string id) => _actions.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) is { } action ? action.Path : id;

    private void Fill()
    {
        // Rows.Clear drops the selection, so the row is remembered and restored, clamped to the
        // new row count.
        var current = _grid.CurrentRow?.Index ?? 0;
        _grid.Rows.Clear();
        foreach (var action in _actions)
            _grid.Rows.Add(action.Category, action.DisplayName, action.Path, HotkeySettings.EffectiveBinding(ResultSettings, action.Id) is { } key ? HotkeySettings.Format((HotkeyKeys)key) : "");
        if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[Math.Clamp(current, 0, _grid.Rows.Count - 1)].Cells[0];
    }
}
