/*
 * Backs the chapter list and narration generation in the narration studio form. The chapter list
 * is owner-drawn so that the chapter being played stands out. Chapters are mapped to time ranges
 * inside a generated WAV, either by file name or by finding each chapter's first sentence in the
 * sidecar SRT cues. Typed text is found in generated audio by scoring normalized SRT cue text,
 * with candidate files supplied lazily by one enumerator. Install and generate run inside
 * RunBusyAsync, and generation writes the WAV, then its matching SRT, then optionally normalizes
 * and patches approved takes before recording the output as the last audio.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WelleTro
{
    public sealed partial class NarrationStudioForm : ProfessionalForm
    {
        /// <summary>
        /// Owner-draw handler for the chapter list. Each row is painted by hand so that the row at
        /// _playbackChapterIndex gets info colours, a bold font and a play or pause glyph.
        /// </summary>
        private void ChapterListDrawItem(object sender, DrawItemEventArgs e)
        {
            // WinForms can raise owner-draw with index -1, for example for an empty list. Such
            // calls, and any index past the items, draw nothing.
            if (e.Index < 0 || e.Index >= _chapterList.Items.Count)
                return;

            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool playing = e.Index == _playbackChapterIndex;
            // Selection wins over the playback highlight. A row that is both selected and playing
            // uses Highlight colours but still gets the bold font and the glyph.
            Color back = selected ? SystemColors.Highlight
                : playing ? SystemColors.Info
                : _chapterList.BackColor;
            Color fore = selected ? SystemColors.HighlightText
                : playing ? SystemColors.InfoText
                : _chapterList.ForeColor;
            using var backgroundBrush = new SolidBrush(back);
            e.Graphics.FillRectangle(backgroundBrush, e.Bounds);
            // Only the playing row creates a font, so the finally block disposes just that font
            // and never the list's own Font.
            Font font = null;
            try
            {
                if (playing)
                    font = new Font(_chapterList.Font, FontStyle.Bold);
                Font drawingFont = font ?? _chapterList.Font;
                // The pause or play glyph is read from _audioPreview at paint time, so it only
                // changes when the row is redrawn.
                string prefix = playing ? (_audioPreview.IsPaused ? "⏸ " : "▶ ") : "";
                string text = prefix + _chapterList.Items[e.Index]?.ToString();
                // Leaves a 3 px inset on each side. Math.Max keeps the width at zero or more for
                // rows narrower than 6 px.
                Rectangle textBounds = new Rectangle(e.Bounds.X + 3, e.Bounds.Y,
                    Math.Max(0, e.Bounds.Width - 6), e.Bounds.Height);
                // NoPrefix keeps an '&' in a chapter title literal instead of turning it into a
                // mnemonic underline. EndEllipsis trims long titles to the row width.
                TextRenderer.DrawText(e.Graphics, text, drawingFont, textBounds, fore,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            finally
            {
                font?.Dispose();
            }
            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
                e.DrawFocusRectangle();
        }

        /// <summary>
        /// Returns chapter time ranges in seconds for audioPath, trying three strategies in order.
        /// First, a file-name match makes the whole file one chapter. Next, chapter first sentences
        /// are anchored in the sidecar SRT. Last, the caller's preferred chapter covers the whole
        /// file. If none applies, the list is empty.
        /// </summary>
        private System.Collections.Generic.List<PlaybackChapterRange> BuildPlaybackChapterRanges(string audioPath, int? preferredChapterIndex)
        {
            var chapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
            if (chapters.Count == 0)
                return new System.Collections.Generic.List<PlaybackChapterRange>();

            string stem = System.IO.Path.GetFileNameWithoutExtension(audioPath);
            for (int i = 0; i < chapters.Count; i++)
            {
                // A case-insensitive match between the file stem and a chapter's SafeStem means
                // the file is that chapter's own WAV, so its range runs from 0 to infinity.
                if (string.Equals(stem, chapters[i].SafeStem, StringComparison.OrdinalIgnoreCase))
                    return new System.Collections.Generic.List<PlaybackChapterRange>
                    {
                        new PlaybackChapterRange(i, 0, double.PositiveInfinity)
                    };
            }

            // The subtitles are expected beside the audio with the same stem, so
            // "final_narration.wav" looks for "final_narration.srt".
            string srtPath = System.IO.Path.ChangeExtension(audioPath, ".srt");
            if (System.IO.File.Exists(srtPath))
            {
                var cues = ReadSrtCues(srtPath);
                if (cues.Count > 0)
                {
                    double?[] starts = new double?[chapters.Count];
                    // nextSearch keeps the anchors in order. Each chapter is only searched in cues
                    // after the previous anchor, so a repeated opening line cannot map a later
                    // chapter onto an earlier cue.
                    int nextSearch = 0;
                    for (int i = 0; i < chapters.Count; i++)
                    {
                        // The anchor is the chapter's first sentence after performance directives
                        // are removed, then normalized. A chapter with no searchable text gets no
                        // start.
                        string anchor = NormalizeSearch(FirstSearchableSentence(NarrationTextProcessor.RemovePerformanceDirectives(chapters[i].Text)));
                        if (anchor.Length == 0)
                            continue;
                        int found = FindChapterAnchorCue(cues, anchor, nextSearch);
                        if (found >= 0)
                        {
                            starts[i] = cues[found].Start;
                            nextSearch = Math.Min(cues.Count, found + 1);
                        }
                    }

                    // Ranges are built only if at least one chapter was anchored. Otherwise
                    // control falls through to the preferred-chapter fallback.
                    if (starts.Count(x => x.HasValue) > 0)
                    {
                        // The first chapter's start is pinned to 0 in both branches, so audio
                        // before the first anchor, such as a title, belongs to chapter 0 even when
                        // chapter 0 found no anchor.
                        if (!starts[0].HasValue)
                            starts[0] = 0d;
                        else
                            starts[0] = 0d;

                        var ranges = new System.Collections.Generic.List<PlaybackChapterRange>();
                        // Each chapter with a start ends where the next chapter with a start
                        // begins. Chapters without a start are left out, and their audio falls
                        // inside the previous range. For starts [0, null, 120, 300], the ranges
                        // are (0: 0–120), (2: 120–300) and (3: 300–∞).
                        for (int i = 0; i < starts.Length; i++)
                        {
                            if (!starts[i].HasValue)
                                continue;
                            double end = double.PositiveInfinity;
                            for (int j = i + 1; j < starts.Length; j++)
                            {
                                if (starts[j].HasValue)
                                {
                                    end = starts[j].Value;
                                    break;
                                }
                            }
                            ranges.Add(new PlaybackChapterRange(i, starts[i].Value, end));
                        }
                        if (ranges.Count > 0)
                            return ranges;
                    }
                }
            }

            // Used when there is no stem match and no usable SRT anchors. A preferred index in
            // range claims the whole file, and anything else gives an empty list.
            if (preferredChapterIndex.HasValue && preferredChapterIndex.Value >= 0 && preferredChapterIndex.Value < chapters.Count)
                return new System.Collections.Generic.List<PlaybackChapterRange>
                {
                    new PlaybackChapterRange(preferredChapterIndex.Value, 0, double.PositiveInfinity)
                };

            return new System.Collections.Generic.List<PlaybackChapterRange>();
        }

        /// <summary>
        /// Returns the index of the first cue at or after startIndex where the anchor begins, or
        /// -1. A cue matches if it equals or contains the anchor, or if it starts an anchor that is
        /// split across it and up to five following cues.
        /// </summary>
        private static int FindChapterAnchorCue(System.Collections.Generic.IReadOnlyList<PreviewCue> cues, string anchor, int startIndex)
        {
            for (int i = Math.Max(0, startIndex); i < cues.Count; i++)
            {
                string cueNorm = NormalizeSearch(cues[i].Text);
                if (cueNorm.Length == 0)
                    continue;
                // Contains also covers equality. The separate Equals test only short-circuits the
                // common exact case.
                if (string.Equals(cueNorm, anchor, StringComparison.OrdinalIgnoreCase)
                    || cueNorm.Contains(anchor, StringComparison.OrdinalIgnoreCase))
                    return i;
                // Handles an anchor split across cues. While the joined text stays a prefix of the
                // anchor, cues are appended. For the anchor "the night was cold and dark", the
                // cues "the night was" and then "cold and dark" join to the anchor, and index i is
                // returned.
                if (anchor.StartsWith(cueNorm, StringComparison.OrdinalIgnoreCase))
                {
                    string combined = cueNorm;
                    for (int j = i + 1; j < Math.Min(cues.Count, i + 6); j++)
                    {
                        string next = NormalizeSearch(cues[j].Text);
                        if (next.Length == 0)
                            continue;
                        combined += " " + next;
                        // StartsWith also accepts a last cue that runs past the end of the anchor.
                        if (string.Equals(combined, anchor, StringComparison.OrdinalIgnoreCase)
                            || combined.StartsWith(anchor, StringComparison.OrdinalIgnoreCase))
                            return i;
                        // Stops joining as soon as the joined text diverges from the anchor, so
                        // only contiguous, in-order cues can form a match.
                        if (!anchor.StartsWith(combined, StringComparison.OrdinalIgnoreCase))
                            break;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Picks the chapter an audio file belongs to. A stem match gives that chapter. The shared
        /// preview and final narration files give null because they span many chapters. Any other
        /// file uses the current context chapter, if it lies within the parsed chapters.
        /// </summary>
        private int? FindChapterIndexForAudioOrContext(string audioPath)
        {
            var chapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
            string stem = System.IO.Path.GetFileNameWithoutExtension(audioPath);
            for (int i = 0; i < chapters.Count; i++)
            {
                if (string.Equals(stem, chapters[i].SafeStem, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            if (stem.Equals("preview_narration", StringComparison.OrdinalIgnoreCase)
                || stem.Equals("final_narration", StringComparison.OrdinalIgnoreCase))
                return null;
            int context = CurrentChapterIndexForContext();
            return context >= 0 && context < chapters.Count ? context : (int?)null;
        }

        /// <summary>
        /// Finds the generated audio file and cue start second where the query's text begins, using
        /// the best-scoring cue across all subtitle pairs. The base score tiers are: a cue that is
        /// a prefix of the needle (10000 plus length, capped at 11000); a cue that contains the
        /// needle (9800 plus needle length); and the needle's opening found mid-cue (about 9400).
        /// Bonuses for the assembled timeline and the preferred stem are added on top.
        /// </summary>
        private bool TryFindGeneratedStart(string query, out string audio, out double start, string preferredStem = null, bool preferAssembled = false)
        {
            audio = ""; start = 0;
            string needle = NormalizeSearch(NarrationTextProcessor.RemoveMarkdownHeadings(query));
            if (needle.Length == 0) return false;
            // The ordering only decides which candidate is visited first. It matters when two cues
            // tie on both score and start second, because the first one seen is then kept.
            var candidates = EnumerateGeneratedAudioSubtitlePairs()
                .OrderByDescending(x => preferAssembled && IsAssembledTimeline(x))
                .ThenByDescending(x => !preferAssembled && !string.IsNullOrWhiteSpace(preferredStem)
                    && string.Equals(System.IO.Path.GetFileNameWithoutExtension(x.Audio), preferredStem, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(x => !string.IsNullOrWhiteSpace(preferredStem)
                    && string.Equals(System.IO.Path.GetFileNameWithoutExtension(x.Audio), preferredStem, StringComparison.OrdinalIgnoreCase))
                .ToList();
            (string Audio, double Start, int Score)? best = null;
            foreach (var candidate in candidates)
            {
                var cues = ReadSrtCues(candidate.Subtitles);
                if (cues.Count == 0) continue;
                for (int i = 0; i < cues.Count; i++)
                {
                    string cueNorm = NormalizeSearch(cues[i].Text);
                    if (cueNorm.Length == 0) continue;

                    int score = 0;
                    // The cue is a leading part of the query. For the needle "it was late he said"
                    // and the cue "it was late" (11 chars), the score is 10011.
                    if (needle.StartsWith(cueNorm, StringComparison.OrdinalIgnoreCase))
                        score = 10000 + Math.Min(1000, cueNorm.Length);
                    else if (cueNorm.Contains(needle, StringComparison.OrdinalIgnoreCase))
                        score = 9800 + Math.Min(1000, needle.Length);
                    else
                    {
                        // Handle transcript text that starts the speech a few words
                        // inside an ordinary SRT cue. Use a bounded prefix search so
                        // the emitted Start still refers to the beginning of the
                        // containing cue.
                        int prefix = Math.Min(needle.Length, 80);
                        // Openings shorter than 8 characters are too ambiguous to look for inside
                        // a cue. For a 100-character needle, the first 80 characters found at
                        // offset 15 score 9400 + 80 − 15 = 9465.
                        if (prefix >= 8)
                        {
                            string startNeedle = needle[..prefix];
                            int offset = cueNorm.IndexOf(startNeedle, StringComparison.OrdinalIgnoreCase);
                            if (offset >= 0)
                                score = 9400 + Math.Min(500, prefix) - Math.Min(1000, offset);
                        }
                    }
                    if (score <= 0)
                        continue;
                    // The assembled-timeline bonus of 1200 outweighs every gap between tiers, so
                    // with preferAssembled set, any assembled match beats any non-assembled match.
                    // The preferred stem adds 700 without preferAssembled and only 100 with it.
                    if (preferAssembled && IsAssembledTimeline(candidate))
                        score += 1200;
                    if (!string.IsNullOrWhiteSpace(preferredStem)
                        && string.Equals(System.IO.Path.GetFileNameWithoutExtension(candidate.Audio), preferredStem, StringComparison.OrdinalIgnoreCase))
                        score += preferAssembled ? 100 : 700;
                    // Among equal scores the earlier cue wins, so the start lands on the first
                    // occurrence in that file.
                    if (best is null || score > best.Value.Score
                        || (score == best.Value.Score && cues[i].Start < best.Value.Start))
                        best = (candidate.Audio, cues[i].Start, score);
                }
            }
            if (best is null) return false;
            audio = best.Value.Audio;
            start = best.Value.Start;
            return true;
        }

        /// <summary>
        /// Finds a contiguous run of up to 10 cues whose joined text matches the query, and returns
        /// the file with the first cue's start and the last cue's end. The scores are: an exact
        /// match, 10000; a run that contains the needle, 9000 minus the extra length (at most 3000
        /// less); a run the needle contains, scored by coverage.
        /// </summary>
        private bool TryFindGeneratedRange(string query, out string audio, out double start, out double end, string preferredStem = null, bool preferAssembled = false)
        {
            audio = "";
            start = end = 0;
            string needle = NormalizeSearch(NarrationTextProcessor.RemoveMarkdownHeadings(query));
            if (needle.Length == 0)
                return false;

            var candidates = EnumerateGeneratedAudioSubtitlePairs()
                .OrderByDescending(x => preferAssembled && IsAssembledTimeline(x))
                .ThenByDescending(x => !preferAssembled && !string.IsNullOrWhiteSpace(preferredStem)
                    && string.Equals(System.IO.Path.GetFileNameWithoutExtension(x.Audio), preferredStem, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(x => !string.IsNullOrWhiteSpace(preferredStem)
                    && string.Equals(System.IO.Path.GetFileNameWithoutExtension(x.Audio), preferredStem, StringComparison.OrdinalIgnoreCase))
                .ToList();
            (string Audio, double Start, double End, int Score)? best = null;
            foreach (var candidate in candidates)
            {
                var cues = ReadSrtCues(candidate.Subtitles);
                if (cues.Count == 0)
                    continue;
                const int maximumCuesToMatch = 10;
                for (int first = 0; first < cues.Count; first++)
                {
                    string rolling = "";
                    for (int last = first; last < Math.Min(cues.Count, first + maximumCuesToMatch); last++)
                    {
                        // Raw cue texts are joined first and then normalized as a whole, so
                        // spacing and punctuation at cue borders do not affect the comparison.
                        rolling = string.IsNullOrWhiteSpace(rolling) ? cues[last].Text : rolling + " " + cues[last].Text;
                        string normalizedRange = NormalizeSearch(rolling);
                        if (normalizedRange.Length == 0)
                            continue;
                        int score = 0;
                        if (string.Equals(normalizedRange, needle, StringComparison.OrdinalIgnoreCase))
                            score = 10000;
                        else if (normalizedRange.Contains(needle, StringComparison.OrdinalIgnoreCase))
                        {
                            int surplus = Math.Max(0, normalizedRange.Length - needle.Length);
                            score = 9000 - Math.Min(3000, surplus);
                        }
                        // Forced alignment may omit a light filler word or retain a minor ASR
                        // variant. Accept high coverage only for ranges of meaningful length.
                        else if (needle.Contains(normalizedRange, StringComparison.OrdinalIgnoreCase))
                        {
                            // Coverage is the ratio of run length to needle length. A
                            // 100-character needle covered by an 80-character run gives 0.8 and a
                            // score of 6500 + 800 = 7300. Math.Max avoids dividing by zero.
                            double coverage = normalizedRange.Length / (double)Math.Max(1, needle.Length);
                            if (coverage >= 0.72 && normalizedRange.Length >= Math.Min(24, needle.Length))
                                score = 6500 + (int)Math.Round(coverage * 1000);
                        }
                        if (score > 0)
                        {
                            if (preferAssembled && IsAssembledTimeline(candidate))
                                score += 1200;
                            if (!string.IsNullOrWhiteSpace(preferredStem)
                                && string.Equals(System.IO.Path.GetFileNameWithoutExtension(candidate.Audio), preferredStem, StringComparison.OrdinalIgnoreCase))
                                score += preferAssembled ? 100 : 700;
                            // Only a strictly higher score replaces the best, so on a tie the
                            // earlier candidate file and the earlier first cue are kept.
                            if (best is null || score > best.Value.Score)
                                best = (candidate.Audio, cues[first].Start, cues[last].End, score);
                            // 11200 is an exact match plus the assembled bonus. Once a run reaches
                            // it, this first cue stops growing, but the outer loops keep scanning.
                            if (score >= 11200)
                                break;
                        }
                        // Stops growing a run once it is far longer than the needle. A
                        // 50-character needle stops the run beyond 220 normalized characters,
                        // because longer runs can only score lower.
                        if (normalizedRange.Length > needle.Length * 2 + 120)
                            break;
                    }
                }
            }
            if (best is null)
                return false;
            audio = best.Value.Audio;
            start = best.Value.Start;
            end = best.Value.End;
            return true;
        }

        /// <summary>
        /// Lazily yields audio and SRT pairs where both files exist, with no audio path repeated
        /// (compared without case). The order is: the preview narration, the last played audio,
        /// each chapter stem in the preview chapters folder and then the chapters folder, the final
        /// narration, and last the project recipe's pair. Without a workspace, only the last audio
        /// is considered. The file checks run as the caller enumerates.
        /// </summary>
        private System.Collections.Generic.IEnumerable<(string Audio, string Subtitles)> EnumerateGeneratedAudioSubtitlePairs()
        {
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_workspace != null)
            {
                string previewAudio = Path.Combine(NarrationScriptService.PreviewFolder(_workspace), "preview_narration.wav");
                string previewSubtitle = System.IO.Path.ChangeExtension(previewAudio, ".srt");
                if (System.IO.File.Exists(previewAudio) && System.IO.File.Exists(previewSubtitle) && seen.Add(previewAudio))
                    yield return (previewAudio, previewSubtitle);
            }
            if (!string.IsNullOrWhiteSpace(_lastAudioPath))
            {
                string subtitle = System.IO.Path.ChangeExtension(_lastAudioPath, ".srt");
                if (System.IO.File.Exists(_lastAudioPath) && System.IO.File.Exists(subtitle) && seen.Add(_lastAudioPath))
                    yield return (_lastAudioPath, subtitle);
            }
            if (_workspace == null)
                yield break;

            var chapters = NarrationChapterService.Parse(_chatterText.Text);
            // Search the newest reviewed output first, then production chapters.
            // Staging speakers can legitimately share future chapter names, so the
            // separate folder must not be eclipsed by production WAVs.
            foreach (string chapterDir in new[]
            {
                NarrationScriptService.PreviewChaptersFolder(_workspace),
                NarrationScriptService.ChaptersFolder(_workspace)
            })
            {
                foreach (var chapter in chapters)
                {
                    string audio = System.IO.Path.Combine(chapterDir, chapter.SafeStem + ".wav");
                    string subtitles = System.IO.Path.Combine(chapterDir, chapter.SafeStem + ".srt");
                    if (System.IO.File.Exists(audio) && System.IO.File.Exists(subtitles) && seen.Add(audio))
                        yield return (audio, subtitles);
                }
            }

            (string Audio, string Subtitles)? projectPair = null;
            // The recipe pair is resolved and added to the seen set before the final narration is
            // checked, but it is yielded last. If the recipe points at final_narration.wav, that
            // file therefore appears once, at the end.
            try
            {
                var document = ProjectDocument.Load(_workspace.ProjectFile);
                // Only render-ready recipes name narration and subtitle files. Other kinds add no
                // pair.
                if (document.Kind == ProjectRecipeKind.RenderReady)
                {
                    var project = document.RenderProject;
                    if (!string.IsNullOrWhiteSpace(project.Narration) && !string.IsNullOrWhiteSpace(project.Subtitles))
                    {
                        string audio = _workspace.Resolve(project.Narration);
                        string subtitles = _workspace.Resolve(project.Subtitles);
                        if (System.IO.File.Exists(audio) && System.IO.File.Exists(subtitles) && seen.Add(audio))
                            projectPair = (audio, subtitles);
                    }
                }
            }
            catch
            {
                // Recipe sources may be invalid or mid-edit. Generated chapter WAVs
                // remain valid matching sources and must still be searchable.
            }

            string finalAudio = System.IO.Path.Combine(_workspace.AssetsDir, "final_narration.wav");
            string finalSubtitles = System.IO.Path.ChangeExtension(finalAudio, ".srt");
            if (System.IO.File.Exists(finalAudio) && System.IO.File.Exists(finalSubtitles) && seen.Add(finalAudio))
                yield return (finalAudio, finalSubtitles);
            if (projectPair.HasValue)
                yield return projectPair.Value;
        }

        /// <summary>
        /// Parses an SRT file into cues. Line endings are normalized, the text is split on blank
        /// lines, and in each block the first " --&gt; " line gives the two times while the lines
        /// after it are joined with spaces. Blocks with no timing line, unparsable times or no text
        /// are skipped, and the numeric index line is ignored.
        /// </summary>
        private static System.Collections.Generic.List<PreviewCue> ReadSrtCues(string path)
        {
            var cues = new System.Collections.Generic.List<PreviewCue>();
            foreach (var block in System.IO.File.ReadAllText(path).Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
            {
                string[] lines = block.Split('\n');
                int timingLine = Array.FindIndex(lines, x => x.Contains(" --> ", StringComparison.Ordinal));
                if (timingLine < 0)
                    continue;
                string[] times = lines[timingLine].Split(" --> ", StringSplitOptions.TrimEntries);
                if (times.Length != 2 || !TryParseSrtTime(times[0], out double start) || !TryParseSrtTime(times[1], out double end))
                    continue;
                string text = string.Join(" ", lines.Skip(timingLine + 1)).Trim();
                if (!string.IsNullOrWhiteSpace(text))
                    cues.Add(new PreviewCue(start, end, text));
            }
            return cues;
        }

        private static bool TryParseSrtTime(string value, out double seconds)
        {
            seconds = 0;
            // Accepts "hh:mm:ss,fff" or a dot separator. "00:01:02,500" splits into 0, 1 and
            // "02.500", giving 62.5 seconds. Any count of colon parts other than three is
            // rejected.
            string[] parts = value.Trim().Replace(',', '.').Split(':');
            if (parts.Length != 3 || !double.TryParse(parts[0], out double hours)
                || !double.TryParse(parts[1], out double minutes)
                || !double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double secs))
                return false;
            seconds = hours * 3600 + minutes * 60 + secs;
            return true;
        }

        /// <summary>
        /// Folds text to a canonical form for matching. It lower-cases with the invariant culture,
        /// drops every character that is not a letter, digit or whitespace, and collapses runs of
        /// whitespace to single spaces. "Hello,  World!" becomes "hello world".
        /// </summary>
        private static string NormalizeSearch(string value)
        {
            char[] chars = value.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray();
            return string.Join(" ", new string(chars).Split(
                Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Returns the text up to and including the first '.', '!', '?' or newline, after leading
        /// whitespace is trimmed. If there is none, it returns the first 160 characters. "Chapter
        /// One\nIt was…" gives "Chapter One".
        /// </summary>
        private static string FirstSearchableSentence(string value)
        {
            string trimmed = value.TrimStart();
            int end = trimmed.IndexOfAny(new[] { '.', '!', '?', '\n' });
            string sentence = end >= 0 ? trimmed[..Math.Min(trimmed.Length, end + 1)] : trimmed[..Math.Min(trimmed.Length, 160)];
            return sentence.Trim();
        }

        /// <summary>
        /// Runs the install or update under RunBusyAsync with _chatterAction as the status target.
        /// It prefers the compute status reported by the install itself and only queries again when
        /// none was recorded.
        /// </summary>
        private async System.Threading.Tasks.Task InstallChatterboxAsync()
        {
            await RunBusyAsync(async ct =>
            {
                _chatterStatus.Text = "Installing / updating…";
                await _chatterbox.InstallOrUpdateAsync(ct);
                var compute = _chatterbox.LastComputeStatus;
                if (compute != null)
                    ApplyChatterComputeStatus(compute);
                else
                    await RefreshChatterComputeStatusAsync();
                _chatterAction.Text = "✓ Chatterbox install/update complete. Ready to generate narration.";
            }, _chatterAction);
        }

        /// <summary>
        /// Generates one narration WAV for all chapters joined with blank lines, or for the raw
        /// text when no chapters parse. Approved takes are handed to the runtime as replacements.
        /// Afterwards an SRT is written from the actual segment timings, the audio is optionally
        /// normalized in place, and the output becomes the last audio. If useAsNarration is set, it
        /// is also applied as the project narration.
        /// </summary>
        private async System.Threading.Tasks.Task GenerateChatterboxAsync(bool useAsNarration)
        {
            await RunBusyAsync(async ct =>
            {
                string model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "original";
                string language = _language.SelectedItem?.ToString() ?? "en";
                string referenceVoice = CurrentReferenceVoicePath();
                // Settings and the project voice are saved before the output path is chosen, so
                // they persist even when the save dialog is cancelled. A null path returns
                // quietly.
                SaveChatterboxSettings();
                SaveProjectNarrationVoice();
                string output = ChooseOutputPath("chatterbox", ".wav", useAsNarration);
                if (output == null) return;
                var chapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
                string text = chapters.Count == 0
                    ? _chatterText.Text
                    : string.Join("\n\n", chapters.Select(x => x.Text));
                string providerText = NarrationTextProcessor.PrepareForChatterbox(
                    text,
                    model,
                    _settings.Pronunciations,
                    "Neutral");
                // Directive and pronunciation processing can leave nothing to speak. Failing here
                // stops before any provider work or any file is written.
                if (string.IsNullOrWhiteSpace(providerText))
                    throw new InvalidOperationException("The narration is empty after processing performance/pronunciation directives.");
                var approvedReplacements = new System.Collections.Generic.List<ChatterboxRuntimeService.ChatterboxReplacementTake>();
                var approvedNarrationTakes = new System.Collections.Generic.List<NarrationTakeEntry>();
                if (_workspace != null)
                {
                    foreach (var chapter in chapters)
                    {
                        // Each chapter is prepared twice. providerChapter keeps directives with a
                        // "Neutral" default so approved takes can be matched to the current
                        // provider chunks. The directive-free text with no default is the key used
                        // to look up approved takes.
                        string providerChapter = NarrationTextProcessor.PrepareForChatterbox(
                            chapter.Text, model, _settings.Pronunciations, "Neutral");
                        string chapterProviderText = NarrationTextProcessor.PrepareForChatterbox(
                            NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text), model,
                            _settings.Pronunciations, null);
                        var approved = NarrationTakeService.ApprovedForChapter(_workspace, chapter, chapterProviderText).ToArray();
                        approvedNarrationTakes.AddRange(approved);
                        approvedReplacements.AddRange(approved.Select(x =>
                            new ChatterboxRuntimeService.ChatterboxReplacementTake(
                                NarrationTakeService.MatchApprovedTakeToCurrentProviderChunk(providerChapter, x),
                                NarrationTakeService.ResolveAudio(_workspace, x),
                                ShouldContextMatchApprovedTake(x, NarrationTextProcessor.EffectivePerformanceKey(chapter.Text, "Neutral")))));
                    }
                }
                _chatterAction.Text = IsQwenSelected
                    ? "Preparing Qwen narration… A cold model load can take a while, but WELTETEC will show each startup stage and keep the model warm for this WELTETEC instance."
                    : "Preparing Chatterbox… First use of a model may download several GB. GPU acceleration begins after the model is downloaded/loaded; repeat generations reuse the loaded model while Narration Studio stays open.";
                // Without a workspace there is no chunk cache folder. The namespace ties cached
                // chunks to the model, language and reference voice.
                string cacheFolder = _workspace == null ? null : NarrationScriptService.ChunkCacheFolder(_workspace);
                string cacheNamespace = BuildVoiceChunkCacheNamespace(model, language, referenceVoice);
                var generationClock = System.Diagnostics.Stopwatch.StartNew();
                var synthesisClock = new System.Diagnostics.Stopwatch();
                double generatedFreshUnits = 0;
                int freshSamples = 0;
                _generationProgress.Visible = true;
                _generationProgress.Style = ProgressBarStyle.Continuous;
                _generationProgress.Value = 0;
                // Progress<T> runs its callback on the context where it was created, so the
                // captured counters, clocks and progress bar are updated there. The synthesis
                // clock starts at the first non-preparation report, so preparation time is
                // excluded from the synthesis rate.
                var progress = new System.Progress<ChatterboxRuntimeService.ChatterboxGenerationProgress>(p =>
                {
                    if (!p.IsPreparation && !synthesisClock.IsRunning)
                        synthesisClock.Start();
                    // A zero total gives a fraction of 0 instead of dividing by zero. With 200
                    // total units and a fraction of 0.25, the remaining estimate passed on is 150
                    // units.
                    double fraction = p.TotalTextUnits > 0
                        ? System.Math.Clamp(p.CompletedTextUnits / (double)p.TotalTextUnits, 0d, 1d)
                        : 0d;
                    // Only freshly synthesized chunks count toward the speed sample, each weighted
                    // at least one unit, so cached or approved chunks do not inflate it.
                    if (p.GeneratedFresh)
                    {
                        generatedFreshUnits += System.Math.Max(1, p.CurrentChunkTextUnits);
                        freshSamples++;
                    }
                    UpdateNarrationGenerationProgress(
                        "Generating single narration",
                        fraction,
                        System.Math.Max(1, p.TotalTextUnits) * (1d - fraction),
                        generatedFreshUnits,
                        freshSamples,
                        generationClock,
                        synthesisClock,
                        p.Stage,
                        p.IsPreparation);
                });
                var result = await GenerateProviderAudioAsync(
                    providerText,
                    model,
                    language,
                    referenceVoice,
                    output,
                    _settings.ChatterboxExpressiveness,
                    _settings.ChatterboxCfgWeight,
                    NarrationPacingProfile.FromSettings(_settings),
                    ct,
                    approvedReplacements,
                    cacheFolder,
                    cacheNamespace,
                    pronunciationTakes: NarrationPronunciationTakeService.RuntimeTakes(_settings.Pronunciations),
                    progress: progress);
                // Forces the bar to full after generation returns, whatever the last reported
                // fraction was.
                _generationProgress.Value = _generationProgress.Maximum;
                // The SRT is built from the returned segments before normalization, and
                // normalization is given the same segments, so subtitle timing follows the
                // generated takes.
                string srt = NarrationSubtitleService.WriteForGeneration(output, result.Segments, _settings.Pronunciations);
                if (_normalizeNarration.Checked)
                    await NormalizeGeneratedAudioInPlaceAsync(output, result.Segments, ct);
                // Patching approved takes into the file runs only for one provider selection and
                // only when takes were approved. It runs after normalization, so the patched takes
                // are not normalized again.
                if (IsQwenSelected && approvedNarrationTakes.Count > 0 && _workspace != null)
                {
                    var preserver = new ApprovedNarrationTakePatchService(_workspace, _tools, _log);
                    int preserved = await preserver.TryPatchExistingChapterAsync(
                        output, srt, providerText, approvedNarrationTakes, _settings.Pronunciations, ct);
                    if (preserved > 0)
                        _log($"✓ Single narration preserved {preserved} approved provider-mixed take(s) exactly.");
                }
                _log("✓ Matching narration SRT created from actual generated/approved take timings: " + srt);
                _lastSingleNarrationPath = output;
                _lastSingleNarrationSrt = srt;
                SetLastAudio(output);
                _chatterAction.Text = "Local Chatterbox narration + SRT created: " + output;
                if (useAsNarration)
                {
                    // The prepared project narration path may differ from output. The project
                    // receives that path together with the SRT written for output.
                    string finalNarration = await PrepareProjectNarrationAsync(output, ct);
                    UseAsProjectNarration(finalNarration, srt);
                }
            }, _chatterAction);
        }
    }
}
