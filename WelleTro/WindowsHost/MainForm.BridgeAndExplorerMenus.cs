/*
 * Keeps a single window in control of the local MCP bridge and secure tunnel that ChatGPT uses,
 * and holds the menu handlers for new projects, download sign-in, the AI upscaler and the Explorer
 * context-menu commands. PollBridgeSharedStateAsync reads the shared bridge state on each pass. It
 * follows project switches and content edits, restarts a stopped bridge child, runs
 * ProbeAndRecoverMcpProtocolAsync and then fires TryAutoStartTunnelAsync. The flags
 * _bridgeRestarting, _mcpProtocolProbeInFlight and _tunnelAutoStartInFlight, together with the
 * restart and auto-start timestamps, keep these steps from overlapping or repeating too fast. A
 * window that loses ownership stops _bridgeStateTimer, and MakeThisWindowChatGptActiveAsync takes
 * ownership back and starts the timer again.
 */
using NAudio.Wave;
using Application = System.Windows.Forms.Application;
using BorderStyle = System.Windows.Forms.BorderStyle;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using DockStyle = System.Windows.Forms.DockStyle;
using FlowDirection = System.Windows.Forms.FlowDirection;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using TableLayoutPanel = System.Windows.Forms.TableLayoutPanel;
using Task = System.Threading.Tasks.Task;
using TextBox = System.Windows.Forms.TextBox;

namespace WelleTro;

public sealed partial class MainForm : ProfessionalForm
{
    /// <summary>
    /// Runs one supervision pass in a fixed order: ownership check, project sync, child restart,
    /// protocol probe, then tunnel auto-start. Any exception is written to the crash log and
    /// swallowed, so one bad pass does not end later ones.
    /// </summary>
    private async Task PollBridgeSharedStateAsync()
    {
        try
        {
            // Only the UI-owner window keeps controlling ChatGPT. Any other
            // window stops its bridge polling and stays available for local work.
            if (BridgeInstanceCoordinator.IsUiProcess && !BridgeInstanceCoordinator.IsUiOwner)
            {
                // Stopping the timer ends polling in this window until
                // MakeThisWindowChatGptActiveAsync starts it again. The failure count is reset so
                // a later takeover probes from zero.
                _bridgeStateTimer.Stop();
                _mcpProtocolFailureCount = 0;
                // In external tool host mode the window title is left untouched.
                if (!_externalToolHostMode)
                {
                    Text = "WelleTro v1.0.14 — Parallel / ChatGPT Local-Only";
                }
                Log("ChatGPT ownership transferred to another WELTETEC window. This window remains open for local editing/download/render work.");
                return;
            }

            // The snapshot is read once, and every decision below uses this same copy.
            var shared = BridgeSharedState.Read();

            var openedProject = shared.CurrentProjectFile;
            // A project counts as changed only when the shared state names an existing file that
            // differs, ignoring case and the text box's surrounding whitespace, from the one
            // shown. An empty or missing path keeps the current project.
            var projectChanged = !string.IsNullOrWhiteSpace(openedProject)
                && File.Exists(openedProject)
                && !string.Equals(_projectFile.Text.Trim(), openedProject, StringComparison.OrdinalIgnoreCase);
            if (projectChanged)
            {
                _projectFile.Text = openedProject!;
                Log("Active project changed through isolated ChatGPT bridge: " + Path.GetFileName(openedProject!));
            }

            var bridgeContentVersion = shared.ProjectContentVersion;
            // Any difference from the last seen version, higher or lower, counts as an edit.
            if (bridgeContentVersion != _lastBridgeProjectContentVersion)
            {
                // The stored version is updated before the reload, so a reload that throws is not
                // retried on the next pass.
                _lastBridgeProjectContentVersion = bridgeContentVersion;
                // A reload happens only when the project path stayed the same and still exists.
                // Example: version 7 to 8 on the same path reloads the UI; version 8 arriving
                // together with a new path only swaps the text above.
                var sameOpenProject = !projectChanged
                    && !string.IsNullOrWhiteSpace(openedProject)
                    && File.Exists(openedProject)
                    && string.Equals(_projectFile.Text.Trim(), openedProject, StringComparison.OrdinalIgnoreCase);
                if (sameOpenProject)
                {
                    LoadProjectUi();
                    RefreshLiveTimelinePreviewAfterEdit();
                    Log("Project refreshed after a targeted ChatGPT edit.");
                }
            }

            // The bridge should run when no manual stop is recorded and at least one of these
            // holds: bridge auto-start, tunnel auto-start, or a running tunnel client.
            var shouldRunBridge = !shared.BridgeManualStopRequested
                && (_integrationSettings.AutoStartBridge || _integrationSettings.AutoStartTunnel || _tunnelClient.IsRunning);

            // The recorded bridge only counts when it is alive on this bridge port.
            var recordedBridgeAlive = BridgeSharedState.IsRecordedBridgeAlive(out _, out var bridgePort)
                && bridgePort == _integrationSettings.BridgePort;

            // An automatic restart needs all of these: neither this host's bridge nor a recorded
            // live bridge on the configured port is running, no restart is in progress, and more
            // than 5 seconds have passed since the last attempt. Example: an attempt 3 seconds ago
            // blocks this one, one 6 seconds ago allows it.
            if (shouldRunBridge && !_mcpBridge.IsRunning && !recordedBridgeAlive && !_bridgeRestarting
                && DateTime.UtcNow - _lastBridgeRestartAttemptUtc > TimeSpan.FromSeconds(5))
            {
                // The flag is set before the await so the protocol probe skips while StartAsync
                // runs. The timestamp is taken first, so a failed start still counts toward the
                // 5-second cooldown.
                _bridgeRestarting = true;
                _lastBridgeRestartAttemptUtc = DateTime.UtcNow;
                try
                {
                    Log("ChatGPT bridge child is not running; restarting it automatically...");
                    await _mcpBridge.StartAsync(_integrationSettings.BridgePort);
                }
                catch (Exception bridgeEx)
                {
                    CrashLogService.Write("Automatic MCP bridge restart", bridgeEx);
                    Log("ChatGPT bridge restart failed: " + bridgeEx.Message);
                }
                finally
                {
                    // Cleared in finally so a thrown start does not block restarts for good.
                    _bridgeRestarting = false;
                }
            }

            // The probe runs after the restart step and gets the recorded-bridge result, so a live
            // bridge recorded on this port is probed even when this host's bridge is not running.
            await ProbeAndRecoverMcpProtocolAsync(shared.BridgeManualStopRequested, recordedBridgeAlive);

            // Secure tunnel auto-start is retried on every poll until the
            // tunnel reports READY.
            if (_integrationSettings.AutoStartTunnel
                && !shared.BridgeManualStopRequested
                && !_tunnelClient.IsReady)
            {
                // The tunnel start is not awaited, so the poll does not wait for it.
                // TryAutoStartTunnelAsync guards against overlap with its own in-flight flag and a
                // 10-second cooldown.
                _ = TryAutoStartTunnelAsync();
            }
        }
        catch (Exception ex)
        {
            CrashLogService.Write("Bridge shared-state poll", ex);
        }
    }

    /// <summary>
    /// Checks the bridge with a real MCP round trip and counts consecutive failures in
    /// _mcpProtocolFailureCount. On the second failure it stops and restarts the owned bridge, then
    /// probes once more to confirm. Probes run at least 4 seconds apart. Restarts run at least 8
    /// seconds apart and share their flag and timestamp with the poll's own restart.
    /// </summary>
    private async Task ProbeAndRecoverMcpProtocolAsync(
        bool manualStopRequested,
        bool recordedBridgeAlive)
    {
        // A user-requested Stop must be allowed to stay stopped.
        if (manualStopRequested)
        {
            _mcpProtocolFailureCount = 0;
            return;
        }

        // Skips when a probe is already running, a restart is underway, or nothing could answer on
        // the port.
        if (_mcpProtocolProbeInFlight || _bridgeRestarting
            || (!_mcpBridge.IsRunning && !recordedBridgeAlive))
        {
            return;
        }

        if (DateTime.UtcNow - _lastMcpProtocolProbeUtc < TimeSpan.FromSeconds(4))
        {
            return;
        }

        // The flag and timestamp are set before the first await, so an overlapping call returns at
        // the guards above.
        _mcpProtocolProbeInFlight = true;
        _lastMcpProtocolProbeUtc = DateTime.UtcNow;
        try
        {
            // Each probe gets 3 seconds. The when filter below only treats a cancel from this
            // token as a timeout.
            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            bool healthy;
            string detail;
            try
            {
                var result = await McpBridgeHost.ProbeProtocolAsync(
                    _integrationSettings.BridgePort,
                    probeCts.Token).ConfigureAwait(false);
                healthy = result.Healthy;
                detail = result.Detail;
            }
            catch (OperationCanceledException) when (probeCts.IsCancellationRequested)
            {
                // A timed-out probe counts as an unhealthy round trip.
                healthy = false;
                detail = "probe timed out";
            }

            if (healthy)
            {
                // Recovery is logged only after earlier failures, so a steadily healthy bridge
                // stays quiet in the log.
                if (_mcpProtocolFailureCount > 0)
                {
                    Log("ChatGPT MCP protocol round-trip recovered: " + detail);
                }
                _mcpProtocolFailureCount = 0;
                return;
            }

            // Example: the first failure makes the count 1, logs "(1/2)" and returns. A second
            // consecutive failure makes it 2, and recovery may start. A healthy probe in between
            // resets it to 0.
            _mcpProtocolFailureCount++;
            Log($"ChatGPT MCP protocol check failed ({_mcpProtocolFailureCount}/2): {detail}");

            // After two failed protocol round-trips the owned bridge is
            // stopped and recreated on the same port.
            if (_mcpProtocolFailureCount < 2)
            {
                return;
            }

            // The count is not reset here. Inside the 8-second window, each further failed probe
            // raises the count and returns, and the first failed probe after the window starts
            // recovery.
            if (DateTime.UtcNow - _lastBridgeRestartAttemptUtc < TimeSpan.FromSeconds(8))
            {
                return;
            }

            _bridgeRestarting = true;
            _lastBridgeRestartAttemptUtc = DateTime.UtcNow;
            Log("ChatGPT MCP endpoint is alive at the process level but failed two real protocol round-trips. RECOVERING the isolated bridge...");

            try
            {
                using var restartCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                // Stop, pause and start share one 15-second token, so a slow stop leaves less time
                // for the start. Only the bridge this host owns is stopped.
                await _mcpBridge.StopOwnedBridgeAsync(restartCts.Token).ConfigureAwait(false);
                await Task.Delay(150, restartCts.Token).ConfigureAwait(false);
                await _mcpBridge.StartAsync(_integrationSettings.BridgePort, restartCts.Token)
                    .ConfigureAwait(false);

                // Confirm the restarted bridge from the parent side.
                using var verifyCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var verify = await McpBridgeHost.ProbeProtocolAsync(
                    _integrationSettings.BridgePort,
                    verifyCts.Token).ConfigureAwait(false);
                // A failed verification is turned into an exception so it follows the same
                // crash-log path as a failed stop or start, and the failure count stays as it was.
                if (!verify.Healthy)
                {
                    throw new InvalidOperationException(
                        "Bridge restarted, but MCP protocol verification still failed: " + verify.Detail);
                }

                // Only a confirmed restart resets the count.
                _mcpProtocolFailureCount = 0;
                Log("ChatGPT MCP endpoint RECOVERED. The tunnel supervisor will detect the new bridge PID and recycle tunnel-client so remote calls reconnect cleanly.");
            }
            catch (Exception recoveryError)
            {
                CrashLogService.Write("Automatic MCP protocol recovery", recoveryError);
                Log("ChatGPT MCP protocol recovery failed: " + recoveryError.Message);
            }
            finally
            {
                // Cleared in finally so later probes and the poll's restart are not blocked after
                // a failed recovery.
                _bridgeRestarting = false;
            }
        }
        catch (OperationCanceledException)
        {
            // Probe timeouts are handled above and can lead to recovery. Any other cancellation
            // here counts as a failure.
            _mcpProtocolFailureCount++;
            // Both outer catches raise the count without starting recovery. The next failed probe,
            // at least 4 seconds later, then sees a count of at least 2.
            Log($"ChatGPT MCP protocol check timed out ({_mcpProtocolFailureCount}/2).");
        }
        catch (Exception ex)
        {
            _mcpProtocolFailureCount++;
            CrashLogService.Write("MCP protocol health probe", ex);
            Log($"ChatGPT MCP protocol check failed ({_mcpProtocolFailureCount}/2): {ex.Message}");
        }
        finally
        {
            // Cleared on every path, including the early returns, so the next poll can probe
            // again.
            _mcpProtocolProbeInFlight = false;
        }
    }

    /// <summary>
    /// Waits until the local bridge answers a protocol probe. It tries up to 8 probes with a
    /// 2-second timeout each and 250 ms between failures, then restarts the bridge and tries up to
    /// 20 more probes. Lost ownership, or never becoming healthy, ends in an exception for the
    /// caller to report.
    /// </summary>
    private async Task EnsureBridgeProtocolReadyForTunnelAsync()
    {
        for (var attempt = 0; attempt < 8; attempt++)
        {
            // Checked before each probe because another window can take ownership while this loop
            // waits.
            if (!BridgeInstanceCoordinator.IsUiOwner)
            {
                throw new InvalidOperationException(
                    "MCP broker ownership changed while waiting for the local bridge.");
            }

            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if ((await McpBridgeHost.ProbeProtocolAsync(
                    _integrationSettings.BridgePort,
                    probeCts.Token).ConfigureAwait(false)).Healthy)
            {
                return;
            }

            await Task.Delay(250).ConfigureAwait(false);
        }

        // The bridge did not answer in time: restart it and wait again.
        Log("Secure MCP Tunnel auto-start: local MCP protocol is not ready yet; restarting the owned bridge and waiting for readiness...");
        // Stop runs only when the bridge is running, but the start below runs either way.
        if (_mcpBridge.IsRunning)
        {
            await _mcpBridge.StopAsync().ConfigureAwait(false);
        }
        await _mcpBridge.StartAsync(_integrationSettings.BridgePort).ConfigureAwait(false);

        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (!BridgeInstanceCoordinator.IsUiOwner)
            {
                throw new InvalidOperationException(
                    "MCP broker ownership changed while recovering the local bridge.");
            }

            using var probeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if ((await McpBridgeHost.ProbeProtocolAsync(
                    _integrationSettings.BridgePort,
                    probeCts.Token).ConfigureAwait(false)).Healthy)
            {
                Log("Secure MCP Tunnel auto-start: local MCP protocol is READY; starting the secure tunnel supervisor.");
                return;
            }

            await Task.Delay(250).ConfigureAwait(false);
        }

        throw new InvalidOperationException(
            "The local MCP bridge did not become protocol-ready in time for secure-tunnel auto-start.");
    }

    /// <summary>
    /// Starts the secure tunnel in the background, at most one run at a time and at most one every
    /// 10 seconds. It records progress in the shared state as "starting", then "running", "stopped"
    /// or "failed". The bridge must pass the readiness check first, and up to three start attempts
    /// follow, 3 seconds apart.
    /// </summary>
    private async Task TryAutoStartTunnelAsync()
    {
        if (!_integrationSettings.AutoStartTunnel || !BridgeInstanceCoordinator.IsUiOwner)
        {
            return;
        }

        // Reads the shared state fresh, because this method is also called from
        // MakeThisWindowChatGptActiveAsync without a poll snapshot.
        if (BridgeSharedState.Read().BridgeManualStopRequested)
        {
            // A prior manual Stop is deliberate. Do not override it without an
            // explicit new Start from ChatGPT → Integration Settings.
            return;
        }

        if (_tunnelClient.IsReady)
        {
            Log("Secure MCP Tunnel auto-start: tunnel is already READY for this WELTETEC window; no duplicate tunnel was started.");
            return;
        }

        // This only logs and does not return. A running but not-ready supervisor still goes
        // through the checks below and may be started again.
        if (_tunnelClient.IsRunning)
        {
            Log("Secure MCP Tunnel supervisor is running but not READY yet; waiting for tunnel-client readiness...");
        }

        if (_tunnelAutoStartInFlight)
        {
            return;
        }

        // A cooldown prevents repeated background starts.
        if (DateTime.UtcNow - _lastTunnelAutoStartAttemptUtc < TimeSpan.FromSeconds(10))
        {
            return;
        }

        // The flag and timestamp are set before the first await, so a call from the next poll
        // returns at the checks above.
        _tunnelAutoStartInFlight = true;
        _lastTunnelAutoStartAttemptUtc = DateTime.UtcNow;

        try
        {
            BridgeSharedState.WriteTunnelAutoStartStatus("starting", null);
            Log("Secure MCP Tunnel auto-start is enabled; checking the local bridge and tunnel configuration in the background...");
            // The key is loaded once and passed to each start attempt. It is null when remembering
            // is turned off.
            var rememberedKey = _integrationSettings.RememberRuntimeApiKey
                ? WindowsSecretStore.Load("openai-tunnel-runtime-key")
                : null;

            // Task.Run moves the readiness waits and start attempts off the UI thread. Exceptions
            // thrown inside surface at this await and reach the catch below.
            await Task.Run(async () =>
            {
                await EnsureBridgeProtocolReadyForTunnelAsync().ConfigureAwait(false);

                if (!BridgeInstanceCoordinator.IsUiOwner)
                {
                    throw new InvalidOperationException(
                        "MCP broker ownership changed while secure-tunnel auto-start was waiting for the local bridge.");
                }

                Exception? lastStartFailure = null;
                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    // Checked before each attempt so a tunnel that became ready during the delay
                    // is not started twice.
                    if (_tunnelClient.IsReady)
                    {
                        return;
                    }

                    try
                    {
                        await _tunnelClient.StartAsync(_integrationSettings, rememberedKey, Log).ConfigureAwait(false);
                        if (_tunnelClient.IsReady)
                        {
                            return;
                        }
                        // A start that returns without READY is treated like a thrown failure, so
                        // its message appears in the retry log and the final exception.
                        lastStartFailure = new InvalidOperationException("Tunnel start returned without a READY tunnel.");
                    }
                    catch (Exception ex)
                    {
                        lastStartFailure = ex;
                    }

                    // Example: attempts 1 and 2 fail, giving two logged retries with 3-second
                    // waits. Attempt 3 fails with no wait, and the thrown exception carries the
                    // last failure as its inner exception.
                    if (attempt < 3)
                    {
                        Log($"Secure MCP Tunnel auto-start attempt {attempt}/3 did not complete: {lastStartFailure?.Message} Retrying after startup settles...");
                        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                    }
                }

                throw new InvalidOperationException(
                    "Secure MCP Tunnel auto-start failed after 3 attempts: " + lastStartFailure?.Message,
                    lastStartFailure);
            }).ConfigureAwait(false);

            // Readiness is read again after the background work. A not-ready result is recorded as
            // "stopped" rather than "failed".
            var tunnelReady = _tunnelClient.IsReady;
            BridgeSharedState.WriteTunnelAutoStartStatus(tunnelReady ? "running" : "stopped", tunnelReady ? null : "Tunnel start returned without a READY tunnel.");
            Log(tunnelReady
                ? "Secure MCP Tunnel auto-start: READY."
                : "Secure MCP Tunnel auto-start completed, but the tunnel is not reporting READY. Open ChatGPT → Integration Settings for diagnostics.");
        }
        catch (Exception ex)
        {
            BridgeSharedState.WriteTunnelAutoStartStatus("failed", ex.Message);
            Log("Secure MCP Tunnel auto-start/recovery could not complete: " +
                ex.Message +
                " Open ChatGPT → Integration Settings to check the saved tunnel setup/key.");
        }
        finally
        {
            // Cleared in finally so a failed run does not block starts once the 10-second cooldown
            // passes.
            _tunnelAutoStartInFlight = false;
        }
    }

    /// <summary>
    /// Gives ChatGPT control to this window. It takes ownership, publishes the open project and
    /// sets the content-version baseline, then starts the polling timer and starts the bridge and
    /// tunnel as configured. Failures go to ShowError, and ownership taken before a failure is
    /// kept.
    /// </summary>
    private async Task MakeThisWindowChatGptActiveAsync()
    {
        try
        {
            if (BridgeInstanceCoordinator.IsUiOwner)
            {
                MessageBox.Show(
                    this,
                    "This WELTETEC window already owns the ChatGPT bridge.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            BridgeInstanceCoordinator.TakeOverUiOwnership();

            // Only an existing file is published. An empty or stale path leaves the runtime's
            // current project unchanged.
            if (File.Exists(_projectFile.Text.Trim()))
            {
                McpBridgeRuntime.SetCurrentProject(_projectFile.Text.Trim());
            }

            // Start from the current ProjectContentVersion and only react to
            // future edits.
            try
            {
                // Without this baseline, the first poll would see a version difference and reload
                // the project even when nothing was edited.
                _lastBridgeProjectContentVersion = BridgeSharedState.Read().ProjectContentVersion;
            }
            catch
            {
                // A transiently locked state file is not fatal.
            }

            // Polling resumes here, reversing the stop in PollBridgeSharedStateAsync when
            // ownership was lost.
            _bridgeStateTimer.Start();

            if (_integrationSettings.AutoStartBridge)
            {
                await _mcpBridge.StartAsync(_integrationSettings.BridgePort);
            }

            if (_integrationSettings.AutoStartTunnel)
            {
                // Not awaited, so the message box below appears while the tunnel starts in the
                // background.
                _ = TryAutoStartTunnelAsync();
            }

            Text = "WelleTro v1.0.14";
            Log("This WELTETEC window is now the ChatGPT-active instance.");
            MessageBox.Show(
                this,
                _integrationSettings.AutoStartTunnel
                    ? "ChatGPT control has moved to this window. Other WELTETEC windows keep their local downloads/renders running.\n\nSecure MCP Tunnel auto-start is enabled, so this window will establish its bridge/tunnel in the background."
                    : "ChatGPT control has moved to this window. Other WELTETEC windows keep their local downloads/renders running.\n\nOpen ChatGPT → Integration Settings if you need to start the tunnel for this newly active window.",
                "WelleTro",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Shows the download sign-in dialog modally. Any error from creating or showing it goes to
    /// ShowError.
    /// </summary>
    private void OpenDownloadAuthentication()
    {
        try
        {
            using var form = new DownloadAuthenticationForm();
            form.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Creates a project only when the dialog returns OK, so cancelling leaves the current project
    /// path unchanged. The new path goes into the project field but is not loaded here.
    /// </summary>
    private void NewProject()
    {
        try
        {
            using var form = new NewProjectForm();
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            var projectPath = NewProjectService.Create(form.ParentFolder, form.ProjectName);
            _projectFile.Text = projectPath;
            _status.Text = $"New project created: {Path.GetFileName(projectPath)}";
            Log("New project workspace created: " + Path.GetDirectoryName(projectPath));
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// The upscaler opens modeless, so the main window stays usable. Tool status refreshes both
    /// when the upscaler reports tool changes and when it closes.
    /// </summary>
    private void OpenAiVideoUpscaler()
        {
            try
            {
                var locator = new ToolLocator();
                var form = new AiVideoUpscaleForm(null, locator);
                form.ToolsChanged += RefreshToolStatus;
                form.FormClosed += (_, _) => RefreshToolStatus();
                ShowModelessTool(form);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

    /// <summary>
    /// Registers the Explorer image command, then refreshes tool status so the display follows the
    /// change.
    /// </summary>
    private void InstallExplorerThumbnailComposerMenu()
        {
            try
            {
                FileAssociationService.RegisterExplorerThumbnailComposerMenu();
                RefreshToolStatus();
                MessageBox.Show(
                    this,
                    "Explorer integration installed.\n\nRight-click a PNG, JPG, JPEG or BMP and choose WELTETEC — Open in Thumbnail Composer. The selected image opens directly in the standalone Thumbnail Composer. On Windows 11, this per-user command normally appears under Show more options.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

    /// <summary>
    /// Unregisters the image command and refreshes tool status before confirming.
    /// </summary>
    private void RemoveExplorerThumbnailComposerMenu()
        {
            try
            {
                FileAssociationService.UnregisterExplorerThumbnailComposerMenu();
                RefreshToolStatus();
                MessageBox.Show(
                    this,
                    "Explorer Thumbnail Composer menu removed.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

    /// <summary>
    /// The command is registered only when all three tool paths resolve. If any is missing, a hint
    /// is shown and nothing is registered.
    /// </summary>
    private void InstallExplorerAiUpscaleMenu()
        {
            try
            {
                var locator = new ToolLocator();
                if (locator.FfmpegPath is null || locator.FfprobePath is null || locator.RealEsrganPath is null)
                {
                    MessageBox.Show(
                        this,
                        "Set up the WELTETEC media/AI tools first. The Explorer AI Upscale command is only installed when FFmpeg, FFprobe and Real-ESRGAN are ready.",
                        "WelleTro",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                FileAssociationService.RegisterExplorerAiUpscaleMenu();
                RefreshToolStatus();
                MessageBox.Show(
                    this,
                    "Explorer integration installed.\n\nRight-click one or more video files and choose WELTETEC — AI Upscale. On Windows 11, this per-user command normally appears under Show more options.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

    /// <summary>
    /// Removes the Explorer upscale command and confirms. Errors from unregistering go to
    /// ShowError.
    /// </summary>
    private void RemoveExplorerAiUpscaleMenu()
        {
            try
            {
                FileAssociationService.UnregisterExplorerAiUpscaleMenu();
                MessageBox.Show(
                    this,
                    "Explorer AI Upscale menu removed.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

    /// <summary>
    /// Only the FFmpeg path is required here, while the upscale command needs three tools.
    /// </summary>
    private void InstallExplorerNarrationNormalizeMenu()
        {
            try
            {
                var locator = new ToolLocator();
                if (locator.FfmpegPath is null)
                {
                    MessageBox.Show(
                        this,
                        "Set up FFmpeg first. The Explorer narration-volume command uses FFmpeg to perform safe LUFS normalization.",
                        "WelleTro",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                FileAssociationService.RegisterExplorerNarrationNormalizeMenu();
                RefreshToolStatus();
                MessageBox.Show(
                    this,
                    "Explorer integration installed.\n\nRight-click a WAV and choose WELTETEC — Normalize Narration Volume. If a same-stem SRT exists, WELTETEC levels speech sentence-by-sentence; otherwise WELTETEC normalizes the WAV as one file. A timestamped backup is created before the WAV is changed.\n\nOn Windows 11, this normally appears under Show more options.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

    /// <summary>
    /// Unregisters the narration command and refreshes tool status before confirming.
    /// </summary>
    private void RemoveExplorerNarrationNormalizeMenu()
        {
            try
            {
                FileAssociationService.UnregisterExplorerNarrationNormalizeMenu();
                RefreshToolStatus();
                MessageBox.Show(
                    this,
                    "Explorer narration normalize menu removed.",
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
}
