/*
 * Manages review sessions for a project's video. It builds or reuses the video to review, saves a
 * session document, answers later queries and decisions against it, and renders alternative clips
 * for review markers. CreateAsync picks the review video in one of two ways: it renders the
 * current timeline, or it takes the latest rendered preview and transcodes a 720p proxy. For
 * public sharing it also packages that video as HLS before saving the session with a random token
 * and per-segment timeline rows. The query, decision and share methods all start from
 * LoadLatestForProject and write changes back by token. Proxy and HLS outputs are cached under the
 * workspace's internal directory, keyed by a hash of recipe version, full path, size and write
 * time, and are built in temporary locations that are moved into place only after they succeed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

namespace WelleTro;

public static partial class ReviewSessionService
{
    /// <summary>
    /// Both recipe versions are hashed into the proxy and HLS cache keys, so raising either makes
    /// all earlier cached outputs miss and forces a rebuild.
    /// </summary>
    private const int ReviewProxyRecipeVersion = 1;
    private const int ReviewHlsRecipeVersion = 1;

    public static async Task<ReviewSessionSummary> CreateAsync(Workspace ws, FcProject project, bool publicShare, int expiryHours, CancellationToken ct, string reviewMode = "timeline", IProgress<RenderBuildProgress>? progress = null)
    {
        // Expiry is held to 1..168 hours: a request of 0 becomes 1 and a request of 500 becomes
        // 168.
        expiryHours = Math.Clamp(expiryHours, 1, 168);
        // Blank or null input means timeline mode, and " Final " normalizes to "final"; any other
        // value reaches the throw below.
        reviewMode = string.IsNullOrWhiteSpace(reviewMode) ? "timeline" : reviewMode.Trim().ToLowerInvariant();
        if (reviewMode != "timeline" && reviewMode != "final")
            throw new ArgumentException("reviewMode must be \'timeline\' or \'final\'.");

        // The director is used by both branches to find the latest rendered Preview/Final MP4.
        var director = new EditorialDirectorService(ws, new ToolLocator(), McpBridgeRuntime.Log);
        string reviewVideo;
        string masterVideo;
        bool usesReviewProxy;
        string readinessMessage;

        // Timeline mode renders the review video itself, so it works even when no Preview exists.
        if (reviewMode == "timeline") {
            // Review the session's CURRENT timeline, never a stale historical Preview.
            // Render exactly the timeline changes logged since the latest Assemble;
            // existing checkpoints remain cached and re-dubbed audio invalidates all
            // audio-bearing visual segments before concatenation.
            var assembly = await new RendererService(ws, new ToolLocator(), McpBridgeRuntime.Log)
                .BuildTimelineReviewAsync(project, ws.LoadState(), ct, progress)
                .ConfigureAwait(false);
            reviewVideo = assembly.OutputFile;
            // An empty master path here only means no Preview has been rendered yet; timeline
            // review does not depend on it.
            masterVideo = director.FindLatestPreview() ?? "";
            // The flag is set true without comparing paths, because the assembled review file is
            // never the Preview itself.
            usesReviewProxy = true;
            readinessMessage = assembly.ReusedAssembledReview
                ? "Current-timeline Review Session ready from cache."
                : "Current-timeline Review Session ready; changed segments were refreshed and unchanged segment renders reused.";
        }
        else {
            // Source-QA mode deliberately reviews the exact final delivery the director inspected and approved.
            masterVideo = director.FindLatestPreview()
                ?? throw new FileNotFoundException("No rendered Preview/Final MP4 exists. Build Preview/Final first for Final Output QA.");
            // EnsureReviewProxyAsync returns the master path whenever it cannot build a proxy.
            // Comparing normalized full paths, ignoring case, is how this branch learns whether a
            // proxy was actually produced.
            reviewVideo = await EnsureReviewProxyAsync(ws, masterVideo, ct).ConfigureAwait(false);
            usesReviewProxy = !string.Equals(Path.GetFullPath(reviewVideo), Path.GetFullPath(masterVideo), StringComparison.OrdinalIgnoreCase);
            readinessMessage = usesReviewProxy ? "Final Output QA ready with seek-optimized mobile proxy." : "Final Output QA ready.";
        }

        // HLS is only built for public sharing. An empty string means there is no package, which
        // also happens when FFmpeg fails inside EnsureReviewHlsAsync.
        string hlsDirectory = publicShare ? await EnsureReviewHlsAsync(ws, reviewVideo, ct).ConfigureAwait(false) : "";
        // The id is "review_" plus a UTC stamp plus the first 8 hex characters of a new GUID, so
        // two sessions created in the same second still get different ids.
        var sessionId = "review_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N")[..8];
        // The token is 24 random bytes rendered as 48 lowercase hex characters. It goes into the
        // session URLs and is the key FindSessionFile and PersistByToken use to locate this
        // session later.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        // This per-session folder is also where PrepareCandidatesAsync later puts its "candidates"
        // subfolder, because it derives that path from the session file's directory.
        Directory.CreateDirectory(Path.Combine(ws.InternalDir, "review_sessions", sessionId));
        // The web server must be running before the document is built, since both base URLs embed
        // its port; the LAN URL stays empty when the server reports no LAN address.
        var server = await ReviewWebServerHost.EnsureStartedAsync(ct).ConfigureAwait(false);
        var doc = new ReviewSessionDocument {
            SessionId = sessionId,
            Token = token,
            ProjectFile = ws.ProjectFile,
            ProjectName = project.ProjectName,
            ReviewMode = reviewMode,
            VideoFile = reviewVideo,
            MasterVideoFile = masterVideo,
            // Review reads current editable narration and preserves virtual conform.
            SubtitleFile = ResolveProjectSubtitle(ws, project),
            HlsDirectory = hlsDirectory,
            UsesReviewProxy = usesReviewProxy,
            CreatedUtc = DateTime.UtcNow,
            ExpiresUtc = DateTime.UtcNow.AddHours(expiryHours),
            LocalBaseUrl = $"http://127.0.0.1:{server.Port}",
            LanBaseUrl = string.IsNullOrWhiteSpace(server.LanAddress) ? "" : $"http://{server.LanAddress}:{server.Port}",
            Timeline = BuildReviewTimelineRows(ws, project)
        };
        // The session is saved before any tunnel is attempted, so local and LAN review exist even
        // if the public share below fails or returns nothing.
        SaveSession(doc, SessionFile(ws, sessionId));
        SaveIndex(doc);

        if (publicShare) {
            // The tunnel can return a blank base. In that case PublicBaseUrl is left unset and the
            // returned message says public sharing could not start.
            var publicBase = await ReviewShareTunnelService.EnsureStartedAsync(server.Port, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(publicBase)) {
                // The trailing slash is trimmed so the stored base never ends in '/', and the
                // document is saved a second time to record the public URL.
                doc.PublicBaseUrl = publicBase.TrimEnd('/');
                SaveSession(doc, SessionFile(ws, sessionId));
                SaveIndex(doc);
            }
        }
        // The failure note is appended only when public sharing was requested and no public base
        // was obtained.
        return ToSummary(doc, publicShare && string.IsNullOrWhiteSpace(doc.PublicBaseUrl)
            ? readinessMessage + " Public phone sharing could not start, but local/LAN review is available."
            : readinessMessage);
    }

    /// <summary>
    /// Opens the existing current-timeline Review Session when its recipe fingerprint still matches the project.
    /// Otherwise it asynchronously assembles from content-addressed checkpoints on the visual Review track.
    /// </summary>
    public static async Task<ReviewSessionSummary> OpenOrCreateLocalTimelineAsync(Workspace ws, FcProject project, int expiryHours, CancellationToken ct, IProgress<RenderBuildProgress>? progress = null)
    {
        // This uses the same 1..168 hour clamp as CreateAsync, so a reopened session gets a fresh
        // window of that length.
        expiryHours = Math.Clamp(expiryHours, 1, 168);
        var current = LoadLatestForProject(ws);
        // If the project file is missing, MinValue makes the timestamp test below pass for any
        // existing session.
        var projectUtc = File.Exists(ws.ProjectFile) ? File.GetLastWriteTimeUtc(ws.ProjectFile) : DateTime.MinValue;
        // Reuse requires a timeline-mode session that has not expired and whose review video still
        // exists on disk; a final-mode session is never reopened here.
        var reusable = current is not null
            && string.Equals(current.ReviewMode, "timeline", StringComparison.OrdinalIgnoreCase)
            && current.ExpiresUtc > DateTime.UtcNow
            && !string.IsNullOrWhiteSpace(current.VideoFile)
            && File.Exists(current.VideoFile);
        if (reusable) {
            // current is non-null here because reusable could only be true with the null check
            // passing.
            var recordedVideoUtc = File.GetLastWriteTimeUtc(current!.VideoFile);
            // The session still matches the project if either its creation time or its video's
            // write time is no more than one second before the project's last write. For example,
            // if the project was written at 100 s, a session created at 99.5 s is reused, but one
            // created at 98 s with a video written at 97 s is rebuilt.
            reusable = current.CreatedUtc >= projectUtc.AddSeconds(-1) || recordedVideoUtc >= projectUtc.AddSeconds(-1);
        }
        if (reusable) {
            // Base URLs are recomputed from the running server because its port or LAN address may
            // differ from the stored ones, and expiry is extended from now rather than from the
            // old value.
            var server = await ReviewWebServerHost.EnsureStartedAsync(ct).ConfigureAwait(false);
            current!.LocalBaseUrl = $"http://127.0.0.1:{server.Port}";
            current.LanBaseUrl = string.IsNullOrWhiteSpace(server.LanAddress) ? "" : $"http://{server.LanAddress}:{server.Port}";
            current.ExpiresUtc = DateTime.UtcNow.AddHours(expiryHours);
            // The token's indexed file is preferred, and the default path inside this workspace is
            // the fallback when the index has no entry.
            var file = FindSessionFile(current.Token) ?? SessionFile(ws, current.SessionId);
            SaveSession(current, file);
            SaveIndex(current);
            return ToSummary(current, "Existing current-timeline Review Session reopened; no timeline render was needed.");
        }
        // Otherwise a new local-only session is created (publicShare false), so no HLS or tunnel
        // work happens on this path.
        return await CreateAsync(ws, project, false, expiryHours, ct, "timeline", progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the link info for one source reference: the metadata URL, the original (ancestor)
    /// source id and time, the source id and time to browse, and whether local media exists to
    /// browse at all.
    /// </summary>
    private static ReviewSourceLinkInfo ResolveReviewSourceLink(Workspace ws, FcProject project, string sourceId, double sourceStart)
    {
        // With no source id there is nothing to resolve; the start is still floored at 0, so -2.5
        // becomes 0.0, and browsing is marked unavailable.
        if (string.IsNullOrWhiteSpace(sourceId))
            return new ReviewSourceLinkInfo("", "", Math.Max(0.0, sourceStart), "", Math.Max(0.0, sourceStart), false);
        try {
            var directSource = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            // The original point maps a child source and time back to its ancestor source and
            // time; the browse target below is chosen from it first.
            var originalPoint = SourceTimeService.ResolveOriginalPoint(project, sourceId, sourceStart);
            var originalSource = project.Sources.FirstOrDefault(x => string.Equals(x.Id, originalPoint.OriginalSourceId, StringComparison.OrdinalIgnoreCase));
            // Prefer the immutable full-master identity for deep source cards too.
            var sourceMetadataUrl = !string.IsNullOrWhiteSpace(originalSource?.Url)
                ? originalSource.Url
                : directSource?.Url ?? "";
            // When the ancestor has local media, both the original and the browse fields point at
            // the ancestor and its mapped time.
            if (HasUsableSourceMedia(ws, originalSource))
                return new ReviewSourceLinkInfo(
                    sourceMetadataUrl,
                    originalPoint.OriginalSourceId,
                    originalPoint.OriginalTime,
                    originalPoint.OriginalSourceId,
                    originalPoint.OriginalTime,
                    true);
            // Last-resort fallback for a stale/unresolved child: preserve its physical local source and local seconds if no ancestry exists.
            if (HasUsableSourceMedia(ws, directSource))
                return new ReviewSourceLinkInfo(sourceMetadataUrl, originalPoint.OriginalSourceId, originalPoint.OriginalTime,
                    sourceId, Math.Max(0.0, sourceStart), true);
            // True unavailable/YouTube-only reference: keep the immutable full-clip identity for Source Library navigation, never the child.
            return new ReviewSourceLinkInfo(sourceMetadataUrl, originalPoint.OriginalSourceId, originalPoint.OriginalTime,
                "", Math.Max(0.0, sourceStart), false);
        }
        catch {
            // If resolution throws, only the direct source is consulted. Its id and clamped start
            // fill both the original and browse fields, and browsing is enabled only if its local
            // media file is found.
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
            var hasMedia = source is not null && !string.IsNullOrWhiteSpace(SourceLocalMediaResolver.FindExistingMedia(ws, source));
            return new ReviewSourceLinkInfo(source?.Url ?? "", sourceId, Math.Max(0.0, sourceStart), hasMedia ? sourceId : "", Math.Max(0.0, sourceStart), hasMedia);
        }
    }

    /// <summary>
    /// Builds one row per timeline segment, ordered by start time, with End computed as start plus
    /// duration. Each segment and each of its panels resolves its own source link separately.
    /// </summary>
    private static List<ReviewTimelineRow> BuildReviewTimelineRows(Workspace ws, FcProject project) => project.Timeline
        .OrderBy(x => x.TimelineStart)
        .Select(x => {
            var link = ResolveReviewSourceLink(ws, project, x.SourceId ?? "", x.SourceStart);
            return new ReviewTimelineRow {
                SegmentId = x.Id, Name = x.Name, Type = x.Type, Start = x.TimelineStart, End = x.TimelineStart + x.Duration,
                SourceId = x.SourceId ?? "", SourceStart = x.SourceStart, Speed = x.Speed, DoNotChange = x.DoNotChange,
                SourceUrl = link.SourceUrl, OriginalSourceId = link.OriginalSourceId, OriginalSourceStart = link.OriginalSourceStart,
                BrowseSourceId = link.BrowseSourceId, BrowseSourceStart = link.BrowseSourceStart, BrowseAvailable = link.BrowseAvailable,
                // Panel indexes are 1-based, as the panel markers and requests use them.
                Panels = (x.PanelLayout?.Panels ?? []).Select((p, i) => {
                    // Panels resolve their own source ids and starts, which may differ from the
                    // segment's.
                    var panelLink = ResolveReviewSourceLink(ws, project, p.SourceId, p.SourceStart);
                    return new ReviewPanelRow {
                        Index = i + 1, Label = p.Label ?? $"Panel {i + 1}", SourceId = p.SourceId, SourceStart = p.SourceStart,
                        SourceDuration = p.SourceDuration, Speed = p.Speed, SourceUrl = panelLink.SourceUrl,
                        OriginalSourceId = panelLink.OriginalSourceId, OriginalSourceStart = panelLink.OriginalSourceStart,
                        BrowseSourceId = panelLink.BrowseSourceId, BrowseSourceStart = panelLink.BrowseSourceStart,
                        BrowseAvailable = panelLink.BrowseAvailable, HighlightStart = p.HighlightStart, HighlightEnd = p.HighlightEnd
                    };
                }).ToList()
            };
        }).ToList();

    /// <summary>
    /// Returns the full path of the subtitle file to show, or an empty string when the project has
    /// no subtitles, when no file exists, or when any step throws.
    /// </summary>
    private static string ResolveProjectSubtitle(Workspace ws, FcProject project)
    {
        if (string.IsNullOrWhiteSpace(project.Subtitles)) return "";
        try {
            // A current human edit or fitted virtual conform is the displayed subtitle source.
            if (project.NarrationEdits.Count > 0) {
                var current = new SubtitleEditService(ws).Materialize(project, false);
                if (!string.IsNullOrWhiteSpace(current) && File.Exists(current)) return Path.GetFullPath(current);
            }
            // Relative subtitle paths are resolved against the workspace, while rooted paths are
            // used as they are.
            var original = Path.IsPathRooted(project.Subtitles) ? project.Subtitles : ws.Resolve(project.Subtitles);
            return File.Exists(original) ? Path.GetFullPath(original) : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Converts SRT text to WebVTT. It normalizes CRLF and lone CR to LF, strips a leading BOM and
    /// adds the "WEBVTT" header; only timing lines are changed, so cue numbers and text pass
    /// through. A null input yields the header followed by one empty line.
    /// </summary>
    internal static string ConvertSrtToWebVtt(string srt)
    {
        var lines = (srt ?? "").Replace("\r\n", "\n").Replace('\r', '\n').TrimStart('\uFEFF').Split('\n');
        var output = new System.Text.StringBuilder("WEBVTT\n\n");
        foreach (var raw in lines) {
            var line = raw;
            if (line.Contains("-->", StringComparison.Ordinal))
                line = Regex.Replace(line, @"(?<=\d{2}:\d{2}:\d{2})[,.](?=\d{3})", ".");
            output.Append(line).Append('\n');
        }
        return output.ToString();
    }

    /// <summary>
    /// Returns a path to a 720p, 30 fps proxy of the master, or the master path itself when FFmpeg
    /// is missing, the master is missing or empty, the build fails, or any non-cancellation
    /// exception occurs.
    /// </summary>
    private static async Task<string> EnsureReviewProxyAsync(Workspace ws, string masterVideo, CancellationToken ct)
    {
        var tools = new ToolLocator();
        if (tools.FfmpegPath is null || !File.Exists(tools.FfmpegPath)) {
            McpBridgeRuntime.Log("Review proxy skipped: FFmpeg is unavailable; using master video.");
            return masterVideo;
        }
        try {
            var info = new FileInfo(masterVideo);
            if (!info.Exists || info.Length <= 0) return masterVideo;
            var cacheDir = Path.Combine(ws.InternalDir, "review_proxy");
            Directory.CreateDirectory(cacheDir);
            // The key covers the recipe version, full path, size and write time, so re-rendering
            // the master changes the key and forces a new proxy instead of serving a stale one.
            var key = FcHash.Short($"{ReviewProxyRecipeVersion}|{Path.GetFullPath(masterVideo)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
            var output = Path.Combine(cacheDir, "review_720p_seek_" + key + ".mp4");
            // A cached file of 256 KiB or less is treated as broken and rebuilt; this threshold
            // matches the one applied to a fresh build below.
            if (File.Exists(output) && new FileInfo(output).Length > 256L * 1024L) {
                McpBridgeRuntime.Log("Review proxy cache hit: " + Path.GetFileName(output));
                return output;
            }
            // The temporary name is unique per call, so concurrent builds for the same master
            // never write the same file, and the final path only ever receives a completed output.
            var temp = output + ".tmp." + Guid.NewGuid().ToString("N") + ".mp4";
            var runner = new ProcessRunner(McpBridgeRuntime.Log);
            var nvenc = await FfmpegH264Encoder.CanUseNvencAsync(tools.FfmpegPath, runner, ct).ConfigureAwait(false);
            // "0:a?" maps audio only if it exists, so a silent master does not fail the build.
            // "-2" keeps the width even while scaling to 720 lines, and fps=30 is what makes the
            // 30-frame GOP below equal one second.
            var args = new List<string> {
                "-hide_banner", "-loglevel", "error", "-i", masterVideo,
                "-map", "0:v:0", "-map", "0:a?",
                "-vf", "scale=-2:720:flags=lanczos,fps=30",
                "-pix_fmt", "yuv420p",
                // Browser/AAC edit boundaries need frequent independent leaders. Keeping the GOP at
                // exactly one second improves random seek, composited handoff observation and
                // automated frame reconciliation without changing playback speed or visible media duration.
                "-g", "30", "-keyint_min", "30", "-sc_threshold", "0"
            };
            // The NVENC settings apply only when the probe reports the encoder is usable;
            // otherwise software x264 runs with a CRF target and a 1700k ceiling.
            if (nvenc) args.AddRange(new[] { "-c:v", "h264_nvenc", "-preset", "p4", "-tune", "hq", "-rc", "vbr", "-cq", "28", "-b:v", "1400k", "-maxrate", "1900k", "-bufsize", "2800k" });
            else args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "27", "-maxrate", "1700k", "-bufsize", "2800k" });
            // "+faststart" places the index at the front of the MP4 so a browser can start and
            // seek before the whole file downloads, and -sn/-dn drop subtitle and data streams
            // from the proxy.
            args.AddRange(new[] { "-c:a", "aac", "-b:a", "96k", "-ar", "48000", "-movflags", "+faststart", "-sn", "-dn", "-y", temp });
            McpBridgeRuntime.Log("Building seek-optimized 720p Review proxy (" + (nvenc ? "NVENC" : "libx264") + ")...");
            var code = await runner.RunAsync(tools.FfmpegPath, args, ct).ConfigureAwait(false);
            // A nonzero exit code, a missing output or one of 256 KiB or less all count as
            // failure; the partial temp file is removed and the master is returned.
            if (code != 0 || !File.Exists(temp) || new FileInfo(temp).Length <= 256L * 1024L) {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                McpBridgeRuntime.Log("Review proxy build failed; falling back to master video.");
                return masterVideo;
            }
            // The move overwrites any existing output, including an undersized file that failed
            // the cache check above.
            File.Move(temp, output, true);
            var bytes = new FileInfo(output).Length;
            // For example, a 100 MB master and a 20 MB proxy log as "80% smaller".
            var savings = info.Length > 0 ? 100.0 * (1.0 - (double)bytes / info.Length) : 0.0;
            McpBridgeRuntime.Log($"Review proxy ready: {Path.GetFileName(output)} ({bytes / 1_048_576.0:0.0} MB, {savings:0}% smaller than master).");
            return output;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) {
            McpBridgeRuntime.Log("Review proxy unavailable; using master video. " + ex.Message);
            return masterVideo;
        }
    }

    /// <summary>
    /// Packages the review video as HLS with 2-second target segments in a cached folder and
    /// returns that folder, or an empty string when FFmpeg or the video is missing, FFmpeg fails,
    /// or any non-cancellation exception occurs.
    /// </summary>
    private static async Task<string> EnsureReviewHlsAsync(Workspace ws, string reviewVideo, CancellationToken ct)
    {
        var tools = new ToolLocator();
        if (tools.FfmpegPath is null || !File.Exists(tools.FfmpegPath) || !File.Exists(reviewVideo)) return "";
            try {
                var info = new FileInfo(reviewVideo);
                var cacheDir = Path.Combine(ws.InternalDir, "review_hls");
                Directory.CreateDirectory(cacheDir);
                var key = FcHash.Short($"{ReviewHlsRecipeVersion}|{Path.GetFullPath(reviewVideo)}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
            var outputDir = Path.Combine(cacheDir, "hls_" + key);
            // A cache hit needs both the playlist and at least one segment file; a folder holding
            // only a playlist is rebuilt.
            if (File.Exists(Path.Combine(outputDir, "playlist.m3u8")) && Directory.EnumerateFiles(outputDir, "seg_*.ts").Any()) {
                McpBridgeRuntime.Log("Review HLS cache hit: " + Path.GetFileName(outputDir));
                return outputDir;
            }
            // The package is written to a uniquely named sibling folder first and only moved into
            // the keyed name once FFmpeg has succeeded.
            var tempDir = outputDir + ".tmp." + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(tempDir);
            var tempPlaylist = Path.Combine(tempDir, "playlist.m3u8");
            var segmentPattern = Path.Combine(tempDir, "seg_%05d.ts");
            // "-c copy" remuxes without re-encoding, so segments can only be cut where the input
            // already has keyframes. "-start_number 0" with the pattern names the first segment
            // seg_00000.ts, and the vod type marks the playlist as complete.
            var args = new[] {
                "-hide_banner", "-loglevel", "error", "-i", reviewVideo,
                "-map", "0:v:0", "-map", "0:a?", "-c", "copy",
                "-f", "hls", "-hls_time", "2", "-hls_playlist_type", "vod",
                "-hls_flags", "independent_segments", "-start_number", "0",
                "-hls_segment_filename", segmentPattern, "-y", tempPlaylist
            };
            McpBridgeRuntime.Log("Building cached 2-second Review HLS package...");
            var code = await new ProcessRunner(McpBridgeRuntime.Log).RunAsync(tools.FfmpegPath, args, ct).ConfigureAwait(false);
            if (code != 0 || !File.Exists(tempPlaylist)) {
                try { Directory.Delete(tempDir, true); } catch { }
                return "";
            }
            // Each non-comment playlist line is reduced to a bare file name, so segments resolve
            // relative to the playlist itself after the folder is renamed from its temporary path.
            // Forward slashes are converted first so GetFileName also strips paths written with
            // '/'.
            var lines = File.ReadAllLines(tempPlaylist);
            for (var i = 0; i < lines.Length; i++)
                if (!string.IsNullOrWhiteSpace(lines[i]) && !lines[i].StartsWith("#", StringComparison.Ordinal))
                    lines[i] = Path.GetFileName(lines[i].Replace('/', Path.DirectorySeparatorChar));
            // The playlist is rewritten as UTF-8 without a byte-order mark, so its first line
            // stays exactly "#EXTM3U".
            File.WriteAllLines(tempPlaylist, lines, new System.Text.UTF8Encoding(false));
            // An existing folder with this key failed the cache test above, so it is deleted to
            // let the move succeed.
            if (Directory.Exists(outputDir)) Directory.Delete(outputDir, true);
            Directory.Move(tempDir, outputDir);
            McpBridgeRuntime.Log($"Review HLS ready: {Directory.EnumerateFiles(outputDir, "seg_*.ts").Count()} segment(s).");
            return outputDir;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) {
            McpBridgeRuntime.Log("Review HLS unavailable; remote review will fall back to MP4. " + ex.Message);
            return "";
        }
    }

    /// <summary>
    /// Returns a "none" summary instead of throwing when there is no session, unlike the queue and
    /// decision methods below.
    /// </summary>
    public static ReviewSessionSummary GetCurrent(Workspace ws)
    {
        var doc = LoadLatestForProject(ws);
        return doc is null
            ? new ReviewSessionSummary { Status = "none", Message = "No active Review Session exists for this project." }
            : ToSummary(doc, "Review session loaded.");
    }

    /// <summary>
    /// Returns the latest session's markers sorted by timeline time and throws when there is no
    /// session.
    /// </summary>
    public static ReviewQueueResult GetQueue(Workspace ws, bool includeResolved)
    {
        var doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        // Markers whose status is "resolved" in any casing are dropped unless includeResolved is
        // set.
        var markers = includeResolved ? doc.Markers : doc.Markers.Where(x => !string.Equals(x.Status, "resolved", StringComparison.OrdinalIgnoreCase)).ToList();
        return new ReviewQueueResult {
            SessionId = doc.SessionId,
            PublicUrl = SessionUrl(doc.PublicBaseUrl, doc.Token),
            LocalUrl = SessionUrl(doc.LocalBaseUrl, doc.Token),
            LanUrl = SessionUrl(doc.LanBaseUrl, doc.Token),
            PendingCount = doc.Markers.Count(IsPending),
            Markers = markers.OrderBy(x => x.TimelineSeconds).ToList()
        };
    }

    /// <summary>
    /// Validates and trims both ids, stops any alternative search still running for the marker, and
    /// then applies the candidate to the latest session.
    /// </summary>
    public static async Task<ReviewApplyResult> ApplyCandidateForProjectAsync(
        Workspace ws, string markerId, string candidateId, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(markerId)) throw new ArgumentException("markerId is required.", nameof(markerId));
        if (string.IsNullOrWhiteSpace(candidateId)) throw new ArgumentException("candidateId is required.", nameof(candidateId));
        var doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        ReviewCandidateSearchCoordinator.Stop(doc.Token, markerId.Trim());
        return await ApplyCandidateAsync(doc, markerId.Trim(), candidateId.Trim(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a reject decision and saves the session by token; Decide returning false means the
    /// marker or candidate was not found, which is reported as KeyNotFoundException.
    /// </summary>
    public static bool RejectCandidateForProject(Workspace ws, string markerId, string candidateId) {
        if (string.IsNullOrWhiteSpace(markerId)) throw new ArgumentException("markerId is required.", nameof(markerId));
        if (string.IsNullOrWhiteSpace(candidateId)) throw new ArgumentException("candidateId is required.", nameof(candidateId));
        var doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        if (!Decide(doc, markerId.Trim(), candidateId.Trim(), "reject"))
            throw new KeyNotFoundException($"Review candidate '{candidateId}' was not found for marker '{markerId}'.");
        PersistByToken(doc);
        return true;
    }

    /// <summary>
    /// The coordinator's result is returned unchanged.
    /// </summary>
    public static bool StopAlternativeSearch(Workspace ws, string markerId) {
        if (string.IsNullOrWhiteSpace(markerId)) throw new ArgumentException("markerId is required.", nameof(markerId));
        var doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        return ReviewCandidateSearchCoordinator.Stop(doc.Token, markerId.Trim());
    }

    /// <summary>
    /// Adds public sharing to an existing session. It rebuilds the HLS package if the stored folder
    /// or its playlist is missing, refreshes the LAN URL and then starts the tunnel.
    /// </summary>
    public static async Task<ReviewSessionSummary> EnsurePublicShareAsync(Workspace ws, CancellationToken ct)
    {
        var doc = LoadLatestForProject(ws) ?? throw new InvalidOperationException("No Review Session exists for this project. Start one first.");
        var server = await ReviewWebServerHost.EnsureStartedAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(doc.HlsDirectory) || !File.Exists(Path.Combine(doc.HlsDirectory, "playlist.m3u8")))
            doc.HlsDirectory = await EnsureReviewHlsAsync(ws, doc.VideoFile, ct).ConfigureAwait(false);
        doc.LanBaseUrl = string.IsNullOrWhiteSpace(server.LanAddress) ? "" : $"http://{server.LanAddress}:{server.Port}";
        var publicBase = await ReviewShareTunnelService.EnsureStartedAsync(server.Port, ct).ConfigureAwait(false);
        // When the tunnel returns nothing, the method returns before saving, so the refreshed HLS
        // folder and LAN URL stay only in memory.
        if (string.IsNullOrWhiteSpace(publicBase))
            return ToSummary(doc, "Could not start the phone/browser public share. The local review page is still available.");
        doc.PublicBaseUrl = publicBase.TrimEnd('/');
        // Unlike OpenOrCreateLocalTimelineAsync there is no fallback path here: a token with no
        // indexed session file throws.
        SaveSession(doc, FindSessionFile(doc.Token) ?? throw new InvalidOperationException("Review session index is missing."));
        SaveIndex(doc);
        return ToSummary(doc, "Phone/browser share ready.");
    }

    /// <summary>Prepares up to three pre-rendered alternatives. Every returned card has actually been rendered;
    /// no placeholder/empty MP4 is ever saved to the Review Session.</summary>
    public static async Task<int> PrepareCandidatesAsync(Workspace ws, FcProject project, string markerId,
        IReadOnlyList<ReviewCandidateInput> inputs, double clipDuration, int panelIndexOverride, CancellationToken ct,
        bool filterByVisualIntent = false, bool allowEmpty = false, FcVisualContract? visualContractOverride = null,
        bool append = false, bool strictVisualProof = false, bool cancelCompetingSearch = false)
    {
        // The session is found through the marker id, and the marker must exist in it; otherwise
        // KeyNotFoundException is thrown.
        var doc = GetSessionForMarker(ws, markerId) ?? throw new InvalidOperationException("No Review Session exists for this timeline clip.");
        var index = doc.Markers.FindIndex(x => x.MarkerId == markerId);
        if (index < 0) throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        // Ownership is only claimed when cancelCompetingSearch is set; disposing it through the
        // using statement releases it at every return. If a newer search has already taken the
        // marker, no work is done and 0 is returned.
        using var ownership = cancelCompetingSearch
            ? ReviewCandidateSearchCoordinator.Begin(doc.Token, markerId)
            : null;
        if (ownership is not null && !ownership.IsCurrent)
            return 0;
        var marker = doc.Markers[index];
        // In append mode, the fingerprints of the marker's existing candidates are collected so
        // inputs that repeat one of them are skipped; otherwise the set is empty.
        var existing = append
            ? new HashSet<string>(
                (marker.Candidates ?? [])
                    .Select(x => NormalizedCandidateFingerprint(x.SourceId, x.SourceTimeSeconds)),
                StringComparer.OrdinalIgnoreCase)
            : [];
        // Times are compared across all sources, so an input within 1.2 s of any selected time is
        // skipped. For example, inputs at 10.0, 11.0, 11.3 and 12.5 select 10.0 and 11.3: 11.0 is
        // only 1.0 s away, and 12.5 is exactly 1.2 s from 11.3.
        var seenTimes = new SortedSet<double>();
        var selected = new List<ReviewCandidateInput>();
        foreach (var input in inputs) {
            // Inputs with no usable local media are skipped before they use up any of the three
            // slots.
            if (!CandidateMediaExists(ws, input.SourceId)) continue;
            var key = NormalizedCandidateFingerprint(input.SourceId, input.SourceTimeSeconds);
            if (existing.Contains(key)) continue; // only brand-new usable clips are appended
            if (seenTimes.Any(t => Math.Abs(t - input.SourceTimeSeconds) <= 1.2)) continue;
            seenTimes.Add(input.SourceTimeSeconds);
            selected.Add(input);
            if (selected.Count >= 3) break;
        }
        var results = new List<ReviewCandidate>();
        // Candidate clips are stored under the session file's folder in candidates/<markerId>, and
        // the default session path is used when the token index has no entry.
        var candidateDir = Path.Combine(Path.GetDirectoryName(FindSessionFile(doc.Token) ?? SessionFile(ws, doc.SessionId))!, "candidates", marker.MarkerId);
        Directory.CreateDirectory(candidateDir);
        var wantBoundary = ResolveWantBoundary(marker);
        var strictVisual = strictVisualProof || ReviewVisualMatchGate.ShouldRequire(marker, visualContractOverride);
        // The cap used for filtered survivors below is the gate's maximum, but never fewer than 3.
        var clipCountCap = Math.Max(3, ReviewVisualMatchGate.MaxRenderedCandidates);
        // Maintenance Queue pre-warming ("write now, render later") calls this with 1-second
        // inputs solely to discover usable timelines (`filterByVisualIntent` + `allowEmpty`) and
        // has no use for per-candidate playable clips; rendering a clip proof for every probe is
        // proportional waste. Limited to that discovery configuration so explicit Review
        // "Find/Preview alternatives" (which capped to 1-2 inputs per configuration) is unchanged.
        var timelineOnlyDiscovery = filterByVisualIntent && allowEmpty;
        // The dedupe gate is skipped in discovery mode. Otherwise it starts with the marker's
        // current source span registered as occupied, before any candidate is checked; a negative
        // start is floored at 0.
        EditorialCandidateDedupeGateService? dedupeGate = null;
        if (!timelineOnlyDiscovery)
        {
            dedupeGate = new EditorialCandidateDedupeGateService(marker.Note, clipDuration);
            dedupeGate.RegisterOccupiedSource(
                marker.CurrentSourceId,
                Math.Max(0d, marker.CurrentSourceStartSeconds),
                Math.Max(0d, marker.CurrentSourceStartSeconds + marker.RequiredSourceDurationSeconds));
        }
        // The loop index, not the number of accepted candidates, names files and ids, so if the
        // second render fails the results are cand_00 and cand_02.
        for (var i = 0; i < selected.Count; i++) {
            // The slot value is 0 when the marker wants no boundary, 3 when this input has an
            // explicit boundary trigger, and 1 otherwise.
            int candidateBoundary = wantBoundary
                ? (ReviewVisualMatchGate.HasExplicitBoundaryTrigger(selected[i].BoundaryContext, selected[i].VoiceHitWord) ? 3 : 1)
                : 0;
            // Count this selected card as a candidate slot whether or not its render succeeds.
            if (filterByVisualIntent && visualContractOverride is not null)
                ReviewVisualMatchGate.RecordSearchedSlot(visualContractOverride, candidateBoundary);
            // When a newer search takes over mid-loop, the count so far is returned without
            // storing or persisting anything.
            if (ownership is not null && !ownership.IsCurrent) return results.Count;
            ct.ThrowIfCancellationRequested();
            string clipFile;
            try {
                clipFile = await ReviewClipRenderService.RenderCandidateClipAsync(ws, project, selected[i].SourceId, selected[i].SourceTimeSeconds,
                    clipDuration, Path.Combine(candidateDir, marker.MarkerId + "_" + i.ToString("00", CultureInfo.InvariantCulture) + ".mp4"), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) {
                // Honest contract: a candidate that cannot be rendered this boundary (a stale
                // alternate-layout clip, a source seek that never produced an MP4, …) is DROPPED.
                // Silently downgrading it to a flat no-pan clip is what filled the Review card with
                // anti-industry no-pan proofs. The caller keeps the other providers' candidates.
                McpBridgeRuntime.Log($"Review candidate {marker.MarkerId}#{i} skipped (render failed): " + ex.Message);
                continue;
            }
            // Clips under 12,000 bytes are not asked for a render proof. They, and clips whose
            // proof description is empty, are deleted and skipped.
            var size = new FileInfo(clipFile).Length;
            var proof = size >= 12_000 ? ReviewClipRenderService.DescribeRenderProof(clipFile) : "";
            if (size < 12_000 || string.IsNullOrWhiteSpace(proof)) {
                try { File.Delete(clipFile); } catch { }
                continue;
            }
            // A source seek can land slightly past a shorter master/source timeline while still
            // rendering a valid candidate ending at the source duration. This is not a
            // changed master identity and not an invented frame; set it as the explicit canonical
            // fallback only after proving the rendered head abuts source EOF. Ordinary in-file seeks
            // keep source-only before/after navigation.
            var boundaryEvidence = new EditorialBoundaryEvidenceService(ws, new ToolLocator(), McpBridgeRuntime.Log);
            // The measured window is limited to the project's effective out point plus 6 ms.
            var actualEnd = boundaryEvidence.EvaluateSourceWindow(
                project, selected[i].SourceId, selected[i].SourceTimeSeconds, clipDuration,
                BoundaryContract.EffectiveOut(project) + 0.006);
            var sourceDurationSeconds = actualEnd?.SourceDurationSeconds ?? 0d;
            double eofHeadSeconds = 0;
            // A candidate abuts end-of-file when the remaining source is shorter than the clip and
            // the measured contiguous head reaches within 1/60 s plus 10 ms of the source end. For
            // example, with a 100 s source, a start of 97 s and a 5 s clip, only 3 s remain; an
            // actual end of 99.974 s qualifies, giving a head of 2.000 s.
            bool abuttedSourceEof = sourceDurationSeconds > 0
                && sourceDurationSeconds - selected[i].SourceTimeSeconds < clipDuration - 1e-9
                && actualEnd is not null
                && actualEnd.FoundContiguousHead
                && actualEnd.ActualSourceEndSeconds >= sourceDurationSeconds - (1d / 60d) - 0.010;
            if (abuttedSourceEof) {
                eofHeadSeconds = Math.Round(clipDuration - (sourceDurationSeconds - selected[i].SourceTimeSeconds), 3);
                proof = (string.IsNullOrWhiteSpace(proof) ? "" : proof + "; ")
                    + $"abuts source EOF with {eofHeadSeconds.ToString("0.###", CultureInfo.InvariantCulture)}s seeded head";
            }
            // Ordinary in-file seeks are source-only candidates; their before/after controls can
            // reach the preceding/following original lines. Never attach an unproven editable
            // canonical window here. A future lever must store a true master-owned range.
            var candidateStart = selected[i].ProjectStart;
            // Only when the input carries no project start is one derived: marker time minus the
            // EOF head, floored at 0 and rounded to milliseconds. For example, a marker at 42.5 s
            // with a 2 s head gives 40.5 s.
            if (candidateStart <= 0d && abuttedSourceEof && eofHeadSeconds > 0d)
                candidateStart = Math.Round(
                    Math.Max(0d, marker.TimelineSeconds - eofHeadSeconds),
                    3,
                    MidpointRounding.AwayFromZero);
            var candidateDuration = Math.Round(clipDuration, 3, MidpointRounding.AwayFromZero);
            // A start of 0 leaves the end at 0 as well, so the candidate carries no project
            // window.
            var candidateEnd = candidateStart <= 0d
                ? 0d
                : Math.Round(candidateStart + candidateDuration, 3, MidpointRounding.AwayFromZero);
            // The provider name takes priority; then a recognized sound action is normalized, and
            // anything else counts as "speaking_match".
            var candidateAction = string.Equals(selected[i].GeneratorProvider, "TransformersClip", StringComparison.OrdinalIgnoreCase)
                ? "semantic_discovery"
                : SoundAwareVisualTargetingService.IsSoundAction(selected[i].SelectionAction)
                    ? SoundAwareVisualTargetingService.NormalizeAction(selected[i].SelectionAction)
                    : "speaking_match";
            // A supplied prediction id is kept after bounding. When it is blank, a provisional id
            // is built from the session token, the marker and the prediction input below.
            var predictionId = ReviewCutPredictionService.BoundedId(
                selected[i].PredictionId);
            if (string.IsNullOrWhiteSpace(predictionId)) {
                var predictionInput = new ReviewCutPredictionInput {
                    MarkerId = marker.MarkerId,
                    SourceId = selected[i].SourceId,
                    StartSeconds = selected[i].SourceTimeSeconds,
                    CandidateStart = selected[i].ProjectStart > 0d ? selected[i].ProjectStart : candidateStart,
                    CandidateEnd = selected[i].ProjectEnd > 0d ? selected[i].ProjectEnd : candidateEnd,
                    Duration = clipDuration,
                    PreviousClipSource = marker.CurrentSourceId,
                    PreviousClipStart = marker.CurrentSourceStartSeconds,
                    PreviousClipEnd = marker.CurrentSourceStartSeconds + marker.RequiredSourceDurationSeconds,
                    BackwardActualStart = actualEnd?.ActualSourceStartSeconds
                        ?? selected[i].PreRollFirstSeconds,
                    BackwardTargetStart = selected[i].SourceAnchorSeconds
                        - (QwenCandidateSweepService.PreRollSeconds + 0.12d),
                    TriggerReadyAtSeconds = selected[i].TriggerReadySeconds,
                    ForwardActualEnd = actualEnd?.ActualSourceEndSeconds ?? 0d,
                    ForwardTargetEnd = sourceDurationSeconds,
                    Conformed = abuttedSourceEof,
                    BoundaryLabel = CandidateBoundaryLabel(
                        selected[i].ProjectStart,
                        selected[i].ProjectEnd,
                        marker.TimelineSeconds,
                        clipDuration),
                    BoundaryProof = proof,
                    Action = candidateAction,
                    DecisionId = selected[i].DecisionId,
                    EvidenceRunId = selected[i].EvidenceRunId,
                    EvidenceManifestHash = selected[i].EvidenceManifestHash,
                    AssetId = selected[i].AssetId,
                    EntityId = selected[i].EntityId,
                    EvidenceType = selected[i].EvidenceType,
                    EvidenceStartSeconds = selected[i].EvidenceStartSeconds,
                    EvidenceEndSeconds = selected[i].EvidenceEndSeconds,
                    AnchorSeconds = selected[i].SourceAnchorSeconds,
                    ConfidenceBucket = ReviewCutPredictionService.ConfidenceBucket(selected[i].FinalScore),
                    EvidenceSourceUsable = ReviewVisualMatchGate.EvidenceSourceIdentityUsable(
                        selected[i].SourceId, selected[i].SourceScopeVerified, selected[i].EvidenceSourceUsable),
                    FinalScore = selected[i].FinalScore,
                    HasEvidenceSpan = selected[i].EvidenceEndSeconds > selected[i].EvidenceStartSeconds,
                    NeedsProof = true
                };
                predictionId = QwenCandidateSweepService.ProvisionalPredictionId(
                    doc.Token,
                    marker.MarkerId,
                    predictionInput);
            }
            var cardLabel = (selected[i].Label ?? "").Trim();
            // The measured source id is preferred when the boundary evaluation returned a
            // non-empty one; otherwise the input's source id is used.
            var candidateSourceId = actualEnd?.ActualSourceId is { Length: > 0 } actualSourceId
                ? actualSourceId
                : selected[i].SourceId;
            var candidateSegment = new FcTimelineItem {
                Type = "video",
                Name = marker.Note,
                Duration = clipDuration,
                SourceId = candidateSourceId,
                SourceStart = selected[i].SourceTimeSeconds
            };
            // A candidate the gate judges a duplicate is deleted from disk and skipped, and it
            // leaves no gap in later ids beyond its own index.
            if (dedupeGate?.IsDuplicate(candidateSegment, $"{cardLabel} {selected[i].ReviewText}", candidateSourceId, selected[i].SourceTimeSeconds, clipDuration) == true)
            {
                try { File.Delete(clipFile); } catch { }
                continue;
            }
            // Each accepted candidate is registered, so later inputs in this same loop are also
            // compared against it.
            dedupeGate?.RegisterAccepted(
                candidateSegment,
                candidateSourceId,
                selected[i].SourceTimeSeconds,
                clipDuration,
                $"{cardLabel} {selected[i].ReviewText} {candidateSourceId}");
            // Scores and times are rounded to three decimals, and every free-text field is passed
            // through Sanitize with its own length limit. VisualStateApproved requires a measured
            // contiguous head that was not conformed to the end of the source.
            results.Add(new ReviewCandidate
            {
                CandidateId = "cand_" + i.ToString("00", CultureInfo.InvariantCulture),
                Index = i,
                SourceId = candidateSourceId,
                SourceSeconds = Math.Round(selected[i].SourceTimeSeconds, 3, MidpointRounding.AwayFromZero),
                Duration = clipDuration,
                ProjectStart = candidateStart,
                ProjectEnd = candidateEnd,
                ClipFile = clipFile,
                ClipUrl = "media/candidate/" + marker.MarkerId + "-" + i.ToString("00", CultureInfo.InvariantCulture),
                Score = Math.Round(selected[i].Score, 3, MidpointRounding.AwayFromZero),
                Reason = Sanitize(BuildCandidateReason(selected[i], proof), 900),
                Warning = string.IsNullOrWhiteSpace(selected[i].Warning) ? "" : Sanitize(BoundaryContract.ApplyToDisplayText(project, selected[i].Warning), 500),
                Reviewer = Sanitize(selected[i].Reviewer, 24),
                RerankModel = Sanitize(selected[i].RerankModel, 120),
                SearchScoreDetails = Sanitize(selected[i].SearchScoreDetails, 700),
                BoundaryContext = Sanitize(BoundaryContract.ApplyToDisplayText(project, selected[i].BoundaryContext), 350),
                VoiceHitWord = Sanitize(BoundaryContract.ApplyToDisplayText(project, selected[i].VoiceHitWord), 80),
                SourceAnchorSeconds = selected[i].SourceAnchorSeconds,
                TriggerReadySeconds = selected[i].TriggerReadySeconds,
                PredictionId = Sanitize(predictionId, 180),
                GeneratorProvider = Sanitize(selected[i].GeneratorProvider, 80),
                GeneratorModel = Sanitize(selected[i].GeneratorModel, 160),
                GeneratorChunkLimit = Math.Max(0, selected[i].GeneratorChunkLimit),
                FoundInFirstChunk = selected[i].FoundInFirstChunk is true,
                FoundInBestChunk = selected[i].FoundInBestChunk is true,
                RenderClipSeconds = ReviewVisualMatchGate.RenderClipSeconds,
                BeforeSourceEvidence = BuildSourceNavigationEvidence(actualEnd, true),
                AfterSourceEvidence = BuildSourceNavigationEvidence(actualEnd, false),
                ResolvedActionText = Sanitize(selected[i].ResolvedActionText, 700),
                SelectionAction = candidateAction,
                AllowsNonBoundaryLocalization = ReviewVisualMatchGate.NonBoundaryActions.Contains(candidateAction),
                VisualStateApproved = actualEnd is not null && actualEnd.FoundContiguousHead && !abuttedSourceEof
            });
        }
        // Source/visual-only searches must be allowed to win before the older speaking path proves
        // that speech started before this boundary. Converting an empty result into a misleading
        // coverage warning also breaks Review's provider fallback for every later visual mode.
        if (filterByVisualIntent && results.Count == 0 && !allowEmpty)
            throw new InvalidOperationException("No pre-rendered candidates were produced by every configured source/visual retrieval tier.");
        // Source-QA clips are strict whenever trusted before/after context exists: mute/cut
        // origins require a target trigger, while same-action move/pan/zoom/highlight shots may
        // remain continuous. Only spokenWordDutchAngle stays Review-only until the camera, subject,
        // and spoken result can all be proven. Source-only speech hints never vote theater.
        if (filterByVisualIntent && visualContractOverride?.Active == true) {
            // Survivors are ranked by trigger proof, then lead time, then score, and at most
            // clipCountCap are kept.
            var survivors = results
                .Where(candidate => ReviewVisualMatchGate.CandidatePassesContinuousTriggerAndSingleShot(candidate, visualContractOverride))
                // No artificial lead-time cap: a visible trigger at 70s in a 10-minute clip
                // has 7x more room before it than one at 10s. A ranking preference, not a gate.
                .OrderByDescending(ReviewVisualMatchGate.TriggerProofPriority)
                .ThenByDescending(candidate => ReviewVisualMatchGate.CandidateLeadSeconds(candidate))
                .ThenByDescending(candidate => candidate.Score)
                .Take(clipCountCap)
                .ToList();
            // If nothing survives and allowEmpty is set, the unfiltered results are kept rather
            // than being cleared.
            if (survivors.Count == 0) {
                if (!allowEmpty)
                    throw new InvalidOperationException(
                        ReviewVisualMatchGate.NoCandidateMessage(visualContractOverride));
            } else {
                results = survivors;
            }
        }
        // Before/After is the safer shot-level preview for proof tiers that are not yet continuous
        // target-timeline clips. Only true pre-render staging is allowed to remain playable in a
        // modal: it contains the real source before/after context and the exact editable target is
        // already handling live audio/mix. Timeline navigation/no-target proofs stay as manual
        // Apply/ignore alternatives; unknown proof identities remain excluded fail-closed.
        foreach (var candidate in results.Where(ReviewVisualMatchGate.CandidateUsesSourceQaContext))
            ReviewVisualMatchGate.StripControlsForSourceQaPlayback(candidate);
        // The candidates stored on the marker are exactly this call's results, converted to
        // documents.
        doc.Markers[index].Candidates = results.Select(ToCandidateDocument).ToList();
        if (visualContractOverride?.Active == true) {
            // Never compare and never persist a sourceOutOfScope clip in a filtered search. It
            // has no shared visual token, but only because its subject is absent from the source.
            visualContractOverride.EvaluateBestCandidate(results
                .Where(candidate => ReviewVisualMatchGate.CandidateHasSoundOrMotionProof(candidate, visualContractOverride)));
            if (visualContractOverride.LastCandidateQualityGateNotice.Length > 0)
                McpBridgeRuntime.Log($"Review visual proof for {markerId}: {visualContractOverride.LastCandidateQualityGateNotice}.");
        }
        // A run that may be empty and produced nothing saves nothing; every other run saves the
        // session by token.
        if (!allowEmpty || results.Count > 0) PersistByToken(doc);
        // The return value counts only the candidates that survived rendering, the proof checks,
        // dedupe and filtering, so it may be less than the number of inputs selected.
        return results.Count;
    }
}
