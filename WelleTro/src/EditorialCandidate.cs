/*
 * Immutable data for one scored candidate at a time point in a source, with its images and rank
 * reason.
 */
namespace WelleTro;

/// <summary>
/// Value equality compares all twelve positional fields, so candidates with identical data are
/// equal.
/// </summary>
public sealed record EditorialCandidate(
    string SourceId,
    string SourceLabel,
    double SourceTimeSeconds,
    string OriginalSourceId,
    double OriginalSourceTimeSeconds,
    double SamplingIntervalSeconds,
    string ThumbnailPath,
    string ContactSheetPath,
    int Cell,
    double Score,
    string RankReason,
    string AnalysisOrigin);
