/*
 * Exposes narration work as MCP tools: chapter edits on the narration script, background
 * generation jobs for full scripts, chapters or selections, audition takes, and listing, playback,
 * approval and deletion of stored takes. Every tool first resolves the current workspace through
 * McpBridgeRuntime.RequireWorkspace. The long-running tools validate their arguments up front,
 * then hand an async callback to BridgeJobManager.Start. That callback rebuilds a Workspace from
 * the captured project path, reports progress and returns serialized JSON. Full and chapter
 * generation must pass ValidateNarrationGenerationQualityGate before any synthesis starts, while
 * selection auditions skip it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Applies exactly one chapter operation to the loaded script text and passes the whole edited
    /// text to SetNarrationScript. The action is trimmed and lower-cased, so " Add" and "add"
    /// behave the same. A missing action becomes null and falls to the default branch, which
    /// throws.
    /// </summary>
    [McpServerTool(Name = "edit_narration_chapters", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true), Description("Adds, renames or deletes a Narration Studio chapter without rewriting project JSON. operation_json examples: {action:'add',title:'Intro',insert_at:0}; {action:'rename',chapter_index:2,title:'Chapter 3'}; {action:'delete',chapter_index:2}.")]
    public static NarrationScriptResult EditNarrationChapters([Description("Chapter edit operation JSON. chapter_index is zero-based.")] string operation_json)
    {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var loaded = NarrationScriptService.Load(workspace);
        // Malformed JSON throws here, before any script edit, and the parsed document is disposed
        // when the method returns.
        using var doc = JsonDocument.Parse(operation_json);
        var root = doc.RootElement;
        var action = root.TryGetProperty("action", out var actionElement) ? actionElement.GetString()?.Trim().ToLowerInvariant() : null;
        var script = loaded.Text;
        switch (action)
        {
            case "add":
                {
                    // A title that is absent or JSON null becomes "New Chapter".
                    var title = root.TryGetProperty("title", out var e) ? e.GetString() ?? "New Chapter" : "New Chapter";
                    // Without an integral insert_at, the index falls back to script.Length, which
                    // is the character length of the script text and not a chapter count.
                    var index = root.TryGetProperty("insert_at", out var ei) && ei.TryGetInt32(out var i) ? i : script.Length;
                    script = NarrationChapterService.AddChapter(script, title, index);
                    break;
                }
            case "rename":
                {
                    // Rename and delete need a numeric chapter_index that fits in an Int32.
                    // Without one, the tool throws and the script is left unchanged.
                    if (!root.TryGetProperty("chapter_index", out var ci) || !ci.TryGetInt32(out var index)) throw new InvalidOperationException("chapter_index is required.");
                    // As in the add branch, an absent or null title falls back to "New Chapter".
                    var title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "New Chapter" : "New Chapter";
                    script = NarrationChapterService.RenameChapter(script, index, title);
                    break;
                }
            case "delete":
                {
                    if (!root.TryGetProperty("chapter_index", out var ci) || !ci.TryGetInt32(out var index)) throw new InvalidOperationException("chapter_index is required.");
                    script = NarrationChapterService.DeleteChapter(script, index);
                    break;
                }
            default:
                throw new InvalidOperationException("action must be add, rename or delete.");
        }
        // The result of SetNarrationScript for the edited text is what the tool returns.
        return SetNarrationScript(script);
    }

/// <summary>
/// The mode is checked synchronously, so a bad value fails the tool call itself rather than a
/// started job. Only the project path is captured, and the job builds its own Workspace and
/// automation service from it.
/// </summary>
[McpServerTool(Name = "start_generate_narration", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = true, UseStructuredContent = true), Description("Starts Chatterbox narration directly through WELTETEC. For chapters/full, generation is BLOCKED until the pronunciation quality gate is resolved: no pending Research + Auto Learn requests, unresolved risky terms, or in-use text-only pronunciation rules. Use narration_quality_review, web-research ambiguous names/acronyms when useful, listen/retry bounded audition batches, and save GLOBAL Natural Guides. mode='selection' remains available for auditions. Generation completion is NOT final narration approval: afterwards audit repeated sensitive terms with get_pronunciation_occurrences + get_project_audio_clip and review important sentence delivery/emotion before preview approval. Poll get_job_status.")]
    public static BridgeJobSnapshot StartGenerateNarration(
        [Description("chapters, full, or selection")] string mode = "chapters",
        [Description("For mode=full, attach generated WAV/SRT to the project.")] bool use_as_project_narration = true,
        [Description("Required only for mode=selection.")] string? selection_text = null)
    {
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        // A null mode is treated as "chapters" before trimming and lower-casing.
        var normalizedMode = (mode ?? "chapters").Trim().ToLowerInvariant();
        if (normalizedMode is not ("chapters" or "full" or "selection"))
            throw new InvalidOperationException("mode must be chapters, full or selection.");
        return BridgeJobManager.Start("generate_narration_" + normalizedMode, async (ct) =>
        {
            // Selection mode skips the gate so that auditions stay possible while pronunciation
            // issues are still open.
            if (normalizedMode is "chapters" or "full")
            {
                BridgeJobManager.ReportProgress("Narration preflight", "Checking pronunciation quality gate", 0.01);
                // If the gate fails it throws, which ends the job before any runtime is
                // constructed or audio is produced.
                ValidateNarrationGenerationQualityGate(projectPath);
            }

            var ws = new Workspace(projectPath);
            var automation = new NarrationAutomationService(
                ws,
                new ToolLocator(),
                McpBridgeRuntime.Log,
                NarrationRuntimeFor(projectPath),
                QwenNarrationRuntimeFor(projectPath));

            NarrationAutomationResult result;
            switch (normalizedMode)
            {
                case "chapters":
                    result = await automation.GenerateAllChaptersAndUseAsync(ct, (current, total, title) =>
                    {
                        // Progress runs from 0.05 to 0.90 and counts completed chapters as current
                        // - 1. With total 4 and current 3: 0.05 + 0.85 * (2/4) = 0.475. A
                        // non-positive total pins progress at 0.05.
                        var p = total <= 0 ? 0.05 : 0.05 + (0.85 * Math.Clamp((current - 1) / (double)total, 0, 1));
                        BridgeJobManager.ReportProgress("Generating narration", $"Chapter {current}/{total}: {title}", p, false, title, Math.Max(0, current - 1), total, null, "");
                    }).ConfigureAwait(false);
                    break;
                case "full":
                    BridgeJobManager.ReportProgress("Generating narration", "Full script through Chatterbox", 0.05);
                    result = await automation.GenerateWholeScriptAsync(use_as_project_narration, ct).ConfigureAwait(false);
                    break;
                case "selection":
                    BridgeJobManager.ReportProgress("Generating narration", "Selection take through Chatterbox", 0.05);
                    // A null selection_text is passed on as an empty string.
                    result = await automation.GenerateSelectionAsync(selection_text ?? "", ct).ConfigureAwait(false);
                    break;
                // This branch cannot be reached after the earlier mode check, but it leaves result
                // definitely assigned.
                default:
                    throw new InvalidOperationException("mode must be chapters, full or selection.");
            }

            BridgeJobManager.ReportProgress("Finalising narration", "Writing WAV/SRT and project references", 0.95);
            // A path is announced only when it is non-blank and the file actually exists on disk.
            if (!string.IsNullOrWhiteSpace(result.AudioPath) && File.Exists(result.AudioPath))
                McpActivityRelay.Publish($"[ChatGPT] Narration WAV: {result.AudioPath}", "mcp.activity", projectPath, null);
            if (!string.IsNullOrWhiteSpace(result.SubtitlePath) && File.Exists(result.SubtitlePath))
                McpActivityRelay.Publish($"[ChatGPT] Narration SRT: {result.SubtitlePath}", "mcp.activity", projectPath, null);

            // The project is reloaded after generation. Artifact paths are published only for a
            // RenderReady project that has a render project.
            var project = ProjectDocument.Load(projectPath);
            if (project.Kind == ProjectRecipeKind.RenderReady && project.RenderProject is { } render)
                PublishNarrationArtifactPaths(ws, render);
            // The job's result is the serialized NarrationAutomationResult.
            return JsonSerializer.Serialize(result, FcJson.Options);
        });
    }

    /// <summary>
    /// Applies three blocking checks in order: outstanding research requests, preflight candidates
    /// in the script, and in-use pronunciation rules that lack a valid guide or lock. Any hit
    /// throws InvalidOperationException with the affected terms.
    /// </summary>
    private static void ValidateNarrationGenerationQualityGate(string projectPath)
    {
        var pendingResearch = ChatGptPronunciationResearchRequestService.List(projectPath, false);
        if (pendingResearch.Count > 0)
        {
            // Terms are de-duplicated case-insensitively, so "GIF" and "gif" are listed once.
            var terms = string.Join(", ", pendingResearch.Select(x => x.Term).Distinct(StringComparer.OrdinalIgnoreCase));
            throw new InvalidOperationException(
                "Narration generation is blocked because Research + Auto Learn is still pending for: " + terms +
                ". Call get_pending_pronunciation_research_requests, research/listen/retry as needed, save a GLOBAL Natural Guide or mark the term confidently pronounces_fine, then generate narration.");
        }

        var ws = new Workspace(projectPath);
        var script = NarrationScriptService.Load(ws).Text ?? "";
        var settings = NarrationProviderSettings.Load();
        var ignoredList = new List<string>();
        // Any failure loading the project leaves the project-level ignore list empty, and only the
        // global ignore list applies.
        try
        {
            var project = ProjectDocument.Load(projectPath);
            if (project.Kind == ProjectRecipeKind.RenderReady && project.RenderProject is not null)
                ignoredList = project.RenderProject.PronunciationReviewIgnored ?? new List<string>();
        }
        catch
        {
            // A stale/missing render project must not prevent quality review of narration takes.
        }

        // Ignored terms are the union of global settings and project-level entries, compared
        // case-insensitively.
        var ignored = settings.PronunciationReviewIgnored.Concat(ignoredList).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var candidates = PronunciationPreflightService.FindCandidates(script, settings.Pronunciations, ignored);
        // A rule counts only when it has neither a valid guide nor a valid lock, its written form
        // is non-blank and not ignored, and that form appears anywhere in the script. The check is
        // a case-insensitive substring match, so "ai" matches inside "main".
        var nonGuidedInUse = settings.Pronunciations
            .Where(x => !NarrationPronunciationTakeService.HasValidGuide(x)
                        && !NarrationPronunciationTakeService.HasValidLock(x)
                        && !string.IsNullOrWhiteSpace(x.Written)
                        && !ignored.Contains(x.Written, StringComparer.OrdinalIgnoreCase)
                        && script.Contains(x.Written, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Written)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (candidates.Count > 0 || nonGuidedInUse.Length > 0)
        {
            // Candidate terms and unguided rules are merged into one de-duplicated list for the
            // error message.
            var labels = candidates.Select(x => x.Term).Concat(nonGuidedInUse).Distinct(StringComparer.OrdinalIgnoreCase);
            throw new InvalidOperationException(
                "Narration pronunciation quality gate is unresolved for: " + string.Join(", ", labels) +
                ". Run narration_quality_review. Research genuinely ambiguous names/acronyms on the web, audition and listen to isolated takes, save GLOBAL Natural Guides, or mark a term pronounces_fine only when confident. Full/chapter narration will not start until this gate is resolved.");
        }
    }

/// <summary>
/// Reuses an approved exact-sentence take unless force_new_performance is set. Otherwise it
/// synthesizes count fresh takes in sequence and returns their IDs and paths as JSON.
/// </summary>
[McpServerTool(Name = "start_generate_narration_takes", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = true, UseStructuredContent = true), Description("Returns an already-approved exact sentence take when one exists, so repeated narration work is stable and instantaneous. Set force_new_performance=true only when a genuinely different performance is wanted. Otherwise generates 1-6 fresh audition takes and registers every WAV in WELTETEC Narration Takes. Poll get_job_status.")]
    public static BridgeJobSnapshot StartGenerateNarrationTakes(
        [Description("Exact narration sentence/selection to audition.")] string selection_text,
        [Description("Number of independent fresh takes, 1-6. Ignored when an approved exact take is reused.")] int count = 3,
        [Description("Force new Chatterbox synthesis even when this exact sentence already has an approved canonical take.")] bool force_new_performance = false)
    {
        // A blank selection fails the call immediately instead of starting a job.
        if (string.IsNullOrWhiteSpace(selection_text)) throw new ArgumentException("selection_text is required.");
        // The count is clamped to 1–6, so 10 becomes 6 and 0 or negative values become 1.
        count = Math.Clamp(count, 1, 6);
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("generate_narration_takes", async (ct) =>
        {
            var ws = new Workspace(projectPath);
            if (!force_new_performance)
            {
                // The reuse path returns a single take with count 1 and reused_approved true, and
                // performs no synthesis.
                var approved = NarrationTakeService.ApprovedExactSelection(ws, selection_text);
                if (approved is not null)
                {
                    var approvedAudio = NarrationTakeService.ResolveAudio(ws, approved);
                    // An approved take without a subtitle file reports a null subtitle_path.
                    var approvedSrt = string.IsNullOrWhiteSpace(approved.SubtitleFile) ? null : NarrationTakeService.ResolvePath(ws, approved.SubtitleFile);
                    McpActivityRelay.Publish("[ChatGPT] Narration audition: reusing approved canonical sentence take (no synthesis).", "mcp.activity", ws.ProjectFile, null);
                    return JsonSerializer.Serialize(new { selection_text, count = 1, reused_approved = true, force_new_performance = false, takes = new[] { new { audition = 1, take_id = approved.Id, audio_path = approvedAudio, subtitle_path = approvedSrt } } }, FcJson.Options);
                }
            }
            var service = new NarrationAutomationService(
                ws,
                new ToolLocator(),
                McpBridgeRuntime.Log,
                NarrationRuntimeFor(projectPath),
                QwenNarrationRuntimeFor(projectPath));
            var results = new List<NarrationAutomationResult>();
            // Takes are generated one after another, and cancellation is checked before each one.
            // Cancelling partway discards the collected results, because JSON is produced only
            // after the loop.
            for (var i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                McpActivityRelay.Publish($"[ChatGPT] Narration audition: generating take {i + 1}/{count}.", "mcp.activity", ws.ProjectFile, null);
                results.Add(await service.GenerateSelectionAsync(selection_text, ct).ConfigureAwait(false));
            }
            return JsonSerializer.Serialize(new
            {
                selection_text,
                count = results.Count,
                reused_approved = false,
                force_new_performance,
                takes = results.Select((x, i) => new { audition = i + 1, take_id = x.TakeId, audio_path = x.AudioPath, subtitle_path = x.SubtitlePath }).ToArray()
            }, FcJson.Options);
        });
    }

[McpServerTool(Name = "get_narration_takes", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Lists WELTETEC narration takes so ChatGPT can present audition choices without making the user browse Explorer. Filter by text when reviewing a sentence.")]
    public static NarrationTakeListResult GetNarrationTakes(
        [Description("Optional text filter matched against target/selection/chunk/chapter.")] string text = "",
        [Description("Include previously approved takes.")] bool include_approved = true,
        [Description("Maximum rows, 1-200.")] int max_results = 50)
    {
        // Filters and sorting are applied lazily to the takes loaded from the workspace.
        var takes = NarrationTakeService.Load(McpBridgeRuntime.RequireWorkspace()).AsEnumerable();
        if (!include_approved) takes = takes.Where(x => !x.Approved);
        // A null ChunkText counts as no match, while the other text fields are still searched.
        if (!string.IsNullOrWhiteSpace(text))
            takes = takes.Where(x => x.TargetText.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                                     x.SelectionText.Contains(text, StringComparison.OrdinalIgnoreCase) ||
                                     (x.ChunkText?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                     x.ChapterTitle.Contains(text, StringComparison.OrdinalIgnoreCase));
        // Takes are sorted newest first and capped by max_results clamped to 1–200, so 0 yields 1
        // row and 500 yields 200.
        var list = takes.OrderByDescending(x => x.CreatedUtc).Take(Math.Clamp(max_results, 1, 200)).Select(x => x.Clone()).ToList();
        return new NarrationTakeListResult { Count = list.Count, Takes = list };
    }

[McpServerTool(Name = "get_narration_take_audio", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false), Description("Returns the ACTUAL WAV audio for one WELTETEC Narration Take as an MCP audio block, so the user can hear take 1/2/3 directly in ChatGPT. Maximum 60 seconds.")]
    public static AudioContentBlock GetNarrationTakeAudio(
        [Description("Narration take ID from get_narration_takes or start_generate_narration_takes.")] string take_id,
        [Description("Start offset inside the take.")] double start_seconds = 0,
        [Description("Duration to return, 0.1-60 seconds.")] double duration_seconds = 60)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        // Take IDs are matched case-insensitively, and an unknown ID throws KeyNotFoundException.
        var take = NarrationTakeService.Load(ws).FirstOrDefault(x => string.Equals(x.Id, take_id, StringComparison.OrdinalIgnoreCase))
                   ?? throw new KeyNotFoundException($"Narration take '{take_id}' was not found.");
        var audio = NarrationTakeService.ResolveAudio(ws, take);
        if (!File.Exists(audio)) throw new FileNotFoundException("Narration take audio is missing.", audio);
        var locator = new ToolLocator();
        // FFmpeg must be located before any temporary file is created.
        if (locator.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required to return narration take audio.");
        // A negative start becomes 0, and the duration is clamped to 0.1–60 seconds, so 120
        // becomes 60.
        start_seconds = Math.Max(0, start_seconds);
        duration_seconds = Math.Clamp(duration_seconds, 0.1, 60);
        var dir = Path.Combine(ws.WorkDir, "mcp_audio");
        Directory.CreateDirectory(dir);
        // A fresh GUID in the file name keeps concurrent requests for the same take from
        // overwriting each other's extract.
        var extracted = Path.Combine(dir, $"take_{FcHash.SafeFileName(take.Id)}_{Guid.NewGuid():N}.wav");
        try
        {
            var runner = new ProcessRunner(_ => { });
            // Runs FFmpeg synchronously. With -ss before -i the input is seeked, and the output is
            // 16-bit mono PCM WAV at 24 kHz. Offsets are formatted with the invariant culture so a
            // comma decimal separator never reaches FFmpeg.
            var code = runner.RunAsync(locator.FfmpegPath, new[] { "-hide_banner", "-loglevel", "error", "-ss", start_seconds.ToString("0.###", CultureInfo.InvariantCulture), "-t", duration_seconds.ToString("0.###", CultureInfo.InvariantCulture), "-i", audio, "-vn", "-acodec", "pcm_s16le", "-ar", "24000", "-ac", "1", "-y", extracted }, CancellationToken.None).GetAwaiter().GetResult();
            if (code != 0 || !File.Exists(extracted)) throw new InvalidOperationException("FFmpeg could not extract the requested narration take.");
            var bytes = File.ReadAllBytes(extracted);
            // At 24 kHz mono 16-bit, 60 seconds is 24000 × 2 × 60 = 2,880,000 bytes, which is well
            // under the 8 MiB limit.
            if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("Narration take audio is too large for MCP. Request a shorter duration.");
            return AudioContentBlock.FromBytes(bytes, "audio/wav");
        }
        finally
        {
            // The temporary extract is removed on success and on failure. Delete errors are
            // swallowed so they never replace the returned block or the original exception.
            try { if (File.Exists(extracted)) File.Delete(extracted); } catch { }
        }
    }

/// <summary>
/// Checks that the take exists, then either approves it alone or approves it and removes the
/// unapproved siblings for the same sentence.
/// </summary>
[McpServerTool(Name = "approve_narration_take", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Approves one narration take. With delete_other_unapproved=true, WELTETEC also deletes the other rejected unapproved takes for the same reusable sentence, leaving the chosen take canonical. This is the director workflow behind 'approve take 2 and delete the others'.")]
    public static NarrationTakeMutationResult ApproveNarrationTake(
        [Description("Narration take ID.")] string take_id,
        [Description("Delete other unapproved takes for the same reusable sentence after approval.")] bool delete_other_unapproved = true)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        var takes = NarrationTakeService.Load(ws);
        // The existence check uses a case-insensitive ID match and runs before any mutation, so an
        // unknown ID changes nothing.
        if (!takes.Any(x => string.Equals(x.Id, take_id, StringComparison.OrdinalIgnoreCase)))
            throw new KeyNotFoundException($"Narration take '{take_id}' was not found.");
        var deleted = 0;
        // The deleted count stays 0 when sibling deletion is not requested.
        if (delete_other_unapproved)
            deleted = NarrationTakeService.ApproveAndDeleteOtherUnapprovedForSameSentence(ws, take_id);
        else
            NarrationTakeService.SetApproved(ws, take_id, true);
        McpActivityRelay.Publish($"[ChatGPT] Narration take approved: {take_id}. Rejected sibling takes deleted: {deleted}.", "mcp.activity", ws.ProjectFile, null);
        return new NarrationTakeMutationResult { TakeId = take_id, Approved = true, DeletedCount = deleted, Message = deleted > 0 ? $"Approved chosen take and deleted {deleted} rejected sibling take(s)." : "Approved chosen narration take." };
    }

[McpServerTool(Name = "delete_narration_takes", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false, UseStructuredContent = true), Description("Deletes specific rejected narration takes and their WAV/SRT files. Pass comma-separated take IDs.")]
    public static NarrationTakeMutationResult DeleteNarrationTakes([Description("Comma-separated narration take IDs.")] string take_ids)
    {
        var ws = McpBridgeRuntime.RequireWorkspace();
        // IDs are trimmed and empty entries dropped, so "a, ,b" yields two IDs.
        var ids = take_ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var deleted = NarrationTakeService.DeleteMany(ws, ids);
        McpActivityRelay.Publish($"[ChatGPT] Deleted {deleted} rejected narration take(s).", "mcp.activity", ws.ProjectFile, null);
        // TakeId reports the cleaned IDs joined by commas, and DeletedCount is the number
        // DeleteMany returned.
        return new NarrationTakeMutationResult { TakeId = string.Join(",", ids), Approved = false, DeletedCount = deleted, Message = $"Deleted {deleted} narration take(s)." };
    }
}
