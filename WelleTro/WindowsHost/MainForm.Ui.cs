/*
 * Builds and runs the main editor window. The constructor creates the controls, menu items,
 * settings and service objects up front, then sizes the form and calls BuildUi,
 * InitializeProjectHistoryPicker and WireEvents in that order, so layout and wiring only see
 * fields that are already assigned. It then attaches lifecycle handlers that share state through
 * instance fields. Shown handles the startup file and, only in the UI-owner instance, starts
 * bridge polling and optional auto-starts; FormClosing decides which close requests are honoured
 * and cancels running work; FormClosed tears down processes, event subscriptions and child
 * windows. WndProc and FormClosing cooperate through the _explicitUserCloseRequested flag.
 */
using System.Text.Json;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    /// <summary>
    /// startupFile is only stored here and acted on later in the Shown handler.
    /// externalToolHostMode changes shutdown behaviour: it bypasses the unexpected-close guard in
    /// FormClosing, skips stopping the bridge in FormClosed, and suppresses the parallel-instance
    /// title and log message.
    /// </summary>
    public MainForm(string? startupFile = null, bool externalToolHostMode = false)
    {
        _projectFile = new TextBox { Dock = DockStyle.Fill };
        _projectHistoryDropDown = new ProjectHistoryDropDown { AutoClose = true, Padding = Padding.Empty };
        // With DrawMode.OwnerDrawFixed the ListBox does not paint item text itself, so entries
        // appear only through a DrawItem handler. Every item gets the same 24-pixel height, and
        // IntegralHeight false keeps the 280-pixel height from being rounded to whole rows.
        _projectHistoryList = new ListBox { BorderStyle = BorderStyle.None, IntegralHeight = false, Height = 280, Font = new Font("Segoe UI", 9f), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 24 };
        // History settings are loaded once here; the picker and the history menu items created
        // below work from this in-memory copy.
        _projectHistory = ProjectHistorySettings.Load();
        _projectHistoryOriginalText = "";
        _lastHistoryRecordedProjectPath = "";
        // A read-only, non-wrapping monospaced box with both scroll bars, so long log lines keep
        // their columns and scroll sideways instead of wrapping.
        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, ReadOnly = true, Font = new Font("Consolas", 9f), WordWrap = false };
        _status = new Label { AutoSize = true, Text = "Choose or create an WELTETEC project to begin." };
        // A range of 0 to 1000 gives the bar tenth-of-a-percent steps: 37.5% progress maps to a
        // value of 375. It starts hidden and takes no space until a build shows it.
        _mainBuildProgress = new ProgressBar { Width = 170, Height = 18, Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Blocks, Visible = false, Margin = new Padding(8, 0, 6, 0) };
        _toolsStatus = new Label { AutoSize = true };
        _toolTips = new ToolTip();
        // Both grids come from the same Grid factory, so they share read-only, full-row-select
        // behaviour. The MultiSelect=false set by the factory is overridden further down.
        _sources = Grid();
        _timeline = Grid();
        _sourcesContextMenu = new ContextMenuStrip();
        _addCreateSourceMenuItem = new ToolStripMenuItem("Add / Create Source");
        _selectedSourceActionsMenuItem = new ToolStripMenuItem("Selected Source");
        _projectSourceActionsMenuItem = new ToolStripMenuItem("Project Actions");
        _addSourceUrlMenuItem = new ToolStripMenuItem("Add Source from URL…");
        _addLocalSourceMenuItem = new ToolStripMenuItem("Add Local Video / Image…");
        _replaceSelectedSourceMenuItem = new ToolStripMenuItem("Edit Source…");
        _webpageMontageMenuItem = new ToolStripMenuItem("Webpage Images / Art Montage…");
        _webpageMontageSelectedMenuItem = new ToolStripMenuItem("Build Montage from Selected Webpage URL…");
        _captureSourceMenuItem = new ToolStripMenuItem("Capture Screen / Window / Region…");
        _viewSourceInBrowserMenuItem = new ToolStripMenuItem("View Selected Source in Browser");
        _watchSourceMenuItem = new ToolStripMenuItem("Watch Downloaded Source");
        _downloadSelectedSourceMenuItem = new ToolStripMenuItem("Download Selected Full Source");
        _openSourceLocationMenuItem = new ToolStripMenuItem("Open Media File Location");
        _removeSelectedSourceKeepMenuItem = new ToolStripMenuItem("Remove from Project (Keep Media File)");
        _removeSelectedSourceDeleteMenuItem = new ToolStripMenuItem("Remove from Project + Delete Media File…");
        _downloadAllSourcesMenuItem = new ToolStripMenuItem("Download Full Sources");
        _checkSourceAvailabilityMenuItem = new ToolStripMenuItem("Check Source Availability…");
        _cancelSourceDownloadMenuItem = new ToolStripMenuItem("Cancel Source Download");
        _sourcesPreflightMenuItem = new ToolStripMenuItem("Preflight");
        _sourcesBuildPreviewMenuItem = new ToolStripMenuItem("Build Preview");
        // The timeline context menu gets parent items for preview, source, edit, audio and project
        // groups, plus leaf items for framing, source audio and background-music modes. How they
        // nest is decided outside this constructor.
        _timelineContextMenu = new ContextMenuStrip();
        _timelinePreviewActionsMenuItem = new ToolStripMenuItem("Preview / Watch");
        _timelineSourceActionsMenuItem = new ToolStripMenuItem("Source");
        _timelineEditActionsMenuItem = new ToolStripMenuItem("Edit");
        _timelineAudioActionsMenuItem = new ToolStripMenuItem("Audio");
        _timelineProjectActionsMenuItem = new ToolStripMenuItem("Project");
        _watchFullTimelineMenuItem = new ToolStripMenuItem("Watch Full Video / Follow Timeline");
        _watchLiveTimelineMenuItem = new ToolStripMenuItem("Live Cut Preview (No Render)");
        _watchTimelineSourceMenuItem = new ToolStripMenuItem("Watch Source from This Time");
        _sourceAlternativesMenuItem = new ToolStripMenuItem("Source Alternatives…");
        _changeTimelineSourceMenuItem = new ToolStripMenuItem("Change Source…");
        _openTimelineSourceLocationMenuItem = new ToolStripMenuItem("Open Source File Location");
        _editTimelineTimingMenuItem = new ToolStripMenuItem("Edit Source Time / Duration / Speed…");
        _editTimelineOverlayMenuItem = new ToolStripMenuItem("Edit Text Overlay…");
        _timelinePortraitFramingMenuItem = new ToolStripMenuItem("Portrait Framing");
        _timelinePortraitCenterMenuItem = new ToolStripMenuItem("Center (50%)");
        _timelinePortraitLeftMenuItem = new ToolStripMenuItem("Left (0%)");
        _timelinePortraitRightMenuItem = new ToolStripMenuItem("Right (100%)");
        _timelinePortraitCustomMenuItem = new ToolStripMenuItem("Custom Focus X…");
        _removeTimelineItemsMenuItem = new ToolStripMenuItem("Remove Selected Clip(s) from Timeline…");
        _timelineSourceAudioMenuItem = new ToolStripMenuItem("Source Audio");
        _timelineSourceAudioProjectMenuItem = new ToolStripMenuItem("Use Project Default");
        _timelineSourceAudioOnMenuItem = new ToolStripMenuItem("On");
        _timelineSourceAudioOffMenuItem = new ToolStripMenuItem("Off");
        _timelineMusicModeMenuItem = new ToolStripMenuItem("Background Music (BGM)");
        _timelineMusicAutoMenuItem = new ToolStripMenuItem("Auto — duck when source audio is On");
        _timelineMusicNormalMenuItem = new ToolStripMenuItem("Normal");
        _timelineMusicDuckMenuItem = new ToolStripMenuItem("Ducked");
        _timelineMusicMuteMenuItem = new ToolStripMenuItem("Muted");
        _timelineAddMusicSectionMenuItem = new ToolStripMenuItem("Add BGM Section for Selected Range…");
        _timelineManageMusicSectionsMenuItem = new ToolStripMenuItem("Manage BGM Sections…");
        _timelineProjectAudioMenuItem = new ToolStripMenuItem("Project Audio & Subtitles…");
        _timelinePreflightMenuItem = new ToolStripMenuItem("Preflight");
        _timelineBuildPreviewMenuItem = new ToolStripMenuItem("Build Preview");
        // These source-editing buttons start disabled, as do most project-dependent buttons below.
        // Buttons created without Enabled=false, such as the tool setup and integration buttons,
        // are usable before a project is open.
        _addSourceUrl = new Button { Text = "Add URL…", AutoSize = true, Enabled = false };
        _addLocalSource = new Button { Text = "Add Local Media…", AutoSize = true, Enabled = false };
        _replaceSource = new Button { Text = "Edit Selected…", AutoSize = true, Enabled = false };
        _webpageMontage = new Button { Text = "Webpage Images…", AutoSize = true, Enabled = false };
        _captureSource = new Button { Text = "Capture Source…", AutoSize = true, Enabled = false };
        _projectHistoryButton = new Button { Text = "History ▾", AutoSize = true };
        _projectHistoryMenu = new ContextMenuStrip();
        _projectHistoryShowMenuItem = new ToolStripMenuItem("Show Project History");
        _projectHistoryRemoveSelectedMenuItem = new ToolStripMenuItem("Remove Selected from History");
        _projectHistoryRemoveMissingMenuItem = new ToolStripMenuItem("Remove Missing Projects…");
        _projectHistoryClearMenuItem = new ToolStripMenuItem("Clear History…");
        _browse = new Button { Text = "Open Project…", AutoSize = true };
        _newProject = new Button { Text = "New Project…", AutoSize = true };
        _saveProjectAs = new Button { Text = "Save Project As…", AutoSize = true, Enabled = false };
        _watchFullTimeline = new Button { Text = "Watch Full Video / Follow Timeline", AutoSize = true, Enabled = false };
        _watchLiveTimeline = new Button { Text = "Live Cut Preview (No Render)", AutoSize = true, Enabled = false };
        _projectAudio = new Button { Text = "Project Audio & Subtitles…", AutoSize = true, Enabled = false };
        _editNarration = new Button { Text = "Edit Narration…", AutoSize = true, Enabled = false };
        _autoRefreshLiveTimeline = new CheckBox { Text = "Auto-refresh live preview after edits", AutoSize = true, Checked = true, Padding = new Padding(12, 5, 0, 0) };
        _rippleTimeline = new CheckBox { Text = "Ripple following items when duration changes", AutoSize = true, Checked = true, Padding = new Padding(12, 5, 0, 0) };
        _timelineSaveHint = new Label { Text = "Manual edits auto-save to the open project", AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(12, 7, 0, 0) };
        _setupTools = new Button { Text = "Setup / Update Tools", AutoSize = true };
        _downloadAuthentication = new Button { Text = "Download Authentication…", AutoSize = true };
        _checkSourceAvailability = new Button { Enabled = false, Text = "Check Availability", AutoSize = true };
        _download = new Button { Enabled = false, Text = "Download Full Sources", AutoSize = true };
        _cancelSourceDownload = new Button { Enabled = false, Text = "Cancel Download", AutoSize = true };
        _preflight = new Button { Enabled = false, Text = "Preflight", AutoSize = true };
        _presentationReview = new Button { Enabled = false, Text = "Presentation Review", AutoSize = true };
        _sceneAnalysis = new Button { Enabled = false, Text = "Create Scene Analysis…", AutoSize = true };
        _preview = new Button { Enabled = false, Text = "Build Preview", AutoSize = true };
        _portraitPreview = new Button { Enabled = false, Text = "Portrait Preview", AutoSize = true };
        _fullHd = new Button { Enabled = false, Text = "Build 1080p", AutoSize = true };
        _shortsFullHd = new Button { Enabled = false, Text = "Build Short 1080×1920", AutoSize = true };
        _createShorts = new Button { Enabled = false, Text = "Create Shorts from Project…", AutoSize = true };
        _fourK = new Button { Enabled = false, Text = "Build 4K", AutoSize = true };
        _fourKAi = new Button { Enabled = false, Text = "Build 4K — AI Upscale", AutoSize = true };
        _aiUpscaleVideos = new Button { Text = "AI Upscale Videos…", AutoSize = true };
        _revision = new Button { Enabled = false, Text = "Apply Revision…", AutoSize = true };
        _handoff = new Button { Text = "Export ChatGPT Handoff…", AutoSize = true };
        _associate = new Button { Text = "Repair / Associate File Types", AutoSize = true };
        _installExplorerAi = new Button { Text = "Install Explorer AI Upscale Menu", AutoSize = true };
        _removeExplorerAi = new Button { Text = "Remove Explorer AI Upscale Menu", AutoSize = true };
        _installExplorerNarrationNormalize = new Button { Text = "Install Explorer Narration Normalize Menu", AutoSize = true };
        _removeExplorerNarrationNormalize = new Button { Text = "Remove Explorer Narration Normalize Menu", AutoSize = true };
        _desktopShortcut = new Button { Text = "Create Desktop Shortcut", AutoSize = true };
        _chatIntegration = new Button { Text = "ChatGPT Integration…", AutoSize = true };
        _makeChatActive = new Button { Text = "Recover MCP Broker Here…", AutoSize = true };
        _chatPane = new Button { Text = "Show ChatGPT", AutoSize = true };
        _youtubePublishing = new Button { Text = "YouTube Publishing Studio…", AutoSize = true, Enabled = false };
        _thumbnailComposer = new Button { Text = "Thumbnail Composer…", AutoSize = true, Enabled = true };
        _narrationStudio = new Button { Text = "Narration Studio…", AutoSize = true };
        _subtitleJoin = new Button { Text = "Join Subtitle Files…", AutoSize = true };
        _audioMix = new Button { Text = "Audio Mixer…", AutoSize = true };
        _losslessJoin = new Button { Text = "Join Finished Videos…", AutoSize = true };
        _openFolder = new Button { Enabled = false, Text = "Open Project Folder", AutoSize = true };
        _cancel = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        _workButtons = new List<Button>();
        // Panel2Collapsed starts true, so the second pane of the split is hidden and the first
        // pane fills the window until it is expanded.
        _mainSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Panel2Collapsed = true, SplitterWidth = 6 };
        _chatView = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        _mcpBridge = new McpBridgeHost();
        _tunnelClient = new TunnelClientService();
        _integrationSettings = ChatGptIntegrationSettings.Load();
        _sourceAvailabilityCacheFingerprint = "";
        // DateTime.MinValue marks these timestamps as never having happened, and the empty
        // fingerprint means there is no cached availability result yet.
        _sourceAvailabilityCacheUtc = DateTime.MinValue;
        _tools = new ToolLocator(null);
        _hotkeySettings = HotkeySettings.Load();
        // The ordinal, case-insensitive comparer lets hotkey action names match regardless of
        // letter case, so "Preflight" and "preflight" resolve to the same menu item.
        _hotkeyActions = new Dictionary<string, ToolStripMenuItem>(StringComparer.OrdinalIgnoreCase);
        _sourcePreviewForms = new List<SourcePreviewForm>();
        // A 500 ms UI-thread timer whose ticks run PollBridgeSharedStateAsync. It is started only
        // in the Shown handler, and only when this instance is the UI owner.
        _bridgeStateTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _lastBridgeRestartAttemptUtc = DateTime.MinValue;
        _lastMcpProtocolProbeUtc = DateTime.MinValue;
        _lastTunnelAutoStartAttemptUtc = DateTime.MinValue;

        _startupFile = startupFile;
        _externalToolHostMode = externalToolHostMode;
        // Overrides the factory's MultiSelect=false so that several rows can be selected in each
        // grid. The Delete-key handler below then acts on all selected rows.
        _sources.MultiSelect = true;
        _timeline.MultiSelect = true;
        Text = "WelleTro v1.0.14";
        AppInfo.ApplyAppIcon(this);
        Width = 1220;
        Height = 820;
        MinimumSize = new Size(960, 650);
        StartPosition = FormStartPosition.CenterScreen;
        AllowDrop = true;
        // KeyPreview lets the form's KeyDown handler see keys before the focused grid does, which
        // is what allows Delete to be intercepted there.
        KeyPreview = true;
        // The order matters: BuildUi runs before WireEvents, and both run after every field above
        // has been assigned, so neither meets an unassigned control.
        BuildUi();
        InitializeProjectHistoryPicker();
        WireEvents();

        // Each time the window is activated, a stuck busy cursor is cleared and tool status is
        // re-read, so changes made outside the app are picked up on return.
        Activated += (_, _) =>
        {
            ResetTransientBusyCursor();
            RefreshToolStatus();
        };
        _timeline.MouseEnter += (_, _) => ResetTransientBusyCursor();
        _timeline.CellMouseEnter += (_, _) => ResetTransientBusyCursor();
        KeyDown += (_, e) =>
        {
            // Delete on the sources grid acts only when the grid holds focus, rows are selected,
            // _cts is null and no source download is running. Handled and SuppressKeyPress stop
            // the key from reaching the grid, and the early return keeps the timeline branch from
            // also running.
            if (e.KeyCode == Keys.Delete && _sources.ContainsFocus && _sources.SelectedRows.Count > 0 && _cts == null && !_sourceDownloadActive)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                PromptRemoveSelectedSourcesFromKeyboard();
                return;
            }
            // Timeline removal checks _cts but not _sourceDownloadActive, so timeline items can
            // still be deleted while a source download is in progress.
            if (e.KeyCode == Keys.Delete && _timeline.ContainsFocus && _timeline.SelectedRows.Count > 0 && _cts == null)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                RemoveSelectedTimelineItems();
            }
        };

        RefreshToolStatus();
        // These are static events. The matching unsubscriptions in FormClosed matter, because
        // otherwise the static event would keep this form reachable after it closes.
        McpBridgeRuntime.LogEmitted += OnBridgeLog;
        McpBridgeRuntime.CurrentProjectChanged += OnBridgeProjectChanged;
        _bridgeStateTimer.Tick += async (_, _) => await PollBridgeSharedStateAsync();

        Shown += async (_, _) =>
        {
            // The startup file is handled in Shown rather than in the constructor, so the window
            // already exists when the file is opened.
            HandleStartupFile();
            if (BridgeInstanceCoordinator.IsUiOwner)
            {
                // Captures the current shared content version as a baseline before the polling
                // timer starts. A failed read is swallowed, leaving the field at its previous
                // value, and startup continues.
                try
                {
                    _lastBridgeProjectContentVersion = BridgeSharedState.Read().ProjectContentVersion;
                }
                catch
                {
                }
                _bridgeStateTimer.Start();
                if (_integrationSettings.AutoStartBridge)
                {
                    // A bridge start failure is only logged, so the window still opens. Passing
                    // default supplies a token that never cancels.
                    try
                    {
                        await _mcpBridge.StartAsync(_integrationSettings.BridgePort, default);
                    }
                    catch (Exception ex)
                    {
                        Log("ChatGPT bridge could not auto-start: " + ex.Message);
                    }
                }
                if (_integrationSettings.AutoStartTunnel)
                    TryAutoStartTunnelAsync();
            }
            else if (!_externalToolHostMode)
            {
                Text = "WelleTro v1.0.14 — Parallel / MCP Routable";
                Log("Parallel WELTETEC instance detected. This window is independently MCP-routable by stable instance ID while another window hosts the shared broker/tunnel lifecycle. Editing, downloads and renders remain isolated to this window's project.");
            }
            // The incomplete AI upscale prompt runs only in the owner instance, after the bridge
            // and tunnel auto-starts have been attempted.
            if (BridgeInstanceCoordinator.IsUiOwner)
                await PromptForIncompleteAiUpscaleAsync();
        };

        FormClosing += (sender, e) =>
        {
            // The close reason and all guard flags are logged before any decision, so every close
            // attempt leaves a record whether or not it is allowed.
            CrashLogService.WriteMessage("UI FormClosing", $"CloseReason={e.CloseReason}; explicitUserClose={_explicitUserCloseRequested}; allowProgrammatic={_allowProgrammaticClose}; version=1.0.14; pid={Environment.ProcessId}");
            _sourceMetadataCts?.Cancel();
            // A UserClosing request is honoured only in tool-host mode, after WndProc has set the
            // explicit flag, or once a programmatic close is allowed. Otherwise the close is
            // cancelled and the window is shown, restored from minimised, brought to front and
            // activated, so the editor stays open and visible.
            if (!_externalToolHostMode && e.CloseReason == CloseReason.UserClosing && !_explicitUserCloseRequested && !_allowProgrammaticClose)
            {
                e.Cancel = true;
                CrashLogService.WriteMessage("Prevented unexpected UI close", "A programmatic/browser-originated UserClosing request was ignored. The editor remains open.");
                Log("Prevented an unexpected request to close Video Studio. If this followed an embedded ChatGPT action, the browser pane was not allowed to close the editor.");
                if (!Visible)
                    Show();
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                BringToFront();
                Activate();
                return;
            }
            // While an AI 4K build runs, a user close asks for confirmation with No as the default
            // button. Any answer other than Yes cancels the close.
            if (_projectAiBuildActive && e.CloseReason == CloseReason.UserClosing && MessageBox.Show(
                    this,
                    "An AI 4K build is still running. Close WELTETEC and pause the build?\n\nCompleted Timeline segments are kept in the project cache. When WELTETEC opens again it will offer Continue or Restart.",
                    "WelleTro",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Setting this flag first lets any further close request pass the guard above. Each
            // cancellation and the process kill are wrapped separately, so one failing step does
            // not skip the rest.
            _allowProgrammaticClose = true;
            try { _cts?.Cancel(); } catch { }
            try { _sourceDownloadCts?.Cancel(); } catch { }
            try { ProcessRunner.KillAllActiveProcessTrees(); } catch { }
            if (_projectAiBuildActive)
                Log("AI 4K close requested: stopping the active AI/FFmpeg process tree. Completed Timeline segment caches are preserved for Resume.");
            if (BridgeInstanceCoordinator.IsUiOwner)
            {
                // The tunnel is stopped on a thread-pool thread, so FormClosing does not block the
                // UI thread. This runs only in the owner instance, which is the one that starts
                // the tunnel.
                _ = Task.Run(() =>
                {
                    try { _tunnelClient.Stop(null); } catch { }
                });
            }
        };

        FormClosed += (_, _) =>
        {
            // FormClosed runs only after a close was accepted, so the cleanup here is final. The
            // process-tree kill is repeated and the poll timer is stopped before the static events
            // are detached.
            try { ProcessRunner.KillAllActiveProcessTrees(); } catch { }
            _bridgeStateTimer.Stop();
            McpBridgeRuntime.LogEmitted -= OnBridgeLog;
            McpBridgeRuntime.CurrentProjectChanged -= OnBridgeProjectChanged;
            _tunnelClient.Dispose();
            if (!_externalToolHostMode)
            {
                // Stopping the bridge blocks the UI thread until StopAsync completes. Tool-host
                // mode skips this step entirely.
                try { _mcpBridge.StopAsync(default).GetAwaiter().GetResult(); } catch { }
            }
            try { _chatGptIntegrationForm?.Close(); } catch { }
            try { _publishingForm?.Close(); } catch { }
            try { _thumbnailComposerForm?.Close(); } catch { }
            try { _timelineReviewForm?.Close(); } catch { }
            try { _liveTimelinePreviewForm?.Close(); } catch { }
            // Iterates over an array snapshot, so the preview-form list can change while forms are
            // closing without breaking the enumeration. Each Close is wrapped separately, so one
            // failure does not leave the other forms open.
            foreach (var previewForm in _sourcePreviewForms.ToArray())
            {
                try { previewForm.Close(); } catch { }
            }
            try { _chatView.Dispose(); } catch { }
            try { _toolTips.Dispose(); } catch { }
        };
    }

    /// <summary>
    /// For WM_SYSCOMMAND, the low four bits of WParam are used internally by the system, so they
    /// are masked off before comparing with the command value. A match sets
    /// _explicitUserCloseRequested, which the FormClosing guard requires before honouring a
    /// UserClosing request. The message is always passed on to the base class.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmSysCommand && (m.WParam.ToInt64() & 0xFFF0) == 0xF060)
            _explicitUserCloseRequested = true;
        base.WndProc(ref m);
    }

    /// <summary>
    /// Factory for read-only data grids with no user add or delete rows, no row headers, full-row
    /// selection and fill-sized columns. Single selection is the default here; the constructor
    /// widens it for the two grids it creates.
    /// </summary>
    private static DataGridView Grid()=>new DataGridView{Dock=DockStyle.Fill,
        ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,
        AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
}
