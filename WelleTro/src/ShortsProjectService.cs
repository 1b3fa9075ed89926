/*
 * Builds separate Short projects from time ranges of a parent project, writing each one under the
 * workspace's Shorts folder. CreateAsync checks every range against the parent timeline's end
 * before it writes anything. It then calls DeriveAsync once per range. DeriveAsync deep-copies the
 * parent and keeps only the timeline items, sources, music and source-audio sections that overlap
 * the range, shifting each so the range start becomes zero. It also cuts the narration through
 * ffmpeg and slices the subtitles into the child's Assets folder. File paths are rewritten
 * relative to the child's root, so the child reuses the parent's media rather than copying it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>A Short to derive: the exact parent timeline range from start to end, in seconds.</summary>
public sealed record ShortProjectRange(string Title, double StartSeconds, double EndSeconds);

/// <summary>A derived Short: its child project file and the parent range it was cut from.</summary>
public sealed record ShortProject(string Title, string ProjectFile, double StartSeconds, double EndSeconds);

/// <summary>
/// Derives independent 9:16 child projects from ranges of a finished project. Each child gets the
/// timeline items, overlays, music and source-audio sections of its range moved to start at zero,
/// the narration and subtitles of that range cut into its own Assets, and its sources pointing at
/// the parent's already-downloaded media.
/// </summary>
public sealed class ShortsProjectService
{
    /// <summary>
    /// Matches an SRT timing line such as "00:01:02,500 --&gt; 00:01:04,000" and accepts either a
    /// comma or a dot before the milliseconds.
    /// </summary>
    private static readonly Regex SrtTime = new(@"^(?<start>\d{1,2}:\d{2}:\d{2}[,.]\d{3})\s*-->\s*(?<end>\d{1,2}:\d{2}:\d{2}[,.]\d{3})", RegexOptions.CultureInvariant);
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public ShortsProjectService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        // A null log becomes a no-op, so later calls to _log never need a null check; the process
        // runner writes to the same sink.
        _log = log ?? (_ => { });
        _runner = new ProcessRunner(_log);
    }

    public async Task<IReadOnlyList<ShortProject>> CreateAsync(FcProject parent, IReadOnlyList<ShortProjectRange> ranges, CancellationToken ct)
    {
        // The parent's playable end is the latest item end, with negative durations counted as
        // zero. An empty timeline gives 0, so every range then fails the check below.
        var end = parent.Timeline.Count == 0 ? 0 : parent.Timeline.Max(x => x.TimelineStart + Math.Max(0, x.Duration));
        foreach (var range in ranges)
        {
            if (string.IsNullOrWhiteSpace(range.Title)) throw new ArgumentException("Every Short needs a title.");
            // Validation runs over all ranges before any folder is created, so one bad range
            // leaves nothing half-written. Example: with a 60 s timeline, a 50–90 range passes
            // here and is clipped to 60 below.
            if (range.StartSeconds < 0 || range.EndSeconds <= range.StartSeconds || range.StartSeconds >= end)
                throw new ArgumentException($"Short '{range.Title}' needs 0 <= start < end within the {end:0.###}s timeline.");
        }
        var state = _workspace.LoadState();
        var created = new List<ShortProject>();
        foreach (var range in ranges)
        {
            ct.ThrowIfCancellationRequested();
            // The end is clipped to the timeline, and the clipped value is the one stored and
            // logged.
            var stop = Math.Min(range.EndSeconds, end);
            // The folder and file names come from the sanitized title, so two titles that sanitize
            // alike share a folder and the later Short is written over the earlier one.
            var folder = Path.Combine(_workspace.Root, "Shorts", FcHash.SafeFileName(range.Title));
            var file = Path.Combine(folder, ProjectFileTypes.PreferredProjectFileName(FcHash.SafeFileName(range.Title)));
            Directory.CreateDirectory(folder);
            var child = new Workspace(file);
            // The child's state file is saved inside DeriveAsync, before the project file is
            // written on the next line.
            var project = await DeriveAsync(parent, state, child, range.Title, range.StartSeconds, stop, ct).ConfigureAwait(false);
            FcJson.Save(file, project);
            created.Add(new ShortProject(range.Title, file, range.StartSeconds, stop));
            _log($"Short '{range.Title}' ({SourceTimeService.Format(range.StartSeconds)}–{SourceTimeService.Format(stop)}): {project.Timeline.Count} item(s) → {file}");
        }
        return created;
    }

    private async Task<FcProject> DeriveAsync(FcProject parent, FcProjectState state, Workspace child, string title, double start, double stop, CancellationToken ct)
    {
        // A JSON round trip gives a deep copy, so the changes below never touch the parent object.
        var project = JsonSerializer.Deserialize<FcProject>(JsonSerializer.Serialize(parent, FcJson.Options), FcJson.Options)!;
        project.ProjectName = title;
        project.OutputLayout = "shorts";
        project.DerivedFromProject = _workspace.ProjectFile;
        project.DerivedRangeStart = start;
        project.DerivedRangeEnd = stop;
        project.StrictVisualQa = false;
        project.StrictVisualQaState = null;
        // Narration edit data is dropped because the child's narration is rebuilt below as one cut
        // file from the parent's materialized narration.
        project.NarrationParts = [];
        project.NarrationEdits = [];
        project.NarrationWordTimings = [];
        project.NarrationWordTimingFingerprint = null;
        project.AutoBuildNarration = false;

        project.Timeline = [];
        foreach (var item in parent.Timeline.OrderBy(x => x.TimelineStart))
        {
            var from = Math.Max(start, item.TimelineStart);
            var to = Math.Min(stop, item.TimelineStart + item.Duration);
            // Items that overlap the range by less than 1 ms are skipped.
            if (to - from < 0.001) continue;
            var copy = Clone(item);
            // cut is how much of the item lies before the range. It is zero when the item starts
            // inside the range.
            var cut = from - item.TimelineStart;
            copy.TimelineStart = from - start;
            copy.Duration = to - from;
            // Source time moves by cut times playback speed, with speed floored to avoid zero.
            // Example: an item at 10 s with speed 2, in a range starting at 14 s, gets cut 4. It
            // lands at timeline 0 and its SourceStart grows by 8.
            copy.SourceStart = item.SourceStart + cut * Math.Max(0.0001, item.Speed);
            if (copy.PanelLayout is { } layout)
                foreach (var panel in layout.Panels) panel.SourceStart += cut * Math.Max(0.0001, panel.Speed);
            if (copy.Overlay is { } overlay)
            {
                // The overlay end is item-relative; an overlay without a positive duration is
                // treated as having no end.
                var overlayEnd = overlay.DurationSeconds is > 0 and var d ? overlay.StartSeconds + d : double.MaxValue;
                overlay.StartSeconds = Math.Max(0, overlay.StartSeconds - cut);
                // The duration is recomputed so the overlay keeps its original end. Example: start
                // 2 and duration 5 (end 7) with cut 4 becomes start 0 and duration 3.
                if (overlay.DurationSeconds.HasValue) overlay.DurationSeconds = Math.Max(0.001, overlayEnd - cut - overlay.StartSeconds);
            }
            if (!string.IsNullOrWhiteSpace(copy.Asset)) copy.Asset = Relative(child, _workspace.Resolve(copy.Asset));
            // Verification from the parent render does not apply to the new cut, so it is cleared.
            copy.RenderedVerification = null;
            project.Timeline.Add(copy);
        }

        // Items with panels contribute each panel's source id; other items contribute their
        // SourceId, or "" when it is null. Matching ignores case.
        var used = project.Timeline.SelectMany(x => x.PanelLayout is { Panels.Count: > 0 } l ? l.Panels.Select(p => p.SourceId) : [x.SourceId ?? ""])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        project.Sources = project.Sources.Where(x => used.Contains(x.Id)).ToList();
        var childState = new FcProjectState();
        foreach (var source in project.Sources)
        {
            // Each kept source came from the copied parent list, so a match by id is present.
            var original = parent.Sources.First(x => string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase));
            // Media lookup tries three things in order: existing local media, then the file
            // recorded in the parent state, then the source's own LocalFile. If all three fail,
            // LocalFile stays as copied from the parent.
            var media = SourceLocalMediaResolver.FindExistingMedia(_workspace, original)
                ?? (state.Sources.TryGetValue(source.Id, out var known) && !string.IsNullOrWhiteSpace(known.LocalFile) ? _workspace.Resolve(known.LocalFile) : null)
                ?? (string.IsNullOrWhiteSpace(original.LocalFile) ? null : _workspace.Resolve(original.LocalFile));
            if (media is not null) source.LocalFile = Relative(child, media);
            // Only sources the parent state knows get a child state entry; it points at the
            // rewritten LocalFile.
            if (state.Sources.TryGetValue(source.Id, out var sourceState))
                childState.Sources[source.Id] = new FcSourceState
                {
                    LocalFile = source.LocalFile, DownloadedUtc = sourceState.DownloadedUtc, DurationSeconds = sourceState.DurationSeconds,
                    Width = sourceState.Width, Height = sourceState.Height, Fps = sourceState.Fps, SourceUrl = sourceState.SourceUrl
                };
        }
        child.SaveState(childState);

        // Shift passes each copied section its clipped parent-time start, clipped length and the
        // amount trimmed off its front.
        project.MusicSections = Shift(parent.MusicSections, x => x.TimelineStart, x => x.Duration, start, stop, (x, from, length, cut) =>
        {
            x.TimelineStart = from - start;
            x.Duration = length;
            // The music asset offset grows by the trimmed front, so the same audio still plays at
            // the same moment.
            x.AssetStart += cut;
        });
        project.SourceAudioSections = Shift(parent.SourceAudioSections, x => x.TimelineStart, x => x.Duration, start, stop, (x, from, length, _) =>
        {
            x.TimelineStart = from - start;
            x.Duration = length;
        });
        // A source-audio section survives only if the timeline item it names by SegmentId was
        // kept.
        project.SourceAudioSections.RemoveAll(x => !project.Timeline.Any(t => string.Equals(t.Id, x.SegmentId, StringComparison.OrdinalIgnoreCase)));
        project.NarrationOverrides = [];
        if (!string.IsNullOrWhiteSpace(parent.Music))
        {
            project.Music = Relative(child, _workspace.Resolve(parent.Music));
            // The continuous music track starts from the point where the range begins in the
            // parent.
            project.MusicAssetStart = parent.MusicAssetStart + start;
        }
        foreach (var section in project.MusicSections) section.Asset = Relative(child, _workspace.Resolve(section.Asset));

        Directory.CreateDirectory(child.AssetsDir);
        project.Narration = null;
        project.Subtitles = null;
        // Narration is cut only when the parent's narration file exists on disk; the edited
        // version is materialized first.
        var effectiveNarration = !string.IsNullOrWhiteSpace(parent.Narration) && File.Exists(_workspace.Resolve(parent.Narration))
            ? await new NarrationEditService(_workspace, _tools, _log).MaterializeAsync(parent, ct).ConfigureAwait(false)
            : null;
        if (effectiveNarration is not null)
        {
            var narration = Path.Combine(child.AssetsDir, "narration.wav");
            var narrationArgs = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-i", effectiveNarration };
            // These are the overrides that overlap the range; each replaces the base narration for
            // its span.
            var overrides = parent.NarrationOverrides.Where(x => x.Duration > 0 && x.TimelineStart < stop && x.TimelineStart + x.Duration > start).ToList();
            // Each override span becomes a between(t,a,b) term in range-relative seconds, so the
            // volume expression below mutes the base narration there.
            var mute = overrides.Select(o => $"between(t,{Num(Math.Max(start, o.TimelineStart) - start)},{Num(Math.Min(stop, o.TimelineStart + o.Duration) - start)})").ToList();
            // atrim keeps the range from the base narration, and asetpts restarts its timestamps
            // at zero before muting.
            var filters = new List<string> { $"[0:a]atrim={Num(start)}:{Num(stop)},asetpts=PTS-STARTPTS{(mute.Count == 0 ? "" : $",volume='if({string.Join("+", mute)},0,1)':eval=frame")}[n0]" };
            var labels = new List<string> { "[n0]" };
            foreach (var o in overrides)
            {
                var from = Math.Max(start, o.TimelineStart);
                var to = Math.Min(stop, o.TimelineStart + o.Duration);
                narrationArgs.AddRange(["-i", _workspace.Resolve(o.Asset)]);
                // Input 0 is the base narration, and each override adds one input and one label,
                // so labels.Count equals this override's ffmpeg input index.
                var index = labels.Count;
                var delay = (long)Math.Round((from - start) * 1000);
                // The override's own audio is trimmed to the part inside the range and delayed, in
                // milliseconds on both channels, to its place. Example: range 10–40 with an
                // override at 20–26 gives atrim 0:6 and adelay 10000.
                filters.Add($"[{index}:a]atrim={Num(from - o.TimelineStart)}:{Num(to - o.TimelineStart)},asetpts=PTS-STARTPTS,adelay={delay}|{delay}[n{index}]");
                labels.Add($"[n{index}]");
            }
            // normalize=0 keeps the input levels unchanged, and duration=first makes the output
            // length follow the trimmed base narration.
            filters.Add($"{string.Concat(labels)}amix=inputs={labels.Count}:normalize=0:duration=first[out]");
            narrationArgs.AddRange(["-filter_complex", string.Join(";", filters), "-map", "[out]", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", narration]);
            var result = await _runner.RunWithResultAsync(_tools.FfmpegPath, narrationArgs, ct, streamOutput: false).ConfigureAwait(false);
            if (result.ExitCode != 0) throw new InvalidOperationException($"Could not cut the narration for Short '{title}': {result.Output.Trim()}");
            project.Narration = Relative(child, narration);
        }
        if (!string.IsNullOrWhiteSpace(parent.Subtitles) && File.Exists(_workspace.Resolve(parent.Subtitles)))
        {
            // When no edited subtitles are materialized, the parent's subtitle file is sliced
            // directly.
            var effective = new SubtitleEditService(_workspace, _log).Materialize(parent, exportUserCopy: false) ?? _workspace.Resolve(parent.Subtitles);
            var subtitles = Path.Combine(child.AssetsDir, "narration.srt");
            SliceSrt(effective, subtitles, start, stop);
            project.Subtitles = Relative(child, subtitles);
        }
        return project;
    }

    /// <summary>
    /// Keeps items overlapping the range by at least 1 ms as JSON deep copies, and lets the
    /// caller's move action reposition each copy.
    /// </summary>
    private static List<T> Shift<T>(IEnumerable<T> items, Func<T, double> startOf, Func<T, double> durationOf, double start, double stop, Action<T, double, double, double> move)
    {
        var result = new List<T>();
        foreach (var item in items)
        {
            var from = Math.Max(start, startOf(item));
            var to = Math.Min(stop, startOf(item) + durationOf(item));
            if (to - from < 0.001) continue;
            var copy = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item, FcJson.Options), FcJson.Options)!;
            move(copy, from, to - from, from - startOf(item));
            result.Add(copy);
        }
        return result;
    }

    /// <summary>Keeps the cues that show inside the range, clipped to it and moved to start at zero.</summary>
    private static void SliceSrt(string source, string target, double start, double stop)
    {
        var output = new StringBuilder();
        // Line endings are normalized so the blank-line cue separators are found on either
        // platform.
        var lines = File.ReadAllText(source).Replace("\r\n", "\n").Split('\n');
        var number = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            var match = SrtTime.Match(lines[i].Trim());
            // Cue numbers and other lines that are not timing lines are skipped; output cues are
            // renumbered from 1.
            if (!match.Success) continue;
            var text = new List<string>();
            // Text lines are collected up to the next blank line; the loop's increment then steps
            // past that blank.
            for (i++; i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]); i++) text.Add(lines[i]);
            var from = Math.Max(start, Time(match.Groups["start"].Value));
            var to = Math.Min(stop, Time(match.Groups["end"].Value));
            // Cues outside the range, or cut to under 1 ms, are dropped.
            if (to - from < 0.001) continue;
            output.Append(++number).Append('\n').Append(Format(from - start)).Append(" --> ").Append(Format(to - start)).Append('\n')
                .Append(string.Join("\n", text)).Append("\n\n");
        }
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(target, output.ToString(), new UTF8Encoding(false));
    }

    private static double Time(string value)
    {
        // Example: "01:02:03,456" gives 3600 + 120 + 3.456 = 3723.456 seconds.
        var parts = value.Replace(',', '.').Split(':');
        return int.Parse(parts[0], CultureInfo.InvariantCulture) * 3600 + int.Parse(parts[1], CultureInfo.InvariantCulture) * 60
            + double.Parse(parts[2], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Negative values are clamped to zero before formatting as SRT time.
    /// </summary>
    private static string Format(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);

    private static FcTimelineItem Clone(FcTimelineItem item)
        => JsonSerializer.Deserialize<FcTimelineItem>(JsonSerializer.Serialize(item, FcJson.Options), FcJson.Options)!;

    /// <summary>
    /// The path is made relative to the child's root, with forward slashes, so the child project
    /// can reference the parent's files.
    /// </summary>
    private static string Relative(Workspace child, string fullPath) => Path.GetRelativePath(child.Root, Path.GetFullPath(fullPath)).Replace('\\', '/');

    /// <summary>
    /// Invariant culture with up to six decimals keeps ffmpeg filter numbers dot-separated.
    /// Example: 12.5 becomes "12.5".
    /// </summary>
    private static string Num(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
