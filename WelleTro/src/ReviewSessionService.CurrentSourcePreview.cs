/*
 * Builds a short MP4 preview around the point in a segment's source that matches a timeline
 * position, so that source can be browsed during a review session. The method loads the
 * render-ready project and maps the timeline second through the segment, or through one of its
 * panels, to a source second. It then resolves either local media or an original URL. Next it
 * encodes or fetches a 180-second window starting 45 seconds before that point into the session's
 * current_source folder. Output files are named by source id and window start, so an existing file
 * is reused instead of rebuilt.
 */
using System.Text.RegularExpressions;

namespace WelleTro;

public static partial class ReviewSessionService
{
    public static async Task<object> CurrentSourcePreviewAsync(string segmentId, ReviewSessionDocument doc, int? panelIndex, double timelineSeconds, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(segmentId)) throw new ArgumentException("segmentId is required.", nameof(segmentId));
        var ws = new Workspace(Path.GetFullPath(doc.ProjectFile));
        var pd = ProjectDocument.Load(doc.ProjectFile);
        if (pd.Kind != ProjectRecipeKind.RenderReady || pd.RenderProject == null) throw new InvalidOperationException("Current-source browsing requires a render-ready project.");
        var project = pd.RenderProject;
        var segment = project.Timeline.FirstOrDefault(s => StringComparer.Ordinal.Equals(s.Id, segmentId))
            ?? throw new KeyNotFoundException($"Timeline segment '{segmentId}' was not found.");
        string currentSource; double sourceStart; double speed; double? sourceDuration = null;
        if (panelIndex is { } requestedPanel)
        {
            var panels = segment.PanelLayout?.Panels ?? [];
            // panelIndex is 1-based, so a request for panel 1 reads panels[0], and 0 or a negative
            // value is rejected.
            var index = requestedPanel - 1;
            if (index < 0 || index >= panels.Count) throw new ArgumentOutOfRangeException(nameof(panelIndex), "The selected panel does not exist.");
            var panel = panels[index];
            // A zero or negative speed is treated as 1.0 so the offset mapping below never
            // collapses to zero or runs backwards.
            currentSource = panel.SourceId; sourceStart = panel.SourceStart; speed = panel.Speed <= 0 ? 1.0 : panel.Speed; sourceDuration = panel.SourceDuration;
        }
        else { currentSource = segment.SourceId ?? ""; sourceStart = segment.SourceStart; speed = segment.Speed <= 0 ? 1.0 : segment.Speed; }
        if (string.IsNullOrWhiteSpace(currentSource)) throw new InvalidOperationException("The current segment has no source.");
        // Example: TimelineStart 10, Duration 5 and timelineSeconds 12 give a local offset of 2.
        // At speed 2 that becomes a source offset of 4, and with sourceStart 30 the selected
        // second is 34. A timelineSeconds of 20 clamps to 5.
        var localOffset = Math.Clamp(Math.Max(0, timelineSeconds - segment.TimelineStart), 0, Math.Max(0, segment.Duration));
        var sourceOffset = localOffset * speed;
        // Only the panel path sets sourceDuration, so segment-level requests are not capped here.
        if (sourceDuration is > 0) sourceOffset = Math.Min(sourceOffset, sourceDuration.Value);
        var selectedSecond = Math.Max(0, sourceStart + sourceOffset);
        var link = ResolveReviewSourceLink(ws, project, currentSource, selectedSecond); var browseSourceId = link.BrowseSourceId;
        // The offset is measured in the local browse source when one is available, otherwise in
        // the original source.
        var offset = link.BrowseAvailable ? Math.Max(0, link.BrowseSourceStart) : Math.Max(0, link.OriginalSourceStart);
        var url = link.SourceUrl;
        if (!link.BrowseAvailable && string.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("Neither local media nor an original source URL is available for this segment.");
        // Example: offset 100 gives start 55, while offset 30 clamps to start 0.
        var start = Math.Max(0, offset - 45);
        var sessionFile = SessionFileForToken(doc.Token) ?? throw new InvalidOperationException("Review Session storage is unavailable.");
        var root = Path.Combine(Path.GetDirectoryName(sessionFile)!, "current_source");
        Directory.CreateDirectory(root);
        // Replaces runs of disallowed characters with underscores and trims the ends, so "a b/c"
        // becomes "a_b_c". An id left empty falls back to "source".
        var safe = Regex.Replace(link.BrowseAvailable ? browseSourceId : link.OriginalSourceId, "[^A-Za-z0-9_-]+", "_").Trim('_'); if (string.IsNullOrWhiteSpace(safe)) safe = "source";
        // A start of 55.25 gives the key "55_25" and the file name "<id>_55_25.mp4", so each
        // window start has its own cache entry.
        var key = start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "_");
        var file = $"{safe}_{key}.mp4"; var output = Path.Combine(root, file);
        var tools = new ToolLocator(null); if (tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required to build the current-source preview.");
        // Duration stays 0 for the FFmpeg path and for cache hits, which sends both through the
        // probe below.
        var duration = 0.0;
        // A failed or cancelled build deletes its partial file, so it is never served as a cache
        // hit.
        if (!File.Exists(output))
            try
            {
                if (link.BrowseAvailable)
                {
                    var source = project.Sources.FirstOrDefault(s => StringComparer.Ordinal.Equals(s.Id, browseSourceId))
                        ?? throw new InvalidOperationException($"Source '{browseSourceId}' is no longer registered.");
                    var media = SourceLocalMediaResolver.FindExistingMedia(ws, source);
                    if (string.IsNullOrWhiteSpace(media) || !File.Exists(media)) throw new FileNotFoundException("The local media for the current source is unavailable.");
                    var processRunner = new ProcessRunner(McpBridgeRuntime.Log);
                    // Seeks to start, encodes 180 seconds of the first video stream plus optional
                    // audio, and letterboxes to 640x360 with faststart.
                    var exit = await processRunner.RunAsync(
                        tools.FfmpegPath,
                        ["-hide_banner", "-loglevel", "error", "-ss", start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "-t", "180", "-i", media, "-map", "0:v:0", "-map", "0:a?", "-vf", "scale=640:360:force_original_aspect_ratio=decrease,pad=640:360:(ow-iw)/2:(oh-ih)/2:black", "-c:v", "libx264", "-preset", "veryfast", "-crf", "29", "-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "96k", "-movflags", "+faststart", "-y", output], ct).ConfigureAwait(false);
                    if (exit != 0 || !File.Exists(output)) throw new InvalidOperationException("Could not build the current-source browsing preview.");
                }
                else duration = await new ReviewOnlineCandidateSearchService(ws, tools, McpBridgeRuntime.Log).RebuildBoundedPreviewAsync(url!, start, 180, 180, 1.0, output, ct).ConfigureAwait(false);
            }
            catch { try { File.Delete(output); } catch { } throw; }
        // If probing fails but the file exists, the requested 180-second window length is assumed.
        if (duration <= 0) try { duration = (await new MediaProbeService(tools, McpBridgeRuntime.Log).ProbeAsync(output, ct).ConfigureAwait(false)).DurationSeconds; } catch { duration = File.Exists(output) ? 180 : 0; }
        if (duration <= 0 || !File.Exists(output)) throw new InvalidOperationException("Could not prepare the current-source browsing preview.");
        // browseSelectedSecond is the selected point inside the clip, for example 100 − 55 = 45.
        // The version value changes whenever the file is rewritten.
        return new { segmentId = segment.Id, panelIndex = panelIndex, sourceId = currentSource, browseSourceId, rebaseOffset = start, duration, selectedSourceSecond = Math.Max(0, link.OriginalSourceStart), browseSelectedSecond = Math.Max(0, offset - start), sourceUrl = url, fileName = file, version = File.GetLastWriteTimeUtc(output).Ticks };
    }
}
