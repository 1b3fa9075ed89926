/*
 * Turns timed generation segments into an SRT file beside the audio, converting provider text back
 * to readable subtitle text through the pronunciation list. A segment holding several sentences is
 * split at sentence-ending punctuation, and its time is shared by character length.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace WelleTro;

public static class NarrationSubtitleService
{
    /// <summary>
    /// Writes sentence-level subtitle cues for the generated segments as an SRT file beside the WAV.
    /// Segments holding several sentences are split into cues timed in proportion to their length.
    /// </summary>
    public static string WriteForGeneration(
        string audioPath,
        IReadOnlyList<ChatterboxRuntimeService.ChatterboxTimingSegment> segments,
        IReadOnlyList<NarrationPronunciationEntry> pronunciations)
    {
        string subtitlePath = Path.ChangeExtension(Path.GetFullPath(audioPath), ".srt");
        Directory.CreateDirectory(Path.GetDirectoryName(subtitlePath)!);

        List<(double Start, double End, string Text)> cues = new();
        foreach (var segment in segments)
        {
            string subtitleText = NarrationTextProcessor.ProviderTextToSubtitle(segment.Text, pronunciations);
            // Line breaks and runs of whitespace collapse to single spaces, and segments that end
            // up blank produce no cue.
            subtitleText = Whitespace.Replace(subtitleText.Replace("\r", " ").Replace("\n", " "), " ").Trim();
            if (string.IsNullOrWhiteSpace(subtitleText))
            {
                continue;
            }

            // Negative starts clamp to 0, and each segment lasts at least 0.05 seconds.
            double start = Math.Max(0, segment.StartSeconds);
            double end = Math.Max(start + 0.05, segment.EndSeconds);
            var clauses = Regex.Split(subtitleText, @"(?<=[.!?])\s+")
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            if (clauses.Count <= 1)
            {
                cues.Add((start, end, subtitleText));
                continue;
            }

            // Each clause weighs its length, with at least 1. For a 0–3 s segment with clauses of
            // 10 and 20 characters, the total is 30, so the first cue runs 0–1 s and the last runs
            // 1–3 s, ending exactly at the segment end.
            int weightTotal = clauses.Sum(x => Math.Max(1, x.Length));
            double cursor = start;
            for (int i = 0; i < clauses.Count; i++)
            {
                double part = i == clauses.Count - 1
                    ? end
                    : cursor + ((end - start) * Math.Max(1, clauses[i].Length) / weightTotal);
                // A cue is never shorter than 0.05 seconds, and the next cue starts where this one
                // ends.
                part = Math.Max(cursor + 0.05, Math.Min(end, part));
                cues.Add((cursor, part, clauses[i]));
                cursor = part;
            }
        }

        using StreamWriter writer = new(subtitlePath, false, new UTF8Encoding(false));
        // The writer uses UTF-8 without a byte order mark. Cues are numbered from 1, and a blank
        // line follows each one.
        for (int i = 0; i < cues.Count; i++)
        {
            writer.WriteLine(i + 1);
            writer.WriteLine(FormatTime(cues[i].Start) + " --> " + FormatTime(cues[i].End));
            writer.WriteLine(cues[i].Text);
            writer.WriteLine();
        }

        return subtitlePath;
    }

    private static string FormatTime(double seconds)
    {
        // Times are rounded to whole milliseconds and split into hours, minutes, seconds and
        // milliseconds, so 3725.5 seconds gives 3725500 ms and then 01:02:05,500.
        long ms = (long)Math.Round(Math.Max(0, seconds) * 1000.0, MidpointRounding.AwayFromZero);
        long h = ms / 3_600_000; ms %= 3_600_000;
        long m = ms / 60_000; ms %= 60_000;
        long s = ms / 1000; ms %= 1000;
        return $"{h:00}:{m:00}:{s:00},{ms:000}";
    }

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
}
