namespace WelleTro;

/// <summary>
/// Edits one pronunciation rule: the respelling and speed, tested alone or in its sentence, and
/// which tested audio (if any) is kept as a Natural Guide or an Emergency Exact Audio lock. The
/// caller reads the choices after OK.
/// </summary>
public sealed class PronunciationEditForm : ProfessionalForm
{
    private readonly string _initialSpeakAs;
    private readonly double _initialRate;
    private readonly bool _hasSavedAudio;
    private readonly Func<string, double, Task<string?>> _testPronunciationAsync;
    private readonly Func<string, double, Task<PronunciationSentenceTestResult>>? _testSentenceAsync;
    private readonly Func<string, string, Task<string>> _researchAutoLearnAsync;
    private readonly Func<string, Task<string>> _loadReferenceAudioAsync;
    private readonly AudioPreviewPlayer _preview = new();
    private readonly List<string> _temporaryFiles = new();
    private readonly TextBox _speakAs = new() { Dock = DockStyle.Fill };
    private readonly NumericUpDown _rate = new() { Minimum = 0.75m, Maximum = 1.50m, Increment = 0.05m, DecimalPlaces = 2, Width = 80 };
    private readonly TextBox _problemPart = new() { Dock = DockStyle.Fill };
    private readonly TextBox _stressHint = new() { Dock = DockStyle.Fill };
    private readonly RadioButton _keepTextOnly = new() { Text = "Save the text rule only", AutoSize = true, Checked = true };
    private readonly RadioButton _keepGuide = new() { Text = "Keep the last word test as Natural Guide (recommended)", AutoSize = true, Enabled = false };
    private readonly RadioButton _keepLock = new() { Text = "Lock the last word test as Emergency Exact Audio", AutoSize = true, Enabled = false };
    private readonly CheckBox _approveSentence = new() { Text = "Approve the last sentence test for Generate Narration", AutoSize = true, Enabled = false };
    private readonly CheckBox _clearSaved = new() { Text = "Clear the saved audio", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(700, 0), Padding = new Padding(0, 6, 0, 0) };
    private string? _referenceAudioPath;

    public string SpeakAs => _speakAs.Text.Trim();
    public double SpeechRate => (double)_rate.Value;
    public string ProblemPart => _problemPart.Text.Trim();
    public string StressHint => _stressHint.Text.Trim();
    public string? LastPronunciationTestPath { get; private set; }
    public PronunciationSentenceTestResult? LastSentenceTest { get; private set; }
    public bool UseNaturalGuideTake => _keepGuide.Checked && LastPronunciationTestPath is not null;
    public bool UseLastPronunciationTake => _keepLock.Checked && LastPronunciationTestPath is not null;
    public bool UseLastSentenceTake => _approveSentence.Checked && LastSentenceTest is not null;

    /// <summary>
    /// Saved audio no longer fits once the respelling or speed changes, or when the user clears it.
    /// </summary>
    public bool ClearLockedPronunciation => _hasSavedAudio
        && (_clearSaved.Checked || !string.Equals(SpeakAs, _initialSpeakAs.Trim(), StringComparison.Ordinal) || Math.Abs(SpeechRate - _initialRate) > 0.001);

    public PronunciationEditForm(
        string written,
        string initialSpeakAs,
        double initialRate,
        Func<string, double, Task<string?>> testPronunciationAsync,
        Func<string, double, Task<PronunciationSentenceTestResult>>? testSentenceAsync,
        Func<string, string, Task<string>> researchAutoLearnAsync,
        Func<string, Task<string>> loadReferenceAudioAsync,
        bool hasNaturalGuide,
        bool hasLockedAudio,
        string? problemPart,
        string? stressHint,
        string provider,
        string? savedAudioPath,
        string? savedAudioLabel)
    {
        _initialSpeakAs = initialSpeakAs;
        _testPronunciationAsync = testPronunciationAsync;
        _testSentenceAsync = testSentenceAsync;
        _researchAutoLearnAsync = researchAutoLearnAsync;
        _loadReferenceAudioAsync = loadReferenceAudioAsync;
        _hasSavedAudio = hasNaturalGuide || hasLockedAudio;
        Text = "WelleTro — Pronunciation";
        AppInfo.ApplyAppIcon(this);
        Width = 780;
        Height = 640;
        MinimumSize = new Size(680, 560);
        StartPosition = FormStartPosition.CenterParent;

        _speakAs.Text = initialSpeakAs;
        _rate.Value = (decimal)Math.Clamp(initialRate <= 0 ? 1.0 : initialRate, 0.75, 1.50);
        _initialRate = (double)_rate.Value;
        _problemPart.Text = problemPart ?? "";
        _stressHint.Text = stressHint ?? "";

        var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddField(fields, "Written in script:", new Label { Text = written, AutoSize = true, Font = UiDesignSystem.HeadingFont(11f), Padding = new Padding(0, 4, 0, 4) });
        AddField(fields, "Speak as:", _speakAs);
        AddField(fields, "Speed ×:", _rate);
        AddField(fields, "Problem part:", _problemPart);
        AddField(fields, "Stress / emphasis:", _stressHint);

        var hint = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            ForeColor = UiDesignSystem.TextMuted,
            Padding = new Padding(0, 6, 0, 6),
            Text = string.Equals(provider, "qwen", StringComparison.OrdinalIgnoreCase)
                ? "Qwen reads the respelling within the sentence. Spell the word the way it sounds; Problem part and Stress guide Research + Auto Learn."
                : "Chatterbox reads the respelling literally. Hyphens split syllables; Problem part and Stress guide Research + Auto Learn."
        };

        var testWord = new Button { Text = "▶ Test Word", AutoSize = true };
        var testSentence = new Button { Text = "▶ Test in Sentence", AutoSize = true, Enabled = testSentenceAsync is not null };
        var replay = new Button { Text = "↻ Replay Last Test", AutoSize = true, Enabled = false };
        var stop = new Button { Text = "◼ Stop", AutoSize = true };
        var tests = Row(testWord, testSentence, replay, stop);

        var playSaved = new Button { Text = "▶ Play Saved Audio", AutoSize = true, Enabled = !string.IsNullOrWhiteSpace(savedAudioPath) && File.Exists(savedAudioPath) };
        _clearSaved.Visible = _hasSavedAudio;
        var saved = Row(new Label { Text = savedAudioLabel ?? "No saved audio", AutoSize = true, Padding = new Padding(0, 7, 8, 0) }, playSaved, _clearSaved);

        var loadReference = new Button { Text = "Load Reference Recording…", AutoSize = true };
        var playReference = new Button { Text = "▶ Play Reference", AutoSize = true, Enabled = false };
        var research = new Button { Text = "🤖 Research + Auto Learn", AutoSize = true };
        var reference = Row(loadReference, playReference, research);

        var keep = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        keep.Controls.AddRange(new Control[] { _keepTextOnly, _keepGuide, _keepLock, _approveSentence });

        var ok = new Button { Text = "Save", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);

        var stack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        foreach (var part in new Control[] { fields, hint, tests, saved, reference, keep, _status })
        {
            part.Margin = new Padding(0, 0, 0, 4);
            stack.Controls.Add(part);
        }
        fields.MinimumSize = new Size(720, 0);
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        root.Controls.Add(stack);
        root.Controls.Add(buttons);
        Controls.Add(root);
        AcceptButton = ok;
        CancelButton = cancel;

        testWord.Click += async (_, _) => await RunAsync(testWord, async () =>
        {
            var path = await _testPronunciationAsync(SpeakAs, SpeechRate);
            if (path is null) { _status.Text = "Enter a respelling first."; return; }
            ReplaceTemporary(LastPronunciationTestPath, path);
            LastPronunciationTestPath = path;
            _keepGuide.Enabled = _keepLock.Enabled = replay.Enabled = true;
            Play(path, "Playing the word test.");
        });
        testSentence.Click += async (_, _) => await RunAsync(testSentence, async () =>
        {
            var result = await _testSentenceAsync!(SpeakAs, SpeechRate);
            ReplaceTemporary(LastSentenceTest?.AudioPath, result.AudioPath);
            ReplaceTemporary(LastSentenceTest?.SubtitlePath, result.SubtitlePath);
            LastSentenceTest = result;
            _approveSentence.Enabled = replay.Enabled = true;
            Play(result.AudioPath, "Playing the sentence test.");
        });
        replay.Click += (_, _) =>
        {
            var last = LastSentenceTest?.AudioPath ?? LastPronunciationTestPath;
            if (last is not null) Play(last, "Replaying the last test.");
        };
        stop.Click += (_, _) => _preview.Stop();
        playSaved.Click += (_, _) => Play(savedAudioPath!, "Playing the saved audio.");
        loadReference.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "Choose a recording of the correct pronunciation", Filter = "Audio or video|*.wav;*.mp3;*.m4a;*.flac;*.ogg;*.opus;*.mp4;*.mkv;*.webm|All files|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await RunAsync(loadReference, async () =>
            {
                var path = await _loadReferenceAudioAsync(dialog.FileName);
                ReplaceTemporary(_referenceAudioPath, path);
                _referenceAudioPath = path;
                playReference.Enabled = true;
                Play(path, "Playing the reference recording. Compare it with your tests.");
            });
        };
        playReference.Click += (_, _) => { if (_referenceAudioPath is not null) Play(_referenceAudioPath, "Playing the reference recording."); };
        research.Click += async (_, _) => await RunAsync(research, async () => _status.Text = await _researchAutoLearnAsync(ProblemPart, StressHint));
        FormClosed += (_, _) =>
        {
            _preview.Dispose();
            // Tests the caller does not keep are scratch files.
            if (DialogResult == DialogResult.OK && (UseNaturalGuideTake || UseLastPronunciationTake)) _temporaryFiles.Remove(LastPronunciationTestPath!);
            if (DialogResult == DialogResult.OK && UseLastSentenceTake)
            {
                _temporaryFiles.Remove(LastSentenceTest!.AudioPath);
                _temporaryFiles.Remove(LastSentenceTest.SubtitlePath);
            }
            foreach (var file in _temporaryFiles) TryDelete(file);
        };
    }

    private static void AddField(TableLayoutPanel fields, string label, Control control)
    {
        var row = fields.RowCount++;
        fields.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 8, 0) }, 0, row);
        fields.Controls.Add(control, 1, row);
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }

    private void Play(string path, string message)
    {
        try
        {
            _preview.Play(path);
            _status.Text = message;
        }
        catch (Exception ex)
        {
            _status.Text = "Playback could not start: " + ex.Message;
        }
    }

    /// <summary>
    /// Disables the clicked button while its job runs; a failure is shown and leaves the dialog
    /// open.
    /// </summary>
    private async Task RunAsync(Button button, Func<Task> job)
    {
        button.Enabled = false;
        _status.Text = "Working…";
        try
        {
            await job();
        }
        catch (Exception ex)
        {
            _status.Text = "Failed: " + ex.Message;
            MessageBox.Show(this, ex.Message, "Pronunciation", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            if (!IsDisposed) button.Enabled = true;
        }
    }

    /// <summary>
    /// A newer test replaces the older scratch file, which is deleted at once.
    /// </summary>
    private void ReplaceTemporary(string? previous, string current)
    {
        if (!string.IsNullOrWhiteSpace(previous) && !string.Equals(previous, current, StringComparison.OrdinalIgnoreCase))
        {
            _preview.Stop();
            _temporaryFiles.Remove(previous);
            TryDelete(previous);
        }
        if (!string.IsNullOrWhiteSpace(current) && !_temporaryFiles.Contains(current)) _temporaryFiles.Add(current);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
