/*
 * Loads and saves narration studio defaults as indented snake_case JSON in the integration
 * settings directory. Load reads the file, runs a chain of version-gated migrations that rewrite
 * fields up to version 6, folds the provider to qwen or chatterbox, and writes the file back only
 * when a migration ran. If the file is absent, unreadable or deserialises to null, Load builds
 * defaults from the provider settings passed in and does not write them. Save always stamps
 * version 6 and the Neutral performance before writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

public sealed class NarrationStudioDefaultsSettings
{
    /// <summary>
    /// Each JsonPropertyName fixes the key in the file, so a C# property can be renamed without
    /// breaking saved files while its attribute stays; a key missing from the file keeps the
    /// property's initializer value.
    /// </summary>
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "chatterbox";

    [JsonPropertyName("chatterbox_model")]
    public string ChatterboxModel { get; set; } = "turbo";

    [JsonPropertyName("chatterbox_language")]
    public string ChatterboxLanguage { get; set; } = "en";

    [JsonPropertyName("chatterbox_reference_audio")]
    public string? ChatterboxReferenceAudio { get; set; }

    [JsonPropertyName("chatterbox_expressiveness")]
    public double ChatterboxExpressiveness { get; set; } = 0.4;

    [JsonPropertyName("chatterbox_cfg_weight")]
    public double ChatterboxCfgWeight { get; set; } = 0.5;

    [JsonPropertyName("qwen_model")]
    public string QwenModel { get; set; } = "qwen3-tts-0.6b-base";

    [JsonPropertyName("qwen_reference_transcript")]
    public string QwenReferenceTranscript { get; set; } = "";

    [JsonPropertyName("qwen_x_vector_only")]
    public bool QwenXVectorOnly { get; set; }

    [JsonPropertyName("qwen_speaker")]
    public string QwenSpeaker { get; set; } = "Ryan";

    [JsonPropertyName("qwen_voice_description")]
    public string QwenVoiceDescription { get; set; } = "";

    [JsonPropertyName("qwen_temperature")]
    public double QwenTemperature { get; set; } = 0.8;

    [JsonPropertyName("qwen_top_p")]
    public double QwenTopP { get; set; } = 1;

    [JsonPropertyName("qwen_top_k")]
    public int QwenTopK { get; set; } = 50;

    [JsonPropertyName("qwen_repetition_penalty")]
    public double QwenRepetitionPenalty { get; set; } = 1.1;

    [JsonPropertyName("qwen_max_new_tokens")]
    public int QwenMaxNewTokens { get; set; } = 256;

    [JsonPropertyName("normalize_project_narration")]
    public bool NormalizeProjectNarration { get; set; } = true;

    [JsonPropertyName("auto_fix_complete_preview_volume")]
    public bool AutoFixCompletePreviewVolume { get; set; }

    [JsonPropertyName("keep_regeneration_takes")]
    public bool KeepRegenerationTakes { get; set; } = true;

    [JsonPropertyName("narration_pacing_preset")]
    public string NarrationPacingPreset { get; set; } = "natural";

    [JsonPropertyName("narration_sentence_pause_ms")]
    public int NarrationSentencePauseMs { get; set; } = 260;

    [JsonPropertyName("narration_paragraph_pause_ms")]
    public int NarrationParagraphPauseMs { get; set; } = 550;

    [JsonPropertyName("narration_dramatic_pause_ms")]
    public int NarrationDramaticPauseMs { get; set; } = 850;

    [JsonPropertyName("narration_humanize_pauses")]
    public bool NarrationHumanizePauses { get; set; } = true;

    /// <summary>
    /// The fallback in Load copies neither of these two, so a fallback object keeps Neutral and
    /// [gasp].
    /// </summary>
    [JsonPropertyName("default_performance")]
    public string DefaultPerformance { get; set; } = "Neutral";

    [JsonPropertyName("default_vocal_tag")]
    public string DefaultVocalTag { get; set; } = "[gasp]";

    /// <summary>
    /// Current schema version: Load migrates any lower value and Save always writes 6.
    /// </summary>
    [JsonPropertyName("settings_version")]
    public int SettingsVersion { get; set; } = 6;

    /// <summary>
    /// Recomputed on each access from the shared settings directory.
    /// </summary>
    public static string SettingsPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "narration-studio-defaults.json");

    /// <summary>
    /// fallback is used only when no usable file exists; it is never merged into a loaded file.
    /// </summary>
    public static NarrationStudioDefaultsSettings Load(NarrationProviderSettings fallback)
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file containing just null deserialises to null and skips to the fallback;
                // malformed JSON throws and is swallowed by the catch below.
                var settings = JsonSerializer.Deserialize<NarrationStudioDefaultsSettings>(File.ReadAllText(SettingsPath), FcJson.Options);
                if (settings is not null)
                {
                    // Set by any migration step below; it decides whether the upgraded settings
                    // are written back.
                    var migratedExpression = false;
                    // A performance other than Neutral, in any letter case, is forced back to
                    // Neutral, and a version below 2 is raised to 2.
                    if (settings.SettingsVersion < 2 || !string.Equals(settings.DefaultPerformance, "Neutral", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.DefaultPerformance = "Neutral";
                        settings.SettingsVersion = 2;
                        migratedExpression = true;
                    }

                    // Steps run in ascending order and each raises the version to its own number,
                    // so a version 3 file with a Neutral performance passes through the 4, 5 and 6
                    // steps in turn.
                    if (settings.SettingsVersion < 3)
                    {
                        settings.AutoFixCompletePreviewVolume = false;
                        settings.SettingsVersion = 3;
                        migratedExpression = true;
                    }

                    if (settings.SettingsVersion < 4)
                    {
                        settings.NarrationHumanizePauses = true;
                        settings.SettingsVersion = 4;
                        migratedExpression = true;
                    }

                    // Resets the provider to chatterbox and all Qwen generation parameters to
                    // their defaults; the Qwen reference transcript is left as loaded.
                    if (settings.SettingsVersion < 5)
                    {
                        settings.Provider = "chatterbox";
                        settings.QwenModel = "qwen3-tts-0.6b-base";
                        settings.QwenXVectorOnly = false;
                        settings.QwenTemperature = 0.8;
                        settings.QwenTopP = 1;
                        settings.QwenTopK = 50;
                        settings.QwenRepetitionPenalty = 1.1;
                        settings.QwenMaxNewTokens = 256;
                        settings.SettingsVersion = 5;
                        migratedExpression = true;
                    }

                    // Sets the Qwen speaker to Ryan and clears the voice description.
                    if (settings.SettingsVersion < 6)
                    {
                        settings.QwenSpeaker = "Ryan";
                        settings.QwenVoiceDescription = "";
                        settings.SettingsVersion = 6;
                        migratedExpression = true;
                    }

                    // Only a case-insensitive qwen survives, so QWEN becomes qwen, and any other
                    // value, including null or an unknown name, becomes chatterbox. This fold
                    // alone does not trigger a save.
                    settings.Provider = string.Equals(settings.Provider, "qwen", StringComparison.OrdinalIgnoreCase)
                        ? "qwen"
                        : "chatterbox";
                    if (migratedExpression)
                    {
                        // The save runs inside the try, so if the write throws, Load returns the
                        // fallback below instead of the migrated settings.
                        settings.Save();
                    }
                    return settings;
                }
            }
        }
        catch
        {
        }

        // Reached when the file is missing, holds null, or any step above throws; the result is
        // not saved, and SettingsVersion keeps its initializer of 6.
        return new NarrationStudioDefaultsSettings
        {
            Provider = fallback.Provider,
            ChatterboxModel = fallback.ChatterboxModel,
            ChatterboxLanguage = fallback.ChatterboxLanguage,
            ChatterboxReferenceAudio = fallback.ChatterboxReferenceAudio,
            ChatterboxExpressiveness = fallback.ChatterboxExpressiveness,
            ChatterboxCfgWeight = fallback.ChatterboxCfgWeight,
            QwenModel = fallback.QwenModel,
            QwenReferenceTranscript = fallback.QwenReferenceTranscript,
            QwenXVectorOnly = fallback.QwenXVectorOnly,
            QwenSpeaker = fallback.QwenSpeaker,
            QwenVoiceDescription = fallback.QwenVoiceDescription,
            QwenTemperature = fallback.QwenTemperature,
            QwenTopP = fallback.QwenTopP,
            QwenTopK = fallback.QwenTopK,
            QwenRepetitionPenalty = fallback.QwenRepetitionPenalty,
            QwenMaxNewTokens = fallback.QwenMaxNewTokens,
            NormalizeProjectNarration = fallback.NormalizeProjectNarration,
            AutoFixCompletePreviewVolume = fallback.AutoFixCompletePreviewVolume,
            KeepRegenerationTakes = fallback.KeepRegenerationTakes,
            NarrationPacingPreset = fallback.NarrationPacingPreset,
            NarrationSentencePauseMs = fallback.NarrationSentencePauseMs,
            NarrationParagraphPauseMs = fallback.NarrationParagraphPauseMs,
            NarrationDramaticPauseMs = fallback.NarrationDramaticPauseMs,
            NarrationHumanizePauses = fallback.NarrationHumanizePauses
        };
    }

    public void Save()
    {
        // Together with the next line, this lets the next Load skip every migration step.
        SettingsVersion = 6;
        DefaultPerformance = "Neutral";
        Directory.CreateDirectory(ChatGptIntegrationSettings.SettingsDirectory);
        // Copies FcJson.Options so that WriteIndented does not change the shared options; IO
        // errors are not caught here and reach the caller.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
    }
}
