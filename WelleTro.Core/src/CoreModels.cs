/*
 * Core project, revision and build models. FcProjectState keeps per-source state in
 * case-insensitive dictionaries. FcRevision groups timeline and narration operations, whose
 * patches carry only the fields they set. BuildSettings.For turns a quality level into fixed
 * encode settings, and NarrationPronunciationEntry can copy itself. JSON keys are snake_case
 * through JsonPropertyName; BuildSettings has no such attributes and uses init-only properties.
 */
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class FcProjectState
{
    [JsonPropertyName("format_version")] public int FormatVersion { get; set; } = 1;
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so "Intro" and "intro" reach the same entry
    /// through the indexer, and adding both with Add throws ArgumentException.
    /// </summary>
    [JsonPropertyName("sources")] public Dictionary<string, FcSourceState> Sources { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("required_footage_failures")] public Dictionary<string, FcRequiredFootageFailureState> RequiredFootageFailures { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    [JsonPropertyName("latest_scene_analysis_zip")] public string? LatestSceneAnalysisZip { get; set; }
}

public sealed class FcRevision
{
    [JsonPropertyName("project_name")] public string? ProjectName { get; set; }
    [JsonPropertyName("format_version")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("operations")] public List<FcRevisionOperation> Operations { get; set; } = new();
    [JsonPropertyName("narration_operations")] public List<FcNarrationRevisionOperation> NarrationOperations { get; set; } = new();
}

/// <summary>
/// Action defaults to "update". Patch and Item are both optional, and neither is checked here.
/// </summary>
public sealed class FcRevisionOperation
{
    [JsonPropertyName("segment_id")] public string? SegmentId { get; set; }
    [JsonPropertyName("action")] public string Action { get; set; } = "update";
    [JsonPropertyName("patch")] public FcTimelinePatch? Patch { get; set; }
    [JsonPropertyName("item")] public FcTimelineItem? Item { get; set; }
}

/// <summary>
/// Every member is nullable, so a patch read from JSON keeps null for each field it omits. That
/// null can be told apart from an explicit 0, empty string or false.
/// </summary>
public sealed class FcTimelinePatch
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("source_id")] public string? SourceId { get; set; }
    [JsonPropertyName("source_start")] public double? SourceStart { get; set; }
    [JsonPropertyName("duration")] public double? Duration { get; set; }
    [JsonPropertyName("speed")] public double? Speed { get; set; }
    [JsonPropertyName("fit")] public string? Fit { get; set; }
    [JsonPropertyName("portrait_focus_x")] public double? PortraitFocusX { get; set; }
    [JsonPropertyName("motion")] public string? Motion { get; set; }
    [JsonPropertyName("asset")] public string? Asset { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("transition")] public string? Transition { get; set; }
    [JsonPropertyName("transition_duration")] public double? TransitionDuration { get; set; }
    [JsonPropertyName("overlay")] public FcOverlay? Overlay { get; set; }
    [JsonPropertyName("source_choice_rank")] public int? SourceChoiceRank { get; set; }
    [JsonPropertyName("source_alternatives")] public List<FcSourceAlternative>? SourceAlternatives { get; set; }
    [JsonPropertyName("source_audio_mode")] public string? SourceAudioMode { get; set; }
    [JsonPropertyName("music_mode")] public string? MusicMode { get; set; }
}

/// <summary>
/// Encode settings with init-only properties, so an instance cannot change after For or an object
/// initializer has built it.
/// </summary>
public sealed class BuildSettings
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int Fps { get; init; }
    public string Preset { get; init; } = "veryfast";
    public int Crf { get; init; }
    public string Name { get; init; } = "";
    public bool AiUpscale { get; init; }
    public AiUpscaleProfile AiProfile { get; init; }

    /// <summary>
    /// Maps each quality to a fixed size, preset and CRF, and copies fps unchanged with no range
    /// check. For example, PortraitPreview with fps 30 gives 720x1280, ultrafast, CRF 30, named
    /// "portrait_preview". Only UltraHDAI reads aiProfile: AnimeSprite gives "4k_ai_2d",
    /// GameFidelity gives "4k_ai_game_fidelity", and any other value gives "4k_ai_general", each
    /// with AiUpscale true. Every other branch leaves AiUpscale false and AiProfile at the enum
    /// default. An undefined quality value throws ArgumentOutOfRangeException.
    /// </summary>
    public static BuildSettings For(
        BuildQuality quality,
        int fps,
        AiUpscaleProfile aiProfile = AiUpscaleProfile.General) => quality switch
        {
            BuildQuality.Preview => new BuildSettings { Width = 1280, Height = 720, Fps = fps, Preset = "ultrafast", Crf = 30, Name = "preview" },
            BuildQuality.FullHD => new BuildSettings { Width = 1920, Height = 1080, Fps = fps, Preset = "medium", Crf = 18, Name = "1080p" },
            BuildQuality.PortraitPreview => new BuildSettings { Width = 720, Height = 1280, Fps = fps, Preset = "ultrafast", Crf = 30, Name = "portrait_preview" },
            BuildQuality.ShortsFullHD => new BuildSettings { Width = 1080, Height = 1920, Fps = fps, Preset = "medium", Crf = 18, Name = "shorts_1080x1920" },
            BuildQuality.UltraHD => new BuildSettings { Width = 3840, Height = 2160, Fps = fps, Preset = "fast", Crf = 18, Name = "4k" },
            BuildQuality.UltraHDAI => new BuildSettings { Width = 3840, Height = 2160, Fps = fps, Preset = "fast", Crf = 18,
                Name = aiProfile == AiUpscaleProfile.AnimeSprite ? "4k_ai_2d"
                    : aiProfile == AiUpscaleProfile.GameFidelity ? "4k_ai_game_fidelity"
                    : "4k_ai_general",
                AiUpscale = true, AiProfile = aiProfile },
            _ => throw new ArgumentOutOfRangeException(nameof(quality))
        };
}

/// <summary>
/// Pronunciation override for one written form. SpeechRate defaults to 1.0 and the text fields to
/// empty strings, while the guide and locked take ids and paths stay null until set.
/// </summary>
public sealed class NarrationPronunciationEntry
{
    [JsonPropertyName("written")] public string Written { get; set; } = "";
    [JsonPropertyName("speak_as")] public string SpeakAs { get; set; } = "";
    [JsonPropertyName("speech_rate")] public double SpeechRate { get; set; } = 1.0;
    [JsonPropertyName("problem_part")] public string ProblemPart { get; set; } = "";
    [JsonPropertyName("stress_hint")] public string StressHint { get; set; } = "";

    [JsonPropertyName("guide_take_id")] public string? GuideTakeId { get; set; }
    [JsonPropertyName("guide_audio_path")] public string? GuideAudioPath { get; set; }
    [JsonPropertyName("locked_take_id")] public string? LockedTakeId { get; set; }
    [JsonPropertyName("locked_audio_path")] public string? LockedAudioPath { get; set; }

    /// <summary>
    /// Copies all nine properties into a new entry. Every property is a string or a double, so
    /// later changes to the copy do not affect the original.
    /// </summary>
    public NarrationPronunciationEntry Clone() => new()
    {
        Written = Written,
        SpeakAs = SpeakAs,
        SpeechRate = SpeechRate,
        ProblemPart = ProblemPart,
        StressHint = StressHint,
        GuideTakeId = GuideTakeId,
        GuideAudioPath = GuideAudioPath,
        LockedTakeId = LockedTakeId,
        LockedAudioPath = LockedAudioPath,
    };
}
