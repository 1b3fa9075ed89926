/*
 * Rewrites a narration WAV so that its spoken ranges reach a consistent integrated loudness while
 * every gap between them keeps its exact length. Ranges come either from timing segments or from
 * SRT cues, with close cues merged. FFmpeg's loudnorm filter measures each range, which is then
 * either re-rendered through a measured gain loop or copied unchanged. Generated silence fills the
 * gaps before, between and after the ranges, and the concat demuxer joins all pieces in a
 * temporary folder beside the audio before the result replaces the original. A whole-file variant
 * runs the same gain loop over the entire duration, and marker files pair a WAV with its size and
 * UTC write time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
namespace WelleTro;

/// <summary>
/// Makes narration audio consistently loud without changing timing, pauses,
/// duration, pitch, or speech cadence.
/// </summary>
public sealed class NarrationLoudnessService
{
    /// <summary>
    /// Integrated loudness speech ranges are pulled toward when anchored to the reference, in
    /// LUFS; also passed as loudnorm's I= when measuring.
    /// </summary>
    private const double TargetLufs = -16.0;
    /// <summary>
    /// Only ever passed to loudnorm as LRA= during measurement; no rendering step here uses it.
    /// </summary>
    private const double TargetLra = 20.0; // cannot shrink genuine dynamic range
    /// <summary>
    /// Passed to loudnorm as TP= only while measuring; rendering enforces its ceiling through the
    /// limiter, and the decisions below compare measured peaks against -1.45 and -1.44 dBTP.
    /// </summary>
    private const double TargetTruePeak = -1.5;
    /// <summary>
    /// Smallest distance from the target that makes a range worth re-rendering; for example, a
    /// range at -16.1 LUFS against -16 is only 0.1 LU off, so it is copied unchanged unless its
    /// peak is above -1.45 dBTP.
    /// </summary>
    private const double MinimumUsefulCorrectionLu = 0.12;
    /// <summary>
    /// The verified loop stops once a pass is within this many LU of the target and its true peak
    /// is at or below -1.44 dBTP.
    /// </summary>
    private const double RenderToleranceLu = 0.20;
    /// <summary>
    /// Upper bound on gain passes per range; the last pass writes straight to the final output even
    /// if it is still outside tolerance.
    /// </summary>
    private const int MaximumCorrectionPasses = 5;
    /// <summary>
    /// Passed to alimiter as limit=, which takes a linear amplitude rather than decibels.
    /// </summary>
    private const double LimiterLinear = 0.841395; // 20 log10(limit) = -1.5 dB

    private readonly ToolLocator _tools;
    private readonly ProcessRunner _runner;
    private readonly Action<string> _log;

    public NarrationLoudnessService(ToolLocator tools, Action<string> log)
    {
        _tools = tools;
        _log = log;
        // The process runner reports through the same log callback as this service.
        _runner = new ProcessRunner(log);
    }

    /// <summary>
    /// Normalises each timed speech chunk in-place.  Silent gaps and pauses
    /// between the chunks are preserved.
    /// </summary>
    public async Task<bool> NormalizeGeneratedChunksInPlaceAsync(
        string audioPath,
        IReadOnlyList<ChatterboxRuntimeService.ChatterboxTimingSegment> segments,
        CancellationToken ct,
        bool anchorToReference = true)
    {
        // Returns false and leaves the file untouched when FFmpeg was not located, the audio is
        // missing, or there are no segments.
        if (_tools.FfmpegPath is null || !File.Exists(audioPath) || segments.Count == 0)
            return false;

        // Segments of 20 ms or less are dropped and the rest are sorted by start, so the take
        // indices built below refer to positions in this filtered, sorted list and not in the
        // caller's list.
        var ranges = segments
            .Where(x => x.EndSeconds > x.StartSeconds + 0.02)
            .OrderBy(x => x.StartSeconds)
            .ToList();
        if (ranges.Count == 0)
            return false;

        double totalDuration;
        try
        {
            // The duration comes from the WAV header; if NAudio cannot read it, the end of the
            // last sorted range is used, so no trailing silence is recreated after that range.
            using var r = new WaveFileReader(audioPath);
            totalDuration = r.TotalTime.TotalSeconds;
        }
        catch
        {
            totalDuration = Math.Max(ranges[^1].EndSeconds, 0.0);
        }

        // Positions of replacement takes flagged to match the speech around them; these are later
        // targeted at the median of the other ranges instead of at their own level.
        var contextMatchedTakes = ranges
            .Select((segment, index) => (segment, index))
            .Where(x => x.segment.IsReplacementTake && x.segment.MatchLoudnessToContext)
            .Select(x => x.index)
            .ToHashSet();
        return await NormalizeRangesInPlaceAsync(
            audioPath,
            ranges.Select(x => (x.StartSeconds, x.EndSeconds)).ToList(),
            totalDuration,
            ct,
            anchorToReference,
            contextMatchedTakes).ConfigureAwait(false);
    }

    /// <summary>
    /// Normalises the speech ranges read from an SRT file, after cues separated by 0.08 s or less
    /// have been merged. No anchor flag is passed, so every range is pulled toward TargetLufs.
    /// </summary>
    public async Task<bool> NormalizeSrtCuesInPlaceAsync(string audioPath, string srtPath, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null || !File.Exists(audioPath) || !File.Exists(srtPath))
            return false;
        var cues = ReadSrtRanges(srtPath);
        if (cues.Count == 0)
            return false;

        double totalDuration;
        try
        {
            using var r = new WaveFileReader(audioPath);
            totalDuration = r.TotalTime.TotalSeconds;
        }
        catch
        {
            // If the header cannot be read, the last merged cue's end stands in for the total
            // length.
            totalDuration = cues[^1].End;
        }

        return await NormalizeRangesInPlaceAsync(audioPath, cues.Select(x => (x.Start, x.End)).ToList(), totalDuration, ct).ConfigureAwait(false);
    }


    /// <summary>
    /// Measures each cue of at least 0.08 s on its own and returns the median input loudness, the
    /// summed duration of the measured cues and their count. Cues that fail to measure are left out
    /// of all three values, and null is returned when none could be measured.
    /// </summary>
    public async Task<SpeechLoudnessProfile?> MeasureSrtSpeechProfileAsync(string audioPath, string srtPath, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null || !File.Exists(audioPath) || !File.Exists(srtPath))
            return null;
        var cues = ReadSrtRanges(srtPath);
        if (cues.Count == 0)
            return null;

        var measurements = new List<double>();
        double speechDuration = 0;
        foreach (var cue in cues)
        {
            ct.ThrowIfCancellationRequested();
            // A 0.05 s cue, for example, is skipped before any FFmpeg call is made.
            double duration = Math.Max(0, cue.End - cue.Start);
            if (duration < 0.08)
                continue;
            var measurement = await MeasureRangeAsync(audioPath, cue.Start, duration, TargetLufs, ct).ConfigureAwait(false);
            if (measurement is not null && double.IsFinite(measurement.InputI))
            {
                measurements.Add(measurement.InputI);
                speechDuration += duration;
            }
        }

        // For cue loudness values of -18, -15 and -14 LUFS, the profile's median is -15.
        return measurements.Count == 0 ? null : new SpeechLoudnessProfile(Median(measurements), speechDuration, measurements.Count);
    }

    public sealed record SpeechLoudnessProfile(double MedianLufs, double SpeechDurationSeconds, int CueCount);

    /// <summary>
    /// Works in two passes over the ranges. The first clamps each range to the file and measures
    /// it, and the second rebuilds the file piece by piece from gap silence and from corrected or
    /// copied speech. Any failure other than cancellation is logged and returns false with the
    /// original WAV untouched, and the temporary folder is removed in every case.
    /// </summary>
    private async Task<bool> NormalizeRangesInPlaceAsync(
        string audioPath,
        IReadOnlyList<(double Start, double End)> ranges,
        double totalDuration,
        CancellationToken ct,
        bool anchorToReference = true,
        IReadOnlySet<int>? contextMatchedTakeIndices = null)
    {
        // The work folder is created next to the audio under a GUID name, so separate runs get
        // separate folders.
        var tempRoot = Path.Combine(Path.GetDirectoryName(audioPath)!, ".weltetec_loudness_" + Guid.NewGuid().ToString("N"));
        var listPath = Path.Combine(tempRoot, "concat.txt");
        var output = Path.Combine(tempRoot, "normalized.wav");
        Directory.CreateDirectory(tempRoot);

        var parts = new List<string>();
        double cursor = 0;
        // The channel count is read once, and every piece is rendered at 48 kHz 16-bit PCM with
        // that count, so all pieces share one format for the concat step.
        var channels = GetOutputChannels(audioPath);

        try
        {
            var measured = new List<SpeechRange>();
            var takeFlags = new List<bool>();
            int sourceIndex = 0;
            foreach (var (startRaw, endRaw) in ranges)
            {
                ct.ThrowIfCancellationRequested();
                // sourceIndex advances for every input range, including ranges skipped below, so
                // it stays aligned with the caller's take indices.
                var isTake = contextMatchedTakeIndices?.Contains(sourceIndex++) == true;
                // Clamping example: a range of -0.5 to 3.2 s in a 3.0 s file becomes 0 to 3.0 s.
                var start = Math.Clamp(startRaw, 0, Math.Max(0, totalDuration));
                var end = Math.Clamp(endRaw, start, Math.Max(start, totalDuration));
                if (end - start < 0.02)
                    continue;
                // A failed measurement is stored as null; the range is still kept and is later
                // copied without a gain change.
                var measurement = await MeasureRangeAsync(audioPath, start, end - start, TargetLufs, ct).ConfigureAwait(false);
                measured.Add(new SpeechRange(start, end, measurement));
                takeFlags.Add(isTake);
            }

            if (measured.Count == 0)
                return false;

            // Context loudness is the median of the measured ranges that are not replacement takes.
            var contextLufs = Median(measured
                .Where((r, k) => !takeFlags[k] && r.Measurement is not null)
                .Select(r => r.Measurement!.InputI));

            var normalizedCount = 0;
            var unchangedCount = 0;
            var finalMeasurements = new List<double>();
            for (int i = 0; i < measured.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var range = measured[i];
                // Clamping the start to the cursor trims any overlap with the previous range, so
                // no audio is written twice; a range starting at 3.9 s after one that ended at 4.0
                // s is cut to start at 4.0 s.
                var start = Math.Clamp(range.Start, cursor, Math.Max(cursor, totalDuration));
                var end = Math.Clamp(range.End, start, Math.Max(start, totalDuration));
                if (end - start < 0.02)
                    continue;

                // Preserve every non-speech interval, including after the final cue.
                if (start - cursor > 0.001)
                {
                    var silence = Path.Combine(tempRoot, $"gap_{i:0000}.wav");
                    if (!await CreateSilenceAsync(silence, start - cursor, channels, ct).ConfigureAwait(false))
                        throw new InvalidOperationException("FFmpeg could not preserve a narration pause while normalising speech volume.");
                    parts.Add(silence);
                }

                var speech = Path.Combine(tempRoot, $"speech_{i:0000}.wav");
                bool ok;
                // When anchored, every range targets -16 LUFS. Otherwise replacement takes target
                // the median of the non-take ranges, and every other range targets its own
                // measured level, so only a peak above -1.45 dBTP makes it re-render. For example,
                // an unanchored non-take at -20 LUFS with a -3 dBTP peak gets a target of -20 and
                // is copied unchanged.
                var rangeTarget = anchorToReference ? TargetLufs
                    : takeFlags[i] ? contextLufs
                    : range.Measurement?.InputI ?? TargetLufs;
                // Ranges whose measurement failed always take the unchanged-copy branch.
                if (range.Measurement is not null &&
                    (Math.Abs(range.Measurement.InputI - rangeTarget) >= MinimumUsefulCorrectionLu ||
                     range.Measurement.InputTp > -1.45))
                {
                    ok = await NormalizeRangeVerifiedAsync(
                        audioPath,
                        speech,
                        start,
                        end - start,
                        rangeTarget,
                        channels,
                        i,
                        ct).ConfigureAwait(false);
                    normalizedCount++;
                }
                else
                {
                    ok = await ExtractRangeAsync(audioPath, speech, start, end - start, channels, ct).ConfigureAwait(false);
                    unchangedCount++;
                }

                if (!ok)
                    throw new InvalidOperationException($"FFmpeg could not prepare narration speech chunk {i + 1}.");
                parts.Add(speech);

                // The rendered piece is re-measured from its own start only to report the final
                // spread; a failed measurement just leaves it out of the summary.
                var after = await MeasureRangeAsync(speech, 0, end - start, TargetLufs, ct).ConfigureAwait(false);
                if (after is not null && double.IsFinite(after.InputI))
                    finalMeasurements.Add(after.InputI);

                // The cursor moves to the end of the range just written, and the next gap is
                // measured from there.
                cursor = end;
            }

            // Trailing silence restores the file's original total length after the last range.
            if (totalDuration - cursor > 0.001)
            {
                var tail = Path.Combine(tempRoot, "tail.wav");
                if (!await CreateSilenceAsync(tail, totalDuration - cursor, channels, ct).ConfigureAwait(false))
                    throw new InvalidOperationException("FFmpeg could not preserve trailing narration silence while normalising speech volume.");
                parts.Add(tail);
            }

            if (parts.Count == 0)
                return false;

            // Each piece becomes a concat-demuxer line; EscapeConcatPath handles quotes in paths,
            // and the list is written as UTF-8 without a byte-order mark.
            File.WriteAllLines(listPath, parts.Select(x => "file '" + EscapeConcatPath(x) + "'"), new System.Text.UTF8Encoding(false));
            // -safe 0 lets the list hold absolute paths. The joined result is written again as 48
            // kHz 16-bit PCM with the chosen channel count.
            var code = await _runner.RunAsync(
                _tools.FfmpegPath,
                new[]
                {
                    "-y", "-hide_banner", "-loglevel", "error",
                    "-f", "concat", "-safe", "0", "-i", listPath,
                    "-ar", "48000", "-ac", channels.ToString(CultureInfo.InvariantCulture),
                    "-c:a", "pcm_s16le",
                    output
                },
                ct).ConfigureAwait(false);

            if (code != 0 || !File.Exists(output))
                return false;

            // The original file is replaced only after FFmpeg succeeded and the output exists.
            File.Move(output, audioPath, overwrite: true);
            // Spread is max minus min of the re-measured pieces; for -16.1, -15.9 and -16.3 LUFS
            // it is 0.4 LU, and it is 0 with fewer than two values.
            var speechSpreadAfter = finalMeasurements.Count >= 2 ? finalMeasurements.Max() - finalMeasurements.Min() : 0;
            _log($"✓ Consistent narration volume v5: {normalizedCount} speech chunk(s) corrected toward {TargetLufs:0} LUFS; {unchangedCount} already on target; measured speech spread {speechSpreadAfter:0.00} LU; pacing gaps preserved.");
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown and not logged as a failure; the finally block still
            // removes the work folder.
            throw;
        }
        catch (Exception ex)
        {
            _log("WARNING: consistent narration volume failed; keeping the original WAV. " + ex.Message);
            return false;
        }
        finally
        {
            // Errors while deleting the folder are ignored so that cleanup cannot replace the
            // method's result.
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Runs the verified gain loop once over the whole file toward TargetLufs and then replaces the
    /// original with the result; unlike the range methods, it writes no silence pieces.
    /// </summary>
    public async Task<bool> NormalizeWholeFileInPlaceAsync(string audioPath, CancellationToken ct)
    {
        if (_tools.FfmpegPath is null || !File.Exists(audioPath))
            return false;

        var tempRoot = Path.Combine(Path.GetDirectoryName(audioPath)!, ".weltetec_whole_loudness_" + Guid.NewGuid().ToString("N"));
        var output = Path.Combine(tempRoot, "normalized.wav");
        Directory.CreateDirectory(tempRoot);

        try
        {
            double duration;
            try
            {
                using var r = new WaveFileReader(audioPath);
                duration = r.TotalTime.TotalSeconds;
            }
            catch
            {
                // An unreadable header gives a duration of 0, which makes the method return false
                // before any FFmpeg call.
                duration = 0;
            }

            if (duration <= 0)
                return false;

            var channels = GetOutputChannels(audioPath);
            if (!await NormalizeRangeVerifiedAsync(
                    audioPath,
                    output,
                    0,
                    duration,
                    TargetLufs,
                    channels,
                    0,
                    ct).ConfigureAwait(false))
                return false;

            File.Move(output, audioPath, overwrite: true);
            _log($"✓ Whole-file narration volume normalised to {TargetLufs:0} LUFS: {Path.GetFileName(audioPath)}");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log("WARNING: whole-file narration normalisation failed; keeping the original WAV. " + ex.Message);
            return false;
        }
        finally
        {
            try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Ignores non-finite values and returns TargetLufs when nothing is left. For an even count it
    /// averages the middle two, so -18, -16, -15 and -12 give -15.5.
    /// </summary>
    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.Where(double.IsFinite).OrderBy(x => x).ToArray();
        if (sorted.Length == 0)
            return TargetLufs;
        int mid = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>
    /// Runs a loudnorm analysis over a time window with FFmpeg's null muxer and collects the lines
    /// the runner passes to the callback. It returns null on a nonzero exit code or when no
    /// complete measurement can be parsed from them.
    /// </summary>
    private async Task<LoudnormMeasurement?> MeasureRangeAsync(
        string input,
        double start,
        double duration,
        double targetLufs,
        CancellationToken ct)
    {
        var lines = new List<string>();
        var code = await _runner.RunAsync(
            _tools.FfmpegPath!,
            new[]
            {
                "-hide_banner", "-nostats", "-ss", F(start), "-t", F(duration), "-i", input,
                "-af", $"loudnorm=I={F(targetLufs)}:LRA={F(TargetLra)}:TP={F(TargetTruePeak)}:print_format=json",
                "-f", "null", "-"
            },
            ct,
            line => lines.Add(line),
            false,
            true).ConfigureAwait(false);
        return code == 0 && TryParseLoudnormMeasurement(string.Join(Environment.NewLine, lines), out var measurement)
            ? measurement
            : null;
    }

    /// <summary>
    /// A closed-loop gain that measures, applies a gain equal to the remaining error, re-measures
    /// the result and repeats, for up to MaximumCorrectionPasses passes. Intermediate files sit
    /// beside the output and are deleted at the end, while the final pass renders straight into the
    /// output.
    /// </summary>
    private async Task<bool> NormalizeRangeVerifiedAsync(
        string input,
        string output,
        double start,
        double duration,
        double targetLufs,
        int channels,
        int rangeIndex,
        CancellationToken ct)
    {
        var currentInput = input;
        var currentStart = start;
        var currentDuration = duration;
        var workingFiles = new List<string>();
        try
        {
            var measurement = await MeasureRangeAsync(currentInput, currentStart, currentDuration, targetLufs, ct).ConfigureAwait(false);
            // If the source range cannot be measured, no gain is guessed and the range is copied
            // unchanged.
            if (measurement is null)
                return await ExtractRangeAsync(input, output, start, duration, channels, ct).ConfigureAwait(false);

            for (int pass = 0; pass < MaximumCorrectionPasses; pass++)
            {
                ct.ThrowIfCancellationRequested();
                // Error example: a measured -19.3 LUFS against a -16 target gives +3.3 dB of gain
                // for this pass.
                var currentError = targetLufs - measurement.InputI;
                if (Math.Abs(currentError) <= RenderToleranceLu && measurement.InputTp <= -1.44)
                {
                    // On the first pass nothing has been rendered yet, so the on-target range is
                    // extracted from the source.
                    if (pass == 0)
                        return await ExtractRangeAsync(input, output, start, duration, channels, ct).ConfigureAwait(false);
                    // On later passes currentInput is the previous pass's intermediate file, which
                    // already meets the target.
                    File.Copy(currentInput, output, overwrite: true);
                    return true;
                }

                bool isLast = pass == MaximumCorrectionPasses - 1;
                // Intermediate names carry the range index and pass number, so ranges rendered
                // into the same folder never share a file.
                var next = isLast ? output : Path.Combine(Path.GetDirectoryName(output)!, $".{Path.GetFileNameWithoutExtension(output)}_r{rangeIndex:0000}_p{pass + 1}.wav");
                if (!isLast)
                    workingFiles.Add(next);

                // Every pass re-measures the previous result, so a slight
                // overshoot is corrected instead of becoming cumulative.
                var filter = currentError > 0.001 || measurement.InputTp > -1.45
                    ? $"volume={F(currentError)}dB,alimiter=limit={F(LimiterLinear)}:attack=5:release=50:level=false:latency=true"
                    : "volume=" + F(currentError) + "dB";
                var args = new List<string> { "-y", "-hide_banner", "-loglevel", "error" };
                // -ss and -t are added only when non-zero; later passes read the whole
                // intermediate from its start.
                if (currentStart > 0.000001)
                    args.AddRange(new[] { "-ss", F(currentStart) });
                if (currentDuration > 0.000001)
                    args.AddRange(new[] { "-t", F(currentDuration) });
                args.AddRange(new[]
                {
                    "-i", currentInput, "-af", filter,
                    "-ar", "48000", "-ac", channels.ToString(CultureInfo.InvariantCulture),
                    "-c:a", "pcm_s16le", next
                });

                var code = await _runner.RunAsync(_tools.FfmpegPath!, args, ct).ConfigureAwait(false);
                if (code != 0 || !File.Exists(next))
                    return false;

                // If the new file cannot be measured, it is accepted as is; a non-final pass
                // copies it to the output first.
                measurement = await MeasureRangeAsync(next, 0, duration, targetLufs, ct).ConfigureAwait(false);
                if (measurement is null)
                {
                    if (!isLast)
                        File.Copy(next, output, overwrite: true);
                    return true;
                }
                // The next pass corrects this pass's result, reading the intermediate from time 0
                // for the full duration.
                currentInput = next;
                currentStart = 0;
                currentDuration = duration;
            }

            // Reached only when every pass missed the tolerance; the last pass already wrote its
            // result to the output.
            return File.Exists(output);
        }
        finally
        {
            foreach (var temp in workingFiles)
            {
                try
                {
                    // The output path is never deleted here, even if it appears in the list.
                    if (File.Exists(temp) && !string.Equals(temp, output, StringComparison.OrdinalIgnoreCase))
                        File.Delete(temp);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Copies a window without any filter but still converts it to 48 kHz 16-bit PCM with the given
    /// channel count, so it matches the processed pieces.
    /// </summary>
    private async Task<bool> ExtractRangeAsync(string input, string output, double start, double duration, int channels, CancellationToken ct)
    {
        var code = await _runner.RunAsync(
            _tools.FfmpegPath!,
            new[]
            {
                "-y", "-hide_banner", "-loglevel", "error",
                "-ss", F(start), "-t", F(duration), "-i", input,
                "-ar", "48000", "-ac", channels.ToString(CultureInfo.InvariantCulture), "-c:a", "pcm_s16le",
                output
            },
            ct).ConfigureAwait(false);
        return code == 0 && File.Exists(output);
    }

    private async Task<bool> CreateSilenceAsync(string output, double duration, int channels, CancellationToken ct)
    {
        // Durations of 0.5 ms or less write no file and count as success.
        if (duration <= 0.0005)
            return true;
        // anullsrc takes a named channel layout, so the count is mapped to "stereo" or "mono".
        var layout = channels == 2 ? "stereo" : "mono";
        var code = await _runner.RunAsync(
            _tools.FfmpegPath!,
            new[]
            {
                "-y", "-hide_banner", "-loglevel", "error",
                "-f", "lavfi", "-i", "anullsrc=r=48000:cl=" + layout,
                "-t", F(duration), "-ac", channels.ToString(CultureInfo.InvariantCulture), "-c:a", "pcm_s16le",
                output
            },
            ct).ConfigureAwait(false);
        return code == 0 && File.Exists(output);
    }

    /// <summary>
    /// Files with two or more channels are rendered as stereo, since -ac 2 downmixes wider layouts.
    /// Mono and unreadable files give 1.
    /// </summary>
    private static int GetOutputChannels(string path)
    {
        try
        {
            using var r = new WaveFileReader(path);
            return r.WaveFormat.Channels >= 2 ? 2 : 1;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Takes the text from the last '{' to the last '}', which covers loudnorm's flat JSON block at
    /// the end of its output. All five fields must parse as finite numbers, or the result is false.
    /// </summary>
    private static bool TryParseLoudnormMeasurement(string text, out LoudnormMeasurement measurement)
    {
        measurement = new LoudnormMeasurement(0, 0, 0, 0, 0);
        int start = text.LastIndexOf('{'), end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
            return false;
        try
        {
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            var root = doc.RootElement;
            if (!TryDouble(root, "input_i", out double input_i) ||
                !TryDouble(root, "input_tp", out double input_tp) ||
                !TryDouble(root, "input_lra", out double input_lra) ||
                !TryDouble(root, "input_thresh", out double threshold) ||
                !TryDouble(root, "target_offset", out double target_offset))
            {
                return false;
            }
            measurement = new LoudnormMeasurement(input_i, input_tp, input_lra, threshold, target_offset);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Splits the file on blank lines and reads the first line in each block that contains " --&gt;
    /// ". Cues whose end is not after their start are dropped. The remaining cues are sorted and
    /// merged when the next one starts 0.08 s or less after the current end, which also covers
    /// overlaps; for example, 1.00–2.00 and 2.05–3.00 become 1.00–3.00.
    /// </summary>
    private static List<SrtRange> ReadSrtRanges(string path)
    {
        var cues = new List<SrtRange>();
        foreach (var block in File.ReadAllText(path).Replace("\r\n", "\n")
                     .Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var line = block.Split('\n').FirstOrDefault(x => x.Contains(" --> ", StringComparison.Ordinal));
            if (line is null)
                continue;
            var parts = line.Split(" --> ", StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || !TryParseSrtTime(parts[0], out var start) || !TryParseSrtTime(parts[1], out var end))
                continue;
            if (end > start)
                cues.Add(new SrtRange(start, end));
        }

        var merged = cues.OrderBy(x => x.Start).ToList();
        if (merged.Count <= 1)
            return merged;
        var grouped = new List<SrtRange>();
        var current = merged[0];
        foreach (var next in merged.Skip(1))
        {
            if (next.Start - current.End <= 0.08)
                current = new SrtRange(current.Start, Math.Max(current.End, next.End));
            else
            {
                grouped.Add(current);
                current = next;
            }
        }
        grouped.Add(current);
        return grouped;
    }

    private static bool TryParseSrtTime(string value, out double seconds)
    {
        seconds = 0;
        // Accepts a comma or a dot before the fractional seconds, so "00:01:02,500" becomes 1×60 +
        // 62.5 = 62.5 s.
        var parts = value.Trim().Replace(',', '.').Split(':');
        if (parts.Length != 3 ||
            !double.TryParse(parts[0], out var hours) ||
            !double.TryParse(parts[1], out var minutes) ||
            !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var secs))
        {
            return false;
        }
        seconds = hours * 3600 + minutes * 60 + secs;
        return true;
    }

    public static string MarkerPath(string audioPath) => audioPath + ".loudness-v5";

    /// <summary>
    /// Returns true only when the marker's text equals the WAV's current size and UTC write ticks,
    /// so any later write to the WAV invalidates it. Any I/O error gives false.
    /// </summary>
    public static bool HasCurrentMarker(string audioPath)
    {
        try
        {
            var marker = MarkerPath(audioPath);
            if (!File.Exists(audioPath) || !File.Exists(marker))
                return false;
            var audio = new FileInfo(audioPath);
            var text = File.ReadAllText(marker).Trim();
            return string.Equals(text, audio.Length + "|" + audio.LastWriteTimeUtc.Ticks, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// Records the WAV's size and UTC write ticks as "length|ticks"; write failures are ignored.
    /// </summary>
    public static void WriteMarker(string audioPath)
    {
        try
        {
            var audio = new FileInfo(audioPath);
            var marker = MarkerPath(audioPath);
            File.WriteAllText(marker, audio.Length + "|" + audio.LastWriteTimeUtc.Ticks);
        }
        catch { }
    }

    /// <summary>
    /// Formats with the invariant culture and up to eight decimals, never in exponent form, so
    /// FFmpeg always gets a dot as the decimal mark; 0.5 becomes "0.5" and 3.0 becomes "3".
    /// </summary>
    private static string F(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Backslashes become forward slashes, and each single quote closes the quoted path, adds an
    /// escaped quote and reopens it, as the concat list syntax requires.
    /// </summary>
    private static string EscapeConcatPath(string path)
        => path.Replace('\\', '/').Replace("'", "'\\''");

    /// <summary>
    /// loudnorm writes its numbers as JSON strings, so string values are parsed as text. Values
    /// such as -inf, which it reports for silent input, fail the IsFinite check.
    /// </summary>
    private static bool TryDouble(JsonElement root, string name, out double value)
    {
        value = 0;
        if (!root.TryGetProperty(name, out var item))
            return false;
        var text = item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText();
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>
    /// A clamped range with its first measurement, or null when that measurement failed.
    /// </summary>
    private sealed record SpeechRange(double Start, double End, LoudnormMeasurement? Measurement)
    {
        public double Duration => Math.Max(0, End - Start);
    }

    /// <summary>
    /// InputI is integrated loudness in LUFS, and InputTp is true peak in dBTP, as loudnorm reports
    /// them.
    /// </summary>
    private sealed record LoudnormMeasurement(double InputI, double InputTp, double InputLra, double InputThreshold, double TargetOffset);
    private sealed record SrtRange(double Start, double End);
}
