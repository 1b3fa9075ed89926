/*
 * Routes bridge requests to a live UI instance and its project, and runs long operations as
 * background jobs that report progress. McpBridgeRuntime resolves the current project in a fixed
 * order: an async-local instance target, then process-role checks from BridgeInstanceCoordinator,
 * then live instances and shared state from BridgeSharedState, and finally a lock-guarded
 * in-memory path. BridgeJobManager.Start captures the caller's target and project, replays that
 * target on a worker task, serializes work per project with a semaphore, and records status in a
 * BridgeJobState. Code running inside a job calls ReportProgress, which finds its job through an
 * async-local and throttles what it forwards to McpActivityRelay. Callers poll with Get, Recent or
 * Active and receive BridgeJobSnapshot copies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelleTro;

public static class McpBridgeRuntime
{
    /// <summary>
    /// Guards _currentProjectFile, the in-memory project fallback used when no instance is
    /// targeted.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Holds the instance chosen by UseTargetInstance for the current async flow; tasks started
    /// inside a scope inherit the value, and other requests never see it.
    /// </summary>
    private static readonly AsyncLocal<string?> TargetInstance = new();
    private static string? _currentProjectFile;

    /// <summary>
    /// Raised by SetCurrentProject with the normalized path, or null when the project is cleared;
    /// handlers run one by one, and a throwing handler is logged without stopping the rest.
    /// </summary>
    public static event Action<string>? CurrentProjectChanged;
    /// <summary>
    /// Receives every Log message with a bridge prefix; exceptions from handlers are swallowed.
    /// </summary>
    public static event Action<string>? LogEmitted;

    public static string? CurrentTargetInstanceId => TargetInstance.Value;

    /// <summary>
    /// Returned by UseTargetInstance; disposing restores the target that was active before, so
    /// nested scopes unwind in order. A second Dispose does nothing, so a double dispose cannot
    /// overwrite a target set later.
    /// </summary>
    private sealed class RoutingScope : IDisposable
    {
        private readonly string? _previous;
        private bool _disposed;

        public RoutingScope(string? previous) => _previous = previous;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            McpBridgeRuntime.TargetInstance.Value = _previous;
        }
    }

    /// <summary>
    /// Checks that the trimmed id names a live UI instance, then switches the async-local target
    /// and returns a scope that restores the previous one. This method is not async, so the change
    /// stays visible in the caller's flow until the scope is disposed. Example: " abc " is stored
    /// as "abc"; a blank id throws ArgumentException, and an id that is no longer live throws
    /// InvalidOperationException.
    /// </summary>
    public static IDisposable UseTargetInstance(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("instance_id is required.");
        var normalized = instanceId.Trim();
        if (BridgeSharedState.GetLiveUiInstance(normalized) is null)
            throw new InvalidOperationException("The requested WELTETEC instance is no longer live. Call list_weltetec_windows again.");
        var previous = TargetInstance.Value;
        TargetInstance.Value = normalized;
        return new RoutingScope(previous);
    }

    /// <summary>
    /// True only when no instance is targeted and more than one live instance has an existing
    /// project file; RequireWorkspace refuses to guess in that case.
    /// </summary>
    public static bool HasAmbiguousUnscopedProjectTarget =>
        string.IsNullOrWhiteSpace(CurrentTargetInstanceId) && GetLiveProjectTargets().Count > 1;

    /// <summary>
    /// Resolved in priority order: the targeted instance's project; the process-local field for
    /// companion processes and for bridge-scoped processes without shared-state authority, though
    /// bridge children get null; the single live project target; null when several targets are
    /// live; and last, the shared selection file, which is cached in the field.
    /// </summary>
    public static string? CurrentProjectFile
    {
        get
        {
            var targetInstanceId = CurrentTargetInstanceId;
            if (!string.IsNullOrWhiteSpace(targetInstanceId))
                return BridgeSharedState.ResolveInstanceProject(targetInstanceId);

            // Companion processes keep their own in-process selection.
            if (BridgeInstanceCoordinator.IsCompanionProcess)
            {
                lock (Sync) return _currentProjectFile;
            }
            // Bridge children are request-scoped. Never contaminate the
            // lifecycle owner's static fallback with a child's explicit binding.
            if (BridgeInstanceCoordinator.IsBridgeScopedProcess && !BridgeInstanceCoordinator.HasSharedStateAuthority)
            {
                if (BridgeInstanceCoordinator.IsBridgeChild)
                    return null;
                lock (Sync) return _currentProjectFile;
            }

            var liveTargets = GetLiveProjectTargets();
            if (liveTargets.Count == 1)
                return EffectiveProject(liveTargets[0]);
            if (liveTargets.Count > 1)
                return null;

            var shared = BridgeSharedState.ReadCurrentProject();
            lock (Sync)
            {
                // The in-memory fallback is kept when the shared selection
                // file is empty.
                if (!string.IsNullOrWhiteSpace(shared) || _currentProjectFile is null)
                    _currentProjectFile = shared;
                return _currentProjectFile;
            }
        }
    }

    /// <summary>
    /// Uses a simpler version of the CurrentProjectFile order: the routed instance's version, then
    /// the lone live project target's version. Otherwise it uses the version in the shared state
    /// document, which covers both no live target and several.
    /// </summary>
    public static long CurrentProjectContentVersion
    {
        get
        {
            var targetInstanceId = CurrentTargetInstanceId;
            if (!string.IsNullOrWhiteSpace(targetInstanceId))
                return BridgeSharedState.GetInstanceProjectContentVersion(targetInstanceId);
            var liveTargets = GetLiveProjectTargets();
            return liveTargets.Count == 1
                ? liveTargets[0].ProjectContentVersion
                : BridgeSharedState.Read().ProjectContentVersion;
        }
    }

    /// <summary>
    /// Blank input clears the selection to null; any other input is made absolute with
    /// Path.GetFullPath, relative to the process working directory. With a target set, only that
    /// instance's binding changes, and an instance that has vanished throws. Without a target, the
    /// code updates the in-memory fallback, the shared selection when this process may write it,
    /// and the binding of a lone live instance. Subscribers are notified in both cases.
    /// </summary>
    public static void SetCurrentProject(string? path)
    {
        string? normalized = null;
        if (!string.IsNullOrWhiteSpace(path))
            normalized = Path.GetFullPath(path);
        var targetInstanceId = CurrentTargetInstanceId;
        if (!string.IsNullOrWhiteSpace(targetInstanceId))
        {
            if (!BridgeSharedState.RequestProjectBinding(targetInstanceId, normalized))
                throw new InvalidOperationException("The targeted WELTETEC instance disappeared before its project binding could be updated.");
        }
        else
        {
            lock (Sync)
            {
                _currentProjectFile = normalized;
            }
            // Counts every live UI instance, whether or not it has a project loaded, unlike
            // GetLiveProjectTargets.
            var liveTargets = BridgeSharedState.ListLiveUiInstances();
            // A bridge child cannot tell which of several windows is meant, so it throws here and
            // never reaches the shared selection write.
            if (liveTargets.Count > 1 && BridgeInstanceCoordinator.IsBridgeChild)
                throw new InvalidOperationException(BuildAmbiguousTargetMessage());
            if (BridgeInstanceCoordinator.CanSelectSharedProject)
                BridgeSharedState.WriteCurrentProject(normalized);
            // Keep unambiguous singleton sessions current even when a caller
            // opens a file from the shared root UI rather than a bridge tool.
            if (liveTargets.Count == 1)
                BridgeSharedState.RequestProjectBinding(liveTargets[0].InstanceId, normalized);
        }

        var subscribers = CurrentProjectChanged?.GetInvocationList();
        if (subscribers is null) return;
        // Each handler gets its own try block, so one failing subscriber cannot keep the others
        // from seeing the change.
        foreach (Action<string?> handler in subscribers)
        {
            try { handler(normalized); }
            catch (Exception ex) { Log("CurrentProjectChanged subscriber failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Checks run in this order: a bridge child without shared-state authority fails first, then an
    /// ambiguous unrouted request, then a missing or nonexistent project file. Only after all three
    /// pass is a Workspace built over the resolved path.
    /// </summary>
    public static Workspace RequireWorkspace()
    {
        if (BridgeInstanceCoordinator.IsBridgeChild && !BridgeInstanceCoordinator.HasSharedStateAuthority)
            throw new InvalidOperationException("The WELTETEC MCP broker lost its lifecycle host. Reconnect after another live WELTETEC window restores the broker.");
        if (HasAmbiguousUnscopedProjectTarget)
            throw new InvalidOperationException(BuildAmbiguousTargetMessage());
        var projectFile = CurrentProjectFile;
        if (string.IsNullOrWhiteSpace(projectFile) || !File.Exists(projectFile))
            throw new InvalidOperationException("No .ftproject or legacy .fcproject is loaded in the selected WelleTro instance.");
        return new Workspace(projectFile);
    }

    /// <summary>
    /// Lists each live project target as id=file name, for example "a1=Demo.ftproject,
    /// b2=Cut.ftproject"; with no live targets the list part is left out.
    /// </summary>
    public static string BuildAmbiguousTargetMessage()
    {
        var liveTargets = GetLiveProjectTargets();
        var targetList = string.Join(", ", liveTargets.Select(static x =>
            x.InstanceId + "=" + Path.GetFileName(EffectiveProject(x))));
        return "Multiple live WELTETEC project instances are available, so this stateless MCP request is ambiguous. " +
               "Call list_weltetec_windows, bind_weltetec_instance for the intended window, then run the project tool through run_weltetec_tool using that lease. " +
               (string.IsNullOrWhiteSpace(targetList) ? "" : "Live targets: " + targetList);
    }

    /// <summary>
    /// Returns the live UI instances whose effective project is non-blank and exists on disk; the
    /// disk check runs for every instance on each call.
    /// </summary>
    internal static IReadOnlyList<BridgeUiInstanceDocument> GetLiveProjectTargets() =>
        BridgeSharedState.ListLiveUiInstances()
            .Where(static x =>
            {
                var project = EffectiveProject(x);
                return !string.IsNullOrWhiteSpace(project) && File.Exists(project);
            })
            .ToList();

    /// <summary>
    /// A requested project that the instance has not loaded yet takes precedence over the one it
    /// reports as loaded.
    /// </summary>
    private static string EffectiveProject(BridgeUiInstanceDocument item) =>
        string.IsNullOrWhiteSpace(item.RequestedProjectFile)
            ? item.ProjectFile
            : item.RequestedProjectFile!;

    /// <summary>
    /// Forwards the raw message to the activity relay, sends a prefixed copy to LogEmitted
    /// handlers, then appends a line stamped with local time to mcp-bridge.log in the settings
    /// directory. Handler and file errors are swallowed, so logging never throws into the caller.
    /// </summary>
    public static void Log(string message)
    {
        McpActivityRelay.TryPublishFromBridgeLog(message);
        var tagged = "[ChatGPT Bridge] " + message;
        var subscribers = LogEmitted?.GetInvocationList();
        if (subscribers is not null)
            foreach (Action<string> handler in subscribers)
                try { handler(tagged); } catch { }
        try
        {
            var dir = ChatGptIntegrationSettings.SettingsDirectory;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "mcp-bridge.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}

/// <summary>
/// A detached copy of a job's state handed to callers; changing it does not affect the running job.
/// </summary>
public sealed class BridgeJobSnapshot
{
    public string JobId { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Status { get; set; } = "queued";
    public string InstanceId { get; set; } = "";
    public string ProjectFile { get; set; } = "";
    public string? Result { get; set; }
    public string? Error { get; set; }
    public string Stage { get; set; } = "";
    public string Detail { get; set; } = "";
    public double? ProgressFraction { get; set; }
    /// <summary>
    /// Seconds from start to completion, or to the moment of the snapshot while the job runs; null
    /// before the job starts.
    /// </summary>
    public double? ElapsedSeconds { get; set; }
    public double? EtaSeconds { get; set; }
    public string EtaConfidence { get; set; } = "unavailable";
    public bool Measurable { get; set; }
    public string CurrentItem { get; set; } = "";
    public int? CompletedItems { get; set; }
    public int? TotalItems { get; set; }
    /// <summary>
    /// The fraction as a percentage rounded to one decimal, so 0.12345 becomes 12.3; null when no
    /// fraction is known.
    /// </summary>
    public double? ProgressPercent => ProgressFraction is { } x
        ? Math.Round(x * 100.0, 1)
        : null;
    public DateTime CreatedUtc { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
}

/// <summary>
/// Mutable record of one job. Fields that change while the job runs are read and written under
/// Sync; the identity fields are init-only and set once by Start.
/// </summary>
internal sealed class BridgeJobState
{
    public string JobId { get; init; } = "";
    public string Operation { get; init; } = "";
    public string Status { get; set; } = "queued";
    public string InstanceId { get; init; } = "";
    public string ProjectFile { get; init; } = "";
    public string? Result { get; set; }
    public string? Error { get; set; }
    public string Stage { get; set; } = "";
    public string Detail { get; set; } = "";
    public double? ProgressFraction { get; set; }
    public double? EtaSeconds { get; set; }
    public string EtaConfidence { get; set; } = "unavailable";
    public bool Measurable { get; set; }
    public string CurrentItem { get; set; } = "";
    public int? CompletedItems { get; set; }
    public int? TotalItems { get; set; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    /// <summary>
    /// Starts at MinValue, so the first ReportProgress call always counts as a due heartbeat.
    /// </summary>
    public DateTime LastProgressPublishedUtc { get; set; } = DateTime.MinValue;
    /// <summary>
    /// The last fraction and stage actually forwarded (next line); ReportProgress compares against
    /// them to skip minor updates.
    /// </summary>
    public double? LastPublishedFraction { get; set; }
    public string LastPublishedStage { get; set; } = "";
    public readonly object Sync = new();
    /// <summary>
    /// Cancelled by BridgeJobManager.Cancel; its token goes to the gate wait and to the work
    /// delegate.
    /// </summary>
    public CancellationTokenSource Cancellation { get; } = new();

    /// <summary>
    /// Copies every field under Sync, so a caller never sees a half-updated job. Example: a job
    /// started at 10:00:00 and completed at 10:00:42 gives ElapsedSeconds 42.
    /// </summary>
    public BridgeJobSnapshot Snapshot()
    {
        lock (Sync)
        {
            return new BridgeJobSnapshot
            {
                JobId = JobId,
                Operation = Operation,
                Status = Status,
                InstanceId = InstanceId,
                ProjectFile = ProjectFile,
                Result = Result,
                Error = Error,
                Stage = Stage,
                Detail = Detail,
                ProgressFraction = ProgressFraction,
                ElapsedSeconds = StartedUtc is null ? null : ((CompletedUtc ?? DateTime.UtcNow) - StartedUtc.Value).TotalSeconds,
                EtaSeconds = EtaSeconds,
                EtaConfidence = EtaConfidence,
                Measurable = Measurable,
                CurrentItem = CurrentItem,
                CompletedItems = CompletedItems,
                TotalItems = TotalItems,
                CreatedUtc = CreatedUtc,
                StartedUtc = StartedUtc,
                CompletedUtc = CompletedUtc
            };
        }
    }
}

public static class BridgeJobManager
{
    /// <summary>
    /// All jobs by id, compared without regard to case; Start adds entries, and Get and Cancel look
    /// them up.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BridgeJobState> Jobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One single-slot semaphore per gate key, created on first use, so jobs on the same project
    /// run one at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> HeavyOperationGates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set on the worker task once the job holds its gate, so ReportProgress calls made inside the
    /// work delegate find their job; calls from any other flow return at once.
    /// </summary>
    private static readonly AsyncLocal<BridgeJobState?> CurrentJob = new();

    /// <summary>
    /// Updates the current job's progress, derives a fraction, ETA and confidence, and forwards to
    /// McpActivityRelay only when something notable changed.
    /// </summary>
    public static void ReportProgress(
        string stage,
        string detail = "",
        double? fraction = null,
        bool complete = false,
        string currentItem = "",
        int? completedItems = null,
        int? totalItems = null,
        double? etaSeconds = null,
        string etaConfidence = "")
    {
        var job = CurrentJob.Value;
        if (job is null) return;
        TimeSpan? elapsed = null;
        TimeSpan? effectiveEta = null;
        bool estimatedFallback = false;
        bool shouldPublish = false;
        lock (job.Sync)
        {
            var now = DateTime.UtcNow;
            elapsed = job.StartedUtc is null ? null : now - job.StartedUtc;
            // Fractions outside 0..1 are clamped. Without a fraction, item counts supply one: 3 of
            // 12 completed gives 0.25.
            fraction = fraction is null ? null : Math.Clamp(fraction.Value, 0.0, 1.0);
            if (fraction is null && totalItems is > 0 && completedItems is not null)
                fraction = Math.Clamp((double)completedItems.Value / totalItems.Value, 0.0, 1.0);
            if (etaSeconds is not null)
                effectiveEta = TimeSpan.FromSeconds(Math.Max(0, etaSeconds.Value));
            else if (elapsed is { TotalSeconds: >= 5 } && fraction is { } current && current >= 0.10 && current < 0.999999)
            {
                effectiveEta = TimeSpan.FromSeconds(Math.Max(0, elapsed.Value.TotalSeconds * (1 - current) / current));
                estimatedFallback = true;
            }
            job.Stage = stage ?? "";
            job.Detail = detail ?? "";
            job.ProgressFraction = fraction;
            job.EtaSeconds = effectiveEta?.TotalSeconds;
            job.Measurable = fraction is not null || totalItems is > 0;
            job.CurrentItem = currentItem ?? "";
            job.CompletedItems = completedItems;
            job.TotalItems = totalItems;
            var normalizedConfidence = (etaConfidence ?? "").Trim().ToLowerInvariant();
            // A recognised confidence from the caller wins; otherwise a caller-supplied ETA is
            // high, a fallback estimate is low, and no ETA is unavailable.
            job.EtaConfidence = normalizedConfidence is "high" or "medium" or "low" or "unavailable"
                ? normalizedConfidence
                : effectiveEta is not null
                    ? etaSeconds is not null ? "high" : estimatedFallback ? "low" : "medium"
                    : "unavailable";
            var stageChanged = !string.Equals(job.LastPublishedStage, job.Stage, StringComparison.Ordinal);
            var significantFraction = fraction is not null &&
                (job.LastPublishedFraction is null || Math.Abs(fraction.Value - job.LastPublishedFraction.Value) >= 0.02);
            var heartbeatDue = now - job.LastProgressPublishedUtc >= TimeSpan.FromSeconds(2);
            // Publishes on completion, on a stage change, on a move of at least 0.02 from the last
            // published fraction, or after 2 s without a publish.
            shouldPublish = complete || stageChanged || significantFraction || heartbeatDue;
            if (shouldPublish)
            {
                job.LastProgressPublishedUtc = now;
                job.LastPublishedFraction = fraction;
                job.LastPublishedStage = job.Stage;
            }
        }
        // Called after job.Sync is released, so Snapshot readers are not blocked while the relay
        // runs.
        if (shouldPublish)
            McpActivityRelay.PublishProgress(
                stage ?? "", detail ?? "", fraction, elapsed, effectiveEta, complete,
                job.ProjectFile, job.InstanceId);
    }

    /// <summary>
    /// Registers a job and starts it on the thread pool, then returns a snapshot straight away,
    /// which may still show queued. The target instance and project are captured here, on the
    /// caller's flow, because the worker runs later.
    /// </summary>
    public static BridgeJobSnapshot Start(string operation, Func<CancellationToken, Task<string>> work)
    {
        // The id is job_ plus a 14-digit UTC timestamp, an underscore and the first 14 hex digits
        // of a GUID: 4 + 14 + 1 + 14 = 33 characters.
        var id = $"job_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}"[..33];
        var targetInstanceId = McpBridgeRuntime.CurrentTargetInstanceId ?? "";
        var targetProject = McpBridgeRuntime.CurrentProjectFile ?? "";
        var state = new BridgeJobState { JobId = id, Operation = operation, InstanceId = targetInstanceId, ProjectFile = targetProject };
        Jobs[id] = state;
        _ = Task.Run(async () =>
        {
            IDisposable? routeScope = null;
            SemaphoreSlim? gate = null;
            var gateAcquired = false;
            try
            {
                // Replays the caller's routing on the worker; if that instance is no longer live,
                // this throws and the job ends as failed.
                if (!string.IsNullOrWhiteSpace(state.InstanceId))
                    routeScope = McpBridgeRuntime.UseTargetInstance(state.InstanceId);
                // Operations are serialized per project.
                var gateKey = !string.IsNullOrWhiteSpace(state.ProjectFile)
                    ? Path.GetFullPath(state.ProjectFile)
                    : !string.IsNullOrWhiteSpace(state.InstanceId)
                        ? "instance:" + state.InstanceId
                        : "legacy-default";
                // Gate key is the full project path if there is one, otherwise the instance id,
                // otherwise one shared default key.
                gate = HeavyOperationGates.GetOrAdd(gateKey, static _ => new SemaphoreSlim(1, 1));
                // The wait honours cancellation: a job cancelled while queued ends as cancelled
                // without ever holding the gate, and gateAcquired tracks this so finally never
                // releases a slot it did not take.
                await gate.WaitAsync(state.Cancellation.Token).ConfigureAwait(false);
                gateAcquired = true;
                lock (state.Sync)
                {
                    state.Status = "running";
                    state.StartedUtc = DateTime.UtcNow;
                }
                CurrentJob.Value = state;
                McpBridgeRuntime.Log($"Job {id} started: {operation}");
                McpActivityRelay.Publish(
                    $"[ChatGPT] Started MCP job: {FriendlyOperation(operation)}.",
                    "mcp.activity", state.ProjectFile, state.InstanceId);
                // Starting progress at 0 tells observers the job has moved to running.
                ReportProgress(
                    FriendlyOperation(operation),
                    "Starting…",
                    fraction: 0,
                    complete: false);
                var result = await work(state.Cancellation.Token).ConfigureAwait(false);
                lock (state.Sync)
                {
                    state.Status = "completed";
                    state.Result = result;
                    state.CompletedUtc = DateTime.UtcNow;
                }
                ReportProgress(
                    "Complete",
                    FriendlyOperation(operation),
                    fraction: 1,
                    complete: true);
                McpBridgeRuntime.Log($"Job {id} completed: {operation}");
                McpActivityRelay.Publish(
                    $"[ChatGPT] Completed MCP job: {FriendlyOperation(operation)}.",
                    "mcp.activity", state.ProjectFile, state.InstanceId);
                if (!string.IsNullOrWhiteSpace(result))
                    McpActivityRelay.Publish(
                        "[ChatGPT] Result: " + CompactActivityResult(result),
                        "mcp.activity", state.ProjectFile, state.InstanceId);
            }
            catch (OperationCanceledException)
            {
                // A cancelled job keeps its last known fraction, so the final progress shows where
                // it stopped.
                lock (state.Sync)
                {
                    state.Status = "cancelled";
                    state.CompletedUtc = DateTime.UtcNow;
                }
                ReportProgress(
                    "Cancelled",
                    FriendlyOperation(operation),
                    fraction: state.ProgressFraction,
                    complete: true);
                McpBridgeRuntime.Log($"Job {id} cancelled: {operation}");
                McpActivityRelay.Publish(
                    $"[ChatGPT] MCP job cancelled: {FriendlyOperation(operation)}.",
                    "mcp.activity", state.ProjectFile, state.InstanceId);
            }
            catch (Exception ex)
            {
                // Any other exception, including a failed routing scope, records its message as
                // Error.
                lock (state.Sync)
                {
                    state.Status = "failed";
                    state.Error = ex.Message;
                    state.CompletedUtc = DateTime.UtcNow;
                }
                ReportProgress(
                    "Failed",
                    ex.Message,
                    fraction: state.ProgressFraction,
                    complete: true);
                McpBridgeRuntime.Log($"Job {id} failed: {ex.Message}");
                McpActivityRelay.Publish(
                    $"[ChatGPT] ERROR: MCP job failed ({FriendlyOperation(operation)}): {ex.Message}",
                    "mcp.activity", state.ProjectFile, state.InstanceId);
            }
            finally
            {
                // Cleanup order: clear the job marker, release the project gate only if it was
                // taken, then restore the previous routing target.
                CurrentJob.Value = null;
                if (gateAcquired)
                    gate?.Release();
                routeScope?.Dispose();
            }
        });
        return state.Snapshot();
    }

    /// <summary>
    /// An unknown id throws KeyNotFoundException; the lookup ignores case.
    /// </summary>
    public static BridgeJobSnapshot Get(string jobId)
    {
        if (!Jobs.TryGetValue(jobId, out var state))
            throw new KeyNotFoundException($"Unknown bridge job '{jobId}'.");
        return state.Snapshot();
    }

    /// <summary>
    /// Only signals the token. The snapshot is taken before the worker reacts, so it may still read
    /// queued or running. A job that has already finished keeps its final status.
    /// </summary>
    public static BridgeJobSnapshot Cancel(string jobId)
    {
        if (!Jobs.TryGetValue(jobId, out var state))
            throw new KeyNotFoundException($"Unknown bridge job '{jobId}'.");
        state.Cancellation.Cancel();
        return state.Snapshot();
    }

    /// <summary>
    /// Turns underscores into spaces and capitalises the first letter, so render_preview becomes
    /// Render preview; a blank operation becomes operation.
    /// </summary>
    private static string FriendlyOperation(string operation)
    {
        if (string.IsNullOrWhiteSpace(operation)) return "operation";
        var normalized = operation.Replace('_', ' ').Trim();
        return char.ToUpperInvariant(normalized[0]) + normalized[1..];
    }

    /// <summary>
    /// Picks a short line for the activity feed. For a JSON object, that is the first non-blank
    /// string among Message, message, Summary and summary; otherwise it is the first line of the
    /// text. Either result is capped at 1000 characters, which is 997 characters plus an ellipsis.
    /// </summary>
    private static string CompactActivityResult(string result)
    {
        var trimmed = (result ?? "").Trim();
        if (trimmed.Length == 0) return "";
        if (trimmed.StartsWith('{'))
        {
            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(trimmed);
                if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    foreach (var name in new[] { "Message", "message", "Summary", "summary" })
                    {
                        if (document.RootElement.TryGetProperty(name, out var value) &&
                            value.ValueKind == System.Text.Json.JsonValueKind.String)
                        {
                            var friendly = value.GetString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(friendly))
                            {
                                return friendly.Length <= 1000
                                    ? friendly
                                    : friendly[..997] + "...";
                            }
                        }
                    }
                }
            }
            catch
            {
                // Non-JSON or differently shaped results fall through to the
                // compact first-line display below.
            }
        }
        // Example: the text Saved followed by further lines gives Saved.
        var firstLine = trimmed.Replace("\r", "").Split('\n', 2)[0].Trim();
        return firstLine.Length <= 1000 ? firstLine : firstLine[..997] + "...";
    }

    /// <summary>
    /// Returns snapshots newest first, limited to the routed instance's jobs when a target is set;
    /// max is clamped to 1..100, so 0 returns one job and 500 returns at most 100.
    /// </summary>
    public static IReadOnlyList<BridgeJobSnapshot> Recent(int max = 20)
    {
        IEnumerable<BridgeJobState> states = Jobs.Values;
        var targetInstanceId = McpBridgeRuntime.CurrentTargetInstanceId;
        if (!string.IsNullOrWhiteSpace(targetInstanceId))
            states = states.Where(x => string.Equals(x.InstanceId, targetInstanceId, StringComparison.Ordinal));
        return states
            .Select(static x => x.Snapshot())
            .OrderByDescending(static x => x.CreatedUtc)
            .Take(Math.Clamp(max, 1, 100)).ToList();
    }

    /// <summary>
    /// Filters only the 100 newest jobs, so an older job that is still queued or running is not
    /// listed.
    /// </summary>
    public static IReadOnlyList<BridgeJobSnapshot> Active(int max = 20) =>
        Recent(100)
            .Where(static x => x.Status is "queued" or "running")
            .Take(Math.Clamp(max, 1, 100)).ToList();
}
