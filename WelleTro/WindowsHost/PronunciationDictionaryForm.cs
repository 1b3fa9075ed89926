/*
 * Shows a copy of the pronunciation entries in an editable grid, together with two lists of review
 * exclusion terms, and hands the results back through public properties. The constructor turns
 * each entry into a grid row and keeps data the user cannot edit in hidden columns: saved-audio
 * ids and paths, plus the Speak as, problem part, stress and rate as they were loaded. Button and
 * context-menu handlers act on the selected rows, or the current row, through SelectedRows. Save
 * rebuilds Entries from the rows and drops any audio anchor whose wording or speed changed since
 * load. The exclusion lists are cleared in place by their buttons, so callers read them from the
 * properties after the dialog closes, whichever button closed it.
 */
using System.Globalization;
using System.Media;

namespace WelleTro;

/// <summary>
/// DataGridView-based pronunciation dictionary editor.
/// Columns: Written | Speak as | Problem part | Stress / emphasis | Speed | Saved audio | hidden GuidePath
/// Right-click context menu + explicit Delete Selected button.
/// </summary>
public sealed class PronunciationDictionaryForm : ProfessionalForm
{
    /// <summary>
    /// Holds clones of the passed entries until a Save passes validation, when it is replaced by a
    /// list built from the grid. Grid edits never touch it directly, so after Cancel it still holds
    /// the unedited clones.
    /// </summary>
    public List<NarrationPronunciationEntry> Entries { get; private set; }

    /// <summary>
    /// Exclusion terms shared across projects, normalized by NormalizeIgnored. The global button
    /// empties this list directly.
    /// </summary>
    public List<string> IgnoredReviewTerms { get; private set; }

    /// <summary>
    /// Project-only exclusion terms. Its label and button are shown only when the project scope is
    /// available.
    /// </summary>
    public List<string> ProjectIgnoredReviewTerms { get; private set; }

    private readonly bool _projectScopeAvailable;
    /// <summary>
    /// Receives a row's trimmed written text, problem part and stress hint, and returns a status
    /// message to show. When it is null, both research controls are disabled.
    /// </summary>
    private readonly Func<string, string, string, Task<string>>? _researchAutoLearnAsync;

    /// <summary>
    /// Rows are deleted only through DeleteSelectedRows, because AllowUserToDeleteRows is off. The
    /// placeholder new row lets users add rules, and SelectedRows filters it out.
    /// </summary>
    private readonly DataGridView _grid = new DataGridView
    {
        Name = "PronunciationDictionaryGrid",
        AccessibleName = "Pronunciation dictionary",
        Dock = DockStyle.Fill,
        AllowUserToAddRows = true,
        AllowUserToDeleteRows = false,
        RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = true
    };

    private readonly AudioPreviewPlayer _preview = new();
    private readonly ToolTip _toolTips = new();

    public PronunciationDictionaryForm(IEnumerable<NarrationPronunciationEntry>? entries,
        IEnumerable<string>? ignoredReviewTerms = null,
        IEnumerable<string>? projectIgnoredReviewTerms = null,
        bool projectScopeAvailable = false,
        Func<string, string, string, Task<string>>? researchAutoLearnAsync = null)
    {
        // Cloning keeps the caller's objects untouched by this dialog. A null argument gives an
        // empty list.
        Entries = entries?.Select(x => x.Clone()).ToList() ?? new List<NarrationPronunciationEntry>();
        _researchAutoLearnAsync = researchAutoLearnAsync;
        IgnoredReviewTerms = NormalizeIgnored(ignoredReviewTerms);
        ProjectIgnoredReviewTerms = NormalizeIgnored(projectIgnoredReviewTerms);
        _projectScopeAvailable = projectScopeAvailable;
        Text = "WelleTro — Pronunciation Dictionary";
        AppInfo.ApplyAppIcon(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        Width = 1050;
        Height = 600;
        MinimumSize = new Size(780, 440);
        StartPosition = FormStartPosition.CenterParent;

        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Written in script", Name = "Written", FillWeight = 28 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Speak as", Name = "SpeakAs", FillWeight = 28 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Problem part", Name = "ProblemPart", FillWeight = 21 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Stress / emphasis", Name = "StressHint", FillWeight = 21 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Speed ×", Name = "Speed", FillWeight = 10 });
        // Read-only status text. It is set from the audio state on load and reset to "Text only"
        // by ClearSelectedAudio; Save never reads it.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Saved audio", Name = "Mode", FillWeight = 24, ReadOnly = true });
        // The hidden columns carry the guide and locked take ids and paths. The Initial* columns
        // hold the values as loaded, so Save can tell whether the wording or speed changed.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "GuideId", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "GuidePath", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LockedId", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LockedPath", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InitialSpeakAs", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InitialProblemPart", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InitialStressHint", Visible = false });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "InitialRate", Visible = false });

        // Entries blank in both Written and Speak as get no row, so Save leaves them out of the
        // new Entries.
        foreach (var entry in Entries.Where(x => !string.IsNullOrWhiteSpace(x.Written) || !string.IsNullOrWhiteSpace(x.SpeakAs)))
        {
            // A non-positive rate shows as 1.00, and other rates are held to 0.75–1.50. For
            // example, 2.0 shows as 1.50 and 0.5 shows as 0.75, so every loaded row passes the
            // range check in Save.
            double speed = Math.Clamp(entry.SpeechRate <= 0 ? 1.0 : entry.SpeechRate, 0.75, 1.50);
            // A valid lock takes precedence over a guide. When both are valid, only the locked id
            // and path go into the row, so saving that row writes no guide.
            bool lockedLoaded = NarrationPronunciationTakeService.HasValidLock(entry);
            bool guideLoaded = !lockedLoaded && NarrationPronunciationTakeService.HasValidGuide(entry);
            // InitialRate is stored with round-trip invariant formatting, while Speed shows two
            // decimals in the current culture. For example, a stored rate of 0 shows as "1.00"
            // with an initial "1", and Save treats the two as equal.
            _grid.Rows.Add(
                entry.Written,
                entry.SpeakAs,
                entry.ProblemPart,
                entry.StressHint,
                speed.ToString("0.00"),
                lockedLoaded ? "Emergency Exact Audio — LOCKED" : (guideLoaded ? "Natural Guide — saved" : "Text only"),
                guideLoaded ? entry.GuideTakeId ?? string.Empty : string.Empty,
                guideLoaded ? entry.GuideAudioPath ?? string.Empty : string.Empty,
                lockedLoaded ? entry.LockedTakeId ?? string.Empty : string.Empty,
                lockedLoaded ? entry.LockedAudioPath ?? string.Empty : string.Empty,
                entry.SpeakAs, entry.ProblemPart, entry.StressHint, speed.ToString("R", CultureInfo.InvariantCulture));
        }

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(10) };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(_grid, 0, 0);

        // Review exclusion section
        var exclusionPanel = new GroupBox
        {
            Text = "Pronunciation Review exclusions",
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(8)
        };

        var exclusionFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };

        var projectLabel = new Label
        {
            Text = "This project:",
            AutoSize = true,
            Padding = new Padding(4, 7, 2, 0)
        };

        var projectReviewAgain = new Button { AutoSize = true };

        var globalLabel = new Label
        {
            Text = "All projects:",
            AutoSize = true,
            Padding = new Padding(18, 7, 2, 0)
        };

        var globalReviewAgain = new Button { AutoSize = true };

        // Writes each list's count into its button text and disables a button whose list is empty.
        // It runs once after layout and again after each clear.
        void UpdateExclusionButtons()
        {
            projectLabel.Visible = _projectScopeAvailable;
            projectReviewAgain.Visible = _projectScopeAvailable;
            projectReviewAgain.Text = $"Review excluded terms again ({ProjectIgnoredReviewTerms.Count})";
            projectReviewAgain.Enabled = ProjectIgnoredReviewTerms.Count > 0;
            globalReviewAgain.Text = $"Review excluded terms again ({IgnoredReviewTerms.Count})";
            globalReviewAgain.Enabled = IgnoredReviewTerms.Count > 0;
        }

        _toolTips.SetToolTip(projectReviewAgain,
            "Clears only this project's 'Pronounces Fine' decisions so those terms can be flagged by Pronunciation Review again.");
        _toolTips.SetToolTip(globalReviewAgain,
            "Clears 'Pronounces Fine' decisions shared across all projects so those terms can be flagged by Pronunciation Review again.");

        // The list is cleared as soon as the user confirms, not on Save, so it stays cleared even
        // if the dialog is then cancelled.
        projectReviewAgain.Click += (_, _) =>
        {
            if (ProjectIgnoredReviewTerms.Count == 0) return;
            if (MessageBox.Show(this,
                    $"Re-enable Pronunciation Review for {ProjectIgnoredReviewTerms.Count} term(s) excluded only in this project?",
                    "WelleTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            ProjectIgnoredReviewTerms.Clear();
            UpdateExclusionButtons();
        };

        // Works like the project button, but for the list shared by all projects.
        globalReviewAgain.Click += (_, _) =>
        {
            if (IgnoredReviewTerms.Count == 0) return;
            if (MessageBox.Show(this,
                    $"Re-enable Pronunciation Review for {IgnoredReviewTerms.Count} globally excluded term(s) in all projects?",
                    "WelleTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            IgnoredReviewTerms.Clear();
            UpdateExclusionButtons();
        };

        exclusionFlow.Controls.Add(projectLabel);
        exclusionFlow.Controls.Add(projectReviewAgain);
        exclusionFlow.Controls.Add(globalLabel);
        exclusionFlow.Controls.Add(globalReviewAgain);
        exclusionPanel.Controls.Add(exclusionFlow);
        layout.Controls.Add(exclusionPanel, 0, 1);
        UpdateExclusionButtons();

        var buttonsFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = true };
        var save = new Button { Text = "Save", AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true };
        var deleteSelected = new Button
        {
            Name = "DeleteSelectedPronunciations",
            AccessibleName = "Delete selected pronunciations",
            Text = "Delete Selected",
            AutoSize = true
        };
        var researchAutoLearn = new Button
        {
            Name = "ResearchPronunciations",
            AccessibleName = "Research and auto learn pronunciations",
            Text = "🤖 Research + Auto Learn",
            AutoSize = true,
            Enabled = _researchAutoLearnAsync is not null
        };
        var playSelectedAudio = new Button { Name = "PlaySavedPronunciationAudio", AccessibleName = "Play saved pronunciation audio", Text = "▶ Play Saved Audio", AutoSize = true };
        var clearSelectedAudio = new Button { Name = "ClearSavedPronunciationAudio", AccessibleName = "Clear saved pronunciation audio", Text = "Clear Saved Audio", AutoSize = true };
        buttonsFlow.Controls.Add(save);
        buttonsFlow.Controls.Add(cancel);
        buttonsFlow.Controls.Add(deleteSelected);
        buttonsFlow.Controls.Add(researchAutoLearn);
        buttonsFlow.Controls.Add(playSelectedAudio);
        buttonsFlow.Controls.Add(clearSelectedAudio);
        layout.Controls.Add(buttonsFlow, 0, 2);
        Controls.Add(layout);

        save.Click += (_, _) => SaveAndClose();
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        deleteSelected.Click += (_, _) => DeleteSelectedRows();
        // Research awaits each row in turn. Exceptions are caught and shown inside
        // ResearchAutoLearnSelectedAsync.
        researchAutoLearn.Click += async (_, _) => await ResearchAutoLearnSelectedAsync(researchAutoLearn);
        playSelectedAudio.Click += (_, _) => PlaySelectedAudio();
        clearSelectedAudio.Click += (_, _) => ClearSelectedAudio();

        // Accessibility tooltips. Visible buttons already have AccessibleName;
        // tooltips explain the difference between Play, Clear, and Delete.
        _toolTips.SetToolTip(playSelectedAudio,
            "Plays the selected row's saved Natural Guide or Emergency Exact Audio. Shortcut: Enter.");
        _toolTips.SetToolTip(clearSelectedAudio,
            "Removes the selected row(s)' saved audio anchor. The Speak as rule remains.");
        _toolTips.SetToolTip(deleteSelected,
            "Deletes every selected pronunciation rule.");

        // Right-click context menu on grid
        var context = new ContextMenuStrip();
        var playCtx = new ToolStripMenuItem("▶ Play Saved Audio") { ShortcutKeyDisplayString = "Enter" };
        playCtx.Click += (_, _) => PlaySelectedAudio();
        var researchCtx = new ToolStripMenuItem("🤖 Research + Auto Learn")
        {
            Enabled = _researchAutoLearnAsync is not null
        };
        // The menu item passes the toolbar button, so the toolbar button is the one disabled while
        // research runs.
        researchCtx.Click += async (_, _) => await ResearchAutoLearnSelectedAsync(researchAutoLearn);
        var modeCtx = new ToolStripMenuItem("Saved audio");
        var clearSavedAudioCtx = new ToolStripMenuItem("Clear Natural Guide / Exact Audio");
        clearSavedAudioCtx.Click += (_, _) => ClearSelectedAudio();
        modeCtx.DropDownItems.Add(clearSavedAudioCtx);
        var deleteCtx = new ToolStripMenuItem("Delete Selected");
        deleteCtx.Click += (_, _) => DeleteSelectedRows();
        var clearCtx = new ToolStripMenuItem("Clear Dictionary…");
        clearCtx.Click += (_, _) =>
        {
            // There is nothing to clear when only the placeholder new row exists.
            if (_grid.Rows.Cast<DataGridViewRow>().All(r => r.IsNewRow)) return;
            if (MessageBox.Show(this, "Delete every pronunciation rule?", "WelleTro",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                _grid.Rows.Clear();
        };
        context.Items.Add(playCtx);
        context.Items.Add(new ToolStripSeparator());
        context.Items.Add(researchCtx);
        context.Items.Add(modeCtx);
        context.Items.Add(new ToolStripSeparator());
        context.Items.Add(deleteCtx);
        context.Items.Add(clearCtx);
        _grid.ContextMenuStrip = context;

        // Right-clicking a row makes it the current/selected row before the menu opens.
        _grid.CellMouseDown += (_, e) =>
        {
            // A RowIndex below zero is the header. Right-clicking an unselected row replaces the
            // selection; right-clicking inside an existing multi-selection keeps it, so menu
            // actions apply to every selected row.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
            var row = _grid.Rows[e.RowIndex];
            if (!row.Selected)
            {
                _grid.ClearSelection();
                row.Selected = true;
            }
            // A ColumnIndex below zero is the row header area, which has no cell to make current.
            if (e.ColumnIndex >= 0) _grid.CurrentCell = row.Cells[e.ColumnIndex];
        };

        _grid.KeyDown += (_, e) =>
        {
            // Enter is consumed so the grid does not move to the next row; it plays the current
            // row's audio instead.
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            PlaySelectedAudio();
        };

        // Play, Clear and Delete are enabled only while a real row is selected. The placeholder
        // new row alone counts as no selection. This runs on each selection change.
        void UpdateSelectionButtons()
        {
            bool any = SelectedRows().Count > 0;
            playSelectedAudio.Enabled = any;
            clearSelectedAudio.Enabled = any;
            deleteSelected.Enabled = any;
        }
        _grid.SelectionChanged += (_, _) => UpdateSelectionButtons();

        AcceptButton = save;
        CancelButton = cancel;
        // Disposes the preview player, tooltips and context menu when the form closes.
        FormClosed += (_, _) =>
        {
            _preview.Dispose();
            _toolTips.Dispose();
            context.Dispose();
        };
    }

    /// <summary>
    /// Drops blank terms, trims the rest and removes case-insensitive duplicates, keeping the first
    /// spelling, then sorts. For example, [" Foo", "foo", ""] becomes ["Foo"].
    /// </summary>
    private static List<string> NormalizeIgnored(IEnumerable<string>? terms)
        => terms?.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();

    /// <summary>
    /// Returns the real selected rows in grid order, whatever order they were selected in. The
    /// placeholder new row is excluded.
    /// </summary>
    private IReadOnlyList<DataGridViewRow> SelectedRows()
        => _grid.SelectedRows.Cast<DataGridViewRow>().Where(x => !x.IsNewRow).OrderBy(x => x.Index).ToArray();

    /// <summary>
    /// Runs the research callback for the selected rows, or for the current row when nothing is
    /// selected. It disables the given button for the whole run.
    /// </summary>
    private async Task ResearchAutoLearnSelectedAsync(Button button)
    {
        if (_researchAutoLearnAsync is null) return;
        var selected = SelectedRows();
        if (selected.Count == 0)
        {
            var current = _grid.CurrentRow;
            if (current is not null && !current.IsNewRow) selected = new[] { current };
        }
        if (selected.Count == 0) return;

        button.Enabled = false;
        try
        {
            foreach (var row in selected)
            {
                // Rows with a blank Written are skipped without a call.
                string written = (Convert.ToString(row.Cells["Written"].Value) ?? "").Trim();
                if (string.IsNullOrWhiteSpace(written)) continue;
                string problem = (Convert.ToString(row.Cells["ProblemPart"].Value) ?? "").Trim();
                string stress = (Convert.ToString(row.Cells["StressHint"].Value) ?? "").Trim();
                string status = await _researchAutoLearnAsync(written, problem, stress);
                // With one row, its status is shown. With several rows, only a summary appears
                // after all calls finish, and its count includes any rows skipped for a blank
                // Written.
                if (selected.Count == 1)
                    MessageBox.Show(this, status, "Research + Auto Learn", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            if (selected.Count > 1)
                MessageBox.Show(this, $"Queued Research + Auto Learn for {selected.Count} pronunciation rules.",
                    "Research + Auto Learn", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // An exception from any row stops the remaining rows and is shown as an error.
            MessageBox.Show(this, ex.Message, "WelleTro",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs in finally, so the button is usable again after success or failure.
            button.Enabled = _researchAutoLearnAsync is not null;
        }
    }

    /// <summary>
    /// The current row wins over the selection. The first selected row is used only when there is
    /// no current row or it is the placeholder.
    /// </summary>
    private void PlaySelectedAudio()
    {
        var row = _grid.CurrentRow;
        if (row is null || row.IsNewRow)
        {
            row = SelectedRows().FirstOrDefault();
            if (row is null) return;
        }
        string? guidePath = Convert.ToString(row.Cells["GuidePath"].Value)?.Trim();
        string? lockedPath = Convert.ToString(row.Cells["LockedPath"].Value)?.Trim();
        // The guide path is tried before the locked path. Rows loaded by the constructor carry at
        // most one of them.
        string? path = !string.IsNullOrWhiteSpace(guidePath) ? guidePath : lockedPath;
        // A beep signals a missing path or a file that no longer exists on disk.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            SystemSounds.Beep.Play();
            return;
        }
        try
        {
            // Stopping first keeps a new play from overlapping the previous one.
            _preview.Stop();
            _preview.Play(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Blanks both guide and locked ids and paths in the selected rows, so Save writes null for
    /// them. The Speak as rule and the audio files on disk are left alone here.
    /// </summary>
    private void ClearSelectedAudio()
    {
        foreach (var row in SelectedRows())
        {
            row.Cells["GuideId"].Value = null;
            row.Cells["GuidePath"].Value = null;
            row.Cells["LockedId"].Value = null;
            row.Cells["LockedPath"].Value = null;
            row.Cells["Mode"].Value = "Text only";
        }
    }

    /// <summary>
    /// Rows are removed last first. Only deleting more than one row asks for confirmation, so a
    /// single row is deleted at once.
    /// </summary>
    private void DeleteSelectedRows()
    {
        var selected = SelectedRows().OrderByDescending(x => x.Index).ToArray();
        if (selected.Length == 0) return;
        if (selected.Length > 1
            && MessageBox.Show(this, $"Delete {selected.Length} selected pronunciation rules?",
                "WelleTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        foreach (var row in selected) _grid.Rows.Remove(row);
    }

    private void SaveAndClose()
    {
        // Commits the cell being edited, so its typed value is read below.
        _grid.EndEdit();
        var saved = new List<NarrationPronunciationEntry>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            string written = (Convert.ToString(row.Cells["Written"].Value) ?? "").Trim();
            string speakAs = (Convert.ToString(row.Cells["SpeakAs"].Value) ?? "").Trim();
            string problemPart = (Convert.ToString(row.Cells["ProblemPart"].Value) ?? "").Trim();
            string stressHint = (Convert.ToString(row.Cells["StressHint"].Value) ?? "").Trim();
            // An empty Speed cell counts as 1.00.
            string speedText = (Convert.ToString(row.Cells["Speed"].Value) is { Length: > 0 } typedSpeed ? typedSpeed : "1.00").Trim();
            // Fully blank rows are dropped without a message. A half-filled row stops the save,
            // leaving the form open and Entries unchanged.
            if (written.Length == 0 && speakAs.Length == 0) continue;
            if (written.Length == 0 || speakAs.Length == 0)
            {
                MessageBox.Show(this,
                    "Each pronunciation row needs both Written in script and Speak as.",
                    "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Invariant parsing is tried first, so "1.25" works in any culture; the current
            // culture is the fallback, for values like "1,25". For example, "2" parses but is out
            // of range, so the save stops at that row.
            if (!(double.TryParse(speedText, NumberStyles.Float, CultureInfo.InvariantCulture, out double rate)
                || double.TryParse(speedText, out rate)) || rate is < 0.75 or > 1.50)
            {
                MessageBox.Show(this,
                    $"Speech rate for ‘{written}’ must be a number from 0.75 to 1.50.",
                    "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string? guideId = Convert.ToString(row.Cells["GuideId"].Value)?.Trim();
            string? guidePath = Convert.ToString(row.Cells["GuidePath"].Value)?.Trim();
            string? lockedId = Convert.ToString(row.Cells["LockedId"].Value)?.Trim();
            string? lockedPath = Convert.ToString(row.Cells["LockedPath"].Value)?.Trim();
            // For rows added in the grid, the hidden initial cells are empty. Convert.ToString
            // then gives an empty string, so any Speak as counts as changed; those rows have no
            // audio to drop.
            string initialSpeakAs = Convert.ToString(row.Cells["InitialSpeakAs"].Value)?.Trim() ?? speakAs;
            string initialProblem = Convert.ToString(row.Cells["InitialProblemPart"].Value)?.Trim() ?? problemPart;
            string initialStress = Convert.ToString(row.Cells["InitialStressHint"].Value)?.Trim() ?? stressHint;
            // A failed parse leaves initialRate at zero, which never equals an allowed rate after
            // rounding. Such a row's audio is therefore dropped.
            _ = double.TryParse(Convert.ToString(row.Cells["InitialRate"].Value)?.Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double initialRate);
            // Any change to Speak as, problem part, stress or speed drops both the guide and the
            // locked take, because that audio was recorded for the old wording. Written is not
            // compared, so renaming the term keeps its audio. The initial rate is rounded as the
            // Speed column shows it: a loaded rate of 1.2345 shows as "1.23", and that shown value
            // reads back unchanged.
            if (!string.Equals(speakAs, initialSpeakAs, StringComparison.Ordinal)
                || !string.Equals(problemPart, initialProblem, StringComparison.Ordinal)
                || !string.Equals(stressHint, initialStress, StringComparison.Ordinal)
                || Math.Abs(rate - Math.Round(initialRate, 2, MidpointRounding.AwayFromZero)) > 0.0005)
            {
                guideId = null;
                guidePath = null;
                lockedId = null;
                lockedPath = null;
            }
            // Blank ids and paths are stored as null. Duplicate Written values are kept as
            // separate entries.
            saved.Add(new NarrationPronunciationEntry
            {
                Written = written,
                SpeakAs = speakAs,
                ProblemPart = problemPart,
                StressHint = stressHint,
                SpeechRate = rate,
                GuideTakeId = string.IsNullOrWhiteSpace(guideId) ? null : guideId,
                GuideAudioPath = string.IsNullOrWhiteSpace(guidePath) ? null : guidePath,
                LockedTakeId = string.IsNullOrWhiteSpace(lockedId) ? null : lockedId,
                LockedAudioPath = string.IsNullOrWhiteSpace(lockedPath) ? null : lockedPath
            });
        }
        // Entries is replaced only after every row has passed validation, because each failure
        // returns early.
        Entries = saved;
        DialogResult = DialogResult.OK;
        Close();
    }
}
