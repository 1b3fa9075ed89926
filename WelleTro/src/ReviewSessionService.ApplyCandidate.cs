/*
 * Applies one prepared Review alternative to a render-ready project. It finds the marker and
 * candidate in the review document and checks that the target segment or panel still matches what
 * the alternatives were prepared against. It then rewrites that timeline item or panel slot to the
 * candidate's source, start and speed. A remote candidate is registered as a project source if
 * needed, and its exact range is downloaded before the project points at it. The project file is
 * backed up, written to a temporary file, reloaded and only then moved over the original. The
 * marker records the result, the document is persisted, and the timeline review video is rebuilt;
 * a rebuild failure is reported but leaves the saved change in place.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class ReviewSessionService
{
    public static async Task<ReviewApplyResult> ApplyCandidateAsync(
        ReviewSessionDocument doc,
        string markerId,
        string candidateId,
        CancellationToken ct)
    {
        // Marker and candidate IDs are matched case-sensitively, while source and segment IDs
        // further down are matched case-insensitively; a missing marker or candidate throws
        // KeyNotFoundException before anything on disk is touched.
        var marker = doc.Markers.FirstOrDefault(x => string.Equals(
                         x.MarkerId,
                         markerId,
                         StringComparison.Ordinal)) ??
                     throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        var candidate = marker.Candidates.FirstOrDefault(x => string.Equals(
                            x.CandidateId,
                            candidateId,
                            StringComparison.Ordinal)) ??
                        throw new KeyNotFoundException($"Review candidate '{candidateId}' was not found.");

        // The project is loaded from the file named by the document, so every check below compares
        // against the saved project.
        var workspace = new Workspace(doc.ProjectFile);
        var documentModel = ProjectDocument.Load(workspace.ProjectFile);
        if (documentModel.Kind != ProjectRecipeKind.RenderReady ||
            documentModel.RenderProject is null)
            throw new InvalidOperationException(
                "Review candidate application requires a render-ready project.");
        var project = documentModel.RenderProject;
        // A candidate counts as remote only when RemoteSourceUrl has non-whitespace text; this
        // flag decides whether a missing source may be added and whether a download runs.
        var candidateIsRemote = !string.IsNullOrWhiteSpace(candidate.RemoteSourceUrl);
        if (!project.Sources.Any(source => string.Equals(
                source.Id,
                candidate.SourceId,
                StringComparison.OrdinalIgnoreCase)))
        {
            if (!candidateIsRemote)
                throw new InvalidOperationException(
                    $"Candidate source '{candidate.SourceId}' no longer exists in the project.");
            // Negative minimum heights become 0, and the preferred height is at least 1080: a rule
            // of 720 gives MinHeight 720 and PreferredHeight 1080, while a rule of 2160 gives 2160
            // for both.
            var acceptedHeight = Math.Max(0, project.QualityRules.MinimumSourceHeight);
            project.Sources.Add(new FcSource
            {
                Id = candidate.SourceId,
                Title = string.IsNullOrWhiteSpace(candidate.RemoteSourceTitle)
                    ? candidate.Label
                    : candidate.RemoteSourceTitle,
                Url = candidate.RemoteSourceUrl,
                PreferredHeight = Math.Max(1080, acceptedHeight),
                MinHeight = acceptedHeight,
                Notes = "Online-discovered Review source. Only the approved timeline range is downloaded at production quality."
            });
        }
        // This lookup runs after any remote source was added, but a throw from here on leaves that
        // addition only in the in-memory project, which is not saved on that path.
        var item = project.Timeline.FirstOrDefault(x => string.Equals(
                       x.Id,
                       marker.SegmentId,
                       StringComparison.OrdinalIgnoreCase)) ??
                   throw new KeyNotFoundException($"Timeline segment '{marker.SegmentId}' was not found.");
        if (item.DoNotChange)
            throw new InvalidOperationException(
                $"Segment '{item.Id}' is marked Don't change. Unmark it before applying an alternative.");
        // The tolerance is 20 ms: a segment that was 4.000 s when alternatives were prepared still
        // passes at 4.015 s but fails at 4.030 s.
        if (Math.Abs(item.Duration - marker.ParentSegmentDurationSeconds) > 0.020)
            throw new InvalidOperationException(
                "The Review target duration changed after these alternatives were prepared. Request fresh alternatives before applying one.");

        // Speed falls back from candidate to marker to 1.0, each used only when positive;
        // candidate 0 with marker 1.25 gives 1.25.
        var selectedSpeed = candidate.PlaybackSpeed > 0 ? candidate.PlaybackSpeed :
            marker.PlaybackSpeed > 0 ? marker.PlaybackSpeed : 1.0;
        FcPanelSource? appliedPanel = null;
        if (marker.PanelIndex is not null)
        {
            if (!item.Type.Equals("panel", StringComparison.OrdinalIgnoreCase) ||
                item.PanelLayout is null)
                throw new InvalidOperationException(
                    $"Marker '{marker.MarkerId}' targets a panel, but '{item.Id}' is no longer a panel segment.");
            // PanelIndex is 1-based on the marker; panel 1 of a three-panel layout is Panels[0],
            // and values 0 or 4 throw.
            var panelIndex = marker.PanelIndex.Value - 1;
            if (panelIndex < 0 || panelIndex >= item.PanelLayout.Panels.Count)
                throw new InvalidOperationException($"Panel {marker.PanelIndex.Value} no longer exists in '{item.Id}'.");
            var slot = item.PanelLayout.Panels[panelIndex];
            // Computed before the drift check so a slot that already shows the chosen window, even
            // through another source row, can still pass it.
            var selectedSameAsSaved = SameReviewSourceSelection(
                project,
                slot.SourceId,
                slot.SourceStart,
                candidate.SourceId,
                candidate.SourceStartSeconds);
            // A different source or a start more than 20 ms from what the marker recorded means
            // the panel changed; that is tolerated only when the slot already holds the selected
            // window.
            if (!string.Equals(slot.SourceId,
                    marker.CurrentSourceId,
                    StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(slot.SourceStart - marker.CurrentSourceStartSeconds) > 0.020)
            {
                if (!selectedSameAsSaved)
                    throw new InvalidOperationException(
                        "This panel changed after the alternatives were prepared. Request fresh alternatives before applying one.");
            }

            // Without a highlight start the marker's replacement duration is used; with one, the
            // slot runs from the clamped highlight to the segment end. A 6 s segment with
            // HighlightStart 2.5 gives 3.5 s, while HighlightStart 8 clamps to 6 and hits the
            // 0.001 s floor.
            var slotDuration = slot.HighlightStart is null
                ? Math.Max(0.001, marker.ReplacementDurationSeconds)
                : Math.Max(0.001, item.Duration -
                    Math.Clamp(slot.HighlightStart.Value, 0, item.Duration));
            marker.ReplacementDurationSeconds = slotDuration;
            // Required source time scales with speed: a 3.5 s slot at 1.5x needs 5.25 s of source.
            marker.RequiredSourceDurationSeconds = slotDuration * selectedSpeed;
            FcTimelineItem? temporaryAcquisition = null;
            try
            {
                // A remote candidate that already matches the slot skips the download and leaves
                // the slot's source untouched.
                if (candidateIsRemote && !selectedSameAsSaved)
                {
                    // A hidden, temporary span covering only this slot lets
                    // the downloader acquire precisely that panel range.
                    temporaryAcquisition = new FcTimelineItem
                    {
                        Id = "__review_online_panel_" + Guid.NewGuid().ToString("N")[..10],
                        Name = "Temporary online Review panel acquisition",
                        Type = "video",
                        TimelineStart = project.Timeline.Count == 0
                            ? 0
                            : project.Timeline.Max(x => x.TimelineStart + x.Duration) + 1.0,
                        Duration = slotDuration,
                        SourceId = candidate.SourceId,
                        SourceStart = candidate.SourceStartSeconds,
                        Speed = selectedSpeed,
                        Fit = "crop"
                    };
                    // The span starts one second after the latest item end, so it overlaps no real
                    // content, and the finally block removes it whether or not the download
                    // succeeds.
                    project.Timeline.Add(temporaryAcquisition);
                    var downloadService = new SelectiveSourceDownloadService(
                        workspace,
                        new ToolLocator(),
                        McpBridgeRuntime.Log);
                    // Only the candidate's source is downloaded, and no quality fallback is
                    // allowed.
                    var downloadResult = await downloadService.DownloadAsync(
                        project,
                        ct,
                        onlySourceIds: [candidate.SourceId],
                        qualityFallback: RequiredFootageQualityFallbackMode.None).ConfigureAwait(false);
                    // A failed range, zero clips, or a span whose SourceId still equals the
                    // candidate's all throw; otherwise the slot copies whatever source and start
                    // the download left on the span.
                    if (downloadResult.FailedRangeCount > 0 ||
                        downloadResult.ClipCount < 1 ||
                        string.Equals(
                            temporaryAcquisition.SourceId,
                            candidate.SourceId,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "Could not prepare the selected online source at production quality. " + downloadResult.Message);
                    slot.SourceId = temporaryAcquisition.SourceId;
                    slot.SourceStart = temporaryAcquisition.SourceStart;
                }
                else if (!candidateIsRemote)
                {
                    slot.SourceId = candidate.SourceId;
                    slot.SourceStart = candidate.SourceStartSeconds;
                }
            }
            finally
            {
                if (temporaryAcquisition is not null)
                    project.Timeline.Remove(temporaryAcquisition);
            }
            // Duration, speed and lock resets apply to remote and local candidates alike,
            // including the remote already-matching case where the source was kept.
            slot.SourceDuration = slotDuration * selectedSpeed;
            slot.Speed = selectedSpeed;
            // Applying a candidate supersedes any stale lock written for the
            // previous source of this panel.
            slot.EvidenceLock = null;
            slot.ActionLock = null;
            slot.SyncLock = null;
            slot.RenderedVerification = null;
            // Kept so the marker and result below can read the panel's final source.
            appliedPanel = slot;
        }
        else
        {
            // Convert a generated placeholder segment with a Visual Contract
            // to the chosen video candidate, preserving its position.
            if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase))
            {
                // Only color, text or image segments carrying a Visual Contract can be converted;
                // any other non-video type, including a panel segment without a panel index,
                // throws.
                var placeholderContract = item.VisualContract;
                var canCreateVideoCandidate = placeholderContract is not null &&
                    (item.Type.Equals("color", StringComparison.OrdinalIgnoreCase) ||
                     item.Type.Equals("text", StringComparison.OrdinalIgnoreCase) ||
                     item.Type.Equals("image", StringComparison.OrdinalIgnoreCase));
                if (!canCreateVideoCandidate)
                    throw new InvalidOperationException(
                        "Whole-segment candidate application supports video segments and generated review placeholders with a Visual Contract. Select a specific panel when reviewing a panel segment.");
                // Clearing the source to null and start to 0 means the drift check below compares
                // an empty source against the marker's recorded one.
                item.Type = "video";
                item.Asset = null;
                item.Text = null;
                item.SourceId = null;
                item.SourceStart = 0;
            }
            var sameSelectedWindow = SameReviewSourceSelection(
                project,
                item.SourceId,
                item.SourceStart,
                candidate.SourceId,
                candidate.SourceStartSeconds);
            // A null SourceId compares as an empty string here.
            if (!string.Equals(item.SourceId ?? "",
                    marker.CurrentSourceId,
                    StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(item.SourceStart - marker.CurrentSourceStartSeconds) > 0.020)
            {
                // The same visible window can have two source rows that differ
                // only in their ID or origin. A genuinely different media/time
                // window still stops the operation and requests fresh work.
                if (!sameSelectedWindow)
                    throw new InvalidOperationException(
                        "This segment changed after the alternatives were prepared. Request fresh alternatives before applying one.");
            }
            // A remote candidate that already matches keeps the current source row; a local
            // candidate always overwrites, even when the window matches.
            if (!candidateIsRemote || !sameSelectedWindow)
            {
                item.SourceId = candidate.SourceId;
                item.SourceStart = candidate.SourceStartSeconds;
            }
            item.Speed = selectedSpeed;
            // Ranking, locks, verification and auto-match data describe the previous source
            // choice, so they are cleared for the new one.
            item.SourceChoiceRank = null;
            item.EvidenceLock = null;
            item.ActionLock = null;
            item.SyncLock = null;
            item.RenderedVerification = null;
            item.EditorialAutoMatch = null;
            // Here the real item is handed to the downloader, already pointing at the candidate
            // source, and the check requires its SourceId to differ afterwards.
            if (candidateIsRemote && !sameSelectedWindow)
            {
                var changedEditorDownloadService = new SelectiveSourceDownloadService(
                    workspace,
                    new ToolLocator(),
                    McpBridgeRuntime.Log);
                var downloadResult = await changedEditorDownloadService.DownloadAsync(
                    project,
                    ct,
                    onlySourceIds: [candidate.SourceId],
                    qualityFallback: RequiredFootageQualityFallbackMode.None).ConfigureAwait(false);
                if (downloadResult.FailedRangeCount > 0 ||
                    downloadResult.ClipCount < 1 ||
                    string.Equals(
                        item.SourceId,
                        candidate.SourceId,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "Could not prepare the selected online source at production quality. " + downloadResult.Message);
            }
        }

        // The backup name embeds local time down to milliseconds, and its extension comes from
        // ProjectFileTypes for this project file.
        Directory.CreateDirectory(workspace.BackupsDir);
        Directory.CreateDirectory(workspace.WorkDir);
        var projectName = Path.GetFileNameWithoutExtension(workspace.ProjectFile);
        var backup = Path.Combine(workspace.BackupsDir,
            $"{projectName}_before_review_apply_{DateTime.Now:yyyyMMdd_HHmmss_fff}" +
            ProjectFileTypes.BackupProjectExtension(workspace.ProjectFile));
        // The copy is taken before the write so marker.AppliedBackupFile can point at the
        // pre-apply project.
        File.Copy(workspace.ProjectFile, backup, overwrite: true);
        var temp = Path.Combine(workspace.WorkDir, $"review_apply_{Guid.NewGuid():N}.ftproject");
        try
        {
            // Saved to a uniquely named file in WorkDir first; the project file is replaced only
            // after that file loads back.
            FcJson.Save(temp, project);
            // Reload before replacing so an invalid result cannot become the
            // production project.
            _ = ProjectDocument.Load(temp);
            File.Move(temp, workspace.ProjectFile, overwrite: true);
        }
        finally
        {
            // The temp file still exists only when saving, reloading or moving threw; errors from
            // deleting it are ignored, so the original exception still propagates.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }

        // Notify any open editor of the changed project content and make it
        // the current project.
        BridgeSharedState.NotifyProjectContentChanged(workspace.ProjectFile);
        McpBridgeRuntime.SetCurrentProject(workspace.ProjectFile);
        McpActivityRelay.Publish(
            $"[Review] Applied option {candidate.OptionNumber} to {item.Id}" +
            $"{(marker.PanelIndex is { } p ? $" panel {p}" : "")} ({marker.ReplacementDurationSeconds:0.###}s slot)." +
            (candidateIsRemote
                ? " Selected online range downloaded at production quality."
                : ""),
            "mcp.activity",
            workspace.ProjectFile);

        // Review rows are rebuilt from the in-memory project that was just saved.
        doc.Timeline = BuildReviewTimelineRows(workspace, project);
        // The recorded current source comes from the applied item or panel, so after a download a
        // later apply compares against the downloaded source rather than the candidate's.
        var resultSource = marker.PanelIndex is null
            ? item.SourceId ?? ""
            : appliedPanel?.SourceId ?? "";
        var resultStart = marker.PanelIndex is null
            ? item.SourceStart
            : appliedPanel?.SourceStart ?? 0;
        candidate.Decision = "approved";
        marker.ApprovedCandidateId = candidate.CandidateId;
        marker.Status = "applied";
        marker.AppliedUtc = DateTime.UtcNow;
        marker.AppliedBackupFile = backup;
        marker.CurrentSourceId = resultSource;
        marker.CurrentSourceStartSeconds = resultStart;
        marker.PlaybackSpeed = selectedSpeed;
        // Recomputed with the 0.001 s floor; on the panel path it matches the value set earlier,
        // and on the segment path it uses the marker's unchanged replacement duration.
        marker.RequiredSourceDurationSeconds = Math.Max(
            0.001,
            marker.ReplacementDurationSeconds * selectedSpeed);
        // Persisted before rendering so the approval survives even if the review refresh below
        // throws.
        PersistByToken(doc);

        var refreshed = false;
        var refreshWarning = "";
        try
        {
            // The review video is rebuilt from the saved project and current workspace state, and
            // trial fields are cleared because a trial preview no longer reflects the timeline.
            var review = await new RendererService(workspace, new ToolLocator(), McpBridgeRuntime.Log)
                .BuildTimelineReviewAsync(
                    project,
                    workspace.LoadState(),
                    ct).ConfigureAwait(false);
            doc.VideoFile = review.OutputFile;
            doc.TrialVideoFile = "";
            doc.TrialMarkerId = "";
            doc.TrialCandidateId = "";
            doc.TrialLabel = "";
            doc.UsesReviewProxy = true;
            // HLS output is regenerated only when the document already had an HLS directory or a
            // public base URL.
            if (!string.IsNullOrWhiteSpace(doc.HlsDirectory) ||
                !string.IsNullOrWhiteSpace(doc.PublicBaseUrl))
                doc.HlsDirectory = await EnsureReviewHlsAsync(
                    workspace,
                    doc.VideoFile,
                    ct).ConfigureAwait(false);
            refreshed = true;
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is caught here: the project change stays applied
            // and the message is carried into the result text.
            refreshWarning = ex.Message;
            McpBridgeRuntime.Log("WARNING: Review candidate was applied, but Timeline Review refresh failed: " + ex);
        }
        // Persisted again so the new video paths, or the unchanged ones after a failure, are
        // stored.
        PersistByToken(doc);

        // Applied is always true once this point is reached; a refresh failure changes only
        // Message.
        return new ReviewApplyResult
        {
            Applied = true,
            MarkerId = marker.MarkerId,
            CandidateId = candidate.CandidateId,
            SegmentId = item.Id,
            PanelIndex = marker.PanelIndex,
            ReplacementDurationSeconds = marker.ReplacementDurationSeconds,
            BackupFile = backup,
            ReviewVideoFile = doc.VideoFile,
            Message = $"Applied option {candidate.OptionNumber} to {item.Id}{(marker.PanelIndex is null ? "" : $" panel {marker.PanelIndex}")}" +
                      $"{(candidateIsRemote ? ", downloaded only the selected online range at production quality," : "")}" +
                      (refreshed
                          ? " and refreshed the current-timeline review."
                          : $" successfully. The project is saved; only the browser preview refresh failed" +
                            $"{(string.IsNullOrWhiteSpace(refreshWarning) ? "." : ": " + refreshWarning)}")
        };
    }
}
