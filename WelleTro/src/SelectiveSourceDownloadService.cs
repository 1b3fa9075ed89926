/*
 * Fetches only the parts of sources that the Timeline uses and repoints the Timeline at them.
 * BuildPlan turns video rows into merged, padded ranges per source. DownloadAsync then treats each
 * source in one of three ways: it accepts full local media as is; it records a failure for a
 * missing URL or a too-low offered height; or it prepares one clip per range by a yt-dlp section
 * download or an FFmpeg cut, may AI-upscale them, and registers each as a derived source.
 * Counters, issue lists and the loaded state are shared by local functions inside DownloadAsync.
 * Project and state are written once, after every source has been handled.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// One step of a Required Footage run. The counts are ranges, not sources; Fraction covers the
/// whole run.
/// </summary>
public sealed record RequiredFootageProgress(
    string SourceId,
    string Status,
    int CurrentIndex,
    int TotalCount,
    int CompletedCount,
    int FailedCount,
    double Fraction,
    TimeSpan Elapsed,
    TimeSpan? Eta);

/// <summary>
/// Downloads only the source ranges that Timeline video rows use ("required footage"), with small
/// edit handles, registers each range as a derived local clip source and remaps the rows to it.
/// Sources whose full media is already local are production-ready and are left as they are.
/// </summary>
public sealed class SelectiveSourceDownloadService
{
    /// <summary>
    /// Each use is padded by one second on both sides; the start side is clamped at zero.
    /// </summary>
    private const double HandleSeconds = 1.0;
    // Uses closer together than this are fetched as one range.
    private const double MergeGapSeconds = 2.0;

    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly MediaProbeService _probe;
    private readonly Action<string> _log;

    public SelectiveSourceDownloadService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _runner = new ProcessRunner(log);
        _probe = new MediaProbeService(tools, log);
        _log = log;
    }

    /// <summary>
    /// End is mutable because merging a later use extends it; Items are the rows later moved onto
    /// this range's clip.
    /// </summary>
    private sealed class RequiredRange
    {
        public double Start { get; set; }
        public double End { get; set; }
        public List<FcTimelineItem> Items { get; } = new();
        public double Duration => Math.Max(0, End - Start);
    }

    /// <summary>
    /// A prepared clip on disk with its probe result; Info.Height drives the quality checks.
    /// </summary>
    private sealed record PreparedClip(RequiredRange Range, string File, ProbeInfo Info);

    public async Task<RequiredFootageResult> DownloadAsync(
        FcProject project,
        CancellationToken ct,
        Action<RequiredFootageProgress>? progress = null,
        IReadOnlyCollection<string>? onlySourceIds = null,
        RequiredFootageQualityFallbackMode qualityFallback = RequiredFootageQualityFallbackMode.None,
        AiUpscaleProfile aiProfile = AiUpscaleProfile.General)
    {
        var plan = BuildPlan(project, onlySourceIds);
        var totalRanges = plan.Sum(x => x.Ranges.Count);
        // Nothing to do: returns before the state is loaded, so nothing is saved.
        if (totalRanges == 0)
            return new RequiredFootageResult(0, 0, 0, 0, 0, "", "No Timeline video rows use the selected source(s); nothing to download.",
                Array.Empty<RequiredFootageQualityIssue>(), Array.Empty<RequiredFootageTransportIssue>());

        var state = _workspace.LoadState();
        var qualityIssues = new List<RequiredFootageQualityIssue>();
        var transportIssues = new List<RequiredFootageTransportIssue>();
        var derivedSources = new List<(FcSource Original, FcSource Derived, RequiredRange Range)>();
        // completed and failed count ranges, failedSources counts sources, and clipCount counts
        // clips registered as derived sources.
        int completed = 0, failed = 0, clipCount = 0, failedSources = 0;
        var timer = Stopwatch.StartNew();

        void Report(string sourceId, string status)
        {
            // The ETA is elapsed time per finished range times the ranges left: 4 of 10 done in 20
            // s gives 5 s × 6 = 30 s. The current index is done + 1, capped at the total.
            var done = completed + failed;
            // The ETA uses the average time of the ranges finished so far.
            TimeSpan? eta = done > 0 && done < totalRanges
                ? TimeSpan.FromSeconds(timer.Elapsed.TotalSeconds / done * (totalRanges - done))
                : done >= totalRanges ? TimeSpan.Zero : null;
            progress?.Invoke(new RequiredFootageProgress(sourceId, status, Math.Min(totalRanges, done + 1), totalRanges,
                completed, failed, Math.Clamp(done / (double)totalRanges, 0, 1), timer.Elapsed, eta));
        }

        foreach (var (source, ranges) in plan)
        {
            ct.ThrowIfCancellationRequested();
            // The stricter of the two minimums applies: a source needing 720 in a project needing
            // 1080 must reach 1080.
            var requiredHeight = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight);
            // Full local media is production-ready as it is, unless it is below the minimum and
            // the caller asked for its used ranges to be AI-upscaled.
            var local = FindLocalMedia(source, state);
            // The probe runs only in AiUpscale mode, because the || short-circuits. All of the
            // source's ranges count as completed at once, and any earlier failure record for it is
            // cleared.
            if (local is not null &&
                (qualityFallback != RequiredFootageQualityFallbackMode.AiUpscale ||
                 (await _probe.ProbeAsync(local, ct).ConfigureAwait(false)).Height >= requiredHeight))
            {
                completed += ranges.Count;
                state.RequiredFootageFailures.Remove(source.Id);
                Report(source.Id, "Local production media ✓");
                continue;
            }
            // Without local media a URL is the only way to get footage, so every range of the
            // source fails.
            if (local is null && string.IsNullOrWhiteSpace(source.Url))
            {
                RecordTransportFailure(source, ranges, "The source has neither a URL nor local media.");
                continue;
            }

            var prepared = new List<PreparedClip>();
            var rangeFailures = new List<string>();
            var highest = 0;
            // Offered heights are queried only for remote sources; local media reaches the cut
            // loop only when it is below the minimum in AiUpscale mode.
            if (local is null)
            {
                Report(source.Id, "Reading available formats…");
                highest = await QueryHighestHeightAsync(source.Url, ct).ConfigureAwait(false);
                // A site that names no heights is checked again on the downloaded clips below.
                if (highest > 0 && highest < requiredHeight && qualityFallback == RequiredFootageQualityFallbackMode.None)
                {
                    // In the other fallback modes the download goes on, and the height decision is
                    // made on the probed clips below.
                    RecordQualityFailure(source, ranges, highest);
                    continue;
                }
            }

            foreach (var range in ranges)
            {
                ct.ThrowIfCancellationRequested();
                Report(source.Id, $"{(local is null ? "Downloading" : "Cutting")} {SourceTimeService.Format(range.Start)}–{SourceTimeService.Format(range.End)}…");
                try
                {
                    // Each range is cut from the local file or downloaded as a section, then
                    // probed.
                    var file = local is null
                        ? await DownloadRangeAsync(source, range, ct).ConfigureAwait(false)
                        : await CutLocalRangeAsync(source, local, range, ct).ConfigureAwait(false);
                    prepared.Add(new PreparedClip(range, file, await _probe.ProbeAsync(file, ct).ConfigureAwait(false)));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the whole run instead of being counted as a failed range.
                    throw;
                }
                catch (Exception ex)
                {
                    // One failed range does not stop the source's other ranges; the last message
                    // becomes the source's transport reason below.
                    rangeFailures.Add(ex.Message);
                    failed++;
                    Report(source.Id, "Range failed — " + ex.Message);
                }
            }

            // The lowest clip height decides, so a single low clip marks the whole source; with no
            // clips it is 0 and no height check applies.
            var clipHeight = prepared.Count == 0 ? 0 : prepared.Min(x => x.Info.Height);
            var belowMinimum = clipHeight > 0 && clipHeight < requiredHeight;
            if (belowMinimum && qualityFallback == RequiredFootageQualityFallbackMode.None)
            {
                // Rejecting the source on quality discards its clips. RecordQualityFailure counts
                // all of its ranges as failed, so the range failures already counted are
                // subtracted first: 5 ranges with 1 failed go 1 → 0 → 5, not 6.
                foreach (var clip in prepared) TryDelete(clip.File);
                failed -= rangeFailures.Count;
                RecordQualityFailure(source, ranges, Math.Max(highest, clipHeight));
                continue;
            }
            if (belowMinimum && qualityFallback == RequiredFootageQualityFallbackMode.AiUpscale)
            {
                // Each clip is replaced by its upscaled version. UpscaleClipAsync throws when the
                // result is still too low, and that exception is not caught here, so it ends the
                // run before anything is saved.
                for (var i = 0; i < prepared.Count; i++)
                {
                    Report(source.Id, "AI upscaling " + Path.GetFileName(prepared[i].File) + "…");
                    prepared[i] = await UpscaleClipAsync(prepared[i], aiProfile, requiredHeight, ct).ConfigureAwait(false);
                }
                // After upscaling, the derived sources are not flagged as below minimum.
                belowMinimum = false;
            }

            foreach (var clip in prepared)
            {
                // In AllowBelowMinimum and ReviewLater modes belowMinimum is still true here and
                // becomes a flag on the derived source.
                var derived = RegisterDerivedSource(project, state, source, clip, aiProfile, qualityFallback, belowMinimum);
                derivedSources.Add((source, derived, clip.Range));
                clipCount++;
                completed++;
                Report(source.Id, $"Ready {clip.Info.Width}×{clip.Info.Height} ✓");
            }

            // On partial success only the ranges without a clip are recorded, and countProgress is
            // false because each was already counted when it failed; full success clears the
            // source's failure record.
            if (rangeFailures.Count > 0)
                RecordTransportFailure(source, ranges.Where(r => prepared.All(p => p.Range != r)).ToList(),
                    rangeFailures[^1], countProgress: false);
            else
                state.RequiredFootageFailures.Remove(source.Id);
        }

        // Marks every range of the source as failed and stores a "quality" record with the best
        // height found, which is 0 when it is unknown.
        void RecordQualityFailure(FcSource source, List<RequiredRange> ranges, int highestHeight)
        {
            var requiredHeight = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight);
            failed += ranges.Count;
            failedSources++;
            qualityIssues.Add(new RequiredFootageQualityIssue(source.Id, requiredHeight, highestHeight, ranges.Count,
                ranges.Sum(x => x.Duration), ranges.Sum(x => x.Items.Count), null, null));
            // Keyed by source id, so the record replaces any earlier one and holds only the latest
            // outcome per source.
            state.RequiredFootageFailures[source.Id] = new FcRequiredFootageFailureState
            {
                Kind = "quality",
                FailedRangeCount = ranges.Count,
                RequiredHeight = requiredHeight,
                HighestAvailableHeight = highestHeight,
                Reason = $"The best offered quality is {highestHeight}p, below the required {requiredHeight}p.",
                UpdatedUtc = DateTime.UtcNow
            };
            Report(source.Id, $"Needs replacement ({highestHeight}p < {requiredHeight}p)");
            _log($"✗ Required footage for '{source.Id}': only {highestHeight}p is offered, {requiredHeight}p is required.");
        }

        // countProgress is false when the ranges were already counted one by one in the loop.
        void RecordTransportFailure(FcSource source, List<RequiredRange> ranges, string reason, bool countProgress = true)
        {
            if (countProgress) failed += ranges.Count;
            failedSources++;
            transportIssues.Add(new RequiredFootageTransportIssue(source.Id, ranges.Count, ranges.Sum(x => x.Duration),
                ranges.Sum(x => x.Items.Count), reason));
            state.RequiredFootageFailures[source.Id] = new FcRequiredFootageFailureState
            {
                Kind = "transport",
                FailedRangeCount = ranges.Count,
                RequiredHeight = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight),
                Reason = reason,
                UpdatedUtc = DateTime.UtcNow
            };
            if (countProgress) Report(source.Id, "Failed — " + reason);
            _log($"✗ Required footage for '{source.Id}': {ranges.Count} range(s) failed. {reason}");
        }

        // The Timeline is rewritten only once every clip is in place: derived sources go straight
        // after their original, and each row moves to the clip that holds its range.
        var remapped = 0;
        // Stays empty when no project file existed to copy; it then adds no line to the message.
        var backup = "";
        if (derivedSources.Count > 0)
        {
            foreach (var (original, derived, range) in derivedSources)
            {
                // A derived source found by id in RegisterDerivedSource is already in the list.
                // Each new one is inserted directly after its original, so several clips of one
                // source end up in reverse order of registration.
                if (!project.Sources.Any(x => string.Equals(x.Id, derived.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    var index = project.Sources.FindIndex(x => ReferenceEquals(x, original));
                    project.Sources.Insert(index + 1, derived);
                }
                foreach (var item in range.Items)
                {
                    item.SourceId = derived.Id;
                    // The row's start becomes relative to the clip: a use at 10 s inside a range
                    // starting at 9 s begins 1 s into the clip.
                    item.SourceStart = Math.Max(0, item.SourceStart - range.Start);
                    remapped++;
                }
            }
            // The backup is a timestamped copy of the project file, made before it is overwritten.
            if (File.Exists(_workspace.ProjectFile))
            {
                Directory.CreateDirectory(_workspace.BackupsDir);
                backup = Path.Combine(_workspace.BackupsDir,
                    $"{Path.GetFileNameWithoutExtension(_workspace.ProjectFile)}_before_required_footage_{DateTime.Now:yyyyMMdd_HHmmss_fff}{Path.GetExtension(_workspace.ProjectFile)}");
                File.Copy(_workspace.ProjectFile, backup, true);
            }
            // State first, so the saved project never names a clip whose media state is missing.
            _workspace.SaveState(state);
            FcJson.Save(_workspace.ProjectFile, project);
        }
        else
        {
            _workspace.SaveState(state);
        }

        timer.Stop();
        // plan is not empty here because totalRanges > 0, so the last source's id labels the final
        // report.
        Report(plan[^1].Source.Id, failed == 0 ? "Complete" : $"Complete with {failed} failed range(s)");
        var message = failed == 0
            ? $"Required footage ready: {completed} range(s) from {plan.Count} source(s); {clipCount} clip(s) downloaded, {remapped} Timeline row(s) remapped."
            : $"Required footage incomplete: {failed} of {totalRanges} range(s) failed across {failedSources} source(s); {clipCount} clip(s) downloaded, {remapped} Timeline row(s) remapped." +
              string.Concat(qualityIssues.Select(x => $"\n• {x.SourceId}: best offered {x.HighestAvailableHeight}p < required {x.RequiredHeight}p")) +
              string.Concat(transportIssues.Select(x => $"\n• {x.SourceId}: {x.Reason}"));
        if (!string.IsNullOrWhiteSpace(backup)) message += "\nBackup: " + Path.GetFileName(backup);
        // The first value is the number of planned sources, not the number of sources that
        // succeeded.
        return new RequiredFootageResult(plan.Count, clipCount, failed, failedSources, remapped, backup, message, qualityIssues, transportIssues);
    }

    /// <summary>
    /// Groups the used source time of every Timeline video row by source: each use spans
    /// duration × speed from its start, widened by the handles and merged with its neighbours.
    /// </summary>
    private static List<(FcSource Source, List<RequiredRange> Ranges)> BuildPlan(FcProject project, IReadOnlyCollection<string>? onlySourceIds)
    {
        var plan = new List<(FcSource, List<RequiredRange>)>();
        // A null or empty filter selects every source.
        var rows = project.Timeline
            .Where(x => x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.SourceId))
            .Where(x => onlySourceIds is null || onlySourceIds.Count == 0 || onlySourceIds.Contains(x.SourceId!, StringComparer.OrdinalIgnoreCase));
        foreach (var group in rows.GroupBy(x => x.SourceId!, StringComparer.OrdinalIgnoreCase))
        {
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, group.Key, StringComparison.OrdinalIgnoreCase));
            // Rows whose source id is not in the project are skipped and are not counted anywhere.
            if (source is null) continue;
            var ranges = new List<RequiredRange>();
            foreach (var item in group.OrderBy(x => x.SourceStart))
            {
                var start = Math.Max(0, item.SourceStart - HandleSeconds);
                // The source time used is duration × speed: a 4 s row at speed 2 from 10 s covers
                // 8 s of source, so the range is 9–19 s. Speed is floored at 0.0001 and the used
                // span at 0.05 s.
                var end = item.SourceStart + Math.Max(0.05, item.Duration * Math.Max(0.0001, item.Speed)) + HandleSeconds;
                var last = ranges.LastOrDefault();
                // Rows are sorted by start, so only the last range can absorb a use. A use
                // starting at 20.5 s after a range ending at 19 s is merged (20.5 ≤ 21); Max keeps
                // the end of a long earlier use.
                if (last is not null && start <= last.End + MergeGapSeconds)
                {
                    last.End = Math.Max(last.End, end);
                }
                else
                {
                    last = new RequiredRange { Start = start, End = end };
                    ranges.Add(last);
                }
                last.Items.Add(item);
            }
            // Each source with at least one row gets at least one range.
            plan.Add((source, ranges));
        }
        return plan;
    }

    private string? FindLocalMedia(FcSource source, FcProjectState state)
    {
        // The resolver is asked first. The saved state file is used only while its recorded URL
        // matches the source's current URL, ignoring case.
        var local = SourceLocalMediaResolver.FindExistingMedia(_workspace, source);
        if (local is not null) return local;
        if (state.Sources.TryGetValue(source.Id, out var saved) && !string.IsNullOrWhiteSpace(saved.LocalFile))
        {
            var file = _workspace.Resolve(saved.LocalFile);
            if (File.Exists(file) && string.Equals(saved.SourceUrl ?? "", source.Url ?? "", StringComparison.OrdinalIgnoreCase))
                return file;
        }
        return null;
    }

    private async Task<int> QueryHighestHeightAsync(string url, CancellationToken ct)
    {
        RequireDownloadTools();
        // Asks yt-dlp only for the metadata JSON, with Deno as its JavaScript runtime.
        var json = await _runner.CaptureAsync(_tools.YtDlpPath, new[]
        {
            "--no-playlist", "--dump-single-json", "--skip-download", "--no-warnings",
            "--js-runtimes", "deno:" + _tools.DenoPath!, url
        }, ct).ConfigureAwait(false);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var heights = new List<int>();
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("formats", out var formats) && formats.ValueKind == JsonValueKind.Array)
            {
                foreach (var format in formats.EnumerateArray())
                {
                    var vcodec = format.TryGetProperty("vcodec", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                    // Audio-only formats report a vcodec of "none" and are skipped; formats with
                    // no vcodec field are kept.
                    if (vcodec == "none") continue;
                    if (format.TryGetProperty("height", out var h) && h.ValueKind == JsonValueKind.Number && h.TryGetInt32(out var height))
                        heights.Add(height);
                }
            }
            // 0 means unknown heights; the caller then checks the probed clips instead.
            return heights.Count == 0 ? 0 : heights.Max();
        }
        catch (JsonException)
        {
            // Metadata that cannot be read leaves the height unknown; the range download reports
            // the site's own error.
            return 0;
        }
    }

    private async Task<string> DownloadRangeAsync(FcSource source, RequiredRange range, CancellationToken ct)
    {
        RequireDownloadTools();
        var output = ClipPath(source, range);
        var stem = Path.GetFileNameWithoutExtension(output);
        var dir = Path.GetDirectoryName(output)!;
        // An existing clip with the same stem is reused, so a later run does not download that
        // range again.
        var existing = FindClip(dir, stem);
        if (existing is not null) return existing;

        // The height cap is the preferred height but at least 360; the selector falls back to any
        // best format when none fits under the cap.
        var height = Math.Max(360, source.PreferredHeight);
        // --download-sections takes a "*start-end" time range, and --force-keyframes-at-cuts makes
        // the section start and end at those times.
        var args = new List<string>
        {
            "--no-playlist",
            "--windows-filenames",
            "--merge-output-format", "mp4",
            "--ffmpeg-location", _tools.FfmpegPath!,
            "--js-runtimes", "deno:" + _tools.DenoPath!,
            "-f", $"bestvideo[height<={height}]+bestaudio/best[height<={height}]/bestvideo+bestaudio/best",
            "--download-sections", "*" + Seconds(range.Start) + "-" + Seconds(range.End),
            "--force-keyframes-at-cuts",
            "--no-overwrites",
            "-o", Path.Combine(dir, stem + ".%(ext)s"),
            source.Url
        };
        var result = await _runner.RunWithResultAsync(_tools.YtDlpPath, args, ct, streamOutput: false).ConfigureAwait(false);
        // yt-dlp picks the final extension, so the file is found by stem after the run.
        var file = FindClip(dir, stem);
        if (result.ExitCode != 0 || file is null)
        {
            // The last "ERROR:" line of the output becomes the range's failure message when there
            // is one.
            var error = result.Output
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault(x => x.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
            throw new InvalidOperationException(error ?? $"yt-dlp could not download {Seconds(range.Start)}–{Seconds(range.End)}s (exit code {result.ExitCode}).");
        }
        return file;
    }

    private async Task<string> CutLocalRangeAsync(FcSource source, string local, RequiredRange range, CancellationToken ct)
    {
        // Cutting a local file needs only FFmpeg, not the download tools.
        if (_tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");
        var output = ClipPath(source, range);
        // -ss before -i seeks the input, and re-encoding with libx264 at CRF 10 lets the cut fall
        // on any frame. "0:a?" keeps audio when present, and -y overwrites an earlier output.
        var code = await _runner.RunAsync(_tools.FfmpegPath, new[]
        {
            "-y", "-hide_banner", "-loglevel", "error", "-ss", Seconds(range.Start), "-t", Seconds(range.Duration),
            "-i", local, "-map", "0:v:0", "-map", "0:a?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "10",
            "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", output
        }, ct).ConfigureAwait(false);
        if (code != 0 || !File.Exists(output))
            throw new InvalidOperationException($"FFmpeg could not cut {Seconds(range.Start)}–{Seconds(range.End)}s from the local media.");
        return output;
    }

    private async Task<PreparedClip> UpscaleClipAsync(PreparedClip clip, AiUpscaleProfile profile, int requiredHeight, CancellationToken ct)
    {
        // The ".quality_ai.mp4" suffix is what RegisterDerivedSource and FindClip check for.
        var output = Path.Combine(Path.GetDirectoryName(clip.File)!, Path.GetFileNameWithoutExtension(clip.File) + ".quality_ai.mp4");
        // Doubling is used when it reaches the target, otherwise 2160p: 540p with 1080 required is
        // doubled, 480p goes to 2160.
        var target = clip.Info.Height * 2 >= requiredHeight ? AiVideoUpscaleTarget.DoubleSize : AiVideoUpscaleTarget.UltraHd2160;
        await new AiVideoUpscaleService(_tools, _log)
            .UpscaleAsync(clip.File, output, profile, target, ct, null, AiUpscaleResumeMode.Restart, requiredHeight)
            .ConfigureAwait(false);
        var info = await _probe.ProbeAsync(output, ct).ConfigureAwait(false);
        // The output is probed again and rejected if it still misses the minimum.
        if (info.Height < requiredHeight)
            throw new InvalidOperationException($"AI upscale of '{Path.GetFileName(clip.File)}' produced {info.Height}p, still below the required {requiredHeight}p.");
        return new PreparedClip(clip.Range, output, info);
    }

    private FcSource RegisterDerivedSource(
        FcProject project,
        FcProjectState state,
        FcSource source,
        PreparedClip clip,
        AiUpscaleProfile aiProfile,
        RequiredFootageQualityFallbackMode fallback,
        bool belowMinimum)
    {
        var range = clip.Range;
        var relative = SourceLocalMediaResolver.ToProjectRelativePath(_workspace, clip.File);
        // The id is the clip path's stem, so the same range of the same source gets the same id
        // and updates the existing entry on a later run.
        var id = Path.GetFileNameWithoutExtension(ClipPath(source, range));
        // Both ends are mapped back to the original source. If they land in different originals,
        // the end becomes start plus the range duration.
        var start = SourceTimeService.ResolveOriginalPoint(project, source.Id, range.Start);
        var end = SourceTimeService.ResolveOriginalPoint(project, source.Id, range.End);
        var upscaled = clip.File.EndsWith(".quality_ai.mp4", StringComparison.OrdinalIgnoreCase);
        var derived = project.Sources.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                      ?? new FcSource { Id = id };
        derived.Title = (string.IsNullOrWhiteSpace(source.Title) ? source.Id : source.Title) +
                        $" — {SourceTimeService.Format(range.Start)}–{SourceTimeService.Format(range.End)}";
        derived.Url = source.Url;
        derived.LocalFile = relative;
        derived.Credit = source.Credit;
        derived.CreditUrl = source.CreditUrl;
        derived.PreferredHeight = source.PreferredHeight;
        derived.MinHeight = source.MinHeight;
        // Below-minimum media is flagged according to the fallback mode: accepted in
        // AllowBelowMinimum, held for review in ReviewLater.
        derived.AllowBelowMinimum = belowMinimum && fallback == RequiredFootageQualityFallbackMode.AllowBelowMinimum;
        derived.QualityReviewPending = belowMinimum && fallback == RequiredFootageQualityFallbackMode.ReviewLater;
        derived.DerivedFromSourceId = source.Id;
        derived.DerivedRangeStart = range.Start;
        derived.DerivedRangeEnd = range.End;
        derived.OriginalSourceId = start.OriginalSourceId;
        derived.OriginalRangeStart = start.OriginalTime;
        derived.OriginalRangeEnd = string.Equals(start.OriginalSourceId, end.OriginalSourceId, StringComparison.OrdinalIgnoreCase)
            ? end.OriginalTime
            : start.OriginalTime + range.Duration;
        // The clip's own time starts at zero, matching the relative SourceStart set on remapped
        // rows.
        derived.LocalTimeOrigin = 0;
        derived.Notes = $"Required footage {Seconds(range.Start)}–{Seconds(range.End)}s of '{source.Id}'" +
                        (upscaled ? $", AI-upscaled ({aiProfile})." : ".");
        // Replaces any earlier state for this id with the probed facts of the new clip.
        state.Sources[id] = new FcSourceState
        {
            LocalFile = relative,
            DownloadedUtc = DateTime.UtcNow,
            DurationSeconds = clip.Info.DurationSeconds,
            Width = clip.Info.Width,
            Height = clip.Info.Height,
            Fps = clip.Info.Fps,
            SourceUrl = source.Url ?? ""
        };
        return derived;
    }

    private string ClipPath(FcSource source, RequiredRange range)
    {
        var dir = Path.Combine(_workspace.SourcesDir, "Required");
        Directory.CreateDirectory(dir);
        // The stem is the source id plus the range in whole milliseconds: source "a" with range
        // 9–19 s gives "a__req_9000_19000" before SafeFileName.
        var stem = FcHash.SafeFileName($"{source.Id}__req_{Math.Round(range.Start * 1000):0}_{Math.Round(range.End * 1000):0}");
        return Path.Combine(dir, stem + ".mp4");
    }

    /// <summary>
    /// Upscaled outputs are skipped so the plain clip is found; when several extensions match, the
    /// largest file wins.
    /// </summary>
    private static string? FindClip(string dir, string stem) =>
        Directory.EnumerateFiles(dir, stem + ".*")
            .Where(x => x.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".webm", StringComparison.OrdinalIgnoreCase))
            .Where(x => !x.Contains(".quality_ai.", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => new FileInfo(x).Length)
            .FirstOrDefault();

    /// <summary>
    /// All three tools are required even for the metadata query, because both yt-dlp calls pass
    /// FFmpeg or Deno paths.
    /// </summary>
    private void RequireDownloadTools()
    {
        if (_tools.YtDlpPath is null)
            throw new InvalidOperationException("yt-dlp was not found. Click Setup / Update Tools first.");
        if (_tools.FfmpegPath is null)
            throw new InvalidOperationException("FFmpeg was not found. Click Setup / Update Tools first.");
        if (_tools.DenoPath is null)
            throw new InvalidOperationException("Deno was not found. Click Setup / Update Tools first; current YouTube extraction requires a JavaScript runtime.");
    }

    private static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>
    /// Invariant seconds with up to three decimals: 9.5 → "9.5", 12 → "12".
    /// </summary>
    private static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
