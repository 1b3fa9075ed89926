/*
 * Keeps the main form's buttons and review windows in step with the project file named in the
 * project box. RefreshProjectActionAvailability reloads that file on each call and enables actions
 * according to its kind (semantic director or render-ready), its timeline and sources, and the
 * busy state held by the download and task wrappers. If the load fails, most actions are disabled.
 * The remaining methods copy the project inside its workspace, and open or reuse the timeline
 * review and live preview windows, whose playback events drive timeline highlighting. Busy cursors
 * are cleared across the control tree whenever one of those windows closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class MainForm
{
    private void ResetTransientBusyCursor()
    {
        if (IsDisposed) return;
        ClearTransientBusyCursor(this);
        // Only wait and app-starting cursors are reset, so any other cursor that has been set
        // stays in place.
        if (Cursor.Current == Cursors.WaitCursor || Cursor.Current == Cursors.AppStarting)
            Cursor.Current = Cursors.Default;
    }

    /// <summary>
    /// Recurses through every child control. A control's own Cursor is reset only when it is a busy
    /// cursor.
    /// </summary>
    private static void ClearTransientBusyCursor(Control control)
    {
        control.UseWaitCursor = false;
        if (control.Cursor == Cursors.WaitCursor || control.Cursor == Cursors.AppStarting)
            control.Cursor = Cursors.Default;
        foreach (Control child in control.Controls)
            ClearTransientBusyCursor(child);
    }

    private void RefreshProjectActionAvailability()
    {
        var projectFile = _projectFile.Text.Trim();
        // A blank or missing project path returns without changing any button's state.
        if (string.IsNullOrWhiteSpace(projectFile) || !File.Exists(projectFile)) return;
        try
        {
            var doc = ProjectDocument.Load(projectFile);
            _checkSourceAvailability.Enabled = !_sourceDownloadActive;
            _download.Enabled = !_sourceDownloadActive;
            _preflight.Enabled = _openFolder.Enabled = true;
            bool semantic = doc.Kind == ProjectRecipeKind.SemanticDirector;
            // Render actions need a render-ready document with at least one timeline item;
            // semantic documents never enable them.
            bool render = !semantic && doc.RenderProject is not null && doc.RenderProject.Timeline.Count > 0;
            bool hasSources = semantic ? doc.SemanticProject.Sources.Count > 0 : doc.RenderProject.Sources.Count > 0;
            _sceneAnalysis.Enabled = hasSources;
            _presentationReview.Enabled = render;
            bool shorts = render && string.Equals(doc.RenderProject.OutputLayout, "shorts", StringComparison.OrdinalIgnoreCase);
            _fullHd.Enabled = _shortsFullHd.Enabled = _preview.Enabled = _portraitPreview.Enabled = render;
            // 4K builds are offered only for non-shorts layouts, while all the other build buttons
            // follow the render flag alone.
            _fourK.Enabled = _fourKAi.Enabled = render && !shorts;
            _createShorts.Enabled = render;
            _watchFullTimeline.Enabled = render;
            _watchLiveTimeline.Enabled = render;
            _projectAudio.Enabled = !semantic;
            _editNarration.Enabled = !semantic && doc.RenderProject is not null && (!string.IsNullOrWhiteSpace(doc.RenderProject.Narration) || doc.RenderProject.NarrationParts.Count > 0);
            _saveProjectAs.Enabled = true;
            _revision.Enabled = !semantic;
            _youtubePublishing.Enabled = true;
            _thumbnailComposer.Enabled = true;
            // Source edits are allowed only when neither a source job nor a general task holds its
            // cancellation source.
            bool sourceEditIdle = !_sourceDownloadActive && _cts is null;
            _addSourceUrl.Enabled = sourceEditIdle;
            _addLocalSource.Enabled = !semantic && sourceEditIdle;
            // Replacing a source requires exactly one selected source.
            _replaceSource.Enabled = GetSelectedSourceIds().Count == 1 && sourceEditIdle;
            _webpageMontage.Enabled = !semantic && sourceEditIdle;
            _captureSource.Enabled = !semantic && sourceEditIdle;
        }
        catch
        {
            // A project that fails to load disables nearly everything, but the thumbnail composer
            // stays available.
            _checkSourceAvailability.Enabled = _download.Enabled = _preflight.Enabled = _openFolder.Enabled = false;
            _presentationReview.Enabled = _sceneAnalysis.Enabled = false;
            _fullHd.Enabled = _shortsFullHd.Enabled = _preview.Enabled = _portraitPreview.Enabled = _fourK.Enabled = _fourKAi.Enabled = _createShorts.Enabled = false;
            _watchFullTimeline.Enabled = _watchLiveTimeline.Enabled = false;
            _projectAudio.Enabled = false;
            _editNarration.Enabled = false;
            _saveProjectAs.Enabled = false;
            _revision.Enabled = false;
            _youtubePublishing.Enabled = false;
            _thumbnailComposer.Enabled = true;
            _addSourceUrl.Enabled = false;
            _addLocalSource.Enabled = false;
            _replaceSource.Enabled = false;
            _webpageMontage.Enabled = false;
            _captureSource.Enabled = false;
        }
    }

    private void SaveProjectAs()
    {
        try
        {
            var ws = RequireWorkspace();
            using var dlg = new SaveFileDialog
            {
                Filter = "IxvoTro projects (*.ftproject)|*.ftproject|Legacy projects (*.fcproject)|*.fcproject|All files (*.*)|*.*",
                Title = "Save project copy as",
                InitialDirectory = Path.GetDirectoryName(ws.ProjectFile),
                FileName = ProjectFileTypes.PreferredProjectFileName(Path.GetFileNameWithoutExtension(ws.ProjectFile) + "_copy"),
                AddExtension = true,
                DefaultExt = ".ftproject".TrimStart('.'),
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var savePath = Path.GetFullPath(dlg.FileName);
            // Copying the project onto itself is rejected.
            if (string.Equals(savePath, Path.GetFullPath(ws.ProjectFile), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Choose a different filename to create a project copy.");
            // The copy must sit directly in the workspace root. The root is trimmed of a trailing
            // separator so that, for example, "C:\W\" compares equal to GetDirectoryName's "C:\W".
            if (!string.Equals(Path.GetDirectoryName(savePath), Path.GetFullPath(ws.Root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Save Project As keeps the project inside the current workspace so relative Assets/Sources paths remain valid. Choose a filename in the current project folder.");
            // The dialog has already asked about overwriting, so an existing target is replaced.
            File.Copy(ws.ProjectFile, savePath, true);
            _projectFile.Text = savePath;
            _status.Text = "Saved project copy and switched editing to '" + Path.GetFileName(savePath) + "'.";
            Log("Project copied for editing: " + savePath);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void WatchFullTimeline()
    {
        try
        {
            var ws = RequireWorkspace();
            var doc = ProjectDocument.Load(ws.ProjectFile);
            if (doc.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Full-video timeline review is available for render-ready projects only.");
            var project = doc.RenderProject;
            var video = FindLatestTimelineReviewRender(ws, project);
            if (video is null)
                throw new InvalidOperationException("No rendered project video was found. Build a Preview first, then choose Watch Full Video / Follow Timeline.");
            // A one-second tolerance keeps small timestamp differences from triggering the
            // warning.
            if (File.GetLastWriteTimeUtc(ws.ProjectFile) > File.GetLastWriteTimeUtc(video).AddSeconds(1))
            {
                var answer = MessageBox.Show(this,
                    "The current project was changed after this rendered video was created.\r\n\r\n" +
                    "Timeline follow mode will use the NEW project timings while the player shows the OLD render, so they may not line up.\r\n\r\n" +
                    "Continue anyway? (For accurate review, rebuild Preview first.)",
                    "Rendered video is older than the project", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes) return;
            }
            // Only one review window is kept, and errors from closing the old one are ignored.
            try { _timelineReviewForm?.Close(); } catch { }
            var form = new TimelineReviewForm(video);
            _timelineReviewForm = form;
            form.PlaybackTimeChanged += HighlightTimelineAtTime;
            form.FormClosed += (_, _) =>
            {
                // Clears the field only if it still points to this form, so a newer review window
                // stored there is not lost.
                if (ReferenceEquals(_timelineReviewForm, form)) _timelineReviewForm = null;
                ResetTransientBusyCursor();
            };
            if (!_externalToolHostMode) form.PositionBeside(this);
            ShowModelessTool(form);
            HighlightTimelineAtTime(0);
            Log("Timeline review opened: " + video);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    private void WatchLiveTimeline(string? requestedTimelineItemId = null)
    {
        try
        {
            var ws = RequireWorkspace();
            var doc = ProjectDocument.Load(ws.ProjectFile);
            if (doc.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("Live Cut Preview is available only for render-ready projects.");
            var start = GetTimelinePreviewStartTime(doc.RenderProject, requestedTimelineItemId);
            // An open preview is reused: it is brought forward and asked to seek without awaiting
            // the seek.
            if (_liveTimelinePreviewForm is { IsDisposed: false } existing)
            {
                _liveTimelinePreviewForm.Activate();
                _ = _liveTimelinePreviewForm.SeekToTimelineTimeAsync(start);
                HighlightTimelineAtTime(start);
            }
            else
            {
                var form = new LiveTimelinePreviewForm(ws.ProjectFile, _tools, start);
                _liveTimelinePreviewForm = form;
                form.PlaybackPositionChanged += HighlightLiveTimelinePlayback;
                form.FormClosed += (_, _) =>
                {
                    // Unsubscribes when the form closes, so a closed preview no longer drives
                    // timeline highlighting.
                    form.PlaybackPositionChanged -= HighlightLiveTimelinePlayback;
                    if (ReferenceEquals(_liveTimelinePreviewForm, form)) _liveTimelinePreviewForm = null;
                    ResetTransientBusyCursor();
                };
                if (!_externalToolHostMode) form.PositionBeside(this);
                ShowModelessTool(form);
                HighlightTimelineAtTime(start);
                Log($"Live Cut Preview opened at {start:0.###}s (no render): {Path.GetFileName(ws.ProjectFile)}");
            }
        }
        catch (Exception ex) { ShowError(ex); }
    }
    private double GetTimelinePreviewStartTime(FcProject project, string? requestedTimelineItemId)
    {
        // A requested item ID takes priority. An unknown ID falls back to the grid selection, and
        // negative start times are raised to 0.
        if (!string.IsNullOrWhiteSpace(requestedTimelineItemId))
        {
            var requested = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, requestedTimelineItemId, StringComparison.OrdinalIgnoreCase));
            if (requested is not null) return Math.Max(0, requested.TimelineStart);
        }
        return GetSelectedTimelinePreviewStartTime();
    }
    private double GetSelectedTimelinePreviewStartTime()
    {
        try
        {
            DataGridViewRow? row = null;
            // The current cell's row is used only if it is selected. Otherwise the selected row
            // with the lowest index is used, skipping the new-row placeholder.
            if (_timeline.CurrentCell?.OwningRow is { IsNewRow: false, Selected: true } current) row = current;
            else if (_timeline.SelectedRows.Count > 0) row = _timeline.SelectedRows.Cast<DataGridViewRow>().Where(x => !x.IsNewRow).OrderBy(x => x.Index).FirstOrDefault();
            // Any parse failure or exception from the grid yields a start time of 0.
            if (row is not null && TryParseFlexibleTime(Convert.ToString(row.Cells["time"].Value), out var time)) return Math.Max(0, time);
        }
        catch { }
        return 0;
    }
    private void RefreshLiveTimelinePreviewAfterEdit(bool force = false)
    {
        // The force flag bypasses the auto-refresh checkbox; the refresh task is not awaited.
        if (!force && !_autoRefreshLiveTimeline.Checked) return;
        if (_liveTimelinePreviewForm is not { IsDisposed: false }) return;
        _ = _liveTimelinePreviewForm.RefreshFromProjectAsync();
    }
}
