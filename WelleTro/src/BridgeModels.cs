/*
 * Data shapes for results and their entries: each class holds only settable auto-properties with
 * defaults, with no logic, validation or links between its values. Strings start empty or at a
 * fixed default and lists start empty, so a newly built result has no null strings or lists except
 * where a property is declared nullable. Nullable properties stay null until a producer sets them,
 * which keeps an unset value apart from a real zero or false. Several results reuse types defined
 * elsewhere, such as scene windows, ChatGPT requests and editorial locks.
 */
namespace WelleTro;

/// <summary>
/// Product, AppVersion and ProjectFormatVersion have fixed initializers, so a producer that never
/// sets them still reports those values.
/// </summary>
public sealed class BridgeStatusResult
{
    public string Product { get; set; } = "WelleTro";
    public string AppVersion { get; set; } = "1.0.14";
    public int ProjectFormatVersion { get; set; } = 2;
    /// <summary>
    /// These project fields stay null until set, so a status with no project assigned reports null
    /// for file, name, kind, folders and write time.
    /// </summary>
    public string? CurrentProjectFile { get; set; }
    public string? CurrentProjectName { get; set; }
    public string? ProjectKind { get; set; }
    public string? WorkspaceRoot { get; set; }
    public string? LatestSceneAnalysisDirectory { get; set; }
    public DateTime? ProjectLastWriteUtc { get; set; }
    /// <summary>
    /// A plain long that defaults to 0; nothing in this type increments it.
    /// </summary>
    public long ProjectContentVersion { get; set; }
    /// <summary>
    /// Counts, duration and the Has flags are nullable, so an unset value reads as unknown instead
    /// of as zero or false.
    /// </summary>
    public int? TimelineCount { get; set; }
    public int? SourceCount { get; set; }
    public double? DurationSeconds { get; set; }
    public bool? HasNarration { get; set; }
    public bool? HasSubtitles { get; set; }
    public bool? HasMusic { get; set; }
    /// <summary>
    /// Each pending count and its list of terms or ids are separate properties; nothing here keeps
    /// a count equal to its list's length.
    /// </summary>
    public int PendingPronunciationResearchCount { get; set; }
    public List<string> PendingPronunciationResearchTerms { get; set; } = new();
    public int PendingEditorialRequestCount { get; set; }
    public int PendingEditorialNowCount { get; set; }
    public List<string> PendingEditorialRequestIds { get; set; } = new();
    /// <summary>
    /// By default routing is single-instance-compatible, with an empty target instance id and zero
    /// live instances.
    /// </summary>
    public string RoutingMode { get; set; } = "single-instance-compatible";
    public int LiveInstanceCount { get; set; }
    public string TargetInstanceId { get; set; } = "";
    /// <summary>
    /// Defaults to the shared empty array, so readers can enumerate it without a null check even
    /// when no jobs were assigned.
    /// </summary>
    public IReadOnlyList<BridgeJobSnapshot> RecentJobs { get; set; } = Array.Empty<BridgeJobSnapshot>();
}

public sealed class ProjectTextResult
{
    /// <summary>
    /// The JSON is held as a plain string and is not parsed or checked here.
    /// </summary>
    public string File { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Json { get; set; } = "";
}

public sealed class ProjectFileListResult
{
    public string WorkspaceRoot { get; set; } = "";
    public List<string> Files { get; set; } = [];
}

/// <summary>
/// TotalCount and ReturnedCount are independent, so a result can report, for example, 3 returned of
/// 10; neither is checked against Projects.
/// </summary>
public sealed class RecentProjectListResult
{
    public int TotalCount { get; set; }
    public int ReturnedCount { get; set; }
    public bool IncludeMissing { get; set; }
    public List<RecentProjectListEntry> Projects { get; set; } = [];
}

public sealed class RecentProjectListEntry
{
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public bool Exists { get; set; }
    /// <summary>
    /// A non-nullable DateTime, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    public DateTime LastOpenedUtc { get; set; }
}

public sealed class ProjectAssetListResult
{
    public string WorkspaceRoot { get; set; } = "";
    public string Folder { get; set; } = "";
    /// <summary>
    /// Truncated is only a flag; the Assets list itself carries no limit.
    /// </summary>
    public bool Truncated { get; set; }
    public List<ProjectAssetEntry> Assets { get; set; } = [];
}

public sealed class ProjectAssetEntry
{
    public string RelativePath { get; set; } = "";
    public string Category { get; set; } = "";
    public string Extension { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTime LastWriteUtc { get; set; }
}

public sealed class ProjectTextAssetResult
{
    public string File { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Extension { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// Truncated and SizeBytes are set by the producer; nothing here ties SizeBytes to the length
    /// of Text.
    /// </summary>
    public bool Truncated { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// Configured and Discovered are separate lists of the same entry type, and nothing here removes an
/// entry that appears in both.
/// </summary>
public sealed class NarrationAssetIndexResult
{
    public string WorkspaceRoot { get; set; } = "";
    public List<NarrationAssetEntry> Configured { get; set; } = [];
    public List<NarrationAssetEntry> Discovered { get; set; } = [];
}

public sealed class NarrationAssetEntry
{
    public string Role { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public bool Exists { get; set; }
    public long SizeBytes { get; set; }
    public string Extension { get; set; } = "";
}

public sealed class PreflightResult
{
    /// <summary>
    /// Passed is not derived from ErrorCount, WarningCount or Issues; all four are set
    /// independently.
    /// </summary>
    public bool Passed { get; set; }
    public int ErrorCount { get; set; }
    public int WarningCount { get; set; }
    public List<string> Issues { get; set; } = [];
    public string NextStep { get; set; } = "";
}

public sealed class SceneAnalysisResult
{
    public string Directory { get; set; } = "";
    public string ProjectName { get; set; } = "";
    public string ProjectKind { get; set; } = "";
    public double SamplingIntervalSeconds { get; set; }
    public List<SceneAnalysisWindow> Windows { get; set; } = [];
}

public sealed class ProjectWriteResult
{
    public string File { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Loaded { get; set; }
    /// <summary>
    /// Nullable, so a result with no backup path reported leaves it null.
    /// </summary>
    public string? BackupFile { get; set; }
}

public sealed class YouTubePublishPackageResult
{
    public string File { get; set; } = "";
    public bool Exists { get; set; }
    public string Json { get; set; } = "";
}

public sealed class YouTubePublishWriteResult
{
    public string File { get; set; } = "";
    public int TitleVariants { get; set; }
    public int DescriptionVariants { get; set; }
    public int ThumbnailVariants { get; set; }
}

public sealed class NarrationScriptResult
{
    public string File { get; set; } = "";
    public int ChapterCount { get; set; }
    public List<string> Chapters { get; set; } = [];
    public string Text { get; set; } = "";
}

/// <summary>
/// Provider, Model and Language default to chatterbox, turbo and en, but every numeric field starts
/// at zero rather than at the studio defaults such as 0.4 or 260 ms, so any field left unset
/// reports 0.
/// </summary>
public sealed class NarrationSettingsResult
{
    public string Provider { get; set; } = "chatterbox";
    public string Model { get; set; } = "turbo";
    public string Language { get; set; } = "en";
    public string? ReferenceAudio { get; set; }
    public string? QwenReferenceTranscript { get; set; }
    public bool QwenXVectorOnly { get; set; }
    public double QwenTemperature { get; set; }
    public double QwenTopP { get; set; }
    public int QwenTopK { get; set; }
    public double QwenRepetitionPenalty { get; set; }
    public int QwenMaxNewTokens { get; set; }
    public double Expressiveness { get; set; }
    public double CfgWeight { get; set; }
    public string PacingPreset { get; set; } = "natural";
    public bool NormalizeProjectNarration { get; set; }
    public bool AutoFixCompletePreviewVolume { get; set; }
    public bool KeepRegenerationTakes { get; set; }
    public int SentencePauseMs { get; set; }
    public int ParagraphPauseMs { get; set; }
    public int DramaticPauseMs { get; set; }
    public bool HumanizePauses { get; set; }
    public int PronunciationCount { get; set; }
}

public sealed class PronunciationDictionaryEntryResult
{
    public string Written { get; set; } = "";
    public string SpeakAs { get; set; } = "";
    public string ProblemPart { get; set; } = "";
    public string StressHint { get; set; } = "";
    /// <summary>
    /// SpeechRate defaults to 1, and a new entry is text_only in global scope until set otherwise.
    /// </summary>
    public double SpeechRate { get; set; } = 1;
    public string Mode { get; set; } = "text_only";
    public string Scope { get; set; } = "global";
    public bool HasSavedAudio { get; set; }
}

public sealed class PronunciationDictionaryResult
{
    public int Count { get; set; }
    public int NaturalGuideCount { get; set; }
    public int ExactAudioCount { get; set; }
    public int TextOnlyCount { get; set; }
    public List<PronunciationDictionaryEntryResult> Entries { get; set; } = [];
}

public sealed class PronunciationGuideMutationResult
{
    public string Written { get; set; } = "";
    public string SpeakAs { get; set; } = "";
    /// <summary>
    /// A mutation result defaults to natural_guide, whereas a dictionary entry defaults to
    /// text_only.
    /// </summary>
    public string Mode { get; set; } = "natural_guide";
    public string Scope { get; set; } = "global";
    public string SourceTakeId { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class NarrationQualityReviewResult
{
    public string ProjectFile { get; set; } = "";
    public string ScriptFile { get; set; } = "";
    /// <summary>
    /// Each count and its matching list below are separate properties, and
    /// RequiresDeliveryJudgement is a plain flag not computed from them.
    /// </summary>
    public int PronunciationCandidateCount { get; set; }
    public int GlobalPronunciationRuleCount { get; set; }
    public int SavedNaturalGuideCount { get; set; }
    public int SavedExactAudioCount { get; set; }
    public int TextOnlyPronunciationCount { get; set; }
    public int PendingPronunciationResearchCount { get; set; }
    public int TitleColonSpeechCleanupCount { get; set; }
    public bool RequiresDeliveryJudgement { get; set; }
    public List<PronunciationPreflightCandidate> PronunciationCandidates { get; set; } = [];
    public List<string> TextOnlyPronunciations { get; set; } = [];
    public List<string> PendingPronunciationResearchTerms { get; set; } = [];
    public List<string> Recommendations { get; set; } = [];
}

public sealed class PronunciationReviewDecisionResult
{
    public string Term { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Decision { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class PronunciationResearchRequestListResult
{
    public int Count { get; set; }
    public List<ChatGptPronunciationResearchRequest> Requests { get; set; } = [];
}

public sealed class EditorialRequestListResult
{
    /// <summary>
    /// Count, NowCount and LaterCount are not checked against each other or against the length of
    /// Requests.
    /// </summary>
    public int Count { get; set; }
    public int NowCount { get; set; }
    public int LaterCount { get; set; }
    public List<ChatGptEditorialRequest> Requests { get; set; } = [];
}

public sealed class PronunciationOccurrenceResult
{
    public int OccurrenceNumber { get; set; }
    public string SentenceText { get; set; } = "";
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
}

public sealed class PronunciationOccurrenceListResult
{
    public string Term { get; set; } = "";
    public string NarrationAudio { get; set; } = "";
    public string Subtitles { get; set; } = "";
    public int Count { get; set; }
    public List<PronunciationOccurrenceResult> Occurrences { get; set; } = [];
}

public sealed class PresentationReviewResult
{
    public double DurationSeconds { get; set; }
    public double TextCardPercent { get; set; }
    public int TextCardCount { get; set; }
    public double SourceAudioPercent { get; set; }
    public double MusicBedPercent { get; set; }
    public int NarrationCueCount { get; set; }
    public int FastNarrationCueCount { get; set; }
    public List<string> Issues { get; set; } = [];
}

public sealed class EditorialWordTimingResult
{
    public string AlignmentMethod { get; set; } = "";
    public bool IsForcedAlignment { get; set; }
    /// <summary>
    /// TotalWords, ForcedAlignedWords and FallbackWords are separate counts; nothing here makes the
    /// last two add up to the first.
    /// </summary>
    public int TotalWords { get; set; }
    public int ForcedAlignedWords { get; set; }
    public int FallbackWords { get; set; }
    public List<EditorialWordMatch> Words { get; set; } = [];
}

public sealed class EditorialMutationResult
{
    public string ProjectFile { get; set; } = "";
    public string? BackupFile { get; set; }
    public string SegmentId { get; set; } = "";
    public string State { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Each lock and the rendered verification are nullable, so a result can carry none, some or
    /// all of them.
    /// </summary>
    public FcEvidenceLock? EvidenceLock { get; set; }
    public FcActionLock? ActionLock { get; set; }
    public FcSyncLock? SyncLock { get; set; }
    public FcRenderedVerification? RenderedVerification { get; set; }
}
