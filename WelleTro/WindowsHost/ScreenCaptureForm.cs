/*
 * A dialog that lets the user choose a monitor, a top-level window or a dragged screen region,
 * preview it, and record it with ScreenCaptureRecorder. The finished capture is exposed as Result.
 * The Start/Stop button calls StartAsync, which builds a ScreenCaptureSpec, runs a three-second
 * countdown, can minimize itself and its owner behind a tray icon, and then starts the recorder.
 * StopAsync unregisters the stop hotkey, restores the UI, finalizes the recording and closes with
 * DialogResult.OK. The flags _starting, _stopping and _closeRequestedDuringStart are shared by the
 * Close button, FormClosing and these two methods. A close during start therefore cancels the
 * start, and a close during recording stops and finalizes first. The global Ctrl+Alt+F12 hotkey,
 * handled in WndProc, and the tray menu are the other ways to stop.
 */
namespace WelleTro;

public sealed class ScreenCaptureForm : ProfessionalForm
{
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;
    /// <summary>
    /// Replaced by a new instance on each StartAsync and null before the first start. Its
    /// IsRecording value decides whether the Start/Stop and Close buttons mean "stop".
    /// </summary>
    private ScreenCaptureRecorder? _recorder;
    /// <summary>
    /// Cancels only the start phase (countdown, minimize delay, recorder start); finalization in
    /// StopAsync runs with CancellationToken.None.
    /// </summary>
    private CancellationTokenSource? _captureCts;
    private Rectangle _selectedRegion;
    /// <summary>
    /// True from just before the countdown until StartAsync's finally block, so Close and
    /// FormClosing cancel the start instead of closing.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Set for the whole of StopAsync: blocks a second stop and lets the Close call made by
    /// StopAsync get past FormClosing.
    /// </summary>
    private bool _stopping;
    /// <summary>
    /// Records a close attempt during start so StartAsync's finally block can close the form once
    /// the start has unwound.
    /// </summary>
    private bool _closeRequestedDuringStart;
    /// <summary>
    /// Set when the dialog was minimized for recording; the owner's Activated and Resize handlers
    /// restore the dialog only while it is set.
    /// </summary>
    private bool _captureUiWasMinimized;
    /// <summary>
    /// Window handle the hotkey was registered on; zero means nothing is registered, which makes
    /// unregistering repeatable.
    /// </summary>
    private IntPtr _registeredHotkeyHandle;
    private NotifyIcon? _recordingNotifyIcon;
    /// <summary>
    /// The owner instance whose events are subscribed, kept so exactly that instance can be
    /// unsubscribed.
    /// </summary>
    private Form? _hookedOwner;
    private readonly TextBox _id = new() { Width = 250 };
    private readonly TextBox _title = new() { Width = 360 };
    /// <summary>
    /// Item order Monitor, Window, Region matters: StartAsync casts SelectedIndex to FcCaptureKind
    /// and UpdateTargetUi compares it with 0, 1 and 2.
    /// </summary>
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly ComboBox _monitor = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
    private readonly Button _previewMonitor = new() { Text = "Preview", AutoSize = true };
    private readonly ComboBox _window = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 390 };
    private readonly Button _previewWindow = new() { Text = "Preview", AutoSize = true };
    private readonly Button _previousWindow = new() { Text = "◀", AutoSize = true };
    private readonly Button _nextWindow = new() { Text = "▶", AutoSize = true };
    private readonly Button _pickFocusedWindow = new() { Text = "Pick Focused…", AutoSize = true };
    private readonly Button _refreshWindows = new() { Text = "Refresh", AutoSize = true };
    private readonly Button _selectRegion = new() { Text = "Select Region…", AutoSize = true };
    private readonly Button _previewRegion = new() { Text = "Preview", AutoSize = true };
    private readonly Label _region = new() { AutoSize = true, Text = "No region selected", Padding = new Padding(6, 7, 0, 0) };
    /// <summary>
    /// Frame rate is limited to 10–120; the value is passed to the recorder as an int.
    /// </summary>
    private readonly NumericUpDown _fps = new() { Minimum = 10, Maximum = 120, Value = 30, Width = 70 };
    private readonly CheckBox _cursor = new() { Text = "Include mouse cursor", AutoSize = true };
    /// <summary>
    /// SelectedIndex is cast to FcCaptureAudioMode, so item order must match that enum.
    /// </summary>
    private readonly ComboBox _audio = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly CheckBox _hideFcvs = new() { Text = "Minimize WELTETEC while recording", AutoSize = true, Checked = false };
    private readonly Button _startStop = new() { Text = "Start Recording", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new(760, 0) };

    /// <summary>
    /// The same id is used to register, unregister and recognize the WM_HOTKEY message in WndProc.
    /// </summary>
    private const int HotkeyId = 0xFC53;
    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    /// <summary>
    /// With this flag, holding the key combination down does not send repeated WM_HOTKEY messages.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    private const string StopHotkeyText = "Ctrl+Alt+F12";
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Set only when StopAndFinalizeAsync succeeds; stays null if the dialog closes any other way.
    /// </summary>
    public ScreenCaptureCompleted? Result { get; private set; }

    /// <summary>
    /// The lists are filled before layout so the first monitor and first window are preselected.
    /// Event handlers are attached afterwards, and the final UpdateTargetUi sets which controls are
    /// enabled.
    /// </summary>
    public ScreenCaptureForm(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
        Text = "Capture Source";
        AppInfo.ApplyAppIcon(this);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterParent;
        Width = 1040;
        Height = 660;
        MinimumSize = new(820, 590);
        // SelectedIndex is set before the SelectedIndexChanged handler is attached, so no update
        // runs here; the call at the end of the constructor does that job.
        _kind.Items.AddRange(new object[] { "Monitor", "Window", "Region" }); _kind.SelectedIndex = 0;
        _audio.Items.AddRange(new object[] { "No audio", "System audio", "Microphone", "System + microphone" }); _audio.SelectedIndex = 0;
        PopulateMonitors(); PopulateWindows();
        // Column 0 auto-sizes to hold the labels; column 1 takes the remaining width for the
        // inputs.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(14), AutoScroll = true };
        root.ColumnStyles.Add(new(SizeType.AutoSize)); root.ColumnStyles.Add(new(SizeType.Percent, 100));
        Controls.Add(root);
        var help = new Label { AutoSize = true, MaximumSize = new(960, 0), Text = "Record a monitor, application window or dragged screen region and add it directly to this project's Sources. Ctrl+Alt+F12 stops recording globally from any application. Preview works for Monitor, Window and Region; Window preview can cycle targets or pick the window you focus after a short countdown." };
        root.Controls.Add(help, 0, 0); root.SetColumnSpan(help, 2);
        AddRow(root, 1, "Source ID:", _id); AddRow(root, 2, "Title:", _title); AddRow(root, 3, "Capture:", _kind);
        var monitorPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true }; monitorPanel.Controls.Add(_monitor); monitorPanel.Controls.Add(_previewMonitor); AddRow(root, 4, "Monitor:", monitorPanel); var windowPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true }; windowPanel.Controls.Add(_window); windowPanel.Controls.Add(_previousWindow); windowPanel.Controls.Add(_nextWindow); windowPanel.Controls.Add(_previewWindow); windowPanel.Controls.Add(_pickFocusedWindow); windowPanel.Controls.Add(_refreshWindows); AddRow(root, 5, "Window:", windowPanel);
        var regionPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = true }; regionPanel.Controls.Add(_selectRegion); regionPanel.Controls.Add(_previewRegion); regionPanel.Controls.Add(_region); AddRow(root, 6, "Region:", regionPanel);
        var video = new FlowLayoutPanel { AutoSize = true, WrapContents = true }; video.Controls.Add(_fps); video.Controls.Add(new Label { Text = "fps", AutoSize = true, Padding = new(0, 7, 10, 0) }); video.Controls.Add(_cursor); AddRow(root, 7, "Video:", video); AddRow(root, 8, "Audio:", _audio);
        AddRow(root, 9, "During capture:", _hideFcvs);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new(0, 14, 0, 0) }; actions.Controls.Add(_startStop); var close = new Button { Text = "Close", AutoSize = true }; var helpButton = new Button { Text = "Help", AutoSize = true }; actions.Controls.Add(close); actions.Controls.Add(helpButton); actions.Controls.Add(_status); root.Controls.Add(actions, 1, 10);
        _kind.SelectedIndexChanged += (_, _) => UpdateTargetUi();
        _refreshWindows.Click += (_, _) => PopulateWindows();
        _previewMonitor.Click += (_, _) => PreviewMonitor();
        _previewWindow.Click += (_, _) => PreviewWindow();
        _previousWindow.Click += (_, _) => CycleWindow(-1);
        _nextWindow.Click += (_, _) => CycleWindow(1);
        _pickFocusedWindow.Click += async (_, _) => await PickFocusedWindowAsync();
        _selectRegion.Click += (_, _) => SelectRegion();
        _previewRegion.Click += (_, _) => PreviewRegion();
        // While recording, this button stops. Otherwise it starts, unless a start is already in
        // progress (the button is also disabled during start).
        _startStop.Click += async (_, _) => { if (_recorder?.IsRecording == true) await StopAsync(); else if (!_starting) await StartAsync(); };
        close.Click += async (_, _) =>
        {
            // During start the close only requests cancellation; StartAsync's finally block then
            // closes the form.
            if (_starting)
            {
                _closeRequestedDuringStart = true;
                _captureCts?.Cancel();
                _status.Text = "Cancelling capture start…";
            }
            else
            {
                // StopAsync closes the form itself once finalization succeeds.
                if (_recorder?.IsRecording == true) { await StopAsync(); } else { Close(); }
            }
        };
        helpButton.Click += (_, _) => HelpDocumentService.OpenGeneralHelpSection(this, "capture-source");
        // Owner is read once the form is shown rather than in the constructor, where no caller
        // could have assigned it yet.
        Shown += (_, _) => HookOwner();
        FormClosing += (_, e) =>
        {
            // The !_stopping test lets a close issued from StopAsync through even if a start is
            // somehow still flagged.
            if (_starting && !_stopping)
            {
                e.Cancel = true;
                _closeRequestedDuringStart = true;
                _captureCts?.Cancel();
                _status.Text = "Cancelling capture start…";
                return;
            }
            if (_recorder?.IsRecording == true && !_stopping)
            {
                // StopAsync is not awaited here; it closes the form again after finalizing, and
                // that close passes because _stopping is then true.
                e.Cancel = true; _ = StopAsync();
            }
        };
        FormClosed += (_, _) =>
        {
            // Each cleanup step tolerates having already run, since StopAsync and the
            // start-failure paths call the same helpers.
            SafeUnregisterHotKey();
            HideRecordingTrayIcon();
            UnhookOwner();
            try { _captureCts?.Cancel(); } catch { }
            // Disposal is started but not awaited because the form is already closed.
            if (_recorder is not null) _ = _recorder.DisposeAsync();
        };
        UpdateTargetUi();
    }

    protected override void WndProc(ref Message m)
    {
        // Only the registered id is acted on, and only while recording; every message still
        // reaches the base handler.
        if (m.Msg == WmHotkey && m.WParam.ToInt32() == HotkeyId && _recorder?.IsRecording == true)
        {
            _ = StopAsync();
        }
        base.WndProc(ref m);
    }

    private async Task StartAsync()
    {
        // SafeId normalizes the ID, e.g. "  My Clip! " becomes "my clip!", then "my_clip_", then
        // "my_clip". An ID made only of symbols becomes empty and fails the check.
        var id = SafeId(_id.Text); var title = _title.Text.Trim();
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) { MessageBox.Show(this, "Enter a Source ID and Title first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        var bounds = Rectangle.Empty; var hwnd = IntPtr.Zero;
        var kind = (FcCaptureKind)_kind.SelectedIndex;
        if (kind == FcCaptureKind.Monitor)
        {
            // Returns without a message when no monitor is selected, for example when no screens
            // were listed.
            if (_monitor.SelectedItem is not MonitorItem monitor) return;
            bounds = monitor.Bounds;
        }
        else if (kind == FcCaptureKind.Window)
        {
            if (_window.SelectedItem is not WindowCaptureTarget target) { MessageBox.Show(this, "Choose a window to capture.", "WelleTro"); return; }
            hwnd = target.Handle;
        }
        else
        {
            // With no region yet, the selector opens at once; if the user cancels, the width stays
            // zero and the start is abandoned.
            if (_selectedRegion.Width <= 0 || _selectedRegion.Height <= 0)
            {
                SelectRegion();
                if (_selectedRegion.Width <= 0) return;
            }
            bounds = _selectedRegion;
        }
        // Bounds stays empty for window capture, and hwnd stays zero for monitor and region
        // capture.
        var spec = new ScreenCaptureSpec(id, title, kind, bounds, hwnd, (int)_fps.Value, _cursor.Checked, (FcCaptureAudioMode)_audio.SelectedIndex);
        _recorder = new(_workspace, _tools, _log);
        // The previous token source is disposed before it is replaced, so only the current start
        // can be cancelled.
        _captureCts?.Dispose();
        _captureCts = new CancellationTokenSource();
        var ct = _captureCts.Token;
        // Set before the first await so the Close button and FormClosing see the start in progress
        // during the countdown.
        _starting = true;
        _closeRequestedDuringStart = false;
        _startStop.Enabled = false;
        try
        {
            _status.Text = "Recording starts in 3 seconds… Switch to the content you want to capture.";
            // Cancelling during the countdown throws OperationCanceledException, which the first
            // catch handles.
            await Task.Delay(3000, ct);
            if (_hideFcvs.Checked)
            {
                ShowRecordingTrayIcon();
                _captureUiWasMinimized = true;
                if (Owner is not null && !Owner.IsDisposed) Owner.WindowState = FormWindowState.Minimized;
                if (!IsDisposed) WindowState = FormWindowState.Minimized;
                // Short pause, also cancellable, that lets the minimize take effect before the
                // recorder starts.
                await Task.Delay(350, ct);
            }
            await _recorder.StartAsync(spec, ct);
            // The form may have been disposed while the recorder was starting; the rest of the
            // method touches controls.
            if (IsDisposed || Disposing) return;
            // The hotkey is registered only after the recorder has started, so WndProc can stop
            // only an active recording.
            bool hotkeyRegistered = RegisterStopHotKey();
            _startStop.Text = "Stop + Add Source"; _startStop.Enabled = true;
            _status.Text = hotkeyRegistered
                ? "● Recording. Press Ctrl+Alt+F12 from anywhere, use the tray Recording control, or restore Capture Source to stop."
                : "● Recording. Global stop hotkey could not be registered; use the tray Recording control or restore Capture Source to stop.";
            UpdateRecordingTrayText();
        }
        catch (OperationCanceledException)
        {
            SafeUnregisterHotKey();
            HideRecordingTrayIcon();
            RestoreCaptureUi();
            if (_recorder is not null) { try { await _recorder.AbortAsync(); } catch { } }
            if (!IsDisposed && !Disposing) { _startStop.Text = "Start Recording"; _startStop.Enabled = true; _status.Text = "Capture start cancelled."; }
        }
        catch (Exception ex)
        {
            SafeUnregisterHotKey();
            HideRecordingTrayIcon();
            RestoreCaptureUi();
            if (_recorder is not null) { try { await _recorder.AbortAsync(); } catch { } }
            if (!IsDisposed && !Disposing)
            {
                _startStop.Text = "Start Recording"; _startStop.Enabled = true;
                MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Cleared before Close is queued, so FormClosing no longer treats the form as starting
            // and lets it close.
            _starting = false;
            if (_closeRequestedDuringStart && !IsDisposed && !Disposing)
            {
                _closeRequestedDuringStart = false;
                // BeginInvoke runs Close after this method has returned to the message loop rather
                // than inside the await chain.
                BeginInvoke(new Action(Close));
            }
        }
    }

    private async Task StopAsync()
    {
        // Guards against re-entry: the button, tray menu, hotkey and FormClosing can all call
        // this.
        if (_recorder is null || _stopping) return;
        _stopping = true;
        _startStop.Enabled = false;
        // The hotkey and tray icon are removed first so no other stop trigger fires while
        // finalizing.
        SafeUnregisterHotKey();
        HideRecordingTrayIcon();
        try
        {
            RestoreCaptureUi();
            if (!IsDisposed) _status.Text = "Stopping and finalizing capture…";
            // Finalization is not cancellable, so closing the dialog cannot abandon a half-written
            // capture.
            Result = await _recorder.StopAndFinalizeAsync(CancellationToken.None);
            if (!IsDisposed) { DialogResult = DialogResult.OK; Close(); }
        }
        catch (Exception ex)
        {
            // On failure the form stays open with the Start button re-enabled, so the user can
            // read the error and try again.
            if (!IsDisposed)
            {
                MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _status.Text = "Capture could not be finalized. See Diagnostics.";
                _startStop.Text = "Start Recording"; _startStop.Enabled = true;
            }
        }
        finally { _stopping = false; }
    }

    private bool RegisterStopHotKey()
    {
        // Clearing any earlier registration first keeps a repeated call from clashing with this
        // window's own hotkey.
        SafeUnregisterHotKey();
        if (IsDisposed || Disposing) return false;
        // Reading Handle creates the window handle if needed; WM_HOTKEY is delivered to this
        // window's WndProc.
        var handle = Handle;
        // RegisterHotKey fails when another program already holds the same combination; recording
        // then continues without the hotkey.
        if (RegisterHotKey(handle, HotkeyId, ModControl | ModAlt | ModNoRepeat, (uint)Keys.F12))
        {
            _registeredHotkeyHandle = handle;
            _log($"Capture global stop hotkey registered: {StopHotkeyText}.");
            return true;
        }

        _log($"WARNING: {StopHotkeyText} could not be registered. Use the Capture Source/recording tray Stop command instead.");
        return false;
    }

    private void SafeUnregisterHotKey()
    {
        // The field is cleared before the call, so a second call returns at once even if
        // unregistering throws.
        var handle = _registeredHotkeyHandle;
        _registeredHotkeyHandle = IntPtr.Zero;
        if (handle == IntPtr.Zero) return;
        try { _ = UnregisterHotKey(handle, HotkeyId); }
        catch { }
    }

    private void PreviewMonitor()
    {
        if (_monitor.SelectedItem is not MonitorItem)
        {
            return;
        }

        // The preview calls BuildMonitorPreview to get each frame; monitors have no previous/next
        // cycling, hence the two nulls.
        new CaptureTargetPreviewForm(BuildMonitorPreview, null, null).Show(this);
    }

    private CapturePreviewFrame BuildMonitorPreview()
    {
        if (_monitor.SelectedItem is not MonitorItem monitor)
        {
            return new CapturePreviewFrame("Monitor", "No monitor selected.", null);
        }

        // E.g. the second listed screen, if primary, is titled "Monitor 2 — Primary".
        string title = $"Monitor {monitor.Index}{(monitor.Screen.Primary ? " — Primary" : string.Empty)}";
        return new CapturePreviewFrame(title, $"{monitor.Bounds.Width}×{monitor.Bounds.Height} at ({monitor.Bounds.X},{monitor.Bounds.Y})", ScreenCaptureTargetService.CaptureScreenRectangle(monitor.Bounds));
    }

    private void PreviewWindow()
    {
        if (_window.SelectedItem is not WindowCaptureTarget)
        {
            MessageBox.Show(this, "Choose a window to preview first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The arrow callbacks change this dialog's selection, and BuildWindowPreview reads that
        // selection, so the preview follows the arrows.
        new CaptureTargetPreviewForm(
            BuildWindowPreview,
            () => CycleWindow(-1),
            () => CycleWindow(1)).Show(this);
    }

    private CapturePreviewFrame BuildWindowPreview()
    {
        if (_window.SelectedItem is not WindowCaptureTarget target)
        {
            return new CapturePreviewFrame("Window", "No window selected.", null);
        }

        string title = target.Title;
        // The title is refreshed from the live window when it can be found; otherwise the title
        // stored when the list was built is used.
        if (ScreenCaptureTargetService.TryGetWindowTarget(target.Handle, out WindowCaptureTarget freshTarget))
        {
            title = freshTarget.Title;
        }
        string detail = "HWND-aware live preview of the selected top-level window. For a browser, changing the active tab inside that same window should appear here. Previous/Next cycles the available capture windows.";
        return new CapturePreviewFrame(title, detail, ScreenCaptureTargetService.CaptureWindowBitmap(target.Handle));
    }

    /// <summary>
    /// Hides this dialog and minimizes the owner, waits three seconds, samples the foreground
    /// window, then restores both and selects what was picked.
    /// </summary>
    private async Task PickFocusedWindowAsync()
    {
        // Not allowed while a start is in progress or a recording is running.
        if (_starting || _recorder?.IsRecording == true) return;
        var owner = Owner;
        // The owner's earlier state is saved so the finally block can put it back exactly, not
        // just to Normal.
        var oldOwnerState = owner?.WindowState ?? FormWindowState.Normal;
        _status.Text = "Pick Focused Window: switch to/click the window (or browser tab) you want. WELTETEC will sample the foreground window in 3 seconds…";
        _pickFocusedWindow.Enabled = false;
        WindowCaptureTarget? picked = null;
        try
        {
            Hide();
            if (owner is not null && !owner.IsDisposed)
            {
                owner.WindowState = FormWindowState.Minimized;
            }
            await Task.Delay(3000);
            if (ScreenCaptureTargetService.TryGetForegroundWindowTarget(out WindowCaptureTarget target, true))
            {
                picked = target;
            }
        }
        finally
        {
            // Runs even if sampling throws, so the dialog and owner are never left hidden or
            // minimized.
            if (owner is not null && !owner.IsDisposed)
            {
                owner.WindowState = oldOwnerState;
            }
            if (!IsDisposed && !Disposing)
            {
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
                _pickFocusedWindow.Enabled = true;
            }
        }

        if (picked is null)
        {
            if (!IsDisposed && !Disposing)
            {
                MessageBox.Show(this, "WELTETEC could not identify a non-WELTETEC foreground window. Try again and click the target window during the 3-second countdown.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }

        // The list is refreshed so the picked window is likely present; SelectWindowTarget appends
        // it if it is not.
        PopulateWindows();
        SelectWindowTarget(picked);
        _status.Text = "Focused capture target selected: " + picked.Title;
    }

    /// <summary>
    /// Matches by window handle, not title, because several windows can share a title.
    /// </summary>
    private void SelectWindowTarget(WindowCaptureTarget target)
    {
        for (var i = 0; i < _window.Items.Count; i++)
        {
            if (_window.Items[i] is WindowCaptureTarget existing && existing.Handle == target.Handle)
            {
                _window.SelectedIndex = i;
                return;
            }
        }

        _window.Items.Add(target);
        _window.SelectedIndex = _window.Items.Count - 1;
    }

    /// <summary>
    /// Moves the selection with wrap-around, e.g. 5 items at index 0 with delta -1 gives (0-1)%5 =
    /// -1, corrected to 4.
    /// </summary>
    private void CycleWindow(int delta)
    {
        if (_window.Items.Count == 0)
        {
            return;
        }

        int index = _window.SelectedIndex;
        // No selection is treated as index 0, so Next then selects index 1.
        if (index < 0)
        {
            index = 0;
        }

        index = (index + delta) % _window.Items.Count;
        // C#'s % keeps the sign of the dividend, so negative results need the count added back.
        if (index < 0)
        {
            index += _window.Items.Count;
        }

        _window.SelectedIndex = index;
    }

    private void PreviewRegion()
    {
        if (_selectedRegion.Width <= 0 || _selectedRegion.Height <= 0)
        {
            MessageBox.Show(this, "Select a region first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        new CaptureTargetPreviewForm(BuildRegionPreview, null, null).Show(this);
    }

    /// <summary>
    /// Rechecks the region on each frame because the preview can outlive the selection that was
    /// current when it opened.
    /// </summary>
    private CapturePreviewFrame BuildRegionPreview()
    {
        if (_selectedRegion.Width <= 0 || _selectedRegion.Height <= 0)
        {
            return new CapturePreviewFrame("Region", "No region selected.", null);
        }

        return new CapturePreviewFrame("Selected Region", $"X={_selectedRegion.X}, Y={_selectedRegion.Y}, {_selectedRegion.Width}×{_selectedRegion.Height}", ScreenCaptureTargetService.CaptureScreenRectangle(_selectedRegion));
    }

    private void PopulateMonitors()
    {
        _monitor.Items.Clear();
        var screens = Screen.AllScreens;
        // Monitors are numbered from 1 in the order Screen.AllScreens returns them.
        for (var i = 0; i < screens.Length; i++) _monitor.Items.Add(new MonitorItem(i + 1, screens[i]));
        if (_monitor.Items.Count > 0) _monitor.SelectedIndex = 0;
    }
    private void PopulateWindows()
    {
        // The selected handle is remembered so a refresh keeps the same window selected if it
        // still exists.
        var selected = (_window.SelectedItem as WindowCaptureTarget)?.Handle ?? IntPtr.Zero;
        _window.Items.Clear();
        foreach (var target in ScreenCaptureTargetService.GetWindows()) _window.Items.Add(target);
        if (selected != IntPtr.Zero)
        {
            for (var i = 0; i < _window.Items.Count; i++)
                if (_window.Items[i] is WindowCaptureTarget target && target.Handle == selected) { _window.SelectedIndex = i; break; }
        }
        // If the old window is gone, or nothing was selected, the first window is chosen when
        // there is one.
        if (_window.SelectedIndex < 0 && _window.Items.Count > 0) _window.SelectedIndex = 0;
    }
    private void SelectRegion()
    {
        // The dialog is hidden so it does not cover the area being dragged.
        Hide();
        try
        {
            using var selector = new RegionSelectionForm();
            if (selector.ShowDialog() == DialogResult.OK)
            {
                // The region changes only on OK; cancelling keeps the earlier selection.
                _selectedRegion = selector.SelectedScreenRectangle;
                _region.Text = $"X={_selectedRegion.X}, Y={_selectedRegion.Y}, {_selectedRegion.Width}×{_selectedRegion.Height}";
            }
        }
        finally
        {
            // Region preview is enabled only once a region exists, so the enabled states are
            // recalculated after showing.
            if (!IsDisposed) { Show(); Activate(); UpdateTargetUi(); }
        }
    }

    private void UpdateTargetUi()
    {
        var monitor = _kind.SelectedIndex == 0;
        var window = _kind.SelectedIndex == 1;
        var region = _kind.SelectedIndex == 2;
        _monitor.Enabled = _previewMonitor.Enabled = monitor;
        _window.Enabled = _previousWindow.Enabled = _nextWindow.Enabled = _pickFocusedWindow.Enabled = _refreshWindows.Enabled = _previewWindow.Enabled = window;
        _selectRegion.Enabled = region;
        // The region preview needs both a Region capture kind and a non-empty selected region.
        _previewRegion.Enabled = region && _selectedRegion.Width > 0 && _selectedRegion.Height > 0;
    }

    private void HookOwner()
    {
        // Skips work when already subscribed to the same owner, avoiding double subscription from
        // repeated Shown events.
        if (ReferenceEquals(_hookedOwner, Owner)) return;
        UnhookOwner();
        _hookedOwner = Owner;
        if (_hookedOwner is null) return;
        _hookedOwner.Activated += OwnerActivated;
        _hookedOwner.Resize += OwnerResized;
    }

    private void UnhookOwner()
    {
        if (_hookedOwner is null) return;
        _hookedOwner.Activated -= OwnerActivated;
        _hookedOwner.Resize -= OwnerResized;
        _hookedOwner = null;
    }

    private void OwnerActivated(object? sender, EventArgs e)
    {
        // While a recording runs with the dialog minimized, bringing the owner back also brings
        // the dialog back. BeginInvoke defers the restore until the owner's event has finished.
        if (_captureUiWasMinimized && _recorder?.IsRecording == true && _hookedOwner?.WindowState != FormWindowState.Minimized)
        {
            BeginInvoke(new Action(RestoreCaptureUi));
        }
    }

    private void OwnerResized(object? sender, EventArgs e)
    {
        // Same rule as OwnerActivated, so un-minimizing the owner by resize also restores the
        // dialog.
        if (_captureUiWasMinimized && _recorder?.IsRecording == true && _hookedOwner?.WindowState != FormWindowState.Minimized)
        {
            BeginInvoke(new Action(RestoreCaptureUi));
        }
    }

    private void RestoreCaptureUi()
    {
        if (IsDisposed || Disposing) return;
        // Cleared first so later owner events do not restore the dialog again.
        _captureUiWasMinimized = false;
        if (Owner is not null && !Owner.IsDisposed && Owner.WindowState == FormWindowState.Minimized)
        {
            Owner.WindowState = FormWindowState.Normal;
        }
        WindowState = FormWindowState.Normal;
        Show();
        Activate();
        BringToFront();
    }

    private void ShowRecordingTrayIcon()
    {
        // At most one tray icon exists; a second call keeps the existing one.
        if (_recordingNotifyIcon is not null) return;
        var menu = new ContextMenuStrip();
        var showItem = new ToolStripMenuItem("Show Capture Source");
        var stopItem = new ToolStripMenuItem("Stop + Add Source");
        showItem.Click += (_, _) => RestoreCaptureUi();
        // The tray menu offers the same stop-and-finalize path as the dialog's button.
        stopItem.Click += async (_, _) => await StopAsync();
        menu.Items.Add(showItem);
        menu.Items.Add(stopItem);
        _recordingNotifyIcon = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = "WELTETEC screen recording",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _recordingNotifyIcon.DoubleClick += (_, _) => RestoreCaptureUi();
    }

    private void UpdateRecordingTrayText()
    {
        // Does nothing when the minimize option was off, because no tray icon was created.
        if (_recordingNotifyIcon is null) return;
        _recordingNotifyIcon.Text = "WELTETEC recording — Ctrl+Alt+F12 to stop";
    }

    private void HideRecordingTrayIcon()
    {
        if (_recordingNotifyIcon is null) return;
        // Each step has its own try so one failure does not skip the rest; the context menu is
        // disposed along with the icon.
        try { _recordingNotifyIcon.Visible = false; } catch { }
        try { _recordingNotifyIcon.ContextMenuStrip?.Dispose(); } catch { }
        try { _recordingNotifyIcon.Dispose(); } catch { }
        _recordingNotifyIcon = null;
    }

    private sealed record MonitorItem(int Index, Screen Screen)
    {
        public Rectangle Bounds => Screen.Bounds;
        /// <summary>
        /// This text is what the monitor drop-down shows, e.g. device name, size, position and a
        /// primary marker.
        /// </summary>
        public override string ToString() => $"Monitor {Index}: {Screen.DeviceName} — {Bounds.Width}×{Bounds.Height} @ ({Bounds.X},{Bounds.Y}){(Screen.Primary ? " — Primary" : "")}";
    }
    private static void AddRow(TableLayoutPanel root, int row, string label, Control control)
    {
        // Each call adds an auto-sized row style, so rows must be added once each, in order.
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new(0, 9, 12, 8) }, 0, row);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right; root.Controls.Add(control, 1, row);
    }
    private static string SafeId(string value)
    {
        var raw = new string(value.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        while (raw.Contains("__", StringComparison.Ordinal)) raw = raw.Replace("__", "_", StringComparison.Ordinal);
        return raw.Trim('_');
    }
}
