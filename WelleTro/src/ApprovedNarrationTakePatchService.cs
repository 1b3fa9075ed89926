/*
 * Splices approved narration takes into an existing chapter WAV and its SRT, so the whole chapter
 * does not have to be synthesized again. The chapter subtitles are read back and must still match
 * the current chapter text. Each approved take's visible text is then mapped onto an exact
 * contiguous run of cues. The matched ranges become replace_range edits that NarrationEditService
 * renders into one WAV, and the cues are rewritten with shifted times. Both results go through
 * temp files before replacing the originals. The return value is the number of takes patched, and
 * 0 whenever any check declines, in which case neither file is touched.
 */
using System.Globalization;
using System.Text;

namespace WelleTro;

internal sealed class ApprovedNarrationTakePatchService
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public ApprovedNarrationTakePatchService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    public async Task<int> TryPatchExistingChapterAsync(
        string chapterWav,
        string chapterSrt,
        string currentProviderText,
        IReadOnlyList<NarrationTakeEntry> approvedTakes,
        IReadOnlyList<NarrationPronunciationEntry> pronunciations,
        CancellationToken ct)
    {
        if (approvedTakes.Count == 0 || !File.Exists(chapterWav) || !File.Exists(chapterSrt)) return 0;
        if (_tools.FfmpegPath is null || _tools.FfprobePath is null) return 0;
        var takes = approvedTakes
            .Where(x => x.Approved)
            .Where(x => File.Exists(NarrationTakeService.ResolveAudio(_workspace, x)))
            .OrderBy(x => x.CreatedUtc)
            .ToArray();
        if (takes.Length == 0) return 0;

        var originalCues = ReadSrt(chapterSrt);
        if (originalCues.Count == 0) return 0;
        var originalVisible = NarrationTextProcessor.ProviderTextToSubtitle(currentProviderText, pronunciations);
        var cuesVisible = string.Join(" ", originalCues.Select(x => x.Text));
        // Compares normalized text, so punctuation, case and spacing differences are ignored; any
        // word change means the cue timings no longer describe the current text.
        if (!EquivalentVisible(originalVisible, cuesVisible))
        {
            _log("Qwen fast retake reuse skipped: the written chapter text changed, so stale chapter audio will not be preserved.");
            return 0;
        }

        var editService = new NarrationEditService(_workspace, _tools, _log);
        var patches = new List<Patch>();
        foreach (var take in takes)
        {
            ct.ThrowIfCancellationRequested();
            var visibleSelection = VisibleTakeText(take, pronunciations);
            // Mapping is all-or-nothing: a single take that cannot be placed aborts the whole
            // patch.
            var span = FindCueSpan(originalCues, visibleSelection);
            if (span is null)
            {
                _log($"Qwen fast retake reuse skipped: approved take {take.Id} could not be mapped exactly to the existing chapter subtitles.");
                return 0;
            }
            var (first, last) = span.Value;
            // Inclusive range test; for example, cues 3–5 and 5–7 overlap on cue 5. Overlaps are
            // rejected because each patch replaces its cues outright and WritePatchedSrt keys
            // patches by first cue.
            if (patches.Any(x => first <= x.LastCue && last >= x.FirstCue))
            {
                _log("Qwen fast retake reuse skipped: approved take ranges overlap.");
                return 0;
            }
            var audio = NarrationTakeService.ResolveAudio(_workspace, take);
            var duration = await editService.ProbeDurationAsync(audio, ct).ConfigureAwait(false);
            // A probed length of 10 ms or less is treated as unusable audio.
            if (duration <= 0.01) return 0;
            List<Cue> takeCues;
            if (!string.IsNullOrWhiteSpace(take.SubtitleFile))
            {
                var subtitlePath = NarrationTakeService.ResolvePath(_workspace, take.SubtitleFile);
                takeCues = File.Exists(subtitlePath) ? ReadSrt(subtitlePath) : [];
            }
            else takeCues = [];
            // Without take subtitles, one cue covering the whole take audio stands in, so the
            // inserted range still has text.
            if (takeCues.Count == 0) takeCues.Add(new Cue(0, duration, visibleSelection.Trim()));
            // Start and End come from the original cue times, so the replaced span runs from the
            // first cue's start to the last cue's end.
            patches.Add(new Patch(first, last, originalCues[first].Start, originalCues[last].End, audio, takeCues, duration, take));
        }
        if (patches.Count == 0) return 0;

        var project = new FcProject
        {
            Narration = Path.GetRelativePath(_workspace.Root, chapterWav).Replace('\\', '/'),
            NarrationEdits = patches
                .OrderByDescending(x => x.Start)
                .Select(x => new FcNarrationEdit
                {
                    Id = "approved_qwen_take_" + x.Take.Id,
                    Type = "replace_range",
                    StartSeconds = x.Start,
                    Duration = Math.Max(0.05, x.End - x.Start),
                    Asset = x.Audio,
                })
                .ToList(),
        };
        var materialized = await editService.MaterializeAsync(project, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(materialized) || !File.Exists(materialized)) return 0;
        // Each temp name carries its own GUID beside the target, so the originals are overwritten
        // only by files that were already fully written.
        var tempWav = chapterWav + ".qwen-retake-" + Guid.NewGuid().ToString("N") + ".tmp.wav";
        var tempSrt = chapterSrt + ".qwen-retake-" + Guid.NewGuid().ToString("N") + ".tmp.srt";
        try
        {
            File.Copy(materialized, tempWav, overwrite: true);
            WritePatchedSrt(tempSrt, originalCues, patches);
            File.Move(tempWav, chapterWav, overwrite: true);
            File.Move(tempSrt, chapterSrt, overwrite: true);
        }
        finally
        {
            // After successful moves the temp files are gone and these calls do nothing; they
            // matter when a copy, write or move throws.
            TryDelete(tempWav);
            TryDelete(tempSrt);
        }
        _log($"⚡ Approved-take reuse: patched {patches.Count} provider-mixed take(s) into the existing narration; no replacement-provider synthesis was required.");
        return patches.Count;
    }

    private static string VisibleTakeText(
        NarrationTakeEntry take,
        IReadOnlyList<NarrationPronunciationEntry> pronunciations)
    {
        // Selection text is preferred; otherwise the provider or chunk text is converted to
        // subtitle form so it can be compared with the cues.
        if (!string.IsNullOrWhiteSpace(take.SelectionText)) return take.SelectionText;
        if (!string.IsNullOrWhiteSpace(take.ProviderText))
            return NarrationTextProcessor.ProviderTextToSubtitle(take.ProviderText, pronunciations);
        return NarrationTextProcessor.ProviderTextToSubtitle(take.ChunkText ?? "", pronunciations);
    }

    /// <summary>
    /// Tries every start cue and extends it by up to 12 cues, returning the first span whose
    /// normalized joined text equals the target exactly.
    /// </summary>
    private static (int First, int Last)? FindCueSpan(IReadOnlyList<Cue> cues, string selection)
    {
        var target = Normalize(selection);
        if (target.Length == 0) return null;
        for (var first = 0; first < cues.Count; first++)
        {
            var joined = new StringBuilder();
            for (var last = first; last < Math.Min(cues.Count, first + 12); last++)
            {
                if (joined.Length > 0) joined.Append(' ');
                joined.Append(cues[last].Text);
                var normalized = Normalize(joined.ToString());
                if (normalized == target) return (first, last);
                // Stops extending once the joined text is more than 48 characters longer than the
                // target; for a 100-character target, that happens past 148 characters.
                if (normalized.Length > target.Length + 48 && !target.StartsWith(normalized, StringComparison.Ordinal)) break;
            }
        }
        return null;
    }

    private static bool EquivalentVisible(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);

    private static string Normalize(string value)
    {
        // Lowercases, then keeps only letters, digits and whitespace, and collapses whitespace
        // runs to single spaces: "Hello,  World!" becomes "hello world".
        var chars = (value ?? "").ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray();
        return string.Join(" ", new string(chars).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }

    private static List<Cue> ReadSrt(string path)
    {
        var result = new List<Cue>();
        // Blocks are split on blank lines after CRLF is normalized; the index line is ignored, and
        // blocks without a parsable timing line or any text are skipped.
        foreach (var block in File.ReadAllText(path).Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n');
            var timingLine = Array.FindIndex(lines, x => x.Contains(" --> ", StringComparison.Ordinal));
            if (timingLine < 0) continue;
            var timing = lines[timingLine].Split(" --> ", StringSplitOptions.TrimEntries);
            if (timing.Length != 2 || !TryParseTime(timing[0], out var start) || !TryParseTime(timing[1], out var end)) continue;
            // Multi-line cue text is joined with spaces.
            var text = string.Join(" ", lines.Skip(timingLine + 1)).Trim();
            if (!string.IsNullOrWhiteSpace(text)) result.Add(new Cue(start, end, text));
        }
        return result;
    }

    private static void WritePatchedSrt(string path, IReadOnlyList<Cue> original, IReadOnlyList<Patch> patches)
    {
        // Each original cue index starts at most one patch, which the overlap check guarantees.
        var byFirst = patches.ToDictionary(x => x.FirstCue);
        var output = new List<Cue>();
        // Running shift in seconds from the patches written so far.
        double offset = 0;
        for (var index = 0; index < original.Count;)
        {
            if (!byFirst.TryGetValue(index, out var patch))
            {
                var cue = original[index];
                output.Add(cue with { Start = cue.Start + offset, End = cue.End + offset });
                index++;
                continue;
            }
            var insertionStart = patch.Start + offset;
            foreach (var cue in patch.TakeCues)
                output.Add(new Cue(insertionStart + cue.Start, insertionStart + Math.Max(cue.Start + 0.05, cue.End), cue.Text));
            // For example, a patch replacing 10.0–14.0 s with 5.5 s of audio adds 1.5 s, so a
            // later cue at 20.0 s is written at 21.5 s.
            offset += patch.AudioDuration - (patch.End - patch.Start);
            index = patch.LastCue + 1;
        }

        // Cues are renumbered from 1 and written as UTF-8 without a byte order mark.
        using var stream = new StreamWriter(path, false, new UTF8Encoding(false));
        for (var index = 0; index < output.Count; index++)
        {
            var cue = output[index];
            stream.WriteLine(index + 1);
            stream.WriteLine($"{FormatTime(cue.Start)} --> {FormatTime(cue.End)}");
            stream.WriteLine(cue.Text);
            stream.WriteLine();
        }
    }

    private static bool TryParseTime(string value, out double seconds)
    {
        seconds = 0;
        // Accepts a comma or a dot before the fraction; for example, "00:01:02,500" becomes 62.5
        // seconds.
        var parts = value.Trim().Replace(',', '.').Split(':');
        if (parts.Length != 3) return false;
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) return false;
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var m)) return false;
        if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) return false;
        seconds = h * 3600 + m * 60 + s;
        return true;
    }

    private static string FormatTime(double seconds)
    {
        // Negative times become 0, and values are rounded to whole milliseconds; 3723.4567 becomes
        // 3723457 ms, written as 01:02:03,457.
        var total = (long)Math.Round(Math.Max(0, seconds) * 1000, MidpointRounding.AwayFromZero);
        var hours = total / 3_600_000;
        total %= 3_600_000;
        var minutes = total / 60_000;
        total %= 60_000;
        var wholeSeconds = total / 1000;
        var milliseconds = total % 1000;
        return $"{hours:00}:{minutes:00}:{wholeSeconds:00},{milliseconds:000}";
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed, so cleanup never hides the exception that triggered the finally
        // block.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private sealed record Cue(double Start, double End, string Text);
    private sealed record Patch(
        int FirstCue,
        int LastCue,
        double Start,
        double End,
        string Audio,
        List<Cue> TakeCues,
        double AudioDuration,
        NarrationTakeEntry Take);
}
