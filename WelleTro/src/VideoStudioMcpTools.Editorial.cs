/*
 * MCP tools drive the editorial workflow of a render-ready project. They toggle and report Strict
 * Visual QA, search for and rescan candidate footage, report source reuse and preflight metrics,
 * and page, generate or apply narration-derived Visual Contracts. Most tools resolve the workspace
 * through McpBridgeRuntime, load the project file fresh, refuse anything not render-ready, and
 * hand off to a service built per call. Only SetStrictVisualQa, GenerateVisualContracts and
 * ApplyAlignmentContracts write the project back. EditorialFindAlternative funnels into
 * EditorialSearch, and EditorialFineScan into StartEditorialFineScan. EditorialSearch changes a
 * segment's contract only in memory and restores it before returning.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Flips the project's StrictVisualQa flag and persists it. A backup copy of the project file
    /// is taken first. Enabling also asks StrictVisualQaService to refresh contracts, and the
    /// number it returns is reported as ChangedSegments. Disabling leaves existing contracts and
    /// proof in place and reports zero.
    /// </summary>
    [McpServerTool(Name = "set_strict_visual_qa", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Enables or disables OPTIONAL Strict Visual QA for the current project. Default is off. When enabled, Preview builds use narration-derived Visual Contracts, local candidate pixel checks and denser rendered-output verification; final-quality builds are blocked until strict visual proof passes. Use normal/off mode for simple videos where the extra work is unnecessary.")]
    public static object SetStrictVisualQa(
        [Description("true to enable high-assurance visual QA for this project; false to return to the normal fast workflow.")] bool enabled)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Strict Visual QA requires a render-ready project.");
        var p = doc.RenderProject;
        // When the flag already matches, this returns before any backup, save or notification, so
        // the anonymous result carries no BackupFile member.
        if (p.StrictVisualQa == enabled)
            return new { Enabled = enabled, ChangedSegments = 0, Message = enabled ? "Strict Visual QA is already enabled." : "Strict Visual QA is already disabled." };
        // The backup name uses the project's base name plus a local timestamp down to the second,
        // with the extension supplied by ProjectFileTypes.
        Directory.CreateDirectory(ws.BackupsDir);
        var backup = Path.Combine(ws.BackupsDir, $"{Path.GetFileNameWithoutExtension(ws.ProjectFile)}_BEFORE_STRICT_VISUAL_QA_TOGGLE_{DateTime.Now:yyyyMMdd_HHmmss}{ProjectFileTypes.BackupProjectExtension(ws.ProjectFile)}");
        // Overwrite is true, so two toggles within the same second reuse one backup name and the
        // later copy replaces the earlier one instead of throwing.
        File.Copy(ws.ProjectFile, backup, true);
        // The flag is set before the contract refresh and the save, so the file written below
        // holds both the new flag and any refreshed contracts.
        p.StrictVisualQa = enabled;
        var changed = enabled
            ? new StrictVisualQaService(ws, new ToolLocator(), McpBridgeRuntime.Log).RefreshStrictContracts(p)
            : 0;
        // Only the RenderProject is serialized back to the project file; the loaded
        // ProjectDocument wrapper is not saved itself.
        FcJson.Save(ws.ProjectFile, p);
        // Change notification and the activity message are issued only after the file write has
        // completed.
        BridgeSharedState.NotifyProjectContentChanged(ws.ProjectFile);
        McpActivityRelay.Publish(enabled
            ? "[ChatGPT] Strict Visual QA enabled for this project. Preview builds will run the high-assurance visual workflow."
            : "[ChatGPT] Strict Visual QA disabled; normal fast build workflow restored.",
            "mcp.activity",
            ws.ProjectFile);
        return new
        {
            Enabled = enabled,
            ChangedSegments = changed,
            BackupFile = backup,
            Message = enabled
                ? "Strict Visual QA enabled. Build Preview to run candidate + rendered-pixel verification."
                : "Strict Visual QA disabled. Existing contracts/proof remain available but no longer gate normal builds."
        };
    }

    /// <summary>
    /// Reports the flag and three counts over the same set of rows: visual segments, rows with
    /// current rendered proof, and rows whose action evidence is ready.
    /// </summary>
    [McpServerTool(Name = "get_strict_visual_qa_status", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Returns whether optional Strict Visual QA is enabled for the current render-ready project and summarizes current strict rendered-proof coverage.")]
    public static object GetStrictVisualQaStatus()
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Strict Visual QA status requires a render-ready project.");
        var p = doc.RenderProject;
        // A row counts as a visual segment only if it has a Visual Contract and that contract is
        // not B-roll. Rows without a contract are left out of every count below.
        var visual = p.Timeline.Where(x => x.VisualContract != null && !VisualRolePolicy.IsBroll(x.VisualContract)).ToList();
        // The latest preview is looked up once and passed to each integrity check, so proof is
        // judged against that one preview.
        var latestPreview = new EditorialDirectorService(ws, new ToolLocator(), McpBridgeRuntime.Log).FindLatestPreview();
        var verified = visual.Count(x => RenderedVerificationIntegrity.IsCurrent(x.RenderedVerification, x, latestPreview));
        // Rows whose contract is not an evidence role count as ready outright. Evidence rows need
        // ActionLock.Verified to be true, and a null ActionLock yields null, which is not true.
        var actionEvidenceReady = visual.Count(x => !VisualRolePolicy.IsEvidence(x.VisualContract) || x.ActionLock?.Verified == true);
        return new
        {
            Enabled = p.StrictVisualQa,
            VisualSegments = visual.Count,
            RenderedProofVerified = verified,
            ActionEvidenceReady = actionEvidenceReady,
            LatestPreview = latestPreview,
            Message = p.StrictVisualQa
                ? "Preview = candidate pixel checks + rendered pixel QA; final builds require strict proof."
                : "Normal fast workflow; Visual Contracts remain advisory unless explicitly reviewed."
        };
    }

    /// <summary>
    /// Picks an anchor row, either by segment_id or by matching query words. It then puts a
    /// contract inferred from the query on that row, merged with the row's own constraints, and
    /// runs candidate discovery with it. The row's original contract is restored afterwards, and
    /// nothing is saved.
    /// </summary>
    [McpServerTool(Name = "editorial_search", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Searches WELTETEC Scene Analysis using Editorial Workbench semantics. query may describe the literal action; segment_id anchors the search to a timeline row. Results always include local AND canonical original source times. Semantic candidates are not verified actions.")]
    public static EditorialCandidateResult EditorialSearch(
        [Description("Literal visual intent, e.g. 'Sam kicks an object'.")] string query,
        [Description("Optional timeline segment ID. If omitted WELTETEC chooses the closest matching contract row.")] string segment_id = "",
        [Description("alternatives, earlier, or later.")] string mode = "alternatives",
        [Description("Maximum candidates 1-12.")] int max_results = 6)
    {
        if (string.IsNullOrWhiteSpace(query)) throw new ArgumentException("query is required.");
        var ws = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Editorial search requires a render-ready project.");
        var p = doc.RenderProject;
        // segment_id is matched case-insensitively. An id that matches no row is not an error; it
        // falls through to the word-matching choice below.
        FcTimelineItem? segment = null;
        if (!string.IsNullOrWhiteSpace(segment_id))
        {
            segment = p.Timeline.FirstOrDefault(x => string.Equals(x.Id, segment_id, StringComparison.OrdinalIgnoreCase));
        }
        if (segment == null)
        {
            // Splits on whitespace and keeps tokens of at least three characters before trimming
            // punctuation. "Sam kicks an object." becomes "Sam", "kicks", "object": "an" is
            // dropped, and a token such as "it." passes the length test and then becomes "it".
            var words = query.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x.Length >= 3)
                .Select(x => x.Trim(' ', '.', ',', ';', ':', '!', '?'))
                .ToArray();
            // Only video rows with a SourceId compete. Each row's score is the number of query
            // words found as case-insensitive substrings of its name and contract fields, with
            // null fields joining as empty text. Ties go to the earliest TimelineStart, so a query
            // with no hits anchors to the first video row.
            segment = p.Timeline
                .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId))
                .OrderByDescending(x => words.Count(w => string.Join(" ",
                        x.Name, x.VisualContract?.NarrationText, x.VisualContract?.Actor, x.VisualContract?.RequiredAction,
                        x.VisualContract?.ObjectTarget).Contains(w, StringComparison.OrdinalIgnoreCase)))
                .ThenBy(x => x.TimelineStart)
                .FirstOrDefault();
        }
        // This is reached only when the timeline has no video row carrying a SourceId.
        if (segment == null) throw new InvalidOperationException("No video timeline row is available to anchor editorial search.");
        // Mode is trimmed and lower-cased first. Any value other than "earlier" or "later",
        // including blanks or typos, falls back to Alternatives.
        var parsedMode = mode.Trim().ToLowerInvariant() switch
        {
            "earlier" => EditorialCandidateSearchMode.Earlier,
            "later" => EditorialCandidateSearchMode.Later,
            _ => EditorialCandidateSearchMode.Alternatives
        };
        // The original contract is kept so the finally block can put it back on the row.
        var originalContract = segment.VisualContract;
        try
        {
            // The query drives the literal action, while the original contract's source scoping,
            // layout and review settings are carried over onto the inferred contract.
            var inferred = EditorialVerificationService.InferContract(query);
            if (originalContract != null)
            {
                // The collection spreads build new lists, so edits to the inferred contract's
                // source lists never reach the original contract.
                inferred.AllowedSourceIds = [.. originalContract.AllowedSourceIds];
                inferred.PreferredSourceIds = [.. originalContract.PreferredSourceIds];
                inferred.ForbiddenSourceIds = [.. originalContract.ForbiddenSourceIds];
                inferred.LayoutHint = originalContract.LayoutHint;
                // Review stays required if either contract requires it. The original review
                // question wins whenever it is not blank.
                inferred.SemanticReviewRequired = originalContract.SemanticReviewRequired || inferred.SemanticReviewRequired;
                inferred.ReviewQuestion = string.IsNullOrWhiteSpace(originalContract.ReviewQuestion) ? inferred.ReviewQuestion : originalContract.ReviewQuestion;
                // MustShow and Reject become case-insensitive unions: inferred entries come first,
                // and original entries are appended only when not already present.
                foreach (var must in originalContract.MustShow.Where(x => !inferred.MustShow.Contains(x, StringComparer.OrdinalIgnoreCase))) inferred.MustShow.Add(must);
                foreach (var reject in originalContract.Reject.Where(x => !inferred.Reject.Contains(x, StringComparer.OrdinalIgnoreCase))) inferred.Reject.Add(reject);
            }
            // The swap is needed because FindCandidates reads the contract from the segment
            // itself. It exists only in memory, and the project is never saved here.
            segment.VisualContract = inferred;
            IReadOnlyList<EditorialCandidate> candidates = new EditorialCandidateDiscoveryService(ws, McpBridgeRuntime.Log)
                .FindCandidates(p, ws.LoadState(), segment, parsedMode, Math.Clamp(max_results, 1, 12));
            return new EditorialCandidateResult { SegmentId = segment.Id, Query = query, Candidates = candidates.ToList() };
        }
        finally
        {
            // The original contract is restored whether discovery returns or throws, including
            // when it was null.
            segment.VisualContract = originalContract;
        }
    }

    /// <summary>
    /// Refuses rows marked DoNotChange. When no query is given, it builds one from the segment's
    /// Visual Contract, then delegates to EditorialSearch anchored on the same segment id.
    /// </summary>
    [McpServerTool(Name = "editorial_find_alternative", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Editorial Workbench alternative search for one segment. If query is blank, WELTETEC derives the literal intent from that segment's Visual Contract. Segments marked do_not_change are deliberately skipped/refused. Returned rows are semantic candidates only until Before/ACTION/After is inspected and an Action Lock is created.")]
    public static EditorialCandidateResult EditorialFindAlternative(
        [Description("Timeline segment ID.")] string segment_id,
        [Description("Optional literal visual query; blank uses the segment's Visual Contract.")] string query = "",
        [Description("alternatives, earlier or later.")] string mode = "alternatives",
        [Description("Maximum candidates 1-12.")] int max_results = 6)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        // The project returned here is discarded; EditorialSearch loads the project again and
        // finds the row by segment_id.
        var (_, segment) = RequireEditorialSegment(ws, segment_id);
        if (segment.DoNotChange)
            throw new InvalidOperationException($"Segment '{segment.Id}' is marked do_not_change. Skip it when searching alternatives for everything else, or explicitly unprotect it first.");
        if (string.IsNullOrWhiteSpace(query))
        {
            var c = segment.VisualContract ?? throw new InvalidOperationException("This segment has no Visual Contract; supply query explicitly.");
            // Joins Actor, RequiredAction, ObjectTarget and RequiredContext, skipping blanks.
            // Actor "Sam" and RequiredAction "kicks" give "Sam kicks". If all four fields are
            // blank, NarrationText is used instead.
            query = string.Join(" ", new[] { c.Actor, c.RequiredAction, c.ObjectTarget, c.RequiredContext }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (string.IsNullOrWhiteSpace(query)) query = c.NarrationText;
        }
        // segment_id was just resolved to an existing row, so EditorialSearch anchors on it rather
        // than using its word-matching fallback.
        return EditorialSearch(query, segment_id, mode, max_results);
    }

    /// <summary>
    /// Forwards every argument unchanged to StartEditorialFineScan.
    /// </summary>
    [McpServerTool(Name = "editorial_fine_scan", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Alias for start_editorial_fine_scan, named after the Editorial Workbench concept. Starts a local Before/ACTION/After Fine Scan and returns a job ID.")]
    public static BridgeJobSnapshot EditorialFineScan(
        [Description("Timeline segment ID.")] string segment_id,
        [Description("Seconds either side of candidate center, 2-20.")] double radius_seconds = 4,
        [Description("Frame interval, 0.10-0.75 seconds.")] double interval_seconds = 0.33,
        [Description("Optional local-source center override. Negative uses segment center.")] double local_center_seconds = -1)
        => StartEditorialFineScan(segment_id, radius_seconds, interval_seconds, local_center_seconds);

    /// <summary>
    /// Starts the scan as a background job and returns its snapshot at once. Callers poll the job
    /// status for the JSON result.
    /// </summary>
    [McpServerTool(Name = "start_editorial_fine_scan", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Runs Editorial Workbench Fine Scan on one segment using local production media. The scan index stores every sample in BOTH local and canonical original time. Poll get_job_status; then use editorial_get_frames or scene-analysis assets to inspect proof.")]
    public static BridgeJobSnapshot StartEditorialFineScan(
        [Description("Timeline segment ID.")] string segment_id,
        [Description("Seconds either side of the candidate center, 2-20.")] double radius_seconds = 4,
        [Description("Frame interval, 0.10-0.75 seconds.")] double interval_seconds = 0.33,
        [Description("Optional local-source center override. Negative uses the segment center.")] double local_center_seconds = -1)
    {
        // Only the project path is captured before the job starts. The job builds its own
        // Workspace and reloads the project, so it works on whatever the file holds when the job
        // runs.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        // The job name embeds the segment id.
        return BridgeJobManager.Start($"editorial_fine_scan_{segment_id}", async ct =>
        {
            var ws = new Workspace(projectPath);
            // A missing segment or a non-editorial project fails inside the job, not in this call.
            var (proj, seg) = RequireEditorialSegment(ws, segment_id);
            var service = new EditorialFineScanService(ws, new ToolLocator(), McpBridgeRuntime.Log);
            var result = await service.CreateAsync(
                proj,
                ws.LoadState(),
                seg,
                radius_seconds,
                interval_seconds,
                local_center_seconds < 0 ? null : local_center_seconds,
                ct).ConfigureAwait(false);
            // The job's result is the scan result serialized with the project's shared JSON
            // options.
            return JsonSerializer.Serialize(result, FcJson.Options);
        });
    }

    /// <summary>
    /// Loads the project and returns the reuse windows built by the director service;
    /// window_seconds is passed through as given.
    /// </summary>
    [McpServerTool(Name = "get_editorial_reuse_heatmap", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Returns project-wide provenance-based scene reuse clusters. Derived clip IDs do not hide reuse: all rows are bucketed on canonical original source windows.")]
    public static List<EditorialReuseWindow> GetEditorialReuseHeatmap(
        [Description("Canonical source-window size in seconds, normally 10.")] double window_seconds = 10)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Reuse heatmap requires a render-ready project.");
        return new EditorialDirectorService(ws, new ToolLocator(), McpBridgeRuntime.Log)
            .BuildReuseHeatmap(doc.RenderProject, window_seconds);
    }

    /// <summary>
    /// Runs the asynchronous verification analysis and blocks until it finishes.
    /// </summary>
    [McpServerTool(Name = "get_editorial_preflight", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Runs Editorial Preflight and returns structured editorial correctness metrics rather than technical-render validity alone: scene evidence, literal Action Locks, narration/action Sync Locks, rendered proof, provenance reuse clusters and unverified semantic Auto-Match rows. include_visual_duplicate_check enables the slower image-based duplicate pass.")]
    public static EditorialReport GetEditorialPreflight(
        [Description("Also run slower visual duplicate analysis.")] bool include_visual_duplicate_check = false,
        [Description("Timeline separation window used by duplicate review, 10-300 seconds.")] double duplicate_window_seconds = 60)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Editorial Preflight requires a render-ready project.");
        // The analysis cannot be cancelled from here because it gets CancellationToken.None.
        // GetAwaiter().GetResult() rethrows the task's own exception instead of wrapping it in an
        // AggregateException.
        return new EditorialVerificationService(ws, new ToolLocator(), McpBridgeRuntime.Log)
            .AnalyzeAsync(doc.RenderProject, ws.LoadState(), include_visual_duplicate_check, CancellationToken.None, duplicate_window_seconds)
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Builds every alignment cue and returns one page of them, starting at a 1-based cue number.
    /// </summary>
    [McpServerTool(Name = "get_alignment_cues", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Returns narration/SRT cues mapped to the exact Timeline rows, current/canonical source IDs and Visual Contracts. MCP/ChatGPT should call this immediately after narration/timeline creation and use the result to plan explicit source-scoped visual intent before downloading/rendering footage.")]
    public static List<McpAlignmentCue> GetAlignmentCues(
        [Description("1-based narration cue to start from.")] int start_cue = 1,
        [Description("Maximum cues to return, 1-500.")] int max_results = 100)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Alignment cues require a render-ready project.");
        var cues = new McpAlignmentReviewService(ws, new ToolLocator(), McpBridgeRuntime.Log).BuildCues(doc.RenderProject);
        // The empty case must return first: with zero cues, Math.Clamp(start_cue, 1, 0) would
        // throw because its minimum exceeds its maximum.
        if (cues.Count == 0) return [];
        // Out-of-range starts are pulled back into range. With 40 cues, start_cue 55 gives index
        // 39 and returns only the last cue, and start_cue 0 gives index 0.
        var first = Math.Clamp(start_cue, 1, cues.Count) - 1;
        // Page size is clamped to 1-500, and Take stops early when fewer cues remain.
        return cues.Skip(first).Take(Math.Clamp(max_results, 1, 500)).ToList();
    }

    /// <summary>
    /// Generates contracts through EditorialVerificationService and saves only when the service
    /// reports changes.
    /// </summary>
    [McpServerTool(Name = "generate_visual_contracts", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Generates narration/SRT-derived Visual Contracts for Timeline rows. replace_existing=true deliberately rebuilds the alignment plan from the current narration and clears stale evidence/action/sync/rendered verification. Run this before Editorial Auto-Match; a technically renderable Timeline without contracts is NOT considered aligned.")]
    public static McpAlignmentContractResult GenerateVisualContracts(
        [Description("Replace existing contracts from the current narration and invalidate stale editorial proof.")] bool replace_existing = false)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var doc = ProjectDocument.Load(ws.ProjectFile);
        if (doc.Kind != ProjectRecipeKind.RenderReady || doc.RenderProject == null)
            throw new InvalidOperationException("Visual Contract generation requires a render-ready project.");
        var p = doc.RenderProject;
        var changed = new EditorialVerificationService(ws, new ToolLocator(), McpBridgeRuntime.Log)
            .GenerateMissingContracts(p, replace_existing);
        // With no changes, nothing is saved and no proof is cleared, even when replace_existing is
        // true. ChangedCount keeps its default.
        if (changed <= 0)
            return new McpAlignmentContractResult { ProjectFile = ws.ProjectFile, Message = "No Visual Contracts needed changes." };
        // The reported ids are every row that now has a contract, not only the rows the service
        // changed.
        var changedIds = p.Timeline.Where(x => x.VisualContract != null).Select(x => x.Id).ToList();
        // After a rebuild, every row with a contract loses all five proof fields: evidence,
        // action, sync, rendered verification and auto-match.
        if (replace_existing)
        {
            foreach (var item in p.Timeline.Where(x => x.VisualContract != null))
            {
                item.EvidenceLock = null;
                item.ActionLock = null;
                item.SyncLock = null;
                item.RenderedVerification = null;
                item.EditorialAutoMatch = null;
            }
        }
        // The save comes after clearing, so the written file never pairs new contracts with old
        // proof. The helper's return value is reported as BackupFile.
        var backup = SaveEditorialProject(ws, p, "generate_visual_contracts",
            $"Generated {changed} narration Visual Contract(s){(replace_existing ? " and invalidated stale editorial proof" : "")}.");
        return new McpAlignmentContractResult
        {
            ProjectFile = ws.ProjectFile,
            ChangedCount = changed,
            ChangedSegmentIds = changedIds,
            BackupFile = backup,
            Message = "Visual Contracts are ready. Apply explicit source/layout constraints where the narration requires them, then solve candidates."
        };
    }

    /// <summary>
    /// Replaces the Visual Contracts of the listed rows with caller-supplied ones and clears their
    /// downstream proof. The project is saved once, after every entry has been applied.
    /// </summary>
    [McpServerTool(Name = "apply_alignment_contracts", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Applies explicit MCP/ChatGPT visual plans to Timeline rows. Input is JSON object/array entries {segment_id, contract:{...FcVisualContract fields...}}. Use allowed_source_ids to prevent wrong-game footage, must_show/reject for concrete semantics, layout_hint='panel' for required split views, and semantic_review_required=true for claims that must be checked in the encoded preview.")]
    public static McpAlignmentContractResult ApplyAlignmentContracts(
        [Description("JSON object or array of {segment_id, contract}. Maximum 100 entries.")] string contracts_json)
    {
        if (string.IsNullOrWhiteSpace(contracts_json)) throw new ArgumentException("contracts_json is required.");
        // The using declaration keeps the JsonDocument alive for the whole method, which the
        // JsonElements taken from it need.
        using var doc = JsonDocument.Parse(contracts_json);
        // A single object is treated as a one-entry list. The 1-100 count check runs before the
        // project is even loaded.
        JsonElement[] entries = doc.RootElement.ValueKind == JsonValueKind.Array
            ? [.. doc.RootElement.EnumerateArray()]
            : [doc.RootElement];
        if (entries.Length == 0 || entries.Length > 100) throw new ArgumentException("Provide 1-100 alignment contracts.");
        var ws = McpBridgeRuntime.RequireWorkspace();
        var projectDoc = ProjectDocument.Load(ws.ProjectFile);
        if (projectDoc.Kind != ProjectRecipeKind.RenderReady || projectDoc.RenderProject == null)
            throw new InvalidOperationException("Alignment contracts require a render-ready project.");
        var project = projectDoc.RenderProject;
        var changed = new List<string>();
        // Any bad entry throws before the save below, so the in-memory edits from earlier entries
        // are dropped and the project file stays untouched.
        foreach (var entry in entries)
        {
            if (!entry.TryGetProperty("segment_id", out var segEl) || string.IsNullOrWhiteSpace(segEl.GetString()))
                throw new ArgumentException("Every alignment contract requires segment_id.");
            if (!entry.TryGetProperty("contract", out var contractEl) || contractEl.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("Every alignment contract requires a contract object.");
            var id = segEl.GetString()!.Trim();
            // Ids are trimmed and matched case-insensitively.
            var segment = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"Timeline segment '{id}' was not found.");
            // Contract fields missing from the JSON keep FcVisualContract's defaults.
            var contract = JsonSerializer.Deserialize<FcVisualContract>(contractEl.GetRawText(), FcJson.Options)
                ?? throw new InvalidOperationException($"Could not parse Visual Contract for '{id}'.");
            // A blank narration falls back to the row's current contract narration, then to the
            // row name.
            if (string.IsNullOrWhiteSpace(contract.NarrationText)) contract.NarrationText = segment.VisualContract?.NarrationText ?? segment.Name;
            // A blank GeneratedFrom, or the value "narration", is relabelled "mcp_alignment_plan".
            // Any other caller value is kept.
            if (string.IsNullOrWhiteSpace(contract.GeneratedFrom) || contract.GeneratedFrom.Equals("narration", StringComparison.OrdinalIgnoreCase)) contract.GeneratedFrom = "mcp_alignment_plan";
            segment.VisualContract = contract;
            // A changed plan invalidates every downstream proof/lock.
            segment.EvidenceLock = null;
            segment.ActionLock = null;
            segment.SyncLock = null;
            segment.RenderedVerification = null;
            segment.EditorialAutoMatch = null;
            // If one segment appears twice in the input, the later entry's contract wins and the
            // id is listed twice in the result.
            changed.Add(segment.Id);
        }
        // The saved message names at most 20 ids and adds an ellipsis after them. With 25 changed
        // rows, it lists the first 20 followed by ", …".
        var backup = SaveEditorialProject(ws, project, "alignment_contracts",
            $"Applied explicit alignment plan to {changed.Count} Timeline row(s): {string.Join(", ", changed.Take(20))}{(changed.Count > 20 ? ", …" : "")}.");
        return new McpAlignmentContractResult
        {
            ProjectFile = ws.ProjectFile,
            ChangedCount = changed.Count,
            ChangedSegmentIds = changed,
            BackupFile = backup,
            Message = "Alignment contracts applied; stale semantic/action/sync/rendered proof was cleared for the changed rows."
        };
    }
}
