/*
 * Rebuilds short "refine" previews and long "browse" previews for a review candidate, using FFmpeg
 * on local source media or the online search service when the candidate has a remote URL, and then
 * saves the updated session document. Both async operations follow the same order: find the marker
 * and candidate, reload the project and require it to be render-ready, promote the candidate's
 * source, resolve local media, render, probe the result, update the candidate, persist, and only
 * then delete the replaced preview file. Each session is found through a per-token index file in
 * the settings directory, which points to a session.json under the workspace's internal directory.
 * Session reads and writes share one lock and go through temp-file replacement, and every save
 * merges tombstoned marker ids from disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using WelleTro;

namespace WelleTro
{
    public static partial class ReviewSessionService
    {
        /// <summary>
        /// One process-wide lock shared by FindSessionFile, LoadSession and SaveSession, so a read
        /// of the index or a session file cannot interleave with SaveSession's read-merge-write;
        /// PersistByToken takes it twice, once for each call, rather than holding it across both.
        /// </summary>
        private static readonly object Sync = new();

        private readonly partial record struct ReviewSourceLinkInfo(
            string SourceUrl,
            string OriginalSourceId,
            double OriginalSourceStart,
            string BrowseSourceId,
            double BrowseSourceStart,
            bool BrowseAvailable);

        /// <summary>
        /// Moves a candidate's source start earlier or later by a computed step, or sets it to an
        /// exact time, re-renders a preview of the same length and clears the operator's decision;
        /// it returns success=false without rendering when the start would not actually change.
        /// </summary>
        internal static async Task<object> RefineCandidateAsync(
            ReviewSessionDocument doc,
            string markerId,
            string candidateId,
            string direction,
            CancellationToken ct,
            double? exactStartSeconds = null)
        {
            // Lookups ignore case, and a missing marker or candidate throws before any project or
            // media file is touched.
            var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("Review marker '" + markerId + "' was not found.");
            var candidate = marker.Candidates.FirstOrDefault(x => string.Equals(x.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("Review candidate '" + candidateId + "' was not found.");
            // Null becomes empty and then fails the check below, while input such as " Later " is
            // accepted as "later".
            direction = (direction ?? "").Trim().ToLowerInvariant();
            if (direction != "earlier" && direction != "later" && direction != "set")
            {
                throw new ArgumentException("direction must be earlier, later or set.");
            }
            // Only "set" uses exactStartSeconds, and it must be present and finite, so NaN or
            // infinity is rejected here rather than reaching FFmpeg.
            if (direction == "set" && (
                    !exactStartSeconds.HasValue || !double.IsFinite(exactStartSeconds.Value)))
            {
                throw new ArgumentException(
                    "A finite exactStartSeconds value is required when direction is set.");
            }

            var workspace = new Workspace(Path.GetFullPath(doc.ProjectFile));
            // The project is reloaded from disk on every call, and only a RenderReady project with
            // a RenderProject can be refined.
            var project = ProjectDocument.Load(doc.ProjectFile);
            var render = project.Kind == ProjectRecipeKind.RenderReady && project.RenderProject != null
                ? project.RenderProject
                : null;
            if (render == null)
            {
                throw new InvalidOperationException("Candidate refinement requires a render-ready project.");
            }

            // If the marker's segment is not in the timeline, segment is null and refinement goes
            // ahead; only an explicit DoNotChange flag blocks it.
            var segment = render.Timeline.FirstOrDefault(x => string.Equals(x.Id, marker.SegmentId, StringComparison.OrdinalIgnoreCase));
            if (segment?.DoNotChange == true)
            {
                throw new InvalidOperationException("Segment '" + marker.SegmentId + "' is marked Don't change. Unmark it before refining alternatives.");
            }

            // This runs before any candidate field is read below, so the durations, start, source
            // id and remote URL used afterward reflect whatever promotion leaves on the candidate.
            PromoteCandidateToCanonicalBrowsableSource(workspace, render, candidate);

            // The candidate's own durations win when positive; otherwise the marker's required
            // durations are used, floored at 0.5 s so a zero or missing value never produces an
            // empty clip.
            var sourceDuration = candidate.SourceDurationSeconds > 0
                ? candidate.SourceDurationSeconds
                : Math.Max(0.5, marker.RequiredSourceDurationSeconds);
            var outputDuration = candidate.DurationSeconds > 0
                ? candidate.DurationSeconds
                : Math.Max(0.5, marker.ReplacementDurationSeconds);
            var playbackSpeed = candidate.PlaybackSpeed > 0 ? candidate.PlaybackSpeed : 1.0;
            // The step is half the source span, clamped to 2–12 s: a 3 s span gives 1.5 → 2, a 10
            // s span gives 5, and a 40 s span gives 20 → 12.
            var step = Math.Clamp(sourceDuration * 0.50, 2.0, 12.0);
            var oldStart = Math.Max(0, candidate.SourceStartSeconds);
            // The requested start never goes below zero: moving earlier from 1.5 s with a 2 s step
            // gives -0.5 → 0.
            var requestedStart = direction == "set"
                ? Math.Max(0, exactStartSeconds!.Value)
                : Math.Max(0, oldStart + (direction == "earlier" ? -step : step));

            var tools = new ToolLocator();
            // FFmpeg is checked up front even for remote candidates, so a missing FFmpeg fails
            // before any download or render.
            if (tools.FfmpegPath == null)
            {
                throw new InvalidOperationException("FFmpeg is required to refine Review candidate previews.");
            }
            string sourceFile = null;
            double? localMediaDuration = null;
            // Local media is resolved only when there is no remote URL: the file recorded in
            // workspace state comes first if it exists, and the media resolver is the fallback.
            if (string.IsNullOrWhiteSpace(candidate.RemoteSourceUrl))
            {
                var source = render.Sources.FirstOrDefault(x =>
                    string.Equals(x.Id, candidate.SourceId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("Source '" + candidate.SourceId + "' is no longer registered.");
                var sourceState = workspace.LoadState();
                if (sourceState.Sources.TryGetValue(candidate.SourceId, out var localSourceState)
                    && !string.IsNullOrWhiteSpace(localSourceState.LocalFile))
                {
                    var indexedFile = workspace.Resolve(localSourceState.LocalFile);
                    if (File.Exists(indexedFile))
                    {
                        sourceFile = indexedFile;
                    }
                }
                if (sourceFile == null)
                {
                    sourceFile = SourceLocalMediaResolver.FindExistingMedia(workspace, source);
                }
                if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
                {
                    throw new FileNotFoundException("The local source media for this candidate is unavailable.");
                }
                // A failed probe is swallowed and leaves the media length unknown, which only
                // disables the end clamp below.
                try
                {
                    var probe = await new MediaProbeService(tools, McpBridgeRuntime.Log)
                        .ProbeAsync(sourceFile, ct)
                        .ConfigureAwait(false);
                    localMediaDuration = probe.DurationSeconds;
                }
                catch
                {
                    localMediaDuration = null;
                }
                // Keeps the whole span inside the media: with 60 s of media, a 10 s span and a
                // request of 55 s, the start becomes 50; media no longer than the span is not
                // clamped.
                if (localMediaDuration.HasValue && localMediaDuration.Value > sourceDuration)
                {
                    requestedStart = Math.Clamp(
                        requestedStart,
                        0,
                        Math.Max(0, localMediaDuration.Value - sourceDuration));
                }
            }
            // A change under 1 ms counts as no move, such as "earlier" at 0 or "later" already
            // clamped to the end, and this returns without rendering, persisting or touching the
            // decision.
            if (Math.Abs(requestedStart - oldStart) < 0.001)
            {
                return new
                {
                    success = false,
                    markerId,
                    candidateId,
                    direction,
                    oldStart,
                    step,
                    message = direction == "earlier"
                        ? "Already at the beginning of this source."
                        : direction == "later"
                            ? "Could not move further in this source."
                            : "Candidate already starts at that source time.",
                };
            }

            // The new preview is written beside the current one, or under a candidates/markerId
            // folder next to the session file when the candidate has no preview path.
            var outputDirectory = Path.GetDirectoryName(candidate.PreviewFile);
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                outputDirectory = Path.Combine(
                    Path.GetDirectoryName(SessionFileForToken(doc.Token)),
                    "candidates",
                    marker.MarkerId);
            }
            Directory.CreateDirectory(outputDirectory);
            // An 8-hex random suffix keeps the new name distinct from the old preview, so the old
            // file can be deleted afterward and repeated shifts never overwrite each other.
            var newPreview = Path.Combine(
                outputDirectory,
                candidate.CandidateId + "_shift_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".mp4");

            double newDuration;
            // Remote candidates are rebuilt by the search service from the same bounds, and its
            // returned duration is checked below like the probe result.
            if (!string.IsNullOrWhiteSpace(candidate.RemoteSourceUrl))
            {
                var search = new ReviewOnlineCandidateSearchService(workspace, tools, McpBridgeRuntime.Log);
                newDuration = await search.RebuildBoundedPreviewAsync(
                    candidate.RemoteSourceUrl,
                    requestedStart,
                    sourceDuration,
                    outputDuration,
                    playbackSpeed,
                    newPreview,
                    ct)
                    .ConfigureAwait(false);
            }
            else
            {
                var ffmpeg = tools.FfmpegPath;
                // Audio timestamps are reset to zero first, then the atempo stages apply the
                // playback speed.
                var filters = new List<string> { "asetpts=PTS-STARTPTS" };
                filters.AddRange(BuildCandidateAtempoFilters(playbackSpeed));
                // Video timestamps are reset and divided by the speed (1.25 gives
                // setpts=(PTS-STARTPTS)/1.25), then the frame is scaled to fit 854x480 without
                // distortion and centred on black padding.
                var video = (Math.Abs(playbackSpeed - 1.0) <= 0.0005 ? "setpts=PTS-STARTPTS" : "setpts=(PTS-STARTPTS)/" + playbackSpeed.ToString("0.######", CultureInfo.InvariantCulture)) + ",scale=854:480:force_original_aspect_ratio=decrease,pad=854:480:(ow-iw)/2:(oh-ih)/2:black";
                // -ss before -i seeks the input; the first -t limits reading to the source span
                // and the second caps output at outputDuration; "0:a?" lets sources without audio
                // still render, and faststart moves the index to the front for progressive
                // playback.
                var args = new[]
                {
                    "-hide_banner", "-loglevel", "error", "-ss",
                    requestedStart.ToString("0.###", CultureInfo.InvariantCulture),
                    "-t", sourceDuration.ToString("0.###", CultureInfo.InvariantCulture), "-i", sourceFile,
                    "-map", "0:v:0", "-map", "0:a?",
                    "-vf", video,
                    "-af", string.Join(",", filters),
                    "-c:v", "libx264", "-preset", "veryfast", "-crf", "25", "-pix_fmt", "yuv420p",
                    "-c:a", "aac", "-b:a", "128k",
                    "-t", outputDuration.ToString("0.###", CultureInfo.InvariantCulture),
                    "-movflags", "+faststart", "-y", newPreview,
                };
                var code = await new ProcessRunner(McpBridgeRuntime.Log)
                    .RunAsync(ffmpeg, args, ct)
                    .ConfigureAwait(false);
                // A nonzero exit code or a missing output both fail the refinement before the
                // candidate is changed.
                if (code != 0 || !File.Exists(newPreview))
                {
                    throw new InvalidOperationException("Could not rebuild the shifted candidate preview.");
                }
                // If probing the new file fails but the file exists, the intended output duration
                // is recorded instead.
                try
                {
                    var probe = await new MediaProbeService(tools, McpBridgeRuntime.Log)
                        .ProbeAsync(newPreview, ct)
                        .ConfigureAwait(false);
                    newDuration = probe.DurationSeconds;
                }
                catch
                {
                    newDuration = File.Exists(newPreview) ? outputDuration : 0;
                }
            }
            // This final guard also covers a remote rebuild that returned zero or did not create
            // the file.
            if (newDuration <= 0 || !File.Exists(newPreview))
            {
                throw new InvalidOperationException(
                    "The shifted source range could not be downloaded/rendered.");
            }

            // The candidate is updated and persisted before the old preview is deleted, so a
            // failed save leaves the previous preview file still on disk.
            var oldPreview = candidate.PreviewFile;
            candidate.PreviewFile = newPreview;
            candidate.SourceStartSeconds = requestedStart;
            // The source time is the midpoint of the new span: a start of 20 s with an 8 s span
            // gives 24 s.
            candidate.SourceTimeSeconds = requestedStart + sourceDuration / 2.0;
            candidate.DurationSeconds = newDuration;
            candidate.Decision = ""; // force new operator approval
            // Resetting the marker to candidates_ready, together with the cleared decision, means
            // this candidate has to be reviewed again.
            marker.Status = "candidates_ready";
            marker.SearchMessage = direction == "set"
                ? $"Option {candidate.OptionNumber} start set to {requestedStart:0.###}s within the same source."
                : $"Option {candidate.OptionNumber} moved {direction} by {step:0.#}s within the same source.";
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            PersistByToken(doc);
            if (!string.IsNullOrWhiteSpace(oldPreview)
                && !string.Equals(oldPreview, newPreview, StringComparison.OrdinalIgnoreCase))
            {
                // Deletion is best effort: errors are ignored, and it is skipped when the old and
                // new paths match ignoring case.
                try { if (File.Exists(oldPreview)) File.Delete(oldPreview); } catch { }
            }
            return new
            {
                success = true,
                markerId,
                candidateId,
                direction,
                step,
                sourceStartSeconds = requestedStart,
                sourceTimeSeconds = candidate.SourceTimeSeconds,
                previewFileName = Path.GetFileName(newPreview),
                message = direction == "set"
                    ? $"Set source start to {requestedStart:0.###}s and rebuilt the same-duration preview."
                    : $"Moved {direction} {step:0.#}s in the same source and rebuilt the preview.",
            };
        }

        /// <summary>
        /// Returns false for a null source; only the media resolver is consulted, not the LocalFile
        /// recorded in workspace state that the async methods check first.
        /// </summary>
        internal static bool HasExistingLocalMedia(Workspace workspace, FcSource source)
        {
            if (source == null)
            {
                return false;
            }
            var localMedia = SourceLocalMediaResolver.FindExistingMedia(workspace, source);
            return !string.IsNullOrWhiteSpace(localMedia) && File.Exists(localMedia);
        }

        /// <summary>
        /// Builds or reuses a 180 s, lower-resolution preview of the candidate's source starting at
        /// a given time or 45 s before the candidate's start, and records it on the candidate as
        /// its browse preview.
        /// </summary>
        internal static async Task<object> BuildSourceBrowseAsync(ReviewSessionDocument doc, string markerId, string candidateId, double? browseStartSeconds, CancellationToken ct)
        {
            var marker = doc.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("Review marker '" + markerId + "' was not found.");
            var candidate = marker.Candidates.FirstOrDefault(x => string.Equals(x.CandidateId, candidateId, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException("Review candidate '" + candidateId + "' was not found.");
            var workspace = new Workspace(Path.GetFullPath(doc.ProjectFile));
            var project = ProjectDocument.Load(doc.ProjectFile);
            var render = project.Kind == ProjectRecipeKind.RenderReady && project.RenderProject != null
                ? project.RenderProject
                : null;
            if (render == null)
            {
                throw new InvalidOperationException("Source browsing requires a render-ready project.");
            }
            PromoteCandidateToCanonicalBrowsableSource(workspace, render, candidate);
            ToolLocator tools = new ToolLocator();
            // The FFmpeg check comes before the cache check, so a missing FFmpeg throws even when
            // a reusable browse preview already exists.
            if (tools.FfmpegPath == null)
            {
                throw new InvalidOperationException("FFmpeg is required to build source browsing previews.");
            }
            // A missing or non-finite start falls back to 45 s before the candidate: a start of
            // 100 gives 55, and a start of 30 gives -15 → 0.
            double browseStart = browseStartSeconds.HasValue && double.IsFinite(browseStartSeconds.Value)
                ? Math.Max(0.0, browseStartSeconds.Value)
                : Math.Max(0.0, candidate.SourceStartSeconds - 45.0);
            var outputDirectory = Path.GetDirectoryName(candidate.PreviewFile);
            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                outputDirectory = Path.Combine(Path.GetDirectoryName(SessionFileForToken(doc.Token)), "candidates", marker.MarkerId);
            }
            Directory.CreateDirectory(outputDirectory);
            // A cached preview is reused only when it was built with recipe version 2, still
            // exists, starts within 1 ms of the requested start and lasts more than 1 s; reuse
            // returns reused=true without rendering or persisting.
            if (candidate.BrowsePreviewRecipeVersion == 2
                && File.Exists(candidate.BrowsePreviewFile)
                && Math.Abs(candidate.BrowseSourceStartSeconds - browseStart) < 0.001
                && candidate.BrowseSourceDurationSeconds > 1.0)
            {
                return new
                {
                    markerId,
                    candidateId,
                    sourceStartSeconds = candidate.BrowseSourceStartSeconds,
                    sourceDurationSeconds = candidate.BrowseSourceDurationSeconds,
                    selectedSourceSeconds = candidate.SourceStartSeconds,
                    remoteSourceUrl = candidate.RemoteSourceUrl,
                    reused = true,
                    previewFileName = Path.GetFileName(candidate.BrowsePreviewFile)
                };
            }
            // The start is embedded with dots replaced, so 55.5 becomes "_browse_55_5_", followed
            // by 6 random hex characters so the name differs from the cached file.
            var output = Path.Combine(outputDirectory, candidate.CandidateId + "_browse_" + browseStart.ToString("0.###", CultureInfo.InvariantCulture).Replace('.', '_') + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".mp4");
            double duration;
            if (!string.IsNullOrWhiteSpace(candidate.RemoteSourceUrl))
            {
                var search = new ReviewOnlineCandidateSearchService(workspace, tools, McpBridgeRuntime.Log);
                // Remote sources are fetched for a 180 s window at normal speed, with source and
                // output spans equal.
                duration = await search.RebuildBoundedPreviewAsync(
                    candidate.RemoteSourceUrl,
                    browseStart,
                    180.0,
                    180.0,
                    1.0,
                    output,
                    ct)
                    .ConfigureAwait(false);
            }
            else
            {
                // Local media resolution follows the same order as in RefineCandidateAsync: the
                // state index first, then the resolver.
                var source = render.Sources.FirstOrDefault(x => string.Equals(x.Id, candidate.SourceId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("Source '" + candidate.SourceId + "' is no longer registered.");
                string sourceFile = null;
                var sourceState = workspace.LoadState();
                if (sourceState.Sources.TryGetValue(candidate.SourceId, out var localSourceState) && !string.IsNullOrWhiteSpace(localSourceState.LocalFile))
                {
                    var indexedFile = workspace.Resolve(localSourceState.LocalFile);
                    if (File.Exists(indexedFile)) sourceFile = indexedFile;
                }
                if (sourceFile == null) sourceFile = SourceLocalMediaResolver.FindExistingMedia(workspace, source);
                if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
                {
                    throw new FileNotFoundException("The local source media for this candidate is unavailable.");
                }
                var ffmpeg = tools.FfmpegPath;
                // The input read is capped at 180 s, with 640x360 letterboxing, a higher CRF and
                // 96k audio to keep the long preview small; there is no speed change here.
                var args = new[]
                {
                    "-hide_banner", "-loglevel", "error", "-ss", browseStart.ToString("0.###", CultureInfo.InvariantCulture), "-t", "180", "-i", sourceFile,
                    "-map", "0:v:0", "-map", "0:a?", "-vf", "scale=640:360:force_original_aspect_ratio=decrease,pad=640:360:(ow-iw)/2:(oh-ih)/2:black",
                    "-c:v", "libx264", "-preset", "veryfast", "-crf", "29", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "96k", "-movflags", "+faststart", "-y", output
                };
                var code = await new ProcessRunner(McpBridgeRuntime.Log).RunAsync(ffmpeg, args, ct).ConfigureAwait(false);
                if (code != 0 || !File.Exists(output)) throw new InvalidOperationException("Could not build the long source browsing preview.");
                try
                {
                    var probe = await new MediaProbeService(tools, McpBridgeRuntime.Log).ProbeAsync(output, ct).ConfigureAwait(false);
                    duration = probe.DurationSeconds;
                }
                catch { duration = File.Exists(output) ? 180.0 : 0.0; }
            }
            if (duration <= 0 || !File.Exists(output)) throw new InvalidOperationException("Could not prepare a long source browsing preview.");
            // Setting recipe version 2 here is what lets the reuse check accept this file next
            // time, and as in refinement the old browse file is deleted only after the save.
            var oldBrowsePreview = candidate.BrowsePreviewFile;
            candidate.BrowsePreviewFile = output;
            candidate.BrowseSourceStartSeconds = browseStart;
            candidate.BrowseSourceDurationSeconds = duration;
            candidate.BrowseGeneratedUtc = DateTime.UtcNow;
            candidate.BrowsePreviewRecipeVersion = 2;
            PersistByToken(doc);
            if (!string.IsNullOrWhiteSpace(oldBrowsePreview)
                && !string.Equals(oldBrowsePreview, output, StringComparison.OrdinalIgnoreCase))
            {
                try { if (File.Exists(oldBrowsePreview)) File.Delete(oldBrowsePreview); } catch { }
            }
            return new
            {
                markerId,
                candidateId,
                sourceStartSeconds = browseStart,
                sourceDurationSeconds = duration,
                selectedSourceSeconds = candidate.SourceStartSeconds,
                remoteSourceUrl = candidate.RemoteSourceUrl,
                reused = false,
                previewFileName = Path.GetFileName(output)
            };
        }

        /// <summary>
        /// Resolves the session file through the token index and saves it there; an expired,
        /// unreadable or missing index entry makes FindSessionFile return null, so the save throws.
        /// </summary>
        internal static void PersistByToken(ReviewSessionDocument doc)
        {
            var file = FindSessionFile(doc.Token) ?? throw new InvalidOperationException("Review session index is missing.");
            SaveSession(doc, file);
        }

        /// <summary>
        /// Any status other than resolved, approved or applied, compared ignoring case, counts as
        /// pending, including null or empty.
        /// </summary>
        private static bool IsPending(ReviewMarkerDocument marker)
        {
            return !string.Equals(marker.Status, "resolved", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(marker.Status, "approved", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(marker.Status, "applied", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Expiry, HLS readiness and file sizes are evaluated at call time, so the same document
        /// can summarize as active and later as expired.
        /// </summary>
        private static ReviewSessionSummary ToSummary(ReviewSessionDocument doc, string message)
        {
            return new ReviewSessionSummary
            {
                SessionId = doc.SessionId,
                Status = doc.ExpiresUtc <= DateTime.UtcNow ? "expired" : "active",
                ReviewMode = doc.ReviewMode,
                LocalUrl = SessionUrl(doc.LocalBaseUrl, doc.Token),
                LanUrl = SessionUrl(doc.LanBaseUrl, doc.Token),
                PublicUrl = SessionUrl(doc.PublicBaseUrl, doc.Token),
                HlsReady = !string.IsNullOrWhiteSpace(doc.HlsDirectory) && File.Exists(Path.Combine(doc.HlsDirectory, "playlist.m3u8")),
                RemoteStreamingMode = !string.IsNullOrWhiteSpace(doc.HlsDirectory) && File.Exists(Path.Combine(doc.HlsDirectory, "playlist.m3u8"))
                    ? "HLS 2-second segments"
                    : "MP4 fallback",
                ExpiresUtc = doc.ExpiresUtc,
                VideoFile = doc.VideoFile,
                MasterVideoFile = doc.MasterVideoFile,
                UsesReviewProxy = doc.UsesReviewProxy,
                ReviewVideoBytes = File.Exists(doc.VideoFile) ? new FileInfo(doc.VideoFile).Length : 0,
                MasterVideoBytes = File.Exists(doc.MasterVideoFile) ? new FileInfo(doc.MasterVideoFile).Length : 0,
                MarkerCount = doc.Markers.Count,
                PendingCount = doc.Markers.Count(IsPending),
                Message = message
            };
        }

        /// <summary>
        /// Splits a playback speed into atempo stages, each kept between 0.5 and 2: speed 3 gives
        /// atempo=2 then atempo=1.5; 0.3 gives atempo=0.5 then atempo=0.6; 8 gives three atempo=2
        /// stages; 1 gives none.
        /// </summary>
        private static IEnumerable<string> BuildCandidateAtempoFilters(double speed)
        {
            // Speeds are clamped to 0.1–8 before splitting, so at most three doubling or four
            // halving stages plus a remainder can be produced.
            double remaining = Math.Clamp(speed, 0.1, 8.0);
            // The small epsilons keep an exact 2 or 0.5 from looping again because of rounding;
            // such a value falls through as a single final stage.
            while (remaining > 2.000001) { yield return "atempo=2"; remaining /= 2.0; }
            while (remaining < 0.499999) { yield return "atempo=0.5"; remaining /= 0.5; }
            if (Math.Abs(remaining - 1.0) > 0.000001)
            {
                yield return "atempo=" + remaining.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Trailing slashes on the base are trimmed so there is exactly one slash before "review",
        /// and an empty base gives an empty URL instead of a relative path.
        /// </summary>
        private static string SessionUrl(string baseUrl, string token)
        {
            return string.IsNullOrWhiteSpace(baseUrl) ? "" : baseUrl.TrimEnd('/') + "/review/" + token;
        }

        /// <summary>
        /// Session documents live at InternalDir/review_sessions/sessionId/session.json, the same
        /// root that LoadLatestForProject scans.
        /// </summary>
        private static string SessionFile(Workspace ws, string sessionId)
        {
            return Path.Combine(ws.InternalDir, "review_sessions", sessionId, "session.json");
        }

        /// <summary>
        /// The index sits under the shared settings directory rather than in a workspace, so a
        /// token can be resolved without knowing which project it belongs to.
        /// </summary>
        private static string IndexDirectory
        {
            get { return Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "review-session-index"); }
        }

        /// <summary>
        /// There is one index file per token, and the token is used verbatim as the file name.
        /// </summary>
        private static string IndexPath(string token)
        {
            return Path.Combine(IndexDirectory, token + ".json");
        }

        /// <summary>
        /// The index entry records only the session path and expiry, and it is written atomically
        /// but outside the shared lock.
        /// </summary>
        private static void SaveIndex(ReviewSessionDocument doc)
        {
            Directory.CreateDirectory(IndexDirectory);
            var ws = new Workspace(doc.ProjectFile);
            var entry = new ReviewSessionIndexEntry
            {
                Token = doc.Token,
                SessionFile = SessionFile(ws, doc.SessionId),
                ExpiresUtc = doc.ExpiresUtc
            };
            AtomicWrite(IndexPath(doc.Token), JsonSerializer.Serialize(entry, FcJson.Options));
        }

        /// <summary>
        /// Returns null when the index file is missing, unreadable, expired or has no session path;
        /// otherwise it returns the path normalized to a full path.
        /// </summary>
        private static string FindSessionFile(string token)
        {
            lock (Sync)
            {
                try
                {
                    var indexPath = IndexPath(token);
                    if (!File.Exists(indexPath))
                    {
                        return null;
                    }
                    var entry = JsonSerializer.Deserialize<ReviewSessionIndexEntry>(File.ReadAllText(indexPath), FcJson.Options);
                    if (entry == null || entry.ExpiresUtc <= DateTime.UtcNow || string.IsNullOrWhiteSpace(entry.SessionFile))
                    {
                        return null;
                    }
                    return Path.GetFullPath(entry.SessionFile);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Scans every session.json under the project's review_sessions root and skips unreadable,
        /// expired or other-project documents, comparing project paths in full form ignoring case.
        /// </summary>
        private static ReviewSessionDocument LoadLatestForProject(Workspace ws)
        {
            var root = Path.Combine(ws.InternalDir, "review_sessions");
            if (!Directory.Exists(root))
            {
                return null;
            }
            var projectFile = Path.GetFullPath(ws.ProjectFile);
            // The newest CreatedUtc wins, and ties go to the SessionId that sorts last ignoring
            // case, so the choice is deterministic.
            return Directory.EnumerateFiles(root, "session.json", SearchOption.AllDirectories)
                .Select(LoadSession)
                .Where(doc => doc != null && doc.ExpiresUtc > DateTime.UtcNow
                    && string.Equals(Path.GetFullPath(doc.ProjectFile), projectFile, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(doc => doc.CreatedUtc).ThenByDescending(doc => doc.SessionId, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// Any read or parse failure yields null, which callers treat as an absent session.
        /// </summary>
        private static ReviewSessionDocument LoadSession(string file)
        {
            lock (Sync)
            {
                try { return JsonSerializer.Deserialize<ReviewSessionDocument>(File.ReadAllText(file), FcJson.Options); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Before writing, merges the document's tombstones with those already on disk under the
        /// shared lock; if the disk copy cannot be read, only the document's own tombstones apply.
        /// </summary>
        private static void SaveSession(ReviewSessionDocument doc, string file)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Union the persisted tombstone ledger, then prune tombstoned markers from
                // the document itself so a stale copy cannot resurrect a dismissed marker.
                var tombstones = new HashSet<string>(doc.DeletedMarkerIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                if (File.Exists(file))
                {
                    try
                    {
                        var disk = JsonSerializer.Deserialize<ReviewSessionDocument>(File.ReadAllText(file), FcJson.Options);
                        if (disk?.DeletedMarkerIds != null)
                        {
                            tombstones.UnionWith(disk.DeletedMarkerIds.Where(x => !string.IsNullOrWhiteSpace(x)));
                        }
                    }
                    catch { }
                }
                // Sorting ignoring case keeps the serialized ledger in a stable order across
                // saves.
                doc.DeletedMarkerIds = tombstones.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                if (tombstones.Count > 0)
                {
                    doc.Markers.RemoveAll(x => tombstones.Contains(x.MarkerId));
                }
                // Indenting is applied to a copy of the shared options so FcJson.Options itself is
                // not changed.
                AtomicWrite(file, JsonSerializer.Serialize(doc, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
            }
        }

        /// <summary>
        /// Writes UTF-8 without a BOM to a uniquely named sibling temp file and then moves it over
        /// the target with overwrite, so readers see either the old or the new content, never a
        /// half-written file.
        /// </summary>
        private static void AtomicWrite(string file, string text)
        {
            var temp = file + ".tmp." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, file, true);
        }
    }
}
