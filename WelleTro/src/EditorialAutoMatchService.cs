/*
 * Runs Auto-Match in timeline order over video rows that may be changed and whose Visual Contract
 * calls for a candidate search, recording each outcome in the row's FcEditorialAutoMatchState.
 * Rows that are already approved, action-locked or auto-accepted are counted and skipped.
 * Otherwise a verified Action Library entry is tried first. Failing that, up to six Scene Analysis
 * candidates are ranked, the top three are rendered as probe clips and pixel-checked, and the
 * chosen candidate is fine-scanned to place its action time. Finally the project is saved and a
 * JSON report is written under EditorialQA.
 */
using System.Globalization;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Editorial Auto-Match: for every timeline row whose Visual Contract needs a candidate search it
/// first reuses verified Action Library evidence, otherwise ranks Scene Analysis candidates, checks
/// their pixels and localises the strongest visual change with a fine scan. A candidate is applied
/// automatically only when the pixel check accepts it; the others are left as review candidates.
/// </summary>
public sealed class EditorialAutoMatchService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;
    /// <summary>
    /// Optional; receives a label and a completed fraction from 0 to 1.
    /// </summary>
    private readonly Action<string, double?>? _progress;

    public EditorialAutoMatchService(Workspace workspace, ToolLocator tools, Action<string> log, Action<string, double?>? progress = null)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
        _progress = progress;
    }

    public async Task<EditorialAutoMatchResult> RunAsync(FcProject project, CancellationToken ct)
    {
        // The state is loaded once and shared by discovery, probe rendering and fine scans for the
        // whole run.
        var state = _workspace.LoadState();
        var discovery = new EditorialCandidateDiscoveryService(_workspace, _log);
        var verifier = new ReviewCandidateVisualVerifier(_workspace, _tools, _log);
        var rows = project.Timeline
            .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !x.DoNotChange
                        && x.VisualContract is not null && VisualRolePolicy.RequiresCandidateSearch(x.VisualContract))
            .OrderBy(x => x.TimelineStart)
            .ToList();
        // Each row adds one report entry and lands in exactly one of accepted, review or
        // unresolved. fromLibrary counts a subset of accepted.
        int accepted = 0, fromLibrary = 0, review = 0, unresolved = 0;
        var report = new List<object>();
        for (var i = 0; i < rows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = rows[i];
            // The fraction is reported before the row is worked, so the third of eight rows
            // reports 0.25; the final 1 is sent after the loop.
            _progress?.Invoke($"{item.Id} ({i + 1}/{rows.Count})", (double)i / Math.Max(1, rows.Count));
            // The state is created on first visit and stored on the row, so saving the project
            // keeps it.
            var match = item.EditorialAutoMatch ??= new FcEditorialAutoMatchState();
            if (match.HumanApproved || item.ActionLock?.Verified == true || match.Status == "auto_accepted")
            {
                accepted++;
                report.Add(new { segment_id = item.Id, outcome = "already_verified", status = match.Status });
                continue;
            }
            // A library hit counts as accepted without any pixel check or fine scan.
            if (TryUseActionLibrary(project, item))
            {
                accepted++;
                fromLibrary++;
                report.Add(new { segment_id = item.Id, outcome = "action_library", status = item.EditorialAutoMatch!.Status, source_id = item.SourceId, source_start = item.SourceStart });
                continue;
            }

            IReadOnlyList<EditorialCandidate> candidates;
            // An InvalidOperationException from discovery marks the row unresolved with its
            // message; any other exception aborts the whole run.
            try { candidates = discovery.FindCandidates(project, state, item, EditorialCandidateSearchMode.Alternatives, 6); }
            catch (InvalidOperationException ex)
            {
                SetState(match, "unresolved", ex.Message);
                unresolved++;
                report.Add(new { segment_id = item.Id, outcome = "unresolved", reason = ex.Message });
                continue;
            }
            if (candidates.Count == 0)
            {
                SetState(match, "unresolved", "Scene Analysis holds no candidate that the Visual Contract allows.");
                unresolved++;
                report.Add(new { segment_id = item.Id, outcome = "unresolved", reason = match.Reason });
                continue;
            }

            // The span is the source seconds the row covers: duration times speed, with speed
            // floored at 0.01 and the result at 0.5 s. For example, 4 s at speed 1.5 gives 6 s,
            // and 0.2 s at speed 1 gives 0.5 s.
            var span = Math.Max(0.5, item.Duration * Math.Max(0.01, item.Speed));
            EditorialCandidate? chosen = null;
            EditorialCandidate? best = null;
            var verdict = "";
            // A probe that cannot be rendered is skipped without history. A rejected candidate is
            // logged to the history and dropped. A check that is unavailable keeps the candidate
            // as a review fallback, and the first accepted candidate ends the loop.
            foreach (var candidate in candidates.Take(3))
            {
                var clip = await RenderProbeAsync(project, state, candidate, span, ct).ConfigureAwait(false);
                if (clip is null) continue;
                var result = await verifier.VerifyAsync(clip, span, RequestedVisual(item.VisualContract!), false, true, ct, item.VisualContract!.Reject).ConfigureAwait(false);
                if (result.Available && !result.Accepted)
                {
                    item.EditorialCandidateHistory.Add(discovery.CreateDecision(project, item, candidate, "rejected", "Auto-Match pixel check: " + result.Reason));
                    continue;
                }
                best ??= candidate;
                verdict = result.Reason;
                if (result.Accepted) { chosen = candidate; break; }
            }
            best ??= chosen;
            // best stays null only when every tried candidate was unrenderable or rejected.
            if (best is null)
            {
                SetState(match, "unresolved", "Every ranked candidate failed its pixel check or could not be rendered.");
                unresolved++;
                report.Add(new { segment_id = item.Id, outcome = "unresolved", reason = match.Reason });
                continue;
            }

            // When the fine scan cannot run, SceneInspected becomes false, the candidate keeps its
            // Scene Analysis time and the confidence is stored as 0.
            var (scanDir, eventReport, actionTime, confidence) = await LocaliseAsync(project, state, item, best, span, ct).ConfigureAwait(false);
            match.SemanticCandidate = true;
            match.SceneInspected = scanDir is not null;
            match.CandidateSourceId = best.SourceId;
            match.CandidateSourceTime = actionTime ?? best.SourceTimeSeconds;
            match.OriginalSourceId = best.OriginalSourceId;
            match.OriginalSourceTime = best.OriginalSourceTimeSeconds;
            match.CandidateScanPath = best.ContactSheetPath;
            match.ForensicScanPath = scanDir;
            match.EventReportPath = eventReport;
            match.Confidence = Math.Round(confidence ?? 0, 3);
            if (chosen is not null)
            {
                item.SourceId = chosen.SourceId;
                // Centres the span on the action time: an action at 12.0 s with a 6 s span gives
                // SourceStart 9.0, while an action at 2.0 s is clamped to 0.
                item.SourceStart = Math.Max(0, (actionTime ?? chosen.SourceTimeSeconds) - span / 2);
                // These locks and the rendered verification described the previous placement, so
                // they are cleared along with it.
                item.EvidenceLock = null;
                item.ActionLock = null;
                item.SyncLock = null;
                item.RenderedVerification = null;
                item.EditorialCandidateHistory.Add(discovery.CreateDecision(project, item, chosen, "used", "Auto-Match pixel check: " + verdict));
                SetState(match, "auto_accepted", $"Applied {chosen.SourceLabel} at {SourceTimeService.Format(item.SourceStart)}. {verdict}");
                accepted++;
            }
            else
            {
                // A review outcome leaves SourceId and SourceStart unchanged; only the match state
                // points at the candidate.
                SetState(match, "review", $"Best candidate {best.SourceLabel} at {SourceTimeService.Format(match.CandidateSourceTime ?? 0)} needs visual review. {verdict}");
                review++;
            }
            // Reasoning is appended for accepted and review rows only, not for skipped or
            // unresolved ones.
            EditorialDirectorService.AppendReasoning(project, item.Id, "Editorial Auto-Match", match.Status, match.Reason ?? "",
                item.VisualContract!.NarrationText, best.SourceId, match.CandidateSourceTime, best.OriginalSourceId, best.OriginalSourceTimeSeconds, item.TimelineStart);
            report.Add(new { segment_id = item.Id, outcome = match.Status, source_id = best.SourceId, source_time = match.CandidateSourceTime, score = best.Score, reason = match.Reason, fine_scan = scanDir, event_report = eventReport });
        }

        // The project is rewritten whenever any row was examined, even if every row was only
        // counted as already verified.
        var changed = rows.Count > 0;
        if (changed) FcJson.Save(_workspace.ProjectFile, project);
        var dir = Path.Combine(_workspace.OutputDir, "EditorialQA");
        Directory.CreateDirectory(dir);
        var reportFile = Path.Combine(dir, $"editorial_auto_match_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        File.WriteAllText(reportFile, JsonSerializer.Serialize(new
        {
            generated_utc = DateTime.UtcNow,
            total_contracts = rows.Count,
            automatically_accepted = accepted,
            verified_from_action_library = fromLibrary,
            needs_review = review,
            unresolved,
            rows = report
        }, new JsonSerializerOptions { WriteIndented = true }));
        _progress?.Invoke("Complete", 1);
        _log($"Editorial Auto-Match: {accepted}/{rows.Count} accepted ({fromLibrary} from the Action Library), {review} review, {unresolved} unresolved. Report: {reportFile}");
        return new EditorialAutoMatchResult(reportFile, rows.Count, accepted, fromLibrary, review, unresolved, changed);
    }

    /// <summary>
    /// Moves the row onto a verified Action Library span with the same action and target, and locks
    /// the action there.
    /// </summary>
    private bool TryUseActionLibrary(FcProject project, FcTimelineItem item)
    {
        // Without a required action the library is never consulted.
        var contract = item.VisualContract!;
        if (string.IsNullOrWhiteSpace(contract.RequiredAction)) return false;
        var span = Math.Max(0.5, item.Duration * Math.Max(0.01, item.Speed));
        // Matches only entries that carry VerifiedUtc and share a word with the required action,
        // and also with the target when the contract names one. The least-used entry is tried
        // first.
        foreach (var evidence in project.EditorialActionLibrary
                     .Where(x => !string.IsNullOrWhiteSpace(x.VerifiedUtc) && SameWords(x.Action, contract.RequiredAction)
                                 && (string.IsNullOrWhiteSpace(contract.ObjectTarget) || SameWords(x.ObjectTarget, contract.ObjectTarget)))
                     .OrderBy(x => x.TimesUsed))
        {
            if (contract.ForbiddenSourceIds.Contains(evidence.SourceId, StringComparer.OrdinalIgnoreCase)) continue;
            // A non-empty allowed list restricts reuse to its sources, checked ignoring case.
            if (contract.AllowedSourceIds.Count > 0 && !contract.AllowedSourceIds.Contains(evidence.SourceId, StringComparer.OrdinalIgnoreCase)) continue;
            // The action point falls back to the midpoint, so an entry spanning 10 s to 14 s gives
            // 12 s.
            var actionLocal = evidence.ActionFrame ?? (evidence.SourceStart + evidence.SourceEnd) / 2;
            // The row is moved before VerifyAction so the check sees the new placement. An
            // InvalidOperationException from resolving or verifying restores it, and the next
            // entry is tried.
            var (oldSource, oldStart) = (item.SourceId, item.SourceStart);
            item.SourceId = evidence.SourceId;
            item.SourceStart = Math.Max(0, actionLocal - span / 2);
            try
            {
                var original = SourceTimeService.ResolveOriginalPoint(project, evidence.SourceId, actionLocal);
                new EditorialDirectorService(_workspace, _tools, _log).VerifyAction(project, item, original.OriginalTime,
                    $"Reused verified Action Library evidence {evidence.Id}: {evidence.EvidenceNote ?? evidence.Action}", "ai_verified", verifiedBy: "Editorial Auto-Match (Action Library)");
            }
            catch (InvalidOperationException)
            {
                (item.SourceId, item.SourceStart) = (oldSource, oldStart);
                continue;
            }
            item.SyncLock = null;
            item.RenderedVerification = null;
            // Raising the count sends this entry behind the others on the next search.
            evidence.TimesUsed++;
            evidence.LastUsedUtc = DateTime.UtcNow.ToString("O");
            item.EditorialAutoMatch!.CandidateSourceId = evidence.SourceId;
            item.EditorialAutoMatch.CandidateSourceTime = actionLocal;
            item.EditorialAutoMatch.Confidence = 1;
            return true;
        }
        return false;
    }

    private async Task<string?> RenderProbeAsync(FcProject project, FcProjectState state, EditorialCandidate candidate, double span, CancellationToken ct)
    {
        // Returns null when there is no local media or no ffmpeg, and the caller then skips the
        // candidate.
        var media = ResolveMedia(project, state, candidate.SourceId);
        if (media is null || _tools.FfmpegPath is null) return null;
        var dir = Path.Combine(_workspace.InternalDir, "editorial", "auto_match");
        Directory.CreateDirectory(dir);
        var start = Math.Max(0, candidate.SourceTimeSeconds - span / 2);
        // The name hashes the media path, start and span at up to three decimals. For example,
        // start 9.5 and span 6 give "…|9.5|6", so an identical probe reuses the cached file.
        var output = Path.Combine(dir, FcHash.Short(media + "|" + start.ToString("0.###", CultureInfo.InvariantCulture) + "|" + span.ToString("0.###", CultureInfo.InvariantCulture), 16) + ".mp4");
        if (File.Exists(output)) return output;
        // Seeks before the input, takes span seconds of the first video stream without audio, and
        // fits it inside 854x480 with black padding. The path is returned only when ffmpeg exits
        // with 0 and the file exists.
        var code = await new ProcessRunner(_log).RunAsync(_tools.FfmpegPath,
            ["-hide_banner", "-loglevel", "error", "-ss", start.ToString("0.###", CultureInfo.InvariantCulture), "-t", span.ToString("0.###", CultureInfo.InvariantCulture),
             "-i", media, "-map", "0:v:0", "-an", "-vf", "scale=854:480:force_original_aspect_ratio=decrease,pad=854:480:(ow-iw)/2:(oh-ih)/2:black",
             "-c:v", "libx264", "-preset", "veryfast", "-crf", "25", "-pix_fmt", "yuv420p", "-y", output], ct).ConfigureAwait(false);
        return code == 0 && File.Exists(output) ? output : null;
    }

    /// <summary>
    /// Fine-scans the candidate's neighbourhood and returns the strongest visual change: the scan
    /// folder, its before/action/after report, the local action time and the temporal confidence.
    /// A candidate whose media cannot be scanned keeps its Scene Analysis time.
    /// </summary>
    private async Task<(string? Scan, string? Report, double? ActionTime, double? Confidence)> LocaliseAsync(
        FcProject project, FcProjectState state, FcTimelineItem item, EditorialCandidate candidate, double span, CancellationToken ct)
    {
        // The probe copies the row's id, timing and contract but sits at the candidate, so the
        // real row is not touched by the scan.
        var probe = new FcTimelineItem
        {
            Id = item.Id, Type = "video", SourceId = candidate.SourceId, Duration = item.Duration, Speed = item.Speed,
            SourceStart = Math.Max(0, candidate.SourceTimeSeconds - span / 2), VisualContract = item.VisualContract
        };
        try
        {
            var scan = await new EditorialFineScanService(_workspace, _tools, _log)
                .CreateAsync(project, state, probe, Math.Max(2, span), 0.25, candidate.SourceTimeSeconds, ct).ConfigureAwait(false);
            var temporal = new EditorialTemporalEventService();
            var transition = temporal.Analyze(scan);
            var report = temporal.CreateActionReport(scan, transition, item);
            // The transition time is converted from the original clock into the candidate source's
            // local time. If the conversion fails, the action time is null and the caller falls
            // back to the Scene Analysis time.
            var local = SourceTimeService.TryOriginalToLocal(project, candidate.SourceId, candidate.OriginalSourceId, transition.ActionTime, out var t) ? t : (double?)null;
            return (scan.Directory, report, local, transition.Confidence);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException)
        {
            _log($"Editorial Auto-Match: fine scan skipped for {item.Id}: {ex.Message}");
            return (null, null, null, null);
        }
    }

    private string? ResolveMedia(FcProject project, FcProjectState state, string sourceId)
    {
        // A local file recorded in the state is preferred when it exists. Otherwise the project
        // source is resolved, and an unknown id gives null.
        if (state.Sources.TryGetValue(sourceId, out var s) && !string.IsNullOrWhiteSpace(s.LocalFile) && File.Exists(_workspace.Resolve(s.LocalFile)))
            return _workspace.Resolve(s.LocalFile);
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        return source is null ? null : SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
    }

    private static void SetState(FcEditorialAutoMatchState match, string status, string reason)
    {
        match.Status = status;
        match.Reason = reason;
        // The timestamp is UTC in round-trip "O" format.
        match.UpdatedUtc = DateTime.UtcNow.ToString("O");
    }

    private static bool SameWords(string? a, string? b)
    {
        // Words are compared case-insensitively and split on spaces only. "pick up" and "pick
        // apple" match on "pick", and an empty side never matches.
        var wa = (a ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var wb = (b ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return wa.Length > 0 && wb.Length > 0 && wa.Intersect(wb).Any();
    }

    private static string RequestedVisual(FcVisualContract contract)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(contract.RequiredAction)) parts.Add(contract.RequiredAction);
        if (!string.IsNullOrWhiteSpace(contract.ObjectTarget)) parts.Add(contract.ObjectTarget);
        if (!string.IsNullOrWhiteSpace(contract.RequiredContext)) parts.Add(contract.RequiredContext);
        parts.AddRange(contract.MustShow.Where(x => !string.IsNullOrWhiteSpace(x)));
        // Duplicates are dropped ignoring case, keeping the first spelling. When action, target,
        // context and MustShow are all empty, the narration text is used instead.
        return parts.Count == 0 ? contract.NarrationText : string.Join("; ", parts.Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
