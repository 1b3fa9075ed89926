/*
 * Generates narration audio one chapter at a time, assembles a preview from it, and later promotes
 * the preview chapters into the project. GenerateChaptersAsync parses the script and saves it into
 * the project. It weights each chapter for progress reporting and calls GenerateOneChapterAsync
 * for each chapter in the preview chapters folder. It then uses BuildGeneratedChapterParts to
 * gather WAV/SRT pairs for NarrationAssemblyService, which writes preview_narration.wav and .srt.
 * UseGeneratedNarrationInProjectAsync copies every preview chapter, with its performance sidecar
 * and loudness marker, into the project chapters folder and attaches the resulting parts to the
 * saved project. Reuse decisions rest on hidden signature files kept beside each chapter, which
 * are compared as trimmed ordinal strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelleTro;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm {
    /// <summary>
    /// With selectedOnly set, only the chapters highlighted in the list are synthesised and reuse
    /// is never allowed. Otherwise every chapter is processed and unchanged ones are reused.
    /// RunBusyAsync supplies the cancellation token and takes _chatterAction as its status control.
    /// </summary>
    private async Task GenerateChaptersAsync(bool selectedOnly) =>
        await RunBusyAsync(async ct => {
            if (_workspace == null) throw new InvalidOperationException("Open an WELTETEC project to generate managed narration chapters.");
            var allChapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
            if (allChapters.Count == 0) throw new InvalidOperationException("Enter narration text first.");
            // Managed chapter files need the script stored in the project. Declining the prompt
            // cancels the whole run through OperationCanceledException rather than generating from
            // a session-only script.
            if (_sessionOnlyNarration) {
                var copy = MessageBox.Show(this, "Managed chapter WAV/SRT files need the narration script stored with the project so WELTETEC and MCP can keep the chapter set synchronized.\n\nCopy it into the project's Narration folder now?", "Store project narration", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (copy != DialogResult.Yes) throw new OperationCanceledException("Narration generation cancelled because the session-only script was not copied into the project.");
                NarrationScriptService.SaveCanonical(_workspace, _chatterText.Text);
                _sessionOnlyNarration = false;
                _scriptDirty = false;
            }
            List<NarrationChapter> chapters;
            if (selectedOnly) {
                // A stale selection is trimmed to the parsed chapter range, deduplicated and
                // sorted, so it can never index past the end. For example, a selection {3, 1, 1,
                // 9} over 5 chapters becomes [1, 3].
                int[] selected = _chapterList.SelectedIndices.Cast<int>().Where(i => i >= 0 && i < allChapters.Count).Distinct().OrderBy(i => i).ToArray();
                if (selected.Length == 0) throw new InvalidOperationException("Select one or more chapters on the left first.");
                chapters = selected.Select(i => allChapters[i]).ToList();
            } else {
                chapters = allChapters;
            }
            SaveChatterboxSettings(); SaveProjectNarrationVoice();
            // Model falls back to "turbo" and language to "en" when nothing is selected. The same
            // model, language, reference and chapterDir values go to both the reuse prediction and
            // the generation call, so the two see the same inputs.
            var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo"; var language = _language.SelectedItem?.ToString() ?? "en"; var reference = CurrentReferenceVoicePath(); var chapterDir = NarrationScriptService.PreviewChaptersFolder(_workspace);
            // The script is saved again right before synthesis, so the stored script always
            // matches the chapters being generated.
            NarrationScriptService.SaveCanonical(_workspace, _chatterText.Text); _scriptDirty = false;
            // Reuse is only predicted for full runs; in selected-only runs every chapter counts as
            // changed. This prediction drives only the progress weights and labels, because
            // GenerateOneChapterAsync makes its own reuse decision.
            bool[] chapterReusable = chapters.Select(chapter => !selectedOnly && CanReuseChapterWithoutSynthesis(chapter, model, language, reference, "Neutral", chapterDir)).ToArray();
            // A reusable chapter weighs 1. Any other chapter weighs its prepared text length, plus
            // 120 per estimated fast block when Qwen is selected, with a minimum of 1. Example:
            // 800 prepared characters with 3 blocks under Qwen give 800 + 360 = 1160.
            int[] chapterWeights = chapters.Select((chapter, index) => {
                if (chapterReusable[index]) return 1;
                string text = NarrationTextProcessor.PrepareForChatterbox(
                    chapter.Text,
                    model,
                    _settings.Pronunciations,
                    "Neutral");
                int driverCost = IsQwenSelected
                    ? QwenRuntimeService.EstimateFastBlockCount(text) * 120
                    : 0;
                return Math.Max(1, text.Length + driverCost);
            }).ToArray();
            // The floor of 1 keeps the fraction computations below from dividing by zero.
            int totalWorkUnits = Math.Max(1, chapterWeights.Sum());
            double completedWorkUnits = 0;
            double generatedFreshUnits = 0;
            int freshSamples = 0;
            var generationClock = Stopwatch.StartNew();
            var synthesisClock = new Stopwatch();
            _generationProgress.Visible = true;
            _generationProgress.Style = ProgressBarStyle.Blocks;
            _generationProgress.Value = 0;
            int regeneratedCount = 0;
            for (int chapterIndex = 0; chapterIndex < chapters.Count; chapterIndex++) {
                ct.ThrowIfCancellationRequested();
                var chapter = chapters[chapterIndex];
                int chapterUnits = chapterWeights[chapterIndex];
                // The base is captured for each chapter so the progress callback can add
                // within-chapter progress to a fixed starting point instead of to the running
                // total.
                double completedBeforeChapter = completedWorkUnits;
                string chapterLabel = selectedOnly
                    ? $"Generating selected chapter {chapterIndex + 1}/{chapters.Count}: {chapter.Title}"
                    : chapterReusable[chapterIndex]
                        ? $"Reusing unchanged chapter {chapter.Order}/{allChapters.Count}: {chapter.Title}"
                        : $"Generating changed chapter {chapter.Order}/{allChapters.Count}: {chapter.Title}";
                _chatterAction.Text = chapterLabel + "…";
                // Progress<T> invokes this handler on the synchronization context captured when it
                // is constructed, so the handler may update the clocks and counters shared with
                // the loop.
                var progress = new Progress<ChatterboxRuntimeService.ChatterboxGenerationProgress>(p => {
                    // The synthesis clock starts on the first non-preparation report, so time
                    // spent preparing is not counted as synthesis time.
                    if (!p.IsPreparation && !synthesisClock.IsRunning) synthesisClock.Start();
                    // The fraction is clamped to the range 0 to 1 and is 0 when the total is
                    // unknown. Example: a chapter weighing 1000 that starts at 2000, reporting 30
                    // of 120 text units, gives 0.25 and a current total of 2250.
                    double chunkFraction = p.TotalTextUnits > 0
                        ? Math.Clamp(p.CompletedTextUnits / (double)p.TotalTextUnits, 0, 1)
                        : 0;
                    double currentCompleted = completedBeforeChapter + chapterUnits * chunkFraction;
                    if (p.GeneratedFresh) {
                        double chunkFreshFraction = p.TotalTextUnits > 0
                            ? p.CurrentChunkTextUnits / (double)p.TotalTextUnits
                            : 0;
                        // Each freshly generated chunk is credited with its share of the chapter
                        // weight, with a minimum of 1, and is counted as one sample. Example: a
                        // 30-unit chunk out of 120 in a chapter weighing 1000 adds 250.
                        generatedFreshUnits += Math.Max(1, chapterUnits * Math.Max(0, chunkFreshFraction));
                        freshSamples++;
                    }
                    UpdateNarrationGenerationProgress(
                        chapterLabel,
                        currentCompleted / totalWorkUnits,
                        totalWorkUnits - currentCompleted,
                        generatedFreshUnits,
                        freshSamples,
                        generationClock,
                        synthesisClock,
                        p.Stage,
                        p.IsPreparation);
                });
                // The call returns true when chapter audio was written, whether by synthesis, by
                // copying an approved take or by patching, and false when existing files were
                // reused. Reuse is permitted only in full runs.
                if (await GenerateOneChapterAsync(
                    chapter,
                    model,
                    language,
                    reference,
                    "Neutral",
                    chapterDir,
                    !selectedOnly,
                    ct,
                    progress)) regeneratedCount++;
                // Once a chapter finishes, progress advances by its full weight however far the
                // callback reports reached.
                completedWorkUnits += chapterUnits;
                UpdateNarrationGenerationProgress(
                    chapterLabel,
                    completedWorkUnits / totalWorkUnits,
                    totalWorkUnits - completedWorkUnits,
                    generatedFreshUnits,
                    freshSamples,
                    generationClock,
                    synthesisClock,
                    null,
                    false);
            }
            // Parts are collected for all chapters, not only the processed ones, so the preview
            // always covers the whole script.
            var parts = BuildGeneratedChapterParts(allChapters, chapterDir, out var missing);
            if (missing.Count > 0) {
                // In selected-only mode, missing chapter files are expected. The first selected
                // chapter becomes the last audio and the method returns without assembling
                // anything. A full run instead fails, naming up to six missing titles and adding
                // an ellipsis if there are more.
                if (selectedOnly) {
                    SetLastAudio(Path.Combine(chapterDir, chapters[0].SafeStem + ".wav"));
                    _chatterAction.Text = $"Generated {chapters.Count} selected chapter(s). Generate Narration once to create the remaining chapter files and final narration.";
                    return;
                }
                throw new InvalidOperationException("Generated WAV/SRT pairs are missing for: " + string.Join(", ", missing.Take(6)) + (missing.Count > 6 ? "…" : ""));
            }
            var folder = NarrationScriptService.PreviewFolder(_workspace!);
            var final = Path.Combine(folder, "preview_narration.wav");
            var previewSrt = Path.Combine(folder, "preview_narration.srt");
            // The preview is assembled from the explicit part list, using the paragraph pause
            // taken from the pacing profile. It is written to the preview folder and does not
            // touch the project.
            var result = await new NarrationAssemblyService(_workspace!, _tools, _log).BuildExplicitAsync(parts, final, previewSrt, NarrationPacingProfile.FromSettings(_settings).ParagraphPauseMs, ct);
            string assembledAudio = result.AudioPath;
            bool completeVolumeFixed = false;
            // The slow complete-preview pass runs only when both checkboxes are ticked. If that
            // pass does not report success, the assembled audio path stays as it was.
            if (_normalizeNarration.Checked && _autoFixCompletePreviewVolume.Checked) {
                _chatterAction.Text = "Fixing complete preview volume (optional slow pass)…";
                var completeVolume = await FixCompletePreviewVolumeFromChaptersAsync(
                    allChapters,
                    assembledAudio,
                    previewSrt,
                    false,
                    ct);
                completeVolumeFixed = completeVolume.FixedCompletePreview;
                if (completeVolume.FixedCompletePreview) assembledAudio = completeVolume.PreviewAudio;
            }
            // Four outcomes are possible: normalization off, the complete pass fixed the volume,
            // the complete pass failed, or only the per-chapter levelling ran.
            string volumeStatus = !_normalizeNarration.Checked
                ? "Consistent narration volume was disabled."
                : _autoFixCompletePreviewVolume.Checked
                    ? completeVolumeFixed
                        ? "Complete preview volume was automatically fixed and verified."
                        : "WARNING: the optional complete-preview volume pass failed; generated speech remains individually levelled."
                    : "New/changed speech is levelled to -16 LUFS. Complete preview was not reprocessed; use Fix Preview Volume only if playback reveals a mismatch.";
            // A selected-only run points playback at the first selected chapter, while a full run
            // points it at the assembled preview.
            SetLastAudio(selectedOnly
                ? Path.Combine(chapterDir, chapters[0].SafeStem + ".wav")
                : assembledAudio);
            // A regeneratedCount of 0 in a full run means every chapter was reused.
            _chatterAction.Text = selectedOnly
                ? $"Regenerated {chapters.Count} selected chapter(s) and rebuilt preview_narration.wav + SRT. {volumeStatus} Project attachment was not changed."
                : regeneratedCount == 0
                    ? $"Narration is already up to date. Reused all {allChapters.Count} generated chapter(s) and rebuilt the preview; no Chatterbox synthesis was needed. {volumeStatus}"
                    : $"Generated {regeneratedCount} changed chapter(s), reused {allChapters.Count - regeneratedCount}, and built preview_narration.wav + preview_narration.srt. {volumeStatus} Preview it, then click Use in Project when you're happy.";
            _log("✓ Narration preview ready: " + assembledAudio);
        }, _chatterAction);

    /// <summary>
    /// Promotes the existing preview chapters into the project. It does not synthesise anything and
    /// requires a preview WAV/SRT pair for every chapter.
    /// </summary>
    private async Task UseGeneratedNarrationInProjectAsync() =>
        await RunBusyAsync(async ct => {
            if (_workspace == null) throw new InvalidOperationException("Open a render-ready WELTETEC project first.");
            var document = ProjectDocument.Load(_workspace.ProjectFile);
            // Only render-ready projects expose the RenderProject whose narration parts are
            // replaced below.
            if (document.Kind != ProjectRecipeKind.RenderReady) throw new InvalidOperationException("Narration can be attached automatically only to a render-ready format-2 project.");
            var chapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
            if (chapters.Count == 0) throw new InvalidOperationException("Enter narration text first.");
            var previewChapterDir = NarrationScriptService.PreviewChaptersFolder(_workspace);
            // The returned parts are discarded here; only the missing list matters. It checks that
            // every chapter has a preview pair before any file is copied.
            BuildGeneratedChapterParts(chapters, previewChapterDir, out var previewMissing);
            if (previewMissing.Count > 0) throw new InvalidOperationException("Generate Narration first. Preview WAV/SRT pairs are missing for: " + string.Join(", ", previewMissing.Take(6)) + (previewMissing.Count > 6 ? "…" : ""));
            // Unlike generation, no prompt is shown here; a session-only script is simply saved
            // into the project.
            if (_sessionOnlyNarration) {
                NarrationScriptService.SaveCanonical(_workspace, _chatterText.Text);
                _sessionOnlyNarration = false;
                _scriptDirty = false;
            }
            var project = document.RenderProject;
            // Declining to keep existing narration timing edits cancels the operation before any
            // project file is touched.
            if (project.NarrationEdits.Count > 0 && MessageBox.Show(this,
                "This project already contains narration timing edits. Replacing the base narration can make those timestamps refer to the wrong words.\n\nKeep the existing edits and use the newly generated narration anyway?",
                "Use generated narration", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                throw new OperationCanceledException();
            string chapterDir = NarrationScriptService.ChaptersFolder(_workspace);
            // Publishing is deliberately explicit.
            foreach (var chapter in chapters) {
                ct.ThrowIfCancellationRequested();
                string previewWav = Path.Combine(previewChapterDir, chapter.SafeStem + ".wav");
                string previewSrt = Path.Combine(previewChapterDir, chapter.SafeStem + ".srt");
                // The preview pair is processed first so that the project copies reflect whatever
                // EnsureExistingNarrationNormalizedAsync changes. Copies overwrite any existing
                // project chapter files.
                await EnsureExistingNarrationNormalizedAsync(previewWav, previewSrt, ct);
                File.Copy(previewWav, Path.Combine(chapterDir, chapter.SafeStem + ".wav"), true);
                File.Copy(previewSrt, Path.Combine(chapterDir, chapter.SafeStem + ".srt"), true);
                string projectWav = Path.Combine(chapterDir, chapter.SafeStem + ".wav");
                string previewPerformanceSidecar = ChapterPerformanceSidecarPath(previewWav);
                string projectPerformanceSidecar = ChapterPerformanceSidecarPath(projectWav);
                // The preview's performance sidecar is copied when it exists. Otherwise the key is
                // computed from the chapter text and the current performance selection, which
                // defaults to "Neutral".
                if (File.Exists(previewPerformanceSidecar)) {
                    File.Copy(previewPerformanceSidecar, projectPerformanceSidecar, true);
                } else {
                    var performance = NarrationTextProcessor.EffectivePerformanceKey(
                        chapter.Text,
                        _performance.SelectedItem?.ToString() ?? "Neutral");
                    WriteChapterPerformanceSidecar(projectWav, performance);
                }
                // The project WAV gets a loudness marker only if the preview has a current one.
                // Otherwise any marker already beside the project WAV is deleted, ignoring
                // failures, so it never keeps a marker from an earlier file.
                if (NarrationLoudnessService.HasCurrentMarker(previewWav))
                    NarrationLoudnessService.WriteMarker(projectWav);
                else {
                    string marker = NarrationLoudnessService.MarkerPath(projectWav);
                    try {
                        if (File.Exists(marker)) File.Delete(marker);
                    } catch { }
                }
            }
            // Parts are rebuilt from the project folder, so the asset paths point at the promoted
            // copies rather than at the preview.
            var parts = BuildGeneratedChapterParts(chapters, chapterDir, out var missing);
            if (missing.Count > 0) throw new InvalidOperationException("WELTETEC could not promote every preview chapter into the project narration folder.");
            // The new parts replace the previous ones. The project file is saved only after
            // EnsureBuiltAsync returns a result, so a failed assembly leaves the saved project
            // unchanged.
            project.NarrationParts = parts;
            project.AutoBuildNarration = true;
            var result = await new NarrationAssemblyService(_workspace, _tools, _log).EnsureBuiltAsync(project, false, ct) ?? throw new InvalidOperationException("WELTETEC could not assemble the generated narration chapters.");
            FcJson.Save(_workspace.ProjectFile, project);
            // Only after saving is the MCP bridge pointed at the project and ProjectChanged
            // raised.
            McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
            ProjectChanged?.Invoke();
            SetLastAudio(result.AudioPath);
            LogProjectNarrationAssets(result.AudioPath, result.SubtitlePath);
            _chatterAction.Text = $"Project now uses the generated narration ({chapters.Count} chapter part(s)) and matching SRT.";
            MessageBox.Show(this,
                "The generated narration and matching SRT are now attached to this project.\n\nGenerating again will not replace the project narration until you click Use in Project again.",
                "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }, _chatterAction);

    /// <summary>
    /// Walks the chapters in order, checking for stem.wav and stem.srt in chapterDir. A chapter
    /// with both files becomes a part whose asset paths are relative to the workspace root and use
    /// forward slashes, for example "Narration/Chapters/01.wav". Any other chapter adds its title
    /// to missing. Throws when no project is open.
    /// </summary>
    private List<FcNarrationPart> BuildGeneratedChapterParts(
        IReadOnlyList<NarrationChapter> chapters,
        string chapterDir,
        out List<string> missing) {
        if (_workspace == null) throw new InvalidOperationException("No WELTETEC project is open.");
        missing = [];
        List<FcNarrationPart> parts = [];
        foreach (var chapter in chapters) {
            string wav = Path.Combine(chapterDir, chapter.SafeStem + ".wav");
            string srt = Path.Combine(chapterDir, chapter.SafeStem + ".srt");
            if (!File.Exists(wav) || !File.Exists(srt)) {
                missing.Add(chapter.Title);
                continue;
            }
            parts.Add(new FcNarrationPart {
                Order = chapter.Order,
                Label = chapter.Title,
                Asset = Path.GetRelativePath(_workspace.Root, wav).Replace('\\', '/'),
                SubtitleAsset = Path.GetRelativePath(_workspace.Root, srt).Replace('\\', '/')
            });
        }
        return parts;
    }

    /// <summary>
    /// Predicts the reuse check that GenerateOneChapterAsync performs, recomputing the same full
    /// signature. The two computations must stay in step, or progress labels will disagree with
    /// what actually happens. It needs the WAV, the SRT and the .fcvoice file to exist, and any
    /// exception yields false.
    /// </summary>
    private bool CanReuseChapterWithoutSynthesis(
        NarrationChapter chapter,
        string model,
        string language,
        string reference,
        string defaultPerformance,
        string chapterDir) {
        if (_workspace == null) return false;
        string wav = Path.Combine(chapterDir, chapter.SafeStem + ".wav");
        string srt = Path.Combine(chapterDir, chapter.SafeStem + ".srt");
        string signatureFile = Path.Combine(chapterDir, "." + chapter.SafeStem + ".fcvoice");
        if (!File.Exists(wav) || !File.Exists(srt) || !File.Exists(signatureFile)) return false;
        try {
            string providerText = NarrationTextProcessor.PrepareForChatterbox(
                chapter.Text,
                model,
                _settings.Pronunciations,
                defaultPerformance);
            if (string.IsNullOrWhiteSpace(providerText)) return false;
            // Approval text has performance directives stripped and no default performance
            // applied, so approved takes match the spoken words only.
            string approvalText = NarrationTextProcessor.PrepareForChatterbox(
                NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text),
                model,
                _settings.Pronunciations);
            var wholeChapterTake = NarrationTakeService.ApprovedWholeChapter(_workspace, chapter, approvalText);
            // When an approved whole-chapter take exists, individual approved takes are ignored in
            // the signature.
            var approvedTakes = wholeChapterTake != null
                ? []
                : NarrationTakeService.ApprovedForChapter(_workspace, chapter, approvalText).ToArray();
            string baseSignatureInput = providerText;
            if (wholeChapterTake != null) {
                var audio = new FileInfo(NarrationTakeService.ResolveAudio(_workspace, wholeChapterTake));
                // The take's id, performance, file length and last-write ticks all enter the
                // signature, so replacing the take's audio file forces regeneration.
                baseSignatureInput += $"\napproved_whole_chapter_take={wholeChapterTake.Id}:{wholeChapterTake.Performance}:{audio.Length}:{audio.LastWriteTimeUtc.Ticks}";
            }
            string expectedSignature = BuildChapterGenerationSignature(baseSignatureInput, model, language, reference, approvedTakes);
            // The comparison is ordinal, made after trimming the stored text.
            return string.Equals(File.ReadAllText(signatureFile).Trim(), expectedSignature, StringComparison.Ordinal);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Tries four strategies in order: reuse the existing files when the signature matches, copy an
    /// approved whole-chapter take, patch approved takes into a still-current Qwen recording, and
    /// finally full synthesis. It returns false only on reuse.
    /// </summary>
    private async Task<bool> GenerateOneChapterAsync(
        NarrationChapter chapter,
        string model,
        string language,
        string reference,
        string defaultPerformance,
        string chapterDir,
        bool allowReuse,
        CancellationToken ct,
        IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress>? progress = null) {
        string finalWav = Path.Combine(chapterDir, chapter.SafeStem + ".wav");
        string finalSrt = Path.Combine(chapterDir, chapter.SafeStem + ".srt");
        string signatureFile = Path.Combine(chapterDir, "." + chapter.SafeStem + ".fcvoice");
        // The base fingerprint excludes approved takes: adding or removing one is handled by the
        // take patcher below.
        string baseSignatureFile = Path.Combine(chapterDir, "." + chapter.SafeStem + ".fcvoicebase");
        // The performance key is written to the sidecar and also decides whether each approved
        // take is context-matched.
        string performanceKey = NarrationTextProcessor.EffectivePerformanceKey(chapter.Text, defaultPerformance);
        string providerText = NarrationTextProcessor.PrepareForChatterbox(
            chapter.Text,
            model,
            _settings.Pronunciations,
            defaultPerformance);
        // A chapter that processes to blank text is an error rather than being silently skipped.
        if (string.IsNullOrWhiteSpace(providerText))
            throw new InvalidOperationException("Chapter '" + chapter.Title + "' is empty after narration processing.");
        // Approved takes are matched against the pronunciation-transformed text without performance directives.
        string semanticApprovalText = NarrationTextProcessor.PrepareForChatterbox(
            NarrationTextProcessor.RemovePerformanceDirectives(chapter.Text),
            model,
            _settings.Pronunciations);
        var wholeChapterTake = _workspace == null
            ? null
            : NarrationTakeService.ApprovedWholeChapter(_workspace, chapter, semanticApprovalText);
        // Approved takes are empty when no project is open or when a whole-chapter take takes
        // precedence.
        var approvedTakes = _workspace == null || wholeChapterTake != null
            ? []
            : NarrationTakeService.ApprovedForChapter(_workspace, chapter, semanticApprovalText).ToArray();
        // Each replacement pairs the provider chunk matched for that take with the take's resolved
        // audio and a context-match flag, so synthesis can substitute the approved audio.
        var replacementTakes = _workspace == null
            ? []
            : approvedTakes.Select(take => new ChatterboxRuntimeService.ChatterboxReplacementTake(
                NarrationTakeService.MatchApprovedTakeToCurrentProviderChunk(providerText, take),
                NarrationTakeService.ResolveAudio(_workspace, take),
                ShouldContextMatchApprovedTake(take, performanceKey))).ToArray();
        string baseSignatureInput = providerText;
        if (wholeChapterTake != null && _workspace != null) {
            var wholeChapterAudio = new FileInfo(NarrationTakeService.ResolveAudio(_workspace, wholeChapterTake));
            baseSignatureInput += $"\napproved_whole_chapter_take={wholeChapterTake.Id}:{wholeChapterTake.Performance}:{wholeChapterAudio.Length}:{wholeChapterAudio.LastWriteTimeUtc.Ticks}";
        }
        // Two fingerprints are built. The full one includes the approved takes and any
        // whole-chapter take identity. The base one covers only the provider text, model, language
        // and reference, which describes the recording before takes are applied.
        string signature = BuildChapterGenerationSignature(
            baseSignatureInput,
            model,
            language,
            reference,
            approvedTakes);
        string baseSignature = BuildChapterGenerationSignature(
            providerText,
            model,
            language,
            reference,
            []);
        // On a signature match the existing pair is normalized if needed, the sidecar is
        // rewritten, and false is returned. Any failure while reading falls through to the later
        // strategies.
        if (allowReuse && File.Exists(finalWav) && File.Exists(finalSrt) && File.Exists(signatureFile)) {
            try {
                if (string.Equals(File.ReadAllText(signatureFile).Trim(), signature, StringComparison.Ordinal)) {
                    await EnsureExistingNarrationNormalizedAsync(finalWav, finalSrt, ct);
                    // Back-fill the performance sidecar for chapters generated before it existed.
                    WriteChapterPerformanceSidecar(finalWav, performanceKey);
                    _log($"↻ Narration chapter {chapter.Order:00}: {chapter.Title} is unchanged; reusing its existing WAV/SRT.");
                    return false;
                }
            } catch { /* regenerate below */ }
        }

        // An approved whole-chapter take is copied as-is instead of synthesising the chapter.
        if (wholeChapterTake != null && _workspace != null) {
            // The take's subtitle file is resolved separately from its audio and copied over the
            // chapter SRT.
            string whole = NarrationTakeService.ResolveAudio(_workspace, wholeChapterTake);
            string wholeSrt = NarrationTakeService.ResolvePath(_workspace, wholeChapterTake.SubtitleFile);
            File.Copy(whole, finalWav, true);
            File.Copy(wholeSrt, finalSrt, true);
            await EnsureExistingNarrationNormalizedAsync(finalWav, finalSrt, ct);
            string performance = NarrationTextProcessor.NormalizePerformancePreset(wholeChapterTake.Performance);
            WriteChapterPerformanceSidecar(finalWav, performance);
            // This result used its exact approved source recording rather than the currently stored
            // base recording. Remove any base fingerprint so a later full-chapter synthesis cannot
            // incorrectly reuse it as the base for word-level patches.
            try {
                if (File.Exists(baseSignatureFile)) File.Delete(baseSignatureFile);
            } catch { }
            // Writing the full signature lets the next run reuse this copied take unchanged.
            File.WriteAllText(signatureFile, signature);
            _log($"✓ Narration chapter {chapter.Order:00}: {chapter.Title} → approved {wholeChapterTake.Performance} whole-chapter take reused exactly.");
            return true;
        }

        // Patch approved takes into the existing chapter when its base recording is still current.
        if (IsQwenSelected && allowReuse && approvedTakes.Length > 0 && File.Exists(finalWav) && File.Exists(finalSrt) &&
            _workspace != null &&
            CanPatchQwenApprovedTakesWithoutBaseRegeneration(baseSignatureFile, baseSignature)) {
            // Patching is attempted only when the base fingerprint still matches, meaning the
            // existing WAV came from the same text and voice settings. If no take is applied,
            // control falls through to full synthesis.
            int patched = await new ApprovedNarrationTakePatchService(_workspace, _tools, _log)
                .TryPatchExistingChapterAsync(
                    finalWav,
                    finalSrt,
                    providerText,
                    approvedTakes,
                    _settings.Pronunciations,
                    ct);
            if (patched > 0) {
                // The base fingerprint is left untouched here, because the underlying base
                // recording has not changed.
                WriteChapterPerformanceSidecar(finalWav, performanceKey);
                File.WriteAllText(signatureFile, signature);
                _log($"✓ Narration chapter {chapter.Order:00}: {chapter.Title} → {patched} approved provider-mixed take(s) applied without re-synthesising the chapter.");
                return true;
            }
        }

        // Work goes to a dot-prefixed temporary name carrying a GUID inside the chapter folder.
        // The final files are replaced only by the moves at the end, and the finally block removes
        // any temporary leftovers.
        string tempWav = Path.Combine(chapterDir, "." + chapter.SafeStem + "_" + Guid.NewGuid().ToString("N") + ".wav");
        // The temporary SRT takes the WAV's name with a .srt extension; the move below expects the
        // subtitle at exactly that path.
        string tempSrt = Path.ChangeExtension(tempWav, ".srt");
        try {
            // With no project open there is no chunk cache. The cache namespace is built from the
            // model, language, reference, expressiveness and CFG weight, so changing any of them
            // gives a different namespace.
            string? cacheFolder = _workspace == null ? null : NarrationScriptService.ChunkCacheFolder(_workspace);
            string cacheNamespace = BuildVoiceChunkCacheNamespace(model, language, reference);
            var generated = await GenerateProviderAudioAsync(
                providerText,
                model,
                language,
                reference,
                tempWav,
                _settings.ChatterboxExpressiveness,
                _settings.ChatterboxCfgWeight,
                NarrationPacingProfile.FromSettings(_settings),
                ct,
                replacementTakes,
                cacheFolder,
                cacheNamespace,
                null,
                NarrationPronunciationTakeService.RuntimeTakes(_settings.Pronunciations),
                progress);
            // Subtitles are written from the generated segments before normalization and take
            // patching.
            NarrationSubtitleService.WriteForGeneration(tempWav, generated.Segments, _settings.Pronunciations);

            // Normalize generated speech before approved replacements are inserted so the timing-critical
            // replacement audio is spliced from levelled audio rather than modified a second time.
            if (_normalizeNarration.Checked) {
                await NormalizeGeneratedAudioInPlaceAsync(tempWav, generated.Segments, ct);
            }

            // Apply approved takes to the newly generated chapter.
            if (IsQwenSelected && approvedTakes.Length > 0 && _workspace != null) {
                // Patching the fresh chapter is best effort; applying zero takes is not treated as
                // an error.
                int patched = await new ApprovedNarrationTakePatchService(_workspace, _tools, _log)
                    .TryPatchExistingChapterAsync(
                        tempWav,
                        tempSrt,
                        providerText,
                        approvedTakes,
                        _settings.Pronunciations,
                        ct);
                if (patched > 0) _log($"✓ Applied {patched} approved provider-mixed take(s) exactly to the newly generated chapter.");
            }

            // Both moves overwrite the existing files. The sidecar and both fingerprints are
            // written only after the WAV and SRT are in place, with the full signature written
            // last.
            File.Move(tempWav, finalWav, true);
            File.Move(tempSrt, finalSrt, true);
            WriteChapterPerformanceSidecar(finalWav, performanceKey);
            File.WriteAllText(baseSignatureFile, baseSignature);
            File.WriteAllText(signatureFile, signature);
            _log($"✓ Narration chapter {chapter.Order:00}: {chapter.Title} → {Path.GetFileName(finalWav)} + SRT");
            return true;
        } finally {
            try { if (File.Exists(tempWav)) File.Delete(tempWav); } catch { }
            try { if (File.Exists(tempSrt)) File.Delete(tempSrt); } catch { }
        }
    }

    /// <summary>
    /// Returns false when the base fingerprint file is missing or unreadable, so patching is
    /// skipped in favour of full synthesis.
    /// </summary>
    private static bool CanPatchQwenApprovedTakesWithoutBaseRegeneration(
        string baseSignatureFile,
        string expectedBaseSignature) {
        if (!File.Exists(baseSignatureFile)) return false;
        try {
            return string.Equals(File.ReadAllText(baseSignatureFile).Trim(), expectedBaseSignature, StringComparison.Ordinal);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// The sidecar name appends to the full WAV file name, for example "01.wav" becomes
    /// "01.wav.fcperformance".
    /// </summary>
    private static string ChapterPerformanceSidecarPath(string wavPath) =>
        wavPath + ".fcperformance";

    private static void WriteChapterPerformanceSidecar(string wavPath, string performanceKey) {
        try {
            // A blank key is stored as "mixed"; any other key is stored trimmed and lower-cased.
            string normalized = string.IsNullOrWhiteSpace(performanceKey)
                ? "mixed"
                : performanceKey.Trim().ToLowerInvariant();
            File.WriteAllText(ChapterPerformanceSidecarPath(wavPath), normalized);
        } catch {
            // Audio and SRT remain usable without this optimization sidecar.
        }
    }

    /// <summary>
    /// Builds the Qwen namespace from the model, language and reference, plus the reference
    /// transcript text, the _qwenXVectorOnly checkbox state and the sampling options, so sentences
    /// cached under different settings get different namespaces.
    /// </summary>
    private string BuildQwenSentenceCacheNamespace(
        string model,
        string language,
        string reference,
        QwenRuntimeService.QwenSamplingOptions sampling) =>
        NarrationCacheIdentityService.BuildQwenSentenceCacheNamespace(
            model,
            language,
            reference,
            _qwenReferenceTranscript.Text,
            _qwenXVectorOnly.Checked,
            sampling);

    /// <summary>
    /// Builds the chunk cache namespace that GenerateOneChapterAsync passes to synthesis, combining
    /// the voice inputs with the current expressiveness and CFG weight settings.
    /// </summary>
    private string BuildVoiceChunkCacheNamespace(string model, string language, string reference) =>
        NarrationCacheIdentityService.BuildChatterboxChunkCacheNamespace(
            model,
            language,
            reference,
            _settings.ChatterboxExpressiveness,
            _settings.ChatterboxCfgWeight);
}
