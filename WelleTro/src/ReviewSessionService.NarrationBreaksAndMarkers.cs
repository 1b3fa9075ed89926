/*
 * Manages narration breaks and review markers on a review session document, and builds the
 * snapshot of that session that is handed to the browser. A break is first rendered as a trial:
 * the project is loaded, changed in memory and rendered, and only the session document records the
 * result. Applying it repeats the same change, backs up the project, writes and reloads a
 * candidate file, moves it over the project, rebuilds the review render and shifts later markers.
 * The marker methods load the latest session for a workspace, change it and persist it.
 * ToBrowserState reads the session and the project on disk, and writes nothing back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WelleTro;
using NAudio.Wave;

namespace WelleTro;

public static partial class ReviewSessionService
{
    /// <summary>
    /// Needs NarrationBreakPauseSeconds and NarrationBreakSegmentId already set on the session. The
    /// break is applied to a freshly loaded project that this method never saves, so the project
    /// file on disk is unchanged. The session is updated and persisted only after the render
    /// finishes. If the render throws or is cancelled, the session keeps its earlier break state.
    /// </summary>
    public static async Task<ReviewNarrationBreakResult> BuildNarrationBreakTrialAsync(ReviewSessionDocument doc, double resumeSeconds, CancellationToken ct)
    {
        // A pause without a segment id, or a segment id without a pause, is rejected the same way
        // as neither being set.
        if (!doc.NarrationBreakPauseSeconds.HasValue || string.IsNullOrWhiteSpace(doc.NarrationBreakSegmentId))
            throw new InvalidOperationException("Mark Pause narration here first.");
        double pauseSeconds = doc.NarrationBreakPauseSeconds.Value;
        Workspace workspace = new(doc.ProjectFile);
        ProjectDocument project = ProjectDocument.Load(workspace.ProjectFile);
        // Only render-ready projects carry the FcProject that the break is applied to and rendered
        // from.
        if (project.Kind != ProjectRecipeKind.RenderReady || project.RenderProject is null)
            throw new InvalidOperationException("Narration breaks require a render-ready project.");
        FcProject fc = project.RenderProject;
        // The subtitle lookup and the timeline render below both run on fc after this call, so
        // they reflect the break. The returned Segment and BreakDurationSeconds are used for
        // logging and for the result.
        var mutation = ApplyNarrationBreakToProject(fc, pauseSeconds, resumeSeconds, doc.NarrationBreakSegmentId!);
        string trialSubtitle = ResolveProjectSubtitle(workspace, fc);
        McpActivityRelay.Publish($"[Review] Building narration/source-audio break preview in {mutation.Segment.Id}: {mutation.BreakDurationSeconds:0.###}s.", "mcp.activity", workspace.ProjectFile, null);
        var build = await new RendererService(workspace, new ToolLocator(), McpBridgeRuntime.Log)
            .BuildTimelineReviewAsync(fc, workspace.LoadState(), ct).ConfigureAwait(false);
        // The resume point is stored here and not earlier, so ApplyNarrationBreakAsync will only
        // find it once a preview render has succeeded.
        doc.NarrationBreakResumeSeconds = resumeSeconds;
        doc.NarrationBreakTrialVideoFile = build.OutputFile;
        doc.NarrationBreakTrialSubtitleFile = trialSubtitle;
        doc.NarrationBreakStatus = "preview_ready";
        PersistByToken(doc);
        return new ReviewNarrationBreakResult
        {
            Ready = true,
            SegmentId = mutation.Segment.Id,
            PauseSeconds = pauseSeconds,
            ResumeSeconds = resumeSeconds,
            BreakDurationSeconds = mutation.BreakDurationSeconds,
            SegmentStartSeconds = mutation.Segment.TimelineStart,
            TrialVideoFile = build.OutputFile,
            TrialSubtitleFile = trialSubtitle,
            Message = $"Temporary full preview ready: narration pauses for {mutation.BreakDurationSeconds:0.###}s while original source audio plays, then narration resumes; later timeline items stay aligned. Project not saved."
        };
    }

    /// <summary>
    /// Takes no times as arguments and re-reads pause, resume and segment from the session, so it
    /// applies exactly the values the last preview used. The break is applied again to the project
    /// as it is now on disk, not to the object that was rendered for the preview.
    /// </summary>
    public static async Task<ReviewNarrationBreakResult> ApplyNarrationBreakAsync(ReviewSessionDocument doc, CancellationToken ct)
    {
        // A resume value is required, and BuildNarrationBreakTrialAsync sets it only after a
        // successful preview.
        if (!doc.NarrationBreakPauseSeconds.HasValue || !doc.NarrationBreakResumeSeconds.HasValue || string.IsNullOrWhiteSpace(doc.NarrationBreakSegmentId))
            throw new InvalidOperationException("Build the narration-break preview before applying it.");
        double pauseSeconds = doc.NarrationBreakPauseSeconds.Value;
        double resumeSeconds = doc.NarrationBreakResumeSeconds.Value;
        Workspace ws = new(doc.ProjectFile);
        ProjectDocument pdoc = ProjectDocument.Load(ws.ProjectFile);
        if (pdoc.Kind != ProjectRecipeKind.RenderReady || pdoc.RenderProject is null)
            throw new InvalidOperationException("Narration breaks require a render-ready project.");
        FcProject fc = pdoc.RenderProject;
        var mutation = ApplyNarrationBreakToProject(fc, pauseSeconds, resumeSeconds, doc.NarrationBreakSegmentId!);
        // Both folders are created before use, so a fresh workspace does not make the backup copy
        // or the candidate save fail.
        Directory.CreateDirectory(ws.BackupsDir);
        Directory.CreateDirectory(ws.WorkDir);
        string stem = Path.GetFileNameWithoutExtension(ws.ProjectFile);
        // The name combines the project stem, a local timestamp down to milliseconds and the
        // backup extension, so backups taken in separate seconds do not replace one another.
        string backup = Path.Combine(ws.BackupsDir, $"{stem}_before_narration_break_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ProjectFileTypes.BackupProjectExtension(ws.ProjectFile)}");
        // The backup is taken before the project is replaced. It stays on disk even when the save
        // or check below fails.
        File.Copy(ws.ProjectFile, backup, true);
        // A GUID file name keeps separate apply calls from writing the same candidate.
        string candidate = Path.Combine(ws.WorkDir, $"narration_break_{Guid.NewGuid():N}.ftproject");
        try
        {
            // The candidate is saved and then loaded back, so a file that does not load throws
            // here and never replaces the project. The move then overwrites the project in one
            // step.
            FcJson.Save(candidate, fc);
            ProjectDocument.Load(candidate);
            File.Move(candidate, ws.ProjectFile, true);
        }
        finally
        {
            // After a successful move the candidate is gone and nothing is deleted. After a
            // failure the leftover is removed, and any error from deleting it is ignored so the
            // original exception still reaches the caller.
            try { if (File.Exists(candidate)) File.Delete(candidate); } catch { }
        }
        // Notification happens only after the new project file is in place.
        BridgeSharedState.NotifyProjectContentChanged(ws.ProjectFile);
        McpBridgeRuntime.SetCurrentProject(ws.ProjectFile);
        string effectiveSubtitle = ResolveProjectSubtitle(ws, fc);
        var build = await new RendererService(ws, new ToolLocator(), McpBridgeRuntime.Log)
            .BuildTimelineReviewAsync(fc, ws.LoadState(), ct).ConfigureAwait(false);
        doc.VideoFile = build.OutputFile;
        doc.SubtitleFile = effectiveSubtitle;
        doc.Timeline = BuildReviewTimelineRows(ws, fc);
        // Markers at or after the pause move later by the break length, and markers before it stay
        // put. The 0.0005 s tolerance also catches a marker that sits at the pause with rounding
        // error. With pause 12.0 and break 3.5, a marker at 11.9996 moves to 15.4996, while one at
        // 11.999 stays.
        foreach (var marker in doc.Markers.Where(x => x.TimelineSeconds >= pauseSeconds - 0.0005))
            marker.TimelineSeconds += mutation.BreakDurationSeconds;
        // Any replacement trial or break preview was rendered from the old timeline, so its
        // references are cleared. Pause, resume and segment id stay on the session.
        doc.TrialVideoFile = "";
        doc.TrialMarkerId = "";
        doc.TrialCandidateId = "";
        doc.TrialLabel = "";
        doc.NarrationBreakTrialVideoFile = "";
        doc.NarrationBreakTrialSubtitleFile = "";
        doc.NarrationBreakStatus = "applied";
        // HLS output is rebuilt only for sessions that already had an HLS directory or a public
        // base URL, and it points at the new review video.
        if (!string.IsNullOrWhiteSpace(doc.HlsDirectory) || !string.IsNullOrWhiteSpace(doc.PublicBaseUrl))
            doc.HlsDirectory = await EnsureReviewHlsAsync(ws, doc.VideoFile, ct).ConfigureAwait(false);
        PersistByToken(doc);
        McpActivityRelay.Publish($"[Review] Narration/source-audio break applied in {mutation.Segment.Id}: {mutation.BreakDurationSeconds:0.###}s. Backup: {Path.GetFileName(backup)}", "mcp.activity", ws.ProjectFile, null);
        return new ReviewNarrationBreakResult
        {
            Ready = true,
            Applied = true,
            SegmentId = mutation.Segment.Id,
            PauseSeconds = pauseSeconds,
            ResumeSeconds = resumeSeconds,
            BreakDurationSeconds = mutation.BreakDurationSeconds,
            SegmentStartSeconds = mutation.Segment.TimelineStart,
            BackupFile = backup,
            TrialVideoFile = doc.VideoFile,
            TrialSubtitleFile = effectiveSubtitle,
            Message = "Narration/source-audio break applied with backup; current Timeline Review rebuilt."
        };
    }

    /// <summary>
    /// Clears every break field, including any preview paths, and persists the session. It always
    /// returns true.
    /// </summary>
    public static bool CancelNarrationBreak(ReviewSessionDocument doc)
    {
        doc.NarrationBreakPauseSeconds = null;
        doc.NarrationBreakResumeSeconds = null;
        doc.NarrationBreakSegmentId = "";
        doc.NarrationBreakTrialVideoFile = "";
        doc.NarrationBreakTrialSubtitleFile = "";
        doc.NarrationBreakStatus = "";
        PersistByToken(doc);
        return true;
    }

    /// <summary>
    /// Places a new marker just inside the named segment of the latest session for the workspace.
    /// Segment ids are trimmed and compared without regard to case.
    /// </summary>
    public static ReviewMarkerDocument AddMarkerForSegment(Workspace ws, string segmentId, string? note = null, bool reviewNow = false)
    {
        if (string.IsNullOrWhiteSpace(segmentId)) throw new ArgumentException("segmentId is required.", nameof(segmentId));
        ReviewSessionDocument doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project.");
        var row = doc.Timeline.FirstOrDefault(x => string.Equals(x.SegmentId, segmentId.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Review segment '{segmentId}' was not found.");
        // The offset into the segment is 10% of its length, capped at 0.05 s and never negative. A
        // row from 10.0 to 10.2 gets 10.02, a row from 10 to 20 gets 10.05, and a zero-length or
        // reversed row gets its start.
        var m = AddMarker(doc, row.Start + Math.Min(0.05, Math.Max(0, (row.End - row.Start) * 0.1)), null, note, reviewNow);
        PersistByToken(doc);
        // The candidate search is started only after the new marker has been persisted.
        if (reviewNow) ReviewCandidateSearchCoordinator.Start(doc.Token, m.MarkerId, 6);
        return m;
    }

    /// <summary>
    /// Writes through the session file found for the token instead of PersistByToken, and throws if
    /// the index has no such file. Unlike DeleteReviewMarker, the marker id is compared without
    /// trimming.
    /// </summary>
    public static bool MarkResolved(Workspace ws, string markerId)
    {
        ReviewSessionDocument? doc = LoadLatestForProject(ws);
        if (doc is null) throw new InvalidOperationException("No Review Session exists for this project.");
        string sessionFile = FindSessionFile(doc.Token) ?? throw new InvalidOperationException("Review session index is missing.");
        var m = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        m.Status = "resolved";
        SaveSession(doc, sessionFile);
        return true;
    }

    public static bool DeleteReviewMarker(Workspace ws, string markerId)
    {
        if (string.IsNullOrWhiteSpace(markerId)) throw new ArgumentException("markerId is required.", nameof(markerId));
        ReviewSessionDocument? doc = LoadLatestForProject(ws);
        if (doc is null) throw new InvalidOperationException("No Review Session exists for this project.");
        // The marker's candidate search is stopped before the marker itself is removed.
        ReviewCandidateSearchCoordinator.Stop(doc.Token, markerId.Trim());
        if (!DeleteMarker(doc, markerId.Trim()))
            throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        PersistByToken(doc);
        return true;
    }

    /// <summary>
    /// Returns null for a blank token, a token with no session file or a missing file, a file that
    /// does not load, an expired session, or a stored token that differs from the one given. The
    /// token comparison is case-sensitive.
    /// </summary>
    internal static ReviewSessionDocument? LoadByToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        string? file = FindSessionFile(token);
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) return null;
        ReviewSessionDocument? doc = LoadSession(file);
        if (doc is null || doc.ExpiresUtc <= DateTime.UtcNow || !string.Equals(doc.Token, token, StringComparison.Ordinal)) return null;
        return doc;
    }

    internal static string? SessionFileForToken(string token) => FindSessionFile(token);

    /// <summary>
    /// Builds an anonymous object holding the session state for the browser. Problems loading the
    /// project are swallowed, so the state is still built from the stored timeline, without
    /// project-based URL lookups.
    /// </summary>
    internal static object ToBrowserState(ReviewSessionDocument doc)
    {
        // Maps source id to URL case-insensitively, and only sources that have both an id and a
        // URL are added. When two sources share an id, the later one wins.
        var sourceUrls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Workspace? browserWorkspace = null;
        FcProject? browserProject = null;
        var timelineRows = doc.Timeline;
        try
        {
            browserWorkspace = new Workspace(Path.GetFullPath(doc.ProjectFile));
            var projectDoc = ProjectDocument.Load(doc.ProjectFile);
            browserProject = projectDoc.Kind == ProjectRecipeKind.RenderReady ? projectDoc.RenderProject : null;
            if (browserProject is not null)
            {
                foreach (var source in browserProject.Sources)
                    if (!string.IsNullOrWhiteSpace(source.Id) && !string.IsNullOrWhiteSpace(source.Url))
                        sourceUrls[source.Id] = source.Url;
                // The stored rows are replaced by freshly built ones only when some row has a
                // source but neither a URL nor browse access. The rebuilt rows are used for this
                // snapshot only and are not saved to the session.
                if (timelineRows.Any(x => !string.IsNullOrWhiteSpace(x.SourceId) && string.IsNullOrWhiteSpace(x.SourceUrl) && !x.BrowseAvailable))
                    timelineRows = BuildReviewTimelineRows(browserWorkspace, browserProject);
            }
        }
        catch { }

        // Markers.Count appears under the property name Count, and PendingCount counts markers
        // that IsPending accepts. Break duration is resume minus pause, floored at 0, and is 0
        // unless both are set. Trial and Break are Ready only when the recorded video file exists
        // on disk. At most 40 editorial requests and 20 delivery requests are included, newest
        // update first, and markers are sorted by timeline time.
        return new
        {
            doc.ProjectName,
            doc.ReviewMode,            doc.ExpiresUtc,
            doc.Markers.Count,
            PendingCount = doc.Markers.Count(IsPending),
            Timeline = timelineRows.Select(x => new
            {
                SegmentId = x.SegmentId,
                Name = x.Name,
                Type = x.Type,
                Start = x.Start,
                End = x.End,
                SourceId = x.SourceId,
                SourceStart = x.SourceStart,
                Speed = x.Speed,
                DoNotChange = x.DoNotChange,
                SourceUrl = x.SourceUrl,
                OriginalSourceId = x.OriginalSourceId,
                OriginalSourceStart = x.OriginalSourceStart,
                BrowseSourceId = x.BrowseSourceId,
                BrowseSourceStart = x.BrowseSourceStart,
                BrowseAvailable = x.BrowseAvailable,
                Panels = x.Panels.Select(p => new
                {
                    p.Index,
                    p.Label,
                    p.SourceId,
                    p.SourceStart,
                    p.SourceDuration,
                    p.Speed,
                    p.SourceUrl,
                    p.OriginalSourceId,
                    p.OriginalSourceStart,
                    p.BrowseSourceId,
                    p.BrowseSourceStart,
                    p.BrowseAvailable,
                    p.HighlightStart,
                    p.HighlightEnd
                })
            }),
            Trial = new
            {
                Ready = !string.IsNullOrWhiteSpace(doc.TrialVideoFile) && File.Exists(doc.TrialVideoFile),
                MarkerId = doc.TrialMarkerId,
                CandidateId = doc.TrialCandidateId,
                Label = doc.TrialLabel
            },
            Break = new
            {
                Status = doc.NarrationBreakStatus,
                PauseSeconds = doc.NarrationBreakPauseSeconds,
                ResumeSeconds = doc.NarrationBreakResumeSeconds,
                SegmentId = doc.NarrationBreakSegmentId,
                Ready = !string.IsNullOrWhiteSpace(doc.NarrationBreakTrialVideoFile) && File.Exists(doc.NarrationBreakTrialVideoFile),
                DurationSeconds = doc.NarrationBreakPauseSeconds.HasValue && doc.NarrationBreakResumeSeconds.HasValue ? Math.Max(0, doc.NarrationBreakResumeSeconds.Value - doc.NarrationBreakPauseSeconds.Value) : 0.0
            },
            EditorialRequests = ChatGptEditorialRequestService.List(doc.ProjectFile, includeCompleted: true)
                .OrderByDescending(x => x.UpdatedUtc)
                .Take(40)
                .Select(x => new
                {
                    x.Id,
                    x.Priority,
                    x.Status,
                    x.Phase,
                    x.Instruction,
                    x.TimelineSeconds,
                    x.SegmentId,
                    x.SegmentName,
                    x.PreviousSegmentId,
                    x.NextSegmentId,
                    x.PanelIndex,
                    x.PanelLabel,
                    x.NarrationContext,
                    x.RequestedUtc,
                    x.UpdatedUtc,
                    x.Message
                }),
            NarrationDeliveryRequests = doc.NarrationDeliveryRequests.OrderByDescending(x => x.UpdatedUtc).Take(20).Select(x => new
            {
                requestId = x.RequestId,
                selectionText = x.SelectionText,
                startSeconds = x.StartSeconds,
                endSeconds = x.EndSeconds,
                previousText = x.PreviousText,
                nextText = x.NextText,
                nearEnd = x.NearEnd,
                round = x.Round,
                feedback = x.Feedback,
                status = x.Status,
                message = x.Message,
                createdUtc = x.CreatedUtc,
                updatedUtc = x.UpdatedUtc,
                candidates = x.Candidates.Select(c => new
                {
                    takeId = c.TakeId,
                    label = c.Label,
                    provider = c.Provider,
                    model = c.Model,
                    tone = c.Tone,
                    intensity = c.Intensity,
                    direction = c.Direction,
                    emphasis = c.Emphasis,
                    decision = c.Decision,
                    createdUtc = c.CreatedUtc
                })
            }),
            Markers = doc.Markers.OrderBy(x => x.TimelineSeconds).Select(m => new
            {
                m.MarkerId,
                m.TimelineSeconds,
                m.SegmentId,
                m.SegmentName,
                m.PanelIndex,
                m.PanelLabel,
                m.Note,
                m.TargetKind,
                m.ParentSegmentDurationSeconds,
                m.ReplacementDurationSeconds,
                m.PlaybackSpeed,
                m.RequiredSourceDurationSeconds,
                m.CurrentSourceId,
                m.CurrentSourceStartSeconds,
                m.Status,
                m.ApprovedCandidateId,
                m.SearchState,
                m.SearchTargetCount,
                m.SearchReadyCount,
                m.SearchEtaSeconds,
                m.SearchMessage,
                m.SearchStartedUtc,
                m.SearchUpdatedUtc,
                Candidates = m.Candidates.Select(c =>
                {
                    // A candidate's URL comes from its stored remote URL first. Failing that, it
                    // comes from ResolveReviewSourceLink when the project loaded, and last from
                    // the source map. A missing result ends as an empty string.
                    string remote = c.RemoteSourceUrl;
                    double browseStart = Math.Max(0, c.SourceStartSeconds);
                    if (string.IsNullOrWhiteSpace(remote) && browserWorkspace is not null && browserProject is not null)
                    {
                        // When the link is resolved here, the browse start becomes the resolved
                        // original source start, floored at 0, instead of the candidate's own
                        // start.
                        var info = ResolveReviewSourceLink(browserWorkspace, browserProject, c.SourceId, c.SourceStartSeconds);
                        remote = info.SourceUrl;
                        browseStart = Math.Max(0, info.OriginalSourceStart);
                    }
                    // This fallback also covers a resolved link that came back without a URL.
                    if (string.IsNullOrWhiteSpace(remote)) remote = sourceUrls.GetValueOrDefault(c.SourceId, "");
                    return new
                    {
                        c.CandidateId,
                        c.OptionNumber,
                        c.SourceId,
                        c.SourceTimeSeconds,
                        c.SourceStartSeconds,
                        c.SourceDurationSeconds,
                        c.DurationSeconds,
                        c.PlaybackSpeed,
                        c.Label,
                        c.Note,
                        c.RemoteSourceUrl,
                        SourceUrl = remote,
                        BrowseStartSeconds = browseStart,
                        c.BrowseSourceStartSeconds,
                        c.BrowseSourceDurationSeconds,
                        c.BrowseGeneratedUtc,
                        c.Decision
                    };
                })
            })
        };
    }
}
