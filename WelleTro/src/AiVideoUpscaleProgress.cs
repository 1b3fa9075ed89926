/*
 * Immutable value record reporting AI video upscale progress, chunk position and optional frame
 * timing.
 */
namespace WelleTro;

/// <summary>
/// Trailing parameters default to false, zero or null when callers have no timing data.
/// </summary>
public sealed record AiVideoUpscaleProgress(
    double OverallPercent,
    string Stage,
    int ChunkIndex,
    int ChunkCount,
    bool MeasuredProgress = false,
    double? EstimatedRemainingSeconds = null,
    int CompletedAiFrames = 0,
    int TotalAiFrames = 0,
    double? SecondsPerAiFrame = null);
