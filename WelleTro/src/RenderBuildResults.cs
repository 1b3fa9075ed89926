using System.Drawing.Text;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using AngleSharp;

namespace WelleTro;

/// <summary>
/// Immutable progress observation for a rendered review build.
/// </summary>
public sealed record RenderBuildProgress(
    double OverallPercent,
    string Stage,
    int SegmentIndex,
    int SegmentCount,
    double? SegmentPercent = null,
    string? SegmentName = null,
    bool MeasuredProgress = false);

/// <summary>
/// Completion result for a temporary rendered timeline review.
/// </summary>
public sealed record TimelineReviewBuildResult(
    string OutputFile,
    int SegmentCount,
    double DurationSeconds,
    bool ReusedAssembledReview);
