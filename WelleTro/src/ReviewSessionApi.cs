/*
 * Plain data classes that describe a media review session and the results of acting on it, with no
 * behaviour of their own. ReviewSessionDocument is the root: it holds timeline rows, each with
 * panels; markers, each with candidates; and narration delivery requests, each with candidate
 * takes. ReviewQueueResult reuses the same marker type, and the result classes report what one
 * apply, trial or narration step produced. String properties start as empty strings and list
 * properties as empty lists, so a newly constructed object exposes no null strings or collections.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// A flat snapshot of one session's state. Several fields mirror ReviewSessionDocument, alongside
/// counts and a human-readable Message.
/// </summary>
public sealed class ReviewSessionSummary
{
    public string SessionId { get; set; } = "";

    public string Status { get; set; } = "";

    public string ReviewMode { get; set; } = "";

    public bool HlsReady { get; set; }

    public DateTime ExpiresUtc { get; set; }

    public string LocalUrl { get; set; } = "";

    public string LanUrl { get; set; } = "";

    public string PublicUrl { get; set; } = "";

    public string RemoteStreamingMode { get; set; } = "";

    public bool UsesReviewProxy { get; set; }

    public string VideoFile { get; set; } = "";

    public string MasterVideoFile { get; set; } = "";

    /// <summary>
    /// Sizes are longs, so video files over 2 GB do not overflow.
    /// </summary>
    public long ReviewVideoBytes { get; set; }

    public long MasterVideoBytes { get; set; }

    public int MarkerCount { get; set; }

    public int PendingCount { get; set; }

    public string Message { get; set; } = "";
}

/// <summary>
/// Pairs the session's reachable URLs with the marker list. Markers is initialised to an empty
/// list, so callers can iterate it without a null check.
/// </summary>
public sealed class ReviewQueueResult
{
    public string SessionId { get; set; } = "";

    public string PublicUrl { get; set; } = "";

    public string LocalUrl { get; set; } = "";

    public string LanUrl { get; set; } = "";

    public int PendingCount { get; set; }

    public List<ReviewMarkerDocument> Markers { get; set; } = new();
}

/// <summary>
/// Describes one proposed moment in a source. Only the time, source, label and note are core;
/// everything else is optional metadata.
/// </summary>
public sealed class ReviewCandidateInput
{
    public double SourceTimeSeconds { get; set; }

    public string SourceId { get; set; } = "";

    public string Label { get; set; } = "";

    public string Note { get; set; } = "";

    /// <summary>
    /// The fields below are optional provenance from the tool or search that proposed the moment.
    /// </summary>
    public double Score { get; set; }

    public double FinalScore { get; set; }

    public string ReviewText { get; set; } = "";

    public string Warning { get; set; } = "";

    public string Reviewer { get; set; } = "";

    public string RerankModel { get; set; } = "";

    public string SearchScoreDetails { get; set; } = "";

    public string BoundaryContext { get; set; } = "";

    public string VoiceHitWord { get; set; } = "";

    public string SelectionAction { get; set; } = "";

    public string ResolvedActionText { get; set; } = "";

    /// <summary>
    /// Project-timeline window the moment was proposed for; 0 means none was given.
    /// </summary>
    public double ProjectStart { get; set; }

    public double ProjectEnd { get; set; }

    public double SourceAnchorSeconds { get; set; }

    public double TriggerReadySeconds { get; set; }

    public double PreRollFirstSeconds { get; set; }

    public string PredictionId { get; set; } = "";

    public string GeneratorProvider { get; set; } = "";

    public string GeneratorModel { get; set; } = "";

    public int GeneratorChunkLimit { get; set; }

    /// <summary>
    /// Nullable flags keep three states apart: null means unknown, which is distinct from a
    /// reported false.
    /// </summary>
    public bool? FoundInFirstChunk { get; set; }

    public bool? FoundInBestChunk { get; set; }

    public string DecisionId { get; set; } = "";

    public string EvidenceRunId { get; set; } = "";

    public string EvidenceManifestHash { get; set; } = "";

    public string AssetId { get; set; } = "";

    public string EntityId { get; set; } = "";

    public string EvidenceType { get; set; } = "";

    public double EvidenceStartSeconds { get; set; }

    public double EvidenceEndSeconds { get; set; }

    /// <summary>
    /// As above, null means the check was not reported, not that it failed.
    /// </summary>
    public bool? SourceScopeVerified { get; set; }

    public bool? EvidenceSourceUsable { get; set; }
}

/// <summary>
/// Outcome of applying a reviewed choice. Applied is false by default, so a result that is never
/// filled in reads as not applied.
/// </summary>
public sealed class ReviewApplyResult
{
    public bool Applied { get; set; }

    /// <summary>
    /// Nullable so that "no panel" stays distinct from panel 0.
    /// </summary>
    public int? PanelIndex { get; set; }

    public double ReplacementDurationSeconds { get; set; }

    public string MarkerId { get; set; } = "";

    public string CandidateId { get; set; } = "";

    /// <summary>
    /// approved, matched_speed_updated or keep_current.
    /// </summary>
    public string Decision { get; set; } = "";

    public string SegmentId { get; set; } = "";

    public string BackupFile { get; set; } = "";

    public string ReviewVideoFile { get; set; } = "";

    public string Message { get; set; } = "";
}

/// <summary>
/// Outcome of preparing a trial render. Ready is false by default until a trial file exists.
/// </summary>
public sealed class ReviewTrialResult
{
    public bool Ready { get; set; }

    public int? PanelIndex { get; set; }

    public double SegmentStartSeconds { get; set; }

    public double ReplacementDurationSeconds { get; set; }

    public string MarkerId { get; set; } = "";

    public string CandidateId { get; set; } = "";

    public string SegmentId { get; set; } = "";

    public string TrialVideoFile { get; set; } = "";

    public string Label { get; set; } = "";

    public string Message { get; set; } = "";
}

/// <summary>
/// Describes a narration pause and resume pair. BreakDurationSeconds is stored separately rather
/// than computed here.
/// </summary>
public sealed class ReviewNarrationBreakResult
{
    public bool Ready { get; set; }

    public double PauseSeconds { get; set; }

    public double ResumeSeconds { get; set; }

    public double BreakDurationSeconds { get; set; }

    public double SegmentStartSeconds { get; set; }

    public bool Applied { get; set; }

    public string SegmentId { get; set; } = "";

    public string TrialVideoFile { get; set; } = "";

    public string TrialSubtitleFile { get; set; } = "";

    public string BackupFile { get; set; } = "";

    public string Message { get; set; } = "";
}

/// <summary>
/// Outcome of applying a narration take. DurationDeltaSeconds is signed, so it can report
/// lengthening or shortening.
/// </summary>
public sealed class ReviewNarrationApplyResult
{
    public bool Applied { get; set; }

    public string RequestId { get; set; } = "";

    public string TakeId { get; set; } = "";

    public string SegmentId { get; set; } = "";

    public double DurationDeltaSeconds { get; set; }

    public string BackupFile { get; set; } = "";

    public string ReviewVideoFile { get; set; } = "";

    public string Message { get; set; } = "";
}

/// <summary>
/// The full persisted state of one session. It holds the access Token, expiry, file paths, base
/// URLs, the timeline, the markers and the narration requests.
/// </summary>
public sealed class ReviewSessionDocument
{
    public string SessionId { get; set; } = "";

    public string Token { get; set; } = "";

    /// <summary>
    /// There is no default, so this stays DateTime.MinValue until it is set.
    /// </summary>
    public DateTime CreatedUtc { get; set; }

    public DateTime ExpiresUtc { get; set; }

    public string ProjectFile { get; set; } = "";

    public string ProjectName { get; set; } = "";

    /// <summary>
    /// New documents start in "timeline" mode.
    /// </summary>
    public string ReviewMode { get; set; } = "timeline";

    public bool UsesReviewProxy { get; set; }

    public string VideoFile { get; set; } = "";

    public string MasterVideoFile { get; set; } = "";

    /// <summary>
    /// This trial field and the two that follow identify one active trial; each defaults to empty.
    /// </summary>
    public string TrialVideoFile { get; set; } = "";

    public string TrialMarkerId { get; set; } = "";

    public string TrialCandidateId { get; set; } = "";

    public string TrialLabel { get; set; } = "";

    public string NarrationBreakSegmentId { get; set; } = "";

    public string NarrationBreakTrialVideoFile { get; set; } = "";

    public string NarrationBreakTrialSubtitleFile { get; set; } = "";

    public string NarrationBreakStatus { get; set; } = "";

    /// <summary>
    /// Null means no pause or resume point has been recorded. This keeps it distinct from a break
    /// at 0 seconds.
    /// </summary>
    public double? NarrationBreakPauseSeconds { get; set; }

    public double? NarrationBreakResumeSeconds { get; set; }

    public string SubtitleFile { get; set; } = "";

    public string HlsDirectory { get; set; } = "";

    public string LocalBaseUrl { get; set; } = "";

    public string LanBaseUrl { get; set; } = "";

    public string PublicBaseUrl { get; set; } = "";

    public List<ReviewTimelineRow> Timeline { get; set; } = new();

    public List<ReviewMarkerDocument> Markers { get; set; } = new();

    public List<ReviewNarrationDeliveryRequestDocument> NarrationDeliveryRequests { get; set; } = new();

    /// <summary>
    /// Holds marker ids only, kept apart from Markers.
    /// </summary>
    public List<string> DeletedMarkerIds { get; set; } = new();
}

/// <summary>
/// One segment on the review timeline, with an optional list of panels.
/// </summary>
public sealed class ReviewTimelineRow
{
    public string SegmentId { get; set; } = "";

    public string Name { get; set; } = "";

    public string Type { get; set; } = "";

    public double Start { get; set; }

    public double End { get; set; }

    public string SourceId { get; set; } = "";

    public double SourceStart { get; set; }

    /// <summary>
    /// Defaults to 1.0, so a row that never sets Speed plays at normal rate rather than 0.
    /// </summary>
    public double Speed { get; set; } = 1.0;

    public string SourceUrl { get; set; } = "";

    public bool DoNotChange { get; set; }

    public string OriginalSourceId { get; set; } = "";

    public string BrowseSourceId { get; set; } = "";

    public double OriginalSourceStart { get; set; }

    public double BrowseSourceStart { get; set; }

    /// <summary>
    /// False by default; a browse source is only available when this is set explicitly.
    /// </summary>
    public bool BrowseAvailable { get; set; }

    public List<ReviewPanelRow> Panels { get; set; } = new();
}

public sealed class ReviewPanelRow
{
    public int Index { get; set; }

    public string Label { get; set; } = "";

    public string SourceId { get; set; } = "";

    public double SourceStart { get; set; }

    /// <summary>
    /// Null means no source duration was given, which is distinct from zero.
    /// </summary>
    public double? SourceDuration { get; set; }

    public double Speed { get; set; } = 1.0;

    public string SourceUrl { get; set; } = "";

    public string OriginalSourceId { get; set; } = "";

    public string BrowseSourceId { get; set; } = "";

    public double OriginalSourceStart { get; set; }

    public double BrowseSourceStart { get; set; }

    public bool BrowseAvailable { get; set; }

    /// <summary>
    /// HighlightStart and HighlightEnd are independent nullables; neither forces the other to be
    /// set.
    /// </summary>
    public double? HighlightStart { get; set; }

    public double? HighlightEnd { get; set; }
}

/// <summary>
/// A reviewer's note pinned to a timeline time. It carries the target's current source placement
/// and the candidates offered to replace it.
/// </summary>
public sealed class ReviewMarkerDocument
{
    public string MarkerId { get; set; } = "";

    public double TimelineSeconds { get; set; }

    public string SegmentId { get; set; } = "";

    public string SegmentName { get; set; } = "";

    /// <summary>
    /// Null PanelIndex leaves the marker without a panel. TargetKind, on the next lines, defaults
    /// to "segment".
    /// </summary>
    public int? PanelIndex { get; set; }

    public string PanelLabel { get; set; } = "";

    public string Note { get; set; } = "";

    public string TargetKind { get; set; } = "segment";

    /// <summary>
    /// Defaults to 1.0 so an unset speed is normal rate.
    /// </summary>
    public double PlaybackSpeed { get; set; } = 1.0;

    public double ParentSegmentDurationSeconds { get; set; }

    public double ReplacementDurationSeconds { get; set; }

    public double RequiredSourceDurationSeconds { get; set; }

    public string CurrentSourceId { get; set; } = "";

    public double CurrentSourceStartSeconds { get; set; }

    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// New markers start as "pending".
    /// </summary>
    public string Status { get; set; } = "pending";

    public string ApprovedCandidateId { get; set; } = "";

    /// <summary>
    /// Null until the marker has been applied.
    /// </summary>
    public DateTime? AppliedUtc { get; set; }

    public string AppliedBackupFile { get; set; } = "";

    /// <summary>
    /// "needs_re_render" once an applied change made the reviewed video stale; empty otherwise.
    /// </summary>
    public string PlacementState { get; set; } = "";

    public string PlacementMessage { get; set; } = "";

    public string SearchState { get; set; } = "";

    public string SearchMessage { get; set; } = "";

    /// <summary>
    /// Target and ready counts default to 0. The ETA is null when no estimate exists, rather than a
    /// zero-second estimate.
    /// </summary>
    public int SearchTargetCount { get; set; }

    public int SearchReadyCount { get; set; }

    public double? SearchEtaSeconds { get; set; }

    public DateTime? SearchStartedUtc { get; set; }

    public DateTime? SearchUpdatedUtc { get; set; }

    public List<ReviewCandidateDocument> Candidates { get; set; } = new();
}

/// <summary>
/// One option offered for a marker. OptionNumber orders options for display, and Decision starts
/// empty.
/// </summary>
public sealed class ReviewCandidateDocument
{
    public string CandidateId { get; set; } = "";

    public int OptionNumber { get; set; }

    public double SourceTimeSeconds { get; set; }

    public string SourceId { get; set; } = "";

    public double SourceStartSeconds { get; set; }

    public double SourceDurationSeconds { get; set; }

    /// <summary>
    /// Defaults to 1.0, like the marker and row speeds.
    /// </summary>
    public double PlaybackSpeed { get; set; } = 1.0;

    public double DurationSeconds { get; set; }

    public string Label { get; set; } = "";

    public string Note { get; set; } = "";

    public string PreviewFile { get; set; } = "";

    public string RemoteSourceUrl { get; set; } = "";

    public string RemoteSourceTitle { get; set; } = "";

    public double BrowseSourceStartSeconds { get; set; }

    public double BrowseSourceDurationSeconds { get; set; }

    public string BrowsePreviewFile { get; set; } = "";

    public DateTime? BrowseGeneratedUtc { get; set; }

    /// <summary>
    /// An int that defaults to 0 when no browse preview recipe version has been recorded.
    /// </summary>
    public int BrowsePreviewRecipeVersion { get; set; }

    public string Decision { get; set; } = "";
}

/// <summary>
/// Internal to the assembly. Each entry links an access Token and expiry to the path of a stored
/// session file.
/// </summary>
internal sealed class ReviewSessionIndexEntry
{
    public string Token { get; set; } = "";

    public DateTime ExpiresUtc { get; set; }

    public string SessionFile { get; set; } = "";
}

public sealed class ReviewNarrationDeliveryRequestDocument
{
    /// <summary>
    /// Each new instance gets its own id: "delivery_" plus the first 12 of the 32 hex digits from a
    /// hyphen-free GUID, giving a 21-character string such as "delivery_" followed by 12 hex
    /// characters.
    /// </summary>
    public string RequestId { get; set; } = "delivery_" + Guid.NewGuid().ToString("N")[..12];

    public string SelectionText { get; set; } = "";

    public double StartSeconds { get; set; }

    public double EndSeconds { get; set; }

    public string PreviousText { get; set; } = "";

    public string NextText { get; set; } = "";

    public bool NearEnd { get; set; }

    /// <summary>
    /// Starts at 0 for a new request.
    /// </summary>
    public int Round { get; set; }

    public string Feedback { get; set; } = "";

    public string Status { get; set; } = "";

    public string Message { get; set; } = "";

    /// <summary>
    /// CreatedUtc and UpdatedUtc each call DateTime.UtcNow separately during construction. They can
    /// therefore differ by a few ticks on a new instance.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    public List<ReviewNarrationDeliveryCandidateDocument> Candidates { get; set; } = new();
}

/// <summary>
/// One candidate narration take. Intensity defaults to 0, and CreatedUtc has no initializer, so it
/// stays DateTime.MinValue until it is assigned.
/// </summary>
public sealed class ReviewNarrationDeliveryCandidateDocument
{
    public string TakeId { get; set; } = "";

    public string Label { get; set; } = "";

    public string Provider { get; set; } = "";

    public string Model { get; set; } = "";

    public string Tone { get; set; } = "";

    public int Intensity { get; set; }

    public string Direction { get; set; } = "";

    public string Emphasis { get; set; } = "";

    public string Decision { get; set; } = "";

    public DateTime CreatedUtc { get; set; }
}
