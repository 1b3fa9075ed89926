/*
 * Relays activity and progress events from an MCP bridge child process to a UI instance through an
 * append-only JSON-lines file, with one named mutex serializing every append, trim and read.
 * Publish and PublishProgress build an event and hand it to PublishCore, which drops it unless
 * this process is a bridge child and UI owner, stamps the owner process and instance ids, trims
 * the file if needed, then appends one line. A reader keeps a byte offset, calls ReadNew
 * repeatedly and gets only events stamped with its own process id and, if given, instance id.
 * IsEnabled gates ordinary activity but not progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace WelleTro;

/// <summary>
/// Cross-process relay from the MCP bridge process to the desktop UI instance.
/// Events are appended as JSON lines to a shared file guarded by a named mutex.
/// </summary>
public static class McpActivityRelay
{
    /// <summary>
    /// Writers create the settings directory before appending, so readers treat a missing file as
    /// empty.
    /// </summary>
    public static string ActivityPath =>
        Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "mcp-activity.jsonl");

    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current session; writer and reader processes
    /// must use this same name for the lock to serialize them.
    /// </summary>
    private const string MutexName = @"Local\WelleTro_McpActivity_v1";
    /// <summary>
    /// Once the file exceeds 2 MiB (2,097,152 bytes), the next publish rewrites it keeping only the
    /// last RetainedLinesAfterTrim lines.
    /// </summary>
    private const long MaxBytesBeforeTrim = 2L * 1024 * 1024;
    private const int RetainedLinesAfterTrim = 1_200;
    /// <summary>
    /// Used until a settings probe succeeds, and kept unchanged when a probe fails.
    /// </summary>
    private static volatile bool _cachedEnabled = true;

    /// <summary>
    /// Compact output keeps each event on a single line, which ReadNew relies on to parse line by
    /// line.
    /// </summary>
    private static readonly JsonSerializerOptions RelayJsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    public static void Publish(string message, string command = "mcp.activity", string? projectPath = null, string? targetInstanceId = null)
    {
        // Blank messages are dropped; a blank command falls back to "mcp.activity", and the
        // project path falls back to the bridge's current project file, then to empty.
        if (string.IsNullOrWhiteSpace(message)) return;
        PublishCore(new McpActivityEvent
        {
            Command = string.IsNullOrWhiteSpace(command) ? "mcp.activity" : command,
            Message = message.Trim(),
            ProjectPath = projectPath ?? McpBridgeRuntime.CurrentProjectFile ?? ""
        }, bypassActivitySetting: false, targetInstanceId: targetInstanceId);
    }

    /// <summary>
    /// Publishes stage progress for the current MCP bridge. Progress is relayed
    /// even when activity reporting is turned off in the settings.
    /// </summary>
    public static void PublishProgress(
        string stage,
        string detail,
        double? fraction,
        TimeSpan? elapsed,
        TimeSpan? eta,
        bool complete = false,
        string? projectPath = null,
        string? targetInstanceId = null)
    {
        // The fraction is clamped, so 1.3 becomes 1 and -0.2 becomes 0; null stays null, and time
        // spans are stored as seconds.
        var evt = new McpActivityEvent
        {
            Command = "mcp.progress",
            Message = "",
            ProjectPath = projectPath ?? McpBridgeRuntime.CurrentProjectFile ?? "",
            Stage = stage ?? "",
            Detail = detail ?? "",
            ProgressFraction = fraction is null ? null : Math.Clamp(fraction.Value, 0d, 1d),
            ElapsedSeconds = elapsed?.TotalSeconds,
            EtaSeconds = eta?.TotalSeconds,
            ProgressComplete = complete
        };
        // Bypassing the setting means progress is written even when IsEnabled is false.
        PublishCore(evt, bypassActivitySetting: true, targetInstanceId: targetInstanceId);
    }

    private static void PublishCore(
        McpActivityEvent evt,
        bool bypassActivitySetting,
        string? targetInstanceId = null)
    {
        // Because of short-circuiting, the settings probe inside IsEnabled runs only when this
        // process is a bridge child and UI owner and the setting is not bypassed.
        if (!BridgeInstanceCoordinator.IsBridgeChild ||
            !BridgeInstanceCoordinator.IsUiOwner ||
            (!bypassActivitySetting && !IsEnabled))
        {
            return;
        }

        // An explicit target id is trimmed; otherwise the runtime's current target is used, and a
        // blank result skips the live-instance lookup.
        var requestedInstanceId = string.IsNullOrWhiteSpace(targetInstanceId)
            ? McpBridgeRuntime.CurrentTargetInstanceId
            : targetInstanceId.Trim();
        var liveUi = string.IsNullOrWhiteSpace(requestedInstanceId)
            ? null
            : BridgeSharedState.GetLiveUiInstance(requestedInstanceId);
        evt.TimestampUtc = DateTime.UtcNow;
        // Falls back from the live UI instance's process id to the primary UI process id when
        // positive, then to this process's own id; ReadNew filters on this value, so it decides
        // which UI receives the event.
        evt.OwnerProcessId = liveUi?.ProcessId
            ?? (BridgeInstanceCoordinator.PrimaryUiProcessId > 0
                ? BridgeInstanceCoordinator.PrimaryUiProcessId
                : Environment.ProcessId);
        evt.OwnerInstanceId = liveUi?.InstanceId ?? BridgeInstanceCoordinator.InstanceId ?? "";
        WithMutex(() =>
        {
            Directory.CreateDirectory(ChatGptIntegrationSettings.SettingsDirectory);
            // Trimming under the same lock before appending means the new line is never cut by the
            // trim; a reader whose offset now exceeds the shorter file restarts from zero in
            // ReadNew.
            TrimIfNeededUnlocked();
            var json = JsonSerializer.Serialize(evt, RelayJsonOptions);
            // No byte order mark is written, so appended records never carry one mid-file; the
            // trailing newline ends the record.
            File.AppendAllText(ActivityPath, json + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        });
    }

    /// <summary>
    /// Converts milestone MCP bridge log lines into ChatGPT activity entries.
    /// Other log lines are not relayed.
    /// </summary>
    public static void TryPublishFromBridgeLog(string message)
    {
        // The UI-owner check is left to PublishCore via Publish.
        if (!BridgeInstanceCoordinator.IsBridgeChild || !IsEnabled || string.IsNullOrWhiteSpace(message)) return;
        var text = message.Trim();
        // The final case relays any line containing " failed:" unless it starts with "Job ", so
        // "Upload failed: timeout" is relayed but "Job 7 failed: x" is not.
        var isMilestone =
            text.StartsWith("BUILD COMPLETE:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("✓ Scene analysis created:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("✓ Selective production download complete:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("ChatGPT wrote project:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("ChatGPT updated ", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("Fast MCP ", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("MCP source remove ", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("YouTube publishing package saved:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("Rendered YouTube thumbnail ", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("ERROR:", StringComparison.OrdinalIgnoreCase) ||
            (!text.StartsWith("Job ", StringComparison.OrdinalIgnoreCase) &&
             text.Contains(" failed:", StringComparison.OrdinalIgnoreCase));
        if (isMilestone) Publish("[ChatGPT] " + text);
    }

    /// <summary>
    /// Reads the activity preference, refreshing it from the settings at most
    /// every two seconds.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            var now = Environment.TickCount64;
            var last = Interlocked.Read(ref _lastSettingsProbeTick);
            if (now - last < 2_000) return _cachedEnabled;
            // The compare-exchange lets only one thread that saw the same stale tick reload
            // settings; the timestamp moves before loading, so a failed load also waits two
            // seconds before retrying.
            if (Interlocked.CompareExchange(ref _lastSettingsProbeTick, now, last) != last)
                return _cachedEnabled;
            try
            {
                _cachedEnabled = ChatGptIntegrationSettings.Load().ShowMcpActivityInDiagnostics;
            }
            catch { }
            return _cachedEnabled;
        }
    }

    private static long _lastSettingsProbeTick;

    /// <summary>
    /// Returns 0 when the file is missing or unreadable; a reader can pass this as its starting
    /// offset to skip existing history.
    /// </summary>
    public static long GetCurrentLength()
    {
        try { return File.Exists(ActivityPath) ? new FileInfo(ActivityPath).Length : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Advances offset to the end of what was read; if the mutex is not acquired within two
    /// seconds, the list is empty and offset is unchanged.
    /// </summary>
    public static IReadOnlyList<McpActivityEvent> ReadNew(
        ref long offset,
        int ownerProcessId,
        string ownerInstanceId)
    {
        var results = new List<McpActivityEvent>();
        var nextOffset = offset;
        WithMutex(() =>
        {
            if (!File.Exists(ActivityPath)) { nextOffset = 0; return; }
            using var stream = new FileStream(ActivityPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A negative offset, or one past the end after a trim, restarts from the beginning,
            // which can re-deliver retained lines.
            if (nextOffset < 0 || nextOffset > stream.Length) nextOffset = 0;
            stream.Position = nextOffset;
            // leaveOpen keeps the stream usable so its position can be read after the loop.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var evt = JsonSerializer.Deserialize<McpActivityEvent>(line, RelayJsonOptions);
                    if (evt is null) continue;
                    if (evt.OwnerProcessId != ownerProcessId) continue;
                    // A blank ownerInstanceId accepts events from any instance of the matching
                    // process.
                    if (!string.IsNullOrWhiteSpace(ownerInstanceId) &&
                        !string.Equals(evt.OwnerInstanceId, ownerInstanceId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    results.Add(evt);
                }
                catch { /* Skip a malformed line and keep reading. */ }
            }
            nextOffset = stream.Position;
        });
        offset = nextOffset;
        return results;
    }

    private static void TrimIfNeededUnlocked()
    {
        try
        {
            if (!File.Exists(ActivityPath) || new FileInfo(ActivityPath).Length <= MaxBytesBeforeTrim) return;
            // ToArray materializes the retained lines before the file is overwritten, since
            // ReadLines enumerates lazily from that same file.
            var retained = File.ReadLines(ActivityPath).TakeLast(RetainedLinesAfterTrim).ToArray();
            File.WriteAllLines(ActivityPath, retained, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch { }
    }

    private static void WithMutex(Action action)
    {
        // Opens or creates the named mutex for each call and disposes it on return.
        using var mutex = new Mutex(initiallyOwned: false, MutexName);
        var owns = false;
        try
        {
            // On timeout the action is skipped silently; an abandoned mutex, left by an owner that
            // exited without releasing it, still grants ownership, so the action runs.
            try { owns = mutex.WaitOne(TimeSpan.FromSeconds(2)); }
            catch (AbandonedMutexException) { owns = true; }
            if (owns) action();
        }
        catch { /* Advisory broadcast; command execution remains authoritative. */ }
        finally { if (owns) { try { mutex.ReleaseMutex(); } catch { } } }
    }
}
