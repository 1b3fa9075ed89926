/*
 * Checks whether a project is ready to start production and builds a ranked queue of
 * visual-contract segments that still need review against the encoded preview. It also pulls
 * preview frames for one queue row and audits narration pronunciation against saved guide
 * recordings. CapabilityCheck, BuildHighRiskQueue and BuildHighRiskFramesAsync each create an
 * EditorialDirectorService to find the latest preview. The frame method rebuilds the whole queue
 * and then looks up one row in it. Queue rows come from AddContractRow, which assigns a risk tier
 * to each contract and narrows its review window using narration cues and forced-alignment word
 * timings. The pronunciation audit reads the subtitle file, finds term occurrences with a
 * boundary-aware regex and compares acoustic signatures, keeping no state beyond the injected
 * workspace, tools and log.
 */
using System.Text.RegularExpressions;

namespace WelleTro;

public sealed class ProductionReviewService
{
    /// <summary>
    /// Matches runs of letters or digits that may be joined by a straight or curly apostrophe or a
    /// hyphen, so "party-control" and "don't" are each a single token.
    /// </summary>
    private static readonly Regex WordRegex = new(@"[\p{L}\p{N}]+(?:['’\-][\p{L}\p{N}]+)*", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly Workspace _workspace;
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;

    public ProductionReviewService(Workspace workspace, ToolLocator tools, Action<string> log)
    {
        _workspace = workspace;
        _tools = tools;
        _log = log;
    }

    /// <summary>
    /// Blockers make ReadyToStartProduction false, while warnings are informational and leave it
    /// true.
    /// </summary>
    public ProductionCapabilityCheckResult CapabilityCheck(FcProject project)
    {
        var editorial = new EditorialDirectorService(_workspace, _tools, _log);
        var preview = editorial.FindLatestPreview();
        var narration = ResolveOptional(project.Narration);
        var subtitles = ResolveOptional(project.Subtitles);
        // Narration counts as attached only when both the audio and the subtitle path resolve and
        // both files exist.
        var narrationAttached = narration != null && subtitles != null && File.Exists(narration) && File.Exists(subtitles);
        var projectVoice = project.NarrationVoice;
        // A narration voice counts as configured only when its provider is "chatterbox", compared
        // without regard to case.
        var projectVoiceConfigured = projectVoice != null
            && string.Equals(projectVoice.Provider, "chatterbox", StringComparison.OrdinalIgnoreCase);
        string? projectVoiceReference = null;
        if (projectVoiceConfigured && !string.IsNullOrWhiteSpace(projectVoice!.ReferenceAudio))
        {
            try
            {
                projectVoiceReference = Path.IsPathRooted(projectVoice.ReferenceAudio)
                    ? Path.GetFullPath(projectVoice.ReferenceAudio!)
                    : _workspace.Resolve(projectVoice.ReferenceAudio!);
            }
            catch
            {
                // Treat an unusable reference path exactly like a missing reference file.
            }
        }
        // RenderReadyProject is set unconditionally. ProjectVoiceReferenceExists is false only
        // when a configured voice names a reference path that either failed to resolve or points
        // to a missing file. ForcedAlignmentReady needs both an installed Chatterbox runtime and
        // attached narration. EncodedPixelReviewReady uses the same FFmpeg test as
        // FfmpegAvailable.
        var result = new ProductionCapabilityCheckResult
        {
            RenderReadyProject = true,
            FfmpegAvailable = !string.IsNullOrWhiteSpace(_tools.FfmpegPath) && File.Exists(_tools.FfmpegPath),
            ChatterboxInstalled = ChatterboxRuntimeService.IsInstalled,
            NarrationAttached = narrationAttached,
            ProjectVoiceConfigured = projectVoiceConfigured,
            ProjectVoiceReferenceExists = !projectVoiceConfigured
                || string.IsNullOrWhiteSpace(projectVoice!.ReferenceAudio)
                || (projectVoiceReference != null && File.Exists(projectVoiceReference)),
            ForcedAlignmentReady = ChatterboxRuntimeService.IsInstalled && narrationAttached,
            EncodedPixelReviewReady = !string.IsNullOrWhiteSpace(_tools.FfmpegPath) && File.Exists(_tools.FfmpegPath),
            PreviewExists = preview != null,
            PreviewFile = preview
        };

        if (!result.FfmpegAvailable) result.Blockers.Add("FFmpeg is unavailable, so render and encoded-pixel review cannot run.");
        // Either attached narration or an installed runtime is enough to avoid this blocker; only
        // having neither blocks.
        if (!result.NarrationAttached && !result.ChatterboxInstalled)
            result.Blockers.Add("Narration is not attached and the managed Chatterbox runtime is not installed.");
        if (projectVoiceConfigured && !result.ProjectVoiceReferenceExists)
            result.Blockers.Add("The project's saved narration reference voice is missing.");
        if (project.Timeline.Count == 0) result.Blockers.Add("The render-ready project has no Timeline rows.");
        if (project.Sources.Count == 0) result.Warnings.Add("No production sources are registered yet.");
        if (!result.PreviewExists) result.Warnings.Add("No encoded preview exists yet; this is expected before the first render, but semantic approval cannot start until one is built.");
        // Because ForcedAlignmentReady already requires attached narration, this warning fires
        // only when narration is attached but the Chatterbox runtime is missing.
        if (!result.ForcedAlignmentReady && narrationAttached) result.Warnings.Add("True forced word alignment is not currently available; literal mechanic timing cannot be treated as exact.");

        result.ReadyToStartProduction = result.Blockers.Count == 0;
        // This list is fixed and does not depend on any check above.
        result.StopOnlyFor.AddRange(new[]
        {
            "A destructive or irreversible user decision.",
            "Missing credentials/authentication or a source the user alone can provide.",
            "A genuine ambiguity that changes the requested editorial meaning.",
            "Hardware/tool failure after automatic recovery paths have been exhausted."
        });
        return result;
    }

    /// <summary>
    /// Tier C contracts are never queued. includeTierB adds Tier B rows, and includeVerified keeps
    /// rows whose rendered verification is still current.
    /// </summary>
    public HighRiskReviewQueueResult BuildHighRiskQueue(FcProject project, bool includeVerified, bool includeTierB)
    {
        var editorial = new EditorialDirectorService(_workspace, _tools, _log);
        var preview = editorial.FindLatestPreview();
        // Cues are built once and shared by every AddContractRow call in this pass.
        var cues = new McpAlignmentReviewService(_workspace, _tools, _log).BuildCues(project);
        var rows = new List<HighRiskReviewRow>();

        foreach (var item in project.Timeline.OrderBy(x => x.TimelineStart))
        {
            if (item.VisualContract != null)
                AddContractRow(rows, project, item, null, -1, item.VisualContract, item.SyncLock, item.RenderedVerification,
                    preview, cues, includeVerified, includeTierB);

            // A panel without its own visual contract yields no row, even when the item itself has
            // one.
            if (item.PanelLayout != null)
            {
                for (var i = 0; i < item.PanelLayout.Panels.Count; i++)
                {
                    var panel = item.PanelLayout.Panels[i];
                    if (panel.VisualContract == null) continue;
                    AddContractRow(rows, project, item, panel, i, panel.VisualContract, panel.SyncLock, panel.RenderedVerification,
                        preview, cues, includeVerified, includeTierB);
                }
            }
        }

        // Tier strings sort ordinally, so "A" rows come before "B" rows; ties are broken by review
        // start time.
        rows = rows.OrderBy(x => x.RiskTier).ThenBy(x => x.ReviewStart).ToList();
        var result = new HighRiskReviewQueueResult
        {
            Total = rows.Count,
            TierACount = rows.Count(x => x.RiskTier == "A"),
            TierBCount = rows.Count(x => x.RiskTier == "B"),
            PendingCount = rows.Count(x => !x.RenderedVerifiedCurrent),
            VerifiedCount = rows.Count(x => x.RenderedVerifiedCurrent),
            PreviewExists = preview != null,
            PreviewFile = preview,
            Rows = rows
        };
        // The message depends first on pending rows and then on whether a preview exists, so an
        // empty pending list wins even without a preview.
        result.NextStep = result.PendingCount == 0
            ? "High-risk encoded review is clear. Run final readiness/presentation/narration gates."
            : preview == null
                ? "Build one preview, then inspect queue rows in order. Tier A first; do not spend equivalent time on Tier C B-roll."
                : "Inspect only the pending queue rows against the ACTUAL encoded preview, fix failures, rebuild once, and repeat until the queue is empty.";
        return result;
    }

    /// <summary>
    /// Passes true for both flags so that any Tier A or B row, verified or not, can be looked up by
    /// segment id.
    /// </summary>
    public async Task<(HighRiskReviewRow Row, string[] Frames)> BuildHighRiskFramesAsync(FcProject project, string segmentId, CancellationToken ct)
    {
        var queue = BuildHighRiskQueue(project, true, true);
        // Segment ids compare case-insensitively. A missing id throws before the preview check
        // runs.
        var row = queue.Rows.FirstOrDefault(x => string.Equals(x.SegmentId, segmentId, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"High-risk review row '{segmentId}' was not found.");
        var editorial = new EditorialDirectorService(_workspace, _tools, _log);
        if (editorial.FindLatestPreview() == null)
            throw new FileNotFoundException("No encoded preview/final MP4 exists. Build Preview first.");

        // The span is at least 0.15 s. With ReviewStart 10 and ReviewEnd 14 the span is 4, so the
        // frames are taken at 10.8, at the probe time and at 13.2. Any negative time is clamped to
        // 0.
        var span = Math.Max(0.15, row.ReviewEnd - row.ReviewStart);
        var times = new[]
        {
            row.ReviewStart + span * 0.20,
            row.ProbeTime,
            row.ReviewStart + span * 0.80
        }.Select(x => Math.Max(0, x)).ToArray();
        var frames = new string[3];
        // Frames are extracted one after another, so frames[i] always matches times[i].
        for (var i = 0; i < times.Length; i++)
            frames[i] = await editorial.ExtractPreviewFrameAsync(times[i], ct).ConfigureAwait(false);
        return (row, frames);
    }

    /// <summary>
    /// An empty or blank termFilter audits every term; otherwise only the term whose written form
    /// matches it case-insensitively is audited.
    /// </summary>
    public PronunciationRegressionAuditResult PronunciationRegressionAudit(FcProject project, string termFilter = "")
    {
        var result = new PronunciationRegressionAuditResult();
        var audio = ResolveOptional(project.Narration);
        var subtitles = ResolveOptional(project.Subtitles);
        // Returns early with only Guidance set when the final narration audio or subtitles are
        // missing.
        if (audio == null || subtitles == null || !File.Exists(audio) || !File.Exists(subtitles))
        {
            result.Guidance = "Generate/attach the final narration WAV+SRT before running pronunciation regression.";
            return result;
        }
        var settings = NarrationProviderSettings.Load();
        var terms = settings.Pronunciations
            .Where(x => !string.IsNullOrWhiteSpace(x.Written))
            .Where(x => string.IsNullOrWhiteSpace(termFilter) || string.Equals(x.Written, termFilter, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Line endings are normalised to "\n" so ParseOccurrences can split subtitle blocks on
        // blank lines.
        var text = File.ReadAllText(subtitles).Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var term in terms)
        {
            if (!ContainsTerm(text, term.Written)) continue;
            // TermCount counts only terms that actually occur in the subtitles, including locked
            // terms that are skipped below.
            result.TermCount++;
            // Locked terms are counted but produce no rows and never affect Pass.
            if (NarrationPronunciationTakeService.HasValidLock(term))
            {
                continue;
            }
            // A term found in the subtitles without a valid guide is recorded as missing, which
            // alone makes the audit fail.
            if (!NarrationPronunciationTakeService.HasValidGuide(term))
            {
                result.MissingGuideCount++;
                result.MissingGuideTerms.Add(term.Written);
                continue;
            }
            var guideDuration = PronunciationAudioAnalysisService.GetAudioDuration(term.GuideAudioPath);
            // The guide recording is modelled as a single occurrence whose sentence is the term
            // itself, spanning the whole guide audio from zero to its duration.
            var guideOccurrence = new PronunciationOccurrence(
                0,
                "Natural Guide",
                1,
                term.Written,
                0,
                Math.Max(1, term.Written.Length),
                0,
                Math.Max(1, term.Written.Length),
                term.GuideAudioPath,
                TimeSpan.Zero,
                guideDuration,
                "guide");
            // The guide window covers the entire guide clip, so no boundary estimation is needed
            // on the reference side.
            var guideWindow = new PronunciationWordWindow(TimeSpan.Zero, guideDuration, 1);
            var guideSignature = PronunciationAudioAnalysisService.BuildSignature(guideOccurrence, guideWindow);
            // Each term re-parses the full subtitle text, and occurrence numbers restart at 1 for
            // every term.
            foreach (var occurrence in ParseOccurrences(term.Written, audio, text))
            {
                result.OccurrenceCount++;
                // A failure on one occurrence is contained here so that the remaining occurrences
                // and terms are still analysed.
                try
                {
                    var window = PronunciationAudioAnalysisService.EstimateWordWindow(occurrence);
                    var narrationSignature = PronunciationAudioAnalysisService.BuildSignature(occurrence, window);
                    var comparison = PronunciationAudioAnalysisService.Compare(guideSignature, narrationSignature);
                    if (comparison.ShouldReview) result.ReviewCount++;
                    result.Rows.Add(new PronunciationRegressionRow
                    {
                        Term = term.Written,
                        OccurrenceNumber = occurrence.OccurrenceNumber,
                        StartSeconds = occurrence.AudioStart?.TotalSeconds ?? 0,
                        EndSeconds = occurrence.AudioEnd?.TotalSeconds ?? 0,
                        BoundaryConfidence = window.BoundaryConfidence,
                        SimilarityPercent = comparison.SimilarityPercent,
                        NeedsReview = comparison.ShouldReview,
                        Label = comparison.Label,
                        SentenceText = occurrence.SentenceText,
                        ReferenceKind = "Natural Guide"
                    });
                }
                catch (Exception ex)
                {
                    // A failed analysis counts as needing review and adds a row without confidence
                    // or similarity values.
                    result.ReviewCount++;
                    result.Rows.Add(new PronunciationRegressionRow
                    {
                        Term = term.Written,
                        OccurrenceNumber = occurrence.OccurrenceNumber,
                        StartSeconds = occurrence.AudioStart?.TotalSeconds ?? 0,
                        EndSeconds = occurrence.AudioEnd?.TotalSeconds ?? 0,
                        NeedsReview = true,
                        Label = $"Could not analyse — {ex.Message}",
                        SentenceText = occurrence.SentenceText,
                        ReferenceKind = "Natural Guide"
                    });
                }
            }
        }
        // Pass requires both zero missing guides and zero flagged occurrences.
        result.Pass = result.MissingGuideCount == 0 && result.ReviewCount == 0;
        result.Guidance = result.Pass
            ? "No acoustic outlier was detected against the saved Natural Guides. This is a regression aid, not phoneme recognition; final high-value names may still be listened to when editorial risk warrants it."
            : "Review only the flagged occurrences. Prefer spoken game/video/interview references for game-specific names, then repair the affected sentence/chapter rather than regenerating the full narration.";
        return result;
    }

    /// <summary>
    /// Adds at most one queue row for a contract, on the whole item when panel is null or on one
    /// panel, whose zero-based index becomes a one-based "/panelN" suffix.
    /// </summary>
    private void AddContractRow(List<HighRiskReviewRow> rows, FcProject project, FcTimelineItem item, FcPanelSource? panel,
        int panelIndex, FcVisualContract contract, FcSyncLock? sync, FcRenderedVerification? rendered, string? preview,
        IReadOnlyList<McpAlignmentCue> cues, bool includeVerified, bool includeTierB)
    {
        // The tier and the verification check decide inclusion before any timing work is done.
        var tier = DetermineRiskTier(contract);
        if (tier == "C" || (tier == "B" && !includeTierB)) return;
        var segmentId = panel == null ? item.Id : $"{item.Id}/panel{panelIndex + 1}";
        var current = panel == null
            ? RenderedVerificationIntegrity.IsCurrent(rendered, item, preview)
            : RenderedVerificationIntegrity.IsCurrent(rendered, item, panel, panelIndex, preview);
        if (current && !includeVerified) return;

        var cue = FindBestCue(item, contract, cues);
        // The cue window is clipped to the item's span. For an item at 20–26 s and a cue at 18–24
        // s, the window becomes 20–24 s.
        var start = Math.Max(item.TimelineStart, cue?.StartSeconds ?? item.TimelineStart);
        var end = Math.Min(item.TimelineStart + item.Duration, cue?.EndSeconds ?? item.TimelineStart + item.Duration);
        // A window of 50 ms or less falls back to the whole item span.
        if (end <= start + 0.05) { start = item.TimelineStart; end = item.TimelineStart + item.Duration; }
        // A verified sync lock whose alignment method is forced takes precedence over the cue
        // window.
        var forced = sync?.Verified == true && IsForced(sync.AlignmentMethod);
        var probe = (start + end) / 2;
        var timingMethod = "narration cue";
        if (forced)
        {
            // The window is padded 0.75 s before and 0.95 s after the locked word. A word at
            // 22.0–22.4 s in an item spanning 20–26 s gives a window of 21.25–23.35 s and a probe
            // at 22.2 s.
            start = Math.Max(item.TimelineStart, sync!.NarrationWordStart - 0.75);
            end = Math.Min(item.TimelineStart + item.Duration, sync.NarrationWordEnd + 0.95);
            if (end <= start + 0.05) { start = item.TimelineStart; end = item.TimelineStart + item.Duration; }
            probe = Math.Clamp((sync.NarrationWordStart + sync.NarrationWordEnd) / 2, start, end);
            timingMethod = sync.AlignmentMethod;
        }
        else if (cue != null)
        {
            // Without a forced lock, the method looks for forced word timings inside the cue (with
            // 50 ms tolerance) that also overlap the item. Words matching a contract keyword rank
            // first, then the word closest to the cue midpoint.
            var important = ImportantTokens(contract);
            var word = project.NarrationWordTimings
                .Where(x => x.StartSeconds >= cue.StartSeconds - 0.05 && x.EndSeconds <= cue.EndSeconds + 0.05)
                .Where(x => IsForced(x.AlignmentMethod))
                .Where(x => x.StartSeconds < item.TimelineStart + item.Duration && x.EndSeconds > item.TimelineStart)
                .Select(x => new { Word = x, Score = important.Contains(NormalizeToken(x.Word)) ? 1 : 0 })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => Math.Abs((x.Word.StartSeconds + x.Word.EndSeconds) / 2 - (cue.StartSeconds + cue.EndSeconds) / 2))
                .FirstOrDefault();
            // A word is used only when it matches a keyword; a nearby word without a keyword match
            // leaves the cue window unchanged.
            if (word != null && word.Score > 0)
            {
                forced = true;
                probe = (word.Word.StartSeconds + word.Word.EndSeconds) / 2;
                // The keyword window is padded 0.80 s before and 1.00 s after the word and clipped
                // to the item.
                start = Math.Max(item.TimelineStart, word.Word.StartSeconds - 0.80);
                end = Math.Min(item.TimelineStart + item.Duration, word.Word.EndSeconds + 1.00);
                timingMethod = word.Word.AlignmentMethod + " / contract keyword";
            }
        }

        // A panel row keeps the panel's source id even when it is blank, whereas an item row drops
        // a blank source id.
        var sourceIds = panel != null
            ? new List<string?> { panel.SourceId }
            : new[] { item.SourceId }.Where(x => !string.IsNullOrWhiteSpace(x)).Cast<string?>().ToList();
        // The review bounds are clamped again so that ReviewStart never precedes the item and
        // ReviewEnd is at least 50 ms after start. Status and SuggestedAction follow the same
        // three cases: verified, no preview, or awaiting pixel review.
        rows.Add(new HighRiskReviewRow
        {
            SegmentId = segmentId,
            ParentSegmentId = item.Id,
            RiskTier = tier,
            RiskReason = RiskReason(contract, tier),
            TimelineStart = item.TimelineStart,
            TimelineEnd = item.TimelineStart + item.Duration,
            ReviewStart = Math.Max(item.TimelineStart, start),
            ReviewEnd = Math.Max(start + 0.05, end),
            ProbeTime = Math.Clamp(probe, item.TimelineStart, item.TimelineStart + item.Duration),
            Narration = cue?.Narration ?? contract.NarrationText,
            RequiredContext = contract.RequiredContext,
            MustShow = contract.MustShow.ToList(),
            Reject = contract.Reject.ToList(),
            SourceIds = sourceIds,
            ForcedAlignmentAnchored = forced,
            TimingMethod = timingMethod,
            RenderedVerifiedCurrent = current,
            Status = current ? "verified" : preview == null ? "needs_preview" : "needs_encoded_pixel_review",
            SuggestedAction = current
                ? "No action unless narration/visuals change."
                : preview == null
                    ? "Build Preview once."
                    : "Inspect get_high_risk_review_item for this exact narration window. PASS only if the encoded pixels visibly satisfy MUST SHOW and avoid REJECT."
        });
    }

    /// <summary>
    /// Considers only cues that list the item's id. They are ranked by how many cue tokens also
    /// occur in the contract narration, with repeats counted each time, then by overlap with the
    /// item span. Returns null when no cue lists the item.
    /// </summary>
    private static McpAlignmentCue? FindBestCue(FcTimelineItem item, FcVisualContract contract, IReadOnlyList<McpAlignmentCue> cues)
    {
        var candidates = cues.Where(x => x.SegmentIds.Contains(item.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0) return null;
        var targetTokens = Tokens(contract.NarrationText).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return candidates.Select(c => new { Cue = c, TextScore = Tokens(c.Narration).Count(targetTokens.Contains), Overlap = Math.Max(0, Math.Min(c.EndSeconds, item.TimelineStart + item.Duration) - Math.Max(c.StartSeconds, item.TimelineStart)) })
            .OrderByDescending(x => x.TextScore).ThenByDescending(x => x.Overlap).Select(x => x.Cue).FirstOrDefault();
    }

    private static string DetermineRiskTier(FcVisualContract contract)
    {
        // Hard evidence, a semantic-review flag or any required action makes the contract Tier A
        // outright.
        if (contract.HardEvidenceRequired || contract.SemanticReviewRequired || !string.IsNullOrWhiteSpace(contract.RequiredAction)) return "A";
        var text = string.Join(" ", new[] { contract.NarrationText, contract.RequiredContext, contract.RequiredAction, contract.ObjectTarget,
            string.Join(" ", contract.MustShow), string.Join(" ", contract.Reject) }.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();
        // Matching is by substring on the lowercased joined text, so "mod" also matches inside
        // longer words. " ui " matches only where spaces surround it within the joined text.
        if (new[] { "mechanic", "battle", "combat", "menu", " ui ", "map", "mod", "texture", "party control", "party-control", "light", "shadow", "puzzle",
            "cover", "weak point", "safe zone", "gauge", "ship battle", "before", "after", "split", "comparison", "cinematic", "fmv", "freeze", "kick", "bomb" }
            .Any(text.Contains)) return "A";
        // Any must-show item or any source restriction puts an otherwise unflagged contract into
        // Tier B; all other contracts are Tier C.
        if (contract.MustShow.Count > 0 || contract.AllowedSourceIds.Count > 0 || contract.PreferredSourceIds.Count > 0) return "B";
        return "C";
    }

    private static string RiskReason(FcVisualContract contract, string tier)
    {
        // The checks follow the same order as DetermineRiskTier. Contracts made Tier A by a
        // required action or by a keyword both get the third reason.
        if (tier == "A") return contract.HardEvidenceRequired ? "Literal visual/action proof required."
            : contract.SemanticReviewRequired ? "Narration makes a concrete visual claim that must be confirmed in encoded pixels."
            : "Mechanic/mod/UI/comparison-style claim where same-game B-roll is not enough.";
        return "Game/source-specific claim; confirm the correct subject but do not spend Tier-A time on it.";
    }

    /// <summary>
    /// Narration text is excluded here. Tokens are normalised and kept only at four or more
    /// characters, so "weak-point" becomes "weakpoint" and "map" is dropped.
    /// </summary>
    private static HashSet<string> ImportantTokens(FcVisualContract contract) =>
        Tokens(string.Join(" ", new[] { contract.RequiredAction, contract.RequiredContext, contract.ObjectTarget, string.Join(" ", contract.MustShow) }.Where(x => !string.IsNullOrWhiteSpace(x))))
            .Select(NormalizeToken).Where(x => x.Length >= 4).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null text yields no tokens.
    /// </summary>
    private static IEnumerable<string> Tokens(string? text) => WordRegex.Matches(text ?? "").Cast<Match>().Select(x => x.Value);
    /// <summary>
    /// Removes every character that is not a letter or digit and lowercases the rest, so "Boss's"
    /// becomes "bosss".
    /// </summary>
    private static string NormalizeToken(string value) => new(value.Where(char.IsLetterOrDigit).ToArray().Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Treats any method name containing "forced" or "mms_fa", ignoring case, as forced alignment.
    /// </summary>
    private static bool IsForced(string? method) => !string.IsNullOrWhiteSpace(method) && (method.Contains("forced", StringComparison.OrdinalIgnoreCase) || method.Contains("mms_fa", StringComparison.OrdinalIgnoreCase));
    private static bool ContainsTerm(string text, string term) => Regex.IsMatch(text, BoundaryPattern(term), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Subtitle blocks are separated by blank lines, and the first line containing "--&gt;" is the
    /// timing line. The text lines after it are joined with spaces to form the sentence, and every
    /// match in that sentence gets the whole cue's start and end. Occurrence numbers run across the
    /// whole file starting at 1.
    /// </summary>
    private static IReadOnlyList<PronunciationOccurrence> ParseOccurrences(string term, string audioPath, string srtText)
    {
        var occurrences = new List<PronunciationOccurrence>();
        var pattern = new Regex(BoundaryPattern(term), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var blocks = srtText.Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
        var occurrence = 0;
        foreach (var block in blocks)
        {
            var lines = block.Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            var timing = Array.FindIndex(lines, x => x.Contains("-->", StringComparison.Ordinal));
            // Blocks without a timing line, or with more than one arrow on it, are skipped.
            if (timing < 0) continue;
            var parts = lines[timing].Split("-->", StringSplitOptions.TrimEntries);
            if (parts.Length != 2) continue;
            var sentence = string.Join(" ", lines.Skip(timing + 1)).Trim();
            var matches = pattern.Matches(sentence).Cast<Match>().ToArray();
            if (matches.Length == 0) continue;
            var start = TimeSpan.FromSeconds(ParseSrtTime(parts[0]));
            // Only the first space-separated token after the arrow is parsed as the end time, so
            // any text following the timestamp is ignored.
            var end = TimeSpan.FromSeconds(ParseSrtTime(parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]));
            foreach (var match in matches)
            {
                occurrence++;
                occurrences.Add(new PronunciationOccurrence(0, "Final narration", occurrence, sentence, match.Index,
                    match.Length, 0, sentence.Length, audioPath, start, end, "final narration"));
            }
        }
        return occurrences;
    }

    /// <summary>
    /// Lookarounds are added only on sides where the term starts or ends with a letter or digit,
    /// and underscore also counts as a word character. For example, "Tifa" does not match inside
    /// "Tifas", and a term ending in "+" gets no suffix guard.
    /// </summary>
    private static string BoundaryPattern(string term)
    {
        var escaped = Regex.Escape(term);
        var prefix = term.Length > 0 && char.IsLetterOrDigit(term[0]) ? @"(?<![\p{L}\p{N}_])" : "";
        var suffix = term.Length > 0 && char.IsLetterOrDigit(term[^1]) ? @"(?![\p{L}\p{N}_])" : "";
        return $"{prefix}{escaped}{suffix}";
    }

    private static double ParseSrtTime(string value)
    {
        // "00:01:02,500" yields 3600·0 + 60·1 + 2.5 = 62.5 seconds. Input without exactly three
        // colon parts returns 0, and any part that fails to parse counts as 0.
        var parts = value.Trim().Replace(',', '.').Split(':');
        if (parts.Length != 3) return 0;
        int.TryParse(parts[0], out var h); int.TryParse(parts[1], out var m); double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s);
        return h * 3600 + m * 60 + s;
    }

    /// <summary>
    /// Returns null for a blank value or for any exception during resolution. Rooted paths are made
    /// absolute and others are resolved against the workspace; the file is not checked for
    /// existence.
    /// </summary>
    private string? ResolveOptional(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try { return Path.IsPathRooted(value) ? Path.GetFullPath(value) : _workspace.Resolve(value); }
        catch { return null; }
    }
}
