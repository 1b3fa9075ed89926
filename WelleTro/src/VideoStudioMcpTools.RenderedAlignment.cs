/*
 * These MCP tools review encoded preview frames against narration, apply chosen source footage,
 * record rendered verification, and report the current production phase. Each call resolves the
 * active workspace and loads the project document fresh from disk, so nothing is cached between
 * calls. Most tools then require a render-ready project and hand off to a review service. The
 * image tools get a JPEG path back from that service and return its bytes with guidance text. The
 * two mutating tools change Timeline segments and persist through SaveEditorialProject, returning
 * the backup path it produces.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Builds one narration alignment page, a single JPEG covering a run of cues. start_cue and
    /// max_cues go to the service unchanged, so any clamping of the range happens there.
    /// </summary>
    [McpServerTool(
        Name = "get_rendered_alignment_sheet",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false)]
    [Description("Returns ONE MCP image containing narration text, MUST SHOW/source constraints and 20/50/80% frames from the ACTUAL encoded Preview/Final for up to 8 narration cues. ChatGPT should inspect every page after every preview and must not tell the user the project is aligned/ready until all required semantic cues are visibly correct and verified.")]
    public static async Task<ContentBlock[]> GetRenderedAlignmentSheet(
        [Description("1-based narration cue to start from.")]
        int start_cue = 1,
        [Description("Cues on this page, 1-8.")]
        int max_cues = 6)
    {
        // Every tool repeats this sequence: resolve the workspace, reload the project file, and
        // reject anything that is not render-ready with a non-null RenderProject, which the
        // service calls below dereference.
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Rendered alignment review requires a render-ready project.");
        var review = new McpAlignmentReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        // The cue range and total come back from the service instead of echoing the arguments, so
        // the text below describes the page that was actually drawn.
        var (filePath, startCue, cueCount, totalSegments) = await review.CreateRenderedSheetAsync(doc.RenderProject, start_cue, max_cues, CancellationToken.None).ConfigureAwait(false);
        return new ContentBlock[]
        {
            new TextContentBlock
            {
                // The range end is inclusive, so startCue 3 with cueCount 6 reads "cues 3–8 of N".
                Text = $"Rendered alignment cues {startCue}–{startCue + cueCount - 1} of {totalSegments}. Inspect narration + MUST SHOW + actual frames and correct every mismatch before marking rendered alignment verified."
            },
            ImageContentBlock.FromBytes(File.ReadAllBytes(filePath), "image/jpeg")
        };
    }

    /// <summary>
    /// Builds a midpoint-frame contact sheet for an explicit list of segment IDs.
    /// </summary>
    [McpServerTool(
        Name = "get_rendered_segment_contact_sheet",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false)]
    [Description("Returns a compact low-bandwidth contact sheet of ACTUAL rendered midpoint frames for up to 25 Timeline segment IDs. This is intended for fast whole-video visual QA over MCP when the richer narration alignment sheets are too large. Segment IDs are comma-separated.")]
    public static async Task<ContentBlock[]> GetRenderedSegmentContactSheet(
        [Description("Comma-separated Timeline segment IDs, maximum 25.")]
        string segment_ids)
    {
        // Null becomes an empty string, and blank or whitespace-only entries are dropped after
        // trimming. For example, " seg_1, ,seg_2,,seg_3 " becomes [seg_1, seg_2, seg_3].
        // Duplicates are kept, and anything after the 25th ID is silently ignored instead of
        // rejected.
        var ids = (segment_ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(25)
            .ToArray();
        // This check runs after filtering, so an input made only of commas and spaces fails here.
        if (ids.Length == 0)
            throw new ArgumentException("segment_ids is required.");

        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Rendered segment review requires a render-ready project.");

        var review = new McpAlignmentReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        // The trimmed, capped ID list is passed on, and the same list is echoed in the text block
        // so the caller knows which IDs were actually drawn.
        var filePath = await review.CreateRenderedSegmentContactSheetAsync(doc.RenderProject, ids, CancellationToken.None).ConfigureAwait(false);
        return new ContentBlock[]
        {
            new TextContentBlock { Text = "Rendered midpoint contact sheet for: " + string.Join(", ", ids) + ". Inspect ACTUAL encoded frames; do not treat source metadata alone as proof." },
            ImageContentBlock.FromBytes(File.ReadAllBytes(filePath), "image/jpeg")
        };
    }

    /// <summary>
    /// Builds a 20/50/80% frame strip for one segment. The trimmed ID goes to the service, but the
    /// untrimmed ID appears in the returned text.
    /// </summary>
    [McpServerTool(
        Name = "get_rendered_segment_detail",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false)]
    [Description("Returns a compact low-bandwidth 20/50/80% ACTUAL rendered-frame strip for one Timeline segment, with its MUST SHOW intent. Use this for high-risk semantic claims such as a battle mechanic, menu, FMV, puzzle action or party-control demonstration.")]
    public static async Task<ContentBlock[]> GetRenderedSegmentDetail(
        [Description("Timeline segment ID.")]
        string segment_id)
    {
        // This is checked before the workspace is touched, so a missing ID fails without loading
        // the project.
        if (string.IsNullOrWhiteSpace(segment_id))
            throw new ArgumentException("segment_id is required.");

        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Rendered segment detail requires a render-ready project.");

        var review = new McpAlignmentReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        var filePath = await review.CreateRenderedSegmentDetailAsync(doc.RenderProject, segment_id.Trim(), CancellationToken.None).ConfigureAwait(false);
        return new ContentBlock[]
        {
            new TextContentBlock { Text = "ACTUAL rendered 20/50/80% detail for " + segment_id + ". Judge the visible mechanic/action against the segment Visual Contract before verifying it." },
            ImageContentBlock.FromBytes(File.ReadAllBytes(filePath), "image/jpeg")
        };
    }

    /// <summary>
    /// Runs synchronously, unlike the rendered-frame tools. It ranks candidates with
    /// EditorialSearch and draws their thumbnails into one sheet.
    /// </summary>
    [McpServerTool(
        Name = "get_alignment_candidate_sheet",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false)]
    [Description("Returns candidate thumbnails as ONE MCP image so ChatGPT can visually choose footage for a narration claim instead of trusting metadata scores. The segment's durable allowed/preferred/forbidden source constraints are preserved even when query refines the visual intent.")]
    public static ContentBlock[] GetAlignmentCandidateSheet(
        [Description("Timeline segment ID.")]
        string segment_id,
        [Description("Optional refined visual intent; blank uses the segment Visual Contract.")]
        string query = "",
        [Description("alternatives, earlier, or later.")]
        string mode = "alternatives",
        [Description("Candidates, 1-8.")]
        int max_results = 6)
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        // Takes the segment element of the returned pair; the project element is not needed here.
        var target = RequireEditorialSegment(workspace, segment_id).Item;
        var effectiveQuery = query;
        if (string.IsNullOrWhiteSpace(effectiveQuery))
        {
            // A blank query is only usable if the segment has a Visual Contract. Without one there
            // is nothing to derive a query from, so the call fails.
            var contract = target.VisualContract ?? throw new InvalidOperationException("This segment has no Visual Contract.");
            // Joins the non-blank contract fields with spaces so empty parts leave no gaps. For
            // example, context "boss arena", an empty action, target "sword" and MustShow [combo,
            // HUD] give "boss arena sword combo HUD". An empty MustShow joins to "" and is dropped
            // too.
            effectiveQuery = string.Join(" ", new[] { contract.RequiredContext, contract.RequiredAction, contract.ObjectTarget, string.Join(" ", contract.MustShow) }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            // When every structured field is blank, the raw narration text becomes the query.
            if (string.IsNullOrWhiteSpace(effectiveQuery))
                effectiveQuery = contract.NarrationText;
        }

        // max_results is clamped to 1–8, so 0 becomes 1 and 20 becomes 8. mode is passed through
        // without validation.
        var search = EditorialSearch(effectiveQuery, segment_id, mode, Math.Clamp(max_results, 1, 8));
        // An empty result is an error here, so no blank sheet image is ever produced.
        if (search.Candidates.Count == 0)
            throw new InvalidOperationException("No alignment candidate survived the current source/semantic constraints.");

        var review = new McpAlignmentReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        // The effective query, not the raw argument, is passed to the sheet so the image shows the
        // intent actually searched.
        var filePath = review.CreateCandidateSheet(segment_id, effectiveQuery, search.Candidates);
        // One line per candidate, numbered from 1 to match the sheet order. The "0.#" format
        // prints at most one decimal, so 12.34 shows as 12.3 and 12.0 as 12.
        var summary = string.Join(Environment.NewLine, search.Candidates.Select((c, i) =>
            $"#{i + 1} {c.SourceLabel} — Local {SourceTimeService.Format(c.SourceTimeSeconds)} | Original {SourceTimeService.Format(c.OriginalSourceTimeSeconds)} ({c.OriginalSourceId}) — score {c.Score:0.#}"));
        return new ContentBlock[]
        {
            new TextContentBlock
            {
                Text = "Visually inspect candidates for " + segment_id + ". Scores are metadata/ranking aids, NOT visual proof.\n" + summary
            },
            ImageContentBlock.FromBytes(File.ReadAllBytes(filePath), "image/jpeg")
        };
    }

    /// <summary>
    /// Reassigns one segment's source and start time, clears every proof tied to the old footage,
    /// and saves with a backup.
    /// </summary>
    [McpServerTool(
        Name = "apply_alignment_candidate",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Applies a visually selected source/time to one Timeline row and invalidates stale evidence/action/sync/rendered verification. WELTETEC refuses the mutation unless the caller explicitly confirms that ACTUAL candidate pixels were inspected (candidate sheet/source frames), because metadata scores/source labels are ranking hints only.")]
    public static McpAlignmentCandidateApplyResult ApplyAlignmentCandidate(
        [Description("Timeline segment ID.")] string segment_id,
        [Description("Chosen source ID from the candidate sheet.")] string source_id,
        [Description("Chosen local source timestamp in seconds.")] double source_time_seconds,
        [Description("Why the actual candidate pixels visibly match the narration. Required.")] string note = "",
        [Description("Must be true only after actual candidate pixels were inspected.")] bool visual_pixels_inspected = false)
    {
        // Both guards run before the workspace is resolved, so a refused call reads and writes
        // nothing.
        if (!visual_pixels_inspected)
            throw new InvalidOperationException("Candidate assignment requires actual pixel inspection first. Inspect get_alignment_candidate_sheet/editorial_get_frames, then call again with visual_pixels_inspected=true.");
        if (string.IsNullOrWhiteSpace(note))
            throw new ArgumentException("A concrete visual-review note is required so the selection is auditable.", nameof(note));

        var workspace = McpBridgeRuntime.RequireWorkspace();
        var (project, segment) = RequireEditorialSegment(workspace, segment_id);
        // The source lookup ignores case, but the segment stores source_id exactly as passed, not
        // the registered casing.
        if (!project.Sources.Any(x => string.Equals(x.Id, source_id, StringComparison.OrdinalIgnoreCase)))
            throw new KeyNotFoundException($"Source '{source_id}' is not registered in the current project.");

        segment.SourceId = source_id;
        // Negative timestamps are clamped to 0.
        segment.SourceStart = Math.Max(0, source_time_seconds);
        // Evidence, action, sync and rendered proofs, plus the auto-match, all describe the
        // previous footage. They are nulled so readiness checks cannot pass on stale evidence.
        segment.EvidenceLock = null;
        segment.ActionLock = null;
        segment.SyncLock = null;
        segment.RenderedVerification = null;
        segment.EditorialAutoMatch = null;
        // The history entry is best-effort. Any exception from creating or adding the decision is
        // swallowed and the assignment still saves.
        try
        {
            segment.EditorialCandidateHistory.Add(new EditorialCandidateDiscoveryService(workspace, McpBridgeRuntime.Log)
                .CreateCurrentDecision(project, segment, "used", string.IsNullOrWhiteSpace(note) ? "MCP visual candidate selection" : note));
        }
        catch
        {
            // Candidate review migration/logging is internal; never block a
            // visually validated manual assignment merely because telemetry
            // could not be written.
        }
        // The backup label includes the formatted new start time and the reviewer note, so the
        // saved change carries its justification.
        var backup = SaveEditorialProject(workspace, project, "alignment_candidate", $"Alignment {segment_id}: selected '{source_id}' @ {SourceTimeService.Format(segment.SourceStart)}. {note}");
        return new McpAlignmentCandidateApplyResult
        {
            ProjectFile = workspace.ProjectFile,
            SegmentId = segment.Id,
            SourceId = source_id,
            SourceTimeSeconds = segment.SourceStart,
            BackupFile = backup,
            Message = "Candidate applied. Stale evidence/action/audio-sync/rendered proof cleared; download/localize this range and verify the encoded result."
        };
    }

    /// <summary>
    /// Records rendered verification for whole segments or individual panels, then saves once at
    /// the end.
    /// </summary>
    [McpServerTool(
        Name = "verify_rendered_alignment_batch",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Batch-saves rendered-result verification ONLY after ChatGPT inspected the actual encoded frames/sheets. Input JSON object/array {segment_id,timeline_time,note}. This is the semantic proof gate that distinguishes 'same game/topic' from 'viewer actually sees what the narration says'.")]
    public static McpAlignmentVerificationBatchResult VerifyRenderedAlignmentBatch(
        [Description("JSON object or array of {segment_id,timeline_time,note}; maximum 100.")]
        string verifications_json)
    {
        // Empty input is rejected before parsing. Malformed JSON throws from Parse and never
        // reaches the project.
        if (string.IsNullOrWhiteSpace(verifications_json))
            throw new ArgumentException("verifications_json is required.");
        // The parsed document is disposed when the method returns, and every JsonElement used
        // below stays valid until then.
        using var json = JsonDocument.Parse(verifications_json);
        // A single object is wrapped as a one-item batch. A non-object root, such as a number, is
        // also wrapped and then fails at GetProperty.
        var items = json.RootElement.ValueKind == JsonValueKind.Array
            ? json.RootElement.EnumerateArray().ToArray()
            : new[] { json.RootElement };
        // An empty array and batches over 100 items are both refused before the project is loaded.
        if (items.Length == 0 || items.Length > 100)
            throw new ArgumentException("Provide 1-100 rendered verifications.");

        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Rendered alignment verification requires a render-ready project.");
        var project = doc.RenderProject;
        var director = new EditorialDirectorService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        var verified = new List<string>();
        // Items are processed in order with no rollback. SaveEditorialProject is reached only
        // after every item passes, so one bad item aborts the call before this method saves
        // anything.
        foreach (var item in items)
        {
            // segment_id and timeline_time are mandatory: GetProperty throws if either is missing.
            // A string such as "12.5" fails GetDouble, because only JSON numbers are accepted.
            // note is optional and defaults to empty.
            var segmentId = item.GetProperty("segment_id").GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(segmentId))
                throw new ArgumentException("segment_id is required for each verification.");
            var time = item.GetProperty("timeline_time").GetDouble();
            var note = item.TryGetProperty("note", out var n) ? n.GetString() ?? "" : "";

            // Panel rows take the form "parent/panelN". The last "/panel" match, compared
            // case-insensitively, splits the ID. "seg_073/panel4" gives parent "seg_073" and panel
            // text "4". An ID that begins with "/panel" has index 0 and is treated as a plain
            // segment.
            var panelIndex = segmentId.LastIndexOf("/panel", StringComparison.OrdinalIgnoreCase);
            var parentId = panelIndex > 0 ? segmentId[..panelIndex] : segmentId;
            // Only the parent ID is looked up in the Timeline, but the error message reports the
            // full ID as supplied.
            var segment = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, parentId, StringComparison.OrdinalIgnoreCase))
                          ?? throw new KeyNotFoundException($"Timeline segment '{segmentId}' was not found.");
            // Allows 0.1 s of slack on both sides. A segment starting at 10 s and lasting 5 s
            // accepts times from 9.9 to 15.1.
            if (time < segment.TimelineStart - .1 || time > segment.TimelineStart + segment.Duration + .1)
                throw new ArgumentOutOfRangeException(nameof(verifications_json), $"Verification time {time:0.###} is outside '{segmentId}' Timeline range.");
            if (panelIndex > 0)
            {
                // Panel numbers are 1-based and must fall within the segment's PanelLayout.
                // "panel0", "panelA", or any panel on a segment without a layout all fail. The
                // director receives the 0-based index, so panel 4 becomes 3.
                if (!int.TryParse(segmentId[(panelIndex + "/panel".Length)..], out var panel) || panel < 1 || segment.PanelLayout == null || panel > segment.PanelLayout.Panels.Count)
                    throw new KeyNotFoundException($"Timeline panel '{segmentId}' was not found.");
                director.MarkPanelRenderedVerified(project, segment, panel - 1, time, note, "MCP rendered alignment batch review");
                // The recorded ID uses the Timeline's own casing and the parsed number, so
                // "SEG_073/PANEL04" is reported as "seg_073/panel4" when the segment is stored
                // that way.
                verified.Add($"{segment.Id}/panel{panel}");
            }
            else
            {
                director.MarkRenderedVerified(project, segment, time, note, "MCP rendered alignment batch review");
                verified.Add(segment.Id);
            }
        }

        // The summary counts every processed item, so the same segment listed twice is counted
        // twice.
        var backup = SaveEditorialProject(workspace, project, "rendered_alignment_batch", $"Rendered semantic alignment verified for {verified.Count} Timeline row(s) after MCP image review.");
        return new McpAlignmentVerificationBatchResult
        {
            ProjectFile = workspace.ProjectFile,
            VerifiedCount = verified.Count,
            SegmentIds = verified,
            BackupFile = backup,
            Message = "Rendered semantic verification saved. Re-run alignment readiness; changed footage must be re-reviewed after any later source/timing edit."
        };
    }


    /// <summary>
    /// Walks the production gates in a fixed order and returns the first unmet one with its phase,
    /// progress percentage, next action and blockers. Later gates assume the earlier ones passed:
    /// the forced-alignment check, for example, only runs once narration is attached and the
    /// pronunciation regression passes.
    /// </summary>
    [McpServerTool(
        Name = "get_production_run_state",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Single production state-machine checkpoint. Reports the current phase, approximate completion and next action. Normal tool timeouts, failed candidates, download failures, render failures and QA retries are recovery events rather than user handoff points; ask the user only for a genuine user-only decision or missing input.")]
    public static ProductionRunStateResult GetProductionRunState()
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        // This is the only non-ready state that asks for user input, because no automatic step can
        // create a render-ready project.
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            return new ProductionRunStateResult { Phase = "capability", ApproximateProgressPercent = 0, RequiresUserInput = true, ShouldContinueAutomatically = false, NextAction = "Open or create a render-ready project.", Blockers = new List<string> { "Active project is not render-ready." } };
        var project = doc.RenderProject;
        var review = new ProductionReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        var capability = review.CapabilityCheck(project);
        // Capability blockers are left to automatic recovery, so the flags say to continue without
        // asking the user.
        if (!capability.ReadyToStartProduction)
            return new ProductionRunStateResult { Phase = "capability", ApproximateProgressPercent = 3, RequiresUserInput = false, ShouldContinueAutomatically = true, NextAction = "Resolve capability blockers automatically where possible, then re-run this state.", Blockers = capability.Blockers };
        // Any pending research term, audition candidate or text-only pronunciation blocks
        // progress. The three term lists are merged and de-duplicated case-insensitively, so
        // "Legaia" and "legaia" appear once.
        var np = NarrationQualityReview();
        if (np.PendingPronunciationResearchCount > 0 || np.PronunciationCandidateCount > 0 || np.TextOnlyPronunciationCount > 0)
            return new ProductionRunStateResult { Phase = "pronunciation_preflight", ApproximateProgressPercent = 12, NextAction = "Resolve all risky terms in one batch before final narration. For game-specific names, characters and towns, use spoken game/video/interview references first; then audition only ambiguous terms and save Natural Guides.", Blockers = np.PendingPronunciationResearchTerms.Concat(np.PronunciationCandidates.Select(x => x.Term)).Concat(np.TextOnlyPronunciations).Distinct(StringComparer.OrdinalIgnoreCase).ToList() };
        // Checked only after pronunciation preflight passes, so narration is not generated while
        // risky terms remain open.
        if (!capability.NarrationAttached)
            return new ProductionRunStateResult { Phase = "narration_generation", ApproximateProgressPercent = 25, NextAction = "Generate final narration once, preferably chapter-bounded for observability, attach WAV/SRT, then run pronunciation regression." };
        // An empty term audits all in-use guides, the same as the pronunciation audit tool with a
        // blank argument.
        var pr = review.PronunciationRegressionAudit(project, "");
        if (!pr.Pass)
            return new ProductionRunStateResult { Phase = "pronunciation_regression", ApproximateProgressPercent = 38, NextAction = "Listen to or regenerate only the flagged pronunciation occurrences; do not regenerate the full narration.", Blockers = pr.Rows.Where(x => x.NeedsReview).Select(x => $"{x.Term} #{x.OccurrenceNumber}: {x.Label}").Take(50).ToList() };
        // Alignment counts as current only when both files resolve and exist and the stored
        // fingerprint exactly matches one recomputed from them. Regenerating narration or
        // subtitles therefore invalidates it.
        var aligned = false;
        try
        {
            var narrationPath = string.IsNullOrWhiteSpace(project.Narration) ? null : workspace.Resolve(project.Narration);
            var subtitlesPath = string.IsNullOrWhiteSpace(project.Subtitles) ? null : workspace.Resolve(project.Subtitles);
            aligned = narrationPath != null && subtitlesPath != null && File.Exists(narrationPath) && File.Exists(subtitlesPath) && !string.IsNullOrWhiteSpace(project.NarrationWordTimingFingerprint) && string.Equals(project.NarrationWordTimingFingerprint, NarrationForcedAlignmentService.ComputeFingerprint(narrationPath, subtitlesPath), StringComparison.Ordinal);
        }
        catch { }
        if (!aligned)
            return new ProductionRunStateResult { Phase = "forced_alignment", ApproximateProgressPercent = 45, NextAction = "Run true narration forced alignment before moving mechanic/action footage to spoken words." };
        // The queue excludes already verified rows and Tier B rows, matching the fast-production
        // defaults of the queue tool.
        var queue = review.BuildHighRiskQueue(project, false, false);
        if (!queue.PreviewExists)
            return new ProductionRunStateResult { Phase = "first_preview", ApproximateProgressPercent = 70, NextAction = "Build one encoded preview, then review the high-risk queue rather than repeatedly rendering generic B-roll changes." };
        // The blockers list unverified rows with their risk reasons, capped at 50 entries.
        if (queue.PendingCount > 0)
            return new ProductionRunStateResult { Phase = "encoded_high_risk_review", ApproximateProgressPercent = 82, NextAction = "Review the pending Tier A rows with get_high_risk_review_item, batch all fixes, then rebuild once. Tier B is optional audit-only unless the user specifically asks for exhaustive review.", Blockers = queue.Rows.Where(x => !x.RenderedVerifiedCurrent).Select(x => $"{x.SegmentId}: {x.RiskReason}").Take(50).ToList() };
        // The last gate delegates to the alignment readiness check. Its next step and up to 50 of
        // its issues are passed through unchanged.
        var ready = GetAlignmentReadiness(true, 90);
        if (!ready.ReadyForUserPreview)
            return new ProductionRunStateResult { Phase = "final_gates", ApproximateProgressPercent = 94, NextAction = ready.NextStep, Blockers = ready.Issues.Take(50).ToList() };
        // ReadyForUpload is copied from readiness separately, so a project can be ready for
        // preview but not yet for upload.
        return new ProductionRunStateResult { Phase = "ready", ApproximateProgressPercent = 100, ReadyForUserPreview = true, ReadyForUpload = ready.ReadyForUpload, NextAction = "Run final Presentation Review/narration-delivery check and render the final output. No continuation prompt is needed." };
    }

    /// <summary>
    /// A thin wrapper over the service audit. A null term becomes an empty string and surrounding
    /// whitespace is trimmed.
    /// </summary>
    [McpServerTool(
        Name = "get_pronunciation_regression_audit",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Post-generation pronunciation regression gate. Compares final-narration occurrences of saved Natural Guide terms against the guide audio with local spectral/DTW consistency analysis. It surfaces acoustic outliers so only flagged sentences need listening/regeneration. This is not phoneme recognition; for game names, characters and towns, spoken game/video/interview references remain the preferred pronunciation authority.")]
    public static PronunciationRegressionAuditResult GetPronunciationRegressionAudit(
        [Description("Optional single written term, e.g. Legaia. Blank audits all in-use saved guides.")] string term = "")
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Pronunciation regression requires a render-ready project.");
        return new ProductionReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log).PronunciationRegressionAudit(doc.RenderProject, term?.Trim() ?? "");
    }

    /// <summary>
    /// Returns a text header, then three labelled frames for one queue row. It accepts plain
    /// segment IDs and "/panelN" row IDs alike, and passes them on trimmed.
    /// </summary>
    [McpServerTool(
        Name = "get_high_risk_review_item",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false)]
    [Description("Returns narration intent plus THREE frames from the ACTUAL encoded Preview/Final at the exact high-risk narration window: early, forced-alignment/best probe, and late. This is the preferred semantic sign-off surface. PASS only when the pixels visibly satisfy MUST SHOW and avoid REJECT; source labels, metadata scores and automated classifiers are not proof.")]
    public static async Task<ContentBlock[]> GetHighRiskReviewItem(
        [Description("Queue row ID, e.g. seg_012 or seg_073/panel4.")] string segment_id)
    {
        if (string.IsNullOrWhiteSpace(segment_id)) throw new ArgumentException("segment_id is required.");
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null) throw new InvalidOperationException("High-risk review requires a render-ready project.");
        // The frames array is indexed 0–2 below, so the service must return at least three paths,
        // in early, probe and late order.
        var (row, frames) = await new ProductionReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log).BuildHighRiskFramesAsync(doc.RenderProject, segment_id.Trim(), CancellationToken.None).ConfigureAwait(false);
        // For example: "seg_012 • Tier A • 01:02–01:05 • probe 01:03", followed by narration, MUST
        // SHOW, REJECT and timing lines. An empty MUST SHOW or REJECT list prints "(none
        // specified)" so the caller can tell it is absent, not lost.
        var text = $"{row.SegmentId} • Tier {row.RiskTier} • {SourceTimeService.Format(row.ReviewStart)}–{SourceTimeService.Format(row.ReviewEnd)} • probe {SourceTimeService.Format(row.ProbeTime)}\n" +
                   $"Narration: {row.Narration}\n" +
                   $"MUST SHOW: {(row.MustShow.Count == 0 ? "(none specified)" : string.Join(" • ", row.MustShow))}\n" +
                   $"REJECT: {(row.Reject.Count == 0 ? "(none specified)" : string.Join(" • ", row.Reject))}\n" +
                   $"Timing: {row.TimingMethod}. Judge encoded pixels, not metadata.";
        // Each label block comes directly before its image, so the caller can pair captions with
        // frames in order.
        return new ContentBlock[]
        {
            new TextContentBlock { Text = text },
            new TextContentBlock { Text = "EARLY frame in exact narration review window" }, ImageContentBlock.FromBytes(File.ReadAllBytes(frames[0]), "image/jpeg"),
            new TextContentBlock { Text = "FORCED-ALIGNMENT / best narration probe" }, ImageContentBlock.FromBytes(File.ReadAllBytes(frames[1]), "image/jpeg"),
            new TextContentBlock { Text = "LATE frame in exact narration review window" }, ImageContentBlock.FromBytes(File.ReadAllBytes(frames[2]), "image/jpeg")
        };
    }

    /// <summary>
    /// Returns the high-risk queue directly from the service. Both flags default to false, which
    /// leaves out verified rows and Tier B rows.
    /// </summary>
    [McpServerTool(
        Name = "get_high_risk_review_queue",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Forced-alignment-first queue for the small set of narration moments where being visually wrong is obvious. Tier A covers literal mechanic/mod/UI/comparison proof; Tier B covers source/game-specific claims; generic Tier C B-roll is intentionally omitted. Each row gives the exact narration review window/probe time and whether encoded-pixel approval is still current.")]
    public static HighRiskReviewQueueResult GetHighRiskReviewQueue(
        [Description("Include already verified rows for audit/history.")]
        bool include_verified = false,
        [Description("Also include Tier B source/game-specific rows. Tier A is always included. Normal fast production leaves this false; enable it only for an exhaustive audit.")]
        bool include_tier_b = false)
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(workspace.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("High-risk review requires a render-ready project.");
        return new ProductionReviewService(workspace, new ToolLocator(), McpBridgeRuntime.Log).BuildHighRiskQueue(doc.RenderProject, include_verified, include_tier_b);
    }

}
