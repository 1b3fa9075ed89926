/*
 * Immutable records report per-source download progress, availability-check progress and results,
 * and download failures, each tagged with a SourceId.
 */
namespace WelleTro;

/// <summary>
/// Trailing parameters default to zero or null, so callers may omit image size, failures and
/// transfer details.
/// </summary>
public sealed record SourceDownloadProgress(
    string SourceId,
    string Status,
    int CurrentIndex,
    int TotalCount,
    int DownloadedCount,
    int RemainingCount,
    int Width = 0,
    int Height = 0,
    int FailedCount = 0,
    double? TransferPercent = null,
    string? DownloadedSize = null,
    string? TotalSize = null,
    string? Speed = null,
    string? Eta = null);

public sealed record SourceAvailabilityProgress(
    string SourceId,
    string Status,
    int CurrentIndex,
    int TotalCount,
    int CheckedCount,
    int ProblemCount);

/// <summary>
/// The availability flags are set independently, and nothing here keeps them consistent with each
/// other.
/// </summary>
public sealed record SourceAvailabilityResult(
    string SourceId,
    string Title,
    string Url,
    string Kind,
    string Detail,
    bool Available,
    bool ConfirmedUnavailable,
    bool ShouldSkipDownload,
    bool AlreadyLocal = false,
    bool Authenticated = false,
    string? RawError = null);

public sealed record SourceDownloadFailure(
    string SourceId,
    string Title,
    string Url,
    string Kind,
    string Detail);
