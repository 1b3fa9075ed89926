/*
 * Runs the form's long jobs and keeps the UI in step with them: a render build whose progress
 * reports drive the progress bar and a throttled status line with an ETA, revision and handoff
 * file actions, and two single-run wrappers for background work. RunSourceDownloadTaskAsync and
 * RunTaskAsync each use a CancellationTokenSource field as their busy guard, so a second call made
 * while one is set returns at once without running its action. Cancel requests trigger that token,
 * and the wrapped action usually ends in OperationCanceledException. Each wrapper's finally block
 * then clears its shared state and calls SetSourceDownloadBusy or SetBusy, which re-enable buttons
 * through RefreshProjectActionAvailability.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class MainForm
{
    // ----- Build -----

    private async Task BuildAsync(BuildQuality quality, CancellationToken ct, AiUpscaleProfile aiProfile = AiUpscaleProfile.General)
    {
        // Reads the project file fresh for each build and refuses any document that is not
        // render-ready, because only that kind exposes the RenderProject that the renderer
        // consumes.
        var ws = RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady)
            throw new InvalidOperationException("This is a semantic/director recipe, not a render-ready project. Run Create Scene Analysis to resolve the semantic footage choices, then open/write a render-ready format-2 project.");
        var project = doc.RenderProject;
        var state = ws.LoadState();
        var renderer = new RendererService(ws, _tools, Log);
        // The shorts layout only changes the labels for Preview and FullHD; PortraitPreview and
        // ShortsFullHD get portrait labels whatever the layout is.
        bool isShorts = string.Equals(project.OutputLayout, "shorts", StringComparison.OrdinalIgnoreCase);
        IProgress<RenderBuildProgress> progress;
        string buildLabel = quality switch
        {
            BuildQuality.Preview => isShorts ? "Building portrait preview…" : "Building preview…",
            BuildQuality.PortraitPreview => "Building portrait preview…",
            BuildQuality.FullHD => isShorts ? "Building Short 1080×1920…" : "Building 1080p…",
            BuildQuality.ShortsFullHD => "Building Short 1080×1920…",
            BuildQuality.UltraHD => "Building 4K…",
            BuildQuality.UltraHDAI => "Building AI 4K…",
            _ => "Building…"
        };
        _mainBuildProgress.Value = 0;
        _mainBuildProgress.Visible = true;
        // The stopwatch, estimator and locals below are captured by the progress callback and
        // persist across reports for the length of this build.
        var buildClock = Stopwatch.StartNew();
        var etaEstimator = new ProgressEtaEstimator();
        TimeSpan? currentEta = null;
        double highestPercent = 0;
        var lastUiUpdate = TimeSpan.FromSeconds(-1);
        string lastStage = "";
        // Progress<T> posts each report to the synchronization context that is current when it is
        // constructed, so when this runs on the UI thread the callback can touch controls and the
        // captured locals directly.
        progress = new Progress<RenderBuildProgress>(p =>
        {
            // Reports are posted asynchronously and can arrive after the form has been disposed.
            if (IsDisposed) return;
            // Keeps the shown percent from moving backwards when a later report carries a lower
            // overall value.
            highestPercent = Math.Max(highestPercent, Math.Clamp(p.OverallPercent, 0, 100));
            // The percent is multiplied by ten and rounded, so 42.37% gives 424. The clamp keeps
            // Value inside the bar's Minimum and Maximum, because a value outside that range would
            // throw.
            _mainBuildProgress.Value = Math.Clamp((int)Math.Round(highestPercent * 10), _mainBuildProgress.Minimum, _mainBuildProgress.Maximum);
            var elapsed = buildClock.Elapsed;
            // Text updates are throttled. A report is skipped when its stage is unchanged, the
            // build is below 100% and fewer than 180 ms have passed since the last text update.
            // The bar above has already moved, and a stage change or reaching 100% always
            // refreshes the text.
            if (string.Equals(lastStage, p.Stage, StringComparison.Ordinal) && highestPercent < 100 && elapsed - lastUiUpdate < TimeSpan.FromMilliseconds(180)) return;
            lastUiUpdate = elapsed;
            lastStage = p.Stage;
            // Segment details are shown only while overall progress is below 95%, and only when
            // both the index and the count are positive.
            string segment = p.SegmentIndex > 0 && p.SegmentCount > 0 && p.OverallPercent < 95
                ? $" • Segment {p.SegmentIndex}/{p.SegmentCount}" + (string.IsNullOrWhiteSpace(p.SegmentName) ? "" : ": " + p.SegmentName)
                : "";
            string segmentPercent = p.SegmentPercent is { } sp && p.OverallPercent < 95 ? $" {sp:0.#}%" : "";
            var overallFraction = highestPercent / 100d;
            // A cached segment moves progress forward without render time. The estimator therefore
            // restarts from this point, and the ETA shows "calculating…" again.
            if (p.Stage.Equals("Reusing cached segment", StringComparison.OrdinalIgnoreCase))
            {
                etaEstimator.ResetAt(overallFraction, elapsed);
                currentEta = null;
            }
            else
            {
                // Starting a new phase clears the shown ETA. Only reports flagged as measured feed
                // the estimator, so unmeasured stages leave the previous estimate in place.
                if (etaEstimator.BeginPhase(p.Stage, overallFraction, elapsed)) currentEta = null;
                if (p.MeasuredProgress)
                    currentEta = etaEstimator.Observe(overallFraction, elapsed, true, p.Stage);
            }
            if (highestPercent >= 100) currentEta = TimeSpan.Zero;
            string elapsedText = FormatBuildTime(elapsed);
            string etaText = currentEta is { } eta ? "~" + FormatBuildTime(eta) : "calculating…";
            _status.Text = $"{buildLabel} {highestPercent:0.0}%{segment} • {p.Stage}{segmentPercent} • elapsed {elapsedText} • ETA {etaText}";
        });
        string output;
        try
        {
            // There is no catch here, so cancellation and failures propagate to the caller after
            // the finally block has hidden and zeroed the bar.
            output = await renderer.BuildAsync(project, state, quality, ct, aiProfile, progress);
        }
        finally
        {
            _mainBuildProgress.Visible = false;
            _mainBuildProgress.Value = 0;
        }
        // This line is reached only when the renderer returns normally.
        _status.Text = "Build complete: " + Path.GetFileName(output);
        Log("✓ Build complete: " + output);
    }

    /// <summary>
    /// Uses TotalHours so that long builds do not wrap after a day. For example, 1 h 5 min 3 s
    /// gives "1:05:03", 75 s gives "1:15" and 26 h gives "26:00:00".
    /// </summary>
    private static string FormatBuildTime(TimeSpan value)
    {
        if (value.TotalHours >= 1)
            return $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}";
        return $"{value.Minutes}:{value.Seconds:00}";
    }

    // ----- Apply ChatGPT revision -----

    private void ApplyRevision(string? knownPath = null)
    {
        // A non-blank knownPath skips the file dialog; every failure, including one from
        // RequireWorkspace, is shown through ShowError.
        try
        {
            var ws = RequireWorkspace();
            string? path = knownPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                using var dlg = new OpenFileDialog
                {
                    Filter = "IxvoTro revisions (*.ftrevision;*.fcrevision)|*.ftrevision;*.fcrevision|WELTETEC revisions (*.ftrevision)|*.ftrevision|Legacy revisions (*.fcrevision)|*.fcrevision|JSON files (*.json)|*.json|All files (*.*)|*.*",
                    Title = "Apply ChatGPT revision"
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            var service = new RevisionService();
            // Apply returns the path of the resulting project, and that path becomes the current
            // project file shown in the form.
            var applied = service.Apply(ws.ProjectFile, path);
            _projectFile.Text = applied;
            _status.Text = "Revision applied. Loaded " + Path.GetFileName(applied);
            Log("Revision applied: " + applied);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    // ----- Batch / ChatGPT handoff -----

    private void ExportHandoff()
    {
        try
        {
            // Unlike the other actions, this export does not require an open workspace.
            using var dlg = new SaveFileDialog
            {
                Filter = "ZIP archive (*.zip)|*.zip|All files (*.*)|*.*",
                Title = "Export ChatGPT format handoff",
                FileName = "IxvoTro_VideoStudio_AI_Handoff_v1.0.14_format2.zip",
                AddExtension = true,
                DefaultExt = "zip"
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var service = new HandoffExportService();
            var output = service.Export(dlg.FileName);
            _status.Text = "ChatGPT handoff exported: " + Path.GetFileName(output);
            Log("ChatGPT handoff exported: " + output);
            // The null-forgiving operator assumes that Export returned a path that has a directory
            // part.
            if (MessageBox.Show(this, "Handoff exported successfully.\n\nUpload this tiny ZIP to a future ChatGPT conversation so it can recover the exact current project/revision format.\n\nOpen its folder now?", "WelleTro", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenFolder(Path.GetDirectoryName(output)!);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    // ----- Background work orchestration -----

    private bool IsCurrentProjectFile(string projectFile)
    {
        // Paths are compared after GetFullPath and without regard to case. Blank input, or text
        // that GetFullPath rejects, counts as "not current".
        if (string.IsNullOrWhiteSpace(projectFile)) return false;
        try
        {
            var current = _projectFile.Text.Trim();
            return !string.IsNullOrWhiteSpace(current) && string.Equals(Path.GetFullPath(current), Path.GetFullPath(projectFile), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private async Task RunSourceDownloadTaskAsync(Func<CancellationToken, Task> action, string busyText, bool availabilityCheck = false)
    {
        // Only one source job runs at a time, and a second request is dropped silently rather than
        // queued.
        if (_sourceDownloadCts is not null || _sourceDownloadActive) return;
        _sourceDownloadCts = new CancellationTokenSource();
        _sourceDownloadActive = true;
        // This flag must be set before SetSourceDownloadBusy, which reads it to label the cancel
        // button.
        _sourceAvailabilityCheckActive = availabilityCheck;
        _sourceDownloadCancelRequested = false;
        var currentProject = _projectFile.Text.Trim();
        // Remembers which project started the job, so that cancellation marks rows only while that
        // same project is still loaded.
        _sourceDownloadProjectFile = File.Exists(currentProject) ? Path.GetFullPath(currentProject) : null;
        SetSourceDownloadBusy(true, busyText);
        try
        {
            await action(_sourceDownloadCts.Token);
            // An action may absorb the cancellation and return normally. The flag set by
            // CancelSourceDownload still lets the matching rows be marked cancelled in that case.
            if (_sourceDownloadCancelRequested)
            {
                if (_sourceAvailabilityCheckActive) MarkCheckingSourceRowsCancelled();
                else MarkDownloadingSourceRowsCancelled();
            }
        }
        catch (OperationCanceledException)
        {
            if (_sourceAvailabilityCheckActive)
            {
                Log("Source availability check cancelled.");
                _status.Text = "Source availability check cancelled.";
                MarkCheckingSourceRowsCancelled();
            }
            else
            {
                Log("Source download cancelled. Partial yt-dlp files are kept so the download can resume later.");
                _status.Text = "Source download cancelled — partial files kept for resume.";
                MarkDownloadingSourceRowsCancelled();
            }
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            // Clears all shared download state, even on failure, so the guard above lets the next
            // job start. Passing the current status text keeps any message set by the catch
            // blocks.
            _sourceDownloadCts.Dispose();
            _sourceDownloadCts = null;
            _sourceDownloadActive = false;
            _sourceDownloadCancelRequested = false;
            _sourceAvailabilityCheckActive = false;
            _sourceDownloadProjectFile = null;
            SetSourceDownloadBusy(false, _status.Text);
        }
    }

    private void SetSourceDownloadBusy(bool busy, string statusText)
    {
        // The check and download buttons stay disabled unless the project box names an existing
        // file.
        _checkSourceAvailability.Enabled = !busy && File.Exists(_projectFile.Text.Trim());
        _download.Enabled = !busy && File.Exists(_projectFile.Text.Trim());
        _cancelSourceDownload.Enabled = busy;
        _cancelSourceDownload.Text = busy && _sourceAvailabilityCheckActive ? "Cancel Check" : "Cancel Download";
        // While busy, source-editing buttons are locked. When idle, the two refresh methods
        // recompute them from the loaded project instead of re-enabling them blindly.
        if (busy)
        {
            _addSourceUrl.Enabled = false;
            _addLocalSource.Enabled = false;
            _replaceSource.Enabled = false;
            _webpageMontage.Enabled = false;
            _captureSource.Enabled = false;
            _status.Text = statusText + "  You can keep working in Narration Studio, Thumbnail Composer and other independent tools.";
            return;
        }
        RefreshProjectActionAvailability();
        RefreshSourceEditAvailability();
        _status.Text = statusText;
    }

    private void CancelSourceDownload()
    {
        if (!_sourceDownloadActive || _sourceDownloadCts is null) return;
        // Set before Cancel so the wrapper knows the job was cancelled, even if the action
        // finishes without throwing.
        _sourceDownloadCancelRequested = true;
        // Disabling the button prevents repeated cancel clicks while the token is being honoured.
        _cancelSourceDownload.Enabled = false;
        _cancelSourceDownload.Text = "Cancelling…";
        if (_sourceAvailabilityCheckActive)
        {
            _status.Text = "Cancelling source availability check…";
            Log("Cancelling source availability check.");
        }
        else
        {
            _status.Text = "Cancelling source download…";
            Log("Cancelling source download. Any yt-dlp partial file is kept so the download can resume later.");
        }
        _sourceDownloadCts.Cancel();
    }

    private void MarkDownloadingSourceRowsCancelled()
    {
        // When the job's project is no longer the one shown, the grid holds another project's rows
        // and is left alone. A job that started without an existing project file marks rows
        // whatever is loaded.
        if (!string.IsNullOrWhiteSpace(_sourceDownloadProjectFile) && !IsCurrentProjectFile(_sourceDownloadProjectFile)) return;
        foreach (DataGridViewRow row in _sources.Rows)
        {
            // Rows are matched by the prefix of their status text, case-insensitively, so any
            // "Downloading…" variant is caught.
            if ((row.Cells["status"].Value?.ToString() ?? "").StartsWith("Downloading", StringComparison.OrdinalIgnoreCase))
                row.Cells["status"].Value = "Cancelled — can resume";
        }
    }

    private void MarkCheckingSourceRowsCancelled()
    {
        if (!string.IsNullOrWhiteSpace(_sourceDownloadProjectFile) && !IsCurrentProjectFile(_sourceDownloadProjectFile)) return;
        foreach (DataGridViewRow row in _sources.Rows)
        {
            if ((row.Cells["status"].Value?.ToString() ?? "").StartsWith("Checking", StringComparison.OrdinalIgnoreCase))
                row.Cells["status"].Value = "Check cancelled";
        }
    }

    private async Task RunTaskAsync(Func<CancellationToken, Task> action, string busyText)
    {
        // This guard is separate from the source-download one, so a general task and a source job
        // can run at the same time.
        if (_cts is not null) return;
        _cts = new CancellationTokenSource();
        SetBusy(true, busyText);
        try
        {
            await action(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            Log("Operation cancelled.");
            _status.Text = "Cancelled.";
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            _cts.Dispose();
            _cts = null;
            SetBusy(false, _status.Text);
        }
    }

    private void SetBusy(bool busy, string text)
    {
        // Every button in _workButtons is toggled together, and the cancel button always takes the
        // opposite state.
        foreach (Button button in _workButtons)
            button.Enabled = !busy;
        _cancel.Enabled = busy;
        if (busy)
        {
            UseWaitCursor = true;
            Cursor.Current = Cursors.WaitCursor;
        }
        else
        {
            // Clears wait cursors across the whole control tree now. The BeginInvoke below clears
            // them again after messages already queued have run, in case a cursor is set again
            // before then.
            ClearTransientBusyCursor(this);
            Cursor.Current = Cursors.Default;
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    ClearTransientBusyCursor(this);
                    Cursor.Current = Cursors.Default;
                }));
            }
        }
        _status.Text = text;
        // Work buttons were all re-enabled above; the refresh then disables those the current
        // project does not support.
        if (!busy) RefreshProjectActionAvailability();
    }
}
