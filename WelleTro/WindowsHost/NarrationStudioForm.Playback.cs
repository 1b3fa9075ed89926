/*
 * Previews generated narration audio for selected script text and tracks that playback in the
 * form's transport buttons, chapter list and script editors. The play commands map the selection
 * to an audio file and a time, then StartNarrationPreviewWithRetry starts playback and
 * BeginPlaybackTracking builds chapter and sentence time ranges, the sentence ones from the .srt
 * file that shares the audio's base name. BeginPlaybackTracking starts _playbackUiTimer and calls
 * UpdatePlaybackUi, which maps the current playback time onto a chapter row and a highlighted
 * sentence. Once playback is neither playing nor paused, UpdatePlaybackUi calls
 * EndPlaybackTracking, which clears that state and can move the caret past the last sentence
 * heard. While the code changes an editor's selection itself, it sets
 * _updatingPlaybackSentenceSelection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using System.Threading;
using WelleTro;
using NAudio.Wave;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Returns the first existing file in this order: the workspace preview_narration.wav, the
    /// narration path of a render-ready project, the workspace final_narration.wav, then
    /// _lastAudioPath. Returns null when none exists. Without a workspace, only _lastAudioPath is
    /// checked.
    /// </summary>
    private string FindWholeNarrationAudio()
    {
        if (_workspace != null)
        {
            var preview = Path.Combine(NarrationScriptService.PreviewFolder(_workspace), "preview_narration.wav");
            if (File.Exists(preview))
            {
                return preview;
            }

            try
            {
                // Any exception while loading or resolving the project is swallowed, so a broken
                // project file skips only this candidate.
                var doc = ProjectDocument.Load(_workspace.ProjectFile);
                if (doc.Kind == ProjectRecipeKind.RenderReady && !string.IsNullOrWhiteSpace(doc.RenderProject.Narration))
                {
                    var projectedWhole = _workspace.Resolve(doc.RenderProject.Narration);
                    if (File.Exists(projectedWhole))
                    {
                        return projectedWhole;
                    }
                }
            }
            catch
            {
                // Fall through to the ordinary generated-output search.
            }

            var final = Path.Combine(_workspace.AssetsDir, "final_narration.wav");
            if (File.Exists(final))
            {
                return final;
            }
        }

        // Checked last and also when _workspace is null.
        if (!string.IsNullOrWhiteSpace(_lastAudioPath) && File.Exists(_lastAudioPath))
        {
            return _lastAudioPath;
        }

        return null;
    }

    /// <summary>
    /// Plays only the audio span that matches the selected text, from its start time to its end
    /// time.
    /// </summary>
    private void PlaySelectedText()
    {
        var selected = GetSelectionTextForCommand();
        if (string.IsNullOrWhiteSpace(selected))
        {
            MessageBox.Show(this,
                "Select the narration text you want to play first.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        try
        {
            // A just-created take is a transient comparison file. Play it directly instead
            // of mapping it back onto the active chapter.
            if (!string.IsNullOrWhiteSpace(_lastSelectionAudioPath)
                && File.Exists(_lastSelectionAudioPath)
                && string.Equals(selected, _lastSelectionText, StringComparison.Ordinal))
            {
                // Copied to a local so the lambda, which may run a second time on retry, does not
                // read a field that could change in between.
                var takePath = _lastSelectionAudioPath;
                StartNarrationPreviewWithRetry(takePath, () => _audioPreview.Play(takePath), CurrentChapterIndexForContext());
                _lastAudio.Text = "Playing selection take: " + Path.GetFileName(takePath);
                return;
            }

            // The chapter under the active selection, if any, is passed as a stem hint to narrow
            // the search for generated audio.
            string? hintStem = null;
            if (TryGetActiveSelectionChapter(out var hintedSpan, out _) && hintedSpan != null)
            {
                hintStem = hintedSpan.Chapter.SafeStem;
            }

            // Passes preferAssembled false in every view, while PlayFromSelection passes it only
            // in full-script view.
            if (TryFindGeneratedRange(selected, out var audio, out var rangeStart, out var rangeEnd, hintStem, preferAssembled: false))
            {
                // The mapped start and end in seconds become TimeSpans for PlayRange. The chapter
                // index for tracking comes from the audio file, or from the context when the file
                // gives none.
                StartNarrationPreviewWithRetry(audio, () => _audioPreview.PlayRange(audio, TimeSpan.FromSeconds(rangeStart), TimeSpan.FromSeconds(rangeEnd)), FindChapterIndexForAudioOrContext(audio));
                _lastAudio.Text = "Playing selected narration: " + Path.GetFileName(audio);
                return;
            }

            MessageBox.Show(this,
                "WELTETEC could not map that selected text to existing generated audio. Generate Narration first, or use 'New Take from Selection + Play' to create a comparison take.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // The whole exception goes to the log, and only its message goes into the dialog. This
            // also catches a second failed start from StartNarrationPreviewWithRetry.
            _log("Narration preview error: " + ex);
            MessageBox.Show(this,
                "Narration preview could not start.\n\n" + ex.Message,
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Plays from the mapped start of the selection to the end of the audio file instead of
    /// stopping at the end of the selection.
    /// </summary>
    private void PlayFromSelection()
    {
        var selected = GetSelectionTextForCommand();
        if (string.IsNullOrWhiteSpace(selected))
        {
            MessageBox.Show(this,
                "Select the word, sentence or passage where playback should begin.\n\n" +
                "Play From Selection starts at the beginning of that mapped generated audio and continues forward.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        try
        {
            string? hintStem = null;
            if (TryGetActiveSelectionChapter(out var hintedSpan, out _) && hintedSpan != null)
            {
                hintStem = hintedSpan.Chapter.SafeStem;
            }

            // In full-script view playback starts in the assembled narration, so it runs on across
            // chapters. Chapter-only view prefers the chapter's own file.
            if (TryFindGeneratedStart(selected, out var audio, out var rangeStart, hintStem, preferAssembled: !IsChapterOnlyView))
            {
                // No end time is given, so playback runs on past the selection.
                StartNarrationPreviewWithRetry(audio, () => _audioPreview.PlayFrom(audio, TimeSpan.FromSeconds(rangeStart)), FindChapterIndexForAudioOrContext(audio));
                _lastAudio.Text = "Playing from selection: " + Path.GetFileName(audio);
                return;
            }

            MessageBox.Show(this,
                "WELTETEC could not map that selection to generated narration yet. Generate Narration first, then try again.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Catches any failure that escapes StartNarrationPreviewWithRetry after its one retry.
            _log("Narration preview error: " + ex);
            MessageBox.Show(this,
                "Narration preview could not start.\n\n" + ex.Message,
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Both calls sit inside the try, so an exception from BeginPlaybackTracking also sends control
    /// to the retry. An exception thrown during the retry propagates to the caller.
    /// </summary>
    private void StartNarrationPreviewWithRetry(string audioPath, Action startPlayback, int? preferredChapterIndex = null)
    {
        // A failed start triggers a single short retry.
        try
        {
            startPlayback();
            BeginPlaybackTracking(audioPath, preferredChapterIndex);
        }
        catch (Exception first)
        {
            _log("Narration preview first start failed; retrying once: " + first.Message);
            // Stops the player before retrying so the second start does not begin on top of a
            // partly started one.
            _audioPreview.Stop();
            // Blocks the UI thread for 80 ms before the second attempt.
            Thread.Sleep(80);
            startPlayback();
            BeginPlaybackTracking(audioPath, preferredChapterIndex);
        }
    }

    private void BeginPlaybackTracking(string audioPath, int? preferredChapterIndex = null)
    {
        // The "heard now" highlight is visual only. Hide the inactive text selection for the
        // duration of playback, and remember enough state to restore it when playback ends.
        BeginPlaybackSentenceVisuals();

        // Resets the per-session state. An index of -1 means no sentence is highlighted yet, so
        // the first update paints one.
        _trackedPlaybackAudioPath = audioPath;
        _playbackChapterRanges = BuildPlaybackChapterRanges(audioPath, preferredChapterIndex);
        _playbackSentenceRanges = BuildPlaybackSentenceRanges(audioPath, preferredChapterIndex);
        _playbackSentenceRangeIndex = -1;
        _playbackContinuationEditor = null;
        _playbackContinuationCaret = -1;
        // The sentence step buttons work only when an .srt file with the audio's base name sits
        // beside the audio.
        var hasSrt = File.Exists(Path.ChangeExtension(audioPath, ".srt"));
        _previousSentencePreview.Enabled = hasSrt;
        _nextSentencePreview.Enabled = hasSrt;
        _rewindPreview.Enabled = true;
        _forwardPreview.Enabled = true;
        _pauseResumePreview.Enabled = true;
        _stopPreview.Enabled = true;
        _pauseResumePreview.Text = "⏸ Pause";
        // UpdatePlaybackUi is also called at once, so the buttons and status are correct before
        // any timer tick.
        _playbackUiTimer.Start();
        UpdatePlaybackUi();
    }

    /// <summary>
    /// EndPlaybackTracking runs with its default of false, so an explicit stop leaves the caret
    /// where it is.
    /// </summary>
    private void StopNarrationPreview()
    {
        // The path is read before EndPlaybackTracking sets the field to null, so it is still there
        // for the status text.
        var path = _trackedPlaybackAudioPath;
        _audioPreview.Stop();
        EndPlaybackTracking();
        if (!string.IsNullOrWhiteSpace(path))
        {
            _lastAudio.Text = "Stopped: " + Path.GetFileName(path);
        }
    }

    /// <summary>
    /// When playback is neither playing nor paused, nothing happens.
    /// </summary>
    private void TogglePauseResumePreview()
    {
        if (_audioPreview.IsPlaying)
        {
            _audioPreview.Pause();
            _pauseResumePreview.Text = "▶ Resume";
            UpdatePlaybackUi();
        }
        else if (_audioPreview.IsPaused)
        {
            _audioPreview.Resume();
            _pauseResumePreview.Text = "⏸ Pause";
            UpdatePlaybackUi();
        }
    }

    /// <summary>
    /// Returns silently when nothing is tracked, no playback is active, or the player refuses the
    /// seek. For example, seconds of -5 gives "Rewound 5s: …" and 2.5 gives "Fast-forwarded 2.5s:
    /// …".
    /// </summary>
    private void SeekNarrationPreviewRelative(double seconds)
    {
        if (string.IsNullOrWhiteSpace(_trackedPlaybackAudioPath) || !_audioPreview.HasActivePlayback)
        {
            return;
        }

        if (!_audioPreview.SeekRelative(TimeSpan.FromSeconds(seconds)))
        {
            return;
        }

        var path = _trackedPlaybackAudioPath;
        var label = seconds < 0 ? "Rewound" : "Fast-forwarded";
        _lastAudio.Text = $"{label} {Math.Abs(seconds):0.#}s: {Path.GetFileName(path)}";
        UpdatePlaybackUi();
    }

    /// <summary>
    /// Only the sign of direction is used. Zero does nothing, and any positive or negative value
    /// moves one cue.
    /// </summary>
    private void NavigatePlaybackSentence(int direction)
    {
        if (direction == 0 || string.IsNullOrWhiteSpace(_trackedPlaybackAudioPath) || !_audioPreview.HasActivePlayback)
        {
            return;
        }

        var srt = Path.ChangeExtension(_trackedPlaybackAudioPath, ".srt");
        if (!File.Exists(srt))
        {
            return;
        }

        // The cues are read again on every call instead of being taken from
        // _playbackSentenceRanges.
        var cues = ReadSrtCues(srt);
        if (cues.Count == 0)
        {
            return;
        }

        var current = _audioPreview.CurrentTime.TotalSeconds;
        // A 30 ms tolerance widens each cue at both ends, and FindIndex keeps the first match.
        // With cues 0–2.0 s and 2.0–4.5 s at time 2.01, both cues match, cue 0 wins, and Next
        // moves to cue 1.
        var currentIndex = cues.FindIndex(c => current >= c.Start - 0.030 && current < c.End + 0.030);
        int targetIndex;
        if (currentIndex >= 0)
        {
            // Clamped at both ends, so Next on the last cue seeks back to that cue's start.
            targetIndex = Math.Clamp(currentIndex + Math.Sign(direction), 0, cues.Count - 1);
        }
        else if (direction > 0)
        {
            // Between cues, Next takes the first cue that starts more than 30 ms after the current
            // time, or the last cue if none does.
            targetIndex = cues.FindIndex(c => c.Start > current + 0.030);
            if (targetIndex < 0)
            {
                targetIndex = cues.Count - 1;
            }
        }
        else
        {
            // Between cues, Previous takes the last cue that started or ended more than 30 ms
            // before the current time, or the first cue if none did.
            targetIndex = cues.FindLastIndex(c => c.End < current - 0.030 || c.Start < current - 0.030);
            if (targetIndex < 0)
            {
                targetIndex = 0;
            }
        }

        var target = cues[targetIndex];
        if (!_audioPreview.SeekTo(TimeSpan.FromSeconds(target.Start)))
        {
            return;
        }

        // The cue number is shown counting from 1.
        _lastAudio.Text = $"Sentence {targetIndex + 1}/{cues.Count}: {target.Text}";
        UpdatePlaybackUi();
    }

    /// <summary>
    /// The order matters. EndPlaybackSentenceVisuals clears the highlight, and
    /// MoveCaretAfterLastHeardSentence reads the continuation editor and caret. Those two fields
    /// are reset only afterwards, because resetting them first would turn the caret move into a
    /// no-op.
    /// </summary>
    private void EndPlaybackTracking(bool continueAfterLastHeardSentence = false)
    {
        _playbackUiTimer.Stop();
        _previousSentencePreview.Enabled = false;
        _nextSentencePreview.Enabled = false;
        _rewindPreview.Enabled = false;
        _forwardPreview.Enabled = false;
        _pauseResumePreview.Enabled = false;
        _stopPreview.Enabled = false;
        _pauseResumePreview.Text = "⏸ Pause";
        // Passing -1 repaints the chapter row that was playing and marks no row as playing.
        SetPlaybackChapterIndex(-1);
        EndPlaybackSentenceVisuals();
        if (continueAfterLastHeardSentence)
        {
            MoveCaretAfterLastHeardSentence();
        }
        _trackedPlaybackAudioPath = null;
        _playbackChapterRanges.Clear();
        _playbackSentenceRanges.Clear();
        _playbackSentenceRangeIndex = -1;
        _playbackContinuationEditor = null;
        _playbackContinuationCaret = -1;
        _chapterStatus.Text = _chapterStatusBase;
    }

    /// <summary>
    /// Puts an empty selection at the end of the last highlighted sentence, which is the position
    /// UpdatePlaybackSentenceHighlight stored. It does nothing when no sentence was highlighted or
    /// the editor is gone.
    /// </summary>
    private void MoveCaretAfterLastHeardSentence()
    {
        var editor = _playbackContinuationEditor;
        if (editor == null || editor.IsDisposed || _playbackContinuationCaret < 0)
        {
            return;
        }

        int start = Math.Clamp(_playbackContinuationCaret, 0, editor.TextLength);
        // The flag marks this selection change as made by the playback code.
        _updatingPlaybackSentenceSelection = true;
        try
        {
            editor.Select(start, 0);
            editor.ScrollToCaret();
        }
        finally
        {
            _updatingPlaybackSentenceSelection = false;
        }

        // The caret now replaces the remembered selection in this editor, so the old selection is
        // forgotten.
        if (ReferenceEquals(_rememberedSelectionEditor, editor))
        {
            _rememberedSelectionEditor = null;
            _rememberedSelectionStart = 0;
            _rememberedSelectionLength = 0;
            _rememberedSelectionText = "";
        }
    }

    private void UpdatePlaybackUi()
    {
        // Playback ended by itself or was stopped elsewhere. Any leftover player state is stopped,
        // and tracking ends with the caret moved after the last sentence heard.
        if (!_audioPreview.IsPlaying && !_audioPreview.IsPaused)
        {
            if (_audioPreview.HasActivePlayback)
            {
                _audioPreview.Stop();
            }

            EndPlaybackTracking(continueAfterLastHeardSentence: true);
            return;
        }

        var now = _audioPreview.CurrentTime.TotalSeconds;
        // LastOrDefault takes the last range that contains the time. When no range contains it,
        // the previous chapter index is kept.
        var range = _playbackChapterRanges.LastOrDefault(x => now >= x.StartSeconds && now < x.EndSeconds);
        if (range != null)
        {
            SetPlaybackChapterIndex(range.ChapterIndex);
        }

        UpdatePlaybackSentenceHighlight(now);

        if (_playbackChapterIndex >= 0 && _playbackChapterIndex < _chapterList.Items.Count)
        {
            var state = _audioPreview.IsPaused ? "⏸ Paused" : "▶ Playing";
            _chapterStatus.Text = $"{state} — {_chapterList.Items[_playbackChapterIndex]}";
            EnsurePlaybackChapterVisible(_playbackChapterIndex);
        }
        else
        {
            _chapterStatus.Text = _audioPreview.IsPaused ? "⏸ Narration paused." : _chapterStatusBase;
        }

        // The buttons and labels are set again on every call to match the player's current state.
        _rewindPreview.Enabled = true;
        _forwardPreview.Enabled = true;
        _pauseResumePreview.Enabled = true;
        _stopPreview.Enabled = true;
        var hasSrt = !string.IsNullOrWhiteSpace(_trackedPlaybackAudioPath) && File.Exists(Path.ChangeExtension(_trackedPlaybackAudioPath, ".srt"));
        _previousSentencePreview.Enabled = hasSrt;
        _nextSentencePreview.Enabled = hasSrt;
        _pauseResumePreview.Text = _audioPreview.IsPaused ? "▶ Resume" : "⏸ Pause";

        // The playing row is repainted on each update so its playing or paused look stays current.
        if (_playbackChapterIndex >= 0 && _playbackChapterIndex < _chapterList.Items.Count)
        {
            _chapterList.Invalidate(_chapterList.GetItemRectangle(_playbackChapterIndex));
        }
    }

    /// <summary>
    /// The guard stops a second call during ongoing playback from saving HideSelection values of
    /// true and restoring those later in place of the user's settings.
    /// </summary>
    private void BeginPlaybackSentenceVisuals()
    {
        if (_playbackHideSelectionCaptured)
        {
            return;
        }

        _chatterHideSelectionBeforePlayback = _chatterText.HideSelection;
        _chapterHideSelectionBeforePlayback = _chapterText.HideSelection;
        _chatterText.HideSelection = true;
        _chapterText.HideSelection = true;
        _playbackHideSelectionCaptured = true;
    }

    /// <summary>
    /// Highlights the sentence range that contains the given time. It works only when the range
    /// index changes, so repeated calls for the same sentence do nothing.
    /// </summary>
    private void UpdatePlaybackSentenceHighlight(double seconds)
    {
        if (_playbackSentenceRanges.Count == 0)
        {
            ClearCurrentPlaybackSentenceFormatting();
            return;
        }

        var rangeIndex = _playbackSentenceRanges.FindLastIndex(x => seconds >= x.StartSeconds && seconds < x.EndSeconds);
        // Before the first range, the highlight is cleared. Past the gaps that
        // BuildPlaybackSentenceRanges fills, a time can only be missing after the last range ends,
        // so that last range stays lit.
        if (rangeIndex < 0)
        {
            if (seconds < _playbackSentenceRanges[0].StartSeconds)
            {
                ClearCurrentPlaybackSentenceFormatting();
                return;
            }

            rangeIndex = _playbackSentenceRanges.Count - 1;
        }

        if (rangeIndex < 0 || rangeIndex == _playbackSentenceRangeIndex)
        {
            return;
        }

        var active = _playbackSentenceRanges[rangeIndex];
        // Chapter-only view uses chapter-relative offsets, and only while the shown chapter is the
        // one being heard. Full-script view uses the full-script offsets.
        var editor = IsChapterOnlyView ? _chapterText : _chatterText;
        int start;
        int length;
        if (IsChapterOnlyView)
        {
            if (_chapterViewIndex != active.ChapterIndex)
            {
                ClearCurrentPlaybackSentenceFormatting();
                return;
            }

            start = active.ChapterLocalStart;
            length = active.ChapterLocalLength;
        }
        else
        {
            start = active.FullScriptStart;
            length = active.FullScriptLength;
        }

        // The offsets are clamped to the current text, which may have been edited after the ranges
        // were built.
        start = Math.Clamp(start, 0, editor.TextLength);
        length = Math.Clamp(length, 0, editor.TextLength - start);
        // Returns without clearing the old highlight and without recording the index, so the same
        // range is tried again on the next call.
        if (length <= 0)
        {
            return;
        }

        ClearCurrentPlaybackSentenceFormatting();

        // The user's selection is saved here and restored after the sentence gets its Info back
        // color and is scrolled into view at its start.
        var savedStart = editor.SelectionStart;
        var savedLength = editor.SelectionLength;
        _updatingPlaybackSentenceSelection = true;
        try
        {
            editor.Select(start, length);
            editor.SelectionBackColor = SystemColors.Info;
            editor.SelectionStart = start;
            editor.SelectionLength = 0;
            editor.ScrollToCaret();
            editor.Select(
                Math.Clamp(savedStart, 0, editor.TextLength),
                Math.Clamp(savedLength, 0, editor.TextLength - Math.Clamp(savedStart, 0, editor.TextLength)));
        }
        finally
        {
            _updatingPlaybackSentenceSelection = false;
        }

        // These values are kept so the highlight can be cleared later and the caret can continue
        // at the sentence end when playback finishes.
        _playbackSentenceHighlightEditor = editor;
        _playbackSentenceHighlightStart = start;
        _playbackSentenceHighlightLength = length;
        _playbackContinuationEditor = editor;
        _playbackContinuationCaret = Math.Clamp(start + length, 0, editor.TextLength);
        _playbackSentenceRangeIndex = rangeIndex;
    }

    /// <summary>
    /// The range index is reset before the early return, so the next update always paints again.
    /// </summary>
    private void ClearCurrentPlaybackSentenceFormatting()
    {
        _playbackSentenceRangeIndex = -1;
        var editor = _playbackSentenceHighlightEditor;
        var start = _playbackSentenceHighlightStart;
        var length = _playbackSentenceHighlightLength;
        _playbackSentenceHighlightEditor = null;
        _playbackSentenceHighlightStart = -1;
        _playbackSentenceHighlightLength = 0;

        if (editor == null || editor.IsDisposed || start < 0 || length <= 0)
        {
            return;
        }

        start = Math.Clamp(start, 0, editor.TextLength);
        length = Math.Clamp(length, 0, editor.TextLength - start);
        var savedStart = editor.SelectionStart;
        var savedLength = editor.SelectionLength;
        _updatingPlaybackSentenceSelection = true;
        try
        {
            editor.Select(start, length);
            // The range is painted with the editor's own BackColor.
            editor.SelectionBackColor = editor.BackColor;
            var restoredStart = Math.Clamp(savedStart, 0, editor.TextLength);
            editor.Select(restoredStart, Math.Clamp(savedLength, 0, editor.TextLength - restoredStart));
        }
        finally
        {
            _updatingPlaybackSentenceSelection = false;
        }
    }

    /// <summary>
    /// Clears the highlight, then restores the HideSelection values saved by
    /// BeginPlaybackSentenceVisuals, but only if they were saved.
    /// </summary>
    private void EndPlaybackSentenceVisuals()
    {
        ClearCurrentPlaybackSentenceFormatting();

        if (!_playbackHideSelectionCaptured)
        {
            return;
        }

        _chatterText.HideSelection = _chatterHideSelectionBeforePlayback;
        _chapterText.HideSelection = _chapterHideSelectionBeforePlayback;
        _playbackHideSelectionCaptured = false;
    }

    /// <summary>
    /// Maps each .srt cue to a chapter, then to a sentence in that chapter's text. It returns time
    /// ranges sorted by start, with offsets both within the chapter and within the full script.
    /// Returns an empty list when the .srt file, its cues or the parsed chapters are missing.
    /// </summary>
    private List<PlaybackSentenceRange> BuildPlaybackSentenceRanges(string audioPath, int? preferredChapterIndex)
    {
        var srt = Path.ChangeExtension(audioPath, ".srt");
        if (!File.Exists(srt))
        {
            return [];
        }

        var cues = ReadSrtCues(srt);
        if (cues.Count == 0)
        {
            return [];
        }

        // Chapters are always parsed from the full-script editor, in either view, so BodyStart is
        // a full-script offset.
        var chapters = NarrationChapterService.ParseSpans(_chatterText.Text).ToList();
        if (chapters.Count == 0)
        {
            return [];
        }

        var mapped = new List<PlaybackSentenceRange>();

        // Cues with no chapter (index below 0) are dropped.
        var cuesByChapter = cues
            .Select(cue => new { Cue = cue, ChapterIndex = FindPlaybackChapterIndex(cue, chapters, preferredChapterIndex) })
            .Where(x => x.ChapterIndex >= 0)
            .GroupBy(x => x.ChapterIndex);

        foreach (var chapterCues in cuesByChapter)
        {
            var chapterIndex = chapterCues.Key;
            var chapter = chapters[chapterIndex];
            var chapterText = chapter.Text;
            var sentenceSpans = BuildScriptSentenceSpans(chapterText);
            if (sentenceSpans.Count == 0)
            {
                continue;
            }

            // scanStart moves forward through the chapter's sentences as cues are matched in time
            // order, which keeps later cues from matching earlier sentences.
            var scanStart = 0;
            foreach (var mappedCue in chapterCues.OrderBy(x => x.Cue.Start))
            {
                var cue = mappedCue.Cue;
                var cueText = NormalizeSearch(cue.Text);
                if (cueText.Length == 0)
                {
                    continue;
                }

                var best = -1;
                var bestScore = 0.0;
                // The near window runs from scanStart-1 through scanStart+6. For example,
                // scanStart 3 checks sentences 2 to 9.
                var localStart = Math.Max(0, scanStart - 1);
                var localLimit = Math.Min(sentenceSpans.Count, scanStart + 7);
                for (var i = localStart; i < localLimit; i++)
                {
                    var score = PlaybackSentenceMatchScore(sentenceSpans[i].Normalized, cueText);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = i;
                    }
                }

                if (bestScore < 0.45)
                {
                    // Malformed or heavily adjusted SRT cues can drift. Fall back to a wider,
                    // still bounded search rather than leaving the highlight tied to an old sentence.
                    for (var i = Math.Max(0, scanStart); i < sentenceSpans.Count; i++)
                    {
                        var score = PlaybackSentenceMatchScore(sentenceSpans[i].Normalized, cueText);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = i;
                        }
                    }
                }

                // A cue scoring below 0.35 gets no range. The gap-filling pass later stretches the
                // previous sentence over its time.
                if (best < 0 || bestScore < 0.35)
                {
                    continue;
                }

                var span = sentenceSpans[best];
                mapped.Add(new PlaybackSentenceRange(
                    chapterIndex,
                    cue.Start,
                    Math.Max(cue.End, cue.Start + 0.02),
                    chapter.BodyStart + span.Start,
                    span.Length,
                    span.Start,
                    span.Length,
                    span.Text));

                // The scan moves past the matched sentence when the cue contains it or is at least
                // 72% of its length. Otherwise it stays, so the next cue can finish the same
                // sentence. For example, a 60-character cue against a 100-character sentence it
                // does not contain leaves scanStart on that sentence.
                scanStart = cueText.Contains(span.Normalized, StringComparison.OrdinalIgnoreCase) || cueText.Length >= span.Normalized.Length * 0.72
                    ? Math.Min(sentenceSpans.Count, best + 1)
                    : best;
            }
        }

        if (mapped.Count == 0)
        {
            return [];
        }

        // Sorted by time across all chapters, since the grouping above ordered them by chapter.
        mapped = mapped
            .OrderBy(x => x.StartSeconds)
            .ToList();

        // Neighbouring ranges that point at the same sentence merge into one range that ends at
        // the later of their end times.
        var collapsed = new List<PlaybackSentenceRange>();
        foreach (var range in mapped)
        {
            if (collapsed.Count > 0)
            {
                var last = collapsed[^1];
                if (last.ChapterIndex == range.ChapterIndex &&
                    last.FullScriptStart == range.FullScriptStart &&
                    last.FullScriptLength == range.FullScriptLength)
                {
                    collapsed[^1] = last with
                    {
                        EndSeconds = Math.Max(last.EndSeconds, range.EndSeconds)
                    };
                    continue;
                }
            }

            collapsed.Add(range);
        }

        for (var i = 0; i + 1 < collapsed.Count; i++)
        {
            // SRT display timing can end a sentence while the voice is still landing its
            // punctuation. Keep the highlight on the current sentence until the next one is due.
            var current = collapsed[i];
            var next = collapsed[i + 1];
            if (next.StartSeconds > current.EndSeconds)
            {
                collapsed[i] = current with { EndSeconds = next.StartSeconds };
            }
        }

        return collapsed;
    }

    /// <summary>
    /// Splits text into sentences, skipping whitespace between them. A sentence whose normalized
    /// text is empty once performance directives are removed gets no span, but the scan still moves
    /// past it.
    /// </summary>
    private static List<ScriptSentenceSpan> BuildScriptSentenceSpans(string text)
    {
        var spans = new List<ScriptSentenceSpan>();
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i]))
            {
                i++;
            }

            if (i >= text.Length)
            {
                break;
            }

            // If FindSentenceBounds finds nothing here, one character is skipped so the loop
            // always advances.
            var (start, length) = FindSentenceBounds(text, i, 0);
            if (length <= 0)
            {
                i++;
                continue;
            }

            var value = text.Substring(start, length);
            var normalized = NormalizeSearch(NarrationTextProcessor.RemovePerformanceDirectives(value));
            if (normalized.Length > 0)
            {
                spans.Add(new ScriptSentenceSpan(start, length, value, normalized));
            }

            // Math.Max makes sure i moves forward even when the bounds start before i.
            i = Math.Max(i + 1, start + length);
        }

        return spans;
    }

    /// <summary>
    /// Scores 1.0 for an equal match (ignoring case). A cue inside the sentence scores 0.82 to
    /// 0.99, so 40 characters in 80 gives 0.905. A sentence inside the cue scores 0.88 to 0.99, so
    /// 30 in 60 gives 0.935. Word overlap alone scores at most 0.78, so it needs an overlap of
    /// about 0.58 to pass 0.45 and about 0.45 to pass 0.35.
    /// </summary>
    private static double PlaybackSentenceMatchScore(string sentence, string cue)
    {
        if (sentence.Length == 0 || cue.Length == 0)
        {
            return 0.0;
        }

        if (string.Equals(sentence, cue, StringComparison.OrdinalIgnoreCase))
        {
            return 1.0;
        }

        if (sentence.Contains(cue, StringComparison.OrdinalIgnoreCase))
        {
            return 0.82 + (0.17 * Math.Min(1.0, cue.Length / (double)Math.Max(1, sentence.Length)));
        }

        if (cue.Contains(sentence, StringComparison.OrdinalIgnoreCase))
        {
            return 0.88 + (0.11 * Math.Min(1.0, sentence.Length / (double)Math.Max(1, cue.Length)));
        }

        // SRT text may differ by punctuation/break formatting, so fall back to word overlap.
        return PronunciationTextOverlap(sentence, cue) * 0.78;
    }

    /// <summary>
    /// Repaints only the old and new rows. An index outside the list, such as -1, is stored but not
    /// repainted.
    /// </summary>
    private void SetPlaybackChapterIndex(int index)
    {
        if (_playbackChapterIndex == index)
        {
            return;
        }

        var old = _playbackChapterIndex;
        _playbackChapterIndex = index;
        if (old >= 0 && old < _chapterList.Items.Count)
        {
            _chapterList.Invalidate(_chapterList.GetItemRectangle(old));
        }

        if (index >= 0 && index < _chapterList.Items.Count)
        {
            _chapterList.Invalidate(_chapterList.GetItemRectangle(index));
        }
    }

    /// <summary>
    /// Scrolls as little as possible. With a height of 200 and an item height of 20, 10 rows are
    /// visible. When TopIndex is 5, index 20 sets TopIndex to 11, making row 20 the bottom row, and
    /// index 3 sets TopIndex to 3.
    /// </summary>
    private void EnsurePlaybackChapterVisible(int index)
    {
        if (index < 0 || index >= _chapterList.Items.Count || _chapterList.ItemHeight <= 0)
        {
            return;
        }

        var visibleCount = Math.Max(1, _chapterList.ClientSize.Height / _chapterList.ItemHeight);
        var top = Math.Max(0, _chapterList.TopIndex);
        var bottom = top + visibleCount - 1;
        if (index < top)
        {
            _chapterList.TopIndex = index;
        }
        else if (index > bottom)
        {
            _chapterList.TopIndex = Math.Max(0, index - visibleCount + 1);
        }
    }
}
