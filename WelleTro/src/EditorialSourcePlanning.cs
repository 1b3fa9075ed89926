/*
 * Declares two immutable records holding timing data: per-word alignment outcomes and counted
 * reuse windows within an original source.
 */
namespace WelleTro;

using System.IO.Compression;
using System.Text.Json;

public sealed record EditorialAlignmentResult(string SegmentId, EditorialWordMatch Word, double ActionOriginalTime, double ActionLocalTime, double ActionOffsetInsideClip, double RequiredTimelineStart, double PreviousTimelineStart, bool Applied);

/// <summary>
/// Record equality compares SegmentIds and TimelineTimes by list reference, not by their contents.
/// </summary>
public sealed record EditorialReuseWindow(string OriginalSourceId, double WindowStart, double WindowEnd, int UseCount, IReadOnlyList<string> SegmentIds, IReadOnlyList<double> TimelineTimes);
