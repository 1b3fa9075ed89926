/*
 * Runs and tracks background searches for replacement footage on a review marker, keyed by session
 * token plus marker id. Start and StartFromSource validate the session and marker, reset the
 * marker's search fields, persist them, claim a slot in Active with a CancellationTokenSource, and
 * hand the work to RunAsync or RunFromSourceAsync on the thread pool. Stop cancels through that
 * source, and the task's finally block removes and disposes it. RunAsync tries stages in a fixed
 * order and reloads the session after each probe so it edits the latest stored marker.
 * Cancellation ends in MarkStopped and other exceptions in MarkFailed, while Begin keeps a
 * separate owner registry.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Static and stateless apart from the two process-wide dictionaries, so every caller in the
/// process shares the same running-search and ownership maps.
/// </summary>
internal static class ReviewCandidateSearchCoordinator
{
    /// <summary>
    /// One entry per running background search. Keys are compared case-insensitively, so "T1|M1"
    /// and "t1|m1" are the same search. An entry is added only after validation succeeds, and only
    /// the launching task's finally block removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> Active = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Begins a fresh search that discards the marker's current candidates. Returns false when a
    /// search for the same key is already running, and throws before any change when the session or
    /// marker is missing. maxResults is clamped to 1..12, so 20 becomes 12 and 0 becomes 1.
    /// </summary>
    public static bool Start(string token, string markerId, int maxResults = 6)
    {
        maxResults = Math.Clamp(maxResults, 1, 12);
        string key = Key(token, markerId);
        // A cheap early exit that avoids loading the session. It is not the real guard: two
        // callers can both pass it, and TryAdd below decides which one wins.
        if (Active.ContainsKey(key))
            return false;

        // These throws reach the caller directly because they happen before the task is launched,
        // so MarkFailed never sees them and the marker is left unchanged.
        var session = ReviewSessionService.LoadByToken(token) ?? throw new InvalidOperationException("Review Session is missing or expired.");
        var marker = session.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");

        // The source is created before TryAdd so that the stored value and the token given to the
        // task are the same object.
        var cts = new CancellationTokenSource();
        // When another caller registered the key first, this unused source is disposed and the
        // loaded session copy is dropped without being persisted.
        if (!Active.TryAdd(key, cts))
        {
            cts.Dispose();
            return false;
        }

        // Clearing candidates and the approval makes this a full restart. The ETA assumes about 4
        // seconds per wanted result, so 6 results gives 24 seconds.
        marker.Candidates.Clear();
        marker.ApprovedCandidateId = "";
        marker.SearchState = "searching";
        marker.SearchTargetCount = maxResults;
        marker.SearchReadyCount = 0;
        marker.SearchEtaSeconds = maxResults * 4.0;
        marker.SearchMessage = $"Searching for up to {maxResults} alternatives…";
        marker.SearchStartedUtc = DateTime.UtcNow;
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        marker.Status = "candidates_searching";
        // Persisted before the task starts, because RunAsync reloads the session by token and must
        // see the "searching" state it builds on.
        ReviewSessionService.PersistByToken(session);

        // Fire-and-forget: the Task is discarded, so every outcome has to be recorded on the
        // marker by the catch blocks rather than observed by the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                await RunAsync(token, markerId, maxResults, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                MarkStopped(token, markerId);
            }
            catch (Exception ex)
            {
                MarkFailed(token, markerId, ex);
            }
            finally
            {
                // Nothing else in this class removes from Active, and TryAdd cannot replace a
                // present key. The value removed here is therefore this task's own source, and
                // disposing it frees the slot for the next Start.
                if (Active.TryRemove(key, out var current))
                    current.Dispose();
            }
        });
        // True only means the search was launched. Whether any candidate is found is reported
        // later through the marker fields.
        return true;
    }

    /// <summary>
    /// Adds candidates from a reviewer-supplied URL on top of the existing list instead of
    /// replacing it. The URL is checked before anything else and must be absolute http or https
    /// after trimming, so null, "", relative paths and other schemes throw ArgumentException.
    /// </summary>
    public static bool StartFromSource(string token, string markerId, string sourceUrl, int maxResults = 6)
    {
        sourceUrl = (sourceUrl ?? "").Trim();
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var sourceUri) || (sourceUri.Scheme != Uri.UriSchemeHttp && sourceUri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("sourceUrl must be an absolute http/https video or playlist URL.");

        maxResults = Math.Clamp(maxResults, 1, 12);
        string key = Key(token, markerId);
        if (Active.ContainsKey(key))
            return false;

        var session = ReviewSessionService.LoadByToken(token) ?? throw new InvalidOperationException("Review Session is missing or expired.");
        var marker = session.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        // Markers already resolved, approved or applied are refused here. Start does not make this
        // check.
        if (string.Equals(marker.Status, "resolved", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(marker.Status, "approved", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(marker.Status, "applied", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This Review marker is already resolved/applied.");

        var cts = new CancellationTokenSource();
        if (!Active.TryAdd(key, cts))
        {
            cts.Dispose();
            return false;
        }

        // Targets count the candidates already present. With 3 existing and maxResults 6, the
        // target is 9 and the ready count starts at 3.
        int existingCount = marker.Candidates.Count;
        marker.ApprovedCandidateId = "";
        marker.SearchState = "searching";
        marker.SearchTargetCount = existingCount + maxResults;
        marker.SearchReadyCount = existingCount;
        // At least 10 seconds, otherwise 6 seconds per result: maxResults 1 gives 10 seconds and
        // maxResults 6 gives 36 seconds.
        marker.SearchEtaSeconds = Math.Max(10.0, maxResults * 6.0);
        marker.SearchMessage = "Loading your supplied video / playlist…";
        marker.SearchStartedUtc = DateTime.UtcNow;
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        marker.Status = "candidates_searching";
        ReviewSessionService.PersistByToken(session);

        _ = Task.Run(async () =>
        {
            try
            {
                await RunFromSourceAsync(token, markerId, sourceUrl, maxResults, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                MarkStopped(token, markerId);
            }
            catch (Exception ex)
            {
                MarkFailed(token, markerId, ex);
            }
            finally
            {
                if (Active.TryRemove(key, out var current))
                    current.Dispose();
            }
        });
        return true;
    }

    /// <summary>
    /// Only requests cancellation. The key stays in Active until the task's finally block runs, so
    /// IsActive can still report true and Start can still return false for a short time afterwards.
    /// </summary>
    public static bool Stop(string token, string markerId)
    {
        if (!Active.TryGetValue(Key(token, markerId), out var cts))
            return false;
        // Exceptions from Cancel are swallowed. For example, the finishing task may already have
        // disposed the source between the lookup and this call.
        try { cts.Cancel(); }
        catch { }
        return true;
    }

    /// <summary>
    /// Reflects only background searches in Active, not ownerships taken through Begin.
    /// </summary>
    public static bool IsActive(string token, string markerId)
        => Active.ContainsKey(Key(token, markerId));

    /// <summary>
    /// Holds at most one SearchOwnership per key and uses the same key format and comparer as
    /// Active.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SearchOwnership> Owners = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes over the marker for a caller-driven search: any background search is stopped, and the
    /// returned ownership stays current until a later Begin for the same marker replaces it.
    /// </summary>
    public static SearchOwnership Begin(string token, string markerId)
    {
        // Stop only signals cancellation, so a background search may still be winding down when
        // Begin returns.
        Stop(token, markerId);
        var ownership = new SearchOwnership(Key(token, markerId));
        // The indexer overwrites any previous owner. That makes the older instance's IsCurrent
        // false while leaving its Dispose harmless.
        Owners[ownership.Key] = ownership;
        return ownership;
    }

    /// <summary>
    /// Holds just the key. Whether it is current is decided entirely by the shared Owners map.
    /// </summary>
    internal sealed class SearchOwnership(string key) : IDisposable
    {
        public string Key { get; } = key;
        /// <summary>
        /// Reference equality is used so that a newer ownership for the same key does not make this
        /// one count as current.
        /// </summary>
        public bool IsCurrent => Owners.TryGetValue(Key, out var current) && ReferenceEquals(current, this);
        /// <summary>
        /// The KeyValuePair overload of TryRemove removes the entry only while it still maps to
        /// this instance. Disposing a superseded ownership therefore leaves the newer owner in
        /// place.
        /// </summary>
        public void Dispose() => Owners.TryRemove(new KeyValuePair<string, SearchOwnership>(Key, this));
    }

    /// <summary>
    /// Runs the search stages in order: an exact same-source shift, segments named in the note,
    /// verified actions already on the timeline, then either the research-grade path or Scene
    /// Analysis local candidates with online fallback. Most stages return as soon as they prepare
    /// at least one candidate. Throws raised here for a non-render-ready project, a missing segment
    /// or a Don't change segment end up in MarkFailed.
    /// </summary>
    private static async Task RunAsync(string token, string markerId, int maxResults, CancellationToken ct)
    {
        // The session is reloaded here rather than passed in. Each ProbePanelCandidatesForProjectAsync call
        // persists on its own, so later stages reload again before editing the marker.
        var session = ReviewSessionService.LoadByToken(token) ?? throw new InvalidOperationException("Review Session is missing or expired.");
        var marker = session.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        // The project is loaded from disk on every run, so the search works on the currently saved
        // timeline.
        var ws = new Workspace(session.ProjectFile);
        var document = ProjectDocument.Load(ws.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject == null)
            throw new InvalidOperationException("Automatic Review alternatives require a render-ready project.");

        var project = document.RenderProject;
        var item = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, marker.SegmentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Timeline segment '{marker.SegmentId}' was not found.");
        if (item.DoNotChange)
            throw new InvalidOperationException($"Segment '{item.Id}' is marked Don't change. Unmark it before searching alternatives.");

        // Builds a derived timeline item whose visual contract reflects the reviewer note, and all
        // later stages search against it.
        var searchItem = BuildSearchItem(project, item, marker);
        // The URL is looked up before the contract is narrowed. Both use the same source family,
        // so they agree on which sources count as "the same".
        var sameSourceDirective = ParseSameSourceDirective(marker.Note);
        string? sameSourceUrl = sameSourceDirective.ConstrainToSameSource
            ? CurrentSourceFamilyUrl(project, marker.CurrentSourceId) : null;
        if (sameSourceDirective.ConstrainToSameSource)
            ConstrainToCurrentSourceFamily(project, searchItem, marker.CurrentSourceId);
        // Runs only when the note gave a numeric shift and the marker has a current source. For
        // example, a source start of 40, a shift of -5 and a 3 second required width give a window
        // starting at 35 that is probed at its centre, 36.5. A start of 2 with a -5 shift is
        // floored to 0.
        if (sameSourceDirective.ShiftSeconds is { } shiftSeconds && !string.IsNullOrWhiteSpace(marker.CurrentSourceId))
        {
            double sourceStart = Math.Max(0.0, marker.CurrentSourceStartSeconds + shiftSeconds);
            // Without an explicit required duration, the width comes from the replacement length
            // times speed: 4 seconds at speed 1.5 gives 6 seconds, with a floor of 0.001.
            double exactWidth = Math.Max(0.001,
                marker.RequiredSourceDurationSeconds > 0
                    ? marker.RequiredSourceDurationSeconds
                    : marker.ReplacementDurationSeconds * Math.Max(0.01, marker.PlaybackSpeed));
            marker.SearchMessage =
                $"Using the same source exactly {Math.Abs(shiftSeconds):0.###}s " +
                $"{(shiftSeconds < 0 ? "earlier" : "later")}…";
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);
            int exactShiftCount = await ReviewSessionService.ProbePanelCandidatesForProjectAsync(
                ws,
                markerId,
                new[]
                {
                    new ReviewCandidateInput
                    {
                        SourceId = marker.CurrentSourceId!,
                        SourceTimeSeconds = sourceStart + exactWidth / 2.0,
                        Label = "Same source " + (shiftSeconds < 0 ? "earlier" : "later"),
                        Note = $"Exact reviewer instruction: same current source, {Math.Abs(shiftSeconds):0.###}s {(shiftSeconds < 0 ? "earlier" : "later")}."
                    }
                },
                clipDuration: 0,
                panelIndexOverride: 0,
                project,
                ct,
                visualContractOverride: searchItem.VisualContract,
                filterByVisualIntent: true,
                append: false,
                allowEmpty: true).ConfigureAwait(false);
            // Any prepared shift ends the search. append false means this exact clip
            // replaces the marker's candidate list.
            if (exactShiftCount > 0)
                return;

            // ProbePanelCandidatesForProjectAsync persisted its own copy, so this stale session must be
            // reloaded before writing the status message.
            session = ReviewSessionService.LoadByToken(token)
                ?? throw new InvalidOperationException("Review Session expired after the same-source shift.");
            // First throws if the marker vanished from the reloaded session. That exception
            // reaches MarkFailed.
            marker = session.Markers.First(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
            marker.SearchMessage =
                "The exact shifted range could not be prepared • searching this same source only…";
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);
        }
        // Computed after any same-source narrowing. The decision depends only on the contract's
        // role, its evidence flag and the words in its text, so narrowing does not change it.
        bool researchGradeSearch = RequiresResearchGradeSearch(marker, searchItem);

        // The exact segment named in a frame note is authoritative current project
        // evidence. Check it before local-index discovery or online research. Do not
        // broaden to the wider video automatically: it may contain the thing being
        // avoided, and online fallback may find a different property-named source.
        var referencedTimelineItems = FindReferencedTimelineItems(project, marker.Note?.Trim() ?? "");
        // Referenced segments are ids of other timeline items written in the note. With none, only
        // the status message changes before the known-action stage.
        if (referencedTimelineItems.Count > 0)
        {
            marker.SearchMessage = "Checking the referenced segment footage first…";
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);
            // At most maxResults probe points, spread across the referenced segments in the order
            // they appear on the timeline.
            var referencedInputs = BuildReferencedCandidateInputs(
                referencedTimelineItems, marker, maxResults);
            if (referencedInputs.Count > 0)
            {
                // Appends, so nothing already on the marker is lost. This stage ends the search
                // only if at least one referenced point passes.
                int referencedPrepared = await ReviewSessionService.ProbePanelCandidatesForProjectAsync(
                    ws,
                    markerId,
                    referencedInputs,
                    clipDuration: 0,
                    panelIndexOverride: 0,
                    project,
                    ct,
                    visualContractOverride: searchItem.VisualContract,
                    filterByVisualIntent: true,
                    append: true,
                    allowEmpty: true).ConfigureAwait(false);
                if (referencedPrepared > 0)
                    return;
            }

            // Reached when no input could be built or none passed, so the marker is reloaded
            // before the message is rewritten.
            session = ReviewSessionService.LoadByToken(token)
                ?? throw new InvalidOperationException("Review Session expired after checking referenced footage.");
            marker = session.Markers.First(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
            marker.SearchMessage = "Referenced segment did not contain a passing exact clip • checking known timeline actions…";
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);
        }
        else
        {
            marker.SearchMessage = "Checking known timeline actions before broader search…";
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);
        }

        // Research-grade searches take at most 2 known actions so that room is left for stricter
        // evidence: maxResults 6 gives 2 and maxResults 1 gives 1.
        int knownActionLimit = researchGradeSearch ? Math.Min(2, maxResults) : maxResults;
        var knownActionInputs = BuildKnownTimelineActionInputs(
            project, item, searchItem, knownActionLimit);
        if (knownActionInputs.Count > 0)
        {
            // Replaces the candidate list. A research-grade search continues even after a success,
            // and the count taken later includes these results.
            int knownPrepared = await ReviewSessionService.ProbePanelCandidatesForProjectAsync(
                ws,
                markerId,
                knownActionInputs,
                clipDuration: 0,
                panelIndexOverride: 0,
                project,
                ct,
                visualContractOverride: searchItem.VisualContract,
                filterByVisualIntent: true,
                append: false,
                allowEmpty: true).ConfigureAwait(false);
            if (knownPrepared > 0 && !researchGradeSearch)
                return;

            // Reloaded so that the research-grade or local stage below starts from the candidates
            // that the probe stored.
            session = ReviewSessionService.LoadByToken(token)
                ?? throw new InvalidOperationException("Review Session expired after checking known timeline actions.");
            marker = session.Markers.First(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        }

        // Accuracy mode: source metadata and transcript words are not clip truth. For
        // fire/freeze/bomb/kick/knife/change actions, use strict local review first,
        // then verify online candidates independently before presenting them.
        if (researchGradeSearch)
        {
            // The ETA is cleared because the length of the online phase cannot be estimated here.
            marker.SearchMessage = "Research-grade action search • checking strict local evidence, then project/online sources…";
            marker.SearchEtaSeconds = null;
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);

            IReadOnlyList<EditorialCandidate> localActionCandidates;
            try
            {
                // Asks for at least 6 candidates even when maxResults is smaller, because the
                // local-media filter below can drop some of them.
                localActionCandidates = new EditorialCandidateDiscoveryService(
                    ws, McpBridgeRuntime.Log).FindCandidates(
                    project,
                    ws.LoadState(),
                    searchItem,
                    EditorialCandidateSearchMode.Alternatives,
                    Math.Max(6, maxResults));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                McpBridgeRuntime.Log($"Research-grade local discovery unavailable for {markerId}: {ex.Message}. Continuing online.");
                localActionCandidates = Array.Empty<EditorialCandidate>();
            }
            // FindCandidates is synchronous and receives no token, so this is the first point
            // after it where a Stop can take effect.
            ct.ThrowIfCancellationRequested();

            var researchState = ws.LoadState();
            int currentResearchCount = marker.Candidates.Count;
            // Caps strict local results so the total reaches at most 2 and never exceeds
            // maxResults. With 0 existing and maxResults 6 there are 2 slots, with 1 existing 1
            // slot, with 2 or more none, and with maxResults 1 and none existing 1 slot.
            int strictLocalSlots = Math.Max(0, Math.Min(2 - currentResearchCount, maxResults - currentResearchCount));
            if (strictLocalSlots > 0)
            {
                // Filtering happens before Take, so only candidates whose media is on disk use up
                // a slot. Fallback labels are numbered after filtering.
                var strictInputs = localActionCandidates
                    .Where(candidate => HasLocalProductionMedia(ws, project, researchState, candidate.SourceId))
                    .Take(strictLocalSlots)
                    .Select((candidate, index) => new ReviewCandidateInput
                    {
                        SourceId = candidate.SourceId,
                        SourceTimeSeconds = candidate.SourceTimeSeconds,
                        Label = string.IsNullOrWhiteSpace(candidate.SourceLabel) ? $"Strict local option {index + 1}" : candidate.SourceLabel,
                        Note = $"Strict local scene match {candidate.Score:0.#} • {candidate.RankReason}"
                    })
                    .ToList();
                if (strictInputs.Count > 0)
                {
                    // The returned count is ignored, because the reload below reads the real total
                    // from the marker.
                    await ReviewSessionService.ProbePanelCandidatesForProjectAsync(
                        ws,
                        markerId,
                        strictInputs,
                        clipDuration: 0,
                        panelIndexOverride: 0,
                        project,
                        ct,
                        visualContractOverride: searchItem.VisualContract,
                        filterByVisualIntent: true,
                        append: true,
                        allowEmpty: true).ConfigureAwait(false);
                }
            }

            // remainingSlots is whatever maxResults still lacks after all earlier stages. For
            // example, 6 wanted with 2 proven leaves 4.
            session = ReviewSessionService.LoadByToken(token)
                ?? throw new InvalidOperationException("Review Session expired before project-aware online discovery.");
            marker = session.Markers.First(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
            int preparedResearchCount = marker.Candidates.Count;
            int remainingSlots = Math.Max(0, maxResults - preparedResearchCount);
            if (remainingSlots > 0)
            {
                marker.SearchMessage = $"Research-grade action search • {preparedResearchCount}/{maxResults} proven • checking registered and online sources…";
                marker.SearchEtaSeconds = null;
                marker.SearchUpdatedUtc = DateTime.UtcNow;
                ReviewSessionService.PersistByToken(session);

                // Asks for max(8, 3 × remaining) ranked project URLs, so 4 remaining gives 12 and
                // 1 remaining gives 8. BuildProjectSourceUrls also caps the list at 20.
                var projectSources = BuildProjectSourceUrls(
                    project, item, searchItem, Math.Max(8, remainingSlots * 3));
                // When some candidates are already proven, the online search may continue from an
                // exact source range. Project URLs are preferred only when the reviewer did not
                // restrict the search to the same source.
                await new ReviewOnlineCandidateSearchService(
                    ws, new ToolLocator(), McpBridgeRuntime.Log).SearchAndPrepareAsync(
                    token,
                    markerId,
                    project,
                    searchItem,
                    remainingSlots,
                    ct,
                    sameSourceUrl: sameSourceUrl,
                    allowExactSourceRangeContinuation: preparedResearchCount > 0,
                    preferredSourceUrls: sameSourceDirective.ConstrainToSameSource ? null : projectSources).ConfigureAwait(false);
            }
            // The research-grade path always ends here and never reaches the Scene Analysis stage
            // below.
            return;
        }

        marker.SearchMessage = "Searching Scene Analysis for relevant moments…";
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        ReviewSessionService.PersistByToken(session);

        IReadOnlyList<EditorialCandidate> localCandidates;
        try
        {
            // Unlike the research path, this asks for exactly maxResults local candidates.
            localCandidates = new EditorialCandidateDiscoveryService(ws, McpBridgeRuntime.Log).FindCandidates(
                project,
                ws.LoadState(),
                searchItem,
                EditorialCandidateSearchMode.Alternatives,
                maxResults);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            McpBridgeRuntime.Log($"Local Review candidate discovery unavailable for {markerId}: {ex.Message}. Continuing with online discovery.");
            localCandidates = Array.Empty<EditorialCandidate>();
        }
        ct.ThrowIfCancellationRequested();

        var state = ws.LoadState();
        // Only candidates whose source media exists locally can be prepared. When none remain, the
        // search moves to online discovery.
        var localPreparableCandidates = localCandidates
            .Where(candidate => HasLocalProductionMedia(ws, project, state, candidate.SourceId))
            .ToList();
        if (localPreparableCandidates.Count == 0)
        {
            session = ReviewSessionService.LoadByToken(token)
                ?? throw new InvalidOperationException("Review Session expired before online discovery.");
            marker = session.Markers.First(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
            // The message separates two cases: no local match at all, and matches whose media is
            // not on disk.
            marker.SearchMessage = localCandidates.Count == 0
                ? "No convincing local match • searching online sources…"
                : "Scene Analysis matches are scout-only • checking strict online evidence…";
            marker.SearchEtaSeconds = null;
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);
            // A same-source request with no browsable URL cannot be met online, so it fails with
            // an explanation. MarkFailed shows that explanation to the reviewer.
            if (sameSourceDirective.ConstrainToSameSource && string.IsNullOrWhiteSpace(sameSourceUrl))
                throw new InvalidOperationException("The reviewer requested the same source only, but that source has no browsable URL and no local candidate passed.");
            await new ReviewOnlineCandidateSearchService(
                ws, new ToolLocator(), McpBridgeRuntime.Log).SearchAndPrepareAsync(
                token, markerId, project, searchItem, maxResults, ct, sameSourceUrl).ConfigureAwait(false);
            return;
        }
        localCandidates = localPreparableCandidates;

        session = ReviewSessionService.LoadByToken(token)
            ?? throw new InvalidOperationException("Review Session expired while alternatives were being prepared.");
        marker = session.Markers.First(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        // The target count is reset to the number of local candidates actually found, with an ETA
        // of 4 seconds each: 3 candidates gives 12 seconds.
        marker.SearchTargetCount = localCandidates.Count;
        marker.SearchMessage = $"{localCandidates.Count} candidate moment{(localCandidates.Count == 1 ? "" : "s")} found • preparing previews…";
        marker.SearchEtaSeconds = Math.Max(2, localCandidates.Count * 4.0);
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        ReviewSessionService.PersistByToken(session);

        // A fallback label is used when the source has no label, numbered from 1 in ranking order.
        var inputs = localCandidates.Select((candidate, index) => new ReviewCandidateInput
        {
            SourceId = candidate.SourceId,
            SourceTimeSeconds = candidate.SourceTimeSeconds,
            Label = string.IsNullOrWhiteSpace(candidate.SourceLabel) ? $"Alternative {index + 1}" : candidate.SourceLabel,
            Note = $"Scene match {candidate.Score:0.#} • {candidate.RankReason}"
        }).ToList();

        int prepared = await ReviewSessionService.ProbePanelCandidatesForProjectAsync(
            ws,
            markerId,
            inputs,
            clipDuration: 0,
            panelIndexOverride: 0,
            project,
            ct,
            visualContractOverride: searchItem.VisualContract,
            filterByVisualIntent: true,
            append: true,
            allowEmpty: true).ConfigureAwait(false);

        // Only when every local candidate failed the note and visual filters does the search go
        // online, again for the full maxResults.
        if (prepared == 0)
        {
            session = ReviewSessionService.LoadByToken(token)
                ?? throw new InvalidOperationException("Review Session expired before strict online fallback.");
            marker = session.Markers.First(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
            marker.SearchMessage = "Local candidates failed the note/visual constraints • searching online sources…";
            marker.SearchEtaSeconds = null;
            marker.SearchUpdatedUtc = DateTime.UtcNow;
            ReviewSessionService.PersistByToken(session);
            if (sameSourceDirective.ConstrainToSameSource && string.IsNullOrWhiteSpace(sameSourceUrl))
                throw new InvalidOperationException("The reviewer requested the same source only, but that source has no browsable URL and no local candidate passed.");

            await new ReviewOnlineCandidateSearchService(
                ws, new ToolLocator(), McpBridgeRuntime.Log).SearchAndPrepareAsync(
                token, markerId, project, searchItem, maxResults, ct, sameSourceUrl).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The source-constrained search uses the same validation and search item as RunAsync but skips
    /// note directives and every local stage. The supplied URL goes straight to the online service.
    /// </summary>
    private static async Task RunFromSourceAsync(string token, string markerId, string sourceUrl, int maxResults, CancellationToken ct)
    {
        var session = ReviewSessionService.LoadByToken(token) ?? throw new InvalidOperationException("Review Session is missing or expired.");
        var marker = session.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Review marker '{markerId}' was not found.");
        var ws = new Workspace(session.ProjectFile);
        var document = ProjectDocument.Load(ws.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject == null)
            throw new InvalidOperationException("Source-constrained Review alternatives require a render-ready project.");

        var project = document.RenderProject;
        var item = project.Timeline.FirstOrDefault(x => string.Equals(x.Id, marker.SegmentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Timeline segment '{marker.SegmentId}' was not found.");
        if (item.DoNotChange)
            throw new InvalidOperationException($"Segment '{item.Id}' is marked Don't change. Unmark it before searching alternatives.");

        var searchItem = BuildSearchItem(project, item, marker);
        await new ReviewOnlineCandidateSearchService(ws, new ToolLocator(), McpBridgeRuntime.Log)
            .SearchAndPrepareAsync(token, markerId, project, searchItem, maxResults, ct, sourceUrl, true).ConfigureAwait(false);
    }

    /// <summary>
    /// ShiftSeconds is signed, with negative meaning earlier in the source. It is null when no
    /// usable amount was found, even if the same-source constraint applies.
    /// </summary>
    private readonly record struct SameSourceDirective(
        bool ConstrainToSameSource,
        double? ShiftSeconds);

    /// <summary>
    /// Turns a reviewer note into a same-source constraint and an optional shift. "use the same
    /// source 3s earlier" gives (true, -3), "current video, 2.5 seconds after" gives (true, 2.5),
    /// "same source please" gives (true, null), and "another clip 5s later" gives (false, null)
    /// because the note has no same-source phrase.
    /// </summary>
    private static SameSourceDirective ParseSameSourceDirective(string? note)
    {
        // Collapsing whitespace lets multi-word phrases match across line breaks and repeated
        // spaces.
        string text = Regex.Replace(note ?? "", @"\s+", " ").Trim();
        if (text.Length == 0)
            return new(false, null);

        // Keep this intentionally narrow. "Show a larger battle", "find another
        // clip", and search/property terms such as fire/knife remain ordinary
        // query text rather than locking the current source.
        const string sameSourceTerm =
            @"\b(?:same|current)\s+(?:source|video)\b|" +
            @"\bsource\s+(?:you(?:'re| are)?\s+)?(?:are\s+)?using\b";
        if (!Regex.IsMatch(text, sameSourceTerm,
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            return new(false, null);

        // Looks for an amount, an optional unit word or one or two quote marks, and then a
        // direction, so `4" later` and "4 sec before" both match. The regex has no minus sign, so
        // the amount is never negative.
        var shift = Regex.Match(text,
            @"(?<amount>\d+(?:\.\d+)?)\s*" +
            @"(?:(?:s|sec|secs|second|seconds)\b|['""]{1,2})?" +
            @"\s*(?<direction>earlier|later|before|after)\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        // Parsing uses the invariant culture, so "2.5" means two and a half whatever the machine
        // locale.
        if (!shift.Success ||
            !double.TryParse(shift.Groups["amount"].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double amount))
            return new(true, null);

        string direction = shift.Groups["direction"].Value;
        // "earlier" and "before" give a negative shift, and "later" and "after" give a positive
        // one.
        double signed = direction.Equals("earlier", StringComparison.OrdinalIgnoreCase) ||
                        direction.Equals("before", StringComparison.OrdinalIgnoreCase)
            ? -Math.Abs(amount)
            : Math.Abs(amount);
        return new(true, signed);
    }

    /// <summary>
    /// Collects the current source id, the original it resolves to, and every project source
    /// resolving to that same original. Blank input gives an empty list. When resolution throws for
    /// the current id, the current id itself is treated as the original. A source that fails to
    /// resolve is kept only if it is the current source.
    /// </summary>
    private static List<string> CurrentSourceFamilyIds(FcProject project, string? currentSourceId)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(currentSourceId))
            return ids.ToList();
        ids.Add(currentSourceId);

        string original;
        try
        {
            original = SourceTimeService.ResolveOriginalPoint(
                project, currentSourceId, 0).OriginalSourceId;
        }
        catch
        {
            original = currentSourceId;
        }
        if (!string.IsNullOrWhiteSpace(original))
            ids.Add(original);

        foreach (var source in project.Sources)
        {
            try
            {
                if (string.Equals(SourceTimeService.ResolveOriginalPoint(
                        project, source.Id, 0).OriginalSourceId,
                    original, StringComparison.OrdinalIgnoreCase))
                {
                    ids.Add(source.Id);
                }
            }
            catch
            {
                if (string.Equals(source.Id, currentSourceId, StringComparison.OrdinalIgnoreCase))
                    ids.Add(source.Id);
            }
        }
        return ids.ToList();
    }

    /// <summary>
    /// Overwrites both the allowed and preferred lists with separate copies of the family ids. An
    /// empty family leaves the contract as it was. When BuildSearchItem returned the timeline item
    /// itself, this writes into that item's contract in the loaded project.
    /// </summary>
    private static void ConstrainToCurrentSourceFamily(
        FcProject project,
        FcTimelineItem searchItem,
        string? currentSourceId)
    {
        var familyIds = CurrentSourceFamilyIds(project, currentSourceId);
        if (familyIds.Count == 0)
            return;
        searchItem.VisualContract ??= new FcVisualContract();
        searchItem.VisualContract.AllowedSourceIds = familyIds.ToList();
        searchItem.VisualContract.PreferredSourceIds = familyIds.ToList();
    }

    /// <summary>
    /// Returns the trimmed URL of the first family member, in set enumeration order, that has one,
    /// or null when none has a URL.
    /// </summary>
    private static string? CurrentSourceFamilyUrl(FcProject project, string? currentSourceId)
    {
        foreach (var id in CurrentSourceFamilyIds(project, currentSourceId))
        {
            var source = project.Sources.FirstOrDefault(
                x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(source?.Url))
                return source.Url.Trim();
        }
        return null;
    }

    /// <summary>
    /// Checks the workspace state first, resolving its recorded local file against the workspace.
    /// Otherwise it asks SourceLocalMediaResolver and confirms the file exists. Blank ids and ids
    /// unknown to the project give false.
    /// </summary>
    private static bool HasLocalProductionMedia(Workspace ws, FcProject project, FcProjectState state, string sourceId)
    {
        if (string.IsNullOrWhiteSpace(sourceId))
            return false;
        if (state.Sources.TryGetValue(sourceId, out var sourceState) &&
            !string.IsNullOrWhiteSpace(sourceState.LocalFile) &&
            File.Exists(ws.Resolve(sourceState.LocalFile)))
            return true;
        var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, sourceId, StringComparison.OrdinalIgnoreCase));
        if (source == null)
            return false;
        string local = SourceLocalMediaResolver.FindExistingMedia(ws, source);
        return !string.IsNullOrWhiteSpace(local) && File.Exists(local);
    }

    /// <summary>
    /// Builds a search item from the marker. PanelIndex is 1-based, so 2 selects Panels[1], and an
    /// index out of range falls back to the item's own contract.
    /// </summary>
    private static FcTimelineItem BuildSearchItem(FcProject project, FcTimelineItem item, ReviewMarkerDocument marker)
    {
        FcPanelSource? panel = null;
        if (marker.PanelIndex.HasValue && item.PanelLayout != null)
        {
            int index = marker.PanelIndex.Value - 1;
            if (index >= 0 && index < item.PanelLayout.Panels.Count)
                panel = item.PanelLayout.Panels[index];
        }
        var existingContract = panel?.VisualContract ?? item.VisualContract;
        // The original item is returned unchanged when it is not video, has no source, has no
        // contract of its own, or the marker is whole-segment with an empty note. The contract
        // check looks at the item even when a panel contract exists.
        if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(item.SourceId)
            || item.VisualContract == null
            || (!marker.PanelIndex.HasValue && string.IsNullOrWhiteSpace(marker.Note)))
        {
            return item;
        }

        string note = marker.Note?.Trim() ?? "";
        var referencedTimelineItems = FindReferencedTimelineItems(project, note);
        var positiveInstruction = ExtractPositiveReviewInstruction(note);
        bool preservePositiveInstruction = !string.IsNullOrWhiteSpace(positiveInstruction);
        string existingAction = !string.IsNullOrWhiteSpace(existingContract?.RequiredAction)
            ? existingContract.RequiredAction
            : !string.IsNullOrWhiteSpace(marker.PanelLabel) ? marker.PanelLabel : item.Name;
        // Panel markers keep the existing action, falling back to the panel label and then the
        // item name. Whole-segment markers prefer a positive instruction from the note, then the
        // existing action, then the note, then the item name.
        string requiredAction = marker.PanelIndex.HasValue
            ? existingAction
            : preservePositiveInstruction
                ? positiveInstruction
                : !string.IsNullOrWhiteSpace(existingContract?.RequiredAction)
                    ? existingContract!.RequiredAction!
                    : !string.IsNullOrWhiteSpace(note) ? note : item.Name;
        var mustShow = existingContract?.MustShow?.ToList() ?? new List<string>();
        // For whole-segment markers with a positive instruction, MustShow becomes just that
        // instruction. The check below then finds it already present and adds nothing.
        if (!marker.PanelIndex.HasValue && preservePositiveInstruction)
            mustShow = new List<string> { requiredAction };
        // An empty note falls back to the required action so that the reject merge and the review
        // question still have text to work with.
        if (string.IsNullOrWhiteSpace(note))
            note = requiredAction;
        // The extra line is added mainly for panel markers whose existing MustShow does not
        // already mention the instruction.
        if (preservePositiveInstruction && !mustShow.Any(x => x.Contains(positiveInstruction, StringComparison.OrdinalIgnoreCase)))
            mustShow.Add("Reviewer specifically wants: " + positiveInstruction);

        // Whole-segment contracts drop the actor and object target so they do not constrain the
        // new footage, while panel contracts keep them. Preferred sources gain the lineage of any
        // segment named in the note. Rejects come from negated topics in the note.
        var visualContract = new FcVisualContract
        {
            VisualRole = VisualRolePolicy.Get(existingContract),
            NarrationText = !marker.PanelIndex.HasValue
                ? !string.IsNullOrWhiteSpace(existingContract?.NarrationText)
                    ? existingContract!.NarrationText!
                    : requiredAction
                : preservePositiveInstruction
                ? positiveInstruction
                : !string.IsNullOrWhiteSpace(existingContract?.NarrationText)
                    ? existingContract!.NarrationText!
                    : requiredAction,
            Actor = marker.PanelIndex.HasValue ? existingContract?.Actor : null,
            RequiredAction = marker.PanelIndex.HasValue ? existingContract?.RequiredAction ?? requiredAction : requiredAction,
            ObjectTarget = marker.PanelIndex.HasValue ? existingContract?.ObjectTarget : null,
            RequiredContext = marker.PanelIndex.HasValue ? existingContract?.RequiredContext : existingContract?.RequiredContext ?? item.Name,
            MustShow = mustShow,
            Reject = MergeReviewRejects(existingContract?.Reject, note),
            AllowedSourceIds = existingContract?.AllowedSourceIds?.ToList() ?? new List<string>(),
            PreferredSourceIds = (existingContract?.PreferredSourceIds ?? new List<string>())
                .Concat(ExpandReferencedSourceIds(project, referencedTimelineItems))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            ForbiddenSourceIds = existingContract?.ForbiddenSourceIds?.ToList() ?? new List<string>(),
            LayoutHint = "single",
            SemanticReviewRequired = true,
            ReviewQuestion = string.IsNullOrWhiteSpace(note)
                ? $"Does this footage clearly show {requiredAction}?"
                : "Does this footage satisfy the reviewer instruction: " + note,
            HardEvidenceRequired = existingContract?.HardEvidenceRequired ?? false,
            GeneratedFrom = "review-web"
        };

        // The id gains "_panel_N" or "_review", so "s12" with panel 2 becomes "s12_panel_2".
        // Duration has a floor of 0.5 seconds and speed defaults to 1. Alternatives are
        // deduplicated by source plus start to three decimals, keeping the first, so existing
        // alternatives win over references at the same point.
        return new FcTimelineItem
        {
            Id = item.Id + (marker.PanelIndex.HasValue ? "_panel_" + marker.PanelIndex.Value : "_review"),
            Name = requiredAction,
            Type = "video",
            TimelineStart = item.TimelineStart,
            Duration = Math.Max(0.5, marker.ReplacementDurationSeconds),
            SourceId = marker.CurrentSourceId,
            SourceStart = marker.CurrentSourceStartSeconds,
            Speed = marker.PlaybackSpeed > 0 ? marker.PlaybackSpeed : 1.0,
            SourceAlternatives = item.SourceAlternatives
                .Concat(referencedTimelineItems.Where(x => !string.IsNullOrWhiteSpace(x.SourceId)).Select(x => new FcSourceAlternative
                {
                    Rank = 1,
                    SourceId = x.SourceId,
                    SourceStart = x.SourceStart,
                    Duration = x.Duration * Math.Max(0.01, x.Speed),
                    Speed = x.Speed,
                    Label = "Reference " + x.Id,
                    Reason = "Reviewer referenced segment " + x.Id + " as containing the desired footage."
                }))
                .GroupBy(x => $"{x.SourceId}|{x.SourceStart:0.###}", StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList(),
            EditorialCandidateHistory = item.EditorialCandidateHistory.ToList(),
            VisualContract = visualContract,
            Notes = note
        };
    }

    /// <summary>
    /// True when the contract is an evidence role or demands hard evidence. Otherwise it is true
    /// when any of the ten listed action words appears among the intent tokens. Because
    /// IntentTokens maps inflections, a note saying "flames" or "frozen" also counts as "fire" or
    /// "freeze".
    /// </summary>
    private static bool RequiresResearchGradeSearch(
        ReviewMarkerDocument marker,
        FcTimelineItem item)
    {
        var contract = item.VisualContract;
        if (VisualRolePolicy.IsEvidence(contract) || contract?.HardEvidenceRequired == true)
            return true;

        string intent = string.Join(" ",
            marker.Note, marker.PanelLabel, item.Name,
            contract?.RequiredAction, contract?.RequiredContext,
            contract?.NarrationText,
            string.Join(" ", contract?.MustShow ?? new List<string>()));
        var anchors = IntentTokens(intent);
        string[] exactActions =
        {
            "fire", "freeze", "bomb", "kick", "knife", "change",
            "rod", "tool", "switch", "lever"
        };
        return exactActions.Any(anchors.Contains);
    }

    /// <summary>
    /// Ranks project source URLs by relevance. Each source earns 20 for having no derived-from or
    /// original link, 6 for sharing the target's original source, and 10 per query token found in
    /// its title, notes or credit. A root source with the same origin and 2 shared tokens scores
    /// 46.
    /// </summary>
    private static IReadOnlyList<string> BuildProjectSourceUrls(
        FcProject project,
        FcTimelineItem targetItem,
        FcTimelineItem searchItem,
        int maxResults)
    {
        string queryText = string.Join(" ",
            searchItem.Name,
            searchItem.VisualContract?.Actor,
            searchItem.VisualContract?.RequiredAction,
            searchItem.VisualContract?.ObjectTarget,
            searchItem.VisualContract?.RequiredContext,
            searchItem.VisualContract?.NarrationText,
            string.Join(" ", searchItem.VisualContract?.MustShow ?? new List<string>()));
        var queryTokens = IntentTokens(queryText);

        return project.Sources
            .Where(x => !string.IsNullOrWhiteSpace(x.Url))
            .Select(x =>
            {
                var sourceTokens = IntentTokens(string.Join(" ",
                    x.Title, x.Notes, x.Credit));
                int overlap = queryTokens.Count(sourceTokens.Contains);
                int original = string.IsNullOrWhiteSpace(x.DerivedFromSourceId) &&
                               string.IsNullOrWhiteSpace(x.OriginalSourceId) ? 20 : 0;
                int sameSource = 0;
                try
                {
                    if (!string.IsNullOrWhiteSpace(targetItem.SourceId))
                    {
                        var targetOrigin = SourceTimeService.ResolveOriginalPoint(
                            project, targetItem.SourceId, 0);
                        var sourceOrigin = SourceTimeService.ResolveOriginalPoint(
                            project, x.Id, 0);
                        if (string.Equals(targetOrigin.OriginalSourceId,
                            sourceOrigin.OriginalSourceId,
                            StringComparison.OrdinalIgnoreCase))
                            sameSource = 6;
                    }
                }
                catch { }
                return (Source: x, Score: original + sameSource + overlap * 10);
            })
            .GroupBy(x => x.Source.Url.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Source.Title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Clamp(maxResults, 1, 20))
            .Select(x => x.Source.Url.Trim())
            .ToList();
    }

    /// <summary>
    /// Reuses timeline items whose verified action lock lies inside their own clip range as
    /// ready-made candidates. The target item, unverified locks, blank sources and sources outside
    /// AllowedSourceIds are skipped.
    /// </summary>
    private static List<ReviewCandidateInput> BuildKnownTimelineActionInputs(
        FcProject project,
        FcTimelineItem targetItem,
        FcTimelineItem searchItem,
        int maxResults)
    {
        var anchors = IntentTokens(string.Join(" ",
            searchItem.Name,
            searchItem.VisualContract?.Actor,
            searchItem.VisualContract?.RequiredAction,
            searchItem.VisualContract?.ObjectTarget,
            searchItem.VisualContract?.NarrationText,
            string.Join(" ", searchItem.VisualContract?.MustShow ?? new List<string>())));
        // With no meaningful words to match, nothing can score, so an empty list is returned.
        if (anchors.Count == 0)
            return new List<ReviewCandidateInput>();

        var matches = new List<(int Score, FcTimelineItem Source, FcActionLock Action, string SourceId, double SourceTime)>();
        foreach (var source in project.Timeline)
        {
            if (string.Equals(source.Id, targetItem.Id, StringComparison.OrdinalIgnoreCase)) continue;
            var action = source.ActionLock;
            if (action?.Verified != true) continue;
            // The lock's local source id takes priority over the item's own source.
            string sourceId = string.IsNullOrWhiteSpace(action.LocalSourceId) ? source.SourceId : action.LocalSourceId;
            if (string.IsNullOrWhiteSpace(sourceId)) continue;
            var allowed = searchItem.VisualContract?.AllowedSourceIds ?? new List<string>();
            if (allowed.Count > 0 && !allowed.Contains(sourceId, StringComparer.OrdinalIgnoreCase)) continue;

            SourceTimeService.SourceRange range;
            try { range = SourceTimeService.ResolveTimelineRange(project, source); }
            catch { continue; }
            if (!string.IsNullOrWhiteSpace(action.OriginalSourceId) &&
                !string.Equals(action.OriginalSourceId, range.OriginalSourceId,
                    StringComparison.OrdinalIgnoreCase)) continue;
            // The action frame is in original-source time and must lie inside the item's original
            // range, with a 0.001 second tolerance, before it is converted to local source time.
            if (action.OriginalActionFrame < range.OriginalStart - 0.001 ||
                action.OriginalActionFrame > range.OriginalEnd + 0.001) continue;
            if (!SourceTimeService.TryOriginalToLocal(project, sourceId,
                    range.OriginalSourceId, action.OriginalActionFrame, out double localSourceTime))
                continue;

            string actionText = string.Join(" ", source.Name, action.Action, source.VisualContract?.RequiredAction);
            var actionTokens = IntentTokens(actionText);
            string[] exactActions =
            {
                "fire", "freeze", "bomb", "kick", "knife", "change"
            };
            // When the request names any of the six exact actions, the candidate's own action text
            // must contain at least one of them. This stops, for example, a verified kick from
            // answering a fire request.
            var requiredExactActions = exactActions.Where(anchors.Contains).ToList();
            if (requiredExactActions.Count > 0 &&
                !requiredExactActions.Any(actionTokens.Contains))
                continue;

            string evidence = string.Join(" ", source.Id, source.Name, source.Notes,
                action.Actor, action.Action, action.Description, action.ObjectTarget,
                source.VisualContract?.Actor,
                source.VisualContract?.RequiredAction,
                source.VisualContract?.ObjectTarget,
                source.VisualContract?.RequiredContext,
                source.VisualContract?.NarrationText,
                string.Join(" ", source.VisualContract?.MustShow ?? new List<string>()));
            var evidenceTokens = IntentTokens(evidence);
            int overlap = anchors.Count(token => evidenceTokens.Contains(token));
            if (overlap == 0) continue;

            // The base score is 10 per shared token plus 15, and 35 is needed to keep a match, so
            // 2 shared tokens pass and 1 fails. A shared exact action adds 30, so 1 shared "kick"
            // scores 55. An actor whose words all appear in the request adds 20.
            int score = overlap * 10 + 15;
            string[] boostedActions =
            {
                "fire", "freeze", "bomb", "kick", "knife", "change"
            };
            foreach (var word in boostedActions)
                if (anchors.Contains(word) && actionTokens.Contains(word)) score += 30;
            if (!string.IsNullOrWhiteSpace(action.Actor))
            {
                var actorTokens = IntentTokens(action.Actor);
                if (actorTokens.Count > 0 && actorTokens.All(anchors.Contains)) score += 20;
            }

            if (score >= 35)
                matches.Add((score, source, action, sourceId, localSourceTime));
        }

        // Ordered by score, then by earlier timeline position, with 1..12 kept. A negative local
        // time is floored to 0.
        return matches
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Source.TimelineStart)
            .Take(Math.Clamp(maxResults, 1, 12))
            .Select(x => new ReviewCandidateInput
            {
                SourceId = x.SourceId,
                SourceTimeSeconds = Math.Max(0, x.SourceTime),
                Label = "Known verified action " + x.Source.Id,
                Note = "Project already has CURRENT verified action evidence in " + x.Source.Id + ": " + x.Action.Description
            })
            .ToList();
    }

    /// <summary>
    /// Lowercases the text, takes runs of a-z and 0-9 as words, folds the listed inflections onto a
    /// stem, and drops single characters and stop words. "Show me burning bombs!" gives {"fire",
    /// "bomb"}. Non-ASCII letters act as separators.
    /// </summary>
    private static HashSet<string> IntentTokens(string? text)
    {
        var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a","an","the","of","to","in","on","at","for","from","with","show","me","find","search","look",
            "give","source","sources","footage","clip","clips","video","videos","scene","scenes","where","other",
            "another","actual","actually","using","uses","use","used","does","do","can"
        };
        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Regex.Matches((text ?? "").ToLowerInvariant(), "[a-z0-9]+"))
        {
            string word = match.Value switch
            {
                "bombs" => "bomb",
                "rods" => "rod",
                "kicks" or "kicking" or "kicked" => "kick",
                "casts" or "casting" or "casted" => "cast",
                "flame" or "flames" or "burn" or "burns" or "burning" => "fire",
                "frozen" or "freezing" or "freezes" => "freeze",
                "knives" => "knife",
                "changes" or "changed" or "changing" => "change",
                _ => match.Value
            };
            if (word.Length >= 2 && !stop.Contains(word))
                words.Add(word);
        }
        return words;
    }

    /// <summary>
    /// Spreads up to maxResults probe points over the referenced segments. With a 3 second
    /// requirement and a segment of 4 seconds at speed 1.5 starting at 10, the span is 6 and the
    /// end is 16, giving points 11.5, 13 and 14.5.
    /// </summary>
    private static List<ReviewCandidateInput> BuildReferencedCandidateInputs(
        IReadOnlyList<FcTimelineItem> referencedSegments,
        ReviewMarkerDocument marker,
        int maxResults)
    {
        var inputs = new List<ReviewCandidateInput>();
        // Without an explicit source duration, the requirement is the replacement length times
        // speed, with a floor of 0.5 seconds.
        double requiredDuration = Math.Max(0.5,
            marker.RequiredSourceDurationSeconds > 0
                ? marker.RequiredSourceDurationSeconds
                : marker.ReplacementDurationSeconds * Math.Max(0.01, marker.PlaybackSpeed));

        foreach (var item in referencedSegments)
        {
            if (inputs.Count >= maxResults) break;
            if (string.IsNullOrWhiteSpace(item.SourceId)) continue;

            // Prefer the start of the existing clip, then its midpoint, then the final
            // replacement-length window.
            double sourceSpan = Math.Max(requiredDuration,
                item.Duration * Math.Max(0.01, item.Speed));
            double sourceStart = Math.Max(0, item.SourceStart);
            double sourceEnd = sourceStart + sourceSpan;
            // When the segment is no longer than the requirement, all three points fall on the
            // same value, and Distinct leaves a single probe.
            foreach (var time in new[] {
                sourceStart + requiredDuration / 2.0,
                sourceStart + sourceSpan / 2.0,
                Math.Max(sourceStart + requiredDuration / 2.0, sourceEnd - requiredDuration / 2.0)
            }.Distinct().OrderBy(x => x))
            {
                if (inputs.Count >= maxResults) break;
                inputs.Add(new ReviewCandidateInput
                {
                    SourceId = item.SourceId,
                    SourceTimeSeconds = Math.Max(0, time),
                    Label = "Referenced " + item.Id,
                    Note = "Directly from referenced segment " + item.Id + "; checked before any online search."
                });
            }
        }
        return inputs;
    }

    /// <summary>
    /// Finds timeline items whose id appears in the note as a whole token, ignoring case. Letters,
    /// digits and underscores count as part of a token, so "s3" matches in "see s3." but not in
    /// "s30". Regex.Escape makes ids with symbols match literally.
    /// </summary>
    private static List<FcTimelineItem> FindReferencedTimelineItems(FcProject project, string note)
    {
        if (string.IsNullOrWhiteSpace(note))
            return new List<FcTimelineItem>();

        // Do not treat an underscore-containing panel id as a boundary match for
        // its prefix.
        var referenced = new List<FcTimelineItem>();
        foreach (var item in project.Timeline)
        {
            if (string.IsNullOrWhiteSpace(item.Id)) continue;
            string pattern = @"(?<![A-Za-z0-9_])" + Regex.Escape(item.Id) + @"(?![A-Za-z0-9_])";
            if (Regex.IsMatch(note, pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                referenced.Add(item);
        }
        return referenced;
    }

    /// <summary>
    /// Walks the derived-from and original links breadth-first from each referenced segment's
    /// source. The result set stops repeats and cycles. Ids not found in the project are still
    /// included but not expanded.
    /// </summary>
    private static List<string> ExpandReferencedSourceIds(FcProject project, IEnumerable<FcTimelineItem> referencedSegments)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>(referencedSegments.Select(x => x.SourceId).Where(x => !string.IsNullOrWhiteSpace(x))!);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!result.Add(id)) continue;
            var source = project.Sources.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (source == null) continue;
            if (!string.IsNullOrWhiteSpace(source.DerivedFromSourceId)) queue.Enqueue(source.DerivedFromSourceId);
            if (!string.IsNullOrWhiteSpace(source.OriginalSourceId)) queue.Enqueue(source.OriginalSourceId);
        }
        return result.ToList();
    }

    /// <summary>
    /// Adds fixed reject labels for topics the note negates, keeping the existing rejects trimmed
    /// and non-blank. With no note, or no negative word anywhere in it, the existing list comes
    /// back unchanged.
    /// </summary>
    private static List<string> MergeReviewRejects(IEnumerable<string>? existing, string note)
    {
        var rejects = existing?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList() ?? new List<string>();
        if (string.IsNullOrWhiteSpace(note)) return rejects;

        string normalized = Regex.Replace(note.ToLowerInvariant(), @"[^a-z0-9]+", " ");
        // Rejections are added only when the note contains a negative word. Then only listed topics
        // that follow a negative word within the same clause are rejected.
        bool negative = Regex.IsMatch(normalized, @"\b(no|without|avoid|avoiding|dont want|do not want|not in)\b");
        if (!negative) return rejects;

        var negatedParts = new List<string>();
        // The note is split at punctuation and at "but". From each clause, the text from its first
        // negative word onward is kept. For "Show the city, but no battles" only "no battles" is
        // kept, so combat is rejected and the city is not.
        foreach (var clause in Regex.Split(note.ToLowerInvariant(), @"[.;,!?\r\n]+|\bbut\b"))
        {
            string part = Regex.Replace(clause, @"[^a-z0-9]+", " ");
            var neg = Regex.Match(part, @"\b(no|without|avoid|avoiding|dont want|do not want|not in)\b");
            if (neg.Success)
                negatedParts.Add(part.Substring(neg.Index));
        }
        string negated = string.Join(" ", negatedParts);

        // Topic words are matched as substrings, so "fighting" counts for "fight". A label is
        // skipped when any existing reject already contains it.
        void Add(string label, params string[] words)
        {
            if (!words.Any(w => negated.Contains(w, StringComparison.OrdinalIgnoreCase))) return;
            if (!rejects.Any(x => x.Contains(label, StringComparison.OrdinalIgnoreCase))) rejects.Add(label);
        }

        Add("battle or combat", "battle", "battles", "combat", "fight");
        Add("cutscene or dialogue", "cutscene", "cutscenes", "dialogue", "dialog");
        Add("town, city, or village traversal", "town", "towns", "city", "cities", "village", "villages");
        Add("world map", "world map", "overworld");
        Add("menu or inventory", "menu", "menus", "inventory");
        return rejects;
    }

    /// <summary>
    /// Pulls out what the reviewer positively wants, by priority: "just/only X", then
    /// "from/see/segment ID ... where X", then a leading imperative or "footage of X" clause, then
    /// a bomb-placing phrase. Otherwise it returns "". "Only the dragon. No town" gives "the
    /// dragon", and "From s12 where the hero kicks the door" gives "the hero kicks the door".
    /// </summary>
    private static string ExtractPositiveReviewInstruction(string note)
    {
        if (string.IsNullOrWhiteSpace(note)) return "";
        // Strict mode: "just X" / "only X" / a "from segment Y where X" clause is
        // the only allowed visual.
        var just = Regex.Match(
            note,
            @"\b(?:just|only)\s+(?<positive>[^.;]+)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        if (just.Success)
            return just.Groups["positive"].Value.Trim();
        // The segment id must be letters followed by digits, such as "s12". Matches stop at "." or
        // ";" but not at commas.
        var fromWhere = Regex.Match(
            note,
            @"\b(?:from|see|segment)\s+[A-Za-z]+\d+\b[^.;]*?\bwhere\s+(?<positive>[^.;]+)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        if (fromWhere.Success)
            return fromWhere.Groups["positive"].Value.Trim();
        // Also accept a bare leading "Find footage where X" / "Show X" clause
        // that is not negated.
        foreach (var fragment in Regex.Split(note, @"[.;\r\n]+"))
        {
            var clause = Regex.Replace(fragment, @"\s+", " ").Trim();
            if (clause.Length == 0) continue;
            // Negated clauses are skipped, so "No battles. Show the castle" moves on to the second
            // clause and gives "the castle".
            if (Regex.IsMatch(clause, @"^(?:no|without|avoid|avoiding|don't|dont|do not|not\b)",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                continue;
            // Optional politeness, "me", filler adjectives and a footage noun are consumed first.
            // "Please find me some footage of a bridge" gives "a bridge".
            var lead = Regex.Match(
                clause,
                @"^(?:please\s+)?(?:find|show|give|search\s+for|look\s+for|use)\s+(?:me\s+)?(?:(?:some|other|more|different|alternative|new)\s+)*(?:(?:footage|clips?|videos?|scenes?)\s+)?(?:of\s+|showing\s+|where\s+)?(?<positive>.+)$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (lead.Success)
            {
                string value = lead.Groups["positive"].Value.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            var showing = Regex.Match(
                clause,
                @"\b(?:footage|clips?|videos?|scenes?)\s+(?:of|showing)\s+(?<positive>.+)$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (showing.Success)
            {
                string value = showing.Groups["positive"].Value.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }
        // The last resort catches phrasing such as "placing a bomb" or "sets bombs" that none of
        // the clause patterns matched.
        var bomb = Regex.Match(note, @"\b(?:set|setting|place|placing|use|using)\w*\s+(?:a\s+)?bombs?\b",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return bomb.Success ? bomb.Value.Trim() : "";
    }

    /// <summary>
    /// Records a user stop on the stored marker. It returns silently when the session or marker is
    /// gone or the marker was approved meanwhile. Status becomes candidates_ready when anything was
    /// prepared, otherwise pending.
    /// </summary>
    private static void MarkStopped(string token, string markerId)
    {
        var session = ReviewSessionService.LoadByToken(token);
        if (session == null) return;
        var marker = session.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        if (marker == null || string.Equals(marker.Status, "approved", StringComparison.OrdinalIgnoreCase)) return;
        marker.SearchState = "stopped";
        marker.SearchReadyCount = marker.Candidates.Count;
        marker.SearchEtaSeconds = 0;
        marker.SearchMessage = $"Search stopped • {marker.Candidates.Count} alternative{(marker.Candidates.Count == 1 ? "" : "s")} ready";
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        marker.Status = marker.Candidates.Count > 0 ? "candidates_ready" : "pending";
        ReviewSessionService.PersistByToken(session);
    }

    /// <summary>
    /// Records a failure with the exception message, clears the ETA, and logs it. An approved or
    /// vanished marker is left untouched. Status becomes candidates_ready when some candidates
    /// exist, otherwise alternatives_requested.
    /// </summary>
    private static void MarkFailed(string token, string markerId, Exception ex)
    {
        var session = ReviewSessionService.LoadByToken(token);
        if (session == null) return;
        var marker = session.Markers.FirstOrDefault(x => string.Equals(x.MarkerId, markerId, StringComparison.OrdinalIgnoreCase));
        if (marker == null || string.Equals(marker.Status, "approved", StringComparison.OrdinalIgnoreCase)) return;
        marker.SearchState = "failed";
        marker.SearchReadyCount = marker.Candidates.Count;
        marker.SearchEtaSeconds = null;
        marker.SearchMessage = marker.Candidates.Count == 0
            ? "Alternative search could not complete. " + ex.Message
            : $"Search ended with an error • {marker.Candidates.Count} alternative{(marker.Candidates.Count == 1 ? "" : "s")} ready • {ex.Message}";
        marker.SearchUpdatedUtc = DateTime.UtcNow;
        marker.Status = marker.Candidates.Count > 0 ? "candidates_ready" : "alternatives_requested";
        ReviewSessionService.PersistByToken(session);
        McpBridgeRuntime.Log("Review candidate search failed for " + markerId + ": " + ex.Message);
    }

    /// <summary>
    /// The key used by both Active and Owners. Case-insensitive comparison is applied by the
    /// dictionaries, not here.
    /// </summary>
    private static string Key(string token, string markerId) => token + "|" + markerId;
}
