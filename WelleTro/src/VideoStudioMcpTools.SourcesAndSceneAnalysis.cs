using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Runs on the caller's thread rather than as a bridge job, so the report is returned directly
    /// in the tool response.
    /// </summary>
    [McpServerTool(
        Name = "presentation_review",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Runs WELTETEC non-blocking presentation QA for a render-ready project: full-screen text-card density/runs, narration WPM/pause regularity, and audio-bed/source-audio coverage. It does not edit the project.")]
    public static PresentationReviewResult PresentationReview()
    {
        // Both the project file that is loaded and the service that analyzes it come from this one
        // workspace.
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var document = ProjectDocument.Load(workspace.ProjectFile);
        // Only render-ready projects carry the timeline that PresentationQualityService analyzes,
        // so any other kind is refused.
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("presentation_review requires a render-ready project.");
        // The service is given only the RenderProject, not the whole document, so the recipe kind
        // has no effect on the analysis once the check above passes.
        var report = new PresentationQualityService(workspace).Analyze(document.RenderProject);
        // Only the issue count is published to the activity feed; the full issue list goes back in
        // the result.
        McpActivityRelay.Publish($"[ChatGPT] Presentation Review complete: {report.Issues.Count} issue(s).", "mcp.activity", workspace.ProjectFile);
        // Each issue is turned into a plain log line with ToLogLine, so the structured result
        // holds only numbers and strings.
        return new PresentationReviewResult
        {
            DurationSeconds = report.DurationSeconds,
            TextCardPercent = report.TextCardPercent,
            TextCardCount = report.TextCardCount,
            SourceAudioPercent = report.SourceAudioPercent,
            MusicBedPercent = report.MusicBedPercent,
            NarrationCueCount = report.NarrationCueCount,
            FastNarrationCueCount = report.FastNarrationCueCount,
            Issues = report.Issues.Select(x => x.ToLogLine()).ToList()
        };
    }

    /// <summary>
    /// Marked OpenWorld because the availability check reaches remote sources through
    /// DownloadService, unlike the other read-only tools here.
    /// </summary>
    [McpServerTool(
        Name = "check_source_availability",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Quickly pre-scans all project sources with yt-dlp metadata simulation without downloading media. Reports available/local, confirmed unavailable, and warning/inconclusive sources.")]
    public static BridgeJobSnapshot CheckSourceAvailability()
    {
        // The project path is read on the calling thread and each job builds its own Workspace
        // from it. The job therefore keeps using the project that was current when it started,
        // even if the current project changes later.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        // The cancellation token handed to the delegate is passed into the service call, so
        // cancelling the job stops the scan while it runs.
        return BridgeJobManager.Start("check_source_availability", async ct =>
        {
            var jobWorkspace = new Workspace(projectPath);
            var project = ProjectDocument.Load(projectPath).ToDownloadProject();
            var service = new DownloadService(jobWorkspace, new ToolLocator(), message => McpBridgeRuntime.Log(message));
            var results = await service.CheckAvailabilityAsync(project, ct).ConfigureAwait(false);
            // Warnings are the results that are neither available nor confirmed unavailable, which
            // makes them the inconclusive remainder.
            var available = results.Count(x => x.Available);
            var confirmed = results.Count(x => x.ConfirmedUnavailable);
            var warnings = results.Count(x => !x.Available && !x.ConfirmedUnavailable);
            // At most 12 problem sources are listed, which keeps the summary string short on large
            // projects.
            var issues = string.Join("; ", results.Where(x => !x.Available).Take(12).Select(x => x.SourceId + ": " + x.Kind));
            // The " Issues: ..." suffix is added only when at least one result is not available; a
            // fully available project yields just the counts sentence.
            return $"Checked {results.Count} source(s): {available} available/local, {confirmed} confirmed unavailable, {warnings} warning/inconclusive." + (string.IsNullOrWhiteSpace(issues) ? string.Empty : " Issues: " + issues);
        });
    }

    /// <summary>
    /// Scouts produce analysis material only; the description points to start_scene_analysis as the
    /// next step after the job finishes.
    /// </summary>
    [McpServerTool(
        Name = "start_scout_sources",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Creates analysis-only scouts for remote project sources without downloading full production videos. WELTETEC prefers tiny YouTube/storyboard sheets and falls back to a low-resolution video-only proxy. Exact timestamps remain on the original source timeline. Returns a job_id; poll get_job_status, then run start_scene_analysis.")]
    public static BridgeJobSnapshot StartScoutSources()
    {
        // As in the other job tools, only the path is captured here and everything else is built
        // inside the job.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("scout_sources", async ct =>
        {
            var workspace = new Workspace(projectPath);
            var project = ProjectDocument.Load(projectPath).ToDownloadProject();
            var locator = new ToolLocator();
            // Both tools are checked before any service work, so a missing component fails the job
            // with a message that names the component packs and not with a later process error.
            if (locator.FfmpegPath is null || locator.YtDlpPath is null)
                throw new InvalidOperationException("Scout sources requires WELTETEC/yt-dlp and WELTETEC/FFmpeg. Download component packs from Settings first.");
            // Log messages from the service are forwarded to the bridge log through the callback.
            var service = new SourceScoutService(workspace, locator, message => McpBridgeRuntime.Log(message));
            var manifests = await service.ScoutAsync(project, ct).ConfigureAwait(false);
            // A manifest counts as a storyboard when its Kind equals "storyboard" in any letter
            // case; every other manifest is counted as a low-resolution proxy.
            var storyboards = manifests.Count(x => x.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase));
            // The unavailable count is the number of sources minus the number of manifests, e.g.
            // 10 sources with 7 manifests, 3 of them storyboards, reads "7 usable (3 storyboard, 4
            // low-resolution proxy), 3 unavailable/private".
            return $"Scout finished for {project.Sources.Count} source(s): {manifests.Count} usable ({storyboards} storyboard, {manifests.Count - storyboards} low-resolution proxy), {project.Sources.Count - manifests.Count} unavailable/private. Use get_job_status, then start_scene_analysis.";
        });
    }

    /// <summary>
    /// Works only from a render-ready Timeline; the policy argument selects how below-minimum
    /// quality is handled for this run.
    /// </summary>
    [McpServerTool(
        Name = "start_download_required_footage",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("For a render-ready project whose Timeline already contains exact source_start choices, downloads only the remote source ranges actually used by the Timeline, adds small edit handles, creates derived local clip sources, and remaps the Timeline. below_minimum_policy controls ONLY this project/run: review (default) continues with below-minimum ranges marked Quality review pending; approve continues and explicitly approves them, and must be used only when the user has explicitly authorized below-minimum acceptance; strict refuses below-minimum quality. A timestamped project backup is created before rewrite. Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartDownloadRequiredFootage(
        [Description("Below-minimum policy for this project/run: review (safe default, continue but mark Quality review pending), approve (only with explicit user permission), or strict (do not accept below minimum).")]
        string below_minimum_policy = "review")
    {
        // Aliases are mapped to the three canonical names before the switch. Any other value is
        // rejected at once, before a job is started.
        var policy = below_minimum_policy.Trim().ToLowerInvariant();
        if (policy is "pending" or "review_later" or "review-later")
            policy = "review";
        if (policy is "allow" or "accept")
            policy = "approve";
        if (policy is "none" or "fail")
            policy = "strict";
        // Worked example: " Accept " is trimmed and lowercased to "accept", mapped to "approve"
        // above, and so becomes AllowBelowMinimum.
        var fallback = policy switch
        {
            "review" => RequiredFootageQualityFallbackMode.ReviewLater,
            "approve" => RequiredFootageQualityFallbackMode.AllowBelowMinimum,
            "strict" => RequiredFootageQualityFallbackMode.None,
            _ => throw new InvalidOperationException("below_minimum_policy must be review, approve, or strict.")
        };
        // The workspace is read after the policy is validated, so a bad policy fails the tool call
        // itself and no job is started.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("download_required_footage", async ct =>
        {
            // The workspace and document are rebuilt inside the job from the captured path, so the
            // kind check below applies to the file as it is when the job runs.
            var workspace = new Workspace(projectPath);
            var document = ProjectDocument.Load(projectPath);
            // This check fails the job, not the tool call, because it runs inside the delegate.
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
                throw new InvalidOperationException("start_download_required_footage requires a render-ready project with exact Timeline source timestamps.");
            // Approval is both logged and published to the activity feed so it shows outside the
            // bridge log, while review mode is only logged and strict mode reports nothing here.
            if (fallback is RequiredFootageQualityFallbackMode.AllowBelowMinimum)
            {
                McpBridgeRuntime.Log("MCP Required Footage is using an explicit user-authorized below-minimum approval policy for this project/run.");
                McpActivityRelay.Publish("[ChatGPT] Required Footage: explicit below-minimum approval authorized for this run.", "mcp.activity", projectPath);
            }
            else if (fallback is RequiredFootageQualityFallbackMode.ReviewLater)
            {
                McpBridgeRuntime.Log("MCP Required Footage will continue with below-minimum media only as Quality review pending; it will not approve it silently.");
            }
            // Unlike scout and full download, no tool-path check is made before the service
            // starts.
            var service = new SelectiveSourceDownloadService(workspace, new ToolLocator(), message => McpBridgeRuntime.Log(message));
            // Arguments in order: the render project, the token, a progress callback, a null
            // fourth argument, and the fallback mode chosen from the policy.
            var result = await service.DownloadAsync(
                document.RenderProject,
                ct,
                value =>
                {
                    // Produces text such as "[2/5] clip_a: Downloading", and the fraction is
                    // clamped to 0..1 before it is reported.
                    var localProgress = $"[{value.CurrentIndex}/{value.TotalCount}] {value.SourceId}: {value.Status}";
                    // CurrentIndex is taken to be 1-based, so the number of completed items is one
                    // less than it and never below 0.
                    BridgeJobManager.ReportProgress("Downloading required footage", localProgress, Math.Clamp(value.Fraction, 0, 1), currentItem: value.SourceId, completedItems: Math.Max(0, value.CurrentIndex - 1), totalItems: value.TotalCount);
                },
                null,
                fallback).ConfigureAwait(false);
            // A backup path is published only when the service returned one.
            if (!string.IsNullOrWhiteSpace(result.BackupProject))
                McpActivityRelay.Publish($"[ChatGPT] Required-footage safety backup: {result.BackupProject}", "mcp.activity", projectPath);
            // The project path is published on every successful run, whether or not a backup was
            // made.
            McpActivityRelay.Publish($"[ChatGPT] Required footage project: {projectPath}", "mcp.activity", projectPath);
            // The folder is published only if it exists under the workspace root at
            // Sources/Required after the run.
            var requiredFolder = Path.Combine(workspace.Root, "Sources", "Required");
            if (Directory.Exists(requiredFolder))
                McpActivityRelay.Publish($"[ChatGPT] Required footage folder: {requiredFolder}", "mcp.activity", projectPath);
            // The service's own message becomes the job's summary.
            return result.Message;
        });
    }

    /// <summary>
    /// Downloads complete media and not ranges; the pre-scan results decide which sources are
    /// skipped.
    /// </summary>
    [McpServerTool(
        Name = "start_download_sources",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Pre-scans source availability, then downloads complete production media for all missing project sources locally using WELTETEC/yt-dlp. Prefer start_scout_sources for analysis-only work and start_download_required_footage after exact Timeline timestamps are known when full multi-hour sources are unnecessary. Confirmed unavailable sources are skipped and individual failures do not stop later sources. Source videos remain on the user's PC and are never returned through MCP. If the user enabled Settings → Download Authentication, failed normal downloads may retry with the configured signed-in browser cookies for age-gated/sign-in-required access. Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartDownloadSources()
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("download_sources", async ct =>
        {
            var workspace = new Workspace(projectPath);
            var project = ProjectDocument.Load(projectPath).ToDownloadProject();
            var locator = new ToolLocator();
            if (locator.FfmpegPath is null || locator.YtDlpPath is null)
                throw new InvalidOperationException("Download Sources requires WELTETEC/yt-dlp and WELTETEC/FFmpeg. Download component packs from Settings first.");
            // Only sources flagged IsYouTube count as remote here; the early-exit test below looks
            // at no others.
            var remoteSources = project.Sources.Where(x => x.IsYouTube).ToList();
            // Returns before any yt-dlp scan when nothing is remote, so the job still finishes
            // with a message.
            if (remoteSources.Count == 0)
                return "Project has no YouTube sources; no downloads needed.";

            var service = new DownloadService(workspace, locator, message => McpBridgeRuntime.Log(message));
            McpBridgeRuntime.Log($"Bridge job: pre-scanning {remoteSources.Count} source(s) with yt-dlp before download.");
            // The pre-scan is given the whole project and not only remoteSources.
            var availability = await service.CheckAvailabilityAsync(project, ct).ConfigureAwait(false);
            var unavailable = availability.Where(x => x.ConfirmedUnavailable).ToList();
            var warnings = availability.Where(x => !x.Available && !x.ConfirmedUnavailable).ToList();
            // A fixed 0.20 marks the end of the scan stage, with text such as "8/10 available; 1
            // unavailable; 1 warning(s).".
            BridgeJobManager.ReportProgress(
                "Checking source availability",
                $"{availability.Count(x => x.Available)}/{availability.Count} available; {unavailable.Count} unavailable; {warnings.Count} warning(s).",
                0.20);
            // Sources the pre-scan marks to skip are skipped; warning sources are still tried.
            var skipIds = availability
                .Where(x => x.ShouldSkipDownload)
                .Select(x => x.SourceId)
                .ToList();
            // The skip list is logged in full, while the two lists below stop after their first 20
            // entries.
            if (skipIds.Count > 0)
                McpBridgeRuntime.Log("Bridge job: skipping sources scanned inconclusive/unavailable: " + string.Join(", ", skipIds));
            if (unavailable.Count > 0)
                McpBridgeRuntime.Log("Bridge job: confirmed unavailable: " + string.Join("; ", unavailable.Take(20).Select(x => x.SourceId + " [" + x.Kind + "]")));
            if (warnings.Count > 0)
                McpBridgeRuntime.Log("Bridge job: warning/inconclusive sources will still be attempted: " + string.Join("; ", warnings.Take(20).Select(x => x.SourceId + " [" + x.Kind + "]")));

            // The job returns early when every remote source is either skipped or already has
            // local video, so no download is started.
            if (!remoteSources.Any(source => !skipIds.Contains(source.Id, StringComparer.OrdinalIgnoreCase)
                && SourceLocalMediaResolver.FindExistingMedia(workspace, source) is null))
            {
                // Two messages tell "nothing missing" apart from "everything left was skipped",
                // and the second one gives the skip count.
                return skipIds.Count == 0
                    ? "No missing downloadable sources found."
                    : $"Checked {remoteSources.Count} source(s); no downloadable media remained. Skipped/unavailable: {skipIds.Count}.";
            }

            // The pre-scan results are grouped by SourceId without regard to case and the last
            // result per id is kept, so duplicate ids cannot make ToDictionary throw on a repeated
            // key.
            await service.DownloadAllAsync(
                project,
                ct,
                progress: value =>
                {
                    // With a known total the text reads like "[3/8] Downloading — 42.5%"; when
                    // TotalCount is 0 only the status is shown.
                    var local = value.TotalCount > 0
                        ? $"[{value.CurrentIndex}/{value.TotalCount}] {value.Status}{(value.TransferPercent is { } p ? $" — {p:0.0}%" : "")}"
                        : value.Status;
                    // A non-finite percent is passed on as null, not as a number the progress
                    // display cannot use.
                    double? percent = value.TransferPercent is { } q && double.IsFinite(q) ? q / 100 : null;
                    // The percent is scaled to a fraction, e.g. 42.5 becomes 0.425, and the item
                    // counts are sent as null when no total is known.
                    BridgeJobManager.ReportProgress("Downloading project sources", local, percent, currentItem: value.SourceId, completedItems: value.TotalCount > 0 ? Math.Max(0, value.CurrentIndex - 1) : null, totalItems: value.TotalCount > 0 ? value.TotalCount : null);
                },
                preScanResults: availability.GroupBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase)).ConfigureAwait(false);
            // Failures are read from the service instance after the run, and unsupported webpages
            // count as failures in the summary.
            var failed = service.FailedSources.Count + service.UnsupportedWebpages.Count;
            // The summary reports the pre-scan counts and not the download outcomes per source.
            return $"{(failed == 0 ? "Source download complete." : $"Download complete with {failed} failed source(s).")} Pre-scan summary: {availability.Count(x => x.Available)} available, {unavailable.Count} unavailable, {warnings.Count} warning/inconclusive. Source videos were saved locally and were not uploaded.";
        });
    }

    /// <summary>
    /// Not idempotent, because each run writes analysis output.
    /// </summary>
    [McpServerTool(
        Name = "start_scene_analysis",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Creates timestamp-labelled scene-analysis contact sheets locally from analysis-ready project sources (local production media, cached storyboards, or low-resolution scouts) so ChatGPT can inspect real frames through get_scene_analysis_index/get_scene_analysis_sheet. Works for semantic/director and render-ready format-2 projects. For render-ready projects, optional source_ids limits analysis to those registered sources; otherwise all registered sources are analysed. The current timeline/narration are not changed. Interrupted runs automatically reuse saved per-source/window checkpoints. Returns a job_id; poll get_job_status. No ZIP upload is needed when using this bridge.")]
    public static BridgeJobSnapshot StartSceneAnalysis(
        [Description("Optional render-ready source IDs to analyse. Omit or pass an empty array to analyse all registered sources. Ignored for semantic/director projects.")]
        string[]? source_ids = null)
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("scene_analysis", async ct =>
        {
            // The document is loaded inside the job, so the kind used to pick the branch below is
            // the one on disk when the job runs.
            var document = ProjectDocument.Load(projectPath);
            // This service takes a workspace built from the path captured at start, the same path
            // the project document is loaded from.
            var analysis = new SceneAnalysisService(new Workspace(projectPath), message => McpBridgeRuntime.Log(message));
            // Assigned by exactly one of the two branches below.
            SceneAnalysisResult result;
            // source_ids is passed on only in the render-ready branch; the other branch never
            // reads it.
            if (document.Kind == ProjectRecipeKind.RenderReady)
            {
                // Overall progress is (PlanNumber - 1 + Percent/100) / PlanCount, e.g. plan 2 of 4
                // at 50% gives (1 + 0.5) / 4 = 0.375. The sheet label caps CompletedUnits + 1 at
                // TotalUnits, so a finished plan of 25 sheets shows "sheet 25 of 25", not 26.
                result = await analysis.AnalyzeRenderReadyAsync(
                    document.RenderProject!,
                    source_ids,
                    ct: ct,
                    progress: value => BridgeJobManager.ReportProgress(
                        value.Stage,
                        value.TotalUnits > 0
                            ? $"{value.SourceLabel} — sheet {Math.Min(value.CompletedUnits + 1, value.TotalUnits)} of {value.TotalUnits}"
                            : value.SourceLabel,
                        value.PlanCount > 0 ? Math.Clamp((value.PlanNumber - 1 + value.Percent / 100d) / value.PlanCount, 0, 1) : null,
                        currentItem: value.SourceId,
                        completedItems: Math.Max(0, value.PlanNumber - 1),
                        totalItems: value.PlanCount)).ConfigureAwait(false);
            }
            else
            {
                // The project is converted to the download form for this path, and progress is
                // reported in the same way as in the render-ready branch.
                var project = ProjectDocument.Load(projectPath).ToDownloadProject();
                result = await analysis.AnalyzeAsync(
                    project,
                    ct: ct,
                    progress: value => BridgeJobManager.ReportProgress(
                        value.Stage,
                        value.TotalUnits > 0
                            ? $"{value.SourceLabel} — sheet {Math.Min(value.CompletedUnits + 1, value.TotalUnits)} of {value.TotalUnits}"
                            : value.SourceLabel,
                        value.PlanCount > 0 ? Math.Clamp((value.PlanNumber - 1 + value.Percent / 100d) / value.PlanCount, 0, 1) : null,
                        currentItem: value.SourceId,
                        completedItems: Math.Max(0, value.PlanNumber - 1),
                        totalItems: value.PlanCount)).ConfigureAwait(false);
            }
            // The result reports the project kind and the output directory, and it points to the
            // index tool as the next call.
            return $"Scene Analysis generated for {result.ProjectKind} project. Directory: {result.Directory}. Use get_scene_analysis_index, then attach the contact sheets needed for timeline or source review.";
        });
    }

    [McpServerTool(
        Name = "get_scene_analysis_index",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Returns the latest local scene-analysis index for either a semantic/director or render-ready project, including every contact-sheet file and exact source timestamp for each labelled cell. v0.4.115 also reports per-window samplingIntervalSeconds/samplingMode/plannedSamples because long sources may use a coarse seek-based first pass. Call this after start_scene_analysis completes.")]
    public static SceneAnalysisResult GetSceneAnalysisIndex()
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        // The index is looked for in scene_index.json inside the folder AnalysisRoot gives for the
        // current workspace.
        var directory = AnalysisRoot(workspace);
        var indexPath = Path.Combine(directory, "scene_index.json");
        // A missing index gives a FileNotFoundException that tells the caller to run
        // start_scene_analysis first.
        if (!File.Exists(indexPath))
            throw new FileNotFoundException("No local scene analysis is available yet. Run start_scene_analysis and wait for the job to complete.", indexPath);
        // A file holding the JSON literal null deserializes to null and is reported here;
        // malformed JSON throws from the deserializer instead.
        var index = JsonSerializer.Deserialize<SceneAnalysisIndex>(File.ReadAllText(indexPath), FcJson.Options)
            ?? throw new InvalidOperationException("scene_index.json could not be read.");
        // Directory is the resolved analysis folder, not a value stored in the index.
        return new SceneAnalysisResult
        {
            Directory = directory,
            ProjectName = index.ProjectName,
            ProjectKind = index.ProjectKind,
            SamplingIntervalSeconds = index.SamplingIntervalSeconds,
            Windows = index.Windows
        };
    }

    /// <summary>
    /// Without structured content, the tool returns raw content blocks so the image can be sent as
    /// MCP image content.
    /// </summary>
    [McpServerTool(
        Name = "get_scene_analysis_sheet",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false)]
    [Description("Returns one timestamp-labelled JPEG contact sheet from the latest local scene analysis as an MCP image. Use file values exactly as returned by get_scene_analysis_index, for example 'sheets/source__window__sheet_001.jpg'.")]
    public static IEnumerable<ContentBlock> GetSceneAnalysisSheet(
        [Description("Exact relative sheet file from get_scene_analysis_index.")] string file)
    {
        // Both paths are made absolute, so the containment check below compares like with like.
        var directory = Path.GetFullPath(AnalysisRoot(McpBridgeRuntime.RequireWorkspace()));
        // Forward slashes from the index are turned into the platform separator, e.g.
        // "sheets/a.jpg" becomes "sheets\a.jpg" on Windows.
        var requested = Path.GetFullPath(Path.Combine(directory, file.Replace('/', Path.DirectorySeparatorChar)));
        // This containment check runs after GetFullPath, so ".." segments and rooted paths are
        // already resolved. Adding the separator stops a sibling folder with the same name prefix
        // from passing the test.
        if (!requested.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Scene-analysis file must remain inside the current analysis directory.");
        // Only .jpg files are served, so other files inside the analysis folder, such as
        // scene_index.json, cannot be returned as images.
        if (!File.Exists(requested) || !Path.GetExtension(requested).Equals(".jpg", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("Scene-analysis sheet was not found.", requested);
        // The text block echoes the caller's file string, and the image block carries the full
        // JPEG read into memory.
        return new ContentBlock[]
        {
            new TextContentBlock { Text = "Scene-analysis sheet: " + file },
            ImageContentBlock.FromBytes(File.ReadAllBytes(requested), "image/jpeg")
        };
    }

    [McpServerTool(
        Name = "get_scene_analysis_cell_preview",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false)]
    [Description("Returns one small JPEG preview cropped from a Scene Analysis contact-sheet cell. This is a low-bandwidth fallback for MCP clients that cannot display a full contact sheet reliably. Use file from get_scene_analysis_index and cell 1-25; the response includes the exact source timestamp.")]
    public static IEnumerable<ContentBlock> GetSceneAnalysisCellPreview(
        [Description("Exact relative sheet file from get_scene_analysis_index.")] string file,
        [Description("1-based cell number on that sheet, normally 1-25.")] int cell,
        [Description("Preview width in pixels, 160-320. Default 240.")] int width = 240,
        [Description("JPEG quality 20-60. Default 30 for low-bandwidth MCP transport.")] int quality = 30)
    {
        // An out-of-range cell is an error, while width and quality are quietly clamped below,
        // e.g. width 500 becomes 320 and quality 5 becomes 20.
        if (cell is < 1 or > 25)
            throw new ArgumentOutOfRangeException(nameof(cell), "cell must be 1-25.");
        width = Math.Clamp(width, 160, 320);
        quality = Math.Clamp(quality, 20, 60);
        // The same path containment and .jpg checks as in GetSceneAnalysisSheet are repeated here.
        var directory = Path.GetFullPath(AnalysisRoot(McpBridgeRuntime.RequireWorkspace()));
        var requested = Path.GetFullPath(Path.Combine(directory, file.Replace('/', Path.DirectorySeparatorChar)));
        if (!requested.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Scene-analysis file must remain inside the current analysis directory.");
        if (!File.Exists(requested) || !Path.GetExtension(requested).Equals(".jpg", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("Scene-analysis sheet was not found.", requested);
        // Both stay null unless the index lookup below succeeds.
        double? sourceTime = null;
        string? sourceId = null;
        // The timestamp and source id are extras for the caption. A missing or unreadable index
        // still returns the image, labelled "unknown source" and "unknown time".
        try
        {
            var index = JsonSerializer.Deserialize<SceneAnalysisIndex>(File.ReadAllText(Path.Combine(directory, "scene_index.json")), FcJson.Options);
            // Sheets are matched by the same case-insensitive file string the caller passed, not
            // by the resolved path, so a caller who spells the path differently gets the image
            // without its timestamp.
            var window = index?.Windows.FirstOrDefault(w => w.Sheets.Any(s => string.Equals(s.File, file, StringComparison.OrdinalIgnoreCase)));
            // Within the matched window, the sheet is picked again by the same file string.
            var sheet = window?.Sheets.FirstOrDefault(s => string.Equals(s.File, file, StringComparison.OrdinalIgnoreCase));
            // The cell is found by its Cell number; if it is not listed, the time stays null.
            var labelledCell = sheet?.Cells.FirstOrDefault(c => c.Cell == cell);
            sourceTime = labelledCell?.SourceTimeSeconds;
            // The source id comes from the window, so it can be known even when the cell's time is
            // not.
            sourceId = window?.SourceId;
        }
        catch { }

        // The whole sheet is loaded from disk, and the using declaration disposes it when the
        // method returns.
        using var image = System.Drawing.Image.FromFile(requested);
        // Sheets are read as a fixed 5x5 grid, which is why cell is limited to 1-25. Integer
        // division drops any leftover pixels at the right and bottom edges.
        var cellWidth = image.Width / 5;
        var cellHeight = image.Height / 5;
        // The sheet renderer uses a 180 px thumbnail plus 28 px timestamp caption in a 208 px cell.
        var thumbnailHeight = Math.Min(cellHeight, Math.Max(1, (int)Math.Round(cellHeight * 180.0 / 208.0)));
        // Converts the 1-based cell number to a 0-based index for the grid arithmetic.
        var cellIndex = cell - 1;
        // Cells are numbered row by row, so cell 7 (index 6) is in column 1, row 1, counting from
        // zero.
        var sourceX = (cellIndex % 5) * cellWidth;
        // Integer division gives the row, e.g. cell 12 (index 11) sits at row 2, column 1.
        var sourceY = (cellIndex / 5) * cellHeight;
        // Output height keeps the thumbnail's aspect ratio at the requested width; e.g. a
        // 1040x1040 sheet gives 208 px cells, a 180 px thumbnail height, and at width 240 a
        // preview of 240x208.
        var scaledHeight = Math.Max(1, (int)Math.Round(width * (thumbnailHeight / (double)cellWidth)));
        // A 24-bit RGB bitmap at the output size; clearing it to black fills any pixels the draw
        // does not cover.
        using var preview = new System.Drawing.Bitmap(width, scaledHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var graphics = System.Drawing.Graphics.FromImage(preview))
        {
            graphics.Clear(System.Drawing.Color.Black);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            // The source rectangle keeps only the top thumbnailHeight rows of the cell, leaving
            // out the rows below it, and scales them to the output size.
            graphics.DrawImage(image, new System.Drawing.Rectangle(0, 0, width, scaledHeight), new System.Drawing.Rectangle(sourceX, sourceY, cellWidth, thumbnailHeight), System.Drawing.GraphicsUnit.Pixel);
        }
        using var stream = new MemoryStream();
        // If the system has no JPEG encoder with a quality setting, the image is saved at the
        // default quality and the quality parameter has no effect.
        var jpegEncoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(x => x.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        // Falls back to the format-only save when the lookup above finds no JPEG codec.
        if (jpegEncoder is null)
            preview.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
        else
        {
            // A single parameter entry carries the quality, passed as a long because the Quality
            // encoder parameter takes that type.
            using var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
            preview.Save(stream, jpegEncoder, encoderParams);
        }
        // The time is formatted by SourceTimeService when known; otherwise the caption says
        // "unknown time".
        var exactTime = sourceTime is { } value ? SourceTimeService.Format(value) : "unknown time";
        // The caption includes the cell number, source, time and the caller's file string so the
        // client can tie the crop to the index.
        return new ContentBlock[]
        {
            new TextContentBlock { Text = $"Scene-analysis cell {cell} — {sourceId ?? "unknown source"} @ {exactTime} — {file}" },
            ImageContentBlock.FromBytes(stream.ToArray(), "image/jpeg")
        };
    }

    /// <summary>
    /// Not idempotent: each call can create a backup and replaces the target file.
    /// </summary>
    [McpServerTool(
        Name = "write_project",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Writes a complete .ftproject (or legacy .fcproject) JSON into the CURRENT project folder and optionally loads it in Video Studio. Use this instead of asking the user to download a project file. The JSON is validated by Video Studio before being committed. Existing files are backed up.")]
    public static ProjectWriteResult WriteProject(
        [Description("Simple project file name only, e.g. Arc2_RENDER_READY.ftproject. Legacy .fcproject is also accepted.")] string file_name,
        [Description("Complete valid semantic/director or render-ready format-2 project JSON.")] string project_json,
        [Description("Whether Video Studio should make this the current project after writing it.")] bool load_after_write = true)
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        // The normalized name is the only part of the caller's input used to build the destination
        // path.
        var fileName = ProjectFileTypes.NormalizeProjectFileName(file_name);
        // Parsing up front rejects text that is not well-formed JSON before anything is written to
        // disk.
        using var incoming = JsonDocument.Parse(project_json);
        // The destination is in the project root, while the temp file goes to WorkDir with a GUID
        // name so concurrent writes do not share a scratch file.
        var destination = Path.Combine(workspace.Root, fileName);
        var temporary = Path.Combine(workspace.WorkDir, $"bridge_project_{Guid.NewGuid():N}.ftproject");
        // WorkDir is created before the temp write, so a fresh workspace without it does not fail.
        Directory.CreateDirectory(workspace.WorkDir);
        // The JSON is written to a scratch file and loaded there first, so a project that fails
        // validation never touches the destination. The temp file is removed when loading fails,
        // and any error from that delete is ignored.
        File.WriteAllText(temporary, project_json);
        ProjectDocument document;
        try
        {
            document = ProjectDocument.Load(temporary);
        }
        catch
        {
            try
            {
                File.Delete(temporary);
            }
            catch
            {
            }
            // The bare throw rethrows the original load error with its stack trace intact.
            throw;
        }
        // Only render-ready projects are sanitized; semantic/director JSON is written as given
        // once it loads.
        if (document.Kind == ProjectRecipeKind.RenderReady && document.RenderProject is not null)
        {
            // Stays null unless the destination exists and loads as render-ready, which makes the
            // sanitizer clear every flag.
            FcProject? existingTarget = null;
            if (File.Exists(destination))
            {
                // An existing target that cannot be read, or is not render-ready, gives no flags
                // to keep, so every incoming quality decision is cleared.
                try
                {
                    var existing = ProjectDocument.Load(destination);
                    if (existing.Kind == ProjectRecipeKind.RenderReady)
                        existingTarget = existing.RenderProject;
                }
                catch
                {
                }
            }
            // The incoming project's sources are changed in place, and the number of changed flags
            // decides whether a re-save is needed.
            var cleared = SanitizeRemoteQualityDecisions(document.RenderProject, existingTarget);
            if (cleared > 0)
            {
                // The cleaned project is saved back to the temp file, so the file that gets moved
                // into place is the sanitized one, not the caller's raw JSON.
                FcJson.Save(temporary, document.RenderProject);
                McpBridgeRuntime.Log($"MCP project write cleared {cleared} untrusted/inherited source quality decision(s); below-minimum approval remains local to the target .ftproject.");
            }
        }
        // Stays null when no file exists at the destination, and the result then reports no
        // backup.
        string? backup = null;
        // The backup is copied before the move overwrites the destination. The name has second
        // precision, so two writes in the same second overwrite the same backup.
        if (File.Exists(destination))
        {
            // The backup name is the project name, a local-time "_yyyyMMdd_HHmmss" stamp and the
            // extension BackupProjectExtension picks from the destination.
            var backupDirectory = workspace.BackupsDir;
            Directory.CreateDirectory(backupDirectory);
            backup = Path.Combine(backupDirectory, Path.GetFileNameWithoutExtension(fileName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ProjectFileTypes.BackupProjectExtension(destination));
            File.Copy(destination, backup, overwrite: true);
        }
        // The temp file is moved rather than copied, so it does not remain in WorkDir after a
        // successful write.
        File.Move(temporary, destination, overwrite: true);
        // Only this flag makes the written file the bridge's current project; otherwise the
        // current project is left as it was.
        if (load_after_write)
            McpBridgeRuntime.SetCurrentProject(destination);
        McpBridgeRuntime.Log("ChatGPT wrote project: " + destination);
        McpActivityRelay.Publish("[ChatGPT] Project written: " + destination, "mcp.activity", destination);
        if (!string.IsNullOrWhiteSpace(backup))
            McpActivityRelay.Publish("[ChatGPT] Safety backup: " + backup, "mcp.activity", destination);
        // Kind is reported as one of two labels, chosen from the loaded document's recipe kind.
        return new ProjectWriteResult
        {
            File = destination,
            Kind = document.Kind == ProjectRecipeKind.RenderReady ? "render-ready-format-2" : "semantic-director",
            Loaded = load_after_write,
            BackupFile = backup
        };
    }

    /// <summary>
    /// Approval flags in the incoming project are never taken at face value. Each source takes its
    /// AllowBelowMinimum and QualityReviewPending only from the existing target file's entry with
    /// the same Id, Url and LocalFile. With no match, or no existing target, both flags are reset
    /// to false. The return value counts changed flags, not sources, so one source can add 2.
    /// </summary>
    private static int SanitizeRemoteQualityDecisions(FcProject incoming, FcProject? existingTarget)
    {
        // Counts flag changes across all sources, as returned to WriteProject.
        var changed = 0;
        foreach (var source in incoming.Sources)
        {
            // A null Url or LocalFile counts as empty on both sides, so null and "" match each
            // other. If Ids repeat, the first matching entry wins.
            var local = existingTarget?.Sources.FirstOrDefault(x =>
                string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Url ?? string.Empty, source.Url ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.LocalFile ?? string.Empty, source.LocalFile ?? string.Empty, StringComparison.OrdinalIgnoreCase));
            // With no matching entry both expected values are false, which is why unmatched
            // sources lose any approval.
            var expectedBelowMinimum = local?.AllowBelowMinimum ?? false;
            var expectedPending = local?.QualityReviewPending ?? false;
            // Flags can also be restored: if the existing entry has AllowBelowMinimum true and the
            // incoming one has false, it is set back to true and counted as one change.
            if (source.AllowBelowMinimum != expectedBelowMinimum)
            {
                source.AllowBelowMinimum = expectedBelowMinimum;
                changed++;
            }
            // Checked on its own, apart from the flag above, so a source whose two flags both
            // differ adds 2 to the count.
            if (source.QualityReviewPending != expectedPending)
            {
                source.QualityReviewPending = expectedPending;
                changed++;
            }
        }
        // Zero means the incoming flags already matched the target, and WriteProject then skips
        // the re-save.
        return changed;
    }
}
