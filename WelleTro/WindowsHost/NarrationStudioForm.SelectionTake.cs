/*
 * Generates one narration take for a text selection, passing it through expressive text
 * preparation, audio generation, subtitle writing and optional in-place normalization, and then
 * plays it. Before any audio is produced, the selection is resolved to one chapter and one
 * processed chunk, and a partial phrase is widened to whole sentences, so a take stored in the
 * project can later be matched to that sentence or range. Tone, expressiveness and CFG weight come
 * from the requested performance preset and the model, and are blended toward the saved settings
 * by the intensity value. Takes go to the project's takes folder when a workspace exists and
 * keeping takes is enabled, and to a temporary folder otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace WelleTro;

public sealed partial class NarrationStudioForm
{
    private async Task SelectionTakeAsync(NarrationChapterSpan? chapterSpan, string displaySelection, string? performance, int performanceIntensity, string? performanceDirection, string? performanceEmphasis, CancellationToken ct)
    {
        SaveChatterboxSettings();
        SaveProjectNarrationVoice();
        // Take reuse requires an unambiguous sentence/range target. A partial
        // phrase inside a chapter is expanded to its complete sentence range.
        chapterSpan = ResolveTakeChapter(chapterSpan, displaySelection);
        if (chapterSpan is not null)
        {
            string chapterText = NarrationTextProcessor.RemovePerformanceDirectives(chapterSpan.Text);
            string selection = NarrationTextProcessor.RemovePerformanceDirectives(displaySelection).Trim();
            // A null match means the selection does not line up with a chunk. It is then widened
            // to the complete sentence range that contains it, and an empty expansion aborts
            // before any file is written.
            if (NarrationTakeService.MatchSelectionToChunk(chapterText, selection) is null)
            {
                string completeRange = NarrationTakeService.ExpandSelectionToCompleteChunkRange(chapterText, selection);
                if (string.IsNullOrWhiteSpace(completeRange))
                {
                    throw new InvalidOperationException("WELTETEC could not map this selection to one unambiguous narration sentence/range. Select a little more surrounding text and try again. No unusable comparison-only take was created.");
                }
                displaySelection = completeRange.Trim();
                _log("Narration take: expanded the partial selection to its complete sentence range so the take can be reused in Generate Narration.");
            }
        }
        string model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
        string language = _language.SelectedItem?.ToString() ?? "en";
        string reference = CurrentReferenceVoicePath();
        // An empty performance falls back to Neutral, and any preset that is not neutral after
        // normalization counts as an expressive request.
        string requestedPerformance = NarrationTextProcessor.NormalizePerformancePreset(string.IsNullOrWhiteSpace(performance) ? "Neutral" : performance);
        bool performanceToneRequested = !string.Equals(requestedPerformance, "neutral", StringComparison.OrdinalIgnoreCase);
        // Expressive requests on a Qwen base model switch to "multilingual_v3", and expressive
        // requests on "turbo" or "nano" switch to "original". Every other case keeps the selected
        // model, so "nano" with a non-neutral preset yields "original", while "nano" with Neutral
        // stays "nano".
        string tone = performanceToneRequested && QwenPerformanceInstruction.IsBase(model) ? "multilingual_v3" : performanceToneRequested && (string.Equals(model, "turbo", StringComparison.OrdinalIgnoreCase) || string.Equals(model, "nano", StringComparison.OrdinalIgnoreCase)) ? "original" : model;
        string expressiveChapterText = performanceToneRequested ? NarrationTextProcessor.WrapPerformanceDirective(displaySelection, requestedPerformance) : displaySelection;

        string providerText = NarrationTextProcessor.PrepareForChatterbox(
            expressiveChapterText,
            tone,
            _settings.Pronunciations,
            "Neutral");
        // Performance guidance with intensity, direction and emphasis is layered on after the base
        // preparation, which was given "Neutral". A blank result stops the take here, before any
        // output path is created.
        providerText = NarrationTextProcessor.ApplyPerformanceGuidance(providerText, requestedPerformance, performanceIntensity, performanceDirection, performanceEmphasis, tone);
        if (string.IsNullOrWhiteSpace(providerText))
        {
            throw new InvalidOperationException("The selected text is empty after narration processing.");
        }

        // Store the model-ready text for the neutral approved chapter.  For
        // a partial chapter selection, locate the corresponding sentence or
        // sentence range in that processed chapter text.
        string? chunkText = null;
        if (chapterSpan is not null)
        {
            // The chapter and the selection are stripped of directives and prepared with the
            // selected model rather than the tone, so the stored chunk matches the neutral chapter
            // text used later by Generate Narration.
            string neutralChapterText = NarrationTextProcessor.RemovePerformanceDirectives(chapterSpan.Text);
            string selectionWithoutDirective = NarrationTextProcessor.RemovePerformanceDirectives(displaySelection);
            string neutralProcessed = NarrationTextProcessor.PrepareForChatterbox(
                neutralChapterText,
                model,
                _settings.Pronunciations);
            string selectedProcessed = NarrationTextProcessor.PrepareForChatterbox(
                selectionWithoutDirective,
                model,
                _settings.Pronunciations);
            // If the raw neutral selection matches a chunk, that chunk is mapped into the
            // processed chapter text. Otherwise the processed selection is matched directly, and
            // chunkText stays null when both attempts fail.
            string? approvedNeutralChunk = NarrationTakeService.MatchSelectionToChunk(neutralChapterText, selectionWithoutDirective);
            chunkText = approvedNeutralChunk is not null
                ? NarrationTakeService.MapNeutralChunkToCurrent(neutralChapterText, neutralProcessed, approvedNeutralChunk)
                : NarrationTakeService.MatchSelectionToChunk(neutralProcessed, selectedProcessed);
        }

        // Project storage needs both a workspace and the keep-takes option. In that mode, a
        // missing chapter or chunk throws here, before generation.
        bool useProjectTakeStorage = _workspace is not null && _keepRegenerationTakes.Checked;
        if (useProjectTakeStorage && (chapterSpan is null || string.IsNullOrWhiteSpace(chunkText)))
        {
            // Do not generate or write WAV/SRT files when the take's chapter
            // target cannot be established; it could not be reused safely.
            throw new InvalidOperationException(
                "WELTETEC could not establish a reusable target for this take. The take was not generated "
                + "or saved. Select text inside one narration chapter and try again.");
        }

        string takeRoot = useProjectTakeStorage ? NarrationScriptService.TakesFolder(_workspace!) : Path.Combine(Path.GetTempPath(), "WELTETEC_Narration_Takes");
        Directory.CreateDirectory(takeRoot);
        // The label joins the first five whitespace-separated words, so "The quick brown fox jumps
        // over" becomes "The_quick_brown_fox_jumps". A millisecond timestamp and UniquePath keep
        // repeated takes from overwriting each other.
        string label = string.Join("_", displaySelection.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(5));
        string output = Path.Combine(
            takeRoot,
            FcHash.SafeFileName("take_" + label + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")) + ".wav");
        output = UniquePath(output);

        _chatterAction.Text = performanceToneRequested
            ? $"Generating a new {DisplayPerformancePreset(requestedPerformance)} take ({DisplayModelName(tone)})…"
            : "Generating a new narration take…";
        // Neutral takes use the saved Chatterbox settings. Expressive takes
        // use the preset's values, scaled by the intensity control for
        // non-Qwen models.
        double expressiveness;
        double cfg;
        if (!performanceToneRequested)
        {
            expressiveness = _settings.ChatterboxExpressiveness;
            cfg = _settings.ChatterboxCfgWeight;
        }
        else
        {
            (expressiveness, cfg) = ExpressiveTakeSettings(requestedPerformance, tone);
        }
        bool qwenPerformanceMode = QwenPerformanceInstruction.IsQwen(tone);
        if (performanceToneRequested && !qwenPerformanceMode)
        {
            // Intensity is clamped to 0..1, so values above 100 act as 100 and negative values act
            // as 0. With saved expressiveness 0.5, a preset value of 0.9 and intensity 50, the
            // result is 0.5 + 0.4 × 0.5 = 0.7. Qwen tones skip this blend and get their sampling
            // from BuildQwenToneSampling instead.
            double intensity = Math.Clamp(performanceIntensity / 100.0, 0, 1);
            expressiveness = _settings.ChatterboxExpressiveness + ((expressiveness - _settings.ChatterboxExpressiveness) * intensity);
            cfg = _settings.ChatterboxCfgWeight + ((cfg - _settings.ChatterboxCfgWeight) * intensity);
        }
        var qwenSampling = qwenPerformanceMode ? BuildQwenToneSampling(requestedPerformance, performanceIntensity, performanceDirection) : null;

        var result = await GenerateTakeAudioWithShortLineGuardAsync(
            providerText,
            displaySelection,
            tone,
            language,
            reference,
            output,
            expressiveness,
            cfg,
            ct,
            null,
            qwenSampling,
            requestedPerformance,
            performanceIntensity,
            performanceDirection,
            performanceEmphasis).ConfigureAwait(true);
        // Subtitles are written from the generation segments before normalization, and
        // normalization receives those same segments.
        string subtitlePath = NarrationSubtitleService.WriteForGeneration(output, result.Segments, _settings.Pronunciations);
        if (_normalizeNarration.Checked)
        {
            await NormalizeGeneratedAudioInPlaceAsync(output, result.Segments, ct, true).ConfigureAwait(true);
        }

        // New entries are stored unapproved, with the display form of the requested preset and the
        // tone that actually generated the audio.
        if (useProjectTakeStorage)
        {
            // chapterSpan and chunkText were resolved above, before generation,
            // so a non-matching take is never written and then hidden as an
            // unusable artifact.
            NarrationTakeService.Add(_workspace!, new NarrationTakeEntry
            {
                ChapterTitle = chapterSpan!.Title,
                ChapterOrder = chapterSpan.Order,
                SelectionText = displaySelection.Trim(),
                ProviderText = providerText,
                ChunkText = chunkText,
                AudioFile = NarrationTakeService.StorePath(_workspace!, output),
                SubtitleFile = NarrationTakeService.StorePath(_workspace!, subtitlePath),
                Performance = DisplayPerformancePreset(string.IsNullOrWhiteSpace(performance) ? "Neutral" : performance),
                GenerationModel = tone,
                Approved = false
            });
            _log("✓ Narration take created: " + output);
        }

        _lastSelectionText = displaySelection.Trim();
        _lastSelectionAudioPath = output;
        SetLastAudio(output);
        // For a resolved chapter, the preview index is found by re-parsing the current editor text
        // and matching both order and title exactly. A miss (-1) passes null to the preview.
        int liveChapterIndex = chapterSpan is null
            ? CurrentChapterIndexForContext()
            : NarrationChapterService.ParseSpans(_chatterText.Text).ToList().FindIndex(x => x.Order == chapterSpan.Order && string.Equals(x.Title, chapterSpan.Title, StringComparison.Ordinal));
        StartNarrationPreviewWithRetry(output, () => _audioPreview.Play(output), liveChapterIndex < 0 ? null : liveChapterIndex);
        _lastAudio.Text = "Playing narration take: " + Path.GetFileName(output);
        _chatterAction.Text = useProjectTakeStorage
            ? "Take saved and ready. Use Takes… to audition alternatives and choose which one Generate Narration should use for this sentence/range."
            : "Temporary take created and played. Enable ‘Keep regeneration takes for comparison’ in Voice Style if you want future alternatives saved in the project.";
    }
}
