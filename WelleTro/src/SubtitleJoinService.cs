/*
 * Joins the SRT subtitles of consecutive video segments into one SRT, moving each segment's cues
 * later by the summed durations of all earlier segments. It also finds a subtitle file that
 * belongs with a given video. Join derives the output path from the video path and passes it to
 * JoinToSrt, which reads each input through Parse, shifts the cues, then renumbers them and writes
 * them with FormatTime. DetectCompanion tries an exact name match first, then a unique match after
 * NormalizeStem strips trailing quality and version tags, then a unique intro, outro or number
 * identity from GetRankingIdentity. A separate static class writes a plain-text report of the
 * runtime and of which tools were found into the user's Documents folder.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace WelleTro;

public sealed class SubtitleJoinService
{
    /// <summary>
    /// Accepts a comma or a period before the milliseconds, as in "00:01:02,500 --&gt;
    /// 00:01:04.000". Anything after the end time is captured as tail and written back after the
    /// rewritten times.
    /// </summary>
    private static readonly Regex TimeLineRegex = new(
        @"^(?<start>\d{1,2}:\d{2}:\d{2}[,.]\d{3})\s*-->\s*(?<end>\d{1,2}:\d{2}:\d{2}[,.]\d{3})(?<tail>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly Action<string> _log;

    public SubtitleJoinService(Action<string> log)
    {
        _log = log;
    }

    public SubtitleJoinResult Join(
        IReadOnlyList<SubtitleJoinInput> inputs,
        string outputVideoPath)
    {
        // The subtitle sits beside the video under the same name, so "out/final.mp4" becomes
        // "out/final.srt".
        string subtitlePath = Path.ChangeExtension(Path.GetFullPath(outputVideoPath), ".srt");
        return JoinToSrt(inputs, subtitlePath);
    }

    public SubtitleJoinResult JoinToSrt(
        IReadOnlyList<SubtitleJoinInput> inputs,
        string outputSrtPath)
    {
        if (inputs.Count == 0)
            throw new InvalidOperationException("No subtitle parts were supplied for joining.");

        string output = Path.GetFullPath(outputSrtPath);
        var cues = new List<SrtCue>();
        // Start of the current segment on the joined timeline, in milliseconds.
        long offsetMs = 0;
        int subtitleFiles = 0;

        for (int index = 0; index < inputs.Count; index++)
        {
            SubtitleJoinInput input = inputs[index];
            string? path = input.SubtitlePath;
            // A blank or missing subtitle path is not an error; the segment is only logged and
            // still takes up timeline space.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                string raw = File.ReadAllText(path);
                var parsed = Parse(raw);
                foreach (SrtCue cue in parsed)
                {
                    // Each cue is copied with its times moved onto the joined timeline, while its
                    // text and tail stay unchanged.
                    cues.Add(cue with
                    {
                        StartMs = Math.Max(0, cue.StartMs + offsetMs),
                        EndMs = Math.Max(0, cue.EndMs + offsetMs)
                    });
                }

                subtitleFiles++;
                _log($"Subtitles {index + 1}/{inputs.Count}: {Path.GetFileName(path)} → {parsed.Count} cue(s), offset {FormatOffset(offsetMs)}.");
            }
            else
            {
                string label = input.SegmentName ?? Path.GetFileName(input.VideoPath);
                _log($"Subtitles {index + 1}/{inputs.Count}: no SRT for {label}; timeline offset still advances by {input.DurationSeconds:0.###}s.");
            }

            // The offset advances for every input, with or without subtitles, which keeps later
            // segments aligned. For example, 12.3456 s is 12345.6 ms, which rounds to 12346, and a
            // negative duration counts as zero.
            offsetMs += (long)Math.Round(Math.Max(0, input.DurationSeconds) * 1000d, MidpointRounding.AwayFromZero);
        }

        // If no input had a readable file, nothing is written.
        if (subtitleFiles == 0)
            throw new InvalidOperationException("No readable SRT files were supplied for subtitle joining.");

        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Overwrites any existing file, using UTF-8 with no byte order mark.
        using (var writer = new StreamWriter(output, false, new UTF8Encoding(false)))
        {
            for (int index = 0; index < cues.Count; index++)
            {
                SrtCue cue = cues[index];
                // Cues are numbered again from 1 in join order. Parse never reads the cue numbers
                // in the source files.
                writer.WriteLine(index + 1);
                writer.Write(FormatTime(cue.StartMs));
                writer.Write(" --> ");
                writer.Write(FormatTime(cue.EndMs));
                if (!string.IsNullOrWhiteSpace(cue.Tail))
                    writer.Write(cue.Tail);
                writer.WriteLine();
                writer.WriteLine(cue.Text);
                writer.WriteLine();
            }
        }

        _log($"✓ Joined subtitles: {subtitleFiles} SRT file(s), {cues.Count} cue(s) → {output}");
        return new SubtitleJoinResult
        {
            OutputPath = output,
            SubtitleFilesUsed = subtitleFiles,
            CueCount = cues.Count
        };
    }

    /// <summary>
    /// Returns the largest end time in seconds, so an end of 00:00:05,250 gives 5.25. A file with
    /// no timing lines gives 0, and a malformed timestamp throws from ParseTime.
    /// </summary>
    public static double GetLastCueEndSeconds(string subtitlePath)
    {
        if (!File.Exists(subtitlePath))
            throw new FileNotFoundException("Subtitle file not found.", subtitlePath);

        var cues = Parse(File.ReadAllText(subtitlePath));
        return cues.Count == 0 ? 0 : cues.Max(x => x.EndMs) / 1000d;
    }

    public static string? DetectCompanion(string videoPath)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(videoPath));
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return null;

        string videoStem = Path.GetFileNameWithoutExtension(videoPath);
        string[] candidates = Directory
            .EnumerateFiles(folder, "*.srt", SearchOption.TopDirectoryOnly)
            .ToArray();
        if (candidates.Length == 0)
            return null;

        // The comparison ignores case, so "Clip.mp4" matches "clip.srt".
        string? exact = candidates.FirstOrDefault(x =>
            string.Equals(Path.GetFileNameWithoutExtension(x), videoStem, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        string normalizedVideo = NormalizeStem(videoStem);
        string[] normalizedMatches = candidates
            .Where(x => string.Equals(NormalizeStem(Path.GetFileNameWithoutExtension(x)), normalizedVideo, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Two or more normalized matches count as ambiguous and fall through to the next test
        // instead of picking one.
        if (normalizedMatches.Length == 1)
            return normalizedMatches[0];

        string? videoRank = GetRankingIdentity(videoStem);
        if (videoRank is not null)
        {
            string[] rankMatches = candidates
                .Where(x => GetRankingIdentity(Path.GetFileNameWithoutExtension(x)) == videoRank)
                .ToArray();
            // As with the previous test, only a single match is accepted.
            if (rankMatches.Length == 1)
                return rankMatches[0];
        }

        return null;
    }

    private sealed record SrtCue(long StartMs, long EndMs, string? Tail, string Text);

    /// <summary>
    /// Line endings are unified first. Lines that do not match the timing pattern, such as cue
    /// numbers and stray blanks, are skipped. A cue's text is every following line up to the first
    /// blank line, joined with Environment.NewLine, and the outer loop's increment then steps past
    /// that blank line.
    /// </summary>
    private static List<SrtCue> Parse(string text)
    {
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        string[] lines = text.Split('\n');
        var cues = new List<SrtCue>();

        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            Match match = TimeLineRegex.Match(lines[lineIndex].Trim());
            if (!match.Success) continue;

            long start = ParseTime(match.Groups["start"].Value);
            long end = ParseTime(match.Groups["end"].Value);
            string tail = match.Groups["tail"].Value;
            var textLines = new List<string>();
            lineIndex++;
            for (; lineIndex < lines.Length && !string.IsNullOrWhiteSpace(lines[lineIndex]); lineIndex++)
                textLines.Add(lines[lineIndex]);

            // An end before the start becomes a zero-length cue at the start time.
            if (end < start) end = start;
            cues.Add(new SrtCue(start, end, tail, string.Join(Environment.NewLine, textLines)));
        }

        return cues;
    }

    private static long ParseTime(string value)
    {
        // For "1:02:03.004", the parts are 1, 02, 03 and 004, giving ((1*60+2)*60+3)*1000+4 =
        // 3723004.
        value = value.Replace('.', ',');
        string[] parts = value.Split(':', ',');
        if (parts.Length != 4 ||
            !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int h) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int m) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int ms))
        {
            throw new InvalidDataException("Invalid SRT timestamp: " + value);
        }

        return (((h * 60L + m) * 60L + s) * 1000L) + ms;
    }

    /// <summary>
    /// For 3723004, this gives h=1 with 123004 left, m=2 with 3004 left, s=3 and fraction 4, so the
    /// result is "01:02:03,004". Negative input prints as zero.
    /// </summary>
    private static string FormatTime(long ms)
    {
        ms = Math.Max(0, ms);
        long h = ms / 3_600_000; ms %= 3_600_000;
        long m = ms / 60_000; ms %= 60_000;
        long s = ms / 1000; long fraction = ms % 1000;
        return $"{h:00}:{m:00}:{s:00},{fraction:000}";
    }

    private static string FormatOffset(long ms)
    {
        return FormatTime(ms);
    }

    /// <summary>
    /// The loop repeats until nothing changes, so stacked suffixes come off one at a time:
    /// "Intro_1080p_v2" becomes "Intro_1080p", then "Intro". Each run of separators then becomes
    /// one space, so "my_clip-final" becomes "my clip final".
    /// </summary>
    private static string NormalizeStem(string stem)
    {
        string cleaned = stem.Trim();
        string previous;
        do
        {
            previous = cleaned;
            cleaned = Regex.Replace(
                cleaned,
                @"(?:[ _.-]+(?:preview|1080p|720p|2160p|4k|master|corrected|fixed|rebuilt|render[_ -]?ready|video[_ -]?studio|v\d+(?:\.\d+)*))$",
                "",
                RegexOptions.IgnoreCase);
        } while (!string.Equals(previous, cleaned, StringComparison.Ordinal));

        return Regex.Replace(cleaned, @"[ _.-]+", " ").Trim();
    }

    /// <summary>
    /// The intro words are tested before the outro words, and each must be bounded by
    /// non-alphanumeric characters or the string ends. Numbers come from markers such as "No. 7",
    /// "#7" or "number_7", otherwise from a leading number as in "03 - Title". The digits are kept
    /// as text, so "rank:03" and "rank:3" differ.
    /// </summary>
    private static string? GetRankingIdentity(string stem)
    {
        if (Regex.IsMatch(stem, @"(?:^|[^A-Za-z0-9])(?:intro|introduction|opening)(?:[^A-Za-z0-9]|$)", RegexOptions.IgnoreCase))
            return "intro";
        if (Regex.IsMatch(stem, @"(?:^|[^A-Za-z0-9])(?:outro|conclusion|ending)(?:[^A-Za-z0-9]|$)", RegexOptions.IgnoreCase))
            return "outro";

        Match match = Regex.Match(
            stem,
            @"(?:^|[^A-Za-z0-9])(?:number|no\.?|#)[ _.-]*(\d{1,3})(?!\d)",
            RegexOptions.IgnoreCase);
        if (!match.Success)
            match = Regex.Match(stem, @"^\s*(\d{1,3})(?=[ _.-]|$)", RegexOptions.IgnoreCase);

        return match.Success ? "rank:" + match.Groups[1].Value : null;
    }
}

internal static class SupportReportService
{
    /// <summary>
    /// Returns the path of the new report. Its file name carries the local time to the second, so a
    /// later report gets a different name unless it is made within the same second.
    /// </summary>
    public static string Create()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "WelleTro",
            "Support Reports");
        Directory.CreateDirectory(folder);
        var tools = new ToolLocator(null);
        string path = Path.Combine(folder, $"WELTETEC_Support_Report_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        var lines = new List<string>
        {
            "WelleTro — Support Report",
            $"Created: {DateTimeOffset.Now:O}",
            "",
            "Application",
            "Version: 1.0.14",
            "Architecture: " + RuntimeInformation.ProcessArchitecture,
            "Runtime: " + RuntimeInformation.FrameworkDescription,
            "OS: " + RuntimeInformation.OSDescription,
            "",
            "Tool availability",
            "FFmpeg: " + Availability(tools.FfmpegPath),
            "FFprobe: " + Availability(tools.FfprobePath),
            "yt-dlp: " + Availability(tools.YtDlpPath),
            "Deno: " + Availability(tools.DenoPath),
            "Real-ESRGAN: " + Availability(tools.RealEsrganPath),
            "",
            "Privacy",
            "This report intentionally excludes projects, source videos, narration, subtitles, output files, credentials, licence keys, browser data, file paths and log contents.",
            "",
            "Diagnostics summary",
            CrashLogService.GetSummary()
        };
        // Written as UTF-8 with no byte order mark, replacing any file of the same name.
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
        return path;
    }

    private static string Availability(string? value)
    {
        // Only presence is reported, never the located path itself.
        return string.IsNullOrWhiteSpace(value) ? "Not found" : "Available";
    }
}
