/*
 * Plain data holders for joining a video with an optional subtitle file: the inputs going in, and
 * the output path and counts coming out.
 */
namespace WelleTro;

public sealed class SubtitleJoinInput
{
    public string VideoPath { get; init; } = "";
    public string? SubtitlePath { get; init; }
    public double DurationSeconds { get; init; }
    public string? SegmentName { get; init; }
}

public sealed class SubtitleJoinResult
{
    public string OutputPath { get; init; } = "";
    public int SubtitleFilesUsed { get; init; }
    public int CueCount { get; init; }
}
