/*
 * Exposes the video project's build and review actions as MCP server tools. Each tool first
 * resolves the active workspace through McpBridgeRuntime and acts on its project file. Renders,
 * Shorts derivation and review-session setup run as background jobs through BridgeJobManager.
 * Those jobs return a job snapshot at once, report fractional progress, and return a JSON string
 * when done. Revision apply and the review-candidate tools run inline. The candidate tools find a
 * marker and a candidate in the review queue by ID before probing, rendering a contact sheet,
 * applying or rejecting.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Applies a revision to the open project in place and makes the result the current project.
    /// The revision is parsed once to confirm it is well-formed JSON, then written to a timestamped
    /// file under the bridge folder. The apply itself reads that file, not the string. The project
    /// is loaded first only to reject anything that is not render-ready.
    /// </summary>
    [McpServerTool(Name = "apply_revision", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Applies a complete .ftrevision (or legacy .fcrevision) JSON IN PLACE to the currently loaded render-ready project, with an automatic private safety backup. The open project filename stays unchanged; use write_project/Save As only when a separate copy is explicitly wanted.")]
    public static ProjectWriteResult ApplyRevision(
        [Description("Complete valid revision JSON (.ftrevision format; legacy .fcrevision-compatible JSON is accepted).")]
        string revision_json)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        if (ProjectDocument.Load(ws.ProjectFile).Kind != ProjectRecipeKind.RenderReady)
            throw new InvalidOperationException("Revisions can only be applied to render-ready format-2 projects.");
        // The parse result is disposed straight away. Malformed input throws a JsonException here,
        // before any file is written or the project is touched.
        using var _ = JsonDocument.Parse(revision_json);
        // The name has seconds resolution, so a call at 14:05:09 on that day yields
        // revision_<yyyyMMdd>_140509.ftrevision.
        var source = Path.Combine(BridgeRoot(ws), $"revision_{DateTime.Now:yyyyMMdd_HHmmss}.ftrevision");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(source, revision_json);
        var output = new RevisionService().Apply(ws.ProjectFile, source);
        // Points the bridge at the returned path, so later tools work on the file that
        // RevisionService produced.
        McpBridgeRuntime.SetCurrentProject(output);
        McpActivityRelay.Publish("[ChatGPT] Revision applied in place: " + output, projectPath: output);
        // Announces the newest matching safety backup. Any failure in this lookup is swallowed, so
        // the revision still counts as applied and the result is still returned.
        try
        {
            var baseName = Path.GetFileNameWithoutExtension(output);
            // The backup is matched by name pattern and the newest write time wins. For output
            // Clip.ftproject the pattern is Clip_BEFORE_REVISION_*.ftproject. If the backups
            // folder does not exist, the result is null and nothing is published.
            var backup = Directory.Exists(ws.BackupsDir) ? Directory.EnumerateFiles(ws.BackupsDir, baseName + "_BEFORE_REVISION_*" + Path.GetExtension(output)).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
            if (!string.IsNullOrWhiteSpace(backup)) McpActivityRelay.Publish("[ChatGPT] Safety backup: " + backup, projectPath: output);
        }
        catch { }
        return new ProjectWriteResult { File = output, Kind = "render-ready-format-2", Loaded = true };
    }

    /// <summary>
    /// Preview and final renders are thin wrappers that pass a BuildQuality to StartBuild with the
    /// General upscale profile. Only the 4K AI variant lets the caller choose a different profile.
    /// </summary>
    [McpServerTool(Name = "start_build_preview", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Starts a fast 720p local preview render of the currently loaded render-ready project. Returns a job_id; poll get_job_status. Does not upload the rendered video to ChatGPT.")]
    public static BridgeJobSnapshot StartBuildPreview() => StartBuild(BuildQuality.Preview, AiUpscaleProfile.General);

    [McpServerTool(Name = "start_build_1080p", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Starts the final 1080p local render of the current render-ready project. Technical Preflight is mandatory. Normal projects keep the fast non-blocking editorial workflow; projects that explicitly enable Strict Visual QA also require current strict visual proof before final rendering. Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartBuild1080p() => StartBuild(BuildQuality.FullHD, AiUpscaleProfile.General);

    /// <summary>
    /// Validates and parses the ranges synchronously, so bad input fails the call itself rather
    /// than a background job. The job then derives all child projects in one CreateAsync call and
    /// can render each one in turn. It returns a JSON list with one entry per created child.
    /// </summary>
    [McpServerTool(Name = "start_create_shorts_from_project", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Derives one or more independent 9:16 child .ftproject files from exact timeline ranges of the current finished render-ready project. Each child inherits the effective approved narration/subtitles for that range, reuses already-downloaded source media, and can optionally build immediately at 1080x1920. ranges_json is an array of {title,start_seconds,end_seconds}. Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartCreateShortsFromProject(
        [Description("JSON array of Short ranges: [{\"title\":\"Short 1\",\"start_seconds\":12.3,\"end_seconds\":48.7}].")]
        string ranges_json,
        [Description("Also render every derived Short immediately at 1080x1920.")]
        bool build_after_create = true)
    {
        // A null or blank string is rejected here. Non-empty text that is not valid JSON throws
        // from JsonDocument.Parse below.
        if (string.IsNullOrWhiteSpace(ranges_json)) throw new ArgumentException("ranges_json is required.");
        var ranges = new List<ShortProjectRange>();
        using (var parsed = JsonDocument.Parse(ranges_json))
        {
            if (parsed.RootElement.ValueKind != JsonValueKind.Array)
                throw new ArgumentException("ranges_json must be a JSON array.");
            foreach (var r in parsed.RootElement.EnumerateArray())
            {
                // A missing title becomes an empty string, and a missing or unreadable start or
                // end becomes NaN. The check below then rejects the entry, so an array that is
                // missing any field fails as a whole.
                var title = r.TryGetProperty("title", out var t) ? t.GetString()?.Trim() ?? "" : "";
                var start = r.TryGetProperty("start_seconds", out var s) && s.TryGetDouble(out var sv) ? sv : double.NaN;
                var end = r.TryGetProperty("end_seconds", out var e) && e.TryGetDouble(out var ev) ? ev : double.NaN;
                if (string.IsNullOrWhiteSpace(title) || double.IsNaN(start) || double.IsNaN(end))
                    throw new ArgumentException("Every Short range needs title, start_seconds and end_seconds.");
                ranges.Add(new(title, start, end));
            }
        }
        // An empty array parses without error, so the count is checked separately. Batches must
        // hold between 1 and 20 ranges.
        if (ranges.Count == 0) throw new ArgumentException("Add at least one Short range.");
        if (ranges.Count > 20) throw new ArgumentException("A single ChatGPT Shorts batch is limited to 20 ranges.");
        // The project path is captured before the job starts. The job opens its own Workspace and
        // document from that path, so it keeps targeting this file even if the current project
        // changes meanwhile.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("create_shorts_from_project", async ct =>
        {
            var ws = new Workspace(projectPath);
            var document = ProjectDocument.Load(projectPath);
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
                throw new InvalidOperationException("Create Shorts requires a render-ready project.");
            // Progress runs from 0.02 for the derive step up to 1 at the end. Per-Short rendering
            // fills the 0.08 to 0.98 band.
            BridgeJobManager.ReportProgress("Create Shorts", $"Deriving {ranges.Count} portrait child project(s)", 0.02, totalItems: ranges.Count);
            var created = await new ShortsProjectService(ws, new ToolLocator(), McpBridgeRuntime.Log)
                .CreateAsync(document.RenderProject, ranges, ct).ConfigureAwait(false);
            var outputs = new List<object>();
            // Children are rendered one after another in creation order. Cancellation is checked
            // before each one, so completed outputs are not rolled back when the job stops
            // partway.
            for (int i = 0; i < created.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var item = created[i];
                string? output = null;
                if (build_after_create)
                {
                    // Each child gets its own Workspace and project load. The parent's loaded
                    // state is never reused for the render.
                    var childWorkspace = new Workspace(item.ProjectFile);
                    var child = ProjectDocument.Load(item.ProjectFile);
                    if (child.Kind != ProjectRecipeKind.RenderReady || child.RenderProject is null)
                        throw new InvalidOperationException("Derived Short '" + item.Title + "' is not render-ready.");
                    var childProgress = new Progress<RenderBuildProgress>(p =>
                    {
                        // Each child gets an equal slice of the band, and its own percent fills
                        // that slice. For 3 Shorts with child index 1 at 50%, fraction = 0.08 +
                        // 0.90 × (1.5 / 3) = 0.53.
                        var fraction = 0.08 + 0.90 * ((i + Math.Clamp(p.OverallPercent / 100.0, 0, 1)) / Math.Max(1, created.Count));
                        BridgeJobManager.ReportProgress("Create Shorts", $"Short {i + 1}/{created.Count}: {item.Title} • {p.Stage}", fraction, completedItems: i, totalItems: created.Count);
                    });
                    // The render uses the child's saved state and the ShortsFullHD quality. The
                    // resulting output path becomes the build field.
                    output = await new RendererService(childWorkspace, new ToolLocator(), McpBridgeRuntime.Log)
                        .BuildAsync(child.RenderProject, childWorkspace.LoadState(), BuildQuality.ShortsFullHD, ct, progress: childProgress).ConfigureAwait(false);
                }
                // build stays null when build_after_create is false. duration_seconds is derived
                // as end minus start, for example 48.7 − 12.3 = 36.4.
                outputs.Add(new { item.Title, item.ProjectFile, item.StartSeconds, item.EndSeconds, duration_seconds = item.EndSeconds - item.StartSeconds, build = output });
            }
            BridgeJobManager.ReportProgress("Create Shorts", $"Created {created.Count} Short project(s){(build_after_create ? " and built all at 1080x1920" : "")}", 1, completedItems: created.Count, totalItems: created.Count);
            McpActivityRelay.Publish($"[ChatGPT] Created {created.Count} Short project(s){(build_after_create ? " and rendered them at 1080x1920." : ".")}", projectPath: projectPath);
            return JsonSerializer.Serialize(outputs, FcJson.Options);
        });
    }

    [McpServerTool(Name = "start_build_4k", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Starts the final 4K local render of the current render-ready project. Technical Preflight is mandatory; editorial review never blocks rendering. Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartBuild4K() => StartBuild(BuildQuality.UltraHD, AiUpscaleProfile.General);

    /// <summary>
    /// Maps a free-text profile to an AiUpscaleProfile and starts an UltraHDAI build.
    /// </summary>
    [McpServerTool(Name = "start_build_4k_ai", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Starts a final 4K render that AI-upscales source imagery before compositing WELTETEC graphics at native 4K. profile may be 'general', 'game'/'game_fidelity' for UI-safe low-resolution game footage, or '2d'/'anime'. Technical Preflight is mandatory; editorial review never blocks rendering. Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartBuild4KAi(
        [Description("AI profile: 'game'/'game_fidelity' for PSP/PS2-era or HUD/text-heavy low-resolution game footage with deterministic source-edge protection; 'general' for general/3D footage; '2d' for anime/sprite/2D footage.")]
        string profile = "general")
    {
        // Matching ignores case and surrounding whitespace, so " Game Fidelity " selects
        // GameFidelity. Any value outside the listed aliases throws before a job is started.
        var normalized = profile.Trim().ToLowerInvariant();
        var parsed = normalized switch
        {
            "2d" or "anime" or "fast" or "fast 2d" or "fast 2d / anime" => AiUpscaleProfile.AnimeSprite,
            "game" or "ui_safe" or "ui safe" or "game_fidelity" or "game fidelity" => AiUpscaleProfile.GameFidelity,
            "best" or "general" or "best quality" => AiUpscaleProfile.General,
            _ => throw new InvalidOperationException("profile must be 'game'/'game_fidelity', 'general'/'best', or '2d'/'anime'.")
        };
        return StartBuild(BuildQuality.UltraHDAI, parsed);
    }

    /// <summary>
    /// Builds a review session in a background job. The session's URLs are returned in the job
    /// result and can be fetched later through get_review_session.
    /// </summary>
    [McpServerTool(Name = "start_review_session", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = true, UseStructuredContent = true), Description(
        "Starts a browser/mobile Review Session. review_mode='timeline' (default) builds the CURRENT timeline from WELTETEC's independently fingerprinted Preview segment cache, so only changed segments are re-rendered and production 1080p-quality gates do not block editorial review. review_mode='final' reviews the newest encoded Preview/Final output instead. The page supports Review later markers, candidates, subtitles, LAN Fast Mode and remote HLS. public_share=true starts a review-only token-protected phone tunnel, never the MCP endpoint. Poll get_job_status, then call get_review_session for URLs.")]
    public static BridgeJobSnapshot StartReviewSession(
        [Description("Start an expiring phone-accessible public share when possible.")] bool public_share = true,
        [Description("Review-link lifetime in hours, 1-168.")] int expiry_hours = 24,
        [Description("timeline (default, current editable timeline) or final (newest encoded Preview/Final output).")] string review_mode = "timeline")
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("review_session", async ct =>
        {
            var ws = new Workspace(projectPath);
            var document = ProjectDocument.Load(projectPath);
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null) throw new InvalidOperationException("Review Sessions require a render-ready project.");
            // Blank input falls back to timeline. Other values are lowercased and passed on
            // unchanged, and only an exact "final" changes the first status text.
            var normalizedMode = string.IsNullOrWhiteSpace(review_mode) ? "timeline" : review_mode.Trim().ToLowerInvariant();
            BridgeJobManager.ReportProgress("Review Session", normalizedMode == "final" ? "Preparing Final Output QA" : "Preparing current timeline review", 0.02);
            // Render progress fills the 0.02 to 0.80 band, for example 50% maps to 0.02 + 0.78 ×
            // 0.5 = 0.41. The final report then jumps to 1 once the session exists.
            var progress = new Progress<RenderBuildProgress>(p =>
            {
                var fraction = 0.02 + 0.78 * Math.Clamp(p.OverallPercent / 100.0, 0, 1);
                // Segment details are added only when both count and index are positive, giving
                // text such as "Encoding • segment 3/10: Intro". Otherwise the bare stage is
                // shown.
                var detail = p.SegmentCount > 0 && p.SegmentIndex > 0
                    ? p.Stage + " • segment " + p.SegmentIndex + "/" + p.SegmentCount + (string.IsNullOrWhiteSpace(p.SegmentName) ? "" : ": " + p.SegmentName)
                    : p.Stage;
                // SegmentIndex is 1-based in progress events but completedItems is 0-based, hence the -1. A
                // value of 0 means no segment is active, so null is sent.
                BridgeJobManager.ReportProgress("Timeline Review", detail, fraction, completedItems: p.SegmentIndex > 0 ? p.SegmentIndex - 1 : null, totalItems: p.SegmentCount > 0 ? p.SegmentCount : null);
            });
            // The progress reporter is passed only in timeline mode. Any other mode receives null
            // and reports no intermediate render progress.
            var summary = await ReviewSessionService.CreateAsync(ws, document.RenderProject, publicShare: public_share, expiryHours: expiry_hours, ct: ct, reviewMode: normalizedMode, progress: normalizedMode == "timeline" ? progress : null).ConfigureAwait(false);
            BridgeJobManager.ReportProgress("Review Session", string.IsNullOrWhiteSpace(summary.PublicUrl) ? "Local/LAN review ready" : "Phone/browser review ready", 1);
            // The announced URL prefers the public share, then the LAN address, then the local
            // one.
            McpActivityRelay.Publish("[ChatGPT] " + summary.ReviewMode + " Review Session ready: " + (string.IsNullOrWhiteSpace(summary.PublicUrl) ? (string.IsNullOrWhiteSpace(summary.LanUrl) ? summary.LocalUrl : summary.LanUrl) : summary.PublicUrl), projectPath: projectPath);
            return JsonSerializer.Serialize(summary, FcJson.Options);
        });
    }

    [McpServerTool(Name = "get_review_session", ReadOnly = true, Destructive = false, Idempotent = true,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Returns the current project's active Review Session, including phone/browser URL, expiry and pending marker count.")]
    public static ReviewSessionSummary GetReviewSession() => ReviewSessionService.GetCurrent(McpBridgeRuntime.RequireWorkspace());

    /// <summary>
    /// Runs the public-share setup as a job against the project captured at call time. The job
    /// result is the service's result serialized to JSON.
    /// </summary>
    [McpServerTool(Name = "start_review_public_share", ReadOnly = false, Destructive = false, Idempotent = true,
        OpenWorld = true, UseStructuredContent = true), Description(
        "Starts or repairs the current Review Session's separate token-protected public phone/browser tunnel. This tunnel serves only Review Session video/state endpoints, not MCP.")]
    public static BridgeJobSnapshot StartReviewPublicShare()
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("review_public_share", async ct =>
        {
            var result = await ReviewSessionService.EnsurePublicShareAsync(new Workspace(projectPath), ct).ConfigureAwait(false);
            return JsonSerializer.Serialize(result, FcJson.Options);
        });
    }

    [McpServerTool(Name = "get_review_queue", ReadOnly = true, Destructive = false, Idempotent = true,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Returns moments the user marked 'Review later' while watching the whole video. Process pending markers one by one; candidate decisions from phone/browser appear here as approved/rejected/earlier/later.")]
    public static ReviewQueueResult GetReviewQueue(
        [Description("Include markers ChatGPT has already resolved after applying an approved replacement.")] bool include_resolved = false) =>
        ReviewSessionService.GetQueue(McpBridgeRuntime.RequireWorkspace(), include_resolved);

    /// <summary>
    /// Checks one candidate's preview clip against a requested visual and returns the verifier's
    /// verdict. The verdict comes with the marker and candidate identifiers and the candidate's
    /// source range.
    /// </summary>
    [McpServerTool(Name = "probe_review_candidate_visual", ReadOnly = true, Destructive = false, Idempotent = true,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Runs the local CLIP pixel verifier on one Browser Review candidate and returns whether the requested literal visual is supported by the actual candidate frames. Use this to rank exact timestamps before applying footage.")]
    public static async Task<object> ProbeReviewCandidateVisual(
        [Description("Review marker ID from get_review_queue.")]
        string marker_id,
        [Description("Candidate ID from get_review_queue.")]
        string candidate_id,
        [Description("Literal visual to look for, e.g. 'an obvious floor gap or chasm separating the player from the route ahead'.")]
        string requested_visual,
        [Description("Optional semicolon-separated visuals to reject, e.g. 'battle;cutscene;town;menu'.")]
        string rejected_visuals = "",
        [Description("When true, require the requested visual/mechanic to receive positive pixel support rather than accepting generic gameplay.")]
        bool require_visual_match = true)
    {
        if (string.IsNullOrWhiteSpace(marker_id)) throw new ArgumentException("marker_id is required.");
        if (string.IsNullOrWhiteSpace(candidate_id)) throw new ArgumentException("candidate_id is required.");
        if (string.IsNullOrWhiteSpace(requested_visual)) throw new ArgumentException("requested_visual is required.");
        var ws = McpBridgeRuntime.RequireWorkspace();
        // Resolved markers are included, so candidates of already-handled markers can still be
        // probed.
        var queue = ReviewSessionService.GetQueue(ws, includeResolved: true);
        // IDs are trimmed and compared case-insensitively. An unknown marker or candidate throws
        // KeyNotFoundException instead of returning an empty result.
        var marker = queue.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, marker_id.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("Review marker '" + marker_id + "' was not found.");
        var candidate = marker.Candidates.FirstOrDefault(x => string.Equals(x.CandidateId, candidate_id.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("Review candidate '" + candidate_id + "' was not found.");
        if (string.IsNullOrWhiteSpace(candidate.PreviewFile) || !File.Exists(candidate.PreviewFile)) throw new FileNotFoundException("The Review candidate preview file is missing.", candidate.PreviewFile);
        // Rejected visuals are split on semicolons, with blanks dropped and case-insensitive
        // duplicates removed. The first spelling of each is kept, so "battle; Battle;;menu"
        // becomes [battle, menu].
        var rejects = (rejected_visuals ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var locator = new ToolLocator();
        var verifier = new ReviewCandidateVisualVerifier(ws, locator, McpBridgeRuntime.Log);
        // The duration passed to the verifier is never below 0.5 seconds, even when the candidate
        // reports zero. The call uses CancellationToken.None, so the probe cannot be cancelled
        // from this tool.
        var probe = await verifier.VerifyAsync(candidate.PreviewFile, Math.Max(0.5, candidate.DurationSeconds), requested_visual.Trim(), ignoreLowAction: false, requireVisualMatch: require_visual_match, CancellationToken.None, rejectedVisuals: rejects, requireNormalized: false, useGenericReject: false).ConfigureAwait(false);
        return new {
            marker_id = marker.MarkerId,
            segment_id = marker.SegmentId,
            candidate_id = candidate.CandidateId,
            candidate.OptionNumber,
            candidate.Label,
            source_id = candidate.SourceId,
            include_start_seconds = candidate.SourceStartSeconds,
            include_duration_seconds = candidate.SourceDurationSeconds,
            requested_visual = requested_visual.Trim(),
            rejected_visuals = rejects,
            probe.Available,
            probe.Accepted,
            requested_visual_confidence = probe.RequestedVisualConfidence,
            battle_confidence = probe.BattleConfidence,
            probe.Reason
        };
    }

    /// <summary>
    /// Renders a single JPEG strip of frames from the candidate preview with FFmpeg. It returns a
    /// text description and the image as MCP content blocks.
    /// </summary>
    [McpServerTool(Name = "get_review_candidate_contact_sheet", ReadOnly = true, Destructive = false, Idempotent = true,
        OpenWorld = false), Description(
        "Returns a compact JPEG contact sheet for one Browser Review candidate as a native MCP image block so ChatGPT can visually inspect the real candidate pixels before applying it.")]
    public static async Task<ContentBlock[]> GetReviewCandidateContactSheet(
        [Description("Review marker ID from get_review_queue.")]
        string marker_id,
        [Description("Candidate ID from get_review_queue.")]
        string candidate_id)
    {
        if (string.IsNullOrWhiteSpace(marker_id)) throw new ArgumentException("marker_id is required.");
        if (string.IsNullOrWhiteSpace(candidate_id)) throw new ArgumentException("candidate_id is required.");
        var ws = McpBridgeRuntime.RequireWorkspace();
        var queue = ReviewSessionService.GetQueue(ws, includeResolved: true);
        var marker = queue.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, marker_id.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("Review marker '" + marker_id + "' was not found.");
        var candidate = marker.Candidates.FirstOrDefault(x => string.Equals(x.CandidateId, candidate_id.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new KeyNotFoundException("Review candidate '" + candidate_id + "' was not found.");
        if (string.IsNullOrWhiteSpace(candidate.PreviewFile) || !File.Exists(candidate.PreviewFile)) throw new FileNotFoundException("The Review candidate preview file is missing.", candidate.PreviewFile);
        var locator = new ToolLocator();
        // Inspection needs FFmpeg, and when the locator finds none the tool stops before any
        // folder or file is created.
        var ffmpeg = locator.FfmpegPath ?? throw new InvalidOperationException("FFmpeg is required for candidate inspection.");
        var folder = Path.Combine(ws.InternalDir, "review_candidate_inspection");
        Directory.CreateDirectory(folder);
        // The sheet name is derived from the segment and candidate IDs. Inspecting the same pair
        // again overwrites the earlier sheet because of -y.
        var output = Path.Combine(folder, FcHash.SafeFileName(marker.SegmentId) + "_" + FcHash.SafeFileName(candidate.CandidateId) + "_sheet.jpg");
        var runner = new ProcessRunner(McpBridgeRuntime.Log);
        // Frames are sampled at 1.5 per second, scaled to 192 px wide with an even height, and
        // tiled six in a row. Only the first tiled image is written, so the sheet covers about the
        // first four seconds. Its width is 6 × 192 + 5 × 2 padding + 2 × 2 margin = 1166 px.
        var exit = await runner.RunAsync(ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-i", candidate.PreviewFile, "-vf", "fps=1.5,scale=192:-2,tile=6x1:padding=2:margin=2", "-frames:v", "1", "-q:v", "12", "-y", output }, CancellationToken.None).ConfigureAwait(false);
        // A non-zero exit code or a missing output file both count as failure, so an image block
        // is never built from a stale or empty path.
        if (exit != 0 || !File.Exists(output)) throw new InvalidOperationException("Could not build the candidate contact sheet.");
        return new ContentBlock[] {
            new TextContentBlock { Text = $"Review candidate {candidate.CandidateId} for {marker.SegmentId} — option {candidate.OptionNumber} — {candidate.Label} — source {SourceTimeService.Format(candidate.SourceStartSeconds)} for {candidate.SourceDurationSeconds:0.###}s. Inspect the actual pixels before applying." },
            ImageContentBlock.FromBytes(File.ReadAllBytes(output), "image/jpeg")
        };
    }

    /// <summary>
    /// Delegates the whole apply, including download, backup and review refresh, to
    /// ReviewSessionService without a cancellable token.
    /// </summary>
    [McpServerTool(Name = "apply_review_candidate", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = true, UseStructuredContent = true), Description(
        "Applies one visually inspected Browser Review candidate to its timeline segment, stops any remaining search for that marker, downloads only the selected online range at production quality, saves a backup, and refreshes the timeline review.")]
    public static Task<ReviewApplyResult> ApplyReviewCandidate(
        [Description("Review marker ID from get_review_queue.")]
        string marker_id,
        [Description("Candidate ID from get_review_queue.")]
        string candidate_id) =>
        ReviewSessionService.ApplyCandidateForProjectAsync(McpBridgeRuntime.RequireWorkspace(), marker_id, candidate_id, CancellationToken.None);


    [McpServerTool(Name = "reject_review_candidate", ReadOnly = false, Destructive = false, Idempotent = true,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Rejects one Browser Review candidate after visual inspection without changing the timeline. The candidate remains recorded in the review reasoning trail and is hidden from normal review choices.")]
    public static object RejectReviewCandidate(
        [Description("Review marker ID from get_review_queue.")]
        string marker_id,
        [Description("Candidate ID from get_review_queue.")]
        string candidate_id)
    {
        // Reaching the return means the service call did not throw. The reply only echoes the
        // given IDs with rejected set to true.
        ReviewSessionService.RejectCandidateForProject(McpBridgeRuntime.RequireWorkspace(), marker_id, candidate_id);
        return new { marker_id, candidate_id, rejected = true };
    }

    [McpServerTool(Name = "stop_review_alternative_search", ReadOnly = false, Destructive = false, Idempotent = true,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Stops an active Browser Review alternative search for one marker while keeping candidates already prepared.")]
    public static object StopReviewAlternativeSearch(
        [Description("Review marker ID from get_review_queue.")]
        string marker_id)
    {
        // stopped is whatever the service reports for this marker and is returned as-is.
        var stopped = ReviewSessionService.StopAlternativeSearch(McpBridgeRuntime.RequireWorkspace(), marker_id);
        return new { marker_id, stopped };
    }

    [McpServerTool(Name = "add_review_marker_for_segment", ReadOnly = false, Destructive = false, Idempotent = false,
        OpenWorld = false, UseStructuredContent = true), Description(
        "Adds a Browser Review marker directly for a named timeline segment so ChatGPT can prepare/inspect alternatives without requiring the user to mark the segment manually.")]
    public static object AddReviewMarkerForSegment(
        [Description("Exact timeline segment ID, e.g. F13.")] string segment_id,
        [Description("Optional note/instruction attached to the marker.")] string note = "")
    {
        // The segment ID is trimmed before lookup while the note is passed unchanged. The reply
        // copies the timing and source fields of the new marker so the caller can prepare
        // alternatives.
        if (string.IsNullOrWhiteSpace(segment_id)) throw new ArgumentException("segment_id is required.");
        var marker = ReviewSessionService.AddMarkerForSegment(McpBridgeRuntime.RequireWorkspace(), segment_id.Trim(), note);
        return new
        {
            marker.MarkerId,
            marker.SegmentId,
            marker.SegmentName,
            marker.TimelineSeconds,
            marker.ReplacementDurationSeconds,
            marker.RequiredSourceDurationSeconds,
            marker.CurrentSourceId,
            marker.CurrentSourceStartSeconds
        };
    }
}
