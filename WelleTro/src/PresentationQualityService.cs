/*
 * Reviews a project's timeline and its narration subtitle file for pacing and texture problems,
 * and returns a report of summary figures plus a list of issues. Analyze sorts the timeline by
 * start time and takes the latest item end as the video duration. It then passes that sorted list
 * and one shared issues list through the text-card, audio and narration checks in turn, and each
 * check appends its findings. Narration cues come from the project's Subtitles path, resolved
 * through the workspace and parsed as SRT. Any resolve or read failure yields no cues rather than
 * an exception.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Conservative timing/pacing QA. It never claims to know whether a statement is
/// factually true; it focuses on rhythm and production texture that a dry read-
/// through can miss.
/// </summary>
public sealed class PresentationQualityService
{
    /// <summary>
    /// A word is a run of letters or digits, optionally joined to a second run by one straight or
    /// curly apostrophe, so "don't" counts as one word.
    /// </summary>
    private static readonly Regex WordRegex = new(@"\b[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)?\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an SRT timing line such as "00:01:02,500 --&gt; 00:01:04,000", accepting a comma or
    /// a dot before the milliseconds.
    /// </summary>
    private static readonly Regex SrtTimeRegex = new(@"^(?<a>\d{1,2}:\d{2}:\d{2}[,.]\d{3})\s*-->\s*(?<b>\d{1,2}:\d{2}:\d{2}[,.]\d{3})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used only to turn the project's Subtitles value into a file path.
    /// </summary>
    private readonly Workspace _workspace;

    public PresentationQualityService(Workspace workspace) => _workspace = workspace;

    public PresentationQualityReport Analyze(FcProject project)
    {
        // The order matters because the opening check and BuildCardRuns decide adjacency by
        // walking items in start order.
        var timeline = project.Timeline.OrderBy(x => x.TimelineStart).ToList();
        // Duration is the latest end, not a sum, and negative durations count as zero. Items at 0s
        // lasting 10s and at 5s lasting 3s give 10s.
        var duration = timeline.Count == 0 ? 0 : timeline.Max(x => x.TimelineStart + Math.Max(0, x.Duration));
        var cards = timeline.Where(IsFullScreenTextCard).ToList();
        var textSeconds = cards.Sum(x => Math.Max(0, x.Duration));
        var issues = new List<PresentationQualityIssue>();

        AnalyzeTextCards(timeline, cards, duration, textSeconds, issues);
        var (sourceAudioPercent, musicBedPercent) = AnalyzeAudio(project, timeline, duration, issues);
        var narrationCues = ResolveNarrationCues(project);
        // This uses the same narration-configured test as AnalyzeAudio and only notes that timing
        // checks were skipped; it never blocks the report.
        if ((!string.IsNullOrWhiteSpace(project.Narration) || project.NarrationParts.Count > 0 || project.NarrationOverrides.Count > 0) && narrationCues.Count == 0)
            issues.Add(new PresentationQualityIssue("INFO", "Narration QA", "Narration is configured but no readable project SRT is currently attached, so WPM and pause-regularity checks were skipped. Generate/attach the current narration SRT, then run Presentation Review again for timing QA."));
        var (fastCueCount, medianPause, regularPausePercent) = AnalyzeNarration(narrationCues, issues);

        return new PresentationQualityReport
        {
            DurationSeconds = duration,
            TextCardSeconds = textSeconds,
            TextCardCount = cards.Count,
            SourceAudioPercent = sourceAudioPercent,
            MusicBedPercent = musicBedPercent,
            NarrationCueCount = narrationCues.Count,
            FastNarrationCueCount = fastCueCount,
            MedianNarrationPauseSeconds = medianPause,
            DominantPausePercent = regularPausePercent,
            Issues = issues,
        };
    }

    /// <summary>
    /// Every item whose Type is "text", in any letter case, counts as a full-screen card; no size
    /// or position is checked.
    /// </summary>
    private static bool IsFullScreenTextCard(FcTimelineItem item) => item.Type.Equals("text", StringComparison.OrdinalIgnoreCase);

    private static void AnalyzeTextCards(IReadOnlyList<FcTimelineItem> timeline, IReadOnlyList<FcTimelineItem> cards, double duration, double textSeconds, List<PresentationQualityIssue> issues)
    {
        // The duration guard prevents a division by zero in the percentage below.
        if (duration <= 0 || cards.Count == 0) return;

        // For example, 30s of cards in a 120s video gives 25%, which is over the 20% threshold.
        var percentage = textSeconds / duration * 100;
        if (percentage > 20)
            issues.Add(new PresentationQualityIssue("WARNING", "Visual rhythm", $"Full-screen text cards occupy {percentage:0.#}% of the video ({FormatDuration(textSeconds)} of {FormatDuration(duration)}). Above ~20%, narrated videos can start to feel like slides rather than directed footage. Prefer contextual overlays on relevant footage where possible."));

        var first = timeline.FirstOrDefault();
        // The opening run must start within 0.1s of zero. Following cards extend it while each
        // starts no more than 0.12s after the current end, and overlaps extend it too. Cards at
        // 0–3s and 3.05–6s give 6s, which triggers the warning above 4s.
        if (first is not null && first.TimelineStart <= 0.1 && IsFullScreenTextCard(first))
        {
            var start = first.TimelineStart;
            var end = first.TimelineStart + first.Duration;
            foreach (var next in timeline.Skip(1))
            {
                if (!IsFullScreenTextCard(next) || next.TimelineStart - end > 0.12) break;
                end = Math.Max(end, next.TimelineStart + next.Duration);
            }
            var continuous = end - start;
            if (continuous > 4)
                issues.Add(new PresentationQualityIssue("WARNING", "Opening", $"The video opens with {continuous:0.#}s of continuous full-screen text. Consider starting on footage immediately and keeping the title card to roughly 2–4 seconds.", start, first.Id));
        }

        // Only runs longer than 8s are reported, and at most the four longest.
        foreach (var run in BuildCardRuns(timeline).Where(x => x.Duration > 8).OrderByDescending(x => x.Duration).Take(4))
            issues.Add(new PresentationQualityIssue("WARNING", "Visual rhythm", $"Continuous full-screen text-card presentation lasts {run.Duration:0.#}s across {run.Count} card(s). Consider keeping the underlying footage visible and moving the key wording into overlays.", run.Start, run.FirstId));

        // The ending window is a quarter of the video, capped at 120s. Since it must be at least
        // 20s, the check needs about 80s of video: 80s gives a 20s window, and 600s gives 120s.
        var endingWindow = Math.Min(120, duration * 0.25);
        if (duration >= 60 && endingWindow >= 20)
        {
            var endingStart = duration - endingWindow;
            var endingText = cards.Sum(x => Overlap(x.TimelineStart, x.TimelineStart + x.Duration, endingStart, duration));
            var endingPercent = endingText / endingWindow * 100;
            if (endingPercent > 40)
                issues.Add(new PresentationQualityIssue("WARNING", "Ending", $"The final {FormatDuration(endingWindow)} is {endingPercent:0.#}% full-screen text cards. Endings usually retain better momentum when footage stays on screen and text becomes an overlay or brief punctuation card.", endingStart));
        }
    }

    /// <summary>
    /// Groups cards into runs. Any non-card item ends a run, and a gap over 0.12s between cards
    /// starts a new one. Each run reports its start, span, card count and first card Id.
    /// </summary>
    private static List<(double Start, double Duration, int Count, string FirstId)> BuildCardRuns(IReadOnlyList<FcTimelineItem> timeline)
    {
        var result = new List<(double Start, double Duration, int Count, string FirstId)>();
        double? start = null;
        var end = 0.0;
        var count = 0;
        var firstId = "";
        // Emits the open run, if any, and resets the accumulators so the next card starts fresh.
        void Flush()
        {
            if (start is { } s && count > 0) result.Add((s, Math.Max(0, end - s), count, firstId));
            start = null; end = 0; count = 0; firstId = "";
        }
        foreach (var card in timeline)
        {
            if (!IsFullScreenTextCard(card)) { Flush(); continue; }
            if (start is null || card.TimelineStart - end > 0.12) { Flush(); start = card.TimelineStart; firstId = card.Id; }
            end = Math.Max(end, card.TimelineStart + Math.Max(0, card.Duration));
            count++;
        }
        // This final flush emits a run that lasts to the end of the timeline.
        Flush();
        return result;
    }

    private static (double SourcePercent, double MusicPercent) AnalyzeAudio(FcProject project, IReadOnlyList<FcTimelineItem> timeline, double duration, List<PresentationQualityIssue> issues)
    {
        // The source percentage is measured against video footage time, not the whole timeline.
        var videos = timeline.Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && x.Duration > 0).ToList();
        var videoDuration = videos.Sum(x => x.Duration);
        var sourceDuration = videos.Where(x => TimelineAudioPolicy.SourceAudioEnabled(project, x)).Sum(x => x.Duration);
        var sourcePercent = videoDuration <= 0 ? 0 : sourceDuration / videoDuration * 100;
        var musicPercent = EstimateMusicBedPercent(project, timeline, duration);
        var hasNarration = !string.IsNullOrWhiteSpace(project.Narration) || project.NarrationParts.Count > 0 || project.NarrationOverrides.Count > 0;

        // The warning needs both source audio and music under 10%. Otherwise, source audio under
        // 1% gives only an info note; for example, 0% source with 50% music gives the note.
        if (hasNarration && videoDuration > 30 && sourcePercent < 10 && musicPercent < 10)
            issues.Add(new PresentationQualityIssue("WARNING", "Audio bed", $"Audio texture is sparse: source audio is enabled for {sourcePercent:0.#}% of video footage and BGM covers about {musicPercent:0.#}% of the timeline. Long narration over near-silence can feel sterile and makes synthetic timing more noticeable. Consider a subtle music bed and/or brief intentional source-audio moments."));
        else if (hasNarration && videoDuration > 30 && sourcePercent < 1)
            issues.Add(new PresentationQualityIssue("INFO", "Source audio", "Source audio is effectively disabled across the whole video. That can be intentional, but occasional original dialogue/ambience can add texture when it supports the narration."));

        return (sourcePercent, musicPercent);
    }

    private static double EstimateMusicBedPercent(FcProject project, IReadOnlyList<FcTimelineItem> timeline, double duration)
    {
        // Returns 0 unless project music mixing is on, the duration is positive and
        // TimelineAudioPolicy.HasConfiguredMusic is true.
        if (!project.MixProjectMusic || duration <= 0 || !TimelineAudioPolicy.HasConfiguredMusic(project)) return 0;
        var intervals = new List<(double Start, double End)>();
        // The project-wide track counts as playing everywhere except under items whose music mode
        // normalizes to "mute". The loop builds the gaps between merged mutes. For 100s with a
        // mute at 20–30s, the intervals are 0–20 and 30–100.
        if (!string.IsNullOrWhiteSpace(project.Music) && project.MusicVolume > 0.0001)
        {
            var muted = timeline.Where(x => x.Duration > 0 && TimelineAudioPolicy.NormalizeMusicMode(x.MusicMode) == "mute")
                .Select(x => (Start: Math.Max(0, x.TimelineStart), End: Math.Min(duration, x.TimelineStart + x.Duration)))
                .Where(x => x.End > x.Start).OrderBy(x => x.Start).ToList();
            var cursor = 0.0;
            foreach (var hole in MergeIntervals(muted))
            {
                if (hole.Start > cursor) intervals.Add((cursor, hole.Start));
                cursor = Math.Max(cursor, hole.End);
            }
            if (cursor < duration) intervals.Add((cursor, duration));
        }
        // Music sections are clipped to the timeline and added. The union below keeps any overlap
        // with the main track from being counted twice.
        intervals.AddRange(project.MusicSections.Where(x => x.Duration > 0 && x.Volume > 0.0001 && !string.IsNullOrWhiteSpace(x.Asset))
            .Select(x => (Start: Math.Max(0, x.TimelineStart), End: Math.Min(duration, x.TimelineStart + x.Duration))).Where(x => x.End > x.Start));
        return Math.Clamp(MergeIntervals(intervals).Sum(x => Math.Max(0, x.End - x.Start)) / duration * 100, 0, 100);
    }

    /// <summary>
    /// Drops empty or inverted intervals, sorts them, then joins intervals that overlap or sit
    /// within 1 ms of each other. (0,5) and (5.0005,8) merge into (0,8).
    /// </summary>
    private static List<(double Start, double End)> MergeIntervals(IEnumerable<(double Start, double End)> intervals)
    {
        var sorted = intervals.Where(x => x.End > x.Start).OrderBy(x => x.Start).ThenBy(x => x.End).ToList();
        var merged = new List<(double Start, double End)>();
        foreach (var item in sorted)
        {
            if (merged.Count == 0 || item.Start > merged[^1].End + 0.001) merged.Add(item);
            else merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, item.End));
        }
        return merged;
    }

    private (int FastCueCount, double? MedianPause, double? RegularPausePercent) AnalyzeNarration(IReadOnlyList<NarrationCue> cues, List<PresentationQualityIssue> issues)
    {
        if (cues.Count == 0) return (0, null, null);
        // A cue is fast only with at least 6 words, at least 1s of length and over 185 WPM. For
        // example, 8 words in 2s is 240 WPM.
        var fast = cues.Select(x => new { Cue = x, Words = CountWords(x.Text), Wpm = Wpm(x) }).Where(x => x.Words >= 6 && x.Cue.Duration >= 1 && x.Wpm > 185).OrderByDescending(x => x.Wpm).ToList();
        if (fast.Count > 0)
        {
            var worst = fast[0];
            var text = Compact(worst.Cue.Text, 82);
            issues.Add(new PresentationQualityIssue("WARNING", "Narration speed", $"{fast.Count} narration cue(s) exceed ~185 WPM. Fastest is {worst.Wpm:0} WPM: “{text}”. Important lore/revelation lines usually benefit from slower delivery.", worst.Cue.Start));
        }
        // The last cue is checked on its own even if it was already counted among the fast cues
        // above.
        var last = cues[^1];
        var lastWordCount = CountWords(last.Text); var lastWpm = Wpm(last);
        if (lastWordCount >= 6 && last.Duration >= 1 && lastWpm > 185)
            issues.Add(new PresentationQualityIssue("WARNING", "Ending narration", $"The final narration cue is about {lastWpm:0} WPM. A closing thought or call-to-action normally sounds more deliberate when it does not accelerate at the end.", last.Start));

        var pauses = new List<double>();
        // Only gaps between consecutive cues of 50 ms to 2 s count as pauses, so overlaps and long
        // silences are ignored.
        for (var i = 0; i + 1 < cues.Count; i++)
        {
            var gap = cues[i + 1].Start - cues[i].End;
            if (gap >= 0.050 && gap <= 2.0) pauses.Add(gap);
        }
        // Below 10 pauses no regularity figure is computed; the median is still returned when at
        // least one pause exists.
        if (pauses.Count < 10) return (fast.Count, pauses.Count == 0 ? null : Median(pauses), null);
        var median = Median(pauses);
        var bestCount = 0; double bestCenter = 0;
        // Each observed pause serves as a candidate center. The first center reaching the highest
        // count within ±50 ms wins, because ties do not replace it.
        foreach (var center in pauses)
        {
            var count = pauses.Count(x => Math.Abs(x - center) <= 0.050);
            if (count > bestCount) { bestCount = count; bestCenter = center; }
        }
        // For example, 12 clustered pauses out of 20 gives 60%, which meets the 50% warning level.
        var percent = (double)bestCount / pauses.Count * 100;
        if (percent >= 50)
            issues.Add(new PresentationQualityIssue("WARNING", "Narration rhythm", $"Narration pauses are highly regular: {percent:0.#}% of {pauses.Count} detected pauses sit within ±50 ms of ~{bestCenter * 1000:0} ms (median {median * 1000:0} ms). This can create a sentence–pause–sentence cadence. Enable Natural pause variation or add deliberate longer/shorter beats where the thought changes."));
        return (fast.Count, median, percent);
    }

    private List<NarrationCue> ResolveNarrationCues(FcProject project)
    {
        if (string.IsNullOrWhiteSpace(project.Subtitles)) return new();
        string path;
        // Any exception from Resolve is treated as having no subtitles.
        try { path = _workspace.Resolve(project.Subtitles); } catch { return new(); }
        return File.Exists(path) ? ParseSrt(path) : new();
    }

    private static List<NarrationCue> ParseSrt(string path)
    {
        var cues = new List<NarrationCue>();
        string[] lines;
        try { lines = File.ReadAllLines(path); } catch { return cues; }
        for (var i = 0; i < lines.Length; i++)
        {
            // The timing line is trimmed first. Lines whose stamps fail to parse, or where end is
            // not after start, are skipped.
            var match = SrtTimeRegex.Match(lines[i].Trim());
            if (!match.Success || !TryParseSrtTime(match.Groups["a"].Value, out var start) || !TryParseSrtTime(match.Groups["b"].Value, out var end) || end <= start) continue;
            var body = new List<string>();
            // The body runs until a blank line. Advancing i here makes the outer loop resume after
            // the cue text, not inside it.
            i++;
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i])) body.Add(lines[i++].Trim());
            // Body lines are joined with spaces and stripped of anything in angle brackets; cues
            // left with no text are dropped.
            var text = HtmlTagRegex.Replace(string.Join(" ", body), "").Trim();
            if (!string.IsNullOrWhiteSpace(text)) cues.Add(new NarrationCue(start, end, text));
        }
        // Sorting by start lets AnalyzeNarration compute gaps between neighbouring cues.
        return cues.OrderBy(x => x.Start).ToList();
    }

    private static bool TryParseSrtTime(string value, out double seconds)
    {
        seconds = 0;
        // The format needs two-digit minutes and seconds and three-digit milliseconds. For
        // example, "00:01:02,500" becomes 62.5 seconds.
        if (!TimeSpan.TryParseExact(value.Trim().Replace(',', '.'), @"h\:mm\:ss\.fff", CultureInfo.InvariantCulture, out var span)) return false;
        seconds = span.TotalSeconds;
        return true;
    }
    private static int CountWords(string text) => WordRegex.Matches(text ?? "").Count;
    /// <summary>
    /// For example, 5 words over 1.5s gives 200 WPM; a zero-length cue gives 0.
    /// </summary>
    private static double Wpm(NarrationCue cue) => cue.Duration <= 0 ? 0 : CountWords(cue.Text) / cue.Duration * 60;
    /// <summary>
    /// An even count averages the two middle values, so 0.2, 0.3, 0.5 and 0.9 give 0.4. An empty
    /// list gives 0.
    /// </summary>
    private static double Median(IReadOnlyList<double> values) { var sorted = values.OrderBy(x => x).ToArray(); if (sorted.Length == 0) return 0; var middle = sorted.Length / 2; return sorted.Length % 2 == 0 ? (sorted[middle - 1] + sorted[middle]) / 2 : sorted[middle]; }
    /// <summary>
    /// Collapses whitespace, then cuts to max−1 characters plus an ellipsis. With max 82, the
    /// quoted text is at most 82 characters.
    /// </summary>
    private static string Compact(string text, int max) { var value = Regex.Replace(text ?? "", @"\s+", " ").Trim(); return value.Length <= max ? value : value[..Math.Max(1, max - 1)].TrimEnd() + "…"; }
    /// <summary>
    /// Returns the length shared by two ranges, or 0 when they do not meet.
    /// </summary>
    private static double Overlap(double a0, double a1, double b0, double b1) => Math.Max(0, Math.Min(a1, b1) - Math.Max(a0, b0));
    private static string FormatDuration(double seconds)
    {
        // Negative input shows as 0:00. Under an hour the format is m:ss, so 75s shows as "1:15".
        var value = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : value.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    private sealed record NarrationCue(double Start, double End, string Text)
    {
        /// <summary>
        /// Clamped at zero, although ParseSrt only builds cues whose end is after their start.
        /// </summary>
        public double Duration => Math.Max(0, End - Start);
    }
}
