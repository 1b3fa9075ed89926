using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Helpers of candidate preparation and source links.
/// </summary>
public static partial class ReviewSessionService
{
    /// <summary>
    /// The newest unexpired session of the project that holds the marker.
    /// </summary>
    private static ReviewSessionDocument? GetSessionForMarker(Workspace ws, string markerId)
    {
        var root = Path.Combine(ws.InternalDir, "review_sessions");
        if (!Directory.Exists(root)) return null;
        var projectFile = Path.GetFullPath(ws.ProjectFile);
        return Directory.EnumerateFiles(root, "session.json", SearchOption.AllDirectories)
            .Select(LoadSession)
            .Where(doc => doc != null && doc.ExpiresUtc > DateTime.UtcNow
                && string.Equals(Path.GetFullPath(doc.ProjectFile), projectFile, StringComparison.OrdinalIgnoreCase)
                && doc.Markers.Any(x => x.MarkerId == markerId))
            .OrderByDescending(doc => doc.CreatedUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Source and time to a tenth of a second, so two proposals of the same moment compare equal.
    /// </summary>
    private static string NormalizedCandidateFingerprint(string? sourceId, double seconds) =>
        (sourceId ?? "").Trim().ToLowerInvariant() + "@" + Math.Round(Math.Max(0, seconds), 1).ToString("0.0", CultureInfo.InvariantCulture);

    private static bool CandidateMediaExists(Workspace ws, string? sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId)) return false;
        var project = ProjectDocument.Load(ws.ProjectFile).RenderProject;
        return HasUsableSourceMedia(ws, project?.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool HasUsableSourceMedia(Workspace ws, FcSource? source)
    {
        if (source is null) return false;
        if (ws.LoadState().Sources.TryGetValue(source.Id, out var state) && !string.IsNullOrWhiteSpace(state.LocalFile) && File.Exists(ws.Resolve(state.LocalFile)))
            return true;
        return !string.IsNullOrWhiteSpace(SourceLocalMediaResolver.FindExistingMedia(ws, source));
    }

    /// <summary>
    /// A whole-segment replacement meets the cuts around it; a panel inside a layout does not.
    /// </summary>
    private static bool ResolveWantBoundary(ReviewMarkerDocument marker) =>
        !string.Equals(marker.TargetKind, "panel", StringComparison.OrdinalIgnoreCase);

    private static string CandidateBoundaryLabel(double projectStart, double projectEnd, double markerSeconds, double clipDuration)
    {
        if (projectStart <= 0) return "source_only";
        var end = projectEnd > projectStart ? projectEnd : projectStart + clipDuration;
        return markerSeconds < projectStart ? "after_marker" : markerSeconds > end ? "before_marker" : "covers_marker";
    }

    private static string BuildCandidateReason(ReviewCandidateInput input, string proof) =>
        string.Join(" • ", new[] { input.Note, input.ResolvedActionText, proof }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));

    /// <summary>
    /// One line without control characters, cut to max characters with an ellipsis.
    /// </summary>
    private static string Sanitize(string? text, int max)
    {
        var value = Regex.Replace(Regex.Replace(text ?? "", @"\p{C}+", " "), @"\s+", " ").Trim();
        return value.Length <= max ? value : value[..Math.Max(1, max - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Where the reviewer can step to from the card: the source before its start, or after its
    /// end while the source goes on.
    /// </summary>
    private static string BuildSourceNavigationEvidence(EditorialBoundaryEvidence? evidence, bool before)
    {
        if (evidence is null || !evidence.FoundContiguousHead) return "";
        if (before)
            return evidence.ActualSourceStartSeconds > 0 ? $"{evidence.ActualSourceId} before {SourceTimeService.Format(evidence.ActualSourceStartSeconds)}" : "";
        return evidence.ActualSourceEndSeconds < evidence.SourceDurationSeconds - 0.01 ? $"{evidence.ActualSourceId} after {SourceTimeService.Format(evidence.ActualSourceEndSeconds)}" : "";
    }

    /// <summary>
    /// An original (a source derived from nothing) or the workspace's named backup master.
    /// </summary>
    private static bool IsOriginalOrBackup(FcSource source, string? backupSourceId) =>
        (string.IsNullOrWhiteSpace(source.OriginalSourceId) && string.IsNullOrWhiteSpace(source.DerivedFromSourceId))
        || string.Equals(source.Id, backupSourceId, StringComparison.OrdinalIgnoreCase);

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static ReviewCandidateDocument ToCandidateDocument(ReviewCandidate candidate) => new()
    {
        CandidateId = candidate.CandidateId,
        OptionNumber = candidate.Index + 1,
        SourceId = candidate.SourceId,
        SourceTimeSeconds = candidate.SourceSeconds,
        SourceStartSeconds = candidate.SourceSeconds,
        SourceDurationSeconds = candidate.Duration,
        DurationSeconds = candidate.Duration,
        Label = $"Option {candidate.Index + 1}",
        Note = string.Join(" • ", new[] { candidate.Reason, candidate.Warning }.Where(x => x.Length > 0)),
        PreviewFile = candidate.ClipFile
    };
}
