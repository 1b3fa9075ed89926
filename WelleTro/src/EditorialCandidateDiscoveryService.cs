/*
 * Builds reviewable alternative shots for one video timeline item from an existing Scene Analysis,
 * which is a folder holding scene_index.json and contact-sheet images, and never starts a new
 * analysis. FindCandidates first has LocateAnalysis find or extract that folder. It then walks
 * every window, sheet and cell, drops cells that fail the contract's source lists, reject
 * categories, named-chapter windows, direction mode, or earlier rejections from the item history
 * and global memory, and scores the rest with ScoreCandidate plus a memory boost. Alternatives
 * mode finishes in PickBroadAlternatives' greedy diversity pass, while Earlier and Later sort by
 * distance from the clip's anchor and enforce minimum spacing. CreateDecision and
 * CreateCurrentDecision express a reviewed choice in original-source time, the same fields
 * FindCandidates reads back from the item's candidate history.
 */
using System.Drawing;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelleTro;

/// <summary>
/// Expands the existing Broad Scene Analysis archive into human-reviewable
/// original-source alternatives without starting a new visual analysis run.
/// </summary>
public sealed class EditorialCandidateDiscoveryService
{
    /// <summary>
    /// Supplies InternalDir and Root, which locate the bridge pointer, the ZIP extraction cache and
    /// the thumbnail cache.
    /// </summary>
    private readonly Workspace _workspace;
    /// <summary>
    /// Receives warnings when a pointer or archive cannot be used; discovery carries on with the
    /// next option instead of failing.
    /// </summary>
    private readonly Action<string> _log;

    public EditorialCandidateDiscoveryService(Workspace workspace, Action<string> log)
    {
        _workspace = workspace;
        _log = log;
    }

    /// <summary>
    /// Throws InvalidOperationException without a Visual Contract, for non-video items or missing
    /// SourceId, and when no analysis can be found; maxCount is clamped to 1..12 further down.
    /// </summary>
    public IReadOnlyList<EditorialCandidate> FindCandidates(
        FcProject project,
        FcProjectState state,
        FcTimelineItem item,
        EditorialCandidateSearchMode mode,
        int maxCount = 6)
    {
        if (item.VisualContract == null) throw new InvalidOperationException("Generate or edit the Visual Contract before finding alternatives.");
        if (!item.Type.Equals("video", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(item.SourceId))
            throw new InvalidOperationException("Candidate discovery requires one video timeline item.");

        var location = LocateAnalysis(state);
        if (location == null)
            throw new InvalidOperationException(
                "No broad Scene Analysis is available for this project. Run Create Scene Analysis first; WELTETEC will remember the newest analysis for candidate discovery.");

        // The index is read fresh on every call from the located folder, so a newer pointer or
        // archive takes effect immediately.
        var index = JsonSerializer.Deserialize<SceneAnalysisIndex>(
            File.ReadAllText(Path.Combine(location.Directory, "scene_index.json")), FcJson.Options)
            ?? throw new InvalidOperationException("The saved Scene Analysis index could not be read.");

        var contract = item.VisualContract;
        // Global memory is loaded and synced with this project on every call before it is used to
        // filter and boost cells.
        var memory = GlobalEditorialMemoryService.Load();
        memory.SyncFromProject(project);
        // The anchor is the clip's midpoint in source time, mapped to the original recording.
        // Example: SourceStart 100, Duration 10, Speed 2 gives local 110.
        var anchor = ResolveOriginalPoint(project, item.SourceId, item.SourceStart + Math.Max(0, item.Duration * item.Speed / 2));
        // Only history entries whose Decision is "rejected" (any case) suppress cells; other
        // decisions have no effect here.
        var rejected = item.EditorialCandidateHistory
            .Where(x => x.Decision.Equals("rejected", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // ToDictionary throws if two sources share an id that differs only by case.
        var sourcesById = project.Sources.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        // For each source only its best-ranked alternative (lowest Rank) is kept, feeding both
        // metadata and scoring.
        var alternatives = item.SourceAlternatives
            .Where(x => !string.IsNullOrWhiteSpace(x.SourceId))
            .GroupBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Rank).First(), StringComparer.OrdinalIgnoreCase);
        var namedChapters = new Dictionary<string, (double Start, double End, string Title)>(StringComparer.OrdinalIgnoreCase);
        // Named chapters apply only in Alternatives mode, matching the item's notes against each
        // source's notes.
        if (mode == EditorialCandidateSearchMode.Alternatives && !string.IsNullOrWhiteSpace(item.Notes))
        {
            foreach (var source in project.Sources)
            {
                if (TryResolveNamedChapterWindow(source.Notes, item.Notes, out var chapter))
                    namedChapters[source.Id] = chapter;
            }
        }
        // Once any source yields a named chapter, windows from every other source are skipped, and
        // cells outside the chapter range are dropped below.
        var hasAuthoritativeChapter = namedChapters.Count > 0;

        var candidates = new List<EditorialCandidate>();
        foreach (var window in index.Windows)
        {
            if (!sourcesById.TryGetValue(window.SourceId, out var source)) continue;
            if (hasAuthoritativeChapter && !namedChapters.ContainsKey(source.Id)) continue;
            if (source.Id.StartsWith("verified_", StringComparison.OrdinalIgnoreCase)) continue;
            // The canonical id prefers OriginalSourceId, then DerivedFromSourceId, then the
            // source's own id; allow and forbid lists are checked against both ids.
            var canonicalId = string.IsNullOrWhiteSpace(source.OriginalSourceId)
                ? string.IsNullOrWhiteSpace(source.DerivedFromSourceId) ? source.Id : source.DerivedFromSourceId
                : source.OriginalSourceId;
            if (!SourceAllowed(contract, source.Id, canonicalId)) continue;
            var metadata = BuildMetadata(source, window, alternatives.GetValueOrDefault(window.SourceId));
            // A whole window is skipped when a contract reject phrase names a category word that
            // also appears in the window's metadata.
            if (HasExplicitRejectMetadata(contract, metadata)) continue;

            foreach (var sheet in window.Sheets)
            {
                // Sheet paths in the index use forward slashes and are relative to the analysis
                // folder; a missing sheet silently skips all its cells.
                var sheetPath = Path.GetFullPath(Path.Combine(location.Directory, sheet.File.Replace('/', Path.DirectorySeparatorChar)));
                if (!File.Exists(sheetPath)) continue;
                foreach (var cell in sheet.Cells)
                {
                    // The chapter end is exclusive, so a cell exactly at End belongs to the next
                    // chapter.
                    if (namedChapters.TryGetValue(window.SourceId, out var chapter) &&
                        (cell.SourceTimeSeconds < chapter.Start || cell.SourceTimeSeconds >= chapter.End)) continue;

                    var original = ResolveOriginalPoint(project, window.SourceId, cell.SourceTimeSeconds);
                    // Earlier and Later keep only cells on the anchor's original recording,
                    // outside a 0.25 s dead zone. Example: anchor 300 means Earlier needs below
                    // 299.75 and Later needs above 300.25.
                    if (mode != EditorialCandidateSearchMode.Alternatives)
                    {
                        if (!string.Equals(original.OriginalId, anchor.OriginalId, StringComparison.OrdinalIgnoreCase)) continue;
                        if (mode == EditorialCandidateSearchMode.Earlier && original.OriginalTime >= anchor.OriginalTime - 0.25) continue;
                        if (mode == EditorialCandidateSearchMode.Later && original.OriginalTime <= anchor.OriginalTime + 0.25) continue;
                    }
                    // Tolerance is 0.75 of the sampling interval but at least 1 s. Example:
                    // interval 4 gives 3, so a rejected range 100–108 blocks cells from 97 to 111.
                    var tolerance = Math.Max(1, window.SamplingIntervalSeconds * 0.75);
                    if (rejected.Any(r => string.Equals(r.OriginalSourceId, original.OriginalId, StringComparison.OrdinalIgnoreCase) &&
                                          original.OriginalTime >= r.OriginalSourceStart - tolerance &&
                                          original.OriginalTime <= r.OriginalSourceEnd + tolerance)) continue;
                    if (memory.IsRejected(project, contract, original.OriginalId, original.OriginalTime, tolerance)) continue;

                    var score = ScoreCandidate(project, item, source, window, cell.SourceTimeSeconds, original, metadata,
                        alternatives.GetValueOrDefault(window.SourceId), anchor, mode, out var reason);
                    // The memory boost is applied only when positive, and its reason is placed in
                    // front of the scoring reason.
                    var memoryBoost = memory.PositiveBoost(project, contract, original.OriginalId, original.OriginalTime, tolerance, out var memoryReason);
                    if (memoryBoost > 0)
                    {
                        score += memoryBoost;
                        reason = memoryReason + " • " + reason;
                    }
                    var chapterLabel = window.SourceLabel;
                    if (namedChapters.TryGetValue(window.SourceId, out var namedChapter))
                    {
                        chapterLabel = $"{namedChapter.Title} — {window.SourceLabel}";
                        reason = $"named chapter “{namedChapter.Title}” • {reason}";
                    }
                    var thumbnail = CreateThumbnail(location, window, sheet, cell, sheetPath);
                    // The recorded sampling interval is floored at 0.25 s; the candidate keeps
                    // both local and original times plus the analysis origin label.
                    candidates.Add(new EditorialCandidate(window.SourceId, chapterLabel,
                        cell.SourceTimeSeconds, original.OriginalId, original.OriginalTime,
                        Math.Max(0.25, window.SamplingIntervalSeconds), thumbnail, sheetPath, cell.Cell, score, reason, location.Origin));
                }
            }
        }

        // Alternatives mode does its own diversity selection and skips the distance ordering
        // below.
        if (mode == EditorialCandidateSearchMode.Alternatives) return PickBroadAlternatives(candidates, item, maxCount);
        // Both orders put the nearest cell in the requested direction first, because every
        // remaining cell lies on that side of the anchor; ties fall back to the higher score.
        var ordered = mode == EditorialCandidateSearchMode.Later
            ? candidates.OrderBy(x => x.OriginalSourceTimeSeconds - anchor.OriginalTime).ThenByDescending(x => x.Score)
            : candidates.OrderBy(x => anchor.OriginalTime - x.OriginalSourceTimeSeconds).ThenByDescending(x => x.Score);
        var result = new List<EditorialCandidate>();
        foreach (var candidate in ordered)
        {
            // Spacing is 6 s or three sampling intervals, whichever is larger. Example: interval 4
            // gives 12, so a cell 10 s from an already kept cell on the same recording is dropped.
            var separation = Math.Max(6, candidate.SamplingIntervalSeconds * 3);
            if (result.Any(p => string.Equals(p.OriginalSourceId, candidate.OriginalSourceId, StringComparison.OrdinalIgnoreCase) &&
                                Math.Abs(p.OriginalSourceTimeSeconds - candidate.OriginalSourceTimeSeconds) < separation)) continue;
            result.Add(candidate);
            // The cap uses the same 1..12 clamp as the Alternatives path.
            if (result.Count >= Math.Clamp(maxCount, 1, 12)) break;
        }
        return result;
    }

    /// <summary>
    /// Greedy selection: each round rescans every remaining candidate, takes the highest
    /// diversity-adjusted rank that keeps spacing, and repeats until maxCount picks or no eligible
    /// candidate is left.
    /// </summary>
    private static IReadOnlyList<EditorialCandidate> PickBroadAlternatives(
        IReadOnlyList<EditorialCandidate> all,
        FcTimelineItem item,
        int maxCount)
    {
        maxCount = Math.Clamp(maxCount, 1, 12);
        if (all.Count == 0) return [];

        var preferLaterGameplay = IsExplorationMechanicRequest(item.VisualContract);
        // Spans cover only the first and last candidate times found per original recording, not
        // the recording's real length.
        var spans = all
            .GroupBy(x => x.OriginalSourceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    var min = g.Min(x => x.OriginalSourceTimeSeconds);
                    var max = g.Max(x => x.OriginalSourceTimeSeconds);
                    return (Min: min, Max: max, Span: Math.Max(0, max - min));
                },
                StringComparer.OrdinalIgnoreCase);

        // For exploration-plus-mechanic requests with a span of at least 120 s, later positions
        // earn up to 24 points. Spans of 7200 s or more lose 90 in their first 18%. Example: span
        // 10000 from 0, candidate at 1000 gives progress 0.1, so +2.4 and −90.
        double BaseRank(EditorialCandidate candidate)
        {
            var rank = candidate.Score;
            if (preferLaterGameplay && spans.TryGetValue(candidate.OriginalSourceId, out var span) && span.Span >= 120)
            {
                var progress = Math.Clamp((candidate.OriginalSourceTimeSeconds - span.Min) / Math.Max(1, span.Span), 0, 1);
                rank += progress * 24;
                // Early openings/logos are not useful exploration alternatives in long recordings.
                if (span.Span >= 7200 && progress < 0.18) rank -= 90;
            }
            return rank;
        }

        // Spacing scales with the span divided by max(4, 2·maxCount), clamped between 30 (or 6 for
        // spans under 300 s) and 600, and is never under three sampling intervals. Example: span
        // 3600, maxCount 6 gives 3600/12 = 300 s.
        double SeparationFor(EditorialCandidate candidate)
        {
            if (!spans.TryGetValue(candidate.OriginalSourceId, out var span))
                return Math.Max(6, candidate.SamplingIntervalSeconds * 3);

            var minimum = span.Span >= 300 ? 30 : 6;
            return Math.Max(
                Math.Clamp(span.Span / Math.Max(4, maxCount * 2), minimum, 600),
                candidate.SamplingIntervalSeconds * 3);
        }

        var remaining = all.ToList();
        var picked = new List<EditorialCandidate>();
        while (picked.Count < maxCount && remaining.Count > 0)
        {
            EditorialCandidate? best = null;
            var bestScore = double.NegativeInfinity;
            foreach (var candidate in remaining)
            {
                var separation = SeparationFor(candidate);
                var samePick = picked
                    .Where(p => string.Equals(p.OriginalSourceId, candidate.OriginalSourceId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (samePick.Any(p => Math.Abs(p.OriginalSourceTimeSeconds - candidate.OriginalSourceTimeSeconds) < separation)) continue;

                var diversity = BaseRank(candidate);
                // The first pick from a recording gets +35, which favours spreading across
                // recordings. Later picks gain up to 55 in proportion to the distance to the
                // nearest existing pick over the span.
                if (samePick.Count == 0) diversity += 35;
                else if (spans.TryGetValue(candidate.OriginalSourceId, out var span) && span.Span > 0)
                {
                    var nearest = samePick.Min(p => Math.Abs(p.OriginalSourceTimeSeconds - candidate.OriginalSourceTimeSeconds));
                    diversity += Math.Clamp(nearest / span.Span, 0, 1) * 55;
                }
                if (diversity > bestScore)
                {
                    bestScore = diversity;
                    best = candidate;
                }
            }
            // A null best means every remaining candidate is too close to a pick, so fewer than
            // maxCount results can be returned.
            if (best == null) break;
            var chosenReason = preferLaterGameplay ? "broad timeline diversity • later-game exploration preferred" : "broad timeline diversity";
            // The with-expression copies the record and appends the selection reason to any
            // existing rank reason.
            picked.Add(best with { RankReason = string.IsNullOrWhiteSpace(best.RankReason) ? chosenReason : best.RankReason + " • " + chosenReason });
            remaining.Remove(best);
        }
        return picked;
    }

    /// <summary>
    /// True only when the contract text holds both an exploration word and a mechanic word;
    /// matching is by substring, not whole word.
    /// </summary>
    private static bool IsExplorationMechanicRequest(FcVisualContract? contract)
    {
        if (contract == null) return false;

        var text = string.Join(" ", new[]
        {
            contract.RequiredAction,
            contract.RequiredContext,
            contract.ObjectTarget,
            string.Join(" ", contract.MustShow ?? [])
        }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();

        var explorationIntent = text.Contains("exploration", StringComparison.OrdinalIgnoreCase) ||
                                text.Contains("environment", StringComparison.OrdinalIgnoreCase) ||
                                text.Contains("puzzle", StringComparison.OrdinalIgnoreCase);
        var mechanicIntent = new[]
        {
            "tool", "kick", "bomb", "rod", "fire", "freeze", "ice", "burn",
            "throw", "hurl", "grapple", "hook", "move", "switch", "lever", "interact"
        }.Any(x => text.Contains(x, StringComparison.OrdinalIgnoreCase));

        return explorationIntent && mechanicIntent;
    }

    /// <summary>
    /// Clip length in source time is Duration·Speed, with Speed floored at 0.01 and the result at
    /// least 0.5 s. If the end maps onto a different original recording, the end is extrapolated
    /// from the candidate's original start. Example: original start 500 and clip 8 give an end of
    /// 508.
    /// </summary>
    public FcEditorialCandidateDecision CreateDecision(FcProject project, FcTimelineItem item, EditorialCandidate candidate, string decision, string? reason = null)
    {
        var clipDuration = Math.Max(0.5, item.Duration * Math.Max(0.01, item.Speed));
        var originalEnd = ResolveOriginalPoint(project, candidate.SourceId, candidate.SourceTimeSeconds + clipDuration);
        var endId = originalEnd.OriginalId;
        var endTime = string.Equals(endId, candidate.OriginalSourceId, StringComparison.OrdinalIgnoreCase)
            ? originalEnd.OriginalTime
            : candidate.OriginalSourceTimeSeconds + clipDuration;
        // ReviewedUtc uses the round-trip "O" format.
        return new FcEditorialCandidateDecision
        {
            Decision = decision,
            SourceId = candidate.SourceId,
            SourceStart = candidate.SourceTimeSeconds,
            SourceEnd = candidate.SourceTimeSeconds + clipDuration,
            OriginalSourceId = candidate.OriginalSourceId,
            OriginalSourceStart = candidate.OriginalSourceTimeSeconds,
            OriginalSourceEnd = endTime,
            Score = candidate.Score,
            Reason = reason ?? candidate.RankReason,
            ReviewedUtc = DateTime.UtcNow.ToString("O")
        };
    }

    /// <summary>
    /// Records a decision about the clip currently placed on the timeline; it sets no Score and
    /// falls back to start plus clip length when the start and end map to different original
    /// recordings.
    /// </summary>
    public FcEditorialCandidateDecision CreateCurrentDecision(FcProject project, FcTimelineItem item, string decision, string? reason = null)
    {
        if (string.IsNullOrWhiteSpace(item.SourceId)) throw new InvalidOperationException("The selected timeline item has no source.");
        var start = ResolveOriginalPoint(project, item.SourceId, item.SourceStart);
        var end = ResolveOriginalPoint(project, item.SourceId, item.SourceStart + item.Duration * Math.Max(0.01, item.Speed));
        return new FcEditorialCandidateDecision
        {
            Decision = decision,
            SourceId = item.SourceId,
            SourceStart = item.SourceStart,
            SourceEnd = item.SourceStart + item.Duration * Math.Max(0.01, item.Speed),
            OriginalSourceId = start.OriginalId,
            OriginalSourceStart = start.OriginalTime,
            OriginalSourceEnd = string.Equals(start.OriginalId, end.OriginalId, StringComparison.OrdinalIgnoreCase)
                ? end.OriginalTime
                : start.OriginalTime + item.Duration * Math.Max(0.01, item.Speed),
            Reason = reason,
            ReviewedUtc = DateTime.UtcNow.ToString("O")
        };
    }

    public static (string OriginalId, double OriginalTime) ResolveOriginalPoint(FcProject project, string sourceId, double localTime)
    {
        // The tuple form strips the service's result down to the id and time this class compares
        // on.
        var point = SourceTimeService.ResolveOriginalPoint(project, sourceId, localTime);
        return (point.OriginalSourceId, point.OriginalTime);
    }

    /// <summary>
    /// Search order: bridge pointer file, legacy bridge folder, then ZIPs (state's latest, bridge
    /// latest ZIP, and Root ZIPs whose names contain both "scene" and "analysis", newest first).
    /// The first location holding scene_index.json wins.
    /// </summary>
    private AnalysisLocation? LocateAnalysis(FcProjectState state)
    {
        // Prefer the complete Scene Analysis folder published through the
        // internal MCP bridge pointer over any ZIP archive.
        try
        {
            var bridgeRoot = Path.Combine(_workspace.InternalDir, "bridge");
            var pointerPath = Path.Combine(bridgeRoot, "latest_scene_analysis_dir.txt");
            if (File.Exists(pointerPath))
            {
                var pointed = File.ReadAllText(pointerPath).Trim();
                // A relative pointer is resolved against the bridge folder, not the working
                // directory.
                var pointedPath = Path.IsPathRooted(pointed)
                    ? pointed
                    : Path.Combine(bridgeRoot, pointed.Replace('/', Path.DirectorySeparatorChar));
                pointedPath = Path.GetFullPath(pointedPath);
                if (File.Exists(Path.Combine(pointedPath, "scene_index.json")))
                    return new AnalysisLocation(pointedPath, "MCP/bridge Scene Analysis", FcHash.Short(pointedPath, 10));
            }
        }
        catch (Exception ex)
        {
            _log("WARNING: Could not resolve latest MCP Scene Analysis pointer: " + ex.Message);
        }

        var exact = Path.Combine(_workspace.InternalDir, "bridge", "scene_analysis");
        if (File.Exists(Path.Combine(exact, "scene_index.json")))
            return new AnalysisLocation(exact, "MCP/bridge Scene Analysis (legacy)", FcHash.Short(exact, 10));

        // Add ignores blank paths, missing files and case-insensitive duplicates, so earlier
        // sources keep priority.
        var zips = new List<string>();
        void Add(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) &&
                !zips.Contains(path, StringComparer.OrdinalIgnoreCase)) zips.Add(path);
        }

        Add(state.LatestSceneAnalysisZip);
        Add(Path.Combine(_workspace.InternalDir, "bridge", "latest_scene_analysis.zip"));
        try
        {
            // Only the top level of Root is searched, and enumeration errors are swallowed so the
            // ZIPs already collected are still tried.
            foreach (var zip in Directory.EnumerateFiles(_workspace.Root, "*.zip")
                         .Where(x => Path.GetFileName(x).Contains("scene", StringComparison.OrdinalIgnoreCase) &&
                                     Path.GetFileName(x).Contains("analysis", StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(File.GetLastWriteTimeUtc))
            {
                Add(zip);
            }
        }
        catch
        {
        }

        foreach (var zip in zips)
        {
            try
            {
                var zipInfo = new FileInfo(zip);
                // The cache key hashes the lowercase full path, size and write time, so a
                // rewritten archive extracts to a fresh folder.
                var key = FcHash.Short(Path.GetFullPath(zip).ToLowerInvariant() + "|" + zipInfo.Length + "|" + zipInfo.LastWriteTimeUtc.Ticks, 16);
                var directory = Path.Combine(_workspace.InternalDir, "editorial", "candidate_analysis", key);
                var sceneIndex = Path.Combine(directory, "scene_index.json");
                if (!File.Exists(sceneIndex))
                {
                    // An existing folder without an index gets a new random suffix so the new
                    // extraction is not mixed with leftover files.
                    if (Directory.Exists(directory)) directory += "_retry_" + Guid.NewGuid().ToString("N")[..8];
                    Directory.CreateDirectory(directory);
                    ZipFile.ExtractToDirectory(zip, directory, true);
                    sceneIndex = Path.Combine(directory, "scene_index.json");
                }
                // If an extracted archive still has no index, the loop moves on to the next ZIP.
                if (File.Exists(sceneIndex)) return new AnalysisLocation(directory, Path.GetFileName(zip), key);
            }
            catch (Exception ex)
            {
                _log($"WARNING: Candidate discovery skipped Scene Analysis archive '{Path.GetFileName(zip)}': {ex.Message}");
            }
        }
        return null;
    }

    /// <summary>
    /// Thumbnails are cached per analysis key, source, window, sheet and cell, and an existing file
    /// is returned as is.
    /// </summary>
    private string CreateThumbnail(AnalysisLocation analysis, SceneAnalysisWindow window, SceneAnalysisSheet sheet, SceneAnalysisCell cell, string sheetPath)
    {
        var thumbs = Path.Combine(_workspace.InternalDir, "editorial", "candidate_thumbnails", analysis.Key);
        Directory.CreateDirectory(thumbs);
        var file = Path.Combine(thumbs, FcHash.SafeFileName(window.SourceId) + "_" + FcHash.SafeFileName(window.WindowId) + "_" + sheet.SheetNumber.ToString("000") + "_" + cell.Cell.ToString("00") + ".jpg");
        if (File.Exists(file)) return file;
        try
        {
            using var image = Image.FromFile(sheetPath);
            // Sheets are read as a 5×5 grid with 1-based cell numbers; only the top 180/208 of
            // each cell's height is kept. Example: a 1000×1040 sheet gives 200×208 cells and 180
            // px crops, and cell 7 starts at x=200, y=208.
            var cellWidth = image.Width / 5;
            var fullCellHeight = image.Height / 5;
            var rowHeight = Math.Min((int)Math.Round(fullCellHeight * 180.0 / 208.0), fullCellHeight);
            var gridIndex = Math.Max(0, cell.Cell - 1);
            var x = (gridIndex % 5) * cellWidth;
            var y = (gridIndex / 5) * fullCellHeight;
            using var crop = new Bitmap(cellWidth, rowHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(crop);
            graphics.DrawImage(image, new Rectangle(0, 0, cellWidth, rowHeight), new Rectangle(x, y, cellWidth, rowHeight), GraphicsUnit.Pixel);
            crop.Save(file, System.Drawing.Imaging.ImageFormat.Jpeg);
            return file;
        }
        catch
        {
            // On any image error the full sheet path is returned, so the candidate still has
            // something to display.
            return sheetPath;
        }
    }

    /// <summary>
    /// The score is additive. A ranked alternative adds 45 − min(24, 4·max(1, Rank)), which is 41
    /// for rank 1 and 21 from rank 6, plus ten times its score.
    /// </summary>
    private static double ScoreCandidate(
        FcProject project,
        FcTimelineItem item,
        FcSource source,
        SceneAnalysisWindow window,
        double localTime,
        (string OriginalId, double OriginalTime) original,
        string meta,
        FcSourceAlternative? alt,
        (string OriginalId, double OriginalTime) anchor,
        EditorialCandidateSearchMode mode,
        out string reason)
    {
        var score = 0d;
        var reasons = new List<string>();
        if (alt != null)
        {
            score += 45 - Math.Min(24, Math.Max(1, alt.Rank) * 4);
            if (alt.Score.HasValue) score += alt.Score.Value * 10;
            if (mode == EditorialCandidateSearchMode.Alternatives)
            {
                reasons.Add("project source alternative — broad timeline search");
            }
            else
            {
                var distance = Math.Abs(localTime - Math.Max(0, alt.SourceStart));
                // The near range is the alternative's duration, or the clip's source length at the
                // alternative's speed, and never under 4 s.
                var closeDistance = Math.Max(4, alt.Duration ?? Math.Max(4, item.Duration * Math.Max(0.01, alt.Speed ?? item.Speed)));
                if (distance <= closeDistance)
                {
                    // Near bonus example: 5 s away gives 34 − 15 = 19, floored at 8. Farther cells
                    // decay logarithmically: 99 s gives 12 − 10 = 2.
                    score += Math.Max(8, 34 - distance * 3);
                    reasons.Add("near ranked source-alternative timestamp");
                }
                else
                {
                    score += Math.Max(0, 12 - Math.Log10(distance + 1) * 5);
                    reasons.Add("project source alternative");
                }
            }
        }
        if (string.Equals(source.Id, item.SourceId, StringComparison.OrdinalIgnoreCase)) { score += 10; reasons.Add("current source"); }
        // Matching the anchor's original recording adds 5 without a reason entry; a preferred
        // source id adds 80.
        if (string.Equals(original.OriginalId, anchor.OriginalId, StringComparison.OrdinalIgnoreCase)) score += 5;
        var contract = item.VisualContract;
        if (contract?.PreferredSourceIds.Any(x => string.Equals(x, source.Id, StringComparison.OrdinalIgnoreCase) || string.Equals(x, original.OriginalId, StringComparison.OrdinalIgnoreCase)) == true)
        {
            score += 80;
            reasons.Add("preferred source");
        }
        // Contract words of three or more letters, minus stop words and duplicates, are counted
        // when found as substrings of the lowercase metadata; each match adds 7.
        var requestWords = Tokens(string.Join(" ", new[] { item.VisualContract?.Actor, item.VisualContract?.RequiredAction, item.VisualContract?.ObjectTarget, item.VisualContract?.RequiredContext, string.Join(" ", item.VisualContract?.MustShow ?? []) }.Where(x => !string.IsNullOrWhiteSpace(x))))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(t => meta.Contains(t, StringComparison.OrdinalIgnoreCase));
        if (requestWords > 0) { score += requestWords * 7; reasons.Add($"{requestWords} contract metadata match{(requestWords == 1 ? "" : "es")}"); }

        // Sources still awaiting quality review lose 8.
        if (source.QualityReviewPending) score -= 8;
        if (mode != EditorialCandidateSearchMode.Alternatives)
        {
            // Directional proximity adds 25 − 8·log10(d+1). Example: 9 s gives 17, and the bonus
            // reaches 0 at about 1332 s.
            var points = Math.Abs(original.OriginalTime - anchor.OriginalTime);
            score += Math.Max(0, 25 - Math.Log10(points + 1) * 8);
            reasons.Add(mode == EditorialCandidateSearchMode.Earlier ? "earlier on same source" : "later on same source");
        }
        reason = reasons.Count == 0 ? "broad Scene Analysis candidate — visual confirmation required" : string.Join(" • ", reasons);
        return score;
    }

    /// <summary>
    /// Parses a chapter note such as “Story; include Mountain Cleft
    /// 2:32:30” and returns the exclusive-end window for the matching request.
    /// Returns false when no named chapter can be confirmed.
    /// </summary>
    private static bool TryResolveNamedChapterWindow(
        string? sourceNotes,
        string instruction,
        out (double Start, double End, string Title) chapter)
    {
        // Lowercases the text and collapses each run of non-alphanumeric characters into one
        // space, so punctuation differences do not block a match.
        static string Normalize(string value)
            => Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", " ").Trim();

        chapter = default;
        if (string.IsNullOrWhiteSpace(sourceNotes) || string.IsNullOrWhiteSpace(instruction)) return false;

        var chapters = new List<(string Title, double Start)>();
        // Each ';'-separated segment must end with a label starting with a letter followed by an
        // m:ss or h:mm:ss time; other segments are ignored.
        foreach (var segment in sourceNotes.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = Regex.Match(segment, @"(?<label>[A-Za-z][A-Za-z0-9'’ .&()\-]+?)\s+(?<time>\d{1,2}:\d{2}(?::\d{2})?)\s*$",
                RegexOptions.CultureInvariant);
            if (!match.Success || !TryParseClock(match.Groups["time"].Value, out var seconds)) continue;
            var title = match.Groups["label"].Value.Trim();
            var include = title.LastIndexOf("include ", StringComparison.OrdinalIgnoreCase);
            // Text up to the last "include " is dropped. Example: "include Mountain Cleft 2:32:30"
            // gives title "Mountain Cleft" at 9150 s.
            if (include >= 0) title = title[(include + "include ".Length)..].Trim();
            chapters.Add((title, seconds));
        }
        if (chapters.Count == 0) return false;

        var normalizedInstruction = Normalize(instruction);
        var bestIndex = -1;
        var bestTitleLength = 0;
        for (int i = 0; i < chapters.Count; i++)
        {
            var normalizedTitle = Normalize(chapters[i].Title);
            // The longest normalized title of at least 4 characters contained in the normalized
            // instruction wins; on equal length the earlier chapter stays.
            if (normalizedTitle.Length >= 4 && normalizedInstruction.Contains(normalizedTitle, StringComparison.Ordinal) &&
                normalizedTitle.Length > bestTitleLength)
            {
                bestIndex = i;
                bestTitleLength = normalizedTitle.Length;
            }
        }
        if (bestIndex < 0) return false;

        var start = chapters[bestIndex].Start;
        // The end is the first later start among the following chapters in note order; without
        // one, FirstOrDefault yields 0 and the window becomes 20 minutes.
        var end = chapters.Skip(bestIndex + 1).Select(x => x.Start).FirstOrDefault(x => x > start);
        if (end <= start) end = start + 20 * 60;
        chapter = (start, end, chapters[bestIndex].Title);
        return true;
    }

    /// <summary>
    /// Accepts two parts (minutes:seconds) or three (hours:minutes:seconds); parts are not
    /// range-checked, so "1:75" gives 135.
    /// </summary>
    private static bool TryParseClock(string value, out double seconds)
    {
        seconds = 0;
        var parts = value.Split(':');
        if (parts.Length is < 2 or > 3 || !parts.All(p => int.TryParse(p, out _))) return false;
        var n = parts.Select(int.Parse).ToArray();
        seconds = n.Length == 2 ? n[0] * 60 + n[1] : n[0] * 3600 + n[1] * 60 + n[2];
        return true;
    }

    /// <summary>
    /// Joins the ids, titles, notes, window label and purpose, and alternative label and reason
    /// into one lowercase string used for reject and word matching.
    /// </summary>
    private static string BuildMetadata(FcSource source, SceneAnalysisWindow window, FcSourceAlternative? alt)
        => string.Join(" ", new[] { source.Id, source.Title, source.Notes, window.SourceLabel, window.Purpose, alt?.Label, alt?.Reason }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();

    /// <summary>
    /// Forbidden ids win over allowed ones, an empty allow list permits every source, and list
    /// entries are trimmed before comparison.
    /// </summary>
    private static bool SourceAllowed(FcVisualContract contract, string sourceId, string canonicalSourceId)
    {
        static bool Matches(IEnumerable<string> ids, string a, string b) => ids.Any(x => string.Equals(x?.Trim(), a, StringComparison.OrdinalIgnoreCase) || string.Equals(x?.Trim(), b, StringComparison.OrdinalIgnoreCase));
        if (contract.ForbiddenSourceIds.Count > 0 && Matches(contract.ForbiddenSourceIds, sourceId, canonicalSourceId)) return false;
        return contract.AllowedSourceIds.Count == 0 || Matches(contract.AllowedSourceIds, sourceId, canonicalSourceId);
    }

    /// <summary>
    /// A reject phrase triggers only when it names a category word that the metadata also contains,
    /// and not as "without", "not" or "no" plus that word. Example: "combat scenes" rejects combat
    /// metadata, but "no combat" does not.
    /// </summary>
    private static bool HasExplicitRejectMetadata(FcVisualContract contract, string metadata)
    {
        foreach (var rejected in contract.Reject)
        {
            var normalized = rejected.ToLowerInvariant();
            foreach (var word in ExplicitCategoryWords)
            {
                if (normalized.Contains(word, StringComparison.OrdinalIgnoreCase) &&
                    metadata.Contains(word, StringComparison.OrdinalIgnoreCase) &&
                    !normalized.Contains("without " + word, StringComparison.OrdinalIgnoreCase) &&
                    !normalized.Contains("not " + word, StringComparison.OrdinalIgnoreCase) &&
                    !normalized.Contains("no " + word, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Splits text into ASCII letter and digit runs; all other characters act as separators.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"[A-Za-z0-9]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Words ignored when counting contract matches, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "that", "this", "with", "from", "into", "onto", "your", "you", "can", "will", "should", "visibly", "visible", "screen", "actual", "footage", "viewer", "something", "object", "target", "required", "show"
    };

    /// <summary>
    /// Null text yields no tokens; tokens are lowercased, at least three characters long and not
    /// stop words.
    /// </summary>
    private static IEnumerable<string> Tokens(string text)
        => TokenRegex.Matches(text ?? "").Select(m => m.Value.ToLowerInvariant()).Where(x => x.Length >= 3 && !Stop.Contains(x));

    /// <summary>
    /// Entries are matched as substrings, so "fire rod" must appear as that exact phrase.
    /// </summary>
    private static readonly string[] ExplicitCategoryWords =
    [
        "battle", "combat", "menu", "tutorial", "inventory", "cutscene",
        "dialogue", "acquisition", "exploration", "puzzle", "fire rod", "freeze rod"
    ];

    /// <summary>
    /// Directory is the analysis root, Origin is the label stored on each candidate, and Key names
    /// the thumbnail cache folder.
    /// </summary>
    private sealed record AnalysisLocation(string Directory, string Origin, string Key);
}
