/*
 * Defines two JSON-serialised shapes. The first is a saved reference clip for a written term: its
 * source URL, language, transcript, local audio path and the clip's start and length in seconds.
 * The second holds the scores from comparing a recorded take against that reference. The
 * JsonPropertyName attributes fix the snake_case keys, so renaming a C# property leaves the JSON
 * unchanged, but editing an attribute string breaks reading of existing data.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using NAudio.Wave;

namespace WelleTro;

/// <summary>Persisted pronunciation reference clip for a written term.</summary>
public sealed class PronunciationReferenceRecord
{
    [JsonPropertyName("written")] public string Written { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>
    /// Stays "en" when the JSON has no language key.
    /// </summary>
    [JsonPropertyName("language")] public string Language { get; set; } = "en";
    [JsonPropertyName("transcript")] public string Transcript { get; set; } = "";
    [JsonPropertyName("audio_path")] public string AudioPath { get; set; } = "";
    [JsonPropertyName("start_seconds")] public double StartSeconds { get; set; }
    [JsonPropertyName("duration_seconds")] public double DurationSeconds { get; set; }
    /// <summary>
    /// Defaults to the time the object is built. A deserialised record without this key keeps the
    /// load time, not the real creation time.
    /// </summary>
    [JsonPropertyName("created_utc")] public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Result of comparing a recorded take with a pronunciation reference.</summary>
public sealed class PronunciationReferenceComparisonResult
{
    /// <summary>
    /// Scores with a percent suffix are stored as percentages.
    /// </summary>
    [JsonPropertyName("written")] public string Written { get; set; } = "";
    [JsonPropertyName("take_id")] public string TakeId { get; set; } = "";
    [JsonPropertyName("reference_url")] public string ReferenceUrl { get; set; } = "";

    [JsonPropertyName("reference_start_seconds")] public double ReferenceStartSeconds { get; set; }
    [JsonPropertyName("reference_duration_seconds")] public double ReferenceDurationSeconds { get; set; }
    [JsonPropertyName("reference_target_isolated")] public bool ReferenceTargetIsolated { get; set; }
    [JsonPropertyName("candidate_target_isolated")] public bool CandidateTargetIsolated { get; set; }

    // Scores are presented as percentage match/closeness.
    [JsonPropertyName("acoustic_similarity_percent")] public double AcousticSimilarityPercent { get; set; }
    [JsonPropertyName("stress_similarity_percent")] public double StressSimilarityPercent { get; set; }
    [JsonPropertyName("pause_similarity_percent")] public double PauseSimilarityPercent { get; set; }
    [JsonPropertyName("duration_similarity_percent")] public double DurationSimilarityPercent { get; set; }
    [JsonPropertyName("overall_similarity_percent")] public double OverallSimilarityPercent { get; set; }

    [JsonPropertyName("reference_target_duration_seconds")] public double ReferenceTargetDurationSeconds { get; set; }
    [JsonPropertyName("candidate_target_duration_seconds")] public double CandidateTargetDurationSeconds { get; set; }
    /// <summary>
    /// Kept as a raw value next to the percentage scores; it is not itself a percentage.
    /// </summary>
    [JsonPropertyName("acoustic_distance")] public double AcousticDistance { get; set; }
    [JsonPropertyName("verdict")] public string Verdict { get; set; } = "";
}
