/*
 * Defines the JSON shape of a publish package, which holds labelled title, description and
 * thumbnail variants under snake_case property names with defaults for a fresh package. It also
 * defines a context object carrying project details, sources and subtitle data, which has no JSON
 * name attributes.
 */
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class YouTubePublishPackage
{
    /// <summary>
    /// Defaults to 1 for a newly created package.
    /// </summary>
    [JsonPropertyName("format_version")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("project_name")] public string ProjectName { get; set; } = "Untitled";
    /// <summary>
    /// Defaults to true.
    /// </summary>
    [JsonPropertyName("append_sources")] public bool AppendSources { get; set; } = true;
    /// <summary>
    /// Collections start empty rather than null, so reading a package without these keys leaves
    /// them empty, and callers can iterate them without checks.
    /// </summary>
    [JsonPropertyName("titles")] public List<YouTubeTitleVariant> Titles { get; set; } = [];
    [JsonPropertyName("descriptions")] public List<YouTubeDescriptionVariant> Descriptions { get; set; } = [];
    [JsonPropertyName("thumbnails")] public List<YouTubeThumbnailVariant> Thumbnails { get; set; } = [];
    [JsonPropertyName("thumbnail_video")] public string? ThumbnailVideo { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
}

public sealed class YouTubeTitleVariant
{
    [JsonPropertyName("label")] public string Label { get; set; } = "A";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
}

public sealed class YouTubeDescriptionVariant
{
    [JsonPropertyName("label")] public string Label { get; set; } = "A";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
}

public sealed class YouTubeThumbnailVariant
{
    [JsonPropertyName("label")] public string Label { get; set; } = "A";
    [JsonPropertyName("timestamp_seconds")] public double TimestampSeconds { get; set; }
    /// <summary>
    /// Holds a list of frame times in seconds, separate from the single TimestampSeconds value.
    /// </summary>
    [JsonPropertyName("frame_timestamps_seconds")] public List<double> FrameTimestampsSeconds { get; set; } = [];
    [JsonPropertyName("headline")] public string Headline { get; set; } = "";
    [JsonPropertyName("subheadline")] public string? Subheadline { get; set; }
    /// <summary>
    /// Layout is a free-form string that defaults to "text-left".
    /// </summary>
    [JsonPropertyName("layout")] public string Layout { get; set; } = "text-left";
}

/// <summary>
/// Properties keep their declared names if serialized, since none carry JsonPropertyName
/// attributes.
/// </summary>
public sealed class YouTubePublishContext
{
    public string ProjectName { get; set; } = "";
    public string ProjectKind { get; set; } = "";
    public string WorkspaceRoot { get; set; } = "";
    public string SourceBlock { get; set; } = "";
    public string? Notes { get; set; }
    public string? LatestOutputVideo { get; set; }
    public string? ExistingPublishPackage { get; set; }
    /// <summary>
    /// Source and subtitle file lists start empty; SubtitleText is nullable.
    /// </summary>
    public List<YouTubePublishSource> Sources { get; set; } = [];
    public List<string> SubtitleFiles { get; set; } = [];
    public string? SubtitleText { get; set; }
}

public sealed class YouTubePublishSource
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Credit { get; set; }
}
