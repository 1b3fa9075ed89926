/*
 * Defines the persisted shape of pronunciation research work. Each request carries its own
 * snake_case JSON names, and the manifest groups the requests under a format version. A new
 * request starts out pending and queued, with a fresh id and current UTC timestamps. Clone lets
 * callers edit a copy of a request without touching the stored one. The positional review-state
 * record is a separate immutable summary with value equality over its eight fields.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed record PronunciationResearchReviewState(
    string Term,
    string Phase,
    string Message,
    bool ReferenceApproved,
    string ReferenceAudioPath,
    string ReferenceSource,
    string GuideCandidateTakeId,
    string GuideCandidateAudioPath);

public sealed class ChatGptPronunciationResearchRequest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("term")]
    public string Term { get; set; } = "";

    [JsonPropertyName("project_file")]
    public string ProjectFile { get; set; } = "";

    [JsonPropertyName("instance_id")]
    public string InstanceId { get; set; } = "";

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("problem_part")]
    public string ProblemPart { get; set; } = "";

    [JsonPropertyName("stress_hint")]
    public string StressHint { get; set; } = "";

    /// <summary>
    /// Status and Phase start as "pending" and "queued" until other code advances them.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = "pending";

    [JsonPropertyName("phase")]
    public string Phase { get; set; } = "queued";

    [JsonPropertyName("reference_approved")]
    public bool ReferenceApproved { get; set; }

    [JsonPropertyName("guide_candidate_take_id")]
    public string GuideCandidateTakeId { get; set; } = "";

    [JsonPropertyName("guide_candidate_speak_as")]
    public string GuideCandidateSpeakAs { get; set; } = "";

    [JsonPropertyName("guide_candidate_speech_rate")]
    public double GuideCandidateSpeechRate { get; set; } = 1.0;

    [JsonPropertyName("guide_candidate_problem_part")]
    public string GuideCandidateProblemPart { get; set; } = "";

    [JsonPropertyName("guide_candidate_stress_hint")]
    public string GuideCandidateStressHint { get; set; } = "";

    /// <summary>
    /// Both timestamps take the construction time in UTC. Values stored in JSON replace them on
    /// load.
    /// </summary>
    [JsonPropertyName("requested_utc")]
    public DateTime RequestedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("updated_utc")]
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>
    /// The copy is shallow, but every property is a string, bool, double or DateTime, so the copy
    /// shares no mutable state with the original.
    /// </summary>
    public ChatGptPronunciationResearchRequest Clone() => (ChatGptPronunciationResearchRequest)MemberwiseClone();
}

internal sealed class ChatGptPronunciationResearchManifest
{
    /// <summary>
    /// New manifests start at version 1.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Starts as an empty list rather than null, so a new manifest can be appended to directly.
    /// </summary>
    [JsonPropertyName("requests")]
    public List<ChatGptPronunciationResearchRequest> Requests { get; set; } = [];
}
