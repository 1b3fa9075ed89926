/*
 * Keeps the state that several processes share in one JSON file: registered UI instances, chat
 * leases, the owner instance, the bridge process and several version counters. Public methods run
 * inside WithMutex (IsRecordedBridgeAlive does so through Read), which takes a session-wide named
 * mutex for up to three seconds. Each one reads the whole document with ReadUnlocked, changes it,
 * and writes it back whole with WriteUnlocked, so every change is a read-modify-write under the
 * lock. Most methods first call PruneDeadUiInstancesUnlocked, which drops instances whose process
 * is gone, reused or silent for over 15 seconds, and passes that on to the owner, a pending owner
 * transfer and chat leases. Counters advance through NextVersion, and a changed number is how
 * other processes notice a request or a content change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;



namespace WelleTro
{
    /// <summary>
    /// Static, with nothing cached in memory between calls, so every call works on what the file
    /// holds at that moment, including writes made by other processes.
    /// </summary>
    internal static class BridgeSharedState
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current logon session, so only processes in
        /// that session contend for it; every process using this class must use this exact name.
        /// </summary>
        private const string MutexName = @"Local\WelleTro_McpBridgeState_v1";
        /// <summary>
        /// Recomputed on each access, so it follows the settings directory as it is at call time.
        /// </summary>
        private static string StatePath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "mcp-bridge-state.json");

        /// <summary>
        /// Returns null when no current project is recorded, which includes a missing or unreadable
        /// file, since ReadUnlocked then yields a fresh document.
        /// </summary>
        public static string ReadCurrentProject()
            => WithMutex(() => ReadUnlocked().CurrentProjectFile);

        /// <summary>
        /// Returns the deserialized document itself without writing it back, so any change a caller
        /// makes to it is not persisted.
        /// </summary>
        public static BridgeSharedStateDocument Read()
            => WithMutex(() => ReadUnlocked());
        /// <summary>
        /// Compared against an earlier reading to detect a new exit-all request; only
        /// RequestExitAllInstances changes this value.
        /// </summary>
        public static long GetExitAllRequestVersion()
            => WithMutex(() => ReadUnlocked().ExitAllRequestVersion);

        public static (long Version, int ActiveInstances) RequestExitAllInstances()
            => WithMutex(() =>
            {
                // Pruning first means ActiveInstances counts only live instances; e.g. three
                // registered, one with an exited process, gives 2, and the version moves from 4 to
                // 5.
                var state = ReadUnlocked();
                PruneDeadUiInstancesUnlocked(state);
                state.ExitAllRequestVersion = NextVersion(state.ExitAllRequestVersion);
                state.UpdatedUtc = DateTime.UtcNow;
                var activeInstances = state.UiInstances.Count;
                WriteUnlocked(state);
                return (state.ExitAllRequestVersion, activeInstances);
            });

        /// <summary>
        /// Also acts as the heartbeat: LastSeenUtc is refreshed here, and pruning removes any
        /// instance not refreshed within 15 seconds, so a live instance has to call this
        /// repeatedly.
        /// </summary>
        public static void RegisterUiInstance(int processId, string instanceId, string? projectFile, bool? backgroundStartup = null)
            => WithMutex(() =>
            {
                // Returns 0 only to fit WithMutex's Func<T>; the value is discarded. An invalid
                // process id or blank instance id is ignored without writing.
                if (processId <= 0 || string.IsNullOrWhiteSpace(instanceId)) return 0;
                var state = ReadUnlocked();
                PruneDeadUiInstancesUnlocked(state);
                // Matches on process id and instance id together, so the same instance id from
                // another process is a separate entry.
                var item = state.UiInstances.FirstOrDefault(x => x.ProcessId == processId && string.Equals(x.InstanceId, instanceId, StringComparison.Ordinal));
                if (item is null) {
                    // The start time is recorded so pruning can tell a reused process id from the
                    // original process; GetProcessStartTimeUtc throws if the process is gone,
                    // which aborts the call before anything is written.
                    item = new BridgeUiInstanceDocument {
                        ProcessId = processId,
                        InstanceId = instanceId,
                        ProcessStartTimeUtc = GetProcessStartTimeUtc(processId)
                    };
                    state.UiInstances.Add(item);
                } else if (item.ProcessStartTimeUtc == default) {
                    item.ProcessStartTimeUtc = GetProcessStartTimeUtc(processId);
                }
                // A blank project is stored as an empty string and any other path as an absolute
                // path, so later comparisons with requested projects line up.
                var projectPath = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile);
                item.ProjectFile = projectPath;
                // Null keeps the previously stored flag, so later heartbeats need not repeat it.
                if (backgroundStartup is not null) item.BackgroundStartup = backgroundStartup.Value;
                // Once the instance reports the project that RequestProjectBinding asked for
                // (compared ignoring case), the pending request is cleared as fulfilled.
                if (!string.IsNullOrWhiteSpace(item.RequestedProjectFile) && string.Equals(item.RequestedProjectFile, projectPath, StringComparison.OrdinalIgnoreCase))
                    item.RequestedProjectFile = "";
                item.LastSeenUtc = DateTime.UtcNow;
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return 0;
            });

        /// <summary>
        /// Does not prune first. It removes the matching instance entry, every lease held under
        /// that instance id regardless of process, and any pending owner transfer to it; the owner
        /// fields are left for pruning or ClearOwner.
        /// </summary>
        public static void UnregisterUiInstance(int processId, string instanceId)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                state.UiInstances.RemoveAll(x => x.ProcessId == processId && string.Equals(x.InstanceId, instanceId, StringComparison.Ordinal));
                state.ChatLeases.RemoveAll(x => string.Equals(x.InstanceId, instanceId, StringComparison.Ordinal));
                if (string.Equals(state.RequestedOwnerInstanceId, instanceId, StringComparison.Ordinal))
                    state.RequestedOwnerInstanceId = null;
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return 0;
            });

        public static IReadOnlyList<BridgeUiInstanceDocument> ListLiveUiInstances()
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                // Writes only when pruning removed something, so a plain listing does not rewrite
                // the file.
                if (PruneDeadUiInstancesUnlocked(state)) WriteUnlocked(state);
                // Returns copies detached from the document that was read.
                return state.UiInstances.Select(CloneUiInstance).ToList();
            });

        public static BridgeUiInstanceDocument? GetLiveUiInstance(string? instanceId)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(instanceId)) return null;
                var state = ReadUnlocked();
                if (PruneDeadUiInstancesUnlocked(state)) WriteUnlocked(state);
                // Matches the trimmed id by ordinal comparison, by instance id alone with no
                // process id check, and takes the first match.
                var item = state.UiInstances.FirstOrDefault(x => x.InstanceId.Equals(instanceId.Trim(), StringComparison.Ordinal));
                return item is null ? null : CloneUiInstance(item);
            });

        /// <summary>
        /// Unlike the overload above, the id is not trimmed and the process id must match as well.
        /// </summary>
        public static BridgeUiInstanceDocument? GetLiveUiInstance(int processId, string? instanceId)
            => WithMutex(() =>
            {
                if (processId <= 0 || string.IsNullOrWhiteSpace(instanceId)) return null;
                var state = ReadUnlocked();
                if (PruneDeadUiInstancesUnlocked(state)) WriteUnlocked(state);
                var item = state.UiInstances.FirstOrDefault(x => x.ProcessId == processId && x.InstanceId.Equals(instanceId, StringComparison.Ordinal));
                return item is null ? null : CloneUiInstance(item);
            });

        public static string? ResolveInstanceProject(string? instanceId)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(instanceId)) return null;
                var state = ReadUnlocked();
                if (PruneDeadUiInstancesUnlocked(state)) WriteUnlocked(state);
                var item = state.UiInstances.FirstOrDefault(x => x.InstanceId.Equals(instanceId.Trim(), StringComparison.Ordinal));
                if (item is null) return null;
                // A pending requested project takes precedence over the project the instance has
                // open; null is returned when neither is set.
                var value = !string.IsNullOrWhiteSpace(item.RequestedProjectFile) ? item.RequestedProjectFile : item.ProjectFile;
                return string.IsNullOrWhiteSpace(value) ? null : value;
            });

        public static long GetInstanceProjectContentVersion(string? instanceId)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(instanceId)) return 0;
                var state = ReadUnlocked();
                if (PruneDeadUiInstancesUnlocked(state)) WriteUnlocked(state);
                // Returns 0 for a blank id and for an instance that is not live.
                return state.UiInstances.FirstOrDefault(x => x.InstanceId.Equals(instanceId.Trim(), StringComparison.Ordinal))?.ProjectContentVersion ?? 0;
            });

        /// <summary>
        /// Records which project an instance should switch to and bumps its content version, so
        /// anything comparing that version notices.
        /// </summary>
        public static bool RequestProjectBinding(string? instanceId, string? projectFile)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(instanceId)) return false;
                var state = ReadUnlocked();
                PruneDeadUiInstancesUnlocked(state);
                var item = state.UiInstances.FirstOrDefault(x => x.InstanceId.Equals(instanceId.Trim(), StringComparison.Ordinal));
                if (item is null) return false;
                var cleanRequestedProject = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile);
                // Requesting the project the instance already has clears the request instead; e.g.
                // ProjectFile p and a request for p leaves RequestedProjectFile empty, but the
                // version is still bumped.
                item.RequestedProjectFile = string.Equals(item.ProjectFile, cleanRequestedProject, StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : cleanRequestedProject;
                item.ProjectContentVersion = NextVersion(item.ProjectContentVersion);
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return true;
            });

        /// <summary>
        /// Throws instead of returning null: ArgumentException for a blank id,
        /// InvalidOperationException when no live instance has the trimmed id. Each call adds a new
        /// lease, even if the instance already holds one.
        /// </summary>
        public static BridgeChatLeaseDocument CreateChatLease(string? instanceId)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(instanceId))
                    throw new ArgumentException("instance_id is required.");
                var state = ReadUnlocked();
                PruneDeadUiInstancesUnlocked(state);
                var normalized = instanceId.Trim();
                var instance = state.UiInstances.FirstOrDefault(x => x.InstanceId.Equals(normalized, StringComparison.Ordinal))
                               ?? throw new InvalidOperationException("The requested WELTETEC instance is no longer live. Call list_weltetec_windows again.");
                var lease = CreateChatLeaseUnlocked(state, instance);
                WriteUnlocked(state);
                return CloneLease(lease);
            });

        public static BridgeChatLeaseDocument? TryCreateChatLeaseForIdleVisibleInstance()
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                var deadPruned = PruneDeadUiInstancesUnlocked(state);
                var leased = state.ChatLeases.Select(x => x.InstanceId).ToHashSet(StringComparer.Ordinal);
                // Picks a visible instance that holds no lease and has no project, neither
                // requested nor open, lowest process id first; e.g. live pids 900 (background),
                // 1200 (leased) and 1500 (no project) yield 1500.
                var instance = state.UiInstances
                    .Where(x => !x.BackgroundStartup && !leased.Contains(x.InstanceId))
                    .Where(x => string.IsNullOrWhiteSpace(
                        !string.IsNullOrWhiteSpace(x.RequestedProjectFile) ? x.RequestedProjectFile : x.ProjectFile))
                    .OrderBy(x => x.ProcessId)
                    .FirstOrDefault();
                // With no candidate, the file is written only if pruning changed something.
                if (instance is null) {
                    if (deadPruned) WriteUnlocked(state);
                    return null;
                }
                var lease = CreateChatLeaseUnlocked(state, instance);
                WriteUnlocked(state);
                return CloneLease(lease);
            });

        /// <summary>
        /// Caller must hold the mutex and write the state afterwards. The lease takes the
        /// instance's effective project, preferring a pending request, and its id is "lease_" plus
        /// the 32 hex digits of a new GUID.
        /// </summary>
        private static BridgeChatLeaseDocument CreateChatLeaseUnlocked(BridgeSharedStateDocument state, BridgeUiInstanceDocument instance)
        {
            var projectFile = !string.IsNullOrWhiteSpace(instance.RequestedProjectFile) ? instance.RequestedProjectFile : instance.ProjectFile;
            var now = DateTime.UtcNow;
            var lease = new BridgeChatLeaseDocument {
                LeaseId = "lease_" + Guid.NewGuid().ToString("N"),
                InstanceId = instance.InstanceId,
                ProjectFile = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile),
                CreatedUtc = now,
                LastSeenUtc = now
            };
            state.ChatLeases.Add(lease);
            state.UpdatedUtc = now;
            return lease;
        }

        /// <summary>
        /// With touch set to false, a caller can look up a lease without extending its LastSeenUtc.
        /// Either way, a lease disappears once its instance is pruned.
        /// </summary>
        public static BridgeChatLeaseDocument? ResolveChatLease(string? leaseId, bool touch = true)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(leaseId)) return null;
                var state = ReadUnlocked();
                var deadPruned = PruneDeadUiInstancesUnlocked(state);
                var lease = state.ChatLeases.FirstOrDefault(x => x.LeaseId.Equals(leaseId.Trim(), StringComparison.Ordinal));
                if (lease is null) {
                    if (deadPruned) WriteUnlocked(state);
                    return null;
                }
                // Touching always writes; without it the file is written only when pruning changed
                // something.
                if (touch) {
                    lease.LastSeenUtc = DateTime.UtcNow;
                    state.UpdatedUtc = DateTime.UtcNow;
                    WriteUnlocked(state);
                } else if (deadPruned) {
                    WriteUnlocked(state);
                }
                return CloneLease(lease);
            });

        /// <summary>
        /// Points a lease at another project (an absolute path, or empty for blank) without
        /// changing the instance's own project fields.
        /// </summary>
        public static bool UpdateChatLeaseProject(string? leaseId, string? projectFile)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(leaseId)) return false;
                var state = ReadUnlocked();
                PruneDeadUiInstancesUnlocked(state);
                var lease = state.ChatLeases.FirstOrDefault(x => x.LeaseId.Equals(leaseId.Trim(), StringComparison.Ordinal));
                if (lease is null) return false;
                lease.ProjectFile = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile);
                lease.LastSeenUtc = DateTime.UtcNow;
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return true;
            });

        public static bool ReleaseChatLease(string? leaseId)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(leaseId)) return false;
                var state = ReadUnlocked();
                // Does not prune; returns false and writes nothing when no lease has the trimmed
                // id.
                var removed = state.ChatLeases.RemoveAll(x => x.LeaseId.Equals(leaseId.Trim(), StringComparison.Ordinal)) > 0;
                if (removed) {
                    state.UpdatedUtc = DateTime.UtcNow;
                    WriteUnlocked(state);
                }
                return removed;
            });

        /// <summary>
        /// Records that the named live instance should take over ownership and bumps
        /// OwnerTransferRequestVersion; the id is matched untrimmed. The request is cleared by
        /// pruning if that instance goes away, by TryConsumeOwnerTransferRequest, by WriteOwner for
        /// that id, or by UnregisterUiInstance.
        /// </summary>
        public static bool RequestOwnerTransfer(string? instanceId)
            => WithMutex(() =>
            {
                if (string.IsNullOrWhiteSpace(instanceId))
                    return false;
                var state = ReadUnlocked();
                PruneDeadUiInstancesUnlocked(state);
                if (!state.UiInstances.Any(x => x.InstanceId.Equals(instanceId, StringComparison.Ordinal)))
                    return false;
                state.RequestedOwnerInstanceId = instanceId;
                state.OwnerTransferRequestVersion = NextVersion(state.OwnerTransferRequestVersion);
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return true;
            });

        /// <summary>
        /// Succeeds at most once per request: only for the instance the request names, and only if
        /// that exact process and id pair is live. It clears the request, so a second call returns
        /// false.
        /// </summary>
        public static bool TryConsumeOwnerTransferRequest(int processId, string instanceId)
            => WithMutex(() =>
            {
                if (processId <= 0 || string.IsNullOrWhiteSpace(instanceId))
                    return false;
                var state = ReadUnlocked();
                PruneDeadUiInstancesUnlocked(state);
                if (!string.Equals(state.RequestedOwnerInstanceId, instanceId, StringComparison.Ordinal))
                    return false;
                var candidate = state.UiInstances.FirstOrDefault(x =>
                    x.ProcessId == processId && x.InstanceId.Equals(instanceId, StringComparison.Ordinal));
                if (candidate is null)
                    return false;
                state.RequestedOwnerInstanceId = null;
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return true;
            });

        /// <summary>
        /// The caller becomes owner only when no live owner is recorded. If one exists, the result
        /// only says whether the caller already is that owner, so repeated calls by the owner
        /// return true and all others get false.
        /// </summary>
        public static bool TryClaimOwner(int processId, string instanceId)
            => WithMutex(() =>
            {
                if (processId <= 0 || string.IsNullOrWhiteSpace(instanceId)) return false;
                var state = ReadUnlocked();
                var deadPruned = PruneDeadUiInstancesUnlocked(state);
                // Pruning has already cleared an owner whose instance is gone, so an owner that is
                // still set here is live.
                if (state.OwnerUiProcessId > 0 && !string.IsNullOrWhiteSpace(state.OwnerInstanceId) &&
                    state.UiInstances.FirstOrDefault(x => x.ProcessId == state.OwnerUiProcessId.Value &&
                                                         x.InstanceId.Equals(state.OwnerInstanceId, StringComparison.Ordinal)) is not null) {
                    if (deadPruned) WriteUnlocked(state);
                    return state.OwnerUiProcessId == processId && state.OwnerInstanceId.Equals(instanceId, StringComparison.Ordinal);
                }
                // A claimant with no entry yet is registered on the spot, and its LastSeenUtc is
                // refreshed so it survives the next prune.
                var item = state.UiInstances.FirstOrDefault(x => x.ProcessId == processId && x.InstanceId.Equals(instanceId, StringComparison.Ordinal));
                if (item is null) {
                    item = new BridgeUiInstanceDocument {
                        ProcessId = processId,
                        InstanceId = instanceId,
                        ProcessStartTimeUtc = GetProcessStartTimeUtc(processId)
                    };
                    state.UiInstances.Add(item);
                } else if (item.ProcessStartTimeUtc == default) {
                    item.ProcessStartTimeUtc = GetProcessStartTimeUtc(processId);
                }
                item.LastSeenUtc = DateTime.UtcNow;
                state.OwnerUiProcessId = processId;
                state.OwnerInstanceId = instanceId;
                // The shared current project follows the new owner's open project, and the
                // manual-stop flag is reset for the new owner.
                state.CurrentProjectFile = string.IsNullOrWhiteSpace(item.ProjectFile) ? null : item.ProjectFile;
                state.BridgeManualStopRequested = false;
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return true;
            });

        /// <summary>
        /// Sets the owner unconditionally, without pruning or checking that the instance is live.
        /// </summary>
        public static void WriteOwner(int processId, string instanceId)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                var changed = state.OwnerUiProcessId != processId || !string.Equals(state.OwnerInstanceId, instanceId, StringComparison.Ordinal);
                state.OwnerUiProcessId = processId;
                state.OwnerInstanceId = instanceId;
                if (string.Equals(state.RequestedOwnerInstanceId, instanceId, StringComparison.Ordinal))
                    state.RequestedOwnerInstanceId = null;
                // The current project and manual-stop flag are reset only when the owner actually
                // changes, so re-asserting the same owner keeps them.
                if (changed) {
                    var instance = state.UiInstances.FirstOrDefault(x => x.ProcessId == processId && x.InstanceId.Equals(instanceId, StringComparison.Ordinal));
                    state.CurrentProjectFile = instance is null || string.IsNullOrWhiteSpace(instance.ProjectFile) ? null : instance.ProjectFile;
                    state.BridgeManualStopRequested = false;
                }
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return 0;
            });

        public static void ClearOwner(int processId, string instanceId)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                // Only the recorded owner can clear itself; a mismatched process or instance id
                // leaves the state and the file untouched.
                if (state.OwnerUiProcessId == processId && string.Equals(state.OwnerInstanceId, instanceId, StringComparison.Ordinal)) {
                    state.OwnerUiProcessId = null;
                    state.OwnerInstanceId = null;
                    state.CurrentProjectFile = null;
                    state.BridgeManualStopRequested = false;
                    state.UpdatedUtc = DateTime.UtcNow;
                    WriteUnlocked(state);
                }
                return 0;
            });

        /// <summary>
        /// Does not prune. Besides the recorded owner fields, it checks only that the process id
        /// exists and has not exited, not the recorded start time.
        /// </summary>
        public static bool IsOwner(int processId, string instanceId)
            => WithMutex(() =>
            {
                if (processId <= 0 || string.IsNullOrWhiteSpace(instanceId))
                    return false;
                var state = ReadUnlocked();
                if (state.OwnerUiProcessId != processId
                    || !string.Equals(state.OwnerInstanceId, instanceId, StringComparison.Ordinal)) {
                    return false;
                }
                try {
                    using var process = Process.GetProcessById(processId);
                    return !process.HasExited;
                } catch {
                    return false;
                }
            });

        public static bool SetBridgeManualStopRequested(int ownerPid, string ownerInstanceId, bool requested)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                // Returns false without writing unless the caller is the recorded owner, with both
                // pid and instance id matching.
                if (ownerPid <= 0 || string.IsNullOrWhiteSpace(ownerInstanceId) ||
                    state.OwnerUiProcessId != ownerPid ||
                    !string.Equals(state.OwnerInstanceId, ownerInstanceId, StringComparison.Ordinal)) {
                    return false;
                }
                state.BridgeManualStopRequested = requested;
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return true;
            });

        public static void WriteTunnelAutoStartStatus(string status, string? error = null)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                // A null status or error is stored as an empty string; other values are trimmed.
                state.TunnelAutoStartStatus = status?.Trim() ?? "";
                state.TunnelAutoStartError = error?.Trim() ?? "";
                state.TunnelAutoStartUpdatedUtc = DateTime.UtcNow;
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return 0;
            });

        public static void WriteCurrentProject(string? path)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                // Overwrites the shared current project without checking ownership; a blank path
                // clears it to null.
                state.CurrentProjectFile = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return 0;
            });

        /// <summary>
        /// Bumps the content version of every instance whose effective project is this path
        /// (compared ignoring case), and the shared version if the path is the current project.
        /// </summary>
        public static long NotifyProjectContentChanged(string path)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                var projectPath = Path.GetFullPath(path);
                long changedVersion = 0;
                foreach (var item in state.UiInstances) {
                    var itemProject = !string.IsNullOrWhiteSpace(item.RequestedProjectFile) ? item.RequestedProjectFile : item.ProjectFile;
                    if (string.Equals(itemProject, projectPath, StringComparison.OrdinalIgnoreCase)) {
                        item.ProjectContentVersion = NextVersion(item.ProjectContentVersion);
                        changedVersion = Math.Max(changedVersion, item.ProjectContentVersion);
                    }
                }
                if (string.Equals(state.CurrentProjectFile, projectPath, StringComparison.OrdinalIgnoreCase))
                    state.ProjectContentVersion = NextVersion(state.ProjectContentVersion);
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                // Returns the highest bumped instance version, or otherwise the shared version,
                // changed or not; e.g. instances at 3 and 7 on this project become 4 and 8, and
                // the result is 8.
                return changedVersion > 0 ? changedVersion : state.ProjectContentVersion;
            });

        /// <summary>
        /// Records the bridge's process id and port, which IsRecordedBridgeAlive later checks.
        /// </summary>
        public static void WriteBridgeProcess(int processId, int port)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                state.BridgeProcessId = processId;
                state.BridgePort = port;
                state.BridgeAppVersion = "1.0.14";
                state.UpdatedUtc = DateTime.UtcNow;
                WriteUnlocked(state);
                return 0;
            });

        public static void ClearBridgeProcess(int processId)
            => WithMutex(() =>
            {
                var state = ReadUnlocked();
                // Clears only if the given process is still the recorded bridge, so an old bridge
                // exiting cannot erase a newer bridge's entry.
                if (state.BridgeProcessId == processId) {
                    state.BridgeProcessId = null;
                    state.BridgePort = null;
                    state.BridgeAppVersion = "";
                    state.UpdatedUtc = DateTime.UtcNow;
                    WriteUnlocked(state);
                }
                return 0;
            });

        /// <summary>
        /// Reads under the mutex through Read, then checks the process after the lock is released.
        /// Alive means id and port are both positive, the process is running, and its name equals
        /// this executable's file name without extension, falling back to WelleTro when the path is
        /// unknown.
        /// </summary>
        public static bool IsRecordedBridgeAlive(out int processId, out int port)
        {
            var state = Read();
            processId = state.BridgeProcessId ?? 0;
            port = state.BridgePort ?? 0;
            if (processId <= 0 || port <= 0) return false;
            try {
                using var process = Process.GetProcessById(processId);
                if (process.HasExited) return false;
                var baseName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "WelleTro");
                return string.Equals(process.ProcessName, baseName, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A missing process (ArgumentException from GetProcessById) and an exited one both surface
        /// as the outer InvalidOperationException, because the inner throw is itself caught by the
        /// filter.
        /// </summary>
        private static DateTime GetProcessStartTimeUtc(int processId)
        {
            try {
                using var process = Process.GetProcessById(processId);
                if (process.HasExited) throw new InvalidOperationException("WELTETEC process already exited while registering its MCP instance.");
                return process.StartTime.ToUniversalTime();
            } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) {
                throw new InvalidOperationException("Could not establish the WELTETEC process identity while registering its MCP instance.", ex);
            }
        }

        /// <summary>
        /// Start times within one second count as the same process; e.g. 0.7 s apart matches, while
        /// 1.5 s apart is taken as a different process behind a reused id. An unknown start time
        /// never matches.
        /// </summary>
        private static bool IsSameProcessLifetime(BridgeUiInstanceDocument item, Process process)
        {
            if (item.ProcessStartTimeUtc == default)
                return false;
            return Math.Abs((process.StartTime.ToUniversalTime() - item.ProcessStartTimeUtc).TotalSeconds) < 1;
        }

        /// <summary>
        /// This method must only be called after successfully acquiring the named mutex.
        /// </summary>
        private static bool PruneDeadUiInstancesUnlocked(BridgeSharedStateDocument state)
        {
            // Caller must hold the mutex and must write the state when this returns true. An
            // instance is removed when its ids are invalid, its process cannot be found or has
            // exited, its start time differs, or it has not been refreshed for over 15 seconds.
            var before = state.UiInstances.Count;
            var beforeLeases = state.ChatLeases.Count;
            var changed = false;
            state.UiInstances.RemoveAll(x => {
                if (x.ProcessId <= 0 || string.IsNullOrWhiteSpace(x.InstanceId))
                    return true;
                try {
                    using var process = Process.GetProcessById(x.ProcessId);
                    return process.HasExited
                           || !IsSameProcessLifetime(x, process)
                           || DateTime.UtcNow - x.LastSeenUtc > TimeSpan.FromSeconds(15);
                } catch {
                    return true;
                }
            });
            changed |= state.UiInstances.Count != before;

            // Ownership, along with the current project and the manual-stop flag, is dropped when
            // the owner's exact process and instance pair is no longer listed.
            if (state.OwnerUiProcessId > 0 && !string.IsNullOrWhiteSpace(state.OwnerInstanceId) &&
                state.UiInstances.FirstOrDefault(x => x.ProcessId == state.OwnerUiProcessId.Value && x.InstanceId.Equals(state.OwnerInstanceId, StringComparison.Ordinal)) is null) {
                state.OwnerUiProcessId = null;
                state.OwnerInstanceId = null;
                state.CurrentProjectFile = null;
                state.BridgeManualStopRequested = false;
                changed = true;
            }

            // A pending owner transfer to an instance id that is no longer listed is abandoned.
            if (!string.IsNullOrWhiteSpace(state.RequestedOwnerInstanceId) &&
                state.UiInstances.All(x => !x.InstanceId.Equals(state.RequestedOwnerInstanceId, StringComparison.Ordinal))) {
                state.RequestedOwnerInstanceId = null;
                changed = true;
            }

            // Leases are tied to instance ids only, so a lease whose instance is gone is removed
            // with it; comparing counts before and after detects the removals.
            state.ChatLeases.RemoveAll(x => state.UiInstances.All(ui =>
                !ui.InstanceId.Equals(x.InstanceId, StringComparison.Ordinal)));
            changed |= state.ChatLeases.Count != beforeLeases;
            if (changed) {
                state.UpdatedUtc = DateTime.UtcNow;
            }
            return changed;
        }

        private static BridgeUiInstanceDocument CloneUiInstance(BridgeUiInstanceDocument x)
            => new() {
                ProcessId = x.ProcessId,
                InstanceId = x.InstanceId,
                ProcessStartTimeUtc = x.ProcessStartTimeUtc,
                ProjectFile = x.ProjectFile,
                RequestedProjectFile = x.RequestedProjectFile,
                BackgroundStartup = x.BackgroundStartup,
                ProjectContentVersion = x.ProjectContentVersion,
                LastSeenUtc = x.LastSeenUtc
            };

        private static BridgeChatLeaseDocument CloneLease(BridgeChatLeaseDocument x)
            => new() {
                LeaseId = x.LeaseId,
                InstanceId = x.InstanceId,
                ProjectFile = x.ProjectFile,
                CreatedUtc = x.CreatedUtc,
                LastSeenUtc = x.LastSeenUtc
            };

        /// <summary>
        /// Wraps to 1 instead of overflowing, so a version stays positive once set; e.g. 41 becomes
        /// 42 and long.MaxValue becomes 1.
        /// </summary>
        private static long NextVersion(long value)
            => value == long.MaxValue ? 1 : value + 1;

        /// <summary>
        /// Serializes all access to the state file across processes in the session. It waits at
        /// most 3 seconds and then throws TimeoutException. Mutex ownership belongs to the calling
        /// thread, so the action runs synchronously on that thread, as every lambda here does.
        /// </summary>
        private static T WithMutex<T>(Func<T> action)
        {
            using var mutex = new Mutex(false, MutexName);
            var owns = false;
            try {
                try {
                    owns = mutex.WaitOne(TimeSpan.FromSeconds(3));
                } catch (AbandonedMutexException) {
                    // Ownership was still transferred to this caller. The state file is
                    // written atomically by writers below, so it is safe to recover.
                    owns = true;
                }
                if (!owns)
                    throw new TimeoutException("Timed out waiting for the local Video Studio MCP bridge state lock.");
                return action();
            } finally {
                if (owns) {
                    // Release errors are swallowed so they cannot replace the action's result or
                    // exception.
                    try { mutex.ReleaseMutex(); } catch { }
                }
            }
        }

        /// <summary>
        /// Caller must hold the mutex. A missing, empty or malformed file, or any read error,
        /// yields a fresh default document, so the next write replaces the unreadable content.
        /// </summary>
        private static BridgeSharedStateDocument ReadUnlocked()
        {
            try {
                if (!File.Exists(StatePath)) return new BridgeSharedStateDocument();
                var state = JsonSerializer.Deserialize<BridgeSharedStateDocument>(File.ReadAllText(StatePath), FcJson.Options) ?? new BridgeSharedStateDocument();
                // Lists that deserialize as null are replaced, so callers can use them without
                // null checks.
                state.UiInstances ??= new();
                state.ChatLeases ??= new();
                return state;
            } catch {
                return new BridgeSharedStateDocument();
            }
        }

        /// <summary>
        /// Caller must hold the mutex. The whole document goes to a temp file named with this
        /// process id and then replaces the state file in a single move, rather than being written
        /// in place.
        /// </summary>
        private static void WriteUnlocked(BridgeSharedStateDocument state)
        {
            // Creates the settings directory on first write; the state file itself need not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            var temp = StatePath + "." + Environment.ProcessId + ".tmp";
            var options = new JsonSerializerOptions(FcJson.Options) { WriteIndented = true };
            File.WriteAllText(temp, JsonSerializer.Serialize(state, options));
            File.Move(temp, StatePath, overwrite: true);
        }
    }
}
