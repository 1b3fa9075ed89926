/*
 * Builds the right-click menus for the two script editors, the chapter list and the last-audio
 * output, and handles loading a narration script, opening the output folder and inserting new
 * chapters into the script text. Each menu is built once, and its Opening handler recomputes which
 * items are enabled from the current selection, the _busy flag, whether a workspace is open and
 * the selected voice provider. Chapter insertion runs from CurrentChapterIndexForContext through
 * AddChaptersRelativeToCurrentChapter into AddChaptersAtPosition, which then uses
 * FindChapterSequence to reselect the inserted chapters. Every programmatic replacement of the
 * script text sets _loadingScript and clears it again in a finally block.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Builds all three context menus and attaches them to their controls. Item references are kept
    /// as locals so the Opening lambdas below can capture them and toggle Enabled each time a menu
    /// is shown, rather than only once at build time.
    /// </summary>
    private void BuildNarrationContextMenus()
    {
        var scriptMenu = new ContextMenuStrip();
        var playbackItem = new ToolStripMenuItem("Playback");
        var playAllItem = new ToolStripMenuItem("Play All");
        var playSelectionItem = new ToolStripMenuItem("Play Selection");
        var playFromCursorItem = new ToolStripMenuItem("Play From Selection");
        var previousSentenceItem = new ToolStripMenuItem("Previous Sentence");
        var rewindItem = new ToolStripMenuItem("Rewind 5 Seconds");
        var pauseResumeItem = new ToolStripMenuItem("Pause / Resume");
        var fastForwardItem = new ToolStripMenuItem("Fast-forward 5 Seconds");
        var nextSentenceItem = new ToolStripMenuItem("Next Sentence");
        var stopPlaybackItem = new ToolStripMenuItem("Stop");
        // Sentence navigation takes a direction of -1 or +1, and the seek items pass a relative
        // offset of -5 or +5 seconds.
        playAllItem.Click += (_, _) => PlayAllNarration();
        playSelectionItem.Click += (_, _) => PlaySelectedText();
        playFromCursorItem.Click += (_, _) => PlayFromSelection();
        previousSentenceItem.Click += (_, _) => NavigatePlaybackSentence(-1);
        rewindItem.Click += (_, _) => SeekNarrationPreviewRelative(-5);
        pauseResumeItem.Click += (_, _) => TogglePauseResumePreview();
        fastForwardItem.Click += (_, _) => SeekNarrationPreviewRelative(5);
        nextSentenceItem.Click += (_, _) => NavigatePlaybackSentence(1);
        stopPlaybackItem.Click += (_, _) => StopNarrationPreview();
        playbackItem.DropDownItems.AddRange(new ToolStripItem[]
        {
            playAllItem,
            new ToolStripSeparator(),
            playSelectionItem,
            playFromCursorItem,
            new ToolStripSeparator(),
            previousSentenceItem,
            rewindItem,
            pauseResumeItem,
            fastForwardItem,
            nextSentenceItem,
            stopPlaybackItem,
        });

        var takesItem = new ToolStripMenuItem("Takes / Regeneration");
        var newTakeItem = new ToolStripMenuItem("New Take from Selection + Play");
        var compareTakesItem = new ToolStripMenuItem("Compare Takes for Selection…");
        var allTakesItem = new ToolStripMenuItem("All Narration Takes…");
        // These handlers read ActiveScriptEditor when clicked, so they act on whichever editor
        // currently holds the menu. Compare passes the selected text, while All Takes passes null
        // for the unfiltered list.
        newTakeItem.Click += async (_, _) => await RegenerateSelectionAsync();
        compareTakesItem.Click += (_, _) => OpenTakesDialog(ActiveScriptEditor.SelectedText);
        allTakesItem.Click += (_, _) => OpenTakesDialog(null);
        takesItem.DropDownItems.AddRange(new ToolStripItem[] { newTakeItem, compareTakesItem, new ToolStripSeparator(), allTakesItem });

        var expressionItem = new ToolStripMenuItem("Performance & Pronunciation");
        var performanceMenu = new ToolStripMenuItem("Apply Performance to Selected Text");
        // The preset items are kept in this list so the Opening handler can copy the parent menu's
        // Enabled state onto each child item.
        var performanceItems = new List<ToolStripMenuItem>();
        foreach (var preset in NarrationTextProcessor.PerformancePresets)
        {
            // Each lambda captures its own copy of the preset name, so every item applies the
            // preset shown in its own label.
            var captured = preset;
            var presetItem = new ToolStripMenuItem(captured);
            presetItem.Click += (_, _) => ApplyPerformanceToSelection(captured);
            performanceItems.Add(presetItem);
            performanceMenu.DropDownItems.Add(presetItem);
        }
        var comparePerformancesItem = new ToolStripMenuItem("Compare Delivery Across Models…");
        comparePerformancesItem.Click += async (_, _) => await ComparePerformancesForSelectionAsync();
        var pronunciationItem = new ToolStripMenuItem("Set Pronunciation for Selection…");
        pronunciationItem.Click += async (_, _) => await SetPronunciationForSelectionAsync();
        var checkPronunciationItem = new ToolStripMenuItem("Check Pronunciation Consistency for Selection…");
        checkPronunciationItem.Click += (_, _) => CheckPronunciationConsistencyForSelection();
        var managePronunciationsItem = new ToolStripMenuItem("Manage Pronunciations…");
        managePronunciationsItem.Click += (_, _) => EditPronunciations();
        expressionItem.DropDownItems.AddRange(new ToolStripItem[]
        {
            performanceMenu,
            comparePerformancesItem,
            new ToolStripSeparator(),
            pronunciationItem,
            checkPronunciationItem,
            managePronunciationsItem,
        });

        // These items use the same insertion path as the chapter-list menu, with the target
        // chapter resolved from focus, view mode or caret position.
        var chapterItem = new ToolStripMenuItem("Chapters");
        var addChapterBeforeItem = new ToolStripMenuItem("Add Chapter(s) Before This One…");
        var addChapterAfterItem = new ToolStripMenuItem("Add Chapter(s) After This One…");
        addChapterBeforeItem.Click += (_, _) => AddChaptersRelativeToCurrentChapter(after: false);
        addChapterAfterItem.Click += (_, _) => AddChaptersRelativeToCurrentChapter(after: true);
        chapterItem.DropDownItems.AddRange(new ToolStripItem[]
        {
            addChapterBeforeItem,
            addChapterAfterItem,
        });

        var openFolderItem = new ToolStripMenuItem("Open Generated WAV / SRT Folder");
        openFolderItem.Click += (_, _) => OpenNarrationFolder();

        var cutItem = new ToolStripMenuItem("Cut");
        var copyItem = new ToolStripMenuItem("Copy");
        var pasteItem = new ToolStripMenuItem("Paste");
        var selectAllItem = new ToolStripMenuItem("Select All");
        // ShortcutKeyDisplayString only shows the key text in the menu; it does not register
        // Ctrl+F or Ctrl+H as shortcuts.
        var findItem = new ToolStripMenuItem("Find…") { ShortcutKeyDisplayString = "Ctrl+F" };
        var replaceItem = new ToolStripMenuItem("Find and Replace…") { ShortcutKeyDisplayString = "Ctrl+H" };
        findItem.Click += (_, _) => ShowFindReplaceBar(false);
        replaceItem.Click += (_, _) => ShowFindReplaceBar(true);
        cutItem.Click += (_, _) => ActiveScriptEditor.Cut();
        copyItem.Click += (_, _) => ActiveScriptEditor.Copy();
        pasteItem.Click += (_, _) => ActiveScriptEditor.Paste();
        selectAllItem.Click += (_, _) => ActiveScriptEditor.SelectAll();

        // The order of this array sets the order of the top-level menu, with separators splitting
        // narration actions from clipboard actions and search.
        scriptMenu.Items.AddRange(new ToolStripItem[]
        {
            playbackItem,
            takesItem,
            expressionItem,
            chapterItem,
            openFolderItem,
            new ToolStripSeparator(),
            cutItem,
            copyItem,
            pasteItem,
            selectAllItem,
            new ToolStripSeparator(),
            findItem,
            replaceItem,
        });
        // Runs each time the menu opens, so enabled states reflect the editor, playback and
        // provider state at that moment and not when the menu was built.
        scriptMenu.Opening += (_, _) =>
        {
            var editor = ActiveScriptEditor;
            var hasSelection = editor.SelectionLength > 0;
            var hasText = editor.TextLength > 0;
            // If no ProviderChoice is selected, the provider defaults to "turbo". Performance
            // items are offered only for "turbo" or "nano" in any letter case, so a choice whose
            // Value is "NANO" enables them and any other value disables them.
            var provider = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
            var providerSupportsExpression = string.Equals(provider, "turbo", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(provider, "nano", StringComparison.OrdinalIgnoreCase);
            // A result of -1 means the script has no parsed chapters, which disables both chapter
            // insertion items.
            var hasChapterContext = CurrentChapterIndexForContext() >= 0;
            playSelectionItem.Enabled = hasSelection && !_busy;
            playFromCursorItem.Enabled = hasText && !_busy;
            // Pause/Resume needs audio that is either playing or paused, while Stop accepts any
            // active playback.
            pauseResumeItem.Enabled = _audioPreview.IsPlaying || _audioPreview.IsPaused;
            stopPlaybackItem.Enabled = _audioPreview.HasActivePlayback;
            newTakeItem.Enabled = hasSelection && !_busy;
            // Comparing takes needs a selection and an open workspace but not an idle form, unlike
            // New Take, which is also blocked while _busy is set.
            compareTakesItem.Enabled = hasSelection && _workspace != null;
            allTakesItem.Enabled = _workspace != null;
            performanceMenu.Enabled = hasSelection && !_busy && providerSupportsExpression;
            foreach (var performanceItem in performanceItems)
            {
                performanceItem.Enabled = performanceMenu.Enabled;
            }
            comparePerformancesItem.Enabled = hasSelection && !_busy && providerSupportsExpression && _workspace != null;
            pronunciationItem.Enabled = hasSelection && !_busy;
            checkPronunciationItem.Enabled = hasSelection && !_busy;
            // Managing pronunciations and opening the folder have no preconditions here, so they
            // stay enabled.
            managePronunciationsItem.Enabled = true;
            addChapterBeforeItem.Enabled = hasChapterContext;
            addChapterAfterItem.Enabled = hasChapterContext;
            openFolderItem.Enabled = true;
            cutItem.Enabled = hasSelection;
            copyItem.Enabled = hasSelection;
            // Paste is enabled only when the clipboard holds text at the moment the menu opens.
            pasteItem.Enabled = Clipboard.ContainsText();
            selectAllItem.Enabled = hasText;
        };
        // One strip is shared by both editors, which is why every handler goes through
        // ActiveScriptEditor instead of naming a text box.
        _chatterText.ContextMenuStrip = scriptMenu;
        _chapterText.ContextMenuStrip = scriptMenu;

        var chapterListMenu = new ContextMenuStrip();

        var chapterStructureItem = new ToolStripMenuItem("Chapter Structure");
        var chapterAddBeforeItem = new ToolStripMenuItem("Add Chapter(s) Before This One…");
        var chapterAddAfterItem = new ToolStripMenuItem("Add Chapter(s) After This One…");
        var chapterRenameItem = new ToolStripMenuItem("Rename Chapter…");
        var chapterDeleteItem = new ToolStripMenuItem("Delete Selected Chapter(s)…");
        chapterAddBeforeItem.Click += (_, _) => AddChaptersRelativeToCurrentChapter(after: false);
        chapterAddAfterItem.Click += (_, _) => AddChaptersRelativeToCurrentChapter(after: true);
        chapterRenameItem.Click += (_, _) => RenameSelectedChapter();
        chapterDeleteItem.Click += (_, _) => DeleteSelectedChapters();
        chapterStructureItem.DropDownItems.AddRange(new ToolStripItem[]
        {
            chapterAddBeforeItem,
            chapterAddAfterItem,
            new ToolStripSeparator(),
            chapterRenameItem,
            chapterDeleteItem,
        });

        var chapterPerformanceMenu = new ToolStripMenuItem("Performance");
        var chapterPerformanceItems = new List<ToolStripMenuItem>();
        foreach (var preset in NarrationTextProcessor.PerformancePresets)
        {
            var captured = preset;
            var presetItem = new ToolStripMenuItem(captured);
            presetItem.Click += (_, _) => ApplyPerformanceToSelectedChapters(captured);
            chapterPerformanceItems.Add(presetItem);
            chapterPerformanceMenu.DropDownItems.Add(presetItem);
        }
        chapterPerformanceMenu.DropDownItems.Add(new ToolStripSeparator());
        var compareChapterPerformancesItem = new ToolStripMenuItem("Generate Performance Comparison Takes…");
        compareChapterPerformancesItem.Click += async (_, _) => await ComparePerformancesForSelectedChaptersAsync();
        chapterPerformanceMenu.DropDownItems.Add(compareChapterPerformancesItem);

        var chapterNarrationItem = new ToolStripMenuItem("Narration");
        var generateSelectedItem = new ToolStripMenuItem("Generate Selected Chapter");
        generateSelectedItem.Click += async (_, _) => await GenerateSelectedChaptersWithPronunciationReviewAsync();
        var chapterTakesItem = new ToolStripMenuItem("Narration Takes…");
        chapterTakesItem.Click += (_, _) => OpenTakesDialog(null);
        chapterNarrationItem.DropDownItems.AddRange(new ToolStripItem[]
        {
            generateSelectedItem,
            chapterTakesItem,
        });

        var chapterOpenFolderItem = new ToolStripMenuItem("Open Generated WAV / SRT Folder");
        chapterOpenFolderItem.Click += (_, _) => OpenNarrationFolder();
        chapterListMenu.Items.AddRange(new ToolStripItem[]
        {
            chapterStructureItem,
            chapterPerformanceMenu,
            chapterNarrationItem,
            chapterOpenFolderItem,
        });
        // Recomputed on every open from how many chapters are selected in the list.
        chapterListMenu.Opening += (_, _) =>
        {
            var selectedCount = _chapterList.SelectedIndices.Count;
            // Add and Delete accept any number of selected chapters, but Rename needs exactly one.
            // With three chapters selected, Rename is disabled and the generate item reads
            // "Generate 3 Selected Chapters".
            var hasChapterListSelection = selectedCount == 1;
            chapterAddBeforeItem.Enabled = selectedCount > 0;
            chapterAddAfterItem.Enabled = selectedCount > 0;
            chapterRenameItem.Enabled = hasChapterListSelection;
            chapterDeleteItem.Enabled = selectedCount > 0;
            var provider = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
            var providerSupportsExpression = string.Equals(provider, "turbo", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(provider, "nano", StringComparison.OrdinalIgnoreCase);
            // This uses the same provider rule as the script menu. Performance items also need at
            // least one selected chapter and an idle form.
            chapterPerformanceMenu.Enabled = selectedCount > 0 && !_busy && providerSupportsExpression;
            foreach (var performanceItem in chapterPerformanceItems)
            {
                performanceItem.Enabled = chapterPerformanceMenu.Enabled;
            }
            compareChapterPerformancesItem.Enabled = selectedCount > 0 && _workspace != null && !_busy && providerSupportsExpression;
            generateSelectedItem.Enabled = selectedCount > 0 && _workspace != null && !_busy;
            generateSelectedItem.Text = selectedCount > 1 ? $"Generate {selectedCount} Selected Chapters" : "Generate Selected Chapter";
            chapterTakesItem.Enabled = _workspace != null;
        };
        _chapterList.ContextMenuStrip = chapterListMenu;

        // The output label's menu uses the Items.Add overload that takes text, an image (none
        // here) and a click handler.
        var outputMenu = new ContextMenuStrip();
        outputMenu.Items.Add("Narration Takes…", null, (_, _) => OpenTakesDialog(null));
        outputMenu.Items.Add("Open Generated WAV / SRT Folder", null, (_, _) => OpenNarrationFolder());
        _lastAudio.ContextMenuStrip = outputMenu;
    }

    /// <summary>
    /// Prompts for a script file and puts its content into the main editor, either copied into the
    /// project or kept for this session only.
    /// </summary>
    private void LoadNarrationFromFile()
    {
        // The dialog starts in the project's narration folder when a workspace is open, and in My
        // Documents otherwise.
        using var dialog = new OpenFileDialog
        {
            Title = "Load narration script",
            Filter = "Narration scripts (*.md;*.txt)|*.md;*.txt|Markdown (*.md)|*.md|Text files (*.txt)|*.txt|All files (*.*)|*.*",
            InitialDirectory = _workspace is null
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : NarrationScriptService.NarrationFolder(_workspace),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var content = File.ReadAllText(dialog.FileName);
            var adoptFile = false;
            // The Yes/No/Cancel choice only appears when a workspace is open. Without one, the
            // file is always loaded for the session and no copy is written.
            if (_workspace is not null)
            {
                // Make the user's intent explicit; never silently discard the Narration
                // Studio draft or claim a session load updated the project.
                var choice = MessageBox.Show(this,
                    "Load this narration into Narration Studio?\n\n" +
                    "Yes — copy it into this project's Narration folder as the managed narration script (recommended; MCP and future sessions can reopen it).\n\n" +
                    "No — load it for this Narration Studio session only.\n\n" +
                    "Cancel — do nothing.",
                    "Load narration", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (choice == DialogResult.Cancel) return;
                adoptFile = choice == DialogResult.Yes;
            }

            // The pending autosave is stopped before the text is swapped, so a save queued for the
            // old draft does not fire against the new content.
            _scriptSaveTimer.Stop();
            _loadingScript = true;
            try { _chatterText.Text = content; }
            finally { _loadingScript = false; }
            // The loaded text counts as clean. In session-only mode nothing is copied into the
            // project here.
            _scriptDirty = false;
            // Only an open workspace combined with a "No" answer produces the session-only flag.
            // Loading with no workspace leaves it false.
            _sessionOnlyNarration = _workspace is not null && !adoptFile;

            string status;
            if (_workspace is not null && adoptFile)
            {
                // SaveCanonical returns the path it wrote, which is shown in the status line and
                // the log.
                var projectPath = NarrationScriptService.SaveCanonical(_workspace, content);
                status = $"Loaded and copied to project: {projectPath}";
                _log($"Narration Studio imported narration script: {dialog.FileName} -> {projectPath}");
            }
            else
            {
                status = $"Loaded for this session: {dialog.FileName}";
                _log($"Narration Studio loaded session-only narration script: {dialog.FileName}");
            }
            RefreshChapterList();
            // The chapter count comes from parsing the loaded content directly. A count of 1 gets
            // singular wording, and any other count, including 0, gets "Loaded N chapters."
            var count = NarrationChapterService.Parse(content).Count;
            _chapterStatus.Text = count == 1 ? "Loaded 1 chapter." : $"Loaded {count} chapters.";
            _chatterAction.Text = status;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Load narration", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Opens a folder in the system shell. The folder is the project's narration folder when a
    /// workspace is open; otherwise it is the folder of the last generated audio file, or My
    /// Documents if no audio path is recorded.
    /// </summary>
    private void OpenNarrationFolder()
    {
        try
        {
            var folder = _workspace is null
                ? string.IsNullOrWhiteSpace(_lastAudioPath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : Path.GetDirectoryName(_lastAudioPath)
                : NarrationScriptService.NarrationFolder(_workspace);
            // The folder is created first so the shell never gets a path that does not exist yet.
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(folder!);
            Process.Start(new ProcessStartInfo(folder!) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Resolves which chapter a context action targets, or -1 when the script has no chapters. The
    /// checks run in priority order: a focused chapter list with a selection, then a valid index in
    /// chapter-only view, then the caret position in the full script.
    /// </summary>
    private int CurrentChapterIndexForContext()
    {
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        if (spans.Count == 0) return -1;
        if (_chapterList.ContainsFocus && _chapterList.SelectedIndices.Count > 0)
        {
            // With several chapters selected, the lowest selected index wins, clamped to the
            // parsed span range in case the list and the text are out of step.
            return Math.Clamp(_chapterList.SelectedIndices.Cast<int>().Min(), 0, spans.Count - 1);
        }
        if (IsChapterOnlyView && _chapterViewIndex >= 0 && _chapterViewIndex < spans.Count) return _chapterViewIndex;
        // The caret is clamped into the text length before it is compared with span offsets.
        var cursor = Math.Clamp(_chatterText.SelectionStart, 0, _chatterText.TextLength);
        for (var i = 0; i < spans.Count; i++)
        {
            var sectionStart = spans[i].SectionStart;
            var sectionEnd = sectionStart + spans[i].SectionLength;
            if (cursor < sectionStart) continue;
            // A span covers start ≤ cursor < end, and only the last span also takes its end
            // offset. With spans [0,10) and [10,25), a cursor at 10 gives 1, and a cursor at 25
            // also gives 1.
            if (cursor < sectionEnd || (i == spans.Count - 1 && cursor == sectionEnd)) return i;
        }
        // This line is reached only when the cursor falls outside every span. A cursor at or
        // before the first span's start maps to chapter 0, and any other cursor maps to the last
        // chapter.
        return cursor > spans[0].SectionStart ? spans.Count - 1 : 0;
    }

    /// <summary>
    /// Inserts new chapters at the current caret offset without resolving a chapter first.
    /// </summary>
    private void AddChapterAtCursor() => AddChaptersAtPosition(_chatterText.SelectionStart);

    /// <summary>
    /// Converts the context chapter into a text offset: its section start for "before", or the end
    /// of its section for "after". A span starting at 120 with length 80 gives 200 for "after" and
    /// 120 for "before".
    /// </summary>
    private void AddChaptersRelativeToCurrentChapter(bool after)
    {
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        var index = CurrentChapterIndexForContext();
        if (index < 0 || index >= spans.Count)
        {
            MessageBox.Show(this, "Select a chapter first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var span = spans[index];
        var insertionIndex = after ? span.SectionStart + span.SectionLength : span.SectionStart;
        AddChaptersAtPosition(insertionIndex);
    }

    private void AddChaptersAtPosition(int cursor)
    {
        // The dialog's suggested title numbers the new chapter after the existing ones, so a
        // script with 4 parsed chapters suggests "Chapter 5".
        var nextNumber = NarrationChapterService.Parse(_chatterText.Text).Count + 1;
        using var dialog = new AddChaptersDialog($"Chapter {nextNumber}");
        // The method returns without changing anything on cancel, or when the dialog returns no
        // titles.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Titles.Count == 0) return;

        var titles = dialog.Titles.ToList();
        // The offset may come from an earlier parse or a caret position, so it is clamped into the
        // current text before insertion.
        cursor = Math.Clamp(cursor, 0, _chatterText.TextLength);
        _loadingScript = true;
        try
        {
            // AddChapters returns the whole new script text, which replaces the editor content in
            // a single assignment.
            _chatterText.Text = NarrationChapterService.AddChapters(_chatterText.Text, titles, cursor);
        }
        finally
        {
            _loadingScript = false;
        }
        // The change is marked dirty and a save is attempted before the chapter list is rebuilt
        // from the new text.
        _scriptDirty = true;
        SaveScriptIfPossible(false);
        RefreshChapterList();

        // Select the chapters just created, then put the caret at the start of the first one's body
        // and focus the editor.
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        // The new chapters are found by their titles rather than by offset. If an earlier run of
        // chapters has the same titles, that earliest run is the one selected.
        var firstNewIndex = FindChapterSequence(spans, titles);
        if (firstNewIndex >= 0)
        {
            _chapterList.ClearSelected();
            // The loop stops at the list's item count, so it never selects past the end if the
            // list holds fewer rows than the parsed spans.
            for (var i = 0; i < titles.Count && firstNewIndex + i < _chapterList.Items.Count; i++)
            {
                _chapterList.SetSelected(firstNewIndex + i, true);
            }
            var first = spans[firstNewIndex];
            // The caret goes to the first new chapter's body start with an empty selection,
            // clamped to the text length.
            _chatterText.SelectionStart = Math.Clamp(first.BodyStart, 0, _chatterText.TextLength);
            _chatterText.SelectionLength = 0;
            _chatterText.Focus();
        }
    }

    /// <summary>
    /// Returns the index of the first band whose normalized title matches the first chapter title
    /// of <paramref name="titles"/> and whose following bands match the rest in order, or -1.
    /// </summary>
    private static int FindChapterSequence(IReadOnlyList<NarrationChapterSpan> spans, IReadOnlyList<string> titles)
    {
        // Returns -1 for an empty title list, or when there are more titles than parsed chapters.
        if (titles.Count == 0 || spans.Count < titles.Count) return -1;
        // Slides a window of titles.Count consecutive spans across the list and returns the first
        // start index where every title matches.
        for (var start = 0; start <= spans.Count - titles.Count; start++)
        {
            var allMatch = true;
            for (var i = 0; i < titles.Count; i++)
            {
                // Each requested title is trimmed, stripped of leading '#' characters and trimmed
                // again, then compared to the span title without regard to case. For example, "
                // ## Intro " becomes "Intro" and matches a span titled "intro".
                if (!string.Equals(spans[start + i].Title, titles[i].Trim().TrimStart('#').Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    allMatch = false;
                    break;
                }
            }
            if (allMatch) return start;
        }
        return -1;
    }
}
