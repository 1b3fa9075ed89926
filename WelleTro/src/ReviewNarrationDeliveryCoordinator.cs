/*
 * Manages review-session requests to compare narration deliveries for a selected stretch of
 * narration. Create and GenerateMore persist a queued request and call Start, which runs RunAsync
 * on a background task tracked in Active under the session token and request id. RunAsync
 * synthesizes several planned variants, while GenerateManualAsync synthesizes one caller-specified
 * variant inline. Both take the one-slot GenerationGate first, so syntheses run one at a time in
 * the process, and both reuse the lazily built Chatterbox and Qwen runtimes. Status, message and
 * candidates are written onto the request and persisted as work proceeds; Decide then approves,
 * rejects or deletes candidates, and Stop cancels a running job.
 */
using System.Collections.Concurrent;

namespace WelleTro;

static class ReviewNarrationDeliveryCoordinator
{
    /// <summary>
    /// Maps "token:requestId" to the cancellation source of that request's running background job.
    /// The entry blocks a second concurrent run of the same request, and Start's finally removes
    /// and disposes it. Keys are compared ignoring case.
    /// </summary>
    static readonly ConcurrentDictionary<string, CancellationTokenSource> Active = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One slot, initial and maximum, so every synthesis path here waits for the one before it to
    /// finish.
    /// </summary>
    static readonly SemaphoreSlim GenerationGate = new(1, 1);
    /// <summary>
    /// Built on first use and then shared by every NarrationAutomationService this class creates,
    /// instead of creating a runtime per request.
    /// </summary>
    static readonly Lazy<ChatterboxRuntimeService> SharedChatterbox = new(() => new ChatterboxRuntimeService(McpBridgeRuntime.Log));
    static readonly Lazy<QwenRuntimeService> SharedQwen = new(() => new QwenRuntimeService(McpBridgeRuntime.Log));

    public static ReviewNarrationDeliveryRequestDocument Create(
        ReviewSessionDocument doc,
        string selectionText,
        double startSeconds,
        double endSeconds,
        string previousText,
        string nextText,
        bool nearEnd,
        string? feedback = null)
    {
        // Directives are stripped and the text may be widened to a complete chunk range, so the
        // stored text can differ from what the caller passed. A selection made only of directives
        // comes back empty and is rejected on the next line.
        selectionText = ResolveReusableSelection(doc.ProjectFile, selectionText);
        if (string.IsNullOrWhiteSpace(selectionText)) throw new ArgumentException("Select narration text first.");
        var request = new ReviewNarrationDeliveryRequestDocument
        {
            SelectionText = selectionText.Trim(),
            StartSeconds = Math.Max(0, startSeconds),
            EndSeconds = Math.Max(startSeconds, endSeconds),
            PreviousText = (previousText ?? "").Trim(),
            NextText = (nextText ?? "").Trim(),
            NearEnd = nearEnd,
            Feedback = (feedback ?? "").Trim(),
            Status = "queued",
            Message = "Context-aware delivery comparison queued."
        };
        // RunAsync reloads the session by token and finds the request by id, so the request is
        // added and persisted before the job is started.
        doc.NarrationDeliveryRequests.Add(request);
        ReviewSessionService.PersistByToken(doc);
        // Start's result is ignored; the caller gets the request in its queued state either way.
        Start(doc.Token, request.RequestId);
        return request;
    }

    public static bool Start(string token, string requestId, string? feedback = null)
    {
        var key = token + ":" + requestId;
        // This check is only a shortcut. TryAdd below settles the race when two callers pass it
        // together, and the loser disposes its unused source.
        if (Active.ContainsKey(key)) return false;
        var cts = new CancellationTokenSource();
        if (!Active.TryAdd(key, cts))
        {
            cts.Dispose();
            return false;
        }
        // Fire-and-forget: Start returns true once the job is scheduled, and every outcome is
        // handled inside the task.
        _ = Task.Run(async () =>
        {
            try { await RunAsync(token, requestId, feedback, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The session is reloaded here because RunAsync's copy is local to it. If the
                // session or request is gone, the error only reaches the log.
                var doc = ReviewSessionService.LoadByToken(token);
                var request = doc?.NarrationDeliveryRequests.FirstOrDefault(x => x.RequestId == requestId);
                if (doc != null && request != null)
                {
                    request.Status = "failed";
                    request.Message = ex.Message;
                    request.UpdatedUtc = DateTime.UtcNow;
                    ReviewSessionService.PersistByToken(doc);
                }
                McpBridgeRuntime.Log("Narration delivery comparison failed: " + ex);
            }
            finally
            {
                // Freeing the key lets GenerateMore start the same request again once this run
                // ends.
                if (Active.TryRemove(key, out var removed)) removed.Dispose();
            }
        });
        return true;
    }

    /// <summary>
    /// Raising Round makes RunAsync ask the planner for a new round, and its candidates are
    /// appended to the existing ones. The request is marked queued and persisted before Start,
    /// which returns false when the request is unknown here or a run for it is still active.
    /// </summary>
    public static bool GenerateMore(ReviewSessionDocument doc, string requestId, string feedback)
    {
        var request = doc.NarrationDeliveryRequests.FirstOrDefault(x => x.RequestId == requestId);
        if (request == null) return false;
        request.Round++;
        request.Feedback = (feedback ?? "").Trim();
        request.Status = "queued";
        request.Message = "Generating another set of delivery variations…";
        request.UpdatedUtc = DateTime.UtcNow;
        ReviewSessionService.PersistByToken(doc);
        return Start(doc.Token, requestId, request.Feedback);
    }

    public static bool Stop(string token, string requestId)
    {
        // Only signals cancellation; the running task removes and disposes the source itself.
        // Returns false when no run is active for the key or Cancel throws.
        return Active.TryGetValue(token + ":" + requestId, out var cts) && Cancel(cts);
    }

    public static bool Decide(ReviewSessionDocument doc, string requestId, string takeId, string action)
    {
        var request = doc.NarrationDeliveryRequests.FirstOrDefault(x => x.RequestId == requestId);
        var candidate = request?.Candidates.FirstOrDefault(x => x.TakeId == takeId);
        if (request == null || candidate == null) return false;
        // Actions are matched after trimming and lowercasing, so " Approve " works. An unknown
        // action returns false before anything is persisted.
        action = (action ?? "").Trim().ToLowerInvariant();
        var workspace = new Workspace(doc.ProjectFile);

        // Approval is exclusive within this request: the chosen candidate becomes "approved" and
        // any other approved sibling is cleared to empty, while rejected siblings stay rejected.
        if (action is "approve" or "use")
        {
            NarrationTakeService.SetApproved(workspace, takeId, true);
            foreach (var sibling in request.Candidates)
            {
                if (string.Equals(sibling.TakeId, takeId, StringComparison.OrdinalIgnoreCase)) sibling.Decision = "approved";
                else if (string.Equals(sibling.Decision, "approved", StringComparison.OrdinalIgnoreCase)) sibling.Decision = "";
            }
            request.Status = "approved";
            request.Message = "Approved take will be reused exactly in the narration.";
        }
        else if (action == "reject")
        {
            // Only the candidate's decision changes; the take is kept and the request status is
            // left as it was.
            candidate.Decision = "rejected";
            request.Message = "Take rejected. It remains available until you delete it.";
        }
        else if (action == "delete")
        {
            // Removes the take from the workspace and the candidate from the list; the request
            // status is not changed.
            NarrationTakeService.Delete(workspace, takeId);
            request.Candidates.Remove(candidate);
            request.Message = "Take deleted.";
        }
        else return false;

        request.UpdatedUtc = DateTime.UtcNow;
        ReviewSessionService.PersistByToken(doc);
        return true;
    }

    /// <summary>
    /// Awaited by the caller rather than run in the background, and never entered in Active, so
    /// Stop cannot cancel it; only ct can.
    /// </summary>
    public static async Task<ReviewNarrationDeliveryRequestDocument> GenerateManualAsync(
        ReviewSessionDocument doc,
        string selectionText,
        double startSeconds,
        double endSeconds,
        string tone,
        int intensity,
        string direction,
        string emphasis,
        CancellationToken ct)
    {
        selectionText = ResolveReusableSelection(doc.ProjectFile, selectionText);
        if (string.IsNullOrWhiteSpace(selectionText)) throw new ArgumentException("Select narration text first.");
        // Stricter than Create, which silently clamps: an empty or reversed range is rejected here
        // before any request is stored.
        if (endSeconds <= startSeconds) throw new ArgumentException("The selected narration range is invalid.");

        var request = new ReviewNarrationDeliveryRequestDocument
        {
            SelectionText = selectionText.Trim(),
            StartSeconds = Math.Max(0, startSeconds),
            EndSeconds = Math.Max(startSeconds, endSeconds),
            Status = "generating",
            Message = "Generating the requested narration locally…"
        };
        doc.NarrationDeliveryRequests.Add(request);
        ReviewSessionService.PersistByToken(doc);

        var workspace = new Workspace(doc.ProjectFile);
        var settings = NarrationProviderSettings.Load();
        // Any provider setting other than "qwen", ignoring case, falls back to Chatterbox, and a
        // blank model name gets that provider's default.
        var provider = string.Equals(settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? "qwen" : "chatterbox";
        var model = provider == "qwen"
            ? (string.IsNullOrWhiteSpace(settings.QwenModel) ? "qwen3-tts-0.6b-base" : settings.QwenModel)
            : (string.IsNullOrWhiteSpace(settings.ChatterboxModel) ? "turbo" : settings.ChatterboxModel);
        var requestedTone = string.IsNullOrWhiteSpace(tone) ? "Neutral" : tone.Trim();
        var requestedDirection = (direction ?? "").Trim();
        var requestedEmphasis = (emphasis ?? "").Trim();
        // For example 150 becomes 100 and -5 becomes 0.
        var requestedIntensity = Math.Clamp(intensity, 0, 100);
        // Neutral/level 40/no brief/no emphasis matches the ordinary narration
        // path. Reuse its approved exact-chunk take when the selection is exact,
        // so no synthesis is needed. Any other delivery always synthesizes.
        if (string.Equals(NarrationTextProcessor.NormalizePerformancePreset(requestedTone), "neutral", StringComparison.OrdinalIgnoreCase)
            && requestedIntensity == 40
            && requestedDirection.Length == 0
            && requestedEmphasis.Length == 0)
        {
            // Reuse needs more than a text match: the approved take must come from the current
            // provider and model and its subtitle file must still exist. Otherwise control falls
            // through to synthesis.
            var exact = NarrationTakeService.ApprovedExactSelection(workspace, request.SelectionText);
            if (exact != null
                && string.Equals(exact.Provider, provider, StringComparison.OrdinalIgnoreCase)
                && string.Equals(exact.GenerationModel, model, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(exact.SubtitleFile)
                && File.Exists(NarrationTakeService.ResolvePath(workspace, exact.SubtitleFile)))
            {
                // The reused candidate keeps the take's own creation time rather than now.
                request.Candidates.Add(new ReviewNarrationDeliveryCandidateDocument
                {
                    TakeId = exact.Id,
                    Label = "Existing approved take",
                    Provider = provider,
                    Model = model,
                    Tone = requestedTone,
                    Intensity = requestedIntensity,
                    Direction = requestedDirection,
                    Emphasis = requestedEmphasis,
                    CreatedUtc = exact.CreatedUtc
                });
                request.Status = "ready";
                request.Message = "Existing approved narration take reused instantly — no synthesis needed.";
                request.UpdatedUtc = DateTime.UtcNow;
                ReviewSessionService.PersistByToken(doc);
                return request;
            }
        }

        var variant = new NarrationDeliveryVariant(
            provider,
            model,
            requestedTone,
            requestedIntensity,
            requestedDirection,
            requestedEmphasis,
            "Manual review delivery");
        // Manual generation shares this gate with background comparison runs, so at most one
        // synthesis runs at a time across the process. A manual request waits behind a queued
        // comparison, and cancelling ct while waiting throws before the gate is taken, which marks
        // the request failed; Release runs only after a successful wait.
        var acquired = false;
        try
        {
            await GenerationGate.WaitAsync(ct).ConfigureAwait(false);
            acquired = true;
            var service = new NarrationAutomationService(
                workspace,
                new ToolLocator(null),
                McpBridgeRuntime.Log,
                SharedChatterbox.Value,
                SharedQwen.Value);
            var result = await service.GenerateSelectionVariantAsync(request.SelectionText, variant, ct).ConfigureAwait(false);
            // An empty take id counts as a failure and is handled by the catch below like any
            // other exception.
            if (string.IsNullOrWhiteSpace(result.TakeId))
                throw new InvalidOperationException("Narration generation did not produce a reusable take.");

            request.Candidates.Add(new ReviewNarrationDeliveryCandidateDocument
            {
                TakeId = result.TakeId,
                Label = variant.Label,
                Provider = variant.Provider,
                Model = variant.Model,
                Tone = variant.Tone,
                Intensity = variant.Intensity,
                Direction = variant.Direction,
                Emphasis = variant.Emphasis,
                CreatedUtc = DateTime.UtcNow
            });
            request.Status = "ready";
            request.Message = "Requested narration take ready immediately. Listen here and choose Use this if you want to keep it.";
            request.UpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(doc);
            return request;
        }
        catch
        {
            // Also runs for cancellation during synthesis, not just during the wait, so a
            // cancelled manual request ends "failed" and the exception is rethrown to the caller.
            request.Status = "failed";
            request.Message = "Manual narration generation failed.";
            request.UpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(doc);
            throw;
        }
        finally
        {
            if (acquired) GenerationGate.Release();
        }
    }

    /// <summary>
    /// The wait comes before the session is loaded, so a request behind another synthesis keeps its
    /// "queued" status until the slot frees. Cancellation during the wait throws before the try, so
    /// Release is skipped, matching the slot never being taken.
    /// </summary>
    private static async Task RunAsync(string token, string requestId, string? feedback, CancellationToken ct)
    {
        await GenerationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Loaded fresh rather than taken from the caller, because time may have passed while
            // waiting on the gate.
            var doc = ReviewSessionService.LoadByToken(token)
                ?? throw new InvalidOperationException("Review session expired.");
            var request = doc.NarrationDeliveryRequests.FirstOrDefault(x => x.RequestId == requestId)
                ?? throw new KeyNotFoundException("Narration delivery request was not found.");
            request.Status = "generating";
            request.Message = "Choosing deliveries from the surrounding narration context…";
            request.UpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(doc);

            // Round is passed so each GenerateMore round can plan different variants from the same
            // context.
            var variants = NarrationDeliveryPlanner.Recommend(
                    request.SelectionText,
                    request.PreviousText,
                    request.NextText,
                    request.NearEnd,
                    request.Round)
                .ToList();
            // Feedback given to Start wins; when it is null, as when Create starts the job, the
            // feedback stored on the request is used.
            ApplyFeedback(variants, feedback ?? request.Feedback);

            var workspace = new Workspace(doc.ProjectFile);
            var service = new NarrationAutomationService(
                workspace,
                new ToolLocator(null),
                McpBridgeRuntime.Log,
                SharedChatterbox.Value,
                SharedQwen.Value);
            var failures = new List<string>();
            for (int i = 0; i < variants.Count; i++)
            {
                // Checked between variants so a Stop takes effect before the next synthesis;
                // candidates already added and persisted stay on the request.
                ct.ThrowIfCancellationRequested();
                var variant = variants[i];
                // For example the second of three variants shows "Generating 2/3: " followed by
                // its label, tone and intensity.
                request.Message = $"Generating {i + 1}/{variants.Count}: {variant.Label} • {variant.Tone} {variant.Intensity}%";
                request.UpdatedUtc = DateTime.UtcNow;
                ReviewSessionService.PersistByToken(doc);
                try
                {
                    var result = await service.GenerateSelectionVariantAsync(request.SelectionText, variant, ct).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(result.TakeId))
                    {
                        failures.Add(variant.Label + ": no reusable take was produced");
                        continue;
                    }
                    request.Candidates.Add(new ReviewNarrationDeliveryCandidateDocument
                    {
                        TakeId = result.TakeId,
                        Label = variant.Label,
                        Provider = variant.Provider,
                        Model = variant.Model,
                        Tone = variant.Tone,
                        Intensity = variant.Intensity,
                        Direction = variant.Direction,
                        Emphasis = variant.Emphasis,
                        CreatedUtc = DateTime.UtcNow
                    });
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so a stop ends the whole run instead of counting as a failure of
                    // one variant; Start swallows it.
                    throw;
                }
                catch (Exception ex)
                {
                    // Other errors are recorded and the loop moves on, so one bad variant does not
                    // lose the rest.
                    failures.Add(variant.Label + ": " + ex.Message);
                    McpBridgeRuntime.Log($"WARNING: Compare Delivery variant failed ({variant.Label}): {ex}");
                }
                request.UpdatedUtc = DateTime.UtcNow;
                ReviewSessionService.PersistByToken(doc);
            }
            // The count covers every candidate on the request, including earlier rounds, so a
            // later round whose variants all fail still ends "ready" if older takes remain.
            if (request.Candidates.Count == 0)
                throw new InvalidOperationException("No delivery comparison take could be generated." + (failures.Count == 0 ? "" : " " + string.Join(" | ", failures)));
            request.Status = "ready";
            request.Message = failures.Count == 0
                ? $"{request.Candidates.Count} new delivery takes ready. Listen on this page, use one, reject/delete it, or generate more."
                : $"{request.Candidates.Count} delivery take{(request.Candidates.Count == 1 ? "" : "s")} ready; {failures.Count} variant{(failures.Count == 1 ? "" : "s")} could not be generated. Successful takes are still available.";
            request.UpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(doc);
        }
        finally
        {
            GenerationGate.Release();
        }
    }

    /// <summary>
    /// Rewrites each variant by substring matching on the feedback. Every check runs in order, so
    /// the last matching tone wins and opposite intensity phrases cancel out. Examples: "too flat"
    /// on 70 gives min(80, 85) = 80; "too much" on 20 gives max(10, 5) = 10; both together on 50
    /// give 35 and then 50 again.
    /// </summary>
    static void ApplyFeedback(List<NarrationDeliveryVariant> variants, string? feedback)
    {
        feedback = (feedback ?? "").Trim();
        if (feedback.Length == 0) return;
        for (int i = 0; i < variants.Count; i++)
        {
            var v = variants[i];
            int intensity = v.Intensity;
            if (feedback.Contains("too much", StringComparison.OrdinalIgnoreCase) ||
                feedback.Contains("too excited", StringComparison.OrdinalIgnoreCase) ||
                feedback.Contains("overact", StringComparison.OrdinalIgnoreCase) ||
                feedback.Contains("less dramatic", StringComparison.OrdinalIgnoreCase))
                intensity = Math.Max(10, intensity - 15);
            if (feedback.Contains("too flat", StringComparison.OrdinalIgnoreCase) ||
                feedback.Contains("more energy", StringComparison.OrdinalIgnoreCase) ||
                feedback.Contains("more dramatic", StringComparison.OrdinalIgnoreCase))
                intensity = Math.Min(80, intensity + 15);
            string tone = v.Tone;
            if (feedback.Contains("more matter", StringComparison.OrdinalIgnoreCase) ||
                feedback.Contains("more restrained", StringComparison.OrdinalIgnoreCase)) tone = "Matter-of-fact";
            if (feedback.Contains("more conversational", StringComparison.OrdinalIgnoreCase)) tone = "Conversational";
            if (feedback.Contains("closing", StringComparison.OrdinalIgnoreCase) ||
                feedback.Contains("sound like the end", StringComparison.OrdinalIgnoreCase)) tone = "Closing";
            // The feedback text is appended to Direction even when no keyword matched, so the
            // synthesis still receives it.
            variants[i] = v with { Tone = tone, Intensity = intensity, Direction = v.Direction + " User feedback: " + feedback };
        }
    }

    /// <summary>
    /// Returns the directive-free selection unchanged when it already matches a chunk in some
    /// chapter; otherwise returns the first chapter's non-empty expansion to whole chunks. It falls
    /// back to the stripped selection when there is no script or no chapter yields a match.
    /// </summary>
    static string ResolveReusableSelection(string projectFile, string? selection)
    {
        selection = NarrationTextProcessor.RemovePerformanceDirectives(selection).Trim();
        if (selection.Length == 0) return "";
        // Any error while loading or parsing the script is swallowed, so the stripped selection is
        // used rather than the request failing.
        try
        {
            var script = NarrationScriptService.Load(new Workspace(projectFile));
            if (!script.Exists || string.IsNullOrWhiteSpace(script.Text)) return selection;
            foreach (var chapter in NarrationChapterService.Parse(script.Text))
            {
                var prose = NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text);
                if (NarrationTakeService.MatchSelectionToChunk(prose, selection) != null) return selection;
                var expanded = NarrationTakeService.ExpandSelectionToCompleteChunkRange(prose, selection);
                if (!string.IsNullOrWhiteSpace(expanded)) return expanded.Trim();
            }
        }
        catch { }
        return selection;
    }

    static bool Cancel(CancellationTokenSource cts)
    {
        // Cancel can throw, for example ObjectDisposedException when Start's finally disposed the
        // source after Stop looked it up, which is reported as false.
        try { cts.Cancel(); return true; } catch { return false; }
    }
}
