/*
 * Fills the narration studio's provider, model, language and tuning controls from the project's
 * saved narration voice, and loads, watches and saves the workspace narration script. Missing
 * saved values fall back to app defaults, and numeric values are clamped before they are assigned.
 * The chosen provider decides which model list is shown, and the Qwen properties read the selected
 * model's value to tell which Qwen variant is active. Watcher events are marshalled onto the UI
 * thread. There, a reload replaces the editor text only when it holds no unsaved edits, and saving
 * writes the editor back to the canonical path.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using NAudio.Wave;
using WelleTro;

namespace WelleTro;

public sealed partial class NarrationStudioForm : ProfessionalForm
{
    private void LoadSettings()
    {
        // s is null when the project has no stored voice, so every field below falls back to its
        // _narrationDefaults counterpart.
        FcNarrationVoiceProfile? s = LoadProjectNarrationVoice();
        _provider.Items.AddRange(new object[] { new ProviderChoice("⭐ Qwen3-TTS — cloned narration or expressive acting", "qwen"), new ProviderChoice("Chatterbox — Turbo / Original / Nano / Multilingual V3", "chatterbox") });
        SelectChoice(_provider, s?.Provider ?? _narrationDefaults.Provider);
        // This must follow the provider selection, because PopulateProviderModelChoices checks
        // IsQwenSelected to decide which model list to build.
        PopulateProviderModelChoices(s?.Model);
        _language.Items.AddRange(new object[] { "en", "el", "ja", "fr", "de", "es", "it", "pt", "pl", "tr", "zh", "ko", "ru", "ar", "nl", "sv", "da", "fi", "he", "hi", "ms", "no", "sw" });
        _language.SelectedItem = s?.Language ?? _narrationDefaults.ChatterboxLanguage;
        // A stored language that is not one of the listed codes leaves no item selected, so
        // English is used instead.
        if (_language.SelectedIndex < 0) _language.SelectedItem = "en";
        SetReferenceVoicePath(ResolveProjectNarrationReference(s?.ReferenceAudio) ?? _narrationDefaults.ChatterboxReferenceAudio);
        // Clamping keeps stored values within the accepted range before they reach the control,
        // e.g. a saved expressiveness of 3.5 becomes 2.
        _expressiveness.Value = (decimal)Math.Clamp(s?.Expressiveness ?? _narrationDefaults.ChatterboxExpressiveness, 0d, 2d);
        _cfgWeight.Value = (decimal)Math.Clamp(s?.CfgWeight ?? _narrationDefaults.ChatterboxCfgWeight, 0d, 1d);
        _qwenReferenceTranscript.Text = s?.ReferenceTranscript ?? _narrationDefaults.QwenReferenceTranscript;
        _qwenXVectorOnly.Checked = s?.QwenXVectorOnly ?? _narrationDefaults.QwenXVectorOnly;
        _qwenSpeaker.SelectedItem = s?.QwenSpeaker ?? _narrationDefaults.QwenSpeaker;
        if (_qwenSpeaker.SelectedIndex < 0) _qwenSpeaker.SelectedItem = "Ryan";
        _qwenVoiceDescription.Text = s?.QwenVoiceDescription ?? _narrationDefaults.QwenVoiceDescription;
        // The Qwen sampling values are clamped the same way, e.g. a top-k of 250 becomes 200 and
        // max new tokens of 32 becomes 64.
        _qwenTemperature.Value = (decimal)Math.Clamp(s?.QwenTemperature ?? _narrationDefaults.QwenTemperature, 0.05, 2.0);
        _qwenTopP.Value = (decimal)Math.Clamp(s?.QwenTopP ?? _narrationDefaults.QwenTopP, 0.05, 1.0);
        _qwenTopK.Value = (decimal)Math.Clamp(s?.QwenTopK ?? _narrationDefaults.QwenTopK, 1, 200);
        _qwenRepetitionPenalty.Value = (decimal)Math.Clamp(s?.QwenRepetitionPenalty ?? _narrationDefaults.QwenRepetitionPenalty, 1.0, 2.0);
        _qwenMaxNewTokens.Value = (decimal)Math.Clamp(s?.QwenMaxNewTokens ?? _narrationDefaults.QwenMaxNewTokens, 64, 512);
        // These toggles are read only from the app defaults, never from the project voice.
        _normalizeNarration.Checked = _narrationDefaults.NormalizeProjectNarration;
        _autoFixCompletePreviewVolume.Checked = _narrationDefaults.AutoFixCompletePreviewVolume;
        UpdateNarrationVolumeControlState();
        _keepRegenerationTakes.Checked = _narrationDefaults.KeepRegenerationTakes;
        _humanizePauses.Checked = _narrationDefaults.NarrationHumanizePauses;
        _performance.SelectedItem = "Neutral"; if (_performance.SelectedIndex < 0) _performance.SelectedIndex = 0;
        _vocalTag.SelectedItem = _narrationDefaults.DefaultVocalTag; if (_vocalTag.SelectedIndex < 0) _vocalTag.SelectedIndex = 2;
        string pacingPreset = NarrationPacingProfile.NormalizePreset(_narrationDefaults.NarrationPacingPreset);
        // Capitalises the normalised preset so it matches a list entry, e.g. "natural" becomes
        // "Natural".
        _pacingPreset.SelectedItem = char.ToUpperInvariant(pacingPreset[0]) + pacingPreset[1..];
        if (_pacingPreset.SelectedIndex < 0) _pacingPreset.SelectedItem = "Natural";
        LoadPacingControlsFromDefaults();
        // This is only a provisional status; it reports either a pending device check or that the
        // runtime is not installed.
        _chatterStatus.Text = IsQwenSelected
            ? (QwenRuntimeService.IsInstalled ? "Checking Qwen compute device…" : "Qwen is not installed yet.")
            : (ChatterboxRuntimeService.IsInstalled ? "Checking Chatterbox compute device…" : "Chatterbox is not installed yet.");
        UpdateProviderControlState();
        UpdateModelTooltip();
        // forceWhenBlank lets a script on disk fill the still-empty editor at startup.
        ReloadScriptFromDiskIfAppropriate(forceWhenBlank: true);
        RefreshChapterList();
    }

    /// <summary>
    /// The provider value is compared case-insensitively, so "Qwen" and "qwen" both select Qwen
    /// mode.
    /// </summary>
    private bool IsQwenSelected => string.Equals((_provider.SelectedItem as ProviderChoice)?.Value, "qwen", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// When no model is selected, the base model id is assumed, so the Qwen variant checks below
    /// still have a value to test.
    /// </summary>
    private string SelectedQwenModel => (_chatterModel.SelectedItem as ProviderChoice)?.Value ?? "qwen3-tts-0.6b-base";
    private bool IsQwenBaseSelected => IsQwenSelected && QwenPerformanceInstruction.IsBase(SelectedQwenModel);
    private bool IsQwenCustomVoiceSelected => IsQwenSelected && QwenPerformanceInstruction.IsCustomVoice(SelectedQwenModel);
    private bool IsQwenVoiceDesignSelected => IsQwenSelected && QwenPerformanceInstruction.IsVoiceDesign(SelectedQwenModel);
    private bool IsQwenExpressiveSelected => IsQwenCustomVoiceSelected || IsQwenVoiceDesignSelected;

    private void PopulateProviderModelChoices(string? preferredModel = null)
    {
        // The current selection is captured before the list is cleared, so rebuilding the list
        // keeps the user's model when it still applies.
        string? selected = preferredModel ?? (_chatterModel.SelectedItem as ProviderChoice)?.Value;
        _chatterModel.BeginUpdate();
        try
        {
            _chatterModel.Items.Clear();
            if (IsQwenSelected)
            {
                _chatterModel.Items.AddRange(new object[]
                {
                    new ProviderChoice("⭐ Qwen3-TTS 0.6B Base — exact cloned narrator", "qwen3-tts-0.6b-base"),
                    new ProviderChoice("Qwen3-TTS 1.7B CustomVoice — expressive acting + native direction", "qwen3-tts-1.7b-custom-voice"),
                    new ProviderChoice("Qwen3-TTS 1.7B VoiceDesign — design a voice + native acting direction", "qwen3-tts-1.7b-voice-design")
                });
                SelectChoice(_chatterModel, string.IsNullOrWhiteSpace(selected) ? _narrationDefaults.QwenModel : selected!);
                return;
            }
            _chatterModel.Items.AddRange(new object[]
            {
                new ProviderChoice("⭐ Turbo — fast natural narration + vocal tags", "turbo"),
                new ProviderChoice("Original — voice-match with global tuning", "original"),
                new ProviderChoice("Nano — English, CPU-friendly / fastest", "nano"),
                new ProviderChoice("Multilingual V3 — 23+ languages + expressiveness/CFG", "multilingual_v3")
            });
            // A Qwen id left over from a provider switch is replaced by the Chatterbox default,
            // e.g. "qwen3-tts-0.6b-base" becomes _narrationDefaults.ChatterboxModel.
            SelectChoice(_chatterModel, string.IsNullOrWhiteSpace(selected) || selected!.StartsWith("qwen", StringComparison.OrdinalIgnoreCase) ? _narrationDefaults.ChatterboxModel : selected!);
        }
        finally
        {
            _chatterModel.EndUpdate();
        }
    }

    private void UpdateModelTooltip()
    {
        // The full label of the selected choice becomes the tooltip, and the tooltip is cleared
        // when nothing is selected.
        if (_chatterModel.SelectedItem is ProviderChoice choice)
        {
            _toolTips.SetToolTip(_chatterModel, choice.Label);
            return;
        }
        _toolTips.SetToolTip(_chatterModel, null);
    }

    private void SetupScriptWatcher()
    {
        if (_workspace == null) return;
        try
        {
            string canonical = NarrationScriptService.CanonicalPath(_workspace);
            // FileSystemWatcher rejects a directory that does not exist, so the Narration folder
            // is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(canonical)!);
            // Only the script's own file name is watched, and including FileName in the filter
            // lets creates and renames be reported.
            _scriptWatcher = new FileSystemWatcher(Path.GetDirectoryName(canonical)!, Path.GetFileName(canonical))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            // Change, create and rename events all funnel into the same reload scheduler, and
            // their event arguments are ignored.
            FileSystemEventHandler onChanged = (_, _) => ScheduleExternalScriptReload();
            RenamedEventHandler onRenamed = (_, _) => ScheduleExternalScriptReload();
            _scriptWatcher.Changed += onChanged;
            _scriptWatcher.Created += onChanged;
            _scriptWatcher.Renamed += onRenamed;
        }
        catch (Exception ex) { _log("WARNING: Narration script watcher could not start: " + ex.Message); }
    }

    private void ScheduleExternalScriptReload()
    {
        try
        {
            // Watcher events arrive on a background thread, so the reload is queued onto the UI
            // thread with BeginInvoke; the catches cover the form closing between this check and
            // the call.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                // This is checked again because the form may be disposed before the queued
                // delegate runs.
                if (IsDisposed || Disposing) return;
                ReloadScriptFromDiskIfAppropriate(forceWhenBlank: true);
            }));
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void ReloadScriptFromDiskIfAppropriate(bool forceWhenBlank, bool force = false)
    {
        if (_workspace == null) return;
        try
        {
            NarrationScriptLoadResult result = NarrationScriptService.Load(_workspace);
            if (!result.Exists)
            {
                _chapterStatus.Text = "No narration script found in Assets\\Narration. Use Load Narration… or + Add….";
                return;
            }
            // A script found at a fallback location is copied to the canonical path before the
            // editor checks below, so migration happens even when the editor text is kept.
            if (result.UsedFallback)
            {
                NarrationScriptService.SaveCanonical(_workspace, result.Text);
                _log("Narration Studio found and migrated narration_script.md from: " + result.LoadedFromPath);
            }
            // Unsaved, non-blank edits take priority over the disk copy unless force is set.
            if (!force && _scriptDirty && !string.IsNullOrWhiteSpace(_chatterText.Text)) return;
            if (!force && !forceWhenBlank && string.IsNullOrWhiteSpace(_chatterText.Text)) return;
            // Identical text is skipped so the dirty flags and status are not reset for nothing.
            if (!force && string.Equals(_chatterText.Text, result.Text, StringComparison.Ordinal)) return;
            // SaveScriptIfPossible returns early while _loadingScript is set, so a save triggered
            // by this assignment cannot write the just-loaded text back.
            _loadingScript = true;
            try
            {
                _chatterText.Text = result.Text;
                _scriptDirty = false;
                _sessionOnlyNarration = false;
            }
            finally { _loadingScript = false; }
            RefreshChapterList();
            _chatterAction.Text = "Loaded narration script: " + Path.GetFileName(result.LoadedFromPath ?? result.CanonicalPath);
        }
        catch (Exception ex) { _log("WARNING: Could not load saved narration script: " + ex.Message); }
    }

    private void SaveScriptIfPossible(bool showStatus = false)
    {
        // Stopping the save timer first means a pending timed save does not run again after this
        // one.
        _scriptSaveTimer.Stop();
        if (_workspace == null || _loadingScript) return;
        // Session-only narration is written only on an explicit save, which is signalled by
        // showStatus.
        if (_sessionOnlyNarration && !showStatus) return;
        string canonical = NarrationScriptService.CanonicalPath(_workspace);
        // This avoids creating an empty script file when nothing was typed and no file exists yet.
        if (!showStatus && !_scriptDirty && string.IsNullOrWhiteSpace(_chatterText.Text) && !File.Exists(canonical)) return;
        try
        {
            string saved = NarrationScriptService.SaveCanonical(_workspace, _chatterText.Text);
            _scriptDirty = false;
            _sessionOnlyNarration = false;
            if (showStatus) _chatterAction.Text = "Narration script saved: " + saved;
        }
        catch (Exception ex)
        {
            _log("WARNING: Could not save narration_script.md: " + ex.Message);
            // Only an explicit save shows a dialog on failure; automatic saves just log the
            // warning.
            if (showStatus) MessageBox.Show(this, ex.Message, "Save narration script", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
