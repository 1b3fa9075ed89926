/*
 * Queues pronunciation research requests for ChatGPT over the project's MCP route, then shows a
 * handoff dialog because a new ChatGPT turn must be started by the user. Status and review helpers
 * read the latest request for a term in the current project. Approval helpers move a request from
 * reference through guide candidate to completion, which writes a Natural Guide entry into the
 * global pronunciation settings and reloads the form's copy. Preview helpers render a term alone,
 * or inside its containing sentence with staged rules, into temporary WAVs, and a tested sentence
 * can become an approved take. Chapter and sentence helpers map caret or selection offsets onto
 * chapter spans and sentence bounds.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelleTro
{
    public sealed partial class NarrationStudioForm : ProfessionalForm
    {
        /// <summary>
        /// Single-term entry point; it goes through the batch path so trimming, de-duplication,
        /// queueing and the handoff dialog behave the same for one term as for many.
        /// </summary>
        private Task<string> QueuePronunciationResearchAsync(string term, string source, string problemPart = "", string stressHint = "")
        {
            return QueuePronunciationResearchBatchAsync(new[] { term }, source, problemPart, stressHint);
        }

        private Task<string> QueuePronunciationResearchBatchAsync(
            IReadOnlyList<string> terms,
            string source,
            string problemPart = "",
            string stressHint = "")
        {
            // This check runs before the terms are filtered, so a call without a workspace throws
            // even when every term is blank; callers must catch it.
            if (_workspace == null)
                throw new InvalidOperationException(
                    "Research + Auto Learn needs Narration Studio to be attached to an WELTETEC project so ChatGPT can generate/listen to audition takes through that project's MCP route.");

            // Blank entries are dropped, the rest trimmed, and case-insensitive duplicates removed
            // keeping the first spelling, so [" Xavier", "xavier", ""] becomes ["Xavier"].
            var normalized = terms.Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Nothing is queued and no dialog is shown; the message is the whole result.
            if (normalized.Length == 0)
                return Task.FromResult("No pronunciation terms were selected.");

            // ProjectFile can still be null, so the queue receives an empty string for the project
            // in that case.
            var project = _workspace?.ProjectFile ?? "";
            foreach (var item in normalized)
            {
                // One queue entry per term, each carrying the same source, problem part, stress
                // hint and this bridge instance's ID.
                ChatGptPronunciationResearchRequestService.Queue(
                    item, project, BridgeInstanceCoordinator.InstanceId, source, problemPart, stressHint);

                // Only non-blank clauses are kept; with a blank problem part and stress hint
                // "second syllable", the context is "Stress/emphasis: second syllable."
                var activityContext = string.Join(" ", new[]
                {
                    string.IsNullOrWhiteSpace(problemPart) ? "" : $"Problem part: {problemPart.Trim()}.",
                    string.IsNullOrWhiteSpace(stressHint) ? "" : $"Stress/emphasis: {stressHint.Trim()}."
                }.Where(x => x.Length > 0));

                // An empty project is published as null rather than as an empty string.
                McpActivityRelay.Publish(
                    $"[User request] Research + Auto Learn pronunciation: {item}. {activityContext} Research the real pronunciation when needed, prefer spoken source/video evidence for names, generate/listen/retry until pronunciation AND stress match, then save a GLOBAL Natural Guide.",
                    "mcp.activity",
                    string.IsNullOrWhiteSpace(project) ? null : project);
            }
            // The status label names the term when there is one and gives a count otherwise.
            _chatterAction.Text = normalized.Length == 1
                ? "Research + Auto Learn queued for ‘" + normalized[0] + "’."
                : $"Research + Auto Learn queued for {normalized.Length} pronunciation terms.";
            // The modal handoff dialog runs on the calling thread before the task is returned, so
            // the call blocks until the user answers.
            ShowPronunciationResearchChatGptHandoff(normalized);
            // The returned task is already complete; it carries only this confirmation text, not
            // any research outcome.
            return Task.FromResult(normalized.Length == 1
                ? "Queued ‘" + normalized[0] + "’ for ChatGPT Research + Auto Learn. If ChatGPT is not already actively working on this project, open a ChatGPT chat, connect/use the WELTETEC MCP integration, and send ‘go on’."
                : $"Queued {normalized.Length} terms for ChatGPT Research + Auto Learn. If ChatGPT is not already actively working on this project, open a ChatGPT chat, connect/use the WELTETEC MCP integration, and send ‘go on’.");
        }

        /// <summary>
        /// Copies a ready-made "go on" message to the clipboard, explains the manual next step, and
        /// opens ChatGPT in the browser if the user answers Yes.
        /// </summary>
        private void ShowPronunciationResearchChatGptHandoff(IReadOnlyList<string> terms)
        {
            var termLabel = terms.Count == 1 ? $"‘{terms[0]}’" : $"{terms.Count} pronunciation terms";
            try
            {
                // The copied text fits the "Send: go on" step the dialog describes below.
                Clipboard.SetText("Go on — process the pending WELTETEC Research + Auto Learn pronunciation request(s).");
            }
            catch
            {
                // Clipboard access is convenience only; the dialog still gives the next step.
            }

            var choice = MessageBox.Show(this,
                "Research + Auto Learn has been queued for " + termLabel + ".\n\n" +
                "WELTETEC cannot start a new ChatGPT turn by itself. If ChatGPT is not already actively working on this project, do this next:\n\n" +
                "1. Open ChatGPT.\n" +
                "2. Open or continue a chat with the WELTETEC MCP integration connected to this project.\n" +
                "3. Send: go on\n\n" +
                "ChatGPT will see the queued request, research the pronunciation, generate/listen/retry as needed, save the Natural Guide, and then continue the waiting narration workflow.\n\n" +
                "A ready-to-paste “go on” message has also been copied to the clipboard.\n\n" +
                "Open ChatGPT now?",
                "Research + Auto Learn queued",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            // No, or closing the dialog, ends the handoff here; the request stays queued.
            if (choice != DialogResult.Yes) return;

            try
            {
                // UseShellExecute must be true for a URL to open in the default browser, since on
                // .NET Core it defaults to false and starting a URL directly would fail.
                Process.Start(new ProcessStartInfo("https://chatgpt.com/") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A browser launch failure is reported to the user with the exception message
                // instead of being rethrown.
                MessageBox.Show(this,
                    "WELTETEC could not open the browser automatically. Open ChatGPT manually, connect/use the WELTETEC MCP integration, and send ‘go on’.\n\n" + ex.Message,
                    "WelleTro",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Returns the first status that applies, in precedence order: saved Natural Guide, saved
        /// Exact Audio lock, ignored for all projects, ignored for this project, then the latest
        /// research request; an empty string means none apply. Settings are read from disk on each
        /// call, not from the form's _settings copy.
        /// </summary>
        private string GetPronunciationAutoLearnStatus(string term)
        {
            var settings = NarrationProviderSettings.Load();
            var entry = settings.Pronunciations.FirstOrDefault(x => string.Equals(x.Written, term, StringComparison.OrdinalIgnoreCase));
            if (NarrationPronunciationTakeService.HasValidGuide(entry)) return "Natural Guide learned ✓";
            if (NarrationPronunciationTakeService.HasValidLock(entry)) return "Exact Audio saved ✓";
            if (settings.PronunciationReviewIgnored.Any(x => string.Equals(x, term, StringComparison.OrdinalIgnoreCase)))
                return "Fine — all projects ✓";
            if (LoadProjectPronunciationReviewIgnored().Any(x => string.Equals(x, term, StringComparison.OrdinalIgnoreCase)))
                return "Fine — this project ✓";

            // With no workspace the project passed is null.
            var latest = ChatGptPronunciationResearchRequestService.LatestForTerm(term, _workspace?.ProjectFile);
            if (latest == null) return "";

            // Status and phase are lowercased so the comparisons below ignore case.
            var status = latest.Status.ToLowerInvariant();
            if (status == "pending")
            {
                // Any pending phase not listed, including an empty one, reads as "Research
                // queued…".
                return latest.Phase.ToLowerInvariant() switch
                {
                    "reference_ready" => "Reference ready — listen / approve",
                    "reference_approved" => "Reference approved — waiting for guide candidate…",
                    "guide_ready" => "Guide candidate ready — listen / approve",
                    _ => "Research queued…"
                };
            }
            if (status == "failed") return "Auto Learn failed — review needed";
            if (status == "cancelled") return "Auto Learn cancelled — review needed";
            // A status other than pending, failed, cancelled or completed yields an empty string.
            return status == "completed" ? "Auto Learn completed ✓" : "";
        }

        /// <summary>
        /// Builds the data for the review UI, but only while the latest request for the term in
        /// this project is still pending; otherwise, or with no workspace or a blank term, it
        /// returns null.
        /// </summary>
        private PronunciationResearchReviewState? GetPronunciationResearchReviewState(string term)
        {
            if (_workspace == null || string.IsNullOrWhiteSpace(term))
                return null;

            var request = ChatGptPronunciationResearchRequestService.LatestForTerm(
                term, _workspace.ProjectFile);
            if (request == null || !string.Equals(request.Status, "pending", StringComparison.OrdinalIgnoreCase))
                return null;

            // The spoken reference is looked up by term alone, with no project argument.
            var reference = PronunciationReferenceService.Get(term);
            string? guidePath = null;
            // The guide path is filled only when the candidate take still exists and its resolved
            // audio is on disk; the candidate ID is reported even when the path stays null.
            if (!string.IsNullOrWhiteSpace(request.GuideCandidateTakeId))
            {
                var takes = NarrationTakeService.Load(_workspace);
                var guide = takes.FirstOrDefault(take => string.Equals(
                    take.Id, request.GuideCandidateTakeId, StringComparison.OrdinalIgnoreCase));
                if (guide != null)
                {
                    var resolved = NarrationTakeService.ResolveAudio(_workspace, guide);
                    if (File.Exists(resolved)) guidePath = resolved;
                }
            }

            // The reference label shows URL and span, e.g. StartSeconds 12.5 and DurationSeconds
            // 2.25 give "url @ 12.5-14.75s"; the reference audio path is passed only when that
            // file exists.
            return new PronunciationResearchReviewState(
                term,
                request.Phase,
                request.Message,
                request.ReferenceApproved,
                reference != null && File.Exists(reference.AudioPath) ? reference.AudioPath : null,
                reference == null ? null : $"{reference.Url} @ {reference.StartSeconds:0.###}-{reference.StartSeconds + reference.DurationSeconds:0.###}s",
                string.IsNullOrWhiteSpace(request.GuideCandidateTakeId) ? null : request.GuideCandidateTakeId,
                guidePath);
        }

        /// <summary>
        /// Returns false only when no project is open; a missing reference throws instead, so false
        /// never means the reference was rejected.
        /// </summary>
        private bool ApprovePronunciationResearchReference(string term)
        {
            if (_workspace == null) return false;
            var reference = PronunciationReferenceService.Get(term);
            if (reference == null || string.IsNullOrWhiteSpace(reference.AudioPath) || !File.Exists(reference.AudioPath))
                throw new InvalidOperationException("No saved spoken reference is ready for '" + term + "'.");

            // The approval is recorded before the activity message is published.
            ChatGptPronunciationResearchRequestService.ApproveReference(term, _workspace.ProjectFile);
            McpActivityRelay.Publish("[User] Pronunciation research reference approved: " + term + ".", "mcp.activity", _workspace.ProjectFile);
            return true;
        }

        /// <summary>
        /// Every guard throws except the missing-workspace case, so a true result means the guide
        /// was saved and the request completed.
        /// </summary>
        private bool ApprovePronunciationResearchGuide(string term)
        {
            if (_workspace == null) return false;
            var request = ChatGptPronunciationResearchRequestService.LatestForTerm(term, _workspace.ProjectFile)
                          ?? throw new KeyNotFoundException("No Research + Auto Learn request exists for '" + term + "'.");
            // The request must be pending, in phase guide_ready, and carry a candidate take ID;
            // any other state is refused.
            if (!string.Equals(request.Status, "pending", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(request.Phase, "guide_ready", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(request.GuideCandidateTakeId))
                throw new InvalidOperationException("No guide candidate is waiting for approval for '" + term + "'.");

            var take = NarrationTakeService.Load(_workspace).FirstOrDefault(x => string.Equals(x.Id, request.GuideCandidateTakeId, StringComparison.OrdinalIgnoreCase))
                       ?? throw new KeyNotFoundException("Guide candidate take '" + request.GuideCandidateTakeId + "' was not found.");
            var audio = NarrationTakeService.ResolveAudio(_workspace, take);
            if (!File.Exists(audio)) throw new FileNotFoundException("Guide candidate audio is missing.", audio);
            // The comparison against the spoken reference is checked again at approval time, and
            // its out detail is discarded.
            if (!PronunciationReferenceService.IsStrongValidatedMatch(term, take.Id, out _))
                throw new InvalidOperationException("The staged guide for '" + term + "' no longer has a passing spoken-reference comparison.");

            // Edits start from the settings on disk, not from the form's _settings, which is
            // reloaded from disk afterwards by RefreshPronunciationSettingsFromDisk.
            var settings = NarrationProviderSettings.Load();
            var entry = settings.Pronunciations.FirstOrDefault(x => string.Equals(x.Written, term, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                // Lookup compares the term as given, but a new entry stores it trimmed.
                entry = new NarrationPronunciationEntry { Written = term.Trim() };
                settings.Pronunciations.Add(entry);
            }
            // Without a staged spelling, SpeakAs falls back to the take's selection text with
            // performance directives removed, or to the term when that text is null.
            entry.SpeakAs = string.IsNullOrWhiteSpace(request.GuideCandidateSpeakAs)
                ? NarrationTextProcessor.RemovePerformanceDirectives(take.SelectionText ?? term).Trim()
                : request.GuideCandidateSpeakAs;
            // A rate of 0 or less becomes 1.0, then the value is held in 0.75–1.50: 2.0 becomes
            // 1.50 and 0.5 becomes 0.75.
            entry.SpeechRate = Math.Clamp(request.GuideCandidateSpeechRate <= 0 ? 1.0 : request.GuideCandidateSpeechRate, 0.75, 1.50);
            entry.ProblemPart = request.GuideCandidateProblemPart;
            entry.StressHint = request.GuideCandidateStressHint;
            // Called before settings.Save, so whatever it records on the entry is included in the
            // save.
            NarrationPronunciationTakeService.SaveNaturalGuide(entry, audio);
            settings.Save();
            // The request is completed only after the settings are saved.
            ChatGptPronunciationResearchRequestService.CompletePendingForTerm(
                term, "completed", "User auditioned and approved Natural Guide candidate " + take.Id + ".", _workspace.ProjectFile);
            RefreshPronunciationSettingsFromDisk();
            McpActivityRelay.Publish($"[User] Pronunciation Natural Guide approved and saved: {term} • take {take.Id}.", "mcp.activity", _workspace.ProjectFile);
            return true;
        }

        /// <summary>
        /// Replaces only the two pronunciation lists in _settings; entries are cloned so later
        /// edits to _settings do not alter the object just loaded.
        /// </summary>
        private void RefreshPronunciationSettingsFromDisk()
        {
            var disk = NarrationProviderSettings.Load();
            _settings.Pronunciations = disk.Pronunciations.Select(x => x.Clone()).ToList();
            _settings.PronunciationReviewIgnored = new List<string>(disk.PronunciationReviewIgnored);
        }

        /// <summary>
        /// Finds the first occurrence of the term in the full narration text, then the chapter and
        /// sentence around it; when the term is absent or outside every chapter body, the editor
        /// still opens with a null span and sentence.
        /// </summary>
        private async Task<bool> ReviewPronunciationCandidateAsync(string term)
        {
            var regex = BuildPronunciationOccurrenceRegex(term);
            var match = regex.Match(_chatterText.Text);
            NarrationChapterSpan? span = null;
            string? sentence = null;
            if (match.Success)
            {
                var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
                // The body end is inclusive, so a match starting exactly at the end of a body
                // still belongs to that chapter.
                span = spans.FirstOrDefault(x => match.Index >= x.BodyStart && match.Index <= x.BodyStart + x.BodyLength);
                if (span != null)
                {
                    // The match index becomes span-local, and a length of at least one keeps the
                    // sentence search anchored on the match.
                    var local = Math.Clamp(match.Index - span.BodyStart, 0, span.Text.Length);
                    var sentenceBounds = FindSentenceBounds(span.Text, local, Math.Max(1, match.Length));
                    sentence = span.Text.Substring(sentenceBounds.Start, sentenceBounds.Length).Trim();
                }
            }
            return await EditPronunciationTermAsync(term, span, sentence);
        }

        /// <summary>
        /// Decodes any input FFmpeg can read into a mono 24 kHz 16-bit PCM WAV with a unique temp
        /// name; the caller owns the returned file.
        /// </summary>
        private async Task<string> NormalizePronunciationReferenceAudioAsync(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("Pronunciation reference audio was not found.", sourcePath);
            if (string.IsNullOrWhiteSpace(_tools.FfmpegPath) || !File.Exists(_tools.FfmpegPath))
                throw new InvalidOperationException("FFmpeg is required to load pronunciation reference audio. Run Settings → Setup / Update Tools.");
            var temp = Path.Combine(Path.GetTempPath(), $"weltetec_pron_reference_{Guid.NewGuid():N}.wav");
            var args = new[] { "-hide_banner", "-loglevel", "error", "-y", "-i", sourcePath, "-vn", "-ac", "1", "-ar", "24000", "-c:a", "pcm_s16le", temp };
            var code = await _runner.RunAsync(_tools.FfmpegPath, args);
            // An output under 1024 bytes is rejected even when FFmpeg exits with 0; the partial
            // temp file is deleted on a best-effort basis before throwing.
            if (code != 0 || !File.Exists(temp) || new FileInfo(temp).Length < 1024)
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                throw new InvalidOperationException("FFmpeg could not decode the selected pronunciation reference audio.");
            }
            return temp;
        }

        /// <summary>
        /// Model falls back to "turbo" and language to "en" when nothing is selected.
        /// </summary>
        private async Task<string?> GeneratePronunciationPreviewAsync(string speakAs, double speechRate)
        {
            var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
            var language = _language.SelectedItem?.ToString() ?? "en";
            var reference = CurrentReferenceVoicePath();
            // Same rate rule as guide approval: 0 or less becomes 1.0, then the value is clamped
            // to 0.75–1.5.
            var clampedRate = Math.Clamp(speechRate <= 0 ? 1.0 : speechRate, 0.75, 1.5);

            // Rates within 0.005 of 1.0 leave the text unwrapped; others wrap it in rate markers
            // formatted with the invariant culture so the decimal is a dot, e.g. 1.2 gives
            // "[[fcvs-rate:1.2]]word[[/fcvs-rate]]".
            var rateText = Math.Abs(clampedRate - 1.0) < 0.005
                ? speakAs.Trim()
                : $"[[fcvs-rate:{clampedRate.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}]]{speakAs.Trim()}[[/fcvs-rate]]";
            // Only a blank speakAs at normal rate reaches null here, because the markers make any
            // wrapped text non-blank.
            if (string.IsNullOrWhiteSpace(rateText)) return null;

            // Previews go to a shared temp folder under a fresh GUID name, and this method does
            // not delete them.
            var dir = Path.Combine(Path.GetTempPath(), "WELTETEC_Pronunciation_Tests");
            Directory.CreateDirectory(dir);
            var output = Path.Combine(dir, "pronunciation_" + Guid.NewGuid().ToString("N") + ".wav");
            _chatterAction.Text = "Testing pronunciation with " + DisplayModelName(model) + "…";
            var generation = await GenerateTakeAudioWithShortLineGuardAsync(
                rateText, speakAs, model, language, reference, output,
                _settings.ChatterboxExpressiveness, _settings.ChatterboxCfgWeight,
                CancellationToken.None, progressPrefix: "Pronunciation test");
            // Audio with no segments or no output file counts as failure and throws rather than
            // returning null.
            if (generation.Segments.Count == 0 || !File.Exists(output))
                throw new InvalidOperationException("Chatterbox did not create pronunciation test audio.");
            _chatterAction.Text = "Pronunciation test ready.";
            return output;
        }

        /// <summary>
        /// Renders the whole sentence with the candidate spelling applied through a staged copy of
        /// the rules, and returns the WAV together with its subtitle file.
        /// </summary>
        private async Task<PronunciationSentenceTestResult> GeneratePronunciationSentencePreviewAsync(
            string sentence,
            string written,
            string speakAs,
            double speechRate)
        {
            var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
            var language = _language.SelectedItem?.ToString() ?? "en";
            var reference = CurrentReferenceVoicePath();

            // Cloning keeps the staged candidate out of the form's live pronunciation rules.
            var stagedRules = _settings.Pronunciations.Select(x => x.Clone()).ToList();
            var calibrationEntry = stagedRules.FirstOrDefault(x => string.Equals(x.Written, written, StringComparison.OrdinalIgnoreCase));
            if (calibrationEntry == null)
            {
                // A term with no existing rule gets a temporary entry holding only the candidate
                // spelling and rate.
                stagedRules.Add(new NarrationPronunciationEntry
                {
                    Written = written,
                    SpeakAs = speakAs,
                    SpeechRate = speechRate
                });
            }
            else
            {
                // The staged copy has its guide and locked-audio references cleared, so it carries
                // only the candidate spelling and rate.
                calibrationEntry.SpeakAs = speakAs;
                calibrationEntry.SpeechRate = speechRate;
                calibrationEntry.GuideTakeId = null;
                calibrationEntry.GuideAudioPath = null;
                calibrationEntry.LockedTakeId = null;
                calibrationEntry.LockedAudioPath = null;
            }

            // Empty output after processing throws instead of generating silence.
            var prepared = NarrationTextProcessor.PrepareForChatterbox(
                sentence, model, stagedRules, defaultPerformance: "Neutral");
            if (string.IsNullOrWhiteSpace(prepared)) throw new InvalidOperationException("The sentence is empty after pronunciation processing.");

            var dir = Path.Combine(Path.GetTempPath(), "WELTETEC_Pronunciation_Tests");
            Directory.CreateDirectory(dir);
            var output = Path.Combine(dir, "sentence_" + Guid.NewGuid().ToString("N") + ".wav");
            _chatterAction.Text = "Testing pronunciation in the containing sentence with " + DisplayModelName(model) + "…";
            var generation = await GenerateTakeAudioWithShortLineGuardAsync(
                prepared, sentence, model, language, reference, output,
                _settings.ChatterboxExpressiveness, _settings.ChatterboxCfgWeight,
                CancellationToken.None, progressPrefix: "Pronunciation sentence test");
            // Subtitles are written from the staged rules before any normalization.
            var srt = NarrationSubtitleService.WriteForGeneration(output, generation.Segments, stagedRules);
            // Normalization rewrites the WAV in place and runs only when the checkbox is set.
            if (_normalizeNarration.Checked)
                await NormalizeGeneratedAudioInPlaceAsync(output, generation.Segments, CancellationToken.None);
            _chatterAction.Text = "Sentence pronunciation test ready.";
            return new PronunciationSentenceTestResult(output, srt);
        }

        /// <summary>
        /// Copies a tested sentence WAV, and its subtitles if present, into the project's takes
        /// folder, records it as an approved take for the chapter, and then deletes the temporary
        /// test files.
        /// </summary>
        private void CommitPronunciationSentenceTake(NarrationChapterSpan span, string sentence, PronunciationSentenceTestResult test)
        {
            if (_workspace == null) throw new InvalidOperationException("Open an WELTETEC project to lock a tested sentence take.");
            if (!File.Exists(test.AudioPath)) throw new FileNotFoundException("The tested sentence audio is no longer available.", test.AudioPath);
            var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
            var chapterNeutral = NarrationTextProcessor.RemovePerformanceDirectives(span.Text);
            var neutralSentence = NarrationTextProcessor.RemovePerformanceDirectives(sentence);
            // Directives are stripped from both chapter and sentence so the sentence can be
            // matched as plain text; no match throws before any file is copied.
            var neutralChunk = NarrationTakeService.MatchSelectionToChunk(chapterNeutral, neutralSentence)
                              ?? throw new InvalidOperationException("WELTETEC could not map the tested sentence back to the narration chapter.");
            // The chunk text uses the form's current rules, not the staged rules from the sentence
            // test.
            var rendered = NarrationTextProcessor.PrepareForChatterbox(chapterNeutral, model, _settings.Pronunciations);
            var renderedChunk = NarrationTakeService.MapNeutralChunkToCurrent(chapterNeutral, rendered, neutralChunk);
            var storedSentence = NarrationTextProcessor.PrepareForChatterbox(neutralSentence, model, _settings.Pronunciations, defaultPerformance: "Neutral");
            var takesFolder = NarrationScriptService.TakesFolder(_workspace);
            // The slug takes the first five words, e.g. "The river was calm today again." gives
            // "The_river_was_calm_today".
            var slug = string.Join("_", sentence.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(5));
            // A millisecond timestamp plus UniquePath keeps repeated commits from overwriting an
            // earlier take.
            var destination = UniquePath(Path.Combine(takesFolder, FcHash.SafeFileName("take_" + slug + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")) + ".wav"));
            File.Copy(test.AudioPath, destination, true);
            string? destinationSrt = null;
            // The subtitle copy shares the WAV's base name with a .srt extension.
            if (!string.IsNullOrWhiteSpace(test.SubtitlePath) && File.Exists(test.SubtitlePath))
            {
                destinationSrt = Path.ChangeExtension(destination, ".srt");
                File.Copy(test.SubtitlePath, destinationSrt, true);
            }
            var take = new NarrationTakeEntry
            {
                ChapterTitle = span.Title,
                ChapterOrder = span.Order,
                SelectionText = sentence.Trim(),
                ProviderText = storedSentence,
                ChunkText = renderedChunk,
                AudioFile = NarrationTakeService.StorePath(_workspace, destination),
                SubtitleFile = string.IsNullOrWhiteSpace(destinationSrt) ? null : NarrationTakeService.StorePath(_workspace, destinationSrt),
                Performance = "Neutral",
                GenerationModel = model,
                Approved = false
            };
            // Add returns the stored take, whose Id is needed to approve it in a separate step.
            take = NarrationTakeService.Add(_workspace, take);
            NarrationTakeService.SetApproved(_workspace, take.Id, true);
            _log("✓ Narration take created and approved: " + destination);
            _lastSelectionText = sentence.Trim();
            _lastSelectionAudioPath = destination;
            SetLastAudio(destination);
            // Temp files are removed last, and a failed delete is ignored because the copies
            // already exist.
            try { File.Delete(test.AudioPath); } catch { }
            try { if (!string.IsNullOrWhiteSpace(test.SubtitlePath) && File.Exists(test.SubtitlePath)) File.Delete(test.SubtitlePath); } catch { }
        }

        /// <summary>
        /// In chapter-only view the selection lives in _chapterText, so its offset is clamped to
        /// the body and shifted by BodyStart; otherwise the full-text selection must fall inside a
        /// chapter body, end inclusive.
        /// </summary>
        private bool TryGetActiveSelectionChapter(out NarrationChapterSpan span, out int fullSelectionStart)
        {
            span = null!;
            fullSelectionStart = 0;
            var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
            if (spans.Count == 0) return false;
            // A stale or negative chapter view index falls through to the full-text lookup.
            if (IsChapterOnlyView && _chapterViewIndex >= 0 && _chapterViewIndex < spans.Count)
            {
                span = spans[_chapterViewIndex];
                fullSelectionStart = span.BodyStart + Math.Clamp(_chapterText.SelectionStart, 0, span.BodyLength);
                return true;
            }
            fullSelectionStart = Math.Clamp(_chatterText.SelectionStart, 0, _chatterText.TextLength);
            var selectionStart = fullSelectionStart;
            span = spans.FirstOrDefault(x => selectionStart >= x.BodyStart && selectionStart <= x.BodyStart + x.BodyLength);
            return span != null;
        }

        /// <summary>
        /// Unlike the selection lookup, this matches the whole section, so a caret on a chapter
        /// heading still finds the chapter.
        /// </summary>
        private bool TryGetCaretChapter(out NarrationChapterSpan span, out int localCaret)
        {
            span = null!;
            localCaret = 0;
            var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
            if (spans.Count == 0) return false;
            if (IsChapterOnlyView && _chapterViewIndex >= 0 && _chapterViewIndex < spans.Count)
            {
                span = spans[_chapterViewIndex];
                localCaret = Math.Clamp(_chapterText.SelectionStart, 0, span.Text.Length);
                return true;
            }
            var caret = Math.Clamp(_chatterText.SelectionStart, 0, _chatterText.TextLength);
            span = spans.FirstOrDefault(x => caret >= x.SectionStart && caret <= x.SectionStart + x.SectionLength);
            if (span == null) return false;
            // A caret before the body maps to 0; with BodyStart 40, caret 35 gives 0 and caret 52
            // gives 12.
            localCaret = caret <= span.BodyStart ? 0 : Math.Clamp(caret - span.BodyStart, 0, span.Text.Length);
            return true;
        }

        /// <summary>
        /// Widens a position or selection to the surrounding sentence and returns its start and
        /// length with surrounding whitespace trimmed; empty text gives (0, 0).
        /// </summary>
        private static (int Start, int Length) FindSentenceBounds(string text, int start, int selectionLength = 0)
        {
            if (string.IsNullOrEmpty(text)) return (0, 0);
            start = Math.Clamp(start, 0, text.Length);
            int selectionEnd = Math.Clamp(start + Math.Max(0, selectionLength), 0, text.Length);
            int s = start;
            // The scan goes back to just after the previous '.', '!', '?' or newline.
            while (s > 0)
            {
                char c = text[s - 1];
                if (c == '.' || c == '!' || c == '?' || c == '\n') break;
                s--;
            }
            while (s < text.Length && char.IsWhiteSpace(text[s])) s++;
            // The forward scan starts at the selection end, so a selection spanning several
            // sentences stays whole.
            int e = Math.Max(start, selectionEnd);
            while (e < text.Length)
            {
                // The terminator is included, along with closing quotes or parentheses right after
                // it; e.g. "Hi. Go home! Ok" from offset 5 gives (4, 8), which is "Go home!".
                char c = text[e++];
                if (c == '.' || c == '!' || c == '?')
                {
                    while (e < text.Length && (text[e] == '"' || text[e] == '\'' || text[e] == '”' || text[e] == '’' || text[e] == ')')) e++;
                    break;
                }
                // A single newline continues the sentence, but a blank line (two newlines) ends
                // it.
                if (c == '\n' && e < text.Length && text[e] == '\n') break;
            }
            while (e > s && char.IsWhiteSpace(text[e - 1])) e--;
            return (s, Math.Max(0, e - s));
        }

        /// <summary>
        /// Plays the assembled narration through the preview player; every failure is logged with
        /// the full exception and shown to the user instead of propagating.
        /// </summary>
        private void PlayAllNarration()
        {
            try
            {
                string? audio = FindWholeNarrationAudio();
                if (string.IsNullOrWhiteSpace(audio) || !File.Exists(audio))
                    throw new InvalidOperationException("Generate Narration first. Play All uses the assembled narration preview (or the narration currently attached to the project).");
                // The play call is passed as a delegate so StartNarrationPreviewWithRetry can call
                // it again.
                StartNarrationPreviewWithRetry(audio, () => _audioPreview.Play(audio));
                _lastAudio.Text = "Playing all narration: " + Path.GetFileName(audio);
            }
            catch (Exception ex)
            {
                _log("Narration Play All error: " + ex);
                MessageBox.Show(this,
                    "Narration preview could not start.\n\n" + ex.Message,
                    "WelleTro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
