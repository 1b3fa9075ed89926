/*
 * Handles the marker and editorial-request side of a review session. A timeline time is clamped
 * and matched to a timeline row and an optional panel, which gives the source position under the
 * cursor. That position is used to queue an editorial request or to record a marker. Markers then
 * move through these steps: alternatives are requested, candidates are approved, rejected or
 * refined, and markers are deleted along with their in-session preview files. Segments can be
 * protected by rewriting the project file behind a backup. Candidates can be re-anchored onto a
 * canonical source. All methods mutate the passed ReviewSessionDocument in place. AddMarker,
 * RequestAlternatives, DeleteMarker and Decide leave persistence to the caller, while the
 * Workspace-level entry points and SetSegmentDoNotChange persist or delegate themselves.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace WelleTro;

public static partial class ReviewSessionService {
    /// <summary>
    /// Validates the input, resolves the row, panel and source position at the cursor, and gathers
    /// nearby narration as best-effort context. It then queues the request and publishes an
    /// activity line built from the returned request's Id and fields.
    /// </summary>
    internal static ChatGptEditorialRequest QueueEditorialRequest(
        ReviewSessionDocument doc,
        double timelineSeconds,
        int? panelIndex,
        string instruction,
        string priority) {
        instruction = (instruction ?? "").Trim();
        if (instruction.Length == 0) throw new ArgumentException("Enter an editorial instruction first.");

        // A null priority defaults to "later", and matching ignores case and surrounding spaces,
        // so " NOW " becomes "now".
        priority = (priority ?? "later").Trim().ToLowerInvariant();
        if (priority is not "now" and not "later") throw new ArgumentException("priority must be now or later.");

        // Rows are sorted by Start so that the previous and next neighbours found by index are
        // adjacent in time. An empty timeline throws here, whereas AddMarker falls back to a
        // placeholder row.
        var rows = doc.Timeline.OrderBy(x => x.Start).ToList();
        if (rows.Count == 0) throw new InvalidOperationException("The Review session has no timeline rows.");

        var terminal = rows.Max(x => x.End);
        // The Math.Max keeps the upper bound at or above zero, because Math.Clamp throws when min
        // exceeds max. With a terminal of 120, an input of 130 becomes 120 and -3 becomes 0.
        timelineSeconds = Math.Clamp(timelineSeconds, 0, Math.Max(0, terminal));

        // The 0.0005 tolerance absorbs rounding at the edges. LastOrDefault makes a shared
        // boundary pick the later row: with rows [0,10) and [10,20), t=10 matches both and
        // resolves to the second. If t falls in a gap, the row with the nearest Start is used.
        var row = rows.LastOrDefault(x => timelineSeconds + 0.0005 >= x.Start && timelineSeconds < x.End + 0.0005)
            ?? rows.OrderBy(x => Math.Abs(x.Start - timelineSeconds)).First();

        var rowIndex = rows.IndexOf(row);
        var previous = rowIndex > 0 ? rows[rowIndex - 1] : null;
        var next = rowIndex >= 0 && rowIndex + 1 < rows.Count ? rows[rowIndex + 1] : null;

        ReviewPanelRow? panel = null;
        if (panelIndex.HasValue) {
            // An unknown panel index leaves panel null, so every value below falls back to the
            // row.
            panel = row.Panels.FirstOrDefault(x => x.Index == panelIndex.Value);
        }

        var sourceId = panel?.SourceId ?? row.SourceId;
        var sourceStart = panel?.SourceStart ?? row.SourceStart;
        // The panel's speed wins when it is positive. Otherwise the row's speed is used, and a
        // non-positive row speed is treated as 1.0.
        var speed = panel is { Speed: > 0 } ? panel.Speed : (row.Speed > 0 ? row.Speed : 1.0);
        // The offset is measured from the row start and, for a panel, from where its highlight
        // becomes visible. For example, with row.Start=30, t=34, HighlightStart=1.5, speed=2 and
        // SourceStart=100, the offset is 4-1.5=2.5 and the source at the cursor is 100+2.5*2=105.
        var localOffset = Math.Max(0, timelineSeconds - row.Start);
        if (panel is not null) {
            var visibleHighlightStart = Math.Max(0, panel.HighlightStart ?? 0);
            localOffset = Math.Max(0, localOffset - visibleHighlightStart);
        }
        var sourceAtCursor = sourceStart + localOffset * speed;

        // Best-effort only: if the project cannot be read as render-ready, the
        // editorial request remains valid with empty narration context.
        var narrationContext = "";
        try {
            var project = ProjectDocument.Load(doc.ProjectFile);
            var render = project.Kind == ProjectRecipeKind.RenderReady ? project.RenderProject : null;
            if (render is not null && render.NarrationWordTimings.Count > 0) {
                // Up to 40 words that overlap a ±5 s window around the cursor are taken in
                // chronological order.
                var nearby = render.NarrationWordTimings
                    .Where(x => x.EndSeconds >= timelineSeconds - 5 && x.StartSeconds <= timelineSeconds + 5)
                    .OrderBy(x => x.StartSeconds)
                    .Take(40)
                    .ToList();
                // If nothing overlaps the window, the 24 words whose midpoints are closest to the
                // cursor are used, re-sorted by start time so they read in order.
                if (nearby.Count == 0) {
                    nearby = render.NarrationWordTimings
                        .OrderBy(x => Math.Abs((x.StartSeconds + x.EndSeconds) / 2.0 - timelineSeconds))
                        .Take(24)
                        .OrderBy(x => x.StartSeconds)
                        .ToList();
                }
                // Blank words are dropped before joining, so the context holds no doubled spaces
                // from empty timings.
                narrationContext = string.Join(" ", nearby.Select(x => x.Word).Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            }
        } catch {
            // Editorial context must never block the request.
        }

        var request = ChatGptEditorialRequestService.Queue(new ChatGptEditorialRequest {
            ProjectFile = doc.ProjectFile,
            InstanceId = BridgeInstanceCoordinator.InstanceId,
            ReviewSessionId = doc.SessionId,
            Priority = priority,
            Instruction = instruction,
            TimelineSeconds = timelineSeconds,
            SegmentId = row.SegmentId,
            SegmentName = row.Name,
            SegmentStart = row.Start,
            SegmentEnd = row.End,
            PreviousSegmentId = previous?.SegmentId ?? "",
            PreviousSegmentName = previous?.Name ?? "",
            NextSegmentId = next?.SegmentId ?? "",
            NextSegmentName = next?.Name ?? "",
            PanelIndex = panel?.Index,
            PanelLabel = panel?.Label ?? "",
            CurrentSourceId = sourceId ?? "",
            CurrentSourceStart = sourceAtCursor,
            NarrationContext = narrationContext,
        });

        // The activity target names the panel only when one was resolved, for example "seg_3 panel
        // 2".
        var target = request.PanelIndex is null ? request.SegmentId : $"{request.SegmentId} panel {request.PanelIndex}";
        var priorityLabel = priority == "now" ? "[User request NOW]" : "[User request LATER]";
        McpActivityRelay.Publish(
            $"{priorityLabel} Editorial request {request.Id} @ {request.TimelineSeconds:0.###}s • {target}: {request.Instruction}" +
            (string.IsNullOrWhiteSpace(request.NarrationContext) ? "" : " • Narration nearby: " + request.NarrationContext),
            "mcp.activity",
            doc.ProjectFile);
        return request;
    }

    /// <summary>
    /// Uses the same clamp and row lookup as QueueEditorialRequest, but on doc.Timeline in its
    /// stored order, so LastOrDefault picks the last matching row in list order. An empty timeline
    /// yields a placeholder row with an empty SegmentId instead of throwing. The marker is appended
    /// to doc.Markers without saving.
    /// </summary>
    internal static ReviewMarkerDocument AddMarker(ReviewSessionDocument doc, double timelineSeconds, int? panelIndex, string note, bool reviewNow = false) {
        var terminal = doc.Timeline.Count == 0 ? 0 : doc.Timeline.Max(x => x.End);
        timelineSeconds = Math.Clamp(timelineSeconds, 0, Math.Max(0, terminal));
        var row = doc.Timeline.LastOrDefault(x => timelineSeconds + 0.0005 >= x.Start && timelineSeconds < x.End + 0.0005)
            ?? doc.Timeline.OrderBy(x => Math.Abs(x.Start - timelineSeconds)).FirstOrDefault()
            ?? new ReviewTimelineRow { SegmentId = "", Name = "Unknown segment", Start = timelineSeconds, End = timelineSeconds };
        ReviewPanelRow? panel = null;
        if (panelIndex.HasValue) panel = row.Panels.FirstOrDefault(x => x.Index == panelIndex.Value);

        // The replacement window is the timeline time the new footage must fill. For a panel with
        // HighlightStart=3 in an 8 s row, it is 8-3=5 s. Without a highlight, a SourceDuration of
        // 6 at speed 2 gives min(8, 6/2)=3 s. Every path is floored at 0.001 s.
        var parentDuration = Math.Max(0, row.End - row.Start);
        var replacementDuration = parentDuration;
        var speed = row.Speed <= 0 ? 1.0 : row.Speed;
        var sourceId = row.SourceId;
        var sourceStart = row.SourceStart;
        if (panel is not null) {
            speed = panel.Speed <= 0 ? 1.0 : panel.Speed;
            sourceId = panel.SourceId;
            sourceStart = panel.SourceStart;
            if (panel.HighlightStart.HasValue) {
                replacementDuration = Math.Max(0.001, parentDuration - Math.Clamp(panel.HighlightStart.Value, 0, parentDuration));
            } else if (panel.SourceDuration.HasValue && panel.SourceDuration.Value > 0.0005) {
                replacementDuration = Math.Min(parentDuration, panel.SourceDuration.Value / speed);
            }
        }
        replacementDuration = Math.Max(0.001, replacementDuration);

        var marker = new ReviewMarkerDocument {
            MarkerId = "mark_" + Guid.NewGuid().ToString("N")[..10],
            TimelineSeconds = timelineSeconds,
            SegmentId = row.SegmentId,
            SegmentName = row.Name,
            PanelIndex = panel?.Index,
            PanelLabel = panel?.Label ?? "",
            Note = note?.Trim() ?? "",
            TargetKind = panel is null ? "segment" : "panel",
            ParentSegmentDurationSeconds = parentDuration,
            ReplacementDurationSeconds = replacementDuration,
            PlaybackSpeed = speed,
            // Preserve the timeline window, not only the legacy source anchor.
            RequiredSourceDurationSeconds = replacementDuration * speed,
            CurrentSourceId = sourceId,
            CurrentSourceStartSeconds = sourceStart,
            Status = reviewNow ? "alternatives_requested" : "pending",
            CreatedUtc = DateTime.UtcNow
        };
        doc.Markers.Add(marker);
        return marker;
    }

    /// <summary>
    /// The marker is flagged and persisted before the search coordinator is started. A missing or
    /// resolved marker throws KeyNotFoundException, and so does a marker whose segment row is
    /// marked DoNotChange, because RequestAlternatives returns false in all three cases. The return
    /// value is whatever the coordinator's Start reports.
    /// </summary>
    public static bool StartAlternativeSearch(Workspace ws, string markerId, int maxResults = 6) {
        var doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        if (!RequestAlternatives(doc, markerId)) throw new KeyNotFoundException("Review marker '" + markerId + "' was not found or is already resolved.");
        PersistByToken(doc);
        return ReviewCandidateSearchCoordinator.Start(doc.Token, markerId, maxResults);
    }

    /// <summary>
    /// Checks only that sourceUrl is present and that the marker exists and is not resolved. It
    /// neither changes the marker's status nor persists before handing off to the coordinator.
    /// </summary>
    public static bool StartAlternativeSearchFromSource(Workspace ws, string markerId, string sourceUrl, int maxResults = 6) {
        if (string.IsNullOrWhiteSpace(sourceUrl)) throw new ArgumentException("sourceUrl is required.");
        var doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        if (marker is null || string.Equals(marker.Status, "resolved", StringComparison.OrdinalIgnoreCase)) throw new KeyNotFoundException("Review marker '" + markerId + "' was not found or is already resolved.");
        return ReviewCandidateSearchCoordinator.StartFromSource(doc.Token, markerId, sourceUrl, maxResults);
    }

    public static async Task<object> SetCandidateStartAsync(
        Workspace ws,
        string markerId,
        string candidateId,
        double startSeconds,
        CancellationToken ct) {
        // NaN, infinities and negative values are rejected before any session is loaded.
        if (!double.IsFinite(startSeconds) || startSeconds < 0) {
            throw new ArgumentOutOfRangeException(nameof(startSeconds), "startSeconds must be a finite non-negative number.");
        }
        var session = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        // The "set" action passes startSeconds as the requested candidate start to the shared
        // refinement path.
        return await RefineCandidateAsync(session, markerId, candidateId, "set", ct, startSeconds).ConfigureAwait(false);
    }

    public static async Task<object> PrepareCandidateSourceBrowserAsync(
        Workspace ws,
        string markerId,
        string candidateId,
        double? browseStartSeconds,
        CancellationToken ct) {
        var session = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        return await BuildSourceBrowseAsync(session, markerId, candidateId, browseStartSeconds, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Toggles a timeline segment's DoNotChange flag in the project file. It returns the backup
    /// path when the file was rewritten, or null when the flag already had the requested value.
    /// </summary>
    internal static string? SetSegmentDoNotChange(ReviewSessionDocument doc, string segmentId, bool doNotChange) {
        segmentId = (segmentId ?? "").Trim();
        if (segmentId.Length == 0) throw new ArgumentException("segmentId is required.");

        var ws = new Workspace(Path.GetFullPath(doc.ProjectFile));
        var project = ProjectDocument.Load(ws.ProjectFile);
        if (project.Kind != ProjectRecipeKind.RenderReady || project.RenderProject is null)
            throw new InvalidOperationException("Don't change markers require a render-ready project.");

        var render = project.RenderProject;
        var segment = render.Timeline.FirstOrDefault(x => string.Equals(x.Id, segmentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("Timeline segment '" + segmentId + "' was not found.");

        // The project file is untouched in this branch, but the session rows are rebuilt from it
        // and saved, so a stale row flag is brought back in line.
        if (segment.DoNotChange == doNotChange) {
            // A fresh Review response remains valid; reconcile the row's protection flag.
            doc.Timeline = BuildReviewTimelineRows(ws, render);
            PersistByToken(doc);
            return null;
        }

        segment.DoNotChange = doNotChange;
        Directory.CreateDirectory(ws.BackupsDir);
        Directory.CreateDirectory(ws.WorkDir);
        var projectName = Path.GetFileNameWithoutExtension(ws.ProjectFile);
        // The backup name carries a local timestamp down to milliseconds plus the project's backup
        // extension. The copy is made before the project is replaced.
        var backup = Path.Combine(ws.BackupsDir,
            $"{projectName}_before_do_not_change_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ProjectFileTypes.BackupProjectExtension(ws.ProjectFile)}");
        File.Copy(ws.ProjectFile, backup, overwrite: true);
        // The project is written to a temporary file and reloaded as a check before it replaces
        // the real file. If saving or reloading throws, the move never runs and the original stays
        // in place. The finally block removes the temporary file either way.
        var tmp = Path.Combine(ws.WorkDir, "do_not_change_" + Guid.NewGuid().ToString("N") + ".ftproject");
        try {
            FcJson.Save(tmp, render);
            _ = ProjectDocument.Load(tmp);
            File.Move(tmp, ws.ProjectFile, overwrite: true);
        } finally {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }

        // Protecting a segment stops every search for its markers. "searching" becomes "stopped",
        // and unresolved markers without candidates return to "pending". Unprotecting leaves
        // markers as they are.
        if (doNotChange) {
            foreach (var marker in doc.Markers.Where(x => string.Equals(x.SegmentId, segment.Id, StringComparison.OrdinalIgnoreCase))) {
                ReviewCandidateSearchCoordinator.Stop(doc.Token, marker.MarkerId);
                if (string.Equals(marker.SearchState, "searching", StringComparison.OrdinalIgnoreCase))
                    marker.SearchState = "stopped";
                marker.SearchMessage = "🔒 Segment marked Don't change — alternative search disabled.";
                if (marker.Candidates.Count == 0 &&
                    !string.Equals(marker.Status, "resolved", StringComparison.OrdinalIgnoreCase))
                    marker.Status = "pending";
            }
        }

        // The rows are rebuilt from the updated render project so each row's protection flag
        // matches the file. The session is then saved and the change is announced.
        doc.Timeline = BuildReviewTimelineRows(ws, render);
        PersistByToken(doc);
        BridgeSharedState.NotifyProjectContentChanged(ws.ProjectFile);
        McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
        McpActivityRelay.Publish(
            $"[Review] {(doNotChange ? "Protected" : "Unprotected")} segment {segment.Id} from automatic/alternative footage changes.",
            "mcp.activity", ws.ProjectFile);
        return backup;
    }

    /// <summary>
    /// Returns false for an unknown or resolved marker, or when its segment row is protected. The
    /// status becomes "alternatives_requested" only when there are no candidates yet, so a marker
    /// with candidates keeps its status but still returns true.
    /// </summary>
    internal static bool RequestAlternatives(ReviewSessionDocument doc, string markerId) {
        var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        if (marker is null || string.Equals(marker.Status, "resolved", StringComparison.OrdinalIgnoreCase)) return false;
        var row = doc.Timeline.FirstOrDefault(x => string.Equals(x.SegmentId, marker.SegmentId, StringComparison.OrdinalIgnoreCase));
        if (row?.DoNotChange == true) return false;
        if (marker.Candidates.Count == 0) marker.Status = "alternatives_requested";
        return true;
    }

    /// <summary>
    /// Removes a marker after deleting its preview and browse-preview files. The id is recorded in
    /// DeletedMarkerIds once, compared case-insensitively. It returns false only when the marker is
    /// not present.
    /// </summary>
    internal static bool DeleteMarker(ReviewSessionDocument doc, string markerId) {
        var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        if (marker is null) return false;

        var sessionPath = SessionFileForToken(doc.Token);
        // When no session file path is known, sessionDirectory stays empty and every file is
        // skipped below, so nothing is deleted.
        var sessionDirectory = string.IsNullOrWhiteSpace(sessionPath) ? "" : Path.GetFullPath(Path.GetDirectoryName(sessionPath)!);
        foreach (var path in marker.Candidates.SelectMany(x => new[] { x.PreviewFile, x.BrowsePreviewFile }).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) {
            try {
                var full = Path.GetFullPath(path);
                // Only clean preview generated inside this Review session directory.
                if (string.IsNullOrWhiteSpace(sessionDirectory) ||
                    (!string.Equals(full, sessionDirectory, StringComparison.OrdinalIgnoreCase) &&
                     !full.StartsWith(sessionDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (File.Exists(full)) File.Delete(full);
            } catch { }
        }
        if (!doc.DeletedMarkerIds.Contains(markerId, StringComparer.OrdinalIgnoreCase))
            doc.DeletedMarkerIds.Add(markerId);
        doc.Markers.Remove(marker);
        return true;
    }

    /// <summary>
    /// Applies a decision to one candidate of a marker and returns false for an unknown marker,
    /// candidate or action. Approval marks only the chosen candidate and leaves the other
    /// candidates' decisions unchanged. A rejection drops the marker to "pending" once every
    /// candidate is rejected, and otherwise sets "candidates_ready". "earlier" and "later" are
    /// stored as the decision and the marker goes to "needs_refinement".
    /// </summary>
    internal static bool Decide(ReviewSessionDocument doc, string markerId, string candidateId, string action) {
        var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        var candidate = marker?.Candidates.FirstOrDefault(x => string.Equals(x.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase));
        if (marker is null || candidate is null) return false;
        action = action.Trim().ToLowerInvariant();
        if (action is not ("approve" or "reject" or "earlier" or "later")) return false;
        if (action == "approve") {
            foreach (var other in marker.Candidates) other.Decision = string.Equals(other.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase) ? "approved" : other.Decision;
            marker.ApprovedCandidateId = candidateId;
            marker.Status = "approved";
        } else if (action == "reject") {
            candidate.Decision = "rejected";
            marker.Status = marker.Candidates.All(x => string.Equals(x.Decision, "rejected", StringComparison.OrdinalIgnoreCase)) ? "pending" : "candidates_ready";
        } else {
            candidate.Decision = action;
            marker.Status = "needs_refinement";
        }
        return true;
    }

    /// <summary>
    /// Moves a local, non-remote candidate onto the source it was derived from, so the full source
    /// can be browsed. It returns true only when the candidate was changed. Any lookup or
    /// resolution failure returns false and leaves the candidate untouched.
    /// </summary>
    static bool PromoteCandidateToCanonicalBrowsableSource(Workspace ws, FcProject project, ReviewCandidateDocument candidate) {
        if (!string.IsNullOrWhiteSpace(candidate.RemoteSourceUrl) || string.IsNullOrWhiteSpace(candidate.SourceId)) return false;

        var current = project.Sources.FirstOrDefault(s => string.Equals(s.Id, candidate.SourceId, StringComparison.OrdinalIgnoreCase));
        if (current is null) return false;
        SourceTimeService.SourcePoint canonical;
        try { canonical = SourceTimeService.ResolveOriginalPoint(project, candidate.SourceId!, Math.Max(0, candidate.SourceStartSeconds)); }
        catch { return false; }

        var original = project.Sources.FirstOrDefault(s => string.Equals(s.Id, canonical.OriginalSourceId, StringComparison.OrdinalIgnoreCase));
        if (original is null) return false;
        var targetSourceId = canonical.OriginalSourceId;
        var targetStart = canonical.OriginalTime;

        // When resolution lands back on the same source and that source has a URL and an explicit
        // anchor in its notes, the anchor offset moves the start onto the workspace's
        // original-backup source. For example, with local 12, original 300 and a candidate start
        // of 15, the new start is 15+300-12=303.
        if (string.Equals(targetSourceId, current.Id, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(current.Url)
            && TryLegacyNoteOriginalAnchor(current.Notes, out var localAnchor, out var originalAnchor)) {
            var selfOrigin = project.Sources
                .Where(s => string.Equals(s.Id, ws.OriginalBackupSourceId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(s.Url))
                .OrderByDescending(s => IsOriginalOrBackup(s, ws?.OriginalBackupSourceId))
                .FirstOrDefault();
            if (selfOrigin is not null) {
                targetSourceId = selfOrigin.Id;
                targetStart = Math.Max(0, candidate.SourceStartSeconds + originalAnchor - localAnchor);
                original = selfOrigin;
            }
        }
        var sourceRow = original;
        // A non-original row is swapped for an original or backup row with the same URL when one
        // exists.
        if (!IsOriginalOrBackup(sourceRow, ws?.OriginalBackupSourceId) && !string.IsNullOrWhiteSpace(original.Url)) {
            var exact = project.Sources.FirstOrDefault(s => string.Equals(s.Url, original.Url, StringComparison.OrdinalIgnoreCase) && IsOriginalOrBackup(s, ws?.OriginalBackupSourceId));
            if (exact is not null) sourceRow = exact;
        }
        var useOriginalOrBackup = IsOriginalOrBackup(sourceRow, ws?.OriginalBackupSourceId);
        // The chosen row must either be the original or backup source, or have a URL to browse.
        // Otherwise there is nothing to promote.
        if (!useOriginalOrBackup && string.IsNullOrWhiteSpace(sourceRow.Url)) return false;
        var newStart = Math.Max(0, targetStart);

        // Already canonical and already has a browsable remote source.
        if (string.Equals(candidate.SourceId, sourceRow.Id, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(candidate.SourceStartSeconds - newStart) <= 0.001
            && (useOriginalOrBackup || string.Equals(candidate.RemoteSourceUrl, sourceRow.Url, StringComparison.OrdinalIgnoreCase))) return false;

        candidate.SourceId = sourceRow.Id;
        candidate.SourceStartSeconds = newStart;
        // The representative time is the middle of the candidate clip: a start of 40 with a 6 s
        // duration gives 43.
        candidate.SourceTimeSeconds = newStart + Math.Max(0, candidate.SourceDurationSeconds) / 2.0;
        candidate.RemoteSourceUrl = useOriginalOrBackup ? "" : (sourceRow.Url ?? "");
        candidate.RemoteSourceTitle = sourceRow.Title ?? candidate.Label;
        // The browse preview fields described the previous source position, so they are cleared
        // and need to be regenerated.
        candidate.BrowsePreviewFile = "";
        candidate.BrowseSourceStartSeconds = 0;
        candidate.BrowseSourceDurationSeconds = 0;
        candidate.BrowseGeneratedUtc = null;
        candidate.BrowsePreviewRecipeVersion = 0;
        candidate.Note = string.IsNullOrWhiteSpace(candidate.Note)
            ? "Full-source browsing enabled from canonical provenance."
            : candidate.Note + " • full-source browsing enabled from canonical provenance.";
        return true;
    }

    /// <summary>Recovers only an explicit local-to-original anchor. Plain "original 0-600s" text is never fabricated.</summary>
    static bool TryLegacyNoteOriginalAnchor(string? notes, out double localSeconds, out double originalSeconds) {
        localSeconds = 0;
        originalSeconds = 0;
        if (string.IsNullOrWhiteSpace(notes)) return false;
        // Matches text such as "local ~12.5s corresponds to original ~300", which yields
        // local=12.5 and original=300. The original value needs a "~" and must follow within 100
        // characters that contain no period.
        var match = Regex.Match(
            notes,
            @"local\s*~?\s*(?<local>\d+(?:\.\d+)?)s(?:\s+corresponds\s+to|\s*\()?[^.]{0,100}?original\s*~\s*(?<original>\d+(?:\.\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return false;
        // Both numbers are parsed with the invariant culture. The method succeeds only if both
        // parse.
        return double.TryParse(match.Groups["local"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out localSeconds)
            && double.TryParse(match.Groups["original"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out originalSeconds);
    }

}
