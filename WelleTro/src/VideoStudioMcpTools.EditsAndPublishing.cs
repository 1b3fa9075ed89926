/*
 * Exposes MCP tools that change a render-ready project's sources, record below-minimum quality
 * decisions, start background jobs, hand timeline and narration edits to McpFastProjectService,
 * and read or write the YouTube publishing pack. The synchronous editors follow one path: resolve
 * the active workspace, load the project, check that it is render-ready, change the loaded model,
 * copy a timestamped backup, save with FcJson, then call NotifyProjectContentChanged and publish
 * activity lines. The job starters keep only the project file path. Inside the BridgeJobManager
 * callback they build a fresh Workspace and services, so the work runs against that path rather
 * than the caller's workspace object. Invalid arguments are reported by throwing
 * InvalidOperationException or ArgumentException.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System.Linq;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Dispatches on the "action" field of operation_json. The add/replace, edit and remove
    /// branches each change fc.Sources in memory. The shared tail then saves the project, notifies
    /// listeners and returns the new source count, the IDs touched and the backup path.
    /// </summary>
    [McpServerTool(Name = "edit_sources", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("Adds, edits, replaces or removes render-ready project sources directly. This mirrors the Sources tab's project-level editing without a modal dialog. operation_json supports add/edit/replace/remove_keep/remove_delete. edit accepts original_id plus a complete source object and safely updates timeline references when the ID changes; remove_delete only deletes media physically inside the current project workspace and never external linked files.")]
    public static McpSourceEditResult EditSources([Description("Source operation JSON. add/replace use a source object with id,title,url,local_file,credit,credit_url,preferred_height,min_height,notes. edit also requires original_id and may change source.id.")] string operation_json)
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var project = ProjectDocument.Load(workspace.ProjectFile);
        if (project.Kind != ProjectRecipeKind.RenderReady) throw new InvalidOperationException("Source editing requires a render-ready format-2 project.");
        var fc = project.RenderProject;
        // Malformed JSON throws from Parse before any backup is written or the project is changed.
        using var doc = JsonDocument.Parse(operation_json);
        var root = doc.RootElement;
        // A missing or non-string action becomes null, which matches no branch and reaches the
        // final else that throws.
        var action = root.TryGetProperty("action", out var av) ? av.GetString()?.Trim().ToLowerInvariant() : null;
        var changed = new List<string>();
        string? backup = null;
        // The backup is skipped when the project file is absent, so BackupFile is null in the
        // result. The name is the project stem, a yyyyMMdd_HHmmss local timestamp, "_mcp_sources"
        // and the extension from BackupProjectExtension.
        if (File.Exists(workspace.ProjectFile))
        {
            var backupDir = workspace.BackupsDir;
            Directory.CreateDirectory(backupDir);
            backup = Path.Combine(backupDir, $"{Path.GetFileNameWithoutExtension(workspace.ProjectFile)}_{DateTime.Now:yyyyMMdd_HHmmss}_mcp_sources{ProjectFileTypes.BackupProjectExtension(workspace.ProjectFile)}");
            // Overwrite is allowed, so two edits within the same second reuse one backup name and
            // the later copy wins.
            File.Copy(workspace.ProjectFile, backup, true);
        }
        if (action is "add" or "replace")
        {
            if (!root.TryGetProperty("source", out var sv)) throw new InvalidOperationException("source object is required.");
            var source = JsonSerializer.Deserialize<FcSource>(sv.GetRawText(), FcJson.Options) ?? throw new InvalidOperationException("source could not be parsed.");
            if (string.IsNullOrWhiteSpace(source.Id)) throw new InvalidOperationException("source.id is required.");
            // Both quality flags are cleared, so an added or replaced source never inherits an
            // earlier below-minimum approval or pending review.
            source.AllowBelowMinimum = false; source.QualityReviewPending = false;
            // IDs match case-insensitively, so "Intro" and "intro" count as the same source for
            // the add and replace checks.
            var existing = fc.Sources.FindIndex(x => string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase));
            if (action == "add" && existing >= 0) throw new InvalidOperationException("Source '" + source.Id + "' already exists. Use replace.");
            if (action == "replace" && existing < 0) throw new InvalidOperationException("Source '" + source.Id + "' was not found.");
            // A replace keeps the list position of the entry it overwrites, and an add appends at
            // the end.
            if (existing >= 0) fc.Sources[existing] = source; else fc.Sources.Add(source);
            changed.Add(source.Id);
        }
        else if (action == "edit")
        {
            var originalId = root.TryGetProperty("original_id", out var oe) ? oe.GetString()?.Trim() : null;
            if (string.IsNullOrWhiteSpace(originalId)) throw new InvalidOperationException("original_id is required for edit.");
            if (!root.TryGetProperty("source", out var sv)) throw new InvalidOperationException("source object is required.");
            var source = JsonSerializer.Deserialize<FcSource>(sv.GetRawText(), FcJson.Options) ?? throw new InvalidOperationException("source could not be parsed.");
            if (string.IsNullOrWhiteSpace(source.Id)) throw new InvalidOperationException("source.id is required.");
            var existingIndex = fc.Sources.FindIndex(x => string.Equals(x.Id, originalId, StringComparison.OrdinalIgnoreCase));
            if (existingIndex < 0) throw new InvalidOperationException("Source '" + originalId + "' was not found.");
            // A rename is refused only when the new ID belongs to another source. A change of case
            // alone, such as "clip1" to "Clip1", is treated as the same ID and passes.
            if (!string.Equals(originalId, source.Id, StringComparison.OrdinalIgnoreCase) && fc.Sources.Any(x => string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Source ID '" + source.Id + "' already exists.");
            var previous = fc.Sources[existingIndex];
            // Null and empty compare as equal, and the comparison ignores case. An old Url "a.mp4"
            // with LocalFile null against a new Url "A.MP4" with LocalFile "" therefore counts as
            // unchanged media.
            var unchangedMedia = string.Equals(previous.Url ?? "", source.Url ?? "", StringComparison.OrdinalIgnoreCase) && string.Equals(previous.LocalFile ?? "", source.LocalFile ?? "", StringComparison.OrdinalIgnoreCase);
            // The quality flags survive only when both Url and LocalFile are unchanged. Any media
            // change resets them to false, so the new file must be judged again.
            source.AllowBelowMinimum = unchangedMedia && previous.AllowBelowMinimum;
            source.QualityReviewPending = unchangedMedia && previous.QualityReviewPending;
            fc.Sources[existingIndex] = source;
            // After a rename, the timeline rows and their alternatives that point at the old ID
            // are rewritten. Without this they would refer to an ID that no longer exists in
            // Sources.
            if (!string.Equals(originalId, source.Id, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var timeline in fc.Timeline)
                {
                    if (string.Equals(timeline.SourceId, originalId, StringComparison.OrdinalIgnoreCase)) timeline.SourceId = source.Id;
                    foreach (var alternative in timeline.SourceAlternatives) if (string.Equals(alternative.SourceId, originalId, StringComparison.OrdinalIgnoreCase)) alternative.SourceId = source.Id;
                }
            }
            var state = workspace.LoadState();
            // With unchanged media, the cached state entry moves to the new key so the existing
            // measurement is reused. Otherwise the entry is dropped under both the old and the new
            // ID, so no stale measurement stays attached to the edited source.
            if (unchangedMedia && state.Sources.TryGetValue(originalId, out var cachedState)) { state.Sources.Remove(originalId); state.Sources[source.Id] = cachedState; }
            else { state.Sources.Remove(originalId); if (!string.Equals(originalId, source.Id, StringComparison.OrdinalIgnoreCase)) state.Sources.Remove(source.Id); }
            workspace.SaveState(state);
            changed.Add(source.Id);
        }
        else if (action is "remove_keep" or "remove_delete")
        {
            if (!root.TryGetProperty("source_ids", out var idArray) || idArray.ValueKind != JsonValueKind.Array) throw new InvalidOperationException("source_ids array is required.");
            // Blank IDs are discarded and matching ignores case. IDs that match no source are
            // silently ignored, so changed lists only sources that actually existed.
            var ids = idArray.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var selected = fc.Sources.Where(x => ids.Contains(x.Id)).ToList();
            changed.AddRange(selected.Select(x => x.Id));
            if (action == "remove_delete")
            {
                // The trailing separator keeps a sibling folder from passing the prefix test. With
                // root "C:\proj", the path "C:\proj2\a.mp4" does not start with "C:\proj\" and is
                // kept.
                var projectRoot = Path.GetFullPath(workspace.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var source in selected)
                {
                    // A source with no media found on disk is skipped, and its project entry is
                    // still removed below.
                    var media = SourceLocalMediaResolver.FindExistingMedia(workspace, source);
                    if (media is null) continue;
                    var full = Path.GetFullPath(media);
                    // Media outside the workspace root is only logged. Only the source entry is
                    // removed from the project, never that file.
                    if (!full.StartsWith(projectRoot, StringComparison.OrdinalIgnoreCase)) { McpBridgeRuntime.Log("MCP source remove kept external linked media: " + full); continue; }
                    // A failed delete is logged as a warning and does not stop the loop or the
                    // removal from the project.
                    try { File.Delete(full); McpBridgeRuntime.Log("MCP source remove deleted project media: " + full); }
                    catch (Exception ex) { McpBridgeRuntime.Log("WARNING: Could not delete project media: " + ex.Message); }
                }
            }
            fc.Sources.RemoveAll(x => ids.Contains(x.Id));
            // Alternatives that reference a removed ID are pruned from every timeline row, so
            // choose-alternative cannot pick a source that is gone.
            foreach (var timeline in fc.Timeline) timeline.SourceAlternatives.RemoveAll(x => ids.Contains(x.SourceId));
        }
        else throw new InvalidOperationException("action must be add, edit, replace, remove_keep or remove_delete.");
        // Saving happens only after a branch completes. Any throw above leaves the project file as
        // it was.
        FcJson.Save(workspace.ProjectFile, fc);
        BridgeSharedState.NotifyProjectContentChanged(workspace.ProjectFile);
        McpActivityRelay.Publish($"[ChatGPT] Source definitions updated: {changed.Count} source(s) changed.", "mcp.activity", workspace.ProjectFile);
        McpActivityRelay.Publish("[ChatGPT] Project saved: " + workspace.ProjectFile, "mcp.activity", workspace.ProjectFile);
        if (!string.IsNullOrWhiteSpace(backup)) McpActivityRelay.Publish("[ChatGPT] Safety backup: " + backup, "mcp.activity", workspace.ProjectFile);
        // SourceCount is taken after the change, so it reflects adds and removals.
        return new McpSourceEditResult { SourceCount = fc.Sources.Count, ChangedSourceIds = changed, BackupFile = backup };
    }

    /// <summary>
    /// Sets the AllowBelowMinimum and QualityReviewPending flags on the named sources. Approve sets
    /// allow and clears pending, review sets pending and clears allow, and strict clears both. The
    /// tool then backs up and saves the project.
    /// </summary>
    [McpServerTool(Name = "set_below_minimum_quality_decision", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Sets an EXPLICIT project-local below-minimum decision for already-known source IDs. decision=approve accepts the lower quality and clears Review pending; use approve only when the user explicitly authorized below-minimum acceptance for this project/request. decision=review keeps/returns the source to Quality review pending; decision=strict clears both flags so final Technical Preflight blocks below-minimum media. This never creates a global preference and always writes a safety backup.")]
    public static McpQualityDecisionResult SetBelowMinimumQualityDecision([Description("Exact source IDs in the current render-ready .ftproject.")] string[] source_ids, [Description("approve, review, or strict. approve requires explicit user authorization; review is the safe default when the user has not authorized acceptance.")] string decision = "review")
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var document = ProjectDocument.Load(workspace.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null) throw new InvalidOperationException("Below-minimum quality decisions require a render-ready format-2 project.");
        var selectedDecision = decision.Trim().ToLowerInvariant();
        // Alias names are folded onto the three canonical decisions before validation. For
        // example, "Review-Later" is trimmed and lowercased to "review-later", which becomes
        // "review".
        if (selectedDecision is "pending" or "review_later" or "review-later") selectedDecision = "review";
        if (selectedDecision is "allow" or "accept") selectedDecision = "approve";
        if (selectedDecision is "none" or "fail") selectedDecision = "strict";
        if (selectedDecision is not ("approve" or "review" or "strict")) throw new InvalidOperationException("decision must be approve, review, or strict.");
        // A null array is treated as empty, and empty or whitespace entries are dropped. This
        // leaves the count check below as the single guard against an empty request.
        var ids = (source_ids ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0) throw new InvalidOperationException("At least one source_id is required.");
        var project = document.RenderProject!;
        var selected = project.Sources.Where(source => ids.Contains(source.Id)).ToList();
        // Every requested ID without a matching source is collected, so one error lists all
        // missing IDs at once instead of stopping at the first.
        var missing = ids.Where(id => selected.All(source => !string.Equals(source.Id, id, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (missing.Length != 0) throw new InvalidOperationException("Source(s) not found: " + string.Join(", ", missing));
        var state = workspace.LoadState();
        foreach (var source in selected)
        {
            // The required height is the largest of 1080, the source's MinHeight and the project's
            // MinimumSourceHeight. MinHeight 720 with a project minimum of 900 gives 1080, and
            // MinHeight 1440 gives 1440.
            var required = Math.Max(1080, Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight));
            // A source counts as known-below-minimum if either flag is already set, or if the
            // cached state holds a positive height below the required height. A measured 720
            // against 1080 qualifies, and a height of 0 never does.
            var knownMeasurement = source.QualityReviewPending || source.AllowBelowMinimum || (state.Sources.TryGetValue(source.Id, out var measurement) && measurement.Height > 0 && measurement.Height < required);
            // Only strict is accepted for a source with no such evidence. A throw here leaves the
            // earlier in-memory flag changes unsaved, because the save happens after the loop.
            if (selectedDecision is "approve" or "review" && !knownMeasurement) throw new InvalidOperationException("Source '" + source.Id + "' is not currently known to be below minimum/review-pending. Approval/review is intentionally limited to a verified project-local quality exception.");
            if (selectedDecision == "approve") { source.AllowBelowMinimum = true; source.QualityReviewPending = false; }
            else if (selectedDecision == "review") { source.AllowBelowMinimum = false; source.QualityReviewPending = true; }
            else { source.AllowBelowMinimum = false; source.QualityReviewPending = false; }
        }
        // The backup is written only after every source passes validation, so a rejected request
        // leaves no backup behind.
        var backup = Path.Combine(workspace.BackupsDir, $"{Path.GetFileNameWithoutExtension(workspace.ProjectFile)}_{DateTime.Now:yyyyMMdd_HHmmss}_mcp_quality{ProjectFileTypes.BackupProjectExtension(workspace.ProjectFile)}");
        Directory.CreateDirectory(workspace.BackupsDir); File.Copy(workspace.ProjectFile, backup, true);
        FcJson.Save(workspace.ProjectFile, project); BridgeSharedState.NotifyProjectContentChanged(workspace.ProjectFile);
        McpBridgeRuntime.Log($"MCP project-local below-minimum decision '{selectedDecision}' applied to {selected.Count} source(s).");
        McpActivityRelay.Publish($"[ChatGPT] Below-minimum quality decision: {selectedDecision} for {selected.Count} source(s).", "mcp.activity", workspace.ProjectFile);
        McpActivityRelay.Publish("[ChatGPT] Project saved: " + workspace.ProjectFile, "mcp.activity", workspace.ProjectFile);
        McpActivityRelay.Publish("[ChatGPT] Safety backup: " + backup, "mcp.activity", workspace.ProjectFile);
        // SourceIds uses the project's own spelling of each ID, not the caller's casing.
        return new McpQualityDecisionResult { ProjectFile = workspace.ProjectFile, Decision = selectedDecision, SourceIds = selected.Select(x => x.Id).ToList(), BackupFile = backup };
    }

    /// <summary>
    /// Validates the IDs and profile synchronously, then starts a background job whose result
    /// string becomes the job outcome.
    /// </summary>
    [McpServerTool(Name = "start_ai_upscale_quality_review_sources", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("AI-rescues selected local Quality-review-pending short Timeline sources to the project's required height. This is the MCP equivalent of Timeline -> AI Upscale Selected Review Clip(s): it NEVER silently approves below-minimum quality, preserves canonical provenance, remaps both normal Timeline rows and panel sources, and clears stale rendered/editorial proof. profile='2d' is recommended for retro/anime/sprite/JRPG footage; profile='general' uses Best Quality. Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartAiUpscaleQualityReviewSources([Description("Exact source IDs currently marked Quality review pending.")] string[] source_ids, [Description("AI mode: '2d'/'anime' for Fast 2D / Anime, or 'general'/'best' for Best Quality.")] string profile = "2d")
    {
        // Duplicate IDs are removed case-insensitively, so a source listed twice is processed
        // once.
        var ids = (source_ids ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (ids.Length == 0) throw new InvalidOperationException("At least one source_id is required.");
        var normalized = profile.Trim().ToLowerInvariant();
        // An unknown profile throws here, before any job is created, so the caller gets the error
        // directly rather than through job status.
        var aiProfile = normalized switch { "2d" or "anime" or "fast" or "fast 2d" or "fast 2d / anime" => AiUpscaleProfile.AnimeSprite, "game" or "ui safe" or "ui_safe" or "game fidelity" or "game_fidelity" => AiUpscaleProfile.GameFidelity, "best" or "general" or "best quality" => AiUpscaleProfile.General, _ => throw new InvalidOperationException("profile must be 'game'/'game_fidelity', '2d'/'anime', or 'general'/'best'.") };
        // Only the path is captured. The job constructs its own Workspace from it when it runs.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("ai_quality_rescue", async ct =>
        {
            var service = new McpQualityAiRescueService(new Workspace(projectPath), new ToolLocator(), McpBridgeRuntime.Log);
            // The callback's index is treated as the item in progress. For index 3 of 5 it reports
            // "[3/5] detail" with 2 completed items. The fraction is clamped to the range 0 to 1.
            var result = await service.RunAsync(ids, aiProfile, ct, (index, total, detail, fraction) => BridgeJobManager.ReportProgress("AI quality rescue", $"[{index}/{total}] {detail}", Math.Clamp(fraction, 0, 1), currentItem: detail, completedItems: Math.Max(0, index - 1), totalItems: total)).ConfigureAwait(false);
            // The notification and activity lines are sent only after RunAsync returns. A failed
            // or cancelled run throws before reaching them.
            BridgeSharedState.NotifyProjectContentChanged(projectPath);
            McpActivityRelay.Publish("[ChatGPT] " + result, "mcp.activity", projectPath);
            McpActivityRelay.Publish("[ChatGPT] Project saved: " + projectPath, "mcp.activity", projectPath);
            return result;
        });
    }

    /// <summary>
    /// Starts a job that downloads a single source through DownloadService. It fails the job when
    /// the service records a failure or when no local file can be found afterwards.
    /// </summary>
    [McpServerTool(Name = "start_download_source", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = true, UseStructuredContent = true), Description("Downloads one named source only, using the same local/authenticated DownloadService as the Sources-tab command. Poll get_job_status.")]
    public static BridgeJobSnapshot StartDownloadSource([Description("Exact project source ID.")] string source_id)
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        // The job name includes the raw source_id, so downloads for different sources get distinct
        // names.
        return BridgeJobManager.Start("download_source_" + source_id, async ct =>
        {
            var workspace = new Workspace(projectPath);
            var document = ProjectDocument.Load(projectPath);
            // The project is loaded and checked inside the job, so a missing source or the wrong
            // project kind shows up as a job failure, not as a synchronous error.
            if (document.Kind != ProjectRecipeKind.RenderReady) throw new InvalidOperationException("Downloading requires a render-ready format-2 project.");
            var project = document.RenderProject!;
            var source = project.Sources.FirstOrDefault(s => string.Equals(s.Id, source_id, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Source not found: " + source_id);
            // Signed-in browser cookies come from Settings → Download Authentication inside the
            // download service.
            var service = new DownloadService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
            await service.DownloadOneAsync(project, source.Id, ct).ConfigureAwait(false);
            // Only the first recorded failure is reported. One source is requested, and its
            // failure kind and detail go into the message.
            if (service.FailedSources.FirstOrDefault() is { } failure)
                throw new InvalidOperationException($"Download of '{source.Id}' failed: {failure.Kind}. {failure.Detail}");
            // The short ID is expanded with ResolveFullSourceId before the lookup. A completed
            // call that still leaves no file is turned into an error.
            var file = service.FindDownloadedSource(DownloadService.ResolveFullSourceId(project, source.Id))
                       ?? throw new InvalidOperationException($"Download of '{source.Id}' left no local media file.");
            return "Downloaded '" + source.Id + "' to " + file;
        });
    }

    /// <summary>
    /// Passes the raw JSON straight to McpFastProjectService.EditTimeline. Parsing, backup and
    /// saving all happen there.
    /// </summary>
    [McpServerTool(Name = "edit_timeline", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("FAST targeted timeline editor that saves the CURRENT project file in place with one safety backup and refreshes WELTETEC automatically. Send one JSON object or an array (max 50). action='patch' uses {segment_id, patch:{source_start,duration,speed,source_id,timeline_start,overlay,portrait_focus_x,source_audio_mode,music_mode,do_not_change,...}, ripple:true}; action='choose_alternative' uses {segment_id, rank, ripple:true}. Set do_not_change:true to protect a segment; protected segments refuse footage/timing/alternative edits until explicitly unprotected. When the user asks for alternatives/changes for everything else, read get_timeline and skip doNotChange=true rows. Duration changes ripple later rows by default, and the result returns compact final values for every affected row so a verification read is usually unnecessary. Prefer this over rewriting the full project or apply_revision for ordinary timing/source/overlay changes. Structural insert/remove still use apply_revision.")]
    public static McpFastEditResult EditTimeline([Description("Compact edit JSON object or array. Example: [{\"action\":\"patch\",\"segment_id\":\"seg_011\",\"patch\":{\"source_start\":337.2,\"duration\":18},\"ripple\":true}]")] string edits_json) => McpFastProjectService.EditTimeline(edits_json);

    /// <summary>
    /// Hands the narration JSON to McpFastProjectService.EditNarrationAsync and returns its task
    /// unawaited.
    /// </summary>
    [McpServerTool(Name = "edit_narration", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("FAST non-destructive narration editor. Saves the current project in place, keeps SRT timing synchronized and refreshes WELTETEC. For add, ripple defaults true and shifts later video timing by the audio edit's duration change. Use ripple:false when the Timeline ALREADY contains the visual-only time you want to occupy (for example pause narration for one existing segment, then resume afterwards) so audio/SRT are delayed while video timing stays fixed. operation_json supports {action:'add',ripple:true|false,edit:{type:'insert_pause|remove_range|speed_range|replace_range',start_seconds,duration,speed,asset,subtitle_asset}}, {action:'remove_last'} or {action:'clear'}.")]
    public static Task<McpFastEditResult> EditNarration([Description("Compact narration operation JSON.")] string operation_json) => McpFastProjectService.EditNarrationAsync(operation_json);

    /// <summary>
    /// Builds a publishing service for the current workspace and returns its GetContext result
    /// directly.
    /// </summary>
    [McpServerTool(Name = "get_youtube_publish_context", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Returns the current project's YouTube publishing context: project name/notes, source-credit block, source URLs, subtitle files, latest rendered MP4 and whether a publishing pack already exists. Use this before creating titles, descriptions or thumbnail plans.")]
    public static YouTubePublishContext GetYouTubePublishContext() => new YouTubePublishingService(McpBridgeRuntime.RequireWorkspace(), new ToolLocator(), McpBridgeRuntime.Log).GetContext();

    [McpServerTool(Name = "get_youtube_publish_package", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Reads the saved YouTube publishing pack for the current project. The pack stores A/B title variants, description variants, automatic source-appending preference and thumbnail plans. If no pack exists, returns Exists=false.")]
    public static YouTubePublishPackageResult GetYouTubePublishPackage()
    {
        var service = new YouTubePublishingService(McpBridgeRuntime.RequireWorkspace(), new ToolLocator(), McpBridgeRuntime.Log);
        // A missing pack is reported through Exists=false rather than an exception, with File
        // still set to the expected path.
        if (!File.Exists(service.PackagePath)) return new YouTubePublishPackageResult { File = service.PackagePath, Exists = false };
        // The pack text is returned as raw JSON without parsing, so its content is not validated
        // here.
        return new YouTubePublishPackageResult { File = service.PackagePath, Exists = true, Json = File.ReadAllText(service.PackagePath) };
    }

    [McpServerTool(Name = "write_youtube_publish_package", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("Writes a complete YouTube publishing pack JSON into the current Video Studio workspace. Use this to save polished title/description variants and A/B/C thumbnail plans directly from ChatGPT. Project source links can be appended automatically by Video Studio, so descriptions do not need to duplicate the source block.")]
    public static YouTubePublishWriteResult WriteYouTubePublishPackage([Description("Complete format_version 1 YouTube publishing package JSON. Include titles, descriptions and optional thumbnail variants.")] string package_json)
    {
        var service = new YouTubePublishingService(McpBridgeRuntime.RequireWorkspace(), new ToolLocator(), McpBridgeRuntime.Log);
        // The JSON is parsed before Save is called. The returned counts come from the parsed
        // package, not from the file on disk.
        var package = YouTubePublishingService.ParsePackageJson(package_json);
        var path = service.Save(package);
        return new YouTubePublishWriteResult { File = path, TitleVariants = package.Titles.Count, DescriptionVariants = package.Descriptions.Count, ThumbnailVariants = package.Thumbnails.Count };
    }

    /// <summary>
    /// Starts a job that reads the saved pack from disk and renders its thumbnails. The job result
    /// is the list of output paths.
    /// </summary>
    [McpServerTool(Name = "start_render_youtube_thumbnails", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("Starts rendering all thumbnail variants from the saved YouTube publishing pack using the user's local rendered MP4 and FFmpeg. Creates 1280x720 PNG candidates directly in Output (no Output/YouTube subfolder). Returns a job_id; poll get_job_status.")]
    public static BridgeJobSnapshot StartRenderYouTubeThumbnails()
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("render_youtube_thumbnails", async ct =>
        {
            var workspace = new Workspace(projectPath);
            var service = new YouTubePublishingService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
            // The pack file is checked and read inside the job, so a pack saved after the job is
            // queued but before it runs is still picked up.
            if (!File.Exists(service.PackagePath)) throw new FileNotFoundException("No YouTube publishing pack exists yet. Create one with write_youtube_publish_package first.", service.PackagePath);
            var package = YouTubePublishingService.ParsePackageJson(File.ReadAllText(service.PackagePath));
            var outputs = await service.RenderThumbnailsAsync(package, ct).ConfigureAwait(false);
            // The output paths are joined one per line to form the job's result string.
            return string.Join(Environment.NewLine, outputs);
        });
    }

    /// <summary>
    /// Parses the asset list, builds a collage through WebpageImageMontageService, and returns the
    /// saved file's path as text plus its bytes as a PNG image block.
    /// </summary>
    [McpServerTool(Name = "create_official_source_thumbnail", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = true), Description("Downloads only the explicitly supplied official-source image URLs and creates a 1280x720 PNG collage using crop/resize/geometric clipping only. No generative AI, redraw, face synthesis or style transformation is performed. assets_json is a JSON array of {url,referer,focus_x,focus_y}. Returns the exact PNG as an MCP image.")]
    public static IEnumerable<ContentBlock> CreateOfficialSourceThumbnail([Description("JSON array of 3-6 exact official image assets: [{url,referer,focus_x,focus_y}, ...].")] string assets_json, [Description("Output PNG filename stem, without a path.")] string output_name = "official_source_thumbnail")
    {
        // Blank input is rejected before deserialization, and a JSON null literal is rejected by
        // the throw on the next line.
        if (string.IsNullOrWhiteSpace(assets_json)) throw new ArgumentException("assets_json is required.");
        var assets = JsonSerializer.Deserialize<List<WebThumbnailAsset>>(assets_json, FcJson.Options) ?? throw new InvalidOperationException("Could not parse assets_json.");
        // The URL check is the only per-asset validation here. Focus and referer values are passed
        // through unchanged.
        if (assets.Any(asset => string.IsNullOrWhiteSpace(asset.Url))) throw new InvalidOperationException("Every official thumbnail asset requires a URL.");
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var service = new WebpageImageMontageService(new ToolLocator(), McpBridgeRuntime.Log);
        // The async build is blocked on synchronously with no cancellation token, so this tool
        // call does not return until the collage is finished.
        var path = service.BuildThumbnailCollageAsync(workspace, output_name, assets, CancellationToken.None).GetAwaiter().GetResult();
        // The PNG is read back from the path the service returned, so the image block matches the
        // file written in the workspace.
        return new ContentBlock[] { new TextContentBlock { Text = "Official-source thumbnail (non-generative crop/resize collage): " + path }, ImageContentBlock.FromBytes(File.ReadAllBytes(path), "image/png") };
    }
}
