/*
 * Data types for editorial auto-matching diagnostics, panel layouts, text overlays and quality
 * thresholds. Each property is mapped to a snake_case JSON member through JsonPropertyName, so
 * files written and read by System.Text.Json keep those keys. The types hold no logic.
 * FcPanelLayout owns a list of FcPanelSource entries, and each panel source can carry optional
 * lock and verification objects. Defaults set in initializers apply to objects built in code and
 * to members that are missing from deserialized JSON.
 */
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// One diagnostic record from an editorial step. Stage, Outcome and Details default to empty
/// strings rather than null, so readers need no null checks on them. The time fields stay null when
/// a step has no position to report.
/// </summary>
public sealed class FcEditorialReasoningEvent
{
    /// <summary>
    /// Stamped when the object is constructed, in the round-trip "O" format with a trailing Z for
    /// UTC. A deserialized record keeps the stamp from its JSON when that member is present;
    /// otherwise it keeps the time of deserialization.
    /// </summary>
    [JsonPropertyName("created_utc")] public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("O");
    [JsonPropertyName("segment_id")] public string? SegmentId { get; set; }
    [JsonPropertyName("narration_cue")] public string? NarrationCue { get; set; }
    [JsonPropertyName("stage")] public string Stage { get; set; } = "";
    [JsonPropertyName("outcome")] public string Outcome { get; set; } = "";
    [JsonPropertyName("source_id")] public string? SourceId { get; set; }
    [JsonPropertyName("local_time")] public double? LocalTime { get; set; }
    [JsonPropertyName("original_source_id")] public string? OriginalSourceId { get; set; }
    [JsonPropertyName("original_time")] public double? OriginalTime { get; set; }
    [JsonPropertyName("timeline_time")] public double? TimelineTime { get; set; }
    [JsonPropertyName("details")] public string Details { get; set; } = "";
}

/// <summary>
/// Records a verdict on one candidate span. Both the current and the original source ranges are
/// plain doubles, so an unset range reads as 0 to 0 rather than null.
/// </summary>
public sealed class FcEditorialCandidateDecision
{
    [JsonPropertyName("source_id")] public string SourceId { get; set; } = "";
    [JsonPropertyName("source_start")] public double SourceStart { get; set; }
    [JsonPropertyName("source_end")] public double SourceEnd { get; set; }
    [JsonPropertyName("original_source_id")] public string OriginalSourceId { get; set; } = "";
    [JsonPropertyName("original_source_start")] public double OriginalSourceStart { get; set; }
    [JsonPropertyName("original_source_end")] public double OriginalSourceEnd { get; set; }
    /// <summary>
    /// Starts as "rejected", so a decision that is never updated, or whose JSON omits this member,
    /// counts as a rejection.
    /// </summary>
    [JsonPropertyName("decision")] public string Decision { get; set; } = "rejected";
    [JsonPropertyName("score")] public double? Score { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("reviewed_utc")] public string? ReviewedUtc { get; set; }
}

/// <summary>
/// Tracks a match through a series of boolean checks. Every flag starts false, Confidence starts at
/// 0 and Status at "unresolved", so a new state, or one read from empty JSON, reports nothing as
/// verified.
/// </summary>
public sealed class FcEditorialAutoMatchState
{
    [JsonPropertyName("status")] public string Status { get; set; } = "unresolved";
    [JsonPropertyName("semantic_candidate")] public bool SemanticCandidate { get; set; }
    [JsonPropertyName("scene_inspected")] public bool SceneInspected { get; set; }
    [JsonPropertyName("literal_action_verified")] public bool LiteralActionVerified { get; set; }
    [JsonPropertyName("audio_aligned")] public bool AudioAligned { get; set; }
    [JsonPropertyName("rendered_result_verified")] public bool RenderedResultVerified { get; set; }
    [JsonPropertyName("human_approved")] public bool HumanApproved { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("candidate_source_id")] public string? CandidateSourceId { get; set; }
    [JsonPropertyName("candidate_source_time")] public double? CandidateSourceTime { get; set; }
    [JsonPropertyName("original_source_id")] public string? OriginalSourceId { get; set; }
    [JsonPropertyName("original_source_time")] public double? OriginalSourceTime { get; set; }
    /// <summary>
    /// These scan and report paths are stored as strings only, and nothing here checks that the
    /// files exist.
    /// </summary>
    [JsonPropertyName("candidate_scan_path")] public string? CandidateScanPath { get; set; }
    [JsonPropertyName("forensic_scan_path")] public string? ForensicScanPath { get; set; }
    [JsonPropertyName("event_report_path")] public string? EventReportPath { get; set; }
    [JsonPropertyName("updated_utc")] public string? UpdatedUtc { get; set; }
}

/// <summary>
/// Evidence of one action inside a source. SourceStart and SourceEnd bound the span, and the three
/// optional frame times can mark points before, during and after the action.
/// </summary>
public sealed class FcEditorialActionEvidence
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("source_id")] public string SourceId { get; set; } = "";
    [JsonPropertyName("actor")] public string? Actor { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("object_target")] public string? ObjectTarget { get; set; }
    [JsonPropertyName("context")] public string? Context { get; set; }
    [JsonPropertyName("source_start")] public double SourceStart { get; set; }
    [JsonPropertyName("source_end")] public double SourceEnd { get; set; }
    [JsonPropertyName("before_frame")] public double? BeforeFrame { get; set; }
    [JsonPropertyName("action_frame")] public double? ActionFrame { get; set; }
    [JsonPropertyName("after_frame")] public double? AfterFrame { get; set; }
    [JsonPropertyName("evidence_note")] public string? EvidenceNote { get; set; }
    [JsonPropertyName("origin_timeline_item_id")] public string? OriginTimelineItemId { get; set; }
    [JsonPropertyName("verified_utc")] public string? VerifiedUtc { get; set; }
    /// <summary>
    /// Usage counter that starts at 0. It is a plain settable int with no increment helper, so
    /// callers that reuse evidence must update it and LastUsedUtc themselves.
    /// </summary>
    [JsonPropertyName("times_used")] public int TimesUsed { get; set; }
    [JsonPropertyName("last_used_utc")] public string? LastUsedUtc { get; set; }
}

/// <summary>
/// Defaults to a 2x2 grid with an 8-pixel gap on black. Panels starts as an empty list rather than
/// null, so callers can add panels straight away.
/// </summary>
public sealed class FcPanelLayout
{
    [JsonPropertyName("layout")] public string Layout { get; set; } = "2x2";
    [JsonPropertyName("gap_px")] public int GapPx { get; set; } = 8;
    [JsonPropertyName("background")] public string Background { get; set; } = "black";
    [JsonPropertyName("panels")] public List<FcPanelSource> Panels { get; set; } = new();
}

public sealed class FcPanelSource
{
    [JsonPropertyName("source_id")] public string SourceId { get; set; } = "";
    [JsonPropertyName("source_start")] public double SourceStart { get; set; }
    /// <summary>
    /// Null leaves the panel length unset, unlike SourceStart, which defaults to 0.
    /// </summary>
    [JsonPropertyName("source_duration")] public double? SourceDuration { get; set; }
    /// <summary>
    /// Speed defaults to 1.0, and FocusX below defaults to 0.5.
    /// </summary>
    [JsonPropertyName("speed")] public double Speed { get; set; } = 1.0;
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("focus_x")] public double FocusX { get; set; } = 0.5;
    [JsonPropertyName("highlight_start")] public double? HighlightStart { get; set; }
    [JsonPropertyName("highlight_end")] public double? HighlightEnd { get; set; }
    [JsonPropertyName("visual_contract")] public FcVisualContract? VisualContract { get; set; }
    [JsonPropertyName("evidence_lock")] public FcEvidenceLock? EvidenceLock { get; set; }
    [JsonPropertyName("action_lock")] public FcActionLock? ActionLock { get; set; }
    [JsonPropertyName("sync_lock")] public FcSyncLock? SyncLock { get; set; }
    [JsonPropertyName("rendered_verification")] public FcRenderedVerification? RenderedVerification { get; set; }
}

/// <summary>
/// Text overlay settings. Sizes, offsets and panel dimensions are whole-number int properties, so a
/// JSON value such as 44.5 cannot be read into them.
/// </summary>
public sealed class FcOverlay
{
    /// <summary>
    /// Declared nullable but initialised to an empty string, so a new overlay has no text while a
    /// JSON null can still be stored.
    /// </summary>
    [JsonPropertyName("text")] public string? Text { get; set; } = "";
    [JsonPropertyName("position")] public string Position { get; set; } = "top_right";
    [JsonPropertyName("style")] public string Style { get; set; } = "legacy";
    [JsonPropertyName("font_size")] public int FontSize { get; set; } = 36;
    [JsonPropertyName("box")] public bool Box { get; set; } = true;
    [JsonPropertyName("panel_width_percent")] public int PanelWidthPercent { get; set; } = 44;
    [JsonPropertyName("panel_height_percent")] public int PanelHeightPercent { get; set; } = 32;
    [JsonPropertyName("panel_opacity_percent")] public int PanelOpacityPercent { get; set; } = 100;
    [JsonPropertyName("panel_angle_degrees")] public int PanelAngleDegrees { get; set; }
    [JsonPropertyName("text_overhang_percent")] public int TextOverhangPercent { get; set; } = 3;
    [JsonPropertyName("palette")] public string Palette { get; set; } = "gold";
    /// <summary>
    /// These optional colour strings default to null, unlike Palette, which defaults to "gold".
    /// </summary>
    [JsonPropertyName("panel_primary_color")] public string? PanelPrimaryColor { get; set; }
    [JsonPropertyName("panel_secondary_color")] public string? PanelSecondaryColor { get; set; }
    [JsonPropertyName("dark_primary_color")] public string? DarkPrimaryColor { get; set; }
    [JsonPropertyName("dark_secondary_color")] public string? DarkSecondaryColor { get; set; }
    [JsonPropertyName("primary_text_color")] public string? PrimaryTextColor { get; set; }
    [JsonPropertyName("accent_text_color")] public string? AccentTextColor { get; set; }
    [JsonPropertyName("edge_color")] public string? EdgeColor { get; set; }
    [JsonPropertyName("text_color_mode")] public string TextColorMode { get; set; } = "last-accent";
    [JsonPropertyName("text_offset_x_percent")] public int TextOffsetXPercent { get; set; }
    [JsonPropertyName("text_offset_y_percent")] public int TextOffsetYPercent { get; set; }
    [JsonPropertyName("font_family")] public string FontFamily { get; set; } = "Impact";
    [JsonPropertyName("text_size_percent")] public int TextSizePercent { get; set; } = 100;
    /// <summary>
    /// Timing starts at 0 seconds, and DurationSeconds stays null unless a length is given.
    /// </summary>
    [JsonPropertyName("start_seconds")] public double StartSeconds { get; set; }
    [JsonPropertyName("duration_seconds")] public double? DurationSeconds { get; set; }
}

/// <summary>
/// Quality thresholds: a minimum source height of 1080, visual gaps of up to 0.05 seconds, and
/// warnings for clips longer than 12 seconds and for reuse within 90 seconds. Each threshold is
/// settable, so JSON can override it.
/// </summary>
public sealed class FcQualityRules
{
    [JsonPropertyName("minimum_source_height")] public int MinimumSourceHeight { get; set; } = 1080;
    [JsonPropertyName("max_visual_gap_seconds")] public double MaxVisualGapSeconds { get; set; } = 0.05;
    [JsonPropertyName("warn_clip_longer_than_seconds")] public double WarnClipLongerThanSeconds { get; set; } = 12;
    [JsonPropertyName("warn_reuse_within_seconds")] public double WarnReuseWithinSeconds { get; set; } = 90;
}
