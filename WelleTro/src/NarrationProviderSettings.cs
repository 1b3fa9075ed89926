/*
 * Holds the Narration Studio's narration settings as one JSON-mapped object stored as
 * narration-settings.json in the shared settings directory. Load rebuilds it from that file and
 * falls back to a fresh default instance on any failure. Save writes the current values back as
 * indented JSON. The property initialisers are the defaults, and they also fill any key that is
 * missing from an older file, because deserialisation starts from a default-constructed instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleTro;

/// <summary>
/// The Narration Studio's provider, voice, pacing and pronunciation settings, shared by the
/// studio, the MCP tools and headless narration automation.
/// </summary>
public sealed class NarrationProviderSettings
{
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

    /// <summary>
    /// NarrationPacingProfile.FromSettings reads this through NormalizePreset, so blank or unknown
    /// text behaves as "natural". Only "custom" makes the three millisecond values below take
    /// effect.
    /// </summary>
    [JsonPropertyName("narration_pacing_preset")]
    public string NarrationPacingPreset { get; set; } = "natural";

    /// <summary>
    /// These defaults equal the Natural preset (260/550/850 ms), so switching to "custom" starts
    /// from the same rests. FromSettings clamps negative values to 0.
    /// </summary>
    [JsonPropertyName("narration_sentence_pause_ms")]
    public int NarrationSentencePauseMs { get; set; } = 260;

    [JsonPropertyName("narration_paragraph_pause_ms")]
    public int NarrationParagraphPauseMs { get; set; } = 550;

    [JsonPropertyName("narration_dramatic_pause_ms")]
    public int NarrationDramaticPauseMs { get; set; } = 850;

    /// <summary>
    /// Applied on top of every preset, including the named ones, through the record's
    /// with-expression in FromSettings.
    /// </summary>
    [JsonPropertyName("narration_humanize_pauses")]
    public bool NarrationHumanizePauses { get; set; } = true;

    /// <summary>
    /// NarrationPronunciationTakeService reads and rewrites the guide and lock audio fields of
    /// these entries. Saving after a take change is what makes that change persist.
    /// </summary>
    [JsonPropertyName("pronunciations")]
    public List<NarrationPronunciationEntry> Pronunciations { get; set; } = new();

    [JsonPropertyName("pronunciation_review_ignored")]
    public List<string> PronunciationReviewIgnored { get; set; } = new();

    public static string SettingsPath => Path.Combine(ChatGptIntegrationSettings.SettingsDirectory, "narration-settings.json");

    /// <summary>
    /// Never throws: a missing or unreadable file gives the defaults.
    /// </summary>
    public static NarrationProviderSettings Load()
    {
        // Any exception (unreadable file, malformed JSON, a type mismatch) is swallowed, and the
        // caller gets defaults instead.
        try
        {
            // A file whose whole content is the JSON literal null deserialises to null, hence the
            // extra fallback.
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<NarrationProviderSettings>(File.ReadAllText(SettingsPath), FcJson.Options) ?? new NarrationProviderSettings();
        }
        catch
        {
        }
        // Reached when no file exists or when reading it failed.
        return new NarrationProviderSettings();
    }

    public void Save()
    {
        // Creates the folder so the first save on a fresh machine does not fail.
        Directory.CreateDirectory(ChatGptIntegrationSettings.SettingsDirectory);
        // Copies FcJson.Options before turning on indentation, so the shared options object is
        // left unchanged.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions(FcJson.Options) { WriteIndented = true }));
    }
}
