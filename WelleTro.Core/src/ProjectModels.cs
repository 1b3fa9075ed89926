using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// A ranked other choice of footage for one timeline item.
/// </summary>
public sealed class FcSourceAlternative
{
    [JsonPropertyName("rank")] public int Rank { get; set; }
    [JsonPropertyName("source_id")] public string SourceId { get; set; } = "";
    [JsonPropertyName("source_start")] public double SourceStart { get; set; }
    [JsonPropertyName("duration")] public double? Duration { get; set; }
    [JsonPropertyName("speed")] public double? Speed { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("score")] public double? Score { get; set; }
}

/// <summary>
/// What the workspace knows about one downloaded or local source file.
/// </summary>
public sealed class FcSourceState
{
    [JsonPropertyName("local_file")] public string? LocalFile { get; set; }
    [JsonPropertyName("downloaded_utc")] public DateTime? DownloadedUtc { get; set; }
    [JsonPropertyName("duration_seconds")] public double DurationSeconds { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("fps")] public double Fps { get; set; }
    [JsonPropertyName("source_url")] public string SourceUrl { get; set; } = "";
}

/// <summary>
/// Why the required footage of one source could not be fetched: "quality" when only a lower
/// resolution was offered, otherwise a transport failure.
/// </summary>
public sealed class FcRequiredFootageFailureState
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "transport";
    [JsonPropertyName("failed_range_count")] public int FailedRangeCount { get; set; }
    [JsonPropertyName("required_height")] public int RequiredHeight { get; set; }
    [JsonPropertyName("highest_available_height")] public int HighestAvailableHeight { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("updated_utc")] public DateTime? UpdatedUtc { get; set; }
}

/// <summary>
/// A span of the timeline where a segment's own audio plays.
/// </summary>
public sealed class FcSourceAudioSection
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("segment_id")] public string SegmentId { get; set; } = "";
    [JsonPropertyName("timeline_start")] public double TimelineStart { get; set; }
    [JsonPropertyName("duration")] public double Duration { get; set; }
    [JsonPropertyName("volume")] public double Volume { get; set; } = 1.0;
}

/// <summary>
/// A background music section placed on the timeline.
/// </summary>
public sealed class FcMusicSection
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("asset")] public string Asset { get; set; } = "";
    [JsonPropertyName("timeline_start")] public double TimelineStart { get; set; }
    [JsonPropertyName("duration")] public double Duration { get; set; }
    [JsonPropertyName("asset_start")] public double AssetStart { get; set; }
    [JsonPropertyName("volume")] public double Volume { get; set; } = 1.0;
    [JsonPropertyName("loop")] public bool Loop { get; set; }
    [JsonPropertyName("fade_in")] public double FadeIn { get; set; }
    [JsonPropertyName("fade_out")] public double FadeOut { get; set; }
}

/// <summary>
/// Narration audio placed at a timeline position in place of the main narration.
/// </summary>
public sealed class FcNarrationOverride
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("asset")] public string Asset { get; set; } = "";
    [JsonPropertyName("timeline_start")] public double TimelineStart { get; set; }
    [JsonPropertyName("duration")] public double Duration { get; set; }
}

/// <summary>
/// One chapter file of the narration; parts are joined in Order.
/// </summary>
public sealed class FcNarrationPart
{
    [JsonPropertyName("order")] public int Order { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("asset")] public string Asset { get; set; } = "";
    [JsonPropertyName("subtitle_asset")] public string? SubtitleAsset { get; set; }
}

/// <summary>
/// A non-destructive narration edit: insert_pause | remove_range | speed_range | replace_range.
/// </summary>
public sealed class FcNarrationEdit
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "insert_pause";
    [JsonPropertyName("start_seconds")] public double StartSeconds { get; set; }
    [JsonPropertyName("duration")] public double Duration { get; set; }
    [JsonPropertyName("speed")] public double Speed { get; set; } = 1.0;
    [JsonPropertyName("asset")] public string? Asset { get; set; }
    [JsonPropertyName("subtitle_asset")] public string? SubtitleAsset { get; set; }
    [JsonPropertyName("timeline_delta_seconds")] public double TimelineDeltaSeconds { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

/// <summary>
/// A narration operation of a revision, in the shape of the fast narration edit: add (with an
/// edit), remove_last or clear.
/// </summary>
public sealed class FcNarrationRevisionOperation
{
    [JsonPropertyName("action")] public string Action { get; set; } = "add";
    [JsonPropertyName("ripple")] public bool Ripple { get; set; } = true;
    [JsonPropertyName("edit")] public FcNarrationEdit? Edit { get; set; }
}

/// <summary>
/// The timing of one narration word, in project narration time.
/// </summary>
public sealed class FcNarrationWordTiming
{
    [JsonPropertyName("index")] public int Index { get; set; }
    [JsonPropertyName("word")] public string Word { get; set; } = "";
    [JsonPropertyName("start_seconds")] public double StartSeconds { get; set; }
    [JsonPropertyName("end_seconds")] public double EndSeconds { get; set; }
    [JsonPropertyName("cue_text")] public string? CueText { get; set; }
    [JsonPropertyName("alignment_method")] public string AlignmentMethod { get; set; } = "";
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

/// <summary>
/// The legacy semantic director recipe: sources with search windows and timeline beats that
/// still need exact source times.
/// </summary>
public sealed class SemanticFcProject
{
    [JsonPropertyName("schema")] public string? Schema { get; set; }
    [JsonPropertyName("schemaVersion")] public string? SchemaVersion { get; set; }
    [JsonPropertyName("projectId")] public string? ProjectId { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "Untitled";
    [JsonPropertyName("canvas")] public SemanticCanvas? Canvas { get; set; }
    [JsonPropertyName("output")] public SemanticCanvas? Output { get; set; }
    [JsonPropertyName("masterClock")] public SemanticMasterClock? MasterClock { get; set; }
    [JsonPropertyName("assets")] public List<SemanticAsset> Assets { get; set; } = new();
    [JsonPropertyName("sources")] public List<SemanticSource> Sources { get; set; } = new();
    [JsonPropertyName("timeline")] public List<SemanticTimelineItem> Timeline { get; set; } = new();
}

public sealed class SemanticMasterClock
{
    [JsonPropertyName("asset")] public string? Asset { get; set; }
}

public sealed class SemanticAsset
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
}

public sealed class SemanticSource
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("quality")] public SemanticQuality? Quality { get; set; }
    [JsonPropertyName("downloadWindows")] public List<SemanticDownloadWindow> DownloadWindows { get; set; } = new();
}

public sealed class SemanticTimelineItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("timelineIn")] public string? TimelineIn { get; set; }
    [JsonPropertyName("timelineOut")] public string? TimelineOut { get; set; }
    [JsonPropertyName("selector")] public SemanticSelector? Selector { get; set; }
}
