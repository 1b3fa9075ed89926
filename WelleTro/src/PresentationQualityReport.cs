/*
 * Holds presentation measurements for a render together with a list of non-fatal issues. Each
 * issue formats itself as a log line, and the report turns its issues into preflight lines, in
 * list order.
 */
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Text.Json;
namespace WelleTro;
/// <summary>A plain, single-purpose note for non-fatal presentation risks.</summary>
public sealed record PresentationQualityIssue(
    string Severity,
    string Area,
    string Message,
    double? TimelineSeconds = null,
    string? SegmentId = null) {
    public string ToLogLine() {
        // For example, Warning, Pacing, 75 seconds and segment s3 give "Warning:
        // PRESENTATION/Pacing @ 1:15 [s3]: …". A null time or a blank segment drops that part.
        var at = TimelineSeconds is { } seconds ? $" @ {FormatTime(seconds)}" : "";
        var cue = string.IsNullOrWhiteSpace(SegmentId) ? "" : $" [{SegmentId}]";
        return $"{Severity}: PRESENTATION/{Area}{at}{cue}: {Message}";
    }

    private static string FormatTime(double seconds) {
        // Negative times are clamped to 0. Hours appear only from one hour up, so 3725 gives
        // 1:02:05.
        seconds = Math.Max(0, seconds);
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? t.ToString("h\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture) : t.ToString("m\\:ss", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Aggregate editorial/presentation measurements. Each issue can be written out as a preflight line.
/// </summary>
public sealed class PresentationQualityReport {
    public double DurationSeconds { get; init; }
    public double TextCardSeconds { get; init; }
    public int TextCardCount { get; init; }
    /// <summary>
    /// A zero or negative duration gives 0 instead of dividing by it. For example, 30 of 120
    /// seconds gives 25.
    /// </summary>
    public double TextCardPercent => DurationSeconds <= 0 ? 0 : TextCardSeconds / DurationSeconds * 100;
    public double SourceAudioPercent { get; init; }
    public double MusicBedPercent { get; init; }
    public int NarrationCueCount { get; init; }
    public int FastNarrationCueCount { get; init; }
    public double? MedianNarrationPauseSeconds { get; init; }
    public double? DominantPausePercent { get; init; }
    public List<PresentationQualityIssue> Issues { get; init; } = [];

    /// <summary>
    /// Lazy, so it reflects Issues as they are when enumerated.
    /// </summary>
    public IEnumerable<string> ToPreflightLines() => Issues.Select(x => x.ToLogLine());
}
