/*
 * Checks a project before rendering and starts renders at a chosen quality. Preflight walks the
 * timeline items, their sources and the audio and subtitle assets, collecting lines that start
 * with ERROR: or WARNING:. BuildAsync maps the quality for Shorts projects, keeps only the ERROR
 * lines for non-preview qualities and refuses to render when any remain. Otherwise it and the two
 * other entry points pick BuildSettings and call RenderAsync with a target path and a reuse flag.
 * Media probes are cached per path in _probes for the instance's lifetime, shared by the source
 * and narration checks.
 */
using System.Globalization;

namespace WelleTro;

/// <summary>
/// Builds the video of a render-ready project with ffmpeg. Every timeline item becomes one segment
/// of the quality's frame (its source range at its speed, scaled, cropped or padded by its fit, its
/// overlay drawn), a gap becomes black, the segments are joined, and the narration, the source audio
/// and the music are mixed under them by the timeline audio policy. Segments are cached by their
/// rendered-pixel fingerprint, so a rebuild encodes only what changed.
/// </summary>
public sealed partial class RendererService
{
    private const int RenderRecipeVersion = 1;
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;
    /// <summary>
    /// Probes are keyed by path, ignoring case, and entries are never removed, so a file replaced
    /// at the same path keeps its first probe for this instance's life.
    /// </summary>
    private readonly Dictionary<string, ProbeInfo> _probes = new(StringComparer.OrdinalIgnoreCase);

    public RendererService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        // A null log becomes a no-op, so _log can always be called, and the process runner shares
        // the same sink.
        _log = log ?? (_ => { });
        _runner = new ProcessRunner(_log);
    }

    /// <summary>
    /// The technical checks before a build: every line starts with ERROR: (the build would fail or
    /// be wrong) or WARNING: (it builds, but something deserves a look). With
    /// <paramref name="exactQualityRequested"/>, sources below the project's minimum height are
    /// errors instead of warnings.
    /// </summary>
    public List<string> Preflight(FcProject project, FcProjectState state, bool exactQualityRequested)
    {
        var issues = new List<string>();
        // Missing tools are reported, but the remaining checks still run.
        if (_tools.FfmpegPath is null || _tools.FfprobePath is null)
            issues.Add("ERROR: FFmpeg/FFprobe were not found. Run Setup / Update Tools.");
        // An empty timeline returns at once, so no other checks run and only a tools error can
        // accompany it.
        if (project.Timeline.Count == 0)
        {
            issues.Add("ERROR: the timeline is empty.");
            return issues;
        }
        if (project.Fps is < 1 or > 120)
            issues.Add($"ERROR: project fps {project.Fps} is outside 1-120.");

        var rules = project.QualityRules;
        // Ids are compared ignoring case, so "Intro" and "intro" collide. Only the first duplicate
        // group found is reported.
        var duplicate = project.Timeline.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            issues.Add($"ERROR: duplicate timeline segment id '{duplicate.Key}'.");
        // This set makes the height and quality-review findings appear once per source, while
        // range checks still run for every item that uses that source.
        var checkedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in project.Timeline)
        {
            var label = $"segment '{item.Id}'";
            if (item.Duration <= 0) issues.Add($"ERROR: {label} has no duration.");
            if (item.TimelineStart < 0) issues.Add($"ERROR: {label} starts before 0.");
            if (!TimelineAudioPolicy.IsValidSourceMode(item.SourceAudioMode))
                issues.Add($"ERROR: {label} source_audio_mode '{item.SourceAudioMode}' must be project, on or off.");
            if (!TimelineAudioPolicy.IsValidMusicMode(item.MusicMode))
                issues.Add($"ERROR: {label} music_mode '{item.MusicMode}' must be auto, normal, duck or mute.");
            // The type is trimmed and lower-cased, so " Video " is handled as video.
            var type = item.Type.Trim().ToLowerInvariant();
            switch (type)
            {
                case "video":
                    if (item.Speed is < 0.1 or > 8) issues.Add($"ERROR: {label} speed {item.Speed:0.###}x is outside 0.10x-8.00x.");
                    // A layout with at least one panel checks each panel's own source and span.
                    // Otherwise the item's single source is checked.
                    if (item.PanelLayout is { Panels.Count: > 0 } layout)
                    {
                        foreach (var panel in layout.Panels)
                            CheckSourceRange(project, state, panel.SourceId, panel.SourceStart, PanelSpan(item, panel), $"{label} panel '{panel.SourceId}'", issues, checkedSources, exactQualityRequested);
                    }
                    else
                    {
                        // Source time used is duration × speed, so a 10 s item at 2x needs 20 s
                        // from SourceStart. The 0.0001 floor keeps a zero or negative speed from
                        // giving a zero or negative span.
                        CheckSourceRange(project, state, item.SourceId, item.SourceStart, item.Duration * Math.Max(0.0001, item.Speed), label, issues, checkedSources, exactQualityRequested);
                    }
                    // A limit of zero or less turns this warning off.
                    if (rules.WarnClipLongerThanSeconds > 0 && item.Duration > rules.WarnClipLongerThanSeconds)
                        issues.Add($"WARNING: {label} is {item.Duration:0.#}s long (longer than {rules.WarnClipLongerThanSeconds:0.#}s).");
                    // An evidence item needs ActionLock.Verified set to true, and a null lock
                    // counts as unverified. The finding is an error under StrictVisualQa and a
                    // warning otherwise.
                    if (VisualRolePolicy.IsEvidence(item.VisualContract) && item.ActionLock?.Verified != true)
                        issues.Add($"{(project.StrictVisualQa ? "ERROR" : "WARNING")}: {label} must show evidence but has no verified action lock.");
                    break;
                case "image":
                    if (string.IsNullOrWhiteSpace(item.Asset) || !File.Exists(_workspace.Resolve(item.Asset)))
                        issues.Add($"ERROR: {label} image asset '{item.Asset}' was not found.");
                    break;
                // A title and a text item are both text cards, and missing text only warns.
                case "title":
                case "text":
                    if (string.IsNullOrWhiteSpace(item.Text)) issues.Add($"WARNING: {label} is a text card without text.");
                    break;
                case "black":
                    break;
                default:
                    issues.Add($"ERROR: {label} has unknown type '{item.Type}' (video, image, title or black).");
                    break;
            }
            if (item.Overlay is { } overlay)
            {
                if (overlay.FontSize <= 0) issues.Add($"ERROR: {label} overlay font_size must be greater than zero.");
                // The warning needs a positive duration, since a zero duration is already reported
                // as an error above.
                if (overlay.StartSeconds >= item.Duration && item.Duration > 0)
                    issues.Add($"WARNING: {label} overlay starts after the segment ends.");
            }
        }

        // Gaps play black and overlaps cut the earlier item short.
        var ordered = project.Timeline.Where(x => x.Duration > 0).OrderBy(x => x.TimelineStart).ToList();
        // end holds the furthest end reached so far, not the previous item's end. Items at 0–5 and
        // 7–10 report a 2 s gap when MaxVisualGapSeconds is below 2, and items at 0–5 and 4–8
        // report a 1 s overlap.
        var end = 0.0;
        foreach (var item in ordered)
        {
            // The 0.0005 s floor ignores rounding-sized gaps even when the configured maximum gap
            // is zero.
            if (item.TimelineStart - end > Math.Max(0.0005, rules.MaxVisualGapSeconds))
                issues.Add($"WARNING: {item.TimelineStart - end:0.###}s black gap before segment '{item.Id}' at {SourceTimeService.Format(end)}.");
            else if (end - item.TimelineStart > 0.0005)
                issues.Add($"WARNING: segment '{item.Id}' overlaps the previous segment by {end - item.TimelineStart:0.###}s; the earlier one is cut at {SourceTimeService.Format(item.TimelineStart)}.");
            // Taking the maximum keeps end from moving back when a short item lies inside a longer
            // one.
            end = Math.Max(end, item.TimelineStart + item.Duration);
        }

        // CheckAsset skips blank names, so an unset narration or music file raises nothing.
        CheckAsset(project.Narration, "narration", issues);
        CheckAsset(project.Music, "music", issues);
        // A missing subtitle file only warns, unlike the missing audio files reported through
        // CheckAsset.
        if (!string.IsNullOrWhiteSpace(project.Subtitles) && !File.Exists(_workspace.Resolve(project.Subtitles)))
            issues.Add($"WARNING: subtitle file '{project.Subtitles}' was not found.");
        foreach (var part in project.NarrationParts)
            CheckAsset(part.Asset, $"narration part {part.Order}", issues);
        foreach (var narrationOverride in project.NarrationOverrides)
            CheckAsset(narrationOverride.Asset, $"narration override '{narrationOverride.Id}'", issues);
        foreach (var section in project.MusicSections)
        {
            CheckAsset(section.Asset, $"music section '{section.Id}'", issues);
            if (section.Duration <= 0) issues.Add($"ERROR: music section '{section.Id}' has no duration.");
        }
        foreach (var section in project.SourceAudioSections)
        {
            // A section's segment id must match a timeline item id, ignoring case.
            if (!project.Timeline.Any(x => string.Equals(x.Id, section.SegmentId, StringComparison.OrdinalIgnoreCase)))
                issues.Add($"ERROR: source audio section '{section.Id}' refers to missing segment '{section.SegmentId}'.");
        }
        // Narration length is probed only when the file exists and ffprobe is known. The probe
        // runs synchronously because Preflight is not async.
        if (!string.IsNullOrWhiteSpace(project.Narration) && File.Exists(_workspace.Resolve(project.Narration)) && _tools.FfprobePath is not null)
        {
            try
            {
                var narration = ProbeAsync(_workspace.Resolve(project.Narration), CancellationToken.None).GetAwaiter().GetResult();
                // end is the timeline end computed above, and a half-second overrun is tolerated.
                // A 62 s narration over a 60 s timeline reports 2.0 s cut.
                if (narration.DurationSeconds > end + 0.5)
                    issues.Add($"WARNING: narration runs {narration.DurationSeconds - end:0.#}s past the end of the timeline and will be cut.");
            }
            catch (Exception ex) { issues.Add("ERROR: narration could not be read: " + ex.Message); }
        }
        return issues;
    }

    /// <summary>
    /// Renders the project at <paramref name="quality"/> into the Output folder and returns the
    /// file. A Shorts project builds its previews and 1080p outputs in 9:16; the AI 4K quality renders
    /// 1080p segments and upscales each with the AI upscaler. A final quality first runs the preflight
    /// at exact quality and refuses to render when it reports errors.
    /// </summary>
    public async Task<string> BuildAsync(
        FcProject project,
        FcProjectState state,
        BuildQuality quality,
        CancellationToken ct,
        AiUpscaleProfile aiProfile = AiUpscaleProfile.General,
        IProgress<RenderBuildProgress>? progress = null)
    {
        // Quality is mapped first, so preflight, settings and the output name all use the Shorts
        // quality when one applies.
        quality = EffectiveQuality(project, quality);
        // Previews skip preflight entirely. For other qualities, warnings never block the build
        // and only ERROR lines do.
        var errors = quality is BuildQuality.Preview or BuildQuality.PortraitPreview ? []
            : Preflight(project, state, exactQualityRequested: true).Where(x => x.StartsWith("ERROR:", StringComparison.Ordinal)).ToList();
        if (errors.Count > 0)
            throw new InvalidOperationException("The final build was refused by the technical preflight:\n" + string.Join("\n", errors));
        // An fps of zero or less is rendered at 30.
        var settings = BuildSettings.For(quality, project.Fps <= 0 ? 30 : project.Fps, aiProfile);
        Directory.CreateDirectory(_workspace.OutputDir);
        // The file name is the safe project name, an underscore, the settings name and ".mp4",
        // placed in the Output folder.
        var output = Path.Combine(_workspace.OutputDir, FcHash.SafeFileName(project.ProjectName) + "_" + settings.Name + ".mp4");
        _log($"Build {settings.Name}: {settings.Width}x{settings.Height} @ {settings.Fps} fps → {output}");
        // A final build never reuses an earlier assembled file.
        var result = await RenderAsync(project, state, settings, output, reuseExisting: false, ct, progress).ConfigureAwait(false);
        // Subtitles are materialised after the video is rendered, and only when the subtitle file
        // exists.
        if (!string.IsNullOrWhiteSpace(project.Subtitles) && File.Exists(_workspace.Resolve(project.Subtitles)))
            new SubtitleEditService(_workspace, _log).Materialize(project);
        _log($"✓ {settings.Name} build: {result.Segments} segment(s), {result.Duration:0.###}s → {output}");
        return output;
    }

    /// <summary>
    /// Renders the current timeline at preview quality into the project's private review folder
    /// for the browser review. An identical timeline reuses its assembled review file; a changed one
    /// re-encodes only the changed segments.
    /// </summary>
    public async Task<TimelineReviewBuildResult> BuildTimelineReviewAsync(
        FcProject project,
        FcProjectState state,
        CancellationToken ct,
        IProgress<RenderBuildProgress>? progress = null)
    {
        // Review renders pass the review folder as the target and allow reuse. No preflight runs,
        // so a broken timeline fails in rendering rather than here.
        var settings = BuildSettings.For(EffectiveQuality(project, BuildQuality.Preview), project.Fps <= 0 ? 30 : project.Fps);
        var reviewDir = Path.Combine(_workspace.InternalDir, "review_renders");
        var result = await RenderAsync(project, state, settings, reviewDir, reuseExisting: true, ct, progress).ConfigureAwait(false);
        return new TimelineReviewBuildResult(result.Output, result.Segments, result.Duration, result.Reused);
    }

    /// <summary>Renders a project at its preview quality into exactly <paramref name="output"/>.</summary>
    internal async Task<string> RenderClipAsync(FcProject project, FcProjectState state, string output, CancellationToken ct)
    {
        // A clip render skips preflight and reports no progress.
        var settings = BuildSettings.For(EffectiveQuality(project, BuildQuality.Preview), project.Fps <= 0 ? 30 : project.Fps);
        await RenderAsync(project, state, settings, output, reuseExisting: false, ct, null).ConfigureAwait(false);
        return output;
    }

    private static BuildQuality EffectiveQuality(FcProject project, BuildQuality quality)
    {
        // Only an OutputLayout of "shorts", in any case, changes anything, and then only Preview
        // and FullHD are remapped.
        if (!string.Equals(project.OutputLayout, "shorts", StringComparison.OrdinalIgnoreCase)) return quality;
        return quality switch
        {
            BuildQuality.Preview => BuildQuality.PortraitPreview,
            BuildQuality.FullHD => BuildQuality.ShortsFullHD,
            _ => quality
        };
    }

    private void CheckSourceRange(FcProject project, FcProjectState state, string? sourceId, double start, double span, string label,
        List<string> issues, HashSet<string> checkedSources, bool exactQualityRequested)
    {
        // Checks run in order and stop at the first missing link: no id, unknown source, then no
        // media file.
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            issues.Add($"ERROR: {label} has no source_id.");
            return;
        }
        // Sources are looked up by id ignoring case, and the first match wins.
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        if (source is null)
        {
            issues.Add($"ERROR: {label} refers to unknown source '{sourceId}'.");
            return;
        }
        var media = ResolveSourceMedia(source, state);
        if (media is null)
        {
            issues.Add($"ERROR: {label} needs source '{sourceId}', whose media file is missing. Download the source first.");
            return;
        }
        if (start < 0) issues.Add($"ERROR: {label} source_start is negative.");
        // Values already recorded in the state are preferred. Probing only fills a duration or
        // height that is missing, and images are never probed.
        state.Sources.TryGetValue(source.Id, out var known);
        var duration = known?.DurationSeconds ?? 0;
        var height = known?.Height ?? 0;
        if ((duration <= 0 || height <= 0) && _tools.FfprobePath is not null && !IsImage(media))
        {
            try
            {
                var probe = ProbeAsync(media, CancellationToken.None).GetAwaiter().GetResult();
                duration = duration > 0 ? duration : probe.DurationSeconds;
                height = height > 0 ? height : probe.Height;
            }
            catch (Exception ex) { issues.Add($"ERROR: source '{sourceId}' cannot be read: {ex.Message}"); return; }
        }
        // A 0.05 s tolerance applies: start 50 with a 10.1 s span needs 60.1 s, which fails
        // against a 60 s file. An unknown duration skips this check.
        if (duration > 0 && start + span > duration + 0.05)
            issues.Add($"ERROR: {label} needs source '{sourceId}' through {start + span:0.###}s, but the file is {duration:0.###}s long.");
        // Add returns false for an id already seen, so the height and review checks run once per
        // source.
        if (!checkedSources.Add(source.Id)) return;
        // The stricter of the two minimums applies, so a 720 source rule under a 1080 project rule
        // requires 1080.
        var required = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight);
        if (height > 0 && height < required)
        {
            // A source approved below the minimum only warns, even when exact quality is
            // requested.
            var severity = exactQualityRequested && !source.AllowBelowMinimum ? "ERROR" : "WARNING";
            issues.Add($"{severity}: '{sourceId}' is {height}p, below the required {required}p{(source.AllowBelowMinimum ? " (approved below minimum)" : "")}.");
        }
        if (source.QualityReviewPending)
            issues.Add($"WARNING: source '{sourceId}' is waiting for a quality review.");
    }

    private void CheckAsset(string? asset, string what, List<string> issues)
    {
        if (!string.IsNullOrWhiteSpace(asset) && !File.Exists(_workspace.Resolve(asset)))
            issues.Add($"ERROR: {what} file '{asset}' was not found.");
    }

    /// <summary>
    /// A source's media: the project's recorded or conventional file, else the downloaded file the
    /// state remembers.
    /// </summary>
    private string? ResolveSourceMedia(FcSource source, FcProjectState state)
    {
        // The project's own or conventional media file comes first, and the state's downloaded
        // LocalFile is used only when it still exists on disk.
        var media = SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
        if (media is not null) return media;
        if (state.Sources.TryGetValue(source.Id, out var known) && !string.IsNullOrWhiteSpace(known.LocalFile))
        {
            var path = _workspace.Resolve(known.LocalFile);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    private async Task<ProbeInfo> ProbeAsync(string path, CancellationToken ct)
    {
        // A cached probe is returned without running ffprobe again.
        if (_probes.TryGetValue(path, out var known)) return known;
        var probe = await new MediaProbeService(_tools, _log).ProbeAsync(path, ct).ConfigureAwait(false);
        _probes[path] = probe;
        return probe;
    }

    /// <summary>
    /// An explicit positive SourceDuration on the panel wins. Otherwise the span is item duration ×
    /// panel speed, with the same 0.0001 speed floor.
    /// </summary>
    private static double PanelSpan(FcTimelineItem item, FcPanelSource panel)
        => panel.SourceDuration is > 0 and var d ? d : item.Duration * Math.Max(0.0001, panel.Speed);

    /// <summary>
    /// The extension is compared case-insensitively, so ".JPG" counts as an image.
    /// </summary>
    private static bool IsImage(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".gif";

    /// <summary>
    /// The number is formatted with invariant culture and up to six decimals without trailing
    /// zeros, so 2.0 becomes "2" and 1.25 becomes "1.25".
    /// </summary>
    private static string Num(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
