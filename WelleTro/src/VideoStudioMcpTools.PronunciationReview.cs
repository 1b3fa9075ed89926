/*
 * Exposes pronunciation-review tools to a Model Context Protocol client. They close queued
 * research requests, turn a short narration take into a guide, audit the script for risky terms,
 * list where a term occurs in the attached subtitles, record "pronounces fine" decisions, and save
 * the narration script. Two ignore lists are involved: a global one in NarrationProviderSettings
 * and a per-project one on a render-ready project document. Reads of the project list swallow load
 * failures, but project-scoped writes require a render-ready project. A pending research request
 * for a term acts as a gate: a guide for that term is only staged, and the term cannot be
 * dismissed as fine.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace WelleTro;

public static partial class VideoStudioMcpTools {

    /// <summary>
    /// Looks the request up with the list flag set to true, where the other tools pass false. Only
    /// the "completed" status needs evidence: either a saved entry with a valid guide for the term,
    /// or the term on the global or project ignore list.
    /// </summary>
    [McpServerTool(Name = "complete_pronunciation_research_request", ReadOnly = false, Destructive = false, Idempotent = true, UseStructuredContent = true), Description("Marks one queued Research + Auto Learn request failed/cancelled, or records completion only after WELTETEC can verify that the term already has a saved Natural Guide / explicit user review. A generated take alone is not sufficient evidence.")]
    public static ChatGptPronunciationResearchRequest CompletePronunciationResearchRequest(
        [Description("Request ID from get_pending_pronunciation_research_requests.")] string request_id,
        [Description("completed, failed, or cancelled.")] string status,
        [Description("Short explanation, especially on failure.")] string message = "") {
        Workspace workspace = McpBridgeRuntime.RequireWorkspace();
        // The ID match ignores case. An ID the project's list does not return throws before
        // anything is changed.
        var current = ChatGptPronunciationResearchRequestService.List(workspace.ProjectFile, true)
            .FirstOrDefault(x => string.Equals(x.Id, request_id, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Pronunciation research request '{request_id}' is not part of the current project.");
        // A null status becomes empty. Any value other than "completed", including empty, skips
        // the evidence check and is passed to Complete unchanged.
        status = (status ?? "").Trim().ToLowerInvariant();
        if (status == "completed") {
            var settings = NarrationProviderSettings.Load();
            // The settings entry must match the term case-insensitively and also pass
            // HasValidGuide; a text-only rule for the term does not count.
            bool hasGuide = settings.Pronunciations.Any(x =>
                string.Equals(x.Written, current.Term, StringComparison.OrdinalIgnoreCase) &&
                NarrationPronunciationTakeService.HasValidGuide(x));
            bool ignored = settings.PronunciationReviewIgnored.Any(x => string.Equals(x, current.Term, StringComparison.OrdinalIgnoreCase));
            // The project list is only read when the global list has not already ignored the term.
            if (!ignored) {
                // Any failure while loading the project is swallowed, leaving the result from the
                // global list, so an unreadable project file does not block completion.
                try {
                    var projectDocument = ProjectDocument.Load(workspace.ProjectFile);
                    if (projectDocument.Kind == ProjectRecipeKind.RenderReady && projectDocument.RenderProject is not null) {
                        var projectIgnored = projectDocument.RenderProject.PronunciationReviewIgnored;
                        // A null project list gives null here, and "== true" turns that into
                        // false.
                        ignored = projectIgnored?.Any(x => string.Equals(x, current.Term, StringComparison.OrdinalIgnoreCase)) == true;
                    }
                } catch { }
            }
            // Completion is rejected unless at least one kind of evidence exists. Nothing is
            // written before this throw.
            if (!hasGuide && !ignored) {
                throw new InvalidOperationException($"Research + Auto Learn for '{current.Term}' cannot be marked completed manually. Save a Natural Guide that passed the enforced spoken-reference comparison, explicitly review the term in the UI, or mark the request failed/cancelled.");
            }
        }
        // Passes the stored request ID rather than the caller's string, so differences in case
        // between the two do not matter downstream.
        var updated = ChatGptPronunciationResearchRequestService.Complete(current.Id, status, message);
        McpActivityRelay.Publish($"[ChatGPT] Pronunciation Research + Auto Learn {updated.Status}: {updated.Term}. {updated.Message}",
            "mcp.activity", workspace.ProjectFile);
        return updated;
    }

    /// <summary>
    /// Validates the take, then takes one of two paths. If a research request is pending for the
    /// term, the guide is only staged after three gates. Otherwise the take becomes a global guide
    /// immediately.
    /// </summary>
    [McpServerTool(Name = "set_pronunciation_guide_from_take", ReadOnly = false, Destructive = false, Idempotent = false, UseStructuredContent = true), Description("Uses one SHORT isolated Narration Take as a Natural Guide. For an explicit pending Research + Auto Learn request, the source reference must already be user-approved and the take must pass the acoustic reference gate; this call then STAGES the guide candidate and stops for user Play Guide / Approve Guide in Pronunciation Review. Without a pending research request, it saves the take directly as a GLOBAL Natural Guide.")]
    public static PronunciationGuideMutationResult SetPronunciationGuideFromTake(
        [Description("Written term used in scripts, e.g. Legaia.")] string written,
        [Description("Narration Take ID containing the correct isolated pronunciation.")] string take_id,
        [Description("Optional hidden speak-as spelling. Defaults to the take's selection text.")] string speak_as = "",
        [Description("Optional delivery rate for the pronunciation rule, 0.75-1.50.")] double speech_rate = 1.0,
        [Description("Optional description of the part that is wrong, e.g. 'gai vowel' or 'pause between letters'. Stored with the global rule and surfaced to future Research + Auto Learn.")] string problem_part = "",
        [Description("Optional stress/emphasis instruction, e.g. 'stress LEG, keep gaia light'. Stored with the global rule and surfaced to future Research + Auto Learn.")] string stress_hint = "") {
        if (string.IsNullOrWhiteSpace(written)) throw new ArgumentException("written is required.");
        var workspace = McpBridgeRuntime.RequireWorkspace();
        // The take ID match ignores case. The audio file must exist on disk before any text checks
        // run.
        var take = NarrationTakeService.Load(workspace).FirstOrDefault(x => string.Equals(x.Id, take_id, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"Narration take '{take_id}' was not found.");
        string audio = NarrationTakeService.ResolveAudio(workspace, take);
        if (!File.Exists(audio)) throw new FileNotFoundException("Narration take audio is missing.", audio);
        // Performance directives are stripped first, so they count toward neither the length nor
        // the word limits.
        string source = NarrationTextProcessor.RemovePerformanceDirectives(take.SelectionText ?? "").Trim();
        // A null separator array splits on any whitespace. For example, "Rim Elm" is 2 words and
        // passes, while "Hello there." fails on the '.' even though it is short.
        int sourceWordCount = source.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Length;
        // Accepts 1–120 characters, at most 8 words, and no sentence punctuation or line breaks;
        // anything else is treated as a full sentence and rejected.
        if (source.Length == 0 || source.Length > 120 ||
            sourceWordCount > 8 || source.IndexOfAny(new[] { '.', '?', '!', ';', '\n', '\r' }) >= 0) {
            throw new InvalidOperationException("Natural Guides must come from a short isolated pronunciation take, not a complete sentence. Generate takes using only the desired speak-as word/phrase, audition them, then promote the correct one.");
        }
        // A blank or whitespace-only speak_as falls back to the cleaned selection text. The
        // 120-character limit is checked again because a caller-supplied value bypasses the
        // earlier check.
        string speak = string.IsNullOrWhiteSpace(speak_as) ? source : speak_as.Trim();
        if (speak.Length == 0 || speak.Length > 120) throw new InvalidOperationException("speak_as must be a word or short phrase.");

        // The pending request is matched against the trimmed term, ignoring case; the first match
        // decides the branch.
        var pending = ChatGptPronunciationResearchRequestService.List(workspace.ProjectFile, false)
            .FirstOrDefault(x => string.Equals(x.Term, written.Trim(), StringComparison.OrdinalIgnoreCase));
        PronunciationGuideMutationResult saveResult;
        if (pending is not null) {
            var reference = PronunciationReferenceService.Get(written);
            // The three gates run in order: the reference audio must exist on disk, the user must
            // have approved the reference, and this exact take must hold a strong validated match.
            // The first failing gate throws.
            if (reference is null || string.IsNullOrWhiteSpace(reference.AudioPath) || !File.Exists(reference.AudioPath)) {
                throw new InvalidOperationException($"Research + Auto Learn for '{written}' cannot proceed without a spoken reference. Find/import a short reliable source clip first.");
            }
            if (!pending.ReferenceApproved) {
                throw new InvalidOperationException($"The spoken reference for '{written}' is ready but has not been approved by the user yet. Stop here and let the user Play Reference / Approve Reference in Pronunciation Review before generating or promoting a guide candidate.");
            }
            if (!PronunciationReferenceService.IsStrongValidatedMatch(written, take.Id, out var match)) {
                throw new InvalidOperationException($"Research + Auto Learn for '{written}' still needs review. The selected take has not passed the enforced acoustic reference gate (requires strong_match with isolated target, overall >= 88% and acoustic >= 86%). Run start_compare_pronunciation_reference_to_take for this exact take; if it does not pass, generate another take instead of accepting it.");
            }
            // In this branch nothing is written to the global pronunciation settings. Rates at or
            // below zero become 1.0 and the rest are clamped into 0.75–1.5, so 2.0 is stored as
            // 1.5 and 0.5 as 0.75.
            ChatGptPronunciationResearchRequestService.StageGuideCandidate(written.Trim(), workspace.ProjectFile, take.Id, speak,
                Math.Clamp(speech_rate <= 0 ? 1 : speech_rate, 0.75, 1.5), problem_part, stress_hint);
            McpActivityRelay.Publish($"[ChatGPT] Pronunciation guide candidate ready for user audition: {written.Trim()} • take {take.Id}.",
                "mcp.activity", workspace.ProjectFile);
            saveResult = new PronunciationGuideMutationResult {
                Written = written.Trim(),
                SpeakAs = speak,
                Mode = "guide_candidate",
                Scope = "pending_user_approval",
                SourceTakeId = take.Id,
                Message = "Candidate passed the acoustic gate and is staged. Stop here: the user must Play Guide / Approve Guide in Pronunciation Review before it is saved globally."
            };
        } else {
            // Upserts the entry by trimmed term, ignoring case. An existing entry is updated in
            // place and keeps its original Written casing.
            var settings = NarrationProviderSettings.Load();
            var entry = settings.Pronunciations.FirstOrDefault(x => string.Equals(x.Written, written.Trim(), StringComparison.OrdinalIgnoreCase));
            if (entry is null) {
                entry = new NarrationPronunciationEntry { Written = written.Trim() };
                settings.Pronunciations.Add(entry);
            }
            entry.SpeakAs = speak;
            entry.SpeechRate = Math.Clamp(speech_rate <= 0 ? 1 : speech_rate, 0.75, 1.5);
            // A null or blank hint clears any previous value instead of leaving it alone.
            entry.ProblemPart = (problem_part ?? "").Trim();
            entry.StressHint = (stress_hint ?? "").Trim();
            // Runs before settings.Save, so any change it makes to the entry is persisted by that
            // save.
            NarrationPronunciationTakeService.SaveNaturalGuide(entry, audio);
            settings.Save();
            // The returned count of completed requests is only used in the activity message.
            int autoLearnCompleted = ChatGptPronunciationResearchRequestService.CompletePendingForTerm(entry.Written, "completed",
                $"Global Natural Guide saved from narration take {take.Id}.", workspace.ProjectFile);
            McpActivityRelay.Publish($"[ChatGPT] Global Natural Guide saved: {entry.Written} -> {entry.SpeakAs}. Auto Learn request(s) completed: {autoLearnCompleted}.",
                "mcp.activity", workspace.ProjectFile);
            saveResult = new PronunciationGuideMutationResult {
                Written = entry.Written,
                SpeakAs = entry.SpeakAs,
                Mode = "natural_guide",
                Scope = "global",
                SourceTakeId = take.Id,
                Message = "Saved as a global Natural Guide. Future projects will reuse this pronunciation automatically."
            };
        }
        return saveResult;
    }

    /// <summary>
    /// Builds a read-only report. It merges both ignore lists, finds candidate terms in the script,
    /// counts saved guides and exact-audio locks, lists text-only rules the script uses, lists
    /// pending research terms, counts title-colon risks, and turns those counts into
    /// recommendations.
    /// </summary>
    [McpServerTool(Name = "narration_quality_review", ReadOnly = true, Destructive = false, Idempotent = true, UseStructuredContent = true), Description(
        "MCP narration quality gate to run BEFORE final narration/preview. It identifies unresolved names/acronyms/stylised terms, text-only rules that still need audio validation, and title-colon pause risks. Resolve risky terms in one batch; for game-specific names/characters/towns prefer spoken game/video/interview references, then audition in sentence context, establish GLOBAL Natural Guides, and review sentence performance/emotion before accepting narration.")]
    public static NarrationQualityReviewResult NarrationQualityReview() {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        var load = NarrationScriptService.Load(workspace);
        // A missing script becomes empty, so every search below still runs and simply finds
        // nothing.
        string script = load.Text ?? "";
        var settings = NarrationProviderSettings.Load();
        var projectIgnored = new List<string>();
        // A failed or non-render-ready project load leaves the project ignore list empty instead
        // of failing the review.
        try {
            var projectDocument = ProjectDocument.Load(workspace.ProjectFile);
            if (projectDocument.Kind == ProjectRecipeKind.RenderReady && projectDocument.RenderProject is not null) {
                projectIgnored = projectDocument.RenderProject.PronunciationReviewIgnored ?? new List<string>();
            }
        } catch { }
        // The union is deduplicated ignoring case, so a term in both lists appears once.
        var ignored = settings.PronunciationReviewIgnored
            .Concat(projectIgnored)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var candidates = PronunciationPreflightService.FindCandidates(script, settings.Pronunciations, ignored).ToList();
        // These two counts cover every global rule, not just the rules this script uses.
        int naturalGuides = settings.Pronunciations.Count(NarrationPronunciationTakeService.HasValidGuide);
        int exactLocks = settings.Pronunciations.Count(NarrationPronunciationTakeService.HasValidLock);
        // A rule is text-only when it has neither a valid guide nor a lock, is not ignored, and
        // its term appears in the script. The check is a case-insensitive substring test, so "Elm"
        // also counts inside "Elmwood".
        var textOnly = settings.Pronunciations
            .Where(x => !NarrationPronunciationTakeService.HasValidGuide(x) &&
                        !NarrationPronunciationTakeService.HasValidLock(x) &&
                        !string.IsNullOrWhiteSpace(x.Written) &&
                        !ignored.Contains(x.Written, StringComparer.OrdinalIgnoreCase) &&
                        script.Contains(x.Written, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Written)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var pendingResearch = ChatGptPronunciationResearchRequestService.List(workspace.ProjectFile, false)
            .Select(x => x.Term)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Directives are stripped before counting, so colons inside them are not reported.
        int titleColonRisks = NarrationTextProcessor.CountTitleColonSpeechRisks(NarrationTextProcessor.RemovePerformanceDirectives(script));

        // Recommendations are appended in a fixed order. The sentence-review entry and the
        // occurrence-audit entry are added unconditionally, so the list always has at least two
        // items.
        var recommendations = new List<string>();
        if (pendingResearch.Count > 0) {
            recommendations.Add("Research + Auto Learn is explicitly pending for: " + string.Join(", ", pendingResearch) +
                                ". Resolve those queued user requests before full/chapter narration generation.");
        }
        if (candidates.Count > 0) {
            recommendations.Add("Resolve ambiguous terms in one batch before final generation. For game-specific names, characters and towns, prefer spoken game footage, official/interview audio or reliable video discussion over dictionaries/orthographic guessing; then audition only ambiguous terms, listen in a full sentence, and save the correct GLOBAL Natural Guide.");
        }
        if (textOnly.Count > 0) {
            recommendations.Add("Audio-validate text-only pronunciation rules used by this script. Promote a correct audition to a Natural Guide so repeated occurrences cannot drift between sentences.");
        }
        recommendations.Add("Review the narration script sentence-by-sentence for intended performance/emotion. Use WELTETEC performance directives and audition replacement sentence takes for lines whose delivery sounds generic, over-excited, flat, or otherwise wrong.");
        if (titleColonRisks > 0) {
            recommendations.Add("WELTETEC will automatically suppress title-style colon pauses in speech (for example Radiant Historia: Perfect Chronology) while restoring the colon in subtitles.");
        }
        recommendations.Add("After narration is attached, use get_pronunciation_occurrences for repeated sensitive terms and listen to each returned range with get_project_audio_clip. If an occurrence differs or sounds wrong, regenerate/approve that sentence or establish a GLOBAL Natural Guide before preview approval.");

        // RequiresDeliveryJudgement depends only on whether the script has non-blank text, not on
        // any of the counts.
        return new NarrationQualityReviewResult {
            ProjectFile = workspace.ProjectFile,
            ScriptFile = load.CanonicalPath,
            PronunciationCandidateCount = candidates.Count,
            PronunciationCandidates = candidates,
            GlobalPronunciationRuleCount = settings.Pronunciations.Count,
            SavedNaturalGuideCount = naturalGuides,
            SavedExactAudioCount = exactLocks,
            TextOnlyPronunciationCount = textOnly.Count,
            TextOnlyPronunciations = textOnly,
            PendingPronunciationResearchCount = pendingResearch.Count,
            PendingPronunciationResearchTerms = pendingResearch,
            TitleColonSpeechCleanupCount = titleColonRisks,
            RequiresDeliveryJudgement = !string.IsNullOrWhiteSpace(script),
            Recommendations = recommendations
        };
    }

    /// <summary>
    /// Reads the attached SRT file and returns one entry for each whole-word match of the term,
    /// carrying that cue's start and end seconds and its joined text.
    /// </summary>
    [McpServerTool(Name = "get_pronunciation_occurrences", ReadOnly = true, Destructive = false, Idempotent = true, UseStructuredContent = true), Description(
        "After narration has been generated/attached, returns every subtitle cue containing a term plus its exact narration-audio time range. ChatGPT should use these ranges with get_project_audio_clip to LISTEN to repeated names/acronyms and verify they actually sound consistent; if one differs, regenerate/approve that sentence or establish a GLOBAL Natural Guide.")]
    public static PronunciationOccurrenceListResult GetPronunciationOccurrences(
        [Description("Written term to audit, e.g. Legaia or FES.")] string term) {
        // Converts "HH:MM:SS,mmm" to seconds. For example, "00:01:02,500" becomes "00:01:02.500",
        // which gives h=0, m=1, sec=2.5, for 62.5 seconds. Any value without exactly three parts
        // returns 0, and a part that fails to parse contributes 0.
        static double ParseSrtTime(string value) {
            var parts = value.Trim().Replace(',', '.').Split(':');
            if (parts.Length != 3) return 0;
            double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double sec);
            int.TryParse(parts[0], out int h);
            int.TryParse(parts[1], out int m);
            return h * 3600.0 + m * 60.0 + sec;
        }

        term = (term ?? "").Trim();
        if (term.Length == 0) throw new ArgumentException("term is required.");
        var workspace = McpBridgeRuntime.RequireWorkspace();
        // Unlike the review tool, this load is not wrapped, so a load failure reaches the caller.
        var document = ProjectDocument.Load(workspace.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
            throw new InvalidOperationException("Pronunciation occurrence review requires a render-ready project.");
        var project = document.RenderProject;
        if (string.IsNullOrWhiteSpace(project.Narration) || string.IsNullOrWhiteSpace(project.Subtitles)) {
            throw new InvalidOperationException("The project does not yet have attached narration WAV/SRT. Generate narration first, then audit repeated pronunciation occurrences.");
        }
        // Stored paths are resolved against the workspace for the file checks. The result still
        // reports the stored values.
        string narrationPath = workspace.Resolve(project.Narration);
        string subtitlesPath = workspace.Resolve(project.Subtitles);
        if (!File.Exists(narrationPath) || !File.Exists(subtitlesPath)) {
            throw new FileNotFoundException("Attached narration WAV/SRT could not be found.");
        }

        string escaped = System.Text.RegularExpressions.Regex.Escape(term);
        // Only anchor an end as a word boundary when that end of the term is a
        // letter or digit, so names ending in punctuation still match.
        bool anchorStart = char.IsLetterOrDigit(term[0]);
        bool anchorEnd = char.IsLetterOrDigit(term[^1]);
        // Letters, digits and underscore count as word characters. For example, "FES" matches in
        // "FES," but not inside "FESTIVAL", while a term ending in '.' is only anchored at its
        // start.
        var regex = new System.Text.RegularExpressions.Regex(
            (anchorStart ? @"(?<![\p{L}\p{N}_])" : "") + escaped + (anchorEnd ? @"(?![\p{L}\p{N}_])" : ""),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        var occurrences = new List<PronunciationOccurrenceResult>();
        // Line endings are normalised to '\n' so that cues can be separated by blank lines on any
        // platform.
        string srt = System.IO.File.ReadAllText(subtitlesPath).Replace("\r\n", "\n").Replace('\r', '\n');
        // A separator line containing spaces is not empty, so the cues on either side of it stay
        // in one chunk.
        var subtitleCues = srt.Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
        int occurrenceNumber = 0;
        foreach (string cue in subtitleCues) {
            // Blank lines are dropped. The cue's number line before the timing line is ignored,
            // and every line after the timing line is joined with spaces into the sentence.
            var lines = cue.Split('\n').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            int timingIndex = Array.FindIndex(lines, x => x.Contains("-->", StringComparison.Ordinal));
            if (timingIndex < 0) continue;
            var times = lines[timingIndex].Split("-->", StringSplitOptions.TrimEntries);
            if (times.Length != 2) continue;
            string sentence = string.Join(" ", lines.Skip(timingIndex + 1)).Trim();
            int matchesInText = regex.Matches(sentence).Count;
            if (matchesInText == 0) continue;
            double start = ParseSrtTime(times[0]);
            // Only the first token after "-->" is parsed, so anything after the end time on that
            // line is skipped.
            double end = ParseSrtTime(times[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]);
            // A cue containing the term twice yields two entries with the same range. The
            // numbering starts at 1 and continues across cues.
            for (int i = 0; i < matchesInText; i++) {
                occurrenceNumber++;
                occurrences.Add(new PronunciationOccurrenceResult {
                    OccurrenceNumber = occurrenceNumber,
                    StartSeconds = Math.Max(0, start),
                    EndSeconds = Math.Max(start, end),
                    SentenceText = sentence
                });
            }
        }
        return new PronunciationOccurrenceListResult {
            Term = term,
            NarrationAudio = project.Narration,
            Subtitles = project.Subtitles,
            Count = occurrences.Count,
            Occurrences = occurrences
        };
    }

    /// <summary>
    /// Adds a term to, or removes it from, the global or project ignore list. A "pronounces_fine"
    /// decision is refused while the term has a pending research request, and after saving it
    /// completes any pending requests for the term.
    /// </summary>
    [McpServerTool(Name = "set_pronunciation_review_decision", ReadOnly = false, Destructive = false, Idempotent = true, UseStructuredContent = true), Description(
        "Marks a pronunciation-review candidate as pronounces_fine or reopens it. Use scope=global only after ChatGPT/user has enough confidence that the term does not need a guide in future projects; scope=project affects only the current .ftproject.")]
    public static PronunciationReviewDecisionResult SetPronunciationReviewDecision(
        [Description("Candidate term.")] string term,
        [Description("pronounces_fine or review.")] string decision,
        [Description("global or project.")] string scope = "project") {
        term = (term ?? "").Trim();
        if (term.Length == 0) throw new ArgumentException("term is required.");
        decision = (decision ?? "").Trim().ToLowerInvariant();
        // Only a null scope defaults to "project"; an explicit empty string fails the check below.
        scope = (scope ?? "project").Trim().ToLowerInvariant();
        if (decision is not ("pronounces_fine" or "review")) throw new InvalidOperationException("decision must be pronounces_fine or review.");
        if (scope is not ("global" or "project")) throw new InvalidOperationException("scope must be global or project.");

        // The current project file may be blank or missing, in which case the pending-request
        // guard below is skipped.
        string projectFile = McpBridgeRuntime.CurrentProjectFile;
        // The guard applies only to "pronounces_fine". Reopening a term with "review" is always
        // allowed.
        if (decision == "pronounces_fine" && !string.IsNullOrWhiteSpace(projectFile) && File.Exists(projectFile) &&
            ChatGptPronunciationResearchRequestService.List(projectFile, false).Any(x => string.Equals(x.Term, term, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidOperationException($"'{term}' has an explicit Research + Auto Learn request. MCP cannot dismiss it as Pronounces Fine without validated spoken-reference evidence. Resolve the research request with a strong acoustic reference comparison, or leave it for explicit user review.");
        }
        if (scope == "global") {
            var settings = NarrationProviderSettings.Load();
            // A set that ignores case makes Add and Remove idempotent, so repeating the call
            // changes nothing. The list is stored sorted.
            var ignored = new HashSet<string>(settings.PronunciationReviewIgnored, StringComparer.OrdinalIgnoreCase);
            if (decision == "pronounces_fine") ignored.Add(term); else ignored.Remove(term);
            settings.PronunciationReviewIgnored = ignored.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            settings.Save();
        } else {
            var workspace = McpBridgeRuntime.RequireWorkspace();
            var document = ProjectDocument.Load(workspace.ProjectFile);
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject is null)
                throw new InvalidOperationException("Project-scoped pronunciation review decisions require a render-ready project.");
            // A null project list is treated as empty, so the first decision creates the list.
            var ignored = new HashSet<string>(document.RenderProject.PronunciationReviewIgnored ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            if (decision == "pronounces_fine") ignored.Add(term); else ignored.Remove(term);
            document.RenderProject.PronunciationReviewIgnored = ignored.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            string backups = workspace.BackupsDir;
            Directory.CreateDirectory(backups);
            // The backup name is the project's base name, a second-resolution local timestamp, a
            // "_pronunciation_review" suffix, and the backup extension for this project type.
            string backup = Path.Combine(backups, $"{Path.GetFileNameWithoutExtension(workspace.ProjectFile)}_{DateTime.Now:yyyyMMdd_HHmmss}_pronunciation_review{ProjectFileTypes.BackupProjectExtension(workspace.ProjectFile)}");
            // The copy happens before the save, so the backup holds the content from before the
            // change. Overwrite is enabled for a clash within the same second.
            File.Copy(workspace.ProjectFile, backup, true);
            // Only the render project object is serialised back into the project file.
            FcJson.Save(workspace.ProjectFile, document.RenderProject);
            BridgeSharedState.NotifyProjectContentChanged(workspace.ProjectFile);
            // From here on, completion runs against the workspace's project file instead of the
            // bridge's current file.
            projectFile = workspace.ProjectFile;
        }
        if (decision == "pronounces_fine" && !string.IsNullOrWhiteSpace(projectFile) && File.Exists(projectFile)) {
            // Any count the service returns is discarded.
            ChatGptPronunciationResearchRequestService.CompletePendingForTerm(term, "completed", $"Pronunciation review concluded '{term}' does not need an audio guide.", projectFile);
        }
        return new PronunciationReviewDecisionResult {
            Term = term,
            Scope = scope,
            Decision = decision,
            Message = decision == "pronounces_fine" ? $"'{term}' will no longer appear in {scope} pronunciation review." : $"'{term}' is eligible for {scope} pronunciation review again."
        };
    }


    /// <summary>
    /// Saves the full script through the narration script service. It logs and publishes the
    /// returned path, then reports the chapters.
    /// </summary>
    [McpServerTool(Name = "set_narration_script", ReadOnly = false, Destructive = false, Idempotent = true, UseStructuredContent = true), Description(
        "Writes text directly into Narration Studio's canonical narration_script.md. An open Narration Studio watches this file and reloads external MCP changes when it has no unsaved local edit.")]
    public static NarrationScriptResult SetNarrationScript(
        [Description("Complete narration script. Markdown # Heading lines create chapters.")] string text) {
        var workspace = McpBridgeRuntime.RequireWorkspace();
        string file = NarrationScriptService.SaveCanonical(workspace, text);
        // Chapters are parsed from the text that was passed in, not reread from the saved file.
        // The returned Text is also that input.
        var chapters = NarrationChapterService.Parse(text);
        McpBridgeRuntime.Log("ChatGPT updated Narration Studio script: " + file);
        McpActivityRelay.Publish("[ChatGPT] Narration script saved: " + file, "mcp.activity", workspace.ProjectFile);
        return new NarrationScriptResult {
            File = file,
            Text = text,
            ChapterCount = chapters.Count,
            Chapters = chapters.Select(x => x.Title).ToList()
        };
    }
}
