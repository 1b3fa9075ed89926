/*
 * Builds the narration form's whole control tree and wires its events to the form's own methods. A
 * horizontal split gives a fixed-height upper pane for the title, session toolbar, chapter toolbar
 * and chapter list, and a lower pane for the performance header, script editor, sentence table and
 * playback strip. The order of Controls.Add, BringToFront and SendToBack calls decides how the
 * docked controls share space, so reordering those calls changes the layout. Handlers share form
 * fields with the rest of the class, and flags such as _loadingScript, _refreshingChapterList and
 * _updatingPlaybackSentenceSelection stop changes made by the code from being treated as user
 * edits. Calling the builder a second time would add another split and subscribe every handler
 * again.
 */
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Text.Json;
using NAudio.Wave;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Record holding a text cue between a start value and an end value.
    /// </summary>
    private sealed record PreviewCue(double Start, double End, string Text);

    /// <summary>
    /// Pairs a display name with a file path for a reference voice.
    /// </summary>
    private sealed record ReferenceVoiceChoice(string Name, string Path)
    {
        /// <summary>
        /// List and combo controls display items through ToString, so only the name is shown while
        /// the path stays attached to the item.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>
    /// Pairs a visible label with the underlying value, for the same display reason as
    /// ReferenceVoiceChoice.
    /// </summary>
    private sealed record ProviderChoice(string Label, string Value)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Builds both split panes and attaches every handler; controls held in fields, such as
    /// _cancelButton and _sentenceTable, must already exist because they are only configured here.
    /// </summary>
    private void CreateLayout()
    {
        // Panel1 is fixed, so the upper pane keeps its 250-pixel height when the form resizes and
        // the lower pane absorbs the change; the horizontal orientation stacks the panes top and
        // bottom.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 250,
            FixedPanel = FixedPanel.Panel1,
            BackColor = AppColors.Background,
            BorderStyle = BorderStyle.None,
            SplitterWidth = 6
        };
        Controls.Add(_split);

        var topPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 8, 12, 8),
            BackColor = AppColors.Panel
        };
        _split.Panel1.Controls.Add(topPanel);

        var titlePanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 54,
            Padding = new Padding(4, 0, 4, 0),
            BackColor = AppColors.Panel
        };
        topPanel.Controls.Add(titlePanel);

        var title = new Label
        {
            Text = "Narration",
            Dock = DockStyle.Top,
            Height = 38,
            Font = new Font("Segoe UI Semibold", 18, FontStyle.Bold),
            ForeColor = AppColors.Text
        };
        titlePanel.Controls.Add(title);

        var titleSubtitle = new Label
        {
            Text = "Voice, script, generated sentence audio, and narration timing.",
            Dock = DockStyle.Top,
            Height = 16,
            Font = new Font("Segoe UI", 9.0F),
            ForeColor = AppColors.SubduedText
        };
        titlePanel.Controls.Add(titleSubtitle);
        // Top-docked controls stack from the back of the z-order, so each later row is brought to
        // the front to sit below the rows added before it.
        titleSubtitle.BringToFront();

        var sessionToolbar = new Panel
        {
            Dock = DockStyle.Top,
            Height = AppLayout.ToolbarHeight,
            Padding = new Padding(0, 0, 4, 0),
            BackColor = AppColors.Panel
        };
        topPanel.Controls.Add(sessionToolbar);
        sessionToolbar.BringToFront();

        // The Generate button performs no action of its own and only opens a menu offering full
        // narration or one sentence.
        var generateNarration = CreatePrimaryButton("Generate");
        generateNarration.Width = 130;
        generateNarration.Height = AppLayout.ButtonHeight;
        var generateMenu = new ContextMenuStrip();
        generateMenu.ShowImageMargin = false;
        generateMenu.Items.Add("Generate narration").Click += async (_, _) => await GenerateNarrationAsync();
        generateMenu.Items.Add("Generate single sentence…").Click += async (_, _) => await GenerateSingleNarrationWithPronunciationReviewAsync();
        // Point(0, Height) places the menu at the button's bottom-left corner, so it drops down
        // directly below the button.
        generateNarration.Click += (_, _) => generateMenu.Show(generateNarration, new Point(0, generateNarration.Height));
        sessionToolbar.Controls.Add(generateNarration);

        var useButtonWidth = 176;
        var useNarration = CreateButton("Use in Project");
        useNarration.Width = useButtonWidth;
        useNarration.Height = AppLayout.ButtonHeight;
        var useMenu = new ContextMenuStrip();
        useMenu.ShowImageMargin = false;
        useMenu.Items.Add("Use generated narration").Click += async (_, _) => await UseGeneratedNarrationInProjectAsync();
        var useSingle = useMenu.Items.Add("Use last single sentence");
        useSingle.Click += async (_, _) => await UseLastSingleNarrationInProjectAsync();
        // Enablement is recomputed each time the menu opens, so the single-sentence item is active
        // only while a workspace exists and _lastSingleNarrationPath is non-blank and still names
        // a file on disk at that moment.
        useMenu.Opening += (_, _) => useSingle.Enabled = _workspace != null && !string.IsNullOrWhiteSpace(_lastSingleNarrationPath) && File.Exists(_lastSingleNarrationPath);
        useNarration.Click += (_, _) => useMenu.Show(useNarration, new Point(0, useNarration.Height));
        sessionToolbar.Controls.Add(useNarration);

        // Passing null for both arguments opens the takes dialog without a preselected sentence or
        // take.
        var takes = CreateButton("Take…");
        takes.Width = 76;
        takes.Height = AppLayout.ButtonHeight;
        takes.Click += (_, _) => OpenTakesDialog(null, null);
        sessionToolbar.Controls.Add(takes);

        var playAll = CreateButton("Play Narration");
        playAll.Width = 126;
        playAll.Height = AppLayout.ButtonHeight;
        playAll.Click += (_, _) => PlayAllNarration();
        sessionToolbar.Controls.Add(playAll);

        _playSelected = CreateButton("Play Selected");
        _playSelected.Width = 126;
        _playSelected.Height = AppLayout.ButtonHeight;
        // MouseDown fires before Click, so the editor selection is recorded before the click
        // handler runs and before the button has finished taking focus from the editor.
        _playSelected.MouseDown += (_, _) => RememberActiveScriptSelection();
        _playSelected.Click += (_, _) => PlaySelectedText();
        sessionToolbar.Controls.Add(_playSelected);

        _playFromCursor = CreateButton("Play from Cursor");
        _playFromCursor.Width = 136;
        _playFromCursor.Height = AppLayout.ButtonHeight;
        _playFromCursor.MouseDown += (_, _) => RememberActiveScriptSelection();
        _playFromCursor.Click += (_, _) => PlayFromSelection();
        sessionToolbar.Controls.Add(_playFromCursor);

        var saveScript = CreatePrimaryButton("Save Script");
        saveScript.Width = 148;
        saveScript.Height = AppLayout.ButtonHeight;
        saveScript.Click += (_, _) => SaveScriptIfPossible(true);
        sessionToolbar.Controls.Add(saveScript);

        var reloadScript = CreateButton("Reload Script");
        reloadScript.Width = 142;
        reloadScript.Height = AppLayout.ButtonHeight;
        reloadScript.Click += (_, _) => ReloadScriptFromDiskIfAppropriate(true, true);
        sessionToolbar.Controls.Add(reloadScript);

        // Called only after all eight buttons have been added, so the layout routine can position
        // every one of them.
        LayoutNarrationSessionToolbar(sessionToolbar);

        var chapterToolbar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            Padding = new Padding(0, 6, 6, 6),
            BackColor = AppColors.Panel
        };
        topPanel.Controls.Add(chapterToolbar);
        // Brought to the front after the session toolbar, so it sits beneath the session toolbar
        // in the stack of top-docked rows.
        chapterToolbar.BringToFront();

        var addChapterButton = CreateToolbarButton("Add Chapter");
        addChapterButton.Click += (_, _) => AddChapterAtCursor();
        var renameChapter = CreateToolbarButton("Rename Chapter…");
        renameChapter.Click += (_, _) => RenameSelectedChapter();
        var deleteChapter = CreateToolbarButton("Delete Chapter");
        deleteChapter.Click += (_, _) => DeleteSelectedChapters();
        chapterToolbar.Controls.AddRange(new Control[] { addChapterButton, renameChapter, deleteChapter });

        // Local helper that captures the two buttons: renaming needs exactly one selected chapter,
        // while deleting accepts one or more, which the multi-extended selection allows.
        void UpdateChapterToolbar()
        {
            renameChapter.Enabled = _chapterList.SelectedIndices.Count == 1;
            deleteChapter.Enabled = _chapterList.SelectedIndices.Count > 0;
        }

        _chapterHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 42,
            BackColor = AppColors.Panel
        };
        topPanel.Controls.Add(_chapterHeader);
        _chapterHeader.BringToFront();

        _chapterTitle = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Chapters",
            Font = new Font("Segoe UI Semibold", 16, FontStyle.Bold),
            ForeColor = AppColors.Text,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _chapterHeader.Controls.Add(_chapterTitle);

        _chapterList = new ListBox
        {
            Dock = DockStyle.Fill,
            SelectionMode = SelectionMode.MultiExtended,
            DrawMode = DrawMode.OwnerDrawFixed,
            IntegralHeight = false,
            AllowDrop = true,
            Font = new Font("Segoe UI", 11.2F),
            BackColor = AppColors.Background,
            ForeColor = AppColors.Text,
            BorderStyle = BorderStyle.None
        };
        // The toolbar state is updated on every selection change, but chapter navigation is
        // skipped while _refreshingChapterList is set, so rebuilding the list does not move the
        // editor.
        _chapterList.SelectedIndexChanged += (_, _) =>
        {
            UpdateChapterToolbar();
            if (!_refreshingChapterList)
            {
                OnChapterSelectionChanged();
            }
        };
        // A double-click re-runs selection handling even when the selection itself did not change.
        _chapterList.DoubleClick += (_, _) => OnChapterSelectionChanged();
        topPanel.Controls.Add(_chapterList);
        // The fill-docked list is brought to the front last, so it takes only the height left
        // after the title, toolbar and header rows.
        _chapterList.BringToFront();

        _split.Panel2.BackColor = AppColors.Background;

        _voiceHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = AppLayout.ToolbarHeight,
            Padding = new Padding(12, 0, 12, 0),
            BackColor = AppColors.Panel
        };
        _split.Panel2.Controls.Add(_voiceHeader);

        _coordinatorStatusLabel.Visible = false;

        var performanceDirection = CreateButton("Direction…");
        performanceDirection.Width = 110;
        performanceDirection.Height = AppLayout.ButtonHeight;
        performanceDirection.Click += (_, _) =>
        {
            // A null result leaves the stored direction and the caption unchanged. A blank string
            // clears it and restores "Direction…", while any other text is stored and the caption
            // changes to "Direction ✓".
            var direction = PromptForText("Narration direction", "Describe how this selected line should be delivered:", _performanceDirection);
            if (direction != null)
            {
                _performanceDirection = direction;
                performanceDirection.Text = string.IsNullOrWhiteSpace(direction) ? "Direction…" : "Direction ✓";
            }
        };
        _voiceHeader.Controls.Add(performanceDirection);

        var performanceEmphasis = CreateButton("Emphasis…");
        performanceEmphasis.Width = 110;
        performanceEmphasis.Height = AppLayout.ButtonHeight;
        performanceEmphasis.Click += (_, _) =>
        {
            // Follows the same rules as Direction: null keeps the current value, blank resets the
            // caption, and any other text marks the button with a check.
            var emphasis = PromptForText("Narration emphasis", "Word or short phrase to emphasize:", _performanceEmphasis);
            if (emphasis != null)
            {
                _performanceEmphasis = emphasis;
                performanceEmphasis.Text = string.IsNullOrWhiteSpace(emphasis) ? "Emphasis…" : "Emphasis ✓";
            }
        };
        _voiceHeader.Controls.Add(performanceEmphasis);

        var checkPronunciation = CreateButton("Check Pronunciation");
        checkPronunciation.Width = 150;
        checkPronunciation.Height = AppLayout.ButtonHeight;
        checkPronunciation.Click += (_, _) => CheckPronunciationConsistencyForSelection();
        _voiceHeader.Controls.Add(checkPronunciation);

        _cancelButton.Width = 100;
        _cancelButton.Height = AppLayout.ButtonHeight;
        _cancelButton.Click += (_, _) => CancelCurrentOperation();
        // This parent is temporary, because the button is added to the playback strip further
        // down.
        _voiceHeader.Controls.Add(_cancelButton);

        _refineSelectionButton.Width = 108;
        _refineSelectionButton.Height = AppLayout.ButtonHeight;
        _refineSelectionButton.MouseDown += (_, _) => RememberActiveScriptSelection();
        _refineSelectionButton.Click += async (_, _) => await RegenerateSelectionAsync();
        _voiceHeader.Controls.Add(_refineSelectionButton);

        // The filter box has zero height and is hidden, but any change to its text still rebuilds
        // the script view through UpdateScriptView.
        _scriptFilter.Dock = DockStyle.Top;
        _scriptFilter.Height = 0;
        _scriptFilter.Visible = false;
        _scriptFilter.TextChanged += (_, _) => UpdateScriptView();

        _chatterText.Dock = DockStyle.Fill;
        _chatterText.AcceptsTab = false;
        _chatterText.BorderStyle = BorderStyle.None;
        _chatterText.BackColor = AppColors.Background;
        _chatterText.ForeColor = AppColors.Text;
        _chatterText.Font = new Font("Segoe UI", 14.2F);
        _chatterText.TextChanged += (_, _) =>
        {
            // Text changes made while a script is being loaded are ignored, so loading a file does
            // not mark it dirty or start an autosave.
            if (_loadingScript)
            {
                return;
            }

            _scriptDirty = true;
            // Stopping and then restarting the timer restarts its interval on each keystroke, so
            // an autosave happens only after typing pauses. In session-only mode the script is
            // still marked dirty, but no autosave is scheduled.
            _scriptSaveTimer.Stop();
            if (!_sessionOnlyNarration)
            {
                _scriptSaveTimer.Start();
            }

            RefreshChapterList(false);
        };

        _chatterText.Multiline = true;
        _chatterText.WordWrap = true;
        _chatterText.BorderStyle = BorderStyle.None;
        _chatterText.BackColor = AppColors.Background;
        _chatterText.ForeColor = AppColors.Text;
        _chatterText.Font = new Font("Segoe UI", 14.2F);
        _chatterText.SelectionChanged += (_, _) =>
        {
            // Selection changes made while _updatingPlaybackSentenceSelection is set are not
            // recorded, so code that moves the selection during playback does not replace the
            // selection the user made.
            if (!_updatingPlaybackSentenceSelection)
            {
                RememberSelectionIfAny(_chatterText);
            }
        };

        _chapterText.Multiline = true;
        _chapterText.WordWrap = true;
        _chapterText.BorderStyle = BorderStyle.None;
        _chapterText.BackColor = AppColors.Background;
        _chapterText.ForeColor = AppColors.Text;
        _chapterText.Font = new Font("Segoe UI", 14.2F);
        _chapterText.SelectionChanged += (_, _) =>
        {
            if (!_updatingPlaybackSentenceSelection)
            {
                RememberSelectionIfAny(_chapterText);
            }
        };

        _chatterText.MouseUp += (_, _) => ForgetRememberedSelectionIfEmpty(_chatterText);
        _chapterText.MouseUp += (_, _) => ForgetRememberedSelectionIfEmpty(_chapterText);
        _chatterText.KeyUp += (_, _) => ForgetRememberedSelectionIfEmpty(_chatterText);
        _chapterText.KeyUp += (_, _) => ForgetRememberedSelectionIfEmpty(_chapterText);
        // Edits in the single-chapter view are copied back into the full script through
        // SyncChapterViewToFullScript.
        _chapterText.TextChanged += (_, _) => SyncChapterViewToFullScript();
        _chapterText.Leave += (_, _) =>
        {
            // The chapter list is refreshed on leave only when a chapter view is active; a
            // negative _chapterViewIndex means no chapter is shown.
            if (_chapterViewIndex >= 0)
            {
                RefreshChapterList(true);
            }
        };

        UpdateChatterboxControlState();
        _split.Panel2.Controls.Add(_chatterText);

        var sentenceTableHost = new Panel
        {
            Dock = DockStyle.Right,
            Width = AppLayout.ScaleLogicalX(620),
            BackColor = AppColors.Background
        };
        // Docked to the right, the sentence table keeps a fixed scaled width, and the script
        // editor fills whatever space remains beside it.
        _split.Panel2.Controls.Add(sentenceTableHost);

        _sentenceTable.Dock = DockStyle.Fill;
        _sentenceTable.FullRowSelect = true;
        _sentenceTable.View = View.Details;
        _sentenceTable.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _sentenceTable.HideSelection = false;
        _sentenceTable.BorderStyle = BorderStyle.None;
        _sentenceTable.BackColor = AppColors.Background;
        _sentenceTable.ForeColor = AppColors.Text;
        EnableDarkColumnHeaders(_sentenceTable);
        _sentenceTable.Font = new Font("Segoe UI", 10.2F);
        // Scaled column widths add up to 776 logical units, which is more than the 620-unit host,
        // so the table scrolls horizontally.
        _sentenceTable.Columns.Add("#", AppLayout.ScaleLogicalX(52));
        _sentenceTable.Columns.Add("Sentence / caption", AppLayout.ScaleLogicalX(400));
        _sentenceTable.Columns.Add("Take", AppLayout.ScaleLogicalX(70));
        _sentenceTable.Columns.Add("Start", AppLayout.ScaleLogicalX(68));
        _sentenceTable.Columns.Add("Length", AppLayout.ScaleLogicalX(68));
        _sentenceTable.Columns.Add("Status", AppLayout.ScaleLogicalX(118));
        sentenceTableHost.Controls.Add(_sentenceTable);
        _chatterText.Visible = true;
        // Bringing the fill-docked editor to the front makes it dock after the header, table and
        // playback strip, so it gets only the remaining area.
        _chatterText.BringToFront();
        _productionProbeLabel.Visible = false;

        var playbackControls = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 74,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(12, 0, 0, 0),
            BackColor = AppColors.Panel
        };
        _split.Panel2.Controls.Add(playbackControls);
        _cancelButton.Margin = new Padding(12, 0, 12, 0);
        // A control has only one parent, so adding it here moves it out of _voiceHeader. The Click
        // handler subscribed earlier stays attached to it.
        playbackControls.Controls.Add(_cancelButton);

        _playbackSelectionLabel.Width = 150;
        _playbackSelectionLabel.Height = AppLayout.ToolbarHeight;
        _playbackSelectionLabel.Margin = new Padding(12, 5, 8, 5);
        var previousSentenceButton = _previousSentencePreview = CreateSymbolButton("P");
        previousSentenceButton.Height = AppLayout.ToolbarHeight;
        // -1 and 1 step to the previous or next sentence; the replay and forward buttons below
        // seek by -5 and +5 from the current preview position.
        previousSentenceButton.Click += (_, _) => NavigatePlaybackSentence(-1);
        var replayButton = _rewindPreview = CreateSymbolButton("↻");
        replayButton.Height = AppLayout.ToolbarHeight;
        replayButton.Click += (_, _) => SeekNarrationPreviewRelative(-5d);
        var pauseResumeButton = _pauseResumePreview = CreateSymbolButton("II");
        pauseResumeButton.Height = AppLayout.ToolbarHeight;
        pauseResumeButton.Click += (_, _) => TogglePauseResumePreview();
        var stopButton = _stopPreview = CreateSymbolButton("◼");
        stopButton.Height = AppLayout.ToolbarHeight;
        stopButton.Click += (_, _) => StopNarrationPreview();
        var fastForwardButton = _forwardPreview = CreateSymbolButton("↷");
        fastForwardButton.Height = AppLayout.ToolbarHeight;
        fastForwardButton.Click += (_, _) => SeekNarrationPreviewRelative(5d);
        var nextSentenceButton = _nextSentencePreview = CreateSymbolButton("N");
        nextSentenceButton.Height = AppLayout.ToolbarHeight;
        nextSentenceButton.Click += (_, _) => NavigatePlaybackSentence(1);
        var fixVolumeButton = CreateToolbarButton("Fix volume");
        fixVolumeButton.Width = 102;
        fixVolumeButton.Height = AppLayout.ToolbarHeight;
        fixVolumeButton.Click += async (_, _) => await FixPreviewVolumeAsync();
        // With a left-to-right flow and no wrapping, the order of these Add calls is the on-screen
        // order, after the cancel button. Controls that do not fit the width are clipped rather
        // than moved to a new line.
        playbackControls.Controls.Add(_playbackSelectionLabel);
        playbackControls.Controls.Add(previousSentenceButton);
        playbackControls.Controls.Add(replayButton);
        playbackControls.Controls.Add(pauseResumeButton);
        playbackControls.Controls.Add(stopButton);
        playbackControls.Controls.Add(fastForwardButton);
        playbackControls.Controls.Add(nextSentenceButton);
        playbackControls.Controls.Add(_playheadButton);
        playbackControls.Controls.Add(fixVolumeButton);
        _playheadButton.Width = 122;
        _playheadButton.Height = AppLayout.ToolbarHeight;

        var speedLabel = AppTheme.CreateLabel("Speed");
        speedLabel.AutoSize = false;
        speedLabel.Width = 56;
        speedLabel.Height = AppLayout.ToolbarHeight;
        speedLabel.TextAlign = ContentAlignment.MiddleCenter;
        speedLabel.Margin = new Padding(8, 5, 4, 5);
        _speedCombo.Items.AddRange(new object[] { "0.75x", "1.0x", "1.25x", "1.5x" });
        // Formats the stored speed to match an item string, for example 0.75 becomes "0.75x" and
        // 1.0 becomes "1.0x", because "0.0#" always keeps one decimal and allows a second.
        _speedCombo.SelectedItem = _previewSpeed.ToString("0.0#") + "x";
        _speedCombo.Width = AppLayout.ScaleLogicalX(96);
        _speedCombo.Height = AppLayout.ToolbarHeight;
        _speedCombo.Margin = new Padding(4, 5, 12, 5);
        // Removes the trailing "x" and parses the number with the invariant culture, so "1.25x"
        // gives 1.25, which is stored in _previewSpeed and applied to _audioPreview.Speed in one
        // statement.
        _speedCombo.SelectedIndexChanged += (_, _) => _audioPreview.Speed = _previewSpeed = double.Parse(((string)_speedCombo.SelectedItem!).TrimEnd('x'), System.Globalization.CultureInfo.InvariantCulture);
        playbackControls.Controls.Add(speedLabel);
        playbackControls.Controls.Add(_speedCombo);

        // Sending the playback strip to the back makes it dock first, so it spans the full width
        // of the lower pane beneath both the editor and the sentence table.
        playbackControls.SendToBack();
    }
}
