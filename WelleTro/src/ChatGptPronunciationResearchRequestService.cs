/*
 * Keeps a JSON queue of pronunciation research requests on disk and lets separate processes in the
 * same session share it through a named mutex. Every public method runs inside WithMutex, loads
 * the whole manifest, filters or edits it, writes it back through a temp file and returns clones,
 * so callers never hold the stored objects. A request starts as pending and queued, then moves
 * through StageReferenceReady, ApproveReference and StageGuideCandidate. Each of those finds the
 * newest pending request for the same term and normalized project. Complete or
 * CompletePendingForTerm then give it a terminal status.
 */
using System.Text.Json;

namespace WelleTro;

public static class ChatGptPronunciationResearchRequestService
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current session. Every process that edits the
    /// manifest must use this same name for the lock to keep them apart.
    /// </summary>
    const string MutexName = @"Local\WelleTro_PronunciationResearch_v1";

    /// <summary>
    /// Recomputed on each access from the settings directory, so it follows whatever that directory
    /// currently is.
    /// </summary>
    public static string ManifestPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "pronunciation-research-requests.json");

    /// <summary>
    /// Adds a request or merges into an existing one. If a pending request already exists for the
    /// same term and project (case-insensitive), only non-blank problemPart and stressHint
    /// overwrite its values. For example, queuing "Nguyen" twice for one project leaves one
    /// request, and a second call with an empty stressHint keeps the earlier hint.
    /// </summary>
    public static ChatGptPronunciationResearchRequest Queue(
        string term,
        string? projectFile,
        string? instanceId,
        string? source,
        string problemPart = "",
        string stressHint = "")
    {
        term = (term ?? "").Trim();
        // The term is trimmed before the check, so a whitespace-only term throws before the mutex
        // is taken.
        if (term.Length == 0) throw new ArgumentException("A pronunciation term is required.", nameof(term));
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            // Paths are made absolute so relative and absolute spellings of one project match. A
            // request without a project is stored as "", which the staging methods below also use
            // when given no project.
            var normalizedProject = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile);
            var existing = manifest.Requests
                .Where(x => string.Equals(x.Status, "pending", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.ProjectFile, normalizedProject, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.RequestedUtc)
                .FirstOrDefault();
            if (existing != null)
            {
                if (!string.IsNullOrWhiteSpace(problemPart)) existing.ProblemPart = problemPart.Trim();
                if (!string.IsNullOrWhiteSpace(stressHint)) existing.StressHint = stressHint.Trim();
                existing.UpdatedUtc = DateTime.UtcNow;
                SaveUnlocked(manifest);
                // The merge path saves without trimming, because the request count did not grow.
                return existing.Clone();
            }
            var request = new ChatGptPronunciationResearchRequest
            {
                Term = term,
                ProjectFile = normalizedProject,
                InstanceId = (instanceId ?? "").Trim(),
                Source = string.IsNullOrWhiteSpace(source) ? "Narration Studio" : source.Trim(),
                ProblemPart = (problemPart ?? "").Trim(),
                StressHint = (stressHint ?? "").Trim(),
                Status = "pending",
                Phase = "queued",
                Message = "Waiting for connected ChatGPT to find a spoken reference."
            };
            manifest.Requests.Add(request);
            // Trimming happens only when a request is added, the one place the count can exceed
            // the cap.
            TrimUnlocked(manifest);
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    /// <summary>
    /// Returns pending requests oldest first, or all requests when includeCompleted is true, as
    /// clones.
    /// </summary>
    public static IReadOnlyList<ChatGptPronunciationResearchRequest> List(string? projectFile = null, bool includeCompleted = false)
    {
        return WithMutex(() =>
        {
            // Here a blank project becomes null, meaning no project filter, so requests from every
            // project are returned, not just those stored with "".
            var normalized = string.IsNullOrWhiteSpace(projectFile) ? null : Path.GetFullPath(projectFile);
            IEnumerable<ChatGptPronunciationResearchRequest> items = LoadUnlocked().Requests;
            if (!includeCompleted) items = items.Where(x => string.Equals(x.Status, "pending", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(normalized)) items = items.Where(x => string.Equals(x.ProjectFile, normalized, StringComparison.OrdinalIgnoreCase));
            return items.OrderBy(x => x.RequestedUtc).Select(x => x.Clone()).ToArray();
        });
    }

    /// <summary>
    /// Ignores status and picks the most recently updated request. A completed or failed request
    /// can therefore be returned if it was touched last. A blank term returns null without taking
    /// the mutex.
    /// </summary>
    public static ChatGptPronunciationResearchRequest? LatestForTerm(string? term, string? projectFile = null)
    {
        term = (term ?? "").Trim();
        if (term.Length == 0) return null;
        return WithMutex(() =>
        {
            var normalized = string.IsNullOrWhiteSpace(projectFile) ? null : Path.GetFullPath(projectFile);
            return LoadUnlocked().Requests
                .Where(x => string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase) &&
                            (normalized == null || string.Equals(x.ProjectFile, normalized, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(x => x.UpdatedUtc)
                .Select(x => x.Clone())
                .FirstOrDefault();
        });
    }

    public static ChatGptPronunciationResearchRequest StageReferenceReady(
        string term,
        string? projectFile,
        string? message = null)
    {
        term = (term ?? "").Trim();
        if (term.Length == 0) throw new ArgumentException("A pronunciation term is required.", nameof(term));
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var normalizedProject = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile);
            var request = manifest.Requests
                .Where(x => string.Equals(x.Status, "pending", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.ProjectFile, normalizedProject, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.RequestedUtc)
                .FirstOrDefault() ?? throw new KeyNotFoundException($"No pending Research + Auto Learn request exists for '{term}'.");
            // Moving back to reference_ready clears the approval and any staged guide candidate. A
            // new reference must be approved again, and any earlier guide recipe is discarded; the
            // speech rate resets to 1.0.
            request.Phase = "reference_ready";
            request.ReferenceApproved = false;
            request.GuideCandidateTakeId = "";
            request.GuideCandidateSpeakAs = "";
            request.GuideCandidateSpeechRate = 1.0;
            request.GuideCandidateProblemPart = "";
            request.GuideCandidateStressHint = "";
            request.UpdatedUtc = DateTime.UtcNow;
            request.Message = string.IsNullOrWhiteSpace(message)
                ? "Spoken reference ready — listen and approve it in Pronunciation Review."
                : message.Trim();
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    public static ChatGptPronunciationResearchRequest ApproveReference(string term, string? projectFile)
    {
        term = (term ?? "").Trim();
        if (term.Length == 0) throw new ArgumentException("A pronunciation term is required.", nameof(term));
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var normalizedProject = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile);
            var request = manifest.Requests
                .Where(x => string.Equals(x.Status, "pending", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.ProjectFile, normalizedProject, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.RequestedUtc)
                .FirstOrDefault() ?? throw new KeyNotFoundException($"No pending Research + Auto Learn request exists for '{term}'.");
            // Accepting reference_approved as well makes a repeated approval harmless. A request
            // already at guide_ready, or still queued, throws instead.
            if (!string.Equals(request.Phase, "reference_ready", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(request.Phase, "reference_approved", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"'{term}' does not have a research reference waiting for approval.");
            }
            request.Phase = "reference_approved";
            request.ReferenceApproved = true;
            request.UpdatedUtc = DateTime.UtcNow;
            request.Message = "Reference approved by the user. Generate/compare bounded pronunciation candidates next.";
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    /// <summary>
    /// Records the guide candidate take and its recipe on the latest pending
    /// Research + Auto Learn request for this term. The spoken reference must
    /// already be approved by the user.
    /// </summary>
    public static ChatGptPronunciationResearchRequest StageGuideCandidate(
        string term,
        string? projectFile,
        string takeId,
        string speakAs,
        double speechRate,
        string? problemPart,
        string? stressHint)
    {
        term = (term ?? "").Trim();
        takeId = (takeId ?? "").Trim();
        if (term.Length == 0 || takeId.Length == 0)
            throw new ArgumentException("term and takeId are required.");
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var normalizedProject = string.IsNullOrWhiteSpace(projectFile) ? "" : Path.GetFullPath(projectFile);
            var request = manifest.Requests
                .Where(x => string.Equals(x.Status, "pending", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(x.ProjectFile, normalizedProject, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.RequestedUtc)
                .FirstOrDefault();
            if (request == null)
                throw new KeyNotFoundException($"No pending Research + Auto Learn request exists for '{term}'.");
            // The check uses the ReferenceApproved flag, not the phase. Staging again on a
            // guide_ready request therefore works and replaces the earlier candidate.
            if (!request.ReferenceApproved)
                throw new InvalidOperationException($"The spoken reference for '{term}' must be approved by the user before a guide candidate can be staged.");
            request.Phase = "guide_ready";
            request.GuideCandidateTakeId = takeId;
            request.GuideCandidateSpeakAs = (speakAs ?? "").Trim();
            // A rate of zero or below becomes 1.0, and the result is clamped to 0.75 to 1.5. For
            // example, 2.0 gives 1.5, 0.5 gives 0.75 and -1 gives 1.0.
            request.GuideCandidateSpeechRate = Math.Clamp(speechRate <= 0 ? 1.0 : speechRate, 0.75, 1.5);
            request.GuideCandidateProblemPart = (problemPart ?? "").Trim();
            request.GuideCandidateStressHint = (stressHint ?? "").Trim();
            request.UpdatedUtc = DateTime.UtcNow;
            request.Message = "Pronunciation guide candidate ready — listen and approve it in Pronunciation Review before it is saved.";
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    /// <summary>
    /// Finds the request by id in any status, so an already finished request can be given a new
    /// terminal status. The message is always replaced, with "" when none is given.
    /// </summary>
    public static ChatGptPronunciationResearchRequest Complete(string id, string status, string? message = null)
    {
        id = (id ?? "").Trim();
        // The status is validated before the lock is taken, so a bad status throws without
        // touching the file.
        status = NormalizeTerminalStatus(status);
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var request = manifest.Requests.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                          ?? throw new KeyNotFoundException($"Pronunciation research request '{id}' was not found.");
            request.Status = status;
            request.UpdatedUtc = DateTime.UtcNow;
            request.Message = (message ?? "").Trim();
            SaveUnlocked(manifest);
            return request.Clone();
        });
    }

    /// <summary>
    /// Closes every matching pending request and returns how many changed. A null project closes
    /// matches across all projects. A blank term returns 0 before the status is checked, so it
    /// never throws even for an invalid status.
    /// </summary>
    public static int CompletePendingForTerm(string term, string status, string? message = null, string? projectFile = null)
    {
        term = (term ?? "").Trim();
        if (term.Length == 0) return 0;
        status = NormalizeTerminalStatus(status);
        return WithMutex(() =>
        {
            var manifest = LoadUnlocked();
            var normalized = string.IsNullOrWhiteSpace(projectFile) ? null : Path.GetFullPath(projectFile);
            var pending = manifest.Requests.Where(x => string.Equals(x.Status, "pending", StringComparison.OrdinalIgnoreCase) &&
                                                      string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase) &&
                                                      (normalized == null || string.Equals(x.ProjectFile, normalized, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var request in pending)
            {
                request.Status = status;
                request.UpdatedUtc = DateTime.UtcNow;
                request.Message = (message ?? "").Trim();
            }
            // The file is written only when something changed, so a call with no matches leaves
            // the manifest untouched.
            if (pending.Count > 0) SaveUnlocked(manifest);
            return pending.Count;
        });
    }

    static string NormalizeTerminalStatus(string status)
    {
        // Trimming and lowercasing mean " Cancelled" is stored as "cancelled". Any other word,
        // including "pending", is rejected, so this path cannot reopen a request.
        var value = (status ?? "").Trim().ToLowerInvariant();
        if (value is not ("completed" or "failed" or "cancelled"))
            throw new InvalidOperationException("status must be completed, failed, or cancelled.");
        return value;
    }

    /// <summary>
    /// Creates and disposes a fresh mutex handle per call and waits at most five seconds, throwing
    /// TimeoutException after that. An abandoned mutex, left by a process that exited while holding
    /// it, counts as acquired. Errors from ReleaseMutex are swallowed so they do not replace the
    /// action's result or exception.
    /// </summary>
    static T WithMutex<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, MutexName);
        var owns = false;
        try
        {
            try { owns = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns) throw new TimeoutException("Timed out waiting for the pronunciation research queue.");
            return action();
        }
        finally
        {
            if (owns) try { mutex.ReleaseMutex(); } catch { }
        }
    }

    static ChatGptPronunciationResearchManifest LoadUnlocked()
    {
        try
        {
            // A missing file yields an empty manifest, so the first Queue call creates it through
            // SaveUnlocked. Other errors, such as unreadable JSON, reach the caller.
            if (!File.Exists(ManifestPath)) return new();
            var manifest = JsonSerializer.Deserialize<ChatGptPronunciationResearchManifest>(File.ReadAllText(ManifestPath), FcJson.Options) ?? new();
            // A null Requests array in the JSON becomes an empty list, so callers can add to and
            // enumerate it without checks.
            manifest.Requests ??= [];
            return manifest;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return new(); }
    }

    static void SaveUnlocked(ChatGptPronunciationResearchManifest manifest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ManifestPath)!);
        // The process id in the temp name keeps two processes from writing the same temp file. The
        // overwrite move then swaps the finished file in, so the manifest is never written in
        // place.
        var tmp = ManifestPath + "." + Environment.ProcessId + ".tmp";
        // The indented options are a copy, which leaves the shared FcJson.Options unchanged.
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
        File.Move(tmp, ManifestPath, true);
    }

    static void TrimUnlocked(ChatGptPronunciationResearchManifest manifest)
    {
        // Only requests that are not pending are removed, oldest UpdatedUtc first, until the count
        // is back to 300 or no such requests remain. For example, 305 requests with 10 finished
        // lose the 5 oldest finished ones. With only 2 finished, both go and 303 remain.
        if (manifest.Requests.Count <= 300) return;
        foreach (var stale in manifest.Requests
                     .Where(x => !string.Equals(x.Status, "pending", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(x => x.UpdatedUtc)
                     .Take(manifest.Requests.Count - 300)
                     .ToArray())
            manifest.Requests.Remove(stale);
    }
}
