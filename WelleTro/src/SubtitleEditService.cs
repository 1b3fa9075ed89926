/*
 * Rewrites an SRT caption file so its cue times follow a project's narration edits. Materialize
 * reads the project's source SRT and parses it into cues. It runs each edit in list order through
 * ApplyEdit, so every edit sees the timeline left by the previous one, then writes the result into
 * an internal subtitle_edits folder. Each edit type maps cue times through its own helper, and
 * cues left invalid after mapping are dropped. The derived file can also be copied to the output
 * folder as the user-facing copy.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Applies project narration edits to an SRT caption file.
/// This service performs the timeline calculation of the narration edits against subtitles and
/// materializes a derived, upload-ready SRT copy.
/// </summary>
public sealed class SubtitleEditService
{
    private readonly Workspace _workspace;
    private readonly Action<string> _log;
    /// <summary>
    /// Matches a cue timing line. Hours take one to three digits, milliseconds may follow a comma
    /// or a dot, and anything after the end time, including its leading spaces, is captured as
    /// tail.
    /// </summary>
    private static readonly Regex TimeLineRegex = new(
        @"^(?<start>\d{1,3}:\d{2}:\d{2}[,.]\d{3})\s*-->\s*(?<end>\d{1,3}:\d{2}:\d{2}[,.]\d{3})(?<tail>.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public SubtitleEditService(Workspace workspace, Action<string>? log = null)
    {
        _workspace = workspace;
        // A missing logger becomes a no-op, so later calls never check for null.
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// Creates/updates the derived SRT. Returns the derived path, or null if the project uses generated subtitles.
    /// The derived filename is keyed on the source write times and the edit plan, so no stale cues can survive.
    /// </summary>
    public string? Materialize(FcProject project, bool exportUserCopy = true)
    {
        if (string.IsNullOrWhiteSpace(project.Subtitles)) return null;
        var source = _workspace.Resolve(project.Subtitles);
        if (!File.Exists(source)) throw new FileNotFoundException("Project subtitle file was not found.", source);

        var editDir = Path.Combine(_workspace.InternalDir, "subtitle_edits");
        Directory.CreateDirectory(editDir);
        // The identity joins the source's last write time with the serialized edit list.
        // Replacement SRTs found for replace_range edits add their path and write time too.
        var identity = File.GetLastWriteTimeUtc(source).Ticks + "|" + JsonSerializer.Serialize(project.NarrationEdits, FcJson.Options);
        foreach (var replacement in project.NarrationEdits.Where(x => string.Equals(x.Type, "replace_range", StringComparison.OrdinalIgnoreCase)))
        {
            var replacementSubtitle = ResolveReplacementSubtitle(replacement);
            if (replacementSubtitle != null && File.Exists(replacementSubtitle)) identity += "|" + replacementSubtitle + "|" + File.GetLastWriteTimeUtc(replacementSubtitle).Ticks;
        }
        var derived = Path.Combine(editDir, "subtitles_" + FcHash.Short(identity, 16) + ".srt");
        // An existing derived file with this identity-derived name is reused as is, so cues are
        // only rebuilt when that name changes.
        if (!File.Exists(derived))
        {
            var cues = Parse(File.ReadAllText(source));
            foreach (var edit in project.NarrationEdits) cues = ApplyEdit(cues, edit);
            Write(derived, cues);
            _log("Subtitle timing materialized: " + Path.GetFileName(derived) + " (" + cues.Count + " cue(s)).");
        }

        // With exportUserCopy, the derived file is copied over any earlier user copy, and that
        // copy's path is returned instead of the derived path.
        if (!exportUserCopy) return derived;
        Directory.CreateDirectory(_workspace.OutputDir);
        var user = Path.Combine(_workspace.OutputDir, FcHash.SafeFileName(project.ProjectName) + "_subtitles.srt");
        File.Copy(derived, user, true);
        _log("Current upload-ready subtitles: " + user);
        return user;
    }

    /// <summary>Returns the replacement subtitle path, project-relative when it lies inside the project root.</summary>
    public string? ResolveReplacementSubtitleAsset(FcNarrationEdit edit)
    {
        var path = ResolveReplacementSubtitle(edit);
        return path == null ? null : ToProjectPath(path);
    }

    private List<SrtCue> ApplyEdit(List<SrtCue> cues, FcNarrationEdit edit)
    {
        // Negative start or duration is clamped to zero before conversion. An unrecognized type
        // leaves the cues untouched.
        var type = (edit.Type ?? "").Trim().ToLowerInvariant();
        var start = ToMs(Math.Max(0, edit.StartSeconds));
        var duration = ToMs(Math.Max(0, edit.Duration));
        var end = start + duration;

        switch (type)
        {
            case "insert_pause":
                if (duration <= 0) return cues;
                // A cue start moves only when it is at or after the pause point, and an end only
                // when it is past it. For a 500 ms pause at 3000, a cue from 2000 to 4000
                // stretches to 2000 to 4500, while a cue ending exactly at 3000 stays put.
                return cues.Select(c => c with { StartMs = MapInsert(c.StartMs, start, duration), EndMs = MapInsertEnd(c.StartMs, c.EndMs, start, duration) })
                           .Where(Valid).ToList();

            case "remove_range":
                if (duration <= 0) return cues;
                return ApplyRemoval(cues, start, end);

            case "speed_range":
                if (duration <= 0 || edit.Speed <= 0) return cues;
                return cues.Select(c => c with { StartMs = MapSpeed(c.StartMs, start, end, edit.Speed), EndMs = MapSpeed(c.EndMs, start, end, edit.Speed) })
                           .Where(Valid).ToList();

            case "replace_range":
                // The new audio length is the removed length plus the timeline delta, floored at
                // zero: a 3 s range with a 1.5 s delta gives 4500 ms. Unlike the other cases, a
                // zero duration still runs.
                var replacementDuration = Math.Max(0L, duration + ToMs(edit.TimelineDeltaSeconds));
                var replaced = ApplyReplacementRemoval(cues, start, end, replacementDuration);
                var replacementSubtitle = ResolveReplacementSubtitle(edit);
                if (replacementSubtitle != null && File.Exists(replacementSubtitle))
                {
                    foreach (var c in Parse(File.ReadAllText(replacementSubtitle)))
                    {
                        // Replacement cues are timed from zero within the new clip. They are
                        // clamped to its length and shifted by start, and any that collapse to
                        // zero length are skipped.
                        var s = Math.Clamp(c.StartMs, 0, replacementDuration);
                        var e = Math.Clamp(c.EndMs, 0, replacementDuration);
                        if (e > s) replaced.Add(c with { StartMs = start + s, EndMs = start + e });
                    }
                }
                else _log("WARNING: narration replacement '" + edit.Id + "' has no replacement SRT. Old cues inside the replaced audio range were removed; add subtitle_asset to caption the new sentence.");
                // Sorting merges the inserted replacement cues into the shifted old cues.
                return replaced.OrderBy(x => x.StartMs).ThenBy(x => x.EndMs).ToList();
        }
        return cues;
    }

    /// <summary>
    /// Cuts the range from start to end out of the timeline. Removing 2000 to 5000: a cue from 1000
    /// to 3000 ends at 2000, and 4000 to 8000 becomes 2000 to 5000. A cue spanning 1000 to 6000
    /// becomes 1000 to 3000, 6000 to 7000 moves to 3000 to 4000, and cues fully inside vanish.
    /// </summary>
    private static List<SrtCue> ApplyRemoval(IEnumerable<SrtCue> cues, long start, long end)
    {
        var duration = end - start;
        var result = new List<SrtCue>();
        foreach (var c in cues)
        {
            if (c.EndMs <= start) { result.Add(c); continue; }
            if (c.StartMs >= end) { result.Add(c with { StartMs = c.StartMs - duration, EndMs = c.EndMs - duration }); continue; }
            if (c.StartMs >= start && c.EndMs <= end) continue;

            if (c.StartMs < start && c.EndMs > end) { result.Add(c with { EndMs = c.EndMs - duration }); continue; }
            if (c.StartMs < start && c.EndMs > start) { if (start > c.StartMs) result.Add(c with { EndMs = start }); continue; }
            if (c.StartMs < end && c.EndMs > end)
            {
                var newEnd = c.EndMs - duration;
                if (newEnd > start) result.Add(c with { StartMs = start, EndMs = newEnd });
            }
        }
        return result.Where(Valid).ToList();
    }

    /// <summary>Clips a series of old cues around a replaced timeline range and leaves its place for the replacement SRT.</summary>
    private static List<SrtCue> ApplyReplacementRemoval(IEnumerable<SrtCue> cues, long start, long end, long replacementDuration)
    {
        // Shift is how far later material moves. With start 2000, end 5000 and 4000 ms of
        // replacement, shift is 1000 and replacementEnd is 6000. A cue from 4000 to 8000 becomes
        // 6000 to 9000, which keeps the replacement span free, and a cue spanning 1000 to 6000
        // becomes 1000 to 7000.
        var shift = replacementDuration - (end - start);
        var output = new List<SrtCue>();
        var replacementEnd = start + replacementDuration;
        foreach (var c in cues)
        {
            if (c.EndMs <= start) { output.Add(c); continue; }
            if (c.StartMs >= end) { output.Add(c with { StartMs = c.StartMs + shift, EndMs = c.EndMs + shift }); continue; }
            if (c.StartMs >= start && c.EndMs <= end) continue;
            if (c.StartMs < start && c.EndMs > end) { output.Add(c with { EndMs = c.EndMs + shift }); continue; }
            if (c.StartMs < start) { if (start > c.StartMs) output.Add(c with { EndMs = start }); continue; }
            if (c.EndMs > end)
            {
                var newEnd = c.EndMs + shift;
                if (newEnd > replacementEnd) output.Add(c with { StartMs = replacementEnd, EndMs = newEnd });
            }
        }
        return output.Where(Valid).ToList();
    }

    /// <summary>
    /// Looks up, in order, an explicit subtitle_asset path, then an .srt beside the replacement
    /// audio asset, then the first .srt in that folder whose stem matches case-insensitively. The
    /// explicit path is returned even when the file is missing, so callers test File.Exists.
    /// </summary>
    private string? ResolveReplacementSubtitle(FcNarrationEdit edit)
    {
        if (!string.IsNullOrWhiteSpace(edit.SubtitleAsset))
        {
            var explicitPath = _workspace.Resolve(edit.SubtitleAsset);
            if (File.Exists(explicitPath)) return explicitPath;
            return explicitPath;
        }

        if (string.IsNullOrWhiteSpace(edit.Asset)) return null;
        var assetPath = _workspace.Resolve(edit.Asset);
        var sibling = Path.ChangeExtension(assetPath, ".srt");
        if (File.Exists(sibling)) return sibling;

        var directory = Path.GetDirectoryName(assetPath);
        if (directory == null || !Directory.Exists(directory)) return null;
        var stem = Path.GetFileNameWithoutExtension(assetPath);
        return Directory.EnumerateFiles(directory, "*.srt", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path => string.Equals(Path.GetFileNameWithoutExtension(path), stem, StringComparison.OrdinalIgnoreCase));
    }

    private string ToProjectPath(string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        // The trailing separator stops a sibling folder that merely shares the root's prefix from
        // counting as inside it. Matches become relative paths with forward slashes; other paths
        // stay absolute.
        var root = Path.GetFullPath(_workspace.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? Path.GetRelativePath(_workspace.Root, full).Replace('\\', '/') : full;
    }

    private static long MapInsert(long value, long at, long duration) => value < at ? value : value + duration;
    private static long MapInsertEnd(long cueStart, long cueEnd, long at, long duration) => cueEnd <= at ? cueEnd : cueEnd + duration;
    /// <summary>
    /// Times inside the range are divided by speed, and times after it shift by the range's scaled
    /// length. With a range of 10000 to 20000 at speed 2, 14000 maps to 12000 and 30000 maps to
    /// 25000.
    /// </summary>
    private static long MapSpeed(long value, long start, long end, double speed)
    {
        if (value <= start) return value;
        var removed = (long)Math.Round((end - start) / speed, MidpointRounding.AwayFromZero);
        if (value >= end) return start + removed + (value - end);
        return start + (long)Math.Round((value - start) / speed, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Cues must have positive length and non-blank text to survive an edit.
    /// </summary>
    private static bool Valid(SrtCue cue) => cue.EndMs > cue.StartMs && !string.IsNullOrWhiteSpace(cue.Text);
    /// <summary>
    /// Half milliseconds round away from zero.
    /// </summary>
    private static long ToMs(double seconds) => (long)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);

    private static List<SrtCue> Parse(string text)
    {
        // Line endings are normalized first so that CRLF, CR and LF files split alike.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = text.Split('\n');
        var cues = new List<SrtCue>();
        for (var i = 0; i < lines.Length; i++)
        {
            // Only timing lines start a cue. Index numbers and stray text between cues never
            // match, so they are skipped.
            var m = TimeLineRegex.Match(lines[i].Trim());
            if (!m.Success) continue;
            var start = ParseTime(m.Groups["start"].Value);
            var end = ParseTime(m.Groups["end"].Value);
            var tail = m.Groups["tail"].Value;
            var body = new List<string>();
            i++;
            // The body runs to the next blank line, and the outer loop's increment then steps past
            // that blank.
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i])) { body.Add(lines[i]); i++; }
            // A reversed cue is collapsed to zero length rather than rejected.
            if (end < start) end = start;
            cues.Add(new SrtCue(start, end, tail, string.Join(Environment.NewLine, body)));
        }
        return cues;
    }

    private static long ParseTime(string value)
    {
        // For example, 01:02:03.456 becomes the parts 1, 2, 3 and 456 and yields 3723456 ms.
        value = value.Replace('.', ',');
        var parts = value.Split(':', ',');
        if (parts.Length != 4 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
            || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms)) throw new InvalidDataException("Invalid SRT timestamp: " + value);
        return (((h * 60L + m) * 60L + s) * 1000L) + ms;
    }

    private static void Write(string path, IReadOnlyList<SrtCue> cues)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        // Cues are renumbered from 1 in list order, and the file is written as UTF-8 without a
        // byte order mark.
        for (var i = 0; i < cues.Count; i++)
        {
            var c = cues[i];
            writer.WriteLine((i + 1).ToString(CultureInfo.InvariantCulture));
            writer.Write(FormatTime(c.StartMs));
            writer.Write(" --> ");
            writer.Write(FormatTime(c.EndMs));
            // Tail is written straight after the end time because it keeps its own leading
            // whitespace.
            if (!string.IsNullOrWhiteSpace(c.Tail)) writer.Write(c.Tail);
            writer.WriteLine();
            writer.WriteLine(c.Text);
            writer.WriteLine();
        }
    }

    private static string FormatTime(long ms)
    {
        // Negative times print as zero. 3723456 ms gives 01:02:03,456, and hours past 99 simply
        // use more digits.
        ms = Math.Max(0, ms);
        var h = ms / 3_600_000; ms %= 3_600_000;
        var m = ms / 60_000; ms %= 60_000;
        var s = ms / 1000; var rem = ms % 1000;
        return $"{h:00}:{m:00}:{s:00},{rem:000}";
    }

    /// <summary>
    /// Tail holds any text after the end timestamp on the timing line, and Text is the cue body
    /// joined with the platform newline.
    /// </summary>
    private sealed record SrtCue(long StartMs, long EndMs, string Tail, string Text);
}
