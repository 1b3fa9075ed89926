/*
 * Shows the narration edits saved in a render-ready project and lets the user add, change, undo,
 * delete and rebuild them. Each editing action reloads the project file with LoadProject and makes
 * sure the narration is assembled. It then takes a one-time backup, changes NarrationEdits, and
 * may shift timeline items through Ripple. Finally it saves, points the bridge at the project,
 * rematerializes subtitles, rebuilds the grid and raises ProjectChanged. Grid rows follow
 * NarrationEdits by position, and each row's Tag holds the edit Id. Timing comparisons use a
 * shared 0.0005-second tolerance.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelleTro
{
    public sealed class NarrationEditForm : ProfessionalForm
    {
        /// <summary>
        /// Collaborators are handed in by the owner and passed unchanged to every narration and
        /// subtitle service this form creates.
        /// </summary>
        private readonly Workspace _workspace;
        private readonly ToolLocator _tools;
        private readonly Action<string> _log;
        /// <summary>
        /// Raised after each change has been saved to the project file, so the owner can reload its
        /// own view of the project.
        /// </summary>
        public event Action ProjectChanged;
        /// <summary>
        /// Read-only view rebuilt from the project on every refresh; MultiSelect lets Delete remove
        /// several edits at once.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true
        };
        /// <summary>
        /// Read only when a new edit is added: unchecked stores a zero timeline delta. Pause edits,
        /// undo and delete use the delta already stored on each edit instead.
        /// </summary>
        private readonly CheckBox _ripple = new CheckBox { Text = "Ripple video timeline when narration duration changes", AutoSize = true, Checked = true };
        private readonly Label _status = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };

        public NarrationEditForm(Workspace workspace, ToolLocator tools, Action<string> log)
        {
            _workspace = workspace;
            _tools = tools;
            _log = log;
            Text = "Narration Editing — Non-destructive";
            AppInfo.ApplyAppIcon(this);
            Width = 1280;
            Height = 650;
            MinimumSize = new Size(900, 500);
            StartPosition = FormStartPosition.CenterParent;

            // Column order must match the order of values passed to Rows.Add in RefreshGrid, since
            // rows are added positionally.
            var indexColumn = _grid.Columns.Add("index", "#");
            _grid.Columns.Add("type", "Edit");
            _grid.Columns.Add("start", "At / start");
            _grid.Columns.Add("duration", "Range / pause");
            _grid.Columns.Add("speed", "Speed");
            var assetColumn = _grid.Columns.Add("asset", "Replacement audio");
            var subtitleColumn = _grid.Columns.Add("subtitle", "Replacement SRT");
            _grid.Columns.Add("delta", "Timeline change");
            _grid.Columns[indexColumn].FillWeight = 35;
            _grid.Columns[assetColumn].FillWeight = 150; _grid.Columns[subtitleColumn].FillWeight = 130;

            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(4)
            };
            var add = new Button { Text = "Add Pause…", AutoSize = true };
            var editPause = new Button { Text = "Edit Selected Pause…", AutoSize = true };
            var remove = new Button { Text = "Cut Audio Range…", AutoSize = true };
            var speed = new Button { Text = "Change Speed…", AutoSize = true };
            var replace = new Button { Text = "Replace Range…", AutoSize = true };
            var undo = new Button { Text = "Undo Last Edit", AutoSize = true };
            var build = new Button { Text = "Rebuild Edited Narration", AutoSize = true };
            var close = new Button { Text = "Close", AutoSize = true };
            actions.Controls.AddRange(new Control[] { add, editPause, undo, remove, speed, replace, build, _ripple, close });

            // Four rows: help text, action buttons, the grid taking all remaining height, then the
            // status line.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(1220, 0), Text = "To change a pause: select its Insert pause row, click Edit Selected Pause (or double-click), change the duration, and Save. To remove saved narration edits, select one or more rows and press Delete, or right-click and choose Delete Selected Edit(s). The original narration is never changed. Ripple controls whether duration changes move later video. Attached subtitles are retimed automatically." }, 0, 0);
            root.Controls.Add(actions, 0, 1);
            root.Controls.Add(_grid, 0, 2);
            root.Controls.Add(_status, 0, 3);
            Controls.Add(root);

            add.Click += async (_, _) => await AddPauseAsync();
            editPause.Click += async (_, _) => await EditSelectedPauseAsync();
            remove.Click += async (_, _) => await AddRemoveAsync();
            speed.Click += async (_, _) => await AddSpeedAsync();
            replace.Click += async (_, _) => await AddReplaceAsync();
            undo.Click += async (_, _) => await UndoLastAsync();
            build.Click += async (_, _) => await BuildNowAsync();
            close.Click += (_, _) => Close();
            _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await EditSelectedPauseAsync(); };
            // Delete is consumed here so the key does nothing else in the grid and instead removes
            // the saved edits behind the selected rows.
            _grid.KeyDown += async (_, e) => { if (e.KeyCode != Keys.Delete) return; e.Handled = true; e.SuppressKeyPress = true; await DeleteSelectedEditsAsync(); };
            // A right-click on an unselected row makes it the only selection before the context
            // menu opens. A right-click inside an existing multi-selection keeps that selection,
            // so the menu acts on all of it.
            _grid.CellMouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                if (_grid.Rows[e.RowIndex].Selected) return;
                _grid.ClearSelection();
                _grid.Rows[e.RowIndex].Selected = true;
                _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[0];
            };
            var menu = new ContextMenuStrip();
            var deleteSelected = new ToolStripMenuItem("Delete Selected Edit(s)");
            deleteSelected.Click += async (_, _) => await DeleteSelectedEditsAsync();
            menu.Items.Add(deleteSelected);
            _grid.ContextMenuStrip = menu;
            // The grid is filled once the form is visible, so a failed project load appears as an
            // owned message box instead of an exception from the constructor.
            Shown += (_, _) =>
            {
                try { RefreshGrid(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Narration edit", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
        }

        /// <summary>
        /// Reads the project from disk on every call with no caching, so each action starts from
        /// the last saved state. The returned object is discarded when the action ends.
        /// </summary>
        private FcProject LoadProject()
        {
            var doc = ProjectDocument.Load(_workspace.ProjectFile);
            if (doc.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Narration editing is available only for render-ready projects.");
            return doc.RenderProject;
        }

        /// <summary>
        /// Opens the pause dialog for the current row and applies only the new duration; the
        /// pause's start is never changed here.
        /// </summary>
        private async Task EditSelectedPauseAsync()
        {
            try
            {
                var rowIndex = _grid.CurrentRow?.Index ?? -1;
                var editId = _grid.CurrentRow?.Tag as string;
                var project = LoadProject();
                // The row's Tag Id is matched case-insensitively against the saved edits. When the
                // Tag is empty or not found, the row position is used instead; for example row 3
                // maps to edit index 2.
                var index = string.IsNullOrWhiteSpace(editId)
                    ? -1
                    : project.NarrationEdits.FindIndex(x => string.Equals(x.Id, editId, StringComparison.OrdinalIgnoreCase));
                if (index < 0 && rowIndex >= 0 && rowIndex < project.NarrationEdits.Count)
                    index = rowIndex;
                if (index < 0 || index >= project.NarrationEdits.Count)
                {
                    MessageBox.Show(this, "Select an existing Insert pause row first.", "Edit pause", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var edit = project.NarrationEdits[index];
                if (!string.Equals(edit.Type, "insert_pause", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "That row is not an inserted pause. Select an Insert pause row, then click Edit Selected Pause.", "Edit pause", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The dialog is pre-filled with the stored start and duration, and only
                // DurationSeconds is read back from it.
                using var dialog = new AudioEditInputForm(
                    "Edit narration pause",
                    "Pause at:",
                    "Pause duration:",
                    false,
                    false,
                    false,
                    edit.StartSeconds,
                    edit.Duration,
                    null,
                    null,
                    null,
                    true);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await UpdatePauseDurationAsync(index, dialog.DurationSeconds);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Edit pause", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The project is reloaded and the narration built before editIndex is checked again,
        /// because the file may have changed since the row was chosen.
        /// </summary>
        private async Task UpdatePauseDurationAsync(int editIndex, double newDuration)
        {
            var project = LoadProject();
            await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, true, CancellationToken.None);
            if (editIndex < 0 || editIndex >= project.NarrationEdits.Count)
                throw new InvalidOperationException("The selected narration edit no longer exists.");
            var edit = project.NarrationEdits[editIndex];
            if (!string.Equals(edit.Type, "insert_pause", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The selected narration edit is not an inserted pause.");
            // New durations are floored at 1 ms and old ones at zero. A change of 0.5 ms or less
            // is reported and nothing is saved.
            newDuration = Math.Max(0.001, newDuration);
            var oldDuration = Math.Max(0, edit.Duration);
            var narrationDelta = newDuration - oldDuration;
            if (Math.Abs(narrationDelta) <= 0.0005)
            {
                _status.Text = $"Pause is already {newDuration:0.###}s.";
                return;
            }
            EnsureBackup();
            // If the pause had rippled the video before, its timeline delta now equals the new
            // duration; otherwise it stays zero. Example: a 2s pause with delta +2 changed to 3.5s
            // gets delta +3.5, an adjustment of +1.5.
            var oldTimelineDelta = edit.TimelineDeltaSeconds;
            var hadTimelineDelta = Math.Abs(oldTimelineDelta) > 0.0005;
            edit.Duration = newDuration;
            edit.TimelineDeltaSeconds = hadTimelineDelta ? newDuration : 0;
            // Only edits later in the list that start at or after this pause are shifted by the
            // narration change. They never move before the pause start: with the pause at 9s, a
            // change of -1 and a later edit at 9.2s, the result is max(9, 8.2) = 9.
            for (var i = editIndex + 1; i < project.NarrationEdits.Count; i++)
            {
                var later = project.NarrationEdits[i];
                if (later.StartSeconds >= edit.StartSeconds - 0.0005)
                    later.StartSeconds = Math.Max(edit.StartSeconds, later.StartSeconds + narrationDelta);
            }
            // Only the difference from the old delta is rippled, because the video has already
            // moved by the old amount.
            var timelineAdjustment = edit.TimelineDeltaSeconds - oldTimelineDelta;
            if (Math.Abs(timelineAdjustment) > 0.0005)
                Ripple(project, edit.StartSeconds, timelineAdjustment);
            // The file is saved before subtitles are materialized, and subtitles are materialized
            // from the in-memory project that was just changed.
            FcJson.Save(_workspace.ProjectFile, project);
            McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
            var subtitleFile = new SubtitleEditService(_workspace, _log).Materialize(project, true);
            var message = $"Changed pause from {oldDuration:0.###}s to {newDuration:0.###}s";
            message += Math.Abs(timelineAdjustment) > 0.0005 ? $"; video adjusted {timelineAdjustment:+0.###;-0.###;0}s." : "; video timing kept fixed.";
            message += subtitleFile == null ? "" : " SRT timing updated too.";
            // RefreshGrid overwrites the status line, so the change message is written after it.
            RefreshGrid();
            _status.Text = message;
            // The edited row is reselected at the same position, which still matches because the
            // edit count did not change.
            if (editIndex < _grid.Rows.Count)
            {
                _grid.ClearSelection();
                _grid.Rows[editIndex].Selected = true;
                _grid.CurrentCell = _grid.Rows[editIndex].Cells[0];
            }
            ProjectChanged?.Invoke();
        }

        private async Task AddPauseAsync()
        {
            using var dialog = new AudioEditInputForm("Insert narration pause", "Insert at:", "Pause duration:");
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Each dialog builds one edit of a fixed type and hands it to AddEditAsync; a
            // cancelled dialog adds nothing.
            await AddEditAsync(new FcNarrationEdit { Id = NewId(), Type = "insert_pause", StartSeconds = dialog.StartSeconds, Duration = dialog.DurationSeconds });
        }

        private async Task AddRemoveAsync()
        {
            using var dialog = new AudioEditInputForm("Cut narration audio", "Cut start:", "Cut duration:");
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await AddEditAsync(new FcNarrationEdit { Id = NewId(), Type = "remove_range", StartSeconds = dialog.StartSeconds, Duration = dialog.DurationSeconds });
        }

        private async Task AddSpeedAsync()
        {
            using var dialog = new AudioEditInputForm("Change narration speed", "Range start:", "Range duration:", true);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await AddEditAsync(new FcNarrationEdit { Id = NewId(), Type = "speed_range", StartSeconds = dialog.StartSeconds, Duration = dialog.DurationSeconds, Speed = dialog.Speed });
        }

        private async Task AddReplaceAsync()
        {
            using var dialog = new AudioEditInputForm("Replace narration range", "Range start:", "Range duration:", false, true, true);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await AddEditAsync(new FcNarrationEdit { Id = NewId(), Type = "replace_range", StartSeconds = dialog.StartSeconds, Duration = dialog.DurationSeconds, Asset = dialog.Asset, SubtitleAsset = dialog.SubtitleAsset });
        }

        /// <summary>
        /// Appends one edit in this order: build the narration, back up, estimate how much the edit
        /// changes narration length, store it, ripple, save, then update subtitles.
        /// </summary>
        private async Task AddEditAsync(FcNarrationEdit edit)
        {
            try
            {
                var project = LoadProject();
                await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, true, CancellationToken.None);
                EnsureBackup();
                var editing = new NarrationEditService(_workspace, _tools, _log);
                var estimatedDelta = await editing.EstimateDeltaAsync(edit, CancellationToken.None);
                // The estimated delta is kept only when ripple is checked, so an unchecked box
                // leaves the video timing where it is.
                edit.TimelineDeltaSeconds = _ripple.Checked ? estimatedDelta : 0;
                project.NarrationEdits.Add(edit);
                // A negative delta, as from a cut, pulls later timeline items earlier; Ripple
                // keeps them at or above zero.
                if (Math.Abs(edit.TimelineDeltaSeconds) > 0.0005)
                    Ripple(project, edit.StartSeconds, edit.TimelineDeltaSeconds);
                FcJson.Save(_workspace.ProjectFile, project);
                McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
                var subtitleFile = new SubtitleEditService(_workspace, _log).Materialize(project, true);
                _status.Text = "Saved " + Friendly(edit.Type) +
                    (Math.Abs(edit.TimelineDeltaSeconds) > 0.0005 ? $"; video rippled {edit.TimelineDeltaSeconds:+0.###;-0.###;0}s." : "; video timing kept fixed.") +
                    (subtitleFile == null ? "" : " SRT timing updated too.");
                RefreshGrid();
                ProjectChanged?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Narration edit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Undoes the edit last in the list, which is the most recently added one, not the latest
        /// in time.
        /// </summary>
        private async Task UndoLastAsync()
        {
            try
            {
                var project = LoadProject();
                await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, true, CancellationToken.None);
                if (project.NarrationEdits.Count == 0) return;
                EnsureBackup();
                var edit = project.NarrationEdits[^1];
                project.NarrationEdits.RemoveAt(project.NarrationEdits.Count - 1);
                // Reverses the stored ripple from the point where shifted items now start.
                // Example: a cut at 20s with delta -3 moved items from 20s or later to 17s or
                // later, so items at 17s or later move +3. A +2 pause at 20s starts from 20s and
                // shifts by -2.
                if (Math.Abs(edit.TimelineDeltaSeconds) > 0.0005)
                    Ripple(project, edit.StartSeconds + Math.Min(0, edit.TimelineDeltaSeconds), -edit.TimelineDeltaSeconds);
                FcJson.Save(_workspace.ProjectFile, project);
                McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
                var file = new SubtitleEditService(_workspace, _log).Materialize(project, true);
                _status.Text = "Undid the most recent narration edit." + (file == null ? "" : " SRT timing updated too.");
                RefreshGrid();
                ProjectChanged?.Invoke();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Narration edit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task DeleteSelectedEditsAsync()
        {
            try
            {
                // Distinct row indices of the selection; with nothing selected, the current row is
                // used as a fallback.
                var selectedRows = _grid.SelectedRows.Cast<DataGridViewRow>()
                    .Select(row => row.Index)
                    .Where(index => index >= 0)
                    .Distinct()
                    .ToList();
                if (selectedRows.Count == 0 && _grid.CurrentRow?.Index >= 0)
                    selectedRows.Add(_grid.CurrentRow.Index);
                var project = LoadProject();
                // Indices past the saved edit count are dropped, and the rest are processed from
                // highest to lowest. Then each RemoveAt leaves the lower pending indices valid:
                // with rows 1 and 4 selected, removing 4 first keeps index 1 pointing at the same
                // edit.
                var selected = selectedRows.Where(index => index >= 0 && index < project.NarrationEdits.Count)
                    .Distinct()
                    .OrderByDescending(index => index)
                    .ToList();
                if (selected.Count == 0)
                {
                    MessageBox.Show(this, "Select one or more narration edit rows first.", "Delete narration edits", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var noun = selected.Count == 1 ? "edit" : "edits";
                var answer = MessageBox.Show(this,
                    $"Delete the {selected.Count} selected narration {noun}?\n\nThis removes the saved edit operation(s) and rebuilds the edited narration. The original narration file is never changed.",
                    "Delete narration edits", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes) return;
                // The wait cursor covers the build, estimation and rebuild, and the finally block
                // restores it even when an error occurs.
                Cursor = Cursors.WaitCursor;
                await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, true, CancellationToken.None);
                EnsureBackup();
                var editing = new NarrationEditService(_workspace, _tools, _log);
                foreach (var index in selected)
                {
                    if (index < 0 || index >= project.NarrationEdits.Count) continue;
                    var edit = project.NarrationEdits[index];
                    // The edit's length change is estimated before it leaves the list, then the
                    // edit is removed and its stored ripple reversed as in undo.
                    var narrationDelta = await editing.EstimateDeltaAsync(edit, CancellationToken.None);
                    project.NarrationEdits.RemoveAt(index);
                    if (Math.Abs(edit.TimelineDeltaSeconds) > 0.0005)
                        Ripple(project, edit.StartSeconds + Math.Min(0, edit.TimelineDeltaSeconds), -edit.TimelineDeltaSeconds);
                    // Edits after the removed one that start at or after its start move back by
                    // its narration change, floored at zero. Example: deleting a 2s pause at 5s
                    // moves a later edit at 12s to 10s.
                    for (var i = index; i < project.NarrationEdits.Count; i++)
                    {
                        var later = project.NarrationEdits[i];
                        if (later.StartSeconds >= edit.StartSeconds - 0.0005)
                            later.StartSeconds = Math.Max(0, later.StartSeconds - narrationDelta);
                    }
                }
                FcJson.Save(_workspace.ProjectFile, project);
                McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
                // The edited narration is rebuilt explicitly so the deletion shows up in the audio
                // straight away.
                await editing.MaterializeAsync(project, CancellationToken.None);
                var file = new SubtitleEditService(_workspace, _log).Materialize(project, true);
                RefreshGrid();
                _status.Text = $"Deleted {selected.Count} narration {noun}. Edited narration rebuilt." + (file == null ? "" : " SRT timing updated too.");
                ProjectChanged?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Delete narration edits", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Rebuilds the edited narration and subtitles from the saved project without backing up or
        /// saving anything. A null result means the project has no narration.
        /// </summary>
        private async Task BuildNowAsync()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                var project = LoadProject();
                await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, true, CancellationToken.None);
                var result = await new NarrationEditService(_workspace, _tools, _log).MaterializeAsync(project, CancellationToken.None);
                var file = new SubtitleEditService(_workspace, _log).Materialize(project, true);
                _status.Text = result == null ? "Project has no narration." : "Edited narration ready: " + result + (file == null ? "" : " | Current SRT: " + file);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Narration edit", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Clears and refills the grid from the saved project, with one row per edit in list order
        /// and the edit Id stored in the Tag.
        /// </summary>
        private void RefreshGrid()
        {
            _grid.Rows.Clear();
            var project = LoadProject();
            for (var i = 0; i < project.NarrationEdits.Count; i++)
            {
                var e = project.NarrationEdits[i];
                // Durations of zero or less, non-speed speeds and empty asset paths show a dash.
                // The delta format gives +1.5s for 1.5, -0.25s for -0.25 and 0s for zero.
                var rowIndex = _grid.Rows.Add(i + 1, Friendly(e.Type), Time(e.StartSeconds), e.Duration > 0 ? $"{e.Duration:0.###}s" : "—", string.Equals(e.Type, "speed_range", StringComparison.OrdinalIgnoreCase) ? $"{e.Speed:0.###}x" : "—",
                    string.IsNullOrWhiteSpace(e.Asset) ? "—" : Path.GetFileName(e.Asset), string.IsNullOrWhiteSpace(e.SubtitleAsset) ? "—" : Path.GetFileName(e.SubtitleAsset), $"{e.TimelineDeltaSeconds:+0.###;-0.###;0}s");
                _grid.Rows[rowIndex].Tag = e.Id;
            }
            // The status line is replaced with the edit count and a note on whether an SRT is
            // attached.
            var attached = String.IsNullOrWhiteSpace(project.Subtitles) ? " No project SRT is attached." : " Attached SRT will be retimed with these edits.";
            _status.Text = (project.NarrationEdits.Count == 0 ? "No narration edits. The original narration is used unchanged." : $"{project.NarrationEdits.Count} narration edit(s) saved in the project.") + attached;
        }

        /// <summary>
        /// Copies the project only if the backup file is missing, so the first copy is kept. Later
        /// edits never overwrite it, and it holds the project as it was before the first manual
        /// narration edit.
        /// </summary>
        private void EnsureBackup()
        {
            var backups = _workspace.BackupsDir;
            Directory.CreateDirectory(backups);
            var file = Path.Combine(backups, Path.GetFileNameWithoutExtension(_workspace.ProjectFile) + ".before_manual_audio_edits" + ProjectFileTypes.BackupProjectExtension(_workspace.ProjectFile));
            if (!File.Exists(file)) File.Copy(_workspace.ProjectFile, file, false);
        }

        /// <summary>
        /// Shifts every timeline item that starts at or after fromTime, within the 0.5 ms
        /// tolerance, by delta and floors it at zero; earlier items stay put. Example: fromTime 10
        /// and delta -3 move an item at 12s to 9s, while an item at 10s with delta -12 lands on 0.
        /// </summary>
        private static void Ripple(FcProject project, double fromTime, double delta)
        {
            foreach (var item in project.Timeline.Where(x => x.TimelineStart >= fromTime - 0.0005))
                item.TimelineStart = Math.Max(0, item.TimelineStart + delta);
        }

        /// <summary>
        /// The Id is "aud_" followed by the first 10 hex characters of a new GUID in "N" form.
        /// </summary>
        private static string NewId() => "aud_" + Guid.NewGuid().ToString("N")[..10];

        /// <summary>
        /// Negative times show as zero, and the hh field holds only the hours part of the time; for
        /// example 75.5 seconds becomes 00:01:15.500.
        /// </summary>
        private static string Time(double seconds)
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return t.ToString("hh\\:mm\\:ss\\.fff");
        }

        /// <summary>
        /// Maps each known edit type to its display label; any other type string is shown exactly
        /// as stored.
        /// </summary>
        private static string Friendly(string type)
        {
            return type switch
            {
                "insert_pause" => "Insert pause",
                "remove_range" => "Cut audio",
                "speed_range" => "Change speed",
                "replace_range" => "Replace range",
                _ => type
            };
        }
    }
}
