using System.ComponentModel;
using System.Collections.Concurrent;
using System.Text.Json;
using ModelContextProtocol.Server;
using ModelContextProtocol;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    [McpServerTool(
        Name = "start_review_alternative_search",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Starts the same automatic alternative search used by the Review website for one marker. WELTETEC tries current Scene Analysis first and automatically falls through to bounded online/YouTube discovery when no convincing local match exists. Online candidates use tiny review proxies; production-quality footage is downloaded only after approval.")]
    public static object StartReviewAlternativeSearch(
        [Description("Review marker ID from get_review_queue.")] string marker_id,
        [Description("Maximum alternatives to search for, 1-12.")] int max_results = 6)
    {
        // Blank or whitespace-only ids are rejected before the workspace is touched; the id is
        // trimmed before it is used, so surrounding spaces from a client still match a stored
        // marker.
        if (string.IsNullOrWhiteSpace(marker_id))
            throw new ArgumentException("marker_id is required.");
        // Out-of-range requests are coerced rather than rejected: 0 or a negative value becomes 1,
        // 50 becomes 12. The clamped value is echoed back, so the caller sees what was actually
        // used.
        max_results = Math.Clamp(max_results, 1, 12);
        // A false result means nothing new was started because a search is already running for
        // this marker; the message below tells the two cases apart.
        var started = ReviewSessionService.StartAlternativeSearch(McpBridgeRuntime.RequireWorkspace(), marker_id.Trim(), max_results);
        return new
        {
            markerId = marker_id.Trim(),
            started,
            maxResults = max_results,
            message = started
                ? "Alternative search started. Review state will publish candidates progressively."
                : "Alternative search is already active for this marker."
        };
    }

    [McpServerTool(
        Name = "start_review_alternatives_from_source",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Starts Review alternative discovery constrained to a user-supplied video or playlist URL. Existing alternatives are kept; new candidates are appended progressively. The supplied URL bypasses game-identity discovery because the user explicitly chose the source, but WELTETEC still locates/reviews candidate moments inside it.")]
    public static object StartReviewAlternativesFromSource(
        [Description("Review marker ID from get_review_queue.")] string marker_id,
        [Description("Absolute http/https video or playlist URL to search within.")] string source_url,
        [Description("Maximum NEW alternatives to add from this source, 1-12.")] int max_results = 6)
    {
        if (string.IsNullOrWhiteSpace(marker_id))
            throw new ArgumentException("marker_id is required.");
        if (string.IsNullOrWhiteSpace(source_url))
            throw new ArgumentException("source_url is required.");
        max_results = Math.Clamp(max_results, 1, 12);
        // The source URL is only checked for being non-blank and then trimmed here; whether it is
        // an absolute http/https address is left to the service call.
        var started = ReviewSessionService.StartAlternativeSearchFromSource(
            McpBridgeRuntime.RequireWorkspace(),
            marker_id.Trim(),
            source_url.Trim(),
            max_results);
        // sourceConstrained is always true in this response, which lets a caller tell this result
        // apart from the one returned by the unconstrained search tool.
        return new
        {
            markerId = marker_id.Trim(),
            sourceUrl = source_url.Trim(),
            started,
            maxResults = max_results,
            sourceConstrained = true,
            message = started
                ? "Source-constrained alternative search started. Existing candidates are kept and new ones will stream into Review."
                : "Another alternative search is already active for this marker."
        };
    }

    [McpServerTool(
        Name = "set_review_candidate_start",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Moves one existing Review candidate to an exact start time within the SAME source and rebuilds only that candidate's exact-duration preview. Use when the user says e.g. 'option 4, start at 35 seconds'. The replacement duration and playback speed are preserved.")]
    public static async Task<object> SetReviewCandidateStart(
        [Description("Review marker ID from get_review_queue.")] string marker_id,
        [Description("Candidate ID from get_review_queue.")] string candidate_id,
        [Description("Exact source start time in seconds.")] double start_seconds)
    {
        if (string.IsNullOrWhiteSpace(marker_id))
            throw new ArgumentException("marker_id is required.");
        if (string.IsNullOrWhiteSpace(candidate_id))
            throw new ArgumentException("candidate_id is required.");
        // NaN and both infinities fail IsFinite, and negative times are rejected; zero is accepted
        // as the very start of the source.
        if (!double.IsFinite(start_seconds) || start_seconds < 0)
            throw new ArgumentOutOfRangeException(nameof(start_seconds));
        // The call runs with CancellationToken.None, so once started the preview rebuild cannot be
        // cancelled through this tool call.
        return await ReviewSessionService.SetCandidateStartAsync(
            McpBridgeRuntime.RequireWorkspace(),
            marker_id.Trim(),
            candidate_id.Trim(),
            start_seconds,
            CancellationToken.None).ConfigureAwait(false);
    }

    [McpServerTool(
        Name = "start_review_candidate_source_browser",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Prepares the same 3-minute low-resolution, source-audio browsing window used by the Review website for one candidate. Use this to inspect a lot more of the SAME source without changing the candidate. Poll get_job_status.")]
    public static BridgeJobSnapshot StartReviewCandidateSourceBrowser(
        [Description("Review marker ID from get_review_queue.")] string marker_id,
        [Description("Candidate ID from get_review_queue.")] string candidate_id,
        [Description("Optional absolute source time where the 3-minute browser window should begin. Use -1 to start around the current candidate.")] double browse_start_seconds = -1)
    {
        if (string.IsNullOrWhiteSpace(marker_id)) throw new ArgumentException("marker_id is required.");
        if (string.IsNullOrWhiteSpace(candidate_id)) throw new ArgumentException("candidate_id is required.");
        // The project path is captured before the job starts, and the job body builds its own
        // Workspace from it instead of reading the bridge's current workspace when it runs.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        // Start returns a snapshot straight away; the lambda's serialized JSON string becomes the
        // job result that get_job_status later reports.
        return BridgeJobManager.Start("review_source_browser", async ct =>
        {
            var ws = new Workspace(projectPath);
            BridgeJobManager.ReportProgress(
                "Review source browser",
                "Preparing 3-minute same-source browsing window",
                0.05);
            // Any negative value, the -1 default included, maps to null, meaning "around the
            // current candidate". NaN fails the >= 0 test and positive infinity fails IsFinite, so
            // both also fall back to null; for example, 95.5 is passed on unchanged.
            var result = await ReviewSessionService.PrepareCandidateSourceBrowserAsync(
                ws,
                marker_id.Trim(),
                candidate_id.Trim(),
                browse_start_seconds >= 0 && double.IsFinite(browse_start_seconds) ? browse_start_seconds : null,
                ct).ConfigureAwait(false);
            BridgeJobManager.ReportProgress(
                "Review source browser",
                "Source browsing window ready",
                1d);
            return JsonSerializer.Serialize(result, FcJson.Options);
        });
    }

    /// <summary>
    /// Unlike the search tools, this one is marked closed-world: it renders previews from local
    /// production media only.
    /// </summary>
    [McpServerTool(
        Name = "start_prepare_review_candidates",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Creates tiny mobile-friendly 480p exact-fit preview clips for numbered alternatives attached to one Review marker. By default each option is rendered to the marker's exact replacement-slot duration and preserves that target's playback speed. panel_index_override can retarget an existing whole-segment marker to a specific montage panel before candidates are prepared, so the user does not need to re-mark after clarifying which panel they meant. candidates_json is 1-12 rows with source_id, source_time_seconds, label and optional note. Only local production media is used. Poll get_job_status.")]
    public static BridgeJobSnapshot StartPrepareReviewCandidates(
        [Description("Review marker ID from get_review_queue.")] string marker_id,
        [Description("JSON array using ReviewCandidateInput property names, e.g. [{\"SourceId\":\"...\",\"SourceTimeSeconds\":123.4,\"Label\":\"Option description\",\"Note\":\"why it may fit\"}].")] string candidates_json,
        [Description("Optional output duration override in seconds. 0 (default) uses the marker's exact replacement-slot duration; otherwise 0.5-20 seconds.")] double clip_duration = 0,
        [Description("Optional 1-based panel index used to retarget a whole-segment montage marker before preparing candidates. 0 keeps the marker's current target.")] int panel_index_override = 0)
    {
        if (string.IsNullOrWhiteSpace(marker_id)) throw new ArgumentException("marker_id is required.");
        if (string.IsNullOrWhiteSpace(candidates_json)) throw new ArgumentException("candidates_json is required.");
        // Parsing happens synchronously, before any job exists, so malformed JSON throws back to
        // the caller straight away. A literal "null" deserializes to null and hits the
        // ArgumentException instead.
        var inputs = JsonSerializer.Deserialize<List<ReviewCandidateInput>>(candidates_json, FcJson.Options)
            ?? throw new ArgumentException("candidates_json could not be parsed.");
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("review_candidates", async ct =>
        {
            var ws = new Workspace(projectPath);
            // The render project is loaded inside the job, so a project that is not render-ready
            // makes the job fail rather than the tool call.
            var project = ProjectDocument.Load(projectPath).RenderProject
                ?? throw new InvalidOperationException("Review candidates require a render-ready project.");
            var result = await ReviewSessionService.PrepareCandidatesAsync(
                ws,
                project,
                marker_id.Trim(),
                inputs,
                clip_duration,
                panel_index_override > 0 ? panel_index_override : 0,
                ct).ConfigureAwait(false);
            return JsonSerializer.Serialize(result, FcJson.Options);
        });
    }

    [McpServerTool(
        Name = "mark_review_item_resolved",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Marks one Review-later queue item resolved after ChatGPT has applied and verified the user's approved replacement.")]
    public static bool MarkReviewItemResolved(
        [Description("Review marker ID from get_review_queue.")] string marker_id)
    {
        if (string.IsNullOrWhiteSpace(marker_id)) throw new ArgumentException("marker_id is required.");
        // Returns the service's boolean result directly.
        return ReviewSessionService.MarkResolved(McpBridgeRuntime.RequireWorkspace(), marker_id.Trim());
    }

    /// <summary>
    /// Flagged destructive and non-idempotent for MCP clients because the marker and its previews
    /// are removed outright.
    /// </summary>
    [McpServerTool(
        Name = "delete_review_item",
        ReadOnly = false,
        Destructive = true,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Permanently removes one stale Browser Review marker from the active session, stops any search still running for it, records a deletion tombstone so background writes cannot resurrect it, and deletes that marker's generated candidate/browse previews. It does not undo project edits already applied from the marker.")]
    public static bool DeleteReviewItem(
        [Description("Review marker ID from get_review_queue.")] string marker_id)
    {
        if (string.IsNullOrWhiteSpace(marker_id))
            throw new ArgumentException("marker_id is required.");
        return ReviewSessionService.DeleteReviewMarker(McpBridgeRuntime.RequireWorkspace(), marker_id.Trim());
    }

    [McpServerTool(
        Name = "get_pending_editorial_requests",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Returns free-form editorial instructions submitted from the Review website. Process priority=now rows before priority=later. Each row carries exact playback/segment/adjacent-segment/panel/source context plus nearby narration words when available. Claim a request before acting, update progress while working, then complete/failed/cancelled it so the website receives visible feedback.")]
    public static EditorialRequestListResult GetPendingEditorialRequests(
        [Description("Include completed/failed/cancelled historical requests as well as active ones.")] bool include_completed = false)
    {
        // Materialized with ToList so the three counts below and the returned list all come from
        // one read of the requests.
        var rows = ChatGptEditorialRequestService.List(
            McpBridgeRuntime.RequireWorkspace().ProjectFile,
            includeCompleted: include_completed).ToList();
        // Priority matching ignores case, and rows whose priority is neither "now" nor "later"
        // (null included) count only toward Count. For example, priorities now, LATER and null
        // give Count 3, NowCount 1 and LaterCount 1.
        return new EditorialRequestListResult
        {
            Count = rows.Count,
            NowCount = rows.Count(x => string.Equals(x.Priority, "now", StringComparison.OrdinalIgnoreCase)),
            LaterCount = rows.Count(x => string.Equals(x.Priority, "later", StringComparison.OrdinalIgnoreCase)),
            Requests = rows
        };
    }

    [McpServerTool(
        Name = "claim_editorial_request",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Marks one Review-web editorial request in_progress before ChatGPT begins acting on it. This is status/coordination only; it does not edit the project.")]
    public static ChatGptEditorialRequest ClaimEditorialRequest(
        [Description("Request ID from get_pending_editorial_requests.")] string request_id,
        [Description("Optional short status shown back in the Review website.")] string message = "")
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        // The id is matched case-insensitively against every request of the current project,
        // completed ones included, and the stored Id's spelling is then passed on. An id from
        // another project or an unknown id raises KeyNotFoundException before any status change.
        var resolvedId = ChatGptEditorialRequestService.List(ws.ProjectFile, includeCompleted: true)
            .FirstOrDefault(x => string.Equals(x.Id, request_id, StringComparison.OrdinalIgnoreCase))
            ?.Id ?? throw new KeyNotFoundException($"Editorial request '{request_id}' is not part of the current project.");
        // The claim itself is made by the service using the resolved id; the message may be empty,
        // since it defaults to "".
        var request = ChatGptEditorialRequestService.Claim(resolvedId, message);
        // Publishing is tagged with the project file so the activity line is attributed to this
        // project.
        McpActivityRelay.Publish($"[ChatGPT] Editorial request in progress: {request.Id} • {request.Instruction}", "mcp.activity", ws.ProjectFile);
        return request;
    }

    [McpServerTool(
        Name = "update_editorial_request_progress",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Updates the visible progress message for an in-progress Review-web editorial request without completing it.")]
    public static ChatGptEditorialRequest UpdateEditorialRequestProgress(
        [Description("Request ID from get_pending_editorial_requests.")] string request_id,
        [Description("Concise current work/progress message shown in the Review website.")] string message)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        // Same project-scoped id resolution as the claim tool, so progress is never written to a
        // request outside the current project.
        var resolvedId = ChatGptEditorialRequestService.List(ws.ProjectFile, includeCompleted: true)
            .FirstOrDefault(x => string.Equals(x.Id, request_id, StringComparison.OrdinalIgnoreCase))
            ?.Id ?? throw new KeyNotFoundException($"Editorial request '{request_id}' is not part of the current project.");
        var request = ChatGptEditorialRequestService.Progress(resolvedId, message);
        McpActivityRelay.Publish($"[ChatGPT] Editorial request update: {request.Id} • {request.Message}", "mcp.activity", ws.ProjectFile);
        return request;
    }

    [McpServerTool(
        Name = "complete_editorial_request",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Finishes one Review-web editorial request after acting on it. status must be completed, failed, or cancelled. The result/message is immediately visible in the Review website.")]
    public static ChatGptEditorialRequest CompleteEditorialRequest(
        [Description("Request ID from get_pending_editorial_requests.")] string request_id,
        [Description("completed, failed, or cancelled.")] string status,
        [Description("Short result or failure explanation shown in the Review website.")] string message = "")
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        // Same lookup again; the status string is passed to Complete unvalidated here, so checking
        // for completed, failed or cancelled happens in the service.
        var resolvedId = ChatGptEditorialRequestService.List(ws.ProjectFile, includeCompleted: true)
            .FirstOrDefault(x => string.Equals(x.Id, request_id, StringComparison.OrdinalIgnoreCase))
            ?.Id ?? throw new KeyNotFoundException($"Editorial request '{request_id}' is not part of the current project.");
        var request = ChatGptEditorialRequestService.Complete(resolvedId, status, message);
        // The published line embeds the status returned by the service, which is what the Review
        // website is meant to show.
        McpActivityRelay.Publish($"[ChatGPT] Editorial request {request.Status}: {request.Id} • {request.Message}", "mcp.activity", ws.ProjectFile);
        return request;
    }

    [McpServerTool(
        Name = "get_job_status",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Polls a background Video Studio job. Returns structured stage, measurable progress/item counts, elapsed time and ETA with confidence when available.")]
    public static BridgeJobSnapshot GetJobStatus(
        [Description("job_id returned by a start_* tool.")] string job_id)
        => BridgeJobManager.Get(job_id);

    /// <summary>
    /// limit is handed to the manager as is; the 1-100 range in the description is not enforced in
    /// this method.
    /// </summary>
    [McpServerTool(
        Name = "get_active_operations",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Lists current WELTETEC background operations using the shared FT progress contract. Percentage/ETA are returned only when measurable; ETA confidence is high/medium/low/unavailable.")]
    public static IReadOnlyList<BridgeJobSnapshot> GetActiveOperations(
        [Description("Maximum active operations to return, 1-100.")] int limit = 20)
        => BridgeJobManager.Active(limit);

    /// <summary>
    /// Performs exactly the same lookup as get_job_status: an operation id and a job id share one
    /// namespace in BridgeJobManager.
    /// </summary>
    [McpServerTool(
        Name = "get_operation_progress",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Returns structured progress for one WELTETEC operation. operation_id is the same value as job_id for existing start_* jobs.")]
    public static BridgeJobSnapshot GetOperationProgress(
        [Description("operation_id returned by get_active_operations or an existing job_id.")] string operation_id)
        => BridgeJobManager.Get(operation_id);

    [McpServerTool(
        Name = "cancel_job",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Requests cancellation of a Video Studio background job.")]
    public static BridgeJobSnapshot CancelJob(
        [Description("job_id returned by a start_* tool.")] string job_id)
        => BridgeJobManager.Cancel(job_id);

    /// <summary>
    /// Shared by the build tools. The job name is "build_" plus the enum name, for example
    /// "build_Preview". The steps run in a fixed order: load and check the project, apply strict QA
    /// gating if enabled, render, re-verify and repair previews, then publish the output path.
    /// </summary>
    private static BridgeJobSnapshot StartBuild(BuildQuality quality, AiUpscaleProfile aiProfile = AiUpscaleProfile.General)
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("build_" + quality, async ct =>
        {
            var ws = new Workspace(projectPath);
            var document = ProjectDocument.Load(projectPath);
            // Semantic or director projects carry no render project, so this check must come
            // before document.RenderProject is used below.
            if (document.Kind != ProjectRecipeKind.RenderReady)
                throw new InvalidOperationException("The current project is semantic/director, not render-ready. Resolve scene analysis and write/load a format-2 project first.");
            var tools = new ToolLocator();
            var project = document.RenderProject;
            StrictVisualQaService? strictQa = null;
            if (project.StrictVisualQa)
            {
                strictQa = new StrictVisualQaService(ws, tools, McpBridgeRuntime.Log,
                    (detail, fraction) => BridgeJobManager.ReportProgress("Strict Visual QA", detail, fraction));
                // A positive count means contracts changed in memory, so the project is saved to
                // disk before rendering and the file and the build stay in step.
                if (strictQa.RefreshStrictContracts(project) > 0)
                    FcJson.Save(projectPath, project);
                // Previews are allowed to proceed and fix issues automatically; every other
                // quality takes the blocker path in the else branch.
                if (quality is BuildQuality.Preview or BuildQuality.PortraitPreview)
                {
                    // A segment needs work when it has a visual contract that is not B-roll and is
                    // still unproven. Evidence segments need a verified ActionLock, and a missing
                    // ActionLock counts as unverified. Other segments need an EditorialAutoMatch
                    // whose status is not review, unresolved or failed.
                    if (project.Timeline.Any(x =>
                        x.VisualContract != null &&
                        !VisualRolePolicy.IsBroll(x.VisualContract) &&
                        (VisualRolePolicy.IsEvidence(x.VisualContract)
                            ? x.ActionLock?.Verified != true
                            : x.EditorialAutoMatch == null || x.EditorialAutoMatch.Status is "review" or "unresolved" or "failed")))
                    {
                        // Backups are taken only when auto-matching is about to change the
                        // project, so a clean preview build leaves no backup behind.
                        Directory.CreateDirectory(ws.BackupsDir);
                        var baseName = Path.GetFileNameWithoutExtension(projectPath);
                        // The timestamp uses local time to the second with overwrite enabled, so
                        // two backups in the same second replace one another; the extension comes
                        // from the project file's own type.
                        var backup = Path.Combine(ws.BackupsDir,
                            $"{baseName}_BEFORE_STRICT_VISUAL_QA_{DateTime.Now:yyyyMMdd_HHmmss}{ProjectFileTypes.BackupProjectExtension(projectPath)}");
                        File.Copy(projectPath, backup, overwrite: true);
                        McpActivityRelay.Publish(
                            "[ChatGPT] Strict Visual QA: resolving demonstrable narration claims with local candidate pixel checks before Preview.",
                            "mcp.activity", projectPath);
                        // Auto-matching runs on the in-memory project before the first render, so
                        // the preview reflects its result.
                        await new EditorialAutoMatchService(ws, tools, McpBridgeRuntime.Log,
                            (detail, fraction) => BridgeJobManager.ReportProgress("Strict Visual QA", detail, fraction))
                            .RunAsync(project, ct)
                            .ConfigureAwait(false);
                    }
                }
                else
                {
                    // Final-quality builds never auto-repair; any blocker aborts the job, and the
                    // message lists at most the first 12 blockers.
                    var blockers = await strictQa.GetFinalBlockersAsync(project, ct).ConfigureAwait(false);
                    if (blockers.Count > 0)
                        throw new InvalidOperationException(
                            $"Strict Visual QA is enabled and final build is blocked by {blockers.Count} visual proof issue(s). " +
                            "Build Preview first so WELTETEC can run rendered-pixel QA, then fix/review any remaining exceptions.\n" +
                            string.Join("\n", blockers.Take(12)));
                }
            }
            var renderer = new RendererService(ws, tools, McpBridgeRuntime.Log);
            // Progress<T> callbacks translate renderer progress into the job's shared progress
            // report and fire each time the renderer reports.
            var progress = new Progress<RenderBuildProgress>(p =>
            {
                // With a segment count of 0 or less the detail is empty. Otherwise, segment 3 of 8
                // named Intro at 42.5 percent reads "Segment 3/8: Intro • 42.5%", and a whole 42
                // shows as "42%" because of the 0.# format.
                var segment = p.SegmentCount <= 0
                    ? ""
                    : $"Segment {p.SegmentIndex}/{p.SegmentCount}" +
                      (string.IsNullOrWhiteSpace(p.SegmentName) ? "" : $": {p.SegmentName}") +
                      (p.SegmentPercent is double segmentPercent ? $" • {segmentPercent:0.#}%" : "");
                // OverallPercent is scaled to a 0-1 fraction and clamped, so 45 becomes 0.45 and
                // 130 becomes 1. SegmentIndex is treated as 1-based: segment 3 of 8 reports 2
                // completed items out of 8, and a count of 0 or less reports no item counts at
                // all.
                BridgeJobManager.ReportProgress(
                    p.Stage,
                    segment,
                    Math.Clamp(p.OverallPercent / 100d, 0, 1),
                    currentItem: p.SegmentName ?? "",
                    completedItems: p.SegmentCount <= 0 ? null : Math.Max(0, p.SegmentIndex - 1),
                    totalItems: p.SegmentCount <= 0 ? null : p.SegmentCount);
            });
            // LoadState is read afresh for each render, including the repair renders below.
            var output = await renderer.BuildAsync(project, ws.LoadState(), quality, ct, aiProfile, progress).ConfigureAwait(false);
            // `is` binds tighter than &&, so this reads as strictQa present and a preview-quality
            // build; final builds skipped rendered checks because they were already gated by
            // blockers before rendering.
            if (strictQa != null && quality is BuildQuality.Preview or BuildQuality.PortraitPreview)
            {
                var qaResult = await strictQa.VerifyRenderedAsync(project, output, ct).ConfigureAwait(false);
                // At most two repair passes, so a preview can be rendered up to three times in
                // total.
                const int maximumAutomaticStrictRepairPasses = 2;
                for (var repairPass = 1; repairPass <= maximumAutomaticStrictRepairPasses && !qaResult.AllPassed; repairPass++)
                {
                    // Only failures that were actually checked (Available) and that come from a
                    // real segment trigger repair. A failing whole-video people scan or rows that
                    // were unavailable cannot be fixed by auto-matching, so they end the loop.
                    var hasExplicitVisualEvidenceFailure = qaResult.Rows.Any(x =>
                        !x.Passed && x.Available &&
                        !x.SegmentId.Equals("__whole_video_people__", StringComparison.OrdinalIgnoreCase));
                    if (!hasExplicitVisualEvidenceFailure)
                        break;
                    McpActivityRelay.Publish(
                        $"[ChatGPT] Strict Visual QA automatic repair pass {repairPass}/{maximumAutomaticStrictRepairPasses}.",
                        "mcp.activity", projectPath);
                    await new EditorialAutoMatchService(ws, tools, McpBridgeRuntime.Log,
                        (detail, fraction) => BridgeJobManager.ReportProgress("Strict Visual QA repair", detail, fraction))
                        .RunAsync(project, ct).ConfigureAwait(false);
                    // The repaired project is re-rendered with the same quality, AI profile and
                    // progress reporter, then verified again, and the loop condition is checked
                    // with the new result.
                    output = await renderer.BuildAsync(project, ws.LoadState(), quality, ct, aiProfile, progress).ConfigureAwait(false);
                    qaResult = await strictQa.VerifyRenderedAsync(project, output, ct).ConfigureAwait(false);
                }
                // The outcome is only reported here; a preview that still fails QA keeps its
                // output and returns normally, while the failure message states that final-quality
                // builds stay blocked.
                McpActivityRelay.Publish(
                    qaResult.AllPassed
                        ? $"[ChatGPT] Strict Visual QA passed {qaResult.Passed}/{qaResult.Checked} checks, including the whole-video real-person/facecam scan."
                        : $"[ChatGPT] Strict Visual QA: {qaResult.Failed} rendered check(s) failed and {qaResult.Unavailable} were unavailable after automatic repair attempts. Final-quality builds remain blocked. Report: {qaResult.ReportFile}",
                    "mcp.activity", projectPath);
                // Raised after QA because contract refreshes and repair passes may have changed
                // project content.
                BridgeSharedState.NotifyProjectContentChanged(projectPath);
            }
            // PortraitPreview and any other unlisted quality fall through to the generic "Build
            // output" label.
            var kindLabel = quality switch
            {
                BuildQuality.Preview => "Preview file",
                BuildQuality.FullHD => "1080p build",
                BuildQuality.UltraHD => "4K build",
                BuildQuality.UltraHDAI => "AI 4K build",
                _ => "Build output"
            };
            McpActivityRelay.Publish($"[ChatGPT] {kindLabel}: {output}", "mcp.activity", projectPath);
            // Narration artifact paths are published after the build output line, so they follow
            // it in the activity stream.
            PublishNarrationArtifactPaths(ws, document.RenderProject);
            return output;
        });
    }

    /// <summary>
    /// Keys compare ordinally, so they are case-sensitive. Values are Lazy, so when two threads
    /// race through GetOrAdd only the Lazy whose Value is read builds a runtime service, and at
    /// most one is created per key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<ChatterboxRuntimeService>> NarrationRuntimes =
        new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, Lazy<QwenRuntimeService>> QwenNarrationRuntimes =
        new(StringComparer.Ordinal);
    private static readonly object VisibleProjectWindowAllocationGate = new();

    /// <summary>
    /// Text extensions are matched ignoring case, so ".SRT" and ".Json" count the same as their
    /// lowercase forms.
    /// </summary>
    private static readonly HashSet<string> McpReadableTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".srt", ".vtt", ".md", ".txt", ".json", ".csv", ".log", ".ftproject", ".fcproject", ".ftrevision", ".fcrevision"
    };

    /// <summary>
    /// Audio extensions follow the same case-insensitive rule as the text set.
    /// </summary>
    private static readonly HashSet<string> McpReadableAudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wma", ".webm", ".mka"
    };

    /// <summary>
    /// Null or blank values are ignored. Others are resolved against the workspace and then
    /// normalized with GetFullPath, so relative and absolute spellings of one file reach the
    /// allowed set in the same form.
    /// </summary>
    private static void AddAllowedCandidate(string? value, McpReadArtifactSet state)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        // Any resolution or normalization exception is swallowed, so a value that cannot be turned
        // into a path is simply not allowed, and the caller's loop over candidates keeps going.
        try
        {
            state.Allowed.Add(Path.GetFullPath(state.Workspace.Resolve(value)));
        }
        catch
        {
        }
    }

}
