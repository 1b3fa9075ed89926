/*
 * Runs find, find previous, replace and replace-all over the active script editor, using the text
 * in _findText and _replaceText, and builds the Voice Style tab along with its event handlers.
 * Every search uses FindComparison, wraps around the ends of the text, reports "n of total" in
 * _findStatus and beeps when nothing matches. The two replace methods call FindNarrationText to
 * reach the next match and set _scriptDirty once they change the text. The tab builder stacks the
 * provider, clone, tuning, pacing, defaults and runtime rows in a single-column table. It wires
 * the combo boxes so that a provider or model change refreshes the model list, control state and
 * tooltips, then tries a warmup.
 */
using System.Diagnostics;
using System.Net.Http;
using NAudio.Wave;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Selects the next or previous occurrence of the find text and wraps around the ends. Focus
    /// then goes to returnFocusTo if that control can still take it, otherwise to the editor.
    /// </summary>
    private void FindNarrationText(bool forward, Control? returnFocusTo = null)
    {
        string query = _findText.Text;
        // An empty query opens the bar in find-only mode if it is hidden, then stops without
        // searching.
        if (string.IsNullOrEmpty(query))
        {
            if (!_findReplaceBar.Visible) ShowFindReplaceBar(false);
            _findStatus.Text = "Type text to find";
            return;
        }

        RichTextBox editor = ActiveScriptEditor;
        string text = editor.Text;
        if (text.Length == 0)
        {
            _findStatus.Text = "No matches";
            return;
        }
        int start;
        if (forward)
        {
            // A forward search starts at the end of the current selection, so a match that is
            // already selected is skipped and each press moves on. The value is capped at the text
            // length, which IndexOf accepts as a start index.
            int fromIndex = SelectionMatchesFind(editor)
                ? Math.Min(text.Length, editor.SelectionStart + editor.SelectionLength)
                : Math.Min(text.Length, editor.SelectionStart + editor.SelectionLength);
            start = text.IndexOf(query, fromIndex, FindComparison);
            // This is the wrap. Example: in "abcabc" with query "abc" and the selection at 3..6,
            // fromIndex is 6 and nothing is found there, so the second search finds 0. When
            // fromIndex is 0, the first search already covered the whole text.
            if (start < 0 && fromIndex > 0) start = text.IndexOf(query, 0, FindComparison);
        }
        else
        {
            // A backward search only looks at text that ends before the selection start, because
            // LastIndexOf with a start index needs the whole match to lie at or before that index.
            // Example: with the second "abc" of "abcabc" selected, fromIndex is 2 and the match at
            // 0 is found.
            int fromIndex = Math.Min(text.Length - 1, editor.SelectionStart - 1);
            start = fromIndex >= 0 ? text.LastIndexOf(query, fromIndex, FindComparison) : -1;
            // A selection at position 0 gives fromIndex -1, so the search goes straight to this
            // wrap and picks the last match in the whole text.
            if (start < 0) start = text.LastIndexOf(query, FindComparison);
        }

        if (start < 0)
        {
            _findStatus.Text = "No matches";
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        editor.Select(start, query.Length);
        editor.ScrollToCaret();
        UpdateFindStatus(text, query, start);
        // Refocusing the caller lets repeated Enter presses in the find box keep stepping through
        // matches.
        if (returnFocusTo is not null && !returnFocusTo.IsDisposed && returnFocusTo.CanFocus) returnFocusTo.Focus();
        else editor.Focus();
    }

    /// <summary>
    /// Counts matches from left to right without overlap and reports the selection's place as
    /// "current of total". current is the ordinal of the last counted match that starts at or
    /// before selectedIndex. Example: "aaaa" with query "aa" counts matches at 0 and 2, so total is
    /// 2. A selection at 1, which a backward search can land on, shows "1 of 2".
    /// </summary>
    private void UpdateFindStatus(string text, string query, int selectedIndex)
    {
        int total = 0, current = 0, index = 0;
        // Stops once fewer characters remain than the query needs.
        while (index <= text.Length - query.Length)
        {
            int found = text.IndexOf(query, index, FindComparison);
            if (found < 0) break;
            total++;
            if (found <= selectedIndex) current = total;
            // Stepping by the query length skips overlapping matches. Math.Max(1, ...) keeps the
            // index moving even if the query were empty.
            index = found + Math.Max(1, query.Length);
        }
        // Math.Max shows at least 1 when the selection lies before every counted match.
        _findStatus.Text = total == 0 ? "No matches" : $"{Math.Max(1, current)} of {total}";
    }

    /// <summary>
    /// Replaces the selected match, then moves on to the next one. If the selection is not a match,
    /// the method searches forward first and replaces only if that search lands on one, so the
    /// first press may just find a match.
    /// </summary>
    private void ReplaceCurrentNarrationMatch()
    {
        string query = _findText.Text;
        if (string.IsNullOrEmpty(query))
        {
            _findStatus.Text = "Type text to find";
            return;
        }

        RichTextBox editor = ActiveScriptEditor;
        if (!SelectionMatchesFind(editor))
        {
            FindNarrationText(true);
            // A second failed check means the search found nothing and has already reported it, so
            // nothing is replaced.
            if (!SelectionMatchesFind(editor)) return;
        }
        // SelectedText replaces only the selected range and leaves the rest of the editor content
        // alone.
        editor.SelectedText = _replaceText.Text;
        _scriptDirty = true;
        // Searching again after the edit selects the following match, so repeated presses walk
        // through the script.
        FindNarrationText(true);
    }

    /// <summary>
    /// Replaces every occurrence in one pass. It first counts matches with the same non-overlapping
    /// scan used for the status line so it can report the result. A count of zero beeps and leaves
    /// the text unchanged.
    /// </summary>
    private void ReplaceAllNarrationMatches()
    {
        string query = _findText.Text;
        if (string.IsNullOrEmpty(query))
        {
            _findStatus.Text = "Type text to find";
            return;
        }

        RichTextBox editor = ActiveScriptEditor;
        string text = editor.Text;
        int count = 0;
        int search = 0;
        while (search <= text.Length - query.Length)
        {
            int match = text.IndexOf(query, search, FindComparison);
            if (match < 0) break;
            count++;
            search = match + Math.Max(1, query.Length);
        }
        if (count == 0)
        {
            _findStatus.Text = "No matches";
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        int selectionStart = editor.SelectionStart;
        // string.Replace with a comparison replaces non-overlapping occurrences from left to
        // right, the same as the scan above, so count equals the number of replacements.
        editor.Text = text.Replace(query, _replaceText.Text, FindComparison);
        // Assigning the whole text resets the caret, so the earlier position is restored, clamped
        // because the text may have shrunk. Example: a caret at 90 in 100 characters, with a new
        // length of 80, ends up at 80.
        editor.SelectionStart = Math.Min(selectionStart, editor.TextLength);
        editor.SelectionLength = 0;
        _scriptDirty = true;
        _findStatus.Text = $"Replaced {count}";
        editor.Focus();
    }

    /// <summary>
    /// Builds the Voice Style tab as a scrolling panel that holds one single-column table. Rows 0
    /// to 12 of the table are filled in order below. The shared field controls get their items and
    /// handlers here, so calling this more than once would add duplicate items and handlers.
    /// </summary>
    private TabPage BuildVoiceSettingsTab()
    {
        TabPage page = new("Voice Style");
        Panel root = new() { Dock = DockStyle.Fill };
        root.AutoScroll = true;
        root.Padding = new Padding(10);
        // AutoSize with DockStyle.Top lets the table grow to fit its content, and the outer
        // panel's AutoScroll scrolls it when it is taller than the tab.
        TableLayoutPanel voice = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 13 };
        voice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        voice.Controls.Add(SectionTitle("Voice"), 0, 0);

        // Row 0 holds provider, model and language, row 1 the reference voice, and row 2 the
        // Qwen-only controls.
        TableLayoutPanel providerPanel = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 3 };
        providerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        FlowLayoutPanel engineLine = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true,
            Margin = Padding.Empty };
        engineLine.Controls.Add(FieldLabel("Provider:"));
        engineLine.Controls.Add(_provider);
        engineLine.Controls.Add(FieldLabel("Model:"));
        engineLine.Controls.Add(_chatterModel);
        engineLine.Controls.Add(FieldLabel("Language:"));
        engineLine.Controls.Add(_language);
        providerPanel.Controls.Add(engineLine, 0, 0);

        FlowLayoutPanel referenceLine = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false,
            Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 0) };
        referenceLine.Controls.Add(FieldLabel("Reference voice:"));
        referenceLine.Controls.Add(_reference);
        Button chooseReference = new() { Text = "Choose…", AutoSize = true };
        referenceLine.Controls.Add(chooseReference);
        chooseReference.Click += (_, _) => ChooseReference();
        // Whenever the reference list opens, it is rebuilt from the folder of the current
        // selection, with that file kept selected. With no selection, the directory passed in is
        // null.
        _reference.DropDown += (_, _) =>
        {
            string selected = CurrentReferenceVoicePath();
            RefreshReferenceVoiceChoices(
                string.IsNullOrWhiteSpace(selected) ? null : Path.GetDirectoryName(selected),
                selected);
        };
        _reference.SelectedIndexChanged += (_, _) => OnReferenceVoiceSelectionChanged();
        _toolTips.SetToolTip(_reference,
            "Choose the narrator reference WAV. Qwen full-clone mode also uses its exact transcript for maximum voice similarity.");
        providerPanel.Controls.Add(referenceLine, 0, 1);

        _qwenControlsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = new Padding(0, 4, 0, 2)
        };
        // This is the fixed list of speaker names offered in _qwenSpeaker, and they are passed on
        // as they stand.
        _qwenSpeaker.Items.AddRange(new object[] { "Ryan", "Aiden", "Vivian", "Serena", "Uncle_Fu", "Dylan", "Eric", "Ono_Anna", "Sohee" });
        _qwenControlsPanel.Controls.Add(FieldLabel("Reference transcript:"));
        _qwenControlsPanel.Controls.Add(_qwenReferenceTranscript);
        _qwenControlsPanel.Controls.Add(_qwenXVectorOnly);
        _qwenControlsPanel.Controls.Add(FieldLabel("Expressive speaker:"));
        _qwenControlsPanel.Controls.Add(_qwenSpeaker);
        _qwenControlsPanel.Controls.Add(FieldLabel("Voice design:"));
        _qwenControlsPanel.Controls.Add(_qwenVoiceDescription);
        _qwenControlsPanel.Controls.Add(FieldLabel("Temperature:"));
        _qwenControlsPanel.Controls.Add(_qwenTemperature);
        _qwenControlsPanel.Controls.Add(FieldLabel("Top-p:"));
        _qwenControlsPanel.Controls.Add(_qwenTopP);
        _qwenControlsPanel.Controls.Add(FieldLabel("Top-k:"));
        _qwenControlsPanel.Controls.Add(_qwenTopK);
        _qwenControlsPanel.Controls.Add(FieldLabel("Repeat penalty:"));
        _qwenControlsPanel.Controls.Add(_qwenRepetitionPenalty);
        _qwenControlsPanel.Controls.Add(FieldLabel("Output guard:"));
        _qwenControlsPanel.Controls.Add(_qwenMaxNewTokens);
        _qwenControlsPanel.Controls.Add(new Label
        {
            Text = "tokens",
            AutoSize = true,
            Padding = new Padding(0, 7, 8, 0)
        });
        _toolTips.SetToolTip(_qwenReferenceTranscript,
            "For closest voice matching, enter the exact words spoken in the reference WAV. "
            + "This is used only to condition the cloned voice; it is never spoken as narration.");
        _toolTips.SetToolTip(_qwenXVectorOnly,
            "Uses the reference speaker identity without conditioning on the reference transcript. This is the recommended stable narration mode when full transcript-conditioned cloning leaks pronunciation or prosody from the reference clip.");
        _toolTips.SetToolTip(_qwenTemperature,
            "Lower values are more repeatable; higher values vary delivery more. 0.80 is the tested default.");
        _toolTips.SetToolTip(_qwenMaxNewTokens,
            "Hard generation ceiling. Prevents rare runaway generations from continuing far beyond the requested sentence.");
        // The Qwen panel, like the Chatterbox and performance panels below, is stored in a field
        // rather than a local, so it stays reachable after this method returns.
        providerPanel.Controls.Add(_qwenControlsPanel, 0, 2);
        voice.Controls.Add(providerPanel, 0, 1);

        _chatterboxTuningPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 4, 0, 10)
        };
        _chatterboxTuningPanel.Controls.Add(FieldLabel("Expressiveness / exaggeration:"));
        _chatterboxTuningPanel.Controls.Add(_expressiveness);
        _chatterboxTuningPanel.Controls.Add(FieldLabel("CFG / pace:"));
        _chatterboxTuningPanel.Controls.Add(_cfgWeight);
        voice.Controls.Add(_chatterboxTuningPanel, 0, 2);

        _performanceSectionTitle = SectionTitle("Performance & pronunciation");
        voice.Controls.Add(_performanceSectionTitle, 0, 3);
        // The presets come from NarrationTextProcessor.PerformancePresets. Setting SelectedIndex
        // to 0 needs at least one preset, because it throws on an empty list.
        _performance.Items.AddRange(NarrationTextProcessor.PerformancePresets.Cast<object>().ToArray());
        _performance.SelectedIndex = 0;
        _vocalTag.Items.AddRange(new object[] { "[sigh]", "[groan]", "[gasp]", "[chuckle]", "[laugh]", "[sniff]", "[cough]", "[clear throat]", "[shush]" });
        // Index 2 makes "[gasp]" the default vocal tag.
        _vocalTag.SelectedIndex = 2;

        _performanceControlsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 0, 0, 12)
        };
        FlowLayoutPanel performance = _performanceControlsPanel;
        Button applyPerformance = new() { Text = "Apply to Selected Text", AutoSize = true };
        Button comparePerformance = new() { Text = "Compare Delivery…", AutoSize = true };
        Button insertTag = new() { Text = "Insert Vocal Tag", AutoSize = true };
        Button pronunciations = new() { Name = "PronunciationsButton", AccessibleName = "Manage pronunciations",
            Text = "Pronunciations…", AutoSize = true };
        performance.Controls.Add(new Label
        {
            Text = "Special delivery is opt-in. Choose Take delivery on the Script tab, then create a take or apply it only to selected text.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Padding = new Padding(8, 7, 8, 0),
            MaximumSize = new Size(760, 0)
        });
        performance.Controls.Add(applyPerformance);
        performance.Controls.Add(comparePerformance);
        performance.Controls.Add(FieldLabel("Vocal event:"));
        performance.Controls.Add(_vocalTag);
        performance.Controls.Add(insertTag);
        performance.Controls.Add(pronunciations);
        performance.Controls.Add(new Label
        {
            Text = "Ordinary narration stays on the project provider. Compare Delivery creates context-aware audition takes across Qwen and Chatterbox without changing the script; approve only the take you want. Closing adds a slight settle and trailing pause. Vocal events remain separate.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Padding = new Padding(8, 7, 0, 0),
            MaximumSize = new Size(900, 0)
        });
        applyPerformance.Click += (_, _) => ApplyPerformanceToSelection();
        // The async handler returns at its first await, so the form stays responsive while the
        // comparison runs.
        comparePerformance.Click += async (_, _) => await ComparePerformancesForSelectionAsync();
        insertTag.Click += (_, _) => InsertVocalTag();
        pronunciations.Click += (_, _) => EditPronunciations();
        voice.Controls.Add(performance, 0, 4);

        voice.Controls.Add(SectionTitle("Natural pacing"), 0, 5);
        // No pacing preset is selected here. ApplyPacingPresetSelection only runs on later
        // selection changes, through the handler attached after the row is built.
        _pacingPreset.Items.AddRange(new object[] { "Natural", "Smooth", "Tight", "Relaxed", "Custom" });
        FlowLayoutPanel pacing = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true,
            Padding = new Padding(0, 0, 0, 12) };
        pacing.Controls.Add(FieldLabel("Pacing:"));
        pacing.Controls.Add(_pacingPreset);
        pacing.Controls.Add(FieldLabel("Sentence:"));
        pacing.Controls.Add(_sentencePauseMs);
        pacing.Controls.Add(new Label { Text = "ms", AutoSize = true, Padding = new Padding(0, 7, 8, 0) });
        pacing.Controls.Add(FieldLabel("Paragraph:"));
        pacing.Controls.Add(_paragraphPauseMs);
        pacing.Controls.Add(new Label { Text = "ms", AutoSize = true, Padding = new Padding(0, 7, 8, 0) });
        pacing.Controls.Add(FieldLabel("Dramatic / quote beat:"));
        pacing.Controls.Add(_dramaticPauseMs);
        pacing.Controls.Add(new Label { Text = "ms", AutoSize = true, Padding = new Padding(0, 7, 8, 0) });
        pacing.Controls.Add(_humanizePauses);
        _toolTips.SetToolTip(_humanizePauses,
            "Keep the selected pause values as a baseline, but vary individual WELTETEC-inserted rests deterministically according to sentence flow and punctuation. Turn this off only when you need exact identical pause lengths.");
        voice.Controls.Add(pacing, 0, 6);
        _pacingHintLabel = new Label
        {
            Text = "Natural is the factory pacing preset. Smooth uses shorter, more connected rests. ‘Vary pauses naturally’ keeps the chosen values as the baseline but deterministically shortens or lengthens individual rests based on sentence flow and punctuation, avoiding a repeated sentence–pause–sentence rhythm. Turbo/Nano use sentence-granular generation so WELTETEC controls these rests directly. Original and Multilingual V3 keep normal narration in paragraph/context groups; their within-paragraph rhythm remains model-driven, while WELTETEC still varies paragraph/quote boundaries and exact take boundaries. Save Current as Defaults can make any preset your normal starting choice.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(1040, 0),
            Padding = new Padding(10, 0, 0, 10)
        };
        voice.Controls.Add(_pacingHintLabel, 0, 7);
        _pacingPreset.SelectedIndexChanged += (_, _) => ApplyPacingPresetSelection();

        voice.Controls.Add(SectionTitle("Defaults"), 0, 8);
        FlowLayoutPanel defaults = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(0, 0, 0, 12)
        };
        Button saveDefaults = new() { Text = "Save Current as Defaults", AutoSize = true };
        var defaultsSavedFeedback = new Label
        {
            Text = "",
            AutoSize = true,
            ForeColor = Color.ForestGreen,
            Padding = new Padding(8, 7, 0, 0)
        };
        defaults.Controls.Add(saveDefaults);
        defaults.Controls.Add(defaultsSavedFeedback);
        defaults.Controls.Add(new Label
        {
            Text = "Saves the current Voice Style to this project and as your default for future WELTETEC projects/builds.",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            MaximumSize = new Size(820, 0),
            Padding = new Padding(8, 7, 0, 0)
        });
        // The feedback depends on _workspace: with no workspace it reports only the defaults as
        // saved, otherwise project plus defaults. Nothing here clears the label afterwards.
        saveDefaults.Click += (_, _) =>
        {
            SaveCurrentNarrationDefaults();
            defaultsSavedFeedback.Text = _workspace is null
                ? "✓ Defaults saved"
                : "✓ Project + defaults saved";
        };
        voice.Controls.Add(defaults, 0, 9);

        voice.Controls.Add(SectionTitle("Output & local runtime"), 0, 10);
        FlowLayoutPanel output = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        _runtimeInstallButton = new() { Text = "Install / Update Chatterbox", AutoSize = true };
        _runtimeOpenButton = new() { Text = "Open Runtime Folder", AutoSize = true };
        output.Controls.Add(_normalizeNarration);
        _toolTips.SetToolTip(_normalizeNarration,
            "Levels newly generated narration chunks toward the same -16 LUFS baseline. "
            + "This fast protection remains enabled by default and does not re-analyse the complete preview after every generation.");
        output.Controls.Add(_autoFixCompletePreviewVolume);
        _toolTips.SetToolTip(_autoFixCompletePreviewVolume,
            "Optional slower pass. Re-checks every sentence in all preview chapters after Generate Narration, then rebuilds preview_narration.wav. Leave this off for the fast workflow and use Fix Preview Volume only if playback reveals a mismatch.");
        _normalizeNarration.CheckedChanged += (_, _) => UpdateNarrationVolumeControlState();
        output.Controls.Add(_keepRegenerationTakes);
        output.Controls.Add(_runtimeInstallButton);
        output.Controls.Add(_gpuAcceleration);
        output.Controls.Add(_runtimeOpenButton);
        _runtimeInstallButton.Click += async (_, _) => await InstallSelectedProviderAsync();
        _gpuAcceleration.Click += async (_, _) => await EnableChatterboxGpuAsync();
        // Opens the runtime folder of the selected provider. The folder is created first so the
        // shell has something to open. UseShellExecute makes Process.Start open the folder path
        // instead of trying to run it as a program.
        _runtimeOpenButton.Click += (_, _) =>
        {
            string path = IsQwenSelected
                ? QwenRuntimeService.RuntimeRoot
                : ChatterboxRuntimeService.RuntimeRoot;
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        };
        voice.Controls.Add(output, 0, 11);
        _chatterStatus.MaximumSize = new Size(1050, 0);
        _chatterStatus.Padding = new Padding(10, 8, 0, 0);
        voice.Controls.Add(_chatterStatus, 0, 12);

        // The model list is rebuilt first so the control-state and tooltip updates see the new
        // provider's models. The status refresh is awaited before any warmup is attempted.
        _provider.SelectedIndexChanged += async (_, _) =>
        {
            PopulateProviderModelChoices();
            UpdateProviderControlState();
            UpdateModelTooltip();
            await RefreshSelectedProviderStatusAsync();
            StartQwenWarmupIfPossible();
        };
        // A model change keeps the same provider, so the list is not rebuilt and no status refresh
        // runs.
        _chatterModel.SelectedIndexChanged += (_, _) =>
        {
            UpdateProviderControlState();
            UpdateModelTooltip();
            StartQwenWarmupIfPossible();
        };
        // Turning x-vector-only mode on or off changes which controls apply and what a warmup
        // uses, so both are refreshed.
        _qwenXVectorOnly.CheckedChanged += (_, _) =>
        {
            UpdateProviderControlState();
            StartQwenWarmupIfPossible();
        };
        root.Controls.Add(voice);
        page.Controls.Add(root);
        return page;
    }

    /// <summary>
    /// Each call returns a new label with its own font, because a WinForms control can have only
    /// one parent.
    /// </summary>
    private static Label SectionTitle(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 13F),
        Padding = new Padding(0, 8, 0, 8)
    };

    /// <summary>
    /// The top padding of 7 matches the "ms" and "tokens" unit labels, so captions sit at the same
    /// height as the text next to their input controls.
    /// </summary>
    private static Label FieldLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Padding = new Padding(10, 7, 4, 0)
    };
}
