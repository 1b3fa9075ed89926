/*
 * Builds a cache identity for generated chapter audio, drives the pacing and volume controls,
 * saves voice settings, fixes preview loudness and manages the reference-voice dropdown for the
 * narration studio form. The chapter signature joins every setting that changes audio output into
 * one string passed to FcHash.Short, so a change to any of them yields a new key. Control values
 * are copied into _settings and _narrationDefaults; saving defaults also saves the project
 * settings and the project voice. The preview volume fix first tries to renormalize every chapter
 * WAV from its SRT and reassemble the preview, backing up all of those files and restoring them
 * together on failure; otherwise it normalizes only the assembled preview. Reference-voice
 * handling keeps _referencePath, the dropdown items and its tooltip in step, and uses
 * _refreshingReferenceVoices to ignore selection events raised while the list is rebuilt.
 */
using System.Text.Json;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    /// <summary>
    /// Joins every input that shapes chapter audio, one value per line, and passes the result to
    /// FcHash.Short with 40. Those inputs are the model, language, reference file, Chatterbox and
    /// Qwen parameters, pacing, the normalize flag, approved takes and the provider text, so
    /// changing any of them changes the result. The fixed tags, such as the cache-v8 prefix and the
    /// loudness and text-shaping markers, are part of every signature, so editing one of them
    /// changes all keys. Reordering the interpolated fields also gives different keys for identical
    /// settings.
    /// </summary>
    private string BuildChapterGenerationSignature(string providerText, string model, string language, string? reference, IReadOnlyList<NarrationTakeEntry> approvedTakes)
    {
        // Reference audio belongs in the cache identity for either provider.
        string referenceSignature = "builtin";
        if (!string.IsNullOrWhiteSpace(reference))
        {
            // The full path, byte length and last-write ticks together mean that replacing or
            // editing the reference file in place changes the signature even when its name stays
            // the same. A missing file still contributes its path, followed by a missing marker.
            string fullReference = Path.GetFullPath(reference);
            FileInfo file = new(fullReference);
            referenceSignature = file.Exists
                ? $"{fullReference}|{file.Length}|{file.LastWriteTimeUtc.Ticks}"
                : $"{fullReference}|missing";
        }

        // Pacing is read from the saved _settings rather than from the live controls, so pause
        // edits that have not been saved are not part of the signature.
        NarrationPacingProfile pacing = NarrationPacingProfile.FromSettings(_settings);
        // Takes are sorted by Id, so the order of the list does not affect the key. Each take
        // contributes its id, text, performance, and its audio length and write ticks, or -1 and 0
        // when the resolved audio file is absent, so re-recording a take changes the signature.
        // With no workspace open, this segment is just none.
        string approvedSignature = _workspace == null
            ? "none"
            : string.Join("|", approvedTakes.OrderBy(x => x.Id).Select(x =>
            {   FileInfo audio = new(NarrationTakeService.ResolveAudio(_workspace, x));
                return $"{x.Id}:{x.ChunkText}:{x.Performance}:{(audio.Exists ? audio.Length : -1)}:{(audio.Exists ? audio.LastWriteTimeUtc.Ticks : 0)}";
            }));

        // Only the multilingual_v3 model, matched without case, adds this line, so the keys of
        // other models do not depend on its control version.
        string multilingualSignature = string.Equals(model, "multilingual_v3", StringComparison.OrdinalIgnoreCase)
            ? "\nmultilingual_v3_controls=exaggeration-cfg-v1"
            : "";
        // Version 1 marks pronunciation substitutions.
        string qwenSignature = IsQwenSelected && providerText.Contains("[[fcvs-sub:", StringComparison.OrdinalIgnoreCase) ? "\nqwen_text_pronunciation_cache=v1" : "";
        // Qwen parameters enter the key only while Qwen is selected. Invariant formatting with the
        // R specifier writes doubles such as 0.9 the same way under any culture, so a change of
        // locale does not alter the key.
        string qwenVoiceCloneIdentity = IsQwenSelected
            ? FormattableString.Invariant($"\nqwen_voice_clone=short-speaker-guard-v1\nqwen_reference_text={_qwenReferenceTranscript.Text.Trim()}\nqwen_x_vector_only={_qwenXVectorOnly.Checked}\nqwen_temperature={(double)_qwenTemperature.Value:R}\nqwen_top_p={(double)_qwenTopP.Value:R}\nqwen_top_k={(int)_qwenTopK.Value}\nqwen_repetition_penalty={(double)_qwenRepetitionPenalty.Value:R}\nqwen_max_new_tokens={(int)_qwenMaxNewTokens.Value}")
            : "";
        // Chatterbox expressiveness and CFG weight are always included, even when Qwen is
        // selected. The provider text comes last, after all the settings lines.
        return FcHash.Short(FormattableString.Invariant($"fcvs-chapter-cache-v8-model-input-sanitizer\n{model}\n{language}\n{referenceSignature}\n{_settings.ChatterboxExpressiveness:R}\n{_settings.ChatterboxCfgWeight:R}{multilingualSignature}{qwenSignature}{qwenVoiceCloneIdentity}\n{pacing.Preset}\n{pacing.SentencePauseMs}\n{pacing.ParagraphPauseMs}\n{pacing.DramaticPauseMs}\nhumanize_pauses={pacing.HumanizePauses}\nnormalize={_normalizeNarration.Checked}\nloudness_algorithm=verified-lufs-v5\npronunciation_rate=inline-atempo-v1\nperformance_text_shaping=natural-v2\napproved_takes={approvedSignature}\n{providerText}"), 40);
    }

    /// <summary>
    /// Capitalizes the first character of the normalized preset for display. It indexes
    /// normalized[0], so it needs NormalizePerformancePreset to return a non-empty string.
    /// </summary>
    private static string DisplayPerformancePreset(string value)
    {
        string normalized = NarrationTextProcessor.NormalizePerformancePreset(value);
        return char.ToUpperInvariant(normalized[0]) + normalized[1..];
    }

    /// <summary>
    /// Decides whether a kept take still fits the chapter's performance. Approved takes always
    /// match, and in a mixed chapter unapproved takes never match. Otherwise the take's own preset,
    /// or the chapter preset when the take has none, must equal the chapter preset, ignoring case.
    /// For example, a take with a blank Performance in any non-mixed chapter returns true, because
    /// both sides become the normalized chapter preset.
    /// </summary>
    private static bool ShouldContextMatchApprovedTake(NarrationTakeEntry take, string chapterPerformanceKey)
    {
        if (take.Approved) return true;
        string chapterPreset = NarrationTextProcessor.NormalizePerformancePreset(chapterPerformanceKey);

        // A mixed chapter has different local performances per sentence; never
        // impose a whole-chapter preset on its kept Take decisions.
        if (string.Equals(chapterPerformanceKey, "mixed", StringComparison.OrdinalIgnoreCase))
            return false;

        string takePreset = string.IsNullOrWhiteSpace(take.Performance)
            ? chapterPreset
            : NarrationTextProcessor.NormalizePerformancePreset(take.Performance);
        return string.Equals(takePreset, chapterPreset, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies every narration control into _settings and then saves. Text fields are trimmed,
    /// numeric values are cast to double or int, and only the model field of the selected provider
    /// is written.
    /// </summary>
    private void SaveChatterboxSettings()
    {
        // Preserve the inactive provider's settings.  A TTS comboBox always has
        // a SelectedItem after ProviderChoice population, but this null-safe form
        // also prevents a malformed UI state from clearing an on-disk model.
        _settings.Provider = IsQwenSelected ? "qwen" : "chatterbox";
        if (IsQwenSelected)
            _settings.QwenModel = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "qwen3-tts-0.6b-base";
        else
            _settings.ChatterboxModel = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
        // The fallbacks en, Ryan and Natural below apply when a combo box has no selection.
        _settings.ChatterboxLanguage = _language.SelectedItem?.ToString() ?? "en";
        _settings.ChatterboxReferenceAudio = CurrentReferenceVoicePath();
        _settings.ChatterboxExpressiveness = (double)_expressiveness.Value;
        _settings.ChatterboxCfgWeight = (double)_cfgWeight.Value;
        _settings.QwenReferenceTranscript = _qwenReferenceTranscript.Text.Trim();
        _settings.QwenXVectorOnly = _qwenXVectorOnly.Checked;
        _settings.QwenSpeaker = _qwenSpeaker.SelectedItem?.ToString() ?? "Ryan";
        _settings.QwenVoiceDescription = _qwenVoiceDescription.Text.Trim();
        _settings.QwenTemperature = (double)_qwenTemperature.Value;
        _settings.QwenTopP = (double)_qwenTopP.Value;
        _settings.QwenTopK = (int)_qwenTopK.Value;
        _settings.QwenRepetitionPenalty = (double)_qwenRepetitionPenalty.Value;
        _settings.QwenMaxNewTokens = (int)_qwenMaxNewTokens.Value;
        _settings.NormalizeProjectNarration = _normalizeNarration.Checked;
        _settings.AutoFixCompletePreviewVolume = _autoFixCompletePreviewVolume.Checked;
        _settings.KeepRegenerationTakes = _keepRegenerationTakes.Checked;
        // The preset is stored in lowercase, so a selected Relaxed is saved as relaxed, matching
        // the lowercase preset names used by the pacing switches in this form.
        _settings.NarrationPacingPreset = (_pacingPreset.SelectedItem?.ToString() ?? "Natural").ToLowerInvariant();
        _settings.NarrationSentencePauseMs = (int)_sentencePauseMs.Value;
        _settings.NarrationParagraphPauseMs = (int)_paragraphPauseMs.Value;
        _settings.NarrationDramaticPauseMs = (int)_dramaticPauseMs.Value;
        _settings.NarrationHumanizePauses = _humanizePauses.Checked;
        // This is the only persistence step; every line above changes only the in-memory settings
        // object.
        _settings.Save();
    }

    /// <summary>
    /// Writes the same control values into _narrationDefaults for future projects, then also saves
    /// them as the current settings and the project voice. DefaultPerformance is always set to
    /// Neutral here rather than read from a control, and the vocal tag falls back to [gasp] when
    /// nothing is selected.
    /// </summary>
    private void SaveCurrentNarrationDefaults()
    {
        _narrationDefaults.Provider = IsQwenSelected ? "qwen" : "chatterbox";
        if (IsQwenSelected)
            _narrationDefaults.QwenModel = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "qwen3-tts-0.6b-base";
        else
            _narrationDefaults.ChatterboxModel = (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "turbo";
        _narrationDefaults.ChatterboxLanguage = _language.SelectedItem?.ToString() ?? "en";
        _narrationDefaults.ChatterboxReferenceAudio = CurrentReferenceVoicePath();
        _narrationDefaults.ChatterboxExpressiveness = (double)_expressiveness.Value;
        _narrationDefaults.ChatterboxCfgWeight = (double)_cfgWeight.Value;
        _narrationDefaults.QwenReferenceTranscript = _qwenReferenceTranscript.Text.Trim();
        _narrationDefaults.QwenXVectorOnly = _qwenXVectorOnly.Checked;
        _narrationDefaults.QwenSpeaker = _qwenSpeaker.SelectedItem?.ToString() ?? "Ryan";
        _narrationDefaults.QwenVoiceDescription = _qwenVoiceDescription.Text.Trim();
        _narrationDefaults.QwenTemperature = (double)_qwenTemperature.Value;
        _narrationDefaults.QwenTopP = (double)_qwenTopP.Value;
        _narrationDefaults.QwenTopK = (int)_qwenTopK.Value;
        _narrationDefaults.QwenRepetitionPenalty = (double)_qwenRepetitionPenalty.Value;
        _narrationDefaults.QwenMaxNewTokens = (int)_qwenMaxNewTokens.Value;
        _narrationDefaults.NormalizeProjectNarration = _normalizeNarration.Checked;
        _narrationDefaults.AutoFixCompletePreviewVolume = _autoFixCompletePreviewVolume.Checked;
        _narrationDefaults.KeepRegenerationTakes = _keepRegenerationTakes.Checked;
        _narrationDefaults.NarrationPacingPreset = (_pacingPreset.SelectedItem?.ToString() ?? "Natural").ToLowerInvariant();
        _narrationDefaults.NarrationSentencePauseMs = (int)_sentencePauseMs.Value;
        _narrationDefaults.NarrationParagraphPauseMs = (int)_paragraphPauseMs.Value;
        _narrationDefaults.NarrationDramaticPauseMs = (int)_dramaticPauseMs.Value;
        _narrationDefaults.NarrationHumanizePauses = _humanizePauses.Checked;
        _narrationDefaults.DefaultPerformance = "Neutral";
        _narrationDefaults.DefaultVocalTag = (_vocalTag.SelectedItem?.ToString() ?? "[gasp]");
        _narrationDefaults.Save();

        // Preserve all explicit project choices while adopting the Default Voice Style.
        SaveChatterboxSettings();
        SaveProjectNarrationVoice();
        // The status message depends on whether a workspace is open; without one, it reports only
        // the future defaults as saved.
        _chatterAction.Text = _workspace == null ? "✓ Defaults saved for future projects." : "✓ Current project Voice Style and future defaults saved.";
    }

    /// <summary>
    /// Restores the pause controls from the stored defaults. Named presets use their built-in
    /// profiles, custom rebuilds a profile from the stored millisecond values, and any unrecognized
    /// name falls back to Natural. Each value is clamped to its control's Minimum and Maximum, so a
    /// stored value above Maximum is shown as Maximum.
    /// </summary>
    private void LoadPacingControlsFromDefaults()
    {
        NarrationPacingProfile pacing = NarrationPacingProfile.NormalizePreset(_narrationDefaults.NarrationPacingPreset) switch
        {
            "smooth" => NarrationPacingProfile.Smooth,
            "tight" => NarrationPacingProfile.Tight,
            "relaxed" => NarrationPacingProfile.Relaxed,
            "custom" => new NarrationPacingProfile("custom", _narrationDefaults.NarrationSentencePauseMs, _narrationDefaults.NarrationParagraphPauseMs, _narrationDefaults.NarrationDramaticPauseMs, _narrationDefaults.NarrationHumanizePauses),
            _ => NarrationPacingProfile.Natural
        };
        _sentencePauseMs.Value = Math.Clamp(pacing.SentencePauseMs, (int)_sentencePauseMs.Minimum, (int)_sentencePauseMs.Maximum);
        _paragraphPauseMs.Value = Math.Clamp(pacing.ParagraphPauseMs, (int)_paragraphPauseMs.Minimum, (int)_paragraphPauseMs.Maximum);
        _dramaticPauseMs.Value = Math.Clamp(pacing.DramaticPauseMs, (int)_dramaticPauseMs.Minimum, (int)_dramaticPauseMs.Maximum);
        // Whether the controls are enabled is refreshed from the preset combo box, not from the
        // profile just loaded.
        UpdatePacingControlState();
    }

    /// <summary>
    /// The four named presets overwrite the three pause controls with their fixed values. Any other
    /// selection, such as Custom, gives null and keeps the current values, so switching to Custom
    /// starts from the numbers of the last preset.
    /// </summary>
    private void ApplyPacingPresetSelection()
    {
        string selected = (_pacingPreset.SelectedItem?.ToString() ?? "Natural").ToLowerInvariant();
        NarrationPacingProfile? profile = selected switch
        {
            "smooth" => NarrationPacingProfile.Smooth,
            "tight" => NarrationPacingProfile.Tight,
            "relaxed" => NarrationPacingProfile.Relaxed,
            "natural" => NarrationPacingProfile.Natural,
            _ => null
        };
        if (profile != null)
        {
            _sentencePauseMs.Value = profile.SentencePauseMs;
            _paragraphPauseMs.Value = profile.ParagraphPauseMs;
            _dramaticPauseMs.Value = profile.DramaticPauseMs;
        }
        UpdatePacingControlState();
    }

    /// <summary>
    /// EnsureExistingNarrationNormalizedAsync returns early when normalization is off, so the
    /// auto-fix checkbox is enabled only while normalization is checked; its Checked value is left
    /// as it was.
    /// </summary>
    private void UpdateNarrationVolumeControlState()
    {
        _autoFixCompletePreviewVolume.Enabled = _normalizeNarration.Checked;
    }

    /// <summary>
    /// The pause fields are editable only when the preset combo box shows Custom, compared without
    /// case; for named presets they stay disabled because ApplyPacingPresetSelection overwrites
    /// them.
    /// </summary>
    private void UpdatePacingControlState()
    {
        bool custom = string.Equals(_pacingPreset.SelectedItem?.ToString(), "Custom", StringComparison.OrdinalIgnoreCase);
        _sentencePauseMs.Enabled = custom;
        _paragraphPauseMs.Enabled = custom;
        _dramaticPauseMs.Enabled = custom;
    }

    /// <summary>
    /// The work runs through RunBusyAsync with a cancellation token, and unmet preconditions are
    /// reported by throwing. The chapter path is taken only when the editor text parses to at least
    /// one chapter and no chapter source is reported missing; otherwise only preview_narration.wav
    /// is changed.
    /// </summary>
    private async Task FixPreviewVolumeAsync()
    {
        await RunBusyAsync(async ct =>
        {
            if (_workspace == null) throw new InvalidOperationException("Open an WELTETEC project first.");
            if (_tools.FfmpegPath == null) throw new InvalidOperationException("FFmpeg is required. Use Settings → Setup / Update Tools first.");

            string root = NarrationScriptService.PreviewFolder(_workspace);
            string wav = Path.Combine(root, "preview_narration.wav");
            string srt = Path.Combine(root, "preview_narration.srt");
            if (!File.Exists(wav)) throw new FileNotFoundException("No preview_narration.wav exists yet. Generate Narration first.", wav);

            // Chapters come from the editor text as it is now, so they must match the files in the
            // preview chapters folder for the chapter path to be taken.
            List<NarrationChapter> currentChapters = NarrationChapterService.Parse(_chatterText.Text).ToList();
            bool completedFromChapters = false;
            if (currentChapters.Count > 0)
            {
                // Prefer the saved chapter WAV/SRT sources when every chapter has them.
                string previewChapterDir = NarrationScriptService.PreviewChaptersFolder(_workspace);
                // The returned part list is discarded here; this call serves only to find missing
                // chapter WAV/SRT files.
                _ = BuildGeneratedChapterParts(currentChapters, previewChapterDir, out List<string> fixMissing);
                completedFromChapters = fixMissing.Count == 0;
            }

            if (completedFromChapters)
            {
                (bool completeFixed, string completeFixedWav, string completeBackupName) = await FixCompletePreviewVolumeFromChaptersAsync(currentChapters, wav, srt, true, ct);
                if (!completeFixed) throw new InvalidOperationException("WELTETEC could not fix the complete preview volume. The original preview chapter audio was restored from the backup.");
                SetLastAudio(completeFixedWav);
                _chatterAction.Text = "Preview volume fixed sentence-by-sentence without regenerating narration. Preview chapter sources were corrected too, so Use in Project keeps the same result. Backup folder: " + completeBackupName;
                return;
            }

            // Without a complete chapter source set, only the assembled preview
            // is normalized, per SRT cue when available, otherwise as a whole.
            string backup = UniquePath(Path.Combine(root, "preview_narration.before_volume_fix_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".wav"));
            // The copy is made before any normalization, so a failed pass can be undone by copying
            // it back over the preview.
            File.Copy(wav, backup, true);
            NarrationLoudnessService loudness = new(_tools, _log);
            // SRT cues allow each sentence to be leveled on its own; without an SRT, only the
            // loudness of the whole file is changed.
            bool usedSrt = File.Exists(srt);
            bool ok = usedSrt
                ? await loudness.NormalizeSrtCuesInPlaceAsync(wav, srt, ct)
                : await loudness.NormalizeWholeFileInPlaceAsync(wav, ct);
            if (!ok)
            {
                // The original is restored before throwing, and the marker is written only on
                // success, so a failed preview is not treated as normalized.
                File.Copy(backup, wav, true);
                throw new InvalidOperationException("WELTETEC could not normalise the narration preview. The original preview was restored from the backup.");
            }
            // WriteMarker records the file as normalized; EnsureExistingNarrationNormalizedAsync
            // skips any file for which HasCurrentMarker is true.
            NarrationLoudnessService.WriteMarker(wav);
            SetLastAudio(wav);
            _chatterAction.Text = usedSrt
                ? "Preview volume fixed sentence-by-sentence without regenerating narration. This preview had no complete chapter source set, so only the assembled WAV was changed. Backup: " + Path.GetFileName(backup)
                : "Preview overall volume normalised without regenerating narration. No matching SRT was found, so internal sentence differences could not be corrected. Backup: " + Path.GetFileName(backup);
        }, _chatterAction);
    }

    /// <summary>
    /// Normalizes each preview chapter WAV against its own SRT, then rebuilds the complete preview
    /// WAV/SRT from those chapters, so the preview and its chapter sources agree. It returns false
    /// without touching any file when there is no workspace, no FFmpeg, no chapters, or a missing
    /// chapter pair. Cancellation restores every backup and rethrows; any other failure restores,
    /// logs and returns false.
    /// </summary>
    private async Task<(bool FixedCompletePreview, string PreviewAudio, string BackupName)> FixCompletePreviewVolumeFromChaptersAsync(IReadOnlyList<NarrationChapter> chapters, string previewAudio, string previewSrt, bool keepBackup, CancellationToken ct)
    {
        if (_workspace == null || _tools.FfmpegPath == null || chapters.Count == 0) return (false, previewAudio, "");
        string previewChapterDir = NarrationScriptService.PreviewChaptersFolder(_workspace);
        List<FcNarrationPart> partRows = BuildGeneratedChapterParts(chapters, previewChapterDir, out List<string> missing);
        // The count check also catches a part list shorter than the chapter list even when nothing
        // was reported missing.
        if (missing.Count > 0 || partRows.Count != chapters.Count)
        {
            _log("Complete preview volume fix could not use chapter sources because one or more preview chapter WAV/SRT pairs are missing.");
            return (false, previewAudio, "");
        }

        // Always preserve the pre-fix complete preview and every original chapter
        // WAV. If the fix fails, all corrected chapter WAV files and the assembled
        // preview WAV/SRT are restored together.
        string root = NarrationScriptService.PreviewFolder(_workspace);
        string backupParent = Path.Combine(root, "Backups");
        // A timestamp followed by six characters of a new GUID gives each run its own backup
        // folder.
        string backupRoot = Path.Combine(backupParent, $"volume_fix_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}");
        Directory.CreateDirectory(backupRoot);
        string previewBackup = Path.Combine(backupRoot, Path.GetFileName(previewAudio));
        string previewSrtBackup = Path.Combine(backupRoot, Path.GetFileName(previewSrt));
        // Preview files are copied only if present. Chapter WAVs are copied without a check, so a
        // failed copy throws before the try block, while no file has yet been changed.
        if (File.Exists(previewAudio)) File.Copy(previewAudio, previewBackup, true);
        if (File.Exists(previewSrt)) File.Copy(previewSrt, previewSrtBackup, true);

        // These source/backup pairs are what RestorePreviewVolumeBackups copies back.
        List<(string SourcePath, string BackupPath)> chapterBackups = new();
        foreach (NarrationChapter chapter in chapters)
        {
            string chapterWav = Path.Combine(previewChapterDir, chapter.SafeStem + ".wav");
            string chapterBackup = Path.Combine(backupRoot, chapter.SafeStem + ".wav");
            File.Copy(chapterWav, chapterBackup, true);
            chapterBackups.Add((chapterWav, chapterBackup));
        }

        try
        {
            NarrationLoudnessService loudness = new(_tools, _log);
            for (int i = 0; i < chapters.Count; i++)
            {
                // Checked once per chapter, so cancellation between chapters reaches the
                // OperationCanceledException handler, which restores every chapter already
                // changed.
                ct.ThrowIfCancellationRequested();
                NarrationChapter chapter = chapters[i];
                string chapterWav = Path.Combine(previewChapterDir, chapter.SafeStem + ".wav");
                string chapterSrt = Path.Combine(previewChapterDir, chapter.SafeStem + ".srt");
                _chatterAction.Text = $"Fixing complete preview volume — chapter {i + 1}/{chapters.Count}: {chapter.Title}…";
                // A false result is turned into an exception so that the general handler restores
                // all files, including chapters normalized earlier in the loop.
                if (!await loudness.NormalizeSrtCuesInPlaceAsync(chapterWav, chapterSrt, ct))
                    throw new InvalidOperationException($"Could not verify chapter {chapter.Order}: {chapter.Title}.");
                NarrationLoudnessService.WriteMarker(chapterWav);
            }

            NarrationPacingProfile pacing = NarrationPacingProfile.FromSettings(_settings);
            // Assembly writes over previewAudio and previewSrt from the part rows built before
            // normalization, passing ParagraphPauseMs from the saved settings.
            NarrationAssemblyResult previewResult = await new NarrationAssemblyService(_workspace, _tools, _log)
                .BuildExplicitAsync(partRows, previewAudio, previewSrt, pacing.ParagraphPauseMs, ct);
            NarrationLoudnessService.WriteMarker(previewResult.AudioPath);
            string backupName = Path.GetFileName(backupRoot);
            // Without keepBackup, the folder is deleted on success; a failed delete is ignored,
            // and the reported name becomes a fixed note.
            if (!keepBackup)
            {
                try { Directory.Delete(backupRoot, true); }
                catch { }
                backupName = "temporary backup removed";
            }
            return (true, previewResult.AudioPath, backupName);
        }
        catch (OperationCanceledException)
        {
            // Cancellation restores the originals and is rethrown rather than returned as false,
            // so callers see the cancellation itself.
            RestorePreviewVolumeBackups(chapterBackups, previewBackup, previewAudio, previewSrtBackup, previewSrt);
            if (!keepBackup) try { Directory.Delete(backupRoot, true); } catch { }
            throw;
        }
        catch (Exception ex)
        {
            // Other failures are logged and turned into a false result after restoring; the backup
            // name is empty when the folder was removed.
            RestorePreviewVolumeBackups(chapterBackups, previewBackup, previewAudio, previewSrtBackup, previewSrt);
            _log("WARNING: complete preview volume fix failed; original preview chapter audio was restored. " + ex.Message);
            if (!keepBackup) try { Directory.Delete(backupRoot, true); } catch { }
            return (false, previewAudio, keepBackup ? Path.GetFileName(backupRoot) : "");
        }
    }

    /// <summary>
    /// Copies every backup back over its source and deletes the loudness marker of each restored
    /// file, so a rolled-back file is not treated as already normalized. Each chapter has its own
    /// try, so one failed copy does not stop the others. The preview WAV and SRT share one try, so
    /// a failed WAV copy also skips the SRT and the marker.
    /// </summary>
    private static void RestorePreviewVolumeBackups(IReadOnlyList<(string SourcePath, string BackupPath)> chapterBackups, string previewBackup, string previewAudio, string previewSrtBackup, string previewSrt)
    {
        foreach ((string source, string backup) in chapterBackups)
        {
            try
            {
                if (File.Exists(backup)) File.Copy(backup, source, true);
                string marker = NarrationLoudnessService.MarkerPath(source);
                if (File.Exists(marker)) File.Delete(marker);
            }
            catch { }
        }
        try
        {
            if (File.Exists(previewBackup)) File.Copy(previewBackup, previewAudio, true);
            if (File.Exists(previewSrtBackup)) File.Copy(previewSrtBackup, previewSrt, true);
            string marker = NarrationLoudnessService.MarkerPath(previewAudio);
            if (File.Exists(marker)) File.Delete(marker);
        }
        catch { }
    }

    /// <summary>
    /// Levels freshly generated audio when FFmpeg is available, and marks it normalized only on
    /// success; on failure the file stays as produced, without a marker. Qwen output is leveled as
    /// one whole file, and the segments are ignored.
    /// </summary>
    private async Task NormalizeGeneratedAudioInPlaceAsync(string path, IReadOnlyList<ChatterboxRuntimeService.ChatterboxTimingSegment> segments, CancellationToken ct, bool preserveStandalonePerformance = false)
    {
        if (_tools.FfmpegPath == null) return;
        NarrationLoudnessService loudness = new(_tools, _log);
        if (IsQwenSelected)
        {
            if (await loudness.NormalizeWholeFileInPlaceAsync(path, ct))
                NarrationLoudnessService.WriteMarker(path);
            return;
        }
        // Generate-time normalization for Chatterbox is per generated chunk. A standalone take keeps
        // its performance: its chunks are not anchored to the reference.
        if (await loudness.NormalizeGeneratedChunksInPlaceAsync(path, segments, ct, anchorToReference: !preserveStandalonePerformance))
            NarrationLoudnessService.WriteMarker(path);
    }

    /// <summary>
    /// Called for existing narration. It does nothing when normalization is off, FFmpeg is absent,
    /// or the WAV already has a current marker; otherwise it levels per SRT cue when auto-fix is
    /// checked and writes the marker on success.
    /// </summary>
    private async Task EnsureExistingNarrationNormalizedAsync(string wav, string srt, CancellationToken ct)
    {
        if (!_normalizeNarration.Checked || _tools.FfmpegPath == null) return;
        if (NarrationLoudnessService.HasCurrentMarker(wav)) return;
        if (!_autoFixCompletePreviewVolume.Checked)
        {
            // The full-volume scan is optional; reuse existing narration as-is
            // unless the automatic fix is enabled.
            _log("↻ Reusing existing narration without slow full-volume reprocessing: " + Path.GetFileName(wav) + ". Use Fix Preview Volume if playback reveals a mismatch.");
            return;
        }

        NarrationLoudnessService loudness = new(_tools, _log);
        if (await loudness.NormalizeSrtCuesInPlaceAsync(wav, srt, ct))
            NarrationLoudnessService.WriteMarker(wav);
    }

    /// <summary>
    /// Returns the absolute form of _referencePath, or the stored value as it is if GetFullPath
    /// rejects it, and null for a blank path, so a blank string is never saved as the reference.
    /// </summary>
    private string? CurrentReferenceVoicePath()
    {
        if (string.IsNullOrWhiteSpace(_referencePath)) return null;
        try { return Path.GetFullPath(_referencePath); }
        catch { return _referencePath; }
    }

    /// <summary>
    /// The extension match ignores case, so voice.WAV qualifies; a file without an extension gives
    /// an empty string and is rejected. This list matches the file dialog filter in
    /// ChooseReference.
    /// </summary>
    private static bool IsReferenceVoiceFile(string path)
    {
        string extension = Path.GetExtension(path);
        return extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".m4a", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".flac", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".ogg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".opus", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the dropdown from the supported audio files directly in folder, sorted by file name
    /// in the current culture, ignoring case. It then selects the entry whose full path equals
    /// selectedPath, or none. A chosen file with an unsupported extension is not listed, so nothing
    /// appears selected while _referencePath still holds it. Any exception leaves the selection
    /// cleared, and the finally block always ends the update and clears the flag.
    /// </summary>
    private void RefreshReferenceVoiceChoices(string? folder, string? selectedPath)
    {
        _refreshingReferenceVoices = true;
        _reference.BeginUpdate();
        try
        {
            _reference.Items.Clear();
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                foreach (string file in Directory.EnumerateFiles(folder).Where(IsReferenceVoiceFile).OrderBy(file => Path.GetFileName(file), StringComparer.CurrentCultureIgnoreCase))
                    _reference.Items.Add(new ReferenceVoiceChoice(Path.GetFileName(file), Path.GetFullPath(file)));
            }

            // Converting to a full path makes the comparison line up with the full paths stored in
            // each ReferenceVoiceChoice.
            string? selectedFullPath = string.IsNullOrWhiteSpace(selectedPath) ? null : Path.GetFullPath(selectedPath);
            int selectedIndex = -1;
            if (selectedFullPath != null)
            {
                for (int index = 0; index < _reference.Items.Count; index++)
                {
                    if (_reference.Items[index] is ReferenceVoiceChoice choice && string.Equals(choice.Path, selectedFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = index;
                        break;
                    }
                }
            }
            _reference.SelectedIndex = selectedIndex;
        }
        catch
        {
            _reference.SelectedIndex = -1;
        }
        finally
        {
            _reference.EndUpdate();
            _refreshingReferenceVoices = false;
        }
    }

    private void OnReferenceVoiceSelectionChanged()
    {
        // This skips the selection changes that RefreshReferenceVoiceChoices causes while it
        // rebuilds the list, so only a user's choice changes _referencePath and starts Qwen
        // warmup.
        if (_refreshingReferenceVoices) return;
        if (_reference.SelectedItem is not ReferenceVoiceChoice choice) return;
        _referencePath = choice.Path;
        _toolTips.SetToolTip(_reference, choice.Path + "\n\nUse Choose… to browse another folder or file.");
        StartQwenWarmupIfPossible();
    }

    /// <summary>
    /// A blank input clears the path and empties the dropdown. Otherwise the trimmed path is made
    /// absolute, or kept as typed if that fails, and the dropdown is filled from the path's folder
    /// with that file selected.
    /// </summary>
    private void SetReferenceVoicePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            _referencePath = null;
            RefreshReferenceVoiceChoices(null, null);
            _toolTips.SetToolTip(_reference, "No reference voice selected. Use Choose… to pick a folder or file.");
            return;
        }

        try { _referencePath = Path.GetFullPath(path.Trim()); }
        catch { _referencePath = path.Trim(); }
        string displayPath = _referencePath ?? path.Trim();
        RefreshReferenceVoiceChoices(Path.GetDirectoryName(displayPath), displayPath);
        _toolTips.SetToolTip(_reference, displayPath + "\n\nThe dropdown lists supported audio files from this folder. Use Choose… to browse another folder or file.");
    }

    /// <summary>
    /// The dialog opens in the current reference's folder, with its file name filled in, when each
    /// still exists; errors while preparing this are ignored. Only an OK result changes the
    /// reference, so cancelling leaves the selection as it was.
    /// </summary>
    private void ChooseReference()
    {
        using OpenFileDialog dialog = new();
        dialog.Title = "Choose clean Chatterbox voice reference";
        dialog.Filter = "Audio files|*.wav;*.mp3;*.m4a;*.flac;*.ogg;*.opus|All files|*.*";
        string? current = CurrentReferenceVoicePath();
        if (!string.IsNullOrWhiteSpace(current))
        {
            // The previously selected reference is a good starting location.
            try
            {
                string? directory = Path.GetDirectoryName(current);
                if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory)) dialog.InitialDirectory = directory;
                if (File.Exists(current)) dialog.FileName = Path.GetFileName(current);
            }
            catch { }
        }
        if (dialog.ShowDialog(this) == DialogResult.OK)
            SetReferenceVoicePath(dialog.FileName);
    }
}
