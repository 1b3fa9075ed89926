/*
 * Turns a chosen tone, an intensity and optional direction and emphasis text into one
 * plain-English instruct string for Qwen TTS models, and classifies model names into base,
 * custom-voice and voice-design families. Model checks work by case-insensitive substring
 * matching, so any name containing "qwen" plus the right marker qualifies. Build makes the
 * performance text. BuildVoiceDesignInstruction puts a voice identity sentence before that text.
 * The class keeps no state between calls.
 */
namespace WelleTro;

/// <summary>
/// Formats explicit model performance controls without asking the model to improvise emotion.
/// The Studio supplies the selected delivery; Qwen executes it as instruct text.
/// </summary>
public static class QwenPerformanceInstruction
{
    public const string BaseModel = "qwen3-tts-0.6b-base";
    public const string CustomVoiceModel = "qwen3-tts-1.7b-custom-voice";
    public const string VoiceDesignModel = "qwen3-tts-1.7b-voice-design";

    /// <summary>
    /// Every family check below goes through this one, so a name without "qwen" is never treated as
    /// base, custom-voice or voice-design.
    /// </summary>
    public static bool IsQwen(string model) => !string.IsNullOrWhiteSpace(model) && model.Contains("qwen", StringComparison.OrdinalIgnoreCase);
    public static bool IsBase(string model) => IsQwen(model) && model.Contains("base", StringComparison.OrdinalIgnoreCase);
    public static bool IsCustomVoice(string model) => IsQwen(model) && model.Contains("custom-voice", StringComparison.OrdinalIgnoreCase);
    public static bool IsVoiceDesign(string model) => IsQwen(model) && model.Contains("voice-design", StringComparison.OrdinalIgnoreCase);
    public static bool IsExpressive(string model) => IsCustomVoice(model) || IsVoiceDesign(model);

    /// <summary>
    /// Custom-voice is tested first. Any other name, including a non-Qwen one, maps to the base
    /// repository id.
    /// </summary>
    public static string OfficialModelId(string model) => IsCustomVoice(model)
        ? "Qwen/Qwen3-TTS-12Hz-1.7B-CustomVoice"
        : IsVoiceDesign(model)
            ? "Qwen/Qwen3-TTS-12Hz-1.7B-VoiceDesign"
            : "Qwen/Qwen3-TTS-12Hz-0.6B-Base";

    public static string Build(string tone, int intensity, string direction, string emphasis)
    {
        // The result is matched against the lowercase keys in the tone switch below. A value that
        // matches none of them gets the generic natural-delivery prompt.
        var preset = NarrationTextProcessor.NormalizePerformancePreset(tone);
        // Out-of-range input is pinned rather than rejected: -10 is treated as 0 (very subtle) and
        // 150 as 100 (strong).
        var clamped = Math.Clamp(intensity, 0, 100);
        // Each tier's upper bound is inclusive, so 15 is subtle, 40 is light and 55 is clearly
        // audible. Anything above 70 falls to the strong tier.
        var strength = clamped switch
        {
            <= 15 => "Keep the performance very subtle and restrained.",
            <= 40 => "Use a natural, lightly expressive performance.",
            <= 70 => "Make the requested emotion clearly audible while staying believable.",
            _ => "Give the requested emotion a strong, committed performance without becoming cartoonish."
        };
        var tonePrompt = preset switch
        {
            "excited" => "Sound genuinely excited and energised, with rising momentum; avoid a sales-announcer cadence.",
            "somber" => "Sound subdued, heavy and reflective; let important words settle naturally.",
            "dramatic" => "Perform this cinematically with controlled tension, emotional engagement and meaningful changes in pace and emphasis.",
            "playful" => "Sound warm, lightly playful and spontaneous rather than exaggerated.",
            "urgent" => "Sound urgent and under real pressure, with forward momentum; do not shout unless the text itself calls for it.",
            "conversational" => "Speak naturally as if addressing one person directly; avoid announcer rhythm.",
            "matter-of-fact" => "Keep the delivery clear, restrained and confident, with minimal emotional colouring.",
            "annoyed" => "Sound genuinely irritated and impatient while keeping the words intelligible and controlled.",
            "closing" => "Deliver this as a conclusive final thought with a calm falling cadence and a clear sense of completion.",
            "custom" => "Follow the performance direction closely and keep the delivery human and coherent.",
            _ => "Use a natural human delivery with coherent sentence-level intonation."
        };

        // Sentence order is fixed: tone, then strength, then optional direction and emphasis, then
        // the closing word-preservation rule. For "somber" at intensity 20 with blank extras, the
        // result is three sentences.
        var parts = new List<string> { tonePrompt, strength };
        if (!string.IsNullOrWhiteSpace(direction)) parts.Add($"Performance direction: {direction.Trim()}");
        if (!string.IsNullOrWhiteSpace(emphasis)) parts.Add($"Emphasise naturally: {emphasis.Trim()}.");
        parts.Add("Preserve the exact written words. Do not add laughter, gasps, filler words or extra dialogue unless they are written in the text.");
        return string.Join(" ", parts);
    }

    public static string BuildVoiceDesignInstruction(string voiceDescription, string tone, int intensity, string direction, string emphasis)
    {
        // A blank or whitespace-only description returns the performance text unchanged, with no
        // empty identity prefix.
        var performance = Build(tone, intensity, direction, emphasis);
        return string.IsNullOrWhiteSpace(voiceDescription)
            ? performance
            : $"Voice identity: {voiceDescription.Trim()}. {performance}";
    }
}
