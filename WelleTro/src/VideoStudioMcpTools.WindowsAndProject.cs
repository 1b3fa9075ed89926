/*
 * Implements the bridge-side tools that find, open, list, close and route to running editor
 * instances, plus the tools that read the current project and its narration word timings. Every
 * window operation starts from the live instance registry in BridgeSharedState and matches entries
 * by instance ID, process ID or normalized project path. Broker ownership from
 * BridgeSharedState.Read is compared by both process ID and instance ID and is only handed over
 * when no live owner exists. The project-reading tools resolve the project file from
 * McpBridgeRuntime.RequireWorkspace at call time or delegate to McpFastProjectService. Forced
 * alignment is handed to BridgeJobManager as a background job.
 */
using System.ComponentModel;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace WelleTro;

public static partial class VideoStudioMcpTools
{
    /// <summary>
    /// Returns a visible editor paired with a routing lease for it. An idle visible instance is
    /// reused when one can be leased; otherwise a new editor is launched and leased.
    /// </summary>
    private static (BridgeUiInstanceDocument Window, BridgeChatLeaseDocument Lease)
        AllocateVisibleProjectWindow()
    {
        // The lock makes the check for an idle editor and the fallback launch one step for callers
        // in this process, so two concurrent callers cannot both see no idle editor and each start
        // one.
        lock (VisibleProjectWindowAllocationGate)
        {
            var reusable = BridgeSharedState.TryCreateChatLeaseForIdleVisibleInstance();
            if (reusable is not null)
            {
                // The lease is created before the instance is looked up, so an editor that stops
                // being live in between makes this throw instead of returning a lease for a dead
                // window.
                return (BridgeSharedState.GetLiveUiInstance(reusable.InstanceId)
                        ?? throw new InvalidOperationException(
                            "The idle WELTETEC editor closed while it was being reserved."),
                    reusable);
            }

            var launched = LaunchVisibleProjectWindow();
            var lease = BridgeSharedState.CreateChatLease(launched.InstanceId);
            return (launched, lease);
        }
    }

    /// <summary>
    /// Starts the editor executable and polls the registry until the new instance can be
    /// identified. It returns a registry entry, not the process, and throws on a missing executable
    /// or on timeout.
    /// </summary>
    private static BridgeUiInstanceDocument LaunchVisibleProjectWindow(string? projectFile = null)
    {
        // The environment variable wins when it names an existing file. Otherwise a WelleTro.exe
        // one directory above the base directory is tried; with a base directory of C:\app\bridge\
        // that is C:\app\WelleTro.exe.
        var executable = Environment.GetEnvironmentVariable("WELTETEC_PRIMARY_EXE");
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
        {
            var sibling = Path.GetFullPath(Path.Combine(
                AppContext.BaseDirectory, "..", "WelleTro.exe"));
            if (File.Exists(sibling)) executable = sibling;
        }
        if (string.IsNullOrWhiteSpace(executable) || !File.Exists(executable))
            throw new FileNotFoundException(
                "Could not locate the primary WELTETEC executable needed to open a dedicated project editor.");

        // The path is normalized here so it compares against registry paths through
        // ProjectPathEquals. An empty value means no argument is passed and no project match is
        // attempted.
        var normalizedProject = string.IsNullOrWhiteSpace(projectFile)
            ? ""
            : Path.GetFullPath(projectFile);
        // Snapshots the visible instance IDs that exist before the launch. Any ID missing from
        // this set later counts as a newly started editor.
        var before = BridgeSharedState.ListLiveUiInstances()
            .Where(x => !x.BackgroundStartup)
            .Select(x => x.InstanceId)
            .ToHashSet(StringComparer.Ordinal);
        // Taken before Process.Start. The one-second slack in the poll below still admits
        // registrations stamped slightly earlier than this.
        var startedUtc = DateTime.UtcNow;

        var psi = new ProcessStartInfo(executable) { UseShellExecute = false };
        // The primary build uses a one-argument contract plus BridgeSharedState;
        // no CLI flags are introduced or invoked here.
        if (!string.IsNullOrWhiteSpace(normalizedProject))
        {
            // ArgumentList takes care of quoting, so a project path containing spaces arrives as a
            // single argument.
            psi.ArgumentList.Add(normalizedProject);
        }
        // Disposing the Process at the end of the method only releases the handle; the launched
        // editor keeps running.
        using var launched = Process.Start(psi)
            ?? throw new InvalidOperationException("Windows did not start the dedicated WELTETEC project editor.");
        var pid = launched.Id;

        // Each pass tries three matches in priority order: an exact project path, then the
        // launched PID, then a single brand-new registration. 100 passes with 200 ms sleeps give
        // the roughly 20 seconds named in the timeout message.
        for (var i = 0; i < 100; i++)
        {
            var live = BridgeSharedState.ListLiveUiInstances()
                .Where(x => !x.BackgroundStartup)
                .ToList();
            if (!string.IsNullOrWhiteSpace(normalizedProject))
            {
                // A project match is accepted even when it belongs to an editor that was already
                // running before this launch.
                var exact = live.FirstOrDefault(x =>
                    ProjectPathEquals(EffectiveProjectPath(x), normalizedProject));
                if (exact is not null) return exact;
            }

            // Background startup instances are already filtered out, so a hidden host sharing the
            // PID cannot match here.
            var sameProcess = live.FirstOrDefault(x => x.ProcessId == pid);
            if (sameProcess is not null) return sameProcess;

            // Accept the unique brand-new editor if the launcher
            // process object finishes before our poll observes its PID.
            var added = live.Where(x => !before.Contains(x.InstanceId)
                && x.LastSeenUtc >= startedUtc.AddSeconds(-1)).ToList();
            // Exactly one new entry is required. With two or more, for example when another launch
            // happens at the same time, the poll keeps waiting instead of guessing.
            if (added.Count == 1) return added[0];
            Thread.Sleep(200);
        }
        // The launched process is not stopped on timeout, so an editor may still appear later.
        // That is why the message tells the caller to list windows before trying again.
        throw new TimeoutException(
            "WELTETEC was started, but no uniquely identifiable editor registered within 20 seconds. "
            + "No automatic retry should launch another window; call list_weltetec_windows before retrying.");
    }

    /// <summary>
    /// The requested project file takes precedence over the file the instance reports as loaded,
    /// and it falls back to that file only when the request is blank.
    /// </summary>
    private static string EffectiveProjectPath(BridgeUiInstanceDocument item) =>
        string.IsNullOrWhiteSpace(item.RequestedProjectFile)
            ? item.ProjectFile
            : item.RequestedProjectFile;

    /// <summary>
    /// Two blank paths never count as equal. A path that GetFullPath rejects makes the comparison
    /// false instead of throwing. Case is ignored, so C:\P\a.ftproject equals c:\p\A.FTPROJECT.
    /// </summary>
    private static bool ProjectPathEquals(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    [McpServerTool(
        Name = "list_weltetec_windows",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description(
        "Lists every live real WELTETEC editor plus whether it is the hidden Windows-startup bridge host. " +
        "Project windows and the background broker are separate concepts: bind the intended project instance " +
        "and use run_weltetec_tool; never move the broker merely to work on another project.")]
    public static WeltetecWindowListResult ListWeltetecWindows()
    {
        // The shared state is read once, so every entry is compared against the same broker owner
        // snapshot.
        var state = BridgeSharedState.Read();
        var entries = new List<WeltetecWindowEntry>();

        // Every live WELTETEC UI is returned, including hidden background startup instances.
        foreach (var item in BridgeSharedState.ListLiveUiInstances())
        {
            // Uses the same requested-then-actual preference as EffectiveProjectPath.
            var requestedProjectFile = !string.IsNullOrWhiteSpace(item.RequestedProjectFile)
                ? item.RequestedProjectFile
                : item.ProjectFile;
            var projectName = "";
            // The name is only looked up for files that exist. When loading fails, the file name
            // is used instead; for D:\x\demo.ftproject that gives "demo". Missing files leave the
            // name empty.
            if (!string.IsNullOrWhiteSpace(requestedProjectFile) && File.Exists(requestedProjectFile))
            {
                try
                {
                    var project = ProjectDocument.Load(requestedProjectFile);
                    // Render-ready projects take their name from the render project, and all other
                    // kinds take it from the semantic project.
                    projectName = project.Kind == ProjectRecipeKind.RenderReady
                        ? project.RenderProject.ProjectName
                        : project.SemanticProject.Name;
                }
                catch
                {
                    projectName = Path.GetFileNameWithoutExtension(requestedProjectFile);
                }
            }

            // Ownership requires both the process ID and the instance ID to match the stored
            // owner, so a second instance in the same process is not flagged.
            entries.Add(new WeltetecWindowEntry
            {
                ProcessId = item.ProcessId,
                InstanceId = item.InstanceId,
                ProjectFile = requestedProjectFile,
                ProjectName = projectName,
                IsChatGptActive = state.OwnerUiProcessId == item.ProcessId &&
                                  string.Equals(state.OwnerInstanceId, item.InstanceId, StringComparison.Ordinal),
                IsBrokerHost = state.OwnerUiProcessId == item.ProcessId &&
                               string.Equals(state.OwnerInstanceId, item.InstanceId, StringComparison.Ordinal),
                IsBackgroundStartup = item.BackgroundStartup,
                IsMcpRoutable = true,
                ProjectContentVersion = item.ProjectContentVersion,
                LastSeenUtc = item.LastSeenUtc
            });
        }

        // Counts are taken from the unsorted list. The sort puts visible editors before background
        // hosts (false sorts first), the broker host first within each group, and then ascending
        // PID.
        return new WeltetecWindowListResult
        {
            Count = entries.Count,
            ProjectWindowCount = entries.Count(x => !x.IsBackgroundStartup),
            BackgroundBridgeHostCount = entries.Count(x => x.IsBackgroundStartup),
            Windows = entries
                .OrderBy(x => x.IsBackgroundStartup)
                .ThenByDescending(x => x.IsBrokerHost)
                .ThenBy(x => x.ProcessId)
                .ToList()
        };
    }

    [McpServerTool(
        Name = "close_weltetec_window",
        ReadOnly = false,
        Destructive = true,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description(
        "Closes one EXISTING live registered WELTETEC editor window by stable instance_id. The target must be present " +
        "in list_weltetec_windows; arbitrary PIDs are refused. force=true terminates the verified WELTETEC process tree when " +
        "normal close/minimize-to-tray behaviour would otherwise keep the process alive. Use only when the user " +
        "explicitly asked ChatGPT to close/restart WELTETEC or when a development build is blocked by that verified WELTETEC instance.")]
    public static Dictionary<string, object?> CloseWeltetecWindow(
        [Description("Stable WELTETEC window instance ID from list_weltetec_windows.")] string instance_id,
        [Description("Force process termination after validating that the target is a live registered WELTETEC instance.")] bool force = false)
    {
        // Blank or whitespace IDs are refused before any registry lookup.
        if (string.IsNullOrWhiteSpace(instance_id))
        {
            throw new ArgumentException("instance_id is required.");
        }

        // Only a registered live instance can be targeted, matched ordinally on the trimmed ID, so
        // the PID always comes from the registry and never from the caller.
        var item = BridgeSharedState.ListLiveUiInstances()
            .FirstOrDefault(x => string.Equals(x.InstanceId, instance_id.Trim(), StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                "The requested WELTETEC window is not live/registered. Call list_weltetec_windows again.");

        // GetProcessById throws if the registered PID no longer runs, so a stale registry entry
        // fails here before any close or kill is attempted.
        using var process = Process.GetProcessById(item.ProcessId);
        var projectFile = !string.IsNullOrWhiteSpace(item.RequestedProjectFile)
            ? item.RequestedProjectFile
            : item.ProjectFile;
        // The forced path returns at once with closed=false and close_scheduled=true. The actual
        // kill happens later on a thread-pool task.
        if (force)
        {
            // Schedule the verified tree termination in the background so the
            // tool returns immediately with the request state.
            var expectedPid = item.ProcessId;
            var expectedInstanceId = item.InstanceId;
            _ = Task.Run(async () =>
            {
                try
                {
                    // After the 750 ms delay the target is re-checked by both PID and instance ID.
                    // If the PID was reused by another process or the registration is gone, the
                    // throw skips the kill.
                    await Task.Delay(750).ConfigureAwait(false);
                    using var target = Process.GetProcessById(expectedPid);
                    var liveTarget = BridgeSharedState.ListLiveUiInstances()
                        .FirstOrDefault(x => x.ProcessId == expectedPid &&
                            string.Equals(x.InstanceId, expectedInstanceId, StringComparison.Ordinal))
                        ?? throw new InvalidOperationException("The live registration disappeared before the requested forced close could run.");
                    // Kills the editor together with its child processes and then waits up to five
                    // seconds. Any failure is swallowed by the catch below.
                    target.Kill(entireProcessTree: true);
                    _ = target.WaitForExit(5000);
                }
                catch
                {
                    // The tool has already returned; a failed termination leaves
                    // the window registered so the caller can retry.
                }
            });
            McpActivityRelay.Publish(
                $"[ChatGPT] Forced WELTETEC close scheduled: {instance_id} (PID {item.ProcessId})",
                "mcp.activity", projectFile);
            return new Dictionary<string, object?>
            {
                ["instance_id"] = item.InstanceId,
                ["process_id"] = item.ProcessId,
                ["project_file"] = projectFile,
                ["closed"] = false,
                ["close_scheduled"] = true,
                ["forced"] = true
            };
        }

        // CloseMainWindow only posts a close request to the main window, and it returns false when
        // the process has no usable main window. A non-forced close of an editor without one
        // therefore fails here.
        if (!process.CloseMainWindow())
        {
            throw new InvalidOperationException(
                "Windows could not request a normal close for the verified WELTETEC window. " +
                "Re-run with force=true only if the user explicitly authorized closing WELTETEC.");
        }
        // Waits up to five seconds. If the editor is still running after that, the result reports
        // closed=false and the activity message says "close requested".
        _ = process.WaitForExit(5000);
        var closed = process.HasExited;
        McpActivityRelay.Publish(
            $"[ChatGPT] WELTETEC window {(closed ? "closed" : "close requested")}: {instance_id} (PID {item.ProcessId})",
            "mcp.activity", projectFile);
        return new Dictionary<string, object?>
        {
            ["instance_id"] = item.InstanceId,
            ["process_id"] = item.ProcessId,
            ["project_file"] = projectFile,
            ["closed"] = closed,
            ["close_scheduled"] = false,
            ["forced"] = false
        };
    }

    [McpServerTool(
        Name = "make_window_chatgpt_active",
        ReadOnly = false,
        Destructive = false,
        Idempotent = false,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description(
        "Legacy compatibility alias for selecting an existing WELTETEC project window. It now creates a safe routing lease and DOES NOT move a healthy broker/tunnel host, because broker hand-offs can interrupt in-flight MCP narration/download/render jobs. Use the returned lease_id with run_weltetec_tool. The broker is moved only as recovery when no live owner exists.")]
    public static ChatGptWindowActivationResult MakeWindowChatGptActive(
        [Description("Stable WELTETEC window instance ID from list_weltetec_windows. Preferred when supplied.")]
        string instance_id = "",
        [Description("Optional exact project file path when selecting by project instead of instance ID.")]
        string project_file = "")
    {
        var live = BridgeSharedState.ListLiveUiInstances();
        BridgeUiInstanceDocument? item = null;

        // A non-blank instance_id takes priority, and project_file is ignored whenever both are
        // given.
        if (!string.IsNullOrWhiteSpace(instance_id))
        {
            item = live.FirstOrDefault(x =>
                string.Equals(x.InstanceId, instance_id.Trim(), StringComparison.Ordinal));
        }
        else if (!string.IsNullOrWhiteSpace(project_file))
        {
            // Both sides are normalized with GetFullPath and compared case-insensitively. The
            // requested project path of each instance takes precedence over its loaded one.
            var normalized = Path.GetFullPath(project_file.Trim());
            var matches = live.Where(x =>
            {
                var candidate = string.IsNullOrWhiteSpace(x.RequestedProjectFile)
                    ? x.ProjectFile
                    : x.RequestedProjectFile;
                return !string.IsNullOrWhiteSpace(candidate) &&
                       string.Equals(Path.GetFullPath(candidate), normalized, StringComparison.OrdinalIgnoreCase);
            }).ToList();
            // Two editors showing the same project cannot be told apart by path, so the caller
            // must choose by instance_id.
            if (matches.Count > 1)
            {
                throw new InvalidOperationException(
                    "More than one live WELTETEC window is registered for that project. Use list_weltetec_windows and pass instance_id explicitly.");
            }
            // Zero matches leaves item null, which is rejected below with the not-live error.
            item = matches.SingleOrDefault();
        }
        else
        {
            throw new ArgumentException(
                "Pass instance_id from list_weltetec_windows or an exact project_file.");
        }

        if (item is null)
        {
            throw new InvalidOperationException(
                "The requested WELTETEC window is not live/registered. Call list_weltetec_windows again instead of launching blindly.");
        }

        var shared = BridgeSharedState.Read();
        // An owner stored in the shared state only counts as current if it appears in the live
        // list. An owner that has exited therefore gives currentOwner null and opens the recovery
        // path.
        var alreadyActive = shared.OwnerUiProcessId == item.ProcessId
            && string.Equals(shared.OwnerInstanceId, item.InstanceId, StringComparison.Ordinal);
        // Because of the short-circuit, RequestOwnerTransfer is only called when there is no live
        // owner and the target is not already the owner. A live broker host is never moved by this
        // tool, and the lease below is created either way.
        var currentOwner = live.FirstOrDefault(x => shared.OwnerUiProcessId == x.ProcessId
            && string.Equals(shared.OwnerInstanceId, x.InstanceId, StringComparison.Ordinal));
        // Never move a live broker host merely to select another window.
        // Hand-off is only a recovery path when nobody owns the broker.
        if (currentOwner is null && !alreadyActive
            && !BridgeSharedState.RequestOwnerTransfer(item.InstanceId))
        {
            throw new InvalidOperationException(
                "The broker has no live host and recovery could not be queued because the target WELTETEC window disappeared.");
        }

        // Side-by-side MCP windows must bind to the exact instance, not merely to the
        // current broker owner.
        var lease = BridgeSharedState.CreateChatLease(item.InstanceId);

        // Uses the same requested-then-actual path preference for the message and the result.
        var projectForMessage = !string.IsNullOrWhiteSpace(item.RequestedProjectFile)
            ? item.RequestedProjectFile
            : item.ProjectFile;
        McpActivityRelay.Publish(
            $"[ChatGPT] Routing lease created for WELTETEC window PID {item.ProcessId}: {projectForMessage}",
            "mcp.activity",
            projectForMessage);

        // The message repeats the same condition as the transfer check above, so it says recovery
        // was requested only when a transfer was actually queued.
        return new ChatGptWindowActivationResult
        {
            AlreadyActive = alreadyActive,
            TargetInstanceId = item.InstanceId,
            TargetProcessId = item.ProcessId,
            ProjectFile = projectForMessage,
            LeaseId = lease.LeaseId,
            Message = currentOwner is null && !alreadyActive
                ? "Routing lease created and broker-host recovery requested because no live broker owner existed. Use this lease_id with run_weltetec_tool."
                : "Routing lease created. The existing broker/tunnel host was deliberately left untouched so other parallel WELTETEC jobs keep running. Use this lease_id with run_weltetec_tool."
        };
    }

    /// <summary>
    /// Returns the raw file text rather than a re-serialized model. The loaded document is used
    /// only to label the kind.
    /// </summary>
    [McpServerTool(
        Name = "get_current_project",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description(
        "Heavyweight fallback: reads the exact FULL JSON of the current project file. Prefer get_status, get_project_summary, get_timeline, get_segment and fast edit tools for normal review/change requests; use this only for whole-project restructuring, debugging or full-project replacement. Does not read source video bytes.")]
    public static ProjectTextResult GetCurrentProject()
    {
        // The project file is resolved from the workspace at call time, so the result follows
        // whichever project the bridge workspace points to.
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var project = ProjectDocument.Load(workspace.ProjectFile);
        return new ProjectTextResult
        {
            File = workspace.ProjectFile,
            Kind = project.Kind == ProjectRecipeKind.RenderReady ? "render-ready-format-2" : "semantic-director",
            Json = File.ReadAllText(workspace.ProjectFile)
        };
    }

    /// <summary>
    /// Thin delegate to McpFastProjectService.GetSummary, with nothing added at this layer.
    /// </summary>
    [McpServerTool(
        Name = "get_project_summary",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Compact render-project summary. Prefer this over get_current_project when you need project audio/settings/counts but not every timeline field.")]
    public static McpProjectSummaryResult GetProjectSummary() => McpFastProjectService.GetSummary();

    /// <summary>
    /// Passes the patch JSON string to McpFastProjectService.EditProjectAudio unchanged; any
    /// parsing and validation happen there.
    /// </summary>
    [McpServerTool(Name = "edit_project_audio", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false, UseStructuredContent = true)]
    [Description("Patch project-level narration/subtitles/music settings without reading or rewriting the full project. Supports mix_project_music, music_volume, music_duck_volume, auto_duck_music_under_source_audio, mix_source_audio, source_audio_volume, music, music_asset_start, music_sections, narration, subtitles and narration_overrides. music_sections entries support id, label, asset, timeline_start, duration, asset_start, volume, loop, fade_in and fade_out.")]
    public static McpProjectSummaryResult EditProjectAudio([Description("JSON object containing only the project audio fields to change.")] string patch_json) => McpFastProjectService.EditProjectAudio(patch_json);

    /// <summary>
    /// Arguments are passed through unchanged. Any limiting to the 1-100 range named in the
    /// description is left to McpFastProjectService.GetTimeline.
    /// </summary>
    [McpServerTool(
        Name = "get_timeline",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Returns a compact slice of the render-ready timeline (IDs, timings, source, speed, do-not-change protection, overlay/alternative flags). Prefer this over reading the full project file for timeline review. Respect doNotChange=true when the user asks to revise or find alternatives for everything else. Defaults to the first 50 rows; maximum 100.")]
    public static McpTimelineResult GetTimeline(
        [Description("Zero-based timeline row index to start from.")] int start_index = 0,
        [Description("Number of compact timeline rows to return (1-100).")] int count = 50)
        => McpFastProjectService.GetTimeline(start_index, count);

    /// <summary>
    /// Thin delegate; the segment ID goes to McpFastProjectService.GetSegment as given.
    /// </summary>
    [McpServerTool(Name = "get_segment", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Returns one timeline segment in full, plus its source/download context. Use this for a targeted change instead of get_current_project.")]
    public static McpSegmentResult GetSegment([Description("Stable timeline segment ID, e.g. seg_011.")] string segment_id) => McpFastProjectService.GetSegment(segment_id);

    [McpServerTool(Name = "get_segments", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Returns several full timeline segments in ONE MCP round trip, plus source/download context for each. Use this instead of repeated get_segment calls when a change request touches multiple known segment IDs (max 25).")]
    public static McpSegmentsResult GetSegments([Description("JSON array of stable segment IDs, e.g. [\"seg_011\",\"seg_012\"].")] string segment_ids_json)
    {
        // Invalid JSON throws from JsonDocument.Parse before any lookup. The document is disposed
        // when the method returns.
        using var document = System.Text.Json.JsonDocument.Parse(segment_ids_json);
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new InvalidOperationException("segment_ids_json must be a JSON array of segment IDs.");
        // Null and blank elements are dropped, while duplicates are kept. A number or object
        // element makes GetString throw. For ["seg_011",null," "] only "seg_011" remains.
        var ids = document.RootElement.EnumerateArray()
            .Select(x => x.GetString() ?? "").Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return McpFastProjectService.GetSegments(ids);
    }

    [McpServerTool(Name = "get_sources", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false, UseStructuredContent = true)]
    [Description("Returns the current project's source list with compact local download/probe status. Use this before changing a segment to another source.")]
    public static McpSourcesResult GetSources() => McpFastProjectService.GetSources();

    [McpServerTool(
        Name = "get_narration_word_timings",
        ReadOnly = true,
        Destructive = false,
        Idempotent = true,
        OpenWorld = false,
        UseStructuredContent = true)]
    [Description("Returns the current word-level narration timing map and explicitly reports forced-aligned vs fallback word counts. Run start_narration_forced_alignment to acoustically align the transcript. SRT interpolation remains visible only as a fallback and cannot satisfy strict Audio Sync Lock creation.")]
    public static EditorialWordTimingResult GetNarrationWordTimings(
        [Description("Optional exact word filter, e.g. Kick. Leave blank for all words.")]
        string word = "",
        [Description("Maximum rows to return (1-2000).")]
        int max_results = 500)
    {
        // Only render-ready projects carry the narration that word timings refer to; any other
        // kind is rejected before the service is created.
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var pd = ProjectDocument.Load(workspace.ProjectFile);
        if (pd.Kind != ProjectRecipeKind.RenderReady || pd.RenderProject is null)
            throw new InvalidOperationException("Word timing requires a render-ready project.");
        var service = new EditorialDirectorService(workspace, new ToolLocator(), McpBridgeRuntime.Log);
        // The stored timings are reused while the narration files still match them; otherwise
        // interpolated timings stand in.
        var timings = service.EnsureWordTimings(pd.RenderProject);
        var query = timings.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(word))
        {
            // Punctuation and quotes are trimmed from the stored word, but only whitespace is
            // trimmed from the filter. So "kick" matches a stored "Kick!", while a filter of
            // "kick!" matches nothing.
            query = query.Where(x =>
                string.Equals(
                    x.Word.Trim(' ', '.', ',', '!', '?', ':', ';', '"', '\''),
                    word.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        // The filter runs before Take, so max_results limits matching words. A value of 0 becomes
        // 1 and 5000 becomes 2000.
        var rows = query.Take(Math.Clamp(max_results, 1, 2000))
            .Select(x => new EditorialWordMatch(
                x.Index, x.Word, x.StartSeconds, x.EndSeconds,
                x.AlignmentMethod, x.Confidence, x.CueText))
            .ToList();
        // Counts words whose method equals the forced-alignment marker exactly. The totals below
        // cover all words, not just the filtered rows.
        var forced = timings.Count(x =>
            string.Equals(x.AlignmentMethod, "mms_fa_ctc_forced_alignment", StringComparison.Ordinal));
        // The overall method is reported as forced only when every word is forced-aligned.
        // Otherwise the first word's method is reported, or "unavailable" for no words. With 10
        // words of which 7 are forced, the first word's method is reported, IsForcedAlignment is
        // false and FallbackWords is 3.
        return new EditorialWordTimingResult
        {
            AlignmentMethod = forced == timings.Count && timings.Count > 0
                ? "mms_fa_ctc_forced_alignment"
                : (timings.FirstOrDefault()?.AlignmentMethod ?? "unavailable"),
            IsForcedAlignment = timings.Count > 0 && forced == timings.Count,
            TotalWords = timings.Count,
            ForcedAlignedWords = forced,
            FallbackWords = timings.Count - forced,
            Words = rows
        };
    }

    [McpServerTool(
        Name = "start_narration_forced_alignment",
        ReadOnly = false,
        Destructive = false,
        Idempotent = true,
        OpenWorld = true,
        UseStructuredContent = true)]
    [Description("Builds TRUE word-level transcript→audio timing for the current narration with TorchAudio MMS_FA CTC forced alignment. Reuses WELTETEC's managed Chatterbox PyTorch/TorchAudio runtime and persists the result in the .ftproject. First use downloads the persistent acoustic model; poll get_job_status. Cues that cannot be acoustically aligned remain explicitly labelled fallback and cannot satisfy a strict Audio Sync Lock.")]
    public static BridgeJobSnapshot StartNarrationForcedAlignment()
    {
        // The path is captured before the job starts, and the job builds its own Workspace from
        // it. The job therefore keeps working on this file even if the bridge workspace changes
        // while it runs.
        var projectPath = McpBridgeRuntime.RequireWorkspace().ProjectFile;
        return BridgeJobManager.Start("narration_forced_alignment", async ct =>
        {
            var workspace = new Workspace(projectPath);
            var pd = ProjectDocument.Load(projectPath);
            if (pd.Kind != ProjectRecipeKind.RenderReady || pd.RenderProject is null)
                throw new InvalidOperationException(
                    "Narration forced alignment requires a render-ready project.");
            var service = new NarrationForcedAlignmentService(
                workspace, new ToolLocator(), McpBridgeRuntime.Log);
            // saveProject: true persists the word timings in the project file.
            var result = await service.BuildAsync(pd.RenderProject, saveProject: true, ct)
                .ConfigureAwait(false);
            McpActivityRelay.Publish(
                $"[ChatGPT] True narration word alignment ready: {result.ForcedAlignedWords}/{result.TotalWords} word(s) " +
                $"forced-aligned; {result.FallbackWords} fallback.",
                "mcp.activity", projectPath);
            // The job result is the serialized alignment summary as a JSON string, produced with
            // the shared FcJson options.
            return System.Text.Json.JsonSerializer.Serialize(result, FcJson.Options);
        });
    }
}
