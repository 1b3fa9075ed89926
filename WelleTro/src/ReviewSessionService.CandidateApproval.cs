/*
 * Swaps in a reviewer's chosen alternatives and narration takes for a render-ready project and
 * records the results on a review session document. A candidate option is first rendered as a
 * full-timeline trial from a freshly loaded project, and that copy is never saved. Approving it
 * writes to the live project file and builds the trial again on the way. The live project file is
 * written the same way in each case: take a timestamped backup, save to a staged file in the work
 * directory, reload it to check it, then move it over the project file. Applying a narration take
 * replaces a timeline range and shifts later segments, markers and requests by the take's duration
 * change. After that it renders the review video again. Narration-break helpers mark a pause point
 * on the document and can insert a source-audio hold into a single video segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelleTro;

public static partial class ReviewSessionService
{
    /// <summary>
    /// Looks up the marker and candidate by case-insensitive id, loads the project from disk and
    /// points the marked segment or panel at the candidate's source. It then renders a
    /// full-timeline review video. The edited project is only rendered, never saved. The trial
    /// video and label are stored on the document.
    /// </summary>
    public static async Task<ReviewTrialResult> BuildCandidateTrialAsync(
        ReviewSessionDocument doc,
        string markerId,
        string candidateId,
        CancellationToken ct)
    {
        // A missing marker or candidate raises KeyNotFoundException, so callers can tell an
        // unknown id apart from a project that is no longer in a usable state.
        var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
                     ?? throw new KeyNotFoundException("Review marker '" + markerId + "' was not found.");
        var candidate = marker.Candidates.FirstOrDefault(x => string.Equals(x.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase))
                        ?? throw new KeyNotFoundException("Review candidate '" + candidateId + "' was not found.");

        var workspace = new Workspace(doc.ProjectFile);
        var loaded = ProjectDocument.Load(workspace.ProjectFile);
        // Only a render-ready recipe carries the timeline and sources edited below. Any other kind
        // is rejected before anything changes.
        if (loaded.Kind != ProjectRecipeKind.RenderReady || loaded.RenderProject is null)
            throw new InvalidOperationException("Candidate trial requires a render-ready project.");
        var project = loaded.RenderProject;

        // A candidate counts as online when it has a non-blank RemoteSourceUrl. Such candidates
        // may point at a source the project does not contain, and can only be tried through their
        // downloaded preview file.
        bool remote = !string.IsNullOrWhiteSpace(candidate.RemoteSourceUrl);
        string candidateSourceId = candidate.SourceId;
        double candidateSourceStart = candidate.SourceStartSeconds;
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, candidate.SourceId, StringComparison.OrdinalIgnoreCase));
        // A local candidate whose source id is gone is an error. An online one falls back to a
        // proxy source built from its preview file.
        if (source is null)
        {
            if (!remote)
                throw new InvalidOperationException("Candidate source '" + candidate.SourceId + "' no longer exists in the project.");
            if (string.IsNullOrWhiteSpace(candidate.PreviewFile) || !File.Exists(candidate.PreviewFile))
                throw new InvalidOperationException("The online candidate preview is no longer available. Request fresh alternatives.");
            // The proxy gets its own suffixed id and is played from its start, so the candidate's
            // own SourceStartSeconds is not used for it.
            candidateSourceId = candidate.SourceId + "__review_preview";
            candidateSourceStart = 0d;
            project.Sources.Add(new FcSource
            {
                Id = candidateSourceId,
                Title = string.IsNullOrWhiteSpace(candidate.RemoteSourceTitle) ? candidate.Label : candidate.RemoteSourceTitle,
                LocalFile = Path.GetRelativePath(workspace.Root, candidate.PreviewFile).Replace('\\', '/'),
                PreferredHeight = 480,
                MinHeight = 0,
                AllowBelowMinimum = true,
                Notes = "Temporary Review-only online candidate proxy; never saved into the project.",
            });
            // The proxy's MinHeight is 0 and it allows falling below the minimum. Lowering the
            // project-wide minimum to zero as well lets the 480-line preview through the quality
            // rules for this in-memory trial.
            project.QualityRules.MinimumSourceHeight = 0;
        }

        var segment = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, marker.SegmentId, StringComparison.OrdinalIgnoreCase))
                      ?? throw new KeyNotFoundException("Timeline segment '" + marker.SegmentId + "' was not found.");
        double appliedSpeed = remote
            ? 1d
            : candidate.PlaybackSpeed > 0d ? candidate.PlaybackSpeed : 1d;
        // Default replacement length is the whole segment. The 0.001 floor keeps later divisions
        // and multiplications away from zero or negative spans.
        double replacementDuration = Math.Max(0.001, segment.Duration);
        if (marker.PanelIndex is int panelIndex)
        {
            FcPanelSource? panel;
            if (!segment.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) || segment.PanelLayout is null)
                throw new InvalidOperationException($"Marker '{marker.MarkerId}' targets a panel, but '{segment.Id}' is no longer a panel segment.");
            // PanelIndex is 1-based. Panel 1 is Panels[0], and an index of 0 or past the count is
            // rejected.
            int panelOffset = panelIndex - 1;
            if (panelOffset < 0 || panelOffset >= segment.PanelLayout.Panels.Count)
                throw new InvalidOperationException($"Panel {marker.PanelIndex} no longer exists in '{segment.Id}'.");
            panel = segment.PanelLayout.Panels[panelOffset];
            // Speed priority for panels: online candidates are always played at 1. Otherwise the
            // candidate's positive speed wins, then the panel's current positive speed, then 1.
            appliedSpeed = remote
                ? 1d
                : candidate.PlaybackSpeed > 0d ? candidate.PlaybackSpeed
                : panel.Speed > 0d ? panel.Speed
                : 1d;
            // With a highlight start, the replacement covers the rest of the segment from that
            // point. For example, a duration of 6 and HighlightStart 2 give 4. Without one, the
            // panel's source span divided by speed is capped at the segment length. For example,
            // SourceDuration 3 at speed 1.5 gives 2.
            replacementDuration = panel.HighlightStart.HasValue
                ? Math.Max(0.001, segment.Duration - Math.Clamp(panel.HighlightStart.Value, 0d, segment.Duration))
                : Math.Max(0.001, Math.Min(segment.Duration, (panel.SourceDuration ?? segment.Duration * appliedSpeed) / appliedSpeed));
            panel.SourceId = candidateSourceId;
            panel.SourceStart = candidateSourceStart;
            // Preserve the rendered replacement duration by regenerating the source span for the selected alternative's speed.
            panel.SourceDuration = replacementDuration * appliedSpeed;
            panel.Speed = appliedSpeed;
            // Clears the lock and verification fields on the edited panel, as the whole-segment
            // branch does for the segment.
            panel.EvidenceLock = null;
            panel.ActionLock = null;
            panel.SyncLock = null;
            panel.RenderedVerification = null;
        }
        else
        {
            // Without a panel index, only plain video segments can be retargeted. Panel montages
            // must be reviewed one panel at a time.
            if (!segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Whole-segment candidate trial currently supports video segments. Select a specific panel when reviewing a panel montage.");
            // Same speed priority as the panel branch, falling back to the segment's own speed.
            appliedSpeed = remote
                ? 1d
                : candidate.PlaybackSpeed > 0d ? candidate.PlaybackSpeed
                : segment.Speed > 0d ? segment.Speed : 1d;
            replacementDuration = Math.Max(0.001, segment.Duration);
            segment.SourceId = candidateSourceId;
            segment.SourceStart = candidateSourceStart;
            segment.Speed = appliedSpeed;
            segment.SourceChoiceRank = null;
            segment.EvidenceLock = null;
            segment.ActionLock = null;
            segment.SyncLock = null;
            segment.RenderedVerification = null;
            segment.EditorialAutoMatch = null;
        }

        // Announces the trial build before the render starts, naming the option number, the
        // segment and the panel when one is targeted.
        McpActivityRelay.Publish(
            "[Review] Building temporary composite preview for option " + candidate.OptionNumber + " in " + segment.Id + (marker.PanelIndex is null ? "" : " panel " + marker.PanelIndex) + ".",
            "mcp.activity",
            workspace.ProjectFile);

        // Renders the whole timeline from the edited in-memory project, so the review video shows
        // the candidate in context. The cancellation token is passed through to the render.
        var result = await new RendererService(
                workspace,
                new ToolLocator(),
                McpBridgeRuntime.Log)
            .BuildTimelineReviewAsync(project, workspace.LoadState(), ct)
            .ConfigureAwait(false);

        // These trial fields tie the rendered file to the marker and candidate it shows.
        // ApplyApprovedCandidateAsync clears them once it changes the project.
        doc.TrialVideoFile = result.OutputFile;
        doc.TrialMarkerId = marker.MarkerId;
        doc.TrialCandidateId = candidate.CandidateId;
        doc.TrialLabel = "Option " + candidate.OptionNumber + " — " + candidate.Label;
        PersistByToken(doc);

        return new ReviewTrialResult
        {
            Ready = true,
            MarkerId = marker.MarkerId,
            CandidateId = candidate.CandidateId,
            SegmentId = segment.Id,
            PanelIndex = marker.PanelIndex,
            SegmentStartSeconds = segment.TimelineStart,
            ReplacementDurationSeconds = replacementDuration,
            TrialVideoFile = result.OutputFile,
            Label = doc.TrialLabel,
            Message = "Temporary full-timeline preview ready with " + doc.TrialLabel + "; narration/audio/subtitles are unchanged and the project was not saved.",
        };
    }

    /// <summary>
    /// Decides whether the candidate points at the footage already in use. An exact id match with
    /// starts within 0.02 s counts as the same, e.g. 10.00 and 10.015. Otherwise both points are
    /// resolved to their original source and compared with a looser 0.05 s tolerance.
    /// </summary>
    private static bool SameReviewSourceSelection(
        FcProject project,
        string currentSourceId,
        double currentSourceStart,
        string candidateSourceId,
        double candidateSourceStart)
    {
        // A blank id on either side can never match, so such a selection is always treated as a
        // change.
        if (string.IsNullOrWhiteSpace(currentSourceId) || string.IsNullOrWhiteSpace(candidateSourceId)) return false;
        if (string.Equals(currentSourceId, candidateSourceId, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(currentSourceStart - candidateSourceStart) <= 0.02d)
            return true;
        // Any failure while resolving either point is treated as "different", which sends the
        // caller to the replace path instead of aborting the approval.
        try
        {
            var current = SourceTimeService.ResolveOriginalPoint(project, currentSourceId, currentSourceStart);
            var candidate = SourceTimeService.ResolveOriginalPoint(project, candidateSourceId, candidateSourceStart);
            return string.Equals(current.OriginalSourceId, candidate.OriginalSourceId, StringComparison.OrdinalIgnoreCase)
                   && Math.Abs(current.OriginalTime - candidate.OriginalTime) <= 0.05d;
        }
        catch { return false; }
    }

    /// <summary>
    /// Renders the candidate trial first, then reloads the project from disk and compares the
    /// candidate with the current source and speed. The result is "keep_current",
    /// "matched_speed_updated" or "approved". Only the last two write the project, after a backup.
    /// </summary>
    public static async Task<ReviewApplyResult> ApplyApprovedCandidateAsync(
        ReviewSessionDocument doc,
        string markerId,
        string candidateId,
        CancellationToken ct)
    {
        // The trial render runs before any check below. A candidate that later fails those checks
        // still leaves its trial video recorded on the document.
        var trial = await BuildCandidateTrialAsync(doc, markerId, candidateId, ct).ConfigureAwait(false);
        // First() is used because the trial call above has already confirmed both ids exist on
        // this document.
        var marker = doc.Markers.First(x => string.Equals(x.MarkerId, trial.MarkerId, StringComparison.OrdinalIgnoreCase));
        var candidate = marker.Candidates.First(x => string.Equals(x.CandidateId, trial.CandidateId, StringComparison.OrdinalIgnoreCase));
        var workspace = new Workspace(doc.ProjectFile);
        // Reloads the project instead of reusing the trial's edits, so the proxy source and the
        // lowered quality minimum from the trial are not written back.
        var loaded = ProjectDocument.Load(workspace.ProjectFile);
        if (loaded.Kind != ProjectRecipeKind.RenderReady || loaded.RenderProject is null)
            throw new InvalidOperationException("Candidate approval requires a render-ready project.");
        var project = loaded.RenderProject;
        var segment = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, marker.SegmentId, StringComparison.OrdinalIgnoreCase))
                      ?? throw new KeyNotFoundException("Timeline segment '" + marker.SegmentId + "' was not found.");
        // Online candidates whose source is only available as a review proxy stop here. They can
        // be previewed but not applied.
        if (!project.Sources.Any(x => string.Equals(x.Id, candidate.SourceId, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Candidate source '" + candidate.SourceId + "' is not part of the project, so this option can only be previewed.");
        string decision;
        if (marker.PanelIndex is int panelIndex)
        {
            if (!segment.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) || segment.PanelLayout is null
                || panelIndex < 1 || panelIndex > segment.PanelLayout.Panels.Count)
                throw new InvalidOperationException($"Panel {panelIndex} no longer exists in '{segment.Id}'.");
            FcPanelSource panel = segment.PanelLayout.Panels[panelIndex - 1];
            bool source = SameReviewSourceSelection(project, panel.SourceId, panel.SourceStart, candidate.SourceId, candidate.SourceStartSeconds);
            // Unlike the trial, online candidates are not forced to speed 1 here. The candidate's
            // positive speed wins, then the panel's, then 1.
            double speed = candidate.PlaybackSpeed > 0d ? candidate.PlaybackSpeed : panel.Speed > 0d ? panel.Speed : 1d;
            const double speedEpsilon = 0.0001d;
            bool speedChanged = Math.Abs(panel.Speed - speed) > speedEpsilon;
            // A highlight counts as changed only when the marker has a replacement length, the
            // panel has a highlight after 0.02 s, and that highlight is more than 0.02 s away from
            // duration minus replacement. For example, duration 6, replacement 4 and
            // HighlightStart 2 give no change.
            bool highlightChanged = marker.ReplacementDurationSeconds > 0d && panel.HighlightStart is > 0.02d
                && Math.Abs(panel.HighlightStart.Value - (segment.Duration - marker.ReplacementDurationSeconds)) > 0.02d;
            // Same footage at the same speed needs no edit. The same footage at a new speed only
            // gets a speed update, and only if the highlight still lines up. Anything else
            // replaces the source.
            if (source && !speedChanged) decision = "keep_current";
            else if (speedChanged && source && !highlightChanged)
            {
                panel.Speed = speed;
                // Keeps the rendered length equal to the marker's replacement length by scaling
                // the source span by the new speed. For example, 4 s at speed 1.5 needs 6 s of
                // source.
                panel.SourceDuration = marker.ReplacementDurationSeconds > 0d ? marker.ReplacementDurationSeconds * speed : panel.SourceDuration;
                panel.EvidenceLock = null;
                panel.ActionLock = null;
                panel.SyncLock = null;
                panel.RenderedVerification = null;
                decision = "matched_speed_updated";
            }
            else
            {
                panel.SourceId = candidate.SourceId;
                panel.SourceStart = candidate.SourceStartSeconds;
                // Falls back to the whole segment length when the marker has no positive
                // replacement length.
                panel.SourceDuration = (marker.ReplacementDurationSeconds > 0d ? marker.ReplacementDurationSeconds : segment.Duration) * speed;
                panel.Speed = speed;
                panel.EvidenceLock = null;
                panel.ActionLock = null;
                panel.SyncLock = null;
                panel.RenderedVerification = null;
                decision = "approved";
            }
        }
        else
        {
            // Whole-segment path: there is no highlight check, and the speed-only update also
            // clears the editorial auto-match.
            bool source = SameReviewSourceSelection(project, segment.SourceId, segment.SourceStart, candidate.SourceId, candidate.SourceStartSeconds);
            double speed = candidate.PlaybackSpeed > 0d ? candidate.PlaybackSpeed : segment.Speed > 0d ? segment.Speed : 1d;
            const double speedEpsilon = 0.0001d;
            bool speedChanged = Math.Abs(segment.Speed - speed) > speedEpsilon;
            if (source && !speedChanged) decision = "keep_current";
            else if (speedChanged && source)
            {
                segment.Speed = speed;
                segment.EvidenceLock = null;
                segment.ActionLock = null;
                segment.SyncLock = null;
                segment.RenderedVerification = null;
                segment.EditorialAutoMatch = null;
                decision = "matched_speed_updated";
            }
            else
            {
                segment.SourceId = candidate.SourceId;
                segment.SourceStart = candidate.SourceStartSeconds;
                segment.Speed = speed;
                segment.SourceChoiceRank = null;
                segment.EvidenceLock = null;
                segment.ActionLock = null;
                segment.SyncLock = null;
                segment.RenderedVerification = null;
                segment.EditorialAutoMatch = null;
                decision = "approved";
            }
        }

        string? backupFile = null;
        // The disk, subtitle and placement-state updates in this block are skipped when the
        // current media already matches.
        if (decision != "keep_current")
        {
            // Subtitles are materialized from the edited project before it is saved. The returned
            // path is stored on the document below.
            string subtitleFile = new SubtitleEditService(workspace, McpBridgeRuntime.Log).Materialize(project, true);
            Directory.CreateDirectory(workspace.BackupsDir);
            string fileName = Path.GetFileNameWithoutExtension(workspace.ProjectFile);
            // The backup name carries a millisecond timestamp, so repeated approvals in the same
            // second still get separate backups.
            backupFile = Path.Combine(workspace.BackupsDir,
                $"{fileName}_before_review_apply_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ProjectFileTypes.BackupProjectExtension(workspace.ProjectFile)}");
            File.Copy(workspace.ProjectFile, backupFile, overwrite: true);
            Directory.CreateDirectory(workspace.WorkDir);
            string stagedProject = Path.Combine(workspace.WorkDir,
                $"review_apply_{Guid.NewGuid():N}{ProjectFileTypes.ProjectExtension}");
            // The project is saved to a staged file and reloaded to check it before it replaces
            // the live file. A save or load failure leaves the live project untouched. After a
            // successful move the staged path no longer exists.
            try
            {
                FcJson.Save(stagedProject, project);
                ProjectDocument.Load(stagedProject);
                File.Move(stagedProject, workspace.ProjectFile, overwrite: true);
            }
            finally
            {
                TryDeleteFile(stagedProject);
            }
            // Every marker's placement state is reset first, then only markers on the edited
            // segment are flagged as needing a re-render.
            foreach (var item in doc.Markers)
                item.PlacementState = "";
            string speedNote = decision == "matched_speed_updated" ? " with matched playback-speed visual re-render" : "";
            foreach (var item in doc.Markers.Where(x => string.Equals(x.SegmentId, marker.SegmentId, StringComparison.OrdinalIgnoreCase)))
            {
                item.PlacementState = "needs_re_render";
                item.PlacementMessage = $"Approved option {candidate.OptionNumber} was applied{speedNote}; re-render this video/master before export.";
            }
            doc.SubtitleFile = subtitleFile ?? "";
            // The timeline rows are rebuilt from the saved project. The trial fields are cleared
            // because the trial no longer differs from the live project.
            doc.Timeline = BuildReviewTimelineRows(workspace, project);
            doc.TrialVideoFile = "";
            doc.TrialMarkerId = "";
            doc.TrialCandidateId = "";
            doc.TrialLabel = "";
        }

        // Only one candidate per marker keeps a decision. Any earlier decision on the others is
        // blanked, including "keep_current".
        foreach (var otherCandidate in marker.Candidates.Where(x => !string.Equals(x.CandidateId, candidate.CandidateId, StringComparison.OrdinalIgnoreCase)))
            otherCandidate.Decision = "";
        candidate.Decision = decision;
        PersistByToken(doc);
        McpActivityRelay.Publish((decision == "approved" ? "[Review] Applied approved option " : decision == "matched_speed_updated" ? "[Review] Updated speed from selected option " : "[Review] Kept current media for candidate ") + candidate.OptionNumber + " in " + marker.SegmentId + ".", "mcp.activity", workspace.ProjectFile);
        return new ReviewApplyResult
        {
            Applied = true,
            MarkerId = marker.MarkerId,
            CandidateId = candidate.CandidateId,
            Decision = decision,
            SegmentId = marker.SegmentId,
            BackupFile = backupFile ?? "",
            Message = decision == "approved"
                ? "Approved option was applied to the live project. Re-render the affected video/master before export."
                : decision == "matched_speed_updated"
                    ? "Selected option matched the current media; its playback speed was updated to match. Re-render the affected video/master before export."
                    : "The current media already matches this selection; no project changes were needed.",
        };
    }

    /// <summary>
    /// Replaces a narration range with a generated take, then grows or shrinks the segment that
    /// holds the range end by the take's duration change. Everything after it is shifted by the
    /// same amount. The project is saved, and the review video is rendered again.
    /// </summary>
    public static async Task<ReviewNarrationApplyResult> ApplyNarrationDeliveryTakeAsync(
        ReviewSessionDocument doc,
        string requestId,
        string takeId,
        CancellationToken ct)
    {
        var request = doc.NarrationDeliveryRequests.FirstOrDefault(x => string.Equals(x.RequestId, requestId, StringComparison.OrdinalIgnoreCase))
                      ?? throw new KeyNotFoundException("Narration delivery request '" + requestId + "' was not found.");
        var candidate = request.Candidates.FirstOrDefault(x => string.Equals(x.TakeId, takeId, StringComparison.OrdinalIgnoreCase))
                        ?? throw new KeyNotFoundException($"Narration take '{takeId}' is not part of request '{requestId}'.");
        // An empty or inverted range has no length to replace, so it is rejected before anything
        // is loaded.
        if (request.EndSeconds <= request.StartSeconds)
            throw new InvalidOperationException("The narration request no longer has a valid timeline range.");

        var workspace = new Workspace(doc.ProjectFile);
        var loaded = ProjectDocument.Load(workspace.ProjectFile);
        if (loaded.Kind != ProjectRecipeKind.RenderReady || loaded.RenderProject is null)
            throw new InvalidOperationException("Narration delivery application requires a render-ready project.");
        var project = loaded.RenderProject;
        // The take must exist both on the request and in the workspace's take list. It needs an
        // audio file and a subtitle timing file on disk.
        var selected = NarrationTakeService.Load(workspace).FirstOrDefault(x => string.Equals(x.Id, takeId, StringComparison.OrdinalIgnoreCase))
                       ?? throw new KeyNotFoundException("Narration take '" + takeId + "' was not found.");
        string audioPath = NarrationTakeService.ResolveAudio(workspace, selected);
        if (!File.Exists(audioPath)) throw new FileNotFoundException("Narration take audio is missing.", audioPath);
        string resolvedSubtitle = string.IsNullOrWhiteSpace(selected.SubtitleFile)
            ? null!
            : NarrationTakeService.ResolvePath(workspace, selected.SubtitleFile);
        if (string.IsNullOrWhiteSpace(resolvedSubtitle) || !File.Exists(resolvedSubtitle))
            throw new FileNotFoundException("Narration take subtitle timing is missing.", resolvedSubtitle);

        // The edit replaces exactly the old range at speed 1. Its own timeline delta is left at 0,
        // and the ripple below is applied directly to the timeline instead.
        double oldDuration = request.EndSeconds - request.StartSeconds;
        var edit = new FcNarrationEdit
        {
            Id = "review_narration_" + Guid.NewGuid().ToString("N")[..12],
            Type = "replace_range",
            StartSeconds = request.StartSeconds,
            Duration = oldDuration,
            Speed = 1d,
            Asset = Path.GetRelativePath(workspace.Root, audioPath).Replace('\\', '/'),
            SubtitleAsset = Path.GetRelativePath(workspace.Root, resolvedSubtitle).Replace('\\', '/'),
            TimelineDeltaSeconds = 0d,
            Notes = "Applied from Browser Review narration request " + requestId + ".",
        };
        var editService = new NarrationEditService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        // The estimated delta is the signed change in seconds this edit makes to the narration
        // range. Changes beyond ±12 s are refused.
        double delta = await editService.EstimateDeltaAsync(edit, ct).ConfigureAwait(false);
        if (Math.Abs(delta) > 12d)
            throw new InvalidOperationException($"The generated take changes this narration range by {delta:0.###}s. Browser Review auto-ripple is limited to 12 seconds; use ChatGPT/manual editing for a larger structural change.");

        double oldEnd = request.EndSeconds;
        // The carrier is the segment whose span includes the old narration end, preferring the one
        // that ends closest to it. With segments [10,20) and [20,30) and an end at 20, the first
        // one is chosen. Only if none covers the end is the first segment starting at or before it
        // and running past it used.
        var carrierCandidate = project.Timeline
            .Where(x => x.TimelineStart < oldEnd - 0.0005d && x.TimelineStart + x.Duration >= oldEnd - 0.0005d)
            .OrderBy(x => Math.Abs(x.TimelineStart + x.Duration - oldEnd))
            .FirstOrDefault()
            ?? project.Timeline.Where(x => x.TimelineStart <= oldEnd + 0.0005d && x.TimelineStart + x.Duration > oldEnd + 0.0005d)
                .OrderBy(x => x.TimelineStart).FirstOrDefault()
            ?? throw new InvalidOperationException("Could not map the narration end to a timeline segment for ripple alignment.");
        var carrier = carrierCandidate;
        double oldCarrierDuration = carrier.Duration;
        double oldCarrierEnd = carrier.TimelineStart + carrier.Duration;
        double newDuration = carrier.Duration + delta;
        // The carrier must stay at least 0.25 s long after the delta, which limits how much
        // shortening is allowed.
        if (newDuration < 0.25d)
            throw new InvalidOperationException("The replacement narration is too short to keep the containing video segment valid.");

        // Only a lengthened video carrier with a source can run out of footage. Available length
        // comes from the source's original range, else its derived range, else 0, which skips the
        // check.
        if (delta > 0.0005d && carrier.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(carrier.SourceId))
        {
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, carrier.SourceId, StringComparison.OrdinalIgnoreCase));
            double available = source?.OriginalRangeStart is not null && source.OriginalRangeEnd is not null
                ? Math.Max(0d, source.OriginalRangeEnd.Value - source.OriginalRangeStart.Value)
                : source?.DerivedRangeStart is not null && source.DerivedRangeEnd is not null
                    ? Math.Max(0d, source.DerivedRangeEnd.Value - source.DerivedRangeStart.Value)
                    : 0d;
            // Footage used is duration × speed with speed floored at 0.01. The end point this
            // reaches is compared with the available length plus 0.02 s.
            double endSource = carrier.SourceStart + (newDuration * Math.Max(0.01d, carrier.Speed));
            if (available > 0.01d && endSource > available + 0.02d)
            {
                // Slows the carrier so it uses the same amount of footage over the longer time.
                // For example, 8 s at speed 1 stretched to 10 s gives 0.8, a 20% change that is
                // allowed. Stretched to 11 s it gives about 0.727, above 25%, so it is refused.
                double adjustedSpeed = oldCarrierDuration * Math.Max(0.01d, carrier.Speed) / newDuration;
                if (Math.Abs(adjustedSpeed - carrier.Speed) / Math.Max(0.01d, carrier.Speed) > 0.25d)
                    throw new InvalidOperationException("The replacement narration needs more source footage than this segment has available. Pick a closer-duration take or use ChatGPT to choose/extend footage.");
                carrier.Speed = adjustedSpeed;
            }
        }

        carrier.Duration = newDuration;
        // Items starting at or after the carrier's old end move by the delta and are clamped at 0.
        // The carrier itself is excluded because its own length already absorbed the change.
        foreach (var later in project.Timeline.Where(x => !ReferenceEquals(x, carrier) && x.TimelineStart >= oldCarrierEnd - 0.0005d))
            later.TimelineStart = Math.Max(0, later.TimelineStart + delta);
        foreach (var section in project.SourceAudioSections.Where(x => x.TimelineStart >= oldCarrierEnd - 0.0005d))
            section.TimelineStart = Math.Max(0, section.TimelineStart + delta);

        project.NarrationEdits.Add(edit);
        // Subtitles are materialized after the edit is added, so the returned file reflects the
        // new take.
        string effectiveSubtitle = new SubtitleEditService(workspace, McpBridgeRuntime.Log).Materialize(project);
        Directory.CreateDirectory(workspace.BackupsDir);
        Directory.CreateDirectory(workspace.WorkDir);
        string fileName = Path.GetFileNameWithoutExtension(workspace.ProjectFile);
        string backup = Path.Combine(workspace.BackupsDir, $"{fileName}_before_review_narration_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ProjectFileTypes.BackupProjectExtension(workspace.ProjectFile)}");
        File.Copy(workspace.ProjectFile, backup, overwrite: true);
        // Same backup, staged save, reload and move sequence as candidate approval. Here a failed
        // cleanup of the staged file is ignored so that it cannot hide the original error.
        string stagedProject = Path.Combine(workspace.WorkDir, $"review_narration_{Guid.NewGuid():N}.ftproject");
        try
        {
            FcJson.Save(stagedProject, project);
            ProjectDocument.Load(stagedProject);
            File.Move(stagedProject, workspace.ProjectFile, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(stagedProject))
                    File.Delete(stagedProject);
            }
            catch { }
        }

        // The take is marked approved in the workspace, and any other take on this request that
        // was approved loses that decision.
        NarrationTakeService.SetApproved(workspace, takeId, true);
        candidate.Decision = "approved";
        foreach (var other in request.Candidates.Where(x => !string.Equals(x.TakeId, takeId, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Decision, "approved", StringComparison.OrdinalIgnoreCase)))
            other.Decision = "";
        request.Status = "applied";
        request.Message = $"Applied to the live project and rippled video timing by {delta:+0.###;-0.###;0}s.";
        request.UpdatedUtc = DateTime.UtcNow;
        // Markers and other requests after the old carrier end shift by the same delta. An end is
        // never moved before its start.
        foreach (var marker in doc.Markers.Where(x => x.TimelineSeconds >= oldCarrierEnd - 0.0005d))
            marker.TimelineSeconds = Math.Max(0, marker.TimelineSeconds + delta);
        foreach (var other in doc.NarrationDeliveryRequests.Where(x => !ReferenceEquals(x, request) && x.StartSeconds >= oldCarrierEnd - 0.0005d))
        {
            other.StartSeconds = Math.Max(0, other.StartSeconds + delta);
            other.EndSeconds = Math.Max(other.StartSeconds, other.EndSeconds + delta);
        }
        BridgeSharedState.NotifyProjectContentChanged(workspace.ProjectFile);
        McpBridgeRuntime.SetCurrentProject(workspace.ProjectFile);
        // The project is already saved at this point, so a cancelled or failed render does not
        // undo it. The review document is persisted before the render and again after it.
        PersistByToken(doc);
        var build = await new RendererService(workspace, new ToolLocator(), McpBridgeRuntime.Log)
            .BuildTimelineReviewAsync(project, workspace.LoadState(), ct)
            .ConfigureAwait(false);
        doc.VideoFile = build.OutputFile;
        doc.SubtitleFile = effectiveSubtitle ?? "";
        doc.Timeline = BuildReviewTimelineRows(workspace, project);
        doc.TrialVideoFile = "";
        doc.TrialMarkerId = "";
        doc.TrialCandidateId = "";
        doc.TrialLabel = "";
        // HLS output is rebuilt only when the document was already using HLS or a public base URL.
        if (!string.IsNullOrWhiteSpace(doc.HlsDirectory) || !string.IsNullOrWhiteSpace(doc.PublicBaseUrl))
            doc.HlsDirectory = await EnsureReviewHlsAsync(workspace, doc.VideoFile, ct).ConfigureAwait(false);
        PersistByToken(doc);
        McpActivityRelay.Publish($"[Review] Applied narration take {takeId} to {carrier.Id}; video ripple {delta:+0.###;-0.###;0}s. Backup: {Path.GetFileName(backup)}", "mcp.activity", workspace.ProjectFile);
        return new ReviewNarrationApplyResult
        {
            Applied = true,
            RequestId = requestId,
            TakeId = takeId,
            SegmentId = carrier.Id,
            DurationDeltaSeconds = delta,
            BackupFile = backup,
            ReviewVideoFile = doc.VideoFile,
            Message = request.Message,
        };
    }

    /// <summary>
    /// Inserts a hold of resume minus pause seconds into one video segment. The segment is
    /// lengthened and later material is pushed back. A source-audio section and an insert_pause
    /// edit cover the hold. Returns the segment, the hold length and the segment's old end.
    /// </summary>
    private static (FcTimelineItem Segment, double BreakDurationSeconds, double OriginalSegmentEnd) ApplyNarrationBreakToProject(
        FcProject project,
        double pauseSeconds,
        double resumeSeconds,
        string expectedSegmentId)
    {
        // Negative times are clamped to 0 before the hold length is computed. It must be between
        // 0.1 and 60 seconds.
        pauseSeconds = Math.Max(0, pauseSeconds);
        resumeSeconds = Math.Max(0, resumeSeconds);
        double pause = resumeSeconds - pauseSeconds;
        if (pause < 0.1d) throw new InvalidOperationException("Resume narration must be at least 0.1 seconds after the pause point.");
        if (pause > 60d) throw new InvalidOperationException("A narration/source-audio break is currently limited to 60 seconds.");
        // Picks the latest-starting segment that contains the pause point and ends at or after the
        // resume point. For example, segment [10,20) with pause 12 and resume 15 gives a 3 s hold,
        // and the segment becomes 13 s long.
        var segment = project.Timeline
            .OrderBy(x => x.TimelineStart)
            .LastOrDefault(x => pauseSeconds + 0.0005d >= x.TimelineStart && pauseSeconds < x.TimelineStart + x.Duration - 0.0005d
                                && resumeSeconds <= x.TimelineStart + x.Duration + 0.0005d)
            ?? throw new InvalidOperationException("Pause and resume must currently be inside the same timeline segment.");
        // When a segment id was recorded with the pause, a different segment here means the
        // timeline moved since, and the pause must be marked again.
        if (!string.IsNullOrWhiteSpace(expectedSegmentId) && !string.Equals(segment.Id, expectedSegmentId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The timeline changed after the narration pause was marked. Mark the pause point again.");
        if (!segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(segment.SourceId))
            throw new InvalidOperationException("Narration/source-audio breaks currently require a normal video segment with source footage.");

        double originalSegmentEnd = segment.TimelineStart + segment.Duration;
        // Following items are those starting after this segment's start, not its end. Source-audio
        // sections move with those items by segment id.
        var following = project.Timeline.Where(x => !ReferenceEquals(x, segment) && x.TimelineStart > segment.TimelineStart + 0.0005d).ToList();
        var followingIds = following.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in following) item.TimelineStart += pause;
        foreach (var section in project.SourceAudioSections.Where(x => followingIds.Contains(x.SegmentId))) section.TimelineStart += pause;
        // Music moves only when it starts at or after the old segment end, while narration
        // overrides move when they start at or after the pause point itself.
        foreach (var music in project.MusicSections.Where(x => x.TimelineStart >= originalSegmentEnd - 0.0005d)) music.TimelineStart += pause;
        foreach (var captionArea in project.NarrationOverrides.Where(x => x.TimelineStart >= pauseSeconds - 0.0005d))
            captionArea.TimelineStart += pause;
        segment.Duration += pause;
        project.NarrationEdits.Add(new FcNarrationEdit
        {
            Id = "review_pause_" + Guid.NewGuid().ToString("N")[..10],
            Type = "insert_pause",
            StartSeconds = pauseSeconds,
            Duration = pause,
            TimelineDeltaSeconds = pause,
            Notes = $"Review narration hold in {segment.Id}; source audio plays from {pauseSeconds:0.###}s to {resumeSeconds:0.###}s.",
        });
        project.SourceAudioSections.Add(new FcSourceAudioSection
        {
            Id = "review_source_audio_" + Guid.NewGuid().ToString("N")[..10],
            SegmentId = segment.Id,
            TimelineStart = pauseSeconds,
            Duration = pause,
            Volume = 1.0,
            Label = "Review narration break",
        });
        // Drop word timings made stale by the pause.
        project.NarrationWordTimings.Clear();
        project.NarrationWordTimingFingerprint = null;
        project.NarrationWordTimingGeneratedUtc = null;
        return (segment, pause, originalSegmentEnd);
    }

    /// <summary>
    /// Records only the pause point on the document. The project is read to validate the segment
    /// but is not changed. The resume point and any earlier break trial are cleared.
    /// </summary>
    public static ReviewNarrationBreakResult SetNarrationBreakPause(ReviewSessionDocument doc, double pauseSeconds)
    {
        var workspace = new Workspace(doc.ProjectFile);
        var loaded = ProjectDocument.Load(workspace.ProjectFile);
        if (loaded.Kind != ProjectRecipeKind.RenderReady || loaded.RenderProject is null)
            throw new InvalidOperationException("Narration breaks require a render-ready project.");
        // Same containment rule and 0.0005 s tolerance as the break itself, but without a resume
        // point to check against.
        var segment = loaded.RenderProject.Timeline.OrderBy(x => x.TimelineStart)
            .LastOrDefault(x => pauseSeconds + 0.0005d >= x.TimelineStart && pauseSeconds < x.TimelineStart + x.Duration - 0.0005d)
            ?? throw new InvalidOperationException("No timeline segment exists at this pause point.");
        if (!segment.Type.Equals("video", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(segment.SourceId))
            throw new InvalidOperationException("Narration/source-audio breaks currently require a normal video segment with source footage.");
        doc.NarrationBreakPauseSeconds = pauseSeconds;
        doc.NarrationBreakResumeSeconds = null;
        doc.NarrationBreakSegmentId = segment.Id;
        doc.NarrationBreakTrialVideoFile = "";
        doc.NarrationBreakTrialSubtitleFile = "";
        doc.NarrationBreakStatus = "pause_set";
        PersistByToken(doc);
        // Ready stays false because a pause alone cannot be applied until a resume point is
        // chosen.
        return new ReviewNarrationBreakResult
        {
            Ready = false,
            SegmentId = segment.Id,
            PauseSeconds = pauseSeconds,
            SegmentStartSeconds = segment.TimelineStart,
            Message = $"Narration pause marked at {pauseSeconds:0.###}s in {segment.Id}. Keep playing, then choose Resume narration here.",
        };
    }

}
