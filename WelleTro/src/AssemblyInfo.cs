using System.Runtime.Versioning;

[assembly: SupportedOSPlatform("windows")]

namespace WelleTro;

public sealed record RequiredFootageQualityIssue(
    string SourceId,
    int RequiredHeight,
    int HighestAvailableHeight,
    int FailedRangeCount,
    double RequiredDurationSeconds,
    int AffectedTimelineItemCount,
    double? BestQualityAiEtaSeconds,
    double? FastAnimeAiEtaSeconds);

public sealed record RequiredFootageTransportIssue(
    string SourceId,
    int FailedRangeCount,
    double RequiredDurationSeconds,
    int AffectedTimelineItemCount,
    string Reason);

public sealed record RequiredFootageResult(
    int SourceCount,
    int ClipCount,
    int FailedRangeCount,
    int FailedSourceCount,
    int RemappedTimelineItems,
    string BackupProject,
    string Message,
    IReadOnlyList<RequiredFootageQualityIssue> QualityIssues,
    IReadOnlyList<RequiredFootageTransportIssue> TransportIssues);
