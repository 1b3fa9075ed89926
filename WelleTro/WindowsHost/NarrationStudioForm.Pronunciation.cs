/*
 * Finds every whole-word occurrence of a term across chapter spans of the narration script and
 * lets the user act on each one: jump to it in the editor, open or approve saved takes, or
 * generate a fresh sentence take. BuildPronunciationOccurrences turns regex matches into
 * PronunciationOccurrence records and attaches a cue time when the chapter has a generated WAV
 * with an SRT file beside it. ShowPronunciationConsistency passes those records to a modeless
 * dialog together with this form's action methods as callbacks. Separately,
 * SetPronunciationForSelectionAsync checks the editor selection and hands it to
 * EditPronunciationTermAsync, which creates or updates the settings entry, may keep tested audio
 * as a guide or lock, saves settings, and may regenerate the sentence. Occurrence offsets are
 * relative to a span's Text; full-script editor offsets add the span's BodyStart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class NarrationStudioForm
{
    private void ShowPronunciationConsistency(
        string target,
        IReadOnlyList<NarrationChapterSpan> scopeSpans,
        string scopeLabel)
    {
        // The occurrence list is built before any dialog exists, so an empty result is reported
        // with a message box and no dialog is created.
        var occurrences = BuildPronunciationOccurrences(target, scopeSpans);

        if (occurrences.Count == 0)
        {
            MessageBox.Show(
                this,
                $"‘{target}’ was not found in {scopeLabel}.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The dialog gets this form's methods as callbacks, so each action works on the form's
        // current workspace and script text, while the occurrence list stays as it was built here.
        // The research callback always tags requests with the "Pronunciation Consistency" source
        // and passes empty problem-part and stress-hint strings.
        var dialog = new PronunciationConsistencyForm(
            target,
            scopeLabel,
            occurrences,
            GeneratePronunciationOccurrenceTakeAsync,
            OpenTakesForPronunciationOccurrence,
            ApproveLatestTakeForPronunciationOccurrence,
            SelectPronunciationOccurrenceInNarration,
            async term => await QueuePronunciationResearchAsync(term, "Pronunciation Consistency", "", ""));

        // The dialog is shown modeless with this form as owner, and it is disposed explicitly when
        // it closes.
        dialog.FormClosed += (_, _) => dialog.Dispose();
        dialog.Show(this);
    }

    /// <summary>
    /// With no workspace there are no persistent takes to filter, so the takes dialog opens with a
    /// null id list. Otherwise takes must match the occurrence's chapter order, its chapter title
    /// ignoring case, and equivalent selection text.
    /// </summary>
    private void OpenTakesForPronunciationOccurrence(PronunciationOccurrence occurrence)
    {
        if (_workspace is null)
        {
            OpenTakesDialog(occurrence.SentenceText, null);
            return;
        }

        // Legacy mapping repair runs before the takes are loaded, so the filter below sees
        // whatever mappings the repair has updated.
        RepairLegacyTakeMappings();

        var ids = NarrationTakeService.Load(_workspace)
            .Where(x => x.ChapterOrder == occurrence.ChapterOrder
                        && string.Equals(x.ChapterTitle, occurrence.ChapterTitle, StringComparison.OrdinalIgnoreCase)
                        && EquivalentNarrationText(x.SelectionText, occurrence.SentenceText))
            .Select(x => x.Id)
            .ToArray();

        OpenTakesDialog(occurrence.SentenceText, ids);
    }

    /// <summary>
    /// Every path returns a message string for the dialog to show, whether or not a take was
    /// approved.
    /// </summary>
    private string? ApproveLatestTakeForPronunciationOccurrence(PronunciationOccurrence occurrence)
    {
        if (_workspace is null)
            return "Open an WELTETEC project before approving persistent narration takes.";

        RepairLegacyTakeMappings();

        // Candidates exclude chapter-scope takes, takes with blank chunk text, takes whose
        // selection text is not equivalent to the sentence, and takes whose resolved audio file is
        // missing. Only takes with existing audio for this exact sentence can be approved.
        var candidates = NarrationTakeService.Load(_workspace)
            .Where(x => !string.Equals(x.Scope, "chapter", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.IsNullOrWhiteSpace(x.ChunkText))
            .Where(x => EquivalentNarrationText(x.SelectionText, occurrence.SentenceText))
            .Where(x => File.Exists(NarrationTakeService.ResolveAudio(_workspace, x)))
            .ToArray();

        // First choice is the newest take, by CreatedUtc, whose chapter order and title (ignoring
        // case) both match the occurrence.
        var take = candidates
            .Where(x =>
                x.ChapterOrder == occurrence.ChapterOrder
                && string.Equals(x.ChapterTitle, occurrence.ChapterTitle, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.CreatedUtc)
            .FirstOrDefault();

        // Fallback ignores the title but keeps the chapter order, so a take stored under a
        // different title still qualifies. Takes from other chapter orders are never chosen.
        take ??= candidates
            .Where(x => x.ChapterOrder == occurrence.ChapterOrder)
            .OrderByDescending(x => x.CreatedUtc)
            .FirstOrDefault();

        if (take is null)
            return "No reusable saved take exists yet for this exact sentence. Create a New Take first or open Takes to inspect alternatives.";

        NarrationTakeService.SetApproved(_workspace, take.Id, true);
        var audio = NarrationTakeService.ResolveAudio(_workspace, take);
        _log("✓ Latest narration take approved from Pronunciation Consistency: " + audio);

        return $"Approved latest take for occurrence {occurrence.OccurrenceNumber}: {Path.GetFileName(audio)}";
    }

    /// <summary>
    /// The live script text is parsed again instead of reusing the spans the occurrences came from.
    /// The chapter lookup follows the current script, but the stored offsets can be out of date,
    /// which is why they are clamped below.
    /// </summary>
    private void SelectPronunciationOccurrenceInNarration(PronunciationOccurrence occurrence)
    {
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        // The exact lookup matches both order and title, with the title compared ordinally
        // (case-sensitive). This differs from the case-insensitive comparison used for takes.
        var spanIndex = spans
            .Select((x, i) => new { x.Order, x.Title, Index = i })
            .Where(x => x.Order == occurrence.ChapterOrder
                        && string.Equals(x.Title, occurrence.ChapterTitle, StringComparison.Ordinal))
            .Select(x => x.Index)
            .DefaultIfEmpty(-1)
            .First();

        if (spanIndex < 0)
        {
            // Fallback picks the first span with the same order when the title no longer matches
            // exactly.
            spanIndex = spans
                .Select((x, i) => new { x.Order, x.Title, Index = i })
                .Where(x => x.Order == occurrence.ChapterOrder)
                .Select(x => x.Index)
                .DefaultIfEmpty(-1)
                .First();
        }

        if (spanIndex < 0)
        {
            MessageBox.Show(
                this,
                "WELTETEC could not find this occurrence's chapter in the current narration script.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        _chapterList.ClearSelected();
        // The chapter list is selected only when the index is within its item count, on the
        // assumption that list rows line up with parsed spans.
        if (spanIndex < _chapterList.Items.Count)
        {
            _chapterList.SetSelected(spanIndex, true);
            try
            {
                // This keeps two rows of context above the selected chapter: for example index 5
                // gives TopIndex 3, and index 1 gives 0.
                _chapterList.TopIndex = Math.Max(0, spanIndex - 2);
            }
            catch
            {
                // Selection still determines the target in all display states.
            }
        }

        var span = spans[spanIndex];

        // The chapter-only editor holds just the chapter body, so the span-relative TargetStart is
        // used directly. The full-script editor adds span.BodyStart.
        if (IsChapterOnlyView)
        {
            LoadSelectedChapterIntoChapterView();
            // Clamping keeps the selection inside the text. With TextLength 100, TargetStart 98
            // and TargetLength 5, the offset is 98 and the length is cut to 2.
            var offset = Math.Clamp(occurrence.TargetStart, 0, _chapterText.TextLength);
            var length = Math.Clamp(occurrence.TargetLength, 0, _chapterText.TextLength - offset);
            _chapterText.SelectionStart = offset;
            _chapterText.SelectionLength = length;
            _chapterText.ScrollToCaret();
            _chapterText.Focus();
        }
        else
        {
            var offset = Math.Clamp(span.BodyStart + occurrence.TargetStart, 0, _chatterText.TextLength);
            var length = Math.Clamp(occurrence.TargetLength, 0, _chatterText.TextLength - offset);
            _chatterText.SelectionStart = offset;
            _chatterText.SelectionLength = length;
            _chatterText.ScrollToCaret();
            _chatterText.Focus();
        }

        _scriptViewStatus.Text = $"Occurrence {occurrence.OccurrenceNumber} — Chapter {span.Order:00}: {span.Title}";
        _chatterAction.Text = "Selected ‘"
            + TargetTextForStatus(occurrence)
            + "’ in the narration script.";

        // Return focus to the WELTETEC window after the button is pressed. The
        // selection remains in the script even while the dialog stays open.
        Activate();
        BringToFront();
    }

    /// <summary>
    /// TargetStart and SentenceStart are both relative to the span, so their difference indexes
    /// into SentenceText. For example, SentenceStart 40, TargetStart 52 and length 6 return the six
    /// characters from index 12. When the slice falls outside the sentence, a generic label is used
    /// instead.
    /// </summary>
    private static string TargetTextForStatus(PronunciationOccurrence occurrence)
    {
        var localOffset = occurrence.TargetStart - occurrence.SentenceStart;
        if (localOffset >= 0 && localOffset + occurrence.TargetLength <= occurrence.SentenceText.Length)
        {
            return occurrence.SentenceText.Substring(localOffset, occurrence.TargetLength);
        }

        return "pronunciation occurrence";
    }

    /// <summary>
    /// The span is resolved the same way as in SelectPronunciationOccurrenceInNarration (ordinal
    /// title match, then order only). An InvalidOperationException is thrown when neither lookup
    /// finds a span.
    /// </summary>
    private async Task<string?> GeneratePronunciationOccurrenceTakeAsync(
        PronunciationOccurrence occurrence)
    {
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        var span = spans.FirstOrDefault(x =>
                       x.Order == occurrence.ChapterOrder
                       && string.Equals(x.Title, occurrence.ChapterTitle, StringComparison.Ordinal))
                   ?? spans.FirstOrDefault(x => x.Order == occurrence.ChapterOrder);

        if (span is null)
        {
            throw new InvalidOperationException(
                $"WELTETEC could not find narration chapter {occurrence.ChapterOrder:00} for this pronunciation occurrence.");
        }

        // The sentence is cut from the current span text using the stored bounds, after clamping.
        // It falls back to the stored SentenceText when the clamped length is zero or the slice is
        // blank, and the method throws only if both are blank.
        var sentenceOffset = Math.Clamp(occurrence.SentenceStart, 0, span.Text.Length);
        var sentenceLength = Math.Clamp(occurrence.SentenceLength, 0, span.Text.Length - sentenceOffset);
        var sentence = sentenceLength > 0
            ? span.Text.Substring(sentenceOffset, sentenceLength).Trim()
            : occurrence.SentenceText.Trim();

        if (string.IsNullOrWhiteSpace(sentence))
        {
            sentence = occurrence.SentenceText.Trim();
        }

        if (string.IsNullOrWhiteSpace(sentence))
        {
            throw new InvalidOperationException(
                "WELTETEC could not recover the sentence represented by this pronunciation occurrence.");
        }

        // A performance marker enclosing the target takes priority. If there is none, the
        // performance currently selected on the form is used, defaulting to "Neutral".
        var targetOffset = Math.Clamp(occurrence.TargetStart, 0, span.Text.Length);
        var targetLength = Math.Clamp(occurrence.TargetLength, 0, span.Text.Length - targetOffset);
        var performance = NarrationTextProcessor.FindEnclosingPerformance(
            span.Text,
            targetOffset,
            targetLength);
        var selectedPerformance = string.IsNullOrWhiteSpace(performance)
            ? NarrationTextProcessor.NormalizePerformancePreset(_performance.SelectedItem?.ToString() ?? "Neutral")
            : NarrationTextProcessor.NormalizePerformancePreset(performance);

        // GenerateTakeForTextAsync returns no path, so success is detected by comparing
        // _lastSelectionAudioPath before and after the call. The result is null if the path is
        // blank, points to a missing file, or is unchanged (compared ignoring case).
        var previousPath = _lastSelectionAudioPath;
        await GenerateTakeForTextAsync(
            sentence,
            span,
            sentence,
            selectedPerformance,
            40,
            null,
            null);

        var resultPath = _lastSelectionAudioPath;
        if (string.IsNullOrWhiteSpace(resultPath)
            || !File.Exists(resultPath)
            || string.Equals(previousPath, resultPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Release the playback handle so the new take file can be loaded
        // and played elsewhere without an access conflict.
        StopNarrationPreview();
        return resultPath;
    }

    /// <summary>
    /// Occurrence numbers run across all spans starting at 1, so they are unique within one scope.
    /// Spans without matches are skipped before any SRT file is read.
    /// </summary>
    private IReadOnlyList<PronunciationOccurrence> BuildPronunciationOccurrences(
        string target,
        IReadOnlyList<NarrationChapterSpan> scopeSpans)
    {
        var results = new List<PronunciationOccurrence>();
        var number = 0;
        var regex = BuildPronunciationOccurrenceRegex(target);

        foreach (var span in scopeSpans)
        {
            var matches = regex.Matches(span.Text).Cast<Match>().ToArray();
            if (matches.Length == 0)
                continue;

            var generated = FindGeneratedChapterAudio(span.Chapter);
            // Each cue gets one entry for each time the term matches inside it, in cue order, so
            // the i-th match in the span pairs with the i-th entry. If cue A contains the term
            // twice and cue B once, the entries are (A,0), (A,1), (B,0), and the third match maps
            // to B.
            var cues = new List<(PreviewCue Cue, int CueOccurrenceIndex)>();
            if (generated is not null)
            {
                try
                {
                    var rawCues = ReadSrtCues(generated.Value.SrtPath);
                    foreach (var cue in rawCues)
                    {
                        var count = regex.Matches(cue.Text).Count;
                        for (var i = 0; i < count; i++)
                            cues.Add((cue, i));
                    }
                }
                catch
                {
                    // Timestamps are optional; the occurrence remains actionable.
                    cues.Clear();
                }
            }

            for (var i = 0; i < matches.Length; i++)
            {
                number++;
                var match = matches[i];
                // A width of at least one is passed, so the sentence search always covers a
                // character even if a match has zero length. A blank sentence falls back to the
                // target text.
                var bounds = FindSentenceBounds(span.Text, match.Index, Math.Max(1, match.Length));
                var sentence = span.Text.Substring(bounds.Start, bounds.Length).Trim();
                if (string.IsNullOrWhiteSpace(sentence))
                    sentence = target;

                string? audioPath = null;
                TimeSpan? cueStart = null;
                TimeSpan? cueEnd = null;
                // "Not generated" stays only when no chapter audio with an SRT file was found.
                var timing = "Not generated";

                if (generated is not null)
                {
                    // When the span has more matches than cue entries, for example because the
                    // subtitle wording differs from the script, the match falls back to the cue
                    // with the highest word overlap with its sentence.
                    if (i < cues.Count)
                    {
                        var cue = cues[i].Cue;
                        audioPath = generated.Value.AudioPath;
                        cueStart = TimeSpan.FromSeconds(Math.Max(0, cue.Start));
                        // A negative cue start is clamped to zero, and the end is never earlier
                        // than the start.
                        cueEnd = TimeSpan.FromSeconds(Math.Max(cue.Start, cue.End));
                        timing = "Ready " + FormatPronunciationTime(cueStart.Value);
                    }
                    else
                    {
                        var normalizedSentence = NormalizeSearch(sentence);
                        // The SRT file is read again here for every unmapped match; a read
                        // failure leaves the match unmapped.
                        PreviewCue? nearest = null;
                        try
                        {
                            nearest = ReadSrtCues(generated.Value.SrtPath)
                                .OrderByDescending(x => PronunciationTextOverlap(
                                    normalizedSentence,
                                    NormalizeSearch(x.Text)))
                                .FirstOrDefault();
                        }
                        catch
                        {
                            // Timestamps are optional; the occurrence remains actionable.
                        }

                        // An overlap below 0.45 leaves the match unmapped. Example: the sentence
                        // has 10 distinct words, the cue has 6, and 3 are shared, so 3/6 = 0.5 and
                        // the cue is accepted. Several unmapped matches can map to the same cue.
                        var overlap = nearest is null
                            ? 0
                            : PronunciationTextOverlap(normalizedSentence, NormalizeSearch(nearest.Text));
                        if (nearest is not null && overlap >= 0.45)
                        {
                            audioPath = generated.Value.AudioPath;
                            cueStart = TimeSpan.FromSeconds(Math.Max(0, nearest.Start));
                            cueEnd = TimeSpan.FromSeconds(Math.Max(nearest.Start, nearest.End));
                            timing = "Ready " + FormatPronunciationTime(cueStart.Value);
                        }
                        else
                        {
                            timing = "Audio found; cue not mapped";
                        }
                    }
                }

                results.Add(new PronunciationOccurrence(
                    span.Order,
                    span.Title,
                    number,
                    sentence,
                    match.Index,
                    match.Length,
                    bounds.Start,
                    bounds.Length,
                    audioPath,
                    cueStart,
                    cueEnd,
                    timing));
            }
        }

        return results;
    }

    /// <summary>
    /// The preview chapters folder is tried first. A folder counts only when both the WAV and the
    /// SRT exist there, and the first folder that has both wins.
    /// </summary>
    private (string AudioPath, string SrtPath)? FindGeneratedChapterAudio(NarrationChapter chapter)
    {
        if (_workspace is null)
            return null;

        // Preview chapters are checked before the final chapter folder.
        string[] roots =
        {
            NarrationScriptService.PreviewChaptersFolder(_workspace),
            NarrationScriptService.ChaptersFolder(_workspace)
        };

        foreach (var root in roots)
        {
            var audio = Path.Combine(root, chapter.SafeStem + ".wav");
            var srt = Path.Combine(root, chapter.SafeStem + ".srt");
            if (File.Exists(audio) && File.Exists(srt))
                return (audio, srt);
        }

        return null;
    }

    /// <summary>
    /// A null separator array splits the target on whitespace. Each word is escaped and the words
    /// are joined with \s+, so line breaks or repeated spaces between words in the script still
    /// match. The lookarounds reject matches inside a longer run of letters, digits or underscores,
    /// so "Ann" does not match inside "Anna". Matching ignores case and is culture-invariant.
    /// </summary>
    private static Regex BuildPronunciationOccurrenceRegex(string target)
    {
        var words = target
            .Trim()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var body = string.Join(@"\s+", words.Select(Regex.Escape));
        return new Regex(
            @"(?<![\p{L}\p{N}_])" + body + @"(?![\p{L}\p{N}_])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Returns the number of shared distinct words divided by the size of the smaller word set,
    /// ignoring case, so the result is between 0 and 1. Text is split on space characters only; the
    /// callers here pass NormalizeSearch results.
    /// </summary>
    private static double PronunciationTextOverlap(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return 0;

        var left = a.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var right = b.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (left.Count == 0 || right.Count == 0)
            return 0;

        var intersection = left.Count(right.Contains);
        var denominator = Math.Max(1, Math.Min(left.Count, right.Count));
        return intersection / (double)denominator;
    }

    /// <summary>
    /// For example, 75 seconds gives "1:15" and 3725 seconds gives "1:02:05".
    /// </summary>
    private static string FormatPronunciationTime(TimeSpan value)
        => value.TotalHours >= 1
            ? value.ToString(@"h\:mm\:ss")
            : value.ToString(@"m\:ss");

    private async Task SetPronunciationForSelectionAsync()
    {
        // The trimmed selection must be non-blank, at most 120 characters and on a single line
        // before any rule is edited.
        var selected = ActiveScriptEditor.SelectedText.Trim();
        if (string.IsNullOrWhiteSpace(selected))
        {
            MessageBox.Show(
                this,
                "Select the word or phrase whose pronunciation you want to change first.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        if (selected.Length > 120 || selected.Contains('\n') || selected.Contains('\r'))
        {
            MessageBox.Show(
                this,
                "Select one word or a short phrase for a pronunciation rule.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        NarrationChapterSpan? span = null;
        string? sentence = null;
        // Sentence context exists only when the selection maps to a chapter. The local offset is
        // exactStart minus BodyStart, clamped into the span. Without a chapter, span and sentence
        // stay null, which disables the sentence preview and the later regeneration offer.
        if (TryGetActiveSelectionChapter(out var exactSpan, out var exactStart)
            && exactSpan is not null)
        {
            span = exactSpan;
            var local = Math.Clamp(exactStart - span.BodyStart, 0, span.Text.Length);
            var bounds = FindSentenceBounds(span.Text, local, Math.Max(1, selected.Length));
            sentence = span.Text.Substring(bounds.Start, bounds.Length).Trim();
        }

        await EditPronunciationTermAsync(selected, span, sentence);
    }

    /// <summary>
    /// Returns false for blank or overlong input, a cancelled dialog, or a blank SpeakAs; after
    /// that point settings are always saved and the result is true.
    /// </summary>
    private async Task<bool> EditPronunciationTermAsync(
        string selected,
        NarrationChapterSpan? span,
        string? sentence)
    {
        if (string.IsNullOrWhiteSpace(selected) || selected.Length > 120)
            return false;

        // Lookup by Written ignores case, so re-editing a term updates one shared entry instead of
        // adding another.
        var existing = _settings.Pronunciations.FirstOrDefault(x =>
            string.Equals(x.Written, selected, StringComparison.OrdinalIgnoreCase));

        var initialSpeak = existing?.SpeakAs ?? selected;

        // The sentence-preview callback is supplied only when a workspace, span and sentence are
        // all available, and null otherwise. The initial audio path and label prefer a valid
        // natural guide over a valid lock; the engine argument is the selected engine name.
        using var dialog = new PronunciationEditForm(
            selected,
            initialSpeak,
            existing?.SpeechRate ?? 1.0,
            async (spelling, rate) => await GeneratePronunciationPreviewAsync(spelling, rate),
            _workspace is not null && span is not null && !string.IsNullOrWhiteSpace(sentence)
                ? async (spelling, rate) => await GeneratePronunciationSentencePreviewAsync(
                    sentence!,
                    selected,
                    spelling,
                    rate)
                : null,
            async (problemPart, stressHint) => await QueuePronunciationResearchAsync(
                selected,
                "Pronunciation dialog",
                problemPart,
                stressHint),
            NormalizePronunciationReferenceAudioAsync,
            NarrationPronunciationTakeService.HasValidGuide(existing),
            NarrationPronunciationTakeService.HasValidLock(existing),
            existing?.ProblemPart,
            existing?.StressHint,
            IsQwenSelected ? "qwen" : "chatterbox",
            NarrationPronunciationTakeService.HasValidGuide(existing)
                ? existing?.GuideAudioPath
                : existing?.LockedAudioPath,
            NarrationPronunciationTakeService.HasValidGuide(existing)
                ? "Natural Guide — saved"
                : NarrationPronunciationTakeService.HasValidLock(existing)
                    ? "Emergency Exact Audio — LOCKED"
                    : null);

        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SpeakAs))
            return false;

        var spell = dialog.SpeakAs;
        var problemPart = dialog.ProblemPart;
        var stressHint = dialog.StressHint;
        var speechRate = dialog.SpeechRate;

        // A new entry is appended to the settings list; an existing entry has its text, rate and
        // hint fields overwritten in place.
        if (existing is null)
        {
            existing = new NarrationPronunciationEntry
            {
                Written = selected,
                SpeakAs = spell,
                SpeechRate = speechRate,
                ProblemPart = problemPart,
                StressHint = stressHint
            };
            _settings.Pronunciations.Add(existing);
        }
        else
        {
            existing.SpeakAs = spell;
            existing.SpeechRate = speechRate;
            existing.ProblemPart = problemPart;
            existing.StressHint = stressHint;
        }

        // The three audio branches exclude each other, and the natural guide wins when both audio
        // options are chosen. In both audio branches the scratch test file is deleted whether
        // saving succeeds or fails.
        var lastTakePath = dialog.LastPronunciationTestPath;
        if (dialog.UseNaturalGuideTake
            && !string.IsNullOrWhiteSpace(lastTakePath)
            && File.Exists(lastTakePath))
        {
            try
            {
                NarrationPronunciationTakeService.SaveNaturalGuide(existing, lastTakePath);

                // With a workspace open, pending research requests for this term are marked
                // completed once the guide is saved.
                if (_workspace is not null)
                {
                    ChatGptPronunciationResearchRequestService.CompletePendingForTerm(
                        selected,
                        "completed",
                        "Natural Guide saved manually in Narration Studio.",
                        _workspace.ProjectFile);
                }

                try
                {
                    File.Delete(lastTakePath);
                }
                catch
                {
                    // The guide is already saved; a leftover test file is harmless.
                }

                _chatterAction.Text = "Natural pronunciation guide saved: " + selected
                    + ". Future regeneration will preserve the approved pronunciation and adapt it to sentence timing/level.";
            }
            catch (Exception ex)
            {
                try
                {
                    File.Delete(lastTakePath);
                }
                catch
                {
                    // Leave the scratch file if the filesystem still refuses it.
                }

                MessageBox.Show(
                    this,
                    "The pronunciation text was saved, but WELTETEC could not keep the approved Natural Guide audio:\n\n" + ex.Message,
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        else if (dialog.UseLastPronunciationTake
            && !string.IsNullOrWhiteSpace(lastTakePath)
            && File.Exists(lastTakePath))
        {
            try
            {
                NarrationPronunciationTakeService.LockExactTake(existing, lastTakePath);

                try
                {
                    File.Delete(lastTakePath);
                }
                catch
                {
                    // The locked copy is already saved; a leftover test file is harmless.
                }

                _chatterAction.Text = "Exact pronunciation audio locked: " + selected
                    + ". WELTETEC will reuse the approved waveform more literally.";
            }
            catch (Exception ex)
            {
                try
                {
                    File.Delete(lastTakePath);
                }
                catch
                {
                    // Leave the scratch file if the filesystem still refuses it.
                }

                MessageBox.Show(
                    this,
                    "The pronunciation text was saved, but WELTETEC could not lock the tested audio:\n\n" + ex.Message,
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        else
        {
            // Saving a changed written form/respelling makes an older guide
            // inapplicable.
            if (dialog.ClearLockedPronunciation)
            {
                NarrationPronunciationTakeService.ClearAudioTake(existing);
                _chatterAction.Text = $"Pronunciation text saved: {selected} → {spell}. The stale saved audio guide/lock was cleared.";
            }
            else
                _chatterAction.Text = $"Pronunciation text saved: {selected} → {spell} @ {speechRate:0.00}×";
        }
        // Settings are saved after every branch, so the edited text and rate persist even when
        // keeping the audio failed.
        _settings.Save();

        // When the exact-lock option was chosen, the method returns before any sentence-take
        // handling, even if the lock itself failed.
        if (dialog.UseLastPronunciationTake)
        {
            return true;
        }

        // The last sentence test is committed only when it exists, sentence context exists and its
        // audio file is present. The method then returns true even if the commit threw. If any of
        // these checks fails, the code falls through to the regeneration prompt.
        if (dialog.UseLastSentenceTake)
        {
            var sentenceTest = dialog.LastSentenceTest;
            if (sentenceTest is not null
                && span is not null
                && !string.IsNullOrWhiteSpace(sentence)
                && File.Exists(sentenceTest.AudioPath))
            {
                try
                {
                    CommitPronunciationSentenceTake(span, sentence, sentenceTest);
                    _chatterAction.Text = "Pronunciation guide saved and the exact last sentence test was approved for Generate Narration.";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        this,
                        "The pronunciation rule was saved, but WELTETEC could not keep the tested sentence take:\n\n" + ex.Message,
                        "WelleTro",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                return true;
            }
        }

        // Regeneration is offered only when the dialog ran no sentence test. The call passes a
        // null performance, unlike the occurrence path, which resolves one.
        if (span is not null
            && !string.IsNullOrWhiteSpace(sentence)
            && dialog.LastSentenceTest is null
            && MessageBox.Show(
                this,
                "Pronunciation saved. Generate a new take of the complete containing sentence now?\n\nWELTETEC regenerates the sentence rather than splicing a single isolated word, which keeps voice timing, emphasis and prosody natural.",
                "Generate sentence take",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes)
        {
            await GenerateTakeForTextAsync(sentence, span, sentence, null, 40, null, null);
        }

        return true;
    }
}
