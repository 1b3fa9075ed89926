/*
 * Records, as separate stages on project timeline items, the evidence that a clip shows a narrated
 * event: word timings for the narration, a verified action frame (Action Lock), an alignment of
 * that action to a narration word (Sync Lock), and a check against the rendered video. Word
 * timings come from the stored forced-alignment map when its fingerprint still matches the
 * narration audio and subtitles; otherwise they are built by splitting subtitle cues. FindWord and
 * AlignActionToWord read these timings. VerifyAction must come before AlignActionToWord, which
 * moves a clip so its action frame lands on a word onset. The preview helpers find the newest
 * rendered MP4 under the output folder and cut frames, clips or a QA reel from it with FFmpeg, and
 * most stages append to the project's capped reasoning trail.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Evidence-aware editing services for the literal editorial director.
///
/// These services intentionally separate four claims:
/// 1. an overlapping scene/region was seen,
/// 2. the exact action/presence window was proved,
/// 3. a narration word is intended to sync with that action, and
/// 4. the candidate has been compared with the rendered preview pixels.
/// </summary>
public sealed class EditorialDirectorService
{
    /// <summary>
    /// The workspace resolves relative project paths and supplies the output, internal and root
    /// folders, the tool locator supplies the FFmpeg path, and the log callback is handed to each
    /// process runner.
    /// </summary>
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;
    /// <summary>
    /// A word starts with a letter or digit and may continue with letters, digits, straight or
    /// curly apostrophes and hyphens, so "don't" and "well-known" stay single words while
    /// surrounding punctuation is dropped.
    /// </summary>
    private static readonly Regex WordRegex = new(
        @"[\p{L}\p{N}][\p{L}\p{N}'’\-]*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public EditorialDirectorService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    /// <summary>
    /// Returns the project's own list rather than a copy, so callers see the stored map and any
    /// later rebuild replaces it on the project.
    /// </summary>
    public List<FcNarrationWordTiming> EnsureWordTimings(FcProject project, bool force = false)
    {
        var cues = new EditorialVerificationService(_workspace, _tools, _log).ReadNarrationCues(project);
        if (cues.Count == 0)
        {
            project.NarrationWordTimings.Clear();
            project.NarrationWordTimingFingerprint = null;
            return project.NarrationWordTimings;
        }

        // Only a map that carries a fingerprint can be reused, and the interpolated fallback below
        // stores a null fingerprint. A fallback map therefore never passes this test and is
        // rebuilt on each call.
        if (project.NarrationWordTimings.Count > 0 &&
            !string.IsNullOrWhiteSpace(project.NarrationWordTimingFingerprint))
        {
            try
            {
                // Relative narration and subtitle paths are resolved against the workspace before
                // they are fingerprinted.
                var audio = string.IsNullOrWhiteSpace(project.Narration)
                    ? null
                    : Path.IsPathRooted(project.Narration) ? project.Narration : _workspace.Resolve(project.Narration);
                var srt = string.IsNullOrWhiteSpace(project.Subtitles)
                    ? null
                    : Path.IsPathRooted(project.Subtitles) ? project.Subtitles : _workspace.Resolve(project.Subtitles);
                // The fingerprint must match exactly. If either file is missing or has changed,
                // control falls through and the stored map is replaced with interpolated timings.
                if (audio != null && srt != null && File.Exists(audio) && File.Exists(srt) &&
                    string.Equals(project.NarrationWordTimingFingerprint,
                                  NarrationForcedAlignmentService.ComputeFingerprint(audio, srt),
                                  StringComparison.Ordinal))
                {
                    return project.NarrationWordTimings;
                }
            }
            catch
            {
                // A fingerprint failure should not discard an existing map. The next explicit
                // forced-alignment run can refresh it.
            }
        }

        var all = new List<FcNarrationWordTiming>();
        // nextIndex carries across cues, so word indices are unique and in narration order over
        // the whole project. FindWord reports this index as the word's position.
        int nextIndex = 0;
        foreach (var cue in cues)
        {
            // Fallback words get a method tag other than the forced-alignment tag and a fixed 0.55
            // confidence, so AlignActionToWord rejects them when forced alignment is required.
            var words = InterpolateCueWords(cue, nextIndex, "srt_interpolated_fallback", 0.55);
            nextIndex += words.Count;
            all.AddRange(words);
        }
        project.NarrationWordTimings = all;
        project.NarrationWordTimingFingerprint = null;
        project.NarrationWordTimingGeneratedUtc = DateTime.UtcNow.ToString("O");
        return all;
    }

    public static List<FcNarrationWordTiming> InterpolateCueWords(
        EditorialNarrationCue cue,
        int startIndex,
        string method,
        double confidence)
    {
        var output = new List<FcNarrationWordTiming>();
        var matches = WordRegex.Matches(cue.Text)
            .Cast<Match>()
            .Where(x => x.Length > 0)
            .ToArray();
        if (matches.Length == 0) return output;

        // The 1 ms floor keeps the proportional split positive even for a cue whose end is not
        // after its start.
        var duration = Math.Max(0.001, cue.End - cue.Start);
        var weights = matches
            .Select(m => Math.Max(1, Math.Sqrt(m.Length)))
            .ToArray();
        var totalWeight = weights.Sum();
        var cursor = cue.Start;
        for (int i = 0; i < matches.Length; i++)
        {
            var rawDuration = duration * weights[i] / totalWeight;
            // The last word ends exactly at cue.End, so rounding in the running sum cannot leave a
            // gap or overshoot. Earlier words are capped at cue.End.
            var wordEnd = i == matches.Length - 1
                ? cue.End
                : Math.Min(cue.End, cursor + rawDuration);
            // EndSeconds is never before StartSeconds, which matters when cue.End precedes
            // cue.Start.
            output.Add(new FcNarrationWordTiming
            {
                Index = startIndex + i,
                Word = matches[i].Value,
                StartSeconds = cursor,
                EndSeconds = Math.Max(cursor, wordEnd),
                CueText = cue.Text,
                AlignmentMethod = method,
                Confidence = confidence
            });
            cursor = wordEnd;
        }

        return output;
    }

    /// <summary>
    /// Matching ignores case and every non-alphanumeric character on both sides, so "Don't," in the
    /// narration matches "dont". With a near time, the match whose onset is closest wins, ties go
    /// to the earlier onset, and occurrence is ignored. Without one, occurrence counts 1-based over
    /// the matches in map order, and values below 1 are treated as 1.
    /// </summary>
    public EditorialWordMatch FindWord(
        FcProject project,
        string word,
        int occurrence = 1,
        double? nearTimelineSeconds = null)
    {
        if (string.IsNullOrWhiteSpace(word))
            throw new ArgumentException("word is required.");

        // This call can rebuild and overwrite the project's timing map as a side effect.
        var words = EnsureWordTimings(project);
        var wanted = NormalizeWord(word);
        var matches = words
            .Where(x => NormalizeWord(x.Word).Equals(wanted, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count == 0)
            throw new InvalidOperationException($"Narration word '{word}' was not found in the current narration timing map.");

        FcNarrationWordTiming selected;
        if (nearTimelineSeconds is { } near)
        {
            selected = matches
                .OrderBy(x => Math.Abs(x.StartSeconds - near))
                .ThenBy(x => x.StartSeconds)
                .First();
        }
        else
        {
            occurrence = Math.Max(1, occurrence);
            if (occurrence > matches.Count)
                throw new InvalidOperationException(
                    $"Narration contains only {matches.Count} occurrence(s) of '{word}'.");
            selected = matches[occurrence - 1];
        }

        return new EditorialWordMatch(
            selected.Index,
            selected.Word,
            selected.StartSeconds,
            selected.EndSeconds,
            selected.AlignmentMethod,
            selected.Confidence,
            selected.CueText);
    }

    /// <summary>
    /// Stores a literal before/action/after window for a clip, both in the original source's time
    /// and in the clip's local source time, and replaces any earlier Action Lock on the item. It
    /// also makes sure an Evidence Lock exists, updates the auto-match state and logs the step.
    /// Only human_verified and ai_verified mark the lock as verified.
    /// </summary>
    public FcActionLock VerifyAction(
        FcProject project,
        FcTimelineItem item,
        double originalActionTime,
        string? description,
        string verificationStatus = "human_verified",
        double beforeSeconds = 1.0,
        double afterSeconds = 1.0,
        string? verifiedBy = null)
    {
        if (string.IsNullOrWhiteSpace(item.SourceId))
            throw new InvalidOperationException("Action verification requires a video source.");

        var source = SourceTimeService.ResolveTimelineRange(project, item);
        // A 50 ms tolerance allows for frame rounding at the clip edges. An action farther outside
        // the clip's original range is rejected.
        if (originalActionTime < source.OriginalStart - 0.05 ||
            originalActionTime > source.OriginalEnd + 0.05)
            throw new InvalidOperationException(
                $"Proposed action {SourceTimeService.Format(originalActionTime)} is outside this clip's canonical range " +
                $"{SourceTimeService.Format(source.OriginalStart)}–{SourceTimeService.Format(source.OriginalEnd)}.");

        // The before and after spans are clamped to 0.05–5 s, and the resulting frames are clamped
        // to the clip range. Example: an action at 30.0 in range 28–31 with before 1 and after 2
        // gives a before frame of 29.0 and an after frame of 31.0 rather than 32.0.
        var originalBefore = Math.Max(source.OriginalStart,
            originalActionTime - Math.Clamp(beforeSeconds, 0.05, 5.0));
        var originalAfter = Math.Min(source.OriginalEnd,
            originalActionTime + Math.Clamp(afterSeconds, 0.05, 5.0));

        // Each original time is mapped back into the local source. If any mapping fails, the
        // method throws before the item is changed.
        var localAction = SourceTimeService.OriginalToLocalOrThrow(project,
            item.SourceId!, source.OriginalSourceId, originalActionTime);
        var localBefore = SourceTimeService.OriginalToLocalOrThrow(project,
            item.SourceId!, source.OriginalSourceId, originalBefore);
        var localAfter = SourceTimeService.OriginalToLocalOrThrow(project,
            item.SourceId!, source.OriginalSourceId, originalAfter);

        // Normalising throws on an unknown status, which also happens before the item is touched.
        verificationStatus = NormalizeVerificationStatus(verificationStatus);

        // The local source end is the start plus timeline duration times speed, with speed floored
        // at 0.0001. Example: 4 s at speed 1.5 starting from 10.0 ends at 16.0.
        var action = new FcActionLock
        {
            Verified = verificationStatus is "human_verified" or "ai_verified",
            VerificationStatus = verificationStatus,
            Description = description?.Trim() ?? "",
            Actor = item.VisualContract?.Actor ?? item.EvidenceLock?.Actor,
            Action = item.VisualContract?.RequiredAction ?? item.EvidenceLock?.Action,
            ObjectTarget = item.VisualContract?.ObjectTarget ?? item.EvidenceLock?.ObjectTarget,
            OriginalSourceId = source.OriginalSourceId,
            OriginalSourceStart = source.OriginalStart,
            OriginalSourceEnd = source.OriginalEnd,
            OriginalBeforeFrame = originalBefore,
            OriginalActionFrame = originalActionTime,
            OriginalAfterFrame = originalAfter,
            LocalSourceId = item.SourceId!,
            LocalSourceStart = item.SourceStart,
            LocalSourceEnd = item.SourceStart + item.Duration * Math.Max(0.0001, item.Speed),
            LocalBeforeFrame = localBefore,
            LocalActionFrame = localAction,
            LocalAfterFrame = localAfter,
            ProofPath = item.EvidenceLock?.FineScanPath,
            VerifiedBy = string.IsNullOrWhiteSpace(verifiedBy) ? "human/ChatGPT review" : verifiedBy,
            VerifiedUtc = DateTime.UtcNow.ToString("O")
        };
        item.ActionLock = action;

        // Preserve/refresh the older Evidence Lock as an inspected region. The literal action is
        // now in ActionLock, so downstream edits should no longer infer a sync event from a range.
        item.EvidenceLock ??= new FcEvidenceLock
        {
            Verified = true,
            VerificationStatus = "scene_inspected",
            SourceId = source.OriginalSourceId,
            SourceStart = source.OriginalStart,
            SourceEnd = source.OriginalEnd,
            Actor = action.Actor,
            Action = action.Action,
            ObjectTarget = action.ObjectTarget,
            Context = item.VisualContract?.RequiredContext,
            EvidenceNote = "Scene range inspected as part of literal Action Lock verification.",
            VerifiedUtc = action.VerifiedUtc
        };
        // An existing Evidence Lock is kept unchanged, except that a verified one with a blank
        // status is given scene_inspected.
        if (item.EvidenceLock.Verified && string.IsNullOrWhiteSpace(item.EvidenceLock.VerificationStatus))
            item.EvidenceLock.VerificationStatus = "scene_inspected";

        // The auto-match state records scene inspection even when the action itself does not count
        // as verified.
        item.EditorialAutoMatch ??= new FcEditorialAutoMatchState();
        item.EditorialAutoMatch.SemanticCandidate = true;
        item.EditorialAutoMatch.SceneInspected = true;
        item.EditorialAutoMatch.LiteralActionVerified = action.Verified;
        item.EditorialAutoMatch.Status = action.Verified ? "literal_action_verified" : "scene_inspected";
        item.EditorialAutoMatch.Reason = action.Verified
            ? "Literal before/action/after event verified. Evidence Lock alone does not imply audio sync."
            : "Scene inspected; literal action not yet verified.";
        item.EditorialAutoMatch.OriginalSourceId = source.OriginalSourceId;
        item.EditorialAutoMatch.OriginalSourceTime = originalActionTime;
        item.EditorialAutoMatch.UpdatedUtc = action.VerifiedUtc;

        // The trail entry stores the action in both local and original time, so it can be traced
        // through either timebase.
        AppendReasoning(project, item.Id, "Literal action verifier",
            action.Verified ? "verified" : "inspected",
            string.IsNullOrWhiteSpace(description)
                ? "Literal action frame recorded."
                : description,
            item.VisualContract?.NarrationText, item.SourceId, localAction,
            source.OriginalSourceId, originalActionTime);

        return action;
    }

    /// <summary>
    /// Migrates a verified legacy Evidence Lock action frame into the literal Action Lock contract.
    /// The migration is conservative: no narration sync is assumed.
    /// </summary>
    public FcActionLock? PromoteLegacyActionLock(FcProject project, FcTimelineItem item)
    {
        // An existing Action Lock is returned as is, whether or not it is verified.
        if (item.ActionLock is not null) return item.ActionLock;
        var evidence = item.EvidenceLock;
        // Promotion needs a verified legacy lock that has an action frame, on a clip that has a
        // source.
        if (evidence?.Verified != true || evidence.ActionFrame is null ||
            string.IsNullOrWhiteSpace(item.SourceId)) return null;

        var source = SourceTimeService.ResolveTimelineRange(project, item);
        // The legacy lock must name the clip's original source, compared without regard to case;
        // otherwise its times would refer to different footage.
        if (!string.Equals(evidence.SourceId, source.OriginalSourceId, StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            // The before and after spans come from the legacy frames, falling back to the legacy
            // range edges, and are floored at 0.05 s; VerifyAction then caps them at 5 s. Example:
            // an action at 20 with no before frame and a range start of 18 gives a before span of
            // 2.0.
            return VerifyAction(project, item,
                evidence.ActionFrame.Value,
                evidence.EvidenceNote ?? $"Promoted legacy Evidence Lock action '{evidence.Action ?? item.VisualContract?.RequiredAction ?? "event"}'.",
                "human_verified",
                Math.Max(0.05, evidence.ActionFrame.Value - (evidence.BeforeFrame ?? evidence.SourceStart)),
                Math.Max(0.05, (evidence.AfterFrame ?? evidence.SourceEnd) - evidence.ActionFrame.Value),
                "legacy Evidence Lock migration");
        }
        catch
        {
            // Any failure, such as an action outside the clip's current range, yields null instead
            // of an exception, and no Action Lock is created.
            return null;
        }
    }

    /// <summary>
    /// Computes the timeline start that puts the clip's verified action frame on a narration word's
    /// onset, and moves the clip there when apply is true. A Sync Lock is written either way. With
    /// apply false it is marked calculated and unverified and the clip stays in place, so the
    /// result can be previewed first.
    /// </summary>
    public EditorialAlignmentResult AlignActionToWord(
        FcProject project,
        FcTimelineItem item,
        string word,
        int occurrence = 1,
        double? nearTimelineSeconds = null,
        bool apply = true,
        bool requireForcedAlignment = true)
    {
        var action = item.ActionLock ?? PromoteLegacyActionLock(project, item)
            ?? throw new InvalidOperationException("Align-to-word requires a verified literal Action Lock. Evidence Lock alone is not sufficient.");
        if (!action.Verified)
            throw new InvalidOperationException("The Action Lock is not verified.");
        if (string.IsNullOrWhiteSpace(item.SourceId))
            throw new InvalidOperationException("The segment has no source.");

        // When no near time is given, the clip's current timeline start is used, so the match
        // nearest the clip is chosen and occurrence plays no part.
        var wordMatch = FindWord(project, word, occurrence, nearTimelineSeconds ?? item.TimelineStart);
        // By default only words timed by acoustic forced alignment are accepted. Passing
        // requireForcedAlignment as false lets interpolated subtitle timings through.
        if (requireForcedAlignment &&
            !string.Equals(wordMatch.AlignmentMethod, "mms_fa_ctc_forced_alignment", StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Narration word '{wordMatch.Word}' is not acoustically forced-aligned " +
                $"(current method: {wordMatch.AlignmentMethod}). Run WELTETEC narration forced alignment first; " +
                "Evidence/SRT interpolation is not accepted for an Audio Sync Lock.");

        // The action is remapped from its original time on each call, so a clip whose source start
        // changed after verification still aligns on the same event.
        var localAction = SourceTimeService.OriginalToLocalOrThrow(project,
            item.SourceId!, action.OriginalSourceId, action.OriginalActionFrame);
        var actionOffset = localAction - item.SourceStart;
        // The action must lie at or after the clip's source start, within 50 ms. An action that
        // has been trimmed away cannot be synced.
        if (actionOffset < -0.05)
            throw new InvalidOperationException("The verified action is before the current clip source_start.");
        // The source offset is divided by speed to get the offset on the timeline. Example: action
        // local 12.5, source start 10 and speed 2 give 1.25 s, so a word onset of 40.0 needs a
        // timeline start of 38.75, and an onset of 1.0 is clamped to 0.
        var timelineOffset = actionOffset / Math.Max(0.0001, item.Speed);
        var requiredStart = Math.Max(0, wordMatch.StartSeconds - timelineOffset);
        // The prior start is kept so the result can report how far the clip moved.
        var originalTimelineStart = item.TimelineStart;

        item.SyncLock = new FcSyncLock
        {
            Verified = apply,
            Status = apply ? "audio_aligned" : "calculated",
            Word = wordMatch.Word,
            WordIndex = wordMatch.Index,
            NarrationWordStart = wordMatch.StartSeconds,
            NarrationWordEnd = wordMatch.EndSeconds,
            ActionOriginalTime = action.OriginalActionFrame,
            ActionLocalTime = localAction,
            ActionOffsetInsideClip = timelineOffset,
            RequiredTimelineStart = requiredStart,
            AlignmentMethod = wordMatch.AlignmentMethod,
            UpdatedUtc = DateTime.UtcNow.ToString("O")
        };

        item.EditorialAutoMatch ??= new FcEditorialAutoMatchState();
        item.EditorialAutoMatch.AudioAligned = apply;
        item.EditorialAutoMatch.LiteralActionVerified = true;
        item.EditorialAutoMatch.Status = apply ? "audio_aligned" : "literal_action_verified";
        item.EditorialAutoMatch.Reason = apply
            ? $"Literal action aligned to narration word '{wordMatch.Word}'. Word timing method: {wordMatch.AlignmentMethod}."
            : $"Alignment to '{wordMatch.Word}' calculated but not applied.";
        item.EditorialAutoMatch.UpdatedUtc = DateTime.UtcNow.ToString("O");

        // Only the clip's start moves; its duration and source range are unchanged.
        if (apply)
            item.TimelineStart = requiredStart;

        AppendReasoning(project, item.Id, "Narration/action sync",
            apply ? "audio_aligned" : "calculated",
            $"'{wordMatch.Word}' onset {wordMatch.StartSeconds:0.###}s; " +
            $"action local {localAction:0.###}s; action offset in clip {timelineOffset:0.###}s; " +
            $"required timeline start {requiredStart:0.###}s.",
            wordMatch.CueText, item.SourceId, localAction, action.OriginalSourceId,
            action.OriginalActionFrame, wordMatch.StartSeconds);

        return new EditorialAlignmentResult(
            item.Id,
            wordMatch,
            action.OriginalActionFrame,
            localAction,
            timelineOffset,
            requiredStart,
            originalTimelineStart,
            apply);
    }

    /// <summary>
    /// Counts how often each fixed window of each original source is used by video clips and
    /// panels, which shows repeated footage. Each use is placed by its original start time only,
    /// not by its length. Windows are clamped to 2–60 s, and with 10 s windows a start of 37.2
    /// falls into 30–40.
    /// </summary>
    public List<EditorialReuseWindow> BuildReuseHeatmap(FcProject project, double windowSeconds = 10.0)
    {
        windowSeconds = Math.Clamp(windowSeconds, 2, 60);
        var rows = new List<(string SegmentId, double Timeline, string SourceId, double OriginalTime)>();
        foreach (var item in project.Timeline)
        {
            // Other item types, and video items without a source, add no rows.
            if (item.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.SourceId))
            {
                var range = SourceTimeService.ResolveTimelineRange(project, item);
                rows.Add((item.Id, item.TimelineStart, range.OriginalSourceId, range.OriginalStart));
            }

            if (item.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) && item.PanelLayout is not null)
            {
                for (int i = 0; i < item.PanelLayout.Panels.Count; i++)
                {
                    var panel = item.PanelLayout.Panels[i];
                    var range = SourceTimeService.ResolvePanelRange(project, panel);
                    // Panel rows are named with a 1-based panel number, the same form the panel
                    // verification trail uses. They are timed at the segment start plus the
                    // panel's highlight start.
                    rows.Add(($"{item.Id}/panel{i + 1}", item.TimelineStart + (panel.HighlightStart ?? 0), range.OriginalSourceId, range.OriginalStart));
                }
            }
        }

        // The most-used windows come first, then the list is ordered by source name without regard
        // to case, then by window start.
        return rows
            .GroupBy(x => (OriginalSourceId: x.SourceId, Bucket: Math.Floor(x.OriginalTime / windowSeconds)))
            .Select(g => new EditorialReuseWindow(
                g.Key.OriginalSourceId,
                g.Key.Bucket * windowSeconds,
                (g.Key.Bucket + 1) * windowSeconds,
                g.Count(),
                g.Select(x => x.SegmentId).ToArray(),
                g.Select(x => x.Timeline).OrderBy(x => x).ToArray()))
            .OrderByDescending(x => x.UseCount)
            .ThenBy(x => x.OriginalSourceId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.WindowStart)
            .ToList();
    }

    /// <summary>
    /// Returns the most recently written MP4 anywhere under the output folder, or null when the
    /// folder is missing or holds no eligible file.
    /// </summary>
    public string? FindLatestPreview()
    {
        if (!Directory.Exists(_workspace.OutputDir))
            return null;

        // The trailing separator makes the prefix test match only the EditorialQA folder itself,
        // not a sibling such as EditorialQA2.
        var editorialQaRoot = Path.GetFullPath(Path.Combine(_workspace.OutputDir, "EditorialQA"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // EditorialQA contains QA deliverables with the same .mp4 extension. If a prior QA outcome is
        // newer than the render, treating it as the rendered candidate can make the next review run fail
        // for the wrong reason. Only the actual project render tree is eligible for this preview search.
        return Directory.EnumerateFiles(_workspace.OutputDir, "*.mp4", SearchOption.AllDirectories)
            .Where(x => !Path.GetFullPath(x).StartsWith(editorialQaRoot, StringComparison.OrdinalIgnoreCase))
            .Where(x => !Path.GetFileName(x).Contains("editorial_qa_", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Grabs one JPEG frame at a timeline time from the latest preview. Negative times become 0.
    /// </summary>
    public async Task<string> ExtractPreviewFrameAsync(double timelineSeconds, CancellationToken ct)
    {
        var preview = FindLatestPreview() ?? throw new FileNotFoundException("No rendered MP4 exists under Output yet.");
        if (_tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg is required for rendered-result verification.");

        // Frames are written under the internal folder, not the output folder, so they never enter
        // the preview search.
        var dir = Path.Combine(_workspace.InternalDir, "editorial", "rendered_proof");
        Directory.CreateDirectory(dir);
        // The name carries the zero-padded requested time and a local timestamp to the
        // millisecond, so repeated grabs at one time do not overwrite each other.
        var output = Path.Combine(dir, $"preview_{Math.Max(0, timelineSeconds):000000.000}_{DateTime.Now:yyyyMMddHHmmssfff}.jpg");
        // Putting -ss before -i seeks in the input before decoding, and -q:v 2 asks for high JPEG
        // quality.
        var code = await new ProcessRunner(_log).RunAsync(_tools.FfmpegPath, new[]
        {
            "-hide_banner", "-loglevel", "error",
            "-ss", Math.Max(0, timelineSeconds).ToString("0.###", CultureInfo.InvariantCulture),
            "-i", preview,
            "-frames:v", "1",
            "-q:v", "2",
            "-y", output
        }, ct).ConfigureAwait(false);
        // A zero exit code alone is not enough; the output file must also exist.
        if (code != 0 || !File.Exists(output))
            throw new InvalidOperationException("Could not extract the requested rendered preview frame.");
        return output;
    }

    /// <summary>
    /// Re-encodes a section of the latest preview into a standalone MP4 for review.
    /// </summary>
    public async Task<string> ExtractPreviewClipAsync(
        double startSeconds,
        double durationSeconds,
        CancellationToken ct,
        string? label = null)
    {
        var preview = FindLatestPreview() ?? throw new FileNotFoundException("No rendered MP4 exists under Output yet.");
        if (_tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg is required for rendered-result verification.");

        startSeconds = Math.Max(0, startSeconds);
        // The start is floored at 0 and the length is clamped to 0.25–60 s.
        durationSeconds = Math.Clamp(durationSeconds, 0.25, 60);
        // Clips go into EditorialQA, which FindLatestPreview excludes, so a clip can never later
        // be taken for the render.
        var dir = Path.Combine(_workspace.OutputDir, "EditorialQA");
        Directory.CreateDirectory(dir);
        // The label, or a name built from start and length, goes through the project's file-name
        // sanitiser before it is used in a path.
        var safe = FcHash.SafeFileName(string.IsNullOrWhiteSpace(label)
            ? $"preview_{startSeconds:0.###}_{durationSeconds:0.###}"
            : label);
        var output = Path.Combine(dir, $"{safe}_{DateTime.Now:yyyyMMdd_HHmmssfff}.mp4");
        var code = await new ProcessRunner(_log).RunAsync(_tools.FfmpegPath, new[]
        {
            "-hide_banner", "-loglevel", "error",
            "-ss", startSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-t", durationSeconds.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", preview,
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "23",
            "-c:a", "aac", "-b:a", "160k",
            "-movflags", "+faststart",
            "-y", output
        }, ct).ConfigureAwait(false);
        if (code != 0 || !File.Exists(output))
            throw new InvalidOperationException("Could not create the requested rendered preview clip.");
        return output;
    }

    /// <summary>
    /// Builds a compact proof video around every high-risk clip or panel. The output is intentionally
    /// sequential; it is for repair and review, not for final distribution.
    /// </summary>
    public async Task<string> BuildEditorialQaReelAsync(
        FcProject project,
        IEnumerable<string>? requestedSegmentIds,
        double paddingSeconds,
        CancellationToken ct)
    {
        // Every part is cut from this one preview file, which the manifest also records.
        var preview = FindLatestPreview() ?? throw new FileNotFoundException("No rendered MP4 exists under Output yet.");
        if (_tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg is required for Editorial QA Reel.");
        // Padding is clamped to 0–4 s on each side.
        paddingSeconds = Math.Clamp(paddingSeconds, 0, 4);
        // A non-empty request list selects rows by id, without regard to case and whatever their
        // risk. Blank ids are dropped, and a list left empty falls back to the risk filter.
        var requested = requestedSegmentIds?.Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A row counts as high-risk if it or any of its panels has a hard-evidence contract, if
        // its auto-match status is still review, candidate, inspected, unresolved or failed, or if
        // it has a verified action not yet checked in the render. Rows are taken in timeline
        // order, at most 40.
        var selected = project.Timeline
            .OrderBy(x => x.TimelineStart)
            .Where(x => requested?.Count > 0
                ? requested.Contains(x.Id)
                : x.VisualContract?.HardEvidenceRequired == true ||
                  x.PanelLayout?.Panels.Any(p => p.VisualContract?.HardEvidenceRequired == true) == true ||
                  x.EditorialAutoMatch?.Status is "review" or "semantic_candidate" or "scene_inspected" or "unresolved" or "failed" ||
                  (x.ActionLock?.Verified == true && x.RenderedVerification?.Verified != true))
            .Take(40)
            .ToList();
        if (selected.Count == 0)
            throw new InvalidOperationException("No high-risk editorial rows were found for a QA reel.");

        var dir = Path.Combine(_workspace.OutputDir, "EditorialQA", "reels");
        Directory.CreateDirectory(dir);
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // A random suffix keeps part folders apart when two reels start in the same second.
        var partDir = Path.Combine(dir, "parts_" + stamp + "_" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(partDir);
        var parts = new List<string>();
        var runner = new ProcessRunner(_log);
        for (int i = 0; i < selected.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = selected[i];
            // Each part runs from the padding before the row to the padding after it, with its
            // length clamped to 0.5–18 s. Example: a 6 s row at 20.0 with 1 s padding is cut from
            // 19.0 to 27.0.
            var start = Math.Max(0, item.TimelineStart - paddingSeconds);
            var duration = Math.Clamp(item.Duration + paddingSeconds * 2, 0.5, 18);
            var part = Path.Combine(partDir, $"{i + 1:000}_{FcHash.SafeFileName(item.Id)}.mp4");
            var code = await runner.RunAsync(_tools.FfmpegPath, new[]
            {
                "-hide_banner", "-loglevel", "error",
                "-ss", start.ToString("0.###", CultureInfo.InvariantCulture),
                "-t", duration.ToString("0.###", CultureInfo.InvariantCulture),
                "-i", preview,
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "23",
                "-c:a", "aac", "-b:a", "160k",
                "-movflags", "+faststart",
                "-y", part
            }, ct).ConfigureAwait(false);
            // One failed part aborts the whole reel; parts already finished stay in the parts
            // folder.
            if (code != 0 || !File.Exists(part))
                throw new InvalidOperationException($"Could not build Editorial QA Reel part for '{item.Id}'.");
            parts.Add(part);
        }

        var concat = Path.Combine(partDir, "concat.txt");
        // The concat list quotes each path and writes an embedded single quote as '\''. The -safe
        // 0 option below lets the list use absolute paths.
        File.WriteAllLines(concat, parts.Select(x => "file '" + x.Replace("'", "'\\''") + "'"));
        var output = Path.Combine(dir, "editorial_qa_reel_" + stamp + ".mp4");
        // Stream copy is enough here because every part was encoded with the same settings.
        var merge = await runner.RunAsync(_tools.FfmpegPath, new[]
        {
            "-hide_banner", "-loglevel", "error",
            "-f", "concat", "-safe", "0", "-i", concat,
            "-c", "copy",
            "-movflags", "+faststart",
            "-y", output
        }, ct).ConfigureAwait(false);
        if (merge != 0 || !File.Exists(output))
            throw new InvalidOperationException("Could not concatenate Editorial QA Reel.");
        // Entry i names parts[i]. The two line up because parts are built in selection order and
        // any failure throws before this point. The action_lock flag is also true for a verified
        // Evidence Lock that has an action frame.
        var manifest = new
        {
            app = "1.0.14",
            rendered_file = preview,
            generated_utc = DateTime.UtcNow,
            entries = selected.Select((x, i) => new
            {
                segment_id = x.Id,
                name = x.Name,
                timeline_start = x.TimelineStart,
                duration = x.Duration,
                status = x.EditorialAutoMatch?.Status ?? "unresolved",
                evidence_lock = x.EvidenceLock?.Verified == true,
                action_lock = x.ActionLock?.Verified == true || (x.EvidenceLock?.Verified == true && x.EvidenceLock.ActionFrame.HasValue),
                sync_lock = x.SyncLock?.Verified == true,
                rendered_verified = x.RenderedVerification?.Verified == true,
                file = Path.GetFileName(parts[i])
            }).ToArray()
        };
        // The manifest is written next to the reel with the same name and a .json extension.
        File.WriteAllText(Path.ChangeExtension(output, ".json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        _log($"✓ Editorial QA Reel ready: {output} ({selected.Count} high-risk row(s)).");
        return output;
    }

    /// <summary>
    /// Records that the segment was checked against the encoded pixels of the latest preview. It
    /// stores the preview path relative to the workspace root with forward slashes, plus
    /// fingerprints of both the segment and the preview file. It throws before changing anything if
    /// no preview exists.
    /// </summary>
    public void MarkRenderedVerified(
        FcProject project,
        FcTimelineItem item,
        double timelineTime,
        string? note,
        string verifiedBy = "human/ChatGPT review")
    {
        var preview = FindLatestPreview() ?? throw new FileNotFoundException("No rendered MP4 exists under Output yet.");
        item.RenderedVerification = new FcRenderedVerification
        {
            Verified = true,
            PreviewFile = Path.GetRelativePath(_workspace.Root, preview).Replace('\\', '/'),
            TimelineTime = timelineTime,
            Note = note,
            VerifiedBy = verifiedBy,
            VerifiedUtc = DateTime.UtcNow.ToString("O"),
            ReviewMethod = "encoded_pixel_visual",
            SegmentFingerprint = RenderedVerificationIntegrity.SegmentFingerprint(item),
            PreviewFingerprint = RenderedVerificationIntegrity.PreviewFingerprint(preview)
        };
        item.EditorialAutoMatch ??= new FcEditorialAutoMatchState();
        item.EditorialAutoMatch.RenderedResultVerified = true;
        // A prior human approval keeps its status; otherwise the status becomes
        // rendered_result_verified.
        item.EditorialAutoMatch.Status = item.EditorialAutoMatch.HumanApproved
            ? "human_approved"
            : "rendered_result_verified";
        item.EditorialAutoMatch.UpdatedUtc = DateTime.UtcNow.ToString("O");
        AppendReasoning(project, item.Id, "Rendered result", "verified",
            note ?? "Rendered preview frame/clip visually verified.",
            item.VisualContract?.NarrationText, item.SourceId, null,
            item.ActionLock?.OriginalSourceId, item.ActionLock?.OriginalActionFrame, timelineTime);
    }

    /// <summary>
    /// Works like MarkRenderedVerified for a single panel, addressed by zero-based index, and
    /// leaves the segment's auto-match state untouched.
    /// </summary>
    public void MarkPanelRenderedVerified(
        FcProject project,
        FcTimelineItem item,
        int panelIndex,
        double timelineTime,
        string? note,
        string verifiedBy = "human/ChatGPT review")
    {
        if (item.PanelLayout is null || panelIndex < 0 || panelIndex >= item.PanelLayout.Panels.Count)
            throw new ArgumentOutOfRangeException(nameof(panelIndex), "Panel index is outside the segment's panel layout.");
        var preview = FindLatestPreview() ?? throw new FileNotFoundException("No rendered MP4 exists under Output yet.");
        var panel = item.PanelLayout.Panels[panelIndex];
        panel.RenderedVerification = new FcRenderedVerification
        {
            Verified = true,
            PreviewFile = Path.GetRelativePath(_workspace.Root, preview).Replace('\\', '/'),
            TimelineTime = timelineTime,
            Note = note,
            VerifiedBy = verifiedBy,
            VerifiedUtc = DateTime.UtcNow.ToString("O"),
            ReviewMethod = "encoded_pixel_visual",
            SegmentFingerprint = RenderedVerificationIntegrity.PanelFingerprint(item, panel, panelIndex),
            PreviewFingerprint = RenderedVerificationIntegrity.PreviewFingerprint(preview)
        };
        // The trail id uses a 1-based panel number, matching the heatmap's row names.
        AppendReasoning(project, $"{item.Id}/panel{panelIndex + 1}", "Rendered result", "verified",
            note ?? "Rendered preview panel visually verified.",
            panel.VisualContract?.NarrationText ?? item.VisualContract?.NarrationText,
            panel.SourceId, panel.SourceStart, panel.ActionLock?.OriginalSourceId,
            panel.ActionLock?.OriginalActionFrame, timelineTime);
    }

    /// <summary>
    /// Adds a timestamped entry to the project's reasoning trail, creating the trail if needed, and
    /// keeps only the newest 1000 entries.
    /// </summary>
    public static void AppendReasoning(
        FcProject project,
        string? segmentId,
        string stage,
        string outcome,
        string details,
        string? narrationCue = null,
        string? sourceId = null,
        double? localTime = null,
        string? originalSourceId = null,
        double? originalTime = null,
        double? timelineTime = null)
    {
        project.EditorialReasoningTrail ??= new();
        project.EditorialReasoningTrail.Add(new FcEditorialReasoningEvent
        {
            CreatedUtc = DateTime.UtcNow.ToString("O"),
            SegmentId = segmentId,
            Stage = stage,
            Outcome = outcome,
            Details = details,
            NarrationCue = narrationCue,
            SourceId = sourceId,
            LocalTime = localTime,
            OriginalSourceId = originalSourceId,
            OriginalTime = originalTime,
            TimelineTime = timelineTime
        });
        // Removing from the front drops the oldest entries; at 1001 entries, one is removed.
        if (project.EditorialReasoningTrail.Count > 1000)
            project.EditorialReasoningTrail.RemoveRange(0, project.EditorialReasoningTrail.Count - 1000);
    }

    /// <summary>
    /// Opens a file or folder with the operating system's associated handler. A path that does not
    /// exist throws first.
    /// </summary>
    public static void OpenPath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException("Path was not found.", path);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Null means human_verified. The value is trimmed and lower-cased, then short forms are
    /// mapped: human or approved, ai or machine, inspect or inspected. Anything outside the four
    /// statuses throws.
    /// </summary>
    private static string NormalizeVerificationStatus(string? value)
    {
        value = (value ?? "human_verified").Trim().ToLowerInvariant();
        if (value is "human" or "approved") value = "human_verified";
        if (value is "ai" or "machine") value = "ai_verified";
        if (value is "inspect" or "inspected") value = "scene_inspected";
        if (value is not ("human_verified" or "ai_verified" or "scene_inspected" or "unverified"))
            throw new InvalidOperationException(
                "verification_status must be human_verified, ai_verified, scene_inspected or unverified.");
        return value;
    }

    /// <summary>
    /// Keeps only letters and digits, so "don't," becomes "dont". Case is left to the caller's
    /// comparison.
    /// </summary>
    private static string NormalizeWord(string value)
        => new string((value ?? "").Where(char.IsLetterOrDigit).ToArray());
}
