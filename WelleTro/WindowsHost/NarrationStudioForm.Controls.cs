/*
 * Builds and runs the Narration Studio window around the layout that CreateLayout makes. The
 * constructor creates the runtime services and settings, then calls CreateLayout,
 * BuildStudioLayout, WireStudioEvents, the context menus, LoadSettings, the script watcher and the
 * first sentence-table fill, in that order. BuildStudioLayout moves the script split into a tab
 * and adds the bars and status row around the editors. Long jobs go through RunBusyAsync, which
 * shares _busy and _busyCancellation with CancelCurrentOperation and the closing handlers, so only
 * one job runs and closing can cancel it. The sentence table is rebuilt from the script's chapter
 * spans and the SRT cues of the selected chapter's generated audio, and each row keeps what is
 * needed to play that sentence.
 */
using System.Diagnostics;

namespace WelleTro;

/// <summary>
/// Narration Studio's fields and start: the constructor, the parts of the window that CreateLayout
/// leaves out (Voice Style tab, script view bar, find/replace bar, status and progress), the event
/// wiring of the existing handlers, and the small helpers that the other parts share.
/// </summary>
public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Used by SelectionMatchesFind, so a search for "the" also accepts a selection of "The" or
    /// "THE".
    /// </summary>
    private const StringComparison FindComparison = StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Raised after the form has saved a change into the project file.
    /// </summary>
    public event Action? ProjectChanged;

    /// <summary>
    /// Null when the studio runs without a project; RefreshSentenceTable then lists no saved takes.
    /// </summary>
    private readonly Workspace? _workspace;
    private readonly Action<string> _log;
    private readonly ToolLocator _tools = new();
    private readonly ProcessRunner _runner;
    private readonly ChatterboxRuntimeService _chatterbox;
    private readonly QwenRuntimeService _qwen;
    /// <summary>
    /// Field initialisers run before the constructor body, so these settings are already loaded
    /// when the constructor derives _narrationDefaults from them.
    /// </summary>
    private readonly NarrationProviderSettings _settings = NarrationProviderSettings.Load();
    private readonly NarrationStudioDefaultsSettings _narrationDefaults;
    private readonly AudioPreviewPlayer _audioPreview = new();
    private readonly ToolTip _toolTips = new();
    /// <summary>
    /// Each tick calls SaveScriptIfPossible; OnFormClosed takes an enabled timer to mean a save is
    /// still pending.
    /// </summary>
    private readonly System.Windows.Forms.Timer _scriptSaveTimer = new() { Interval = 1500 };
    /// <summary>
    /// Each tick refreshes the playback UI and the playhead text, about eight times a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer _playbackUiTimer = new() { Interval = 120 };
    private FileSystemWatcher? _scriptWatcher;
    /// <summary>
    /// Set only while RunBusyAsync runs a job and cleared in its finally block; null means there is
    /// nothing to cancel.
    /// </summary>
    private CancellationTokenSource? _busyCancellation;
    /// <summary>
    /// The background task returned by the Qwen warm-up, if one has been started.
    /// </summary>
    private Task? _qwenWarmupTask;

    // Script page: CreateLayout builds the split, chapter list and headers.
    private SplitContainer _split = null!;
    private Panel _chapterHeader = null!;
    private Label _chapterTitle = null!;
    private ListBox _chapterList = null!;
    private Panel _voiceHeader = null!;
    private Button _playSelected = null!;
    private Button _playFromCursor = null!;
    private Button _previousSentencePreview = null!;
    private Button _rewindPreview = null!;
    private Button _pauseResumePreview = null!;
    private Button _stopPreview = null!;
    private Button _forwardPreview = null!;
    private Button _nextSentencePreview = null!;
    /// <summary>
    /// HideSelection is off in both editors so a selection stays visible while focus is in the find
    /// bar or elsewhere.
    /// </summary>
    private readonly RichTextBox _chatterText = new() { HideSelection = false, DetectUrls = false };
    private readonly RichTextBox _chapterText = new() { HideSelection = false, DetectUrls = false, Dock = DockStyle.Fill, Visible = false, ReadOnly = true };
    private readonly TextBox _scriptFilter = new();
    private readonly ComboBox _scriptView = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
    private readonly Label _scriptViewStatus = new() { AutoSize = true, Padding = new Padding(8, 7, 0, 0) };
    private readonly ListView _sentenceTable = new();
    private readonly Label _chapterStatus = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button _cancelButton = CreateButton("Cancel");
    private readonly Button _refineSelectionButton = CreateButton("New Take");
    private readonly ComboBox _performance = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    /// <summary>
    /// A percentage in steps of 5, starting at 40, as the tooltip set in BuildStudioLayout
    /// describes.
    /// </summary>
    private readonly NumericUpDown _performanceIntensity = new() { Minimum = 0, Maximum = 100, Increment = 5, Value = 40, Width = 60 };
    private string _performanceDirection = "";
    private string _performanceEmphasis = "";
    private readonly Label _coordinatorStatusLabel = new() { AutoSize = true };
    private readonly Label _productionProbeLabel = new() { AutoSize = true };
    private readonly Label _playbackSelectionLabel = new() { Text = "Narration preview", TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button _playheadButton = CreateButton("0:00");
    private readonly ComboBox _speedCombo = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Playback rate factor; 1.0 is normal speed.
    /// </summary>
    private double _previewSpeed = 1.0;

    // Find / replace bar.
    private readonly FlowLayoutPanel _findReplaceBar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Visible = false, Padding = new Padding(8, 4, 8, 4) };
    private readonly FlowLayoutPanel _replaceControls = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
    private readonly TextBox _findText = new() { Width = 240 };
    private readonly TextBox _replaceText = new() { Width = 240 };
    private readonly Label _findStatus = new() { AutoSize = true, Padding = new Padding(8, 7, 0, 0) };

    // Status row.
    private readonly Label _chatterAction = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready." };
    /// <summary>
    /// A maximum of 1000 gives tenth-of-a-percent steps: a fraction of 0.4567 becomes the value
    /// 457.
    /// </summary>
    private readonly ProgressBar _generationProgress = new() { Dock = DockStyle.Fill, Maximum = 1000, Visible = false };
    private readonly Label _lastAudio = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

    // Voice Style tab.
    private readonly ComboBox _provider = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
    private readonly ComboBox _chatterModel = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 440 };
    private readonly ComboBox _language = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly ComboBox _reference = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    private readonly TextBox _qwenReferenceTranscript = new() { Width = 460 };
    private readonly CheckBox _qwenXVectorOnly = new() { Text = "Speaker embedding only", AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
    private readonly ComboBox _qwenSpeaker = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    private readonly TextBox _qwenVoiceDescription = new() { Width = 460 };
    /// <summary>
    /// The Qwen sampling bounds limit what can be entered; assigning a Value outside
    /// Minimum–Maximum throws ArgumentOutOfRangeException, so loaded settings must fit these
    /// ranges.
    /// </summary>
    private readonly NumericUpDown _qwenTemperature = new() { Minimum = 0.05m, Maximum = 2m, Increment = 0.05m, DecimalPlaces = 2, Width = 70 };
    private readonly NumericUpDown _qwenTopP = new() { Minimum = 0.05m, Maximum = 1m, Increment = 0.05m, DecimalPlaces = 2, Width = 70 };
    private readonly NumericUpDown _qwenTopK = new() { Minimum = 1, Maximum = 200, Width = 70 };
    private readonly NumericUpDown _qwenRepetitionPenalty = new() { Minimum = 1m, Maximum = 2m, Increment = 0.01m, DecimalPlaces = 2, Width = 70 };
    private readonly NumericUpDown _qwenMaxNewTokens = new() { Minimum = 64, Maximum = 512, Increment = 16, Width = 70 };
    private readonly NumericUpDown _expressiveness = new() { Minimum = 0m, Maximum = 2m, Increment = 0.05m, DecimalPlaces = 2, Width = 70 };
    private readonly NumericUpDown _cfgWeight = new() { Minimum = 0m, Maximum = 1m, Increment = 0.05m, DecimalPlaces = 2, Width = 70 };
    private readonly ComboBox _vocalTag = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly ComboBox _pacingPreset = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    /// <summary>
    /// Pause lengths are in milliseconds, 0 to 3000 in steps of 10.
    /// </summary>
    private readonly NumericUpDown _sentencePauseMs = new() { Minimum = 0, Maximum = 3000, Increment = 10, Width = 70 };
    private readonly NumericUpDown _paragraphPauseMs = new() { Minimum = 0, Maximum = 3000, Increment = 10, Width = 70 };
    private readonly NumericUpDown _dramaticPauseMs = new() { Minimum = 0, Maximum = 3000, Increment = 10, Width = 70 };
    private readonly CheckBox _humanizePauses = new() { Text = "Vary pauses naturally", AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
    private readonly CheckBox _normalizeNarration = new() { Text = "Consistent narration volume (-16 LUFS)", AutoSize = true, Padding = new Padding(0, 4, 8, 0) };
    private readonly CheckBox _autoFixCompletePreviewVolume = new() { Text = "Fix complete preview volume after Generate (slow)", AutoSize = true, Padding = new Padding(0, 4, 8, 0) };
    private readonly CheckBox _keepRegenerationTakes = new() { Text = "Keep regeneration takes for comparison", AutoSize = true, Padding = new Padding(0, 4, 8, 0) };
    private readonly Button _gpuAcceleration = new() { Text = "Enable GPU Acceleration", AutoSize = true, Enabled = false };
    private readonly Label _chatterStatus = new() { AutoSize = true };
    /// <summary>
    /// These stay null until the Voice Style tab assigns them, so any code that reads them must
    /// check for null.
    /// </summary>
    private FlowLayoutPanel? _qwenControlsPanel;
    private FlowLayoutPanel? _chatterboxTuningPanel;
    private Label? _performanceSectionTitle;
    private FlowLayoutPanel? _performanceControlsPanel;
    private Label? _pacingHintLabel;
    private Button? _runtimeInstallButton;
    private Button? _runtimeOpenButton;

    // Script and selection state.
    private bool _busy;
    private bool _scriptDirty;
    private bool _loadingScript;
    private bool _loadingChapterView;
    private bool _sessionOnlyNarration;
    /// <summary>
    /// While set, chapter selection changes do not rebuild the sentence table.
    /// </summary>
    private bool _refreshingChapterList;
    private bool _refreshingReferenceVoices;
    /// <summary>
    /// -1 means no chapter or drag is in progress.
    /// </summary>
    private int _chapterViewIndex = -1;
    private int _chapterDragIndex = -1;
    private Point _chapterDragStart;
    private string? _referencePath;
    /// <summary>
    /// The remembered selection is held as editor, start, length and the text it covered.
    /// </summary>
    private RichTextBox? _rememberedSelectionEditor;
    private int _rememberedSelectionStart;
    private int _rememberedSelectionLength;
    private string _rememberedSelectionText = "";
    private string? _lastAudioPath;
    private string? _lastSelectionText;
    private string? _lastSelectionAudioPath;
    private string? _lastSingleNarrationPath;
    private string? _lastSingleNarrationSrt;

    // Playback tracking.
    private string? _trackedPlaybackAudioPath;
    /// <summary>
    /// Chapter ranges in seconds on the playback timeline; FindPlaybackChapterIndex searches them.
    /// </summary>
    private List<PlaybackChapterRange> _playbackChapterRanges = [];
    private List<PlaybackSentenceRange> _playbackSentenceRanges = [];
    /// <summary>
    /// -1 in these indices means nothing is being tracked.
    /// </summary>
    private int _playbackChapterIndex = -1;
    private int _playbackSentenceRangeIndex = -1;
    private RichTextBox? _playbackContinuationEditor;
    private int _playbackContinuationCaret = -1;
    private RichTextBox? _playbackSentenceHighlightEditor;
    private int _playbackSentenceHighlightStart = -1;
    private int _playbackSentenceHighlightLength;
    private bool _updatingPlaybackSentenceSelection;
    private bool _playbackHideSelectionCaptured;
    private bool _chatterHideSelectionBeforePlayback;
    private bool _chapterHideSelectionBeforePlayback;
    /// <summary>
    /// Chapter status text that other status details are added to.
    /// </summary>
    private string _chapterStatusBase = "";

    /// <summary>
    /// Opens the studio for a project, or standalone when workspace is null. The local TTS runtimes
    /// belong to this window, so a loaded model stays warm while the studio stays open.
    /// </summary>
    public NarrationStudioForm(Workspace? workspace, Action<string> log)
    {
        _workspace = workspace;
        _log = log;
        // The runner and both TTS runtimes write to the same log callback as the form.
        _runner = new ProcessRunner(log);
        _chatterbox = new ChatterboxRuntimeService(log);
        _qwen = new QwenRuntimeService(log);
        // Loaded from _settings, which the field initialiser has already read.
        _narrationDefaults = NarrationStudioDefaultsSettings.Load(_settings);
        Text = "Narration Studio";
        AppInfo.ApplyAppIcon(this);
        Width = 1480;
        Height = 940;
        MinimumSize = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterScreen;
        UiDesignSystem.ConfigureToolTip(_toolTips);

        // CreateLayout must come first: BuildStudioLayout uses _split, _chapterList and
        // _voiceHeader, which it creates, and WireStudioEvents then attaches handlers to those
        // controls. RefreshSentenceTable runs last so it sees the loaded settings and the fully
        // built chapter list.
        CreateLayout();
        BuildStudioLayout();
        WireStudioEvents();
        BuildNarrationContextMenus();
        LoadSettings();
        SetupScriptWatcher();
        RefreshSentenceTable();
    }

    private void BuildStudioLayout()
    {
        // CreateLayout puts the script page straight onto the form; it moves into the Script tab,
        // beside Voice Style.
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var scriptPage = new TabPage("Script");
        scriptPage.Controls.Add(_split);
        tabs.TabPages.Add(scriptPage);
        tabs.TabPages.Add(BuildVoiceSettingsTab());
        Controls.Add(tabs);

        // The chapter status label is docked at the bottom of whatever container CreateLayout put
        // the chapter list in; the ! assumes the list already has a parent.
        _chapterList.Parent!.Controls.Add(_chapterStatus);

        // Take delivery for New Take and Compare Delivery, ahead of the voice header's buttons.
        var deliveryLabel = AppTheme.CreateLabel("Take delivery:");
        var intensityLabel = AppTheme.CreateLabel("Intensity:");
        var delivery = new Control[] { deliveryLabel, _performance, intensityLabel, _performanceIntensity };
        // SetChildIndex(i) puts the four delivery controls at positions 0 to 3, in order, ahead of
        // the buttons the header already holds. Afterwards the label is first, the combo second,
        // and so on.
        for (var i = 0; i < delivery.Length; i++)
        {
            _voiceHeader.Controls.Add(delivery[i]);
            _voiceHeader.Controls.SetChildIndex(delivery[i], i);
        }
        _toolTips.SetToolTip(_performance, "Delivery used by New Take for the selected text. Ordinary narration stays Neutral.");
        _toolTips.SetToolTip(_performanceIntensity, "How strongly the take delivery is applied, 0–100%.");
        _toolTips.SetToolTip(_refineSelectionButton, "New Take from Selection + Play");
        // This layout places controls in child order, so it runs after the delivery controls are
        // moved to the front.
        LayoutNarrationSessionToolbar(_voiceHeader);

        var scriptBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(8, 4, 8, 4), BackColor = AppColors.Panel };
        // Index 0 is the full script and index 1 the selected chapter. The index is set here
        // before WireStudioEvents attaches the handler, so UpdateScriptView does not run during
        // construction.
        _scriptView.Items.AddRange(new object[] { "Full script", "Selected chapter only" });
        _scriptView.SelectedIndex = 0;
        var loadNarration = CreateButton("Load Narration…");
        loadNarration.AutoSize = true;
        loadNarration.Click += (_, _) => LoadNarrationFromFile();
        scriptBar.Controls.AddRange(new Control[] { FieldLabel("View:"), _scriptView, _scriptViewStatus, loadNarration });

        var findPrevious = new Button { Text = "◀", AutoSize = true };
        var findNext = new Button { Text = "▶", AutoSize = true };
        var replace = new Button { Text = "Replace", AutoSize = true };
        var replaceAll = new Button { Text = "Replace All", AutoSize = true };
        var closeFind = new Button { Text = "✕", AutoSize = true };
        // Previous passes false and Next passes true as the search direction.
        findPrevious.Click += (_, _) => FindNarrationText(false, _findText);
        findNext.Click += (_, _) => FindNarrationText(true, _findText);
        replace.Click += (_, _) => ReplaceCurrentNarrationMatch();
        replaceAll.Click += (_, _) => ReplaceAllNarrationMatches();
        closeFind.Click += (_, _) => HideFindReplaceBar();
        // The replace half is grouped in its own panel so ShowFindReplaceBar can show or hide it
        // as one control.
        _replaceControls.Controls.AddRange(new Control[] { FieldLabel("Replace with:"), _replaceText, replace, replaceAll });
        _findReplaceBar.Controls.AddRange(new Control[] { FieldLabel("Find:"), _findText, findPrevious, findNext, _replaceControls, _findStatus, closeFind });

        // Five columns: the action text takes all remaining width, the progress bar 220 and the
        // last-audio label 340 logical pixels, and the two status labels size to their text.
        var statusRow = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 30, ColumnCount = 5, RowCount = 1, Padding = new Padding(12, 2, 12, 2), BackColor = AppColors.Panel };
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, AppLayout.ScaleLogicalX(220)));
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, AppLayout.ScaleLogicalX(340)));
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _chatterAction.AutoEllipsis = true;
        _lastAudio.AutoEllipsis = true;
        statusRow.Controls.Add(_chatterAction, 0, 0);
        statusRow.Controls.Add(_generationProgress, 1, 0);
        statusRow.Controls.Add(_lastAudio, 2, 0);
        statusRow.Controls.Add(_coordinatorStatusLabel, 3, 0);
        statusRow.Controls.Add(_productionProbeLabel, 4, 0);

        var scriptArea = _split.Panel2.Controls;
        scriptArea.Add(scriptBar);
        scriptArea.Add(_findReplaceBar);
        scriptArea.Add(statusRow);
        scriptArea.Add(_chapterText);
        scriptArea.Add(_scriptFilter);
        // Docking starts from the back of the z-order. Sent back in this order, the voice header
        // docks first at the top, then the script bar and the find bar, and the status row sits
        // below the playback bar; both editors come to the front to fill what is left beside the
        // sentence table.
        statusRow.SendToBack();
        _findReplaceBar.SendToBack();
        scriptBar.SendToBack();
        _voiceHeader.SendToBack();
        _chapterText.BringToFront();
        _chatterText.BringToFront();

        // Cancel stays disabled until RunBusyAsync enables it for a running job.
        _cancelButton.Enabled = false;
        _playheadButton.AutoSize = true;
        _playheadButton.Margin = new Padding(8, 5, 4, 5);
        // The six transport buttons start disabled, each with its tooltip.
        foreach (var (button, tip) in new[]
        {
            (_previousSentencePreview, "Previous sentence"), (_rewindPreview, "Rewind 5 seconds"), (_pauseResumePreview, "Pause / resume"),
            (_stopPreview, "Stop"), (_forwardPreview, "Fast-forward 5 seconds"), (_nextSentencePreview, "Next sentence"),
        })
        {
            button.Enabled = false;
            _toolTips.SetToolTip(button, tip);
        }
        _toolTips.SetToolTip(_playheadButton, "Playback position. Click to pause or resume.");
    }

    private void WireStudioEvents()
    {
        _chapterList.DrawItem += ChapterListDrawItem;
        _chapterList.KeyDown += ChapterListKeyDown;
        _chapterList.MouseDown += ChapterListMouseDown;
        _chapterList.MouseMove += ChapterListMouseMove;
        _chapterList.DragOver += ChapterListDragOver;
        _chapterList.DragDrop += ChapterListDragDrop;
        // During a chapter list refresh the table is not rebuilt on each selection change.
        _chapterList.SelectedIndexChanged += (_, _) =>
        {
            if (!_refreshingChapterList) RefreshSentenceTable();
        };
        _scriptView.SelectedIndexChanged += (_, _) => UpdateScriptView();
        _scriptSaveTimer.Tick += (_, _) => SaveScriptIfPossible();
        _playbackUiTimer.Tick += (_, _) =>
        {
            UpdatePlaybackUi();
            // The playhead button shows the preview player's current time on every tick.
            _playheadButton.Text = FormatPronunciationTime(_audioPreview.CurrentTime);
        };
        _playheadButton.Click += (_, _) => TogglePauseResumePreview();
        _sentenceTable.DoubleClick += (_, _) => PlaySelectedSentenceRow();
        _findText.KeyDown += (_, e) =>
        {
            // Enter searches forward, Shift+Enter backward, and Escape closes the bar. Any other
            // key returns early and is typed as usual.
            if (e.KeyCode == Keys.Enter) FindNarrationText(!e.Shift, _findText);
            else if (e.KeyCode == Keys.Escape) HideFindReplaceBar();
            else return;
            // Marking the key handled and suppressing the key press keeps the TextBox from
            // processing Enter or Escape as well.
            e.Handled = true;
            e.SuppressKeyPress = true;
        };
        _replaceText.KeyDown += (_, e) =>
        {
            // In the replace box Enter replaces the current match instead of searching.
            if (e.KeyCode == Keys.Enter) ReplaceCurrentNarrationMatch();
            else if (e.KeyCode == Keys.Escape) HideFindReplaceBar();
            else return;
            e.Handled = true;
            e.SuppressKeyPress = true;
        };
    }

    protected override void OnShown(EventArgs e)
    {
        // The split was given its height before it had a size of its own, which clamped it; the
        // chapter area gets its height once the window is laid out.
        _split.SplitterDistance = Math.Max(AppLayout.ScaleLogicalX(250), _split.Height * 2 / 5);
        base.OnShown(e);
    }

    /// <summary>
    /// Ctrl+F and Ctrl+H, as the script menu shows them, work from anywhere in the studio.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Exact comparison, so Ctrl+Shift+F does not match. Ctrl+H opens the bar with the replace
        // controls shown, and returning true consumes the key so the focused control never
        // receives it.
        if (keyData == (Keys.Control | Keys.F) || keyData == (Keys.Control | Keys.H))
        {
            ShowFindReplaceBar(keyData == (Keys.Control | Keys.H));
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close started by the user asks first; other close reasons go ahead without
        // asking. A running job is cancelled later, in OnFormClosed.
        if (_busy && e.CloseReason == CloseReason.UserClosing &&
            MessageBox.Show(this, "A narration task is still running. Cancel it and close Narration Studio?", "WelleTro",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling the token lets a running job stop. RunBusyAsync checks IsDisposed before it
        // touches any control afterwards.
        _busyCancellation?.Cancel();
        // A pending autosave is written now instead of being lost with the timer.
        if (_scriptSaveTimer.Enabled) SaveScriptIfPossible();
        // The timers are disposed only after the pending save has run.
        _scriptSaveTimer.Dispose();
        _playbackUiTimer.Dispose();
        _scriptWatcher?.Dispose();
        _audioPreview.Dispose();
        _chatterbox.Dispose();
        _qwen.Dispose();
        _toolTips.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Runs one job at a time with a cancellable token. Failures are logged and shown; a
    /// cancellation only updates the status. A call made while another job runs is refused.
    /// </summary>
    private async Task RunBusyAsync(Func<CancellationToken, Task> work, Control status)
    {
        // The check and the assignment below happen before the first await, on the UI thread, so
        // no second UI-thread call can slip in between them.
        if (_busy)
        {
            status.Text = "Another narration task is still running. Wait for it to finish or press Cancel.";
            return;
        }
        _busy = true;
        // The finally block clears _busyCancellation before the using declaration disposes the
        // source at method exit, so CancelCurrentOperation never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        _busyCancellation = cancellation;
        _cancelButton.Enabled = true;
        try
        {
            await work(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            status.Text = "Cancelled.";
        }
        catch (Exception ex)
        {
            _log("ERROR: Narration Studio: " + ex.Message);
            status.Text = "Failed: " + ex.Message;
            // The error box is skipped once the window is gone; the error is still logged.
            if (!IsDisposed) MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _busyCancellation = null;
            _busy = false;
            // After the window has closed, no control is touched.
            if (!IsDisposed)
            {
                _cancelButton.Enabled = false;
                _generationProgress.Visible = false;
                _generationProgress.Style = ProgressBarStyle.Continuous;
                _generationProgress.MarqueeAnimationSpeed = 0;
                // Rebuilding the table lets audio produced by the job show up right away.
                RefreshSentenceTable();
            }
        }
    }

    private void CancelCurrentOperation()
    {
        // With no job running, Cancel does nothing. Otherwise the job sees its token cancelled,
        // and this text stays until the job or RunBusyAsync writes a new status.
        if (_busyCancellation is null) return;
        _busyCancellation.Cancel();
        _chatterAction.Text = "Cancelling…";
    }

    /// <summary>
    /// Shows progress in the bar and the status line. The remaining time is estimated from fresh
    /// synthesis only, once two chunks have been timed, because reused chunks and model loading
    /// say nothing about the speech rate.
    /// </summary>
    private void UpdateNarrationGenerationProgress(
        string label,
        double fraction,
        double remainingUnits,
        double generatedFreshUnits,
        int freshSamples,
        Stopwatch generationClock,
        Stopwatch synthesisClock,
        string? stage,
        bool isPreparation)
    {
        if (IsDisposed) return;
        // Out-of-range input is clamped, so 1.02 shows as 100% and a negative value as 0%.
        fraction = Math.Clamp(fraction, 0, 1);
        _generationProgress.Visible = true;
        // During preparation the bar only animates and its Value is not set.
        if (isPreparation)
        {
            _generationProgress.Style = ProgressBarStyle.Marquee;
            _generationProgress.MarqueeAnimationSpeed = 25;
        }
        else
        {
            if (_generationProgress.Style == ProgressBarStyle.Marquee) _generationProgress.Style = ProgressBarStyle.Continuous;
            _generationProgress.MarqueeAnimationSpeed = 0;
            // With Maximum 1000, a fraction of 0.25 sets the value to 250.
            _generationProgress.Value = (int)Math.Round(fraction * _generationProgress.Maximum);
        }
        var synthesisSeconds = synthesisClock.Elapsed.TotalSeconds;
        // Seconds per fresh unit times remaining units: 30 s of synthesis for 10 fresh units with
        // 20 units left gives about 60 s left. With fewer than two timed chunks, no synthesis time
        // or no fresh units, the estimate is omitted.
        var remaining = !isPreparation && freshSamples >= 2 && synthesisSeconds > 0 && generatedFreshUnits > 0
            ? $" • about {FormatPronunciationTime(TimeSpan.FromSeconds(Math.Max(0, remainingUnits) * synthesisSeconds / generatedFreshUnits))} left"
            : "";
        var stageText = string.IsNullOrWhiteSpace(stage) ? "" : " • " + stage;
        // Produces text like "Label — 25% • stage • 1:10 elapsed • about 1:00 left".
        _chatterAction.Text = $"{label} — {fraction * 100:0}%{stageText} • {FormatPronunciationTime(generationClock.Elapsed)} elapsed{remaining}";
    }

    private void ShowFindReplaceBar(bool replace)
    {
        var editor = ActiveScriptEditor;
        // A one-line selection becomes the search text, as in most editors.
        if (editor.SelectionLength > 0 && !editor.SelectedText.Contains('\n')) _findText.Text = editor.SelectedText;
        // Ctrl+F hides the replace half and Ctrl+H shows it.
        _replaceControls.Visible = replace;
        _findReplaceBar.Visible = true;
        // In replace mode with search text already filled in, focus goes straight to the replace
        // box; otherwise it goes to the find box. The whole text is selected so typing overwrites
        // it.
        var box = replace && _findText.TextLength > 0 ? _replaceText : _findText;
        box.Focus();
        box.SelectAll();
    }

    private void HideFindReplaceBar()
    {
        _findReplaceBar.Visible = false;
        // Focus goes back to the script editor in use.
        ActiveScriptEditor.Focus();
    }

    /// <summary>
    /// True only when the editor's selection is exactly the search text, ignoring case. The length
    /// check runs first, and an empty search never matches.
    /// </summary>
    private bool SelectionMatchesFind(RichTextBox editor) =>
        _findText.TextLength > 0
        && editor.SelectionLength == _findText.TextLength
        && string.Equals(editor.SelectedText, _findText.Text, FindComparison);

    /// <summary>
    /// Selects the ProviderChoice whose value matches, ignoring case; an unknown value selects the
    /// first choice, so a provider and a model are always selected.
    /// </summary>
    private static void SelectChoice(ComboBox combo, string value)
    {
        // Items that are not ProviderChoice are skipped. With no items at all, the selection is
        // left as it is.
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ProviderChoice choice && string.Equals(choice.Value, value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    private static bool ChapterContainsSelection(NarrationChapterSpan chapter, string cleanSelection)
    {
        // Both sides pass through NormalizeSearch, and the chapter also has its performance
        // directives removed, before an ordinal comparison. A selection that normalises to empty
        // matches no chapter.
        var needle = NormalizeSearch(cleanSelection);
        return needle.Length > 0 && NormalizeSearch(NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text)).Contains(needle, StringComparison.Ordinal);
    }

    /// <summary>
    /// A cue belongs to the chapter whose playback range holds its start; outside every range the
    /// preferred chapter is used. -1 means the cue cannot be placed.
    /// </summary>
    private int FindPlaybackChapterIndex(PreviewCue cue, IReadOnlyList<NarrationChapterSpan> chapters, int? preferredChapterIndex)
    {
        // Ranges are half-open: with chapter 0 at 0–12 s and chapter 1 at 12–30 s, a cue starting
        // at 12.0 belongs to chapter 1. LastOrDefault means the later of two overlapping ranges
        // wins.
        var range = _playbackChapterRanges.LastOrDefault(x => cue.Start >= x.StartSeconds && cue.Start < x.EndSeconds);
        var index = range?.ChapterIndex ?? preferredChapterIndex ?? -1;
        // An index outside the chapter list, or no range and no preferred chapter, gives -1.
        return index >= 0 && index < chapters.Count ? index : -1;
    }

    /// <summary>
    /// The preview and final narrations hold every chapter one after another.
    /// </summary>
    private static bool IsAssembledTimeline((string Audio, string Subtitles) pair)
    {
        // Only the file name without extension is compared, ignoring case; the folder and
        // extension play no part.
        var stem = Path.GetFileNameWithoutExtension(pair.Audio);
        return stem.Equals("preview_narration", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("final_narration", StringComparison.OrdinalIgnoreCase);
    }

    private static string UniquePath(string desired)
    {
        // A free path is returned unchanged.
        if (!File.Exists(desired)) return desired;
        var dir = Path.GetDirectoryName(desired)!;
        var stem = Path.GetFileNameWithoutExtension(desired);
        var extension = Path.GetExtension(desired);
        // Suffixes _2 through _999 are tried in order: if take.wav exists, take_2.wav is tried
        // next. When all of them exist, an IOException is thrown.
        for (var i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}_{i}{extension}");
            if (!File.Exists(candidate)) return candidate;
        }
        throw new IOException("Could not choose a unique narration output filename.");
    }

    /// <summary>
    /// Lists the cues of the selected chapter's generated WAV/SRT, with the saved takes of each
    /// sentence. Double-clicking a row plays that sentence.
    /// </summary>
    private void RefreshSentenceTable()
    {
        // EndUpdate sits in the finally block so the list repaints after an early return or an
        // error.
        _sentenceTable.BeginUpdate();
        try
        {
            _sentenceTable.Items.Clear();
            var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
            // The table is filled only when exactly one chapter is selected; no selection or
            // several selections leave it empty.
            var index = _chapterList.SelectedIndices.Count == 1 ? _chapterList.SelectedIndices[0] : -1;
            // Every early return here leaves the table cleared, including a chapter with no
            // generated audio.
            if (index < 0 || index >= spans.Count || FindGeneratedChapterAudio(spans[index].Chapter) is not { } generated) return;
            var takes = _workspace is null
                ? []
                : NarrationTakeService.Load(_workspace).Where(x => string.Equals(x.ChapterTitle, spans[index].Title, StringComparison.OrdinalIgnoreCase)).ToList();
            var cues = ReadSrtCues(generated.SrtPath);
            for (var i = 0; i < cues.Count; i++)
            {
                var cue = cues[i];
                // A take belongs to a sentence when EquivalentNarrationText judges its selection
                // text the same as the cue text.
                var sentenceTakes = takes.Where(x => EquivalentNarrationText(x.SelectionText, cue.Text)).ToList();
                // PlaySelectedSentenceRow reads this tuple of audio path, cue and chapter index
                // back from the Tag.
                var row = new ListViewItem((i + 1).ToString()) { Tag = (generated.AudioPath, cue, index) };
                row.SubItems.Add(cue.Text);
                // The takes column stays blank when a sentence has no takes.
                row.SubItems.Add(sentenceTakes.Count == 0 ? "" : sentenceTakes.Count.ToString());
                row.SubItems.Add(FormatPronunciationTime(TimeSpan.FromSeconds(cue.Start)));
                // Duration in seconds with one decimal; a cue that ends before it starts shows
                // 0.0s.
                row.SubItems.Add($"{Math.Max(0, cue.End - cue.Start):0.0}s");
                // A single approved take marks the whole sentence as approved.
                row.SubItems.Add(sentenceTakes.Any(x => x.Approved) ? "Approved take" : "Generated");
                _sentenceTable.Items.Add(row);
            }
        }
        catch (Exception ex)
        {
            // A read failure is only logged as a warning; the table stays as far as it got.
            _log("WARNING: Narration sentence table could not be read: " + ex.Message);
        }
        finally
        {
            _sentenceTable.EndUpdate();
        }
    }

    private void PlaySelectedSentenceRow()
    {
        // Runs only for exactly one selected row whose Tag has the tuple shape that
        // RefreshSentenceTable stores.
        if (_sentenceTable.SelectedItems.Count != 1 || _sentenceTable.SelectedItems[0].Tag is not (string audio, PreviewCue cue, int chapterIndex)) return;
        try
        {
            // Only the cue's span of the chapter audio is played; the chapter index goes along so
            // playback tracking knows the chapter.
            StartNarrationPreviewWithRetry(audio, () => _audioPreview.PlayRange(audio, TimeSpan.FromSeconds(cue.Start), TimeSpan.FromSeconds(cue.End)), chapterIndex);
            _lastAudio.Text = "Playing sentence: " + cue.Text;
        }
        catch (Exception ex)
        {
            // The full exception is logged, and the user sees only its message.
            _log("Narration preview error: " + ex);
            MessageBox.Show(this, "Narration preview could not start.\n\n" + ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Every studio button shares the standard height and a small right margin.
    /// </summary>
    private static Button CreateButton(string text) => new()
    {
        Text = text,
        Height = AppLayout.ButtonHeight,
        Margin = new Padding(0, 0, UiDesignSystem.SpaceSm, 0)
    };

    private static Button CreatePrimaryButton(string text)
    {
        var button = CreateButton(text);
        UiDesignSystem.SetRole(button, UiActionRole.Primary);
        return button;
    }

    private static Button CreateSymbolButton(string text)
    {
        var button = CreateButton(text);
        button.AutoSize = true;
        // Symbol buttons size to their glyph but are at least 44 logical pixels wide, with tighter
        // margins.
        button.MinimumSize = new Size(AppLayout.ScaleLogicalX(44), 0);
        button.Margin = new Padding(2, 5, 2, 5);
        return button;
    }

    private static Button CreateToolbarButton(string text)
    {
        var button = CreateButton(text);
        button.AutoSize = true;
        // A plain toolbar panel has no layout of its own, so its row is arranged again whenever a
        // toolbar button joins it or changes size (the theme widens buttons when the form loads).
        EventHandler arrange = (_, _) =>
        {
            // Flow and table layout panels arrange their own children, so only a plain Panel is
            // laid out here.
            if (button.Parent is Panel toolbar and not FlowLayoutPanel and not TableLayoutPanel) LayoutNarrationSessionToolbar(toolbar);
        };
        button.ParentChanged += arrange;
        button.SizeChanged += arrange;
        return button;
    }

    /// <summary>
    /// Places the toolbar's controls left to right in the order they were added, centred on the
    /// toolbar's height.
    /// </summary>
    private static void LayoutNarrationSessionToolbar(Control toolbar)
    {
        // Example: with a left padding of 8 and buttons 80 and 100 wide, they land at x = 8 and x
        // = 88 + SpaceSm.
        var x = toolbar.Padding.Left;
        foreach (Control control in toolbar.Controls)
        {
            // Auto-sized controls take their preferred size first, so the running x uses their
            // real width.
            if (control.AutoSize) control.Size = control.GetPreferredSize(Size.Empty);
            // Each control is centred vertically; one taller than the toolbar is pinned to the top
            // instead of a negative y.
            control.Location = new Point(x, Math.Max(0, (toolbar.Height - control.Height) / 2));
            x += control.Width + UiDesignSystem.SpaceSm;
        }
    }

    /// <summary>
    /// Draws the table's column headers as a dark band; rows keep the default drawing.
    /// </summary>
    private static void EnableDarkColumnHeaders(ListView list)
    {
        // OwnerDraw routes every part through these handlers, so rows and cells must ask for
        // default drawing or they would not be painted.
        list.OwnerDraw = true;
        list.DrawColumnHeader += (_, e) =>
        {
            using var back = new SolidBrush(UiDesignSystem.NeutralDark);
            e.Graphics.FillRectangle(back, e.Bounds);
            // The header text is inset 4 pixels, cut with an ellipsis when too long, and drawn
            // with NoPrefix so an ampersand shows as itself.
            TextRenderer.DrawText(e.Graphics, e.Header?.Text, list.Font, Rectangle.Inflate(e.Bounds, -4, 0), Color.White,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        };
        list.DrawItem += (_, e) => e.DrawDefault = true;
        list.DrawSubItem += (_, e) => e.DrawDefault = true;
    }
}
