/*
 * Implements the desktop platform services for Windows. Most work flows through ExecuteAsync,
 * which maps command strings to local handlers for source downloads, AI quality upscaling,
 * preflight, builds and shell openings, and passes any unmatched command to a sidecar host
 * executable. Each command runs under a linked cancellation token kept in a shared set, so
 * CancelCurrentOperation can cancel every running command at once. Each command also sets an
 * async-local log context that EmitLog uses to tag its output. The constructor negotiates UI
 * ownership with BridgeInstanceCoordinator and starts a one-second timer; PollMcpActivity then
 * relays heartbeats, exit-all requests, broker hand-offs, project rebinding and MCP activity as
 * events.
 */
using System.Globalization;
using System.Diagnostics;
using System.Text;
using WelleTro.Application;

namespace WelleTro.Desktop;

internal sealed class WindowsPlatformServices : IPlatformServices
{
    /// <summary>
    /// Held in an AsyncLocal, so awaited continuations inside one ExecuteAsync call see the same
    /// operation id, command and project path, while concurrently running commands each keep their
    /// own. Code that runs outside any command, such as the timer poll, sees null, and EmitLog then
    /// reports empty fields.
    /// </summary>
    private sealed record PlatformLogContext(
        string OperationId,
        string Command,
        string ProjectPath);

    /// <summary>
    /// Sidecar started by EnsureBackgroundHost with --background-host. It is replaced only when a
    /// restart is forced or the process has exited. It stays registered with ProcessRunner until it
    /// exits or is replaced.
    /// </summary>
    private Process? _backgroundHost;
    private string? _backgroundProject;
    /// <summary>
    /// The single ChatGPT integration sidecar, read and written only under _chatIntegrationGate.
    /// Its Exited handler resets it to null, so a later launch can tell a live window from a closed
    /// one.
    /// </summary>
    private Process? _chatIntegrationHost;
    /// <summary>
    /// Incremented once for each playback-tracking tool launch. A launch may raise
    /// TimelinePlaybackChanged only while its captured value still equals this field, so an older
    /// playback process that is still exiting cannot overwrite the state reported by a newer one.
    /// </summary>
    private long _timelinePlaybackGeneration;
    /// <summary>
    /// Full path of the project this window shows, or null. Set by TrackLocalProject and read by
    /// the timer poll for heartbeats, broker hand-offs and the binding comparison.
    /// </summary>
    private string? _localProjectPath;
    /// <summary>
    /// Deduplication cache for PublishChatOwnerProject. Callers reset it to null before
    /// republishing after an ownership change, so the same path is sent to the bridge runtime
    /// again.
    /// </summary>
    private string? _lastPublishedChatProject;
    private string? _lastObservedSharedProject;
    /// <summary>
    /// Last binding content version seen for this window. When a different version arrives for the
    /// same project, PollMcpActivity reports it as a content change.
    /// </summary>
    private long _lastObservedSharedContentVersion;
    /// <summary>
    /// Captured once in the constructor, so an exit-all request made before this window started is
    /// not acted on. Only a later change of the coordinator's version raises ExitAllRequested.
    /// </summary>
    private long _lastObservedExitAllRequestVersion;
    private readonly Timer _mcpActivityTimer;
    private readonly object _operationsGate = new();
    private readonly object _chatIntegrationGate = new();
    private readonly HashSet<CancellationTokenSource> _operationTokens = new();
    /// <summary>
    /// A fresh GUID in 32-digit hex form. It identifies this window to the coordinator, is passed
    /// to every sidecar through both environment and arguments, and is used to filter relayed MCP
    /// activity.
    /// </summary>
    private readonly string _instanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Read position in the MCP activity relay. It starts at the relay's current length, so only
    /// activity written after construction is shown. ReadNew advances it by reference.
    /// </summary>
    private long _mcpActivityOffset;
    /// <summary>
    /// 0 or 1. Set with Interlocked.Exchange at the start of a poll, so a timer tick that fires
    /// while the previous poll is still running returns at once instead of running in parallel.
    /// </summary>
    private int _mcpActivityPollInFlight;
    /// <summary>
    /// Incremented for each relayed mcp.progress event. A delayed clear scheduled for a completed
    /// progress runs only if no newer progress arrived in the meantime.
    /// </summary>
    private long _mcpProgressGeneration;
    /// <summary>
    /// Not readonly on purpose: GetRuntimeSnapshotAsync, ExecuteAsync and the tool-setup command
    /// each build a new locator, so tools installed since the last call are picked up by the next
    /// one.
    /// </summary>
    private ToolLocator _tools = new();
    private readonly AsyncLocal<PlatformLogContext?> _logContext = new();

    /// <summary>
    /// The order matters. Ownership is requested before IsUiOwner is read, and the exit-all version
    /// and relay offset are captured before the timer can fire its first poll.
    /// </summary>
    public WindowsPlatformServices(bool windowsStartupBackground = false)
    {
        // The return value is not used. The outcome is read back through
        // BridgeInstanceCoordinator.IsUiOwner on the next statement.
        BridgeInstanceCoordinator.TryAcquireUiOwnership(
            _instanceId,
            windowsStartupBackground);
        _lastObservedExitAllRequestVersion =
            BridgeInstanceCoordinator.GetExitAllRequestVersion();

        // At construction only the owning window starts a background host. Later,
        // GetRuntimeSnapshotAsync calls EnsureBackgroundHost on every window, whether it owns the
        // broker or not.
        if (BridgeInstanceCoordinator.IsUiOwner)
            EnsureBackgroundHost(null);
        _mcpActivityOffset = McpActivityRelay.GetCurrentLength();
        // The callback first runs after one second and then every second on a thread-pool thread.
        // Events raised from PollMcpActivity therefore arrive off the UI thread, and subscribers
        // must marshal to the UI themselves.
        _mcpActivityTimer = new Timer(
            _ => PollMcpActivity(),
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
    }

    public bool IsWindows => true;
    public string PlatformName => "Windows";
    /// <summary>
    /// Built from whichever locator is current, for example "FFmpeg ready • yt-dlp missing •
    /// Real-ESRGAN ready".
    /// </summary>
    public string ToolStatus => BuildToolStatus(_tools);
    /// <summary>
    /// Reports the window's broker role as seen by the coordinator when the property is read, so
    /// the text can change after a hand-off or a recovery.
    /// </summary>
    public string ChatGptProjectBindingStatus =>
        BridgeInstanceCoordinator.IsUiOwner ? "MCP broker host" : "MCP routable window";

    public event EventHandler<PlatformProgressEventArgs>? ProgressChanged;
    public event EventHandler<string>? LogEmitted;
    public event EventHandler<PlatformLogEventArgs>? OperationLogEmitted;
    public event EventHandler<PlatformProjectBindingEventArgs>? ProjectBindingChanged;
    public event EventHandler<TimelinePlaybackEventArgs>? TimelinePlaybackChanged;
    public event EventHandler? ExitAllRequested;

    /// <summary>
    /// Copies the token set under the lock and cancels outside it. Cancel can run registered
    /// callbacks synchronously, such as the process kill in LaunchWindowsToolAsync, and a finishing
    /// ExecuteAsync must still be able to take the gate to remove its token. A token may already be
    /// disposed by the time Cancel runs, which is why failures are swallowed.
    /// </summary>
    public void CancelCurrentOperation()
    {
        CancellationTokenSource[] active;
        lock (_operationsGate)
            active = _operationTokens.ToArray();

        foreach (var cts in active)
        {
            try { cts.Cancel(); }
            catch { }
        }

        // Runs after the token cancellation, so child processes started through ProcessRunner are
        // also killed, including any that do not observe the token.
        try { ProcessRunner.KillAllActiveProcessTrees(); }
        catch { }
    }

    /// <summary>
    /// Synchronous work wrapped in a completed task. Cancellation is checked only once, before the
    /// settings are loaded.
    /// </summary>
    public Task<PlatformHotkeyProfile> GetHotkeyProfileAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (overrideFlag, bindings) = HotkeySettings.LoadFormattedBindings();
        return Task.FromResult(new PlatformHotkeyProfile
        {
            OverrideApplicationShortcutsWhenAssigned = overrideFlag,
            Bindings = bindings
        });
    }

    /// <summary>
    /// Builds the per-source status shown to the user in four passes over one dictionary: saved
    /// download state, then scout manifests for sources that are not production-ready, then
    /// required-footage failures, then quality annotations for render-ready projects. A later pass
    /// may replace an entry from an earlier pass but never downgrades a production-ready one. Any
    /// exception is logged, and the partly filled snapshot is still returned.
    /// </summary>
    public Task<ProjectRuntimeSnapshot> GetRuntimeSnapshotAsync(
        string? projectPath,
        CancellationToken cancellationToken = default)
    {
        // Side effects come first: the window's project is recorded and heartbeated, the
        // background host is checked, and the tool locator is refreshed, even when the path turns
        // out to be invalid.
        TrackLocalProject(projectPath);
        EnsureBackgroundHost(projectPath);
        _tools = new ToolLocator();
        var snapshot = new ProjectRuntimeSnapshot { ToolStatus = ToolStatus };
        // A blank or missing project path yields a snapshot with only the tool status and no
        // sources.
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
            return Task.FromResult(snapshot);

        try
        {
            var ws = new Workspace(projectPath);
            var state = ws.LoadState();
            foreach (var pair in state.Sources)
            {
                // A source counts as ready only if its saved LocalFile resolves to an existing
                // file. A saved entry whose file was deleted stays listed, marked as missing, with
                // no local path.
                var local = string.IsNullOrWhiteSpace(pair.Value.LocalFile) ? null : ws.Resolve(pair.Value.LocalFile);
                var ready = local is not null && File.Exists(local);
                snapshot.Sources[pair.Key] = new SourceRuntimeInfo
                {
                    SourceId = pair.Key,
                    LocalFile = ready ? local : null,
                    Width = pair.Value.Width,
                    Height = pair.Value.Height,
                    DurationSeconds = pair.Value.DurationSeconds,
                    Status = ready ? "Downloaded ✓" : "Downloaded file missing",
                    ProductionReady = ready,
                    AnalysisReady = ready,
                    AnalysisKind = ready ? "production" : ""
                };
            }

            var document = ProjectDocument.Load(projectPath);
            var scout = new SourceScoutService(ws, _tools, EmitLog);
            // Listed once as (Id, Url) pairs for either project kind, because both the scout pass
            // and the failure pass need it. The list is materialised so that the second pass does
            // not reread the document.
            var declaredProductionSources =
                (document.Kind == ProjectRecipeKind.RenderReady
                    ? document.RenderProject!.Sources.Select(static x => (x.Id, x.Url))
                    : document.SemanticProject!.Sources.Select(static x => (x.Id, x.Url))).ToList();
            foreach (var source in declaredProductionSources)
            {
                // Full local media takes priority, so a scout manifest is looked up only for
                // sources that are absent or not production-ready.
                if (snapshot.Sources.TryGetValue(source.Id, out var existing) && existing.ProductionReady)
                    continue;
                var manifest = scout.TryLoad(source.Id, source.Url);
                if (manifest is null)
                    continue;
                // Only proxy manifests carry a local file. Storyboard manifests leave LocalFile
                // null but still mark the source as analysis-ready.
                var usesProxy = manifest.Kind.Equals("proxy", StringComparison.OrdinalIgnoreCase) &&
                                !string.IsNullOrWhiteSpace(manifest.ProxyFile);
                snapshot.Sources[source.Id] = new SourceRuntimeInfo
                {
                    SourceId = source.Id,
                    LocalFile = usesProxy ? ws.Resolve(manifest.ProxyFile!) : null,
                    Width = manifest.Width,
                    Height = manifest.Height,
                    DurationSeconds = manifest.DurationSeconds,
                    Status = manifest.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase)
                        ? "Analysis ready — storyboard"
                        : "Analysis ready — low-res proxy",
                    ProductionReady = false,
                    AnalysisReady = true,
                    AnalysisKind = manifest.Kind
                };
            }
            foreach (var failure in state.RequiredFootageFailures)
            {
                // Failures with no failed ranges, or that belong to sources no longer declared in
                // the document, are ignored.
                if (failure.Value.FailedRangeCount <= 0 ||
                    !declaredProductionSources.Any(x => string.Equals(x.Id, failure.Key, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // existing may be null here, so size, duration and analysis fields fall back to
                // zero or empty values. Analysis readiness from a scout manifest is kept.
                snapshot.Sources.TryGetValue(failure.Key, out var existing);
                if (existing?.ProductionReady == true)
                    continue;
                // The status text depends on the failure kind. For example, kind "quality" with an
                // available height of 720 and a required height of 1080 gives "Needs replacement
                // (720p < 1080p)". Any other kind, or a missing height, gives "Required footage
                // incomplete (3 failed)" when FailedRangeCount is 3.
                snapshot.Sources[failure.Key] = new SourceRuntimeInfo
                {
                    SourceId = failure.Key,
                    LocalFile = existing?.LocalFile,
                    Width = existing?.Width ?? 0,
                    Height = existing?.Height ?? 0,
                    DurationSeconds = existing?.DurationSeconds ?? 0,
                    Status = string.Equals(failure.Value.Kind, "quality", StringComparison.OrdinalIgnoreCase)
                             && failure.Value.HighestAvailableHeight > 0
                             && failure.Value.RequiredHeight > 0
                        ? $"Needs replacement ({failure.Value.HighestAvailableHeight}p < {failure.Value.RequiredHeight}p)"
                        : $"Required footage incomplete ({failure.Value.FailedRangeCount} failed)",
                    ProductionReady = false,
                    AnalysisReady = existing?.AnalysisReady ?? false,
                    AnalysisKind = existing?.AnalysisKind ?? ""
                };
            }
            if (document.Kind == ProjectRecipeKind.RenderReady)
            {
                // Only production-ready sources are annotated. The threshold is the larger of the
                // source's and the project's minimum, for example source 720 and project 1080 give
                // 1080.
                foreach (var source in document.RenderProject!.Sources)
                {
                    if (!snapshot.Sources.TryGetValue(source.Id, out var runtime) || !runtime.ProductionReady)
                        continue;
                    var minWidth = Math.Max(source.MinHeight, document.RenderProject.QualityRules.MinimumSourceHeight);
                    // An unknown height (0) or a height at or above the threshold leaves the entry
                    // unchanged.
                    if (runtime.Height <= 0 || runtime.Height >= minWidth)
                        continue;
                    // Review pending takes precedence over approved. A source below the threshold
                    // with neither flag gets a null status and keeps its earlier "Downloaded ✓"
                    // entry.
                    var status = source.QualityReviewPending
                        ? $"Review pending ({runtime.Height}p < {minWidth}p)"
                        : source.AllowBelowMinimum ? $"Approved ({runtime.Height}p < {minWidth}p)" : null;
                    // The replacement entry copies every field from the existing one; only Status
                    // changes.
                    if (status is not null)
                        snapshot.Sources[source.Id] = new SourceRuntimeInfo
                        {
                            SourceId = runtime.SourceId,
                            LocalFile = runtime.LocalFile,
                            Width = runtime.Width,
                            Height = runtime.Height,
                            DurationSeconds = runtime.DurationSeconds,
                            Status = status,
                            ProductionReady = runtime.ProductionReady,
                            AnalysisReady = runtime.AnalysisReady,
                            AnalysisKind = runtime.AnalysisKind
                        };
                }
            }
        }
        catch (Exception ex) { EmitLog("Runtime snapshot warning: " + ex.Message); }

        return Task.FromResult(snapshot);
    }

    /// <summary>
    /// Central dispatcher. Every branch returns a result; an OperationCanceledException becomes a
    /// "Cancelled." failure, and any other exception is logged in full while only its message is
    /// returned. The finally block always restores the log context, removes the token and clears
    /// progress, whether the command succeeded, failed or was cancelled.
    /// </summary>
    public async Task<PlatformCommandResult> ExecuteAsync(
        PlatformCommandRequest request,
        CancellationToken cancellationToken = default)
    {
        // Linked to the caller's token, so either the caller or CancelCurrentOperation can stop
        // this command. The using declaration disposes it only after the finally block has removed
        // it from the set.
        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_operationsGate) _operationTokens.Add(operationCts);
        var ct = operationCts.Token;
        // The previous context is saved so the finally block can put it back once this command
        // ends.
        var previousLogContext = _logContext.Value;
        // A blank OperationId gets a fresh GUID, so log lines from this command can still be
        // grouped. Null Command and ProjectPath become empty strings.
        _logContext.Value = new PlatformLogContext(
            string.IsNullOrWhiteSpace(request.OperationId)
                ? Guid.NewGuid().ToString("N")
                : request.OperationId,
            request.Command ?? "",
            request.ProjectPath ?? "");
        try
        {
            // A new locator for every command, so a handler sees tools installed by an earlier
            // command.
            _tools = new ToolLocator();
            switch (request.Command)
            {
                // The selected tools are installed into the application directory. The locator is
                // rebuilt after the install so later commands see the new tool paths.
                case "settings.setup_tools":
                {
                    var selection = ParseDependencySelection(request);
                    Progress("Tools", "Checking/updating selected WELTETEC tools…");
                    await new DependencyManager(EmitLog)
                        .InstallOrUpdateAsync(AppContext.BaseDirectory, selection, ct);
                    _tools = new ToolLocator();
                    return PlatformCommandResult.Ok("Selected tools are ready.");
                }
                case "sources.check_availability": return await CheckAvailabilityAsync(request.ProjectPath, ct);
                case "sources.download_all": return await DownloadSourcesAsync(request.ProjectPath, null, ct);
                case "sources.download_selected": return await DownloadSourcesAsync(request.ProjectPath, request.ItemId, ct);
                case "sources.scout_analysis": return await ScoutSourcesAsync(request.ProjectPath, ct);
                // A null source filter means every source's required footage is fetched. The
                // quality fallback and AI profile come from request arguments and default to None
                // and General.
                case "sources.download_required":
                    return await DownloadRequiredFootageAsync(
                        request.ProjectPath,
                        null,
                        ParseRequiredFootageFallback(request),
                        ParseAiUpscaleProfile(request),
                        ct);
                // The selection combines ItemId with the sourceIds argument. The variable is
                // declared in the switch section without braces, so its scope covers the whole
                // switch.
                case "sources.download_required_selected":
                    var selected = ParseSelectedSourceIds(request);
                    return await DownloadRequiredFootageAsync(
                        request.ProjectPath,
                        selected,
                        ParseRequiredFootageFallback(request),
                        ParseAiUpscaleProfile(request),
                        ct);
                // The three quality actions share the same selection parsing. The first one may
                // also divert to the manual Timeline-row path when manualSelected is true.
                case "timeline.quality_ai_upscale": return await AiUpscaleQualityReviewClipsAsync(request, ct);
                case "timeline.quality_use_existing_ai": return await UseExistingQualityAiClipsAsync(request, ct);
                case "timeline.quality_approve_below_minimum": return ApproveQualityReviewClips(request);
                case "workflow.preflight": return await PreflightAsync(request.ProjectPath, ct);
                case "workflow.presentation_review": return PresentationReview(request.ProjectPath);
                case "workflow.editorial_auto_match": return await EditorialAutoMatchAsync(request.ProjectPath, ct);
                case "workflow.scene_analysis": return await SceneAnalysisAsync(request, ct);
                case "build.preview": return await BuildAsync(request.ProjectPath, BuildQuality.Preview, ct);
                case "build.portrait_preview": return await BuildAsync(request.ProjectPath, BuildQuality.PortraitPreview, ct);
                case "build.1080p": return await BuildAsync(request.ProjectPath, BuildQuality.FullHD, ct);
                case "build.shorts_1080p": return await BuildAsync(request.ProjectPath, BuildQuality.ShortsFullHD, ct);
                case "build.4k": return await BuildAsync(request.ProjectPath, BuildQuality.UltraHD, ct);
                // A separate entry point from build.4k: it manages an AI job record and clears the
                // AI proxy folder before delegating to BuildAsync.
                case "build.ai4k": return await BuildAi4KDirectAsync(request, ct);
                case "build.watch_latest": return WatchLatestBuild(request.ProjectPath);
                case "timeline.browser_review": return await OpenBrowserReviewAsync(request.ProjectPath, ct);
                // The shortcut always targets WelleTro.exe in the application directory and
                // replaces any existing one.
                case "settings.desktop_shortcut":
                {
                    var created = DesktopShortcutService.CreateOrReplace(
                        Path.Combine(AppContext.BaseDirectory, "WelleTro.exe"));
                    return PlatformCommandResult.Ok("Desktop shortcut created: " + created);
                }
                case "settings.windows_startup":
                    return SetWindowsStartup(request);
                case "app.exit_all_instances":
                {
                    // The coordinator returns the new request version and how many instances it
                    // counts as live. Both are sent back as invariant-culture strings in the
                    // result data.
                    var (version, liveCount) =
                        BridgeInstanceCoordinator.RequestExitAllInstances();
                    return PlatformCommandResult.Ok(
                        $"Exit requested for {liveCount} WELTETEC instance(s).",
                        data: new Dictionary<string, string>
                        {
                            ["request_version"] = version.ToString(CultureInfo.InvariantCulture),
                            ["live_instance_count"] = liveCount.ToString(CultureInfo.InvariantCulture)
                        });
                }
                case "project.activate_existing":
                {
                    // The current process id is passed along with the project path. The result is
                    // Ok in both cases; the "activated" data entry tells the caller which case
                    // occurred.
                    var activated = ProjectWindowActivationService.TryActivateExistingProject(
                        request.ProjectPath,
                        Environment.ProcessId);
                    return PlatformCommandResult.Ok(
                        activated
                            ? "That project is already open; activated its existing WELTETEC window."
                            : "No existing WELTETEC window has that project open.",
                        data: new Dictionary<string, string>
                        {
                            ["activated"] = activated ? "true" : "false"
                        });
                }
                case "project.open_folder": return OpenProjectFolder(request.ProjectPath);
                case "shell.open_path_location": return OpenPathLocation(request.Arguments);
                case "sources.open_browser": return OpenSourceUrl(request.ProjectPath, request.ItemId);
                case "sources.watch": return OpenSourceFile(request.ProjectPath, request.ItemId, false);
                case "sources.open_location": return OpenSourceFile(request.ProjectPath, request.ItemId, true);
                case "timeline.open_source_location": return OpenTimelineSourceFile(request.ProjectPath, request.ItemId, true);
                case "chat.make_active":
                    // A window that already owns the broker changes nothing.
                    if (BridgeInstanceCoordinator.IsUiOwner)
                    {
                        return PlatformCommandResult.Ok(
                            "This WELTETEC window already hosts the shared MCP broker; no recovery was needed.");
                    }
                    // Ownership is taken first so that PublishChatOwnerProject, which does nothing
                    // unless this window is the owner, actually publishes. The cache is cleared so
                    // the same path is sent again, and the host is restarted even if one is
                    // already running.
                    BridgeInstanceCoordinator.TakeOverUiOwnership(_instanceId);
                    TrackLocalProject(request.ProjectPath);
                    _lastPublishedChatProject = null;
                    PublishChatOwnerProject(request.ProjectPath);
                    EnsureBackgroundHost(request.ProjectPath, forceRestart: true);
                    return PlatformCommandResult.Ok(
                        "Recovered the shared MCP broker on this WELTETEC window because no healthy broker host existed. All live project windows remain independently MCP-routable.");
                case "chat.show":
                    // Opens the site through shell execution, so the user's default browser
                    // handles it.
                    Process.Start(new ProcessStartInfo("https://chatgpt.com/") { UseShellExecute = true });
                    return PlatformCommandResult.Ok("ChatGPT opened in your browser. The local WELTETEC bridge remains available in the background when enabled.");
                case "chat.integration": return await LaunchChatIntegrationSidecarAsync(request, ct);
                // Every command not listed above, including the playback commands that
                // LaunchWindowsToolAsync tracks, runs in the sidecar tool host.
                default: return await LaunchWindowsToolAsync(request, ct);
            }
        }
        catch (OperationCanceledException) { return PlatformCommandResult.Fail("Cancelled."); }
        catch (Exception ex) { EmitLog("ERROR: " + ex); return PlatformCommandResult.Fail(ex.Message); }
        finally
        {
            // Restored before the token is removed and progress is cleared, so the final empty
            // Progress call is not tagged with this operation's context.
            _logContext.Value = previousLogContext;
            lock (_operationsGate) _operationTokens.Remove(operationCts);
            // An empty stage and detail with no fraction tell listeners that no local operation is
            // reporting progress any more.
            Progress("", "");
        }
    }

    // Startup points at the stable Release build executable when it exists,
    // otherwise at the installed copy.
    private static PlatformCommandResult SetWindowsStartup(
        PlatformCommandRequest request)
    {
        // The enabled argument must parse with bool.TryParse ("true" or "false" in any letter
        // case). Anything else fails without touching the registry.
        if (request.Arguments is null ||
            !request.Arguments.TryGetValue("enabled", out var enabledText) ||
            !bool.TryParse(enabledText, out var enabled))
            return PlatformCommandResult.Fail(
                "Windows startup setting is missing its enabled state.");
        const string keyName =
            @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string valueName = "WelleTro";
        // Uses the per-user Run key, so no elevation is needed. CreateSubKey opens the key if it
        // exists and creates it otherwise, with write access.
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyName, true);
        if (key is null)
            return PlatformCommandResult.Fail(
                "Windows startup registry key could not be opened.");
        if (!enabled)
        {
            // With throwOnMissingValue set to false, disabling an entry that was never set still
            // reports success.
            key.DeleteValue(valueName, false);
            return PlatformCommandResult.Ok(
                "WELTETEC will no longer start automatically with Windows.");
        }
        // The executable is chosen at the moment the setting is enabled. If the release executable
        // appears later, the entry keeps whatever path was written now.
        var executable = ResolveStableStartupExecutable();
        if (!File.Exists(executable))
            return PlatformCommandResult.Fail(
                "Could not locate the WELTETEC executable for Windows startup.");
        // The path is quoted so that spaces in it survive. The extra flag goes into the registry
        // value itself, so it reaches the process on each automatic start.
        key.SetValue(
            valueName,
            "\"" + executable + "\" --windows-startup-background",
            Microsoft.Win32.RegistryValueKind.String);
        return PlatformCommandResult.Ok(
            "WELTETEC will start automatically with Windows, minimised in the notification area for bridge access.");
    }

    /// <summary>
    /// Walks from the application directory towards the drive root and stops at the first directory
    /// whose name ends with _SOURCE. For example, a base of Work\App_SOURCE\bin\Debug stops at
    /// App_SOURCE and checks Work\RELEASE\win-x64\WelleTro.exe. With no such ancestor, or on any
    /// exception, the installed copy beside the running binary is returned.
    /// </summary>
    internal static string ResolveStableStartupExecutable()
    {
        var installed = Path.Combine(
            AppContext.BaseDirectory,
            "WelleTro.exe");
        try
        {
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory);
                 directory is not null;
                 directory = directory.Parent)
            {
                // The suffix match ignores letter case, so a directory ending in _source also
                // qualifies.
                if (!directory.Name.EndsWith(
                    "_SOURCE",
                    StringComparison.OrdinalIgnoreCase))
                    continue;
                var root = directory.Parent?.FullName;
                // A _SOURCE directory at the drive root has no parent, so the search stops there
                // and returns the installed path.
                if (string.IsNullOrWhiteSpace(root))
                    break;
                var releaseExecutable = Path.Combine(
                    root,
                    "RELEASE",
                    "win-x64",
                    "WelleTro.exe");
                // Only the first matching ancestor is considered. If its release executable is
                // missing, the installed path is returned without looking further up the tree.
                return File.Exists(releaseExecutable)
                    ? releaseExecutable
                    : installed;
            }
        }
        catch
        {
            // Keep startup resilient: an unusual path fails over to the
            // installed-copy decision above.
        }
        return installed;
    }

    /// <summary>
    /// Checks every source's availability without downloading. The overall fraction is checked
    /// divided by total, and the remaining count is clamped so it never goes negative.
    /// </summary>
    private async Task<PlatformCommandResult> CheckAvailabilityAsync(string? projectPath, CancellationToken ct)
    {
        var (ws, project) = RequireRenderProject(projectPath);
        var service = new DownloadService(ws, _tools, EmitLog);
        var results = await service.CheckAvailabilityAsync(project, ct,
            p => Progress("Source availability", p.SourceId + ": " + p.Status,
                fraction: p.TotalCount <= 0 ? null : (double)p.CheckedCount / p.TotalCount,
                sourceId: p.SourceId,
                sourceStatus: p.Status,
                sourceCurrentIndex: p.CurrentIndex,
                sourceTotalCount: p.TotalCount,
                sourceDownloadedCount: p.CheckedCount,
                sourceRemainingCount: Math.Max(0, p.TotalCount - p.CheckedCount),
                sourceFailedCount: p.ProblemCount));
        // Sources confirmed unavailable and sources that are unavailable but authenticated are
        // counted separately. For example, 10 checked with 2 confirmed and 1 restricted gives
        // "Checked 10 source(s). 2 confirmed unavailable. 1 source(s) may require authentication."
        // The result is Ok even when sources are missing.
        var missing = results.Count(x => x.ConfirmedUnavailable);
        var restricted = results.Count(x => !x.Available && x.Authenticated);
        var message = missing == 0
            ? $"Checked {results.Count} source(s). No confirmed unavailable sources."
            : $"Checked {results.Count} source(s). {missing} confirmed unavailable.";
        if (restricted > 0)
            message += $" {restricted} source(s) may require authentication.";
        return PlatformCommandResult.Ok(message);
    }

    private async Task<PlatformCommandResult> DownloadSourcesAsync(string? projectPath, string? sourceId, CancellationToken ct)
    {
        var (ws, project) = RequireRenderProject(projectPath);
        var service = new DownloadService(ws, _tools, EmitLog);
        // A blank sourceId downloads every source. Otherwise only that source is downloaded, and
        // both paths share the same progress adapter.
        FcProjectState state;
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            state = await service.DownloadAllAsync(project, ct,
                ReportProductionDownloadProgress);
        }
        else
        {
            state = await service.DownloadOneAsync(project, sourceId, ct,
                ReportProductionDownloadProgress);
        }

        // The state is saved even when some sources failed, so completed downloads are kept for
        // the next run.
        ws.SaveState(state);
        var failedCount = service.FailedSources.Count;
        var message = failedCount == 0
            ? "Source download complete."
            : $"Download complete with {failedCount} failed source(s).";
        // The arguments are success, message, no output path, and a flag that the project may have
        // changed. Failures make the result unsuccessful, yet the caller is still told to reload.
        return new PlatformCommandResult(failedCount == 0, message, null, true);
    }

    /// <summary>
    /// Creates low-cost analysis scouts (remote storyboards or low-resolution proxies) instead of
    /// full downloads. Both project kinds use the same progress mapping. For example, source 2 of 4
    /// at 50% gives (2 − 1 + 0.5) / 4 = 0.375.
    /// </summary>
    private async Task<PlatformCommandResult> ScoutSourcesAsync(string? projectPath, CancellationToken ct)
    {
        var path = RequireProjectPath(projectPath);
        var ws = new Workspace(path);
        var document = ProjectDocument.Load(path);
        var scout = new SourceScoutService(ws, _tools, EmitLog);
        IReadOnlyList<SourceScoutManifest> manifests;
        if (document.Kind == ProjectRecipeKind.RenderReady)
        {
            manifests = await scout.ScoutAsync(document.RenderProject!, ct,
                p => Progress("Source scout",
                    p.SourceId + ": " + p.Status,
                    p.TotalCount <= 0 ? null :
                        (p.CurrentIndex - 1 + p.SourceFraction) / p.TotalCount,
                    eta: p.Eta,
                    sourceId: p.SourceId,
                    sourceStatus: p.Status,
                    sourceCurrentIndex: p.CurrentIndex,
                    sourceTotalCount: p.TotalCount,
                    sourceDownloadedCount: p.ReadyCount,
                    sourceRemainingCount: Math.Max(0, p.TotalCount - p.ReadyCount - p.FailedCount),
                    sourceFailedCount: p.FailedCount,
                    sourceWidth: p.Width,
                    sourceHeight: p.Height)).ConfigureAwait(false);
        }
        else
        {
            manifests = await scout.ScoutAsync(document.SemanticProject!, ct,
                p => Progress("Source scout",
                    p.SourceId + ": " + p.Status,
                    p.TotalCount <= 0 ? null :
                        (p.CurrentIndex - 1 + p.SourceFraction) / p.TotalCount,
                    eta: p.Eta,
                    sourceId: p.SourceId,
                    sourceStatus: p.Status,
                    sourceCurrentIndex: p.CurrentIndex,
                    sourceTotalCount: p.TotalCount,
                    sourceDownloadedCount: p.ReadyCount,
                    sourceRemainingCount: Math.Max(0, p.TotalCount - p.ReadyCount - p.FailedCount),
                    sourceFailedCount: p.FailedCount,
                    sourceWidth: p.Width,
                    sourceHeight: p.Height)).ConfigureAwait(false);
        }
        // Anything that is not a storyboard is counted as a proxy. When both counts are zero, the
        // empty-list message below is used instead of the summary.
        var storyboards = manifests.Count(x =>
            x.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase));
        var proxies = manifests.Count - storyboards;
        var summary = storyboards > 0 && proxies > 0
            ? $"{storyboards} storyboard scout(s), {proxies} low-resolution proxy/proxies"
            : storyboards > 0 ? $"{storyboards} storyboard scout(s)"
            : $"{proxies} low-resolution proxy/proxies";
        return PlatformCommandResult.Ok(
            manifests.Count == 0
                ? "No new analysis scouts were needed/created. Local production media may already be available."
                : "Analysis scouting complete: " + summary +
                  ". Scene Analysis can use these without full-quality downloads.");
    }

    /// <summary>
    /// ItemId comes first, then the sourceIds argument split on CR, LF or semicolons, with entries
    /// trimmed and empty ones dropped. Duplicates are removed ignoring case, and the first spelling
    /// is kept. For example, ItemId "A" with "a; B\nb" gives ["A", "B"].
    /// </summary>
    private static IReadOnlyCollection<string> ParseSelectedSourceIds(PlatformCommandRequest request)
    {
        var ids = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.ItemId))
            ids.Add(request.ItemId.Trim());
        if (request.Arguments is not null &&
            request.Arguments.TryGetValue("sourceIds", out var encoded) &&
            !string.IsNullOrWhiteSpace(encoded))
            ids.AddRange(encoded.Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return ids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Uses the same separators and deduplication as the source ids. A missing or blank timelineIds
    /// argument gives an empty list.
    /// </summary>
    private static IReadOnlyCollection<string> ParseSelectedTimelineIds(PlatformCommandRequest request)
    {
        if (request.Arguments is null ||
            !request.Arguments.TryGetValue("timelineIds", out var encoded) ||
            string.IsNullOrWhiteSpace(encoded))
            return Array.Empty<string>();
        return encoded
            .Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// True only when manualSelected is present and parses as true. A missing or unparsable value
    /// keeps the request on the quality-review path.
    /// </summary>
    private static bool IsManualTimelineAiRequest(PlatformCommandRequest request) =>
        request.Arguments is not null &&
        request.Arguments.TryGetValue("manualSelected", out var raw) &&
        bool.TryParse(raw, out var manual) &&
        manual;

    private static DependencyInstallSelection ParseDependencySelection(
        PlatformCommandRequest request)
    {
        // Backward-compatible fallback for callers that do not send an
        // explicit component list.
        if (request.Arguments is null ||
            !request.Arguments.TryGetValue("components", out var encoded) ||
            string.IsNullOrWhiteSpace(encoded))
        {
            return new DependencyInstallSelection(
                YtDlp: true,
                Deno: true,
                FFmpeg: true,
                AITools: false);
        }

        // The component names are comma-separated and matched ignoring case. Unknown names are
        // ignored, and several aliases map to one flag. For example, "ffprobe, AI" selects FFmpeg
        // and the AI tools only. Force is honoured only when an explicit component list is
        // present.
        var requested = encoded
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var force = request.Arguments.TryGetValue("force", out var forceRaw) &&
                    bool.TryParse(forceRaw, out var parsedForce) &&
                    parsedForce;
        return new DependencyInstallSelection(
            YtDlp: requested.Contains("yt-dlp") || requested.Contains("ytdlp"),
            Deno: requested.Contains("deno"),
            FFmpeg: requested.Contains("ffmpeg") || requested.Contains("ffprobe"),
            AITools: requested.Contains("realesrgan") || requested.Contains("ai"),
            Force: force);
    }

    private static RequiredFootageQualityFallbackMode ParseRequiredFootageFallback(
        PlatformCommandRequest request)
    {
        // A missing key, a null value and an unrecognised value all give None. The value is
        // trimmed and lower-cased before matching.
        if (request.Arguments is null ||
            !request.Arguments.TryGetValue("qualityFallback", out var raw))
            return RequiredFootageQualityFallbackMode.None;
        // Any missing or unknown value falls back to None.
        return raw?.Trim().ToLowerInvariant() switch
        {
            "ai_upscale" => RequiredFootageQualityFallbackMode.AiUpscale,
            "review_later" => RequiredFootageQualityFallbackMode.ReviewLater,
            "allow_below_minimum" => RequiredFootageQualityFallbackMode.AllowBelowMinimum,
            _ => RequiredFootageQualityFallbackMode.None
        };
    }

    /// <summary>
    /// Several spellings map to each profile, for example "anime" or "fast_2d_anime" give
    /// AnimeSprite and "ui_safe" gives GameFidelity. A missing or unknown value gives General.
    /// </summary>
    private static AiUpscaleProfile ParseAiUpscaleProfile(
        PlatformCommandRequest request)
    {
        if (request.Arguments is null ||
            !request.Arguments.TryGetValue("aiProfile", out var raw))
            return AiUpscaleProfile.General;
        return raw?.Trim().ToLowerInvariant() switch
        {
            "anime_sprite" or "fast_2d_anime" or "anime" => AiUpscaleProfile.AnimeSprite,
            "game_ui_safe" or "game_fidelity" or "game" or "ui_safe" =>
                AiUpscaleProfile.GameFidelity,
            _ => AiUpscaleProfile.General
        };
    }

    /// <summary>
    /// The short labels are written into source notes, and InferAiProfileFromNotes searches notes
    /// for the same text. Changing a short label therefore changes which profile is inferred from
    /// notes written with the old text.
    /// </summary>
    private static string AiModeLabel(
        AiUpscaleProfile profile,
        bool includeEngine = false) => profile switch
    {
        AiUpscaleProfile.AnimeSprite => includeEngine
            ? "Fast 2D / Anime (realesr-animevideov3)"
            : "Fast 2D / Anime",
        AiUpscaleProfile.GameFidelity => includeEngine
            ? "Game – Fidelity / UI Safe (x4plus + deterministic edge protection)"
            : "Game – Fidelity / UI Safe",
        _ => includeEngine ? "Best Quality (realesrgan-x4plus)" : "Best Quality"
    };

    /// <summary>
    /// Fetches only the Timeline-required ranges of the selected sources, or of all sources when
    /// the filter is null. Success means no failed ranges. Quality and transport issues are sent
    /// back as JSON strings in the result data. The project is flagged as changed only when the
    /// service remapped at least one Timeline item.
    /// </summary>
    private async Task<PlatformCommandResult> DownloadRequiredFootageAsync(
        string? projectPath,
        IReadOnlyCollection<string>? onlySourceIds,
        RequiredFootageQualityFallbackMode qualityFallback,
        AiUpscaleProfile aiProfile,
        CancellationToken ct)
    {
        var (ws, project) = RequireRenderProject(projectPath);
        var service = new SelectiveSourceDownloadService(ws, _tools, EmitLog);
        var result = await service.DownloadAsync(
            project,
            ct,
            p => Progress("Required footage",
                p.SourceId + ": " + p.Status,
                p.Fraction,
                p.Elapsed,
                p.Eta,
                p.SourceId,
                p.Status,
                p.CurrentIndex,
                p.TotalCount,
                p.CompletedCount,
                Math.Max(0, p.TotalCount - p.CompletedCount - p.FailedCount),
                p.FailedCount),
            onlySourceIds,
            qualityFallback,
            aiProfile).ConfigureAwait(false);
        var success = result.FailedRangeCount == 0;
        IReadOnlyDictionary<string, string>? diagnostics = null;
        if (result.QualityIssues.Count > 0 || result.TransportIssues.Count > 0)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (result.QualityIssues.Count > 0)
                values["requiredFootageQualityIssues"] =
                    System.Text.Json.JsonSerializer.Serialize(result.QualityIssues);
            if (result.TransportIssues.Count > 0)
                values["requiredFootageTransportIssues"] =
                    System.Text.Json.JsonSerializer.Serialize(result.TransportIssues);
            diagnostics = values;
        }
        return new PlatformCommandResult(
            success,
            result.Message,
            null,
            result.RemappedTimelineItems > 0,
            diagnostics);
    }

    /// <summary>
    /// Without manualSelected, the selected ids are treated as source ids. Approved original
    /// sources are handed to the required-footage path first. The remaining pending sources are
    /// each upscaled into a sibling .quality_ai.mp4 and checked for height. Only after every item
    /// has succeeded does it take a backup, register derived sources, remap Timeline rows, clear
    /// flags and save. On failure it rethrows, and outputs already produced stay on disk.
    /// </summary>
    private async Task<PlatformCommandResult> AiUpscaleQualityReviewClipsAsync(
        PlatformCommandRequest request,
        CancellationToken ct)
    {
        if (IsManualTimelineAiRequest(request))
            return await AiUpscaleSelectedTimelineClipsAsync(request, ct).ConfigureAwait(false);
        var ids = ParseSelectedSourceIds(request);
        var aiProfile = ParseAiUpscaleProfile(request);
        // The selection is checked before the tool, so an empty selection gets the selection
        // message even when Real-ESRGAN is missing.
        if (ids.Count == 0)
            return PlatformCommandResult.Fail("Select one or more Timeline clips marked Quality review pending first.");
        if (_tools.RealEsrganPath is null)
            return PlatformCommandResult.Fail("Real-ESRGAN is required. Run Settings → Setup / Update Tools first.");

        var (ws, project) = RequireRenderProject(request.ProjectPath);
        var state = ws.LoadState();
        var selected = project.Sources.Where(x => ids.Contains(x.Id, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Approved originals are sources allowed below minimum that are not themselves derived.
        // They are rescued by range download with AI fallback rather than by upscaling the whole
        // file.
        var approvedOriginalIds = selected
            .Where(x => x.AllowBelowMinimum && string.IsNullOrWhiteSpace(x.DerivedFromSourceId))
            .Select(x => x.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (approvedOriginalIds.Length > 0)
        {
            EmitLog($"AI quality rescue: {approvedOriginalIds.Length} approved original source(s) will be processed as Timeline-required ranges only; full source files will not be AI-upscaled.");
            var rescue = await DownloadRequiredFootageAsync(
                request.ProjectPath, approvedOriginalIds,
                RequiredFootageQualityFallbackMode.AiUpscale,
                aiProfile,
                ct).ConfigureAwait(false);
            // If the rescue failed, or the selection contained only such originals, the rescue's
            // result is returned as is.
            if (!rescue.Success || approvedOriginalIds.Length == selected.Length)
                return rescue;
            (ws, project) = RequireRenderProject(request.ProjectPath);
            // The rescue saved both the project and the state, so both are reloaded before further
            // edits are made on the reloaded objects.
            state = ws.LoadState();
            foreach (var originalId in approvedOriginalIds)
            {
                var original = project.Sources.FirstOrDefault(x => string.Equals(x.Id, originalId, StringComparison.OrdinalIgnoreCase));
                if (original is not null) original.AllowBelowMinimum = false;
            }
            // Saved here without a backup of its own, before the later backup is taken. The
            // originals' approval flag stays cleared even if the upscaling that follows fails.
            FcJson.Save(ws.ProjectFile, project);
            // After reselection, a rescued original has AllowBelowMinimum false and no
            // DerivedFromSourceId. It can therefore become pending again only through
            // QualityReviewPending.
            selected = project.Sources.Where(x => ids.Contains(x.Id, StringComparer.OrdinalIgnoreCase)).ToArray();
        }
        // A source is pending when it is flagged for review, when it is a derived source approved
        // below minimum, or when it is a derived source whose known saved height is below its
        // requirement. For example, a requirement of max(720, 1080) = 1080 with a saved height of
        // 720 makes it pending.
        var pendingCandidates = selected.Where(x =>
        {
            if (x.QualityReviewPending) return true;
            // A previous successful AI repair creates a new media asset but,
            // deliberately, cannot mutate immutable import history. Keep the
            // result visible to the editorial action until it is approved or
            // converted into a derived source/retake.
            if (x.AllowBelowMinimum && !string.IsNullOrWhiteSpace(x.DerivedFromSourceId)) return true;
            if (!state.Sources.TryGetValue(x.Id, out var saved)) return false;
            var required = Math.Max(x.MinHeight, project.QualityRules.MinimumSourceHeight);
            return !string.IsNullOrWhiteSpace(x.DerivedFromSourceId) && required > 0 && saved.Height > 0 && saved.Height < required;
        }).ToList();
        var autoRescue = new List<string>();
        // For selected sources that are not flagged but already point at a .quality_ai.mp4, the
        // source that still owns the pre-AI file is looked up and added as pending. For example,
        // Sources/x.quality_ai.mp4 leads back to the source whose state file is Sources/x.mp4.
        foreach (var clip in selected.Where(x => !x.QualityReviewPending))
        {
            if (!state.Sources.TryGetValue(clip.Id, out var saved))
                continue;
            var local = ws.Resolve(saved.LocalFile);
            if (!local.EndsWith(".quality_ai.mp4", StringComparison.OrdinalIgnoreCase))
                continue;
            // Rebuilt as a root-relative path with forward slashes to match the stored LocalFile
            // form. Both sides are then normalised and compared ignoring case.
            var reviewRelative = Path.GetRelativePath(
                    ws.Root,
                    local[..^".quality_ai.mp4".Length] + ".mp4")
                .Replace('\\', '/');
            var reviewSource = project.Sources.FirstOrDefault(candidate =>
                !string.Equals(candidate.Id, clip.Id, StringComparison.OrdinalIgnoreCase) &&
                state.Sources.TryGetValue(candidate.Id, out var candidateState) &&
                string.Equals(
                    NormalizeProjectPath(candidateState.LocalFile),
                    NormalizeProjectPath(reviewRelative),
                    StringComparison.OrdinalIgnoreCase));
            // An id that is already pending is not added a second time, so the same file is never
            // upscaled twice.
            if (reviewSource is not null && !pendingCandidates.Any(x =>
                string.Equals(x.Id, reviewSource.Id, StringComparison.OrdinalIgnoreCase)))
            {
                pendingCandidates.Add(reviewSource);
                autoRescue.Add(clip.Id + " → retained review source " + reviewSource.Id);
            }
        }
        var pending = pendingCandidates.ToArray();
        if (pending.Length == 0)
            return PlatformCommandResult.Fail(
                "None of the selected clips need a quality AI rescue. Select Review pending / Below min approved media, or use Final 4K — AI Upscale when you want to enhance the complete build regardless of source-quality approval.");

        foreach (var line in autoRescue)
            EmitLog("AI repair: " + line);
        // Every pending item is checked before any upscaling starts. A missing state entry or file
        // fails the whole request with nothing processed. Weight is the saved duration, at least
        // 0.25 s, so zero-length clips still advance progress.
        var work = new List<(FcSource Source, FcSourceState State, string Local, double Weight, int Required)>();
        foreach (var source in pending)
        {
            if (!state.Sources.TryGetValue(source.Id, out var current))
                return PlatformCommandResult.Fail("Quality-review clip '" + source.Id + "' has no local production-media state.");
            var local = ws.Resolve(current.LocalFile);
            if (!File.Exists(local))
                return PlatformCommandResult.Fail("Quality-review clip is missing: " + local);
            var required = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight);
            work.Add((source, current, local, Math.Max(0.25, current.DurationSeconds), required));
        }

        EmitLog("AI quality upgrade mode: " + AiModeLabel(aiProfile, true) + ".");
        // totalWeight is floored at 0.25 so the progress fractions never divide by zero. The two
        // completed totals feed the measured ETA once a first file has finished.
        double totalWeight = Math.Max(0.25, work.Sum(x => x.Weight)), settledWeight = 0, completedAiMediaSeconds = 0, completedAiWallSeconds = 0;
        var timer = Stopwatch.StartNew();
        var prepared = new List<(FcSource Source, FcSourceState OldState, string Output, ProbeInfo Info, int Required)>();
        try
        {
            for (var index = 0; index < work.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var item = work[index];
                // An item that already meets its requirement only has its flags cleared in memory
                // and counts as settled. These changes are saved only if the method reaches one of
                // its save points below.
                if (item.State.Height >= item.Required)
                {
                    settledWeight += item.Weight;
                    item.Source.QualityReviewPending = false;
                    item.Source.AllowBelowMinimum = false;
                    continue;
                }
                // If doubling the current height reaches the requirement, the DoubleSize target is
                // used; otherwise UltraHd2160. Example: 540p with 1080 required gives 1080 ≥ 1080,
                // so DoubleSize; 480p gives 960 < 1080, so UltraHd2160.
                var target = item.State.Height * 2 >= item.Required ? AiVideoUpscaleTarget.DoubleSize : AiVideoUpscaleTarget.UltraHd2160;
                var dir = Path.GetDirectoryName(item.Local)!;
                var output = Path.Combine(dir, Path.GetFileNameWithoutExtension(item.Local) + ".quality_ai.mp4");
                // The stale recipe marker and any old output are removed first, so a leftover file
                // from an earlier run cannot pass for this run's result. Delete failures are
                // ignored, and the upscaler then runs in Restart mode.
                AiUpscaleOutputRecipeStore.DeleteMarker(output);
                try { if (File.Exists(output)) File.Delete(output); } catch { }
                // A per-item copy of the weight for the progress callback, kept separate from the
                // totals that the loop keeps updating.
                double localWeight = item.Weight;
                var itemClock = Stopwatch.StartNew();
                var aiProgress = new Progress<AiVideoUpscaleProgress>(p =>
                {
                    var itemFraction = Math.Clamp(p.OverallPercent / 100d, 0, 1);
                    // For example, with a total of 100, 40 settled and this item weighing 20 at
                    // 50%, the fraction is (40 + 20 × 0.5) / 100 = 0.5.
                    var overallFraction = Math.Clamp((settledWeight + localWeight * itemFraction) / totalWeight, 0, 1);
                    TimeSpan? eta = null;
                    // Weight of the files not yet started. With the numbers above it is 100 − 40 −
                    // 20 = 40.
                    var unstartedWorkSeconds = Math.Max(0d, totalWeight - settledWeight - localWeight);
                    if (completedAiMediaSeconds >= 1.0 && completedAiWallSeconds >= 4.0)
                    {
                        // Once the first AI file has completed, use the user's
                        // observed media-second throughput rather than the
                        // engine's initial instantaneous throughput. This makes
                        // the ETA realistic for long backgrounds.
                        var measuredSecondsPerMediaSecond = completedAiWallSeconds / completedAiMediaSeconds;
                        // For example, 10 media seconds finished in 50 wall seconds gives 5 s per
                        // media second. This item's 20 s then needs 100 s; after 30 s have elapsed
                        // 70 s remain, and the 40 unstarted seconds add 200 s, for an ETA of 270
                        // s.
                        var activeMediaSeconds = localWeight * measuredSecondsPerMediaSecond;
                        var activeRemaining = Math.Max(0d, activeMediaSeconds - itemClock.Elapsed.TotalSeconds);
                        eta = TimeSpan.FromSeconds(activeRemaining + unstartedWorkSeconds * measuredSecondsPerMediaSecond);
                    }
                    else if (p.EstimatedRemainingSeconds is double seconds && p.SecondsPerAiFrame is double secondsPerAiFrame)
                    {
                        // Before a reliable local baseline exists, estimate the
                        // remaining files from their frame counts.
                        double unstartedAiSeconds = work.Skip(index + 1).Sum(x =>
                            x.Weight * Math.Max(1, x.State.Fps > 0.1 ? x.State.Fps : 30));
                        int remainingLaterFiles = Math.Max(0, work.Count - index - 1);
                        const double upscalePhaseSecondsPerLaterFile = 6.0;
                        // Before that baseline exists: the engine's own remaining time, plus the
                        // frames of the later files (duration × fps, with 30 fps when fps is 0.1
                        // or less) times the seconds per frame, plus 6 s per later file. For
                        // example, one later 10 s file at 30 fps and 0.2 s per frame adds 60 + 6
                        // s.
                        double aggregateEta =
                            Math.Max(0d, seconds) +
                            unstartedAiSeconds * secondsPerAiFrame +
                            remainingLaterFiles * upscalePhaseSecondsPerLaterFile;
                        eta = TimeSpan.FromSeconds(aggregateEta);
                    }
                    Progress("AI quality upgrade", $"{item.Source.Id} • {index + 1}/{work.Count} • {p.Stage}",
                        overallFraction, timer.Elapsed, eta);
                });
                var upscaler = new AiVideoUpscaleService(_tools, EmitLog);
                // The item's required height is passed to the engine, so it works against the same
                // threshold that the probe checks afterwards.
                await upscaler.UpscaleAsync(item.Local, output, aiProfile, target, ct, aiProgress,
                    AiUpscaleResumeMode.Restart, item.Required).ConfigureAwait(false);
                // The throughput totals grow only after a successful upscale, so a cancelled or
                // failed item never skews the measured ETA.
                itemClock.Stop();
                completedAiMediaSeconds += localWeight;
                completedAiWallSeconds += itemClock.Elapsed.TotalSeconds;
                var info = await new MediaProbeService(_tools, EmitLog).ProbeAsync(output, ct).ConfigureAwait(false);
                // A short output aborts the whole batch before anything is registered. The catch
                // block below then lists the outputs already prepared.
                if (info.Height < item.Required)
                    throw new InvalidOperationException($"AI quality upgrade for '{item.Source.Id}' produced {info.Height}p, still below the required {item.Required}p.");
                prepared.Add((item.Source, item.State, output, info, item.Required));
                settledWeight += item.Weight;
                Progress("AI quality upgrade", item.Source.Id + " upgraded ✓", settledWeight / totalWeight, timer.Elapsed);
            }
            if (prepared.Count == 0)
            {
                // Every selected clip already meets the project minimum, so
                // only the review markers are cleared. Do not report this as a
                // successful "upgrade".
                if (pending.All(x => !x.QualityReviewPending))
                {
                    // The backup copies the project file still on disk, which does not yet have
                    // the cleared markers, so it holds the previous version.
                    var markerBackup = CreateProjectOperationBackup(ws, "BEFORE_QUALITY_REVIEW_CLEAR");
                    FcJson.Save(ws.ProjectFile, project);
                    return new PlatformCommandResult(
                        true,
                        "Selected clip(s) already meet project quality; review-pending markers cleared. Backup: " + Path.GetFileName(markerBackup) + ".",
                        null,
                        true);
                }
            }

            // Create one recoverable backup and apply replacements only after
            // every selected source has been upscaled and validated.
            var backup = CreateProjectOperationBackup(ws, "BEFORE_QUALITY_AI_UPSCALE");
            // Timeline rows remapped and derived sources created or reused, both reported in the
            // result message.
            int remapped = 0, createdSources = 0;
            foreach (var result in prepared)
            {
                var relativeOutput = Path.GetRelativePath(ws.Root, result.Output).Replace('\\', '/');
                // Reuses any other source that already points at this output path. Otherwise it
                // registers a new derived source and writes a fresh state entry for it.
                var repairedSource = CreateOrReuseQualityAiSource(
                    project, state, result.Source, result.OldState,
                    relativeOutput, result.Info, result.Required, aiProfile);
                if (!string.Equals(repairedSource.Id, result.Source.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // Every Timeline row using the old source id is moved to the derived source.
                    // The old source is kept with its flags cleared and a note naming the source
                    // that replaces it.
                    remapped += RemapTimelineSource(project, result.Source.Id, repairedSource.Id);
                    createdSources++;
                    result.Source.QualityReviewPending = false;
                    result.Source.AllowBelowMinimum = false;
                    result.Source.Notes = AppendNote(result.Source.Notes,
                        "Superseded by AI-upscaled derived source '" + repairedSource.Id + "'.");
                }
            }
            // Pending items that needed no upscaling get their flags cleared again. This also
            // covers items that were pending only because of a retained review source.
            foreach (var source in pending.Where(x => !prepared.Any(p =>
                         string.Equals(p.Source.Id, x.Id, StringComparison.OrdinalIgnoreCase))))
            {
                source.QualityReviewPending = false;
                source.AllowBelowMinimum = false;
            }
            // The state is written before the project, so the saved project never refers to a
            // derived source that has no state entry.
            ws.SaveState(state);
            FcJson.Save(ws.ProjectFile, project);
            timer.Stop();
            Progress("AI quality upgrade", "Complete", 1, timer.Elapsed, TimeSpan.Zero);
            return new PlatformCommandResult(true,
                $"AI quality upgrade complete for {prepared.Count} selected derived clip(s) using {AiModeLabel(aiProfile)}. Created/reused {createdSources} production-ready AI source(s) and automatically remapped {remapped} Timeline row(s). Backup: {Path.GetFileName(backup)}.",
                null,
                true);
        }
        catch
        {
            // The project and state are not saved on this path, but the validated outputs remain
            // on disk; their paths are logged so a retry or the reuse command can find them.
            foreach (var result in prepared)
                EmitLog("Prepared AI output retained for retry: " + result.Output);
            throw;
        }
    }

    /// <summary>
    /// Works per Timeline row rather than per source. For each selected video row it cuts exactly
    /// the source range that row uses, upscales that cut, and builds a new derived source starting
    /// at time zero. After every row has succeeded it takes a backup, inserts the derived sources,
    /// repoints the rows and saves. Rows that were not selected, and the full source files, are
    /// left unchanged.
    /// </summary>
    private async Task<PlatformCommandResult> AiUpscaleSelectedTimelineClipsAsync(
        PlatformCommandRequest request,
        CancellationToken ct)
    {
        var timelineIds = ParseSelectedTimelineIds(request);
        if (timelineIds.Count == 0)
            return PlatformCommandResult.Fail("Select one or more Timeline video rows first.");
        if (_tools.RealEsrganPath is null)
            return PlatformCommandResult.Fail("Real-ESRGAN is required. Run Settings → Setup / Update Tools first.");
        if (_tools.FfmpegPath is null || _tools.FfprobePath is null)
            return PlatformCommandResult.Fail("FFmpeg/FFprobe are required. Run Settings → Setup / Update Tools first.");

        var aiProfile = ParseAiUpscaleProfile(request);
        var (ws, project) = RequireRenderProject(request.ProjectPath);
        var state = ws.LoadState();
        // Only video rows with a source id count. Any selected id that does not match one of them
        // fails the whole request below, instead of silently processing a subset.
        var selected = project.Timeline
            .Where(x => timelineIds.Contains(x.Id, StringComparer.OrdinalIgnoreCase) &&
                        x.Type.Equals("video", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(x.SourceId))
            .ToArray();
        if (selected.Length == 0)
            return PlatformCommandResult.Fail("None of the selected Timeline IDs are video clips with a source.");
        var missingSelection = timelineIds
            .Where(id => selected.All(x => !string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (missingSelection.Length > 0)
            return PlatformCommandResult.Fail("Selected Timeline row(s) are no longer present or are not video clips: " +
                                              string.Join(", ", missingSelection));

        var probe = new MediaProbeService(_tools, EmitLog);
        var runner = new ProcessRunner(EmitLog);
        var upscaler = new AiVideoUpscaleService(_tools, EmitLog);
        // Temporary cut inputs go to the cache directory, and upscaled outputs go to
        // Sources/Required, named after the row id.
        var workDir = Path.Combine(ws.CacheDir, "manual_timeline_ai");
        var outputDir = Path.Combine(ws.SourcesDir, "Required");
        Directory.CreateDirectory(workDir);
        Directory.CreateDirectory(outputDir);

        var prepared = new List<(FcTimelineItem Item, FcSource OriginalSource, FcSource Derived, FcSourceState State, string TempInput)>();
        // Weights are row durations, each at least 0.25 s, with the total also floored at 0.25 s.
        double totalWeight = Math.Max(0.25, selected.Sum(x => Math.Max(0.25, x.Duration))), settledWeight = 0;
        var timer = Stopwatch.StartNew();
        foreach (var item in selected)
        {
            ct.ThrowIfCancellationRequested();
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, item.SourceId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Timeline clip '{item.Id}' references missing source '{item.SourceId}'.");
            // The local media resolver is tried first. If it finds nothing, the saved state's
            // LocalFile is used when that file still exists.
            var input = SourceLocalMediaResolver.FindExistingMedia(ws, source);
            if (string.IsNullOrWhiteSpace(input) && state.Sources.TryGetValue(source.Id, out var oldState) &&
                !string.IsNullOrWhiteSpace(oldState.LocalFile))
            {
                var legacy = ws.Resolve(oldState.LocalFile);
                if (File.Exists(legacy)) input = legacy;
            }
            if (string.IsNullOrWhiteSpace(input) || !File.Exists(input))
                return PlatformCommandResult.Fail("Selected Timeline clip '" + item.Id + "' has no local production media. Download Required Footage first, then retry the AI upscale.");

            var sourceProbe = await probe.ProbeAsync(input, ct).ConfigureAwait(false);
            if (sourceProbe.Width <= 0 || sourceProbe.Height <= 0)
                return PlatformCommandResult.Fail("Could not determine video dimensions for selected Timeline clip '" + item.Id + "'.");
            // Source seconds used equal the row's duration times its speed. For example, 4 s at
            // 1.5× uses 6 s of source. When the source is 10 s long and the row starts at 7 s,
            // only 3 s are available, so 3 s are cut.
            var start = Math.Max(0, item.SourceStart);
            var itemDuration = Math.Max(0.05, item.Duration * Math.Max(0.0001, item.Speed));
            // The check applies only when the probe reported a duration above 0.05 s. Otherwise
            // the full speed-adjusted duration is trusted.
            if (sourceProbe.DurationSeconds > 0.05 && start >= sourceProbe.DurationSeconds - 0.01)
                return PlatformCommandResult.Fail($"Timeline clip '{item.Id}' starts at {start:0.###}s, beyond its local source duration {sourceProbe.DurationSeconds:0.###}s.");
            var available = sourceProbe.DurationSeconds > 0.05 ? Math.Max(0.05, sourceProbe.DurationSeconds - start) : itemDuration;
            var sourceDuration = Math.Min(itemDuration, available);
            var safeId = FcHash.SafeFileName(item.Id);
            var tempInput = Path.Combine(workDir, safeId + ".input.mp4");
            var output = Path.Combine(outputDir, safeId + "__manual_ai.mp4");
            try { if (File.Exists(tempInput)) File.Delete(tempInput); } catch { }
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            AiUpscaleOutputRecipeStore.DeleteMarker(output);

            EmitLog($"Manual Timeline AI upscale: {item.Id} uses only {start:0.###}–{start + sourceDuration:0.###}s from '{source.Id}'; the full source will not be processed.");
            Progress("AI selected clip upscale", item.Id + " • extracting exact Timeline range", settledWeight / totalWeight, timer.Elapsed);
            // Seeking before -i and re-encoding the video (instead of stream copying) makes the
            // cut start at the requested time rather than at the nearest keyframe. The first video
            // stream is mapped and audio is optional; CRF 10 keeps the cut close to lossless for
            // the upscaler.
            var extractCode = await runner.RunAsync(_tools.FfmpegPath!, new[]
            {
                "-y", "-hide_banner", "-loglevel", "error", "-ss", start.ToString("0.###", CultureInfo.InvariantCulture),
                "-t", sourceDuration.ToString("0.###", CultureInfo.InvariantCulture), "-i", input, "-map", "0:v:0", "-map", "0:a?",
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "10", "-c:a", "aac", "-b:a", "192k",
                "-movflags", "+faststart", tempInput
            }, ct).ConfigureAwait(false);
            // A non-zero exit code, a missing file, or a file under 1024 bytes all count as a
            // failed cut.
            if (extractCode != 0 || !File.Exists(tempInput) || new FileInfo(tempInput).Length < 1024)
                return PlatformCommandResult.Fail("FFmpeg could not materialize the exact Timeline range for '" + item.Id + "'.");

            var tempProbe = await probe.ProbeAsync(tempInput, ct).ConfigureAwait(false);
            var minHeight = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight);
            // The target height is at least 1080, at least the project or source minimum, and
            // never below the clip's own height. The DoubleSize/UltraHd2160 rule is then the same
            // doubling test as for quality review.
            var targetHeight = Math.Max(tempProbe.Height, Math.Max(1080, minHeight));
            var target = tempProbe.Height * 2 >= targetHeight
                ? AiVideoUpscaleTarget.DoubleSize : AiVideoUpscaleTarget.UltraHd2160;
            // localSettled is a copy, so a progress callback delivered late still measures from
            // where this row started.
            double localWeight = Math.Max(0.25, item.Duration), localSettled = settledWeight;
            var aiProgress = new Progress<AiVideoUpscaleProgress>(p =>
            {
                var itemFraction = Math.Clamp(p.OverallPercent / 100d, 0, 1);
                var overallFraction = Math.Clamp((localSettled + localWeight * itemFraction) / totalWeight, 0, 1);
                // Only the engine's estimate for the current row is shown; unlike the
                // quality-review path, no total across rows is computed here.
                TimeSpan? eta = p.EstimatedRemainingSeconds is { } seconds
                    ? TimeSpan.FromSeconds(Math.Max(0, seconds))
                    : null;
                Progress("AI selected clip upscale", item.Id + " • " + p.Stage, overallFraction, timer.Elapsed, eta);
            });
            await upscaler.UpscaleAsync(tempInput, output, aiProfile, target, ct, aiProgress,
                AiUpscaleResumeMode.Restart, targetHeight).ConfigureAwait(false);
            var aiInfo = await probe.ProbeAsync(output, ct).ConfigureAwait(false);
            // A zero width or a height below the target throws, so nothing from this request is
            // saved.
            if (aiInfo.Width <= 0 || aiInfo.Height < targetHeight)
                throw new InvalidOperationException($"AI upscale for '{item.Id}' produced {aiInfo.Height}p, below target {targetHeight}p.");

            // Register the output as a new derived source with its own production-ready
            // state. The selected row is remapped below to this source and a zero local
            // source-time offset, so the resulting clip starts exactly at that within-source
            // timestamp and does not inherit an artificial quality-review timeline gap.
            var relativeOutput = Path.GetRelativePath(ws.Root, output).Replace('\\', '/');

            // Reuse an existing source only when it already points at this
            // exact output file.
            var usedStart = SourceTimeService.ResolveOriginalPoint(project, source.Id, start);
            var usedEnd = SourceTimeService.ResolveOriginalPoint(project, source.Id, start + sourceDuration);
            // If the cut's start and end map to the same original source, the mapped end is used.
            // Otherwise the original range is taken as the mapped start plus the cut duration.
            var originalRangeEnd = string.Equals(usedStart.OriginalSourceId, usedEnd.OriginalSourceId, StringComparison.OrdinalIgnoreCase)
                ? usedEnd.OriginalTime
                : usedStart.OriginalTime + sourceDuration;
            // Named from source id, row id and output height. A clashing id gets _2, _3 and so on,
            // unless an existing source already points at this output file and is reused.
            var expectedDerivedId = $"{source.Id}__{safeId}__ai_{aiInfo.Height}p";
            var target2 = project.Sources.FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(x.LocalFile) &&
                string.Equals(NormalizeProjectPath(x.LocalFile!), NormalizeProjectPath(relativeOutput), StringComparison.OrdinalIgnoreCase));
            if (target2 is null)
            {
                var newId = expectedDerivedId;
                for (int suffix = 2; project.Sources.Any(x => string.Equals(x.Id, newId, StringComparison.OrdinalIgnoreCase)); suffix++)
                    newId = $"{expectedDerivedId}_{suffix}";
                target2 = new FcSource { Id = newId };
            }
            // A reused source is changed in memory here, before the backup, but the project is
            // written only after every row succeeds.
            target2.Title = string.IsNullOrWhiteSpace(source.Title) ? item.Id + " — AI upscaled" : source.Title + " — " + item.Id + " — AI upscaled";
            target2.Url = source.Url;
            target2.LocalFile = relativeOutput;
            target2.Credit = source.Credit;
            target2.CreditUrl = source.CreditUrl;
            target2.PreferredHeight = Math.Max(source.PreferredHeight, aiInfo.Height);
            target2.MinHeight = source.MinHeight;
            target2.AllowBelowMinimum = false;
            target2.QualityReviewPending = false;
            target2.DerivedFromSourceId = source.Id;
            target2.DerivedRangeStart = start;
            target2.DerivedRangeEnd = start + sourceDuration;
            target2.OriginalSourceId = usedStart.OriginalSourceId;
            target2.OriginalRangeStart = usedStart.OriginalTime;
            target2.OriginalRangeEnd = originalRangeEnd;
            // The derived file begins at the cut's start, so its local time origin is zero. The
            // row's SourceStart is set to zero to match when the changes are applied.
            target2.LocalTimeOrigin = 0;
            target2.Notes = $"Manually AI-upscaled exact Timeline range for '{item.Id}' from source '{source.Id}' to {aiInfo.Height}p using {AiModeLabel(aiProfile)}. Full source was not processed.";

            var derivedState = new FcSourceState
            {
                LocalFile = relativeOutput, DownloadedUtc = DateTime.UtcNow, DurationSeconds = aiInfo.DurationSeconds,
                Width = aiInfo.Width, Height = aiInfo.Height, Fps = aiInfo.Fps, SourceUrl = source.Url ?? ""
            };
            // Nothing has been saved yet. A failure on a later row returns or throws and leaves
            // the project file unchanged, while earlier outputs remain on disk.
            prepared.Add((item, source, target2, derivedState, tempInput));
            settledWeight += localWeight;
            Progress("AI selected clip upscale", item.Id + " upgraded ✓", settledWeight / totalWeight, timer.Elapsed);
        }

        // Taken after every row has been processed and before the save, so it holds the version
        // without any of these changes.
        var backup = CreateProjectOperationBackup(ws, "BEFORE_MANUAL_TIMELINE_AI_UPSCALE");
        foreach (var result in prepared)
        {
            // A new derived source is inserted right after its original, or appended when the
            // original is not in the list. A source found by reference or by id is not added
            // again.
            if (!project.Sources.Any(x => ReferenceEquals(x, result.Derived) ||
                                          string.Equals(x.Id, result.Derived.Id, StringComparison.OrdinalIgnoreCase)))
            {
                var originalIndex = project.Sources.FindIndex(x => string.Equals(x.Id, result.OriginalSource.Id, StringComparison.OrdinalIgnoreCase));
                if (originalIndex >= 0) project.Sources.Insert(originalIndex + 1, result.Derived);
                else project.Sources.Add(result.Derived);
            }
            state.Sources[result.Derived.Id] = result.State;
            // The row now points at the derived file from its beginning. Rendered verification is
            // cleared and any auto-match is marked unverified and unresolved, so later QA checks
            // the new media again.
            result.Item.SourceId = result.Derived.Id;
            result.Item.SourceStart = 0;
            result.Item.RenderedVerification = null;
            if (result.Item.EditorialAutoMatch is not null)
            {
                result.Item.EditorialAutoMatch.RenderedResultVerified = false;
                result.Item.EditorialAutoMatch.Status = "unresolved";
            }
            result.Item.Notes = AppendNote(result.Item.Notes,
                "Manual AI upscale applied to this Timeline row only; exact source range preserved from '" + result.OriginalSource.Id + "'.");
        }
        ws.SaveState(state);
        FcJson.Save(ws.ProjectFile, project);
        // The temporary cuts are deleted only after the save succeeded, and delete failures are
        // ignored.
        foreach (var result in prepared)
        {
            try { if (File.Exists(result.TempInput)) File.Delete(result.TempInput); } catch { }
        }
        timer.Stop();
        Progress("AI selected clip upscale", "Complete", 1, timer.Elapsed, TimeSpan.Zero);
        return new PlatformCommandResult(true,
            $"AI upscale complete for {prepared.Count} selected Timeline clip(s). Only their exact used ranges were processed and remapped; full source files and other Timeline rows were left unchanged. Output is at least 1080p / the project minimum. Backup: {Path.GetFileName(backup)}.",
            null,
            true);
    }

    /// <summary>
    /// Reuses .quality_ai.mp4 files from earlier runs without running the upscaler again. Each
    /// selected source is either prepared or skipped with a reason. The request fails only when
    /// none can be used; otherwise the skip reasons are added to the success message.
    /// </summary>
    private async Task<PlatformCommandResult> UseExistingQualityAiClipsAsync(
        PlatformCommandRequest request,
        CancellationToken ct)
    {
        var ids = ParseSelectedSourceIds(request);
        if (ids.Count == 0)
            return PlatformCommandResult.Fail("Select one or more Timeline quality-review clips first.");
        var (ws, project) = RequireRenderProject(request.ProjectPath);
        var state = ws.LoadState();
        var selected = project.Sources
            .Where(x => ids.Contains(x.Id, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        if (selected.Length == 0) return PlatformCommandResult.Fail("None of the selected Timeline source IDs exist in the project.");

        var probe = new MediaProbeService(_tools, EmitLog);
        var prepared = new List<(FcSource Source, FcSourceState State, string Relative, ProbeInfo Info, int Required)>();
        var missing = new List<string>();
        foreach (var source in selected)
        {
            ct.ThrowIfCancellationRequested();
            if (!state.Sources.TryGetValue(source.Id, out var saved))
            {
                missing.Add(source.Id + ": no local production-media state");
                continue;
            }
            var required = Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight);
            // A source whose id already contains "__ai_" and whose saved height meets the
            // requirement is skipped as already upgraded.
            if (source.Id.Contains("__ai_", StringComparison.OrdinalIgnoreCase) &&
                saved.Height >= required)
            {
                missing.Add(source.Id + ": already uses a production-ready AI derived source");
                continue;
            }
            var local = ws.Resolve(saved.LocalFile);
            string output;
            // If the state already points at an existing AI file, that file is used. Otherwise the
            // sibling name is derived from the review clip, which must itself exist.
            if (saved.LocalFile.EndsWith(".quality_ai.mp4", StringComparison.OrdinalIgnoreCase) &&
                File.Exists(local))
            {
                output = local;
            }
            else
            {
                if (!File.Exists(local))
                {
                    missing.Add(source.Id + ": review clip is missing");
                    continue;
                }
                output = Path.Combine(Path.GetDirectoryName(local)!,
                    Path.GetFileNameWithoutExtension(local) + ".quality_ai.mp4");
            }
            if (!File.Exists(output))
            {
                missing.Add(source.Id + ": no existing .quality_ai.mp4 was found");
                continue;
            }
            // Only files that the recipe store marks as verified for the current recipe are
            // accepted. Other files are skipped with the reason given in the message.
            if (!AiUpscaleOutputRecipeStore.IsVerifiedCurrent(output))
            {
                missing.Add(source.Id + ": existing AI file is legacy/unverified and will not be reused because older Best Quality output could contain tiled/mosaic corruption; regenerate it with the current AI recipe");
                continue;
            }
            var info = await probe.ProbeAsync(output, ct).ConfigureAwait(false);
            if (info.Height < required)
            {
                missing.Add($"{source.Id}: existing AI file is only {info.Height}p; required ≥{required}p");
                continue;
            }
            var relative = Path.GetRelativePath(ws.Root, output).Replace('\\', '/');
            prepared.Add((source, saved, relative, info, required));
        }
        if (prepared.Count == 0)
        {
            var skipped = missing.Count == 0 ? "" : "\n\n" + string.Join("\n", missing.Select(x => "• " + x));
            return PlatformCommandResult.Fail(
                "No usable existing AI-upgraded file was found for the selected review clip(s)." + skipped);
        }

        // As elsewhere, the backup is taken before the save, so it holds the file as it was before
        // these changes.
        var backup = CreateProjectOperationBackup(ws, "BEFORE_USE_EXISTING_QUALITY_AI");
        int remapped = 0, createdSources = 0;
        foreach (var result in prepared)
        {
            // The profile is inferred from the source's notes only so that a newly created derived
            // source records a label in its note.
            var profile = InferAiProfileFromNotes(result.Source.Notes);
            var replacement = CreateOrReuseQualityAiSource(
                project, state, result.Source, result.State, result.Relative,
                result.Info, result.Required, profile);
            // Remapping runs for every prepared item. RemapTimelineSource returns 0 when both ids
            // are equal, so a reused source with the same id changes no rows.
            remapped += RemapTimelineSource(project, result.Source.Id, replacement.Id);
            if (!string.Equals(replacement.Id, result.Source.Id, StringComparison.OrdinalIgnoreCase))
            {
                createdSources++;
                result.Source.QualityReviewPending = false;
                result.Source.AllowBelowMinimum = false;
                result.Source.Notes = AppendNote(result.Source.Notes,
                    "Superseded by existing AI-upscaled derived source '" + replacement.Id + "'.");
            }
        }
        ws.SaveState(state);
        FcJson.Save(ws.ProjectFile, project);
        var skippedText = missing.Count == 0
            ? ""
            : $"\n\nSkipped {missing.Count} source(s):\n" + string.Join("\n", missing.Select(x => "• " + x));
        return new PlatformCommandResult(true,
            $"Existing AI-upgraded media applied. Created/reused {createdSources} production-ready source(s) and remapped {remapped} Timeline row(s). Backup: {Path.GetFileName(backup)}." +
            skippedText,
            null,
            true);
    }

    /// <summary>
    /// Finds another source whose LocalFile already points at this output, ignoring slash style and
    /// case, and updates it. Otherwise it creates one named source__ai_&lt;height&gt;p, using the
    /// larger of required and measured height and adding _2, _3 on clashes, for example
    /// clip__ai_2160p. In both cases the state entry for the returned source is replaced with the
    /// probed values.
    /// </summary>
    private static FcSource CreateOrReuseQualityAiSource(
        FcProject project,
        FcProjectState state,
        FcSource source,
        FcSourceState sourceState,
        string relativeOutput,
        ProbeInfo info,
        int requiredHeight,
        AiUpscaleProfile profile)
    {
        var replacement = project.Sources.FirstOrDefault(
            x => !string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase) &&
                 !string.IsNullOrWhiteSpace(x.LocalFile) &&
                 string.Equals(
                     NormalizeProjectPath(x.LocalFile),
                     NormalizeProjectPath(relativeOutput),
                     StringComparison.OrdinalIgnoreCase));
        if (replacement is null)
        {
            // With a requirement of 1080 and a measured height of 2160 the base id is
            // "<source>__ai_2160p". With a measured height of 1080 it is "<source>__ai_1080p".
            var baseId = $"{source.Id}__ai_{Math.Max(requiredHeight, info.Height)}p";
            var newId = baseId;
            for (int suffix = 2;
                 project.Sources.Any(x => string.Equals(x.Id, newId, StringComparison.OrdinalIgnoreCase));
                 suffix++)
                newId = $"{baseId}_{suffix}";
            // Derivation and original-range fields are copied from the source, so a derived source
            // upscaled again keeps pointing at the same original footage and time range.
            replacement = new FcSource
            {
                Id = newId,
                Title = string.IsNullOrWhiteSpace(source.Title)
                    ? source.Id + " — AI upscaled"
                    : source.Title + " — AI upscaled",
                Url = source.Url,
                LocalFile = relativeOutput,
                Credit = source.Credit,
                CreditUrl = source.CreditUrl,
                PreferredHeight = Math.Max(source.PreferredHeight, info.Height),
                MinHeight = source.MinHeight,
                AllowBelowMinimum = false,
                QualityReviewPending = false,
                DerivedFromSourceId = source.DerivedFromSourceId,
                DerivedRangeStart = source.DerivedRangeStart,
                DerivedRangeEnd = source.DerivedRangeEnd,
                OriginalSourceId = source.OriginalSourceId,
                OriginalRangeStart = source.OriginalRangeStart,
                OriginalRangeEnd = source.OriginalRangeEnd,
                LocalTimeOrigin = source.LocalTimeOrigin,
                Notes = AppendNote(source.Notes,
                    $"AI-upscaled derived Required Footage to {info.Height}p (required ≥{requiredHeight}p) using {AiModeLabel(profile)}.")
            };
            // Inserted right after the source it replaces, so it is listed next to the original.
            var originalIndex = project.Sources.FindIndex(
                x => string.Equals(x.Id, source.Id, StringComparison.OrdinalIgnoreCase));
            if (originalIndex >= 0) project.Sources.Insert(originalIndex + 1, replacement);
            else project.Sources.Add(replacement);
        }
        else
        {
            replacement.LocalFile = relativeOutput;
            replacement.QualityReviewPending = false;
            replacement.AllowBelowMinimum = false;
            replacement.Notes = AppendNote(replacement.Notes,
                $"AI-upscaled production media validated at {info.Height}p.");
        }
        state.Sources[replacement.Id] = new FcSourceState
        {
            LocalFile = relativeOutput,
            DownloadedUtc = DateTime.UtcNow,
            DurationSeconds = info.DurationSeconds,
            Width = info.Width,
            Height = info.Height,
            Fps = info.Fps,
            SourceUrl = sourceState.SourceUrl
        };
        return replacement;
    }

    /// <summary>
    /// Returns how many rows were repointed. Ids are matched ignoring case, and equal from and to
    /// ids change nothing.
    /// </summary>
    private static int RemapTimelineSource(FcProject project, string fromSourceId, string toSourceId)
    {
        if (string.Equals(fromSourceId, toSourceId, StringComparison.OrdinalIgnoreCase)) return 0;
        int count = 0;
        foreach (var item in project.Timeline.Where(x =>
                     string.Equals(x.SourceId, fromSourceId, StringComparison.OrdinalIgnoreCase)))
        {
            item.SourceId = toSourceId;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Only slashes and surrounding whitespace are normalised; callers compare the results ignoring
    /// case.
    /// </summary>
    private static string NormalizeProjectPath(string path) => path.Replace('\\', '/').Trim();

    /// <summary>
    /// For example, "Old note. " plus "New." gives "Old note. New.". A null or blank existing note
    /// gives just the trimmed new note.
    /// </summary>
    private static string AppendNote(string? existing, string note)
    {
        var current = (existing ?? "").Trim();
        return string.IsNullOrWhiteSpace(current)
            ? note.Trim()
            : current + " " + note.Trim();
    }

    /// <summary>
    /// Looks for the short labels from AiModeLabel, accepting either an en dash or a hyphen in the
    /// game label. The game label is checked before the anime label; notes matching neither give
    /// General.
    /// </summary>
    private static AiUpscaleProfile InferAiProfileFromNotes(string? notes)
    {
        if (notes?.Contains("Game – Fidelity / UI Safe", StringComparison.OrdinalIgnoreCase) == true ||
            notes?.Contains("Game - Fidelity / UI Safe", StringComparison.OrdinalIgnoreCase) == true)
            return AiUpscaleProfile.GameFidelity;
        if (notes?.Contains("Fast 2D / Anime", StringComparison.OrdinalIgnoreCase) == true)
            return AiUpscaleProfile.AnimeSprite;
        return AiUpscaleProfile.General;
    }

    /// <summary>
    /// For each selected source with a known measured height: at or above the threshold both flags
    /// are cleared; below it the source is marked approved below minimum and a note is added.
    /// Sources with no state or an unknown height are left alone. If none changed the request
    /// fails; otherwise a backup is taken and the project saved.
    /// </summary>
    private PlatformCommandResult ApproveQualityReviewClips(PlatformCommandRequest request)
    {
        var ids = ParseSelectedSourceIds(request);
        if (ids.Count == 0)
            return PlatformCommandResult.Fail("Select one or more Timeline clips marked Quality review pending first.");
        var (ws, project) = RequireRenderProject(request.ProjectPath);
        var state = ws.LoadState();
        int changed = 0;
        foreach (var source in project.Sources.Where(x => ids.Contains(x.Id, StringComparer.OrdinalIgnoreCase)))
        {
            if (!state.Sources.TryGetValue(source.Id, out var measured) || measured.Height <= 0)
                continue;
            // This threshold has a floor of 1080. For example, a 720p clip with a project minimum
            // of 720 is still below the 1080 floor, so it is approved below minimum rather than
            // cleared.
            var required = Math.Max(1080, Math.Max(source.MinHeight, project.QualityRules.MinimumSourceHeight));
            if (measured.Height >= required)
            {
                source.QualityReviewPending = false;
                source.AllowBelowMinimum = false;
            }
            else
            {
                // The user reviewed the replacement-search result and explicitly
                // chose not to wait for genuinely higher-quality material. Keep the
                // issue visible as a product-quality preflight warning rather than
                // presenting it as technically unresolved every time the project opens.
                source.QualityReviewPending = false;
                source.AllowBelowMinimum = true;
                // The note is added by direct concatenation, so a null note becomes an empty
                // string and the new text starts with a space.
                source.Notes = (source.Notes ?? "").Trim() +
                               $" Explicitly approved after Timeline review at {measured.Height}p below normal minimum {required}p.";
            }
            changed++;
        }
        if (changed == 0)
            return PlatformCommandResult.Fail("None of the selected sources have verified local media that can receive a quality decision.");
        var backup = CreateProjectOperationBackup(ws, "BEFORE_QUALITY_APPROVAL");
        FcJson.Save(ws.ProjectFile, project);
        return new PlatformCommandResult(true,
            $"Approved {changed} selected quality-review clip(s). Below-minimum clips remain visible as Technical Preflight warnings. Backup: {Path.GetFileName(backup)}.",
            null,
            true);
    }

    /// <summary>
    /// Copies the project file as it is on disk into the backups directory, named with the tag and
    /// a local timestamp to the millisecond, for example
    /// Name_BEFORE_QUALITY_APPROVAL_20240101_120000_000.ext. An existing file with the same name is
    /// overwritten.
    /// </summary>
    private static string CreateProjectOperationBackup(Workspace ws, string tag)
    {
        Directory.CreateDirectory(ws.BackupsDir);
        var name = Path.GetFileNameWithoutExtension(ws.ProjectFile);
        var ext = Path.GetExtension(ws.ProjectFile);
        var dest = Path.Combine(ws.BackupsDir,
            $"{name}_{tag}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ext}");
        File.Copy(ws.ProjectFile, dest, true);
        return dest;
    }

    /// <summary>
    /// Semantic projects get an analysis-readiness check per source; render-ready projects get the
    /// renderer's preflight after narration has been assembled. Every issue is logged, but only the
    /// first 80 appear in the returned message. The result is successful only when no issue starts
    /// with ERROR:.
    /// </summary>
    private async Task<PlatformCommandResult> PreflightAsync(string? projectPath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var path = RequireProjectPath(projectPath);
        var ws = new Workspace(path);
        var document = ProjectDocument.Load(path);
        var state = ws.LoadState();
        var issues = new List<string>();

        if (document.Kind == ProjectRecipeKind.SemanticDirector)
        {
            var scout = new SourceScoutService(ws, _tools, EmitLog);
            foreach (var source in document.SemanticProject!.Sources)
            {
                // Production-ready means a saved state entry whose LocalFile resolves to an
                // existing file. Only sources that are not production-ready have their scout
                // manifest loaded.
                var productionReady = state.Sources.TryGetValue(source.Id, out var current) &&
                                      !string.IsNullOrWhiteSpace(current.LocalFile) &&
                                      File.Exists(ws.Resolve(current.LocalFile));
                var manifest = productionReady ? null : scout.TryLoad(source.Id, source.Url);
                if (!productionReady && manifest is null)
                    issues.Add("ERROR: source '" + source.Id +
                               "' is not analysis-ready. Run Scout Sources for Analysis or Download Full Sources.");
                else if (productionReady)
                    issues.Add("INFO: source '" + source.Id + "' is analysis-ready from local production media.");
                else issues.Add($"INFO: source '{source.Id}' is analysis-ready from {(manifest!.Kind.Equals("storyboard", StringComparison.OrdinalIgnoreCase) ? "remote storyboard" : "low-resolution proxy")}.");
                // Checked separately from readiness, so a downloaded source without download
                // windows still reports an error.
                if (source.DownloadWindows.Count == 0)
                    issues.Add("ERROR: source '" + source.Id + "' has no bounded downloadWindows/search windows for scene analysis.");
            }
            var errors = issues.Count(x => x.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
            foreach (var issue in issues) EmitLog(issue);
            var summary = errors == 0
                ? "Technical preflight passed. Semantic sources are analysis-ready; next: Create Scene Analysis."
                : $"Technical preflight found {errors} error(s).";
            return new PlatformCommandResult(errors == 0,
                summary + "\n\n" + string.Join("\n", issues.Take(80)));
        }

        var project = document.RenderProject!;
        // Narration is built and the project saved before preflight runs, so this check can change
        // the project file.
        await new NarrationAssemblyService(ws, _tools, EmitLog)
            .EnsureBuiltAsync(project, saveProject: true, ct).ConfigureAwait(false);
        var renderer = new RendererService(ws, _tools, EmitLog);
        issues.AddRange(renderer.Preflight(project, state, false));
        var errorCount = issues.Count(x => x.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase));
        var warningCount = issues.Count(x => x.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase));
        foreach (var issue in issues) EmitLog(issue);
        var prefix = errorCount > 0
            ? $"Technical preflight found {errorCount} error(s) and {warningCount} warning(s)."
            : warningCount > 0
                ? $"Technical preflight passed with {warningCount} warning(s)."
                : "Technical preflight passed with no blocking issues.";
        return new PlatformCommandResult(errorCount == 0,
            prefix + "\n\n" + string.Join("\n", issues.Take(80)));
    }

    /// <summary>
    /// Always returns Ok. Issue lines come first, followed by an INFO line with percentages and
    /// counts such as "text cards 12.5% (4)".
    /// </summary>
    private PlatformCommandResult PresentationReview(string? projectPath)
    {
        var (ws, project) = RequireRenderProject(projectPath);
        var report = new PresentationQualityService(ws).Analyze(project);
        var lines = report.Issues.Select(x => x.ToLogLine()).ToList();
        lines.Add("INFO: text cards " + report.TextCardPercent.ToString("0.#") +
                  "% (" + report.TextCardCount + "), source audio " +
                  report.SourceAudioPercent.ToString("0.#") + "%, BGM ~" +
                  report.MusicBedPercent.ToString("0.#") + "%, narration cues " +
                  report.NarrationCueCount + ", fast cues " + report.FastNarrationCueCount + ".");
        foreach (var line in lines) EmitLog(line);
        return PlatformCommandResult.Ok(
            lines.Count == 0 ? "No obvious presentation risks found." : string.Join("\n", lines));
    }

    /// <summary>
    /// A backup is taken before the service changes the project. The report file is opened through
    /// the shell when it exists, and its path is returned as the output path.
    /// </summary>
    private async Task<PlatformCommandResult> EditorialAutoMatchAsync(string? projectPath, CancellationToken ct)
    {
        var (ws, project) = RequireRenderProject(projectPath);
        var backup = CreateProjectOperationBackup(ws, "BEFORE_EDITORIAL_AUTO_MATCH");
        var service = new EditorialAutoMatchService(
            ws,
            _tools,
            EmitLog,
            (detail, fraction) => Progress("Editorial Auto-Match", detail, fraction));
        var result = await service.RunAsync(project, ct).ConfigureAwait(false);
        if (File.Exists(result.ReportFile))
            Process.Start(new ProcessStartInfo(result.ReportFile) { UseShellExecute = true });
        var text =
            $"Editorial Auto-Match complete: {result.AutomaticallyAccepted}/{result.TotalContracts} automatically accepted; " +
            $"{result.VerifiedFromActionLibrary} reused verified Action Library evidence; " +
            $"{result.NeedsReview} need review; {result.Unresolved} unresolved.\n" +
            $"Backup: {Path.GetFileName(backup)}\n" +
            $"Report: {result.ReportFile}";
        return new PlatformCommandResult(true, text, result.ReportFile, true);
    }

    private async Task<PlatformCommandResult> SceneAnalysisAsync(PlatformCommandRequest request, CancellationToken ct)
    {
        var path = RequireProjectPath(request.ProjectPath);
        var ws = new Workspace(path);
        var document = ProjectDocument.Load(path);
        string outputFile;
        // Without an output argument, the package goes to the project folder as <project
        // name>_SCENE_ANALYSIS.zip.
        if (request.Arguments?.TryGetValue("output", out var o) == true && !string.IsNullOrWhiteSpace(o))
            outputFile = o;
        else outputFile = Path.Combine(ws.Root, Path.GetFileNameWithoutExtension(path) + "_SCENE_ANALYSIS.zip");
        string[]? sourceIds = null;
        // Source ids are separated by '|' here, unlike the other selection arguments. They are
        // passed on only for render-ready projects.
        if (request.Arguments?.TryGetValue("source_ids", out var ids) == true && !string.IsNullOrWhiteSpace(ids))
            sourceIds = ids.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var service = new SceneAnalysisPackageService(ws, _tools, EmitLog, p =>
        {
            // Progress is completed units over total units, or no fraction when the total is zero.
            var f = p.TotalUnits <= 0 ? (double?)null : (double)p.CompletedUnits / p.TotalUnits;
            Progress("Scene Analysis", $"{p.SourceId} / {p.WindowId}: {p.Stage}", f);
        });
        var file = document.Kind == ProjectRecipeKind.SemanticDirector
            ? await service.CreateAsync(document.SemanticProject!, ws.LoadState(), outputFile, ct)
            : await service.CreateAsync(document.RenderProject!, ws.LoadState(), outputFile, sourceIds, ct);
        return PlatformCommandResult.Ok("Scene analysis created.", file);
    }

    /// <summary>
    /// Opens or resumes a job record for the project and profile, and marks it building. Failure
    /// and cancellation update the job status before rethrowing; only a successful build completes
    /// the job.
    /// </summary>
    private async Task<PlatformCommandResult> BuildAi4KDirectAsync(
        PlatformCommandRequest request,
        CancellationToken ct)
    {
        var path = RequireProjectPath(request.ProjectPath);
        var aiProfile = ParseAiUpscaleProfile(request);
        var ws = new Workspace(path);
        var job = AiUpscaleJobStore.OpenProject(path, aiProfile, AiUpscaleResumeMode.Resume);
        AiUpscaleJobStore.Update(job, "Building AI 4K");
        try
        {
            // A direct AI 4K build starts from a clean proxy folder for its
            // build settings.
            var document = ProjectDocument.Load(path);
            if (document.Kind == ProjectRecipeKind.RenderReady)
            {
                var project = document.RenderProject!;
                // A project fps of zero or less is treated as 30. The settings name is the proxy
                // folder that is deleted, so the build starts without cached AI frames.
                var settings = BuildSettings.For(BuildQuality.UltraHDAI, project.Fps <= 0 ? 30 : project.Fps, aiProfile);
                var proxyDir = Path.Combine(ws.WorkDir, settings.Name);
                try { if (Directory.Exists(proxyDir)) Directory.Delete(proxyDir, true); } catch { }
            }
            var result = await BuildAsync(path, BuildQuality.UltraHDAI, ct, aiProfile).ConfigureAwait(false);
            AiUpscaleJobStore.Complete(job);
            return result;
        }
        catch (OperationCanceledException)
        { AiUpscaleJobStore.Update(job, "Paused / cancelled"); throw; }
        catch { AiUpscaleJobStore.Update(job, "Interrupted"); throw; }
    }

    /// <summary>
    /// When the project enables strict visual QA, preview builds first try auto-matching the rows
    /// still lacking proof, and after rendering they verify the output and repair it up to twice.
    /// Final builds refuse to start while blockers remain. Renderer progress is turned into stage
    /// details and a stage-aware ETA.
    /// </summary>
    private async Task<PlatformCommandResult> BuildAsync(
        string? projectPath,
        BuildQuality quality,
        CancellationToken ct,
        AiUpscaleProfile aiProfile = AiUpscaleProfile.General)
    {
        var (ws, project) = RequireRenderProject(projectPath);
        StrictVisualQaService? strictQa = null;
        if (project.StrictVisualQa)
        {
            strictQa = new StrictVisualQaService(ws, _tools, EmitLog, (detail, fraction) =>
                Progress("Strict Visual QA", detail, fraction));
            // Contracts are refreshed first and the project is saved only when the refresh changed
            // at least one.
            if (strictQa.RefreshStrictContracts(project) > 0)
                FcJson.Save(ws.ProjectFile, project);

            // A row lacks proof when its contract is not B-roll and either it is evidence without
            // a verified action lock, or it is non-evidence with no auto-match or an auto-match in
            // review, unresolved or failed.
            var missingContracts = project.Timeline.Where(x =>
                    x.VisualContract is not null &&
                    !VisualRolePolicy.IsBroll(x.VisualContract) &&
                    (VisualRolePolicy.IsEvidence(x.VisualContract)
                        ? x.ActionLock?.Verified != true
                        : x.EditorialAutoMatch is null ||
                          x.EditorialAutoMatch.Status is "review" or "unresolved" or "failed"))
                .ToArray();
            if (quality is BuildQuality.Preview or BuildQuality.PortraitPreview)
            {
                if (missingContracts.Length > 0)
                {
                    // A backup is taken only when preview auto-matching will actually run, since
                    // auto-matching edits the project.
                    CreateProjectOperationBackup(ws, "BEFORE_STRICT_VISUAL_QA");
                    EmitLog("Strict Visual QA: resolving demonstrable narration claims with local candidate pixel checks before Preview.");
                    await new EditorialAutoMatchService(ws, _tools, EmitLog,
                        (detail, fraction) => Progress("Strict Visual QA", detail, fraction))
                        .RunAsync(project, ct).ConfigureAwait(false);
                }
            }
            else
            {
                // Final builds throw if any blocker remains; the first 12 blockers are listed in
                // the message.
                var blockers = await strictQa.GetFinalBlockersAsync(project, ct).ConfigureAwait(false);
                if (blockers.Count > 0)
                    throw new InvalidOperationException(
                        $"Strict Visual QA is enabled and final build is blocked by {blockers.Count} visual proof issue(s). " +
                        "Build Preview first so WELTETEC can run rendered-pixel QA, then fix/review any remaining exceptions.\n" +
                        string.Join("\n", blockers.Take(12)));
            }
        }

        var service = new RendererService(ws, _tools, EmitLog);
        var started = Stopwatch.StartNew();
        var etaEstimator = new ProgressEtaEstimator();
        TimeSpan? currentEta = null;
        var progress = new Progress<RenderBuildProgress>(p =>
        {
            // For example, "Encoding • Segment 3/12: intro • 45%". The segment percent is left out
            // once the overall percent reaches 100, and only the stage is shown when there are no
            // segments.
            var detail = p.SegmentCount <= 0
                ? p.Stage
                : $"{p.Stage} • Segment {p.SegmentIndex}/{p.SegmentCount}" +
                  $"{(string.IsNullOrWhiteSpace(p.SegmentName) ? "" : ": " + p.SegmentName)}" +
                  $"{(p.SegmentPercent is double segmentPercent && p.OverallPercent < 100 ? $" • {segmentPercent:0.#}%" : "")}";
            var elapsedProgress = started.Elapsed;
            var fraction = Math.Clamp(p.OverallPercent / 100d, 0d, 1d);
            // Progress for reused cached segments resets the estimator and hides the ETA, because
            // cache scanning is far faster than real rendering.
            if (p.Stage.Equals("Reusing cached segment", StringComparison.OrdinalIgnoreCase))
            {
                // The persistent-cache reuse probe is a preparation scan, not
                // renderer throughput. Never let it become the displayed ETA.
                etaEstimator.ResetAt(fraction, elapsedProgress);
                currentEta = null;
            }
            else
            {
                // A new stage restarts the estimate. Only progress the renderer marks as measured
                // updates the ETA.
                if (etaEstimator.BeginPhase(p.Stage, fraction, elapsedProgress))
                    currentEta = null;
                if (p.MeasuredProgress)
                    currentEta = etaEstimator.Observe(
                        fraction,
                        elapsedProgress,
                        measured: true,
                        p.Stage);
            }
            // At or above 0.999999 the ETA is shown as zero, so a finished build never shows time
            // left.
            if (fraction >= 0.999999)
                currentEta = TimeSpan.Zero;
            Progress(quality.ToString(), detail,
                fraction, elapsedProgress, currentEta);
        });
        var output = await service.BuildAsync(project, ws.LoadState(), quality, ct, aiProfile, progress).ConfigureAwait(false);
        if (strictQa is { } qaService)
        {
            if (quality is BuildQuality.Preview or BuildQuality.PortraitPreview)
            {
                var qaResult = await qaService.VerifyRenderedAsync(project, output, ct).ConfigureAwait(false);
                // At most two repair passes. Each one reruns auto-match, rebuilds the preview and
                // verifies again, and stops early when no failed check can be repaired. Failures
                // of the whole-video people scan are never treated as repairable.
                for (int repairPass = 1; repairPass <= 2 && !qaResult.AllPassed; repairPass++)
                {
                    var repairableFailures = qaResult.Rows
                        .Where(
                            x => !x.Passed &&
                            x.Available &&
                            !x.SegmentId.Equals(
                                "__whole_video_people__",
                                StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    if (repairableFailures.Length == 0) break;
                    EmitLog($"Strict Visual QA: automatic repair pass {repairPass}/2 for rendered failures.");
                    await new EditorialAutoMatchService(ws, _tools, EmitLog,
                        (detail, fraction) => Progress("Strict Visual QA repair", detail, fraction))
                        .RunAsync(project, ct).ConfigureAwait(false);
                    output = await service.BuildAsync(project, ws.LoadState(), quality, ct, aiProfile, progress)
                        .ConfigureAwait(false);
                    qaResult = await qaService.VerifyRenderedAsync(project, output, ct).ConfigureAwait(false);
                }
                // A preview returns Ok even when QA checks still fail; the message gives the
                // counts and the report path, and the project is flagged as changed by the repair
                // passes.
                return PlatformCommandResult.Ok(qaResult.AllPassed
                        ? $"Build complete: {Path.GetFileName(output)}\nStrict Visual QA passed {qaResult.Passed}/{qaResult.Checked} checks, including the whole-video real-person/facecam scan."
                        : $"Build complete: {Path.GetFileName(output)}\nStrict Visual QA found {qaResult.Failed} failed and {qaResult.Unavailable} unavailable rendered check(s) after automatic repair attempts. Final-quality builds stay blocked until these are resolved.\nReport: {qaResult.ReportFile}",
                    outputPath: output,
                    projectMayHaveChanged: true);
            }
        }
        return PlatformCommandResult.Ok("Build complete: " + Path.GetFileName(output), outputPath: output);
    }

    /// <summary>
    /// Looks only in the Output folder beside the project file, not in subfolders. The most
    /// recently written MP4 is opened through the shell.
    /// </summary>
    private PlatformCommandResult WatchLatestBuild(string? projectPath)
    {
        var path = RequireProjectPath(projectPath);
        var output = Path.Combine(Path.GetDirectoryName(path)!, "Output");
        if (!Directory.Exists(output))
            throw new DirectoryNotFoundException("This project does not have an Output folder yet.");

        var latest = Directory.EnumerateFiles(output, "*.mp4", SearchOption.TopDirectoryOnly)
            .Select(x => new FileInfo(x))
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .FirstOrDefault()
            ?? throw new FileNotFoundException("No rendered MP4 was found in this project's Output folder. Build a preview or final video first.");

        Process.Start(new ProcessStartInfo(latest.FullName) { UseShellExecute = true });
        return PlatformCommandResult.Ok("Opened latest build: " + latest.Name, latest.FullName);
    }

    private async Task<PlatformCommandResult> OpenBrowserReviewAsync(string? projectPath, CancellationToken ct)
    {
        var path = RequireProjectPath(projectPath);
        var document = ProjectDocument.Load(path);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("Browser Review requires a render-ready project.");

        var ws = new Workspace(path);
        Progress("Browser Review", "Checking the current Timeline Review cache…", 0.01);
        // For example, when the renderer reports 50%, the outer progress shows 0.03 + 0.92 × 0.5 =
        // 0.49.
        var review = new Progress<RenderBuildProgress>(p =>
        {
            // Scale the shared renderer's own 0..100% reporting into the
            // 3%..95% range of this outer desktop progress control.
            double fraction = 0.03 + (0.92 * Math.Clamp(p.OverallPercent / 100.0, 0, 1));
            var detail = p.SegmentCount > 0 && p.SegmentIndex > 0
                ? $"{p.Stage} • segment {p.SegmentIndex}/{p.SegmentCount}" +
                  (string.IsNullOrWhiteSpace(p.SegmentName) ? "" : ": " + p.SegmentName)
                : p.Stage;
            Progress("Browser Review", String.IsNullOrWhiteSpace(detail)
                ? "Preparing current Timeline Review…" : detail, fraction);
        });
        // The review session is created with a 24-hour expiry. The result still lists the desktop
        // URL, the LAN URL and the session data when the browser cannot be launched.
        var session = await ReviewSessionService
            .OpenOrCreateLocalTimelineAsync(ws, document.RenderProject, expiryHours: 24, ct, review);
        if (String.IsNullOrWhiteSpace(session.LocalUrl))
            throw new InvalidOperationException("Browser Review was prepared, but no local review URL was available.");

        // Opening the browser is best-effort: a launch failure should not
        // discard an otherwise usable review session. The UI still receives
        // the URL and a fallback message.
        bool launched = true;
        string launchFailure = "";
        try
        {
            Process.Start(new ProcessStartInfo(session.LocalUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            launched = false;
            launchFailure = ex.Message;
            EmitLog("WARNING: Browser Review is ready, but the default browser could not be opened automatically: " + ex.Message);
        }

        Progress("Browser Review", "Ready", 1.0);
        // A blank LAN URL is replaced by advice to use the desktop URL, while the raw empty value
        // is still returned in the data dictionary.
        var lanPhoneAddress = String.IsNullOrWhiteSpace(session.LanUrl)
            ? "Unavailable on the current network; use the desktop URL on this PC."
            : session.LanUrl;
        return PlatformCommandResult.Ok(
            (launched
                ? "Browser Review opened."
                : "Browser Review is ready, but WELTETEC could not open the default browser automatically.") +
            $"\n\nPhone / LAN:\n{lanPhoneAddress}\n\nDesktop:\n{session.LocalUrl}\n\n{session.Message}" +
            (String.IsNullOrWhiteSpace(launchFailure)
                ? "" : "\n\nBrowser launch error: " + launchFailure),
            data: new Dictionary<string, string>
            {
                ["localUrl"] = session.LocalUrl,
                ["lanUrl"] = session.LanUrl,
                ["sessionId"] = session.SessionId,
                ["reviewMode"] = session.ReviewMode
            });
    }

    private PlatformCommandResult OpenProjectFolder(string? projectPath)
    {
        var path = RequireProjectPath(projectPath);
        // The folder path is quoted so that directories with spaces open correctly in Explorer.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\"") { UseShellExecute = true });
        return PlatformCommandResult.Ok("Project folder opened.");
    }

    private static PlatformCommandResult OpenPathLocation(
        IReadOnlyDictionary<string, string>? arguments)
    {
        if (arguments is null ||
            !arguments.TryGetValue("path", out var requested) ||
            string.IsNullOrWhiteSpace(requested))
            throw new InvalidOperationException("No file or folder path was supplied.");

        // Surrounding whitespace and quotes are removed. For a file, Explorer opens with the file
        // selected; for a folder, the folder itself opens; otherwise the parent folder opens, and
        // a missing parent throws.
        var raw = requested.Trim().Trim('"');
        if (File.Exists(raw))
        {
            // A core diagnostic's exact saved filename can legitimately be
            // longer than Windows' legacy 260-character path limit (for long
            // video titles/restart folders). Explorer's /select mode resolves
            // paths differently and can fail on those valid long paths. Open
            // the exact containing folder in that case and state the safe
            // fallback instead of presenting a confusing Explorer error.
            if (raw.Length >= 260)
            {
                var parent = Path.GetDirectoryName(raw);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                {
                    Process.Start(new ProcessStartInfo(parent) { UseShellExecute = true });
                    return PlatformCommandResult.Ok(
                        "Referenced file has a long Windows path; its exact containing folder was opened.");
                }
            }
            Process.Start(new ProcessStartInfo(
                "explorer.exe", "/select,\"" + raw + "\"")
            { UseShellExecute = true });
            return PlatformCommandResult.Ok("Referenced file location opened.");
        }
        if (Directory.Exists(raw))
        {
            Process.Start(new ProcessStartInfo(raw) { UseShellExecute = true });
            return PlatformCommandResult.Ok("Referenced folder opened.");
        }

        // If a generated duplicate/copy was removed, still give the operator
        // the nearest actionable location rather than a dead-end error.
        var parentFolder = Path.GetDirectoryName(raw);
        if (!string.IsNullOrWhiteSpace(parentFolder) && Directory.Exists(parentFolder))
        {
            Process.Start(new ProcessStartInfo(
                "explorer.exe", "\"" + parentFolder + "\"")
            { UseShellExecute = true });
            return PlatformCommandResult.Ok(
                "The referenced file is no longer present; its containing folder was opened instead.");
        }
        throw new FileNotFoundException(
            "The file or folder referenced by this diagnostic no longer exists.", raw);
    }

    private PlatformCommandResult OpenSourceUrl(string? projectPath, string? sourceId)
    {
        var (_, project) = RequireRenderProject(projectPath);
        // Sources are matched ignoring case, and the URL is handed to the shell, so the default
        // handler for that URL opens it.
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Select a source first.");
        if (string.IsNullOrWhiteSpace(source.Url))
            throw new InvalidOperationException("The selected source has no URL.");
        Process.Start(new ProcessStartInfo(source.Url) { UseShellExecute = true });
        return PlatformCommandResult.Ok("Source opened in browser.");
    }

    private PlatformCommandResult OpenSourceFile(string? projectPath, string? sourceId, bool selectOnly)
    {
        // Throws when the source has not been downloaded. selectOnly opens Explorer with the file
        // selected; otherwise the file opens in its associated application.
        var local = ResolveSourcePath(projectPath, sourceId);
        if (selectOnly)
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + local + "\"") { UseShellExecute = true });
        else
            Process.Start(new ProcessStartInfo(local) { UseShellExecute = true });
        return PlatformCommandResult.Ok(selectOnly ? "Source location opened." : "Source opened.");
    }

    private PlatformCommandResult OpenTimelineSourceFile(string? projectPath, string? segmentId, bool selectOnly)
    {
        var (_, project) = RequireRenderProject(projectPath);
        // The row is matched ignoring case, and the work is passed on using the row's source id.
        var segment = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, segmentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Select a timeline item first.");
        if (string.IsNullOrWhiteSpace(segment.SourceId))
            throw new InvalidOperationException("The selected timeline item has no source.");
        return OpenSourceFile(projectPath, segment.SourceId, selectOnly);
    }

    private void TrackLocalProject(string? projectPath)
    {
        // A blank path clears the tracked project. The heartbeat is published at once, so the
        // coordinator sees the change before the next timer tick.
        _localProjectPath = string.IsNullOrWhiteSpace(projectPath)
            ? null : Path.GetFullPath(projectPath);
        BridgeInstanceCoordinator.PublishUiHeartbeat(_localProjectPath);
    }

    private void PublishChatOwnerProject(string? projectPath)
    {
        // Only the broker-owning window publishes. The same path, ignoring case, is published only
        // once, until a caller clears _lastPublishedChatProject.
        if (!BridgeInstanceCoordinator.IsUiOwner) return;
        var normalized = string.IsNullOrWhiteSpace(projectPath)
            ? null : Path.GetFullPath(projectPath);
        if (string.Equals(_lastPublishedChatProject, normalized, StringComparison.OrdinalIgnoreCase))
            return;
        McpBridgeRuntime.SetCurrentProject(normalized);
        _lastPublishedChatProject = normalized;
    }

    private void EnsureBackgroundHost(
        string? projectPath,
        bool forceRestart = false)
    {
        // Returns quietly when the host executable is absent from the application layout, unlike
        // the tool launches, which throw in that case.
        var hostPath = Path.Combine(AppContext.BaseDirectory,
            "WindowsHost", "WelleTro.WindowsHost.exe");
        if (!File.Exists(hostPath)) return;
        var normalized = string.IsNullOrWhiteSpace(projectPath)
            ? null : Path.GetFullPath(projectPath);
        // The project is published to the bridge before the host check, so an owner window updates
        // its project even when the host keeps running.
        PublishChatOwnerProject(normalized);
        // A live host is kept; only the recorded project changes.
        if (!forceRestart && _backgroundHost is { HasExited: false })
        {
            _backgroundProject = normalized;
            return;
        }
        try
        {
            // Only a forced restart or a missing/exited host replaces the
            // shared MCP host process.
            if (_backgroundHost is { HasExited: false })
                _backgroundHost.Kill(entireProcessTree: true);
            if (_backgroundHost is not null)
                ProcessRunner.UnregisterOwnedProcess(_backgroundHost);
            _backgroundHost?.Dispose();
        }
        catch { }

        var startInfo = new ProcessStartInfo(hostPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The owner's executable, process id and instance id are passed both as environment
        // variables and as arguments. The project is added only when one is known.
        startInfo.Environment["WELTETEC_PRIMARY_EXE"] = Path.Combine(
            AppContext.BaseDirectory, "WelleTro.exe");
        startInfo.Environment["WELTETEC_UI_OWNER_PID"] = Environment.ProcessId.ToString();
        startInfo.Environment["WELTETEC_UI_INSTANCE_ID"] = _instanceId;
        startInfo.ArgumentList.Add("--background-host");
        startInfo.ArgumentList.Add("--owner-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--owner-instance-id");
        startInfo.ArgumentList.Add(_instanceId);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            startInfo.ArgumentList.Add("--project");
            startInfo.ArgumentList.Add(normalized);
        }
        try
        {
            // The field is updated even if Start returns null, so the next call sees no running
            // host and tries again.
            var process = Process.Start(startInfo);
            _backgroundHost = process;
            if (process is not null)
            {
                // Raising events is enabled before the Exited handler is attached. The handler
                // unregisters the host when it ends on its own.
                process.EnableRaisingEvents = true;
                ProcessRunner.RegisterOwnedProcess(process);
                process.Exited += (_, _) =>
                    ProcessRunner.UnregisterOwnedProcess(process);
            }
            _backgroundProject = normalized;
        }
        catch (Exception ex)
        {
            EmitLog("ChatGPT background host could not start: " + ex.Message);
        }
    }

    /// <summary>
    /// Keeps at most one integration sidecar. If the previous one is still running the launch is
    /// skipped, yet the method still returns the "opened" message. A host that has exited, or whose
    /// state cannot be read, is disposed and replaced.
    /// </summary>
    private async Task<PlatformCommandResult> LaunchChatIntegrationSidecarAsync(
        PlatformCommandRequest request,
        CancellationToken ct)
    {
        // Actual ProcessStartInfo/Start execution remains off the Avalonia
        // thread.
        await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            lock (_chatIntegrationGate)
            {
                if (_chatIntegrationHost is not null)
                {
                    try
                    {
                        if (!_chatIntegrationHost.HasExited) return;
                    }
                    catch { }
                    try { _chatIntegrationHost.Dispose(); }
                    catch { }
                    _chatIntegrationHost = null;
                }
            }

            var hostPath = Path.Combine(AppContext.BaseDirectory,
                "WindowsHost", "WelleTro.WindowsHost.exe");
            if (!File.Exists(hostPath))
                throw new FileNotFoundException(
                    "The Windows media/tool helper is missing from this application layout. Rebuild WELTETEC or run BUILD_RELEASE.cmd.",
                    hostPath);

            var startInfo = new ProcessStartInfo(hostPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.Environment["WELTETEC_PRIMARY_EXE"] = Path.Combine(
                AppContext.BaseDirectory, "WelleTro.exe");
            startInfo.Environment["WELTETEC_UI_OWNER_PID"] = Environment.ProcessId.ToString();
            startInfo.Environment["WELTETEC_UI_INSTANCE_ID"] = _instanceId;
            startInfo.ArgumentList.Add("--tool");
            startInfo.ArgumentList.Add(request.Command);
            startInfo.ArgumentList.Add("--owner-pid");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            startInfo.ArgumentList.Add("--owner-instance-id");
            startInfo.ArgumentList.Add(_instanceId);
            if (!string.IsNullOrWhiteSpace(request.ProjectPath))
            {
                startInfo.ArgumentList.Add("--project");
                startInfo.ArgumentList.Add(request.ProjectPath);
            }

            var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException(
                    "Could not start ChatGPT Integration Settings.");
            ProcessRunner.RegisterOwnedProcess(process);
            // The handler clears the field only if it still refers to this process, so a newer
            // sidecar stored later is never cleared by an older one's exit.
            process.Exited += (_, _) =>
            {
                ProcessRunner.UnregisterOwnedProcess(process);
                lock (_chatIntegrationGate)
                {
                    if (ReferenceEquals(_chatIntegrationHost, process))
                        _chatIntegrationHost = null;
                }
                try { process.Dispose(); } catch { }
            };
            // Stored under the lock before raising events is enabled, so when the Exited handler
            // runs it finds this process in the field.
            lock (_chatIntegrationGate) _chatIntegrationHost = process;
            process.EnableRaisingEvents = true;
            EmitLog("Opened ChatGPT Integration sidecar. Tunnel diagnostics stay isolated from the Avalonia UI.");
        }, ct).ConfigureAwait(false);
        return PlatformCommandResult.Ok("ChatGPT Integration Settings opened.");
    }

    /// <summary>
    /// Runs one command in the sidecar with standard output redirected. The arguments follow the
    /// pattern --tool &lt;command&gt; --owner-pid &lt;pid&gt; --owner-instance-id &lt;id&gt;,
    /// optionally --project and --item, then one --arg key=value per request argument. Cancellation
    /// kills the whole process tree. Exit code 0 counts as success, and the project is then flagged
    /// as possibly changed.
    /// </summary>
    private async Task<PlatformCommandResult> LaunchWindowsToolAsync(
        PlatformCommandRequest request,
        CancellationToken ct)
    {
        // Media processing runs in the sidecar tool host process.
        var hostPath = Path.Combine(AppContext.BaseDirectory,
            "WindowsHost", "WelleTro.WindowsHost.exe");
        if (!File.Exists(hostPath))
            throw new FileNotFoundException("The Windows media/tool helper is missing from this application layout. Rebuild WELTETEC or run BUILD_RELEASE.cmd.", hostPath);
        // Only these two commands report playback position. Each such launch takes a new
        // generation number; other commands use 0 and are never tracked.
        bool trackTimelinePlayback =
            string.Equals(request.Command, "timeline.live_preview", StringComparison.Ordinal) ||
            string.Equals(request.Command, "timeline.watch_full", StringComparison.Ordinal);
        long playbackGeneration = trackTimelinePlayback
            ? Interlocked.Increment(ref _timelinePlaybackGeneration)
            : 0L;
        var startInfo = new ProcessStartInfo(hostPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        startInfo.Environment["WELTETEC_PRIMARY_EXE"] = Path.Combine(AppContext.BaseDirectory, "WelleTro.exe");
        startInfo.Environment["WELTETEC_UI_OWNER_PID"] = Environment.ProcessId.ToString();
        startInfo.Environment["WELTETEC_UI_INSTANCE_ID"] = _instanceId;
        startInfo.ArgumentList.Add("--tool");
        startInfo.ArgumentList.Add(request.Command);
        startInfo.ArgumentList.Add("--owner-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--owner-instance-id");
        startInfo.ArgumentList.Add(_instanceId);
        if (!string.IsNullOrWhiteSpace(request.ProjectPath))
        {
            startInfo.ArgumentList.Add("--project");
            startInfo.ArgumentList.Add(request.ProjectPath);
        }
        if (!string.IsNullOrWhiteSpace(request.ItemId))
        {
            startInfo.ArgumentList.Add("--item");
            startInfo.ArgumentList.Add(request.ItemId);
        }
        if (request.Arguments is not null)
        {
            foreach (var argument in request.Arguments)
            {
                startInfo.ArgumentList.Add("--arg");
                startInfo.ArgumentList.Add(argument.Key + "=" + argument.Value);
            }
        }

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the Windows tool host.");
        ProcessRunner.RegisterOwnedProcess(process);
        // Disposed together with the process at the end of the method, so a cancellation that
        // arrives later no longer tries to kill the process.
        using var registration = ct.Register(() =>
        {
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch { }
        });

        EmitLog("Opened Windows tool host: " + request.Command);
        // Started before the wait, so the output pipe is drained while the tool runs and the tool
        // does not block on a full pipe.
        var outputTask = PumpToolHostOutputAsync(
            process.StandardOutput,
            request.ProjectPath,
            playbackGeneration,
            trackTimelinePlayback,
            ct);
        try
        {
            await process.WaitForExitAsync(ct);
            await outputTask;
        }
        finally
        {
            ProcessRunner.UnregisterOwnedProcess(process);
            // Only the newest playback launch reports playback as stopped when its process ends;
            // an older launch that finishes later stays silent.
            if (trackTimelinePlayback && playbackGeneration ==
                Volatile.Read(ref _timelinePlaybackGeneration))
            {
                TimelinePlaybackChanged?.Invoke(this,
                    new TimelinePlaybackEventArgs
                    {
                        ProjectPath = request.ProjectPath ?? "",
                        IsActive = false
                    });
            }
        }

        // Any non-zero exit code, including one caused by a cancellation kill that did not throw,
        // is returned as a failure that shows the code.
        if (process.ExitCode != 0) return PlatformCommandResult.Fail($"The Windows tool exited with code {process.ExitCode}.");
        return PlatformCommandResult.Ok("Tool completed.", projectMayHaveChanged: true);
    }

    /// <summary>
    /// Reads the tool host's stdout line by line until the end of the stream. Diagnostic lines hold
    /// base64-encoded UTF-8 text and are logged. Playback lines are used only for tracked launches
    /// whose generation is still current. Every other line is ignored.
    /// </summary>
    private async Task PumpToolHostOutputAsync(
        StreamReader reader,
        string? projectPath,
        long playbackGeneration,
        bool trackTimelinePlayback,
        CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(ct);
            if (line is null) break;

            const string diagnosticPrefix = "WELTETEC_DIAGNOSTIC|";
            if (line.StartsWith(diagnosticPrefix, StringComparison.Ordinal))
            {
                try
                {
                    var encoded = line[diagnosticPrefix.Length..];
                    // A line whose payload is not valid base64 is dropped without logging, and
                    // reading continues with the next line.
                    var diagnostic = Encoding.UTF8.GetString(
                        Convert.FromBase64String(encoded));
                    if (!string.IsNullOrWhiteSpace(diagnostic))
                        EmitLog(diagnostic);
                }
                catch { }
                continue;
            }

            if (!trackTimelinePlayback) continue;
            const string prefix = "WELTETEC_TIMELINE_PLAYBACK|";
            if (!line.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // Playback lines have the form <prefix>|<active>|<seconds>|<item id>. Splitting into
            // at most 4 parts keeps any '|' inside the item id. For example,
            // "<prefix>|1|12.5|clip_3" reports active at 12.5 s on clip_3. Negative seconds are
            // reported as 0.
            var parts = line.Split('|', 4);
            if (parts.Length < 4) continue;
            if (!double.TryParse(parts[2], NumberStyles.Float,
                CultureInfo.InvariantCulture, out var seconds)) continue;
            if (playbackGeneration != Volatile.Read(ref _timelinePlaybackGeneration)) continue;
            TimelinePlaybackChanged?.Invoke(this,
                new TimelinePlaybackEventArgs
                {
                    ProjectPath = projectPath ?? "",
                    TimeSeconds = Math.Max(0, seconds),
                    TimelineItemId = parts[3],
                    IsActive = string.Equals(parts[1], "1", StringComparison.Ordinal)
                });
        }
    }

    /// <summary>
    /// Loads the project document and accepts only a render-ready project whose render model is
    /// present. It returns a workspace built from the full project path.
    /// </summary>
    private static (Workspace Workspace, FcProject Project) RequireRenderProject(string? projectPath)
    {
        var path = RequireProjectPath(projectPath);
        var document = ProjectDocument.Load(path);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("This action requires a render-ready .ftproject.");
        return (new Workspace(path), document.RenderProject);
    }

    /// <summary>
    /// The path must be non-blank and name an existing file. It is returned as an absolute path so
    /// later comparisons and workspace roots are consistent.
    /// </summary>
    private static string RequireProjectPath(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
            throw new InvalidOperationException("Open or save an WELTETEC project first.");
        return Path.GetFullPath(projectPath);
    }

    private static string ResolveSourcePath(string? projectPath, string? sourceId)
    {
        var path = RequireProjectPath(projectPath);
        if (string.IsNullOrWhiteSpace(sourceId))
            throw new InvalidOperationException("Select a source first.");
        var ws = new Workspace(path);
        // The project JSON is read directly as the render model, so this lookup does not check the
        // document kind the way RequireRenderProject does.
        var project = FcJson.Load<FcProject>(path);
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase))
                     ?? throw new InvalidOperationException("Source '" + sourceId + "' was not found.");
        var local = SourceLocalMediaResolver.FindExistingMedia(ws, source);
        if (local is null || !File.Exists(local))
            throw new FileNotFoundException("The selected source has not been downloaded locally.");
        return local;
    }

    private static string BuildToolStatus(ToolLocator tools) =>
        $"FFmpeg {ReadyText(tools.FfmpegPath)} • yt-dlp {ReadyText(tools.YtDlpPath)} • Real-ESRGAN {ReadyText(tools.RealEsrganPath)}";

    /// <summary>
    /// Each tick, in this order: publish the heartbeat; on a new exit-all version raise
    /// ExitAllRequested and stop for this tick; accept a requested broker hand-off or recover an
    /// ownerless broker; compare this window's project binding; then forward relayed MCP activity.
    /// Any exception is swallowed, and the in-flight flag is always reset.
    /// </summary>
    private void PollMcpActivity()
    {
        if (Interlocked.Exchange(ref _mcpActivityPollInFlight, 1) != 0) return;
        try
        {
            BridgeInstanceCoordinator.PublishUiHeartbeat(_localProjectPath);
            var exitRequestVersion = BridgeInstanceCoordinator.GetExitAllRequestVersion();
            // The return skips the hand-off, binding and activity steps for this tick; they run
            // again on the next tick.
            if (exitRequestVersion != _lastObservedExitAllRequestVersion)
            {
                _lastObservedExitAllRequestVersion = exitRequestVersion;
                ExitAllRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            // ChatGPT cannot transfer ownership from a hidden process whose
            // Avalonia dispatcher is busy or stopped. Only an unhealthy host
            // may be recovered automatically by the next command; a healthy
            // busy host remains untouched.
            if (BridgeInstanceCoordinator.TryAcceptRequestedUiOwnership())
            {
                // After ownership changes, the publish cache is cleared and the host is restarted,
                // so the bridge and the host both take this window's project.
                _lastPublishedChatProject = null;
                PublishChatOwnerProject(_localProjectPath);
                EnsureBackgroundHost(_localProjectPath, forceRestart: true);
                OperationLogEmitted?.Invoke(this, new PlatformLogEventArgs
                {
                    OperationId = "chatgpt-mcp",
                    Command = "mcp.activity",
                    ProjectPath = _localProjectPath ?? "",
                    Message = "[ChatGPT] This WELTETEC window accepted the requested MCP broker-host hand-off. Other windows remain independently routable."
                });
            }
            else if (!BridgeInstanceCoordinator.IsUiOwner &&
                     BridgeInstanceCoordinator.TryRecoverBrokerOwnership())
            {
                _lastPublishedChatProject = null;
                PublishChatOwnerProject(_localProjectPath);
                EnsureBackgroundHost(_localProjectPath, forceRestart: true);
                OperationLogEmitted?.Invoke(this, new PlatformLogEventArgs
                {
                    OperationId = "chatgpt-mcp",
                    Command = "mcp.activity",
                    ProjectPath = _localProjectPath ?? "",
                    Message = "[ChatGPT] Recovered the shared MCP broker after its previous host closed. Existing project windows remain routable."
                });
            }
            var (bindingPath, bindingVersion) =
                BridgeInstanceCoordinator.GetLocalInstanceProjectBinding();
            var normalizedBinding = string.IsNullOrWhiteSpace(bindingPath)
                ? null : Path.GetFullPath(bindingPath);
            // Routing to another project needs a binding path that exists on disk and differs,
            // ignoring case, from this window's project. A missing file is ignored.
            var routedToAnotherProject =
                !string.IsNullOrWhiteSpace(normalizedBinding) &&
                File.Exists(normalizedBinding) &&
                !string.Equals(_localProjectPath, normalizedBinding,
                    StringComparison.OrdinalIgnoreCase);
            // A content change needs the same project and a version different from the last one
            // seen. Because the stored version starts at 0, a non-zero version for this window's
            // project is reported on the first tick.
            var sameProjectContentChanged =
                !routedToAnotherProject &&
                !string.IsNullOrWhiteSpace(normalizedBinding) &&
                File.Exists(normalizedBinding) &&
                string.Equals(_localProjectPath, normalizedBinding,
                    StringComparison.OrdinalIgnoreCase) &&
                bindingVersion != _lastObservedSharedContentVersion;
            if (routedToAnotherProject || sameProjectContentChanged)
            {
                _lastObservedSharedProject = normalizedBinding;
                _lastObservedSharedContentVersion = bindingVersion;
                ProjectBindingChanged?.Invoke(this, new PlatformProjectBindingEventArgs
                {
                    ProjectPath = normalizedBinding,
                    ContentVersion = bindingVersion,
                    ProjectPathChanged = routedToAnotherProject,
                    ContentChanged = sameProjectContentChanged,
                    Reason = routedToAnotherProject
                        ? "ChatGPT routed this window to another project"
                        : "ChatGPT changed this routed project"
                });
            }
            else
            {
                // The stored values are updated even when nothing is reported, so only a real
                // change raises an event on a later tick.
                _lastObservedSharedProject = normalizedBinding;
                _lastObservedSharedContentVersion = bindingVersion;
            }
            // ReadNew advances the offset by reference, and is given this window's process id and
            // instance id along with it.
            foreach (var evt in McpActivityRelay.ReadNew(
                ref _mcpActivityOffset,
                Environment.ProcessId,
                _instanceId))
            {
                if (string.Equals(evt.Command, "mcp.progress",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Progress events are forwarded as progress and also as a log line. For
                    // example, "[ChatGPT] Rendering • 42% • segment 3 • elapsed 65s • ETA 90s";
                    // the percent uses the fraction clamped to 0..1 and negative times show as 0.
                    var generation = Interlocked.Increment(ref _mcpProgressGeneration);
                    ProgressChanged?.Invoke(this, new PlatformProgressEventArgs
                    {
                        Stage = evt.Stage ?? "",
                        Detail = evt.Detail ?? "",
                        Fraction = evt.ProgressFraction,
                        Elapsed = evt.ElapsedSeconds is { } elapsed ? TimeSpan.FromSeconds(Math.Max(0, elapsed)) : null,
                        Eta = evt.EtaSeconds is { } eta ? TimeSpan.FromSeconds(Math.Max(0, eta)) : null
                    });
                    var parts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(evt.Stage))
                        parts.Add(evt.Stage.Trim());
                    if (evt.ProgressFraction is { } fraction)
                        parts.Add($"{Math.Clamp(fraction, 0, 1) * 100:0}%");
                    if (!string.IsNullOrWhiteSpace(evt.Detail))
                        parts.Add(evt.Detail.Trim());
                    if (evt.ElapsedSeconds is { } elapsedValue)
                        parts.Add($"elapsed {Math.Max(0, elapsedValue):0}s");
                    if (evt.EtaSeconds is { } etaValue)
                        parts.Add($"ETA {Math.Max(0, etaValue):0}s");
                    if (parts.Count > 0)
                        OperationLogEmitted?.Invoke(this,
                            new PlatformLogEventArgs
                            {
                                OperationId = "chatgpt-mcp",
                                Command = "mcp.activity",
                                ProjectPath = evt.ProjectPath ?? "",
                                Message = "[ChatGPT] " + string.Join(" • ", parts)
                            });
                    // A completed progress is cleared 2.5 s later with an empty event, but only if
                    // no newer progress has arrived by then.
                    if (evt.ProgressComplete)
                        _ = Task.Run(async () =>
                        {
                            await Task.Delay(2500).ConfigureAwait(false);
                            // A newer command owns the migrated/taskbar
                            // progress state and may arrive while this
                            // completion remains briefly visible. Never let an
                            // old completion delay clear current progress.
                            if (Interlocked.Read(ref _mcpProgressGeneration) != generation) return;
                            ProgressChanged?.Invoke(this,
                                new PlatformProgressEventArgs());
                        });
                    continue;
                }
                // Events other than progress are forwarded as log entries. A blank command becomes
                // mcp.activity and null text becomes empty.
                OperationLogEmitted?.Invoke(this, new PlatformLogEventArgs
                {
                    OperationId = "chatgpt-mcp",
                    Command = string.IsNullOrWhiteSpace(evt.Command) ? "mcp.activity" : evt.Command,
                    ProjectPath = evt.ProjectPath ?? "",
                    Message = evt.Message ?? ""
                });
            }
        }
        catch { }
        finally { Volatile.Write(ref _mcpActivityPollInFlight, 0); }
    }

    /// <summary>
    /// Raises both log events: the structured one with the current operation context, and the plain
    /// one carrying only the message. A null message becomes empty.
    /// </summary>
    private void EmitLog(string message)
    {
        var context = _logContext.Value;
        OperationLogEmitted?.Invoke(this, new PlatformLogEventArgs
        {
            OperationId = context?.OperationId ?? "",
            Command = context?.Command ?? "",
            ProjectPath = context?.ProjectPath ?? "",
            Message = message ?? ""
        });
        LogEmitted?.Invoke(this, message ?? "");
    }
    /// <summary>
    /// Every caller goes through this method, so ProgressChanged always carries the full set of
    /// fields, with unspecified counts as zero and text as empty.
    /// </summary>
    private void Progress(string stage, string detail, double? fraction = null, TimeSpan? elapsed = null, TimeSpan? eta = null,
        string sourceId = "", string sourceStatus = "", int sourceCurrentIndex = 0, int sourceTotalCount = 0,
        int sourceDownloadedCount = 0, int sourceRemainingCount = 0, int sourceFailedCount = 0,
        int sourceWidth = 0, int sourceHeight = 0)
    {
        ProgressChanged?.Invoke(this, new PlatformProgressEventArgs
        {
            Stage = stage,
            Detail = detail,
            Fraction = fraction,
            Elapsed = elapsed,
            Eta = eta,
            SourceId = sourceId,
            SourceStatus = sourceStatus,
            SourceCurrentIndex = sourceCurrentIndex,
            SourceTotalCount = sourceTotalCount,
            SourceDownloadedCount = sourceDownloadedCount,
            SourceRemainingCount = sourceRemainingCount,
            SourceFailedCount = sourceFailedCount,
            SourceWidth = sourceWidth,
            SourceHeight = sourceHeight
        });
    }

    private void ReportProductionDownloadProgress(SourceDownloadProgress p)
    {
        // The fraction is left null when the total is unknown. The current item counts by its
        // transfer percent when one is known; without one, a status starting with "Downloading"
        // counts as 0 and any other status as 1. For example, item 3 of 5 at 40% gives (2 + 0.4) /
        // 5 = 0.48. A current index of 0 is treated as 1.
        double? overall = null;
        if (p.TotalCount > 0)
        {
            var transport = p.Status.StartsWith("Downloading", StringComparison.OrdinalIgnoreCase);
            var item = p.TransferPercent is null ? (transport ? 0.0 : 1.0) : Math.Clamp(p.TransferPercent.Value / 100.0, 0, 1);
            overall = Math.Clamp((Math.Max(1, p.CurrentIndex) - 1 + item) / p.TotalCount, 0, 1);
        }
        Progress("Downloading sources", p.SourceId + ": " + p.Status, overall,
            eta: ParseYtDlpEta(p.Eta),
            sourceId: p.SourceId,
            sourceStatus: p.Status,
            sourceCurrentIndex: p.CurrentIndex,
            sourceTotalCount: p.TotalCount,
            sourceDownloadedCount: p.DownloadedCount,
            sourceRemainingCount: p.RemainingCount,
            sourceFailedCount: p.FailedCount,
            sourceWidth: p.Width,
            sourceHeight: p.Height);
    }

    /// <summary>
    /// Only a blank path counts as missing; whether the file exists is not checked.
    /// </summary>
    internal static string ReadyText(string? path) => string.IsNullOrWhiteSpace(path) ? "missing" : "ready";

    /// <summary>
    /// Accepts mm:ss or hh:mm:ss, for example "05:30" gives 5 min 30 s and "1:02:03" gives 1 h 2
    /// min 3 s. Any other shape, or a part that is not an integer, gives null. The catch turns an
    /// exception from an out-of-range value into null as well.
    /// </summary>
    private static TimeSpan? ParseYtDlpEta(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var parts = value.Trim().Split(':');
        try
        {
            if (parts.Length == 2 &&
                int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) &&
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                return TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
            if (parts.Length == 3 &&
                int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) &&
                int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) &&
                int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                return TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes) + TimeSpan.FromSeconds(seconds);
        }
        catch { }
        return null;
    }
}
