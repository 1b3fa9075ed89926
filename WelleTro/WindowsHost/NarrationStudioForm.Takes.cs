/*
 * Generates and catalogues narration performance takes and supplies the audio routing they use.
 * GeneratePerformanceTakeSetAsync maps a selection or a whole chapter onto the chapter's reusable
 * text and renders one take per preset. For each take it writes subtitles, optionally normalizes
 * the audio and adds an unapproved entry to the workspace take list. Rendering passes through
 * GenerateTakeAudioWithShortLineGuardAsync: Qwen models go to GenerateProviderAudioAsync, and the
 * "original" model on very short lines is retried with steadier sampling. ResolveTakeChapter is
 * shared by take generation and RepairLegacyTakeMappings, which runs each time the takes dialog
 * opens. The last two methods start pronunciation-consistency checks over the whole script or one
 * chapter.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Text.RegularExpressions;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Returns the output path of the last take written. It stays null when presets is empty or
    /// every preset yields blank provider text. chapterPosition and chapterTotal only affect the
    /// progress label, and they are shown only when both have values.
    /// </summary>
    private async Task<string?> GeneratePerformanceTakeSetAsync(
        string cleanText,
    NarrationChapterSpan? chapterSpan,
    bool wholeChapter,
    IReadOnlyList<string> presets,
    int? chapterPosition = null,
    int? chapterTotal = null)
    {
        // Assigned inside the busy lambda and read after RunBusyAsync completes, so the caller
        // gets the final take's path.
        string? lastPath = null;
        await RunBusyAsync(async ct =>
        {
            if (_workspace == null)
                throw new InvalidOperationException("Open an WELTETEC project to save performance takes.");
            SaveChatterboxSettings();
            SaveProjectNarrationVoice();
            // Whole-chapter takes keep the given chapterSpan as is. Selection takes must resolve
            // to a chapter and to a complete chunk range before anything is rendered.
            if (!wholeChapter)
            {
                // This may replace the caller's chapter with the one that actually contains the
                // selection, or return null when no chapter can be settled on.
                chapterSpan = ResolveTakeChapter(chapterSpan, cleanText);
                if (chapterSpan == null)
                {
                    throw new InvalidOperationException(
                        "WELTETEC could not determine which narration chapter owns this take range.");
                }

                // Matching uses chapter text with performance directives removed, so directive
                // markup in the script does not block a match.
                string chapterNeutral = NarrationTextProcessor.RemovePerformanceDirectives(chapterSpan.Text);
                if (NarrationTakeService.MatchSelectionToChunk(chapterNeutral, cleanText) == null)
                {
                    // When the selection is not an exact chunk, it is widened to the complete
                    // chunk range around it. From here on the widened text drives the slug, the
                    // provider text and the stored SelectionText.
                    var expandedRange = NarrationTakeService.ExpandSelectionToCompleteChunkRange(
                        chapterNeutral, cleanText);
                    if (string.IsNullOrWhiteSpace(expandedRange))
                    {
                        throw new InvalidOperationException(
                            "WELTETEC could not map this selection to a reusable sentence/range. No audition-only takes were created.");
                    }
                    cleanText = expandedRange.Trim();
                }
            }
            // Falls back to "turbo" when the model list has no ProviderChoice selected.
            string normalModel = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
            // Picks the model used for expressive comparisons. A Qwen Base model maps to
            // "multilingual_v3", "turbo" or "nano" maps to "original", and any other model is used
            // unchanged. For example, "nano" produces takes with "original".
            string performanceModel = QwenPerformanceInstruction.IsBase(normalModel)
                ? "multilingual_v3"
                : string.Equals(normalModel, "turbo", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalModel, "nano", StringComparison.OrdinalIgnoreCase) ? "original" : normalModel;
            string language = _language.SelectedItem?.ToString() ?? "en";
            string reference = CurrentReferenceVoicePath();
            string dir = NarrationScriptService.TakesFolder(_workspace);
            Directory.CreateDirectory(dir);
            // The selection prepared for the normal model. It is used only as the fallback for
            // chunk matching against the prepared chapter text.
            string logicalText = NarrationTextProcessor.PrepareForChatterbox(
                cleanText,
                normalModel,
                _settings.Pronunciations);
            string? matchingChunk = null;
            string targetText = "";
            // chapterSpan can only be null here for a whole-chapter request, because the selection
            // path has already thrown. In that case targetText stays empty and matchingChunk stays
            // null.
            if (chapterSpan != null)
            {
                string chapterText = NarrationTextProcessor.RemovePerformanceDirectives(chapterSpan.Text);
                string chapterTargetText = NarrationTextProcessor.PrepareForChatterbox(
                    chapterText,
                    normalModel,
                    _settings.Pronunciations);
                if (wholeChapter)
                {
                    targetText = chapterTargetText;
                }
                else
                {
                    // The selection is first matched in the directive-free chapter text, and that
                    // chunk is mapped onto the prepared chapter text. If that fails, the prepared
                    // selection is matched directly against the prepared chapter, so ChunkText is
                    // always in prepared form.
                    string? neutralChunk = NarrationTakeService.MatchSelectionToChunk(chapterText, cleanText);
                    matchingChunk = neutralChunk != null
                        ? NarrationTakeService.MapNeutralChunkToCurrent(chapterText, chapterTargetText, neutralChunk)
                        : NarrationTakeService.MatchSelectionToChunk(chapterTargetText, logicalText);
                }
            }
            // A selection take with no chunk target could never be reused by narration, so the
            // whole run stops before any audio is rendered.
            if (!wholeChapter && string.IsNullOrWhiteSpace(matchingChunk))
            {
                throw new InvalidOperationException(
                    "WELTETEC could not establish a reusable sentence/range target. No audition-only takes were generated.");
            }
            // Counts every preset reached, including ones later skipped for blank text. The label
            // therefore shows the preset's position in the list, e.g. "2/5".
            int completed = 0;
            foreach (string preset in presets)
            {
                ct.ThrowIfCancellationRequested();
                completed++;
                // Builds the progress prefix. It is empty with no chapter, "Chapter 2/5 — Title —
                // " when both position and total are given, and "Title — " otherwise.
                string step = chapterSpan == null
                    ? ""
                    : chapterPosition.HasValue && chapterTotal.HasValue
                    ? $"Chapter {chapterPosition}/{chapterTotal} — {chapterSpan.Title} — "
                    : chapterSpan.Title + " — ";
                _chatterAction.Text = $"Generating {step}performance take {completed}/{presets.Count}: {preset} ({DisplayModelName(performanceModel)})…";
                // The preset directive wraps the selection and is then prepared for the
                // performance model. A preset whose prepared text is blank is skipped with no file
                // and no take entry.
                string markedText = NarrationTextProcessor.WrapPerformanceDirective(cleanText, preset);
                string providerText = NarrationTextProcessor.PrepareForChatterbox(
                    markedText,
                    performanceModel,
                    _settings.Pronunciations);
                if (string.IsNullOrWhiteSpace(providerText))
                    continue;
                // Expressiveness and CFG vary per preset only for "original" and
                // "multilingual_v3". Other models get fixed values.
                var expressive = ExpressiveTakeSettings(preset, performanceModel);
                // The slug is the first four whitespace-separated words, e.g. "The quick brown fox
                // jumps" becomes "The_quick_brown_fox". The millisecond timestamp and UniquePath
                // keep each preset's file name distinct.
                string slug = string.Join("_", cleanText.Split(
                    new[] { ' ', '\r', '\n', '\t' },
                    StringSplitOptions.RemoveEmptyEntries).Take(4));
                string output = UniquePath(Path.Combine(dir,
                    FcHash.SafeFileName($"take_{preset}_{slug}_{DateTime.Now:yyyyMMdd_HHmmss_fff}") + ".wav"));
                // qwenTone and the fixed intensity of 65 only take effect when performanceModel is
                // a Qwen model. Other models ignore them.
                var result = await GenerateTakeAudioWithShortLineGuardAsync(
                    providerText,
                    cleanText,
                    performanceModel,
                    language,
                    reference,
                    output,
                    expressive.Expressiveness,
                    expressive.Cfg,
                    ct,
                    $"{step}performance take {completed}/{presets.Count}: {preset}",
                    qwenTone: preset,
                    qwenIntensity: 65);
                // Subtitles come from the segment timings returned by generation and are written
                // before any normalization.
                string srt = NarrationSubtitleService.WriteForGeneration(
                    output,
                    result.Segments,
                    _settings.Pronunciations);
                // Normalization rewrites the same path, so the AudioFile stored in the entry below
                // stays valid.
                if (_normalizeNarration.Checked)
                    await NormalizeGeneratedAudioInPlaceAsync(output, result.Segments, ct, preserveStandalonePerformance: true);
                // Chunk-scope entries store ChunkText with an empty TargetText. Chapter-scope
                // entries store the prepared chapter text as TargetText with a null ChunkText.
                // Each new take starts unapproved, and file paths pass through StorePath before
                // being saved.
                NarrationTakeService.Add(_workspace, new NarrationTakeEntry
                {
                    ChapterTitle = chapterSpan?.Title ?? "",
                    ChapterOrder = chapterSpan?.Order ?? 0,
                    SelectionText = cleanText,
                    ProviderText = providerText,
                    ChunkText = wholeChapter ? null : matchingChunk,
                    TargetText = wholeChapter ? targetText : "",
                    Scope = wholeChapter ? "chapter" : "chunk",
                    Performance = preset,
                    GenerationModel = performanceModel,
                    AudioFile = NarrationTakeService.StorePath(_workspace, output),
                    SubtitleFile = NarrationTakeService.StorePath(_workspace, srt),
                    Approved = false
                });
                _log("✓ Narration take created: " + output);
                lastPath = output;
            }
            // Explains the model swap. If the performance model differs from the normal model, the
            // note names Multilingual V3 for a Qwen Base normal model and Original Chatterbox
            // otherwise. If the models are the same and it is "multilingual_v3", a native-controls
            // note is used; otherwise the note is empty. For example, normal "turbo" gives the
            // Original note.
            string comparisonNote = !string.Equals(performanceModel, normalModel, StringComparison.OrdinalIgnoreCase)
                ? QwenPerformanceInstruction.IsBase(normalModel)
                ? " Expressive comparisons used Multilingual V3 with the same reference voice; your normal Qwen narration remains unchanged."
                : " Expressive comparisons used Original Chatterbox; your normal narration model remains unchanged."
                : string.Equals(performanceModel, "multilingual_v3", StringComparison.OrdinalIgnoreCase)
                ? " Multilingual V3 comparisons used its native expressiveness + CFG/pace controls."
                : "";
            // The count shown is presets.Count, including any presets skipped for blank provider
            // text.
            _chatterAction.Text = wholeChapter
                ? $"Generated {presets.Count} whole-chapter performance takes. Open Takes to audition and approve the exact version Generate Narration should reuse.{comparisonNote}"
                : $"Generated {presets.Count} performance takes. Open Takes to audition and approve the exact sentence/range version Generate Narration should reuse.{comparisonNote}";
        },
        _chatterAction);
        return lastPath;
    }

    /// <summary>
    /// Sends non-Qwen models to the Chatterbox runtime. For Qwen models it first checks the clone
    /// inputs, then builds sampling, the instruction, the speaker and cache namespaces, mostly from
    /// form controls.
    /// </summary>
    private async Task<ChatterboxRuntimeService.ChatterboxGenerationResult> GenerateProviderAudioAsync(
        string providerText,
        string model,
        string language,
        string reference,
        string output,
        double expressiveness,
        double cfgWeight,
        NarrationPacingProfile pacing,
        CancellationToken ct,
        IReadOnlyList<ChatterboxRuntimeService.ChatterboxReplacementTake>? replacementTakes = null,
        string? chunkCacheDir = null,
        string? chunkCacheNamespace = null,
        ChatterboxRuntimeService.ChatterboxSamplingOptions? sampling = null,
        IReadOnlyList<ChatterboxRuntimeService.ChatterboxPronunciationTake>? pronunciationTakes = null,
        IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? progress = null,
        QwenRuntimeService.QwenSamplingOptions? qwenSampling = null,
        string? qwenTone = null,
        int qwenIntensity = 40,
        string? qwenDirection = null,
        string? qwenEmphasis = null)
    {
        if (!QwenPerformanceInstruction.IsQwen(model))
        {
            // The namespace from BuildLegacyMcpChatterboxChunkCacheNamespace is passed as a
            // fallback cache lookup only when chunkCacheDir is set. Without a cache directory no
            // fallbacks are passed.
            string legacyChatterboxNamespace =
                NarrationCacheIdentityService.BuildLegacyMcpChatterboxChunkCacheNamespace(
                    model,
                    language,
                    reference,
                    expressiveness,
                    cfgWeight);
            return await _chatterbox.GenerateAsync(providerText, model, language, reference, output,
                expressiveness, cfgWeight, pacing, ct, replacementTakes, chunkCacheDir, chunkCacheNamespace,
                sampling, pronunciationTakes, progress,
                chunkCacheFallbackNamespaces: string.IsNullOrWhiteSpace(chunkCacheDir)
                    ? null
                    : [legacyChatterboxNamespace]);
        }
        bool qwenBase = QwenPerformanceInstruction.IsBase(model);
        bool customVoice = QwenPerformanceInstruction.IsCustomVoice(model);
        bool voiceDesign = QwenPerformanceInstruction.IsVoiceDesign(model);
        // Base cloning needs a reference WAV. Unless the speaker-embedding-only checkbox is on, it
        // also needs the reference transcript.
        if (qwenBase && string.IsNullOrWhiteSpace(reference))
            throw new InvalidOperationException(
                "Qwen Base voice cloning requires a reference voice WAV.");
        if (qwenBase && !_qwenXVectorOnly.Checked &&
            string.IsNullOrWhiteSpace(_qwenReferenceTranscript.Text))
            throw new InvalidOperationException(
                "Qwen closest-match cloning requires the exact transcript of the reference clip. Enter it in Voice Style, or enable speaker-embedding-only mode.");
        // replacementTakes are not forwarded to the Qwen runtime. The log records that approved
        // takes are applied during chapter assembly instead.
        if (replacementTakes is { Count: > 0 })
            _log("Qwen: synthesis will run only where required; approved Qwen takes are applied exactly by the chapter assembly fast path.");
        string synthesisText = NarrationTextProcessor.ProviderTextToSynthesisText(providerText);
        // Explicit qwenSampling wins. Otherwise the five sampling values are read from the Qwen
        // controls as they stand.
        var qwenOptions = qwenSampling ?? new QwenRuntimeService.QwenSamplingOptions(
            (double)_qwenTemperature.Value,
            (double)_qwenTopP.Value,
            (int)_qwenTopK.Value,
            (double)_qwenRepetitionPenalty.Value,
            (int)_qwenMaxNewTokens.Value);
        // VoiceDesign models combine the voice description with tone and intensity, CustomVoice
        // models use tone and intensity alone, and other Qwen models get no instruction. The tone
        // defaults to "Neutral".
        string? instruction = voiceDesign
            ? QwenPerformanceInstruction.BuildVoiceDesignInstruction(
                _qwenVoiceDescription.Text,
                qwenTone ?? "Neutral",
                qwenIntensity,
                qwenDirection,
                qwenEmphasis)
            : customVoice
                ? QwenPerformanceInstruction.Build(
                    qwenTone ?? "Neutral",
                    qwenIntensity,
                    qwenDirection,
                    qwenEmphasis)
                : null;
        // A speaker is sent only for CustomVoice models, falling back to "Ryan" when none is
        // selected in the list.
        string? speaker = customVoice ? _qwenSpeaker.SelectedItem?.ToString() ?? "Ryan" : null;
        // The reference path is part of the identity only for Base models, so changing the
        // reference WAV does not invalidate cached sentences for other Qwen models.
        string samplingIdentity = BuildQwenSentenceCacheNamespace(
            model,
            language,
            qwenBase ? reference : null,
            qwenOptions);
        // The resumable namespace also folds in speaker and instruction. A different tone, speaker
        // or description therefore reads and writes separate cached sentences.
        string resumableNamespace = FcHash.Short(
            samplingIdentity + "\n" + (speaker ?? "") + "\n" + (instruction ?? ""), 40);
        string legacyQwenNamespace =
            NarrationCacheIdentityService.BuildLegacyMcpQwenSentenceCacheNamespace(
                model,
                language,
                qwenBase ? reference : null,
                _qwenReferenceTranscript.Text,
                _qwenXVectorOnly.Checked,
                qwenOptions,
                speaker,
                instruction);

        // The reference, the trimmed transcript and the embedding-only flag are passed only for
        // Base models. Other Qwen models receive nulls and false.
        return await _qwen.GenerateAsync(
            providerText, synthesisText, language,
            qwenBase ? reference : null,
            qwenBase ? _qwenReferenceTranscript.Text.Trim() : null,
            qwenBase && _qwenXVectorOnly.Checked,
            output, qwenOptions, ct, pacing, progress,
            chunkCacheDir, resumableNamespace, model, speaker, instruction,
            sentenceCacheFallbackNamespaces: string.IsNullOrWhiteSpace(chunkCacheDir)
                ? null
                : [legacyQwenNamespace]);
    }

    /// <summary>
    /// Renders a single take. Qwen models are delegated with pronunciation takes, and other models
    /// call Chatterbox directly without chunk caching. Only the short-line case below renders
    /// several candidates.
    /// </summary>
    private async Task<ChatterboxRuntimeService.ChatterboxGenerationResult>
        GenerateTakeAudioWithShortLineGuardAsync(
            string providerText,
            string displayText,
            string model,
            string language,
            string reference,
            string output,
            double expressiveness,
            double cfgWeight,
            CancellationToken ct,
            string? progressPrefix = null,
            QwenRuntimeService.QwenSamplingOptions? qwenSampling = null,
            string? qwenTone = null,
            int qwenIntensity = 40,
            string? qwenDirection = null,
            string? qwenEmphasis = null)
    {
        // Pacing is read from settings once and reused by every attempt.
        var pacing = NarrationPacingProfile.FromSettings(_settings);
        if (QwenPerformanceInstruction.IsQwen(model))
        {
            return await GenerateProviderAudioAsync(
                providerText,
                model,
                language,
                reference,
                output,
                expressiveness,
                cfgWeight,
                pacing,
                ct,
                pronunciationTakes: NarrationPronunciationTakeService.RuntimeTakes(_settings.Pronunciations),
                qwenSampling: qwenSampling,
                qwenTone: qwenTone,
                qwenIntensity: qwenIntensity,
                qwenDirection: qwenDirection,
                qwenEmphasis: qwenEmphasis);
        }

        // The retry guard applies only to the "original" model when displayText passes
        // IsVeryShortNarrationLine. The word count it returns sets the runaway ceiling.
        if (!string.Equals(model, "original", StringComparison.OrdinalIgnoreCase) ||
            !IsVeryShortNarrationLine(displayText, out int wordCount))
        {
            return await _chatterbox.GenerateAsync(
                providerText,
                model,
                language,
                reference,
                output,
                expressiveness,
                cfgWeight,
                pacing,
                ct,
                pronunciationTakes: NarrationPronunciationTakeService.RuntimeTakes(_settings.Pronunciations));
        }

        // Very short lines can make Original overrun. Retry with progressively steadier
        // sampling and keep the shortest render if none of the attempts settles.
        var profiles = new[]
        {
            new ShortTakeProfile(Math.Min(expressiveness, 0.74), Math.Max(cfgWeight, 0.34), 0.70, 1.35),
            new ShortTakeProfile(Math.Min(expressiveness, 0.68), Math.Max(cfgWeight, 0.40), 0.62, 1.50),
            new ShortTakeProfile(Math.Min(expressiveness, 0.60), Math.Max(cfgWeight, 0.46), 0.56, 1.65)
        };
        // best tracks the shortest render so far, and attemptPaths records every attempt file for
        // cleanup in the finally block.
        ChatterboxRuntimeService.ChatterboxGenerationResult? best = null;
        string? bestPath = null;
        double bestDuration = double.MaxValue;
        var attemptPaths = new List<string>();
        try
        {
            for (int attempt = 0; attempt < profiles.Length; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var profile = profiles[attempt];
                // Each attempt gets a sibling file, e.g. "take.wav" becomes
                // "take.shortline-attempt-1.wav".
                string attemptPath = Path.Combine(
                    Path.GetDirectoryName(output)!,
                    Path.GetFileNameWithoutExtension(output) + $".shortline-attempt-{attempt + 1}.wav");
                attemptPaths.Add(attemptPath);
                // Deletes any leftover attempt file first, so the File.Exists check after the loop
                // cannot pick up a file from an earlier run.
                try { if (File.Exists(attemptPath)) File.Delete(attemptPath); } catch { }
                // The first attempt keeps the caller's progress text; only retries replace it.
                if (attempt > 0)
                {
                    string step = string.IsNullOrWhiteSpace(progressPrefix)
                        ? "Short expressive take"
                        : progressPrefix!;
                    _chatterAction.Text = $"{step} — Original repeated/overran the short line; retrying safely ({attempt + 1}/{profiles.Length})…";
                }
                // Each attempt uses its profile's expressiveness, CFG, temperature and repetition
                // penalty. The other two sampling values are fixed at 0.05 and 1.0.
                var result = await _chatterbox.GenerateAsync(
                    providerText,
                    model,
                    language,
                    reference,
                    attemptPath,
                    profile.Expressiveness,
                    profile.CfgWeight,
                    pacing,
                    ct,
                    sampling: new ChatterboxRuntimeService.ChatterboxSamplingOptions(
                        profile.Temperature,
                        profile.RepetitionPenalty,
                        0.05,
                        1.0),
                    pronunciationTakes: NarrationPronunciationTakeService.RuntimeTakes(_settings.Pronunciations));
                // Duration is the latest segment end. An attempt with no segments gets
                // double.MaxValue, so it can never become best and always counts as a runaway.
                double duration = result.Segments.Count == 0
                    ? double.MaxValue
                    : result.Segments.Max(x => x.EndSeconds);
                // Keeps the shortest render so it can be returned if all three attempts run away.
                if (duration < bestDuration)
                {
                    bestDuration = duration;
                    best = result;
                    bestPath = attemptPath;
                }
                // The first attempt within the duration ceiling is taken and the remaining,
                // steadier profiles are never tried.
                if (!LooksLikeRunawayShortTake(wordCount, duration))
                {
                    best = result;
                    bestPath = attemptPath;
                    break;
                }
            }
            // This is reached only when no attempt produced both segments and a file on disk.
            if (best == null || string.IsNullOrWhiteSpace(bestPath) || !File.Exists(bestPath))
                throw new InvalidOperationException("Chatterbox did not create a usable short-line narration take.");
            // The copy must happen here, because the finally block deletes every attempt file,
            // including the chosen one.
            File.Copy(bestPath, output, overwrite: true);
            // The take is still returned when even the best attempt exceeds the ceiling; only the
            // status text warns the user.
            if (LooksLikeRunawayShortTake(wordCount, bestDuration))
            {
                _chatterAction.Text =
                    "Original remained unstable on this very short line; WELTETEC kept the shortest of three guarded attempts. Regenerate once more if the delivery still sounds wrong.";
            }
            // The result points at output rather than the deleted attempt file, while keeping the
            // chosen attempt's segments.
            return new ChatterboxRuntimeService.ChatterboxGenerationResult(output, best.Segments);
        }
        finally
        {
            foreach (string path in attemptPaths)
                try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Examples: "Chapter One." has 2 words, 12 characters and 1 sentence end, so it is very short.
    /// "Wait... really?" has 2 sentence ends, so it is not. Text with no words at all returns
    /// false.
    /// </summary>
    private static bool IsVeryShortNarrationLine(string text, out int wordCount)
    {
        string t = NarrationTextProcessor.RemovePerformanceDirectives(
            NarrationTextProcessor.RemoveMarkdownHeadings(text));
        // Inline audio/visual markers are not spoken narration and should not change
        // whether a title line counts as “very short”.
        t = Regex.Replace(t ?? "", @"\[[^\]\r\n]{1,64}\]", " ");
        // Letters and digits joined by an apostrophe or hyphen count as one word, so "don't" and
        // "well-known" each count once.
        wordCount = Regex.Matches(t, @"[\p{L}\p{N}]+(?:['’\-][\p{L}\p{N}]+)*").Count;
        // A run of terminal punctuation plus any closing quotes or brackets counts as one sentence
        // end, e.g. '?!"' counts once.
        int sentenceEnds = Regex.Matches(t, @"[.!?]+(?:[\""'”’\)\]]*)").Count;
        // Bound this to genuine micro-lines; longer narration sentences keep their
        // normal text and timing.
        return wordCount > 0 && wordCount <= 8 && t.Trim().Length <= 72 && sentenceEnds <= 1;
    }

    /// <summary>
    /// Examples: 2 words give a ceiling of max(3.25, 0.72×2+0.75 = 2.19) = 3.25 s, and 8 words give
    /// 6.51 s. Non-finite or non-positive durations always count as runaway.
    /// </summary>
    private static bool LooksLikeRunawayShortTake(int wordCount, double durationSeconds)
    {
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0) return true;
        // Leaves room for a normal short close while catching takes that run far past
        // the line's natural length. This is a take-selection guard, not an attempt
        // to trim or time-stretch the delivery.
        double ceiling = Math.Max(3.25, 0.72 * Math.Max(1, wordCount) + 0.75);
        return durationSeconds > ceiling;
    }

    /// <summary>
    /// Only "original" and "multilingual_v3" get per-preset values; every other model gets (0.4,
    /// 0.5). Presets that normalize to an unlisted name get (0.50, 0.50).
    /// </summary>
    private static (double Expressiveness, double Cfg) ExpressiveTakeSettings(string preset, string model)
    {
        if (!(string.Equals(model, "original", StringComparison.OrdinalIgnoreCase)
            || string.Equals(model, "multilingual_v3", StringComparison.OrdinalIgnoreCase)))
            return (0.4, 0.5);
        return NarrationTextProcessor.NormalizePerformancePreset(preset) switch
        {
            "excited" => (0.78, 0.30),
            "dramatic" => (0.82, 0.30),
            "somber" => (0.66, 0.34),
            "playful" => (0.72, 0.32),
            "urgent" => (0.76, 0.31),
            "conversational" => (0.58, 0.42),
            "matter-of-fact" => (0.48, 0.52),
            "annoyed" => (0.72, 0.34),
            "closing" => (0.56, 0.44),
            _ => (0.50, 0.50)
        };
    }

    /// <summary>
    /// Shifts the Qwen temperature by the preset offset scaled by intensity, then clamps every
    /// field. Example: "excited" at intensity 65 with base temperature 0.9 gives 0.9 + 0.12×0.65 =
    /// 0.978, and the repetition penalty rises by 0.03×0.65.
    /// </summary>
    private QwenRuntimeService.QwenSamplingOptions BuildQwenToneSampling(string preset, int intensity, string direction)
    {
        var strength = Math.Clamp(intensity / 100.0, 0, 1);
        string p = NarrationTextProcessor.NormalizePerformancePreset(preset);
        string d = (direction ?? "").ToLowerInvariant();
        double targetTemp = p switch
        {
            "excited" => 0.12,
            "urgent" => 0.10,
            "playful" => 0.10,
            "annoyed" => 0.08,
            "dramatic" => 0.05,
            "conversational" => 0.02,
            "somber" => -0.07,
            "matter-of-fact" => -0.10,
            "closing" => -0.08,
            _ => 0
        };
        // Direction keywords adjust the offset before it is scaled. Rising and calming phrases can
        // both match and cancel each other out.
        if (d.Contains("urgent", StringComparison.OrdinalIgnoreCase) ||
            d.Contains("frustrat", StringComparison.OrdinalIgnoreCase) ||
            d.Contains("build excitement", StringComparison.OrdinalIgnoreCase))
            targetTemp += 0.04;
        if (d.Contains("calm", StringComparison.OrdinalIgnoreCase) ||
            d.Contains("matter-of-fact", StringComparison.OrdinalIgnoreCase) ||
            d.Contains("matter of fact", StringComparison.OrdinalIgnoreCase) ||
            d.Contains("don't shout", StringComparison.OrdinalIgnoreCase) ||
            d.Contains("dont shout", StringComparison.OrdinalIgnoreCase))
            targetTemp -= 0.04;
        double baseTemperature = (double)_qwenTemperature.Value;
        double baseRepetitionPenalty = (double)_qwenRepetitionPenalty.Value;
        double temp = Math.Clamp(baseTemperature + targetTemp * strength, 0.2, 1.3);
        double topP = Math.Clamp((double)_qwenTopP.Value, 0.1, 1.0);
        int topK = Math.Clamp((int)_qwenTopK.Value, 1, 200);
        // Only "urgent" and "excited" raise the repetition penalty, which is then clamped to
        // 1.0–1.6.
        double rep = baseRepetitionPenalty + (p == "urgent" || p == "excited" ? 0.03 * strength : 0);
        return new QwenRuntimeService.QwenSamplingOptions(
            temp,
            topP,
            topK,
            Math.Clamp(rep, 1.0, 1.6),
            Math.Clamp((int)_qwenMaxNewTokens.Value, 64, 512));
    }

    /// <summary>
    /// Model ids are compared lower-cased, and any unlisted id, including "turbo", is shown as
    /// "Turbo".
    /// </summary>
    private static string DisplayModelName(string model)
    {
        return model.ToLowerInvariant() switch
        {
            "original" => "Original expressive",
            "nano" => "Nano",
            "multilingual_v3" => "Multilingual V3 expressive",
            "qwen3-tts-0.6b-base" => "Qwen3-TTS 0.6B Base clone",
            "qwen3-tts-1.7b-custom-voice" => "Qwen3-TTS 1.7B CustomVoice expressive",
            "qwen3-tts-1.7b-voice-design" => "Qwen3-TTS 1.7B VoiceDesign expressive",
            _ => "Turbo"
        };
    }

    /// <summary>
    /// Null is treated as empty, and both sides pass through NormalizeSearch before a
    /// case-insensitive comparison.
    /// </summary>
    private static bool EquivalentNarrationText(string a, string b)
    {
        return string.Equals(NormalizeSearch(a ?? ""), NormalizeSearch(b ?? ""), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolution order: a blank selection returns preferred, and a preferred chapter containing
    /// the selection wins. Otherwise a single matching chapter in the editor's current script wins.
    /// Several matches fall back to the one clicked chapter row. If none of these applies,
    /// preferred is returned even when it does not contain the selection, or when it is null.
    /// </summary>
    private NarrationChapterSpan? ResolveTakeChapter(NarrationChapterSpan? preferred, string selectionText)
    {
        string cleanSelection = NarrationTextProcessor.RemovePerformanceDirectives(selectionText).Trim();
        if (string.IsNullOrWhiteSpace(cleanSelection)) return preferred;
        if (preferred is not null && ChapterContainsSelection(preferred, cleanSelection)) return preferred;

        var currentScript = NarrationChapterService.ParseSpans(_chatterText.Text);
        var matches = currentScript.Where(c => ChapterContainsSelection(c, cleanSelection)).ToList();
        if (matches.Count == 1) return matches[0];

        // Duplicate sentences are unavoidable in narration. When more than one chapter
        // contains the snippet, use the chapter row the author deliberately clicked
        // instead of guessing from a normalized string search.
        if (matches.Count > 1 && _chapterList.SelectedIndices.Count == 1)
        {
            int selected = _chapterList.SelectedIndices[0];
            // The list index is used as an index into the freshly parsed spans, so it is checked
            // against their count first.
            if (selected >= 0 && selected < currentScript.Count)
            {
                var clicked = currentScript[selected];
                // The clicked chapter counts only if it is itself one of the matches, compared by
                // order and exact title.
                var exactClicked = matches.FirstOrDefault(c =>
                    c.Order == clicked.Order &&
                    string.Equals(c.Title, clicked.Title, StringComparison.Ordinal));
                if (exactClicked is not null) return exactClicked;
            }
        }
        return preferred;
    }

    /// <summary>
    /// Shows the takes dialog modally. A blank filter becomes null, and other filters are trimmed.
    /// </summary>
    private void OpenTakesDialog(string? filterText = null,
        IEnumerable<string>? takeIds = null)
    {
        if (_workspace == null)
        {
            MessageBox.Show(this,
                "Open an WELTETEC project to keep and compare persistent narration takes.",
                "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Runs before the dialog is built, so the dialog loads takes with any repaired chunk
        // mappings already saved.
        RepairLegacyTakeMappings();
        using var dialog = new NarrationTakesDialog(
            _workspace,
            string.IsNullOrWhiteSpace(filterText) ? null : filterText.Trim(),
            takeIds,
            _log);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Fills in ChunkText for chunk-scope takes that have selection text but no chunk. It saves
    /// only if at least one chunk was filled, and logs any exception instead of throwing.
    /// </summary>
    private void RepairLegacyTakeMappings()
    {
        if (_workspace == null) return;
        try
        {
            var takes = NarrationTakeService.Load(_workspace);
            if (takes.Count == 0) return;
            var currentScript = NarrationChapterService.ParseSpans(_chatterText.Text);
            if (currentScript.Count == 0) return;
            // Chunks are mapped using the currently selected model's prepared text, so they line
            // up with what generation for that model will look up.
            string model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
            bool changed = false;
            foreach (var take in takes)
            {
                if (string.Equals(take.Scope, "chapter", StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrWhiteSpace(take.ChunkText) ||
                    string.IsNullOrWhiteSpace(take.SelectionText)) continue;

                // The chapter is found by title first, ignoring case, then by stored order.
                // ResolveTakeChapter can still move the take to the chapter that actually contains
                // the selection.
                var originalChapter = currentScript.FirstOrDefault(c =>
                    string.Equals(c.Title, take.ChapterTitle, StringComparison.OrdinalIgnoreCase)) ??
                    currentScript.FirstOrDefault(c => c.Order == take.ChapterOrder);
                string cleanSelection = NarrationTextProcessor.RemovePerformanceDirectives(take.SelectionText);
                var chapter = ResolveTakeChapter(originalChapter, cleanSelection);
                if (chapter is null) continue;

                string chapterNeutral = NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text);
                string? neutralChunk = NarrationTakeService.MatchSelectionToChunk(
                    chapterNeutral,
                    cleanSelection);
                // Takes whose selection no longer matches a chunk are left untouched.
                if (neutralChunk == null) continue;
                string providerChapter = NarrationTextProcessor.PrepareForChatterbox(
                    chapterNeutral,
                    model,
                    _settings.Pronunciations);
                take.ChapterTitle = chapter.Title;
                take.ChapterOrder = chapter.Order;
                take.ChunkText = NarrationTakeService.MapNeutralChunkToCurrent(
                    chapterNeutral,
                    providerChapter,
                    neutralChunk);
                changed |= !string.IsNullOrWhiteSpace(take.ChunkText);
            }
            if (changed)
            {
                NarrationTakeService.Save(_workspace, takes);
                _log("Narration takes: repaired reusable sentence/range mappings saved by older builds.");
            }
        }
        catch (Exception ex)
        {
            _log("Narration takes: could not repair older take mappings: " + ex.Message);
        }
    }

    /// <summary>
    /// Accepts only a single-line selection of at most 120 characters. In chapter-only view the
    /// check covers the viewed chapter; otherwise it covers every chapter.
    /// </summary>
    private void CheckPronunciationConsistencyForSelection()
    {
        string selection = GetSelectionTextForCommand();
        string target = selection.Trim();
        if (string.IsNullOrWhiteSpace(target))
        {
            MessageBox.Show(this,
                "Select the word or short phrase you want to compare first.",
                "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (target.Length > 120 || target.Contains('\n') || target.Contains('\r'))
        {
            MessageBox.Show(this,
                "Select one word or a short phrase for the pronunciation consistency check.",
                "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        if (spans.Count == 0)
        {
            MessageBox.Show(this,
                "The narration script is empty.",
                "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        IReadOnlyList<NarrationChapterSpan> checkedSpans;
        string scopeText;
        if (IsChapterOnlyView)
        {
            // Uses the viewed chapter index when set, otherwise the chapter at the current
            // context. Either way it is checked against the parsed span count.
            int index = _chapterViewIndex >= 0 ? _chapterViewIndex : CurrentChapterIndexForContext();
            if (index < 0 || index >= spans.Count)
            {
                MessageBox.Show(this,
                    "Select exactly one chapter before checking pronunciation in Selected chapter only view.",
                    "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            checkedSpans = new[] { spans[index] };
            // The order is zero-padded, e.g. "selected chapter — 03. Arrival".
            scopeText = $"selected chapter — {spans[index].Order:00}. {spans[index].Title}";
        }
        else
        {
            checkedSpans = spans;
            scopeText = "the full script";
        }
        ShowPronunciationConsistency(target, checkedSpans, scopeText);
    }

    /// <summary>
    /// Always checks every chapter. A blank target returns silently, with no message.
    /// </summary>
    private void CheckPronunciationConsistencyAcrossFullScript(string target)
    {
        target = target.Trim();
        if (string.IsNullOrWhiteSpace(target)) return;
        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        if (spans.Count == 0)
        {
            MessageBox.Show(this,
                "The narration script is empty.",
                "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ShowPronunciationConsistency(target, spans, "the full script");
    }
}
