/*
 * Generates narration audio without the interactive UI. It reads the workspace narration script,
 * renders the whole script, a selection, or each chapter through either the qwen or the chatterbox
 * runtime, writes SRT sidecars from the returned timing segments, optionally normalizes loudness,
 * and records the result in the project file or the take history. The constructor loads provider
 * settings once and overlays the project's voice profile on them, and every later call reads that
 * same mutable _settings instance. GenerateTextAsync is the shared path: it picks the provider and
 * model, prepares the provider text, derives sampling and cache namespaces, and calls the runtime.
 * Chapter runs stage each output in temporary files, promote them only after they succeed, then
 * reload the project before attaching the parts and assembling them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// Headless narration automation used by the Windows MCP endpoint.  It reuses the exact local
/// provider configuration, Chatterbox runtime, subtitle timing, cache keys, narration-take history,
/// project model, and normalization logic used by the interactive Narration studio.
/// </summary>
public sealed class NarrationAutomationService {
    /// <summary>
    /// Supplies Root, ProjectFile and the folder helpers behind every output path; relative asset
    /// paths written to the project are computed against its Root.
    /// </summary>
    private readonly Workspace _workspace;
    /// <summary>
    /// A null FfmpegPath makes normalization and the Closing post-process return early, so
    /// generation still succeeds without FFmpeg.
    /// </summary>
    private readonly ToolLocator _tools;
    private readonly Action<string> _log;
    private readonly ChatterboxRuntimeService _runtime;
    private readonly QwenRuntimeService _qwen;
    /// <summary>
    /// Loaded once in the constructor and then overwritten by ApplyProjectNarrationVoice; project
    /// voice edits made after this service is constructed are not seen by later generations.
    /// </summary>
    private readonly NarrationProviderSettings _settings;
    /// <summary>
    /// Used here only to run the FFmpeg pass for Closing deliveries.
    /// </summary>
    private readonly ProcessRunner _runner;

    public NarrationAutomationService(Workspace workspace, ToolLocator tools, Action<string> log, ChatterboxRuntimeService runtime, QwenRuntimeService qwen) {
        _workspace = workspace; _tools = tools; _log = log; _runtime = runtime; _qwen = qwen;
        // Settings must be loaded before the project profile is overlaid, because the overlay
        // falls back to these global values field by field.
        _settings = NarrationProviderSettings.Load();
        ApplyProjectNarrationVoice(_settings);
        _runner = new ProcessRunner(log);
    }

    // Whole-script and chapter automation both use the active render-ready project's voice
    // profile, falling back to Settings when the project has none.
    private void ApplyProjectNarrationVoice(NarrationProviderSettings settings) {
        try {
            // Without a project file there is no profile to restore, so the global settings stay
            // untouched and nothing is logged.
            if (!File.Exists(_workspace.ProjectFile)) return;
            var document = ProjectDocument.Load(_workspace.ProjectFile);
            // The property pattern binds profile only when RenderProject and its NarrationVoice
            // are both non-null; any other project kind keeps the global settings.
            if (document.Kind != ProjectRecipeKind.RenderReady || document.RenderProject?.NarrationVoice is not { } profile) return;
            // Any provider value other than a case-insensitive "qwen", including null or unknown
            // names, maps to "chatterbox".
            settings.Provider = string.Equals(profile.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? "qwen" : "chatterbox";
            // A blank profile language keeps the global language; this one field feeds both
            // providers, because GenerateTextAsync reads it for qwen as well.
            settings.ChatterboxLanguage = string.IsNullOrWhiteSpace(profile.Language) ? settings.ChatterboxLanguage : profile.Language;
            if (!string.IsNullOrWhiteSpace(profile.ReferenceAudio)) {
                // Relative reference paths resolve against the workspace root, so "voices/a.wav"
                // under root C:\w becomes C:\w\voices\a.wav, while rooted paths are only
                // canonicalized.
                settings.ChatterboxReferenceAudio = Path.IsPathRooted(profile.ReferenceAudio)
                    ? Path.GetFullPath(profile.ReferenceAudio)
                    : Path.GetFullPath(Path.Combine(_workspace.Root, profile.ReferenceAudio));
            }
            // Only the active provider's tuning is copied, so the other provider's global settings
            // are left as they were.
            if (string.Equals(settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase)) {
                settings.QwenModel = string.IsNullOrWhiteSpace(profile.Model) ? settings.QwenModel : profile.Model;
                // Only a null transcript falls back to the global one; an empty string from the
                // profile replaces it.
                settings.QwenReferenceTranscript = profile.ReferenceTranscript ?? settings.QwenReferenceTranscript;
                // Unlike model and language, these sampling values are copied without a blank or
                // range check; BuildQwenDeliverySampling clamps them later only when a delivery
                // variant is given.
                settings.QwenXVectorOnly = profile.QwenXVectorOnly;
                settings.QwenTemperature = profile.QwenTemperature;
                settings.QwenTopP = profile.QwenTopP;
                settings.QwenTopK = profile.QwenTopK;
                settings.QwenRepetitionPenalty = profile.QwenRepetitionPenalty;
                settings.QwenMaxNewTokens = profile.QwenMaxNewTokens;
            } else {
                settings.ChatterboxModel = string.IsNullOrWhiteSpace(profile.Model) ? settings.ChatterboxModel : profile.Model;
                settings.ChatterboxExpressiveness = profile.Expressiveness;
                settings.ChatterboxCfgWeight = profile.CfgWeight;
            }
            _log($"Narration automation: using project {settings.Provider} voice profile ({profile.Model}, {settings.ChatterboxLanguage}, {settings.ChatterboxReferenceAudio ?? "no reference"}).");
        } catch (Exception ex) {
            _log("Narration automation: could not restore project voice profile; using global defaults. " + ex.Message);
        }
    }

    /// <summary>
    /// Sends the full script text as one generation rather than per chapter; the chapter parse is
    /// used only for the count in the result.
    /// </summary>
    public async Task<NarrationAutomationResult> GenerateWholeScriptAsync(bool useAsProjectNarration, CancellationToken ct) {
        var loaded = NarrationScriptService.Load(_workspace);
        // A missing script file and a whitespace-only script are both rejected before any output
        // path is created.
        if (!loaded.Exists || string.IsNullOrWhiteSpace(loaded.Text)) throw new InvalidOperationException("Narration script is empty. Set it with set_narration_script first.");
        string prefix = string.Equals(_settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? "qwen" : "chatterbox";
        // The timestamp has one-second resolution, so UniquePath appends _2, _3 and so on when two
        // runs land in the same second.
        string output = UniquePath(Path.Combine(NarrationScriptService.NarrationFolder(_workspace), $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss}.wav"));
        var result = await GenerateTextAsync(loaded.Text, output, ct).ConfigureAwait(false);
        // The SRT is written from the raw generation segments before normalization runs on the
        // WAV.
        string srtPath = NarrationSubtitleService.WriteForGeneration(output, result.Segments, _settings.Pronunciations);
        if (_settings.NormalizeProjectNarration) {
            // Passing false keeps the dynamic range guard on for chatterbox chunk normalization,
            // matching chapter generation rather than auditions.
            await NormalizeInPlaceAsync(output, result.Segments, ct, false).ConfigureAwait(false);
        }
        // Attaching replaces any chapter parts in the project with this single WAV/SRT pair.
        if (useAsProjectNarration) AttachWholeNarration(output, srtPath);
        return new NarrationAutomationResult("full", output, srtPath, NarrationChapterService.Parse(loaded.Text).Count,
            useAsProjectNarration ? "Generated and attached project narration." : "Generated narration WAV + SRT.");
    }

    /// <summary>
    /// A null delivery means the current settings provider and model, with no tone directive or
    /// Closing post-process.
    /// </summary>
    public Task<NarrationAutomationResult> GenerateSelectionAsync(string selectionText, CancellationToken ct) =>
        GenerateSelectionVariantAsync(selectionText, null, ct);

    public async Task<NarrationAutomationResult> GenerateSelectionVariantAsync(string selectionText, NarrationDeliveryVariant? delivery, CancellationToken ct) {
        if (string.IsNullOrWhiteSpace(selectionText)) throw new InvalidOperationException("selection_text is empty.");
        // The name prefix is the first five whitespace-separated words joined by underscores, so
        // "Hello there, my old friend today" gives "Hello_there,_my_old_friend" before
        // SafeFileName cleans it.
        string prefix = string.Join("_", selectionText.Split([' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Take(5));
        // Every delivery field that changes the render goes into the suffix, so variants of the
        // same selection get distinct file names.
        string deliverySuffix = delivery is null ? "" : "_" + FcHash.SafeFileName($"{delivery.Provider}_{delivery.Model}_{delivery.Tone}_{delivery.Intensity}");
        // Millisecond timestamps keep rapid successive takes apart; UniquePath still covers exact
        // collisions.
        string output = UniquePath(Path.Combine(NarrationScriptService.TakesFolder(_workspace), FcHash.SafeFileName($"take_{prefix}{deliverySuffix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}") + ".wav"));
        // No chapter is passed, so a selection never gets approved-take replacement or a tone
        // inferred from chapter text.
        var result = await GenerateTextAsync(selectionText, output, ct, null, delivery).ConfigureAwait(false);
        // The Closing post-process runs before the SRT is written, so the subtitles use the
        // slowed, retimed segments it returns.
        if (delivery is not null && string.Equals(NarrationTextProcessor.NormalizePerformancePreset(delivery.Tone), "closing", StringComparison.OrdinalIgnoreCase)) {
            result = await ApplyClosingDeliveryPostProcessAsync(output, result, ct).ConfigureAwait(false);
        }
        string srtPath = NarrationSubtitleService.WriteForGeneration(output, result.Segments, _settings.Pronunciations);
        // Make only this trial audition comparable inside the active project. Approval still
        // happens through the existing non-destructive take-history workflow and never auto-renders.
        if (_settings.NormalizeProjectNarration) {
            // Passing true turns off the dynamic range guard for chatterbox auditions, so a
            // standalone take keeps its performance dynamics.
            await NormalizeInPlaceAsync(output, result.Segments, ct, true).ConfigureAwait(false);
        }
        // The take is stored unapproved; approving it is left to the take-history workflow.
        var entry = RegisterSelectionTake(selectionText, output, srtPath, delivery);
        // Label describes the variant in the message; without a delivery the text falls back to
        // "current provider".
        string offered = delivery?.Label ?? "current provider";
        return new NarrationAutomationResult("selection", output, srtPath, 0,
            $"Generated a non-destructive {offered} selection take + SRT and registered it in Narration Takes.", entry.Id);
    }

    public async Task<NarrationAutomationResult> GenerateAllChaptersAndUseAsync(
        CancellationToken ct,
        Action<int, int, string>? progress = null) {
        // This first kind check fails fast before any slow generation; the same check runs again
        // after the loop because the project may change meanwhile.
        var initialDocument = ProjectDocument.Load(_workspace.ProjectFile);
        if (initialDocument.Kind != ProjectRecipeKind.RenderReady)
            throw new InvalidOperationException("Chapter narration can be attached only to a render-ready format-2 project.");
        var loaded = NarrationScriptService.Load(_workspace);
        if (!loaded.Exists || string.IsNullOrWhiteSpace(loaded.Text))
            throw new InvalidOperationException("Narration script is empty. Set it with set_narration_script first.");
        // Materialized once, so the loop, the progress total and the parts list below all use the
        // same chapter set.
        var chapters = NarrationChapterService.Parse(loaded.Text).ToList();
        if (chapters.Count == 0)
            throw new InvalidOperationException("Narration script contains no speakable text.");
        // Freeze the exact reviewed source before generation. Edits while a slow chapter is being
        // generated cannot alter the already-running item or earlier staged outputs.
        NarrationScriptService.SaveCanonical(_workspace, loaded.Text);

        var parts = new List<FcNarrationPart>(chapters.Count);
        string chapterDir = NarrationScriptService.ChaptersFolder(_workspace);
        foreach (var chapter in chapters) {
            ct.ThrowIfCancellationRequested();
            // Progress reports the chapter's own Order, not a loop index, together with the total
            // count and the title.
            progress?.Invoke(chapter.Order, chapters.Count, chapter.Title);
            // Final names come from SafeStem, so regenerating a chapter overwrites its previous
            // WAV/SRT pair in place.
            string wav = Path.Combine(chapterDir, chapter.SafeStem + ".wav");
            string srt = Path.Combine(chapterDir, chapter.SafeStem + ".srt");
            // The dot prefix and random GUID keep staged files apart from final outputs and from
            // other runs; a failed chapter leaves its earlier promoted pair untouched.
            string tempWav = Path.Combine(chapterDir, "." + chapter.SafeStem + "_" + Guid.NewGuid().ToString("N") + ".wav");
            // The SRT promotion below expects the sidecar at the temporary WAV's path with an .srt
            // extension.
            string tempSrt = Path.ChangeExtension(tempWav, ".srt");
            try {
                var result = await GenerateTextAsync(chapter.Text, tempWav, ct, chapter).ConfigureAwait(false);
                // Record SRT offsets before normalization, then produce the final RIFF data after
                // every normalization/chunk artifact is complete. Stage files prevent a failed item
                // from leaving a truncated chapter only because its sidecar was already promoted.
                NarrationSubtitleService.WriteForGeneration(tempWav, result.Segments, _settings.Pronunciations);
                // Normalization runs after the SRT has been written, so subtitle timing comes from
                // the unnormalized generation segments.
                if (_settings.NormalizeProjectNarration) await NormalizeInPlaceAsync(tempWav, result.Segments, ct, false).ConfigureAwait(false);
                // Only qwen chapters patch approved takes after generation; chatterbox chapters
                // receive them earlier, as replacement takes inside GenerateTextAsync.
                if (string.Equals(_settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase)) {
                    // The default model matches GenerateTextAsync, so the prepared text used for
                    // take matching is the same text the provider received.
                    string mcpModel = string.IsNullOrWhiteSpace(_settings.QwenModel) ? "qwen3-tts-0.6b-base" : _settings.QwenModel;
                    string mcpProviderText = NarrationTextProcessor.PrepareForChatterbox(chapter.Text, mcpModel, _settings.Pronunciations);
                    var approvedTakes = NarrationTakeService.ApprovedForChapter(_workspace, chapter, mcpProviderText);
                    if (approvedTakes.Count > 0) {
                        // Patch every applicable approved take into the generated chapter; any
                        // shortfall aborts instead of silently replacing an approved take.
                        int preserved = await new ApprovedNarrationTakePatchService(_workspace, _tools, _log)
                            .TryPatchExistingChapterAsync(tempWav, tempSrt, mcpProviderText, approvedTakes, _settings.Pronunciations, ct).ConfigureAwait(false);
                        // When fewer takes are inserted than were approved, the exception skips
                        // promotion and the finally block removes the staged files, so the
                        // previous chapter output is kept.
                        if (preserved != approvedTakes.Count)
                            throw new InvalidOperationException($"Approved narration take preservation failed for chapter '{chapter.Title}': {preserved}/{approvedTakes.Count} applicable approved takes were inserted. WELTETEC refused to attach narration rather than silently replace an approved take.");
                        _log($"✓ Narration MCP: chapter {chapter.Order:00} preserved all {preserved} approved provider-mixed take(s) exactly.");
                    }
                }
                // Overwrite is true, so promotion replaces an earlier chapter pair with the newly
                // generated one.
                File.Move(tempWav, wav, true); File.Move(tempSrt, srt, true);
                _log($"Narration MCP: chapter {chapter.Order:00}/{chapters.Count} generated — {chapter.Title}");
            } finally {
                // After a successful promotion the temporary files no longer exist; after a
                // failure they are deleted, and delete errors are swallowed so they never hide the
                // original exception.
                try { if (File.Exists(tempWav)) File.Delete(tempWav); } catch { }
                try { if (File.Exists(tempSrt)) File.Delete(tempSrt); } catch { }
            }
        }

        // This reloads the project after the slow generation loop, so project edits made while
        // chapters were generating are kept by the save below.
        var document = ProjectDocument.Load(_workspace.ProjectFile);
        // Repeated because the project file was reloaded and could have changed kind while
        // chapters were generating.
        if (document.Kind != ProjectRecipeKind.RenderReady)
            throw new InvalidOperationException("Chapter narration can be attached only to a render-ready format-2 project.");
        // A RenderReady document is assumed to carry a non-null RenderProject.
        var project = document.RenderProject!;
        // The parts list is rebuilt from the chapter set, replacing any earlier parts; paths are
        // stored relative to the workspace root with forward slashes.
        project.NarrationParts = chapters.Select(chapter => new FcNarrationPart {
            Order = chapter.Order,
            Label = chapter.Title,
            Asset = Path.GetRelativePath(_workspace.Root, Path.Combine(chapterDir, chapter.SafeStem + ".wav")).Replace('\\', '/'),
            SubtitleAsset = Path.GetRelativePath(_workspace.Root, Path.Combine(chapterDir, chapter.SafeStem + ".srt")).Replace('\\', '/')
        }).ToList();
        // Marks the project as built from parts, the reverse of AttachWholeNarration, which clears
        // the parts and turns this flag off.
        project.AutoBuildNarration = true;
        // Persist the chapter parts before assembly.
        FcJson.Save(_workspace.ProjectFile, project);
        // The project has already been saved with the parts at this point, so a failed assembly
        // still leaves them attached in the project file before the exception is thrown.
        var assembled = await new NarrationAssemblyService(_workspace, _tools, _log)
            .EnsureBuiltAsync(project, true, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("WELTETEC could not assemble generated narration chapters.");
        BridgeSharedState.NotifyProjectContentChanged(_workspace.ProjectFile);
        return new NarrationAutomationResult("chapters", assembled.AudioPath, assembled.SubtitlePath, chapters.Count,
            $"Generated {chapters.Count} chapter WAV/SRT pairs and attached final narration.");
    }

    /// <summary>
    /// Shared generation path. A delivery variant overrides the settings provider and model, a
    /// chapter enables tone inference and approved-take replacement, and the output WAV is written
    /// by the chosen runtime.
    /// </summary>
    private async Task<ChatterboxRuntimeService.ChatterboxGenerationResult> GenerateTextAsync(string text, string output, CancellationToken ct, NarrationChapter? chapter = null, NarrationDeliveryVariant? delivery = null) {
        // Delivery provider wins over the settings provider; either way, anything other than
        // "qwen" means "chatterbox".
        string provider = delivery is not null ? (string.Equals(delivery.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? "qwen" : "chatterbox")
            : string.Equals(_settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? "qwen" : "chatterbox";
        string? model = delivery?.Model;
        // A blank model falls back to the settings model, then to "qwen3-tts-0.6b-base" or
        // "turbo".
        if (string.IsNullOrWhiteSpace(model)) model = provider == "qwen"
            ? string.IsNullOrWhiteSpace(_settings.QwenModel) ? "qwen3-tts-0.6b-base" : _settings.QwenModel
            : string.IsNullOrWhiteSpace(_settings.ChatterboxModel) ? "turbo" : _settings.ChatterboxModel;
        // Both providers read the ChatterboxLanguage setting, with "en" when it is blank.
        string language = string.IsNullOrWhiteSpace(_settings.ChatterboxLanguage) ? "en" : _settings.ChatterboxLanguage;
        // An absolute reference path is used both for synthesis and inside the cache namespaces,
        // so equivalent relative spellings share cache entries.
        string? reference = string.IsNullOrWhiteSpace(_settings.ChatterboxReferenceAudio) ? null : Path.GetFullPath(_settings.ChatterboxReferenceAudio);
        string providerInput = text;
        // A non-neutral tone wraps the raw text in a performance directive before pronunciation
        // processing; neutral deliveries and calls without a delivery skip the wrapping.
        if (delivery is not null && !string.Equals(NarrationTextProcessor.NormalizePerformancePreset(delivery.Tone), "neutral", StringComparison.OrdinalIgnoreCase))
            providerInput = NarrationTextProcessor.WrapPerformanceDirective(text, delivery.Tone);
        string providerText = NarrationTextProcessor.PrepareForChatterbox(providerInput, model, _settings.Pronunciations);
        if (delivery is not null) {
            // Tone, intensity, direction and emphasis guidance is applied only for delivery
            // variants, after pronunciation preparation.
            providerText = NarrationTextProcessor.ApplyPerformanceGuidance(
                providerText, delivery.Tone, delivery.Intensity, delivery.Direction, delivery.Emphasis, model);
        }
        if (string.IsNullOrWhiteSpace(providerText)) throw new InvalidOperationException("Narration text is empty after performance/pronunciation processing.");

        if (provider == "qwen") {
            // Preserve native Qwen voice-clone transcripts and sampling.
            bool baseVoice = QwenPerformanceInstruction.IsBase(model);
            bool instructionModel = QwenPerformanceInstruction.IsExpressive(model);
            // Base models clone a voice, so without a reference the call fails before any audio or
            // cache work is done.
            if (baseVoice && string.IsNullOrWhiteSpace(reference)) throw new InvalidOperationException("Qwen Base voice cloning requires a reference voice.");
            string? tone = delivery?.Tone;
            // A chapter without an explicit delivery tone takes its tone from the chapter text,
            // defaulting to "Neutral".
            if (string.IsNullOrWhiteSpace(tone) && chapter is not null)
                tone = NarrationTextProcessor.EffectivePerformanceKey(chapter.Text, "Neutral");
            tone ??= "Neutral";
            // Without a delivery, neutral text gets intensity 25 and any other tone gets 50; with
            // a delivery, its own intensity is used unchanged.
            int intensity = delivery is null
                ? string.Equals(NarrationTextProcessor.NormalizePerformancePreset(tone), "neutral", StringComparison.OrdinalIgnoreCase) ? 25 : 50
                : delivery.Intensity;
            // Only expressive models receive an instruction; voice-design models also fold in the
            // configured voice description, and all other models get null.
            string? instruction = instructionModel
                ? QwenPerformanceInstruction.IsVoiceDesign(model)
                    ? QwenPerformanceInstruction.BuildVoiceDesignInstruction(_settings.QwenVoiceDescription, tone, intensity, delivery?.Direction, delivery?.Emphasis)
                    : QwenPerformanceInstruction.Build(tone, intensity, delivery?.Direction, delivery?.Emphasis) : null;
            // The configured speaker is passed only for custom-voice models.
            string? customSpeaker = QwenPerformanceInstruction.IsCustomVoice(model) ? _settings.QwenSpeaker : null;
            string synthesisText = NarrationTextProcessor.ProviderTextToSynthesisText(providerText);
            var sampling = BuildQwenDeliverySampling(delivery);
            string chunkFolder = NarrationScriptService.ChunkCacheFolder(_workspace);
            // The reference is part of the namespace only for base models, so models that ignore
            // it do not split the cache on the reference path.
            string sentenceNamespace = BuildAutomationSentenceCacheNamespace("qwen", model, language, baseVoice ? reference : null, sampling);
            // The key hashes the namespace, speaker and instruction together to 40 characters, so
            // a change to any one of them selects different cached chunks.
            string cacheKey = FcHash.Short(sentenceNamespace + "\n" + customSpeaker + "\n" + instruction, 40);
            // The older namespace form is passed to the runtime in an array alongside the current
            // key.
            string legacySentenceNamespace = NarrationCacheIdentityService.BuildLegacyMcpQwenSentenceCacheNamespace(model, language, baseVoice ? reference : null, _settings.QwenReferenceTranscript, _settings.QwenXVectorOnly, sampling, customSpeaker, instruction);
            var qwenResult = await _qwen.GenerateAsync(providerText, synthesisText, language, baseVoice ? reference : null,
                baseVoice ? _settings.QwenReferenceTranscript : null, baseVoice && _settings.QwenXVectorOnly,
                output, sampling, ct, NarrationPacingProfile.FromSettings(_settings), null, chunkFolder, cacheKey, model, customSpeaker, instruction, [legacySentenceNamespace]).ConfigureAwait(false);
            // Most generations return here; the retry below runs only when the audio is
            // implausibly short for the word count.
            if (!LooksLikeDeliveryUnderrun(text, qwenResult)) return qwenResult;

            string toneLabel = delivery?.Tone ?? tone;
            _log($"Narration delivery QA: Qwen {toneLabel} produced implausibly little audio; retrying once with safe punctuation.");
            // The retry removes performance directives and skips the wrapping, then reapplies
            // guidance; without a delivery, ApplyPerformanceGuidance receives null tone and
            // intensity 0.
            string retryText = NarrationTextProcessor.PrepareForChatterbox(
                NarrationTextProcessor.RemovePerformanceDirectives(text), model, _settings.Pronunciations);
            retryText = NarrationTextProcessor.ApplyPerformanceGuidance(
                retryText, delivery?.Tone, delivery?.Intensity ?? 0, delivery?.Direction, delivery?.Emphasis, model);
            // The token budget is raised to at least 192, so 128 becomes 192 while 256 stays 256;
            // the retry namespace therefore differs only when the cap actually changed.
            var retrySampling = sampling with { MaxNewTokens = Math.Max(sampling.MaxNewTokens, 192) };
            string retryNamespace = BuildAutomationSentenceCacheNamespace("qwen", model, language, baseVoice ? reference : null, retrySampling);
            string retryLegacyNamespace = NarrationCacheIdentityService.BuildLegacyMcpQwenSentenceCacheNamespace(model, language, baseVoice ? reference : null, _settings.QwenReferenceTranscript, _settings.QwenXVectorOnly, retrySampling, customSpeaker, instruction);
            qwenResult = await _qwen.GenerateAsync(retryText, NarrationTextProcessor.ProviderTextToSynthesisText(retryText), language, baseVoice ? reference : null,
                baseVoice ? _settings.QwenReferenceTranscript : null, baseVoice && _settings.QwenXVectorOnly,
                output, retrySampling, ct, NarrationPacingProfile.FromSettings(_settings), null, chunkFolder,
                FcHash.Short(retryNamespace + "\n" + customSpeaker + "\n" + instruction, 40), model, customSpeaker, instruction, [retryLegacyNamespace]).ConfigureAwait(false);
            // A second under-run is logged as a warning but still returned, so the caller receives
            // the short take.
            if (LooksLikeDeliveryUnderrun(text, qwenResult))
                _log($"⚠ Narration delivery QA: Qwen {toneLabel} still under-ran after retry. Keep this take unapproved and compare another delivery/model.");
            return qwenResult;
        }
        IReadOnlyList<ChatterboxRuntimeService.ChatterboxReplacementTake>? replacementTakes = null;
        // Replacement takes apply only to chapter generation without a delivery variant, so
        // auditions never receive approved audio in place of fresh output.
        if (chapter is not null && delivery is null) {
            string chapterChunkText = NarrationTextProcessor.PrepareForChatterbox(
                NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text), model, _settings.Pronunciations);
            string chapterPerformance = NarrationTextProcessor.EffectivePerformanceKey(chapter.Text, "Neutral");
            // Each approved take is matched to the current provider text; the last argument
            // records whether the take's performance preset equals the chapter's effective preset.
            replacementTakes = NarrationTakeService.ApprovedForChapter(_workspace, chapter, chapterChunkText)
                .Select(x => new ChatterboxRuntimeService.ChatterboxReplacementTake(
                    NarrationTakeService.MatchApprovedTakeToCurrentProviderChunk(providerText, x),
                    NarrationTakeService.ResolveAudio(_workspace, x),
                    string.Equals(NarrationTextProcessor.NormalizePerformancePreset(x.Performance), NarrationTextProcessor.NormalizePerformancePreset(chapterPerformance), StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }
        // For most models and for calls without a delivery this returns the settings values
        // unchanged.
        var delivered = ResolveChatterboxDelivery(delivery, model);
        double exaggeration = delivered.Exaggeration, cfg = delivered.Cfg;
        string chunks = NarrationScriptService.ChunkCacheFolder(_workspace);
        // The resolved exaggeration and cfg go into the namespace, so a tone-shifted chatterbox
        // render never reuses neutral cached chunks.
        string chatterboxSentenceNamespace = BuildAutomationSentenceCacheNamespace("chatterbox", model, language, reference, null, exaggeration, cfg);
        string legacyChatterboxSentenceNamespace = NarrationCacheIdentityService.BuildLegacyMcpChatterboxChunkCacheNamespace(model, language, reference, exaggeration, cfg);
        return await _runtime.GenerateAsync(providerText, model, language, reference, output, exaggeration, cfg, NarrationPacingProfile.FromSettings(_settings), ct, replacementTakes, chunks, chatterboxSentenceNamespace, null, NarrationPronunciationTakeService.RuntimeTakes(_settings.Pronunciations), null, [legacyChatterboxSentenceNamespace]).ConfigureAwait(false);
    }

    /// <summary>
    /// Chooses the qwen or chatterbox namespace builder by provider; omitted sampling or chatterbox
    /// values fall back to the current settings.
    /// </summary>
    private string BuildAutomationSentenceCacheNamespace(
        string provider,
        string model,
        string language,
        string? reference,
        QwenRuntimeService.QwenSamplingOptions? qwenSampling = null,
        double? chatterboxExpressiveness = null,
        double? chatterboxCfgWeight = null) => string.Equals(provider, "qwen", StringComparison.OrdinalIgnoreCase)
            ? NarrationCacheIdentityService.BuildQwenSentenceCacheNamespace(
                model,
                language,
                reference,
                _settings.QwenReferenceTranscript,
                _settings.QwenXVectorOnly,
                qwenSampling ?? BuildQwenDeliverySampling(null))
            : NarrationCacheIdentityService.BuildChatterboxChunkCacheNamespace(
                model,
                language,
                reference,
                chatterboxExpressiveness ?? _settings.ChatterboxExpressiveness,
                chatterboxCfgWeight ?? _settings.ChatterboxCfgWeight);

    /// <summary>
    /// Without a delivery the settings are returned raw and unclamped; with a delivery, tone and
    /// direction shift the temperature and every value is clamped.
    /// </summary>
    private QwenRuntimeService.QwenSamplingOptions BuildQwenDeliverySampling(NarrationDeliveryVariant? delivery) {
        if (delivery is null) return new(
            _settings.QwenTemperature, _settings.QwenTopP, _settings.QwenTopK,
            _settings.QwenRepetitionPenalty, _settings.QwenMaxNewTokens);
        // Intensity is scaled to a 0 to 1 factor, so 150 acts like 100 and negative values like 0.
        double strength = Math.Clamp(delivery.Intensity / 100.0, 0.0, 1.0);
        // Keep intensity continuous, but give the human-picked tone a useful semantic head start
        // before the user has manually tuned every slider. Manual values remain the baseline and
        // the same Intensity knob scales the shift, so quiet/urgent/excited are not three names for
        // an identical render while max-energy tones are not pushed to an unusably high temperature.
        string tone = NarrationTextProcessor.NormalizePerformancePreset(delivery.Tone);
        double temperatureBias = tone switch {
            "excited" => 0.12,
            "urgent" => 0.10,
            "playful" => 0.10,
            "annoyed" => 0.08,
            "dramatic" => 0.05,
            "conversational" => 0.02,
            "somber" => -0.07,
            "matter-of-fact" => -0.10,
            "closing" => -0.08,
            _ => 0.0
        };
        // Direction keywords add or subtract 0.03; a direction that contains both kinds, such as
        // "calm momentum", cancels out.
        string direction = delivery.Direction ?? "";
        if (direction.Contains("excite", StringComparison.OrdinalIgnoreCase) || direction.Contains("urgent", StringComparison.OrdinalIgnoreCase) || direction.Contains("momentum", StringComparison.OrdinalIgnoreCase)) temperatureBias += 0.03;
        if (direction.Contains("calm", StringComparison.OrdinalIgnoreCase) || direction.Contains("restrained", StringComparison.OrdinalIgnoreCase) || direction.Contains("closing", StringComparison.OrdinalIgnoreCase) || direction.Contains("final", StringComparison.OrdinalIgnoreCase)) temperatureBias -= 0.03;
        // Example: settings temperature 0.8, tone "excited", intensity 50 gives 0.8 + 0.12 × 0.5 =
        // 0.86, kept within 0.2 to 1.3.
        double temperature = Math.Clamp(_settings.QwenTemperature + temperatureBias * strength, 0.2, 1.3);
        double topP = Math.Clamp(_settings.QwenTopP, 0.1, 1.0);
        int topK = Math.Clamp(_settings.QwenTopK, 1, 200);
        // Only urgent and excited raise the repetition penalty, by at most 0.03 at full intensity,
        // before it is clamped to 1.0 through 1.6.
        double repetition = _settings.QwenRepetitionPenalty + ((tone is "urgent" or "excited") ? 0.03 * strength : 0.0);
        // Max new tokens is clamped to 64 through 512 here, but only on the delivery path.
        return new(temperature, topP, topK, Math.Clamp(repetition, 1.0, 1.6), Math.Clamp(_settings.QwenMaxNewTokens, 64, 512));
    }

    /// <summary>
    /// Only the "original" and "multilingual_v3" models receive tone-based values; every other
    /// model, including the default "turbo", keeps the settings values even when a delivery is
    /// given.
    /// </summary>
    private (double Exaggeration, double Cfg) ResolveChatterboxDelivery(NarrationDeliveryVariant? delivery, string model) {
        if (delivery is null || (!string.Equals(model, "original", StringComparison.OrdinalIgnoreCase) && !string.Equals(model, "multilingual_v3", StringComparison.OrdinalIgnoreCase))) {
            return (_settings.ChatterboxExpressiveness, _settings.ChatterboxCfgWeight);
        }
        var target = NarrationTextProcessor.NormalizePerformancePreset(delivery.Tone) switch {
            "excited" => (0.78, 0.30),
            "somber" => (0.66, 0.34),
            "playful" => (0.72, 0.32),
            "urgent" => (0.76, 0.31),
            "dramatic" => (0.82, 0.30),
            "conversational" => (0.58, 0.42),
            "matter-of-fact" => (0.48, 0.52),
            "annoyed" => (0.72, 0.34),
            "closing" => (0.56, 0.44),
            _ => (0.50, 0.50)
        };
        double strength = Math.Clamp(delivery.Intensity / 100.0, 0.0, 1.0);
        // Linear interpolation from the settings value toward the tone target: settings
        // exaggeration 0.5 with "dramatic" at intensity 50 gives 0.5 + (0.82 − 0.5) × 0.5 = 0.66,
        // and cfg 0.5 gives 0.40.
        return (_settings.ChatterboxExpressiveness + (target.Item1 - _settings.ChatterboxExpressiveness) * strength,
            _settings.ChatterboxCfgWeight + (target.Item2 - _settings.ChatterboxCfgWeight) * strength);
    }

    /// <summary>
    /// Conservative QA only: it catches the observed failure mode of an essentially empty timing
    /// result/file without examining normal narration spans or every word of a long generation.
    /// </summary>
    private static bool LooksLikeDeliveryUnderrun(string text, ChatterboxRuntimeService.ChatterboxGenerationResult result) {
        // Words are counted by splitting on whitespace; null or blank text counts as zero words
        // and never counts as an under-run.
        int words = (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        if (words == 0) return false;
        // Non-empty text with no timing segments at all is treated as an under-run.
        if (result.Segments.Count == 0) return true;
        double endSeconds = result.Segments.Max(x => x.EndSeconds);
        // Qwen drift failures produce tens of milliseconds or <=0.45s for a normal sentence;
        // this threshold is comfortably below natural fast narration while catching empty output.
        double minimumPlausible = Math.Max(0.45, words * 0.090);
        return endSeconds < minimumPlausible;
    }

    private async Task<ChatterboxRuntimeService.ChatterboxGenerationResult> ApplyClosingDeliveryPostProcessAsync(string output, ChatterboxRuntimeService.ChatterboxGenerationResult result, CancellationToken ct) {
        // Without FFmpeg or the generated file, the take and its timings are returned unchanged.
        if (string.IsNullOrWhiteSpace(_tools.FfmpegPath) || !File.Exists(output)) return result;
        // Work on a sibling then replace the take. 0.96x is the deliberately small slow-down;
        // 0.75s is the requested trailing settle, not silence trimming.
        string temp = output + ".closing-" + Guid.NewGuid().ToString("N") + ".tmp.wav";
        try {
            // The output is 48 kHz stereo 16-bit PCM; -y lets FFmpeg write the temporary path.
            int code = await _runner.RunAsync(_tools.FfmpegPath, [
                "-y", "-hide_banner", "-loglevel", "error", "-i", output,
                "-vn", "-af", "atempo=0.96,apad=pad_dur=0.75", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s16le", temp
            ], ct).ConfigureAwait(false);
            // A failed FFmpeg run keeps the original take and timings, and the finally block
            // removes any partial temporary file.
            if (code != 0 || !File.Exists(temp)) {
                _log("Narration Closing: could not apply the slight slowdown/trailing settle; keeping the generated take unchanged.");
                return result;
            }
            // Overwrite replaces the generated take with the slowed version under the same path.
            File.Move(temp, output, true);
            // Scale the provider timings so later SRT/audio alignment stays proportional to the
            // slowed Closing audition.
            var retimed = result.Segments.Select(x => x with { StartSeconds = x.StartSeconds / 0.96, EndSeconds = x.EndSeconds / 0.96 }).ToArray();
            return new ChatterboxRuntimeService.ChatterboxGenerationResult(output, retimed);
        } finally {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Reloads the project so recent edits are kept, then switches it to a single narration file by
    /// clearing the parts and turning off automatic building.
    /// </summary>
    private void AttachWholeNarration(string audioPath, string srtPath) {
        var document = ProjectDocument.Load(_workspace.ProjectFile);
        if (document.Kind != ProjectRecipeKind.RenderReady) throw new InvalidOperationException("Narration can be attached only to a render-ready format-2 project.");
        var project = document.RenderProject!;
        project.NarrationParts.Clear(); project.AutoBuildNarration = false;
        project.Narration = Relative(audioPath); project.Subtitles = Relative(srtPath);
        FcJson.Save(_workspace.ProjectFile, project);
        BridgeSharedState.NotifyProjectContentChanged(_workspace.ProjectFile);
    }

    /// <summary>
    /// Resolves provider and model the same way GenerateTextAsync does, so the stored entry names
    /// what was actually rendered.
    /// </summary>
    private NarrationTakeEntry RegisterSelectionTake(string selectionText, string audioPath, string subtitlePath, NarrationDeliveryVariant? delivery = null) {
        string provider = delivery is not null ? (string.Equals(delivery.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? "qwen" : "chatterbox")
            : string.Equals(_settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase) ? "qwen" : "chatterbox";
        string? model = delivery?.Model;
        if (string.IsNullOrWhiteSpace(model)) model = provider == "qwen"
            ? string.IsNullOrWhiteSpace(_settings.QwenModel) ? "qwen3-tts-0.6b-base" : _settings.QwenModel
            : string.IsNullOrWhiteSpace(_settings.ChatterboxModel) ? "turbo" : _settings.ChatterboxModel;
        // Matching uses the raw selection text without performance directives, so the stored
        // ProviderText can differ from the text the provider received for a non-neutral tone.
        string providerText = NarrationTextProcessor.PrepareForChatterbox(selectionText, model, _settings.Pronunciations);
        NarrationChapter? chapter = null;
        string? exactChunk = null;
        var script = NarrationScriptService.Load(_workspace);
        if (script.Exists && !string.IsNullOrWhiteSpace(script.Text)) {
            // The first chapter whose prepared text contains a matching chunk wins; with no match
            // the take is filed as "MCP Audition" with order 0, and its chunk is the selection's
            // own provider text.
            foreach (var candidate in NarrationChapterService.Parse(script.Text)) {
                string chapterText = NarrationTextProcessor.PrepareForChatterbox(candidate.Text, model, _settings.Pronunciations);
                string? match = NarrationTakeService.MatchSelectionToChunk(chapterText, providerText);
                if (match is not null) { chapter = candidate; exactChunk = match; break; }
            }
        }
        // Each registration gets a fresh GUID id and is stored unapproved with chunk scope; a null
        // delivery records intensity 0 and empty direction and emphasis.
        var entry = new NarrationTakeEntry {
            Id = Guid.NewGuid().ToString("N"), CreatedUtc = DateTime.UtcNow,
            ChapterTitle = chapter?.Title ?? "MCP Audition", ChapterOrder = chapter?.Order ?? 0,
            SelectionText = selectionText.Trim(), ProviderText = providerText, ChunkText = exactChunk ?? providerText,
            AudioFile = NarrationTakeService.StorePath(_workspace, audioPath), SubtitleFile = NarrationTakeService.StorePath(_workspace, subtitlePath),
            Approved = false, Scope = "chunk", Performance = delivery?.Tone ?? "MCP audition",
            Provider = provider, GenerationModel = model, DeliveryIntensity = delivery?.Intensity ?? 0,
            DeliveryDirection = delivery?.Direction ?? "", DeliveryEmphasis = delivery?.Emphasis ?? "", TargetText = selectionText.Trim()
        };
        NarrationTakeService.Add(_workspace, entry);
        return entry;
    }

    /// <summary>
    /// Chooses the normalization mode from the settings provider, not from a delivery's provider;
    /// the marker is written only when normalization reports success.
    /// </summary>
    private async Task NormalizeInPlaceAsync(string path, IReadOnlyList<ChatterboxRuntimeService.ChatterboxTimingSegment> segments, CancellationToken ct, bool preserveStandalonePerformance = false) {
        // Keep normalization best-effort; takes remain selectable/approveable even if FFmpeg is unavailable.
        if (_tools.FfmpegPath is null) return;
        var normalizer = new NarrationLoudnessService(_tools, _log);
        if (string.Equals(_settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase)) {
            // Qwen output is normalized as one whole file and ignores the segments and the
            // preserve flag.
            if (await normalizer.NormalizeWholeFileInPlaceAsync(path, ct).ConfigureAwait(false)) NarrationLoudnessService.WriteMarker(path);
            return;
        }
        // A standalone MCP audition is a protected take: its provider chunks are normalized
        // without the dynamic range guard that chapter generation applies.
        if (await normalizer.NormalizeGeneratedChunksInPlaceAsync(path, segments, ct, !preserveStandalonePerformance).ConfigureAwait(false)) NarrationLoudnessService.WriteMarker(path);
    }

    /// <summary>
    /// Converts to a workspace-relative path with forward slashes, the same form the chapter parts
    /// use.
    /// </summary>
    private string Relative(string path) => Path.GetRelativePath(_workspace.Root, path).Replace('\\', '/');

    /// <summary>
    /// Returns the desired path when it is free; otherwise it tries stem_2 through stem_999, so
    /// "a.wav" becomes "a_2.wav", and throws once all of them exist.
    /// </summary>
    private static string UniquePath(string desired) {
        if (!File.Exists(desired)) return desired;
        string dir = Path.GetDirectoryName(desired)!, stem = Path.GetFileNameWithoutExtension(desired), ext = Path.GetExtension(desired);
        for (int i = 2; i < 1000; i++) { string candidate = Path.Combine(dir, $"{stem}_{i}{ext}"); if (!File.Exists(candidate)) return candidate; }
        throw new IOException("Could not choose a unique narration output filename.");
    }
}
