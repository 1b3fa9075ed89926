/*
 * Turns authored narration scripts into text for a speech engine, and turns that engine text back
 * into caption text or plain words. PrepareForChatterbox runs the forward steps in a fixed order:
 * restore earlier subtitle markers, drop Markdown headings, rewrite colons into hidden punctuation
 * or pause markers, wrap pronunciation matches in nested [[fcvs-...]] markers, then shape and
 * strip performance blocks such as [[urgent]]...[[/]]. ProviderTextToSubtitle and
 * ProviderTextToSynthesisText read the same markers in reverse. The first restores authored
 * spelling and punctuation, and the second keeps only the spoken bodies. Writers and readers share
 * the static regexes below, so the marker syntax must stay in step on both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelleTro
{
    public static class NarrationTextProcessor
    {
        /// <summary>
        /// One capture group holds three alternatives. The first two match a single-line [[...]]
        /// token, which covers performance tags, their [[/]] closer and fcvs markers. The third
        /// matches a single-bracket cue of 1 to 64 characters, such as [sigh]. Because the group
        /// captures, Regex.Split returns each token as its own fragment: "Say [[urgent]]GIF[[/]]"
        /// splits into "Say ", "[[urgent]]", "GIF", "[[/]]" and "".
        /// </summary>
        private static readonly Regex ProtectedBracketToken = new(
            @"(\[\[[^\]\r\n]+\]\]|\[\[/\]\]|\[[^\]\r\n]{1,64}\])",
            RegexOptions.Compiled);

        private const string PerformanceNames = "neutral|excited|somber|dramatic|playful|urgent|conversational|matter-of-fact|annoyed|closing|custom";

        /// <summary>
        /// The order of steps matters. Colon and pronunciation markers are written before
        /// performance shaping runs. Performance tags are still present during ApplyPronunciations,
        /// where the bracket split keeps them intact. The model argument only reaches the
        /// performance step.
        /// </summary>
        public static string PrepareForChatterbox(
            string text,
            string model,
            IReadOnlyList<NarrationPronunciationEntry> pronunciations,
            string defaultPerformance = null)
        {
            // Text that already carries [[fcvs-sub:...]] markers from an earlier pass goes back to
            // its authored spelling here. ApplyPronunciations leaves existing markers alone, so
            // without this reset an old speakAs text would survive a changed pronunciation list.
            string result = RestoreSubtitlePronunciationWrittenText(text);

            // Strip Markdown headings so ## / ### are never read as "hash" or "#".
            result = RemoveMarkdownHeadings(result);

            // Normalize colon pauses before pronunciation markers are inserted. Title
            // labels and letter:letter labels get silent punctuation; clause colons
            // get a soft pause marker.
            result = ApplySpeechPunctuationForNarration(result);

            // Pronunciation replacements apply to the TEXT SENT TO CHATTERBOX only.
            // The subtitle markers preserve the displayed spelling, and performance
            // markers are shaped and then removed.
            result = ApplyPronunciations(result, pronunciations);
            result = ApplyPerformanceDirectives(result, defaultPerformance, model);

            // Trimming runs after every rewrite, so edge whitespace left by any step is removed.
            return result.Trim();
        }

        /// <summary>
        /// Wraps each whole-word, case-insensitive occurrence of an entry's written form in a
        /// subtitle marker. The marker carries the matched text as base64url and, inside it, the
        /// speakAs text with an optional locked-take, guide-take or rate marker. Entries run one
        /// after another on the same fragment, so earlier entries win: once a span is wrapped,
        /// later entries cannot match inside it.
        /// </summary>
        public static string ApplyPronunciations(string text, IReadOnlyList<NarrationPronunciationEntry> entries)
        {
            // Null or empty text, or a missing or empty list, returns the input unchanged, null
            // included.
            if (string.IsNullOrEmpty(text) || entries == null || entries.Count == 0)
            {
                return text;
            }

            string[] fragments = ProtectedBracketToken.Split(text);
            for (int fragmentIndex = 0; fragmentIndex < fragments.Length; fragmentIndex++)
            {
                // Capturing regexes return delimiters at odd indexes; never edit those
                // marker/provider tokens. Let markers the user typed pass through unchanged.
                if (ProtectedBracketToken.IsMatch(fragments[fragmentIndex]))
                {
                    continue;
                }

                var output = fragments[fragmentIndex];
                foreach (var entry in entries)
                {
                    // Null entries and entries with a blank written or speakAs value are skipped;
                    // both values are trimmed before use.
                    var written = entry?.Written?.Trim();
                    var speakAs = entry?.SpeakAs?.Trim();
                    if (string.IsNullOrWhiteSpace(written) || string.IsNullOrWhiteSpace(speakAs))
                    {
                        continue;
                    }

                    // Never match inside a longer word. Subtitles display the written
                    // form while Chatterbox hears the separate speakAs text.
                    var escaped = System.Text.RegularExpressions.Regex.Escape(written);
                    // A boundary is added only on a side where the written form begins or ends
                    // with a letter or digit, and underscore counts as a word character. So "GIF"
                    // does not match inside "GIFs", while ".NET" needs no boundary before its
                    // leading dot.
                    var leadingBoundary = char.IsLetterOrDigit(written[0]) ? @"(?<![\p{L}\p{N}_])" : "";
                    var trailingBoundary = char.IsLetterOrDigit(written[written.Length - 1]) ? @"(?![\p{L}\p{N}_])" : "";
                    var wordBoundaryPattern = leadingBoundary + escaped + trailingBoundary;
                    var perWordRate = entry?.SpeechRate ?? 1d;
                    // A missing, zero or negative rate falls back to 1, and the result is clamped
                    // to 0.75..1.5. For example, 2.0 becomes 1.5 and 0.5 becomes 0.75.
                    var speed = Math.Clamp(perWordRate > 0 ? perWordRate : 1d, 0.75, 1.5);
                    var guideTakeId = entry?.GuideTakeId?.Trim();
                    var guideAudioPath = entry?.GuideAudioPath?.Trim();
                    var lockedTakeId = entry?.LockedTakeId?.Trim();
                    var lockedAudioPath = entry?.LockedAudioPath?.Trim();
                    MatchEvaluator replacement = match =>
                    {
                        // A locked take, with both id and path set, wins over a guide take, which
                        // wins over a rate. The rate marker appears only when speed differs from 1
                        // by at least 0.005 and is formatted invariantly, so 1.25 gives
                        // [[fcvs-rate:1.25]]. Only the take ids appear in the markers, not the
                        // paths.
                        var emitted = !string.IsNullOrWhiteSpace(lockedTakeId) && !string.IsNullOrWhiteSpace(lockedAudioPath)
                            ? $"[[fcvs-pron:{lockedTakeId}]]{speakAs}[[/fcvs-pron]]"
                            : !string.IsNullOrWhiteSpace(guideTakeId) && !string.IsNullOrWhiteSpace(guideAudioPath)
                            ? $"[[fcvs-guide:{guideTakeId}]]{speakAs}[[/fcvs-guide]]"
                            : Math.Abs(speed - 1d) < 0.005
                            ? speakAs
                            : $"[[fcvs-rate:{speed.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}]]{speakAs}[[/fcvs-rate]]";
                        // match.Value is the text as found in the script. With case-insensitive
                        // matching, an entry written "gif" that hits "GIF" still shows "GIF" in
                        // subtitles.
                        return $"[[fcvs-sub:{EncodeSubtitleWritten(match.Value)}]]{emitted}[[/fcvs-sub]]";
                    };

                    // The split already pulled out every complete bracket token, so any subtitle
                    // marker found here was produced by an earlier entry in this loop.
                    var markers = SubtitlePronunciationMarker
                        .Matches(output)
                        .Cast<System.Text.RegularExpressions.Match>()
                        .ToArray();
                    // With no markers present, the whole fragment is replaced in one call.
                    if (markers.Length == 0)
                    {
                        output = System.Text.RegularExpressions.Regex.Replace(
                            output,
                            wordBoundaryPattern,
                            replacement,
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        continue;
                    }

                    // Do not layer another replacement around an existing marker.
                    var withProtectedMarkers = new StringBuilder(output.Length + 32);
                    var cursor = 0;
                    foreach (var marker in markers)
                    {
                        // Skips empty gaps, such as between two adjacent markers.
                        if (marker.Index > cursor)
                        {
                            var unprotected = output.Substring(cursor, marker.Index - cursor);
                            withProtectedMarkers.Append(System.Text.RegularExpressions.Regex.Replace(
                                unprotected,
                                wordBoundaryPattern,
                                replacement,
                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                        }

                        withProtectedMarkers.Append(marker.Value);
                        // Matches arrive in ascending, non-overlapping order, so cursor always
                        // points just past the last copied marker.
                        cursor = marker.Index + marker.Length;
                    }

                    // Text after the final marker still needs the replacement.
                    if (cursor < output.Length)
                    {
                        var tail = output.Substring(cursor);
                        withProtectedMarkers.Append(System.Text.RegularExpressions.Regex.Replace(
                            tail,
                            wordBoundaryPattern,
                            replacement,
                            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
                    }

                    output = withProtectedMarkers.ToString();
                }

                fragments[fragmentIndex] = output;
            }

            // Joining all fragments puts the protected tokens back at their original positions.
            return string.Concat(fragments);
        }

        // Restore authored spelling for subtitles and captions while retaining the
        // transparent speakAs audio produced for the TTS provider.
        public static string RestoreSubtitlePronunciationWrittenText(string text)
        {
            // Each subtitle marker, including its speakAs body and any inner take or rate marker,
            // collapses to the decoded written text. A payload that fails to decode is emitted as
            // the raw encoded string, and null input yields "".
            return SubtitlePronunciationMarker.Replace(text ?? "", match =>
            {
                var encoded = match.Groups["written"].Value;
                return TryDecodeSubtitleWritten(encoded, out var written) ? written : encoded;
            });
        }

        /// <summary>
        /// Produces the plain words the engine actually speaks, for matching audio against text.
        /// Directives are removed and pronunciation markers are unwrapped to their bodies. Colon
        /// pauses become ";", silent punctuation and the listed nonverbal cues vanish, and
        /// whitespace collapses to single spaces.
        /// </summary>
        public static string ProviderTextToSynthesisText(string providerText)
        {
            var text = providerText ?? "";
            text = RemovePerformanceDirectives(text);

            // Pauses, cadence, baked pronunciation, and non-speech cues are not words
            // and must not feed word-matching heuristics.
            text = SubtitlePronunciationMarker.Replace(text, m => m.Groups["body"].Value);
            // Unwrapping the subtitle marker exposes its body, which may still hold a guide,
            // locked or rate marker; these passes unwrap those in turn.
            text = PronunciationGuideMarker.Replace(text, m => m.Groups["body"].Value);
            text = PronunciationLockedMarker.Replace(text, m => m.Groups["body"].Value);
            text = PronunciationRateMarker.Replace(text, m => m.Groups["body"].Value);
            // The same marker becomes ";" here but ":" in ProviderTextToSubtitle, so synthesis
            // text keeps a pause while captions keep the authored colon.
            text = NaturalColonPauseMarker.Replace(text, ";");
            text = SilentPunctuationMarker.Replace(text, "");
            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                @"\[(?:sigh|groan|gasp|chuckle|laugh|sniff|cough|clear throat|shush)\]",
                "",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Collapsing every whitespace run, newlines included, gives a single-line string.
            return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        }

        // Remove Markdown ATX headings (# through ######) so providers never pronounce
        // the hash marks as "hash" or "#". Headings are not spoken words.
        private static readonly Regex MarkdownHeadingLine = new(
            @"(?m)^[ \t]*#{1,6}[ \t]+[^\r\n]*(?:\r?\n|$)",
            RegexOptions.Compiled);

        /// <summary>
        /// Deletes each heading line together with its line break. A # not followed by a space or
        /// tab, such as "#tag", is kept, and null yields "".
        /// </summary>
        public static string RemoveMarkdownHeadings(string text)
        {
            return MarkdownHeadingLine.Replace(text ?? "", "");
        }

        // Hidden provider-text markers. Subtitles restore or strip them; synthesis
        // text receives ; for colon pauses and drops the masked punctuation markers.
        private static readonly Regex PronunciationRateMarker = new(
            @"\[\[fcvs-rate:(?<rate>0\.\d+|1(?:\.\d+)?)\]\](?<body>.*?)\[\[/fcvs-rate\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Take markers parse only with ids of 8 to 80 letters, digits, underscores or hyphens.
        /// Singleline lets a body span newlines, and the lazy body stops at the first closer.
        /// </summary>
        private static readonly Regex PronunciationGuideMarker = new(
            @"\[\[fcvs-guide:(?<id>[A-Za-z0-9_-]{8,80})\]\](?<body>.*?)\[\[/fcvs-guide\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Same shape as the guide marker, but for locked takes, which ApplyPronunciations prefers
        /// over guides.
        /// </summary>
        private static readonly Regex PronunciationLockedMarker = new(
            @"\[\[fcvs-pron:(?<id>[A-Za-z0-9_-]{8,80})\]\](?<body>.*?)\[\[/fcvs-pron\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// The written group accepts only base64url characters, 1 to 2048 of them, which is the
        /// alphabet EncodeSubtitleWritten produces.
        /// </summary>
        private static readonly Regex SubtitlePronunciationMarker = new(
            @"\[\[fcvs-sub:(?<written>[A-Za-z0-9_-]{1,2048})\]\](?<body>.*?)\[\[/fcvs-sub\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Holds a punctuation character kept from the speech engine, encoded like subtitle text.
        /// Subtitles decode it back, and synthesis text drops it.
        /// </summary>
        private static readonly Regex SilentPunctuationMarker = new(
            @"\[\[fcvs-punct:(?<value>[A-Za-z0-9_-]{1,32})\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Replaces a clause colon. It becomes ":" in subtitles and ";" in synthesis text.
        /// </summary>
        private static readonly Regex NaturalColonPauseMarker = new(
            @"\[\[fcvs-colon-pause\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A run of two to eight capitalized words or numerals followed by a colon and
        // an immediate capitalized word or numeral is treated as a title label, not as
        // a clause pause. Ordinary prose colons remain clause pauses.
        private static readonly Regex TitleColonPattern = new(
            @"(?<left>\b(?:[A-Z][\p{L}\p{M}\p{N}'’\-]*|[IVXLCM0-9]+)(?:\s+(?:[A-Z][\p{L}\p{M}\p{N}'’\-]*|[IVXLCM0-9]+)){1,7})\s*:\s*(?=(?<right>[A-Z][\p{L}\p{M}\p{N}'’\-]*|[IVXLCM0-9]+)\b)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // A colon between two letters with no whitespace marks a joined label.
        // Digit colons (for example, "12:34" and "5:1") remain outside this branch.
        private static readonly Regex InlineNameColonPattern = new(
            @"(?<=\p{L})(?<!\[\[fcvs-punct):(?=\p{L})",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // Any remaining normal clause colon is an intentional verb/meaning pause.
        private static readonly Regex ClauseColonPattern = new(
            @":(?=\s)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Produces unpadded base64url: 1 byte gives 2 characters, 2 bytes give 3, and 3 bytes give
        /// 4. Null is treated as "".
        /// </summary>
        private static string EncodeSubtitleWritten(string value)
        {
            // Base64url avoids confusing the marker parser with delimiters such as ]],
            // spaces, or punctuation that appear in real pronunciation entries.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""))
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        /// <summary>
        /// Reverses EncodeSubtitleWritten. Returns false with value "" for blank input or malformed
        /// base64.
        /// </summary>
        private static bool TryDecodeSubtitleWritten(string encoded, out string value)
        {
            value = "";
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return false;
            }

            try
            {
                var base64 = encoded.Replace('-', '+').Replace('_', '/');
                // Restores the stripped padding. Lengths of 2, 3 and 0 mod 4 get 2, 1 and 0 "="
                // characters. A length of 1 mod 4 gets 3 and is rejected by FromBase64String,
                // which lands in the catch.
                var padding = (4 - base64.Length % 4) % 4;
                base64 = base64.PadRight(base64.Length + padding, '=');
                value = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                return true;
            }
            catch
            {
                // Any exception from decoding becomes a false result instead of propagating.
                return false;
            }
        }

        /// <summary>
        /// Returns the normalized preset of the first block whose body contains the whole
        /// selection, or null when none does. A negative length counts as 0, and both ends are
        /// clamped to the text. In "[[urgent]]Go now[[/]]" the body spans 10..16, so a selection at
        /// 10 of length 2 yields "urgent", while one starting at 8 overlaps the tag and yields
        /// null.
        /// </summary>
        public static string FindEnclosingPerformance(string text, int selectionStart, int selectionLength)
        {
            var source = text ?? "";
            int selectionEnd = Math.Clamp(selectionStart + Math.Max(0, selectionLength), 0, source.Length);
            selectionStart = Math.Clamp(selectionStart, 0, source.Length);

            foreach (System.Text.RegularExpressions.Match match in PerformanceBlock.Matches(source))
            {
                var body = match.Groups["body"];
                int blockStart = body.Index;
                int blockEnd = body.Index + body.Length;
                // A selection touching the tag text lies outside the body and does not count; an
                // empty selection at the body's end still does.
                if (selectionStart >= blockStart && selectionEnd <= blockEnd)
                {
                    return NormalizePerformancePreset(match.Groups[1].Value);
                }
            }

            return null;
        }

        /// <summary>
        /// Builds caption text from engine text. Colon pauses and silent punctuation return to
        /// their authored characters, nonverbal cues are dropped, subtitle markers show the written
        /// spelling, and any remaining take or rate marker is unwrapped to its spoken body.
        /// </summary>
        public static string ProviderTextToSubtitle(
            string providerText,
            IReadOnlyList<NarrationPronunciationEntry> pronunciations)
        {
            var text = RemovePerformanceDirectives(providerText);
            text = NaturalColonPauseMarker.Replace(text, ":");
            // Silent punctuation that fails to decode is removed, unlike subtitle markers, which
            // fall back to showing the raw payload.
            text = SilentPunctuationMarker.Replace(text, match =>
                TryDecodeSubtitleWritten(match.Groups["value"].Value, out var punctuation)
                    ? punctuation
                    : "");
            text = System.Text.RegularExpressions.Regex.Replace(
                text,
                @"\[(?:sigh|groan|gasp|chuckle|laugh|sniff|cough|clear throat|shush)\]",
                "",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Subtitle markers are replaced whole, so take or rate markers nested in them vanish
            // with the speakAs body. The next three passes only reach markers standing outside a
            // subtitle marker.
            text = SubtitlePronunciationMarker.Replace(text, match =>
            {
                var encoded = match.Groups["written"].Value;
                return TryDecodeSubtitleWritten(encoded, out var written) ? written : encoded;
            });
            text = PronunciationGuideMarker.Replace(text, m => m.Groups["body"].Value);
            text = PronunciationLockedMarker.Replace(text, m => m.Groups["body"].Value);
            text = PronunciationRateMarker.Replace(text, m => m.Groups["body"].Value);
            return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Counts colons the title-label rule would silence, measured on the raw text; null counts
        /// as 0.
        /// </summary>
        public static int CountTitleColonSpeechRisks(string text)
        {
            return TitleColonPattern.Matches(text ?? "").Count;
        }

        /// <summary>
        /// Inline colons are handled first. The lookbehind keeps the colon inside any
        /// "[[fcvs-punct:" marker already in the text from being rewritten. The title pass consumes
        /// the colon's spacing and appends one space after its marker, so no colon followed by
        /// whitespace is left there for the clause pass. "Chapter One: The Start" becomes "Chapter
        /// One", a punctuation marker, then " The Start". "Note: Read" has only one label word, so
        /// it gets a pause marker. "12:34" matches no rule and stays.
        /// </summary>
        public static string ApplySpeechPunctuationForNarration(string text)
        {
            // Inline letter:letter colons become silent punctuation first, then title
            // labels do, and any remaining clause colon becomes a soft pause marker.
            var output = InlineNameColonPattern.Replace(
                text ?? "",
                m => "[[fcvs-punct:" + EncodeSubtitleWritten(":") + "]]");
            output = TitleColonPattern.Replace(output, m =>
                m.Groups["left"].Value + "[[fcvs-punct:" + EncodeSubtitleWritten(":") + "]] ");
            return ClauseColonPattern.Replace(output, "[[fcvs-colon-pause]]");
        }

        /// <summary>
        /// Reports the one preset governing the text, or "mixed". Non-blank text outside blocks
        /// counts as the normalized default. A block counts only if its body is non-blank, and
        /// stray tags are ignored when testing for blankness. With a neutral default,
        /// "[[urgent]]Go[[/]]" gives "urgent" and "[[urgent]]Go[[/]] now" gives "mixed". Text with
        /// nothing audible leaves the set empty and also yields "mixed".
        /// </summary>
        public static string EffectivePerformanceKey(string text, string defaultPerformance)
        {
            var sanitized = RemoveMarkdownHeadings(text);
            var fallback = NormalizePerformancePreset(defaultPerformance);
            var presets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cursor = 0;
            foreach (System.Text.RegularExpressions.Match match in PerformanceBlock.Matches(sanitized))
            {
                if (match.Index > cursor && !string.IsNullOrWhiteSpace(RemovePerformanceDirectives(sanitized.Substring(cursor, match.Index - cursor))))
                {
                    presets.Add(fallback);
                }
                // A whitespace-only directive block cannot affect audio, so
                // it must not count as a separate preset.
                if (!string.IsNullOrWhiteSpace(match.Groups["body"].Value))
                {
                    // Group 1 holds the tag as typed; normalizing lowercases it, so "[[Urgent]]"
                    // and "[[urgent]]" count once.
                    presets.Add(NormalizePerformancePreset(match.Groups[1].Value));
                }
                cursor = match.Index + match.Length;
            }
            // Text after the last block, or the whole text when there are no blocks, counts as the
            // default if audible.
            if (cursor < sanitized.Length && !string.IsNullOrWhiteSpace(RemovePerformanceDirectives(sanitized.Substring(cursor))))
            {
                presets.Add(fallback);
            }
            if (presets.Count == 0 && !string.IsNullOrWhiteSpace(RemovePerformanceDirectives(sanitized)))
            {
                presets.Add(fallback);
            }

            // Exactly one distinct preset is returned as is; zero or several give "mixed".
            return presets.Count == 1 ? presets.First() : "mixed";
        }

        /// <summary>
        /// Display names for the eleven presets. NormalizePerformancePreset maps each to the
        /// lowercase key the directive regexes accept.
        /// </summary>
        public static readonly string[] PerformancePresets =
        [
            "Neutral",
            "Excited",
            "Somber",
            "Dramatic",
            "Playful",
            "Urgent",
            "Conversational",
            "Matter-of-fact",
            "Annoyed",
            "Closing",
            "Custom",
        ];

        /// <summary>
        /// Removes known opening tags and every [[/]] closer, leaving the body text. Unknown tags
        /// such as [[whisper]] stay, and null yields "".
        /// </summary>
        public static string RemovePerformanceDirectives(string text)
        {
            return PerformanceDirective.Replace(text ?? "", "");
        }

        /// <summary>
        /// Existing directives are stripped first so wraps never nest. A neutral or unknown preset
        /// returns the bare trimmed body, while ("Go", "Urgent") gives "[[urgent]]Go[[/]]".
        /// </summary>
        public static string WrapPerformanceDirective(string text, string preset)
        {
            var body = RemovePerformanceDirectives(text).Trim();
            var normalized = NormalizePerformancePreset(preset);
            return string.Equals(normalized, "neutral", StringComparison.Ordinal) ? body : $"[[{normalized}]]{body}[[/]]";
        }

        public static string NormalizePerformancePreset(string preset)
        {
            // Null becomes neutral, and so does any value outside the ten other keys, including
            // "mixed". Lowercasing first makes "Matter-Of-Fact" map to "matter-of-fact".
            var key = (preset ?? "neutral").Trim().ToLowerInvariant();
            return key is "excited" or "somber" or "dramatic" or "playful" or "urgent" or "conversational" or "matter-of-fact" or "annoyed" or "closing" or "custom" ? key : "neutral";
        }

        /// <summary>
        /// Matches a single tag rather than a pair, so it also strips unpaired openers and closers.
        /// </summary>
        private static readonly Regex PerformanceDirective = new(
            @"\[\[(neutral|excited|somber|dramatic|playful|urgent|conversational|matter-of-fact|annoyed|closing|custom)\]\]|\[\[/\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Blocks do not nest, because the lazy body ends at the first [[/]]. In "[[urgent]]a
        /// [[somber]]b[[/]] c[[/]]" the body is "a [[somber]]b", " c[[/]]" lies outside, and the
        /// leftover tags are stripped later.
        /// </summary>
        private static readonly Regex PerformanceBlock = new(
            @"\[\[(neutral|excited|somber|dramatic|playful|urgent|conversational|matter-of-fact|annoyed|closing|custom)\]\](?<body>.*?)\[\[/\]\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        // Shapes the body of each performance block for its preset and removes the
        // directive markers. Text outside the blocks is passed through without markers.
        private static string ApplyPerformanceDirectives(string text, string defaultPerformance, string model)
        {
            var output = text ?? "";
            var fallback = NormalizePerformancePreset(defaultPerformance);
            var matches = PerformanceBlock.Matches(output).Cast<System.Text.RegularExpressions.Match>().ToArray();
            // Without a complete block, only stray tags need removing.
            if (matches.Length == 0)
            {
                return RemovePerformanceDirectives(output);
            }

            var style = new StringBuilder(output.Length + 32);
            var cursor = 0;
            foreach (var match in matches)
            {
                // Gap text before a block passes through unshaped and only loses stray tags.
                if (match.Index > cursor)
                {
                    var neutral = output.Substring(cursor, match.Index - cursor);
                    style.Append(RemovePerformanceDirectives(neutral));
                }

                // The raw tag name is passed on; ShapePerformance normalizes it.
                style.Append(ShapePerformancePreservingWhitespace(
                    match.Groups["body"].Value,
                    match.Groups[1].Value,
                    model));
                cursor = match.Index + match.Length;
            }

            if (cursor < output.Length)
            {
                style.Append(RemovePerformanceDirectives(output.Substring(cursor)));
            }

            // Never leave a stray open or close marker behind.
            return RemovePerformanceDirectives(style.ToString());
        }

        // Shape only the trimmed body and restore its leading and trailing
        // whitespace afterwards, so surrounding word boundaries are unchanged.
        private static string ShapePerformancePreservingWhitespace(string value, string preset, string model)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            int leading = 0;
            while (leading < value.Length && char.IsWhiteSpace(value[leading]))
            {
                leading++;
            }
            // Scans back only as far as the first non-space, so an all-whitespace value ends with
            // leading greater than trailing.
            int trailing = value.Length - 1;
            while (trailing >= leading && char.IsWhiteSpace(value[trailing]))
            {
                trailing--;
            }
            // A whitespace-only body is returned untouched.
            if (leading > trailing)
            {
                return value;
            }

            var prefix = value.Substring(0, leading);
            var core = value.Substring(leading, trailing - leading + 1);
            var suffix = value.Substring(trailing + 1);
            // "  Go now.  " splits into "  ", "Go now." and "  ", and only the middle part is
            // shaped.
            return prefix + ShapePerformance(core, preset ?? "neutral", model) + suffix;
        }

        /// <summary>
        /// Picks a shaping function by preset; neutral, custom and unknown presets return the body
        /// unchanged. The model name is matched by case-insensitive substring.
        /// </summary>
        private static string ShapePerformance(string body, string preset, string model)
        {
            var normalized = NormalizePerformancePreset(preset);
            var qwen = !string.IsNullOrWhiteSpace(model) && model.Contains("qwen", StringComparison.OrdinalIgnoreCase);
            // Qwen custom-voice and voice-design models take the delivery from their
            // own directives, so punctuation shaping would double-apply the cue.
            // Hand these bodies through untouched.
            if (qwen &&
                (model.Contains("custom-voice", StringComparison.OrdinalIgnoreCase) ||
                 model.Contains("voice-design", StringComparison.OrdinalIgnoreCase)))
            {
                return body.Trim();
            }

            // For other models whose name contains "qwen", somber is flattened with the
            // matter-of-fact rules instead of gaining an ellipsis, and dramatic gets no leading
            // ellipsis.
            return normalized switch
            {
                "excited" => ShapeExcited(body),
                "somber" => qwen ? ShapeMatterOfFact(body) : ShapeSomber(body),
                "dramatic" => qwen ? body.Trim() : ShapeDramatic(body),
                "playful" => ShapePlayful(body),
                "urgent" => ShapeUrgent(body),
                "conversational" => ShapeConversational(body),
                "matter-of-fact" => ShapeMatterOfFact(body),
                "annoyed" => ShapeAnnoyed(body),
                "closing" => ShapeClosing(body),
                _ => body,
            };
        }

        /// <summary>
        /// Replaces a final single period with "!", allowing quotes, brackets or parentheses after
        /// it, and drops trailing whitespace. "We did it." becomes "We did it!" and "(done.)"
        /// becomes "(done!)". Endings in "?" or "!" are unchanged.
        /// </summary>
        private static string ShapeExcited(string body)
        {
            return Regex.Replace(
                body,
                @"\.(?<closers>[""'”’\)\]]*)\s*$",
                m => "!" + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// A final run of "!" or a final period becomes an ellipsis: "Goodbye!!" becomes
        /// "Goodbye..." and "It ended." becomes "It ended...".
        /// </summary>
        private static string ShapeSomber(string body)
        {
            return Regex.Replace(
                body,
                @"(?:!+|\.)(?<closers>[""'”’\)\]]*)\s*$",
                m => "..." + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Adds a leading "... " unless the body already opens with three dots or the single
        /// ellipsis character; the result is trimmed.
        /// </summary>
        private static string ShapeDramatic(string body)
        {
            var trimmed = body.Trim();
            if (trimmed.Length == 0)
            {
                return trimmed;
            }

            if (!trimmed.StartsWith("...", StringComparison.Ordinal) &&
                !trimmed.StartsWith("…", StringComparison.Ordinal))
            {
                return "... " + trimmed;
            }

            return trimmed;
        }

        /// <summary>
        /// Uses the same ending rule as ShapeExcited: a final period becomes "!".
        /// </summary>
        private static string ShapePlayful(string body)
        {
            return Regex.Replace(
                body,
                @"\.(?<closers>[""'”’\)\]]*)\s*$",
                m => "!" + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Trims, then collapses any final run of periods and exclamation marks into one "!", so
        /// "Move it..." becomes "Move it!". A body ending in "?" is left alone.
        /// </summary>
        private static string ShapeUrgent(string body)
        {
            return Regex.Replace(
                body.Trim(),
                @"[.!]+(?<closers>[""'”’\)\]]*)\s*$",
                m => "!" + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
        }

        private static string ShapeConversational(string body)
        {
            var trimmed = body.Trim();
            if (trimmed.Length == 0)
            {
                return trimmed;
            }

            return Regex.Replace(
                trimmed,
                @"^(?<lead>(?:Now|Well|So|Look|Okay|Honestly|Basically|Actually))\s+",
                "${lead}, ",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Runs two passes. A final "!" run becomes ".", and then a final run of three or more
        /// periods becomes ".". "Wow!" gives "Wow." and "Hmm...." gives "Hmm.", while a two-dot
        /// ending is untouched.
        /// </summary>
        private static string ShapeMatterOfFact(string body)
        {
            var trimmed = body.Trim();
            trimmed = Regex.Replace(
                trimmed,
                @"[!]+(?<closers>[""'”’\)\]]*)\s*$",
                m => "." + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
            return Regex.Replace(
                trimmed,
                @"\.\.\.+(?<closers>[""'”’\)\]]*)\s*$",
                m => "." + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Annoyed uses the urgent ending rule.
        /// </summary>
        private static string ShapeAnnoyed(string body)
        {
            return ShapeUrgent(body);
        }

        /// <summary>
        /// Gives the same result as ShapeMatterOfFact, with an early return for an empty trimmed
        /// body.
        /// </summary>
        private static string ShapeClosing(string body)
        {
            var trimmed = body.Trim();
            if (trimmed.Length == 0)
            {
                return trimmed;
            }

            trimmed = Regex.Replace(
                trimmed,
                @"[!]+(?<closers>[""'”’\)\]]*)\s*$",
                m => "." + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
            return Regex.Replace(
                trimmed,
                @"\.\.\.+(?<closers>[""'”’\)\]]*)\s*$",
                m => "." + m.Groups["closers"].Value,
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Applies free-form delivery guidance to one text. Each keyword group found in direction
        /// runs its own shaping step in a fixed order, so several can stack and a later one can
        /// undo an earlier one. With direction "urgent, flat", "Go now." becomes "Go now!" and then
        /// "Go now." again. preset is only read by the low-intensity rule at the end.
        /// </summary>
        public static string ApplyPerformanceGuidance(string providerText, string preset, int intensity, string direction, string emphasis, string model = null)
        {
            var text = providerText ?? "";
            var intensityValue = Math.Clamp(intensity, 0, 100);
            var directionLower = (direction ?? "").Trim().ToLowerInvariant();

            // Qwen custom-voice and voice-design models interpret the guidance
            // directly; punctuation shaping would double-apply the same cue, so
            // only collapse extra spaces.
            if (!string.IsNullOrWhiteSpace(model) &&
                model.Contains("qwen", StringComparison.OrdinalIgnoreCase) &&
                (model.Contains("custom-voice", StringComparison.OrdinalIgnoreCase) ||
                 model.Contains("voice-design", StringComparison.OrdinalIgnoreCase)))
            {
                // Only runs of spaces and tabs collapse here; newlines are kept.
                return Regex.Replace(text, @"[ \t]{2,}", " ").Trim();
            }

            // Only the first case-insensitive occurrence of emphasis gets a pause before it, and
            // never at index 0. For a non-qwen model with "This is huge" and emphasis "huge",
            // intensity 50 gives "This is, huge", 80 gives "This is — huge", and 40 leaves the
            // text unchanged. Qwen-family models get only the dash, and only from 70.
            if (!string.IsNullOrWhiteSpace(emphasis))
            {
                var emphasisText = emphasis.Trim();
                var match = Regex.Match(text, Regex.Escape(emphasisText), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (match.Success)
                {
                    var qwenFamily = !string.IsNullOrWhiteSpace(model) && model.Contains("qwen", StringComparison.OrdinalIgnoreCase);
                    if (qwenFamily && intensityValue >= 70 && match.Index > 0)
                    {
                        text = text.Substring(0, match.Index).TrimEnd() + " — " + match.Value + text.Substring(match.Index + match.Length);
                    }
                    else if (!qwenFamily && intensityValue >= 45 && match.Index > 0)
                    {
                        text = text.Substring(0, match.Index).TrimEnd() + (intensityValue >= 75 ? " — " : ", ") + match.Value + text.Substring(match.Index + match.Length);
                    }
                }
            }

            // Replaces the last comma with " —" and keeps what follows, so "Wait for it, boom"
            // becomes "Wait for it — boom". A comma added by the emphasis step can be the one
            // converted. With no comma after index 0, the text gets a leading "... " unless it
            // already starts with three dots.
            if (directionLower.Contains("punchline", StringComparison.OrdinalIgnoreCase))
            {
                var lastComma = text.LastIndexOf(',');
                if (lastComma > 0)
                {
                    text = text.Substring(0, lastComma) + " —" + text.Substring(lastComma + 1);
                }
                else if (!text.TrimStart().StartsWith("...", StringComparison.Ordinal))
                {
                    text = "... " + text.TrimStart();
                }
            }

            if (directionLower.Contains("build excitement", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("build up", StringComparison.OrdinalIgnoreCase))
            {
                text = ShapeExcited(text);
            }

            if (directionLower.Contains("urgent", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("frustrat", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("annoy", StringComparison.OrdinalIgnoreCase))
            {
                text = ShapeUrgent(text);
            }

            if (directionLower.Contains("matter-of-fact", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("matter of fact", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("flat", StringComparison.OrdinalIgnoreCase))
            {
                text = ShapeMatterOfFact(text);
            }

            if (directionLower.Contains("conversational", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("casual", StringComparison.OrdinalIgnoreCase))
            {
                text = ShapeConversational(text);
            }

            if (directionLower.Contains("calm", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("reflective", StringComparison.OrdinalIgnoreCase))
            {
                text = ShapeSomber(text);
            }

            if (directionLower.Contains("closing", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("final line", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("falling cadence", StringComparison.OrdinalIgnoreCase))
            {
                text = ShapeClosing(text);
            }

            // Unlike the matter-of-fact rule, only a final "!" run is lowered to "."; an ending
            // ellipsis stays.
            if (directionLower.Contains("don't shout", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("dont shout", StringComparison.OrdinalIgnoreCase) || directionLower.Contains("not shout", StringComparison.OrdinalIgnoreCase))
            {
                text = Regex.Replace(
                    text,
                    @"!+(?<closers>[""'”’\)\]]*)\s*$",
                    m => "." + m.Groups["closers"].Value,
                    RegexOptions.CultureInvariant);
            }

            // Intensity 0 to 15 flattens the ending unless the preset is somber. For example,
            // intensity 10 with preset "urgent" turns a final "!" into ".".
            if (intensityValue <= 15 && !string.Equals(NormalizePerformancePreset(preset), "somber", StringComparison.OrdinalIgnoreCase))
            {
                text = ShapeMatterOfFact(text);
            }

            // Collapses spaces and tabs left by the inserted dashes and prefixes, then trims the
            // result.
            return Regex.Replace(text, @"[ \t]{2,}", " ").Trim();
        }
    }
}
