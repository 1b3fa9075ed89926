/*
 * Manages the narration script's chapters from the studio form's chapter list: renaming, deleting
 * and drag-reordering chapters by rewriting the full script text through NarrationChapterService,
 * then marking it dirty, saving and rebuilding the list. Two editors are kept in step: the
 * full-script editor and a chapter-only editor that holds one chapter's body and writes its edits
 * back into the full script. Programmatic writes are wrapped in _loadingScript or
 * _loadingChapterView, and SyncChapterViewToFullScript returns early while either is set. The last
 * non-empty text selection is remembered so that regenerate and compare commands can still act on
 * it after focus moves, and those generation jobs run through RunBusyAsync.
 */
using NAudio.Wave;
using System.Text.Json;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    private void RenameSelectedChapter()
    {
        var selected = _chapterList.SelectedIndices.Cast<int>().ToArray();
        // Rename needs exactly one selected chapter. With no selection it returns silently, and
        // with several it shows a message first.
        if (selected.Length != 1) { if (selected.Length > 1) MessageBox.Show(this, "Select exactly one chapter to rename.", "Rename chapter", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // List indices are checked against spans freshly parsed from the full script, so an index
        // beyond the parsed chapters is ignored.
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text); var index = selected[0]; if (index < 0 || index >= spans.Count) return;
        // PromptForText returns null on cancel and trimmed text on OK.
        var newTitle = PromptForText("Rename chapter", "Chapter title:", spans[index].Title); if (newTitle is null) return;
        // The flag is raised around the assignment so the sync handler treats the change as
        // programmatic. The finally block clears it even if RenameChapter throws.
        _loadingScript = true; try { _chatterText.Text = NarrationChapterService.RenameChapter(_chatterText.Text, index, newTitle); } finally { _loadingScript = false; }
        // Once the list is rebuilt, the renamed chapter's position is selected again.
        _scriptDirty = true; SaveScriptIfPossible(false); RefreshChapterList(); if (_chapterList.Items.Count > index) { _chapterList.ClearSelected(); _chapterList.SetSelected(index, true); }
        _chatterAction.Text = "Chapter renamed. Regenerate Narration when you want the numbered WAV/SRT set updated.";
    }
    private void DeleteSelectedChapters()
    {
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        // Indices are filtered to valid spans, deduplicated and sorted ascending, so selected[0]
        // is the earliest chapter chosen.
        var selected = _chapterList.SelectedIndices.Cast<int>().Where(i => i >= 0 && i < spans.Count).Distinct().OrderBy(i => i).ToArray();
        if (selected.Length == 0) return;
        // The confirmation lists at most eight titles. For example, 11 selected chapters show 8
        // bullets plus "…and 3 more".
        var question = selected.Length == 1 ? $"Delete chapter '{spans[selected[0]].Title}' and its script text?" : $"Delete {selected.Length} selected chapters and all of their script text?\n\n" + string.Join("\n", selected.Take(8).Select(i => "• " + spans[i].Title)) + (selected.Length > 8 ? $"\n• …and {selected.Length - 8} more" : "");
        question += "\n\nGenerated WAV/SRT files are not deleted automatically.";
        if (MessageBox.Show(this, question, "Delete chapter(s)", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        var updated = _chatterText.Text;
        // Chapters are deleted from the highest index down so each deletion leaves the lower
        // indices still to be deleted unchanged. For example, with 1 and 3 selected, deleting 1
        // first would make the old chapter 3 become index 2.
        foreach (var index in selected.OrderByDescending(i => i)) updated = NarrationChapterService.DeleteChapter(updated, index);
        _loadingScript = true; try { _chatterText.Text = updated; } finally { _loadingScript = false; }
        _scriptDirty = true; SaveScriptIfPossible(false); RefreshChapterList();
        // The selection moves to the first deleted position, clamped to the last remaining item.
        // For example, deleting indices 3 and 4 of five chapters leaves three items, so index 2 is
        // selected.
        if (_chapterList.Items.Count > 0) { var next = Math.Clamp(selected[0], 0, _chapterList.Items.Count - 1); _chapterList.ClearSelected(); _chapterList.SetSelected(next, true); }
        _chatterAction.Text = selected.Length == 1 ? "Chapter deleted." : $"Deleted {selected.Length} chapters.";
    }
    /// <summary>
    /// Commands that read or select script text act on whichever editor the current view shows.
    /// </summary>
    private RichTextBox ActiveScriptEditor => IsChapterOnlyView ? _chapterText : _chatterText;

    private bool IsChapterOnlyView => _scriptView.SelectedIndex == 1;

    /// <summary>
    /// Exactly one of the two editors is made visible, and then that editor is refreshed from the
    /// current chapter selection.
    /// </summary>
    private void UpdateScriptView()
    {
        var chapterOnly = IsChapterOnlyView;
        _chapterText.Visible = chapterOnly;
        _chatterText.Visible = !chapterOnly;

        if (chapterOnly)
        {
            LoadSelectedChapterIntoChapterView();
        }
        else
        {
            SelectChapterTextInEditor();
        }
    }

    /// <summary>
    /// Uses the same dispatch as UpdateScriptView but leaves visibility unchanged.
    /// </summary>
    private void OnChapterSelectionChanged()
    {
        if (IsChapterOnlyView)
        {
            LoadSelectedChapterIntoChapterView();
        }
        else
        {
            SelectChapterTextInEditor();
        }
    }

    private void LoadSelectedChapterIntoChapterView()
    {
        var selectedIndices = _chapterList.SelectedIndices.Cast<int>().ToArray();
        // The chapter-only view edits exactly one chapter. Otherwise it is cleared, made read-only
        // and given index -1, which SyncChapterViewToFullScript treats as nothing to write back.
        if (selectedIndices.Length != 1)
        {
            _chapterViewIndex = -1;
            // The flag keeps the Clear from being synced back into the full script as an emptied
            // chapter.
            _loadingChapterView = true;
            try
            {
                _chapterText.ReadOnly = true;
                _chapterText.Clear();
            }
            finally
            {
                _loadingChapterView = false;
            }
            _scriptViewStatus.Text = selectedIndices.Length > 1 ? $"{selectedIndices.Length} chapters selected — select exactly one for chapter-only view" : "Select one chapter on the left";
            return;
        }

        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        var index = selectedIndices[0];
        // For an index beyond the parsed spans, it returns and leaves the previous chapter text
        // and _chapterViewIndex in place.
        if (index < 0 || index >= spans.Count)
        {
            return;
        }

        var span = spans[index];
        _chapterViewIndex = index;
        _loadingChapterView = true;
        try
        {
            // The editor becomes writable only while a single valid chapter is loaded, which is
            // one of the conditions the sync checks.
            _chapterText.ReadOnly = false;
            _chapterText.Text = span.Text;
            _chapterText.SelectionStart = 0;
            _chapterText.SelectionLength = 0;
        }
        finally
        {
            _loadingChapterView = false;
        }
        // Order is padded to two digits, so chapter 3 shows as "Chapter 03: …".
        _scriptViewStatus.Text = $"Chapter {span.Order:00}: {span.Title}";
    }

    private void SyncChapterViewToFullScript()
    {
        // Skips during programmatic loads, in the full-script view, when no chapter is loaded, or
        // when the editor is read-only in its cleared state.
        if (_loadingChapterView || _loadingScript || !IsChapterOnlyView || _chapterViewIndex < 0 || _chapterText.ReadOnly)
        {
            return;
        }

        // Spans are parsed again on every edit because the previous write-back can shift the
        // offsets of this and later chapters.
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        if (_chapterViewIndex >= spans.Count)
        {
            return;
        }

        var span = spans[_chapterViewIndex];
        // Both ends are clamped to the current script. For example, with TextLength 100, BodyStart
        // 90 and BodyLength 20, ten characters are replaced.
        var bodyStart = Math.Clamp(span.BodyStart, 0, _chatterText.TextLength);
        var bodyLength = Math.Clamp(span.BodyLength, 0, _chatterText.TextLength - bodyStart);
        // Trailing line breaks from the chapter editor are dropped so the body written back does
        // not end with extra newlines.
        var replacement = _chapterText.Text.TrimEnd('\r', '\n');
        // The chapter editor's caret is captured here and restored at the end, clamped to that
        // editor's length.
        var selectionStart = _chapterText.SelectionStart;

        // Raising _loadingScript keeps the full-script assignment from re-entering this method or
        // other handlers that check the flag.
        _loadingScript = true;
        try
        {
            _chatterText.Text = _chatterText.Text
                .Remove(bodyStart, bodyLength)
                .Insert(bodyStart, replacement);
        }
        finally
        {
            _loadingScript = false;
        }

        _scriptDirty = true;
        // Stopping and restarting the timer delays the autosave with every edit. In session-only
        // mode the timer is stopped and not started again.
        _scriptSaveTimer.Stop();
        if (!_sessionOnlyNarration)
        {
            _scriptSaveTimer.Start();
        }

        _chapterText.SelectionStart = Math.Clamp(selectionStart, 0, _chapterText.TextLength);
    }

    private void SelectChapterTextInEditor()
    {
        // In the chapter-only view, selecting a chapter loads it there instead of highlighting it.
        if (IsChapterOnlyView)
        {
            LoadSelectedChapterIntoChapterView();
            return;
        }

        var selectedIndices = _chapterList.SelectedIndices.Cast<int>().ToArray();
        if (selectedIndices.Length != 1)
        {
            // With zero or several chapters selected, the highlight collapses and the status shows
            // only a count, or nothing.
            _chatterText.SelectionLength = 0;
            _scriptViewStatus.Text = selectedIndices.Length > 1 ? $"{selectedIndices.Length} chapters selected" : "";
            return;
        }

        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        var index = selectedIndices[0];
        if (index < 0 || index >= spans.Count)
        {
            return;
        }

        var span = spans[index];
        // The section range is clamped the same way as the body range in the sync, to guard
        // against offsets past the end of the text.
        var sectionStart = Math.Clamp(span.SectionStart, 0, _chatterText.TextLength);
        var sectionLength = Math.Clamp(span.SectionLength, 0, _chatterText.TextLength - sectionStart);
        // The caret is placed at the section start with no selection so that ScrollToCaret brings
        // the chapter's start into view. The selection is extended over the section only
        // afterwards.
        _chatterText.SelectionStart = sectionStart;
        _chatterText.SelectionLength = 0;
        _chatterText.ScrollToCaret();
        _chatterText.SelectionLength = sectionLength;
        _scriptViewStatus.Text = $"Chapter {span.Order:00}: {span.Title}";
    }

    private void ChapterListKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+A selects every chapter. The key is marked handled and suppressed so the list does
        // not process it further.
        if (e.Control && e.KeyCode == Keys.A)
        {
            for (var i = 0; i < _chapterList.Items.Count; i++)
            {
                _chapterList.SetSelected(i, true);
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        // The Delete key goes through DeleteSelectedChapters, which still asks for confirmation.
        if (e.KeyCode == Keys.Delete && _chapterList.SelectedIndices.Count > 0)
        {
            DeleteSelectedChapters();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    private void ChapterListMouseDown(object? sender, MouseEventArgs e)
    {
        // Records the pressed item, or -1 when the press is not on an item, together with the
        // press point. The drag itself starts in MouseMove.
        _chapterDragIndex = _chapterList.IndexFromPoint(e.Location);
        _chapterDragStart = e.Location;
    }

    private void ChapterListMouseMove(object? sender, MouseEventArgs e)
    {
        // A drag starts only with the left button, from an item, and when no busy job is running.
        if (_busy || e.Button != MouseButtons.Left || _chapterDragIndex < 0)
        {
            return;
        }

        // The drag begins only once the pointer leaves the system drag rectangle centred on the
        // press point. For example, a 4×4 DragSize with a press at (10,10) gives x 8–11, so a move
        // to x 12 starts the drag.
        var dragSize = SystemInformation.DragSize;
        var dragRect = new Rectangle(
            _chapterDragStart.X - dragSize.Width / 2,
            _chapterDragStart.Y - dragSize.Height / 2,
            dragSize.Width,
            dragSize.Height);

        if (!dragRect.Contains(e.Location))
        {
            // The payload is the source index as an int, which DragOver and DragDrop test for.
            _chapterList.DoDragDrop(_chapterDragIndex, DragDropEffects.Move);
        }
    }

    private void ChapterListDragOver(object? sender, DragEventArgs e)
    {
        // Drops are refused while busy, without an int payload, or when there are fewer than two
        // chapters to reorder.
        if (_busy || !e.Data!.GetDataPresent(typeof(int)) || _chapterList.Items.Count < 2)
        {
            e.Effect = DragDropEffects.None;
            return;
        }

        e.Effect = DragDropEffects.Move;
    }

    private void ChapterListDragDrop(object? sender, DragEventArgs e)
    {
        if (_busy || !e.Data!.GetDataPresent(typeof(int)) || _chapterList.Items.Count < 2)
        {
            return;
        }

        int sourceIndex;
        var dropData = e.Data.GetData(typeof(int));
        if (dropData is int index)
        {
            sourceIndex = index;
        }
        else
        {
            return;
        }
        // The drop coordinates are in screen space and are converted to list coordinates before
        // the hit test.
        var clientPoint = _chapterList.PointToClient(new Point(e.X, e.Y));
        var targetIndex = _chapterList.IndexFromPoint(clientPoint);
        // A drop below the last item, where no item is hit, moves the chapter to the end.
        if (targetIndex < 0)
        {
            targetIndex = _chapterList.Items.Count - 1;
        }

        // A drop on the chapter's own position does nothing.
        if (sourceIndex < 0 || sourceIndex >= _chapterList.Items.Count || targetIndex == sourceIndex)
        {
            return;
        }

        _loadingScript = true;
        try
        {
            _chatterText.Text = NarrationChapterService.MoveChapter(_chatterText.Text, sourceIndex, targetIndex);
        }
        finally
        {
            _loadingScript = false;
        }

        _scriptDirty = true;
        SaveScriptIfPossible(false);
        RefreshChapterList();

        // The target index is selected after the rebuild, where the moved chapter is expected to
        // land.
        if (targetIndex >= 0 && targetIndex < _chapterList.Items.Count)
        {
            _chapterList.ClearSelected();
            _chapterList.SetSelected(targetIndex, true);
        }

        _chatterAction.Text = "Chapter order changed. Regenerate Narration to rebuild the numbered WAV/SRT files in the new order.";
    }

    /// <summary>
    /// Shows a modal single-line prompt and returns the trimmed text on OK, or null on Cancel or
    /// close.
    /// </summary>
    private static string? PromptForText(string title, string label, string initial)
    {
        using var prompt = new Form
        {
            Text = title,
            Width = 480,
            Height = 165,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Dpi,
            Font = new Font("Segoe UI", 10.5f)
        };
        // The label and button rows size to their content, and the text box row takes the
        // remaining height.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label { Text = label, AutoSize = true }, 0, 0);
        var textBox = new TextBox { Dock = DockStyle.Top, Text = initial };
        // The initial text starts fully selected, so typing replaces it.
        textBox.SelectAll();
        panel.Controls.Add(textBox, 0, 1);
        // Right-to-left flow puts OK at the far right with Cancel to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        panel.Controls.Add(buttons, 0, 2);
        // Enter triggers OK and Esc triggers Cancel.
        prompt.AcceptButton = ok; prompt.CancelButton = cancel;
        prompt.Controls.Add(panel);
        // The text is read before the using declaration disposes the form.
        return prompt.ShowDialog() == DialogResult.OK ? textBox.Text.Trim() : null;
    }
    private async Task RegenerateSelectionAsync()
    {
        var selected = GetSelectionTextForCommand();
        if (string.IsNullOrWhiteSpace(selected))
        {
            MessageBox.Show(this, "Select the sentence or phrase you want to regenerate first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The chapter may come back null and is passed through unchanged.
        TryGetActiveSelectionChapter(out var chapterSpan, out _);
        var editor = ActiveScriptEditor;
        // A performance directive enclosing the selection takes precedence. Without one, the
        // preset selected in the combo is used, defaulting to "Neutral".
        var existingPerformance = NarrationTextProcessor.FindEnclosingPerformance(editor.Text, editor.SelectionStart, editor.SelectionLength);
        var normalizedExisting = string.IsNullOrWhiteSpace(existingPerformance)
            ? NarrationTextProcessor.NormalizePerformancePreset(_performance.SelectedItem?.ToString() ?? "Neutral")
            : NarrationTextProcessor.NormalizePerformancePreset(existingPerformance);
        // A neutral preset leaves the text plain. Any other preset wraps the text in a directive.
        var same = string.Equals(normalizedExisting, "neutral", StringComparison.OrdinalIgnoreCase)
            ? selected
            : NarrationTextProcessor.WrapPerformanceDirective(selected, normalizedExisting);
        await GenerateTakeForTextAsync(same, chapterSpan, selected, normalizedExisting, (int)_performanceIntensity.Value, _performanceDirection, _performanceEmphasis);
    }

    private void RememberActiveScriptSelection()
    {
        RememberSelectionIfAny(ActiveScriptEditor);
    }

    /// <summary>
    /// Only non-empty selections are recorded, so clicking elsewhere does not overwrite the
    /// remembered range.
    /// </summary>
    private void RememberSelectionIfAny(RichTextBox editor)
    {
        if (editor.SelectionLength <= 0)
        {
            return;
        }

        _rememberedSelectionEditor = editor;
        _rememberedSelectionStart = editor.SelectionStart;
        _rememberedSelectionLength = editor.SelectionLength;
        _rememberedSelectionText = editor.SelectedText;
    }

    /// <summary>
    /// A non-empty selection is recorded again. An empty one clears the memory only if the memory
    /// belongs to this same editor.
    /// </summary>
    private void ForgetRememberedSelectionIfEmpty(RichTextBox editor)
    {
        if (editor.SelectionLength > 0)
        {
            RememberSelectionIfAny(editor);
            return;
        }

        if (!ReferenceEquals(_rememberedSelectionEditor, editor))
        {
            return;
        }

        _rememberedSelectionEditor = null;
        _rememberedSelectionStart = 0;
        _rememberedSelectionLength = 0;
        _rememberedSelectionText = "";
    }

    /// <summary>
    /// The live selection wins. Otherwise the remembered one is reused only if it is from this
    /// editor, still in bounds, and the text at that range is unchanged by ordinal comparison, so
    /// any edit inside it invalidates it.
    /// </summary>
    private string GetSelectionTextForCommand()
    {
        var editor = ActiveScriptEditor;
        if (editor.SelectionLength > 0)
        {
            RememberSelectionIfAny(editor);
            return editor.SelectedText.Trim();
        }

        if (!ReferenceEquals(_rememberedSelectionEditor, editor) || _rememberedSelectionLength <= 0)
        {
            return "";
        }

        if (_rememberedSelectionStart < 0 || _rememberedSelectionStart + _rememberedSelectionLength > editor.TextLength)
        {
            return "";
        }

        var current = editor.Text.Substring(_rememberedSelectionStart, _rememberedSelectionLength);
        if (!string.Equals(current, _rememberedSelectionText, StringComparison.Ordinal))
        {
            return "";
        }

        // The remembered range is selected again so the user sees what the command acts on.
        editor.Select(_rememberedSelectionStart, _rememberedSelectionLength);
        return current.Trim();
    }

    private async Task GenerateTakeForTextAsync(string cleanText, NarrationChapterSpan? chapterSpan, string displaySelection, string? performance = null, int performanceIntensity = 40, string? performanceDirection = null, string? performanceEmphasis = null)
    {
        // SelectionTakeAsync runs under RunBusyAsync, which reports through _chatterAction and
        // supplies the token.
        await RunBusyAsync(ct => SelectionTakeAsync(chapterSpan, displaySelection, performance, performanceIntensity, performanceDirection, performanceEmphasis, ct), _chatterAction);
    }

    private async Task ComparePerformancesForSelectionAsync()
    {
        // Compared takes are saved in the project, so an open workspace is required.
        if (_workspace is null)
        {
            MessageBox.Show(this, "Open an WELTETEC project to save and compare delivery takes.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var selected = GetSelectionTextForCommand();
        if (string.IsNullOrWhiteSpace(selected))
        {
            MessageBox.Show(this, "Select the sentence or passage you want to compare first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        TryGetActiveSelectionChapter(out var chapterSpan, out _);
        // Directives are stripped from both the selection and the chapter so that the chunk
        // matching compares plain narration.
        var cleanSelection = NarrationTextProcessor.RemovePerformanceDirectives(selected).Trim();
        if (chapterSpan is null)
        {
            MessageBox.Show(this, "WELTETEC could not determine which narration chapter owns that selection.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var chapterClean = NarrationTextProcessor.RemovePerformanceDirectives(chapterSpan.Text);
        // A selection that matches no single chunk is widened to a complete chunk range. An empty
        // widening aborts with advice to select more text.
        if (NarrationTakeService.MatchSelectionToChunk(chapterClean, cleanSelection) is null)
        {
            var expanded = NarrationTakeService.ExpandSelectionToCompleteChunkRange(chapterClean, cleanSelection);
            if (string.IsNullOrWhiteSpace(expanded))
            {
                MessageBox.Show(this, "WELTETEC could not map that selection to one unambiguous narration sentence/range. Select a little more surrounding text and try again.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            cleanSelection = expanded.Trim();
        }

        // When the text is not found, selectionStart is -1 and both contexts end up empty. When it
        // is at index 0, only the following context is filled.
        var selectionStart = chapterClean.IndexOf(cleanSelection, StringComparison.OrdinalIgnoreCase);
        var priorContext = selectionStart > 0 ? chapterClean[..selectionStart].Trim() : "";
        var selectionEnd = selectionStart < 0 ? -1 : selectionStart + cleanSelection.Length;
        var followingContext = selectionEnd >= 0 && selectionEnd < chapterClean.Length ? chapterClean[selectionEnd..].Trim() : "";
        // Each context is capped at the 220 characters nearest the selection: the last 220 before
        // it and the first 220 after it.
        priorContext = priorContext.Length > 220 ? priorContext[^220..] : priorContext;
        followingContext = followingContext.Length > 220 ? followingContext[..220] : followingContext;

        var allChapters = NarrationChapterService.ParseSpans(_chatterText.Text);
        // The selection counts as last only in the chapter with the highest Order and with no text
        // after it.
        var isLastChapter = allChapters.Count > 0 && chapterSpan.Order == allChapters.Max(x => x.Order);
        var isLast = isLastChapter && string.IsNullOrWhiteSpace(followingContext);
        var variants = NarrationDeliveryPlanner.Recommend(cleanSelection, priorContext, followingContext, isLast, 0);

        string? lastPath = null;
        await RunBusyAsync(async ct =>
        {
            // Settings and the project voice are saved inside the busy job before the automation
            // service is constructed.
            SaveChatterboxSettings();
            SaveProjectNarrationVoice();
            var automation = new NarrationAutomationService(_workspace, _tools, _log, _chatterbox, _qwen);
            for (var index = 0; index < variants.Count; index++)
            {
                var variant = variants[index];
                _chatterAction.Text = $"Compare Delivery {index + 1}/{variants.Count}: {variant.Label} • {variant.Tone} {variant.Intensity}%…";
                var result = await automation.GenerateSelectionVariantAsync(cleanSelection, variant, ct);
                // A variant that returns no path keeps the previous one, so lastPath holds the
                // most recent audio produced.
                lastPath = result.AudioPath ?? lastPath;
            }
        }, _chatterAction);

        if (!string.IsNullOrWhiteSpace(lastPath)) SetLastAudio(lastPath);
        _chatterAction.Text = $"Generated {variants.Count} context-aware delivery takes across Qwen and Chatterbox. Audition, approve, reject or delete them in Takes.";
        // The Takes dialog opens on the possibly widened selection text.
        OpenTakesDialog(cleanSelection, null);
    }

    private async Task ComparePerformancesForSelectedChaptersAsync()
    {
        if (_workspace is null)
        {
            MessageBox.Show(this, "Open an WELTETEC project to save and compare performance takes.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var selectedIndices = _chapterList.SelectedIndices.Cast<int>().Distinct().OrderBy(i => i).ToArray();
        if (selectedIndices.Length == 0)
        {
            MessageBox.Show(this, "Select one or more chapters first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var picker = new PerformancePresetPickerDialog(selectedIndices.Length == 1 ? "the selected chapter" : $"the {selectedIndices.Length} selected chapters");
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var presets = picker.SelectedPresets;
        // Fewer than two presets gives nothing to compare, so it returns without a message.
        if (presets.Count < 2)
        {
            return;
        }

        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        // Stale indices are dropped. Valid chapters stay in ascending list order.
        var valid = selectedIndices.Where(i => i >= 0 && i < spans.Count).Select(i => spans[i]).ToArray();
        if (valid.Length == 0)
        {
            return;
        }

        string? lastPath = null;
        for (var chapterIndex = 0; chapterIndex < valid.Length; chapterIndex++)
        {
            var span = valid[chapterIndex];
            var chapterText = NarrationTextProcessor.RemovePerformanceDirectives(span.Text).Trim();
            // Chapters are generated one after another with 1-based progress numbers, and each
            // returned path replaces the previous one.
            lastPath = await GeneratePerformanceTakeSetAsync(chapterText, span, true, presets, chapterIndex + 1, valid.Length);
        }

        if (!string.IsNullOrWhiteSpace(lastPath))
        {
            SetLastAudio(lastPath);
        }

        // A single chapter opens the Takes dialog on its directive-free text. Several chapters
        // open it with no text.
        if (valid.Length == 1)
        {
            OpenTakesDialog(NarrationTextProcessor.RemovePerformanceDirectives(valid[0].Text).Trim(), null);
        }
        else
        {
            OpenTakesDialog(null, null);
        }
    }
}
