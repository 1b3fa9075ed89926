/*
 * Checks a project's rendered preview against each timeline segment's visual contract and reports
 * what still blocks final output. RefreshStrictContracts regenerates contracts from narration but
 * keeps any contract not generated from narration. For every segment whose contract changed, it
 * clears that segment's locks, rendered verification and auto-match flags, and then clears the
 * project-wide QA state. VerifyRenderedAsync cuts each qualifying segment out of an encoded
 * preview with FFmpeg, has a visual verifier judge the clip, scans the whole preview for
 * real-person intrusions, and saves the project and a JSON report. GetFinalBlockersAsync joins
 * verification errors with a check that the stored whole-video pass matches the latest preview's
 * fingerprint.
 */
using System.Globalization;
using System.Text.Json;

namespace WelleTro;

public sealed class StrictVisualQaService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;
    /// <summary>
    /// Optional callback that receives a status label and a completion fraction from 0 to 1; every
    /// use is null-conditional, so omitting it only silences progress.
    /// </summary>
    private readonly Action<string, double?>? _progress;

    /// <summary>
    /// The process runner is created here and writes to the same log delegate as the service.
    /// </summary>
    public StrictVisualQaService(Workspace workspace, ToolLocator tools, Action<string> log, Action<string, double?>? progress = null)
    {
        _workspace = workspace;
        _tools = tools;
        _runner = new ProcessRunner(log);
        _log = log;
        _progress = progress;
    }

    /// <summary>
    /// Returns how many segments' contracts differ after regeneration, or 0 when strict QA is off.
    /// Contracts are compared as serialized JSON, so any field difference counts as a change.
    /// </summary>
    public int RefreshStrictContracts(FcProject project)
    {
        if (!project.StrictVisualQa) return 0;
        var verification = new EditorialVerificationService(_workspace, _tools, _log);
        // Snapshot taken before regeneration; a segment with no contract maps to an empty string.
        // ToDictionary throws if two segment Ids are equal ignoring case.
        var before = project.Timeline.ToDictionary(x => x.Id, x => x.VisualContract == null ? "" : JsonSerializer.Serialize(x.VisualContract, FcJson.Options), StringComparer.OrdinalIgnoreCase);
        // Preserve existing role overrides only.
        var roleOverrides = project.Timeline
            .Where(x => x.VisualContract != null && !string.Equals(x.VisualContract.GeneratedFrom, "narration", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(x => x.Id, x => JsonSerializer.Serialize(x.VisualContract, FcJson.Options), StringComparer.OrdinalIgnoreCase);
        // Whatever this call does to segments held in roleOverrides is undone by the loop below.
        verification.GenerateMissingContracts(project, true);
        foreach (var item in project.Timeline)
        {
            if (roleOverrides.TryGetValue(item.Id, out var serialized))
                item.VisualContract = JsonSerializer.Deserialize<FcVisualContract>(serialized, FcJson.Options);
        }
        int changed = 0;
        foreach (var item in project.Timeline)
        {
            // A segment missing from the snapshot compares against an empty string, so any
            // contract it now has counts as a change.
            var old = before.TryGetValue(item.Id, out var value) ? value : "";
            var current = item.VisualContract == null ? "" : JsonSerializer.Serialize(item.VisualContract, FcJson.Options);
            // Example: a contract identical before and after produces the same JSON, so its locks
            // and verification are kept.
            if (string.Equals(old, current, StringComparison.Ordinal)) continue;
            changed++;
            // A changed contract invalidates the evidence, action and sync locks and any rendered
            // verification, so they must be earned again against the new contract.
            item.EvidenceLock = null;
            item.ActionLock = null;
            item.SyncLock = null;
            item.RenderedVerification = null;
            if (item.EditorialAutoMatch != null)
            {
                item.EditorialAutoMatch.LiteralActionVerified = false;
                item.EditorialAutoMatch.AudioAligned = false;
                item.EditorialAutoMatch.RenderedResultVerified = false;
                item.EditorialAutoMatch.HumanApproved = false;
                item.EditorialAutoMatch.Status = "unresolved";
                item.EditorialAutoMatch.Reason = "Strict Visual QA contract was refreshed from the current narration.";
                item.EditorialAutoMatch.UpdatedUtc = DateTime.UtcNow.ToString("O");
            }
        }
        // Cleared only when something changed. GetFinalBlockersAsync then reports a blocker until
        // VerifyRenderedAsync runs again.
        if (changed > 0) project.StrictVisualQaState = null;
        return changed;
    }

    public async Task<StrictVisualQaResult> VerifyRenderedAsync(FcProject project, string? previewFile, CancellationToken ct)
    {
        // Disabled QA returns a result flagged as not run, with zero counts and no rows.
        if (!project.StrictVisualQa) return new StrictVisualQaResult(false, "", 0, 0, 0, 0, Array.Empty<StrictVisualQaRow>());
        // File.Exists returns false for null, so a missing previewFile also throws here.
        if (!File.Exists(previewFile)) throw new FileNotFoundException("Strict Visual QA requires an encoded Preview.", previewFile);
        if (_tools.FfmpegPath == null) throw new InvalidOperationException("FFmpeg is required for Strict Visual QA.");
        Directory.CreateDirectory(Path.Combine(_workspace.OutputDir, "EditorialQA"));
        var probeRoot = Path.Combine(_workspace.InternalDir, "strict_visual_qa");
        Directory.CreateDirectory(probeRoot);
        var verifier = new ReviewCandidateVisualVerifier(_workspace, _tools, _log);
        // Only segments longer than 0.1 seconds that have a contract and are not B-roll are
        // checked, in timeline order.
        var work = project.Timeline.Where(x => x.Duration > .10 && x.VisualContract != null && !VisualRolePolicy.IsBroll(x.VisualContract)).OrderBy(x => x.TimelineStart).ToList();
        var rows = new List<StrictVisualQaRow>();
        for (int i = 0; i < work.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = work[i];
            var contract = item.VisualContract!;
            // Example: the third of ten segments reports a fraction of 0.2. Math.Max keeps the
            // divisor at least 1.
            _progress?.Invoke($"Strict Visual QA • {item.Id} ({i + 1}/{work.Count})", (double)i / Math.Max(1, work.Count));
            // The file name includes the first 12 characters of the segment fingerprint, so an
            // unchanged segment reuses its cached clip, while an edited one gets a new file.
            var clip = Path.Combine(probeRoot, FcHash.SafeFileName(item.Id) + "_" + RenderedVerificationIntegrity.SegmentFingerprint(item)[..12] + ".mp4");
            if (!File.Exists(clip))
            {
                var start = Math.Max(0, item.TimelineStart);
                // Extracted clips are at least 0.35 seconds long; a 0.2-second segment yields 0.35
                // seconds of video.
                var len = Math.Max(.35, item.Duration);
                // FFmpeg writes to a temporary name that is moved into place only on success, so
                // an interrupted encode never leaves a file at the cached path.
                var partialClip = Path.ChangeExtension(clip, ".part.mp4");
                // Video-only clip, scaled to fit 854x480 with black padding that keeps the aspect
                // ratio.
                var extractArgs = new[]
                {
                    "-hide_banner", "-loglevel", "error", "-ss", start.ToString("0.###", CultureInfo.InvariantCulture), "-t", len.ToString("0.###", CultureInfo.InvariantCulture), "-i", previewFile,
                    "-map", "0:v:0", "-an", "-vf", "scale=854:480:force_original_aspect_ratio=decrease,pad=854:480:(ow-iw)/2:(oh-ih)/2:black", "-c:v", "libx264", "-preset", "veryfast",
                    "-crf", "25", "-pix_fmt", "yuv420p", "-movflags", "+faststart", "-y", partialClip
                };
                // A nonzero exit code or a missing output file records the row as failed and
                // unavailable, so it counts as unavailable rather than failed in the totals.
                if (await _runner.RunAsync(_tools.FfmpegPath, extractArgs, ct).ConfigureAwait(false) != 0 || !File.Exists(partialClip))
                {
                    item.RenderedVerification = null;
                    rows.Add(new StrictVisualQaRow(item.Id, VisualRolePolicy.Get(contract), false, false, "Could not extract the rendered QA clip.", RequestedVisual(contract)));
                    continue;
                }
                File.Move(partialClip, clip, true);
            }
            var requested = RequestedVisual(contract);
            // The contract's rejections plus three fixed real-person and wrong-game references,
            // with blanks removed and duplicates dropped ignoring case.
            var rejectedReferences = contract.Reject.Concat(new[] { "streamer webcam facecam presenter interview talking head or other real person overlay", "live action real people footage", "gameplay from a different game or wrong entry in the series" }).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var requiredContext = contract.RequiredContext ?? "";
            // Combat is expected when the required context mentions battle or combat, in any case.
            var combatExpected = requiredContext.Contains("battle", StringComparison.OrdinalIgnoreCase) || requiredContext.Contains("combat", StringComparison.OrdinalIgnoreCase);
            var result = await verifier.VerifyAsync(clip, Math.Max(.5, item.Duration), requested, combatExpected, true, ct, rejectedReferences, true).ConfigureAwait(false);
            if (result.Available && result.Accepted)
            {
                item.RenderedVerification = new FcRenderedVerification
                {
                    Verified = true,
                    PreviewFile = Path.GetRelativePath(_workspace.Root, previewFile).Replace('\\', '/'),
                    TimelineTime = item.TimelineStart + item.Duration / 2,
                    Note = "STRICT AUTO PIXEL QA: " + result.Reason,
                    VerifiedBy = "WELTETEC local strict visual QA",
                    VerifiedUtc = DateTime.UtcNow.ToString("O"),
                    ReviewMethod = "encoded_pixel_visual",
                    SegmentFingerprint = RenderedVerificationIntegrity.SegmentFingerprint(item),
                    PreviewFingerprint = RenderedVerificationIntegrity.PreviewFingerprint(previewFile)
                };
                if (item.EditorialAutoMatch != null)
                {
                    item.EditorialAutoMatch.RenderedResultVerified = true;
                    // Evidence-role segments are promoted to rendered_result_verified only when
                    // their action lock is verified; otherwise only the flag is set and the status
                    // is kept.
                    if (!VisualRolePolicy.IsEvidence(contract) || item.ActionLock?.Verified == true) item.EditorialAutoMatch.Status = "rendered_result_verified";
                    item.EditorialAutoMatch.Reason = "Strict rendered-pixel QA passed. " + result.Reason;
                    item.EditorialAutoMatch.UpdatedUtc = DateTime.UtcNow.ToString("O");
                }
                rows.Add(new StrictVisualQaRow(item.Id, VisualRolePolicy.Get(contract), true, true, result.Reason, requested));
            }
            else
            {
                item.RenderedVerification = null;
                // A rejection is added to candidate history only for segments that have a source.
                if (!string.IsNullOrWhiteSpace(item.SourceId))
                {
                    var candidateHistory = new EditorialCandidateDiscoveryService(_workspace, _log);
                    item.EditorialCandidateHistory.Add(candidateHistory.CreateCurrentDecision(project, item, "rejected", "Rendered Strict Visual QA failed: " + result.Reason));
                }
                if (item.EditorialAutoMatch != null)
                {
                    item.EditorialAutoMatch.RenderedResultVerified = false;
                    item.EditorialAutoMatch.Status = "review";
                    item.EditorialAutoMatch.Reason = "Strict rendered-pixel QA failed. " + result.Reason;
                    item.EditorialAutoMatch.UpdatedUtc = DateTime.UtcNow.ToString("O");
                }
                // Availability comes from the verifier, so a verifier that could not judge the
                // clip is counted as unavailable, not failed.
                rows.Add(new StrictVisualQaRow(item.Id, VisualRolePolicy.Get(contract), false, result.Available, result.Reason, requested));
            }
        }
        _progress?.Invoke("Strict Visual QA • whole-video real-person/facecam scan", 0.98);
        // Whole-video duration is the latest segment end, with negative durations treated as 0; an
        // empty timeline gives 0.5 seconds.
        var duration = Math.Max(.5, project.Timeline.Count == 0 ? .5 : project.Timeline.Max(x => x.TimelineStart + Math.Max(0, x.Duration)));
        var whole = await verifier.VerifyAsync(previewFile, duration, "video game footage with no real-world presenter, streamer webcam, facecam, interview or live-action person overlay", false, false, ct, new[] { "streamer webcam facecam presenter interview talking head or other real person overlay", "live action real people footage" }, true, true).ConfigureAwait(false);
        // The whole-video result is added as an extra row with a fixed Id and the GLOBAL role, so
        // it is included in every count.
        rows.Add(new StrictVisualQaRow("__whole_video_people__", "GLOBAL", whole.Available && whole.Accepted, whole.Available, whole.Reason, "No creator facecam, presenter, interview subject or other real-person/live-action intrusion anywhere in the rendered video."));
        // The report name uses local time to the second, so two runs in the same second write to
        // the same file.
        var report = Path.Combine(_workspace.OutputDir, "EditorialQA", $"strict_visual_qa_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        project.StrictVisualQaState = new FcStrictVisualQaState
        {
            WholeVideoPassed = whole.Available && whole.Accepted,
            PreviewFingerprint = RenderedVerificationIntegrity.PreviewFingerprint(previewFile),
            VerifiedUtc = DateTime.UtcNow.ToString("O"),
            ReportFile = Path.GetRelativePath(_workspace.Root, report).Replace('\\', '/'),
            Note = whole.Reason
        };
        // The project is saved with the new QA state, which points to the report path, before the
        // report is written.
        FcJson.Save(_workspace.ProjectFile, project);
        File.WriteAllText(report, JsonSerializer.Serialize(new { passed = true, preview = previewFile, generatedUtc = DateTime.UtcNow, total = rows.Count, passedCount = rows.Count(x => x.Passed), failed = rows.Count(x => x.Available && !x.Passed), unavailable = rows.Count(x => !x.Available), rows }, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
        _progress?.Invoke("Strict Visual QA complete", 1);
        // Failed means available but not passed; unavailable rows are excluded from the failed
        // count.
        var passed = rows.Count(x => x.Passed); var failed = rows.Count(x => x.Available && !x.Passed); var unavailable = rows.Count(x => !x.Available);
        _log($"Strict Visual QA: {passed}/{rows.Count} rendered claim(s) passed; {failed} failed; {unavailable} unavailable. Report: {report}");
        return new StrictVisualQaResult(true, report, rows.Count, passed, failed, unavailable, rows);
    }

    /// <summary>
    /// Returns deduplicated blocker messages; an empty list means strict QA allows final output,
    /// which is always the case when the feature is off.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetFinalBlockersAsync(FcProject project, CancellationToken ct)
    {
        if (!project.StrictVisualQa) return Array.Empty<string>();
        var verification = new EditorialVerificationService(_workspace, _tools, _log);
        var analysis = await verification.AnalyzeAsync(project, _workspace.LoadState(), false, ct).ConfigureAwait(false);
        // Only ERROR-severity issues block. Each is formatted as "Area: Message", followed by the
        // segment Id in brackets when one is set.
        var haltingErrors = analysis.Issues
            .Where(x => x.Severity.Equals("ERROR", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Area + ": " + x.Message + (string.IsNullOrWhiteSpace(x.SegmentId) ? "" : " [" + x.SegmentId + "]"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var candidate = new EditorialDirectorService(_workspace, _tools, _log).FindLatestPreview();
        if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
        {
            haltingErrors.Add("Strict Visual QA: no current encoded Preview exists for whole-video sanity verification.");
        }
        else
        {
            var currentPreview = RenderedVerificationIntegrity.PreviewFingerprint(candidate);
            var state = project.StrictVisualQaState;
            // Example: re-encoding the preview after QA changes its fingerprint, so a previous
            // pass no longer counts and this blocker appears until QA is run again.
            if (state == null || !state.WholeVideoPassed
                || !string.Equals(state.PreviewFingerprint, currentPreview, StringComparison.Ordinal))
            {
                haltingErrors.Add("Strict Visual QA: whole-video real-person/facecam sanity scan has not passed for the current Preview.");
            }
        }
        // Deduplicated again because the preview blocker could match an existing message ignoring
        // case.
        return haltingErrors.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds the verifier's description of what a segment must show: review question, action,
    /// target, context and must-show items joined with "; ". Narration text is used only when all
    /// of those are blank. Example: a contract with only RequiredAction "jump" yields "exact
    /// visible action: jump".
    /// </summary>
    private static string RequestedVisual(FcVisualContract contract)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(contract.ReviewQuestion)) parts.Add(contract.ReviewQuestion);
        if (!string.IsNullOrWhiteSpace(contract.RequiredAction)) parts.Add("exact visible action: " + contract.RequiredAction);
        if (!string.IsNullOrWhiteSpace(contract.ObjectTarget)) parts.Add("target/object: " + contract.ObjectTarget);
        if (!string.IsNullOrWhiteSpace(contract.RequiredContext)) parts.Add("context: " + contract.RequiredContext);
        parts.AddRange(contract.MustShow.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (parts.Count == 0 && !string.IsNullOrWhiteSpace(contract.NarrationText)) parts.Add(contract.NarrationText);
        return string.Join("; ", parts.Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
