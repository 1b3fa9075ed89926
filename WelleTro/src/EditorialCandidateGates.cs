using System.Globalization;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Keeps one candidate search from offering the same footage twice: a card is a duplicate when it
/// covers at least half of a source range already on screen (the current clip) or already accepted,
/// or when it repeats an accepted card's wording on the same source within one clip length.
/// </summary>
public sealed class EditorialCandidateDedupeGateService
{
    private static readonly Regex WordRegex = new(@"[a-z0-9]{3,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly HashSet<string> _intent;
    private readonly double _clipDuration;
    private readonly List<(string SourceId, double Start, double End, HashSet<string> Words)> _taken = new();

    public EditorialCandidateDedupeGateService(string? intentText, double clipDuration)
    {
        _intent = Words(intentText);
        _clipDuration = Math.Max(0.1, clipDuration);
    }

    public void RegisterOccupiedSource(string? sourceId, double start, double end)
    {
        if (string.IsNullOrWhiteSpace(sourceId) || end <= start) return;
        _taken.Add((sourceId.Trim(), start, end, new HashSet<string>()));
    }

    public bool IsDuplicate(FcTimelineItem segment, string text, string sourceId, double startSeconds, double clipDuration)
    {
        var (start, end) = SourceSpan(segment, startSeconds, clipDuration);
        // The words of the search intent itself say nothing about which footage this is.
        var words = Words(text);
        words.ExceptWith(_intent);
        foreach (var taken in _taken.Where(x => string.Equals(x.SourceId, sourceId?.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            var overlap = Math.Max(0, Math.Min(end, taken.End) - Math.Max(start, taken.Start));
            if (overlap >= 0.5 * Math.Min(end - start, taken.End - taken.Start)) return true;
            if (words.Count > 0 && words.SetEquals(taken.Words) && Math.Abs(start - taken.Start) < _clipDuration) return true;
        }
        return false;
    }

    public void RegisterAccepted(FcTimelineItem segment, string sourceId, double startSeconds, double clipDuration, string text)
    {
        var (start, end) = SourceSpan(segment, startSeconds, clipDuration);
        var words = Words(text);
        words.ExceptWith(_intent);
        words.Remove((sourceId ?? "").Trim().ToLowerInvariant());
        _taken.Add(((sourceId ?? "").Trim(), start, end, words));
    }

    /// <summary>
    /// A card plays clipDuration of timeline at the segment's speed, so it covers that much
    /// source times the speed.
    /// </summary>
    private (double Start, double End) SourceSpan(FcTimelineItem segment, double startSeconds, double clipDuration)
    {
        var start = Math.Max(0, startSeconds);
        return (start, start + Math.Max(0.1, clipDuration > 0 ? clipDuration : _clipDuration) * Math.Max(0.01, segment.Speed));
    }

    private static HashSet<string> Words(string? text) =>
        WordRegex.Matches((text ?? "").ToLowerInvariant()).Select(m => m.Value).ToHashSet(StringComparer.Ordinal);
}

/// <summary>
/// What a source can really supply for a requested window: the local media, its duration and the
/// part of the window that lies inside it.
/// </summary>
public sealed record EditorialBoundaryEvidence(
    string ActualSourceId,
    double ActualSourceStartSeconds,
    double ActualSourceEndSeconds,
    double SourceDurationSeconds,
    bool FoundContiguousHead);

public sealed class EditorialBoundaryEvidenceService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public EditorialBoundaryEvidenceService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    /// <summary>
    /// Measures the window on the source's own media, or on its original ancestor when only the
    /// ancestor is local. The window is never longer than maxLengthSeconds (the project's effective
    /// out). Null when no local media with a known duration exists.
    /// </summary>
    public EditorialBoundaryEvidence? EvaluateSourceWindow(FcProject project, string sourceId, double startSeconds, double clipDuration, double maxLengthSeconds)
    {
        var state = _workspace.LoadState();
        var (id, start) = (sourceId, Math.Max(0, startSeconds));
        var duration = MediaDuration(project, state, id);
        if (duration is null)
        {
            try
            {
                var original = SourceTimeService.ResolveOriginalPoint(project, sourceId, start);
                (id, start) = (original.OriginalSourceId, original.OriginalTime);
                duration = MediaDuration(project, state, id);
            }
            catch (InvalidDataException) { }
        }
        if (duration is not > 0) return null;
        var length = Math.Max(0, maxLengthSeconds > 0 ? Math.Min(clipDuration, maxLengthSeconds) : clipDuration);
        var actualStart = Math.Min(start, duration.Value);
        var actualEnd = Math.Min(duration.Value, start + length);
        // A head counts when the seek point still leaves at least one 60 fps frame of picture.
        var head = actualEnd - actualStart >= 1d / 60d;
        if (!head) _log($"Boundary evidence: {id} ends at {duration.Value:0.###}s, before the requested {start:0.###}s.");
        return new EditorialBoundaryEvidence(id, actualStart, actualEnd, duration.Value, head);
    }

    private double? MediaDuration(FcProject project, FcProjectState state, string sourceId)
    {
        string? media = null;
        if (state.Sources.TryGetValue(sourceId, out var recorded) && !string.IsNullOrWhiteSpace(recorded.LocalFile) && File.Exists(_workspace.Resolve(recorded.LocalFile)))
        {
            media = _workspace.Resolve(recorded.LocalFile);
            if (recorded.DurationSeconds > 0) return recorded.DurationSeconds;
        }
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        media ??= source is null ? null : SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
        if (media is null) return null;
        if (SourceLocalMediaResolver.TryReadSidecarProbe(media, out var probe) && probe.DurationSeconds > 0) return probe.DurationSeconds;
        if (_tools.FfprobePath is null) return null;
        var output = new ProcessRunner(null).CaptureAsync(_tools.FfprobePath, ["-v", "error", "-show_entries", "format=duration", "-of", "default=noprint_wrappers=1:nokey=1", media]).GetAwaiter().GetResult();
        return double.TryParse(output.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0 ? seconds : null;
    }
}

/// <summary>
/// The time contract of a derived project: a project cut from a range of another one plays that
/// range from its own zero. Its effective out is the range length (or the timeline end for a
/// project of its own), and times quoted in the parent's clock are shown in the project's clock.
/// </summary>
public static class BoundaryContract
{
    private static readonly Regex ClockRegex = new(@"\b(?:(?<h>\d{1,2}):)?(?<m>\d{1,2}):(?<s>\d{2}(?:\.\d{1,3})?)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static double EffectiveOut(FcProject project)
    {
        if (project.DerivedRangeEnd is { } end && end > (project.DerivedRangeStart ?? 0))
            return end - (project.DerivedRangeStart ?? 0);
        return project.Timeline.Count == 0 ? 0 : project.Timeline.Max(x => x.TimelineStart + Math.Max(0, x.Duration));
    }

    public static string ApplyToDisplayText(FcProject project, string? text)
    {
        text ??= "";
        if (string.IsNullOrWhiteSpace(project.DerivedFromProject) || project.DerivedRangeStart is not > 0) return text;
        var start = project.DerivedRangeStart.Value;
        var end = project.DerivedRangeEnd ?? double.MaxValue;
        return ClockRegex.Replace(text, m =>
        {
            var seconds = (m.Groups["h"].Success ? int.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture) * 3600 : 0)
                          + int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture) * 60
                          + double.Parse(m.Groups["s"].Value, CultureInfo.InvariantCulture);
            return seconds >= start && seconds <= end ? SourceTimeService.Format(seconds - start) : m.Value;
        });
    }
}

/// <summary>
/// Candidate actions that target a sound (an impact, a music hit, an audio cue) rather than a
/// spoken word; they are stored in one normalized snake_case spelling.
/// </summary>
public static class SoundAwareVisualTargetingService
{
    private static readonly HashSet<string> SoundActions = new(StringComparer.Ordinal)
    {
        "sound_match", "sound_hit", "impact_sound", "sfx_hit", "music_hit", "audio_cue"
    };

    public static string NormalizeAction(string? action) =>
        Regex.Replace((action ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');

    public static bool IsSoundAction(string? action) => SoundActions.Contains(NormalizeAction(action));
}
