/*
 * Turns a project's timeline into one MP4. PlanSlots lays the items onto a contiguous frame grid
 * starting at frame 0. SegmentKey and AudioKey hash everything that affects each slot's pixels and
 * the whole mix. RenderSegmentAsync builds one ffmpeg filter graph per slot into a file named
 * after its key, and a later run reuses that file. MixAudioAsync layers the source-audio bed,
 * narration, overrides, music and sections into a single AAC track. The concat demuxer then
 * stream-copies the segments next to that track. Every ffmpeg call goes through RunFfmpegAsync,
 * and intermediate files are written under temporary names and moved into place only after
 * success.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WelleTro;

public sealed partial class RendererService
{
    /// <summary>
    /// Sample rate of every audio stage. The bed converts frames to samples with it, so at 30 fps
    /// frame 45 falls at sample 72000.
    /// </summary>
    private const int AudioRate = 48000;
    /// <summary>
    /// Background colours reach the filter strings unquoted, so only 1-24 letters or digits with an
    /// optional '#' pass. Anything containing ':', ',' or spaces falls back to black in Color.
    /// </summary>
    private static readonly Regex SafeColor = new("^#?[0-9A-Za-z]{1,24}$", RegexOptions.CultureInvariant);

    /// <summary>One span of the output: a timeline item, or a black gap when Item is null.</summary>
    private sealed record Slot(FcTimelineItem? Item, int FirstFrame, int Frames, int Fps)
    {
        /// <summary>
        /// Example: FirstFrame 45 at 30 fps starts at 1.5 s. Frames 15 lasts 0.5 s.
        /// </summary>
        public double Start => FirstFrame / (double)Fps;
        public double Duration => Frames / (double)Fps;
        /// <summary>
        /// Used in progress reports and ffmpeg error messages.
        /// </summary>
        public string Name => Item is null ? "gap" : string.IsNullOrWhiteSpace(Item.Name) ? Item.Id : Item.Name;
    }

    /// <summary>
    /// Reused is true only when the whole assembled file was found and nothing was rendered.
    /// </summary>
    private sealed record RenderResult(string Output, int Segments, double Duration, bool Reused);

    /// <summary>
    /// Renders the segments into the settings' cache folder, mixes the audio and joins both. With
    /// <paramref name="reuseExisting"/>, <paramref name="target"/> is a folder and the file is named
    /// by the render's identity, so an unchanged timeline returns its earlier file.
    /// </summary>
    private async Task<RenderResult> RenderAsync(FcProject project, FcProjectState state, BuildSettings settings, string target,
        bool reuseExisting, CancellationToken ct, IProgress<RenderBuildProgress>? progress)
    {
        if (_tools.FfmpegPath is null || _tools.FfprobePath is null)
            throw new InvalidOperationException("FFmpeg/FFprobe were not found. Run Setup / Update Tools.");
        // An empty result comes from a timeline with no items of positive duration, or whose items
        // are all cut away by their successors.
        var slots = PlanSlots(project, settings.Fps);
        if (slots.Count == 0) throw new InvalidOperationException("The timeline has nothing to render.");
        // Numbered narration parts are assembled into the project's narration for this render; the
        // project file is left to its callers.
        await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, saveProject: false, ct).ConfigureAwait(false);
        var cacheDir = Path.Combine(_workspace.CacheDir, settings.Name);
        var workDir = Path.Combine(_workspace.WorkDir, settings.Name);
        Directory.CreateDirectory(cacheDir);
        Directory.CreateDirectory(workDir);
        // The slots are contiguous from frame 0, so the end of the last slot is the total frame
        // count.
        var totalFrames = slots[^1].FirstFrame + slots[^1].Frames;
        var total = totalFrames / (double)settings.Fps;
        // Probed once per render and passed to every segment, so all segments use the same
        // encoder.
        var useNvenc = await FfmpegH264Encoder.CanUseNvencAsync(_tools.FfmpegPath, new ProcessRunner(null), ct).ConfigureAwait(false);

        // Indexed in parallel with slots. The same index names both the cached segment file and
        // its optional base file.
        var keys = slots.Select(slot => SegmentKey(project, state, slot, settings)).ToList();
        var audioKey = AudioKey(project, state, slots);
        string output = target;
        if (reuseExisting)
        {
            Directory.CreateDirectory(target);
            // The name is a hash of every segment key plus the audio key, so an unchanged timeline
            // maps to the same file and returns just below without any ffmpeg work.
            output = Path.Combine(target, "timeline_review_" + FcHash.Short(string.Join("|", keys) + "|" + audioKey, 20) + ".mp4");
            if (File.Exists(output))
            {
                progress?.Report(new RenderBuildProgress(100, "Reusing assembled review", slots.Count, slots.Count));
                return new RenderResult(output, slots.Count, total, true);
            }
        }

        var segmentFiles = new List<string>();
        for (var i = 0; i < slots.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var slot = slots[i];
            var file = Path.Combine(cacheDir, "seg_" + keys[i] + ".mp4");
            // Progress share of the slots already done. With slots of 30, 60 and 30 frames, slot
            // two has done 0.25 and share 0.5, so half of its render reports 85*(0.25+0.25)=42.5.
            var done = slots.Take(i).Sum(x => x.Frames) / (double)totalFrames;
            var share = slot.Frames / (double)totalFrames;
            // The cache test is only that the file exists. It is sound because segments are
            // written to a .partial file and moved into place only after ffmpeg succeeds.
            if (File.Exists(file))
            {
                progress?.Report(new RenderBuildProgress(85 * (done + share), "Reusing cached segment", i + 1, slots.Count, 100, slot.Name));
                segmentFiles.Add(file);
                continue;
            }
            void Report(string stage, double fraction) => progress?.Report(new RenderBuildProgress(
                85 * (done + share * Math.Clamp(fraction, 0, 1)), stage, i + 1, slots.Count, 100 * Math.Clamp(fraction, 0, 1), slot.Name, true));
            // The segment is rendered at half size, and that render fills the first third of the
            // slot's progress. The upscaler then doubles it and fills the last two thirds, since
            // OverallPercent/150 spans 0 to 2/3. At 50 % upscale progress the slot reports 2/3.
            if (settings.AiUpscale)
            {
                // Integer halving, so 1920x1080 becomes 960x540 before the DoubleSize upscale.
                var baseSettings = new BuildSettings
                {
                    Width = settings.Width / 2, Height = settings.Height / 2, Fps = settings.Fps,
                    Preset = settings.Preset, Crf = settings.Crf, Name = settings.Name
                };
                var baseFile = Path.Combine(cacheDir, "base_" + keys[i] + ".mp4");
                // The base render is cached under its own name, so a failed or cancelled upscale
                // can resume without rendering the base again.
                if (!File.Exists(baseFile))
                    await RenderSegmentAsync(project, state, slot, baseSettings, baseFile, workDir, useNvenc, f => Report("Rendering segment", f / 3), ct).ConfigureAwait(false);
                var aiProgress = new Progress<AiVideoUpscaleProgress>(p => Report("AI upscaling segment", 1 / 3d + p.OverallPercent / 150));
                await new AiVideoUpscaleService(_tools, _log).UpscaleAsync(baseFile, file, settings.AiProfile, AiVideoUpscaleTarget.DoubleSize,
                    ct, aiProgress, AiUpscaleResumeMode.Resume, settings.Height).ConfigureAwait(false);
            }
            else
            {
                await RenderSegmentAsync(project, state, slot, settings, file, workDir, useNvenc, f => Report("Rendering segment", f), ct).ConfigureAwait(false);
            }
            segmentFiles.Add(file);
        }

        progress?.Report(new RenderBuildProgress(86, "Mixing audio", slots.Count, slots.Count));
        // The mix is cached in the work folder under the audio key, so a render that changed only
        // pixels reuses it.
        var audio = Path.Combine(workDir, "audio_" + audioKey + ".m4a");
        if (!File.Exists(audio))
            await MixAudioAsync(project, state, slots, total, audio, workDir, ct).ConfigureAwait(false);

        progress?.Report(new RenderBuildProgress(95, "Joining segments", slots.Count, slots.Count));
        // Unique names keep two renders that share a work folder from overwriting each other's
        // list or joined file.
        var list = Path.Combine(workDir, "segments_" + Guid.NewGuid().ToString("N") + ".txt");
        var temp = Path.Combine(workDir, "joined_" + Guid.NewGuid().ToString("N") + ".mp4");
        File.WriteAllLines(list, segmentFiles.Select(ConcatLine), new UTF8Encoding(false));
        try
        {
            // Stream copy with no re-encode. This works because every segment was encoded with the
            // same size, fps and encoder settings. -safe 0 allows the absolute paths in the list,
            // and -t trims the result to the timeline length.
            await RunFfmpegAsync(new List<string>
            {
                "-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-f", "concat", "-safe", "0", "-i", list, "-i", audio,
                "-map", "0:v:0", "-map", "1:a:0", "-c", "copy", "-t", Num(total), "-movflags", "+faststart", temp
            }, "joining the segments", ct).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // The output is replaced only after a successful join, so a failed join leaves any
            // earlier output untouched.
            File.Move(temp, output, overwrite: true);
        }
        finally
        {
            // Runs on failure and cancellation as well. The cached segments and the mix are kept.
            TryDelete(list);
            TryDelete(temp);
        }
        progress?.Report(new RenderBuildProgress(100, "Complete", slots.Count, slots.Count, null, null, true));
        return new RenderResult(output, slots.Count, total, false);
    }

    /// <summary>
    /// Lays the items on a frame grid in timeline order. An item that starts inside the previous
    /// one cuts it there; a gap before an item becomes a black slot.
    /// </summary>
    private static List<Slot> PlanSlots(FcProject project, int fps)
    {
        // Drops items with no duration and sorts them by start time. Equal starts keep their
        // timeline order through the index tie-break.
        var items = project.Timeline.Select((item, index) => (item, index))
            .Where(x => x.item.Duration > 0)
            .OrderBy(x => x.item.TimelineStart).ThenBy(x => x.index).Select(x => x.item).ToList();
        // Rounds half away from zero and clamps negative times: 1.25 s at 30 fps is frame 38, and
        // -1 s is frame 0.
        int Frame(double seconds) => (int)Math.Round(Math.Max(0, seconds) * fps, MidpointRounding.AwayFromZero);
        var slots = new List<Slot>();
        var cursor = 0;
        for (var i = 0; i < items.Count; i++)
        {
            // Example at 30 fps: A at 0 s for 2 s, B at 1.5 s for 2 s, C at 5 s for 1 s. A becomes
            // 0-45 because B cuts it. B becomes 45-105. A 45-frame black gap 105-150 follows, then
            // C at 150-180.
            var start = Math.Max(cursor, Frame(items[i].TimelineStart));
            var end = Frame(items[i].TimelineStart + items[i].Duration);
            if (i + 1 < items.Count) end = Math.Min(end, Frame(items[i + 1].TimelineStart));
            // An item that lies wholly under the previous slot, or is cut to nothing by the next
            // item's start, gets no slot.
            if (end <= start) continue;
            if (start > cursor) slots.Add(new Slot(null, cursor, start - cursor, fps));
            slots.Add(new Slot(items[i], start, end - start, fps));
            cursor = end;
        }
        return slots;
    }

    /// <summary>
    /// Covers everything that changes a segment's pixels: recipe version, output settings, frame
    /// count, the item's fingerprint and the identity of each media file. The slot's start frame is
    /// left out.
    /// </summary>
    private string SegmentKey(FcProject project, FcProjectState state, Slot slot, BuildSettings settings)
    {
        var parts = new List<string>
        {
            RenderRecipeVersion.ToString(CultureInfo.InvariantCulture), settings.Name,
            $"{settings.Width}x{settings.Height}@{settings.Fps}", settings.Preset, settings.Crf.ToString(CultureInfo.InvariantCulture),
            slot.Frames.ToString(CultureInfo.InvariantCulture)
        };
        if (slot.Item is { } item)
        {
            // The rendered-pixel fingerprint without the timeline position, so a segment that only
            // moved (a ripple) keeps its cached render.
            var placed = System.Text.Json.JsonSerializer.Deserialize<FcTimelineItem>(System.Text.Json.JsonSerializer.Serialize(item, FcJson.Options), FcJson.Options)!;
            placed.TimelineStart = 0;
            parts.Add(RenderedVerificationIntegrity.SegmentFingerprint(placed));
            // Path, size and write time of each file, so replacing a source file on disk
            // invalidates the segment.
            foreach (var media in VisualMedia(project, state, item)) parts.Add(MediaIdentity(media));
        }
        return FcHash.Short(string.Join("|", parts), 24);
    }

    private string AudioKey(FcProject project, FcProjectState state, IReadOnlyList<Slot> slots)
    {
        // Unlike the segment key, this includes each slot's first frame and the item's full
        // fingerprint with its timeline position, because a moved item moves its audio too.
        var b = new StringBuilder().Append(RenderRecipeVersion).Append('|');
        b.Append(System.Text.Json.JsonSerializer.Serialize(new
        {
            project.Narration, project.Music, project.MusicAssetStart, project.MusicSections, project.MusicVolume, project.MusicDuckVolume,
            project.MixProjectMusic, project.AutoDuckMusicUnderSourceAudio, project.SourceAudioVolume, project.SourceAudioSections,
            project.MixSourceAudio, project.NarrationOverrides, project.NarrationEdits
        }, FcJson.Options));
        foreach (var slot in slots)
        {
            b.Append('|').Append(slot.FirstFrame).Append(':').Append(slot.Frames);
            if (slot.Item is not { } item) continue;
            b.Append(':').Append(RenderedVerificationIntegrity.SegmentFingerprint(item)).Append(item.SourceAudioMode).Append(item.MusicMode);
            foreach (var media in VisualMedia(project, state, item)) b.Append(MediaIdentity(media));
        }
        // The file identity of the narration, the music, every override and every music section,
        // so re-recording an asset under the same name still changes the key.
        foreach (var asset in new[] { project.Narration, project.Music }
                     .Concat(project.NarrationOverrides.Select(x => x.Asset))
                     .Concat(project.MusicSections.Select(x => x.Asset)))
        {
            if (!string.IsNullOrWhiteSpace(asset)) b.Append('|').Append(MediaIdentity(_workspace.Resolve(asset)));
        }
        return FcHash.Short(b.ToString(), 24);
    }

    /// <summary>The files whose pixels an item shows: its source or asset, or each panel's source.</summary>
    private IEnumerable<string> VisualMedia(FcProject project, FcProjectState state, FcTimelineItem item)
    {
        // For images only the asset counts. Non-video items stop here, and a video contributes one
        // source per panel, or its single source.
        if (item.Type.Equals("image", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Asset))
            yield return _workspace.Resolve(item.Asset);
        if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase)) yield break;
        var ids = item.PanelLayout is { Panels.Count: > 0 } layout ? layout.Panels.Select(x => x.SourceId) : [item.SourceId ?? ""];
        foreach (var id in ids)
        {
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            var media = source is null ? null : ResolveSourceMedia(source, state);
            // A source that is unknown or has no media yields a "missing:" marker, so the key
            // changes once the media appears.
            yield return media ?? "missing:" + id;
        }
    }

    private static string MediaIdentity(string path)
    {
        var info = new FileInfo(path);
        // A file that does not exist is identified by its path alone.
        return info.Exists ? $"{info.FullName}:{info.Length}:{info.LastWriteTimeUtc.Ticks}" : path;
    }

    private async Task RenderSegmentAsync(FcProject project, FcProjectState state, Slot slot, BuildSettings settings, string output,
        string workDir, bool useNvenc, Action<double> onFraction, CancellationToken ct)
    {
        // Builds one ffmpeg command whose filter_complex chains the item's picture into the labels
        // [base], then optionally [over], then [v].
        int w = settings.Width, h = settings.Height, fps = settings.Fps;
        var duration = slot.Duration;
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-progress", "pipe:1", "-nostats" };
        var filters = new List<string>();
        var temporary = new List<string>();
        var item = slot.Item;
        var background = Color(item?.Background);
        var inputs = 0;
        // Each input gets the next index, so the returned label is the video stream of the input
        // just added: the first call gives [0:v], the second [1:v].
        string AddInput(params string[] input) { args.AddRange(input); return $"[{inputs++}:v]"; }

        string current;
        // A gap slot has no item and is treated as type "black".
        var type = item?.Type.Trim().ToLowerInvariant() ?? "black";
        // A video with panels is built entirely from the panel sources; its own SourceId is not
        // used.
        if (item is not null && type == "video" && item.PanelLayout is { Panels.Count: > 0 } layout)
        {
            current = AddPanels(project, state, item, layout, w, h, fps, duration, filters, AddInput);
        }
        else if (item is not null && type is "video" or "image")
        {
            string media;
            if (type == "image")
            {
                media = string.IsNullOrWhiteSpace(item.Asset) ? "" : _workspace.Resolve(item.Asset);
                if (!File.Exists(media)) throw new FileNotFoundException($"Segment '{item.Id}': image asset '{item.Asset}' was not found.", media);
            }
            else
            {
                var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, item.SourceId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"Segment '{item.Id}' refers to unknown source '{item.SourceId}'.");
                media = ResolveSourceMedia(source, state)
                    ?? throw new FileNotFoundException($"Segment '{item.Id}': the media of source '{source.Id}' is missing. Download it first.");
            }
            // Computed once and used for both still and moving media.
            var fit = Fit(item.Fit, w, h, item.PortraitFocusX, background);
            // A video source whose media is a still image is looped like an image asset.
            if (IsImage(media))
            {
                var input = AddInput("-loop", "1", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", media);
                filters.Add($"{input}{fit}[fit]");
            }
            else
            {
                // Floors the speed so the division in setpts and the tempo maths never see zero.
                var speed = Math.Max(0.0001, item.Speed);
                // Reads duration*speed of source plus two frames of slack. For 4 s at speed 2 and
                // 30 fps that is 8 s plus 0.067 s.
                var input = AddInput("-ss", Num(Math.Max(0, item.SourceStart)), "-t", Num(duration * speed + 2.0 / fps), "-i", media);
                // Dividing the timestamps by the speed shortens them: at speed 2, source second 8
                // plays at output second 4.
                filters.Add($"{input}setpts=(PTS-STARTPTS)/{Num(speed)},{fit}[fit]");
            }
            current = "[fit]";
        }
        else if (item is not null && type is "title" or "text")
        {
            // The text is drawn into a temporary PNG and looped as a still input. The PNG is
            // deleted in the finally block.
            var card = Path.Combine(workDir, "card_" + Guid.NewGuid().ToString("N") + ".png");
            temporary.Add(card);
            DrawTextCard(item.Text ?? "", item.Background, w, h, card);
            current = AddInput("-loop", "1", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", card);
        }
        else
        {
            // Gap slots and unknown types render a solid colour source, black unless the
            // background passes Color.
            current = AddInput("-f", "lavfi", "-i", $"color=c={background}:s={w}x{h}:r={fps}");
        }

        var chain = new List<string> { $"fps={fps}" };
        var motion = item?.Motion?.Trim().ToLowerInvariant();
        // The frame-count guard keeps the zoom expression from dividing by zero. With 31 frames,
        // zoom_in goes from 1.0 on frame 0 to 1.1 on frame 30.
        if (motion is "zoom_in" or "zoom_out" && slot.Frames > 1)
        {
            var zoom = motion == "zoom_in" ? $"1+0.1*on/{slot.Frames - 1}" : $"1.1-0.1*on/{slot.Frames - 1}";
            chain.Add($"zoompan=z='{zoom}':x='iw/2-(iw/zoom/2)':y='ih/2-(ih/zoom/2)':d=1:s={w}x{h}:fps={fps}");
        }
        // Repeats the last frame for duration + 1 s, so a source that ends early still fills the
        // slot. The exact -frames:v count then cuts the surplus.
        chain.Add($"tpad=stop_mode=clone:stop_duration={Num(duration + 1)}");
        if (item is not null && string.Equals(item.Transition, "fade", StringComparison.OrdinalIgnoreCase) && item.TransitionDuration > 0)
            chain.Add($"fade=t=in:st=0:d={Num(Math.Min(item.TransitionDuration, duration))}");
        chain.Add("setsar=1");
        filters.Add($"{current}{string.Join(",", chain)}[base]");
        current = "[base]";

        if (item?.Overlay is { } overlay && !string.IsNullOrWhiteSpace(overlay.Text))
        {
            var start = Math.Max(0, overlay.StartSeconds);
            // Without a positive duration the overlay runs past the end of the slot. An overlay
            // that starts at or after the slot's end is skipped entirely.
            var end = overlay.DurationSeconds is > 0 and var d ? start + d : duration + 1;
            if (start < duration)
            {
                var png = Path.Combine(workDir, "overlay_" + Guid.NewGuid().ToString("N") + ".png");
                temporary.Add(png);
                DrawOverlay(overlay, w, h, png);
                var input = AddInput("-loop", "1", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", png);
                filters.Add($"{current}{input}overlay=0:0:enable='between(t,{Num(start)},{Num(end)})'[over]");
                current = "[over]";
            }
        }
        filters.Add($"{current}format=yuv420p[v]");

        // Audio is dropped here because MixAudioAsync builds it separately. -frames:v gives each
        // segment exactly the slot's frame count, which keeps the joined video aligned with the
        // mix.
        args.AddRange(["-filter_complex", string.Join(";", filters), "-map", "[v]", "-an", "-frames:v", slot.Frames.ToString(CultureInfo.InvariantCulture)]);
        FfmpegH264Encoder.AddEncodeArguments(args, useNvenc, settings.Crf, settings.Preset);
        // ffmpeg writes to a .partial file that is moved into place only on success, so a
        // cancelled run never leaves a file that the cache check would reuse.
        var temp = Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output) + ".partial.mp4");
        args.AddRange(["-pix_fmt", "yuv420p", "-r", fps.ToString(CultureInfo.InvariantCulture), "-movflags", "+faststart", temp]);
        try
        {
            // Progress comes from the frame= lines of -progress, turned into a fraction of the
            // slot's frames.
            await RunFfmpegAsync(args, $"rendering segment '{slot.Name}'", ct, frame => onFraction(frame / (double)slot.Frames)).ConfigureAwait(false);
            File.Move(temp, output, overwrite: true);
        }
        finally
        {
            TryDelete(temp);
            foreach (var file in temporary) TryDelete(file);
        }
    }

    /// <summary>
    /// Places each panel's source range in its cell of a columns x rows grid ("2x2", "3x1", ...;
    /// without a readable layout the grid is as square as the panel count allows).
    /// </summary>
    private string AddPanels(FcProject project, FcProjectState state, FcTimelineItem item, FcPanelLayout layout, int w, int h, int fps,
        double duration, List<string> filters, Func<string[], string> addInput)
    {
        var count = layout.Panels.Count;
        var parts = layout.Layout.Split('x', 'X');
        // A layout that cannot be read, or has too few cells, gets the squarest grid instead. Five
        // panels give ceil(sqrt 5)=3 columns and ceil(5/3)=2 rows.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var cols) || !int.TryParse(parts[1], out var rows) || cols < 1 || rows < 1 || cols * rows < count)
        {
            cols = (int)Math.Ceiling(Math.Sqrt(count));
            rows = (int)Math.Ceiling(count / (double)cols);
        }
        // The gap is given for 1080-pixel output and scaled to the real height: 12 px becomes 8 px
        // at 720.
        var gap = (int)Math.Round(Math.Max(0, layout.GapPx) * h / 1080.0);
        // At 1920 wide with an 8-pixel gap and 3 columns: (1920-32)/3=629, which is made even as
        // 628.
        var cellW = Even((w - gap * (cols + 1)) / cols);
        var cellH = Even((h - gap * (rows + 1)) / rows);
        // The canvas is the first input. Each panel is overlaid onto the previous result in turn.
        var current = addInput(["-f", "lavfi", "-i", $"color=c={Color(layout.Background)}:s={w}x{h}:r={fps}"]);
        for (var i = 0; i < count; i++)
        {
            var panel = layout.Panels[i];
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, panel.SourceId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Segment '{item.Id}' panel refers to unknown source '{panel.SourceId}'.");
            var media = ResolveSourceMedia(source, state)
                ?? throw new FileNotFoundException($"Segment '{item.Id}': the media of panel source '{source.Id}' is missing.");
            var speed = Math.Max(0.0001, panel.Speed);
            // A panel never reads more source than the slot can show at its speed.
            var span = Math.Min(PanelSpan(item, panel), duration * speed);
            var fit = $"scale={cellW}:{cellH}:force_original_aspect_ratio=increase,crop={cellW}:{cellH}:(in_w-out_w)*{Num(Math.Clamp(panel.FocusX, 0, 1))}:(in_h-out_h)/2,setsar=1";
            var input = IsImage(media)
                ? addInput(["-loop", "1", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", media])
                : addInput(["-ss", Num(Math.Max(0, panel.SourceStart)), "-t", Num(span + 2.0 / fps), "-i", media]);
            filters.Add($"{input}setpts=(PTS-STARTPTS)/{Num(speed)},{fit},fps={fps},tpad=stop_mode=clone:stop_duration={Num(duration + 1)}[p{i}]");
            // Cells fill row by row: panel 4 of a 3-column grid sits in column 1, row 1.
            var x = gap + (i % cols) * (cellW + gap);
            var y = gap + (i / cols) * (cellH + gap);
            // eof_action=repeat keeps a panel's last frame visible when its input ends before the
            // slot does.
            filters.Add($"{current}[p{i}]overlay={x}:{y}:shortest=0:eof_action=repeat[grid{i}]");
            current = $"[grid{i}]";
        }
        return current;
    }

    /// <summary>
    /// "contain" letterboxes into the background colour. Any other value fills the frame and crops,
    /// with focusX choosing the horizontal crop point from 0 (left) to 1 (right).
    /// </summary>
    private static string Fit(string? fit, int w, int h, double focusX, string background)
        => (fit ?? "").Trim().ToLowerInvariant() == "contain"
            ? $"scale={w}:{h}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2:color={background},setsar=1"
            : $"scale={w}:{h}:force_original_aspect_ratio=increase,crop={w}:{h}:(in_w-out_w)*{Num(Math.Clamp(focusX, 0, 1))}:(in_h-out_h)/2,setsar=1";

    private static string Color(string? value)
        => !string.IsNullOrWhiteSpace(value) && SafeColor.IsMatch(value.Trim()) ? value.Trim() : "black";

    /// <summary>
    /// Rounds down to even, with 2 as the minimum: 7 becomes 6, and 1 becomes 2.
    /// </summary>
    private static int Even(int value) => Math.Max(2, value - value % 2);

    /// <summary>
    /// Mixes the timeline's audio: the source audio of every item whose policy enables it (one
    /// sample-exact bed in timeline order), the narration with its overrides, the project music and
    /// music sections under the per-item music level, and the source-audio sections.
    /// </summary>
    private async Task MixAudioAsync(FcProject project, FcProjectState state, IReadOnlyList<Slot> slots, double total, string output,
        string workDir, CancellationToken ct)
    {
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostdin" };
        var filters = new List<string>();
        var labels = new List<string>();
        var temporary = new List<string>();
        var inputs = 0;
        // Brings every input to 48 kHz stereo float so amix receives matching streams.
        const string Stereo = "aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo";
        try
        {
            // The bed goes first and is mixed as it is, because it is already aligned sample by
            // sample to the timeline.
            var bed = await BuildSourceAudioBedAsync(project, state, slots, workDir, temporary, ct).ConfigureAwait(false);
            if (bed is not null)
            {
                args.AddRange(["-i", bed]);
                labels.Add($"[{inputs++}:a]");
            }

            // The narration with the project's narration edits applied.
            var narration = await new NarrationEditService(_workspace, _tools, _log).MaterializeAsync(project, ct).ConfigureAwait(false);
            if (narration is not null)
            {
                args.AddRange(["-i", narration]);
                // The narration is silenced while any override plays. The sum of the between()
                // terms is nonzero inside any override, which makes the volume 0.
                var mute = project.NarrationOverrides.Where(x => x.Duration > 0)
                    .Select(x => $"between(t,{Num(x.TimelineStart)},{Num(x.TimelineStart + x.Duration)})").ToList();
                var gate = mute.Count == 0 ? "" : $",volume='if({string.Join("+", mute)},0,1)':eval=frame";
                filters.Add($"[{inputs++}:a]{Stereo}{gate}[narration]");
                labels.Add("[narration]");
            }
            foreach (var narrationOverride in project.NarrationOverrides.Where(x => x.Duration > 0 && !string.IsNullOrWhiteSpace(x.Asset)))
            {
                args.AddRange(["-i", _workspace.Resolve(narrationOverride.Asset)]);
                var label = $"[override{inputs}]";
                // Each override is trimmed to its duration and delayed to its timeline start on
                // both channels.
                filters.Add($"[{inputs++}:a]{Stereo},atrim=0:{Num(narrationOverride.Duration)},{Delay(narrationOverride.TimelineStart)}{label}");
                labels.Add(label);
            }

            // One envelope string shared by the project music and every music section, so all
            // follow the same per-item levels.
            var envelope = MusicEnvelope(project, slots);
            if (!string.IsNullOrWhiteSpace(project.Music))
            {
                // The project music is not delayed: its MusicAssetStart point plays at timeline
                // zero.
                args.AddRange(["-ss", Num(Math.Max(0, project.MusicAssetStart)), "-i", _workspace.Resolve(project.Music)]);
                filters.Add($"[{inputs++}:a]{Stereo},volume='{envelope}':eval=frame[music]");
                labels.Add("[music]");
            }
            foreach (var section in project.MusicSections.Where(x => x.Duration > 0 && !string.IsNullOrWhiteSpace(x.Asset)))
            {
                // -stream_loop must precede its -i. The atrim below then cuts the endless loop to
                // the section's length.
                if (section.Loop) args.AddRange(["-stream_loop", "-1"]);
                args.AddRange(["-ss", Num(Math.Max(0, section.AssetStart)), "-i", _workspace.Resolve(section.Asset)]);
                var chain = new List<string> { Stereo, $"atrim=0:{Num(section.Duration)}" };
                if (section.FadeIn > 0) chain.Add($"afade=t=in:st=0:d={Num(Math.Min(section.FadeIn, section.Duration))}");
                // The fade-out starts FadeOut seconds before the section ends; for a 10 s section
                // with a 3 s fade-out it starts at 7 s.
                if (section.FadeOut > 0) chain.Add($"afade=t=out:st={Num(Math.Max(0, section.Duration - section.FadeOut))}:d={Num(Math.Min(section.FadeOut, section.Duration))}");
                chain.Add($"volume={Num(Math.Max(0, section.Volume))}");
                chain.Add(Delay(section.TimelineStart));
                // Applied after the delay, so the envelope's t is timeline time.
                chain.Add($"volume='{envelope}':eval=frame");
                var label = $"[section{inputs}]";
                filters.Add($"[{inputs++}:a]{string.Join(",", chain)}{label}");
                labels.Add(label);
            }

            // Sections of 0.0005 s or less are skipped. Sections whose item is unknown, or has no
            // audio, are dropped below.
            foreach (var section in project.SourceAudioSections.Where(x => x.Duration > 0.0005))
            {
                var item = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, section.SegmentId, StringComparison.OrdinalIgnoreCase));
                var media = item is null ? null : await SourceAudioMediaAsync(project, state, item, ct).ConfigureAwait(false);
                if (item is null || media is null) continue;
                var speed = Math.Max(0.0001, item.Speed);
                // Maps timeline time to source time. An item at timeline 5 s, source 10 s, speed
                // 2, with a section at 7 s reads from source 14 s.
                var offset = Math.Max(0, item.SourceStart + (section.TimelineStart - item.TimelineStart) * speed);
                args.AddRange(["-ss", Num(offset), "-t", Num(section.Duration * speed), "-i", media]);
                var label = $"[sourcesection{inputs}]";
                // Section volume is scaled by the project's source-audio volume.
                filters.Add($"[{inputs++}:a]{Tempo(speed)}{Stereo},volume={Num(Math.Max(0, section.Volume) * project.SourceAudioVolume)},{Delay(section.TimelineStart)}{label}");
                labels.Add(label);
            }

            // With nothing to mix, a silent source gives amix one input, so the output still has
            // audio.
            if (labels.Count == 0)
            {
                args.AddRange(["-f", "lavfi", "-i", $"anullsrc=r={AudioRate}:cl=stereo"]);
                labels.Add($"[{inputs++}:a]");
            }
            // normalize=0 keeps every input at its set level. apad and atrim then make the mix
            // exactly the timeline length.
            filters.Add($"{string.Concat(labels)}amix=inputs={labels.Count}:normalize=0:duration=longest,apad,atrim=0:{Num(total)}[mix]");
            var temp = Path.Combine(workDir, "mix_" + Guid.NewGuid().ToString("N") + ".m4a");
            temporary.Add(temp);
            args.AddRange(["-filter_complex", string.Join(";", filters), "-map", "[mix]", "-c:a", "aac", "-b:a", "192k", "-ar", AudioRate.ToString(CultureInfo.InvariantCulture), "-ac", "2", temp]);
            await RunFfmpegAsync(args, "mixing the audio", ct).ConfigureAwait(false);
            File.Move(temp, output, overwrite: true);
        }
        finally
        {
            foreach (var file in temporary) TryDelete(file);
        }
    }

    /// <summary>
    /// One WAV per slot, cut to the slot's exact sample count (the item's source audio where the
    /// policy enables it, silence elsewhere), joined into a single bed. Null when no item plays its
    /// own audio.
    /// </summary>
    private async Task<string?> BuildSourceAudioBedAsync(FcProject project, FcProjectState state, IReadOnlyList<Slot> slots, string workDir,
        List<string> temporary, CancellationToken ct)
    {
        // Panel items and items whose policy disables source audio contribute silence.
        var media = new List<string?>();
        foreach (var slot in slots)
            media.Add(slot.Item is { } item && TimelineAudioPolicy.SourceAudioEnabled(project, item) && item.PanelLayout is not { Panels.Count: > 0 }
                ? await SourceAudioMediaAsync(project, state, item, ct).ConfigureAwait(false)
                : null);
        // No bed when no slot would play source audio.
        if (media.All(x => x is null)) return null;

        var parts = new List<string>();
        // Each slot's sample count is the difference of two rounded absolute positions, so
        // rounding never accumulates. At 30 fps, frames 0-45 give 72000 samples, and frames 45-90
        // end at exactly 144000.
        long Sample(int frame, int fps) => (long)Math.Round(frame / (double)fps * AudioRate, MidpointRounding.AwayFromZero);
        for (var i = 0; i < slots.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var slot = slots[i];
            var samples = Sample(slot.FirstFrame + slot.Frames, slot.Fps) - Sample(slot.FirstFrame, slot.Fps);
            var part = Path.Combine(workDir, $"bed_{Guid.NewGuid():N}.wav");
            temporary.Add(part);
            parts.Add(part);
            var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-nostdin" };
            string chain;
            if (media[i] is { } file && slot.Item is { } item)
            {
                var speed = Math.Max(0.0001, item.Speed);
                // Reads the slot's source span plus 0.1 s of slack. The padding and trimming below
                // fix the exact length.
                args.AddRange(["-ss", Num(Math.Max(0, item.SourceStart)), "-t", Num(slot.Duration * speed + 0.1), "-i", file]);
                // Here the source-audio volume is clamped to 0-1; the section path multiplies it
                // unclamped.
                chain = $"{Tempo(speed)}aresample={AudioRate},volume={Num(Math.Clamp(project.SourceAudioVolume, 0, 1))},";
            }
            else
            {
                args.AddRange(["-f", "lavfi", "-i", $"anullsrc=r={AudioRate}:cl=stereo"]);
                chain = "";
            }
            // apad lengthens short audio and atrim cuts long audio, so every part holds exactly
            // the slot's sample count and the joined bed stays in sync.
            args.AddRange(["-vn", "-af", $"{chain}aformat=sample_fmts=s16:channel_layouts=stereo,apad=whole_len={samples},atrim=end_sample={samples}",
                "-c:a", "pcm_s16le", "-ar", AudioRate.ToString(CultureInfo.InvariantCulture), "-ac", "2", part]);
            await RunFfmpegAsync(args, $"extracting the audio of '{slot.Name}'", ct).ConfigureAwait(false);
        }
        var list = Path.Combine(workDir, $"bed_{Guid.NewGuid():N}.txt");
        var bed = Path.Combine(workDir, $"bed_{Guid.NewGuid():N}.wav");
        temporary.Add(list);
        temporary.Add(bed);
        File.WriteAllLines(list, parts.Select(ConcatLine), new UTF8Encoding(false));
        // All parts share the same PCM format, so they join by stream copy.
        await RunFfmpegAsync(["-y", "-hide_banner", "-loglevel", "error", "-nostdin", "-f", "concat", "-safe", "0", "-i", list, "-c", "copy", bed],
            "joining the source audio", ct).ConfigureAwait(false);
        return bed;
    }

    /// <summary>The item's source file when it is a video with an audio stream.</summary>
    private async Task<string?> SourceAudioMediaAsync(FcProject project, FcProjectState state, FcTimelineItem item, CancellationToken ct)
    {
        if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase)) return null;
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, item.SourceId, StringComparison.OrdinalIgnoreCase));
        var media = source is null ? null : ResolveSourceMedia(source, state);
        if (media is null || IsImage(media)) return null;
        // Probes the file and returns it only when an audio stream is present.
        return (await ProbeAsync(media, ct).ConfigureAwait(false)).HasAudio ? media : null;
    }

    /// <summary>
    /// The music level over timeline time as one flat ffmpeg expression: the level of the first
    /// slot plus every later change from the time it starts.
    /// </summary>
    private static string MusicEnvelope(FcProject project, IReadOnlyList<Slot> slots)
    {
        // Example: slot levels 0.3, 0.3 and 0.1, with the third slot starting at 4 s, give
        // "0.3-0.2*gte(t\,4)". The comma is escaped for the filter string.
        var terms = new StringBuilder();
        double? previous = null;
        foreach (var slot in slots)
        {
            var level = TimelineAudioPolicy.ResolveMusicVolume(project, slot.Item);
            if (previous is null) terms.Append(Num(level));
            else if (Math.Abs(level - previous.Value) > 1e-9)
                terms.Append(level >= previous ? "+" : "-").Append(Num(Math.Abs(level - previous.Value))).Append("*gte(t\\,").Append(Num(slot.Start)).Append(')');
            previous = level;
        }
        // No slots gives a constant level of 0.
        return terms.Length == 0 ? "0" : terms.ToString();
    }

    /// <summary>atempo takes 0.5-100 per instance, so slower speeds chain several.</summary>
    private static string Tempo(double speed)
    {
        // Speed 1 needs no filter. Speed 0.2 chains atempo=0.5, atempo=0.5, atempo=0.8, whose
        // product is 0.2.
        if (Math.Abs(speed - 1) < 1e-6) return "";
        var parts = new List<string>();
        while (speed < 0.5) { parts.Add("atempo=0.5"); speed /= 0.5; }
        parts.Add("atempo=" + Num(speed));
        // The trailing comma lets callers put the result directly in front of the next filter.
        return string.Join(",", parts) + ",";
    }

    private static string Delay(double seconds)
    {
        // Milliseconds for both stereo channels: 2.5 s becomes adelay=2500|2500. Negative times
        // clamp to 0.
        var ms = Math.Max(0, (long)Math.Round(seconds * 1000));
        return $"adelay={ms}|{ms}";
    }

    /// <summary>
    /// A line for the concat list. Backslashes become forward slashes, and each single quote is
    /// closed, escaped and reopened as the demuxer's quoting requires.
    /// </summary>
    private static string ConcatLine(string path) => "file '" + path.Replace('\\', '/').Replace("'", "'\\''") + "'";

    private async Task RunFfmpegAsync(List<string> args, string what, CancellationToken ct, Action<int>? onFrame = null)
    {
        // Keeps the last 8 non-progress lines, which supply the text of the failure message.
        var tail = new Queue<string>();
        var result = await _runner.RunWithResultAsync(_tools.FfmpegPath, args, ct, streamOutput: false, captureOutput: false, outputLineCallback: line =>
        {
            // frame= lines come from -progress and drive the frame callback; only segment renders
            // request them.
            if (line.StartsWith("frame=", StringComparison.Ordinal))
            {
                if (onFrame is not null && int.TryParse(line.AsSpan(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frame)) onFrame(frame);
                return;
            }
            // Other key=value progress lines have no spaces and are dropped, so the tail holds
            // ffmpeg's error text.
            if (line.Contains('=') && !line.Contains(' ')) return;
            tail.Enqueue(line);
            if (tail.Count > 8) tail.Dequeue();
        }).ConfigureAwait(false);
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"FFmpeg failed while {what} (exit code {result.ExitCode}): {string.Join(" ", tail)}");
    }

    private static void TryDelete(string path)
    {
        // A delete that fails is ignored, so cleanup never hides the original exception.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
