using System.Globalization;
using System.Text.Json;

namespace WelleTro;

/// <summary>
/// Applies the project's non-destructive narration edits (insert_pause, remove_range, speed_range,
/// replace_range) to the base narration audio. Edits apply in list order, each to the audio that
/// the earlier ones produced, as SubtitleEditService does for the captions.
/// </summary>
public sealed class NarrationEditService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public NarrationEditService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
        _runner = new ProcessRunner(log);
    }

    /// <summary>
    /// The change in narration length that the edit makes, in seconds.
    /// </summary>
    public async Task<double> EstimateDeltaAsync(FcNarrationEdit edit, CancellationToken ct = default)
    {
        var duration = Math.Max(0, edit.Duration);
        return Kind(edit) switch
        {
            "insert_pause" => duration,
            "remove_range" => -duration,
            "speed_range" => edit.Speed > 0 ? duration / edit.Speed - duration : 0,
            "replace_range" => await ProbeDurationAsync(ReplacementAudio(edit), ct).ConfigureAwait(false) - duration,
            _ => 0
        };
    }

    public async Task<double> ProbeDurationAsync(string path, CancellationToken ct = default) =>
        (await new MediaProbeService(_tools, null).ProbeAsync(path, ct).ConfigureAwait(false)).DurationSeconds;

    /// <summary>
    /// Returns the edited narration (the base narration itself when there are no edits), or null
    /// when the project has no narration. The result is cached under a name keyed on the base
    /// audio, the edit list and every replacement asset.
    /// </summary>
    public async Task<string?> MaterializeAsync(FcProject project, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(project.Narration)) return null;
        var source = _workspace.Resolve(project.Narration);
        if (!File.Exists(source)) throw new FileNotFoundException("Project narration audio was not found.", source);
        if (project.NarrationEdits.Count == 0) return source;
        if (_tools.FfmpegPath is null) throw new InvalidOperationException("FFmpeg is required to apply narration edits. Click Setup / Update Tools.");

        // Cache key: the source path and write time plus the edits as JSON. Changing any edit or
        // rewriting the narration gives a new file name.
        var identity = source + "|" + File.GetLastWriteTimeUtc(source).Ticks + "|" + JsonSerializer.Serialize(project.NarrationEdits, FcJson.Options);
        foreach (var edit in project.NarrationEdits.Where(x => Kind(x) == "replace_range"))
        {
            var asset = ReplacementAudio(edit);
            // A missing replacement counts as 0, so the key changes once the file appears.
            identity += "|" + asset + "|" + (File.Exists(asset) ? File.GetLastWriteTimeUtc(asset).Ticks : 0);
        }
        var editDir = Path.Combine(_workspace.InternalDir, "narration_edits");
        Directory.CreateDirectory(editDir);
        var derived = Path.Combine(editDir, "narration_" + FcHash.Short(identity, 16) + ".wav");
        if (File.Exists(derived)) return derived;

        // A per-run token keeps the step files of concurrent runs apart.
        var token = Guid.NewGuid().ToString("N");
        var current = source;
        var temps = new List<string>();
        try
        {
            for (var i = 0; i < project.NarrationEdits.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var next = Path.Combine(editDir, $"step_{token}_{i}.wav");
                // An edit that changes nothing writes no file, and the next edit reads the same
                // input.
                if (await ApplyAsync(current, project.NarrationEdits[i], next, ct).ConfigureAwait(false))
                {
                    temps.Add(next);
                    current = next;
                }
            }
            // Copy only when no edit produced a file, so the source stays in place. Otherwise the
            // last step is moved; it is still in temps, but after the move File.Exists is false
            // and the cleanup skips it.
            if (ReferenceEquals(current, source)) File.Copy(source, derived, true);
            else File.Move(current, derived, true);
        }
        finally
        {
            // Runs on success and on failure, so intermediate steps never stay behind.
            foreach (var temp in temps)
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
        _log($"Narration edits materialized: {Path.GetFileName(derived)} ({project.NarrationEdits.Count} edit(s)).");
        return derived;
    }

    /// <summary>
    /// Writes the edited audio to output; false when the edit changes nothing.
    /// </summary>
    private async Task<bool> ApplyAsync(string input, FcNarrationEdit edit, string output, CancellationToken ct)
    {
        var kind = Kind(edit);
        var total = await ProbeDurationAsync(input, ct).ConfigureAwait(false);
        var start = Math.Clamp(edit.StartSeconds, 0, total);
        // Both ends lie inside the current audio. Example: 20 s of audio, start 18, duration 5
        // gives 18 to 20.
        var end = Math.Clamp(start + Math.Max(0, edit.Duration), start, total);
        var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error", "-i", input };
        var parts = new List<string>();
        var filters = new List<string>();
        // Every piece gets the same rate, sample format and layout, since concat needs matching
        // inputs.
        const string Format = "aresample=48000,aformat=sample_fmts=s32:channel_layouts=stereo";

        void Slice(double from, double? to)
        {
            var label = "s" + filters.Count;
            var range = to is { } until ? $"start={Seconds(from)}:end={Seconds(until)}" : $"start={Seconds(from)}";
            filters.Add($"[0:a]atrim={range},asetpts=PTS-STARTPTS,{Format}[{label}]");
            parts.Add(label);
        }

        if (start > 0) Slice(0, start);
        switch (kind)
        {
            case "insert_pause":
                // The pause uses the raw duration. Start is clamped, so a start past the end
                // appends the pause.
                if (edit.Duration <= 0) return false;
                filters.Add($"aevalsrc=0|0:s=48000:d={Seconds(edit.Duration)},{Format}[pause]");
                parts.Add("pause");
                if (start < total) Slice(start, null);
                break;
            case "remove_range":
                if (end <= start) return false;
                if (end < total) Slice(end, null);
                break;
            case "speed_range":
                // Speeds within 0.0005 of 1 count as no change.
                if (end <= start || edit.Speed <= 0 || Math.Abs(edit.Speed - 1) < 0.0005) return false;
                filters.Add($"[0:a]atrim=start={Seconds(start)}:end={Seconds(end)},asetpts=PTS-STARTPTS,{Tempo(edit.Speed)},{Format}[speed]");
                parts.Add("speed");
                if (end < total) Slice(end, null);
                break;
            case "replace_range":
                // The replacement fills start to end at its own length.
                var asset = ReplacementAudio(edit);
                if (!File.Exists(asset)) throw new FileNotFoundException("Narration replacement audio was not found: " + edit.Asset, asset);
                args.AddRange(["-i", asset]);
                filters.Add($"[1:a]{Format}[replacement]");
                parts.Add("replacement");
                if (end < total) Slice(end, null);
                break;
            default:
                return false;
        }
        // When nothing remains, as with a remove covering all the audio, concat still needs one
        // input: 0.05 s of silence.
        if (parts.Count == 0) filters.Add($"aevalsrc=0|0:s=48000:d=0.05,{Format}[empty]");
        var inputs = parts.Count == 0 ? "[empty]" : string.Concat(parts.Select(x => "[" + x + "]"));
        filters.Add($"{inputs}concat=n={Math.Max(1, parts.Count)}:v=0:a=1[out]");
        args.AddRange(["-filter_complex", string.Join(";", filters), "-map", "[out]", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s24le", output]);
        if (await _runner.RunAsync(_tools.FfmpegPath, args, ct, null, false, true).ConfigureAwait(false) != 0 || !File.Exists(output))
            throw new InvalidOperationException($"Could not apply narration edit '{edit.Id}' ({kind}).");
        return true;
    }

    private string ReplacementAudio(FcNarrationEdit edit)
    {
        if (string.IsNullOrWhiteSpace(edit.Asset)) throw new InvalidOperationException($"Narration replacement '{edit.Id}' has no audio asset.");
        return _workspace.Resolve(edit.Asset);
    }

    /// <summary>
    /// Case and surrounding spaces are ignored. Unknown kinds estimate 0 and apply as no change.
    /// </summary>
    private static string Kind(FcNarrationEdit edit) => (edit.Type ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Older FFmpeg builds take atempo factors between 0.5 and 2 only, so larger changes are chained.
    /// </summary>
    private static string Tempo(double speed)
    {
        var factors = new List<string>();
        // Example: 5 gives atempo=2,atempo=2,atempo=1.25; 0.2 gives
        // atempo=0.5,atempo=0.5,atempo=0.8.
        while (speed > 2) { factors.Add("atempo=2"); speed /= 2; }
        while (speed < 0.5) { factors.Add("atempo=0.5"); speed /= 0.5; }
        factors.Add("atempo=" + speed.ToString("0.######", CultureInfo.InvariantCulture));
        return string.Join(",", factors);
    }

    /// <summary>
    /// Negative values become 0. Invariant culture keeps a point as the decimal separator.
    /// </summary>
    private static string Seconds(double value) => Math.Max(0, value).ToString("0.######", CultureInfo.InvariantCulture);
}
