/*
 * Tracks which role this process plays (standalone, primary window, companion or bridge child) and
 * answers ownership questions by checking that role against the shared state kept in
 * BridgeSharedState. A primary window first calls TryAcquireUiOwnership or TakeOverUiOwnership to
 * fix its process and instance identity, then keeps its registration current through
 * PublishUiHeartbeat, and finally calls ReleaseUiOwnership. Companion and bridge-child processes
 * instead adopt their owning window's process id and instance id through the Initialize methods.
 * The role and identity fields are written under one lock, while most of the read-only properties
 * query shared state without taking it.
 */
namespace WelleTro;

public static class BridgeInstanceCoordinator
{
    private enum BridgeProcessRole
    {
        /// <summary>
        /// Default value of _role, so a process that never calls an acquire or initialize method
        /// counts as unscoped and keeps shared-state authority.
        /// </summary>
        Unscoped,
        PrimaryUi,
        Companion,
        BridgeChild
    }

    /// <summary>
    /// Guards the writes to _role, _backgroundStartupUi, PrimaryUiProcessId and InstanceId so that
    /// role and identity change together.
    /// </summary>
    private static readonly object Sync = new();
    private static BridgeProcessRole _role;
    private static bool _backgroundStartupUi;

    /// <summary>
    /// For a primary window this is its own process id; for a companion or bridge child it is the
    /// owning window's id, or 0 if a non-positive id was passed.
    /// </summary>
    public static int PrimaryUiProcessId { get; private set; }

    public static string InstanceId { get; private set; } = "";

    public static bool IsUiProcess => _role is BridgeProcessRole.PrimaryUi or BridgeProcessRole.Companion;

    public static bool IsCompanionProcess => _role == BridgeProcessRole.Companion;

    public static bool IsBridgeChild => _role == BridgeProcessRole.BridgeChild;

    public static bool IsBridgeScopedProcess => _role != BridgeProcessRole.Unscoped;

    public static bool HasLiveBackgroundStartupUi =>
        BridgeSharedState.ListLiveUiInstances().Any(static x => x.BackgroundStartup);

    /// <summary>
    /// The `is ... or ...` pattern binds before `&amp;&amp;`, so any scoped role qualifies only
    /// when its recorded owner pid and instance id match the owner in shared state. A companion or
    /// child therefore reports true when its parent window is the owner.
    /// </summary>
    public static bool IsUiOwner =>
        _role is BridgeProcessRole.PrimaryUi or BridgeProcessRole.Companion or BridgeProcessRole.BridgeChild &&
        PrimaryUiProcessId > 0 &&
        !string.IsNullOrWhiteSpace(InstanceId) &&
        BridgeSharedState.IsOwner(PrimaryUiProcessId, InstanceId);

    /// <summary>
    /// Unscoped processes always have authority; scoped ones have it only through the owner check
    /// above.
    /// </summary>
    public static bool HasSharedStateAuthority => !IsBridgeScopedProcess || IsUiOwner;

    /// <summary>
    /// Companions can never select the shared project, even when their parent window owns the
    /// broker.
    /// </summary>
    public static bool CanSelectSharedProject => _role switch
    {
        BridgeProcessRole.Unscoped => true,
        BridgeProcessRole.PrimaryUi or BridgeProcessRole.BridgeChild => IsUiOwner,
        _ => false
    };

    /// <summary>
    /// The role and identity are set even when the claim fails, and the instance is registered
    /// either way. That leaves a window that loses the race registered as a primary window, which
    /// can later call TryRecoverBrokerOwnership or TryAcceptRequestedUiOwnership.
    /// </summary>
    public static bool TryAcquireUiOwnership(string? instanceId = null, bool backgroundStartup = false)
    {
        lock (Sync)
        {
            _role = BridgeProcessRole.PrimaryUi;
            _backgroundStartupUi = backgroundStartup;
            PrimaryUiProcessId = Environment.ProcessId;
            // A supplied id is trimmed and replaces the current one. Otherwise an existing id is
            // kept across repeated calls, and a new 32-hex-digit GUID is generated only the first
            // time.
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                InstanceId = instanceId.Trim();
            }
            else if (string.IsNullOrWhiteSpace(InstanceId))
            {
                InstanceId = Guid.NewGuid().ToString("N");
            }

            var acquired = BridgeSharedState.TryClaimOwner(PrimaryUiProcessId, InstanceId);
            BridgeSharedState.RegisterUiInstance(
                PrimaryUiProcessId,
                InstanceId,
                null,
                backgroundStartup: _backgroundStartupUi);
            return acquired;
        }
    }

    /// <summary>
    /// Only a fully initialized primary window re-registers itself; for every other role, or before
    /// initialization, the call does nothing.
    /// </summary>
    public static void PublishUiHeartbeat(string? projectPath)
    {
        lock (Sync)
        {
            if (_role != BridgeProcessRole.PrimaryUi || PrimaryUiProcessId <= 0 || string.IsNullOrWhiteSpace(InstanceId))
            {
                return;
            }

            BridgeSharedState.RegisterUiInstance(
                PrimaryUiProcessId,
                InstanceId,
                projectPath,
                backgroundStartup: _backgroundStartupUi);
        }
    }

    public static bool TryAcceptRequestedUiOwnership()
    {
        lock (Sync)
        {
            if (_role != BridgeProcessRole.PrimaryUi || PrimaryUiProcessId <= 0 || string.IsNullOrWhiteSpace(InstanceId))
            {
                return false;
            }

            // Ownership moves only when a pending transfer request names this window and is
            // consumed here; the owner record is written after the request is consumed.
            if (!BridgeSharedState.TryConsumeOwnerTransferRequest(PrimaryUiProcessId, InstanceId))
            {
                return false;
            }

            BridgeSharedState.WriteOwner(PrimaryUiProcessId, InstanceId);
            return true;
        }
    }

    public static (string? ProjectFile, long ProjectContentVersion) GetSharedProjectBinding()
    {
        var shared = BridgeSharedState.Read();
        return (shared.CurrentProjectFile, shared.ProjectContentVersion);
    }

    public static long GetExitAllRequestVersion() => BridgeSharedState.GetExitAllRequestVersion();

    public static (long RequestVersion, int RegisteredUiCount) RequestExitAllInstances() =>
        BridgeSharedState.RequestExitAllInstances();

    /// <summary>
    /// Reads without taking the lock. It returns (null, 0) for any role other than PrimaryUi and
    /// when this instance is no longer listed as live.
    /// </summary>
    public static (string? ProjectFile, long ContentVersion) GetLocalInstanceProjectBinding()
    {
        if (_role != BridgeProcessRole.PrimaryUi || string.IsNullOrWhiteSpace(InstanceId))
        {
            return (null, 0);
        }

        var instance = BridgeSharedState.GetLiveUiInstance(PrimaryUiProcessId, InstanceId);
        if (instance is null)
        {
            return (null, 0);
        }

        // A requested project takes precedence over the loaded one. For example, ProjectFile "a"
        // with RequestedProjectFile "b" yields "b", and both being blank yields null.
        var projectFile = string.IsNullOrWhiteSpace(instance.RequestedProjectFile)
            ? instance.ProjectFile
            : instance.RequestedProjectFile;
        return (string.IsNullOrWhiteSpace(projectFile) ? null : projectFile, instance.ProjectContentVersion);
    }

    public static bool TryRecoverBrokerOwnership()
    {
        lock (Sync)
        {
            if (_role != BridgeProcessRole.PrimaryUi || PrimaryUiProcessId <= 0 || string.IsNullOrWhiteSpace(InstanceId))
            {
                return false;
            }

            // Returns true without writing shared state when this window already owns the broker.
            if (IsUiOwner)
            {
                return true;
            }

            return BridgeSharedState.TryClaimOwner(PrimaryUiProcessId, InstanceId);
        }
    }

    /// <summary>
    /// Unlike TryAcquireUiOwnership, this call writes the owner record directly after the
    /// live-owner check below. It leaves _backgroundStartupUi unchanged from any earlier acquire.
    /// </summary>
    public static void TakeOverUiOwnership(string? instanceId = null)
    {
        lock (Sync)
        {
            _role = BridgeProcessRole.PrimaryUi;
            PrimaryUiProcessId = Environment.ProcessId;
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                InstanceId = instanceId.Trim();
            }
            else if (string.IsNullOrWhiteSpace(InstanceId))
            {
                InstanceId = Guid.NewGuid().ToString("N");
            }

            // Hard ownership invariant: exactly one healthy window process may
            // host the shared bridge/tunnel/MCP broker. The old active or explicitly
            // requested window keeps ownership unless an operator forcibly closes it.
            var shared = BridgeSharedState.Read();
            // An owner counts only if it still appears among the live UI instances, so a stale
            // owner record from a vanished process does not block the takeover.
            var owner = BridgeSharedState.ListLiveUiInstances().FirstOrDefault(x =>
                shared.OwnerUiProcessId == x.ProcessId &&
                string.Equals(shared.OwnerInstanceId, x.InstanceId, StringComparison.Ordinal));
            // Throws only when a live owner is a different process or instance; re-running the
            // takeover as the current owner succeeds.
            if (owner is not null &&
                (owner.ProcessId != PrimaryUiProcessId ||
                 !string.Equals(owner.InstanceId, InstanceId, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "Another healthy WELTETEC window already hosts the shared MCP broker. " +
                    "Leave it there; every project window is independently routable through a conversation lease.");
            }

            BridgeSharedState.WriteOwner(PrimaryUiProcessId, InstanceId);
            BridgeSharedState.RegisterUiInstance(
                PrimaryUiProcessId,
                InstanceId,
                BridgeSharedState.ReadCurrentProject(),
                backgroundStartup: _backgroundStartupUi);
        }
    }

    public static void InitializeCompanion(int ownerPid, string ownerInstanceId)
    {
        lock (Sync)
        {
            _role = BridgeProcessRole.Companion;
            // A non-positive pid is stored as 0, which makes IsUiOwner false until a valid pid is
            // supplied. A null instance id becomes the empty string.
            PrimaryUiProcessId = ownerPid > 0 ? ownerPid : 0;
            InstanceId = ownerInstanceId?.Trim() ?? "";
        }
    }

    public static void InitializeBridgeChild(int ownerPid, string ownerInstanceId)
    {
        lock (Sync)
        {
            _role = BridgeProcessRole.BridgeChild;
            PrimaryUiProcessId = ownerPid > 0 ? ownerPid : 0;
            InstanceId = ownerInstanceId?.Trim() ?? "";
        }
    }

    public static bool TryCloseRegisteredUiInstance(string instanceId, bool force)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            return false;
        }

        // The match is ordinal on the trimmed id, and only the first live registration with that
        // id is used.
        var registration = BridgeSharedState.ListLiveUiInstances()
            .FirstOrDefault(x => string.Equals(x.InstanceId, instanceId.Trim(), StringComparison.Ordinal));
        // Refuses to close the calling process itself, as well as unknown or invalid
        // registrations.
        if (registration is null || registration.ProcessId <= 0 || registration.ProcessId == Environment.ProcessId)
        {
            return false;
        }

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(registration.ProcessId);
            if (force)
            {
                // A forced close kills the whole process tree and waits up to 5000 ms. The result
                // reports whether the process actually exited within that time.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
                return process.HasExited;
            }

            // A graceful close fails immediately when CloseMainWindow returns false, for example
            // when the process has no main window.
            if (!process.CloseMainWindow())
            {
                return false;
            }

            process.WaitForExit(5000);
            return process.HasExited;
        }
        catch
        {
            // Any failure, such as a process that has already exited by the time GetProcessById
            // runs, is reported as false rather than thrown.
            return false;
        }
    }

    public static void ReleaseUiOwnership()
    {
        lock (Sync)
        {
            // Only a primary window has its own registration and owner record to remove;
            // companions and bridge children return without touching shared state.
            if (_role != BridgeProcessRole.PrimaryUi)
            {
                return;
            }

            try
            {
                BridgeSharedState.UnregisterUiInstance(PrimaryUiProcessId, InstanceId);
            }
            catch
            {
                // Best effort during shutdown.
            }

            // This sits in its own try block so that a failure while unregistering still lets the
            // owner record be cleared.
            try
            {
                BridgeSharedState.ClearOwner(PrimaryUiProcessId, InstanceId);
            }
            catch
            {
                // Best effort during shutdown.
            }
        }
    }
}

/// <summary>
/// One UI window's entry in the shared state, keyed by process id and instance id;
/// RequestedProjectFile overrides ProjectFile when read back by GetLocalInstanceProjectBinding.
/// </summary>
internal sealed class BridgeUiInstanceDocument
{
    public string InstanceId { get; set; } = "";
    public int ProcessId { get; set; }
    public string ProjectFile { get; set; } = "";
    public string RequestedProjectFile { get; set; } = "";
    /// <summary>
    /// Defaults to the time the object is constructed.
    /// </summary>
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    public bool BackgroundStartup { get; set; }
    public long ProjectContentVersion { get; set; }
    public DateTime ProcessStartTimeUtc { get; set; }
}

/// <summary>
/// Links a lease id to an instance id and project file, with creation and last-seen timestamps that
/// default to the construction time.
/// </summary>
internal sealed class BridgeChatLeaseDocument
{
    public string LeaseId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string ProjectFile { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// The whole shared-state record read through BridgeSharedState.Read: the owner pair
/// (OwnerUiProcessId, OwnerInstanceId), registered windows, leases, bridge and tunnel status, and
/// counters for project content, owner transfer and exit-all requests.
/// </summary>
internal sealed class BridgeSharedStateDocument
{
    public string? CurrentProjectFile { get; set; }
    /// <summary>
    /// Stays null when no owner is recorded; TakeOverUiOwnership matches this value and
    /// OwnerInstanceId against live instances using ordinal comparison.
    /// </summary>
    public int? OwnerUiProcessId { get; set; }
    public string? OwnerInstanceId { get; set; }
    public int? BridgeProcessId { get; set; }
    public int? BridgePort { get; set; }
    public List<BridgeUiInstanceDocument> UiInstances { get; set; } = new();
    public List<BridgeChatLeaseDocument> ChatLeases { get; set; } = new();
    public bool BridgeManualStopRequested { get; set; }
    public string BridgeAppVersion { get; set; } = "";
    public DateTime? TunnelAutoStartUpdatedUtc { get; set; }
    public string TunnelAutoStartStatus { get; set; } = "";
    public string TunnelAutoStartError { get; set; } = "";
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public long ProjectContentVersion { get; set; }
    public string? RequestedOwnerInstanceId { get; set; }
    public long OwnerTransferRequestVersion { get; set; }
    public long ExitAllRequestVersion { get; set; }
}
