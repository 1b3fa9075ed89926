/*
 * Defines the saved project model as plain classes that System.Text.Json reads and writes, each
 * property mapped to a snake_case key through JsonPropertyName. FcProject is the root and holds
 * project-wide audio, narration and QA settings plus the lists of sources and timeline items. Each
 * FcTimelineItem can carry its own visual contract and several stored verification records:
 * evidence, action, sync and rendered checks. Property initializers supply the defaults, so an
 * object built in code and a JSON document missing a key end up with the same value. Enumerated
 * choices are plain strings that are not validated here, and the only computed member,
 * FcSource.IsYouTube, is left out of serialization.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Root of a saved project document. Every list property starts empty rather than null, so a
/// freshly constructed project can be appended to without null checks.
/// </summary>
public sealed class FcProject
{
    /// <summary>
    /// New projects start at 2. System.Text.Json leaves the initializer in place when a key is
    /// absent, so a file with no format_version also reads back as 2.
    /// </summary>
    [JsonPropertyName("format_version")]
    public int FormatVersion { get; set; } = 2;

    [JsonPropertyName("project_name")]
    public string ProjectName { get; set; } = "Untitled";

    [JsonPropertyName("fps")]
    public int Fps { get; set; } = 30;

    /// <summary>
    /// Defaults to landscape. It is kept as a free string, so any value in the file round-trips
    /// unchanged.
    /// </summary>
    [JsonPropertyName("output_layout")]
    public string OutputLayout { get; set; } = "landscape";

    [JsonPropertyName("narration")]
    public string? Narration { get; set; }

    [JsonPropertyName("subtitles")]
    public string? Subtitles { get; set; }

    [JsonPropertyName("music")]
    public string? Music { get; set; }

    /// <summary>
    /// Has no initializer, so it reads as 0 when the key is missing.
    /// </summary>
    [JsonPropertyName("music_asset_start")]
    public double MusicAssetStart { get; set; }

    [JsonPropertyName("music_sections")]
    public List<FcMusicSection> MusicSections { get; set; } = new();

    /// <summary>
    /// With the defaults, the ducked level (0.06) is exactly half the normal level (0.12). Changing
    /// one default does not adjust the other.
    /// </summary>
    [JsonPropertyName("music_volume")]
    public double MusicVolume { get; set; } = 0.12;

    [JsonPropertyName("music_duck_volume")]
    public double MusicDuckVolume { get; set; } = 0.06;

    /// <summary>
    /// Defaults to true, unlike MixSourceAudio further down, which has no initializer and so is
    /// false unless the file sets it.
    /// </summary>
    [JsonPropertyName("mix_project_music")]
    public bool MixProjectMusic { get; set; } = true;

    [JsonPropertyName("auto_duck_music_under_source_audio")]
    public bool AutoDuckMusicUnderSourceAudio { get; set; } = true;

    [JsonPropertyName("source_audio_volume")]
    public double SourceAudioVolume { get; set; } = 1.0;

    [JsonPropertyName("source_audio_sections")]
    public List<FcSourceAudioSection> SourceAudioSections { get; set; } = new();

    /// <summary>
    /// All three derived_* properties are nullable, so a project that does not set them keeps them
    /// null. Nothing here requires start to be below end or both ends to be set together.
    /// </summary>
    [JsonPropertyName("derived_from_project")]
    public string? DerivedFromProject { get; set; }

    [JsonPropertyName("derived_range_start")]
    public double? DerivedRangeStart { get; set; }

    [JsonPropertyName("derived_range_end")]
    public double? DerivedRangeEnd { get; set; }

    [JsonPropertyName("mix_source_audio")]
    public bool MixSourceAudio { get; set; }

    [JsonPropertyName("narration_overrides")]
    public List<FcNarrationOverride> NarrationOverrides { get; set; } = new();

    [JsonPropertyName("auto_build_narration")]
    public bool AutoBuildNarration { get; set; } = true;

    [JsonPropertyName("narration_voice")]
    public FcNarrationVoiceProfile? NarrationVoice { get; set; }

    [JsonPropertyName("narration_parts")]
    public List<FcNarrationPart> NarrationParts { get; set; } = new();

    [JsonPropertyName("narration_edits")]
    public List<FcNarrationEdit> NarrationEdits { get; set; } = new();

    /// <summary>
    /// The fingerprint and generation time are only stored as strings. This class does no hashing
    /// or date parsing on them.
    /// </summary>
    [JsonPropertyName("narration_word_timing_fingerprint")]
    public string? NarrationWordTimingFingerprint { get; set; }

    [JsonPropertyName("narration_word_timing_generated_utc")]
    public string? NarrationWordTimingGeneratedUtc { get; set; }

    /// <summary>
    /// A plain list of strings, so the type itself does not prevent duplicate entries.
    /// </summary>
    [JsonPropertyName("pronunciation_review_ignored")]
    public List<string> PronunciationReviewIgnored { get; set; } = new();

    /// <summary>
    /// The flag and the state object are separate. StrictVisualQa can be true while
    /// StrictVisualQaState is still null.
    /// </summary>
    [JsonPropertyName("strict_visual_qa")]
    public bool StrictVisualQa { get; set; }

    [JsonPropertyName("strict_visual_qa_state")]
    public FcStrictVisualQaState? StrictVisualQaState { get; set; }

    [JsonPropertyName("sources")]
    public List<FcSource> Sources { get; set; } = new();

    [JsonPropertyName("timeline")]
    public List<FcTimelineItem> Timeline { get; set; } = new();

    [JsonPropertyName("editorial_action_library")]
    public List<FcEditorialActionEvidence> EditorialActionLibrary { get; set; } = new();

    [JsonPropertyName("narration_word_timings")]
    public List<FcNarrationWordTiming> NarrationWordTimings { get; set; } = new();

    [JsonPropertyName("editorial_reasoning_trail")]
    public List<FcEditorialReasoningEvent> EditorialReasoningTrail { get; set; } = new();

    /// <summary>
    /// Unlike the other nested objects, this one is non-nullable and defaults to a fresh instance,
    /// so it exists even when the key is missing.
    /// </summary>
    [JsonPropertyName("quality_rules")]
    public FcQualityRules QualityRules { get; set; } = new();

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

/// <summary>
/// Each field keeps its default when its key is absent. For example, a profile that sets only
/// provider still gets temperature 0.8, top_p 1.0, top_k 50, repetition penalty 1.10 and 256 max
/// new tokens.
/// </summary>
public sealed class FcNarrationVoiceProfile
{
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "chatterbox";

    [JsonPropertyName("model")]
    public string Model { get; set; } = "turbo";

    [JsonPropertyName("language")]
    public string Language { get; set; } = "en";

    /// <summary>
    /// Reference audio and reference transcript are optional and independent; either can be set
    /// without the other.
    /// </summary>
    [JsonPropertyName("reference_audio")]
    public string? ReferenceAudio { get; set; }

    [JsonPropertyName("reference_transcript")]
    public string? ReferenceTranscript { get; set; }

    [JsonPropertyName("qwen_speaker")]
    public string QwenSpeaker { get; set; } = "Ryan";

    [JsonPropertyName("qwen_voice_description")]
    public string QwenVoiceDescription { get; set; } = "";

    [JsonPropertyName("qwen_temperature")]
    public double QwenTemperature { get; set; } = 0.8;

    [JsonPropertyName("qwen_top_p")]
    public double QwenTopP { get; set; } = 1.0;

    [JsonPropertyName("qwen_top_k")]
    public int QwenTopK { get; set; } = 50;

    [JsonPropertyName("qwen_repetition_penalty")]
    public double QwenRepetitionPenalty { get; set; } = 1.10;

    [JsonPropertyName("qwen_max_new_tokens")]
    public int QwenMaxNewTokens { get; set; } = 256;

    [JsonPropertyName("qwen_x_vector_only")]
    public bool QwenXVectorOnly { get; set; }

    [JsonPropertyName("expressiveness")]
    public double Expressiveness { get; set; } = 0.5;

    [JsonPropertyName("cfg_weight")]
    public double CfgWeight { get; set; } = 0.5;
}

/// <summary>
/// FcTimelineItem.SourceId and the lock classes' source id fields hold ids of the same string form
/// as Id. Nothing in these classes checks that those ids match an entry in the project's Sources
/// list.
/// </summary>
public sealed class FcSource
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("local_file")]
    public string? LocalFile { get; set; }

    [JsonPropertyName("credit")]
    public string? Credit { get; set; }

    [JsonPropertyName("credit_url")]
    public string? CreditUrl { get; set; }

    /// <summary>
    /// Preferred and minimum height both default to 1080, so by default they are equal.
    /// AllowBelowMinimum defaults to false.
    /// </summary>
    [JsonPropertyName("preferred_height")]
    public int PreferredHeight { get; set; } = 1080;

    [JsonPropertyName("min_height")]
    public int MinHeight { get; set; } = 1080;

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("allow_below_minimum")]
    public bool AllowBelowMinimum { get; set; }

    [JsonPropertyName("quality_review_pending")]
    public bool QualityReviewPending { get; set; }

    /// <summary>
    /// The derived_* and original_* groups each hold an id and a start/end range. All of them stay
    /// null when absent, and they are not checked against each other.
    /// </summary>
    [JsonPropertyName("derived_from_source_id")]
    public string? DerivedFromSourceId { get; set; }

    [JsonPropertyName("derived_range_start")]
    public double? DerivedRangeStart { get; set; }

    [JsonPropertyName("derived_range_end")]
    public double? DerivedRangeEnd { get; set; }

    [JsonPropertyName("original_source_id")]
    public string? OriginalSourceId { get; set; }

    [JsonPropertyName("original_range_start")]
    public double? OriginalRangeStart { get; set; }

    [JsonPropertyName("original_range_end")]
    public double? OriginalRangeEnd { get; set; }

    /// <summary>
    /// Non-nullable, so a source without this key gets an origin of 0.
    /// </summary>
    [JsonPropertyName("local_time_origin")]
    public double LocalTimeOrigin { get; set; }

    [JsonIgnore]
    public bool IsYouTube =>
        Uri.TryCreate(Url, UriKind.Absolute, out var uri) &&
        uri.Host.TrimStart('.').ToLowerInvariant() is var host &&
        (host == "youtu.be" || host == "youtube.com" || host.EndsWith(".youtube.com", StringComparison.Ordinal));
}

/// <summary>
/// One clip on the timeline. The string fields whose trailing comments list allowed values are not
/// validated, so an unknown type, fit or motion is kept verbatim.
/// </summary>
public sealed class FcTimelineItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "video"; // video | image | title | black

    /// <summary>
    /// TimelineStart and Duration both default to 0. Nothing here stops items from overlapping or
    /// requires a positive duration.
    /// </summary>
    [JsonPropertyName("timeline_start")]
    public double TimelineStart { get; set; }

    [JsonPropertyName("duration")]
    public double Duration { get; set; }

    [JsonPropertyName("background")]
    public string Background { get; set; } = "black";

    [JsonPropertyName("source_id")]
    public string? SourceId { get; set; }

    /// <summary>
    /// Defaults to 0 when absent.
    /// </summary>
    [JsonPropertyName("source_start")]
    public double SourceStart { get; set; }

    [JsonPropertyName("asset")]
    public string? Asset { get; set; }

    /// <summary>
    /// No range check is made, so 0 or negative speeds are stored as given.
    /// </summary>
    [JsonPropertyName("speed")]
    public double Speed { get; set; } = 1.0;

    [JsonPropertyName("fit")]
    public string Fit { get; set; } = "crop"; // contain | cover | crop

    /// <summary>
    /// Horizontal crop focus for portrait-media projects. 0.0 favors the left,
    /// 0.5 centers, and 1.0 favors the right.
    /// </summary>
    [JsonPropertyName("portrait_focus_x")]
    public double PortraitFocusX { get; set; } = 0.50;

    [JsonPropertyName("motion")]
    public string Motion { get; set; } = "none"; // none | zoom_in | zoom_out

    [JsonPropertyName("transition")]
    public string Transition { get; set; } = "cut"; // cut | fade

    /// <summary>
    /// The 0.25 default stays on the item even when Transition is cut; it is not cleared for cut
    /// items.
    /// </summary>
    [JsonPropertyName("transition_duration")]
    public double TransitionDuration { get; set; } = 0.25;

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("overlay")]
    public FcOverlay? Overlay { get; set; }

    /// <summary>
    /// The alternatives list and SourceChoiceRank are independent. The rank is null unless set and
    /// is not checked against the list's length.
    /// </summary>
    [JsonPropertyName("source_alternatives")]
    public List<FcSourceAlternative> SourceAlternatives { get; set; } = new();

    [JsonPropertyName("source_choice_rank")]
    public int? SourceChoiceRank { get; set; }

    [JsonPropertyName("do_not_change")]
    public bool DoNotChange { get; set; }

    /// <summary>
    /// The two per-clip audio modes default to project and auto, so a clip stored without these
    /// keys falls back to those values.
    /// </summary>
    [JsonPropertyName("source_audio_mode")]
    public string SourceAudioMode { get; set; } = "project"; // project | mute_all | include_source

    [JsonPropertyName("music_mode")]
    public string MusicMode { get; set; } = "auto";   // auto | none | duck | full

    [JsonPropertyName("editorial_candidate_history")]
    public List<FcEditorialCandidateDecision> EditorialCandidateHistory { get; set; } = new();


    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    /// <summary>
    /// Saved story visual requirement.
    /// </summary>
    [JsonPropertyName("visual_contract")]
    public FcVisualContract? VisualContract { get; set; }

    /// <summary>
    /// Cached frame-level source proof.
    /// </summary>
    [JsonPropertyName("evidence_lock")]
    public FcEvidenceLock? EvidenceLock { get; set; }

    /// <summary>
    /// Persisted proof of the action in the original and the local source.
    /// </summary>
    [JsonPropertyName("action_lock")]
    public FcActionLock? ActionLock { get; set; }

    /// <summary>Persisted narrated-action lock.</summary>
    [JsonPropertyName("sync_lock")]
    public FcSyncLock? SyncLock { get; set; }

    /// <summary>Persisted proof that this exact clip was seen rendered correctly in the player.</summary>
    [JsonPropertyName("rendered_verification")]
    public FcRenderedVerification? RenderedVerification { get; set; }

    /// <summary>Persisted automatic replacement provenance for this clip.</summary>
    [JsonPropertyName("editorial_auto_match")]
    public FcEditorialAutoMatchState? EditorialAutoMatch { get; set; }

    /// <summary>
    /// Optional; null when the clip has no panel_layout entry.
    /// </summary>
    [JsonPropertyName("panel_layout")]
    public FcPanelLayout? PanelLayout { get; set; }
}

/// <summary>
/// Compact, durable visual contract for one local-story visual beat.
/// </summary>
public sealed class FcVisualContract
{
    [JsonPropertyName("narration_text")]
    public string NarrationText { get; set; } = "";

    [JsonPropertyName("actor")]
    public string? Actor { get; set; }

    /// <summary>
    /// Defaults to auto when the key is absent.
    /// </summary>
    [JsonPropertyName("visual_role")]
    public string VisualRole { get; set; } = "auto";

    [JsonPropertyName("required_action")]
    public string? RequiredAction { get; set; }

    [JsonPropertyName("object_target")]
    public string? ObjectTarget { get; set; }

    [JsonPropertyName("required_context")]
    public string? RequiredContext { get; set; }

    [JsonPropertyName("layout_hint")]
    public string? LayoutHint { get; set; }

    /// <summary>
    /// MustShow and Reject are independent lists. A term can appear in both, and nothing in this
    /// class resolves that.
    /// </summary>
    [JsonPropertyName("must_show")]
    public List<string> MustShow { get; set; } = new();

    [JsonPropertyName("reject")]
    public List<string> Reject { get; set; } = new();

    [JsonPropertyName("semantic_review_required")]
    public bool SemanticReviewRequired { get; set; }

    [JsonPropertyName("review_question")]
    public string? ReviewQuestion { get; set; }

    /// <summary>
    /// The allowed, preferred and forbidden id lists are separate and not cross-checked, so one id
    /// could sit in both preferred and forbidden.
    /// </summary>
    [JsonPropertyName("allowed_source_ids")]
    public List<string> AllowedSourceIds { get; set; } = new();

    [JsonPropertyName("preferred_source_ids")]
    public List<string> PreferredSourceIds { get; set; } = new();

    [JsonPropertyName("forbidden_source_ids")]
    public List<string> ForbiddenSourceIds { get; set; } = new();

    [JsonPropertyName("hard_evidence_required")]
    public bool HardEvidenceRequired { get; set; }

    /// <summary>
    /// Defaults to narration when the key is absent.
    /// </summary>
    [JsonPropertyName("generated_from")]
    public string GeneratedFrom { get; set; } = "narration";
}

/// <summary>
/// Stored visual-proof cache.
/// </summary>
public sealed class FcEvidenceLock
{
    /// <summary>
    /// The status string and the Verified flag are stored separately and not kept in step by this
    /// class. A reader that checks only one of them can reach a different answer than one that
    /// checks the other.
    /// </summary>
    [JsonPropertyName("verification_status")]
    public string VerificationStatus { get; set; } = "unverified"; // unverified | verified | stale | rejected

    [JsonPropertyName("verified")]
    public bool Verified { get; set; }

    [JsonPropertyName("source_id")]
    public string SourceId { get; set; } = "";

    [JsonPropertyName("source_start")]
    public double SourceStart { get; set; }

    [JsonPropertyName("source_end")]
    public double SourceEnd { get; set; }

    [JsonPropertyName("actor")]
    public string? Actor { get; set; }

    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("object_target")]
    public string? ObjectTarget { get; set; }

    /// <summary>
    /// Frames are nullable here, so an unset frame stays null. FcActionLock, by contrast, stores
    /// its frames as plain doubles that read as 0.
    /// </summary>
    [JsonPropertyName("before_frame")]
    public double? BeforeFrame { get; set; }

    [JsonPropertyName("action_frame")]
    public double? ActionFrame { get; set; }

    [JsonPropertyName("after_frame")]
    public double? AfterFrame { get; set; }

    [JsonPropertyName("context")]
    public string? Context { get; set; }

    [JsonPropertyName("evidence_note")]
    public string? EvidenceNote { get; set; }

    [JsonPropertyName("fine_scan_path")]
    public string? FineScanPath { get; set; }

    [JsonPropertyName("verified_utc")]
    public string? VerifiedUtc { get; set; }
}

/// <summary>
/// Pairs positions in an original source with positions in a local source. Each side has a source
/// id, a start/end range, and before, action and after frames. Its status comment lists no stale
/// state, unlike FcEvidenceLock.
/// </summary>
public sealed class FcActionLock
{
    [JsonPropertyName("verification_status")]
    public string VerificationStatus { get; set; } = "unverified"; // unverified | verified | rejected

    [JsonPropertyName("verified")]
    public bool Verified { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("actor")]
    public string? Actor { get; set; }

    [JsonPropertyName("action")]
    public string? Action { get; set; }

    [JsonPropertyName("object_target")]
    public string? ObjectTarget { get; set; }

    [JsonPropertyName("original_source_id")]
    public string OriginalSourceId { get; set; } = "";

    [JsonPropertyName("original_source_start")]
    public double OriginalSourceStart { get; set; }

    [JsonPropertyName("original_source_end")]
    public double OriginalSourceEnd { get; set; }

    /// <summary>
    /// Non-nullable, so a missing frame reads as 0 and cannot be told apart from a real frame at
    /// time 0. The same holds for every frame and range field in this class.
    /// </summary>
    [JsonPropertyName("original_before_frame")]
    public double OriginalBeforeFrame { get; set; }

    [JsonPropertyName("original_action_frame")]
    public double OriginalActionFrame { get; set; }

    [JsonPropertyName("original_after_frame")]
    public double OriginalAfterFrame { get; set; }

    [JsonPropertyName("local_source_id")]
    public string LocalSourceId { get; set; } = "";

    [JsonPropertyName("local_source_start")]
    public double LocalSourceStart { get; set; }

    [JsonPropertyName("local_source_end")]
    public double LocalSourceEnd { get; set; }

    [JsonPropertyName("local_before_frame")]
    public double LocalBeforeFrame { get; set; }

    [JsonPropertyName("local_action_frame")]
    public double LocalActionFrame { get; set; }

    [JsonPropertyName("local_after_frame")]
    public double LocalAfterFrame { get; set; }

    [JsonPropertyName("proof_path")]
    public string? ProofPath { get; set; }

    [JsonPropertyName("verified_by")]
    public string? VerifiedBy { get; set; }

    [JsonPropertyName("verified_utc")]
    public string? VerifiedUtc { get; set; }
}

public sealed class FcSyncLock
{
    [JsonPropertyName("status")]
    public string Status { get; set; } = "unverified"; // unverified | verified | rejected

    [JsonPropertyName("verified")]
    public bool Verified { get; set; }

    [JsonPropertyName("word")]
    public string Word { get; set; } = "";

    /// <summary>
    /// Starts at -1, which is never a valid .NET collection index, so a new lock cannot be mistaken
    /// for one pointing at position 0.
    /// </summary>
    [JsonPropertyName("word_index")]
    public int WordIndex { get; set; } = -1;

    [JsonPropertyName("narration_word_start")]
    public double NarrationWordStart { get; set; }

    [JsonPropertyName("narration_word_end")]
    public double NarrationWordEnd { get; set; }

    [JsonPropertyName("action_original_time")]
    public double ActionOriginalTime { get; set; }

    [JsonPropertyName("action_local_time")]
    public double ActionLocalTime { get; set; }

    /// <summary>
    /// The offset inside the clip and the required timeline start are both stored values. This
    /// class does not recompute one from the other or from the word times.
    /// </summary>
    [JsonPropertyName("action_offset_inside_clip")]
    public double ActionOffsetInsideClip { get; set; }

    [JsonPropertyName("required_timeline_start")]
    public double RequiredTimelineStart { get; set; }

    [JsonPropertyName("alignment_method")]
    public string AlignmentMethod { get; set; } = "";

    [JsonPropertyName("updated_utc")]
    public string? UpdatedUtc { get; set; }
}

/// <summary>
/// Both fingerprints are kept as strings next to Verified. The class itself does not compare them
/// or reset Verified when they change.
/// </summary>
public sealed class FcRenderedVerification
{
    [JsonPropertyName("verified")]
    public bool Verified { get; set; }

    [JsonPropertyName("preview_file")]
    public string? PreviewFile { get; set; }

    /// <summary>
    /// Defaults to 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("timeline_time")]
    public double TimelineTime { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("verified_by")]
    public string? VerifiedBy { get; set; }

    [JsonPropertyName("verified_utc")]
    public string? VerifiedUtc { get; set; }

    [JsonPropertyName("segment_fingerprint")]
    public string? SegmentFingerprint { get; set; }

    /// <summary>
    /// How the verification frame was examined.
    /// </summary>
    [JsonPropertyName("review_method")]
    public string? ReviewMethod { get; set; }
    [JsonPropertyName("preview_fingerprint")]
    public string? PreviewFingerprint { get; set; }
}

/// <summary>
/// WholeVideoPassed defaults to false, so a state object created without data reads as not passed.
/// Its preview fingerprint, like the one in FcRenderedVerification, is only stored here, not
/// compared.
/// </summary>
public sealed class FcStrictVisualQaState
{
    [JsonPropertyName("whole_video_passed")]
    public bool WholeVideoPassed { get; set; }

    [JsonPropertyName("preview_fingerprint")]
    public string? PreviewFingerprint { get; set; }

    [JsonPropertyName("verified_utc")]
    public string? VerifiedUtc { get; set; }

    [JsonPropertyName("report_file")]
    public string? ReportFile { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}
