/*
 * Keeps a queue of editorial requests in a JSON manifest on disk, shared between processes through
 * a named mutex. Every public operation takes the mutex, loads the whole manifest, changes it,
 * saves it, and returns a copy of the affected requests. A request starts as pending through
 * Queue, becomes in_progress through Claim or Progress, and ends as completed, failed or cancelled
 * through Complete. Saves write a temporary file and move it over the manifest, and Queue trims
 * old finished requests once more than 500 are stored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Queue item for ChatGPT-guided editorial work.
/// </summary>
public sealed class ChatGptEditorialRequest
{
    /// <summary>
    /// A new GUID in "N" format (32 hex digits, no hyphens); Queue keeps any Id the caller already
    /// set, and lookups take the first case-insensitive match.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("project_file")]
    public string ProjectFile { get; set; } = "";

    [JsonPropertyName("instance_id")]
    public string InstanceId { get; set; } = "";

    [JsonPropertyName("review_session_id")]
    public string ReviewSessionId { get; set; } = "";

    /// <summary>
    /// Queue accepts only "now" or "later" here, in any case, and stores it lowercased.
    /// </summary>
    [JsonPropertyName("priority")]
    public string Priority { get; set; } = "later";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "pending";

    /// <summary>
    /// Written as queued_later or waiting_for_chatgpt by Queue, working by Claim and Progress, and
    /// equal to the final status by Complete.
    /// </summary>
    [JsonPropertyName("phase")]
    public string Phase { get; set; } = "queued";

    [JsonPropertyName("instruction")]
    public string Instruction { get; set; } = "";

    [JsonPropertyName("segment_id")]
    public string SegmentId { get; set; } = "";

    [JsonPropertyName("segment_name")]
    public string SegmentName { get; set; } = "";

    [JsonPropertyName("previous_segment_id")]
    public string PreviousSegmentId { get; set; } = "";

    [JsonPropertyName("previous_segment_name")]
    public string PreviousSegmentName { get; set; } = "";

    [JsonPropertyName("next_segment_id")]
    public string NextSegmentId { get; set; } = "";

    [JsonPropertyName("next_segment_name")]
    public string NextSegmentName { get; set; } = "";

    [JsonPropertyName("timeline_seconds")]
    public double TimelineSeconds { get; set; }

    [JsonPropertyName("segment_start")]
    public double SegmentStart { get; set; }

    [JsonPropertyName("segment_end")]
    public double SegmentEnd { get; set; }

    [JsonPropertyName("panel_label")]
    public string PanelLabel { get; set; } = "";

    /// <summary>
    /// Nullable, so an absent panel is stored as null and stays distinct from panel 0.
    /// </summary>
    [JsonPropertyName("panel_index")]
    public int? PanelIndex { get; set; }

    [JsonPropertyName("current_source_id")]
    public string CurrentSourceId { get; set; } = "";

    [JsonPropertyName("current_source_start")]
    public double CurrentSourceStart { get; set; }

    [JsonPropertyName("narration_context")]
    public string NarrationContext { get; set; } = "";

    /// <summary>
    /// Overwritten by Queue and used by List to order requests oldest first within a rank.
    /// </summary>
    [JsonPropertyName("requested_utc")]
    public DateTime RequestedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Set on every change; TrimUnlocked removes finished requests with the oldest value first.
    /// </summary>
    [JsonPropertyName("updated_utc")]
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>
    /// A shallow copy is enough: every property is a string, number or DateTime, so the copy shares
    /// nothing that can be changed with the stored request.
    /// </summary>
    public ChatGptEditorialRequest Clone() => (ChatGptEditorialRequest)MemberwiseClone();
}

/// <summary>
/// Root object of the JSON file: a version number and the list of requests.
/// </summary>
internal sealed class ChatGptEditorialRequestManifest
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("requests")]
    public List<ChatGptEditorialRequest> Requests { get; set; } = new();
}

public static class ChatGptEditorialRequestService
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current Windows session, so processes in the same
    /// session take turns with the manifest.
    /// </summary>
    private const string MutexName = @"Local\WelleTro_EditorialRequests_v1";
    public static string ManifestPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "editorial-requests.json");

    /// <summary>
    /// Validation and normalization run before the mutex is taken, so bad input throws without
    /// touching the file; the caller's object is changed in place and a copy is returned.
    /// </summary>
    public static ChatGptEditorialRequest Queue(ChatGptEditorialRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        request.Instruction = (request.Instruction ?? "").Trim();
        if (request.Instruction.Length == 0)
        {
            throw new ArgumentException("An editorial instruction is required.", nameof(request));
        }

        request.Priority = NormalizePriority(request.Priority);
        // Stored as an absolute path so List's comparison works however the path was written; "a"
        // relative to C:\x becomes C:\x\a.
        request.ProjectFile = string.IsNullOrWhiteSpace(request.ProjectFile)
            ? ""
            : Path.GetFullPath(request.ProjectFile);
        // Null text fields become empty strings, so the stored JSON never holds null text.
        request.InstanceId = (request.InstanceId ?? "").Trim();
        request.ReviewSessionId = (request.ReviewSessionId ?? "").Trim();
        request.SegmentId = (request.SegmentId ?? "").Trim();
        request.SegmentName = (request.SegmentName ?? "").Trim();
        request.PreviousSegmentId = (request.PreviousSegmentId ?? "").Trim();
        request.PreviousSegmentName = (request.PreviousSegmentName ?? "").Trim();
        request.NextSegmentId = (request.NextSegmentId ?? "").Trim();
        request.NextSegmentName = (request.NextSegmentName ?? "").Trim();
        request.PanelLabel = (request.PanelLabel ?? "").Trim();
        request.CurrentSourceId = (request.CurrentSourceId ?? "").Trim();
        request.NarrationContext = (request.NarrationContext ?? "").Trim();
        request.Status = "pending";
        request.Phase = request.Priority == "now" ? "waiting_for_chatgpt" : "queued_later";
        request.RequestedUtc = DateTime.UtcNow;
        request.UpdatedUtc = request.RequestedUtc;
        request.Message = request.Priority == "now"
            ? "Sent to the MCP editorial queue; waiting for a connected ChatGPT turn."
            : "Saved for later in the MCP editorial queue.";

        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            manifest.Requests.Add(request);
            // Trimming runs after the add, so the new request counts toward the 500 limit.
            TrimUnlocked(manifest);
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    public static IReadOnlyList<ChatGptEditorialRequest> List(string? projectFile = null, bool includeCompleted = false)
    {
        return WithMutex(() =>
        {
            // Normalized the same way as in Queue; a null or blank value means every project.
            string? normalizedProject = string.IsNullOrWhiteSpace(projectFile)
                ? null
                : Path.GetFullPath(projectFile);
            IEnumerable<ChatGptEditorialRequest> requests = LoadUnlocked().Requests;
            if (!includeCompleted)
            {
                // By default only pending and in_progress requests are returned.
                requests = requests.Where(x => x.Status is "pending" or "in_progress");
            }
            if (normalizedProject is not null)
            {
                requests = requests.Where(x => string.Equals(x.ProjectFile, normalizedProject, StringComparison.OrdinalIgnoreCase));
            }
            // Rank 0 is in_progress, rank 1 any other request with priority now, rank 2 the rest;
            // a pending "later" request from 09:00 therefore follows a pending "now" request from
            // 10:00.
            return (IReadOnlyList<ChatGptEditorialRequest>)requests
                .OrderBy(x => x.Status == "in_progress" ? 0 : (x.Priority == "now" ? 1 : 2))
                .ThenBy(x => x.RequestedUtc)
                .Select(x => x.Clone())
                .ToArray();
        });
    }

    /// <summary>
    /// Finished requests are rejected; claiming a request that is already in_progress succeeds and
    /// replaces its message.
    /// </summary>
    public static ChatGptEditorialRequest Claim(string id, string? message = null)
    {
        id = (id ?? "").Trim();
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var request = FindUnlocked(manifest, id);
            if (request.Status is "completed" or "failed" or "cancelled")
            {
                throw new InvalidOperationException($"Editorial request '{id}' is already {request.Status}.");
            }
            request.Status = "in_progress";
            request.Phase = "working";
            request.UpdatedUtc = DateTime.UtcNow;
            request.Message = string.IsNullOrWhiteSpace(message)
                ? "ChatGPT is working on this request."
                : message.Trim();
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    /// <summary>
    /// The message is checked before the lock is taken; a pending request is claimed implicitly,
    /// while a finished one throws.
    /// </summary>
    public static ChatGptEditorialRequest Progress(string id, string message)
    {
        id = (id ?? "").Trim();
        message = (message ?? "").Trim();
        if (message.Length == 0)
        {
            throw new ArgumentException("A progress message is required.", nameof(message));
        }
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var request = FindUnlocked(manifest, id);
            if (request.Status == "pending")
            {
                request.Status = "in_progress";
            }
            if (request.Status != "in_progress")
            {
                throw new InvalidOperationException($"Editorial request '{id}' is not active.");
            }
            request.Phase = "working";
            request.UpdatedUtc = DateTime.UtcNow;
            request.Message = message;
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    /// <summary>
    /// No state check is made, so a finished request can be given a different final status and
    /// message by a later call.
    /// </summary>
    public static ChatGptEditorialRequest Complete(string id, string status, string? message = null)
    {
        id = (id ?? "").Trim();
        status = NormalizeTerminalStatus(status);
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var request = FindUnlocked(manifest, id);
            request.Status = status;
            request.Phase = status;
            request.UpdatedUtc = DateTime.UtcNow;
            // The default branch can only mean cancelled, because NormalizeTerminalStatus lets
            // just three values through.
            request.Message = string.IsNullOrWhiteSpace(message)
                ? status switch
                {
                    "completed" => "Editorial request completed.",
                    "failed" => "Editorial request failed.",
                    _ => "Editorial request cancelled."
                }
                : message.Trim();
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    /// <summary>
    /// The match is case-insensitive, and an unknown or empty id throws KeyNotFoundException
    /// instead of returning null.
    /// </summary>
    private static ChatGptEditorialRequest FindUnlocked(ChatGptEditorialRequestManifest manifest, string id)
    {
        return manifest.Requests.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) ??
            throw new KeyNotFoundException("Editorial request '" + id + "' was not found.");
    }

    /// <summary>
    /// Null means later, and "NOW" becomes "now"; anything else throws InvalidOperationException.
    /// </summary>
    private static string NormalizePriority(string? value)
    {
        string normalized = (value ?? "later").Trim().ToLowerInvariant();
        if (normalized is not "now" and not "later")
        {
            throw new InvalidOperationException("priority must be now or later.");
        }
        return normalized;
    }

    private static string NormalizeTerminalStatus(string? status)
    {
        string normalized = (status ?? "").Trim().ToLowerInvariant();
        if (normalized is not "completed" and not "failed" and not "cancelled")
        {
            throw new InvalidOperationException("status must be completed, failed, or cancelled.");
        }
        return normalized;
    }

    /// <summary>
    /// A new mutex handle is opened on each call, and the wait is capped at 5 seconds before a
    /// TimeoutException is thrown.
    /// </summary>
    private static T WithMutex<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, MutexName);
        bool acquired = false;
        try
        {
            try
            {
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means its previous owner exited while holding it; the wait
                // still grants ownership, so the action goes ahead.
                acquired = true;
            }
            if (!acquired)
            {
                throw new TimeoutException("Timed out waiting for the editorial request queue.");
            }
            return action();
        }
        finally
        {
            // Release happens only after a successful wait, and its errors are swallowed so they
            // cannot replace the action's result or exception.
            if (acquired)
            {
                try { mutex.ReleaseMutex(); }
                catch { }
            }
        }
    }

    /// <summary>
    /// A missing manifest yields an empty queue; an unreadable one raises its read error, so the
    /// stored requests are never replaced by an empty list.
    /// </summary>
    private static ChatGptEditorialRequestManifest LoadUnlocked()
    {
        try
        {
            if (!File.Exists(ManifestPath))
            {
                return new ChatGptEditorialRequestManifest();
            }
            var manifest = JsonSerializer.Deserialize<ChatGptEditorialRequestManifest>(
                File.ReadAllText(ManifestPath),
                FcJson.Options) ?? new ChatGptEditorialRequestManifest();
            // A manifest whose JSON holds "requests": null is given an empty list so callers can
            // add to it.
            manifest.Requests ??= new List<ChatGptEditorialRequest>();
            return manifest;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return new ChatGptEditorialRequestManifest();
        }
    }

    private static void SaveUnlocked(ChatGptEditorialRequestManifest manifest)
    {
        // Creates the settings folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
        // Content goes to a per-process temp file first, so if the write fails, the existing
        // manifest is left untouched.
        string temp = ManifestPath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp,
            JsonSerializer.Serialize(
                manifest,
                new JsonSerializerOptions(FcJson.Options)
                {
                    WriteIndented = true
                }));
        File.Move(temp, ManifestPath, true);
    }

    /// <summary>
    /// Only finished requests are removed, oldest UpdatedUtc first; with 503 stored and two
    /// finished, both go and 501 remain, because active requests are never dropped.
    /// </summary>
    private static void TrimUnlocked(ChatGptEditorialRequestManifest manifest)
    {
        const int maxRetained = 500;
        if (manifest.Requests.Count <= maxRetained)
        {
            return;
        }
        // ToArray collects the victims before any removal, so the list is not changed while it is
        // being enumerated.
        foreach (var old in manifest.Requests
            .Where(x => x.Status is "completed" or "failed" or "cancelled")
            .OrderBy(x => x.UpdatedUtc)
            .Take(manifest.Requests.Count - maxRetained)
            .ToArray())
        {
            manifest.Requests.Remove(old);
        }
    }
}
