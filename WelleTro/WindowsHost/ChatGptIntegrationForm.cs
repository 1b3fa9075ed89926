/*
 * Hosts a WinForms settings window where the user configures, starts, stops and checks a local MCP
 * bridge and a supervised tunnel client, and persists those choices to ChatGptIntegrationSettings.
 * Button handlers save the form values first. They then run bridge or tunnel work on the thread
 * pool through EnsureBridgeAvailableAsync and RunTunnelOperationAsync, which allows one tunnel
 * operation at a time through a shared cancellation source. Two UI timers drive the form: one
 * polls bridge, protocol and tunnel state every 500 ms through RefreshStatusAsync, and the other
 * drains a concurrent log queue every 150 ms so any thread may call IntegrationLog. Closing stops
 * both timers and sets a lifetime flag that turns later logging and refreshes into no-ops, except
 * that a close during tunnel start is deferred until the start finishes.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Text.Json;
namespace WelleTro;

/// <summary>
/// Professional native front door for the MCP-based ChatGPT integration. Product mechanism:
/// 1. local Video Studio MCP bridge; 2. OpenAI Secure MCP Tunnel supervised in the UI process;
/// 3. ChatGPT Developer mode/custom MCP app inside ChatGPT.
/// </summary>
public sealed class ChatGptIntegrationForm : ProfessionalForm
{
    /// <summary>
    /// Link targets used only by LinkButton in BuildUi; each is handed to the shell by OpenUrl when
    /// its button is clicked.
    /// </summary>
    private const string DeveloperModeDocs = "https://developers.openai.com/api/docs/guides/developer-mode";
    private const string TunnelDocs = "https://developers.openai.com/api/docs/guides/secure-mcp-tunnels";
    private const string TunnelSettings = "https://platform.openai.com/settings/organization/tunnels";
    private const string ChatGptPlugins = "https://chatgpt.com/plugins";
    private const string TunnelReleases = "https://github.com/openai/tunnel-client/releases/latest";
    /// <summary>
    /// The form drives these services but does not dispose them; the Shown handler allows for
    /// _tunnel already running when the window opens.
    /// </summary>
    private readonly McpBridgeHost _bridge;
    private readonly TunnelClientService _tunnel;
    private readonly ChatGptIntegrationSettings _settings;
    /// <summary>
    /// Receives each flushed batch of integration lines as one newline-joined string, before the
    /// same lines are appended to the on-form log box.
    /// </summary>
    private readonly Action<string> _log;
    private readonly NumericUpDown _port;
    private readonly CheckBox _autoBridge;
    private readonly TextBox _mcpUrl;
    private readonly Label _bridgeStatus;
    private readonly Label _mcpProtocolStatus;
    private readonly TextBox _tunnelExe;
    private readonly TextBox _tunnelId;
    private readonly TextBox _profile;
    private readonly TextBox _apiKey;
    private readonly CheckBox _rememberApiKey;
    private readonly CheckBox _autoTunnel;
    private readonly CheckBox _showMcpActivity;
    private readonly Label _tunnelStatus;
    private readonly Label _boundProjectStatus;
    private readonly TextBox _integrationLog;
    private readonly Button _doctorButton;
    private readonly Button _startTunnelButton;
    private readonly Button _stopTunnelButton;
    /// <summary>
    /// _statusTimer ticks every 500 ms to run RefreshStatusAsync, and _logFlushTimer ticks every
    /// 150 ms to drain _pendingLogLines; both tick on the UI thread and are stopped in
    /// OnFormClosing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statusTimer;
    private readonly System.Windows.Forms.Timer _logFlushTimer;
    /// <summary>
    /// Buffer between IntegrationLog, which may run on thread-pool threads, and
    /// FlushIntegrationLogs, which touches controls on the UI thread; it is capped at 2000 entries,
    /// with the oldest dropped first.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingLogLines = new();
    /// <summary>
    /// Non-null while a CHECKING or STARTING operation runs. RunTunnelOperationAsync uses it as a
    /// one-at-a-time lock, and StopTunnelAsync and OnFormClosing cancel through it.
    /// </summary>
    private CancellationTokenSource? _tunnelOperationCts;
    /// <summary>
    /// Status word shown in the tunnel label while work is pending: CHECKING, STARTING or STOPPING,
    /// or null when idle. UpdateTunnelButtons and OnFormClosing branch on these exact strings.
    /// </summary>
    private string? _tunnelOperation;
    /// <summary>
    /// Prevents overlapping runs of RefreshStatusAsync, because one refresh can wait up to 900 ms
    /// for healthz plus 3 s for a protocol probe, far longer than the 500 ms timer interval.
    /// </summary>
    private bool _statusRefreshInFlight;
    /// <summary>
    /// MinValue makes the first refresh that finds the bridge reachable probe at once; after that,
    /// probes are spaced more than 3 s apart. StopBridgeAsync resets it to force a fresh probe.
    /// </summary>
    private DateTime _lastMcpProtocolStatusProbeUtc = DateTime.MinValue;
    /// <summary>
    /// Last protocol probe result, or null when unknown. Null renders as a gray "checking" line and
    /// is set when the bridge is unreachable or has just been stopped.
    /// </summary>
    private McpProtocolProbeResult? _lastMcpProtocolStatusProbe;
    /// <summary>
    /// Mirrors the shared manual-stop flag. RefreshStatusAsync overwrites it from BridgeSharedState
    /// on each pass, so after the next refresh the shared state decides what is shown.
    /// </summary>
    private volatile bool _manualBridgeStopRequested;
    /// <summary>
    /// Set in OnFormClosing; after that, IntegrationLog drops lines and every refresh, flush or
    /// button update returns early. It is volatile because background continuations read it.
    /// </summary>
    private volatile bool _formLifetimeEnded;
    /// <summary>
    /// One client shared by all healthz polls. Its infinite timeout means each request is bounded
    /// only by the cancellation token its caller passes.
    /// </summary>
    private static readonly HttpClient StatusHttpClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Set when the user closes the window during STARTING; the finally block of
    /// RunTunnelOperationAsync then closes the hidden form once the start ends.
    /// </summary>
    private bool _closeAfterTunnelStart;

    /// <summary>
    /// Creates all controls before BuildUi places them and LoadValues fills them, so both can use
    /// the readonly fields. The final synchronous RefreshStatus fills the labels from cached state
    /// so they are not blank before the first timer tick.
    /// </summary>
    public ChatGptIntegrationForm(
        McpBridgeHost bridge,
        TunnelClientService tunnel,
        ChatGptIntegrationSettings settings,
        Action<string> log)
    {
        // The range excludes ports below 1024. LoadValues clamps the stored port into this range
        // because assigning an out-of-range Value to a NumericUpDown throws.
        _port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Width = 100 };
        _autoBridge = new CheckBox { Text = "Start local MCP bridge automatically with Video Studio", AutoSize = true };
        _mcpUrl = new TextBox { ReadOnly = true, Width = 410 };
        _bridgeStatus = new Label { AutoSize = true };
        _mcpProtocolStatus = new Label { AutoSize = true, MaximumSize = new Size(700, 0) };
        _tunnelExe = new TextBox { Width = 360 };
        _tunnelId = new TextBox { Width = 360 };
        _profile = new TextBox { Width = 220 };
        // Masked entry. Its text is read on the UI thread and copied into a local before any
        // tunnel work moves to the thread pool.
        _apiKey = new TextBox
        {
            Width = 360,
            UseSystemPasswordChar = true,
            PlaceholderText = "Paste runtime key, or use CONTROL_PLANE_API_KEY"
        };
        _rememberApiKey = new CheckBox
        {
            Text = "Remember runtime key securely for this Windows account (DPAPI)",
            AutoSize = true
        };
        _autoTunnel = new CheckBox { Text = "Start Secure MCP Tunnel automatically with Video Studio", AutoSize = true };
        _showMcpActivity = new CheckBox { Text = "Show meaningful ChatGPT / MCP activity in Diagnostics & activity", AutoSize = true };
        _tunnelStatus = new Label { AutoSize = true };
        _boundProjectStatus = new Label { AutoSize = true, MaximumSize = new Size(700, 0) };
        _integrationLog = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 150,
            Dock = DockStyle.Fill,
            Font = new Font("Consolas", 8.5f)
        };
        _doctorButton = new Button { Text = "Set Up / Check Tunnel", AutoSize = true };
        _startTunnelButton = new Button { Text = "Start Tunnel", AutoSize = true };
        _stopTunnelButton = new Button { Text = "Stop Tunnel", AutoSize = true };
        _statusTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _logFlushTimer = new System.Windows.Forms.Timer { Interval = 150 };
        _bridge = bridge;
        _tunnel = tunnel;
        _settings = settings;
        _log = log;
        Text = "ChatGPT / MCP Integration - WelleTro";
        AppInfo.ApplyAppIcon(this);
        Width = 760;
        Height = 720;
        MinimumSize = new Size(720, 620);
        StartPosition = FormStartPosition.CenterParent;
        BuildUi();
        LoadValues();
        // The tick handlers are async lambdas that can start while an earlier refresh is still
        // awaiting; the in-flight guard in RefreshStatusAsync absorbs the overlap.
        _statusTimer.Tick += async (_, __) => await RefreshStatusAsync();
        _logFlushTimer.Tick += (_, __) => FlushIntegrationLogs();
        _statusTimer.Start();
        _logFlushTimer.Start();
        // On first display, a full live refresh runs at once, and if the tunnel service already
        // reports running, a reattach note is logged.
        Shown += async (_, __) =>
        {
            await RefreshStatusAsync();
            if (_tunnel.IsRunning)
            {
                IntegrationLog("Reattached to the running Secure MCP Tunnel owned by this WELTETEC window.");
            }
        };
        RefreshStatus();
    }

    private void BuildUi()
    {
        // Single-column, auto-scrolling layout; each section is appended top to bottom in the
        // order written below.
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(12),
            ColumnCount = 1
        };
        Controls.Add(root);
        FlowLayoutPanel helpRow = Row();
        // Right-to-left flow places the Help button at the right edge of the full-width row.
        helpRow.FlowDirection = FlowDirection.RightToLeft;
        Button helpButton = new() { Text = "Help…", AutoSize = true };
        helpButton.Click += (_, __) => HelpDocumentService.OpenChatGptIntegrationHelp(this);
        helpRow.Controls.Add(helpButton);
        root.Controls.Add(helpRow);
        // Picks a banner by process role: a non-owning UI process gets the routable-window text,
        // the owning UI process gets the broker-host text, and a non-UI process gets neither.
        if (BridgeInstanceCoordinator.IsUiProcess && !BridgeInstanceCoordinator.IsUiOwner)
        {
            root.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                ForeColor = Color.DarkGreen,
                Text = "MCP-routable WELTETEC window: this project can be controlled concurrently through the shared MCP broker even though another window hosts the broker/tunnel lifecycle. Project routing never requires moving that broker. Use ChatGPT → Recover MCP Broker Here only if the current broker host has actually died."
            });
        }
        else if (BridgeInstanceCoordinator.IsUiProcess && BridgeInstanceCoordinator.IsUiOwner)
        {
            root.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(700, 0),
                ForeColor = Color.DarkGreen,
                Text = "MCP broker host: this window currently keeps the one shared MCP bridge/tunnel alive. Other live WELTETEC windows remain independently routable by stable instance ID and conversation-held routing leases."
            });
        }
        (string boundProject, _) = BridgeInstanceCoordinator.GetLocalInstanceProjectBinding();
        // Initial text from the coordinator's binding, shown as a file name only, e.g.
        // "show.ftproject" from a full path. The constructor's final RefreshStatus normally
        // replaces it with the runtime's current project before the window is shown.
        _boundProjectStatus.ForeColor = Color.DarkGreen;
        _boundProjectStatus.Text = "This window's MCP-routable project: " +
                                   (string.IsNullOrWhiteSpace(boundProject) ? "(no project loaded)" : Path.GetFileName(boundProject));
        root.Controls.Add(_boundProjectStatus);
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            ForeColor = Color.DarkGreen,
            Text = "One built-in MCP broker/tunnel serves every WELTETEC ChatGPT conversation. " +
                   "WELTETEC does not need or start a separate cmd.exe, Git-polling relay, or weltetec-relay branch per chat. " +
                   "If an older session left one of those external helpers open, it is obsolete once the built-in MCP endpoint/tunnel below is READY and can be closed."
        });

        root.Controls.Add(Heading("1. Local Video Studio MCP bridge"));
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "This is the real integration layer. It exposes only the current Video Studio project/workspace on localhost. ChatGPT can read project recipes and scene-analysis contact sheets, write .ftproject/.ftrevision files (with legacy formats still accepted), and start local downloads/renders through MCP."
        });
        FlowLayoutPanel bridgePort = Row();
        bridgePort.Controls.Add(new Label { Text = "Port:", AutoSize = true, Padding = new Padding(0, 7, 6, 0) });
        bridgePort.Controls.Add(_port);
        bridgePort.Controls.Add(new Label { Text = "MCP URL:", AutoSize = true, Padding = new Padding(12, 7, 6, 0) });
        bridgePort.Controls.Add(_mcpUrl);
        root.Controls.Add(bridgePort);
        root.Controls.Add(_autoBridge);
        root.Controls.Add(_showMcpActivity);
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "Diagnostics mirroring is intentionally selective: project/timeline/narration writes, MCP jobs, created outputs/backups and MCP warnings/errors appear under a ChatGPT / MCP activity group and in the Files filter when they contain paths. Read-only calls such as get_status/get_timeline and raw tunnel/protocol chatter stay hidden. Turn this option off for the previous minimum-overhead behaviour."
        });
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "The local bridge uses standard MCP. This setup is ChatGPT-specific because WELTETEC manages OpenAI Secure MCP Tunnel and opens ChatGPT in your normal browser; the primary Avalonia editor does not embed ChatGPT."
        });
        FlowLayoutPanel buttons = Row();
        // True outside a UI process or in the owning UI process. In a non-owning window both
        // bridge buttons stay disabled for the dialog's lifetime, since nothing re-evaluates them.
        bool coordinatedUiProcess = !BridgeInstanceCoordinator.IsUiProcess || BridgeInstanceCoordinator.IsUiOwner;
        Button startBridge = new() { Text = "Start Bridge", AutoSize = true, Enabled = coordinatedUiProcess };
        Button stopBridge = new() { Text = "Stop Bridge", AutoSize = true, Enabled = coordinatedUiProcess };
        Button healthz = new() { Text = "Open /healthz", AutoSize = true };
        Button checkProtocol = new() { Text = "Check MCP Protocol", AutoSize = true };
        startBridge.Click += async (_, __) => await StartBridgeAsync();
        stopBridge.Click += async (_, __) => await StopBridgeAsync();
        // The port is read at click time, so the page uses the spinner's current value even if it
        // has not been saved.
        healthz.Click += (_, __) => OpenUrl($"http://127.0.0.1:{(int)_port.Value}/healthz");
        checkProtocol.Click += async (_, __) => await CheckMcpProtocolAsync();
        buttons.Controls.Add(startBridge);
        buttons.Controls.Add(stopBridge);
        buttons.Controls.Add(healthz);
        buttons.Controls.Add(checkProtocol);
        buttons.Controls.Add(_bridgeStatus);
        root.Controls.Add(buttons);
        // Placeholder shown until the first refresh that finds the bridge reachable probes the
        // endpoint.
        _mcpProtocolStatus.Text = "MCP endpoint: checking real protocol round-trip…";
        root.Controls.Add(_mcpProtocolStatus);

        root.Controls.Add(Heading("2. Connect that private bridge to ChatGPT"));
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "ChatGPT runs remotely, so localhost cannot be reached directly. The recommended private connection is OpenAI Secure MCP Tunnel. It keeps Video Studio private and uses an outbound connection. You create the tunnel once in OpenAI Platform, then run tunnel-client beside Video Studio. The runtime key below is passed only to the isolated tunnel supervisor/tunnel-client process. You can optionally remember it using Windows DPAPI so you do not have to paste it again after every restart."
        });
        FlowLayoutPanel links = Row();
        links.Controls.Add(LinkButton("Developer mode guide", DeveloperModeDocs));
        links.Controls.Add(LinkButton("Tunnel settings", TunnelSettings));
        links.Controls.Add(LinkButton("Tunnel docs", TunnelDocs));
        links.Controls.Add(LinkButton("Download tunnel-client", TunnelReleases));
        links.Controls.Add(LinkButton("ChatGPT Apps / Plugins", ChatGptPlugins));
        root.Controls.Add(links);
        FlowLayoutPanel tunnelExeRow = Row();
        tunnelExeRow.Controls.Add(new Label { Text = "tunnel-client.exe:", Width = 125, Padding = new Padding(0, 7, 0, 0) });
        tunnelExeRow.Controls.Add(_tunnelExe);
        Button browseExe = new() { Text = "Browse…", AutoSize = true };
        Button downloadExe = new() { Text = "Download / Update", AutoSize = true };
        browseExe.Click += (_, __) => BrowseTunnelClient();
        downloadExe.Click += async (_, __) => await DownloadTunnelClientAsync();
        tunnelExeRow.Controls.Add(browseExe);
        tunnelExeRow.Controls.Add(downloadExe);
        root.Controls.Add(tunnelExeRow);
        root.Controls.Add(LabeledRow("Tunnel ID:", _tunnelId));
        root.Controls.Add(LabeledRow("Profile:", _profile));
        root.Controls.Add(LabeledRow("Runtime API key:", _apiKey));
        root.Controls.Add(_rememberApiKey);
        root.Controls.Add(_autoTunnel);
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "Automatic tunnel startup is optional. When enabled, the one WELTETEC broker-host window checks for the existing shared tunnel at startup and starts it only when needed. Other project windows route through that same broker; they do not start their own relay/tunnel. The broker also starts the local bridge if required. For unattended startup, either remember the runtime key securely above or provide CONTROL_PLANE_API_KEY in Windows."
        });
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "When enabled, Video Studio stores only a Windows-DPAPI-encrypted blob under your LocalAppData profile. The plaintext key is not written to settings/source files and can only be decrypted by this Windows user profile."
        });
        FlowLayoutPanel tunnelButtons = Row();
        // Same role test as the bridge buttons, but UpdateTunnelButtons recomputes it on every
        // refresh, so these buttons follow later state.
        var tunnelControlsEnabled = !BridgeInstanceCoordinator.IsUiProcess || BridgeInstanceCoordinator.IsUiOwner;
        _doctorButton.Enabled = tunnelControlsEnabled;
        _startTunnelButton.Enabled = tunnelControlsEnabled;
        _stopTunnelButton.Enabled = tunnelControlsEnabled;
        _doctorButton.Click += async (_, __) => await DoctorAsync();
        _startTunnelButton.Click += async (_, __) => await StartTunnelAsync();
        _stopTunnelButton.Click += async (_, __) => await StopTunnelAsync();
        tunnelButtons.Controls.Add(_doctorButton);
        tunnelButtons.Controls.Add(_startTunnelButton);
        tunnelButtons.Controls.Add(_stopTunnelButton);
        tunnelButtons.Controls.Add(_tunnelStatus);
        root.Controls.Add(tunnelButtons);
        root.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(700, 0),
            Text = "After the tunnel is healthy: enable ChatGPT Developer mode, open the ChatGPT Apps / Plugins area, create a custom/developer-mode app, choose Tunnel, and select/paste this tunnel_id. OpenAI may rename or move these controls; use the linked Developer mode guide if the current UI differs."
        });

        root.Controls.Add(Heading("Integration log"));
        root.Controls.Add(_integrationLog);
        FlowLayoutPanel footer = Row();
        Button save = new() { Text = "Save Settings", AutoSize = true };
        Button close = new() { Text = "Close", AutoSize = true };
        // Save writes the settings and secret store, then refreshes from cached state without any
        // network probe.
        save.Click += (_, __) =>
        {
            SaveValues();
            RefreshStatus();
        };
        close.Click += (_, __) => Close();
        Button helpFooter = new() { Text = "Help…", AutoSize = true };
        helpFooter.Click += (_, __) => HelpDocumentService.OpenChatGptIntegrationHelp(this);
        footer.Controls.Add(save);
        footer.Controls.Add(helpFooter);
        footer.Controls.Add(close);
        root.Controls.Add(footer);
    }

    private void LoadValues()
    {
        // Example: a stored port of 80 becomes 1024, and 70000 becomes 65535. The clamped value is
        // written back only when SaveValues runs.
        _port.Value = Math.Clamp(_settings.BridgePort, 1024, 65535);
        _autoBridge.Checked = _settings.AutoStartBridge;
        _tunnelExe.Text = _settings.TunnelClientPath ?? "";
        _tunnelId.Text = _settings.TunnelId ?? "";
        // A blank profile falls back to the same default that SaveValues writes, so loading and
        // saving agree.
        _profile.Text = string.IsNullOrWhiteSpace(_settings.TunnelProfile) ? "welletro" : _settings.TunnelProfile;
        _rememberApiKey.Checked = _settings.RememberRuntimeApiKey;
        _autoTunnel.Checked = _settings.AutoStartTunnel;
        _showMcpActivity.Checked = _settings.ShowMcpActivityInDiagnostics;
        // The stored key is loaded only when remembering is enabled. A blank or missing stored
        // value leaves the box empty so the placeholder shows.
        if (_rememberApiKey.Checked)
        {
            string? remembered = WindowsSecretStore.Load("openai-tunnel-runtime-key");
            if (!string.IsNullOrWhiteSpace(remembered))
            {
                _apiKey.Text = remembered;
            }
        }
        // The handler is attached after the initial Value assignment above, so the URL is set
        // explicitly on the next line instead of through the event.
        _port.ValueChanged += (_, __) => _mcpUrl.Text = $"http://127.0.0.1:{(int)_port.Value}/mcp";
        _mcpUrl.Text = $"http://127.0.0.1:{(int)_port.Value}/mcp";
    }

    private void SaveValues()
    {
        _settings.BridgePort = (int)_port.Value;
        _settings.AutoStartBridge = _autoBridge.Checked;
        // Blank text is saved as null and other text is trimmed, e.g. " abc " becomes "abc";
        // TunnelId follows the same rule.
        _settings.TunnelClientPath = string.IsNullOrWhiteSpace(_tunnelExe.Text) ? null : _tunnelExe.Text.Trim();
        _settings.TunnelId = string.IsNullOrWhiteSpace(_tunnelId.Text) ? null : _tunnelId.Text.Trim();
        _settings.TunnelProfile = string.IsNullOrWhiteSpace(_profile.Text)
            ? "welletro"
            : _profile.Text.Trim();
        _settings.RememberRuntimeApiKey = _rememberApiKey.Checked;
        _settings.AutoStartTunnel = _autoTunnel.Checked;
        _settings.ShowMcpActivityInDiagnostics = _showMcpActivity.Checked;
        // With remembering on, a blank key box leaves any previously stored key untouched, and
        // only a non-blank trimmed key overwrites it. Turning remembering off deletes the stored
        // key.
        if (_settings.RememberRuntimeApiKey)
        {
            if (!string.IsNullOrWhiteSpace(_apiKey.Text))
            {
                WindowsSecretStore.Save("openai-tunnel-runtime-key", _apiKey.Text.Trim());
            }
        }
        else
        {
            WindowsSecretStore.Delete("openai-tunnel-runtime-key");
        }
        // Settings are persisted after the secret-store update. The download, bridge-start, check
        // and tunnel-start paths call SaveValues first, so the services read the form's current
        // values from _settings.
        _settings.Save();
        // One log line built from three independent on/off choices, giving eight possible
        // wordings.
        IntegrationLog((_settings.RememberRuntimeApiKey
            ? "Settings saved. Runtime API key is stored only as a Windows-DPAPI-encrypted local secret."
            : "Settings saved. Runtime API key is not stored by Video Studio.") +
            (_settings.AutoStartTunnel
            ? " Secure MCP Tunnel auto-start is enabled."
            : " Secure MCP Tunnel auto-start is disabled.") +
            (_settings.ShowMcpActivityInDiagnostics
            ? " ChatGPT/MCP Diagnostics activity is enabled."
            : " ChatGPT/MCP Diagnostics activity is disabled for minimum overhead."));
    }

    private async Task DownloadTunnelClientAsync()
    {
        try
        {
            // The default token means the download cannot be cancelled from this form. The
            // continuation resumes on the UI thread, which allows the text box to be written.
            string path = await _tunnel.DownloadLatestAsync(IntegrationLog, default);
            _tunnelExe.Text = path;
            // Saving persists the new path together with every other current form value.
            SaveValues();
            IntegrationLog("Latest official OpenAI tunnel-client is ready.");
        }
        catch (Exception ex)
        {
            IntegrationLog("ERROR: " + ex.Message);
            // Failures are logged and also shown in a modal dialog that includes guidance on
            // downloading the client manually.
            MessageBox.Show(this, ex.Message + "\n\nYou can still use the Tunnel settings / Open releases buttons and choose the Windows amd64 archive manually. If you do, Browse to tunnel-client.exe afterwards.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task StartBridgeAsync()
    {
        try
        {
            // Saves first because EnsureBridgeAvailableAsync reads the port from _settings, not
            // from the spinner.
            SaveValues();
            // Probing and restarting run on the thread pool so the UI stays responsive; exceptions
            // come back through the await into the catch below.
            await Task.Run(() => EnsureBridgeAvailableAsync(CancellationToken.None));
            // Clears the shared manual-stop flag after the bridge is up. A false result is an
            // error only in a UI process; elsewhere it is ignored and the local flag is still
            // cleared.
            if (!await Task.Run(() => BridgeSharedState.SetBridgeManualStopRequested(
                    BridgeInstanceCoordinator.PrimaryUiProcessId,
                    BridgeInstanceCoordinator.InstanceId,
                    false)) && BridgeInstanceCoordinator.IsUiProcess)
            {
                throw new InvalidOperationException("This Integration Settings window is no longer attached to the ChatGPT-active WELTETEC owner.");
            }
            _manualBridgeStopRequested = false;
            IntegrationLog("Local bridge is protocol-ready at " + _settings.McpUrl);
        }
        catch (Exception ex)
        {
            IntegrationLog("ERROR: " + ex.Message);
            MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after both success and failure, so the labels reflect the outcome.
            await RefreshStatusAsync();
        }
    }

    private async Task StopBridgeAsync()
    {
        try
        {
            // Records the manual stop in shared state before stopping, so refreshes that read
            // shared state see it. The same UI-process rule applies as in StartBridgeAsync.
            if (!await Task.Run(() => BridgeSharedState.SetBridgeManualStopRequested(
                    BridgeInstanceCoordinator.PrimaryUiProcessId,
                    BridgeInstanceCoordinator.InstanceId,
                    true)) && BridgeInstanceCoordinator.IsUiProcess)
            {
                throw new InvalidOperationException("This Integration Settings window is no longer attached to the ChatGPT-active WELTETEC owner.");
            }
            _manualBridgeStopRequested = true;
            using CancellationTokenSource stopCts = new(TimeSpan.FromSeconds(5));
            // The stop is bounded to 5 s; when the token fires, the OperationCanceledException is
            // reported as a timeout instead of an error dialog.
            await Task.Run(() => _bridge.StopOwnedBridgeAsync(stopCts.Token), stopCts.Token);
            // Dropping the cached probe keeps the status from showing a stale READY after the
            // bridge is gone.
            _lastMcpProtocolStatusProbe = null;
            _lastMcpProtocolStatusProbeUtc = DateTime.MinValue;
            IntegrationLog("Local MCP bridge stopped by user. Automatic bridge/tunnel recovery is paused until Start Bridge or the next WELTETEC session.");
        }
        catch (OperationCanceledException)
        {
            IntegrationLog("Local MCP bridge stop timed out.");
        }
        catch (Exception ex)
        {
            IntegrationLog("ERROR stopping local bridge: " + ex.Message);
            MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            await RefreshStatusAsync();
        }
    }

    private async Task CheckMcpProtocolAsync()
    {
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(4));
            // Probes the spinner's port, which may differ from the saved port, with a 4 s limit.
            // Because of ConfigureAwait(false), the rest of the method may run off the UI thread.
            McpProtocolProbeResult result = await McpBridgeHost.ProbeProtocolAsync((int)_port.Value, cts.Token)
                .ConfigureAwait(false);
            // Caching the result with its time makes the periodic refresh skip its own probe for
            // the next 3 s.
            _lastMcpProtocolStatusProbe = result;
            _lastMcpProtocolStatusProbeUtc = DateTime.UtcNow;
            IntegrationLog((result.Healthy ? "MCP protocol check PASSED: " : "MCP protocol check FAILED: ") + result.Detail);
            if (!_formLifetimeEnded && !IsDisposed)
            {
                // Control updates are marshalled back to the UI thread, and they are skipped once
                // the form is closing or disposed.
                BeginInvoke(new Action(RefreshStatus));
            }
        }
        catch (Exception ex)
        {
            // Any failure, including the 4 s timeout, is only logged; no dialog is shown from this
            // possibly background thread.
            IntegrationLog("MCP protocol check failed: " + ex.Message);
        }
    }

    private async Task DoctorAsync()
    {
        SaveValues();
        // The key is read here on the UI thread; the lambda below runs on the thread pool and uses
        // this copy.
        string apiKey = _apiKey.Text;
        // First ensures the saved-port bridge passes the protocol probe, so the tunnel service
        // initializes and checks itself against a working local endpoint.
        await RunTunnelOperationAsync("CHECKING", async ct =>
        {
            await EnsureBridgeAvailableAsync(ct).ConfigureAwait(false);
            await _tunnel.InitializeAndDoctorAsync(_settings, apiKey, IntegrationLog, ct).ConfigureAwait(false);
            IntegrationLog("Tunnel doctor passed.");
        });
    }

    private async Task StartTunnelAsync()
    {
        SaveValues();
        string apiKey = _apiKey.Text;
        // Same sequence as DoctorAsync but ending in StartAsync. Both go through
        // RunTunnelOperationAsync, so a start requested while a check runs is silently ignored.
        await RunTunnelOperationAsync("STARTING", async ct =>
        {
            await EnsureBridgeAvailableAsync(ct).ConfigureAwait(false);
            await _tunnel.StartAsync(_settings, apiKey, IntegrationLog, ct).ConfigureAwait(false);
            IntegrationLog("Secure MCP Tunnel is running.");
        });
    }

    private async Task StopTunnelAsync()
    {
        // Snapshot of the active operation, so the cancel below targets the operation that was
        // current when Stop was pressed.
        CancellationTokenSource? activeOperation = _tunnelOperationCts;
        if (activeOperation is { IsCancellationRequested: false })
        {
            IntegrationLog("Cancelling the active tunnel setup/start operation…");
            // Cancel runs on the thread pool so token callbacks, which Cancel invokes
            // synchronously, stay off the UI thread; any exception from it is discarded.
            _ = Task.Run(() =>
            {
                try
                {
                    activeOperation.Cancel();
                }
                catch
                {
                }
            });
            // Clearing the field detaches that operation. Its finally block then sees a different
            // reference and leaves _tunnelOperation and the buttons to this method.
            if (ReferenceEquals(_tunnelOperationCts, activeOperation))
            {
                _tunnelOperationCts = null;
            }
        }
        // STOPPING disables every tunnel button until the finally block below resets the state.
        _tunnelOperation = "STOPPING";
        UpdateTunnelButtons();
        RefreshStatus();
        try
        {
            using CancellationTokenSource stopCts = new(TimeSpan.FromSeconds(5));
            // The stop is bounded to 5 s, and a timeout is logged rather than shown in a dialog.
            await Task.Run(() => _tunnel.StopAsync(IntegrationLog, stopCts.Token), stopCts.Token);
        }
        catch (OperationCanceledException)
        {
            IntegrationLog("Tunnel stop timed out after the process-tree kill request.");
        }
        finally
        {
            _tunnelOperation = null;
            UpdateTunnelButtons();
            await RefreshStatusAsync();
        }
    }

    /// <summary>
    /// Runs one CHECKING or STARTING operation at a time; a call made while another is active
    /// returns immediately without logging.
    /// </summary>
    private async Task RunTunnelOperationAsync(string state, Func<CancellationToken, Task> operation)
    {
        if (_tunnelOperationCts is not null)
        {
            return;
        }
        using CancellationTokenSource cts = new();
        // This source is disposed when the method returns. StopTunnelAsync and OnFormClosing
        // cancel it from the thread pool and discard any exception that call raises.
        _tunnelOperationCts = cts;
        _tunnelOperation = state;
        UpdateTunnelButtons();
        RefreshStatus();
        try
        {
            // Passing the token to Task.Run means a token cancelled before the task starts skips
            // the operation and surfaces as cancellation.
            await Task.Run(() => operation(cts.Token), cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Logs, for example, "Tunnel starting cancelled." built from the state word, without a
            // dialog.
            IntegrationLog("Tunnel " + state.ToLowerInvariant() + " cancelled.");
        }
        catch (Exception ex)
        {
            IntegrationLog("ERROR: " + ex.Message);
            // Errors are always queued for the log and, while the form is still alive, also shown
            // in a dialog.
            if (!_formLifetimeEnded && !IsDisposed)
            {
                MessageBox.Show(this, ex.Message, "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Only the operation that still owns the field resets state. If StopTunnelAsync
            // already detached it, STOPPING stays in force and no deferred close happens here.
            if (ReferenceEquals(_tunnelOperationCts, cts))
            {
                _tunnelOperationCts = null;
                _tunnelOperation = null;
                UpdateTunnelButtons();
                await RefreshStatusAsync();
                // Completes a close requested during STARTING. The flag is cleared first, and
                // _tunnelOperation is already null, so the replayed close passes OnFormClosing;
                // BeginInvoke lets this method finish before that close runs.
                if (_closeAfterTunnelStart && !_formLifetimeEnded && !IsDisposed)
                {
                    _closeAfterTunnelStart = false;
                    BeginInvoke(new Action(Close));
                }
            }
        }
    }

    /// <summary>
    /// Returns at once when the saved port already passes the MCP protocol probe. Otherwise it
    /// restarts the bridge held by _bridge, probes again, and throws if the restarted bridge still
    /// fails.
    /// </summary>
    private async Task EnsureBridgeAvailableAsync(CancellationToken ct)
    {
        int port = _settings.BridgePort;
        McpProtocolProbeResult protocol = await McpBridgeHost.ProbeProtocolAsync(port, ct).ConfigureAwait(false);
        if (protocol.Healthy)
        {
            return;
        }
        // This healthz check only changes the log message; recovery follows either way.
        if (await IsBridgeReachableAsync(port, ct).ConfigureAwait(false))
        {
            IntegrationLog("Local bridge process is alive but the MCP protocol check failed; recovering it before tunnel use: " + protocol.Detail);
        }
        // Stops a running bridge first so StartAsync begins from a stopped state.
        if (_bridge.IsRunning)
        {
            await _bridge.StopAsync(ct).ConfigureAwait(false);
        }
        await _bridge.StartAsync(port, ct).ConfigureAwait(false);
        McpProtocolProbeResult recovered = await McpBridgeHost.ProbeProtocolAsync(port, ct).ConfigureAwait(false);
        if (!recovered.Healthy)
        {
            throw new InvalidOperationException("The local bridge restarted but is still not MCP protocol-ready: " + recovered.Detail);
        }
        IntegrationLog("Local bridge recovered and passed server/discover at " + _settings.McpUrl);
    }

    /// <summary>
    /// Quick, synchronous refresh from cached state with no network calls, using _bridge.IsRunning
    /// and the last probe result. It is used right after local state changes, while
    /// RefreshStatusAsync performs the live checks.
    /// </summary>
    private void RefreshStatus()
    {
        if (_formLifetimeEnded || IsDisposed || Disposing)
        {
            return;
        }
        try
        {
            // During teardown the labels can be disposed before the form itself, so that case also
            // ends the refresh quietly.
            if (_bridgeStatus.IsDisposed || _tunnelStatus.IsDisposed)
            {
                return;
            }
            string project = McpBridgeRuntime.CurrentProjectFile;
            _boundProjectStatus.Text = BridgeInstanceCoordinator.IsUiOwner
                ? "Project exposed to ChatGPT: " + (string.IsNullOrWhiteSpace(project) ? "(no project loaded)" : Path.GetFileName(project))
                : "Project exposed to ChatGPT: another WELTETEC window owns the bridge.";
            // Priority order: manual stop first, then the local bridge's running state. Anything
            // else shows "checking", because only the live refresh can tell whether something else
            // answers on the port.
            _bridgeStatus.Text = _manualBridgeStopRequested
                ? "  Bridge process: stopped by user (auto-recovery paused)"
                : _bridge.IsRunning ? "  Bridge process: RUNNING (" + _bridge.Endpoint + ")" : "  Bridge process: checking…";
            _mcpProtocolStatus.Text = _lastMcpProtocolStatusProbe is not { } probe
                ? "MCP endpoint: checking real protocol round-trip…"
                : probe.Healthy
                    ? "MCP endpoint: READY — real server/discover round-trip passed."
                    : "MCP endpoint: UNHEALTHY — " + probe.Detail;
            // Green for a healthy probe, gray when nothing is known yet, and orange for a failed
            // probe.
            _mcpProtocolStatus.ForeColor = _lastMcpProtocolStatusProbe?.Healthy == true
                ? Color.DarkGreen
                : _lastMcpProtocolStatusProbe is null ? Color.DimGray : Color.DarkOrange;
            // A pending operation word overrides the service's running state, e.g. "Tunnel
            // supervisor: STARTING…".
            _tunnelStatus.Text = _tunnelOperation is not null
                ? "  Tunnel supervisor: " + _tunnelOperation + "…"
                : _tunnel.IsRunning
                ? "  Tunnel supervisor: RUNNING (isolated)"
                : "  Tunnel supervisor: stopped";
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Live status pass run by the timer and after actions. It checks healthz, reads shared state,
    /// probes the MCP protocol at most every 3 s, then rewrites labels and buttons. Its awaits
    /// resume on the UI thread, so labels are written directly.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        if (_statusRefreshInFlight || _formLifetimeEnded || IsDisposed || Disposing)
        {
            return;
        }
        _statusRefreshInFlight = true;
        try
        {
            int port = (int)_port.Value;
            using CancellationTokenSource timeout = new(TimeSpan.FromMilliseconds(900));
            // The local IsRunning flag short-circuits the HTTP check. Otherwise a 900 ms healthz
            // poll can still find a bridge on this port that _bridge does not report as running.
            bool bridgeReachable = _bridge.IsRunning || await IsBridgeReachableAsync(port, timeout.Token);
            // Shared state is read on the thread pool, and its manual-stop flag replaces the local
            // one.
            BridgeSharedStateDocument sharedState = await Task.Run(BridgeSharedState.Read);
            _manualBridgeStopRequested = sharedState.BridgeManualStopRequested;
            bool manualBridgeStop = _manualBridgeStopRequested;
            // Throttle example: a probe at 10.0 s is reused by the ticks from 10.5 s to 13.0 s,
            // and the first tick after 13.0 s probes again with its own 3 s limit.
            if (bridgeReachable && DateTime.UtcNow - _lastMcpProtocolStatusProbeUtc > TimeSpan.FromSeconds(3))
            {
                using CancellationTokenSource protocolTimeout = new(TimeSpan.FromSeconds(3));
                _lastMcpProtocolStatusProbe = await McpBridgeHost.ProbeProtocolAsync(port, protocolTimeout.Token);
                _lastMcpProtocolStatusProbeUtc = DateTime.UtcNow;
            }
            else if (!bridgeReachable)
            {
                // An unreachable bridge forgets the last probe, so a later restart starts again
                // from "checking".
                _lastMcpProtocolStatusProbe = null;
            }
            // Checked again because the form may have closed during the awaits above.
            if (_formLifetimeEnded || IsDisposed || Disposing)
            {
                return;
            }
            string project = McpBridgeRuntime.CurrentProjectFile;
            _boundProjectStatus.Text = BridgeInstanceCoordinator.IsUiOwner
                ? "Project exposed to ChatGPT: " + (string.IsNullOrWhiteSpace(project) ? "(no project loaded)" : Path.GetFileName(project))
                : "Project exposed to ChatGPT: another WELTETEC window owns the bridge.";
            // Reachability wins over the manual-stop flag, so a bridge that still answers healthz
            // shows RUNNING even if a stop was requested.
            _bridgeStatus.Text = bridgeReachable
                ? $"  Bridge process: RUNNING (http://127.0.0.1:{port}/mcp)"
                : manualBridgeStop ? "  Bridge process: stopped by user (auto-recovery paused)" : "  Bridge process: stopped";
            _mcpProtocolStatus.Text = bridgeReachable
                ? _lastMcpProtocolStatusProbe is { } protocol
                    ? protocol.Healthy
                        ? "MCP endpoint: READY — real server/discover round-trip passed."
                        : "MCP endpoint: UNHEALTHY / RECOVERING — " + protocol.Detail
                    : "MCP endpoint: checking real protocol round-trip…"
                : manualBridgeStop ? "MCP endpoint: stopped by user" : "MCP endpoint: stopped";
            _mcpProtocolStatus.ForeColor = _lastMcpProtocolStatusProbe?.Healthy == true
                ? Color.DarkGreen
                : bridgeReachable ? Color.DarkOrange : Color.DimGray;
            // The shared auto-start error is shown only when its status equals "failed" in any
            // letter case and the error text is not blank.
            _tunnelStatus.Text = _tunnelOperation is not null
                ? "  Tunnel supervisor: " + _tunnelOperation + "…"
                : _tunnel.IsRunning
                ? "  Tunnel supervisor: RUNNING (isolated)"
                : string.Equals(sharedState.TunnelAutoStartStatus, "failed", StringComparison.OrdinalIgnoreCase) &&
                  !string.IsNullOrWhiteSpace(sharedState.TunnelAutoStartError)
                    ? "  Tunnel supervisor: stopped — auto-start failed: " + sharedState.TunnelAutoStartError
                    : "  Tunnel supervisor: stopped";
            // Buttons are recomputed on every pass, so they follow tunnel state changes made
            // outside this form.
            UpdateTunnelButtons();
        }
        catch (OperationCanceledException)
        {
            // A probe cut off by its timeout resets the bridge line to "checking"; all other
            // failures are ignored, and the labels keep their previous text.
            if (!_formLifetimeEnded && !IsDisposed)
            {
                _bridgeStatus.Text = "  Bridge process: checking…";
            }
        }
        catch
        {
        }
        finally
        {
            // Cleared on every exit path, including the early return after the awaits, so the next
            // tick can refresh.
            _statusRefreshInFlight = false;
        }
    }

    /// <summary>
    /// True only for a 2xx reply whose JSON has product equal to the expected product name and
    /// status "ok", both compared ignoring case. Any failure, including timeout, cancellation, a
    /// non-JSON body or non-string values, yields false, so callers never see an exception.
    /// </summary>
    private static async Task<bool> IsBridgeReachableAsync(int port, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await StatusHttpClient
                .GetAsync($"http://127.0.0.1:{port}/healthz", ct)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return doc.RootElement.TryGetProperty("product", out JsonElement product) &&
                   string.Equals(product.GetString(), "WelleTro", StringComparison.OrdinalIgnoreCase) &&
                   doc.RootElement.TryGetProperty("status", out JsonElement status) &&
                   string.Equals(status.GetString(), "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sets button states from tunnel state. Idle and stopped: Check and Start on, Stop off. Tunnel
    /// running: Start off, Stop on. Operation active: Check and Start off, Stop on and labelled
    /// "Cancel / Stop". Stopping: all off, and Stop reads "Stopping…". All stay off in a non-owning
    /// UI process.
    /// </summary>
    private void UpdateTunnelButtons()
    {
        if (_formLifetimeEnded || IsDisposed || Disposing)
        {
            return;
        }
        bool uiControlsAllowed = !BridgeInstanceCoordinator.IsUiProcess || BridgeInstanceCoordinator.IsUiOwner;
        bool operation = _tunnelOperationCts is not null;
        // During a stop, _tunnelOperationCts may already be null, so stopping is tested separately
        // from operation.
        bool stopping = string.Equals(_tunnelOperation, "STOPPING", StringComparison.Ordinal);
        bool runningOrTracked = !operation && !stopping && _tunnel.IsRunning;
        _doctorButton.Enabled = uiControlsAllowed && !operation && !stopping;
        _startTunnelButton.Enabled = uiControlsAllowed && !operation && !stopping && !runningOrTracked;
        _stopTunnelButton.Enabled = uiControlsAllowed && !stopping && (operation || runningOrTracked);
        _stopTunnelButton.Text = stopping
            ? "Stopping…"
            : operation
                ? "Cancel / Stop"
                : "Stop Tunnel";
    }

    private void BrowseTunnelClient()
    {
        using OpenFileDialog ofd = new()
        {
            Filter = "OpenAI tunnel-client executable (*.exe)|*.exe|All files (*.*)|*.*",
            Title = "Choose tunnel-client.exe"
        };
        // The chosen path is only placed in the box; the next SaveValues persists it.
        if (ofd.ShowDialog(this) == DialogResult.OK)
        {
            _tunnelExe.Text = ofd.FileName;
        }
    }

    /// <summary>
    /// Callable from any thread because it only enqueues. Null becomes an empty line, lines are
    /// dropped after closing, and the queue is trimmed from the front while above 2000 entries,
    /// e.g. 2001 entries lose the oldest one.
    /// </summary>
    private void IntegrationLog(string text)
    {
        if (_formLifetimeEnded)
        {
            return;
        }
        _pendingLogLines.Enqueue(text ?? "");
        while (_pendingLogLines.Count > 2000 && _pendingLogLines.TryDequeue(out _))
        {
        }
    }

    private void FlushIntegrationLogs()
    {
        if (_formLifetimeEnded || IsDisposed || Disposing)
        {
            return;
        }
        // At most 64 lines are taken per 150 ms tick, so a backlog of 2000 lines drains in 32
        // ticks, just under 5 s.
        List<string> batch = new(64);
        while (batch.Count < 64 && _pendingLogLines.TryDequeue(out string? item))
        {
            batch.Add(item);
        }
        if (batch.Count == 0)
        {
            return;
        }
        try
        {
            // Lines go to the external sink first, as one joined string. Its failures are
            // swallowed so they cannot block the on-form log.
            _log(string.Join(Environment.NewLine, batch));
        }
        catch
        {
        }
        // If this dialog is being disposed, reporting may safely stop. The status/operation
        // lifetime below must not depend on the text control's continued existence.
        try
        {
            if (_integrationLog.IsDisposed || _integrationLog.Disposing)
            {
                return;
            }
            // One timestamp per batch, so all lines in a flush show the same time.
            string stamp = DateTime.Now.ToString("HH:mm:ss");
            foreach (string line in batch)
            {
                _integrationLog.AppendText($"[{stamp}] {line}{Environment.NewLine}");
            }
            // Moving the caret to the end and scrolling keeps the newest line visible.
            _integrationLog.SelectionStart = _integrationLog.TextLength;
            _integrationLog.ScrollToCaret();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// A close during STARTING is cancelled and the window hidden; RunTunnelOperationAsync replays
    /// the close when the start ends. Any other close cancels a running operation, flushes queued
    /// lines and stops both timers, and only then marks the lifetime ended, because
    /// FlushIntegrationLogs returns early once that flag is set.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_formLifetimeEnded && string.Equals(_tunnelOperation, "STARTING", StringComparison.Ordinal))
        {
            e.Cancel = true;
            _closeAfterTunnelStart = true;
            Hide();
            IntegrationLog("Settings closed while the tunnel is starting. Startup will finish in the background and remain attached to this WELTETEC window.");
            return;
        }
        CancellationTokenSource? closingOperation = _tunnelOperationCts;
        if (closingOperation is not null)
        {
            // Cancelling on the thread pool keeps token callbacks off the closing UI thread; any
            // exception from it is discarded.
            _ = Task.Run(() =>
            {
                try
                {
                    closingOperation.Cancel();
                }
                catch
                {
                }
            });
        }
        FlushIntegrationLogs();
        _statusTimer.Stop();
        _logFlushTimer.Stop();
        _formLifetimeEnded = true;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Bold copy of the default font, with extra top padding to separate sections.
    /// </summary>
    private static Label Heading(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font(DefaultFont.FontFamily, DefaultFont.Size, FontStyle.Bold, DefaultFont.Unit),
        Padding = new Padding(0, 10, 0, 4)
    };

    /// <summary>
    /// Auto-sized, wrapping row that fills the column width; BuildUi builds most of its sections
    /// from it.
    /// </summary>
    private static FlowLayoutPanel Row() => new()
    {
        AutoSize = true,
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = true,
        Padding = new Padding(0, 3, 0, 3)
    };
    /// <summary>
    /// The 125-pixel label width matches the tunnel-client row, so the input boxes line up.
    /// </summary>
    private static Control LabeledRow(string label, Control control)
    {
        Control row = Row();
        row.Controls.Add(new Label { Text = label, Width = 125, Padding = new Padding(0, 7, 0, 0) });
        row.Controls.Add(control);
        return row;
    }

    /// <summary>
    /// Plain buttons that act as links; each opens its fixed target through OpenUrl.
    /// </summary>
    private static Button LinkButton(string text, string url)
    {
        Button button = new() { Text = text, AutoSize = true };
        button.Click += (_, __) => OpenUrl(url);
        return button;
    }

    private static void OpenUrl(string url)
    {
        // Shell execution opens the target with the system's default handler, and any failure is
        // ignored without a message.
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }

}
