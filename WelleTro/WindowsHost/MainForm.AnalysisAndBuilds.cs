/*
 * Runs the project checks, analysis packages and AI 4K builds behind the main window and reflects
 * their progress in the sources grid and status bar. Pre-flight, presentation review, editorial
 * auto-match and scene analysis each load the project document from the workspace, check whether
 * it is a semantic/director or render-ready recipe, and report through Log and _status. Progress
 * callbacks from background services re-post themselves to the UI thread before touching grid
 * rows. Scene analysis highlights one source row at a time and keeps that row's previous status
 * and colours in shared fields, so RestoreSceneAnalysisSourceRow can put them back. AI 4K builds
 * record their stage in AiUpscaleJobStore, so an interrupted build can later be resumed or
 * restarted, and PrepareProjectAiBuildForResume clears the working folder before each run.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
/// <summary>
/// Sorts the results into three groups: available, confirmed unavailable, and the rest, which are
/// reported as inconclusive. Each non-empty group gets a heading and at most 8 entries. For
/// example, 11 confirmed-unavailable sources give 8 bullet lines followed by "…and 3 more".
/// </summary>
private static string BuildSourceAvailabilitySummary(IReadOnlyList<SourceAvailabilityResult> results, bool includeInstructions)
{
    int available = results.Count(x => x.Available);
    var confirmedUnavailable = results.Where(x => x.ConfirmedUnavailable).ToList();
    // Anything neither available nor confirmed unavailable counts as unverified, so a failed or
    // inconclusive check is not reported as a definite failure.
    var unverified = results.Where(x => !x.Available && !x.ConfirmedUnavailable).ToList();
    var lines = new List<string>
    {
        $"Checked {results.Count} source(s): {available} available/local, {confirmedUnavailable.Count} confirmed unavailable, {unverified.Count} warning/inconclusive."
    };
    if (confirmedUnavailable.Count > 0)
    {
        // Empty entries become blank lines when joined, separating the sections.
        lines.Add(string.Empty);
        lines.Add("Confirmed unavailable / invalid:");
        foreach (var item in confirmedUnavailable.Take(8)) lines.Add("• " + item.SourceId + ": " + item.Kind);
        if (confirmedUnavailable.Count > 8) lines.Add("• …and " + (confirmedUnavailable.Count - 8) + " more");
    }
    if (unverified.Count > 0)
    {
        lines.Add(string.Empty);
        lines.Add("Could not verify (WELTETEC will still try these during the real download):");
        foreach (var item in unverified.Take(8)) lines.Add("• " + item.SourceId + ": " + item.Kind);
        if (unverified.Count > 8) lines.Add("• …and " + (unverified.Count - 8) + " more");
    }
    if (includeInstructions)
    {
        lines.Add(string.Empty);
        lines.Add("The pre-scan downloads no media. It checks extractor/availability metadata only.");
    }
    return string.Join(Environment.NewLine, lines);
}

    private void UpdateSourceDownloadProgress(string projectFile, SourceDownloadProgress progress)
    {
        // Download progress can arrive on a worker thread. BeginInvoke queues the same call on the
        // UI thread without blocking the downloader, and the worker-thread call then returns.
        if (InvokeRequired)
        {
            BeginInvoke(() => UpdateSourceDownloadProgress(projectFile, progress));
            return;
        }

        // If the user has switched to another project while the download runs, the grid shows that
        // other project's rows, so only the status line is updated.
        if (!IsCurrentProjectFile(projectFile))
        {
            _status.Text = "Downloading sources for " + Path.GetFileNameWithoutExtension(projectFile) + " in background…";
            return;
        }

        DataGridViewRow? row = null;
        // Linear search by case-insensitive id. If no row matches, only the status text below
        // changes.
        foreach (DataGridViewRow candidate in _sources.Rows)
        {
            if (string.Equals(candidate.Cells["id"].Value?.ToString(), progress.SourceId, StringComparison.OrdinalIgnoreCase))
            {
                row = candidate;
                break;
            }
        }

        if (row != null)
        {
            row.Cells["status"].Value = progress.Status;
            // The resolution is only written when both dimensions are positive, so a report
            // without dimensions leaves the cell's previous value.
            if (progress.Width > 0 && progress.Height > 0)
                row.Cells["resolution"].Value = $"{progress.Width}×{progress.Height}";
        }

        var failedText = progress.FailedCount > 0 ? $" • {progress.FailedCount} failed/skipped" : "";
        // The "Downloading" prefix decides whether the status line names the current item.
        var isDownloading = progress.Status.StartsWith("Downloading", StringComparison.OrdinalIgnoreCase);

        // A finished batch takes precedence over the other two messages. For example,
        // DownloadedCount 7, TotalCount 10, FailedCount 3 and RemainingCount 0 show "Sources: 7/10
        // downloaded • 3 failed/skipped — batch complete."
        if (progress.RemainingCount == 0)
        {
            _status.Text = $"Sources: {progress.DownloadedCount}/{progress.TotalCount} downloaded{failedText} — batch complete.";
        }
        else if (isDownloading)
        {
            _status.Text = $"Sources: {progress.DownloadedCount}/{progress.TotalCount} downloaded{failedText} • {progress.RemainingCount} left • [{progress.CurrentIndex}/{progress.TotalCount}] {progress.SourceId}: {progress.Status}";
        }
        else
        {
            _status.Text = $"Sources: {progress.DownloadedCount}/{progress.TotalCount} downloaded{failedText} • {progress.RemainingCount} left to process.";
        }
    }

    private async Task PreflightAsync(CancellationToken ct)
    {
        var ws = RequireWorkspace();
        var document = ProjectDocument.Load(ws.ProjectFile);
        var state = ws.LoadState();
        Log("──────── PRE-FLIGHT ────────");

        // Semantic recipes have no exact source timestamps, so only analysis readiness and search
        // windows are checked here; the renderer preflight further down is never reached for them.
        if (document.Kind == ProjectRecipeKind.SemanticDirector)
        {
            var semantic = document.SemanticProject!;
            var errors = new List<string>();
            var sourceScout = new SourceScoutService(ws, _tools, Log);
            foreach (var source in semantic.Sources)
            {
                // A local file counts only when the state records a path and that path, resolved
                // against the workspace, still exists. A stale path falls through to the scout
                // manifest.
                var hasLocal = state.Sources.TryGetValue(source.Id, out var sourceState) &&
                               !string.IsNullOrWhiteSpace(sourceState.LocalFile) &&
                               File.Exists(ws.Resolve(sourceState.LocalFile!));
                // The scout manifest is consulted only when there is no local file. Its Kind
                // chooses between the "remote storyboard" and "low-resolution proxy" wording.
                var manifest = hasLocal ? null : sourceScout.TryLoad(source.Id, source.Url);
                if (!hasLocal && manifest is null)
                {
                    errors.Add("ERROR: source '" + source.Id + "' is not analysis-ready. Use Scout Sources for Analysis or Download Full Sources.");
                }
                else
                {
                    Log($"INFO: source '{source.Id}' is analysis-ready from {(hasLocal ? "local production media" : manifest!.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase) ? "remote storyboard" : "low-resolution proxy")}.");
                }
                // The window check runs independently of readiness, so one source can add two
                // errors.
                if (source.DownloadWindows.Count == 0)
                {
                    errors.Add("ERROR: source '" + source.Id + "' has no bounded downloadWindows/search windows for scene analysis.");
                }
            }
            // Errors are logged after the loop, so all INFO lines for ready sources appear first.
            foreach (var error in errors) Log(error);
            if (errors.Count == 0)
            {
                Log("✓ Semantic sources are analysis-ready.");
                Log("INFO: This recipe intentionally does not contain exact source_start values, so it cannot be rendered yet.");
                Log("NEXT: Click Create Scene Analysis to inspect the bounded source windows and resolve exact timestamps.");
                _status.Text = "Technical preflight passed. Next: Create Scene Analysis.";
            }
            else
            {
                _status.Text = "Technical preflight failed (" + errors.Count + " error(s)).";
            }
            return;
        }

        var project = document.RenderProject!;
        // Narration is assembled before the renderer preflight, because the preflight checks the
        // built narration.
        await new NarrationAssemblyService(ws, _tools, Log).EnsureBuiltAsync(project, saveProject: true, ct).ConfigureAwait(true);
        var renderer = new RendererService(ws, _tools, Log);
        var problems = renderer.Preflight(project, state, exactQualityRequested: false);

        if (problems.Count == 0)
            Log("✓ No problems found.");
        else
            foreach (var p in problems) Log(p);

        // Problems are classified by their text prefix. Lines with neither prefix are logged but
        // not counted, so with problems ["ERROR: a", "WARNING: b", "note"] the status reads
        // "failed (1 error(s), 1 warning(s))".
        var errorCount = problems.Count(x => x.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
        var warningCount = problems.Count(x => x.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase));
        _status.Text = errorCount == 0
            ? $"Technical preflight passed ({warningCount} warning(s))."
            : $"Technical preflight failed ({errorCount} error(s), {warningCount} warning(s)).";
    }

    private async Task EditorialAutoMatchAsync(CancellationToken ct)
    {
        var workspace = RequireWorkspace();
        var document = ProjectDocument.Load(workspace.ProjectFile);
        // Only render-ready projects are accepted; a semantic recipe throws before any backup is
        // made.
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject == null)
            throw new InvalidOperationException("Editorial Auto-Match requires a render-ready project.");

        var project = document.RenderProject;
        // The backup is taken before the service runs, and its path is logged so the earlier
        // project state can be found.
        var backup = CreateSourceManagementBackup(workspace, "editorial_auto_match");
        Log("Editorial Auto-Match backup: " + backup);
        var service = new EditorialAutoMatchService(workspace, _tools, Log);
        var result = await service.RunAsync(project, ct).ConfigureAwait(true);
        // The bridge and the UI are refreshed only after the run, so the grid reflects whatever
        // the service changed.
        McpBridgeRuntime.SetCurrentProject(workspace.ProjectFile);
        LoadProjectUi();
        _status.Text = $"Editorial Auto-Match: {result.AutomaticallyAccepted}/{result.TotalContracts} accepted • {result.NeedsReview} review • {result.Unresolved} unresolved";
        // The report is opened with the shell's default handler only if it exists, but its path is
        // logged either way.
        if (File.Exists(result.ReportFile))
            Process.Start(new ProcessStartInfo(result.ReportFile) { UseShellExecute = true });
        Log("Editorial Auto-Match report: " + result.ReportFile);
    }

    private void OpenEditorialWorkbench()
    {
        try
        {
            // Constructor failures are shown in an error dialog and not thrown, because this
            // method returns nothing a caller could await.
            var form = new EditorialWorkbenchForm(
                RequireWorkspace(),
                _tools,
                Log,
                () =>
                {
                    // The workbench callback can fire after the main form has closed. BeginInvoke
                    // on a disposed form would throw, so the callback returns early in that case.
                    if (IsDisposed) return;
                    BeginInvoke(() => { LoadProjectUi(); RefreshLiveTimelinePreviewAfterEdit(); });
                });
            ShowModelessTool(form);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// The work is synchronous and returns an already completed task. Cancellation is checked only
    /// once, before the analysis starts.
    /// </summary>
    private Task PresentationReviewAsync(CancellationToken ct)
    {
        var ws = RequireWorkspace();
        var document = ProjectDocument.Load(ws.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject == null)
            throw new InvalidOperationException("Presentation Review is available for render-ready projects.");

        ct.ThrowIfCancellationRequested();
        var project = document.RenderProject;
        var analyzer = new PresentationQualityService(ws);
        var report = analyzer.Analyze(project);
        Log("──────── PRESENTATION REVIEW ────────");
        foreach (var issue in report.Issues)
            Log(issue.ToLogLine());
        Log($"INFO: PRESENTATION summary: text cards {report.TextCardPercent:0.#}% ({report.TextCardCount}), source audio {report.SourceAudioPercent:0.#}% of video, BGM ~{report.MusicBedPercent:0.#}% of timeline, narration cues {report.NarrationCueCount}, fast cues {report.FastNarrationCueCount}.");

        // Every issue whose severity is not WARNING counts as a note. For example, 5 issues with 2
        // warnings give "Presentation Review: 2 warning(s), 3 note(s)."
        var warningCount = report.Issues.Count(x => x.Severity.Equals("WARNING", StringComparison.OrdinalIgnoreCase));
        var infoCount = report.Issues.Count - warningCount;
        _status.Text = warningCount > 0
            ? $"Presentation Review: {warningCount} warning(s){(infoCount > 0 ? $", {infoCount} note(s)" : "")}."
            : infoCount > 0 ? $"Presentation Review complete: no warnings, {infoCount} note(s)." : "Presentation Review: no obvious risks found.";

        // The modal report is skipped if the form is closing or closed, because ShowDialog needs a
        // live owner.
        if (!IsDisposed && !Disposing)
        {
            using var dialog = new PresentationReviewForm(report);
            dialog.ShowDialog(this);
        }
        return Task.CompletedTask;
    }

    private async Task CreateSceneAnalysisAsync(CancellationToken ct)
    {
        var ws = RequireWorkspace();
        var projectDocument = ProjectDocument.Load(ws.ProjectFile);
        // Stays null here and is passed unchanged to the render-ready overload.
        IReadOnlyCollection<string>? focusSourceIds = null;

        var defaultName = Path.GetFileNameWithoutExtension(ws.ProjectFile) + "_SCENE_ANALYSIS.zip";
        using var dialog = new SaveFileDialog
        {
            Filter = "ZIP archive (*.zip)|*.zip|All files (*.*)|*.*",
            Title = projectDocument.Kind == ProjectRecipeKind.SemanticDirector
                ? "Create scene analysis for semantic/director project"
                : "Create scene analysis from render-ready source pool",
            FileName = defaultName,
            InitialDirectory = ws.Root,
            AddExtension = true,
            DefaultExt = "zip",
        };
        // Cancelling the save dialog exits before any service is created or any progress UI is
        // touched.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var progressScout = new SceneAnalysisPackageService(ws, _tools, Log, progress => UpdateSceneAnalysisProgress(progress));
        // This flag gates UpdateSceneAnalysisProgress. It is set before CreateAsync so the first
        // reports are shown, and it is cleared in the finally block, so reports still queued on
        // the UI thread after the run are dropped.
        _sceneAnalysisProgressActive = true;
        string path;
        try
        {
            path = projectDocument.Kind == ProjectRecipeKind.SemanticDirector
                ? await progressScout.CreateAsync(
                    projectDocument.SemanticProject!,
                    ws.LoadState(),
                    dialog.FileName,
                    ct).ConfigureAwait(true)
                : await progressScout.CreateAsync(projectDocument.RenderProject!, ws.LoadState(), dialog.FileName, focusSourceIds, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is treated as a pause: the user is told to run the command again. Any
            // other exception propagates after the finally block restores the grid row.
            _status.Text = "Scene Analysis paused — progress saved. Run Create Scene Analysis again to continue.";
            return;
        }
        finally
        {
            _sceneAnalysisProgressActive = false;
            ClearSceneAnalysisProgressUi();
        }
        _status.Text = "Scene analysis ready: " + Path.GetFileName(path);
        // The size is in binary megabytes (1,048,576 bytes), so 52,428,800 bytes shows as "50.0
        // MB".
        var megabytes = new FileInfo(path).Length / 1_048_576.0;
        var message = projectDocument.Kind == ProjectRecipeKind.SemanticDirector
            ? $"Scene analysis created ({megabytes:0.0} MB).\n\nThe contact sheets resolve the semantic/director shot requests into exact source timestamps."
            : $"Scene analysis created ({megabytes:0.0} MB).\n\nThis did not change the current timeline, narration or audio. The contact sheets can be used to inspect the registered source pool and make targeted render-ready footage edits with real timestamps.";
        MessageBox.Show(
            this,
            message,
            "WelleTro",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
        OpenFolder(Path.GetDirectoryName(path)!);
    }

    /// <summary>
    /// The flag is checked both before and after the hop to the UI thread, because the re-invoked
    /// call runs this method again from the top.
    /// </summary>
    private void UpdateSceneAnalysisProgress(SceneAnalysisProgressInfo progress)
    {
        if (!_sceneAnalysisProgressActive) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => UpdateSceneAnalysisProgress(progress));
            return;
        }

        // When the reported source changes, the previous row is restored before the next one is
        // highlighted, so at most one row carries the highlight.
        if (!string.Equals(_sceneAnalysisActiveSourceId, progress.SourceId, StringComparison.OrdinalIgnoreCase))
        {
            RestoreSceneAnalysisSourceRow();
            _sceneAnalysisActiveSourceId = progress.SourceId;
            // Ids are compared trimmed and case-insensitively. A source with no grid row still
            // updates the status line.
            _sceneAnalysisActiveSourceRow = _sources.Rows.Cast<DataGridViewRow>().FirstOrDefault(row =>
                string.Equals(Convert.ToString(row.Cells["id"].Value)?.Trim(), progress.SourceId, StringComparison.OrdinalIgnoreCase));
            if (_sceneAnalysisActiveSourceRow != null)
            {
                var row = _sceneAnalysisActiveSourceRow;
                // The status text and all four colours are saved before being overwritten;
                // RestoreSceneAnalysisSourceRow writes them back.
                _sceneAnalysisActivePreviousStatus = Convert.ToString(row.Cells["status"].Value);
                _sceneAnalysisActivePreviousBackColor = row.DefaultCellStyle.BackColor;
                _sceneAnalysisActivePreviousForeColor = row.DefaultCellStyle.ForeColor;
                _sceneAnalysisActivePreviousSelectionBackColor = row.DefaultCellStyle.SelectionBackColor;
                _sceneAnalysisActivePreviousSelectionForeColor = row.DefaultCellStyle.SelectionForeColor;
                row.DefaultCellStyle.BackColor = UiDesignSystem.AccentSoft;
                row.DefaultCellStyle.ForeColor = UiDesignSystem.Text;
                row.DefaultCellStyle.SelectionBackColor = UiDesignSystem.AccentSoft;
                row.DefaultCellStyle.SelectionForeColor = UiDesignSystem.Text;
                // Scrolling can throw, for example while the grid is being resized. The exception
                // is swallowed so a scroll failure cannot stop progress reporting.
                try
                {
                    if (row.Index >= 0 && row.Index < _sources.RowCount)
                        _sources.FirstDisplayedScrollingRowIndex = row.Index;
                }
                catch
                {
                }
            }
        }

        // The counter appears only when both counts are positive. For example, 3 of 12 units at
        // Percent 25 give " 3/12 (25%)".
        var counter = progress.TotalUnits > 0 && progress.CompletedUnits > 0
            ? $" {progress.CompletedUnits}/{progress.TotalUnits} ({progress.Percent}%)"
            : "";
        var window = string.IsNullOrWhiteSpace(progress.WindowId) ? "" : " / " + progress.WindowId;
        // Math.Max keeps the plan total at least 1, so a report with PlanCount 0 shows "1/1" and
        // not "/0".
        _status.Text = $"Scene Analysis • {progress.PlanNumber}/{Math.Max(1, progress.PlanCount)} • {progress.SourceId}{window} • {progress.Stage}{counter}";
        if (_sceneAnalysisActiveSourceRow != null)
        {
            // Maps known stage names to short row labels. Any other stage shows as "Analysing".
            var phase = progress.Stage.Equals("Building contact sheets", StringComparison.OrdinalIgnoreCase) ? "Building sheets"
                : progress.Stage.Equals("Using cached analysis", StringComparison.OrdinalIgnoreCase) ? "Using cache"
                : progress.Stage.Equals("Complete", StringComparison.OrdinalIgnoreCase) ? "Finishing analysis"
                : progress.Stage.Equals("Resuming sampling", StringComparison.OrdinalIgnoreCase) ? "Resuming analysis"
                : "Analysing";
            var percentSuffix = progress.TotalUnits > 0 && progress.CompletedUnits > 0 ? $" • {progress.Percent}%" : "";
            _sceneAnalysisActiveSourceRow.Cells["status"].Value = "▶ " + phase + percentSuffix;
        }
    }

    /// <summary>
    /// Uses synchronous Invoke, not BeginInvoke, so the row is already restored when the caller's
    /// finally block moves on.
    /// </summary>
    private void ClearSceneAnalysisProgressUi()
    {
        if (InvokeRequired)
        {
            Invoke(ClearSceneAnalysisProgressUi);
            return;
        }
        RestoreSceneAnalysisSourceRow();
        _sceneAnalysisActiveSourceId = null;
    }

    /// <summary>
    /// The row reference and saved status are cleared in the finally block even if writing the
    /// styles throws, for example because the row was removed from the grid. The saved colours are
    /// simply overwritten at the next highlight.
    /// </summary>
    private void RestoreSceneAnalysisSourceRow()
    {
        if (_sceneAnalysisActiveSourceRow == null) return;
        try
        {
            var row = _sceneAnalysisActiveSourceRow;
            row.DefaultCellStyle.BackColor = _sceneAnalysisActivePreviousBackColor;
            row.DefaultCellStyle.ForeColor = _sceneAnalysisActivePreviousForeColor;
            row.DefaultCellStyle.SelectionBackColor = _sceneAnalysisActivePreviousSelectionBackColor;
            row.DefaultCellStyle.SelectionForeColor = _sceneAnalysisActivePreviousSelectionForeColor;
            row.Cells["status"].Value = _sceneAnalysisActivePreviousStatus ?? "";
        }
        catch
        {
        }
        finally
        {
            _sceneAnalysisActiveSourceRow = null;
            _sceneAnalysisActivePreviousStatus = null;
        }
    }

    /// <summary>
    /// This is an async void handler, so it catches everything itself. An exception escaping an
    /// async void method is raised on the UI synchronization context instead of reaching a caller.
    /// </summary>
    private async void StartAi4KBuild()
    {
        try
        {
            RefreshToolStatus();
            using var dialog = new AiUpscaleOptionsForm(_tools);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            var profile = dialog.SelectedProfile;
            var workspace = RequireWorkspace();
            // Resume is the default when no saved job exists for this project and profile.
            var resumeMode = AiUpscaleResumeMode.Resume;
            var existingJob = AiUpscaleJobStore.FindProject(workspace.ProjectFile, profile);
            if (existingJob is not null)
            {
                var answer = MessageBox.Show(
                    this,
                    "WELTETEC found an incomplete AI 4K build for this project.\n\n" +
                    "Last stage: " + existingJob.Stage + "\n\n" +
                    "Yes = Resume using completed cached Timeline segments\n" +
                    "No = Restart the AI 4K build from the beginning\n" +
                    "Cancel = Leave the saved job untouched",
                    "Incomplete AI 4K Build",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel) return;
                // Yes resumes and No restarts. Cancel has already returned, leaving the saved job
                // unchanged.
                resumeMode = answer == DialogResult.Yes ? AiUpscaleResumeMode.Resume : AiUpscaleResumeMode.Restart;
            }

            // The cleanup runs before the build in both modes; restart additionally deletes the
            // cached segments.
            PrepareProjectAiBuildForResume(workspace.ProjectFile, profile, resumeMode == AiUpscaleResumeMode.Restart);
            await RunTaskAsync(ct => RunProjectAi4KWithResumeStateAsync(profile, resumeMode, ct), "Building AI 4K…").ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// The job is marked Complete only after BuildAsync succeeds. A cancelled build is recorded as
    /// "Paused / cancelled" and any other failure as "Interrupted", and both exceptions are
    /// rethrown so RunTaskAsync still sees them.
    /// </summary>
    private async Task RunProjectAi4KWithResumeStateAsync(AiUpscaleProfile profile, AiUpscaleResumeMode mode, CancellationToken ct)
    {
        var workspace = RequireWorkspace();
        var job = AiUpscaleJobStore.OpenProject(workspace.ProjectFile, profile, mode);
        AiUpscaleJobStore.Update(job, "Building AI 4K");
        _projectAiBuildActive = true;
        try
        {
            await BuildAsync(BuildQuality.UltraHDAI, ct, profile).ConfigureAwait(true);
            AiUpscaleJobStore.Complete(job);
        }
        catch (OperationCanceledException)
        {
            AiUpscaleJobStore.Update(job, "Paused / cancelled");
            throw;
        }
        catch
        {
            AiUpscaleJobStore.Update(job, "Interrupted");
            throw;
        }
        finally
        {
            // The active-build flag is reset whatever the outcome.
            _projectAiBuildActive = false;
        }
    }

    /// <summary>
    /// Only render-ready projects are cleaned. The build's working folder under WorkDir is always
    /// deleted, while the matching cache folder is deleted only on restart, which is how Resume
    /// keeps the completed cached segments.
    /// </summary>
    private void PrepareProjectAiBuildForResume(string projectFile, AiUpscaleProfile profile, bool restart)
    {
        try
        {
            var workspace = new Workspace(projectFile);
            var document = ProjectDocument.Load(projectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady) return;
            var project = document.RenderProject!;
            // A project with no valid frame rate (0 or less) uses 30 fps to derive the settings
            // and folder name.
            var settings = BuildSettings.For(BuildQuality.UltraHDAI, project.Fps <= 0 ? 30 : project.Fps, profile);
            var ultraRoot = Path.Combine(workspace.WorkDir, settings.Name);
            // A failed delete is ignored silently. Other failures in this method are logged as a
            // warning and do not stop the build.
            try { if (Directory.Exists(ultraRoot)) Directory.Delete(ultraRoot, true); } catch { }
            if (restart)
            {
                var scopedCacheRoot = Path.Combine(workspace.CacheDir, settings.Name);
                try { if (Directory.Exists(scopedCacheRoot)) Directory.Delete(scopedCacheRoot, true); } catch { }
            }
        }
        catch (Exception ex)
        {
            Log("AI resume cleanup warning: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs at most once per form instance, and only the first incomplete job returned by the store
    /// is offered.
    /// </summary>
    private async Task PromptForIncompleteAiUpscaleAsync()
    {
        if (_incompleteAiJobPromptShown) return;
        // The flag is set before the lookup, so the prompt is not attempted again even when no job
        // is found.
        _incompleteAiJobPromptShown = true;
        var job = AiUpscaleJobStore.LoadIncomplete().FirstOrDefault();
        if (job is null) return;

        var name = job.IsStandalone
            ? Path.GetFileName(job.InputPath)
            : Path.GetFileName(job.ProjectFile);
        using var prompt = new AiUpscaleResumePromptForm(job);
        prompt.ShowDialog(this);
        // Later leaves the job as it is, and Forget removes it. Of the remaining choices, Continue
        // resumes and any other restarts.
        if (prompt.Choice == AiUpscaleResumePromptChoice.Later) return;
        if (prompt.Choice == AiUpscaleResumePromptChoice.Forget)
        {
            AiUpscaleJobStore.Forget(job);
            Log("Forgot saved AI upscale job: " + name);
            return;
        }
        var mode = prompt.Choice == AiUpscaleResumePromptChoice.Continue ? AiUpscaleResumeMode.Resume : AiUpscaleResumeMode.Restart;

        // A job that is neither standalone nor a project 4K build gets no action after the prompt.
        if (job.IsStandalone)
        {
            // A missing input keeps the saved state, so the job can still be resumed once the file
            // is back.
            if (!File.Exists(job.InputPath))
            {
                MessageBox.Show(this, "The saved AI job input video can no longer be found. The resume state has been kept.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If parsing fails, the profile falls back to General and the target to UltraHd2160.
            var savedProfile = AiUpscaleJobStore.TryParseProfile(job, out var profile) ? profile : AiUpscaleProfile.General;
            var savedTarget = AiUpscaleJobStore.TryParseTarget(job, out var target) ? target : AiVideoUpscaleTarget.UltraHd2160;
            // Standalone jobs resume in a separate modeless upscale window, not through
            // RunTaskAsync.
            var form = new AiVideoUpscaleForm(new[] { job.InputPath }, new ToolLocator(), savedProfile, savedTarget, mode, closeWindowWhenComplete: true);
            form.ToolsChanged += RefreshToolStatus;
            form.FormClosed += (_, _) => RefreshToolStatus();
            ShowModelessTool(form);
        }
        else if (job.IsProject4K)
        {
            if (!File.Exists(job.ProjectFile))
            {
                MessageBox.Show(this, "The saved AI build project can no longer be found. The resume state has been kept.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var profile = AiUpscaleJobStore.TryParseProfile(job, out var savedProfile) ? savedProfile : AiUpscaleProfile.General;
            // The saved project becomes the current one before the build starts, because
            // RunProjectAi4KWithResumeStateAsync finds its workspace through RequireWorkspace and
            // not from the job's path.
            _projectFile.Text = job.ProjectFile;
            LoadProjectUi();
            PrepareProjectAiBuildForResume(job.ProjectFile, profile, mode == AiUpscaleResumeMode.Restart);
            await RunTaskAsync(ct => RunProjectAi4KWithResumeStateAsync(profile, mode, ct), "Building AI 4K…").ConfigureAwait(true);
        }
    }
}
