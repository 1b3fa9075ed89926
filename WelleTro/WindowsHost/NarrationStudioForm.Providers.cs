/*
 * Connects the narration studio form to its two speech providers and to the render-ready project.
 * It shows or enables controls for the selected provider and model, installs and probes each
 * runtime, warms the Qwen Base voice in the background, and attaches generated audio to the
 * project. Attaching follows one path: a generated WAV and its SRT are copied into the project,
 * optionally loudness-levelled into a new project copy, and then written into the project file as
 * its narration and subtitles. Long actions go through RunBusyAsync, and the background warm-up
 * stands aside whenever _busy is set so that foreground work owns the progress bar and status
 * text. The performance and vocal-tag methods rewrite the script text and act only for the Turbo
 * and Nano models.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Moves the most recent single-file result into the project: it checks the preconditions,
    /// copies the WAV and SRT into a Single folder, normalizes, then attaches. The exceptions are
    /// raised inside the RunBusyAsync callback, with _chatterAction passed as its status control.
    /// </summary>
    private async Task UseLastSingleNarrationInProjectAsync()
    {
        await RunBusyAsync(async ct =>
        {
            if (_workspace is null)
            {
                throw new InvalidOperationException("Open a render-ready WELTETEC project first.");
            }
            if (string.IsNullOrWhiteSpace(_lastSingleNarrationPath) ||
                !File.Exists(_lastSingleNarrationPath))
            {
                throw new InvalidOperationException("Generate a Single WAV + SRT first.");
            }

            // When the remembered SRT is missing, this falls back to an SRT beside the WAV with
            // the same stem, e.g. take.wav gives take.srt. The existence check below still decides
            // whether any SRT is used.
            var generatedSrt = _lastSingleNarrationSrt;
            if (string.IsNullOrWhiteSpace(generatedSrt) || !File.Exists(generatedSrt))
            {
                generatedSrt = Path.ChangeExtension(_lastSingleNarrationPath, ".srt");
            }

            // A single generated-speech file gets the same volume normalization as other
            // project narration. Keep WAV+SRT together in a 'Single' subfolder of the
            // project's narration folder.
            var narrationRoot = NarrationScriptService.NarrationFolder(_workspace);
            var singleDir = Path.Combine(narrationRoot, "Single");
            Directory.CreateDirectory(singleDir);

            // The target keeps the source file name. The copy is skipped when the source already
            // sits in the Single folder, comparing full paths without regard to case, because
            // copying a file onto itself would throw.
            var projectRelativeWav = Path.Combine(singleDir, Path.GetFileName(_lastSingleNarrationPath));
            if (!string.Equals(
                Path.GetFullPath(projectRelativeWav),
                Path.GetFullPath(_lastSingleNarrationPath),
                StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(_lastSingleNarrationPath, projectRelativeWav, true);
            }

            // Stays null when no SRT exists, so attaching leaves any existing project subtitles in
            // place.
            string? projectRelativeSrt = null;
            if (!string.IsNullOrWhiteSpace(generatedSrt) && File.Exists(generatedSrt))
            {
                // PrepareProjectNarrationAsync looks for an SRT with the WAV's stem next to the
                // WAV it receives. Cue-by-cue levelling therefore happens only when this copy
                // shares the WAV's stem, as it does in the fallback case above.
                projectRelativeSrt = Path.Combine(singleDir, Path.GetFileName(generatedSrt));
                if (!string.Equals(
                    Path.GetFullPath(projectRelativeSrt),
                    Path.GetFullPath(generatedSrt),
                    StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(generatedSrt, projectRelativeSrt, true);
                }
            }

            // Run project-level normalization/copy before screen-switch signals fire.
            var projectReadyNarration = await PrepareProjectNarrationAsync(projectRelativeWav, ct);
            // Attaches the returned path. This is either the normalized project copy or the copied
            // WAV itself when normalization is off, skipped or failed.
            UseAsProjectNarration(projectReadyNarration, projectRelativeSrt);
            _chatterAction.Text = "Last generated single-file narration is now attached to the project.";
        }, _chatterAction);
    }

    /// <summary>
    /// Derives mode flags from the selected model value and uses them to set visibility, enabled
    /// state, labels and tooltips across both providers' controls. With nothing selected, the value
    /// falls back to "original". Example: with Qwen not selected and "nano" chosen, chatterboxTags
    /// is true and chatterboxSliders is false, so the vocal tag picker is enabled while
    /// expressiveness, CFG and language are disabled.
    /// </summary>
    private void UpdateProviderControlState()
    {
        var selected = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "original";
        var qwen = IsQwenSelected;
        // The three Qwen flags require IsQwenSelected, and the Chatterbox flags below require its
        // negation, so a flag from one group is never true together with a flag from the other.
        var qwenBase = qwen && QwenPerformanceInstruction.IsBase(selected);
        var qwenCustom = qwen && QwenPerformanceInstruction.IsCustomVoice(selected);
        var qwenDesign = qwen && QwenPerformanceInstruction.IsVoiceDesign(selected);
        var qwenInstructed = qwenCustom || qwenDesign;
        var chatterboxNatural = !qwen && string.Equals(selected, "original", StringComparison.OrdinalIgnoreCase);
        var chatterboxMulti = !qwen && string.Equals(selected, "multilingual_v3", StringComparison.OrdinalIgnoreCase);
        var chatterboxTags = !qwen && (
            string.Equals(selected, "turbo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(selected, "nano", StringComparison.OrdinalIgnoreCase));
        var chatterboxSliders = chatterboxNatural || chatterboxMulti;

        if (_qwenControlsPanel is not null)
        {
            _qwenControlsPanel.Visible = qwen;
        }
        if (_chatterboxTuningPanel is not null)
        {
            _chatterboxTuningPanel.Visible = !qwen;
        }
        if (_performanceSectionTitle is not null)
        {
            _performanceSectionTitle.Text = qwenBase
                ? "Pronunciation"
                : "Performance & pronunciation";
        }
        if (_performanceControlsPanel is not null)
        {
            foreach (Control child in _performanceControlsPanel.Controls)
            {
                // Qwen Base keeps only the pronunciation dictionary; performance
                // presets and vocal events are hidden for exact narrator cloning.
                child.Visible = !qwenBase ||
                                string.Equals(child.Name, "PronunciationsButton", StringComparison.Ordinal);
            }

            // Qwen Base leaves only the pronunciation button visible, so the bottom padding
            // shrinks from 12 to 4 pixels.
            _performanceControlsPanel.Padding = qwenBase
                ? new Padding(0, 0, 0, 4)
                : new Padding(0, 0, 0, 12);
        }
        if (_pacingHintLabel is not null)
        {
            _pacingHintLabel.Text = qwenBase
                ? "Qwen Base is the exact cloned-narrator mode. It preserves reference-voice identity but has no native acting-instruction channel; WELTETEC keeps delivery shaping conservative and controls sentence rests directly."
                : qwenInstructed
                    ? "Expressive Qwen uses the model's native instruction channel for Tone, Intensity, Direction and Emphasis. WELTETEC still controls sentence/paragraph rests, subtitles and timing while the model performs the requested emotion."
                    : "Natural is the factory pacing preset. Smooth uses shorter, more connected rests. ‘Vary pauses naturally’ keeps the chosen values as the baseline but deterministically shortens or lengthens individual rests based on sentence flow and punctuation, avoiding a repeated sentence–pause–sentence rhythm. Turbo/Nano use sentence-granular generation so WELTETEC controls these rests directly. Original and Multilingual V3 keep normal narration in paragraph/context groups; their within-paragraph rhythm remains model-driven, while WELTETEC still varies paragraph/quote boundaries and exact take boundaries. Save Current as Defaults can make any preset your normal starting choice.";
        }

        // For Qwen Base, the reference clip, transcript and x-vector-only switch
        // represent the chosen narrator identity.
        _reference.Enabled = !qwen || qwenBase;
        // The transcript box is usable only in Base mode and only while x-vector-only is
        // unchecked. This matches the warm-up rule, which requires a transcript unless
        // x-vector-only is checked.
        _qwenReferenceTranscript.Enabled = qwenBase && !_qwenXVectorOnly.Checked;
        _qwenXVectorOnly.Enabled = qwenBase;
        _qwenSpeaker.Enabled = qwenCustom;
        _qwenVoiceDescription.Enabled = qwenDesign;
        _qwenSpeaker.Visible = qwenCustom;
        _qwenVoiceDescription.Visible = qwenDesign;
        _qwenTemperature.Enabled = qwen;
        _qwenTopP.Enabled = qwen;
        _qwenTopK.Enabled = qwen;
        _qwenRepetitionPenalty.Enabled = qwen;
        _qwenMaxNewTokens.Enabled = qwen;
        // The expressiveness and CFG sliders apply only to the Original and Multilingual V3
        // Chatterbox models. Language applies to every Qwen mode and to Multilingual V3.
        _expressiveness.Enabled = !qwen && chatterboxSliders;
        _cfgWeight.Enabled = !qwen && chatterboxSliders;
        _language.Enabled = qwen || chatterboxMulti;
        _performance.Enabled = true;
        _vocalTag.Enabled = chatterboxTags;
        // The GPU button is hidden for Qwen. Its enabled state and caption come from
        // ApplyChatterComputeStatus.
        _gpuAcceleration.Visible = !qwen;
        if (_runtimeInstallButton is not null)
        {
            _runtimeInstallButton.Text = qwen
                ? "Install / Update Qwen"
                : "Install / Update Chatterbox";
        }
        _toolTips.SetToolTip(_performance, qwenBase
            ? "Qwen Base prioritises the cloned voice identity and does not natively understand acting directions. Use CustomVoice or VoiceDesign when emotion/performance matters."
            : qwenInstructed
                ? "Tone, Intensity, Direction and Emphasis are sent through Qwen's native instruct channel for genuine style/emotion control."
                : "Create explicit performance takes without changing ordinary narration.");
        _toolTips.SetToolTip(_qwenSpeaker, "CustomVoice uses Qwen's built-in named speakers. Ryan and Aiden are native English voices; all listed speakers can speak supported languages.");
        _toolTips.SetToolTip(_qwenVoiceDescription, "VoiceDesign creates the voice from this natural-language description. Describe identity/accent/timbre here; line-level Tone/Intensity/Direction are appended automatically at generation time.");
        // For Turbo and Nano both ternaries end in null, which leaves these disabled sliders with
        // no tooltip text.
        _toolTips.SetToolTip(_expressiveness, chatterboxMulti
            ? "Multilingual V3 exaggeration/expressiveness."
            : chatterboxNatural
                ? "Original Chatterbox exaggeration/expressiveness."
                : null);
        _toolTips.SetToolTip(_cfgWeight, chatterboxMulti
            ? "Multilingual V3 CFG / pace."
            : chatterboxNatural
                ? "Original Chatterbox CFG / pace."
                : null);
    }

    /// <summary>
    /// A separate entry point that runs the same provider-wide refresh.
    /// </summary>
    private void UpdateChatterboxControlState()
    {
        UpdateProviderControlState();
    }

    /// <summary>
    /// Chatterbox installation is delegated to InstallChatterboxAsync. The Qwen path installs first
    /// and then reads compute status, so the status line reflects the freshly installed runtime.
    /// </summary>
    private async Task InstallSelectedProviderAsync()
    {
        if (!IsQwenSelected)
        {
            await InstallChatterboxAsync();
            return;
        }

        await RunBusyAsync(async ct =>
        {
            _chatterStatus.Text = "Installing / updating Qwen3-TTS…";
            await _qwen.InstallOrUpdateAsync(ct);
            var status = await _qwen.GetComputeStatusAsync(ct);
            _chatterStatus.Text = status.Summary;
            _chatterAction.Text = "Qwen3-TTS 0.6B Base is ready. First generation may download the model weights; later generations reuse the resident model and cloned-voice prompt.";
        }, _chatterAction);
    }

    /// <summary>
    /// Refreshes the status line for the selected provider. Both branches catch any exception and
    /// turn it into a status line and a warning log.
    /// </summary>
    private async Task RefreshSelectedProviderStatusAsync()
    {
        if (!IsQwenSelected)
        {
            await RefreshChatterComputeStatusAsync();
            return;
        }

        try
        {
            if (!QwenRuntimeService.IsInstalled)
            {
                _chatterStatus.Text = "Qwen is not installed yet.";
                return;
            }
            // The compute probe is limited to 12 seconds. A timeout surfaces as an exception and
            // lands in the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var status = await _qwen.GetComputeStatusAsync(cts.Token);
            _chatterStatus.Text = status.Summary;
        }
        catch (Exception ex)
        {
            // Installation is checked again here because the failure may come from the probe
            // rather than from a missing runtime.
            _chatterStatus.Text = QwenRuntimeService.IsInstalled
                ? "Qwen ready (compute check unavailable)."
                : "Qwen is not installed yet.";
            _log("WARNING: Could not inspect Qwen compute device: " + ex.Message);
        }
    }

    /// <summary>
    /// Starts a fire-and-forget warm-up of Qwen Base for the current reference voice when every
    /// prerequisite holds, and otherwise returns silently. It does nothing while a foreground job
    /// is busy or the form is closing.
    /// </summary>
    private void StartQwenWarmupIfPossible()
    {
        if (!IsQwenBaseSelected || !QwenRuntimeService.IsInstalled ||
            _busy || IsDisposed || Disposing)
        {
            return;
        }

        // Never overlap warm-up tasks.
        var existingWarmup = _qwenWarmupTask;
        // A previous warm-up that is still running is left alone. A completed one is simply
        // replaced by the new task.
        if (existingWarmup is { IsCompleted: false })
        {
            return;
        }

        var reference = CurrentReferenceVoicePath();
        if (string.IsNullOrWhiteSpace(reference) || !File.Exists(reference))
        {
            return;
        }

        var transcript = _qwenReferenceTranscript.Text.Trim();
        // Cloning with a transcript needs text for the reference clip. X-vector-only mode works
        // from the clip alone, so an empty transcript is accepted there.
        if (!_qwenXVectorOnly.Checked && string.IsNullOrWhiteSpace(transcript))
        {
            return;
        }

        var xVectorOnly = _qwenXVectorOnly.Checked;
        // Progress<T> posts callbacks to the synchronization context it captures when constructed,
        // so when this runs on the UI thread the handler can touch controls. Updates are dropped
        // once a foreground job sets _busy, so the warm-up does not overwrite that job's progress
        // display.
        var progress = new Progress<ChatterboxRuntimeService.ChatterboxGenerationProgress>(p =>
        {
            if (IsDisposed || Disposing || _busy || string.IsNullOrWhiteSpace(p.Stage))
            {
                return;
            }
            _generationProgress.Visible = true;
            _generationProgress.Style = ProgressBarStyle.Marquee;
            _generationProgress.MarqueeAnimationSpeed = 25;
            _chatterAction.Text = "Preparing Qwen in background — " + p.Stage;
        });
        // The task is stored only so the overlap check above can see it. It is not awaited, and
        // WarmQwenInBackgroundAsync catches its own failures.
        _qwenWarmupTask = WarmQwenInBackgroundAsync(reference, transcript, xVectorOnly, progress);
    }

    /// <summary>
    /// Runs the warm-up with no cancellation token, then restores the progress bar to its idle
    /// continuous style and reports the outcome. After the await it resumes on the captured
    /// context. UI updates are skipped if the form is closing or a foreground job has taken over.
    /// </summary>
    private async Task WarmQwenInBackgroundAsync(
        string reference,
        string transcript,
        bool xVectorOnly,
        IProgress<ChatterboxRuntimeService.ChatterboxGenerationProgress> progress)
    {
        try
        {
            await _qwen.WarmUpAsync(
                reference,
                transcript,
                xVectorOnly,
                CancellationToken.None,
                progress);

            if (!IsDisposed && !Disposing && !_busy)
            {
                _generationProgress.Visible = false;
                _generationProgress.Style = ProgressBarStyle.Continuous;
                _generationProgress.MarqueeAnimationSpeed = 0;
                _chatterAction.Text = "Qwen is warm and the narrator voice is ready. Generate Narration can start immediately.";
            }
        }
        catch (Exception ex)
        {
            // A failed warm-up is only logged and reported; no other state changes.
            _log("WARNING: Background Qwen warm-up did not complete: " + ex.Message);
            if (!IsDisposed && !Disposing && !_busy)
            {
                _generationProgress.Visible = false;
                _generationProgress.Style = ProgressBarStyle.Continuous;
                _generationProgress.MarqueeAnimationSpeed = 0;
                _chatterAction.Text = "Qwen background warm-up was unavailable. Generate Narration can still start it on demand.";
            }
        }
    }

    /// <summary>
    /// The Chatterbox counterpart of the Qwen status refresh. It limits the probe to 12 seconds
    /// and, on any failure, chooses a status from the installed flag and logs a warning.
    /// </summary>
    private async Task RefreshChatterComputeStatusAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            await RefreshChatterComputeStatusCoreAsync(cts.Token);
        }
        catch (Exception ex)
        {
            _chatterStatus.Text = ChatterboxRuntimeService.IsInstalled
                ? "Ready (compute check unavailable)."
                : "Not installed yet.";
            _log("WARNING: Could not inspect Chatterbox compute device: " + ex.Message);
        }
    }

    private async Task RefreshChatterComputeStatusCoreAsync(CancellationToken ct)
    {
        // Kept apart from the timeout wrapper so that EnableChatterboxGpuAsync can reuse it with
        // RunBusyAsync's token.
        ApplyChatterComputeStatus(await _chatterbox.GetComputeStatusAsync(ct));
    }

    private void ApplyChatterComputeStatus(ChatterboxRuntimeService.ComputeStatus status)
    {
        _chatterStatus.Text = status.Summary;
        // The GPU button is offered only when the runtime is installed, a GPU was detected and
        // CUDA is not yet working. Example: NvidiaDetected true and CudaAvailable false give an
        // enabled "Enable GPU Acceleration" button. Once CudaAvailable is true, the button is
        // disabled and shows the "Enabled" caption.
        _gpuAcceleration.Enabled = ChatterboxRuntimeService.IsInstalled && status.NvidiaDetected && !status.CudaAvailable;
        _gpuAcceleration.Text = status.CudaAvailable ? "GPU Acceleration Enabled" : "Enable GPU Acceleration";
    }

    private async Task EnableChatterboxGpuAsync()
    {
        await RunBusyAsync(async ct =>
        {
            _chatterStatus.Text = "Configuring NVIDIA GPU acceleration…";
            var enabled = await _chatterbox.EnableGpuAccelerationAsync(ct);
            // Status is read again after the attempt, so the button and status line reflect the
            // result whether or not enabling succeeded.
            await RefreshChatterComputeStatusCoreAsync(ct);
            _chatterAction.Text = enabled
                ? "GPU acceleration is ready. Chatterbox will use CUDA automatically."
                : "GPU acceleration could not be enabled; Chatterbox will continue safely on CPU.";
        }, _chatterAction);
    }

    /// <summary>
    /// Returns the path to attach: a levelled copy in the project's Narration assets folder, or
    /// sourcePath unchanged. The source is returned when normalization is off, no workspace is
    /// open, the file already carries a current marker, FFmpeg is missing, or both levelling
    /// methods fail. Cue-by-cue levelling against an SRT beside the source is tried first, and
    /// whole-file loudnorm is the fallback.
    /// </summary>
    private async Task<string> PrepareProjectNarrationAsync(string sourcePath, CancellationToken ct)
    {
        // Both checkbox values are saved before any early return, so the user's choice persists
        // even when nothing is normalized.
        _settings.NormalizeProjectNarration = _normalizeNarration.Checked;
        _settings.AutoFixCompletePreviewVolume = _autoFixCompletePreviewVolume.Checked;
        _settings.Save();
        if (!_normalizeNarration.Checked || _workspace is null)
        {
            return sourcePath;
        }

        // Never mutate the provider's output in place; only a project copy is normalized.
        if (NarrationLoudnessService.HasCurrentMarker(sourcePath))
        {
            return sourcePath;
        }

        if (_tools.FfmpegPath is null)
        {
            _log("WARNING: Generated narration normalization was requested but FFmpeg is unavailable. Attaching the original audio unchanged.");
            return sourcePath;
        }

        var narrationDir = Path.Combine(_workspace.AssetsDir, "Narration");
        Directory.CreateDirectory(narrationDir);
        // The name is the sanitized source stem plus "_normalized.wav", passed through UniquePath.
        var normalized = UniquePath(Path.Combine(
            narrationDir,
            FcHash.SafeFileName(Path.GetFileNameWithoutExtension(sourcePath)) + "_normalized.wav"));

        // Cue levelling works in place, so it runs on this copy and the provider's file stays
        // untouched.
        File.Copy(sourcePath, normalized, overwrite: true);

        // Level the project copy cue by cue when a matching SRT exists.
        var srtPath = Path.ChangeExtension(sourcePath, ".srt");
        if (File.Exists(srtPath))
        {
            _log("Applying consistent narration levelling around -16 LUFS so ordinary sentences keep a stable perceived volume...");
            var measurer = new NarrationLoudnessService(_tools, _log);
            var normalizedCues = await measurer.NormalizeSrtCuesInPlaceAsync(normalized, srtPath, ct);
            // The marker lets a later call return this file directly instead of levelling it
            // again.
            if (normalizedCues)
            {
                NarrationLoudnessService.WriteMarker(normalized);
                return normalized;
            }
        }

        // Fallback only when no usable timing map exists.
        _log("No usable narration timing map was available; applying whole-file -16 LUFS normalization as a fallback...");
        // The temporary output gets a dot-prefixed GUID name in the same folder, so separate runs
        // do not collide and the final move stays within one directory.
        var tempAudio = Path.Combine(narrationDir, ".norm_" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            // FFmpeg reads the original source, not the copy, and drops any video stream. It
            // applies loudnorm with integrated loudness -16 LUFS, loudness range 7 LU and true
            // peak -1.5 dBTP, and writes 48 kHz 16-bit PCM WAV.
            var args = new[]
            {
                "-y", "-i", sourcePath, "-vn",
                "-af", "loudnorm=I=-16:LRA=7:TP=-1.5",
                "-ar", "48000", "-c:a", "pcm_s16le", tempAudio
            };
            // Success needs both exit code 0 and an existing output file. The move then replaces
            // the plain copy made earlier.
            if (await _runner.RunAsync(_tools.FfmpegPath, args, ct, log: null, allowFailure: true, quietConsole: true) == 0 &&
                File.Exists(tempAudio))
            {
                File.Move(tempAudio, normalized, overwrite: true);
                return normalized;
            }
        }
        finally
        {
            try
            {
                // Also runs after a successful move, when the temp file is already gone. Cleanup
                // errors are swallowed so they cannot replace the method's result.
                if (File.Exists(tempAudio))
                {
                    File.Delete(tempAudio);
                }
            }
            catch { }
        }

        _log("WARNING: Narration normalization failed. WELTETEC will attach the original provider audio instead.");
        try
        {
            // The copy is removed on failure so that an unlevelled file with the _normalized name
            // is not left in the project.
            if (File.Exists(normalized))
            {
                File.Delete(normalized);
            }
        }
        catch { }
        return sourcePath;
    }

    /// <summary>
    /// Builds a sanitized name from stemOverride or prefix plus a local yyyyMMdd_HHmmss stamp. It
    /// then either places the file in the project's Narration folder without asking, or asks
    /// through a save dialog, and returns null when the dialog is cancelled. Example: prefix
    /// "single" with ".wav" yields "single_" followed by the 15-character stamp and ".wav".
    /// </summary>
    private string? ChooseOutputPath(
        string prefix,
        string extension,
        bool projectPreferred,
        string? stemOverride = null)
    {
        var safeName = FcHash.SafeFileName(string.IsNullOrWhiteSpace(stemOverride)
            ? prefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
            : stemOverride + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

        if (_workspace is not null && projectPreferred)
        {
            var dir = Path.Combine(_workspace.AssetsDir, "Narration");
            Directory.CreateDirectory(dir);
            return UniquePath(Path.Combine(dir, safeName + extension));
        }

        // Any extension other than .wav gets the MP3 filter. The dialog opens in the project's
        // Narration folder when a workspace exists, and otherwise in Documents.
        using var dialog = new SaveFileDialog
        {
            Title = "Save generated narration",
            Filter = extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? "WAV audio (*.wav)|*.wav|All files|*.*"
                : "MP3 audio (*.mp3)|*.mp3|All files|*.*",
            DefaultExt = extension.TrimStart('.'),
            AddExtension = true,
            FileName = safeName + extension,
            InitialDirectory = _workspace is null
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : Path.Combine(_workspace.AssetsDir, "Narration")
        };

        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// The audio path is logged whenever it is non-blank, but the subtitle path is logged only if
    /// the file exists.
    /// </summary>
    private void LogProjectNarrationAssets(string? audioPath, string? subtitlePath)
    {
        if (!string.IsNullOrWhiteSpace(audioPath))
        {
            _log("✓ Narration used in project — WAV: " + Path.GetFullPath(audioPath));
        }
        if (!string.IsNullOrWhiteSpace(subtitlePath) && File.Exists(subtitlePath))
        {
            _log("✓ Narration used in project — SRT: " + Path.GetFullPath(subtitlePath));
        }
    }

    /// <summary>
    /// Writes audioPath, and subtitlePath when given, into the render-ready project on disk, then
    /// notifies listeners. It reloads the project file rather than using cached state. It throws
    /// when no workspace is open or the project is not render-ready, and returns unchanged if the
    /// user declines to replace narration that has timing edits.
    /// </summary>
    private void UseAsProjectNarration(string audioPath, string? subtitlePath = null)
    {
        if (_workspace is null)
        {
            throw new InvalidOperationException("Open a render-ready WELTETEC project first to attach narration automatically.");
        }
        var loadedProject = ProjectDocument.Load(_workspace.ProjectFile);
        if (loadedProject.Kind != ProjectRecipeKind.RenderReady)
        {
            throw new InvalidOperationException("Narration can be attached automatically only to a render-ready project.");
        }

        var render = loadedProject.RenderProject;
        // If the user confirms, the existing narration edits are kept, not cleared; the dialog
        // only gates the replacement.
        if (render.NarrationEdits.Count > 0)
        {
            var answer = MessageBox.Show(
                this,
                "This project already contains narration timing edits. Replacing the base narration can make those timestamps refer to the wrong words.\n\nKeep the existing edits and replace the narration anyway?",
                "Replace project narration",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes)
            {
                return;
            }
        }

        // Clearing the parts and turning off automatic building makes the single file the whole
        // narration.
        render.NarrationParts.Clear();
        render.AutoBuildNarration = false;

        // Store a project-relative path whenever the narration lives inside the workspace.
        render.Narration = IsInsideWorkspace(audioPath)
            ? Path.GetRelativePath(_workspace.Root, audioPath).Replace('\\', '/')
            : audioPath;

        // With no subtitle path, the existing Subtitles entry stays as it was, and the closing
        // message then warns about it.
        if (!string.IsNullOrWhiteSpace(subtitlePath))
        {
            render.Subtitles = IsInsideWorkspace(subtitlePath)
                ? Path.GetRelativePath(_workspace.Root, subtitlePath).Replace('\\', '/')
                : subtitlePath;
        }

        // Saving comes before the bridge update and the ProjectChanged event, so listeners that
        // reload the project see the new narration.
        FcJson.Save(_workspace.ProjectFile, render);
        McpBridgeRuntime.SetCurrentProject(_workspace.ProjectFile);
        ProjectChanged?.Invoke();
        LogProjectNarrationAssets(audioPath, subtitlePath);
        // Three cases: a new SRT was attached, an old SRT was kept, or there is no SRT at all,
        // which adds no note.
        var subtitleNote = string.IsNullOrWhiteSpace(subtitlePath)
            ? string.IsNullOrWhiteSpace(render.Subtitles)
                ? string.Empty
                : " Existing project SRT was left attached; verify its timing/text matches the new narration."
            : " Matching generated SRT was attached automatically.";
        MessageBox.Show(this,
            "Project narration updated.\n\n" +
            render.Narration + subtitleNote,
            "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private bool IsInsideWorkspace(string path)
    {
        if (_workspace is null)
        {
            return false;
        }
        // The trailing separator stops sibling folders from matching by prefix. With root C:\Proj,
        // the path C:\Proj2\a.wav fails because it does not start with C:\Proj\. The comparison
        // ignores case.
        var root = Path.GetFullPath(_workspace.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// With nothing chosen in the performance list, Neutral is applied, which removes the
    /// directives.
    /// </summary>
    private void ApplyPerformanceToSelection()
    {
        ApplyPerformanceToSelection(_performance.SelectedItem?.ToString() ?? "Neutral");
    }

    private void ApplyPerformanceToSelection(string requestedPreset)
    {
        // The control-state refresh defaults to "original", but here a missing selection counts as
        // "turbo", so the action proceeds.
        var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
        if (!string.Equals(model, "turbo", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(model, "nano", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Inline performance markers are text-shaping cues for Turbo/Nano. For Original or Multilingual V3, select the sentence and use Take delivery / Compare Performances so WELTETEC can apply the model's real expressiveness + CFG/pace controls to that take.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var editor = ActiveScriptEditor;
        // Falls back to GetSelectionTextForCommand when the editor has no live selection.
        var selected = editor.SelectionLength > 0 ? editor.SelectedText : GetSelectionTextForCommand();
        if (string.IsNullOrWhiteSpace(selected))
        {
            MessageBox.Show(this, "Select the text you want to change first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var start = editor.SelectionStart;
        var preset = NarrationTextProcessor.NormalizePerformancePreset(requestedPreset);
        // Existing directives are stripped first, so applying a preset replaces the old one rather
        // than nesting inside it.
        var innerText = NarrationTextProcessor.RemovePerformanceDirectives(selected);
        var replacement = NarrationTextProcessor.WrapPerformanceDirective(innerText, preset);
        editor.SelectedText = replacement;
        // Reselects only the inner text. The offset assumes the wrapped text starts with
        // [[preset]], and neutral is treated as having no prefix. Example: preset "calm" gives
        // "[[calm]]", 8 characters, so the selection starts 8 past the original start and spans
        // innerText's length.
        var innerStart = string.Equals(preset, "neutral", StringComparison.Ordinal)
            ? 0
            : ("[[" + preset + "]]").Length;
        editor.SelectionStart = start + innerStart;
        editor.SelectionLength = innerText.Length;
        RememberSelectionIfAny(editor);
        editor.Focus();

        _chatterAction.Text = string.Equals(preset, "neutral", StringComparison.Ordinal)
            ? "Removed performance directives from the selected text."
            : $"Applied {requestedPreset} performance to the selected text. Vocal events remain separate and are never inserted automatically.";
    }

    /// <summary>
    /// Applies one preset to every selected chapter body in a single text rewrite, then saves and
    /// restores the chapter selection.
    /// </summary>
    private void ApplyPerformanceToSelectedChapters(string requestedPreset)
    {
        var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
        if (!string.Equals(model, "turbo", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(model, "nano", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Inline chapter performance markers are text-shaping cues for Turbo/Nano. For Original or Multilingual V3, use performance comparison takes so WELTETEC can apply the model's real expressiveness + CFG/pace controls.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Indices are deduplicated and sorted, so the count reported at the end and the
        // reselection loop work on a clean list.
        var selectedIndices = _chapterList.SelectedIndices.Cast<int>()
            .Distinct()
            .OrderBy(i => i)
            .ToArray();
        if (selectedIndices.Length == 0)
        {
            MessageBox.Show(this, "Select one or more chapters first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var spans = NarrationChapterService.ParseSpans(_chatterText.Text);
        var text = _chatterText.Text;
        var preset = NarrationTextProcessor.NormalizePerformancePreset(requestedPreset);
        // Edits go from the last chapter backward. Each span's BodyStart was measured on the
        // original text, and changing a later body leaves earlier offsets valid. Example: with
        // chapters 0 and 2 selected, rewriting 2 first keeps chapter 0's start unchanged.
        foreach (var index in selectedIndices.OrderByDescending(i => i))
        {
            // Indices beyond the parsed spans are skipped.
            if (index < 0 || index >= spans.Count)
            {
                continue;
            }
            var span = spans[index];
            var updatedBody = NarrationTextProcessor.WrapPerformanceDirective(span.Text, preset);
            text = text.Remove(span.BodyStart, span.BodyLength).Insert(span.BodyStart, updatedBody);
        }

        // The flag is raised only for this assignment; the dirty state and saving are then set
        // explicitly.
        _loadingScript = true;
        try
        {
            _chatterText.Text = text;
        }
        finally
        {
            _loadingScript = false;
        }
        _scriptDirty = true;
        SaveScriptIfPossible(false);
        // Refreshing rebuilds the list from the new text. The earlier indices are reapplied where
        // they still exist, and the selection handler runs once at the end.
        RefreshChapterList(false);
        _chapterList.ClearSelected();
        foreach (var index in selectedIndices.Where(i => i >= 0 && i < _chapterList.Items.Count))
        {
            _chapterList.SetSelected(index, true);
        }
        OnChapterSelectionChanged();
        _chatterAction.Text = string.Equals(preset, "neutral", StringComparison.Ordinal)
            ? $"Removed performance directives from {selectedIndices.Length} selected chapter(s)."
            : $"Applied {requestedPreset} performance to {selectedIndices.Length} selected chapter(s). Vocal events remain separate.";
    }

    /// <summary>
    /// Only for Turbo and Nano, inserts the chosen tag and a trailing space at the caret, replacing
    /// any selected text. "[gasp]" is used when nothing is chosen.
    /// </summary>
    private void InsertVocalTag()
    {
        var model = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
        if (!string.Equals(model, "turbo", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(model, "nano", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Native vocal-event tags are supported by Turbo/Nano. Switch model first.", "WelleTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var tag = _vocalTag.SelectedItem?.ToString() ?? "[gasp]";
        var editor = ActiveScriptEditor;
        editor.SelectedText = tag + " ";
        editor.Focus();
    }
}
