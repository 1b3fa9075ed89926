/*
 * Exposes the editorial and production-review operations of the active render-ready project as MCP
 * server tools: a capability check, a combined alignment gate, auto-matching, the reasoning trail,
 * proof-frame extraction, action and word verification, rendered-preview frames, clips and reels,
 * and shell-open helpers. Each tool resolves the active workspace through
 * McpBridgeRuntime.RequireWorkspace and reloads the project from disk. Most tools then hand the
 * work to a review, renderer or editorial service. Tools that change a segment first let
 * EditorialDirectorService mutate the loaded timeline item, then persist through
 * SaveEditorialProject and return the path it gives back as BackupFile. Long-running work goes
 * through BridgeJobManager.Start, which returns a snapshot at once; callers poll for the JSON
 * string the job returns.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Unlike the other tools here, this one does not throw when the project is not render-ready.
    /// It returns a result whose Blockers list explains why production cannot start.
    /// </summary>
    [McpServerTool(Name = "get_production_capability_check", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Fast production sanity check to run BEFORE editing. Confirms the project, render, narration, forced-alignment and encoded-preview review paths are actually available so missing core capability is discovered immediately, not halfway through production.")]
    public static ProductionCapabilityCheckResult GetProductionCapabilityCheck()
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        ProjectDocument doc = ProjectDocument.Load(ws.ProjectFile);
        // A missing RenderProject is treated the same as a wrong Kind, so the review service below
        // always receives a non-null project.
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
        {
            return new ProductionCapabilityCheckResult { ReadyToStartProduction = false, RenderReadyProject = false, Blockers = ["The active project is not render-ready."] };
        }
        // All real capability probing (render, narration, forced alignment, preview review) is
        // done by ProductionReviewService.CapabilityCheck with a fresh ToolLocator.
        return new ProductionReviewService(ws, new ToolLocator(), McpBridgeRuntime.Log)
            .CapabilityCheck(doc.RenderProject);
    }

    /// <summary>
    /// Computes seven blocking counts and reports ready only when all are zero. Warnings, including
    /// visual-duplicate warnings, are counted and listed but never block. ReadyForUpload is set to
    /// the same value as ReadyForUserPreview, so both gates pass or fail together.
    /// </summary>
    [McpServerTool(Name = "get_alignment_readiness", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Final MCP alignment gate. Combines technical render readiness, narration Visual-Contract coverage, source/layout constraints, literal evidence/action/audio-sync state, actual rendered semantic verification and optional visual-duplicate checks. ChatGPT should NOT present a preview as 'ready' until ReadyForUserPreview=true, and should not call it upload-ready until ReadyForUpload=true.")]
    public static McpAlignmentReadinessResult GetAlignmentReadiness(
        [Description("Also run slower perceptual duplicate analysis.")] bool include_visual_duplicate_check = true,
        [Description("Timeline separation window for duplicate review, 10-300 seconds.")] double duplicate_window_seconds = 90.0)
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        ProjectDocument doc = ProjectDocument.Load(ws.ProjectFile);
        // This gate throws on a non-render-ready project instead of returning a not-ready result,
        // so callers see an error rather than a false verdict.
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null) throw new InvalidOperationException("Alignment readiness requires a render-ready project.");
        FcProject project = doc.RenderProject;
        FcProjectState state = ws.LoadState();
        ToolLocator tools = new();
        // Preflight runs with exactQualityRequested false and returns plain strings. Only lines
        // that start with "ERROR:" (any case) count as technical errors. Other lines are still
        // copied into the issue list below.
        IReadOnlyList<string> technical = new RendererService(ws, tools, McpBridgeRuntime.Log).Preflight(project, state, exactQualityRequested: false);
        int technicalErrors = technical.Count(x => x.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
        // The async analysis is awaited synchronously with GetAwaiter().GetResult(), which blocks
        // the tool call until it finishes. Both the duplicate switch and the window are passed
        // through exactly as the caller gave them.
        var editorial = new EditorialVerificationService(ws, tools, McpBridgeRuntime.Log)
            .AnalyzeAsync(project, state, include_visual_duplicate_check, CancellationToken.None, duplicate_window_seconds)
            .GetAwaiter().GetResult();
        // A cue with an empty Contracts list counts as missing a Visual Contract, and any such cue
        // blocks readiness.
        var cues = new McpAlignmentReviewService(ws, tools, McpBridgeRuntime.Log).BuildCues(project);
        int missingContract = cues.Count(x => x.Contracts.Count == 0);
        int pendingRenderedReview = 0;
        // This may be null when nothing has been rendered yet. It is passed as is to every
        // IsCurrent check below, so verifications are judged against this single newest preview.
        string? latestPreview = new EditorialDirectorService(ws, tools, McpBridgeRuntime.Log).FindLatestPreview();
        // Only items and panels whose Visual Contract asks for semantic review are checked. Each
        // one whose rendered verification is not current for the latest preview adds one pending
        // review, so an item with two flagged panels can add three.
        foreach (FcTimelineItem item in project.Timeline)
        {
            if ((item.VisualContract?.SemanticReviewRequired ?? false) &&
                !RenderedVerificationIntegrity.IsCurrent(item.RenderedVerification, item, latestPreview))
                pendingRenderedReview++;
            if (item.PanelLayout != null)
                for (int pi = 0; pi < item.PanelLayout.Panels.Count; pi++)
                {
                    // Panels are checked with their index pi as well as the owning item, so a
                    // panel's verification is tied to its position in the layout.
                    FcPanelSource panel = item.PanelLayout.Panels[pi];
                    if ((panel.VisualContract?.SemanticReviewRequired ?? false) &&
                        !RenderedVerificationIntegrity.IsCurrent(panel.RenderedVerification, item, panel, pi, latestPreview))
                        pendingRenderedReview++;
                }
        }
        // Severity must equal "ERROR" or "WARNING" exactly, ignoring case. Other severities still
        // reach the issue list but are not counted.
        int editorialErrors = editorial.Issues.Count(x => x.Severity.Equals("ERROR", StringComparison.OrdinalIgnoreCase));
        int editorialWarnings = editorial.Issues.Count(x => x.Severity.Equals("WARNING", StringComparison.OrdinalIgnoreCase));
        // Duplicate warnings are the subset of warnings whose Area mentions "duplicate" or
        // "reuse". They are reported only and do not affect the ready flag.
        int duplicateWarnings = editorial.Issues.Count(x => x.Severity.Equals("WARNING", StringComparison.OrdinalIgnoreCase) &&
            (x.Area.Contains("duplicate", StringComparison.OrdinalIgnoreCase) || x.Area.Contains("reuse", StringComparison.OrdinalIgnoreCase)));
        // Each pending count is the number of literal action contracts minus the verified count,
        // floored at zero. With 5 contracts and 3 verified evidence items, 2 are pending; with 6
        // verified, the result is 0 rather than -1.
        int missingEvidence = Math.Max(0, editorial.LiteralActionContractCount - editorial.VerifiedEvidenceCount);
        int missingAction = Math.Max(0, editorial.LiteralActionContractCount - editorial.VerifiedActionCount);
        int missingSync = Math.Max(0, editorial.LiteralActionContractCount - editorial.AudioAlignedCount);
        List<string> issues = new();
        issues.AddRange(technical);
        // Editorial issues are flattened to "SEVERITY: EDITORIAL/Area: Message", with "
        // [segmentId]" added only when the issue has a non-blank segment ID. Technical lines come
        // first in the list.
        issues.AddRange(editorial.Issues.Select(x => $"{x.Severity}: EDITORIAL/{x.Area}: {x.Message}" + (string.IsNullOrWhiteSpace(x.SegmentId) ? "" : $" [{x.SegmentId}]")));
        bool ready = technicalErrors == 0 && editorialErrors == 0 && missingContract == 0 && pendingRenderedReview == 0 &&
            missingEvidence == 0 && missingAction == 0 && missingSync == 0;
        // The advice follows a fixed priority. Missing contracts are reported first, then pending
        // rendered reviews, then a generic instruction that covers technical errors and missing
        // evidence, action or sync proof.
        string next = ready
            ? "Alignment gate passed. Run Presentation Review/narration QA and only then expose the preview to the user."
            : missingContract > 0
                ? "Generate/apply Visual Contracts for every narration cue."
                : pendingRenderedReview > 0
                    ? "Build Preview, inspect get_rendered_alignment_sheet for every cue page, fix mismatches, then verify_rendered_alignment_batch."
                    : "Resolve the listed technical/editorial proof errors, rebuild the preview and re-run this gate.";
        return new McpAlignmentReadinessResult
        {
            ReadyForUserPreview = ready,
            ReadyForUpload = ready,
            TechnicalPreflightPassed = technicalErrors == 0,
            TechnicalErrorCount = technicalErrors,
            EditorialErrorCount = editorialErrors,
            EditorialWarningCount = editorialWarnings,
            NarrationCueCount = cues.Count,
            MissingContractCueCount = missingContract,
            PendingRenderedSemanticReviewCount = pendingRenderedReview,
            PendingHardEvidenceCount = missingEvidence,
            PendingLiteralActionCount = missingAction,
            PendingAudioSyncCount = missingSync,
            VisualDuplicateWarningCount = duplicateWarnings,
            Issues = issues.Take(250).ToList(),
            NextStep = next
        };
    }

    /// <summary>
    /// Only the project path is read on the calling thread. The job body rebuilds its own Workspace
    /// and reloads the document from that path, so it works on the file as it stands when the job
    /// runs.
    /// </summary>
    [McpServerTool(Name = "start_editorial_auto_match", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true),
     Description("Runs WELTETEC Editorial Auto-Match as a background bridge job against the current render-ready project. It ranks Scene Analysis candidates, performs temporal checks, records candidate/rejection reasoning and saves accepted/review states with a safety backup. Poll get_job_status.")]
    public static BridgeJobSnapshot StartEditorialAutoMatch()
    {
        string projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("editorial_auto_match", async ct =>
        {
            Workspace ws = new(projectPath);
            ProjectDocument doc = ProjectDocument.Load(projectPath);
            if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject is null) throw new InvalidOperationException("Editorial Auto-Match requires a render-ready project.");
            // The backup is written before the service runs, so the project can be restored
            // whatever the match changes. The stamp uses local time to the second, and the
            // overwrite flag means two runs in the same second share one backup file.
            Directory.CreateDirectory(ws.BackupsDir);
            string backup = Path.Combine(ws.BackupsDir, $"{Path.GetFileNameWithoutExtension(projectPath)}_BEFORE_EDITORIAL_AUTO_MATCH_{DateTime.Now:yyyyMMdd_HHmmss}{ProjectFileTypes.BackupProjectExtension(projectPath)}");
            File.Copy(projectPath, backup, true);
            // Service progress, given as a detail text and a fraction, is forwarded to the job
            // manager under the "Editorial Auto-Match" label for get_job_status polling.
            EditorialAutoMatchService service = new(ws, new ToolLocator(), McpBridgeRuntime.Log, (detail, fraction) => BridgeJobManager.ReportProgress("Editorial Auto-Match", detail, fraction));
            var result = await service.RunAsync(doc.RenderProject, ct).ConfigureAwait(false);
            // The change notification and activity message are sent after every completed run,
            // whether or not result.ProjectChanged is true.
            BridgeSharedState.NotifyProjectContentChanged(projectPath);
            McpActivityRelay.Publish($"[ChatGPT] Editorial Auto-Match: {result.AutomaticallyAccepted}/{result.TotalContracts} verified; {result.NeedsReview} review; {result.Unresolved} unresolved. Report: {result.ReportFile}", "mcp.activity", projectPath);
            // The job's result is this JSON string, serialized with FcJson.Options. It carries the
            // match totals together with the backup path written above.
            return JsonSerializer.Serialize(new { reportFile = result.ReportFile, totalContracts = result.TotalContracts, automaticallyAccepted = result.AutomaticallyAccepted, verifiedFromActionLibrary = result.VerifiedFromActionLibrary, needsReview = result.NeedsReview, unresolved = result.Unresolved, projectChanged = result.ProjectChanged, backupFile = backup }, FcJson.Options);
        });
    }

    /// <summary>
    /// A null trail is read as empty. The segment filter ignores case, and a blank segment_id
    /// returns events for all segments.
    /// </summary>
    [McpServerTool(Name = "get_editorial_reasoning", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true),
     Description("Returns the durable editorial reasoning trail: rejected/verified candidates, literal action proof, narration alignment and rendered-result verification. Use segment_id to inspect one row's reasoning rather than inferring it from raw metadata.")]
    public static List<FcEditorialReasoningEvent> GetEditorialReasoning([Description("Optional segment ID.")] string segment_id = "", [Description("Newest events to return, 1-500.")] int max_results = 100)
    {
        ProjectDocument doc = ProjectDocument.Load(McpBridgeRuntime.RequireWorkspace().ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject is null) throw new InvalidOperationException("Editorial reasoning requires a render-ready project.");
        IEnumerable<FcEditorialReasoningEvent> events = doc.RenderProject.EditorialReasoningTrail ?? [];
        if (!string.IsNullOrWhiteSpace(segment_id)) events = events.Where(x => string.Equals(x.SegmentId, segment_id, StringComparison.OrdinalIgnoreCase));
        // Reverse makes the last-stored events come first, and the count is clamped, so 0 becomes
        // 1 and 1000 becomes 500.
        return events.Reverse().Take(Math.Clamp(max_results, 1, 500)).ToList();
    }

    [McpServerTool(Name = "editorial_get_frames", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false),
     Description("Returns ACTUAL Before / ACTION / After source frames for one literal action as MCP image blocks. Uses a verified Action Lock when present, otherwise a legacy Evidence Lock action frame or an explicit canonical original timestamp. Labels show BOTH local and original time.")]
    public static ContentBlock[] EditorialGetFrames([Description("Timeline segment ID.")] string segment_id, [Description("Optional canonical original action time. Negative uses the segment Action Lock / legacy Evidence Lock.")] double original_action_time = -1.0, [Description("Seconds before action, 0.05-5.")] double before_seconds = 1.0, [Description("Seconds after action, 0.05-5.")] double after_seconds = 1.0)
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        var (project, item) = RequireEditorialSegment(ws, segment_id);
        // Proof frames come from the segment's source media, so a segment with no SourceId is
        // rejected before any time arithmetic.
        if (string.IsNullOrWhiteSpace(item.SourceId)) throw new InvalidOperationException("Editorial proof frames require a video source.");
        SourceTimeService.SourceRange range = SourceTimeService.ResolveTimelineRange(project, item);
        // The action time is chosen in this order: an explicit argument of zero or more, then the
        // Action Lock's original frame, then the legacy Evidence Lock frame. If none exists, the
        // call throws. Passing 0 counts as explicit, and only negative values fall back.
        double actionOriginal = original_action_time >= 0 ? original_action_time : item.ActionLock?.OriginalActionFrame ?? item.EvidenceLock?.ActionFrame
            ?? throw new InvalidOperationException("No literal action timestamp exists yet. Run a Fine Scan and supply original_action_time, or create an Action Lock first.");
        // Both windows are clamped, so 0 becomes 0.05 and 10 becomes 5.
        double beforeSec = Math.Clamp(before_seconds, 0.05, 5.0), afterSec = Math.Clamp(after_seconds, 0.05, 5.0);
        // When no explicit time is given, the Action Lock's stored before and after frames take
        // precedence over the windows. An explicit time ignores them, so they cannot contradict
        // the new action point. The result is kept inside the segment range: with action 12.0,
        // window 1.0 and range start 11.5, before becomes 11.5.
        double before = Math.Max(range.OriginalStart, (original_action_time >= 0 ? null : item.ActionLock?.OriginalBeforeFrame) ?? (actionOriginal - beforeSec));
        double after = Math.Min(range.OriginalEnd, (original_action_time >= 0 ? null : item.ActionLock?.OriginalAfterFrame) ?? (actionOriginal + afterSec));
        // All three original-source times are converted to the segment's local source time for
        // frame extraction. The labels below show both coordinate systems.
        double beforeLocal = SourceTimeService.OriginalToLocalOrThrow(project, item.SourceId, range.OriginalSourceId, before);
        double actionLocal = SourceTimeService.OriginalToLocalOrThrow(project, item.SourceId, range.OriginalSourceId, actionOriginal);
        double afterLocal = SourceTimeService.OriginalToLocalOrThrow(project, item.SourceId, range.OriginalSourceId, after);
        string media = ResolveSegmentMedia(ws, project, item);
        // Each frame gets its own name suffix (_before, _action, _after) so the three extractions
        // for one segment are stored separately.
        string beforePath = ExtractMcpFrame(ws, media, beforeLocal, segment_id + "_before");
        string actionPath = ExtractMcpFrame(ws, media, actionLocal, segment_id + "_action");
        string afterPath = ExtractMcpFrame(ws, media, afterLocal, segment_id + "_after");
        // Returns a text label followed by its JPEG image for each of the three moments. Each
        // image file is read fully into memory.
        return
        [
            new TextContentBlock { Text = $"{segment_id} BEFORE — Local {SourceTimeService.Format(beforeLocal)} | Original {SourceTimeService.Format(before)} ({range.OriginalSourceId})" },
            ImageContentBlock.FromBytes(File.ReadAllBytes(beforePath), "image/jpeg"),
            new TextContentBlock { Text = $"{segment_id} ACTION — Local {SourceTimeService.Format(actionLocal)} | Original {SourceTimeService.Format(actionOriginal)} ({range.OriginalSourceId})" },
            ImageContentBlock.FromBytes(File.ReadAllBytes(actionPath), "image/jpeg"),
            new TextContentBlock { Text = $"{segment_id} AFTER — Local {SourceTimeService.Format(afterLocal)} | Original {SourceTimeService.Format(after)} ({range.OriginalSourceId})" },
            ImageContentBlock.FromBytes(File.ReadAllBytes(afterPath), "image/jpeg")
        ];
    }

    [McpServerTool(Name = "editorial_verify_action", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true),
     Description("Creates/updates a LITERAL Action Lock after Before/ACTION/After frames have been inspected. The caller supplies the canonical ORIGINAL action timestamp; WELTETEC performs original↔local conversion itself and persists both coordinate systems. This never creates an Audio Sync Lock automatically.")]
    public static EditorialMutationResult EditorialVerifyAction([Description("Timeline segment ID.")] string segment_id, [Description("Exact canonical original-source action timestamp in seconds.")] double original_action_time, [Description("Literal visible transition, e.g. 'Alex kicks crate; boot contact then crate moves'.")] string description, [Description("human_verified, ai_verified, scene_inspected, or unverified.")] string verification_status = "human_verified", [Description("Proof window before the action, seconds.")] double before_seconds = 1.0, [Description("Proof window after the action, seconds.")] double after_seconds = 1.0)
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        var (project, item) = RequireEditorialSegment(ws, segment_id);
        EditorialDirectorService service = new(ws, new ToolLocator(), McpBridgeRuntime.Log);
        // The service builds the Action Lock from the original timestamp and mutates the loaded
        // item. Saving must come after this call, or the lock would not be persisted.
        FcActionLock action = service.VerifyAction(project, item, original_action_time, description, verification_status, before_seconds, after_seconds, "MCP literal-action review");
        // The save note records both the original and the local action frame, and states that the
        // Evidence Lock stays separate.
        string backup = SaveEditorialProject(ws, project, "editorial_action", $"Editorial {segment_id}: literal Action Lock {action.VerificationStatus} at original {SourceTimeService.Format(action.OriginalActionFrame)} / local {SourceTimeService.Format(action.LocalActionFrame)}. Evidence Lock remains a separate scene-level concept.");
        // State prefers the auto-match status and falls back to the new lock's verification
        // status. The returned ActionLock is the object the service returned.
        return new EditorialMutationResult { ProjectFile = ws.ProjectFile, SegmentId = segment_id, State = item.EditorialAutoMatch?.Status ?? action.VerificationStatus, Message = "Literal action proof saved. Audio alignment and rendered-result verification remain separate stages.", BackupFile = backup, EvidenceLock = item.EvidenceLock, ActionLock = action, SyncLock = item.SyncLock, RenderedVerification = item.RenderedVerification };
    }

    [McpServerTool(Name = "editorial_align_to_word", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true),
     Description("Aligns a verified literal Action Lock to a TRUE acoustically forced-aligned narration word. Run start_narration_forced_alignment first. WELTETEC—not MCP—does the local/original/source-speed arithmetic and stores the Sync Lock. apply=false returns/persists the calculation without moving the clip. SRT-interpolated or failed-cue fallback timing is rejected for strict Audio Sync.")]
    public static EditorialMutationResult EditorialAlignToWord([Description("Timeline segment ID.")] string segment_id, [Description("Narration word, e.g. Kick.")] string word, [Description("1-based occurrence when several identical words exist.")] int occurrence = 1, [Description("Apply the calculated timeline start immediately.")] bool apply = true)
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        var (project, item) = RequireEditorialSegment(ws, segment_id);
        EditorialDirectorService service = new(ws, new ToolLocator(), McpBridgeRuntime.Log);
        // The item's current TimelineStart is passed as the starting point. The service computes
        // the start needed to put the action on the word's onset and moves the clip only when
        // apply is true.
        EditorialAlignmentResult result = service.AlignActionToWord(project, item, word, occurrence, item.TimelineStart, apply, true);
        // The project is saved even when apply is false, so the calculated Sync Lock is persisted
        // without moving the clip. The note records the timing method of the matched word.
        string backup = SaveEditorialProject(ws, project, "editorial_sync", $"Editorial {segment_id}: {(apply ? "audio aligned" : "sync calculated")} — '{result.Word.Word}' onset {result.Word.StartSeconds:0.###}s, action local {result.ActionLocalTime:0.###}s / original {result.ActionOriginalTime:0.###}s, required clip start {result.RequiredTimelineStart:0.###}s. Timing method: {result.Word.AlignmentMethod}.");
        return new EditorialMutationResult { ProjectFile = ws.ProjectFile, SegmentId = segment_id, State = item.EditorialAutoMatch?.Status ?? "audio_aligned", Message = $"Action ↔ '{result.Word.Word}' Sync Lock saved. Required timeline start {result.RequiredTimelineStart:0.###}s (previous {result.PreviousTimelineStart:0.###}s).", BackupFile = backup, EvidenceLock = item.EvidenceLock, ActionLock = item.ActionLock, SyncLock = item.SyncLock, RenderedVerification = item.RenderedVerification };
    }

    [McpServerTool(Name = "get_preview_frame", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Returns the ACTUAL rendered frame from the newest project preview/final MP4 at a timeline timestamp. Use this to verify what the viewer really sees instead of trusting source metadata or timing maths.")]
    public static ContentBlock[] GetPreviewFrame([Description("Rendered timeline time in seconds.")] double time)
    {
        EditorialDirectorService service = new(McpBridgeRuntime.RequireWorkspace(), new ToolLocator(), McpBridgeRuntime.Log);
        // The latest preview is looked up first so the tool fails with a clear error when nothing
        // has been rendered. The path found here is used only for the label.
        string movie = service.FindLatestPreview() ?? throw new FileNotFoundException("No rendered MP4 exists under Output yet.");
        // The service extracts the frame itself from the time alone. The call is awaited
        // synchronously.
        string frame = service.ExtractPreviewFrameAsync(time, CancellationToken.None).GetAwaiter().GetResult();
        return [new TextContentBlock { Text = "Rendered preview frame @ " + SourceTimeService.Format(time) + " — " + movie }, ImageContentBlock.FromBytes(File.ReadAllBytes(frame), "image/jpeg")];
    }

    [McpServerTool(Name = "get_preview_clip", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("Creates a short ACTUAL rendered-result QA clip from the newest project preview/final MP4. The MP4 is stored under Output/EditorialQA so it can be opened immediately or surfaced by project-file integrations. Maximum 60 seconds.")]
    public static async Task<EditorialQaClipResult> GetPreviewClip([Description("Rendered timeline start in seconds.")] double start, [Description("Clip duration, 0.25-60 seconds.")] double duration = 4.0, [Description("Optional file label, e.g. F60_kick_bomb_sync.")] string label = "")
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        EditorialDirectorService service = new(ws, new ToolLocator(), McpBridgeRuntime.Log);
        // The label is passed through as given. The service decides the file name and returns the
        // MP4 path.
        string output = await service.ExtractPreviewClipAsync(start, duration, CancellationToken.None, label).ConfigureAwait(false);
        // The reported times are clamped here, independently of the service: a start of -2 is
        // reported as 0, and a duration of 90 as 60.
        return new EditorialQaClipResult { PreviewFile = output, RelativePath = ProjectRelative(ws, output), StartSeconds = Math.Max(0, start), DurationSeconds = Math.Clamp(duration, .25, 60) };
    }

    [McpServerTool(Name = "start_build_editorial_qa_reel", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("Builds a compact encoded Editorial QA Reel from the newest preview. By default it includes hard visual contracts, semantic/scene review exceptions, unresolved rows and literal actions lacking rendered proof. Supply comma-separated segment_ids to review an explicit set. Poll get_job_status for the output MP4 path.")]
    public static BridgeJobSnapshot StartBuildEditorialQaReel([Description("Optional comma-separated timeline IDs. Blank = automatically choose high-risk rows.")] string segment_ids = "", [Description("Context padding around each row, 0-4 seconds.")] double padding_seconds = 1.0)
    {
        string projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        // IDs are split and trimmed before the job starts, dropping empty entries, so "a, ,b"
        // becomes ["a","b"]. A null or blank argument gives an empty array.
        string[] ids = (segment_ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return BridgeJobManager.Start("editorial_qa_reel", async ct =>
        {
            Workspace ws = new(projectPath);
            ProjectDocument doc = ProjectDocument.Load(ws.ProjectFile);
            if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject is null) throw new InvalidOperationException("Editorial QA Reel requires a render-ready project.");
            // An empty ID list is passed as null, which tells the reel builder to choose rows
            // itself. The padding is passed through unclamped.
            string output = await new EditorialDirectorService(ws, new ToolLocator(), McpBridgeRuntime.Log).BuildEditorialQaReelAsync(doc.RenderProject, ids.Length == 0 ? null : ids, padding_seconds, ct).ConfigureAwait(false);
            // The job result echoes the parsed IDs and gives the reel path both as returned and
            // relative to the project.
            return JsonSerializer.Serialize(new { path = output, relativePath = ProjectRelative(ws, output), segmentIds = ids }, FcJson.Options);
        });
    }

    [McpServerTool(Name = "editorial_verify_rendered_result", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Marks one segment's ACTUAL rendered result verified after get_preview_frame/get_preview_clip inspection. This is distinct from source Evidence, literal Action and Audio Sync verification.")]
    public static EditorialMutationResult EditorialVerifyRenderedResult([Description("Timeline segment ID.")] string segment_id, [Description("Rendered timeline timestamp that was inspected.")] double timeline_time, [Description("What was visibly confirmed.")] string note = "")
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        var (project, item) = RequireEditorialSegment(ws, segment_id);
        EditorialDirectorService service = new(ws, new ToolLocator(), McpBridgeRuntime.Log);
        // The rendered verification is written onto the loaded item for the inspected timeline
        // time. The source, action and sync locks are left untouched.
        service.MarkRenderedVerified(project, item, timeline_time, note, "MCP rendered-result review");
        // The save note includes the caller's free-text note after the timestamp, so an empty note
        // leaves only the timestamp sentence.
        string backup = SaveEditorialProject(ws, project, "rendered_verify", $"Editorial {segment_id}: rendered result verified at {timeline_time:0.###}s. {note}");
        return new EditorialMutationResult { ProjectFile = ws.ProjectFile, SegmentId = segment_id, State = item.EditorialAutoMatch?.Status ?? "rendered_result_verified", Message = "Rendered-result verification saved separately from source/action/sync proof.", BackupFile = backup, EvidenceLock = item.EvidenceLock, ActionLock = item.ActionLock, SyncLock = item.SyncLock, RenderedVerification = item.RenderedVerification };
    }

    [McpServerTool(Name = "open_latest_preview", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = true, UseStructuredContent = true), Description("Opens the newest rendered project MP4 in the user's default video player.")]
    public static ProjectOpenResult OpenLatestPreview()
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        // Opening fails with FileNotFoundException when no rendered MP4 is found, rather than
        // opening nothing silently.
        string movie = new EditorialDirectorService(ws, new ToolLocator(), McpBridgeRuntime.Log).FindLatestPreview() ?? throw new FileNotFoundException("No rendered MP4 exists under Output yet.");
        EditorialDirectorService.OpenPath(movie);
        return new ProjectOpenResult { Kind = "preview", Path = movie, Message = "Opened latest rendered preview." };
    }

    [McpServerTool(Name = "open_output_folder", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = true, UseStructuredContent = true), Description("Opens the active project's Output folder.")]
    public static ProjectOpenResult OpenOutputFolder()
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        // CreateDirectory does nothing when the folder already exists, and it ensures a fresh
        // project still has an Output folder to open.
        Directory.CreateDirectory(ws.OutputDir);
        EditorialDirectorService.OpenPath(ws.OutputDir);
        return new ProjectOpenResult { Kind = "folder", Path = ws.OutputDir, Message = "Opened Output folder." };
    }

    [McpServerTool(Name = "open_project_folder", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = true, UseStructuredContent = true), Description("Opens the active .ftproject workspace folder.")]
    public static ProjectOpenResult OpenProjectFolder()
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        EditorialDirectorService.OpenPath(ws.Root);
        return new ProjectOpenResult { Kind = "folder", Path = ws.Root, Message = "Opened project folder." };
    }

    /// <summary>
    /// Uses the same segment lookup and media resolution as the proof-frame tool, so it opens the
    /// file those frames are extracted from.
    /// </summary>
    [McpServerTool(Name = "open_source_clip", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = true, UseStructuredContent = true), Description("Opens the local production source file currently used by one timeline segment.")]
    public static ProjectOpenResult OpenSourceClip([Description("Timeline segment ID.")] string segment_id)
    {
        Workspace ws = McpBridgeRuntime.RequireWorkspace();
        var (project, item) = RequireEditorialSegment(ws, segment_id);
        string path = ResolveSegmentMedia(ws, project, item);
        EditorialDirectorService.OpenPath(path);
        return new ProjectOpenResult { Kind = "source", Path = path, Message = $"Opened source media for {segment_id}." };
    }
}
